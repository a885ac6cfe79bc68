/*
 * Loads a scanned plate database into the shared session and the plate list, opens and runs the
 * experiment catalog, toggles folder watching, refreshes the selection-dependent commands, and
 * sends the selected analyses to Apres. A catalog record reaches the library through
 * UseCatalogRecordInLibraryAsync, which loads the database and hands it to ApplyLoadedDatabase,
 * which rebuilds the rows and then calls ApplyFilter. Most paths write back into _backend.Session
 * and _settings through ApplySettingsToSession. Long operations are bracketed by BeginWork and
 * EndWork and read _activeWorkCts between them. When Apres cannot be found, a dialog flow lets the
 * user pick the executable, saves it and retries the launch once.
 */
using FIVE.VelveRia;
using DORNEVIA;
using FIVE_Tools_Main;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void ApplyLoadedDatabase(INCELL_DB db, string basePath)
    {
        // The display array keeps every folder in database order, duplicates included. Both
        // dictionaries group by the same display string and keep the last folder in each group. So
        // two folders that both show as "PlateA" give two display entries but only one key, and
        // that key maps to the later folder.
        string[] display = db.Folders.Select(x => x.ToString()).ToArray();
        Dictionary<string, string> paths = db.Folders
            .GroupBy(p => p.ToString())
            .ToDictionary(x => x.Key, x => x.Last().FullPath);
        Dictionary<string, INCELL_Folder> map = db.Folders
            .GroupBy(p => p.ToString())
            .ToDictionary(x => x.Key, x => x.Last());

        // Session is replaced with a record `with` copy, so every member not listed here keeps its
        // previous value.
        _backend.Session = _backend.Session with
        {
            Database = db,
            Settings = _settings,
            SourceFolder = basePath,
            DestinationFolder = OutputFolderPath,
            ScanDisplays = display,
            ScanFolderPaths = paths,
            ScanFolders = map,
            LastUpdated = DateTime.Now
        };

        // Handlers are detached before Clear so that rows dropped from the list can no longer
        // trigger OnPlateSelectionChanged.
        foreach (PlateRow old in _allPlates)
            old.PropertyChanged -= OnPlateSelectionChanged;

        _allPlates.Clear();
        // Rows are rebuilt newest first by LatestEvent, and each one is subscribed so that its
        // selection changes reach the view model.
        foreach (INCELL_Folder f in db.Folders.OrderByDescending(f => f.LatestEvent))
        {
            var row = new PlateRow(f);
            row.PropertyChanged += OnPlateSelectionChanged;
            _allPlates.Add(row);
        }

        // Lookups are reset only after the new rows exist, and the filter runs last over the
        // rebuilt _allPlates.
        _backend.Traversal.ResetLookups();
        ApplyFilter();
    }

    private void OpenExperimentCatalog()
    {
        // A blank remote root is replaced by a suggestion built from recent folders. The delegates
        // passed below let the dialog read the output folder, persist its edited settings and open
        // a record in the library.
        var settings = new ExperimentCatalogDialogSettings(
            string.IsNullOrWhiteSpace(RemoteExperimentRootPath)
                ? BuildCatalogRootSuggestion()
                : RemoteExperimentRootPath,
            ExperimentCatalogStorePath,
            ExperimentCatalogGoogleSheetsEnabled,
            ExperimentCatalogGoogleCredentialPath,
            ExperimentCatalogGoogleSpreadsheetId,
            ExperimentCatalogGoogleSheetName,
            ExperimentCatalogGoogleSheetGid);

        // With the null-conditional invoke, the argument list is not evaluated when there is no
        // subscriber, so no ExperimentCatalogViewModel is built in that case.
        OpenExperimentCatalogRequested?.Invoke(new ExperimentCatalogViewModel(
            _backend,
            settings,
            GetEffectiveOutputFolder,
            ApplyExperimentCatalogDialogSettingsAsync,
            UseCatalogRecordInLibraryAsync));
    }

    private string BuildCatalogRootSuggestion()
    {
        // A null MRU list counts as empty and the current folder is appended. Blank entries are
        // dropped, the rest are trimmed, and case-insensitive duplicates are removed, keeping the
        // first occurrence. For example, "C:\Data " and "c:\data" plus a blank selection give the
        // single line "C:\Data". The result is an empty string when nothing remains.
        IEnumerable<string> paths = (_settings.MRU_FolderPaths ?? [])
            .Append(SelectedFolderPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return string.Join(Environment.NewLine, paths);
    }

    /// <summary>
    /// The dialog values are copied into the bound properties and pushed into the session before
    /// saving. A save failure is only logged, so the dialog still gets a completed task. The work
    /// is synchronous despite the Task signature.
    /// </summary>
    private Task ApplyExperimentCatalogDialogSettingsAsync(ExperimentCatalogDialogSettings values)
    {
        RemoteExperimentRootPath = values.Roots;
        ExperimentCatalogStorePath = values.StorePath;
        ExperimentCatalogGoogleSheetsEnabled = values.GoogleEnabled;
        ExperimentCatalogGoogleCredentialPath = values.GoogleCredentialPath;
        ExperimentCatalogGoogleSpreadsheetId = values.GoogleSpreadsheetId;
        ExperimentCatalogGoogleSheetName = values.GoogleSheetName;
        ExperimentCatalogGoogleSheetGid = values.GoogleSheetGid;
        ApplySettingsToSession();
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            AppendOutput($"Could not save catalog settings: {ex.Message}", record: false);
        }

        return Task.CompletedTask;
    }

    private async Task UseCatalogRecordInLibraryAsync(ExperimentCatalogLibraryTarget target)
    {
        // A null target or a blank location leaves the library untouched.
        if (target is null || string.IsNullOrWhiteSpace(target.Location))
            return;

        // The folder and the search text are set before the load, so a failed load still leaves
        // the library pointed at the record's folder and filtered by its plate id.
        SetSelectedSourceFolder(target.Location, logSelection: true);
        SearchText = target.PlateId;
        ApplySettingsToSession();

        // The load reads SelectedFolderPath as just set. ConfigureAwait(true) resumes on the
        // captured context, where the rows and StatusMessage are updated.
        DatabaseLoadResult result = await _backend.DatabaseLoader
            .LoadAsync(SelectedFolderPath)
            .ConfigureAwait(true);
        // Success also needs a non-null database. Otherwise the message carries result.Error and
        // tells the user to use Refresh.
        if (result.Success && result.Database != null)
        {
            ApplyLoadedDatabase(result.Database, result.BasePath);
            StatusMessage = $"Opened {target.ExperimentId} / {target.PlateId} from the catalog using the cached database.";
        }
        else
        {
            StatusMessage = $"Catalog selected {target.ExperimentId} / {target.PlateId}. The Library source and filter are ready; use Refresh to scan this folder ({result.Error}).";
        }

        AppendOutput(StatusMessage, record: false);
    }

    private async Task RunCatalogAsync()
    {
        ResetOutput("Catalog");
        BeginWork("Building experiment catalog . .", false, true);
        try
        {
            string requestedOutputFolder = GetEffectiveOutputFolder();
            // When the requested folder cannot be written, a fallback is used. The comparison
            // ignores case, so a difference only in case is not reported. The chosen folder is
            // stored before the session update so that the session and the catalog run use the
            // same folder.
            string outputFolder = await ResolveWritableOutputFolderAsync(requestedOutputFolder).ConfigureAwait(true);
            if (!string.Equals(requestedOutputFolder, outputFolder, StringComparison.OrdinalIgnoreCase))
                AppendOutput($"Output folder unavailable; using fallback: {outputFolder}");
            OutputFolderPath = outputFolder;
            ApplySettingsToSession();

            // Cancellation through this token surfaces as OperationCanceledException and is
            // reported as "Catalog cancelled." below.
            ExperimentCatalogRunResult result = await _backend.ExperimentCatalog.RunAsync(
                outputFolder,
                RemoteExperimentRootPath,
                ExperimentCatalogStorePath,
                BuildExperimentCatalogGoogleOptions(),
                _activeWorkCts!.Token);

            // A null result or an empty message falls back to "Catalog built.". The
            // null-conditional checks below skip the path lines in that case.
            StatusMessage = string.IsNullOrEmpty(result?.Message) ? "Catalog built." : result.Message;
            AppendOutput(StatusMessage);
            if (!string.IsNullOrWhiteSpace(result?.LocalCsvPath))
                AppendOutput($"Catalog CSV: {result.LocalCsvPath}");
            if (!string.IsNullOrWhiteSpace(result?.ErrorLogPath))
                AppendOutput($"Catalog errors: {result.ErrorLogPath}");
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Catalog cancelled.";
            AppendOutput(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Catalog failed: {ex.Message}";
            AppendOutput(StatusMessage);
        }
        finally
        {
            // EndWork runs on success, on cancellation and on failure alike.
            EndWork();
        }
    }

    /// <summary>
    /// Null values become empty strings after trimming, except the sheet name, which falls back to
    /// the stored default. A whitespace-only sheet name trims to "" and does not get the default.
    /// Writing always starts at cell A3.
    /// </summary>
    private GoogleSheetOptions BuildExperimentCatalogGoogleOptions() => new()
    {
        Enabled = ExperimentCatalogGoogleSheetsEnabled,
        CredentialJsonPath = ExperimentCatalogGoogleCredentialPath?.Trim() ?? "",
        SpreadsheetId = ExperimentCatalogGoogleSpreadsheetId?.Trim() ?? "",
        SheetName = ExperimentCatalogGoogleSheetName?.Trim() ?? Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSheetName(),
        SheetGid = ExperimentCatalogGoogleSheetGid?.Trim() ?? "",
        StartCell = "A3",
    };

    private async Task ToggleWatcherAsync()
    {
        if (_backend.Watcher.IsMonitoring)
        {
            _backend.Watcher.StopMonitoring();
            StatusMessage = "Watcher stopped.";
            AppendOutput(StatusMessage);
        }
        else
        {
            // The selected folder is preferred, and the session's source folder is used only when
            // the selection is blank.
            string root = string.IsNullOrWhiteSpace(SelectedFolderPath)
                ? _backend.Session.SourceFolder
                : SelectedFolderPath;

            // The early return skips the WatcherStateLabel notification because the watcher state
            // has not changed.
            if (string.IsNullOrWhiteSpace(root) || !await BoundedFileSystem.DirectoryExistsAsync(root).ConfigureAwait(true))
            {
                StatusMessage = "Pick a valid source folder before starting the watcher.";
                AppendOutput(StatusMessage);
                return;
            }

            // Every message from the watcher replaces the status text and is also appended to the
            // output.
            bool started = _backend.Watcher.StartMonitoring(root, msg =>
            {
                StatusMessage = msg;
                AppendOutput(msg);
            });
            StatusMessage = started
                ? "Watching: " + root
                : "Watcher could not start.";
            AppendOutput(StatusMessage);
        }
        // Raised after either branch so that bindings re-read the label against the new monitoring
        // state.
        OnPropertyChanged(nameof(WatcherStateLabel));
    }

    /// <summary>
    /// Counts the selected INCARTA and SEG items together. HasSelectedCompileTargets and
    /// HasAnySelectedAnalyses therefore give the same answer by different routes.
    /// </summary>
    private int SelectedCompileTargetCount =>
        IncartaItems.Count(i => i.IsSelected) + SegItems.Count(s => s.IsSelected);

    private bool HasSelectedCompileTargets() => SelectedCompileTargetCount >= 1;

    private bool HasAnySelectedAnalyses() =>
        IncartaItems.Any(i => i.IsSelected) || SegItems.Any(s => s.IsSelected);

    /// <summary>
    /// GetSelectedPlateFolderPaths is called afresh each time, so this can-execute check reflects
    /// the current rows.
    /// </summary>
    private bool HasSelectedPlateFolderPaths() => GetSelectedPlateFolderPaths().Count > 0;

    /// <summary>
    /// Raising CanExecuteChanged makes the UI re-query each command. A new command whose
    /// availability depends on selection has to be added here, or its enabled state goes stale.
    /// </summary>
    private void RecomputeSelectionCommands()
    {
        CompileSelectedCommand.RaiseCanExecuteChanged();
        SendToApresCommand.RaiseCanExecuteChanged();
        CopySelectedPlateFolderPathsCommand.RaiseCanExecuteChanged();
        OpenSelectedAnalysisFolderCommand.RaiseCanExecuteChanged();
        CopySelectedAnalysisPathsCommand.RaiseCanExecuteChanged();
        BatchSegmentationCommand.RaiseCanExecuteChanged();
        DeleteSelectedCommand.RaiseCanExecuteChanged();
        CalibrateCommand.RaiseCanExecuteChanged();
        EditMetadataCommand.RaiseCanExecuteChanged();
        CopyPlateMapCommand.RaiseCanExecuteChanged();
        PastePlateMapCommand.RaiseCanExecuteChanged();
        GetAnnotationsCommand.RaiseCanExecuteChanged();
        ImportSegAnnotationsCommand.RaiseCanExecuteChanged();
        CheckAnnotationsCommand.RaiseCanExecuteChanged();
        SaveAnnotationsCommand.RaiseCanExecuteChanged();
        RefreshAnalysesCommand.RaiseCanExecuteChanged();
    }

    private async Task SendToApresAsync()
    {
        // The usage event is logged before the selection check, so attempts with nothing selected
        // are logged too.
        UsageLogService.LogEvent("SendToApres", LogDirectoryPath);

        List<INCARTA_Analysis_Folder> incartaFolders = IncartaItems
            .Where(i => i.IsSelected)
            .Select(i => i.Folder)
            .ToList();

        List<SEG_Analysis_Folder> segFolders = SegItems
            .Where(s => s.IsSelected)
            .Select(s => s.Folder)
            .ToList();

        // The method returns before BeginWork, so an empty selection never enters the busy state.
        if (incartaFolders.Count == 0 && segFolders.Count == 0)
        {
            StatusMessage = "No analyses selected for Apres.";
            AppendOutput(StatusMessage);
            return;
        }

        string launchStartMessage = $"Sending {incartaFolders.Count} INCARTA and {segFolders.Count} SEG analysis folder(s) to Apres...";
        // The seed is null when no plate is selected or when the plate has no folder.
        string? foldernameSeed = FirstSelectedPlate?.Folder?.FullPath;
        var request = new ApresLaunchRequest(incartaFolders, segFolders, GetEffectiveOutputFolder(), ApresExecutablePath, foldernameSeed);

        ApresLaunchResult? result = null;
        BeginWork(launchStartMessage, false, false);
        try
        {
            // Progress<T> raises its callback on the context captured when it is constructed. A
            // stage of "compile", in any case, is labelled "Apres data" and every other stage
            // "Apres update". A percent of 7.6 is clamped to the 0–100 range and rendered at width
            // 3 with no decimals, giving "Apres data   8%  message".
            var progress = new Progress<ApresLaunchProgress>(update =>
            {
                StatusMessage = update.Message;
                string scope = update.Stage.Equals("compile", StringComparison.OrdinalIgnoreCase)
                    ? "Apres data"
                    : "Apres update";
                if (update.Percent is double percent)
                {
                    ProgressValue = Math.Clamp(percent, 0, 100);
                    UpdateProgressLine($"{scope} {ProgressValue,3:0}%  {update.Message}");
                }
                else
                {
                    UpdateProgressLine($"{scope}  {update.Message}");
                }
            });

            result = await _apresLaunch.LaunchAsync(request, _activeWorkCts!.Token, progress);
            AppendApresLaunchResult(result);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Apres update canceled.";
            AppendOutput(StatusMessage, record: true);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not update or launch Apres: {ex.Message}";
            AppendOutput(StatusMessage, record: true);
        }
        finally
        {
            EndWork();
        }

        // The prompt runs after EndWork and outside the try, and only when LaunchAsync returned a
        // result. Exceptions and cancellation leave result null. Errors raised by the prompt
        // propagate to the caller.
        if (result is not null)
            await PromptForMissingApresExecutableAsync(request, result);
    }

    private void AppendApresLaunchResult(ApresLaunchResult result)
    {
        StatusMessage = result.Message;
        AppendOutput(StatusMessage, record: true);
        if (!string.IsNullOrWhiteSpace(result.ManifestPath))
            AppendOutput($"Apres manifest: {result.ManifestPath}", record: true);
        if (!string.IsNullOrWhiteSpace(result.ExecutablePath))
            AppendOutput($"Apres executable: {result.ExecutablePath}", record: true);

        // Checked locations are listed only on failure, at most 12 of them, each on its own line
        // indented by two spaces.
        if (!result.Success && result.CheckedExecutablePaths?.Count > 0)
        {
            string checkedPaths = string.Join(Environment.NewLine + "  ", result.CheckedExecutablePaths.Take(12));
            AppendOutput($"Checked Apres locations:{Environment.NewLine}  {checkedPaths}", record: true);
        }
    }

    private async Task PromptForMissingApresExecutableAsync(ApresLaunchRequest request, ApresLaunchResult result)
    {
        // The prompt appears only when the launch failed, no executable was reported and a dialog
        // service exists.
        if (result.Success || !string.IsNullOrWhiteSpace(result.ExecutablePath) || _dialogs is null)
            return;

        string expectedName = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? "Apres.Avalonia.exe"
            : "Apres.Avalonia";

        string message = "FIVE Tools wrote the Apres manifest, but could not find the Apres application." + Environment.NewLine + Environment.NewLine
            + "A file picker will open next. Select the Apres executable." + Environment.NewLine + Environment.NewLine
            + "Good places to look: Program Files, an Apres or ApresFT folder beside FIVE Tools, or the Apres project bin folder in a development checkout." + Environment.NewLine + Environment.NewLine
            + "After you choose the executable, FIVE Tools will save ApresExecutablePath and retry the launch automatically.";
        await _dialogs.ShowInfoAsync("Apres not found", message);

        // The exe filter applies on Windows only. Elsewhere a null filter is passed.
        string[]? filters = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? ["exe"]
            : null;
        string? selectedFile = await _dialogs.PickFileAsync("Select Apres executable", "Apres executable", filters);
        // If the file picker is cancelled, a folder picker follows and that folder is searched.
        // Cancelling both ends the flow silently.
        if (string.IsNullOrWhiteSpace(selectedFile))
        {
            string? selectedFolder = await _dialogs.PickFolderAsync("Select Apres folder");
            if (string.IsNullOrWhiteSpace(selectedFolder))
                return;

            selectedFile = FindApresExecutableInFolder(selectedFolder, expectedName);
            if (string.IsNullOrWhiteSpace(selectedFile))
            {
                await _dialogs.ShowInfoAsync(
                    "Apres executable not found",
                    "FIVE Tools did not find the Apres executable inside the folder you selected. If Apres has not been built or installed yet, build or install it, then try Run in Apres FT again.");
                return;
            }
        }

        // The chosen file must carry the expected name, ignoring case. Any location is accepted
        // once the name matches, and a folder-search hit always matches because it is built from
        // expectedName.
        if (!string.Equals(Path.GetFileName(selectedFile), expectedName, StringComparison.OrdinalIgnoreCase))
        {
            await _dialogs.ShowInfoAsync(
                "Wrong executable selected",
                "Please select the Apres app executable. FIVE Tools will keep the manifest it already wrote, and you can try Run in Apres FT again.");
            return;
        }

        // The path is stored and saved before the retry. A save failure is logged, but the retry
        // still proceeds.
        ApresExecutablePath = selectedFile;
        ApplySettingsToSession();
        try
        {
            _settings.Save();
            AppendOutput($"Saved Apres executable setting: {selectedFile}", record: true);
        }
        catch (Exception ex)
        {
            AppendOutput($"Could not save Apres executable setting: {ex.Message}", record: true);
        }

        // The retry passes no cancellation token or progress and is not wrapped in a try. Its
        // result is only logged, so a second failure does not reopen this prompt.
        ApresLaunchResult retry = await _apresLaunch.LaunchAsync(request with { ConfiguredExecutablePath = selectedFile });
        AppendApresLaunchResult(retry);
    }

    private static string? FindApresExecutableInFolder(string folderPath, string expectedName)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return null;

        // Fixed candidate locations are tried first, in order, and the first existing file is
        // returned as a full path.
        foreach (string candidate in BuildApresFolderCandidates(folderPath, expectedName))
        {
            if (File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }

        // Bounded search: a few folders deep, with a visited set to avoid following symlink loops.
        const int maxResultsToInspect = 500;
        // The root is depth 0. Folders at depth 6 are checked for the file but never expanded. The
        // cap of 500 counts distinct folders inspected, not entries queued.
        const int maxDepth = 6;
        Queue<(string Path, int Depth)> queue = new();
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        queue.Enqueue((folderPath, 0));
        int inspected = 0;

        while (queue.Count > 0 && inspected < maxResultsToInspect)
        {
            (string current, int depth) = queue.Dequeue();
            string currentFull;
            try
            {
                // A path that cannot be made absolute is skipped without being counted.
                currentFull = Path.GetFullPath(current);
            }
            catch
            {
                continue;
            }
            // Visited entries are full paths compared without case, so a folder reached twice is
            // inspected and counted once.
            if (!visited.Add(currentFull))
                continue;
            inspected++;

            string possible = Path.Combine(currentFull, expectedName);
            if (File.Exists(possible))
                return Path.GetFullPath(possible);

            if (depth >= maxDepth)
                continue;

            try
            {
                foreach (string child in Directory.EnumerateDirectories(currentFull))
                    queue.Enqueue((child, depth + 1));
            }
            catch
            {
                // Skip inaccessible folders; the user can still select the executable manually.
            }
        }

        return null;
    }

    private static IEnumerable<string> BuildApresFolderCandidates(string folderPath, string expectedName)
    {
        // Candidates are produced lazily, so the caller stops checking the file system at the
        // first hit.
        string root = folderPath.Trim();
        yield return Path.Combine(root, expectedName);
        yield return Path.Combine(root, "Apres", expectedName);
        yield return Path.Combine(root, "ApresFT", expectedName);
        yield return Path.Combine(root, "ApresFIVT", expectedName);
        yield return Path.Combine(root, "Apres.Avalonia", expectedName);

        // Fallback for developer checkouts where the build output sits deeper in the tree.
        yield return Path.Combine(root, "src", "Apres.Avalonia", "bin", "Debug", "net10.0", expectedName);
        yield return Path.Combine(root, "src", "Apres.Avalonia", "bin", "Release", "net10.0", expectedName);
    }

    /// <summary>
    /// Formats the assembly version as four dot-separated parts, or returns "unknown" when the
    /// assembly has no version.
    /// </summary>
    private static string ResolveApplicationDisplayVersion()
    {
        System.Reflection.Assembly? assembly = typeof(MainWindowViewModel).Assembly;
        Version? version = assembly.GetName().Version;

        if (version is not null)
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";

        return "unknown";
    }

    private static string ResolveApplicationBuildDetails()
    {
        System.Reflection.Assembly? assembly = typeof(MainWindowViewModel).Assembly;
        string displayVersion = ResolveApplicationDisplayVersion();

        string? informationalVersion = System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(assembly)?.InformationalVersion;

        string? assemblyLocation = assembly.Location;
        string? fileVersion = null;

        // Assembly.Location can be empty, for example in single-file deployments, so the file
        // version is simply left out then.
        if (!string.IsNullOrWhiteSpace(assemblyLocation) && File.Exists(assemblyLocation))
        {
            var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyLocation);
            fileVersion = fileInfo.FileVersion;
        }

        var lines = new List<string>
        {
            $"FIVE Tools version: {displayVersion}"
        };

        // The informational version is listed only when it differs from the display version,
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(informationalVersion) && !string.Equals(informationalVersion, displayVersion, StringComparison.OrdinalIgnoreCase))
            lines.Add($"Build: {informationalVersion}");

        if (!string.IsNullOrWhiteSpace(fileVersion)
            && !string.Equals(fileVersion, displayVersion, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fileVersion, informationalVersion, StringComparison.OrdinalIgnoreCase))
            lines.Add($"File version: {fileVersion}");

        return string.Join(Environment.NewLine, lines);
    }
}
