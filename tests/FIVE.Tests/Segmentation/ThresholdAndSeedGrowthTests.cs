/*
 * Two test classes on synthetic 16-bit images. AdaptiveOtsuThreshold is checked on a grid of
 * bright squares for its mask, its diagnostics, binning, a lower bound and an oversized window.
 * SpotSeedGrowth is checked on Gaussian spots for how far single-pixel seeds grow, a pixel cap,
 * the zero-step case, the gap between neighbouring spots and blocked pixels.
 */
using CoreImageLoader;
using DORNEVIA.Seg;

namespace FIVE.Tests.Segmentation;

public class AdaptiveOtsuThresholdTests
{
    // 400 x 400 dim field (1000) with a bright 30 x 30 square (30000) centred in each 100 x 100 block.
    private static ushort[] SquareGrid(out int width, out int height)
    {
        const int w = 400;
        width = w; height = 400;
        var pixels = new ushort[w * height];
        Array.Fill(pixels, (ushort)1000);
        // Each square spans offsets 35..64 of its block, so block (0, 0) has its square at x and y
        // 35..64.
        for (int by = 0; by < 4; by++)
            for (int bx = 0; bx < 4; bx++)
                for (int y = by * 100 + 35; y < by * 100 + 65; y++)
                    for (int x = bx * 100 + 35; x < bx * 100 + 65; x++) pixels[y * w + x] = 30000;
        return pixels;
    }

    [Fact]
    public void Bright_squares_are_foreground_and_the_dim_field_is_not()
    {
        var pixels = SquareGrid(out int w, out int h);
        var mask = AdaptiveOtsuThreshold.Apply(pixels, w, h, new AdaptiveOtsuOptions { WindowSize = 100 }, 1, out var diagnostics);

        Assert.Equal(w * h, mask.Length);
        // (50, 50) is inside block (0, 0)'s square, while (20, 20) and (290, 180) are on the dim
        // field.
        Assert.NotEqual(0, mask[50 * w + 50]);
        Assert.NotEqual(0, mask[250 * w + 350]);
        Assert.Equal(0, mask[20 * w + 20]);
        Assert.Equal(0, mask[180 * w + 290]);
        // The squares (16 x 900 pixels), widened a little by the smoothing, and nothing else.
        Assert.InRange(diagnostics.ForegroundPixels, 16 * 900, 16 * 40 * 40);
        Assert.Equal(mask.Count(b => b != 0), diagnostics.ForegroundPixels);
        // A 400 x 400 image with a window of 100 gives 4 x 4 blocks.
        Assert.Equal(4 * 4, diagnostics.BlockThresholds.Length);
        // The guide threshold is on a 0..1 scale (counts divided by 65535) and must lie between
        // the two levels.
        Assert.InRange(diagnostics.GuideThreshold, 1000 / 65535.0, 30000 / 65535.0);
    }

    [Fact]
    public void Binning_shrinks_the_mask_a_lower_bound_above_the_objects_clears_it_and_a_large_window_is_refused()
    {
        var pixels = SquareGrid(out int w, out int h);
        var binned = AdaptiveOtsuThreshold.Apply(pixels, w, h, new AdaptiveOtsuOptions { WindowSize = 100 }, 4, out _);
        // Binning by 4 gives a 100 x 100 mask, where pixel (50, 50) becomes (12, 12).
        Assert.Equal((w / 4) * (h / 4), binned.Length);
        Assert.NotEqual(0, binned[(50 / 4) * (w / 4) + 50 / 4]);
        Assert.Equal(0, binned[(20 / 4) * (w / 4) + 20 / 4]);

        var bounded = AdaptiveOtsuThreshold.Apply(pixels, w, h,
            new AdaptiveOtsuOptions { WindowSize = 100, LowerBound = 0.5 }, 1, out var diagnostics);
        // LowerBound 0.5 is about 32768 counts, above the squares' 30000, so the guide threshold
        // takes that value and no pixel passes.
        Assert.Equal(0.5, diagnostics.GuideThreshold);
        Assert.Equal(0, diagnostics.ForegroundPixels);
        Assert.All(bounded, b => Assert.Equal(0, b));

        // A window of 250 on this 400 x 400 image is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() =>
            AdaptiveOtsuThreshold.Apply(pixels, w, h, new AdaptiveOtsuOptions { WindowSize = 250 }, 1, out _));
    }
}

public class SpotSeedGrowthTests
{
    private const int W = 40, H = 40;

    // Dim field (100) with Gaussian spots (peak 2100, sigma 2) at the given centres.
    private static ushort[] Spots(params (int X, int Y)[] centres)
    {
        var pixels = new ushort[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                double v = 100;
                foreach (var (cx, cy) in centres)
                    v += 2000 * Math.Exp(-((x - cx) * (x - cx) + (y - cy) * (y - cy)) / 8.0);
                // Clamped to the ushort range in case overlapping spots add up past it.
                pixels[y * W + x] = (ushort)Math.Min(ushort.MaxValue, v);
            }
        return pixels;
    }

    private static CoreLogicMath.ComponentLabelResult Seeds(params int[] pixelIndices)
    {
        // ComponentStart is 0, 1, ..., n, so component c is index entry c on its own.
        var start = new int[pixelIndices.Length + 1];
        for (int i = 0; i <= pixelIndices.Length; i++) start[i] = i;
        // Apply hands the seed array back to the shared pool, so it must come from there.
        var rented = System.Buffers.ArrayPool<int>.Shared.Rent(pixelIndices.Length);
        pixelIndices.CopyTo(rented, 0);
        return new CoreLogicMath.ComponentLabelResult
        {
            PixelIndices = rented,
            PixelCount = pixelIndices.Length,
            ComponentCount = pixelIndices.Length,
            ComponentStart = start,
        };
    }

    /// <summary>
    /// Component c's pixels run from its start up to the next component's start.
    /// </summary>
    private static int[] Members(CoreLogicMath.ComponentLabelResult r, int c) =>
        r.PixelIndices[r.ComponentStart[c]..r.ComponentStart[c + 1]];

    [Fact]
    public void A_seed_grows_over_its_spot_within_the_step_limit_and_not_into_the_background()
    {
        var pixels = Spots((20, 20));
        var growth = new SpotSeedGrowth(maxSteps: 3, localRadius: 2, broadRadius: 6, minAboveCounts: 20, floorCounts: 0);
        // The seed is the spot's peak, (20, 20). Here the cap argument is 0; with 5 below, the
        // spot ends with exactly five pixels.
        var grown = growth.Apply(Seeds(20 * W + 20), W, H, 0, pixels, W, H);

        int[] spot = Members(grown, 0);
        Assert.Contains(20 * W + 20, spot);
        Assert.True(spot.Length > 1);
        foreach (int p in spot)
        {
            int dx = Math.Abs(p % W - 20), dy = Math.Abs(p / W - 20);
            // The limit is Chebyshev distance, so three steps allow at most a 7 x 7 square around
            // the seed.
            Assert.True(Math.Max(dx, dy) <= 3, $"pixel {p} is more than 3 steps from the seed");
            // Each member exceeds the background of 100 by more than minAboveCounts, 20.
            Assert.True(pixels[p] > 100 + 20, $"pixel {p} is background");
        }

        var capped = growth.Apply(Seeds(20 * W + 20), W, H, 5, pixels, W, H);
        Assert.Equal(5, Members(capped, 0).Length);

        var still = new SpotSeedGrowth(0, 2, 6, 20, 0);
        var seeds = Seeds(20 * W + 20);
        // With maxSteps 0, Apply returns the same result object it was given.
        Assert.Same(seeds, still.Apply(seeds, W, H, 0, pixels, W, H));
    }

    [Fact]
    public void Neighbouring_spots_never_touch_and_blocked_pixels_stay_free()
    {
        // The spots are 6 px apart on one row, so their tails overlap.
        var pixels = Spots((15, 20), (21, 20));
        var growth = new SpotSeedGrowth(maxSteps: 4, localRadius: 2, broadRadius: 6, minAboveCounts: 20, floorCounts: 0);
        var grown = growth.Apply(Seeds(20 * W + 15, 20 * W + 21), W, H, 0, pixels, W, H);

        var a = Members(grown, 0).ToHashSet();
        var b = Members(grown, 1);
        Assert.True(a.Count > 1 && b.Length > 1);
        // No pixel of b has an 8-neighbour in a, so the two grown spots are kept at least one
        // pixel apart.
        foreach (int p in b)
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    Assert.DoesNotContain(p + dy * W + dx, a);

        // These are the four direct neighbours of the seed at (15, 20).
        var blocked = new HashSet<int> { 20 * W + 14, 20 * W + 16, 19 * W + 15, 21 * W + 15 };
        var fenced = growth.Apply(Seeds(20 * W + 15), W, H, 0, pixels, W, H, blocked);
        Assert.DoesNotContain(Members(fenced, 0), blocked.Contains);
    }
}
