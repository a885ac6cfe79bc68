using FiveAvalonia.Services;

namespace FIVE.Tests.Services;

public class FiveLayoutTests
{
    [Fact]
    public void NamePaste_ReadsHeaderedCsvAndAssignsWellsRowMajor()
    {
        // A headered table keeps its own wells; quoted commas stay inside the name.
        var headered = FiveLayoutNamePaste.Parse("Name,Well\n\"KO, clone 2\",B3\nWT,A1\n", 3, 4);
        Assert.Null(headered.Error);
        Assert.Equal(new[] { ("KO, clone 2", "B3"), ("WT", "A1") },
            headered.Entries.Select(e => (e.Name, e.Well)));

        // Plain names get wells in row-major order across the source plate.
        var plain = FiveLayoutNamePaste.Parse("a\nb\nc\nd\ne\n", 3, 4);
        Assert.Equal(new[] { "A1", "A2", "A3", "A4", "B1" }, plain.Entries.Select(e => e.Well));

        // More names than the plate holds fails as a whole.
        var tooMany = FiveLayoutNamePaste.Parse(string.Join("\n", Enumerable.Range(0, 13)), 3, 4);
        Assert.NotNull(tooMany.Error);
        Assert.Empty(tooMany.Entries);
    }

    [Fact]
    public void FillPlates_PutsAtMostOneEntryInEachDestinationWell()
    {
        var table = new FiveLayoutTable(new Random(1));
        foreach (var (name, well) in new[] { ("WT", "A1"), ("KO1", "A2"), ("KO2", "A3") })
            table.Add(new FiveLayoutEntry { Name = name, Well = well, RelativeRepresentation = 1 });
        var settings = new FiveLayoutSettings();

        table.FillPlates(settings, new Random(2));

        var destinations = table.ListFull.SelectMany(e => e.DestList).ToList();
        Assert.NotEmpty(destinations);
        Assert.All(destinations, d =>
        {
            Assert.InRange(d.Row, settings.RowFirst, settings.RowLast);
            Assert.InRange(d.Col, settings.ColFirst, settings.ColLast);
        });
        Assert.Equal(destinations.Count, destinations.Select(d => (d.Plate, d.Row, d.Col)).Distinct().Count());
        // Every entry is placed on every plate.
        Assert.All(table.List, e => Assert.Equal(settings.DestPlates, e.DestList.Select(d => d.Plate).Distinct().Count()));
    }
}
