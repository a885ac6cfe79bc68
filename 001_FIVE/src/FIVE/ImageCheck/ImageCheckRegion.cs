/*
 * Describes a check region as a shape whose size is a fraction of the image's width and height,
 * optionally with explicit unit vertices, and turns it into pixel points around a given centre.
 * IsValid gates the data: Outline returns an empty list for an invalid region or image size, while
 * DefiningPoints does no checking. Both build unit points, either from Vertices or from a shape
 * made by TimeRegionGeometry, and then scale them with ScalePoints. IdentityKey and SameGeometry
 * compare regions by exact field values, and the ShouldSerialize methods leave fields that do not
 * apply out of the XML.
 */
using FIVE.VelveRia.TimeRegions;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace FIVE.ImageCheck
{
    public sealed class ImageCheckVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    // Normalized image coordinates, scaled around a center point.
    public class ImageCheckRegion
    {
        public ImageCheckShape Shape { get; set; } = ImageCheckShape.Ellipse;
        public double WidthFraction { get; set; }
        public double HeightFraction { get; set; }
        /// <summary>
        /// XmlSerializer calls ShouldSerializeSides, so Sides is written only for polygons; for
        /// other shapes the default of 5 comes back on load.
        /// </summary>
        public int Sides { get; set; } = 5;
        public bool ShouldSerializeSides() { return Shape == ImageCheckShape.Polygon; }
        public List<ImageCheckVertex> Vertices { get; set; }
        /// <summary>
        /// An empty list is treated like null: it is not written, and it passes ValidVertices.
        /// </summary>
        public bool ShouldSerializeVertices() { return Vertices?.Count > 0; }

        /// <summary>
        /// Any shape without its own case, including Ellipse, maps to the ellipse geometry.
        /// </summary>
        [XmlIgnore]
        public TimeRegionShape GeometryShape => Shape switch
        {
            ImageCheckShape.Circle => TimeRegionShape.Circle,
            ImageCheckShape.Triangle => TimeRegionShape.Triangle,
            ImageCheckShape.Rectangle => TimeRegionShape.Rectangle,
            ImageCheckShape.Polygon => TimeRegionShape.Polygon,
            _ => TimeRegionShape.Ellipse,
        };

        // Exact byte identity for templates/results; do not use locale-sensitive
        // decimal formatting or any epsilon here.
        [XmlIgnore]
        public string IdentityKey
        {
            get
            {
                // Sides enters the key only for polygons, so two ellipses that differ only in
                // Sides share a key; for example an Ellipse of 0.5 by 0.25 with no vertices gives
                // "Ellipse:0.5:0.25:0".
                StringBuilder identity = new StringBuilder(FormattableString.Invariant(
                    $"{Shape}:{WidthFraction:R}:{HeightFraction:R}:{(Shape == ImageCheckShape.Polygon ? Sides : 0)}" ));
                if (Vertices != null)
                    foreach (ImageCheckVertex vertex in Vertices)
                        identity.Append(FormattableString.Invariant($":{vertex.X:R},{vertex.Y:R}" ));
                return identity.ToString();
            }
        }

        /// <summary>
        /// Two regions that are both invalid or null count as the same; exactly one invalid gives
        /// false.
        /// </summary>
        public static bool SameGeometry(ImageCheckRegion first, ImageCheckRegion second)
        {
            if (first?.IsValid != true || second?.IsValid != true)
                return first?.IsValid != true && second?.IsValid != true;
            // The vertex counts are compared first, so the indexed loop below can read
            // second.Vertices at every index of first.Vertices.
            if (first.Shape != second.Shape ||
                first.WidthFraction != second.WidthFraction || first.HeightFraction != second.HeightFraction ||
                first.Shape == ImageCheckShape.Polygon && first.Sides != second.Sides ||
                (first.Vertices?.Count ?? 0) != (second.Vertices?.Count ?? 0))
                return false;
            if (first.Vertices != null)
                for (int index = 0; index < first.Vertices.Count; index++)
                    if (first.Vertices[index].X != second.Vertices[index].X || first.Vertices[index].Y != second.Vertices[index].Y)
                        return false;
            return true;
        }

        [XmlIgnore]
        public bool IsValid
        {
            get
            {
                // Both fractions must lie in (0, 1], so a region is never larger than the image in
                // either direction.
                if (!Enum.IsDefined(typeof(ImageCheckShape), Shape) || !double.IsFinite(WidthFraction) || WidthFraction <= 0 || WidthFraction > 1 ||
                    !double.IsFinite(HeightFraction) || HeightFraction <= 0 || HeightFraction > 1)
                    return false;
                if (Shape == ImageCheckShape.Polygon && (Sides < 3 || Sides > 64)) return false;
                return ValidVertices();
            }
        }

        private bool ValidVertices()
        {
            if (Vertices == null || Vertices.Count == 0) return true;
            // Only Triangle, Rectangle and Polygon may carry vertices, and the count must match
            // exactly; any vertex list on a Circle or Ellipse makes the region invalid.
            int expectedCount = Shape == ImageCheckShape.Triangle ? 3 :
                Shape == ImageCheckShape.Rectangle ? 4 :
                Shape == ImageCheckShape.Polygon ? Sides : 0;
            if (expectedCount == 0 || Vertices.Count != expectedCount) return false;
            // Coordinates must lie within -1 to 1 in unit space, with a tolerance of 0.000001 for
            // rounding.
            foreach (ImageCheckVertex vertex in Vertices)
                if (vertex == null || !double.IsFinite(vertex.X) || !double.IsFinite(vertex.Y) ||
                    Math.Abs(vertex.X) > 1.000001 || Math.Abs(vertex.Y) > 1.000001)
                    return false;
            return true;
        }

        private List<TimeRegionPoint> UnitVertices()
        {
            // Without explicit vertices the shape is generated from the arguments -1, -1, 2, 2,
            // and Sides is passed for every shape.
            if (Vertices == null || Vertices.Count == 0)
                return TimeRegionGeometry.CreateShape(GeometryShape, Sides, -1, -1, 2, 2);
            List<TimeRegionPoint> points = new List<TimeRegionPoint>(Vertices.Count);
            foreach (ImageCheckVertex vertex in Vertices) points.Add(new TimeRegionPoint(vertex.X, vertex.Y));
            return points;
        }

        /// <summary>
        /// Returns the scaled corner or vertex points without validating the region or the inputs.
        /// </summary>
        public List<TimeRegionPoint> DefiningPoints(double centerXFraction, double centerYFraction, double imageWidth, double imageHeight)
        {
            List<TimeRegionPoint> points = UnitVertices();
            ScalePoints(points, centerXFraction, centerYFraction, imageWidth, imageHeight);
            return points;
        }

        /// <summary>
        /// Maps a unit coordinate to pixels so that ±1 reaches half the region size; for example
        /// centerX 0.5, width 1000, WidthFraction 0.2 and x = 1 give 500 + 1 * 0.2 * 1000 / 2 =
        /// 600.
        /// </summary>
        private void ScalePoints(List<TimeRegionPoint> points, double centerX, double centerY, double width, double height)
        {
            for (int index = 0; index < points.Count; index++)
                points[index] = new TimeRegionPoint(
                    centerX * width + points[index].X * WidthFraction * width / 2,
                    centerY * height + points[index].Y * HeightFraction * height / 2);
        }

        /// <summary>
        /// The centre fractions only need to be finite, so a centre outside 0 to 1 still produces
        /// points beyond the image.
        /// </summary>
        public List<TimeRegionPoint> Outline(double centerXFraction, double centerYFraction, double imageWidth, double imageHeight)
        {
            if (!IsValid || !double.IsFinite(centerXFraction) || !double.IsFinite(centerYFraction) ||
                !double.IsFinite(imageWidth) || !double.IsFinite(imageHeight) || imageWidth <= 0 || imageHeight <= 0)
                return new List<TimeRegionPoint>();
            TimeRegionShape outline = GeometryShape;
            List<TimeRegionPoint> unitOutline = UnitVertices();
            // The outline is computed in unit space and scaled afterwards, so scaling happens
            // once, on the final points.
            List<TimeRegionPoint> points = TimeRegionGeometry.Outline(outline, unitOutline);
            ScalePoints(points, centerXFraction, centerYFraction, imageWidth, imageHeight);
            return points;
        }
    }
}
