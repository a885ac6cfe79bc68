/*
 * Prepares what the raft calibration view draws, and keeps the time-point scrubber and time-region
 * definitions in step with the view model. Draw commands in image pixels are cropped to the zoom
 * window and scaled into preview pixels, and refreshed tile commands replace the tile everywhere
 * it is shown. Segmentation overlay invalidation clears the region caches, then switches off any
 * overlay mode that no run on disk can serve. Scrubber drags only store a pending, snapped time
 * point, and a dispatcher timer commits it once dragging pauses. Time-region definitions and their
 * segmentation settings are exported to JSON and imported by merging or replacing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FIVE;
using FIVE.Geometry;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA.Seg;
using PixelSize = Avalonia.PixelSize;
using Size = FIVE.Geometry.Size;
using FiveAvalonia.Services;
using OpenCvSharp;
using Velopack;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : FiveAvalonia.Mvvm.ObservableObject
{
    /// <summary>
    /// Returns new commands in zoom-preview pixels. The crop window starts at (sourceLeft,
    /// sourceTop) in image pixels and spans the preview size divided by the clamped scale, so a
    /// larger scale shows a smaller part of the image. Each command is tested against that window
    /// in image coordinates before it is projected, and commands that miss it are dropped. Command
    /// types without a case, and polylines with a null array or fewer than two points, are dropped
    /// silently.
    /// </summary>
    private static IReadOnlyList<DrawCommand> ProjectDrawCommandsToZoom(
        IReadOnlyList<DrawCommand>? sourceCommands,
        int sourceLeft,
        int sourceTop,
        double zoomScale)
    {
        // Null and empty input both give the shared empty array, so callers never need a null
        // check on the result.
        if (sourceCommands == null || sourceCommands.Count == 0)
            return Array.Empty<DrawCommand>();

        // The clamp also bounds the crop size: at scale 4 the window covers a quarter of the
        // preview's width and height, measured in image pixels.
        float scale = (float)Math.Clamp(zoomScale, ZoomScaleMin, ZoomScaleMax);
        float cropWidth = ZoomPreviewWidth / scale;
        float cropHeight = ZoomPreviewHeight / scale;
        float sourceRight = sourceLeft + cropWidth;
        float sourceBottom = sourceTop + cropHeight;
        var projected = new List<DrawCommand>(sourceCommands.Count);

        foreach (DrawCommand command in sourceCommands)
        {
            switch (command)
            {
                // The line's thickness pads its bounding box, so a thick stroke whose centre line
                // lies just outside the window is still kept.
                case DrawPolyline line when line.Points != null && line.Points.Length >= 2:
                    if (!PointsBoundsIntersect(line.Points, line.Thickness, sourceLeft, sourceTop, sourceRight, sourceBottom))
                        break;

                    var projectedPoints = new Point2f[line.Points.Length];
                    for (int i = 0; i < line.Points.Length; i++)
                        projectedPoints[i] = ProjectZoomPoint(line.Points[i], sourceLeft, sourceTop, scale);

                    // Annotation lines keep their stroke width at every zoom. Other lines scale
                    // their stroke, with a floor of one pixel so they never vanish.
                    projected.Add(line with
                    {
                        Points = projectedPoints,
                        Thickness = line.IsAnnotation
                            ? line.Thickness
                            : Math.Max(1f, line.Thickness * scale)
                    });
                    break;

                case DrawDot dot:
                    // The dot is culled by its bounding square. For example, centre (110,60),
                    // radius 2, window origin (100,50) and scale 4 give a projected centre of
                    // (40,40) and a radius of max(1, 8 × ZoomDotSizeMultiplier).
                    if (!RectIntersects(
                            dot.Center.X - dot.Radius,
                            dot.Center.Y - dot.Radius,
                            dot.Center.X + dot.Radius,
                            dot.Center.Y + dot.Radius,
                            sourceLeft,
                            sourceTop,
                            sourceRight,
                            sourceBottom))
                    {
                        break;
                    }

                    projected.Add(dot with
                    {
                        Center = ProjectZoomPoint(dot.Center, sourceLeft, sourceTop, scale),
                        Radius = Math.Max(1f, dot.Radius * scale * ZoomDotSizeMultiplier),
                        StrokeThickness = Math.Max(1f, dot.StrokeThickness * scale)
                    });
                    break;

                case DrawRectangle rectangle:
                    // Width and Height are added to TopLeft here, so the test assumes both are
                    // non-negative.
                    if (!RectIntersects(
                            rectangle.TopLeft.X,
                            rectangle.TopLeft.Y,
                            rectangle.TopLeft.X + rectangle.Width,
                            rectangle.TopLeft.Y + rectangle.Height,
                            sourceLeft,
                            sourceTop,
                            sourceRight,
                            sourceBottom))
                    {
                        break;
                    }

                    projected.Add(rectangle with
                    {
                        TopLeft = ProjectZoomPoint(rectangle.TopLeft, sourceLeft, sourceTop, scale),
                        Width = Math.Max(1f, rectangle.Width * scale),
                        Height = Math.Max(1f, rectangle.Height * scale),
                        StrokeThickness = Math.Max(1f, rectangle.StrokeThickness * scale)
                    });
                    break;

                case DrawRectangleBatch batch:
                {
                    // A batch shares one Width and Height across all of its corners. Each corner
                    // is culled on its own, and a batch with no visible corner adds nothing.
                    if (batch.TopLefts == null || batch.TopLefts.Length == 0)
                        break;

                    var projectedTopLefts = new List<Point2f>(batch.TopLefts.Length);
                    foreach (Point2f topLeft in batch.TopLefts)
                    {
                        if (!RectIntersects(
                                topLeft.X,
                                topLeft.Y,
                                topLeft.X + batch.Width,
                                topLeft.Y + batch.Height,
                                sourceLeft,
                                sourceTop,
                                sourceRight,
                                sourceBottom))
                        {
                            continue;
                        }

                        projectedTopLefts.Add(ProjectZoomPoint(topLeft, sourceLeft, sourceTop, scale));
                    }

                    if (projectedTopLefts.Count <= 0)
                        break;

                    projected.Add(batch with
                    {
                        TopLefts = projectedTopLefts.ToArray(),
                        Width = Math.Max(1f, batch.Width * scale),
                        Height = Math.Max(1f, batch.Height * scale),
                        StrokeThickness = Math.Max(1f, batch.StrokeThickness * scale)
                    });
                    break;
                }

                case DrawRectangleList rectangleList:
                {
                    // Each rectangle is culled and projected on its own. AllowSubpixel lets a
                    // scaled size fall below one pixel; without it, every width and height is
                    // floored at 1.
                    if (rectangleList.Rectangles == null || rectangleList.Rectangles.Length == 0)
                        break;

                    var projectedRectangles = new List<DrawRect>(rectangleList.Rectangles.Length);
                    foreach (DrawRect rectangle in rectangleList.Rectangles)
                    {
                        if (!RectIntersects(
                                rectangle.Left,
                                rectangle.Top,
                                rectangle.Right,
                                rectangle.Bottom,
                                sourceLeft,
                                sourceTop,
                                sourceRight,
                                sourceBottom))
                        {
                            continue;
                        }

                        // The projection is done inline here because DrawRect is built from left,
                        // top, width and height rather than from a point.
                        projectedRectangles.Add(new DrawRect(
                            (rectangle.Left - sourceLeft) * scale,
                            (rectangle.Top - sourceTop) * scale,
                            rectangleList.AllowSubpixel
                                ? rectangle.Width * scale
                                : Math.Max(1f, rectangle.Width * scale),
                            rectangleList.AllowSubpixel
                                ? rectangle.Height * scale
                                : Math.Max(1f, rectangle.Height * scale)));
                    }

                    if (projectedRectangles.Count <= 0)
                        break;

                    projected.Add(rectangleList with
                    {
                        Rectangles = projectedRectangles.ToArray(),
                        StrokeThickness = Math.Max(1f, rectangleList.StrokeThickness * scale)
                    });
                    break;
                }

                case DrawText text:
                    // Text is culled only by its anchor treated as a 1×1 box. A label whose anchor
                    // lies just outside the window is dropped even if its glyphs would reach into
                    // it.
                    if (!RectIntersects(
                            text.Position.X,
                            text.Position.Y,
                            text.Position.X + 1f,
                            text.Position.Y + 1f,
                            sourceLeft,
                            sourceTop,
                            sourceRight,
                            sourceBottom))
                    {
                        break;
                    }

                    // The font size is floored at 8 so labels stay legible when zoomed out.
                    projected.Add(text with
                    {
                        Position = ProjectZoomPoint(text.Position, sourceLeft, sourceTop, scale),
                        FontSize = Math.Max(8f, text.FontSize * scale)
                    });
                    break;
            }
        }

        return projected;
    }

    /// <summary>
    /// Shifts the point to the crop origin, then scales it. For example, (150,80) with origin
    /// (100,50) and scale 2 becomes (100,60).
    /// </summary>
    private static Point2f ProjectZoomPoint(Point2f point, float sourceLeft, float sourceTop, float zoomScale)
        => new((point.X - sourceLeft) * zoomScale, (point.Y - sourceTop) * zoomScale);

    /// <summary>
    /// Builds the axis-aligned bounding box of all points, grows it by padding on every side, and
    /// tests it against the window. Returns false for a null or empty array.
    /// </summary>
    private static bool PointsBoundsIntersect(
        Point2f[] points,
        float padding,
        float left,
        float top,
        float right,
        float bottom)
    {
        if (points == null || points.Length == 0)
            return false;

        float minX = points[0].X;
        float minY = points[0].Y;
        float maxX = points[0].X;
        float maxY = points[0].Y;
        for (int i = 1; i < points.Length; i++)
        {
            Point2f point = points[i];
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        return RectIntersects(
            minX - padding,
            minY - padding,
            maxX + padding,
            maxY + padding,
            left,
            top,
            right,
            bottom);
    }

    /// <summary>
    /// Every comparison is inclusive, so rectangles that only touch an edge, and zero-size
    /// rectangles on the border, count as intersecting. Both rectangles are expected to have left ≤
    /// right and top ≤ bottom.
    /// </summary>
    private static bool RectIntersects(
        float rectLeft,
        float rectTop,
        float rectRight,
        float rectBottom,
        float left,
        float top,
        float right,
        float bottom)
        => rectRight >= left && rectBottom >= top && rectLeft <= right && rectTop <= bottom;

    /// <summary>
    /// Delegates to the spot service with two reporters: one that also sets Status, and one that
    /// only appends to the output log.
    /// </summary>
    private bool EnsureSpotGridLoaded()
    {
        return _spots.EnsureSpotGridLoaded(
            Folder,
            message => ReportSpotOverlayStatus(message),
            message => AppendOutput(message));
    }

    /// <summary>
    /// Also passes the current tiles' source images so the service can build its pixel source for
    /// the selected well.
    /// </summary>
    private bool EnsureSpotPixelSourceLoaded()
    {
        return _spots.EnsureSpotPixelSourceLoaded(
            Folder,
            SelectedWell,
            Tiles.Select(tile => tile.SourceImage),
            message => ReportSpotOverlayStatus(message),
            message => AppendOutput(message));
    }

    /// <summary>
    /// Drops every cached region, segmentation and spot source, then re-resolves the overlay modes
    /// that were on. If no run on disk serves the requested combination, each kind is checked alone
    /// and modes without any run are switched off. If more than one mode is left and still no run
    /// covers them together, all three are switched off.
    /// </summary>
    private void InvalidateSegmentationOverlaySources()
    {
        Folder?.XDCE?.InvalidateRegionFileCaches();
        InvalidateLoadedRegionSources();
        InvalidateSegRegionSources();
        _spots.InvalidateLoadedSources();

        // The modes are captured before any are switched off, so the checks below test what was
        // originally requested.
        bool regions = SegRegionsMode;
        bool masks = SegMasksMode;
        bool ellipses = SegEllipsesMode;
        if (regions || masks || ellipses)
        {
            // On success, the selected run is activated straight away and none of the fallback
            // checks run.
            if (RefreshSegOverlayRunsForPlate(regions, masks, ellipses))
            {
                ActivateSelectedSegRegionRun();
            }
            else
            {
                // A kind that was not requested counts as available, so only requested kinds can
                // be switched off. For example, with regions and masks on and no run on disk
                // holding masks, masks is switched off, one mode is left, and the combined retry
                // is skipped.
                bool haveRegions = !regions
                    || DiscoverSegOverlayRuns(Folder, requireRegions: true, requireMasks: false, requireEllipses: false).Count > 0;
                bool haveMasks = !masks
                    || DiscoverSegOverlayRuns(Folder, requireRegions: false, requireMasks: true, requireEllipses: false).Count > 0;
                bool haveEllipses = !ellipses
                    || DiscoverSegOverlayRuns(Folder, requireRegions: false, requireMasks: false, requireEllipses: true).Count > 0;

                // The backing fields are written directly and the change is then announced by
                // hand, instead of going through the property setters.
                if (regions && !haveRegions) { _segRegionsMode = false; OnPropertyChanged(nameof(SegRegionsMode)); ReportNoPlateRegions(); }
                if (masks && !haveMasks) { _segMasksMode = false; OnPropertyChanged(nameof(SegMasksMode)); ReportNoPlateMasks(); }
                if (ellipses && !haveEllipses) { _segEllipsesMode = false; OnPropertyChanged(nameof(SegEllipsesMode)); ReportNoPlateEllipses(); }
                int requestedCount = (SegRegionsMode ? 1 : 0) + (SegMasksMode ? 1 : 0) + (SegEllipsesMode ? 1 : 0);
                // The combined retry runs only when two or more modes survive. Each kind existing
                // alone is not enough: one run must hold them all.
                if (requestedCount > 1 && !RefreshSegOverlayRunsForPlate(SegRegionsMode, SegMasksMode, SegEllipsesMode))
                {
                    _segRegionsMode = false;
                    _segMasksMode = false;
                    _segEllipsesMode = false;
                    OnPropertyChanged(nameof(SegRegionsMode));
                    OnPropertyChanged(nameof(SegMasksMode));
                    OnPropertyChanged(nameof(SegEllipsesMode));
                }
                OnPropertyChanged(nameof(SegOverlayRunSelectorVisible));
                if (SegRegionsMode || SegMasksMode || SegEllipsesMode)
                {
                    // The refresh result is ignored here: with at most one mode left, the per-kind
                    // check above has already shown that such a run exists.
                    RefreshSegOverlayRunsForPlate(SegRegionsMode, SegMasksMode, SegEllipsesMode);
                    ActivateSelectedSegRegionRun();
                }
            }
        }

        // Spot overlays hold no cached runs, so they only need a redraw after the caches are
        // cleared.
        if (SpotGridMode || SpotPixelMode)
        {
            ScheduleSpotOverlayRefresh();
        }
    }

    /// <summary>
    /// Clears both collections under one lock, so code that takes the same lock never sees a well
    /// marked loaded while its source is gone.
    /// </summary>
    private void InvalidateLoadedRegionSources()
    {
        lock (_regionLoadedWellsLock)
        {
            _regionLoadedWells.Clear();
            _regionLoadedSources.Clear();
        }
    }

    private void ReportSpotOverlayStatus(string message)
    {
        Status = message;
        AppendOutput(message);
    }

    /// <summary>
    /// Posts to the UI thread at Background priority and returns at once. Tiles and the zoom
    /// overlay are rebuilt after higher-priority dispatcher work has run.
    /// </summary>
    private void ScheduleSpotOverlayRefresh()
    {
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            UpdateTiles();
            RefreshZoomOverlay();
        },
        global::Avalonia.Threading.DispatcherPriority.Background);
    }
    /// <summary>
    /// Draws the drag marker only while a calibration drag is active on this exact image. File
    /// names are compared case-insensitively.
    /// </summary>
    private void AddActiveCalibrationDragCommands(List<DrawCommand> commands, XDCE_Image? image, Size imageSize)
    {
        // The field is read once into a local so the rest of the method uses one consistent drag
        // state even if the field is cleared meanwhile.
        CalibrationDragState? state = _activeCalibrationDrag;
        if (state == null || image == null)
            return;

        if (!string.Equals(state.CurrentImageName, image.FileName, StringComparison.OrdinalIgnoreCase))
            return;

        // The drag position is held in plate coordinates and projected into this image's pixels.
        // The white outline is 72 pixels square, centred by offsetting 36 on each side.
        Point2f center = RaftDrawingService.ProjectPlatePoint(imageSize, image, state.CurrentX, state.CurrentY);
        commands.Add(new DrawRectangle(
            new Point2f(center.X - 36f, center.Y - 36f),
            72f,
            72f,
            null,
            ColorRgba.White,
            3f));
        commands.Add(RaftDrawingService.BuildDragSquare(center, 60f));
    }

    /// <summary>
    /// Rebuilds one tile's draw commands and swaps a new tile object into every place that shows
    /// it: the grid, the fullscreen view, the hovered-tile reference and the zoom overlay.
    /// </summary>
    private void RefreshTileDrawCommands(RaftTilePreview tile)
    {
        if (tile?.SourceImage == null || tile.ImageBuffer == null)
            return;

        if (!TryGetSelectedWell(out XDCE_ImageGroup? well) || well == null)
            return;

        // The last argument is passed as null here.
        IReadOnlyList<DrawCommand> commands = BuildDrawCommands(well, tile.SourceImage, tile.ImageBuffer, null);
        RaftTilePreview refreshed = CopyTileWithCommands(tile, commands);
        // The reference lookup fails if the tile was already replaced in Tiles. The fallback then
        // matches on label and image name, case-insensitively.
        int index = Tiles.IndexOf(tile);
        if (index < 0)
        {
            index = Tiles.ToList().FindIndex(t =>
                string.Equals(t.Label, tile.Label, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.ImageName, tile.ImageName, StringComparison.OrdinalIgnoreCase));
        }
        if (index >= 0)
        {
            Tiles[index] = refreshed;
            // The current render version is read with Volatile.Read because _tileRenderVersion is
            // shared with other threads. The overlay build is scheduled only when the tile is
            // still in the grid.
            ScheduleAnnotationOverlayBuild(
                Volatile.Read(ref _tileRenderVersion),
                index,
                well,
                refreshed.SourceImage,
                refreshed.ImageBuffer);
        }
        if (FullscreenTile != null &&
            string.Equals(FullscreenTile.Label, tile.Label, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(FullscreenTile.ImageName, tile.ImageName, StringComparison.OrdinalIgnoreCase))
        {
            FullscreenTile = CreateFullscreenTile(refreshed);
        }

        // Without this, the zoom overlay would keep drawing from the stale hovered tile.
        if (IsSameTileForZoom(_lastHoveredTile, tile))
            _lastHoveredTile = refreshed;

        RefreshZoomOverlay();
    }

    /// <summary>
    /// Copies every listed property into a new RaftTilePreview and replaces only DrawCommands. A
    /// property added to RaftTilePreview but not listed here resets to its default whenever a tile
    /// is refreshed.
    /// </summary>
    private static RaftTilePreview CopyTileWithCommands(RaftTilePreview source, IReadOnlyList<DrawCommand> commands)
    {
        return new RaftTilePreview
        {
            Label = source.Label,
            Fov = source.Fov,
            TimePoint = source.TimePoint,
            Wavelength = source.Wavelength,
            ImageName = source.ImageName,
            HasImage = source.HasImage,
            IsLoading = source.IsLoading,
            RenderError = source.RenderError,
            IsSyntheticPreview = source.IsSyntheticPreview,
            SourceImage = source.SourceImage,
            ImageBuffer = source.ImageBuffer,
            PreviewImage = source.PreviewImage,
            DrawCommands = commands,
            SyntheticDrawCommands = source.SyntheticDrawCommands,
            ShowSynthetic = source.ShowSynthetic,
            SpotLabelCommands = source.SpotLabelCommands,
            SpotAssignmentCommands = source.SpotAssignmentCommands,
            SpotDetails = source.SpotDetails,
            ShowSpotLabels = source.ShowSpotLabels,
            ShowSpotAssignments = source.ShowSpotAssignments,
            SelectedSpotText = source.SelectedSpotText,
            ZoomKey = source.ZoomKey,
            ImageWidth = source.ImageWidth,
            ImageHeight = source.ImageHeight,
            ImageSurfaceWidth = source.ImageSurfaceWidth,
            ImageSurfaceHeight = source.ImageSurfaceHeight,
            ImageSurfaceSize = source.ImageSurfaceSize,
            TileMargin = source.TileMargin,
            ImageSurfaceMargin = source.ImageSurfaceMargin,
            CardWidth = source.CardWidth,
            CardHeight = source.CardHeight
        };
    }

    /// <summary>
    /// Maps a pointer position on the tile surface to image pixels. The image is taken to be fitted
    /// uniformly and centred in the surface. For example, a 1000×500 buffer on a 400×400 surface
    /// gets scale 0.4, a 400×200 display area and a vertical offset of 100. The pointer (200,150)
    /// then maps to image (500,125), with fractions of about 0.50 and 0.25.
    /// </summary>
    private static bool TryMapTilePointToImage(
        ImageBuffer? buffer,
        double pointerX,
        double pointerY,
        double surfaceWidth,
        double surfaceHeight,
        out double imageX,
        out double imageY,
        out double fractionX,
        out double fractionY)
    {
        // The out values are zeroed first, so every false return leaves them at 0.
        imageX = 0d;
        imageY = 0d;
        fractionX = 0d;
        fractionY = 0d;

        if (buffer == null || buffer.Width <= 0 || buffer.Height <= 0 || surfaceWidth <= 0d || surfaceHeight <= 0d)
            return false;

        double scale = Math.Min(surfaceWidth / buffer.Width, surfaceHeight / buffer.Height);
        if (scale <= 0d || double.IsNaN(scale) || double.IsInfinity(scale))
            return false;

        double displayWidth = buffer.Width * scale;
        double displayHeight = buffer.Height * scale;
        double offsetX = (surfaceWidth - displayWidth) * 0.5;
        double offsetY = (surfaceHeight - displayHeight) * 0.5;

        double localX = pointerX - offsetX;
        double localY = pointerY - offsetY;
        // Pointers in the letterbox bands outside the displayed image return false rather than
        // being clamped to an edge.
        if (localX < 0d || localY < 0d || localX >= displayWidth || localY >= displayHeight)
            return false;

        imageX = Math.Clamp(localX / scale, 0d, buffer.Width - 1);
        imageY = Math.Clamp(localY / scale, 0d, buffer.Height - 1);
        // Fractions run from 0 at the first pixel to 1 at the last. A one-pixel dimension gives 0
        // rather than dividing by zero.
        fractionX = buffer.Width <= 1 ? 0d : imageX / (buffer.Width - 1);
        fractionY = buffer.Height <= 1 ? 0d : imageY / (buffer.Height - 1);
        return true;
    }

    /// <summary>
    /// Lower bound of the time scrubber: the first available time point, or 1 when there is none.
    /// </summary>
    public int MinTimePoint => _availableTimePoints.Count > 0 ? _availableTimePoints[0] : 1;

    /// <summary>
    /// Drag handle feedback. Changing this never reloads anything: the position label is
    /// the only response while the user is still moving. The actual jump happens in
    /// <see cref="CommitTimePointScrub"/> after a quiet period.
    /// </summary>
    public double TimePointScrub
    {
        // While a drag is pending, the handle shows the pending value instead of the committed
        // TimePoint.
        get => _pendingTimePointScrub ?? TimePoint;
        set
        {
            // NaN and infinity are ignored, so the cast below never sees them.
            if (!double.IsFinite(value))
                return;

            int snapped = NearestAvailableTimePoint((int)Math.Round(value));
            // Landing on the current point with nothing pending starts no timer. Dragging back to
            // the current point after moving away still restarts the timer, and the commit then
            // only refreshes the label.
            if (snapped == TimePoint && !_pendingTimePointScrub.HasValue)
                return;

            _pendingTimePointScrub = snapped;
            OnPropertyChanged(nameof(TimePointScrub));
            OnPropertyChanged(nameof(TimePointPositionLabel));

            // The timer is created lazily and reused. Stop followed by Start restarts its
            // interval, so the commit fires only after the handle has been still for the full
            // settle period.
            _timePointScrubTimer ??= CreateTimePointScrubTimer();
            _timePointScrubTimer.Stop();
            _timePointScrubTimer.Start();
        }
    }

    /// <summary>
    /// “T42 of 314 · 0:08:45” — the pending timepoint while the user is still dragging,
    /// plus the elapsed time when the selected well has a time series.
    /// </summary>
    public string TimePointPositionLabel
    {
        get
        {
            // Outside a drag the label reads only "of N" plus the elapsed time. The "T" prefix
            // appears only while a value is pending.
            int shown = _pendingTimePointScrub ?? TimePoint;
            string timepoint = "of " + MaxTimePoint.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_pendingTimePointScrub.HasValue)
                timepoint = "T" + shown.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + timepoint;

            // ElapsedSecondsAt also updates _fieldDurationSeconds, so it must run before
            // FormatElapsed reads that field.
            var elapsed = ElapsedSecondsAt(shown);
            if (!elapsed.HasValue)
                return timepoint;

            return timepoint + " · " + FormatElapsed(elapsed.Value, _fieldDurationSeconds);
        }
    }

    /// <summary>
    /// Elapsed time with one decimal in seconds for a short movie, otherwise as
    /// hours:minutes:seconds.
    /// </summary>
    internal static string FormatElapsed(double seconds, double movieSeconds)
    {
        // Negative input is clamped to zero. For a longer movie, 3725 seconds gives 3725 / 3600 =
        // 1 hour, 62 % 60 = 2 minutes and 5 seconds, shown as "1:02:05". A short movie gives, for
        // example, "12.3 s".
        seconds = Math.Max(0d, seconds);
        if (movieSeconds < ShortMovieSeconds)
            return seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";

        long total = (long)Math.Round(seconds);
        long hours = total / 3600;
        long minutes = (total / 60) % 60;
        long secs = total % 60;
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0}:{1:00}:{2:00}",
            hours,
            minutes,
            secs);
    }

    /// <summary>Jump now to whichever timepoint the handle has settled on.</summary>
    internal void CommitTimePointScrub()
    {
        // Stopping the timer first means a commit made directly, before the timer fires, is not
        // followed by a second commit.
        _timePointScrubTimer?.Stop();
        if (_pendingTimePointScrub is not int target)
            return;

        // The pending value is cleared before TimePoint is set, so anything reading TimePointScrub
        // or the label afterwards sees the committed point rather than the stale pending one.
        _pendingTimePointScrub = null;
        if (target != TimePoint)
        {
            ClearTimeRegionSaveResult();

            // Keep the session's time position in step with the view.
            if (_session is not null)
                _session = _session with { TimeSeriesOrder = target };
            TimePoint = target;
            Status = $"Moved to T{target:D3}.";
        }

        // Raised even when the target equals the current point, so the handle and label drop the
        // pending "T" form.
        RaiseTimePointPositionChanged();
    }

    private Avalonia.Threading.DispatcherTimer CreateTimePointScrubTimer()
    {
        // Short enough that a pause feels immediate, long enough that a fast drag
        // loads one grid rather than one per timepoint passed.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TimePointScrubSettleMilliseconds) };
        // DispatcherTimer ticks on the UI thread, so the commit runs where the bound properties
        // live.
        timer.Tick += (_, _) => CommitTimePointScrub();
        return timer;
    }

    /// <summary>Nearest timepoint that actually has frames, so the scrubber never lands between two available timepoints.</summary>
    private int NearestAvailableTimePoint(int requested)
    {
        // With no known time points the request is only floored at 1. Otherwise the closest entry
        // wins, and the earlier entry in the list wins a tie because the test is strict. For
        // example, [1,5,9] with a request of 7 gives 5.
        var times = _availableTimePoints;
        if (times.Count == 0)
            return Math.Max(1, requested);

        int best = times[0];
        int distance = Math.Abs(requested - best);
        for (int i = 1; i < times.Count; i++)
        {
            int d = Math.Abs(requested - times[i]);
            if (d < distance)
            {
                best = times[i];
                distance = d;
            }
        }

        return best;
    }

    /// <summary>Elapsed seconds for a timepoint in the selected well, or null when there is no usable time series.</summary>
    private double? ElapsedSecondsAt(int timePoint)
    {
        // Returns null when there is no time series, no plate data, no selected well, or the well
        // is unknown.
        if (!HasTimeSeries ||
            Folder?.XDCE?.Wells is null ||
            string.IsNullOrWhiteSpace(SelectedWell) ||
            !Folder.XDCE.Wells.TryGetValue(SelectedWell, out XDCE_ImageGroup? well) ||
            well is null)
            return null;

        // The cache key and the table must describe the same fov, or a stale reading is shown as the current one.
        var key = SelectedWell + "|" + CurrentFov.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!string.Equals(key, _elapsedTimesKey, StringComparison.Ordinal))
        {
            // The key is stored before the table is computed, so a table that fails to load is not
            // retried until the well or field changes.
            _elapsedTimesKey = key;
            try
            {
                _elapsedSecondsByTimePoint = TimeRegionExport.ElapsedSecondsByTimepoint(well, CurrentFov);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed read leaves an empty table. Every lookup then returns null and the
                // field duration stays 0.
                _elapsedSecondsByTimePoint = new Dictionary<int, double>();
            }

            // The field duration is the largest elapsed value in the table. FormatElapsed uses it
            // to choose between the two formats.
            _fieldDurationSeconds = 0d;
            foreach (double value in _elapsedSecondsByTimePoint.Values)
                _fieldDurationSeconds = Math.Max(_fieldDurationSeconds, value);
        }

        return _elapsedSecondsByTimePoint.TryGetValue(timePoint, out double seconds)
            ? seconds
            : null;
    }

    /// <summary>
    /// Raises all three properties that depend on the available points and the committed or pending
    /// time point.
    /// </summary>
    private void RaiseTimePointPositionChanged()
    {
        OnPropertyChanged(nameof(MinTimePoint));
        OnPropertyChanged(nameof(TimePointScrub));
        OnPropertyChanged(nameof(TimePointPositionLabel));
    }

    /// <summary>
    /// Writes two files into outputFolder, creating the folder if needed:
    /// segmentation-settings.json and ROI_Definition.json. The definition stores the settings
    /// file's absolute path. The method returns the definition's path.
    /// </summary>
    public string ExportTimeRegionDefinition(string outputFolder)
    {
        EnsureSavedTimeRegionsLoaded();
        Directory.CreateDirectory(outputFolder);
        var definition = new TimePointDefinition
        {
            PlateFolder = FolderPath,
            CollarPercent = TimeRegionCollarPercent,
            SizeLimits = ReadTimeRegionSizeLimits(),
            Drift = BuildTimeRegionDriftOptions(),
            SettingsJson = Path.Combine(Path.GetFullPath(outputFolder), "segmentation-settings.json")
        };
        // Regions marked for deletion are left out, so the export matches what the user currently
        // sees.
        foreach (var name in _timeRegionClasses)
            FIVE.VelveRia.TimeRegions.TimeRegionClasses.GetOrAdd(definition.Classes, name);
        foreach (var region in _timeRegions)
            if (!_timeRegionsPendingDelete.Contains(region))
                definition.Regions.Add(region);
        // If no segmentation settings were chosen explicitly, adaptive settings derived from the
        // crop settings are exported instead.
        var settings = _segmentationSettingsChosen
            ? _cropSettings
            : TimeRegionMasks.AdaptiveSettings(_cropSettings, null, null);
        Segmentation.CreateRunSettings(settings, BuildCurrentWvParams()).Save(definition.SettingsJson);
        var definitionPath = Path.Combine(Path.GetFullPath(outputFolder), "ROI_Definition.json");
        definition.Save(definitionPath);
        return definitionPath;
    }

    /// <summary>
    /// Loads a definition from path. In merge mode it adds the regions to the current set; in
    /// replace mode it retires the current set first. It then applies the recorded collar, size
    /// limits and drift settings, and optionally the segmentation settings. It throws while an ROI
    /// operation is running, with no plate or time series, for a definition from a different plate,
    /// and on an ID clash in merge mode.
    /// </summary>
    public void ImportTimeRegionDefinition(string path, bool replace, bool loadSettings = true)
    {
        if (IsSavingTimeRegions || IsFindingMasks)
            throw new InvalidOperationException("Wait for the current ROI operation to finish.");
        if (Folder is null)
            throw new InvalidOperationException("Open a plate first.");
        if (!HasTimeSeries)
            throw new InvalidOperationException("Time Regions require a time series in this window.");

        var definition = TimePointDefinition.Load(path);
        // An empty PlateFolder skips the plate check. Both paths are made absolute and stripped of
        // trailing separators before comparing, and the comparison ignores case only on Windows.
        if (!string.IsNullOrWhiteSpace(definition.PlateFolder) &&
            !string.Equals(Path.GetFullPath(definition.PlateFolder).TrimEnd('\\', '/'),
                Path.GetFullPath(FolderPath).TrimEnd('\\', '/'),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidDataException("The ROI definition belongs to a different plate.");
        }

        HeadlessToolRunner.ValidateTimePointFields(Folder, definition.Regions);
        EnsureSavedTimeRegionsLoaded();
        // Duplicate IDs are checked against live regions only, since regions pending deletion do
        // not count. The check runs before any settings or regions are changed.
        if (!replace)
        {
            foreach (var incoming in definition.Regions)
            foreach (var existing in _timeRegions)
                if (!_timeRegionsPendingDelete.Contains(existing) && incoming.Id == existing.Id)
                    throw new InvalidOperationException(
                        $"ROI {incoming.Id} already exists. Use replace to replace the current set, or assign a new ID.");
        }

        // A definition records the settings it was measured with; apply them before the ROIs.
        if (loadSettings && !string.IsNullOrWhiteSpace(definition.SettingsJson))
            ApplySegRunSettingsCore(definition.SettingsJson, markSessionTouched: true, refreshTiles: true, persistWavelengths: false);
        if (replace)
        {
            // The loop runs backwards so that RemoveAt does not shift the indices still to be
            // visited. Regions that already have saved outlines are marked for deletion rather
            // than removed.
            for (int i = _timeRegions.Count - 1; i >= 0; i--)
            {
                var existing = _timeRegions[i];
                if (_savedTimeRegionOutlines.ContainsKey(existing))
                    _timeRegionsPendingDelete.Add(existing);
                else
                    _timeRegions.RemoveAt(i);
            }
        }

        // Imported IDs are taken out of the reusable pool, and the next ID is raised above them.
        // For example, imported IDs 3 and 7 with a next ID of 5 give a next ID of 8.
        foreach (var imported in definition.Regions)
        {
            _timeRegions.Add(imported);
            _reusableTimeRegionIds.Remove(imported.Id);
            _nextTimeRegionId = Math.Max(_nextTimeRegionId, imported.Id + 1);
        }

        foreach (var name in definition.Classes)
            FIVE.VelveRia.TimeRegions.TimeRegionClasses.GetOrAdd(_timeRegionClasses, name);

        TimeRegionCollarPercent = definition.CollarPercent;
        ApplyTimeRegionSizeLimits(definition.SizeLimits);
        TimeRegionDriftEvery = definition.Drift.EveryTimepoints;
        // A disabled drift maps to none. PerObject and Hybrid map to their own options, and any
        // other scope becomes "Per Well".
        SelectedTimeRegionDriftScope = !definition.Drift.Enabled
            ? TimeRegionDriftNone
            : definition.Drift.Scope == TimeRegionDriftScope.PerObject
                ? TimeRegionDriftPerObject
                : definition.Drift.Scope == TimeRegionDriftScope.Hybrid
                    ? TimeRegionDriftHybrid
                    : "Per Well";
        // Only the Line model maps to the straight-line option; every other model maps to
        // follow-samples.
        SelectedTimeRegionDriftModel = definition.Drift.Model == TimeRegionDriftModel.Line
            ? TimeRegionDriftStraightLine
            : TimeRegionDriftFollowSamples;

        TimeRegionsMode = true;
        TimeRegionStatus = $"Imported {definition.Regions.Count} ROI(s). Review outlines, then Measure & Save.";
        RaiseTimeRegionCountsChanged();
        RefreshTimeRegionOverlays();

        // Loaded settings change what the grid shows, so rebuild it now; otherwise show the field tiles.
        if (loadSettings && !string.IsNullOrWhiteSpace(definition.SettingsJson))
            UpdateTiles();
        else
            ShowFieldTilesForTimeRegions();
    }

    public bool CanEditTimeRegionLabels => CanClearTimeRegionWell;

    /// <summary>
    /// The rows hold the same TimeRegion objects as _timeRegions, so applying the editor changes
    /// those regions in place.
    /// </summary>
    public TimeRegionLabelsViewModel CreateTimeRegionLabelsEditor()
    {
        // The selected well's ROIs only.
        var rows = new List<FIVE.VelveRia.TimeRegions.TimeRegion>();
        foreach (var region in _timeRegions)
            if (IsClearableInSelectedWell(region))
                rows.Add(region);
        return new TimeRegionLabelsViewModel(SelectedWell ?? "", rows, _timeRegionClasses);
    }

    /// <summary>
    /// Copies names and classes from the editor rows back onto their regions. Blank names become
    /// empty strings. Rows whose region has since been removed, marked for deletion or replaced are
    /// skipped, so an editor left open across edits cannot revive them.
    /// </summary>
    public void ApplyTimeRegionLabels(TimeRegionLabelsViewModel editor)
    {
        if (TimeRegionOperationActive)
            throw new InvalidOperationException("Wait for the ROI operation to finish.");

        var live = new HashSet<FIVE.VelveRia.TimeRegions.TimeRegion>(_timeRegions);
        int applied = 0;
        foreach (var row in editor.Rows)
        {
            var region = row.Region;
            if (!live.Contains(region) || _timeRegionsPendingDelete.Contains(region) || _timeRegionsReplaced.Contains(region))
                continue;
            string name = string.IsNullOrWhiteSpace(row.Name) ? "" : row.Name;
            string classification = row.SelectedClass.Value;
            // Unchanged rows are not counted, so the status reports only regions that really
            // changed.
            if (region.Name == name && region.Class == classification)
                continue;
            region.Name = name;
            region.Class = classification;
            applied++;
        }

        // The class list combines the editor's classes with every class an ROI carries.
        var updatedClasses = FIVE.VelveRia.TimeRegions.TimeRegionClasses.Build(editor.ClassNames(), _timeRegions);
        bool classesChanged = !SameTimeRegionClasses(_timeRegionClasses, updatedClasses);
        // The rebuilt class list is stored even when it matches the old one. The early return only
        // skips clearing the save result and refreshing when neither labels nor classes changed.
        _timeRegionClasses = updatedClasses;
        if (applied == 0 && !classesChanged)
            return;

        ClearTimeRegionSaveResult();
        TimeRegionStatus = $"Updated labels for {applied} ROI(s). Measure & Save keeps names and classes with this plate.";
        RaiseTimeRegionCountsChanged();
        RefreshTimeRegionOverlays();
    }
}
