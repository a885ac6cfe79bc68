/*
 * Builds a layout form-fields JSON through the layout service from the given settings and three
 * source entries, then runs the mix-plan and layout export commands on it. The tests check the
 * written plan and plate map. They also check the errors when automatic mixes are off or when the
 * destination columns do not divide among the tips.
 */
using System.Text.Json;
using FiveAvalonia.Services;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class LayoutCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-layout-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteFormFields(bool autoMixes, int colLast = 4)
    {
        // The layout covers rows 1 to 2 and columns 1 to colLast on one destination plate;
        // AutoMixes decides whether a mix plan is produced, as the two mix-plan runs show.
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
        var result = Data("five-layout-mixplan", WriteFormFields(true), "--output", output, "--ordered");

        var lines = File.ReadAllLines(output);
        Assert.StartsWith("Mix\tPercent G2\tPlate", lines[0]);
        var rows = lines.Skip(1).Select(l => l.Split('\t')).ToList();
        Assert.NotEmpty(rows);
        // Every row must be Mix50 at 50 percent on plate FIV123P1, which is the experiment name
        // with P1.
        Assert.All(rows, r => Assert.Equal(("Mix50", "50", "FIV123P1"), (r[0], r[1], r[2])));
        Assert.All(rows, r => Assert.Equal(r[5], r[7]));
        Assert.Equal(rows.Count, result.GetProperty("MixPlanRows").GetInt32());

        // With AutoMixes off, the short alias takes the output path as a positional argument and
        // must report that no plan was made.
        Assert.StartsWith("No MixPlan was generated.", Error("layout-mixplan", WriteFormFields(false), output));
    }

    [Fact]
    public void Five_layout_export_writes_the_plate_map_into_the_experiment_folder()
    {
        var result = Data("five-layout-export", WriteFormFields(true), "--ordered");

        // The output folder is the export path given to the form-fields document joined with the
        // experiment name.
        Assert.Equal(Path.Combine(_dir, "export", "FIV123"), result.GetProperty("OutputFolder").GetString());
        string plateMap = result.GetProperty("PlateMapPath").GetString()!;
        Assert.Contains("G1", File.ReadAllText(plateMap));
        // Three destination columns cannot be shared out over the default two tips.
        Assert.Contains("Requested destination columns (3) are not divisible by active tips (2).", Error("layout-export", WriteFormFields(true, 3)));
    }
}
