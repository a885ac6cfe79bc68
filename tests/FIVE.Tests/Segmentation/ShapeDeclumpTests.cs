/*
 * Checks ShapeDeclump on binary masks made of discs. Two touching discs are split into two labels
 * at their neck, both at a small radius and at a large one. Discs below the minimum diameter are
 * removed. The marker-seeded variant gives one region per marker and throws on a marker array of
 * the wrong size.
 */
using DORNEVIA.Seg;

namespace FIVE.Tests.Segmentation;

public class ShapeDeclumpTests
{
    /// <summary>
    /// Returns a row-major 0/1 mask that is 1 inside or on the edge of any disc.
    /// </summary>
    private static byte[] Discs(int w, int h, params (int X, int Y, int R)[] discs)
    {
        var fg = new byte[w * h];
        foreach (var (cx, cy, r) in discs)
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) fg[y * w + x] = 1;
        return fg;
    }

    [Theory]
    [InlineData(12, 10)]   // maxima found at full resolution
    [InlineData(25, 30)]   // suppression over 10 px: maxima found on a resized copy
    public void Two_touching_discs_are_split_at_the_neck(int radius, int minimumDiameter)
    {
        int w = 8 * radius, h = 4 * radius, cy = 2 * radius;
        // The centres are 2r - r/4 apart, less than 2r, so the discs overlap through a narrow
        // neck; for r = 12 they are 21 px apart.
        int left = 2 * radius, right = left + 2 * radius - radius / 4;
        var fg = Discs(w, h, (left, cy, radius), (right, cy, radius));

        int[] labels = ShapeDeclump.Apply(fg, w, h, minimumDiameter, 8 * radius, out int count);

        Assert.Equal(2, count);
        int a = labels[cy * w + left], b = labels[cy * w + right];
        Assert.NotEqual(0, a);
        Assert.NotEqual(0, b);
        Assert.NotEqual(a, b);
        // Pixel (2, 2) lies outside both discs.
        Assert.Equal(0, labels[2 * w + 2]);
        // Every foreground pixel is labelled, background never is.
        for (int i = 0; i < w * h; i++) Assert.Equal(fg[i] != 0, labels[i] != 0);
    }

    [Fact]
    public void Objects_below_the_minimum_diameter_are_dropped()
    {
        // Radius 4 gives diameter 9, below the minimum of 12; radius 12 gives diameter 25.
        var fg = Discs(60, 40, (20, 20, 4), (45, 20, 12));
        int[] labels = ShapeDeclump.Apply(fg, 60, 40, 12, 40, out int count);
        Assert.Equal(1, count);
        Assert.Equal(0, labels[20 * 60 + 20]);
        Assert.NotEqual(0, labels[20 * 60 + 45]);
    }

    [Fact]
    public void Seeded_watershed_gives_each_marker_its_own_region()
    {
        int w = 100, h = 50;
        // The centres are 26 px apart with radius 15, so the two discs form one blob.
        var fg = Discs(w, h, (30, 25, 15), (56, 25, 15));
        var centers = new byte[w * h];
        centers[25 * w + 30] = 1;
        centers[25 * w + 56] = 1;

        int[] two = ShapeDeclump.ApplyWithMarkers(fg, centers, w, h);
        Assert.NotEqual(0, two[25 * w + 20]);
        Assert.NotEqual(0, two[25 * w + 66]);
        Assert.NotEqual(two[25 * w + 20], two[25 * w + 66]);
        Assert.Equal(0, two[2 * w + 2]);

        centers[25 * w + 56] = 0;
        // With only one marker left, the second disc joins the first disc's region.
        int[] one = ShapeDeclump.ApplyWithMarkers(fg, centers, w, h);
        Assert.NotEqual(0, one[25 * w + 66]);
        Assert.Equal(one[25 * w + 20], one[25 * w + 66]);

        // A 10-element marker array does not match w * h.
        Assert.Throws<ArgumentException>(() => ShapeDeclump.ApplyWithMarkers(fg, new byte[10], w, h));
    }
}
