/*
 * Tests several segmentation pieces on small synthetic data. It covers combine names and byte-mask
 * subtraction, valley-based splitting of dense spots by DenseSpotProcessor.LabelComponents, and
 * spot-region export after a spill at a checkpoint. It also checks where the zero lag of an ACF
 * surface lands in the radial profile.
 */
using CoreImageLoader;
using DORNEVIA.Seg;

namespace FIVE.Tests.Segmentation;

public class SegmentationPiecesTests
{
    [Theory]
    [InlineData("EXCEPT")]
    [InlineData("MINUS")]
    public void Except_combine_subtracts_the_later_channel(string name)
    {
        var channel = new ChannelThreshold { Combine = name };
        // Both names, EXCEPT and MINUS, map to the same Except operation.
        Assert.Equal(CoreLogicMath.ForegroundCombineOp.Except, channel.CombineOp);

        byte[] first = [1, 1, 0, 0];
        byte[] later = [0, 1, 1, 0];
        // The result is written back into first, which keeps a pixel only where later is zero:
        // [1,1,0,0] minus [0,1,1,0] gives [1,0,0,0].
        CoreLogicMath.CombineBytesInPlace(first, later, first.Length, channel.CombineOp, false, false);
        Assert.Equal(new byte[] { 1, 0, 0, 0 }, first);
    }

    // One foreground blob of two overlapping discs; intensity either has two peaks with a deep
    // valley between them or is one smooth peak.
    private static (byte[] Fg, int[] Idx, ushort[] Intensity) Blob(int w, int h, bool twoPeaks)
    {
        var fg = new byte[w * h];
        var idx = new List<int>();
        var intensity = new ushort[w * h];
        // The disc centres are 12 px apart with radius 7 (49 is 7 squared), so the discs overlap
        // into one connected blob.
        int cy = h / 2, left = w / 2 - 6, right = w / 2 + 6;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int dl = (x - left) * (x - left) + (y - cy) * (y - cy);
                int dr = (x - right) * (x - right) + (y - cy) * (y - cy);
                if (dl > 49 && dr > 49) continue;
                int i = y * w + x;
                fg[i] = 1;
                idx.Add(i);
                // In the two-peak case each pixel takes the larger of two Gaussians. At the
                // midpoint dl is 36, exp(-4.5) times 4000 is about 44, and the valley is about 344
                // against peaks near 4300.
                double v = twoPeaks
                    ? 4000 * Math.Max(Math.Exp(-dl / 8.0), Math.Exp(-dr / 8.0))
                    : 4000 * Math.Exp(-((x - w / 2) * (x - w / 2) + (y - cy) * (y - cy)) / 200.0);
                // The 0.001 * i term adds less than one count, since i stays below 960.
                intensity[i] = (ushort)(300 + v + 0.001 * i);
            }
        return (fg, idx.ToArray(), intensity);
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void Dense_spots_split_at_a_valley_between_seeds(bool twoPeaks, int expected)
    {
        const int w = 40, h = 24;
        var (fg, idx, intensity) = Blob(w, h, twoPeaks);

        var result = DenseSpotProcessor.LabelComponents(fg, idx, idx.Length, w, h, 5, 1000, intensity, w, h);

        Assert.Equal(expected, result.ComponentCount);
        // No pixel is lost or duplicated by the split.
        Assert.Equal(idx.Length, result.PixelCount);
        // Comparing the sorted lists checks that the split output holds exactly the input pixels.
        Assert.Equal(idx.Order(), result.PixelIndices.Take(result.PixelCount).Order());
    }

    [Fact]
    public void Oversized_spot_is_cut_to_its_prominent_peak_not_lost()
    {
        const int w = 40, h = 24;
        var (fg, idx, intensity) = Blob(w, h, false);

        // One smooth peak, larger than the maximum area: the prominence split keeps its top.
        var result = DenseSpotProcessor.LabelComponents(fg, idx, idx.Length, w, h, 5, 100, intensity, w, h, 400);

        Assert.Equal(1, result.ComponentCount);
        // The kept piece lies within the 5..100 range passed to the call.
        Assert.InRange(result.PixelCount, 5, 100);
    }

    [Fact]
    public void Spot_regions_keep_every_field_of_a_well_split_by_a_checkpoint()
    {
        // CliPlate provides a temporary plate folder with an xdce file and is disposed when the
        // test ends.
        using var plate = new FIVE.Tests.Cli.CliPlate();
        var xdce = new FIVE.VelveRia.INCELL_Folder(plate.Xdce).XDCE;
        xdce.CheckLoad();
        var results = new SegResults(4) { TextFolder = plate.Dir };
        // Each spot is a one-pixel shape on the DAPI channel of the image for the given well and
        // field.
        void Add(string well, int fov) => results.BagSpots.Enqueue(new SegSpotResult(
            xdce.Images.Single(i => i.WellLabel == well && i.FOV == fov), 0, 0, "", "DAPI", new SegObject(),
            new SegSpotDetection { ShapePixels = [0], ShapeGridWidth = 1, ShapeGridHeight = 1 }, 1));

        // B - 3 field 1 and C - 4 reach the spool at a checkpoint; B - 3 field 2 comes after it.
        Add("B - 3", 0);
        Add("C - 4", 0);
        // From here B - 3 is split across the checkpoint: field 0 was queued before it and field 1
        // is queued after it.
        results.SpillCompletedRowsAtSafeBoundary();
        Add("B - 3", 1);
        string regions = Path.Combine(plate.Dir, "regions");
        results.ExportSpotRegions(regions);

        // Exactly one region file starts with B. Its Fields object must hold both fields of B - 3,
        // not just the ones queued after the spill.
        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(regions, "B*").Single()));
        Assert.Equal(2, json.RootElement.GetProperty("Fields").EnumerateObject().Count());
    }

    [Fact]
    public void Acf_zero_lag_lands_in_the_first_radial_bin_for_an_odd_pad()
    {
        // A 41-pixel crop pads to 45; the surface holds only its zero lag, at raw index 0.
        var extractor = new ACFProfileExtractor(41, 32);
        var surface = new float[extractor.PadSize * extractor.PadSize];
        // Only index 0 is non-zero, so profile bin 0 must carry the whole value 1.
        surface[0] = 1;

        Assert.Equal(45, extractor.PadSize);
        Assert.Equal(1f, extractor.ComputeMaskProfileFromSurface(surface)[0]);
    }
}
