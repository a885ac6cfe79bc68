using System.Collections.Concurrent;
using System.Text.Json;
using FIVE.ImageCheck;
using FIVE.Tests.Cli;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace FIVE.Tests.Mcp;

/// <summary>
/// The serve-mcp wizard and TimePoint tools walked over stdio on made plates: what the tool layer
/// adds to the runner (arguments handed on, inline specs/settings written to files, the envelope
/// with its inline images, jobs). A thrown tool error reaches the client only as IsError; its own
/// message is in the server's log on stderr.
/// </summary>
public sealed class WizardMcpToolsTests
{
    readonly ConcurrentQueue<string> _log = new();

    async Task<McpClient> Start() => await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        { Name = "five", Command = "dotnet", Arguments = [McpStdioServerTests.CliDll(), "serve-mcp", "--stdio"], StandardErrorLines = _log.Enqueue }));

    async Task<(JsonElement Result, int Images)> Call(McpClient client, string tool, Dictionary<string, object?> args)
    {
        var raw = await client.CallToolAsync(tool, args);
        var text = raw.Content.OfType<TextContentBlock>().First().Text;
        Assert.True(raw.IsError != true, tool + ": " + string.Join("\n", _log.Where(l => l.Contains("Exception"))));
        var json = JsonDocument.Parse(text).RootElement;
        // Wizard steps answer in the envelope; the job tools answer with their own object.
        if (json.TryGetProperty("command", out _))
        {
            Assert.True(json.GetProperty("success").GetBoolean());
            json = json.GetProperty("result");
        }
        return (json, raw.Content.OfType<ImageContentBlock>().Count());
    }

    async Task Refused(McpClient client, string tool, Dictionary<string, object?> args, string message)
    {
        Assert.True((await client.CallToolAsync(tool, args)).IsError);
        // The console logger writes stderr from its own queue, so the line may trail the answer.
        for (var wait = 0; wait < 100 && !_log.Any(l => l.Contains(message)); wait++) await Task.Delay(50);
        Assert.Contains(_log, l => l.Contains(message));
    }

    /// <summary>
    /// Level the plate, preview and create segmentation settings with a spot row, tune that row,
    /// preview and create DI settings, then list, preview and create a pick plate from annotated
    /// rafts; each montage comes back inline.
    /// </summary>
    [Fact]
    public async Task Stdio_PlateWizards_LevelPreviewCreateAndPick()
    {
        using var plate = new CliPlate();
        await using var client = await Start();

        // Leveling indexes *_<WELL>_s<FOV>_w<N>_*.tif names: the plate's two B - 3 fields under such names.
        var raw = Directory.CreateDirectory(Path.Combine(plate.Dir, "raw")).FullName;
        foreach (var fov in new[] { 1, 2 })
            File.Copy(Path.Combine(plate.Dir, $"B - 3(fld {fov} wv DAPI).tif"), Path.Combine(raw, $"P1_B03_s{fov}_w1_DAPI.tif"));
        var (wv, images) = await Call(client, "wavelength_settings_op", new() { ["imageFolder"] = raw, ["outputFolder"] = Path.Combine(plate.Dir, "wv") });
        // The montage comes back inline, and the channel's wv is the 1-based one the op specs take.
        Assert.Equal(("analyze", 1, 1), (wv.GetProperty("op").GetString(), images, wv.GetProperty("channels")[0].GetProperty("wv").GetInt32()));
        (wv, _) = await Call(client, "wavelength_settings_op", new()
        {
            ["imageFolder"] = plate.Dir, ["outputFolder"] = plate.Dir,
            ["opSpecJson"] = """{"op":"write","channels":[{"wv":1,"gain":20,"black":200,"hex":"#FF0000","active":true}]}""",
        });
        Assert.Equal(Path.Combine(plate.Dir, "WavelengthSettings.XML"), wv.GetProperty("writtenFile").GetString());

        await Refused(client, "segmentation_preview", new() { ["folder"] = plate.Dir },
            "Provide a segmentation settings JSON via 'settingsJson' (path) or 'settingsJsonInline' (content).");
        // Inline settings and the Advanced object reach the preview (the default 150 px Adaptive window fails on 256 px fields).
        var (preview, previewImages) = await Call(client, "segmentation_preview", new()
        {
            ["folder"] = plate.Dir, ["settingsJsonInline"] = File.ReadAllText(plate.Json),
            ["outputFolder"] = Path.Combine(plate.Dir, "prev"), ["advancedSettings"] = new { AdaptiveOtsuWindow = 64 },
        });
        var folder = preview.GetProperty("Folders")[0];
        Assert.Equal(("B - 3", 1), (folder.GetProperty("RepresentativeWell").GetString(), previewImages));
        Assert.Contains(Path.Combine("FiveAvaloniaMcp", "inline", "segmentation-settings-"), folder.GetProperty("InputSettingsJson").GetString());

        string spotJson = Path.Combine(plate.Dir, "spotseg.json");
        var (created, _) = await Call(client, "segmentation_settings_create", new()
        {
            ["settingsJson"] = folder.GetProperty("SuggestedSettingsJson").GetString(), ["outputPath"] = spotJson,
            ["spotWavelength"] = 1, ["spotThreshold"] = "90", ["cropWidth"] = 64,
        });
        Assert.Equal((spotJson, 64), (created.GetProperty("OutputSettingsJson").GetString(), created.GetProperty("CropWidth").GetInt32()));
        var (spot, spotImages) = await Call(client, "segmentation_spot_preview", new()
        {
            ["folder"] = plate.Dir, ["settingsJson"] = spotJson, ["outputFolder"] = Path.Combine(plate.Dir, "spot"),
            ["options"] = new { Wavelength = 1, Stage = "bounding" },
        });
        Assert.Equal(["bounding"], spot.GetProperty("Comparisons").EnumerateArray().Select(c => c.GetProperty("Stage").GetString()));
        Assert.Equal(1, spotImages);

        // Debris removal, on only through the tool's argument, leaves no fragmented area on the round discs.
        var (di, _) = await Call(client, "degeneration_index_preview", new()
            { ["folder"] = plate.Dir, ["settingsJson"] = plate.Json, ["outputFolder"] = Path.Combine(plate.Dir, "di"), ["debrisRemovalSeg"] = true });
        Assert.Equal(0, di.GetProperty("Folders")[0].GetProperty("SuggestedDegenerationIndex").GetDouble());
        var (dic, _) = await Call(client, "degeneration_index_settings_create", new()
            { ["settingsJson"] = plate.Json, ["outputPath"] = Path.Combine(plate.Dir, "di.json"), ["diCompactness"] = 0.5 });
        Assert.Equal(["DI_Fragmented_CompactnessThresh: 0.3 \u2192 0.5"], dic.GetProperty("ChangedSettings").EnumerateArray().Select(e => e.GetString()));

        var rafts = new ImageCheck_PointList { Name = "PLATE1", Well = "B - 3" };
        foreach (var (raft, fov) in new[] { ("A1B2", 0), ("A1B3", 1), ("A2B2", 1) })
            rafts.Add(new ImageCheck_Point { Well_Row = "B", Well_Col = "3", FOV = fov, RaftID = raft, PlateID = "PLATE1",
                Annotations = [new ImageCheck_Annotation { Name = "Model", Value = "Live" }] });
        rafts.SaveDefault(plate.Dir);
        var (pick, _) = await Call(client, "pick_plate_preview", new() { ["plates"] = plate.Dir });
        Assert.Equal("Live", pick.GetProperty("classes").EnumerateArray().Single().GetProperty("name").GetString());
        (pick, images) = await Call(client, "pick_plate_preview", new() { ["plates"] = plate.Dir, ["className"] = "Live", ["randomSeed"] = 7 });
        Assert.Equal((3, 1), (pick.GetProperty("preview").GetProperty("eligibleRafts").GetInt32(), images));
        var (made, _) = await Call(client, "pick_plate_create", new() { ["plates"] = plate.Dir, ["className"] = "Live", ["randomSeed"] = 7 });
        Assert.Equal((3, 7), (made.GetProperty("raftsWritten").GetInt32(), made.GetProperty("randomSeed").GetInt32()));
        var pickFile = Path.Combine(made.GetProperty("outputFolder").GetString()!, made.GetProperty("pickPlateName").GetString() + ".txt");
        Assert.Equal(4, File.ReadAllLines(pickFile).Length);
        // The CMS plate map is filled from the template shipped beside the program: a header row, then one row a destination well.
        using (var cms = System.IO.Compression.ZipFile.OpenRead(made.GetProperty("cmsPlateMaps")[0].GetString()!))
        using (var reader = new StreamReader(cms.GetEntry("xl/sharedStrings.xml")!.Open()))
            Assert.Contains("<t>Array Row</t>", reader.ReadToEnd());
        // The rafts are tagged picked on disk: a new server leaves them out unless asked to include them.
        await using var again = await Start();
        (pick, _) = await Call(again, "pick_plate_preview", new() { ["plates"] = plate.Dir, ["className"] = "Live" });
        Assert.Equal(0, pick.GetProperty("preview").GetProperty("eligibleRafts").GetInt32());
        (pick, _) = await Call(again, "pick_plate_preview", new() { ["plates"] = plate.Dir, ["className"] = "Live", ["includePicked"] = true });
        Assert.Equal(3, pick.GetProperty("preview").GetProperty("eligibleRafts").GetInt32());
    }

    /// <summary>
    /// One plate scanned under two protocols (two folders named PLATE1) picked in one go: each
    /// folder's rafts are tagged picked in its own ImageCheck file.
    /// </summary>
    [Fact]
    public async Task Stdio_PickPlate_OverTwoScansOfOnePlate_TagsBothFolders()
    {
        using var plate = new CliPlate();
        var scans = new[] { ("10x", "A1B2"), ("20x", "A2B3") }.Select(s =>
        {
            var dir = Directory.CreateDirectory(Path.Combine(plate.Dir, s.Item1, "PLATE1")).FullName;
            foreach (var file in Directory.GetFiles(plate.Dir)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var rafts = new ImageCheck_PointList { Name = "PLATE1", Well = "B - 3" };
            rafts.Add(new ImageCheck_Point { Well_Row = "B", Well_Col = "3", FOV = 0, RaftID = s.Item2, PlateID = "PLATE1",
                Annotations = [new ImageCheck_Annotation { Name = "Model", Value = "Live" }] });
            rafts.SaveDefault(dir);
            return dir;
        }).ToList();
        await using var client = await Start();
        var (made, _) = await Call(client, "pick_plate_create", new() { ["plates"] = string.Join(";", scans), ["className"] = "Live", ["randomSeed"] = 7 });
        Assert.Equal(2, made.GetProperty("raftsWritten").GetInt32());
        foreach (var dir in scans)
            Assert.Contains("PickPlate=", File.ReadAllText(Path.Combine(dir, "ImageCheckList B - 3.XML")));
    }

    /// <summary>
    /// Inspect the time-lapse plate, find masks, measure them as a background job (the tool forces
    /// the measure operation), then run find+measure as one job; the synchronous wizard refuses "run".
    /// </summary>
    [Fact]
    public async Task Stdio_TimePoint_InspectFindAndJobs()
    {
        var dir = Directory.CreateTempSubdirectory("five-mcptp-").FullName;
        try
        {
            TimePointCommandTests.WritePlate(dir);
            string seg = Path.Combine(dir, "seg.json");
            await using var client = await Start();

            var (inspect, _) = await Call(client, "timepoint_inspect", new() { ["folder"] = dir });
            Assert.Equal([1, 2, 3], inspect.GetProperty("wells")[0].GetProperty("timepointOrders").EnumerateArray().Select(t => t.GetInt32()));
            await Refused(client, "timepoint_wizard", new() { ["folder"] = dir, ["options"] = new { Operation = "run", SettingsJson = seg } },
                "Use timepoint_wizard_start or timepoint_measure_start for measurements, then timepoint_job to check progress.");
            var (find, _) = await Call(client, "timepoint_wizard", new() { ["folder"] = dir, ["options"] = new { Operation = "find", SettingsJson = seg, Well = "B - 3", Fov = 0 } });
            Assert.Equal(3, find.GetProperty("RegionCount").GetInt32());

            async Task<JsonElement> Finish(JsonElement started)
            {
                var args = new Dictionary<string, object?> { ["jobId"] = started.GetProperty("jobId").GetString() };
                for (var guard = 0; ; guard++)
                {
                    var (job, _) = await Call(client, "timepoint_job", args);
                    if (job.GetProperty("state").GetString() != "running" || guard > 600)
                    {
                        Assert.True(job.GetProperty("state").GetString() == "completed", job.ToString());
                        return job.GetProperty("result");
                    }
                    await Task.Delay(100);
                }
            }
            var (measure, _) = await Call(client, "timepoint_measure_start", new()
            {
                ["folder"] = dir,
                ["options"] = new { Operation = "find", DefinitionJson = find.GetProperty("DefinitionJson").GetString(), OutputFolder = Path.Combine(dir, "measured") },
            });
            var measured = await Finish(measure);
            Assert.Equal(9, measured.GetProperty("rows").GetInt32());
            Assert.StartsWith(Path.Combine(dir, "measured"), measured.GetProperty("textFiles")[0].GetString());

            var (run, _) = await Call(client, "timepoint_wizard_start", new()
                { ["folder"] = dir, ["options"] = new { Operation = "run", SettingsJson = seg, OutputFolder = Path.Combine(dir, "run") } });
            var ran = await Finish(run);
            Assert.Equal(9, ran.GetProperty("rows").GetInt32());
            Assert.True(File.Exists(ran.GetProperty("definition").GetString()));
        }
        finally { Directory.Delete(dir, true); }
    }
}
