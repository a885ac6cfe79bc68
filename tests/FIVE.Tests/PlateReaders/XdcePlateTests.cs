/*
 * Writes xdce plate descriptions and a few 4 x 4 TIFFs into a temporary folder, then checks what
 * INCELL_Folder's XDCE reports after CheckLoad. It checks which listed images are kept, how field
 * and wave indices map to FOV, WellField and wavelength, and how plate position, width in microns
 * and timestamp come through. It also checks that decimal attributes read the same under a culture
 * that uses a comma as the decimal separator.
 */
using FIVE.VelveRia;
using OpenCvSharp;

namespace FIVE.Tests.PlateReaders;

public sealed class XdcePlateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-xdce-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a uniform 4 x 4 16-bit image so that the file named in the xdce exists on disk.
    /// </summary>
    private void WriteTiff(string name)
    {
        using var image = new Mat(4, 4, MatType.CV_16UC1, new Scalar(100));
        Cv2.ImWrite(Path.Combine(_dir, name), image);
    }

    /// <summary>
    /// Builds one Image element in well B - 3, row 2 and column 3, at y 200 um. Only the file,
    /// field, wave, x and timestamp vary between calls.
    /// </summary>
    private static string ImageXml(string file, int field, int wave, double x, double timestamp) => $"""
        <Image filename="{file}" timestamp_sec="{timestamp}">
          <Well label="B - 3"><Row number="2"/><Column number="3"/></Well>
          <FocusPosition unit="um" z="10"/>
          <PlatePosition_um x="{x}" y="200"/>
          <Identifier field_index="{field}" time_index="0" wave_index="{wave}" z_index="0"/>
        </Image>
        """;

    [Fact]
    public void An_xdce_plate_lists_its_present_images_by_well_field_and_wavelength()
    {
        WriteTiff("B - 3(fld 1 wv DAPI).tif");
        WriteTiff("B - 3(fld 1 wv GFP).tif");
        WriteTiff("B - 3(fld 2 wv DAPI).tif");
        string xdcePath = Path.Combine(_dir, "PLATE1.xdce");
        File.WriteAllText(xdcePath, $"""
            <ImageStack PlateID="PLATE1">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="4" width="4"/></Camera>
                <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images>
                {ImageXml("B - 3(fld 1 wv DAPI).tif", 0, 0, 100, 12.5)}
                {ImageXml("B - 3(fld 1 wv GFP).tif", 0, 1, 100, 13)}
                {ImageXml("B - 3(fld 2 wv DAPI).tif", 1, 0, 102, 20)}
                {ImageXml("B - 3(fld 3 wv DAPI).tif", 2, 0, 104, 30)}
              </Images>
            </ImageStack>
            """);

        var folder = new INCELL_Folder(xdcePath);
        var xdce = folder.XDCE;
        xdce.CheckLoad();

        // The fourth row names a file that is not on disk, so it is left out.
        Assert.Equal(3, xdce.Images.Count);
        var first = xdce.Images[0];
        Assert.Equal("B - 3", first.WellLabel);
        // WellField is the label plus the field index plus one, so field_index 0 gives "B - 3.1".
        Assert.Equal("B - 3.1", first.WellField);
        // FOV and wavelength keep the zero-based field_index and wave_index.
        Assert.Equal((0, 0), (first.FOV, first.wavelength));
        Assert.Equal((0, 1), (xdce.Images[1].FOV, xdce.Images[1].wavelength));
        Assert.Equal(1, xdce.Images[2].FOV);
        // Without measured offsets the stage position is the plate position.
        Assert.Equal(100, first.PlateX_um);
        Assert.Equal(102, xdce.Images[2].PlateX_um);
        // 4 pixels times 0.5 um is 2.0 um.
        Assert.Equal(2.0, first.Width_microns);
        // The timestamp is kept as the text "12.5".
        Assert.Equal("12.5", first.timeStampSec);
        Assert.True(xdce.Wells.ContainsKey("B - 3"));
        // Field B - 3.1 holds the DAPI and GFP images, so the count is two.
        Assert.Equal(2, xdce.Wells["B - 3"].GetImages_FromWellFOV("B - 3.1").Count);
    }

    [Fact]
    public void A_comma_decimal_culture_reads_the_pixel_size_and_stage_position_alike()
    {
        WriteTiff("B - 3(fld 1 wv DAPI).tif");
        string xdcePath = Path.Combine(_dir, "PLATE1.xdce");
        File.WriteAllText(xdcePath, $"""
            <ImageStack PlateID="PLATE1">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="4" width="4"/></Camera>
                <ObjectiveCalibration pixel_width="0.65" pixel_height="0.65" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images>{ImageXml("B - 3(fld 1 wv DAPI).tif", 0, 0, 100.5, 12.5)}</Images>
            </ImageStack>
            """);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // In de-DE the decimal separator is a comma. The previous culture is put back in finally
        // so that other tests are not affected.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // The folder is created inside the try block, so the xdce is read while de-DE is in
            // force.
            var xdce = new INCELL_Folder(xdcePath).XDCE;
            xdce.CheckLoad();
            Assert.Equal((0.65, 0.65), (xdce.PixelWidth_in_um, xdce.PixelHeight_in_um));
            Assert.Equal(100.5, xdce.Images[0].PlateX_um);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }
}
