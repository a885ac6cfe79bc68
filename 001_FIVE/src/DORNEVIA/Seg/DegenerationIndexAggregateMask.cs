/*
 * Builds a binary mask of dense foreground at DI resolution and measures how much of a detected
 * object falls inside it. Build scales every tuned size by the tuned 1.244 µm over the actual
 * microns per pixel, then runs its steps in a fixed order: MarkDenseRegion marks pixels whose
 * reflected window is more than 30 percent foreground, morphology reshapes that region, and
 * RemoveSmallComponents clears small 4-connected components. MarkDenseRegion keeps per-column
 * counts for a sliding band of rows and a prefix sum per row, so each pixel costs constant work.
 * AddForegroundRow and MarkWindowCounts do that per-row arithmetic with 256- or 128-bit vectors
 * and a scalar tail. MicronsPerDiPixel supplies the scale Build takes, and InsideFraction reads a
 * finished mask.
 */
using System;
using System.Buffers;
using System.Runtime.Intrinsics;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Mask for aggregated particulate debris, built from a local foreground-density criterion followed by
    /// morphology and a small-component filter. The dense-region criterion uses a running-sum window,
    /// which runs in linear time whatever the window size.
    /// </summary>
    internal static class DegenerationIndexAggregateMask
    {
        /// <summary>
        /// Resolution the sizes below were tuned at; Build divides it by the actual microns per
        /// pixel to get the factor every length is multiplied by, and every area by its square.
        /// </summary>
        internal const double TunedMicronsPerPixel = 1.244;
        const int TunedDensityWindow = 15;
        /// <summary>
        /// Fraction of the density window that must be foreground; MinimumDenseCount turns it into
        /// an integer count.
        /// </summary>
        const double MinimumDensity = 0.30;
        const int TunedOpeningDiameter = 21;
        const int TunedRimDiameter = 7;
        const int TunedMinimumArea = 600;
        internal const double MinimumInsideFraction = 0.50;

        /// <summary>
        /// Microns per DI pixel: the parent's pixel width scaled by the source image width over the DI width.
        /// NaN when the parent cannot supply a usable scale.
        /// </summary>
        internal static double MicronsPerDiPixel(FIVE.VelveRia.XDCE_Image xI, int sourceWidth, int diWidth)
        {
            var parent = xI?.Parent;
            if (parent == null) return Double.NaN;
            double pixelWidth;
            int imageWidth;
            try
            {
                // Reading these parent values can throw the exceptions caught below; any of them
                // makes the scale unknown (NaN) instead of failing the caller.
                pixelWidth = parent.PixelWidth_in_um;
                // Falls back to the source width when the parent carries no image width.
                imageWidth = parent.ImageWidth_in_Pixels > 0 ? parent.ImageWidth_in_Pixels : sourceWidth;
            }
            catch (Exception e) when (e is System.Collections.Generic.KeyNotFoundException or FormatException
                                            or InvalidCastException or OverflowException)
            {
                return Double.NaN;
            }
            if (!double.IsFinite(pixelWidth) || pixelWidth <= 0.0 || imageWidth <= 0 || diWidth <= 0)
                return Double.NaN;
            // Example: 0.311 µm pixels on a 2048-pixel-wide image shown at a DI width of 512 give
            // 0.311 × 2048 / 512 = 1.244 µm, the tuned resolution, so Build's scale is 1.
            return pixelWidth * imageWidth / diWidth;
        }

        /// <summary>
        /// Builds a DI-resolution mask with the scale-tuned local density, morphology, and small-component
        /// criteria above. A null result means the foreground is missing or smaller than width by height.
        /// </summary>
        internal static byte[] Build(byte[] foreground, int width, int height, double micronsPerPixel)
        {
            if (foreground == null || width <= 0 || height <= 0) return null;
            // checked makes an oversized image throw OverflowException instead of producing a
            // wrapped length.
            int length = checked(width * height);
            if (foreground.Length < length) return null;
            // Worked case: at 2.488 µm per pixel the scale is 0.5, so the window 7.5 rounds to 8
            // and becomes 9, the opening 10.5 rounds to 10 and becomes 11, the rim 3.5 rounds to 4
            // and becomes 5, and the area is 600 × 0.25 = 150. A NaN, infinite or non-positive
            // input keeps the tuned sizes.
            double scale = double.IsFinite(micronsPerPixel) && micronsPerPixel > 0.0
                ? TunedMicronsPerPixel / micronsPerPixel : 1.0;                            // 1 at the tuned resolution.
            int densityWindow = OddKernelSize(TunedDensityWindow * scale);                 //  15 px at the tuned resolution.
            int openingDiameter = OddKernelSize(TunedOpeningDiameter * scale);             //  21 px at the tuned resolution.
            int rimDiameter = OddKernelSize(TunedRimDiameter * scale);                     //   7 px at the tuned resolution.
            int minimumArea = Math.Max(1, (int)Math.Round(TunedMinimumArea * scale * scale)); // 600 px at the tuned resolution.

            var mask = new byte[length];                                                   // DI-resolution fill.
            // Every pixel of mask is written here with 0 or 1, so the later steps start from a
            // complete binary image.
            MarkDenseRegion(foreground, mask, width, height, densityWindow);
            BinaryEllipseMorphology.Open(mask, width, height, openingDiameter);            // strips thin tails.
            // Dilation reads and writes the same buffer. Opening must come first so narrow parts
            // are gone before the survivors are grown back.
            BinaryEllipseMorphology.Dilate(mask, mask, width, height, rimDiameter);        // restores the rim.
            CoreImageLoader.CoreLogicMath.FillEllipses(mask, width, height);               // fills internal holes.
            // Runs last, so pixels added by hole filling count toward each component's area.
            RemoveSmallComponents(mask, width, height, minimumArea);                       // removes small debris.
            return mask;
        }

        /// <summary>The criterion from Build, without the cleanup after it.</summary>
        internal static unsafe void MarkDenseRegion(byte[] foreground, byte[] region, int width, int height, int window)
        {
            if (width <= 0 || height <= 0) return;
            // The column counts are ushorts, so the window must fit in one.
            if (window > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(window), window,
                    "The density window is wider than a column count can hold.");

            // An odd window, as Build always passes, is exactly centred: 15 gives 7 pixels on each
            // side.
            int radius = window / 2;
            // Example: a 15 × 15 window has area 225, and the minimum count is 68, since 68/225 ≈
            // 0.302 is the first ratio above 0.30 (67/225 ≈ 0.298 is not).
            int minimumDenseCount = MinimumDenseCount(checked(window * window));

            // Per-column foreground counts under the window are updated row by row; each row's window sums
            // come from a prefix sum over the reflected columns. Borders reflect without repeating the edge.
            int[] reflectedRows = BorderReflect101Indices(width, radius);
            int[] reflectedCols = BorderReflect101Indices(height, radius);
            int paddedWidth = width + 2 * radius;
            // Rented arrays may be longer than requested and hold old data; the finally block
            // returns both even when a step throws.
            var columnCounts = ArrayPool<ushort>.Shared.Rent(width);
            var prefix = ArrayPool<int>.Shared.Rent(paddedWidth + 1);
            try
            {
                fixed (byte* fg = foreground)
                fixed (ushort* counts = columnCounts)
                fixed (int* sum = prefix)
                fixed (byte* dense = region)
                {
                    // Pooled memory is not zeroed, so the counts are cleared before the first band
                    // is added.
                    new Span<ushort>(counts, width).Clear();
                    // The first band is padded rows 0 to window - 1, which after reflection are
                    // the rows centred on image row 0.
                    for (int row = 0; row < window; row++)
                        AddForegroundRow(counts, fg + reflectedCols[row] * width, width, false);

                    for (int imageRow = 0; imageRow < height; imageRow++)
                    {
                        // Moving down one row adds the padded row entering at the bottom and
                        // removes the one leaving at the top; each removed row was added earlier,
                        // so no count goes below zero.
                        if (imageRow > 0)
                        {
                            AddForegroundRow(counts, fg + reflectedCols[imageRow + window - 1] * width, width, false);
                            AddForegroundRow(counts, fg + reflectedCols[imageRow - 1] * width, width, true);
                        }

                        // sum[k] holds the total of the first k padded column counts, with the
                        // left reflection, the image columns and the right reflection laid end to
                        // end, so any window total is one subtraction.
                        int running = 0;
                        sum[0] = 0;
                        for (int c = 0; c < radius; c++)
                        { running += counts[reflectedRows[c]]; sum[c + 1] = running; }
                        for (int col = 0; col < width; col++)
                        { running += counts[col]; sum[radius + col + 1] = running; }
                        for (int c = radius + width; c < paddedWidth; c++)
                        { running += counts[reflectedRows[c]]; sum[c + 1] = running; }

                        // For image column x, sum[x + window] - sum[x] covers padded columns x to
                        // x + window - 1, which are image columns x - radius to x + radius.
                        MarkWindowCounts(sum, window, dense + imageRow * width, width, minimumDenseCount);
                    }
                }
            }
            finally
            {
                ArrayPool<ushort>.Shared.Return(columnCounts);
                ArrayPool<int>.Shared.Return(prefix);
            }
        }

        /// <summary>
        /// Returns the smallest count that passes the density test, or area + 1 when none does, so
        /// window totals are compared with &gt;= instead of dividing per pixel.
        /// </summary>
        static int MinimumDenseCount(int area)
        {
            // Test every count with exactly the comparison above: float(count / area) > 0.30f. A single
            // division can decide differently when it lands on the other side of the rounding boundary.
            double inverseArea = 1.0 / area;
            var fraction = (float)MinimumDensity;
            for (int count = 0; count <= area; count++)
                if ((float)(count * inverseArea) > fraction)
                    return count;
            return area + 1;
        }

        /// <summary>
        /// Maps each padded position (output - radius) back into 0..length - 1 by reflecting about
        /// the edge pixels without repeating them. Example: length 5 and radius 2 give
        /// 2,1,0,1,2,3,4,3,2. The while loop keeps reflecting when radius exceeds length.
        /// </summary>
        static int[] BorderReflect101Indices(int length, int radius)
        {
            var indices = new int[length + 2 * radius];
            for (int output = 0; output < indices.Length; output++)
            {
                int index = output - radius;
                // With one element the two reflection formulas send -1 and 1 onto each other and
                // never reach 0, so that case is answered directly.
                if (length == 1)
                {
                    indices[output] = 0;
                    continue;
                }

                while (index < 0 || index >= length)
                    index = index < 0 ? -index : 2 * length - index - 2;
                indices[output] = index;
            }
            return indices;
        }

        /// <summary>
        /// Adds one row's occupancy to the per-column counts in place, or removes it when subtract
        /// is set; counts needs room for width entries.
        /// </summary>
        static unsafe void AddForegroundRow(ushort* counts, byte* row, int width, bool subtract)
        {
            int x = 0;
            // Any nonzero DI pixel counts as one, so the min is the conversion. Rows walk in vector chunks
            // and the scalar loop takes the tail; all paths produce the same integer counts.
            if (Vector256.IsHardwareAccelerated)
            {
                var one = Vector256.Create((byte)1);
                // Each pass takes 32 bytes, widens them into two 16-lane ushort vectors for the
                // low and high halves, and updates the 32 counts starting at x.
                for (; x <= width - Vector256<byte>.Count; x += Vector256<byte>.Count)
                {
                    (Vector256<ushort> occupied, Vector256<ushort> occupiedHigh)
                        = Vector256.Widen(Vector256.Min(Vector256.Load(row + x), one));
                    ushort* cell = counts + x;
                    Vector256<ushort> total = Vector256.Load(cell);
                    Vector256<ushort> totalHigh = Vector256.Load(cell + Vector256<ushort>.Count);
                    Vector256.Store(subtract ? total - occupied : total + occupied, cell);
                    Vector256.Store(
                        subtract ? totalHigh - occupiedHigh : totalHigh + occupiedHigh,
                        cell + Vector256<ushort>.Count);
                }
            }
            // Starts at the x where the 256-bit loop stopped, or at 0 when that loop did not run;
            // the scalar loop then finishes the row.
            if (Vector128.IsHardwareAccelerated)
            {
                var one = Vector128.Create((byte)1);
                for (; x <= width - Vector128<byte>.Count; x += Vector128<byte>.Count)
                {
                    (Vector128<ushort> occupied, Vector128<ushort> occupiedHigh)
                        = Vector128.Widen(Vector128.Min(Vector128.Load(row + x), one));
                    ushort* cell = counts + x;
                    Vector128<ushort> total = Vector128.Load(cell);
                    Vector128<ushort> totalHigh = Vector128.Load(cell + Vector128<ushort>.Count);
                    Vector128.Store(subtract ? total - occupied : total + occupied, cell);
                    Vector128.Store(
                        subtract ? totalHigh - occupiedHigh : totalHigh + occupiedHigh,
                        cell + Vector128<ushort>.Count);
                }
            }
            for (; x < width; x++)
            {
                if (row[x] == 0) continue;
                counts[x] = subtract ? (ushort)(counts[x] - 1) : (ushort)(counts[x] + 1);
            }
        }

        /// <summary>
        /// Writes 1 or 0 for each of width pixels in one row, comparing prefix[x + window] -
        /// prefix[x] with minimumCount.
        /// </summary>
        static unsafe void MarkWindowCounts(
            int* prefix, int window, byte* region, int width, int minimumCount)
        {
            int x = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                var minimum = Vector256.Create(minimumCount);
                var one = Vector256.Create((byte)1);
                int group = Vector256<int>.Count;
                // Each pass covers 32 pixels as four groups of 8 int totals. The compares give
                // all-ones or zero lanes, two narrowings pack them into bytes in pixel order, and
                // the & with one turns 0xFF into 1.
                for (; x <= width - Vector256<byte>.Count; x += Vector256<byte>.Count)
                {
                    int* start = prefix + x;
                    int* end = start + window;
                    var a = Vector256.GreaterThanOrEqual(Vector256.Load(end)
                        - Vector256.Load(start), minimum);
                    var b = Vector256.GreaterThanOrEqual(Vector256.Load(end + group)
                        - Vector256.Load(start + group), minimum);
                    var c = Vector256.GreaterThanOrEqual(Vector256.Load(end + 2 * group)
                        - Vector256.Load(start + 2 * group), minimum);
                    var d = Vector256.GreaterThanOrEqual(Vector256.Load(end + 3 * group)
                        - Vector256.Load(start + 3 * group), minimum);
                    Vector256.Store(Vector256.AsByte(Vector256.Narrow(
                        Vector256.Narrow(a, b), Vector256.Narrow(c, d))) & one, region + x);
                }
            }
            if (Vector128.IsHardwareAccelerated)
            {
                var minimum = Vector128.Create(minimumCount);
                var one = Vector128.Create((byte)1);
                int group = Vector128<int>.Count;
                // Same packing as above with 16 pixels per pass, as four groups of 4 ints.
                for (; x <= width - Vector128<byte>.Count; x += Vector128<byte>.Count)
                {
                    int* start = prefix + x;
                    int* end = start + window;
                    var a = Vector128.GreaterThanOrEqual(Vector128.Load(end)
                        - Vector128.Load(start), minimum);
                    var b = Vector128.GreaterThanOrEqual(Vector128.Load(end + group)
                        - Vector128.Load(start + group), minimum);
                    var c = Vector128.GreaterThanOrEqual(Vector128.Load(end + 2 * group)
                        - Vector128.Load(start + 2 * group), minimum);
                    var d = Vector128.GreaterThanOrEqual(Vector128.Load(end + 3 * group)
                        - Vector128.Load(start + 3 * group), minimum);
                    Vector128.Store(Vector128.AsByte(Vector128.Narrow(
                        Vector128.Narrow(a, b), Vector128.Narrow(c, d))) & one, region + x);
                }
            }
            for (; x < width; x++)
                region[x] = (byte)(prefix[x + window] - prefix[x] >= minimumCount ? 1 : 0);
        }

        /// <summary>
        /// Fraction of a detected object's points that fall inside a mask; points outside the image count as outside.
        /// </summary>
        internal static double InsideFraction(SegObject obj, byte[] mask, int width, int height)
        {
            var points = obj.AsSpan();
            // An object with no points yields 0 instead of dividing by zero.
            if (points.Length == 0) return 0.0;
            int inside = 0;
            // Casting to uint turns a negative coordinate into a huge value, so one comparison
            // rejects both sides; rejected points still count in the denominator. Example: 10
            // points with 6 on set pixels give 0.6.
            foreach (FIVE.Geometry.Point p in points)
                if ((uint)p.X < (uint)width && (uint)p.Y < (uint)height && mask[p.Y * width + p.X] != 0)
                    inside++;
            return (double)inside / points.Length;
        }

        /// <summary>
        /// Clears each 4-connected component smaller than minimumArea and rewrites every surviving
        /// foreground pixel as 1. Runs of nonzero pixels are found row by row, runs that share a
        /// column with a run in the row above are merged in a union-find, and a second pass fills
        /// each run from its root's total area.
        /// </summary>
        internal static void RemoveSmallComponents(byte[] mask, int width, int height, int minimumArea)
        {
            if (checked(width * height) == 0) return;

            // Runs in a row are separated by background, so a row holds at most (width + 1) / 2 runs.
            int runCapacity = checked(height * ((width + 1) / 2));
            var runStarts = ArrayPool<int>.Shared.Rent(runCapacity);
            var rowEnds = ArrayPool<int>.Shared.Rent(runCapacity);
            var parent = ArrayPool<int>.Shared.Rent(runCapacity);
            var area = ArrayPool<long>.Shared.Rent(runCapacity);
            var rowStart = ArrayPool<int>.Shared.Rent(height + 1);
            try
            {
                int runs = 0;
                for (int row = 0; row < height; row++)
                {
                    // rowStart records each row's first run index, so a row's runs form a
                    // contiguous left-to-right range; rowStart[height] closes the last range.
                    rowStart[row] = runs;
                    var line = new ReadOnlySpan<byte>(mask, row * width, width);
                    // Each run is found by its first foreground pixel and the first background pixel after it.
                    for (int start = 0; start < width;)
                    {
                        int offset = line[start..].IndexOfAnyExcept((byte)0);
                        if (offset < 0) break;
                        int runStart = start + offset;
                        int spread = line[runStart..].IndexOf((byte)0);
                        // runEnd is exclusive: a run that reaches the right edge ends at width.
                        int runEnd = spread < 0 ? width : runStart + spread;

                        runStarts[runs] = runStart;
                        rowEnds[runs] = runEnd;
                        parent[runs] = runs;
                        area[runs] = runEnd - runStart;
                        runs++;
                        start = runEnd;
                    }

                    if (row != 0)
                    {
                        // Walk the previous and current row's runs together, joining those that overlap.
                        int b = rowStart[row - 1], bEnd = rowStart[row];
                        int o = rowStart[row], oEnd = runs;
                        while (b < bEnd && o < oEnd)
                        {
                            // Half-open runs overlap only if they share a column, so diagonal
                            // contact does not join them: [2,5) above [5,8) stays separate, which
                            // gives 4-connectivity.
                            if (runStarts[b] < rowEnds[o] && runStarts[o] < rowEnds[b])
                                UnionRuns(parent, area, b, o);
                            // The run that ends first cannot overlap any later run in the other
                            // row, so it is the one advanced; equal ends advance both, keeping the
                            // merge linear in the two rows' run counts.
                            if (rowEnds[b] < rowEnds[o]) b++;
                            else if (rowEnds[o] < rowEnds[b]) o++;
                            else
                            {
                                b++;
                                o++;
                            }
                        }
                    }
                }

                rowStart[height] = runs;
                // Filling waits until every union is done, because only a root's area holds the
                // full component total.
                for (int row = 0; row < height; row++)
                {
                    int rowStart1 = row * width;
                    for (int run = rowStart[row]; run < rowStart[row + 1]; run++)
                    {
                        byte component = (byte)(area[FindRun(parent, run)] >= minimumArea ? 1 : 0);
                        new Span<byte>(mask, rowStart1 + runStarts[run], rowEnds[run] - runStarts[run]).Fill(component);
                    }
                }
            }
            finally
            {
                ArrayPool<int>.Shared.Return(runStarts);
                ArrayPool<int>.Shared.Return(rowEnds);
                ArrayPool<int>.Shared.Return(parent);
                ArrayPool<long>.Shared.Return(area);
                ArrayPool<int>.Shared.Return(rowStart);
            }
        }

        /// <summary>
        /// Returns the root of run's set, pointing each visited entry at its grandparent on the way
        /// so later lookups are shorter.
        /// </summary>
        static int FindRun(int[] parent, int run)
        {
            while (parent[run] != run)
            {
                parent[run] = parent[parent[run]];
                run = parent[run];
            }
            return run;
        }

        /// <summary>
        /// The lower index becomes the root and takes the other root's area, so only root entries
        /// hold component totals.
        /// </summary>
        static void UnionRuns(int[] parent, long[] area, int a, int b)
        {
            int ra = FindRun(parent, a);
            int rb = FindRun(parent, b);
            if (ra == rb) return;
            int root = Math.Min(ra, rb);
            int child = Math.Max(ra, rb);
            parent[child] = root;
            area[root] += area[child];
        }

        /// <summary>
        /// Rounds to nearest with halves to even, raises the result to at least 1, and bumps an
        /// even result up by one. Example: 12.5 rounds to 12 and becomes 13; 0.3 becomes 1.
        /// </summary>
        static int OddKernelSize(double size)
        {
            int rounded = Math.Max(1, (int)Math.Round(size));
            return (rounded & 1) == 1 ? rounded : rounded + 1;
        }
    }
}
