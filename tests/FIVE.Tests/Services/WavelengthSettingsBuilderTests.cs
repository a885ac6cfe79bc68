/*
 * Checks WavelengthSettingsBuilder.ResolveField against empty files whose names carry timepoint,
 * well, site and channel tokens. It expects one file per channel for the requested well and site.
 */
using FiveAvalonia.Services;

namespace FIVE.Tests.Services;

public class WavelengthSettingsBuilderTests
{
    [Fact]
    public void ResolveField_KeepsEachChannelsEarliestTimepointFile()
    {
        var dir = Directory.CreateTempSubdirectory("five-wv-");
        try
        {
            foreach (var name in new[] { "t2_P_A01_s1_w1_x.tif", "t1_P_A01_s1_w1_x.tif", "t3_P_A01_s1_w2_x.tif", "t10_P_A01_s1_w2_x.tif", "t1_P_B02_s2_w1_x.tif" })
                File.WriteAllBytes(Path.Combine(dir.FullName, name), []);

            var field = WavelengthSettingsBuilder.ResolveField(dir.FullName, "A01", 1);

            // Timepoints compare as numbers (t3 before t10), whatever order the files are listed in.
            Assert.Equal("t1_P_A01_s1_w1_x.tif", Path.GetFileName(field[1]));
            Assert.Equal("t3_P_A01_s1_w2_x.tif", Path.GetFileName(field[2]));
            // Site 2 exists only for well B02, so asking for A01 site 2 must throw rather than
            // return an empty field.
            Assert.Throws<InvalidOperationException>(() => WavelengthSettingsBuilder.ResolveField(dir.FullName, "A01", 2));
        }
        finally { dir.Delete(true); }
    }
}
