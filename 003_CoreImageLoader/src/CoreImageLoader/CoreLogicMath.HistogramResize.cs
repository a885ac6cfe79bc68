/*
 * Builds 16-bit grayscale histograms, reads percentiles and range sums from them, converts BGR24
 * rows to BGRA32, and shrinks BGR24 images by whole factors into gray BGR24 output. Each histogram
 * is built in parallel: every worker counts into its own array, and the arrays are added into one
 * shared total under a lock. Each resize path averages only the third byte of every 3-byte source
 * pixel and writes that average to all three output bytes. The kernel-density helpers write their
 * results into static fields of CoreLogic, so every later caller sees the new bandwidth.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;
using OpenCvSharp;

namespace CoreImageLoader
{
    public static partial class CoreLogicMath
    {
        /// <summary>
        /// Counts how often each pixel value occurs in a tightly packed width×height buffer with no
        /// row padding. Each pixel value is used directly as a bin index, so every value must be
        /// below BIN_COUNT or the array access throws.
        /// </summary>
        public static unsafe uint[] Compute16BitGrayscaleHistogram(ushort* pixelPtr, int width, int height)
        {
            // Shared total that the per-worker histograms are merged into; it is touched only
            // inside the lock.
            int[] result = new int[BIN_COUNT];
            object mergeLock = new();

            // The local-init delegate hands each worker its own zeroed array, so the row body can
            // increment bins without locking.
            Parallel.For(0, height, static () => new int[BIN_COUNT],
                (y, _, localHist) =>
                {
                    ushort* rowPtr = pixelPtr + (y * width);
                    int x = 0;
                    // Rounds width down to a multiple of 8 for the unrolled loop; for width 13 the
                    // bound is 8, and the loop below handles the last 5 pixels.
                    int loopBound = width - (width & 7);

                    for (; x < loopBound; x += 8)
                    {
                        localHist[rowPtr[x]]++;
                        localHist[rowPtr[x + 1]]++;
                        localHist[rowPtr[x + 2]]++;
                        localHist[rowPtr[x + 3]]++;
                        localHist[rowPtr[x + 4]]++;
                        localHist[rowPtr[x + 5]]++;
                        localHist[rowPtr[x + 6]]++;
                        localHist[rowPtr[x + 7]]++;
                    }

                    // Picks up the 0 to 7 pixels left over after the unrolled loop.
                    for (; x < width; x++)
                        localHist[rowPtr[x]]++;

                    return localHist;
                },
                localHist =>
                {
                    // Runs once per worker after its last row, so the lock is taken once per
                    // worker rather than once per row.
                    lock (mergeLock)
                        MergeHistogram(result, localHist);
                });

            // Copies the int totals into the uint array that callers receive, once every worker
            // has merged.
            uint[] final = new uint[BIN_COUNT];
            for (int i = 0; i < BIN_COUNT; i++)
                final[i] = (uint)result[i];

            return final;
        }

        /// <summary>
        /// Same parallel counting as the ushort overload, but it reads 32-bit values, so a negative
        /// value or one at or above BIN_COUNT cannot be indexed.
        /// </summary>
        public static unsafe uint[] Compute16BitGrayscaleHistogram(int* pixelPtr, int width, int height)
        {
            int[] result = new int[BIN_COUNT];
            object mergeLock = new();

            Parallel.For(0, height, static () => new int[BIN_COUNT],
                (y, _, localHist) =>
                {
                    // Rows are contiguous, so row y starts y*width elements into the buffer.
                    int* rowPtr = pixelPtr + (y * width);
                    int x = 0;
                    int loopBound = width - (width & 7);

                    for (; x < loopBound; x += 8)
                    {
                        localHist[rowPtr[x]]++;
                        localHist[rowPtr[x + 1]]++;
                        localHist[rowPtr[x + 2]]++;
                        localHist[rowPtr[x + 3]]++;
                        localHist[rowPtr[x + 4]]++;
                        localHist[rowPtr[x + 5]]++;
                        localHist[rowPtr[x + 6]]++;
                        localHist[rowPtr[x + 7]]++;
                    }

                    for (; x < width; x++)
                        localHist[rowPtr[x]]++;

                    return localHist;
                },
                localHist =>
                {
                    lock (mergeLock)
                        MergeHistogram(result, localHist);
                });

            uint[] final = new uint[BIN_COUNT];
            for (int i = 0; i < BIN_COUNT; i++)
                final[i] = (uint)result[i];

            return final;
        }

        /// <summary>
        /// Adds source into destination bin by bin over the first BIN_COUNT entries; both arrays
        /// must hold at least that many.
        /// </summary>
        private static unsafe void MergeHistogram(int[] destination, int[] source)
        {
            int i = 0;

            // Pins both arrays so the raw-pointer vector loads and stores cannot be disturbed by
            // the garbage collector moving them.
            fixed (int* sPtr = &MemoryMarshal.GetArrayDataReference(source))
            fixed (int* dPtr = &MemoryMarshal.GetArrayDataReference(destination))
            {
                // Adds 8 ints per step where 256-bit vectors are fast; i carries over, so the
                // 128-bit and scalar loops only finish what is left.
                if (Vector256.IsHardwareAccelerated)
                {
                    int step = Vector256<int>.Count;
                    for (; i <= BIN_COUNT - step; i += step)
                    {
                        Vector256.Store(Vector256.Add(Vector256.Load(dPtr + i), Vector256.Load(sPtr + i)), dPtr + i);
                    }
                }

                // Handles a remainder of at least 4 ints, or does all the work when 256-bit
                // vectors are not accelerated.
                if (Vector128.IsHardwareAccelerated)
                {
                    int step = Vector128<int>.Count;
                    for (; i <= BIN_COUNT - step; i += step)
                    {
                        Vector128.Store(Vector128.Add(Vector128.Load(dPtr + i), Vector128.Load(sPtr + i)), dPtr + i);
                    }
                }

                // Scalar finish for any bins the vector loops could not cover as a whole block.
                for (; i < BIN_COUNT; i++)
                    dPtr[i] += sPtr[i];
            }
        }

        /// <summary>
        /// Returns the sum of histogram[minIndex..maxIndex] inclusive, clamping the bounds to the
        /// array first. A null array or an empty range gives 0.
        /// </summary>
        public static long SumHistogramRange(ushort[] histogram, int minIndex, int maxIndex)
        {
            if (histogram == null)
                return 0;

            // A negative minimum is treated as 0 and a too-large maximum as the last index, so
            // callers may pass loose bounds.
            if (minIndex < 0)
                minIndex = 0;
            if (maxIndex >= histogram.Length)
                maxIndex = histogram.Length - 1;
            if (maxIndex < minIndex)
                return 0;

            long total = 0;
            int index = minIndex;

            // With 256-bit vectors, stride is 16 and each unrolled step covers 64 bins. For the
            // range 0..99, unrollLimit is 36, so one step sums bins 0..63. The tail loop then sums
            // 64..79 and 80..95, and the scalar loop adds 96..99.
            if (Vector.IsHardwareAccelerated && Vector<ushort>.Count > 1)
            {
                int stride = Vector<ushort>.Count;
                int width = Vector<uint>.Count;
                // Four independent accumulators let consecutive vector adds proceed without
                // waiting on each other; they are combined after the loop.
                int unrollStep = stride * 4;

                Vector<uint> acc0 = Vector<uint>.Zero;
                Vector<uint> acc1 = Vector<uint>.Zero;
                Vector<uint> acc2 = Vector<uint>.Zero;
                Vector<uint> acc3 = Vector<uint>.Zero;

                // Keeps the last loaded block, index+unrollStep-1, at or below maxIndex, so no bin
                // past the range is read.
                int unrollLimit = maxIndex - unrollStep + 1;
                for (; index <= unrollLimit; index += unrollStep)
                {
                    Vector.Widen(new Vector<ushort>(histogram, index), out Vector<uint> low0, out Vector<uint> high0);
                    Vector.Widen(new Vector<ushort>(histogram, index + stride), out Vector<uint> low1, out Vector<uint> high1);
                    Vector.Widen(new Vector<ushort>(histogram, index + (stride * 2)), out Vector<uint> low2, out Vector<uint> high2);
                    Vector.Widen(new Vector<ushort>(histogram, index + (stride * 3)), out Vector<uint> low3, out Vector<uint> high3);

                    acc0 += low0 + high0;
                    acc1 += low1 + high1;
                    acc2 += low2 + high2;
                    acc3 += low3 + high3;
                }

                // Combines the four accumulators before the single-vector tail adds into the
                // combined vector.
                Vector<uint> reduced = acc0 + acc1 + acc2 + acc3;

                // Ends single-vector steps while a whole stride still fits inside the range.
                int tailLimit = maxIndex - stride + 1;
                for (; index <= tailLimit; index += stride)
                {
                    Vector.Widen(new Vector<ushort>(histogram, index), out Vector<uint> low, out Vector<uint> high);
                    reduced += low + high;
                }

                // Widens each uint lane into the long total, so the final sum is 64-bit.
                for (int i = 0; i < width; i++)
                    total += reduced[i];
            }

            // Adds the last bins, fewer than one vector's worth, or every bin when vectors are not
            // accelerated.
            for (; index <= maxIndex; index++)
                total += histogram[index];

            return total;
        }

        /// <summary>
        /// Returns the first index in the clamped range at which the running sum from minIndex
        /// reaches target. With counts 3, 4, 5 from minIndex and target 10, the sums are 3, 7, 12,
        /// so the third index is returned.
        /// </summary>
        public static int PercentileIntensity(ushort[] histogram, int minIndex, int maxIndex, long target)
        {
            // A null histogram returns maxIndex as passed, without clamping.
            if (histogram == null)
                return maxIndex;

            if (minIndex < 0)
                minIndex = 0;
            if (maxIndex >= histogram.Length)
                maxIndex = histogram.Length - 1;

            long cumulative = 0;
            int index = minIndex;

            if (Vector.IsHardwareAccelerated && Vector<ushort>.Count > 1)
            {
                int stride = Vector<ushort>.Count;
                int unrollStep = stride * 4;

                // Whole 4-vector blocks are skipped only while the running sum after the block
                // stays below target. The first block that would reach target is left for the
                // finer loops to search.
                int unrollLimit = maxIndex - unrollStep + 1;
                for (; index <= unrollLimit; index += unrollStep)
                {
                    Vector.Widen(new Vector<ushort>(histogram, index), out Vector<uint> low0, out Vector<uint> high0);
                    Vector.Widen(new Vector<ushort>(histogram, index + stride), out Vector<uint> low1, out Vector<uint> high1);
                    Vector.Widen(new Vector<ushort>(histogram, index + (stride * 2)), out Vector<uint> low2, out Vector<uint> high2);
                    Vector.Widen(new Vector<ushort>(histogram, index + (stride * 3)), out Vector<uint> low3, out Vector<uint> high3);

                    long sum0 = Vector.Sum(low0 + high0);
                    long sum1 = Vector.Sum(low1 + high1);
                    long sum2 = Vector.Sum(low2 + high2);
                    long sum3 = Vector.Sum(low3 + high3);

                    // When this block would reach or pass target, the loop breaks without adding
                    // it, so cumulative still counts only bins before index.
                    long estimateOfTotalSum = cumulative + sum0 + sum1 + sum2 + sum3;
                    if (estimateOfTotalSum < target)
                        cumulative = estimateOfTotalSum;
                    else
                        break;
                }

                // Narrows the search to one vector at a time, again stopping before the block that
                // reaches target.
                int tailLimit = maxIndex - stride + 1;
                for (; index <= tailLimit; index += stride)
                {
                    Vector.Widen(new Vector<ushort>(histogram, index), out Vector<uint> low, out Vector<uint> high);
                    long block = Vector.Sum(low + high);

                    if (cumulative + block >= target)
                        break;

                    cumulative += block;
                }
            }

            // Walks bin by bin from where the block loops stopped. With target 0 or less, the
            // first bin examined is returned.
            for (; index <= maxIndex; index++)
            {
                cumulative += histogram[index];
                if (cumulative >= target)
                    return index;
            }

            // Reached when the range sums to less than target, or when maxIndex is below minIndex.
            return maxIndex;
        }

        /// <summary>
        /// Copies the third byte of each of 64 consecutive 3-byte pixels into a 64-byte buffer, so
        /// the averaging code can work on packed single-channel bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void ExtractR64_BGR24(byte* src, byte* dst)
        {
            for (int i = 0; i < 64; i++)
            {
                dst[i] = src[i * 3 + 2];
            }
        }

        // Expands 32 gray bytes into 96 bytes of BGR24.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void ExpandGrayToBGR24(Vector256<byte> gray32, byte* outPtr)
        {
            // Split into the lower and upper 16 gray bytes
            Vector128<byte> gray16_left = Vector256.GetLower(gray32);
            Vector128<byte> gray16_right = Vector256.GetUpper(gray32);

            // Each half becomes 3 blocks of 16 BGR24 bytes
            Vector128.Store(Vector128.Shuffle(gray16_left, grayMask1), outPtr + 0 * STEP);  
            Vector128.Store(Vector128.Shuffle(gray16_left, grayMask2), outPtr + 1 * STEP);  
            Vector128.Store(Vector128.Shuffle(gray16_left, grayMask3), outPtr + 2 * STEP);  

            // The upper 16 gray values fill output bytes 48 to 95, after the three blocks written
            // from the lower half.
            Vector128.Store(Vector128.Shuffle(gray16_right, grayMask1), outPtr + 3 * STEP);  
            Vector128.Store(Vector128.Shuffle(gray16_right, grayMask2), outPtr + 4 * STEP);  
            Vector128.Store(Vector128.Shuffle(gray16_right, grayMask3), outPtr + 5 * STEP);  
        }

        /// <summary>
        /// Converts one row of width pixels from 3-byte to 4-byte pixels with alpha 255. Each stage
        /// returns how far it got, so the next stage, and finally the scalar loop, continues from
        /// there.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void CopyBgr24ToBgra32(byte* src, byte* dst, int width)
        {
            int x = 0;

            // AVX2 runs first when present, and the SSSE3 loop then converts part of what it left.
            if (Ssse3.IsSupported)
            {
                if (Avx2.IsSupported)
                {
                    x = CopyBgr24ToBgra32Avx2(src, dst, width, x);
                }
                x = CopyBgr24ToBgra32Ssse3(src, dst, width, x);
            }
            else if (Vector128.IsHardwareAccelerated)
            {
                x = CopyBgr24ToBgra32Vector128(src, dst, width, x);
            }

            // Finishes the pixels the vector stages left unconverted, or every pixel when no
            // vector path applies.
            for (; x < width; x++)
            {
                byte* inPixel = src + (x * 3);
                byte* outPixel = dst + (x * 4);
                outPixel[0] = inPixel[0];
                outPixel[1] = inPixel[1];
                outPixel[2] = inPixel[2];
                // The fourth byte of each output pixel is set to 255.
                outPixel[3] = 255;
            }
        }

        /// <summary>
        /// Avx2.Shuffle only moves bytes within each 128-bit lane, so each lane is first given 4
        /// whole pixels at its start. AlignRight builds each such 16-byte window at a 12-byte pixel
        /// boundary.
        /// </summary>
        private static unsafe int CopyBgr24ToBgra32Avx2(byte* src, byte* dst, int width, int x)
        {
            Vector256<byte> alpha = Vector256.Create(BgrToBgraAlpha128, BgrToBgraAlpha128);

            // The six stores write 192 output bytes (48 pixels) from input offsets 0 to 147. The
            // last load reads up to offset 151, and the bound width-50 keeps that read inside the
            // row's width*3 bytes.
            for (int avx2End = width - 50; x < avx2End; x += BYTES_PER_STEP)
            {
                byte* inPtr = src + (x * 3);
                byte* outPtr = dst + (x << 2);

                Vector256<byte> blockA = Avx.LoadVector256(inPtr);
                Vector256<byte> blockB = Avx.LoadVector256(inPtr + 32);
                Vector256<byte> blockC = Avx.LoadVector256(inPtr + 64);
                Vector256<byte> blockD = Avx.LoadVector256(inPtr + 96);
                Vector256<byte> blockE = Avx.LoadVector256(inPtr + 120);

                Vector128<byte> blockA_0 = Vector256.GetLower(blockA);
                Vector128<byte> blockA_1 = Vector256.GetUpper(blockA);
                Vector128<byte> blockB_0 = Vector256.GetLower(blockB);
                Vector128<byte> blockB_1 = Vector256.GetUpper(blockB);
                Vector128<byte> blockC_0 = Vector256.GetLower(blockC);
                Vector128<byte> blockC_1 = Vector256.GetUpper(blockC);
                Vector128<byte> blockD_0 = Vector256.GetLower(blockD);
                Vector128<byte> blockD_1 = Vector256.GetUpper(blockD);
                Vector128<byte> blockE_0 = Vector256.GetLower(blockE);
                Vector128<byte> blockE_1 = Vector256.GetUpper(blockE);

                // AlignRight(hi, lo, 12) takes bytes 12 to 27 of the lo:hi pair, so this lane
                // starts at pixel 4. In the same way, the byte shifts 8 and 4 start the lanes of
                // the next vector at pixels 8 and 12.
                Vector256<byte> blockAB = Vector256.Create(blockA_0, Ssse3.AlignRight(blockA_1, blockA_0, 12));
                Vector256<byte> blockBC = Vector256.Create(
                    Ssse3.AlignRight(blockB_0, blockA_1, 8),
                    Ssse3.AlignRight(blockB_1, blockB_0, 4));
                Vector256<byte> blockCD = Vector256.Create(blockB_1, Ssse3.AlignRight(blockC_0, blockB_1, 12));
                Vector256<byte> blockDE = Vector256.Create(
                    Ssse3.AlignRight(blockC_1, blockC_0, 8),
                    Ssse3.AlignRight(blockD_0, blockC_1, 4));
                Vector256<byte> blockEF = Vector256.Create(blockD_0, Ssse3.AlignRight(blockD_1, blockD_0, 12));
                // blockE is loaded at offset 120 and overlaps blockD, so this vector covers input
                // offsets 120 to 147, which are pixels 40 to 47.
                Vector256<byte> blockGH = Vector256.Create(blockE_0, Ssse3.AlignRight(blockE_1, blockE_0, 12));

                // Each store writes 8 BGRA pixels. The OR with alpha fills every fourth byte with
                // the alpha constant.
                Avx.Store(outPtr + 0, Avx2.Or(Avx2.Shuffle(blockAB, BgrToBgraShuffle256), alpha));
                Avx.Store(outPtr + 32, Avx2.Or(Avx2.Shuffle(blockBC, BgrToBgraShuffle256), alpha));
                Avx.Store(outPtr + 64, Avx2.Or(Avx2.Shuffle(blockCD, BgrToBgraShuffle256), alpha));
                Avx.Store(outPtr + 96, Avx2.Or(Avx2.Shuffle(blockDE, BgrToBgraShuffle256), alpha));
                Avx.Store(outPtr + 128, Avx2.Or(Avx2.Shuffle(blockEF, BgrToBgraShuffle256), alpha));
                Avx.Store(outPtr + 160, Avx2.Or(Avx2.Shuffle(blockGH, BgrToBgraShuffle256), alpha));
            }

            // Converts 16 pixels per step from two 32-byte loads at offsets 0 and 24. The last
            // read is at offset 55, and the bound width-18 keeps it inside the row.
            for (int ssse3End = width - 18; x < ssse3End; x += STEP)
            {
                byte* inPtr = src + (x * 3);
                byte* outPtr = dst + (x << 2);

                Vector256<byte> blockAB = Avx.LoadVector256(inPtr);
                Vector128<byte> blockA = Vector256.GetLower(blockAB);
                Vector128<byte> blockB = Vector256.GetUpper(blockAB);
                // The low lane holds pixels 0 to 3 and the AlignRight lane holds pixels 4 to 7.
                Vector256<byte> blockA2B = Vector256.Create(blockA, Ssse3.AlignRight(blockB, blockA, 12));

                Vector256<byte> blockC = Avx.LoadVector256((inPtr + 24));
                Vector128<byte> blockDh = Vector256.GetLower(blockC);
                Vector128<byte> blockEl = Vector256.GetUpper(blockC);
                Vector256<byte> blockDE = Vector256.Create(blockDh, Ssse3.AlignRight(blockEl, blockDh, 12));

                Avx.Store(outPtr, Avx2.Or(Avx2.Shuffle(blockA2B, BgrToBgraShuffle256), alpha));
                Avx.Store(outPtr + 32, Avx2.Or(Avx2.Shuffle(blockDE, BgrToBgraShuffle256), alpha));
            }

            return x;
        }

        /// <summary>
        /// Converts 4 pixels per step: 12 input bytes are shuffled into 16 output bytes, and the
        /// alpha bytes are then ORed in.
        /// </summary>
        private static unsafe int CopyBgr24ToBgra32Ssse3(byte* src, byte* dst, int width, int x)
        {
            // A step reads 16 bytes even though only 12 are used. Stopping before width-5 keeps
            // that 16-byte load within the row.
            for (int end = width - 5; x < end; x += 4)
            {
                Vector128<byte> packedIn = Sse2.LoadVector128(src + (x * 3));
                packedIn = Ssse3.Shuffle(packedIn, BgrToBgraShuffle128);
                packedIn = Sse2.Or(packedIn, BgrToBgraAlpha128);
                Sse2.Store(dst + (x << 2), packedIn);
            }

            return x;
        }

        /// <summary>
        /// Uses the same shuffle and alpha masks as the SSSE3 loop through cross-platform Vector128
        /// calls, for hardware without SSSE3.
        /// </summary>
        public static unsafe int CopyBgr24ToBgra32Vector128(byte* src, byte* dst, int width, int x)
        {
            for (int end = width - 5; x < end; x += 4)
            {
                Vector128<byte> packedIn = Vector128.Load(src + (x * 3));
                Vector128<byte> packedOut = (Vector128.Shuffle(packedIn, BgrToBgraShuffle128) | BgrToBgraAlpha128);
                Vector128.Store(packedOut, dst + (x << 2));
            }

            return x;
        }

        /// <summary>
        /// Shrinks by 4 in both directions, averaging the third byte of each 3-byte pixel over a
        /// 4×4 block. The source must hold 4*dstHeight rows of at least 4*dstWidth pixels each;
        /// output rows are processed in parallel.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static unsafe void ResizeFactor4_AVX2(byte* srcBgr, byte* dstBgr, int srcStride, int dstStride, int dstWidth, int dstHeight)
        {
            Vector256<sbyte> onesByte = Vector256.Create((sbyte)1);
            Vector256<short> onesShort = Vector256.Create((short)1);
            Vector256<int> bias = Vector256.Create(8);
            // Undoes the lane-wise packing order. After the two packs, 32-bit group k holds 4
            // grays, and this mask reorders the groups as 0, 4, 1, 5, 2, 6, 3, 7, so sum0 to sum3
            // come out in pixel order.
            Vector256<int> permuteMask = Vector256.Create(0, 4, 1, 5, 2, 6, 3, 7);

            // Output pixels are handled 32 at a time. For dstWidth 100 the vector loop covers
            // 0..95 and the scalar loop covers 96..99.
            int simdW = (dstWidth / 32) * 32;

            Parallel.For(0, dstHeight, y =>
            {
                byte* row0 = srcBgr + (y * 4 * srcStride);
                byte* row1 = row0 + srcStride;
                byte* row2 = row1 + srcStride;
                byte* row3 = row2 + srcStride;
                byte* dstPtr = dstBgr + y * dstStride;

                byte* buf0 = stackalloc byte[128];
                byte* buf1 = stackalloc byte[128];
                byte* buf2 = stackalloc byte[128];
                byte* buf3 = stackalloc byte[128];

                int x;
                for (x = 0; x < simdW; x += 32)
                {
                    // 32 output pixels span 128 source pixels, or 384 bytes; x*12 is the byte
                    // offset of output pixel x's block.
                    int dx = x * 12;

                    ExtractR128_BGR24(row0 + dx, buf0);
                    ExtractR128_BGR24(row1 + dx, buf1);
                    ExtractR128_BGR24(row2 + dx, buf2);
                    ExtractR128_BGR24(row3 + dx, buf3);

                    // Each call turns 32 buffer bytes (8 output pixels × 4 columns) into 8 rounded
                    // averages; offsets 0 to 96 cover all 32 output pixels.
                    Vector256<int> sum0 = ProcessBlock4x32(buf0, buf1, buf2, buf3, 0, onesByte, onesShort, bias);
                    Vector256<int> sum1 = ProcessBlock4x32(buf0, buf1, buf2, buf3, 32, onesByte, onesShort, bias);
                    Vector256<int> sum2 = ProcessBlock4x32(buf0, buf1, buf2, buf3, 64, onesByte, onesShort, bias);
                    Vector256<int> sum3 = ProcessBlock4x32(buf0, buf1, buf2, buf3, 96, onesByte, onesShort, bias);

                    Vector256<short> pack16_01 = Avx2.PackSignedSaturate(sum0, sum1);
                    Vector256<short> pack16_23 = Avx2.PackSignedSaturate(sum2, sum3);

                    // The averages fit in a byte, so both saturating packs keep them unchanged.
                    // After the permute, byte i is output pixel x+i.
                    Vector256<byte> graysPerm = Avx2.PermuteVar8x32(Vector256.AsInt32(Avx2.PackUnsignedSaturate(pack16_01, pack16_23)), permuteMask).AsByte();

                    ExpandGrayToBGR24(graysPerm, dstPtr + x * 3);
                }

                // Scalar path for the last output pixels, using the same (sum+8)>>4 rounding as
                // the vector path.
                for (; x < dstWidth; x++)
                {
                    int sum = 0;
                    int srcCol = x * 4 * 3;
                    for (int r = 0; r < 4; r++)
                    {
                        byte* rowPtr = row0 + r * srcStride;
                        for (int col = 0; col < 4; col++)
                        {
                            sum += rowPtr[srcCol + col * 3 + 2];
                        }
                    }
                    // The 16 samples are averaged with rounding; for a sum of 2000, (2008)>>4
                    // gives 125.
                    byte val = (byte)((sum + 8) >> 4);
                    byte* dst = dstPtr + x * 3;
                    dst[0] = val; dst[1] = val; dst[2] = val;
                }
            });
        }

        /// <summary>
        /// For each of 8 output pixels, sums 4 columns in each of 4 rows and returns
        /// (sum+8)&gt;&gt;4. Byte pairs are summed into shorts, the rows are added, and short pairs
        /// are then summed into ints.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe Vector256<int> ProcessBlock4x32(byte* r0, byte* r1, byte* r2, byte* r3, int offset, Vector256<sbyte> onesB, Vector256<short> onesS, Vector256<int> bias)
        {
            var v0 = Avx.LoadVector256(r0 + offset);
            var v1 = Avx.LoadVector256(r1 + offset);
            var v2 = Avx.LoadVector256(r2 + offset);
            var v3 = Avx.LoadVector256(r3 + offset);

            // Multiplying unsigned bytes by signed ones adds each adjacent byte pair into a short;
            // 2 bytes sum to at most 510.
            var sum16_0 = Avx2.MultiplyAddAdjacent(v0, onesB);
            var sum16_1 = Avx2.MultiplyAddAdjacent(v1, onesB);
            var sum16_2 = Avx2.MultiplyAddAdjacent(v2, onesB);
            var sum16_3 = Avx2.MultiplyAddAdjacent(v3, onesB);

            var total16 = Avx2.Add(Avx2.Add(sum16_0, sum16_1), Avx2.Add(sum16_2, sum16_3));
            // Adding adjacent shorts joins the two column pairs, so each int holds one 4×4 block
            // sum, at most 4080.
            var sum32 = Avx2.MultiplyAddAdjacent(total16, onesS);
            return Avx2.ShiftRightArithmetic(Avx2.Add(sum32, bias), 4);
        }

        /// <summary>
        /// Same channel extraction as the 64-pixel version, for the 128 source pixels that the
        /// factor-4 path reads per row.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void ExtractR128_BGR24(byte* src, byte* dst)
        {
            for (int i = 0; i < 128; i++)
            {
                dst[i] = src[i * 3 + 2];
            }
        }

        /// <summary>
        /// Single-threaded fallback for any whole factor: each output pixel is the rounded mean of
        /// the third byte over a factor×factor source block.
        /// </summary>
        private static unsafe void ResizeScalar(byte* src, byte* dst, int srcStride, int dstStride, int w, int h, int factor)
        {
            int factorFactor = factor * factor;
            // Half the divisor is added before dividing, which rounds to nearest. For factor 3 and
            // a sum of 100, (100+4)/9 gives 11.
            int factorFactorHalf = factorFactor / 2;
            for (int y = 0; y < h; y++)
            {
                byte* dstRow = dst + y * dstStride;
                byte* baseSrcRow = src + ((y * factor) * srcStride); // Pre-calc row start

                for (int x = 0; x < w; x++)
                {
                    int sum = 0;

                    // Pointer to the top-left of the block
                    // Source stride is srcStride, step is 3
                    int blockStartIndex = (x * factor) * 3;

                    // Walks the block row by row using the stride, so any row padding is skipped.
                    for (int r = 0; r < factor; r++)
                    {
                        byte* currSrcRow = baseSrcRow + (r * srcStride);
                        for (int c = 0; c < factor; c++)
                        {
                            // Inner loop: purely pointer math
                            sum += currSrcRow[blockStartIndex + (c * 3) + 2];
                        }
                    }

                    // Average
                    byte val = (byte)((sum + factorFactorHalf) / factorFactor);

                    // Write BGR24
                    int dstIdx = x * 3;
                    dstRow[dstIdx + 0] = val;
                    dstRow[dstIdx + 1] = val;
                    dstRow[dstIdx + 2] = val;
                }
            }
        }

        /// <summary>
        /// Shrinks by 2 using the third byte of each 3-byte pixel: each output gray is the rounded
        /// mean of a 2×2 block. Rows are processed in parallel, 32 output pixels per vector step.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static unsafe void ResizeFactor2_AVX2(byte* srcBgr, byte* dstBgr, int srcStride, int dstStride, int dstWidth, int dstHeight)
        {
            Vector256<sbyte> ones = Vector256.Create((sbyte)1);
            Vector256<short> bias2 = Vector256.Create((short)2);
            int simdW = dstWidth / 32 * 32;

            Parallel.For(0, dstHeight, y =>
            {
                byte* row0 = srcBgr + (y * 2 * srcStride);
                byte* row1 = row0 + srcStride;
                byte* dstPtr = dstBgr + y * dstStride;

                byte* buf0 = stackalloc byte[64];
                byte* buf1 = stackalloc byte[64];

                int x;
                for (x = 0; x < simdW; x += 32)
                {
                    // 32 output pixels span 64 source pixels of 3 bytes, so the byte offset is
                    // x*6.
                    int dx = x * 2 * 3;
                    ExtractR64_BGR24(row0 + dx, buf0);
                    ExtractR64_BGR24(row1 + dx, buf1);

                    // Adjacent byte pairs are summed within each row, the two rows are added, 2 is
                    // added, and the result is shifted right by 2. That gives the rounded 2×2 mean
                    // for output pixels 0 to 15; the next lines do the same for 16 to 31.
                    Vector256<short> sum0 = Avx2.ShiftRightLogical(Avx2.Add(Avx2.Add(Avx2.MultiplyAddAdjacent(Avx.LoadVector256(buf0), ones), Avx2.MultiplyAddAdjacent(Avx.LoadVector256(buf1), ones)), bias2), 2);
                    Vector256<short> sum1 = Avx2.Add(Avx2.MultiplyAddAdjacent(Avx.LoadVector256(buf0 + 32), ones), Avx2.MultiplyAddAdjacent(Avx.LoadVector256(buf1 + 32), ones));
                    sum1 = Avx2.ShiftRightLogical(Avx2.Add(sum1, bias2), 2);

                    var packed = Avx2.PackUnsignedSaturate(sum0, sum1);
                    // The pack interleaves the 8-byte halves as sum0-low, sum1-low, sum0-high,
                    // sum1-high. Control 0xD8 selects qwords 0, 2, 1, 3, which restores pixel
                    // order.
                    var grays = Avx2.Permute4x64(Vector256.AsInt64(packed), 0xD8).AsByte();

                    ExpandGrayToBGR24(grays, dstPtr + x * 3);
                }

                // Handles the output pixels left after the last full group of 32.
                for (; x < dstWidth; x++)
                {
                    byte* r0 = row0 + x * 2 * 3;
                    byte* r1 = row1 + x * 2 * 3;
                    // Offsets 2 and 5 are the third bytes of the two adjacent source pixels. For
                    // values 10, 11, 12 and 13, (46+2)>>2 gives 12.
                    byte val = (byte)((r0[2] + r0[5] + r1[2] + r1[5] + 2) >> 2);
                    byte* dst = dstPtr + x * 3;
                    dst[0] = val; dst[1] = val; dst[2] = val;
                }
            });
        }

        /// <summary>
        /// Sets the shared kernel state in CoreLogic for a bandwidth: scalar and broadcast forms of
        /// the inverse normalization and of the exponent coefficient. It then empties the Gaussian
        /// cache, so that the cache starts empty under the new constants.
        /// </summary>
        public static void PrecomputeFactors(float bandwidth)
        {
            var (precomputedGaussianConstant, invNormalizationFactor) = PrecomputeKernelConstants(bandwidth);
            CoreLogic.invNormalizationFactor = invNormalizationFactor;
            CoreLogic.invNorm = Vector256.Create(CoreLogic.invNormalizationFactor);
            CoreLogic.expCoefficient = -0.5f * precomputedGaussianConstant;
            CoreLogic.coeff = Vector256.Create(CoreLogic.expCoefficient);
            // Cleared in the same call that replaces the constants.
            CoreLogic.gaussianCache.Clear();
        }

        // For a Gaussian KDE, the optimal bandwidth (Silverman rule):
        // h_opt = 1.06 * σ * n^(-1/5)
        // Note: This precomputes the exponent coefficient and inverse normalization factor.
        // Bandwidth is the standard deviation of the Gaussian kernel (sigma).
        private static (float PrecomputedGaussianConstant, float InvNormalizationFactor) PrecomputeKernelConstants(float bandwidth)
        {
            // Gives 1/h²; for bandwidth 2 this is 0.25, so the expCoefficient set by
            // PrecomputeFactors becomes -0.125.
            float precomputedGaussianConstant = 1.0f / (float)(bandwidth * bandwidth);
            float invNormalizationFactor = (float)(1.0 / (bandwidth * NormalizeBy));
            return (precomputedGaussianConstant, invNormalizationFactor);
        }

        /// <summary>
        /// Silverman bandwidth from the sample's standard deviation and count. For sigma 10 and 32
        /// samples, 32^-0.2 is 0.5, so the result is 5.3.
        /// </summary>
        public static float ComputeOptimalBandwidth(ushort[] data)
        {
            float sigma = CalculateStandardDeviation(data);
            // Raising the count to the power -0.2 shrinks the bandwidth as the sample grows.
            return 1.06f * sigma * MathF.Pow(data.Length, -0.2f);
        }
    }
}
