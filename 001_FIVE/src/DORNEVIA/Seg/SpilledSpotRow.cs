/*
 * Holds one segmented spot's measurements as a flat row and turns it into one tab-separated text
 * line. From copies a SegSpotResult field by field, changing null strings to empty strings and a
 * null ShapePixels to an empty array, so Export can join the values without null checks. Export
 * writes integers with the invariant culture and passes coordinates to MeasurementText.Format.
 * Intensities and perimeter go through FormatOptionalDouble, so non-finite values become empty
 * cells. WellField, image size, plate origin, pixel size and the shape grid are carried on the row
 * but not written by Export.
 */
using System;
using System.Globalization;

namespace DORNEVIA.Seg
{
    internal sealed class SpilledSpotRow
    {
        /// <summary>
        /// String properties start as empty strings rather than null, so a row built without From
        /// still exports empty cells.
        /// </summary>
        public string PlateID { get; set; } = "";
        public string PlateIDNoScan { get; set; } = "";
        public string WellLabel { get; set; } = "";
        public string WellField { get; set; } = "";
        public int FOV { get; set; }
        public int TimePoint { get; set; }
        public string Channel { get; set; } = "";
        public string RaftID { get; set; } = "";
        public int ObjectID { get; set; }
        public string SegObjectKey { get; set; } = "";
        public string ImageName { get; set; } = "";
        public string ImageFullPath { get; set; } = "";
        public string CropImageName { get; set; } = "";
        public string SpotName { get; set; } = "";
        public string SpotWavelength { get; set; } = "";
        public string SpotCompartment { get; set; } = "";
        public int SpotIndex { get; set; }
        public int SpotsPerObject { get; set; }
        public int SpotAreaPixels { get; set; }
        public double SpotPerimeterPixels { get; set; }
        public double SpotMeanIntensity { get; set; }
        public double SpotTotalIntensity { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double WellX_um { get; set; }
        public double WellY_um { get; set; }
        public double PlateX_um { get; set; }
        public double PlateY_um { get; set; }
        public int ImageWidthPixels { get; set; }
        public int ImageHeightPixels { get; set; }
        public double ImagePlateOriginX_um { get; set; }
        public double ImagePlateOriginY_um { get; set; }
        public double PixelWidth_um { get; set; }
        public double PixelHeight_um { get; set; }
        public int ShapeGridWidth { get; set; }
        public int ShapeGridHeight { get; set; }
        public int ShapeBinFactor { get; set; }
        /// <summary>
        /// Starts as a shared empty array instead of null, so code reading the shape never has to
        /// check for null.
        /// </summary>
        public int[] ShapePixels { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Copies numeric values unchanged. Each string that is null on the spot becomes an empty
        /// string here, and a null ShapePixels becomes an empty array.
        /// </summary>
        public static SpilledSpotRow From(SegSpotResult spot)
        {
            return new SpilledSpotRow
            {
                PlateID = spot.PlateID ?? "",
                PlateIDNoScan = spot.PlateIDNoScan ?? "",
                WellLabel = spot.WellLabel ?? "",
                WellField = spot.WellField ?? "",
                FOV = spot.FOV,
                TimePoint = spot.TimePoint,
                Channel = spot.Channel ?? "",
                RaftID = spot.RaftID ?? "",
                ObjectID = spot.ObjectID,
                SegObjectKey = spot.SegObjectKey ?? "",
                ImageName = spot.ImageName ?? "",
                ImageFullPath = spot.ImageFullPath ?? "",
                CropImageName = spot.CropImageName ?? "",
                SpotName = spot.SpotName ?? "",
                SpotWavelength = spot.SpotWavelength ?? "",
                SpotCompartment = spot.SpotCompartment ?? "",
                SpotIndex = spot.SpotIndex,
                SpotsPerObject = spot.SpotsPerObject,
                SpotAreaPixels = spot.SpotAreaPixels,
                SpotPerimeterPixels = spot.SpotPerimeterPixels,
                SpotMeanIntensity = spot.SpotMeanIntensity,
                SpotTotalIntensity = spot.SpotTotalIntensity,
                X = spot.X,
                Y = spot.Y,
                WellX_um = spot.WellX_um,
                WellY_um = spot.WellY_um,
                PlateX_um = spot.PlateX_um,
                PlateY_um = spot.PlateY_um,
                ImageWidthPixels = spot.ImageWidthPixels,
                ImageHeightPixels = spot.ImageHeightPixels,
                ImagePlateOriginX_um = spot.ImagePlateOriginX_um,
                ImagePlateOriginY_um = spot.ImagePlateOriginY_um,
                PixelWidth_um = spot.PixelWidth_um,
                PixelHeight_um = spot.PixelHeight_um,
                ShapeGridWidth = spot.ShapeGridWidth,
                ShapeGridHeight = spot.ShapeGridHeight,
                ShapeBinFactor = spot.ShapeBinFactor,
                ShapePixels = spot.ShapePixels ?? Array.Empty<int>()
            };
        }

        /// <summary>
        /// The order of this array fixes the column order of the line, so any reader of these lines
        /// must change with it. No trailing newline is added.
        /// </summary>
        public string Export()
        {
            // Integers use the invariant culture so the text does not depend on the machine's
            // culture settings. For example, -3 is always written as "-3". X, Y and the well and
            // plate coordinates go straight to MeasurementText.Format. Mean and total intensity
            // and perimeter go through FormatOptionalDouble.
            return string.Join('\t', new[]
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
            });
        }

        /// <summary>
        /// Returns an empty string for NaN, positive infinity or negative infinity, so a missing
        /// measurement shows as an empty cell. For example, a NaN SpotMeanIntensity exports as an
        /// empty cell. Any finite value, including 0, is passed to MeasurementText.Format.
        /// </summary>
        private static string FormatOptionalDouble(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? ""
                : MeasurementText.Format(value);
        }
    }
}
