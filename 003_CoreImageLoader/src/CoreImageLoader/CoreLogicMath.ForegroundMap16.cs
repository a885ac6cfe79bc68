/*
 * Turns a 16-bit grayscale image into a row-major byte mask of 0s and 1s. It does this either by a
 * plain band test (above a lower threshold and at most an upper bound) or adaptively, by comparing
 * each pixel with the mean of the square window around it. The array overload uses checked
 * indexing and a summed-area table of longs built in one sequential pass. The Mat overload reads
 * rows through raw pointers, thresholds with SIMD row kernels, and builds its table in two
 * parallel passes: per-row prefix sums, then vertical accumulation over column chunks. When the
 * clipped window holds at most 65537 pixels it hands off to a uint variant whose tables are rented
 * from the shared array pool. An optional validity mask keeps pixels out of both the window means
 * and the result.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using OpenCvSharp;

namespace CoreImageLoader;

public static partial class CoreLogicMath
{
    /// <summary>Builds a binary foreground map from native-depth uint16 pixel values using checked indexing.</summary>
    /// <param name="arr">Native-depth 16-bit grayscale image.</param>
    /// <param name="width">Processing width in pixels.</param>
    /// <param name="height">Processing height in pixels.</param>
    /// <param name="bgRadius">Local-background radius in pixels.</param>
    /// <param name="minAboveBg">Minimum rise above local background.</param>
    /// <param name="absFloor">Optional absolute floor.</param>
    /// <param name="useAdaptive">True for rise-above-local-background mode; false for true pixel thresholding.</param>
    /// <param name="trueThreshold">True pixel threshold from normal True→Bright mapping; negative means no threshold.</param>
    /// <param name="maxThreshold">Optional identical upper bound.</param>
    /// <returns>Row-major mask where 1 means foreground.</returns>
    public static byte[] BuildForegroundMap16(ushort[,] arr, int width, int height, int bgRadius, float minAboveBg, float absFloor, bool useAdaptive, float trueThreshold = -1.0f, int maxThreshold = 0)
    {
        int count = CheckedPixelCount(width, height);
        if (arr is null) throw new ArgumentNullException(nameof(arr));
        // The array is indexed as arr[x, y], so its first dimension must cover the width and its
        // second the height; larger arrays are accepted and only the top-left width by height
        // region is read.
        if (arr.GetLength(0) < width || arr.GetLength(1) < height)
            throw new ArgumentException("arr is smaller than the supplied width/height.", nameof(arr));

        var foreground = GC.AllocateUninitializedArray<byte>(count);
        Array.Clear(foreground);
        if (trueThreshold < 0.0f && !useAdaptive)
        {
            // With no threshold and adaptive mode off, nothing is filtered, so every pixel is
            // marked foreground.
            Array.Fill(foreground, (byte)1);
            return foreground;
        }

        int threshold16 = DisplayThresholdToLeveled16(trueThreshold);
        // A maxThreshold of zero or less means no upper bound, so max16 becomes 65535 and the p <=
        // max16 test passes for every 16-bit sample.
        int max16 = maxThreshold > 0 ? DisplayThresholdToLeveled16(maxThreshold) : ushort.MaxValue;

        if (!useAdaptive)
        {
            // No ushort can be greater than a threshold of 65535 or more, and none can lie in an
            // empty band where max16 <= threshold16, so the already-zeroed mask is returned
            // without scanning.
            if (threshold16 >= ushort.MaxValue || max16 <= threshold16)
                return foreground;

            // Rows are independent, and each task writes only its own slice [y * width, (y + 1) *
            // width) of the mask, so the rows can run in parallel without locking.
            Parallel.For(0, height, y =>
            {
                int rowOffset = y * width;
                for (int x = 0; x < width; x++)
                {
                    ushort p = arr[x, y];
                    if (p > threshold16 && p <= max16)
                        foreground[rowOffset + x] = 1;
                }
            });
            return foreground;
        }

        int stride = checked(width + 1);
        // The table has one extra leading row and column that stay zero, so a window touching the
        // top or left edge needs no special case. Entry (y + 1) * stride + x + 1 holds the sum of
        // all pixels in rows 0..y and columns 0..x.
        long[] summedAreaTable = GC.AllocateUninitializedArray<long>(checked(stride * (height + 1)));
        Array.Clear(summedAreaTable);

        // Exact padded integral image in native sample-count units.
        for (int y = 0; y < height; y++)
        {
            // Each entry is the entry directly above plus the running sum of the current row up to
            // x. That makes this loop depend on the previous row, which is why it runs
            // sequentially.
            long rowSum = 0;
            int previousRow = y * stride;
            int currentRow = (y + 1) * stride;
            for (int x = 0; x < width; x++)
            {
                rowSum += arr[x, y];
                summedAreaTable[currentRow + x + 1] = summedAreaTable[previousRow + x + 1] + rowSum;
            }
        }

        // A negative radius is clamped to zero, which makes the window the pixel itself, so its
        // local background equals its own value and the rise is zero.
        int radius = Math.Max(0, bgRadius);
        int minAbove16 = DisplayDifferenceToLeveled16(minAboveBg);
        // The floor is scaled by 256 and clamped into the ushort range; for example absFloor 4.5
        // gives 1152, while absFloor 300 gives 76800, which is clamped to 65535. The floor only
        // applies when absFloor is positive.
        int floor16 = Math.Clamp((int)MathF.Floor(absFloor * 256.0f), 0, ushort.MaxValue);
        bool useFloor = absFloor > 0.0f;

        Parallel.For(0, height, y =>
        {
            int y0 = Math.Max(0, y - radius);
            // The window is clipped to the image, so near the borders it shrinks instead of
            // reading outside the table.
            int y1 = Math.Min(height - 1, y + radius);
            int rowOffset = y * width;

            for (int x = 0; x < width; x++)
            {
                int x0 = Math.Max(0, x - radius);
                int x1 = Math.Min(width - 1, x + radius);
                // The standard four-corner lookup: the bottom-right prefix, minus the strip above
                // the window, minus the strip to its left, plus the top-left corner that was
                // subtracted twice. The result is the exact sum over columns x0..x1 and rows
                // y0..y1.
                long sum = summedAreaTable[(y1 + 1) * stride + x1 + 1]
                           - summedAreaTable[y0 * stride + x1 + 1]
                           - summedAreaTable[(y1 + 1) * stride + x0]
                           + summedAreaTable[y0 * stride + x0];
                // This is the clipped window's pixel count. With radius 2 an interior pixel gets 5
                // * 5 = 25, while the corner pixel (0, 0) gets 3 * 3 = 9. It is never zero,
                // because the window always contains the pixel itself.
                int count2 = (x1 - x0 + 1) * (y1 - y0 + 1);
                // Integer division truncates the mean. For example, a window sum of 1000 over 9
                // pixels gives a local background of 111; a pixel of 200 then rises by 89, so it
                // passes if minAbove16 is below 89 and the floor and upper bound also pass.
                int localBg = (int)(sum / count2);
                int p = arr[x, y];
                if (p - localBg > minAbove16 && (!useFloor || p >= floor16) && p <= max16)
                    foreground[rowOffset + x] = 1;
            }
        });

        return foreground;
    }

    /// <summary>Builds the same mask directly from an OpenCvSharp native-depth Mat.</summary>
    /// <param name="source">Current native-depth 16-bit single-channel image.</param>
    /// <param name="bgRadius">Local-background radius in pixels.</param>
    /// <param name="minAboveBg">Minimum rise above local background.</param>
    /// <param name="absFloor">Optional absolute floor.</param>
    /// <param name="useAdaptive">True for rise-above-local-background mode; false for true pixel thresholding.</param>
    /// <param name="trueThreshold">True pixel threshold from normal True→Bright mapping; negative means no threshold.</param>
    /// <param name="maxThreshold">Optional identical upper bound.</param>
    /// <returns>Row-major mask where 1 means foreground.</returns>
    public static unsafe byte[] BuildForegroundMap16(Mat source, int bgRadius, float minAboveBg, float absFloor, bool useAdaptive, float trueThreshold = -1.0f, int maxThreshold = 0, bool allowVector256 = true, bool allowVector128 = true, byte[]? validityMask = null)
    {
        // Unlike the array overload, a null source is reported as an ArgumentException together
        // with the empty case.
        if (source is null || source.Empty())
            throw new ArgumentException("Source Mat is empty.", nameof(source));

        using Mat? convertedGray16 = source.Type() == MatType.CV_16UC1 ? null : EnsureGray16(source);
        // A converted copy is created only when the source is not already CV_16UC1. The using
        // declaration keeps that copy alive until the method returns, which covers every pointer
        // read below.
        Mat gray = convertedGray16 ?? source;
        int width = gray.Width;
        int height = gray.Height;
        int count = CheckedPixelCount(width, height);
        // The validity mask is checked against the pixel count before any work, so a short mask
        // fails up front instead of partway through the parallel loops.
        if (validityMask is not null) EnsureMapLength(validityMask, count, nameof(validityMask));
        byte[] foreground = GC.AllocateUninitializedArray<byte>(count);
        Array.Clear(foreground);
        if (trueThreshold < 0.0f && !useAdaptive)
        {
            Array.Fill(foreground, (byte)1);
            // Even the select-everything case honours the validity mask, so invalid pixels come
            // back as 0.
            ApplyValidityMask(foreground, validityMask, count);
            return foreground;
        }

        int threshold16 = DisplayThresholdToLeveled16(trueThreshold);
        int max16 = maxThreshold > 0 ? DisplayThresholdToLeveled16(maxThreshold) : ushort.MaxValue;

        // Step is the row length in bytes and may exceed width * 2 when rows are padded. That is
        // why every row pointer below is formed as base plus y * sourceStride, rather than by
        // indexing a packed array.
        int sourceStride = checked((int)gray.Step());
        nint sourceAddress = (nint)gray.DataPointer;

        if (!useAdaptive)
        {
            // This returns without applying the validity mask, which is harmless because the mask
            // is still all zero at this point.
            if (threshold16 >= ushort.MaxValue || max16 <= threshold16)
                return foreground;

            fixed (byte* fg = foreground)
            {
                // Pinned pointers cannot be used inside a lambda, so the address is carried in as
                // an nint. The array stays pinned for the whole Parallel.For, because that call
                // blocks until every row is done.
                nint destinationAddress = (nint)fg;
                Parallel.For(0, height, y =>
                {
                    ushort* source = (ushort*)(sourceAddress + y * sourceStride);
                    byte* destination = (byte*)destinationAddress + y * width;

                    // ThresholdRow16 writes every byte of the row, 1 or 0. The destination offset
                    // uses width rather than the source stride, because the mask is tightly
                    // packed.
                    ThresholdRow16(source, destination, width,
                        (ushort)threshold16, (ushort)max16, foregroundValue: 1,
                        allowVector256, allowVector128);
                });
            }

            // The row kernel has no notion of validity, so invalid pixels are cleared afterwards
            // in one pass.
            ApplyValidityMask(foreground, validityMask, count);
            return foreground;
        }

        int radius = Math.Max(0, bgRadius);
        int minAbove16 = DisplayDifferenceToLeveled16(minAboveBg);
        int floor16 = Math.Clamp((int)MathF.Floor(absFloor * 256.0f), 0, ushort.MaxValue);
        bool useFloor = absFloor > 0.0f;
        long windowDiameter = (long)radius * 2L + 1L;
        // Each window covers at most min(width, d) * min(height, d) pixels of 65535 or less, so at
        // the 65537 limit the largest window sum is 65537 * 65535 = 4294901755, which is below
        // 2^32. For example, radius 127 gives d = 255 and 65025 pixels, so the uint path is taken;
        // radius 128 on an image at least 257 pixels in both directions gives 66049 pixels, which
        // falls through to the long table.
        if (Math.Min(width, windowDiameter) * Math.Min(height, windowDiameter) <= 65537L)
        {
            // The helper writes directly into foreground and skips invalid pixels itself, so no
            // ApplyValidityMask call follows.
            BuildAdaptiveForegroundMap16UInt(gray, radius, minAbove16, floor16, useFloor, max16, validityMask, allowVector256, allowVector128, foreground: foreground);
            return foreground;
        }

        // Exact padded integral image.
        int stride = checked(width + 1);
        // Only the leading zero row is cleared. The row pass writes column 0 and every later
        // column of each other row, so no stale value survives. The valid-count table is allocated
        // with new and so starts zeroed.
        long[] summedAreaTable = GC.AllocateUninitializedArray<long>(checked(stride * (height + 1)));
        int[]? validCountTable = validityMask is null ? null : new int[summedAreaTable.Length];
        Array.Clear(summedAreaTable, 0, stride);

        // Build integral image in parallel, then parallelize the summation across columns.
        // Each pass is parallelized: row-sum (per-row), vertical sum (per-column chunk).
        Parallel.For(0, height, y =>
        {
            // First pass: each task computes one row's horizontal prefix sums, which depend on
            // nothing outside that row; the vertical accumulation is done in the next pass. With a
            // validity mask, only valid pixels are added, and validRow counts them, so window
            // means later average valid pixels only.
            ushort* row = (ushort*)(sourceAddress + y * sourceStride);
            long rowSum = 0;
            int validRow = 0;
            int maskRow = y * width;
            int currentRow = (y + 1) * stride;
            summedAreaTable[currentRow] = 0;
            if (validCountTable is not null) validCountTable[currentRow] = 0;
            int x;
            if (validityMask is null)
            {
                // Unrolled by eight, so each iteration performs eight dependent adds and stores;
                // the loop below finishes any remainder when the width is not a multiple of eight.
                for (x = 0; x + 8 <= width; x += 8)
                {
                    rowSum += row[x]; summedAreaTable[currentRow + x + 1] = rowSum;
                    rowSum += row[x + 1]; summedAreaTable[currentRow + x + 2] = rowSum;
                    rowSum += row[x + 2]; summedAreaTable[currentRow + x + 3] = rowSum;
                    rowSum += row[x + 3]; summedAreaTable[currentRow + x + 4] = rowSum;
                    rowSum += row[x + 4]; summedAreaTable[currentRow + x + 5] = rowSum;
                    rowSum += row[x + 5]; summedAreaTable[currentRow + x + 6] = rowSum;
                    rowSum += row[x + 6]; summedAreaTable[currentRow + x + 7] = rowSum;
                    rowSum += row[x + 7]; summedAreaTable[currentRow + x + 8] = rowSum;
                }
                for (; x < width; x++)
                {
                    rowSum += row[x];
                    summedAreaTable[currentRow + x + 1] = rowSum;
                }
                return;
            }
            for (x = 0; x < width; x++)
            {
                if (validityMask[maskRow + x] != 0)
                {
                    rowSum += row[x];
                    validRow++;
                }
                summedAreaTable[currentRow + x + 1] = rowSum;
                validCountTable![currentRow + x + 1] = validRow;
            }
        });

        // Workers are capped at the width so no chunk starts past the last column. The chunk width
        // is then rounded up to a multiple of 8 ints. For example, width 1000 with 12 workers
        // gives ceil(1000 / 12) = 84, rounded up to 88, and ceil(1000 / 88) = 12 chunks.
        int workers = Math.Min(width, Math.Max(1, CpuBudget.RecommendedComputeWorkers));
        int vectorCount = Vector256<int>.Count;
        int columnsPerChunk = (width + workers - 1) / workers;
        columnsPerChunk = ((columnsPerChunk + vectorCount - 1) / vectorCount) * vectorCount;
        int chunkCount = (width + columnsPerChunk - 1) / columnsPerChunk;
        fixed (long* integral = summedAreaTable)
        {
            fixed (int* validCounts = validCountTable)
            {
                nint summedAreaAddress = (nint)integral;
                nint validCountAddress = (nint)validCounts;
                // Second pass: each chunk owns a disjoint range of table columns starting at 1, so
                // tasks never write the same entry. Column 0 is never touched and stays zero.
                // Within a chunk, rows go strictly top to bottom, because row y adds the
                // already-finished row y - 1.
                Parallel.For(0, chunkCount, chunk =>
                {
                    long* sat = (long*)summedAreaAddress;
                    int* valid = (int*)validCountAddress;
                    int start = 1 + chunk * columnsPerChunk;
                    int end = Math.Min(width + 1, start + columnsPerChunk);
                    for (int y = 1; y <= height; y++)
                    {
                        long* previous = sat + (y - 1) * stride;
                        long* current = sat + y * stride;
                        int x = start;
                        // Only one vector width is used per row. Lanes are added element-wise, so
                        // the result matches the scalar loop exactly, and any columns left over
                        // before end are finished by the scalar tail.
                        if (allowVector256 && Vector256.IsHardwareAccelerated)
                        {
                            for (int elementBytes = Vector256<long>.Count; x + elementBytes <= end; x += elementBytes)
                            {
                                var sum = Vector256.Load(previous + x) + Vector256.Load(current + x);
                                sum.Store(current + x);
                            }
                        }
                        else if (allowVector128 && Vector128.IsHardwareAccelerated)
                        {
                            for (int elementBytes = Vector128<long>.Count; x + elementBytes <= end; x += elementBytes)
                            {
                                var sum = Vector128.Load(previous + x) + Vector128.Load(current + x);
                                sum.Store(current + x);
                            }
                        }
                        if (x < end) for (; x < end; x++) current[x] += previous[x];

                        // Pinning a null array yields a null pointer, so without a validity mask
                        // the count accumulation is skipped.
                        if (valid == null) continue;
                        int* previousValid = valid + (y - 1) * stride;
                        int* currentValid = valid + y * stride;
                        x = start;
                        if (allowVector256 && Vector256.IsHardwareAccelerated)
                        {
                            for (int elementBytes = Vector256<int>.Count; x + elementBytes <= end; x += elementBytes)
                            {
                                var sum = Vector256.Load(previousValid + x) + Vector256.Load(currentValid + x);
                                sum.Store(currentValid + x);
                            }
                        }
                        else if (allowVector128 && Vector128.IsHardwareAccelerated)
                        {
                            for (int elementBytes = Vector128<int>.Count; x + elementBytes <= end; x += elementBytes)
                            {
                                var sum = Vector128.Load(previousValid + x) + Vector128.Load(currentValid + x);
                                sum.Store(currentValid + x);
                            }
                        }
                        for (; x < end; x++) currentValid[x] += previousValid[x];
                    }
                });
            }
        }

        // Third pass: each row's mask bytes are written only by the task for that row, reading the
        // finished tables.
        fixed (byte* fg = foreground)
        {
            nint destinationAddress = (nint)fg;
            Parallel.For(0, height, y =>
        {
            ushort* row = (ushort*)(sourceAddress + y * sourceStride);
            byte* destination = (byte*)destinationAddress + y * width;
            int y0 = Math.Max(0, y - radius);
            int y1 = Math.Min(height - 1, y + radius);
            for (int x = 0; x < width; x++)
            {
                int outputIndex = y * width + x;
                // Invalid pixels are skipped and so keep the 0 they were cleared to, which makes a
                // separate ApplyValidityMask pass unnecessary here.
                if (validityMask is not null && validityMask[outputIndex] == 0) continue;
                int x0 = Math.Max(0, x - radius);
                int x1 = Math.Min(width - 1, x + radius);
                long sum = summedAreaTable[(y1 + 1) * stride + x1 + 1]
                           - summedAreaTable[y0 * stride + x1 + 1]
                           - summedAreaTable[(y1 + 1) * stride + x0]
                           + summedAreaTable[y0 * stride + x0];
                // With a validity mask, the divisor is the number of valid pixels in the window,
                // taken from the count table with the same four-corner lookup, so excluded pixels
                // affect neither the sum nor the mean.
                int count2 = validCountTable is null
                    ? (x1 - x0 + 1) * (y1 - y0 + 1)
                    : validCountTable![(y1 + 1) * stride + x1 + 1]
                      - validCountTable[y0 * stride + x1 + 1]
                      - validCountTable[(y1 + 1) * stride + x0]
                      + validCountTable[y0 * stride + x0];
                // The count can be zero only when every pixel in the window is invalid; that pixel
                // is then left at 0 rather than divided by zero.
                if (count2 <= 0) continue;
                int localBg = (int)(sum / count2);
                int p = row[x];
                if (p - localBg > minAbove16 && (!useFloor || p >= floor16) && p <= max16)
                    destination[x] = 1;
            }
        });
        }

        return foreground;
    }

    /// <summary>Builds the adaptive mask with a UInt32 summed-area table, used when every window sum fits in 32 bits.</summary>
    private static unsafe void BuildAdaptiveForegroundMap16UInt(Mat gray16, int radius, int minAbove16, int floor16, bool useFloor, int max16, byte[]? validityMask, bool allowVector256, bool allowVector128, byte[] foreground)
    {
        // Mirrors the long-table adaptive path of the Mat overload, using 32-bit table entries so
        // the tables are half the size.
        int width = gray16.Width;
        int height = gray16.Height;
        int integralStride = checked(width + 1);
        int integralCount = checked(integralStride * (height + 1));
        int sourceStride = checked((int)gray16.Step());
        nint sourceAddress = (nint)gray16.DataPointer;
        // Rented arrays can be longer than requested and can hold old contents. Only the first
        // integralCount entries are used: row 0 is cleared below and every other used entry is
        // overwritten by the row pass.
        var summedAreaTable = System.Buffers.ArrayPool<uint>.Shared.Rent(integralCount);
        int[]? validCountTable = validityMask is null ? null : System.Buffers.ArrayPool<int>.Shared.Rent(integralCount);
        try
        {
            Array.Clear(summedAreaTable, 0, integralStride);
            if (validCountTable is not null) Array.Clear(validCountTable, 0, integralStride);

            Parallel.For(0, height, y =>
            {
                ushort* row = (ushort*)(sourceAddress + y * sourceStride);
                // In C#'s default unchecked context, the row and column sums here wrap modulo
                // 2^32. The four-corner difference is still exact, because the caller only takes
                // this path when every window sum is below 2^32.
                uint rowSum = 0;
                int validRow = 0;
                int maskRow = y * width;
                int currentRow = (y + 1) * integralStride;
                summedAreaTable[currentRow] = 0;
                if (validCountTable is not null) validCountTable[currentRow] = 0;
                int x;
                if (validityMask is null)
                {
                    // Unrolled by eight like the long-table row pass; the loop below handles the
                    // remaining columns.
                    for (x = 0; x + 8 <= width; x += 8)
                    {
                        rowSum += row[x]; summedAreaTable[currentRow + x + 1] = rowSum;
                        rowSum += row[x + 1]; summedAreaTable[currentRow + x + 2] = rowSum;
                        rowSum += row[x + 2]; summedAreaTable[currentRow + x + 3] = rowSum;
                        rowSum += row[x + 3]; summedAreaTable[currentRow + x + 4] = rowSum;
                        rowSum += row[x + 4]; summedAreaTable[currentRow + x + 5] = rowSum;
                        rowSum += row[x + 5]; summedAreaTable[currentRow + x + 6] = rowSum;
                        rowSum += row[x + 6]; summedAreaTable[currentRow + x + 7] = rowSum;
                        rowSum += row[x + 7]; summedAreaTable[currentRow + x + 8] = rowSum;
                    }
                    for (; x < width; x++)
                    {
                        rowSum += row[x];
                        summedAreaTable[currentRow + x + 1] = rowSum;
                    }
                    return;
                }
                for (x = 0; x < width; x++)
                {
                    if (validityMask[maskRow + x] != 0)
                    {
                        rowSum += row[x];
                        validRow++;
                    }
                    summedAreaTable[currentRow + x + 1] = rowSum;
                    validCountTable![currentRow + x + 1] = validRow;
                }
            });

            int workers = Math.Min(width, Math.Max(1, CpuBudget.RecommendedComputeWorkers));
            int vectorElements = Vector256<uint>.Count; // 8 UInt32 lanes.
            int columnsPerChunk = (width + workers - 1) / workers;
            // Chunk widths are rounded up to a multiple of eight so each full chunk splits evenly
            // into uint vectors. With width 1000 and 12 workers this again gives 88 columns per
            // chunk and 12 chunks.
            columnsPerChunk = ((columnsPerChunk + vectorElements - 1) / vectorElements) * vectorElements;
            int chunkCount = (width + columnsPerChunk - 1) / columnsPerChunk;
            fixed (uint* integral = summedAreaTable)
            {
                fixed (int* validCounts = validCountTable)
                {
                    nint summedAreaAddress = (nint)integral;
                    nint validCountAddress = (nint)validCounts;
                    // Same column-chunk scheme as the long table: disjoint columns per task, rows
                    // in order within each chunk.
                    Parallel.For(0, chunkCount, chunk =>
                    {
                        uint* sat = (uint*)summedAreaAddress;
                        int* valid = (int*)validCountAddress;
                        int start = 1 + chunk * columnsPerChunk;
                        int end = Math.Min(width + 1, start + columnsPerChunk);
                        for (int y = 1; y <= height; y++)
                        {
                            uint* previous = sat + (y - 1) * integralStride;
                            uint* current = sat + y * integralStride;
                            int x = start;
                            if (allowVector256 && Vector256.IsHardwareAccelerated)
                            {
                                for (int elementBytes = Vector256<uint>.Count; x + elementBytes <= end; x += elementBytes)
                                {
                                    var sum = Vector256.Load(previous + x) + Vector256.Load(current + x);
                                    sum.Store(current + x);
                                }
                            }
                            else if (allowVector128 && Vector128.IsHardwareAccelerated)
                            {
                                for (int elementBytes = Vector128<uint>.Count; x + elementBytes <= end; x += elementBytes)
                                {
                                    var sum = Vector128.Load(previous + x) + Vector128.Load(current + x);
                                    sum.Store(current + x);
                                }
                            }
                            if (x < end) for (; x < end; x++) current[x] += previous[x];

                            if (valid == null) continue;
                            int* previousValid = valid + (y - 1) * integralStride;
                            int* currentValid = valid + y * integralStride;
                            x = start;
                            if (allowVector256 && Vector256.IsHardwareAccelerated)
                            {
                                for (int elementBytes = Vector256<int>.Count; x + elementBytes <= end; x += elementBytes)
                                {
                                    var sum = Vector256.Load(previousValid + x) + Vector256.Load(currentValid + x);
                                    sum.Store(currentValid + x);
                                }
                            }
                            else if (allowVector128 && Vector128.IsHardwareAccelerated)
                            {
                                for (int elementBytes = Vector128<int>.Count; x + elementBytes <= end; x += elementBytes)
                                {
                                    var sum = Vector128.Load(previousValid + x) + Vector128.Load(currentValid + x);
                                    sum.Store(currentValid + x);
                                }
                            }
                            for (; x < end; x++) currentValid[x] += previousValid[x];
                        }
                    });
                }
            }

            // The earlier pins have ended, so the tables and mask are pinned again for the final
            // pass, and their addresses are passed into the lambda as nint values.
            fixed (uint* sat = summedAreaTable)
            {
                fixed (int* valid = validCountTable)
                {
                    fixed (byte* fg = foreground)
                    {
                        nint summedAreaAddress = (nint)sat;
                        nint validCountAddress = (nint)valid;
                        nint destinationAddress = (nint)fg;
                        Parallel.For(0, height, y =>
                    {
                        uint* integral = (uint*)summedAreaAddress;
                        int* validCounts = (int*)validCountAddress;
                        ushort* row = (ushort*)(sourceAddress + y * sourceStride);
                        byte* destination = (byte*)destinationAddress + y * width;
                        int y0 = Math.Max(0, y - radius);
                        int y1 = Math.Min(height - 1, y + radius);
                        for (int x = 0; x < width; x++)
                        {
                            int outputIndex = y * width + x;
                            // Invalid pixels keep their 0, and they were already excluded from the
                            // sums and counts by the row pass.
                            if (validityMask is not null && validityMask[outputIndex] == 0) continue;
                            int x0 = Math.Max(0, x - radius);
                            int x1 = Math.Min(width - 1, x + radius);
                            uint sum = integral[(y1 + 1) * integralStride + x1 + 1]
                                       - integral[y0 * integralStride + x1 + 1]
                                       - integral[(y1 + 1) * integralStride + x0]
                                       + integral[y0 * integralStride + x0];
                            int count2 = validCounts == null
                                ? (x1 - x0 + 1) * (y1 - y0 + 1)
                                : validCounts[(y1 + 1) * integralStride + x1 + 1]
                                  - validCounts[y0 * integralStride + x1 + 1]
                                  - validCounts[(y1 + 1) * integralStride + x0]
                                  + validCounts[y0 * integralStride + x0];
                            if (count2 <= 0) continue;
                            // The unsigned division truncates. The count is known to be positive
                            // here, so the cast to uint preserves its value.
                            int localBg = (int)(sum / (uint)count2);
                            int p = row[x];
                            if (p - localBg > minAbove16 && (!useFloor || p >= floor16) && p <= max16)
                                destination[x] = 1;
                        }
                    });
                    }
                }
            }
        }
        finally
        {
            // Both arrays go back to the shared pool even when a parallel loop throws, which is
            // why all the work sits inside the try.
            System.Buffers.ArrayPool<uint>.Shared.Return(summedAreaTable);
            if (validCountTable is not null) System.Buffers.ArrayPool<int>.Shared.Return(validCountTable);
        }
    }

    /// <summary>Clears map bytes wherever the validity mask is zero, leaving all other bytes unchanged.</summary>
    public static void ApplyValidityMask(byte[] map, byte[]? validityMask, int count)
    {
        // A null mask or nonpositive count makes this a no-op before the map is checked, so a null
        // map with a null mask does not throw.
        if (validityMask is null || count <= 0) return;
        if (map is null) throw new ArgumentNullException(nameof(map));
        if (map.Length < count) throw new ArgumentException("Map is smaller than the requested pixel count.", nameof(map));
        if (validityMask.Length < count) throw new ArgumentException("Validity mask is smaller than the requested pixel count.", nameof(validityMask));
        int index = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            int vector256Size = Vector256<byte>.Count;
            // The vector loop covers the largest multiple of the vector size; for example, count
            // 70 with 32-byte vectors covers 64 bytes, and the scalar loop handles the last 6.
            int vector256Count = count - (count % vector256Size);
            ref byte destination = ref MemoryMarshal.GetArrayDataReference(map);
            ref byte mask = ref MemoryMarshal.GetArrayDataReference(validityMask);
            while (index < vector256Count)
            {
                // Each map byte is ANDed with 0xFF where its flag is nonzero, which keeps the
                // byte, or with 0x00 where the flag is zero, which clears it. This matches the
                // scalar tail.
                var samples = Vector256.LoadUnsafe(in destination, (nuint)index);
                var validFlag = Vector256.LoadUnsafe(in mask, (nuint)index);
                // Vector256.Equals produces 0xFF where the flag is zero. XOR with all ones turns that into an all-ones mask where the flag is set.
                var validBytes = Vector256.Xor(Vector256.Equals(validFlag, Vector256<byte>.Zero), Vector256<byte>.AllBitsSet);
                (samples & validBytes).StoreUnsafe(ref destination, (nuint)index);
                index += vector256Size;
            }
        }
        else if (Vector128.IsHardwareAccelerated)
        {
            int vectorSize = Vector128<byte>.Count;
            int vectorCount = count - (count % vectorSize);
            ref byte destination = ref MemoryMarshal.GetArrayDataReference(map);
            ref byte mask = ref MemoryMarshal.GetArrayDataReference(validityMask);
            while (index < vectorCount)
            {
                var samples = Vector128.LoadUnsafe(in destination, (nuint)index);
                var validFlag = Vector128.LoadUnsafe(in mask, (nuint)index);
                // Vector128.Equals produces 0xFF where the flag is zero. XOR with all ones turns that into an all-ones mask where the flag is set.
                var validBytes = Vector128.Xor(Vector128.Equals(validFlag, Vector128<byte>.Zero), Vector128<byte>.AllBitsSet);
                (samples & validBytes).StoreUnsafe(ref destination, (nuint)index);
                index += vectorSize;
            }
        }
        // Finishes the bytes the vector loop did not reach, or all of them when neither vector
        // width is accelerated.
        for (; index < count; index++) if (validityMask[index] == 0) map[index] = 0;
    }

    /// <summary>
    /// Writes one row of the band test: a byte is foregroundValue where threshold &lt; p &lt;=
    /// maximum and 0 otherwise. It uses 256-bit vectors, then 128-bit vectors, then a scalar tail,
    /// so every one of the length bytes is written.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ThresholdRow16(ushort* source, byte* destination, int length,
        ushort threshold, ushort maximum, byte foregroundValue, bool allowVector256, bool allowVector128)
    {
        int x = 0;

        if (allowVector256 && Vector256.IsHardwareAccelerated)
        {
            // Vector256 maps to AVX2 hardware, with Vector128 fallbacks covered by the next branch.
            var lowerExclusive = Vector256.Create(threshold);
            // Per-lane compares yield 0xFFFF or 0. ANDing with a vector of foregroundValue turns
            // these into foregroundValue or 0 in each ushort lane.
            var upper = Vector256.Create(maximum);
            var valueVector = Vector256.Create((ushort)foregroundValue);
            // Two ushort vectors are loaded per step because Narrow packs two of them into one
            // byte vector of the same width, so 32 samples become 32 bytes. limit256 rounds the
            // length down to a multiple of 32.
            int loadElements = Vector256<ushort>.Count * 2;
            int limit256 = length - (length % loadElements);

            while (x < limit256)
            {
                var a = Vector256.Load(source + x);
                var b = Vector256.Load(source + x + Vector256<ushort>.Count);

                var lowMask = Vector256.GreaterThan(a, lowerExclusive) &
                              Vector256.LessThanOrEqual(a, upper) &
                              valueVector;
                var highMask = Vector256.GreaterThan(b, lowerExclusive) &
                               Vector256.LessThanOrEqual(b, upper) &
                               valueVector;

                // Narrow keeps the low byte of each lane, which is exact here because every lane
                // already holds foregroundValue or 0.
                Vector256.Store(Vector256.Narrow(lowMask, highMask), destination + x);
                x += loadElements;
            }
        }

        if (allowVector128 && Vector128.IsHardwareAccelerated)
        {
            var lowerExclusive = Vector128.Create(threshold);
            var upper = Vector128.Create(maximum);
            var valueVector = Vector128.Create((ushort)foregroundValue);
            int loadElements = Vector128<ushort>.Count * 2;
            // The remainder is measured from where the 256-bit loop stopped. For length 100 with
            // AVX, x is 96 and (100 - 96) % 16 = 4, giving limit 96 and no 128-bit steps. Without
            // AVX, x is 0 and the limit is 100 - 100 % 16 = 96.
            int limit128 = length - ((length - x) % loadElements);

            while (x < limit128)
            {
                var a = Vector128.Load(source + x);
                var b = Vector128.Load(source + x + Vector128<ushort>.Count);
                var lowMask = Vector128.GreaterThan(a, lowerExclusive) &
                              Vector128.LessThanOrEqual(a, upper) &
                              valueVector;
                var highMask = Vector128.GreaterThan(b, lowerExclusive) &
                               Vector128.LessThanOrEqual(b, upper) &
                               valueVector;
                Vector128.Store(Vector128.Narrow(lowMask, highMask), destination + x);
                x += loadElements;
            }
        }

        for (; x < length; x++)
        {
            ushort p = source[x];
            // The scalar tail applies the same band test as the vector lanes.
            destination[x] = p > threshold && p <= maximum ? foregroundValue : (byte)0;
        }
    }

    /// <summary>
    /// Reports whether any of the first count bytes is nonzero. The count is clamped to the array
    /// length, and the method returns true as soon as a nonzero byte is found.
    /// </summary>
    public static unsafe bool ContainsNonZero(byte[] data, int count)
    {
        if (data is null || count <= 0) return false;
        int valid = Math.Min(count, data.Length);

        fixed (byte* source = data)
        {
            int x = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                var zero = Vector256<byte>.Zero;
                // Clearing the low bits rounds down to a multiple of the vector size, which is a
                // power of two; for example, 100 bytes with 32-byte vectors gives 96.
                int limit = valid & ~(Vector256<byte>.Count - 1);
                while (x < limit)
                {
                    if (!Vector256.EqualsAll(Vector256.Load(source + x), zero)) return true;
                    x += Vector256<byte>.Count;
                }
            }
            // This runs after the 256-bit loop, starting from where it stopped, and picks up at
            // most one remaining 16-byte block before the scalar loop.
            if (Vector128.IsHardwareAccelerated)
            {
                var zero = Vector128<byte>.Zero;
                int limit = valid & ~(Vector128<byte>.Count - 1);
                while (x < limit)
                {
                    if (!Vector128.EqualsAll(Vector128.Load(source + x), zero)) return true;
                    x += Vector128<byte>.Count;
                }
            }
            for (; x < valid; x++) if (source[x] != 0) return true;
        }
        return false;
    }
}
