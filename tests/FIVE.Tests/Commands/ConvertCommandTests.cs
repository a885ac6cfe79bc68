using FIVE.VelveRia;
using OpenCvSharp;

namespace FIVE.Tests.Commands;

public sealed class ConvertCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-convert-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static string ImageXml(int i) => $"""
        <Image ID="Image:{i}" Name="img{i}"><Pixels ID="Pixels:{i}" DimensionOrder="XYCZT" Type="uint16" SizeX="32" SizeY="32" SizeC="1" SizeZ="1" SizeT="1" PhysicalSizeX="0.5" PhysicalSizeY="0.5">
          <Channel ID="Channel:{i}:0" Name="DAPI" SamplesPerPixel="1"/>
          <TiffData IFD="{i}" PlaneCount="1"><UUID FileName="stack.ome.tif">urn:uuid:00000000-0000-0000-0000-000000000001</UUID></TiffData>
        </Pixels></Image>
        """;

    [Fact]
    public void Convert_ome_tiff_splits_a_multi_image_file_into_one_tiff_per_image()
    {
        string plate = Directory.CreateDirectory(Path.Combine(_dir, "OMEPLATE")).FullName;
        var pages = new[] { new Mat(32, 32, MatType.CV_16UC1, new Scalar(1000)), new Mat(32, 32, MatType.CV_16UC1, new Scalar(2000)) };
        Cv2.ImWrite(Path.Combine(plate, "stack.ome.tif"), pages);
        File.WriteAllText(Path.Combine(plate, "plate.companion.ome"), $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <OME xmlns="http://www.openmicroscopy.org/Schemas/OME/2016-06" UUID="urn:uuid:00000000-0000-0000-0000-000000000002">
              <Plate ID="Plate:0" Name="OMEPLATE" Rows="8" Columns="12">
                <Well ID="Well:0" Row="1" Column="2"><WellSample ID="WellSample:0" Index="0"><ImageRef ID="Image:0"/></WellSample></Well>
                <Well ID="Well:1" Row="1" Column="3"><WellSample ID="WellSample:1" Index="1"><ImageRef ID="Image:1"/></WellSample></Well>
              </Plate>
              {ImageXml(0)}
              {ImageXml(1)}
            </OME>
            """);
        string output = Path.Combine(_dir, "out");

        var result = OmeTiffConverter.Convert(plate, output, (IProgress<string>?)null, default, 8, null, null);

        Assert.Equal((2, 2, "OMEPLATE"), (result.ImagesWritten, result.ImagesFiveLoads, result.PlateId));
        var tiffs = Directory.GetFiles(output, "*.tif*").Order().ToArray();
        Assert.Equal(2, tiffs.Length);
        using var second = Cv2.ImRead(tiffs[1], ImreadModes.Unchanged);
        Assert.Equal((32, 2000.0), (second.Width, second.Mean().Val0));

        var ex = Assert.Throws<IOException>(() => OmeTiffConverter.Convert(plate, output, (IProgress<string>?)null, default, 8, null, null));
        Assert.Equal($"The output folder '{output}' is not empty.", ex.Message);
    }
}
