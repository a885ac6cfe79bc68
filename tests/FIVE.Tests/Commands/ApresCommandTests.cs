/*
 * Tests open-apres through CliMain: a plate without analyses is refused, then SEG or INCARTA
 * analyses are planted in their folder layouts and the manifest written under --output is read
 * back. Each test uses its own temp folder, deleted in Dispose.
 */
using System.Text.Json;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class ApresCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-apres-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Open_apres_writes_the_manifest_of_the_plates_seg_runs_and_starts_apres_with_it()
    {
        string plate = TestPlate.Write(_dir);
        // A freshly written plate has no analyses yet, so the command fails with this message.
        Assert.Equal("The requested plate(s) were found, but they do not contain any INCARTA or SEG analyses to open in Apres.", Error("apres", plate));

        // A Seg/Seg_1.0_1/TextData folder holding a SegObjsCell table is enough for the plate to
        // list one SEG analysis.
        string textData = Directory.CreateDirectory(Path.Combine(plate, "Seg", "Seg_1.0_1", "TextData")).FullName;
        File.WriteAllText(Path.Combine(textData, "PLATE1_SegObjsCell.txt"), "PlateID\tWELL LABEL\nPLATE1\tB - 3\n");
        // The stand-in writes launched.txt beside itself, so it runs from a copy in the test's folder.
        string apres = Path.Combine(_dir, "Apres.Avalonia");
        File.Copy(StubPath("Apres", "Apres.Avalonia"), apres);
        // The copied file must be executable to launch; SetUnixFileMode throws on Windows.
        File.SetUnixFileMode(apres, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string output = Path.Combine(_dir, "apres-out");

        var result = Data("open-apres", plate, "--output", output, "--apres-exe", apres);

        Assert.True(result.GetProperty("Success").GetBoolean());
        string manifestPath = result.GetProperty("ManifestPath").GetString()!;
        Assert.StartsWith(output, manifestPath);
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var item = manifest.RootElement.GetProperty("selected_analyses").EnumerateArray().Single();
        Assert.Equal(("SEG", "PLATE1"), (item.GetProperty("analysis_type").GetString(), item.GetProperty("plate_id").GetString()));
        string launched = Path.Combine(_dir, "launched.txt");
        // The launch does not wait for the app, so the test polls for launched.txt up to 50 times
        // at 100 ms, about five seconds.
        for (int i = 0; i < 50 && !File.Exists(launched); i++) await Task.Delay(100);
        Assert.Equal(manifestPath, File.ReadAllText(launched).Trim());
    }

    [Fact]
    public void Open_apres_lists_each_incarta_run_with_its_own_object_table()
    {
        // One run sampled cells, the other nuclei; each manifest entry names its own run's table.
        string plate = TestPlate.Write(_dir);
        var tables = new List<string>();
        foreach (var (run, objects) in new[] { ("An1", "Cells"), ("An2", "Nuclei") })
        {
            // Creating DataSampling also creates the run folder, which Parent gives back.
            string folder = Directory.CreateDirectory(Path.Combine(plate, "Results", run, "DataSampling")).Parent!.FullName;
            File.WriteAllText(Path.Combine(folder, "DataSampling", objects + "_data_Sampling.csv"), "x\n1\n");
            tables.Add(Path.Combine(folder, $"PLATE1_{objects}_ObjectData.csv"));
            File.WriteAllText(tables[^1], "WELL LABEL,FOV\nB - 3,1\n");
        }

        string output = Path.Combine(_dir, "apres-out");
        // With no app at the given path the command fails after the manifest is already written.
        Assert.Equal("The Apres manifest was written, but the Apres application was not found.", Error("open-apres", plate, "--output", output, "--apres-exe", Path.Combine(_dir, "none")));
        using var manifest = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(output).Single()));
        // Both lists are compared in sorted order; tables was filled An1 then An2, which is
        // already sorted.
        Assert.Equal(tables, manifest.RootElement.GetProperty("selected_analyses").EnumerateArray()
            .SelectMany(a => a.GetProperty("feature_table_paths").EnumerateArray().Select(p => p.GetString())).Order());
    }
}
