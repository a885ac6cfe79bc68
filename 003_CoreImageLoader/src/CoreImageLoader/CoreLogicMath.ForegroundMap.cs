/*
 * Turns a column-major byte image into a row-major 0/1 foreground map and then post-processes such
 * maps. In the fixed mode a pixel is foreground when it lies in an intensity band. In the adaptive
 * mode the image is transposed, then turned into row prefix sums and a zero-padded integral image.
 * Each pixel is then compared with the mean of its (2*bgRadius+1)-square window, with an optional
 * absolute floor and upper limit. CloseEllipses fills one-pixel gaps over repeated ping-pong
 * passes, and FillEllipses fills background that cannot reach the border. ResizeMask and
 * AndBytesInPlace resample and intersect masks; most loops split work across Parallel.For so that
 * each worker owns disjoint output indices.
 */
using System;
using System.Numerics;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using OpenCvSharp;


namespace CoreImageLoader;

#pragma warning disable CA1416

/// <summary>
/// Foreground detection (fixed intensity band, or local-mean thresholding over a padded integral image when adaptive,
/// with an optional absolute floor) and SIMD ellipse closing.
/// </summary>
public static partial class CoreLogicMath
{
    #region BuildForegroundMap

    /// <summary>Returns a 0/1 foreground map of length <c>width*height</c>. <paramref name="trueThreshold"/> applies only when <paramref name="useAdaptive"/> is false; <c>maxThreshold</c> optionally puts an upper limit on foreground intensity in both paths.</summary>
    public static unsafe byte[] BuildForegroundMap(
        byte[,] arr,
        int width, int height,
        int bgRadius, int minAboveBg, int absFloor,
        bool useAdaptive,
        int trueThreshold = -1,
        int maxThreshold = 0)
    {
        // The source is indexed arr[x, y], and the pointer code below reads column x as height
        // contiguous bytes starting at x * height, so element (x, y) sits at x * height + y; the
        // output is row-major at y * width + x.
        int pixelCount = CheckedPixelCount(width, height);
        if (arr == null) throw new ArgumentNullException(nameof(arr));
        if (arr.GetLength(0) < width || arr.GetLength(1) < height)
            throw new ArgumentException("arr is smaller than the supplied width/height.", nameof(arr));

        // The integral buffers carry one extra zero column and one extra zero row, so a window
        // starting at column 0 or row 0 can subtract index 0 instead of branching.
        int stride = width + 1;
        int wMinus1 = width - 1;
        int hMinus1 = height - 1;


        // Every path below only ever writes 1 into this fresh zeroed array; pixels that are never
        // touched stay background.
        byte[] fgMap = new byte[pixelCount];

        // The fixed-band path uses only trueThreshold and maxThreshold; bgRadius, minAboveBg and
        // absFloor are ignored here.
        if (!useAdaptive)
        {
            // A negative threshold means "no threshold": every pixel is foreground.
            if (trueThreshold < 0)
            {
                Array.Fill(fgMap, (byte)1);
                return fgMap;
            }
            // No byte is greater than 255, so the map stays all zero.
            if (trueThreshold >= 255) return fgMap;
            bool hasUpperBound = maxThreshold > 0 && maxThreshold < 255;
            // An empty band (for example threshold 200 with max 150) can match nothing, so the
            // zero map is returned without scanning.
            if (hasUpperBound && maxThreshold <= trueThreshold) return fgMap;

            // The output is pinned so its address can be captured as an nint by the parallel
            // workers; Parallel.For returns only after every iteration has finished, so freeing
            // the handle in finally is after the last write.
            var fgMapHandle = GCHandle.Alloc(fgMap, GCHandleType.Pinned);
            try
            {
                nint fgMapAddress = fgMapHandle.AddrOfPinnedObject();

                byte threshold = (byte)trueThreshold;
                byte max = hasUpperBound ? (byte)maxThreshold : (byte)255;

                fixed (byte* sourcePtr = &arr.AsSpan2D().GetPinnableReference())
                {
                    nint sourceAddress = (nint)sourcePtr;
                    if (Vector256.IsHardwareAccelerated)
                    {
                        Vector256<byte> thresholdVector = Vector256.Create(threshold);
                        Vector256<byte> maxVector = Vector256.Create(max);
                        int count = Vector256<byte>.Count;
                        int offsetStep = width * count;

                        // Parallel across x: threads write disjoint stride-1 runs in fgMap (one column each).
                        Parallel.For(0, width, x =>
                        {
                            // Each worker handles one column x and walks it top to bottom, so its
                            // writes land at x, x + width, x + 2*width, … and never collide with
                            // another column.
                            byte* columnPtr = (byte*)sourceAddress + (x * height);
                            byte* yOut = (byte*)fgMapAddress;

                            int y = 0;
                            int indexOut = x;
                            // The vector loop runs while a full 32-byte load still fits in the
                            // column, so y + count - 1 never passes height - 1; the remainder goes
                            // to the scalar tail below.
                            for (; y <= height - count; y += count)
                            {
                                Vector256<byte> pixels = Vector256.Load(columnPtr + y);
                                Vector256<byte> mask = Vector256.GreaterThan(pixels, thresholdVector);
                                if (hasUpperBound) mask &= Vector256.LessThanOrEqual(pixels, maxVector);
                                if (Vector256.EqualsAll(mask, Vector256<byte>.Zero) is false)
                                {
                                    // Each set bit is a matching lane; lane k is row y + k,
                                    // written at indexOut + k*width. For width 4, column 2 and the
                                    // first block, lane 5 writes index 2 + 5*4 = 22, which is row
                                    // 5, column 2.
                                    uint bits = mask.ExtractMostSignificantBits();
                                    for (; bits != 0; bits &= bits - 1)
                                    {
                                        int lane = BitOperations.TrailingZeroCount(bits);
                                        yOut[indexOut + (lane * width)] = 1;
                                    }
                                }
                                // indexOut tracks row y of column x, so after a block of count
                                // rows it jumps count rows down in the row-major output.
                                indexOut += offsetStep;

                            }
                            // Scalar tail for the last height % count rows, using the same band
                            // test as the vector lanes.
                            for (; y < height; ++y)
                            {
                                byte pixel = columnPtr[y];
                                if (pixel > threshold && (!hasUpperBound || pixel <= max))
                                    yOut[indexOut] = 1;
                                indexOut += width;
                            }
                        });
                    }
                    else if (Vector128.IsHardwareAccelerated)
                    {
                        Vector128<byte> thresholdVector = Vector128.Create(threshold);
                        Vector128<byte> maxVector = Vector128.Create(max);
                        int count = Vector128<byte>.Count;
                        int offsetStep = width * count;

                        // Parallel across x: threads write disjoint stride-1 runs in fgMap (one column each).
                        Parallel.For(0, width, x =>
                        {
                            byte* columnPtr = (byte*)sourceAddress + (x * height);
                            byte* yOut = (byte*)fgMapAddress;

                            int y = 0;
                            int indexOut = x;
                            for (; y <= height - count; y += count)
                            {
                                Vector128<byte> pixels = Vector128.Load(columnPtr + y);
                                Vector128<byte> mask = Vector128.GreaterThan(pixels, thresholdVector);
                                if (hasUpperBound) mask &= Vector128.LessThanOrEqual(pixels, maxVector);

                                if (Vector128.EqualsAll(mask, Vector128<byte>.Zero) is false)
                                {
                                    // This path reads lanes one by one with GetElement instead of
                                    // extracting a bit mask, but sets the same output positions as
                                    // the 256-bit path.
                                    for (int i = 0; i < count; ++i)
                                        if (mask.GetElement(i) is not 0)
                                            yOut[indexOut + (i * width)] = 1;
                                }
                                indexOut += offsetStep;
                            }

                            for (; y < height; ++y)
                            {
                                byte pixel = columnPtr[y];
                                if (pixel > threshold && (!hasUpperBound || pixel <= max))
                                    yOut[indexOut] = 1;
                                indexOut += width;
                            }
                        });
                    }
                    else
                    {
                        // Parallel across x: threads write disjoint stride-1 runs in fgMap (one column each).
                        Parallel.For(0, width, x =>
                        {
                            // Plain scalar path when no SIMD width is accelerated; each column
                            // again writes only its own output indices.
                            byte* colPtr = (byte*)sourceAddress + x * height;
                            byte* fgPtr = (byte*)fgMapAddress;
                            int outIdx = x;
                            for (int y = 0; y < height; ++y)
                            {
                                byte pixel = colPtr[y];
                                if (pixel > threshold && (!hasUpperBound || pixel <= max)) fgPtr[outIdx] = 1;
                                outIdx += width;
                            }
                        });
                    }
                }
            }
            finally
            {
                fgMapHandle.Free();
            }
            return fgMap;
        }

        // Pooled arrays may be longer than requested; only the first pixelCount bytes of pixBuff
        // and the first (width+1)*(height+1) ints of the sum buffers are used.
        byte[] pixBuff = ArrayPool<byte>.Shared.Rent(pixelCount);
        int sumLength = checked(stride * (height + 1));
        int[] sum = ArrayPool<int>.Shared.Rent(sumLength);
        int[] rowSums = ArrayPool<int>.Shared.Rent(sumLength);
        // The integral passes never write padded row 0 or padded column 0 and rely on them being
        // zero, and pooled arrays can hold stale data, so both buffers are cleared. pixBuff needs
        // no clear because the transpose overwrites every one of its width*height bytes.
        Array.Clear(sum, 0, sumLength);
        Array.Clear(rowSums, 0, sumLength);

        // All four buffers are pinned for the whole adaptive computation so raw pointers into them
        // stay valid inside the parallel lambdas.
        var pixHandle = GCHandle.Alloc(pixBuff, GCHandleType.Pinned);
        var fgHandle = GCHandle.Alloc(fgMap, GCHandleType.Pinned);
        var sumHandle = GCHandle.Alloc(sum, GCHandleType.Pinned);
        var rowSumsHandle = GCHandle.Alloc(rowSums, GCHandleType.Pinned);
        try
        {
            byte* pRM = (byte*)pixHandle.AddrOfPinnedObject();     // row-major
            byte* pFg = (byte*)fgHandle.AddrOfPinnedObject();      // row-major
            int* pSum = (int*)sumHandle.AddrOfPinnedObject();    // padded integral
            int* pRowSums = (int*)rowSumsHandle.AddrOfPinnedObject(); // per-row prefix sums, padded like the integral


            // Pass 1: transpose the column-major source into row-major pixBuff in 64x64 tiles
            fixed (byte* sourcePtr = &arr.AsSpan2D().GetPinnableReference())
            {
                nint sourceAddress = (nint)sourcePtr;
                // The image is split into 64x64 tiles (rounded up, so edge tiles are smaller) and
                // each tile is transposed independently; tiles cover disjoint pixels, so workers
                // never write the same byte.
                int tilesX = (width + 64 - 1) / 64;
                int tilesY = (height + 64 - 1) / 64;
                Parallel.For(0, tilesX * tilesY, tile =>
                {
                    int ty = tile / tilesX;
                    int tx = tile - ty * tilesX;
                    int colStart = tx * 64;
                    int rowStart = ty * 64;
                    int colEnd = Math.Min(colStart + 64, width);
                    int rowEnd = Math.Min(rowStart + 64, height);

                    // Row offsets within a block of 8 destination rows
                    int OffsetBy2 = width * 2;
                    int OffsetBy3 = width * 3;
                    int OffsetBy4 = width * 4;
                    int OffsetBy5 = width * 5;
                    int OffsetBy6 = width * 6;
                    int OffsetBy7 = width * 7;
                    int shiftStride = width * 8; // 8 destination rows down

                    // limitRow marks the last row reachable in whole blocks of 8. For a tile
                    // spanning rows 64..99 the span is 36, 36 & ~7 = 32, so rows 64..95 go in
                    // blocks and rows 96..99 go through the single-row tail.
                    int limitRow = rowStart + ((rowEnd - rowStart) & ~7);

                    for (int x = colStart; x < colEnd; x++)
                    {
                        // pCol walks down source column x (contiguous bytes) while pRow walks down
                        // the same column of the row-major buffer, one width apart per row.
                        byte* pCol = (byte*)sourceAddress + x * height + rowStart;
                        byte* pRow = pRM + rowStart * width + x;

                        int y = rowStart;

                        // Copy in blocks of 8 rows
                        for (; y < limitRow; y += 8)
                        {
                            pRow[0] = pCol[0];
                            pRow[width] = pCol[1];
                            pRow[OffsetBy2] = pCol[2];
                            pRow[OffsetBy3] = pCol[3];
                            pRow[OffsetBy4] = pCol[4];
                            pRow[OffsetBy5] = pCol[5];
                            pRow[OffsetBy6] = pCol[6];
                            pRow[OffsetBy7] = pCol[7];

                            // Advance 8 source bytes and 8 destination rows
                            pCol += 8;
                            pRow += shiftStride;
                        }
                        for (; y < rowEnd; y++)
                        {
                            *pRow = *pCol++;
                            pRow += width;
                        }
                    }
                });
            }

            // Pass 2: compute per-row prefix sums for pixBuff with stride
            // rowSums[(y+1)*stride + x+1] = pixBuff[y*width + x] + rowSums[(y+1)*stride + x]
            // Parallel across y: threads write disjoint rows of rowSums.
            Parallel.For(0, height, y =>
            {
                // Pass 2 runs on the row-major copy, so each row is read contiguously.
                byte* pRow = pRM + y * width;
                // Row y's prefix sums go into padded row y+1 starting at padded column 1; padded
                // column 0 and padded row 0 keep the zeros from the clear.
                int* pRowCurr = pRowSums + (y + 1) * stride + 1;
                int rowSum = 0;
                int x = 0;
                // The running sum is carried through an 8-way unrolled loop; the scalar loop
                // handles the last width % 8 pixels.
                int unrolledLoopLimit = width & ~7;
                for (; x < unrolledLoopLimit; x += 8)
                {
                    rowSum += pRow[x];
                    pRowCurr[x] = rowSum;

                    rowSum += pRow[x + 1];
                    pRowCurr[x + 1] = rowSum;

                    rowSum += pRow[x + 2];
                    pRowCurr[x + 2] = rowSum;

                    rowSum += pRow[x + 3];
                    pRowCurr[x + 3] = rowSum;

                    rowSum += pRow[x + 4];
                    pRowCurr[x + 4] = rowSum;

                    rowSum += pRow[x + 5];
                    pRowCurr[x + 5] = rowSum;

                    rowSum += pRow[x + 6];
                    pRowCurr[x + 6] = rowSum;

                    rowSum += pRow[x + 7];
                    pRowCurr[x + 7] = rowSum;
                }
                for (; x < width; x++)
                {
                    rowSum += pRow[x];
                    pRowCurr[x] = rowSum;
                }
            });
            // Pass 3: column-vectorize adding row contribution to above sums
            {
                // Pass 3 stacks the row prefix sums vertically: padded entry (y, x+1) becomes the
                // sum of all pixels in rows 0..y-1 and columns 0..x.
                int vecWidth = Vector256<int>.Count;
                int workerCount = CpuBudget.RecommendedComputeWorkers;
                // Columns are split into about one chunk per worker, rounded up to a multiple of
                // the vector width. For width 1000, 6 workers and 8 lanes: ceil(1000/6) = 167,
                // rounded up to 168, giving ceil(1000/168) = 6 chunks.
                int chunkSize = ((width + workerCount - 1) / workerCount + vecWidth - 1) / vecWidth * vecWidth;
                int chunkCount = (width + chunkSize - 1) / chunkSize;

                // Parallel across column chunks: each chunk owns disjoint columns [startColumn, endColumn)
                // and walks all rows sequentially — writes never overlap between threads.
                Parallel.For(0, chunkCount, chunk =>
                {
                    int startColumn = chunk * chunkSize;
                    int endColumn = Math.Min(startColumn + chunkSize, width);

                    // Rows must be processed in order inside a chunk because each padded row adds
                    // onto the one above it; only columns are split between threads.
                    for (int y = 1; y <= height; y++)
                    {
                        int* pSumAbove = pSum + (y - 1) * stride + 1;
                        int* pSumCurr = pSum + y * stride + 1;
                        int* pRowCurr = pRowSums + y * stride + 1;

                        int x = startColumn;
                        for (; x + vecWidth <= endColumn; x += vecWidth)
                        {
                            Vector256<int> acc = Vector256.Load(pSumAbove + x);
                            Vector256<int> row = Vector256.Load(pRowCurr + x);
                            Vector256.Store(acc + row, pSumCurr + x);
                        }
                        for (; x < endColumn; ++x)
                            pSumCurr[x] = pSumAbove[x] + pRowCurr[x];
                    }
                });
            }
            // Pass 4: window-sum threshold + single write to fgMap
            {
                // The full window is kernelWidth pixels square; for bgRadius 2 that is 5x5 = 25
                // pixels.
                int kernelWidth = (2 * bgRadius) + 1;
                int kernelSize = kernelWidth * kernelWidth;

                // Interior means are computed as (sum * reciprocal) >> STEP, a fixed-point
                // replacement for dividing by kernelSize. Because reciprocal is truncated, the
                // result can come out slightly lower than the exact integer mean that
                // ClassifyPixelScalar uses near the borders.
                int reciprocal = BIN_COUNT / kernelSize;

                Vector256<int> vReciprocal = Vector256.Create(reciprocal);
                Vector256<int> vMinAbove = Vector256.Create(minAboveBg);
                Vector256<int> vAbsFloor = Vector256.Create(absFloor);
                Vector256<int> vZero = Vector256<int>.Zero;
                Vector256<int> vOne = Vector256.Create(1);

                // A floor of zero or less disables the absolute-floor test in every classification
                // path.
                bool useAbsFloor = absFloor > 0;
                int vecWidth = Vector256<int>.Count;

                Parallel.For(0, height, y =>
                {
                    int outRowOffset = y * width;
                    byte* pOut = pFg + outRowOffset;
                    byte* pixRow = pRM + y * width;

                    // y0..y1 is the window's vertical extent clipped to the image.
                    int y0 = Math.Max(0, y - bgRadius);
                    int y1 = Math.Min(hMinus1, y + bgRadius);

                    // Compute these hoist invariants outside of pixel loop
                    bool centreXtop = y >= bgRadius;
                    bool centreXbot = y <= hMinus1 - bgRadius;
                    // centreX is true only when the whole window fits vertically, so only the
                    // horizontal edges of the row need clipping; rows near the top or bottom go
                    // fully through the clipped scalar path.
                    bool centreX = centreXtop && centreXbot;

                    // satTopRow (padded row y0) holds sums of rows above y0, and satBotRow (padded
                    // row y1+1) holds sums through y1, so their difference isolates the window
                    // rows.
                    int* satTopRow = pSum + y0 * stride;
                    int* satBotRow = pSum + (y1 + 1) * stride;

                    if (centreX)
                    {
                        int xStart = 0;
                        // Columns left of bgRadius have a horizontally clipped window and need the
                        // exact clipped count.
                        int edgeBoundary = Math.Min(width, bgRadius);
                        for (; xStart < edgeBoundary; xStart++)
                        {
                            ClassifyPixelScalar(pixRow, pOut, xStart, y0, y1, pSum, stride, wMinus1, bgRadius, minAboveBg, absFloor);
                        }
                        // Columns bgRadius..width-bgRadius-1 have a full window in both
                        // directions, so the fixed kernelSize reciprocal is valid there.
                        int xVecStart = bgRadius;
                        int xVecEnd = width - bgRadius;
                        int xVec = xVecStart;
                        if (Vector256.IsHardwareAccelerated)
                        {

                            // The loop runs only while 8 pixels fit before xVecEnd. The 8-byte
                            // pixel read then stays inside the row, and the highest integral index
                            // read, rightPos + 7, is at most width, the last padded column.
                            for (; xVec + vecWidth <= xVecEnd; xVec += vecWidth)
                            {

                                (Vector128<uint> chunk0_3, Vector128<uint> chunk4_7) = Vector128.Widen(Vector128.Widen(Vector128.CreateScalarUnsafe(*(long*)(pixRow + xVec)).AsByte()).Item1);

                                // The 8 bytes at xVec are widened byte to ushort to uint and
                                // packed into eight int lanes, one per pixel.
                                Vector256<int> pix = Vector256.Create(chunk0_3.AsInt32(), chunk4_7.AsInt32());

                                // When the floor is active and all 8 pixels are below it, none can
                                // be foreground, so the block is skipped and the output stays
                                // zero.
                                if (!useAbsFloor || !Vector256.GreaterThanAll(vAbsFloor, pix))
                                {
                                    // Padded column c+1 holds the sum through image column c, so
                                    // columns x-r..x+r use padded indices x+r+1 on the right and
                                    // (x-r-1)+1 = x-r on the left.
                                    int leftPos = xVec - bgRadius;
                                    int rightPos = xVec + bgRadius + 1;

                                    Vector256<int> satBotRight = Vector256.Load(satBotRow + rightPos);
                                    Vector256<int> satTopRight = Vector256.Load(satTopRow + rightPos);
                                    Vector256<int> satBotLeft = Vector256.Load(satBotRow + leftPos);

                                    Vector256<int> satTopLeft = Vector256.Load(satTopRow + leftPos);

                                    // Standard integral-image window sum: bottom-right minus
                                    // top-right minus bottom-left plus top-left, computed for 8
                                    // adjacent windows at once.
                                    Vector256<int> windowSums = ((satBotRight - satTopRight) - satBotLeft) + satTopLeft;
                                    // Arithmetic shift matches the scalar >> in
                                    // ClassifyPixelInterior, so vector and scalar interior pixels
                                    // give the same mean.
                                    Vector256<int> localMean = Vector256.ShiftRightArithmetic(windowSums * vReciprocal, STEP);

                                    // The comparison is strict: a pixel exactly minAboveBg above
                                    // its local mean stays background.
                                    Vector256<int> mask = Vector256.GreaterThan(pix - localMean, vMinAbove);
                                    if (useAbsFloor)
                                    {
                                        // pix > absFloor - 1 is the integer form of pix >=
                                        // absFloor, matching the scalar test that rejects pix <
                                        // absFloor.
                                        Vector256<int> floorMask = Vector256.GreaterThan(pix, vAbsFloor - vOne);
                                        mask = Vector256.BitwiseAnd(mask, floorMask);
                                    }

                                    // The 8 output bytes are written only when some lane passes;
                                    // each lane then gets 0 or 1 from its bit in the mask.
                                    if (!Vector256.EqualsAll(mask, vZero))
                                    {
                                        uint bits = mask.ExtractMostSignificantBits();
                                        for (int i = 0; i < vecWidth; i++)
                                            pOut[xVec + i] = (byte)(((bits >> i) & 1) != 0 ? 1 : 0);
                                    }
                                }
                            }
                        }



                        // Interior columns left over after the last whole 8-pixel block still get
                        // the full-window fixed-point mean.
                        for (; xVec < xVecEnd; xVec++)
                        {
                            // Interior pixels: the window lies fully inside the image
                            ClassifyPixelInterior(pixRow, pOut, xVec, satTopRow, satBotRow, bgRadius, reciprocal, STEP, minAboveBg, absFloor);
                        }

                        // Columns from width-bgRadius onward have their window clipped on the
                        // right. When width is below 2*bgRadius this range can overlap the
                        // left-edge range, and re-classifying a pixel only repeats the same
                        // 1-write.
                        xStart = Math.Max(xVecEnd, 0);
                        for (; xStart < width; xStart++)
                        {
                            ClassifyPixelScalar(pixRow, pOut, xStart, y0, y1, pSum, stride, wMinus1, bgRadius, minAboveBg, absFloor);
                        }
                    }
                    else
                    {
                        // The window is clipped vertically here, so every pixel in the row uses
                        // the exact clipped mean.
                        for (int x = 0; x < width; x++)
                        {
                            ClassifyPixelScalar(pixRow, pOut, x, y0, y1, pSum, stride, wMinus1, bgRadius, minAboveBg, absFloor);
                        }
                    }
                });
            }
        }
        finally
        {
            // Handles are freed and buffers returned even if a pass throws; fgMap itself is not
            // pooled and is returned to the caller.
            pixHandle.Free(); fgHandle.Free(); sumHandle.Free(); rowSumsHandle.Free();
            ArrayPool<byte>.Shared.Return(pixBuff);
            ArrayPool<int>.Shared.Return(sum);
            ArrayPool<int>.Shared.Return(rowSums);
        }

        // The upper limit is applied afterwards to the adaptive result: any pixel brighter than
        // maxThreshold is cleared, whatever its local-mean test said.
        if (maxThreshold > 0 && maxThreshold < 255)
        {
            byte maxByte = (byte)maxThreshold;
            fixed (byte* srcPtr = &arr.AsSpan2D().GetPinnableReference())
            {
                nint srcAddr = (nint)srcPtr;
                Parallel.For(0, width, x =>
                {
                    byte* colPtr = (byte*)srcAddr + x * height;
                    for (int y = 0, fgIdx = x; y < height; y++, fgIdx += width)
                        if (colPtr[y] > maxByte) fgMap[fgIdx] = 0;
                });
            }
        }

        return fgMap;
    }

    #endregion

    #region CloseEllipses (SIMD, parallel-safe)

    /// <summary>
    /// Parallel ellipse closing: each pass reads from one buffer and writes to the other (ping-pong).
    /// No data dependency between iterations in a pass, so rows are fully parallelizable.
    /// </summary>
    public static unsafe int CloseEllipses(byte[] fgMap, int width, int height, int passes = 5)
    {
        // Returns the total number of pixels turned to 1 over all executed passes.
        int filledTotal = 0;
        int length = CheckedPixelCount(width, height);
        EnsureMapLength(fgMap, length, "fgMap");
        // The one-pixel border is never filled because it lacks neighbours on both sides, so maps
        // narrower or shorter than 3 have nothing to do.
        if (passes <= 0 || width < 3 || height < 3) return 0;

        // The rented scratch may be longer than length; only the first length bytes take part in
        // the ping-pong.
        byte[] scratch = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            bool result = false;
            fixed (byte* pA = fgMap, pB = scratch)
            {
                for (int pass = 0; pass < passes; pass++)
                {
                    // Even passes read fgMap and write scratch; odd passes do the reverse. Each
                    // pass reads only the previous state, so a fill made in this pass cannot
                    // trigger another fill in the same pass, and rows stay independent.
                    bool evenPass = pass % 2 == 0;
                    byte* readPtr = evenPass ? pA : pB;
                    // The read buffer is copied whole into the write buffer first, so border rows
                    // and columns and unchanged pixels carry over and only fills need writing.
                    byte* writePtr = evenPass ? pB : pA;

                    // Copy readPtr to writePtr as starting point.
                    Buffer.MemoryCopy(readPtr, writePtr, length, length);

                    int flippedInPass = 0;
                    // Rows 0 and height-1 are skipped, so the up and down loads always stay inside
                    // the map.
                    Parallel.For(1, height - 1, y =>
                    {
                        byte* rowRead = readPtr + y * width;
                        byte* rowWrite = writePtr + y * width;
                        int flippedLocal = 0;
                        int x = 1;

                        if (Vector256.IsHardwareAccelerated)
                        {
                            Vector256<byte> one = Vector256.Create((byte)1);
                            // x starts at 1 and limit is a multiple of the lane count, so x <=
                            // limit means x + 31 <= limit <= width-2. For width 34, limit is 32;
                            // one block covers columns 1..32, and its right load reaches column
                            // 33, the last column.
                            int limit = (width - 2) & ~(Vector256<byte>.Count - 1);

                            for (; x <= limit; x += Vector256<byte>.Count)
                            {
                                Vector256<byte> left = Vector256.Load(rowRead + x - 1);
                                Vector256<byte> right = Vector256.Load(rowRead + x + 1);
                                Vector256<byte> up = Vector256.Load(rowRead + x - width);
                                Vector256<byte> down = Vector256.Load(rowRead + x + width);
                                Vector256<byte> pix = Vector256.Load(rowRead + x);

                                Vector256<byte> iL = Vector256.Equals(left, one);
                                Vector256<byte> iR = Vector256.Equals(right, one);
                                Vector256<byte> iU = Vector256.Equals(up, one);
                                Vector256<byte> iD = Vector256.Equals(down, one);
                                // Despite its name, this lane mask marks pixels equal to 1, the
                                // foreground.
                                Vector256<byte> bg = Vector256.Equals(pix, one);

                                Vector256<byte> hFill = Vector256.BitwiseAnd(iL, iR);
                                Vector256<byte> vFill = Vector256.BitwiseAnd(iU, iD);
                                // A pixel is filled when both horizontal or both vertical
                                // neighbours are 1 and it is not already 1; for example 1 0 1 in a
                                // row becomes 1 1 1.
                                Vector256<byte> fill = Vector256.AndNot(Vector256.BitwiseOr(hFill, vFill), bg);

                                uint bits = fill.ExtractMostSignificantBits();
                                if (bits != 0)
                                    flippedLocal += BitOperations.PopCount(bits);

                                // Each stored lane is 0 or 1; for a 0/1 map this is the copied
                                // value plus the new fills.
                                Vector256<byte> merged = Vector256.BitwiseAnd(Vector256.BitwiseOr(bg, fill), one);
                                Vector256.Store(merged, rowWrite + x);

                            }
                        }
                        else if (Vector128.IsHardwareAccelerated)
                        {
                            Vector128<byte> one = Vector128.Create((byte)1);
                            int limit = (width - 2) & ~(Vector128<byte>.Count - 1);
                            for (; x <= limit; x += Vector128<byte>.Count)
                            {
                                Vector128<byte> left = Vector128.Load(rowRead + x - 1);
                                Vector128<byte> right = Vector128.Load(rowRead + x + 1);
                                Vector128<byte> up = Vector128.Load(rowRead + x - width);
                                Vector128<byte> down = Vector128.Load(rowRead + x + width);
                                Vector128<byte> pix = Vector128.Load(rowRead + x);

                                Vector128<byte> iL = Vector128.Equals(left, one);
                                Vector128<byte> iR = Vector128.Equals(right, one);
                                Vector128<byte> iU = Vector128.Equals(up, one);
                                Vector128<byte> iD = Vector128.Equals(down, one);
                                Vector128<byte> bg = Vector128.Equals(pix, one);

                                Vector128<byte> hFill = Vector128.BitwiseAnd(iL, iR);
                                Vector128<byte> vFill = Vector128.BitwiseAnd(iU, iD);
                                Vector128<byte> fill = Vector128.AndNot(Vector128.BitwiseOr(hFill, vFill), bg);

                                uint bits = fill.ExtractMostSignificantBits();
                                if (bits != 0)
                                    flippedLocal += BitOperations.PopCount(bits);

                                Vector128<byte> merged = Vector128.BitwiseAnd(Vector128.BitwiseOr(bg, fill), one);
                                Vector128.Store(merged, rowWrite + x);
                            }

                        }
                        // Scalar tail for columns the vector loop did not reach, up to width-2;
                        // here only pixels that are exactly 0 are candidates.
                        for (; x < width - 1; ++x)
                        {
                            if (rowRead[x] == 0)
                            {
                                bool horiz = rowRead[x - 1] == 1 && rowRead[x + 1] == 1;
                                bool vert = rowRead[x - width] == 1 && rowRead[x + width] == 1;
                                if (horiz || vert)
                                {
                                    rowWrite[x] = 1;
                                    ++flippedLocal;
                                }
                            }
                        }
                        // Counts are summed per row and added once per row, so the shared counter
                        // is touched at most once per row.
                        if (flippedLocal > 0) Interlocked.Add(ref flippedInPass, flippedLocal);
                    });

                    // result records whether this pass wrote into scratch, which decides the
                    // copy-back below.
                    result = evenPass;
                    filledTotal += flippedInPass;
                    // A pass with no fills means the map has stopped changing, so further passes
                    // are skipped. The write buffer already equals the read buffer in that case.
                    if (flippedInPass == 0) break;
                }

                // If the last pass wrote into scratch, copy the result back into fgMap
                if (result)
                {
                    // After an even last pass the newest state lives in scratch and must be copied
                    // back, because fgMap is the caller's output.
                    Buffer.MemoryCopy(pB, pA, length, length);
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scratch);
        }
        return filledTotal;
    }

    /// <summary>
    /// Fills internal holes: every background (0) pixel that cannot reach the image border through
    /// 4-connected background becomes 1. Background touching the border stays as it is. Returns the
    /// number of pixels filled.
    /// </summary>
    public static int FillEllipses(byte[] fgMap, int width, int height)
    {
        // Pixels with any nonzero value act as walls; only exact zeros are flood-filled.
        int length = CheckedPixelCount(width, height);
        EnsureMapLength(fgMap, length, "fgMap");
        if (length == 0) return 0;

        // 1 marks background reached from the border.
        byte[] outside = ArrayPool<byte>.Shared.Rent(length);
        // Each index is pushed at most once because it is marked in outside before the push, so a
        // stack of length entries cannot overflow.
        int[] stack = ArrayPool<int>.Shared.Rent(length);
        try
        {
            // The pooled outside buffer may hold stale marks, so its used part is cleared before
            // seeding.
            Array.Clear(outside, 0, length);
            int top = 0;
            // Seed marks and pushes only unvisited background, so the corners, seeded twice by the
            // two border loops, are pushed once.
            void Seed(int i)
            {
                if (fgMap[i] == 0 && outside[i] == 0) { outside[i] = 1; stack[top++] = i; }
            }

            // Every border pixel is a starting point: the top and bottom rows, then the left and
            // right columns.
            for (int x = 0; x < width; x++) { Seed(x); Seed((height - 1) * width + x); }
            for (int y = 0; y < height; y++) { Seed(y * width); Seed(y * width + width - 1); }

            // Iterative depth-first flood fill over 4-connected neighbours, using an explicit
            // stack instead of recursion.
            while (top > 0)
            {
                int i = stack[--top];
                // The column from i % width stops left and right steps from wrapping into the
                // neighbouring row; the up and down checks use index bounds instead.
                int x = i % width;
                if (x > 0) Seed(i - 1);
                if (x < width - 1) Seed(i + 1);
                if (i >= width) Seed(i - width);
                if (i < length - width) Seed(i + width);
            }

            int filled = 0;
            // Zeros never reached from the border are enclosed. For a 5x5 map that is all zero
            // except a ring of ones around the centre pixel, only the centre is filled and the
            // method returns 1.
            for (int i = 0; i < length; i++)
            {
                if (fgMap[i] == 0 && outside[i] == 0) { fgMap[i] = 1; filled++; }
            }
            return filled;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(outside);
            ArrayPool<int>.Shared.Return(stack);
        }
    }

    #endregion

    #region Helpers

    // Classifies a pixel against the mean of its window clipped to the image; used near the borders.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static unsafe void ClassifyPixelScalar(
        byte* pixRow, byte* fgRow, int x,
        int y0, int y1,
        int* pSum, int stride,
        int wMinus1,
        int bgRadius, int minAboveBg, int absFloor)
    {
        // Pixels below an active floor are rejected before the window sum is computed.
        int pixVal = pixRow[x];
        if (absFloor > 0 && pixVal < absFloor) return;
        // The window is clipped to the image and divided by its real pixel count. For bgRadius 2
        // at the corner (0, 0), columns 0..2 and rows 0..2 give cntA = 9 instead of 25.
        int x0a = Math.Max(0, x - bgRadius);
        int x1a = Math.Min(wMinus1, x + bgRadius);
        int cntA = (x1a - x0a + 1) * (y1 - y0 + 1);
        int bgA = (pSum[(y1 + 1) * stride + (x1a + 1)] - pSum[y0 * stride + (x1a + 1)]
                      - pSum[(y1 + 1) * stride + x0a] + pSum[y0 * stride + x0a]) / cntA;
        // The mean uses truncating integer division, and the test is strict, matching the vector
        // path.
        if ((pixVal - bgA) > minAboveBg) fgRow[x] = 1;
    }

    // Classifies an interior pixel without clipping, using the fixed-point reciprocal of the full window size
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static unsafe void ClassifyPixelInterior(
        byte* pixRow, byte* fgRow,
        int x, int* satTopRow, int* satBotRow,
        int bgRadius, int reciprocal, int shift,
        int minAboveBg, int absFloor)
    {
        // Callers must pass only columns whose full window lies inside the row, since no clipping
        // is done here.
        int pixVal = pixRow[x];
        if (absFloor > 0 && pixVal < absFloor) return;

        int leftPos = x - bgRadius;
        int rightPos = x + bgRadius + 1;
        // Despite its name, windowSum here holds the fixed-point mean, (sum * reciprocal) >>
        // shift.
        int windowSum = (satBotRow[rightPos] - satTopRow[rightPos] - satBotRow[leftPos] + satTopRow[leftPos]) * reciprocal >> shift;
        if (pixVal - windowSum > minAboveBg) fgRow[x] = 1;
    }

    #endregion

    /// <summary>
    /// Nearest-neighbor downsample a uint8 mask from (srcW × srcH) to (dstW × dstH).
    /// </summary>
    public static byte[] ResizeMask(byte[] src, int srcW, int srcH, int dstW, int dstH)
    {
        // Both sizes are validated and src must hold srcW*srcH bytes; the output is a new array.
        int srcCount = CheckedPixelCount(srcW, srcH);
        int dstCount = CheckedPixelCount(dstW, dstH);
        EnsureMapLength(src, srcCount, "src");
        var dst = new byte[dstCount];

        // Compute x-source indices once (constant across all rows)
        var xMap = new int[dstW];
        // Each output column takes the floor of x*srcW/dstW. For srcW 10 and dstW 4 that is 0, 2,
        // 5, 7; when dst is wider than src, source columns simply repeat.
        for (int x = 0; x < dstW; ++x)
            xMap[x] = x * srcW / dstW;

        // Parallel across output rows: each row writes to its own disjoint dst slice.
        Parallel.For(0, dstH, y =>
        {
            // The source row is picked with the same floor mapping and then scaled by srcW to a
            // row offset.
            int srcRow = y * srcH / dstH * srcW;
            int dstRow = y * dstW;
            for (int x = 0; x < dstW; ++x)
                dst[dstRow + x] = src[srcRow + xMap[x]];
        });

        return dst;
    }

    /// <summary>
    /// SIMD-vectorized in-place bitwise AND of byte masks. Writes result into destination buffer.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static unsafe void AndBytesInPlace(byte* destination, byte* source, int length)
    {
        // No length or null checks are made; both pointers must address at least length bytes.
        int index = 0;

        if (Vector256.IsHardwareAccelerated)
        {
            int stepSize = Vector256<byte>.Count;
            for (; index <= length - stepSize; index += stepSize)
            {
                Vector256<byte> fillLoad = Vector256.Load(destination + index);
                Vector256<byte> bgLoad = Vector256.Load(source + index);
                Vector256.Store(Vector256.BitwiseAnd(fillLoad, bgLoad), destination + index);
            }
        }
        // This runs after the 256-bit loop to take the 16-byte remainder. For length 50 with both
        // widths accelerated, 32 bytes go through Vector256, 16 through Vector128 and 2 through
        // the scalar loop.
        if (Vector128.IsHardwareAccelerated)
        {
            int stepSize = Vector128<byte>.Count;
            for (; index <= length - stepSize; index += stepSize)
            {
                Vector128<byte> fillLoad = Vector128.Load(destination + index);
                Vector128<byte> bgLoad = Vector128.Load(source + index);
                Vector128.Store(Vector128.BitwiseAnd(fillLoad, bgLoad), destination + index);
            }
        }

        // The last bytes that fill no whole vector are ANDed one at a time.
        for (; index < length; index++)
        {
            destination[index] &= (byte)(source[index]);
        }
    }

}
