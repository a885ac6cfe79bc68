/*
 * Writes two tiny TIFFs, each carrying image metadata XML in a private tag, and converts their
 * folder in place. It checks that the .xdce written beside the images loads with both of them. A
 * second run must refuse, because the folder now has plate metadata.
 */
using FIVE.VelveRia;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class IncucyteCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-incucyte-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>An 8x8 16-bit uncompressed TIFF carrying Incucyte ImageInfo XML in tag 60020.</summary>
    private static void WriteIncucyteTiff(string path, string well, int x)
    {
        // The XML ends in a NUL byte, as the TIFF ASCII type 2 requires; x sets GantryPosition and
        // WellorSectorCenter, so the two images sit at different positions.
        byte[] xml = System.Text.Encoding.ASCII.GetBytes($"<ImageInfo><IncuCyteMetadataVersion>1</IncuCyteMetadataVersion><WellorSector>{well}</WellorSector>" +
            $"<UnityBasedImageIndex>1</UnityBasedImageIndex><ImagesPerWellorSector>1</ImagesPerWellorSector><ImageType>Phase</ImageType>" +
            $"<FullResPixelSpacing>1.25</FullResPixelSpacing><GantryPosition>({x},2)</GantryPosition><WellorSectorCenter>({x},2)</WellorSectorCenter>" +
            "<TimeStamp>01/02/2026 03:04:00</TimeStamp></ImageInfo>\0");
        // The tags are in ascending order as TIFF requires: 8 × 8 pixels, 16 bits, no compression,
        // one sample, 8 rows per strip and a 128-byte strip; the offsets for tags 273 and 60020
        // are filled in when written.
        var tags = new (ushort Tag, ushort Type, uint Count, uint Value)[]
        {
            (256, 3, 1, 8), (257, 3, 1, 8), (258, 3, 1, 16), (259, 3, 1, 1), (262, 3, 1, 1),
            (273, 4, 1, 0), (277, 3, 1, 1), (278, 3, 1, 8), (279, 4, 1, 128), (60020, 2, (uint)xml.Length, 0),
        };
        // The layout is an 8-byte header, then a directory of 2 + 10 × 12 + 4 = 126 bytes, so the
        // pixels start at 134 and the XML at 134 + 128 = 262.
        uint ifdSize = (uint)(2 + tags.Length * 12 + 4), pixels = 8 + ifdSize, text = pixels + 128;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u); w.Write((ushort)tags.Length);
        foreach (var (tag, type, count, value) in tags)
        {
            w.Write(tag); w.Write(type); w.Write(count);
            // The offset tags 273 and 60020 get the positions computed above; each other tag
            // writes its value into the 4-byte field.
            w.Write(tag == 273 ? pixels : tag == 60020 ? text : type == 3 ? value : value);
        }
        w.Write(0u);
        // The 64 pixels run from 100 to 163 and take 128 bytes, matching the strip byte count.
        for (int i = 0; i < 64; i++) w.Write((ushort)(100 + i));
        w.Write(xml);
    }

    [Fact]
    public void Convert_incucyte_writes_an_xdce_beside_the_images_that_five_loads()
    {
        string plate = Directory.CreateDirectory(Path.Combine(_dir, "VESSEL")).FullName;
        WriteIncucyteTiff(Path.Combine(plate, "VID1_B2_1_2026y01m02d_03h04m.tif"), "B2", 1);
        WriteIncucyteTiff(Path.Combine(plate, "VID1_C3_1_2026y01m02d_03h04m.tif"), "C3", 10);

        var result = Data("convert-incucyte", plate)[0];

        Assert.Equal(2, result.GetProperty("ImagesFiveLoads").GetInt32());
        Assert.True(INCELL_Helper.TryLoadXDCE(plate, out var xdce, out _) && xdce!.Images.Count == 2);

        // The folder now holds the .xdce from the first run, so converting it again must be
        // refused.
        Assert.StartsWith($"'{plate}' already has plate metadata", Error("convert-incucyte", plate));
    }
}
