using System.Text.Json;
using FiveAvalonia.Services;

namespace FIVE.Tests.Commands;

public sealed class LayoutCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-layout-").FullName;
    private readonly HeadlessToolRunner _runner = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteFormFields(bool autoMixes, int colLast = 4)
    {
        var settings = new FiveLayoutSettings { ExpName = "FIV123", RowFirst = 1, RowLast = 2, ColFirst = 1, ColLast = colLast, DestPlates = 1, AutoMixes = autoMixes };
        var document = new FiveLayoutService().CreateFormFieldsDocument(settings, Path.Combine(_dir, "export"),
            [new("G1", "A1", 1), new("G2", "A2", 1), new("Mix50", "A3", 1)]);
        string path = Path.Combine(_dir, "fields.json");
        File.WriteAllText(path, JsonSerializer.Serialize(document));
        return path;
    }

    [Fact]
    public void Five_layout_mixplan_writes_one_row_per_mix_well_split_by_percent()
    {
        string output = Path.Combine(_dir, "plan.txt");
        var result = _runner.BuildFiveLayoutMixPlan(WriteFormFields(true), output, false);

        var lines = File.ReadAllLines(output);
        Assert.StartsWith("Mix\tPercent G2\tPlate", lines[0]);
        var rows = lines.Skip(1).Select(l => l.Split('\t')).ToList();
        Assert.NotEmpty(rows);
        Assert.All(rows, r => Assert.Equal(("Mix50", "50", "FIV123P1"), (r[0], r[1], r[2])));
        Assert.All(rows, r => Assert.Equal(r[5], r[7]));
        Assert.Equal(rows.Count, result.MixPlanRows);

        var ex = Assert.Throws<InvalidOperationException>(() => _runner.BuildFiveLayoutMixPlan(WriteFormFields(false), output));
        Assert.StartsWith("No MixPlan was generated.", ex.Message);
    }

    [Fact]
    public void Five_layout_export_writes_the_plate_map_into_the_experiment_folder()
    {
        var result = _runner.ExportFiveLayoutArrangement(WriteFormFields(true), null, false);

        Assert.Equal(Path.Combine(_dir, "export", "FIV123"), result.OutputFolder);
        Assert.True(File.Exists(result.PlateMapPath));
        Assert.Contains("G1", File.ReadAllText(result.PlateMapPath));
        // Three destination columns cannot be shared out over the default two tips.
        var ex = Assert.Throws<InvalidDataException>(() => _runner.ExportFiveLayoutArrangement(WriteFormFields(true, 3), null));
        Assert.Contains("Requested destination columns (3) are not divisible by active tips (2).", ex.Message);
    }
}
