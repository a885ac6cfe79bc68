/*
 * Shared tables and small worker types for CoreLogicMath's image routines. It provides a pointer
 * adapter for packed mask polarity, byte-shuffle masks that spread planar or gray bytes into
 * interleaved 3- or 4-byte pixels, broadcast constants, and a per-thread random source. The worker
 * classes are steps of a foreground pass. They threshold a column-major byte image into a
 * row-major map, transpose it into row-major order, and build a padded integral image from row
 * prefix sums plus a column accumulation. They then mark pixels that rise above their local box
 * mean, and clear pixels over an upper bound. Each worker method touches one column, row, tile or
 * column chunk, and data flows transpose, then row sums, then column sums, then classify, because
 * each step reads the buffer the previous one wrote.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.HighPerformance;
using OpenCvSharp;

namespace CoreImageLoader;

public static partial class CoreLogicMath
{
    // ─────────────────────────────────────────────────────────────────────────
    // Packed polarity mask stats from raw 16-bit, no mat.row(y).col(x)
    // ─────────────────────────────────────────────────────────────────────────

    public static unsafe float ComputePackedMaskPolarity(
        IntPtr imgAddress, int imgWidth, int imgHeight, int shift,
        uint[] packedPixels, double cx, double cy)
    {
        // Reinterprets the address as 16-bit pixels and forwards every argument unchanged to the
        // pointer overload, so both entry points give identical results.
        return ComputePackedMaskPolarity(
            (ushort*)imgAddress, imgWidth, imgHeight, shift,
            packedPixels, cx, cy
        );
    }

#region SIMD
    /// <summary>
    /// Both tables are built once during type initialization by BuildGlrlmTable; the true and false
    /// flags select the two variants.
    /// </summary>
    private static readonly double[] GlrlmInvSqTable = BuildGlrlmTable(true);
    private static readonly double[] GlrlmSqTable = BuildGlrlmTable(false);

    /// <summary>
    /// Every int lane holds 0xFFFF, so a bitwise AND with it keeps only the low 16 bits of each
    /// lane.
    /// </summary>
    public static readonly Vector256<int> LevelingMask = Vector256.Create(0xFFFF);

    /// <summary>
    /// Index 128 has its high bit set, so a byte shuffle writes zero there. mB places source bytes
    /// 0 to 3 at output slots 0, 3, 6 and 9, and mG and mR use slots shifted by one and two, so
    /// OR-ing the three results interleaves four pixels into 12 bytes of B, G, R.
    /// </summary>
    public static readonly Vector128<byte> mB = Vector128.Create((byte)0, 128, 128, (byte)1, 128, 128, (byte)2, 128, 128, (byte)3, 128, 128, 128, 128, 128, 128);
    public static readonly Vector128<byte> mG = Vector128.Create((byte)128, 0, 128, 128, (byte)1, 128, 128, (byte)2, 128, 128, (byte)3, 128, 128, 128, 128, 128);
    public static readonly Vector128<byte> mR = Vector128.Create((byte)128, 128, 0, 128, 128, (byte)1, 128, 128, (byte)2, 128, 128, (byte)3, 128, 128, 128, 128);

    /// <summary>
    /// Same layout as the masks above but reading source bytes 4 to 7, which covers the next four
    /// pixels of the 8-byte group.
    /// </summary>
    public static readonly Vector128<byte> mB_hi = Vector128.Create((byte)4, 128, 128, (byte)5, 128, 128, (byte)6, 128, 128, (byte)7, 128, 128, 128, 128, 128, 128);
    public static readonly Vector128<byte> mG_hi = Vector128.Create((byte)128, (byte)4, 128, 128, (byte)5, 128, 128, (byte)6, 128, 128, (byte)7, 128, 128, 128, 128, 128);
    public static readonly Vector128<byte> mR_hi = Vector128.Create((byte)128, 128, (byte)4, 128, 128, (byte)5, 128, 128, (byte)6, 128, 128, (byte)7, 128, 128, 128, 128);

    /// <summary>
    /// Across the three masks each of 16 gray bytes is copied three times in a row, giving 48
    /// bytes; for example, source byte 5 is split so that one copy ends mask1 and two start mask2.
    /// </summary>
    public static readonly Vector128<byte> grayMask1 = Vector128.Create((byte)0, 0, 0, 1, 1, 1, 2, 2, 2, 3, 3, 3, 4, 4, 4, 5);
    public static readonly Vector128<byte> grayMask2 = Vector128.Create((byte)5, 5, 6, 6, 6, 7, 7, 7, 8, 8, 8, 9, 9, 9, 10, 10);
    public static readonly Vector128<byte> grayMask3 = Vector128.Create((byte)10, 11, 11, 11, 12, 12, 12, 13, 13, 13, 14, 14, 14, 15, 15, 15);

    /// <summary>
    /// The three masks per channel cover 48 output bytes, which is 16 interleaved pixels. Green
    /// lands at output position 3*i+1, so source byte 5 goes to overall position 16, which is slot
    /// 0 of greenMask2.
    /// </summary>
    public static Vector128<byte> greenMask1 = Vector128.Create((byte)128, 0, 128, 128, (byte)1, 128, 128, (byte)2, 128, 128, (byte)3, 128, 128, (byte)4, 128, 128);
    public static Vector128<byte> greenMask2 = Vector128.Create((byte)5, 128, 128, (byte)6, 128, 128, (byte)7, 128, 128, (byte)8, 128, 128, (byte)9, 128, 128, (byte)10);
    public static Vector128<byte> greenMask3 = Vector128.Create((byte)128, 128, (byte)11, 128, 128, (byte)12, 128, 128, (byte)13, 128, 128, (byte)14, 128, 128, (byte)15, 128);

    /// <summary>
    /// Blue goes to position 3*i; for example, source byte 6 maps to overall position 18, which is
    /// slot 2 of blueMask2.
    /// </summary>
    public static Vector128<byte> blueMask1 = Vector128.Create((byte)0, 128, 128, (byte)1, 128, 128, (byte)2, 128, 128, (byte)3, 128, 128, (byte)4, 128, 128, (byte)5);
    public static Vector128<byte> blueMask2 = Vector128.Create((byte)128, 128, (byte)6, 128, 128, (byte)7, 128, 128, (byte)8, 128, 128, (byte)9, 128, 128, (byte)10, 128);
    public static Vector128<byte> blueMask3 = Vector128.Create((byte)128, (byte)11, 128, 128, (byte)12, 128, 128, (byte)13, 128, 128, (byte)14, 128, 128, (byte)15, 128, 128);

    /// <summary>
    /// Red goes to position 3*i+2; for example, source byte 10 maps to overall position 32, which
    /// is slot 0 of redMask3.
    /// </summary>
    public static Vector128<byte> redMask1 = Vector128.Create((byte)128, 128, (byte)0, 128, 128, (byte)1, 128, 128, (byte)2, 128, 128, (byte)3, 128, 128, (byte)4, 128);
    public static Vector128<byte> redMask2 = Vector128.Create((byte)128, (byte)5, 128, 128, (byte)6, 128, 128, (byte)7, 128, 128, (byte)8, 128, 128, (byte)9, 128, 128);
    public static Vector128<byte> redMask3 = Vector128.Create((byte)10, 128, 128, (byte)11, 128, 128, (byte)12, 128, 128, (byte)13, 128, 128, (byte)14, 128, 128, (byte)15);

    static readonly Vector128<byte> BgrToBgraShuffle128 = Vector128.Create(
        (byte)0, 1, 2, 128,   // pixel 0: copy B, G, R; set A = 0
        3, 4, 5, 128,   // pixel 1
        6, 7, 8, 128,   // pixel 2
        9, 10, 11, 128);    // pixel 3

    /// <summary>
    /// AVX2 byte shuffles work within each 128-bit lane, so repeating the 128-bit pattern converts
    /// four BGR pixels in each half independently.
    /// </summary>
    private static readonly Vector256<byte> BgrToBgraShuffle256 = Vector256.Create(BgrToBgraShuffle128, BgrToBgraShuffle128);

    /// <summary>
    /// Holds 255 only in every fourth byte, which is the alpha slot the shuffle left zero, so
    /// OR-ing the two gives opaque BGRA pixels.
    /// </summary>
    private static readonly Vector128<byte> BgrToBgraAlpha128 = Vector128.Create((byte)0, 0, 0, 255, (byte)0, 0, 0, 255, (byte)0, 0, 0, 255, (byte)0, 0, 0, 255);
#endregion SIMD

#region Components

    /// <summary>
    /// A plain holder with public arrays and no checks; nothing in this class ties the array
    /// lengths to PixelCount or ComponentCount, so consistency depends on the code that fills it.
    /// </summary>
    public sealed class ComponentLabelResult
    {
        public int[] PixelIndices;
        public int PixelCount;

        public int ComponentCount;
        public int[] ComponentStart;

        public double[] CentroidX;
        public double[] CentroidY;

        public int[] RightAdjacentPairs;
        public int[] DownAdjacentPairs;
    }
#endregion Components

    // === Pre-computed values ===
    private static double NormalizeBy = Math.Sqrt(2.0 * Math.PI);

    /// <summary>
    /// Each vector broadcasts one constant to sixteen 16-bit lanes; 10000 still fits, because a
    /// short's maximum is 32767.
    /// </summary>
    public static Vector256<short> th_10 = Vector256.Create((short)10);
    public static Vector256<short> th_100 = Vector256.Create((short)100);
    public static Vector256<short> th_1000 = Vector256.Create((short)1000);
    public static Vector256<short> th_10000 = Vector256.Create((short)10000);

    private static float[] RandomTable = null;

    /// <summary>
    /// Each thread gets its own Random, since Random instances are not thread-safe. Mixing the
    /// thread id into the tick count gives threads started in the same tick different seeds.
    /// </summary>
    public static ThreadLocal<Random> rnd = new ThreadLocal<Random>(() =>
        new Random(Environment.TickCount ^ Thread.CurrentThread.ManagedThreadId));

    /// <summary>
    /// Five rows of six values. Within each row the values never increase from left to right, and
    /// the first column decreases from top to bottom.
    /// </summary>
    private static readonly float[][] ProbabilityLevels = [
        [0.95f, 0.90f, 0.85f, 0.75f, 0.70f, 0.66f],
        [0.85f, 0.80f, 0.70f, 0.60f, 0.50f, 0.40f],
        [0.72f, 0.71f, 0.61f, 0.59f, 0.41f, 0.31f],
        [0.65f, 0.55f, 0.45f, 0.35f, 0.25f, 0.15f],
        [0.45f, 0.45f, 0.35f, 0.25f, 0.15f, 0.05f]
    ];

    #region loc

    /// <summary>
    /// Shared dimensions and settings for the foreground workers. fgMap is row-major with index
    /// y*width + x, and ClassifyRow clamps rows against hMinus1, so that field must equal height -
    /// 1.
    /// </summary>
    sealed class ForegroundParams
    {
        public int height;
        public int width;
        /// <summary>
        /// Row pitch, in ints, of the padded row-sum and integral-image buffers. Row 0 and column 0
        /// are padding, so it must be at least width + 1.
        /// </summary>
        public int stride;
        public int bgRadius;
        public int hMinus1;
        public int wMinus1;
        public int minAboveBg;
        public int absFloor;

        public byte[] fgMap;
    }

    /// <summary>
    /// The source is column-major, so column x starts at x*height, while the output map is
    /// row-major. Each call writes only column x of the map, so different columns can run in
    /// parallel without overlapping writes.
    /// </summary>
    sealed class ThresholdScalarWorker
    {
        public bool hasUpperBound;
        public IntPtr fgMapAddress;
        public byte threshold;
        public byte max;
        public IntPtr sourceAddress;
        public ForegroundParams Params;

        internal unsafe void ProcessColumn(int x)
        {
            byte* pCol = (byte*)sourceAddress + ((nint)x * Params.height);
            byte* pOutColumn = (byte*)fgMapAddress;
            int outIndex = x;
            for (int y = 0; y < Params.height; y++)
            {
                byte val = pCol[y];
                // Only sets 1 and never clears, so the map must be zeroed beforehand, or any
                // earlier marks are kept as a union.
                if (val > threshold && (!hasUpperBound || val <= max))
                    pOutColumn[outIndex] = 1;
                // Stepping by width moves the output one row down in the row-major map while the
                // input moves one byte down the column.
                outIndex += Params.width;
            }
        }
    }

    /// <summary>
    /// Vector form of the scalar column threshold. count is the number of bytes per load, and
    /// offsetStep must equal count*width so that outIndex keeps tracking row y.
    /// </summary>
    sealed class ThresholdVector256Worker
    {
        public Vector256<byte> thresholdVector;
        public Vector256<byte> maxVector;
        public int count;
        public int offsetStep;

        public ThresholdScalarWorker Scalar;

        internal unsafe void ProcessColumn(int x)
        {
            byte* pCol = (byte*)Scalar.sourceAddress + ((nint)x * Scalar.Params.height);
            byte* pOutColumn = (byte*)Scalar.fgMapAddress;
            int y = 0;
            int outIndex = x;
            // Whole blocks of count bytes are handled here, and the remaining height % count rows
            // fall to the scalar loop below.
            while (y <= Scalar.Params.height - count)
            {
                var chunk = Vector256.Load(pCol + y);
                // Byte comparisons here are unsigned, matching the scalar test on byte values.
                var compare = Vector256.GreaterThan(chunk, thresholdVector);
                if (Scalar.hasUpperBound)
                    compare &= Vector256.LessThanOrEqual(chunk, maxVector);
                if (!Vector256.EqualsAll(compare, Vector256<byte>.Zero))
                {
                    // One bit per lane. Each set bit k marks row y+k; for example, a mask of
                    // 0b1010 writes rows y+1 and y+3. The mask is a uint, so count cannot exceed
                    // 32.
                    uint mask = compare.ExtractMostSignificantBits();
                    while (mask != 0)
                    {
                        int bit = BitOperations.TrailingZeroCount(mask);
                        pOutColumn[outIndex + ((nint)bit * Scalar.Params.width)] = 1;
                        // Clears the lowest set bit, so the loop runs once per matching lane.
                        mask &= mask - 1;
                    }
                }
                outIndex += offsetStep;
                y += count;
            }
            while (y < Scalar.Params.height)
            {
                byte val = pCol[y];
                if (val > Scalar.threshold && (!Scalar.hasUpperBound || val <= Scalar.max))
                    pOutColumn[outIndex] = 1;
                y++;
                outIndex += Scalar.Params.width;
            }
        }
    }

    /// <summary>
    /// Same flow as the 256-bit worker, but matching lanes are found by testing each element in
    /// turn rather than by scanning a bit mask.
    /// </summary>
    sealed class ThresholdVector128Worker
    {
        public Vector128<byte> thresholdVector;
        public Vector128<byte> maxVector;
        public int count;
        public int offsetStep;
        public ThresholdScalarWorker Scalar;

        internal unsafe void ProcessColumn(int x)
        {
            byte* pCol = (byte*)Scalar.sourceAddress + ((nint)x * Scalar.Params.height);
            byte* pOutColumn = (byte*)Scalar.fgMapAddress;
            int y = 0;
            int outIndex = x;
            while (y <= Scalar.Params.height - count)
            {
                var chunk = Vector128.Load(pCol + y);
                var compare = Vector128.GreaterThan(chunk, thresholdVector);
                if (Scalar.hasUpperBound)
                    compare &= Vector128.LessThanOrEqual(chunk, maxVector);

                if (!Vector128.EqualsAll(compare, Vector128<byte>.Zero))
                {
                    for (int k = 0; k < count; k++)
                    {
                        if (compare.GetElement(k) != 0)
                            pOutColumn[outIndex + ((nint)k * Scalar.Params.width)] = 1;
                    }
                }
                outIndex += offsetStep;
                y += count;
            }
            while (y < Scalar.Params.height)
            {
                byte val = pCol[y];
                if (val > Scalar.threshold && (!Scalar.hasUpperBound || val <= Scalar.max))
                    pOutColumn[outIndex] = 1;
                y++;
                outIndex += Scalar.Params.width;
            }
        }
    }

    sealed class IntegralImageContext
    {
        /// <summary>
        /// pRM is the row-major byte image, pRowSums holds per-row running sums, pSum holds the
        /// integral image, and pFg receives the 0/1 foreground flags. The sum buffers are offset by
        /// one padding row and one padding column.
        /// </summary>
        public unsafe byte* pRM;
        public unsafe int* pRowSums;
        public unsafe int* pSum;
        public unsafe byte* pFg;
        public ForegroundParams Params;

        /// <summary>
        /// Writes the inclusive prefix sum of image row y into buffer row y+1, starting at column
        /// 1; for example, pixels 3, 1, 4 give 3, 4, 8. The padding row and column are not written
        /// here.
        /// </summary>
        internal unsafe void ComputeRowSums(int y)
        {
            byte* rmRow = pRM + ((nint)y * Params.width);
            int* sumRow = pRowSums + ((nint)(y + 1) * Params.stride) + 1;

            int runningSum = 0;
            int x = 0;
            // Unrolled by eight; the running sum carries across iterations, so the order of these
            // additions cannot change.
            for (; x + 8 <= Params.width; x += 8)
            {
                runningSum += rmRow[x]; sumRow[x] = runningSum;
                runningSum += rmRow[x + 1]; sumRow[x + 1] = runningSum;
                runningSum += rmRow[x + 2]; sumRow[x + 2] = runningSum;
                runningSum += rmRow[x + 3]; sumRow[x + 3] = runningSum;
                runningSum += rmRow[x + 4]; sumRow[x + 4] = runningSum;
                runningSum += rmRow[x + 5]; sumRow[x + 5] = runningSum;
                runningSum += rmRow[x + 6]; sumRow[x + 6] = runningSum;
                runningSum += rmRow[x + 7]; sumRow[x + 7] = runningSum;
            }

            for (; x < Params.width; x++)
            {
                runningSum += rmRow[x];
                sumRow[x] = runningSum;
            }
        }
    }

    sealed class TransposeWorker
    {
        public int tilesX;
        public IntPtr sourceAddress;
        public IntegralImageContext Context;

        /// <summary>
        /// Copies one 64x64 block of the column-major source into row-major pRM, so reads and
        /// writes stay within a small block. With tilesX = 3, tile 5 gives tileY 1, a start column
        /// of 128, and a start row of 64.
        /// </summary>
        internal unsafe void TransposeTile(int tile)
        {
            int tileY = tile / tilesX;
            int tileX = (tile - tileY * tilesX) * 64;
            int startY = tileY * 64;
            int endX = Math.Min(tileX + 64, Context.Params.width);
            int endY = Math.Min(startY + 64, Context.Params.height);

            // Despite their names, these hold offsets of two through eight output rows, used to
            // scatter eight consecutive source bytes down one column of pRM.
            int stride1x = Context.Params.width * 2;
            int stride2x = Context.Params.width * 3;
            int stride3x = Context.Params.width * 4;
            int stride4x = Context.Params.width * 5;
            int stride5x = Context.Params.width * 6;
            int stride6x = Context.Params.width * 7;
            int stride7x = Context.Params.width * 8;
            // Rounds the tile's row count down to a multiple of 8. For rows 64 to 99, that is 36
            // rows, so endYVec is 96 and the last four rows take the single-row loop.
            int endYVec = startY + ((endY - startY) & ~7);

            for (int x = tileX; x < endX; x++)
            {
                byte* pSrc = ((byte*)sourceAddress) + (nint)x * Context.Params.height + startY;
                byte* pDst = Context.pRM + (nint)startY * Context.Params.width + x;

                int y = startY;
                for (; y < endYVec; y += 8)
                {
                    pDst[0] = pSrc[0];
                    pDst[Context.Params.width] = pSrc[1];
                    pDst[stride1x] = pSrc[2];
                    pDst[stride2x] = pSrc[3];
                    pDst[stride3x] = pSrc[4];
                    pDst[stride4x] = pSrc[5];
                    pDst[stride5x] = pSrc[6];
                    pDst[stride6x] = pSrc[7];

                    pSrc += 8;
                    pDst += stride7x;
                }

                for (; y < endY; y++)
                {
                    pDst[0] = *pSrc++;
                    pDst += Context.Params.width;
                }
            }
        }
    }

    sealed class ColumnSumWorker
    {
        public int chunkSize;
        public int vecWidth;
        public IntegralImageContext Context;

        /// <summary>
        /// Turns row sums into the integral image for columns startX to endX - 1: each padded row
        /// adds the row above, so pSum[y][x+1] is the total of rows 0..y-1 and columns 0..x. Row 0
        /// of pSum must already be zero, and rows must be processed top to bottom because each row
        /// reads the one above it. Separate chunks touch separate columns.
        /// </summary>
        internal unsafe void AccumulateChunk(int chunk)
        {
            int startX = chunk * chunkSize;
            int endX = Math.Min(startX + chunkSize, Context.Params.width);
            for (int y = 1; y <= Context.Params.height; y++)
            {
                int* sPrev = Context.pSum + ((nint)(y - 1) * Context.Params.stride) + 1;
                int* sCurr = Context.pSum + ((nint)y * Context.Params.stride) + 1;
                int* rPtr = Context.pRowSums + ((nint)y * Context.Params.stride) + 1;
                int x = startX;
                // Each load covers eight ints, so vecWidth must be 8 for every column to be summed
                // exactly once.
                for (; x + vecWidth <= endX; x += vecWidth)
                {
                    Vector256<int> vPrev = Vector256.Load(sPrev + x);
                    Vector256<int> vRow = Vector256.Load(rPtr + x);
                    Vector256.Store(Vector256.Add(vPrev, vRow), sCurr + x);
                }
                for (; x < endX; x++) sCurr[x] = sPrev[x] + rPtr[x];
            }
        }
    }

    sealed class ClassifyWorker
    {
        public bool useAbsFloor;
        public Vector256<int> vAbsFloor;
        public Vector256<int> vReciprocal;
        public Vector256<int> vMinAbove;
        public Vector256<int> vOne;
        public Vector256<int> vZero;
        public int vecWidth;
        public int reciprocal;

        public IntegralImageContext Context;

        /// <summary>
        /// Marks a pixel as foreground when its value minus the mean of its (2*bgRadius+1)-square
        /// neighbourhood exceeds minAboveBg, and, when the floor is enabled, when it is also at
        /// least absFloor. Rows whose window reaches the top or bottom edge use the clamped scalar
        /// path for every column.
        /// </summary>
        internal unsafe void ClassifyRow(int y)
        {
            int centerIdx = y * Context.Params.width;
            byte* fgBuf = Context.pFg + centerIdx;
            byte* rmRow = Context.pRM + (nint)y * Context.Params.width;
            int minY = Math.Max(0, y - Context.Params.bgRadius);
            int maxY = Math.Min(Context.Params.hMinus1, y + Context.Params.bgRadius);

            // True when rows y - bgRadius through y + bgRadius all lie inside the image, so the
            // vertical extent of the window needs no clamping.
            bool isInteriorRow = y >= Context.Params.bgRadius && y <= Context.Params.hMinus1 - Context.Params.bgRadius;

            // minY and maxY+1 select the two integral rows that bound the window vertically;
            // loading at column offsets bgLeft and bgRight then gives its four corners.
            int* bottomRowBase = Context.pSum + ((nint)minY * Context.Params.stride);
            int* topRowBase = Context.pSum + ((nint)(maxY + 1) * Context.Params.stride);

            // For width 100 and radius 5: columns 0-4 use the clamped scalar path; the vector loop
            // covers 5-92 in blocks of eight; 93 and 94 go to ClassifyPixelInterior; and 95-99 use
            // the clamped scalar path.
            if (isInteriorRow)
            {
                for (int x = 0; x < Context.Params.bgRadius && x < Context.Params.width; x++)
                    CoreLogicMath.ClassifyPixelScalar(rmRow, fgBuf, x, minY, maxY, Context.pSum, Context.Params.stride, Context.Params.wMinus1, Context.Params.bgRadius, Context.Params.minAboveBg, Context.Params.absFloor);

                int stopVecX = Context.Params.width - Context.Params.bgRadius;
                int x2 = Context.Params.bgRadius;
                if (Vector256.IsHardwareAccelerated)
                {
                    for (; x2 + vecWidth <= stopVecX; x2 += vecWidth)
                    {
                        // Reads eight image bytes as one long and widens them twice into eight int
                        // lanes, so this path needs vecWidth equal to 8.
                        var bytes = Vector128.CreateScalarUnsafe(*(long*)(rmRow + x2)).AsByte();
                        (Vector128<ushort> low8, _) = Vector128.Widen(bytes);
                        (Vector128<uint> low4, Vector128<uint> high4) = Vector128.Widen(low8);
                        var center32low = Vector128.AsInt32(low4);
                        var center32high = Vector128.AsInt32(high4);
                        var center256 = Vector256.Create(center32low, center32high);

                        // Early abs floor check
                        if (!useAbsFloor || !Vector256.GreaterThanAll(vAbsFloor, center256))
                        {
                            int bgLeft = x2 - Context.Params.bgRadius;
                            int bgRight = x2 + Context.Params.bgRadius + 1;

                            var top = Vector256.Load(topRowBase + bgRight);
                            var leftTop = Vector256.Load(bottomRowBase + bgRight);
                            var topMinus = Vector256.Load(topRowBase + bgLeft);
                            var botMinus = Vector256.Load(bottomRowBase + bgLeft);

                            // Four-corner window sum (top - leftTop - topMinus + botMinus),
                            // multiplied by vReciprocal and shifted right by STEP, which gives a
                            // fixed-point scaled window mean.
                            var total = Vector256.ShiftRightArithmetic(Vector256.Multiply(Vector256.Add(Vector256.Subtract(Vector256.Subtract(top, leftTop), topMinus), botMinus), vReciprocal), STEP);

                            var aboveMask = Vector256.GreaterThan(Vector256.Subtract(center256, total), vMinAbove);
                            if (useAbsFloor)
                            {
                                // For integers, center > floor - 1 is the same test as center >=
                                // floor.
                                var floorMask = Vector256.GreaterThan(center256, Vector256.Subtract(vAbsFloor, vOne));
                                aboveMask = Vector256.BitwiseAnd(aboveMask, floorMask);
                            }

                            // When at least one lane passes, all eight bytes are written,
                            // including zeros for failing lanes; when none pass, or when every
                            // lane is below the floor, the bytes keep their earlier contents.
                            if (!Vector256.EqualsAll(aboveMask, vZero))
                            {
                                uint mask = aboveMask.ExtractMostSignificantBits();
                                for (int k = 0; k < vecWidth; k++)
                                    fgBuf[x2 + k] = (byte)(((mask >> k) & 1) != 0 ? 1 : 0);
                            }
                        }
                    }
                }
                for (; x2 < stopVecX; x2++)
                    CoreLogicMath.ClassifyPixelInterior(rmRow, fgBuf, x2, bottomRowBase, topRowBase, Context.Params.bgRadius, reciprocal, STEP, Context.Params.minAboveBg, Context.Params.absFloor);

                // Clamped at 0 so that a radius wider than half the image does not give a negative
                // start column.
                x2 = Math.Max(stopVecX, 0);
                for (; x2 < Context.Params.width; x2++)
                    CoreLogicMath.ClassifyPixelScalar(rmRow, fgBuf, x2, minY, maxY, Context.pSum, Context.Params.stride, Context.Params.wMinus1, Context.Params.bgRadius, Context.Params.minAboveBg, Context.Params.absFloor);
            }
            else
            {
                for (int x = 0; x < Context.Params.width; x++)
                    CoreLogicMath.ClassifyPixelScalar(rmRow, fgBuf, x, minY, maxY, Context.pSum, Context.Params.stride, Context.Params.wMinus1, Context.Params.bgRadius, Context.Params.minAboveBg, Context.Params.absFloor);
            }
        }
    }

    sealed class UpperBoundWorker
    {
        public byte maxBy;
        public IntPtr srcAddr;
        public ForegroundParams Params;

        /// <summary>
        /// Zeroes map entries whose column-major source value exceeds maxBy. It only clears and
        /// never sets, so it belongs after the pass that marks foreground, and columns are
        /// independent.
        /// </summary>
        internal unsafe void ClearColumn(int x)
        {
            byte* pSrcCol = (byte*)srcAddr + ((nint)x * Params.height);

            int y = 0;
            int outIndex = x;
            while (y < Params.height)
            {
                if (pSrcCol[y] > maxBy)
                {
                    Params.fgMap[outIndex] = 0;
                }

                y++;
                outIndex += Params.width;
            }
        }
    }

    /// <summary>
    /// Gathers counts, output arrays and precomputed constants for one pass in a single object. The
    /// vector and scalar fields come in pairs, such as vNegDenom1 and negInvDenom1, so that a
    /// vector loop ending at simdEnd can share its constants with a scalar tail. Pointers into
    /// managed arrays are only valid while those arrays stay pinned.
    /// </summary>
    sealed class NeighborKdeContext
    {
        public int count;
        public int[] outNearestIdx;
        public float[] outNearestDist;
        public float maxNNDist;
        public float maxNN2;
        public float[] outKDE1;
        public float[] outKDE2;
        public int augCount;
        public int vecSize;
        public Vector256<float> vNegDenom1;
        public Vector256<float> vNegDenom2;
        public int simdEnd;
        public float negInvDenom1;
        public float negInvDenom2;
        public unsafe float* ppPosX;
        public unsafe float* ppPosY;
        public int nnSimdEnd;
        public unsafe float* ppAX;
        public unsafe float* ppAY;
        public unsafe float* ppAW;
    }
#endregion loc

    // ─────────────────────────────────────────────────────────────────────────
    // Foreground combine op
    // ─────────────────────────────────────────────────────────────────────────

    public enum ForegroundCombineOp
    {
        /// <summary>
        /// Members take the values 0 through 4 in declaration order, so inserting a member
        /// renumbers the ones after it, which matters wherever these values are stored or cast to
        /// int.
        /// </summary>
        Or,
        Then,
        And,
        Xor,
        Except
    }

};
