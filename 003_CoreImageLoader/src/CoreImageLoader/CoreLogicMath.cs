/*
 * Computes image-analysis measures over 16-bit images, grid-sampled regions and byte masks. It
 * covers gray-level run features and a neighbour-difference ratio over a cropped grid of region
 * cells, and nearest-neighbour distance plus edge-mirrored kernel density per object centroid. It
 * also grows 8-connected regions over bit-packed foreground rows inside a tile. Both
 * region-feature kernels follow one pattern: each region's row-major grid index is mapped into the
 * crop box and sampled either through a supplied source offset or by scaling its grid position,
 * and a crop-sized scratch array comes from the stack up to 8192 cells or from ArrayPool beyond.
 * RunBFS reads foreground bits in the chunk layout that BuildRowBitmasks writes, so the masks must
 * be built first, with the same full32, mid16, tailCount and chunks values. CombineBytesInPlace
 * and AnyNonZero are standalone vectorised helpers over byte masks and bit words.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using CommunityToolkit.HighPerformance;
using FIVE.Geometry;
using OpenCvSharp;
namespace CoreImageLoader
{
    public static partial class CoreLogicMath
    {
        public static Vector256<short> vKB, vKG, vKR;
        /// <summary>
        /// STEP (16) is the shift that packs y above x in RunBFS queue entries, the byte offset of
        /// the second 16-byte half in BuildRowBitmasks, and, shifted right by 2, the four-level
        /// stride of the GLRLM acutance sum.
        /// </summary>
        const int STEP = 16, BYTES_PER_STEP = STEP * 3;

        private const int BIN_COUNT = 65536;
        private const int LookupSize = 25000;
        private const int TARGET_LENGTH = 4000;
        private const FloatComparisonMode ModeAbove = FloatComparisonMode.OrderedLessThanOrEqualNonSignaling;
        private const FloatComparisonMode ModeBelow = FloatComparisonMode.OrderedGreaterThanSignaling;

        /// <summary>Max GLRLM memory levels (0..255 after shift by 8).</summary>
        private const int GlrlmMaxLevels = 256;

        /// <summary>
        /// Builds a 256-entry lookup indexed by quantized level i, holding (i+1)² or, when invert
        /// is set, 1/(i+1)². The +1 keeps level 0 from dividing by zero. For example, i = 2 gives
        /// 9, or 1/9 when inverted.
        /// </summary>
        private static double[] BuildGlrlmTable(bool invert)
        {
            var table = new double[GlrlmMaxLevels];
            for (int i = 0; i < GlrlmMaxLevels; i++)
            {
                double label = i + 1d;
                table[i] = invert ? 1d / (label * label) : label * label;
            }

            return table;
        }

        /// <summary>GLRLM 3-moment band.</summary>
        /// <returns>
        /// short_run_low_gray_run_emphasis = mean(1/(level+1)^2),
        /// long_run_high_gray_run_emphasis = mean((level+1)^2),
        /// acutance = sum over levels of (runs at level)^2, divided by the run count.
        /// </returns>
        public static unsafe (double shortRunLowGrayRunEmphasis, double longRunHighGrayRunEmphasis, double acutance) GlrlmRunLengthFeatures(
            ushort* imgPtr,
            int width,
            int height,
            int shift,
            int glrlmShift,
            int[] regionIndices,
            int regionCount,
            int gridW,
            int minGridX,
            int maxGridX,
            int minGridY,
            int maxGridY)
            => GlrlmRunLengthFeatures(
                imgPtr,
                width,
                height,
                shift,
                glrlmShift,
                regionIndices,
                regionCount,
                gridW,
                Math.Max(1, height >> shift),
                minGridX,
                maxGridX,
                minGridY,
                maxGridY);

        /// <summary>
        /// Samples one quantized level per region into a crop-sized grid and counts a run start in
        /// each of four directions wherever the neighbouring level differs. It then averages the
        /// per-run table values and the squared per-level counts over the run total. The shorter
        /// overload supplies gridH as height &gt;&gt; shift, at least 1; for example, height 2048
        /// with shift 4 gives 128.
        /// </summary>
        public static unsafe (double shortRunLowGrayRunEmphasis, double longRunHighGrayRunEmphasis, double acutance) GlrlmRunLengthFeatures(
            ushort* imgPtr,
            int width,
            int height,
            int shift,
            int glrlmShift,
            int[] regionIndices,
            int regionCount,
            int gridW,
            int gridH,
            int minGridX,
            int maxGridX,
            int minGridY,
            int maxGridY,
            int[]? sourceOffsets = null)
        {
            // A missing input or an empty or inverted crop box yields all three features as zero
            // instead of throwing.
            if (imgPtr == null ||
                regionIndices == null ||
                regionCount <= 0 ||
                gridW <= 0 ||
                minGridX > maxGridX ||
                minGridY > maxGridY)
            {
                return (0, 0, 0);
            }

            int cropW = maxGridX - minGridX + 1;
            int cropH = maxGridY - minGridY + 1;
            if (cropW <= 0 || cropH <= 0)
                return (0, 0, 0);

            // The product is taken in long and capped at int.MaxValue / 4 so that cells ·
            // sizeof(int), used below as a byte length, cannot overflow.
            long cellsLong = (long)cropW * cropH;
            if (cellsLong <= 0 || cellsLong > int.MaxValue / 4)
                return (0, 0, 0);
            int cells = (int)cellsLong;
            // Shifts outside 8..15 fall back to 10. Keeping the shift at 8 or more bounds the
            // level count: shift 8 gives (65535 >> 8) + 1 = 256 levels, shift 10 gives 64 and
            // shift 15 gives 2.
            if (glrlmShift < 8 || glrlmShift > 15)
                glrlmShift = 10;

            // Any ushort sample shifted right by glrlmShift is at most 65535 >> glrlmShift, so
            // every stored level is an index below levels and inside the 256-entry tables.
            int levels = (65535 >> glrlmShift) + 1;
            if (levels > GlrlmMaxLevels)
                levels = GlrlmMaxLevels;

            // Scratch buffers come from the stack up to 8192 ints (32 KB) and from ArrayPool above
            // that. Rent may return a longer array, so only the first cells or regionCount entries
            // are used, and both rentals go back in the finally block.
            int[]? rentedOccupiedCrop = cells > 8192
                ? ArrayPool<int>.Shared.Rent(cells)
                : null;
            Span<int> occupiedCrop = rentedOccupiedCrop != null
                ? rentedOccupiedCrop.AsSpan(0, cells)
                : stackalloc int[cells];
            int[]? rentedOccupiedRegions = regionCount > 8192
                ? ArrayPool<int>.Shared.Rent(regionCount)
                : null;
            Span<int> occupiedRegions = rentedOccupiedRegions != null
                ? rentedOccupiedRegions.AsSpan(0, regionCount)
                : stackalloc int[regionCount];

            // The per-level run tally feeds the acutance sum; it is cleared explicitly so counts
            // start at zero whatever the stack memory held.
            int* runsPerLevel = stackalloc int[levels];
            new Span<int>(runsPerLevel, levels).Clear();

            // Marks a crop cell with no sampled region; stored levels are never negative, so -1
            // cannot collide with a real level.
            const int NoValue = -1;

            try
            {
                fixed (int* occGrayPtr = occupiedCrop)
                fixed (double* invSqPtr = GlrlmInvSqTable)
                fixed (double* sqPtr = GlrlmSqTable)
                {
                    // Filling every byte with 0xFF makes each int -1, which is NoValue, in a
                    // single pass.
                    new Span<byte>(occGrayPtr, cells * sizeof(int)).Fill(0xFF);

                    // Without sourceOffsets, grid cell (gridX, gridY) samples the image at gridX ·
                    // width / gridW truncated, and likewise for y. For example, width 2048 and
                    // gridW 64 give a scale of 32, so gridX 7 reads column 224.
                    double cellScaleX = (double)width / Math.Max(1, gridW);
                    double cellScaleY = (double)height / Math.Max(1, gridH);
                    int occupiedCount = 0;

                    for (int i = 0; i < regionCount; i++)
                    {
                        // Region indices are row-major in the full grid: with gridW 10, index 37
                        // is gridY 3, gridX 7. The unsigned comparison below rejects negative and
                        // too-large crop coordinates in one test.
                        int gridIdx = regionIndices[i];
                        int gridY = gridIdx / gridW;
                        int gridX = gridIdx - gridY * gridW;
                        int cropX = gridX - minGridX;
                        int cropY = gridY - minGridY;
                        if ((uint)cropX >= (uint)cropW || (uint)cropY >= (uint)cropH)
                            continue;

                        int srcIdx;
                        // A supplied offset is used for region i only when the array reaches that
                        // far. A negative offset or one past width · height skips the region, and
                        // when the array is shorter the remaining regions fall back to grid
                        // scaling.
                        if (sourceOffsets != null && i < sourceOffsets.Length)
                        {
                            srcIdx = sourceOffsets[i];
                            if (srcIdx < 0)
                                continue;
                            if (srcIdx >= (long)width * height)
                                continue;
                        }
                        else
                        {
                            int sampleX = (int)(gridX * cellScaleX);
                            int sampleY = (int)(gridY * cellScaleY);
                            if ((uint)sampleX >= (uint)width || (uint)sampleY >= (uint)height)
                                continue;
                            srcIdx = sampleY * width + sampleX;
                        }

                        int cropIdx = cropY * cropW + cropX;
                        // If two regions land on the same crop cell, the first keeps its level and
                        // later ones are ignored, so each occupied cell appears once in
                        // occupiedRegions.
                        if (occGrayPtr[cropIdx] == NoValue)
                        {
                            occGrayPtr[cropIdx] = imgPtr[srcIdx] >> glrlmShift;
                            occupiedRegions[occupiedCount++] = cropIdx;
                        }
                    }

                    double shortRunLowGrayRunEmphasis = 0.0;
                    double longRunHighGrayRunEmphasis = 0.0;
                    int runCount = 0;

                    // A run is counted at its first pixel in each of four directions: its west, north,
                    // north-west or south-west neighbor has a different level.
                    for (int order = 0; order < occupiedCount; order++)
                    {
                        // Cells are visited in the order their regions were first seen. An empty
                        // neighbour holds -1 and so always differs from the cell's level, which
                        // means a cell beside a gap or on the crop border starts a run.
                        int cropIdx = occupiedRegions[order];
                        int level = occGrayPtr[cropIdx];
                        int localY = cropIdx / cropW;
                        int localX = cropIdx - localY * cropW;
                        // Each direction is tested independently, so an isolated cell starts four
                        // runs, one per direction, and raises runCount by four.
                        if (localX == 0 || occGrayPtr[cropIdx - 1] != level)
                            AccumulateGlrlmRun(level, invSqPtr, sqPtr, runsPerLevel, ref shortRunLowGrayRunEmphasis, ref longRunHighGrayRunEmphasis, ref runCount);
                        if (localY == 0 || occGrayPtr[cropIdx - cropW] != level)
                            AccumulateGlrlmRun(level, invSqPtr, sqPtr, runsPerLevel, ref shortRunLowGrayRunEmphasis, ref longRunHighGrayRunEmphasis, ref runCount);
                        if (localX == 0 || localY == 0 || occGrayPtr[cropIdx - cropW - 1] != level)
                            AccumulateGlrlmRun(level, invSqPtr, sqPtr, runsPerLevel, ref shortRunLowGrayRunEmphasis, ref longRunHighGrayRunEmphasis, ref runCount);
                        // The south-west neighbour is one row down and one column left, so every
                        // cell in the last crop row or first column starts a run in that
                        // direction.
                        if (localX == 0 || localY == cropH - 1 || occGrayPtr[cropIdx + cropW - 1] != level)
                            AccumulateGlrlmRun(level, invSqPtr, sqPtr, runsPerLevel, ref shortRunLowGrayRunEmphasis, ref longRunHighGrayRunEmphasis, ref runCount);
                    }

                    // Zero runs means no occupied cell; returning zeros avoids dividing by zero.
                    if (runCount <= 0)
                        return (0, 0, 0);

                    double acutance = 0.0;
                    int level0 = 0;
                    // Sums squared run counts four levels per iteration (STEP >> 2 is 4) and
                    // finishes the rest one by one. With 64 levels the unrolled loop covers all of
                    // them; with 2 levels only the tail loop runs.
                    for (; level0 + 4 <= levels; level0 += STEP >> 2)
                    {
                        double c0 = runsPerLevel[level0];
                        double c1 = runsPerLevel[level0 + 1];
                        double c2 = runsPerLevel[level0 + 2];
                        double c3 = runsPerLevel[level0 + 3];
                        acutance = Math.FusedMultiplyAdd(c0, c0, acutance);
                        acutance = Math.FusedMultiplyAdd(c1, c1, acutance);
                        acutance = Math.FusedMultiplyAdd(c2, c2, acutance);
                        acutance = Math.FusedMultiplyAdd(c3, c3, acutance);
                    }
                    for (; level0 < levels; level0++)
                    {
                        double c = runsPerLevel[level0];
                        acutance = Math.FusedMultiplyAdd(c, c, acutance);
                    }

                    // All three sums share the total run count as divisor. With tables holding
                    // 1/(level+1)² and (level+1)², two isolated cells at levels 0 and 1 give 8
                    // runs, four per level. Short emphasis is (4·1 + 4·0.25)/8 = 0.625, long
                    // emphasis is (4·1 + 4·4)/8 = 2.5 and acutance is (16 + 16)/8 = 4.
                    double invRunCount = 1.0 / runCount;
                    return (
                        shortRunLowGrayRunEmphasis * invRunCount,
                        longRunHighGrayRunEmphasis * invRunCount,
                        acutance * invRunCount);
                }
            }
            finally
            {
                // Rented buffers go back to the pool even when an early return exits from inside
                // the try.
                if (rentedOccupiedCrop != null)
                    ArrayPool<int>.Shared.Return(rentedOccupiedCrop);
                if (rentedOccupiedRegions != null)
                    ArrayPool<int>.Shared.Return(rentedOccupiedRegions);
            }
        }

        /// <summary>
        /// Adds one run at the given level to all three accumulators and the per-level tally. The
        /// level must be below the table and tally lengths, which the caller's shift range ensures.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void AccumulateGlrlmRun(
            int level,
            double* invSq,
            double* sq,
            int* runsPerLevel,
            ref double low,
            ref double high,
            ref int runCount)
        {
            low += invSq[level];
            high += sq[level];
            runsPerLevel[level]++;
            runCount++;
        }

        /// <summary>
        /// Scans every occupied crop cell along east and south, so every adjacent pair is tested once.
        /// </summary>
        public static unsafe double LocalVariation(
            ushort* imgPtr,
            int width,
            int height,
            int gridW,
            int gridH,
            int[] regionIndices,
            int regionCount,
            int minGridX,
            int maxGridX,
            int minGridY,
            int maxGridY,
            double populationVariance,
            int[]? sourceOffsets = null)
        {
            // At least two regions and a variance above 1e-12 are needed; otherwise the ratio is
            // reported as 0 instead of being divided by a near-zero variance.
            if (imgPtr == null ||
                regionIndices == null ||
                regionCount <= 1 ||
                gridW <= 0 ||
                gridH <= 0 ||
                populationVariance <= 1e-12 ||
                minGridX > maxGridX ||
                minGridY > maxGridY)
            {
                return 0;
            }

            int cropW = maxGridX - minGridX + 1;
            int cropH = maxGridY - minGridY + 1;
            if (cropW <= 0 || cropH <= 0)
                return 0;

            long cellsLong = (long)cropW * cropH;
            if (cellsLong <= 0 || cellsLong > int.MaxValue / 4)
                return 0;
            int cells = (int)cellsLong;
            // Each crop cell holds the image offset of its sample, or -1 when empty. Storage comes
            // from the stack up to 8192 cells and from the pool beyond that.
            int[]? occupied = cells > 8192 ? ArrayPool<int>.Shared.Rent(cells) : null;
            Span<int> occupiedCrop = occupied != null
                ? occupied.AsSpan(0, cells)
                : stackalloc int[cells];
            occupiedCrop.Fill(-1);

            try
            {
                long pixels = (long)width * height;
                // Here gridW and gridH are used directly as divisors; both were checked positive
                // above.
                double cellScaleX = (double)width / gridW;
                double cellScaleY = (double)height / gridH;
                for (int i = 0; i < regionCount; i++)
                {
                    int gridIdx = regionIndices[i];
                    int gridY = gridIdx / gridW;
                    int gridX = gridIdx - gridY * gridW;
                    int cropX = gridX - minGridX;
                    int cropY = gridY - minGridY;
                    if ((uint)cropX >= (uint)cropW || (uint)cropY >= (uint)cropH)
                        continue;

                    int idx;
                    // Offsets follow the same rule as the GLRLM kernel: supplied offsets are used
                    // only when in range, and regions beyond the array's length fall back to
                    // scaled grid positions.
                    if (sourceOffsets != null && i < sourceOffsets.Length)
                    {
                        idx = sourceOffsets[i];
                        if (idx < 0)
                            continue;
                        if (idx >= pixels)
                            continue;
                    }
                    else
                    {
                        int sampleX = (int)(gridX * cellScaleX);
                        int sampleY = (int)(gridY * cellScaleY);
                        if ((uint)sampleX >= (uint)width || (uint)sampleY >= (uint)height)
                            continue;
                        idx = sampleY * width + sampleX;
                    }

                    // A later region that maps to the same crop cell overwrites the earlier
                    // offset, so here the last one wins.
                    occupiedCrop[cropY * cropW + cropX] = idx;
                }

                // Each occupied cell owns at most its east and south edge, so every adjacent
                // occupied pair is counted once.
                double sumSquaredDifference = 0;
                // Differences use the raw 16-bit image values, not quantized levels.
                int edgeCount = 0;
                for (int y = 0; y < cropH; y++)
                {
                    int rowStart = y * cropW;
                    for (int x = 0; x < cropW; x++)
                    {
                        int idx = occupiedCrop[rowStart + x];
                        if (idx < 0)
                            continue;
                        if (x + 1 < cropW)
                        {
                            int neighborIdx = occupiedCrop[rowStart + x + 1];
                            if (neighborIdx >= 0)
                            {
                                double diff = (double)imgPtr[idx] - imgPtr[neighborIdx];
                                sumSquaredDifference = Math.FusedMultiplyAdd(diff, diff, sumSquaredDifference);
                                edgeCount++;
                            }
                        }
                        if (y + 1 < cropH)
                        {
                            // rowStart + cropW + x is the same column one row down.
                            int neighborIdx = occupiedCrop[rowStart + cropW + x];
                            if (neighborIdx >= 0)
                            {
                                double diff = (double)imgPtr[idx] - imgPtr[neighborIdx];
                                sumSquaredDifference = Math.FusedMultiplyAdd(diff, diff, sumSquaredDifference);
                                edgeCount++;
                            }
                        }
                    }
                }

                // The result is the sum of squared neighbour differences divided by twice the edge
                // count times the variance. For example, two edges with differences 3 and 4 and
                // variance 5 give 25 / (2 · 2 · 5) = 1.25. With no adjacent occupied pair the
                // result is 0.
                return edgeCount > 0
                    ? sumSquaredDifference / (edgeCount * 2.0 * populationVariance)
                    : 0;
            }
            finally
            {
                if (occupied != null)
                    ArrayPool<int>.Shared.Return(occupied);
            }
        }

        /// <summary>
        /// ROI-only LV finishing path. The caller has already enumerated the unique east/south
        /// pixel-pair image offsets, so this pass has no division or grid-to-image remap.
        /// <paramref name="neighborOffsetPairs"/> contains flattened pixel offsets:
        /// pair0left, pair0right, pair1left, pair1right, ...
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public static unsafe double LocalVariation(
            ushort* imgPtr,
            int[] neighborOffsetPairs,
            int pairValueCount,
            double populationVariance)
        {
            // At least one full pair and a variance above 1e-12 are needed; otherwise the result
            // is 0.
            if (imgPtr == null ||
                neighborOffsetPairs == null ||
                pairValueCount < 2 ||
                populationVariance <= 1e-12)
            {
                return 0;
            }

            // The count is clamped to the array length and rounded down to even so a dangling left
            // offset is dropped: 7 values become 6, which is three pairs.
            if (pairValueCount > neighborOffsetPairs.Length)
                pairValueCount = neighborOffsetPairs.Length;
            pairValueCount &= ~1;
            if (pairValueCount < 2)
                return 0;

            double sumSquaredDifference = 0;
            double sse0 = 0;
            double sse1 = 0;
            double sse2 = 0;
            // Offsets are read without range checks, so every value must index inside the image
            // buffer.
            fixed (int* pairsPtr = neighborOffsetPairs)
            {
                int i = 0;
                // Four pairs per iteration go into four separate accumulators, which shortens the
                // dependency chain between fused multiply-adds. They are merged before the tail
                // loop handles the last zero to three pairs.
                for (; i + 8 <= pairValueCount; i += 8)
                {
                    double diff0 = imgPtr[pairsPtr[i]] - imgPtr[pairsPtr[i + 1]];
                    double diff1 = imgPtr[pairsPtr[i + 2]] - imgPtr[pairsPtr[i + 3]];
                    double diff2 = imgPtr[pairsPtr[i + 4]] - imgPtr[pairsPtr[i + 5]];
                    double diff3 = imgPtr[pairsPtr[i + 6]] - imgPtr[pairsPtr[i + 7]];
                    sumSquaredDifference = Math.FusedMultiplyAdd(diff0, diff0, sumSquaredDifference);
                    sse0 = Math.FusedMultiplyAdd(diff1, diff1, sse0);
                    sse1 = Math.FusedMultiplyAdd(diff2, diff2, sse1);
                    sse2 = Math.FusedMultiplyAdd(diff3, diff3, sse2);
                }
                sumSquaredDifference += sse0 + sse1 + sse2;

                for (; i < pairValueCount; i += 2)
                {
                    double diff = (double)imgPtr[pairsPtr[i]] - imgPtr[pairsPtr[i + 1]];
                    sumSquaredDifference = Math.FusedMultiplyAdd(diff, diff, sumSquaredDifference);
                }
            }

            // Uses the same normalisation as the grid overload, with each listed pair counting as
            // one edge.
            int edgeCount = pairValueCount >> 1;
            return sumSquaredDifference / (edgeCount * 2.0 * populationVariance);
        }

        /// <summary>
        /// Thin wrapper that fixes the combine operation to OR.
        /// </summary>
        public static void OrBytesInPlace(byte[] dst, byte[] src, int length, bool allowVector256 = true, bool allowVector128 = true)
            => CombineBytesInPlace(dst, src, length, ForegroundCombineOp.Or, allowVector256, allowVector128);

        /// <summary>
        /// Applies a bitwise operation into dst, byte by byte, over the shortest of length, dst and
        /// src. Null arrays or a non-positive length leave dst unchanged.
        /// </summary>
        public static void CombineBytesInPlace(byte[] dst, byte[] src, int length, ForegroundCombineOp op, bool allowVector256 = true, bool allowVector128 = true)
        {
            if (dst == null || src == null)
                return;

            length = Math.Min(length, Math.Min(dst.Length, src.Length));
            if (length <= 0)
                return;

            int i = 0;

            // Only one vector width runs: 32-byte blocks when allowed, accelerated and long
            // enough, otherwise 16-byte blocks under the same conditions. Length 70 on the 32-byte
            // path covers bytes 0..63 and leaves 6 for the scalar loop; length 20 takes one
            // 16-byte block plus 4 scalar bytes.
            if (allowVector256 && Vector256.IsHardwareAccelerated && length >= Vector256<byte>.Count)
            {
                int step = Vector256<byte>.Count;
                for (; i <= length - step; i += step)
                {
                    var a = Vector256.LoadUnsafe(ref dst[i]);
                    var b = Vector256.LoadUnsafe(ref src[i]);

                    // Any op other than And, Xor or Except falls through to OR.
                    Vector256<byte> r = op switch
                    {
                        ForegroundCombineOp.And    => a & b,
                        ForegroundCombineOp.Xor    => a ^ b,
                        ForegroundCombineOp.Except => Vector256.AndNot(a, b),   // a & ~b
                        _                          => a | b,
                    };

                    Vector256.StoreUnsafe(r, ref dst[i]);
                }
            }
            else if (allowVector128 && Vector128.IsHardwareAccelerated && length >= Vector128<byte>.Count)
            {
                int step = Vector128<byte>.Count;
                for (; i <= length - step; i += step)
                {
                    var a = Vector128.LoadUnsafe(ref dst[i]);
                    var b = Vector128.LoadUnsafe(ref src[i]);

                    Vector128<byte> r = op switch
                    {
                        ForegroundCombineOp.And    => a & b,
                        ForegroundCombineOp.Xor    => a ^ b,
                        ForegroundCombineOp.Except => Vector128.AndNot(a, b),
                        _                          => a | b,
                    };

                    Vector128.StoreUnsafe(r, ref dst[i]);
                }
            }

            // The scalar loop finishes whatever the vector loop left, or the whole range when no
            // vector path ran, using the same operation mapping.
            for (; i < length; i++)
            {
                dst[i] = op switch
                {
                    ForegroundCombineOp.And    => (byte)(dst[i] & src[i]),
                    ForegroundCombineOp.Xor    => (byte)(dst[i] ^ src[i]),
                    ForegroundCombineOp.Except => (byte)(dst[i] & ~src[i]),
                    _                          => (byte)(dst[i] | src[i]),
                };
            }
        }

        /// <summary>
        /// Convenience overload that uses one integer bin factor as the grid-to-pixel scale on both
        /// axes.
        /// </summary>
        public static void ComputeSpatialMetrics(
            float[] centerX, float[] centerY, int count,
            int binFactor,
            double pixelWidth_um, double pixelHeight_um,
            int fovWidth_px, int fovHeight_px,
            double sigma1, double sigma2,
            int[] outNearestIdx, float[] outNearestDist,
            float[] outKDE1, float[] outKDE2)
            => ComputeSpatialMetrics(
                centerX, centerY, count,
                (double)binFactor, (double)binFactor,
                pixelWidth_um, pixelHeight_um,
                fovWidth_px, fovHeight_px,
                sigma1, sigma2,
                outNearestIdx, outNearestDist, outKDE1, outKDE2);

        /// <summary>
        /// Computes edge-corrected NN distance and mirrored-reflection KDE for every object centroid.
        /// Coordinates (centerX/Y) are in *grid/cell units*. Physical pixel size in microns is
        /// (gridToPixelScaleX · pixelWidth_um) × (gridToPixelScaleY · pixelHeight_um), and the FOV
        /// extent is fovWidth_px × fovHeight_px in native pixel units.
        ///
        /// All internal buffers (augmented point set) are rented from ArrayPool&lt;float&gt; to avoid GC
        /// pressure during large KDE computations.
        /// </summary>
        public static unsafe void ComputeSpatialMetrics(
            float[] centerX, float[] centerY, int count,
            double gridToPixelScaleX,
            double gridToPixelScaleY,
            double pixelWidth_um, double pixelHeight_um,
            int fovWidth_px, int fovHeight_px,
            double sigma1, double sigma2,
            int[] outNearestIdx, float[] outNearestDist,
            float[] outKDE1, float[] outKDE2)
        {
            // Converts the field of view to microns. The nearest-neighbour distance is capped at
            // half the shorter side; a 1000 × 800 µm field caps it at 400 µm.
            float fovWMicrons  = fovWidth_px  * (float)pixelWidth_um;
            float fovHMicrons  = fovHeight_px * (float)pixelHeight_um;

            float maxNNDist = 0.5f * MathF.Min(fovWMicrons, fovHMicrons);
            float maxNN2    = maxNNDist * maxNNDist;

            // -- DEGENERATE CASES ----------------------------------------------
            if (count < 2)
            {
                // A single object has no neighbour, so it gets index -1, the capped distance and
                // unit density; zero objects write nothing.
                if (count == 1)
                {
                    outNearestIdx[0] = -1;
                    outNearestDist[0] = maxNNDist;
                    outKDE1[0] = 1.0f;
                    outKDE2[0] = 1.0f;
                }
                return;
            }

            // Grid coordinates become microns through grid-to-pixel scale times pixel size,
            // separately per axis.
            float physSclX = (float)(gridToPixelScaleX * pixelWidth_um);
            float physSclY = (float)(gridToPixelScaleY * pixelHeight_um);

            float domainW  = fovWMicrons;
            float domainH = fovHMicrons;
            // invTwoSigma holds 2 · max(sigma1, sigma2) and serves as the border band width:
            // points closer than this to any FOV edge get mirrored.
            float invTwoSigma = 2.0f * (float)Math.Max(sigma1, sigma2);

            float hiLimitX = domainW - invTwoSigma;
            float hiLimitY = domainH - invTwoSigma;

            // -- RENT BASE COORDINATE ARRAYS ----------------------------------
            float[] posXRented = ArrayPool<float>.Shared.Rent(count);
            float[] posYRented = ArrayPool<float>.Shared.Rent(count);

            try
            {
                int borderCount = 0;
                for (int i = 0; i < count; i++)
                {
                    float x = centerX[i] * physSclX;
                    float y = centerY[i] * physSclY;
                    posXRented[i] = x;
                    posYRented[i] = y;

                    // Count mirror copies needed for cells near FOV edge
                    if (x < invTwoSigma || x > hiLimitX) borderCount++;
                    // x and y are counted separately, so a corner point adds two ghosts. This
                    // count must match the ghost loop below, which applies the same four tests, or
                    // augCount would not fit the ghosts written.
                    if (y < invTwoSigma || y > hiLimitY) borderCount++;
                }

                // -- BUILD AUGMENTED POINT SET (real + ghost cells) -------------
                int augCount = count + borderCount;
                // The augmented arrays hold the count real points first, then one ghost per
                // near-edge axis. Pooled arrays may be longer than augCount, and only the first
                // augCount entries are read.
                float[] augXRented = ArrayPool<float>.Shared.Rent(augCount);
                float[] augYRented = ArrayPool<float>.Shared.Rent(augCount);
                float[] augWRented = ArrayPool<float>.Shared.Rent(augCount);

                try
                {
                    // Copies the real coordinates into the front of the augmented arrays; each
                    // real point carries weight 1.
                    int copyBytes = count * sizeof(float);
                    fixed (float* pSrc0 = posXRented, pSrc1 = posYRented, pDst0 = augXRented, pDst1 = augYRented)
                    {
                        Buffer.MemoryCopy(pSrc0, pDst0, copyBytes, copyBytes);
                        Buffer.MemoryCopy(pSrc1, pDst1, copyBytes, copyBytes);
                    }

                    for (int i = 0; i < count; i++) augWRented[i] = 1.0f;

                    // Each ghost reflects its point across the nearby edge with weight 0.5·(1 −
                    // distance/band), which is 0.5 at the edge and falls to 0 at the band limit.
                    // With band 20, x = 5 gives a ghost at −5 with weight 0.375. With domainW 100,
                    // x = 90 gives a ghost at 110 with weight 0.25.
                    int ghostIdx = count;
                    for (int i = 0; i < count; i++)
                    {
                        float x = posXRented[i];
                        float y = posYRented[i];
                        bool indexNearLoX = x < invTwoSigma;
                        bool indexNearHiX = x > hiLimitX;
                        bool indexNearLoY = y < invTwoSigma;
                        bool indexNearHiY = y > hiLimitY;

                        if (indexNearLoX || indexNearHiX)
                        {
                            float xDist = indexNearLoX ? x : domainW - x;
                            augXRented[ghostIdx] = indexNearLoX ? -x : domainW + (domainW - x);
                            augYRented[ghostIdx] = y;
                            augWRented[ghostIdx] = 0.5f * (1.0f - xDist / invTwoSigma);
                            ghostIdx++;
                        }
                        if (indexNearLoY || indexNearHiY)
                        {
                            float yDist = indexNearLoY ? y : domainH - y;
                            augXRented[ghostIdx] = x;
                            augYRented[ghostIdx] = indexNearLoY ? -y : domainH + (domainH - y);
                            augWRented[ghostIdx] = 0.5f * (1.0f - yDist / invTwoSigma);
                            ghostIdx++;
                        }
                    }

                    // Exponent factors −1/(2σ²) for each bandwidth, so each kernel term is exp(d²
                    // · factor).
                    float invDenom1 = (float)(-1.0 / (2.0 * sigma1 * sigma1));
                    float invDenom2 = (float)(-1.0 / (2.0 * sigma2 * sigma2));
                    Vector256<float> vInvDenom1 = Vector256.Create(invDenom1);
                    Vector256<float> vInvDenom2 = Vector256.Create(invDenom2);

                    int vecSize = Vector256<float>.Count;        // 8 floats per AVX2 register
                    int augLen  = augCount;
                    // simdEnd rounds augLen down to a multiple of 8; for example, 21 points give
                    // 16 vector entries and a 5-point scalar tail.
                    int simdEnd = augLen - (augLen % vecSize);

                    // The pointers stay valid inside the parallel body because Parallel.For
                    // returns only after every iteration has finished, all within this fixed
                    // block.
                    fixed (float* pPosX = posXRented, pPosY = posYRented,
                                  pAugX = augXRented, pAugY = augYRented, pAugW = augWRented)
                    {
                        float* ppPosX = pPosX, ppPosY = pPosY;
                        float* ppAugX = pAugX, ppAugY = pAugY, ppAugW = pAugW;

                        // -- MAIN PARALLEL LOOP (one iteration per real cell) -------
                        int nnSimdEnd = count - (count % vecSize);

                        // Each iteration reads the shared coordinate buffers and writes only slot
                        // i of the four output arrays, which must hold at least count entries.
                        Parallel.For(0, count, i =>
                        {
                            float curX = ppPosX[i];
                            float curY = ppPosY[i];

                            // NND scan only over real cells.
                            float localMin = maxNN2;
                            // The search starts at the squared cap, so only neighbours strictly
                            // closer than maxNNDist are recorded.
                            int   localIdx = 0;
                            float localMinScalar = maxNN2;
                            int   localIdxScalar = 0;
                            Vector256<float> vCurX     = Vector256.Create(curX);
                            Vector256<float> vCurY     = Vector256.Create(curY);
                            // Lane indices are compared as floats, which hold integers exactly up
                            // to 2^24; this comparison is how the point's own entry is masked out
                            // of the vector scan.
                            Vector256<float> vSelfIdx  = Vector256.Create((float)i);
                            Vector256<float> vLocalMin = Vector256.Create(maxNN2);
                            Vector256<float> vLocalIdx = Vector256<float>.Zero;

                            for(int j=0;j<2;j++)
                            {
                                if(j==1)nnSimdEnd=nnSimdEnd-(nnSimdEnd%(vecSize<<1));
                                int jj = 0;
                                for (; jj < nnSimdEnd; jj += vecSize)
                                {
                                    Vector256<float> vOx    = Vector256.LoadUnsafe(in ppPosX[jj]);
                                    Vector256<float> vOy    = Vector256.LoadUnsafe(in ppPosY[jj]);
                                    Vector256<float> vDx    = vOx - vCurX;
                                    Vector256<float> vDy    = vOy - vCurY;
                                    Vector256<float> vDist2 = vDx * vDx + vDy * vDy;

                                    // Each lane keeps its own running minimum and the index that
                                    // produced it; strict less-than keeps the earlier index on
                                    // ties.
                                    Vector256<float> vMask  = Vector256.LessThan(vDist2, vLocalMin)
                                        & ~Vector256.Equals(Vector256.ConvertToSingle(Vector256.Create(jj) + Vector256.Create(0, 1, 2, 3, 4, 5, 6, 7)), vSelfIdx);

                                    // Conditional select leaves unqualified values untouched (architecturally safest)
                                    vLocalMin = Vector256.ConditionalSelect(vMask, vDist2, vLocalMin);
                                    vLocalIdx = Vector256.ConditionalSelect(vMask,
                                        Vector256.ConvertToSingle(Vector256.Create(jj) + Vector256.Create(0, 1, 2, 3, 4, 5, 6, 7)),
                                        vLocalIdx);
                                }

                                // SCALAR TAIL for NND (handles last 0..7 elements)
                                for (; jj < count; jj++)
                                {
                                    if (jj != i)
                                    {
                                        float dx = ppPosX[jj] - curX;
                                        float dy = ppPosY[jj] - curY;
                                        float d2 = dx * dx + dy * dy;
                                        if (d2 < localMinScalar) { localMinScalar = d2; localIdxScalar = jj; }
                                    }
                                }

                                // -- Horizontal SIMD reduction for NND (blended min across 8 lanes)
                                Span<float> mins = stackalloc float[8];
                                // Reduces the eight lane minima in lane order; afterwards the
                                // scalar tail's minimum replaces the result only when strictly
                                // smaller.
                                Span<float> idxs = stackalloc float[8];
                                vLocalMin.CopyTo(mins);
                                vLocalIdx.CopyTo(idxs);
                                for (int lane = 0; lane < 8; lane++)
                                    if (mins[lane] < localMin) { localMin = mins[lane]; localIdx = (int)idxs[lane]; }

                                if(localMinScalar<localMin)
                                {
                                    localMin = localMinScalar;    // Scalar tail for the NND SIMD implementation
                                    localIdx = (int)localIdxScalar;
                                }

                                // Fallback: no neighbour found within maxNNDistance, use uniform default
                                float nearestDist = MathF.Sqrt(localMin);
                                // When nothing closer than the cap was found, localMin is still
                                // maxNN2, so the stored distance equals maxNNDist; any larger root
                                // is clamped to the cap as well.
                                outNearestIdx[i]  = localIdx;
                                outNearestDist[i] = nearestDist > maxNNDist ? maxNNDist : nearestDist;
                            }
                            // --- KDE computation at both sigmas (shares neighbour loop) ---------
                            float kde1Acc = 0f, kde2Acc = 0f;

                            // The density scans real points and ghosts together and includes the
                            // point itself at distance 0 with weight 1, so every sum is at least 1
                            // before scaling.
                            Vector256<float> vCurXAug = Vector256.Create(curX);
                            Vector256<float> vCurYAug = Vector256.Create(curY);
                            Vector256<float> vAcc1    = Vector256<float>.Zero;
                            Vector256<float> vAcc2    = Vector256<float>.Zero;
                            float scalarAcc0 = 0f;
                            float scalarAcc2 = 0f;

                            // SIMD KDE scan
                            int k = 0;
                            for (; k < simdEnd; k += vecSize)
                            {
                                Vector256<float> vOx = Vector256.LoadUnsafe(in ppAugX[k]);     // unsafe
                                Vector256<float> vOy = Vector256.LoadUnsafe(in ppAugY[k]);
                                Vector256<float> vDx = vOx - vCurXAug;
                                Vector256<float> vDy = vOy - vCurYAug;
                                Vector256<float> vD2 = vDx * vDx + vDy * vDy;

                                // Each lane adds weight × Gaussian term for both bandwidths,
                                // reusing one squared-distance computation.
                                Vector256<float> vW   = Vector256.LoadUnsafe(in ppAugW[k]);    // unsafe
                                Vector256<float> vE1  = Vector256.Exp(vD2 * vInvDenom1);           // .NET 9+
                                Vector256<float> vE2  = Vector256.Exp(vD2 * vInvDenom2);

                                vAcc1 = Vector256.FusedMultiplyAdd(vE1, vW, vAcc1);
                                vAcc2 = Vector256.FusedMultiplyAdd(vE2, vW, vAcc2);
                            }

                            // The scalar tail over the remaining augmented points adds the same
                            // weighted terms.
                            for (; k < augLen; k++)
                            {
                                float dx2 = ppAugX[k] - curX;
                                float dy2 = ppAugY[k] - curY;
                                float d2  = dx2 * dx2 + dy2 * dy2;
                                scalarAcc0 = MathF.FusedMultiplyAdd(MathF.Exp(d2 * invDenom1), ppAugW[k], scalarAcc0);
                                scalarAcc2 = MathF.FusedMultiplyAdd(MathF.Exp(d2 * invDenom2), ppAugW[k], scalarAcc2);
                            }

                            // Horizontal SIMD reduction + final add of scalar tail
                            for (int lane = 0; lane < vecSize; lane++)
                            {
                                kde1Acc += vAcc1[lane];
                                kde2Acc += vAcc2[lane];
                            }
                            kde1Acc += scalarAcc0;
                            kde2Acc += scalarAcc2;
                            // --- Normalise (reciprocal multiply) -------------------------
                            outKDE1[i] = kde1Acc * ((2.0f/0.75f)/MathF.PI);
                            // Both densities use the same fixed factor, (2/0.75)/π ≈ 0.849, so a
                            // point whose only non-negligible term is itself ends near 0.849.
                            outKDE2[i] = kde2Acc * ((2.0f/0.75f)/MathF.PI);
                        });
                    }
                }
                finally
                {
                    // Augmented buffers and coordinate buffers each have their own finally, so
                    // both sets go back to the pool even if the parallel loop throws.
                    ArrayPool<float>.Shared.Return(augXRented, clearArray: false);
                    ArrayPool<float>.Shared.Return(augYRented, clearArray: false);
                    ArrayPool<float>.Shared.Return(augWRented, clearArray: false);
                }
            }
            finally
            {
                ArrayPool<float>.Shared.Return(posXRented, clearArray: false);
                ArrayPool<float>.Shared.Return(posYRented, clearArray: false);
            }
        }

        // ==========================================
        // ==========================================
        // 1. LOCAL BFS GROWTH (STRICTLY TILE-BOUND)
        // ==========================================
        [SkipLocalsInit]
        public static unsafe int RunBFS(
            int[] seedIndices, int seedCount, int gridW,
            int boxL, int boxT, int cropW, int cropH,
            int chunks, int full32, int mid16, int tailCount,
            byte[] occupied, uint* fgBits,
            uint* occBits, int[] bfsQueue,
            FIVE.Geometry.Point[] result)
        {
            // Grows 8-connected regions from seeds across foreground bits inside a cropW × cropH
            // box at (boxL, boxT). The byte map occupied and the bitset occBits both record
            // claimed pixels and are updated together, but expansion consults only occBits and
            // fgBits. qR and qW are read and write cursors of a FIFO with no wrap-around, so
            // bfsQueue needs room for every seed plus every newly claimed pixel.
            int ptCount = 0;
            int qR = 0;
            int qW = 0;

            fixed (FIVE.Geometry.Point* pPtr = result)
            {
                fixed (byte* pOccupied = occupied)
                {
                    // --- Seed initialization ---
                    for (int s = 0; s < seedCount; s++)
                    {
                        // Seed grid indices are converted to crop-local coordinates, and seeds
                        // outside the box are dropped.
                        int gIdx = seedIndices[s];
                        int lx = (gIdx % gridW) - boxL;
                        int ly = (gIdx / gridW) - boxT;

                        if ((uint)lx < (uint)cropW && (uint)ly < (uint)cropH)
                        {
                            int flatIdx = ly * cropW + lx;
                            // A seed is claimed if not already claimed but is enqueued either way.
                            // Seeds are never added to result; only pixels claimed during
                            // expansion are.
                            if (pOccupied[flatIdx] == 0)
                            {
                                pOccupied[flatIdx] = 1;
                                int ci = ChunkIndex(lx, full32);
                                int bp = ChunkBitPos(lx, full32);
                                occBits[ly * chunks + ci] |= (1U << bp);
                            }
                            // Queue entries pack x in the low 16 bits and y above it (STEP is 16),
                            // so each crop coordinate must fit in 16 bits.
                            bfsQueue[qW++] = lx | (ly << STEP);
                        }
                    }


                    if (qW == 0) return 0;

                    // --- BFS expansion ---
                    while (qR < qW)
                    {
                        int packed = bfsQueue[qR++];
                        int lx = packed & 0xFFFF;
                        // The unsigned shift recovers y without sign extension, which keeps y
                        // values of 32768 and above correct.
                        int ly = packed >>> 16;

                        // The 3 × 3 neighbourhood is clipped to the crop, and its column span can
                        // cross a chunk boundary. For example, lx 32 with full32 ≥ 2 covers column
                        // 31 in chunk 0 and columns 32–33 in chunk 1, so every chunk from chLo to
                        // chHi is visited.
                        int yLo = Math.Max(0, ly - 1);
                        int yHi = Math.Min(cropH - 1, ly + 1);
                        int xLo = Math.Max(0, lx - 1);
                        int xHi = Math.Min(cropW - 1, lx + 1);

                        int chLo = ChunkIndex(xLo, full32);
                        int chHi = ChunkIndex(xHi, full32);

                        for (int ny = yLo; ny <= yHi; ny++)
                        {
                            int rowChunk = ny * chunks;

                            for (int ci = chLo; ci <= chHi; ci++)
                            {
                                int colStart, colEnd;
                                // colStart is the first crop column of chunk ci; lo and hi turn
                                // the clipped neighbourhood into bit positions within that chunk.
                                ChunkColumnRange(ci, full32, mid16, tailCount, cropW,
                                                 out colStart, out colEnd);

                                int clampStart = Math.Max(xLo, colStart);
                                int clampEnd = Math.Min(xHi, colEnd);
                                int lo = clampStart - colStart;
                                int hi = clampEnd - colStart;
                                uint rangeMask = BitRangeMask(lo, hi);

                                // Candidate = foreground ∩ ~claimed ∩ range
                                uint cands = fgBits[rowChunk + ci] & ~occBits[rowChunk + ci] & rangeMask;
                                // Claimed pixels, the current one included, are excluded through
                                // ~occBits, so each pixel is claimed and enqueued at most once
                                // during expansion.
                                if (cands == 0) continue;

                                while (cands != 0)
                                {
                                    // Takes the lowest set candidate bit; cands &= cands − 1 then
                                    // clears it, turning 0b10100 into 0b10000.
                                    int bit = System.Numerics.BitOperations.TrailingZeroCount(cands);
                                    int realX = colStart + bit;

                                    int npFlat = ny * cropW + realX;
                                    pOccupied[npFlat] = 1;

                                    occBits[rowChunk + ci] |= (1U << bit);

                                    bfsQueue[qW++] = realX | ny << STEP;
                                    // Result points use full-grid coordinates, not crop
                                    // coordinates, and result needs room for every newly claimed
                                    // pixel.
                                    pPtr[ptCount++] = new FIVE.Geometry.Point(boxL + realX, boxT + ny);

                                    cands &= (cands - 1);
                                }
                            }
                        }
                    }
                }
            }

            // Returns how many points were written to result, which is 0 when no seed fell inside
            // the box.
            return ptCount;
        }

        // ==========================================
        // 2. CROP EXTRACTION (CONTIGUOUS SEQUENTIAL ROW COPIES)
        // ==========================================
        /// <summary>
        /// Copies a cropW × cropH window starting at (boxL, boxT) from the source, one row at a time.
        /// </summary>
        public static unsafe void ExtractCrop(byte[] source, byte[] dest, int srcWidth, int boxL, int boxT, int cropW, int cropH)
        {
            // Row r of dest starts at r · cropW and comes from source row boxT + r, starting at
            // column boxL. Nothing is bounds-checked, so the window must lie inside source and
            // dest must hold cropW · cropH bytes.
            fixed (byte* pSrc = source, pDst = dest)
            {
                for (int row = 0; row < cropH; row++)
                {
                    byte* srcRow = pSrc + (boxT + row) * srcWidth + boxL;
                    byte* dstRow = pDst + row * cropW;
                    Buffer.MemoryCopy(srcRow, dstRow, cropW, cropW);
                }
            }
        }

        // ==========================================
        // 3. ROW-GROUPED BITMASK CONSTRUCTION
        // ==========================================
        public static unsafe void BuildRowBitmasks(byte[] fgCrop, uint* fgBits, int cropW, int cropH,
                                                      int full32, int mid16, int tailCount, int chunks)
        {
            // Each row is split into full32 chunks of 32 columns, then one 16-column chunk when
            // mid16 is set, then a tail of tailCount columns, and is written as words starting at
            // row · chunks. Bit b of a word is column colStart + b, set when that byte is
            // non-zero. For example, cropW 61 as full32 1, mid16 1 and tailCount 13 gives three
            // words per row.
            int full32Pixels = full32 << 5;
            int mid16Pixels = mid16 << 4;

            fixed (byte* pCrop = fgCrop)
            {
                for (int row = 0; row < cropH; row++)
                {
                    byte* pRow = pCrop + row * cropW;
                    int baseIdx = row * chunks;
                    int chunkOut = 0;

                    // --- 32-bit blocks ---
                    if (Vector256.IsHardwareAccelerated)
                    {
                        int i = 0;
                        while (i < full32)
                        {
                            // Comparing with zero flags the zero bytes; inverting the 32 extracted
                            // sign bits leaves one bit per non-zero byte, in column order.
                            Vector256<byte> vZeroMask = Vector256.Equals(Vector256.Load(pRow + (i << 5)),
                                                                         Vector256<byte>.Zero);
                            fgBits[baseIdx + chunkOut] = ~vZeroMask.ExtractMostSignificantBits();
                            i++; chunkOut++;
                        }
                    }
                    else if (Vector128.IsHardwareAccelerated)
                    {
                        int i = 0;
                        while (i < full32)
                        {
                            byte* pChunk32 = pRow + (i << 5);
                            Vector128<byte> v0 = Vector128.Load(pChunk32);
                            Vector128<byte> v1 = Vector128.Load(pChunk32 + STEP);
                            // Each 16-byte half yields 16 bits. The inversion also sets the upper
                            // 16 bits, which & 0xFFFF removes before the halves are joined.
                            uint local0 = (~Vector128.Equals(v0, Vector128<byte>.Zero).ExtractMostSignificantBits()) & 0xFFFFU;
                            uint local1 = (~Vector128.Equals(v1, Vector128<byte>.Zero).ExtractMostSignificantBits()) & 0xFFFFU;
                            fgBits[baseIdx + chunkOut] = local0 | (local1 << (STEP));
                            i++; chunkOut++;
                        }
                    }
                    else
                    {
                        // SCALAR FALLBACK
                        int i = 0;
                        while (i < full32)
                        {
                            uint mask = 0U;
                            byte* pChunk32 = pRow + (i << 5);
                            for (int b = 0; b < (STEP << 1); b++)
                                if (pChunk32[b] != 0) mask |= (1U << b);
                            fgBits[baseIdx + chunkOut] = mask;
                            i++; chunkOut++;
                        }
                    }

                    // --- 16-bit mid-chunk block ---
                    if (mid16 > 0)
                    {
                        // The mid chunk reads 16 bytes starting at column 32 · full32, and its
                        // mask again drops the upper 16 bits set by the inversion.
                        byte* pMid = pRow + full32Pixels;

                        if (Vector128.IsHardwareAccelerated)
                        {
                            Vector128<byte> vVal = Vector128.Load(pMid);
                            Vector128<byte> vCmp = Vector128.Equals(vVal, Vector128<byte>.Zero);
                            fgBits[baseIdx + chunkOut] = ~vCmp.ExtractMostSignificantBits() & 0xFFFFU;
                        }
                        else
                        {
                            // SCALAR FALLBACK
                            uint mask = 0U;
                            for (int i = 0; i < (STEP << 0); i++)
                                if (pMid[i] != 0) mask |= (1U << i);
                            fgBits[baseIdx + chunkOut] = mask;
                        }
                        chunkOut++;
                    }

                    // --- Tail remainder ---
                    if (tailCount > 0)
                    {
                        // The tail is read byte by byte, so no column past cropW − 1 is touched.
                        uint mask = 0U;
                        byte* pTail = pRow + full32Pixels + mid16Pixels;
                        for (int i = 0; i < tailCount; i++)
                            if (pTail[i] != 0) mask |= (1U << i);
                        fgBits[baseIdx + chunkOut] = mask;
                    }
                }
            }
        }

        // ==========================================
        // 4. DISPATCHED CHUNK BITFIELD UTILITIES
        // ==========================================
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe bool AnyNonZero(uint* bits, int count)
        {
            // Tests count words for any set bit, eight or four at a time when vectors are
            // accelerated and then one by one. It returns at the first non-zero block and returns
            // false for count 0.
            int i = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                int step = Vector256<uint>.Count;
                for (; i <= count - step; i += step)
                    if (!Vector256<uint>.Zero.Equals(Vector256.Load(bits + i)))
                        return true;
            }
            else if (Vector128.IsHardwareAccelerated)
            {
                int step = Vector128<uint>.Count;
                for (; i <= count - step; i += step)
                    if (!Vector128<uint>.Zero.Equals(Vector128.Load(bits + i)))
                        return true;
            }

            for (; i < count; i++)
                if (bits[i] != 0U) return true;

            return false;
        }

        // ==========================================
        // 5. HYBRID CHUNK AND COLUMN INDEX UTILITIES
        // ==========================================
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ChunkIndex(int x, int full32)
        {
            // Columns below 32 · full32 map to 32-wide chunks, and past that chunks are 16 wide.
            // With full32 2 (boundary 64), x 40 maps to chunk 1, x 70 to chunk 2 and x 85 to chunk
            // 3.
            int boundary = full32 << 5;
            if (x < boundary) return x >> 5;
            return full32 + ((x - boundary) >> 4);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ChunkBitPos(int x, int full32)
        {
            // Gives the bit within the chunk that ChunkIndex picks: x 40 is bit 8, and x 85 is (85
            // − 64) & 15 = bit 5.
            int boundary = full32 << 5;
            if (x < boundary) return x & 0x1F;
            return (x - boundary) & 0x0F;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ChunkColumnRange(int chunkIdx, int full32, int mid16, int tailCount, int cropW,
                                            out int colStart, out int colEnd)
        {
            // Returns the inclusive column span of a chunk. With full32 2, mid16 1 and cropW 85,
            // chunk 0 spans 0–31, chunk 1 spans 32–63, chunk 2 spans 64–79 and chunk 3 spans
            // 80–84, since the last chunk ends at cropW − 1.
            if (chunkIdx < full32)
            {
                colStart = chunkIdx << 5;
                colEnd = colStart + 31;
            }
            else if (mid16 > 0 && chunkIdx == full32)
            {
                colStart = full32 << 5;
                colEnd = colStart + 15;
            }
            else
            {
                colStart = (full32 << 5) + (mid16 << 4);
                colEnd = cropW - 1;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static uint BitRangeMask(int lo, int hi)
        {
            // Sets bits lo through hi inclusive. hi of 31 or more is special-cased because C#
            // masks int shift counts to five bits, so 1 << 32 would equal 1; -1 supplies all 32
            // bits instead. For example, lo 3 and hi 5 give 63 & ~7 = 56, which is bits 3–5.
            int upper = hi >= 31 ? -1 : (1 << (hi + 1)) - 1;
            uint lower = (1u << lo) - 1u;

            return (uint)upper & ~lower;
        }
    }
}
