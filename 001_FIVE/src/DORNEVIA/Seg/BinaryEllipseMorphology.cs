/*
 * Performs binary erosion, dilation and opening with OpenCV's elliptical structuring element on
 * row-major byte masks, where any nonzero byte counts as foreground. If every nonempty kernel row
 * is one run centered on the anchor, the element is reduced to one half-width per row and cached
 * by size. Each source row is then turned into a map of horizontal distances to the nearest pixel
 * of the other kind. An output pixel, written as 0 or 1, comes from comparing the mapped distance
 * in each covered source row against that kernel row's half-width. Sizes the decomposition rejects
 * fall back to OpenCV's MorphologyEx on the same buffers.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.Intrinsics;
using OpenCvSharp;

namespace DORNEVIA.Seg;

internal static class BinaryEllipseMorphology
{
    /// <summary>
    /// Distance stored when a row holds no pixel of the other kind, and the cap for longer
    /// distances. It exceeds every limit a cached kernel can produce, so such a pixel always passes
    /// an erosion test and never satisfies a dilation test.
    /// </summary>
    private const byte Unreachable = 255;
    /// <summary>
    /// Rejected sizes are cached as null too, so repeated calls with the same size skip reading the
    /// OpenCV kernel.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int[]> HalfWidthsBySize = new();

    internal static int[]? EllipseRowHalfWidths(int size)
    {
        // Only odd positive sizes give the kernel a center pixel. Capping size/2 at 253 keeps each
        // half-width plus one at most 254, below Unreachable: 507 is accepted (center 253), 509
        // returns null.
        if (size <= 0 || (size & 1) == 0 || size / 2 >= Unreachable - 1)
            return null;
        return HalfWidthsBySize.GetOrAdd(size, static s => ReadHalfWidths(s));
    }

    /// <summary>
    /// Records for each kernel row how far its set pixels reach on either side of the center
    /// column, or -1 for an empty row. Returns null on a gap or an off-center run, because Apply's
    /// distance test can only express one contiguous symmetric span per row.
    /// </summary>
    private static int[]? ReadHalfWidths(int size)
    {
        using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(size, size));
        // The kernel is size by size single-channel bytes, so the flat array indexes as row * size
        // + col.
        kernel.GetArray(out byte[] data);
        int center = size / 2;
        int[] halves = new int[size];
        for (int row = 0; row < size; row++)
        {
            int first = -1, last = -1;
            for (int col = 0; col < size; col++)
            {
                if (data[row * size + col] == 0)
                    continue;
                if (first < 0)
                    first = col;
                last = col;
            }
            if (first < 0)
            {
                // Apply skips kernel rows marked -1, so an empty row contributes no neighbours.
                halves[row] = -1;
                continue;
            }
            for (int col = first; col <= last; col++)
            {
                if (data[row * size + col] == 0)
                    return null; // gap, not a one-run row of this kernel
            }
            // The runs must be centered on the anchor.
            if (center - first != last - center)
                return null;
            // For a size-5 row with set columns 1 to 3, center 2 gives half-width 1.
            halves[row] = center - first;
        }
        return halves;
    }

    internal static void Open(byte[] mask, int width, int height, int size)
    {
        int[]? halves = EllipseRowHalfWidths(size);
        if (halves is null)
        {
            OpenCvMorphology(mask, mask, width, height, size, MorphTypes.Open);
            return;
        }
        // Erode in place, then dilate in place.
        Apply(mask, mask, width, height, halves, erode: true);
        // Dilating the eroded mask with the same element completes the opening. In-place use works
        // because Apply builds its whole distance map from the source before writing any output
        // row.
        Apply(mask, mask, width, height, halves, erode: false);
    }

    // Single-pass morphology with the same elliptical element.
    internal static void Erode(byte[] source, byte[] destination, int width, int height, int size)
    {
        int[]? halves = EllipseRowHalfWidths(size);
        if (halves is null)
        {
            OpenCvMorphology(source, destination, width, height, size, MorphTypes.Erode);
            return;
        }
        Apply(source, destination, width, height, halves, erode: true);
    }

    internal static void Dilate(byte[] source, byte[] destination, int width, int height, int size)
    {
        int[]? halves = EllipseRowHalfWidths(size);
        if (halves is null)
        {
            OpenCvMorphology(source, destination, width, height, size, MorphTypes.Dilate);
            return;
        }
        Apply(source, destination, width, height, halves, erode: false);
    }

    private static unsafe void Apply(byte[] source, byte[] destination, int width, int height,
        int[] half, bool erode)
    {
        // Overflowing dimensions throw instead of wrapping; an empty image leaves the destination
        // untouched.
        int pixels = checked(width * height);
        if (pixels == 0)
            return;

        // Pooled arrays may be longer than requested and hold stale data; only the requested
        // lengths are used, and each entry is written before it is read.
        byte[] map = ArrayPool<byte>.Shared.Rent(pixels);
        // Per column: distance to the row start, then distance to the row end, clamped to 255.
        byte[] ramps = ArrayPool<byte>.Shared.Rent(2 * width);
        bool[] hasBackground = ArrayPool<bool>.Shared.Rent(height);
        // Both stack buffers are bounded by the kernel size, at most 507 entries. For the current
        // output row they hold the source rows that take part and their thresholds.
        byte* limits = stackalloc byte[half.Length];
        byte** rows = stackalloc byte*[half.Length];
        try
        {
            for (int x = 0; x < width; x++)
            {
                // The left ramp holds 1..width and the right ramp width..1, so a run's distances
                // are slices of them. With width 4: 1,2,3,4 then 4,3,2,1.
                ramps[x] = ClampReach(x + 1);
                ramps[width + x] = ClampReach(width - x);
            }
            for (int y = 0; y < height; y++)
                hasBackground[y] = FillRowMap(source, map, ramps, y * width, width, erode);

            int center = half.Length / 2;
            fixed (byte* destinationBase = destination)
            fixed (byte* mapBase = map)
            {
                for (int y = 0; y < height; y++)
                {
                    byte* target = destinationBase + y * width;
                    int active = 0;
                    bool outsideRow = false;
                    for (int k = 0; k < half.Length; k++)
                    {
                        // Kernel row k lines up with source row y + k - center. Rows beyond the
                        // top or bottom are skipped, so the image edges act as foreground for
                        // erosion and as background for dilation.
                        int sy = y + k - center;
                        if (half[k] < 0 || (uint)sy >= (uint)height)
                            continue;
                        // A source row with no foreground maps to all zeros in erode mode. Any
                        // output pixel whose kernel covers that row is then 0, so the whole output
                        // row is cleared without comparing.
                        if (!hasBackground[sy])
                        {
                            if (erode)
                            {
                                outsideRow = true;
                                break;
                            }
                            continue; // a row without foreground adds nothing to a dilation
                        }
                        rows[active] = mapBase + sy * width;
                        // Erosion keeps a pixel only if the nearest background in every covered
                        // row is at least half[k]+1 away. Dilation sets it if some foreground lies
                        // within half[k], foreground itself being mapped to 0. With half 2, an
                        // erode distance of 3 passes and 2 fails.
                        limits[active] = erode ? (byte)(half[k] + 1) : (byte)half[k];
                        active++;
                    }

                    // A dilation whose covered rows hold no foreground yields an empty row.
                    if (outsideRow || (!erode && active == 0))
                    {
                        new Span<byte>(target, width).Clear();
                        continue;
                    }
                    if (erode)
                        ErodeRow(target, rows, limits, active, width);
                    else
                        DilateRow(target, rows, limits, active, width);
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(map);
            ArrayPool<byte>.Shared.Return(ramps);
            ArrayPool<bool>.Shared.Return(hasBackground);
        }
    }

    // Per-column distance to the nearest pixel of the other kind in the row; returns whether
    // the row holds any foreground.
    private static bool FillRowMap(byte[] source, byte[] map, byte[] ramps, int rowStart, int width,
        bool erode)
    {
        ReadOnlySpan<byte> values = new(source, rowStart, width);
        Span<byte> output = new(map, rowStart, width);
        ReadOnlySpan<byte> nearLeft = new(ramps, 0, width);
        ReadOnlySpan<byte> nearRight = new(ramps, width, width);
        bool any = false;
        int x = 0;
        while (x < width)
        {
            bool hit = values[x] != 0;
            // A run extends up to the next pixel of the other kind; a search result of -1 means it
            // reaches the row end.
            int run = hit
                ? values[x..].IndexOf((byte)0)
                : values[x..].IndexOfAnyExcept((byte)0);
            if (run < 0)
                run = width - x;
            any |= hit;
            Span<byte> target = output.Slice(x, run);
            // Pixels not of the tested kind get distance 0: background in erosion, foreground in
            // dilation. That makes erosion fail and dilation succeed at that column.
            if (hit != erode)
            {
                target.Clear();
            }
            else
            {
                // Bounded on the left, on the right, on both sides, or the whole row unbounded.
                bool left = x > 0;
                bool right = x + run < width;
                // A run spanning the whole row has no pixel of the other kind and gets
                // Unreachable. A run touching one image edge is measured only toward its bounded
                // side, so the border never counts as a pixel of the other kind.
                if (!left && !right)
                    target.Fill(Unreachable);
                else if (!right)
                    nearLeft.Slice(0, run).CopyTo(target);
                else if (!left)
                    nearRight.Slice(width - run, run).CopyTo(target);
                else
                {
                    // The left half, rounded up, measures to the pixel before the run and the rest
                    // to the pixel after it. A run of 5 gives 1,2,3 then 2,1.
                    int leftLength = (run + 1) / 2;
                    nearLeft.Slice(0, leftLength).CopyTo(target);
                    nearRight.Slice(width - (run - leftLength), run - leftLength)
                        .CopyTo(target[leftLength..]);
                }
            }
            x += run;
        }
        return any;
    }

    /// <summary>
    /// Distances above 255 become Unreachable, which still exceeds every limit.
    /// </summary>
    private static byte ClampReach(int value) => (byte)(value > Unreachable ? Unreachable : value);

    // Results keep 0/1 pixels, so the per-kernel limit comparisons fold into masks.
    private static unsafe void ErodeRow(byte* destination, byte** rows, byte* limits, int active,
        int width)
    {
        int x = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            Vector256<byte> ones = Vector256.Create((byte)1);
            for (; x <= width - Vector256<byte>.Count; x += Vector256<byte>.Count)
            {
                // Each lane starts all ones and is ANDed with each row's test. Once every lane is
                // zero no later row can restore one, so the loop stops early.
                Vector256<byte> all = Vector256<byte>.AllBitsSet;
                for (int k = 0; k < active; k++)
                {
                    Vector256<byte> reach = Vector256.Load(rows[k] + x);
                    // Byte lanes compare unsigned, matching the 0..255 distance range.
                    all &= Vector256.GreaterThanOrEqual(reach, Vector256.Create(limits[k]));
                    if (all == Vector256<byte>.Zero)
                        break;
                }
                // Masking with ones turns all-bits-set lanes into 1, keeping the output 0/1.
                Vector256.Store(all & ones, destination + x);
            }
        }
        // Starts where the wider loop stopped, covering a remainder of 16 bytes or more; the
        // scalar loop finishes the rest.
        if (Vector128.IsHardwareAccelerated)
        {
            Vector128<byte> ones = Vector128.Create((byte)1);
            for (; x <= width - Vector128<byte>.Count; x += Vector128<byte>.Count)
            {
                Vector128<byte> all = Vector128<byte>.AllBitsSet;
                for (int k = 0; k < active; k++)
                {
                    Vector128<byte> reach = Vector128.Load(rows[k] + x);
                    all &= Vector128.GreaterThanOrEqual(reach, Vector128.Create(limits[k]));
                    if (all == Vector128<byte>.Zero)
                        break;
                }
                Vector128.Store(all & ones, destination + x);
            }
        }
        for (; x < width; x++)
        {
            byte value = 1;
            for (int k = 0; k < active; k++)
            {
                if (rows[k][x] < limits[k])
                {
                    value = 0;
                    break;
                }
            }
            destination[x] = value;
        }
    }

    private static unsafe void DilateRow(byte* destination, byte** rows, byte* limits, int active,
        int width)
    {
        int x = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            Vector256<byte> ones = Vector256.Create((byte)1);
            for (; x <= width - Vector256<byte>.Count; x += Vector256<byte>.Count)
            {
                Vector256<byte> any = Vector256<byte>.Zero;
                for (int k = 0; k < active; k++)
                {
                    Vector256<byte> reach = Vector256.Load(rows[k] + x);
                    any |= Vector256.LessThanOrEqual(reach, Vector256.Create(limits[k]));
                    // Lanes are ORed, and the loop stops once every lane is set, since no later
                    // row can clear one.
                    if (any == Vector256<byte>.AllBitsSet)
                        break;
                }
                Vector256.Store(any & ones, destination + x);
            }
        }
        if (Vector128.IsHardwareAccelerated)
        {
            Vector128<byte> ones = Vector128.Create((byte)1);
            for (; x <= width - Vector128<byte>.Count; x += Vector128<byte>.Count)
            {
                Vector128<byte> any = Vector128<byte>.Zero;
                for (int k = 0; k < active; k++)
                {
                    Vector128<byte> reach = Vector128.Load(rows[k] + x);
                    any |= Vector128.LessThanOrEqual(reach, Vector128.Create(limits[k]));
                    if (any == Vector128<byte>.AllBitsSet)
                        break;
                }
                Vector128.Store(any & ones, destination + x);
            }
        }
        for (; x < width; x++)
        {
            byte value = 0;
            for (int k = 0; k < active; k++)
            {
                if (rows[k][x] <= limits[k])
                {
                    value = 1;
                    break;
                }
            }
            destination[x] = value;
        }
    }

    // Fallback for kernels the row decomposition does not cover.
    private static unsafe void OpenCvMorphology(byte[] source, byte[] destination, int width,
        int height, int size, MorphTypes operation)
    {
        // Pinning keeps the arrays fixed while the Mats wrap their memory with a row step of width
        // bytes, so OpenCV reads and writes the managed arrays directly.
        fixed (byte* sourceBase = source)
        fixed (byte* destinationBase = destination)
        {
            using Mat sourceMat = Mat.FromPixelData(height, width, MatType.CV_8UC1, (nint)sourceBase,
                width);
            using Mat destinationMat = Mat.FromPixelData(height, width, MatType.CV_8UC1,
                (nint)destinationBase, width);
            using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse,
                new Size(size, size));
            Cv2.MorphologyEx(sourceMat, destinationMat, operation, kernel, borderType: BorderTypes.Constant);
        }
    }
}
