/*
 * Runs each export command against the generated test plate and checks the files written and the
 * counts reported. Three of the exports read their settings from a JSON file saved just before the
 * run. Each test then checks one error case through a short alias of its command. The raft export
 * first saves a raft calibration into the plate folder.
 */
using FiveAvalonia.Services;
using OpenCvSharp;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class ExportCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Image_export_writes_each_image_and_a_composite_per_field()
    {
        string plate = TestPlate.Write(_dir);
        string json = Path.Combine(_dir, "image.json");
        string output = Path.Combine(_dir, "out");
        new ImageExportSettings { OutputFolder = output }.Save(json);

        var result = Data("image-export", json, plate);

        // The 12 PNGs are the plate's 8 images (2 wells × 2 fields × 2 channels) plus one
        // composite per field, 4 in all.
        var files = Directory.GetFiles(Path.Combine(output, "ImageExport", "PLATE1"), "*.png");
        Assert.Equal(12, files.Length);
        Assert.Equal(12, result.GetProperty("FilesWritten").GetInt32());
        using var image = Cv2.ImRead(files[0]);
        Assert.Equal(64, image.Width);

        // H12 is not a well of the test plate, so the images alias must fail with a message naming
        // the well.
        new ImageExportSettings { OutputFolder = output, Wavelengths = [1], Fovs = [0], Wells = ["H12"] }.Save(json);
        Assert.Matches("^Well '.*' was not found.$", Error("images", plate, json));
    }

    [Fact]
    public void Histogram_export_writes_a_16_bit_histogram_per_image()
    {
        string plate = TestPlate.Write(_dir);
        string output = Path.Combine(_dir, "out");

        var result = Data("histogram-export", "--output", output, plate);

        var files = Directory.GetFiles(Path.Combine(output, "HistogramExport"), "*.csv");
        // There is one CSV per image, 8 in all.
        Assert.Equal((8, 8), (files.Length, result.GetProperty("FilesWritten").GetInt32()));
        // Only nonzero bins are kept: the channel-0 background 200 and the circle value 3000,
        // which together must cover all 64 × 64 pixels.
        var bins = File.ReadLines(files.Single(f => f.Contains("FOV0000_WV0") && f.Contains("B-3", StringComparison.OrdinalIgnoreCase)))
            .Skip(1).Select(l => l.Split(',')).Where(b => b[1] != "0").ToDictionary(b => int.Parse(b[0]), b => int.Parse(b[1]));
        Assert.Equal([200, 3000], bins.Keys.Order());
        Assert.Equal(64 * 64, bins.Values.Sum());

        foreach (var tif in Directory.GetFiles(plate, "*.tif"))
            File.Delete(tif);
        // Rows whose files are missing are dropped when the plate loads, which leaves no images.
        Assert.Equal("No XDCE images are loaded.", Error("hist", plate, "-o", output));
    }

    [Fact]
    public void Stitching_export_writes_one_montage_per_wavelength()
    {
        string plate = TestPlate.Write(_dir);
        string json = Path.Combine(_dir, "stitch.json");
        string output = Path.Combine(_dir, "out");
        // Two channels give two montage files; the size check below is only a lower bound, 64 by
        // 32 with 32-pixel tiles.
        new StitchedExportSettings { OutputFolder = output, TileSize = 32 }.Save(json);

        var files = Data("stitching-export", json, plate).GetProperty("Folders").EnumerateArray().Single()
            .GetProperty("Files").EnumerateArray().Select(f => f.GetString()!).ToList();
        Assert.Equal(2, files.Count);
        Assert.All(files, f => Assert.StartsWith(Path.Combine(output, "PLATE1", "Stitched_PLATE1_WV"), f));
        using var montage = Cv2.ImRead(files[0], ImreadModes.Unchanged);
        Assert.True(montage.Width >= 64 && montage.Height >= 32, $"{montage.Width}x{montage.Height}");
        // Colour montages are turned grey first, because CountNonZero needs a single-channel
        // image.
        Assert.True(Cv2.CountNonZero(montage.Channels() == 1 ? montage : montage.CvtColor(ColorConversionCodes.BGR2GRAY)) > 0);

        // The well filter H12 matches no image, so stitching has nothing to write.
        new StitchedExportSettings { OutputFolder = output, Wells = ["H12"] }.Save(json);
        Assert.Equal("No images matched the selected wavelength/FOV filters.", Error("stitch", json, plate));
    }

    [Fact]
    public void Raft_export_crops_the_calibrated_rafts_of_each_field()
    {
        string plate = TestPlate.Write(_dir);
        // Ten 10 um rafts between corners 100 um apart, from the first field's stage origin; raft
        // rows run along the image's x axis.
        new FIVE.FOVtoRaftID.CalibrationRafts(
            new FIVE.FOVtoRaftID.KnownRaft("A0B0", 100, 300), new FIVE.FOVtoRaftID.KnownRaft("B0A0", 200, 200),
            new FIVE.FOVtoRaftID.KnownRaft("A0A0", 100, 200), new FIVE.FOVtoRaftID.KnownRaft("B0B0", 200, 300)) { Well = "B - 3" }
            .SaveDefault(plate);
        string json = Path.Combine(_dir, "rafts.json");
        string output = Path.Combine(_dir, "out");
        // With UseCalibratedRaftSize off, CropSize 32 sets the crop, checked below as 32 × 32;
        // only well B3, field 0 and channel 0 are exported, and B3 matches the plate's 'B - 3'
        // label.
        new RaftExportSettings { OutputFolder = output, Wells = ["B3"], Fovs = [0], Wavelengths = [0], UseCalibratedRaftSize = false, CropSize = 32 }.Save(json);

        var result = Data("raft-export", json, plate);

        // The 32 um field holds rafts A0..A3 each way; the corner raft A0A0 would need too much padding.
        var files = Directory.GetFiles(Path.Combine(output, "RaftExport", "PLATE1"));
        // The 15 files are the 4 × 4 = 16 rafts in the field minus the corner raft A0A0.
        Assert.Equal((15, 15), (files.Length, result.GetProperty("FilesWritten").GetInt32()));
        // The crop for raft A1A1 is opened by its full name, which also shows the well written as
        // B-3.
        using var crop = Cv2.ImRead(Path.Combine(output, "RaftExport", "PLATE1", "PLATE1_B-3_FOV0000_WV0_T001_A1A1_R0.png"));
        Assert.Equal((32, 32), (crop.Width, crop.Height));

        // With no folder on the command line, the plate comes from the settings' ExportedFrom.
        new RaftExportSettings { OutputFolder = output, Fovs = [7], ExportedFrom = plate }.Save(json);
        // Field 7 does not exist on the test plate, so no image passes the filters.
        Assert.Equal("No images matched the selected raft export filters.", Error("export-rafts", json));
    }
}
