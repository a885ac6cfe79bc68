/*
 * Covers plate traversal, which finds plate folders under a root and writes JSON and text lists of
 * them. It also covers decoding a .tdd protocol file into CSV layouts taken before and after well
 * randomisation. Each test ends by checking the error a short alias gives for a missing input.
 */
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class PlateCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-cmd-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Plate_traverse_finds_the_plate_folder_and_writes_its_lists()
    {
        string plate = TestPlate.Write(_dir);
        // An empty folder beside the plate must not be counted, so one plate is found under one
        // root.
        Directory.CreateDirectory(Path.Combine(_dir, "notaplate"));
        string output = Path.Combine(_dir, "out");

        var result = Data("plate-traverse", "--output", output, _dir);

        var item = Assert.Single(result.GetProperty("Plates").EnumerateArray());
        Assert.Equal((1, 1, "PLATE1"), (result.GetProperty("RootCount").GetInt32(), result.GetProperty("PlateCount").GetInt32(), item.GetProperty("PlateId").GetString()));
        // Both paths go through GetFullPath, so differences in path form do not fail the check.
        Assert.Equal(Path.GetFullPath(plate), Path.GetFullPath(item.GetProperty("Path").GetString()!));
        Assert.True(File.Exists(result.GetProperty("OutputJsonPath").GetString()));
        Assert.Contains(plate, File.ReadAllText(result.GetProperty("OutputListPath").GetString()!));
        string missing = Path.Combine(_dir, "missing");
        Assert.Equal("Traversal root was not found: " + missing, Error("find-plates", missing));
    }

    [Fact]
    public void Tecan_decode_writes_the_pre_and_randomized_post_layouts()
    {
        string tdd = Path.Combine(_dir, "run.tdd");
        // The plate is one row of two wells: only well (0,0) holds 2.5 of fluid 1, and the
        // Randomize entries swap columns 0 and 1.
        File.WriteAllText(tdd, """
            <Root><Protocol>
              <Fluids><Fluid ID="1"><Name>DrugA</Name></Fluid><Fluid ID="2"><Name>DMSO</Name></Fluid></Fluids>
              <Plates><Plate><Rows>1</Rows><Cols>2</Cols>
                <Wells><Well Row="0" Col="0"><Fluid ID="1">2.5</Fluid></Well></Wells>
                <Randomize><Well R="0" C="0" ToR="0" ToC="1"/><Well R="0" C="1" ToR="0" ToC="0"/></Randomize>
              </Plate></Plates>
            </Protocol></Root>
            """);

        var result = Data("tecan-decode", tdd, "--output", Path.Combine(_dir, "out"));

        // Blank lines are dropped, and index 0 is not checked, so the data rows start at index 1.
        var pre = File.ReadAllLines(result.GetProperty("PreCsvPath").GetString()!).Where(l => l.Length > 0).ToArray();
        var post = File.ReadAllLines(result.GetProperty("PostCsvPath").GetString()!).Where(l => l.Length > 0).ToArray();
        // Before randomising, A1 holds DrugA at 2.5 and the empty A2 shows as Diluent at 0; after
        // the swap, the two wells trade contents.
        Assert.StartsWith("A, 1, DrugA,  2.5", pre[1]);
        Assert.StartsWith("A, 2, Diluent,  0", pre[2]);
        Assert.StartsWith("A, 1, Diluent,  0", post[1]);
        Assert.StartsWith("A, 2, DrugA,  2.5", post[2]);
        Assert.Equal("Tecan file was not found.", Error("decode-tecan", "--input", Path.Combine(_dir, "missing.tdd")));
    }
}
