/*
 * Builds per-object cell compartments on a shared pixel grid and renders them. ComputeCollarPixels
 * grows a ring outward from an object's boundary, and ComputeInwardCollarPixels erodes the object
 * inward. When a cell foreground map and a crop size are given, DrawMaskWithSizeMat passes either
 * result, with the object's boundary, to ComputeCellMaskWithFallback, whose BFS over a cropped
 * foreground map yields the distal compartment. Primary, collar and distal pixels are stamped into
 * three disjoint grid masks, spot layers are labelled against those masks, and every layer is
 * alpha-blended onto a canvas from PrepareCanvas. A supplied CellRegionOwnership is rendered by
 * DrawOwnedMasks instead.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CoreImageLoader;
using FIVE.Geometry;
using DORNEVIA.Seg;
using OpenCvSharp;
using static CoreImageLoader.CoreLogicMath;
using Point = FIVE.Geometry.Point;
using Size = FIVE.Geometry.Size;
using Scalar = OpenCvSharp.Scalar;
using Rect = OpenCvSharp.Rect;

namespace DORNEVIA;

public static class MasksHelper
{
    /// <summary>
    /// Records which seed phase of ComputeCellMaskWithFallback produced a result; NoExpansion is
    /// carried by CellMaskExpansionResult.Empty, which every exit without pixels returns.
    /// </summary>
    public enum CellMaskSeedSource : byte
    {
        NucleusBoundary = 0,
        CollarBoundary = 1,
        NoExpansion = 2,
    }

    /// <summary>Nucleus-seeded results with fewer distal pixels than this fall back to collar seeds.</summary>
    private const int MinStrictDistalPixels = 5;

    /// <summary>
    /// Collar pixels of one object, in grid coordinates: a <paramref name="collarWidth"/>-pixel ring
    /// grown layer by layer just outside its nucleus boundary. Only the boundary seeds the growth, never
    /// the interior. The outermost layer is returned as the distal ring, the inner layers as the collar,
    /// so the two sets are disjoint.
    /// </summary>
    public static (Point[] Collar, Point[] Distal) ComputeCollarPixels(SegObject obj, int gridW, int gridH, int collarWidth)
    {
        // Pixels are addressed by the linear index y * gridW + x, and visited and growth cover the
        // whole grid because the ring may reach any part of it.
        int gridArea = gridW * gridH;
        // Rent can hand back a longer array with stale contents, so the first gridArea entries are
        // cleared, and every index used below stays under gridArea.
        byte[] visited = ArrayPool<byte>.Shared.Rent(gridArea);
        Array.Clear(visited, 0, gridArea);
        int[] growth = ArrayPool<int>.Shared.Rent(gridArea);
        try
        {
            // Every object pixel, interior included, is marked visited so the growth never steps
            // back into the object; pixels outside the grid are skipped so they never index the
            // arrays.
            foreach (var (p, _) in obj)
                if ((uint)p.X < (uint)gridW && (uint)p.Y < (uint)gridH)
                    visited[p.Y * gridW + p.X] = 1;

            var collar = new List<Point>(obj.Count * collarWidth);
            var distal = new List<Point>(obj.BoundaryPixels.Count * 4);

            // growth works as a FIFO queue: head is the next pixel to expand and tail the next
            // free slot. Boundary pixels are queued as seeds but never added to either output
            // list.
            int head = 0;
            int tail = 0;
            foreach (LinkedPix bp in obj.BoundaryPixels)
            {
                int x = bp.P.X;
                int y = bp.P.Y;
                if ((uint)x >= (uint)gridW || (uint)y >= (uint)gridH) continue;
                growth[tail++] = y * gridW + x;
            }

            // Each pass expands exactly the pixels queued by the previous one (head up to
            // levelEnd), so layer k holds pixels at Chebyshev distance k+1 from the boundary.
            // Example: a one-pixel object at (5,5) with collarWidth 2 gives 8 collar pixels (the
            // 3x3 ring) and 16 distal pixels (the 5x5 ring). With collarWidth 1 every grown pixel
            // is distal and the collar is empty; with 0 both lists are empty.
            for (int layer = 0; layer < collarWidth; layer++)
            {
                bool outermost = layer == collarWidth - 1;
                int levelEnd = tail;
                while (head < levelEnd)
                {
                    int gi = growth[head++];
                    int cx = gi % gridW;
                    int cy = gi / gridW;
                    int minX = Math.Max(0, cx - 1), maxX = Math.Min(gridW - 1, cx + 1);
                    int minY = Math.Max(0, cy - 1), maxY = Math.Min(gridH - 1, cy + 1);
                    // The 3x3 window is clipped to the grid, so the ring is cut off at image
                    // edges; the centre pixel is already visited and skipped.
                    for (int ny = minY; ny <= maxY; ny++)
                    for (int nx = minX; nx <= maxX; nx++)
                    {
                        int ni = ny * gridW + nx;
                        // A pixel is marked visited as soon as it is queued, so it is added only
                        // once even when several pixels of the current layer share it as a
                        // neighbour.
                        if (visited[ni] != 0) continue;
                        visited[ni] = 1;
                        growth[tail++] = ni;
                        if (outermost) distal.Add(new Point(nx, ny));
                        else collar.Add(new Point(nx, ny));
                    }
                }
            }

            return (collar.ToArray(), distal.ToArray());
        }
        catch (Exception excp)
        {
            // On any exception both arrays come back null; DrawMaskWithSizeMat handles that with
            // its null-coalescing and length checks.
            System.Diagnostics.Trace.WriteLine(excp.ToString());
            System.Diagnostics.Trace.WriteLine(excp.ToString());
            return (null, null);
        }
        finally
        {
            // Both pooled arrays go back to the shared pool on every exit, the catch's return
            // included.
            ArrayPool<int>.Shared.Return(growth);
            ArrayPool<byte>.Shared.Return(visited);
        }
    }

    /// <summary>
    /// Inward counterpart of <see cref="ComputeCollarPixels"/>: erodes the object by
    /// <paramref name="erosionPixels"/> layers on the shared grid. The eroded ring becomes a new
    /// SegObject; the retained interior is split into pixels touching empty ground (distal) and the rest.
    /// When nothing is retained, the original object is returned with empty arrays.
    /// </summary>
    public static (SegObject InteriorObj, Point[] Collar, Point[] Distal) ComputeInwardCollarPixels(
        SegObject obj, int gridW, int gridH, int erosionPixels)
    {
        // checked makes an overflowing grid area throw OverflowException instead of wrapping to a
        // wrong rent size.
        int gridArea = checked(gridW * gridH);
        byte[] visited = ArrayPool<byte>.Shared.Rent(gridArea);
        // These scratch arrays only ever hold object pixels, so they are sized to the object's
        // pixel count rather than the grid; Max(1, ...) keeps the rent valid for an empty object.
        int gridCapacity = Math.Max(1, obj.Count);
        int[] pixels = ArrayPool<int>.Shared.Rent(gridCapacity);
        int[] boundary = ArrayPool<int>.Shared.Rent(gridCapacity);
        int[] queue = ArrayPool<int>.Shared.Rent(gridCapacity);
        int[] depth = ArrayPool<int>.Shared.Rent(gridCapacity);
        Array.Clear(visited, 0, gridArea);
        try
        {
            int pixelCount = 0;
            int boundaryCount = 0;
            // Only pixels inside the grid enter pixels and boundary, so pixelCount can be smaller
            // than obj.Count.
            foreach (var (point, isBoundary) in obj)
            {
                if ((uint)point.X >= (uint)gridW || (uint)point.Y >= (uint)gridH) continue;
                int idx = point.Y * gridW + point.X;
                visited[idx] = 1;
                pixels[pixelCount++] = idx;
                if (isBoundary) boundary[boundaryCount++] = idx;
            }

            SegObject originalObj = obj;
            // ErodeInwardLayers works in place on visited. The code below then reads 3 as a pixel
            // the erosion kept and any other non-zero value as an eroded pixel. interiorCount is
            // the number of kept pixels, so pixelCount - interiorCount sizes the ring lists. A
            // negative depth is clamped to 0.
            int interiorCount = SegObject.ErodeInwardLayers(
                visited, boundary, boundaryCount, queue, depth, pixelCount, gridW, gridH, Math.Max(0, erosionPixels));
            // When erosion consumes the whole object, the caller keeps drawing the object
            // unchanged and gets no collar or distal pixels.
            if (interiorCount == 0)
                return (originalObj, [], []);

            var interiorSegPixels = new List<Point>(pixelCount - interiorCount);
            var interiorBoundary = new List<bool>(pixelCount - interiorCount);
            var fullInternalBoundary = new List<Point>(interiorCount);
            var distalPoints = new List<Point>(Math.Min(interiorCount, boundaryCount));

            for (int i = 0; i < pixelCount; i++)
            {
                int gi = pixels[i];
                int x = gi % gridW;
                int y = gi / gridW;
                var p = new Point(x, y);

                if (visited[gi] == 3)
                {
                    // Retained interior pixel: distal when it touches the grid edge or empty ground
                    if (x == 0 || x == gridW - 1 || y == 0 || y == gridH - 1
                        || visited[gi - 1] == 0 || visited[gi + 1] == 0
                        || visited[gi - gridW] == 0 || visited[gi + gridW] == 0)
                        distalPoints.Add(p);
                    else
                        fullInternalBoundary.Add(p);
                }
                else
                {
                    // Eroded pixel - part of the ring object
                    bool isInteriorBoundary;
                    // Neighbours are only read off the grid edge, which keeps gi ± 1 and gi ±
                    // gridW in range; an eroded pixel on the grid edge always counts as boundary.
                    if (x == 0 || x == gridW - 1 || y == 0 || y == gridH - 1)
                    {
                        isInteriorBoundary = true;
                    }
                    else
                    {
                        // An eroded pixel is a boundary of the ring when a 4-neighbour is empty
                        // ground (0) or a kept pixel (3), so the ring gets an outline on both its
                        // outer and inner edge. Example: a ring pixel whose right neighbour was
                        // kept is flagged, while one surrounded only by other eroded pixels is
                        // not.
                        byte left = visited[gi - 1];
                        byte right = visited[gi + 1];
                        byte top = visited[gi - gridW];
                        byte bottom = visited[gi + gridW];
                        isInteriorBoundary = left == 0 || left == 3 || right == 0 || right == 3 ||
                                           top == 0 || top == 3 || bottom == 0 || bottom == 3;
                    }
                    interiorSegPixels.Add(p);
                    interiorBoundary.Add(isInteriorBoundary);
                }
            }

            // Build the ring object from the eroded pixels and their boundary flags
            obj = new SegObject();
            // The object passed in is only read; the ring is returned as a new SegObject built
            // from the eroded pixels and their flags.
            obj.CreateFromPoints(interiorSegPixels.ToArray(), interiorBoundary.ToArray());

            return (obj, fullInternalBoundary.ToArray(), distalPoints.ToArray());
        }
        finally
        {
            // All five pooled buffers are returned, also after the early return for a fully eroded
            // object.
            ArrayPool<byte>.Shared.Return(visited);
            ArrayPool<int>.Shared.Return(pixels);
            ArrayPool<int>.Shared.Return(boundary);
            ArrayPool<int>.Shared.Return(queue);
            ArrayPool<int>.Shared.Return(depth);
        }
    }

    /// <summary>Result of cell-mask computation: distal perimeter points and which phase seeded.</summary>
    public readonly struct CellMaskExpansionResult
    {
        /// <summary>
        /// Distal pixels in grid coordinates; never null, since Empty uses an empty array and every
        /// other result is built from a non-empty one.
        /// </summary>
        public readonly Point[] DistalPoints;
        public readonly CellMaskSeedSource SeedSource;

        public CellMaskExpansionResult(Point[] distalPoints, CellMaskSeedSource seedSource)
        {
            DistalPoints = distalPoints;
            SeedSource = seedSource;
        }

        /// <summary>
        /// Shared result for every exit that yields nothing: zero points and NoExpansion.
        /// </summary>
        public static readonly CellMaskExpansionResult Empty = new(Array.Empty<Point>(), CellMaskSeedSource.NoExpansion);
    }

    /// <summary>
    /// Cell mask for one object, computed on a crop centred on its bounding box: a BFS over the cell
    /// foreground from seed pixels, with the object's own pixels marked as occupied.
    /// <para/>
    /// Two phases: first the nucleus-boundary seeds; when they reach fewer than
    /// <see cref="MinStrictDistalPixels"/> pixels, the accepted collar pixels seed a second pass.
    /// Collar pixels are never part of the returned points.
    /// </summary>
    public static CellMaskExpansionResult ComputeCellMaskWithFallback(
        SegObject obj, int gridW, int gridH,
        byte[] cellForegroundMap, int cropSize, int[] collarIndices, int collarCount,
        int[] boundaryIndices, int boundaryCount)
        => ComputeCellMaskWithFallback(obj, gridW, gridH, cellForegroundMap,
            cropSize, cropSize,
            collarIndices, collarCount, boundaryIndices, boundaryCount);

    /// <summary>
    /// Rectangular crop variant. The crop is centered on the bounding-box midpoint with an asymmetric
    /// half-extent so the full dimension is preserved even when <paramref name="cropWidth"/> /
    /// <paramref name="cropHeight"/> are odd:
    /// <list type="bullet">
    /// <item>Left / top margin  = <c>cropDim &gt;&gt; 1</c> (floor half)</item>
    /// <item>Right / bottom margin = <c>cropDim - (cropDim &gt;&gt; 1)</c> (ceiling half)</item>
    /// </list>
    /// For even dimensions the crop is exactly <c>cropDim</c> wide/tall. For odd dimensions one extra
    /// pixel is added on the right/bottom. The crop is clipped to the grid.
    /// </summary>
    public static unsafe CellMaskExpansionResult ComputeCellMaskWithFallback(
        SegObject obj, int gridW, int gridH,
        byte[] cellForegroundMap, int cropWidth, int cropHeight,
        int[] collarIndices, int collarCount,
        int[] boundaryIndices, int boundaryCount)
    {
        // Pooled scratch: the occupied mask is reset before every BFS pass.
        byte[]? occupied = null;
        // cropArea is set only once the crop rectangle is known; before that no pooled buffer has
        // been rented.
        int cropArea = 0;
        byte[]? collarMask = null;
        int[]? queue = null;
        Point[]? result = null;

        // Per-axis centered rect: floor half-margin + ceiling half-margin, so the entire
        // dimension is always visible regardless of odd/even parity.
        var bboxCx = obj.Rect.X + obj.Rect.Width * 0.5f;
        var bboxCy = obj.Rect.Y + obj.Rect.Height * 0.5f;
        // Example: cropWidth 7 gives halfLeft 3 and halfRight 4, so a centre at 12 spans columns 9
        // to 15, seven pixels. A bounding box at X 10 with width 5 has midpoint 12.5, which
        // MathF.Round takes to the even value 12.
        int halfLeft = cropWidth >> 1;
        int halfTop = cropHeight >> 1;
        int halfRight = cropWidth - halfLeft;
        int halfBottom = cropHeight - halfTop;
        int bboxCxInt = (int)MathF.Round(bboxCx);
        int bboxCyInt = (int)MathF.Round(bboxCy);
        // The crop is clipped here, not shifted: a centre at column 2 with cropWidth 7 gives boxL
        // 0 and a right end of 6, so cropW shrinks to 6.
        int boxL = Math.Max(0, bboxCxInt - halfLeft);
        int boxT = Math.Max(0, bboxCyInt - halfTop);
        int cropW = Math.Min(gridW, bboxCxInt + halfRight) - boxL;
        int cropH = Math.Min(gridH, bboxCyInt + halfBottom) - boxT;
        // A non-positive size means the crop lies fully off the grid, so there is nothing to
        // search.
        if (cropW <= 0 || cropH <= 0) return CellMaskExpansionResult.Empty;
        cropArea = cropW * cropH;

        // 32-bit-chunk geometry of one occupancy row (matches CoreImageLoader.CoreLogicMath's layout).
        int full32 = cropW >> 5;
        // Each row is covered by 32-bit chunks, then at most one 16-bit chunk, then one chunk for
        // any columns left over. Example: cropW 50 gives full32 1, tail16 1, coveredW 48, leftover
        // 2 and 3 chunks; cropW 70 gives 2, 0, 64, 6 and 3 chunks.
        int tail16 = (cropW - (full32 << 5)) >> 4;
        int coveredW = (full32 << 5) + (tail16 << 4);
        int leftover = cropW - coveredW;
        int chunks = full32 + tail16 + (leftover > 0 ? 1 : 0);

        // All crop-sized scratch comes from the shared pool and goes back in the outer finally;
        // queue gets at least 256 slots even for tiny crops.
        occupied = ArrayPool<byte>.Shared.Rent(cropArea);
        byte[] cellForeground = ArrayPool<byte>.Shared.Rent(cropArea);

        collarMask = null;
        queue = ArrayPool<int>.Shared.Rent(Math.Max(256, cropArea));
        // result holds reached points in grid coordinates, and CollectReachable copies them out
        // before the pool takes the array back.
        result = ArrayPool<Point>.Shared.Rent(cropArea);

        try
        {
            // The rented occupied buffer may hold old data, so it is cleared; the grid-sized
            // foreground map is then copied into crop coordinates.
            Array.Clear(occupied, 0, cropArea);
            ExtractCrop(cellForegroundMap, cellForeground, gridW, boxL, boxT, cropW, cropH);
            int maskLen = cropH * chunks;
            // Both bitmasks hold one bit per crop pixel, row by row, in chunks per row; they live
            // on the stack for this call only, and occupiedBits mirrors occupied in that layout.
            uint* cellForegroundBits = stackalloc uint[maskLen];
            uint* occupiedBits = stackalloc uint[maskLen];
            new Span<uint>(occupiedBits, maskLen).Clear();
            BuildRowBitmasks(cellForeground, cellForegroundBits, cropW, cropH, full32, tail16, leftover, chunks);

            // Without cell foreground in the crop nothing can attach, with either seed.
            if (!AnyNonZero(cellForegroundBits, maskLen))
                return CellMaskExpansionResult.Empty;

            // ---- Mark the object's own pixels in the occupied mask and its row bitmask ----
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void ResetOccupancy()
            {
                // Both occupancy representations are cleared and only the object's pixels are set
                // again, so each BFS pass starts from the object alone, whatever was written
                // before.
                Array.Clear(occupied, 0, cropArea);
                new Span<uint>(occupiedBits, maskLen).Clear();
                foreach (var (p, _) in obj)
                {
                    int lx = p.X - boxL, ly = p.Y - boxT;
                    // Object pixels outside the crop are skipped; the bit for column lx is located
                    // with the same chunk layout as the foreground bits.
                    if ((uint)lx >= (uint)cropW || (uint)ly >= (uint)cropH) continue;
                    int li = ly * cropW + lx;
                    occupied[li] = 1;
                    int chunk = ChunkIndex(lx, full32);
                    int shift = ChunkBitPos(lx, full32);
                    occupiedBits[ly * chunks + chunk] |= 1u << shift;
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Point[] CollectReachable(int rawCount)
            {
                // rawCount is the number of points RunBFS wrote into result; they are copied into
                // a new array because result is a pooled buffer returned when this method exits.
                if (rawCount <= 0) return Array.Empty<Point>();
                // Without a collar mask there is nothing to exclude, so all reached points are
                // returned.
                if (collarMask == null)
                {
                    var direct = new Point[rawCount];
                    Array.Copy(result, 0, direct, 0, rawCount);
                    return direct;
                }

                var buffer = ArrayPool<Point>.Shared.Rent(rawCount);
                int retained = 0;
                try
                {
                    for (int i = 0; i < rawCount; i++)
                    {
                        var r = result[i];
                        // Points are mapped back to crop coordinates to test the collar mask; 7
                        // reached points of which 2 are collar pixels return 5.
                        int lx = r.X - boxL, ly = r.Y - boxT;
                        // Collar pixels never count as reached cell mask pixels.
                        if ((uint)lx >= (uint)cropW || (uint)ly >= (uint)cropH) continue;
                        if (collarMask[ly * cropW + lx] != 0) continue;
                        buffer[retained++] = r;
                    }
                    if (retained == 0) return Array.Empty<Point>();
                    var copy = new Point[retained];
                    Array.Copy(buffer, 0, copy, 0, retained);
                    return copy;
                }
                finally { ArrayPool<Point>.Shared.Return(buffer); }
            }

            // ---- Collar mask in crop coordinates ----
            if (collarIndices != null && collarCount > 0)
            {
                // The mask is only rented when there is a collar, and its presence switches
                // CollectReachable to filtering. collarIndices are linear grid indices, converted
                // to crop coordinates; any outside the crop are left out of the mask.
                collarMask = ArrayPool<byte>.Shared.Rent(cropArea);
                Array.Clear(collarMask, 0, cropArea);
                for (int ci = 0; ci < collarCount; ci++)
                {
                    int gi = collarIndices[ci];
                    int lx = gi % gridW - boxL, ly = gi / gridW - boxT;
                    if ((uint)lx < (uint)cropW && (uint)ly < (uint)cropH)
                        collarMask[ly * cropW + lx] = 1;
                }
            }

            // ---- Accepted collar pixels: candidates for the fallback seeds ----
            HashSet<int>? accepted = null;
            // Acceptance is tested against the object's pixels alone, so occupancy is reset first.
            if (collarMask != null && collarCount > 0)
            {
                ResetOccupancy();
                accepted = new HashSet<int>(Math.Max(4, collarCount / 4));
                fixed (byte* occPtr = occupied)
                fixed (byte* coPtr = collarMask)
                {
                    for (int ci = 0; ci < collarCount; ci++)
                    {
                        int gi = collarIndices[ci];
                        int lx = gi % gridW - boxL, ly = gi / gridW - boxT;
                        // Collar pixels outside the crop cannot seed.
                        if ((uint)lx >= (uint)cropW || (uint)ly >= (uint)cropH) continue;
                        // Accept a collar pixel only when one of its 8 crop neighbours lies outside
                        // both the object and the collar.
                        bool clear = false;
                        // The 3x3 window, clipped to the crop, is searched until a pixel is found
                        // that is neither object nor collar; the centre never qualifies since it
                        // is in the collar. Example: a collar pixel next to open ground is
                        // accepted, while one enclosed by the object and other collar pixels is
                        // not.
                        int lox = Math.Max(0, lx - 1), hix = Math.Min(cropW - 1, lx + 1);
                        int loy = Math.Max(0, ly - 1), hiy = Math.Min(cropH - 1, ly + 1);
                        for (int ny = loy; ny <= hiy && !clear; ny++)
                        for (int nx = lox; nx <= hix && !clear; nx++)
                        {
                            int ni = ny * cropW + nx;
                            clear = occPtr[ni] == 0 && coPtr[ni] == 0;
                        }
                        // accepted stores grid indices, so duplicates in collarIndices collapse
                        // into one candidate.
                        if (clear) accepted.Add(gi);
                    }
                }
            }

            // ---- Phase 1: nucleus boundary seeds ----
            ResetOccupancy();
            // Phase 1 seeds the BFS from the nucleus boundary. Collar pixels reached are removed
            // before counting, so 4 remaining pixels fall through to phase 2, while 5 or more are
            // returned.
            var phase1 = CollectReachable(RunBFS(boundaryIndices, boundaryCount, gridW, boxL, boxT, cropW, cropH,
                chunks, full32, tail16, leftover, occupied, cellForegroundBits, occupiedBits, queue, result));
            if (phase1.Length >= MinStrictDistalPixels)
                return new CellMaskExpansionResult(phase1, CellMaskSeedSource.NucleusBoundary);

            // ---- Phase 2: collar boundary seeds (fallback) ----
            if (accepted == null || accepted.Count == 0)
                return CellMaskExpansionResult.Empty;

            // Phase 2 starts again from the object-only occupancy, so it does not depend on what
            // phase 1 left in the masks.
            ResetOccupancy();
            // indices is sized for every accepted pixel, the most that can pass the check below.
            var indices = ArrayPool<int>.Shared.Rent(accepted.Count);
            int seedCount = 0;
            try
            {
                fixed (byte* occPtr = occupied)
                fixed (byte* fgPtr = cellForeground)
                {
                    foreach (int gi in accepted)
                    {
                        int lx = gi % gridW - boxL, ly = gi / gridW - boxT;
                        if ((uint)lx >= (uint)cropW || (uint)ly >= (uint)cropH) continue;
                        // This check differs from acceptance: a seed needs some pixel in its 3x3
                        // window, itself included, that is unoccupied cell foreground, so collar
                        // pixels touching only background or the object are not used.
                        bool clear = false;
                        int lox = Math.Max(0, lx - 1), hix = Math.Min(cropW - 1, lx + 1);
                        int loy = Math.Max(0, ly - 1), hiy = Math.Min(cropH - 1, ly + 1);
                        for (int ny = loy; ny <= hiy && !clear; ny++)
                        for (int nx = lox; nx <= hix && !clear; nx++)
                        {
                            int ni = ny * cropW + nx;
                            clear = occPtr[ni] == 0 && fgPtr[ni] != 0;
                        }
                        if (clear) indices[seedCount++] = gi;
                    }
                }

                // No usable seed gives Empty rather than a CollarBoundary result without points.
                if (seedCount == 0) return CellMaskExpansionResult.Empty;

                int rawCount = RunBFS(indices, seedCount, gridW, boxL, boxT, cropW, cropH, chunks, full32, tail16,
                    leftover, occupied, cellForegroundBits, occupiedBits, queue, result);
                var distal = CollectReachable(rawCount);
                // Any non-empty phase 2 result is accepted; MinStrictDistalPixels only applies to
                // phase 1.
                return distal.Length == 0
                    ? CellMaskExpansionResult.Empty
                    : new CellMaskExpansionResult(distal, CellMaskSeedSource.CollarBoundary);
            }
            finally { ArrayPool<int>.Shared.Return(indices); }
        }
        finally
        {
            // collarMask is the only buffer that may never have been rented, hence its null check.
            ArrayPool<byte>.Shared.Return(occupied);
            ArrayPool<byte>.Shared.Return(cellForeground);
            if (collarMask != null)
                ArrayPool<byte>.Shared.Return(collarMask);
            ArrayPool<int>.Shared.Return(queue);
            ArrayPool<Point>.Shared.Return(result);
        }
    }

    /// <summary>
    /// Paints every pixel of each object in its display color, scaled to the new size, over the
    /// resized background photo - or over black when no background is given.
    /// The photo is never modified.
    /// </summary>
    public static Mat DrawMaskMat(
        IEnumerable<SegObject>? segObjs,
        int widthOriginal,
        int widthNew,
        int pixelExpand = 0,
        bool randColors = false,
        Size? regionSize = null,
        Mat? background = null,
        byte[]? cellForegroundMap = null)
        => DrawMaskMat(segObjs, widthOriginal, widthOriginal, widthNew, widthNew,
            pixelExpand, randColors, regionSize, background, cellForegroundMap);

    /// <summary>
    /// Each grid pixel is painted as a filled rectangle at its scaled position. Example: 512 to
    /// 1024 gives ratio 2 and 2x2 rectangles; 1000 to 300 gives 0.3, and the ceiling makes each
    /// rectangle 1 pixel so no pixel vanishes. pixelExpand enlarges every rectangle, and a
    /// non-positive original size falls back to ratio 1.
    /// </summary>
    public static Mat DrawMaskMat(
        IEnumerable<SegObject>? segObjs,
        int widthOriginal,
        int heightOriginal,
        int widthNew,
        int heightNew,
        int pixelExpand = 0,
        bool randColors = false,
        Size? regionSize = null,
        Mat? background = null,
        byte[]? cellForegroundMap = null)
    {
        var canvas = PrepareCanvas(widthNew, heightNew, background);
        float ratioX = widthOriginal <= 0 ? 1f : widthNew / (float)widthOriginal;
        float ratioY = heightOriginal <= 0 ? 1f : heightNew / (float)heightOriginal;
        int pixelWidth = Math.Max(1, (int)MathF.Ceiling(ratioX + pixelExpand));
        int pixelHeight = Math.Max(1, (int)MathF.Ceiling(ratioY + pixelExpand));

        // A null sequence and null entries are both skipped; objects are painted in order, so
        // later ones cover earlier ones where they overlap.
        foreach (var obj in segObjs?.Where(o => o != null) ?? Enumerable.Empty<SegObject>())
        {
            var widthColor = DisplayColorToScalar(obj);
            foreach (var (p, _) in obj)
            {
                int renderX = (int)MathF.Round(p.X * ratioX);
                int renderY = (int)MathF.Round(p.Y * ratioY);
                // Thickness -1 makes OpenCV fill the rectangle instead of outlining it.
                Cv2.Rectangle(canvas, new Rect(renderX, renderY, pixelWidth, pixelHeight),
                    widthColor, -1, LineTypes.Link8);
            }
        }

        return canvas;
    }

    /// <summary>Render the detected objects' boundary pixels at the requested resolution.</summary>
    public static Mat DrawObjectsOutlinesMat(
        IEnumerable<SegObject>? segObjs,
        int widthOriginal,
        int widthNew,
        int collarSize = 5,
        Mat? background = null,
        Scalar? outlineColor = null)
        => DrawObjectsOutlinesMat(segObjs, widthOriginal, widthOriginal, widthNew, widthNew, collarSize, background, outlineColor);

    /// <summary>
    /// Same scaling as DrawMaskMat but without pixelExpand, and only boundary pixels are painted,
    /// in outlineColor when one is given, else in the object's display color.
    /// </summary>
    public static Mat DrawObjectsOutlinesMat(
        IEnumerable<SegObject>? segObjs,
        int widthOriginal,
        int heightOriginal,
        int widthNew,
        int heightNew,
        int collarSize = 5,
        Mat? background = null,
        Scalar? outlineColor = null)
    {
        var canvas = PrepareCanvas(widthNew, heightNew, background);
        float ratioX = widthOriginal <= 0 ? 1f : widthNew / (float)widthOriginal;
        float ratioY = heightOriginal <= 0 ? 1f : heightNew / (float)heightOriginal;
        int pixelWidth = Math.Max(1, (int)MathF.Ceiling(ratioX));
        int pixelHeight = Math.Max(1, (int)MathF.Ceiling(ratioY));

        foreach (var obj in segObjs?.Where(o => o != null) ?? Enumerable.Empty<SegObject>())
        {
            var widthColor = outlineColor ?? DisplayColorToScalar(obj);
            // Direct LinkedPix iteration over the boundary.
            foreach (var linked in obj.BoundaryPixels)
            {
                int renderX = (int)MathF.Round(linked.P.X * ratioX);
                int renderY = (int)MathF.Round(linked.P.Y * ratioY);
                Cv2.Rectangle(canvas, new Rect(renderX, renderY, pixelWidth, pixelHeight),
                    widthColor, -1, LineTypes.Link8);
            }
        }

        return canvas;
    }

    /// <summary>
    /// Render UI cell masks: primary, collar and distal compartments remain disjoint, the object outline
    /// is drawn over them, and spot layers are stamped on top from their own foreground maps.
    /// </summary>
    public static Mat DrawMaskWithSizeMat(
        IEnumerable<SegObject>? segObjs,
        int collarPixels,
        int widthOriginal,
        int widthNew,
        int pixelExpand = 0,
        bool randColors = false,
        Size? regionSize = null,
        Mat? background = null,
        byte[]? cellForegroundMap = null,
        byte[]? spotForegroundMap = null,
        int spotMinArea = 2,
        int spotMaxArea = 50,
        bool drawCropRectangles = true,
        IReadOnlyList<SpotLayer>? spotLayers = null,
        ICollection<SpotPreviewSummary>? spotPreviewSummaries = null,
        ICollection<SpotPreviewDetail>? spotPreviewDetails = null,
        CellRegionOwnership? ownership = null)
        => DrawMaskWithSizeMat(segObjs, collarPixels, widthOriginal, widthOriginal, widthNew, widthNew,
            pixelExpand, randColors, regionSize, background, cellForegroundMap, spotForegroundMap,
            spotMinArea, spotMaxArea, drawCropRectangles, spotLayers, spotPreviewSummaries, spotPreviewDetails,
            ownership, null);

    /// <summary>
    /// Without an ownership partition the compartments are derived per object here, with the
    /// original width and height as the grid.
    /// </summary>
    public static Mat DrawMaskWithSizeMat(
        IEnumerable<SegObject>? segObjs,
        int collarPixels,
        int widthOriginal,
        int heightOriginal,
        int widthNew,
        int heightNew,
        int pixelExpand = 0,
        bool randColors = false,
        Size? regionSize = null,
        Mat? background = null,
        byte[]? cellForegroundMap = null,
        byte[]? spotForegroundMap = null,
        int spotMinArea = 2,
        int spotMaxArea = 50,
        bool drawCropRectangles = true,
        IReadOnlyList<SpotLayer>? spotLayers = null,
        ICollection<SpotPreviewSummary>? spotPreviewSummaries = null,
        ICollection<SpotPreviewDetail>? spotPreviewDetails = null,
        CellRegionOwnership? ownership = null,
        IReadOnlyList<SpotPreviewStatus>? spotStatuses = null)
    {
        var canvas = PrepareCanvas(widthNew, heightNew, background);
        var objects = segObjs?.Where(o => o != null).ToList() ?? [];
        // With no objects the prepared canvas is returned as is, so no spot layers are drawn
        // either.
        if (objects.Count == 0)
            return canvas;

        if (ownership is not null)
            return DrawOwnedMasks(canvas, ownership, objects, regionSize,
                drawCropRectangles, spotLayers, spotPreviewSummaries, spotPreviewDetails, spotStatuses);

        float ratioX = widthOriginal <= 0 ? 1f : widthNew / (float)widthOriginal;
        float ratioY = heightOriginal <= 0 ? 1f : heightNew / (float)heightOriginal;
        int pixelWidth = Math.Max(1, (int)MathF.Ceiling(ratioX + pixelExpand));
        int pixelHeight = Math.Max(1, (int)MathF.Ceiling(ratioY + pixelExpand));
        // The grid is the original image size, at least 1x1; every mask and foreground map here is
        // indexed y * gridW + x on it.
        int gridW = Math.Max(1, widthOriginal);
        int gridH = Math.Max(1, heightOriginal);
        long gridCount = (long)gridW * gridH;

        // Distal compartments are only computed when a cell foreground map covering the grid and a
        // crop size are both available.
        bool hasMaskRecipes = cellForegroundMap != null
            && cellForegroundMap.Length >= gridCount && regionSize.HasValue;
        bool hasSpotLayers = spotLayers is { Count: > 0 };
        // Spot filtering needs a crop size and either an explicit layer whose map, or any of whose
        // adaptive maps, covers its grid, or, without layers, a spot map covering the cell grid.
        bool hasSpotFilter = regionSize.HasValue && (hasSpotLayers
            ? spotLayers!.Any(l => (l.Map is not null && (long)l.Map.Length >= (long)l.GridOn(gridW, gridH).Size) ||
                (l.AdaptiveMaps is not null && l.AdaptiveMaps.Any(map => map is not null && (long)map.Length >= (long)l.GridOn(gridW, gridH).Size)))
            : spotForegroundMap != null && spotForegroundMap.Length >= gridCount);
        var cellMaskPixels = new List<Point>();
        var collarMaskPixels = new List<Point>();
        var distalRayPixels = new List<Point>();
        var outlinePixels = new List<Point>();

        foreach (var obj in objects)
        {
            // The boundary is read from the original object before any erosion, so phase 1 seeds
            // start at the nucleus outline even in inward mode.
            var rawBoundaryArray = obj.GetBoundaryLinkedPixels().Select(t => t.P).ToArray();

            // Keep grid coordinates throughout.
            var previewObj = obj;
            Point[]? rawCollarPixels = null;
            Point[]? rawDistalPixels = null;
            // Positive collarPixels grows outward, negative erodes inward by its magnitude, and
            // zero leaves both arrays null. int.MinValue is mapped to int.MaxValue because
            // Math.Abs(int.MinValue) throws OverflowException.
            if (collarPixels > 0)
            {
                // Outward: a ring around the nucleus boundary; its outermost layer is the distal ring.
                (rawCollarPixels, rawDistalPixels) = ComputeCollarPixels(obj, gridW, gridH, collarPixels);
            }
            else if (collarPixels < 0)
            {
                // Inward: erode the body; the eroded ring stands in for the object from here on.
                int erodePixels = collarPixels == int.MinValue ? int.MaxValue : Math.Abs(collarPixels);
                (previewObj, rawCollarPixels, rawDistalPixels) = ComputeInwardCollarPixels(
                    obj, gridW, gridH, erodePixels);
            }

            // From here previewObj is the eroded ring in inward mode, so primary pixels and the
            // outline follow the ring.
            var boundaryArray = previewObj.GetBoundaryLinkedPixels().Select(t => t.P).ToArray();
            var interiorArray = previewObj.GetInteriorLinkedPixels().Select(t => t.P).ToArray();

            // Every pixel of the (possibly eroded) object is primary.
            cellMaskPixels.AddRange(interiorArray);
            cellMaskPixels.AddRange(boundaryArray);

            if (hasMaskRecipes)
            {
                // The collar and distal arrays are passed together as the collar, so both can seed
                // the fallback and both are removed from reached points; indices outside the grid
                // are dropped.
                var collarAndDistal = (rawCollarPixels ?? Array.Empty<Point>())
                    .Concat(rawDistalPixels ?? Array.Empty<Point>()).ToArray();
                int[] collarArray = collarAndDistal.Length == 0
                    ? Array.Empty<int>()
                    : collarAndDistal.Where(p => (uint)p.X < (uint)gridW && (uint)p.Y < (uint)gridH)
                        .Select(p => p.Y * gridW + p.X).ToArray();
                int[] boundaryIndexArray = rawBoundaryArray is not { Length: > 0 }
                    ? Array.Empty<int>()
                    : rawBoundaryArray.Where(p => (uint)p.X < (uint)gridW && (uint)p.Y < (uint)gridH)
                        .Select(p => p.Y * gridW + p.X).ToArray();
                // The search runs on previewObj, so in inward mode only ring pixels are marked
                // occupied while the seeds still come from the original boundary.
                var seed = ComputeCellMaskWithFallback(previewObj, gridW, gridH, cellForegroundMap!,
                    regionSize!.Value.Width, regionSize.Value.Height, collarArray, collarArray.Length,
                    boundaryIndexArray, boundaryIndexArray.Length);
                if (seed.DistalPoints is { Length: > 0 })
                    distalRayPixels.AddRange(seed.DistalPoints);
            }

            // Collar compartment: inner collar ring and outer distal ring.
            if (rawCollarPixels is { Length: > 0 })
                collarMaskPixels.AddRange(rawCollarPixels);
            if (rawDistalPixels is { Length: > 0 })
                collarMaskPixels.AddRange(rawDistalPixels);

            // Outline: object boundary and outer ring, drawn over the compartments.
            if (boundaryArray is { Length: > 0 })
                outlinePixels.AddRange(boundaryArray);
            if (rawDistalPixels is { Length: > 0 })
                outlinePixels.AddRange(rawDistalPixels);
        }

        // Compartments form a partition: primary first, then collar, then distal, each excluding the
        // earlier ones, so overlapping layers cannot hide one another.
        int arrayCount = checked((int)gridCount);
        // checked stops a grid too large for one array from wrapping to a wrong length.
        var cellMask = new byte[arrayCount];
        var collarMask = new byte[arrayCount];
        var distalMask = new byte[arrayCount];
        // Order sets priority: a pixel in both the primary and collar lists ends up primary only,
        // and a distal candidate already claimed by either earlier mask is dropped. Duplicates
        // across objects collapse into one mask entry.
        StampExclusive(cellMaskPixels, cellMask, null, null, gridW, gridH);
        StampExclusive(collarMaskPixels, collarMask, cellMask, null, gridW, gridH);
        StampExclusive(distalRayPixels, distalMask, cellMask, collarMask, gridW, gridH);

        // Rebuilding point lists from the masks yields each pixel once, in row-major order,
        // whatever the overlap of the source lists.
        var cellPoints = PointsFromMembership(cellMask, gridW);
        var collarPoints = PointsFromMembership(collarMask, gridW);
        var distalPoints = PointsFromMembership(distalMask, gridW);

        // Explicit layers win; without them a single default layer is built from spotForegroundMap
        // when it passed the filter check, and otherwise no spots are drawn.
        var resolvedSpotLayers = hasSpotLayers
            ? spotLayers!
            : hasSpotFilter
                ? [new SpotLayer(spotForegroundMap, spotMinArea, spotMaxArea, new Scalar(0, 255, 255), "Spots")]
                : Array.Empty<SpotLayer>();
        var spotPointLayers = new List<List<Point>>(resolvedSpotLayers.Count);
        spotPreviewSummaries?.Clear();
        spotPreviewDetails?.Clear();
        var spotRectPixelSizes = new List<(float rectPixelWidth, float rectPixelHeight)>(resolvedSpotLayers.Count);
        for (int layerIndex = 0; layerIndex < resolvedSpotLayers.Count; layerIndex++)
        {
            var layer = resolvedSpotLayers[layerIndex];
            var layerGrid = layer.GridOn(gridW, gridH);
            // rx and ry map one layer grid pixel to canvas pixels; a layer on its own grid scales
            // by canvas size over that grid's size instead of the cell ratio.
            float rx = layerGrid.IsSameAsCells ? ratioX : widthNew / (float)layerGrid.Width;
            float ry = layerGrid.IsSameAsCells ? ratioY : heightNew / (float)layerGrid.Height;
            spotRectPixelSizes.Add((rx, ry));
            // Detections are classified against the three disjoint masks; preview statuses are
            // matched to layers by index.
            var detections = BuildSpotPreviewDetections(layer, layerIndex,
                cellMask, collarMask, distalMask, layerGrid, out var summary, spotStatuses?[layerIndex]);
            spotPreviewSummaries?.Add(summary);
            for (int spotIndex = 0; spotIndex < detections.Count; spotIndex++)
            {
                var detection = detections[spotIndex];
                CalculateSpotPreviewIntensity(layer, detection.PixelIndices,
                    layerGrid.Width, layerGrid.Height, out double mean, out double total, out int intensityCount);
                // Centroids move half a pixel to the centre of their grid pixel before scaling.
                // Without intensity samples the area is the pixel count scaled to canvas pixels,
                // at least 1: 6 pixels at rx = ry = 2 give 24.
                spotPreviewDetails?.Add(new SpotPreviewDetail(
                    layerIndex, spotIndex + 1, detections.Count, summary.Name, layer.Wavelength,
                    (detection.CentroidX + 0.5) * rx, (detection.CentroidY + 0.5) * ry,
                    intensityCount > 0 ? intensityCount : Math.Max(1, (int)Math.Round(detection.PixelIndices.Length * rx * ry)),
                    mean, total, detection.AssignedCompartment,
                    detection.PrimaryPixels, detection.CollarPixels, detection.DistalPixels));
            }
            // Spot pixel indices are on the layer's grid, so they are decoded with that grid's
            // width.
            spotPointLayers.Add(detections.SelectMany(detection => detection.PixelIndices)
                .Select(index => new Point(index % layerGrid.Width, index / layerGrid.Width))
                .ToList());
        }
        // Compartments are blended fainter, alpha 70 instead of 120, whenever any spot pixel will
        // be stamped over them.
        byte compartmentAlpha = spotPointLayers.Sum(layer => layer.Count) > 0 ? (byte)70 : (byte)120;

        // Draw lower priority first; the outline goes on top of the compartments.
        DrawPointLayer(canvas, distalPoints, ratioX, ratioY, pixelWidth, pixelHeight, DistalCompartmentColor, compartmentAlpha);
        DrawPointLayer(canvas, collarPoints, ratioX, ratioY, pixelWidth, pixelHeight, CollarCompartmentColor, compartmentAlpha);
        DrawPointLayer(canvas, cellPoints, ratioX, ratioY, pixelWidth, pixelHeight, PrimaryCompartmentColor, compartmentAlpha);
        // The outline is blended at alpha 140 after the compartments so it stays visible over
        // them.
        DrawPointLayer(canvas, outlinePixels, ratioX, ratioY, pixelWidth, pixelHeight, CompartmentBoundaryColor, 140);

        for (int layerIndex = 0; layerIndex < resolvedSpotLayers.Count; layerIndex++)
        {
            // Spot layers own their grid and color and are drawn nearly opaque, over the cell
            // compartments.
            var (rx, ry) = spotRectPixelSizes[layerIndex];
            // Spot rectangles use the layer's own scale and are at least 2 canvas pixels per side,
            // so single-pixel spots stay visible when scaled down.
            int spotPixelWidth = Math.Max(1, (int)MathF.Ceiling(rx + pixelExpand));
            int spotPixelHeight = Math.Max(1, (int)MathF.Ceiling(ry + pixelExpand));
            DrawPointLayer(canvas, spotPointLayers[layerIndex], rx, ry,
                Math.Max(spotPixelWidth, 2), Math.Max(spotPixelHeight, 2),
                resolvedSpotLayers[layerIndex].Color, 230);
        }

        // Crop-size outline around each object's bounding-box center.
        if (drawCropRectangles && regionSize is not null)
            DrawCropRectangles(canvas, objects, ratioX, ratioY, regionSize.Value);

        return canvas;
    }

    /// <summary>Blend one list of grid-coordinate points over an already-prepared canvas.</summary>
    private static void DrawPointLayer(
        Mat canvas, List<Point> points,
        float ratioX, float ratioY, int pixelWidth, int pixelHeight,
        Scalar color, byte alpha)
    {
        if (points.Count == 0) return;
        foreach (var p in points)
        {
            int renderX = (int)MathF.Round(p.X * ratioX);
            int renderY = (int)MathF.Round(p.Y * ratioY);
            BlendRect(canvas, renderX, renderY, pixelWidth, pixelHeight, color, alpha);
        }
    }

    /// <summary>Measures a spot's intensity on the layer's source image; NaN when it cannot be measured.</summary>
    private static void CalculateSpotPreviewIntensity(
        SpotLayer layer, int[] componentPixels, int gridW, int gridH,
        out double mean, out double total, out int sampleCount)
    {
        // NaN outputs with a zero count let callers fall back to an area estimate; this covers a
        // missing or undersized intensity image and an empty component.
        mean = total = double.NaN;
        sampleCount = 0;
        if (layer.IntensityPixels is null || layer.IntensityWidth <= 0 || layer.IntensityHeight <= 0
            || componentPixels is not { Length: > 0 }
            || layer.IntensityPixels.Length < (long)layer.IntensityWidth * layer.IntensityHeight) return;
        double measuredTotal = 0;
        // The measurement receives the component's indices on the spot grid along with that grid's
        // size; a false result keeps the NaN defaults.
        if (!CoreLogicMath.TryMeasureExpandedGridIntensity(
                layer.IntensityPixels, layer.IntensityWidth, layer.IntensityHeight,
                componentPixels, 0, componentPixels.Length, gridW, gridH,
                out measuredTotal, out sampleCount)) return;
        total = measuredTotal;
        mean = measuredTotal / sampleCount;
    }

    /// <summary>Marks each in-grid candidate that neither exclusion mask has already claimed.</summary>
    private static void StampExclusive(
        IEnumerable<Point>? candidates, byte[] destination, byte[]? excludedA,
        byte[]? excludedB, int gridW, int gridH)
    {
        // A null candidate list stamps nothing, and out-of-grid points are ignored; only
        // destination is written.
        foreach (var p in candidates ?? [])
            if ((uint)p.X < (uint)gridW && (uint)p.Y < (uint)gridH)
            {
                int i = p.Y * gridW + p.X;
                if (excludedA == null || excludedA[i] == 0)
                    if (excludedB == null || excludedB[i] == 0) destination[i] = 1;
            }
    }

    private static List<Point> PointsFromMembership(byte[] membership, int gridW)
    {
        var points = new List<Point>();
        // i % gridW and i / gridW invert the y * gridW + x indexing used for every mask.
        for (int i = 0; i < membership.Length; i++)
            if (membership[i] != 0) points.Add(new Point(i % gridW, i / gridW));
        return points;
    }

    /// <summary>
    /// Labels one layer's spots inside the three compartments and classifies each by where its
    /// pixels fall. Only spots whose compartment is in the layer's effective scope are returned and
    /// counted in summary, while the status, when given, records every component.
    /// </summary>
    private static List<SpotPreviewDetection> BuildSpotPreviewDetections(
        SpotLayer layer, int layerIndex, byte[] primaryMembership,
        byte[] collarMembership, byte[] distalMembership, SpotGrid grid, out SpotPreviewSummary summary,
        SpotPreviewStatus? status = null)
    {
        int primary = 0, collar = 0, distal = 0;
        var results = new List<SpotPreviewDetection>();
        int width = grid.Width, height = grid.Height, gridCount = checked(width * height);
        int cellCount = checked(grid.CellWidth * grid.CellHeight);
        int[] sourceIndices = ArrayPool<int>.Shared.Rent(Math.Max(1, gridCount));
        // Compartment masks are on the cell grid, so each spot-grid index goes through grid.ToCell
        // first; a cell beyond the mask counts as outside.
        bool InCompartment(byte[] membership, int index)
        {
            int cell = grid.ToCell(index);
            return (uint)cell < (uint)membership.Length && membership[cell] != 0;
        }
        bool IsForeground(int index)
        {
            // With more than one adaptive map a pixel is foreground when any of them marks it;
            // otherwise only Map is consulted.
            if (layer.AdaptiveMaps is { Count: > 1 } adaptiveMaps)
            {
                foreach (var map in adaptiveMaps) if (map is not null && index < map.Length && map[index] != 0) return true;
                return false;
            }
            return layer.Map is not null && index < layer.Map.Length && layer.Map[index] != 0;
        }
        ComponentLabelResult? labels = null;
        var preferredScope = SpotCompartmentScopes.Effective(layer.Compartments);
        try
        {
            // Explicit compartment membership, primary first, collar second, then distal. Membership is
            // in the original cell coordinates; the layer may be on its own, finer grid.
            int sourceCount = 0, mapLength = Math.Min(layer.Map?.Length ?? 0, gridCount);
            // The three masks are disjoint, so each foreground pixel enters sourceIndices at most
            // once, ordered primary, collar, distal; sourceCount therefore never exceeds
            // mapLength, which is at most gridCount, the rented size.
            void AppendCompartment(byte[] membership)
            {
                for (int i = 0; i < mapLength; i++)
                    if (InCompartment(membership, i) && IsForeground(i))
                        sourceIndices[sourceCount++] = i;
            }
            AppendCompartment(primaryMembership);
            AppendCompartment(collarMembership);
            AppendCompartment(distalMembership);
            if (sourceCount > 0)
            {
                HashSet<int>? primaryCells = null, foregroundCells = null;
                // Cell sets for seed growth and outline refinement are only built when one of them
                // is configured; foregroundCells is the union of all three compartments and is
                // converted to spot pixels before labelling.
                if (layer.SeedGrowth is not null || layer.Outline is not null)
                {
                    primaryCells = [];
                    foregroundCells = [];
                    for (int i = 0; i < cellCount; i++)
                    {
                        bool isPrimary = i < primaryMembership.Length && primaryMembership[i] != 0;
                        if (isPrimary) primaryCells.Add(i);
                        if (isPrimary || (i < collarMembership.Length && collarMembership[i] != 0)
                            || (i < distalMembership.Length && distalMembership[i] != 0)) foregroundCells.Add(i);
                    }
                }
                // The labeler returns components as contiguous runs of PixelIndices delimited by
                // ComponentStart; that PixelIndices array is handed back to the shared pool in the
                // finally below.
                labels = SpotComponentLabeler.Label(
                    layer.Map, layer.AdaptiveMaps, sourceIndices, sourceCount, width, height,
                    layer.MinArea, layer.MaxArea, layer.DenseSpots, layer.IntensityPixels,
                    layer.IntensityWidth, layer.IntensityHeight, layer.HessianFilter, null,
                    layer.SplitProminence, layer.SeedGrowth, grid.ToSpotPixels(primaryCells),
                    grid.ToSpotPixels(foregroundCells),
                    status is null ? null : new Action<ComponentLabelResult>(status.RecordSeeds),
                    layer.PeakSplit, layer.Outline);
                // Component k spans PixelIndices from ComponentStart[k] up to ComponentStart[k +
                // 1]; its pixels are copied into a new array because the pooled one is returned
                // when this method ends.
                for (int component = 0; component < labels.ComponentCount; component++)
                {
                    int start = labels.ComponentStart[component];
                    int end = labels.ComponentStart[component + 1];
                    int p = 0, c = 0, d = 0;
                    var componentPixels = new int[end - start];
                    for (int i = start; i < end; i++)
                    {
                        int pixel = labels.PixelIndices[i];
                        componentPixels[i - start] = pixel;
                        // Per-compartment pixel counts feed ResolveSpotCompartment; a component
                        // with 3 primary and 5 collar pixels passes p 3, c 5, d 0.
                        if (InCompartment(primaryMembership, pixel)) p++;
                        else if (InCompartment(collarMembership, pixel)) c++;
                        else if (InCompartment(distalMembership, pixel)) d++;
                    }
                    var assigned = SegObject.ResolveSpotCompartment(p, c, d, 0);
                    // The status sees every component with its in-scope flag before out-of-scope
                    // components are skipped.
                    status?.RecordComponent(componentPixels, preferredScope.HasFlag(assigned));
                    if (!preferredScope.HasFlag(assigned)) continue;
                    if (assigned == SpotCompartmentScope.Primary) primary++;
                    else if (assigned == SpotCompartmentScope.Collar) collar++;
                    else if (assigned == SpotCompartmentScope.Distal) distal++;
                    results.Add(new SpotPreviewDetection(layerIndex, componentPixels,
                        labels.CentroidX[component], labels.CentroidY[component], assigned, p, c, d));
                }
            }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(sourceIndices);
            // labels stays null when there was no source pixel, so only a labeler result has an
            // array to return.
            if (labels?.PixelIndices is not null) ArrayPool<int>.Shared.Return(labels.PixelIndices);
        }
        // A blank name falls back to Spots; any other name is trimmed.
        string name = string.IsNullOrWhiteSpace(layer.Name) ? "Spots" : layer.Name.Trim();
        summary = new SpotPreviewSummary(name, layer.Wavelength, primary, collar, distal,
            preferredScope, layer.DenseSpots);
        return results;
    }

    /// <summary>
    /// Preview spot filtering for dot masks. The source map is treated as foreground; only the pixels
    /// of its foreground components within the min/max pixel size are returned, so tiny specks and
    /// overly large agglomerations are dropped, measured over the whole blob.
    /// </summary>
    private static Point[] BuildFilteredSpotMask(byte[] spotForegroundMap, int gridW, int gridH, int minArea, int maxArea)
    {
        // An empty map or a non-positive grid size gives an empty result before anything is
        // rented.
        if (spotForegroundMap is not { Length: > 0 } || gridW <= 0 || gridH <= 0)
            return [];

        // Only the part of the map that fits the grid is scanned.
        int gridArea = Math.Min(spotForegroundMap.Length, gridW * gridH);
        int[] foregroundIndices = ArrayPool<int>.Shared.Rent(gridArea);
        ComponentLabelResult? filtered = null;
        try
        {
            int foregroundCount = 0;
            for (int i = 0; i < gridArea; i++)
                if (spotForegroundMap[i] != 0) foregroundIndices[foregroundCount++] = i;
            if (foregroundCount == 0) return [];

            // Every foreground pixel is passed as a seed, so all components within the area bounds
            // come back.
            filtered = CoreLogicMath.LabelFilteredComponents(
                spotForegroundMap, foregroundIndices, foregroundCount, gridW, gridH, minArea, maxArea);
            if (filtered.PixelCount == 0) return [];

            // Indices are decoded to points before the finally returns the labeler's pooled array.
            var foregroundPoints = new Point[filtered.PixelCount];
            for (int i = 0; i < filtered.PixelCount; i++)
            {
                int idx = filtered.PixelIndices[i];
                foregroundPoints[i] = new Point(idx % gridW, idx / gridW);
            }
            return foregroundPoints;
        }
        finally
        {
            ArrayPool<int>.Shared.Return(foregroundIndices);
            if (filtered?.PixelIndices is not null)
                ArrayPool<int>.Shared.Return(filtered.PixelIndices);
        }
    }

    /// <summary>
    /// Like <see cref="BuildFilteredSpotMask(byte[], int, int, int, int)"/>, but seeds are restricted to
    /// the given member points (the distal array), so only components touching them are returned.
    /// </summary>
    private static Point[] BuildFilteredSpotMask(
        Point[] distalPoints, byte[] spotForegroundMap, int gridW, int gridH, int minArea, int maxArea)
    {
        if (distalPoints is not { Length: > 0 } || spotForegroundMap is null
            || gridW <= 0 || gridH <= 0)
            return [];

        // Seeds are the in-grid distal points; off-grid points are skipped, so seedCount can be
        // below the rented length.
        int[] seedIndices = ArrayPool<int>.Shared.Rent(distalPoints.Length);
        ComponentLabelResult? filtered = null;
        try
        {
            int seedCount = 0;
            foreach (var p in distalPoints)
            {
                if ((uint)p.X >= (uint)gridW || (uint)p.Y >= (uint)gridH) continue;
                seedIndices[seedCount++] = p.Y * gridW + p.X;
            }

            if (seedCount == 0) return [];

            // Same labelling as the map-wide overload, but only components reached from the distal
            // seeds are returned.
            filtered = CoreLogicMath.LabelFilteredComponents(
                spotForegroundMap, seedIndices, seedCount, gridW, gridH, minArea, maxArea);
            if (filtered.PixelCount == 0) return [];

            var foregroundPoints = new Point[filtered.PixelCount];
            for (int i = 0; i < filtered.PixelCount; i++)
            {
                int idx = filtered.PixelIndices[i];
                foregroundPoints[i] = new Point(idx % gridW, idx / gridW);
            }
            return foregroundPoints;
        }
        finally
        {
            ArrayPool<int>.Shared.Return(seedIndices);
            if (filtered?.PixelIndices is not null)
                ArrayPool<int>.Shared.Return(filtered.PixelIndices);
        }
    }

    /// <summary>
    /// Alpha-blend a rectangle onto a 3-channel BGR canvas (the mask canvas is always
    /// CV_8UC3, fresh from PrepareCanvas), clamped to the bounds. Over a photo
    /// background this is what makes the compartments read as a tinted overlay rather than opaque
    /// rectangles painted over it; alpha 255 is an opaque fill (raw pointer writes, no Mat.Set bounds
    /// re-check per pixel).
    /// </summary>
    private static unsafe void BlendRect(Mat canvas, int x, int y, int width, int height, Scalar color, byte alpha)
    {
        // An empty canvas, one without exactly 3 channels, or alpha 0 leaves the canvas untouched.
        if (canvas.Empty() || canvas.Channels() != 3 || alpha == 0) return;
        // The rectangle is clamped to the canvas, with width and height below 1 treated as 1.
        // Example: x -3 with width 5 covers only columns 0 and 1.
        int x0 = Math.Clamp(x, 0, canvas.Width);
        int y0 = Math.Clamp(y, 0, canvas.Height);
        int x1 = Math.Clamp(x + Math.Max(1, width), 0, canvas.Width);
        int y1 = Math.Clamp(y + Math.Max(1, height), 0, canvas.Height);
        if (x0 >= x1 || y0 >= y1) return;

        // Each channel becomes (old * (255 - alpha) + color * alpha + 127) / 255, rounded to
        // nearest. Example: alpha 70, old 200, color 255 gives (37000 + 17850 + 127) / 255 = 215;
        // alpha 255 yields the color exactly.
        int inverse = 255 - alpha;
        // Scalar components are doubles in blue, green, red order; each is rounded and clamped to
        // a byte.
        byte cb = (byte)Math.Clamp((int)Math.Round(color.Val0), 0, 255);
        byte cg = (byte)Math.Clamp((int)Math.Round(color.Val1), 0, 255);
        byte cr = (byte)Math.Clamp((int)Math.Round(color.Val2), 0, 255);

        byte* basePtr = canvas.DataPointer;
        // Step is the byte length of one row and can exceed width * 3, so rows are addressed
        // through it.
        int step = checked((int)canvas.Step());
        for (int row = y0; row < y1; row++)
        {
            byte* px = basePtr + row * step + x0 * 3;
            for (int col = x0; col < x1; col++)
            {
                px[0] = (byte)((px[0] * inverse + cb * alpha + 127) / 255);
                px[1] = (byte)((px[1] * inverse + cg * alpha + 127) / 255);
                px[2] = (byte)((px[2] * inverse + cr * alpha + 127) / 255);
                px += 3;
            }
        }
    }

    private static void DrawCropRectangles(
        Mat canvas,
        List<SegObject> objects,
        float ratioX,
        float ratioY,
        Size regionSize)
    {
        // The crop size is scaled to the canvas, and the line thickness is 3 times the larger
        // ratio, at least 2: ratio 2 gives a 6-pixel line.
        int rectWidth = Math.Max(1, (int)MathF.Round(regionSize.Width * ratioX));
        int rectHeight = Math.Max(1, (int)MathF.Round(regionSize.Height * ratioY));
        int rectThickness = Math.Max(2, (int)MathF.Round(3f * Math.Max(ratioX, ratioY)));

        foreach (var obj in objects)
        {
            var bbox = obj.Rect;
            // The rectangle is centred on the scaled bounding-box midpoint, with the floored half
            // of its width and height to the left and top.
            int bboxCenterX = (int)MathF.Round((bbox.Left + bbox.Width * 0.5f) * ratioX);
            int bboxCenterY = (int)MathF.Round((bbox.Top + bbox.Height * 0.5f) * ratioY);
            var cropRect = new Rect(
                bboxCenterX - rectWidth / 2,
                bboxCenterY - rectHeight / 2,
                rectWidth,
                rectHeight);
            Cv2.Rectangle(canvas, cropRect, Scalar.Gray, rectThickness, LineTypes.Link8);
        }
    }

    private static Mat PrepareCanvas(int widthNew, int heightNew, Mat? background)
    {
        // The canvas is at least 1x1; without a usable background it is a new black BGR image.
        int canvasWidth = Math.Max(1, widthNew);
        int canvasHeight = Math.Max(1, heightNew);
        if (background is null || background.Empty())
            return new Mat(canvasHeight, canvasWidth, MatType.CV_8UC3, Scalar.Black);

        // A background that is not 8-bit BGR is converted into a temporary disposed after
        // resizing; the caller's background is only read, and the returned Mat is always new and
        // owned by the caller.
        var bgr = background.Type() == MatType.CV_8UC3 ? background : EnsureBgr(background);
        var resized = new Mat();
        // Nearest-neighbour interpolation copies background pixels instead of blending
        // neighbouring values when scaling.
        Cv2.Resize(bgr, resized, new OpenCvSharp.Size(canvasWidth, canvasHeight), interpolation: InterpolationFlags.Nearest);
        if (!ReferenceEquals(bgr, background)) bgr.Dispose();
        return resized;
    }

    /// <summary>Convert whatever the loader produced (8-bit is the norm) into the canvas' BGR.</summary>
    private static Mat EnsureBgr(Mat source)
    {
        var bgr = new Mat();
        // The gray and BGRA conversions keep the source depth, so 16-bit inputs reach the depth
        // check below.
        if (source.Channels() == 1) Cv2.CvtColor(source, bgr, ColorConversionCodes.GRAY2BGR);
        else if (source.Channels() == 4) Cv2.CvtColor(source, bgr, ColorConversionCodes.BGRA2BGR);
        else source.ConvertTo(bgr, MatType.CV_8UC3);
        if (bgr.Depth() == MatType.CV_16U)
        {
            var eightBit = new Mat();
            // Scaling by 255/65535 maps the 16-bit range onto 8 bits: 65535 becomes 255 and 32768
            // becomes 128.
            bgr.ConvertTo(eightBit, MatType.CV_8UC3, 255.0 / 65535.0);
            bgr.Dispose();
            return eightBit;
        }
        return bgr;
    }

    private static Scalar DisplayColorToScalar(SegObject obj)
    {
        var color = obj.DisplayColor;
        // OpenCV orders color channels blue, green, red.
        return new Scalar(color.B, color.G, color.R);
    }

    /// <summary>
    /// Renders an ownership partition. Non-owned pixels are drawn only where they are cell foreground;
    /// ownership alone determines every compartment boundary.
    /// </summary>
    private static Mat DrawOwnedMasks(
        Mat canvas, CellRegionOwnership ownership, List<SegObject> objects, Size? cropSize,
        bool drawCropRectangles, IReadOnlyList<SpotLayer>? layers,
        ICollection<SpotPreviewSummary>? summaries, ICollection<SpotPreviewDetail>? details,
        IReadOnlyList<SpotPreviewStatus>? statuses = null)
    {
        // Scale from the ownership grid to the canvas; each grid pixel is drawn as a rectangle
        // sized by the ceiling of that scale.
        float ratioX = (float)canvas.Width / ownership.Width;
        float ratioY = (float)canvas.Height / ownership.Height;
        int pixelWidth = Math.Max(1, (int)Math.Ceiling(ratioX));
        int pixelHeight = Math.Max(1, (int)Math.Ceiling(ratioY));
        // Slots match the compartment byte and the colors below: 1 primary, 2 collar, 3 distal, 4
        // extended; slot 0 can be filled but is never drawn.
        var compartmentPixels = new List<Point>[] { new(), new(), new(), new(), new() };
        var unownedForeground = new List<Point>();
        var tangency = new List<Point>();
        var boundary = new List<Point>();
        var partialFrontier = new List<Point>();
        for (int i = 0; i < ownership.Owners.Length; i++)
        {
            int x = i % ownership.Width, y = i / ownership.Width;
            // A negative owner means no cell owns the pixel; such pixels are drawn only where the
            // cell mask has foreground.
            if (ownership.Owners[i] < 0)
            {
                if (ownership.IsCellMaskForeground(i)) unownedForeground.Add(new Point(x, y));
                continue;
            }
            byte compartment = ownership.Compartments[i];
            // Extended coverage (compartment 4) only paints pixels that are also cell foreground.
            if (compartment != 4 || ownership.IsCellMaskForeground(i))
                compartmentPixels[compartment].Add(new Point(x, y));
            bool hasBoundary = false, hasFrontier = false;

            // Check tests one 4-neighbour: an off-image neighbour or any change of owner or
            // compartment sets hasBoundary, and a neighbour with a different non-negative owner
            // also sets hasFrontier. Example: a collar pixel next to its own cell's primary pixel
            // is a boundary but not a frontier.
            void Check(int nx, int ny)
            {
                if ((uint)nx >= (uint)ownership.Width || (uint)ny >= (uint)ownership.Height)
                { hasBoundary = true; return; }
                int other = ny * ownership.Width + nx;
                if (ownership.Owners[other] != ownership.Owners[i]
                    || ownership.Compartments[other] != compartment) hasBoundary = true;
                if (ownership.Owners[other] >= 0 && ownership.Owners[other] != ownership.Owners[i])
                    hasFrontier = true;
            }

            Check(x - 1, y); Check(x + 1, y); Check(x, y - 1); Check(x, y + 1);
            // Frontier: where two different owners touch.
            if (hasFrontier) tangency.Add(new Point(x, y));
            // Only edges of extended coverage are collected as boundary; other compartment edges
            // show only as color changes.
            if (compartment == 4 && hasBoundary)
                boundary.Add(new Point(x, y));
            // Extended coverage cut off by the image edge.
            if (compartment == 4
                && (x == 0 || y == 0 || x == ownership.Width - 1 || y == ownership.Height - 1))
                partialFrontier.Add(new Point(x, y));
        }
        var compartmentColors = new[]
        {
            Scalar.Black, PrimaryCompartmentColor, CollarCompartmentColor, DistalCompartmentColor, ExtendedCompartmentColor,
        };
        // Draw order sets priority: unowned foreground first, then compartments from extended down
        // to primary, then the one-pixel extended boundary on top.
        DrawPointLayer(canvas, unownedForeground, ratioX, ratioY, pixelWidth, pixelHeight, DistalCompartmentColor, 105);
        for (int compartment = 4; compartment >= 1; compartment--)
            DrawPointLayer(canvas, compartmentPixels[compartment], ratioX, ratioY, pixelWidth, pixelHeight,
                compartmentColors[compartment], 85);
        DrawPointLayer(canvas, boundary, ratioX, ratioY, 1, 1, ExtendedCompartmentColor, 230);

        bool anyExtension = false;
        // Each cell with an extension gets an ellipse: a dark 4-pixel stroke under a light 2-pixel
        // stroke, so the outline shows against both light and dark pixels.
        foreach (var cell in ownership.Cells)
        {
            if (!cell.HasExtension) continue;
            anyExtension = true;
            var center = new OpenCvSharp.Point((int)Math.Round(cell.CenterX * ratioX), (int)Math.Round(cell.CenterY * ratioY));
            var axes = new OpenCvSharp.Size(Math.Max(1, (int)Math.Round(cell.RadiusX * ratioX)),
                Math.Max(1, (int)Math.Round(cell.RadiusY * ratioY)));
            Cv2.Ellipse(canvas, center, axes, 0, 0, 360, new Scalar(24, 24, 24), 4, LineTypes.AntiAlias);
            Cv2.Ellipse(canvas, center, axes, 0, 0, 360, ExtendedCompartmentColor, 2, LineTypes.AntiAlias);
        }
        // Frontier and image-edge markers are drawn only when at least one cell has an extension.
        if (anyExtension)
        {
            DrawPointLayer(canvas, tangency, ratioX, ratioY, 1, 1, Scalar.White, 180);
            DrawPointLayer(canvas, partialFrontier, ratioX, ratioY, pixelWidth, pixelHeight, new Scalar(0, 165, 255), 255);
        }

        if (drawCropRectangles && ownership.Cells.Count > 0)
            foreach (var cell in ownership.Cells)
            {
                // Crop rectangles use the crop bounds stored on each cell, each edge scaled and
                // rounded on its own.
                int left = (int)Math.Round(cell.CropLeft * ratioX);
                int top = (int)Math.Round(cell.CropTop * ratioY);
                int right = (int)Math.Round(cell.CropRight * ratioX);
                int bottom = (int)Math.Round(cell.CropBottom * ratioY);
                Cv2.Rectangle(canvas, new Rect(left, top, right - left, bottom - top),
                    Scalar.Gray, 1, LineTypes.Link8);
            }
        // Summaries and details are cleared even when there are no layers, so no results from an
        // earlier call remain.
        summaries?.Clear();
        details?.Clear();
        if (layers is null)
            return canvas;
        for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++)
        {
            var layer = layers[layerIndex];
            var grid = layer.GridOn(ownership.Width, ownership.Height);
            // A layer whose map is missing or smaller than its grid is skipped and gets no
            // summary.
            if (layer.Map is null || layer.Map.Length < grid.Size) continue;
            // Spots come from the recorded preview status when there is one, else from a fresh
            // detection over the layer's map(s).
            var spots = statuses?[layerIndex] is { } status
                ? ownership.GetSpotPreview(layer, grid, status)
                : layer.AdaptiveMaps is { Count: > 1 } adaptiveMaps
                ? ownership.GetSpots(adaptiveMaps, layer.MinArea, layer.MaxArea, layer.DenseSpots,
                    layer.IntensityPixels, layer.IntensityWidth, layer.IntensityHeight,
                    layer.HessianFilter, layer.SplitProminence, layer.SeedGrowth, grid, layer.PeakSplit, layer.Outline)
                : ownership.GetSpots(layer.Map, layer.MinArea, layer.MaxArea, layer.DenseSpots,
                    layer.IntensityPixels, layer.IntensityWidth, layer.IntensityHeight,
                    layer.HessianFilter, layer.SplitProminence, layer.SeedGrowth, grid, layer.PeakSplit, layer.Outline);
            // As in DrawMaskWithSizeMat, a layer on its own grid scales by canvas size over grid
            // size.
            float spotPixelWidth = grid.IsSameAsCells ? ratioX : (float)canvas.Width / grid.Width;
            float spotPixelHeight = grid.IsSameAsCells ? ratioY : (float)canvas.Height / grid.Height;
            int widthPixels = Math.Max(1, (int)Math.Ceiling(spotPixelWidth));
            int heightPixels = Math.Max(1, (int)Math.Ceiling(spotPixelHeight));
            var visibleScope = SpotCompartmentScopes.Effective(layer.Compartments);
            // Counts are indexed by CompartmentSlot and passed to the summary in order: primary,
            // collar, distal, extended, bounding.
            int[] visibleCounts = new int[5];
            foreach (var spot in spots)
                if (visibleScope.HasFlag(spot.Compartment)) visibleCounts[SegObject.CompartmentSlot(spot.Compartment)]++;
            int visibleTotal = visibleCounts[0] + visibleCounts[1] + visibleCounts[2]
                + visibleCounts[3] + visibleCounts[4];
            // Spot indices in the details run from 1 over visible spots only, and each detail's
            // total is the visible total.
            int ordinal = 0;
            foreach (var spot in spots)
                if (visibleScope.HasFlag(spot.Compartment))
                {
                    var pixels = new List<Point>(spot.Pixels.Length);
                    foreach (int p in spot.Pixels)
                        pixels.Add(new Point(p % grid.Width, p / grid.Width));
                    // One rectangle per grid point, at least two canvas pixels wide.
                    DrawPointLayer(canvas, pixels, spotPixelWidth, spotPixelHeight,
                        Math.Max(widthPixels, 2), Math.Max(heightPixels, 2), layer.Color, 230);
                    // When no intensity samples were measured, the area falls back to the spot's
                    // pixel count scaled to canvas pixels.
                    CalculateSpotPreviewIntensity(layer, spot.Pixels, grid.Width, grid.Height,
                        out double previewMean, out double previewTotal, out int previewIntensityCount);
                    // The object id comes from the owning cell, looked up by the spot's owner
                    // index.
                    details?.Add(new SpotPreviewDetail(layerIndex, ++ordinal, visibleTotal,
                        layer.Name, layer.Wavelength, (spot.X + 0.5) * spotPixelWidth,
                        (spot.Y + 0.5) * spotPixelHeight,
                        previewIntensityCount > 0 ? previewIntensityCount
                        : (int)Math.Round(spot.Pixels.Length * spotPixelWidth * spotPixelHeight),
                        previewMean, previewTotal, spot.Compartment,
                        spot.CompartmentPixels[1],
                        spot.CompartmentPixels[2],
                        spot.CompartmentPixels[3],
                        spot.CompartmentPixels[4],
                        ownership.Cells[spot.Owner].Object.ObjID));
                }
            summaries?.Add(new SpotPreviewSummary(layer.Name, layer.Wavelength,
                visibleCounts[0], visibleCounts[1], visibleCounts[2], visibleScope, layer.DenseSpots,
                visibleCounts[3], visibleCounts[4]));
        }
        return canvas;
    }

    // BGR values.
    public static readonly Scalar PrimaryCompartmentColor  = new(80,  220, 255); // light yellow
    public static readonly Scalar CollarCompartmentColor   = new(255,   0, 255); // magenta
    public static readonly Scalar DistalCompartmentColor   = new(255, 165,   0); // azure
    public static readonly Scalar CompartmentBoundaryColor = Scalar.White;

    // Default spot-layer colors, in row order.
    public static readonly Scalar[] SpotLayerPalette =
    [
        new Scalar(0,   255, 255), // yellow
        new Scalar(255,   0, 255), // magenta
        new Scalar(255, 255, 255), // white
        new Scalar(255, 255,   0), // cyan
        new Scalar(0,  140, 255), // orange
        new Scalar(80, 200, 120), // green
    ];
    public static readonly Scalar ExtendedCompartmentColor = new(205, 205, 205);

    public readonly record struct CellMaskPlaceholder;

    /// <summary>
    /// One spot channel to overlay: its foreground map(s), area bounds, display color and detection settings.
    /// </summary>
    public readonly record struct SpotLayer(
        byte[] Map, int MinArea, int MaxArea, Scalar Color, string Name = "Spots",
        int Wavelength = 0,
        SpotCompartmentScope Compartments = SpotCompartmentScope.Distal,
        bool DenseSpots = false,
        ushort[]? IntensityPixels = null, int IntensityWidth = 0, int IntensityHeight = 0,
        IReadOnlyList<byte[]>? AdaptiveMaps = null,
        HessianSpotFilter? HessianFilter = null,
        int SplitProminence = 0,
        SpotSeedGrowth? SeedGrowth = null,
        SpotGrid? Grid = null,
        SpotPeakSplitter? PeakSplit = null,
        SpotOutlineRefiner? Outline = null)
    {
        public byte[] Map { get; init; } = Map;
        public int MinArea { get; init; } = MinArea;
        public int MaxArea { get; init; } = MaxArea;
        public Scalar Color { get; init; } = Color;
        public string Name { get; init; } = Name;
        public int Wavelength { get; init; } = Wavelength;
        public SpotCompartmentScope Compartments { get; init; } = Compartments;
        public bool DenseSpots { get; init; } = DenseSpots;
        public ushort[]? IntensityPixels { get; init; } = IntensityPixels;
        public int IntensityWidth { get; init; } = IntensityWidth;
        public int IntensityHeight { get; init; } = IntensityHeight;
        public IReadOnlyList<byte[]>? AdaptiveMaps { get; init; } = AdaptiveMaps;
        public HessianSpotFilter? HessianFilter { get; init; } = HessianFilter;
        public int SplitProminence { get; init; } = SplitProminence;
        public SpotSeedGrowth? SeedGrowth { get; init; } = SeedGrowth;
        // The resolution this layer's masks were accumulated at; null means the cell grid.
        public SpotGrid? Grid { get; init; } = Grid;
        public SpotPeakSplitter? PeakSplit { get; init; } = PeakSplit;
        public SpotOutlineRefiner? Outline { get; init; } = Outline;

        /// <summary>The layer's grid, defaulting to the cell grid it was drawn over.</summary>
        public SpotGrid GridOn(int cellWidth, int cellHeight) =>
            Grid is null ? SpotGrid.SameAsCells(Math.Max(1, cellWidth), Math.Max(1, cellHeight))
            : (Grid.CellWidth == cellWidth && Grid.CellHeight == cellHeight) ? Grid
            : throw new InvalidOperationException(
                $"Spot layer {Name} is on a {Grid.Width}x{Grid.Height} grid that does not cover the {cellWidth}x{cellHeight} cell grid.");
    }

    /// <summary>
    /// Per-layer spot counts by assigned compartment, with the scope that was searched.
    /// </summary>
    public sealed record SpotPreviewSummary(
        string Name,
        int Wavelength,
        int PrimaryCount,
        int CollarCount,
        int DistalCount,
        SpotCompartmentScope SearchScope,
        bool DenseSpots = false,
        int ExtendedCount = 0,
        int BoundingCount = 0)
    {
        /// <summary>
        /// Sums all five counts; ExtendedCount and BoundingCount stay 0 unless set, as
        /// DrawOwnedMasks does.
        /// </summary>
        public int TotalCount => PrimaryCount + CollarCount + DistalCount + ExtendedCount + BoundingCount;
    }

    /// <summary>
    /// One drawn spot: its position on the canvas, area, intensity and per-compartment pixel split.
    /// </summary>
    public sealed record SpotPreviewDetail(
        int LayerIndex,
        int SpotIndex,
        int TotalCount,
        string Name,
        int Wavelength,
        double X,
        double Y,
        int AreaPixels,
        double MeanIntensity,
        double TotalIntensity,
        SpotCompartmentScope AssignedCompartment,
        int PrimaryPixels = 0,
        int CollarPixels = 0,
        int DistalPixels = 0,
        int ExtendedPixels = 0,
        int ObjectId = -1);

    /// <summary>
    /// Per-spot result of BuildSpotPreviewDetections: pixel indices on the layer grid, centroid in
    /// grid units, assigned compartment and per-compartment pixel counts.
    /// </summary>
    private sealed record SpotPreviewDetection(
        int LayerIndex,
        int[] PixelIndices,
        double CentroidX,
        double CentroidY,
        SpotCompartmentScope AssignedCompartment,
        int PrimaryPixels,
        int CollarPixels,
        int DistalPixels);
}
