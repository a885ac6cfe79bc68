/*
 * Holds the sweep ranges, size filters, early-stop limits and scoring weights for a search over
 * threshold, background radius and subtract value. IterationCount multiplies the number of
 * threshold values by the radius count only when adaptive mode sweeps the radius, and by the
 * subtract count only when adaptive mode derives the minimum-above-background from the threshold.
 * MinAboveBgForThreshold returns either the fixed MinAboveBg or threshold minus subtract. Validate
 * throws on non-positive steps and inverted ranges, and repairs other out-of-range values in
 * place.
 */
using System;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Sweep ranges and stopping parameters for the threshold / BG-radius optimizer.
    /// </summary>
    public sealed class ThresholdSearchSettings
    {
        // -------------------------------------------------------------
        // Threshold sweep
        // -------------------------------------------------------------

        public int ThresholdMin { get; set; } = 80;
        public int ThresholdMax { get; set; } = 150;
        public int ThresholdStep { get; set; } = 1;

        // -------------------------------------------------------------
        // BG radius sweep (adaptive thresholding only)
        // -------------------------------------------------------------

        public int BgRadiusMin { get; set; } = 8;
        public int BgRadiusMax { get; set; } = 12;
        public int BgRadiusStep { get; set; } = 1;

        /// <summary>
        /// When false, the radius and subtract ranges add a factor of one to IterationCount, and
        /// MinAboveBgForThreshold always returns the fixed MinAboveBg.
        /// </summary>
        public bool UseAdaptive { get; set; } = true;

        public bool SweepBgRadius { get; set; }

        /// <summary>
        /// Takes effect only together with UseAdaptive; it switches the minimum-above-background to
        /// threshold minus subtract and lets the subtract range count toward IterationCount.
        /// </summary>
        public bool DeriveMinAboveBgFromThreshold { get; set; } = true;

        /// <summary>
        /// Used as the subtract value by the one-argument MinAboveBgForThreshold overload.
        /// </summary>
        public int MinAboveBgOffset { get; set; } = 75;

        /// <summary>
        /// With both bounds at 75 the subtract range holds a single value, so it adds a factor of
        /// one to IterationCount.
        /// </summary>
        public int SubtractMin { get; set; } = 75;
        public int SubtractMax { get; set; } = 75;
        public int SubtractStep { get; set; } = 1;

        public bool UseSliceMask { get; set; }

        /// <summary>
        /// With the defaults, thresholds 80..150 step 1 give 71 values, the radius factor is 1
        /// because SweepBgRadius is false, and subtract 75..75 gives 1, so the count is 71. Turning
        /// on SweepBgRadius adds radii 8..12, which gives 5 and raises the count to 355.
        /// </summary>
        public int IterationCount =>
            CountRange(ThresholdMin, ThresholdMax, ThresholdStep) *
            (UseAdaptive && SweepBgRadius ? CountRange(BgRadiusMin, BgRadiusMax, BgRadiusStep) : 1) * (UseAdaptive && DeriveMinAboveBgFromThreshold ? CountRange(SubtractMin, SubtractMax, SubtractStep) : 1);

        public int MinAboveBg { get; set; } = 15;
        public int AbsFloor { get; set; } = 40;

        public bool CloseAndFillAdaptive { get; set; } = true;

        public int MinAboveBgForThreshold(int threshold)
        {
            return MinAboveBgForThreshold(threshold, MinAboveBgOffset);
        }

        public int MinAboveBgForThreshold(int threshold, int subtract)
        {
            if (!UseAdaptive || !DeriveMinAboveBgFromThreshold)
            {
                return MinAboveBg;
            }

            // Floors the result at 5: threshold 100 with subtract 75 gives 25, while threshold 70
            // gives -5, which is raised to 5.
            return Math.Max(5, threshold - subtract);
        }

        // -------------------------------------------------------------
        // Size filters (pixels) - applied per iteration
        // -------------------------------------------------------------

        public int MinAreaPixels { get; set; }
        /// <summary>
        /// Validate resets zero or negative values to int.MaxValue, which leaves no upper limit.
        /// </summary>
        public int MaxAreaPixels { get; set; } = int.MaxValue;
        public float MinHeightWidthRatio { get; set; }
        public float ShorterDimMinSize { get; set; }

        // -------------------------------------------------------------
        // Speed / early-exit
        // -------------------------------------------------------------

        public int SliceModulusFactor { get; set; } = 1;
        /// <summary>
        /// Validate resets values outside (0, 1] to 0.7.
        /// </summary>
        public double MaxForegroundFraction { get; set; } = 0.7;

        public bool UseCenterOutEarlyStop { get; set; } = true;
        /// <summary>
        /// Validate resets zero or negative values to 10, not to the initial value of 8.
        /// </summary>
        public int EarlyStopWorseRun { get; set; } = 8;

        // -------------------------------------------------------------
        // Expected object count
        // -------------------------------------------------------------

        public int ExpectedObjectCount { get; set; } = 200;
        public int ExpectedObjectCountStdDev { get; set; } = 100;

        // -------------------------------------------------------------
        // Edge and debris penalties
        // -------------------------------------------------------------

        public double FOVEdgeBandFraction { get; set; } = 0.05;
        public int DebrisAreaMaxPixels { get; set; } = 35;

        // -------------------------------------------------------------
        // Aggressiveness, area retention, and balanced selection
        // -------------------------------------------------------------

        public int PreferredBgRadius { get; set; } = 10;
        public double AggressivenessPenaltyWeight { get; set; } = 0.015;
        public double AggressivenessThresholdWeight { get; set; } = 1.0;
        public double AggressivenessRadiusWeight { get; set; }
        public double RadiusDistancePenaltyWeight { get; set; } = 0.035;

        public double AreaRetentionPenaltyWeight { get; set; } = 0.16;
        public double AreaRetentionCompositeWindow { get; set; } = 0.15;
        public double AreaRetentionTarget { get; set; } = 0.90;
        public double SelectionCompositeTieWindow { get; set; } = 0.025;

        /// <summary>
        /// Validate clamps only Weight_Cohesion at zero; the other weights are kept as set.
        /// </summary>
        public double Weight_Count { get; set; } = 0.03;
        public double Weight_Shape { get; set; } = 0.10;
        public double Weight_Cohesion { get; set; } = 0.15;
        public double Weight_Intensity { get; set; } = 0.46;
        public double Weight_Unimodal { get; set; } = 0.05;
        public double Weight_Edge { get; set; } = 0.04;
        public double Weight_Debris { get; set; } = 0.075;
        public double Weight_BoundaryGradient { get; set; } = 0.15;


        public double FragmentGapPixels { get; set; } = 8.0;

        public double FragmentAreaMultiplier { get; set; } = 2.0;

        /// <summary>
        /// The radius range is checked whenever adaptive mode is on, even if the radius is not
        /// swept. The subtract range is checked only under the same condition that lets it count in
        /// IterationCount.
        /// </summary>
        internal void Validate()
        {
            if (ThresholdStep <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ThresholdStep), "Threshold step must be positive.");
            }

            if (BgRadiusStep <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(BgRadiusStep), "BG radius step must be positive.");
            }

            if (SubtractStep <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(SubtractStep), "Subtract step must be positive.");
            }

            if (ThresholdMax < ThresholdMin)
            {
                throw new ArgumentException("Threshold max must be greater than or equal to threshold min.");
            }

            if (UseAdaptive && BgRadiusMax < BgRadiusMin)
            {
                throw new ArgumentException("BG radius max must be greater than or equal to BG radius min.");
            }

            if (UseAdaptive && DeriveMinAboveBgFromThreshold && SubtractMax < SubtractMin)
            {
                throw new ArgumentException("Subtract max must be greater than or equal to subtract min.");
            }

            // From here on, invalid soft limits are replaced in place instead of throwing, so
            // calling Validate changes the object.
            if (MaxAreaPixels <= 0)
            {
                MaxAreaPixels = int.MaxValue;
            }

            if (SliceModulusFactor <= 0)
            {
                SliceModulusFactor = 1;
            }

            if (MaxForegroundFraction <= 0 || MaxForegroundFraction > 1)
            {
                MaxForegroundFraction = 0.7;
            }

            if (EarlyStopWorseRun <= 0)
            {
                EarlyStopWorseRun = 10;
            }

            if (DebrisAreaMaxPixels <= 0)
            {
                DebrisAreaMaxPixels = 35;
            }

            if (AggressivenessPenaltyWeight < 0)
            {
                AggressivenessPenaltyWeight = 0;
            }

            if (AggressivenessThresholdWeight < 0)
            {
                AggressivenessThresholdWeight = 0;
            }

            if (AggressivenessRadiusWeight < 0)
            {
                AggressivenessRadiusWeight = 0;
            }

            if (RadiusDistancePenaltyWeight < 0)
            {
                RadiusDistancePenaltyWeight = 0;
            }

            if (PreferredBgRadius <= 0)
            {
                PreferredBgRadius = 10;
            }

            if (AreaRetentionPenaltyWeight < 0)
            {
                AreaRetentionPenaltyWeight = 0;
            }

            if (AreaRetentionCompositeWindow < 0)
            {
                AreaRetentionCompositeWindow = 0;
            }

            // A target outside (0, 1] falls back to 0.90.
            if (AreaRetentionTarget <= 0 || AreaRetentionTarget > 1)
            {
                AreaRetentionTarget = 0.90;
            }

            if (SelectionCompositeTieWindow < 0)
            {
                SelectionCompositeTieWindow = 0;
            }

            if (Weight_Cohesion < 0)
            {
                Weight_Cohesion = 0;
            }

            // A negative gap is clamped to zero, and a non-positive multiplier is reset to its
            // initial value of 2.0.
            if (FragmentGapPixels < 0)
                FragmentGapPixels = 0;
            if (FragmentAreaMultiplier <= 0)
                FragmentAreaMultiplier = 2.0;
        
        }

        /// <summary>
        /// Integer division drops a partial last step; for example, 8..12 with step 3 gives 4/3 + 1
        /// = 2 values (8 and 11). Math.Max keeps a zero step from dividing by zero even before
        /// Validate has run.
        /// </summary>
        private static int CountRange(int min, int max, int step)
        {
            return ((max - min) / Math.Max(1, step)) + 1;
        }
    }
}
