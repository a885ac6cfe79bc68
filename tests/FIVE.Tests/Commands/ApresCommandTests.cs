using System.Text.Json;
using FiveAvalonia.Services;

namespace FIVE.Tests.Commands;

public sealed class ApresCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-apres-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static string StubsFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs");
    }

    [Fact]
    public async Task Open_apres_writes_the_manifest_of_the_plates_seg_runs_and_starts_apres_with_it()
    {
        string plate = TestPlate.Write(_dir);
        var runner = new HeadlessToolRunner();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.OpenApresAsync([plate]));
        Assert.Equal("The requested plate(s) were found, but they do not contain any INCARTA or SEG analyses to open in Apres.", ex.Message);

        string textData = Directory.CreateDirectory(Path.Combine(plate, "Seg", "Seg_1.0_1", "TextData")).FullName;
        File.WriteAllText(Path.Combine(textData, "PLATE1_SegObjsCell.txt"), "PlateID\tWELL LABEL\nPLATE1\tB - 3\n");
        string apres = Path.Combine(_dir, "Apres.Avalonia");
        File.Copy(Path.Combine(StubsFolder(), "Apres", "Apres.Avalonia"), apres);
        File.SetUnixFileMode(apres, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string output = Path.Combine(_dir, "apres-out");

        var result = await runner.OpenApresAsync([plate], null, output, apres);

        Assert.True(result.Success, result.Message);
        using var manifest = JsonDocument.Parse(File.ReadAllText(result.ManifestPath));
        var item = manifest.RootElement.GetProperty("selected_analyses").EnumerateArray().Single();
        Assert.Equal(("SEG", "PLATE1"), (item.GetProperty("analysis_type").GetString(), item.GetProperty("plate_id").GetString()));
        string launched = Path.Combine(_dir, "launched.txt");
        for (int i = 0; i < 50 && !File.Exists(launched); i++) await Task.Delay(100);
        Assert.Equal(result.ManifestPath, File.ReadAllText(launched).Trim());
    }
}
