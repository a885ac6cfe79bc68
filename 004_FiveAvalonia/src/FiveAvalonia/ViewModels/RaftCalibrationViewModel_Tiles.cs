/*
 * Builds the four quadrant tile previews of the raft calibration view and the overlay commands
 * drawn on them. It sizes each tile's image surface, reuses one cached bitmap per quadrant,
 * renders previews, and collects draw commands from whichever overlay modes are switched on.
 * Image-check annotation overlays are built on a background task. They are applied on the UI
 * thread only while the tile render version, the latest request id for that quadrant and image,
 * and the tile itself still match. Zoom commands rebuild the same overlays in source-image
 * coordinates, project them into the zoom view and add the crosshairs at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FIVE;
using FIVE.Geometry;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.FOVtoRaftID;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Clears the field before cancelling, so a second call finds null and does nothing. Any
    /// exception thrown by Cancel, such as one from a registered callback or from a disposed
    /// source, is swallowed. The source is not disposed here.
    /// </summary>
    private void CancelForegroundTileRender()
    {
        try
        {
            var cts = _foregroundRenderCts;
            _foregroundRenderCts = null;
            cts?.Cancel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Puts together an immutable-style tile record from what the caller has already rendered.
    /// HasImage depends only on whether a source image exists, so a tile whose render failed still
    /// reports an image and can show RenderError. Without a buffer, ImageWidth and ImageHeight fall
    /// back to 1 rather than 0. The card size adds a fixed 2 plus the side padding to the width,
    /// and the header, bottom, side and top offsets to the height. For example, a 200-wide surface
    /// with TileSidePad 4 gives CardWidth 200 + 2 + 8 = 210.
    /// </summary>
    private RaftTilePreview CreateTilePreview(
        int index,
        int fov,
        int timePoint,
        short wavelength,
        XDCE_Image image,
        RenderedTile rendered,
        Avalonia.Media.Imaging.Bitmap preview,
        IReadOnlyList<DrawCommand> commands,
        string renderError = null,
        bool isLoading = false)
    {
        var buffer = rendered?.Buffer;
        var hasSourceImage = image is not null;
        // Both limits are TileImageSize, so the surface fits inside a square box while keeping the
        // image's aspect ratio.
        var surfaceSize = ResolveTileSurfaceSize(buffer, image, TileImageSize, TileImageSize);
        var imageSurfaceWidth = surfaceSize.Width;
        var imageSurfaceHeight = surfaceSize.Height;
        var zoomKey = BuildNormalZoomKey(index, fov, timePoint, wavelength, image);
        return new RaftTilePreview
        {
            Label = TileLabel(index),
            Fov = fov,
            ImageName = image?.FileName ?? "Does not exist",
            TimePoint = timePoint,
            Wavelength = wavelength,
            HasImage = hasSourceImage,
            IsLoading = isLoading,
            RenderError = renderError ?? "",
            SourceImage = image,
            ImageBuffer = buffer,
            PreviewImage = preview,
            DrawCommands = commands,
            ZoomKey = zoomKey,
            ImageWidth = buffer?.Width ?? 1,
            ImageHeight = buffer?.Height ?? 1,
            ImageSurfaceWidth = imageSurfaceWidth,
            ImageSurfaceHeight = imageSurfaceHeight,
            ImageSurfaceSize = Math.Max(imageSurfaceWidth, imageSurfaceHeight),
            TileMargin = TileItemMargin,
            ImageSurfaceMargin = TileImageSurfaceMargin,
            CardWidth = imageSurfaceWidth + 2 + TileSidePad * 2,
            CardHeight = imageSurfaceHeight + TileHeaderHeight + TileBottomPad + TileSidePad + TileImageTopOffset
        };
    }

    /// <summary>
    /// Prefers the rendered buffer's size. If there is no buffer, or it has a zero size, it uses
    /// the pixel size of the image's parent group. If neither is known, width and height stay 0 and
    /// FitImageSurface returns the whole box.
    /// </summary>
    private static (double Width, double Height) ResolveTileSurfaceSize(ImageBuffer buffer, XDCE_Image image, double maxWidth, double maxHeight)
    {
        var width = (double)(buffer?.Width ?? 0);
        var height = (double)(buffer?.Height ?? 0);

        if (width <= 0 || height <= 0)
        {
            var parent = image?.Parent;
            if (parent is not null)
            {
                width = parent.ImageWidth_in_Pixels;
                height = parent.ImageHeight_in_Pixels;
            }
        }

        return FitImageSurface(width, height, maxWidth, maxHeight);
    }

    /// <summary>
    /// Scales the source uniformly so it fits inside the box, enlarging or shrinking as needed.
    /// Example: 2048x1024 into 300x300 gives scale min(0.146, 0.293) = 0.146, so the result is
    /// 300x150. A 100x50 source gets scale 3 and also becomes 300x150. Sizes that are non-positive,
    /// NaN or infinite return the full box.
    /// </summary>
    private static (double Width, double Height) FitImageSurface(double sourceWidth, double sourceHeight, double maxWidth, double maxHeight)
    {
        // Clamping to at least 1 keeps the later division and the returned fallback box from being
        // zero or negative.
        maxWidth = Math.Max(1, maxWidth);
        maxHeight = Math.Max(1, maxHeight);

        if (sourceWidth <= 0 || sourceHeight <= 0 || double.IsNaN(sourceWidth) || double.IsNaN(sourceHeight) || double.IsInfinity(sourceWidth) || double.IsInfinity(sourceHeight))
        {
            return (maxWidth, maxHeight);
        }

        var scale = Math.Min(maxWidth / sourceWidth, maxHeight / sourceHeight);
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            return (maxWidth, maxHeight);
        }

        // Rounding can reach 0 for a very thin image, so each side is held at a minimum of 1.
        var width = Math.Max(1, Math.Round(sourceWidth * scale));
        var height = Math.Max(1, Math.Round(sourceHeight * scale));
        return (width, height);
    }

    /// <summary>
    /// Acts only when fullscreen is showing the same quadrant label (case-insensitive), so updates
    /// to other quadrants leave it alone. IsFullscreen then follows whether CreateFullscreenTile
    /// returned a tile.
    /// </summary>
    private void RefreshFullscreenTileAfterTileUpdate(RaftTilePreview updated)
    {
        if (FullscreenTile == null || !string.Equals(FullscreenTile.Label, updated.Label, StringComparison.OrdinalIgnoreCase))
            return;

        FullscreenTile = CreateFullscreenTile(updated);
        IsFullscreen = FullscreenTile != null;
    }

    /// <summary>
    /// Indexes 0 to 2 map to their corners. Every other value, negatives and values above 3
    /// included, becomes "LR".
    /// </summary>
    private static string TileLabel(int index) => index switch
    {
        0 => "UL",
        1 => "UR",
        2 => "LL",
        _ => "LR"
    };

    /// <summary>
    /// The key is built from the quadrant label, FOV, time point, wavelength and the image's full
    /// path. If there is no path it uses the file name, and an empty string when there is no image.
    /// For example, quadrant 1, FOV 5, time 0, wavelength 2 gives "UR|5|0|2|&lt;path&gt;".
    /// </summary>
    private static string BuildNormalZoomKey(int index, int fov, int timePoint, short wavelength, XDCE_Image image)
    {
        var imageKey = image?.FullPath ?? image?.FileName ?? "";
        return $"{TileLabel(index)}|{fov}|{timePoint}|{wavelength}|{imageKey}";
    }

    /// <summary>
    /// Runs only when at least four non-null images were assigned. It reports when every one of
    /// them has the same FOV, either in row/column mode or when more than one distinct FOV was
    /// requested. The message goes to both the trace and the output pane.
    /// </summary>
    private void ReportDuplicateQuadrantAssignments(XDCE_ImageGroup well, XDCE_Image[] images, int[] fovs, bool useRowColumn)
    {
        var actualImages = images.Where(i => i is not null).Cast<XDCE_Image>().ToArray();
        if (actualImages.Length < 4)
            return;

        var distinctAssignedFovs = actualImages.Select(i => i.FOV).Distinct().Count();
        var distinctRequestedFovs = fovs.Distinct().Count();
        var zStatsProbablyOversized = distinctAssignedFovs == 1 && (useRowColumn || distinctRequestedFovs > 1);
        if (!zStatsProbablyOversized)
            return;

        // The signature combines well, time point, the first image's wavelength, the requested
        // FOVs and the assigned file names. Comparing it with the last reported signature means a
        // repeated refresh of the same assignment is logged only once, until something in it
        // changes.
        var signature = $"{well?.NameAtLevel}|T{TimePoint}|WV{actualImages[0].wavelength}|{string.Join(",", fovs)}|{string.Join(",", actualImages.Select(i => i.FileName))}";
        if (string.Equals(signature, _lastDuplicateQuadrantSignature, StringComparison.Ordinal))
            return;

        _lastDuplicateQuadrantSignature = signature;
        var assigned = string.Join(", ", actualImages.Select((image, index) => $"{TileLabel(index)}={image.FOV}/{image.FileName}"));
        var message = $"Duplicate quadrant FOV assignment detected for {SelectedWell}: {assigned}. Requested fovs: {string.Join(",", fovs)}.";
        Trace.WriteLine("[RaftCal] " + message);
        AppendOutput(message);
    }

    /// <summary>
    /// Keeps one bitmap per quadrant slot. If the slot already holds a bitmap made from this exact
    /// buffer instance (a reference comparison, not a content comparison), it is returned without
    /// copying pixels. Otherwise the existing bitmap is handed to the adapter to update or replace.
    /// An index outside the pools still gets a bitmap, but it is not cached.
    /// </summary>
    private Bitmap? UpdatePooledTileBitmap(int index, ImageBuffer? buffer)
    {
        if (buffer == null)
            return null;

        var existing = index >= 0 && index < _tileBitmapPool.Length ? _tileBitmapPool[index] : null;
        if (existing != null && index >= 0 && index < _tileBitmapSourcePool.Length && ReferenceEquals(_tileBitmapSourcePool[index], buffer))
            return existing;

        var bitmap = ImageBufferWriteableBitmapAdapter.UpdateOrCreate(existing, buffer);
        if (index >= 0 && index < _tileBitmapPool.Length)
        {
            _tileBitmapPool[index] = bitmap;
            // When the adapter returns null, the source slot is cleared so the next call for this
            // buffer does not skip the work.
            _tileBitmapSourcePool[index] = bitmap is null ? null : buffer;
        }
        return bitmap;
    }

    /// <summary>
    /// Returns null when there is no image or no session can be built for it. It reads the
    /// brightness flag from the current brightness state when called.
    /// </summary>
    private RenderedTile? RenderPreview(XDCE_ImageGroup well, XDCE_Image? image, int quadrantIndex)
    {
        if (image is null)
            return null;

        var renderSession = BuildSession(well, image);
        if (renderSession is null)
            return null;

        var algorithmicBrightness = GetBrightnessState().BrightnessFlag;
        return _renderer.Render(renderSession, image, _imageQueue, algorithmicBrightness, quadrantIndex, null);
    }

    /// <summary>
    /// Uses the session and brightness flag supplied by the caller instead of reading current
    /// state, so the render uses the values the caller captured.
    /// </summary>
    private RenderedTile? RenderPreview(RaftCalSessionState renderSession, XDCE_Image? image, int quadrantIndex, bool algorithmicBrightness)
    {
        return _renderer.Render(renderSession, image, _imageQueue, algorithmicBrightness, quadrantIndex, null);
    }

    /// <summary>
    /// Builds a tile's overlay commands in a fixed list order. First come calibration or grid,
    /// regions, masks, ellipses and the active calibration drag, then any supplied annotation
    /// commands, then spot grid and spot pixels. Missing well, image or buffer yields an empty
    /// list. The calibration source falls back from the well's settings to the session's, then to a
    /// new CalibrationRafts.
    /// </summary>
    private IReadOnlyList<DrawCommand> BuildDrawCommands(XDCE_ImageGroup well, XDCE_Image image, ImageBuffer buffer, IReadOnlyList<DrawCommand>? annotationCommands = null)
    {
        if (well is null || image is null || buffer is null)
            return Array.Empty<DrawCommand>();

        var commands = new List<DrawCommand>();
        var imageSize = new Size(buffer.Width, buffer.Height);
        var calibration = well.CalibrationRaftSettings ?? _session?.Calibration ?? new CalibrationRafts();

        try
        {
            if (SeeCalibrationMode || GridMode)
            {
                if (calibration.Calibrated)
                {
                    // The grid-only flag is set when GridMode is on without SeeCalibrationMode.
                    // The raft id of an active drag is passed in as well.
                    var overlay = _drawing.BuildCalibrationOverlay(imageSize, image, calibration, well, GridMode && !SeeCalibrationMode, _activeCalibrationDrag?.RaftId);
                    commands.AddRange(overlay.Commands);
                }
            }
            if (SegRegionsMode)
            {
                if (TryGetSegRegionOverlays(image, out var regionOverlays))
                {
                    commands.AddRange(_drawing.BuildRegionOverlay(imageSize, image, regionOverlays));
                }
            }
            if (SegMasksMode)
            {
                if (TryGetSegMaskOverlayCommands(image, imageSize, out var maskCommands))
                {
                    commands.AddRange(maskCommands);
                }
            }
            if (SegEllipsesMode)
            {
                if (TryGetSegEllipseOverlayCommands(image, imageSize, out var ellipseCommands))
                {
                    commands.AddRange(ellipseCommands);
                }
            }
            AddActiveCalibrationDragCommands(commands, image, imageSize);
        }
        catch (Exception ex)
        {
            AppendOutput("Drawing overlay failed: " + ex.Message);
        }

        // Annotation commands are added outside both try blocks, so an overlay failure never drops
        // them.
        if (annotationCommands is not null && annotationCommands.Count > 0)
            commands.AddRange(annotationCommands);

        try
        {
            if (SpotGridMode)
            {
                commands.AddRange(BuildSpotGridCommands(image, imageSize));
            }
            if (SpotPixelMode)
            {
                commands.AddRange(BuildSpotPixelCommands(image, imageSize));
            }
        }
        catch (Exception ex)
        {
            AppendOutput("SegSpots overlay failed: " + ex.Message);
        }

        return commands;
    }

    /// <summary>
    /// Starts a background build of image-check point commands for one quadrant. Each request gets
    /// an id from an atomic counter and is stored under a key for the quadrant and image. Only the
    /// newest request for that key can later be applied. Nothing is scheduled unless annotated mode
    /// is on and the well has a points list.
    /// </summary>
    private void ScheduleAnnotationOverlayBuild(
        int renderVersion,
        int tileIndex,
        XDCE_ImageGroup well,
        XDCE_Image image,
        ImageBuffer buffer)
    {
        if (!ViewAnnotatedMode || well?.ImageCheck_PointsList is null || image is null || buffer is null || tileIndex < 0)
            return;

        var requestKey = BuildAnnotationOverlayKey(TileLabel(tileIndex), image);
        var requestId = Interlocked.Increment(ref _annotationOverlayRequestId);
        _annotationOverlayRequests[requestKey] = requestId;
        var imageSize = new Size(buffer.Width, buffer.Height);
        var pointList = well.ImageCheck_PointsList;

        Task.Run(() => _drawing.BuildCheckPointCommands(image, imageSize, pointList))
            .ContinueWith(task =>
            {
                if (task.Exception is not null)
                {
                    var message = task.Exception.GetBaseException().Message;
                    // Errors are reported on the UI thread, and only if no newer tile render has
                    // started since this request.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (renderVersion == Volatile.Read(ref _tileRenderVersion))
                            AppendOutput("Image-check overlay failed: " + message);
                    }, Avalonia.Threading.DispatcherPriority.Background);
                    return;
                }

                // The task ran without a cancellation token and its Exception is null here, so
                // GetResult returns the finished list without throwing.
                var annotationCommands = task.GetAwaiter().GetResult();
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => ApplyAnnotationOverlay(renderVersion, requestKey, requestId, tileIndex, annotationCommands),
                    Avalonia.Threading.DispatcherPriority.Background);
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Applies the background result only if it is still current. The render version must be
    /// unchanged, annotated mode still on, this request the latest for its key, the index within
    /// Tiles, and the tile at that index still showing the same image. Any failed check drops the
    /// result silently.
    /// </summary>
    private void ApplyAnnotationOverlay(
        int renderVersion,
        string requestKey,
        long requestId,
        int tileIndex,
        IReadOnlyList<DrawCommand> annotationCommands)
    {
        if (renderVersion != Volatile.Read(ref _tileRenderVersion) || !ViewAnnotatedMode)
            return;
        if (!_annotationOverlayRequests.TryGetValue(requestKey, out var latestRequest) || latestRequest != requestId)
            return;
        if (tileIndex < 0 || tileIndex >= Tiles.Count)
            return;

        var existing = Tiles[tileIndex];
        if (existing.SourceImage is null || existing.ImageBuffer is null)
            return;
        if (!string.Equals(BuildAnnotationOverlayKey(existing.Label, existing.SourceImage), requestKey, StringComparison.Ordinal))
            return;

        var well = ResolveTileWell(existing);
        if (well is null)
            return;

        // Rebuilds the full command list rather than appending to the old one, so the other
        // overlays reflect the modes in effect now.
        var commands = BuildDrawCommands(well, existing.SourceImage, existing.ImageBuffer, annotationCommands);
        var updated = CopyTileWithCommands(existing, commands);
        Tiles[tileIndex] = updated;
        RefreshFullscreenTileAfterTileUpdate(updated);
        // Compares against the tile before replacement. This makes the hovered-tile reference
        // point at the updated copy, so the zoom refresh that follows sees the new commands.
        if (IsSameTileForZoom(_lastHoveredTile, existing))
            _lastHoveredTile = updated;
        RefreshZoomOverlay();
    }

    /// <summary>
    /// Uses invariant-culture numbers so the key text does not change with the user's locale. A
    /// blank full path falls back to the file name, then to an empty string. The same key built in
    /// ApplyAnnotationOverlay must equal the one stored at scheduling time.
    /// </summary>
    private static string BuildAnnotationOverlayKey(string label, XDCE_Image image)
    {
        var imageKey = image.FullPath;
        if (string.IsNullOrWhiteSpace(imageKey))
            imageKey = image.FileName ?? "";

        return string.Concat(
            label,
            "|",
            image.WellLabel ?? "",
            "|",
            image.FOV.ToString(CultureInfo.InvariantCulture),
            "|",
            image.TimeSeriesOrder.ToString(CultureInfo.InvariantCulture),
            "|",
            image.wavelength.ToString(CultureInfo.InvariantCulture),
            "|",
            imageKey);
    }

    /// <summary>
    /// Treats two previews as the same tile when label and image name (both case-insensitive), FOV,
    /// time point and wavelength match. Buffers and commands are ignored, so a refreshed copy still
    /// counts as the same tile.
    /// </summary>
    private static bool IsSameTileForZoom(RaftTilePreview? candidate, RaftTilePreview tile)
    {
        return candidate is not null &&
               string.Equals(candidate.Label, tile.Label, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(candidate.ImageName, tile.ImageName, StringComparison.OrdinalIgnoreCase) &&
               candidate.Fov == tile.Fov &&
               candidate.TimePoint == tile.TimePoint &&
               candidate.Wavelength == tile.Wavelength;
    }

    /// <summary>
    /// Passes the folder and three callbacks to the spot service: one to schedule a later overlay
    /// refresh, one to report status, and one to write output.
    /// </summary>
    private IReadOnlyList<DrawCommand> BuildSpotGridCommands(XDCE_Image image, Size imageSize)
    {
        return _spots.BuildSpotGridCommands(
            Folder,
            image,
            imageSize,
            ScheduleSpotOverlayRefresh,
            ReportSpotOverlayStatus,
            AppendOutput);
    }

    /// <summary>
    /// Same callbacks as the grid builder, but for per-pixel spot commands.
    /// </summary>
    private IReadOnlyList<DrawCommand> BuildSpotPixelCommands(XDCE_Image image, Size imageSize)
    {
        return _spots.BuildSpotPixelCommands(
            Folder,
            image,
            imageSize,
            ScheduleSpotOverlayRefresh,
            ReportSpotOverlayStatus,
            AppendOutput);
    }

    /// <summary>
    /// Builds the zoom view's commands for a window whose top-left corner is at sourceLeft,
    /// sourceTop in the source buffer. Synthetic previews only project lists already stored on the
    /// tile, chosen by the display flags. Real tiles rebuild their overlays from the source image.
    /// In every path that has commands, the crosshairs go last when requested, and an empty buffer
    /// or missing image yields only the crosshairs.
    /// </summary>
    private IReadOnlyList<DrawCommand> BuildZoomDrawCommands(RaftTilePreview tile, ImageBuffer sourceBuffer, int sourceLeft, int sourceTop, bool includeCrosshairs = true)
    {
        if (sourceBuffer.Width <= 0 || sourceBuffer.Height <= 0)
            return includeCrosshairs ? ZoomCrosshairCommands : Array.Empty<DrawCommand>();
        // Capacity is just a size hint of the crosshairs plus a small margin.
        var commands = new List<DrawCommand>(ZoomCrosshairCommands.Count + 8);

        if (tile.IsSyntheticPreview)
        {
            var normalCommands = tile.DrawCommands;
            if (normalCommands is not null && normalCommands.Count > 0)
                commands.AddRange(ProjectDrawCommandsToZoom(tile.DrawCommands, sourceLeft, sourceTop, ZoomScale));

            if (ZoomShowSynthetic)
            {
                var syntheticCommands = tile.SyntheticDrawCommands;
                if (syntheticCommands is not null && syntheticCommands.Count > 0)
                    commands.AddRange(ProjectDrawCommandsToZoom(tile.SyntheticDrawCommands, sourceLeft, sourceTop, ZoomScale));
            }

            if (ShowSpotAssignments)
            {
                var spotCommands = tile.SpotAssignmentCommands;
                if (spotCommands is not null && spotCommands.Count > 0)
                    commands.AddRange(ProjectDrawCommandsToZoom(tile.SpotAssignmentCommands, sourceLeft, sourceTop, ZoomScale));
            }

            if (ShowSpotLabels)
            {
                var labelCommands = tile.SpotLabelCommands;
                if (labelCommands is not null && labelCommands.Count > 0)
                    commands.AddRange(ProjectDrawCommandsToZoom(tile.SpotLabelCommands, sourceLeft, sourceTop, ZoomScale));
            }

            if (includeCrosshairs)
                commands.AddRange(ZoomCrosshairCommands);
            return commands;
        }

        var image = tile.SourceImage;
        if (image is null)
            return includeCrosshairs ? ZoomCrosshairCommands : Array.Empty<DrawCommand>();

        // Only polylines marked IsAnnotation are taken here. They are added even when
        // ZoomShowSynthetic is off.
        if (ViewAnnotatedMode)
        {
            var normalCommands = tile.DrawCommands;
            if (normalCommands is not null && normalCommands.Count > 0)
            {
                var annotationCommands = new List<DrawCommand>();
                foreach (var command in tile.DrawCommands)
                {
                    if (command is DrawPolyline { IsAnnotation: true })
                        annotationCommands.Add(command);
                }
                commands.AddRange(ProjectDrawCommandsToZoom(annotationCommands, sourceLeft, sourceTop, ZoomScale));
            }
        }

        // With synthetic overlays hidden, the zoom shows only annotation polylines and crosshairs.
        if (!ZoomShowSynthetic)
        {
            if (includeCrosshairs)
                commands.AddRange(ZoomCrosshairCommands);
            return commands;
        }

        var well = ResolveTileWell(tile);
        var imageSize = new Size(sourceBuffer.Width, sourceBuffer.Height);
        try
        {
            var calibration = well?.CalibrationRaftSettings ?? _session?.Calibration;
            if (SeeCalibrationMode || GridMode)
            {
                // Unlike BuildDrawCommands there is no fallback to a new calibration. A missing
                // well or an uncalibrated setup simply skips this overlay.
                if (calibration?.Calibrated == true && well is not null)
                {
                    var sourceOverlay = _drawing.BuildCalibrationOverlay(imageSize, image, calibration, well, GridMode && !SeeCalibrationMode, _activeCalibrationDrag?.RaftId);
                    commands.AddRange(ProjectDrawCommandsToZoom(sourceOverlay.Commands, sourceLeft, sourceTop, ZoomScale));
                }
            }
            if (SegRegionsMode)
            {
                if (TryGetSegRegionOverlays(image, out var regionOverlays))
                {
                    commands.AddRange(ProjectDrawCommandsToZoom(_drawing.BuildRegionOverlay(imageSize, image, regionOverlays), sourceLeft, sourceTop, ZoomScale));
                }
            }
            if (SegMasksMode)
            {
                if (TryGetSegMaskOverlayCommands(image, imageSize, out var maskCommands))
                {
                    commands.AddRange(ProjectDrawCommandsToZoom(maskCommands, sourceLeft, sourceTop, ZoomScale));
                }
            }
            if (SegEllipsesMode)
            {
                if (TryGetSegEllipseOverlayCommands(image, imageSize, out var ellipseCommands))
                {
                    commands.AddRange(ProjectDrawCommandsToZoom(ellipseCommands, sourceLeft, sourceTop, ZoomScale));
                }
            }
        }
        catch (Exception ex)
        {
            AppendOutput("Zoom calibration overlay failed: " + ex.Message);
        }

        try
        {
            // Every DrawDot in the tile's commands is added, not only ones marked as annotations.
            // This happens only when ZoomShowSynthetic is on.
            if (ViewAnnotatedMode)
            {
                var normalCommands = tile.DrawCommands;
                if (normalCommands is not null && normalCommands.Count > 0)
                {
                    var annotationCommands = new List<DrawCommand>();
                    foreach (var command in tile.DrawCommands)
                    {
                        if (command is DrawDot)
                            annotationCommands.Add(command);
                    }
                    commands.AddRange(ProjectDrawCommandsToZoom(annotationCommands, sourceLeft, sourceTop, ZoomScale));
                }
            }
        }
        catch (Exception ex)
        {
            AppendOutput("Zoom annotation overlay failed: " + ex.Message);
        }

        try
        {
            if (SpotGridMode)
            {
                commands.AddRange(ProjectDrawCommandsToZoom(BuildSpotGridCommands(image, imageSize), sourceLeft, sourceTop, ZoomScale));
            }
            if (SpotPixelMode)
            {
                // Not passed through ProjectDrawCommandsToZoom. This builder receives the source
                // offset, zoom preview size and scale itself, and works from the source buffer.
                commands.AddRange(_spots.BuildZoomSpotPixelCommands(
                    Folder,
                    image,
                    sourceBuffer,
                    sourceLeft,
                    sourceTop,
                    ZoomPreviewWidth,
                    ZoomPreviewHeight,
                    ScheduleSpotOverlayRefresh,
                    ZoomScale));
            }
        }
        catch (Exception ex)
        {
            AppendOutput("Zoom spot overlay failed: " + ex.Message);
        }

        if (includeCrosshairs)
            commands.AddRange(ZoomCrosshairCommands);
        return commands;
    }
}
