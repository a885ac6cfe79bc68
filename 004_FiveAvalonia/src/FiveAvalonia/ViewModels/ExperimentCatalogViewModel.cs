/*
 * Drives an experiment catalog dialog: it loads a cached catalog snapshot from the store path, or
 * refreshes it by passing the current settings to a caller-supplied callback, running the backend
 * catalog job and reloading the cache. The loaded snapshot is kept so that Query changes re-filter
 * it without reloading. Each record expands to one row per plate location, and MatchesQuery
 * filters those rows before sorting and a 500-row cap. IsBusy disables all three commands while a
 * load or refresh runs, and Use in Library applies the settings before handing the selected row's
 * target to a second callback.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using FIVE_Tools_Main;

namespace FiveAvalonia.ViewModels;

public sealed record ExperimentCatalogDialogSettings(
    string Roots,
    string StorePath,
    bool GoogleEnabled,
    string GoogleCredentialPath,
    string GoogleSpreadsheetId,
    string GoogleSheetName,
    string GoogleSheetGid);

public sealed record ExperimentCatalogLibraryTarget(
    string ExperimentId,
    string PlateId,
    string Location);

/// <summary>
/// One result line: either a whole record, or one of its plate locations, whose plate id and
/// location then override the record's own values.
/// </summary>
public sealed class ExperimentCatalogResultRow
{
    public ExperimentCatalogResultRow(
        ExperimentCatalogRecord record,
        ExperimentCatalogPlateLocation? plateLocation = null)
    {
        Record = record;
        PlateLocation = plateLocation;
    }

    public ExperimentCatalogRecord Record { get; }

    public ExperimentCatalogPlateLocation? PlateLocation { get; }

    public string ExperimentId => Record.ExpId;

    public string Plates =>
        PlateLocation?.PlateId
        ?? Record.PlateIds;

    public string Location =>
        PlateLocation?.Location
        ?? Record.PrimaryLocation;

    public string OtherLocations => Record.OtherLocations;

    /// <summary>
    /// A FoundUtc left at its type's default shows as Unknown; any other value is shown in local
    /// time to the minute.
    /// </summary>
    public string Found =>
        Record.FoundUtc == default ? "Unknown" : Record.FoundUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// With no plate location, PlateId falls back to the experiment id, so a record-level row for
    /// experiment X targets (X, X, PrimaryLocation).
    /// </summary>
    public ExperimentCatalogLibraryTarget LibraryTarget =>
        new(
            ExperimentId,
            PlateLocation?.PlateId ?? ExperimentId,
            Location);
}

public sealed class ExperimentCatalogViewModel : ObservableObject
{
    private readonly Func<ExperimentCatalogDialogSettings, Task> _applySettingsAsync;
    private readonly BackendServices _backend;
    private readonly Func<ExperimentCatalogLibraryTarget, Task> _useInLibraryAsync;
    /// <summary>
    /// Read on each use rather than captured, so the output folder current at that moment serves
    /// both as the refresh output and as the store-path fallback.
    /// </summary>
    private readonly Func<string> _outputFolder;
    private bool _googleEnabled;
    private ExperimentCatalogResultRow? _selectedResult;
    private bool _isBusy;
    /// <summary>
    /// Last snapshot applied, or null after a missing or unreadable cache; ApplySearch re-filters
    /// it when Query changes.
    /// </summary>
    private ExperimentCatalogSnapshot? _loadedSnapshot;
    private string _query = "";
    private string _roots = "";
    private string _storePath = "";
    private string _googleCredentialPath = "";
    private string _googleSpreadsheetId = "";
    private string _googleSheetName = "";
    private string _googleSheetGid = "";
    private string _statusText = "Load a catalog cache or refresh the configured roots.";
    private string _snapshotDetails = "No catalog cache loaded.";

    public ExperimentCatalogViewModel(
        BackendServices backend,
        ExperimentCatalogDialogSettings settings,
        Func<string> outputFolder,
        Func<ExperimentCatalogDialogSettings, Task> applySettingsAsync,
        Func<ExperimentCatalogLibraryTarget, Task> useInLibraryAsync)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _outputFolder = outputFolder ?? throw new ArgumentNullException(nameof(outputFolder));
        _applySettingsAsync = applySettingsAsync ?? throw new ArgumentNullException(nameof(applySettingsAsync));
        _useInLibraryAsync = useInLibraryAsync ?? throw new ArgumentNullException(nameof(useInLibraryAsync));
        _roots = settings.Roots ?? "";
        _storePath = settings.StorePath ?? "";
        _googleEnabled = settings.GoogleEnabled;
        _googleCredentialPath = settings.GoogleCredentialPath ?? "";
        _googleSpreadsheetId = settings.GoogleSpreadsheetId ?? "";
        _googleSheetName = settings.GoogleSheetName ?? "";
        _googleSheetGid = settings.GoogleSheetGid ?? "";
        Results = new ObservableCollection<ExperimentCatalogResultRow>();
        RootStatuses = new ObservableCollection<CatalogRootStatus>();
        // All three commands are disabled while IsBusy is true; UseInLibrary also needs a selected
        // row.
        LoadCacheCommand = new AsyncRelayCommand(LoadCacheAsync, () => !IsBusy);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        UseInLibraryCommand = new AsyncRelayCommand(UseInLibraryAsync, () => !IsBusy && SelectedResult != null);
    }

    public string Title { get; } = "Experiment Catalog";

    public ObservableCollection<ExperimentCatalogResultRow> Results { get; }

    public ObservableCollection<CatalogRootStatus> RootStatuses { get; }

    public AsyncRelayCommand LoadCacheCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand UseInLibraryCommand { get; }

    public string Query
    {
        get => _query;
        set
        {
            // Re-filters only when SetProperty reports a change, so assigning the same text does
            // not rebuild Results.
            if (SetProperty(ref _query, value ?? ""))
                ApplySearch();
        }
    }

    public string Roots
    {
        get => _roots;
        set => SetProperty(ref _roots, value ?? "");
    }

    public string StorePath
    {
        get => _storePath;
        set => SetProperty(ref _storePath, value ?? "");
    }

    public bool GoogleEnabled
    {
        get => _googleEnabled;
        set => SetProperty(ref _googleEnabled, value);
    }

    public string GoogleCredentialPath
    {
        get => _googleCredentialPath;
        set => SetProperty(ref _googleCredentialPath, value ?? "");
    }

    public string GoogleSpreadsheetId
    {
        get => _googleSpreadsheetId;
        set => SetProperty(ref _googleSpreadsheetId, value ?? "");
    }

    public string GoogleSheetName
    {
        get => _googleSheetName;
        set => SetProperty(ref _googleSheetName, value ?? "");
    }

    public string GoogleSheetGid
    {
        get => _googleSheetGid;
        set => SetProperty(ref _googleSheetGid, value ?? "");
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string SnapshotDetails
    {
        get => _snapshotDetails;
        private set => SetProperty(ref _snapshotDetails, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Raising CanExecuteChanged on each command lets the !IsBusy conditions from the
            // constructor be re-evaluated whenever the flag flips.
            if (SetProperty(ref _isBusy, value))
            {
                LoadCacheCommand.RaiseCanExecuteChanged();
                RefreshCommand.RaiseCanExecuteChanged();
                UseInLibraryCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public ExperimentCatalogResultRow? SelectedResult
    {
        get => _selectedResult;
        set
        {
            if (SetProperty(ref _selectedResult, value))
                UseInLibraryCommand.RaiseCanExecuteChanged();
        }
    }

    public async Task InitializeAsync()
    {
        await LoadCacheAsync().ConfigureAwait(true);
    }

    private async Task LoadCacheAsync()
    {
        IsBusy = true;
        try
        {
            var storePath = EffectiveStorePath();
            // TryLoad runs on the thread pool, and ConfigureAwait(true) resumes on the captured
            // context, where ApplySnapshot then changes the observable collections.
            var loaded = await System.Threading.Tasks.Task.Run(() =>
            {
                var snapshot = ExperimentCatalogStore.TryLoad(storePath, out var error);
                return (snapshot, error);
            }).ConfigureAwait(true);
            ApplySnapshot(loaded.snapshot, loaded.error);
        }
        finally
        {
            // IsBusy is reset in finally even if loading throws, so the commands are not left
            // disabled.
            IsBusy = false;
        }
    }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Settings go to the callback before the backend run; if that callback throws, the
            // catch below reports it and the run is skipped.
            await _applySettingsAsync(CurrentSettings()).ConfigureAwait(true);
            StatusText = "Refreshing roots in priority order…";
            // Roots and StorePath are passed untrimmed, and CancellationToken.None means the
            // refresh cannot be cancelled from here.
            var result = await _backend.ExperimentCatalog.RunAsync(
                _outputFolder(),
                Roots,
                StorePath,
                BuildGoogleOptions(),
                CancellationToken.None).ConfigureAwait(true);
            // The cache is read back from EffectiveStorePath, this time directly on the calling
            // context rather than through Task.Run.
            var snapshot = ExperimentCatalogStore.TryLoad(EffectiveStorePath(), out var error);
            ApplySnapshot(snapshot, error);
            // Because it is set after ApplySnapshot, this replaces the "Showing N" text that
            // FillResults wrote with the backend's message and cache path.
            StatusText = result.Message + "\nCache: " + result.SnapshotPath;
        }
        catch (Exception exception)
        {
            // A failure in the callback or in the backend run leaves Results and RootStatuses as
            // they were and changes only StatusText.
            StatusText = "Catalog refresh failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Does not set IsBusy and does not catch exceptions from either callback.
    /// </summary>
    private async Task UseInLibraryAsync()
    {
        if (SelectedResult == null)
            return;

        await _applySettingsAsync(CurrentSettings()).ConfigureAwait(true);
        await _useInLibraryAsync(SelectedResult.LibraryTarget).ConfigureAwait(true);
        StatusText = "Sent " + SelectedResult.ExperimentId + " / " + SelectedResult.Plates + " to the Library source and filter.";
    }

    private void ApplySearch()
    {
        // Before any snapshot has loaded, a query change has no effect.
        if (_loadedSnapshot == null)
            return;
        FillResults(_loadedSnapshot);
    }

    private void ApplySnapshot(ExperimentCatalogSnapshot? snapshot, string? error)
    {
        _loadedSnapshot = snapshot;
        // Both collections are cleared first, so a missing or unreadable cache leaves the dialog
        // empty.
        Results.Clear();
        RootStatuses.Clear();
        if (snapshot == null)
        {
            // A null snapshot with a blank error counts as no cache yet; otherwise the error text
            // is shown.
            SnapshotDetails = string.IsNullOrWhiteSpace(error)
                ? "No cache exists yet. Configure roots and choose Refresh catalog."
                : "Could not read catalog cache: " + error;
            StatusText = SnapshotDetails;
            return;
        }

        foreach (var root in snapshot.Roots.OrderBy(root => root.Priority))
            RootStatuses.Add(root);
        SnapshotDetails =
            $"{snapshot.Records.Count} experiments; updated {snapshot.GeneratedUtc.ToLocalTime():yyyy-MM-dd HH:mm}; store: {EffectiveStorePath()}";
        FillResults(snapshot);
    }

    private void FillResults(ExperimentCatalogSnapshot snapshot)
    {
        Results.Clear();
        var rows = new List<ExperimentCatalogResultRow>();
        foreach (var record in snapshot.Records)
        {
            // A record without plate locations yields a single record-level row; otherwise each
            // plate location is matched as its own row.
            if (record.PlateLocations == null || record.PlateLocations.Count == 0)
            {
                var plainRow = new ExperimentCatalogResultRow(record);
                if (MatchesQuery(plainRow, Query))
                    rows.Add(plainRow);
                continue;
            }

            foreach (var plateLocation in record.PlateLocations)
            {
                var row = new ExperimentCatalogResultRow(record, plateLocation);
                if (MatchesQuery(row, Query))
                    rows.Add(row);
            }
        }

        // Sorting happens before Take(500), so the cap keeps the first 500 rows by experiment id,
        // plates and location, all compared case-insensitively; with 620 matches, 500 rows show.
        foreach (var row in rows
                     .OrderBy(row => row.ExperimentId, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(row => row.Plates, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(row => row.Location, StringComparer.OrdinalIgnoreCase)
                     .Take(500))
        {
            Results.Add(row);
        }

        // The count is of the rows shown, so it never exceeds 500 even when more rows matched.
        StatusText = $"Showing {Results.Count} matching plate/location result(s).";
    }

    /// <summary>
    /// Splits the query on spaces, tabs, commas and semicolons; a query such as ",;" splits into no
    /// terms and so matches every row, as a blank query does.
    /// </summary>
    private static bool MatchesQuery(ExperimentCatalogResultRow row, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;

        var experimentTerms = new List<string>();
        var plateTerms = new List<string>();
        var generalTerms = new List<string>();
        foreach (var term in query.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Terms that start with F and are at least six characters long are experiment terms;
            // shorter ones such as F12 fall through to the general terms.
            if (term.StartsWith("F", StringComparison.OrdinalIgnoreCase) && term.Length >= 6)
            {
                experimentTerms.Add(term);
            }
            else if (term.StartsWith("P", StringComparison.OrdinalIgnoreCase))
            {
                // A P term is split on slashes and the later parts get a P prefix, so P12/13 gives
                // P12 and P13, as P12/P13 does.
                var parts = term.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                for (var index = 0; index < parts.Length; index += 1)
                {
                    var part = parts[index];
                    plateTerms.Add(index == 0 || part.StartsWith("P", StringComparison.OrdinalIgnoreCase)
                        ? part
                        : "P" + part);
                }
            }
            else
            {
                generalTerms.Add(term);
            }
        }

        // Every experiment term must occur in ExperimentId, but one plate term occurring in Plates
        // is enough; matching is by substring, so P4 also matches P40.
        if (experimentTerms.Any(term => !row.ExperimentId.Contains(term, StringComparison.OrdinalIgnoreCase)))
            return false;
        if (plateTerms.Count > 0 && !plateTerms.Any(term => row.Plates.Contains(term, StringComparison.OrdinalIgnoreCase)))
            return false;

        var searchable = string.Join(" ", [row.ExperimentId, row.Plates, row.Location, row.OtherLocations]);
        // Each general term must occur somewhere in the space-joined id, plates, location and
        // other-locations text.
        return generalTerms.All(term => searchable.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private string EffectiveStorePath()
    {
        // A blank StorePath falls back to the output folder; otherwise the trimmed path is used.
        return string.IsNullOrWhiteSpace(StorePath)
            ? _outputFolder()
            : StorePath.Trim();
    }

    private ExperimentCatalogDialogSettings CurrentSettings()
    {
        return new ExperimentCatalogDialogSettings(
            Roots,
            StorePath,
            GoogleEnabled,
            GoogleCredentialPath,
            GoogleSpreadsheetId,
            GoogleSheetName,
            GoogleSheetGid);
    }

    private GoogleSheetOptions BuildGoogleOptions()
    {
        // The Google fields are trimmed here, unlike in CurrentSettings, and StartCell is fixed at
        // A3.
        return new GoogleSheetOptions
        {
            Enabled = GoogleEnabled,
            CredentialJsonPath = GoogleCredentialPath.Trim(),
            SpreadsheetId = GoogleSpreadsheetId.Trim(),
            SheetName = GoogleSheetName.Trim(),
            SheetGid = GoogleSheetGid.Trim(),
            StartCell = "A3"
        };
    }
}
