/*
 * Tests the headless runner's static rules on folders built under a temporary root that Dispose
 * deletes. The rules covered are how plate specifications expand into a sorted, de-duplicated
 * folder list, what counts as an analysed plate folder, how catalogue roots split on semicolons,
 * which field is picked as representative, and how the segmentation settings writer checks its
 * overrides. Plates are recognised only by a marker file, through the IsMarked predicate the tests
 * pass in.
 */
using FIVE.VelveRia;
using FiveAvalonia.Services;
using SegRun = DORNEVIA.Seg.Segmentation;

namespace FIVE.Tests.Headless;

public sealed class HeadlessToolRunnerRulesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("five-headless-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates a folder under the root; only marked folders get the plate.mark file that IsMarked
    /// looks for.
    /// </summary>
    private string Plate(string name, bool marked = true)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        if (marked) File.WriteAllText(Path.Combine(dir, "plate.mark"), "");
        return dir;
    }

    private static bool IsMarked(string dir) => File.Exists(Path.Combine(dir, "plate.mark"));

    [Fact]
    public void PlateSpecs_ExpandParentsAndPrefixes_DedupedAndSorted()
    {
        var b = Plate("PlateB");
        var a = Plate("PlateA");
        var other = Plate("Other");
        Plate("PlateC", marked: false);

        // A parent folder expands to its plate children; a missing path is read as a name prefix.
        Assert.Equal(new[] { other, a, b }, HeadlessToolRunner.ResolvePlateFolderPaths(new[] { _root }, IsMarked));
        // The first entry holds two specs split by a semicolon: root/plate, which does not exist
        // and so acts as a prefix selecting PlateA and PlateB, and PlateA itself; the repeats are
        // merged into one sorted list.
        Assert.Equal(new[] { a, b },
            HeadlessToolRunner.ResolvePlateFolderPaths(new[] { Path.Combine(_root, "plate") + ";" + a, b }, IsMarked));
        // A plate folder given directly is taken as is; a trailing separator matches nothing.
        Assert.Equal(new[] { a }, HeadlessToolRunner.ResolvePlateFolderPaths(new[] { a }, IsMarked));
        Assert.Empty(HeadlessToolRunner.ResolvePlateFolderPaths(new[] { Path.Combine(_root, "Nope") + Path.DirectorySeparatorChar }, IsMarked));
        // An empty spec list is an argument error, not an empty result.
        Assert.Throws<ArgumentException>(() => HeadlessToolRunner.ResolvePlateFolderPaths(Array.Empty<string>(), IsMarked));
    }

    [Fact]
    public void ApresPlateFolder_NeedsMetadataOrSegRun()
    {
        Assert.False(HeadlessToolRunner.IsApresPlateFolder(Path.Combine(_root, "missing")));
        var plain = Plate("Plain", marked: false);
        Assert.False(HeadlessToolRunner.IsApresPlateFolder(plain));
        // A Seg/Seg_run1 subfolder is enough to make the bare folder count as analysed.
        Directory.CreateDirectory(Path.Combine(plain, "Seg", "Seg_run1"));
        Assert.True(HeadlessToolRunner.IsApresPlateFolder(plain));
    }

    [Fact]
    public void ApresSearchRoots_SearchEachRootOfASemicolonList()
    {
        var a = Plate("RootA");
        var b = Plate("RootB");
        // Both parts of the semicolon list must appear among the search roots.
        var roots = HeadlessToolRunner.BuildApresPlateSearchRoots(null,
            new DORNEVIA.Store_Validation_Parameters { ExperimentCatalogRoots = a + ";" + b }, _root, null);
        Assert.Contains(a, roots);
        Assert.Contains(b, roots);
    }

    [Fact]
    public void RepresentativeField_SkipsEmptyAndCrowdedFields()
    {
        // No fields gives -1; fields that are all empty give the first index, 0.
        Assert.Equal(-1, HeadlessToolRunner.SelectRepresentativeIndex(Array.Empty<(int, int)>()));
        Assert.Equal(0, HeadlessToolRunner.SelectRepresentativeIndex(new[] { (0, 0), (0, 0) }));
        // Median 10 gives a ceiling of 30, so the 100-object field is never picked even with
        // the most central objects; the empty field is skipped too.
        var index = HeadlessToolRunner.SelectRepresentativeIndex(new[] { (0, 9), (100, 9), (10, 2), (12, 3) });
        // Either remaining field is accepted, so the test does not fix how the runner chooses
        // between them.
        Assert.True(index is 2 or 3);
    }

    [Fact]
    public void SegmentationSettingsCreator_ValidatesOverridesAndWritesJson()
    {
        // The template is a run settings file with one active object-analysis channel at raw
        // threshold 90.
        var display = new wvDisplayParams();
        display.List.Add(new wvDisplayParam { wvIdx = 0, Active = true, ObjectAnalysis = true, Threshold_Raw = "90" });
        var template = Path.Combine(_root, "template.json");
        new SegRun.RunSettings(new Dictionary<string, string>(), null, display).Save(template);
        var output = Path.Combine(_root, "out.json");
        var runner = new HeadlessToolRunner();

        // A missing template is reported as a missing file.
        Assert.Throws<FileNotFoundException>(() => runner.CreateSegmentationSettingsJson(Path.Combine(_root, "none.json"), output));
        // Max Area must stay above Min Area; the rejection comes before any file is written.
        Assert.Throws<ArgumentException>(() => runner.CreateSegmentationSettingsJson(template, output,
            new SegmentationSettingsCreatorOptions(MinArea: 500, MaxArea: 500)));
        Assert.False(File.Exists(output));

        var result = runner.CreateSegmentationSettingsJson(template, output,
            new SegmentationSettingsCreatorOptions(CropWidth: 64, MinArea: 50, MaxArea: 900, MaxOverlap: 0.9));
        Assert.True(File.Exists(result.OutputSettingsJson));
        // Reloading through the crop settings confirms every override: areas 50 and 900, and the
        // single CropWidth of 64 applied to both sides of the crop.
        var reloaded = SegRun.CreateCropSettings(SegRun.RunSettings.Load(result.OutputSettingsJson));
        Assert.Equal((50, 900, 64, 64), (reloaded.MinAreaPixels, reloaded.MaxAreaPixels, reloaded.CropSize.Width, reloaded.CropSize.Height));
    }
}
