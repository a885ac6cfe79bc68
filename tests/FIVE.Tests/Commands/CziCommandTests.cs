/*
 * Writes a minimal CZI file byte by byte, converts its folder with convert-czi and checks that
 * each scene becomes one 4-pixel-wide TIFF holding that scene's value. It also checks that the
 * companion OME file carries the pixel size and one well position per scene. A text file with the
 * .czi extension must then be refused by name.
 */
using System.Text;
using OpenCvSharp;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class CziCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-czi-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The parts of a CZI the reader reads: file segment, metadata XML, uncompressed Gray16
    /// subblocks of 4 x 4 pixels (one a scene, all set to its value) and the subblock directory.</summary>
    private static void WriteCzi(string path, params ushort[] sceneValues)
    {
        // Scene s gets a shape named by letter 'B' + s and number s + 2, so scene 0 is B2 and
        // scene 1 is C3; the companion places them at Row 1 Column 1 and Row 2 Column 2.
        var scenes = string.Concat(sceneValues.Select((_, s) => $"""<Scene Index="{s}"><Shape Name="{(char)('B' + s)}{s + 2}"/></Scene>"""));
        // The X distance 5E-07 must come out as PhysicalSizeX 0.5 in the companion, a
        // metres-to-micrometres change.
        var xml = Encoding.UTF8.GetBytes($"""<ImageDocument><Metadata><Scaling><Items><Distance Id="X"><Value>5E-07</Value></Distance></Items></Scaling><Information><Image><Dimensions><S><Scenes>{scenes}</Scenes></S></Dimensions></Image></Information></Metadata></ImageDocument>""");
        using var w = new BinaryWriter(File.Create(path));
        // Every segment header is a 16-byte zero-padded ASCII id followed by two 8-byte fields, 32
        // bytes in all.
        void Segment(string id) { w.Write(Encoding.ASCII.GetBytes(id.PadRight(16, '\0'))); w.Write(0L); w.Write(0L); }
        // blocks is the offset of the first subblock: the file segment takes 32 + 80 = 112 bytes,
        // then the metadata segment takes a 32-byte header, a 256-byte head and the XML.
        long blocks = 112 + 32 + 256 + xml.Length;
        // The 8-byte value after the 52 bytes equals the directory's offset, past one subblock of
        // 32 + 256 + 32 bytes per scene; 112 is where the metadata segment starts.
        Segment("ZISRAWFILE"); w.Write(new byte[52]); w.Write(blocks + sceneValues.Length * (32 + 256 + 32L)); w.Write(112L); w.Write(new byte[12]);
        Segment("ZISRAWMETADATA"); w.Write(xml.Length); w.Write(new byte[252]); w.Write(xml);
        foreach (var value in sceneValues)
        {
            // A subblock body is two zero ints, a data size of 32, and 240 padding bytes, which
            // make its 256-byte head; 16 pixels of 2 bytes follow.
            Segment("ZISRAWSUBBLOCK"); w.Write(0); w.Write(0); w.Write(32L); w.Write(new byte[240]);
            for (int i = 0; i < 16; i++) w.Write(value);
        }
        Segment("ZISRAWDIRECTORY"); w.Write(sceneValues.Length); w.Write(new byte[124]);
        for (int s = 0; s < sceneValues.Length; s++)
        {
            // Entry s points at its subblock at blocks + s × 320 and lists three dimensions: X and
            // Y span 4 pixels from 0, and S spans 1 from index s.
            w.Write("DV"u8); w.Write(1); w.Write(blocks + s * (32 + 256 + 32L)); w.Write(0); w.Write(0); w.Write(new byte[6]); w.Write(3);
            foreach (var (name, start, size) in new[] { ("X", 0, 4), ("Y", 0, 4), ("S", s, 1) })
            { w.Write(Encoding.ASCII.GetBytes(name.PadRight(4, '\0'))); w.Write(start); w.Write(size); w.Write(0f); w.Write(size); }
        }
    }

    [Fact]
    public void Convert_czi_writes_each_scene_to_its_well_from_the_command_line()
    {
        string plate = Directory.CreateDirectory(Path.Combine(_dir, "CZIPLATE")).FullName;
        WriteCzi(Path.Combine(plate, "a.czi"), 100, 200);
        string output = Path.Combine(_dir, "out");

        var result = Data("convert-czi", plate, "--output", output)[0];

        Assert.Equal(2, result.GetProperty("ImagesWritten").GetInt32());
        var means = Directory.GetFiles(output, "*.tif*").Order().Select(f => { using var m = Cv2.ImRead(f, ImreadModes.Unchanged); return (m.Width, m.Mean().Val0); });
        Assert.Equal([(4, 100.0), (4, 200.0)], means);
        var companion = File.ReadAllText(Directory.GetFiles(output, "*.companion.ome").Single());
        Assert.Contains("PhysicalSizeX=\"0.5\"", companion);
        Assert.Contains("Row=\"1\" Column=\"1\"", companion);
        Assert.Contains("Row=\"2\" Column=\"2\"", companion);

        // A 200-character text file must make the command fail with a message naming b.czi.
        File.WriteAllText(Path.Combine(plate, "b.czi"), new string('x', 200));
        Assert.Contains("'b.czi' is not a CZI file.", Error("convert-czi", plate, "--output", Path.Combine(_dir, "out2")));
    }
}
