/*
 * Splits touching objects in a binary foreground mask into separately labeled cells. Holes up to a
 * size limit are filled, components are labeled from row runs, and oversized clumps can be cut out
 * and handed to a rescue callback. Each remaining component is flooded from shrunk distance maxima
 * by a marker watershed, then size filtering, hole filling of the labels and dense renumbering
 * follow. Nearly all scratch memory is rented from the shared array pools and returned through
 * Runs, Components, Buffers and the flood workspaces, so a rented array must not outlive its
 * owner. A separate binning step turns a label image into a reduced mask in which cells that share
 * an edge are parted by a gap.
 */
using System.Buffers;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace DORNEVIA.Seg;

[SkipLocalsInit]
public static partial class ShapeDeclump
{
    /// <summary>
    /// Returns a new label array as long as foreground, with 0 for background and 1..count for
    /// cells. Validate runs first, so a null mask, a length other than width times height, or
    /// diameters that are not positive and ordered throw before any work; a negative
    /// maximumClumpArea throws later, in ApplyWithClumpLimit.
    /// </summary>
    public static int[] Apply(byte[] foreground, int width, int height, int minimumDiameter, int maximumDiameter, out int count, Action<string, TimeSpan>? profiler = null, Action<FIVE.Geometry.RectangleF>? onSizeRejected = null, long maximumClumpArea = 0, Func<byte[], byte[]?>? rescueOversized = null, bool filterOnSize = true)
    {
        Validate(foreground, width, height, minimumDiameter, maximumDiameter);
        int[] result = new int[foreground.Length];
        ApplyWithClumpLimit(foreground, width, height, minimumDiameter, maximumDiameter, result, out count, profiler, onSizeRejected, maximumClumpArea, rescueOversized, filterOnSize);
        return result;
    }

    // As Apply followed by bin and carve: the full label image is pooled scratch and never surfaces.
    public static byte[] ApplyToForeground(byte[] foreground, int width, int height, int minimumDiameter, int maximumDiameter, int bin, out int count, Action<string, TimeSpan>? profiler = null, Action<FIVE.Geometry.RectangleF>? onSizeRejected = null, long maximumClumpArea = 0, Func<byte[], byte[]?>? rescueOversized = null, bool filterOnSize = true)
    {
        Validate(foreground, width, height, minimumDiameter, maximumDiameter);
        // The bin must leave at least one output row and column: for a 640 by 480 image, bins 1
        // through 480 pass, and the output is width/bin by height/bin.
        if (bin < 1 || bin > Math.Min(width, height))
        {
            throw new ArgumentOutOfRangeException(nameof(bin), "Invalid bin factor.");
        }
        // Rent may return a longer array holding old data; every stage below clears, writes and
        // reads only the first foreground.Length entries, so the extra tail never reaches the
        // mask.
        int[] labels = ArrayPool<int>.Shared.Rent(foreground.Length);
        try
        {
            // count is the number of cells in the full-resolution label image; carving below can
            // drop cells without changing it.
            ApplyWithClumpLimit(foreground, width, height, minimumDiameter, maximumDiameter, labels, out count, profiler, onSizeRejected, maximumClumpArea, rescueOversized, filterOnSize);
            var profilerTimer = Stopwatch.StartNew();
            byte[] result = ToForegroundCore(labels, width, height, bin);
            if (profiler != null)
            {
                profiler("bin and carve", profilerTimer.Elapsed);
            }
            return result;
        }
        finally
        {
            // The label scratch goes back to the pool in finally, also when labeling or carving
            // throws, so nothing may keep a reference to it past this method.
            ArrayPool<int>.Shared.Return(labels);
        }
    }

    /// <summary>
    /// Runs the pipeline once. When a clump limit and a rescue callback are both set and at least
    /// one clump was cut out, it passes a mask of the cut-out pixels to the callback, labels the
    /// mask it returns and appends those labels after the first pass's count.
    /// </summary>
    static void ApplyWithClumpLimit(byte[] foreground, int width, int height, int minimumDiameter, int maximumDiameter, int[] result, out int count, Action<string, TimeSpan>? profiler, Action<FIVE.Geometry.RectangleF>? onSizeRejected, long maximumClumpArea, Func<byte[], byte[]?>? rescueOversized, bool filterOnSize)
    {
        // Zero turns the limit off; negative values are refused rather than treated as off.
        if (maximumClumpArea < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumClumpArea), "The clump limit must be 0 (off) or positive.");
        }

        int pixelCount = foreground.Length;
        // The oversized mask is only needed when there is both a limit and a callback to take the
        // removed pixels; without it RemoveOversizedClumps just deletes them.
        byte[]? oversized = maximumClumpArea > 0 && rescueOversized != null ? ArrayPool<byte>.Shared.Rent(pixelCount) : null;
        try
        {
            if (oversized != null)
            {
                // Pooled arrays carry data from earlier renters and RemoveOversizedClumps only
                // writes ones, so the mask must start at zero.
                Array.Clear(oversized, 0, pixelCount);
            }
            // ApplyInto reports whether any clump was removed; with no removal, or no mask to
            // rescue, the first pass's labels and count are final.
            if (!ApplyInto(foreground, width, height, minimumDiameter, maximumDiameter, result, out count, profiler, null, true, onSizeRejected, maximumClumpArea, oversized, filterOnSize)
                || oversized == null)
            {
                return;
            }
            // The callback gets a fresh copy trimmed to pixelCount, so the pooled mask can be
            // returned in finally whatever the callback keeps.
            byte[]? rescue = rescueOversized!(oversized.AsSpan(0, pixelCount).ToArray());
            // A null result, one of the wrong length or one with no nonzero byte adds nothing, and
            // the first pass stands unchanged.
            if (rescue == null || rescue.Length != pixelCount || rescue.AsSpan(0, pixelCount).IndexOfAnyExcept((byte)0) < 0)
            {
                return;
            }

            int[] rescued = ArrayPool<int>.Shared.Rent(pixelCount);
            try
            {
                var profilerTimer = profiler == null ? null : Stopwatch.StartNew();
                // The rescue pass applies the same diameters, size filter and clump limit, but
                // with oversized left null. A clump that is still too large is therefore removed
                // and reported again rather than handed back to the callback. Its per-stage
                // timings are not reported; the whole pass is timed as one entry below.
                ApplyInto(rescue, width, height, minimumDiameter, maximumDiameter, rescued, out int rescuedCount, null, null, true, onSizeRejected, maximumClumpArea, null, filterOnSize);
                // Rescued labels are shifted past the first pass: with count 12, rescued label 1
                // becomes 13 and rescued label 3 becomes 15. A nonzero rescued pixel overwrites
                // whatever the first pass left there; zero rescued pixels leave the result alone.
                for (int index = 0; index < pixelCount; index++)
                {
                    if (rescued[index] != 0)
                    {
                        result[index] = rescued[index] + count;
                    }
                }
                count += rescuedCount;
                if (profiler != null)
                {
                    profiler("clump rescue", profilerTimer!.Elapsed);
                }
            }
            finally
            {
                ArrayPool<int>.Shared.Return(rescued);
            }
        }
        finally
        {
            if (oversized != null)
            {
                ArrayPool<byte>.Shared.Return(oversized);
            }
        }
    }

    // Internal full pipeline with selectable performance representation and optional stage captures.
    internal static int[] ApplyCore(byte[] foreground, int width, int height, int minimumDiameter, int maximumDiameter, out int count, Action<string, TimeSpan>? profiler, Action<string, Array, int, int>? stage, bool useFloatSplines = false)
    {
        // Unlike Apply, this path has no clump limit and no rescue, and always filters on size.
        // stage receives named snapshots of intermediate arrays, and useFloatSplines selects the
        // float instantiation of FindMaxima.
        Validate(foreground, width, height, minimumDiameter, maximumDiameter);
        int[] result = new int[foreground.Length];
        ApplyInto(foreground, width, height, minimumDiameter, maximumDiameter, result, out count, profiler, stage, useFloatSplines);
        return result;
    }

    static void Validate(byte[] foreground, int width, int height, int minimumDiameter, int maximumDiameter)
    {
        ArgumentNullException.ThrowIfNull(foreground);
        // The checked multiplication throws OverflowException when width times height exceeds int
        // range, instead of wrapping to a value that could match the array length.
        if (width < 1 || height < 1 || foreground.Length != checked(width * height))
        { throw new ArgumentException("Foreground dimensions do not match."); }
        // Diameters are in pixels; equal minimum and maximum diameters are allowed.
        if (minimumDiameter < 1 || maximumDiameter < minimumDiameter)
        { throw new ArgumentOutOfRangeException(nameof(minimumDiameter), "Diameters must be positive and ordered."); }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static bool ApplyInto(byte[] foreground, int width, int height, int minimumDiameter, int maximumDiameter, int[] result, out int count, Action<string, TimeSpan>? profiler, Action<string, Array, int, int>? stage, bool useFloatSplines, Action<FIVE.Geometry.RectangleF>? onSizeRejected = null, long maximumClumpArea = 0, byte[]? oversized = null, bool filterOnSize = true)
    {
        int nPixels = foreground.Length;
        using var ws = new Buffers();
        using var fillRuns = new Runs();
        var timer = Stopwatch.StartNew();

        byte[] filled = ws.Bytes(nPixels);
        CopyAsBinary(foreground, filled, nPixels);
        // Holes are filled in the working mask before labeling, with a limit of maximumDiameter
        // squared pixels. For a maximum diameter of 20, enclosed holes of fewer than 400 pixels
        // are filled, while larger ones and any that touch the image border stay background.
        FillHolesBinary(filled, width, height, (double)maximumDiameter * maximumDiameter, fillRuns);
        if (stage != null) { stage("filled", filled, width, height); }

        int[] labels = ws.Ints(nPixels);
        var components = LabelComponents(filled, width, height, labels);
        try
        {
            // The removal pass clears pixels from filled and marks them in oversized, but leaves
            // components describing the old mask.
            bool removedClump = maximumClumpArea > 0 && RemoveOversizedClumps(components, filled, width, maximumClumpArea, oversized, onSizeRejected);
            if (removedClump)
            {
                // components is disposed and nulled before relabeling. Components.Dispose does not
                // clear its fields, so if LabelComponents threw here, finally would otherwise
                // return the same pooled arrays a second time.
                components.Dispose();
                components = null;
                // Relabeling makes the runs, bounding boxes and numbering match the mask without
                // the removed clumps, leaving no gaps in the numbers.
                components = LabelComponents(filled, width, height, labels);
            }
            // Report hands each stage name the time since the previous report and restarts the
            // timer, so each profiler entry covers one stage only.
            ApplyComponents(filled, labels, components!, width, height, minimumDiameter, maximumDiameter, result, out count, ws, fillRuns, name =>
            {
                profiler?.Invoke(name, timer.Elapsed);
                timer.Restart();
            }, stage, useFloatSplines, onSizeRejected, filterOnSize);
            // The return value tells ApplyWithClumpLimit whether a rescue pass can have anything
            // to work on.
            return removedClump;
        }
        finally
        {
            components?.Dispose();
        }
    }

    /// <summary>
    /// Deletes from filled every component whose pixel count exceeds maximumClumpArea, reports its
    /// bounding box, and marks its pixels with ones in oversized when a mask is given. Returns true
    /// if at least one component was removed; components itself is not updated.
    /// </summary>
    static bool RemoveOversizedClumps(Components components, byte[] filled, int width, long maximumClumpArea, byte[]? oversized, Action<FIVE.Geometry.RectangleF>? onSizeRejected)
    {
        bool removed = false;
        Runs runs = components.Runs;
        for (int label = 1; label <= components.Count; label++)
        {
            // The limit is inclusive: with a limit of 5000, a component of exactly 5000 pixels
            // stays and one of 5001 goes.
            if (components.Pixels[label] <= maximumClumpArea)
            {
                continue;
            }
            removed = true;
            if (onSizeRejected != null)
            {
                // Bounds are inclusive pixel extents, so a component spanning columns 10 through
                // 19 gives a width of 10.
                onSizeRejected(new FIVE.Geometry.RectangleF(
                    components.MinX[label],
                    components.MinY[label],
                    components.MaxX[label] - components.MinX[label] + 1,
                    components.MaxY[label] - components.MinY[label] + 1));
            }

            // RunOrder from RunFirst[label] up to RunFirst[label + 1] lists this component's runs,
            // so only its own pixels are touched.
            for (int listed = components.RunFirst[label]; listed < components.RunFirst[label + 1]; listed++)
            {
                int run = components.RunOrder[listed];
                int start = runs.Row[run] * width + runs.Start[run];
                int length = runs.End[run] - runs.Start[run];
                filled.AsSpan(start, length).Clear();
                oversized?.AsSpan(start, length).Fill(1);
            }
        }
        return removed;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void ApplyComponents(byte[] filled, int[] labels, Components components, int width, int height, int minimumDiameter, int maximumDiameter, int[] result, out int count, Buffers buffers, Runs runs, Action<string> Report, Action<string, Array, int, int>? stage, bool useFloatSplines, Action<FIVE.Geometry.RectangleF>? onSizeRejected, bool filterOnSize)
    {
        int n = width * height;
        // With no components the result is simply cleared. When stage is set, the full pipeline
        // still runs so that each capture is produced, even for an empty image.
        if (components.Count == 0 && stage == null)
        {
            count = 0;
            Array.Clear(result, 0, n);
            return;
        }
        if (stage != null) { stage("labeled", labels, width, height); }
        Report("fill and label");

        var distance = buffers.Doubles(n);
        // Distances are computed per component or globally, whichever DistanceInComponents judges
        // cheaper.
        DistanceInComponents(filled, labels, components, width, height, distance, buffers);
        var noise = GetNoise(n);
        // GetNoise returns a shared cached array at least n long whose values are the same on
        // every call, so the output is repeatable for the same input. The value AddNoise returns
        // is passed to Watershed as its maximum.
        double maximum = AddNoise(distance, noise, n);
        if (stage != null) { stage("dist", distance, width, height); }
        Report("distance and noise");

        // The type argument picks the float or double instantiation of FindMaxima; the distance
        // map passed in is double either way.
        var maxima = useFloatSplines
            ? FindMaxima<float>(distance, labels, width, height, minimumDiameter, buffers, Report, stage)
            : FindMaxima<double>(distance, labels, width, height, minimumDiameter, buffers, Report, stage);
        // Each maximum patch is thinned in place by the shrink tables before LabelRuns turns it
        // into markers.
        Shrink(maxima, width, height);
        if (stage != null) { stage("shrunk", maxima, width, height); }
        Report("maxima");

        using var markers = new Runs();
        // Maxima that touch, diagonals included, merge into one marker region. markerCount is the
        // number of marker regions and so the largest label the watershed can write, which
        // FilterFillAndRelabel uses to size its lookups.
        int markerCount = LabelRuns(maxima, width, height, result, markers);
        Watershed(distance, maximum, labels, components, markers, result, width, height);
        if (stage != null) { stage("watershed", result, width, height); }
        Report("watershed");
        FilterFillAndRelabel(result, width, height, components, markerCount, minimumDiameter, maximumDiameter, runs, out count, onSizeRejected, filterOnSize);
        if (stage != null) { stage("final", result, width, height); }
        Report("filter and fill");
    }

    // Object sizes are counted from label streaks within the component runs.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void FilterFillAndRelabel(int[] result, int width, int height, Components components, int markerCount, int minimumDiameter, int maximumDiameter, Runs runs, out int count, Action<FIVE.Geometry.RectangleF>? onSizeRejected, bool filterOnSize)
    {
        // sizes is indexed by watershed label 0..markerCount; later the same array is reused as
        // the old-to-new label map.
        int[] sizes = ArrayPool<int>.Shared.Rent(markerCount + 1);
        try
        {
            Array.Clear(sizes, 0, markerCount + 1);
            // Walking the component runs reaches every labeled pixel, because Watershed writes
            // labels only inside components and zeroes markers that fall outside them.
            Runs watershed = components.Runs;
            for (int index = 0; index < watershed.Count; index++)
            {
                int rowStart = watershed.Row[index] * width;
                Span<int> pixels = result.AsSpan(rowStart + watershed.Start[index], watershed.End[index] - watershed.Start[index]);
                for (int offset = 0; offset < pixels.Length;)
                {
                    int label = pixels[offset];
                    // IndexOfAnyExcept gives the length of the current label's streak; -1 means
                    // the streak runs to the end of the run.
                    int length = pixels.Slice(offset).IndexOfAnyExcept(label);
                    if (length < 0)
                    { length = pixels.Length - offset; }
                    // Zero streaks inside components, where no marker reached, add to sizes[0],
                    // which is never tested.
                    sizes[label] += length;
                    offset += length;
                }
            }
            // The limits are the areas of disks with the given diameters. A minimum diameter of 8
            // gives 50.27, so a 50-pixel cell is dropped and a 51-pixel one kept. With
            // filterOnSize off, the bounds are 0 and infinity and nothing is dropped.
            double minimumArea = filterOnSize ? Math.PI * minimumDiameter * minimumDiameter / 4.0 : 0.0;
            double maximumArea = filterOnSize ? Math.PI * maximumDiameter * maximumDiameter / 4.0 : double.PositiveInfinity;
            // Rejected cells are collected per label, so each is reported once with the union of
            // all its streak rectangles rather than once per streak.
            var rejectedBounds = onSizeRejected == null ? null : new Dictionary<int, FIVE.Geometry.RectangleF>();
            for (int index = 0; index < watershed.Count; index++)
            {
                int rowStart = watershed.Row[index] * width;
                Span<int> pixels = result.AsSpan(rowStart + watershed.Start[index], watershed.End[index] - watershed.Start[index]);
                for (int offset = 0; offset < pixels.Length;)
                {
                    int label = pixels[offset];
                    int length = pixels.Slice(offset).IndexOfAnyExcept(label);
                    if (length < 0)
                    { length = pixels.Length - offset; }
                    // All sizes were counted in the first loop, so clearing streaks here does not
                    // change any later test.
                    if (label != 0 && (sizes[label] < minimumArea || sizes[label] > maximumArea))
                    {
                        if (rejectedBounds != null)
                        {
                            // Each streak is one row high: a streak in row 7 starting at x 3 with
                            // length 4 covers left 3, top 7, right 7 and bottom 8.
                            float left = watershed.Start[index] + offset;
                            float top = watershed.Row[index];
                            float right = left + length;
                            float bottom = top + 1;
                            if (rejectedBounds.TryGetValue(label, out FIVE.Geometry.RectangleF existing))
                            {
                                left = Math.Min(left, existing.Left);
                                top = Math.Min(top, existing.Top);
                                right = Math.Max(right, existing.Right);
                                bottom = Math.Max(bottom, existing.Bottom);
                            }
                            rejectedBounds[label] = new FIVE.Geometry.RectangleF(left, top, right - left, bottom - top);
                        }
                        pixels.Slice(offset, length).Clear();
                    }
                    offset += length;
                }
            }
            if (rejectedBounds != null)
            {
                foreach (FIVE.Geometry.RectangleF bounds in rejectedBounds.Values)
                {
                    onSizeRejected!(bounds);
                }
            }

            // The filtered label image is split again into full-row runs, zero runs included,
            // because FillHolesCore works on a complete partition of each row.
            ExtractRuns(result, width, height, runs);
            int[] fill = ArrayPool<int>.Shared.Rent(Math.Max(1, runs.Count));
            try
            {
                int maximum = 0;
                for (int index = 0; index < runs.Count; index++) { maximum = Math.Max(maximum, runs.Value[index]); }
                // With no size limit, every background region that touches no border and is
                // enclosed by a single label takes that label; this can also take in gaps left by
                // rejected cells. An image with no labels left skips the step.
                bool any = maximum != 0 && FillHolesCore(runs, width, height, maximum, double.PositiveInfinity, fill);
                // When nothing changed, fill may hold incomplete data, so it is replaced by the
                // current run values before renumbering reads it.
                if (!any) { runs.Value.AsSpan(0, runs.Count).CopyTo(fill); }

                // Renumber the surviving labels densely from 1.
                Array.Clear(sizes, 0, markerCount + 1);
                // Marks which old labels still appear after filling; every fill value is an old
                // label no larger than markerCount.
                for (int index = 0; index < runs.Count; index++)
                {
                    if (fill[index] != 0) { sizes[fill[index]] = 1; }
                }
                count = 0;
                // Surviving labels are numbered in increasing order: if only 2 and 5 remain, 2
                // becomes 1, 5 becomes 2 and count is 2.
                for (int label = 1; label <= markerCount; label++)
                {
                    if (sizes[label] != 0) { sizes[label] = ++count; }
                }
                sizes[0] = 0;
                // Only runs whose label actually changes, through filling or renumbering, are
                // rewritten.
                for (int index = 0; index < runs.Count; index++)
                {
                    int dense = sizes[fill[index]];
                    if (dense != runs.Value[index])
                    {
                        result.AsSpan(runs.Row[index] * width + runs.Start[index], runs.End[index] - runs.Start[index]).Fill(dense);
                    }
                }
            }
            finally { ArrayPool<int>.Shared.Return(fill); }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(sizes);
        }
    }

    // ---------- carve: binning preserving cells ----------

    public static byte[] ToForeground(int[] labels, int width, int height, int bin)
    {
        ArgumentNullException.ThrowIfNull(labels);
        // Same rules as ApplyToForeground: width and height are positive, labels is exactly width
        // times height, and the bin leaves at least one output row and column.
        if (width < 1 || height < 1 || labels.Length != checked(width * height) || bin < 1 || bin > Math.Min(width, height))
        {
            throw new ArgumentException("Invalid label dimensions or bin factor.");
        }
        return ToForegroundCore(labels, width, height, bin);
    }

    // The reduced array is scratch: only the final mask is returned.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static byte[] ToForegroundCore(int[] labels, int width, int height, int bin)
    {
        // Integer division drops edge pixels that do not fill a whole bin: a width of 101 with bin
        // 2 gives 50 columns, and column 100 is ignored.
        int w = width / bin, h = height / bin;
        int[] reduced = ArrayPool<int>.Shared.Rent(Math.Max(1, w * h));
        try
        {
            // Bin 2 reduces one row per task with the vectorized reducer; every other bin is
            // reduced serially.
            if (bin == 2) { Parallel.For(0, h, y => ReduceRowBin2(labels, width, reduced, w, y)); }
            else
            {
                ReduceGeneral(labels, width, reduced, w, h, bin);
            }

            var output = new byte[w * h];
            // Carving keeps a pixel only when none of its four direct neighbors holds a smaller
            // nonzero label. Where two cells share an edge, the one with the larger label loses
            // its border pixels. In a single row, 3 3 5 5 becomes 1 1 0 1. Diagonal contact is not
            // tested.
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, value = reduced[i];
                    if (value == 0) { continue; }
                    bool touches =
                        (x > 0 && reduced[i - 1] > 0 && reduced[i - 1] < value) ||
                        (x + 1 < w && reduced[i + 1] > 0 && reduced[i + 1] < value) ||
                        (y > 0 && reduced[i - w] > 0 && reduced[i - w] < value) ||
                        (y + 1 < h && reduced[i + w] > 0 && reduced[i + w] < value);
                    if (!touches) { output[i] = 1; }
                }
            });
            return output;
        }
        finally { ArrayPool<int>.Shared.Return(reduced); }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void ReduceRowBin2(int[] labels, int width, int[] reduced, int w, int y)
    {
        fixed (int* source = labels, target = reduced)
        {
            // Output row y draws on source rows 2y and 2y + 1; the x loop is bounded by w, so an
            // odd last column or row of the source is never read.
            int* row0 = source + 2 * y * width, row1 = row0 + width, output = target + y * w;
            int x = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                // Each step covers four output pixels, which need eight source ints per row, one
                // 256-bit vector; the bound x + 4 <= w keeps both loads inside the source rows.
                for (; x + 4 <= w; x += 4)
                {
                    Vector256<int> anyLabel = Vector256.Load(row0 + 2 * x) | Vector256.Load(row1 + 2 * x);
                    // When all eight source pixels are zero, the four outputs are zero and the
                    // vote is skipped; a 128-bit store writes exactly four ints.
                    if (anyLabel == default)
                    {
                        Vector128.Store(default(Vector128<int>), output + x);
                        continue;
                    }
                    for (int offset = x; offset < x + 4; offset++)
                    {
                        output[offset] = Vote4(row0[2 * offset], row0[2 * offset + 1], row1[2 * offset], row1[2 * offset + 1]);
                    }
                }
            }
            // Leftover columns use the scalar vote, as do all columns when 256-bit vectors are not
            // accelerated.
            for (; x < w; x++)
            {
                output[x] = Vote4(row0[2 * x], row0[2 * x + 1], row1[2 * x], row1[2 * x + 1]);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int Vote4(int a, int b, int c, int d)
    {
        if ((a | b | c | d) == 0) { return 0; }
        if (a == b && b == c && c == d) { return a; }
        if ((a != 0 ? 1 : 0) + (b != 0 ? 1 : 0) + (c != 0 ? 1 : 0) + (d != 0 ? 1 : 0) < 2) { return 0; }
        int best = 0, bestCount = 0;
        void Consider(int value)
        {
            if (value == 0) { return; }
            int count = (a == value ? 1 : 0) + (b == value ? 1 : 0) + (c == value ? 1 : 0) + (d == value ? 1 : 0);
            // A label that appears twice is considered twice with the same count; the comparison
            // keeps the highest count and, on ties, the smaller label.
            if (count > bestCount || (count == bestCount && value < best)) { bestCount = count; best = value; }
        }
        Consider(a); Consider(b); Consider(c); Consider(d);
        return best;
    }

    static void ReduceGeneral(int[] labels, int width, int[] reduced, int w, int h, int bin)
    {
        // checked makes an overflowing bin squared throw instead of sizing the scratch wrongly.
        int scratchSize = checked(bin * bin);
        // Up to 256 ints, that is bins of at most 16, the scratch lives on the stack; larger bins
        // rent it from the pool.
        int[]? rented = scratchSize <= 256 ? null : ArrayPool<int>.Shared.Rent(scratchSize);
        try
        {
            Span<int> scratch = rented == null ? stackalloc int[scratchSize] : rented.AsSpan(0, scratchSize);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int count = 0;
                    for (int yy = 0; yy < bin; yy++)
                    {
                        for (int xx = 0; xx < bin; xx++)
                        {
                            int label = labels[(y * bin + yy) * width + x * bin + xx];
                            if (label > 0) { scratch[count++] = label; }
                        }
                    }
                    // At least half the block, rounded up, must be labeled: 5 of 9 pixels with bin
                    // 3, and 2 of 4 with bin 2, which matches Vote4.
                    if (count < (scratch.Length + 1) / 2)
                    {
                        reduced[y * w + x] = 0; continue;
                    }
                    // Sorting groups equal labels so the longest group is found in one pass; the
                    // strict comparison keeps the first, smallest label on ties, again matching
                    // Vote4.
                    scratch[..count].Sort();
                    int best = 0, bestLabel = 0;
                    for (int index = 0; index < count;)
                    {
                        int start = index, value = scratch[index];
                        while (index < count && scratch[index] == value) { index++; }
                        if (index - start > best) { best = index - start; bestLabel = value; }
                    }
                    reduced[y * w + x] = bestLabel;
                }
            }
        }
        finally { if (rented != null) { ArrayPool<int>.Shared.Return(rented); } }
    }

    // ---------- connected runs ----------

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void ExtractRuns(int[] image, int w, int h, Runs runs)
    {
        // Splits every row into maximal runs of equal value, background included, so a row's runs
        // cover it from 0 to w without gaps and neighboring runs differ in value.
        runs.Reset(h);
        for (int row = 0; row < h; row++)
        {
            // Together with the sentinel RowFirst[h] written after the loop, the runs of row r are
            // those from RowFirst[r] up to RowFirst[r + 1].
            runs.RowFirst[row] = runs.Count;
            ReadOnlySpan<int> line = image.AsSpan(row * w, w);
            for (int x = 0; x < w;)
            {
                int value = line[x];
                int length = line.Slice(x).IndexOfAnyExcept(value);
                if (length < 0) { length = w - x; }
                runs.Add(row, x, x + length, value);
                x += length;
            }
        }
        runs.RowFirst[h] = runs.Count;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void ExtractRuns(byte[] mask, int w, int h, Runs runs)
    {
        // Byte version of the same partition: nonzero bytes form runs of value 1 and zero bytes
        // runs of value 0; the actual nonzero values are not kept.
        runs.Reset(h);
        for (int row = 0; row < h; row++)
        {
            runs.RowFirst[row] = runs.Count;
            ReadOnlySpan<byte> line = mask.AsSpan(row * w, w);
            for (int x = 0; x < w;)
            {
                bool set = line[x] != 0;
                int length = set ? line.Slice(x).IndexOf((byte)0) : line.Slice(x).IndexOfAnyExcept((byte)0);
                if (length < 0) { length = w - x; }
                runs.Add(row, x, x + length, set ? 1 : 0);
                x += length;
            }
        }
        runs.RowFirst[h] = runs.Count;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void ExtractForegroundRuns(byte[] mask, int w, int h, Runs runs)
    {
        // Only nonzero stretches become runs, each holding 1 until NumberForegroundRuns overwrites
        // it; rows with no foreground still get a RowFirst entry with an empty range.
        runs.Reset(h);
        for (int row = 0; row < h; row++)
        {
            runs.RowFirst[row] = runs.Count;
            ReadOnlySpan<byte> line = mask.AsSpan(row * w, w);
            for (int x = 0; x < w;)
            {
                int skip = line.Slice(x).IndexOfAnyExcept((byte)0);
                if (skip < 0) { break; }
                x += skip;
                int length = line.Slice(x).IndexOf((byte)0);
                if (length < 0) { length = w - x; }
                runs.Add(row, x, x + length, 1);
                x += length;
            }
        }
        runs.RowFirst[h] = runs.Count;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void Union(int[] parent, int a, int b)
    {
        a = Find(parent, a);
        b = Find(parent, b);
        if (a == b) { return; }
        // The smaller index always becomes the root, so each set's root is its lowest run index.
        if (a < b) { parent[b] = a; }
        else { parent[a] = b; }
    }

    /// <summary>
    /// Holds horizontal runs as parallel pooled arrays (Row, Start, End with End exclusive, and
    /// Value), in row order and by increasing Start within a row. Count is the number of valid
    /// entries; anything past it is stale pooled data.
    /// </summary>
    sealed class Runs : IDisposable
    {
        public int[] Row = [], Start = [], End = [], Value = [], RowFirst = [];
        public int Count;

        /// <summary>
        /// Reset empties the list but keeps the run arrays' capacity; RowFirst must hold height + 1
        /// entries for the sentinel and is reallocated only when too short.
        /// </summary>
        public void Reset(int height)
        {
            Count = 0;
            if (RowFirst.Length < height + 1)
            {
                if (RowFirst.Length != 0) { ArrayPool<int>.Shared.Return(RowFirst); }
                RowFirst = ArrayPool<int>.Shared.Rent(height + 1);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(int row, int start, int end, int value)
        {
            if (Count == Row.Length) { Grow(); }
            Row[Count] = row; Start[Count] = start; End[Count] = end; Value[Count] = value; Count++;
        }

        void Grow()
        {
            int size = Math.Max(4096, Row.Length * 2);
            Resize(ref Row, size); Resize(ref Start, size); Resize(ref End, size); Resize(ref Value, size);
        }

        void Resize(ref int[] array, int size)
        {
            var next = ArrayPool<int>.Shared.Rent(size);
            // Only the Count valid entries are copied; the initial empty arrays are not returned,
            // because they never came from the pool.
            array.AsSpan(0, Count).CopyTo(next);
            if (array.Length != 0) { ArrayPool<int>.Shared.Return(array); }
            array = next;
        }

        /// <summary>
        /// Returns every rented array and resets the fields to empty arrays, so a second Dispose
        /// finds nothing to return.
        /// </summary>
        public void Dispose()
        {
            foreach (var array in new[] { Row, Start, End, Value, RowFirst })
            {
                if (array.Length != 0) { ArrayPool<int>.Shared.Return(array); }
            }
            Row = Start = End = Value = RowFirst = [];
        }
    }

    /// <summary>
    /// Describes labeled regions 1..Count, with slot 0 for background: inclusive bounding boxes,
    /// pixel counts, and RunFirst with RunOrder, which list each region's run indices from
    /// RunOrder[RunFirst[label]] up to RunOrder[RunFirst[label + 1]]. It owns its Runs and disposes
    /// them together with its arrays.
    /// </summary>
    sealed class Components : IDisposable
    {
        public int Count;
        public Runs Runs = null!;
        public int[] MinX = null!, MaxX = null!, MinY = null!, MaxY = null!, Pixels = null!, RunFirst = null!, RunOrder = null!;

        public void Dispose()
        {
            foreach (var array in new[] { MinX, MaxX, MinY, MaxY, Pixels, RunFirst, RunOrder })
            {
                if (array != null && array.Length != 0) { ArrayPool<int>.Shared.Return(array); }
            }
            Runs?.Dispose();
        }
    }

    /// <summary>
    /// Joins foreground runs of neighboring rows with union-find, writes a component number into
    /// each run's Value, and returns the number of components. Runs join when they overlap or touch
    /// only at a corner, so components are 8-connected: a run covering x 2 to 4 joins a run
    /// starting at x 5 in the next row.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static int NumberForegroundRuns(Runs runs, int h)
    {
        int count = runs.Count;
        if (count == 0) { return 0; }
        int[] parent = ArrayPool<int>.Shared.Rent(count), label = ArrayPool<int>.Shared.Rent(count);
        try
        {
            for (int i = 0; i < count; i++) { parent[i] = i; label[i] = 0; }
            for (int row = 1; row < h; row++)
            {
                int previous = runs.RowFirst[row - 1], previousEnd = runs.RowFirst[row];
                int current = runs.RowFirst[row], currentEnd = runs.RowFirst[row + 1];
                while (current < currentEnd)
                {
                    // Both rows are sorted by Start, so previous only moves forward: a run that
                    // ends before the current run's diagonal reach cannot touch any later run of
                    // this row either.
                    while (previous < previousEnd && runs.End[previous] < runs.Start[current]) { previous++; }
                    // The inner loop does not move previous, so a run above that spans two runs
                    // below is joined to both.
                    for (int other = previous; other < previousEnd && runs.Start[other] <= runs.End[current]; other++)
                    {
                        Union(parent, other, current);
                    }
                    current++;
                }
            }
            int next = 0;
            for (int index = 0; index < count; index++)
            {
                // A number is handed out the first time a set is met while scanning runs in raster
                // order, so component numbers follow the position of each component's first run.
                int root = Find(parent, index);
                if (label[root] == 0) { label[root] = ++next; }
                runs.Value[index] = label[root];
            }
            return next;
        }
        finally
        {
            ArrayPool<int>.Shared.Return(parent);
            ArrayPool<int>.Shared.Return(label);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static int LabelRuns(byte[] mask, int w, int h, int[] output, Runs runs)
    {
        ExtractForegroundRuns(mask, w, h, runs);
        int regions = NumberForegroundRuns(runs, h);
        // The output is cleared first, because the pooled array may hold earlier labels and only
        // foreground runs are written.
        Array.Clear(output, 0, w * h);
        for (int index = 0; index < runs.Count; index++)
        {
            output.AsSpan(runs.Row[index] * w + runs.Start[index], runs.End[index] - runs.Start[index]).Fill(runs.Value[index]);
        }
        return regions;
    }

    /// <summary>
    /// Labels mask into output and builds the Components summary from the same runs; the returned
    /// object owns those runs, and the caller must dispose it to return the pooled arrays.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static Components LabelComponents(byte[] mask, int w, int h, int[] output)
    {
        var runs = new Runs();
        int count = LabelRuns(mask, w, h, output, runs);
        var result = new Components
        {
            Count = count,
            Runs = runs,
            MinX = ArrayPool<int>.Shared.Rent(count + 1),
            MaxX = ArrayPool<int>.Shared.Rent(count + 1),
            MinY = ArrayPool<int>.Shared.Rent(count + 1),
            MaxY = ArrayPool<int>.Shared.Rent(count + 1),
            Pixels = ArrayPool<int>.Shared.Rent(count + 1),
            RunFirst = ArrayPool<int>.Shared.Rent(count + 2),
            RunOrder = ArrayPool<int>.Shared.Rent(Math.Max(1, runs.Count))
        };
        for (int label = 0; label <= count; label++)
        {
            // Minimums start at the image size and maximums at -1, so the first run of each label
            // sets both; slot 0 is initialized too, though no run carries label 0.
            result.MinX[label] = w; result.MaxX[label] = -1;
            result.MinY[label] = h; result.MaxY[label] = -1;
            result.Pixels[label] = 0;
        }
        Array.Clear(result.RunFirst, 0, count + 2);
        for (int index = 0; index < runs.Count; index++)
        {
            int label = runs.Value[index];
            result.MinX[label] = Math.Min(result.MinX[label], runs.Start[index]);
            result.MaxX[label] = Math.Max(result.MaxX[label], runs.End[index] - 1);
            result.MinY[label] = Math.Min(result.MinY[label], runs.Row[index]);
            result.MaxY[label] = Math.Max(result.MaxY[label], runs.Row[index]);
            result.Pixels[label] += runs.End[index] - runs.Start[index];
            result.RunFirst[label + 1]++;
        }
        // Counting sort: after this prefix sum, RunFirst[label] is where the label's runs begin in
        // RunOrder. With run labels 1, 2, 1, the counts [0, 0, 2, 1] become [0, 0, 2, 3], and
        // RunOrder becomes 0, 2, 1, keeping raster order within each label.
        for (int label = 1; label <= count + 1; label++) { result.RunFirst[label] += result.RunFirst[label - 1]; }
        int[] next = ArrayPool<int>.Shared.Rent(count + 1);
        try
        {
            Array.Copy(result.RunFirst, next, count + 1);
            for (int index = 0; index < runs.Count; index++)
            {
                result.RunOrder[next[runs.Value[index]]++] = index;
            }
        }
        finally { ArrayPool<int>.Shared.Return(next); }
        return result;
    }

    // ---------- hole filling ----------

    // Undirected region adjacency, deduplicated through an open-addressing key table.
    struct EdgeList : IDisposable
    {
        /// <summary>
        /// Count is the number of directed edges stored; each new undirected pair adds two.
        /// </summary>
        public int Count;
        int[] from;
        int[] to;
        /// <summary>
        /// A key packs a directed pair, the first label in the high 32 bits and the second in the
        /// low 32; 0 marks an empty slot.
        /// </summary>
        long[] keys;
        int mask;

        public void Init(int runs)
        {
            Count = 0;
            // Edge capacity starts at a quarter of the run count, at least 1024. The key table is
            // the next power of two at or above twice that, so mask can replace a modulo.
            int size = Math.Max(1024, runs / 4);
            from = ArrayPool<int>.Shared.Rent(size);
            to = ArrayPool<int>.Shared.Rent(size);
            int tableSize = (int)BitOperations.RoundUpToPowerOf2((uint)(size * 2));
            keys = ArrayPool<long>.Shared.Rent(tableSize);
            Array.Clear(keys, 0, tableSize);
            mask = tableSize - 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddPair(int a, int b)
        {
            // Self-pairs are dropped, so the pair (0, 0), whose key would be 0, is never stored
            // and cannot be mistaken for an empty slot.
            if (a == b) { return; }
            // Both directions are stored together, so when (a, b) is new, (b, a) is new as well
            // and the second Insert's result need not be checked.
            if (Insert((long)a << 32 | (uint)b))
            {
                Append(a, b);
                Insert((long)b << 32 | (uint)a);
                Append(b, a);
            }
        }

        bool Insert(long key)
        {
            // Multiplicative hashing: the key is multiplied by a fixed odd 64-bit constant, and
            // the top 24 bits of the product, masked to the table size, pick the slot.
            int slot = (int)((ulong)key * 0x9E3779B97F4A7C15UL >> 40) & mask;
            while (true)
            {
                long existing = keys[slot];
                if (existing == key) { return false; }
                if (existing == 0)
                {
                    keys[slot] = key;
                    return true;
                }
                // Linear probing moves to the next slot and wraps at the end; Rehash keeps the
                // table at most half full, so an empty slot is always found.
                slot = (slot + 1) & mask;
            }
        }

        void Append(int a, int b)
        {
            if (Count == from.Length)
            {
                int size = from.Length * 2;
                int[] nextFrom = ArrayPool<int>.Shared.Rent(size);
                int[] nextTo = ArrayPool<int>.Shared.Rent(size);
                from.AsSpan(0, Count).CopyTo(nextFrom);
                to.AsSpan(0, Count).CopyTo(nextTo);
                ArrayPool<int>.Shared.Return(from);
                ArrayPool<int>.Shared.Return(to);
                from = nextFrom;
                to = nextTo;
            }
            from[Count] = a;
            to[Count] = b;
            Count++;
            // One key is stored per appended edge, so Count also counts keys, and the table
            // doubles once half its slots are used: with 2048 slots, at 1024 keys.
            if (Count * 2 > mask) { Rehash(); }
        }

        void Rehash()
        {
            long[] previous = keys;
            int previousSize = mask + 1;
            int size = previousSize * 2;
            keys = ArrayPool<long>.Shared.Rent(size);
            Array.Clear(keys, 0, size);
            mask = size - 1;
            for (int index = 0; index < previousSize; index++)
            {
                if (previous[index] != 0) { Insert(previous[index]); }
            }
            ArrayPool<long>.Shared.Return(previous);
        }

        /// <summary>
        /// Converts the edges into compressed rows: the neighbors of region r are
        /// adjacency[offsets[r]] up to adjacency[offsets[r + 1]]. Regions are numbered 1..regions,
        /// offsets needs regions + 2 entries, and adjacency needs Count entries.
        /// </summary>
        public void ToCsr(int regions, int[] offsets, int[] adjacency)
        {
            Array.Clear(offsets, 0, regions + 2);
            for (int index = 0; index < Count; index++) { offsets[from[index] + 1]++; }
            for (int region = 1; region <= regions + 1; region++) { offsets[region] += offsets[region - 1]; }
            int[] next = ArrayPool<int>.Shared.Rent(regions + 1);
            try
            {
                Array.Copy(offsets, next, regions + 1);
                for (int index = 0; index < Count; index++)
                {
                    adjacency[next[from[index]]++] = to[index];
                }
            }
            finally { ArrayPool<int>.Shared.Return(next); }
        }

        public void Dispose()
        {
            if (from != null) { ArrayPool<int>.Shared.Return(from); }
            if (to != null) { ArrayPool<int>.Shared.Return(to); }
            if (keys != null) { ArrayPool<long>.Shared.Return(keys); }
            from = to = null!;
            keys = null!;
        }
    }

    /// <summary>
    /// Fills enclosed background in a multi-label image in place, by the rules of FillHolesCore;
    /// sizeLimit caps the pixel count of a hole that may be filled. When MaximumLabel finds no
    /// label, the image is left as it is.
    /// </summary>
    internal static void FillHoles(int[] labels, int w, int h, double sizeLimit = double.PositiveInfinity)
    {
        int n = w * h;
        int objectCount = MaximumLabel(labels, n);
        if (objectCount == 0) { return; }
        using var runs = new Runs();
        ExtractRuns(labels, w, h, runs);
        int[] result = ArrayPool<int>.Shared.Rent(Math.Max(1, runs.Count));
        try
        {
            // Nothing is rewritten when FillHolesCore changes no run.
            if (!FillHolesCore(runs, w, h, objectCount, sizeLimit, result)) { return; }
            for (int i = 0; i < runs.Count; i++)
            {
                if (result[i] != runs.Value[i])
                {
                    labels.AsSpan(runs.Row[i] * w + runs.Start[i], runs.End[i] - runs.Start[i]).Fill(result[i]);
                }
            }
        }
        finally { ArrayPool<int>.Shared.Return(result); }
    }

    // The pipeline always calls this with a binary mask.
    static void FillHolesBinary(byte[] mask, int w, int h, double sizeLimit, Runs runs)
    {
        // All foreground counts as one object with label 1, so holes are judged against the union
        // of foreground rather than against each component.
        ExtractRuns(mask, w, h, runs);
        bool any = false;
        for (int i = 0; i < runs.Count && !any; i++) { any = runs.Value[i] != 0; }
        // A mask with no foreground has no holes to fill.
        if (!any) { return; }
        int[] result = ArrayPool<int>.Shared.Rent(Math.Max(1, runs.Count));
        try
        {
            if (!FillHolesCore(runs, w, h, 1, sizeLimit, result)) { return; }
            for (int i = 0; i < runs.Count; i++)
            {
                if (result[i] != runs.Value[i])
                {
                    mask.AsSpan(runs.Row[i] * w + runs.Start[i], runs.End[i] - runs.Start[i]).Fill((byte)result[i]);
                }
            }
        }
        finally { ArrayPool<int>.Shared.Return(result); }
    }

    // Background runs are grouped into regions; a region that touches no border,
    // stays below the size limit and is enclosed by a single object takes that
    // object's label. Returns true if anything changed; `values` receives the
    // new label per run.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static bool FillHolesCore(Runs runs, int w, int h, int objectCount, double sizeLimit, int[] values)
    {
        int n = runs.Count;
        int[] labels = ArrayPool<int>.Shared.Rent(n), parent = ArrayPool<int>.Shared.Rent(n), remap = ArrayPool<int>.Shared.Rent(n);
        var background = new EdgeList();
        int[]? size = null, seed = null, csrOffsets = null, csrAdjacency = null, queue = null;
        byte[]? rejected = null;
        try
        {
            // Each background run starts as its own set; remap gives each set's root a new region
            // label.
            for (int i = 0; i < n; i++) { parent[i] = i; remap[i] = 0; }
            for (int row = 1; row < h; row++)
            {
                int above = runs.RowFirst[row - 1], aboveEnd = runs.RowFirst[row];
                int below = runs.RowFirst[row], end = runs.RowFirst[row + 1];
                // Background runs in neighboring rows join only if they share a column. Because
                // the comparisons are strict, corner contact does not count, so background regions
                // are 4-connected, and a hole that touches the outside only diagonally counts as a
                // separate region.
                while (above < aboveEnd && below < end)
                {
                    if (runs.Value[above] == 0 && runs.Value[below] == 0 && runs.Start[above] < runs.End[below] && runs.Start[below] < runs.End[above])
                    { Union(parent, above, below); }
                    // Merge walk: the run that ends first advances, or both advance when they end
                    // together, so each pair of overlapping runs is met once.
                    if (runs.End[above] < runs.End[below]) { above++; }
                    else if (runs.End[below] < runs.End[above]) { below++; }
                    else { above++; below++; }
                }
            }

            // Object runs keep their labels 1..objectCount; each background region gets the next
            // free label above objectCount, so maximum ends as the total number of regions.
            int maximum = objectCount;
            for (int index = 0; index < n; index++)
            {
                if (runs.Value[index] != 0) { labels[index] = runs.Value[index]; continue; }
                int root = Find(parent, index);
                if (remap[root] == 0) { remap[root] = ++maximum; }
                labels[index] = remap[root];
            }

            size = ArrayPool<int>.Shared.Rent(maximum + 1);
            seed = ArrayPool<int>.Shared.Rent(maximum + 1);
            rejected = ArrayPool<byte>.Shared.Rent(maximum + 1);
            Array.Clear(size, 0, maximum + 1);
            Array.Clear(seed, 0, maximum + 1);
            Array.Clear(rejected, 0, maximum + 1);
            for (int i = 0; i < n; i++)
            {
                int label = labels[i], row = runs.Row[i];
                size[label] += runs.End[i] - runs.Start[i];
                // A region with any run on the image border is rejected, objects included, and
                // keeps its value.
                if (runs.Start[i] == 0 || row == 0 || runs.End[i] == w || row == h - 1) { rejected[label] = 1; }
            }

            background.Init(n);
            for (int row = 0; row < h; row++)
            {
                // above holds the end of this row's runs, RowFirst[row + 1]; below and belowEnd
                // span the next row's runs, and on the last row that range is empty.
                int above = runs.RowFirst[row + 1];
                int below = row + 1 < h ? runs.RowFirst[row + 1] : 0;
                int belowEnd = row + 1 < h ? runs.RowFirst[row + 2] : 0;
                for (int i = runs.RowFirst[row]; i < above; i++)
                {
                    int label = labels[i];
                    // A run that ends before w is always followed by another run in the same row,
                    // because each row is partitioned without gaps.
                    if (runs.End[i] < w) { background.AddPair(label, labels[i + 1]); }
                    if (row + 1 >= h) { continue; }
                    // below only moves forward, since runs are sorted by Start; overlap requires a
                    // shared column, so diagonal contact adds no edge.
                    while (below < belowEnd && runs.End[below] <= runs.Start[i]) { below++; }
                    for (int other = below; other < belowEnd && runs.Start[other] < runs.End[i]; other++)
                    {
                        if (labels[other] != label) { background.AddPair(label, labels[other]); }
                    }
                }
            }
            csrOffsets = ArrayPool<int>.Shared.Rent(maximum + 2);
            csrAdjacency = ArrayPool<int>.Shared.Rent(Math.Max(1, background.Count));
            background.ToCsr(maximum, csrOffsets, csrAdjacency);

            queue = ArrayPool<int>.Shared.Rent(maximum + 1);
            int q = 0;
            // The first worklist holds every rejected region: border regions, plus any region of
            // sizeLimit pixels or more. With a limit of 400, a 400-pixel hole is rejected and a
            // 399-pixel hole can be filled.
            for (int lbl = 1; lbl <= maximum; lbl++)
            {
                if (size[lbl] >= sizeLimit) { rejected[lbl] = 1; }
                if (rejected[lbl] != 0) { queue[q++] = lbl; }
            }
            while (q > 0)
            {
                // Rejection spreads from rejected regions. A rejected object seeds each unrejected
                // neighbor with its label, and a neighbor already seeded by a different object is
                // rejected. A rejected background region rejects each adjacent object, while its
                // background neighbors are skipped.
                int lbl = queue[--q];
                for (int e = csrOffsets[lbl]; e < csrOffsets[lbl + 1]; e++)
                {
                    int other = csrAdjacency[e];
                    if (rejected[other] != 0) { continue; }
                    if (lbl <= objectCount)
                    {
                        if (seed[other] == 0) { seed[other] = lbl; continue; }
                        if (seed[other] == lbl) { continue; }
                    }
                    else if (other > objectCount) { continue; }
                    rejected[other] = 1;
                    queue[q++] = other;
                }
            }
            // Second pass: seeds flood from seeded, unrejected regions into unrejected regions
            // without a seed, so a region reached only through other enclosed regions takes the
            // same label.
            for (int lbl = 1; lbl <= maximum; lbl++)
            { if (rejected[lbl] == 0 && seed[lbl] != 0) { queue[q++] = lbl; } }
            while (q > 0)
            {
                int lbl = queue[--q];
                for (int e = csrOffsets[lbl]; e < csrOffsets[lbl + 1]; e++)
                {
                    int other = csrAdjacency[e];
                    if (rejected[other] == 0 && seed[other] == 0) { seed[other] = seed[lbl]; queue[q++] = other; }
                }
            }

            bool any = false;
            for (int i = 0; i < n; i++)
            {
                int label = labels[i];
                // Rejected regions keep their old value; every other region takes its seed, which
                // is 0 when no seed reached it. any records whether some run's value changed.
                values[i] = rejected[label] != 0 ? runs.Value[i] : seed[label];
                any |= values[i] != runs.Value[i];
            }
            return any;
        }
        finally
        {
            ArrayPool<int>.Shared.Return(labels); ArrayPool<int>.Shared.Return(parent); ArrayPool<int>.Shared.Return(remap);
            background.Dispose();
            if (size != null) { ArrayPool<int>.Shared.Return(size); }
            if (seed != null) { ArrayPool<int>.Shared.Return(seed); }
            if (rejected != null) { ArrayPool<byte>.Shared.Return(rejected); }
            if (csrOffsets != null) { ArrayPool<int>.Shared.Return(csrOffsets); }
            if (csrAdjacency != null) { ArrayPool<int>.Shared.Return(csrAdjacency); }
            if (queue != null) { ArrayPool<int>.Shared.Return(queue); }
        }
    }

    // ---------- distance transform ----------

    static void Distance(byte[] mask, int w, int h, double[] result, Buffers buffers)
    {
        // Computes the distance map with a column pass into vertical, then a row pass over those
        // column results into result.
        int n = w * h;
        int[] vertical = buffers.Ints(n);
        // With no zero pixel there is no background to measure to, so each pixel gets its distance
        // to the point one row above the top-left corner: the pixel at x 3, y 3 gets sqrt(16 + 9)
        // = 5.
        if (mask.AsSpan(0, n).IndexOf((byte)0) < 0)
        {
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                { result[y * w + x] = Math.Sqrt((double)(y + 1) * (y + 1) + (double)x * x); }
            }
            return;
        }
        // The column tasks all finish before the row pass starts, because Parallel.For returns
        // only when its loop is complete; the row pass reads vertical across every column.
        Parallel.For(0, w, x => DistanceColumn(mask, vertical, w, h, x));
        Parallel.For(0, h, y => DistanceRow(vertical, result, w, y));
    }

    /// <summary>
    /// Chooses between one transform over the whole image and one transform per component window,
    /// by comparing the total window area with half the image.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void DistanceInComponents(byte[] mask, int[] labels, Components components, int w, int h, double[] result, Buffers buffers)
    {
        int labelCount = components.Count;
        int[] minX = components.MinX, minY = components.MinY, maxX = components.MaxX, maxY = components.MaxY;
        long paddedArea = 0;
        // Each box is widened by one pixel on every side to match the window below: a 10 by 5
        // component counts as 12 by 7, or 84 pixels. The sum is a long, so many large boxes cannot
        // overflow it.
        for (int label = 1; label <= labelCount; label++)
        { paddedArea += (long)(maxX[label] - minX[label] + 3) * (maxY[label] - minY[label] + 3); }
        if (paddedArea >= (long)w * h / 2)
        {
            // Components cover most of the image, so the global transform wins.
            Distance(mask, w, h, result, buffers);
            return;
        }
        // result is cleared first, because the per-component path writes only component pixels and
        // background must read 0.
        Array.Clear(result, 0, w * h);
        Parallel.For(1, labelCount + 1, label =>
        {
            // The window adds a one-pixel margin, clamped at the image edges, so the background
            // just outside the component lies inside the window wherever the image extends that
            // far.
            int left = Math.Max(0, minX[label] - 1), top = Math.Max(0, minY[label] - 1);
            int width = Math.Min(w - 1, maxX[label] + 1) - left + 1, height = Math.Min(h - 1, maxY[label] + 1) - top + 1;
            int area = width * height;
            byte[] submask = ArrayPool<byte>.Shared.Rent(area);
            int[] subvertical = ArrayPool<int>.Shared.Rent(area);
            double[] subresult = ArrayPool<double>.Shared.Rent(area);
            try
            {
                for (int row = 0; row < height; row++)
                {
                    mask.AsSpan((row + top) * w + left, width).CopyTo(submask.AsSpan(row * width, width));
                }
                // Each component is transformed serially inside the parallel loop over components,
                // with its own pooled buffers.
                for (int x = 0; x < width; x++) { DistanceColumn(submask, subvertical, width, height, x); }
                for (int y = 0; y < height; y++) { DistanceRow(subvertical, subresult, width, y); }
                var runs = components.Runs;
                // Only this component's own runs are copied back, and other window pixels are
                // discarded; different labels own disjoint pixels, so the parallel writes to
                // result never overlap.
                for (int part = components.RunFirst[label]; part < components.RunFirst[label + 1]; part++)
                {
                    int index = components.RunOrder[part];
                    int row = runs.Row[index];
                    subresult.AsSpan((row - top) * width + runs.Start[index] - left, runs.End[index] - runs.Start[index])
                        .CopyTo(result.AsSpan(row * w + runs.Start[index]));
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(submask);
                ArrayPool<int>.Shared.Return(subvertical);
                ArrayPool<double>.Shared.Return(subresult);
            }
        });
    }

    /// <summary>
    /// Stores, for each pixel of column x, the number of rows to the nearest zero in that column,
    /// as the minimum of a downward and an upward count. The column 0 1 1 1 0 counts 0 1 2 3 0
    /// downward and 0 3 2 1 0 upward, giving 0 1 2 1 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void DistanceColumn(byte[] mask, int[] vertical, int w, int h, int x)
    {
        // A column without any zero counts up from h + w, so its values stay above any distance a
        // zero inside the image could give.
        int limit = h + w, distance = limit;
        for (int y = 0; y < h; y++)
        { distance = mask[y * w + x] == 0 ? 0 : distance + 1; vertical[y * w + x] = distance; }
        distance = limit;
        for (int y = h - 1; y >= 0; y--)
        {
            distance = mask[y * w + x] == 0 ? 0 : distance + 1;
            vertical[y * w + x] = Math.Min(distance, vertical[y * w + x]);
        }
    }

    // ---------- deterministic uniform noise ----------

    static readonly object NoiseLock = new();
    /// <summary>
    /// Holds the longest noise array generated so far; it is replaced only under NoiseLock, and
    /// callers keep a reference to whichever array they were given.
    /// </summary>
    static double[] noiseCache = [];

    /// <summary>
    /// Records every array it rents and returns them all on Dispose, so an array from it must not
    /// be used after the owning using block ends.
    /// </summary>
    sealed class Buffers : IDisposable
    {
        readonly List<double[]> doubles = [];
        readonly List<float[]> floats = [];
        readonly List<int[]> ints = [];
        readonly List<byte[]> bytes = [];

        public double[] Doubles(int length) { var value = ArrayPool<double>.Shared.Rent(length); doubles.Add(value); return value; }
        /// <summary>
        /// For double, the request goes through Doubles and shares its list; for float, a float
        /// array is rented. The casts through object only change the static type, which matches T.
        /// </summary>
        public T[] Splines<T>(int length) where T : unmanaged, IFloatingPointIeee754<T>
        {
            if (typeof(T) == typeof(double)) { return (T[])(object)Doubles(length); }
            var value = ArrayPool<float>.Shared.Rent(length); floats.Add(value); return (T[])(object)value;
        }
        public int[] Ints(int length) { var value = ArrayPool<int>.Shared.Rent(length); ints.Add(value); return value; }
        public byte[] Bytes(int length) { var value = ArrayPool<byte>.Shared.Rent(length); bytes.Add(value); return value; }

        public void Dispose()
        {
            foreach (var value in doubles) { ArrayPool<double>.Shared.Return(value); }
            foreach (var value in floats) { ArrayPool<float>.Shared.Return(value); }
            foreach (var value in ints) { ArrayPool<int>.Shared.Return(value); }
            foreach (var value in bytes) { ArrayPool<byte>.Shared.Return(value); }
        }
    }
    /// <summary>
    /// Returns at least length values in [0, 0.001) from a Mersenne Twister generator. The
    /// generator always restarts from the same state, so a longer regeneration has the same prefix
    /// as a shorter one, and cached and regenerated arrays agree wherever both have values.
    /// </summary>
    static double[] GetNoise(int length)
    {
        lock (NoiseLock)
        {
            // A cached array at least as long is returned as it is, and may be longer than
            // requested.
            if (noiseCache.Length >= length) { return noiseCache; }
            var state = new uint[624];
            for (int index = 1; index < state.Length; index++)
            {
                state[index] = 1812433253U * (state[index - 1] ^ (state[index - 1] >> 30)) + (uint)index;
            }
            // Starting at position 624 forces a full twist of the state before the first value is
            // drawn.
            int position = 624;
            uint Next()
            {
                if (position == 624)
                {
                    for (int index = 0; index < 624; index++)
                    {
                        // The twist combines each word's top bit with the next word's lower 31
                        // bits and mixes in the word 397 places ahead, wrapping around the state.
                        uint x = (state[index] & 0x80000000U) | (state[(index + 1) % 624] & 0x7FFFFFFFU);
                        state[index] = state[(index + 397) % 624] ^ (x >> 1) ^ ((x & 1U) != 0U ? 0x9908B0DFU : 0U);
                    }
                    position = 0;
                }
                uint y = state[position++];
                y ^= y >> 11;
                y ^= (y << 7) & 0x9D2C5680U;
                y ^= (y << 15) & 0xEFC60000U;
                return y ^ (y >> 18);
            }
            var result = new double[length];
            for (int index = 0; index < length; index++)
            {
                // 27 high bits and 26 low bits form a 53-bit integer, which is divided by 2 to the
                // 53 to give a double in [0, 1) and then scaled by 0.001.
                double high = Next() >> 5, low = Next() >> 6;
                result[index] = ((high * 67108864.0) + low) / 9007199254740992.0 * 0.001;
            }
            noiseCache = result;
            return result;
        }
    }

    // ---------- cubic spline prefilter and interpolation ----------
    // Mirrored extension, weights (1-t)^3/6, (3t^3-6t^2+4)/6, (3(1-t)^3-6(1-t)^2+4)/6, t^3/6.

    // Columns are filtered in blocks of 32 when vector hardware allows, rows four at a time.
    static void Prefilter<T>(T[] image, int w, int h) where T : unmanaged, IFloatingPointIeee754<T>
    {
        // The column-block path needs at least one full 256-bit vector of T across the width and
        // more than one row; otherwise each column goes to FilterLine on its own.
        if (Vector256.IsHardwareAccelerated && w >= Vector256<T>.Count && h > 1)
        {
            Parallel.For(0, (w + 31) / 32, block =>
                FilterColumns(image, w, h, block * 32, Math.Min(w, block * 32 + 32)));
        }
        else { Parallel.For(0, w, x => FilterLine(image, x, w, h)); }
        // Rows are filtered four at a time, and a final partial block one row at a time. For h =
        // 10 there are three tasks: rows 0 to 3, rows 4 to 7, and rows 8 and 9 singly.
        int blocks = h / 4;
        Parallel.For(0, blocks + (h % 4 != 0 ? 1 : 0), blockIndex =>
        {
            int first = blockIndex * 4;
            if (first + 4 <= h) { FilterRows4(image, first, w); return; }
            for (int y = first; y < h; y++) { FilterLine(image, y * w, 1, w); }
        });
    }

    /// <summary>
    /// Evaluates the cubic spline at (x, y) from a prefiltered image by summing a 4 by 4
    /// neighborhood with separable weights. Points outside the image rectangle give 0, while points
    /// on its edges are still inside.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static double Interpolate<T>(T[] image, int w, int h, double x, double y) where T : unmanaged, IFloatingPointIeee754<T>
    {
        if (x < 0 || y < 0 || x > w - 1 || y > h - 1) { return 0; }
        int px = (int)x, py = (int)y;
        Weights(x - px, out double wx0, out double wx1, out double wx2, out double wx3);
        Weights(y - py, out double wy0, out double wy1, out double wy2, out double wy3);
        // Neighbors past an edge are mirrored, so at x = w - 1 the column w maps back to w - 2.
        int x0 = Mirror(px - 1, w), x1 = Mirror(px, w), x2 = Mirror(px + 1, w), x3 = Mirror(px + 2, w);
        double value = 0;
        void Row(int row, double weight)
        {
            value += double.CreateChecked(image[row + x0]) * weight * wx0;
            value += double.CreateChecked(image[row + x1]) * weight * wx1;
            value += double.CreateChecked(image[row + x2]) * weight * wx2;
            value += double.CreateChecked(image[row + x3]) * weight * wx3;
        }
        Row(Mirror(py - 1, h) * w, wy0);
        Row(Mirror(py, h) * w, wy1);
        Row(Mirror(py + 1, h) * w, wy2);
        Row(Mirror(py + 2, h) * w, wy3);
        return value;
    }

    /// <summary>
    /// Reflects an index into 0..n - 1 without repeating the edge, with period 2n - 2. For n = 5,
    /// -1 maps to 1, 5 to 3 and 6 to 2. A length of 1 always gives 0, which also avoids a zero
    /// period.
    /// </summary>
    static int Mirror(int x, int n)
    {
        if (n == 1) { return 0; }
        int period = 2 * n - 2;
        x %= period;
        if (x < 0) { x += period; }
        return x >= n ? period - x : x;
    }

    /// <summary>
    /// Cubic B-spline weights for the fraction t. w3 is taken as 1 minus the others, so the four
    /// always sum to 1. At t = 0 they are 1/6, 4/6, 1/6 and 0; at t = 0.5 they are about 0.021,
    /// 0.479, 0.479 and 0.021.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void Weights(double t, out double w0, out double w1, out double w2, out double w3)
    {
        double s = 1 - t;
        w0 = s * s * s / 6; w1 = (t * t * (t - 2) * 3 + 4) / 6;
        w2 = (s * s * (s - 2) * 3 + 4) / 6; w3 = 1 - w0 - w1 - w2;
    }

    // ---------- local maxima and shrink ----------

    static void LocalMaxima(double[] image, int[] labels, int w, int h, double radius, byte[] output)
    {
        // The disk lists every offset within radius, center included: radius 1.5 keeps all nine
        // offsets of the 3 by 3 block, while radius 1 keeps only the center and its four direct
        // neighbors.
        int r = (int)radius;
        var offsets = new List<(int Y, int X)>();
        for (int dy = -r; dy <= r; dy++)
        {
            for (int dx = -r; dx <= r; dx++)
            { if (dx * dx + dy * dy <= radius * radius) { offsets.Add((dy, dx)); } }
        }
        var disk = offsets.ToArray();
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int index = y * w + x;
                bool maximum = labels[index] != 0 && image[index] > 0;
                if (maximum)
                {
                    foreach (var (dy, dx) in disk)
                    {
                        int yy = y + dy, xx = x + dx;
                        if ((uint)yy < (uint)h && (uint)xx < (uint)w)
                        {
                            int neighbor = yy * w + xx;
                            // Only a strictly larger value within the same label disqualifies a
                            // pixel, so equal plateaus survive as groups of maxima; pixels of
                            // other labels are ignored.
                            if (labels[neighbor] == labels[index] && image[neighbor] > image[index])
                            { maximum = false; break; }
                        }
                    }
                }
                output[index] = (byte)(maximum ? 1 : 0);
            }
        });
    }

    // Applies the deletion tables in turn until a round removes no pixel.
    static void Shrink(byte[] mask, int w, int h)
    {
        // Collect the initial foreground worklist.
        var queue = new List<int>();
        // The worklist holds the positions of nonzero pixels; only these can be removed, so zero
        // pixels are never tested.
        var removals = new List<int>();
        int n = w * h;
        for (int word = 0, wordEnd = w * h; word < wordEnd; word++)
        {
            // IndexOfAnyExcept jumps to the next nonzero byte; with the loop's increment, word
            // then continues just past each pixel found.
            int offset = mask.AsSpan(word, n - word).IndexOfAnyExcept((byte)0);
            if (offset < 0) { break; }
            word += offset;
            queue.Add(word);
        }
        int previous;
        do
        {
            // A round applies every table once, and rounds repeat while the last one removed at
            // least one pixel.
            previous = queue.Count;
            foreach (ulong[] table in ShrinkTables)
            {
                removals.Clear();
                foreach (int position in queue)
                {
                    int y = position / w, x = position - y * w;
                    // The 3 by 3 neighborhood becomes a 9-bit pattern in row-major order: bit 0 is
                    // the upper-left neighbor, bit 4 the pixel itself, and bit 8 the lower-right
                    // neighbor. Pixels outside the image count as zero.
                    int pattern = 0;
                    int bit = 1;
                    for (int yy = -1; yy <= 1; yy++)
                    {
                        for (int xx = -1; xx <= 1; xx++)
                        {
                            if ((uint)(y + yy) < (uint)h && (uint)(x + xx) < (uint)w && mask[(y + yy) * w + x + xx] != 0)
                            { pattern |= bit; }
                            bit <<= 1;
                        }
                    }
                    // Each table is 512 bits held in eight ulongs: pattern >> 6 picks the word and
                    // the low six bits pick the bit. A clear bit marks the pixel for removal.
                    if ((table[pattern >> 6] & (1UL << (pattern & 63))) == 0) { removals.Add(position); }
                }
                // Removals are applied only after the whole worklist has been tested against the
                // table, so each pass judges every pixel by the mask as it stood when the pass
                // began.
                foreach (int position in removals) { mask[position] = 0; }
                queue.RemoveAll(position => mask[position] == 0);
            }
        }
        while (queue.Count != previous);
    }

    // ---------- multiple-source watershed ----------
    // Floods each component from its own markers and runs the components in parallel.
    // Components are disjoint, so they can be flooded independently.

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void Watershed(double[] distance, double maximum, int[] components, Components info, Runs markers, int[] labels, int w, int h)
    {
        // Floods every component from the marker pixels inside it, writing labels in place. A
        // component without markers is not written; one whose markers all carry the same label is
        // filled with that label; any other is flooded by priority.
        int count = info.Count;
        // markerFirst groups marker pixels by component in the same counting-sort layout as
        // RunFirst: component c's markers are markerOrder[markerFirst[c]] up to
        // markerOrder[markerFirst[c + 1]].
        int[] markerFirst = ArrayPool<int>.Shared.Rent(count + 2);
        int markerCount = 0;
        for (int index = 0; index < markers.Count; index++)
        { markerCount += markers.End[index] - markers.Start[index]; }
        int[] markerOrder = ArrayPool<int>.Shared.Rent(Math.Max(1, markerCount));
        int[] next = ArrayPool<int>.Shared.Rent(count + 1);
        try
        {
            Array.Clear(markerFirst, 0, count + 2);
            for (int run = 0; run < markers.Count; run++)
            {
                int rowStart = markers.Row[run] * w;
                for (int x = markers.Start[run]; x < markers.End[run]; x++)
                {
                    int component = components[rowStart + x];
                    // Marker pixels on background are cleared from labels, so no label remains
                    // outside a component.
                    if (component == 0) { labels[rowStart + x] = 0; continue; }
                    markerFirst[component + 1]++;
                }
            }
            for (int label = 1; label <= count + 1; label++) { markerFirst[label] += markerFirst[label - 1]; }
            Array.Copy(markerFirst, next, count + 1);
            for (int run = 0; run < markers.Count; run++)
            {
                int rowStart = markers.Row[run] * w;
                for (int x = markers.Start[run]; x < markers.End[run]; x++)
                {
                    int component = components[rowStart + x];
                    if (component != 0) { markerOrder[next[component]++] = rowStart + x; }
                }
            }
            int[] order = ArrayPool<int>.Shared.Rent(Math.Max(1, count));
            try
            {
                for (int index = 0; index < count; index++) { order[index] = index + 1; }
                int[] pixels = info.Pixels;
                // Components are ordered by decreasing pixel count, so the largest start first in
                // the parallel loop.
                Array.Sort(order, 0, count, Comparer<int>.Create((a, b) => pixels[b].CompareTo(pixels[a])));
                // Each worker gets its own FloodWorkspace, reuses it for every component it
                // processes, and disposes it in the loop's final step for that worker.
                Parallel.For(0, count, () => new FloodWorkspace(), (i, _, workspace) =>
                {
                    int c = order[i], first = markerFirst[c], end = markerFirst[c + 1];
                    if (first == end) { return workspace; }
                    int label = labels[markerOrder[first]];
                    bool single = true;
                    // Marker pixels already carry their region labels from LabelRuns; when every
                    // one agrees, the component has nothing to divide.
                    for (int pos = first + 1; pos < end && single; pos++) { single = labels[markerOrder[pos]] == label; }
                    if (single)
                    {
                        FillComponent(info, c, labels, w, label);
                        return workspace;
                    }
                    // Components own disjoint pixels of labels, so parallel floods never write the
                    // same element; distance is only read.
                    FloodComponent(distance, maximum, info, c, markerOrder, first, end, labels, w, workspace);
                    return workspace;
                }, workspace => workspace.Dispose());
            }
            finally
            {
                ArrayPool<int>.Shared.Return(order);
            }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(markerFirst);
            ArrayPool<int>.Shared.Return(markerOrder);
            ArrayPool<int>.Shared.Return(next);
        }
    }

    /// <summary>
    /// Runs the watershed with caller-given markers: the pixels set in both foreground and centers,
    /// grouped 8-connected. Noise is still added to the distances, but holes are not filled first,
    /// and the flooded labels are returned without size filtering, hole filling or renumbering.
    /// </summary>
    internal static int[] ApplyWithMarkers(byte[] foreground, byte[] centers, int width, int height)
    {
        int n = checked(width * height);
        if (foreground.Length != n || centers.Length != n)
        { throw new ArgumentException("Mask and center dimensions must agree."); }
        using var ws = new Buffers();
        int[] components = ws.Ints(n);
        using var info = LabelComponents(foreground, width, height, components);
        double[] distance = ws.Doubles(n);
        DistanceInComponents(foreground, components, info, width, height, distance, ws);
        double maximum = AddNoise(distance, GetNoise(n), n);
        byte[] maxima = ws.Bytes(n);
        for (int index = 0; index < n; index++)
        { maxima[index] = foreground[index] != 0 && centers[index] != 0 ? (byte)1 : (byte)0; }
        var result = new int[n];
        using var runs = new Runs();
        LabelRuns(maxima, width, height, result, runs);
        Watershed(distance, maximum, components, info, runs, result, width, height);
        return result;
    }

    static void FillComponent(Components info, int c, int[] labels, int w, int label)
    {
        Runs runs = info.Runs;
        for (int part = info.RunFirst[c]; part < info.RunFirst[c + 1]; part++)
        {
            int index = info.RunOrder[part];
            labels.AsSpan(runs.Row[index] * w + runs.Start[index], runs.End[index] - runs.Start[index]).Fill(label);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void FloodComponent(double[] distance, double maximum, Components info, int c, int[] markerOrder, int first, int end, int[] labels, int w, FloodWorkspace ws)
    {
        // The component is copied into a local grid of its bounding box plus a one-pixel frame, so
        // the eight neighbor offsets never leave the arrays and frame cells stay marked as
        // outside.
        int x0 = info.MinX[c], y0 = info.MinY[c];
        // A box from x 10 to 14 and y 5 to 7 gives lw 7, lh 5 and 35 local cells; image pixel (12,
        // 6) lands at (6 - 5 + 1) * 7 + 12 - 10 + 1 = 17.
        int lw = info.MaxX[c] - x0 + 3, lh = info.MaxY[c] - y0 + 3, local = lw * lh;
        // The heap needs room for the component's pixel count, since each pixel is pushed at most
        // once.
        ws.Ensure(local, info.Pixels[c]);
        var inside = ws.Inside; var value = ws.Values; var loc = ws.Labels;
        Array.Clear(inside, 0, local); Array.Clear(loc, 0, local);
        Runs runs = info.Runs;
        for (int listed = info.RunFirst[c]; listed < info.RunFirst[c + 1]; listed++)
        {
            int index = info.RunOrder[listed], yy = runs.Row[index];
            int rowStart = (yy - y0 + 1) * lw - x0 + 1, rowOffset = yy * w;
            int start = runs.Start[index], end2 = runs.End[index];
            // The priority is maximum minus distance, so pixels far from the background come off
            // the heap first.
            for (int x = start; x < end2; x++)
            { inside[rowStart + x] = 1; value[rowStart + x] = -distance[rowOffset + x] - -maximum; }
        }
        var heap = ws.Heap; heap.Clear();
        for (int p = first; p < end; p++)
        {
            int position = markerOrder[p];
            int y2 = position / w, x = position - y2 * w;
            int i2 = (y2 - y0 + 1) * lw + x - x0 + 1;
            // Each marker cell takes its label before it is pushed, so a marker is never visited
            // again.
            loc[i2] = labels[position];
            heap.Push(value[i2], 0, i2);
        }
        int north = -lw, south = lw;
        // age grows with each push and markers enter with age 0, so pixels of equal priority leave
        // the heap in the order they entered.
        long age = 1;
        while (heap.Count > 0)
        {
            int p = heap.Pop(), lbl = loc[p];

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void Visit(int q)
            {
                // A cell is labeled when pushed, not when popped: the first region to reach it
                // claims it, and a labeled cell is never pushed again.
                if (inside[q] == 0 || loc[q] != 0) { return; }
                loc[q] = lbl;
                heap.Push(value[q], ++age, q);
            }

            // The four direct neighbors are pushed before the four diagonals, so at equal priority
            // the direct neighbors leave the heap first.
            Visit(p + north);
            Visit(p - 1);
            Visit(p + 1);
            Visit(p + south);
            Visit(p + north - 1);
            Visit(p + north + 1);
            Visit(p + south - 1);
            Visit(p + south + 1);
        }
        // The finished local labels are copied back only along the component's runs; frame cells
        // and any other component's pixels inside the box are not written.
        for (int listed = info.RunFirst[c]; listed < info.RunFirst[c + 1]; listed++)
        {
            int index = info.RunOrder[listed], yy = runs.Row[index];
            loc.AsSpan((yy - y0 + 1) * lw + runs.Start[index] - x0 + 1, runs.End[index] - runs.Start[index]).CopyTo(labels.AsSpan(yy * w + runs.Start[index]));
        }
    }
    /// <summary>
    /// Per-worker scratch for FloodComponent, kept across components; the grids grow when a
    /// component's local area is larger and never shrink.
    /// </summary>
    sealed class FloodWorkspace : IDisposable
    {
        public byte[] Inside = [];
        public int[] Labels = [];
        public double[] Values = [];
        public readonly FloodHeap Heap = new();
        public void Ensure(int localLength, int pixels)
        {
            if (Inside.Length < localLength)
            {
                Return();
                Inside = ArrayPool<byte>.Shared.Rent(localLength); Labels = ArrayPool<int>.Shared.Rent(localLength);
                Values = ArrayPool<double>.Shared.Rent(localLength);
            }
            Heap.Ensure(pixels);
        }
        void Return()
        {
            if (Inside.Length != 0) { ArrayPool<byte>.Shared.Return(Inside); }
            if (Labels.Length != 0) { ArrayPool<int>.Shared.Return(Labels); }
            if (Values.Length != 0) { ArrayPool<double>.Shared.Return(Values); }
            Inside = []; Labels = []; Values = [];
        }
        public void Dispose() { Return(); Heap.Dispose(); }
    }

    /// <summary>
    /// A binary min-heap kept in three parallel arrays, ordered by value and then by age.
    /// </summary>
    sealed class FloodHeap : IDisposable
    {
        double[] values = [];
        long[] ages = [];
        int[] items = [];
        public int Count;
        public void Ensure(int capacity)
        {
            // Growing discards the current contents and resets Count, so Ensure must come before
            // any Push.
            if (values.Length >= capacity) { return; }
            Dispose();
            values = ArrayPool<double>.Shared.Rent(capacity); ages = ArrayPool<long>.Shared.Rent(capacity); items = ArrayPool<int>.Shared.Rent(capacity);
        }
        public void Clear() { Count = 0; }
        /// <summary>
        /// The smaller value wins; on equal values the smaller age wins, which makes ties leave in
        /// first-in, first-out order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool Less(double v1, long a1, double v2, long a2)
        { return v1 < v2 || v1 == v2 && a1 < a2; }
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void Push(double value, long age, int item)
        {
            // Sift-up: each parent that orders after the new entry moves down one level until the
            // entry's place is found.
            int i = Count++;
            while (i > 0)
            {
                int parent = (i - 1) >> 1; if (!Less(value, age, values[parent], ages[parent])) { break; }
                values[i] = values[parent]; ages[i] = ages[parent]; items[i] = items[parent]; i = parent;
            }
            values[i] = value; ages[i] = age; items[i] = item;
        }
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public int Pop()
        {
            // Pop takes the root and re-seats the last entry by sifting it down; when the popped
            // entry was the last one, nothing needs reordering.
            int result = items[0], count = --Count;
            if (count == 0) { return result; }
            double value = values[count];
            long age = ages[count];
            int item = items[count], index = 0;
            for (; ; )
            {
                int child = 2 * index + 1;
                if (child >= count) { break; }
                // The child that orders first moves up, compared by the same rule as Push.
                if (child + 1 < count && Less(values[child + 1], ages[child + 1], values[child], ages[child])) { child++; }
                if (!Less(values[child], ages[child], value, age)) { break; }
                values[index] = values[child]; ages[index] = ages[child]; items[index] = items[child]; index = child;
            }
            values[index] = value; ages[index] = age; items[index] = item;
            return result;
        }
        public void Dispose()
        {
            if (values.Length != 0) { ArrayPool<double>.Shared.Return(values); }
            if (ages.Length != 0) { ArrayPool<long>.Shared.Return(ages); }
            if (items.Length != 0) { ArrayPool<int>.Shared.Return(items); }
            values = []; ages = []; items = []; Count = 0;
        }
    }

    // ---------- neighbor offsets and shrink tables ----------

    static readonly (int X, int Y)[] Neighbors = [(-1, 0), (0, -1), (0, 1), (1, 0), (-1, -1), (-1, 1), (1, -1), (1, 1)];

    // One 512-bit keep table per shrink pass, indexed by the 3x3 neighborhood pattern.
    static readonly ulong[][] ShrinkTables =
    [
        [18446744071368474623, 18446744071377518591, 18446744073709551615, 18446744071377518591, 18446744073709551615, 18446744073709551615, 18446744073709551615, 18446744071377518591],
        [9164825239402840063, 9223372034573074431, 18446744073709551615, 18446744073709551615, 9164825241698959359, 9223372036854775807, 18446744073709551615, 18446744073709551615],
        [18387915803577024511, 18446744073709551615, 18446744073709551615, 18446744073709551615, 18387915803576958975, 18446744073709551615, 18387915803576958975, 18387915803576958975],
        [18446744073709551615, 18446744073659154431, 18446744073709486079, 18446744073659154431, 18446744073709551615, 18446744073709551615, 18441958999105404927, 14767021703120748543],
    ];
}
