/*
 * Provides SIMD byte-mask helpers, a scanline flood fill that grows nuclear seeds through a
 * combined nuclear-or-cell mask, an FFT-based autocorrelation surface, radial averaging of that
 * surface, and builders and polarity scores that work from packed pixel coordinates. The flood
 * fill in BuildCellMaskFromNuclearAndCell relies on OrByteMasks to build its allowed mask, and on
 * PushRunsFromRow, ScanScalarRange and PushSeed, which share one pooled stack that GrowStack may
 * replace. ComputeACFSurface picks an OpenCV DFT path from the current diagnostic session, and
 * each stage is timed only when a session exists. The ROI builders place packed coordinates into a
 * centered padSize grid whose cells the caller must clear first. The polarity functions share
 * AccumulatePolarityVector and FinishPolarity to score bright pixels around a center.
 */
using OpenCvSharp;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;

namespace CoreImageLoader
{
    public static partial class CoreLogicMath
    {
        // ── Vectorized matrix operations ─────────────────────────────

        /// <summary>
        /// Bit-wise OR over two in-place buffers using AVX2/SSE4.1 SIMD, falling
        /// back to scalar. No allocation — caller owns both buffers.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void OrBytesInPlace(byte* destination, byte* source, int length)
        {
            // The index carries over from the 256-bit loop into the 128-bit loop and then into the
            // scalar loop, so each byte is ORed exactly once. For example, length 70 with both
            // widths accelerated gives two 32-byte steps (0..63), no 16-byte step because 64+16
            // exceeds 70, and scalar bytes 64..69.
            int i = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                int step = Vector256<byte>.Count;
                for (; i <= length - step; i += step)
                    Vector256.Store(Vector256.BitwiseOr(Vector256.Load(destination + i), Vector256.Load(source + i)), destination + i);
            }
            if (Vector128.IsHardwareAccelerated)
            {
                int step = Vector128<byte>.Count;
                for (; i <= length - step; i += step)
                    Vector128.Store(Vector128.BitwiseOr(Vector128.Load(destination + i), Vector128.Load(source + i)), destination + i);
            }
            for (; i < length; i++)
                destination[i] |= source[i];
        }

        /// <summary>
        /// Bit-wise OR over two byte* buffers writing to a separate destination
        /// buffer — no heap allocation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void OrByteMasks(byte* a, byte* b, byte* dst, int length)
        {
            // Uses the same three-stage cascade as OrBytesInPlace. dst may be a third buffer, so
            // the inputs are only read.
            int i = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                int step = Vector256<byte>.Count;
                for (; i <= length - step; i += step)
                    Vector256.Store(
                        Vector256.BitwiseOr(Vector256.Load(a + i), Vector256.Load(b + i)),
                        dst + i);
            }
            if (Vector128.IsHardwareAccelerated)
            {
                int step = Vector128<byte>.Count;
                for (; i <= length - step; i += step)
                    Vector128.Store(
                        Vector128.BitwiseOr(Vector128.Load(a + i), Vector128.Load(b + i)),
                        dst + i);
            }
            for (; i < length; i++)
                dst[i] = (byte)(a[i] | b[i]);
        }

        /// <summary>
        /// Returns true if any byte in <paramref name="allowed"/> is set while the
        /// corresponding byte in <paramref name="mask"/> is zero.
        /// No heap allocation — caller owns both buffers.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe bool HasAllowedUnmasked(byte* allowed, byte* mask, int length)
        {
            // AndNot(allowed, mask) computes allowed & ~mask, so a vector lane is nonzero when
            // allowed has bits that mask lacks. In the flood fill, mask bytes are only 0 or 255,
            // so this matches the scalar test in the tail loop. The method returns at the first
            // block that hits and reads no further.
            int i = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                int step = Vector256<byte>.Count;
                for (; i <= length - step; i += step)
                {
                    var vAllowed = Vector256.Load(allowed + i);
                    var vMask = Vector256.Load(mask + i);
                    var vUnmasked = Vector256.AndNot(vAllowed, vMask);
                    if (!Vector256.EqualsAll(vUnmasked, Vector256<byte>.Zero))
                        return true;
                }
            }
            if (Vector128.IsHardwareAccelerated)
            {
                int step = Vector128<byte>.Count;
                for (; i <= length - step; i += step)
                {
                    var vAllowed = Vector128.Load(allowed + i);
                    var vMask = Vector128.Load(mask + i);
                    var vUnmasked = Vector128.AndNot(vAllowed, vMask);
                    if (!Vector128.EqualsAll(vUnmasked, Vector128<byte>.Zero))
                        return true;
                }
            }
            for (; i < length; i++)
                if (allowed[i] != 0 && mask[i] == 0) return true;
            return false;
        }

        /// <summary>
        /// Returns a fresh mask with 255 at every pixel reachable from a nuclear pixel through
        /// pixels set in either input, and 0 elsewhere. Cell-threshold regions that touch no
        /// nucleus stay 0. Each input must hold at least width*height bytes, and the product is
        /// overflow-checked.
        /// </summary>
        public static unsafe byte[] BuildCellMaskFromNuclearAndCell(
            byte[] nuclearThresh,
            byte[] cellThresh,
            int width,
            int height,
            bool eightConnected = true)
        {
            if (nuclearThresh == null) throw new ArgumentNullException(nameof(nuclearThresh));
            if (cellThresh == null) throw new ArgumentNullException(nameof(cellThresh));
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException("Width and height must be > 0.");

            int total = checked(width * height);
            if (nuclearThresh.Length < total) throw new ArgumentException("nuclearThresh is smaller than width * height.", nameof(nuclearThresh));
            if (cellThresh.Length < total) throw new ArgumentException("cellThresh is smaller than width * height.", nameof(cellThresh));

            // The new result array starts zeroed, so a zero byte means not yet filled. The rented
            // arrays may be longer than total, and only their first total entries are used.
            var mask = new byte[total];
            byte[] allowedPooled = ArrayPool<byte>.Shared.Rent(total);
            // Rents a stack of at least the larger of GlrlmMaxLevels and total entries. PushSeed
            // may replace this array, and because the finally block returns whichever array the
            // variable holds at that point, the grown array is returned.
            var stack = ArrayPool<(int x, int y)>.Shared.Rent(Math.Max(GlrlmMaxLevels, total));
            int sp = 0;
            try
            {
                fixed (byte* pNuc = nuclearThresh, pCell = cellThresh, pMask = mask, pAllowed = allowedPooled)
                {
                    // allowed = nuclear | cell. A fill may cross any pixel set in either input,
                    // but it may only start at a nuclear pixel.
                    OrByteMasks(pNuc, pCell, pAllowed, total);
                    for (int y = 0; y < height; y++)
                    {
                        int rowBase = y * width;
                        for (int x = 0; x < width; x++)
                        {
                            int idx = rowBase + x;
                            // Seeds are unfilled nuclear pixels only. A nucleus already swallowed
                            // by an earlier fill is skipped, so each connected region is filled
                            // once.
                            if (pNuc[idx] == 0 || pMask[idx] != 0) continue;
                            sp = 0;
                            PushSeed(ref stack, ref sp, x, y);
                            while (sp > 0)
                            {
                                var (cx, cy) = stack[--sp];
                                int crowBase = cy * width;
                                int cidx = crowBase + cx;
                                // Seeds can be pushed more than once, or can be filled after they
                                // were pushed, so stale entries are dropped here. This check is
                                // what keeps the fill from looping.
                                if (pAllowed[cidx] == 0 || pMask[cidx] != 0) continue;
                                // Extends left and right from the seed to the widest run of
                                // allowed, unfilled pixels in this row.
                                int lx = cx;
                                while (lx > 0)
                                {
                                    int j = crowBase + lx - 1;
                                    if (pAllowed[j] == 0 || pMask[j] != 0) break;
                                    lx--;
                                }
                                int rx = cx;
                                while (rx + 1 < width)
                                {
                                    int j = crowBase + rx + 1;
                                    if (pAllowed[j] == 0 || pMask[j] != 0) break;
                                    rx++;
                                }
                                int runLen = rx - lx + 1;
                                // Marks the run before scanning its neighbour rows, so seeds
                                // pushed from those rows see it as filled.
                                Unsafe.InitBlockUnaligned(pMask + crowBase + lx, 255, (uint)runLen);
                                // For 8-connectivity, the scan of the rows above and below is
                                // widened by one column on each side to reach diagonal neighbours,
                                // clamped to the image. For example, a run from 5 to 9 scans
                                // 4..10.
                                int spannedXL = eightConnected ? Math.Max(0, lx - 1) : lx;
                                int spannedXR = eightConnected ? Math.Min(width - 1, rx + 1) : rx;
                                if (cy > 0) PushRunsFromRow(pAllowed, pMask, width, cy - 1, spannedXL, spannedXR, ref stack, ref sp);
                                if (cy + 1 < height) PushRunsFromRow(pAllowed, pMask, width, cy + 1, spannedXL, spannedXR, ref stack, ref sp);
                            }
                        }
                    }
                }
                return mask;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(allowedPooled, clearArray: false);
                ArrayPool<(int x, int y)>.Shared.Return(stack, clearArray: false);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void PushSeed(ref (int x, int y)[] stack, ref int sp, int x, int y)
        {
            // Comparing as uint folds the bounds check into one test. The stack doubles when it is
            // full.
            if ((uint)sp >= (uint)stack.Length) GrowStack(ref stack);
            stack[sp++] = (x, y);
        }

        private static void GrowStack(ref (int x, int y)[] stack)
        {
            // Doubling is overflow-checked. The old contents are copied before the old array goes
            // back to the pool, and then the caller's reference is replaced through ref.
            int newSize = checked(stack.Length * 2);
            var bigger = ArrayPool<(int x, int y)>.Shared.Rent(newSize);
            Array.Copy(stack, 0, bigger, 0, stack.Length);
            ArrayPool<(int x, int y)>.Shared.Return(stack, clearArray: false);
            stack = bigger;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void PushRunsFromRow(
            byte* pAllowed, byte* pCellMask, int width, int y,
            int xLeft, int xRight,
            ref (int x, int y)[] stack, ref int sp)
        {
            int rowBase = y * width;
            int x = xLeft;
            // Tests 32-pixel blocks with one vector check and scans only the blocks that contain
            // an allowed, unfilled pixel. For example, with xLeft 0 and xRight 70, blocks 0..31
            // and 32..63 are tested and 64..70 is scanned by the scalar loop. A run that crosses a
            // block boundary gets a seed in each block, and the second seed is dropped when
            // popped.
            while (x <= xRight - 31)
            {
                int idx = rowBase + x;
                if (!HasAllowedUnmasked(pAllowed + idx, pCellMask + idx, 32)) { x += 32; continue; }
                ScanScalarRange(rowBase, x, x + 32 - 1, pAllowed, pCellMask, y, ref stack, ref sp);
                x += 32;
            }
            if (x <= xRight)
                ScanScalarRange(rowBase, x, xRight, pAllowed, pCellMask, y, ref stack, ref sp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void ScanScalarRange(
            int rowBase, int startX, int endX,
            byte* pAllowed, byte* pCellMask, int y,
            ref (int x, int y)[] stack, ref int sp)
        {
            // Pushes one seed per maximal run of allowed, unfilled pixels inside [startX, endX],
            // then skips the rest of that run. The popped seed re-extends the run across the whole
            // row, so one seed per run is enough.
            int x = startX;
            while (x <= endX)
            {
                int idx = rowBase + x;
                if (pAllowed[idx] != 0 && pCellMask[idx] == 0)
                {
                    PushSeed(ref stack, ref sp, x, y);
                    x++;
                    while (x <= endX)
                    {
                        int t = rowBase + x;
                        if (pAllowed[t] == 0 || pCellMask[t] != 0) break;
                        x++;
                    }
                }
                else { x++; }
            }
        }

        /// <summary>
        /// With no diagnostic session, uses the real packed transform over all rows. PackedReal and
        /// PackedRealNonzeroRows use the packed path without and with row packing, and any other
        /// transform value takes the complex-output path. In every path the roi buffer is
        /// overwritten with the result before it is copied to acfRaw.
        /// </summary>
        public static void ComputeACFSurface(float[] roi, float[] acfRaw, int padSize)
        {
            var diagnostics = AcfDiagnosticSession.Current;
            if (diagnostics is null)
            {
                ComputeACFSurfacePacked(roi, acfRaw, padSize, null, false);
                return;
            }

            switch (diagnostics.Transform)
            {
                case AcfDiagnosticTransform.PackedReal:
                    ComputeACFSurfacePacked(roi, acfRaw, padSize, diagnostics, false);
                    break;
                case AcfDiagnosticTransform.PackedRealNonzeroRows:
                    ComputeACFSurfacePacked(roi, acfRaw, padSize, diagnostics, true);
                    break;
                default:
                    ComputeACFSurfaceCurrent(roi, acfRaw, padSize, diagnostics);
                    break;
            }
        }

        /// <summary>
        /// Computes the circular autocorrelation by the Wiener–Khinchin route: forward DFT, then
        /// |F|², then a scaled inverse DFT. roi must hold padSize² floats laid out as a continuous
        /// single-channel matrix, because the Mat wraps its pinned memory without copying.
        /// </summary>
        private static unsafe void ComputeACFSurfaceCurrent(
            float[] roi,
            float[] acfRaw,
            int padSize,
            AcfDiagnosticSession? diagnostics)
        {
            long sizeBytes = (long)padSize * padSize * sizeof(float);
            using var tempComplex = new Mat();
            fixed (float* pRoi = roi, pAcfRaw = acfRaw)
            {
                using var hRoi = Mat.FromPixelData(
                    padSize,
                    padSize,
                    MatType.CV_32FC1,
                    (IntPtr)pRoi);

                // Timestamps are taken only when a session exists, and Record is skipped through
                // ?. otherwise, so timing costs nothing when diagnostics are off.
                long stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                Cv2.Dft(hRoi, tempComplex, DftFlags.ComplexOutput);
                diagnostics?.Record(AcfDiagnosticStage.ForwardDft, stageStart);

                stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                // A continuous complex matrix is an interleaved array of (re, im) pairs, so
                // Total()*2 floats can be squared directly. Otherwise MulSpectrums with conjB
                // computes F·conj(F), which gives the same power spectrum.
                if (tempComplex.IsContinuous())
                {
                    PowerSpectrumInPlace(
                        (float*)tempComplex.DataPointer,
                        checked(tempComplex.Total() * 2));
                }
                else
                {
                    Cv2.MulSpectrums(tempComplex, tempComplex, tempComplex, DftFlags.None, conjB: true);
                }
                diagnostics?.Record(AcfDiagnosticStage.PowerSpectrum, stageStart);

                stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                // The inverse DFT writes the real result back into the matrix that wraps roi.
                // Scale divides by the element count, and the final copy then moves padSize²
                // floats to acfRaw.
                Cv2.Dft(tempComplex, hRoi, DftFlags.Inverse | DftFlags.Scale | DftFlags.RealOutput);
                diagnostics?.Record(AcfDiagnosticStage.InverseDft, stageStart);

                stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                Buffer.MemoryCopy(pRoi, pAcfRaw, sizeBytes, sizeBytes);
                diagnostics?.Record(AcfDiagnosticStage.ResultCopy, stageStart);
            }
        }

        /// <summary>
        /// Uses OpenCV's packed real spectrum (no ComplexOutput), which MulSpectrums accepts
        /// directly. When packNonzeroRows is set, the input is read from a band of rows moved to
        /// the top of a pooled buffer, while the output still goes into roi.
        /// </summary>
        private static unsafe void ComputeACFSurfacePacked(
            float[] roi,
            float[] acfRaw,
            int padSize,
            AcfDiagnosticSession? diagnostics,
            bool packNonzeroRows)
        {
            int total = checked(padSize * padSize);
            long sizeBytes = (long)total * sizeof(float);
            float[]? packedRoi = null;
            int packedRowCount = 0;

            try
            {
                // Moving the nonzero band up is a circular vertical shift, because every row above
                // the band is zero. A shift changes only the phase of the spectrum, so |F|² and
                // the autocorrelation are unchanged. The buffer is cleared over padSize² entries
                // so that rows below the band are zero.
                if (packNonzeroRows)
                {
                    long stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                    packedRoi = ArrayPool<float>.Shared.Rent(total);
                    Array.Clear(packedRoi, 0, total);
                    packedRowCount = PackNonzeroRows(roi, packedRoi, padSize);
                    diagnostics?.Record(AcfDiagnosticStage.NonzeroRowPacking, stageStart);
                }

                fixed (float* pRoi = packedRoi ?? roi, pAllRoi = roi, pAcfRaw = acfRaw)
                using (var hRoi = Mat.FromPixelData(padSize, padSize, MatType.CV_32FC1, (IntPtr)pRoi))
                using (var hAllRoi = Mat.FromPixelData(padSize, padSize, MatType.CV_32FC1, (IntPtr)pAllRoi))
                using (var fourier = new Mat())
                using (var correlation = new Mat())
                {
                    long stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                    // The row count is passed as OpenCV's nonzeroRows hint, so the forward
                    // transform can skip the zero rows below the band. Without packing, the count
                    // is 0, which tells OpenCV to treat every row as possibly nonzero.
                    Cv2.Dft(hRoi, fourier, DftFlags.None, packedRowCount);
                    diagnostics?.Record(AcfDiagnosticStage.ForwardDft, stageStart);

                    stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                    Cv2.MulSpectrums(fourier, fourier, correlation, DftFlags.None, conjB: true);
                    diagnostics?.Record(AcfDiagnosticStage.PowerSpectrum, stageStart);

                    stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                    // The inverse result goes into the Mat over roi, not over the packed buffer,
                    // because that buffer is returned to the pool in finally.
                    Cv2.Dft(correlation, hAllRoi, DftFlags.Inverse | DftFlags.Scale | DftFlags.RealOutput);
                    diagnostics?.Record(AcfDiagnosticStage.InverseDft, stageStart);

                    stageStart = diagnostics is null ? 0 : AcfDiagnosticSession.Timestamp();
                    Buffer.MemoryCopy(pAllRoi, pAcfRaw, sizeBytes, sizeBytes);
                    diagnostics?.Record(AcfDiagnosticStage.ResultCopy, stageStart);
                }
            }
            finally
            {
                if (packedRoi is not null)
                    ArrayPool<float>.Shared.Return(packedRoi);
            }
        }

        /// <summary>
        /// Finds the first and last rows that contain any nonzero value, and copies that band,
        /// including any all-zero rows inside it, to the start of destination. For example, with
        /// padSize 8 and nonzero rows 2..4, it copies 24 floats from offset 16 and returns 3. An
        /// all-zero source returns 0 and copies nothing.
        /// </summary>
        private static int PackNonzeroRows(float[] source, float[] destination, int padSize)
        {
            int first = padSize; int last = -1;
            for (int y = 0; y < padSize; y++)
            {
                int rowBase = y * padSize;
                for (int x = 0; x < padSize; x++)
                {
                    if (source[rowBase + x] != 0f)
                        { first = Math.Min(first, y); last = y; break; }
                }
            }
            if (last < first) return 0;
            int rowCount = last - first + 1;
            Array.Copy(source, first * padSize, destination, 0, rowCount * padSize);
            return rowCount;
        }

        /// <summary>
        /// Replaces each complex pair (re, im) with (re²+im², 0), squaring in double. The vector
        /// path loads two pairs, widens them to doubles, and adds each squared lane to its swapped
        /// neighbour, so both lanes hold re²+im². After narrowing back to float, the mask keeps the
        /// even lanes and zeroes the odd ones. The scalar loop handles whatever pairs remain.
        /// </summary>
        private static unsafe void PowerSpectrumInPlace(float* p, long floatCount)
        {
            long i = 0;
            if (Vector128.IsHardwareAccelerated)
            {
                var swap = Vector128.Create(1L, 0);
                var signMask = Vector128.AsSingle(Vector128.Create(-1, 0, -1, 0));
                for (; i + 4 <= floatCount; i += 4)
                {
                    var values = Vector128.Load(p + i);
                    var lowerValues = Vector128.WidenLower(values);
                    var upperValues = Vector128.WidenUpper(values);
                    var lowerSquare = lowerValues * lowerValues;
                    var upperSquare = upperValues * upperValues;
                    var lowerPower = lowerSquare + Vector128.Shuffle(lowerSquare, swap);
                    var upperPower = upperSquare + Vector128.Shuffle(upperSquare, swap);
                    var result = Vector128.Narrow(lowerPower, upperPower) & signMask;
                    Vector128.Store(result, p + i);
                }
            }
            for (; i + 1 < floatCount; i += 2)
            {
                double re = p[i];
                double im = p[i + 1];
                p[i] = (float)(re * re + im * im);
                p[i + 1] = 0f;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float SumGatherAccumulator(Vector256<float> vector)
        {
            // Adds the eight lanes as a pairwise tree. The order differs from a running scalar
            // sum, so the last bits can differ from a scalar result.
            Span<float> lanes = stackalloc float[Vector256<float>.Count];
            Vector256.StoreUnsafe(vector, ref lanes[0]);
            float l0 = lanes[0] + lanes[4];
            float l1 = lanes[1] + lanes[5];
            float l2 = lanes[2] + lanes[6];
            float l3 = lanes[3] + lanes[7];
            return (l0 + l2) + (l1 + l3);
        }

        /// <summary>
        /// For each bin r, averages the surface values at the flat indices in binGatherIndices[r].
        /// An empty bin stays 0. The gather path does no bounds check, so every index must lie
        /// inside surfaceRaw.
        /// </summary>
        public static unsafe float[] RadialAverageFromGatherBins(
            ReadOnlySpan<float> surfaceRaw,
            int[][] binGatherIndices,
            int radialBins)
        {
            float[] radialProfile = new float[radialBins];

            for (int r = 0; r < radialBins; r++)
            {
                ReadOnlySpan<int> indices = binGatherIndices[r].AsSpan();
                int indexCount = indices.Length;
                if (indexCount == 0) continue;

                float sum = 0f;
                int i = 0;
                ref int indicesRef = ref MemoryMarshal.GetReference(indices);
                ref float surfaceRef = ref MemoryMarshal.GetReference(surfaceRaw);

                if (Avx2.IsSupported)
                {
                    var acc = Vector256<float>.Zero;
                    fixed (float* pSurface = surfaceRaw)
                    for (; i + Vector256<float>.Count - 1 < indexCount; i += Vector256<float>.Count)
                    {
                        // Loads eight indices, and the gather reads surface[index] with the byte
                        // scale sizeof(float). Any indices left over after the last full group of
                        // eight are summed by the scalar loop below, which continues from i.
                        var idxVec = Vector256.LoadUnsafe(in indicesRef, (nuint)i);
                        var gatherVals = Avx2.GatherVector256(
                            pSurface, idxVec, sizeof(float));
                        acc = Vector256.Add(acc, gatherVals);
                    }
                    sum = SumGatherAccumulator(acc);
                }

                for (; i < indexCount; i++)
                    sum += surfaceRaw[indices[i]];

                radialProfile[r] = sum / indexCount;
            }
            return radialProfile;
        }

        /// <summary>
        /// The low 16 bits hold the x coordinate. y is read from the bits at and above STEP.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] private static int UnpackX(uint value) => (int)(value & 0xFFFFu);
        [MethodImpl(MethodImplOptions.AggressiveInlining)] private static int UnpackY(uint value) => (int)(value >> STEP);
        /// <summary>
        /// Maps a rect to its floored origin and to a footprint of ceil(size)+1 cells, then centres
        /// that footprint in a padSize square. For example, Left 10.4, Width 5.2 and padSize 16
        /// give ox 10, width 7 and offX 4, so x 12 lands in column 6. The method fails when the
        /// footprint is larger than padSize.
        /// </summary>
        private static bool TryGetCenteredRoiPlacement(Rect2f rect, int padSize, out int ox, out int oy, out int offX, out int offY)
        {
            ox = (int)Math.Floor(rect.Left); oy = (int)Math.Floor(rect.Top);
            int localWidth = Math.Max(1, (int)Math.Ceiling(rect.Width) + 1);
            int localHeight = Math.Max(1, (int)Math.Ceiling(rect.Height) + 1);
            if (localWidth > padSize || localHeight > padSize) { offX = 0; offY = 0; return false; }
            offX = (padSize - localWidth) >> 1; offY = (padSize - localHeight) >> 1;
            return true;
        }

        /// <summary>
        /// Packed coordinates are placed against rect directly, while their scaled copies, where
        /// scale = imgWidth / (imgWidth &gt;&gt; shift), only have to fall inside the image bounds.
        /// For example, width 1000 with shift 2 gives scale 4.0. The method writes 1 at each
        /// accepted cell and never clears roiMask, and it succeeds only when at least two pixels
        /// were placed, with duplicates each counted.
        /// </summary>
        public static bool TryBuildMaskRoiFromPackedPixels(uint[] packedPixels, Rect2f rect, int imgWidth, int imgHeight, int shift, int padSize, float[] roiMask)
        {
            if (!TryGetCenteredRoiPlacement(rect, padSize, out int ox, out int oy, out int offX, out int offY)) return false;
            int gridW = Math.Max(1, imgWidth >> shift); int gridH = Math.Max(1, imgHeight >> shift);
            double scaleX = (double)imgWidth / gridW; double scaleY = (double)imgHeight / gridH;
            int count = 0;
            foreach (uint pixel in packedPixels)
            {
                int imgX = UnpackX(pixel); int imgY = UnpackY(pixel);
                int localX = imgX - ox + offX; int localY = imgY - oy + offY;
                if ((uint)localX >= (uint)padSize || (uint)localY >= (uint)padSize) continue;
                int srcX = (int)(imgX * scaleX); int srcY = (int)(imgY * scaleY);
                if ((uint)srcX >= (uint)imgWidth || (uint)srcY >= (uint)imgHeight) continue;
                roiMask[localY * padSize + localX] = 1f; count++;
            }
            return count > 1;
        }

        public static unsafe bool TryBuildIntensityRoiFromPackedPixels(uint[] packedPixels, Rect2f rect, ushort* imgPtr, int imgWidth, int imgHeight, int shift, int padSize, float[] roiIntensity)
        {
            if (!TryGetCenteredRoiPlacement(rect, padSize, out int ox, out int oy, out int offX, out int offY)) return false;
            int gridX = Math.Max(1, imgWidth >> shift); int gridY = Math.Max(1, imgHeight >> shift);
            double scaleX = (double)imgWidth / gridX; double scaleY = (double)imgHeight / gridY;
            // Values are buffered first because the mean must be known before any cell is written.
            // The same bounds rules as the mask builder apply.
            int capacity = Math.Min(packedPixels.Length + 4, padSize * padSize);
            var tempValues = ArrayPool<(int offset, ushort val)>.Shared.Rent(capacity);
            double intensitySum = 0.0; int count = 0;
            try
            {
                foreach (uint packed in packedPixels)
                {
                    int imgX = UnpackX(packed); int imgY = UnpackY(packed);
                    int localX = imgX - ox + offX; int localY = imgY - oy + offY;
                    if ((uint)localX >= (uint)padSize || (uint)localY >= (uint)padSize) continue;
                    int srcX = (int)(imgX * scaleX); int srcY = (int)(imgY * scaleY);
                    if ((uint)srcX >= (uint)imgWidth || (uint)srcY >= (uint)imgHeight) continue;
                    ushort val = imgPtr[srcY * imgWidth + srcX];
                    tempValues[count++] = ((localY * padSize + localX), val); intensitySum += val;
                }
                if (count <= 1) return false;
                float mean = (float)(intensitySum / count);
                // Each placed cell receives its intensity minus the mean of all accepted samples,
                // and untouched cells keep their previous contents. When a cell appears twice, the
                // later write wins, but both samples count toward the mean.
                for (int i = 0; i < count; i++) roiIntensity[tempValues[i].offset] = tempValues[i].val - mean;
                return true;
            }
            finally { ArrayPool<(int offset, ushort val)>.Shared.Return(tempValues); }
        }
        public static unsafe bool TryBuildIntensityRoiFromPackedPixels(uint[] packedPixels, Rect2f rect, nint imgAddress, int imgWidth, int imgHeight, int shift, int padSize, float[] roiIntensity) { return TryBuildIntensityRoiFromPackedPixels(packedPixels, rect, (ushort*)imgAddress, imgWidth, imgHeight, shift, padSize, roiIntensity); }

        /// <summary>
        /// Adds weight times the unit vector from (cx, cy) to the sample. A sample at the centre
        /// has no direction and is skipped entirely, including its weight.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AccumulatePolarityVector(double srcX, double srcY, double cx, double cy, double weight, ref double vx, ref double vy, ref double wsum)
        {
            double dx = srcX - cx; double dy = srcY - cy;
            double mag = Math.FusedMultiplyAdd(dx, dx, dy * dy);
            if (mag < 1e-12) return;
            double invMag = 1.0 / Math.Sqrt(mag);
            vx = Math.FusedMultiplyAdd(weight, dx * invMag, vx);
            vy = Math.FusedMultiplyAdd(weight, dy * invMag, vy);
            wsum += weight;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float FinishPolarity(double vx, double vy, double wsum)
        {
            // Returns |Σ w·u| / Σ w, clamped to [0, 1]. It is 1 when all the bright weight lies in
            // one direction and near 0 when it is balanced. For example, equal weights at (cx+5,
            // cy) and (cx−5, cy) cancel to 0.
            if (wsum <= 1e-12) return 0f;
            return Math.Clamp((float)(Math.Sqrt(Math.FusedMultiplyAdd(vx, vx, vy * vy)) / wsum), 0f, 1f);
        }

        /// <summary>
        /// Uses two passes. The first computes the mean intensity of the sampled pixels, and the
        /// second weights each pixel brighter than that mean by its excess and accumulates its
        /// direction from (cx, cy). indices are flat grid cells gy*gridW+gx, and (cx, cy) must be
        /// given in image pixels. For example, with gridW 250, idx 503 gives gx 3 and gy 2, which
        /// is srcX 12 at scale 4.0. Out-of-range cells are skipped in both passes.
        /// </summary>
        public static unsafe float ComputeIndexedPolarity(ushort* imgPtr, int imgWidth, int imgHeight, int shift, int[] indices, int indexCount, int gridW, int gridH, double cx, double cy)
        {
            if (indices == null || indexCount <= 1 || gridW <= 0 || gridH <= 0) return 0f;
            double scaleX = (double)imgWidth / gridW; double scaleY = (double)imgHeight / gridH;
            double meanSum = 0.0; int count = 0;
            for (int k = 0; k < indexCount; k++)
            {
                int idx = indices[k]; if ((uint)idx >= (uint)(gridW * gridH)) continue;
                int gx = idx % gridW; int gy = idx / gridW;
                int srcX = (int)(gx * scaleX); int srcY = (int)(gy * scaleY);
                if ((uint)srcX >= (uint)imgWidth || (uint)srcY >= (uint)imgHeight) continue;
                meanSum += imgPtr[srcY * imgWidth + srcX]; count++;
            }
            if (count <= 1) return 0f;
            double mean = meanSum / count; double vx = 0, vy = 0, wsum = 0;
            for (int k = 0; k < indexCount; k++)
            {
                int idx = indices[k]; if ((uint)idx >= (uint)(gridW * gridH)) continue;
                int gx = idx % gridW; int gy = idx / gridW;
                int srcX = (int)(gx * scaleX); int srcY = (int)(gy * scaleY);
                if ((uint)srcX >= (uint)imgWidth || (uint)srcY >= (uint)imgHeight) continue;
                double weight = imgPtr[srcY * imgWidth + srcX] - mean;
                if (weight <= 0) continue;
                AccumulatePolarityVector(srcX, srcY, cx, cy, weight, ref vx, ref vy, ref wsum);
            }
            return FinishPolarity(vx, vy, wsum);
        }
        public static unsafe float ComputeIndexedPolarity(nint imgAddress, int imgWidth, int imgHeight, int shift, int[] indices, int indexCount, int gridW, int gridH, double cx, double cy) { return ComputeIndexedPolarity((ushort*)imgAddress, imgWidth, imgHeight, shift, indices, indexCount, gridW, gridH, cx, cy); }

        /// <summary>
        /// Uses the same two-pass scheme as ComputeIndexedPolarity, but reads the samples from
        /// packed coordinates and takes its grid size from imgWidth &gt;&gt; shift and imgHeight
        /// &gt;&gt; shift, each at least 1. Fewer than two in-bounds samples, or no sample above
        /// the mean, gives 0.
        /// </summary>
        public static unsafe float ComputePackedMaskPolarity(ushort* imgPtr, int imgWidth, int imgHeight, int shift, uint[] packedPixels, double cx, double cy)
        {
            int gridW = Math.Max(1, imgWidth >> shift); int gridH = Math.Max(1, imgHeight >> shift);
            double scaleX = (double)imgWidth / gridW; double scaleY = (double)imgHeight / gridH;
            double meanSum = 0.0; int count = 0;
            foreach (uint packed in packedPixels)
            {
                int srcX = (int)(UnpackX(packed) * scaleX); int srcY = (int)(UnpackY(packed) * scaleY);
                if ((uint)srcX >= (uint)imgWidth || (uint)srcY >= (uint)imgHeight) continue;
                meanSum += imgPtr[srcY * imgWidth + srcX]; count++;
            }
            if (count <= 1) return 0f;
            double mean = meanSum / count; double vx = 0, vy = 0, wsum = 0;
            foreach (uint packed in packedPixels)
            {
                int srcX = (int)(UnpackX(packed) * scaleX); int srcY = (int)(UnpackY(packed) * scaleY);
                if ((uint)srcX >= (uint)imgWidth || (uint)srcY >= (uint)imgHeight) continue;
                double weight = imgPtr[srcY * imgWidth + srcX] - mean;
                if (weight <= 0) continue;
                AccumulatePolarityVector(srcX, srcY, cx, cy, weight, ref vx, ref vy, ref wsum);
            }
            return FinishPolarity(vx, vy, wsum);
        }
    }
}
