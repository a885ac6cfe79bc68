using CoreImageLoader;
using OpenCvSharp;

namespace FIVE.Tests.CoreImageLoader;

public class ForegroundMapTests
{
    [Fact]
    public void Sixteen_bit_threshold_is_the_top_of_the_display_level_and_the_upper_bound_is_inclusive()
    {
        // Display 100 is 16-bit 25855 and display 200 is 51455; width 40 covers a vector block and
        // its scalar tail.
        const int width = 40;
        var pixels = new ushort[width];
        pixels[0] = 25855; pixels[1] = 25856; pixels[2] = 51455; pixels[3] = 51456;
        pixels[38] = 25856; pixels[39] = 60000;
        using var mat = Mat.FromPixelData(1, width, MatType.CV_16UC1, pixels);
        var validity = Enumerable.Repeat((byte)1, width).ToArray();
        validity[2] = 0;

        byte[] map = CoreLogicMath.BuildForegroundMap16(mat, 0, 0f, 0f, false, 100f, 200, true, true, validity);

        var expected = new byte[width];
        expected[1] = 1; expected[38] = 1;
        Assert.Equal(expected, map);
    }

    [Fact]
    public void Eight_bit_map_reads_the_source_as_x_y_and_writes_rows()
    {
        // The source is indexed [x, y]; the map is row-major, so a transposed read would move the pixel.
        const int width = 5, height = 3;
        var source = new byte[width, height];
        source[3, 1] = 200;
        source[4, 2] = 90; // at the threshold: not foreground

        byte[] map = CoreLogicMath.BuildForegroundMap(source, width, height, 0, 0, 0, false, 90);

        Assert.Equal(1, map[1 * width + 3]);
        Assert.Equal(1, map.Sum(b => b));
    }

    [Fact]
    public void Combining_except_clears_only_where_the_source_is_set()
    {
        // 35 bytes: one vector block and a scalar tail.
        var dst = Enumerable.Repeat((byte)1, 35).ToArray();
        var src = new byte[35];
        src[5] = 1; src[34] = 1;

        CoreLogicMath.CombineBytesInPlace(dst, src, dst.Length, CoreLogicMath.ForegroundCombineOp.Except);

        Assert.Equal(0, dst[5]);
        Assert.Equal(0, dst[34]);
        Assert.Equal(33, dst.Sum(b => b));
    }

    [Fact]
    public void Closing_bridges_one_pixel_gaps_and_filling_closes_holes_but_not_open_bays()
    {
        // 7x7 ring with a one-pixel gap in its top edge, and a bay cut into the left edge of the
        // image that stays open to the border.
        const int w = 7, h = 7;
        var map = new byte[w * h];
        for (int i = 1; i <= 5; i++)
        {
            map[1 * w + i] = 1; map[5 * w + i] = 1; map[i * w + 1] = 1; map[i * w + 5] = 1;
        }
        map[1 * w + 3] = 0;

        CoreLogicMath.CloseEllipses(map, w, h, 1);
        Assert.Equal(1, map[1 * w + 3]);

        map[3 * w + 1] = 0; // opens the ring to the outside through column 0
        int filled = CoreLogicMath.FillEllipses(map, w, h);

        Assert.Equal(0, filled);
        map[3 * w + 1] = 1;
        filled = CoreLogicMath.FillEllipses(map, w, h);
        Assert.Equal(9, filled);
        Assert.Equal(1, map[3 * w + 3]);
        Assert.Equal(0, map[0]);
    }
}
