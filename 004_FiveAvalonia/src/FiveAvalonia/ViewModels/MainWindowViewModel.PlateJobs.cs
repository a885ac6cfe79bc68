/*
 * Runs the main window's plate-level menu actions and keeps the plate list and analysis lists in
 * step with the selection. A PlateMap copied from one selected plate is held in _plateMapClipboard
 * until Paste opens a paste dialog for the other selected plates. The annotation, InCarta and
 * Tecan actions use the same pattern: ResetOutput, then BeginWork, then the job, with cancellation
 * read from _activeWorkCts and EndWork called in finally. ApplyFilter rebuilds Plates from
 * _allPlates, and both filtering and sort toggles reuse ComparePlateRows through _plateSortColumn
 * and _plateSortDescending. After filtering, LoadAnalysesFor rebuilds the InCarta and SEG lists
 * and restores earlier checkbox choices by folder path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FiveAvalonia.ViewModels.MetadataEditor;
using FVelveRia = FIVE.VelveRia;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void CopySelectedPlateMap()
    {
        // SingleOrDefault gives null when nothing is selected, which the guard below reports.
        var row = SelectedPlates.SingleOrDefault();
        var folder = row?.Folder;
        if (folder is null || string.IsNullOrWhiteSpace(folder.FullPath))
        {
            StatusMessage = "Select one plate before copying its PlateMap.";
            return;
        }

        // The checks run in order: no saved metadata, then a failed load, then a layout that only
        // points to an external file. Only inline layouts reach the clipboard.
        var loaded = FVelveRia.ScanLayout.LoadWithDiagnostics(folder.FullPath);
        if (loaded.Status == FVelveRia.ScanLayoutLoadStatus.Missing)
        {
            StatusMessage = row!.PlateId + " has no saved PlateMap metadata to copy.";
            AppendOutput(StatusMessage);
            return;
        }
        if (!loaded.IsLoaded || loaded.Layout is null)
        {
            StatusMessage = "Could not copy PlateMap from " + row!.PlateId + ": " + loaded.ErrorMessage;
            AppendOutput(StatusMessage);
            return;
        }
        if (loaded.Layout.IsExternal)
        {
            StatusMessage = row!.PlateId + " references an external PlateMap; copy the source file or use Edit Metadata to create inline metadata first.";
            AppendOutput(StatusMessage);
            return;
        }

        var knownWells = MetadataEditor.PlateMapPasteViewModel.GetKnownWellsSafely(folder);
        // The payload keeps the source folder path so that PastePlateMapToSelected can leave the
        // source plate out of the destinations.
        _plateMapClipboard = new PlateMapCopyPayload(loaded.Layout, folder.FullPath, row!.PlateId, knownWells);
        // Paste availability depends on _plateMapClipboard, so the command is told to re-query
        // once the clipboard is filled.
        PastePlateMapCommand.RaiseCanExecuteChanged();
        StatusMessage = $"Copied {loaded.Layout.Columns.Count} PlateMap field(s) from {row.PlateId}. Select destination plate(s), then choose Paste PlateMap.";
        AppendOutput(StatusMessage);
    }

    private void PastePlateMapToSelected()
    {
        if (_plateMapClipboard is null)
        {
            StatusMessage = "Copy a PlateMap before pasting.";
            return;
        }

        // Leaves out rows without a folder and the copied source (case-insensitive), then removes
        // duplicate paths by keeping the first. For example, selecting the source plus two rows
        // whose paths differ only in case gives one destination.
        var destinations = SelectedPlates
            .Where(p => p.Folder is not null && !string.Equals(p.Folder.FullPath, _plateMapClipboard.SourceFolder, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Folder!)
            .GroupBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        if (destinations.Count == 0)
        {
            StatusMessage = "Select a destination plate other than the copied source before pasting.";
            AppendOutput(StatusMessage);
            return;
        }

        // No files are written here. The dialog view model gets the clipboard and the
        // destinations, and the user picks fields and joins there.
        OpenPlateMapPasteRequested?.Invoke(new MetadataEditor.PlateMapPasteViewModel(_plateMapClipboard, destinations));
        StatusMessage = $"Choose PlateMap fields and joins for {destinations.Count} destination plate(s).";
        AppendOutput(StatusMessage);
    }

        private void OpenFiveLayouts()
    {
        OpenFiveLayoutsRequested?.Invoke(new FiveLayoutsViewModel(_dialogs));
        StatusMessage = "Opened Five Layouts.";
        AppendOutput(StatusMessage);
    }
    private void GetAnnotationsForSelected()
    {
        var folders = GetSelectedFolders();
        if (folders.Count == 0)
        {
            StatusMessage = "Select at least one plate before getting annotations.";
            AppendOutput(StatusMessage);
            return;
        }

        // Align this read-only action with the other menu actions: clear the bottom console first.
        ResetOutput("Annotations", true);
        // Runs synchronously and replaces the console text with the finished report instead of
        // appending it.
        OperationOutputText = _annotationCheck.BuildAnnotationReport(folders);
        OperationProgressLine = "";
        StatusMessage = $"Annotation report loaded for {folders.Count} plate(s).";
    }

    private async Task ImportSegAnnotationsForSelectedAsync()
    {
        var folders = GetSelectedFolders();
        if (folders.Count == 0)
        {
            StatusMessage = "Select at least one plate before importing SEG annotations.";
            AppendOutput(StatusMessage);
            return;
        }

        ResetOutput("SEG Annotations", true);
        BeginWork("Searching SEG classifier output . .");
        try
        {
            // Each folder is imported in turn on a worker thread. The token only stops the task
            // before it starts, because the lambda never checks it.
            var results = await Task.Run(() =>
                folders.Select(folder => _segObjectsAnnotations.ImportLatestClassifiedSegObjects(folder)).ToList(),
                _activeWorkCts!.Token).ConfigureAwait(true);

            // Reports are separated by a blank line, one report per folder in selection order.
            OperationOutputText = string.Join(Environment.NewLine + Environment.NewLine, results.Select(r => r.Report));
            OperationProgressLine = "";

            var totalPoints = results.Sum(r => r.PointsWritten);
            var totalWells = results.Sum(r => r.WellsWritten);
            StatusMessage = $"SEG annotation import finished: {totalPoints} point(s), {totalWells} well(s).";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "SEG annotation import cancelled.";
            AppendOutput(StatusMessage, addBlankLine: true);
        }
        catch (Exception ex)
        {
            StatusMessage = "SEG annotation import failed: " + ex.Message;
            AppendOutput(StatusMessage, addBlankLine: true);
        }
        finally
        {
            EndWork();
        }
    }

    private async Task CheckAnnotationsForSelectedAsync()
    {
        var folders = GetSelectedFolders();
        if (folders.Count == 0)
        {
            StatusMessage = "Select at least one plate before checking annotations.";
            AppendOutput(StatusMessage);
            return;
        }

        ResetOutput("Annotations", true);
        // The window is opened before the crops load, so the user sees it while ReloadAsync runs.
        var vm = CreateAnnotationCheckViewModel(folders);
        OpenAnnotationCheckRequested?.Invoke(vm);

        BeginWork("Loading annotation crops . .");
        try
        {
            await vm.ReloadAsync().ConfigureAwait(true);
            // The message names only the first plate, even when several are selected.
            StatusMessage = "Annotation check loaded for " + folders[0].PlateID + ".";
            AppendOutput(StatusMessage, addBlankLine: true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Annotation check cancelled.";
            AppendOutput(StatusMessage, addBlankLine: true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Annotation check failed: " + ex.Message;
            AppendOutput(StatusMessage, addBlankLine: true);
        }
        finally
        {
            EndWork();
        }
    }

    private async Task SaveAnnotationsForSelectedAsync()
    {
        var folders = GetSelectedFolders();
        if (folders.Count == 0)
        {
            StatusMessage = "Select at least one plate before saving annotations.";
            AppendOutput(StatusMessage);
            return;
        }

        ResetOutput("Annotations", true);
        // The view model is built but never shown. It is only used to load and then save crops.
        var vm = CreateAnnotationCheckViewModel(folders);

        BeginWork("Saving annotation crops . .");
        try
        {
            // The crops must be reloaded before saving, because SaveAnnotationsAsync works on what
            // the view model has loaded.
            await vm.ReloadAsync().ConfigureAwait(true);
            var result = await vm.SaveAnnotationsAsync().ConfigureAwait(true);
            // A null result counts as incomplete. The line below then falls back to the status
            // text, because there is no report to append.
            StatusMessage = result is null
                ? "Annotation save did not complete."
                : $"Saved annotation crops: {result.ImagesWritten} image(s), {result.XmlFilesSaved} XML file(s).";
            AppendOutput(result?.Report ?? StatusMessage, addBlankLine: true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Annotation save cancelled.";
            AppendOutput(StatusMessage, addBlankLine: true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Annotation save failed: " + ex.Message;
            AppendOutput(StatusMessage, addBlankLine: true);
        }
        finally
        {
            EndWork();
        }
    }

    /// <summary>
    /// Callers pass a list that is not empty, because each one returns early when no folder is
    /// selected. folders[0] depends on that.
    /// </summary>
    private AnnotationCheckViewModel CreateAnnotationCheckViewModel(IReadOnlyList<FVelveRia.INCELL_Folder> folders)
    {
        // Settings come from the view model's own copy first, then from the session, and otherwise
        // from a new default instance.
        var settings = _settings ?? _backend.Session.Settings ?? new DORNEVIA.Store_Validation_Parameters();
        // The display parameters come from the first folder only. When that folder has no
        // wavelength notes, the loaded defaults are used for every folder.
        var displayParams = folders[0].InCell_Wavelength_Notes?.DisplayParams ?? FVelveRia.wvDisplayParams.Load();
        return new AnnotationCheckViewModel(
            folders,
            displayParams,
            settings,
            _annotationCheck,
            _dialogs,
            AnnotationCatalog.Shared);
    }

    /// <summary>
    /// Rows without a folder are skipped. Callers check for an empty result rather than null.
    /// </summary>
    private List<FVelveRia.INCELL_Folder> GetSelectedFolders()
    {
        return SelectedPlates
            .Where(p => p.Folder is not null)
            .Select(p => p.Folder!)
            .ToList();
    }

    private async Task ConvertFromIncartaAsync()
    {
        // The usage event is logged before the dialog check, so it is recorded even when the
        // action stops at once.
        Services.UsageLogService.LogEvent("ConvertFromIncarta", LogDirectoryPath);
        if (_dialogs is null) { StatusMessage = "Dialog service not available."; return; }
        // The folder picker opens at the selected folder, or at the default folder when nothing is
        // selected.
        var start = string.IsNullOrWhiteSpace(SelectedFolderPath) ? DefaultFolderPath : SelectedFolderPath;
        var folder = await _dialogs.PickFolderAsync("Select InCarta results folder", start);
        if (string.IsNullOrWhiteSpace(folder)) { StatusMessage = "Convert from InCarta: no folder selected."; AppendOutput(StatusMessage); return; }
        ResetOutput("Convert from InCarta", false);
        BeginWork("Converting InCarta results to seg.json . .", autoTab: true);
        try
        {
            // When there is no work source, the token becomes None and the job cannot be
            // cancelled.
            var token = _activeWorkCts?.Token ?? CancellationToken.None;
            var result = await Task.Run(() =>
            {
                // This check only catches a cancel that arrives before ConvertFolder starts. The
                // conversion itself is not given the token.
                token.ThrowIfCancellationRequested();
                return _backend.IncartaToSeg.ConvertFolder(folder);
            }, token).ConfigureAwait(true);
            StatusMessage = "Convert from InCarta finished.";
            AppendOutput(StatusMessage);
            AppendOutput("Created seg.json here:");
            AppendOutput(result.OutputPath);
            AppendOutput("Translation report:");
            AppendOutput(result.ReportPath);
            // The profile line shows how the converter mapped the InCarta results. The object
            // wavelength is 1-based, as its name states.
            AppendOutput($"Profile: {result.ChosenProfile} ({result.MappingConfidence}, {result.MappingStatus}); object wavelength {result.ObjectWavelength1Based}.");
            AppendOutput("Where to enter it: when FIVTools/FiveAvalonia asks for the segmentation JSON/settings file, such as the Batch Seg/DI JSON picker, select or paste this path:");
            AppendOutput(result.OutputPath);
            AppendOutput("Important: this is not 1:1 with InCarta. It is a good STARTING POINT that should get you close, then Preview/tune before running a large batch.");
            // At most eight warnings go to the console. For example, 11 warnings give eight lines
            // plus "3 more warning(s)", and the full list is in the report file.
            foreach (var warning in result.Warnings.Take(8)) AppendOutput("Warning: " + warning);
            if (result.Warnings.Count > 8) AppendOutput($"Warning: {result.Warnings.Count - 8} more warning(s) are in the translation report.");
            // The info dialog repeats the output path, so the user sees it even when the console
            // tab is not in view.
            await _dialogs.ShowInfoAsync("Convert from InCarta", "Created seg.json:\r\n" + result.OutputPath + "\r\n\r\nEnter/select that path when FIVTools asks for the segmentation JSON/settings file. This is not 1:1; it is a good STARTING POINT." ).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { StatusMessage = "Convert from InCarta cancelled."; AppendOutput(StatusMessage); }
        catch (Exception ex) { StatusMessage = "Convert from InCarta failed: " + ex.Message; AppendOutput(StatusMessage); }
        finally { EndWork(); }
    }

    private async Task TecanDecodeAsync()
    {
        if (_dialogs is null) { StatusMessage = "Dialog service not available."; return; }
        // The file picker is limited to the tdd and xml extensions.
        var path = await _dialogs.PickFileAsync("Select Tecan Data Document", "Tecan Data Document", new[] { "tdd", "xml" });
        if (string.IsNullOrWhiteSpace(path)) { StatusMessage = "Tecan: no file selected."; AppendOutput(StatusMessage); return; }
        ResetOutput("Tecan Decode", false);
        BeginWork("Decoding Tecan file: " + System.IO.Path.GetFileName(path));
        try
        {
            // The converted CSVs are written as two files. Their paths come back on the result and
            // are shown in the status.
            var result = await Task.Run(() => _backend.Tecan.DecodeToCsv(path, null), _activeWorkCts!.Token).ConfigureAwait(true);
            StatusMessage = "Tecan decoded -> " + result.PreCsvPath + "; " + result.PostCsvPath;
            AppendOutput(StatusMessage);
        }
        catch (OperationCanceledException) { StatusMessage = "Tecan cancelled."; AppendOutput(StatusMessage); }
        catch (Exception ex) { StatusMessage = "Tecan failed: " + ex.Message; AppendOutput(StatusMessage); }
        finally { EndWork(); }
    }

    private void CancelActiveWork()
    {
        // Cancelling when no work is running does nothing. Each job watches its own token and
        // reports cancellation in its catch.
        _activeWorkCts?.Cancel();
    }


    private void TogglePlateSort(PlateSortColumn column)
    {
        // Clicking the active column again flips the direction. Clicking a new column starts
        // descending for Analyses and Latest Event, and ascending otherwise.
        if (_plateSortColumn == column)
        {
            _plateSortDescending = !_plateSortDescending;
        }
        else
        {
            _plateSortColumn = column;
            _plateSortDescending = column is PlateSortColumn.Analyses or PlateSortColumn.LatestEvent;
        }

        // All four headers are refreshed because switching columns removes the arrow from the old
        // header as well as adding it to the new one.
        OnPropertyChanged(nameof(PlateIdSortHeader));
        OnPropertyChanged(nameof(AqpSortHeader));
        OnPropertyChanged(nameof(AnalysesSortHeader));
        OnPropertyChanged(nameof(LatestEventSortHeader));
        SortVisiblePlates();
        var direction = _plateSortDescending ? "descending" : "ascending";
        // Any other column value, which includes LatestEvent, is labelled "Latest Event".
        var label = column switch
        {
            PlateSortColumn.PlateId => "Plate ID",
            PlateSortColumn.Aqp => "AQP",
            PlateSortColumn.Analyses => "Analyses",
            _ => "Latest Event"
        };
        StatusMessage = $"Sorted plates by {label} {direction}.";
    }

    /// <summary>
    /// Only the active column gets an arrow. For example, PlateId sorted descending gives "Plate ID
    /// ▼", and every other header shows just its label.
    /// </summary>
    private string BuildPlateSortHeader(string label, PlateSortColumn column)
    {
        if (_plateSortColumn != column)
        {
            return label;
        }
        return label + (_plateSortDescending ? " ▼" : " ▲");
    }

    private void SortVisiblePlates()
    {
        // When no sort column is chosen, the current order is kept.
        if (_plateSortColumn is null || Plates.Count < 2)
        {
            return;
        }

        var sorted = new List<PlateRow>(Plates);
        ApplyPlateSort(sorted);
        // Rows are moved in place rather than cleared and re-added, so the collection keeps the
        // same row objects. For example, with [C, A, B] sorted to [A, B, C], A moves from 1 to 0
        // giving [A, C, B], then B moves from 2 to 1. C is already in place, so it does not move.
        for (var targetIndex = 0; targetIndex < sorted.Count; targetIndex++)
        {
            var currentIndex = Plates.IndexOf(sorted[targetIndex]);
            if (currentIndex >= 0 && currentIndex != targetIndex)
            {
                Plates.Move(currentIndex, targetIndex);
            }
        }
    }

    private void ApplyPlateSort(List<PlateRow> rows)
    {
        if (_plateSortColumn is null || rows.Count < 2)
        {
            return;
        }

        // List.Sort is not stable. Equal rows keep a fixed order only because ComparePlateRows
        // breaks ties by plate ID.
        rows.Sort(ComparePlateRows);
    }

    private int ComparePlateRows(PlateRow left, PlateRow right)
    {
        var comparison = _plateSortColumn switch
        {
            PlateSortColumn.PlateId => ComparePlateText(left.PlateId, right.PlateId),
            PlateSortColumn.Aqp => ComparePlateText(left.Aqp, right.Aqp),
            PlateSortColumn.Analyses => CompareAnalysisCounts(left, right),
            PlateSortColumn.LatestEvent => left.LatestEventValue.CompareTo(right.LatestEventValue),
            _ => 0
        };

        // Ties on any other column are broken by plate ID. A PlateId sort does not need this.
        if (comparison == 0 && _plateSortColumn != PlateSortColumn.PlateId)
        {
            comparison = ComparePlateText(left.PlateId, right.PlateId);
        }

        // The sign is flipped after the tie-break, so descending order also reverses the
        // tie-break. For example, two plates with equal analysis counts, P2 and P10, sort as P10
        // before P2 under Analyses descending.
        return _plateSortDescending ? -comparison : comparison;
    }

    /// <summary>
    /// Compares the total analysis count first, then the InCarta count, then the SEG count.
    /// </summary>
    private static int CompareAnalysisCounts(PlateRow left, PlateRow right)
    {
        var comparison = left.TotalAnalysisCount.CompareTo(right.TotalAnalysisCount);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.IncartaCount.CompareTo(right.IncartaCount);
        return comparison == 0 ? left.SegCount.CompareTo(right.SegCount) : comparison;
    }

    private static int ComparePlateText(string left, string right)
    {
        // Nulls are compared as empty strings. The natural comparer orders embedded numbers by
        // value, so P2 comes before P10.
        return PlateTraversalService.NaturalStringComparer.Instance.Compare(left ?? "", right ?? "");
    }

    private void ApplyFilter()
    {
        // With no scans loaded, the visible list is emptied and the selection state is left alone.
        if (_backend.Session.ScanDisplays is null || _backend.Session.ScanDisplays.Count == 0)
        {
            Plates.Clear();
            return;
        }

        var matched = _backend.Traversal.FilterScans(
            _backend.Session.ScanDisplays, _backend.Session.ScanFolders,
            SearchText, OnlyAnalyses, RaftsOnly, OnlyToday, DateTime.Now);

        // Matches are found by the folder's display string, compared exactly, so a row is visible
        // only if its folder's ToString is in the matched set.
        var keep = new HashSet<string>(matched, StringComparer.Ordinal);
        _updatingPlateSelection = true;
        try
        {
            Plates.Clear();
            // Without search text, rows keep their _allPlates order. With search text, they follow
            // the ranking order the traversal service returned. Either order is then replaced by
            // the column sort when one is active.
            var visiblePlates = string.IsNullOrWhiteSpace(SearchText)
                ? _allPlates.Where(row => row.Folder is not null && keep.Contains(row.Folder.ToString())).ToList()
                : RankPlateRowsBySearchMatches(matched).ToList();
            ApplyPlateSort(visiblePlates);
            foreach (var row in visiblePlates) Plates.Add(row);
            // Every row in _allPlates is cleared, including hidden rows, so no selection carries
            // over past the filter.
            foreach (var row in _allPlates)
            {
                if (row.IsSelected) row.IsSelected = false;
            }
        }
        finally
        {
            // The flag is reset in finally, so an exception in the rebuild cannot leave it set.
            _updatingPlateSelection = false;
        }

        if (_selectedPlate is not null)
        {
            _selectedPlate = null;
            OnPropertyChanged(nameof(SelectedPlate));
        }
        NotifySelectedPlateContextChanged();
        // The analysis lists are reloaded for the selection just cleared, which empties them.
        LoadAnalysesForSelectedPlates();
        CalibrateCommand.RaiseCanExecuteChanged();
        RecomputeSelectionCommands();
    }

    private IEnumerable<PlateRow> RankPlateRowsBySearchMatches(IReadOnlyList<string> matchedDisplays)
    {
        // Each display string maps to a queue of rows, so rows with the same display text are
        // handed out one at a time. For example, two rows shown as "X" and matches ["X", "X", "Y"]
        // give both X rows in order, then Y if a row has that text.
        var rowsByDisplay = new Dictionary<string, Queue<PlateRow>>(StringComparer.Ordinal);
        foreach (var row in _allPlates)
        {
            var display = row.Folder?.ToString();
            if (string.IsNullOrWhiteSpace(display)) continue;
            if (!rowsByDisplay.TryGetValue(display, out var rows))
            {
                rows = new Queue<PlateRow>();
                rowsByDisplay.Add(display, rows);
            }
            rows.Enqueue(row);
        }

        foreach (var display in matchedDisplays)
        {
            // Extra matches for a display string whose rows have run out are skipped, so no row is
            // returned twice.
            if (rowsByDisplay.TryGetValue(display, out var rows) && rows.Count > 0)
            {
                yield return rows.Dequeue();
            }
        }
    }


    private void LoadAnalysesForSelectedPlates()
    {
        LoadAnalysesFor(SelectedPlates);
    }

    private void LoadAnalysesFor(IReadOnlyList<PlateRow> rows)
    {
        // Any SEG status load still running is stopped before the lists it reports on are
        // replaced.
        CancelSegContentStatusLoad();

        // Selected paths are saved before the lists are cleared. The rebuilt items are re-checked
        // by normalized, case-insensitive path, so selections survive a reload.
        var previousIncarta = IncartaItems
            .Where(i => i.IsSelected)
            .Select(i => NormalizeAnalysisPath(i.Folder?.FolderPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var previousSeg = SegItems
            .Where(s => s.IsSelected)
            .Select(s => NormalizeAnalysisPath(s.Folder?.FolderPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Handlers are detached first, so the discarded items stop calling
        // OnAnalysisSelectionChanged.
        foreach (var item in IncartaItems)
        {
            item.PropertyChanged -= OnAnalysisSelectionChanged;
        }
        foreach (var item in SegItems)
        {
            item.PropertyChanged -= OnAnalysisSelectionChanged;
        }
        IncartaItems.Clear();
        SegItems.Clear();
        // With no rows or no database, the lists stay empty and only the command states are
        // refreshed.
        if (rows is null || rows.Count == 0 || _backend.Session.Database is null) {
            RecomputeSelectionCommands();
            return;
        }

        // Large checksum dictionaries are only a cache. Reset between big operations so previous
        // datasets do not keep the GC/native memory high while the next one rebuilds.
        _backend.Traversal.ResetLookupsIfLarge(Math.Max(4096, rows.Count * 3));

        foreach (var row in rows)
        {
            if (row.Folder is null) continue;
            // Incarta analyses (cheap, no image load).
            foreach (var af in row.Folder.AnalysisFolders ?? Enumerable.Empty<FVelveRia.INCARTA_Analysis_Folder>())
            {
                var item = new IncartaItem(af, _backend.Traversal.FormatIncarta(af));
                item.IsSelected = previousIncarta.Contains(NormalizeAnalysisPath(af.FolderPath));
                item.PropertyChanged += OnAnalysisSelectionChanged;
                IncartaItems.Add(item);
            }
            // Classic SEG analyses.
            foreach (var sa in row.Folder.SegAnalysisFolders ?? Enumerable.Empty<FVelveRia.SEG_Analysis_Folder>())
            {
                var item = new SegItem(sa, _backend.Traversal.FormatSeg(sa));
                item.IsSelected = previousSeg.Contains(NormalizeAnalysisPath(sa.FolderPath));
                item.PropertyChanged += OnAnalysisSelectionChanged;
                SegItems.Add(item);
            }
        }

        // A single scan selection has ambiguous default behavior (Analyze all vs run most-recent
        // Incarta). Only auto-select when exactly one scan is selected; leave multi-select as-is.
        AutoSelectMostRecentAnalysisForSingleScan(rows);

        RecomputeSelectionCommands();
        // The status load works on a snapshot of the SEG items. Later edits to SegItems do not
        // change the list it walks.
        StartSegContentStatusLoad(SegItems.ToList());
    }

    private void AutoSelectMostRecentAnalysisForSingleScan(IReadOnlyList<PlateRow> rows)
    {
        if (rows.Count != 1)
        {
            return;
        }

        // Restored selections take priority, so nothing is picked automatically when any item is
        // already selected.
        if (IncartaItems.Any(i => i.IsSelected) || SegItems.Any(s => s.IsSelected))
        {
            return;
        }

        IncartaItem? latestIncarta = null;
        var latestIncartaTime = DateTime.MinValue;
        foreach (var item in IncartaItems)
        {
            var timestamp = GetFolderLastWriteTime(item.Folder?.FolderPath);
            // The first item is always taken, even with a MinValue timestamp, so a non-empty list
            // always yields a candidate.
            if (latestIncarta is null || timestamp > latestIncartaTime)
            {
                latestIncarta = item;
                latestIncartaTime = timestamp;
            }
        }

        SegItem? latestSeg = null;
        var latestSegTime = DateTime.MinValue;
        foreach (var item in SegItems)
        {
            // SEG folders use their recorded LastModified time first, and fall back to the
            // directory's write time only when none is recorded.
            var timestamp = item.Folder?.LastModified ?? DateTime.MinValue;
            if (timestamp == DateTime.MinValue)
            {
                timestamp = GetFolderLastWriteTime(item.Folder?.FolderPath);
            }
            if (latestSeg is null || timestamp > latestSegTime)
            {
                latestSeg = item;
                latestSegTime = timestamp;
            }
        }

        // The newer analysis wins, and SEG wins ties. For example, SEG at 10:00 and InCarta at
        // 10:05 selects InCarta. When both times are unknown, both are MinValue, so SEG is
        // selected.
        if (latestSeg is not null && (latestIncarta is null || latestSegTime >= latestIncartaTime))
        {
            latestSeg.IsSelected = true;
            return;
        }

        if (latestIncarta is not null)
        {
            latestIncarta.IsSelected = true;
        }
    }

    private static DateTime GetFolderLastWriteTime(string? folderPath)
    {
        // Blank paths, missing folders and read errors all give MinValue, which sorts before every
        // real timestamp.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return DateTime.MinValue;
        }

        try
        {
            return Directory.GetLastWriteTime(folderPath);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
