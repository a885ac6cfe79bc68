/*
 * Runs batch segmentation end to end on synthetic INCELL plates written to a temp folder. Each
 * test draws 16-bit DAPI fields with OpenCV, writes a matching XDCE file and a settings JSON, then
 * calls BackendServices.BatchSegmentation.RunFromJsonAsync. The first test reads back the object
 * and DI text tables, found anywhere under the folder by the Seg.NameObj and Seg.NameDI patterns.
 * The second test checks the rafts held in memory on the INCELL_Folder it passed in.
 */
using FIVE.VelveRia;
using FiveAvalonia.Services;
using OpenCvSharp;
using Seg = DORNEVIA.Seg.Segmentation;

namespace FIVE.Tests.Pipeline;

public sealed class BatchSegmentationRunTests : IDisposable
{
    /// <summary>
    /// A fresh temp folder for each test instance; Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("five-seg-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Batch_segmentation_of_a_small_plate_writes_one_object_row_per_nucleus()
    {
        // Two wells of two 256x256 DAPI fields: background 200, three nuclei of radius 12 (about 450 px) at 3000.
        var images = new List<string>();
        // The XDCE row and column numbers follow the labels: B is row 2, C is row 3, and the
        // column equals the label's number.
        foreach (var (well, row, col) in new[] { ("B - 3", 2, 3), ("C - 4", 3, 4) })
            for (int fov = 0; fov < 2; fov++)
            {
                // The field number in the file name is 1-based, while the XDCE field_index is
                // 0-based.
                string file = $"{well}(fld {fov + 1} wv DAPI).tif";
                using var image = new Mat(256, 256, MatType.CV_16UC1, new Scalar(200));
                // A disc of radius 12 covers about π·12² ≈ 452 px, which is why the area check
                // below allows 400 to 520.
                foreach (var (x, y) in new[] { (70, 70), (180, 80), (120, 180) })
                    Cv2.Circle(image, new Point(x, y), 12, new Scalar(3000), -1);
                Cv2.ImWrite(Path.Combine(_dir, file), image);
                // The stage X is 100 µm for field 0 and 1100 µm for field 1, so the second field's
                // centres lie 1000 µm further on.
                images.Add($"""
                    <Image filename="{file}" timestamp_sec="1">
                      <Well label="{well}"><Row number="{row}"/><Column number="{col}"/></Well>
                      <FocusPosition unit="um" z="10"/>
                      <PlatePosition_um x="{100 + 1000 * fov}" y="200"/>
                      <Identifier field_index="{fov}" time_index="0" wave_index="0" z_index="0"/>
                    </Image>
                    """);
            }
        string xdcePath = Path.Combine(_dir, "PLATE1.xdce");
        File.WriteAllText(xdcePath, $"""
            <ImageStack PlateID="PLATE1">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="256" width="256"/></Camera>
                <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images>{string.Concat(images)}</Images>
            </ImageStack>
            """);
        // Conventional engine: one object and DI channel thresholded on the display-leveled image.
        var channel = new wvDisplayParam { wvIdx = 0, Active = true, ObjectAnalysis = true, DI_Analysis = true, Brightness = 1, Color = "0000FF" };
        channel.Threshold = 4;
        string jsonPath = Path.Combine(_dir, "seg.json");
        Seg.CreateRunSettings(new DORNEVIA.Seg.CropImageSettings(true), new wvDisplayParams { List = [channel] }).Save(jsonPath);

        var result = await new BackendServices().BatchSegmentation
            .RunFromJsonAsync([new INCELL_Folder(xdcePath)], [jsonPath]);

        // On failure, each folder's message is joined into the assertion text.
        Assert.True(result.ProcessedFolders == 1, string.Join("\n", result.Folders!.Select(f => f.Message)));
        // Single() requires exactly one object table anywhere under the temp folder.
        var lines = File.ReadAllLines(Directory.GetFiles(_dir, Seg.NameObj("*"), SearchOption.AllDirectories).Single());
        var header = lines[0].Split('\t').ToList();
        var rows = lines.Skip(1).Select(l => l.Split('\t')).ToList();
        // 2 wells × 2 fields × 3 nuclei = 12 object rows.
        Assert.Equal(12, rows.Count);
        Assert.All(rows.GroupBy(r => (r[header.IndexOf("WELL LABEL")], r[header.IndexOf("FOV")])), field => Assert.Equal(3, field.Count()));
        foreach (var row in rows)
        {
            Assert.InRange(double.Parse(row[header.IndexOf("NUCLEI AREA WVH")]), 400, 520);
            Assert.InRange(double.Parse(row[header.IndexOf("NUCLEI MEAN INTENSITY WV1")]), 2700, 3000);
            // The maximum must equal the drawn disc value of 3000 exactly.
            Assert.Equal(3000, double.Parse(row[header.IndexOf("NUCLEI MAX INTENSITY WV1")]));
            // Each row names its crop image, which must be 100 px wide and not entirely black
            // after conversion to grey.
            using var crop = Cv2.ImRead(row[header.IndexOf("CROPIMAGENAME")]);
            Assert.True(crop.Width == 100 && Cv2.CountNonZero(crop.CvtColor(ColorConversionCodes.BGR2GRAY)) > 0);
        }
        // Rows follow well order, then field; centres in plate microns are the field's stage
        // origin plus pixel position times 0.5 um.
        Assert.Equal(["B - 3", "B - 3", "C - 4", "C - 4"], rows.Where((_, i) => i % 3 == 0).Select(r => r[header.IndexOf("WELL LABEL")]));
        // Values are rounded to the nearest 5 µm. For field 0: 100 + 70·0.5 = 135, 100 + 180·0.5 =
        // 190, and 100 + 120·0.5 = 160. Field 1 of the same well adds 1000 to each.
        Assert.Equal([135, 190, 160, 1135, 1190, 1160], rows.Take(6).Select(r => Math.Round(double.Parse(r[header.IndexOf("PLATE X UM")]) / 5) * 5));
        // One DI row per field; compact discs count as fragments, so all accepted area is fragmented.
        var di = File.ReadAllLines(Directory.GetFiles(_dir, Seg.NameDI("*"), SearchOption.AllDirectories).Single()).Skip(1).ToList();
        // 2 wells × 2 fields give 4 DI rows.
        Assert.Equal(4, di.Count);
        // The last column of every DI row must read exactly "1".
        Assert.All(di, line => Assert.Equal("1", line.Split('\t')[^1]));
    }

    [Fact]
    public async Task A_field_whose_only_object_fails_the_shape_filter_gets_no_region()
    {
        // One 256x256 field holding one thin bar (6x60 px, height-to-width ratio 0.1, below 0.25).
        using (var image = new Mat(256, 256, MatType.CV_16UC1, new Scalar(200)))
        {
            // Rect(100, 98, 60, 6) is 60 px wide and 6 px high, so its ratio is 6 / 60 = 0.1.
            Cv2.Rectangle(image, new Rect(100, 98, 60, 6), new Scalar(3000), -1);
            Cv2.ImWrite(Path.Combine(_dir, "B - 3(fld 1 wv DAPI).tif"), image);
        }
        string xdcePath = Path.Combine(_dir, "PLATE1.xdce");
        File.WriteAllText(xdcePath, """
            <ImageStack PlateID="PLATE1">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="256" width="256"/></Camera>
                <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images><Image filename="B - 3(fld 1 wv DAPI).tif" timestamp_sec="1">
                <Well label="B - 3"><Row number="2"/><Column number="3"/></Well>
                <FocusPosition unit="um" z="10"/><PlatePosition_um x="100" y="200"/>
                <Identifier field_index="0" time_index="0" wave_index="0" z_index="0"/>
              </Image></Images>
            </ImageStack>
            """);
        var channel = new wvDisplayParam { wvIdx = 0, Active = true, ObjectAnalysis = true, Brightness = 1, Color = "0000FF", Threshold = 4 };
        string jsonPath = Path.Combine(_dir, "seg.json");
        Seg.CreateRunSettings(new DORNEVIA.Seg.CropImageSettings(true), new wvDisplayParams { List = [channel] }).Save(jsonPath);
        // The folder object is kept so that its XDCE wells can be inspected after the run.
        var folder = new INCELL_Folder(xdcePath);

        var result = await new BackendServices().BatchSegmentation.RunFromJsonAsync([folder], [jsonPath]);

        Assert.True(result.ProcessedFolders == 1, string.Join("\n", result.Folders!.Select(f => f.Message)));
        // The folder still counts as processed, yet its one image ends with an empty raft list.
        Assert.Empty(folder.XDCE.Wells.Values.Single().Images.Single().Rafts);
    }
}
