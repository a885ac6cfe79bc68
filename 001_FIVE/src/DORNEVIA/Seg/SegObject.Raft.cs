using System.Collections.Concurrent;
using FIVE.FOVtoRaftID;
using FIVE.VelveRia;
using PointF = FIVE.Geometry.PointF;
using Size = FIVE.Geometry.Size;

namespace DORNEVIA.Seg
{
    public partial class SegObject
    {
        // Region numbers per well, handed out when no raft calibration names the region.
        private static readonly ConcurrentDictionary<string, int> RegionCounters = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Starts region numbering again for a new run.</summary>
        public static void ResetRaftIdCounters() => RegionCounters.Clear();

        /// <summary>Column prefix of the object's measurements: the settings' object name in capitals.</summary>
        public static string ResolveObjectPrefix(CropImageSettings? settings) =>
            string.IsNullOrWhiteSpace(settings?.Object_Name) ? "NUCLEI" : settings.Object_Name.Trim().ToUpperInvariant();

        /// <summary>
        /// What region objects of one image share when they are registered as rafts: the image,
        /// its pixel size and plate origin, the crop size and the segmentation grid's bin factor.
        /// </summary>
        public sealed class RaftContext
        {
            public RaftContext(XDCE_Image image, Size cropSize, int binFactor)
            {
                Image = image;
                CropSize = cropSize;
                BinFactor = Math.Max(1, binFactor);
                PixelWidthUm = image?.Parent?.PixelWidth_in_um ?? 1;
                PixelHeightUm = image?.Parent?.PixelHeight_in_um ?? 1;
                PlateOriginXUm = image?.PlateX_um ?? 0;
                PlateOriginYUm = image?.PlateY_um ?? 0;
            }

            public XDCE_Image Image { get; }
            public Size CropSize { get; }
            public int BinFactor { get; }
            public double PixelWidthUm { get; }
            public double PixelHeightUm { get; }
            public double PlateOriginXUm { get; }
            public double PlateOriginYUm { get; }

            /// <summary>Plate microns of a point on the segmentation grid.</summary>
            public (double X, double Y) ToPlate(double gridX, double gridY) =>
                (Math.FusedMultiplyAdd(gridX * BinFactor, PixelWidthUm, PlateOriginXUm),
                 Math.FusedMultiplyAdd(gridY * BinFactor, PixelHeightUm, PlateOriginYUm));
        }

        /// <summary>
        /// Registers this region in the image's rafts: the calibrated raft at its centre when the
        /// plate has a raft calibration, otherwise the next region number of its well ("R0001" …), whose corners are the
        /// region's crop box.
        /// The region's RaftID is set to that name.
        /// </summary>
        public void AddasRaftInfo(ConcurrentDictionary<string, xI_RaftInfo> rafts, XDCE_Image xI, RaftContext context)
        {
            if (rafts == null || xI == null) return;
            context ??= new RaftContext(xI, default, 1);
            var (plateX, plateY) = context.ToPlate(Center_X, Center_Y);

            ReturnRaft raft = null;
            var calibration = xI.Parent?.CalibrationRaftSettings;
            if (calibration != null)
                raft = calibration.FindRaftID_RR(plateX, plateY);
            if (string.IsNullOrWhiteSpace(raft?.RaftID))
            {
                string well = (xI.Parent?.PlateID ?? "") + "|" + (xI.WellLabel ?? "");
                int number = RegionCounters.AddOrUpdate(well, 1, (_, n) => n + 1);
                // The region's extent is its crop box, kept as the raft's corners in plate microns.
                double halfW = context.CropSize.Width / 2.0 * context.PixelWidthUm, halfH = context.CropSize.Height / 2.0 * context.PixelHeightUm;
                raft = new ReturnRaft(new UnknownRaft(plateX, plateY))
                {
                    RaftID = "R" + number.ToString("D4", System.Globalization.CultureInfo.InvariantCulture),
                    RaftCorners =
                    [
                        Tuple.Create(plateX - halfW, plateY - halfH), Tuple.Create(plateX + halfW, plateY - halfH),
                        Tuple.Create(plateX + halfW, plateY + halfH), Tuple.Create(plateX - halfW, plateY + halfH),
                    ],
                };
            }
            RaftID = raft.RaftID;
            PointF fraction = xI.Fraction_FromPlateCoordinates(new PointF((float)plateX, (float)plateY));
            rafts.TryAdd(raft.RaftID, new xI_RaftInfo(raft, plateX, plateY, fraction));
        }
    }
}
