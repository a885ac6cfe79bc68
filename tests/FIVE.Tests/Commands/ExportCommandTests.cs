using FiveAvalonia.Services;
using OpenCvSharp;

namespace FIVE.Tests.Commands;

public sealed class ExportCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-export-").FullName;
    private readonly HeadlessToolRunner _runner = new();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Image_export_writes_each_image_and_a_composite_per_field()
    {
        string plate = TestPlate.Write(_dir);
        string json = Path.Combine(_dir, "image.json");
        string output = Path.Combine(_dir, "out");
        new ImageExportSettings { OutputFolder = output }.Save(json);

        var result = await _runner.ExportImagesAsync([plate], json);

        var files = Directory.GetFiles(Path.Combine(output, "ImageExport", "PLATE1"), "*.png");
        Assert.Equal(12, files.Length);
        Assert.Equal(12, result.FilesWritten);
        using var image = Cv2.ImRead(files[0]);
        Assert.Equal(64, image.Width);

        new ImageExportSettings { OutputFolder = output, Wavelengths = [1], Fovs = [0], Wells = ["H12"] }.Save(json);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _runner.ExportImagesAsync([plate], json));
        Assert.Matches("^Well '.*' was not found.$", ex.Message);
    }

    [Fact]
    public async Task Histogram_export_writes_a_16_bit_histogram_per_image()
    {
        string plate = TestPlate.Write(_dir);
        string output = Path.Combine(_dir, "out");

        var result = await _runner.ExportHistogramsAsync([plate], output);

        var files = Directory.GetFiles(Path.Combine(output, "HistogramExport"), "*.csv");
        Assert.Equal((8, 8), (files.Length, result.FilesWritten));
        var bins = File.ReadLines(files.Single(f => f.Contains("FOV0000_WV0") && f.Contains("B-3", StringComparison.OrdinalIgnoreCase)))
            .Skip(1).Select(l => l.Split(',')).Where(b => b[1] != "0").ToDictionary(b => int.Parse(b[0]), b => int.Parse(b[1]));
        Assert.Equal([200, 3000], bins.Keys.Order());
        Assert.Equal(64 * 64, bins.Values.Sum());

        foreach (var tif in Directory.GetFiles(plate, "*.tif"))
            File.Delete(tif);
        // Rows whose files are missing are dropped when the plate loads, which leaves no images.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _runner.ExportHistogramsAsync([plate], output));
        Assert.Equal("No XDCE images are loaded.", ex.Message);
    }

    [Fact]
    public async Task Stitching_export_writes_one_montage_per_wavelength()
    {
        string plate = TestPlate.Write(_dir);
        string json = Path.Combine(_dir, "stitch.json");
        string output = Path.Combine(_dir, "out");
        new StitchedExportSettings { OutputFolder = output, TileSize = 32 }.Save(json);

        var result = await _runner.ExportStitchesAsync([plate], json);

        var files = result.Folders.Single().Files;
        Assert.Equal(2, files.Count);
        Assert.All(files, f => Assert.StartsWith(Path.Combine(output, "PLATE1", "Stitched_PLATE1_WV"), f));
        using var montage = Cv2.ImRead(files[0], ImreadModes.Unchanged);
        Assert.True(montage.Width >= 64 && montage.Height >= 32, $"{montage.Width}x{montage.Height}");
        Assert.True(Cv2.CountNonZero(montage.Channels() == 1 ? montage : montage.CvtColor(ColorConversionCodes.BGR2GRAY)) > 0);

        new StitchedExportSettings { OutputFolder = output, Wells = ["H12"] }.Save(json);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _runner.ExportStitchesAsync([plate], json));
        Assert.Equal("No images matched the selected wavelength/FOV filters.", ex.Message);
    }

    [Fact]
    public async Task Raft_export_crops_the_calibrated_rafts_of_each_field()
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
        new RaftExportSettings { OutputFolder = output, Wells = ["B3"], Fovs = [0], Wavelengths = [0], UseCalibratedRaftSize = false, CropSize = 32 }.Save(json);

        var result = await _runner.ExportRaftsAsync([plate], json);

        // The 32 um field holds rafts A0..A3 each way; the corner raft A0A0 would need too much padding.
        var files = Directory.GetFiles(Path.Combine(output, "RaftExport", "PLATE1"));
        Assert.Equal((15, 15), (files.Length, result.FilesWritten));
        using var crop = Cv2.ImRead(Path.Combine(output, "RaftExport", "PLATE1", "PLATE1_B-3_FOV0000_WV0_T001_A1A1_R0.png"));
        Assert.Equal((32, 32), (crop.Width, crop.Height));

        new RaftExportSettings { OutputFolder = output, Fovs = [7] }.Save(json);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _runner.ExportRaftsAsync([plate], json));
        Assert.Equal("No images matched the selected raft export filters.", ex.Message);
    }
}
