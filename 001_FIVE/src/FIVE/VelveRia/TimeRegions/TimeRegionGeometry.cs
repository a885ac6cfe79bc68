namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// All region geometry lives in one place so overlays, rasterisation, measurement and import can
/// never disagree about what a shape is. Coordinates are image PIXELS, with (0, 0) at the top
/// left.
/// </summary>
public static class TimeRegionGeometry
{
    /// <summary>
    /// Bounds for a regular polygon's side count; CreateShape clamps to this range.
    /// </summary>
    public const int MinimumSides = 3;
    public const int MaximumSides = 64;
    /// <summary>
    /// Index of the fourth ellipse handle, which Handles adds only when rotatable. MoveHandle
    /// treats this index as rotation, not resizing.
    /// </summary>
    public const int EllipseRotateHandle = 3;
    /// <summary>
    /// 72 segments put one outline point every 5 degrees.
    /// </summary>
    private const int CurveSegments = 72;
    /// <summary>A drawn region smaller than this is a stray click, not an object.</summary>
    private const double MinimumRadius = 1d;

    // Rim angle of the ellipse's rotation handle: 67.5 degrees back from the first semi-axis.
    private static readonly double RotateHandleCos = Math.Cos(-67.5d * Math.PI / 180d);
    private static readonly double RotateHandleSin = Math.Sin(-67.5d * Math.PI / 180d);

    /// <summary>
    /// Centroid, major and minor axis lengths and orientation (degrees) of a pixel set, from its
    /// second moments. Offsets are row-major flat indices (y * width + x). The orientation is
    /// null when the set has no preferred direction.
    /// </summary>
    public static TimeRegionPixelShape MeasurePixelShape(ReadOnlySpan<int> offsets, int width)
    {
        // An empty set or a non-positive width gives a NaN centroid, zero axes and no orientation.
        if (offsets.Length == 0 || width <= 0)
            return new TimeRegionPixelShape(double.NaN, double.NaN, 0d, 0d, null);

        // Moments are taken relative to the first pixel.
        int originY = offsets[0] / width;
        int originX = offsets[0] - originY * width;
        double sumX = 0d, sumY = 0d, sumXX = 0d, sumYY = 0d, sumXY = 0d;
        foreach (int offset in offsets)
        {
            int row = offset / width;
            double x = offset - row * width - originX;
            double y = row - originY;
            sumX += x;
            sumY += y;
            sumXX += x * x;
            sumYY += y * y;
            sumXY += x * y;
        }
        double meanX = sumX / offsets.Length;
        double meanY = sumY / offsets.Length;
        // Rounding can push a variance slightly below zero; clamping keeps Sqrt defined.
        double varX = Math.Max(0d, sumXX / offsets.Length - meanX * meanX);
        double varY = Math.Max(0d, sumYY / offsets.Length - meanY * meanY);
        double cov = sumXY / offsets.Length - meanX * meanY;
        double diff = varX - varY;
        double spread = Math.Sqrt(diff * diff + 4d * cov * cov);
        double total = varX + varY;
        // Axes are twice the square root of each covariance eigenvalue. For pixels x = 0, 1, 2 on
        // one row: varX = 2/3, varY = 0, cov = 0, so major = 2·√(2/3) ≈ 1.63, minor = 0 and the
        // angle is 0.
        double major = 2d * Math.Sqrt(Math.Max(0d, (total + spread) / 2d));
        double minor = 2d * Math.Sqrt(Math.Max(0d, (total - spread) / 2d));
        // Equal eigenvalues, as for a single pixel, leave no direction, so the angle is null.
        // Otherwise half of Atan2 in degrees falls in (-90, 90]. Because y grows downwards,
        // positive angles turn clockwise on screen.
        double? angle = spread > 1e-12 * Math.Max(1d, total)
            ? Math.Atan2(2d * cov, diff) * 90d / Math.PI
            : null;
        return new TimeRegionPixelShape(originX + meanX, originY + meanY, major, minor, angle);
    }

    public static bool IsPolygonal(TimeRegionShape shape) =>
        shape == TimeRegionShape.Polygon || shape == TimeRegionShape.Rectangle
        || shape == TimeRegionShape.Triangle;

    public static int MinimumPoints(TimeRegionShape shape) => shape switch
    {
        TimeRegionShape.Circle or TimeRegionShape.Line => 2,
        _ => 3,
    };

    /// <summary>
    /// Builds a shape inside the dragged box. Unlisted shapes, including Polygon, become a regular
    /// polygon with sides clamped to 3–64.
    /// </summary>
    public static List<TimeRegionPoint> CreateShape(TimeRegionShape shape, int sides,
        double left, double top, double width, double height)
    {
        double right = left + width;
        double bottom = top + height;
        double cx = left + width / 2d;
        double cy = top + height / 2d;
        var vertices = new List<TimeRegionPoint>();

        switch (shape)
        {
            case TimeRegionShape.Rectangle:
                vertices.Add(new TimeRegionPoint(left, top));
                vertices.Add(new TimeRegionPoint(right, top));
                vertices.Add(new TimeRegionPoint(right, bottom));
                vertices.Add(new TimeRegionPoint(left, bottom));
                break;
            case TimeRegionShape.Triangle:
                vertices.Add(new TimeRegionPoint(cx, top));
                vertices.Add(new TimeRegionPoint(right, bottom));
                vertices.Add(new TimeRegionPoint(left, bottom));
                break;
            case TimeRegionShape.Circle:
                // Stored as centre + a point on the rim; the radius is their distance.
                vertices.Add(new TimeRegionPoint(cx, cy));
                // The circle is inscribed, so the shorter side of the box sets its radius.
                vertices.Add(new TimeRegionPoint(cx + Math.Min(width, height) / 2d, cy));
                break;
            case TimeRegionShape.Ellipse:
                // Centre + the two semi-axis tips; an axis-aligned drag starts at rotation zero.
                vertices.Add(new TimeRegionPoint(cx, cy));
                vertices.Add(new TimeRegionPoint(cx + width / 2d, cy));
                vertices.Add(new TimeRegionPoint(cx, cy + height / 2d));
                break;
            case TimeRegionShape.Line:
                vertices.Add(new TimeRegionPoint(left, cy));
                vertices.Add(new TimeRegionPoint(right, cy));
                break;
            default:
                int n = Math.Clamp(sides, MinimumSides, MaximumSides);
                double rx = width / 2d, ry = height / 2d;
                for (int i = 0; i < n; i++)
                {
                    // The first vertex sits at top centre. With y pointing down, increasing theta
                    // runs clockwise on screen; 4 sides give top, right, bottom, left.
                    double theta = -Math.PI / 2d + 2d * Math.PI * i / n;
                    vertices.Add(new TimeRegionPoint(
                        cx + rx * Math.Cos(theta), cy + ry * Math.Sin(theta)));
                }
                break;
        }
        return vertices;
    }

    /// <summary>
    /// (centre x, centre y, radius x, radius y) in pixels. For circles the two radii are equal;
    /// ellipses take the real semi-axes.
    /// </summary>
    public static (double Cx, double Cy, double Rx, double Ry) Radii(TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> v)
    {
        // With fewer than two points every value is zero.
        if (v == null || v.Count < 2) return (0, 0, 0, 0);
        var centre = v[0];
        if (shape == TimeRegionShape.Circle)
        {
            // A click without a drag still gives a circle of MinimumRadius.
            double r = Math.Max(MinimumRadius, Distance(centre, v[1]));
            return (centre.X, centre.Y, r, r);
        }
        var (cx, cy, rx, ry, _) = EllipseAxes(v);
        return (cx, cy, rx, ry);
    }

    /// <summary>
    /// Centre, the two semi-axes and the rotation of an ellipse. The second point sets the first
    /// semi-axis and the rotation; without a third point the second semi-axis equals the first.
    /// </summary>
    public static (double Cx, double Cy, double Rx, double Ry, double Angle) EllipseAxes(
        IReadOnlyList<TimeRegionPoint> v)
    {
        if (v == null || v.Count < 2) return (0, 0, 0, 0, 0);
        var centre = v[0];
        double dx = v[1].X - centre.X, dy = v[1].Y - centre.Y;
        double major = Math.Max(MinimumRadius, Math.Sqrt(dx * dx + dy * dy));
        // Only the third point's distance matters. Its direction is taken as perpendicular to the
        // first axis.
        double minor = v.Count > 2 ? Math.Max(MinimumRadius, Distance(centre, v[2])) : major;
        // A first tip straight left of the centre gives π, which the fold below turns into 0.
        double angle = dx == 0 && dy == 0 ? 0d : Math.Atan2(dy, dx);
        // An ellipse is unchanged by flipping either axis, so keep the principal value.
        while (angle > Math.PI / 2) angle -= Math.PI;
        while (angle <= -Math.PI / 2) angle += Math.PI;
        return (centre.X, centre.Y, major, minor, angle);
    }

    /// <summary>
    /// The centre, the tip of the first semi-axis and the tip of its perpendicular semi-axis.
    /// </summary>
    public static List<TimeRegionPoint> EllipseVertices(double cx, double cy,
        double rx, double ry, double angle) => new()
        {
            new TimeRegionPoint(cx, cy),
            new TimeRegionPoint(cx + rx * Math.Cos(angle), cy + rx * Math.Sin(angle)),
            new TimeRegionPoint(cx - ry * Math.Sin(angle), cy + ry * Math.Cos(angle)),
        };

    /// <summary>
    /// The outline as the measurement sees it: circles and ellipses as a closed polygon of
    /// <see cref="CurveSegments"/> points, other shapes as their own vertices.
    /// </summary>
    public static List<TimeRegionPoint> Outline(TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> v)
    {
        if (shape == TimeRegionShape.Circle || shape == TimeRegionShape.Ellipse)
        {
            var (cx, cy, rx, ry) = Radii(shape, v);
            double angle = shape == TimeRegionShape.Ellipse ? EllipseAxes(v).Angle : 0d;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            var rim = new List<TimeRegionPoint>(CurveSegments);
            // Points start at the first semi-axis tip and do not repeat the first point at the
            // end.
            for (int i = 0; i < CurveSegments; i++)
            {
                double theta = 2d * Math.PI * i / CurveSegments;
                double ex = rx * Math.Cos(theta), ey = ry * Math.Sin(theta);
                rim.Add(new TimeRegionPoint(cx + ex * cos - ey * sin,
                    cy + ex * sin + ey * cos));
            }
            return rim;
        }
        // A copy, so callers can edit it without touching v; a Line yields its two end points.
        return new List<TimeRegionPoint>(v);
    }

    /// <summary>
    /// Handles the user grabs to resize a shape: the defining vertices themselves, with a
    /// rotatable ellipse carrying a fourth handle on its rim.
    /// </summary>
    public static List<TimeRegionPoint> Handles(TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> v, bool rotatable = false)
    {
        if (v == null || v.Count == 0) return new List<TimeRegionPoint>();
        switch (shape)
        {
            case TimeRegionShape.Circle:
            {
                // The rim tip and its mirror image through the centre.
                if (v.Count < 2) return new List<TimeRegionPoint>();
                // Handle 0 is the rim tip and handle 1 its mirror. MoveHandle mirrors handle 1
                // back onto v[1].
                return new List<TimeRegionPoint> { v[1], Opposite(v[0], v[1]) };
            }
            case TimeRegionShape.Ellipse:
            {
                if (v.Count < 2) return new List<TimeRegionPoint>();
                // Handle indices are not vertex indices: handle 0 is the first tip, 1 the second
                // tip, 2 the corner point and 3 the rotate point.
                var (cx, cy, rx, ry, cos, sin) = EllipseFrame(v);
                var result = new List<TimeRegionPoint>(4)
                {
                    new TimeRegionPoint(cx + rx * cos, cy + rx * sin),
                    new TimeRegionPoint(cx - ry * sin, cy + ry * cos),
                    RimPoint(cx, cy, rx, ry, cos, sin,
                        -Math.Sqrt(0.5), -Math.Sqrt(0.5)),
                };
                if (rotatable) result.Add(RimPoint(cx, cy, rx, ry, cos, sin,
                    RotateHandleCos, RotateHandleSin));
                return result;
            }
            default:
                return new List<TimeRegionPoint>(v);
        }
    }

    /// <summary>
    /// Like EllipseAxes, but keeps the unit direction of the first tip unfolded, so handles stay on
    /// the side the user dragged. The caller must supply at least two points. A tip on the centre
    /// falls back to the +x axis.
    /// </summary>
    private static (double Cx, double Cy, double Rx, double Ry,
        double Cos, double Sin) EllipseFrame(IReadOnlyList<TimeRegionPoint> v)
    {
        var centre = v[0];
        double dx = v[1].X - centre.X, dy = v[1].Y - centre.Y;
        double major = Math.Sqrt(dx * dx + dy * dy);
        double rx = Math.Max(MinimumRadius, major);
        double ry = v.Count > 2 ? Math.Max(MinimumRadius, Distance(centre, v[2])) : rx;
        return major > 0d
            ? (centre.X, centre.Y, rx, ry, dx / major, dy / major)
            : (centre.X, centre.Y, rx, ry, 1d, 0d);
    }

    /// <summary>
    /// A point on the ellipse's own rim at the given angle in its rotated frame.
    /// </summary>
    private static TimeRegionPoint RimPoint(double cx, double cy, double rx, double ry,
        double cos, double sin, double cosT, double sinT)
    {
        double ex = rx * cosT, ey = ry * sinT;
        return new TimeRegionPoint(cx + ex * cos - ey * sin, cy + ex * sin + ey * cos);
    }

    /// <summary>
    /// Update the shape from a dragged handle. Circle and ellipse handles are re-derived from
    /// the centre; polygon vertices simply move.
    /// </summary>
    public static void MoveHandle(TimeRegionShape shape, List<TimeRegionPoint> v, int handle,
        TimeRegionPoint to)
    {
        // Edits v in place; v[0], the centre, is never moved for circles and ellipses.
        if (v == null || v.Count == 0 || handle < 0) return;
        switch (shape)
        {
            case TimeRegionShape.Circle:
            {
                if (v.Count < 2) return;
                // Any handle other than 1 is treated as the rim tip itself.
                var next = handle == 1 ? Opposite(v[0], to) : to;
                // A drag onto the centre resets the radius to MinimumRadius along +x.
                v[1] = Distance(v[0], next) >= MinimumRadius
                    ? next : new TimeRegionPoint(v[0].X + MinimumRadius, v[0].Y);
                return;
            }
            case TimeRegionShape.Ellipse:
            {
                // All three points are needed because both tips are rewritten below.
                if (v.Count < 3) return;
                var (cx, cy, rx, ry, cos, sin) = EllipseFrame(v);
                if (handle == 0)
                {
                    // The cursor is projected onto the axis. Abs keeps the radius positive when
                    // the drag crosses the centre.
                    rx = Math.Max(MinimumRadius,
                        Math.Abs((to.X - cx) * cos + (to.Y - cy) * sin));
                }
                else if (handle == 1)
                {
                    ry = Math.Max(MinimumRadius,
                        Math.Abs(-(to.X - cx) * sin + (to.Y - cy) * cos));
                }
                else if (handle == EllipseRotateHandle)
                {
                    double ox = to.X - cx, oy = to.Y - cy;
                    // A cursor on the centre gives no direction, so nothing changes.
                    if (ox * ox + oy * oy < 1e-12) return;
                    // This is the handle's angle from the first axis, which depends on rx and ry.
                    // Subtracting it keeps the handle under the cursor.
                    double rim = Math.Atan2(ry * RotateHandleSin, rx * RotateHandleCos);
                    double target = Math.Atan2(oy, ox) - rim;
                    cos = Math.Cos(target);
                    sin = Math.Sin(target);
                }
                else
                {
                    // Handle 2 and any other index scale both axes uniformly. Example: rx = 30, ry
                    // = 40 gives was ≈ 35.36; a cursor 70.7 away doubles the axes to 60 and 80.
                    double was = Math.Sqrt((rx * rx + ry * ry) / 2d);
                    double now = Distance(new TimeRegionPoint(cx, cy), to);
                    double scale = was > 0 ? now / was : 1d;
                    rx = Math.Max(MinimumRadius, rx * scale);
                    ry = Math.Max(MinimumRadius, ry * scale);
                }
                // The tips are rebuilt perpendicular, so a rotation turns both axes together.
                v[1] = new TimeRegionPoint(cx + rx * cos, cy + rx * sin);
                v[2] = new TimeRegionPoint(cx - ry * sin, cy + ry * cos);
                return;
            }
            default:
                // A handle index past the last vertex is ignored.
                if (handle < v.Count) v[handle] = to;
                return;
        }
    }

    /// <summary>
    /// Every in-image pixel the region covers — the single source of truth for area and
    /// statistics. Offsets are row-major flat indices (y * rowStride + x).
    /// </summary>
    public static int[] CollectPixelOffsets(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> v,
        int width, int height, int rowStride)
    {
        switch (shape)
        {
            case TimeRegionShape.Circle:
            {
                var (cx, cy, rx, ry) = Radii(shape, v);
                return CollectEllipseOffsets(cx, cy, rx, ry, width, height, rowStride);
            }
            case TimeRegionShape.Ellipse:
            {
                var (cx, cy, rx, ry, angle) = EllipseAxes(v);
                // An angle of exactly zero takes the cheaper axis-aligned path.
                return angle == 0d
                    ? CollectEllipseOffsets(cx, cy, rx, ry, width, height, rowStride)
                    : CollectRotatedEllipseOffsets(cx, cy, rx, ry, angle,
                        width, height, rowStride);
            }
            case TimeRegionShape.Line:
                return v == null || v.Count < 2
                    ? Array.Empty<int>()
                    : CollectLineOffsets(v[0], v[1], width, height, rowStride);
            default:
                // rowStride may exceed width for padded rows; offsets use it, and bounds use
                // width.
                return CollectPixelOffsets(v, width, height, rowStride);
        }
    }

    /// <summary>
    /// Scanline fill of a closed polygon, sampling each row at its pixel centres.
    /// </summary>
    public static int[] CollectPixelOffsets(IReadOnlyList<TimeRegionPoint> vertices,
        int width, int height, int rowStride)
    {
        if (vertices == null || vertices.Count < 3 || width <= 0 || height <= 0)
            return Array.Empty<int>();

        double yMin = double.MaxValue, yMax = double.MinValue;
        foreach (var p in vertices) { yMin = Math.Min(yMin, p.Y); yMax = Math.Max(yMax, p.Y); }
        // Only rows whose pixel centres can lie between the extreme vertices are scanned.
        int y0 = Math.Max(0, (int)Math.Floor(yMin - 0.5));
        int y1 = Math.Min(height - 1, (int)Math.Ceiling(yMax - 0.5));
        var offsets = new List<int>();
        var crossings = new List<double>();

        for (int py = y0; py <= y1; py++)
        {
            double sample = py + 0.5;
            crossings.Clear();
            int count = vertices.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                var a = vertices[i];
                var b = vertices[j];
                // The half-open test counts a vertex on the sample line once. It also skips
                // horizontal edges, so the division never sees b.Y == a.Y.
                if ((a.Y <= sample) != (b.Y <= sample))
                    crossings.Add(a.X + (sample - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
            crossings.Sort();
            // Sorted crossings pair up even-odd; an unpaired last crossing is dropped.
            for (int c = 0; c + 1 < crossings.Count; c += 2)
            {
                // A pixel is included when its centre lies at or after the left crossing and
                // before the right one. Crossings 2.0 and 5.0 give pixels 2–4, with centres
                // 2.5–4.5.
                int xFrom = Math.Max(0, (int)Math.Ceiling(crossings[c] - 0.5));
                int xTo = Math.Min(width - 1, (int)Math.Ceiling(crossings[c + 1] - 0.5) - 1);
                int row = py * rowStride;
                for (int px = xFrom; px <= xTo; px++) offsets.Add(row + px);
            }
        }
        return offsets.ToArray();
    }

    private static int[] CollectEllipseOffsets(double cx, double cy, double rx, double ry,
        int width, int height, int rowStride)
    {
        if (rx <= 0 || ry <= 0 || width <= 0 || height <= 0) return Array.Empty<int>();
        var offsets = new List<int>();
        int y0 = Math.Max(0, (int)Math.Floor(cy - ry - 0.5));
        int y1 = Math.Min(height - 1, (int)Math.Ceiling(cy + ry - 0.5));
        for (int py = y0; py <= y1; py++)
        {
            // The row centre is normalised to the unit circle; rows outside it are skipped.
            double ny = (py + 0.5 - cy) / ry;
            if (ny * ny > 1) continue;
            double span = rx * Math.Sqrt(1 - ny * ny);
            // Both ends are inclusive, so centres on the rim count. Centre x 10 with span 3 gives
            // pixels 7–12.
            int x0 = Math.Max(0, (int)Math.Ceiling(cx - span - 0.5));
            int x1 = Math.Min(width - 1, (int)Math.Floor(cx + span - 0.5));
            int row = py * rowStride;
            for (int px = x0; px <= x1; px++) offsets.Add(row + px);
        }
        return offsets.ToArray();
    }

    /// <summary>
    /// Pixels inside a rotated ellipse, solved row by row as a quadratic in x.
    /// </summary>
    private static int[] CollectRotatedEllipseOffsets(double cx, double cy, double rx,
        double ry, double angle, int width, int height, int rowStride)
    {
        if (rx <= 0 || ry <= 0 || width <= 0 || height <= 0) return Array.Empty<int>();
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double a = 1d / (rx * rx), b = 1d / (ry * ry);
        // x² coefficient and the farthest reach in y.
        double qa = cos * cos * a + sin * sin * b;
        // The half-height of the rotated ellipse's bounding box.
        double reach = Math.Sqrt(rx * rx * sin * sin + ry * ry * cos * cos);
        var offsets = new List<int>();
        int y0 = Math.Max(0, (int)Math.Floor(cy - reach - 0.5));
        int y1 = Math.Min(height - 1, (int)Math.Ceiling(cy + reach - 0.5));
        for (int py = y0; py <= y1; py++)
        {
            double dy = py + 0.5 - cy;
            double qb = 2d * dy * sin * cos * (a - b); // linear coefficient
            double qc = dy * dy * (sin * sin * a + cos * cos * b) - 1d;
            double disc = qb * qb - 4d * qa * qc;
            // The row misses the ellipse.
            if (disc < 0) continue;
            double root = Math.Sqrt(disc);
            double lo = (-qb - root) / (2d * qa), hi = (-qb + root) / (2d * qa);
            int x0 = Math.Max(0, (int)Math.Ceiling(cx + lo - 0.5));
            int x1 = Math.Min(width - 1, (int)Math.Floor(cx + hi - 0.5));
            int row = py * rowStride;
            for (int px = x0; px <= x1; px++) offsets.Add(row + px);
        }
        return offsets.ToArray();
    }

    /// <summary>
    /// Pixels crossed by a drawn line, sampled once per pixel step along its longer axis.
    /// </summary>
    private static int[] CollectLineOffsets(TimeRegionPoint a, TimeRegionPoint b,
        int width, int height, int rowStride)
    {
        if (width <= 0 || height <= 0) return Array.Empty<int>();
        // Steps equal the longer axis span, at least 1, so a zero-length line still samples its
        // single pixel.
        int steps = Math.Max(1, (int)Math.Ceiling(
            Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y))));
        var seen = new HashSet<int>();
        var offsets = new List<int>(steps / 2 + 1);
        for (int s = 0; s <= steps; s++)
        {
            double f = (double)s / steps;
            // Floor picks the pixel whose [px, px + 1) cell holds the sample.
            int px = (int)Math.Floor(a.X + (b.X - a.X) * f);
            int py = (int)Math.Floor(a.Y + (b.Y - a.Y) * f);
            // The unsigned compare rejects both negative and too-large coordinates.
            if ((uint)px >= (uint)width || (uint)py >= (uint)height) continue;
            int offset = py * rowStride + px;
            // Consecutive samples can hit the same pixel. The set drops repeats and keeps the
            // order from a to b.
            if (seen.Add(offset)) offsets.Add(offset);
        }
        return offsets.ToArray();
    }

    /// <summary>
    /// Is a world point inside the region? Lines have no interior, so they are picked by their
    /// stroke rather than their (empty) path.
    /// </summary>
    public static bool Contains(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> v,
        double x, double y, double lineTolerance)
    {
        switch (shape)
        {
            case TimeRegionShape.Circle:
            case TimeRegionShape.Ellipse:
            {
                var (cx, cy, rx, ry) = Radii(shape, v);
                double angle = shape == TimeRegionShape.Ellipse ? EllipseAxes(v).Angle : 0d;
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                // The point expressed in the ellipse's own frame.
                double gx = ((x - cx) * cos + (y - cy) * sin) / rx;
                double gy = (-(x - cx) * sin + (y - cy) * cos) / ry;
                // Points on the rim count as inside.
                return gx * gx + gy * gy <= 1d;
            }
            case TimeRegionShape.Line:
                return v != null && v.Count >= 2
                    && DistanceToSegment(new TimeRegionPoint(x, y), v[0], v[1]) <= lineTolerance;
            default:
                return Contains(v, x, y);
        }
    }

    /// <summary>
    /// Even-odd crossing test on the polygon's edges.
    /// </summary>
    public static bool Contains(IReadOnlyList<TimeRegionPoint> vertices, double x, double y)
    {
        if (vertices == null || vertices.Count < 3) return false;
        bool inside = false;
        int count = vertices.Count;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            var a = vertices[i];
            var b = vertices[j];
            // This casts a ray to the right. The strict y-test skips horizontal edges, so the
            // division is never by zero.
            if ((a.Y > y) != (b.Y > y)
                && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Shortest distance between neighbouring handles.
    /// </summary>
    public static double HandleSpacing(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> v,
        bool rotatable = false)
    {
        if (v == null || v.Count < 2) return 0d;
        switch (shape)
        {
            case TimeRegionShape.Circle:
                // The two circle handles are diametrically opposite, so their spacing is the
                // diameter.
                return 2d * Radii(shape, v).Rx;
            case TimeRegionShape.Ellipse:
            {
                // Ellipse handles do not form a ring, so every pair is compared.
                var handles = Handles(shape, v, rotatable);
                double nearest = double.MaxValue;
                for (int i = 0; i < handles.Count; i++)
                    for (int j = i + 1; j < handles.Count; j++)
                        nearest = Math.Min(nearest, Distance(handles[i], handles[j]));
                return nearest;
            }
            case TimeRegionShape.Line:
                return Distance(v[0], v[1]);
            default:
            {
                double nearest = double.MaxValue;
                for (int i = 0; i < v.Count; i++)
                    nearest = Math.Min(nearest, Distance(v[i], v[(i + 1) % v.Count]));
                return nearest;
            }
        }
    }

    /// <summary>Translate every point.</summary>
    public static List<TimeRegionPoint> Translate(IReadOnlyList<TimeRegionPoint> vertices,
        double dx, double dy)
    {
        var result = new List<TimeRegionPoint>(vertices.Count);
        foreach (var p in vertices) result.Add(new TimeRegionPoint(p.X + dx, p.Y + dy));
        return result;
    }

    /// <summary>
    /// This is the plain vertex average, not the area centroid. An empty list gives (0, 0).
    /// </summary>
    public static TimeRegionPoint Centroid(IReadOnlyList<TimeRegionPoint> vertices)
    {
        if (vertices == null || vertices.Count == 0) return default;
        double x = 0, y = 0;
        for (int i = 0; i < vertices.Count; i++) { x += vertices[i].X; y += vertices[i].Y; }
        return new TimeRegionPoint(x / vertices.Count, y / vertices.Count);
    }

    private static TimeRegionPoint Opposite(TimeRegionPoint centre, TimeRegionPoint p) =>
        new(2d * centre.X - p.X, 2d * centre.Y - p.Y);

    private static double Distance(TimeRegionPoint a, TimeRegionPoint b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double DistanceToSegment(TimeRegionPoint p, TimeRegionPoint a,
        TimeRegionPoint b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lengthSquared = dx * dx + dy * dy;
        // A zero-length segment is measured as a point.
        if (lengthSquared <= 0) return Distance(p, a);
        // Clamping t keeps the nearest point between the ends.
        double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0d, 1d);
        return Distance(p, new TimeRegionPoint(a.X + t * dx, a.Y + t * dy));
    }
}
