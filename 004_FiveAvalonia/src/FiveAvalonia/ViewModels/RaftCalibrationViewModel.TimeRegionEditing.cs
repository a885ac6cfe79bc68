using FIVE;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using DORNEVIA.Utilities;
using FuzzySharp;
using FiveAvalonia;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using OpenCvSharp;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FIVE.RaftCal;
using FIVE.RaftCal.Primitives;
using CoreImageLoader;
using CommunityToolkit.HighPerformance;
using Google.Apis.Sheets.v4.Data;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Finishes the current ROI gesture. Whether anything needs saving is
    /// decided in one place, whatever kind of gesture this was.
    /// </summary>
    private void EndTimeRegionGesture()
    {
        TimeRegionDrag drag = _timeRegionDrag;
        // The drag is cleared before anything else so a re-entrant refresh below never draws the
        // finished gesture as still in progress.
        _timeRegionDrag = null;
        if (drag == null)
        {
            return;
        }

        TimeRegion region = drag.Region;
        if (drag.Kind == TimeRegionDragKind.Create)
        {
            _timeRegions.Add(region);
            // The id was taken from the reusable pool when the gesture began; removing it here
            // stops a later region from being given the same id.
            _reusableTimeRegionIds.Remove(region.Id);
            // A created region has been drawn with an id that may sit above the counter, so the
            // counter is pushed past it to keep fresh ids unique.
            _nextTimeRegionId = Math.Max(_nextTimeRegionId, region.Id + 1);
            TimeRegionStatus = $"Added {region.DisplayName} (yellow until saved). Drag its corners to fit.";
        }
        else if (drag.Moved)
        {
            // A move can land exactly on the saved outline, in which case the region reads as
            // saved again rather than edited.
            TimeRegionStatus = StateOf(region) == TimeRegionState.Saved
                ? $"{region.DisplayName} is back to its saved outline."
                : $"Updated {region.DisplayName} (yellow until saved).";
        }
        else
        {
            // A press with no movement changed nothing, so only the idle hint is shown.
            TimeRegionStatus = TimeRegionIdleHint();
        }

        RaiseTimeRegionCountsChanged();
        RefreshTimeRegionOverlays();
    }

    /// <summary>
    /// The starting outline for a new ROI: a square near, but not at, the double
    /// click, sized to a sensible fraction of the field of view and to what the
    /// zoom can actually show, and kept inside the field. Polygons use the same
    /// box as their range of vertices.
    /// </summary>
    private List<TimeRegionPoint> DefaultTimeRegionOutline(
        TimeRegion region,
        RaftTilePreview tile,
        TimeRegionPoint center)
    {
        (double Left, double Top, double Size) box =
            DefaultRegionBox(region.Shape, TimeRegionSides, tile, center);
        return TimeRegionGeometry.CreateShape(
            region.Shape,
            TimeRegionSides,
            box.Left,
            box.Top,
            box.Size,
            box.Size);
    }

    /// <summary>The default ROI is a square around the double click, near but not at it.</summary>
    private (double Left, double Top, double Size) DefaultRegionBox(
        TimeRegionShape shape,
        int sides,
        RaftTilePreview tile,
        TimeRegionPoint center)
    {
        ImageBuffer buffer = tile.ImageBuffer;
        (int fieldWidth, int fieldHeight) = FieldPixelSize(tile);
        double scaleX = (double)fieldWidth / buffer.Width;
        double scaleY = (double)fieldHeight / buffer.Height;
        double zoom = Math.Clamp(ZoomScale, ZoomScaleMin, ZoomScaleMax);
        // 239 by 207 is treated as the visible zoom area in screen units; dividing by zoom and
        // scaling to field pixels gives how much of the field it shows. At zoom 2 and scale 4 that
        // is about 478 by 414 field pixels.
        double screenWidth = ZoomPreviewWidth / zoom * scaleX;
        double screenHeight = ZoomPreviewHeight / zoom * scaleY;
        // The smaller side is used so a square always fits the visible area whichever way it is
        // narrower.
        double screenArea = Math.Min(screenWidth, screenHeight);
        // Only scaleX is used, so this assumes field and buffer share one aspect ratio.
        double screenToField = scaleX / zoom;

        // Half the view is the starting guess; the minimum below keeps polygon handles apart, then
        // the view and the field cap it, applied in that order so the field cap wins.
        double size = 0.5 * screenArea;
        size = Math.Max(size, MinimumRegionScreenSize(shape, sides) * screenToField);
        size = Math.Min(size, 0.9 * screenArea);
        // Never more than 80% of the field's short side, so the box can always be placed inside
        // the field.
        size = Math.Min(size, 0.8 * Math.Min(fieldWidth, fieldHeight));

        double screenCenterX = center.X;
        double screenCenterY = center.Y;
        // When the zoom shows this tile, the center is pulled in so the whole box lands inside the
        // visible window. The Max keeps the upper bound from dropping below the lower one when the
        // box is wider than the window.
        if (HasZoomPreview && IsSameTileForZoom(_zoomRenderedTile, tile))
        {
            double viewLeft = _zoomSourceLeft * scaleX;
            double viewTop = _zoomSourceTop * scaleY;
            screenCenterX = Math.Clamp(
                screenCenterX,
                viewLeft + size / 2.0,
                Math.Max(viewLeft + size / 2.0, viewLeft + screenWidth - size / 2.0));
            screenCenterY = Math.Clamp(
                screenCenterY,
                viewTop + size / 2.0,
                Math.Max(viewTop + size / 2.0, viewTop + screenHeight - size / 2.0));
        }

        // Final clamp into the field itself; Max(0, ...) keeps the range valid if size ever
        // exceeds the field.
        double left = Math.Clamp(screenCenterX - size / 2.0, 0, Math.Max(0, fieldWidth - size));
        double top = Math.Clamp(screenCenterY - size / 2.0, 0, Math.Max(0, fieldHeight - size));
        return (left, top, size);
    }

    /// <summary>
    /// Frames a tile with the clicked point in the middle (locked position,
    /// at the current zoom).
    /// </summary>
    private void CenterPictureBoxOn(RaftTilePreview tile, TimeRegionPoint point)
    {
        ImageBuffer buffer = tile.ImageBuffer;
        if (buffer == null || buffer.Width <= 0 || buffer.Height <= 0)
        {
            return;
        }

        (int fieldWidth, int fieldHeight) = FieldPixelSize(tile);
        // Field coordinates are scaled to buffer pixels and clamped to the last valid pixel, so a
        // click on the far edge does not index one past the buffer.
        int pixelX = Math.Clamp((int)Math.Round(point.X * buffer.Width / (double)fieldWidth), 0, buffer.Width - 1);
        int pixelY = Math.Clamp((int)Math.Round(point.Y * buffer.Height / (double)fieldHeight), 0, buffer.Height - 1);
        ZoomAnchor anchor = new(ZoomTileKey(tile), pixelX, pixelY);
        // An ROI double click owns the anchor outright. A delayed tile hover from the press that preceded the
        // double click must not replace either the pending candidate or the finished pinned/fallback anchor.
        StopZoomHoverCandidate();
        // With the view lock on the anchor is pinned; otherwise it is only a fallback that hover
        // may later replace.
        if (IsViewLockEnabled)
        {
            SetZoomPinnedAnchor(anchor);
        }
        else
        {
            _zoomFallbackAnchor = anchor;
        }
        // The cache is bypassed so the preview is redrawn at the new anchor even if the same tile
        // was rendered before.
        RenderZoomPreview(tile, buffer, pixelX, pixelY, force: true);
        UpdateZoomLockStatus();
    }

    /// <summary>
    /// The smallest useful screen-space extent: an ROI smaller than this is a
    /// click; it is drawn as itself instead. For a polygon the vertices,
    /// measured along its largest dimension, are what need the room.
    /// </summary>
    private double MinimumTimeRegionScreenSize(TimeRegion region) =>
        MinimumRegionScreenSize(region.Shape, TimeRegionSides);

    private static double MinimumRegionScreenSize(TimeRegionShape shape, int polygonSides)
    {
        if (!TimeRegionGeometry.IsPolygonal(shape))
        {
            // Non-polygonal shapes need a fixed 60 screen units.
            return 60;
        }

        int sides = shape switch
        {
            TimeRegionShape.Triangle => 3,
            TimeRegionShape.Rectangle => 4,
            _ => Math.Clamp(polygonSides, 3, 64),
        };

        // A regular n-gon whose neighbouring vertices are d apart has a circumscribed diameter of
        // d / sin(pi/n). For a square with spacing 20 that is 20 / 0.707, about 28.3.
        return TimeRegionMinimumHandleSpacing / Math.Sin(Math.PI / sides);
    }

    /// <summary>
    /// Marks a saved region's on-disk files to be deleted by the next Measure &
    /// Save, or cancels that; a region that was never saved is simply dropped.
    /// Nothing is removed right away, so a misclick costs nothing.
    /// </summary>
    private void DeleteOrMarkTimeRegion(TimeRegion region)
    {
        // Only regions that have a saved outline own files on disk; those are toggled in and out
        // of the pending-delete set rather than removed.
        if (_savedTimeRegionOutlines.ContainsKey(region))
        {
            if (_timeRegionsPendingDelete.Remove(region))
            {
                TimeRegionStatus = $"Kept {region.DisplayName}.";
            }
            else
            {
                _timeRegionsPendingDelete.Add(region);
                TimeRegionStatus = $"{region.DisplayName} will be deleted on Measure & Save (right-click it again to keep it).";
            }
        }
        else if (_timeRegionsInSave?.Exists(pair => pair.Old == region) == true)
        {
            // An unsaved region that the running save measures stays until that save ends.
            TimeRegionStatus = $"{region.DisplayName} can be removed once Measure & Save finishes.";
            return;
        }
        else
        {
            _timeRegions.Remove(region);
            ReleaseUnsavedTimeRegionId(region);
            TimeRegionStatus = $"Removed {region.DisplayName}. {TimeRegionCount} ROI(s) left.";
        }

        RaiseTimeRegionCountsChanged();
        RefreshTimeRegionOverlays();
    }

    /// <summary>
    /// Lets unsaved work acquire the smallest unused ID before falling back to a fresh one.
    /// </summary>
    private void ReleaseUnsavedTimeRegionId(TimeRegion region)
    {
        // Saved ids stay reserved by their files, so only never-saved ids go back into the pool.
        if (!_savedTimeRegionOutlines.ContainsKey(region))
        {
            _reusableTimeRegionIds.Add(region.Id);
        }
    }

    /// <summary>Uses the least unused identifier, skipping any still in use.</summary>
    private int NextDrawnTimeRegionId()
    {
        if (_reusableTimeRegionIds.Count == 0)
        {
            return _nextTimeRegionId;
        }

        // Ids still in use are collected because a pooled id may have been handed out again since
        // it was released.
        HashSet<int> usedIds = [];
        foreach (TimeRegion region in _timeRegions)
        {
            usedIds.Add(region.Id);
        }

        while (_reusableTimeRegionIds.Count > 0)
        {
            int candidate = _reusableTimeRegionIds.Min;
            if (!usedIds.Contains(candidate))
            {
                return candidate;
            }
            // A pooled id that is in use is discarded for good, so the loop always ends with
            // either a free id or an empty pool.
            _reusableTimeRegionIds.Remove(candidate);
        }
        return _nextTimeRegionId;
    }

    /// <summary>
    /// Puts the ROIs back as they were last saved: unsaved additions,
    /// unsaved deletions and unsaved edits are all discarded.
    /// </summary>
    private void ResetTimeRegions()
    {
        ClearTimeRegionSaveResult();
        // Nothing is reverted during a save, because the save records its own regions as the new
        // saved state when it finishes.
        if (_isSavingTimeRegions)
        {
            return;
        }

        // The loop walks backwards so RemoveAt does not shift the regions still to be visited.
        for (int index = _timeRegions.Count - 1; index >= 0; index--)
        {
            TimeRegion region = _timeRegions[index];
            if (_savedTimeRegionOutlines.TryGetValue(region, out List<TimeRegionPoint> saved))
            {
                // A copy is assigned so later edits to the region cannot change the saved outline.
                region.Vertices = new List<TimeRegionPoint>(saved);
                if (_savedTimeRegionLabels.TryGetValue(region, out (string Name, string Class) label))
                {
                    region.Name = label.Name;
                    region.Class = label.Class;
                }
            }
            else
            {
                _timeRegions.RemoveAt(index);
            }
        }

        _timeRegionsPendingDelete.Clear();
        _timeRegionsReplaced.Clear();
        _timeRegionClasses = new List<string>(_savedTimeRegionClasses);
        _highlightedTimeRegion = null;
        TimeRegionCollarPercent = _savedTimeRegionCollarPercent;
        ApplyTimeRegionSizeLimits(_savedTimeRegionSizeLimits);
        _timeRegionDrag = null;
        _reusableTimeRegionIds.Clear();
        // The counter is rebuilt from the surviving ids, so ids of discarded unsaved regions
        // become available again.
        _nextTimeRegionId = 1;
        foreach (TimeRegion region in _timeRegions)
        {
            _nextTimeRegionId = Math.Max(_nextTimeRegionId, region.Id + 1);
        }

        TimeRegionStatus = TimeRegionsMode ? $"Back to the last saved ROIs. {TimeRegionIdleHint()}" : "";
        RaiseTimeRegionCountsChanged();
        RefreshTimeRegionOverlays();
    }

    /// <summary>
    /// Asks whether work should be discarded when the workspace is closed to
    /// return to the folder view. Without changes, or without a dialog service,
    /// the answer is always yes.
    /// </summary>
    public async Task<bool> ConfirmDiscardTimeRegionsAsync()
    {
        if (!HasUnsavedTimeRegions || _dialogs == null)
        {
            return true;
        }

        return await _dialogs.ConfirmAsync(
            "Unsaved Time Regions",
            "Some ROIs have changes that have not been saved. Close without saving them?",
            "Discard",
            "Keep");
    }

    public Task SaveTimeRegionsForLiveMcpAsync()
    {
        return SaveTimeRegionsAsync();
    }

    /// <summary>
    /// Measures every ROI in every well (a non-time-series XDCE is a single
    /// well) and writes <c>TimeRegion_measurements.txt</c> plus any new ROI
    /// PNGs. The raft calibration state is untouched, so the tool keeps working
    /// afterwards.
    /// </summary>
    private List<(TimeRegion Old, TimeRegion NewRegion)>? _timeRegionsInSave;

    private async Task SaveTimeRegionsAsync()
    {
        ClearTimeRegionSaveResult();
        if (Folder == null || !CanSaveTimeRegions)
        {
            return;
        }

        // Each kept region is paired with a deep copy; measurement runs on the copies on a worker
        // thread while the user may keep editing the originals.
        List<(TimeRegion Old, TimeRegion NewRegion)> kept = new(_timeRegions.Count);
        List<TimeRegion> deleted = [];
        foreach (TimeRegion region in _timeRegions)
        {
            if (_timeRegionsPendingDelete.Contains(region))
            {
                deleted.Add(region);
                continue;
            }

            kept.Add((
                region,
                new TimeRegion
                {
                    Id = region.Id,
                    Name = region.Name,
                    Class = region.Class,
                    Shape = region.Shape,
                    WellLabel = region.WellLabel,
                    Fov = region.Fov,
                    ImageWidth = region.ImageWidth,
                    ImageHeight = region.ImageHeight,
                    Vertices = new List<TimeRegionPoint>(region.Vertices),
                    GeneratedOutline = region.GeneratedOutline == null ? null : new List<TimeRegionPoint>(region.GeneratedOutline),
                }));
        }

        List<TimeRegion> regions = new(kept.Count);
        foreach ((_, TimeRegion fresh) in kept)
        {
            regions.Add(fresh);
        }

        INCELL_Folder folder = Folder;
        TimeRegionDriftOptions driftOptions = BuildTimeRegionDriftOptions();
        double collarPercent = TimeRegionCollarPercent;
        TimeRegionSizeLimits sizes = ReadTimeRegionSizeLimits();
        List<string> classes = TimeRegionClasses.Build(_timeRegionClasses, regions);
        // A drifted region cannot be aligned from a pixel map: a calibration
        // solved on different dyes shifts everything, including the objects the
        // region is aligned to. Driftless saves never load channels or stage a
        // figure, so this preparation is specific to the option being on.
        Func<IProgress<TimeRegionBatchProgress>, CancellationToken, IReadOnlyDictionary<string, TimeRegionFieldDrift>> followDrift =
            PrepareTimeRegionDrift(folder, regions, driftOptions);
        // Drift was requested but could not be prepared, so the save goes ahead without it and
        // says why.
        string driftNote = driftOptions.Enabled && followDrift == null && regions.Count > 0
            ? " Drift was not followed: tick Seg for the channel to find objects in."
            : "";
        using CancellationTokenSource cancellation = new();
        // Stored so a cancel command can reach this save; the finally block clears it before the
        // source is disposed.
        _timeRegionOperationCancellation = cancellation;
        _timeRegionsInSave = kept;
        TimeRegionProgress = TimeRegionBatchProgress.Busy("Preparing measurements");
        IsSavingTimeRegions = true;
        TimeRegionStatus = $"Measuring {regions.Count} ROI(s) across all wells...";
        IProgress<TimeRegionBatchProgress> progress = CreateTimeRegionBatchProgress();
        Stopwatch watch = Stopwatch.StartNew();
        try
        {
            (string directory, TimeRegionMeasurementSet measured) = await Task.Run(() =>
            {
                IReadOnlyDictionary<string, TimeRegionFieldDrift> driftResults =
                    followDrift?.Invoke(progress, cancellation.Token);
                TimeRegionMeasurementSet set = TimeRegionExport.Measure(
                    folder,
                    regions,
                    cancellationToken: cancellation.Token,
                    drift: driftResults,
                    driftOptions: driftResults == null ? null : driftOptions,
                    collarPercent: collarPercent,
                    batchProgress: progress);
                try
                {
                    // Cancellation is checked once before writing; after this point the save runs
                    // to completion.
                    cancellation.Token.ThrowIfCancellationRequested();
                    set.SizeLimits = sizes;
                    set.Classes = classes;
                    // Writes always honor the finished reduction or abandon the
                    // whole transaction; a save may not throw a half-fitted
                    // artifact away because a late user request arrived.
                    string written = TimeRegionExport.Save(folder, regions, set, null, null, progress);
                    return (written, set);
                }
                catch
                {
                    // The set is only disposed here on failure; on success ownership passes to the
                    // caller.
                    set.Dispose();
                    throw;
                }
            }).ConfigureAwait(true);

            using TimeRegionMeasurementSet result = measured;
            TimeRegionProgress = TimeRegionBatchProgress.Busy("Updating saved ROIs");
            if (measured.Drift != null)
            {
                driftNote = " " + DescribeFollowedDrift(measured, driftOptions);
            }
            // Record what is now on disk, so a revert means this save.
            _savedTimeRegionDriftOptions = measured.Drift != null
                ? driftOptions.Clone()
                : new TimeRegionDriftOptions();
            _savedTimeRegionCollarPercent = collarPercent;
            _savedTimeRegionSizeLimits = sizes;
            _savedTimeRegionClasses = new List<string>(classes);
            foreach ((TimeRegion old, TimeRegion fresh) in kept)
            {
                // Saved state is keyed by the original region object, but records the copy's
                // vertices as they were measured, not any edits made during the save.
                _savedTimeRegionOutlines[old] = fresh.Vertices;
                _savedTimeRegionLabels[old] = (fresh.Name, fresh.Class);
            }
            foreach (TimeRegion region in deleted)
            {
                _savedTimeRegionOutlines.Remove(region);
                _savedTimeRegionLabels.Remove(region);
                _timeRegionsReplaced.Remove(region);
                // A region is removed from the list only if it is still marked; if the user
                // un-marked it during the save it stays in the list, but as an unsaved region,
                // since its files are gone.
                if (_timeRegionsPendingDelete.Remove(region))
                {
                    _timeRegions.Remove(region);
                }
            }

            string removed = deleted.Count > 0 ? $", {deleted.Count} deleted" : "";
            string unread = result.UnreadableImages > 0
                ? $" {result.UnreadableImages} image(s) could not be read; their cells are blank."
                : "";
            TimeRegionStatus = $"Saved {regions.Count} ROI(s){removed}, {result.RowCount:N0} rows, in {watch.Elapsed.TotalSeconds:0.0} s.{unread}{driftNote}";
            TimeRegionSavedFolder = Path.GetFullPath(Path.Combine(directory, "TextData"));
            Status = $"Time Regions saved to {directory}";
            AppendOutput(Status + unread);
        }
        catch (OperationCanceledException)
        {
            TimeRegionStatus = "Measure & Save cancelled; ROIs remain available for editing and saving.";
        }
        catch (Exception exception)
        {
            TimeRegionStatus = $"Could not save Time Regions: {exception.Message}";
            Status = TimeRegionStatus;
            AppendOutput(Status);
        }
        finally
        {
            _timeRegionOperationCancellation = null;
            _timeRegionsInSave = null;
            IsSavingTimeRegions = false;
            RefreshTimeRegionOverlays();
        }
    }

    private void Tiles_CollectionChangedForTimeRegions(
        object sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems == null)
        {
            return;
        }

        foreach (object item in e.NewItems)
        {
            // Items that are not tiles become null, which every call below ignores.
            RaftTilePreview tile = item as RaftTilePreview;
            ApplyFieldRotation(tile);
            RefreshTileTimeRegionCommands(tile);
            RefreshAnnotationShapePreview(tile);
            RefreshTileHeldFramesNote(tile);
        }
    }

    /// <summary>
    /// Keeps the quiet per-well note of frames we display from somewhere else.
    /// A figure that is present yet blank (a field cut off in the overview)
    /// earns no note: holding one in from another round would be the scientific
    /// mistake, while the partial field is shown exactly as acquired. Only
    /// figures that are present are considered, so hiding a whole wavelength
    /// under Wells does not read as missing acquisitions.
    /// </summary>
    private void RefreshTileHeldFramesNote(RaftTilePreview tile)
    {
        XDCE_Image sample = tile?.SourceImage;
        // Non-time-series, synthetic or missing tiles never carry a note; any leftover note is
        // cleared.
        if (tile == null || sample == null || !sample.IsTimeSeries || tile.IsSyntheticPreview)
        {
            if (tile != null && tile.HasHeldFrames)
            {
                tile.HeldFramesNote = "";
            }
            return;
        }

        XDCE_ImageGroup well = ResolveTileWell(tile);
        if (well == null)
        {
            return;
        }

        List<string> notes = [];
        foreach (WavelengthRow wavelength in Wavelengths)
        {
            // Hidden wavelengths are skipped, so hiding a wavelength never reads as a missing
            // frame.
            if (wavelength.Visible)
            {
                XDCE_Image figure = well.GetField(sample.FOV, wavelength.Index, sample.TimeSeriesOrder);
                if (figure == null || DrawingUtils.IsMissingTimeSeriesFrame(figure))
                {
                    string label = string.IsNullOrWhiteSpace(wavelength.Name)
                        ? "WV" + (wavelength.Index + 1)
                        : wavelength.Name;
                    XDCE_Image usable = DrawingUtils.LatestUsableTimeSeriesFrame(
                        well,
                        sample.FOV,
                        (int)wavelength.Index,
                        sample.TimeSeriesOrder);
                    notes.Add(usable != null
                        ? $"{label} from T{usable.TimeSeriesOrder}"
                        : $"{label} missing");
                }
            }
        }

        tile.HeldFramesNote = string.Join(", ", notes);
    }

    /// <summary>
    /// Regenerates the overlay commands of every tile and of the zoom preview
    /// from the current ROI collection.
    /// </summary>
    private void RefreshTimeRegionOverlays()
    {
        for (int index = 0; index < Tiles.Count; index++)
        {
            RefreshTileTimeRegionCommands(Tiles[index]);
        }

        // The fullscreen tile is not in Tiles, so it is refreshed separately.
        RefreshTileTimeRegionCommands(FullscreenTile);
        RefreshZoomTimeRegionCommands();
    }

    private void RefreshTileTimeRegionCommands(RaftTilePreview tile)
    {
        if (tile == null)
        {
            return;
        }

        XDCE_Image image = tile.SourceImage;
        ImageBuffer buffer = tile.ImageBuffer;
        if (!TimeRegionsMode || image == null || buffer == null || tile.IsSyntheticPreview
            || buffer.Width <= 0 || buffer.Height <= 0)
        {
            if (tile.TimeRegionCommands.Count > 0)
            {
                // A new empty array is assigned only when there were commands, so an already empty
                // tile raises no change.
                tile.TimeRegionCommands = Array.Empty<DrawCommand>();
            }
            return;
        }

        (int fieldWidth, int fieldHeight) = FieldPixelSize(image, buffer);
        double toBufferX = (double)buffer.Width / fieldWidth;
        double toBufferY = (double)buffer.Height / fieldHeight;
        double widthScale = tile.ImageSurfaceWidth > 0 ? tile.ImageSurfaceWidth : buffer.Width;
        double heightScale = tile.ImageSurfaceHeight > 0 ? tile.ImageSurfaceHeight : buffer.Height;
        // The smaller ratio is the scale the image is shown at. Dividing by it keeps lines about 2
        // and text about 9 screen units whatever the tile size; the floor avoids dividing by zero.
        double displayScale = Math.Min(widthScale / buffer.Width, heightScale / buffer.Height);
        float thickness = (float)(2.0 / Math.Max(0.000001, displayScale));
        float fontSize = (float)(TimeRegionLabelScreenSize / Math.Max(0.000001, displayScale));

        List<DrawCommand> commands = new();
        AddTimeRegionCommands(
            commands,
            image,
            point => new Point2f((float)(point.X * toBufferX), (float)(point.Y * toBufferY)),
            thickness,
            fontSize,
            displayScale);
        tile.TimeRegionCommands = commands;
    }

    private void RefreshZoomTimeRegionCommands()
    {
        // When no zoom tile has been rendered, the last hovered tile is used.
        RaftTilePreview source = _zoomRenderedTile ?? _lastHoveredTile;
        XDCE_Image image = source?.SourceImage;
        ImageBuffer buffer = source?.ImageBuffer;
        if (!TimeRegionsMode || !HasZoomPreview || image == null || buffer == null || source.IsSyntheticPreview
            || buffer.Width <= 0 || buffer.Height <= 0)
        {
            if (_zoomTimeRegionCommands.Count > 0)
            {
                ZoomTimeRegionCommands = Array.Empty<DrawCommand>();
            }
            return;
        }

        (int fieldWidth, int fieldHeight) = FieldPixelSize(image, buffer);
        double toBufferX = (double)buffer.Width / fieldWidth;
        double toBufferY = (double)buffer.Height / fieldHeight;
        // The same clamp as the default box, so the overlays and the default box agree on the zoom
        // factor.
        float scale = (float)Math.Clamp(ZoomScale, ZoomScaleMin, ZoomScaleMax);
        float left = _zoomSourceLeft;
        float top = _zoomSourceTop;

        List<DrawCommand> commands = new();
        AddTimeRegionCommands(
            commands,
            image,
            point => ProjectZoomPoint(
                new Point2f((float)(point.X * toBufferX), (float)(point.Y * toBufferY)),
                left,
                top,
                scale),
            thickness: 2f,
            fontSize: 9f,
            screenPerUnit: 1d);
        ZoomTimeRegionCommands = commands;
    }

    /// <summary>
    /// Adds commands for the ROIs fitted on one field of view. The list is
    /// replaced wholesale when it changes, so the image does not decode again.
    /// </summary>
    private void AddTimeRegionCommands(
        List<DrawCommand> commands,
        XDCE_Image image,
        Func<TimeRegionPoint, Point2f> project,
        float thickness,
        float fontSize,
        double screenPerUnit)
    {
        string well = image.WellLabel;
        int fov = image.FOV;
        foreach (TimeRegion region in _timeRegions)
        {
            // A replaced, unsaved object is represented only by its drawn rectangle;
            // either end of the transaction can restore or remove the saved outline.
            if (_timeRegionsReplaced.Contains(region) || !IsOnField(region, well, fov))
            {
                continue;
            }

            AddTimeRegionOutline(commands, region, StateOf(region), project, thickness, fontSize, screenPerUnit);
        }

        TimeRegionDrag drag = _timeRegionDrag;
        // A region being created is not yet in the list, so it is drawn separately, always as
        // unsaved.
        if (drag != null && drag.Kind == TimeRegionDragKind.Create && IsOnField(drag.Region, well, fov))
        {
            AddTimeRegionOutline(commands, drag.Region, TimeRegionState.Unsaved, project, thickness, fontSize, screenPerUnit);
        }
    }
}
