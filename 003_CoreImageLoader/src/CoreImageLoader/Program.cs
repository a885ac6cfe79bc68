/*
 * Turns an image Mat into a per-pixel 0/1 foreground map by comparing each gray byte against a
 * threshold. It also zeroes entries of a byte table wherever a keep-mask pixel is 0, and groups
 * listed foreground grid cells into 8-connected components. LabelFilteredComponents reads any byte
 * map where nonzero means foreground, plus candidate flat indices. It deduplicates them through a
 * dense offset grid or an open-addressing hash table, merges neighbours with a union-find, and
 * keeps components whose pixel count lies in the area range. Its result groups pixels per
 * component with start offsets, centroids and counts of horizontal and vertical neighbour pairs.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using OpenCvSharp;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Json;
using System.Numerics;
using System.Reflection.Emit;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Helpers;

namespace CoreImageLoader
{
    public static partial class CoreLogicMath
    {
        /// <summary>
        /// stride는 행 루프 밖에서 한 번만 계산.
        /// </summary>
        public static unsafe byte[] BuildForegroundMapFromMat(Mat source, int trueThreshold)
        {
            // A null or empty Mat throws before any conversion, so EnsureGray8 and the size math
            // below only see a Mat with pixels.
            if (source == null || source.Empty())
                throw new ArgumentException("Source Mat is empty.", nameof(source));

            using Mat gray = EnsureGray8(source);

            int width = gray.Width;
            int height = gray.Height;
            // The map is tightly packed at width bytes per row with no padding, so map index
            // y*width+x matches gray row y, column x.
            int pixelCount = CheckedPixelCount(width, height);
            // The array is left uninitialized, so every branch must write all pixelCount bytes:
            // the two early exits fill or clear it whole, and the row loop covers every x of every
            // row.
            byte[] map = GC.AllocateUninitializedArray<byte>(pixelCount, pinned: false);

            // Every byte value is greater than a negative threshold, so the whole map is 1 without
            // reading any pixel.
            if (trueThreshold < 0)
            {
                Array.Fill(map, (byte)1);
                return map;
            }

            // No byte can exceed 255, so a threshold of 255 or more gives an all-zero map; this
            // also keeps the byte cast below within 0..254.
            if (trueThreshold >= 255)
            {
                Array.Clear(map, 0, pixelCount);
                return map;
            }

            // checked makes a step too large for an int throw instead of producing a wrong row
            // offset.
            int stride = checked((int)gray.Step()); // DataPointer row 간격 (padding 포함 가능)
            byte threshold = (byte)trueThreshold;

            // map stays pinned until Parallel.For has finished, so the raw address stays valid for
            // every worker.
            fixed (byte* mapPinned = map)
            {
                // A fixed local cannot be used inside a lambda, so its address is carried into the
                // loop body as an nint and cast back for each row.
                nint dstAddress = (nint)mapPinned;

                // [Fused Pipeline] FromMat + BuildForegroundMap 통합
                // Pinned GCHandle 없음, heap copy 없음, 픽셀을 두 번 읽지 않음
                // source pixel → compare → map byte 단일 경로
                Parallel.For(0, height, y =>
                {
                    // Each iteration owns one row: workers read distinct source rows and write
                    // disjoint width-byte slices of map, so no locking is needed.
                    byte* a = gray.DataPointer + y * stride;
                    byte* dra = (byte*)dstAddress + y * width;

                    int x = 0;
                    // The 256-bit path runs only when a row holds at least one full 32-byte
                    // vector; narrower rows take the 128-bit path or go straight to the scalar
                    // tail.
                    if (Vector256.IsHardwareAccelerated && width >= Vector256<byte>.Count)
                    {
                        Vector256<byte> ta = Vector256.Create(threshold);
                        int w = Vector256<byte>.Count;
                        // Rounds width down to a multiple of the lane count, a power of two; for
                        // width 100 and 32 lanes, lim is 96 and the last 4 pixels go to the scalar
                        // loop.
                        int lim = width & ~(w - 1);
                        while (x < lim)
                        {
                            Vector256<byte> g = Vector256.Load(a + x);
                            // Byte GreaterThan compares unsigned, matching the scalar byte test,
                            // and ExtractMostSignificantBits packs the 32 lane results so bit i
                            // belongs to pixel x+i.
                            uint m = Vector256.ExtractMostSignificantBits(
                                Vector256.GreaterThan(g, ta));
                            // A zero mask means no pixel in this block passes, so all 32 bytes are
                            // cleared in one block write.
                            if (m == 0)
                            {
                                Unsafe.InitBlockUnaligned(dra + x, 0, (uint)w);
                            }
                            else
                            {
                                // Otherwise each bit is unpacked to a 1 or 0 byte; for m = 0b101
                                // the first three bytes become 1, 0, 1 and the rest 0.
                                for (int i = 0; i < w; i++)
                                    dra[x + i] = (byte)(((m >> i) & 1) != 0 ? 1 : 0);
                            }
                            x += w;
                        }
                    }
                    else if (Vector128.IsHardwareAccelerated && width >= Vector128<byte>.Count)
                    {
                        Vector128<byte> ta = Vector128.Create(threshold);
                        int w = Vector128<byte>.Count;
                        int lim = width & ~(w - 1);
                        while (x < lim)
                        {
                            Vector128<byte> g = Vector128.Load(a + x);
                            // Each lane of m is all ones where the pixel is greater than the
                            // threshold and zero elsewhere, and each lane becomes a 1 or 0 map
                            // byte.
                            Vector128<byte> m = Vector128.GreaterThan(g, ta);

                            for (int i = 0; i < w; i++)
                                dra[x + i] = Vector128.GetElement(m, i) != 0 ? (byte)1 : (byte)0;

                            x += w;
                        }
                    }

                    // The scalar tail finishes pixels past the last full vector, or the whole row
                    // when no vector path ran, so every map byte is written.
                    for (; x < width; x++)
                        dra[x] = a[x] > threshold ? (byte)1 : (byte)0;
                });
            }

            // Each byte is 1 where the gray value is strictly greater than trueThreshold, so a
            // pixel equal to the threshold counts as background.
            return map;
        }
        /// <summary>
        /// Zeroes threshTable entries wherever the keep mask is 0, over only the overlap of the
        /// threshWidth by threshHeight grid and the mask; entries outside that overlap, or under
        /// nonzero mask pixels, keep their values.
        /// </summary>
        public static unsafe void ClipThreshTableByKeepMask(
            byte[] threshTable,
            int threshWidth,
            int threshHeight,
            Mat keepMask)
        {
            // Null inputs, an empty mask or a non-positive table size make the call a no-op
            // instead of throwing.
            if (threshTable == null || keepMask == null || keepMask.Empty()
                || threshWidth <= 0 || threshHeight <= 0)
                return;

            using Mat gray = EnsureGray8(keepMask);

            // Clipping to the smaller size keeps reads inside the mask; writes go through an
            // unchecked pointer at threshWidth bytes per row, so the table must hold at least
            // threshWidth*threshHeight bytes.
            int copyWidth = Math.Min(threshWidth, gray.Width);
            int copyHeight = Math.Min(threshHeight, gray.Height);
            if (copyWidth <= 0 || copyHeight <= 0)
                return;

            int stepY = checked((int)gray.Step());

            fixed (byte* threshPinned = threshTable)
            {
                nint dstAddress = (nint)threshPinned;

                // [Fused Pipeline] FromMat + ApplyMask 통합
                // raw pointer 직접 접근
                Parallel.For(0, copyHeight, y =>
                {
                    // The table row offset is computed in long so y*threshWidth cannot overflow
                    // int before the pointer add; mask rows use their own step, which can differ
                    // from threshWidth.
                    byte* ta = (byte*)(dstAddress + (nint)((long)y * threshWidth));
                    byte* pm = gray.DataPointer + (long)y * stepY;
                    // Only the first copyWidth bytes of each row are examined; a mask value of
                    // exactly 0 clears the entry and any other value leaves it.
                    for (int x = 0; x < copyWidth; x++)
                        if (pm[x] == 0)
                            ta[x] = 0;
                });
            }
        }

        /// <summary>
        /// Expands the low count bits of mask into count bytes, 255 for a set bit and 0 for a clear
        /// one, so mask 0b0110 with count 4 writes 0, 255, 255, 0; a uint shift count wraps modulo
        /// 32, so count is meaningful up to 32.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void StoreThresholdMaskBits(byte* dst, uint mask, int count)
        {
            for (int i = 0; i < count; i++)
                dst[i] = ((mask >> i) & 1) != 0 ? (byte)255 : (byte)0;
        }

        // ============================================================
        // 8-way Component Labeling + Rent 배열 풀링
        // ============================================================
        public static ComponentLabelResult LabelFilteredComponents(
            byte[] foregroundMap,
            int[] sourceIndices,
            int sourceCount,
            int gridW,
            int gridH,
            int minArea,
            int maxArea)
        {
            // Null arrays, no indices or an empty grid return the empty result, which has a single
            // start offset of 0 and no components.
            if (foregroundMap == null || sourceIndices == null
                || sourceCount <= 0 || gridW <= 0 || gridH <= 0)
                return EmptyComponentResult();

            // pixelCount is checked so an oversized grid throws instead of wrapping, and a map
            // shorter than the grid returns empty rather than being read past its end.
            int pixelCount = checked(gridW * gridH);
            if (foregroundMap.Length < pixelCount)
                return EmptyComponentResult();

            // Area limits are normalised: minArea below 1 becomes 1, maxArea of 0 or less means no
            // upper limit, and a maxArea under minArea is raised to it, so minArea 5 with maxArea
            // 3 keeps only 5-pixel components.
            int safeMinArea = Math.Max(1, minArea);
            int safeMaxArea = maxArea <= 0 ? int.MaxValue : Math.Max(maxArea, safeMinArea);

            // Only the first sourceCount indices are read, and never more than the array holds.
            int capacity = Math.Min(sourceCount, sourceIndices.Length);

            var pool = ArrayPool<int>.Shared;

            // Rented arrays can be longer than requested and hold stale data; later reads stay
            // within the counts written during this call, and Max(1, ...) keeps each request
            // positive.
            int[] posToFlat = pool.Rent(Math.Max(1, capacity));
            int[] uf = pool.Rent(Math.Max(1, capacity));
            int[] pzX = pool.Rent(Math.Max(1, capacity));
            int[] pzY = pool.Rent(Math.Max(1, capacity));

            int[] ufParent = null;
            long[] compX = null;
            long[] compY = null;

            int[] sparseKeys = null;
            int[] sparseValues = null;

            byte[] localHasRightAdj = null;
            byte[] localHasDownAdj = null;
            int[] compRightCount = null;
            int[] compDownCount = null;
            int[] compRemap = null;

            try
            {
                // ====================================================
                // Stage 1: Foreground scan + local bbox 계산
                // dirty input 허용
                // ====================================================
                int posCount = 0;

                // The bounding box starts inverted so the first accepted pixel sets all four
                // limits.
                int minPosX = gridW;
                int maxPosX = -1;

                int minPosY = gridH;
                int maxPosY = -1;

                for (int p = 0; p < capacity; p++)
                {
                    int flatIndex = sourceIndices[p];

                    // The unsigned compare rejects negative and too-large indices in one test, so
                    // bad entries are skipped rather than throwing.
                    if ((uint)flatIndex >= (uint)pixelCount)
                        continue;

                    if (foregroundMap[flatIndex] == 0)
                        continue;

                    // Coordinates come from the row-major flat index: index 1234 on a grid 100
                    // wide gives y 12 and x 34.
                    int tileY = flatIndex / gridW;
                    int tileX = flatIndex - tileY * gridW;

                    posToFlat[posCount] = flatIndex;
                    pzX[posCount] = tileX;
                    pzY[posCount] = tileY;
                    posCount++;

                    if (tileX < minPosX) minPosX = tileX;
                    if (tileX > maxPosX) maxPosX = tileX;
                    if (tileY < minPosY) minPosY = tileY;
                    if (tileY > maxPosY) maxPosY = tileY;
                }

                // No valid foreground index leaves nothing to label.
                if (posCount == 0)
                    return EmptyComponentResult();

                // ====================================================
                // Stage 2/3: Map finding + UF merge
                // 로컬 좌표 압축맵 우선
                //
                // Sparse 모드:
                // 캐시미스를 줄이기 위해 key/value 분리 테이블 사용
                // - keys는 64-byte cache line에 16개
                // - value는 hit 시에만 읽음
                // ====================================================
                long areaSpan = (long)maxPosX - minPosX + 3L;
                // The dense grid adds one margin column on each side of the box (areaSpan) and one
                // margin row below, so every right, down and diagonal lookup stays in range and
                // reads -1 at the edges; a 100 by 50 box gives 102 * 51 = 5202 cells.
                long identityArea = areaSpan * (maxPosY - minPosY + 2L);

                // Dense mode is chosen when that grid holds at most 16 cells per position plus
                // 65536 and fits an int; the 5202-cell grid above is dense for any posCount, while
                // a wide scatter of few pixels falls back to hashing.
                bool mapModeDense =
                    identityArea <= 16L * posCount + 65536L &&
                    identityArea <= int.MaxValue;

                int areaStride = (int)Math.Min(areaSpan, int.MaxValue);
                int mapMask = 0;
                int uniqueCount = 0;

                if (mapModeDense)
                {
                    // Cells hold -1 for empty or the compacted local index of the pixel there, so
                    // one array serves as duplicate filter and neighbour lookup.
                    sparseKeys = pool.Rent(checked((int)identityArea));
                    sparseKeys.AsSpan(0, (int)identityArea).Fill(-1);

                    for (int p = 0; p < posCount; p++)
                    {
                        // The +1 skips the left margin column.
                        int idx = (pzY[p] - minPosY) * areaStride
                                + (pzX[p] - minPosX) + 1;

                        // Only the first occurrence of a cell is kept, dropping duplicate indices.
                        // Compacting in place at uniqueCount is safe because uniqueCount never
                        // exceeds p, and uf starts each kept pixel as its own root.
                        if (sparseKeys[idx] < 0)
                        {
                            sparseKeys[idx] = uniqueCount;

                            posToFlat[uniqueCount] = posToFlat[p];
                            pzX[uniqueCount] = pzX[p];
                            pzY[uniqueCount] = pzY[p];
                            uf[uniqueCount] = uniqueCount;

                            uniqueCount++;
                        }
                    }
                }
                else
                {
                    // The hash table is a power of two at least twice posCount for counts up to
                    // 2^29, so mapMask = size - 1 wraps probes and the table stays at most half
                    // full.
                    int capacityMap = GetSparseMapSize(posCount);

                    sparseKeys = pool.Rent(capacityMap);
                    sparseValues = pool.Rent(capacityMap);

                    // Key 0 marks an empty slot, so only keys need clearing; a value is read only
                    // after its key matched, so it was written during this call.
                    Array.Clear(sparseKeys, 0, capacityMap);
                    mapMask = capacityMap - 1;

                    for (int p = 0; p < posCount; p++)
                    {
                        // TryAdd returns false for a flat index already present, which drops
                        // duplicates; on insert the stored value is the new local index.
                        if (SparseMapTryAdd(sparseKeys, sparseValues, mapMask,
                                          posToFlat[p], uniqueCount))
                        {
                            posToFlat[uniqueCount] = posToFlat[p];
                            pzX[uniqueCount] = pzX[p];
                            pzY[uniqueCount] = pzY[p];
                            uf[uniqueCount] = uniqueCount;
                            uniqueCount++;
                        }
                    }
                }

                // Per-pixel flags set to 1 when the right, or lower, neighbour is also present, so
                // each horizontal or vertical pair is flagged once, from its left or upper member.
                localHasRightAdj = ArrayPool<byte>.Shared.Rent(uniqueCount);
                localHasDownAdj = ArrayPool<byte>.Shared.Rent(uniqueCount);
                Array.Clear(localHasRightAdj, 0, uniqueCount);
                Array.Clear(localHasDownAdj, 0, uniqueCount);

                // ====================================================
                // 8-way connected component labeling
                // right / down / lower-left / lower-right 이웃 병합
                // ====================================================
                if (mapModeDense)
                {
                    // Checking only right, down, lower-left and lower-right covers every
                    // 8-neighbour pair once, because each pixel's left, up and upper diagonal
                    // links are found from the other pixel; the margins make bounds checks
                    // unnecessary.
                    for (int p = 0; p < uniqueCount; p++)
                    {
                        int leftIndex = (pzY[p] - minPosY) * areaStride
                                      + (pzX[p] - minPosX) + 1;

                        // right
                        int id = sparseKeys[leftIndex + 1];
                        // A nonnegative cell value is the neighbour's local index.
                        if (id >= 0)
                        {
                            UnionLocal(uf, p, id);
                            localHasRightAdj[p] = 1;
                        }

                        // One areaStride further is the same column one row down.
                        int lowerIndex = leftIndex + areaStride;

                        // down
                        id = sparseKeys[lowerIndex];
                        if (id >= 0)
                        {
                            UnionLocal(uf, p, id);
                            localHasDownAdj[p] = 1;
                        }

                        // lower-left
                        id = sparseKeys[lowerIndex - 1];
                        if (id >= 0)
                            UnionLocal(uf, p, id);

                        // lower-right
                        id = sparseKeys[lowerIndex + 1];
                        if (id >= 0)
                            UnionLocal(uf, p, id);
                    }
                }
                else
                {
                    // Neighbours are looked up by flat index here, so bounds are checked
                    // explicitly: without tileX + 1 < gridW, flatIndex + 1 on the last column
                    // would hit the next row's first pixel, and tileX > 0 guards the same wrap for
                    // lower-left.
                    for (int p = 0; p < uniqueCount; p++)
                    {
                        int flatIndex = posToFlat[p];
                        int tileX = pzX[p];
                        int lowerIndex = flatIndex + gridW;

                        // right
                        if (tileX + 1 < gridW &&
                            SparseMapTryGet(sparseKeys, sparseValues, mapMask,
                                          flatIndex + 1, out int id))
                        {
                            UnionLocal(uf, p, id);
                            localHasRightAdj[p] = 1;
                        }

                        // lowerIndex < pixelCount means a row exists below; on the bottom row all
                        // three lower lookups are skipped.
                        if (lowerIndex < pixelCount)
                        {
                            // down
                            if (SparseMapTryGet(sparseKeys, sparseValues, mapMask,
                                              lowerIndex, out id))
                            {
                                UnionLocal(uf, p, id);
                                localHasDownAdj[p] = 1;
                            }

                            // lower-left
                            if (tileX > 0 &&
                                SparseMapTryGet(sparseKeys, sparseValues, mapMask,
                                              lowerIndex - 1, out id))
                            {
                                UnionLocal(uf, p, id);
                            }

                            // lower-right
                            if (tileX + 1 < gridW &&
                                SparseMapTryGet(sparseKeys, sparseValues, mapMask,
                                              lowerIndex + 1, out id))
                            {
                                UnionLocal(uf, p, id);
                            }
                        }
                    }
                }

                // ====================================================
                // Stage 4: Union-Find root count + centroid sum
                // 로컬 배열 ufParent 사용
                // ====================================================
                ufParent = pool.Rent(uniqueCount);
                // ufParent is used here as a per-root pixel counter, and compX and compY sum
                // coordinates in long so large components cannot overflow.
                compX = ArrayPool<long>.Shared.Rent(uniqueCount);
                compY = ArrayPool<long>.Shared.Rent(uniqueCount);
                compRightCount = pool.Rent(uniqueCount);
                compDownCount = pool.Rent(uniqueCount);

                // Pooled arrays can hold old values, so the first uniqueCount entries are zeroed
                // before accumulating.
                Array.Clear(ufParent, 0, uniqueCount);
                Array.Clear(compX, 0, uniqueCount);
                Array.Clear(compY, 0, uniqueCount);
                Array.Clear(compRightCount, 0, uniqueCount);
                Array.Clear(compDownCount, 0, uniqueCount);

                for (int p = 0; p < uniqueCount; p++)
                {
                    // uf[p] is overwritten with its root so Stage 6 maps each pixel to its
                    // component with a single read.
                    int r = FindLocal(uf, p);
                    uf[p] = r;

                    ufParent[r]++;
                    compX[r] += pzX[p];
                    compY[r] += pzY[p];

                    compRightCount[r] += localHasRightAdj[p];
                    compDownCount[r] += localHasDownAdj[p];
                }

                // ====================================================
                // Stage 5: 후보 집계
                // ====================================================
                int candidateCount = 0;
                int candidatePixelCount = 0;

                // Only roots have a nonzero count and safeMinArea is at least 1, so this loop
                // selects exactly the roots whose size is in range.
                for (int p = 0; p < uniqueCount; p++)
                {
                    int count = ufParent[p];

                    if (count >= safeMinArea && count <= safeMaxArea)
                    {
                        candidateCount++;
                        candidatePixelCount += count;
                    }
                }

                // The extra entry lets component c span startPos[c] up to startPos[c + 1], the
                // last component included.
                int[] startPos = new int[candidateCount + 1];
                double[] centroidX = new double[candidateCount];
                double[] centroidY = new double[candidateCount];
                int[] rightAdjacentPairs = new int[candidateCount];
                int[] downAdjacentPairs = new int[candidateCount];

                compRemap = pool.Rent(Math.Max(1, uniqueCount));
                // compRemap holds component number plus 1 for kept roots and 0 for the rest, so 0
                // means dropped.
                Array.Clear(compRemap, 0, uniqueCount);

                int runPos = 0;
                int cp = 0;

                // Components are numbered in root order, and since UnionLocal keeps the smaller
                // index as root, that is the order in which each component's first pixel appears
                // after deduplication.
                for (int p = 0; p < uniqueCount; p++)
                {
                    int count = ufParent[p];

                    if (count >= safeMinArea && count <= safeMaxArea)
                    {
                        compRemap[p] = cp + 1;
                        startPos[cp] = runPos;

                        // Centroids are mean tile coordinates: pixels (2,3), (3,3) and (2,4) give
                        // (7/3, 10/3), and that component has one right pair and one down pair,
                        // both flagged on (2,3).
                        centroidX[cp] = (double)compX[p] / count;
                        centroidY[cp] = (double)compY[p] / count;
                        rightAdjacentPairs[cp] = compRightCount[p];
                        downAdjacentPairs[cp] = compDownCount[p];

                        runPos += count;
                        cp++;
                    }
                }

                // The final offset equals the total pixel count, closing the last component's
                // range.
                startPos[candidateCount] = candidatePixelCount;

                // ====================================================
                // Stage 6: PixelPositions 채우기
                // - startPos[] 원본 유지
                // - fillPos[]로 별도 cursor 사용
                // - pool.Return() 으로 모든 캐시 배열 해제
                // ====================================================
                int[] pixelPositions = pool.Rent(Math.Max(1, candidatePixelCount));

                int[] fillPos = new int[Math.Max(1, candidateCount)];
                Array.Copy(startPos, fillPos, candidateCount);

                // Pixels are placed in ascending local index order within each component.
                for (int p = 0; p < uniqueCount; p++)
                {
                    // uf[p] is already the root, so compRemap gives the component directly.
                    int rem = compRemap[uf[p]];

                    if (rem != 0)
                    {
                        int ci = rem - 1;
                        pixelPositions[fillPos[ci]++] = posToFlat[p];
                    }
                }

                // PixelIndices is rented and can be longer than PixelCount, so consumers must use
                // PixelCount and ComponentStart rather than its Length; it is the one rented array
                // not returned in finally, so it passes to the caller.
                return new ComponentLabelResult
                {
                    PixelIndices = pixelPositions,
                    PixelCount = candidatePixelCount,
                    ComponentCount = candidateCount,
                    ComponentStart = startPos,
                    CentroidX = centroidX,
                    CentroidY = centroidY,
                    RightAdjacentPairs = rightAdjacentPairs,
                    DownAdjacentPairs = downAdjacentPairs
                };
            }
            finally
            {
                // 모든 캐시 배열 Return
                pool.Return(posToFlat, clearArray: false);
                pool.Return(uf, clearArray: false);
                pool.Return(pzX, clearArray: false);
                pool.Return(pzY, clearArray: false);

                // Arrays rented on later paths stay null if an early return or exception comes
                // first, so each is returned only when set.
                if (sparseKeys != null) pool.Return(sparseKeys, clearArray: false);
                if (ufParent != null) pool.Return(ufParent, clearArray: false);
                if (compX != null) ArrayPool<long>.Shared.Return(compX, clearArray: false);
                if (compY != null) ArrayPool<long>.Shared.Return(compY, clearArray: false);

                // merge loop 임시 배열
                if (sparseValues != null) pool.Return(sparseValues, clearArray: false);
                if (localHasRightAdj != null) ArrayPool<byte>.Shared.Return(localHasRightAdj, clearArray: false);
                if (localHasDownAdj != null) ArrayPool<byte>.Shared.Return(localHasDownAdj, clearArray: false);
                if (compRightCount != null) pool.Return(compRightCount, clearArray: false);
                if (compDownCount != null) pool.Return(compDownCount, clearArray: false);
                if (compRemap != null) pool.Return(compRemap, clearArray: false);
            }
        }

        /// <summary>
        /// The empty result keeps the offset convention with a single start of 0 and rents a
        /// one-element PixelIndices, so callers can handle it like any other result.
        /// </summary>
        private static ComponentLabelResult EmptyComponentResult() => new()
        {
            PixelIndices = ArrayPool<int>.Shared.Rent(1),
            PixelCount = 0,
            ComponentCount = 0,
            ComponentStart = new int[1],
            CentroidX = Array.Empty<double>(),
            CentroidY = Array.Empty<double>(),
            RightAdjacentPairs = Array.Empty<int>(),
            DownAdjacentPairs = Array.Empty<int>()
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetSparseMapSize(int count)
        {
            // Capacity is twice the count with a floor of 4, capped at 2^30, and rounded up to a
            // power of two so a bit mask replaces modulo: 300 positions give 600, rounded to 1024.
            long size = Math.Max(4L, (long)count * 2L);
            if (size > (1L << 30)) size = 1L << 30;
            return (int)BitOperations.RoundUpToPowerOf2((uint)size);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int SparseMapSlot(int key, int mask) => (key * unchecked((int)0x9E3779B1)) & mask;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool SparseMapTryAdd(
            int[] keys, int[] values, int mask,
            int flatIndex, int localIndex)
        {
            // Keys are stored as flatIndex + 1 so 0 can mark an empty slot even for flat index 0,
            // and values are stored plus 1 as well.
            int key = flatIndex + 1;
            int slot = SparseMapSlot(key, mask);

            while (true)
            {
                int current = keys[slot];

                if (current == 0)
                {
                    keys[slot] = key;
                    values[slot] = localIndex + 1;
                    return true;
                }

                if (current == key)
                    return false;

                // Linear probing: a collision moves to the next slot, wrapping at the table end
                // through the mask.
                slot = (slot + 1) & mask;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool SparseMapTryGet(
            int[] keys, int[] values, int mask,
            int flatIndex, out int localIndex)
        {
            // Lookup probes from the same slot as TryAdd until it meets the key or an empty slot;
            // entries are never removed, so an empty slot proves the key is absent.
            int key = flatIndex + 1;
            int slot = SparseMapSlot(key, mask);

            while (true)
            {
                int current = keys[slot];

                if (current == 0)
                {
                    localIndex = 0;
                    return false;
                }

                if (current == key)
                {
                    localIndex = values[slot] - 1;
                    return true;
                }

                slot = (slot + 1) & mask;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int FindLocal(int[] parent, int x)
        {
            // Path halving: each step points x at its grandparent and moves there, shortening
            // later finds; for parents [0,0,1,2], Find(3) sets parent[3] to 1 and returns 0.
            int root = parent[x];

            while (root != parent[root])
            {
                parent[x] = parent[root];
                x = parent[x];
                root = parent[x];
            }

            return root;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void UnionLocal(int[] parent, int a, int b)
        {
            // Both roots are found first so the link joins roots; the larger root is hung under
            // the smaller, so each root stays the smallest local index of its set, which fixes
            // component order in Stage 5.
            a = FindLocal(parent, a);
            b = FindLocal(parent, b);

            if (a == b)
                return;

            if (a < b)
                parent[b] = a;
            else
                parent[a] = b;
        }
    }
}
