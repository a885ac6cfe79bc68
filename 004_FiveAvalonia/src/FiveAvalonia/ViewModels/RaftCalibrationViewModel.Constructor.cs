/*
 * Sets up the raft calibration view model and runs its stitched export. The constructor creates
 * the services, the bound collections, two UI-thread timers and every command, then seeds the
 * annotation choices, the clipping inputs and the window layout. ExportStitchedAsync checks that
 * the plate has images and picks a default output root. It takes settings from a field-editor
 * dialog whose callbacks refresh a preview window. It filters the plate's images by those
 * settings, stores the chosen folder in the shared session, and runs the montage writer on a
 * worker thread between BeginExport and EndExport, reporting progress and status on the UI thread.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DORNEVIA;
using DORNEVIA.Seg;
using FIVE.ImageCheck;
using FIVE.RaftCal.Services;
using FIVE.VelveRia;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Builds the services, collections and commands; the folder itself is read by LoadFormAsync
    /// when the window first loads.
    /// </summary>
    public RaftCalibrationViewModel(
        INCELL_Folder? folder,
        BackendServices backend,
        IDialogService? dialogs,
        bool applyOnlyMode,
        Func<INCELL_Folder, CancellationToken, Task>? onSegmentationFinishedAsync)
    {
        Folder = folder;
        _backend = backend ?? new BackendServices();
        // The ! does not replace a null argument, so _dialogs can hold null; ExportStitchedAsync
        // checks for that and uses the initial settings without asking.
        _dialogs = dialogs!;
        _refreshAnalysesAfterSegmentation = onSegmentationFinishedAsync!;

        _navigator = new RaftCalNavigator();
        _tileLayout = new TileLayoutService();
        _drawing = new RaftDrawingService();
        _calibration = new RaftCalibrationService();
        _display = new RaftDisplayService();
        _renderer = new ImageRenderer();
        _segmentation = new SegmentationDIService();
        _onnx = new OnnxService();
        // The clipping service gets the same OnnxService instance created on the line above, so
        // _onnx must be assigned first.
        _clipping = new ClippingConfigurationService(_onnx);
        _imageQueue = new ImageQueue();
        // Sized to match _tileBitmapSourcePool so both arrays have the same number of slots; each
        // slot starts null.
        _tileBitmapPool = new WriteableBitmap[_tileBitmapSourcePool.Length];
        _stitched = new StitchedExportService();
        _histogram = new HistogramExportService();
        _raftExport = new RaftExportService();
        _imageExport = new ImageExportService();
        _annotationCheck = new AnnotationCheckService();
        _segObjectsAnnotations = new SegObjectsAnnotationService();
        _checkout = new FolderCheckoutService();
        _preloader = new BackgroundImageLoaderService();
        _hybridCacheWarmer = new BackgroundHybridCacheWarmService();
        _spots = new SpotOverlayService();
        _cropSettings = new CropImageSettings();
        // Nothing saved yet: Reset Time Regions goes back to blank size limits.
        _savedTimeRegionSizeLimits = new();

        Wells = new ObservableCollection<string>();
        MetadataConditions = new ObservableCollection<MetadataWellFilterOption>();
        Wavelengths = new ObservableCollection<WavelengthRow>();
        Tiles = new ObservableCollection<RaftTilePreview>();
        // Subscribed while Tiles is still empty, so the handler sees every change made later to
        // this collection instance.
        Tiles.CollectionChanged += Tiles_CollectionChangedForTimeRegions;
        AnnotationChoices = new ObservableCollection<string>();
        AnnotationScopeChoices = new ObservableCollection<ImageCheckScope>();
        // Taken from the enum itself, so every ImageCheckShape value is offered without a separate
        // list to keep in step.
        AnnotationShapeChoices = Enum.GetValues<ImageCheckShape>();
        // The order of this array is the order the time-region shape choices appear in.
        TimeRegionShapeChoices = new[] { TimeRegionTriangle, TimeRegionRectangle, TimeRegionNGon, TimeRegionCircle, TimeRegionEllipse, TimeRegionLine };

        // Zoom starts at scale 1, and the slide show interval starts at 1000 ms.
        _zoomScale = 1;
        _slideShowIntervalMs = 1000;
        // Both timers are created stopped, and their Tick handlers run on the UI thread, so they
        // may update bound properties directly.
        _zoomHoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ZoomHoverTimerIntervalMilliseconds) };
        _zoomHoverTimer.Tick += ZoomHoverTimer_Tick;
        _segmentationPreviewDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SegmentationPreviewDebounceMilliseconds) };
        _segmentationPreviewDebounceTimer.Tick += SegmentationPreviewDebounceTimer_Tick;

        UpdateCommand = new RelayCommand(UpdateTiles);
        PreviousFovCommand = new RelayCommand(MoveFovPrevious);
        NextFovCommand = new RelayCommand(MoveFovNext);
        PreviousTimePointCommand = new RelayCommand(MoveTimePointPrevious);
        NextTimePointCommand = new RelayCommand(MoveTimePointNext);
        // The four well-step commands share the HasWells check and differ only in the axis and in
        // the step of -1 or +1.
        PreviousWellRowCommand = new RelayCommand(() => MoveWellRow(-1), HasWells);
        NextWellRowCommand = new RelayCommand(() => MoveWellRow(1), HasWells);
        PreviousWellColumnCommand = new RelayCommand(() => MoveWellColumn(-1), HasWells);
        NextWellColumnCommand = new RelayCommand(() => MoveWellColumn(1), HasWells);
        MoveUpCommand = new RelayCommand(MoveRowUp);
        MoveDownCommand = new RelayCommand(MoveRowDown);
        MoveLeftCommand = new RelayCommand(MoveColumnLeft);
        MoveRightCommand = new RelayCommand(MoveColumnRight);
        MoveUp5Command = new RelayCommand(PageRowUp);
        MoveDown5Command = new RelayCommand(PageRowDown);
        MoveLeft5Command = new RelayCommand(PageColumnLeft);
        MoveRight5Command = new RelayCommand(PageColumnRight);
        JumpUlCommand = new RelayCommand(JumpToFirstRowFirstColumn);
        JumpUrCommand = new RelayCommand(JumpToFirstRowLastColumn);
        JumpBlCommand = new RelayCommand(JumpToLastRowFirstColumn);
        JumpBrCommand = new RelayCommand(JumpToLastRowLastColumn);
        SnakeCommand = new RelayCommand(MoveSquareSnakePattern);
        CollapseSquareModeCommand = new RelayCommand(ExitSquareMode);
        PreviewSegmentationCommand = new RelayCommand(PreviewCurrentSegmentation);
        PreviewSegmentationOnlyCommand = new RelayCommand(PreviewSegmentationForeground);
        UpdateSegmentationCommand = new RelayCommand(CommitSegmentationParams);
        PreviewDiCommand = new RelayCommand(PreviewDegenerationIndex);
        UpdateDiCommand = new RelayCommand(CommitDegenerationIndexParams);
        PreviewClippingCommand = new RelayCommand(PreviewClipping);
        // Clipping reuses the shared wavelength commit and passes "Clipping" as its argument.
        UpdateClippingCommand = new RelayCommand(() => CommitWavelengthParams("Clipping"));
        ApplyClippingCommand = new RelayCommand(() => ApplyClippingConfig());
        ToggleSlideShowCommand = new RelayCommand(ToggleSlideShow);
        ZoomInCommand = new RelayCommand(ZoomIn, CanZoomIn);
        ZoomOutCommand = new RelayCommand(ZoomOut, CanZoomOut);
        ResetZoomCommand = new RelayCommand(ResetZoom, CanResetZoom);
        CycleLockedPreviewCommand = new RelayCommand(CycleLockedPreview);
        RunClassificationCommand = new AsyncRelayCommand(RunClassificationAsync);
        SaveCalibrationCommand = new RelayCommand(SaveCalibration);
        SeeCalibrationCommand = new RelayCommand(ToggleSeeCalibrationMode, CanViewCalibration);
        ResetCalibrationCommand = new RelayCommand(ResetCalibration);
        SaveImageCheckCommand = new RelayCommand(SaveImageCheck);
        EditSchemaCommand = new AsyncRelayCommand(EditClassSchemaAsync);
        EditSpotColorsCommand = new AsyncRelayCommand(EditSpotColorsAsync);
        ResetImageCheckCommand = new AsyncRelayCommand(ResetImageCheckAsync);
        UndoImageCheckCommand = new RelayCommand(UndoImageCheck);
        AddCustomAnnotationCommand = new AsyncRelayCommand(AddCustomAnnotationAsync);
        OpenSegSettingsCommand = new AsyncRelayCommand(SegmentObjectsSettingsAsync);
        OpenDiSettingsCommand = new AsyncRelayCommand(DegenerationIndexSettingsAsync);
        OpenSegmentationDiSettingsCommand = new AsyncRelayCommand(OpenSegmentationDiSettingsAsync);
        RunSegmentationDiCommand = new AsyncRelayCommand(RunSegmentationDiAsync, CanAcquireSegmentationAndDegenerationIndex);
        CancelSegmentationDiCommand = new RelayCommand(CancelSegmentationDi, CanStopSegmentationDiRun);
        ImportSegAnnotationsCommand = new AsyncRelayCommand(ImportSegAnnotationsAsync, CanShowAnnotations);
        AutoRaftAnnotationsCommand = new AsyncRelayCommand(AutoRaftAnnotationsAsync, CanShowAnnotations);
        ExportCurrentViewCommand = new AsyncRelayCommand(ExportCurrentViewCompositeAsync, CanCompositeExport);
        ExportStitchedCommand = new AsyncRelayCommand(ExportStitchedAsync, CanExportImages);
        ExportRaftsCommand = new AsyncRelayCommand(ExportRaftsAsync, CanExportCalibratedRafts);
        ExportImageCommand = new AsyncRelayCommand(ExportImagesAsync, CanExportImages);
        ExportHistogramsCommand = new AsyncRelayCommand(ExportHistogramsAsync, CanExportWells);
        GetAnnotationsCommand = new RelayCommand(GetAnnotations);
        CheckAnnotationsCommand = new AsyncRelayCommand(CheckAnnotationsAsync, CanExportAnnotations);
        SaveAnnotationsCommand = new AsyncRelayCommand(SaveAnnotationsAsync, CanExportAnnotations);
        CancelExportCommand = new RelayCommand(CancelExport, CanCancelExport);
        SaveWavelengthsCommand = new RelayCommand(SaveWavelengths);
        LoadWavelengthsCommand = new AsyncRelayCommand(LoadWavelengthsInteractiveAsync);
        UndoWavelengthInfoCommand = new RelayCommand(UndoWavelengthInfo, CanUndoWavelengthInfo);
        UndoContextCommand = new RelayCommand(UndoMostRecentContext, CanUndoMostRecentContext);
        CalculateAlgorithmicBrightnessCommand = new AsyncRelayCommand(CalculateAlgorithmicBrightnessAsync);
        ToggleBrightnessFormatCommand = new RelayCommand(ToggleBrightnessFormat);
        ToggleColorFormatCommand = new RelayCommand(ToggleColorFormat);
        RedistributeColorsCommand = new RelayCommand(ApplyNextColorPreset);
        ToggleThresholdFormatCommand = new RelayCommand(ToggleThresholdFormat);
        ToggleBackgroundSubtractionFormatCommand = new RelayCommand(ToggleBackgroundSubtractionFormat);
        // Sizes 300 and 512 call SetTileImageSize directly; 700 has its own method.
        TileSize300Command = new RelayCommand(() => SetTileImageSize(300d));
        TileSize512Command = new RelayCommand(() => SetTileImageSize(512d));
        TileSize700Command = new RelayCommand(SetTileImageSize700);

        // Runs after the collections above exist, because it fills the annotation choice lists.
        RebuildAnnotationChoices();
        RefreshAnnotationScopeChoices();
        // Clipping inputs start from the default config; building a session reads them.
        ApplyLoadedClippingConfigToUi(null);
        // The window binds its size, rails and tiles to these; it opens in the windowed layout.
        ApplyWindowedViewPreset();
    }

    /// <summary>
    /// Asks for the stitched-export settings (the estimate and preview follow each edit), then
    /// writes one montage per matching set of images.
    /// </summary>
    private async Task ExportStitchedAsync()
    {
        // Declared outside the try so the finally block can see it; it stays null on the early
        // returns, so EndExport runs only after BeginExport has.
        CancellationTokenSource? exportCts = null;
        // The using disposes the preview window on every exit path, including the early returns,
        // cancellation and failure.
        using var previewWindow = new StitchedPreviewWindow();
        try
        {
            // The null-conditional chain treats a missing folder, missing XDCE data or a missing
            // image list the same as an empty plate.
            if (Folder?.XDCE?.Images is null || Folder.XDCE.Images.Count == 0)
            {
                Status = "Stitched export needs a loaded plate with images.";
                AppendOutput(Status);
                return;
            }

            // Falls back to the system temp folder when there is no session or its destination
            // folder is blank.
            string destinationRoot = string.IsNullOrWhiteSpace(_backend.Session?.DestinationFolder)
                ? Path.GetTempPath()
                : _backend.Session.DestinationFolder!;
            // Time-series plates default to the currently shown TimePoint; other plates pass null.
            int? defaultTimeSeriesOrder = HasTimeSeries ? TimePoint : (int?)null;
            var initialSettings = new StitchedExportSettings { OutputFolder = destinationRoot, TimeSeriesOrder = defaultTimeSeriesOrder }.Normalize();
            // Without a dialog service, the initial settings are used as they are and the user is
            // not asked.
            IReadOnlyDictionary<string, string>? values = _dialogs is null
                ? initialSettings.ToFieldValues()
                : await _dialogs.ShowFieldEditorAsync(
                    "Stitched Export",
                    initialSettings.ToFieldList(),
                    onPreview: current =>
                    {
                        // The dialog can report null current values; those produce no preview.
                        if (current is not null)
                            ShowStitchedPreview(current, destinationRoot, defaultTimeSeriesOrder, previewWindow);
                    },
                    choices: new Dictionary<string, IReadOnlyList<string>> { ["Image Format"] = StitchedExportSettings.FormatChoices },
                    onChanged: (current, setField) => UpdateStitchedEstimate(current, setField, destinationRoot, defaultTimeSeriesOrder, previewWindow));
            // Null means the dialog was dismissed; it returns without changing Status.
            if (values is null)
                return;

            // Re-validates the final values with the same routine the dialog's estimate used; only
            // the parsed settings and the error text are kept.
            if (!TryBuildStitchedEstimates(values, destinationRoot, defaultTimeSeriesOrder, out var settings, out _, out var error))
            {
                Status = "Stitched export: " + error;
                AppendOutput(Status);
                return;
            }

            var images = Folder.XDCE.Images;
            // Each Resolve call receives that axis's value from every image on the plate and
            // returns the subset the settings select.
            var wavelengths = settings.ResolveWavelengths(images.Select(i => i.wavelength));
            var fovs = settings.ResolveFovs(images.Select(i => i.FOV));
            var wells = settings.ResolveWells(images.Select(i => i.WellLabel));
            var rows = settings.ResolveRows(images.Select(i => i.RowNumber));
            var columns = settings.ResolveColumns(images.Select(i => i.ColNumber));
            // A blank output folder in the dialog falls back to the default root.
            string outputRoot = string.IsNullOrWhiteSpace(settings.OutputFolder) ? destinationRoot : settings.OutputFolder;
            // The with expression makes a new session copy with only DestinationFolder replaced,
            // so the next export starts from this folder.
            _backend.Session = (_backend.Session ?? new FormMainSessionState()) with { DestinationFolder = outputRoot };

            exportCts = BeginExport("Stitched export started.");
            var token = exportCts.Token;
            // Progress<T> is created on the UI thread, so its callback is posted back there.
            // Reports that arrive after the export has ended are dropped. Percent 42.5 with 17 of
            // 40 processed shows " 42.5%  [17/40] " followed by the status, because the percent is
            // padded to five characters.
            var progress = new Progress<StitchedExportProgress>(p =>
            {
                if (IsExportRunning)
                    SetOperationProgress(p.Percent, $"{p.Percent,5:0.0}%  [{p.Processed}/{p.Total}] {p.Status}");
            });
            // The work runs on the thread pool, and ConfigureAwait(true) resumes on the UI thread
            // so the Status updates below stay there.
            var written = await Task.Run(() => _stitched.ExportPlateStitches(
                Folder, wavelengths, fovs, wells, settings.TimeSeriesOrder, outputRoot, settings.TileSize, settings.ImageExtension,
                progress, token, settings.DrawRectangles, rows, columns, settings.MaxImagesPerMontage, settings.BuildEncodeParams()), token).ConfigureAwait(true);
            // If the exporter returns normally after cancellation was requested, this turns the
            // run into a cancellation instead of reporting a count.
            token.ThrowIfCancellationRequested();

            ClearOperationProgress();
            // The count is the number of entries ExportPlateStitches returned.
            Status = $"Stitched export wrote {written.Count} montage(s) to {outputRoot}.";
            AppendOutput(Status);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so it is reported as cancelled
            // rather than as a failure.
            ClearOperationProgress();
            Status = "Stitched export cancelled.";
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            // Every other error, including failures inside the dialog and preview setup, ends up
            // here with its message in Status.
            ClearOperationProgress();
            Status = $"Stitched export failed: {ex.Message}";
            AppendOutput(Status);
        }
        finally
        {
            if (exportCts is not null)
                EndExport(exportCts);
        }
    }
}
