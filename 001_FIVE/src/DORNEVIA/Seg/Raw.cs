/*
 * Builds binary foreground masks of bright spots from a 16-bit raw image. ResolvePreset turns the
 * effective pixel size (pixel width times bin) into radii, a noise multiplier and peak-split
 * settings. Build downsamples the image by the bin and estimates noise from neighbour differences
 * or from a box-blur residual. It then sets one threshold as multiplier times noise and makes one
 * mask per background radius, with radii saved in the threshold text overriding the preset. The
 * returned maps carry the masks with the noise, the threshold and an optional outline refiner and
 * peak splitter, all built on the same sampled pixels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using OpenCvSharp;
using static CoreImageLoader.CoreLogicMath;

namespace DORNEVIA.Seg;

public sealed record RawSpotPreset(
    bool HighResolution,
    bool UseFieldTexture,
    double AutoMultiplier,
    double ThresholdScale,
    int FineRadius,
    int BroadRadius,
    bool PeakSplit,
    double PeakSigma,
    int TextureBoxRadius,
    bool PixelSizeAssumed)
{
    /// <summary>
    /// The base multiplier for the resolution or organelle times the user scale, e.g. 10 × 1.3 =
    /// 13.
    /// </summary>
    public double Multiplier => AutoMultiplier * ThresholdScale;
}

public sealed class RawSpotMaps
{
    /// <summary>
    /// Defaults to an empty list, so an instance built without Passes reports no foreground.
    /// </summary>
    private IReadOnlyList<byte[]> _passes = Array.Empty<byte[]>();
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>One foreground mask per background radius, all sharing the same threshold. Radius 0 is a plain threshold of the raw pixels.</summary>
    public IReadOnlyList<byte[]> Passes { get => _passes; init => _passes = value; }
    public bool HasForeground
    {
        get
        {
            // The image area is handed to ContainsNonZero as the length to check in each pass.
            int n = Width * Height;
            foreach (var pass in Passes)
                if (pass != null && ContainsNonZero(pass, n)) return true;
            return false;
        }
    }
    public double Noise { get; init; }
    public double ThresholdCounts { get; init; }
    public RawSpotPreset? Preset { get; init; }
    public int FineRadius { get; init; }
    public int BroadRadius { get; init; }
    public SpotPeakSplitter? Splitter { get; init; }
    public SpotOutlineRefiner? Outline { get; init; }
}

public static class RawSpotDetection
{
    public const double HighResolutionPixelUm = 0.25, AssumedPixelUm = 0.35;
    public const double HighResolutionMultiplier = 45, PunctaMultiplier = 10, MitochondriaMultiplier = 3;
    public const double MinimumThresholdScale = 0.1, MaximumThresholdScale = 10;
    public const int DefaultMaxArea = 3200;
    /// <summary>Puncta texture estimator: a box larger than a dense spot.</summary>
    public const double TextureBoxUm = 2.8;
    public const double PeakRadiusUm = 0.5, PeakNoiseMultiplier = 5;
    /// <summary>Threshold scale steps around the automatic level.</summary>
    public static readonly double[] ThresholdScaleSteps = { 0.25, 0.35, 0.5, 0.7, 1, 1.3, 2.0, 2.8, 4.0 };
    public static readonly double[] WizardThresholdScales = { 0.7, 1.0, 1.3 };

    /// <summary>
    /// Null, NaN, infinite, zero or negative scales fall back to 1; other values are clamped to
    /// [0.1, 10], so 25 becomes 10.
    /// </summary>
    public static double ResolveThresholdScale(double? scale) =>
        scale is { } value && double.IsFinite(value) && value > 0
            ? Math.Clamp(value, MinimumThresholdScale, MaximumThresholdScale)
            : 1;
    /// <summary>
    /// Prints one to three decimals, e.g. 1 gives "1.0" and 0.333 gives "0.333".
    /// </summary>
    public static string FormatThresholdScale(double scale) =>
        ResolveThresholdScale(scale).ToString("0.0##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Distances are measured in log space so that ratios count equally. For 1.6, ln(1.6/1.3) ≈
    /// 0.208 beats ln(2/1.6) ≈ 0.223, giving index 5. The strict comparison keeps the earlier step
    /// on a tie.
    /// </summary>
    public static int NearestThresholdScaleStep(double scale)
    {
        double log = Math.Log(ResolveThresholdScale(scale)); int best = 0; double bestDistance = double.MaxValue;
        for (int i = 0; i < ThresholdScaleSteps.Length; i++)
        {
            double distance = Math.Abs(Math.Log(ThresholdScaleSteps[i]) - log);
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        return best;
    }
    /// <summary>
    /// Null or any name not starting with "mito" (after leading spaces, any case) counts as puncta.
    /// </summary>
    public static SpotOrganelle GuessOrganelle(string? name) =>
        (name ?? "").TrimStart().StartsWith("mito", StringComparison.OrdinalIgnoreCase) ? SpotOrganelle.Mitochondria : SpotOrganelle.Puncta;

    public static string DefaultBackgroundText(double pixelWidthUm, int spotBin, SpotOrganelle organelle = SpotOrganelle.Puncta)
    {
        if (organelle == SpotOrganelle.Mitochondria) return "4+16";
        // Puncta get "2+8" at high resolution and "4+16" otherwise.
        var preset = ResolvePreset(pixelWidthUm, spotBin, SpotOrganelle.Puncta, null);
        return preset.FineRadius.ToString(CultureInfo.InvariantCulture) + "+" + preset.BroadRadius.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Parses the threshold row text, explicit integers or AUTO background fallback.</summary>
    public static bool TryGetBackgroundRadii(string? thresholdRaw, out int fineRadius, out int broadRadius)
    {
        fineRadius = broadRadius = 0;
        string side = thresholdRaw?.Trim() ?? "";
        // Text before the slash is ignored; without a slash there are no saved radii and the
        // preset stands.
        int slash = side.IndexOf('/');
        if (slash < 0) return false;
        string shape = side[(slash + 1)..].Trim();
        // AUTO maps to 4 and 10, not to the preset's radii.
        if (shape.Equals("AUTO", StringComparison.OrdinalIgnoreCase)) { fineRadius = 4; broadRadius = 10; return true; }
        int plus = shape.IndexOf('+');
        // A single number with no '+' is used for both radii, so "6" gives a single pass of radius
        // 6.
        string a = plus < 0 ? shape : shape[..plus], b = plus < 0 ? shape : shape[(plus + 1)..];
        if (!int.TryParse(a.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int first)
            || !int.TryParse(b.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int second)
            || first < 0 || second < 0) return false;
        // Order does not matter: the larger value becomes the broad radius. A zero on either side
        // makes both radii the larger one, so "0+12" gives 12 and 12, while "0" gives a radius-0
        // plain threshold.
        broadRadius = Math.Max(first, second);
        fineRadius = first == 0 || second == 0 ? broadRadius : Math.Min(first, second);
        return true;
    }

    public static RawSpotPreset ResolvePreset(double pixelWidthUm, int spotBin, SpotOrganelle organelle, double? thresholdScale)
    {
        // The negated comparison also catches NaN, so unknown widths use 0.35 µm.
        bool assumed = !(pixelWidthUm > 0) || !double.IsFinite(pixelWidthUm);
        // A bin below 1 is treated as 1; e.g. 0.1 µm at bin 2 gives 0.2 µm, which is under 0.25
        // and so high resolution.
        double effectiveUm = (assumed ? AssumedPixelUm : pixelWidthUm) * Math.Max(1, spotBin);
        double scale = ResolveThresholdScale(thresholdScale);
        if (effectiveUm < HighResolutionPixelUm)
            return new RawSpotPreset(true, false, HighResolutionMultiplier, scale, 2, 8, false, 0, 0, assumed);
        // At 0.35 µm the peak sigma is max(0.8, 0.5/0.35/√2 ≈ 1.01) and the texture box radius is
        // round(2.8/0.35) = 8, never below 2.
        return new RawSpotPreset(false, true,
            organelle == SpotOrganelle.Mitochondria ? MitochondriaMultiplier : PunctaMultiplier, scale,
            4, 16, true, Math.Max(0.8, 0.5 / effectiveUm / Math.Sqrt(2)),
            Math.Max(2, (int)Math.Round(TextureBoxUm / effectiveUm)), assumed);
    }

    /// <summary>Builds the spot foreground masks. Puncta use a local-texture noise estimate; very fine pixels use the per-pixel noise estimate.</summary>
    public static RawSpotMaps Build(ushort[] raw, int width, int height, int spotBin, double pixelWidthUm, ChannelThreshold row, bool reshape = false)
    {
        if (raw is null) throw new ArgumentNullException(nameof(raw));
        if (row is null) throw new ArgumentNullException(nameof(row));
        // The checked product throws on overflow instead of wrapping to a small size that would
        // pass the length test.
        if (width <= 0 || height <= 0 || raw.Length < checked(width * height)) throw new ArgumentException("The raw buffer is smaller than width x height.", nameof(raw));
        var preset = ResolvePreset(pixelWidthUm, spotBin, row.Organelle, row.RawThresholdScale);
        int fineRadius = preset.FineRadius, broadRadius = preset.BroadRadius;
        // Radii saved in the row's threshold text win over the preset radii.
        if (TryGetBackgroundRadii(row.ThresholdRaw, out int savedFine, out int savedBroad)) { fineRadius = savedFine; broadRadius = savedBroad; }
        using var source = new Mat(height, width, MatType.CV_16UC1);
        CopyToMat(raw, source);
        // All later maps and estimates are in binned coordinates, so the returned Width and Height
        // are the sampled sizes.
        using var sampled = ResizeGray16ByFactor(source, Math.Max(1, spotBin));
        int w = sampled.Width, h = sampled.Height;
        var pixels = CopyFromMat(sampled);
        double noise = preset.UseFieldTexture ? EstimateFieldTexture(pixels, w, h, preset.TextureBoxRadius)
                                              : EstimatePixelNoise(pixels, w, h);
        // Noise is floored at 1 so a flat image still gets a positive threshold; multiplier 13
        // with noise 40 gives 520 counts.
        double threshold = preset.Multiplier * Math.Max(1, noise);
        float sd = (float)(threshold / 256.0);
        // Equal radii produce a single pass.
        int[] radii = fineRadius == broadRadius ? new[] { fineRadius } : new[] { fineRadius, broadRadius };
        var passes = new byte[radii.Length][];
        for (int k = 0; k < radii.Length; k++)
        {
            // Radius 0 skips background modelling and compares the sampled pixels directly with
            // the threshold.
            if (radii[k] == 0)
            {
                var mask = new byte[pixels.Length];
                for (int i = 0; i < mask.Length; i++) mask[i] = pixels[i] > threshold ? (byte)1 : (byte)0;
                passes[k] = mask;
            }
            else passes[k] = BuildForegroundMap16(sampled, radii[k], sd, 0f, true, 0f, 0, true, true, null);
        }
        // Recomputes the effective pixel size as ResolvePreset does, using 0.35 µm when the width
        // was unknown.
        double noiseUm = (preset.PixelSizeAssumed ? AssumedPixelUm : pixelWidthUm) * Math.Max(1, spotBin);
        bool dense = row.DenseSpots;
        // The outline refiner gets the unscaled automatic level (threshold divided by scale). A
        // splitter exists only for dense-spot rows on a non-high-resolution preset.
        return new RawSpotMaps { Passes = passes, Width = w, Height = h, Noise = noise, ThresholdCounts = threshold, Preset = preset,
            FineRadius = fineRadius, BroadRadius = broadRadius,
            Outline = reshape ? SpotOutlineRefiner.Create(pixels, w, h, noiseUm, true, threshold / preset.ThresholdScale) : null,
            Splitter = preset.PeakSplit && dense
                ? SpotPeakSplitter.Create(pixels, w, h, preset.PeakSigma, PeakNoiseMultiplier) : null };
    }

    /// <summary>Per-pixel acquisition noise, estimated from neighbouring pixel differences below the median.</summary>
    public static double EstimatePixelNoise(ushort[] pixels, int width, int height)
    {
        int n = checked(width * height);
        // One bin per possible ushort value, so indexing by pixel never goes out of range.
        var histogram = new long[65536];
        for (int i = 0; i < n; i++) histogram[pixels[i]]++;
        double median = HistogramMedian(histogram, n);
        var neighbour = new long[65536];
        long count = 0;
        for (int y = 0; y < height; y++)
        {
            int o = y * width;
            // Pairs are horizontal neighbours within one row, and only pairs where both pixels are
            // below the median count as background.
            for (int x = 0; x + 1 < width; x++)
            {
                int a = pixels[o + x], b = pixels[o + x + 1];
                if (a < median && b < median) { neighbour[Math.Abs(a - b)]++; count++; }
            }
        }
        // 1.4826 times the median |a−b| estimates the standard deviation of a difference, which is
        // √2 times the per-pixel noise. With no qualifying pairs the result is 1.
        return count == 0 ? 1 : Math.Max(1, 1.4826 * HistogramMedian(neighbour, count) / Math.Sqrt(2));
    }

    /// <summary>Puncta noise: MAD of the high-pass residual p - blur(p) with a box blur.</summary>
    public static unsafe double EstimateFieldTexture(ushort[] pixels, int width, int height, int boxRadius)
    {
        int n = checked(width * height);
        using var source = new Mat(height, width, MatType.CV_32FC1);
        float* s = (float*)source.DataPointer;
        // A newly allocated Mat is continuous, so it can be filled as one flat run of n floats.
        for (int i = 0; i < n; i++) s[i] = pixels[i];
        using var blurred = new Mat();
        int side = 2 * Math.Max(1, boxRadius) + 1;
        // Replicated borders keep edge pixels from being pulled toward zero by the blur.
        Cv2.Blur(source, blurred, new Size(side, side), new Point(-1, -1), BorderTypes.Replicate);
        var residual = new float[n];
        float* f = (float*)source.DataPointer; float* b = (float*)blurred.DataPointer;
        for (int i = 0; i < n; i++) residual[i] = f[i] - b[i];
        // The residual buffer is consumed in place by the MAD; 1.4826 scales the MAD to a Gaussian
        // standard deviation.
        return Math.Max(1, 1.4826 * MedianAbsoluteDeviation(residual));
    }

    /// <summary>Median absolute deviation; the array is modified in place.</summary>
    internal static double MedianAbsoluteDeviation(float[] values)
    {
        if (values.Length == 0) return 0;
        double median = Median(values);
        // Overwrites the input with absolute deviations, so callers must not reuse the values.
        for (int i = 0; i < values.Length; i++) values[i] = (float)Math.Abs(values[i] - median);
        return Median(values);
    }

    internal static double Median(float[] values)
    {
        int n = values.Length;
        if (n == 0) return 0;
        // After Select, every element before index k is no larger than values[k]. For even n the
        // lower middle is therefore the maximum of that prefix; e.g. {5,1,4,2} gives k = 2, 4 and
        // 2, and a median of 3.
        int k = n / 2;
        float highest = Select(values, k);
        if ((n & 1) == 1) return highest;
        float lower = float.NegativeInfinity;
        for (int i = 0; i < k; i++) if (values[i] > lower) lower = values[i];
        return ((double)lower + highest) / 2.0;
    }

    private static float Select(float[] values, int k)
    {
        int left = 0, right = values.Length - 1;
        while (left < right)
        {
            int middle = left + ((right - left) >> 1);
            float a = values[left], b = values[middle], c = values[right];
            // Median-of-three pivot among the left, middle and right values.
            float pivot = a < b ? (b < c ? b : a < c ? c : a) : (a < c ? a : b < c ? c : b);
            int i = left, j = right;
            while (true)
            {
                while (values[i] < pivot) i++;
                while (values[j] > pivot) j--;
                if (i <= j) { (values[i], values[j]) = (values[j], values[i]); i++; j--; }
                if (i > j) break;
            }
            // After partitioning, [left..j] is at most the pivot and [i..right] is at least it.
            // The search narrows to the side holding k, and a k strictly between j and i lies
            // among pivot-equal values.
            if (k <= j) right = j;
            else if (k >= i) left = i;
            else return values[k];
        }
        return values[k];
    }

    private static double HistogramMedian(long[] histogram, long count)
    {
        // Ranks of the two middle values, equal when count is odd; count 4 gives ranks 1 and 2,
        // averaged on return.
        long first = (count - 1) / 2, second = count / 2, seen = 0; int lower = -1;
        for (int v = 0; v < histogram.Length; v++)
        {
            seen += histogram[v];
            if (lower < 0 && seen > first) lower = v;
            if (seen > second) return (lower + v) / 2.0;
        }
        // Reached only when the histogram holds fewer than count entries.
        return lower < 0 ? 0 : lower;
    }

    private static unsafe void CopyToMat(ushort[] pixels, Mat destination)
    {
        // Copies exactly width×height samples, so longer raw buffers have their tail ignored;
        // Build checks the length beforehand.
        nuint bytes = (nuint)destination.Width * (nuint)destination.Height * 2;
        fixed (ushort* source = pixels) Buffer.MemoryCopy(source, (void*)destination.DataPointer, bytes, bytes);
    }

    private static unsafe ushort[] CopyFromMat(Mat source)
    {
        int n = checked(source.Width * source.Height);
        var output = new ushort[n];
        // A non-continuous Mat is cloned so that one block copy is valid; the using disposes only
        // that clone.
        using var continuous = source.IsContinuous() ? null : source.Clone();
        var input = continuous ?? source;
        ulong bytes = (ulong)n * 2;
        fixed (ushort* destination = output) Buffer.MemoryCopy((void*)input.DataPointer, destination, bytes, bytes);
        return output;
    }

}
