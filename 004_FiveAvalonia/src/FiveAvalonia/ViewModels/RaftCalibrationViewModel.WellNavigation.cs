/*
 * Loads segmentation run settings and wavelength display parameters, moves between wells on a
 * plate grid, builds the per-well session, sizes the tile layout and drives segmentation previews.
 * Choosing a well runs LoadSelectedWell, which syncs the row and column selectors, loads either
 * calibration rafts or well regions, picks the first time point and FOV, copies the calibration
 * rafts and finally builds the session before redrawing tiles. _currentWvParams and
 * _referenceWvParams are shared by the settings loader, the folder initializer and
 * BuildCurrentWvParams, and each of them replaces both. Region-load bookkeeping is kept under a
 * lock. Preview refreshes are debounced through pending fields that the timer tick consumes and
 * resets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;
using FiveAvalonia.Mvvm;
using FuzzySharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Google.Apis.Sheets.v4.Data;
using SizeF = System.Drawing.SizeF;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Convenience entry point that always saves the loaded wavelength files back out.
    /// </summary>
    private void ApplySegRunSettings(string path, bool markSessionTouched, bool refreshTiles)
    {
        ApplySegRunSettingsCore(path, markSessionTouched, refreshTiles, persistWavelengths: true);
    }

    /// <summary>
    /// The wavelength section and the crop/argument section of the settings file are applied
    /// independently, and each only when it is non-empty, so a file with just one of them leaves
    /// the other side as it was.
    /// </summary>
    private void ApplySegRunSettingsCore(string path, bool markSessionTouched, bool refreshTiles, bool persistWavelengths)
    {
        Segmentation.RunSettings settings = Segmentation.RunSettings.Load(path);
        if (settings.WavelengthInfo is { Count: > 0 } loadedWavelengths)
        {
            _currentWvParams = settings.WavelengthInfo;
            // A missing ClipConfig is replaced with a default before sanitizing and pushing to the
            // UI, so those later steps get a non-null clipping object.
            _currentWvParams.ClipConfig ??= new ClippingConfig();
            Segmentation.SanitizeWavelengthInfo(_currentWvParams);
            Segmentation.ApplyChannelLabels(settings, Folder?.InCell_Wavelength_Notes);
            ApplyLoadedClippingConfigToUi(_currentWvParams);
            RebuildWavelengthRowsFromCurrent();
            if (persistWavelengths)
                SaveCurrentWavelengthFiles(_currentWvParams);
        }
        if (settings.Args.Count > 0)
        {
            _cropSettings = Segmentation.CreateCropSettings(settings);
            _segmentationAreaSettingsLoaded = true;
            _segmentationSettingsChosen = true;
            Segmentation.SanitizeCropSettings(_cropSettings);
            NormalizeSegmentationWavelengthChoices(_cropSettings, false);
            // A bin factor of 0 is treated as unset and replaced with 2.
            if (_cropSettings.SegDI_BinFactor == 0)
                _cropSettings.SegDI_BinFactor = 2;
            // Null model and metadata paths become empty strings for the bound properties.
            ClassificationModelPath = _cropSettings.Seg_Classification_Model ?? "";
            ClassificationMetaPath = _cropSettings.Seg_Classification_Metadata ?? "";
            ReportClassificationForSegmentation(_cropSettings);
            RefreshAdaptiveThresholdVisibility(_cropSettings.AdaptiveOtsuMode);
            RaiseTimeRegionCountsChanged();
        }
        if (markSessionTouched)
            MarkSegSettingsTouchedThisSession();
        if (refreshTiles)
            UpdateTiles();
    }

    /// <summary>
    /// Sets both touch flags together, one of them kept per window.
    /// </summary>
    private void MarkSegSettingsTouchedThisSession()
    {
        s_segSettingsTouchedThisSession = true;
        _segSettingsTouchedInThisWindow = true;
    }

    /// <summary>
    /// Sources are tried in priority order: the folder's own display params if it has any, then
    /// params built from image-folder metadata, and otherwise the existing current params. Only
    /// when those are null or empty are defaults loaded. Each branch points reference and current
    /// at the same object.
    /// </summary>
    private void InitializeWavelengthParamsFromFolder(INCELL_Folder folder)
    {
        wvDisplayParams? folderParams = folder.InCell_Wavelength_Notes?.DisplayParams;
        if (folderParams != null && folderParams.Count > 0)
        {
            _currentWvParams = folderParams;
            _referenceWvParams = folderParams;
            return;
        }

        if (IsImageFolderMetadataBacked(folder))
        {
            _currentWvParams = BuildImageFolderWavelengthParams(folder);
            _referenceWvParams = _currentWvParams;
            return;
        }

        if (_currentWvParams == null || _currentWvParams.Count == 0)
        {
            _currentWvParams = wvDisplayParams.Load();
            _referenceWvParams = _currentWvParams;
        }
    }

    private void LoadSelectedWell()
    {
        // No wells, a blank selection or an unknown well clears the session and tiles and
        // refreshes the availability flags instead of loading anything.
        if (Folder?.XDCE?.Wells == null || string.IsNullOrWhiteSpace(SelectedWell) || !Folder.XDCE.Wells.TryGetValue(SelectedWell, out XDCE_ImageGroup? well))
        {
            _session = null;
            Tiles.Clear();
            RefreshCalibrationAvailability();
            RefreshSquareModeAvailability();
            return;
        }

        // The selected well's position is pushed to the row and column selectors first, then
        // square-mode availability is re-evaluated for the new well.
        ApplySelectedWellPosition();
        RefreshSquareModeAvailability();
        if (GridMode)
        {
            RefreshGridModeSource(well);
        }
        else
        {
            EnsureWellRegionsLoaded(well);
        }

        if (SegRegionsMode || SegMasksMode || SegEllipsesMode)
        {
            if (SelectedSegRegionRun is not null)
                ActivateSelectedSegRegionRun();
        }

        // TimePoint is set to the earliest time before FOVs are looked up, because the FOV query
        // is filtered by TimePoint and the visible wavelength.
        _availableTimePoints = GetDistinctTimePoints(well);
        MaxTimePoint = _availableTimePoints[^1];
        TimePoint = _availableTimePoints[0];
        List<int> fovs = GetDistinctFovs(well, GetVisibleWavelength(), TimePoint);
        // With no FOV at that time point, the well's minimum FOV is used, raised to 0 if it is
        // negative.
        CurrentFov = fovs.Count > 0 ? fovs[0] : Math.Max(0, well.FOV_Min);
        OnPropertyChanged(nameof(MaxTimePoint));
        OnPropertyChanged(nameof(HasTimeSeries));
        RaiseTimePointPositionChanged();
        if (!HasTimeSeries)
            TimeRegionsMode = false;
        SeeCalibrationMode = false;
        RefreshCalibrationAvailability();
        // A running slideshow is stopped by toggling it off.
        if (IsSlideShowRunning)
            ToggleSlideShow();
        // ToList copies the known rafts, so editing the pending list does not change the well's
        // calibration. An uncalibrated well starts with an empty list.
        _pendingCalibrationRafts = well.CalibrationRaftSettings?.Calibrated == true
            ? well.CalibrationRaftSettings.KnownRafts.ToList()
            : new List<KnownRaft>(4);
        UpdateCalibrationGuidance();
        UpdateImageCheckStatus(well);
        RefreshAnnotationChoicesFromLoadedAnnotations();
        // The session is built last, after time, FOV and calibration state are set, and
        // availability is refreshed again because it now depends on the new session.
        _session = BuildSession(well, null);
        RefreshCalibrationAvailability();
        UpdateTiles();
    }

    /// <summary>
    /// Notifies the calibration-dependent properties and the can-execute state of the calibration
    /// and export commands.
    /// </summary>
    private void RefreshCalibrationAvailability()
    {
        OnPropertyChanged(nameof(HasCompletedCalibration));
        OnPropertyChanged(nameof(HasCalibratedRafts));
        RefreshAnnotationScopeChoices();
        SeeCalibrationCommand.RaiseCanExecuteChanged();
        ExportRaftsCommand.RaiseCanExecuteChanged();
    }

    private void RefreshSquareModeAvailability()
    {
        // Square mode is switched off before the change is announced when the current well no
        // longer allows it.
        if (!CanUseSquareMode && _squareMode)
            SetProperty(ref _squareMode, false, nameof(SquareMode));

        OnPropertyChanged(nameof(CanUseSquareMode));
        OnPropertyChanged(nameof(SquareModeGridLabel));
        OnPropertyChanged(nameof(SquareModeLabel));
        OnPropertyChanged(nameof(SquareModeTooltip));
    }

    /// <summary>
    /// The well's own calibration is preferred over the session's. Rafts are refreshed only if
    /// calibrated.
    /// </summary>
    private void RefreshGridModeSource(XDCE_ImageGroup well)
    {
        CalibrationRafts? calibration = well.CalibrationRaftSettings ?? _session?.Calibration;
        if (calibration?.Calibrated == true)
            RefreshCalibrationGridRafts(well, calibration);
    }

    /// <summary>
    /// For each image, rafts computed under a different calibration code are cleared. Any image
    /// whose rafts are then null or empty is recomputed, and images already matching the code keep
    /// their rafts.
    /// </summary>
    private static void RefreshCalibrationGridRafts(XDCE_ImageGroup well, CalibrationRafts calibration)
    {
        if (well?.Images == null || calibration == null)
            return;

        foreach (XDCE_Image image in well.Images)
        {
            if (image == null)
                continue;
            if (image.RaftCalCode != calibration.CalCode)
                image.Rafts?.Clear();
            if (image.Rafts == null || image.Rafts.Count == 0)
                image.RefreshRafts(well, null);
        }
    }

    private void EnsureWellRegionsLoaded(XDCE_ImageGroup well, bool forceLatest = false)
    {
        // Wells without a name cannot be tracked in the loaded set, so they are skipped.
        if (well == null || string.IsNullOrWhiteSpace(well.NameAtLevel))
            return;

        if (!forceLatest && IsRegionLoaded(well.NameAtLevel))
            return;

        // A load failure is logged rather than thrown, and the well is marked unloaded so a later
        // call retries it.
        try
        {
            well.LoadWellRegions(forceLatest, forceLatest);
            MarkRegionLoaded(well.NameAtLevel);
        }
        catch (Exception ex)
        {
            MarkRegionUnloaded(well.NameAtLevel);
            AppendOutput($"Region load skipped for {well.NameAtLevel}: {ex.Message}");
        }
    }

    /// <summary>
    /// Without a sourcePath, having the well name in the set is enough. With one, the recorded
    /// source must also match, ignoring case.
    /// </summary>
    private bool IsRegionLoaded(string wellName, string? sourcePath = null)
    {
        if (string.IsNullOrWhiteSpace(wellName))
            return false;

        lock (_regionLoadedWellsLock)
        {
            if (!_regionLoadedWells.Contains(wellName))
                return false;
            if (sourcePath == null)
                return true;
            return _regionLoadedSources.TryGetValue(wellName, out string? loadedSource) &&
                   string.Equals(loadedSource, sourcePath ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    private void MarkRegionLoaded(string wellName, string? sourcePath = null)
    {
        if (string.IsNullOrWhiteSpace(wellName))
            return;
        lock (_regionLoadedWellsLock)
        {
            _regionLoadedWells.Add(wellName);
            // A null source is stored as an empty string.
            _regionLoadedSources[wellName] = sourcePath ?? "";
        }
    }

    private void MarkRegionUnloaded(string wellName)
    {
        if (string.IsNullOrWhiteSpace(wellName))
            return;
        lock (_regionLoadedWellsLock)
        {
            _regionLoadedWells.Remove(wellName);
            _regionLoadedSources.Remove(wellName);
        }
    }

    private void ApplySelectedWellPosition()
    {
        // An unmatched well yields the default struct, whose blank Well ends the method.
        WellPosition position = GetWellPositions()
            .FirstOrDefault(p => string.Equals(p.Well, SelectedWell, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(position.Well))
            return;

        // The flag is raised only while the two properties are set and is cleared in finally, even
        // if a change handler throws.
        _suppressWellPositionNavigation = true;
        try
        {
            SetProperty(ref _wellRow, position.DisplayRow, nameof(WellRow));
            SetProperty(ref _wellColumn, position.Column, nameof(WellColumn));
        }
        finally
        {
            _suppressWellPositionNavigation = false;
        }
    }

    private void MoveWellRow(int delta)
    {
        NavigateToWellPosition(WellRow + delta, WellColumn);
    }

    private void MoveWellColumn(int delta)
    {
        NavigateToWellPosition(WellRow, WellColumn + delta);
    }

    /// <summary>
    /// The row is clamped to the existing display rows. Within that row the column closest to the
    /// request wins, with requests below 1 treated as 1, and ties go to the lower column. Example:
    /// the row has columns 2 and 4 and column 3 is requested; both are distance 1, so column 2 is
    /// chosen.
    /// </summary>
    private void NavigateToWellPosition(int displayRow, int column)
    {
        WellPosition[] positions = GetWellPositions();
        if (positions.Length == 0)
            return;

        int minRow = positions.Min(p => p.DisplayRow);
        int maxRow = positions.Max(p => p.DisplayRow);
        int row = Math.Clamp(displayRow, minRow, maxRow);
        WellPosition[] inRow = positions.Where(p => p.DisplayRow == row).ToArray();
        if (inRow.Length == 0)
            return;

        WellPosition target = inRow
            .OrderBy(p => Math.Abs(p.Column - Math.Max(1, column)))
            .ThenBy(p => p.Column)
            .First();

        // When the target is already selected, the position is reapplied so the selectors snap
        // back to the clamped values.
        if (!string.Equals(SelectedWell, target.Well, StringComparison.OrdinalIgnoreCase))
            SelectedWell = target.Well;
        else
            ApplySelectedWellPosition();
    }

    /// <summary>
    /// Display rows are 1-based positions among the distinct row keys in sort order, so missing
    /// letters close up. Example: wells A1 and C1 give A display row 1 and C display row 2.
    /// </summary>
    private WellPosition[] GetWellPositions()
    {
        var parsed = Wells
            .Select(ParseWell)
            .Where(p => p.Valid)
            .OrderBy(p => RowKeySortValue(p.RowKey))
            .ThenBy(p => p.Column)
            .ToList();

        string[] rows = parsed
            .Select(p => p.RowKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(RowKeySortValue)
            .ToArray();
        Dictionary<string, int> rowDisplay = rows
            .Select((row, index) => new { row, index })
            .ToDictionary(x => x.row, x => x.index + 1, StringComparer.OrdinalIgnoreCase);

        return parsed
            .Select(p => new WellPosition(p.Well, p.RowKey, rowDisplay[p.RowKey], p.Column))
            .ToArray();
    }

    /// <summary>
    /// Valid labels come first, by row value and then column, with the label as a tie-break.
    /// Invalid labels go last, sorted by label ignoring case.
    /// </summary>
    public static IReadOnlyList<string> SortWellLabelsForDisplay(IEnumerable<string> wells)
    {
        return wells
            .Select(well => new { Well = well, Parsed = ParseWell(well) })
            .OrderBy(item => item.Parsed.Valid ? 0 : 1)
            .ThenBy(item => item.Parsed.Valid ? RowKeySortValue(item.Parsed.RowKey) : int.MaxValue)
            .ThenBy(item => item.Parsed.Valid ? item.Parsed.Column : int.MaxValue)
            .ThenBy(item => item.Well, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.Well)
            .ToArray();
    }

    /// <summary>
    /// Whitespace is removed and the text upper-cased, then either a "row-column" form with a dash
    /// after at least one character or a leading-letters form is split. Example: "b 12" becomes
    /// "B12", giving row B and column 12, and "AA-3" gives row AA and column 3. Missing letters,
    /// all letters, a non-letter row, or a column that does not parse or is not positive all return
    /// the invalid default. The original label is kept.
    /// </summary>
    private static ParsedWell ParseWell(string well)
    {
        if (string.IsNullOrWhiteSpace(well))
            return default;
        string clean = new(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        clean = clean.ToUpperInvariant();
        int dash = clean.IndexOf('-');
        string rowKey;
        string columnText;
        if (dash > 0)
        {
            rowKey = clean[..dash];
            columnText = clean[(dash + 1)..];
        }
        else
        {
            int letterCount = clean.TakeWhile(char.IsLetter).Count();
            if (letterCount <= 0 || letterCount >= clean.Length)
                return default;
            rowKey = clean[..letterCount];
            columnText = clean[letterCount..];
        }
        if (!rowKey.All(char.IsLetter) || !int.TryParse(columnText, out int column) || column <= 0)
            return default;
        return new ParsedWell(well, rowKey, column, true);
    }

    /// <summary>
    /// Reads the key as bijective base 26: A=1 through Z=26, then AA=27. Example: "AB" = 1*26 + 2 =
    /// 28. Non-letters are skipped, and the checked block throws OverflowException for very long
    /// keys.
    /// </summary>
    private static int RowKeySortValue(string rowKey)
    {
        int value = 0;
        string upper = rowKey.ToUpperInvariant();
        for (int i = 0; i < upper.Length; i++)
        {
            char ch = upper[i];
            if (ch is < 'A' or > 'Z')
                continue;
            value = checked((value * 26) + (ch - 'A' + 1));
        }
        return value;
    }

    private RaftCalSessionState? BuildSession(XDCE_ImageGroup well, XDCE_Image? primary)
    {
        // Without a folder or well there is no session. Note that building it also rewrites the
        // current wavelength params through BuildCurrentWvParams.
        if (Folder == null || well == null)
            return null;
        wvDisplayParams wvParams = BuildCurrentWvParams();
        var session = new RaftCalSessionState
        {
            ICFolder = Folder,
            FolderPath = Folder.FullPath,
            CurrentWell = well,
            WellLabel = well.NameAtLevel,
            CurrentFOV = CurrentFov,
            TimeSeriesOrder = TimePoint,
            Row = Row,
            Col = Column,
            Wavelength = Wavelengths.FirstOrDefault(w => w.Visible)?.Index ?? 0,
            PrimaryImage = primary,
            CurrentWvParams = wvParams,
            ReferenceWvParams = _referenceWvParams,
            Calibration = well.CalibrationRaftSettings ?? new CalibrationRafts(),
            ImageCheckPoints = well.ImageCheck_PointsList,
            BrightnessState = GetBrightnessState(),
            RaftMode = UsesSquareNavigation,
            LastUpdated = DateTime.Now
        };
        return session;
    }

    /// <summary>
    /// Uses up to eight existing rows in index order. Disabled clipping is replaced with a default
    /// config unless preserveDisabledClippingSettings is set. The result becomes both current and
    /// reference params and is written into the folder's wavelength notes.
    /// </summary>
    private wvDisplayParams BuildCurrentWvParams(bool preserveDisabledClippingSettings = false)
    {
        ClippingConfig clipConfig = BuildClippingConfig();
        if (!clipConfig.Enabled && !preserveDisabledClippingSettings)
            clipConfig = new ClippingConfig();

        var analysisParams = new wvDisplayParams
        {
            ColorCalcTypeStr = "Add",
            UseSquareMode = SquareMode,
            ClipConfig = clipConfig,
            UseClipping = clipConfig.Enabled,
            ClippingExpand_positive = clipConfig.PositiveClip_Expansion,
            ClippingExpand_negative = clipConfig.NegativeClip_Expansion
        };

        foreach (WavelengthRow row in Wavelengths.Where(w => w.Exists).OrderBy(w => w.Index).Take(8))
        {
            var param = new wvDisplayParam
            {
                wvIdx = row.Index,
                Color = WavelengthColorChoice.NormalizeHexOrDefault(row.ColorHex, RaftCalHelpers.DefaultColor(row.Index)),
                Active = row.Visible,
                ObjectAnalysis = row.ObjectChannel,
                DI_Analysis = row.DegenerationIndex
            };
            param.Brightness_Txt = row.Brightness ?? "";
            param.Threshold_Raw = string.IsNullOrWhiteSpace(row.ThresholdRaw) ? "85/10" : row.ThresholdRaw;
            // Reading Threshold validates the raw text, and any exception from the read resets it
            // to "85/10".
            try { _ = param.Threshold; }
            catch { param.Threshold_Raw = "85/10"; }
            analysisParams.Add(param);
            SyncWavelengthNote(row);
        }

        // With no existing rows, a single active white object channel is used, and when nothing is
        // visible the first channel is forced active so analysis always has a channel.
        if (analysisParams.Count == 0)
            analysisParams.Add(new wvDisplayParam { wvIdx = 0, Active = true, ObjectAnalysis = true, Brightness = 2.0f, Color = "FFFFFF", Threshold_Raw = "85/10" });
        if (analysisParams.Actives.Count == 0)
            analysisParams[0].Active = true;
        _currentWvParams = analysisParams;
        _referenceWvParams = analysisParams;
        if (Folder?.InCell_Wavelength_Notes != null)
            Folder.InCell_Wavelength_Notes.DisplayParams = analysisParams;
        return analysisParams;
    }

    private void SetTileImageSize(double size)
    {
        TileImageSize = size;
        ApplyTileLayoutPreset(size);
        UpdateTiles();
    }

    public void ApplyWindowedViewPreset()
    {
        SetTileImageSize(420);
    }

    public void ApplyFullScreenViewPreset()
    {
        SetTileImageSize(500);
    }

    /// <summary>
    /// Example for 1920x1080: rails are 305 and 485, canvas = 1920-305-485-20 = 1110, two-column
    /// width = 555-4 = 551, two-row height = floor(1062/2)-31 = 500. The smaller, 500, is within
    /// 180..700 and becomes the tile size. Screens are treated as at least 1060x680.
    /// </summary>
    public void ApplyFullScreenViewPreset(double monitorWidth, double monitorHeight)
    {
        double screenWidth = Math.Max(1060, Math.Floor(monitorWidth));
        double screenHeight = Math.Max(680, Math.Floor(monitorHeight));
        double leftRail = screenWidth >= 1700 ? 305 : Math.Clamp(Math.Round(screenWidth * 0.18), 260, 305);
        double rightRail = screenWidth >= 2200 ? 660 : screenWidth >= 1700 ? 485 : Math.Clamp(Math.Round(screenWidth * 0.28), 400, 485);
        double horizontalFrameAllowance = 20;
        double verticalFrameAllowance = 18;
        double availableCanvasWidth = Math.Max(0, screenWidth - leftRail - rightRail) - horizontalFrameAllowance;
        double imageWidthForTwoColumns = Math.Floor(availableCanvasWidth / 2) - 4;
        double imageWidthForTwoRows = Math.Floor((screenHeight - verticalFrameAllowance) / 2) - 31;
        double tileSize = Math.Clamp(Math.Min(imageWidthForTwoColumns, imageWidthForTwoRows), 180, 700);

        LeftRailWidth = leftRail;
        RightRailWidth = rightRail;
        WindowWidth = screenWidth;
        WindowHeight = screenHeight;
        TileImageSize = tileSize;
        UpdateTiles();
    }

    /// <summary>
    /// There are three fixed tiers: up to 420 (the windowed preset), up to 540 (the 500 full-screen
    /// preset), and larger.
    /// </summary>
    private void ApplyTileLayoutPreset(double size)
    {
        if (size <= 420)
        {
            LeftRailWidth = 220;
            RightRailWidth = 420;
            WindowWidth = 1490;
            WindowHeight = 900;
            return;
        }

        if (size <= 540)
        {
            LeftRailWidth = 305;
            RightRailWidth = 485;
            WindowWidth = 1800;
            WindowHeight = 1100;
            return;
        }

        LeftRailWidth = 300;
        RightRailWidth = 660;
        WindowWidth = 2260;
        WindowHeight = 1440;
    }

    private void PreviewCurrentSegmentation()
    {
        // Any queued debounced refresh is dropped so it cannot overwrite this immediate Auto
        // preview.
        StopSegmentationPreviewRefresh();
        IsViewLockEnabled = true;
        PreviewSegmentation(PreviewMode.Auto);
    }

    private void ResetSegmentationPreviewOverlay()
    {
        // Notifies only on the false-to-true change.
        if (_segmentationPreviewOverlayEnabled)
            return;

        _segmentationPreviewOverlayEnabled = true;
        OnPropertyChanged(nameof(SegmentationPreviewOverlayEnabled));
    }

    /// <summary>
    /// Does nothing unless a preview is showing. An object channel takes precedence over DI, and a
    /// row with neither schedules nothing.
    /// </summary>
    private void ScheduleSegmentationPreviewRefresh(WavelengthRow row)
    {
        if (!_segmentationPreviewActive)
            return;

        PreviewMode mode;
        if (row.ObjectChannel)
            mode = PreviewMode.Segmentation;
        else if (row.DegenerationIndex)
            mode = PreviewMode.DI;
        else
            return;

        _pendingPreviewMode = mode;
        _pendingPreviewWavelengthIndex = row.Index;
        // Restarting the timer debounces edits: each call pushes the tick later, and only the last
        // row's mode and index are previewed.
        _segmentationPreviewDebounceTimer.Stop();
        _segmentationPreviewDebounceTimer.Start();
    }

    private void StopSegmentationPreviewRefresh()
    {
        _segmentationPreviewDebounceTimer.Stop();
        _pendingPreviewMode = PreviewMode.Auto;
        _pendingPreviewWavelengthIndex = null;
    }

    private void SegmentationPreviewDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so one schedule yields one preview. Activity is rechecked because the
        // preview may have been closed while waiting.
        _segmentationPreviewDebounceTimer.Stop();
        if (!_segmentationPreviewActive)
            return;

        PreviewSegmentation(_pendingPreviewMode, _pendingPreviewWavelengthIndex);
        _pendingPreviewMode = PreviewMode.Auto;
        _pendingPreviewWavelengthIndex = null;
    }

    /// <summary>
    /// Runs the preview immediately with the same precedence as the debounced path. If neither box
    /// is checked, the reason is reported instead.
    /// </summary>
    public void PreviewThresholdFor(WavelengthRow row)
    {
        if (row == null || !row.Exists)
            return;

        if (row.ObjectChannel)
        {
            PreviewSegmentation(PreviewMode.Segmentation, row.Index);
            return;
        }

        if (row.DegenerationIndex)
        {
            PreviewSegmentation(PreviewMode.DI, row.Index);
            return;
        }

        Status = $"WV {row.DisplayIndex}: Seg and DI are both unchecked; nothing to preview.";
        AppendOutput(Status);
    }

}
