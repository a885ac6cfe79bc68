/*
 * Runs the seg-annotation import on a generated plate and then feeds the plate to the annotation
 * export, so one test checks both that imported class points are written and that the export finds
 * and crops them again. Each instance makes its own temporary folder, which Dispose deletes with
 * its contents.
 */
using FiveAvalonia.Services;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class AnnotationCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-anno-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Import_seg_annotations_writes_class_points_that_annotation_export_crops()
    {
        string plate = TestPlate.Write(_dir);
        string seg = Path.Combine(_dir, "objs.txt");
        // Of the four rows, the one with PlateID OTHER does not match PLATE1, which is why the
        // counts expect 4 rows read, 3 points written and 1 row skipped; the three kept rows fall
        // in wells B - 3 and C - 4, giving 2 wells.
        File.WriteAllLines(seg, [
            "PlateID\tWELL LABEL\tFOV\tOBJECT ID\tNUCLEI CENTER OF GRAVITY X WV1\tNUCLEI CENTER OF GRAVITY Y WV1\tCLASS NAME\tCLASS PROBABILITY",
            "PLATE1\tB - 3\t0\t1\t32\t32\tLive\t0.9",
            "PLATE1\tB - 3\t1\t2\t30\t30\tDead\t0.8",
            "PLATE1\tC - 4\t0\t3\t32\t32\tLive\t0.7",
            "OTHER\tC - 4\t0\t4\t32\t32\tLive\t0.7"]);

        var imported = Data("import-seg-annotations", "--seg-objects", seg, plate);

        Assert.Equal((1, 4, 3, 2, 1), (imported.GetProperty("SuccessfulFolders").GetInt32(), imported.GetProperty("RowsRead").GetInt32(),
            imported.GetProperty("PointsWritten").GetInt32(), imported.GetProperty("WellsWritten").GetInt32(), imported.GetProperty("SkippedRows").GetInt32()));
        Assert.True(File.Exists(Path.Combine(plate, "ImageCheckList B - 3.XML")));

        string output = Path.Combine(_dir, "annos");
        string json = Path.Combine(_dir, "annos.json");
        // Crops are 16 pixels square on the 64-pixel test images, and the three matched
        // annotations should give three images.
        new AnnotationExportSettings { OutputFolder = output, CropSize = 16, SaveBackAnnotations = false }.Save(json);
        var exported = Data("annotations", json, plate);
        Assert.Equal(3, exported.GetProperty("MatchedAnnotations").GetInt32());
        var crops = Directory.GetFiles(output, "*.*", SearchOption.AllDirectories);
        // The list of written files is the assertion message, so a failure shows what the export
        // actually produced.
        Assert.True(exported.GetProperty("Export").GetProperty("ImagesWritten").GetInt32() == 3, string.Join("\n", crops));

        // The short alias seg-annos with -s must reach the same command and fail on an objects
        // file that does not exist.
        Assert.Equal("SegObjsCell file, TextData folder, or SEG run folder was not found.",
            Error("seg-annos", "-s", Path.Combine(_dir, "missing.txt"), plate));
    }
}
