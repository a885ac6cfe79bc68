/*
 * Runs the analysis jobs started from the main window: compiling the selected INCARTA and SEG
 * analyses into a folder the user picks, batch segmentation of the selected plates from JSON
 * files, deleting analysis folders, and opening raft calibration or the metadata editor. Each job
 * checks its inputs first and reports each early exit through StatusMessage, and usually the
 * output pane. Long jobs are wrapped in BeginWork and EndWork, and cancellation and failures
 * become their own status lines. Compile and delete run on the thread pool through Task.Run, and
 * the list and cache updates happen after the await. Public Live MCP methods find and open plates
 * by id or path, and static path helpers normalize folders so they can be compared.
 */
using Avalonia.Threading;
using FIVE;
using FIVE.VelveRia;
using DORNEVIA;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Checks run in order (nothing selected, INCARTA without a database, SEG validation, no dialog
    /// service), and each writes its own status line and stops before the folder picker appears.
    /// The INCARTA and SEG compilations then run one after the other inside a single Task.Run, so
    /// an exception in the INCARTA run skips the SEG run and lands in the Compile failed branch.
    /// </summary>
    private async Task CompileSelectedAsync()
    {
        UsageLogService.LogEvent("Compilation", LogDirectoryPath);
        ResetOutput("Compilation", true);
        // Only the Folder of each checked row is kept. Either list may be empty, but the job needs
        // at least one of them.
        var selectedIncarta = IncartaItems.Where(i => i.IsSelected).Select(i => i.Folder).ToList();
        var selectedSeg = SegItems.Where(s => s.IsSelected).Select(s => s.Folder).ToList();

        if (selectedIncarta.Count == 0 && selectedSeg.Count == 0)
        {
            StatusMessage = "No analyses selected.";
            AppendOutput(StatusMessage);
            return;
        }

        if (selectedIncarta.Count > 0 && _backend.Session.Database is null)
        {
            StatusMessage = "INCARTA compile needs a loaded database.";
            AppendOutput(StatusMessage);
            return;
        }

        if (selectedSeg.Count > 0)
        {
            // SEG selections are validated by the backend before any dialog opens, and its reason
            // text is shown unchanged after "Compile rejected: ".
            var (valid, reason) = _backend.Compilation.ValidateSegCompilation(selectedSeg);
            if (!valid)
            {
                StatusMessage = "Compile rejected: " + reason;
                AppendOutput(StatusMessage);
                return;
            }
        }

        if (_dialogs is null)
        {
            StatusMessage = "Folder picker not available.";
            AppendOutput(StatusMessage);
            return;
        }

        // The picker starts in DefaultFolderPath when one is set, and otherwise in
        // GetEffectiveOutputFolder().
        var pickStart = !string.IsNullOrWhiteSpace(DefaultFolderPath)
            ? DefaultFolderPath
            : GetEffectiveOutputFolder();
        var chosen = await _dialogs.PickFolderAsync(
            "Select compilation output folder",
            pickStart).ConfigureAwait(true);

        // A cancelled picker returns a null or blank path, so the job stops here with no output
        // written.
        if (string.IsNullOrWhiteSpace(chosen))
        {
            StatusMessage = "Compile cancelled: no output folder selected.";
            AppendOutput(StatusMessage);
            return;
        }

        var output = chosen;
        // OutputFolderPath takes the chosen folder before the directory is created, so it keeps
        // that value even when creation fails below.
        OutputFolderPath = output;
        try
        {
            // CreateDirectory does nothing when the folder already exists. Any exception it throws
            // becomes a status line, and the job stops before BeginWork.
            Directory.CreateDirectory(output);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not create output folder: " + ex.Message;
            AppendOutput(StatusMessage);
            return;
        }

        BeginWork($"Compiling {selectedIncarta.Count} INCARTA and {selectedSeg.Count} SEG analyses . .", true, autoTab: true);
        try
        {
            // This token is read after BeginWork. Task.Run checks it only before the delegate
            // starts, and neither RunCompilation call is given it.
            var token = _activeWorkCts!.Token;
            await Task.Run(() =>
            {
                // The files go to the folder picked by the user, which is also recorded in
                // OutputFolderPath and reported at the end.
                var effectiveOutput = output;
                if (selectedIncarta.Count > 0)
                {
                    // The database is read again on the worker thread. If it is null by then, this
                    // throw is reported as "Compile failed: " with this message.
                    var db = _backend.Session.Database ?? throw new InvalidOperationException("INCARTA compile needs a loaded database.");
                    // Whether wavelength columns get renamed is decided once for the whole INCARTA
                    // batch, before the request is built.
                    var renameWavelengths = ShouldRenameIncartaWavelengths(selectedIncarta);
                    // The progress callback runs on the background thread. It sets ProgressValue,
                    // StatusMessage and output from there.
                    _backend.Compilation.RunCompilation(_backend.Compilation.CreateIncartaCompilationRequest(db, effectiveOutput, 0, 1000000, selectedIncarta, renameWavelengths), (percent, message) =>
                    {
                        ProgressValue = percent;
                        var incartaProgress = message?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(incartaProgress))
                        {
                            StatusMessage = incartaProgress;
                            // Multi-line text and started/finished lines replace the output pane,
                            // and other progress lines are appended to it.
                            if (IsCompilationSummary(incartaProgress))
                            {
                                ReplaceOutput(incartaProgress);
                            }
                            else
                            {
                                AppendOutput(incartaProgress);
                            }
                        }
                    });
                }

                if (selectedSeg.Count > 0)
                {
                    Action<int, string> segProgress = (percent, message) =>
                    {
                        ProgressValue = percent;
                        var msg = message?.Trim() ?? "";
                        // Blank messages only move the progress bar. The backend's own "SEG
                        // compilation complete." line is dropped, so the closing line is the
                        // "Compile complete" one written after both runs.
                        if (string.IsNullOrWhiteSpace(msg) || msg == "SEG compilation complete.") return;
                        StatusMessage = msg;
                        if (IsCompilationSummary(msg))
                        {
                            ReplaceOutput(msg);
                        }
                        else
                        {
                            AppendOutput(msg);
                        }
                    };
                    _backend.Compilation.RunCompilation(_backend.Compilation.CreateSegCompilationRequest(selectedSeg, effectiveOutput), segProgress);
                }
            }, token).ConfigureAwait(true);

            // The reported folder is the one the user picked, because both compilations received
            // it as effectiveOutput.
            StatusMessage = "Compile complete -> " + output;
            AppendOutput(StatusMessage, autoTab: true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Compile cancelled.";
            AppendOutput(StatusMessage, autoTab: true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Compile failed: " + ex.Message;
            AppendOutput(StatusMessage, autoTab: true);
        }
        finally
        {
            EndWork();
        }
    }

    /// <summary>
    /// Tells the compile progress handlers whether a message should replace the output pane instead
    /// of being appended. That happens for any text containing a line break, or any text that
    /// starts, ignoring case, with one of the four INCARTA/SEG started or finished prefixes. A null
    /// input is treated as empty and returns false.
    /// </summary>
    private static bool IsCompilationSummary(string status)
    {
        var text = status?.Trim() ?? "";
        return text.Contains('\n') ||
               text.Contains('\r') ||
               text.StartsWith("INCARTA compile started", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("INCARTA compile finished", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("SEG compile started", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("SEG compile finished", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renaming happens only when the setting is on (taken from _settings, or from the session
    /// settings when _settings is null) and every analysis's plate has a full set of abbreviations.
    /// If any plate lacks one, renaming is turned off for the whole batch and an output line names
    /// those plates.
    /// </summary>
    private bool ShouldRenameIncartaWavelengths(IReadOnlyList<INCARTA_Analysis_Folder> analyses)
    {
        var renameRequested = (_settings ?? _backend.Session.Settings)
            ?.RenameColumns_DuringInCartaCompile == true;
        // An empty list returns false even when renaming is requested.
        if (!renameRequested || analyses.Count == 0) return false;

        var plateIdsMissingAbbreviations = analyses
            .Where(folder =>
            {
                // A plate without wavelength notes gives a null column, which counts as missing
                // abbreviations. So does any abbreviation that is blank (including "-", which
                // becomes blank) or equal to "missing".
                var column = FindWavelengthColumn(folder);
                return column?.Array is null ||
                       column.Array.Any(v => string.IsNullOrWhiteSpace(v) ||
                                             string.Equals(v.Trim(), "missing", StringComparison.OrdinalIgnoreCase));
            })
            .Select(analysis => analysis.Parent?.PlateID
                ?? analysis.PlateID
                ?? analysis.FolderName
                ?? "unknown")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every plate has abbreviations, so the requested rename goes ahead.
        if (plateIdsMissingAbbreviations.Count == 0) return true;

        AppendOutput(
            "INCARTA compile: wavelength column renaming disabled because abbreviations are missing for " +
            string.Join(", ", plateIdsMissingAbbreviations) + ".");
        return false;
    }

    // The plate's wavelength abbreviations, one per channel ("-" is the unset mark); null when the
    // plate has no wavelength notes.
    private static WavelengthAbbreviationColumn? FindWavelengthColumn(INCARTA_Analysis_Folder folder)
    {
        // The notes come from the analysis's parent plate, so an analysis with no parent gives
        // null.
        var notes = folder.Parent?.InCell_Wavelength_Notes;
        return notes is null || notes.Count == 0
            ? null
            : new(notes.List.Select(n => n.Abbrev == "-" ? "" : n.Abbrev).ToArray());
    }

    /// <summary>
    /// Holds the abbreviations produced by FindWavelengthColumn, one string per wavelength note.
    /// </summary>
    private sealed record WavelengthAbbreviationColumn(string[] Array);

    /// <summary>
    /// Folder shared by the parent folders of the given analyses (an INCARTA plate's
    /// Results folder when it exists). Falls back to the effective output folder
    /// when the analyses have no common parent.
    /// </summary>
    private string ResolveCompilationOutputFolder(
        IReadOnlyList<INCARTA_Analysis_Folder> incarta,
        IReadOnlyList<SEG_Analysis_Folder> seg)
    {
        // Parent candidates are gathered from both lists, and folders with a blank path or no
        // parent directory are skipped.
        var parents = new List<string>();
        foreach (var segFolder in seg)
        {
            var parent = string.IsNullOrWhiteSpace(segFolder?.FolderPath)
                ? null
                : Path.GetDirectoryName(segFolder.FolderPath);
            if (!string.IsNullOrWhiteSpace(parent)) parents.Add(parent);
        }

        foreach (var incartaFolder in incarta)
        {
            var parentPath = incartaFolder?.Parent?.FullPath;
            if (!string.IsNullOrWhiteSpace(parentPath))
            {
                // For an INCARTA analysis with a known plate, the plate's Results subfolder is
                // used only if it already exists on disk, and otherwise the plate folder itself.
                // Without a plate path, the analysis folder's own parent is used.
                var resultsParent = Path.Combine(parentPath, "Results");
                parents.Add(Directory.Exists(resultsParent) ? resultsParent : parentPath);
            }
            else if (!string.IsNullOrWhiteSpace(incartaFolder?.FolderPath))
            {
                var parent = Path.GetDirectoryName(incartaFolder.FolderPath);
                if (!string.IsNullOrWhiteSpace(parent)) parents.Add(parent);
            }
        }

        // Candidates are normalized before deduplication, so "C:\data\plate\" and "c:/data/plate"
        // count as one folder.
        var distinctParents = parents
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeDirectoryPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (distinctParents.Count == 1)
        {
            return distinctParents[0];
        }

        // For several distinct parents, the deepest folder containing all of them is used. Parents
        // on different roots give null, and the effective output folder is returned instead, as it
        // is when no candidates were found.
        var commonParent = GetCommonDirectory(distinctParents);
        if (!string.IsNullOrWhiteSpace(commonParent))
        {
            return commonParent;
        }

        return GetEffectiveOutputFolder();
    }

    /// <summary>
    /// Returns an absolute path with no trailing separator, except for a bare root, which keeps its
    /// separator. Example: "C:\data\plate\" becomes "C:\data\plate", while "C:\" trims to "C:",
    /// matches the trimmed root, and so returns "C:\". On Unix "/" trims to empty and also returns
    /// the root "/".
    /// </summary>
    private static string NormalizeDirectoryPath(string path)
    {
        // GetFullPath can throw on malformed input, and nothing here catches it, so the exception
        // reaches the caller.
        var full = Path.GetFullPath(path).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(full) ?? "";
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar);
        if (!string.IsNullOrWhiteSpace(trimmed) &&
            !string.Equals(trimmed, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        return root;
    }

    /// <summary>
    /// The first directory is walked upward until it contains each later one, and later candidates
    /// start from the ancestor already reached. Example: ["C:\a\b\c", "C:\a\d"] climbs to "C:\a\b",
    /// then to "C:\a", which contains "C:\a\d", so "C:\a" is returned. An empty list returns null.
    /// </summary>
    private static string? GetCommonDirectory(IReadOnlyList<string> directories)
    {
        if (directories.Count == 0) return null;

        var common = directories[0];
        foreach (var candidate in directories.Skip(1))
        {
            while (!IsSameOrChildDirectory(common, candidate))
            {
                var parent = Path.GetDirectoryName(common);
                // GetDirectoryName returns null above a root. In that case, or if the parent
                // equals the current path, no shared ancestor exists and null is returned.
                if (string.IsNullOrWhiteSpace(parent) ||
                    string.Equals(parent, common, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                common = parent;
            }
        }

        return common;
    }

    private static bool IsSameOrChildDirectory(string parent, string child)
    {
        var normalizedParent = NormalizeDirectoryPath(parent);
        var normalizedChild = NormalizeDirectoryPath(child);
        if (string.Equals(normalizedParent, normalizedChild, StringComparison.OrdinalIgnoreCase)) return true;

        // Matching against the parent plus a separator stops "C:\data" from counting as the parent
        // of "C:\database". A root such as "C:\" already ends in a separator, so none is added.
        var parentPrefix = normalizedParent.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedParent
            : normalizedParent + Path.DirectorySeparatorChar;
        return normalizedChild.StartsWith(parentPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private async Task RunBatchSegmentationAsync()
    {
        UsageLogService.LogEvent("BatchSegmentation", LogDirectoryPath);
        // Without a dialog service only the status bar shows the reason, because the output pane
        // is not reset or written.
        if (_dialogs is null)
        {
            StatusMessage = "Dialog service not available.";
            return;
        }

        var selectedFolders = SelectedPlates
            .Where(p => p.Folder is not null)
            .Select(p => p.Folder!)
            .ToList();

        if (selectedFolders.Count == 0)
        {
            StatusMessage = "Select one or more plates before running batch segmentation.";
            AppendOutput(StatusMessage);
            return;
        }

        // Accept either one shared JSON (applies to all plates) OR one JSON per plate.
        var jsonFiles = await _dialogs.PickFilesAsync(
            $"Select 1 or {selectedFolders.Count} segmentation JSON file(s) — one primary engine per batch",
            "Segmentation JSON",
            new[] { "json" }).ConfigureAwait(true);

        if (jsonFiles.Count == 0)
        {
            StatusMessage = "Batch segmentation: no JSON selected.";
            AppendOutput(StatusMessage);
            return;
        }

        ResetOutput("Batch Segmentation / DI", true);

        // Vendor plates must have a metric pixel size before they reach batch segmentation.
        var pixelReadyFolders = await PrepareVendorPlatesForBatchAsync(selectedFolders).ConfigureAwait(true);
        if (pixelReadyFolders is null) return;
        selectedFolders = pixelReadyFolders;

        BeginWork($"Batch segmentation on {selectedFolders.Count} plate(s) . .", true, autoTab: true);

        try
        {
            // Progress<T> posts each report to the context it was created on. Because earlier
            // awaits resume with ConfigureAwait(true), that is the context the command was started
            // on. Every report replaces the pane: 0%, 100%, errors and complete/finished lines are
            // shown as they are, and other lines get a percentage prefix, for example " 42%
            // Segmenting well B3".
            var progress = new Progress<BatchSegmentationProgress>(p =>
            {
                ProgressValue = p.Percent;
                var msg = p.Message?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(msg)) return;
                StatusMessage = msg;
                var shouldStartNewOutputLine = p.Percent <= 0 ||
                    p.Percent >= 100 ||
                    msg.StartsWith("Error", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("complete", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("finished", StringComparison.OrdinalIgnoreCase);
                if (shouldStartNewOutputLine)
                {
                    ReplaceOutput(msg);
                }
                else
                {
                    ReplaceOutput($"{p.Percent,3}%  {msg}");
                }
            });

            var result = await _backend.BatchSegmentation.RunFromJsonAsync(
                selectedFolders, jsonFiles, progress, _activeWorkCts!.Token).ConfigureAwait(true);

            // Rescan the selected plates so the new SEG analyses show up.
            await RefreshAnalysisFoldersForSelectedPlatesAsync(false, _activeWorkCts.Token).ConfigureAwait(true);

            StatusMessage = $"Batch segmentation finished: {result.ProcessedFolders} processed, {result.SkippedFolders} skipped.";
            ReplaceOutput(StatusMessage);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Batch segmentation cancelled.";
            ReplaceOutput(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = "Batch segmentation failed: " + ex.Message;
            ReplaceOutput(StatusMessage);
        }
        finally
        {
            EndWork();
        }
    }

    /// <summary>
    /// Asks for confirmation when a dialog service exists, and deletes without asking when it does
    /// not. Deletion runs on the thread pool, and the rows whose folders are gone are removed, the
    /// plates are rescanned, and the counts and each error are listed.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        // The row objects are kept as well as their folders, so the same rows can be removed from
        // the lists afterwards.
        var selectedInCellItems = IncartaItems.Where(i => i.IsSelected).ToList();
        var selectedSegItems = SegItems.Where(s => s.IsSelected).ToList();

        var incarta = selectedInCellItems.Select(i => i.Folder).ToList();
        var seg = selectedSegItems.Select(s => s.Folder).ToList();
        var total = incarta.Count + seg.Count;

        if (total == 0)
        {
            StatusMessage = "Nothing selected to delete.";
            AppendOutput(StatusMessage);
            return;
        }

        var confirmed = _dialogs is null
            || await _dialogs.ConfirmAsync(
                "Delete analyses?",
                $"Permanently delete {total} analysis folder(s)?\nThis cannot be undone.",
                "OK", "Cancel");

        if (!confirmed)
        {
            StatusMessage = "Delete cancelled.";
            AppendOutput(StatusMessage);
            return;
        }

        ResetOutput("Delete", false);
        BeginWork($"Deleting {total} analyses . .", false, autoTab: true);

        try
        {
            var result = await Task.Run(() => _backend.Compilation.DeleteAnalyses(incarta, seg, msg =>
            {
                // The backend calls this from the worker thread, so each per-folder message is
                // posted to the UI thread at Background priority before it touches bound
                // properties.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    StatusMessage = "Deleted: " + msg;
                    AppendOutput(StatusMessage);
                }, Avalonia.Threading.DispatcherPriority.Background);
            }), _activeWorkCts!.Token).ConfigureAwait(true);

            // Rows are removed according to what is gone from disk, not according to the backend's
            // counts.
            RemoveDeletedAnalysisRows(selectedInCellItems, selectedSegItems);
            await RefreshAnalysisFoldersForSelectedPlatesAsync(false, _activeWorkCts.Token).ConfigureAwait(true);

            // Example: 3 INCARTA and 1 SEG removed with 2 errors reads "Deleted 3 INCARTA, 1 SEG
            // (2 error(s))", followed by one output line per error.
            StatusMessage = $"Deleted {result.IncartaDeleted} INCARTA, {result.SegDeleted} SEG" +
                            (result.Errors.Count > 0 ? $" ({result.Errors.Count} error(s))" : ".");
            AppendOutput(StatusMessage);
            foreach (var err in result.Errors)
            {
                AppendOutput(err);
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Delete cancelled.";
            AppendOutput(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = "Delete failed: " + ex.Message;
            AppendOutput(StatusMessage);
        }
        finally
        {
            EndWork();
        }
    }

    /// <summary>
    /// A row is dropped only if its folder path is non-blank and no longer exists, so folders that
    /// failed to delete keep their rows. Each dropped row is unsubscribed from
    /// OnAnalysisSelectionChanged before removal, and its analysis is removed from every cached
    /// plate. Backend lookups are reset only when something was removed, while selection commands
    /// are always recomputed.
    /// </summary>
    private void RemoveDeletedAnalysisRows(
        IReadOnlyList<IncartaItem> incartaItems,
        IReadOnlyList<SegItem> segItems)
    {
        var removedAny = false;

        foreach (var item in incartaItems ?? Array.Empty<IncartaItem>())
        {
            var path = item.Folder?.FolderPath;
            if (!AnalysisFolderWasDeleted(path)) continue;

            item.PropertyChanged -= OnAnalysisSelectionChanged;
            IncartaItems.Remove(item);
            RemoveCachedIncartaAnalysis(path);
            removedAny = true;
        }

        foreach (var item in segItems ?? Array.Empty<SegItem>())
        {
            var path = item.Folder?.FolderPath;
            if (!AnalysisFolderWasDeleted(path)) continue;

            item.PropertyChanged -= OnAnalysisSelectionChanged;
            SegItems.Remove(item);
            RemoveCachedSegAnalysis(path);
            removedAny = true;
        }

        if (removedAny)
        {
            _backend.Traversal.ResetLookups();
        }

        RecomputeSelectionCommands();
    }

    private static bool AnalysisFolderWasDeleted(string? path)
    {
        // A blank path never counts as deleted, so rows without a folder path are never removed.
        return !string.IsNullOrWhiteSpace(path) && !Directory.Exists(path);
    }

    private void RemoveCachedIncartaAnalysis(string deletedPath)
    {
        // Every cached plate is searched, not only the selected ones, and every entry matching the
        // deleted path is removed.
        foreach (var plate in _allPlates)
        {
            plate.Folder?.AnalysisFolders?.RemoveAll(folder =>
                SamePath(folder?.FolderPath, deletedPath));
        }
    }

    private void RemoveCachedSegAnalysis(string deletedPath)
    {
        foreach (var plate in _allPlates)
        {
            plate.Folder?.SegAnalysisFolders?.RemoveAll(folder =>
                SamePath(folder?.FolderPath, deletedPath));
        }
    }

    private static bool SamePath(string? left, string? right)
    {
        var a = NormalizeAnalysisPath(left);
        var b = NormalizeAnalysisPath(right);
        // Two blank paths never match, even though they would compare equal.
        return !string.IsNullOrWhiteSpace(a) &&
               !string.IsNullOrWhiteSpace(b) &&
               string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    // ---------- Live MCP operating surface ----------

    public INCELL_Folder? ResolvePlateForLiveMcp(string? path, string? plateId)
    {
        // A given path is tried first: a listed plate matching the path is preferred, and
        // otherwise an existing directory is wrapped in a new INCELL_Folder. The plate id is
        // consulted only when the path is blank or is not an existing directory.
        if (!string.IsNullOrWhiteSpace(path))
        {
            var normalizedPath = NormalizeLiveMcpPath(path);
            var existing = FindPlateForLiveMcp(normalizedPath);
            if (existing?.Folder is not null)
            {
                return existing.Folder;
            }

            if (Directory.Exists(normalizedPath))
            {
                try
                {
                    // If building a folder from an existing directory throws, the result is null,
                    // and the plate id is not tried.
                    return new INCELL_Folder(normalizedPath, (string?)null);
                }
                catch
                {
                    return null;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(plateId))
        {
            // Lookup by id also accepts a partial id or path fragment through FindPlateForLiveMcp,
            // so the first loose match may be returned.
            return FindPlateForLiveMcp(plateId)?.Folder;
        }

        return null;
    }

    public void OpenPlateForLiveMcp(INCELL_Folder folder)
    {
        ArgumentNullException.ThrowIfNull(folder);

        // The row is found by full path, then by plate id. If no listed row matches, the selection
        // is left as it is, but the calibration window still opens for the folder.
        var row = FindPlateForLiveMcp(folder.FullPath) ?? FindPlateForLiveMcp(folder.PlateID);
        if (row is not null)
        {
            SelectOnlyPlate(row);
        }

        OpenRaftCalibrationRequested?.Invoke(new RaftCalibrationViewModel(
            folder,
            _backend,
            _dialogs,
            applyOnlyMode: false,
            onSegmentationFinishedAsync: RefreshAnalysesAfterSegmentationAsync));

        StatusMessage = $"Live MCP opened raft calibration for {folder.PlateID}.";
        AppendOutput(StatusMessage);
    }

    public PlateRow? SelectPlateForLiveMcp(string query)
    {
        // When no plate matches, null is returned and the selection, analyses and status are left
        // unchanged.
        var row = FindPlateForLiveMcp(query);
        if (row is not null)
        {
            SelectOnlyPlate(row);
            LoadAnalysesFor(new[] { row });
            StatusMessage = $"Live MCP selected plate {row.PlateId}.";
            AppendOutput(StatusMessage);
        }

        return row;
    }

    public Task RefreshAnalysesForLiveMcpAsync(CancellationToken cancellationToken = default)
    {
        return RefreshSelectedAnalysisFoldersAsync(cancellationToken);
    }

    /// <summary>
    /// Two passes over _allPlates: exact id or same normalized path first, then id or path
    /// containing the query. Rows with an exact match always win. Example: with rows "P10" and "P1"
    /// in that order, the query "P1" returns "P1", not "P10".
    /// </summary>
    private PlateRow? FindPlateForLiveMcp(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;

        var normalizedPath = NormalizeLiveMcpPath(query);
        var normalizedQuery = query.Trim();

        foreach (var row in _allPlates)
        {
            if (string.Equals(row.PlateId, normalizedQuery, StringComparison.OrdinalIgnoreCase) ||
                SameLiveMcpPath(row.Folder?.FullPath, normalizedPath))
            {
                return row;
            }
        }

        foreach (var row in _allPlates)
        {
            // The partial path test uses the raw query trimmed of whitespace, not its normalized
            // form.
            if (row.PlateId.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase) ||
                ContainsIgnoreCase(row.Folder?.FullPath, query))
            {
                return row;
            }
        }

        return null;
    }

    private static bool ContainsIgnoreCase(string? value, string query)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.IsNullOrWhiteSpace(query) &&
               value.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameLiveMcpPath(string? left, string? right)
    {
        var a = NormalizeLiveMcpPath(left);
        var b = NormalizeLiveMcpPath(right);
        return !string.IsNullOrWhiteSpace(a) &&
               !string.IsNullOrWhiteSpace(b) &&
               string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeLiveMcpPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";

        // Surrounding whitespace, then double quotes, then trailing separators are removed before
        // GetFullPath. Example: "\"C:\data\plate\\"" becomes "C:\data\plate". If GetFullPath
        // throws, the trimmed text is returned as it is.
        var trimmed = path.Trim().Trim('"');
        try
        {
            return Path.GetFullPath(trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch
        {
            return trimmed;
        }
    }

    // ---------- Raft calibration ----------

    private async Task CalibrateSelectedPlateAsync()
    {
        // Steps run in order: exactly one plate with a folder, an optional conversion offer, the
        // vendor pixel-size check, locating the plate metadata, and then opening the dialog. Each
        // failed step ends the command, and only the first check reports to the status bar alone.
        UsageLogService.LogEvent("CalCheck", LogDirectoryPath);
        var selectedRows = SelectedPlates;
        if (selectedRows.Count != 1 || selectedRows[0].Folder is null)
        {
            StatusMessage = "Select exactly one plate before opening raft calibration.";
            return;
        }

        var selectedRow = selectedRows[0];
        var folder = selectedRow.Folder!;
        // A plate whose metadata can be converted and that has no loaded images is
        // offered the OME-TIFF conversion first.
        var canConvertToPlateJson = OmeTiffConverter.IsConvertiblePlateMetadataPath(folder.XDCE?.FilePath) &&
                                    LoadedImageCount(folder) == 0;
        if (canConvertToPlateJson)
        {
            var converterOpened = await TryOfferOmeTiffConversionAsync(selectedRow).ConfigureAwait(true);
            if (converterOpened) return;
        }

        // Vendor plates need a metric pixel size before the raft dialog opens.
        if (!await EnsureVendorPixelSizeAsync(folder, selectedRow.PlateId).ConfigureAwait(true))
            return;

        // This call may rewrite the folder's stored metadata path when it finds the file
        // elsewhere.
        if (!TryResolvePlateMetadataSource(folder, out var missingMetadataPath))
        {
            var message =
                "The plate metadata (JDCE/XDCE or other metadata source) could not be located." +
                Environment.NewLine + Environment.NewLine +
                "Restore or recreate the metadata, refresh the Library, and then try Open Scan again.";
            if (!string.IsNullOrWhiteSpace(missingMetadataPath))
            {
                message += Environment.NewLine + Environment.NewLine +
                           "Expected metadata: " + missingMetadataPath;
            }

            StatusMessage = "Could not open " + selectedRow.PlateId + ": plate metadata was not found.";
            AppendOutput(StatusMessage);
            if (_dialogs is not null)
            {
                await _dialogs.ShowInfoAsync("Plate metadata not found", message).ConfigureAwait(true);
            }
            return;
        }

        try
        {
            var vm = new RaftCalibrationViewModel(
                folder,
                _backend,
                _dialogs,
                applyOnlyMode: false,
                onSegmentationFinishedAsync: RefreshAnalysesAfterSegmentationAsync);
            OpenRaftCalibrationRequested?.Invoke(vm);
            StatusMessage = "Opened raft calibration for " + selectedRow.PlateId + ".";
            AppendOutput(StatusMessage);
        }
        catch (Exception ex)
        {
            // An exception while building the view model is logged, shown in status and output,
            // and shown in an info dialog when one is available.
            CoreImageLoader.ExceptionHelper.LogException(ex);
            StatusMessage = $"Could not open raft calibration for {selectedRow.PlateId}: {ex.Message}";
            AppendOutput(StatusMessage);
            if (_dialogs is not null)
            {
                await _dialogs.ShowInfoAsync("Could not open scan", StatusMessage).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Returns true when the stored metadata path exists as a file or directory. Otherwise it
    /// searches the plate folder and writes the first existing candidate back into
    /// folder.XDCE.FilePath, which changes the shared plate object. When nothing is found,
    /// expectedPath keeps the stored path (empty when there is no XDCE object), so the caller can
    /// show what was expected.
    /// </summary>
    private static bool TryResolvePlateMetadataSource(INCELL_Folder folder, out string expectedPath)
    {
        expectedPath = folder.XDCE?.FilePath?.Trim() ?? "";
        if (PathExists(expectedPath))
        {
            return true;
        }

        if (folder.XDCE is null ||
            string.IsNullOrWhiteSpace(folder.FullPath) ||
            !Directory.Exists(folder.FullPath))
        {
            return false;
        }

        foreach (var path in XDCE.GetXDCEPaths(
            folder.FullPath,
            INCELL_Folder.RecurseSome,
            folder.XDCE,
            folder.XDCE.IsVendorPlate))
        {
            if (!PathExists(path))
            {
                continue;
            }

            folder.XDCE.FilePath = path;
            expectedPath = path;
            return true;
        }

        return false;
    }

    private static bool PathExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return File.Exists(path) || Directory.Exists(path);
    }

    // ---------- Metadata editor ----------

    private void EditMetadataForSelected()
    {
        UsageLogService.LogEvent("EditMetadata", LogDirectoryPath);
        // Plates without a folder are skipped, so a selection of only such plates counts as empty.
        var folders = SelectedPlates.Where(p => p.Folder is not null).Select(p => p.Folder!).ToList();
        if (folders.Count == 0)
        {
            StatusMessage = "Select at least one plate before editing metadata.";
            return;
        }

        OpenMetadataEditorRequested?.Invoke(new MetadataEditor.MetadataEditorViewModel(folders));
        StatusMessage = $"Opened metadata editor for {folders.Count} plate(s).";
        AppendOutput(StatusMessage);
    }
}
