using FiveAvalonia.Services;

namespace FIVE.Tests.Commands;

public sealed class PlateCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-cmd-").FullName;
    private readonly HeadlessToolRunner _runner = new();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Plate_traverse_finds_the_plate_folder_and_writes_its_lists()
    {
        string plate = TestPlate.Write(_dir);
        Directory.CreateDirectory(Path.Combine(_dir, "notaplate"));
        string output = Path.Combine(_dir, "out");

        var result = _runner.TraversePlates([_dir], "", false, false, null, null, null, null, 0, output);

        var item = Assert.Single(result.Plates);
        Assert.Equal((1, 1, "PLATE1"), (result.RootCount, result.PlateCount, item.PlateId));
        Assert.Equal(Path.GetFullPath(plate), Path.GetFullPath(item.Path));
        Assert.True(File.Exists(result.OutputJsonPath) && File.Exists(result.OutputListPath));
        Assert.Contains(plate, File.ReadAllText(result.OutputListPath!));
        var ex = Assert.Throws<InvalidOperationException>(() => _runner.TraversePlates([], "", false, false, null, null, null, null, 0, null));
        Assert.Equal("Provide at least one root folder to traverse.", ex.Message);
    }

    [Fact]
    public void Tecan_decode_writes_the_pre_and_randomized_post_layouts()
    {
        string tdd = Path.Combine(_dir, "run.tdd");
        File.WriteAllText(tdd, """
            <Root><Protocol>
              <Fluids><Fluid ID="1"><Name>DrugA</Name></Fluid><Fluid ID="2"><Name>DMSO</Name></Fluid></Fluids>
              <Plates><Plate><Rows>1</Rows><Cols>2</Cols>
                <Wells><Well Row="0" Col="0"><Fluid ID="1">2.5</Fluid></Well></Wells>
                <Randomize><Well R="0" C="0" ToR="0" ToC="1"/><Well R="0" C="1" ToR="0" ToC="0"/></Randomize>
              </Plate></Plates>
            </Protocol></Root>
            """);

        var result = _runner.DecodeTecan(tdd, Path.Combine(_dir, "out"));

        var pre = File.ReadAllLines(result.PreCsvPath).Where(l => l.Length > 0).ToArray();
        var post = File.ReadAllLines(result.PostCsvPath).Where(l => l.Length > 0).ToArray();
        Assert.StartsWith("A, 1, DrugA,  2.5", pre[1]);
        Assert.StartsWith("A, 2, Diluent,  0", pre[2]);
        Assert.StartsWith("A, 1, Diluent,  0", post[1]);
        Assert.StartsWith("A, 2, DrugA,  2.5", post[2]);
        var ex = Assert.Throws<InvalidDataException>(() => _runner.DecodeTecan(" ", ""));
        Assert.Equal("Provide a Tecan .tdd/.xml file.", ex.Message);
    }
}
