using System;
using System.Collections.Generic;
using System.Linq;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Pure geometric operations on a region's <see cref="TimeRegionPoint"/> array.
/// Every value is in full image pixels, so nothing here knows the zoom level,
/// the viewport, or the rendered size of the image. Keeping the maths out of
/// the shell makes it unit-testable and keeps the shell's per-frame work to a
/// single conversion from pixel space into screen space.
/// </summary>
public static class TimeRegionGeometry
{
    /// <summary>The fewest vertices a polygon may have.</summary>
    public const int MinimumSides = 3;

    /// <summary>The most vertices a polygon may have.</summary>
    /// <remarks>
    /// Beyond a few dozen the outline is indistinguishable from a circle at
    /// any zoom, so the cap exists only to keep keyboard input and the JSON
    /// payload bounded.
    /// </remarks>
    public const int MaximumSides = 64;

    /// <summary>Segments used to draw a persisted circle or ellipse outline.</summary>
    private const int CurveSegments = 72;

    /// <summary>Minimum persisted radius for a drawable curved marker.</summary>
    private const double MinimumRadius = 1.0;

    /// <summary>
    /// First and second moments of a detected object's mask in full-image pixel
    /// coordinates, computed from the foreground offsets alone.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Centre is the unweighted centroid of the object. Axes are those of the
    /// equivalent ellipse (the one sharing the object's covariance), reported
    /// as two standard deviations along each principal axis, so a filled
    /// ellipse recovers its semi-axes to within rounding. When the two axes
    /// are essentially equal the orientation is reported as <c>null</c>
    /// rather than as numerical noise.
    /// </para>
    /// <para>
    /// No channel values and no image are needed, which is what makes this
    /// usable for both the original TIFF and the registered stream cache.
    /// </para>
    /// </remarks>
    /// <param name="offsets">Flat <c>y * width + x</c> foreground offsets.</param>
    /// <param name="width">Full image width in pixels.</param>
    public static TimeRegionPixelShape MeasurePixelShape(ReadOnlySpan<int> offsets, int width)
    {
        // An empty mask or a non-positive width has no defined centre, so the centre is NaN and
        // both axes are zero; the angle is null as for a round object.
        if (offsets.Length == 0 || width <= 0)
        {
            return new TimeRegionPixelShape(double.NaN, double.NaN, 0, 0, null);
        }

        // Measure relative to the first pixel for numerical stability: using
        // raw coordinates makes Σx² − (Σx)²/n cancel catastrophically once the
        // image is large and the object is small and far from the origin.
        int referenceY = offsets[0] / width;
        int referenceX = offsets[0] - referenceY * width;
        double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
        foreach (int offset in offsets)
        {
            int y = offset / width;
            double dx = offset - y * width - referenceX;
            double dy = y - referenceY;
            sx += dx;
            sy += dy;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
        }

        double meanX = sx / offsets.Length;
        double meanY = sy / offsets.Length;
        // Rounding can push a variance a hair below zero, which would make the square roots below
        // NaN, so it is floored at zero.
        double varX = Math.Max(0, sxx / offsets.Length - meanX * meanX);
        double varY = Math.Max(0, syy / offsets.Length - meanY * meanY);
        double cov = sxy / offsets.Length - meanX * meanY;

        double difference = varX - varY;
        // These are the eigenvalues of the covariance matrix: (sum ± root) / 2. For varX = 4, varY
        // = 1, cov = 0, root is 3, so major = 2·√4 = 4 and minor = 2·√1 = 2.
        double root = Math.Sqrt(difference * difference + 4 * cov * cov);
        double sum = varX + varY;
        double major = 2 * Math.Sqrt(Math.Max(0, (sum + root) / 2));
        double minor = 2 * Math.Sqrt(Math.Max(0, (sum - root) / 2));
        // The threshold is relative to the total variance, so a large round object is not given an
        // angle from floating-point noise. Atan2 gives twice the orientation in radians, hence the
        // factor 90/π to reach degrees.
        double? angle = root > 1e-12 * Math.Max(1, sum)
            ? Math.Atan2(2 * cov, difference) * 90 / Math.PI
            : null;

        return new TimeRegionPixelShape(
            referenceX + meanX,
            referenceY + meanY,
            major,
            minor,
            angle);
    }

    /// <summary>True for the shapes that are a closed polygon of N vertices.</summary>
    public static bool IsPolygonal(TimeRegionShape shape)
    {
        return shape is TimeRegionShape.Polygon or TimeRegionShape.Rectangle or TimeRegionShape.Triangle;
    }

    /// <summary>Fewest points a shape may be saved with.</summary>
    /// <remarks>
    /// The polygonal shapes and the ellipse need three points, but two is
    /// enough to draw a circle or a line.
    /// </remarks>
    public static int MinimumPoints(TimeRegionShape shape)
    {
        return shape is TimeRegionShape.Circle or TimeRegionShape.Line ? 2 : 3;
    }

    /// <summary>
    /// Vertices for a new shape dragged from <paramref name="left"/>,
    /// <paramref name="top"/> with the given bounding box size.
    /// </summary>
    /// <remarks>
    /// A circle stores its centre and one point on its outline, an ellipse its
    /// centre and the tips of its two semi-axes, and a line its two end points
    /// at mid-height of the box.
    /// </remarks>
    public static List<TimeRegionPoint> CreateShape(
        TimeRegionShape shape,
        int sides,
        double left,
        double top,
        double width,
        double height)
    {
        double right = left + width;
        double bottom = top + height;
        double centreX = left + width / 2;
        double centreY = top + height / 2;
        List<TimeRegionPoint> vertices = new();

        switch (shape)
        {
            case TimeRegionShape.Rectangle:
                vertices.Add(new TimeRegionPoint(left, top));
                vertices.Add(new TimeRegionPoint(right, top));
                vertices.Add(new TimeRegionPoint(right, bottom));
                vertices.Add(new TimeRegionPoint(left, bottom));
                break;
            case TimeRegionShape.Triangle:
                vertices.Add(new TimeRegionPoint(centreX, top));
                vertices.Add(new TimeRegionPoint(right, bottom));
                vertices.Add(new TimeRegionPoint(left, bottom));
                break;
            case TimeRegionShape.Circle:
                // The radius is the smaller half extent, so a non-square box
                // still yields a circle that fits inside it.
                vertices.Add(new TimeRegionPoint(centreX, centreY));
                vertices.Add(new TimeRegionPoint(centreX + Math.Min(width, height) / 2, centreY));
                break;
            case TimeRegionShape.Ellipse:
                vertices.Add(new TimeRegionPoint(centreX, centreY));
                vertices.Add(new TimeRegionPoint(centreX + width / 2, centreY));
                vertices.Add(new TimeRegionPoint(centreX, centreY + height / 2));
                break;
            case TimeRegionShape.Line:
                vertices.Add(new TimeRegionPoint(left, centreY));
                vertices.Add(new TimeRegionPoint(right, centreY));
                break;
            default:
                // Any other shape is a regular N-gon inscribed in the dragged box, with N clamped
                // to the allowed range, so an out-of-range side count is never an error.
                int polygonSides = Math.Clamp(sides, MinimumSides, MaximumSides);
                double radiusX = width / 2;
                double radiusY = height / 2;
                for (int i = 0; i < polygonSides; i++)
                {
                    // -pi/2 puts the first vertex at the top so a triangle
                    // and a square look the way a user expects rather than
                    // appearing rotated onto a point.
                    double angle = -Math.PI / 2 + 2 * Math.PI * i / polygonSides;
                    vertices.Add(new TimeRegionPoint(
                        centreX + radiusX * Math.Cos(angle),
                        centreY + radiusY * Math.Sin(angle)));
                }
                break;
        }

        return vertices;
    }

    /// <summary>
    /// Centre and both radii of a circle or ellipse region.
    /// </summary>
    /// <remarks>
    /// Kept for callers that only need the radii; use
    /// <see cref="EllipseAxes"/> where the angle is what is wanted.
    /// </remarks>
    public static (double CentreX, double CentreY, double RadiusX, double RadiusY) Radii(
        TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> v)
    {
        if (v is null || v.Count < 2)
        {
            return (0, 0, 0, 0);
        }

        TimeRegionPoint centre = v[0];
        if (shape == TimeRegionShape.Circle)
        {
            // A circle whose outline point sits on its centre is still given a radius of one
            // pixel, so callers never divide by zero.
            double radius = Math.Max(MinimumRadius, Distance(centre, v[1]));
            return (centre.X, centre.Y, radius, radius);
        }

        var axes = EllipseAxes(v);
        return (axes.CentreX, axes.CentreY, axes.RadiusX, axes.RadiusY);
    }

    /// <summary>
    /// Centre, both semi-axes and the angle of the first semi-axis of an
    /// ellipse region.
    /// </summary>
    /// <remarks>
    /// Index 1 holds the tip of the first semi-axis, which also gives the
    /// angle, and index 2 the tip of the second.
    /// </remarks>
    public static (double CentreX, double CentreY, double RadiusX, double RadiusY, double Angle) EllipseAxes(
        IReadOnlyList<TimeRegionPoint> v)
    {
        if (v is null || v.Count < 2)
        {
            return (0, 0, 0, 0, 0);
        }

        TimeRegionPoint centre = v[0];
        double dx = v[1].X - centre.X;
        double dy = v[1].Y - centre.Y;
        double ax = Math.Max(MinimumRadius, Math.Sqrt(dx * dx + dy * dy));
        // Fewer than three rows leaves the second axis unstored, so fall back
        // to a circle rather than one with a zero-length axis.
        double ay = v.Count > 2 ? Math.Max(MinimumRadius, Distance(centre, v[2])) : ax;
        // A tip lying exactly on the horizontal gives angle zero even when it is left of the
        // centre, so that case stays on the unrotated rasterizer instead of yielding π.
        double angle = dy == 0 ? 0 : Math.Atan2(dy, dx);

        // Wrap into (-π/2, π/2]. Past 90° the handles are already nearer the
        // other axis, so wrapping re-labels the same geometry rather than
        // flipping the ellipse, and the stored angle never creeps beyond π.
        if (angle > Math.PI / 2)
        {
            angle -= Math.PI;
        }
        else if (angle <= -Math.PI / 2)
        {
            angle += Math.PI;
        }

        return (centre.X, centre.Y, ax, ay, angle);
    }

    /// <summary>The stored points of an ellipse: its centre and the tips of both semi-axes.</summary>
    public static List<TimeRegionPoint> EllipseVertices(
        double cx,
        double cy,
        double rx,
        double ry,
        double angle)
    {
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return new()
        {
            new TimeRegionPoint(cx, cy),
            new TimeRegionPoint(cx + rx * cos, cy + rx * sin),
            new TimeRegionPoint(cx - ry * sin, cy + ry * cos),
        };
    }

    /// <summary>
    /// Vertices to draw for a region, with circle and ellipse expanded into a
    /// densely sampled outline. Persisted curve rows stay compact and stable;
    /// callers with different pixel spaces expand at that space's draw time.
    /// </summary>
    public static List<TimeRegionPoint> Outline(
        TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> v)
    {
        if (shape is TimeRegionShape.Circle or TimeRegionShape.Ellipse)
        {
            var (cx, cy, rx, ry) = Radii(shape, v);
            // The angle comes from EllipseAxes, so it is already wrapped into (−π/2, π/2].
            double angle = shape == TimeRegionShape.Ellipse ? EllipseAxes(v).Angle : 0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            List<TimeRegionPoint> outline = new(CurveSegments);
            for (int i = 0; i < CurveSegments; i++)
            {
                double theta = 2 * Math.PI * i / CurveSegments;
                double localX = rx * Math.Cos(theta);
                double localY = ry * Math.Sin(theta);
                outline.Add(new TimeRegionPoint(
                    cx + localX * cos - localY * sin,
                    cy + localX * sin + localY * cos));
            }

            return outline;
        }

        // Polygons and lines are copied, so the caller may change the result without touching the
        // stored points.
        return new List<TimeRegionPoint>(v);
    }

    /// <summary>Vertices exposed as interactive handles for an editing session.</summary>
    public static List<TimeRegionPoint> Handles(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> v)
    {
        if (v is null || v.Count == 0)
        {
            return new List<TimeRegionPoint>();
        }

        switch (shape)
        {
            case TimeRegionShape.Circle:
                if (v.Count < 2)
                {
                    return new List<TimeRegionPoint>();
                }
                // For a circle the handles are the stored rim point and its mirror through the
                // centre, so the circle can be grabbed from either side.
                return new List<TimeRegionPoint> { v[1], Opposite(v[0], v[1]) };
            case TimeRegionShape.Ellipse:
                var (centreX, centreY, radiusX, radiusY, angle) = EllipseAxes(v);
                double diagonal = Math.Sqrt(0.5);
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                // Both semi-axis tips, then a diagonal point on the outline
                // that scales the whole ellipse.
                return new List<TimeRegionPoint>
                {
                    new TimeRegionPoint(centreX + radiusX * cos, centreY + radiusX * sin),
                    new TimeRegionPoint(centreX - radiusY * sin, centreY + radiusY * cos),
                    new TimeRegionPoint(
                        centreX - radiusX * diagonal * cos + radiusY * diagonal * sin,
                        centreY - radiusX * diagonal * sin - radiusY * diagonal * cos),
                };
            default:
                return new List<TimeRegionPoint>(v);
        }
    }

    /// <summary>Move one editing handle, preserving every invariant that <see cref="Radii"/> relies on.</summary>
    public static void MoveHandle(
        TimeRegionShape shape,
        List<TimeRegionPoint> v,
        int handle,
        TimeRegionPoint to)
    {
        if (v is null || v.Count == 0 || handle < 0)
        {
            return;
        }

        switch (shape)
        {
            case TimeRegionShape.Circle:
                if (v.Count < 2)
                {
                    return;
                }
                // Handle 1 is the mirrored rim point, so its position is reflected back before it
                // is stored as the real rim point.
                TimeRegionPoint radiusPoint = handle == 1 ? Opposite(v[0], to) : to;
                // A drag onto the centre would leave a zero radius, so the rim point is put one
                // pixel to the right of the centre instead.
                v[1] = Distance(v[0], radiusPoint) >= MinimumRadius
                    ? radiusPoint
                    : new TimeRegionPoint(v[0].X + MinimumRadius, v[0].Y);
                break;
            case TimeRegionShape.Ellipse:
                // Only three stored points give a separate second axis. With fewer, the edit is
                // ignored rather than inventing a second radius.
                if (v.Count < 3)
                {
                    return;
                }
                var (cx, cy, rx, ry, angle) = EllipseAxes(v);
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                double dx = to.X - cx;
                double dy = to.Y - cy;

                if (handle == 0)
                {
                    // A semi-axis tip is dragged along its own axis only, so
                    // the other radius and the angle are untouched.
                    rx = Math.Max(MinimumRadius, Math.Abs(dx * cos + dy * sin));
                }
                else if (handle == 1)
                {
                    ry = Math.Max(MinimumRadius, Math.Abs(-dx * sin + dy * cos));
                }
                else
                {
                    // Uniform scale about the centre.
                    double currentRadius = Math.Sqrt((rx * rx + ry * ry) / 2);
                    double targetRadius = Distance(new TimeRegionPoint(cx, cy), to);
                    double scale = currentRadius > 0 ? targetRadius / currentRadius : 1;
                    rx = Math.Max(MinimumRadius, rx * scale);
                    ry = Math.Max(MinimumRadius, ry * scale);
                }

                v[1] = new TimeRegionPoint(cx + rx * cos, cy + rx * sin);
                v[2] = new TimeRegionPoint(cx - ry * sin, cy + ry * cos);
                break;
            default:
                if (handle < v.Count)
                {
                    v[handle] = to;
                }
                break;
        }
    }

    /// <summary>
    /// Linear pixel offsets (<c>y * rowStride + x</c>) of every pixel inside a
    /// shape — or, for a line, only the pixels the segment covers — that lies
    /// inside the image.
    /// </summary>
    /// <remarks>
    /// The offsets let the shell sample any number of channels at the same
    /// pixels without re-evaluating which ones belong to the shape, and without
    /// allocating a per-pixel structure.
    /// </remarks>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    /// <param name="rowStride">Pixels per row of the channels being sampled.</param>
    public static int[] CollectPixelOffsets(
        TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> v,
        int width,
        int height,
        int rowStride)
    {
        switch (shape)
        {
            case TimeRegionShape.Circle:
                var radius = Radii(shape, v);
                return CollectEllipseOffsets(
                    radius.CentreX,
                    radius.CentreY,
                    radius.RadiusX,
                    radius.RadiusY,
                    width,
                    height,
                    rowStride);
            case TimeRegionShape.Ellipse:
                var axes = EllipseAxes(v);
                // An unrotated ellipse uses the simpler per-row half-width. Both paths keep a
                // pixel when its centre lies inside the shape.
                return axes.Angle == 0
                    ? CollectEllipseOffsets(
                        axes.CentreX,
                        axes.CentreY,
                        axes.RadiusX,
                        axes.RadiusY,
                        width,
                        height,
                        rowStride)
                    : CollectRotatedEllipseOffsets(
                        axes.CentreX,
                        axes.CentreY,
                        axes.RadiusX,
                        axes.RadiusY,
                        axes.Angle,
                        width,
                        height,
                        rowStride);
            case TimeRegionShape.Line:
                return v is null || v.Count < 2
                    ? Array.Empty<int>()
                    : CollectLineOffsets(v[0], v[1], width, height, rowStride);
            default:
                return CollectPixelOffsets(v, width, height, rowStride);
        }
    }

    /// <summary>Closed-polygon overload.</summary>
    public static int[] CollectPixelOffsets(
        IReadOnlyList<TimeRegionPoint> vertices,
        int width,
        int height,
        int rowStride)
    {
        if (vertices is null || vertices.Count < 3 || width <= 0 || height <= 0)
        {
            return Array.Empty<int>();
        }

        double minY = double.MaxValue;
        double maxY = double.MinValue;
        foreach (TimeRegionPoint vertex in vertices)
        {
            minY = Math.Min(minY, vertex.Y);
            maxY = Math.Max(maxY, vertex.Y);
        }

        // Pixel centres sit at row + 0.5, so only rows whose centre can fall inside the vertical
        // span of the vertices are scanned.
        int startRow = Math.Max(0, (int)Math.Floor(minY - 0.5));
        int endRow = Math.Min(height - 1, (int)Math.Ceiling(maxY - 0.5));

        // Sorted node x positions for one scan line at a time, reused across
        // rows rather than allocated per row.
        List<int> offsets = new();
        List<double> nodes = new();
        for (int row = startRow; row <= endRow; row++)
        {
            double sampleY = row + 0.5;
            nodes.Clear();

            int j = vertices.Count - 1;
            for (int i = 0; i < vertices.Count; i++)
            {
                TimeRegionPoint vi = vertices[i];
                TimeRegionPoint vj = vertices[j];

                // The comparison is half-open, so a vertex lying exactly on the scan line counts
                // once and not twice. Horizontal edges never cross and never divide by zero.
                bool crosses = (vi.Y <= sampleY) != (vj.Y <= sampleY);
                if (crosses)
                {
                    nodes.Add(vi.X + (sampleY - vi.Y) * (vj.X - vi.X) / (vj.Y - vi.Y));
                }

                j = i;
            }

            nodes.Sort();

            // Sorted crossings pair up as enter and exit (even-odd rule), so self-intersecting
            // polygons come out with holes. A leftover odd node is ignored.
            for (int i = 0; i + 1 < nodes.Count; i += 2)
            {
                int startCol = Math.Max(0, (int)Math.Ceiling(nodes[i] - 0.5));
                // A column is kept when col + 0.5 lies in [entry, exit). With entry 2.3 and exit
                // 5.0 that gives columns 2, 3 and 4.
                int endCol = Math.Min(width - 1, (int)Math.Ceiling(nodes[i + 1] - 0.5) - 1);
                int rowBase = row * rowStride;
                for (int col = startCol; col <= endCol; col++)
                {
                    offsets.Add(rowBase + col);
                }
            }
        }

        return offsets.ToArray();
    }

    private static int[] CollectEllipseOffsets(
        double cx,
        double cy,
        double rx,
        double ry,
        int width,
        int height,
        int rowStride)
    {
        if (rx <= 0 || ry <= 0 || width <= 0 || height <= 0)
        {
            return Array.Empty<int>();
        }

        List<int> offsets = new();
        int startRow = Math.Max(0, (int)Math.Floor(cy - ry - 0.5));
        int endRow = Math.Min(height - 1, (int)Math.Ceiling(cy + ry - 0.5));
        for (int row = startRow; row <= endRow; row++)
        {
            double dy = (row + 0.5 - cy) / ry;
            // With halfRange or ry rounded outwards, the edge rows can have their centres outside
            // the shape, so they are skipped here.
            if (dy * dy > 1)
            {
                continue;
            }

            double halfWidth = rx * Math.Sqrt(1 - dy * dy);
            int startColumn = Math.Max(0, (int)Math.Ceiling(cx - halfWidth - 0.5));
            int endColumn = Math.Min(width - 1, (int)Math.Floor(cx + halfWidth - 0.5));
            int rowBase = row * rowStride;
            for (int column = startColumn; column <= endColumn; column++)
            {
                offsets.Add(rowBase + column);
            }
        }

        return offsets.ToArray();
    }

    private static int[] CollectRotatedEllipseOffsets(
        double cx,
        double cy,
        double rx,
        double ry,
        double angle,
        int width,
        int height,
        int rowStride)
    {
        if (rx <= 0 || ry <= 0 || width <= 0 || height <= 0)
        {
            return Array.Empty<int>();
        }

        // The interior satisfies
        // ((u·cos+g·sin)/rx)²+((-u·sin+g·cos)/ry)² <= 1 in pixel row g.
        // Solving the quadratic yields the exact same centre-sampling rule as
        // the unrotated rasterizer, independently for every scan row.
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        double a = 1.0 / (rx * rx);
        double c = 1.0 / (ry * ry);
        double xa = cos * cos * a + sin * sin * c;
        // This is the vertical half-extent of the rotated ellipse. It limits the scan to rows that
        // can hold interior pixels.
        double halfRange = Math.Sqrt(rx * rx * sin * sin + ry * ry * cos * cos);
        List<int> offsets = new();
        int firstRow = Math.Max(0, (int)Math.Floor(cy - halfRange - 0.5));
        int lastRow = Math.Min(height - 1, (int)Math.Ceiling(cy + halfRange - 0.5));
        for (int row = firstRow; row <= lastRow; row++)
        {
            double rowOffset = row + 0.5 - cy;
            double xb = 2 * rowOffset * sin * cos * (a - c);
            double xc = rowOffset * rowOffset * (sin * sin * a + cos * cos * c) - 1;
            double discriminant = xb * xb - 4 * xa * xc;
            // A negative discriminant means the scan line misses the ellipse, which happens on the
            // rounded edge rows.
            if (discriminant < 0)
            {
                continue;
            }

            double root = Math.Sqrt(discriminant);
            double leftOffset = (-xb - root) / (2 * xa);
            double rightOffset = (-xb + root) / (2 * xa);
            int firstColumn = Math.Max(0, (int)Math.Ceiling(cx + leftOffset - 0.5));
            int lastColumn = Math.Min(width - 1, (int)Math.Floor(cx + rightOffset - 0.5));
            int rowBase = row * rowStride;
            for (int column = firstColumn; column <= lastColumn; column++)
            {
                offsets.Add(rowBase + column);
            }
        }

        return offsets.ToArray();
    }

    private static int[] CollectLineOffsets(
        TimeRegionPoint a,
        TimeRegionPoint b,
        int width,
        int height,
        int rowStride)
    {
        if (width <= 0 || height <= 0)
        {
            return Array.Empty<int>();
        }

        // There is at least one step per pixel along the longer axis, so consecutive samples never
        // skip a pixel. With one step the two end points are still both sampled.
        int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y))));
        // Flooring neighbouring samples often lands them on the same pixel, so duplicates are
        // dropped while the order along the line is kept.
        HashSet<int> seen = new();
        List<int> offsets = new(steps / 2 + 1);
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps;
            int x = (int)Math.Floor(a.X + (b.X - a.X) * t);
            int y = (int)Math.Floor(a.Y + (b.Y - a.Y) * t);
            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                continue;
            }

            int offset = y * rowStride + x;
            if (seen.Add(offset))
            {
                offsets.Add(offset);
            }
        }

        return offsets.ToArray();
    }

    /// <summary>True when a full-resolution image point is inside the shape, or within the tolerance of a line.</summary>
    public static bool Contains(
        TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> v,
        double x,
        double y,
        double lineTolerance)
    {
        switch (shape)
        {
            case TimeRegionShape.Circle:
            case TimeRegionShape.Ellipse:
                var radius = Radii(shape, v);
                double dx = x - radius.CentreX;
                double dy = y - radius.CentreY;
                double angle = shape == TimeRegionShape.Ellipse ? EllipseAxes(v).Angle : 0;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                // Rotating into the ellipse's own frame and dividing by its radii turns the test
                // into a unit-circle test. Radii are at least one pixel, so the division is always
                // defined.
                double localX = (dx * cos + dy * sin) / radius.RadiusX;
                double localY = (-dx * sin + dy * cos) / radius.RadiusY;
                return localX * localX + localY * localY <= 1;
            case TimeRegionShape.Line:
                return v is not null && v.Count >= 2
                    && DistanceToSegment(new TimeRegionPoint(x, y), v[0], v[1]) <= lineTolerance;
            default:
                return Contains(v, x, y);
        }
    }

    /// <summary>True when the point lies inside the shape's outline.</summary>
    /// <remarks>Standard ray casting.</remarks>
    public static bool Contains(IReadOnlyList<TimeRegionPoint> vertices, double x, double y)
    {
        if (vertices is null || vertices.Count < 3)
        {
            return false;
        }

        bool inside = false;
        int j = vertices.Count - 1;
        for (int i = 0; i < vertices.Count; i++)
        {
            TimeRegionPoint vi = vertices[i];
            TimeRegionPoint vj = vertices[j];
            // The half-open test mirrors the rasterizer, and it stops both a vertex from counting
            // twice and a horizontal edge from dividing by zero.
            if ((vi.Y > y) != (vj.Y > y)
                && x < (vj.X - vi.X) * (y - vi.Y) / (vj.Y - vi.Y) + vi.X)
            {
                inside = !inside;
            }

            j = i;
        }

        return inside;
    }

    /// <summary>
    /// Distance in image pixels between the two nearest handles.
    /// </summary>
    public static double HandleSpacing(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> v)
    {
        if (v is null || v.Count < 2)
        {
            return 0;
        }

        switch (shape)
        {
            case TimeRegionShape.Circle:
                return 2 * Radii(shape, v).RadiusX;
            case TimeRegionShape.Ellipse:
                var handles = Handles(shape, v);
                return Math.Min(
                    Distance(handles[0], handles[1]),
                    Math.Min(Distance(handles[0], handles[2]), Distance(handles[1], handles[2])));
            case TimeRegionShape.Line:
                return Distance(v[0], v[1]);
            default:
                double min = double.MaxValue;
                for (int i = 0; i < v.Count; i++)
                {
                    // This includes the closing edge from the last vertex back to the first.
                    // Coincident vertices give a spacing of zero.
                    min = Math.Min(min, Distance(v[i], v[(i + 1) % v.Count]));
                }
                return min;
        }
    }

    /// <summary>Translates every vertex by the same delta, for dragging a whole shape.</summary>
    public static List<TimeRegionPoint> Translate(IReadOnlyList<TimeRegionPoint> vertices, double dx, double dy)
    {
        // The new list is separate from the input, so the stored vertices are never changed in
        // place.
        List<TimeRegionPoint> moved = new(vertices.Count);
        foreach (TimeRegionPoint vertex in vertices)
        {
            moved.Add(new TimeRegionPoint(vertex.X + dx, vertex.Y + dy));
        }

        return moved;
    }

    /// <summary>Arithmetic mean of the vertices.</summary>
    public static TimeRegionPoint Centroid(IReadOnlyList<TimeRegionPoint> vertices)
    {
        if (vertices is null || vertices.Count == 0)
        {
            // With no vertices the result is the default point, not NaN.
            return default;
        }

        double x = 0;
        double y = 0;
        for (int i = 0; i < vertices.Count; i++)
        {
            x += vertices[i].X;
            y += vertices[i].Y;
        }

        return new TimeRegionPoint(x / vertices.Count, y / vertices.Count);
    }

    private static TimeRegionPoint Opposite(TimeRegionPoint centre, TimeRegionPoint p)
    {
        return new TimeRegionPoint(2 * centre.X - p.X, 2 * centre.Y - p.Y);
    }

    private static double Distance(TimeRegionPoint a, TimeRegionPoint b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Shortest distance from a point to the finite line segment between two
    /// points, in pixels.
    /// </summary>
    private static double DistanceToSegment(TimeRegionPoint p, TimeRegionPoint a, TimeRegionPoint b)
    {
        double abX = b.X - a.X;
        double abY = b.Y - a.Y;
        double lengthSquared = abX * abX + abY * abY;
        if (lengthSquared <= 0)
        {
            return Distance(p, a);
        }

        double t = Math.Clamp(((p.X - a.X) * abX + (p.Y - a.Y) * abY) / lengthSquared, 0, 1);
        return Distance(p, new TimeRegionPoint(a.X + t * abX, a.Y + t * abY));
    }
}
