/*
 * Dispatches named live-control commands onto the UI thread and answers each with an anonymous
 * object built from the app's view models. Commands are matched in two passes. The first switch
 * handles those that need only the process or the main window. The rest first resolve an open
 * plate window through LiveMcpAppRegistry and act on its RaftCalibrationViewModel. The nested Args
 * struct reads the optional parameters, and most plate commands return BuildSnapshot or
 * TimeRegionState so the caller sees the state after its change.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FIVE.VelveRia.TimeRegions;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services.LiveMcp;

/// <summary>
/// Carries out the commands the CLI's live MCP tools send (see LiveMcpTools) on the running app's
/// main window and open plate windows. Every command runs on the UI thread; a failure is thrown and
/// reaches the client as the response's error.
/// </summary>
internal sealed class LiveMcpController
{
    /// <summary>
    /// This list is returned as-is by the "capabilities" command; dispatch itself is done by the
    /// switch cases in RunAsync.
    /// </summary>
    private static readonly string[] Commands =
    [
        "status", "capabilities", "read_ai_handoff", "main_status", "select_plate", "refresh_analyses", "open_plate",
        "select_field", "set_seg_masks", "set_seg_ellipses", "set_channel_brightness", "set_channel_visibility",
        "set_channel_threshold", "auto_brightness", "save_wavelengths", "time_regions", "find_masks",
        "clear_time_region_well", "field_view", "export_time_regions", "import_time_regions", "save_time_regions",
        "slideshow", "capture_window"
    ];

    /// <summary>
    /// Used only to word the error when a requested tile label is not found.
    /// </summary>
    private static readonly string[] TileLabels = ["UL", "UR", "LL", "LR"];

    /// <summary>
    /// The command name is trimmed and lower-cased before matching, so " Status " selects the
    /// "status" case. The returned task completes when the async body on the UI thread finishes or
    /// throws.
    /// </summary>
    public Task<object> ExecuteAsync(string command, JsonElement parameters, CancellationToken cancellationToken)
        => Dispatcher.UIThread.InvokeAsync(() => RunAsync(command.Trim().ToLowerInvariant(), new Args(parameters), cancellationToken));

    /// <summary>
    /// When the first switch does not return, control falls through to RequirePlate before the
    /// second switch. An unrecognised command therefore fails with a plate-window error when no
    /// plate window is open, and with the unknown-command error otherwise.
    /// </summary>
    private static async Task<object> RunAsync(string command, Args p, CancellationToken cancellationToken)
    {
        switch (command)
        {
            // Reads the registry's main and plate snapshots without requiring either window, so it
            // answers even when none is open.
            case "status":
                return new
                {
                    Running = true,
                    Environment.ProcessId,
                    Main = LiveMcpAppRegistry.BuildMainSnapshot(LiveMcpAppRegistry.MainViewModel),
                    ActivePlate = LiveMcpAppRegistry.BuildSnapshot(LiveMcpAppRegistry.ActiveCalibrationViewModel),
                    OpenPlates = LiveMcpAppRegistry.OpenCalibrationWindows.Select(e => LiveMcpAppRegistry.BuildSnapshot(e.ViewModel)).ToArray()
                };
            case "capabilities":
                return new
                {
                    Description = "Controls the FiveAvalonia window already running on this machine: the main window's plate list and analyses, and each open plate window's field, channels, segmentation overlays and time regions.",
                    RecommendedFirstCalls = new[] { "five_app_status", "five_main_status" },
                    Setup = "Start FiveAvalonia first; it writes its port and token to " + LiveMcpSessionInfo.DefaultSessionPath + ", which the MCP server reads for every command.",
                    Commands
                };
            // A missing handoffId is passed as an empty string; AiHandoffService decides what that
            // reads.
            case "read_ai_handoff":
                return AiHandoffService.Read(p.String("handoffId") ?? "");
            case "main_status":
                return LiveMcpAppRegistry.BuildMainSnapshot(LiveMcpAppRegistry.MainViewModel);
            case "select_plate":
            {
                var main = RequireMain();
                string query = p.String("plateIdOrPath") ?? "";
                // SelectPlateForLiveMcp returns null when nothing matches, and that becomes the
                // error here.
                if (main.SelectPlateForLiveMcp(query) is null)
                    throw new InvalidOperationException($"No loaded plate matches '{query}'.");
                return LiveMcpAppRegistry.BuildMainSnapshot(main);
            }
            case "refresh_analyses":
            {
                var main = RequireMain();
                // Awaits the refresh so the snapshot returned afterwards reflects the new
                // analyses; the token cancels the wait.
                await main.RefreshAnalysesForLiveMcpAsync(cancellationToken);
                return LiveMcpAppRegistry.BuildMainSnapshot(main);
            }
            case "open_plate":
            {
                // The path takes precedence over the plate id for both the reuse lookup and the
                // error text.
                string? path = p.String("path"), plateId = p.String("plateId");
                var open = LiveMcpAppRegistry.FindOpenCalibration(path ?? plateId);
                // Reuse needs an actual path or id. When both are null, a new plate is always
                // resolved through the main window, even if FindOpenCalibration returned a window.
                if (open is not null && (path ?? plateId) is not null)
                {
                    LiveMcpAppRegistry.Activate(open.ViewModel);
                    return new { Reused = true, Plate = LiveMcpAppRegistry.BuildSnapshot(open.ViewModel) };
                }
                var main = RequireMain();
                var folder = main.ResolvePlateForLiveMcp(path, plateId)
                    ?? throw new InvalidOperationException("No plate found for " + (path ?? plateId ?? "an empty path and plate id") + ".");
                // The new window is taken to be the registry's active calibration view model right
                // after this call, which the next lines depend on.
                main.OpenPlateForLiveMcp(folder);
                // The new window registers itself and starts its load (LoadFormAsync) as it opens; the
                // answer waits for that load to end, so the next command finds the plate's wells.
                var opened = LiveMcpAppRegistry.ActiveCalibrationViewModel!;
                while (opened.ShowLoadingSplash) await Task.Delay(50, cancellationToken);
                // Polls every 50 ms until the loading splash clears; cancelling the token ends the
                // wait with an OperationCanceledException.
                return new { Reused = false, folder.PlateID, FolderPath = folder.FullPath, Plate = LiveMcpAppRegistry.BuildSnapshot(opened) };
            }
        }

        // Every command below acts on one plate window. A null plateIdOrPath is passed to
        // FindOpenCalibration, which picks the window.
        var vm = RequirePlate(p.String("plateIdOrPath"));
        switch (command)
        {
            case "select_field":
            {
                // The well is set before fov, row, column and timepoint, so those apply to the
                // newly selected well. Each argument is optional and is left alone when absent.
                if (p.String("well") is { } well)
                    vm.SelectedWell = vm.Wells.FirstOrDefault(w => SameWell(w, well))
                        ?? throw new ArgumentException($"Well '{well}' is not in this plate.");
                // FOV, row and column arrive 1-based and are stored 0-based: fov 1 sets CurrentFov
                // 0. The timepoint is stored unchanged.
                if (p.Int("fov") is { } fov) vm.CurrentFov = fov - 1;
                if (p.Int("row") is { } row) vm.Row = row - 1;
                if (p.Int("column") is { } column) vm.Column = column - 1;
                if (p.Int("timepoint") is { } timepoint) vm.TimePoint = timepoint;
                return LiveMcpAppRegistry.BuildSnapshot(vm)!;
            }
            case "set_seg_masks":
                // An absent "visible" argument switches the overlay on.
                vm.SegMasksMode = p.Bool("visible") ?? true;
                return LiveMcpAppRegistry.BuildSnapshot(vm)!;
            case "set_seg_ellipses":
                vm.SegEllipsesMode = p.Bool("visible") ?? true;
                return LiveMcpAppRegistry.BuildSnapshot(vm)!;
            case "set_channel_brightness":
                // Defaults when arguments are absent: action "brighten", factor 1.35, and the
                // channel is made visible. whiteGain and blackPoint stay null unless given.
                return LiveMcpChannelTools.ApplyBrightness(RequireChannel(vm, p), p.String("action") ?? "brighten",
                    p.Double("whiteGain"), p.Int("blackPoint"), p.Double("factor") ?? 1.35, p.Bool("makeVisible") ?? true);
            case "set_channel_visibility":
                return LiveMcpChannelTools.ApplyVisibility(RequireChannel(vm, p), p.Bool("visible") ?? true);
            case "set_channel_threshold":
                return LiveMcpChannelTools.ApplyThreshold(RequireChannel(vm, p), p.String("thresholdRaw"),
                    p.Double("sensitivity"), p.Int("backgroundSubtraction"));
            case "auto_brightness":
                // Fails fast when the command cannot run, so the caller learns it was not started.
                // Otherwise it only starts the calculation and answers Started without waiting for
                // the result.
                if (!vm.CalculateAlgorithmicBrightnessCommand.CanExecute(null))
                    throw new InvalidOperationException("Algorithmic brightness is already running or unavailable.");
                vm.CalculateAlgorithmicBrightnessCommand.Execute(null);
                return new { Started = true, Plate = LiveMcpAppRegistry.BuildSnapshot(vm) };
            case "save_wavelengths":
                vm.SaveWavelengthsCommand.Execute(null);
                return LiveMcpAppRegistry.BuildSnapshot(vm)!;
            case "time_regions":
                ApplyTimeRegionSettings(vm, p);
                return TimeRegionState(vm);
            case "find_masks":
            {
                // "per well" and "globally" are matched case-insensitively and mapped to the view
                // model's spellings. Any other text is stored exactly as given.
                if (p.String("scope") is { } scope)
                    vm.SelectedFindMasksScope = scope.Trim().Equals("per well", StringComparison.OrdinalIgnoreCase)
                        ? "Per Well" : scope.Trim().Equals("globally", StringComparison.OrdinalIgnoreCase) ? RaftCalibrationViewModel.FindMasksGlobally : scope;
                // Waits for mask finding to end and returns the count it reports along with the
                // time-region state.
                int found = await vm.FindMasksForLiveMcpAsync();
                return new { Found = found, State = TimeRegionState(vm) };
            }
            case "clear_time_region_well":
                return new { Removed = vm.ClearTimeRegionWell(), State = TimeRegionState(vm) };
            case "field_view":
                return ApplyFieldView(vm, p);
            case "export_time_regions":
            {
                // Without an outputFolder, a fresh folder name under the temp directory is used,
                // made unique by a GUID; the folder name is returned so the caller can find the
                // export.
                string folder = p.String("outputFolder") ?? Path.Combine(Path.GetTempPath(), "five-roi-" + Guid.NewGuid().ToString("N"));
                return new { DefinitionPath = vm.ExportTimeRegionDefinition(folder), OutputFolder = folder };
            }
            case "import_time_regions":
            {
                // The import API reads from a file path, so the JSON text is written to a uniquely
                // named temp file. The finally block deletes it whether or not the import throws.
                string temp = Path.Combine(Path.GetTempPath(), "five-roi-import-" + Guid.NewGuid().ToString("N") + ".json");
                // When definitionJson is missing, the exception is thrown while the argument is
                // evaluated, before any temp file is created.
                File.WriteAllText(temp, p.String("definitionJson") ?? throw new ArgumentException("definitionJson is required."));
                // Defaults: existing regions are kept (replace false) and the definition's
                // settings are loaded (loadSettings true).
                try { vm.ImportTimeRegionDefinition(temp, p.Bool("replace") ?? false, p.Bool("loadSettings") ?? true); }
                finally { File.Delete(temp); }
                return TimeRegionState(vm);
            }
            case "save_time_regions":
                await vm.SaveTimeRegionsForLiveMcpAsync();
                return TimeRegionState(vm);
            case "slideshow":
                // Without a "run" argument this only reports the slideshow state.
                if (p.Bool("run") is { } run) vm.SetSlideShowRunning(run);
                return new { Running = vm.IsSlideShowRunning, vm.TimePoint, vm.MaxTimePoint, vm.HasTimeSeries };
            case "capture_window":
            {
                string outputPath = p.String("outputPath") ?? throw new ArgumentException("outputPath is required.");
                // Looks up the window object that hosts this view model, because rendering needs
                // the control, not the view model.
                var window = LiveMcpAppRegistry.OpenCalibrationWindows.First(e => ReferenceEquals(e.ViewModel, vm)).Window;
                // Bounds are rounded up to whole pixels with a floor of 1, so a 800.4 × 0 window
                // gives an 801 × 1 bitmap.
                var size = new PixelSize(Math.Max(1, (int)Math.Ceiling(window.Bounds.Width)), Math.Max(1, (int)Math.Ceiling(window.Bounds.Height)));
                using (var bitmap = new RenderTargetBitmap(size))
                {
                    bitmap.Render(window);
                    bitmap.Save(outputPath);
                }
                return new { OutputPath = outputPath, Plate = LiveMcpAppRegistry.BuildSnapshot(vm) };
            }
            default:
                throw new ArgumentException($"Unknown live MCP command '{command}'.");
        }
    }

    /// <summary>
    /// Returns the registry's main view model, or throws when the main window is not open.
    /// </summary>
    private static MainWindowViewModel RequireMain()
        => LiveMcpAppRegistry.MainViewModel ?? throw new InvalidOperationException("The FiveAvalonia main window is not open.");

    /// <summary>
    /// Separates two failures: no plate window open at all, and open windows of which none matches
    /// the query.
    /// </summary>
    private static RaftCalibrationViewModel RequirePlate(string? plateIdOrPath)
    {
        if (LiveMcpAppRegistry.OpenCalibrationWindows.Count == 0)
            throw new InvalidOperationException("No plate window is open. Use five_open_plate first.");
        return LiveMcpAppRegistry.FindOpenCalibration(plateIdOrPath)?.ViewModel
            ?? throw new InvalidOperationException($"No open plate window matches '{plateIdOrPath}'.");
    }

    /// <summary>
    /// A missing channel query is passed as an empty string, so FindBestChannel can still match on
    /// displayWavelength alone.
    /// </summary>
    private static WavelengthRow RequireChannel(RaftCalibrationViewModel vm, Args p)
    {
        string query = p.String("channel") ?? "";
        return LiveMcpChannelTools.FindBestChannel(vm.Wavelengths, query, p.Int("displayWavelength"))
            ?? throw new ArgumentException($"No channel of this plate matches '{query}'.");
    }

    /// <summary>"A01", "a1" and "A - 1" name one well: row letters, then the column number.</summary>
    private static bool SameWell(string label, string query)
    {
        // Non-alphanumerics are dropped and letters upper-cased, then the text is split after its
        // leading run of letters (the variable "digits" holds that run's length). For "A - 1" the
        // compact form is "A1": digits is 1, the row is "A" and the column is 1. "A01" gives ("A",
        // 1) too, so they match. Text whose tail is not a number, such as "A", gives (whole text,
        // -1).
        static (string Row, int Column) Split(string text)
        {
            string compact = new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            int digits = compact.Length - compact.SkipWhile(char.IsLetter).Count();
            return int.TryParse(compact[digits..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int column)
                ? (compact[..digits], column) : (compact, -1);
        }
        return Split(label) == Split(query);
    }

    /// <summary>Size limits arrive in full-resolution pixels, the unit TimeRegionSizeLimits holds.</summary>
    private static void ApplyTimeRegionSettings(RaftCalibrationViewModel vm, Args p)
    {
        // Each setting is optional and applied in order. If a later argument is invalid and
        // throws, the settings before it have already been applied.
        if (p.Bool("mode") is { } mode) vm.TimeRegionsMode = mode;
        if (p.Double("collarPercent") is { } collar) vm.TimeRegionCollarPercent = collar;
        // The value must match a listed choice ignoring case. The stored value is the choice's own
        // spelling, not the caller's text.
        if (p.String("driftScope") is { } scope)
            vm.SelectedTimeRegionDriftScope = vm.TimeRegionDriftScopeChoices.FirstOrDefault(c => c.Equals(scope.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("driftScope must be one of: " + string.Join(", ", vm.TimeRegionDriftScopeChoices));
        // Zero or negative values are rejected; they are never stored.
        if (p.Int("driftEvery") is { } every)
            vm.TimeRegionDriftEvery = every > 0 ? every : throw new ArgumentException("driftEvery must be a positive number of timepoints.");
        if (p.String("driftModel") is { } model)
            vm.SelectedTimeRegionDriftModel = vm.TimeRegionDriftModelChoices.FirstOrDefault(c => c.Equals(model.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("driftModel must be one of: " + string.Join(", ", vm.TimeRegionDriftModelChoices));
        if (p.String("findScope") is { } findScope)
            vm.SelectedFindMasksScope = vm.FindMasksScopeChoices.FirstOrDefault(c => c.Equals(findScope.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("findScope must be Globally or Per Well.");

        int? minimum = p.Int("minimumSizePixels"), maximum = p.Int("maximumSizePixels");
        bool? subtract = p.Bool("subtractBackground");
        bool clear = p.Bool("clearSizeOverrides") ?? false;
        // Size limits are rebuilt only when one of these four arguments is present, so other
        // time-region calls leave them untouched.
        if (clear || minimum is not null || maximum is not null || subtract is not null)
        {
            // clearSizeOverrides starts from no minimum and no maximum, while keeping the current
            // background setting. Limits given in the same call then apply on top of that.
            var current = clear ? new TimeRegionSizeLimits(null, null, vm.TimeRegionSubtractBackground) : vm.ReadTimeRegionSizeLimits();
            // Each limit not given keeps its current value: with current 20..500 and only
            // minimumSizePixels 50, the result is 50..500.
            var sizes = new TimeRegionSizeLimits(minimum ?? current.MinimumSizePixels, maximum ?? current.MaximumSizePixels,
                subtract ?? current.SubtractBackground);
            // Validate runs before ApplyTimeRegionSizeLimits, so an invalid pair throws and leaves
            // the view model's limits unchanged.
            sizes.Validate();
            vm.ApplyTimeRegionSizeLimits(sizes);
        }
    }

    private static object TimeRegionState(RaftCalibrationViewModel vm)
    {
        // While the view model reports a size error, its limits are not read, and both sizes are
        // answered as null next to SizeError.
        TimeRegionSizeLimits? sizes = vm.HasTimeRegionSizeError ? null : vm.ReadTimeRegionSizeLimits();
        return new
        {
            Mode = vm.TimeRegionsMode,
            CollarPercent = vm.TimeRegionCollarPercent,
            DriftScope = vm.SelectedTimeRegionDriftScope,
            DriftEvery = vm.TimeRegionDriftEvery,
            DriftModel = vm.SelectedTimeRegionDriftModel,
            FindScope = vm.SelectedFindMasksScope,
            MinimumSizePixels = sizes?.MinimumSizePixels,
            MaximumSizePixels = sizes?.MaximumSizePixels,
            SubtractBackground = vm.TimeRegionSubtractBackground,
            SizeError = vm.TimeRegionSizeError,
            Count = vm.TimeRegionCount,
            Unsaved = vm.HasUnsavedTimeRegions,
            FindingMasks = vm.IsFindingMasks,
            Saving = vm.IsSavingTimeRegions,
            Status = vm.TimeRegionStatus,
            Plate = LiveMcpAppRegistry.BuildSnapshot(vm)
        };
    }

    private static object ApplyFieldView(RaftCalibrationViewModel vm, Args p)
    {
        string? wanted = p.String("tile");
        // Without a tile argument, the full-size tile is used when one is shown, else the first
        // tile with an image. A named tile is matched by label ignoring case.
        RaftTilePreview? tile = wanted is null
            ? vm.Tiles.FirstOrDefault(t => vm.IsFullscreen && t.Label == vm.FullscreenTile?.Label) ?? vm.Tiles.FirstOrDefault(t => t.HasImage)
            : vm.Tiles.FirstOrDefault(t => t.Label.Equals(wanted.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("tile must be one of " + string.Join(", ", TileLabels) + ".");
        // This is reached only when no tile was named and no tile has an image.
        if (tile is null)
            throw new InvalidOperationException("No field is shown in this window.");

        if (p.Int("rotateDegrees") is { } degrees)
        {
            if (degrees is not (0 or 90 or 180 or 270))
                throw new ArgumentException("rotateDegrees must be 0, 90, 180 or 270.");
            // Rotates one step at a time until FieldRotationDegrees reports the wanted angle. The
            // cap of four turns ends the loop even if that angle is never reported.
            for (int turns = 0; turns < 4 && vm.FieldRotationDegrees(tile) != degrees; turns++)
                vm.RotateTileField(tile);
        }
        else if (p.Bool("rotate") == true)
        {
            vm.RotateTileField(tile);
        }

        if (p.Bool("fullSize") is { } fullSize)
        {
            // Full size is requested only when this tile is not already the full-size one.
            // fullSize false leaves full-size view whichever tile is shown.
            bool showing = vm.IsFullscreen && vm.FullscreenTile?.Label == tile.Label;
            if (fullSize && !showing) vm.ToggleTileFullscreen(tile);
            else if (!fullSize) vm.ExitFullscreen();
        }

        return new
        {
            FullSizeTile = vm.IsFullscreen ? vm.FullscreenTile?.Label : null,
            Tiles = vm.Tiles.Select(t => new { t.Label, Fov = t.Fov + 1, t.HasImage, RotationDegrees = vm.FieldRotationDegrees(t) }).ToArray()
        };
    }

    /// <summary>Reads the command's JSON arguments; a missing or null value reads as null.</summary>
    private readonly struct Args(JsonElement root)
    {
        /// <summary>
        /// Property names are matched ignoring case, and the first match wins. A non-object root, a
        /// missing property and a JSON null all read as null.
        /// </summary>
        private JsonElement? Get(string name)
        {
            if (root.ValueKind != JsonValueKind.Object) return null;
            foreach (var property in root.EnumerateObject())
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return property.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : property.Value;
            return null;
        }

        /// <summary>
        /// A non-string value is returned as its raw JSON text, so 5 reads as "5". Empty or
        /// whitespace-only text reads as null.
        /// </summary>
        public string? String(string name) => Get(name) is { } v
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) is { Length: > 0 } s && !string.IsNullOrWhiteSpace(s) ? s : null
            : null;

        /// <summary>
        /// Only numbers that fit an Int32 are read; 1.5 or a string "3" read as null.
        /// </summary>
        public int? Int(string name) => Get(name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out int i) ? i : null;

        public double? Double(string name) => Get(name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;

        /// <summary>
        /// Only JSON true and false are read; the string "true" reads as null.
        /// </summary>
        public bool? Bool(string name) => Get(name) is { } v && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    }
}
