/*
 * Keeps per-plate analysis folder lists up to date, tracks plate and analysis selection, moves
 * settings between the stored settings object, the view model and the backend session, and runs
 * the activity log and busy state. Long operations call BeginWork, which cancels and replaces
 * _activeWorkCts and sets IsBusy, and then EndWork or EndFormLoad, which dispose it. A refresh
 * scans folders on the thread pool and applies the results on the captured context. It then
 * re-sorts the plates, reloads analyses if an affected row is still selected, and saves the
 * database. LoadSavedSettings fills the backing fields from stored settings,
 * ApplySettingsToSession writes the properties back and publishes a new session record, and
 * SaveSettings persists them. The SEG status pass pairs a cancellation token with a generation
 * counter, so updates from a stale pass are dropped.
 */
using System;
using System.Collections.Generic;
using FIVE;
using DORNEVIA;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using FIVE.VelveRia;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Starts a fire-and-forget pass that formats each SEG item's content status on a pool thread
    /// and applies each result on the UI thread. It replaces _segContentStatusCts without
    /// cancelling the previous source, so an earlier pass is stopped only through
    /// CancelSegContentStatusLoad.
    /// </summary>
    private void StartSegContentStatusLoad(IReadOnlyList<SegItem> items)
    {
        if (items == null || items.Count == 0)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _segContentStatusCts = cts;
        // The generation is captured at start; CancelSegContentStatusLoad increments it, so a pass
        // started at generation 3 that sees 4 on the UI thread discards its update even if its
        // token check already passed.
        var generation = _segContentStatusGeneration;

        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var item in items)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    var display = _backend.Traversal.FormatSegWithContentStatus(item.Folder);

                    // Awaiting each dispatch keeps items strictly sequential: the next item is
                    // formatted only after the previous update ran, at Background priority so
                    // input and rendering go first.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Drops the update if the pass was cancelled, if a newer pass began, or if
                        // the item was removed from SegItems after its status was computed.
                        if (cts.IsCancellationRequested
                            || generation != _segContentStatusGeneration
                            || !SegItems.Contains(item))
                        {
                            return;
                        }

                        item.UpdateDisplay(display);
                    }, DispatcherPriority.Background);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation ends the pass silently; any other failure stops the remaining items
                // and is posted to the activity log without waiting for it to be shown.
                Dispatcher.UIThread.Post(() =>
                    AppendOutput($"SEG folder status check failed: {ex.Message}"),
                    DispatcherPriority.Background);
            }
        });
    }

    /// <summary>
    /// Incrementing the generation before cancelling makes any update already queued on the
    /// dispatcher fail its generation check. Clearing the field means the next pass gets a fresh
    /// source.
    /// </summary>
    private void CancelSegContentStatusLoad()
    {
        _segContentStatusGeneration++;
        _segContentStatusCts?.Cancel();
        _segContentStatusCts = null;
    }

    /// <summary>
    /// Refuses to start while other work runs, so it never cancels that work through BeginWork. The
    /// linked token fires when either the work source created by BeginWork or the caller's token is
    /// cancelled. Every outcome ends in EndWork, and failures replace the log with one line.
    /// </summary>
    private async Task RefreshSelectedAnalysisFoldersAsync(CancellationToken externalCancellationToken)
    {
        if (IsBusy)
        {
            StatusMessage = "Another task is already running.";
            AppendOutput(StatusMessage);
            return;
        }

        ResetOutput("Refresh analyses");
        BeginWork("Refreshing analyses and saving the database . .", indeterminate: true);
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _activeWorkCts!.Token,
            externalCancellationToken);

        try
        {
            await RefreshAnalysisFoldersForSelectedPlatesAsync(
                reportStatus: true,
                linkedCancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Refresh analyses cancelled.";
            ReplaceOutput(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Refresh analyses failed: {ex.Message}";
            ReplaceOutput(StatusMessage);
        }
        finally
        {
            EndWork();
        }
    }

    private async Task RefreshAnalysisFoldersForSelectedPlatesAsync(
        bool reportStatus,
        CancellationToken cancellationToken)
    {
        // SelectedPlates is read once, so the refresh works on the selection as it stood when the
        // call began.
        var rows = SelectedPlates;
        if (rows.Count == 0)
        {
            if (reportStatus)
            {
                StatusMessage = "Select at least one plate before refreshing analyses.";
                AppendOutput(StatusMessage);
            }
            return;
        }

        await RefreshAnalysisFoldersForRowsAsync(rows, reportStatus, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Finds the plate row for a finished segmentation by reference or by path, and the first match
    /// wins. With no matching row, only the folder's SEG list is rescanned, after clearing the
    /// content cache, and nothing is saved. With a match, the full single-row refresh runs without
    /// status messages.
    /// </summary>
    internal async Task RefreshAnalysesAfterSegmentationAsync(
        INCELL_Folder completedFolder,
        CancellationToken cancellationToken)
    {
        PlateRow? row = null;
        for (var index = 0; index < _allPlates.Count; index++)
        {
            var candidate = _allPlates[index];
            if (ReferenceEquals(candidate.Folder, completedFolder)
                || SamePath(candidate.Folder?.FullPath, completedFolder.FullPath))
            {
                row = candidate;
                break;
            }
        }

        if (row is null)
        {
            var folders = await Task.Run(() =>
            {
                SEG_Analysis_Folder.ClearContentCache();
                return SEG_Analysis_Folder.GetFromFolder(completedFolder, 100);
            }, cancellationToken).ConfigureAwait(true);
            completedFolder.SegAnalysisFolders = folders;
            return;
        }

        await RefreshAnalysisFoldersForRowsAsync(
            [row],
            reportStatus: false,
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Scans every given row, applies the new folder lists, re-sorts, refreshes the analysis view
    /// if needed, and saves the database. It throws InvalidOperationException when no database is
    /// loaded, which the selected-plates caller reports as a failed refresh.
    /// </summary>
    private async Task RefreshAnalysisFoldersForRowsAsync(
        IReadOnlyList<PlateRow> rows,
        bool reportStatus,
        CancellationToken cancellationToken)
    {
        if (rows is null || rows.Count == 0)
        {
            return;
        }

        var database = _backend.Session.Database
            ?? throw new InvalidOperationException("Load or refresh the scan database before refreshing analyses.");

        // Cancellation is checked between rows only, so the row being scanned finishes first. Rows
        // without a usable folder yield null and keep their previous lists and counts.
        var refreshResults = await Task.Run(
            () =>
            {
                SEG_Analysis_Folder.ClearContentCache();
                var results = new List<AnalysisFolderRefreshResult>(rows.Count);
                foreach (var row in rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var analysis = ScanAnalysisFolders(row);
                    if (analysis is not null)
                        results.Add(analysis);
                }
                return results;
            },
            cancellationToken).ConfigureAwait(true);

        // These assignments run after the await resumes on the captured context, not on the pool
        // thread that produced the results.
        foreach (var analysis in refreshResults)
        {
            analysis.Folder.AnalysisFolders = analysis.Incarta;
            analysis.Folder.SegAnalysisFolders = analysis.Seg;
            analysis.Row.RefreshAnalysisCounts();
        }

        _backend.Traversal.ResetLookups();
        SortVisiblePlates();

        var selectedRows = SelectedPlates;
        var selectionChanged = false;
        // selectionChanged becomes true as soon as any refreshed row is still selected. For
        // example, refreshing A and B while B and C are selected stops at B and reloads analyses
        // for both B and C.
        for (var index = 0; index < rows.Count && !selectionChanged; index++)
        {
            selectionChanged = selectedRows.Contains(rows[index]);
        }
        if (selectionChanged)
        {
            LoadAnalysesFor(selectedRows);
        }

        // LastUpdated is set before saving so the stored file carries the new time. On any
        // failure, including cancellation, the old value is restored and the exception rethrown,
        // so the in-memory database never claims a save that did not happen.
        var previousUpdated = database.LastUpdated;
        var savedAt = DateTime.Now;
        database.LastUpdated = savedAt;
        try
        {
            await _backend.DatabasePersistence.SaveAsync(database, cancellationToken).ConfigureAwait(true);
        }
        catch
        {
            database.LastUpdated = previousUpdated;
            throw;
        }
        // The session's LastUpdated is replaced only after a successful save.
        _backend.Session = _backend.Session with { LastUpdated = savedAt };

        if (reportStatus)
        {
            var incartaCount = 0;
            var segCount = 0;
            // Counts are summed after RefreshAnalysisCounts, so rows holding 3 and 2 SEG folders
            // report 5.
            foreach (var row in rows)
            {
                incartaCount += row.IncartaCount;
                segCount += row.SegCount;
            }

            StatusMessage = $"Refreshed and saved analyses: {incartaCount} INCARTA, {segCount} SEG.";
            ReplaceOutput(StatusMessage);
        }
    }

    /// <summary>
    /// Static and free of view model state, so it can run inside the pool task. A missing Results
    /// subfolder gives an empty list, while SEG folders are still scanned from the plate folder.
    /// </summary>
    private static AnalysisFolderRefreshResult? ScanAnalysisFolders(PlateRow row)
    {
        var folder = row.Folder;
        if (folder == null || string.IsNullOrWhiteSpace(folder.FullPath))
            return null;

        var resultsPath = Path.Combine(folder.FullPath, "Results");
        var incarta = Directory.Exists(resultsPath)
            ? INCARTA_Analysis_Folder.GetAnalysesFromFolder(resultsPath, folder)
            : [];
        var seg = SEG_Analysis_Folder.GetFromFolder(folder, 100);
        return new AnalysisFolderRefreshResult(row, folder, incarta, seg);
    }

    /// <summary>
    /// Trims whitespace and trailing separators, then resolves a full path. If GetFullPath throws,
    /// for example on invalid characters, the trimmed text is returned as is. Blank input gives an
    /// empty string.
    /// </summary>
    private static string NormalizeAnalysisPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";

        try
        {
            return Path.GetFullPath(path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch
        {
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    private void OnAnalysisSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection flags affect the selection commands, so other property changes on
        // analysis items are ignored.
        if (e.PropertyName == nameof(IncartaItem.IsSelected)
            || e.PropertyName == nameof(SegItem.IsSelected))
        {
            RecomputeSelectionCommands();
        }
    }

    private void OnPlateSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PlateRow.IsSelected))
            return;

        // Suppresses all reactions while the selection is being changed in bulk elsewhere.
        if (_updatingPlateSelection)
            return;

        if (sender is PlateRow changedRow)
        {
            // Removing and then re-adding keeps _plateSelectionOrder in selection order:
            // reselecting a row moves it to the end, and deselecting drops it.
            _plateSelectionOrder.Remove(changedRow);
            if (changedRow.IsSelected)
                _plateSelectionOrder.Add(changedRow);
        }

        var selected = FirstSelectedPlate;
        // The backing field is written directly, and SelectedPlate is raised only when the
        // reference actually changes.
        if (!ReferenceEquals(_selectedPlate, selected))
        {
            _selectedPlate = selected;
            OnPropertyChanged(nameof(SelectedPlate));
        }

        NotifySelectedPlateContextChanged();
        LoadAnalysesForSelectedPlates();
        CalibrateCommand.RaiseCanExecuteChanged();
        RecomputeSelectionCommands();
    }

    /// <summary>
    /// Mirrors list box changes onto row IsSelected flags. Removals run before additions, so a row
    /// in both lists ends up selected. Only rows whose flag differs are set, which avoids redundant
    /// change notifications.
    /// </summary>
    public void OnListBoxPlateSelectionChanged(System.Collections.IList? added, System.Collections.IList? removed)
    {
        if (_updatingPlateSelection) return;
        if (removed != null)
        {
            foreach (var obj in removed)
            {
                if (obj is FiveAvalonia.ViewModels.PlateRow row && row.IsSelected)
                    row.IsSelected = false;
            }
        }
        if (added != null)
        {
            foreach (var obj in added)
            {
                if (obj is FiveAvalonia.ViewModels.PlateRow row && !row.IsSelected)
                    row.IsSelected = true;
            }
        }
    }

    /// <summary>
    /// Despite the ObservableObject constraint, only IncartaItem and SegItem are handled; any other
    /// item type is skipped.
    /// </summary>
    private static void SetAll<T>(IEnumerable<T> items, bool selected) where T : ObservableObject
    {
        foreach (var item in items)
        {
            if (item is IncartaItem incarta)
                incarta.IsSelected = selected;
            else if (item is SegItem seg)
                seg.IsSelected = selected;
        }
    }

    /// <summary>
    /// Fills the backing fields directly rather than through the property setters. A failed or
    /// empty load falls back to a new default settings object, and blank log or sheet-name values
    /// fall back to their defaults.
    /// </summary>
    private void LoadSavedSettings()
    {
        _settings = DORNEVIA.Store_Validation_Parameters.Load() ?? new DORNEVIA.Store_Validation_Parameters();
        _defaultFolderPath = DORNEVIA.Store_Validation_Parameters.ResolveDefaultFolder(_settings.DefaultFolder);
        _logDirectoryPath = string.IsNullOrWhiteSpace(_settings.LogDirectory)
            ? FiveAvalonia.Services.UsageLogService.DefaultLogDirectory
            : _settings.LogDirectory;
        _pythonRuntimePath = _settings.PythonRuntimePath ?? string.Empty;
        _apresExecutablePath = _settings.ApresExecutablePath ?? string.Empty;
        _remoteExperimentRootPath = _settings.ExperimentCatalogRoots ?? string.Empty;
        _experimentCatalogStorePath = _settings.ExperimentCatalogStorePath ?? string.Empty;
        _experimentCatalogGoogleSheetsEnabled = _settings.ExperimentCatalogGoogleSheetsEnabled;
        _experimentCatalogGoogleCredentialPath = _settings.ExperimentCatalogGoogleCredentialPath ?? string.Empty;
        _experimentCatalogGoogleSpreadsheetId = _settings.ExperimentCatalogGoogleSpreadsheetId ?? string.Empty;
        _experimentCatalogGoogleSheetName = string.IsNullOrWhiteSpace(_settings.ExperimentCatalogGoogleSheetName)
            ? DORNEVIA.Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSheetName()
            : _settings.ExperimentCatalogGoogleSheetName;
        _experimentCatalogGoogleSheetGid = _settings.ExperimentCatalogGoogleSheetGid ?? string.Empty;
        // The stored source folder replaces the current one only when it is non-blank; otherwise
        // the field keeps its current value.
        if (!string.IsNullOrWhiteSpace(_settings.HCS_Image_SourceFolder))
        {
            _selectedFolderPath = DORNEVIA.Store_Validation_Parameters.NormalizeFolderPathForMRU(_settings.HCS_Image_SourceFolder);
        }

        if (!string.IsNullOrWhiteSpace(_selectedFolderPath))
        {
            // The selected folder is added to the MRU before the recent list is rebuilt, so the
            // rebuilt list can contain and select it.
            _settings.RegenMRUs(_selectedFolderPath);
        }
        RefreshRecentSourceFoldersFromSettings();
        // A blank stored destination falls back to the resolved default folder.
        _outputFolderPath = string.IsNullOrWhiteSpace(_settings.HCS_Image_DestinationFolder)
            ? _defaultFolderPath
            : _settings.HCS_Image_DestinationFolder;
        _onlyAnalyses = _settings.HCS_Image_CropSquare;
        _backend.Session = _backend.Session with
        {
            Settings = _settings,
            SourceFolder = _selectedFolderPath,
            DestinationFolder = _outputFolderPath
        };
    }

    /// <summary>
    /// Every early exit reports startup step 8, and only a successful database load reaches step 9.
    /// A missing folder or failed load leaves the lists unpopulated and sets a status message.
    /// </summary>
    private async Task LoadStartupDatabaseAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedFolderPath))
        {
            ReportStartupProgress(8, "No startup image folder selected.");
            return;
        }

        // With no active work source, the check runs with no cancellation.
        var cancellationToken = _activeWorkCts?.Token ?? CancellationToken.None;
        if (!await BoundedFileSystem.DirectoryExistsAsync(SelectedFolderPath, cancellationToken: cancellationToken)
            .ConfigureAwait(true))
        {
            ReportStartupProgress(8, "Startup image folder not found.");
            StatusMessage = $"Startup folder not found: {SelectedFolderPath}";
            AppendOutput(StatusMessage);
            return;
        }

        if (!await EnsureImageFolderMetadataForSelectedFolderAsync().ConfigureAwait(true))
        {
            ReportStartupProgress(8, "Startup image-folder metadata was not created.");
            return;
        }

        ReportStartupProgress(8, "Loading saved scan database...");

        var loadResult = await _backend.DatabaseLoader.LoadAsync(SelectedFolderPath, _activeWorkCts?.Token ?? CancellationToken.None)
            .ConfigureAwait(true);
        if (!loadResult.Success || loadResult.Database is null)
        {
            StatusMessage = $"Startup database load failed: {loadResult.Error ?? "unknown"}";
            AppendOutput(StatusMessage);
            return;
        }

        ReportStartupProgress(9, "Populating startup lists...");
        ApplyLoadedDatabase(loadResult.Database, SelectedFolderPath);
        StatusMessage = $"Loaded {Plates.Count} plates (dB updated {loadResult.Database.LastUpdated:yyyy-MM-dd HH:mm}).";
    }

    /// <summary>
    /// Returns true when no dialog service or no folder is available, and also when creation
    /// throws, so startup goes on. It stops only when the service explicitly reports that it cannot
    /// continue.
    /// </summary>
    private async Task<bool> EnsureImageFolderMetadataForSelectedFolderAsync()
    {
        if (_dialogs is null || string.IsNullOrWhiteSpace(SelectedFolderPath))
            return true;

        try
        {
            var result = await _imageFolderMetadata.EnsureMetadataAsync(SelectedFolderPath, _dialogs).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                StatusMessage = result.Message;
                AppendOutput(result.Message);
            }
            return result.CanContinue;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Image-folder metadata could not be created: {ex.Message}. Continuing with Library traversal.";
            AppendOutput(StatusMessage);
            return true;
        }
    }

    /// <summary>
    /// Normalizes and remembers the source folder, requires it to be set, and swaps in a writable
    /// output folder if needed. The case-insensitive comparison means a fallback that differs only
    /// in case is not reported. It returns false without applying settings when any step fails.
    /// </summary>
    private async Task<bool> PrepareSettingsForFolderActionAsync()
    {
        NormalizeSelectedSourceFolder(remember: true);

        if (string.IsNullOrWhiteSpace(SelectedFolderPath))
        {
            StatusMessage = "Pick a source folder first.";
            AppendOutput(StatusMessage);
            return false;
        }

        try
        {
            var requestedOutputFolder = GetEffectiveOutputFolder();
            var usableOutputFolder = await ResolveWritableOutputFolderAsync(requestedOutputFolder);
            if (!string.Equals(requestedOutputFolder, usableOutputFolder, StringComparison.OrdinalIgnoreCase))
            {
                AppendOutput($"Output folder unavailable; using fallback: {usableOutputFolder}");
                OutputFolderPath = usableOutputFolder;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not prepare output folder: {ex.Message}";
            AppendOutput(StatusMessage);
            return false;
        }

        ApplySettingsToSession();
        return true;
    }

    /// <summary>
    /// Copies the current properties into _settings, trimming text and turning null into empty,
    /// then publishes a new session record. A null sheet name becomes the default, while a
    /// whitespace one is stored empty after trimming. LoadSavedSettings maps that blank back to the
    /// default on the next load.
    /// </summary>
    private void ApplySettingsToSession()
    {
        NormalizeSelectedSourceFolder(remember: true);

        DefaultFolderPath = DORNEVIA.Store_Validation_Parameters.ResolveDefaultFolder(DefaultFolderPath);
        if (string.IsNullOrWhiteSpace(OutputFolderPath))
        {
            OutputFolderPath = DefaultFolderPath;
        }

        _settings.DefaultFolder = DefaultFolderPath;
        _settings.LogDirectory = LogDirectoryPath;
        _settings.HCS_Image_SourceFolder = SelectedFolderPath;
        _settings.HCS_Image_DestinationFolder = OutputFolderPath;
        _settings.PythonRuntimePath = PythonRuntimePath?.Trim() ?? string.Empty;
        _settings.ApresExecutablePath = ApresExecutablePath?.Trim() ?? string.Empty;
        _settings.ExperimentCatalogRoots = RemoteExperimentRootPath?.Trim() ?? string.Empty;
        _settings.ExperimentCatalogStorePath = ExperimentCatalogStorePath?.Trim() ?? string.Empty;
        _settings.ExperimentCatalogGoogleSheetsEnabled = ExperimentCatalogGoogleSheetsEnabled;
        _settings.ExperimentCatalogGoogleCredentialPath = ExperimentCatalogGoogleCredentialPath?.Trim() ?? string.Empty;
        _settings.ExperimentCatalogGoogleSpreadsheetId = ExperimentCatalogGoogleSpreadsheetId?.Trim() ?? string.Empty;
        _settings.ExperimentCatalogGoogleSheetName = ExperimentCatalogGoogleSheetName?.Trim()
            ?? DORNEVIA.Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSheetName();
        _settings.ExperimentCatalogGoogleSheetGid = ExperimentCatalogGoogleSheetGid?.Trim() ?? string.Empty;
        _settings.SearchPattern = SearchText?.Trim() ?? string.Empty;
        _settings.HCS_Image_CropSquare = OnlyAnalyses;
        RefreshRecentSourceFoldersFromSettings();
        _backend.Session = _backend.Session with
        {
            Settings = _settings,
            SourceFolder = SelectedFolderPath,
            DestinationFolder = OutputFolderPath
        };
    }

    /// <summary>
    /// Normalizes the path into SelectedFolderPath. When remembering a non-blank path, it
    /// regenerates the MRU and rebuilds the list, which also syncs the selection; otherwise it only
    /// syncs the selected entry.
    /// </summary>
    private void SetSelectedSourceFolder(string folderPath, bool remember = true, bool logSelection = false)
    {
        var normalized = DORNEVIA.Store_Validation_Parameters.NormalizeFolderPathForMRU(folderPath);
        SelectedFolderPath = normalized;
        if (logSelection)
            AppendOutput("Source folder: " + normalized);

        if (remember && !string.IsNullOrWhiteSpace(normalized))
        {
            _settings.RegenMRUs(normalized);
            RefreshRecentSourceFoldersFromSettings();
            return;
        }

        SyncSelectedRecentSourceFolder();
    }

    private void NormalizeSelectedSourceFolder(bool remember)
    {
        if (string.IsNullOrWhiteSpace(SelectedFolderPath))
            return;

        SetSelectedSourceFolder(SelectedFolderPath, remember);
    }

    /// <summary>
    /// Updates RecentSourceFolders in place, replacing only slots that differ and trimming from the
    /// end, so bound views get small changes rather than a reset. For example, old entries A, B, C
    /// and new entries B, C give two replacements and one removal.
    /// </summary>
    private void RefreshRecentSourceFoldersFromSettings()
    {
        _settings.NormalizeMRUs();
        var entries = (_settings.MRU_FolderPaths ?? [])
            .ToList();

        for (int index = 0; index < entries.Count; index++)
        {
            if (index < RecentSourceFolders.Count)
            {
                if (!string.Equals(RecentSourceFolders[index], entries[index], StringComparison.Ordinal))
                    RecentSourceFolders[index] = entries[index];
            }
            else
            {
                RecentSourceFolders.Add(entries[index]);
            }
        }

        while (RecentSourceFolders.Count > entries.Count)
            RecentSourceFolders.RemoveAt(RecentSourceFolders.Count - 1);

        SyncSelectedRecentSourceFolder();
    }

    private void SyncSelectedRecentSourceFolder()
    {
        var normalizedSelectedFolder = DORNEVIA.Store_Validation_Parameters.NormalizeFolderPathForMRU(SelectedFolderPath);
        // The match is case-insensitive; with no match, the selected entry becomes null.
        var match = RecentSourceFolders.FirstOrDefault(path =>
            string.Equals(path, normalizedSelectedFolder, StringComparison.OrdinalIgnoreCase));

        if (!string.Equals(_selectedRecentSourceFolder, match, StringComparison.Ordinal))
        {
            _selectedRecentSourceFolder = match!;
            OnPropertyChanged(nameof(SelectedRecentSourceFolder));
        }
    }

    /// <summary>
    /// Ignored before the form finishes loading, while busy, or when the folder is missing. The
    /// posted callback checks again, because the busy state or the selected folder may change
    /// before it runs at Background priority.
    /// </summary>
    private void QueueLoadDatabaseForRecentSourceFolder(string folderPath)
    {
        var normalizedFolder = DORNEVIA.Store_Validation_Parameters.NormalizeFolderPathForMRU(folderPath);
        if (!_formLoadCompleted || IsBusy || string.IsNullOrWhiteSpace(normalizedFolder) || !Directory.Exists(normalizedFolder))
            return;

        Dispatcher.UIThread.Post(async () =>
        {
            if (IsBusy || !string.Equals(DORNEVIA.Store_Validation_Parameters.NormalizeFolderPathForMRU(SelectedFolderPath), normalizedFolder,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await LoadDatabaseAsync().ConfigureAwait(true);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Applies and saves the settings, reporting failures in the status and log instead of
    /// throwing.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            ApplySettingsToSession();
            _settings.Save();
            StatusMessage = "Settings saved.";
            AppendOutput($"Settings saved: {DORNEVIA.Store_Validation_Parameters.DefaultPath}");
        }
        catch (Exception ex)
        {
            StatusMessage = $"Settings save failed: {ex.Message}";
            AppendOutput(StatusMessage);
        }
    }

    private string GetEffectiveOutputFolder()
    {
        if (!string.IsNullOrWhiteSpace(OutputFolderPath))
            return OutputFolderPath;

        return DefaultFolderPath;
    }

    /// <summary>
    /// asUpdate makes the title "Current task", which later makes BeginWork replace the log rather
    /// than append to it.
    /// </summary>
    private void ResetOutput(string title, bool asUpdate = false)
    {
        OperationOutputTitle = asUpdate ? "Current task" : "Activity log";
        OperationOutputText = $"[{DateTime.Now:HH:mm:ss}] {title}\r\n";
        OperationProgressLine = "";
    }

    /// <summary>
    /// Ignores blank messages. Unless preserveTitle is set, the title resets to the activity log,
    /// which also makes a later BeginWork append rather than replace. Each line is time-stamped and
    /// ends with CRLF.
    /// </summary>
    private void AppendOutput(string message, bool preserveTitle = false, bool record = false, bool autoTab = false,
        bool addBlankLine = false, bool isProgress = false)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // A progress message replaces the live progress line instead of growing the log.
        if (isProgress)
        {
            UpdateProgressLine(message);
            return;
        }

        if (!preserveTitle)
            OperationOutputTitle = "Activity log";
        if (autoTab)
            ShowOutputView();

        OperationOutputText = $"{OperationOutputText}[{DateTime.Now:HH:mm:ss}] {message}\r\n{(addBlankLine ? "\r\n" : "")}";
        // Recorded lines also go to the trace, which the persistent recent-trace log keeps for issue reports.
        if (record)
            System.Diagnostics.Trace.WriteLine(message);
    }

    /// <summary>The activity log is in the Library view, so that view is brought forward.</summary>
    private void ShowOutputView()
    {
        if (!IsLibraryView && NavigationItems.Count > 0)
            SelectedNavItem = NavigationItems[0];
    }

    /// <summary>
    /// Leaves the title untouched and replaces the whole log with one trimmed, time-stamped line.
    /// </summary>
    private void ReplaceOutput(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        OperationProgressLine = "";
        OperationOutputText = $"[{DateTime.Now:HH:mm:ss}] {message.Trim()}\r\n";
    }

    private void UpdateProgressLine(string message)
    {
        OperationProgressLine = message ?? "";
    }

    /// <summary>
    /// Cancels and disposes any previous work source before creating a new one, so earlier work
    /// sees its token cancelled. The status line replaces the log under a "Current task" title and
    /// is appended otherwise.
    /// </summary>
    private void BeginWork(string status, bool showLoadingSplash = false, bool indeterminate = true, bool autoTab = false)
    {
        if (autoTab)
            ShowOutputView();
        _activeWorkCts?.Cancel();
        _activeWorkCts?.Dispose();
        _activeWorkCts = new CancellationTokenSource();
        IsBusy = true;
        IsProgressIndeterminate = indeterminate;
        ShowLoadingSplash = showLoadingSplash;
        ProgressValue = 0;
        StatusMessage = status;
        if (OperationOutputTitle.Equals("Current task", StringComparison.OrdinalIgnoreCase))
        {
            ReplaceOutput(status);
        }
        else
        {
            AppendOutput(status);
        }
    }

    /// <summary>
    /// Same source handling as BeginWork, but it always shows the splash and reports startup step 1
    /// instead of writing to the log.
    /// </summary>
    private void BeginFormLoad()
    {
        _activeWorkCts?.Cancel();
        _activeWorkCts?.Dispose();
        _activeWorkCts = new CancellationTokenSource();
        IsBusy = true;
        IsProgressIndeterminate = true;
        ShowLoadingSplash = true;
        ReportStartupProgress(1, "Starting application...");
    }

    /// <summary>
    /// Percent comes from the step count against FormMainStartupSteps. A blank message keeps the
    /// current status, while listeners still receive the event.
    /// </summary>
    private void ReportStartupProgress(int step, string message)
    {
        var args = new FormLoadingProgressEventArgs(step, FormMainStartupSteps, message);
        ProgressValue = args.Percent;
        if (!string.IsNullOrWhiteSpace(args.Message))
            StatusMessage = args.Message;
        FormLoadingProgressChanged?.Invoke(this, args);
    }

    /// <summary>
    /// Reports the last step before raising the completion event, so listeners see full progress
    /// first.
    /// </summary>
    private void CompleteStartupProgress()
    {
        ReportStartupProgress(FormMainStartupSteps, "Ready.");
        FormLoadingCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Disposes the source without cancelling it. Afterwards _activeWorkCts is null, so code that
    /// reads "_activeWorkCts?.Token ?? CancellationToken.None" gets no cancellation.
    /// </summary>
    private void EndWork()
    {
        ShowLoadingSplash = false;
        IsBusy = false;
        IsProgressIndeterminate = false;
        ProgressValue = 0;
        OperationProgressLine = "";
        _activeWorkCts?.Dispose();
        _activeWorkCts = null;
    }

    private void EndFormLoad()
    {
        ShowLoadingSplash = false;
        IsBusy = false;
        IsProgressIndeterminate = false;
        ProgressValue = 0;
        OperationProgressLine = "";
        _activeWorkCts?.Dispose();
        _activeWorkCts = null;
    }

    public string LoadingSplashTitle { get => _loadingSplashTitle; private set => SetProperty(ref _loadingSplashTitle, value); }

    /// <summary>
    /// Any exception while reading the image list is traced and counted as zero images.
    /// </summary>
    private static int LoadedImageCount(INCELL_Folder folder)
    {
        try
        {
            return folder.XDCE?.Images?.Count ?? 0;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[OME-TIFF] {folder.FullPath} did not load: {ex.Message}");
            return 0;
        }
    }

    private static bool IsUnconvertedOmeTiffPlate(INCELL_Folder folder)
    {
        // A plate counts as unconverted only when its metadata path is convertible and no images
        // loaded.
        return OmeTiffConverter.IsConvertiblePlateMetadataPath(folder.XDCE?.FilePath) && LoadedImageCount(folder) == 0;
    }

    /// <summary>
    /// If the check throws, the plate is treated as not missing a pixel size.
    /// </summary>
    private static bool VendorPixelSizeMissing(INCELL_Folder folder)
    {
        try
        {
            return folder.XDCE?.VendorPixelSizeAssumed ?? false;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[OME-TIFF] Could not check the pixel size of {folder.FullPath}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns false only when nothing was offered; true means the offer was handled, whatever the
    /// user chose. The busy check comes after the folder check because the earlier await may let
    /// other work start.
    /// </summary>
    private async Task<bool> TryOfferOmeTiffConversionAsync(PlateRow row)
    {
        var plateFolder = row.Folder?.FullPath;
        if (_dialogs is null || string.IsNullOrWhiteSpace(plateFolder) || !Directory.Exists(plateFolder))
            return false;

        var offer = await Task.Run(() => OmeTiffConverter.CheckFolder(plateFolder)).ConfigureAwait(true);
        if (offer is null)
            return false;

        if (IsBusy)
        {
            StatusMessage = $"Wait for the current task to finish, then open {row.PlateId} again.";
            AppendOutput(StatusMessage);
            return true;
        }

        // An existing converted copy is offered instead of converting again, and it is opened only
        // if adding it to the library returns a folder.
        if (offer.ExistingCopy is not null)
        {
            var proceed = await _dialogs.ConfirmAsync(
                "Open the converted copy?",
                $"{offer.PlateId} {offer.Reason}, so Five opens it from a converted copy with one image per file. That copy already exists:{Environment.NewLine}{Environment.NewLine}{offer.ExistingCopy}",
                "Open copy",
                "Cancel").ConfigureAwait(true);
            if (proceed)
            {
                var copy = AddConvertedPlateToLibrary(offer.ExistingCopy);
                if (copy is not null)
                    OpenConvertedPlate(copy);
            }

            return true;
        }

        if (!await ConfirmConversionAsync([offer]).ConfigureAwait(true))
        {
            // A cancelled message is logged only when conversion was possible, which covers a user
            // declining.
            if (offer.CannotConvertReason is null)
            {
                StatusMessage = $"Conversion of {row.PlateId} cancelled.";
                AppendOutput(StatusMessage);
            }

            return true;
        }

        var copyFolder = await ConvertWithPixelSizeAsync(offer).ConfigureAwait(true);
        if (copyFolder is not null)
            OpenConvertedPlate(copyFolder);

        return true;
    }
}
