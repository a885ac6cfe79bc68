using System.Linq;

namespace FIVE.VelveRia.TimeRegions;

public readonly record struct TimeRegionPoint(double X, double Y);

public readonly record struct TimeRegionPixelShape(
    double CenterX,
    double CenterY,
    double MajorRadiusPixels,
    double MinorRadiusPixels,
    double? OrientationDegrees);

public sealed class TimeRegion
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Class { get; set; } = "";
    public TimeRegionShape Shape { get; set; }
    public string WellLabel { get; set; } = "";   // e.g. "B03"
    public int Fov { get; set; }
    /// <summary>Outline as generated, used to tell whether the vertices were edited since.</summary>
    public List<TimeRegionPoint>? GeneratedOutline { get; set; }

    /// <summary>
    /// A generated ellipse may be regenerated only while it is still unnamed, unclassed and its
    /// vertices match the generated outline point for point, so user edits are never overwritten.
    /// </summary>
    public bool CanReplaceGenerated =>
        GeneratedOutline is not null
        && Shape == TimeRegionShape.Ellipse
        && string.IsNullOrWhiteSpace(Name)
        && string.IsNullOrWhiteSpace(Class)
        && GeneratedOutline.Count == Vertices.Count
        && Vertices.Zip(GeneratedOutline).All(pair => pair.First == pair.Second);

    /// <summary>Vertices in TimeRegion image pixels.</summary>
    public List<TimeRegionPoint> Vertices { get; set; } = new();

    /// <summary>Dimensions of the TimeRegion image the vertices were picked on
    /// (0 when unknown). A dropped image may be downsampled, so the outline is
    /// scaled from this frame onto the displayed image.</summary>
    public int ImageWidth { get; set; }
    /// <summary>
    /// ImageWidth and ImageHeight must both be positive for scaling; either at 0 leaves the
    /// vertices unscaled.
    /// </summary>
    public int ImageHeight { get; set; }

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"ROI {Id}" : Name;
    public string ShapeLabel => Shape == TimeRegionShape.Polygon
        ? $"Polygon ({Vertices.Count} vertices)" : Shape.ToString();

    /// <summary>The vertices mapped onto an image of the given size; unscaled when
    /// the source size is unknown or already matches.</summary>
    public List<TimeRegionPoint> VerticesFor(int width, int height)
    {
        // The unscaled path returns the stored list itself, not a copy, so callers must not modify
        // it.
        if (ImageWidth <= 0 || ImageHeight <= 0 || (ImageWidth == width && ImageHeight == height))
            return Vertices;

        // Each axis scales separately: vertices picked on 2000×1000 shown at 500×500 use sx 0.25
        // and sy 0.5, so (400, 200) becomes (100, 100).
        double sx = width / (double)ImageWidth, sy = height / (double)ImageHeight;
        var scaled = new List<TimeRegionPoint>(Vertices.Count);
        foreach (var v in Vertices) scaled.Add(new TimeRegionPoint(v.X * sx, v.Y * sy));
        return scaled;
    }
}
