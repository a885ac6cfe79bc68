using System;
using System.Collections.Generic;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// User-adjustable post-mask class margin around a region.
/// </summary>
public static class TimeRegionCollar
{
    public const double DefaultPercent = 0;
    public const double MaximumPercent = 20;

    public static double NormalizePercent(double percent)
    {
        // NaN and infinities fall back to the default of zero, which turns the collar off.
        return double.IsFinite(percent) ? Math.Clamp(percent, 0, MaximumPercent) : DefaultPercent;
    }

    public static List<TimeRegionPoint> OuterVertices(
        TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> vertices,
        double percent)
    {
        percent = NormalizePercent(percent);
        // A line has no inside to grow a collar around, and a shape too short to draw has nothing
        // to scale.
        if (percent == 0 || shape == TimeRegionShape.Line
            || vertices.Count < TimeRegionGeometry.MinimumPoints(shape))
        {
            return new List<TimeRegionPoint>();
        }

        // A curve's centre is stored at index 0. Scaling every stored point about it, tips
        // included, scales both radii by the same factor.
        var anchor = shape is TimeRegionShape.Circle or TimeRegionShape.Ellipse
            ? vertices[0]
            : PolygonCenter(vertices);
        // A value of 10 percent gives a factor of 1.1, so a circle of radius 20 gets an outer
        // radius of 22.
        double scale = 1 + percent / 100;
        var outer = new List<TimeRegionPoint>(vertices.Count);
        foreach (var vertex in vertices)
        {
            outer.Add(new TimeRegionPoint(
                anchor.X + (vertex.X - anchor.X) * scale,
                anchor.Y + (vertex.Y - anchor.Y) * scale));
        }
        return outer;
    }

    private static TimeRegionPoint PolygonCenter(IReadOnlyList<TimeRegionPoint> vertices)
    {
        // Translate to the first vertex before the shoelace sum to avoid
        // catastrophic cancellation when the polygon sits far from the
        // origin. The area-weighted centroid, not the vertex mean, is the
        // true expansion origin for a concave polygon.
        var anchor = vertices[0];
        double signedArea = 0, sumX = 0, sumY = 0;
        for (int i = 0, previous = vertices.Count - 1; i < vertices.Count; previous = i++)
        {
            double px = vertices[previous].X - anchor.X;
            double py = vertices[previous].Y - anchor.Y;
            double cx = vertices[i].X - anchor.X;
            double cy = vertices[i].Y - anchor.Y;
            double cross = px * cy - cx * py;
            signedArea += cross;
            sumX += (px + cx) * cross;
            sumY += (py + cy) * cross;
        }
        // A degenerate polygon with almost no area has no area centroid, so the vertex mean is
        // used instead.
        return Math.Abs(signedArea) > 1e-9
            ? new TimeRegionPoint(
                anchor.X + sumX / (3 * signedArea),
                anchor.Y + sumY / (3 * signedArea))
            : TimeRegionGeometry.Centroid(vertices);
    }

    /// <summary>Pixels of the expanded shape that lie inside the image and
    /// are not marked as occupied.</summary>
    public static int[] CollectPixelOffsets(
        TimeRegionShape shape,
        IReadOnlyList<TimeRegionPoint> vertices,
        double percent,
        int width,
        int height,
        ReadOnlySpan<bool> occupied)
    {
        var outer = OuterVertices(shape, vertices, percent);
        if (outer.Count == 0)
        {
            return Array.Empty<int>();
        }

        // The stride is the image width, because offsets index the occupied mask directly, which
        // is laid out one bool per pixel.
        var offsets = TimeRegionGeometry.CollectPixelOffsets(shape, outer, width, height, width);
        var kept = new List<int>();
        foreach (int offset in offsets)
        {
            // The unsigned cast rejects negative offsets and any past the end of the mask in one
            // comparison, so an offset the mask does not cover is dropped.
            if ((uint)offset < (uint)occupied.Length && !occupied[offset])
            {
                kept.Add(offset);
            }
        }
        return kept.ToArray();
    }
}

/// <summary>
/// One shared class list for regions.
/// </summary>
public static class TimeRegionClasses
{
    public static IReadOnlyList<string> Defaults { get; } = Array.AsReadOnly(new[]
    {
        "Soma",
        "Neurite",
        "Cytoplasm",
        "Mito",
        "Puncta",
    });

    public static List<string> Build(
        IEnumerable<string>? saved = null,
        IEnumerable<TimeRegion>? regions = null)
    {
        // The defaults always come first and in a fixed order, then saved classes, then any class
        // found only on regions.
        var classes = new List<string>(Defaults);
        if (saved is not null)
        {
            foreach (string value in saved)
            {
                GetOrAdd(classes, value);
            }
        }
        if (regions is not null)
        {
            foreach (var region in regions)
            {
                GetOrAdd(classes, region.Class);
            }
        }
        return classes;
    }

    public static string GetOrAdd(List<string> classes, string? value)
    {
        // Blank or null names are never added, and the caller receives an empty string.
        string trimmed = value?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            return "";
        }
        foreach (var existing in classes)
        {
            // The match ignores case and returns the spelling already in the list, so "soma" maps
            // to "Soma" and is not added a second time.
            if (string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return existing;
            }
        }
        classes.Add(trimmed);
        return trimmed;
    }
}
