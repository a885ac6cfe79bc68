/*
 * Builds a small synthetic time-lapse plate in a temp folder and runs the CLI against it as a
 * child process. The constructor writes the plate before each test, and the MCP tests reuse
 * WritePlate on their own folder. Cli starts the CLI dll with the command, the plate folder and
 * --json-only. When options are given, it serializes them to a JSON file and passes that file with
 * --options. It returns the exit code and the parsed stdout. The single test chains three
 * commands: the wizard, then run, then measure, which takes the definition path that run reports.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using FIVE.VelveRia;
using OpenCvSharp;
using Seg = DORNEVIA.Seg.Segmentation;

namespace FIVE.Tests.Mcp;

/// <summary>timepoint-wizard / timepoint-run on a made time-lapse plate: one well, one 256x256 DAPI field, three time points.</summary>
public sealed class TimePointCommandTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp folder, which
    /// Dispose deletes recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("five-tp-").FullName;
    string SegJson => Path.Combine(_dir, "seg.json");

    public TimePointCommandTests() => WritePlate(_dir);

    /// <summary>Writes the plate (TL1.xdce, three time points) and seg.json into dir.</summary>
    internal static void WritePlate(string _dir)
    {
        var images = new List<string>();
        for (int t = 0; t < 3; t++)
        {
            // The name carries the well, the field, the channel and a 1-based time number; the
            // XDCE entry below ties the file to the 0-based time_index t.
            string file = $"B - 3(fld 1 wv DAPI - DAPI time {t + 1}).tif";
            // A 16-bit field at background 200 holds three filled discs of radius 12 at 3000. Each
            // disc moves right by 2 px per time point, so at t = 2 the centres are at x 74, 184
            // and 124.
            using var image = new Mat(256, 256, MatType.CV_16UC1, new Scalar(200));
            foreach (var (x, y) in new[] { (70, 70), (180, 80), (120, 180) })
                Cv2.Circle(image, new Point(x + 2 * t, y), 12, new Scalar(3000), -1);
            Cv2.ImWrite(Path.Combine(_dir, file), image);
            // timestamp_sec is 1 + 60t, giving 1, 61 and 121 for the three time points.
            images.Add($"""
                <Image filename="{file}" timestamp_sec="{1 + 60 * t}">
                  <Well label="B - 3"><Row number="2"/><Column number="3"/></Well>
                  <FocusPosition unit="um" z="10"/><PlatePosition_um x="100" y="200"/>
                  <Identifier field_index="0" time_index="{t}" wave_index="0" z_index="0"/>
                </Image>
                """);
        }
        File.WriteAllText(Path.Combine(_dir, "TL1.xdce"), $"""
            <ImageStack PlateID="TL1">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="256" width="256"/></Camera>
                <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images>{string.Concat(images)}</Images>
            </ImageStack>
            """);
        // A single active object-analysis channel on wave 0 with threshold 4; the saved JSON is
        // what the run commands receive as SettingsJson.
        var channel = new wvDisplayParam { wvIdx = 0, Active = true, ObjectAnalysis = true, Brightness = 20, Brightness_Low = 200, Color = "0000FF", Threshold = 4 };
        Seg.CreateRunSettings(new DORNEVIA.Seg.CropImageSettings(true), new wvDisplayParams { List = [channel] }).Save(Path.Combine(_dir, "seg.json"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    (int Code, JsonElement Json) Cli(string command, object? options)
    {
        // Both streams are redirected. Stderr is read asynchronously while stdout is read to the
        // end, so neither pipe can fill up and stall the child.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { McpStdioServerTests.CliDll(), command, _dir, "--json-only" }) start.ArgumentList.Add(a);
        if (options != null)
        {
            // The options file is named after the command and kept inside the plate folder, so
            // Dispose removes it with everything else.
            var path = Path.Combine(_dir, command + ".options.json");
            File.WriteAllText(path, JsonSerializer.Serialize(options));
            start.ArgumentList.Add("--options");
            start.ArgumentList.Add(path);
        }
        using var p = Process.Start(start)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // An empty stdout would fail JSON parsing with no context; this assert fails first and
        // shows the child's stderr instead.
        Assert.True(output.Length > 0, err.Result);
        return (p.ExitCode, JsonDocument.Parse(output).RootElement);
    }

    /// <summary>
    /// inspect reads the three acquired time points; timepoint-run (whatever Operation the file
    /// names) finds the three nuclei at the first one and measures each mask at every time point;
    /// timepoint-measure re-measures that saved definition and refuses to run without one.
    /// </summary>
    [Fact]
    public void Inspect_Run_Measure_OnTimeLapsePlate()
    {
        var (code, inspect) = Cli("timepoint-wizard", null);
        Assert.True(code == 0, inspect.ToString());
        var field = inspect.GetProperty("result").GetProperty("wells")[0];
        Assert.Equal(3, field.GetProperty("images").GetInt32());
        // elapsedSeconds is keyed by the time point number as a string; 120 is the last timestamp
        // minus the first, 121 − 1.
        Assert.Equal(120, field.GetProperty("elapsedSeconds").GetProperty("3").GetInt32());

        var (runCode, run) = Cli("timepoint-run", new { SettingsJson = SegJson, Operation = "inspect" });
        Assert.True(runCode == 0, run.ToString());
        var result = run.GetProperty("result");
        // Three nuclei at each of three time points give nine rows.
        Assert.Equal(3 * 3, result.GetProperty("rows").GetInt32());
        var lines = File.ReadAllLines(result.GetProperty("textFiles")[0].GetString()!);
        // The column is looked up by its header name, so the check does not depend on column
        // order; values are parsed with the invariant culture.
        int radius = Array.IndexOf(lines[0].Split('\t'), "ROI EQUIVALENT RADIUS PX");
        // Each found ROI has about the nucleus's radius of 12 px.
        Assert.All(lines.Skip(1), l => Assert.InRange(double.Parse(l.Split('\t')[radius], CultureInfo.InvariantCulture), 10, 14));

        // The saved definition is measured again into its own output folder; nine rows are
        // expected as before.
        var (measureCode, measure) = Cli("timepoint-measure", new { DefinitionJson = result.GetProperty("definition").GetString(), OutputFolder = Path.Combine(_dir, "again") });
        Assert.True(measureCode == 0, measure.ToString());
        Assert.Equal(9, measure.GetProperty("result").GetProperty("rows").GetInt32());

        // Without options no definition is given, so the command must exit with 1 and report
        // success false in its JSON.
        var (failCode, fail) = Cli("timepoint-measure", null);
        Assert.Equal(1, failCode);
        Assert.False(fail.GetProperty("success").GetBoolean());
    }
}
