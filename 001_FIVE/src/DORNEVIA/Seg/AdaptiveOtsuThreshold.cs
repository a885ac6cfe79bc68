/*
 * Turns a 16-bit image into a 0/1 foreground mask by comparing each pixel with a threshold that
 * varies across the image. The image is cut into a grid of blocks, and each block's level counts
 * give a per-block Otsu threshold; these are computed in parallel. The merged counts give a global
 * threshold, which sets the floor and ceiling of the threshold field. The block thresholds are
 * fitted with a tensor-product spline, scaled by the correction factor, clamped and multiplied by
 * edge bleed factors. Bands of output rows then Gaussian-smooth the image separably, compare it
 * with that field and, when binning, reduce bin × bin cells by majority. Level-count arrays come
 * from a per-thread cache and must go back to it all zero.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Diagnostics;

namespace DORNEVIA.Seg;

/// <summary>Adaptive Otsu thresholding with spline smoothing and Gaussian bleed correction.</summary>
public static partial class AdaptiveOtsuThreshold
{
    /// <summary>
    /// Histogram bin count for every Otsu scan, and also the entry count of the mask-expansion
    /// table, since an eight-lane comparison mask has 256 possible values.
    /// </summary>
    private const int Bins = 256;
    /// <summary>
    /// One slot per possible 16-bit level, so a pixel value indexes a level-count array directly.
    /// </summary>
    private const int Levels = 65536;
    /// <summary>
    /// Level ranges with hi − lo of at least this many levels take the run-summing path in
    /// BuildHistogram; narrower ranges are binned level by level.
    /// </summary>
    private const int RunBinningMinimumLevels = 512;
    /// <summary>
    /// Intensity[level] = level / 65535 as a float, so level 0 maps to 0 and 65535 to 1; every
    /// level-to-intensity conversion reads this table or must reproduce it exactly.
    /// </summary>
    private static readonly float[] Intensity = BuildIntensityTable();
    /// <summary>
    /// True only when single-precision division by 65535 gives values equal to the table for all
    /// 65536 levels; ConvertRow uses vector division only then, so vector and scalar columns agree.
    /// </summary>
    private static readonly bool DivisionMatchesTable = CheckDivisionMatchesTable();
    private static readonly ulong[] ExpandBits = BuildExpandBits();

    private static float[] BuildIntensityTable()
    {
        var table = new float[Levels];
        // The quotient is taken in double and only then rounded to float.
        for (var i = 0; i < Levels; i++) table[i] = (float)(i / 65535.0);
        return table;
    }

    private static bool CheckDivisionMatchesTable()
    {
        for (var i = 0; i < Levels; i++)
            if (i / 65535f != Intensity[i]) return false;
        return true;
    }

    private static ulong[] BuildExpandBits()
    {
        // Entry `b` holds byte `i` set to `(b >> i) & 1`, so an eight-lane
        // comparison mask expands to eight 0/1 indicator bytes in one store.
        var table = new ulong[Bins];
        for (var b = 0; b < Bins; b++)
        {
            ulong value = 0;
            // Example: b = 5 (bits 0 and 2) gives 0x010001, with bytes 0 and 2 equal to 1 and the
            // other six 0.
            for (var i = 0; i < 8; i++) value |= (ulong)((b >> i) & 1) << (8 * i);
            table[b] = value;
        }
        return table;
    }

    /// <summary>
    /// Maps a level to its table intensity, the scale on which every threshold here is expressed.
    /// </summary>
    public static float ToIntensity(ushort level) => Intensity[level];

    /// <summary>The 16-bit buffer's full extent is read; <c>width × height</c> may not exceed it.</summary>
    public static unsafe byte[] Apply(ReadOnlySpan<ushort> pixels, int width, int height,
        AdaptiveOtsuOptions options, int binFactor, out AdaptiveOtsuDiagnostics diagnostics,
        Action<string, TimeSpan>? profiler = null)
    {
        // checked makes a width × height that overflows int throw, instead of wrapping to a small
        // value that could pass the length test.
        if (pixels.Length < checked(width * height))
            throw new ArgumentException("Pixel buffer is smaller than width × height.", nameof(pixels));
        // The pointer is valid only while this fixed block is active, so all processing happens
        // inside the forwarded call.
        fixed (ushort* p = &pixels.GetPinnableReference())
            return Apply(p, width, height, options, binFactor, out diagnostics, profiler);
    }

    private static unsafe byte[] ApplyCore(ushort* pixels, int width, int height,
        AdaptiveOtsuOptions options, double lowerBound, int binFactor,
        out AdaptiveOtsuDiagnostics diagnostics, Action<string, TimeSpan>? profiler)
    {
        var stage = Stopwatch.GetTimestamp();
        // A bin factor of zero or below is treated as 1, which means the mask is not downsampled.
        var bin = Math.Max(1, binFactor);
        // Refuse explicitly when the window leaves fewer than two blocks
        // along either dimension.
        var window = options.WindowSize;
        // A non-positive window gives zero blocks and reaches the throw below. Example: a 1000 ×
        // 600 image with window 300 gives 2 blocks down and 3 across; window 301 gives 1 block
        // down and throws.
        var blocksY = window > 0 ? height / window : 0;
        var blocksX = window > 0 ? width / window : 0;
        if (blocksY < 2 || blocksX < 2)
            throw new ArgumentException(
                $"Adaptive window cannot exceed 50% of an image dimension. Window of {window}px is too large for a {width}x{height} image.", nameof(options));
        // The block pitch is a double so the blocks tile the whole dimension. With 1000 columns
        // and 3 blocks the pitch is 333.33, and the edges fall at 0, 333, 666 and about 1000. The
        // last edge can truncate to one short of the size, and the leftover pass in
        // ComputeBlockThresholds covers that strip.
        var incY = (double)height / blocksY;
        var incX = (double)width / blocksX;
        var rawBlock = new double[blocksY * blocksX];
        // The rented array must be all zero, because ComputeBlockThresholds adds every pixel's
        // level into it.
        var levelCounts = LevelCountCache.Rent();
        ComputeBlockThresholds(pixels, width, height, blocksY, blocksX, incY, incX, options.MultiLevel,
            rawBlock, levelCounts, out var globalLo, out var globalHi);
        Mark(profiler, "Block Otsu", ref stage);
        // Two-class threshold over all pixels, including any edge strips outside the block grid.
        var rawGlobal = OtsuFromLevelCounts(levelCounts, globalLo, globalHi);
        var rawGlobalMultiLevel = options.MultiLevel
            ? ThreeClassLowerFromLevelCounts(levelCounts, globalLo, globalHi)
            : rawGlobal;
        // Reused rather than cleared and refilled: `globalLo..globalHi` is the
        // union of every block range plus the partial bottom/right region, so
        // clearing just that span leaves the whole cache zero again.
        Array.Clear(levelCounts, globalLo, globalHi - globalLo + 1);
        LevelCountCache.Return(levelCounts);
        Mark(profiler, "Global Otsu", ref stage);
        // Max is applied before Min, so UpperBound wins if it is below lowerBound. Example:
        // rawGlobal 0.2, CorrectionFactor 1.1, lowerBound 0.05 and UpperBound 0.9 give a guide of
        // 0.22.
        var guide = Math.Min(Math.Max(rawGlobal * options.CorrectionFactor, lowerBound), options.UpperBound);
        var guideMultiLevel = options.MultiLevel
            ? Math.Min(Math.Max(rawGlobalMultiLevel * options.CorrectionFactor, lowerBound), options.UpperBound)
            : guide;
        // Floor of the threshold field. Continuing the example with FloorFraction 0.5 and no
        // multi-level split, late = max(0.05, 0.11) = 0.11.
        var late = Math.Max(lowerBound, guideMultiLevel * options.FloorFraction);
        // Ceiling of the field, at most 1.5 × guide, which is 0.33 in the example. ThresholdRow
        // clamps to both limits after applying the correction factor.
        var earlyCeiling = Math.Min(options.UpperBound, guide * 1.5);

        // The 2-D tensor-product coefficient field
        //     v(y,x) = sum_i sum_j c_ij * sy(i,y) * sx(j,x)
        // is fitted once by a single solve, then per-row evaluation collapses
        // to a couple of basis values plus one dot product per column segment.
        var order = Math.Min(3, Math.Min(blocksY, blocksX) - 1);
        // The spline order is at most cubic and at most one less than the smaller block count, so
        // two blocks give a linear spline. Each spline is built from the block centre positions,
        // the 0.5 to size − 0.5 span, and one output coordinate per pixel row or column.
        var sy = Spline1D.Create(BlockCentres(blocksY, incY), order, 0.5, height - 0.5, OutputCoordinates(blocksY, incY, height));
        var sx = Spline1D.Create(BlockCentres(blocksX, incX), order, 0.5, width - 0.5, OutputCoordinates(blocksX, incX, width));
        // Solved once for the whole image; each row later only combines these coefficients with
        // precomputed basis values.
        var coefficients = SolveTensorCoefficients(rawBlock, blocksY, blocksX, sy, sx);
        Mark(profiler, "Spline setup", ref stage);
        // Example: SmoothingScale 2 gives sigma ≈ 1.483 and a kernel radius of 6. A scale of 0 or
        // less turns smoothing off and uses the one-tap kernel.
        var sigma = options.SmoothingScale / 0.6744 / 2.0;
        var mask = SmoothCompareAndBin(pixels, width, height, bin, sigma, options.SmoothingScale > 0,
            coefficients, sy, sx, options.CorrectionFactor, late, earlyCeiling, out var foreground);
        Mark(profiler, "Smooth, compare and bin", ref stage);
        // BlockThresholds is rawBlock: the per-block values before the spline fit, the correction
        // factor and clamping.
        diagnostics = new AdaptiveOtsuDiagnostics
        {
            RawGuideThreshold = rawGlobal,
            GuideThreshold = guide,
            MinimumThreshold = late,
            MaximumThreshold = earlyCeiling,
            BlocksY = blocksY,
            BlocksX = blocksX,
            BlockThresholds = rawBlock,
            ForegroundPixels = foreground,
        };
        return mask;
    }

    /// <summary>
    /// Reports the time since the previous mark and then advances the timestamp; with no profiler,
    /// nothing is measured and the timestamp is left unchanged.
    /// </summary>
    private static void Mark(Action<string, TimeSpan>? profiler, string name, ref long stage)
    {
        if (profiler is null) return;
        var now = Stopwatch.GetTimestamp();
        profiler(name, Stopwatch.GetElapsedTime(stage, now));
        stage = now;
    }

    /// <summary>
    /// Managed-array entry: pins the counts and hands them to the pointer overload.
    /// </summary>
    internal static float OtsuFromLevelCounts(int[] levelCounts, int lo, int hi,
        bool levelByLevel = false)
    {
        unsafe
        {
            fixed (int* p = levelCounts)
                return OtsuFromLevelCounts(p, lo, hi, levelByLevel);
        }
    }

    // The pointer overload is the entry for per-block rows in
    // ComputeBlockThresholds, where `levelCounts` is a pinned reusable cache
    // block rather than a managed array.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe float OtsuFromLevelCounts(int* levelCounts, int lo, int hi,
        bool levelByLevel = false)
    {
        // A single-level range has zero width and would make every bin edge equal, so that level's
        // intensity is returned directly.
        if (lo == hi) return Intensity[lo];
        var edges = stackalloc float[Bins + 1];
        var hist = stackalloc long[Bins];
        var centres = stackalloc float[Bins];
        // Edges, histogram and bin centres all live on the stack of this call.
        BuildHistogram(levelCounts, lo, hi, levelByLevel, edges, hist, centres);
        return OtsuFromHistogram(hist, centres);
    }

    /// <summary>Builds the 256-bin histogram, with each bin's midpoint, from raw level counts.
    /// `levelByLevel = true` is the per-level reference path; `false` takes its own fast path above
    /// `RunBinningMinimumLevels` (see that path's comment).</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void BuildHistogram(int* levelCounts, int lo, int hi, bool levelByLevel,
        float* edges, long* hist, float* centres)
    {
        // The edges span this range's own intensity interval, not 0..1, so all 256 bins are used
        // even for a narrow range. Edge e is vMin + e·(vMax − vMin)/256, computed in double, and
        // the last edge is set exactly to vMax.
        var vMin = Intensity[lo];
        var vMax = Intensity[hi];
        var edge0 = (double)vMin;
        var increment = (vMax - edge0) / Bins;
        for (var edge = 0; edge < Bins; edge++) edges[edge] = (float)(edge * increment + edge0);
        edges[Bins] = vMax;
        if (!levelByLevel && hi - lo >= RunBinningMinimumLevels)
        {
            // `Intensity` is strictly increasing, so each bin's level range is
            // a contiguous run, delimited by binary search against its lower
            // edge, and a bin's count is a plain sum over that run rather than
            // a per-level computed index and read-modify-write.
            var runStart = lo;
            for (var bin = 0; bin < Bins - 1; bin++)
            {
                // Fast path: runEnd is the first level at or after runStart whose intensity
                // reaches the next edge, capped at hi + 1. Bin b therefore gets exactly the levels
                // with edges[b] ≤ intensity < edges[b + 1], each bin as one contiguous run.
                var runEnd = FirstLevelAtOrAbove(edges[bin + 1], runStart, hi + 1);
                hist[bin] = SumCounts(levelCounts + runStart, runEnd - runStart);
                runStart = runEnd;
            }
            // The last bin is closed and takes every remaining level up to and including hi.
            hist[Bins - 1] = SumCounts(levelCounts + runStart, hi + 1 - runStart);
        }
        else
        {
            // Per-level path: each non-zero count is added to its computed bin, and that index is
            // checked against the edges and moved by at most one bin either way. Example: lo 0 and
            // hi 255 give binsPerIntensity = 256·65535/255, so level 255 computes index 256 and is
            // clamped into bin 255.
            var vMinFloat = Intensity[lo];
            var vMaxFloat = Intensity[hi];
            var binsPerIntensity = Bins / (vMaxFloat - vMinFloat);
            new Span<long>(hist, Bins).Clear();
            for (var l = lo; l <= hi; l++)
            {
                var level = levelCounts[l];
                if (level == 0) continue;
                var intensity = Intensity[l];
                var bin = (int)((intensity - vMinFloat) * binsPerIntensity);
                // The top level can land on `Bins`; it belongs to the closed
                // top bin.
                if (bin >= Bins) bin = Bins - 1;
                // Nudge off any rounding of the index computation itself.
                if (intensity < edges[bin]) bin--;
                if (bin != Bins - 1 && intensity >= edges[bin + 1]) bin++;
                hist[bin] += level;
            }
        }
        // Thresholds are returned as bin midpoints, so they carry up to half a bin width of
        // quantisation.
        for (var bin = 0; bin < Bins; bin++)
            centres[bin] = (edges[bin] + edges[bin + 1]) / 2f;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe float OtsuFromHistogram(long* hist, float* centres)
    {
        var massBelow = stackalloc double[Bins];
        var massAbove = stackalloc double[Bins];
        var weightedBelow = stackalloc double[Bins];
        var weightedAbove = stackalloc double[Bins];
        double cumulativeCount = 0, cumulativeWeighted = 0;
        // Forward pass: massBelow[b] counts bins 0..b and weightedBelow[b] is their mean. An empty
        // prefix divides 0 by 0 and stores NaN.
        for (var bin = 0; bin < Bins; bin++)
        {
            cumulativeCount += hist[bin];
            cumulativeWeighted += (double)hist[bin] * centres[bin];
            massBelow[bin] = cumulativeCount;
            weightedBelow[bin] = cumulativeWeighted / cumulativeCount;
        }
        cumulativeCount = 0; cumulativeWeighted = 0;
        // Backward pass, where j is the number of top bins minus one: massAbove[j] and
        // weightedAbove[j] cover bins 255 − j..255, the latter as a sum rather than a mean.
        for (var j = 0; j < Bins; j++)
        {
            var bin = Bins - 1 - j;
            cumulativeCount += hist[bin];
            cumulativeWeighted += (double)hist[bin] * centres[bin];
            massAbove[j] = cumulativeCount;
            weightedAbove[j] = cumulativeWeighted;
        }
        var best = 0;
        var bestScore = double.NegativeInfinity;
        // The first NaN score fixes the result; later candidates are ignored.
        var allNaN = false;
        for (var bin = 0; bin < Bins - 1; bin++)
        {
            // A split after bin b leaves bins b + 1..255 above, which is suffix index 254 − b; for
            // example, b = 0 uses the 255 top bins.
            var reverse = Bins - 2 - bin;
            var meanAbove = weightedAbove[reverse] / massAbove[reverse];
            var separation = weightedBelow[bin] - meanAbove;
            // Between-class variance up to a constant factor: lower mass × upper mass × the
            // squared difference of the class means.
            var score = massBelow[bin] * massAbove[reverse] * (separation * separation);
            // A NaN score needs an empty side, that is an empty bin 0 or 255. The callers here
            // pass lo and hi as levels that occur, so both end bins hold counts.
            if (double.IsNaN(score))
            {
                if (!allNaN) { best = bin; allNaN = true; }
                continue;
            }
            // Strict > keeps the lowest split among equal scores; the threshold returned is the
            // centre of the last bin in the lower class.
            if (!allNaN && score > bestScore) { bestScore = score; best = bin; }
        }
        return centres[best];
    }

    /// <summary>Three-Class Otsu's histogram scan for its own threshold,
    /// reduced to its lower boundary only. When too few of the 256
    /// bins are non-empty for a three-way split to be meaningful at all, this
    /// falls back to this class's own two-way scan instead, with identical
    /// semantics to `OtsuFromLevelCounts`.</summary>
    internal static float ThreeClassLowerFromLevelCounts(int[] levelCounts, int lo, int hi)
    {
        unsafe
        {
            fixed (int* p = levelCounts)
                return ThreeClassLowerFromLevelCounts(p, lo, hi);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe float ThreeClassLowerFromLevelCounts(int* levelCounts, int lo, int hi)
    {
        // Same single-level shortcut as the two-class path.
        if (lo == hi) return Intensity[lo];
        Span<float> edges = stackalloc float[Bins + 1];
        Span<long> histSpan = stackalloc long[Bins];
        Span<float> centresSpan = stackalloc float[Bins];
        var edgesPtr = (float*)Unsafe.AsPointer(ref edges[0]);
        var hist = (long*)Unsafe.AsPointer(ref histSpan[0]);
        var centres = (float*)Unsafe.AsPointer(ref centresSpan[0]);
        // Always builds the fast-path histogram (levelByLevel false), unlike the two-class entry,
        // which accepts either mode.
        BuildHistogram(levelCounts, lo, hi, false, edgesPtr, hist, centres);
        // Three-Class Otsu's O(n^2) scan below is only meaningful when at
        // least three of the 256 bins actually hold a non-empty run; below
        // that there is nothing to split and the two-way result is taken
        // as the answer.
        var occupied = 0;
        for (var bin = 0; bin < Bins; bin++)
            if (hist[bin] != 0) occupied++;
        // With one or two occupied bins, the two-class scan runs over the same histogram.
        if (occupied < 3) return OtsuFromHistogram(hist, centres);
        var massUpTo = stackalloc double[Bins];
        var weightedUpTo = stackalloc double[Bins];
        double mass = 0, weighted = 0;
        // Inclusive prefix sums of count and of count × centre, so any contiguous class is the
        // difference of two entries.
        for (var bin = 0; bin < Bins; bin++)
        {
            mass += hist[bin];
            weighted += (double)hist[bin] * centres[bin];
            massUpTo[bin] = mass;
            weightedUpTo[bin] = weighted;
        }
        var totalMass = massUpTo[Bins - 1];
        var totalWeighted = weightedUpTo[Bins - 1];
        int bestLower = 0; double best = double.NegativeInfinity;
        // firstCheck and secondCheck are the last bins of the lower and middle classes. Every pair
        // with firstCheck < secondCheck ≤ 254 is tried, 32,385 pairs in all.
        for (var firstCheck = 0; firstCheck < Bins - 2; firstCheck++)
        {
            var classLower = massUpTo[firstCheck];
            if (classLower == 0) continue;
            // The lower class's term depends only on firstCheck, so it is computed once per outer
            // step.
            var lowerTerm = weightedUpTo[firstCheck] * weightedUpTo[firstCheck] / classLower;
            for (var secondCheck = firstCheck + 1; secondCheck < Bins - 1; secondCheck++)
            {
                var classMiddle = massUpTo[secondCheck] - classLower;
                var classUpper = totalMass - massUpTo[secondCheck];
                if (classMiddle == 0 || classUpper == 0) continue; // classLower never 0 here
                var sMiddle = weightedUpTo[secondCheck] - weightedUpTo[firstCheck];
                var sUpper = totalWeighted - weightedUpTo[secondCheck];
                // Sum over the three classes of (class sum)² / class mass. With total mass and
                // mean fixed, this ranks splits in the same order as between-class variance.
                var score = lowerTerm + sMiddle * sMiddle / classMiddle + sUpper * sUpper / classUpper;
                if (score > best) { best = score; bestLower = firstCheck; }
            }
        }
        // Only the lower boundary is kept: the centre of the last bin in the lower class.
        return centres[bestLower];
    }

    /// <summary>
    /// Returns the smallest level in [from, limit) whose intensity is at least edge, or limit if
    /// there is none. A first guess of ceil(edge × 65535) is clamped into range and then walked
    /// down or up along the increasing table. Example: edge 0.5 guesses 32768; Intensity[32767] is
    /// below 0.5 and Intensity[32768] is not, so the guess stands.
    /// </summary>
    private static int FirstLevelAtOrAbove(float edge, int from, int limit)
    {
        // The float-to-int cast's rounding is corrected in either direction
        // afterwards.
        var level = (int)Math.Ceiling(edge * 65535.0);
        if (level < from) level = from;
        if (level > limit) level = limit;
        while (level > from && Intensity[level - 1] >= edge) level--;
        while (level < limit && Intensity[level] < edge) level++;
        return level;
    }

    /// <summary>
    /// Adds length counts: int lanes build up in one vector accumulator that is reduced once, and
    /// the remainder is added one entry at a time.
    /// </summary>
    private static unsafe long SumCounts(int* counts, int length)
    {
        var i = 0;
        long sum = 0;
        if (Vector256.IsHardwareAccelerated && length >= Vector256<int>.Count)
        {
            var acc = Vector256<int>.Zero;
            for (; i + Vector256<int>.Count <= length; i += Vector256<int>.Count)
                acc += Vector256.Load(counts + i);
            sum = Vector256.Sum(acc);
        }
        for (; i < length; i++) sum += counts[i];
        return sum;
    }

    /// <summary>
    /// Writes every block's threshold into output (row-major, blocksY × blocksX) and adds all pixel
    /// levels into global, returning the lowest and highest level seen. Each thread counts a block
    /// into its worker's Block array, takes the threshold, and moves the counts into its Finished
    /// array. When the thread finishes, Finished is merged into global under a lock. global must be
    /// zero on entry, and the worker arrays go back to the cache zeroed.
    /// </summary>
    private static unsafe void ComputeBlockThresholds(
        ushort* pixels, int width, int height, int blocksY, int blocksX,
        double incY, double incX, bool multiLevel, double[] output,
        int[] global, out int globalLo, out int globalHi)
    {
        var totalBlocks = blocksY * blocksX;
        // The pixel pointer is carried into the lambdas as an nint and cast back for each block.
        var basePtr = (nint)pixels;
        var gate = new object();
        // A block's counts live in a zero-initialised cache array; each merge
        // clears the span it touched, so every array goes back zeroed.
        var sharedLo = Levels;
        // sharedLo and sharedHi start as an empty range and change only under gate until the
        // parallel loop ends.
        var sharedHi = -1;
        // One BlockWorker per thread-local partition; its two count arrays are rented on that
        // thread when the worker is created.
        Parallel.For(0, totalBlocks, () => new BlockWorker(), (b, _, worker) =>
        {
            var p = (ushort*)basePtr;
            // Row-major block index: with 3 blocks across, b = 4 is block row 1, column 1.
            var blockIndexY = b / blocksX;
            var blockIndexX = b % blocksX;
            // Bounds are truncated multiples of the pitch, and neighbouring blocks compute their
            // shared edge with the same expression, so there is no gap or overlap. For example,
            // pitch 333.33 puts block row 1 at rows 333..665.
            var y0 = (int)(blockIndexY * incY);
            var y1 = (int)((blockIndexY + 1) * incY);
            var x0 = (int)(blockIndexX * incX);
            var x1 = (int)((blockIndexX + 1) * incX);
            // Min/max level per block.
            {
                var lo = Levels - 1;
                var hi = 0;
                for (var y = y0; y < y1; y++)
                {
                    // The row offset uses long arithmetic, so y × width cannot overflow int.
                    MinMaxRow(p + (long)y * width + x0, x1 - x0, out var rowLo, out var rowHi);
                    if (rowLo < lo) lo = rowLo;
                    if (rowHi > hi) hi = rowHi;
                }
                var thresholds = worker.Block;
                var merged = worker.Finished;
                fixed (int* t = thresholds, m = merged)
                {
                    // Set while Block may hold counts; a Block left marked is not handed back to
                    // the cache by the completion step.
                    worker.BlockDirty = true;
                    CountBlock(p, width, y0, y1, x0, x1, t);
                    // The threshold is read from Block before its counts are moved, because
                    // AddAndClear zeroes them.
                    output[b] = multiLevel ? ThreeClassLowerFromLevelCounts(t, lo, hi) : OtsuFromLevelCounts(t, lo, hi);
                    // Only lo..hi can be non-zero for this block, so moving that span both adds
                    // into Finished and restores Block to all zero.
                    AddAndClear(t + lo, m + lo, hi - lo + 1);
                    worker.BlockDirty = false;
                }
                // The worker range widens to the union of its blocks' ranges, which bounds every
                // non-zero entry of Finished.
                if (lo < worker.Lo) worker.Lo = lo;
                if (hi > worker.Hi) worker.Hi = hi;
            }
            return worker;
        }
        , worker =>
        {
            // Runs once per worker. A worker that counted no blocks still has the empty range (Lo
            // 65536, Hi −1) and merges nothing.
            if (worker.Hi >= worker.Lo)
                fixed (int* m = worker.Finished, g = global)
                    lock (gate)
                    {
                        // Done under gate because several workers add into the same global array;
                        // the move also clears Finished.
                        AddAndClear(m + worker.Lo, g + worker.Lo, worker.Hi - worker.Lo + 1);
                        if (worker.Lo < sharedLo) sharedLo = worker.Lo;
                        if (worker.Hi > sharedHi) sharedHi = worker.Hi;
                    }
            // Finished has been cleared over its whole used range, so it can be reused. Block is
            // returned only when no counts can remain in it.
            LevelCountCache.Return(worker.Finished);
            if (!worker.BlockDirty) LevelCountCache.Return(worker.Block);
        });
        // `blocksY * incY` may fall short of `height` (integer rounding), so
        // any leftover bottom rows and the partial right column of blocks
        // would otherwise be skipped above.
        var coveredY = (int)(blocksY * incY);
        var coveredX = (int)(blocksX * incX);
        // Counts every pixel outside the block grid without assigning it to a block: columns from
        // coveredX on for rows inside the covered height, and all columns of the rows below it.
        // These pixels still widen the global range and affect the global threshold.
        if (coveredY < height || coveredX < width)
            fixed (int* g = global)
            {
                var lo = sharedLo;
                var hi = sharedHi;
                for (var y = 0; y < height; y++)
                {
                    var xStart = y < coveredY ? coveredX : 0;
                    var row = pixels + (long)y * width;
                    for (var x = xStart; x < width; x++)
                    {
                        var level = row[x];
                        g[level]++;
                        if (level < lo) lo = level;
                        if (level > hi) hi = level;
                    }
                }
                sharedLo = lo;
                sharedHi = hi;
            }
        globalLo = sharedLo;
        globalHi = sharedHi;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void CountBlock(ushort* pixels, int width, int y0, int y1, int x0, int x1, int* counts)
    {
        // Adds one to counts[level] for each pixel in rows y0..y1 − 1 and columns x0..x1 − 1, four
        // pixels per step and then the remainder; the array needs an entry for every 16-bit value.
        for (var y = y0; y < y1; y++)
        {
            var row = pixels + (long)y * width;
            var x = x0;
            for (; x + 4 <= x1; x += 4)
            {
                counts[row[x]]++;
                counts[row[x + 1]]++;
                counts[row[x + 2]]++;
                counts[row[x + 3]]++;
            }
            for (; x < x1; x++) counts[row[x]]++;
        }
    }

    /// <summary>
    /// Moves counts: target[i] += source[i] and source[i] = 0 for each i below length, eight lanes
    /// at a time with a scalar tail.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void AddAndClear(int* source, int* target, int length)
    {
        var i = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            for (; i + Vector256<int>.Count <= length; i += Vector256<int>.Count)
            {
                Vector256.Store(Vector256.Load(target + i) + Vector256.Load(source + i), target + i);
                Vector256.Store(Vector256<int>.Zero, source + i);
            }
        }
        for (; i < length; i++)
        {
            target[i] += source[i];
            source[i] = 0;
        }
    }

    /// <summary>
    /// Finds the smallest and largest value in a row. Sixteen lanes are folded with vector Min and
    /// Max, then the lanes are reduced and the tail is scanned. A zero-length row returns lo 65535
    /// and hi 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void MinMaxRow(ushort* row, int length, out int lo, out int hi)
    {
        var i = 0;
        var loMask = (ushort)0xFFFF;
        ushort hiMask = 0;
        if (Vector256.IsHardwareAccelerated && length >= Vector256<ushort>.Count)
        {
            var loVec = Vector256.Create(loMask);
            var hiVec = Vector256<ushort>.Zero;
            for (; i + Vector256<ushort>.Count <= length; i += Vector256<ushort>.Count)
            {
                var v = Vector256.Load(row + i);
                loVec = Vector256.Min(loVec, v);
                hiVec = Vector256.Max(hiVec, v);
            }
            for (var lane = 0; lane < Vector256<ushort>.Count; lane++)
            {
                if (loVec[lane] < loMask) loMask = loVec[lane];
                if (hiVec[lane] > hiMask) hiMask = hiVec[lane];
            }
        }
        for (; i < length; i++)
        {
            var v = row[i];
            if (v < loMask) loMask = v;
            if (v > hiMask) hiMask = v;
        }
        lo = loMask;
        hi = hiMask;
    }

    /// <summary>
    /// Evenly spaced positions from the truncated centre of the first block to that of the last.
    /// Example: 3 blocks at pitch 333.33 give 166, 499.5 and 833.
    /// </summary>
    private static double[] BlockCentres(int blocks, double increment)
    {
        var first = (int)(increment / 2.0);
        var last = (int)((blocks - 0.5) * increment);
        return Linspace(first, last, blocks);
    }

    /// <summary>
    /// One coordinate per pixel, from 0.5 to coveredLength − 0.5. When the grid covers the whole
    /// dimension these are the pixel centres, for example 0.5, 1.5, …, 999.5 for 1000 pixels.
    /// </summary>
    private static double[] OutputCoordinates(int blocks, double increment, int length)
    {
        var first = 0.5;
        var last = (int)(blocks * increment) - 0.5;
        return Linspace(first, last, length);
    }

    /// <summary>
    /// Evenly spaced values from start to stop. The last value is set to stop exactly, so rounding
    /// in i × step cannot move the end point; a count of 1 yields just start.
    /// </summary>
    private static double[] Linspace(double start, double stop, int count)
    {
        var result = new double[count];
        if (count == 1) { result[0] = start; return result; }
        var step = (stop - start) / (count - 1);
        for (var i = 0; i < count; i++) result[i] = i * step + start;
        result[count - 1] = stop;
        return result;
    }

    /// <summary>
    /// Solves for the coefficient grid C with Fy·C·Fxᵀ = z, where Fy and Fx are the two splines'
    /// Fit matrices. First each column of z is solved against sy.Fit, then each row of that result
    /// against sx.Fit. z and the result are row-major ny × nx, with the row index running along y.
    /// </summary>
    private static double[] SolveTensorCoefficients(double[] z, int ny, int nx, Spline1D sy, Spline1D sx)
    {
        var arranged = new double[ny * nx];
        var column = new double[ny];
        for (var j = 0; j < nx; j++)
        {
            for (var i = 0; i < ny; i++) column[i] = z[i * nx + j];
            SolveDense(sy.Fit, ny, column);
            for (var i = 0; i < ny; i++) arranged[i * nx + j] = column[i];
        }
        var row = new double[nx];
        var coefficients = new double[ny * nx];
        for (var i = 0; i < ny; i++)
        {
            for (var j = 0; j < nx; j++) row[j] = arranged[i * nx + j];
            SolveDense(sx.Fit, nx, row);
            for (var j = 0; j < nx; j++) coefficients[i * nx + j] = row[j];
        }
        return coefficients;
    }

    /// <summary>
    /// Gaussian elimination with partial pivoting on a copy of the matrix,
    /// followed by back substitution, for one right-hand side solved in
    /// place. A singular matrix throws rather than dividing by zero.
    /// </summary>
    private static void SolveDense(double[] matrix, int n, double[] b)
    {
        // Works on a clone because the same Fit matrix is reused for every column or row; b is
        // overwritten with the solution.
        var a = (double[])matrix.Clone();
        for (var i = 0; i < n; i++)
        {
            // Partial pivoting: the row with the largest magnitude in column i is swapped up
            // before elimination.
            var pivot = i; var max = Math.Abs(a[i * n + i]);
            for (var j = i + 1; j < n; j++)
            {
                var value = Math.Abs(a[j * n + i]);
                if (value > max) { max = value; pivot = j; }
            }
            // Only an exact zero counts as singular; a tiny pivot is still used.
            if (max == 0) throw new InvalidOperationException("Adaptive threshold spline system is singular.");
            if (pivot != i)
            {
                for (var j = 0; j < n; j++) (a[i * n + j], a[pivot * n + j]) = (a[pivot * n + j], a[i * n + j]);
                (b[i], b[pivot]) = (b[pivot], b[i]);
            }
            var diagonal = a[i * n + i];
            for (var j = i + 1; j < n; j++)
            {
                var multiplier = a[j * n + i] / diagonal;
                // Rows that already hold zero below the diagonal need no update.
                if (multiplier == 0) continue;
                for (var k = i; k < n; k++) a[j * n + k] -= multiplier * a[i * n + k];
                b[j] -= multiplier * b[i];
            }
        }
        // Back substitution from the last row upward, reading b entries that are already solved.
        for (var i = n - 1; i >= 0; i--)
        {
            var value = b[i];
            for (var j = i + 1; j < n; j++) value -= a[i * n + j] * b[j];
            b[i] = value / a[i * n + i];
        }
    }

    /// <summary>
    /// Discrete Gaussian with radius floor(4σ + 0.5) and weights exp(−d²/(2σ²)), normalised to sum
    /// to 1. Example: σ = 1 gives radius 4 and nine weights, which is the unrolled case in
    /// VerticalRow and HorizontalCompareRow.
    /// </summary>
    internal static double[] GaussianWeights(double sigma)
    {
        var radius = (int)(4 * sigma + 0.5);
        var length = 2 * radius + 1;
        var weights = new double[length];
        // twoSigmaSquared holds σ², so exponent is −1/(2σ²).
        var twoSigmaSquared = sigma * sigma;
        var exponent = -0.5 / twoSigmaSquared;
        for (var i = 0; i < length; i++)
        {
            var distance = i - radius;
            weights[i] = Math.Exp(exponent * (distance * distance));
        }
        // Summed pairwise, so the normalising total is formed in a fixed order.
        var total = PairwiseSum(weights);
        for (var i = 0; i < length; i++) weights[i] /= total;
        return weights;
    }

    /// <summary>Pairwise summation with eight partials; the partial-sum count
    /// is fixed by the algorithm rather than by the current vector width.</summary>
    private static double PairwiseSum(ReadOnlySpan<double> a)
    {
        var n = a.Length;
        if (n < 8)
        {
            double total = 0;
            for (var i = 0; i < n; i++) total += a[i];
            return total;
        }
        // For up to 128 values: eight interleaved partial sums over whole groups of eight,
        // combined in a fixed tree, then the remainder added in order. Example: 13 weights fill
        // the partials from a[0..7], and a[8..12] are added afterwards.
        if (n <= 128)
        {
            Span<double> partial = stackalloc double[8];
            for (var k = 0; k < 8; k++) partial[k] = a[k];
            int i;
            for (i = 8; i < n - (n % 8); i += 8)
                for (var k = 0; k < 8; k++) partial[k] += a[i + k];
            var total = (partial[0] + partial[1]) + (partial[2] + partial[3]) + (partial[4] + partial[5] + (partial[6] + partial[7]));
            for (; i < n; i++) total += a[i];
            return total;
        }
        // Longer spans split at half, rounded down to a multiple of eight; for example, 300 values
        // split as 144 + 156.
        var half = n / 2;
        half -= half % 8;
        return PairwiseSum(a[..half]) + PairwiseSum(a[half..]);
    }

    /// <summary>
    /// For each position, totals the kernel weight whose taps fall inside 0..length − 1; with a
    /// normalised kernel this is 1 in the interior and falls toward the edges. This is the factor
    /// by which zero-padded smoothing scales a constant image, so thresholds multiplied by it stay
    /// comparable at the borders.
    /// </summary>
    private static double[] BleedProfile(double[] w, int length)
    {
        var r = w.Length / 2;
        var profile = new double[length];
        for (var i = 0; i < length; i++)
        {
            // Relies on symmetry: w[r − k] stands for both the tap k below and the tap k above.
            double total = w[r];
            for (var k = r; k >= 1; k--)
            {
                // Example: at i = 0 only the centre and the high-side taps count, which is 0.5 +
                // w[r]/2 of the mass when the kernel is shorter than the row.
                var lower = i - k >= 0 ? 1.0 : 0.0;
                var upper = i + k < length ? 1.0 : 0.0;
                total += (lower + upper) * w[r - k];
            }
            profile[i] = total;
        }
        return profile;
    }

    /// <summary>
    /// Builds the one-sided kernel, the bleed factors, the x basis in float and the per-segment
    /// coefficient offsets. It then splits the output rows into bands that SmoothBand processes in
    /// parallel; each band writes its own mask rows and returns its foreground count.
    /// </summary>
    private static unsafe byte[] SmoothCompareAndBin(ushort* pixels, int width, int height, int bin, double sigma, bool smooth,
        double[] coefficients, Spline1D sy, Spline1D sx, double correction,
        double tMin, double tMax, out long foreground)
    {
        // Trailing rows and columns that do not fill a whole bin × bin cell have no place in the
        // mask.
        var outW = width / bin;
        var outH = height / bin;
        var mask = new byte[checked(outW * outH)];
        double[] kernel = smooth ? GaussianWeights(sigma) : [1.0];
        var radius = kernel.Length / 2;
        // Only the centre and one side of the symmetric kernel are kept; taps[0] is the centre.
        var taps = new float[radius + 1];
        for (var j = 0; j <= radius; j++) taps[j] = (float)kernel[radius + j];
        // Row factors follow the image height and column factors its width; the threshold at (r,
        // c) is scaled by their product.
        var rowBleed = BleedFactors(kernel, height, smooth);
        var colBleed = BleedFactors(kernel, width, smooth);
        var basisX = new float[sx.OutBasis.Length];
        for (var q = 0; q < basisX.Length; q++) basisX[q] = (float)sx.OutBasis[q];
        // Columns sharing a segment share their product coefficients.
        var segments = 1;
        // Counts runs of consecutive columns that share the same first x coefficient index.
        for (var c = 1; c < width; c++) if (sx.OutStart[c] != sx.OutStart[c - 1]) segments++;
        var segmentStart = new int[segments + 1];
        var segmentCoefficient = new int[segments];
        // Example: OutStart 0,0,0,1,1,2 across six columns gives three segments, starting at
        // columns 0, 3 and 5 with coefficient offsets 0, 1 and 2.
        for (int c = 0, s = 0; c < width; c++) if (c == 0 || sx.OutStart[c] != sx.OutStart[c - 1]) { segmentStart[s] = c; segmentCoefficient[s] = sx.OutStart[c]; s++; }
        // The sentinel end lets each segment run from segmentStart[s] up to segmentStart[s + 1].
        segmentStart[segments] = width;

        var context = new SmoothContext(
            (nint)pixels, width, height, bin, outW, radius, taps, rowBleed, colBleed, basisX,
            segmentStart, segmentCoefficient, coefficients, sy, sx.Order, sx.Coefficients, correction,
            (float)tMin, (float)tMax, mask);
        // Twice the processor count, but never more bands than output rows. Example: 100 rows and
        // 16 bands give a band height of 7, so band 14 covers rows 98..99 and band 15 is empty.
        var bands = Math.Clamp(Environment.ProcessorCount * 2, 1, Math.Max(1, outH));
        var bandHeight = (outH + bands - 1) / bands;
        long total = 0;
        Parallel.For(0, bands, band =>
        {
            var row = band * bandHeight;
            var rowEnd = Math.Min(outH, row + bandHeight);
            if (row >= rowEnd) return;
            var count = SmoothBand(context, row, rowEnd);
            // Each band adds its count once, atomically.
            Interlocked.Add(ref total, count);
        });
        foreground = total;
        return mask;
    }

    /// <summary>
    /// Without smoothing there is no bleed, so every factor is 1.
    /// </summary>
    private static float[] BleedFactors(double[] kernel, int length, bool smooth)
    {
        var factors = new float[length];
        if (!smooth)
        {
            Array.Fill(factors, 1f);
            return factors;
        }
        var profile = BleedProfile(kernel, length);
        for (var i = 0; i < length; i++) factors[i] = (float)profile[i];
        return factors;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void ConvertRow(ushort* source, float* target, int width)
    {
        var x = 0;
        // Vector division is used only when it matches the table exactly; otherwise every column
        // goes through the table.
        if (DivisionMatchesTable && Vector256.IsHardwareAccelerated)
        {
            var denominator = Vector256.Create((float)65535);
            for (; x + Vector256<ushort>.Count <= width; x += Vector256<ushort>.Count)
            {
                // Sixteen levels are widened into two eight-lane int vectors, converted to float
                // and divided by 65535.
                var (low, high) = Vector256.Widen(Vector256.Load(source + x));
                Vector256.Store(Vector256.ConvertToSingle(low.AsInt32()) / denominator, target + x);
                Vector256.Store(Vector256.ConvertToSingle(high.AsInt32()) / denominator, target + x + Vector256<float>.Count);
            }
        }
        var intensity = Intensity;
        for (; x < width; x++) target[x] = intensity[source[x]];
    }

    /// <summary>
    /// Applies the vertical kernel to the rows in window, whose centre is window[radius]; each
    /// mirrored pair of rows is added before being multiplied by its tap. Radius 4 has an unrolled
    /// path, other radii loop over the taps, and leftover columns are done one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void VerticalRow(float** window, int radius, float* taps, int width, float* output)
    {
        var center = *(window + radius);
        var x = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            var centerTap = Vector256.Create(*taps);
            if (radius == 4)
            {
                var tap1 = Vector256.Create(taps[1]);
                var tap2 = Vector256.Create(taps[2]);
                var tap3 = Vector256.Create(taps[3]);
                var tap4 = Vector256.Create(taps[4]);
                var row0 = *(window + 0);
                var row1 = *(window + 1);
                var row2 = *(window + 2);
                var row3 = *(window + 3);
                var row5 = *(window + 5);
                var row6 = *(window + 6);
                var row7 = *(window + 7);
                var row8 = *(window + 8);
                for (; x + Vector256<float>.Count <= width; x += Vector256<float>.Count)
                {
                    Vector256<float> sum = Vector256.Load(center + x) * centerTap;
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(row0 + x) + Vector256.Load(row8 + x), tap4, sum);
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(row1 + x) + Vector256.Load(row7 + x), tap3, sum);
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(row2 + x) + Vector256.Load(row6 + x), tap2, sum);
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(row3 + x) + Vector256.Load(row5 + x), tap1, sum);
                    Vector256.Store(sum, output + x);
                }
            }
            else for (; x + Vector256<float>.Count <= width; x += Vector256<float>.Count)
            {
                Vector256<float> sum = Vector256.Load(center + x) * centerTap;
                for (var k = radius; k >= 1; k--)
                    sum = Vector256.MultiplyAddEstimate(
                        Vector256.Load((float*)*(window + (radius - k)) + x) + Vector256.Load((float*)*(window + radius + k) + x),
                        Vector256.Create(taps[k]), sum);
                Vector256.Store(sum, output + x);
            }
        }
        for (; x < width; x++)
        {
            float sum = center[x] * *taps;
            for (var k = radius; k >= 1; k--)
                sum += (((float*)*(window + (radius - k)))[x] + ((float*)*(window + radius + k))[x]) * taps[k];
            output[x] = sum;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void ThresholdRow(SmoothContext ctx, int r,
        float* partial, float* basisX, float* colBleed, float* output)
    {
        // The product over y for this row.
        var sy = ctx.SplineY;
        var order = sy.Order;
        var stride = sy.OutStart.Length;
        var start = sy.OutStart[r];
        var k = ctx.CoefficientsX;
        var coefficients = ctx.Coefficients;
        var basis = sy.OutBasis;
        // First collapses y: each x coefficient column combines the order + 1 y coefficients
        // starting at OutStart[r] with row r's basis values, then is scaled by the correction
        // factor. The grid uses CoefficientsX as its row stride, and OutBasis holds order + 1 rows
        // with one value per output row.
        for (var x = 0; x < k; x++)
        {
            double sum = 0;
            for (var p = 0; p <= order; p++) sum += coefficients[(start + p) * k + x] * basis[p * stride + r];
            partial[x] = (float)(sum * ctx.Correction);
        }
        var width = ctx.Width;
        var order2 = ctx.OrderX;
        var tMin = ctx.TMin;
        var tMax = ctx.TMax;
        var rowBleed = ctx.RowBleed[r];
        var segmentStart = ctx.SegmentStart;
        var segmentCoefficient = ctx.SegmentCoefficient;
        // Each segment evaluates its order + 1 collapsed coefficients against the x basis, clamps
        // the result to [tMin, tMax] and multiplies it by the column and row bleed factors.
        for (var segment = 0; segment < segmentCoefficient.Length; segment++)
        {
            var begin = segmentStart[segment];
            var end = segmentStart[segment + 1];
            var c = partial + segmentCoefficient[segment];
            if (Vector256.IsHardwareAccelerated)
            {
                var vMin = Vector256.Create(tMin);
                var vMax = Vector256.Create(tMax);
                var vRow = Vector256.Create(rowBleed);
                // Order 3 keeps its four coefficients in registers; basisX stores order + 1 rows
                // of width values each.
                if (order2 == 3)
                {
                    var c0 = Vector256.Create(*c);
                    var c1 = Vector256.Create(c[1]);
                    var c2 = Vector256.Create(c[2]);
                    var c3 = Vector256.Create(c[3]);
                    var basis0 = basisX;
                    var basis1 = basisX + width;
                    var basis2 = basisX + 2 * width;
                    var basis3 = basisX + 3 * width;
                    for (; begin + Vector256<float>.Count <= end; begin += Vector256<float>.Count)
                    {
                        var value = c0 * Vector256.Load(basis0 + begin);
                        value = Vector256.MultiplyAddEstimate(c1, Vector256.Load(basis1 + begin), value);
                        value = Vector256.MultiplyAddEstimate(c2, Vector256.Load(basis2 + begin), value);
                        value = Vector256.MultiplyAddEstimate(c3, Vector256.Load(basis3 + begin), value);
                        Vector256.Store(Vector256.Min(Vector256.Max(value, vMin), vMax) * (Vector256.Load(colBleed + begin) * vRow), output + begin);
                    }
                }
                else for (; begin + Vector256<float>.Count <= end; begin += Vector256<float>.Count)
                {
                    var value = Vector256<float>.Zero;
                    for (var j = 0; j <= order2; j++)
                        value = Vector256.MultiplyAddEstimate(Vector256.Create(c[j]), Vector256.Load(basisX + j * width + begin), value);
                    Vector256.Store(Vector256.Min(Vector256.Max(value, vMin), vMax) * (Vector256.Load(colBleed + begin) * vRow), output + begin);
                }
            }
            // Handles the segment's remaining columns, or all of them without vector support; the
            // vector loop never crosses into the next segment.
            for (; begin < end; begin++)
            {
                float value = 0;
                for (var j = 0; j <= order2; j++) value += c[j] * basisX[j * width + begin];
                if (value < tMin) value = tMin;
                if (value > tMax) value = tMax;
                output[begin] = value * (colBleed[begin] * rowBleed);
            }
        }
    }

    /// <summary>
    /// Applies the horizontal kernel to a vertically smoothed row, writes 1 where the result is at
    /// least the threshold and 0 elsewhere, and returns the number of ones. row needs radius
    /// readable floats on both sides, which SmoothBand supplies as zero padding.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe int HorizontalCompareRow(float* row, float* taps, int radius,
        float* threshold, int width, byte* target)
    {
        var count = 0;
        var x = 0;
        fixed (ulong* expandBits = ExpandBits)
        if (Vector256.IsHardwareAccelerated)
        {
            var center = Vector256.Create(*taps);
            if (radius == 4)
            {
                var tap1 = Vector256.Create(taps[1]);
                var tap2 = Vector256.Create(taps[2]);
                var tap3 = Vector256.Create(taps[3]);
                var tap4 = Vector256.Create(taps[4]);
                for (; x + Vector256<float>.Count <= width; x += Vector256<float>.Count)
                {
                    var pointer = row + x;
                    Vector256<float> sum = Vector256.Load(pointer) * center;
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(pointer - 4) + Vector256.Load(pointer + 4), tap4, sum);
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(pointer - 3) + Vector256.Load(pointer + 3), tap3, sum);
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(pointer - 2) + Vector256.Load(pointer + 2), tap2, sum);
                    sum = Vector256.MultiplyAddEstimate(Vector256.Load(pointer - 1) + Vector256.Load(pointer + 1), tap1, sum);
                    var decision = Vector256.GreaterThanOrEqual(sum, Vector256.Load(threshold + x));
                    // The eight lane decisions form an eight-bit mask, which indexes ExpandBits
                    // for the store and gives the count through PopCount.
                    var indicators = Vector256.ExtractMostSignificantBits(decision);
                    Unsafe.WriteUnaligned(target + x, expandBits[indicators]);
                    count += BitOperations.PopCount(indicators);
                }
            }
            else for (; x + Vector256<float>.Count <= width; x += Vector256<float>.Count)
            {
                var pointer = row + x;
                Vector256<float> sum = Vector256.Load(pointer) * center;
                for (var k = radius; k >= 1; k--)
                    sum = Vector256.MultiplyAddEstimate(
                        Vector256.Load(pointer - k) + Vector256.Load(pointer + k), Vector256.Create(taps[k]), sum);
                var decision = Vector256.GreaterThanOrEqual(sum, Vector256.Load(threshold + x));
                var indicators = Vector256.ExtractMostSignificantBits(decision);
                Unsafe.WriteUnaligned(target + x, expandBits[indicators]);
                count += BitOperations.PopCount(indicators);
            }
        }
        for (; x < width; x++)
        {
            var sum = row[x] * *taps;
            for (var k = radius; k >= 1; k--) sum += (row[x - k] + row[x + k]) * taps[k];
            var value = (byte)(sum >= threshold[x] ? 1 : 0);
            target[x] = value;
            count += value;
        }
        return count;
    }

    /// <summary>
    /// Per-thread store of at most two 65536-entry count arrays. Rent hands back a stored array, or
    /// a new zeroed one, without clearing it, so any array passed to Return must already be all
    /// zero. A third returned array is simply not kept.
    /// </summary>
    private static class LevelCountCache
    {
        [ThreadStatic] private static int[]? s_first;
        [ThreadStatic] private static int[]? s_second;

        public static int[] Rent()
        {
            var counts = s_first;
            if (counts is not null)
            {
                s_first = null;
                return counts;
            }
            counts = s_second;
            if (counts is not null)
            {
                s_second = null;
                return counts;
            }
            return new int[Levels];
        }

        public static void Return(int[] counts)
        {
            if (s_first is null)
            {
                s_first = counts;
                return;
            }
            if (s_second is null) s_second = counts;
        }
    }

    /// <summary>
    /// Thread-local state for block counting: Block receives one block's counts at a time, and
    /// Finished accumulates all blocks of the thread. Lo greater than Hi marks that no block has
    /// been counted yet.
    /// </summary>
    private sealed class BlockWorker
    {
        public readonly int[] Block = LevelCountCache.Rent();
        public readonly int[] Finished = LevelCountCache.Rent();
        public int Lo = 65536, Hi = -1;
        public bool BlockDirty;
    }

    private sealed partial class Spline1D
    {
        /// <summary>
        /// Order is the spline degree and Coefficients the coefficient count used as the x stride.
        /// Fit is the square matrix solved against, OutBasis holds order + 1 basis values per
        /// output coordinate, and OutStart holds each coordinate's first coefficient index.
        /// </summary>
        public int Order, Coefficients;
        public double[] Fit = [], OutBasis = [];
        public int[] OutStart = [];

        /// <summary>
        /// Clamps arg into the knot span [t[order], t[length − order − 1]], where a full set of
        /// order + 1 basis functions is defined.
        /// </summary>
        private static double Clamp(double arg, double[] t, int order)
        {
            var lower = t[order];
            var upper = t[t.Length - order - 1];
            return arg < lower ? lower : arg > upper ? upper : arg;
        }

        /// <summary>
        /// Linear search for the interval l with t[l] ≤ arg &lt; t[l + 1]. It starts at order and
        /// stops at length − order − 2, so an arg at the right end falls into the last interval.
        /// </summary>
        private static int FindInterval(double[] t, int order, double arg)
        {
            var interval = order;
            var maximum = t.Length - order - 2;
            while (arg >= t[interval + 1] && interval != maximum) interval++;
            return interval;
        }
        /// <summary>
        /// Cox–de Boor recurrence: raises the degree one step at a time and leaves in h[0..order]
        /// the basis values that are non-zero on interval l. A zero-width knot span contributes 0
        /// instead of dividing by zero. Example: order 1, knots 0,0,1,1, l = 1 and arg 0.25 give h
        /// = 0.75, 0.25.
        /// </summary>
        private static void Basis(double[] t, int order, double arg, int l, Span<double> h)
        {
            // N_{0,0}
            Span<double> scratch = stackalloc double[order + 1];
            h[0] = 1;
            for (var p = 1; p <= order; p++)
            {
                for (var j = 0; j < p; j++) scratch[j] = h[j];
                h[0] = 0;
                for (var j = 1; j <= p; j++)
                {
                    var high = t[l + j]; var low = t[l + j - p];
                    if (high == low) h[j] = 0;
                    else
                    {
                        var scale = scratch[j - 1] / (high - low);
                        h[j - 1] += scale * (high - arg);
                        h[j] = scale * (arg - low);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Read-only bundle of everything a band needs, shared by all bands; the bands write disjoint
    /// mask rows.
    /// </summary>
    private sealed class SmoothContext(nint pixels, int width, int height, int bin, int outW,
        int radius, float[] taps, float[] rowBleed, float[] colBleed, float[] basisX,
        int[] segmentStart, int[] segmentCoefficient, double[] coefficients, Spline1D splineY,
        int orderX, int coefficientsX, double correction, float tMin, float tMax, byte[] mask)
    {
        public readonly nint Pixels = pixels;
        public readonly int Width = width, Height = height, Bin = bin, OutW = outW, Radius = radius;
        public readonly float[] Taps = taps;
        public readonly float[] RowBleed = rowBleed;
        public readonly float[] ColBleed = colBleed;
        public readonly float[] BasisX = basisX;
        public readonly int[] SegmentStart = segmentStart;
        public readonly int[] SegmentCoefficient = segmentCoefficient;
        public readonly double[] Coefficients = coefficients;
        public readonly Spline1D SplineY = splineY;
        public readonly int OrderX = orderX, CoefficientsX = coefficientsX;
        public readonly double Correction = correction;
        public readonly float TMin = tMin, TMax = tMax;
        public readonly byte[] Mask = mask;
    }

    /// <summary>
    /// Produces mask rows q0..q1 − 1. Each full-resolution row is smoothed vertically from a ring
    /// of converted source rows and given its threshold row, then smoothed horizontally and
    /// compared. With bin &gt; 1, the bin decision rows are reduced by majority into one mask row.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe long SmoothBand(SmoothContext ctx, int q0, int q1)
    {
        var width = ctx.Width;
        var height = ctx.Height;
        var bin = ctx.Bin;
        var radius = ctx.Radius;
        var outW = ctx.OutW;
        var span = 2 * radius + 1;
        var padded = width + 2 * radius;
        // Scratch layout: the span ring rows, one zero row, one padded row of width + 2·radius,
        // one threshold row, then ThresholdRow's collapsed coefficients.
        var scratchLength = span * width + width + padded + width + ctx.CoefficientsX;
        var scratch = ArrayPool<float>.Shared.Rent(scratchLength);
        // Holds bin rows of 0/1 decisions until ReduceBinned runs; it is not needed when bin is 1.
        byte[]? cleanUp = bin > 1 ? ArrayPool<byte>.Shared.Rent(bin * width) : null;
        var ringSlots = stackalloc int[span];
        // −1 marks a slot as holding no row, since no real row index is negative.
        for (var k = 0; k < span; k++) ringSlots[k] = -1;
        var win = stackalloc float*[span];
        var source = (ushort*)ctx.Pixels;
        long n = 0;
        try
        {
            fixed (float* scratchPtr = scratch)
            fixed (byte* cleanUpScratch = cleanUp)
            fixed (byte* mask = ctx.Mask)
            fixed (float* taps = ctx.Taps)
            fixed (float* colBleed = ctx.ColBleed)
            fixed (float* basisX = ctx.BasisX)
            {
                var ring = scratchPtr;
                var zeroRow = ring + span * width;
                var paddedRow = zeroRow + width;
                var vRow = paddedRow + radius;
                var thresholdRow = paddedRow + padded;
                var partialSums = thresholdRow + width;
                // Clears the zero row and the padded row together, as they are adjacent.
                // VerticalRow writes only the middle width floats, so the radius floats on each
                // side of vRow stay zero for the horizontal pass.
                new Span<float>(zeroRow, width + padded).Clear();
                // `ringSlots[k]` is derived from source rows modulo `span`; a bare
                // lookup of the requested index can therefore reuse a different row's
                // converted data.
                for (var q = q0; q < q1; q++)
                {
                    for (var ch = 0; ch < bin; ch++)
                    {
                        // Full-resolution row r of output row q; every r is below outH × bin,
                        // which is at most height.
                        var r = q * bin + ch;
                        for (var off = -radius; off <= radius; off++)
                        {
                            var i = r + off;
                            var rowPtr = zeroRow;
                            // Rows above or below the image read the zero row; this attenuation is
                            // what the bleed factors reproduce.
                            if ((uint)i < (uint)height)
                            {
                                // A window spans span consecutive rows, so i % span gives each of
                                // them its own slot, and moving r down by one row replaces only
                                // one slot. Example: span 9 and r = 20 use rows 16..24 in slots 7,
                                // 8, 0, …, 6.
                                var slot = i % span;
                                rowPtr = ring + (long)slot * width;
                                // Each band keeps its own ring, so rows near band boundaries are
                                // converted by both neighbouring bands.
                                if (ringSlots[slot] != i)
                                {
                                    ConvertRow(source + (long)i * width, rowPtr, width);
                                    ringSlots[slot] = i;
                                }
                            }
                            win[off + radius] = rowPtr;
                        }
                        VerticalRow(win, radius, taps, width, vRow);
                        // The threshold field is evaluated at the full-resolution row r, even when
                        // binning.
                        ThresholdRow(ctx, r, partialSums, basisX, colBleed, thresholdRow);
                        // With bin 1 the decisions go straight into mask row r; otherwise they go
                        // into row ch of the bin scratch.
                        var cleanRow = bin == 1
                            ? mask + (long)r * outW
                            : cleanUpScratch + ch * width;
                        var count = HorizontalCompareRow(vRow, taps, radius, thresholdRow, width, cleanRow);
                        // With bin > 1 the full-resolution count is dropped; the foreground count
                        // is the number of binned cells set to 1.
                        if (bin == 1) n += count;
                    }
                    if (bin > 1)
                        n += ReduceBinned(cleanUpScratch, width, bin, outW, mask + (long)q * outW);
                }
            }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(scratch);
            if (cleanUp is not null) ArrayPool<byte>.Shared.Return(cleanUp);
        }
        return n;
    }

    /// <summary>
    /// Reduces bin rows of 0/1 decisions to one mask row. A cell is 1 when at least half = ⌈bin²/2⌉
    /// of its bin × bin decisions are 1, so bin 2 needs 2 of 4 and bin 3 needs 5 of 9. Returns the
    /// number of cells set to 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe long ReduceBinned(byte* decisions, int width, int bin, int outW, byte* outRow)
    {
        long count = 0;
        var half = (bin * bin + 1) / 2;
        var block = 0;
        if (bin == 2 && Vector256.IsHardwareAccelerated)
        {
            // Adding the two rows of 0/1 decisions byte-wise leaves each
            // 16-bit lane holding one 2x2 block's two column sums; the block
            // is foreground when at least two of its four decisions are.
            var low = decisions;
            var high = decisions + width;
            var indicator = Vector256.Create((ushort)255);
            var majority = Vector256.Create((ushort)2);
            var one = Vector256.Create((ushort)1);
            for (; block + Vector256<ushort>.Count <= outW; block += Vector256<ushort>.Count)
            {
                // Byte sums of the two rows are 0..2 and cannot carry into the next byte, so each
                // 16-bit lane holds one cell's two column sums. Example: decisions 1,0 over 1,1
                // give bytes 2 and 1, a total of 3, so the cell is 1.
                var sum = (Vector256.Load(low + 2 * block) + Vector256.Load(high + 2 * block)).AsUInt16();
                // Low byte plus high byte is the cell's total, 0..4.
                var value = Vector256.GreaterThanOrEqual((sum & indicator) + (sum >> 8), majority);
                // Each all-ones lane becomes 1, and the sixteen 16-bit results are narrowed to
                // sixteen bytes, one per cell.
                Vector128.Store(Vector128.Narrow(
                    Vector256.GetLower(value & one), Vector256.GetUpper(value & one)), outRow + block);
                count += BitOperations.PopCount(Vector256.ExtractMostSignificantBits(value));
            }
        }
        // Remaining cells, and every cell for other bin sizes, are summed directly.
        for (; block < outW; block++)
        {
            var total = 0;
            for (var row = 0; row < bin; row++)
            {
                var source = decisions + row * width + block * bin;
                for (var x = 0; x < bin; x++) total += source[x];
            }
            var value = (byte)(total >= half ? 1 : 0);
            outRow[block] = value;
            count += value;
        }
        return count;
    }
}
