/*
 * Each test builds the headless desktop app with its main window and writes a three-nucleus
 * time-lapse plate into a temporary folder. It then starts the CLI's live MCP server over stdio
 * and drives the app through its tools. `Live` sets this up and tears it down. `Call` turns a
 * successful tool result into its JSON. `Refused` expects a tool error and finds the app's reason
 * in the server's captured stderr. `OpenedPlate` waits for the calibration view model that opening
 * a plate produces. The first test covers main-window selection and per-channel display settings.
 * The second covers time-region masks from import through saving, then viewing and capture.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using FiveAvalonia.Services;
using FiveAvalonia.Services.LiveMcp;
using FiveAvalonia.ViewModels;
using FIVE.Tests.MainWindowJobs;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using OpenCvSharp;
using static FIVE.Tests.App.MainWindowStartupTests;

namespace FIVE.Tests.Mcp;

/// <summary>
/// The live tools walked through the CLI's `serve-live-mcp --stdio` server and the headless app's bridge
/// (started as in LiveMcpBridgeTests) on a made time-lapse plate (TimePointCommandTests.WritePlate, three nuclei).
/// A refused call is a bare tool error to the client; the app's own message reaches the server's log (stderr).
/// </summary>
public sealed class LiveMcpToolsTests
{
    /// <summary>
    /// Everything runs inside `Session.Dispatch`. The app is configured with the update check off,
    /// and the window is shown before the server starts so the bridge has a window to serve.
    /// </summary>
    static Task Live(Func<MainWindowViewModel, string, McpClient, ConcurrentQueue<string>, Task> body) => Session.Dispatch(async () =>
    {
        var app = (FiveAvalonia.App)Application.Current!;
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        app.ConfigureDesktopLifetime(desktop, enableUpdateCheck: false);
        var vm = Assert.IsType<MainWindowViewModel>(desktop.MainWindow!.DataContext);
        desktop.MainWindow.Show();
        // Waits up to 100 x 50 ms = 5 s for start-up to finish, that is, not busy and the status
        // back at "Ready.".
        for (var wait = 0; wait < 100 && (vm.IsBusy || vm.StatusMessage != "Ready."); wait++) await Task.Delay(50);
        var root = Directory.CreateTempSubdirectory("five-live-tools-").FullName;
        var plate = Directory.CreateDirectory(Path.Combine(root, "TL1")).FullName;
        TimePointCommandTests.WritePlate(plate);
        // Saving wavelengths also writes the shared last-used defaults; they are put back.
        var defaults = FIVE.VelveRia.wvDisplayParams.DefaultPath;
        // Null records that no defaults file existed, so cleanup deletes the file instead of
        // writing old contents back.
        var savedDefaults = File.Exists(defaults) ? File.ReadAllText(defaults) : null;
        var stderr = new ConcurrentQueue<string>();
        try
        {
            // Each stderr line of the server process goes into the queue as it arrives; `Refused`
            // searches these lines.
            await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
            {
                Command = "dotnet", Arguments = [McpStdioServerTests.CliDll(), "serve-live-mcp", "--stdio"], StandardErrorLines = stderr.Enqueue,
            }));
            await body(vm, plate, client, stderr);
        }
        finally
        {
            // Calibration windows opened by the tools are closed first. Then the bridge is
            // disposed and the main window closed.
            foreach (var entry in LiveMcpAppRegistry.OpenCalibrationWindows) entry.Window.Close();
            app.LiveMcpBridge?.Dispose();
            desktop.MainWindow.Close();
            if (savedDefaults is null) File.Delete(defaults); else File.WriteAllText(defaults, savedDefaults);
            Directory.Delete(root, true);
        }
        return true;
    }, CancellationToken.None);

    static async Task<JsonElement> Call(McpClient client, string tool, Dictionary<string, object?>? args = null)
    {
        var result = await client.CallToolAsync(tool, args);
        var text = result.Content.OfType<TextContentBlock>().First().Text;
        // A missing `IsError` counts as success. On failure the assert message carries the tool
        // name and its text.
        Assert.True(result.IsError != true, tool + ": " + text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>The call is a tool error and the server logs the app's reason.</summary>
    static async Task Refused(McpClient client, ConcurrentQueue<string> stderr, string tool, Dictionary<string, object?> args, string reason)
    {
        Assert.True((await client.CallToolAsync(tool, args)).IsError);
        // Log lines arrive asynchronously after the error result, so the test polls for up to 100
        // x 20 ms = 2 s.
        for (var wait = 0; wait < 100 && !stderr.Any(l => l.Contains(reason)); wait++) await Task.Delay(20);
        Assert.Contains(stderr, l => l.Contains(reason));
    }

    static async Task<RaftCalibrationViewModel> OpenedPlate()
    {
        // Waits up to 200 x 50 ms = 10 s for an active calibration view model whose time series
        // has loaded. `IsType` then fails if none appeared.
        for (var wait = 0; wait < 200 && LiveMcpAppRegistry.ActiveCalibrationViewModel is not { HasTimeSeries: true } c; wait++) await Task.Delay(50);
        return Assert.IsType<RaftCalibrationViewModel>(LiveMcpAppRegistry.ActiveCalibrationViewModel);
    }

    /// <summary>
    /// The first entry of `Channels` holds display wavelength 1 in the JSON returned by the tools.
    /// </summary>
    static JsonElement Channel1(JsonElement plate) => plate.GetProperty("Channels")[0];

    /// <summary>
    /// Main window: the plate library's TL1 is selected and its analyses refreshed, then opened by plate id; the
    /// status lists it, and a handoff made from its window reads back. In the window: a field is chosen (an unknown
    /// well is refused), seg overlays report that the plate has none, wavelength 1 is brightened by name, its
    /// threshold set (background subtraction off), auto-levelled, hidden, and the settings saved into the plate folder.
    /// </summary>
    [Fact]
    public async Task MainWindowAndPlateWindow_ThroughLiveTools() => await Live(async (vm, plate, client, stderr) =>
    {
        var capabilities = await Call(client, "five_live_capabilities");
        Assert.Contains("five_app_status", capabilities.GetProperty("RecommendedFirstCalls").EnumerateArray().Select(c => c.GetString()));
        // The library root is the plate's parent folder, so the refresh lists TL1.
        vm.SelectedFolderPath = Path.GetDirectoryName(plate);
        await vm.RefreshLibraryCommand.RunAsync();
        var main = await Call(client, "five_select_plate", new() { ["plateIdOrPath"] = "TL1" });
        Assert.Equal("TL1", main.GetProperty("SelectedPlateSummary").GetString());
        Assert.True(main.GetProperty("VisiblePlates").EnumerateArray().Single(p => p.GetProperty("PlateId").GetString() == "TL1").GetProperty("Selected").GetBoolean());
        main = await Call(client, "five_refresh_analyses");
        // The made plate has no INCARTA or SEG results, so both counts are zero.
        Assert.Equal("Refreshed and saved analyses: 0 INCARTA, 0 SEG.", main.GetProperty("StatusMessage").GetString());

        var opened = await Call(client, "five_open_plate", new() { ["plateId"] = "TL1" });
        Assert.Equal(plate, opened.GetProperty("FolderPath").GetString());
        var calibration = await OpenedPlate();
        var status = await Call(client, "five_app_status");
        Assert.Equal("TL1", status.GetProperty("ActivePlate").GetProperty("PlateId").GetString());
        Assert.Equal(1, status.GetProperty("OpenPlates").GetArrayLength());
        // The handoff is created in-process and must be readable by id through the server. Its
        // folder is removed afterwards.
        var handoff = AiHandoffService.Create("Brighten the nuclei", calibration.BuildAiContext());
        try
        {
            var context = await Call(client, "five_read_ai_handoff", new() { ["handoffId"] = handoff.Id });
            Assert.Equal("Brighten the nuclei", context.GetProperty("Request").GetString());
            Assert.Equal(plate, context.GetProperty("Context").GetProperty("Plate").GetProperty("FolderPath").GetString());
        }
        finally { Directory.Delete(handoff.DirectoryPath, true); }

        // Well "B03" is reported back in the plate's "B - 3" label form.
        var field = await Call(client, "five_select_field", new() { ["well"] = "B03", ["fov"] = 1, ["timepoint"] = 2 });
        Assert.Equal("B - 3", field.GetProperty("SelectedWell").GetString());
        Assert.Equal(2, field.GetProperty("TimePoint").GetInt32());
        await Refused(client, stderr, "five_select_field", new() { ["well"] = "Z99" }, "Well 'Z99' is not in this plate.");
        var masks = await Call(client, "five_set_seg_masks", new() { ["visible"] = true });
        Assert.StartsWith("No exact segmentation mask information", masks.GetProperty("Status").GetString());
        var ellipses = await Call(client, "five_set_seg_ellipses", new() { ["visible"] = true });
        Assert.StartsWith("No SegObjsCell ellipse information", ellipses.GetProperty("Status").GetString());

        var bright = await Call(client, "five_brighten_channel", new() { ["channel"] = "WV 1", ["factor"] = 2.0 });
        Assert.Equal(1, bright.GetProperty("DisplayWavelength").GetInt32());
        // The gain is multiplied by the factor, checked to 3 decimals. For example, 1.25 becomes
        // 2.5.
        Assert.Equal(2 * bright.GetProperty("PreviousWhiteGain").GetDouble(), bright.GetProperty("WhiteGain").GetDouble(), 3);
        // The threshold "60/5" is stored as "60", and background subtraction 0 is reported as "0".
        var threshold = await Call(client, "five_set_channel_threshold", new() { ["displayWavelength"] = 1, ["thresholdRaw"] = "60/5", ["backgroundSubtraction"] = 0 });
        Assert.Equal("60", threshold.GetProperty("ThresholdRaw").GetString());
        Assert.Equal("0", threshold.GetProperty("BackgroundSubtraction").GetString());
        Assert.True((await Call(client, "five_auto_brightness")).GetProperty("Started").GetBoolean());
        // The tool only reports that auto-brightness started, so the test waits up to 200 x 50 ms
        // = 10 s for the command to finish.
        for (var wait = 0; wait < 200 && calibration.CalculateAlgorithmicBrightnessCommand.IsRunning; wait++) await Task.Delay(50);
        var hidden = await Call(client, "five_set_channel_visibility", new() { ["displayWavelength"] = 1, ["visible"] = false });
        Assert.True(hidden.GetProperty("PreviousVisible").GetBoolean());
        Assert.False(hidden.GetProperty("Visible").GetBoolean());
        var saved = await Call(client, "five_save_wavelengths");
        Assert.False(Channel1(saved).GetProperty("Visible").GetBoolean());
        // Auto-levelling after the brightening changes the gain, so the saved value differs from
        // the brightened one.
        Assert.NotEqual(bright.GetProperty("WhiteGain").GetDouble(), Channel1(saved).GetProperty("WhiteGain").GetDouble());
        // Saving writes WavelengthSettings.XML into the plate folder; the first entry must match
        // what the tool returned.
        var settings = FIVE.VelveRia.wvDisplayParams.Load(Path.Combine(plate, "WavelengthSettings.XML"));
        Assert.Equal(Channel1(saved).GetProperty("Brightness").GetString(), settings[0].Brightness_Txt);
        Assert.Equal("60", settings[0].Threshold_Raw);
    });

    /// <summary>
    /// Time regions: a headless definition naming the plate's seg settings is imported (its Seg channel comes
    /// with it), the panel set up, Find Masks finds the three nuclei, the set is exported, imported again (refused
    /// while the ids exist; after Clear Well, replacing), saved with its 3 x 3 measurements; then the field
    /// view, a window capture and the slideshow.
    /// </summary>
    [Fact]
    public async Task TimeRegions_FindExportImportSave_ThenView() => await Live(async (vm, plate, client, stderr) =>
    {
        // This time the plate is opened by folder path instead of by plate id.
        await Call(client, "five_open_plate", new() { ["path"] = plate });
        await OpenedPlate();
        var start = Path.Combine(plate, "start.json");
        // The definition names only the plate folder and its seg settings file; importing it
        // brings the Seg channel along.
        new TimePointDefinition { PlateFolder = plate, SettingsJson = Path.Combine(plate, "seg.json") }.Save(start);
        var state = await Call(client, "five_import_time_regions", new() { ["definitionJson"] = File.ReadAllText(start) });
        Assert.True(Channel1(state.GetProperty("Plate")).GetProperty("ObjectChannel").GetBoolean());
        state = await Call(client, "five_time_regions", new() { ["mode"] = true, ["collarPercent"] = 10.0, ["driftScope"] = "None", ["minimumSizePixels"] = 100 });
        Assert.Equal(10, state.GetProperty("CollarPercent").GetDouble());
        Assert.Equal("None", state.GetProperty("DriftScope").GetString());
        Assert.Equal(100, state.GetProperty("MinimumSizePixels").GetInt32());

        // A global search over the plate finds the three written nuclei. They stay unsaved until
        // `five_save_time_regions`.
        var found = await Call(client, "five_find_masks", new() { ["scope"] = "Globally" });
        Assert.Equal(3, found.GetProperty("Found").GetInt32());
        Assert.True(found.GetProperty("State").GetProperty("Unsaved").GetBoolean());
        var export = Path.Combine(plate, "export");
        var exported = await Call(client, "five_export_time_regions", new() { ["outputFolder"] = export });
        var definition = File.ReadAllText(exported.GetProperty("DefinitionPath").GetString()!);
        Assert.Equal(3, JsonDocument.Parse(definition).RootElement.GetProperty("Regions").GetArrayLength());
        Assert.True(File.Exists(Path.Combine(export, "segmentation-settings.json")));
        // Importing the exported set again is refused, because ROI ids 1 to 3 still exist.
        await Refused(client, stderr, "five_import_time_regions", new() { ["definitionJson"] = definition }, "ROI 1 already exists.");
        var cleared = await Call(client, "five_clear_time_region_well");
        Assert.Equal(3, cleared.GetProperty("Removed").GetInt32());
        Assert.Equal(0, cleared.GetProperty("State").GetProperty("Count").GetInt32());
        // After the well is cleared, `replace` brings back all three regions.
        state = await Call(client, "five_import_time_regions", new() { ["definitionJson"] = definition, ["replace"] = true });
        Assert.Equal(3, state.GetProperty("Count").GetInt32());
        state = await Call(client, "five_save_time_regions");
        Assert.False(state.GetProperty("Unsaved").GetBoolean());
        // Three ROIs with three measurement rows each give 9 rows in the saved file.
        Assert.StartsWith("Saved 3 ROI(s), 9 rows", state.GetProperty("Status").GetString());
        Assert.Single(Directory.GetFiles(Path.Combine(plate, "Seg"), "SegROI_TL1.txt", SearchOption.AllDirectories));

        var view = await Call(client, "five_field_view", new() { ["tile"] = "UL", ["fullSize"] = true, ["rotateDegrees"] = 90 });
        Assert.Equal("UL", view.GetProperty("FullSizeTile").GetString());
        Assert.Equal(90, view.GetProperty("Tiles")[0].GetProperty("RotationDegrees").GetInt32());
        // The raw result is read here because it has two blocks: the JSON text first, then the PNG
        // image.
        var capture = await client.CallToolAsync("five_capture_window");
        Assert.True(capture.IsError != true);
        var png = Assert.IsType<ImageContentBlock>(capture.Content[1]);
        // Deletes the capture file the tool wrote to disk.
        File.Delete(JsonDocument.Parse(((TextContentBlock)capture.Content[0]).Text).RootElement.GetProperty("OutputPath").GetString()!);
        using (var image = Cv2.ImDecode(png.DecodedData.ToArray(), ImreadModes.Unchanged))
            Assert.True(image.Width > 1000 && image.Height > 600, $"{image.Width}x{image.Height}");
        Assert.True((await Call(client, "five_slideshow", new() { ["run"] = true })).GetProperty("Running").GetBoolean());
        Assert.False((await Call(client, "five_slideshow", new() { ["run"] = false })).GetProperty("Running").GetBoolean());
    });
}
