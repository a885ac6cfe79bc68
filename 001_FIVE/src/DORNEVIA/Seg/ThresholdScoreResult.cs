/*
 * Holds the scores and counts measured for one candidate combination of threshold, background
 * radius and subtract value as plain public fields, and formats them into a single log line.
 */
namespace DORNEVIA.Seg
{
    /// <summary>Score breakdown for one (threshold, bgRadius, subtract) triple.</summary>
    public sealed class ThresholdScoreResult
    {
        public int TrueThreshold;
        public int BgRadius;
        public int Subtract;
        public int MinAboveBg;
        public int RawObjectCount;
        /// <summary>
        /// ToString shows this beside RawObjectCount as N=ObjectCount/RawObjectCount.
        /// </summary>
        public int ObjectCount;
        public double CountPlausibility;
        public double ShapeQuality;
        public double ShapeCohesion;
        public double IntensityCoherence;
        public double SizeUnimodality;
        public double EdgeBiasPenalty;
        public double DebrisCleanliness;
        public double BoundaryGradient;

        public double ForegroundFraction;
        public double ObjectForegroundFraction;
        public double DebrisPixelFraction;
        public double AreaRetention;
        public double Aggressiveness;
        public double RadiusDistance;
        public double SelectionScore;
        public double CompositeScore;
        public long ElapsedMs;

        public override string ToString()
        {
            // Component scores print with two decimals and SelectionScore and CompositeScore with
            // three; SizeUnimodality, EdgeBiasPenalty, ForegroundFraction,
            // ObjectForegroundFraction and DebrisPixelFraction are held but not printed.
            return $"T={TrueThreshold} R={BgRadius} Sub={Subtract} MinBg={MinAboveBg} N={ObjectCount}/{RawObjectCount} | " +
                   $"Cnt={CountPlausibility:F2} Shp={ShapeQuality:F2} Coh={ShapeCohesion:F2} Int={IntensityCoherence:F2} " +
                   $"BGr={BoundaryGradient:F2} Deb={DebrisCleanliness:F2} Ret={AreaRetention:F2} Agg={Aggressiveness:F2} Rad={RadiusDistance:F2} Sel={SelectionScore:F3} => {CompositeScore:F3} ({ElapsedMs}ms)";
        }
    }
}
