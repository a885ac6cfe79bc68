/*
 * Builds two small plates on disk: a two-page OME-TIFF with a companion file, and per-field .DIB
 * bitmaps. Each plate is run through its convert command, and the output TIFFs are identified by
 * their pixel mean. Each test then checks the error a second, invalid run gives through another
 * alias of the command.
 */
using OpenCvSharp;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class ConvertCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-convert-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// TiffData IFD is set to i, so image i reads the i-th page that ImWrite puts into
    /// stack.ome.tif.
    /// </summary>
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
        // The constant values 1000 and 2000 let the test tell each output file's source page from
        // its mean.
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

        // The command's data is an array, and its first element is read here.
        var result = Data("split-ome-tiff", plate, "--output", output)[0];

        Assert.Equal((2, 2, "OMEPLATE"), (result.GetProperty("ImagesWritten").GetInt32(), result.GetProperty("ImagesFiveLoads").GetInt32(), result.GetProperty("PlateId").GetString()));
        // Sorting by name puts the second well's file second, which is why its mean must be 2000.
        var tiffs = Directory.GetFiles(output, "*.tif*").Order().ToArray();
        Assert.Equal(2, tiffs.Length);
        using var second = Cv2.ImRead(tiffs[1], ImreadModes.Unchanged);
        Assert.Equal((32, 2000.0), (second.Width, second.Mean().Val0));

        // Running the convert-ome-tiff alias into the same output folder, now filled by the first
        // run, must fail.
        Assert.Equal($"The output folder '{output}' is not empty.", Error("convert-ome-tiff", plate, "--output", output));
    }

    /// <summary>A Cellomics .DIB: the 52-byte bitmap header, then 16-bit pixels all set to <paramref name="value"/>.</summary>
    private static void WriteDib(string path, int size, ushort value)
    {
        using var w = new BinaryWriter(File.Create(path));
        // The fields written in the header come to 4+4+4+2+2+4+4+4+4+20 = 52 bytes, matching the
        // summary; width and height both take size, and the 16 written here matches the 16-bit
        // pixels that follow.
        w.Write(40); w.Write(size); w.Write(size); w.Write((short)1); w.Write((short)16); w.Write(0); w.Write(0);
        w.Write(2_000_000); w.Write(2_000_000); w.Write(new byte[20]);
        // size × size pixels follow the header, each a 2-byte copy of value.
        for (int i = 0; i < size * size; i++) w.Write(value);
    }

    [Fact]
    public void Convert_cellomics_writes_one_tiff_per_well_field_and_channel()
    {
        string plate = Directory.CreateDirectory(Path.Combine(_dir, "CELLO")).FullName;
        // The three files hold two channels of one field in one well and one channel in another
        // well, giving three images with means 100, 200 and 300.
        WriteDib(Path.Combine(plate, "CELLO_B02f00d0.DIB"), 8, 100);
        WriteDib(Path.Combine(plate, "CELLO_B02f00d1.DIB"), 8, 200);
        WriteDib(Path.Combine(plate, "CELLO_C03f00d0.DIB"), 8, 300);
        string output = Path.Combine(_dir, "out");

        var result = Data("convert-cellomics", plate, "--output", output)[0];

        Assert.Equal((3, 3), (result.GetProperty("ImagesWritten").GetInt32(), result.GetProperty("ImagesFiveLoads").GetInt32()));
        var means = Directory.GetFiles(output, "*.tif*").Select(f => { using var m = Cv2.ImRead(f, ImreadModes.Unchanged); return m.Mean().Val0; });
        // The means are sorted, so the check does not depend on the order of the output files.
        Assert.Equal([100.0, 200.0, 300.0], means.Order());

        // Adding a 4 × 4 file to an 8 × 8 plate must make the convert-plate alias refuse the
        // plate, with the message naming the odd file and both sizes.
        WriteDib(Path.Combine(plate, "CELLO_C03f00d1.DIB"), 4, 400);
        Assert.Contains("('CELLO_C03f00d1.DIB' is 4 x 4 x 1 at 16 bits; the plate is 8 x 8 x 1 at 16 bits.)", Error("convert-plate", plate, "--output", Path.Combine(_dir, "out2")));
    }
}
