namespace FIVE.VelveRia.TimeRegions;

/// <summary>Intensity statistics over a set of pixel offsets.</summary>
/// <param name="SaturatedPixels">Pixels at or above the saturation threshold.</param>
public readonly record struct TimeRegionIntensity(
    int PixelCount,
    int Min,
    int Q1,
    int Median,
    double Mean,
    int Q3,
    int Max,
    double StandardDeviation,
    double CoefficientOfVariation,
    double Total,
    int SaturatedPixels);

/// <summary>
/// Intensity statistics for a 16-bit field, of the whole field or of a region within it.
/// 
/// Counting sort, over the full 16-bit range, so the result is exact rather than a
/// sampled approximation. Saturation is counted against a caller-supplied level, since a
/// sensor may saturate below 65535.
///
/// The histogram is shared scratch state, cleared as it is read, so an instance must not
/// be used concurrently.
/// </summary>
public sealed class TimeRegionStatistics
{
    /// <summary>
    /// One bin per possible 16-bit value, so every pixel value indexes it directly without a bounds
    /// check.
    /// </summary>
    private readonly int[] _histogram = new int[ushort.MaxValue + 1];

    /// <summary>
    /// Statistics over the pixels at the given offsets into <paramref name="pixels"/>.
    /// 
    /// Offsets rather than a rectangle, so a region's bounding box is scanned without
    /// its corners, which are usually not part of the cell.
    /// </summary>
    public bool TryCompute(
        ReadOnlySpan<ushort> pixels,
        ReadOnlySpan<int> offsets,
        out TimeRegionIntensity result,
        int saturationLevel = ushort.MaxValue)
    {
        result = default;

        double sum = 0;
        double sumSquared = 0;
        int max = -1;
        int min = int.MaxValue;
        int count = 0;

        // One pass: build the histogram, tracking total, total of squares, min, and max
        // as we go.
        foreach (int offset in offsets)
        {
            // The unsigned cast rejects both negative offsets and those past the end in one
            // comparison; such offsets are skipped rather than counted.
            if ((uint)offset < (uint)pixels.Length)
            {
                int v = pixels[offset];
                sum += v;
                // The fused multiply-add keeps the sum of squares exact for longer, since each
                // square of a 16-bit value fits well inside a double.
                sumSquared = Math.FusedMultiplyAdd(v, (double)v, sumSquared);
                if (v < min) min = v;
                if (v > max) max = v;
                _histogram[v]++;
                count++;
            }
        }

        // Max stays at -1 only when no offset landed inside the pixels, so an empty or fully
        // outside offset set gives false with a default result.
        if (max == -1)
        {
            return false;
        }

        return Complete(count, min, max, sum, sumSquared, saturationLevel, out result);
    }

    /// <summary>
    /// Statistics over the pixels of a run-length region whose raster starts at (offsetX, offsetY)
    /// in an image with the given row stride. Pixels outside the image are skipped. Without
    /// countSaturatedPixels no pixel is counted as saturated. The region's shape is carried by the
    /// runs themselves, so includeShape changes nothing here.
    /// </summary>
    internal bool TryComputeRuns(
        ReadOnlySpan<ushort> pixels,
        TimeRegionRuns runs,
        int stride,
        int offsetX,
        int offsetY,
        out TimeRegionIntensity result,
        int saturationLevel = ushort.MaxValue,
        bool countSaturatedPixels = true,
        bool includeShape = true)
    {
        result = default;
        double sum = 0, sumSquared = 0;
        int max = -1, min = int.MaxValue, count = 0;
        foreach (TimeRegionRun run in runs.Runs)
        {
            int y = run.Y + offsetY, x0 = run.X + offsetX;
            if (y < 0 || x0 < 0 || x0 + run.Length > stride) continue;
            long start = (long)y * stride + x0;
            if (start + run.Length > pixels.Length) continue;
            foreach (int v in pixels.Slice((int)start, run.Length))
            {
                sum += v;
                sumSquared = Math.FusedMultiplyAdd(v, (double)v, sumSquared);
                if (v < min) min = v;
                if (v > max) max = v;
                _histogram[v]++;
                count++;
            }
        }
        if (max == -1)
            return false;
        return Complete(count, min, max, sum, sumSquared, countSaturatedPixels ? saturationLevel : int.MaxValue, out result);
    }

    private bool Complete(int count, int min, int max, double sum, double sumSquared, int saturationLevel, out TimeRegionIntensity result)
    {
        double mean = sum / count;
        // The variance is population variance from the two running sums; rounding can make it
        // slightly negative, hence the floor at zero.
        double variance = sumSquared / count - mean * mean;
        double deviation = Math.Sqrt(Math.Max(0, variance));

        // The ranks are zero-based, so each quantile is the first value whose cumulative count
        // passes the rank; for 10 pixels the median is the sixth smallest.
        int q1Rank = count / 4;
        int medianRank = count / 2;
        int q3Rank = count * 3 / 4;

        int running = 0;
        int Q1 = -1, median = -1, Q3 = -1;
        int saturated = 0;

        // Scanning only min to max keeps the walk short, and every bin filled by TryCompute lies
        // in this range, so all are cleared here.
        for (int value = min; value <= max; value++)
        {
            int frequency = _histogram[value];
            if (frequency == 0) continue;

            running += frequency;
            if (Q1 < 0 && running > q1Rank) Q1 = value;
            if (median < 0 && running > medianRank) median = value;
            if (Q3 < 0 && running > q3Rank) Q3 = value;
            if (value >= saturationLevel) saturated += frequency;

            // Clearing as it is read leaves the histogram all zeros for the next call, without a
            // full 65536-entry reset.
            _histogram[value] = 0;
        }

        result = new TimeRegionIntensity(
            count,
            min,
            Q1,
            median,
            mean,
            Q3,
            max,
            deviation,
            mean != 0 ? deviation / mean : 0,
            sum,
            saturated);

        return true;
    }
}
