/*
 * Backs the raft calibration view with bindable settings, panel-expansion flags and commands, and
 * runs the form's one-time startup load. Several setters do more than store a value: they
 * re-render a cached segmentation preview, apply clipping, or make bound controls re-query which
 * commands can run. Startup shows a splash, reports numbered progress steps, and clears and
 * reloads every per-plate collection from the folder. Loading then builds metadata well filters
 * from the scan layout, picks the first well, and auto-loads the newest SEG settings. Last, it
 * starts a background probe that decides whether classified annotations can be imported.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using FIVE.VelveRia;
using FIVE.RaftCal;
using FIVE.RaftCal.Services;
using FiveAvalonia.Mvvm;
using OpenCvSharp;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Computed on every read from the grid width plus the minimum gap kept for the time-region
    /// handles.
    /// </summary>
    public double CenterRailMinWidth => TileGridWidth + TimeRegionHandleMinimumScreenGap;

    public bool ClippingEnabled
    {
        get => _clippingEnabled;
        set
        {
            // Only a real change does anything. Turning clipping off applies the clipping
            // configuration with messages shown. Tiles are refreshed only when the current
            // wavelength parameters use clipping, and missing parameters count as no clipping.
            // Turning it on only raises the change notification.
            if (SetProperty(ref _clippingEnabled, value))
            {
                if (!value)
                {
                    bool applyEffects = _currentWvParams?.UseClipping ?? false;
                    ApplyClippingConfig(silent: false, refreshTiles: applyEffects);
                }
            }
        }
    }
    public bool WavelengthInfoExpanded { get => _wavelengthInfoExpanded; set => SetProperty(ref _wavelengthInfoExpanded, value); }
    public bool DisplayDrawingExpanded { get => _displayDrawingExpanded; set => SetProperty(ref _displayDrawingExpanded, value); }
    public bool RaftCalibrationExpanded { get => _raftCalibrationExpanded; set => SetProperty(ref _raftCalibrationExpanded, value); }
    public bool SegmentationDiExpanded { get => _segmentationDiExpanded; set => SetProperty(ref _segmentationDiExpanded, value); }
    public bool ExportExpanded { get => _exportExpanded; set => SetProperty(ref _exportExpanded, value); }
    /// <summary>
    /// A null assignment stores the default text instead, so these six settings never hold null
    /// after a set. The defaults are "Off" for wavelength, "90" for threshold and "0" for
    /// expansion.
    /// </summary>
    public string PositiveClipWavelength { get => _positiveClipWavelength; set => SetProperty(ref _positiveClipWavelength, value ?? "Off"); }
    public string PositiveClipThreshold { get => _positiveClipThreshold; set => SetProperty(ref _positiveClipThreshold, value ?? "90"); }
    public string PositiveClipExpansion { get => _positiveClipExpansion; set => SetProperty(ref _positiveClipExpansion, value ?? "0"); }
    public string NegativeClipWavelength { get => _negativeClipWavelength; set => SetProperty(ref _negativeClipWavelength, value ?? "Off"); }
    public string NegativeClipThreshold { get => _negativeClipThreshold; set => SetProperty(ref _negativeClipThreshold, value ?? "90"); }
    public string NegativeClipExpansion { get => _negativeClipExpansion; set => SetProperty(ref _negativeClipExpansion, value ?? "0"); }
    /// <summary>
    /// The ONNX threshold falls back to "128" rather than the "90" used by the positive and
    /// negative clip thresholds.
    /// </summary>
    public string OnnxClipWavelength { get => _onnxClipWavelength; set => SetProperty(ref _onnxClipWavelength, value ?? "Off"); }
    public string OnnxClipThreshold { get => _onnxClipThreshold; set => SetProperty(ref _onnxClipThreshold, value ?? "128"); }
    public string OnnxClipExpansion { get => _onnxClipExpansion; set => SetProperty(ref _onnxClipExpansion, value ?? "0"); }
    /// <summary>
    /// Normalised on set: blank or whitespace becomes "NEG", and anything else is trimmed and
    /// upper-cased, so " neg " is stored as "NEG".
    /// </summary>
    public string OnnxClipDirection { get => _onnxClipDirection; set => SetProperty(ref _onnxClipDirection, string.IsNullOrWhiteSpace(value) ? "NEG" : value.Trim().ToUpperInvariant()); }

    /// <summary>
    /// Null paths are stored as empty strings, so readers can test these with a length or
    /// IsNullOrWhiteSpace check without a null check.
    /// </summary>
    public string OnnxClipModelPath { get => _onnxClipModelPath; set => SetProperty(ref _onnxClipModelPath, value ?? ""); }
    public string OnnxClipMetaPath { get => _onnxClipMetaPath; set => SetProperty(ref _onnxClipMetaPath, value ?? ""); }
    public string ClassificationModelPath { get => _classificationModelPath; set => SetProperty(ref _classificationModelPath, value ?? ""); }
    public string ClassificationMetaPath { get => _classificationMetaPath; set => SetProperty(ref _classificationMetaPath, value ?? ""); }
    public string ServiceStatus => "Display/render/drawing/calibration/seg-DI/ONNX ready. Tile edge=6, gap=4.";
    /// <summary>
    /// These command properties are get-only, so each is assigned once during construction and
    /// never replaced afterwards.
    /// </summary>
    public RelayCommand UpdateCommand { get; }
    public RelayCommand PreviousFovCommand { get; }
    public RelayCommand NextFovCommand { get; }
    public RelayCommand PreviousTimePointCommand { get; }
    public RelayCommand NextTimePointCommand { get; }
    public RelayCommand PreviousWellRowCommand { get; }
    public RelayCommand NextWellRowCommand { get; }
    public RelayCommand PreviousWellColumnCommand { get; }
    public RelayCommand NextWellColumnCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand MoveLeftCommand { get; }
    public RelayCommand MoveRightCommand { get; }
    public RelayCommand MoveUp5Command { get; }
    public RelayCommand MoveDown5Command { get; }
    public RelayCommand MoveLeft5Command { get; }
    public RelayCommand MoveRight5Command { get; }
    public RelayCommand JumpUlCommand { get; }
    public RelayCommand JumpUrCommand { get; }
    public RelayCommand JumpBlCommand { get; }
    public RelayCommand JumpBrCommand { get; }
    public RelayCommand SnakeCommand { get; }
    public RelayCommand CollapseSquareModeCommand { get; }
    public RelayCommand PreviewSegmentationCommand { get; }
    public RelayCommand PreviewSegmentationOnlyCommand { get; }
    public RelayCommand UpdateSegmentationCommand { get; }
    public RelayCommand PreviewDiCommand { get; }
    public RelayCommand UpdateDiCommand { get; }
    public RelayCommand PreviewClippingCommand { get; }
    public RelayCommand UpdateClippingCommand { get; }
    public RelayCommand ApplyClippingCommand { get; }
    public RelayCommand ToggleSlideShowCommand { get; }
    public RelayCommand ZoomInCommand { get; }
    public RelayCommand ZoomOutCommand { get; }
    public RelayCommand ResetZoomCommand { get; }

    public RelayCommand CycleLockedPreviewCommand { get; }
    public AsyncRelayCommand RunClassificationCommand { get; }
    public RelayCommand SaveCalibrationCommand { get; }
    public RelayCommand SeeCalibrationCommand { get; }
    public RelayCommand ResetCalibrationCommand { get; }
    public bool SegmentationPreviewOverlayEnabled
    {
        get => _segmentationPreviewOverlayEnabled;
        set
        {
            // Redraws only when the value actually changed, a segmentation preview is showing, and
            // a previous result is cached. It redraws from the cached result, title and source
            // image rather than running segmentation again.
            if (SetProperty(ref _segmentationPreviewOverlayEnabled, value)
                && _segmentationPreviewActive
                && _lastSegmentationPreviewResult is not null)
            {
                ShowPreviewBuffers(_lastSegmentationPreviewResult, _lastSegmentationPreviewTitle, _lastSegmentationPreviewSourceImage);
            }
        }
    }

    public bool ShowRejectedSegmentationObjects
    {
        get => _showRejectedSegmentationObjects;
        set
        {
            // Uses the same redraw rule as the overlay flag: the cached preview is shown again
            // with rejected objects included or hidden, and nothing is recomputed.
            if (SetProperty(ref _showRejectedSegmentationObjects, value)
                && _segmentationPreviewActive
                && _lastSegmentationPreviewResult is not null)
            {
                ShowPreviewBuffers(_lastSegmentationPreviewResult, _lastSegmentationPreviewTitle, _lastSegmentationPreviewSourceImage);
            }
        }
    }

    public bool SegmentationPreviewOverlayAvailable
    {
        get => _segmentationPreviewOverlayAvailable;
        // The private setter means only this class decides whether an overlay exists for the
        // current preview.
        private set => SetProperty(ref _segmentationPreviewOverlayAvailable, value);
    }
    public RelayCommand SaveImageCheckCommand { get; }
    public AsyncRelayCommand EditSchemaCommand { get; }
    public AsyncRelayCommand EditSpotColorsCommand { get; }
    public AsyncRelayCommand ResetImageCheckCommand { get; }
    public RelayCommand UndoImageCheckCommand { get; }
    public AsyncRelayCommand AddCustomAnnotationCommand { get; }
    public AsyncRelayCommand OpenSegSettingsCommand { get; }
    public AsyncRelayCommand OpenDiSettingsCommand { get; }
    public AsyncRelayCommand OpenSegmentationDiSettingsCommand { get; }
    public AsyncRelayCommand RunSegmentationDiCommand { get; }
    public RelayCommand CancelSegmentationDiCommand { get; }
    public AsyncRelayCommand ImportSegAnnotationsCommand { get; }
    public AsyncRelayCommand AutoRaftAnnotationsCommand { get; }
    public AsyncRelayCommand ExportCurrentViewCommand { get; }
    public AsyncRelayCommand ExportStitchedCommand { get; }
    public AsyncRelayCommand ExportRaftsCommand { get; }
    public AsyncRelayCommand ExportImageCommand { get; }
    public AsyncRelayCommand ExportHistogramsCommand { get; }
    public RelayCommand GetAnnotationsCommand { get; }
    public AsyncRelayCommand CheckAnnotationsCommand { get; }
    public AsyncRelayCommand SaveAnnotationsCommand { get; }
    public RelayCommand CancelExportCommand { get; }
    public RelayCommand SaveWavelengthsCommand { get; }
    public AsyncRelayCommand LoadWavelengthsCommand { get; }
    public RelayCommand UndoWavelengthInfoCommand { get; }
    public RelayCommand UndoContextCommand { get; }
    /// <summary>
    /// Evaluated on each read from SeeCalibrationMode, so the button text follows that flag.
    /// </summary>
    public string SeeCalibrationLabel => SeeCalibrationMode ? "Seeing Calibration" : "See Calibration";
    public AsyncRelayCommand CalculateAlgorithmicBrightnessCommand { get; }
    public RelayCommand ToggleBrightnessFormatCommand { get; }
    public RelayCommand ToggleColorFormatCommand { get; }
    public RelayCommand RedistributeColorsCommand { get; }
    public RelayCommand ToggleThresholdFormatCommand { get; }
    public RelayCommand ToggleBackgroundSubtractionFormatCommand { get; }
    public string AlgorithmicBrightnessLabel
    {
        get => _algorithmicBrightnessLabel;
        private set => SetProperty(ref _algorithmicBrightnessLabel, value);
    }
    public RelayCommand TileSize300Command { get; }
    public RelayCommand TileSize512Command { get; }
    public RelayCommand TileSize700Command { get; }
    public bool IsSegmentationDiRunning
    {
        get => _isSegmentationDiRunning;
        private set
        {
            // Returns early when the value is unchanged, so no redundant notifications or
            // can-execute refreshes are sent.
            if (!SetProperty(ref _isSegmentationDiRunning, value))
            {
                return;
            }

            // The idle property has no field of its own, so its change must be raised here. The
            // four SEG/DI commands are then re-queried so bound buttons enable or disable.
            OnPropertyChanged(nameof(IsSegmentationDiIdle));
            RunSegmentationDiCommand.RaiseCanExecuteChanged();
            CancelSegmentationDiCommand.RaiseCanExecuteChanged();
            ImportSegAnnotationsCommand.RaiseCanExecuteChanged();
            AutoRaftAnnotationsCommand.RaiseCanExecuteChanged();
        }
    }
    public bool IsSegmentationDiIdle => !IsSegmentationDiRunning;
    public bool IsExportRunning
    {
        get => _isExportRunning;
        private set
        {
            // Uses the same early-exit rule as the SEG/DI flag. On a real change, the idle mirror
            // is notified and all eight export and annotation commands are re-queried.
            if (!SetProperty(ref _isExportRunning, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsExportIdle));
            ExportCurrentViewCommand.RaiseCanExecuteChanged();
            ExportStitchedCommand.RaiseCanExecuteChanged();
            ExportRaftsCommand.RaiseCanExecuteChanged();
            ExportImageCommand.RaiseCanExecuteChanged();
            ExportHistogramsCommand.RaiseCanExecuteChanged();
            CheckAnnotationsCommand.RaiseCanExecuteChanged();
            SaveAnnotationsCommand.RaiseCanExecuteChanged();
            CancelExportCommand.RaiseCanExecuteChanged();
        }
    }
    public bool IsExportIdle => !IsExportRunning;

    public async Task LoadFormAsync()
    {
        // The guard flag is set before the first await, so a second call made while a load is
        // still running also returns at once. The form is therefore loaded at most once, even if
        // that load failed.
        if (_formLoadCompleted)
        {
            return;
        }

        _formLoadCompleted = true;
        BeginFormLoad($"Loading RaftCalibrationForm for {PlateId} . .");
        try
        {
            // Progress runs 1 (begin), 5, then 6 and 7 inside the folder load, and finally the
            // total step count.
            await ReportStartupProgressAsync(5, "Opening image folder...");
            await LoadFolderForStartupAsync(Folder);
            CompleteStartupProgress();
        }
        catch (Exception ex)
        {
            // On failure the bar is still driven to its last step, but with a failure message, and
            // the error goes to both Status and the output log. The exception is not rethrown.
            ReportStartupProgress(RaftCalibrationStartupSteps, "RaftCalibrationForm load failed.");
            Status = $"RaftCalibrationForm load failed: {ex.Message}";
            AppendOutput(Status);
        }
        finally
        {
            // Always runs, so the splash and progress bar are hidden whether loading succeeded,
            // failed or ended early because no wells were found.
            EndFormLoad();
        }
    }

    private void BeginFormLoad(string message)
    {
        // The splash and progress flags are turned on before the first report, because
        // ReportStartupProgress only writes the splash text and percentage while one of them is
        // visible.
        ShowLoadingSplash = true;
        LoadingSplashMessage = message;
        OperationProgressVisible = true;
        ReportStartupProgress(1, "Starting calibration form...");
    }

    /// <summary>
    /// A blank message leaves Status and the splash text alone, but the percentage still updates.
    /// The progress event is raised on every call, whether or not anything is visible. The
    /// percentage comes from the event args built from this step and RaftCalibrationStartupSteps.
    /// </summary>
    private void ReportStartupProgress(int step, string message)
    {
        FormLoadingProgressEventArgs args = new(step, RaftCalibrationStartupSteps, message);
        if (!string.IsNullOrWhiteSpace(args.Message))
        {
            Status = args.Message;
            if (ShowLoadingSplash || OperationProgressVisible)
            {
                LoadingSplashMessage = args.Message;
                OperationProgressLine = args.Message;
            }
        }
        if (ShowLoadingSplash || OperationProgressVisible)
        {
            OperationProgressValue = args.Percent;
        }
        FormLoadingProgressChanged?.Invoke(this, args);
    }

    private async Task ReportStartupProgressAsync(int step, string message)
    {
        ReportStartupProgress(step, message);
        // Awaiting an empty callback at Background priority lets higher-priority dispatcher work,
        // including layout and rendering, run first. That way the new progress text can appear
        // before the next long step starts.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
    }

    private void CompleteStartupProgress()
    {
        // The bar is filled to the last step before FormLoadingCompleted fires, so listeners see a
        // finished bar when they handle completion.
        ReportStartupProgress(RaftCalibrationStartupSteps, "Ready.");
        FormLoadingCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void EndFormLoad()
    {
        // Resets every progress field, so a later operation that shows progress starts from zero
        // with an empty line.
        ShowLoadingSplash = false;
        OperationProgressVisible = false;
        OperationProgressValue = 0;
        OperationProgressLine = "";
    }

    private void EnsureScanMetadataLoaded()
    {
        // The flag is set before the load is attempted, so the layout is read at most once. This
        // holds even when there is no folder path or TryLoad yields nothing, in which case
        // _scanLayout keeps its earlier value.
        if (_scanMetadataLoaded)
        {
            return;
        }

        _scanMetadataLoaded = true;
        string? folderPath = Folder?.FullPath;
        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            _scanLayout = ScanLayout.TryLoad(folderPath);
        }
    }

    private void InitializeMetadataWellFilters(IEnumerable<string> wellLabels)
    {
        // _allWells holds the full, display-sorted well list. Wells is the filtered view shown to
        // the user, and it is reset here to the full list.
        _allWells.Clear();
        foreach (string well in SortWellLabelsForDisplay(wellLabels))
        {
            _allWells.Add(well);
        }

        EnsureScanMetadataLoaded();
        MetadataConditions.Clear();
        foreach (MetadataWellFilterOption option in BuildMetadataWellFilters(_scanLayout, _allWells))
        {
            MetadataConditions.Add(option);
        }

        // BuildMetadataWellFilters always puts its "All" option first, so this picks "All"
        // whenever filters exist. Writing the field directly skips the SelectedMetadataCondition
        // setter, and the notifications are raised by hand.
        _selectedMetadataCondition = MetadataConditions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedMetadataCondition));
        OnPropertyChanged(nameof(HasMetadataConditions));

        Wells.Clear();
        foreach (string well in _allWells)
        {
            Wells.Add(well);
        }
    }

    private void ApplyMetadataWellFilter()
    {
        MetadataWellFilterOption? selectedOption = SelectedMetadataCondition;
        if (selectedOption is null)
        {
            return;
        }

        // Picks the well to show under the new filter: the current well if the filter contains it
        // (compared case-insensitively), otherwise the filter's first well, otherwise null. For
        // example, with B03 selected, a filter of [A01, B03] keeps B03, while [A01, C02] moves to
        // A01.
        string previousWell = SelectedWell;
        string? nextWell = null;
        foreach (string well in selectedOption.MatchingWells)
        {
            nextWell ??= well;
            if (string.Equals(well, previousWell, StringComparison.OrdinalIgnoreCase))
            {
                nextWell = previousWell;
            }
        }

        Wells.Clear();
        foreach (string well in selectedOption.MatchingWells)
        {
            Wells.Add(well);
        }

        // When the choice is unchanged, the setter is not called, but a notification is still
        // raised so bindings re-read the selection against the rebuilt Wells list.
        if (!string.Equals(SelectedWell, nextWell, StringComparison.OrdinalIgnoreCase))
        {
            SelectedWell = nextWell;
        }
        else
        {
            OnPropertyChanged(nameof(SelectedWell));
        }
        // Example: with 96 wells loaded and a filter matching 12 of them, the status reads
        // "<name>: showing 12 of 96 wells."
        Status = selectedOption.IsAll
            ? $"Showing all {_allWells.Count} wells."
            : $"{selectedOption.DisplayName}: showing {Wells.Count} of {_allWells.Count} wells.";
    }

    public static IReadOnlyList<MetadataWellFilterOption> BuildMetadataWellFilters(ScanLayout? layout, IEnumerable<string> wellLabels)
    {
        // The first option is always "All", holding every sorted well. With no layout or no wells,
        // that single option is the whole result.
        IReadOnlyList<string> wells = SortWellLabelsForDisplay(wellLabels ?? []);
        List<MetadataWellFilterOption> options =
        [
            new MetadataWellFilterOption("All", "", "", wells, true)
        ];

        if (layout is null || wells.Count == 0)
        {
            return options;
        }

        // Each well's column values are resolved once up front, then grouped column by column.
        // Blank column names are dropped before grouping.
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> resolved = layout.ResolveValuesForWells(wells);
        List<string> columns = [];
        foreach (string column in layout.Columns ?? [])
        {
            if (!string.IsNullOrWhiteSpace(column))
            {
                columns.Add(column);
            }
        }

        // Option names include the column only when there are two or more usable columns. For
        // example, with columns Drug and Dose a value shows as "Drug = X", but with Drug alone it
        // shows as just "X".
        bool qualifyDisplayNames = columns.Count > 1;
        foreach (string column in columns)
        {
            // Values are grouped case-insensitively. "X" and "x" therefore form one option, shown
            // with the casing of the first well that had it. Within an option, wells keep the
            // display-sorted order.
            Dictionary<string, List<string>> byValue = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> displayValues = new(StringComparer.OrdinalIgnoreCase);

            foreach (string well in wells)
            {
                // Wells with no resolved values, no entry for this column, or a value that is
                // blank after trimming are left out of every option for the column, though they
                // stay in "All".
                if (!resolved.TryGetValue(well, out IReadOnlyDictionary<string, string>? wellValues) ||
                    !wellValues.TryGetValue(column, out string? rawValue))
                {
                    continue;
                }

                string value = (rawValue ?? "").Trim();
                if (value.Length == 0)
                {
                    continue;
                }

                if (!byValue.TryGetValue(value, out List<string>? matchingWells))
                {
                    matchingWells = [];
                    byValue[value] = matchingWells;
                    displayValues[value] = value;
                }

                matchingWells.Add(well);
            }

            List<string> values = new(byValue.Keys);
            // Options for each column are sorted case-insensitively by value. Columns themselves
            // appear in the layout's order.
            values.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string value in values)
            {
                string displayName = displayValues[value];
                string name = qualifyDisplayNames ? $"{column} = {displayName}" : displayName;
                options.Add(new MetadataWellFilterOption(name, column, displayName, byValue[value], false));
            }
        }

        return options;
    }

    private async Task LoadFolderForStartupAsync(INCELL_Folder folder)
    {
        // Startup also clears the renderer cache and the tile bitmap pool, which the non-startup
        // LoadFolder leaves untouched. Otherwise the two methods run the same steps, with progress
        // reports added here.
        Wells.Clear();
        _allWells.Clear();
        MetadataConditions.Clear();
        Wavelengths.Clear();
        Tiles.Clear();
        _renderer.ClearCache();
        Array.Clear(_tileBitmapSourcePool);
        _imageCheckUndoStack.Clear();
        InvalidateAnnotationCountCache(warm: false);
        // With no XDCE wells, loading stops after the clear. The view is left empty with only a
        // status message, and the filters, wavelengths and annotation probe are skipped.
        if (folder?.XDCE?.Wells is null || folder.XDCE.Wells.Count == 0)
        {
            Status = "No XDCE wells were loaded for this plate.";
            return;
        }

        await ReportStartupProgressAsync(6, "Loading image metadata...");
        InitializeMetadataWellFilters(folder.XDCE.Wells.Keys);
        InitializeWavelengthParamsFromFolder(folder);
        BuildWavelengthRows();
        await ReportStartupProgressAsync(7, "Rendering startup images...");
        // Wells holds every well at this point because the filter was just reset to the full list,
        // and it cannot be empty because the plate has wells.
        SelectedWell = Wells.FirstOrDefault();
        Status = $"Loaded {_allWells.Count} wells for {PlateId}.";
        AppendVendorPlateNotes(folder);
        // These commands are re-queried now because their availability may depend on the plate
        // that was just loaded.
        ExportStitchedCommand.RaiseCanExecuteChanged();
        ExportRaftsCommand.RaiseCanExecuteChanged();
        ExportImageCommand.RaiseCanExecuteChanged();
        ExportHistogramsCommand.RaiseCanExecuteChanged();
        AutoRaftAnnotationsCommand.RaiseCanExecuteChanged();
        // Wavelength settings load silently. SEG settings are then auto-loaded unless the user
        // already edited them in this window, and annotation choices are refreshed before the
        // import probe starts.
        LoadWavelengthsFromBestSource(silent: true);
        TryAutoLoadLatestSegSettingsFromFolder(folder);
        RefreshAnnotationChoicesFromLoadedAnnotations();
        StartImportAnnotationsProbe(folder);
    }

    private void StartImportAnnotationsProbe(INCELL_Folder folder)
    {
        // The flag is cleared and the import command re-queried straight away, so a previous
        // plate's result never carries over while the new probe runs.
        _hasClassifiedSegRun = false;
        ImportSegAnnotationsCommand.RaiseCanExecuteChanged();
        if (folder is null)
        {
            return;
        }

        // The check runs on a thread-pool thread and is not awaited. Any exception from it is
        // treated as no classified SEG run.
        _ = Task.Run(() =>
        {
            bool found;
            try
            {
                found = _segObjectsAnnotations.HasClassifiedSegObjects(folder);
            }
            catch
            {
                found = false;
            }

            // The result is posted back to the UI thread before any state is touched. It is
            // dropped if Folder now refers to a different object, so a slow probe for an earlier
            // plate cannot change the import command for a later one.
            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(Folder, folder))
                {
                    return;
                }

                _hasClassifiedSegRun = found;
                ImportSegAnnotationsCommand.RaiseCanExecuteChanged();
            });
        });
    }

    private void AppendVendorPlateNotes(INCELL_Folder? folder)
    {
        // A missing folder, XDCE or notes list adds nothing to the output. Each note becomes one
        // output line.
        foreach (string note in folder?.XDCE?.VendorPlateNotes ?? [])
        {
            AppendOutput($"Plate metadata: {note}");
        }
    }

    private void LoadFolder(INCELL_Folder folder)
    {
        // Unlike the startup path, this keeps the renderer cache and tile bitmap pool and reports
        // no progress, but it loads the folder in the same order.
        Wells.Clear();
        _allWells.Clear();
        MetadataConditions.Clear();
        Wavelengths.Clear();
        Tiles.Clear();
        _imageCheckUndoStack.Clear();
        InvalidateAnnotationCountCache(warm: false);
        if (folder?.XDCE?.Wells is null || folder.XDCE.Wells.Count == 0)
        {
            Status = "No XDCE wells were loaded for this plate.";
            return;
        }

        InitializeMetadataWellFilters(folder.XDCE.Wells.Keys);
        InitializeWavelengthParamsFromFolder(folder);
        BuildWavelengthRows();
        SelectedWell = Wells.FirstOrDefault();
        Status = $"Loaded {_allWells.Count} wells for {PlateId}.";
        AppendVendorPlateNotes(folder);
        ExportStitchedCommand.RaiseCanExecuteChanged();
        ExportRaftsCommand.RaiseCanExecuteChanged();
        ExportImageCommand.RaiseCanExecuteChanged();
        ExportHistogramsCommand.RaiseCanExecuteChanged();
        AutoRaftAnnotationsCommand.RaiseCanExecuteChanged();
        LoadWavelengthsFromBestSource(silent: true);
        TryAutoLoadLatestSegSettingsFromFolder(folder);
        RefreshAnnotationChoicesFromLoadedAnnotations();
        StartImportAnnotationsProbe(folder);
    }

    private void TryAutoLoadLatestSegSettingsFromFolder(INCELL_Folder? folder)
    {
        // Once the user has touched SEG settings in this window, auto-loading stops, so a folder
        // load never overwrites their edits.
        if (folder is null || _segSettingsTouchedInThisWindow)
        {
            return;
        }

        string? latestMetaPath = FindLatestSegMetadataPath(folder);
        if (string.IsNullOrWhiteSpace(latestMetaPath))
        {
            return;
        }

        try
        {
            // markSessionTouched is false so that auto-loading does not count as a user edit, and
            // later folder loads can still auto-load.
            ApplySegRunSettings(latestMetaPath, markSessionTouched: false, refreshTiles: true);
            Status = $"Loaded latest SEG settings from {latestMetaPath}";
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            Status = $"Latest SEG settings were found but could not be loaded: {ex.Message}";
            AppendOutput(Status);
        }
    }

    internal static string? FindLatestSegMetadataPath(INCELL_Folder? folder)
    {
        if (folder is null || string.IsNullOrWhiteSpace(folder.FullPath))
        {
            return null;
        }

        // Each candidate keeps two timestamps plus the run number, so the newest settings can be
        // ranked even when the index carries no time.
        List<(string Path, DateTime SegAnIndexTime, DateTime FolderTime, int RunNumber)> candidates = [];

        try
        {
            folder.RefreshSegAnalysisFolders();
            foreach (SEG_Analysis_Folder item in folder.SegAnalysisFolders ?? [])
            {
                Add(item.MetaDataFile, item.LastModified, item.RunNumber);
            }
        }
        catch
        {
            // The direct disk scan below is a conservative fallback for stale or unreadable indexes.
        }

        // Disk scan: each Seg/Seg_* directory under the plate folder is tried only when the index
        // produced no usable candidate, including when reading the index threw. A missing Seg
        // directory just leaves the list empty.
        if (candidates.Count == 0)
        {
            string root = Path.Combine(folder.FullPath, "Seg");
            try
            {
                foreach (string segFolder in Directory.EnumerateDirectories(root, "Seg_*", SearchOption.TopDirectoryOnly))
                {
                    DateTime folderTime;
                    try
                    {
                        folderTime = Directory.GetLastWriteTimeUtc(segFolder);
                    }
                    catch
                    {
                        folderTime = DateTime.MinValue;
                    }

                    // Scanned folders pass their own write time converted to local time as the
                    // index time, together with run number 0, so they all go through the timed
                    // branch of Add.
                    Add(Path.Combine(segFolder, "Seg_Metadata.json"), folderTime.ToLocalTime(), 0);
                }
            }
            catch
            {
            }
        }

        // Ranking: sort by the index time, or by the folder time when the index time is
        // DateTime.MinValue. Ties go to the later folder time, then the higher run number. For
        // example, two runs indexed at the same minute are split by folder write time, and if that
        // also ties, run 7 beats run 3. With no candidates, the result is null.
        return candidates
            .OrderByDescending(c => c.SegAnIndexTime > DateTime.MinValue ? c.SegAnIndexTime : c.FolderTime)
            .ThenByDescending(c => c.FolderTime)
            .ThenByDescending(c => c.RunNumber)
            .Select(c => c.Path)
            .FirstOrDefault();

        // Skips paths that are blank or whose file does not exist. When a time is supplied, it
        // becomes the index time and the folder time is read from the file's directory, falling
        // back to the index time. Without a time, both come from the parent directory, or from the
        // file itself when there is no parent, and default to MinValue if that read throws.
        void Add(string? path, DateTime? timeLocal, int runNumber)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            DateTime segAnIndexTime;
            DateTime folderTime;
            if (timeLocal.HasValue)
            {
                segAnIndexTime = timeLocal.Value;
                try
                {
                    folderTime = Directory.GetLastWriteTime(Path.GetDirectoryName(path) ?? "");
                }
                catch
                {
                    folderTime = segAnIndexTime;
                }
            }
            else
            {
                try
                {
                    string? parent = Path.GetDirectoryName(path);
                    folderTime = string.IsNullOrWhiteSpace(parent) ? File.GetLastWriteTime(path) : Directory.GetLastWriteTime(parent);
                }
                catch
                {
                    folderTime = DateTime.MinValue;
                }

                segAnIndexTime = folderTime;
            }

            candidates.Add((path, segAnIndexTime, folderTime, runNumber));
        }
    }
}
