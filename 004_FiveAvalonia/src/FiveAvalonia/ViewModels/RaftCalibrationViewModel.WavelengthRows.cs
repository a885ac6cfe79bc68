/*
 * Draws time-region outlines as draw commands, maps pointer positions in the tile and zoom views
 * to full-field pixel coordinates, and manages the wavelength rows that drive display and
 * segmentation. Rows are built from the union of wavelengths found in image metadata, TIFF file
 * names and the current display parameters. Each row is wired to a change handler and to an undo
 * hook; depending on the property, the handler rebuilds parameters, refreshes tiles or schedules a
 * segmentation preview. One snapshot holds the rows as they were before the latest edit, and
 * _suppressWavelengthUpdates and _restoringWavelengthInfoUndo silence both hooks while rows are
 * rebuilt. Saving writes the parameters to the default file, the folder files and the wavelength
 * notes. Loading takes the best source and may keep the current segmentation settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using DORNEVIA.Seg;
using FiveAvalonia.Mvvm;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Appends, in order, the halo and colored outline, the collar ring, the edit handles and a
    /// shadowed name label for one region; project maps field coordinates to screen points, and
    /// screenPerUnit scales the handle-spacing test.
    /// </summary>
    private void AddTimeRegionOutline(
        List<DrawCommand> commands,
        TimeRegion region,
        TimeRegionState state,
        Func<TimeRegionPoint, Point2f> project,
        float thickness,
        float fontSize,
        double screenPerUnit)
    {
        // Fewer than two vertices cannot form a line, so nothing is emitted for the region, not
        // even its label.
        if (region.Vertices.Count < 2)
        {
            return;
        }

        // Any state other than Saved or PendingDelete falls through to the unsaved color.
        ColorRgba color = state switch
        {
            TimeRegionState.Saved => TimeRegionSavedColor,
            TimeRegionState.PendingDelete => TimeRegionDeleteColor,
            _ => TimeRegionUnsavedColor
        };

        // Uses reference identity, so only the exact highlighted instance is matched. The
        // highlight overrides the state color, even for a pending delete. The doubled thickness
        // also feeds every halo, which becomes 4.8 times the base width.
        if (ReferenceEquals(region, _highlightedTimeRegion))
        {
            color = ColorRgba.White;
            thickness *= 2;
        }

        List<TimeRegionPoint> outline = TimeRegionGeometry.Outline(region.Shape, region.Vertices);
        // Line regions stay open. Every other shape gets one extra point that
        // repeats the first, so the polyline closes.
        bool closes = region.Shape != TimeRegionShape.Line;
        // For example, a four-point rectangle outline yields five screen points, with the last one
        // equal to the first.
        Point2f[] screenPoints = new Point2f[outline.Count + (closes ? 1 : 0)];
        for (int i = 0; i < outline.Count; i++)
        {
            screenPoints[i] = project(outline[i]);
        }
        if (closes)
        {
            screenPoints[^1] = screenPoints[0];
        }

        // Pending delete is drawn dashed and never gets handles.
        bool pending = state == TimeRegionState.PendingDelete;
        LineStyle style = pending ? LineStyle.Dashed : LineStyle.Solid;

        // Halo under the outline for readability over raft pixels.
        commands.Add(new DrawPolyline(screenPoints, TimeRegionHaloColor, thickness * 2.4f, style));
        commands.Add(new DrawPolyline(screenPoints, color, thickness, style));

        // The collar ring (TimeRegionCollar.OuterVertices), dotted sky-cyan.
        List<TimeRegionPoint> collarOuter = TimeRegionCollar.OuterVertices(region.Shape, region.Vertices, _timeRegionCollarPercent);
        // The collar vertices are computed even for a pending delete, but they are drawn only when
        // that state is off and the collar has points. The collar is always closed, even for a
        // Line shape.
        if (!pending && collarOuter.Count > 0)
        {
            List<TimeRegionPoint> collarPoints = TimeRegionGeometry.Outline(region.Shape, collarOuter);
            Point2f[] collarScreen = new Point2f[collarPoints.Count + 1];
            for (int i = 0; i < collarPoints.Count; i++)
            {
                collarScreen[i] = project(collarPoints[i]);
            }
            collarScreen[^1] = collarScreen[0];

            commands.Add(new DrawPolyline(collarScreen, TimeRegionHaloColor, thickness * 2.4f, LineStyle.Dotted));
            commands.Add(new DrawPolyline(collarScreen, new ColorRgba(80, 205, 255, 255), thickness, LineStyle.Dotted));
        }

        // Edit handles: solid dots, hidden when neighbors sit < TimeRegionHandleMinimumScreenGap
        // apart, and never drawn on a pending-delete region.
        double fullToScreenX = Math.Abs(project(new TimeRegionPoint(100, 0)).X - project(new TimeRegionPoint(0, 0)).X) / 100.0 * screenPerUnit;
        double spacingScreen = TimeRegionGeometry.HandleSpacing(region.Shape, region.Vertices) * fullToScreenX;
        if (!pending && spacingScreen >= TimeRegionHandleMinimumScreenGap)
        {
            IReadOnlyList<TimeRegionPoint> handles = TimeRegionGeometry.Handles(region.Shape, region.Vertices);
            for (int i = 0; i < handles.Count; i++)
            {
                commands.Add(new DrawDot(project(handles[i]), 4f, color, ColorRgba.Black, 1f));
            }
        }

        // Name label floated just above the outline's top-left.
        float minX = float.MaxValue, minY = float.MaxValue;
        for (int i = 0; i < screenPoints.Length; i++)
        {
            minX = Math.Min(minX, screenPoints[i].X);
            minY = Math.Min(minY, screenPoints[i].Y);
        }
        Point2f labelOrigin = new(minX, minY - fontSize * 1.5f);
        float shadowOffset = Math.Max(0.5f, fontSize * 0.09f);
        string name = region.DisplayName;
        commands.Add(new DrawText(name, new Point2f(labelOrigin.X + shadowOffset, labelOrigin.Y + shadowOffset),
            TimeRegionHaloColor, fontSize, "Segoe UI", Bold: true));
        commands.Add(new DrawText(name, labelOrigin, color, fontSize, "Segoe UI", Bold: true));
    }

    /// <summary>
    /// Call this after any change to the region collection. Every property that depends on region
    /// counts or on size editing is re-announced, followed by the clear-well state.
    /// </summary>
    private void RaiseTimeRegionCountsChanged()
    {
        OnPropertyChanged(nameof(TimeRegionCount));
        OnPropertyChanged(nameof(HasTimeRegions));
        OnPropertyChanged(nameof(CanSaveTimeRegions));
        OnPropertyChanged(nameof(TimeRegionOperationActive));
        OnPropertyChanged(nameof(CanResetTimeRegions));
        OnPropertyChanged(nameof(HasUnsavedTimeRegions));
        OnPropertyChanged(nameof(CanFindMasks));
        OnPropertyChanged(nameof(CanEditTimeRegionSizes));
        OnPropertyChanged(nameof(TimeRegionSizeUnits));
        OnPropertyChanged(nameof(TimeRegionSizeError));
        OnPropertyChanged(nameof(HasTimeRegionSizeError));
        RaiseClearTimeRegionWellChanged();
    }

    /// <summary>
    /// The null-conditional skips the CanExecute refresh while the clear-well command does not
    /// exist yet.
    /// </summary>
    private void RaiseClearTimeRegionWellChanged()
    {
        OnPropertyChanged(nameof(CanClearTimeRegionWell));
        OnPropertyChanged(nameof(CanEditTimeRegionLabels));
        _clearTimeRegionWellCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The field of view must match exactly, while the well label is compared case-insensitively.
    /// </summary>
    private static bool IsOnField(TimeRegion region, string well, int fov) =>
        region.Fov == fov && string.Equals(region.WellLabel, well, StringComparison.OrdinalIgnoreCase);

    private static (int Width, int Height) FieldPixelSize(RaftTilePreview tile)
    {
        return FieldPixelSize(tile.SourceImage, tile.ImageBuffer);
    }

    /// <summary>
    /// Metadata dimensions are preferred. If reading them throws or yields a non-positive size, the
    /// rendered buffer size is used instead. Each result is clamped to at least 1, so callers can
    /// divide by it.
    /// </summary>
    private static (int Width, int Height) FieldPixelSize(XDCE_Image image, ImageBuffer buffer)
    {
        int width = 0;
        int height = 0;
        try
        {
            width = image.Width_Pixels;
            height = image.Height_Pixels;
        }
        catch
        {
            // fall through to the rendered buffer dimensions
        }
        if (width <= 0 || height <= 0)
        {
            width = buffer.Width;
            height = buffer.Height;
        }
        return (Math.Max(1, width), Math.Max(1, height));
    }

    /// <summary>
    /// Maps a point in a tile control of the given size to full-field pixels. Missing images,
    /// synthetic previews and empty controls return false. fullPerScreen reports field pixels per
    /// screen pixel along X.
    /// </summary>
    private bool TryTileToField(RaftTilePreview tile, double x, double y, double width, double height, out TimeRegionPoint point, out double fullPerScreen, bool clampToImage = false)
    {
        point = default;
        fullPerScreen = 1;
        ImageBuffer? buffer = tile?.ImageBuffer;
        if (tile?.SourceImage == null || buffer == null || tile.IsSyntheticPreview || width <= 0 || height <= 0)
        {
            return false;
        }

        // Uniform fit scale. For example, a 400x300 control showing an 800x400 buffer gives
        // min(0.5, 0.75) = 0.5.
        double zoom = Math.Min(width / buffer.Width, height / buffer.Height);
        if (zoom <= 0)
        {
            return false;
        }
        if (!TryMapTilePointToImage(buffer, x, y, width, height, out double bufferX, out double bufferY, out _, out _))
        {
            // Without clamping, a failed mapping means no point. With clamping, the position is
            // recomputed from the centered letterbox offsets and pinned to the buffer edges. In
            // the example above the offsets are 0 and (300 - 200) * 0.5 = 50.
            if (!clampToImage)
            {
                return false;
            }
            double offsetX = (width - buffer.Width * zoom) * 0.5;
            double offsetY = (height - buffer.Height * zoom) * 0.5;
            bufferX = Math.Clamp((x - offsetX) / zoom, 0, buffer.Width - 1);
            bufferY = Math.Clamp((y - offsetY) / zoom, 0, buffer.Height - 1);
        }

        (int fieldWidth, int fieldHeight) = FieldPixelSize(tile);
        // Buffer pixels are rescaled to field pixels per axis. For example, a 1600-pixel-wide
        // field on an 800-pixel buffer gives 2, and with zoom 0.5 that makes fullPerScreen 4.
        double fullXPerBufferX = (double)fieldWidth / buffer.Width;
        double fullYPerBufferY = (double)fieldHeight / buffer.Height;
        point = new TimeRegionPoint(bufferX * fullXPerBufferX, bufferY * fullYPerBufferY);
        fullPerScreen = fullXPerBufferX / zoom;
        return true;
    }

    /// <summary>
    /// Maps a point in the zoom view to full-field pixels. The rendered zoom tile is used, falling
    /// back to the last hovered tile, and the chosen tile is returned so callers know which field
    /// the point belongs to.
    /// </summary>
    private bool TryZoomToField(double x, double y, double width, double height, out RaftTilePreview tile, out TimeRegionPoint point, out double fullPerScreen)
    {
        point = default;
        fullPerScreen = 1;
        tile = _zoomRenderedTile ?? _lastHoveredTile;
        ImageBuffer? buffer = tile?.ImageBuffer;
        if (tile?.SourceImage == null || buffer == null || tile.IsSyntheticPreview || width <= 0 || height <= 0)
        {
            return false;
        }

        // The zoom view spans a 239 x 207 source window; source offset =
        // _zoomSource + dest * (239 / width, 207 / height) / _zoomScale.
        double scale = Math.Clamp(ZoomScale, ZoomScaleMin, ZoomScaleMax);
        double sourcePerDestX = ZoomPreviewWidth / width;
        double sourcePerDestY = ZoomPreviewHeight / height;
        // The source origin plus the destination offset is converted to buffer pixels. For
        // example, if ZoomPreviewWidth equals the view width and the scale is 2, each screen pixel
        // covers half a buffer pixel.
        double bufferX = Math.Clamp(_zoomSourceLeft + x * sourcePerDestX / scale, 0, buffer.Width - 1);
        double bufferY = Math.Clamp(_zoomSourceTop + y * sourcePerDestY / scale, 0, buffer.Height - 1);

        (int fieldWidth, int fieldHeight) = FieldPixelSize(tile);
        double fullXPerBufferX = (double)fieldWidth / buffer.Width;
        double fullYPerBufferY = (double)fieldHeight / buffer.Height;
        point = new TimeRegionPoint(bufferX * fullXPerBufferX, bufferY * fullYPerBufferY);
        // Only the X axis feeds fullPerScreen. The Y ratio affects the point but not the reported
        // scale.
        fullPerScreen = fullXPerBufferX * sourcePerDestX / scale;
        return true;
    }

    /// <summary>
    /// Rebuilds every row from scratch. Clearing first detaches the old rows' handlers and drops a
    /// snapshot that would describe rows that no longer exist.
    /// </summary>
    private void BuildWavelengthRows()
    {
        ClearWavelengthRows();
        ClearWavelengthInfoUndo();
        ApplyLoadedClippingConfigToUi(_currentWvParams);
        short[] availableWavelengths = ResolveAvailableImageWavelengths();
        HashSet<short> availableSet = new(availableWavelengths);
        IEnumerable<short> settingsWavelengths = _currentWvParams?.List == null
            ? Enumerable.Empty<short>()
            : _currentWvParams.List.Select(p => p.wvIdx);
        // Combines the image wavelengths with the ones named in the settings, removes duplicates,
        // sorts ascending and keeps the lowest eight.
        short[] visibleWavelengths = availableWavelengths
            .Concat(settingsWavelengths)
            .Distinct()
            .OrderBy(i => i)
            .Take(8)
            .ToArray();
        foreach (short wavelength in visibleWavelengths)
        {
            // A wavelength present only in the settings becomes a row with Exists false. Its
            // Visible, ObjectChannel and DegenerationIndex flags are then forced off, and the
            // change handler ignores it.
            bool exists = availableSet.Contains(wavelength);
            INCELL_WV_Note? note = GetWavelengthNote(wavelength);
            string? quickName = note?.QuickName;
            string abbreviation = RaftCalHelpers.NormalizeAbbreviation(note?.Abbrev, quickName, wavelength);
            wvDisplayParam? p = _currentWvParams?.List?.FirstOrDefault(p => p.wvIdx == wavelength);
            // Defaults apply when there is no saved parameter: only wavelength 0 is visible and
            // the object channel, brightness is "2", and the raw threshold falls back to the
            // note's value and then to "85/10".
            var row = new WavelengthRow
            {
                Index = wavelength, Abbreviation = abbreviation,
                Name = string.IsNullOrWhiteSpace(quickName) ? $"WV {RaftCalHelpers.FormatDisplayWavelength(wavelength)}" : quickName,
                Exists = exists,
                Visible = exists && (p?.Active ?? wavelength == 0),
                ObjectChannel = exists && (p?.ObjectAnalysis ?? wavelength == 0),
                DegenerationIndex = exists && (p?.DI_Analysis ?? false),
                Brightness = string.IsNullOrWhiteSpace(p?.Brightness_Txt) ? "2" : p.Brightness_Txt!,
                ThresholdRaw = !string.IsNullOrWhiteSpace(p?.Threshold_Raw) ? p.Threshold_Raw! :
                    !string.IsNullOrWhiteSpace(note?.Threshold) ? note!.Threshold! : "85/10",
                ColorHex = WavelengthColorChoice.NormalizeHexOrDefault(p?.Color, RaftCalHelpers.DefaultColor(wavelength))
            };
            AddWavelengthRow(row);
        }
    }

    /// <summary>
    /// The SortedSet keeps wavelengths unique and ascending across the metadata and the TIFF file
    /// names. The folder path prefers Folder.FullPath and falls back to FolderPath.
    /// </summary>
    private short[] ResolveAvailableImageWavelengths()
    {
        SortedSet<short> wavelengths = new();
        if (Folder?.XDCE?.Images != null)
        {
            foreach (XDCE_Image image in Folder.XDCE.Images)
                wavelengths.Add((short)image.wavelength);
        }

        string folderPath = !string.IsNullOrWhiteSpace(Folder?.FullPath) ? Folder.FullPath : FolderPath;
        if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
        {
            AddWavelengthsFromFiles(folderPath, "*.tif", wavelengths);
            AddWavelengthsFromFiles(folderPath, "*.tiff", wavelengths);
        }

        if (wavelengths.Count > 0)
            return wavelengths.ToArray();

        // Used only when nothing was found. For example, a count of 3 yields 0, 1 and 2, capped at
        // eight. With no count at all, the wavelengths 0 through 4 are returned.
        int count = Math.Max(Folder?.XDCE?.Wavelength_Count ?? 0, Folder?.InCell_Wavelength_Notes?.Count ?? 0);
        return count > 0
            ? Enumerable.Range(0, Math.Min(8, count)).Select(i => (short)i).ToArray()
            : Enumerable.Range(0, 5).Select(i => (short)i).ToArray();
    }

    /// <summary>
    /// Any enumeration failure is swallowed. Wavelengths added before the failure stay in the set.
    /// </summary>
    private static void AddWavelengthsFromFiles(string folderPath, string searchPattern, ISet<short> wavelengths)
    {
        try
        {
            foreach (var filePath in Directory.EnumerateFiles(folderPath, searchPattern, SearchOption.TopDirectoryOnly))
            {
                if (TryParseFileNameWavelengthIndex(Path.GetFileName(filePath), out short wavelength))
                    wavelengths.Add(wavelength);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scans for "_W" or "_w" followed by digits. The first run that parses as a positive short is
    /// converted from one-based to zero-based; for example, "A01_fld1_w2.tif" gives 1.
    /// </summary>
    internal static bool TryParseFileNameWavelengthIndex(string fileName, out short wavelength)
    {
        wavelength = 0;
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        ReadOnlySpan<char> span = fileName.AsSpan();
        // The bound Length - 2 guarantees that idx + 2 is a valid index.
        for (var idx = 0; idx < span.Length - 2; idx++)
        {
            if (span[idx] != '_' || char.ToUpperInvariant(span[idx + 1]) != 'W' || !char.IsDigit(span[idx + 2]))
                continue;

            int start = idx + 2;
            int end = start;
            while (end < span.Length && char.IsDigit(span[end]))
                end++;

            // A run of "_w0" or an overflowing run such as "_w99999" is skipped, and the scan
            // continues with the next underscore.
            if (!short.TryParse(span[start..end], out short oneBasedWavelength) || oneBasedWavelength <= 0)
                continue;

            wavelength = (short)(oneBasedWavelength - 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every row must enter through here so that DetachWavelengthRow can later remove both the undo
    /// hook and the change handler.
    /// </summary>
    private void AddWavelengthRow(WavelengthRow row)
    {
        row.AdaptiveSegmentation = _cropSettings.AdaptiveOtsuMode;
        row.BeforeWavelengthInfoChange = CaptureWavelengthInfoUndoBeforeRowChange;
        row.PropertyChanged += OnWavelengthRowChanged;
        Wavelengths.Add(row);
    }

    /// <summary>
    /// Pushes the adaptive segmentation mode to every wavelength row.
    /// </summary>
    private void RefreshAdaptiveThresholdVisibility(bool adaptive)
    {
        foreach (WavelengthRow row in Wavelengths)
            row.AdaptiveSegmentation = adaptive;
    }

    /// <summary>
    /// Detaching keeps removed rows from calling back into this view model or capturing undo
    /// snapshots.
    /// </summary>
    private void DetachWavelengthRow(WavelengthRow row)
    {
        row.BeforeWavelengthInfoChange = null;
        row.PropertyChanged -= OnWavelengthRowChanged;
    }

    private void ClearWavelengthRows()
    {
        foreach (WavelengthRow row in Wavelengths)
            DetachWavelengthRow(row);
        Wavelengths.Clear();
    }

    /// <summary>
    /// Ignored while updates are suppressed and for rows whose wavelength has no images.
    /// </summary>
    private void OnWavelengthRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_suppressWavelengthUpdates) return;
        if (sender is not WavelengthRow row || !row.Exists) return;
        if (e.PropertyName == nameof(WavelengthRow.Abbreviation))
        {
            // A blank, "-" or "WV-" abbreviation is replaced with one normalized from the name and
            // index. Setting it re-enters this handler with the new value, so returning here
            // avoids doing the work twice. If normalization gives the same text, processing
            // continues.
            if (string.IsNullOrWhiteSpace(row.Abbreviation) || row.Abbreviation.Trim() is "-" or "WV-")
            {
                string normalized = RaftCalHelpers.NormalizeAbbreviation(null, row.Name, row.Index);
                if (!string.Equals(row.Abbreviation, normalized, StringComparison.Ordinal))
                {
                    row.Abbreviation = normalized;
                    return;
                }
            }
        }
        // The three property groups below are checked independently, so one change can trigger
        // several actions. For example, Threshold rebuilds the parameters and schedules a preview,
        // while Visible rebuilds the parameters and refreshes the tiles.
        if (e.PropertyName is nameof(WavelengthRow.Visible) or nameof(WavelengthRow.ObjectChannel)
            or nameof(WavelengthRow.DegenerationIndex) or nameof(WavelengthRow.MaxThresholdValue)
            or nameof(WavelengthRow.Brightness) or nameof(WavelengthRow.ColorHex)
            or nameof(WavelengthRow.Abbreviation) or nameof(WavelengthRow.ThresholdRaw)
            or nameof(WavelengthRow.Name) or nameof(WavelengthRow.Threshold)
            or nameof(WavelengthRow.BackgroundSubtraction) or nameof(WavelengthRow.BackgroundSliderIndex)
            or nameof(WavelengthRow.Sensitivity)) BuildCurrentWvParams(true);
        if (e.PropertyName is nameof(WavelengthRow.Visible) or nameof(WavelengthRow.ObjectChannel)
            or nameof(WavelengthRow.DegenerationIndex)
            or nameof(WavelengthRow.Brightness) or nameof(WavelengthRow.ColorHex)
            or nameof(WavelengthRow.Abbreviation) or nameof(WavelengthRow.Name)) UpdateTiles();
        if (e.PropertyName is nameof(WavelengthRow.Threshold) or nameof(WavelengthRow.BackgroundSubtraction)
            or nameof(WavelengthRow.ThresholdRaw) or nameof(WavelengthRow.Sensitivity) or nameof(WavelengthRow.MaxThresholdValue)
            or nameof(WavelengthRow.BackgroundSliderIndex))
        {
            // Segmentation inputs schedule a preview refresh instead of rendering inline.
            ScheduleSegmentationPreviewRefresh(row);
        }
    }

    private bool CanUndoWavelengthInfo() => _wavelengthInfoUndoSnapshot != null;

    /// <summary>
    /// Called by a row just before it changes. Each capture overwrites the previous one, so undo
    /// goes back only to the state before the most recent edit.
    /// </summary>
    private void CaptureWavelengthInfoUndoBeforeRowChange(WavelengthRow row, string propertyName)
    {
        if (_suppressWavelengthUpdates || _restoringWavelengthInfoUndo || !row.Exists)
            return;

        CaptureWavelengthInfoUndoSnapshot();
    }

    private void CaptureWavelengthInfoUndoSnapshot()
    {
        // A restore must not capture its own intermediate state, and with no rows there is nothing
        // to snapshot.
        if (_restoringWavelengthInfoUndo || Wavelengths.Count == 0)
            return;

        _wavelengthInfoUndoSnapshot = WavelengthInfoUndoSnapshot.Capture(Wavelengths);
        _lastUndoContext = UndoContext.Wavelength;
        UndoWavelengthInfoCommand.RaiseCanExecuteChanged();
        UndoContextCommand.RaiseCanExecuteChanged();
    }

    private void ClearWavelengthInfoUndo()
    {
        _wavelengthInfoUndoSnapshot = null;
        // When wavelength was the last undo context, it falls back to image-check undo if that
        // stack has entries, and otherwise to none.
        if (_lastUndoContext == UndoContext.Wavelength)
            _lastUndoContext = _imageCheckUndoStack.Count > 0 ? UndoContext.ImageCheck : UndoContext.None;
        UndoWavelengthInfoCommand.RaiseCanExecuteChanged();
        UndoContextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// While the flags are set, the row rebuild fires no handlers and captures no snapshots.
    /// BuildCurrentWvParams then resynchronizes the parameters with the restored rows. The finally
    /// block clears the flags and drops the snapshot even if restoring throws, so each undo can be
    /// used once.
    /// </summary>
    private void UndoWavelengthInfo()
    {
        WavelengthInfoUndoSnapshot? snapshot = _wavelengthInfoUndoSnapshot;
        if (snapshot == null)
            return;

        try
        {
            _restoringWavelengthInfoUndo = true;
            _suppressWavelengthUpdates = true;
            ClearWavelengthRows();
            foreach (WavelengthRowSnapshot rowSnapshot in snapshot.Rows)
                AddWavelengthRow(rowSnapshot.ToRow());
            BuildCurrentWvParams(true);
        }
        finally
        {
            _suppressWavelengthUpdates = false;
            _restoringWavelengthInfoUndo = false;
            ClearWavelengthInfoUndo();
        }

        Status = "Undid last wavelength information change.";
        AppendOutput(Status);
        UpdateTiles();
    }

    /// <summary>
    /// With no folder, the shared default path is returned. SaveCurrentWavelengthFiles relies on
    /// that equality to skip the folder copies.
    /// </summary>
    private string GetFolderWavelengthPath()
    {
        if (!string.IsNullOrWhiteSpace(FolderPath))
        {
            return Path.Combine(FolderPath, PreferredWavelengthSettingsFileName);
        }
        return wvDisplayParams.DefaultPath;
    }

    /// <summary>
    /// Per-plate app files in the images folder: the preferred name, then the legacy name.
    /// </summary>
    private IReadOnlyList<string> GetFolderWavelengthAppCandidates()
    {
        if (string.IsNullOrWhiteSpace(FolderPath))
        {
            return [];
        }
        return
        [
            Path.Combine(FolderPath, PreferredWavelengthSettingsFileName),
            Path.Combine(FolderPath, LegacyWavelengthSettingsFileName),
        ];
    }

    /// <summary>
    /// Reads the display parameters stored in the folder's wavelength notes, when present.
    /// </summary>
    private wvDisplayParams? TryLoadDisplayParamsFromWavelengthNotes(out string notesPath)
    {
        // notesPath stays empty unless non-empty display parameters are returned.
        notesPath = "";
        try
        {
            if (string.IsNullOrWhiteSpace(FolderPath))
                return null;
            string path = INCELL_WV_Notes.DefaultXMLPathXDCE(FolderPath);
            if (!File.Exists(path))
                return null;
            INCELL_WV_Notes notes = INCELL_WV_Notes.Load(path);
            if (notes?.DisplayParams is { Count: > 0 } display)
            {
                notesPath = path;
                return display;
            }
        }
        catch
        {
            // unreadable notes — fall back to the app XML
        }
        return null;
    }

    /// <summary>
    /// True when the folder is backed by image-folder metadata (a supported metadata file
    /// or one found in the folder).
    /// </summary>
    private static bool IsImageFolderMetadataBacked(INCELL_Folder folder)
    {
        if (folder == null)
        {
            return false;
        }
        // A null metadata file path is checked as an empty string, and then the folder itself is
        // searched.
        if (ImageFolderMetadata.IsSupportedMetadataFile(folder.XDCE?.FilePath ?? ""))
        {
            return true;
        }
        return !string.IsNullOrWhiteSpace(folder.FullPath) && ImageFolderMetadata.TryFind(folder.FullPath, out _);
    }

    /// <summary>
    /// Builds starter parameters: wavelength 0 is active, is the object channel and has brightness
    /// 1. Every other wavelength has brightness 2, and every threshold is 128. For example, no
    /// images and a Wavelength_Count of 3 give the wavelengths 0, 1 and 2.
    /// </summary>
    private static wvDisplayParams BuildImageFolderWavelengthParams(INCELL_Folder folder)
    {
        SortedSet<short> wavelengths = new();
        if (folder?.XDCE?.Images != null)
        {
            foreach (XDCE_Image image in folder.XDCE.Images)
                wavelengths.Add((short)image.wavelength);
        }

        if (wavelengths.Count == 0)
        {
            // The count is at least 1 and the loop stops at eight, so the result is never empty.
            int count = Math.Max(1, (int)(folder?.XDCE?.Wavelength_Count ?? 1));
            for (short i = 0; i < count && i < 8; i++)
                wavelengths.Add(i);
        }

        var p = new wvDisplayParams { ColorCalcTypeStr = "Sum", UseClipping = false };
        foreach (short idx in wavelengths)
        {
            p.Add(new wvDisplayParam
            {
                Active = idx == 0,
                Brightness = idx == 0 ? 1 : 2,
                Color = RaftCalHelpers.DefaultColor(idx),
                wvIdx = idx,
                ObjectAnalysis = idx == 0,
                DI_Analysis = false,
                Threshold = 128
            });
        }
        return p;
    }

    private void SaveWavelengths()
    {
        try
        {
            // The parameters are rebuilt from the rows and sanitized before writing. The session
            // is marked as having touched segmentation settings only after the write succeeds.
            // Failures are reported in Status rather than thrown.
            _currentWvParams = BuildCurrentWvParams(true);
            Segmentation.SanitizeWavelengthInfo(_currentWvParams);
            SaveCurrentWavelengthFiles(_currentWvParams);
            string path = GetFolderWavelengthPath();
            MarkSegSettingsTouchedThisSession();
            Status = $"Wavelengths saved → {path}";
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            Status = $"Wavelengths save failed: {ex.Message}";
            AppendOutput(Status);
        }
    }

    private void SaveCurrentWavelengthFiles(wvDisplayParams? displayParams)
    {
        if (displayParams == null)
        {
            return;
        }

        // The default file is always written. The folder copies under the preferred and legacy
        // names follow only when a folder path exists, and the legacy copy is skipped if its path
        // matches the preferred one.
        displayParams.Save();
        string folderSettingsPath = GetFolderWavelengthPath();
        if (!string.Equals(folderSettingsPath, wvDisplayParams.DefaultPath, StringComparison.OrdinalIgnoreCase))
        {
            displayParams.Save(folderSettingsPath);
            string legacyPath = Path.Combine(FolderPath, LegacyWavelengthSettingsFileName);
            if (!string.Equals(legacyPath, folderSettingsPath, StringComparison.OrdinalIgnoreCase))
            {
                displayParams.Save(legacyPath);
            }
        }
        // The notes take the same parameters, so a later TryLoadDisplayParamsFromWavelengthNotes
        // returns what was just saved.
        if (Folder?.InCell_Wavelength_Notes != null && !string.IsNullOrWhiteSpace(FolderPath))
        {
            Folder.InCell_Wavelength_Notes.DisplayParams = displayParams;
            Folder.InCell_Wavelength_Notes.Save(INCELL_WV_Notes.DefaultXMLPathXDCE(FolderPath));
        }
    }

    /// <summary>
    /// silent hides status messages both for an empty result and for exceptions. A null or empty
    /// load always keeps the current values.
    /// </summary>
    private void LoadWavelengthsFromBestSource(bool silent)
    {
        try
        {
            (wvDisplayParams? loaded, string source, bool fromFile) = ResolveBestWavelengthSource();
            if (loaded == null || loaded.Count == 0)
            {
                if (!silent)
                {
                    Status = "No wavelength XML found — keeping current values.";
                    AppendOutput(Status);
                }
                return;
            }

            ApplyLoadedWavelengths(loaded, source, fromFile, silent);
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                Status = $"Wavelengths load failed: {ex.Message}";
                AppendOutput(Status);
            }
        }
    }

    private async Task LoadWavelengthsInteractiveAsync()
    {
        try
        {
            (wvDisplayParams? loaded, string source, bool fromFile) = ResolveBestWavelengthSource();
            if (loaded == null || loaded.Count == 0)
            {
                Status = "No wavelength XML found — keeping current values.";
                AppendOutput(Status);
                return;
            }

            // The prompt appears only when segmentation settings were touched this session,
            // dialogs are available, current parameters exist and the segmentation settings
            // differ. When ConfirmAsync returns false, CopySegSettings runs on the current and
            // loaded parameters before they are applied.
            if (s_segSettingsTouchedThisSession && _dialogs != null && _currentWvParams != null
                && SegSettingsDiffer(_currentWvParams, loaded)
                && !await _dialogs.ConfirmAsync(
                    "Load Wavelengths",
                    "This wavelength file also contains segmentation settings (threshold, background subtraction, seg channel) " +
                    "that differ from your current ones.\n\n" +
                    "Apply All uses the file's segmentation settings. Keep My Seg Settings loads only the display settings " +
                    "(brightness, colors, visibility, clipping).",
                    "Apply All", "Keep My Seg Settings"))
            {
                CopySegSettings(_currentWvParams, loaded);
            }

            ApplyLoadedWavelengths(loaded, source, fromFile, silent: false);
        }
        catch (Exception ex)
        {
            Status = $"Wavelengths load failed: {ex.Message}";
            AppendOutput(Status);
        }
    }
}
