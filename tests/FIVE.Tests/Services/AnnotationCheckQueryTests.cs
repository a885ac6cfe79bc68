/*
 * Builds one plate folder with two wells of annotated rafts and checks how
 * AnnotationCheckService.Query counts records, merges classes, leaves out picked rafts, filters by
 * class and well, caps per well and pages. All three queries run on the same folder with different
 * filters.
 */
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FiveAvalonia.Services;

namespace FIVE.Tests.Services;

public class AnnotationCheckQueryTests
{
    /// <summary>
    /// Every point carries PlateID "P1", the same ID the folder uses.
    /// </summary>
    private static ImageCheck_Point Point(string row, string col, int fov, string raftId, params ImageCheck_Annotation[] annotations)
        => new() { Well_Row = row, Well_Col = col, FOV = fov, RaftID = raftId, PlateID = "P1", Annotations = annotations.ToList() };

    private static ImageCheck_Annotation Class(string value) => new() { Name = "Model", Value = value };

    /// <summary>
    /// Well A - 1 holds three rafts, one marked picked; well A - 2 holds two rafts on the same FOV.
    /// The A - 1 list is also handed back through the out parameter.
    /// </summary>
    private static INCELL_Folder Plate(out ImageCheck_PointList a1)
    {
        var folder = new INCELL_Folder { PlateID = "P1", XDCE = new XDCE() };
        a1 = new ImageCheck_PointList { Name = "P1", Well = "A - 1" };
        a1.Add(Point("A", "1", 0, "00011", Class("Dead")));
        a1.Add(Point("A", "1", 1, "00012", Class("Dead")));
        a1.Add(Point("A", "1", 2, "00013", Class("Alive"), new ImageCheck_Annotation { Name = "Pick Plate", Value = "picked" }));
        var a2 = new ImageCheck_PointList { Name = "P1", Well = "A - 2" };
        a2.Add(Point("A", "2", 0, "00021", Class(" dead ")));
        a2.Add(Point("A", "2", 0, "00022", Class("Alive")));
        folder.XDCE.AddWellClean(new XDCE_ImageGroup { NameAtLevel = "A - 1", Level = "Wells", ImageCheck_PointsList = a1 });
        folder.XDCE.AddWellClean(new XDCE_ImageGroup { NameAtLevel = "A - 2", Level = "Wells", ImageCheck_PointsList = a2 });
        return folder;
    }

    [Fact]
    public void Query_GroupsClassesLeavesPickedOutAndCapsPerWell()
    {
        var folder = Plate(out _);
        var service = new AnnotationCheckService();

        // With no filter and maxToLoad 0, all four unpicked records still come back.
        var all = service.Query([folder], maxToLoad: 0);
        // The pick marker is no record; its point's class counts as picked and stays out by default.
        Assert.Equal(5, all.TotalFound);
        Assert.Equal(1, all.PickedCount);
        Assert.Equal(4, all.FilteredCount);
        // Class blocks go most frequent first; "Dead" and " dead " are one class (this used to throw).
        Assert.Equal(new[] { "00011", "00012", "00021", "00022" }, all.Records.Select(r => r.Raft.RaftID));

        // "dead" matches both spellings, and a cap of one per well keeps the first raft of A - 1
        // and of A - 2.
        var capped = service.Query([folder], maxToLoad: 0, filter: new AnnotationFilter { Classes = ["dead"], MaxPerWell = 1, IncludePicked = true });
        Assert.Equal(new[] { "00011", "00021" }, capped.Records.Select(r => r.Raft.RaftID));

        // "a-2" selects well A - 2 despite the spacing; offset 1 skips 00022, and a limit of 1
        // returns 00021.
        var paged = service.Query([folder], maxToLoad: 1, offset: 1, filter: new AnnotationFilter { Wells = ["a-2"], IncludePicked = true });
        // Equal class counts go by class name (Alive, then dead); paging skips after that order.
        Assert.Equal(new[] { "00021" }, paged.Records.Select(r => r.Raft.RaftID));
    }
}
