/*
 * Backs a paged annotation review screen. It builds an AnnotationFilter from the filter controls,
 * runs one unpaged query through AnnotationCheckService on a worker thread, caches that full
 * result under a key derived from the filter, and cuts each page from it. Page tiles are rendered
 * in parallel chunks that feed a channel, and are appended to Entries and Groups in display order.
 * Tile edits wait in _edits until they are committed, exported or reverted, and queries, class
 * filters and menus read them first. IsBusy gates every command and defers filter-triggered
 * reloads until it clears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.HighPerformance.Helpers;
using CoreImageLoader;
using FIVE;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using DORNEVIA;

namespace FiveAvalonia.ViewModels;

public sealed class AnnotationCheckViewModel : ObservableObject
{
    private readonly IReadOnlyList<INCELL_Folder> _folders;
    private readonly wvDisplayParams _displayParams;
    private readonly Store_Validation_Parameters _settings;
    private readonly AnnotationCheckService _service;
    private readonly IDialogService? _dialogs;
    private readonly AnnotationCatalog _annotationCatalog;
    /// <summary>
    /// Pending tile edits keyed by the service record key, compared case-insensitively. An entry
    /// exists only while a tile differs from its saved label or scope, and it survives paging and
    /// reloads, so edits made on earlier pages are kept.
    /// </summary>
    private readonly Dictionary<string, PendingAnnotationEdit> _edits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Default page size from settings, raised to at least 1. It is also the fallback whenever
    /// PageSizeText does not parse to a positive number.
    /// </summary>
    private readonly int _maxToLoad;
    private const int RenderRowSize = 8;
    /// <summary>
    /// Debounce window in milliseconds: a filter change waits this long and is dropped if another
    /// change arrives first.
    /// </summary>
    private const int FilterAutoRefreshDelayMs = 250;

    /// <summary>
    /// Unit of parallel render work: sources that share plate, well and FOV, each carrying its slot
    /// on the page so results can be put back in order.
    /// </summary>
    private sealed record AnnotationRenderChunk(int Index, IReadOnlyList<IndexedAnnotationSource> Sources);
    private sealed record AnnotationRenderBatch(int Index, IReadOnlyList<AnnotationRenderResult> Records);
    /// <summary>
    /// Pairs a source with its zero-based position on the current page, which is the slot its
    /// rendered tile must fill.
    /// </summary>
    private sealed record IndexedAnnotationSource(int DisplayIndex, AnnotationCheckSourceRecord Source);
    private sealed record AnnotationRenderResult(int DisplayIndex, AnnotationCheckRecord Record);

    /// <summary>
    /// Holds only the most recent full, unpaged query result together with the key it was built
    /// from. A different filter key replaces it, and operations that change saved data set it to
    /// null.
    /// </summary>
    private sealed record AnnotationQueryCache(string Key, AnnotationCheckQueryResult Result);

    private AnnotationQueryCache? _queryCache;
    /// <summary>
    /// Class counts for the whole filtered set from the last load, before pending edits are
    /// applied. They feed the right-click annotation menu.
    /// </summary>
    private IReadOnlyList<(string Label, int Count)> _allAnnotationClasses = Array.Empty<(string Label, int Count)>();
    /// <summary>
    /// Keeps the menu order across rebuilds so shortcuts stay put. Labels in
    /// _activatedAnnotationOptions have been in use and are kept ahead of unused ones.
    /// </summary>
    private readonly List<string> _annotationOptionOrder = new();
    private readonly HashSet<string> _activatedAnnotationOptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Debounce state: the token of the newest scheduled refresh, whether a refresh is still owed
    /// (replayed when IsBusy clears), and a flag that mutes scheduling while filter options are
    /// rebuilt.
    /// </summary>
    private CancellationTokenSource? _filterRefreshCts;
    private bool _pendingFilterAutoRefresh;
    private bool _suppressFilterAutoRefresh;
    private string _statusText = "Loading annotations...";
    private string _listText = "";
    private string _exportFolder;
    private string _cropSizeText = "128";
    private ImageCheckScope _defaultScope = ImageCheckScope.Raft;
    private IReadOnlyList<ImageCheckScope> _defaultScopeOptions = new[] { ImageCheckScope.Raft };
    private string _pageSizeText;
    private string _maxPerWellText = "";
    private string _fovFilterText = "";
    private string _raftFilterText = "";
    private bool _exportManualImages = true;
    private bool _exportPredictedImages = true;
    private bool _saveBackAnnotations = true;
    /// <summary>
    /// _pageIndex is zero-based. _lastFilteredCount is the matching total after filtering and
    /// _lastRenderedCount is the number of tiles shown on this page; both feed PageDisplay and
    /// paging.
    /// </summary>
    private int _pageIndex;
    private int _lastFilteredCount;
    private int _lastRenderedCount;
    /// <summary>
    /// Random order flag and seed. Both go into the filter and the cache key, so the same shuffle
    /// repeats while paging until Randomize draws a new seed.
    /// </summary>
    private bool _randomizeResults;
    private int _randomSeed;
    private bool _exportSingleFolder;
    private bool _squareOnly = true;
    private bool _showClickMarkers = true;
    private bool _includePickedRafts;
    private bool _hasPickedRafts;
    private bool _excludeFiducials = true;
    private bool _excludeLetterFiducials = true;
    private bool _excludeDotFiducials = true;
    private bool _requireMinimumRaftVisibility;
    private string _minimumRaftVisiblePercentText = "100";
    private string _rotationDegreesText = "0";
    private bool _isBusy;

    /// <summary>
    /// Creates an instance with no folders, loaded display parameters and default settings.
    /// </summary>
    public AnnotationCheckViewModel()
        : this(Array.Empty<INCELL_Folder>(), wvDisplayParams.Load(), new Store_Validation_Parameters())
    {
    }

    public AnnotationCheckViewModel(
        IReadOnlyList<INCELL_Folder> folders,
        wvDisplayParams displayParams,
        Store_Validation_Parameters settings,
        AnnotationCheckService? service = null,
        IDialogService? dialogs = null,
        AnnotationCatalog? annotationCatalog = null)
    {
        // Null folders are dropped and the list is copied, so Title and the queries can index and
        // enumerate it directly.
        _folders = folders?.Where(f => f is not null).ToArray() ?? Array.Empty<INCELL_Folder>();
        _displayParams = displayParams ?? wvDisplayParams.Load();
        _settings = settings ?? new Store_Validation_Parameters();
        _service = service ?? new AnnotationCheckService();
        _dialogs = dialogs;
        _annotationCatalog = annotationCatalog ?? new AnnotationCatalog();
        // A setting below 1 becomes 1, so page-size arithmetic never divides by zero.
        _maxToLoad = Math.Max(1, _settings.PrePickCheck_Annotated_MaxToLoad);
        var defaultFolder = Store_Validation_Parameters.ResolveDefaultFolder(_settings.DefaultFolder ?? "");
        _exportFolder = Path.Combine(defaultFolder, "ReSave");
        _pageSizeText = _maxToLoad.ToString();

        Entries = new ObservableCollection<AnnotationCheckTileViewModel>();
        // Tiles added later pick up the current ShowClickMarkers value through this handler.
        Entries.CollectionChanged += OnEntriesCollectionChanged;
        Groups = new ObservableCollection<AnnotationCheckGroupViewModel>();
        AvailableWells = new ObservableCollection<AnnotationFilterOptionViewModel>();
        AvailableClasses = new ObservableCollection<AnnotationFilterOptionViewModel>();
        // The origin options are fixed, and their labels go into the filter as Origins. Toggling
        // any of them schedules a debounced reload.
        AvailableOrigins = new ObservableCollection<AnnotationFilterOptionViewModel>
        {
            new("Automated", false, () => OnFilterOptionChanged(nameof(OriginSummary), true)),
            new("Manual", false, () => OnFilterOptionChanged(nameof(OriginSummary), true)),
            new("Overridden", false, () => OnFilterOptionChanged(nameof(OriginSummary), true))
        };

        // Reload has no CanExecute predicate; ReloadFromCommandAsync checks IsBusy itself. The
        // other commands return false while busy, and the IsBusy setter raises CanExecuteChanged
        // for all of them.
        ReloadCommand = new AsyncRelayCommand(ReloadFromCommandAsync);
        ApplySearchCommand = new AsyncRelayCommand(ApplySearchAsync, () => !IsBusy);
        RandomizeCommand = new AsyncRelayCommand(RandomizeAsync, () => !IsBusy);
        PreviousPageCommand = new AsyncRelayCommand(PreviousPageAsync, () => !IsBusy && CanPreviousPage);
        NextPageCommand = new AsyncRelayCommand(NextPageAsync, () => !IsBusy && CanNextPage);
        // Saving is enabled when the page shows any tile or when edits from other pages are
        // pending.
        SaveAnnotationsCommand = new AsyncRelayCommand(SaveAnnotationsAsync, () => !IsBusy && (Entries.Any(e => !e.IsHeader) || _edits.Count > 0));
        CommitEditsCommand = new AsyncRelayCommand(CommitEditsAsync, () => !IsBusy && _edits.Count > 0);
        ExportSelectionCommand = new AsyncRelayCommand(ExportSelectedAsync, () => !IsBusy && HasSelection);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => HasSelection);
        MakePickPlateCommand = new AsyncRelayCommand(MakePickPlateAsync, () => !IsBusy);
        ClearPickedCommand = new AsyncRelayCommand(ClearPickedAsync, () => !IsBusy);
        ExportJsonCommand = new AsyncRelayCommand(ExportJsonAsync, () => !IsBusy);
        FirstCommand = new RelayCommand(() => { }, () => false);
    }

    public ObservableCollection<AnnotationCheckTileViewModel> Entries { get; }

    public ObservableCollection<AnnotationCheckGroupViewModel> Groups { get; }

    /// <summary>
    /// With three folders whose first PlateID is X1, this gives "Check Annotations - X1 + 2".
    /// </summary>
    public string Title => _folders.Count switch
    {
        0 => "Check Annotations",
        1 => $"Check Annotations - {_folders[0].PlateID}",
        _ => $"Check Annotations - {_folders[0].PlateID} + {_folders.Count - 1}"
    };

    /// <summary>
    /// Blank paths are ignored and duplicates are merged case-insensitively, so two folders with
    /// the same path count once.
    /// </summary>
    public string SourceFolderPathSummary => SourceFolderPaths switch
    {
        { Count: 0 } => "No plate folder",
        { Count: 1 } paths => paths[0],
        var paths => paths.Count.ToString(CultureInfo.InvariantCulture) + " plate folders"
    };

    public string SourceFolderPathsText => string.Join(Environment.NewLine, SourceFolderPaths);

    private IReadOnlyList<string> SourceFolderPaths => _folders
        .Select(folder => folder.FullPath)
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Select(path => path!.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public void ReportClipboardStatus(string message) => StatusText = message ?? "";

    public string ListText
    {
        get => _listText;
        private set => SetProperty(ref _listText, value);
    }

    public string ExportFolder
    {
        get => _exportFolder;
        set => SetProperty(ref _exportFolder, value ?? "");
    }

    public string CropSizeText
    {
        get => _cropSizeText;
        set => SetProperty(ref _cropSizeText, value ?? "128");
    }

    public IReadOnlyList<ImageCheckScope> DefaultScopeOptions => _defaultScopeOptions;

    public ImageCheckScope DefaultScope
    {
        get => _defaultScope;
        set => SetProperty(ref _defaultScope, value);
    }

    public string PageSizeText
    {
        get => _pageSizeText;
        set
        {
            // A null value falls back to the default page size. A change updates the page label
            // and the paging commands but does not reload on its own.
            if (SetProperty(ref _pageSizeText, value ?? _maxToLoad.ToString()))
            {
                RaisePagingStateChanged();
            }
        }
    }

    public string MaxPerWellText
    {
        get => _maxPerWellText;
        set
        {
            // A new cap clears random order and schedules a debounced reload.
            if (SetProperty(ref _maxPerWellText, value ?? ""))
            {
                SetRandomized(false);
                ScheduleFilterAutoRefresh();
            }
        }
    }

    public ObservableCollection<AnnotationFilterOptionViewModel> AvailableWells { get; }

    public ObservableCollection<AnnotationFilterOptionViewModel> AvailableClasses { get; }

    public string WellsSummary => BuildSelectionSummary(AvailableWells, "Wells");

    public string ClassesSummary => BuildSelectionSummary(AvailableClasses, "Classes");

    public ObservableCollection<AnnotationFilterOptionViewModel> AvailableOrigins { get; }

    public string OriginSummary => BuildSelectionSummary(AvailableOrigins, "Origin");

    /// <summary>
    /// Unlike the list filters, editing this text schedules no reload. It is read when the next
    /// load builds the filter.
    /// </summary>
    public string FovFilterText
    {
        get => _fovFilterText;
        set => SetProperty(ref _fovFilterText, value ?? "");
    }

    public string RaftFilterText
    {
        get => _raftFilterText;
        set => SetProperty(ref _raftFilterText, value ?? "");
    }

    /// <summary>
    /// Example: 250 matches, page size 100, _pageIndex 2 and 50 tiles rendered give pageCount
    /// ceil(2.5) = 3, first 201 and last min(250, 250) = 250, so the label reads "Page 3/3  201-250
    /// of 250". With no matches it shows page 1/1 and 0-0.
    /// </summary>
    public string PageDisplay
    {
        get
        {
            var pageSize = ParsePageSize();
            var pageCount = _lastFilteredCount == 0 ? 1 : (int)Math.Ceiling(_lastFilteredCount / (double)pageSize);
            var first = _lastFilteredCount == 0 ? 0 : (_pageIndex * pageSize) + 1;
            var last = Math.Min(_lastFilteredCount, (_pageIndex * pageSize) + _lastRenderedCount);
            var order = _randomizeResults ? "  Random" : "";
            return $"Page {_pageIndex + 1}/{pageCount}  {first}-{last} of {_lastFilteredCount}{order}";
        }
    }

    public bool CanPreviousPage => _pageIndex > 0;

    /// <summary>
    /// True while the next page's start is below the filtered count. For example, index 1, size 100
    /// and 250 matches give 200 &lt; 250, so a third page exists.
    /// </summary>
    public bool CanNextPage => ((_pageIndex + 1) * ParsePageSize()) < _lastFilteredCount;

    public bool ExportManualImages
    {
        get => _exportManualImages;
        set => SetProperty(ref _exportManualImages, value);
    }

    public bool ExportPredictedImages
    {
        get => _exportPredictedImages;
        set => SetProperty(ref _exportPredictedImages, value);
    }

    public bool SaveBackAnnotations
    {
        get => _saveBackAnnotations;
        set => SetProperty(ref _saveBackAnnotations, value);
    }

    public bool ExportSingleFolder
    {
        get => _exportSingleFolder;
        set => SetProperty(ref _exportSingleFolder, value);
    }

    public bool SquareOnly
    {
        get => _squareOnly;
        set => SetProperty(ref _squareOnly, value);
    }

    public bool ShowClickMarkers
    {
        get => _showClickMarkers;
        set
        {
            // Only a real change is pushed to the tiles on screen. Tiles created later get the
            // value through OnEntriesCollectionChanged.
            if (!SetProperty(ref _showClickMarkers, value))
            {
                return;
            }

            foreach (var entry in Entries)
            {
                entry.SetClickMarkerVisibility(value);
            }
        }
    }

    private void OnEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Clear raises the event without NewItems, so there is nothing to set up then.
        if (e.NewItems is null)
        {
            return;
        }

        foreach (var item in e.NewItems)
        {
            if (item is AnnotationCheckTileViewModel tile)
            {
                tile.SetClickMarkerVisibility(ShowClickMarkers);
            }
        }
    }

    public bool IncludePickedRafts
    {
        get => _includePickedRafts;
        set
        {
            // A request to turn it on is ignored while HasPickedRafts is false. A real change
            // reloads from the first page at once, without the debounce, unless a load is running;
            // in that case the next load reads the new value.
            if (value && !HasPickedRafts)
            {
                return;
            }

            if (SetProperty(ref _includePickedRafts, value) && !IsBusy)
            {
                _ = LoadPageAsync(resetPage: true);
            }
        }
    }

    public bool HasPickedRafts
    {
        get => _hasPickedRafts;
        private set
        {
            if (SetProperty(ref _hasPickedRafts, value))
            {
                OnPropertyChanged(nameof(IncludePickedTip));
            }
        }
    }

    public string IncludePickedTip => HasPickedRafts
        ? "Show picked rafts in this view and allow them to be included in pick plate creation."
        : "No picked rafts were found in the current annotation set.";

    /// <summary>
    /// Master switch for both fiducial options. BuildFilter passes the letter and dot options only
    /// while it is on, so toggling it also toggles whether those options are enabled.
    /// </summary>
    public bool ExcludeFiducials
    {
        get => _excludeFiducials;
        set
        {
            if (SetProperty(ref _excludeFiducials, value))
            {
                OnPropertyChanged(nameof(IsFiducialTypeFilterEnabled));
                ScheduleFilterAutoRefresh();
            }
        }
    }

    public bool ExcludeLetterFiducials
    {
        get => _excludeLetterFiducials;
        set
        {
            if (SetProperty(ref _excludeLetterFiducials, value))
            {
                ScheduleFilterAutoRefresh();
            }
        }
    }

    public bool ExcludeDotFiducials
    {
        get => _excludeDotFiducials;
        set
        {
            if (SetProperty(ref _excludeDotFiducials, value))
            {
                ScheduleFilterAutoRefresh();
            }
        }
    }

    public bool IsFiducialTypeFilterEnabled => ExcludeFiducials;

    public bool RequireMinimumRaftVisibility
    {
        get => _requireMinimumRaftVisibility;
        set
        {
            if (SetProperty(ref _requireMinimumRaftVisibility, value))
            {
                OnPropertyChanged(nameof(IsMinimumRaftVisibilityEnabled));
                ScheduleFilterAutoRefresh();
            }
        }
    }

    public bool IsMinimumRaftVisibilityEnabled => RequireMinimumRaftVisibility;

    public string MinimumRaftVisiblePercentText
    {
        get => _minimumRaftVisiblePercentText;
        set
        {
            // Null becomes "0". Text changes schedule a reload only while the visibility
            // requirement is on, because ParseMinimumRaftVisiblePercent returns 0 otherwise.
            if (SetProperty(ref _minimumRaftVisiblePercentText, value ?? "0") && RequireMinimumRaftVisibility)
            {
                ScheduleFilterAutoRefresh();
            }
        }
    }

    public string RotationDegreesText
    {
        get => _rotationDegreesText;
        // Rotation changes no query; it is read only when exporting.
        set => SetProperty(ref _rotationDegreesText, value ?? "0");
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // A real flip refreshes CanExecute for every command. When the flag clears, a filter
            // refresh that was skipped during a load is scheduled again.
            if (SetProperty(ref _isBusy, value))
            {
                ReloadCommand.RaiseCanExecuteChanged();
                ApplySearchCommand.RaiseCanExecuteChanged();
                RandomizeCommand.RaiseCanExecuteChanged();
                PreviousPageCommand.RaiseCanExecuteChanged();
                NextPageCommand.RaiseCanExecuteChanged();
                SaveAnnotationsCommand.RaiseCanExecuteChanged();
                CommitEditsCommand.RaiseCanExecuteChanged();
                ExportSelectionCommand.RaiseCanExecuteChanged();
                ClearSelectionCommand.RaiseCanExecuteChanged();
                MakePickPlateCommand.RaiseCanExecuteChanged();
                ClearPickedCommand.RaiseCanExecuteChanged();
                ExportJsonCommand.RaiseCanExecuteChanged();
                if (!value && _pendingFilterAutoRefresh)
                {
                    ScheduleFilterAutoRefresh();
                }
            }
        }
    }

    /// <summary>
    /// Header entries are excluded, so only real tiles count toward the selection.
    /// </summary>
    public bool HasSelection => Entries.Any(e => !e.IsHeader && e.IsSelectedForExport);

    public int SelectedCount => Entries.Count(e => !e.IsHeader && e.IsSelectedForExport);

    public string ExportSelectionLabel => SelectedCount > 0 ? $"Export Selection ({SelectedCount})" : "Export Selection";

    public string CommitEditsLabel => _edits.Count > 0 ? $"Commit Edits ({_edits.Count})" : "Commit Edits";

    public AsyncRelayCommand ReloadCommand { get; }
    public AsyncRelayCommand ApplySearchCommand { get; }
    public AsyncRelayCommand RandomizeCommand { get; }
    public AsyncRelayCommand PreviousPageCommand { get; }
    public AsyncRelayCommand NextPageCommand { get; }
    public AsyncRelayCommand SaveAnnotationsCommand { get; }
    public AsyncRelayCommand CommitEditsCommand { get; }
    public AsyncRelayCommand ExportSelectionCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public AsyncRelayCommand MakePickPlateCommand { get; }
    public AsyncRelayCommand ClearPickedCommand { get; }
    public AsyncRelayCommand ExportJsonCommand { get; }
    public RelayCommand FirstCommand { get; }

    public Task ReloadAsync() => LoadPageAsync(resetPage: true);

    /// <summary>
    /// Drops the request while a load or other operation is running instead of queueing it.
    /// </summary>
    private Task ReloadFromCommandAsync() => IsBusy ? Task.CompletedTask : ReloadAsync();

    private Task ApplySearchAsync()
    {
        // A search returns to the filter's natural order before reloading from the first page.
        SetRandomized(false);
        return LoadPageAsync(resetPage: true);
    }

    private Task RandomizeAsync()
    {
        // A new seed changes the cache key, so the next load re-queries the full shuffled set.
        _randomSeed = Random.Shared.Next();
        SetRandomized(true);
        return LoadPageAsync(resetPage: true);
    }

    private async Task PreviousPageAsync()
    {
        if (_pageIndex <= 0)
        {
            return;
        }

        _pageIndex--;
        await LoadPageAsync(resetPage: false);
    }

    private async Task NextPageAsync()
    {
        if (!CanNextPage)
        {
            return;
        }

        _pageIndex++;
        await LoadPageAsync(resetPage: false);
    }

    /// <summary>
    /// Returns at once when an operation is running, so overlapping triggers are dropped rather
    /// than queued. Otherwise it saves tile edits, runs the cached full query with pending edits on
    /// a worker thread, and refreshes the filter options, scope choices and class list. It then
    /// clears and re-renders the tiles. Any exception becomes a "Load failed" status, and IsBusy is
    /// always cleared.
    /// </summary>
    private async Task LoadPageAsync(
        bool resetPage,
        bool rememberEdits = true,
        bool reuseVisiblePreviews = false)
    {
        if (IsBusy)
        {
            return;
        }

        // Previews are captured before Entries is cleared below, so a reload can reuse images
        // already rendered for records that are still on the page.
        var reusablePreviews = reuseVisiblePreviews ? CaptureVisibleRenderedRecords() : null;

        IsBusy = true;
        try
        {
            if (rememberEdits)
            {
                // Edits have to be read from the current tiles before Entries is cleared, or
                // changes made on this page would be lost.
                RememberCurrentEdits();
            }

            if (resetPage)
            {
                _pageIndex = 0;
            }

            var cropSize = ParseCropSize();
            var pageSize = ParsePageSize();
            var offset = Math.Max(0, _pageIndex * pageSize);
            StatusText = $"Finding up to {pageSize} matching annotations...";
            var filter = BuildFilter();
            // ConfigureAwait(true) returns to the UI thread, which the following updates to bound
            // properties and collections need.
            var result = await Task.Run(() => QueryWithPendingEdits(pageSize, offset, filter)).ConfigureAwait(true);
            HasPickedRafts = result.PickedCount > 0;
            // When the new result has no picked rafts, the include flag is cleared through the
            // field. This bypasses the setter, which would otherwise start another load, and then
            // notifies the UI.
            if (!HasPickedRafts && _includePickedRafts)
            {
                _includePickedRafts = false;
                OnPropertyChanged(nameof(IncludePickedRafts));
            }
            RefreshFilterOptions(result.AvailableWells, MergeAvailableClassesWithPendingEdits(result.AvailableClasses));
            RefreshDefaultScopeOptions(result.AvailableScopes);
            // Uses the service's class list for the whole set, and falls back to Classes when that
            // list is empty.
            _allAnnotationClasses = result.AllClasses.Count > 0 ? result.AllClasses : result.Classes;
            var orderedOptions = BuildCurrentAnnotationOptions();
            _lastFilteredCount = result.FilteredCount;
            // Offset + 1 gives one-based row numbers; for example, offset 200 numbers the first
            // row 201.
            ListText = BuildListText(result.Records, result.Offset + 1);
            _lastRenderedCount = 0;
            Entries.Clear();
            Groups.Clear();

            var rendered = await RenderPageBatchesAsync(result, orderedOptions, cropSize, reusablePreviews).ConfigureAwait(true);
            StatusText = $"Finished. " +
                         $"Showing {rendered} / {_lastRenderedCount} rendered on this page; {result.FilteredCount} / {result.TotalFound} matching annotations. " +
                         $"Right-click a tile to change or add further annotations.";
            RaisePagingStateChanged();
            OnTileChangedStateChanged();
        }
        catch (Exception ex)
        {
            StatusText = "Load failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Keys use only folder and raft, with an empty third part, so a record whose annotation
    /// changed still finds its old preview. A later duplicate key overwrites an earlier one.
    /// </summary>
    private IReadOnlyDictionary<string, AnnotationCheckRecord> CaptureVisibleRenderedRecords()
    {
        var records = new Dictionary<string, AnnotationCheckRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Entries.Where(entry => !entry.IsHeader && entry.Record is not null))
        {
            records[BuildPreviewReuseKey(entry.Record!)] = entry.Record!;
        }

        return records;
    }

    /// <summary>
    /// The service's class filter matches saved annotations, but an edited record must be filtered
    /// by its new label. So when edits are pending and classes are selected, the full query runs
    /// without classes or per-well cap, and both are reapplied here on effective labels. Otherwise
    /// the cached full result is only sliced.
    /// </summary>
    internal AnnotationCheckQueryResult QueryWithPendingEdits(
        int pageSize,
        int offset,
        AnnotationFilter filter)
    {
        if (_edits.Count == 0 || filter.Classes is not { Count: > 0 })
        {
            return PageQueryResult(GetCachedFullQuery(filter), offset, pageSize);
        }

        var editFilter = filter with { Classes = null, MaxPerWell = 0 };
        var broad = GetCachedFullQuery(editFilter);
        return ApplyPendingEditClassFilter(broad, filter, offset, pageSize);
    }

    /// <summary>
    /// Asks the service for every match (maxToLoad int.MaxValue, offset 0) and keeps the result.
    /// Paging with an unchanged filter then re-slices this list instead of querying again. Keys are
    /// compared ordinally.
    /// </summary>
    private AnnotationCheckQueryResult GetCachedFullQuery(AnnotationFilter filter)
    {
        var key = BuildQueryCacheKey(filter);
        if (_queryCache is not null && string.Equals(_queryCache.Key, key, StringComparison.Ordinal))
        {
            return _queryCache.Result;
        }

        var result = _service.Query(_folders, maxToLoad: int.MaxValue, offset: 0, filter);
        _queryCache = new AnnotationQueryCache(key, result);
        return result;
    }

    /// <summary>
    /// A page size of 0 or less means no limit, which saving uses to take the whole set, and a
    /// negative offset becomes 0. For example, offset 100 with size 50 returns rows 101–150 in
    /// one-based terms.
    /// </summary>
    private static AnnotationCheckQueryResult PageQueryResult(
        AnnotationCheckQueryResult full,
        int offset,
        int pageSize)
    {
        var safeOffset = Math.Max(0, offset);
        var take = pageSize <= 0 ? int.MaxValue : pageSize;
        return full with
        {
            Records = full.Records.Skip(safeOffset).Take(take).ToList(),
            Offset = safeOffset
        };
    }

    private AnnotationCheckQueryResult ApplyPendingEditClassFilter(
        AnnotationCheckQueryResult broad,
        AnnotationFilter filter,
        int offset,
        int pageSize)
    {
        var selectedClassList = filter.Classes ?? Array.Empty<string>();
        var selectedClasses = selectedClassList.Count > 0
            ? selectedClassList
                .Select(NormalizeAnnotationLabel)
                .Where(c => c.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // Matching uses the pending label when there is one. A record saved as A but edited to B
        // therefore appears under a B filter and drops out of an A filter.
        var filtered = broad.Records
            .Where(record => selectedClasses is null || selectedClasses.Contains(EffectiveAnnotationFor(record)))
            .ToList();

        // The per-well cap is applied after class filtering, so it limits only records of the
        // chosen classes.
        var maxPerWell = Math.Max(0, filter.MaxPerWell);
        var cappedRecords = ApplyMaxPerWellToSources(filtered, maxPerWell);
        // Counts are rebuilt from the capped list, ordered by count descending and then by label.
        // For example, B×3, A×3, C×1 gives A, B, C.
        var classes = cappedRecords
            .GroupBy(EffectiveAnnotationFor, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Label: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var safeOffset = Math.Max(0, offset);
        var take = pageSize <= 0 ? int.MaxValue : pageSize;
        var records = cappedRecords.Skip(safeOffset).Take(take).ToList();
        // With cap 2, 10 class matches cut to 6, and 500 annotations in total, this reads "6/10
        // annotations matched after Max Per Well (500 total annotations)."
        var report = maxPerWell > 0 && cappedRecords.Count != filtered.Count
            ? $"{cappedRecords.Count}/{filtered.Count} annotations matched after Max Per Well ({broad.TotalFound} total annotations)."
            : $"{cappedRecords.Count}/{broad.TotalFound} annotations matched.";
        return broad with
        {
            Records = records,
            Classes = classes,
            AvailableClasses = MergeAvailableClassesWithPendingEdits(broad.AvailableClasses),
            Report = report,
            FilteredCount = cappedRecords.Count,
            Offset = safeOffset
        };
    }

    /// <summary>
    /// Renders the page's tiles and returns how many ended with status OK. Reused previews fill
    /// their slots at once. The rest are rendered in chunks by background workers, which push
    /// finished batches into a channel. This method is the channel's single reader on the UI
    /// thread: each batch fills slots, and tiles are appended only up to the first empty slot, so
    /// display order holds even when chunks finish out of order.
    /// </summary>
    private async Task<int> RenderPageBatchesAsync(
        AnnotationCheckQueryResult result,
        IReadOnlyList<AnnotationOptionDefinition> options,
        int cropSize,
        IReadOnlyDictionary<string, AnnotationCheckRecord>? reusablePreviews = null)
    {
        var pendingRecords = new AnnotationCheckRecord?[result.Records.Count];
        var readyRecords = new bool[result.Records.Count];
        var uncachedRecords = new List<IndexedAnnotationSource>(result.Records.Count);
        for (var i = 0; i < result.Records.Count; i++)
        {
            var source = result.Records[i];
            var key = BuildPreviewReuseKey(source);
            if (reusablePreviews is not null && reusablePreviews.TryGetValue(key, out var rendered))
            {
                pendingRecords[i] = RebindRenderedPreview(rendered, source);
                readyRecords[i] = true;
            }
            else
            {
                uncachedRecords.Add(new IndexedAnnotationSource(i, source));
            }
        }

        var chunks = BuildRenderChunks(uncachedRecords);
        // Follows CpuBudget's recommendation but keeps it between 2 and 4; a recommendation of 8
        // gives 4 and 1 gives 2.
        var maxConcurrentBatches = Math.Clamp(
            CpuBudget.RecommendedBackgroundWorkers,
            2,
            4);
        var channel = Channel.CreateUnbounded<AnnotationRenderBatch>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        // Any rendering exception completes the channel with that error, so ReadAllAsync below
        // rethrows it and LoadPageAsync reports a failed load. Normal completion ends the read
        // loop.
        var producer = Task.Run(async () =>
        {
            try
            {
                await Parallel.ForEachAsync(
                    chunks,
                    new ParallelOptions { MaxDegreeOfParallelism = maxConcurrentBatches },
                    async (chunk, token) =>
                    {
                        // Each chunk renders serially because the parallelism is across chunks.
                        // Results are paired with slots by position in the chunk, so RenderRecords
                        // must return one record per source, in input order.
                        var records = _service.RenderRecords(
                            chunk.Sources.Select(x => x.Source).ToArray(),
                            _displayParams,
                            cropSize,
                            token,
                            includePreview: true,
                            maxDegreeOfParallelism: 1)
                            .Select((record, index) => new AnnotationRenderResult(
                                chunk.Sources[index].DisplayIndex,
                                record))
                            .ToArray();
                        await channel.Writer.WriteAsync(new AnnotationRenderBatch(chunk.Index, records), token).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                channel.Writer.TryComplete(ex);
            }
        });

        var stopwatch = Stopwatch.StartNew();
        string? currentHeader = null;
        AnnotationCheckGroupViewModel? currentGroup = null;
        var nextRecord = 0;
        var renderedOk = 0;
        var completedChunks = 0;
        // Reused previews count as already rendered. Revealing them now shows the leading run
        // before any worker finishes.
        var completedRecords = readyRecords.Count(ready => ready);
        RevealReadyPrefix();

        await foreach (var batch in channel.Reader.ReadAllAsync())
        {
            completedChunks++;
            completedRecords += batch.Records.Count;
            foreach (var item in batch.Records)
            {
                // Slots outside the page are ignored rather than written past the array.
                if (item.DisplayIndex >= 0 && item.DisplayIndex < pendingRecords.Length)
                {
                    pendingRecords[item.DisplayIndex] = item.Record;
                    readyRecords[item.DisplayIndex] = true;
                }
            }
            RevealReadyPrefix();
            // Elapsed time is floored at 1 ms, so the rate never divides by zero.
            var elapsedSeconds = Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);
            var chunksPerSecond = completedChunks / elapsedSeconds;
            StatusText =
                $"Rendering... {completedChunks}/{chunks.Length} source batches " +
                $"({chunksPerSecond:0.0}/sec), {_lastRenderedCount} displayed / {completedRecords} rendered on this page; " +
                $"{result.FilteredCount} / {result.TotalFound} matching annotations.";
            RaisePagingStateChanged();
            // Yielding lets the UI draw the added tiles and the new status between batches.
            await Task.Yield();
        }

        // The producer catches its own errors, so this await only waits for it to end. Render
        // failures surface from the channel read above.
        await producer.ConfigureAwait(true);
        return renderedOk;
        // If slots 0, 1 and 3 are ready, slots 0 and 1 are appended and nextRecord stops at 2.
        // When slot 2 arrives, slots 2 and 3 follow.
        void RevealReadyPrefix()
        {
            while (nextRecord < pendingRecords.Length && readyRecords[nextRecord])
            {
                var displayRecord = pendingRecords[nextRecord]!;
                AppendEntries(new[] { displayRecord }, options, cropSize, ref currentHeader, ref currentGroup);
                _lastRenderedCount++;
                if (string.Equals(displayRecord.Status, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    renderedOk++;
                }

                nextRecord++;
            }
        }
    }

    /// <summary>
    /// Keeps sources that share plate path, well and FOV together and orders each group by display
    /// slot. Each group is then split into chunks of at most 32: for example, 70 sources from one
    /// FOV become chunks of 32, 32 and 6. Chunk indexes run consecutively across all groups.
    /// </summary>
    private static AnnotationRenderChunk[] BuildRenderChunks(IReadOnlyList<IndexedAnnotationSource> records) =>
        records
            .GroupBy(x => BuildRenderAffinityKey(x.Source), StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group
                .OrderBy(x => x.DisplayIndex)
                .Chunk(32)
                .Select(chunk => chunk.ToArray()))
            .Select((chunk, index) => new AnnotationRenderChunk(index, chunk))
            .ToArray();

    /// <summary>
    /// Builds a fresh record from the current source and copies only the images, buffer and status
    /// from the old render. A preview reused after a commit therefore shows the new saved label and
    /// picked state.
    /// </summary>
    internal static AnnotationCheckRecord RebindRenderedPreview(
        AnnotationCheckRecord rendered,
        AnnotationCheckSourceRecord source)
    {
        return new AnnotationCheckRecord(
            source.Folder,
            source.Raft,
            source.OriginalAnnotation,
            source.ModelName,
            source.Note,
            rendered.PreviewPng,
            rendered.ExportBmp,
            rendered.Status,
            source.IsPicked)
        {
            PreviewBuffer = rendered.PreviewBuffer
        };
    }

    internal static string BuildPreviewReuseKey(AnnotationCheckRecord record) =>
        AnnotationCheckService.BuildRecordKey(record.Folder, record.Raft, "");

    internal static string BuildPreviewReuseKey(AnnotationCheckSourceRecord record) =>
        AnnotationCheckService.BuildRecordKey(record.Folder, record.Raft, "");

    /// <summary>
    /// Falls back from the folder path to the PlateID, and uses empty strings for a missing well or
    /// FOV, so the key is never null.
    /// </summary>
    private static string BuildRenderAffinityKey(AnnotationCheckSourceRecord source)
    {
        var raft = source.Raft;
        var folder = source.Folder;
        return string.Join("|",
            folder.FullPath ?? folder.PlateID ?? "",
            raft.WellLabel ?? "",
            raft.FOV ?? "");
    }

    /// <summary>
    /// A new group starts whenever the effective label differs from the previous record's. Groups
    /// therefore follow runs in record order, not distinct labels: A, A, B, A gives three groups.
    /// The ref parameters carry the open group across calls, so groups continue between batches.
    /// </summary>
    private void AppendEntries(
        IReadOnlyList<AnnotationCheckRecord> records,
        IReadOnlyList<AnnotationOptionDefinition> options,
        int cropSize,
        ref string? currentHeader,
        ref AnnotationCheckGroupViewModel? currentGroup)
    {
        foreach (var record in records)
        {
            var key = BuildRecordKey(record);
            string? editedAnnotation = null;
            if (_edits.TryGetValue(key, out var edit))
            {
                editedAnnotation = edit.CurrentAnnotation;
            }

            var editedScope = _edits.TryGetValue(key, out edit)
                ? edit.CurrentScope
                : (ImageCheckScope?)null;
            var effective = NormalizeAnnotationLabel(editedAnnotation ?? record.OriginalAnnotation);
            if (!string.Equals(effective, currentHeader, StringComparison.OrdinalIgnoreCase))
            {
                currentHeader = effective;
                currentGroup = new AnnotationCheckGroupViewModel(effective);
                Groups.Add(currentGroup);
            }

            // The tile gets the pending label and scope, so edits reappear after paging. The scope
            // delegate returns the current DefaultScope each time it is called, not the value at
            // creation.
            var tile = new AnnotationCheckTileViewModel(record, options, cropSize, editedAnnotation, OnTileChangedStateChanged, editedScope, () => DefaultScope);
            Entries.Add(tile);
            currentGroup?.Tiles.Add(tile);
        }
    }

    /// <summary>
    /// Asks for the folder before setting the busy flag, so cancelling leaves everything as it was.
    /// Pending edits go to the service as a map from record key to edited label; scope edits are
    /// not part of that map. The query cache is dropped when labels changed or were saved back,
    /// because it would still hold the old labels.
    /// </summary>
    public async Task<AnnotationSaveResult?> SaveAnnotationsAsync()
    {
        if (IsBusy)
        {
            return null;
        }

        var outputFolder = await PromptForExportFolderAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            StatusText = "Export canceled before writing annotations.";
            return null;
        }

        ExportFolder = outputFolder;
        IsBusy = true;
        try
        {
            RememberCurrentEdits();
            StatusText = "Collecting matching annotations...";
            // Keep offset at zero and use a wide window so saving/downloading
            // works from the current set, not just the page currently on screen.
            var filter = BuildFilter();
            // This queries from offset 0 with no limit, so the save covers the whole filtered set
            // and not just the page on screen. Pending edits move records between classes as they
            // do on screen.
            var query = await Task.Run(() => QueryWithPendingEdits(pageSize: 0, offset: 0, filter)).ConfigureAwait(true);
            var editedAnnotations = _edits.Values.ToDictionary(
                edit => AnnotationCheckService.BuildRecordKey(edit.Record),
                edit => edit.CurrentAnnotation,
                StringComparer.OrdinalIgnoreCase);
            // Progress<string> posts messages back to the UI context where it was created.
            // Messages are shown only while the operation is running, so a late message cannot
            // overwrite the final report.
            var progress = new Progress<string>(message => { if (IsBusy) StatusText = message; });
            StatusText = $"Exporting {query.Records.Count} annotation crop(s)...";
            var saveResult = await Task.Run(() => _service.ExportAnnotations(
                new AnnotationExportRequest(
                    query.Records,
                    editedAnnotations,
                    outputFolder,
                    ExportManualImages: ExportManualImages,
                    ExportAutomatedImages: ExportPredictedImages,
                    SaveBackAnnotations: SaveBackAnnotations,
                    ExportSingleFolder: ExportSingleFolder,
                    DisplayParams: _displayParams,
                    CropSize: ParseCropSize(),
                    Progress: progress,
                    CancellationToken: default,
                    SquareOnly: SquareOnly,
                    RotationDegrees: ParseRotationDegrees()))).ConfigureAwait(true);
            StatusText = saveResult.Report;
            if (saveResult.ChangedAnnotations > 0 || SaveBackAnnotations)
            {
                _queryCache = null;
            }
            return saveResult;
        }
        catch (Exception ex)
        {
            StatusText = "Save failed: " + ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends every pending edit, with flags saying whether the label or the scope changed, to the
    /// service on a worker thread. Only keys the service reports as committed are removed from
    /// _edits, so anything else stays pending. When labels changed, the cache is dropped and the
    /// page reloads on the same index, reusing the visible previews.
    /// </summary>
    public async Task<AnnotationCommitResult?> CommitEditsAsync()
    {
        if (IsBusy)
        {
            return null;
        }

        RememberCurrentEdits();
        var pending = _edits.Values
            .Select(edit => new AnnotationSaveItem(
                edit.Record,
                edit.CurrentAnnotation,
                edit.AnnotationChanged,
                edit.CurrentScope,
                edit.ScopeChanged))
            .ToList();
        // With nothing pending, an empty result is returned without setting the busy flag.
        if (pending.Count == 0)
        {
            StatusText = "No annotation edits are waiting to be committed.";
            return new AnnotationCommitResult(0, 0, 0, Array.Empty<string>(), StatusText);
        }

        AnnotationCommitResult? result = null;
        var reload = false;
        IsBusy = true;
        try
        {
            StatusText = $"Committing {pending.Count} annotation edit(s)...";
            result = await Task.Run(() => _service.CommitAnnotationEdits(pending)).ConfigureAwait(true);
            foreach (var key in result.CommittedRecordKeys)
            {
                _edits.Remove(key);
            }

            if (result.ChangedAnnotations > 0)
            {
                _queryCache = null;
                reload = true;
            }

            StatusText = result.Report;
        }
        catch (Exception ex)
        {
            StatusText = "Commit edits failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RaiseCommitEditsStateChanged();
        }

        // The reload runs after the finally block so that LoadPageAsync's own IsBusy check does
        // not skip it. Edits are not re-read from tiles here, because those tiles still compare
        // against their pre-commit labels and would bring committed edits back. The commit report
        // replaces the load status unless the load failed.
        if (reload)
        {
            await LoadPageAsync(resetPage: false, rememberEdits: false, reuseVisiblePreviews: true).ConfigureAwait(true);
            if (result is not null && !StatusText.StartsWith("Load failed:", StringComparison.Ordinal))
            {
                StatusText = result.Report;
            }
        }

        return result;
    }

    /// <summary>
    /// Called by tiles on every change and after each load. It re-reads edits from the tiles,
    /// updates the selection count and command states, and adds class filter options. It rebuilds
    /// every tile's annotation menu only when the set of edited labels has changed, because the
    /// menu counts depend on that set.
    /// </summary>
    internal void OnTileChangedStateChanged()
    {
        var previousEffectiveClasses = _edits.Values
            .Select(edit => edit.CurrentAnnotation)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        RememberCurrentEdits();
        var currentEffectiveClasses = _edits.Values
            .Select(edit => edit.CurrentAnnotation)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ExportSelectionLabel));
        SyncEditedClassesToFilterOptions();
        ExportSelectionCommand.RaiseCanExecuteChanged();
        ClearSelectionCommand.RaiseCanExecuteChanged();
        SaveAnnotationsCommand.RaiseCanExecuteChanged();
        RaiseCommitEditsStateChanged();
        if (!previousEffectiveClasses.SetEquals(currentEffectiveClasses))
        {
            RefreshTileAnnotationOptions();
        }
    }

    public async Task AddAnnotationAsync(AnnotationCheckTileViewModel tile)
    {
        if (tile is null || tile.IsHeader)
        {
            return;
        }

        if (_dialogs is null)
        {
            StatusText = "Annotation editor is not available.";
            return;
        }

        var values = await _dialogs.ShowFieldEditorAsync(
                "Add annotation",
                new[] { ("Annotation", "") },
                onValidate: fields =>
                {
                    // Validation uses the normalized name. It rejects blanks and "Original", which
                    // the menu uses to return a tile to its saved label.
                    var result = fields.TryGetValue("Annotation", out var value)
                        ? AnnotationCatalog.NormalizeLabel(value)
                        : "";
                    if (result.Length == 0)
                    {
                        return "Enter an annotation name.";
                    }
                    if (string.Equals(result, "Original", StringComparison.OrdinalIgnoreCase))
                    {
                        return "\"Original\" is reserved for restoring the saved annotation.";
                    }
                    return null;
                },
                fieldToolTips: new Dictionary<string, string>
                {
                    ["Annotation"] = "Existing names are reused without regard to capitalization or extra spaces."
                }).ConfigureAwait(true);
        if (values is null || !values.TryGetValue("Annotation", out var annotation))
        {
            return;
        }

        AddCommonAnnotation(tile, annotation);
    }

    /// <summary>
    /// The catalog's Add receives the labels already in the menu and returns the label to use, plus
    /// whether the catalog changed. The catalog is saved only in that case. An empty label rejects
    /// the input. A failed save still selects the label and adds the failure to the status text.
    /// </summary>
    internal bool AddCommonAnnotation(AnnotationCheckTileViewModel tile, string annotation)
    {
        var knownLabels = BuildCurrentAnnotationOptions().Select(option => option.Label).ToArray();
        var saveCatalog = _annotationCatalog.Add(annotation, knownLabels, out var label);
        if (label.Length == 0)
        {
            StatusText = "Enter an annotation name.";
            return false;
        }

        var saveNote = saveCatalog ? SaveAnnotationCatalog("Added for this session") : "";
        RefreshTileAnnotationOptions();
        if (!tile.SelectAnnotation(label))
        {
            StatusText = $"Could not select annotation \"{label}\".";
            return false;
        }

        StatusText = saveCatalog
            ? $"Added and selected annotation \"{label}\".{saveNote}"
            : $"Selected existing annotation \"{label}\".";
        return true;
    }

    /// <summary>
    /// Removal is refused for labels missing from the catalog, labels with a usage count above zero
    /// (pending edits included), and required labels. Only an unused catalog label is removed,
    /// after which the menus are rebuilt.
    /// </summary>
    internal bool RemoveCommonAnnotation(string annotation)
    {
        var option = BuildCurrentAnnotationOptions()
            .FirstOrDefault(candidate => string.Equals(candidate.Label, annotation, StringComparison.OrdinalIgnoreCase));
        if (option is null || !option.IsCommon)
        {
            StatusText = "That annotation is not in the common catalog.";
            return false;
        }

        if (option.UsageCount > 0)
        {
            StatusText = $"\"{option.Label}\" is used in this set and cannot be removed from the menu.";
            return false;
        }

        if (AnnotationCatalog.IsRequiredLabel(option.Label))
        {
            StatusText = $"\"{option.Label}\" is a built-in annotation and always remains available.";
            return false;
        }

        if (!_annotationCatalog.Remove(option.Label))
        {
            return false;
        }

        var saveNote = SaveAnnotationCatalog("Removed for this session");
        RefreshTileAnnotationOptions();
        StatusText = $"Removed unused annotation \"{option.Label}\" from the common menu.{saveNote}";
        return true;
    }

    /// <summary>
    /// Returns an empty string on success, or a note that starts with a space for the status line.
    /// A failed save therefore never throws out of add or remove.
    /// </summary>
    private string SaveAnnotationCatalog(string failurePrefix)
    {
        try
        {
            _annotationCatalog.Save();
            return "";
        }
        catch (Exception ex)
        {
            return $" {failurePrefix}; catalog save failed: {ex.Message}";
        }
    }

    private void RefreshTileAnnotationOptions()
    {
        var options = BuildCurrentAnnotationOptions();
        foreach (var entry in Entries.Where(entry => !entry.IsHeader))
        {
            entry.SetOptions(options);
        }
    }

    private List<AnnotationOptionDefinition> BuildCurrentAnnotationOptions() =>
        BuildAnnotationOptions(ApplyPendingEditsToAllClasses());

    /// <summary>
    /// Turns whole-set class counts into counts as they would be after the pending edits. Each
    /// edited record moves one count from its saved label to its new label, floored at zero. For
    /// example, A:5 and B:2, with one record edited from A to C, give A:4, B:2, C:1. Labels resolve
    /// to catalog forms, "Original" is skipped, and first-seen order is kept.
    /// </summary>
    private List<(string Label, int Count)> ApplyPendingEditsToAllClasses()
    {
        var order = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var knownLabels = _allAnnotationClasses.Select(item => item.Label)
            .Concat(_annotationCatalog.Labels)
            .Concat(_edits.Values.Select(edit => edit.CurrentAnnotation))
            .ToArray();
        void Add(string annotation, int delta)
        {
            var label = _annotationCatalog.ResolveCanonical(annotation, knownLabels);
            if (label.Length == 0 || string.Equals(label, "Original", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!counts.ContainsKey(label))
            {
                order.Add(label);
                counts[label] = 0;
            }

            counts[label] = Math.Max(0, counts[label] + delta);
        }

        foreach (var (label, count) in _allAnnotationClasses)
        {
            Add(label, Math.Max(0, count));
        }

        // Without whole-set counts, the labels of the tiles on screen are counted instead, one
        // each.
        if (_allAnnotationClasses.Count == 0)
        {
            foreach (var entry in Entries.Where(entry => !entry.IsHeader))
            {
                Add(entry.EffectiveAnnotation, 1);
            }
        }

        foreach (var edit in _edits.Values)
        {
            if (!string.Equals(
                NormalizeAnnotationLabel(edit.Record.OriginalAnnotation),
                NormalizeAnnotationLabel(edit.CurrentAnnotation),
                StringComparison.OrdinalIgnoreCase))
            {
                Add(edit.Record.OriginalAnnotation, -1);
                Add(edit.CurrentAnnotation, 1);
            }
        }

        return order.Select(label => (label, counts[label])).ToList();
    }

    /// <summary>
    /// Adds unselected class filter options for labels that edits introduced, including changed
    /// tiles not yet stored in _edits, so a new label can be filtered on without a reload. Existing
    /// options are left untouched.
    /// </summary>
    private void SyncEditedClassesToFilterOptions()
    {
        foreach (var annotation in _edits.Values
            .Select(edit => edit.CurrentAnnotation)
            .Concat(Entries.Where(e => !e.IsHeader && e.IsChanged).Select(e => e.EffectiveAnnotation))
            .Select(NormalizeAnnotationLabel)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!AvailableClasses.Any(option => string.Equals(option.Label, annotation, StringComparison.OrdinalIgnoreCase)))
            {
                AvailableClasses.Add(new AnnotationFilterOptionViewModel(annotation, false, () => OnFilterOptionChanged(nameof(ClassesSummary), true)));
            }
        }

        OnPropertyChanged(nameof(ClassesSummary));
    }

    private void ClearSelection()
    {
        foreach (var tile in Entries.Where(e => !e.IsHeader))
        {
            tile.IsSelectedForExport = false;
        }

        StatusText = "Cleared annotation export selection.";
        OnTileChangedStateChanged();
    }

    /// <summary>
    /// Exports only the tiles ticked on the current page, always with both manual and automated
    /// images, whatever the export checkboxes say. Save-back, folder layout, crop size, square
    /// shape and rotation follow the current settings.
    /// </summary>
    private async Task ExportSelectedAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var selected = Entries.Where(e => !e.IsHeader && e.IsSelectedForExport && e.Record is not null).ToList();
        if (selected.Count == 0)
        {
            StatusText = "Nothing selected. Click tiles to select them for export, then export.";
            return;
        }

        var outputFolder = await PromptForExportFolderAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            StatusText = "Export canceled before writing annotations.";
            return;
        }

        ExportFolder = outputFolder;
        IsBusy = true;
        try
        {
            RememberCurrentEdits();
            // Source records carry the original folder/raft/paths, so reading and
            // saving back model results does not depend on what is rendered.
            var sources = selected.Select(tile => new AnnotationCheckSourceRecord(
                tile.Record!.Folder, tile.Record.Raft,
                tile.Record.OriginalAnnotation, tile.Record.ModelName, tile.Record.Note,
                tile.Record.IsPicked)).ToList();
            var editedAnnotations = _edits.Values.ToDictionary(
                edit => AnnotationCheckService.BuildRecordKey(edit.Record),
                edit => edit.CurrentAnnotation,
                StringComparer.OrdinalIgnoreCase);
            var progress = new Progress<string>(message => { if (IsBusy) StatusText = message; });
            StatusText = $"Exporting {sources.Count} selected annotation crop(s)...";
            var result = await Task.Run(() => _service.ExportAnnotations(
                new AnnotationExportRequest(
                    sources, editedAnnotations, outputFolder,
                    ExportManualImages: true, ExportAutomatedImages: true,
                    SaveBackAnnotations: SaveBackAnnotations, ExportSingleFolder: ExportSingleFolder,
                    DisplayParams: _displayParams, CropSize: ParseCropSize(),
                    Progress: progress, CancellationToken: default, SquareOnly: SquareOnly,
                    RotationDegrees: ParseRotationDegrees()))).ConfigureAwait(true);
            StatusText = result.Report;
            if (result.ChangedAnnotations > 0 || SaveBackAnnotations)
            {
                _queryCache = null;
            }
        }
        catch (Exception ex)
        {
            StatusText = "Export selection failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs in two busy phases around a confirmation dialog, and IsBusy is cleared while the dialog
    /// is open. Planning uses the cached full result for the current filter as candidates. After
    /// confirmation, the same filter, candidate list and timestamp are used to write the files.
    /// When no raft is eligible, only the plan report is shown.
    /// </summary>
    private async Task MakePickPlateAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var reloadAfterPick = false;
        string? pickReport = null;
        var filter = BuildFilter();
        // The timestamp is taken once, so the paths previewed in the dialog match the files that
        // are written.
        var cmsTimestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        IReadOnlyList<AnnotationCheckSourceRecord> pickCandidateRecords = Array.Empty<AnnotationCheckSourceRecord>();
        PickPlatePlan plan;
        IsBusy = true;
        try
        {
            RememberCurrentEdits();
            StatusText = "Planning pick plate from current annotation filter...";
            var cmsPickRoot = InitialCmsPickListFolder();
            var planning = await Task.Run(() =>
            {
                var broad = GetCachedFullQuery(filter);
                var preview = _service.PreviewPickPlate(new PickPlateRequest(
                    _folders,
                    filter,
                    IncludePickedRafts,
                    WellsPerPlate: 96,
                    OutputFolder: null,
                    CmsPickListRoot: cmsPickRoot,
                    PickPlateName: null,
                    CmsTimestamp: cmsTimestamp,
                    CandidateRecords: broad.Records));
                return (Plan: preview, Records: broad.Records);
            }).ConfigureAwait(true);
            plan = planning.Plan;
            pickCandidateRecords = planning.Records;
        }
        catch (Exception ex)
        {
            StatusText = "Pick plate planning failed: " + ex.Message;
            return;
        }
        finally
        {
            IsBusy = false;
        }

        if (plan.EligibleRafts == 0)
        {
            StatusText = plan.Report;
            return;
        }

        var confirmation = await PromptForPickPlateConfirmationAsync(plan, cmsTimestamp).ConfigureAwait(true);
        if (confirmation is null)
        {
            StatusText = "Pick plate canceled before writing files.";
            return;
        }

        // The CMS copy folder is saved to settings before writing, and only when it differs from
        // the stored value.
        SaveCmsPickListFolderSetting(confirmation.CmsPickListRoot);

        IsBusy = true;
        try
        {
            StatusText = "Creating pick plate from current annotation filter...";
            var result = await Task.Run(() => _service.MakePickPlate(new PickPlateRequest(
                _folders,
                filter,
                IncludePickedRafts,
                WellsPerPlate: 96,
                OutputFolder: confirmation.OutputFolder,
                CmsPickListRoot: confirmation.CmsPickListRoot,
                PickPlateName: confirmation.PickPlateName,
                CmsTimestamp: cmsTimestamp,
                CandidateRecords: pickCandidateRecords))).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(result.OutputFolder))
            {
                ExportFolder = result.OutputFolder!;
            }

            StatusText = result.Report;
            pickReport = result.Report;
            // Picked records are removed from the cached result rather than dropping the cache, so
            // the reload needs no full re-query. The reload starts from the first page, and the
            // pick report is then shown again over the load status.
            RemovePickedRecordsFromQueryCache(result.Records);
            if (result.RaftsWritten > 0)
            {
                reloadAfterPick = true;
            }
        }
        catch (Exception ex)
        {
            StatusText = "Pick plate failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        if (reloadAfterPick)
        {
            await LoadPageAsync(resetPage: true).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(pickReport))
            {
                StatusText = pickReport;
            }
        }
    }

    /// <summary>
    /// Removes picked records from the cached full result by record key and drops their pending
    /// edits. It rebuilds class counts from saved labels, lowers FilteredCount and raises
    /// PickedCount by the number removed. For example, 120 filtered with 8 picked leaves 112 and
    /// PickedCount + 8. Returns 0 when there is no cache or nothing matched.
    /// </summary>
    private int RemovePickedRecordsFromQueryCache(IReadOnlyList<AnnotationCheckSourceRecord> pickedRecords)
    {
        if (_queryCache is null || pickedRecords.Count == 0)
        {
            return 0;
        }

        var pickedKeys = pickedRecords
            .Select(BuildRecordKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (pickedKeys.Count == 0)
        {
            return 0;
        }

        var cached = _queryCache.Result;
        var remainingRecords = cached.Records
            .Where(record => !pickedKeys.Contains(BuildRecordKey(record)))
            .ToList();
        var removed = cached.Records.Count - remainingRecords.Count;
        if (removed == 0)
        {
            return 0;
        }

        foreach (var key in pickedKeys)
        {
            _edits.Remove(key);
        }

        var filteredCount = Math.Max(0, cached.FilteredCount - removed);
        _queryCache = _queryCache with
        {
            Result = cached with
            {
                Records = remainingRecords,
                Classes = BuildClassesFromSources(remainingRecords),
                Report = $"{filteredCount}/{cached.TotalFound} annotations matched.",
                FilteredCount = filteredCount,
                PickedCount = cached.PickedCount + removed
            }
        };
        return removed;
    }

    /// <summary>
    /// Asks for confirmation only when a dialog service exists; otherwise it goes straight on. The
    /// filter is forced to include picked rafts, so the request covers them even while the view
    /// hides them. The page reloads from the start only when something was cleared.
    /// </summary>
    private async Task ClearPickedAsync()
    {
        if (IsBusy)
        {
            return;
        }

        if (_dialogs is not null && !await _dialogs.ConfirmAsync(
                "Clear Picked Markers",
                "Clear picked markers from annotations matching the current filter? This edits the saved ImageCheck XML; it does not delete files from the Pick folder.",
                "OK",
                "Cancel").ConfigureAwait(true))
        {
            StatusText = "Clear picked canceled.";
            return;
        }

        var reload = false;
        IsBusy = true;
        try
        {
            RememberCurrentEdits();
            var filter = BuildFilter() with { IncludePicked = true };
            var result = await Task.Run(() => _service.ClearPicked(new PickPlateRequest(
                _folders,
                filter,
                IncludePickedRafts: true))).ConfigureAwait(true);
            StatusText = result.Report;
            if (result.AnnotationsCleared > 0)
            {
                _queryCache = null;
            }
            reload = result.AnnotationsCleared > 0;
        }
        catch (Exception ex)
        {
            StatusText = "Clear picked failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        if (reload)
        {
            await LoadPageAsync(resetPage: true).ConfigureAwait(true);
        }
    }

    private async Task ExportJsonAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            var path = await PromptForExportJsonPathAsync().ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "Export JSON canceled.";
                return;
            }

            // The .json extension is added when missing, so the saved file always carries it.
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                path += ".json";
            }

            CreateExportSettings().Save(path);
            StatusText = "Annotation export settings JSON: " + path;
        }
        catch (Exception ex)
        {
            StatusText = "Export JSON failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Without a dialog service, the current folder (or the platform default with ReSave appended)
    /// is returned directly and exports go ahead without prompting.
    /// </summary>
    private async Task<string?> PromptForExportFolderAsync()
    {
        var initial = string.IsNullOrWhiteSpace(ExportFolder)
            ? Path.Combine(Store_Validation_Parameters.GetPlatformDefaultFolder(), "ReSave")
            : ExportFolder;
        return _dialogs is null ? initial : await _dialogs.PickFolderAsync("Choose annotation export folder", initial);
    }

    private async Task<string?> PromptForExportJsonPathAsync()
    {
        var initial = string.IsNullOrWhiteSpace(ExportFolder) ? Store_Validation_Parameters.GetPlatformDefaultFolder() : ExportFolder;
        var name = "AnnotationExport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
        if (_dialogs is null)
        {
            return Path.Combine(initial, name);
        }

        return await _dialogs.SaveFileAsync("Export annotation settings JSON", name, initial, "JSON", new[] { "json" }).ConfigureAwait(true);
    }

    /// <summary>
    /// Copies the wells, classes, FOVs, raft IDs, origins and per-well cap from the current
    /// controls. Random order, the picked, fiducial and visibility options are not included.
    /// </summary>
    private AnnotationExportSettings CreateExportSettings() => new()
    {
        OutputFolder = ExportFolder,
        ExportedFrom = _folders.FirstOrDefault()?.FullPath ?? "",
        ExportManualImages = ExportManualImages,
        ExportAutomatedImages = ExportPredictedImages,
        SaveBackAnnotations = SaveBackAnnotations,
        ExportSingleFolder = ExportSingleFolder,
        SquareOnly = SquareOnly,
        RotationDegrees = ParseRotationDegrees(),
        CropSize = ParseCropSize(),
        Wells = SelectedLabels(AvailableWells),
        Classes = SelectedLabels(AvailableClasses),
        Fovs = ParseIntSelection(FovFilterText),
        RaftIds = ParseStringSelection(RaftFilterText),
        Origins = SelectedLabels(AvailableOrigins),
        MaxPerWell = ParseMaxPerWell()
    };

    /// <summary>
    /// Returns the saved CMS folder if there is one; otherwise it asks once and stores the choice.
    /// Returns null when there is no dialog or no folder is chosen. A failed settings save still
    /// returns the chosen folder.
    /// </summary>
    private async Task<string?> EnsureCmsPickListFolderAsync()
    {
        var existing = _settings.CmsPickListFolder?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        if (_dialogs is null)
        {
            return null;
        }

        var selected = await _dialogs.PickFolderAsync(
            "Choose CMS pick-list copy folder",
            Store_Validation_Parameters.GetDefaultCmsPickListFolder()).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(selected))
        {
            return null;
        }

        _settings.CmsPickListFolder = selected.Trim();
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            StatusText = "CMS pick folder selected but could not be saved: " + ex.Message;
        }

        return _settings.CmsPickListFolder;
    }

    private string InitialCmsPickListFolder()
    {
        var existing = _settings.CmsPickListFolder?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        return Store_Validation_Parameters.GetDefaultCmsPickListFolder();
    }

    private void SaveCmsPickListFolderSetting(string? folder)
    {
        var trimmed = folder?.Trim() ?? "";
        if (string.Equals(_settings.CmsPickListFolder?.Trim() ?? "", trimmed, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.CmsPickListFolder = trimmed;
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            StatusText = "CMS pick folder selected but could not be saved: " + ex.Message;
        }
    }

    /// <summary>
    /// The summary and file-list fields are recomputed from the three editable fields on every
    /// change, and OK stays blocked until the name and local folder pass validation. Without a
    /// dialog service, the plan's own name and folders are accepted as they are.
    /// </summary>
    private async Task<PickPlateConfirmation?> PromptForPickPlateConfirmationAsync(
        PickPlatePlan plan,
        string cmsTimestamp)
    {
        var initial = BuildPickPlateConfirmation(plan, plan.PickPlateName, plan.OutputFolder, plan.CmsPickListRoot, cmsTimestamp);
        if (_dialogs is null)
        {
            return initial;
        }

        var fields = new List<(string, string)>
        {
            ("Pick Plate Name", initial.PickPlateName),
            ("Local Pick Folder", initial.OutputFolder),
            ("CMS Pick-List Copy Folder", initial.CmsPickListRoot),
            ("Pick Plate Summary", initial.Summary),
            ("Output Files", initial.Files)
        };
        var values = await _dialogs.ShowFieldEditorAsync(
                "Review Pick Plate",
                fields,
                onChanged: (current, write) =>
                {
                    var updated = BuildPickPlateConfirmation(
                        plan,
                        Value(current, "Pick Plate Name"),
                        Value(current, "Local Pick Folder"),
                        Value(current, "CMS Pick-List Copy Folder"),
                        cmsTimestamp);
                    write("Pick Plate Summary", updated.Summary);
                    write("Output Files", updated.Files);
                },
                onValidate: current =>
                {
                    var message = ValidatePickPlateConfirmation(
                        plan,
                        Value(current, "Pick Plate Name"),
                        Value(current, "Local Pick Folder"));
                    return string.IsNullOrWhiteSpace(message) ? null : message;
                }).ConfigureAwait(true);
        if (values is null)
        {
            return null;
        }

        return BuildPickPlateConfirmation(
            plan,
            Value(values, "Pick Plate Name"),
            Value(values, "Local Pick Folder"),
            Value(values, "CMS Pick-List Copy Folder"),
            cmsTimestamp);
    }

    /// <summary>
    /// Derives the sub-plate number from the typed name relative to the plan's base name. File
    /// paths are previewed only when the plan has records, the number is positive and a local
    /// folder is set; otherwise placeholder text is listed.
    /// </summary>
    private static PickPlateConfirmation BuildPickPlateConfirmation(
        PickPlatePlan plan,
        string pickPlateName,
        string outputFolder,
        string cmsPickListRoot,
        string cmsTimestamp)
    {
        pickPlateName = pickPlateName?.Trim() ?? "";
        outputFolder = outputFolder?.Trim() ?? "";
        cmsPickListRoot = cmsPickListRoot?.Trim() ?? "";
        var pickPlateBase = PickPlateBase(plan.PickPlateName);
        var subPlate = TryParsePickPlateSubPlate(pickPlateName, pickPlateBase, out var parsedSubPlate) ? parsedSubPlate : 0;
        var localTxt = string.IsNullOrWhiteSpace(pickPlateName) || string.IsNullOrWhiteSpace(outputFolder)
            ? ""
            : Path.Combine(outputFolder, pickPlateName + ".txt");

        IReadOnlyList<string> localPlateMaps = Array.Empty<string>();
        IReadOnlyList<string> cmsPlateMaps = Array.Empty<string>();
        var localPrepMap = "";
        var experimentPrepMap = "";
        if (plan.Records.Count > 0 && subPlate > 0 && !string.IsNullOrWhiteSpace(outputFolder))
        {
            var fiviD = plan.Records[0].Folder.FIViD;
            // The experiment root is two levels above the plan's prep-map file; it is null when
            // there is no prep map.
            var experimentRoot = ExperimentRootFromPrepMap(plan.ExperimentPrepMapPath);
            var paths = CmsPickListExporter.PreviewPaths(
                BuildCmsRows(plan.Records, subPlate),
                pickPlateName!,
                outputFolder,
                fiviD,
                cmsPickListRoot,
                experimentRoot,
                cmsTimestamp);
            localPlateMaps = paths.LocalPlateMapPaths;
            cmsPlateMaps = paths.MachinePlateMapPaths;
            localPrepMap = paths.LocalPrepMapPath;
            experimentPrepMap = paths.ExperimentPrepMapPath;
        }

        var summary =
            $"Name: {pickPlateName}{Environment.NewLine}" +
            $"Rafts: {plan.EligibleRafts} will be written, using the first {plan.WellsPerPlate} eligible CMS raft(s) in the current filter order.{Environment.NewLine}" +
            $"Include picked: {(plan.Records.Any(r => r.IsPicked) ? "some picked rafts are included" : "no picked rafts in this plan")}{Environment.NewLine}" +
            $"Rinse well: no rinse-well option is currently wired into this pick-plate flow.";

        var files = new List<string>
        {
            "Intermediate pick-list TXT:",
            string.IsNullOrWhiteSpace(localTxt) ? "(set a pick plate name and local folder)" : localTxt,
            "",
            "CMS plate-map XLSX:"
        };
        files.AddRange(localPlateMaps.Count == 0 ? new[] { "(none planned)" } : localPlateMaps);
        files.Add("");
        files.Add("CMS machine copy:");
        files.AddRange(cmsPlateMaps.Count == 0 ? new[] { "(none; leave blank to skip or choose the copy folder)" } : cmsPlateMaps);
        files.Add("");
        files.Add("NGS prep-map TXT:");
        files.Add(string.IsNullOrWhiteSpace(localPrepMap) ? "(none planned)" : localPrepMap);
        if (!string.IsNullOrWhiteSpace(experimentPrepMap))
        {
            files.Add("");
            files.Add("Experiment prep-map copy:");
            files.Add(experimentPrepMap);
        }

        return new PickPlateConfirmation(pickPlateName!, outputFolder, cmsPickListRoot, summary, string.Join(Environment.NewLine, files));
    }

    /// <summary>
    /// Returns an empty string when valid. Checks run in order: folder, name present, legal
    /// file-name characters, then the base-plus-P-number form.
    /// </summary>
    private static string ValidatePickPlateConfirmation(PickPlatePlan plan, string pickPlateName, string outputFolder)
    {
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            return "Choose a local Pick folder.";
        }

        if (string.IsNullOrWhiteSpace(pickPlateName))
        {
            return "Enter a pick plate name.";
        }

        if (pickPlateName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return "Pick plate name cannot contain path separators or invalid filename characters.";
        }

        var pickPlateBase = PickPlateBase(plan.PickPlateName);
        if (!TryParsePickPlateSubPlate(pickPlateName.Trim(), pickPlateBase, out _))
        {
            return "Pick plate name must look like " + pickPlateBase + "P#.";
        }

        return "";
    }

    /// <summary>
    /// Builds one row per record in plan order, numbered from 1. A blank saved label is written as
    /// "Original", and the same label fills both annotation columns.
    /// </summary>
    private static IReadOnlyList<CmsPickListRow> BuildCmsRows(
        IReadOnlyList<AnnotationCheckSourceRecord> records,
        int subPlate)
    {
        return records
            .Select((record, index) =>
            {
                var annotation = string.IsNullOrWhiteSpace(record.OriginalAnnotation) ? "Original" : record.OriginalAnnotation.Trim();
                return new CmsPickListRow(
                    record.Folder.PlateIndex,
                    record.Raft.RaftID ?? "",
                    annotation,
                    annotation,
                    (index + 1).ToString(CultureInfo.InvariantCulture),
                    "UNK",
                    subPlate.ToString(CultureInfo.InvariantCulture),
                    record.ModelName ?? "",
                    CmsPickListExporter.FormatSourceName(
                        record.Raft.PlateID ?? record.Folder.PlateID,
                        record.Raft.WellLabel));
            })
            .ToArray();
    }

    /// <summary>
    /// Cuts at the last uppercase 'P' unless it is the first character. "Run5P3" gives "Run5",
    /// while "P3" or a name without 'P' comes back whole.
    /// </summary>
    private static string PickPlateBase(string? pickPlateName)
    {
        if (string.IsNullOrWhiteSpace(pickPlateName))
        {
            return "";
        }

        var marker = pickPlateName.LastIndexOf('P');
        return marker > 0 ? pickPlateName[..marker] : pickPlateName;
    }

    /// <summary>
    /// The name must start with the base (ignoring case), may have a P after it, and must end in
    /// plain digits above zero. NumberStyles.None rejects signs and separators. With base "Run5",
    /// "run5p12" gives 12, while "Run5P0" and "Run5Px" fail.
    /// </summary>
    private static bool TryParsePickPlateSubPlate(string pickPlateName, string pickPlateBase, out int subPlate)
    {
        subPlate = 0;
        if (string.IsNullOrWhiteSpace(pickPlateName) || string.IsNullOrWhiteSpace(pickPlateBase) ||
            !pickPlateName.StartsWith(pickPlateBase, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = pickPlateName[pickPlateBase.Length..].Trim();
        if (suffix.StartsWith("P", StringComparison.OrdinalIgnoreCase))
        {
            suffix = suffix[1..].Trim();
        }

        return int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out subPlate) && subPlate > 0;
    }

    /// <summary>
    /// Goes two levels above the prep map's folder: a map at root/x/y/map.txt gives root. Returns
    /// null when the path or a parent is missing.
    /// </summary>
    private static string? ExperimentRootFromPrepMap(string? prepMapPath)
    {
        if (string.IsNullOrWhiteSpace(prepMapPath))
        {
            return null;
        }

        var dir = Path.GetDirectoryName(prepMapPath);
        if (string.IsNullOrWhiteSpace(dir))
        {
            return null;
        }

        var dirInfo = new DirectoryInfo(dir);
        return dirInfo.Parent?.Parent?.FullName;
    }

    private static string Value(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) ? value : "";

    /// <summary>
    /// Positive values are clamped to 32–1024, so 10 gives 32 and 2000 gives 1024. Blank,
    /// non-numeric, zero or negative input gives 128.
    /// </summary>
    private int ParseCropSize()
    {
        return int.TryParse(CropSizeText, out var value) && value > 0
            ? Math.Clamp(value, 32, 1024)
            : 128;
    }

    private int ParseRotationDegrees()
    {
        return int.TryParse(RotationDegreesText, out var value)
            ? AnnotationExportSettings.NormalizeRotationDegrees(value)
            : 0;
    }

    /// <summary>
    /// Positive values are clamped to at most 5000; anything else falls back to the settings page
    /// size.
    /// </summary>
    private int ParsePageSize()
    {
        return int.TryParse(PageSizeText, out var value) && value > 0
            ? Math.Clamp(value, 1, 5000)
            : _maxToLoad;
    }

    /// <summary>
    /// Zero means no per-well cap. That is what blank, non-numeric or non-positive text gives, and
    /// values above 5000 are cut to 5000.
    /// </summary>
    private int ParseMaxPerWell()
    {
        return int.TryParse(MaxPerWellText, out var value) && value > 0
            ? Math.Clamp(value, 1, 5000)
            : 0;
    }

    /// <summary>
    /// Returns 0, meaning no visibility limit, when the requirement is off or the text does not
    /// parse; otherwise the value is kept within 0–100.
    /// </summary>
    private int ParseMinimumRaftVisiblePercent()
    {
        if (!RequireMinimumRaftVisibility ||
            !int.TryParse(MinimumRaftVisiblePercentText, out var value))
        {
            return 0;
        }

        return Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// An empty selection becomes null, meaning that field is not restricted. The fiducial options
    /// take effect only while the master switch is on.
    /// </summary>
    private AnnotationFilter BuildFilter() => new()
    {
        Wells = SelectedLabels(AvailableWells),
        Classes = SelectedLabels(AvailableClasses),
        Fovs = ParseIntSelection(FovFilterText),
        RaftIds = ParseStringSelection(RaftFilterText),
        Origins = SelectedLabels(AvailableOrigins),
        MaxPerWell = ParseMaxPerWell(),
        Randomize = _randomizeResults,
        RandomSeed = _randomSeed,
        IncludePicked = IncludePickedRafts,
        ExcludeLetterFiducials = ExcludeFiducials && ExcludeLetterFiducials,
        ExcludeDotFiducials = ExcludeFiducials && ExcludeDotFiducials,
        MinimumRaftVisiblePercent = ParseMinimumRaftVisiblePercent()
    };

    /// <summary>
    /// Covers the folder list and every filter field. List values are trimmed, blanks are dropped
    /// and the rest is sorted case-insensitively, so picking the same wells in another order reuses
    /// the cache. Each part ends in a newline, which keeps fields apart.
    /// </summary>
    private string BuildQueryCacheKey(AnnotationFilter filter)
    {
        var sb = new System.Text.StringBuilder();
        AppendCachePart(sb, "folders", _folders.Select(f => f.FullPath ?? f.PlateID ?? ""));
        AppendCachePart(sb, "wells", filter.Wells);
        AppendCachePart(sb, "classes", filter.Classes);
        AppendCachePart(sb, "fovs", filter.Fovs?.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        AppendCachePart(sb, "rafts", filter.RaftIds);
        AppendCachePart(sb, "origins", filter.Origins);
        sb.Append("max=").Append(filter.MaxPerWell.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("includePicked=").Append(filter.IncludePicked).Append('\n');
        sb.Append("excludeLetterFiducials=").Append(filter.ExcludeLetterFiducials).Append('\n');
        sb.Append("excludeDotFiducials=").Append(filter.ExcludeDotFiducials).Append('\n');
        sb.Append("minimumRaftVisible=").Append(filter.MinimumRaftVisiblePercent.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("random=").Append(filter.Randomize).Append(':').Append(filter.RandomSeed.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("legacy=").Append(filter.LegacySearchText ?? "").Append('\n');
        return sb.ToString();
    }

    private static void AppendCachePart(System.Text.StringBuilder sb, string name, IEnumerable<string>? values)
    {
        sb.Append(name).Append('=');
        if (values is not null)
        {
            foreach (var value in values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
            {
                // Backslashes are doubled and '|' is escaped before each value is closed with '|'.
                // A value containing '|' therefore cannot pass for two values: "a|b" becomes
                // "a\|b|".
                sb.Append(value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("|", "\\|", StringComparison.Ordinal)).Append('|');
            }
        }
        sb.Append('\n');
    }

    private void SetRandomized(bool value)
    {
        if (_randomizeResults == value)
        {
            return;
        }

        _randomizeResults = value;
        OnPropertyChanged(nameof(PageDisplay));
    }

    /// <summary>
    /// Keeps the first maxPerWell records for each plate and well, in input order, and drops the
    /// rest. With cap 2, wells A1, A1, A1, B1 keep A1, A1, B1. A cap of 0 or less returns every
    /// record.
    /// </summary>
    private static List<AnnotationCheckSourceRecord> ApplyMaxPerWellToSources(
        IEnumerable<AnnotationCheckSourceRecord> records,
        int maxPerWell)
    {
        if (maxPerWell <= 0)
        {
            return records.ToList();
        }

        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var capped = new List<AnnotationCheckSourceRecord>();
        foreach (var record in records)
        {
            // The unit separator keeps plate and well apart, so plate "A" with well "11" and plate
            // "A1" with well "1" stay distinct.
            var key = $"{record.Folder.PlateID}\u001f{record.Raft.WellLabel}";
            counts.TryGetValue(key, out var seen);
            if (seen < maxPerWell)
            {
                counts[key] = seen + 1;
                capped.Add(record);
            }
        }

        return capped;
    }

    /// <summary>
    /// Counts by saved label, ignoring pending edits, sorted by count descending and then by label.
    /// </summary>
    private static IReadOnlyList<(string Label, int Count)> BuildClassesFromSources(
        IReadOnlyList<AnnotationCheckSourceRecord> records) =>
        records
            .GroupBy(record => NormalizeAnnotationLabel(record.OriginalAnnotation), StringComparer.OrdinalIgnoreCase)
            .Select(group => (Label: group.Key, Count: group.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private string EffectiveAnnotationFor(AnnotationCheckSourceRecord record)
    {
        var key = BuildRecordKey(record);
        return _edits.TryGetValue(key, out var edit)
            ? NormalizeAnnotationLabel(edit.CurrentAnnotation)
            : NormalizeAnnotationLabel(record.OriginalAnnotation);
    }

    /// <summary>
    /// Adds pending edited labels to the service's class list, with blanks turning into "Original",
    /// duplicates removed case-insensitively and the result sorted.
    /// </summary>
    private IReadOnlyList<string> MergeAvailableClassesWithPendingEdits(IReadOnlyList<string> classes)
    {
        return classes
            .Concat(_edits.Values.Select(edit => edit.CurrentAnnotation))
            .Select(NormalizeAnnotationLabel)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void RefreshFilterOptions(IReadOnlyList<string> wells, IReadOnlyList<string> classes)
    {
        // Rebuilding the lists can raise selection callbacks. The flag keeps those from scheduling
        // a reload during a load, and the summaries are raised once afterwards.
        _suppressFilterAutoRefresh = true;
        try
        {
            SyncOptions(AvailableWells, wells, () => OnFilterOptionChanged(nameof(WellsSummary), true));
            SyncOptions(AvailableClasses, classes, () => OnFilterOptionChanged(nameof(ClassesSummary), true));
        }
        finally
        {
            _suppressFilterAutoRefresh = false;
        }

        OnPropertyChanged(nameof(WellsSummary));
        OnPropertyChanged(nameof(ClassesSummary));
    }

    private void OnFilterOptionChanged(string summaryPropertyName, bool autoRefresh)
    {
        OnPropertyChanged(summaryPropertyName);
        if (autoRefresh)
        {
            ScheduleFilterAutoRefresh();
        }
    }

    /// <summary>
    /// Debounces filter changes. Each call cancels the previous pending refresh and starts a new
    /// 250 ms wait, so only the last change in the window reloads from the first page on the UI
    /// thread. If a load is running at that moment, nothing happens, and _pendingFilterAutoRefresh
    /// stays set so the IsBusy setter schedules it again.
    /// </summary>
    private void ScheduleFilterAutoRefresh()
    {
        if (_suppressFilterAutoRefresh)
        {
            return;
        }

        _pendingFilterAutoRefresh = true;
        _filterRefreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _filterRefreshCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(FilterAutoRefreshDelayMs, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (cts.IsCancellationRequested || IsBusy)
                    {
                        return;
                    }

                    _pendingFilterAutoRefresh = false;
                    // The field is cleared only if no newer refresh has replaced this token.
                    if (ReferenceEquals(_filterRefreshCts, cts))
                    {
                        _filterRefreshCts = null;
                    }

                    if (!cts.IsCancellationRequested)
                    {
                        await LoadPageAsync(resetPage: true);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // A newer filter selection replaced this refresh.
            }
        }, cts.Token);
    }

    /// <summary>
    /// Raft is always offered; the other scopes appear only when the result reports them, in a
    /// fixed order. A default that is no longer offered falls back to Raft. The property change is
    /// raised only when the list actually differs.
    /// </summary>
    internal void RefreshDefaultScopeOptions(IReadOnlyList<ImageCheckScope> availableScopes)
    {
        var allScopes = new[]
        {
            ImageCheckScope.Raft,
            ImageCheckScope.Well,
            ImageCheckScope.FOV,
            ImageCheckScope.Cell,
            ImageCheckScope.Row,
            ImageCheckScope.Column,
            ImageCheckScope.Plate
        };
        var available = (availableScopes ?? Array.Empty<ImageCheckScope>()).ToHashSet();
        var next = allScopes.Where(scope => scope == ImageCheckScope.Raft || available.Contains(scope)).ToArray();
        if (!next.Contains(DefaultScope))
        {
            DefaultScope = ImageCheckScope.Raft;
        }

        if (_defaultScopeOptions.SequenceEqual(next))
        {
            return;
        }

        _defaultScopeOptions = next;
        OnPropertyChanged(nameof(DefaultScopeOptions));
    }

    /// <summary>
    /// Rebuilds the options from the new values and keeps the selection of labels that are still
    /// present. Selections of labels missing from the new list are lost.
    /// </summary>
    private static void SyncOptions(
        ObservableCollection<AnnotationFilterOptionViewModel> target,
        IReadOnlyList<string> values,
        Action onChanged)
    {
        var selected = target.Where(o => o.IsSelected).Select(o => o.Label).ToHashSet(StringComparer.OrdinalIgnoreCase);
        target.Clear();
        foreach (var value in values)
        {
            target.Add(new AnnotationFilterOptionViewModel(value, selected.Contains(value), onChanged));
        }
    }

    private static string[]? SelectedLabels(IReadOnlyList<AnnotationFilterOptionViewModel> options)
    {
        var selected = options.Where(o => o.IsSelected).Select(o => o.Label).ToArray();
        return selected.Length == 0 ? null : selected;
    }

    /// <summary>
    /// Shows "Wells: All" with no selection, names up to two labels ("Wells: A1, B2"), and gives a
    /// count from three on ("Wells: 3 selected").
    /// </summary>
    private static string BuildSelectionSummary(IReadOnlyList<AnnotationFilterOptionViewModel> options, string label)
    {
        var selected = options.Where(o => o.IsSelected).Select(o => o.Label).ToList();
        if (selected.Count == 0)
        {
            return label + ": All";
        }

        if (selected.Count <= 2)
        {
            return label + ": " + string.Join(", ", selected);
        }

        return label + ": " + selected.Count + " selected";
    }

    /// <summary>
    /// Accepts numbers and ranges separated by commas, semicolons or spaces, reading '-' and '...'
    /// as '..'. Ranges may run backwards, values below 1 are dropped, and the result is sorted
    /// without duplicates. For example, "3, 7-5, 0" gives 3, 5, 6, 7. Unparsable parts are skipped,
    /// and null is returned when nothing valid remains.
    /// </summary>
    private static int[]? ParseIntSelection(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var values = new SortedSet<int>();
        var normalized = text
            .Replace("...", "..", StringComparison.Ordinal)
            .Replace("-", "..", StringComparison.Ordinal);
        foreach (var part in normalized.Split(new[] { ',', ';', ' ' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var range = part.Split("..", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (range.Length == 2 && int.TryParse(range[0], out var start) && int.TryParse(range[1], out var end))
            {
                if (end < start)
                {
                    (start, end) = (end, start);
                }

                for (var i = start; i <= end; i++)
                {
                    if (i > 0)
                    {
                        values.Add(i);
                    }
                }
            }
            else if (range.Length == 1 && int.TryParse(range[0], out var single) && single > 0)
            {
                values.Add(single);
            }
        }

        return values.Count == 0 ? null : values.ToArray();
    }

    /// <summary>
    /// Splits on commas, semicolons and '|', trims each part, and removes duplicates
    /// case-insensitively; returns null when nothing remains.
    /// </summary>
    private static string[]? ParseStringSelection(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var values = text.Split(new[] { ',', ';', '|' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return values.Length == 0 ? null : values;
    }

    /// <summary>
    /// A blank or null label counts as "Original", the name used for the saved annotation
    /// everywhere else in this class.
    /// </summary>
    private static string NormalizeAnnotationLabel(string? annotation)
        => string.IsNullOrWhiteSpace(annotation) ? "Original" : annotation.Trim();

    /// <summary>
    /// Builds the right-click menu: "Original" first in shortcut slot 0, then labels in a
    /// remembered order. The first time a label is used, it moves to just after the other used
    /// labels and keeps that place afterwards. Shortcuts of used labels therefore do not shift as
    /// counts change, and unused catalog labels follow them. Labels gone from both counts and
    /// catalog are forgotten.
    /// </summary>
    internal List<AnnotationOptionDefinition> BuildAnnotationOptions(IReadOnlyList<(string Label, int Count)> classes)
    {
        var requestedLabels = classes
            .Select(c => c.Label)
            .ToArray();
        var orderedLabels = new List<string>();
        var usageCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in classes)
        {
            var canonical = _annotationCatalog.ResolveCanonical(item.Label, requestedLabels);
            if (canonical.Length == 0 || string.Equals(canonical, "Original", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!usageCounts.ContainsKey(canonical))
            {
                orderedLabels.Add(canonical);
                usageCounts[canonical] = 0;
            }

            usageCounts[canonical] += Math.Max(0, item.Count);
        }

        foreach (var label in _annotationCatalog.Labels)
        {
            if (!usageCounts.ContainsKey(label))
            {
                orderedLabels.Add(label);
                usageCounts[label] = 0;
            }
        }

        var requestedLabelSet = orderedLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _annotationOptionOrder.RemoveAll(label => !requestedLabelSet.Contains(label));
        _activatedAnnotationOptions.RemoveWhere(label => !requestedLabelSet.Contains(label));

        foreach (var label in orderedLabels.Where(label => usageCounts[label] > 0))
        {
            var existingIndex = _annotationOptionOrder.FindIndex(candidate =>
                string.Equals(candidate, label, StringComparison.OrdinalIgnoreCase));
            if (!_activatedAnnotationOptions.Contains(label))
            {
                if (existingIndex >= 0)
                {
                    _annotationOptionOrder.RemoveAt(existingIndex);
                }

                // For example, order [A, B, C] with A and B already used: a newly used D goes to
                // index 2, giving [A, B, D, C].
                var insertIndex = _annotationOptionOrder.FindIndex(candidate => !_activatedAnnotationOptions.Contains(candidate));
                if (insertIndex < 0)
                {
                    insertIndex = _annotationOptionOrder.Count;
                }

                _annotationOptionOrder.Insert(insertIndex, label);
                _activatedAnnotationOptions.Add(label);
            }
        }

        foreach (var label in orderedLabels)
        {
            if (!_annotationOptionOrder.Contains(label, StringComparer.OrdinalIgnoreCase))
            {
                _annotationOptionOrder.Add(label);
            }
        }

        var options = new List<AnnotationOptionDefinition>
        {
            new("Original", 0, false, '0')
        };
        // IsCommon is true for labels in the catalog; RemoveCommonAnnotation refuses labels
        // without it. Shortcuts come from the final position of each option.
        options.AddRange(_annotationOptionOrder.Select(label => new AnnotationOptionDefinition(
            label,
            usageCounts[label],
            _annotationCatalog.Labels.Contains(label, StringComparer.OrdinalIgnoreCase),
            null)));
        return options.Select((option, index) => option with
        {
            Shortcut = AnnotationOptionDefinition.ShortcutForIndex(index)
        }).ToList();
    }

    /// <summary>
    /// Syncs _edits with the tiles on screen. A changed tile stores its record, effective label,
    /// scope and which parts changed. An unchanged tile removes its key, so reverting a tile drops
    /// its edit. Keys for records not on screen are left as they are.
    /// </summary>
    private void RememberCurrentEdits()
    {
        foreach (var entry in Entries.Where(e => !e.IsHeader && e.Record is not null))
        {
            var key = BuildRecordKey(entry.Record!);
            if (entry.IsChanged)
            {
                _edits[key] = new PendingAnnotationEdit(entry.Record!, entry.EffectiveAnnotation, entry.Scope, entry.IsAnnotationChanged, entry.IsScopeChanged);
            }
            else
            {
                _edits.Remove(key);
            }
        }

        SaveAnnotationsCommand.RaiseCanExecuteChanged();
        RaiseCommitEditsStateChanged();
    }

    private void RaiseCommitEditsStateChanged()
    {
        OnPropertyChanged(nameof(CommitEditsLabel));
        CommitEditsCommand.RaiseCanExecuteChanged();
    }

    private void RaisePagingStateChanged()
    {
        OnPropertyChanged(nameof(PageDisplay));
        OnPropertyChanged(nameof(CanPreviousPage));
        OnPropertyChanged(nameof(CanNextPage));
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        SaveAnnotationsCommand.RaiseCanExecuteChanged();
    }

    private static string BuildRecordKey(AnnotationCheckRecord record)
        => AnnotationCheckService.BuildRecordKey(record);

    private static string BuildRecordKey(AnnotationCheckSourceRecord record)
        => AnnotationCheckService.BuildRecordKey(record);

    /// <summary>
    /// Builds tab-separated rows under a header line, numbered from startIndex but never below 1.
    /// </summary>
    private static string BuildListText(IReadOnlyList<AnnotationCheckRecord> records, int startIndex)
    {
        var lines = new List<string> { "Index\tPlateID\tWell\tFOV\tProbability\tRaftID\tAnnotation\tModel\tStatus" };
        var index = Math.Max(1, startIndex);
        foreach (var record in records)
        {
            lines.Add($"{index++}\t{record.Raft.PlateID}\t{record.Raft.WellLabel}\t{record.Raft.FOV}\t{FormatProbability(record.Raft.Score)}\t{record.Raft.RaftID}\t{record.OriginalAnnotation}\t{record.ModelName}\t{record.Status}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string BuildListText(IReadOnlyList<AnnotationCheckSourceRecord> records, int startIndex)
    {
        var lines = new List<string> { "Index\tPlateID\tWell\tFOV\tProbability\tRaftID\tAnnotation\tModel" };
        var index = Math.Max(1, startIndex);
        foreach (var record in records)
        {
            lines.Add($"{index++}\t{record.Raft.PlateID}\t{record.Raft.WellLabel}\t{record.Raft.FOV}\t{FormatProbability(record.Raft.Score)}\t{record.Raft.RaftID}\t{record.OriginalAnnotation}\t{record.ModelName}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// NaN scores print as empty; others print with up to three decimals, so 0.12345 gives "0.123"
    /// and 0.5 gives "0.5".
    /// </summary>
    private static string FormatProbability(float score)
    {
        return float.IsNaN(score)
            ? ""
            : score.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Record is the record as it was loaded, so its OriginalAnnotation is the saved label that
    /// ApplyPendingEditsToAllClasses moves counts away from.
    /// </summary>
    private sealed record PendingAnnotationEdit(
        AnnotationCheckRecord Record,
        string CurrentAnnotation,
        ImageCheckScope CurrentScope,
        bool AnnotationChanged,
        bool ScopeChanged);

    /// <summary>
    /// The values confirmed in the pick plate dialog, along with the summary and file list shown
    /// there.
    /// </summary>
    private sealed record PickPlateConfirmation(
        string PickPlateName,
        string OutputFolder,
        string CmsPickListRoot,
        string Summary,
        string Files);

}
