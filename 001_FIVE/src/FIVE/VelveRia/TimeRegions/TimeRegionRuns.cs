/*
 * Turns region outlines into per-row pixel runs and caches whole-figure rasters keyed by each
 * region's drift. Raster fills a circle, ellipse, line or polygon as runs on the image grid. Each
 * TimeRegionRuns computes its pixel count and a moment-based centre, axis lengths and angle as
 * soon as it is built. Occupied merges several regions' runs into sorted, disjoint intervals per
 * row, and Exclude uses those intervals to cut pixels out of another shape. The cache builds
 * regions and collars through Raster, Occupied and Exclude. Under one lock it either reuses a
 * figure at identical drift or shifts an already built figure by a whole-pixel offset.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// A raster shape expressed as runs of contiguous pixels: exactly the active cells, nothing else.
/// </summary>
internal sealed class TimeRegionRuns
{
    internal TimeRegionRun[] Runs { get; }
    /// <summary>
    /// Total pixels over all runs, summed in the constructor; zero for an empty shape.
    /// </summary>
    internal int Count { get; }
    internal TimeRegionPixelShape Shape { get; }

    /// <summary>
    /// Keeps the array reference itself, so Count and Shape describe the runs as they were when
    /// this instance was constructed.
    /// </summary>
    internal TimeRegionRuns(TimeRegionRun[] runs)
    {
        Runs = runs;
        if (runs.Length == 0)
        {
            // An empty shape has a NaN centre, zero width and height, and no angle.
            Shape = new TimeRegionPixelShape(double.NaN, double.NaN, 0, 0, null);
            return;
        }
        // Exact polygon-as-covered moments, computed incrementally per run: anchor at the first
        // run's pixel centre, so the raw moment sums stay small and the integer areas exact.
        int anchorX = runs[0].X, anchorY = runs[0].Y;
        double s0 = 0, sx = 0, sx2 = 0, sy = 0, sy2 = 0, sxy = 0;
        foreach (TimeRegionRun run in runs)
        {
            int k = run.Length;
            Count += k;
            double dx = run.X - anchorX, dy = run.Y - anchorY;
            // A run of k pixels covers columns dx to dx+k-1. So sumT/2 is the sum of the offsets
            // 0..k-1, and sumT2/6 is the sum of their squares. Every pixel in the run shares the
            // same dy, so the y sums need no series.
            double sumT = (double)k * (k - 1);
            double sumT2 = sumT * (2 * k - 1);
            double dsx = k * dx + sumT / 2;
            s0 += k;
            sx += dsx;
            sx2 += k * dx * dx + dx * sumT + sumT2 / 6;
            sy += k * dy;
            sy2 += k * dy * dy;
            sxy += dsx * dy;
        }
        // Example: a single run of 3 pixels gives s0=3, sx=3 and sx2=5, so xBar=1 and
        // mu20=5/3-1=2/3, while mu02 and mu11 are 0.
        double xBar = sx / s0, yBar = sy / s0;
        // Rounding can push a variance slightly below zero, so it is clamped before any square
        // root.
        double mu20 = Math.Max(0, sx2 / s0 - xBar * xBar);
        double mu02 = Math.Max(0, sy2 / s0 - yBar * yBar);
        double mu11 = sxy / s0 - xBar * yBar;
        double diff = mu20 - mu02;
        double sqrt = Math.Sqrt(diff * diff + 4 * mu11 * mu11);
        double trace = mu20 + mu02;
        // The eigenvalues of the covariance matrix are (trace±sqrt)/2. Width and height are twice
        // their square roots, so the 3-pixel run gives width 2·√(2/3)≈1.63 and height 0.
        double width = 2 * Math.Sqrt(Math.Max(0, (trace + sqrt) / 2));
        double height = 2 * Math.Sqrt(Math.Max(0, (trace - sqrt) / 2));
        // Half of atan2, converted to degrees, is the major axis direction. When the two
        // eigenvalues are effectively equal the orientation is undefined, so the angle is null.
        double? angle = sqrt > 1e-12 * Math.Max(1, trace)
            ? Math.Atan2(2 * mu11, diff) * 90 / Math.PI
            : null;
        // The centre is moved back by the anchor, in the same integer column and row indexing as
        // the runs.
        Shape = new TimeRegionPixelShape(anchorX + xBar, anchorY + yBar, width, height, angle);
    }

    /// <summary>The pixels covered by the shape on the image grid.</summary>
    internal static TimeRegionRuns Raster(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> vertices,
        int width, int height)
    {
        List<TimeRegionRun> runs = new();
        // No image area or too few vertices yields an empty shape rather than an exception.
        if (width <= 0 || height <= 0 || vertices.Count < TimeRegionGeometry.MinimumPoints(shape))
            return new TimeRegionRuns(runs.ToArray());
        switch (shape)
        {
            case TimeRegionShape.Circle or TimeRegionShape.Ellipse:
            {
                double cx, cy, a, b, rotation =
                    0;
                if (shape == TimeRegionShape.Circle)
                {
                    (cx, cy, double r1, double r2) = TimeRegionGeometry.Radii(shape, vertices);
                    a = r1;
                    b = r2;
                }
                else
                    (cx, cy, a, b, rotation) = TimeRegionGeometry.EllipseAxes(vertices);
                // A zero or negative semi-axis would divide by zero below, so such shapes are
                // empty.
                if (a <= 0 || b <= 0)
                    return new TimeRegionRuns(runs.ToArray());
                // Scanline stabbing by the exact extent equation: the half-chord of each centre row
                // from the shape's own implicit equation, no polygon and no mask.
                if (rotation == 0)
                {
                    // Only rows whose centre y+0.5 can fall within b of cy are scanned, clamped to
                    // the image.
                    int top = Math.Max(0, (int)Math.Floor(cy - b - 0.5));
                    int bottom = Math.Min(height - 1, (int)Math.Ceiling(cy + b - 0.5));
                    for (int y = top; y <= bottom; y++)
                    {
                        // t is the row centre's offset in units of the vertical semi-axis; |t|>1
                        // means the row misses the shape.
                        double t = (y + 0.5 - cy) / b;
                        if (t * t > 1) continue;
                        double half = a * Math.Sqrt(1 - t * t);
                        // Columns whose centre x+0.5 lies in [cx-half, cx+half] are kept. Example:
                        // cx=cy=5 and a=b=2 at row 4 give t=-0.25 and half≈1.936, so columns
                        // ceil(2.564)=3 to floor(6.436)=6 are kept.
                        Emit(y, Math.Max(0, (int)Math.Ceiling(cx - half - 0.5)),
                            Math.Min(width - 1, (int)Math.Floor(cx + half - 0.5)), runs);
                    }
                }
                else
                {
                    // Solves the rotated implicit equation u²/a²+v²/b²=1 for x on each row centre.
                    // This gives a quadratic q·x²+lin·x+konst=0 in the offset from cx.
                    double co = Math.Cos(rotation), si = Math.Sin(rotation);
                    double A = 1 / (a * a), B = 1 / (b * b);
                    double q = co * co * A + si * si * B;
                    // reach is the rotated ellipse's half-height, which bounds the rows to scan.
                    double reach = Math.Sqrt(a * a * si * si + b * b * co * co);
                    int top = Math.Max(0, (int)Math.Floor(cy - reach - 0.5));
                    int bottom = Math.Min(height - 1, (int)Math.Ceiling(cy + reach - 0.5));
                    for (int y = top; y <= bottom; y++)
                    {
                        double dy = y + 0.5 - cy;
                        double lin = 2 * dy * si * co * (A - B);
                        double konst = dy * dy * (si * si * A + co * co * B) - 1;
                        // A negative discriminant means the row centre passes outside the ellipse.
                        double det = lin * lin - 4 * q * konst;
                        if (det < 0) continue;
                        double root = Math.Sqrt(det);
                        // q is a sum of positive terms, so x0 is the left crossing and x1 the
                        // right.
                        double x0 = (-lin - root) / (2 * q), x1 = (-lin + root) / (2 * q);
                        Emit(y, Math.Max(0, (int)Math.Ceiling(cx + x0 - 0.5)),
                            Math.Min(width - 1, (int)Math.Floor(cx + x1 - 0.5)), runs);
                    }
                }
                break;
            }
            case TimeRegionShape.Line:
            {
                // A line has no interior, so its thin outline rides the polyline rasteriser.
                foreach (int offset in TimeRegionGeometry.CollectPixelOffsets(shape, vertices, width, height, width))
                {
                    // Offsets use width as the row stride. Consecutive offsets on the same row
                    // that continue the previous run extend it instead of adding a run.
                    int y = offset / width, x = offset - y * width;
                    if (runs.Count > 0)
                    {
                        TimeRegionRun last = runs[^1];
                        if (last.Y == y && last.X + last.Length == x) { runs[^1] = last with { Length = last.Length + 1 }; continue; }
                    }
                    runs.Add(new TimeRegionRun(y, x, 1));
                }
                break;
            }
            default:
            {
                // Scanline polygon fill at pixel centres, crossing edge by the half-open convention
                // so abutting rings neither overlap nor leave a gap.
                double minY = double.MaxValue, maxY = double.MinValue;
                foreach (TimeRegionPoint v in vertices)
                {
                    minY = Math.Min(minY, v.Y);
                    maxY = Math.Max(maxY, v.Y);
                }
                // Rows are scanned only between the vertices' extreme y values, clamped to the
                // image.
                int top = Math.Max(0, (int)Math.Floor(minY - 0.5));
                int bottom = Math.Min(height - 1, (int)Math.Ceiling(maxY - 0.5));
                List<double> crossings = new(vertices.Count);
                for (int y = top; y <= bottom; y++)
                {
                    double scan = y + 0.5;
                    crossings.Clear();
                    for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
                    {
                        TimeRegionPoint a = vertices[i], b = vertices[j];
                        // An edge counts only when exactly one endpoint is at or below the
                        // scanline. Horizontal edges never count, and a vertex on the line counts
                        // once.
                        if ((a.Y <= scan) != (b.Y <= scan))
                            crossings.Add(a.X + (scan - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                    }
                    crossings.Sort();
                    // Sorted crossings pair up by the even-odd rule. A pixel is filled when its
                    // centre is at or right of the left crossing and strictly left of the right
                    // one. Example: crossings 2.0 and 5.0 fill columns 2 to 4.
                    for (int k = 0; k + 1 < crossings.Count; k += 2)
                        Emit(y, Math.Max(0, (int)Math.Ceiling(crossings[k] - 0.5)),
                            Math.Min(width - 1, (int)Math.Ceiling(crossings[k + 1] - 0.5) - 1), runs);
                }
                break;
            }
        }
        return new TimeRegionRuns(runs.ToArray());
    }

    /// <summary>The pixels owned by any of the given shapes, sorted into disjoint runs per row.</summary>
    internal static Dictionary<int, List<TimeRegionRun>> Occupied(
        IReadOnlyList<TimeRegionRuns> regions)
    {
        Dictionary<int, List<TimeRegionRun>> byRow = new();
        foreach (TimeRegionRuns region in regions)
            foreach (TimeRegionRun run in region.Runs)
            {
                if (!byRow.TryGetValue(run.Y, out List<TimeRegionRun>? row))
                    byRow.Add(run.Y, row = new List<TimeRegionRun>());
                row.Add(run);
            }
        foreach (List<TimeRegionRun> row in byRow.Values)
        {
            // Sorting pixels turns "belongs to any region" into one interval merge per row,
            // instead of a set probe per candidate pixel.
            row.Sort((a, b) => a.X.CompareTo(b.X));
            // Runs are compacted in place: count is the number of merged runs written so far at
            // the front of the list.
            int count = 0;
            for (int i = 0; i < row.Count; i++)
            {
                TimeRegionRun run = row[i];
                if (count > 0)
                {
                    int end = row[count - 1].X + row[count - 1].Length;
                    // Overlapping or touching runs merge. Example: X=2,Length=3 ends at 5, so
                    // X=5,Length=2 joins it as X=2,Length=5.
                    if (run.X <= end)
                    {
                        TimeRegionRun previous = row[count - 1];
                        row[count - 1] = previous with
                        {
                            Length = Math.Max(previous.X + previous.Length, run.X + run.Length) - previous.X
                        };
                        continue;
                    }
                }
                row[count++] = run;
            }
            // Drops the leftover slots past the compacted runs.
            if (count < row.Count) row.RemoveRange(count, row.Count - count);
        }
        return byRow;
    }

    /// <summary>This outer shape with every pixel of an inner shape cut away.</summary>
    internal TimeRegionRuns Exclude(Dictionary<int, List<TimeRegionRun>> occupied)
    {
        // Each row of occupied must be sorted and disjoint, as Occupied produces. The early break
        // below depends on that order.
        List<TimeRegionRun> kept = new();
        foreach (TimeRegionRun outer in Runs)
        {
            int start = outer.X, end = outer.X + outer.Length;
            if (occupied.TryGetValue(outer.Y, out List<TimeRegionRun>? cuts))
                foreach (TimeRegionRun cut in cuts)
                {
                    if (cut.X + cut.Length <= start) continue;
                    // Cuts are sorted, so once one starts at or after this run's end no later cut
                    // can touch it.
                    if (cut.X >= end) break;
                    // The gap before this cut survives.
                    if (cut.X > start) kept.Add(new TimeRegionRun(outer.Y, start, cut.X - start));
                    start = Math.Max(start, cut.X + cut.Length);
                    if (start >= end) break;
                }
            // Example: an outer run over columns 0–9 with cuts [2,4) and [6,7) keeps [0,2), [4,6)
            // and [7,10).
            if (start < end) kept.Add(new TimeRegionRun(outer.Y, start, end - start));
        }
        return new TimeRegionRuns(kept.ToArray());
    }

    private static void Emit(int y, int x, int end, List<TimeRegionRun> runs)
    {
        // end is inclusive, and a reversed range emits nothing, which covers rows where rounding
        // leaves no pixel centre inside.
        if (end >= x) runs.Add(new TimeRegionRun(y, x, end - x + 1));
    }
}

/// <summary>
/// The rasterised regions and their collars at one drift, with the bounds of the whole figure
/// and the whole-pixel offset at which the figure is stamped.
/// </summary>
internal sealed record TimeRegionFieldRaster(
    TimeRegionRuns[] Regions, TimeRegionRuns[] Collars,
    double MinX, double MinY, double MaxX, double MaxY,
    int OffsetX = 0, int OffsetY = 0);

/// <summary>
/// Figure rasters shared across the batch. Frames that land on the same drift reuse one build,
/// and a drift that moves every region by the same whole number of pixels reuses a built figure
/// at an offset.
/// </summary>
internal sealed class TimeRegionGeometryCache(
    IReadOnlyList<TimeRegion> regions, double collar)
{
    /// <summary>
    /// Guards _entries; Clear takes the same lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Entry> _entries = new();

    /// <summary>
    /// Diagnostic counts of fresh builds, exact reuses and offset reuses, updated with Interlocked.
    /// </summary>
    internal int Builds, Reuses, Translations;

    /// <summary>
    /// rows is indexed [region, time], and a cached figure matches only when width, height and
    /// every region's drift are equal.
    /// </summary>
    internal TimeRegionFieldRaster Get(TimeRegionRow[,] rows, int time, int width, int height)
    {
        Entry? entry = null;
        lock (_gate)
        {
            foreach (Entry candidate in _entries)
            {
                if (candidate.Width != width || candidate.Height != height) continue;
                bool same = true;
                for (int r = 0; r < regions.Count; r++)
                    if (candidate.Dx[r] != rows[r, time].DriftX ||
                        candidate.Dy[r] != rows[r, time].DriftY) { same = false; break; }
                if (same)
                {
                    Interlocked.Increment(ref Reuses);
                    entry = candidate;
                    break;
                }
                // Drift that moved by the same whole number of pixels in every region leaves every
                // shape and collar unchanged, so an already built figure is reused at an offset.
                if (candidate.Value.IsValueCreated
                    && TryTranslation(candidate, rows, time, width, height, out TimeRegionFieldRaster raster))
                {
                    // Only figures already built are tried, because TryTranslation reads the Lazy
                    // value and would otherwise build it while the lock is held. The shifted
                    // record is returned without adding an entry.
                    Interlocked.Increment(ref Translations);
                    return raster;
                }
            }
            if (entry == null)
            {
                // These arrays belong to the new entry and are captured by its build closure.
                double[] dx = new double[regions.Count];
                double[] dy = new double[regions.Count];
                for (int r = 0; r < regions.Count; r++)
                {
                    dx[r] = rows[r, time].DriftX;
                    dy[r] = rows[r, time].DriftY;
                }
                // The Lazy defers the build, and its default thread-safe mode lets concurrent
                // callers of one entry wait for a single build.
                entry = new(width, height, dx, dy,
                    new Lazy<TimeRegionFieldRaster>(() => Build(dx, dy, width, height)));
                _entries.Add(entry);
                // At most 32 entries are kept; the oldest inserted one is dropped first.
                if (_entries.Count > 32)
                    _entries.RemoveAt(0);
            }
        }
        // The build, if still pending, runs here outside the lock, so other drifts can be looked
        // up meanwhile.
        return entry.Value.Value;
    }

    /// <summary>
    /// The cached figure is valid at another drift when the drift moved by the same whole number
    /// of image pixels in every region, and the figure stays at least a pixel inside the image
    /// both before and after the shift.
    /// </summary>
    private bool TryTranslation(Entry entry, TimeRegionRow[,] rows, int time,
        int width, int height, out TimeRegionFieldRaster translated)
    {
        translated = null!;
        double translateX = 0, translateY = 0;
        for (int r = 0; r < regions.Count; r++)
        {
            TimeRegion region = regions[r];
            // Drift is in the region's own image units. It is scaled to raster pixels, or left
            // unscaled when the region has no positive image size.
            double scaleX = region.ImageWidth > 0 && region.ImageHeight > 0
                ? (double)width / region.ImageWidth
                : 1;
            double scaleY = region.ImageWidth > 0 && region.ImageHeight > 0
                ? (double)height / region.ImageHeight
                : 1;
            double deltaX = (rows[r, time].DriftX - entry.Dx[r]) * scaleX;
            double deltaY = (rows[r, time].DriftY - entry.Dy[r]) * scaleY;
            // The first region's delta becomes the reference, and every region must equal it. A
            // NaN delta fails the comparison even for the first region.
            if (r == 0)
            {
                translateX = deltaX;
                translateY = deltaY;
            }
            // Example: a drift change of 0.5 with region width 1000 and raster width 2000 is a
            // 1-pixel shift and is accepted. With raster width 1500 it is 0.75 and is rejected.
            if (deltaX != translateX || deltaY != translateY || !double.IsFinite(deltaX)
                || !double.IsFinite(deltaY) || deltaX != Math.Truncate(deltaX)
                || deltaY != Math.Truncate(deltaY))
                return false;
        }
        TimeRegionFieldRaster cached = entry.Value.Value;
        // Rasters are clamped to the image. Requiring the figure to stay at least a pixel inside
        // before and after the shift means no clipped pixels appear or vanish.
        if (cached.MinX < 1 || cached.MinY < 1 || cached.MaxX > width - 1 || cached.MaxY > height - 1
            || cached.MinX + translateX < 1 || cached.MinY + translateY < 1
            || cached.MaxX + translateX > width - 1 || cached.MaxY + translateY > height - 1)
            return false;
        // The bounds check keeps the whole-number shift within the image, so the int casts do not
        // lose it.
        translated = cached with { OffsetX = (int)translateX, OffsetY = (int)translateY };
        return true;
    }

    private TimeRegionFieldRaster Build(double[] dx, double[] dy, int width, int height)
    {
        Interlocked.Increment(ref Builds);
        TimeRegionRuns[] regionRuns = new TimeRegionRuns[regions.Count];
        TimeRegionRuns[] collarRuns = new TimeRegionRuns[regions.Count];
        List<TimeRegionPoint>[] outers = new List<TimeRegionPoint>[regions.Count];
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (int r = 0; r < regions.Count; r++)
        {
            // Drift is applied in the region's own coordinates before VerticesFor produces the
            // vertex list used at this raster size.
            TimeRegion drifted = new()
            {
                ImageWidth = regions[r].ImageWidth, ImageHeight = regions[r].ImageHeight,
                Vertices = TimeRegionGeometry.Translate(regions[r].Vertices, dx[r], dy[r])
            };
            List<TimeRegionPoint> outer = outers[r] = drifted.VerticesFor(width, height);
            regionRuns[r] = TimeRegionRuns.Raster(regions[r].Shape, outer, width, height);
            // The bounds cover each shape together with the collar around it.
            if (regions[r].Shape is TimeRegionShape.Circle or TimeRegionShape.Ellipse)
            {
                (double cxPx, double cyPx, double a, double b) = TimeRegionGeometry.Radii(
                    regions[r].Shape, outer);
                // collar is a percentage of the larger radius. Example: radius 10 with collar 20
                // extends the square bounds to 12 around the centre.
                double extent = Math.Max(a, b) * (1 + collar / 100);
                minX = Math.Min(minX, cxPx - extent);
                maxX = Math.Max(maxX, cxPx + extent);
                minY = Math.Min(minY, cyPx - extent);
                maxY = Math.Max(maxY, cyPx + extent);
            }
            else
            {
                foreach (TimeRegionPoint p in outer)
                {
                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                }
                // The collar extends past the outline, so the bounds cover it too.
                foreach (TimeRegionPoint p in TimeRegionCollar.OuterVertices(
                             regions[r].Shape, outer, collar))
                {
                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                }
            }
        }
        Dictionary<int, List<TimeRegionRun>>? occupied = collar > 0 ? TimeRegionRuns.Occupied(regionRuns) : null;
        // Lines and a zero collar get empty collars. Every other collar rasters its outer outline
        // and then loses the pixels of all regions, so no collar covers any region.
        for (int r = 0; r < regions.Count; r++)
            collarRuns[r] = occupied == null || regions[r].Shape == TimeRegionShape.Line
                ? new TimeRegionRuns(Array.Empty<TimeRegionRun>())
                : TimeRegionRuns.Raster(regions[r].Shape,
                        TimeRegionCollar.OuterVertices(regions[r].Shape, outers[r], collar),
                        width, height)
                    .Exclude(occupied);
        // A freshly built figure sits at offset zero; only translated copies carry an offset.
        return new TimeRegionFieldRaster(regionRuns, collarRuns, minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Drops every cached figure; the counters are left as they are.
    /// </summary>
    internal void Clear()
    {
        lock (_gate)
            _entries.Clear();
    }

    /// <summary>
    /// Dx and Dy are the exact drifts the figure was built at, used for both exact matching and
    /// translation.
    /// </summary>
    private sealed record Entry(
        int Width, int Height, double[] Dx, double[] Dy, Lazy<TimeRegionFieldRaster> Value);
}
