/*
 * Holds one detected spot inside a segmented object, together with the field-of-view context it
 * came from. It writes the spot as one tab-separated line. Both constructors end in the internal
 * one, which copies identity fields from a SegResultFovContext and spot measurements from a
 * SegSpotDetection. That constructor also works out plate and well positions in micrometres from
 * the spot's pixel centroid. Export and ExportHeader must list their columns in the same order.
 * Shape-grid and image-geometry values are kept on the object but are not among the exported
 * columns.
 */
using FIVE.VelveRia;
using System;
using System.Globalization;

namespace DORNEVIA.Seg
{
    public class SegSpotResult
    {
        public const char Delim = '\t';

        public string PlateID { get; }
        public string PlateIDNoScan { get; }
        public string WellLabel { get; }
        public string WellField { get; }
        public int FOV { get; }
        public int TimePoint { get; }
        public string Channel { get; }
        public string RaftID { get; }
        public int ObjectID { get; }
        public string SegObjectKey { get; }
        public string ImageName { get; }
        public string ImageFullPath { get; }
        public string CropImageName { get; private set; }
        public string SpotName { get; }
        public string SpotWavelength { get; }
        public string SpotCompartment { get; }
        public int SpotIndex { get; }
        public int SpotsPerObject { get; }
        public int SpotAreaPixels { get; }
        public double SpotPerimeterPixels { get; }
        public double SpotMeanIntensity { get; }
        public double SpotTotalIntensity { get; }
        public double X { get; }
        public double Y { get; }
        public double WellX_um { get; }
        public double WellY_um { get; }
        public double PlateX_um { get; }
        public double PlateY_um { get; }
        public int ImageWidthPixels { get; }
        public int ImageHeightPixels { get; }
        public double ImagePlateOriginX_um { get; }
        public double ImagePlateOriginY_um { get; }
        public double PixelWidth_um { get; }
        public double PixelHeight_um { get; }
        public int ShapeGridWidth { get; }
        public int ShapeGridHeight { get; }
        public int ShapeBinFactor { get; }
        public int[] ShapePixels { get; }

        /// <summary>
        /// Wraps the image, well origin, channel, source size and any cached pixel-size or origin
        /// values in a SegResultFovContext, then delegates, so both entry points compute
        /// coordinates in one place.
        /// </summary>
        public SegSpotResult(
            XDCE_Image xi,
            double wellOriginX,
            double wellOriginY,
            string raftID,
            string channel,
            SegObject obj,
            SegSpotDetection spot,
            int spotsPerObject,
            int sourceWidthPixels = 0,
            int sourceHeightPixels = 0,
            double? cachedPixelWidth_um = null,
            double? cachedPixelHeight_um = null,
            double? cachedImagePlateOriginX_um = null,
            double? cachedImagePlateOriginY_um = null)
            : this(
                new SegResultFovContext(
                    xi,
                    null,
                    wellOriginX,
                    wellOriginY,
                    channel,
                    1,
                    sourceWidthPixels,
                    sourceHeightPixels,
                    0,
                    0,
                    false,
                    cachedPixelWidth_um,
                    cachedPixelHeight_um,
                    cachedImagePlateOriginX_um,
                    cachedImagePlateOriginY_um),
                raftID,
                obj,
                spot,
                spotsPerObject)
        {
        }

        internal SegSpotResult(
            SegResultFovContext fovContext,
            string raftID,
            SegObject obj,
            SegSpotDetection spot,
            int spotsPerObject)
        {
            PlateID = fovContext.PlateID;
            PlateIDNoScan = fovContext.PlateIDNoScan;
            WellLabel = fovContext.WellLabel;
            WellField = fovContext.WellField;
            FOV = fovContext.FOV;
            TimePoint = fovContext.TimePoint;
            Channel = fovContext.Channel;
            // Optional strings become "" rather than null so that Export never writes "null" text
            // or passes null to string.Join.
            RaftID = raftID ?? "";
            ObjectID = obj.ObjID;
            SegObjectKey = obj.ResultsRow?.SegObjectKey ?? "";
            ImageName = fovContext.ImageName;
            ImageFullPath = fovContext.ImageFullPath;
            CropImageName = string.IsNullOrWhiteSpace(obj.CropSavePath) ? "" : obj.CropSavePath;
            // A spot with a blank name is labelled "Spot".
            SpotName = string.IsNullOrWhiteSpace(spot.Name) ? "Spot" : spot.Name;
            SpotWavelength = spot.Wavelength ?? "";
            SpotCompartment = spot.Compartment ?? "";
            SpotIndex = spot.SpotIndex;
            SpotsPerObject = spotsPerObject;
            SpotAreaPixels = spot.AreaPixels;
            SpotPerimeterPixels = spot.PerimeterPixels;
            SpotMeanIntensity = spot.MeanIntensity;
            SpotTotalIntensity = spot.TotalIntensity;
            X = spot.X;
            Y = spot.Y;
            // Plate position is pixel size times pixel coordinate plus the image's plate origin,
            // computed as one fused multiply-add. For example, 0.65 µm per pixel at X = 100 with
            // an origin of 5000 µm gives 5065 µm.
            PlateX_um = Math.FusedMultiplyAdd(fovContext.PixelWidthUm, X, fovContext.ImagePlateOriginXUm);
            PlateY_um = Math.FusedMultiplyAdd(fovContext.PixelHeightUm, Y, fovContext.ImagePlateOriginYUm);
            // Well-relative position is the plate position minus the well origin: 5065 − 4000 =
            // 1065 µm.
            WellX_um = PlateX_um - fovContext.WellOriginXUm;
            WellY_um = PlateY_um - fovContext.WellOriginYUm;
            ImageWidthPixels = fovContext.SourceWidthPixels;
            ImageHeightPixels = fovContext.SourceHeightPixels;
            ImagePlateOriginX_um = fovContext.ImagePlateOriginXUm;
            ImagePlateOriginY_um = fovContext.ImagePlateOriginYUm;
            PixelWidth_um = fovContext.PixelWidthUm;
            PixelHeight_um = fovContext.PixelHeightUm;
            ShapeGridWidth = spot.ShapeGridWidth;
            ShapeGridHeight = spot.ShapeGridHeight;
            // A bin factor of 0 or less is stored as 1, so code that divides or scales by it never
            // sees zero.
            ShapeBinFactor = Math.Max(1, spot.ShapeBinFactor);
            ShapePixels = spot.ShapePixels ?? Array.Empty<int>();
        }

        /// <summary>
        /// Replaces the crop name after construction. Null or whitespace input becomes "", and any
        /// other object is stored as its ToString text.
        /// </summary>
        internal void SetCropImageName(object cropImageName)
        {
            CropImageName = string.IsNullOrWhiteSpace(cropImageName?.ToString())
                ? ""
                : cropImageName.ToString() ?? "";
        }

        public string Export(bool header = false)
        {
            if (header)
                return ExportHeader();

            // Cell order matches ExportHeader one-to-one, with 28 cells in each. PlateID fills
            // "PlateID" and PlateIDNoScan fills "PLATE ID". SpotAreaPixels appears twice, because
            // both "SPOT AREA PIXELS" and "AREA" carry the pixel area.
            string[] fields =
            {
                PlateID,
                PlateIDNoScan,
                WellLabel,
                FOV.ToString(CultureInfo.InvariantCulture),
                TimePoint.ToString(CultureInfo.InvariantCulture),
                Channel,
                RaftID,
                ObjectID.ToString(CultureInfo.InvariantCulture),
                SegObjectKey,
                ImageName,
                ImageFullPath,
                CropImageName,
                SpotName,
                SpotWavelength,
                SpotCompartment,
                SpotIndex.ToString(CultureInfo.InvariantCulture),
                SpotsPerObject.ToString(CultureInfo.InvariantCulture),
                SpotAreaPixels.ToString(CultureInfo.InvariantCulture),
                SpotAreaPixels.ToString(CultureInfo.InvariantCulture),
                FormatOptionalDouble(SpotMeanIntensity),
                FormatOptionalDouble(SpotTotalIntensity),
                MeasurementText.Format(X),
                MeasurementText.Format(Y),
                MeasurementText.Format(WellX_um),
                MeasurementText.Format(WellY_um),
                MeasurementText.Format(PlateX_um),
                MeasurementText.Format(PlateY_um),
                FormatOptionalDouble(SpotPerimeterPixels)
            };

            // Cells are not escaped, so a tab inside a name or path would shift every later column
            // on that line.
            return string.Join(Delim, fields);
        }

        public static string ExportHeader()
        {
            string[] headers =
            {
                "PlateID",
                "PLATE ID",
                "WELL LABEL",
                "FOV",
                "TIMEPOINT",
                "CHANNEL",
                "RaftID",
                "OBJECT ID",
                "SEG OBJECT KEY",
                "IMAGENAME",
                "IMAGEFULLPATH",
                "CROPIMAGENAME",
                "SPOT NAME",
                "SPOT WV",
                "SPOT COMPARTMENT",
                "SPOT INDEX",
                "SPOTS PER OBJECT",
                "SPOT AREA PIXELS",
                "AREA",
                "SPOT MEAN INTENSITY",
                "SPOT TOTAL INTENSITY",
                "SPOT X",
                "SPOT Y",
                "WELL X UM",
                "WELL Y UM",
                "PLATE X UM",
                "PLATE Y UM",
                "SPOT PERIMETER PIXELS"
            };
            return string.Join(Delim, headers);
        }

        /// <summary>
        /// NaN or infinite values become an empty cell instead of a non-numeric word in the file.
        /// </summary>
        private static string FormatOptionalDouble(double value)
        {
            return (double.IsNaN(value) || double.IsInfinity(value)) ? "" : MeasurementText.Format(value);
        }
    }
}
