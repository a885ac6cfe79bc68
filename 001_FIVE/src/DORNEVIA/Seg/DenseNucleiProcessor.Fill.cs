using Point = FIVE.Geometry.Point;

namespace DORNEVIA.Seg;

public static partial class DenseNucleiProcessor
{
    /// <summary>
    /// Fills the holes of a 0/1 foreground: background regions (4-connected) that do not reach
    /// the map's edge and are no larger than <paramref name="maxHoleArea"/> (no limit when 0 or
    /// less) become 1. Returns the number of pixels filled.
    /// </summary>
    private static int FillDenseEllipses(byte[] foreground, int width, int height, int maxHoleArea)
    {
        int length = checked(width * height);
        var seen = new bool[length];
        var region = new List<int>();
        var queue = new Queue<int>();
        int filled = 0;
        for (int start = 0; start < length; start++)
        {
            if (foreground[start] != 0 || seen[start]) continue;
            region.Clear();
            bool touchesEdge = false;
            seen[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % width, y = i / width;
                region.Add(i);
                if (x == 0 || y == 0 || x == width - 1 || y == height - 1) touchesEdge = true;
                void Visit(int j) { if (foreground[j] == 0 && !seen[j]) { seen[j] = true; queue.Enqueue(j); } }
                if (x > 0) Visit(i - 1);
                if (x < width - 1) Visit(i + 1);
                if (y > 0) Visit(i - width);
                if (y < height - 1) Visit(i + width);
            }
            if (touchesEdge || (maxHoleArea > 0 && region.Count > maxHoleArea)) continue;
            foreach (int i in region) foreground[i] = 1;
            filled += region.Count;
        }
        return filled;
    }

    /// <summary>
    /// Peaks for an oversized component when its intensity gives fewer than two: one per typical
    /// area (2 to 64), spread evenly along the component's major axis and moved onto its nearest
    /// pixel, all with score 1.
    /// </summary>
    private static List<Peak> BuildGeometricFallbackPeaks(SegObject component, int typicalArea)
    {
        var points = component.AsSpan();
        var peaks = new List<Peak>();
        if (points.Length == 0) return peaks;
        int count = Math.Clamp((int)Math.Round((double)points.Length / Math.Max(1, typicalArea)), 2, 64);
        var shape = component.GetPrimaryMaskShapeFeatureSnapshot();
        double cx = shape.Centroid.X, cy = shape.Centroid.Y;
        double dx = Math.Cos(shape.MajorAxisAngleRadians), dy = Math.Sin(shape.MajorAxisAngleRadians);
        double length = 4 * shape.MajorAxisLength;
        for (int k = 0; k < count; k++)
        {
            double t = -length / 2 + length * (k + 0.5) / count;
            double tx = cx + t * dx, ty = cy + t * dy;
            Point best = points[0];
            double bestDistance = double.MaxValue;
            foreach (Point p in points)
            {
                double d = (p.X - tx) * (p.X - tx) + (p.Y - ty) * (p.Y - ty);
                if (d < bestDistance) { bestDistance = d; best = p; }
            }
            if (!peaks.Exists(q => q.X == best.X && q.Y == best.Y)) peaks.Add(new Peak(best.X, best.Y, 1f));
        }
        return peaks;
    }
}
