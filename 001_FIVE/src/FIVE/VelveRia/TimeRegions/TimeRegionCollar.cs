namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Collar analysis: a band around a region in its image plane, built by scaling the region's
/// XY vertices outwards.
/// </summary>
public static class TimeRegionCollar
{
    /// <summary>
    /// The default of zero means no collar.
    /// </summary>
    public const double DefaultPercent = 0d;
    public const double MaximumPercent = 20d;

    /// <summary>Clamp to [0, MaximumPercent]; a non-finite value becomes zero.</summary>
    public static double NormalizePercent(double percent) =>
        double.IsFinite(percent) ? Math.Clamp(percent, 0d, MaximumPercent) : 0d;

    /// <summary>
    /// Scale a closed XY outline from its in-plane anchor. Circles and ellipses use their
    /// centre; other shapes use their polygon area centroid. A zero percent returns no outer
    /// boundary. Lines do not enclose a band, so they get none either.
    /// </summary>
    public static List<TimeRegionPoint> OuterVertices(TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> vertices, double percent)
    {
        percent = NormalizePercent(percent);
        // Zero percent, a Line, or too few points gives no outer boundary, and so no band.
        if (percent == 0 || shape == TimeRegionShape.Line
            || vertices.Count < TimeRegionGeometry.MinimumPoints(shape))
            return new List<TimeRegionPoint>();

        // Scaling about the centre leaves v[0] in place and stretches the radii. At 10%, a radius
        // of 20 becomes 22.
        var anchor = shape == TimeRegionShape.Circle || shape == TimeRegionShape.Ellipse
            ? vertices[0]
            : PolygonCenter(vertices);
        double scale = 1d + percent / 100d;
        var result = new List<TimeRegionPoint>(vertices.Count);
        foreach (var p in vertices)
            result.Add(new TimeRegionPoint(anchor.X + (p.X - anchor.X) * scale,
                anchor.Y + (p.Y - anchor.Y) * scale));
        return result;
    }

    // Shoelace area centroid, taken relative to the first vertex. A vanishing area falls back
    // to the vertex centroid.
    private static TimeRegionPoint PolygonCenter(IReadOnlyList<TimeRegionPoint> vertices)
    {
        var first = vertices[0];
        double area = 0d, xSum = 0d, ySum = 0d;
        for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
        {
            // Coordinates are taken relative to the first vertex to limit rounding on large pixel
            // values.
            double ax = vertices[j].X - first.X, ay = vertices[j].Y - first.Y;
            double bx = vertices[i].X - first.X, by = vertices[i].Y - first.Y;
            double cross = ax * by - bx * ay;
            area += cross;
            xSum += (ax + bx) * cross;
            ySum += (ay + by) * cross;
        }
        // A near-zero area, as for collinear points, has no area centroid.
        if (Math.Abs(area) <= 1e-9) return TimeRegionGeometry.Centroid(vertices);
        // area holds twice the signed area, so 3·area is the 6A of the shoelace centroid formula.
        return new TimeRegionPoint(first.X + xSum / (3d * area), first.Y + ySum / (3d * area));
    }

    /// <summary>
    /// Flat row-major indices of the collar band: inside the scaled outer boundary and not
    /// marked as occupied.
    /// </summary>
    public static int[] CollectPixelOffsets(TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> vertices, double percent,
        int width, int height, ReadOnlySpan<bool> occupied)
    {
        var outer = OuterVertices(shape, vertices, percent);
        if (outer.Count == 0) return Array.Empty<int>();

        // The stride equals width, so offsets index the occupied mask directly.
        var candidates = TimeRegionGeometry.CollectPixelOffsets(shape, outer,
            width, height, width);
        var result = new List<int>();
        foreach (int offset in candidates)
            if ((uint)offset < (uint)occupied.Length && !occupied[offset]) result.Add(offset);
        return result.ToArray();
    }
}
