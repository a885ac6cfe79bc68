using DORNEVIA.Seg;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using FIVE.VelveRia;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DORNEVIA.Seg
{
    /// <summary>Captures one channel within one raft/region tile. Includes ObjectPrefix when exporting a row.</summary>
    public class SegResultsObj
    {

        /// <summary>
        /// The profiler may be null; the call below uses ?. so profiling is optional.
        /// </summary>
        private static readonly Action<string, TimeSpan> ShapeProfiler = SegmentationStageProfile.SubStage("shape: ");
        /// <summary>
        /// GetEntryAssembly can return null in some hosts, such as unmanaged launch, which would
        /// make this static initializer throw.
        /// </summary>
        private static readonly string Version = Assembly.GetEntryAssembly().GetName().Version.ToString();

        public static char delim = '\t';
        internal readonly Dictionary<int, object> Data = new Dictionary<int, object>(100);
        internal Dictionary<int, float> Measurements = new Dictionary<int, float>(100);

        /// <summary>
        /// Constructs a SegResultsObj object and calculates various morphological metrics.
        /// </summary>
        /// <param name="parent">The parent SegResults object.</param>
        /// <param name="xi">XDCE_Image object.</param>
        /// <param name="wellOriginX">Well origin X coordinate in plate um.</param>
        /// <param name="wellOriginY">Well origin Y coordinate in plate um.</param>
        /// <param name="binFactor">Bin factor or Block Factor.</param>
        /// <param name="raftID">The Raft Identification tag. An empty if NA.</param>
        /// <param name="regionID">The Region  Identification tag. An empty if NA.</param>
        /// <param name="channel">The channel name.</param>
        /// <param name="obj">SegObject.</param>
        /// <param name="totalObjects">Total number of objects that was found in the FOV.</param>
        /// <param name="nearestNeighborId">Nearest neighbour ID</param>
        /// <param name="nearestNeighborDist">Nearest neighbour distance in um.</param>
        /// <param name="kDE_48">KDE Value for the nucleus in a 48um^2 region. </param>
        /// <param name="kDE_96">KDE Value for the nucleus in a 96um^2 region. </param>
        /// <param name="FromWatershed">From Watershed</param>
        /// <param name="sourceWidthPixels">Source image width in pixels; 0 uses the image metadata.</param>
        /// <param name="sourceHeightPixels">Source image height in pixels; 0 uses the image metadata.</param>
        /// <param name="segmentationGridWidth">Segmentation grid width; 0 derives it from the bin factor.</param>
        /// <param name="segmentationGridHeight">Segmentation grid height; 0 derives it from the bin factor.</param>
        /// <param name="objectEngine">Nuclear mask engine that produced the stored geometry.</param>
        /// <param name="cachedPixelWidth_um">Optional pixel width in um.</param>
        /// <param name="cachedPixelHeight_um">Optional pixel height in um.</param>
        /// <param name="cachedImagePlateOriginX_um">Optional image origin X in plate um.</param>
        /// <param name="cachedImagePlateOriginY_um">Optional image origin Y in plate um.</param>
        public SegResultsObj(
            SegResults parent,
            XDCE_Image xi,
            double wellOriginX,
            double wellOriginY,
            int binFactor,
            string raftID,
            string regionID,
            string channel,
            SegObject obj,
            int totalObjects,
            int nearestNeighborId,
            double nearestNeighborDist,
            double kDE_48,
            double kDE_96,
            bool FromWatershed = false,
            int sourceWidthPixels = 0,
            int sourceHeightPixels = 0,
            int segmentationGridWidth = 0,
            int segmentationGridHeight = 0,
            SegmentationObjectEngine objectEngine = SegmentationObjectEngine.Core,
            double? cachedPixelWidth_um = null,
            double? cachedPixelHeight_um = null,
            double? cachedImagePlateOriginX_um = null,
            double? cachedImagePlateOriginY_um = null) :
            this(
                parent,
                parent.CreateFovContext(
                    xi,
                    wellOriginX,
                    wellOriginY,
                    channel,
                    binFactor,
                    sourceWidthPixels,
                    sourceHeightPixels,
                    segmentationGridWidth,
                    segmentationGridHeight,
                    cachedPixelWidth_um,
                    cachedPixelHeight_um,
                    cachedImagePlateOriginX_um,
                    cachedImagePlateOriginY_um),
                raftID,
                regionID,
                obj,
                totalObjects,
                nearestNeighborId,
                nearestNeighborDist,
                kDE_48,
                kDE_96,
                FromWatershed,
                objectEngine)
        {
        }

        /// <summary>
        /// The template is copied first so that values set later in the constructor override
        /// template columns with the same key.
        /// </summary>
        internal SegResultsObj(
            SegResults parent,
            SegResultFovContext fovContext,
            string raftID,
            string regionID,
            SegObject obj,
            int totalObjects,
            int nearestNeighborId,
            double nearestNeighborDist,
            double kDE_48,
            double kDE_96,
            bool fromWatershed,
            SegmentationObjectEngine objectEngine)
        {
            Parent = parent;

            foreach (var kvp in fovContext.Template)
            {
                Data[kvp.Key] = kvp.Value;
            }

            PixelWidth_um = fovContext.PixelWidthUm;
            PixelHeight_um = fovContext.PixelHeightUm;
            Add("CROPIMAGENAME", obj.CropSavePath);
            Add("OBJECT ID", obj.ObjID);
            if (!string.IsNullOrEmpty(raftID))
                Add("RaftID", raftID);
            if (!string.IsNullOrEmpty(regionID))
                Add("RegionID", regionID);
            Add("TIMEPOINT", fovContext.TimepointValue, true);

            double scaleX = fovContext.ScaleX;
            double scaleY = fovContext.ScaleY;
            double areaScaleFactor = fovContext.AreaScale;
            double scaleToUm = fovContext.LinearScale;

            SegObject.ShapeFeatureSnapshot shapeSnapshot =
                obj.GetPrimaryMaskShapeFeatureSnapshot();
            // Area is multiplied by AreaScale, which converts it to source pixels. Despite the
            // variable name, no micron pixel size is applied here.
            double areaInUm2 = obj.PrimaryMaskAreaPixels * areaScaleFactor;
            double boundingAreaInUm2 = shapeSnapshot.BoundingArea * areaScaleFactor;
            double majorAxisInUm = shapeSnapshot.MajorAxisLength * scaleToUm;
            double minorAxisInUm = shapeSnapshot.MinorAxisLength * scaleToUm;
            double gyrationRadiusInUm = shapeSnapshot.GyrationRadius * scaleToUm;
            double centroidX = shapeSnapshot.Centroid.X * scaleX;
            double centroidY = shapeSnapshot.Centroid.Y * scaleY;

            string prefix = parent.ObjectPrefix;
            Add(prefix + " CENTER OF GRAVITY X WVH", centroidX);
            Add(prefix + " CENTER OF GRAVITY Y WVH", centroidY);
            Add(prefix + " AREA WVH", areaInUm2);
            Add("BOUNDING AREA WVH", boundingAreaInUm2);
            Add(prefix + " MAJOR AXIS WVH", majorAxisInUm);
            Add(prefix + " MINOR AXIS WVH", minorAxisInUm);
            Add(prefix + " FILL WVH", shapeSnapshot.EllipseFill);
            Add(prefix + " MAJOR MINOR RATIO WVH", shapeSnapshot.MajorMinorRatio);
            Add(prefix + " MAJOR AXIS ANGLE WVH", shapeSnapshot.MajorAxisAngleRadians);
            Add(prefix + " GYRATION RADIUS WVH", gyrationRadiusInUm);

            int areaPixels = obj.PrimaryMaskAreaPixels;
            uint[] flatPixels = obj.PrimaryMaskFlatPixels;
            long t0 = SegmentationStageProfile.Start();
            // Measures are taken on the segmentation grid, so perimeter and radii are scaled
            // afterwards, while the ratios below stay unitless.
            ObjectShape.Measures m = ObjectShape.Measure(
                flatPixels,
                fovContext.SegmentationGridWidth,
                fovContext.SegmentationGridHeight);
            ShapeProfiler?.Invoke("nucleus measures",
                Stopwatch.GetElapsedTime(t0));
            Add(prefix + " PERIMETER WVH", m.Perimeter * scaleToUm);
            Add(prefix + " EQUIVALENT DIAMETER WVH", 2 * Math.Sqrt(areaInUm2 / Math.PI));
            double gyrationRadiusPixels = shapeSnapshot.GyrationRadius;
            Add(prefix + " COMPACTNESS WVH",
                areaPixels > 0
                    ? 2 * Math.PI * gyrationRadiusPixels * gyrationRadiusPixels / areaPixels
                    : 0);
            Add(prefix + " FORM FACTOR WVH",
                m.Perimeter > 0 ? 4 * Math.PI * areaPixels / (m.Perimeter * m.Perimeter) : 0);
            Add(prefix + " SOLIDITY WVH",
                m.ConvexArea > 0 ? (double)areaPixels / m.ConvexArea : 0);
            Add(prefix + " MEAN RADIUS WVH", m.MeanRadius * scaleToUm);
            Add(prefix + " MEDIAN RADIUS WVH", m.MedianRadius * scaleToUm);
            // Cell columns are written only when a parent cell area exists, so rows for nuclei
            // without a cell leave these cells empty.
            if (obj.CellAreaPixels > 0)
            {
                // Parent-cell extent is emitted once as the object-prefix-free
                // CELL AREA WVH column, while nucleus-to-cell ratio remains
                // object-specific through the object prefix.
                Add("CELL AREA WVH", obj.CellAreaPixels * areaScaleFactor);
                Add("CELL SOLIDITY WVH", obj.CellConvexAreaPixels > 0
                    ? (double)obj.CellAreaPixels / obj.CellConvexAreaPixels
                    : 0);
                Add(prefix + " TO CELL AREA RATIO WVH",
                    (double)areaPixels / obj.CellAreaPixels);
            }
            Add("CELLSPERFIELD", totalObjects);
            if (!string.IsNullOrWhiteSpace(obj.CellMaskWavelengths))
            {
                Add("CELL MASK WAVELENGTHS",
                    obj.CellMaskWavelengths);
            }
            // Plate position = image origin + pixel size × centroid, computed in one rounding
            // step. The centroid is in source pixels.
            double plateX = Math.FusedMultiplyAdd(PixelWidth_um, centroidX, fovContext.ImagePlateOriginXUm);
            double plateY = Math.FusedMultiplyAdd(PixelHeight_um, centroidY, fovContext.ImagePlateOriginYUm);
            double wellRelativeX = plateX - fovContext.WellOriginXUm;
            double wellRelativeY = plateY - fovContext.WellOriginYUm;
            Add("WELL X UM", wellRelativeX);
            Add("WELL Y UM", wellRelativeY);
            Add("PLATE X UM", plateX);
            Add("PLATE Y UM", plateY);
            Add("NEARESTNEIGHBOR ID", nearestNeighborId);
            Add("NEARESTNEIGHBOR DISTANCE UM", nearestNeighborDist);
            Add("KDE 48 UM", kDE_48);
            Add("KDE 96 UM", kDE_96);
            Add(SegmentationEngineColumn, objectEngine.ToString());
            Add(DenseNucleiColumn, obj.IsDenseNuclei);
            Add(DenseNucleiReasonColumn, FormatDenseClassification(obj.DenseClassification));
            // Dense nuclei are also reported as split, even when no watershed step ran.
            bool isSplitNucleus = fromWatershed || obj.FromWatershed || obj.IsDenseNuclei;
            Add("IS WATERSHED SPLIT", isSplitNucleus);
            // The same value is written under two header spellings so that either column name can
            // be read.
            Add("Is_Watershed_Split", isSplitNucleus);
            Add("SPLITTING ALGORITHM", obj.SplitAlgorithm.ToString());

            foreach (var metric in obj.Measurements)
            {
                // Object measurements are flagged as metadata so they also enter the float
                // Measurements map used for aggregation.
                Add(metric.Key, metric.Value, true);
            }

            if (obj.BinIntensityBlocks != null && obj.BinIntensityBlocks.Count > 0)
                this.BinIntensityBlocks = new List<(string, float[])>(obj.BinIntensityBlocks);

            this.AggKey = fovContext.BuildAggregationKey(raftID, regionID);
            // Appends the object ID to the group key, for example "…DAPI.O17". This is unique only
            // as long as ObjIDs are unique within the FOV.
            SegObjectKey = AggKey + ".O" + obj.ObjID.ToString(CultureInfo.InvariantCulture);
            Add(SegObjectKeyColumn, SegObjectKey);
        }


        /// <summary>Values in one bin-intensity block: the 32 linear histogram bins of a region/channel.</summary>
        internal const int NumBinsPerMarker = 32;

        internal readonly List<(string channelName, float[])> BinIntensityBlocks;
        internal readonly double PixelWidth_um;
        internal readonly double PixelHeight_um;
        /// <summary>
        /// Writes cells in the given header order; a missing or null value leaves an empty cell. A
        /// failing cell is logged and left blank, so the column count is preserved.
        /// </summary>
        public string Export(bool headers, IReadOnlyList<KeyValuePair<int, string>> orderedHeaders)
        {
            var sb = new StringBuilder();
            for (int j = 0; j < orderedHeaders.Count; j++)
            {
                if (j > 0) sb.Append(delim);
                int headerIndex = orderedHeaders[j].Key;
                try
                {
                    if (headers)
                    {
                        sb.Append(orderedHeaders[j].Value);
                    }
                    else if (Data.TryGetValue(headerIndex, out object val) && val != null)
                    {
                        sb.Append(MeasurementText.FormatCell(val));
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[SegResultsObj.Export] Cell '"
                        + orderedHeaders[j].Value + "' failed: " + ex.Message);
                }
            }
            return sb.ToString();
        }

        internal static string AssemblyVersion => Version;

        public override string ToString() { return this.AggKey; }

        public readonly string AggKey;
        /// <summary>
        /// Stable per-object identity derived from the aggregation key and this observed nucleus identifier.
        /// </summary>
        public readonly string SegObjectKey;

        /// <summary>Column names for SEG object classification.</summary>
        public const string ClassNameColumn = "CLASS NAME";
        public const string ClassProbabilityColumn = "CLASS PROBABILITY";
        public const string ClassProbabilitiesColumn = "CLASS PROBABILITIES";
        public const string SegmentationEngineColumn = "SEGMENTATION_ENGINE";
        public const string DenseNucleiColumn = "IS_DENSE";
        public const string DenseNucleiReasonColumn = "DENSE_REASON";
        public const string SegObjectKeyColumn = "SEG OBJECT KEY";

        public SegResults Parent { get; }

        private void Add(string Name, object Val, bool IsMetadata = false)
        {
            // Registers the name in the parent's master header list and returns its column index;
            // the same name maps to the same index.
            int key = Parent.MasterHeaderKeyMaker(Name);
            Data[key] = Val;
            // After ReleaseAggregationMeasurements, metadata values are still stored in Data but
            // no longer get a float copy.
            if (IsMetadata && Measurements != null)
            {
                // Bools and numbers go through Convert.ToSingle. Other values are parsed, and text
                // that cannot be parsed stores 0.
                if (Val is IConvertible)
                    Measurements[key] = Convert.ToSingle(Val);
                else
                {
                    // Val is known to be non-null here only if callers never pass null; a null
                    // value would throw at ToString.
                    float.TryParse(Val.ToString(), out float v);
                    Measurements[key] = v;
                }
            }
        }

        /// <summary>Object-pipeline measurements may be added after the object row exists.</summary>
        internal void SetField(string name, object value, bool isMetadata = false)
        {
            Add(name, value, isMetadata);
        }

        /// <summary>
        /// Drops the float map so its memory can be reclaimed once aggregation is done.
        /// </summary>
        internal void ReleaseAggregationMeasurements()
        {
            this.Measurements = null;
        }

        private static string FormatDenseClassification(
            DenseNucleiClassification classification)
        {
            return classification == DenseNucleiClassification.None
                ? "None"
                : classification.ToString().Replace(", ", "|", StringComparison.Ordinal);
        }

        /// <summary>
        /// Writes this object's own measurement row in the exact current master-header
        /// layout. Object-level tables grow after the nuclei table, so keys added while an
        /// FOV is being read may be outside the first header snapshot captured for a channel.
        /// </summary>
        internal string Export(bool headers)
        {
            var sb = new StringBuilder();
            // Uses the header count at the moment of export, so rows written at different times
            // can have different widths.
            int columnCount = Parent.MasterHeaders.Count;
            for (int j = 0; j < columnCount; j++)
            {
                if (j > 0) sb.Append(delim);
                try
                {
                    if (headers)
                    {
                        if (Parent.MasterHeadersLabel.TryGetValue(j,
                                out string header))
                        {
                            sb.Append(header);
                        }
                    }
                    else if (Data.TryGetValue(j, out object val) && val != null)
                    {
                        sb.Append(MeasurementText.FormatCell(val));
                    }
                }
                catch (Exception ex)
                {
                    string lbl = Parent.MasterHeadersLabel.TryGetValue(j, out string hdr) ? hdr : "?";
                    Trace.WriteLine($"[SegResultsObj.Export] Cell index={j} (header='{lbl}') failed: {ex.Message}");
                }
            }
            return sb.ToString();
        }
    }

}
