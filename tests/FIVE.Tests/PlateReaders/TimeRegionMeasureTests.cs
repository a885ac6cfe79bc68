/*
 * Builds a one-image plate from an xdce file and a blank 20 x 20 TIFF, then measures one
 * rectangular region with TimeRegionExport.Measure. Pixel values come from the delegate, not the
 * file. The test checks the statistics inside the region and in the collar ring around it.
 */
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using OpenCvSharp;

namespace FIVE.Tests.PlateReaders;

public sealed class TimeRegionMeasureTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-timeregion-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_region_is_measured_on_the_pixels_it_covers_with_a_collar_around_it()
    {
        // The TIFF must be on disk for the plate to list the image. Its all-zero pixels are never
        // measured, because the delegate below supplies the values.
        using (var blank = new Mat(20, 20, MatType.CV_16UC1, new Scalar(0)))
            Cv2.ImWrite(Path.Combine(_dir, "A - 1(fld 1 wv DAPI).tif"), blank);
        string xdcePath = Path.Combine(_dir, "P.xdce");
        File.WriteAllText(xdcePath, """
            <ImageStack PlateID="P">
              <AutoLeadAcquisitionProtocol><Camera><Size height="20" width="20"/></Camera>
                <ObjectiveCalibration pixel_width="1" pixel_height="1" unit="um"/></AutoLeadAcquisitionProtocol>
              <Images><Image filename="A - 1(fld 1 wv DAPI).tif"><Well label="A - 1"/><PlatePosition_um x="0" y="0"/>
                <Identifier field_index="0" time_index="0" wave_index="0" z_index="0"/></Image></Images>
            </ImageStack>
            """);
        var folder = new INCELL_Folder(xdcePath);
        // The field holds 100 inside the box 5..9 x 5..9 and 10 elsewhere.
        var pixels = new ushort[400];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = (ushort)(i % 20 is >= 5 and < 10 && i / 20 is >= 5 and < 10 ? 100 : 10);
        var region = new TimeRegion
        {
            Id = 1, Shape = TimeRegionShape.Rectangle, WellLabel = "A - 1", Fov = 0,
            Vertices = TimeRegionGeometry.CreateShape(TimeRegionShape.Rectangle, 0, 5, 5, 5, 5),
        };

        // maxParallel 1 keeps the work on one worker. collarPercent 20 sets how far the box is
        // grown to form the collar.
        using var set = TimeRegionExport.Measure(folder, new[] { region }, _ => new TimeRegionImage(pixels, 20, 20),
            maxParallel: 1, collarPercent: 20);

        var row = Assert.Single(set.Rows);
        Assert.Equal(25, row.AreaPixels);
        // Channel 0 is the plate's only wavelength, DAPI.
        var inside = row.Channels[0]!.Value;
        Assert.Equal((25, 100.0, 100), (inside.PixelCount, inside.Mean, inside.Max));
        // The collar (box grown by 20 percent about its centre, minus the box) sees only background.
        var collar = row.CollarChannels[0]!.Value;
        Assert.Equal((10.0, 10), (collar.Mean, collar.Max));
        // The collar statistics are taken over exactly the collar's pixels.
        Assert.Equal(row.CollarAreaPixels, collar.PixelCount);
        Assert.True(row.CollarAreaPixels > 0);
    }
}
