/*
 * The main window's view model for a scan library, its settings and a model-conversion panel. The
 * constructor builds the navigation entries and the plate, Incarta and segmentation collections,
 * loads saved settings and then creates every command. Each command's can-execute predicate reads
 * SelectedFolderPath, the selected plates, IsBusy or IsModelConversionRunning, and property
 * setters raise CanExecuteChanged when the state those predicates read changes. Startup progress
 * is reported in numbered steps, first from the constructor and then from LoadFormAsync, which the
 * window should call once it has loaded. Child windows and clipboard copies are requested through
 * events, so nothing happens unless the view has attached a handler.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using DORNEVIA;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FiveAvalonia.ViewModels.MetadataEditor;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Total number of startup steps. The cancel and failure paths in LoadFormAsync report this
    /// value directly, so progress finishes even when steps 7 to 9 are skipped.
    /// </summary>
    private const int FormMainStartupSteps = 10;

    /// <summary>
    /// Required; the constructor throws ArgumentNullException when it is null.
    /// </summary>
    private readonly BackendServices _backend;
    /// <summary>
    /// Optional and may stay null when the view model is built without a dialog service.
    /// </summary>
    private readonly IDialogService? _dialogs;
    private readonly AnnotationCheckService _annotationCheck = new();
    private readonly SegObjectsAnnotationService _segObjectsAnnotations = new();
    private readonly ApresLaunchService _apresLaunch = new();
    private readonly ImageFolderCalibrationPromptService _imageFolderCalibration = new();
    private readonly ImageFolderMetadataPromptService _imageFolderMetadata = new();
    private string _searchText = "";
    private NavigationItem _selectedNavItem = null!;
    private string _statusMessage = "Ready.";
    private bool _onlyAnalyses;
    private bool _raftsOnly;
    private bool _onlyToday;
    private string _updateStatusText = "";
    private double _updateProgressValue;
    private bool _isUpdateProgressIndeterminate;
    private string _selectedFolderPath = "";
    /// <summary>
    /// The default and output folders both start at the platform default folder. Later writes to
    /// DefaultFolderPath go through ResolveDefaultFolder first.
    /// </summary>
    private string _defaultFolderPath = Store_Validation_Parameters.GetPlatformDefaultFolder();
    private string _outputFolderPath = Store_Validation_Parameters.GetPlatformDefaultFolder();
    private string _logDirectoryPath = UsageLogService.DefaultLogDirectory;
    private string _pythonRuntimePath = "";
    private string _apresExecutablePath = "";
    private string _remoteExperimentRootPath = "";
    private string _experimentCatalogStorePath = "";
    private string _experimentCatalogGoogleCredentialPath = "";
    private string _experimentCatalogGoogleSpreadsheetId = "";
    private string _experimentCatalogGoogleSheetName = Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSheetName();
    private string _experimentCatalogGoogleSheetGid = "";
    /// <summary>
    /// Holds the persisted recent-folder list. RemoveRecentSourceFolder edits this instance and
    /// saves it.
    /// </summary>
    private Store_Validation_Parameters _settings = new Store_Validation_Parameters();
    private string _operationOutputTitle = "Activity log";
    private string _operationOutputText = "";
    private string _operationProgressLine = "";
    private bool _isBusy;
    private bool _isProgressIndeterminate;
    private double _progressValue;
    private bool _showLoadingSplash;
    private string _loadingSplashTitle = DefaultLoadingSplashTitle;
    /// <summary>
    /// Guard for LoadFormAsync. It is set before the first await, so a second call made while the
    /// first is still running also returns at once.
    /// </summary>
    private bool _formLoadCompleted;
    private string? _selectedRecentSourceFolder;
    /// <summary>
    /// True only while a recent-folder pick is being applied. During that time the
    /// SelectedFolderPath setter ignores blank writes. It is reset at ContextIdle dispatcher
    /// priority.
    /// </summary>
    private bool _suppressEmptySourceFolderTextFromRecentSelection;
    private CancellationTokenSource? _modelConversionCts;
    private readonly ModelConversionService _modelConversion = new();
    private bool _modelConversionExpanded;
    private string _modelConversionKind = "Auto";
    private string _modelConversionInputPath = "";
    private string _modelConversionMetadataPath = "";
    private string _modelConversionOutputPath = "";
    private string _modelConversionInputShape = "";
    private string _modelConversionStatus = "Idle.";
    private bool _isModelConversionRunning;
    private string _modelConversionExportPrompt = "";

    /// <summary>
    /// Choices for ModelConversionKind. "Auto" is also the value that setter falls back to when
    /// given a blank string.
    /// </summary>
    public IReadOnlyList<string> ModelConversionKinds { get; } =
    [
        "Auto",
        "Keras/H5",
        "ResNet18 classifier",
        "Generic full module"
    ];
    private bool _experimentCatalogGoogleSheetsEnabled;
    private PlateRow? _selectedPlate;
    private CancellationTokenSource? _activeWorkCts;
    private CancellationTokenSource? _segContentStatusCts;

    private int _segContentStatusGeneration;
    private bool _updatingPlateSelection;
    /// <summary>
    /// Every plate row known to the view model, kept apart from the Plates collection;
    /// RefreshPlateMetadataStates walks this list.
    /// </summary>
    private readonly List<PlateRow> _plateSelectionOrder = new();
    private readonly List<PlateRow> _allPlates = new();
    private PlateSortColumn? _plateSortColumn;
    private bool _plateSortDescending;
    private PlateMapCopyPayload? _plateMapClipboard;
    private const string DefaultLoadingSplashTitle = "Loading...";
    private bool _lastConversionWasAccessDenied;

    /// <summary>
    /// Builds its own BackendServices from a null argument and passes no dialog service.
    /// </summary>
    public MainWindowViewModel()
        : this(new BackendServices(null))
    {
    }

    /// <summary>
    /// Steps run in a fixed order: navigation, then collections, then saved settings, then
    /// commands, then the usage log. Startup steps 2 to 6 are reported here.
    /// </summary>
    public MainWindowViewModel(BackendServices backend, IDialogService? dialogs = null)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _dialogs = dialogs;

        ReportStartupProgress(2, "Building main window...");

        ReportStartupProgress(3, "Preparing startup collections...");
        NavigationItems = new ObservableCollection<NavigationItem>
        {
            new("Library",  "L", "Browse scans and analyses"),
            new("Settings", "S", "Application preferences")
        };
        // Goes through the SelectedNavItem setter, so the Library item gets IsSelected and
        // IsLibraryView becomes true from the start.
        SelectedNavItem = NavigationItems[0];

        RecentSourceFolders = new ObservableCollection<string>();
        Plates = new ObservableCollection<PlateRow>();
        IncartaItems = new ObservableCollection<IncartaItem>();
        SegItems = new ObservableCollection<SegItem>();

        ReportStartupProgress(4, "Loading saved settings...");
        LoadSavedSettings();

        ReportStartupProgress(5, "Building menus...");

        PickSourceFolderCommand = new AsyncRelayCommand(PickSourceFolderAsync);
        PickDefaultFolderCommand = new AsyncRelayCommand(PickDefaultFolderAsync);
        PickOutputFolderCommand = new AsyncRelayCommand(PickOutputFolderAsync);
        PickLogDirectoryCommand = new AsyncRelayCommand(PickLogDirectoryAsync);
        PickPythonRuntimeCommand = new AsyncRelayCommand(PickPythonRuntimeAsync);
        PickApresExecutableCommand = new AsyncRelayCommand(PickApresExecutableAsync);
        LoadClassDefinitionJsonCommand = new AsyncRelayCommand(LoadClassDefinitionJsonAsync);
        LoadPlateMapFileCommand = new AsyncRelayCommand(LoadPlateMapFileAsync);
        PickExperimentCatalogRootCommand = new AsyncRelayCommand(PickExperimentCatalogRootAsync);
        PickExperimentCatalogGoogleCredentialCommand = new AsyncRelayCommand(PickExperimentCatalogGoogleCredentialAsync);
        // The folder-dependent commands stay disabled while SelectedFolderPath is blank or
        // whitespace. The SelectedFolderPath setter raises CanExecuteChanged for each of them.
        RefreshLibraryCommand = new AsyncRelayCommand(RefreshLibraryAsync, () => !string.IsNullOrWhiteSpace(SelectedFolderPath));
        LoadDatabaseCommand = new AsyncRelayCommand(LoadDatabaseAsync, () => !string.IsNullOrWhiteSpace(SelectedFolderPath));
        RunCatalogCommand = new RelayCommand(OpenExperimentCatalog);
        ToggleWatcherCommand = new AsyncRelayCommand(ToggleWatcherAsync, () => !string.IsNullOrWhiteSpace(SelectedFolderPath));
        OpenSourceFolderCommand = new RelayCommand(OpenSourceFolder, () => CanOpenDirectory(SelectedFolderPath));
        CopySourceFolderCommand = new AsyncRelayCommand(
            () => CopyTextAsync(SelectedFolderPath, "source folder"),
            () => !string.IsNullOrWhiteSpace(SelectedFolderPath));
        // Both output-folder commands test GetEffectiveOutputFolder. They are re-evaluated when
        // either OutputFolderPath or DefaultFolderPath changes.
        OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder, () => !string.IsNullOrWhiteSpace(GetEffectiveOutputFolder()));
        CopyOutputFolderCommand = new AsyncRelayCommand(
            () => CopyTextAsync(GetEffectiveOutputFolder(), "output folder"),
            () => !string.IsNullOrWhiteSpace(GetEffectiveOutputFolder()));
        CopySelectedPlateFolderPathsCommand = new AsyncRelayCommand(CopySelectedPlateFolderPathsAsync, HasSelectedPlateFolderPaths);
        SortByPlateIdCommand = new RelayCommand(() => TogglePlateSort(PlateSortColumn.PlateId));
        SortByAqpCommand = new RelayCommand(() => TogglePlateSort(PlateSortColumn.Aqp));
        SortByAnalysesCommand = new RelayCommand(() => TogglePlateSort(PlateSortColumn.Analyses));
        SortByLatestEventCommand = new RelayCommand(() => TogglePlateSort(PlateSortColumn.LatestEvent));
        OpenSelectedAnalysisFolderCommand = new RelayCommand(OpenSelectedAnalysisFolder, HasAnySelectedAnalyses);
        CopySelectedAnalysisPathsCommand = new AsyncRelayCommand(CopySelectedAnalysisPathsAsync, HasAnySelectedAnalyses);
        CompileSelectedCommand = new AsyncRelayCommand(CompileSelectedAsync, HasSelectedCompileTargets);
        SendToApresCommand = new AsyncRelayCommand(SendToApresAsync, HasAnySelectedAnalyses);
        // Many of the predicates below read SelectedPlates.Count and IsBusy. A button's enabled
        // state only updates when something raises CanExecuteChanged for its command.
        BatchSegmentationCommand = new AsyncRelayCommand(RunBatchSegmentationAsync, () => SelectedPlates.Count > 0);
        DeleteSelectedCommand = new AsyncRelayCommand(DeleteSelectedAsync, HasAnySelectedAnalyses);
        // Runs with CancellationToken.None and is disabled while IsBusy is true.
        RefreshAnalysesCommand = new AsyncRelayCommand(() => RefreshSelectedAnalysisFoldersAsync(CancellationToken.None), () => SelectedPlates.Count > 0 && !IsBusy);
        // Calibration needs exactly one selected plate; zero or two or more disable it.
        CalibrateCommand = new AsyncRelayCommand(CalibrateSelectedPlateAsync, () => SelectedPlates.Count == 1);
        EditMetadataCommand = new RelayCommand(EditMetadataForSelected, () => SelectedPlates.Count > 0 && !IsBusy);
        CopyPlateMapCommand = new RelayCommand(CopySelectedPlateMap, () => SelectedPlates.Count == 1 && !IsBusy);
        // Stays disabled until a plate map has been copied into _plateMapClipboard, and it also
        // needs at least one selected plate.
        PastePlateMapCommand = new RelayCommand(PastePlateMapToSelected, () => _plateMapClipboard is not null && SelectedPlates.Count > 0 && !IsBusy);
        GetAnnotationsCommand = new RelayCommand(GetAnnotationsForSelected, () => SelectedPlates.Count > 0);
        ImportSegAnnotationsCommand = new AsyncRelayCommand(ImportSegAnnotationsForSelectedAsync, () => SelectedPlates.Count > 0 && !IsBusy);
        CheckAnnotationsCommand = new AsyncRelayCommand(CheckAnnotationsForSelectedAsync, () => SelectedPlates.Count > 0 && !IsBusy);
        SaveAnnotationsCommand = new AsyncRelayCommand(SaveAnnotationsForSelectedAsync, () => SelectedPlates.Count > 0 && !IsBusy);
        ConvertFromIncartaCommand = new AsyncRelayCommand(ConvertFromIncartaAsync, () => !IsBusy);
        ReportIssueCommand = new AsyncRelayCommand(ReportIssueAsync, () => !IsBusy);
        TecanDecodeCommand = new AsyncRelayCommand(TecanDecodeAsync);
        FiveLayoutsCommand = new RelayCommand(OpenFiveLayouts);
        // The browse, convert and quantize commands are disabled while a conversion runs. Cancel
        // is enabled only during that time.
        BrowseModelConversionInputCommand = new AsyncRelayCommand(BrowseModelConversionInputAsync, () => !IsModelConversionRunning);
        OpenPyTorchExportGuideCommand = new RelayCommand(() => OpenModelExportGuide("https://docs.pytorch.org/tutorials/beginner/onnx/export_simple_model_to_onnx_tutorial.html"));
        OpenYoloExportGuideCommand = new RelayCommand(() => OpenModelExportGuide("https://docs.ultralytics.com/modes/export/"));
        CopyModelConversionExportPromptCommand = new AsyncRelayCommand(() => CopyTextAsync(ModelConversionExportPrompt, "AI export prompt"));
        BrowseModelConversionMetadataCommand = new AsyncRelayCommand(BrowseModelConversionMetadataAsync, () => !IsModelConversionRunning);
        RunModelConversionCommand = new AsyncRelayCommand(RunModelConversionAsync, () => !IsModelConversionRunning);
        RunModelQuantizationCommand = new AsyncRelayCommand(RunModelQuantizationAsync, () => !IsModelConversionRunning);
        CancelModelConversionCommand = new RelayCommand(CancelModelConversion, () => IsModelConversionRunning);
        SelectAllIncartaCommand = new RelayCommand(() => SetAll(IncartaItems, true));
        ClearIncartaSelCommand = new RelayCommand(() => SetAll(IncartaItems, false));
        SelectAllSegCommand = new RelayCommand(() => SetAll(SegItems, true));
        ClearSegSelCommand = new RelayCommand(() => SetAll(SegItems, false));
        SaveSettingsCommand = new RelayCommand(SaveSettings);
        ClearOutputCommand = new RelayCommand(() => OperationOutputText = "");
        // Enabled only while IsBusy is true.
        CancelCommand = new RelayCommand(CancelActiveWork, () => IsBusy);

        ReportStartupProgress(6, "Writing startup log...");
        // Logs the "Open" event under LogDirectoryPath as it stands after LoadSavedSettings has
        // run.
        UsageLogService.LogEvent("Open", LogDirectoryPath);
    }

    /// <summary>
    /// Each event carries a ready-built child view model. With no subscriber, raising it does
    /// nothing.
    /// </summary>
    public event Action<RaftCalibrationViewModel>? OpenRaftCalibrationRequested;
    public event Action<MetadataEditorViewModel>? OpenMetadataEditorRequested;
    public event Action<PlateMapPasteViewModel>? OpenPlateMapPasteRequested;
    public event Action<AnnotationCheckViewModel>? OpenAnnotationCheckRequested;
    public event Action<FiveLayoutsViewModel>? OpenFiveLayoutsRequested;
    public event Action<ExperimentCatalogViewModel>? OpenExperimentCatalogRequested;

    /// <summary>
    /// Copy text to the system clipboard. Used by the Library
    /// "Copy source folder / output folder" buttons.
    /// </summary>
    public event Func<string, System.Threading.Tasks.Task<bool>>? CopyTextRequested;

    /// <summary>
    /// Hosted form loading progress.
    /// </summary>
    public event EventHandler<FormLoadingProgressEventArgs>? FormLoadingProgressChanged;
    public event EventHandler? FormLoadingCompleted;

    /// <summary>
    /// Runs the startup work (folder check and initial database load) while
    /// reporting progress, then marks the startup progress as complete.
    /// </summary>
    public async Task LoadFormAsync()
    {
        // Idempotent: the window's Loaded handler may run twice. We must not
        // start a second folder scan after the initial load completed.
        if (_formLoadCompleted) return;
        // Set before BeginFormLoad and before any await, so a failed or cancelled load is not
        // retried by a later call.
        _formLoadCompleted = true;

        // Paired with EndFormLoad in the finally block, which runs on success, cancellation and
        // failure alike.
        BeginFormLoad();
        try
        {
            ReportStartupProgress(7, "Checking startup folders...");
            // Awaits an empty callback queued at Background priority. This yields to the UI thread
            // so higher-priority work, such as rendering the step-7 text, happens before the
            // database load starts.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);

            // ConfigureAwait(true) resumes on the captured context, so the progress and status
            // updates that follow run where the load was awaited from.
            await LoadStartupDatabaseAsync().ConfigureAwait(true);

            ReportStartupProgress(9, "Applying startup mode...");
            CompleteStartupProgress();
        }
        catch (OperationCanceledException)
        {
            // Never leave the progress stuck below 100 when cancelled.
            ReportStartupProgress(FormMainStartupSteps, "Cancelled.");
            StatusMessage = "Startup load cancelled.";
        }
        catch (Exception ex)
        {
            // The failure path jumps progress to its final step, sets the status and also writes
            // it to the activity log.
            ReportStartupProgress(FormMainStartupSteps, "Startup load failed.");
            StatusMessage = "Startup load failed: " + ex.Message;
            AppendOutput(StatusMessage, isProgress: false);
        }
        finally
        {
            EndFormLoad();
        }
    }

    public ObservableCollection<NavigationItem> NavigationItems { get; }

    public NavigationItem SelectedNavItem
    {
        get => _selectedNavItem;
        set
        {
            // Captured before SetProperty overwrites the field, so the old item can be unmarked.
            var previous = _selectedNavItem;
            if (SetProperty(ref _selectedNavItem, value))
            {
                // Clears the old item's flag and sets the new one's, so only the current item
                // stays highlighted. A null on either side is skipped.
                if (previous is not null) previous.IsSelected = false;
                if (value is not null) value.IsSelected = true;
                // Both view flags are computed from the selected item's title, so they are
                // re-notified on every change.
                OnPropertyChanged(nameof(IsLibraryView));
                OnPropertyChanged(nameof(IsSettingsView));
            }
        }
    }

    /// <summary>
    /// Matches on the Title text, so renaming the "Library" or "Settings" entries changes these
    /// results. A null selection yields false for both.
    /// </summary>
    public bool IsLibraryView => SelectedNavItem?.Title == "Library";
    public bool IsSettingsView => SelectedNavItem?.Title == "Settings";

    public ObservableCollection<string> RecentSourceFolders { get; }
    public ObservableCollection<PlateRow> Plates { get; }
    public ObservableCollection<IncartaItem> IncartaItems { get; }
    public ObservableCollection<SegItem> SegItems { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The filter is reapplied only when the value actually changes. The three flag
            // properties below follow the same pattern.
            if (SetProperty(ref _searchText, value))
                ApplyFilter();
        }
    }

    public bool OnlyAnalyses
    {
        get => _onlyAnalyses;
        set
        {
            if (SetProperty(ref _onlyAnalyses, value))
                ApplyFilter();
        }
    }

    public bool RaftsOnly
    {
        get => _raftsOnly;
        set
        {
            if (SetProperty(ref _raftsOnly, value))
                ApplyFilter();
        }
    }

    public bool OnlyToday
    {
        get => _onlyToday;
        set
        {
            if (SetProperty(ref _onlyToday, value))
                ApplyFilter();
        }
    }

    /// <summary>
    /// Each header is built from its label and its sort column by BuildPlateSortHeader.
    /// </summary>
    public string PlateIdSortHeader => BuildPlateSortHeader("Plate ID", PlateSortColumn.PlateId);
    public string AqpSortHeader => BuildPlateSortHeader("AQP", PlateSortColumn.Aqp);
    public string AnalysesSortHeader => BuildPlateSortHeader("Analyses", PlateSortColumn.Analyses);
    public string LatestEventSortHeader => BuildPlateSortHeader("Latest Event", PlateSortColumn.LatestEvent);

    public string SelectedFolderPath
    {
        get => _selectedFolderPath;
        set
        {
            // While a recent entry is being applied, a blank write cannot wipe an existing path.
            // For example, after picking a recent folder, an editable ComboBox writing "" is
            // ignored and the folder stays.
            if (_suppressEmptySourceFolderTextFromRecentSelection
                && string.IsNullOrWhiteSpace(value)
                && !string.IsNullOrWhiteSpace(_selectedFolderPath))
            {
                return;
            }

            // The dependent commands are refreshed only on a real change, so setting the same path
            // again raises nothing.
            if (SetProperty(ref _selectedFolderPath, value))
            {
                RefreshLibraryCommand.RaiseCanExecuteChanged();
                LoadDatabaseCommand.RaiseCanExecuteChanged();
                ToggleWatcherCommand.RaiseCanExecuteChanged();
                OpenSourceFolderCommand.RaiseCanExecuteChanged();
                CopySourceFolderCommand.RaiseCanExecuteChanged();
                OpenOutputFolderCommand.RaiseCanExecuteChanged();
                CopyOutputFolderCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Currently highlighted MRU entry in the Library source-folder dropdown.
    /// Does not clear <see cref="SelectedFolderPath"/> (Avalonia ComboBox binds
    /// SelectedItem null while editing a custom path).
    /// </summary>
    public string? SelectedRecentSourceFolder
    {
        get => _selectedRecentSourceFolder;
        set
        {
            // Ordinal comparison; change notification is raised only when the text differs.
            if (!string.Equals(_selectedRecentSourceFolder, value, StringComparison.Ordinal))
            {
                _selectedRecentSourceFolder = value;
                OnPropertyChanged(nameof(SelectedRecentSourceFolder));
            }

            // A null or blank value, which the ComboBox writes while the user edits a custom path,
            // leaves the source folder untouched.
            if (string.IsNullOrWhiteSpace(value))
                return;

            // Runs even when the value is unchanged, so picking the already-highlighted entry
            // again still reapplies it and queues another load.
            SelectRecentSourceFolderFromDropdown(value);
        }
    }

    /// <summary>
    /// Activates an MRU entry as the source folder and queues a library
    /// reload for it.
    /// </summary>
    public string? SelectRecentSourceFolderFromDropdown(string folderPath)
    {
        // A blank normalized result returns an empty string, not null, and nothing is changed.
        var normalized = Store_Validation_Parameters.NormalizeFolderPathForMRU(folderPath);
        if (string.IsNullOrWhiteSpace(normalized))
            return "";

        // Suppression is switched on before the folder changes. The reset is posted at
        // ContextIdle, so it runs after the pending higher-priority UI updates that could write a
        // blank path.
        _suppressEmptySourceFolderTextFromRecentSelection = true;
        // remember is false here, so picking an existing recent entry does not write settings
        // again.
        SetSelectedSourceFolder(normalized, remember: false);
        // Queues the load for the normalized path instead of running it inline.
        QueueLoadDatabaseForRecentSourceFolder(normalized);
        Dispatcher.UIThread.Post(() => _suppressEmptySourceFolderTextFromRecentSelection = false, DispatcherPriority.ContextIdle);
        // Returns SelectedFolderPath after the change, which is the normalized form and may differ
        // from the text passed in.
        return SelectedFolderPath;
    }

    /// <summary>
    /// Removes <paramref name="folderPath"/> from the persisted MRU, then
    /// reloads the Library dropdown from Settings. Returns false when there is
    /// nothing to remove.
    /// </summary>
    public bool RemoveRecentSourceFolder(string? folderPath)
    {
        return RemoveRecentSourceFolder(folderPath, persist: true);
    }

    internal bool RemoveRecentSourceFolder(string? folderPath, bool persist)
    {
        var normalized = Store_Validation_Parameters.NormalizeFolderPathForMRU(folderPath);
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        // Path equality is case-sensitive on Linux and case-insensitive elsewhere. For example,
        // "C:\Data" and "c:\data" match on Windows but would not on Linux.
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // Removing the active source folder is refused with a status message; the method returns
        // false and settings are left unchanged.
        if (string.Equals(
                Store_Validation_Parameters.NormalizeFolderPathForMRU(SelectedFolderPath),
                normalized,
                comparison))
        {
            StatusMessage = "Choose a different source folder before removing the active one from recents.";
            return false;
        }

        // Returns false when the entry is not in the list, so nothing is refreshed or saved.
        if (!_settings.RemoveMRU(normalized))
            return false;

        // The dropdown is refreshed before saving, so the entry disappears for this session even
        // if the save then fails.
        RefreshRecentSourceFoldersFromSettings();
        StatusMessage = "Removed recent source folder: " + normalized;

        // Callers passing persist false change only the in-memory settings.
        if (persist)
        {
            try
            {
                // A save failure is reported in the status and activity log, but the method still
                // returns true because the in-memory removal succeeded.
                _settings.Save();
            }
            catch (Exception ex)
            {
                StatusMessage = "Removed the recent source folder for this session, but could not save the change: " + ex.Message;
                AppendOutput(StatusMessage, isProgress: false);
            }
        }

        return true;
    }

    /// <summary>
    /// Forces every plate row to re-read its metadata state.
    /// </summary>
    public void RefreshPlateMetadataStates()
    {
        // Walks the full plate list, not the Plates collection.
        foreach (var plate in _allPlates)
            plate.RefreshMetadataState();
    }

    public string OutputFolderPath
    {
        get => _outputFolderPath;
        set
        {
            if (SetProperty(ref _outputFolderPath, value))
            {
                OpenOutputFolderCommand.RaiseCanExecuteChanged();
                CopyOutputFolderCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DefaultFolderPath
    {
        get => _defaultFolderPath;
        set
        {
            // The value is resolved before comparison, so the stored path and the change check
            // both use the resolved form. A change also refreshes the watermark and the
            // output-folder commands.
            if (SetProperty(ref _defaultFolderPath, Store_Validation_Parameters.ResolveDefaultFolder(value)))
            {
                OnPropertyChanged(nameof(OutputFolderWatermark));
                OpenOutputFolderCommand.RaiseCanExecuteChanged();
                CopyOutputFolderCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Mirrors DefaultFolderPath; that property's setter raises this property's change
    /// notification.
    /// </summary>
    public string OutputFolderWatermark => DefaultFolderPath;

    public string LogDirectoryPath
    {
        get => _logDirectoryPath;
        // A blank value falls back to the default log directory; any other value is stored
        // trimmed.
        set => SetProperty(ref _logDirectoryPath,
            string.IsNullOrWhiteSpace(value) ? UsageLogService.DefaultLogDirectory : value.Trim());
    }

    public string RemoteExperimentRootPath
    {
        get => _remoteExperimentRootPath;
        // Null is stored as an empty string. The same holds for the catalog store and Python
        // runtime paths below.
        set => SetProperty(ref _remoteExperimentRootPath, value ?? "");
    }

    public string ExperimentCatalogStorePath
    {
        get => _experimentCatalogStorePath;
        set => SetProperty(ref _experimentCatalogStorePath, value ?? "");
    }

    public string PythonRuntimePath
    {
        get => _pythonRuntimePath;
        set => SetProperty(ref _pythonRuntimePath, value ?? "");
    }

    public bool ModelConversionExpanded
    {
        get => _modelConversionExpanded;
        set => SetProperty(ref _modelConversionExpanded, value);
    }

    public string ModelConversionKind
    {
        get => _modelConversionKind;
        // A blank value falls back to "Auto", the first entry of ModelConversionKinds.
        set => SetProperty(ref _modelConversionKind, string.IsNullOrWhiteSpace(value) ? "Auto" : value);
    }

    public string ModelConversionInputPath
    {
        get => _modelConversionInputPath;
        set
        {
            // A real change triggers path suggestions and the checkpoint hint, in that order.
            if (SetProperty(ref _modelConversionInputPath, value ?? ""))
            {
                SuggestModelConversionPaths();
                RefreshUltralyticsCheckpointHint();
            }
        }
    }

    public string ModelConversionExportPrompt
    {
        get => _modelConversionExportPrompt;
        // Private setter; null becomes empty. A change also re-notifies
        // HasModelConversionExportPrompt, which tests for a non-empty prompt.
        private set
        {
            if (SetProperty(ref _modelConversionExportPrompt, value ?? ""))
                OnPropertyChanged(nameof(HasModelConversionExportPrompt));
        }
    }

    public bool HasModelConversionExportPrompt => ModelConversionExportPrompt.Length > 0;

    public string ModelConversionMetadataPath
    {
        get => _modelConversionMetadataPath;
        set
        {
            // The metadata from the new path is applied only when the path actually changes.
            if (SetProperty(ref _modelConversionMetadataPath, value ?? ""))
                ApplyModelConversionMetadataFromPath(_modelConversionMetadataPath);
        }
    }

    public string ModelConversionOutputPath
    {
        get => _modelConversionOutputPath;
        // Private setter, so only this class sets the output path; null becomes empty. The input
        // shape and status setters below follow the same pattern.
        private set => SetProperty(ref _modelConversionOutputPath, value ?? "");
    }

    public string ModelConversionInputShape
    {
        get => _modelConversionInputShape;
        private set => SetProperty(ref _modelConversionInputShape, value ?? "");
    }

    public string ModelConversionStatus
    {
        get => _modelConversionStatus;
        private set => SetProperty(ref _modelConversionStatus, value ?? "");
    }
}
