/*
 * Writes an HTD plate description and four small 16-bit TIFFs into a temporary folder, then checks
 * what MetaXpressPlateReader.Read reports. Image size comes from the TIFFs, pixel size from their
 * resolution tags, channel names from the HTD, and there is one image entry per site and
 * wavelength.
 */
using FIVE.VelveRia;
using OpenCvSharp;

namespace FIVE.Tests.PlateReaders;

public sealed class MetaXpressPlateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it with its contents after the
    /// test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("five-metaxpress-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void An_htd_plate_reads_size_calibration_channels_and_sites_from_its_tiffs()
    {
        File.WriteAllLines(Path.Combine(_dir, "EXP1.HTD"), new[]
        {
            "\"HTSInfoFile\", Version 1.0", "\"XWells\", 12", "\"YWells\", 8",
            "\"Sites\", TRUE", "\"XSites\", 2", "\"YSites\", 1", "\"SiteSelection1\", TRUE, TRUE",
            "\"Waves\", TRUE", "\"NWavelengths\", 2", "\"WaveName1\", \"DAPI\"", "\"WaveName2\", \"FITC\"",
        });
        // 20000 pixels per centimetre is 0.5 um per pixel; the brightest pixel of these uncompressed
        // images is 3000, so with no recorded bit depth the camera is taken as 12-bit.
        var resolution = new[] { new ImageEncodingParam(ImwriteFlags.TiffResUnit, 3),
            new ImageEncodingParam(ImwriteFlags.TiffXDpi, 20000), new ImageEncodingParam(ImwriteFlags.TiffYDpi, 20000),
            new ImageEncodingParam(ImwriteFlags.TiffCompression, 1) };
        // The names carry well B03, sites s1 and s2 and wavelengths w1 and w2: 2 sites times 2
        // wavelengths gives four images.
        foreach (string name in new[] { "EXP1_B03_s1_w1", "EXP1_B03_s1_w2", "EXP1_B03_s2_w1", "EXP1_B03_s2_w2" })
        {
            // Mat takes rows first, so 6, 8 is 6 high and 8 wide, which is why the size below is
            // (8, 6).
            using var image = new Mat(6, 8, MatType.CV_16UC1, new Scalar(10));
            image.Set(1, 1, (ushort)3000);
            Cv2.ImWrite(Path.Combine(_dir, name + ".tif"), image, resolution);
        }

        var plate = MetaXpressPlateReader.Read(Path.Combine(_dir, "EXP1.HTD"));

        Assert.Equal((8, 6), (plate.ImageWidth, plate.ImageHeight));
        Assert.Equal(0.5, plate.PixelWidthUm, 6);
        Assert.Equal(new[] { "DAPI", "FITC" }, plate.Channels.Select(c => c.Name));
        // 4095 is 2^12 - 1, the top value of a 12-bit camera.
        Assert.Equal(4095, plate.MaxIntensity);
        Assert.Equal(4, plate.Images.Count);
        // Well B03 maps to row 2 and column 3, so row letter A is 1.
        Assert.All(plate.Images, i => Assert.Equal((2, 3), (i.Row, i.Column)));
        // Sites s1 and s2 become fields 0 and 1.
        Assert.Equal(new[] { 0, 1 }, plate.Images.Select(i => i.Field).Distinct().OrderBy(f => f));
    }
}
