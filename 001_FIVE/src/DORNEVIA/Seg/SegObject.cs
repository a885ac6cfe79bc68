using FIVE.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Slots of <see cref="CellRegionOwnership.Cell.Pixels"/>: the compartment codes of
    /// <see cref="CellRegionOwnership"/>, named by the region each slot holds.
    /// </summary>
    public enum CellRegionKind : byte
    {
        Cell = CellRegionOwnership.Primary,
        NonOverlappingCopy = CellRegionOwnership.Primary,
        CollarCopyOnly = CellRegionOwnership.Collar,
        Distal = CellRegionOwnership.Distal,
        Extended = CellRegionOwnership.Extended,
    }

    /// <summary>
    /// One segmented object on the segmentation grid: its pixels with boundary flags, its shape
    /// measures, and what the pipeline attaches to it (identity, crop, class, spots, result row).
    /// </summary>
    public partial class SegObject : IEnumerable<(Point pt, bool isBoundary)>
    {
        private readonly LinkedPixSet _pixels = new();
        private List<LinkedPix> _boundaryPixels;
        private uint[] _flatPixels;
        private uint[] _primaryMaskFlatPixels;
        private double _compactness = double.NaN;

        /// <summary>Cleared when a run starts so per-run measurement tables are rebuilt.</summary>
        public static bool measurementLookupTablesInitialized;

        public int ObjID { get; set; }
        public string PlateID { get; set; }
        public string WellLabel { get; set; }
        public int FOV { get; set; }
        public string RaftID { get; set; } = "";
        public string RegionID { get; set; } = "";

        public bool PassedCheck { get; set; }
        public bool FromWatershed { get; set; }
        public bool IsDenseNuclei { get; set; }
        public DenseNucleiClassification DenseClassification { get; set; }
        public NuclearSplittingAlgorithm SplitAlgorithm { get; set; }
        public Scalar DisplayColor { get; set; } = Scalar.LightGreen;

        public int NearestNeighborID { get; set; } = -1;
        public double NearestNeighborDist { get; set; }
        public double KDE_48 { get; set; }
        public double KDE_96 { get; set; }

        public string CropSavePath { get; set; } = "";
        public int Crop_Left { get; set; }
        public int Crop_Top { get; set; }
        public int Crop_Row { get; set; }
        public int Crop_Col { get; set; }

        public int PredictedClassIndex { get; set; } = -1;
        public string PredictedClassName { get; set; } = "";
        public float PredictedConfidence { get; set; }

        public SegResultsObj ResultsRow { get; set; }
        public CellRegionOwnership.Cell OwnedRegions { get; set; }
        public bool ExportSpots { get; set; }
        public List<SegSpotDetection> SpotDetections { get; set; }
        public List<SegSpotResult> SpotResults { get; } = new();
        public Dictionary<string, float> Measurements { get; } = new();
        public List<(string Stage, Exception Error)> MeasurementFailures { get; set; }
        public List<(string, float[])> BinIntensityBlocks { get; set; }

        public int CellAreaPixels { get; set; }
        public int CellConvexAreaPixels { get; set; }
        public string CellMaskWavelengths { get; set; }
        public bool CellMask_Needs_Remeasure { get; set; }

        // Shape measures of the object's own pixels, set by CreateFromPoints.
        public int m_Area_Pixels { get; private set; }
        public float m_MajorMinorAxisRatio { get; private set; }
        public float m_EllipseFill { get; private set; }
        public float m_PerimeterDensity { get; private set; }
        public RectangleF Rect { get; private set; }
        public PointF Centroid { get; private set; }
        private ShapeFeatureSnapshot _shape;

        public int Area => m_Area_Pixels;
        public double Center_X => Centroid.X;
        public double Center_Y => Centroid.Y;
        public int X => (int)Math.Round(Centroid.X);
        public int Y => (int)Math.Round(Centroid.Y);
        /// <summary>Pixel extent of the object (inclusive bounds, so one pixel is 1 x 1).</summary>
        public SizeF Size => new SizeF(Rect.Width + 1f, Rect.Height + 1f);
        /// <summary>Shorter of the two bounding extents (max - min), 0 for a single row or column.</summary>
        public float Size_Dim_Shorter => Math.Min(Rect.Width, Rect.Height);
        public float Area_Bounding => (Rect.Width + 1f) * (Rect.Height + 1f);

        /// <summary>
        /// Legacy Feret-circle compactness: area over the area of the circle whose diameter is the
        /// longest pixel-to-pixel span (+1 for pixel extent). Near 1 for round pieces, small for
        /// long thin ones.
        /// </summary>
        public double m_Compactness
        {
            get
            {
                if (double.IsNaN(_compactness)) _compactness = ComputeFeretCompactness();
                return _compactness;
            }
        }

        public int Count => _pixels.Count;
        public ReadOnlySpan<Point> AsSpan() => _pixels.AsSpan();
        public IEnumerator<(Point pt, bool isBoundary)> GetEnumerator() => _pixels.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public List<LinkedPix> GetInteriorLinkedPixels() => _pixels.GetInteriorLinkedPixels();
        public List<LinkedPix> GetBoundaryLinkedPixels() => _pixels.GetBoundaryLinkedPixels();

        /// <summary>Boundary pixels of the object, each linked back to this object.</summary>
        public List<LinkedPix> BoundaryPixels
        {
            get
            {
                if (_boundaryPixels == null)
                {
                    var list = _pixels._Points == null ? new List<LinkedPix>() : GetBoundaryLinkedPixels();
                    foreach (var lp in list) lp.MemberOfObject = this;
                    _boundaryPixels = list;
                }
                return _boundaryPixels;
            }
        }

        /// <summary>Pixels packed as y in the high 16 bits and x in the low 16 bits.</summary>
        public uint[] FlatPixels => _flatPixels ??= Pack(AsSpan());

        /// <summary>The primary mask: the adjusted one when set, otherwise the object's own pixels.</summary>
        public uint[] PrimaryMaskFlatPixels => _primaryMaskFlatPixels ?? FlatPixels;
        public int PrimaryMaskAreaPixels => _primaryMaskFlatPixels?.Length ?? m_Area_Pixels;

        /// <summary>
        /// Takes the pixels (no copy) with their boundary flags and measures the object.
        /// </summary>
        public void CreateFromPoints(Point[] points, bool[] isBoundary)
        {
            _pixels.CreateFromPoints(points, isBoundary);
            _boundaryPixels = null;
            _flatPixels = null;
            _primaryMaskFlatPixels = null;
            _compactness = double.NaN;
            _shape = Measure(points);
            m_Area_Pixels = points.Length;
            Rect = _shape.Bounds;
            Centroid = _shape.Centroid;
            m_MajorMinorAxisRatio = (float)_shape.MajorMinorRatio;
            m_EllipseFill = (float)_shape.EllipseFill;
            m_PerimeterDensity = points.Length == 0 ? 0f : _pixels.BoundaryCount / (float)points.Length;
        }

        /// <summary>
        /// Replaces the primary mask by the given grid indices (y * gridW + x), e.g. the cell
        /// region an ownership map gave the object. Shape features then describe that mask.
        /// </summary>
        public void SetAdjustedPrimaryMask(int[] gridIndices, int gridW, int gridH)
        {
            var points = new Point[gridIndices.Length];
            var packed = new uint[gridIndices.Length];
            for (int i = 0; i < gridIndices.Length; i++)
            {
                int x = gridIndices[i] % gridW, y = gridIndices[i] / gridW;
                points[i] = new Point(x, y);
                packed[i] = ((uint)y << 16) | (uint)x;
            }
            _primaryMaskFlatPixels = packed;
            _shape = Measure(points);
        }

        public ShapeFeatureSnapshot GetPrimaryMaskShapeFeatureSnapshot() => _shape;

        /// <summary>Second-moment shape features of a mask on the segmentation grid.</summary>
        public readonly record struct ShapeFeatureSnapshot(
            PointF Centroid,
            RectangleF Bounds,
            double BoundingArea,
            double MajorAxisLength,
            double MinorAxisLength,
            double MajorAxisAngleRadians,
            double MajorMinorRatio,
            double EllipseFill,
            double GyrationRadius);

        private static ShapeFeatureSnapshot Measure(ReadOnlySpan<Point> points)
        {
            int n = points.Length;
            if (n == 0) return default;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            double sx = 0, sy = 0;
            foreach (var p in points)
            {
                sx += p.X; sy += p.Y;
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            double cx = sx / n, cy = sy / n;
            double mxx = 0, myy = 0, mxy = 0;
            foreach (var p in points)
            {
                double dx = p.X - cx, dy = p.Y - cy;
                mxx += dx * dx; myy += dy * dy; mxy += dx * dy;
            }
            // The 1/12 term is the variance of a unit pixel, so a single pixel has a finite
            // ellipse (as in the usual region-properties definition).
            mxx = mxx / n + 1.0 / 12; myy = myy / n + 1.0 / 12; mxy /= n;
            double common = Math.Sqrt((mxx - myy) * (mxx - myy) + 4 * mxy * mxy);
            double l1 = (mxx + myy + common) / 2, l2 = Math.Max(0, (mxx + myy - common) / 2);
            double major = Math.Sqrt(l1), minor = Math.Sqrt(l2);
            double angle = 0.5 * Math.Atan2(2 * mxy, mxx - myy);
            // Fill = area / (4 pi sqrt(l1) sqrt(l2)), the share of the second-moment ellipse.
            double fill = l1 > 0 && l2 > 0 ? n / (4 * Math.PI * Math.Sqrt(l1) * Math.Sqrt(l2)) : 0;
            var bounds = new RectangleF(minX, minY, maxX - minX, maxY - minY);
            return new ShapeFeatureSnapshot(
                new PointF((float)cx, (float)cy), bounds,
                (double)(maxX - minX + 1) * (maxY - minY + 1),
                major, minor, angle,
                major > 0 ? minor / major : 0,
                fill,
                Math.Sqrt(mxx + myy - 1.0 / 6));
        }

        private double ComputeFeretCompactness()
        {
            var boundary = new List<Point>(_pixels.BoundaryCount);
            foreach (var (p, isBoundary) in this) if (isBoundary) boundary.Add(p);
            long maxD2 = 0;
            for (int i = 0; i < boundary.Count; i++)
                for (int j = i + 1; j < boundary.Count; j++)
                {
                    long dx = boundary[i].X - boundary[j].X, dy = boundary[i].Y - boundary[j].Y;
                    long d2 = dx * dx + dy * dy;
                    if (d2 > maxD2) maxD2 = d2;
                }
            double diameter = Math.Sqrt(maxD2) + 1;
            return m_Area_Pixels / (Math.PI * diameter * diameter / 4);
        }

        private static uint[] Pack(ReadOnlySpan<Point> points)
        {
            var packed = new uint[points.Length];
            for (int i = 0; i < points.Length; i++)
                packed[i] = ((uint)points[i].Y << 16) | (uint)points[i].X;
            return packed;
        }

        /// <summary>
        /// A width x height box centred on the object's centroid scaled by <paramref name="scale"/>,
        /// clipped to [0, maxW] x [0, maxH].
        /// </summary>
        public RectangleF CropRect(int width, int height, float scale, int maxW, int maxH)
            => CropRectScaled(width, height, scale, scale, maxW, maxH);

        /// <summary>Square form of <see cref="CropRect(int,int,float,int,int)"/>.</summary>
        public RectangleF CropRect(int width, float scale, int max) => CropRect(width, width, scale, max, max);

        /// <summary>
        /// The crop box in another pixel space: the centroid is scaled by scaleX/scaleY, the box
        /// (width x height in that space) is centred on it and clipped to the image.
        /// </summary>
        public RectangleF CropRectScaled(int width, int height, double scaleX, double scaleY, int imageWidth, int imageHeight)
        {
            double cx = Centroid.X * scaleX, cy = Centroid.Y * scaleY;
            double left = Math.Max(0, cx - width / 2.0), top = Math.Max(0, cy - height / 2.0);
            double right = Math.Min(imageWidth, cx + width / 2.0), bottom = Math.Min(imageHeight, cy + height / 2.0);
            return new RectangleF((float)left, (float)top, (float)Math.Max(0, right - left), (float)Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Erodes an object marked 1 in <paramref name="visited"/> by <paramref name="layers"/>
        /// 4-connected layers from its boundary. Eroded pixels are marked 2 and retained ones 3;
        /// returns the retained count. queue and depth must hold pixelCount entries.
        /// </summary>
        public static int ErodeInwardLayers(byte[] visited, int[] boundary, int boundaryCount, int[] queue, int[] depth,
            int pixelCount, int gridW, int gridH, int layers)
        {
            int head = 0, tail = 0, retained = 0;
            for (int i = 0; i < boundaryCount; i++)
            {
                int gi = boundary[i];
                if (visited[gi] != 1 || tail >= pixelCount) continue;
                visited[gi] = (byte)(layers > 0 ? 2 : 3);
                if (layers <= 0) retained++;
                queue[tail] = gi; depth[tail] = 0; tail++;
            }
            while (head < tail)
            {
                int gi = queue[head], d = depth[head] + 1;
                head++;
                int x = gi % gridW, y = gi / gridW;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + (k == 0 ? -1 : k == 1 ? 1 : 0), ny = y + (k == 2 ? -1 : k == 3 ? 1 : 0);
                    if ((uint)nx >= (uint)gridW || (uint)ny >= (uint)gridH) continue;
                    int ni = ny * gridW + nx;
                    if (visited[ni] != 1 || tail >= pixelCount) continue;
                    bool eroded = d < layers;
                    visited[ni] = (byte)(eroded ? 2 : 3);
                    if (!eroded) retained++;
                    queue[tail] = ni; depth[tail] = d; tail++;
                }
            }
            return retained;
        }

        /// <summary>Slot 0..4 of a single compartment flag (Primary, Collar, Distal, Extended, Bounding).</summary>
        public static int CompartmentSlot(SpotCompartmentScope compartment) => compartment switch
        {
            SpotCompartmentScope.Primary => 0,
            SpotCompartmentScope.Collar => 1,
            SpotCompartmentScope.Distal => 2,
            SpotCompartmentScope.Extended => 3,
            _ => 4,
        };

        /// <summary>
        /// One compartment for a spot by footprint majority; ties prefer the innermost compartment.
        /// A spot on none of them lies only in the bounding box.
        /// </summary>
        public static SpotCompartmentScope ResolveSpotCompartment(int primary, int collar, int distal, int extended)
        {
            int best = Math.Max(Math.Max(primary, collar), Math.Max(distal, extended));
            if (best <= 0) return SpotCompartmentScope.Bounding;
            if (primary == best) return SpotCompartmentScope.Primary;
            if (collar == best) return SpotCompartmentScope.Collar;
            if (distal == best) return SpotCompartmentScope.Distal;
            return SpotCompartmentScope.Extended;
        }
    }
}
