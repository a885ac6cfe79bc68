/*
 * Image-threshold and resampling helpers for the partial CoreLogicMath class. Histograms are
 * reduced to lists of ushort bin indices by random sampling against a shared random table that is
 * created on first use and only ever grows. Binary byte masks are grown or shrunk with OpenCV
 * distance transforms followed by a vectorized float threshold, and BGR pixel buffers are
 * thresholded or masked in place row by row. 16-bit grayscale Mats are resized with or without a
 * validity map, measured over grid cells, copied to byte grids and thresholded from display-scale
 * values. Most Mat entry points go through EnsureGray8 or EnsureGray16, which return a new Mat the
 * caller must dispose, and several loops use Parallel.For over rows or batches that write disjoint
 * output ranges.
 */
using CommunityToolkit.HighPerformance;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CoreImageLoader;

public static partial class CoreLogicMath
{
    /// <summary>
    /// Creates or grows the shared RandomTable so it has at least requiredLength entries, each
    /// filled from rnd.Value.NextSingle(). Existing entries are kept when the table grows, so each
    /// index keeps the same random value for the life of the table and repeated ReduceHistogram
    /// calls on the same histogram select the same bins. The table never shrinks.
    /// </summary>
    static void InitializeRandomTable(int requiredLength)
    {
        // 1. Initial Creation
        if (RandomTable == null)
        {
            // Create with the required size to avoid an immediate resize
            RandomTable = new float[Math.Max(LookupSize, requiredLength)];
            for (int i = 0; i < RandomTable.Length; i++)
            {
                RandomTable[i] = rnd.Value.NextSingle();
            }
        }

        // 2. Resize if the new data is larger than the current table
        if (requiredLength > RandomTable.Length)
        {
            int previousLength = RandomTable.Length;
            // Array.Resize copies the old entries into the longer array; only the slots from
            // previousLength upward are filled below.
            Array.Resize(ref RandomTable, requiredLength);

            // Fill the new space (current + new)
            for (int i = previousLength; i < requiredLength; i++)
            {
                RandomTable[i] = rnd.Value.NextSingle();
            }
        }
    }
    /// <summary>
    /// Expands a histogram range into a list of bin indices in which each index from minIndex to
    /// maxIndex inclusive is repeated according to its count bucket. For example, histogram[40] =
    /// 1200 adds 40 three times, a count of 20000 adds five copies, and counts of 1 to 9 add none,
    /// the same as empty bins. The output is in ascending bin order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort[] HistogramToFrequencyArray(ushort[] histogram, int minIndex, int maxIndex)
    {
        var list = new List<ushort>();
        for (int i = minIndex; i <= maxIndex; i++)
        {
            ushort freq = histogram[i];
            ushort val = (ushort)i;

            int factor = freq switch
            {
                >= 15000 => 5,
                >= 10000 => 4,
                >= 1000 => 3,
                >= 100 => 2,
                >= 10 => 1,
                > 0 => 0,
                _ => 0
            };
            // Enumerable.Repeat with a factor of zero yields nothing, so low-count bins drop out
            // of the result.
            list.AddRange(Enumerable.Repeat(val, factor));
        }
        return [.. list];
    }
    /// <summary>
    /// Fills or grows RandomTable to the histogram's length before sampling; the two-argument
    /// overload depends on this because it reads RandomTable[i] for every bin index. TARGET_LENGTH
    /// is passed on as the target.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort[] ReduceHistogram(ushort[] histogram, int minIndex, int maxIndex)
    {
        InitializeRandomTable(histogram.Length);
        histogram = ReduceHistogram(histogram, TARGET_LENGTH);
        return histogram;
    }
    /// <summary>
    /// Selects bin indices at random, trying each entry of ProbabilityLevels in order; a bin is
    /// kept when its RandomTable value is below the probability assigned to its count bucket. The
    /// first level that keeps fewer than targetLength indices is returned at once. If no level
    /// does, the last level's selection is cut to targetLength. RandomTable must already cover
    /// histogram.Length entries, and the returned arrays hold ascending bin indices.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort[] ReduceHistogram(ushort[] histogram, int targetLength)
    {
        int length = histogram.Length;
        if (length < targetLength)
        {
            // The input is returned as the same array instance, unchanged.
            return histogram; // No reduction needed
        }

        var result = new List<ushort>(length);
        ushort[] finalResult = [];

        foreach (var probabilities in ProbabilityLevels)
        {
            // Each level starts a fresh selection, so only the most recent level's list survives
            // the loop. If ProbabilityLevels is empty, the initial empty list becomes the result.
            result = new List<ushort>(length);

            // Six probabilities per level, indexed from the highest count bucket (15000 or more)
            // down to the lowest (1 to 9).
            float thresholdVeryHigh = probabilities[0];
            float thresholdHigh = probabilities[1];
            float thresholdMedium = probabilities[2];
            float thresholdMediumLow = probabilities[3];
            float thresholdLow = probabilities[4];
            float thresholdVeryLow = probabilities[5];

            for (var i = 0; i < histogram.Length; i++)
            {
                var freq = histogram[i];

                float p = freq switch
                {
                    >= 15000 => thresholdVeryHigh,
                    >= 10000 => thresholdHigh,
                    >= 1000 => thresholdMedium,
                    >= 100 => thresholdMediumLow,
                    >= 10 => thresholdLow,
                    >= 1 => thresholdVeryLow,
                    _ => 0.0f // Zero frequency
                };

                // Bins are looked up by index rather than given a fresh draw, so each bin's
                // outcome depends only on its fixed table value and its bucket probability. For
                // example, a bin with count 250 and thresholdMediumLow set to 0.4 is kept whenever
                // RandomTable[i] is below 0.4, and it gets the same result on every call.
                float reciprocal = RandomTable[i];
                
                if (reciprocal < p)
                {
                    result.Add((ushort)i);
                }
            }
            if (result.Count < targetLength)
            {
                // The selection is returned without truncation: with targetLength 256, a level
                // that keeps 200 bins returns those 200.
                return result.ToArray();
            }
        }
        finalResult = result.ToArray();
        // Reached only when every level kept at least targetLength bins; Array.Resize keeps the
        // lowest indices and drops the highest bins.
        if (finalResult.Length > targetLength)
        {
            Array.Resize(ref finalResult, targetLength); // Truncate if it exceeds target
        }
        return finalResult;
    }

    /// <summary>
    /// Population standard deviation (dividing by n, not n - 1), computed in float precision in one
    /// pass from the sum and the sum of squares. Example: {2,4,4,4,5,5,7,9} gives sum 40, mean 5
    /// and sum of squares 232, so the variance is 232/8 - 25 = 4 and the result is 2. An empty list
    /// returns 1, not 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float CalculateStandardDeviation<T>(IList<T> data) where T : INumber<T>
    {
        int n = data.Count;
        if (n == 0) return 1f;

        float sum = 0, sumOfSquares = 0;

        for (int i = 0; i < n; i++)
        {
            float val = float.CreateChecked(data[i]);
            sum += val;
            // FusedMultiplyAdd is hardware accelerated on modern CPUs (FMA3/FMA4)
            sumOfSquares = MathF.FusedMultiplyAdd(val, val, sumOfSquares);
        }

        float mean = sum / n;
        // Variance = E[X^2] - (E[X])^2
        float variance = (sumOfSquares / n) - (mean * mean);

        // The one-pass formula can dip slightly below zero from float cancellation when values are
        // nearly equal; clamping at zero keeps Sqrt from returning NaN.
        return MathF.Sqrt(MathF.Max(variance, 0f));
    }

    /// <summary>
    /// Writes 255 or 0 into dst for each of the length floats in src. With markAbove true an
    /// element is set when it is at or below threshold; with false, when it is strictly above. Uses
    /// 256-bit vectors when accelerated, otherwise 128-bit, otherwise a scalar loop, and every path
    /// applies the same comparison. Both buffers must hold at least length elements.
    /// </summary>
    static unsafe void ThresholdFloat(
    float* src,
    byte* dst,
    int length,
    float threshold,
    bool markAbove)
    {
        if (Vector256.IsHardwareAccelerated)
        {
            Vector256<float> thresholdVec = Vector256.Create(threshold);
            int vectorSize = Vector256<float>.Count; // 8 floats per batch
            // limit rounds length down to whole vectors: with 8 lanes and length 21, limit is 16,
            // two batches run in parallel, and elements 16 to 20 go through the scalar tail.
            int limit = length - (length % vectorSize);

            // Each batch touches only its own eight source and destination elements, so batches
            // can run in any order.
            Parallel.For(0, limit / vectorSize, batchIndex =>
            {
                int i = batchIndex * vectorSize;
                var v = Vector256.Load(src + i);

                // markAbove (Close): 255 if <= threshold | markAbove(Far): 255 if > threshold
                var comparison = markAbove
                    ? Vector256.LessThanOrEqual(v, thresholdVec)
                    : Vector256.GreaterThan(v, thresholdVec);

                // Extract bits and store directly
                uint bits = Vector256.ExtractMostSignificantBits(comparison);
                // ExtractMostSignificantBits packs one bit per lane, with lane 0 in bit 0.
                // StoreThresholdMaskBits receives those bits, the lane count and this batch's
                // destination.
                StoreThresholdMaskBits(dst + i, bits, vectorSize);
            });

            // Scalar tail for remaining pixels
            for (int i = limit; i < length; i++)
            {
                dst[i] = markAbove
                    ? (src[i] <= threshold ? (byte)255 : (byte)0)
                    : (src[i] > threshold ? (byte)255 : (byte)0);
            }
        }
        else if (Vector128.IsHardwareAccelerated)
        {
            Vector128<float> thresholdVec = Vector128.Create(threshold);
            int vectorSize = Vector128<float>.Count;
            // The same split with 4 lanes: length 10 gives limit 8, two batches, and a two-element
            // tail.
            int limit = length - (length % vectorSize);

            Parallel.For(0, limit / vectorSize, batchIndex =>
            {
                int i = batchIndex * vectorSize;
                var v = Vector128.Load(src + i);

                var comparison = markAbove
                    ? Vector128.LessThanOrEqual(v, thresholdVec)
                    : Vector128.GreaterThan(v, thresholdVec);

                uint bits = Vector128.ExtractMostSignificantBits(comparison);
                StoreThresholdMaskBits(dst + i, bits, vectorSize);
            });

            for (int i = limit; i < length; i++)
            {
                dst[i] = markAbove
                    ? (src[i] <= threshold ? (byte)255 : (byte)0)
                    : (src[i] > threshold ? (byte)255 : (byte)0);
            }
        }
        else
        {
            // Scalar fallback
            for (int i = 0; i < length; i++)
            {
                dst[i] = markAbove
                    ? (src[i] <= threshold ? (byte)255 : (byte)0)
                    : (src[i] > threshold ? (byte)255 : (byte)0);
            }
        }
    }

    /// <summary>
    /// Grows a mask by pixels when pixels is positive, shrinks it by -pixels through ShrinkMask
    /// when negative, and returns the same array instance when zero. Growing first inverts the mask
    /// so that pixels equal to 255 become the zeros DistanceTransform measures from. Every pixel
    /// then carries its approximate Euclidean distance to the nearest 255 pixel, and ThresholdFloat
    /// marks each pixel at most pixels - 0.5 away. Example: pixels 3 gives a limit of 2.5, so
    /// pixels 1 or 2 steps from the shape are set and those 3 steps away are not. mask.Length must
    /// equal width * height, because that many floats are read from the distance map.
    /// </summary>
    public static unsafe byte[] ExpandOrShrinkMask(byte[] mask, int width, int height, int pixels)
    {
        if (mask == null) throw new ArgumentNullException(nameof(mask));
        if (pixels < 0) return ShrinkMask(mask, width, height, -pixels);
        if (pixels == 0) return mask;

        // An uninitialized array is enough because ThresholdFloat writes all mask.Length bytes.
        byte[] result = GC.AllocateUninitializedArray<byte>(mask.Length);

        // Threshold math for closing
        float thresholdDist = pixels - 0.5f;

        // No pooling here! We allocate a new mask grid and let the GC clean it up when closed.
        fixed (byte* maskPtr = mask)
        fixed (byte* dstPtr = result)
        using (Mat srcMat = Mat.FromPixelData(height, width, MatType.CV_8UC1, (IntPtr)maskPtr, 0))
        using (Mat invertedMat = new Mat())
        {
            // srcMat points at the pinned mask array, so it is used only inside the fixed block.
            Cv2.BitwiseNot(srcMat, invertedMat);

            using (Mat distMat = new Mat())
            {
                // L2 with the 5x5 mask yields a single-channel float distance to the nearest zero
                // pixel of invertedMat, which the float pointer cast below relies on.
                Cv2.DistanceTransform(invertedMat, distMat, DistanceTypes.L2, DistanceTransformMasks.Mask5, 4);

                // distMat is freshly allocated, so its rows are contiguous and can be read as one
                // run of width * height floats.
                float* distPtr = (float*)distMat.Data;
                ThresholdFloat(distPtr, dstPtr, mask.Length, thresholdDist, markAbove: true);
            }
        }

        return result;
    }

    /// <summary>
    /// Shrinks a mask by pixels. DistanceTransform on the mask itself gives each nonzero pixel its
    /// approximate distance to the nearest zero pixel, and only pixels farther than pixels - 0.5
    /// stay 255. Example: pixels 2 gives a limit of 1.5, so a border pixel at distance 1 is cleared
    /// and one at distance 2 is kept. Zero or negative pixels return the input array itself. The
    /// same width * height length rule as ExpandOrShrinkMask applies.
    /// </summary>
    public static unsafe byte[] ShrinkMask(byte[] mask, int width, int height, int pixels)
    {
        if (mask == null) throw new ArgumentNullException(nameof(mask));
        if (pixels <= 0) return mask;

        byte[] result = GC.AllocateUninitializedArray<byte>(mask.Length);

        // Kept distinct for shrinking
        float thresholdDist = pixels - 0.5f;

        fixed (byte* maskPtr = mask)
        fixed (byte* dstPtr = result)
        using (Mat srcMat = Mat.FromPixelData(height, width, MatType.CV_8UC1, (IntPtr)maskPtr, 0))
        using (Mat distMat = new Mat())
        {
            // Here any nonzero value counts as inside the shape, whereas growing treats only 255
            // as inside.
            Cv2.DistanceTransform(srcMat, distMat, DistanceTypes.L2, DistanceTransformMasks.Mask5, 4);

            float* distPtr = (float*)distMat.Data;
            ThresholdFloat(distPtr, dstPtr, mask.Length, thresholdDist, markAbove: false);
        }

        return result;
    }

    // Operates on 3-byte BGR pixels
    public static unsafe void ThresholdQuickly(
        byte* src, byte* dst,
        int width, int height, int stride,
        byte threshold,
        bool markAbove)
    {
        // Each row reads 3-byte pixels through stride and writes one byte per pixel to dst at y *
        // width, so dst is a packed width * height map while src rows may be padded. A pixel
        // counts as above when its byte at offset 2 is strictly greater than threshold. markAbove
        // decides whether pixels above the threshold get 255 or 0. Rows are independent, so they
        // run in parallel.
        Parallel.For(0, height, y =>
        {
            byte* rowSrc = src + (y * stride);
            int rowDstIdx = y * width;
            int x = 0;

            // Only use vectors if we have enough room
            int vectorWidth = width - 7;
            // The vector loop runs while x < width - 7, so pixels x to x + 7 all exist and the
            // last 8-byte load ends exactly at the final byte of pixel x + 7. Example: width 20
            // handles x = 0 and 8 with vectors and pixels 16 to 19 in the scalar tail.
            if (vectorWidth > 0 && Vector256.IsHardwareAccelerated)
            {
                var vThreshold = Vector256.Create((int)threshold);

                for (; x < vectorWidth; x += 8) // 8 pixels per 256-bit batch
                {
                    // Three 8-byte loads cover the 24 bytes of eight 3-byte pixels
                    ulong q1 = *(ulong*)(rowSrc + x * 3);
                    // q2 covers bytes 8 to 15 of the eight-pixel group, and q3 covers bytes 16 to
                    // 23.
                    ulong q2 = *(ulong*)((byte*)(rowSrc + x * 3 + 8));
                    long q3 = *(long*)((byte*)(rowSrc + x * 3 + 16));

                    // Third byte of each pixel (byte offsets 2, 5, 8, 11, 14, 17, 20, 23)
                    int p0 = (int)(q1 >> STEP);
                    // Each shift moves a wanted byte into the low eight bits, and the 0xFF mask
                    // below clears the rest: q1 >> 40 takes byte 5, (int)q2 byte 8, q2 >> 24 byte
                    // 11, and q3 >>> 8, 32 and 56 take bytes 17, 20 and 23.
                    int p1 = (int)(q1 >> 40);
                    int p2 = (int)q2;
                    int p3 = (int)(q2 >> 24);
                    int p4 = (int)(q2 >> BYTES_PER_STEP);
                    int p5 = (int)(q3 >>> 8);
                    int p6 = (int)(q3 >>> 32);
                    int p7 = (int)(q3 >>> 56);

                    // Create channel vector
                    var vScalar = Vector256.Create(p0, p1, p2, p3, p4, p5, p6, p7);

                    // Threshold test
                    var vCmp = Vector256.GreaterThan(
                        Vector256.BitwiseAnd(vScalar, Vector256.Create(0x000000FF)),
                        vThreshold
                    );
                    // Extract bits
                    uint bits = Vector256.ExtractMostSignificantBits(vCmp);

                    // Only the low eight bits carry lanes, so the inverted mask is cut back to
                    // them. A pixel equal to threshold then counts as below, matching the scalar
                    // tail.
                    if (!markAbove)
                        bits = ~bits & 0xFF; // Flip if we want pixels *below* threshold

                    // Pack 8 bits into single bytes in the destination
                    for (int j = 0; j < 8; j++)
                    {
                        // Bit j belongs to pixel x + j.
                        dst[rowDstIdx + x + j] = ((bits >> j) & 0x01) != 0 ? (byte)255 : (byte)0;
                    }
                }
            }

            // Scalar tail for remaining pixels
            for (; x < width; x++)
            {
                byte g = rowSrc[x * 3 + 2];
                dst[rowDstIdx + x] = g > threshold ? (markAbove ? (byte)255 : (byte)0)
                                                   : (markAbove ? (byte)0 : (byte)255);
            }
        });
    }

    /// <summary>
    /// Blackens 3-byte pixels in place using a packed width * height mask. With keep true, pixels
    /// whose mask byte is 0 are zeroed and any nonzero byte keeps the pixel. With keep false, only
    /// mask bytes exactly 0xFF zero the pixel, so values such as 1 leave it untouched. Rows run in
    /// parallel.
    /// </summary>
    public static unsafe void ApplyMask(byte* ptr, int stride, int width, int height, byte[] mask, bool keep = true)
    {
        if (keep)
            Parallel.For(0, height, y =>
            {
                byte* rowPtr = ptr + (y * stride);
                var rowMaskIdx = y * width;
                for (var x = 0; x < width; x++)
                {
                    if (mask[rowMaskIdx + x] == 0)
                    {
                        byte* p = rowPtr + (x * 3);
                        p[0] = 0; p[1] = 0; p[2] = 0;
                    }
                }
            });
        else
        {
            Parallel.For(0, height, y =>
            {
                byte* rowPtr = ptr + (y * stride);
                var rowMaskIdx = y * width;
                for (var x = 0; x < width; x++)
                {
                    if (mask[rowMaskIdx + x] == 0xFF)
                    {
                        byte* p = rowPtr + (x * 3);
                        p[0] = 0; p[1] = 0; p[2] = 0;
                    }
                }
            });
        }

    }

    /// <summary>
    /// Validates an image size and returns width * height as an int. The product is formed in long,
    /// so for example 50000 x 50000 (2.5 billion) throws instead of wrapping. Both failures report
    /// the width parameter name.
    /// </summary>
    static int CheckedPixelCount(int width, int height)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(width),
                $"Image dimensions must be positive. Width={width}, Height={height}.");

        long count = (long)width * (long)height;
        if (count > int.MaxValue)
            throw new ArgumentOutOfRangeException(
                nameof(width),
                $"Image dimensions are too large. Width={width}, Height={height}.");

        return (int)count;
    }

    /// <summary>
    /// Requires map to hold at least pixelCount bytes; longer maps pass, and callers here read only
    /// the first pixelCount bytes.
    /// </summary>
    static void EnsureMapLength(byte[] map, int pixelCount, string parameterName)
    {
        if (map == null)
            throw new ArgumentNullException(parameterName);

        if (map.Length < pixelCount)
            throw new ArgumentException(
                parameterName + " is smaller than width * height.",
                parameterName);
    }

    /// <summary>
    /// Converts to 8-bit gray and shrinks each dimension by integer division with area averaging.
    /// For example, 101 x 50 with factor 4 becomes 25 x 12, and a factor larger than a dimension
    /// leaves that dimension at 1. The caller owns the returned Mat.
    /// </summary>
    public static Mat ResizeGray8ByFactor(Mat source, int factor)
    {
        if (source == null || source.Empty())
            throw new ArgumentException("Source Mat is empty.", nameof(source));

        // EnsureGray8 returns a new Mat that is disposed here, which is why factor <= 1 returns a
        // clone rather than grayMat itself.
        using var grayMat = EnsureGray8(source);

        if (factor <= 1)
            return grayMat.Clone();

        int targetWidth = Math.Max(1, grayMat.Width / factor);
        int targetHeight = Math.Max(1, grayMat.Height / factor);

        var result = new Mat();

        Cv2.Resize(
            grayMat,
            result,
            new OpenCvSharp.Size(targetWidth, targetHeight),
            0,
            0,
            InterpolationFlags.Area);

        return result;
    }

    /// <summary>
    /// The 16-bit counterpart of ResizeGray8ByFactor: a source that is already CV_16UC1 is used
    /// without conversion, and the factor &lt;= 1 clone ensures the caller's source is never
    /// returned as the result.
    /// </summary>
    public static Mat ResizeGray16ByFactor(Mat source, int factor)
    {
        if (source == null || source.Empty())
            throw new ArgumentException("Source Mat is empty.", nameof(source));

        using Mat? converted = source.Type() == MatType.CV_16UC1
            ? null
            : EnsureGray16(source);
        // converted is null when source is already CV_16UC1, and the using declaration skips null,
        // so the caller's Mat is never disposed here.
        Mat grayMat = converted ?? source;

        if (factor <= 1)
            return grayMat.Clone();

        int targetWidth = Math.Max(1, grayMat.Width / factor);
        int targetHeight = Math.Max(1, grayMat.Height / factor);

        var result = new Mat();

        Cv2.Resize(
            grayMat,
            result,
            new OpenCvSharp.Size(targetWidth, targetHeight),
            0,
            0,
            InterpolationFlags.Area);

        return result;
    }

    /// <summary>
    /// Resizes a 16-bit image by factor, averaging only pixels marked valid in validityMask, and
    /// returns a 0/1 validity map for the result through resizedValidity, packed at targetWidth
    /// bytes per row. validityMask is read as sourceWidth bytes per row, and any nonzero byte marks
    /// a valid pixel. factor &lt;= 1 copies the image and normalizes the map. Factors 2, 4 or 8
    /// that divide both dimensions use an exact block average, and every other factor uses OpenCV
    /// area resizing of weighted values.
    /// </summary>
    public static unsafe Mat ResizeGray16ByFactor(
        Mat source,
        int factor,
        byte[] validityMask,
        out byte[] resizedValidity)
    {
        if (source == null || source.Empty())
            throw new ArgumentException("Source Mat is empty.", nameof(source));

        using Mat? converted = source.Type() == MatType.CV_16UC1
            ? null
            : EnsureGray16(source);

        Mat image = converted ?? source;
        int sourceWidth = image.Width;
        int sourceHeight = image.Height;

        // Overflowing dimensions and masks too short for every source pixel are rejected before
        // any pointer reads.
        int pixelCount = CheckedPixelCount(sourceWidth, sourceHeight);
        EnsureMapLength(validityMask, pixelCount, nameof(validityMask));

        int targetWidth = factor <= 1 ? sourceWidth : Math.Max(1, sourceWidth / factor);
        int targetHeight = factor <= 1 ? sourceHeight : Math.Max(1, sourceHeight / factor);
        resizedValidity = GC.AllocateUninitializedArray<byte>(
            CheckedPixelCount(targetWidth, targetHeight),
            pinned: false);

        if (factor <= 1)
        {
            // Any nonzero byte becomes 1 (255 becomes 1, for example), so every path returns the
            // same 0/1 encoding.
            for (int i = 0; i < pixelCount; i++)
                resizedValidity[i] = (byte)(validityMask[i] != 0 ? 1 : 0);

            return image.Clone();
        }

        // For exact 2:1, 4:1 and 8:1 reductions a dedicated, cache-friendly
        // loop computes the exact per-block average of valid pixels.
        if ((factor == 2 || factor == 4 || factor == 8) &&
            sourceWidth % factor == 0 &&
            sourceHeight % factor == 0)
        {
            var result = new Mat(
                targetHeight,
                targetWidth,
                MatType.CV_16UC1);

            // Step can exceed width * 2 bytes for padded Mats, so image rows are addressed by
            // stride while validity maps are addressed by width.
            int sourceStride = checked((int)image.Step());
            int resultStride = checked((int)result.Step());

            nint sourceAddress = (nint)image.DataPointer;
            nint resultAddress = (nint)result.DataPointer;

            fixed (byte* validityPointer = validityMask)
            fixed (byte* resizedValidityPointer = resizedValidity)
            {
                // Pointers are carried as nint because C# does not allow fixed locals to be used
                // inside the lambda passed to Parallel.For.
                nint validityAddress = (nint)validityPointer;
                nint resizedValidityAddress = (nint)resizedValidityPointer;

                Parallel.For(0, targetHeight, targetY =>
                {
                    ushort* row = (ushort*)(resultAddress + (targetY * resultStride));
                    byte* validRow = (byte*)resizedValidityAddress + (targetY * targetWidth);

                    // Each target pixel averages the non-overlapping factor x factor block
                    // starting at (targetX * factor, targetY * factor), so target rows can be
                    // filled in parallel.
                    int sourceY0 = targetY * factor;

                    for (int targetX = 0; targetX < targetWidth; targetX++)
                    {
                        int sourceX0 = targetX * factor;
                        ulong sum = 0;
                        int count = 0;

                        for (int sourceY = sourceY0; sourceY < sourceY0 + factor; sourceY++)
                        {
                            ushort* sourceRow = (ushort*)(
                                sourceAddress + (sourceY * sourceStride));
                            byte* sourceValidRow = (byte*)validityAddress + (sourceY * sourceWidth);

                            for (int sourceX = sourceX0; sourceX < sourceX0 + factor; sourceX++)
                            {
                                if (sourceValidRow[sourceX] == 0)
                                    continue;

                                sum += sourceRow[sourceX];
                                count++;
                            }
                        }

                        // A block with no valid pixel becomes 0 and is marked invalid.
                        if (count == 0)
                        {
                            row[targetX] = 0;
                            validRow[targetX] = 0;
                        }
                        else
                        {
                            // Uses banker's rounding on the exact mean. With factor 2, valid
                            // values 100, 200 and 50 give 350 / 3 = 116.67, stored as 117. Values
                            // 100 and 101 average 100.5 and are stored as 100, while 101 and 102
                            // average 101.5 and are stored as 102.
                            double rounded = Math.Round(
                                (double)sum / count,
                                MidpointRounding.ToEven);

                            row[targetX] = (ushort)rounded;
                            validRow[targetX] = 1;
                        }
                    }
                });
            }

            return result;
        }

        var correctedResult = new Mat();

        // Resize the 16-bit intensity and validity models separately so
        // transparent pixels never become black interior. The quotient keeps
        // fractional values (including 1e-12) before conversion to 16-bit.
        using var validSource = new Mat(
            sourceHeight,
            sourceWidth,
            MatType.CV_8UC1);

        fixed (byte* validityPointer = validityMask)
        using (var mask = Mat.FromPixelData(
            sourceHeight,
            sourceWidth,
            MatType.CV_8UC1,
            (IntPtr)validityPointer,
            sourceWidth))
        {
            // A threshold of 0 with Binary turns every nonzero validity byte into 255 and leaves 0
            // as 0, so the weight conversion below yields exactly 1.0 or 0.0. The mask Mat points
            // at the pinned array, so it is used only inside the fixed block.
            Cv2.Threshold(
                mask,
                validSource,
                0,
                255,
                ThresholdTypes.Binary);
        }

        using var validFloat = new Mat();
        validSource.ConvertTo(
            validFloat,
            MatType.CV_32FC1,
            1.0 / 255.0,
            0.0);

        using var valueFloat = new Mat();
        image.ConvertTo(
            valueFloat,
            MatType.CV_32FC1,
            1.0,
            0.0);

        using var weightedValueFloat = new Mat();
        // Zeroing invalid values before resizing means they add nothing to the area sums.
        Cv2.Multiply(
            valueFloat,
            validFloat,
            weightedValueFloat,
            1.0,
            MatType.CV_32FC1.Value);

        var targetSize = new OpenCvSharp.Size(
            targetWidth,
            targetHeight);

        using var validWeightFloat = new Mat();
        using var weightedSumFloat = new Mat();

        // Area resizing the weights and the weighted values gives each target pixel its valid
        // fraction and its valid sum divided by the block area; their quotient is the mean of the
        // valid pixels only. Example: factor 3 with three valid pixels of 300 in a 3x3 block gives
        // weight 3/9 and weighted sum 900/9 = 100, and 100 / (1/3) = 300.
        Cv2.Resize(
            validFloat,
            validWeightFloat,
            targetSize,
            0,
            0,
            InterpolationFlags.Area);

        Cv2.Resize(
            weightedValueFloat,
            weightedSumFloat,
            targetSize,
            0,
            0,
            InterpolationFlags.Area);

        using var safeWeightFloat = new Mat();
        // The 1e-12 floor prevents division by zero; a fully invalid area has weighted sum 0 and
        // divides to 0.
        Cv2.Max(
            validWeightFloat,
            1e-12,
            safeWeightFloat);

        using var correctedFloat = new Mat();
        Cv2.Divide(
            weightedSumFloat,
            safeWeightFloat,
            correctedFloat,
            1.0,
            MatType.CV_32FC1);

        // Converting to 16 bits rounds and saturates, so quotients outside 0 to 65535 are clamped.
        correctedFloat.ConvertTo(
            correctedResult,
            MatType.CV_16UC1,
            1.0,
            0.0);

        // Read the area-weighted coverage directly instead of re-thresholding
        // the interpolated mask. A target pixel with no more than one
        // ten-millionth of coverage is treated as masked.
        byte* weightRow = validWeightFloat.DataPointer;
        long weightStep = validWeightFloat.Step();

        byte* resultRow = correctedResult.DataPointer;
        long resultStep = correctedResult.Step();

        const float minimumCoverage = 0.0000001f;

        // This sequential pass writes every entry of resizedValidity, fully replacing its
        // uninitialized contents.
        for (int targetY = 0; targetY < targetHeight; targetY++)
        {
            float* rowWeight = (float*)((nint)weightRow + (targetY * weightStep));
            ushort* rowResult = (ushort*)((nint)resultRow + (targetY * resultStep));

            int mapRow = targetY * targetWidth;

            for (int targetX = 0; targetX < targetWidth; targetX++)
            {
                bool valid = rowWeight[targetX] > minimumCoverage;
                resizedValidity[mapRow + targetX] = (byte)(valid ? 1 : 0);

                // Pixels with negligible coverage are forced to 0 rather than keeping the quotient
                // of a near-zero weight.
                if (!valid)
                    rowResult[targetX] = 0;
            }
        }

        return correctedResult;
    }

   

    /// <summary>
    /// Checks that source holds at least sourceWidth * sourceHeight values, with the product taken
    /// in long so it cannot wrap, then pins the array and forwards to the pointer overload. Any
    /// failed check returns false with both outputs zeroed.
    /// </summary>
    public static unsafe bool TryMeasureExpandedGridIntensity(
        ushort[] source,
        int sourceWidth,
        int sourceHeight,
        int[] gridPixelIndices,
        int start,
        int end,
        int gridWidth,
        int gridHeight,
        out double sum,
        out int sampleCount)
    {
        sum = 0d;
        sampleCount = 0;

        if (source == null ||
            sourceWidth <= 0 ||
            sourceHeight <= 0 ||
            source.Length < (long)sourceWidth * sourceHeight)
        {
            return false;
        }

        fixed (ushort* sourcePointer = source)
            return TryMeasureExpandedGridIntensity(
                sourcePointer,
                sourceWidth,
                sourceHeight,
                gridPixelIndices,
                start,
                end,
                gridWidth,
                gridHeight,
                out sum,
                out sampleCount);
    }

    /// <summary>
    /// Sums source pixels under selected cells of a coarser grid laid over the image. Entries
    /// gridPixelIndices[start..end) are row-major cell indices. Each cell maps to the source span
    /// from gx * sourceWidth / gridWidth up to (gx + 1) * sourceWidth / gridWidth, and likewise in
    /// y. sum and sampleCount accumulate over all listed cells, so a repeated index is counted
    /// again, and indices outside the grid are skipped. The pointer must address at least
    /// sourceWidth * sourceHeight values in rows of sourceWidth.
    /// </summary>
    public static unsafe bool TryMeasureExpandedGridIntensity(
        ushort* source,
        int sourceWidth,
        int sourceHeight,
        int[] gridPixelIndices,
        int start,
        int end,
        int gridWidth,
        int gridHeight,
        out double sum,
        out int sampleCount)
    {
        sum = 0d;
        sampleCount = 0;

        if (source == null ||
            gridPixelIndices == null ||
            sourceWidth <= 0 ||
            sourceHeight <= 0 ||
            gridWidth <= 0 ||
            gridHeight <= 0)
        {
            return false;
        }

        // start and end are clamped into the index array and end is raised to start when lower, so
        // a reversed or out-of-range span measures nothing and returns false.
        int clampedStart = Math.Clamp(start, 0, gridPixelIndices.Length);
        int clampedEnd = Math.Clamp(end, clampedStart, gridPixelIndices.Length);
        if (clampedStart >= clampedEnd)
            return false;

        // checked throws OverflowException when the cell count does not fit in an int.
        int gridBoundary = checked(gridWidth * gridHeight);

        for (int n = clampedStart; n < clampedEnd; n++)
        {
            int index = gridPixelIndices[n];
            // The uint cast rejects negative indices and indices at or past the grid size in one
            // comparison.
            if ((uint)index >= (uint)gridBoundary)
                continue;

            int gy = index / gridWidth;
            int gx = index - gy * gridWidth;

            // long arithmetic keeps gx * sourceWidth from overflowing. Example: sourceWidth 10 and
            // gridWidth 4 give cell 0 columns 0 to 1 and cell 1 columns 2 to 4 (10/4 = 2, 20/4 =
            // 5).
            int x0 = (int)((long)gx * sourceWidth / gridWidth);
            int x1 = (int)((long)(gx + 1) * sourceWidth / gridWidth);
            int y0 = (int)((long)gy * sourceHeight / gridHeight);
            int y1 = (int)((long)(gy + 1) * sourceHeight / gridHeight);

            // A grid finer than the image can map a cell to zero width; for example, sourceWidth 3
            // and gridWidth 4 give x0 = x1 = 0 for cell 0. Widening to one pixel keeps every cell
            // sampled, even if neighbouring cells share a source pixel.
            if (x1 <= x0) x1 = Math.Min(sourceWidth, x0 + 1);
            if (y1 <= y0) y1 = Math.Min(sourceHeight, y0 + 1);

            for (int y = y0; y < y1; y++)
            {
                ushort* row = source + ((int)y * sourceWidth);

                for (int x = x0; x < x1; x++)
                {
                    sum += row[x];
                    sampleCount++;
                }
            }
        }

        // False when no listed index fell inside the grid.
        return sampleCount > 0;
    }



    /// <summary>
    /// Copies an image, converted to 8-bit gray, into a byte[width, height] array indexed as [x,
    /// y]. C# rectangular arrays keep the last index contiguous, so element [x, y] sits at offset x
    /// * height + y. Each x is therefore one contiguous destination run, filled from a source
    /// column read through the stride.
    /// </summary>
    public static unsafe byte[,] MatToByteGrid(Mat source)
    {
        if (source == null || source.Empty())
            throw new ArgumentException("Source Mat is empty.", nameof(source));

        using Mat grayMat = EnsureGray8(source);

        int width = grayMat.Width;
        int height = grayMat.Height;

        byte[,] result = new byte[width, height];

        int stride = checked((int)grayMat.Step());
        byte* source0 = grayMat.DataPointer;

        // Span2D supplies a pinnable reference to element [0, 0], from which the whole grid is
        // addressed linearly.
        Span2D<byte> span = new Span2D<byte>(result);

        fixed (byte* destination0 = &span.GetPinnableReference())
        {
            for (int x = 0; x < width; x++)
            {
                // The grid stores pixels with the first array index as x
                // and the second as y.
                byte* destinationColumn = destination0 + (x * height);

                for (int y = 0; y < height; y++)
                    destinationColumn[y] = source0[(y * stride) + x];
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a new single-channel 8-bit Mat that the caller must dispose. 3-channel input is
    /// converted as BGR, 4-channel input as BGRA, 1-channel input is used as is, and any other
    /// channel count throws NotSupportedException. Input that is already 8-bit gray is cloned, so
    /// the caller never receives source itself.
    /// </summary>
    private static Mat EnsureGray8(Mat source)
    {
        Mat grayMat = source;
        bool ownsConvertedMat = false;

        if (source.Channels() == 3)
        {
            grayMat = new Mat();
            Cv2.CvtColor(source, grayMat, ColorConversionCodes.BGR2GRAY);
            ownsConvertedMat = true;
        }
        else if (source.Channels() == 4)
        {
            grayMat = new Mat();
            Cv2.CvtColor(source, grayMat, ColorConversionCodes.BGRA2GRAY);
            ownsConvertedMat = true;
        }
        else if (source.Channels() != 1)
        {
            throw new NotSupportedException(
                $"Unsupported Mat channel count: {source.Channels()}.");
        }

        if (grayMat.Depth() == MatType.CV_8U)
        {
            return ownsConvertedMat ? grayMat : grayMat.Clone();
        }

        Mat converted = new Mat();

        // 16-bit values are divided by 257, so 65535 maps to 255 and 257 * k maps to k. Other
        // depths use scale 1, and ConvertTo saturates values outside 0 to 255.
        double scale = grayMat.Depth() == MatType.CV_16U
            ? 1.0 / 257.0
            : 1.0;

        grayMat.ConvertTo(
            converted,
            MatType.CV_8U,
            scale);

        // The intermediate gray Mat is released once converted holds its own data.
        if (ownsConvertedMat)
        {
            grayMat.Dispose();
        }

        return converted;
    }
    /// <summary>
    /// Like EnsureGray8 but produces CV_16UC1 with the same channel rules. 8-bit values are
    /// multiplied by 257, so 255 becomes 65535 and the full 16-bit range is reached exactly; other
    /// depths keep scale 1 and saturate.
    /// </summary>
    private static Mat EnsureGray16(Mat source)
    {
        Mat grayMat = source;
        bool ownsConvertedMat = false;

        if (source.Channels() == 3)
        {
            grayMat = new Mat();
            Cv2.CvtColor(
                source,
                grayMat,
                ColorConversionCodes.BGR2GRAY);

            ownsConvertedMat = true;
        }
        else if (source.Channels() == 4)
        {
            grayMat = new Mat();
            Cv2.CvtColor(
                source,
                grayMat,
                ColorConversionCodes.BGRA2GRAY);

            ownsConvertedMat = true;
        }
        else if (source.Channels() != 1)
        {
            throw new NotSupportedException(
                $"Unsupported Mat channel count: {source.Channels()}.");
        }

        if (grayMat.Type() == MatType.CV_16UC1)
        {
            return ownsConvertedMat ? grayMat : grayMat.Clone();
        }

        Mat converted = new Mat();

        double scale = grayMat.Depth() == MatType.CV_8U
            ? 257.0
            : 1.0;

        grayMat.ConvertTo(
            converted,
            MatType.CV_16UC1,
            scale,
            0.0);

        if (ownsConvertedMat)
        {
            grayMat.Dispose();
        }

        return converted;
    }

    public static int DisplayThresholdToLeveled16(float displayThreshold)
    {
        // The display stores 16-bit data bit-shifted to eight bits, then
        // stretches that 8-bit value over the full 16-bit display range.
        // A display threshold therefore corresponds to the top of the
        // eight-bit level: (displayThreshold + 1) * 256 - 1.
        if (float.IsNaN(displayThreshold))
            return ushort.MaxValue;

        // -1 lies below every 16-bit value; BuildThresholdMask16 turns it into an all-255 mask.
        // NaN maps to 65535, which gives an all-zero mask.
        if (displayThreshold < 0)
            return -1;

        // Examples: 0 gives 255, 127 gives 32767, and 10.5 gives 11.5 * 256 - 1 = 2943. 255 and
        // above clamp to 65535.
        int threshold = (int)MathF.Floor((displayThreshold + 1f) * 256f - 1f);
        return Math.Clamp(threshold, 0, ushort.MaxValue);
    }

    /// <summary>
    /// Builds a packed width * height byte mask from a CV_16UC1 Mat using the display threshold
    /// converted by DisplayThresholdToLeveled16. Each row goes to ThresholdRow16 together with the
    /// 16-bit threshold, the values 65535 and 255, and flags that allow or forbid the 256-bit and
    /// 128-bit vector paths. Other Mat types throw rather than being converted.
    /// </summary>
    public static unsafe byte[] BuildThresholdMask16(
        Mat source,
        float displayThreshold,
        bool allowVector256 = true,
        bool allowVector128 = true)
    {
        if (source == null || source.Empty())
            throw new ArgumentException("Source Mat is empty.", nameof(source));

        if (source.Type() != MatType.CV_16UC1)
            throw new ArgumentException("A 16-bit grayscale source is required.", nameof(source));

        int width = source.Width;
        int height = source.Height;
        byte[] mask = GC.AllocateUninitializedArray<byte>(CheckedPixelCount(width, height));
        int threshold16 = DisplayThresholdToLeveled16(displayThreshold);

        // A negative display threshold returns all 255 without reading any pixels.
        if (threshold16 < 0)
        {
            Array.Fill(mask, (byte)255);
            return mask;
        }

        // No 16-bit pixel can exceed the maximum threshold, so the cleared
        // mask is already the result and all row work can be bypassed.
        Array.Clear(mask);
        // Covers NaN thresholds and display thresholds of 255 or more.
        if (threshold16 >= 65535)
            return mask;

        int sourceStride = checked((int)source.Step());
        // Kept as nint so the Parallel.For lambda can capture the address alongside the fixed mask
        // pointer.
        nint sourceAddress = (nint)source.DataPointer;

        fixed (byte* maskPointer = mask)
        {
            nint destinationAddress = (nint)maskPointer;

            // Each row has no cross-row data dependency.
            Parallel.For(0, height, y =>
            {
                // Source rows follow Step, while mask rows are exactly width bytes.
                ushort* sourceRow = (ushort*)(sourceAddress + (y * sourceStride));
                byte* destinationRow = (byte*)destinationAddress + (y * width);
                ThresholdRow16(sourceRow, destinationRow, width, (ushort)threshold16,
                    65535, 255, allowVector256, allowVector128);
            });
        }

        return mask;
    }

    /// <summary>
    /// Converts a display-scale difference to a 16-bit difference by multiplying by 256 and
    /// flooring. NaN, zero and negative inputs give 0. Example: 3.7 gives floor(947.2) = 947, and
    /// 256 or more clamps to 65535.
    /// </summary>
    private static int DisplayDifferenceToLeveled16(float displayDifference)
    {
        // A row/column statistic difference is derived from two displayed
        // intensities. Comparing those displayed intensities returns the
        // equivalent 16-bit intensity difference.
        if (float.IsNaN(displayDifference) || displayDifference <= 0)
            return 0;

        return Math.Clamp((int)Math.Floor(displayDifference * 256f), 0, ushort.MaxValue);
    }
}
