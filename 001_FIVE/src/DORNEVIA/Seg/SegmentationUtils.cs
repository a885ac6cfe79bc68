/*
 * Static helpers behind a nuclear segmentation run. They turn string key/value run arguments into
 * validated crop settings, pick the object engine for an image from its well and field-of-view
 * scope, and post-process binary foreground masks and the objects segmented from them.
 * CreateCropSettings parses the arguments into a CropImageSettings and finishes by calling
 * SanitizeCropSettings, which repairs out-of-range fields in place; SanitizeRunSettings applies
 * the same kind of repair to the raw argument dictionary. BuildAdaptiveOtsuForeground thresholds
 * 16-bit pixels and hands the mask to ShapeDeclump, optionally rescuing bright pixels in oversized
 * clumps through RescueBrightObjectsInClumps and reporting split objects through
 * MarkShapeSplitObjects. Other methods filter objects, bin histograms into 32 fractions, add
 * neighbour and density metrics, plan border crops and build output names, keeping no state
 * between calls.
 */
using FIVE;
using FIVE.VelveRia;
using FIVE.Geometry;
using DORNEVIA.Utilities;
using OpenCvSharp;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Point = FIVE.Geometry.Point;
using Size = FIVE.Geometry.Size;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Every member is static or a nested type, so there is no instance state; each method works
    /// only through its arguments and changes the settings, masks or objects passed to it.
    /// </summary>
    public class SegmentationUtils
    {
        /// <summary>
        /// Direct means the whole crop lies inside the usable area. Padded means only part does,
        /// and the rest must be filled. Rejected means PlanCrop refused the crop and RejectReason
        /// says why.
        /// </summary>
        public enum CropStrategy : byte { Direct, Padded, Rejected }
        /// <summary>
        /// Immutable result of PlanCrop. The constructor is private, so every value comes from
        /// Direct, Padded or Reject, and each of these fills only the fields that its strategy
        /// uses.
        /// </summary>
        public readonly struct CropPlan
        {
            public readonly CropStrategy Strategy;
            public readonly Rectangle SourceRect;   // valid region in source coords
            public readonly Point DestOffset;       // where in dest canvas (only for padded)
            /// <summary>
            /// Total padding columns on the left and right combined, not on one side only; PaddingY
            /// likewise sums top and bottom rows.
            /// </summary>
            public readonly int PaddingX;
            public readonly int PaddingY;
            /// <summary>
            /// Null for Direct and Padded plans; only Reject fills it with a readable message.
            /// </summary>
            public readonly string RejectReason;

            /// <summary>
            /// A direct plan has no offset and no padding; SourceRect is the full crop rectangle.
            /// </summary>
            public static CropPlan Direct(Rectangle src)
                => new(CropStrategy.Direct, src, Point.Empty, 0, 0, null);
            public static CropPlan Padded(Rectangle src, Point destOffset, int padX, int padY)
                => new(CropStrategy.Padded, src, destOffset, padX, padY, null);
            public static CropPlan Reject(string reason)
                => new(CropStrategy.Rejected, Rectangle.Empty, Point.Empty, 0, 0, reason);

            private CropPlan(CropStrategy s, Rectangle r, Point d, int px, int py, string reason)
            { Strategy = s; SourceRect = r; DestOffset = d; PaddingX = px; PaddingY = py; RejectReason = reason; }
        }

        /// <summary>
        /// Here it only hosts the result type for a cell mask build.
        /// </summary>
        public static class MaskBuilder
        {
            /// <summary>
            /// Pairs a cell mask with a nuclear mask. The constructor throws ArgumentNullException
            /// for either null array, so a constructed value always holds both; only the struct's
            /// default value can carry nulls.
            /// </summary>
            public readonly struct CellMaskBuildResult
            {
                public byte[] CellMask { get; }
                public byte[] NuclearMask { get; }

                public CellMaskBuildResult(byte[] cellMask, byte[] nuclearMask)
                {
                    CellMask = cellMask ?? throw new ArgumentNullException(nameof(cellMask));
                    NuclearMask = nuclearMask ?? throw new ArgumentNullException(nameof(nuclearMask));
                }
            }
        }

        /// <summary>
        /// Returns the objects that may be exported and sets PassedCheck on each non-null input
        /// object: false first, then true if kept. With useNeuralObjects set, every non-null object
        /// is kept without area, shape or fill tests. Null entries are skipped and left untouched,
        /// and a null sequence gives an empty list.
        /// </summary>
        internal static List<SegObject> SelectExportEligibleObjects(
            IEnumerable<SegObject> objects, int minArea, int maxArea,
            float minimumHeightWidthRatio, bool useNeuralObjects,
            float minimumNucleiFill = 0f)
        {
            var selected = new List<SegObject>();
            if (objects is null) return selected;
            // Area limits are normalised first. For example, minArea 0 with maxArea 50 gives
            // 1..50, maxArea 0 or below gives no upper limit (int.MaxValue), and minArea 100 with
            // maxArea 50 raises the maximum to 100.
            int min = Math.Max(1, minArea);
            int max = maxArea > 0 ? Math.Max(min, maxArea) : int.MaxValue;
            float minRatio = Math.Max(0f, minimumHeightWidthRatio);

            foreach (var objO in objects)
            {
                if (objO is null) continue;
                // Reset before testing, so an object rejected on this call does not keep a true
                // flag from an earlier call.
                objO.PassedCheck = false;
                if (!useNeuralObjects)
                {
                    int npix = objO.m_Area_Pixels;
                    if (npix < min || npix > max) continue;
                    var s = objO.Size;
                    // Objects with zero or negative size are dropped before the ratio, which would
                    // otherwise divide by zero.
                    if (s.Width <= 0f || s.Height <= 0f) continue;
                    // Short side over long side, always in (0, 1] regardless of orientation. A 10
                    // by 40 object gives 0.25 and fails a minimum of 0.3; a minimum of 0 turns the
                    // test off.
                    float ratio = MathF.Min(s.Width, s.Height) / MathF.Max(s.Width, s.Height);
                    if (minRatio > 0f && ratio < minRatio) continue;
                    if (!PassesNucleiFill(objO, minimumNucleiFill)) continue;
                }
                objO.PassedCheck = true;
                selected.Add(objO);
            }
            return selected;
        }

        /// <summary>
        /// Passes when the minimum is not above zero, which includes NaN since NaN &gt; 0 is false.
        /// Otherwise the ellipse fill must reach the minimum capped at 1, so a setting of 1.5
        /// demands a fill of at least 1.
        /// </summary>
        internal static bool PassesNucleiFill(SegObject obj, float minimumNucleiFill)
        {
            return !(minimumNucleiFill > 0f)
                || obj.m_EllipseFill >= Math.Min(minimumNucleiFill, 1f);
        }

        /// <summary>
        /// Bundle of loosened segmentation values returned by ResolveEmptyObjectRetry.
        /// </summary>
        internal readonly record struct EmptyObjectRetryParameters(
            float Threshold,
            int BackgroundMinAbove,
            int BackgroundRadius,
            int MinimumThreshold);

        /// <summary>
        /// Derives looser values from the current ones. Threshold 100, radius 60 and minimum 40
        /// give 97, max(5, 97 - 75) = 22, (int)(60 * 1.15) = 69 and 35. A threshold of 50 gives 47,
        /// and the background minimum falls back to its floor of 5.
        /// </summary>
        internal static EmptyObjectRetryParameters ResolveEmptyObjectRetry(
            float threshold, int backgroundRadius, int minimumThreshold)
        {
            var retryThreshold = threshold - 3;
            return new EmptyObjectRetryParameters(
                retryThreshold,
                Math.Max(5, (int)(retryThreshold - 75)),
                (int)(backgroundRadius * 1.15),
                minimumThreshold - 5);
        }

        /// <summary>
        /// The first value is the floor applied when the background minimum-above override is
        /// automatic; the second is the lowest explicit override that
        /// TryNormalizeBgMinAboveOverride accepts and that ApplyBgMinAboveOverride enforces.
        /// </summary>
        public const int MinimumNuclearMinAbove = 5;
        public const int MinimumNuclearMinAboveOverride = 4;
        /// <summary>
        /// Number of output bins for both histogram methods. Those methods also divide by the
        /// literal 32 and use 31 as the last bin index, so these values must stay equal.
        /// </summary>
        public const int HistogramBinCount = 32;
        /// <summary>
        /// Argument keys shared by SanitizeRunSettings, which fills their defaults, and
        /// CreateCropSettings, which parses them. The text, including the "(y)" suffix, must match
        /// the keys used in the argument dictionary.
        /// </summary>
        public const string AdaptiveOtsuModeKey = "Adaptive Otsu Mode(y)";
        public const string AdaptiveOtsuWindowKey = "Adaptive Otsu Window (px)";
        public const string AdaptiveOtsuSmoothingScaleKey = "Adaptive Otsu Smoothing Scale";
        public const string AdaptiveOtsuCorrectionFactorKey = "Adaptive Otsu Correction Factor";
        public const string AdaptiveOtsuLowerBoundKey = "Adaptive Otsu Lower Bound";
        public const string AdaptiveOtsuUpperBoundKey = "Adaptive Otsu Upper Bound";
        /// <summary>
        /// Only ever removed from the arguments by SanitizeRunSettings, so it never reaches later
        /// stages.
        /// </summary>
        private const string LegacyAdaptiveOtsuTypicalDiameterKey =
            "Adaptive Otsu Typical Diameter (px)";
        public const string AdaptiveOtsuMultiLevelKey = "Adaptive Otsu Multi-Level(y)";
        public const string AdaptiveOtsuBackgroundKey = "Adaptive Otsu Background Subtraction (px)";
        public const string AdaptiveOtsuFloorKey = "Adaptive Otsu Minimum Floor (%)";
        public const string AdaptiveOtsuClumpLimitKey =
            "Adaptive Otsu Clump Limit (x largest nucleus)";
        /// <summary>
        /// Stored on the 0 to 1 scale used by the adaptive bounds, that is 8 on a 0 to 255 scale.
        /// </summary>
        public const double DefaultAdaptiveOtsuLowerBound = 8.0 / 255.0;
        public const double DefaultAdaptiveOtsuFloorPercent = 70;
        /// <summary>
        /// SanitizeAdaptiveOtsuSettings clamps the configured background radius to 0..500 before
        /// CreateAdaptiveOtsuOptions multiplies it by the bin factor.
        /// </summary>
        public const int MaximumAdaptiveOtsuBackgroundRadius = 500;
        /// <summary>
        /// A clump limit of 0 disables it. A negative or non-finite limit becomes 20, and a
        /// positive limit below 2 is raised to 2.
        /// </summary>
        public const double DefaultAdaptiveOtsuClumpLimit = 20;
        public const double MinimumAdaptiveOtsuClumpLimit = 2;

        /// <summary>
        /// Fills hairline-sized gaps in an object mask before shape analysis so
        /// contours remain closed around their intended nuclei.
        /// </summary>
        private const int WatershedCrackClosingRadius = 3;

        /// <summary>
        /// Splits touching foreground objects along the shape-declumping lines. Foreground value 1
        /// marks object pixels; the result has 1 for kept pixels and 0 for background and
        /// separation lines. clumpIds receives the 4-connected labels of the unclosed input, which
        /// MarkShapeSplitObjects later reads. When given, sizeRejected collects the rectangles that
        /// the declumper reports.
        /// </summary>
        internal static byte[] SplitTouchingObjectsByShape(
            byte[] foreground, int width, int height, CropImageSettings settings,
            out int[] clumpIds,
            List<RectangleF>? sizeRejected = null)
        {
            // Label clumps from the unclosed binary mask; closing is applied
            // only to the input of the shape declumping.
            int pixels = checked(width * height);
            var binary = new byte[pixels];
            // Only an exact 1 counts as foreground; any other nonzero value, such as 255, is
            // treated as background.
            for (int i = 0; i < pixels; i++) binary[i] = foreground[i] == 1 ? (byte)1 : (byte)0;
            clumpIds = LabelFourConnected(binary, width, height);
            // The closed mask feeds only the declumping. Labels come from the unclosed mask, so
            // clumpIds line up with the caller's pixels.
            var closed = CloseMask(binary, width, height, WatershedCrackClosingRadius);
            // Bin 1 here, so the diameters stay in this mask's own pixels; see
            // DiameterRangeFromAreas for a worked example.
            var (minimumDiameter, maximumDiameter) = DiameterRangeFromAreas(settings, 1);
            // A result of 0 means no clump size limit is passed to the declumper.
            long clumpLimitPx = ResolveAdaptiveOtsuClumpLimitPixels(settings, maximumDiameter);
            // The rejected-rectangle callback is created only when the caller supplied a list, so
            // no work is done when there is nowhere to report.
            var segmented = ShapeDeclump.Apply(
                closed, width, height, minimumDiameter, maximumDiameter,
                out var _,
                null,
                sizeRejected == null ? null
                    : r => sizeRejected.Add(r),
                clumpLimitPx,
                null,
                true);
            int clumpCount = 0;
            // Labels run from 1 upward with no gaps, so the largest label equals the number of
            // clumps and can size the flag array.
            for (int i = 0; i < pixels; i++) if (clumpIds[i] > clumpCount) clumpCount = clumpIds[i];
            // A clump that lost any foreground pixel during declumping is
            // kept whole rather than split.
            var clumps = new bool[clumpCount + 1];
            // A clump is flagged as soon as any of its original foreground pixels comes back
            // unlabelled from declumping.
            for (int i = 0; i < pixels; i++)
                if (binary[i] == 1 && segmented[i] == 0) clumps[clumpIds[i]] = true;
            var split = new byte[pixels];
            // Only the pixel with the higher label on a shared edge is cleared. For two bodies
            // labelled 2 and 3 side by side, the 3 pixel sees a lower label and becomes 0, while
            // the 2 pixel sees a higher one and stays, so the cut is one pixel wide.
            static bool IsLowerLabel(int neighbour, int label)
                => neighbour > 0 && neighbour < label;
            for (int i = 0; i < pixels; i++)
            {
                if (binary[i] != 1) continue;
                int label = segmented[i];
                // Pixels of a flagged clump, and unlabelled pixels, are copied as foreground
                // without any cut.
                if (clumps[clumpIds[i]] || label == 0) { split[i] = 1; continue; }
                // The column is needed so that the left and right tests do not wrap into the
                // neighbouring row; the row tests only check array bounds.
                int x = i % width;
                // Separation line: a 4-neighbour carries a lower nonzero label.
                bool boundary = (x > 0 && IsLowerLabel(segmented[i - 1], label))
                    || (x + 1 < width && IsLowerLabel(segmented[i + 1], label))
                    || (i >= width && IsLowerLabel(segmented[i - width], label))
                    || (i + width < pixels && IsLowerLabel(segmented[i + width], label));
                split[i] = boundary ? (byte)0 : (byte)1;
            }
            return split;
        }

        /// <summary>
        /// Morphological closing with an elliptical kernel of side 2 * radius + 1, for example 7 by
        /// 7 for radius 3. Gaps and holes narrower than the kernel are filled, and 0/1 input stays
        /// 0/1. mask must hold at least width * height bytes.
        /// </summary>
        internal static byte[] CloseMask(byte[] mask, int width, int height, int radius)
        {
            var closed = new byte[mask.Length];
            // Both arrays are pinned and wrapped as OpenCV matrices without copying, so
            // MorphologyEx writes straight into closed; the matrices are valid only inside this
            // block.
            unsafe
            {
                fixed (byte* sourcePointer = mask, destinationPointer = closed)
                using (var source = Mat.FromPixelData(height, width, MatType.CV_8UC1, (IntPtr)sourcePointer))
                using (var destination = Mat.FromPixelData(height, width, MatType.CV_8UC1, (IntPtr)destinationPointer))
                using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(radius * 2 + 1, radius * 2 + 1)))
                    Cv2.MorphologyEx(source, destination, MorphTypes.Close, kernel);
            }
            return closed;
        }

        /// <summary>Assigns a positive component id to every 4-connected source pixel; zero otherwise.</summary>
        internal static int[] LabelFourConnected(byte[] mask, int width, int height)
        {
            // Iterative flood fill with an explicit stack. Labels are numbered from 1 in the
            // raster order of each component's first pixel. Each pixel is labelled before it is
            // pushed, so it is pushed at most once and the stack never needs more than the pixel
            // count.
            int pixels = checked(width * height);
            var labels = new int[pixels];
            // Math.Max keeps the rented size positive for an empty image; a rented array can be
            // longer than requested, which is harmless here.
            var stack = ArrayPool<int>.Shared.Rent(Math.Max(1, pixels));
            try
            {
                int nextLabel = 0;
                for (int start = 0; start < pixels; start++)
                {
                    // Only an exact 1 starts a component, matching the test used on neighbours.
                    if (mask[start] != 1 || labels[start] != 0) continue;
                    int label = ++nextLabel;
                    labels[start] = label;
                    int depth = 0;
                    stack[depth++] = start;
                    while (depth > 0)
                    {
                        int index = stack[--depth];
                        // The column test stops x - 1 and x + 1 from wrapping into the previous or
                        // next row.
                        int x = index % width;
                        if (x > 0 && mask[index - 1] == 1 && labels[index - 1] == 0)
                        { labels[index - 1] = label; stack[depth++] = index - 1; }
                        if (x + 1 < width && mask[index + 1] == 1 && labels[index + 1] == 0)
                        { labels[index + 1] = label; stack[depth++] = index + 1; }
                        if (index >= width && mask[index - width] == 1 && labels[index - width] == 0)
                        { labels[index - width] = label; stack[depth++] = index - width; }
                        if (index + width < pixels && mask[index + width] == 1 && labels[index + width] == 0)
                        { labels[index + width] = label; stack[depth++] = index + width; }
                    }
                }
            }
            finally
            {
                // The stack goes back to the shared pool even when an exception escapes the fill.
                ArrayPool<int>.Shared.Return(stack);
            }
            return labels;
        }

        /// <summary>
        /// Sets FromWatershed and SplitAlgorithm on each object. An object belongs to the clump of
        /// the first of its pixels that carries a clump id. It counts as split when its clump holds
        /// more than one object, or in every clump when knownSplitParents is set. For example,
        /// objects A and B in clump 5 and C alone in clump 7 mark A and B with algorithm, and C
        /// with None.
        /// </summary>
        internal static void MarkShapeSplitObjects(
            IEnumerable<SegObject> objects, int[] clumpIds, int width,
            NuclearSplittingAlgorithm algorithm = NuclearSplittingAlgorithm.ShapeWatershed,
            // When set, every body inside a clump counts as split, even a lone one.
            bool knownSplitParents = false)
        {
            var assignments = new List<(SegObject Object, int ClumpId)>();
            var bodiesPerClump = new Dictionary<int, int>();
            foreach (var o in objects)
            {
                int clumpId = 0;
                uint[] flatPixels = o.FlatPixels;
                // The scan stops at the first pixel with a nonzero clump id. An object lying
                // wholly on unlabelled pixels keeps id 0 and is never marked as split.
                for (int i = 0; i < flatPixels.Length && clumpId == 0; i++)
                {
                    uint packed = flatPixels[i];
                    // Each pixel is packed with y in the high 16 bits and x in the low 16;
                    // 0x00030010 decodes to y 3, x 16, index 3 * width + 16.
                    clumpId = clumpIds[(int)(packed >> 16) * width + (int)(packed & 0xFFFF)];
                }
                assignments.Add((o, clumpId));
                if (clumpId > 0)
                    bodiesPerClump[clumpId] = bodiesPerClump.TryGetValue(clumpId, out int bodies)
                        ? bodies + 1 : 1;
            }
            // A second pass is needed because an object's flag depends on the final body count of
            // its clump, which is only complete after every object has been assigned.
            foreach (var (o, clumpId) in assignments)
            {
                o.FromWatershed = clumpId > 0 && (knownSplitParents || bodiesPerClump[clumpId] > 1);
                o.SplitAlgorithm = o.FromWatershed
                    ? algorithm
                    : NuclearSplittingAlgorithm.None;
            }
        }

        /// <summary>
        /// Writes 32 equal-width bin fractions under keys made of the prefix and a two-digit index,
        /// such as prefix00 to prefix31, overwriting existing keys. When the bins cannot be built,
        /// the dictionary is left unchanged.
        /// </summary>
        public static void BinHistogramLinear(int[] hist, int min, int max, int validCount, string prefix, SortedList<string, float> binIntensities)
        {
            if (!TryCreateLinearHistogramBins(hist, min, max, validCount, out var values))
            {
                return;
            }

            for (int i = 0; i < HistogramBinCount; i++)
            {
                binIntensities[$"{prefix}{i:D2}"] = values[i];
            }
        }

        /// <summary>
        /// Equal-count binning: each bin receives about validCount / 32 pixels taken in intensity
        /// order, and a single intensity's count may be split across bins. Values are counts
        /// divided by validCount. Nothing is written when validCount is 0 or max &lt;= min, and
        /// hist must be indexable from min through max.
        /// </summary>
        public static void BinHistogramQuantile(int[] hist, int min, int max, int validCount, string prefix, SortedList<string, float> binIntensities)
        {
            if (validCount == 0 || max <= min) return;

            double binSize = validCount / 32.0; // exact count of pixels per bin
            double binValue = 1.0 / validCount; // fraction value assigned to each bin
            Span<double> counts = stackalloc double[HistogramBinCount];
            counts.Clear();

            // Two-pointer greedy fill: walk histogram bins and distribute counts sequentially
            int bin = 0;
            double binFilled = 0;

            // Intensities are walked from low to high, so each bin holds a contiguous slice of the
            // ordered pixels.
            for (int i = min; i <= max; i++)
            {
                int cnt = hist[i];
                if (cnt == 0) continue;

                int remaining = cnt;
                while (remaining > 0 && bin < HistogramBinCount)
                {
                    // needed is how far this bin is from its cumulative target. With validCount
                    // 64, binSize is 2; a first intensity with 5 pixels gives 2 to bin 0, 2 to bin
                    // 1 and 1 to bin 2, which stays open at 5 of its 5.5 mark.
                    double needed = binSize * (bin + 1) - binFilled;
                    // The last bin takes everything that remains, so no count is lost to rounding.
                    int assign = bin == 31 ? remaining : Math.Min(remaining, (int)Math.Ceiling(needed));
                    counts[bin] += assign;
                    binFilled += assign;
                    remaining -= assign;

                    // The 0.5 tolerance allows a bin to close when rounding up the needed count
                    // leaves it just short of a fractional target; bin never moves past 31.
                    if (binFilled >= binSize * (bin + 1) - 0.5 && bin < 31) bin++;
                }

                if (remaining > 0)
                    counts[31] += remaining; // overflow to last bin
            }

            for (int i = 0; i < HistogramBinCount; i++)
            {
                // Each bin's count times 1 / validCount gives its share of the valid pixels.
                binIntensities[$"{prefix}{i:D2}"] = (float)(counts[i] * binValue);
            }
        }

        /// <summary>
        /// Equal-width bins over min..max inclusive, each (max - min + 1) / 32 wide. Fractions are
        /// divided by validCount, so they sum to 1 only when validCount equals the histogram total
        /// in that range. Returns false with an empty array when validCount is 0 or max &lt;= min.
        /// </summary>
        public static bool TryCreateLinearHistogramBins(
            int[] hist,
            int min,
            int max,
            int validCount,
            out float[] values)
        {
            values = Array.Empty<float>();
            if (validCount == 0 || max <= min) return false;

            values = new float[HistogramBinCount];
            // With min 0 and max 255 each bin is 8 values wide, so intensity 17 falls into bin 2.
            double binWidth = (max - min + 1) / 32.0;
            double binValue = 1.0 / validCount;
            Span<int> counts = stackalloc int[HistogramBinCount];
            counts.Clear();

            for (int i = min; i <= max; i++)
            {
                int cnt = hist[i];
                if (cnt == 0) continue;
                int targetBin = (int)((i - min) / binWidth);
                // Guards against the bin index reaching 32 when the division rounds the top
                // intensity upward.
                if (targetBin >= HistogramBinCount) targetBin = 31;
                counts[targetBin] += cnt;
            }

            for (int i = 0; i < HistogramBinCount; i++) values[i] = (float)(counts[i] * binValue);
            return true;
        }

        /// <summary>
        /// Derives the grid from the full image size divided by the bin factor, each at least 1; a
        /// 2048 by 2048 image with bin 2 gives a 1024 by 1024 grid.
        /// </summary>
        public static void ApplySpatialMetrics(
            XDCE_Image xI, SegObject[] passed, int binFactor,
            double sigma1 = 48, double sigma2 = 96)
        {
            int bf = Math.Max(1, binFactor);
            int fullW = Math.Max(1, xI.Width_Pixels);
            int fullH = Math.Max(1, xI.Height_Pixels);
            ApplySpatialMetrics(xI, passed, fullW, fullH,
                Math.Max(1, fullW / bf), Math.Max(1, fullH / bf),
                sigma1, sigma2);
        }

        /// <summary>
        /// Gathers each object's primary-mask centroid, passes them to ComputeSpatialMetrics with
        /// the grid scale, micron pixel size and two sigmas, then writes the nearest neighbour, its
        /// distance and two density values back onto each object. KDE_48 and KDE_96 receive the
        /// values computed with sigma1 and sigma2, whatever those sigmas are. Returns at once for
        /// an empty array.
        /// </summary>
        public static void ApplySpatialMetrics(
            XDCE_Image xI, SegObject[] passed,
            int sourceWidth, int sourceHeight,
            int gridWidth, int gridHeight,
            double sigma1 = 48, double sigma2 = 96)
        {
            int n = passed.Length;
            if (n == 0) return;

            // Pooled arrays can be longer than requested; only the first n entries are filled and
            // read, and n is passed along so the callee knows the true count.
            var xs = ArrayPool<float>.Shared.Rent(n);
            var ys = ArrayPool<float>.Shared.Rent(n);
            var nn = ArrayPool<int>.Shared.Rent(n);
            var nnDist = ArrayPool<float>.Shared.Rent(n);
            var k48 = ArrayPool<float>.Shared.Rent(n);
            var k96 = ArrayPool<float>.Shared.Rent(n);

            try
            {
                for (int i = 0; i < n; i++)
                {
                    var shape = passed[i].GetPrimaryMaskShapeFeatureSnapshot();
                    xs[i] = shape.Centroid.X;
                    ys[i] = shape.Centroid.Y;
                }

                // The scale arguments are source pixels per grid cell, for example 2.0 for a 2048
                // source on a 1024 grid.
                CoreImageLoader.CoreLogicMath.ComputeSpatialMetrics(
                    xs, ys, n,
                    (double)sourceWidth / Math.Max(1, gridWidth), (double)sourceHeight / Math.Max(1, gridHeight),
                    xI.Parent.PixelWidth_in_um, xI.Parent.PixelHeight_in_um,
                    sourceWidth, sourceHeight,
                    sigma1, sigma2,
                    nn, nnDist, k48, k96);

                for (int i = 0; i < n; i++)
                {
                    // Neighbour results are array indices into passed; they are translated to
                    // ObjID, and a negative index becomes -1.
                    passed[i].NearestNeighborID = nn[i] >= 0 ? passed[nn[i]].ObjID : -1;
                    passed[i].NearestNeighborDist = nnDist[i];
                    passed[i].KDE_48 = k48[i];
                    passed[i].KDE_96 = k96[i];
                }
            }
            finally
            {
                ArrayPool<float>.Shared.Return(xs);
                ArrayPool<float>.Shared.Return(ys);
                ArrayPool<int>.Shared.Return(nn);
                ArrayPool<float>.Shared.Return(nnDist);
                ArrayPool<float>.Shared.Return(k48);
                ArrayPool<float>.Shared.Return(k96);
            }
        }

        /// <summary>
        /// Square crop; all limits and defaults are the same as in the rectangular overload.
        /// </summary>
        public static CropPlan PlanCrop(int imageWidth, int imageHeight, PointF centroid, int cropSize,
            int deadZone = 8, float maxPaddingFractionSingleAxis = 0.25f,
            float maxPaddingFractionDualAxis = 0.33f, float minRealDataFraction = 0.66f)
        {
            // Square crop; delegates to the rectangular overload.
            return PlanCrop(imageWidth, imageHeight, centroid, cropSize, cropSize,
                deadZone, maxPaddingFractionSingleAxis, maxPaddingFractionDualAxis, minRealDataFraction);
        }

        // Rectangular crop; cropWidth and cropHeight may differ.
        public static CropPlan PlanCrop(int imageWidth, int imageHeight, PointF centroid,
            int cropWidth, int cropHeight,
            int deadZone = 8, float maxPaddingFractionSingleAxis = 0.25f,
            float maxPaddingFractionDualAxis = 0.33f, float minRealDataFraction = 0.66f)
        {
            // Zero or negative sizes are rejected before any arithmetic.
            if (imageWidth <= 0 || imageHeight <= 0 || cropWidth <= 0 || cropHeight <= 0)
                return CropPlan.Reject("Image and crop dimensions must be positive.");

            // The usable area excludes a deadZone-wide border on every side; pixels there count as
            // padding, just like pixels outside the image.
            int deadLeft = deadZone;
            int deadTop = deadZone;
            int deadRight = imageWidth - deadZone;
            int deadBottom = imageHeight - deadZone;

            // Integer halving centres the crop. Width 100 spans cx - 50 to cx + 49, one more pixel
            // on the left; width 101 spans cx - 50 to cx + 50.
            int halfX = cropWidth >> 1;
            int halfY = cropHeight >> 1;
            long totalCropArea = (long)cropWidth * cropHeight;
            long minRealDataArea = (long)(totalCropArea * minRealDataFraction);

            // The centroid is rounded to the nearest pixel before the crop rectangle is placed.
            int cx = (int)MathF.Round(centroid.X);
            int cy = (int)MathF.Round(centroid.Y);
            int left = cx - halfX;
            int top = cy - halfY;
            int right = left + cropWidth;
            int bottom = top + cropHeight;

            // The crop is clipped to the usable area; the part cut away on each side becomes that
            // side's padding.
            int validLeft = Math.Max(deadLeft, left);
            int validTop = Math.Max(deadTop, top);
            int validRight = Math.Min(deadRight, right);
            int validBottom = Math.Min(deadBottom, bottom);
            int validW = validRight - validLeft;
            int validH = validBottom - validTop;

            // padL and padT are cut from the left and top; padR and padB are whatever remains of
            // the crop size after the valid span.
            int padL = validLeft - left;
            int padT = validTop - top;
            int padR = cropWidth - padL - validW;
            int padB = cropHeight - padT - validH;

            int totalPadX = padL + padR;
            int totalPadY = padT + padB;
            bool hasPadX = totalPadX > 0;
            bool hasPadY = totalPadY > 0;

            // With no padding, the clipped rectangle equals the full crop, so the crop width and
            // height are used directly.
            if (!hasPadX && !hasPadY)
                return CropPlan.Direct(new Rectangle(validLeft, validTop, cropWidth, cropHeight));

            bool dualAxis = hasPadX && hasPadY;
            // Padding on both axes is judged against the dual-axis fraction, padding on one axis
            // against the single-axis fraction. The limit is applied to each axis's total padding
            // separately.
            float maxFrac = dualAxis ? maxPaddingFractionDualAxis : maxPaddingFractionSingleAxis;
            int maxPadX = (int)(cropWidth * maxFrac);
            int maxPadY = (int)(cropHeight * maxFrac);

            // Image 1000 by 1000, dead zone 8, crop 100 and centroid (30, 500) give a left edge of
            // -20 and 28 columns of padding. With one axis padded the limit is 25, so the crop is
            // rejected with X=28/25.
            if (totalPadX > maxPadX || totalPadY > maxPadY)
                return CropPlan.Reject($"Per-axis exceeded: X={totalPadX}/{maxPadX}, Y={totalPadY}/{maxPadY} ({(dualAxis ? "dual" : "single")}-axis mode)");

            // Even within the per-axis limits, the real pixels must cover at least
            // minRealDataFraction of the crop area, 6600 of 10000 by default.
            long realDataArea = (long)validW * validH;
            if (realDataArea < minRealDataArea)
            {
                float realPct = (float)realDataArea / totalCropArea * 100f;
                return CropPlan.Reject($"Insufficient data: {realPct:F1}% real, need {minRealDataFraction * 100f:F1}%");
            }

            // Centroid (40, 500) in that same image gives 18 columns of left padding and passes:
            // SourceRect (8, 450, 82, 100), DestOffset (18, 0), padding 18 by 0.
            return CropPlan.Padded(new Rectangle(validLeft, validTop, validW, validH),
                new Point(padL, padT), totalPadX, totalPadY);
        }

        /// <summary>
        /// Output file names per plate. The bins name has no underscore before the plate id, unlike
        /// the others: "P1" gives SegObjsHist_BinsP1.txt.
        /// </summary>
        public static string NameBins(string PlateID)
        {
            return "SegObjsHist_Bins" + PlateID + ".txt";
        }
        public static string NameObj(string PlateID)
        {
            return "SegObjsCell_" + PlateID + ".txt";
        }
        public static string NameAgg(string PlateID)
        {
            return "SegObjsAgg_" + PlateID + ".txt";
        }

        public static string NameSpots(string PlateID)
        {
            return "SegSpots_" + PlateID + ".txt";
        }

        /// <summary>
        /// Returns a copy of the run settings whose argument dictionary has every known key
        /// present, with defaults where keys are missing and normalised override strings. The input
        /// dictionary is copied, not changed. A non-null WavelengthInfo object is the same instance
        /// in the result and is repaired in place. Throws ArgumentNullException for null settings.
        /// </summary>
        public static Segmentation.RunSettings SanitizeRunSettings(Segmentation.RunSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            // Every value is non-null after the copy below, so this fallback applies only to
            // missing keys; a blank value is kept as blank.
            static string GetOrDefault(Dictionary<string, string> args, string key, string fallback)
                => args.TryGetValue(key, out var value) && value != null ? value : fallback;

            // Blank or whitespace values are replaced as well as missing ones.
            static string GetNonBlankOrDefault(Dictionary<string, string> args, string key, string fallback)
                => args.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                    ? value
                    : fallback;

            // A non-blank configured threshold is returned as is. Otherwise the default depends on
            // the spot wavelength: "2" gives "90/10", while "-1", blank or text gives "0".
            static string SafeSpotThreshold(Dictionary<string, string> args, string spotWavelength)
            {
                var configured = GetOrDefault(args, "Spot_Detection_Threshold", "");
                // "<=0 disables detection" is valid configuration, not a damaged one.
                if (!string.IsNullOrWhiteSpace(configured)) return configured;
                return int.TryParse(
                    spotWavelength,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var parsed)
                    && parsed > 0
                    ? "90/10"
                    : "0";
            }

            // Keys are compared case-sensitively here, unlike the case-insensitive dictionary in
            // CreateCropSettings. Null values become empty strings.
            var args = new Dictionary<string, string>(settings.Args.Count, StringComparer.Ordinal);
            foreach (var pair in settings.Args)
            {
                args[pair.Key] = pair.Value ?? "";
            }

            // Read before any key is rewritten, so a whitespace wavelength can be turned into "-1"
            // below and the spot default can see the original text.
            string cellMaskWavelength = GetOrDefault(args, "Cell_Mask_Wavelength(1-5)", "-1");
            string spotDetectionWavelength = GetOrDefault(args, "Spot_Detection_Wavelength(1-5)", "-1");

            // Blank Crop Height = square crops (same as the legacy single Crop Size).
            string cropWidth = GetOrDefault(args, "Crop Width", "");
            args["Crop Height"] = GetNonBlankOrDefault(args, "Crop Height", cropWidth);
            args["Cell_Mask_Wavelength(1-5)"] = string.IsNullOrWhiteSpace(cellMaskWavelength) ? "-1" : cellMaskWavelength;
            args["Cell_Mask_Threshold"] = GetOrDefault(args, "Cell_Mask_Threshold", "");
            args["Spot_Detection_Wavelength(1-5)"] = string.IsNullOrWhiteSpace(spotDetectionWavelength) ? "-1" : spotDetectionWavelength;
            args["Spot_Detection_Threshold"] = SafeSpotThreshold(args, spotDetectionWavelength);
            args["Classification_Model_Name"] = GetOrDefault(args, "Classification_Model_Name", "");
            args["Classification_Model_Meta"] = GetOrDefault(args, "Classification_Model_Meta", "");
            args["Object_Detection_Model"] = GetOrDefault(args, "Object_Detection_Model", "");
            args["Object_Detection_Metadata"] = GetOrDefault(args, "Object_Detection_Metadata", "");
            args["Object_Detection_Tile_Size"] = GetOrDefault(args, "Object_Detection_Tile_Size", "0");
            args["Object_Detection_Tile_Overlap"] = GetOrDefault(args, "Object_Detection_Tile_Overlap", "-1");
            args["Object_Detection_Pre_Resize_Size"] = GetOrDefault(args, "Object_Detection_Pre_Resize_Size", "-1");
            args["Object_Detection_Confidence"] = GetOrDefault(args, "Object_Detection_Confidence", "-1");
            args["Object_Detection_IoU"] = GetOrDefault(args, "Object_Detection_IoU", "-1");
            args["Object_Detection_Dedup_IoU"] = GetOrDefault(args, "Object_Detection_Dedup_IoU", "-1");
            args["Object_Detection_Max_Detections"] = GetOrDefault(args, "Object_Detection_Max_Detections", "0");
            args["Object_Detection_Classes"] = GetOrDefault(args, "Object_Detection_Classes", "");
            // Scope strings are trimmed here so that the validators and matchers work on clean
            // text.
            args["Object_Detection_Wells"] = GetOrDefault(args, "Object_Detection_Wells", "").Trim();
            args["Object_Detection_FOVs"] = GetOrDefault(args, "Object_Detection_FOVs", "").Trim();
            args["Object_Detection_Fixed_Black_Point"] = GetOrDefault(args, "Object_Detection_Fixed_Black_Point", "-1");
            args["Object_Detection_Fixed_White_Point"] = GetOrDefault(args, "Object_Detection_Fixed_White_Point", "-1");
            args["Spot_Name"] = GetNonBlankOrDefault(args, "Spot_Name", "Spot");
            args["Object_Name"] = GetNonBlankOrDefault(args, "Object_Name", "Nuclei");
            args["Extension"] = GetNonBlankOrDefault(args, "Extension", "jpeg");
            args["Well Dictionary"] = GetOrDefault(args, "Well Dictionary", "");
            // Overrides default to "y" and are normalised, so an invalid value also becomes "y".
            // For example, BGMinAbove "3" is below the minimum of 4 and becomes "y", while "12"
            // stays "12".
            args["BGMinAbove(y)"] = NormalizeBgMinAboveOverrideOrDefault(GetOrDefault(args, "BGMinAbove(y)", "y"));
            args["Dense Nuclei Mode(y)"] = GetOrDefault(args, "Dense Nuclei Mode(y)", "");
            args["Dense Nuclei Background Correction (%)"] = NormalizeDenseBackgroundCorrectionOverrideOrDefault(
                GetOrDefault(args, "Dense Nuclei Background Correction (%)", "y"));
            args["Dense Nuclei Edge Delta"] = NormalizeDenseDeltaOverrideOrDefault(
                GetOrDefault(args, "Dense Nuclei Edge Delta", "y"));
            args["Dense Nuclei Core Delta"] = NormalizeDenseDeltaOverrideOrDefault(
                GetOrDefault(args, "Dense Nuclei Core Delta", "y"));
            args["Dense Nuclei Wells"] = GetOrDefault(args, "Dense Nuclei Wells", "").Trim();
            args["Dense Nuclei FOVs"] = GetOrDefault(args, "Dense Nuclei FOVs", "").Trim();
            args[AdaptiveOtsuModeKey] = GetOrDefault(args, AdaptiveOtsuModeKey, "");
            // Numeric defaults are written with the invariant culture, so they parse the same way
            // on any machine.
            args[AdaptiveOtsuWindowKey] = GetOrDefault(
                args, AdaptiveOtsuWindowKey, 150.ToString(CultureInfo.InvariantCulture));
            args[AdaptiveOtsuSmoothingScaleKey] = GetOrDefault(
                args, AdaptiveOtsuSmoothingScaleKey, 1.3488.ToString(CultureInfo.InvariantCulture));
            args[AdaptiveOtsuCorrectionFactorKey] = GetOrDefault(
                args, AdaptiveOtsuCorrectionFactorKey, 1.0.ToString(CultureInfo.InvariantCulture));
            args[AdaptiveOtsuLowerBoundKey] = GetOrDefault(
                args, AdaptiveOtsuLowerBoundKey, 0.0.ToString(CultureInfo.InvariantCulture));
            args[AdaptiveOtsuUpperBoundKey] = GetOrDefault(
                args, AdaptiveOtsuUpperBoundKey, 1.0.ToString(CultureInfo.InvariantCulture));
            // The legacy diameter key is dropped; the diameters now come from the area limits in
            // DiameterRangeFromAreas.
            args.Remove(LegacyAdaptiveOtsuTypicalDiameterKey);
            args[AdaptiveOtsuMultiLevelKey] = GetOrDefault(args, AdaptiveOtsuMultiLevelKey, "");
            args[AdaptiveOtsuBackgroundKey] = GetOrDefault(args, AdaptiveOtsuBackgroundKey, 0.0.ToString(CultureInfo.InvariantCulture));
            args[AdaptiveOtsuFloorKey] = GetOrDefault(args, AdaptiveOtsuFloorKey, DefaultAdaptiveOtsuFloorPercent.ToString(CultureInfo.InvariantCulture));
            args[AdaptiveOtsuClumpLimitKey] = GetOrDefault(args, AdaptiveOtsuClumpLimitKey, DefaultAdaptiveOtsuClumpLimit.ToString(CultureInfo.InvariantCulture));
            // A missing wavelength block is replaced by a fresh one before it is repaired.
            var wavelengthInfo = settings.WavelengthInfo ?? new wvDisplayParams();
            SanitizeWavelengthInfo(wavelengthInfo);

            // The record copy carries the rebuilt dictionary and clears ArrArgs.
            return settings with { ArrArgs = null, DictArgs = args, WavelengthInfo = wavelengthInfo };
        }

        /// <summary>
        /// Repairs a CropImageSettings in place and does nothing for null. Each invalid field falls
        /// back to the value of a freshly constructed settings object, or to a literal when that
        /// value is itself not positive. Order matters: watershed is switched off only after the
        /// adaptive fields are cleaned, thresholds are parsed before Export_Spots is judged, and
        /// the well dictionary is rebuilt last.
        /// </summary>
        public static void SanitizeCropSettings(CropImageSettings crop)
        {
            if (crop == null) return;

            // Fresh instance used only as the source of fallback values.
            var defaults = new CropImageSettings(false, true);

            // A partial size becomes square: 0 by 64 becomes 64 by 64. With both sides unset, the
            // defaults apply, with 100 as the last resort.
            if (crop.CropSize.Width <= 0 || crop.CropSize.Height <= 0)
            {
                int defaultWidth = defaults.CropSize.Width > 0 ? defaults.CropSize.Width : 100;
                int defaultHeight = defaults.CropSize.Height > 0 ? defaults.CropSize.Height : defaultWidth;
                // Partial states (one dimension set) degrade to square.
                int width = crop.CropSize.Width > 0 ? crop.CropSize.Width
                    : crop.CropSize.Height > 0 ? crop.CropSize.Height : defaultWidth;
                int height = crop.CropSize.Height > 0 ? crop.CropSize.Height
                    : crop.CropSize.Width > 0 ? crop.CropSize.Width : defaultHeight;
                crop.CropSize = (Size)new OpenCvSharp.Size(width, height);
            }

            // Missing area limits fall back to the defaults, then to 70 and 1000.
            if (crop.MinAreaPixels <= 0)
                crop.MinAreaPixels = defaults.MinAreaPixels > 0 ? defaults.MinAreaPixels : 70;

            if (crop.MaxAreaPixels <= 0)
                crop.MaxAreaPixels = defaults.MaxAreaPixels > 0 ? defaults.MaxAreaPixels : 1000;

            // An inverted range is fixed by lifting the maximum just above the minimum: min 500
            // and max 200 become 500..501.
            if (crop.MaxAreaPixels < crop.MinAreaPixels)
                crop.MaxAreaPixels = crop.MinAreaPixels + 1;

            if (crop.MaxOverlapAllowed <= 0)
                crop.MaxOverlapAllowed = 0.99f;

            if (crop.DI_Fragmented_CompactnessThresh <= 0)
                crop.DI_Fragmented_CompactnessThresh = defaults.DI_Fragmented_CompactnessThresh > 0
                    ? defaults.DI_Fragmented_CompactnessThresh : 0.30;

            if (crop.DI_MinPerimeterDensity <= 0)
                crop.DI_MinPerimeterDensity = defaults.DI_MinPerimeterDensity > 0
                    ? defaults.DI_MinPerimeterDensity : 0.40;

            if (crop.DI_Max_Area_Bounding <= 0)
                crop.DI_Max_Area_Bounding = defaults.DI_Max_Area_Bounding > 0
                    ? defaults.DI_Max_Area_Bounding : 5000;

            if (crop.DI_Slice_ModulusFactor_PreBin <= 0)
                crop.DI_Slice_ModulusFactor_PreBin = defaults.DI_Slice_ModulusFactor_PreBin > 0
                    ? defaults.DI_Slice_ModulusFactor_PreBin : 64;

            // A blank (null) Spot_BinFactor is valid; only the shared
            // object/DI factor needs an explicit positive session default.
            if (crop.SegDI_BinFactor is not (1 or 2 or 4 or 8))
                crop.SegDI_BinFactor = defaults.SegDI_BinFactor > 0 ? defaults.SegDI_BinFactor : 2;

            // An unsupported spot bin factor is cleared to null rather than defaulted.
            if (crop.Spot_BinFactor is not (null or 1 or 2 or 4 or 8))
                crop.Spot_BinFactor = null;

            // The budget must lie in (0, 1]; 0 and values above 1 both take the default.
            if (crop.Seg_Padding_Budget <= 0 || crop.Seg_Padding_Budget > 1)
                crop.Seg_Padding_Budget = defaults.Seg_Padding_Budget > 0
                    ? defaults.Seg_Padding_Budget : 0.25f;

            if (crop.Height_Width_Ratio <= 0)
                crop.Height_Width_Ratio = defaults.Height_Width_Ratio > 0
                    ? defaults.Height_Width_Ratio : 0.25f;
            // NaN or infinity becomes 0, which turns the fill test off; other values are clamped
            // into 0..1.
            crop.Min_Nuclei_Fill = float.IsFinite(crop.Min_Nuclei_Fill)
                ? Math.Clamp(crop.Min_Nuclei_Fill, 0f, 1f) : 0f;

            if (crop.Spot_Min_Area <= 0)
                crop.Spot_Min_Area = 2;

            if (crop.Spot_Max_Area <= 0)
                crop.Spot_Max_Area = 50;

            // Unlike the object area limits, the spot maximum is lifted only to equal the minimum.
            if (crop.Spot_Max_Area < crop.Spot_Min_Area)
                crop.Spot_Max_Area = crop.Spot_Min_Area;

            // All leading dots are removed, so ".png" and "..png" both become "png".
            crop.SaveTypeExtension_NoDot = string.IsNullOrWhiteSpace(crop.SaveTypeExtension_NoDot)
                ? "jpeg"
                : crop.SaveTypeExtension_NoDot.TrimStart('.');

            crop.RunMLProcessing ??= "";
            crop.WellLookUp_WellLabel_Comma_Folder_Semicolon ??= "";
            crop.Seg_Classification_Model ??= "";
            crop.Seg_Classification_Metadata ??= "";
            crop.Seg_Object_Detection_Model ??= "";
            crop.Seg_Object_Detection_Metadata ??= "";
            crop.Seg_Object_Detection_Classes ??= "";
            crop.Seg_Object_Detection_Wells = crop.Seg_Object_Detection_Wells?.Trim() ?? "";
            crop.Seg_Object_Detection_Fovs = crop.Seg_Object_Detection_Fovs?.Trim() ?? "";
            // For the object-detection numbers, -1 or 0 marks the value as unset; values below
            // those floors are raised to them.
            if (crop.Seg_Object_Detection_Tile_Size < 0)
                crop.Seg_Object_Detection_Tile_Size = 0;
            if (crop.Seg_Object_Detection_Tile_Overlap < -1)
                crop.Seg_Object_Detection_Tile_Overlap = -1;
            if (crop.Seg_Object_Detection_Pre_Resize_Size < -1)
                crop.Seg_Object_Detection_Pre_Resize_Size = -1;
            // A non-finite value or one above 1 becomes -1; values at or below 1 pass unchanged.
            if (!float.IsFinite(crop.Seg_Object_Detection_Confidence)
                || crop.Seg_Object_Detection_Confidence > 1f)
                crop.Seg_Object_Detection_Confidence = -1f;
            if (!float.IsFinite(crop.Seg_Object_Detection_IoU)
                || crop.Seg_Object_Detection_IoU > 1f)
                crop.Seg_Object_Detection_IoU = -1f;
            if (!float.IsFinite(crop.Seg_Object_Detection_Dedup_IoU)
                || crop.Seg_Object_Detection_Dedup_IoU > 1f)
                crop.Seg_Object_Detection_Dedup_IoU = -1f;
            if (crop.Seg_Object_Detection_Max_Detections < 0)
                crop.Seg_Object_Detection_Max_Detections = 0;
            // The black and white points are checked as a pair and both reset to -1 together, so
            // one is never left without the other.
            if (!NeuralObjectSegmentation.IsValidFixedNormalization(
                    crop.Seg_Object_Detection_Fixed_Black_Point,
                    crop.Seg_Object_Detection_Fixed_White_Point))
            {
                crop.Seg_Object_Detection_Fixed_Black_Point = -1;
                crop.Seg_Object_Detection_Fixed_White_Point = -1;
            }
            crop.Spot_Name = string.IsNullOrWhiteSpace(crop.Spot_Name)
                ? "Spot"
                : crop.Spot_Name.Trim();
            crop.ClipConfig ??= new ClippingConfig();
            crop.BGMinAboveOverride = NormalizeBgMinAboveOverrideOrDefault(crop.BGMinAboveOverride);
            crop.DenseNucleiBackgroundCorrectionOverride = NormalizeDenseBackgroundCorrectionOverrideOrDefault(
                crop.DenseNucleiBackgroundCorrectionOverride);
            crop.DenseNucleiEdgeDeltaOverride = NormalizeDenseDeltaOverrideOrDefault(
                crop.DenseNucleiEdgeDeltaOverride);
            crop.DenseNucleiCoreDeltaOverride = NormalizeDenseDeltaOverrideOrDefault(
                crop.DenseNucleiCoreDeltaOverride);
            crop.DenseNucleiWells = crop.DenseNucleiWells?.Trim() ?? "";
            crop.DenseNucleiFovs = crop.DenseNucleiFovs?.Trim() ?? "";
            SanitizeAdaptiveOtsuSettings(crop);
            // Dense nuclei mode and adaptive Otsu mode both switch watershed off, after the
            // adaptive settings have been cleaned.
            if (crop.DenseNucleiMode || crop.AdaptiveOtsuMode)
                crop.Run_Watershed = false;
            // A blank cell threshold gets "90" when a cell mask wavelength is set; otherwise it
            // stays blank, which zeroes its derived fields.
            if (string.IsNullOrWhiteSpace(crop.Cell_Mask_Threshold))
            {
                if (crop.Cell_Mask_Wavelength > 0)
                    ApplyCellMaskThreshold(crop, "90");
                else
                    ApplyCellMaskThreshold(crop, "");
            }
            else
            {
                ApplyCellMaskThreshold(crop, crop.Cell_Mask_Threshold);
            }

            // Spot thresholds follow the same pattern with "90/10" and "0". The threshold is
            // always parsed again, so its numeric fields match the text.
            if (string.IsNullOrWhiteSpace(crop.Spot_Detection_Threshold_Raw))
            {
                if (crop.Spot_Detection_Wavelength > 0)
                    ApplySpotThreshold(crop, "90/10");
                else
                    ApplySpotThreshold(crop, "0");
            }
            else
            {
                ApplySpotThreshold(crop, crop.Spot_Detection_Threshold_Raw);
            }

            // Keep the legacy single-wavelength Spot_Bg_MinAbove aligned with the
            // first configured spot channel.
            if (crop.Spot_Channels != null)
            {
                // The first spot channel with a positive wavelength supplies the value; null
                // channels and channels without a wavelength are skipped.
                foreach (var ch in crop.Spot_Channels)
                {
                    if (ch != null && ch.Wavelength > 0)
                    {
                        crop.Spot_Bg_MinAbove = ch.EffectiveSpotMinAbove;
                        break;
                    }
                }
            }

            // Spot export survives only if a spot wavelength is set and the threshold parsed just
            // above is positive.
            crop.Export_Spots = crop.Export_Spots &&
                crop.Spot_Detection_Wavelength > 0 &&
                crop.Spot_Detection_Threshold > 0;

            // Rebuilds the parsed well lookup from its string, which was defaulted to empty above
            // when null.
            crop.WellDictionary_Refresh_FromString();
        }

        /// <summary>
        /// Fills null parts of the display settings and repairs each entry without changing the
        /// list's length.
        /// </summary>
        public static void SanitizeWavelengthInfo(wvDisplayParams displayParams)
        {
            if (displayParams == null) return;

            displayParams.ClipConfig ??= new ClippingConfig();
            displayParams.ColorCalcTypeStr ??= "Sum";
            displayParams.List ??= new List<wvDisplayParam>();

            for (int i = 0; i < displayParams.List.Count; i++)
            {
                var param = displayParams.List[i];
                if (param == null)
                {
                    // A null entry becomes an inactive white placeholder whose index is its
                    // position in the list.
                    displayParams.List[i] = new wvDisplayParam
                    {
                        wvIdx = (short)i,
                        Active = false,
                        ObjectAnalysis = false,
                        DI_Analysis = false,
                        Color = "FFFFFF",
                        Brightness = 1f,
                        Threshold_Raw = "0",
                    };
                    continue;
                }

                // A blank threshold becomes "90" when the wavelength feeds object or DI analysis,
                // and "0" otherwise.
                if (string.IsNullOrWhiteSpace(param.Threshold_Raw))
                    param.Threshold_Raw = (param.ObjectAnalysis || param.DI_Analysis) ? "90" : "0";

                if (string.IsNullOrWhiteSpace(param.Color))
                    param.Color = "FFFFFF";

                if (param.Brightness <= 0)
                    param.Brightness = 1f;
            }
        }

        /// <summary>
        /// Stores the threshold text and derives its numeric parts. Null becomes empty, and a blank
        /// value zeroes the threshold and all background fields. The text is stored untrimmed,
        /// unlike the spot threshold.
        /// </summary>
        public static void ApplyCellMaskThreshold(CropImageSettings crop, string? threshold)
        {
            crop.Cell_Mask_Threshold = threshold ?? "";
            if (string.IsNullOrWhiteSpace(crop.Cell_Mask_Threshold))
            {
                crop.Cell_Mask_Thresh = 0;
                crop.Cell_Mask_Bg_Use = false;
                crop.Cell_Mask_bgRadius = 0;
                crop.Cell_Mask_Bg_MinAbove = 0;
                return;
            }

            wvDisplayParam.ThresholdBgParser.Parse(
                crop.Cell_Mask_Threshold,
                out var thresh,
                out var bgUse,
                out var bgRadius,
                out var bgMinAbove);

            crop.Cell_Mask_Thresh = thresh;
            crop.Cell_Mask_Bg_Use = bgUse;
            // Radius and minimum-above are zeroed when background is off, so values from an
            // earlier threshold do not linger.
            crop.Cell_Mask_bgRadius = bgUse ? bgRadius : 0;
            crop.Cell_Mask_Bg_MinAbove = bgUse ? bgMinAbove : 0;
        }

        /// <summary>
        /// A blank threshold becomes "0" and is still parsed, so the derived fields always match
        /// the stored text.
        /// </summary>
        public static void ApplySpotThreshold(CropImageSettings crop, string? threshold)
        {
            crop.Spot_Detection_Threshold_Raw = string.IsNullOrWhiteSpace(threshold) ? "0" : threshold.Trim();

            wvDisplayParam.ThresholdBgParser.ParseSpot(
                crop.Spot_Detection_Threshold_Raw,
                out var thresh,
                out var bgUse,
                out var bgRadius,
                out var bgMinAbove);

            crop.Spot_Detection_Threshold = thresh;
            crop.Spot_Bg_Use = bgUse;
            crop.Spot_BgRadius = bgUse ? bgRadius : 0;
            crop.Spot_Bg_MinAbove = bgUse ? bgMinAbove : 0;
        }

        /// <summary>
        /// An explicit, non-default Spot_Name wins. Otherwise the spot wavelength's quick name or
        /// staining is used, and "Spot" if neither exists.
        /// </summary>
        public static string ResolveSpotName(CropImageSettings settings, INCELL_WV_Notes? wvNotes = null)
        {
            var configured = settings?.Spot_Name?.Trim();
            if (!IsDefaultSpotName(configured))
                return configured!;

            // The setting is 1-based and the notes list is 0-based; an unset wavelength gives -1,
            // which finds no name.
            int spotActualIdx = (settings?.Spot_Detection_Wavelength ?? 0) - 1;
            var quickName = GetWavelengthQuickName(wvNotes, spotActualIdx);
            return string.IsNullOrWhiteSpace(quickName) ? "Spot" : quickName!.Trim();
        }

        /// <summary>
        /// Requires a positive spot wavelength and threshold. When wavelength notes with a list are
        /// given, the wavelength must also index an entry in that list; without notes the settings
        /// alone decide.
        /// </summary>
        public static bool ShouldExportSpots(CropImageSettings? settings, INCELL_WV_Notes? wvNotes = null)
        {
            if (settings == null
                || settings.Spot_Detection_Wavelength <= 0
                || settings.Spot_Detection_Threshold <= 0)
            {
                return false;
            }

            int spotActualIdx = settings.Spot_Detection_Wavelength - 1;
            return wvNotes?.List == null || (spotActualIdx >= 0 && spotActualIdx < wvNotes.List.Count);
        }

        /// <summary>
        /// Null, blank and any letter case of "Spot" all count as the default name.
        /// </summary>
        public static bool IsDefaultSpotName(string? value)
            => string.IsNullOrWhiteSpace(value) || value.Equals("Spot", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tries QuickName, then Staining; blank or "-" values are skipped. An out-of-range index
        /// or missing notes gives an empty string. The returned name is not trimmed.
        /// </summary>
        public static string GetWavelengthQuickName(INCELL_WV_Notes? wvNotes, int wvIdx)
        {
            if (wvNotes?.List != null && wvIdx >= 0 && wvIdx < wvNotes.List.Count)
            {
                var quickName = wvNotes.List[wvIdx]?.QuickName;
                if (!string.IsNullOrWhiteSpace(quickName) && quickName.Trim() != "-")
                    return quickName;

                var staining = wvNotes.List[wvIdx]?.Staining;
                if (!string.IsNullOrWhiteSpace(staining) && staining.Trim() != "-")
                    return staining;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds crop settings from run arguments. Keys that are present are parsed, missing ones
        /// keep constructor defaults, and several flags become false when their key is missing.
        /// Channel lists are parsed, and the first channel is copied back into the single-channel
        /// fields. SanitizeCropSettings is called at the end. Throws ArgumentNullException for null
        /// settings.
        /// </summary>
        public static CropImageSettings CreateCropSettings(Segmentation.RunSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            // Keys are matched case-insensitively; source keys that differ only in letter case
            // make this constructor throw ArgumentException.
            var args = new Dictionary<string, string>(settings.Args, StringComparer.OrdinalIgnoreCase);

            // Token form is
            // wave=threshold~COMBINE:name:min:max:compartments:DENSE:hessian:minExcess:maxGrowth:raw:MITO,
            // with every part after the wavelength optional. For example, "2=90~AND:Foci:3:40"
            // gives wavelength 2, threshold "90", combine "AND", name Foci and areas 3..40.
            static ChannelThreshold? ParseChannelToken(string tok, bool useSpotDefaults)
            {
                if (string.IsNullOrWhiteSpace(tok)) return null;
                string name = "";
                int minArea = 0, maxArea = 0;
                SpotCompartmentScope spotCompartments = SpotCompartmentScope.None;
                bool denseSpots = false;
                bool hessianFilter = false;
                int hessianStrength = 5;
                int spotMinAbove = useSpotDefaults ? 12 : 0;
                int? maxSeedGrowth = null;
                var spotThresholdMode = SpotThresholdMode.Display;
                double? rawThresholdScale = null;
                var spotOrganelle = SpotOrganelle.Puncta;
                // Metadata is split off first, so the combine mode and threshold must come before
                // the first colon, and the name cannot contain a colon.
                int colon = tok.IndexOf(':');
                if (colon >= 0)
                {
                    var meta = tok.Substring(colon + 1);
                    tok = tok.Substring(0, colon);
                    var fields = meta.Split(':');
                    if (fields.Length >= 1) name = fields[0].Trim();
                    if (fields.Length >= 2 && int.TryParse(
                            fields[1].Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int minA) && minA > 0) minArea = minA;
                    if (fields.Length >= 3 && int.TryParse(
                            fields[2].Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int maxA) && maxA > 0) maxArea = maxA;
                    if (fields.Length >= 4)
                        spotCompartments = SpotCompartmentScopes.Parse(fields[3], SpotCompartmentScope.None);
                    if (fields.Length >= 5)
                        denseSpots = fields[4].Trim().Equals(
                            "DENSE", StringComparison.OrdinalIgnoreCase);
                    if (fields.Length >= 6)
                        hessianFilter = HessianSpotFilter.TryParseStrengthToken(
                            fields[5], out hessianStrength);
                    if (fields.Length >= 7 && int.TryParse(
                            fields[6].Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int minExcess))
                        spotMinAbove = Math.Clamp(minExcess, 5, 255);
                    if (fields.Length >= 8 && int.TryParse(
                            fields[7].Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int maxGrowth))
                        maxSeedGrowth = Math.Clamp(maxGrowth, 0, 20);
                    if (fields.Length >= 9 && ChannelThreshold.TryParseRawModeToken(
                            fields[8], out var rawScale))
                    {
                        spotThresholdMode = SpotThresholdMode.RawNoise;
                        rawThresholdScale = rawScale;
                    }
                    if (fields.Length >= 10 && fields[9].Trim().Equals(
                            "MITO", StringComparison.OrdinalIgnoreCase))
                        spotOrganelle = SpotOrganelle.Mitochondria;
                }

                // Without a tilde the combine mode is OR; otherwise the text after the tilde is
                // trimmed and uppercased.
                string combine = "OR";
                int tilde = tok.IndexOf('~');
                if (tilde >= 0)
                {
                    combine = tok.Substring(tilde + 1).Trim().ToUpperInvariant();
                    tok = tok.Substring(0, tilde);
                }

                int eq = tok.IndexOf('=');
                var waveToken = (eq >= 0 ? tok.Substring(0, eq) : tok).Trim();
                string thresholdToken = eq >= 0 ? tok.Substring(eq + 1).Trim() : "";

                // The wavelength must parse to a positive integer; otherwise the token is dropped
                // and ParseChannelList skips it.
                if (!int.TryParse(waveToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wave) || wave <= 0)
                    return null;

                var result = new ChannelThreshold
                {
                    Wavelength = wave,
                    ThresholdRaw = thresholdToken,
                    Combine = combine,
                    Name = name,
                    MinArea = minArea,
                    MaxArea = maxArea,
                    SpotCompartments = spotCompartments,
                    DenseSpots = denseSpots,
                    HessianFilter = hessianFilter,
                    HessianStrength = hessianStrength,
                    SpotMinAbove = spotMinAbove,
                    MaxSeedGrowth = useSpotDefaults ? maxSeedGrowth : null,
                    ThresholdMode = useSpotDefaults
                        ? spotThresholdMode : SpotThresholdMode.Display,
                    RawThresholdScale = useSpotDefaults ? rawThresholdScale : null,
                    Organelle = useSpotDefaults ? spotOrganelle : SpotOrganelle.Puncta,
                };

                // The spot and non-spot threshold syntaxes use different parsers. Background
                // radius and minimum-above are zeroed when background is off.
                if (!string.IsNullOrWhiteSpace(thresholdToken))
                {
                    int thresh, maxThresh, bgRadius, bgMinAbove;
                    bool bgUse;
                    if (useSpotDefaults)
                        wvDisplayParam.ThresholdBgParser.ParseSpot(
                            thresholdToken,
                            out thresh,
                            out maxThresh,
                            out bgUse,
                            out bgRadius,
                            out bgMinAbove);
                    else
                        wvDisplayParam.ThresholdBgParser.Parse(
                            thresholdToken,
                            out thresh,
                            out maxThresh,
                            out bgUse,
                            out bgRadius,
                            out bgMinAbove);

                    result.Thresh = thresh;
                    result.MaxThresh = maxThresh;
                    result.BgUse = bgUse;
                    result.BgRadius = bgUse ? bgRadius : 0;
                    result.BgMinAbove = bgUse ? bgMinAbove : 0;
                }

                return result;
            }

            // A missing or blank key gives null, so the caller falls back to the single-channel
            // fields. A key whose tokens are all invalid gives an empty list, which is not null
            // and so suppresses that fallback.
            List<ChannelThreshold>? ParseChannelList(string key, bool useSpotDefaults)
            {
                if (!args.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) return null;
                var list = new List<ChannelThreshold>();
                foreach (var tok in raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    var ch = ParseChannelToken(tok, useSpotDefaults);
                    if (ch != null) list.Add(ch);
                }
                return list;
            }

            // These two constructor arguments also build the fallback object used by
            // SanitizeCropSettings.
            var crop = new CropImageSettings(false, true);
            if (args.TryGetValue("Extension", out var extension))
            {
                crop.SaveTypeExtension_NoDot = string.IsNullOrWhiteSpace(extension) ? "jpeg" : extension.TrimStart('.');
            }
            // Either crop dimension alone gives a square: Crop Width 128 alone gives 128 by 128,
            // and Crop Height 64 alone gives 64 by 64.
            bool hasCropWidth = TryGetInt(args, "Crop Width", out var cropW);
            bool hasCropHeight = TryGetInt(args, "Crop Height", out var cropH);
            if (hasCropWidth | hasCropHeight)
            {
                int w = hasCropWidth ? cropW : cropH;
                int h = hasCropHeight ? cropH : w;
                crop.CropSize = (Size)new OpenCvSharp.Size(w, h);
            }
            // These limits are taken as parsed, even when zero or negative; SanitizeCropSettings
            // repairs them at the end.
            if (TryGetInt(args, "Min Area", out var minArea)) crop.MinAreaPixels = minArea;
            if (TryGetInt(args, "Max Area", out var maxArea)) crop.MaxAreaPixels = maxArea;
            if (TryGetFloat(args, "Max Overlap %", out var overlap)) crop.MaxOverlapAllowed = overlap;
            if (TryGetDouble(args, "DI_Fragmented_CompactnessThresh", out var compactness)) crop.DI_Fragmented_CompactnessThresh = compactness;
            if (TryGetInt(args, "DI_Max_Area_Bounding", out var diMaxArea)) crop.DI_Max_Area_Bounding = diMaxArea;
            if (TryGetDouble(args, "DI_MinPerimeterDensity", out var fragmentedArea)) crop.DI_MinPerimeterDensity = fragmentedArea;
            if (TryGetInt(args, "DI_Slice_ModulusFactor_PreBin", out var incrementModulus)) crop.DI_Slice_ModulusFactor_PreBin = incrementModulus;
            if (args.TryGetValue("DI_Remove_Debris", out var removeDebris)) crop.DI_Remove_Debris = ParseYesTrue(removeDebris);
            if (TryGetInt(args, "DI_Debris_Wavelength", out var debrisWavelength)) crop.DI_Debris_Wavelength = debrisWavelength;
            // Blank leaves Filter Particles unset, so it follows the particle cutoffs.
            if (args.TryGetValue("DI_Filter_Particles", out var filterParticles) && !string.IsNullOrWhiteSpace(filterParticles)) crop.DI_Filter_Particles = ParseYesTrue(filterParticles);
            if (TryGetInt(args, "DI_Particle_Max_Pixels", out var particleMaxPixels)) crop.DI_Particle_Max_Pixels = particleMaxPixels;
            if (args.TryGetValue("DI_Mask_Aggregates", out var maskAggregates)) crop.DI_Mask_Aggregates = ParseYesTrue(maskAggregates);
            if (TryGetInt(args, "DI_Baseline_Start_Timepoint", out var baselineStart)) crop.DI_Baseline_Start_Timepoint = baselineStart;
            // Blank leaves the DI bin unset, so it follows SegDI_BinFactor.
            if (TryGetInt(args, "DI_BinFactor", out var diBinFactor)) crop.DI_BinFactor = diBinFactor;
            if (args.TryGetValue("DI_Save_Images", out var saveDiImages)) crop.DI_Save_Images = ParseYesTrue(saveDiImages);
            if (args.TryGetValue("DI_Image_Format", out var diImageFormat)) crop.DI_Image_Format = diImageFormat;
            if (args.TryGetValue("Only Assign Regions(y)", out var onlyAssign)) crop.OnlyForRegionAssignment = ParseYesTrue(onlyAssign);
            if (args.TryGetValue("Also Assign Regions(y)", out var alsoAssign)) crop.AlsoAssignRegions = ParseYesTrue(alsoAssign);
            if (args.TryGetValue("Save Cropped Images(y)", out var saveImg)) crop.SaveCroppedImages = ParseYesTrue(saveImg);
            if (args.TryGetValue("Export Histogram(y)", out var exportHistogram)) crop.ExportHistogram = ParseYesTrue(exportHistogram);

            if (TryGetInt(args, "Cell_Mask_Wavelength(1-5)", out var cellWave)) crop.Cell_Mask_Wavelength = cellWave;
            // Only a non-blank cell threshold is parsed here; a blank one is left for
            // SanitizeCropSettings to default.
            if (args.TryGetValue("Cell_Mask_Threshold", out var cellThreshold) && !string.IsNullOrWhiteSpace(cellThreshold))
            {
                crop.Cell_Mask_Threshold = cellThreshold.Trim();
                wvDisplayParam.ThresholdBgParser.Parse(
                    crop.Cell_Mask_Threshold,
                    out var thresh,
                    out var bgUse,
                    out var bgRadius,
                    out var bgMinAbove);
                crop.Cell_Mask_Thresh = thresh;
                crop.Cell_Mask_Bg_Use = bgUse;
                crop.Cell_Mask_bgRadius = bgUse ? bgRadius : 0;
                crop.Cell_Mask_Bg_MinAbove = bgUse ? bgMinAbove : 0;
            }

            if (TryGetInt(args, "Spot_Detection_Wavelength(1-5)", out var spotWave)) crop.Spot_Detection_Wavelength = spotWave;
            // When background is used, Spot_Bg_MinAbove is set to 12 rather than the parsed
            // minimum; the parsed radius is kept.
            if (args.TryGetValue("Spot_Detection_Threshold", out var spotThreshold) && !string.IsNullOrWhiteSpace(spotThreshold))
            {
                crop.Spot_Detection_Threshold_Raw = spotThreshold.Trim();
                wvDisplayParam.ThresholdBgParser.ParseSpot(
                    crop.Spot_Detection_Threshold_Raw,
                    out var thresh,
                    out var bgUse,
                    out var bgRadius,
                    out var bgMinAbove);
                crop.Spot_Detection_Threshold = thresh;
                crop.Spot_Bg_Use = bgUse;
                crop.Spot_BgRadius = bgUse ? bgRadius : 0;
                crop.Spot_Bg_MinAbove = bgUse ? 12 : 0;
            }
            else if (TryGetInt(args, "Spot_Detection_Threshold", out var spotThresh))
            {
                crop.Spot_Detection_Threshold = spotThresh;
                crop.Spot_Detection_Threshold_Raw = spotThresh.ToString(CultureInfo.InvariantCulture);
            }

            // A missing or non-positive spot minimum becomes 2. An explicit maximum of 0 or below
            // stays 0 here, and SanitizeCropSettings then turns it into 50. Any other maximum is
            // raised to at least the minimum.
            if (TryGetInt(args, "Spot_Min_Area", out var spotMinArea))
                crop.Spot_Min_Area = spotMinArea > 0 ? spotMinArea : 2;
            else
                crop.Spot_Min_Area = 2;

            if (TryGetInt(args, "Spot_Max_Area", out var spotMaxArea))
                crop.Spot_Max_Area = spotMaxArea <= 0 ? 0 : Math.Max(crop.Spot_Min_Area, spotMaxArea);
            else
                crop.Spot_Max_Area = 50;

            // Without a Cell_Mask_Channels key, a one-entry list is built from the single
            // cell-mask fields, or an empty list when no cell wavelength is set.
            crop.Cell_Mask_Channels = ParseChannelList("Cell_Mask_Channels", false)
                ?? (crop.Cell_Mask_Wavelength > 0
                    ? new List<ChannelThreshold>
                    {
                        new ChannelThreshold
                        {
                            Wavelength = crop.Cell_Mask_Wavelength,
                            ThresholdRaw = crop.Cell_Mask_Threshold ?? "",
                            Thresh = crop.Cell_Mask_Thresh,
                            BgUse = crop.Cell_Mask_Bg_Use,
                            BgRadius = crop.Cell_Mask_bgRadius,
                            BgMinAbove = crop.Cell_Mask_Bg_MinAbove,
                        },
                    }
                    : new List<ChannelThreshold>());
            // The fallback token uses non-spot rules; an invalid token leaves the fallback null.
            if (args.TryGetValue("Cell_Mask_Fallback", out var fbRaw) && !string.IsNullOrWhiteSpace(fbRaw))
                crop.Cell_Mask_Fallback = ParseChannelToken(fbRaw.Trim(), false);

            // Spot channels use spot rules. The one-entry fallback carries a fixed SpotMinAbove of
            // 12.
            crop.Spot_Channels = ParseChannelList("Spot_Channels", true)
                ?? (crop.Spot_Detection_Wavelength > 0
                    ? new List<ChannelThreshold>
                    {
                        new ChannelThreshold
                        {
                            Wavelength = crop.Spot_Detection_Wavelength,
                            ThresholdRaw = crop.Spot_Detection_Threshold_Raw ?? "",
                            Thresh = crop.Spot_Detection_Threshold,
                            BgUse = crop.Spot_Bg_Use,
                            BgRadius = crop.Spot_BgRadius,
                            BgMinAbove = crop.Spot_Bg_MinAbove,
                            SpotMinAbove = 12,
                        },
                    }
                    : new List<ChannelThreshold>());

            // Channels without their own name or area limits take the crop-level values.
            foreach (var spotCh in crop.Spot_Channels)
            {
                if (string.IsNullOrWhiteSpace(spotCh.Name) && !string.IsNullOrWhiteSpace(crop.Spot_Name))
                    spotCh.Name = crop.Spot_Name.Trim();
                if (spotCh.MinArea <= 0 && crop.Spot_Min_Area > 0) spotCh.MinArea = crop.Spot_Min_Area;
                if (spotCh.MaxArea <= 0 && crop.Spot_Max_Area > 0) spotCh.MaxArea = crop.Spot_Max_Area;
            }
            // The first channel overwrites the single-channel fields parsed above, so those fields
            // always describe the primary channel.
            if (crop.Cell_Mask_Channels.Count > 0)
            {
                var primary = crop.Cell_Mask_Channels[0];
                crop.Cell_Mask_Wavelength = primary.Wavelength;
                crop.Cell_Mask_Threshold = primary.ThresholdRaw;
                crop.Cell_Mask_Thresh = primary.Thresh;
                crop.Cell_Mask_Bg_Use = primary.BgUse;
                crop.Cell_Mask_bgRadius = primary.BgRadius;
                crop.Cell_Mask_Bg_MinAbove = primary.BgMinAbove;
            }
            if (crop.Spot_Channels.Count > 0)
            {
                var primary = crop.Spot_Channels[0];
                crop.Spot_Detection_Wavelength = primary.Wavelength;
                crop.Spot_Detection_Threshold_Raw = primary.ThresholdRaw;
                crop.Spot_Detection_Threshold = primary.Thresh;
                crop.Spot_Bg_Use = primary.BgUse;
                crop.Spot_BgRadius = primary.BgRadius;
                // Uses the channel's effective minimum-above instead of its background minimum.
                crop.Spot_Bg_MinAbove = primary.EffectiveSpotMinAbove;
            }

            // Flags parsed with ParseYesTrue are false whenever their key is missing.
            crop.Export_Spots = args.TryGetValue("Export_Spots(y)", out var exportSpots) && ParseYesTrue(exportSpots);
            if (args.TryGetValue("Spot_Name", out var spotName) && !string.IsNullOrWhiteSpace(spotName)) crop.Spot_Name = spotName.Trim();
            if (args.TryGetValue("Object_Name", out var objName) && !string.IsNullOrWhiteSpace(objName)) crop.Object_Name = objName.Trim();
            crop.Run_Watershed = args.TryGetValue("Run_Watershed(y)", out var watershed) && ParseYesTrue(watershed);
            if (args.TryGetValue("Nuclear Splitting Algorithm", out var splittingAlgorithm)
                && !string.IsNullOrWhiteSpace(splittingAlgorithm))
                crop.SplittingAlgorithm = NuclearSplitting.Parse(splittingAlgorithm);

            crop.Extended_Enabled = args.TryGetValue("Extended_Enabled(y)", out var extEnabled) && ParseYesTrue(extEnabled);
            // A numeric zero is kept as 0 directly; any other text goes through
            // ParseExtendedReach.
            if (args.TryGetValue("Extended_Reach", out var extReach))
                crop.Extended_Reach = TryGetDouble(args, "Extended_Reach", out var reachD) && reachD == 0
                    ? 0 : CropImageSettings.ParseExtendedReach(extReach);
            if (args.TryGetValue("Extended_Units", out var extUnits)) crop.Extended_Units = extUnits;
            crop.DenseNucleiMode = args.TryGetValue("Dense Nuclei Mode(y)", out var denseNuclei) && ParseYesTrue(denseNuclei);
            if (args.TryGetValue("Dense Nuclei Background Correction (%)", out var denseBackground))
                crop.DenseNucleiBackgroundCorrectionOverride = NormalizeDenseBackgroundCorrectionOverrideOrDefault(denseBackground);
            if (args.TryGetValue("Dense Nuclei Edge Delta", out var denseEdgeDelta))
                crop.DenseNucleiEdgeDeltaOverride = NormalizeDenseDeltaOverrideOrDefault(denseEdgeDelta);
            if (args.TryGetValue("Dense Nuclei Core Delta", out var denseCoreDelta))
                crop.DenseNucleiCoreDeltaOverride = NormalizeDenseDeltaOverrideOrDefault(denseCoreDelta);
            crop.DenseNucleiWells = GetTrimmedValueOrEmpty(args, "Dense Nuclei Wells");
            crop.DenseNucleiFovs = GetTrimmedValueOrEmpty(args, "Dense Nuclei FOVs");
            // Adaptive radius and window values are parsed as doubles and rounded to whole pixels.
            crop.AdaptiveOtsuMode = args.TryGetValue(AdaptiveOtsuModeKey, out var adaptiveOtsu) && ParseYesTrue(adaptiveOtsu);
            crop.AdaptiveOtsuMultiLevel = args.TryGetValue(AdaptiveOtsuMultiLevelKey, out var adaptiveMultiLevel) && ParseYesTrue(adaptiveMultiLevel);
            if (TryGetDouble(args, AdaptiveOtsuBackgroundKey, out var adaptiveBackground))
                crop.AdaptiveOtsuBackgroundRadius = (int)Math.Round(adaptiveBackground);
            if (TryGetDouble(args, AdaptiveOtsuFloorKey, out var adaptiveFloorPercent))
                crop.AdaptiveOtsuFloorPercent = adaptiveFloorPercent;
            if (TryGetDouble(args, AdaptiveOtsuWindowKey, out var adaptiveWindow))
                crop.AdaptiveOtsuWindow = (int)Math.Round(adaptiveWindow);
            if (TryGetDouble(args, AdaptiveOtsuSmoothingScaleKey, out var adaptiveSmoothingScale))
                crop.AdaptiveOtsuSmoothingScale = adaptiveSmoothingScale;
            if (TryGetDouble(args, AdaptiveOtsuCorrectionFactorKey,
                    out var adaptiveCorrectionFactor))
                crop.AdaptiveOtsuCorrectionFactor = adaptiveCorrectionFactor;
            if (TryGetDouble(args, AdaptiveOtsuLowerBoundKey, out var adaptiveLowerBound))
                crop.AdaptiveOtsuLowerBound = adaptiveLowerBound;
            if (TryGetDouble(args, AdaptiveOtsuUpperBoundKey, out var adaptiveUpperBound))
                crop.AdaptiveOtsuUpperBound = adaptiveUpperBound;
            if (TryGetDouble(args, AdaptiveOtsuClumpLimitKey,
                    out var adaptiveClumpLimit))
                crop.AdaptiveOtsuClumpLimit = adaptiveClumpLimit;
            crop.Auto_Correlation = args.TryGetValue("Auto_Correlation(y)", out var autoCorr) && ParseYesTrue(autoCorr);
            // The first key that is present wins, even if its value is not a yes word.
            crop.Pearson_Correlation_Within_Mask = TryGetValue(
                    args, out var pearsonMask,
                    "Pearson Correlation Within Mask(y)", "Pearson_Correlation_Within_Mask(y)")
                && ParseYesTrue(pearsonMask);
            if (TryGetInt(args, out var pearsonA,
                    "Pearson Correlation WV A", "Pearson Correlation WV A(1-5)",
                    "Pearson_Correlation_Wavelength_A(1-5)"))
                crop.Pearson_Correlation_Wavelength_A = pearsonA;
            if (TryGetInt(args, out var pearsonB,
                    "Pearson Correlation WV B", "Pearson Correlation WV B(1-5)",
                    "Pearson_Correlation_Wavelength_B(1-5)"))
                crop.Pearson_Correlation_Wavelength_B = pearsonB;
            crop.Class_Min_Confidence = TryGetFloat(args, "Class_Min_Confidence", out var minConf) ? minConf : 0f;
            crop.Use_Single_Directory = args.TryGetValue("Use_Single_Directory(y)", out var singleDir) && ParseYesTrue(singleDir);
            crop.UseFillCloseEllipses = args.TryGetValue("UseFillCloseEllipses(y)", out var fillClose) && ParseYesTrue(fillClose);
            crop.ClipPostThresh = args.TryGetValue("ClipPostThresh(y)", out var clipPost) && ParseYesTrue(clipPost);
            crop.Legacy8BitThresholding = args.TryGetValue("Legacy 8-bit Thresholding(y)", out var legacy8Bit) && ParseYesTrue(legacy8Bit);
            if (args.TryGetValue("BGMinAbove(y)", out var bgMinAboveRaw))
                crop.BGMinAboveOverride = NormalizeBgMinAboveOverrideOrDefault(bgMinAboveRaw);
            // A missing or non-positive object bin factor becomes 2; SanitizeCropSettings then
            // limits it to 1, 2, 4 or 8.
            var spotBinFactor = TryGetInt(args, "SegDI_BinFactor", out var spotBin) && spotBin > 0
                ? spotBin
                : 2;
            crop.SegDI_BinFactor = spotBinFactor;
            // Only 1, 2, 4 or 8 are taken; anything else leaves the spot bin factor null for
            // ResolveBlankSpotBinFactor to handle.
            crop.Spot_BinFactor = TryGetInt(args, "Spot_BinFactor", out var spotAnalysisBin)
                && spotAnalysisBin is (1 or 2 or 4 or 8)
                ? spotAnalysisBin
                : null;
            crop.ResolveBlankSpotBinFactor();
            // Grey shift must lie in 8..12; a missing or out-of-range value gives 10.
            crop.RunLength_GreyShift = TryGetInt(args, "RunLength_GreyShift", out var glcmShift) && glcmShift >= 8 && glcmShift <= 12
                ? glcmShift
                : 10;
            if (TryGetInt(args, "Seg_Collar_Pixels", out var segCollar)) crop.Seg_Collar_Pixels = segCollar;
            SegmentationMaskAdjustments.ReadSettings(args, crop);
            // Values outside 0..1 become 0.25. An exact 0 passes here but is replaced by
            // SanitizeCropSettings, which requires a value above 0.
            if (TryGetFloat(args, "Seg_Padding_Budget(0.X)", out var padBudget))
                crop.Seg_Padding_Budget = (padBudget >= 0 && padBudget <= 1.0f) ? padBudget : 0.25f;
            // A negative minimum threshold becomes 40; a missing key leaves the constructor value.
            if (TryGetInt(args, "Minimum_Threshold", out var minThreshold))
                crop.Min_Threshold = minThreshold >= 0 ? minThreshold : 40;
            if (TryGetFloat(args, "Max Height/Width Ratio", out var maxHwRatio))
                crop.Height_Width_Ratio = maxHwRatio > 0 ? maxHwRatio : 0.25f;
            if (TryGetFloat(args, "Minimum Nuclei Fill", out var minimumNucleiFill))
                crop.Min_Nuclei_Fill = float.IsFinite(minimumNucleiFill)
                    ? Math.Clamp(minimumNucleiFill, 0f, 1f) : 0f;
            crop.Seg_Classification_Model = GetTrimmedValueOrEmpty(
                args, "Classification_Model_Name");
            crop.Seg_Classification_Metadata = GetTrimmedValueOrEmpty(
                args, "Classification_Model_Meta");
            crop.Seg_Object_Detection_Model = GetTrimmedValueOrEmpty(
                args, "Object_Detection_Model");
            crop.Seg_Object_Detection_Metadata = GetTrimmedValueOrEmpty(
                args, "Object_Detection_Metadata");
            crop.Seg_Object_Detection_Classes = GetTrimmedValueOrEmpty(
                args, "Object_Detection_Classes");
            crop.Seg_Object_Detection_Wells = GetTrimmedValueOrEmpty(
                args, "Object_Detection_Wells");
            crop.Seg_Object_Detection_Fovs = GetTrimmedValueOrEmpty(
                args, "Object_Detection_FOVs");
            // Missing or lower values fall to the unset markers 0 or -1; upper limits are checked
            // later in SanitizeCropSettings.
            crop.Seg_Object_Detection_Tile_Size = TryGetInt(
                args, "Object_Detection_Tile_Size", out var tileSize)
                ? Math.Max(0, tileSize) : 0;
            crop.Seg_Object_Detection_Tile_Overlap = TryGetInt(
                args, "Object_Detection_Tile_Overlap", out var tileOverlap)
                ? Math.Max(-1, tileOverlap) : -1;
            crop.Seg_Object_Detection_Pre_Resize_Size = TryGetInt(
                args, "Object_Detection_Pre_Resize_Size", out var preResize)
                ? Math.Max(-1, preResize) : -1;
            crop.Seg_Object_Detection_Confidence = TryGetFloat(
                args, "Object_Detection_Confidence", out var objectConf) ? objectConf : -1f;
            crop.Seg_Object_Detection_IoU = TryGetFloat(
                args, "Object_Detection_IoU", out var objectIou) ? objectIou : -1f;
            crop.Seg_Object_Detection_Dedup_IoU = TryGetFloat(
                args, "Object_Detection_Dedup_IoU", out var objectDedupIou)
                ? objectDedupIou : -1f;
            crop.Seg_Object_Detection_Max_Detections = TryGetInt(
                args, "Object_Detection_Max_Detections", out var maxDetections)
                ? Math.Max(0, maxDetections) : 0;
            crop.Seg_Object_Detection_Fixed_Black_Point = TryGetInt(
                args, "Object_Detection_Fixed_Black_Point", out var modelBlackPoint)
                ? modelBlackPoint : -1;
            crop.Seg_Object_Detection_Fixed_White_Point = TryGetInt(
                args, "Object_Detection_Fixed_White_Point", out var modelWhitePoint)
                ? modelWhitePoint : -1;
            // A blank well dictionary is stored as an empty string.
            crop.WellLookUp_WellLabel_Comma_Folder_Semicolon = args.TryGetValue("Well Dictionary", out var wellDict) && !string.IsNullOrWhiteSpace(wellDict)
                ? wellDict
                : "";
            // May be null here; SanitizeCropSettings then creates a new clipping configuration.
            crop.ClipConfig = settings.WavelengthInfo?.ClipConfig;

            // Runs last, so every default and repair above is checked once more on the finished
            // object.
            SanitizeCropSettings(crop);

            return crop;
        }

        /// <summary>
        /// Parses with the invariant culture. value is 0 when the key is missing or the text is not
        /// an integer.
        /// </summary>
        public static bool TryGetInt(IReadOnlyDictionary<string, string> args, string key, out int value)
        {
            value = 0;
            return args.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Tries the keys in order; a key that is present but not numeric falls through to the next
        /// key.
        /// </summary>
        private static bool TryGetInt(IReadOnlyDictionary<string, string> args, out int value, params string[] keys)
        {
            foreach (var key in keys)
                if (TryGetInt(args, key, out value)) return true;

            value = 0;
            return false;
        }

        /// <summary>
        /// Returns the value of the first key present, whatever that value is.
        /// </summary>
        private static bool TryGetValue(
            IReadOnlyDictionary<string, string> args, out string value, params string[] keys)
        {
            foreach (var key in keys)
                if (args.TryGetValue(key, out value!)) return true;

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. Under a culture with a
        /// comma decimal, "0,5" gives 0.5, because the invariant parse rejects the comma.
        /// </summary>
        public static bool TryGetFloat(IReadOnlyDictionary<string, string> args, string key, out float value)
        {
            value = 0f;
            return args.TryGetValue(key, out var s) &&
                (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                 || float.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value));
        }

        /// <summary>
        /// Same two-culture order as TryGetFloat.
        /// </summary>
        public static bool TryGetDouble(IReadOnlyDictionary<string, string> args, string key, out double value)
        {
            value = 0;
            return args.TryGetValue(key, out var s) &&
                (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                 || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value));
        }

        /// <summary>
        /// Accepts y, yes, t, true and 1 in any case after trimming; anything else, including null,
        /// is false.
        /// </summary>
        public static bool ParseYesTrue(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            var t = s.Trim();
            return t.Equals("y", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("yes", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("t", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Debris Removal wavelength as stored in DI_Debris_Wavelength: "DI" or 0 gives 0 (the DI wavelength), else 1-8.</summary>
        public static int ParseDiDebrisWavelength(string value)
        {
            var t = (value ?? "").Trim();
            if (t.Equals("DI", StringComparison.OrdinalIgnoreCase)) return 0;
            // "-1" and "9" fall through and throw ArgumentException.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wv) && wv is >= 0 and <= 8) return wv;
            throw new ArgumentException($"Debris removal wavelength must be DI, 0 or 1-8, not '{value}'.");
        }

        /// <summary>Particle Filter cutoff (DI_Particle_Max_Pixels), image pixels before DI binning; 0 means the default.</summary>
        public static int ParseDiParticleMaxPixels(string value)
            => int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var px) && px >= 0
                ? px : throw new ArgumentException($"Particle max pixels must be a whole number of 0 or more, not '{value}'.");

        /// <summary>Save DI Images format: PNG, TIFF or JPEG (tif and jpg accepted).</summary>
        public static string ParseDiImageFormat(string value)
            => (value ?? "").Trim().TrimStart('.').ToUpperInvariant() switch
            {
                "PNG" => "PNG",
                "TIF" or "TIFF" => "TIFF",
                "JPG" or "JPEG" => "JPEG",
                _ => throw new ArgumentException($"DI image format must be PNG, TIFF or JPEG, not '{value}'.")
            };

        /// <summary>DI baseline start timepoint (DI_Baseline_Start_Timepoint), 0 or more.</summary>
        public static int ParseDiBaselineStartTimepoint(string value)
            => int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tp) && tp >= 0
                ? tp : throw new ArgumentException($"Baseline start timepoint must be EARLIEST or a whole number of 0 or more, not '{value}'.");

        /// <summary>
        /// Missing, null and blank values all give an empty string.
        /// </summary>
        public static string GetTrimmedValueOrEmpty(IReadOnlyDictionary<string, string> args, string key)
            => args.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : string.Empty;

        /// <summary>
        /// Empty text and the words y, yes, true, auto and default normalise to "y". A number from
        /// 4 to 255 is written back in G9 invariant form, so " 7.50 " becomes "7.5". Anything else
        /// returns false, with "y" in normalized.
        /// </summary>
        public static bool TryNormalizeBgMinAboveOverride(string? value, out string normalized)
        {
            normalized = "y";
            var trimmed = value?.Trim() ?? "";
            if (trimmed.Length == 0
                || trimmed.Equals("y", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Non-finite values are excluded before the range test.
            if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var explicitValue)
                && float.IsFinite(explicitValue)
                && explicitValue is >= MinimumNuclearMinAboveOverride and <= 255f)
            {
                normalized = explicitValue.ToString("G9", CultureInfo.InvariantCulture);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invalid text is treated as automatic.
        /// </summary>
        public static string NormalizeBgMinAboveOverrideOrDefault(string? value)
            => TryNormalizeBgMinAboveOverride(value, out var normalized) ? normalized : "y";

        /// <summary>
        /// Same automatic words as the minimum-above override, but only whole numbers from 1 to 255
        /// are accepted; "0" and "7.5" are both invalid.
        /// </summary>
        public static bool TryNormalizeDenseDeltaOverride(string? value, out string normalized)
        {
            normalized = "y";
            var trimmed = value?.Trim() ?? "";
            if (trimmed.Length == 0
                || trimmed.Equals("y", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("default", StringComparison.OrdinalIgnoreCase))
                return true;

            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var numeric) && numeric is >= 1 and <= 255)
            {
                normalized = numeric.ToString(CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }

        public static string NormalizeDenseDeltaOverrideOrDefault(string? value)
            => TryNormalizeDenseDeltaOverride(value, out var normalized) ? normalized : "y";

        /// <summary>
        /// Automatic words or a whole percentage from 0 to 100.
        /// </summary>
        public static bool TryNormalizeDenseBackgroundCorrectionOverride(
            string? value, out string normalized)
        {
            normalized = "y";
            var trimmed = value?.Trim() ?? "";
            if (trimmed.Length == 0
                || trimmed.Equals("y", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("default", StringComparison.OrdinalIgnoreCase))
                return true;
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var numeric) && numeric is >= 0 and <= 100)
            {
                normalized = numeric.ToString(CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }

        public static string NormalizeDenseBackgroundCorrectionOverrideOrDefault(string? value)
            => TryNormalizeDenseBackgroundCorrectionOverride(value, out var normalized)
                ? normalized : "y";

        /// <summary>
        /// Automatic gives 100; an explicit percentage is used as is, clamped again to 0..100.
        /// </summary>
        public static int ResolveDenseNucleiBackgroundCorrectionPercent(CropImageSettings? settings)
        {
            var normalized = NormalizeDenseBackgroundCorrectionOverrideOrDefault(
                settings?.DenseNucleiBackgroundCorrectionOverride);
            return int.TryParse(normalized, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var numeric)
                ? Math.Clamp(numeric, 0, 100) : 100;
        }

        /// <summary>
        /// An explicit delta is clamped to 1..254. Automatic mode uses max(8, bgMinAbove + 4)
        /// capped at 30: bgMinAbove 10 gives 14, 2 gives 8, and 40 gives 30.
        /// </summary>
        public static int ResolveDenseNucleiEdgeDelta(
            CropImageSettings? settings, int bgMinAbove)
        {
            var normalized = NormalizeDenseDeltaOverrideOrDefault(
                settings?.DenseNucleiEdgeDeltaOverride);
            if (int.TryParse(normalized, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var numeric))
                return Math.Clamp(numeric, 1, 254);
            return Math.Clamp(Math.Max(8, bgMinAbove + 4), 1, 30);
        }

        /// <summary>
        /// An explicit core delta is kept at least one above the edge delta, up to 255. Automatic
        /// mode uses edge * 3 + 1 capped at 100: edge 14 gives 43, edge 40 gives 100.
        /// </summary>
        public static int ResolveDenseNucleiCoreDelta(
            CropImageSettings? settings, int edgeDelta)
        {
            var normalized = NormalizeDenseDeltaOverrideOrDefault(
                settings?.DenseNucleiCoreDeltaOverride);
            if (int.TryParse(normalized, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var numeric))
                return Math.Clamp(numeric, edgeDelta + 1, 255);
            return Math.Clamp(edgeDelta * 3 + 1, edgeDelta + 1, 100);
        }

        /// <summary>
        /// In adaptive mode the lower bound is shown on the 0 to 255 scale, so 0.1 reads as 25.5.
        /// </summary>
        public static double GetMinimumThreshold(CropImageSettings settings)
            => settings.AdaptiveOtsuMode
                ? settings.AdaptiveOtsuLowerBound * 255d
                : settings.Min_Threshold;

        /// <summary>
        /// Inverse of GetMinimumThreshold. Values must be finite and in 0..255. In adaptive mode 51
        /// is stored as 0.2 and may not exceed the upper bound; otherwise the value must be whole,
        /// so 40.5 throws.
        /// </summary>
        public static void SetMinimumThreshold(CropImageSettings settings, double value)
        {
            if (!double.IsFinite(value) || value is < 0 or > 255)
                throw new ArgumentOutOfRangeException(
                    nameof(value), "Minimum Threshold must be from 0 to 255.");
            if (settings.AdaptiveOtsuMode)
            {
                if (value / 255d > settings.AdaptiveOtsuUpperBound)
                    throw new ArgumentException("Minimum Threshold cannot exceed the Adaptive upper bound.");
                settings.AdaptiveOtsuLowerBound = value / 255d;
            }
            else
            {
                if (value != Math.Truncate(value))
                    throw new ArgumentException("Minimum Threshold must be a whole number for this algorithm.");
                settings.Min_Threshold = (int)value;
            }
        }

        /// <summary>
        /// Repairs the adaptive Otsu fields in place: floor percent, background radius, window,
        /// smoothing, correction factor, bounds and clump limit.
        /// </summary>
        public static void SanitizeAdaptiveOtsuSettings(CropImageSettings crop)
        {
            if (!double.IsFinite(crop.AdaptiveOtsuFloorPercent)
                || crop.AdaptiveOtsuFloorPercent is < 0 or > 100)
                crop.AdaptiveOtsuFloorPercent = DefaultAdaptiveOtsuFloorPercent;
            crop.AdaptiveOtsuBackgroundRadius = Math.Clamp(
                crop.AdaptiveOtsuBackgroundRadius, 0, MaximumAdaptiveOtsuBackgroundRadius);
            if (crop.AdaptiveOtsuWindow < 3)
                crop.AdaptiveOtsuWindow = 150;
            if (!double.IsFinite(crop.AdaptiveOtsuSmoothingScale)
                || crop.AdaptiveOtsuSmoothingScale < 0)
                crop.AdaptiveOtsuSmoothingScale = 1.3488;
            if (!double.IsFinite(crop.AdaptiveOtsuCorrectionFactor)
                || crop.AdaptiveOtsuCorrectionFactor <= 0)
                crop.AdaptiveOtsuCorrectionFactor = 1.0;
            crop.AdaptiveOtsuLowerBound = double.IsFinite(crop.AdaptiveOtsuLowerBound)
                ? Math.Clamp(crop.AdaptiveOtsuLowerBound, 0d, 1d) : 0d;
            crop.AdaptiveOtsuUpperBound = double.IsFinite(crop.AdaptiveOtsuUpperBound)
                ? Math.Clamp(crop.AdaptiveOtsuUpperBound, 0d, 1d) : 1d;
            // Bounds that cross after clamping are reset to the full 0..1 range; 0.6 and 0.4
            // become 0 and 1.
            if (crop.AdaptiveOtsuLowerBound > crop.AdaptiveOtsuUpperBound)
            {
                crop.AdaptiveOtsuLowerBound = 0d;
                crop.AdaptiveOtsuUpperBound = 1d;
            }
            // NaN or a negative limit becomes the default. 0 stays as the off setting, and 1.5 is
            // raised to 2.
            if (!double.IsFinite(crop.AdaptiveOtsuClumpLimit) || crop.AdaptiveOtsuClumpLimit < 0)
                crop.AdaptiveOtsuClumpLimit = DefaultAdaptiveOtsuClumpLimit;
            else if (crop.AdaptiveOtsuClumpLimit > 0
                && crop.AdaptiveOtsuClumpLimit < MinimumAdaptiveOtsuClumpLimit)
                crop.AdaptiveOtsuClumpLimit = MinimumAdaptiveOtsuClumpLimit;
        }

        /// <summary>(min, max) nucleus diameters in pixels (scaled by bin), derived
        /// from the object-size area limits.</summary>
        public static (int Minimum, int Maximum) ResolveAdaptiveOtsuDiameter(
            CropImageSettings settings, int bin)
        {
            // The same rule SplitTouchingObjectsByShape applies with bin 1.
            return DiameterRangeFromAreas(settings, bin);
        }

        /// <summary>
        /// Each limit is the diameter of a circle with that area, times bin, rounded. Areas 70 and
        /// 1000 with bin 1 give 9 and 36; with bin 2 they give 19 and 71. The maximum is never
        /// below the minimum.
        /// </summary>
        internal static (int Minimum, int Maximum) DiameterRangeFromAreas(
            CropImageSettings settings, int bin)
        {
            const double Pi = Math.PI;
            int minimum = Math.Max(1, (int)Math.Round(
                2 * bin * Math.Sqrt(Math.Max(1, settings.MinAreaPixels) / Pi)));
            int maximum = Math.Max(minimum, (int)Math.Round(
                2 * bin * Math.Sqrt(Math.Max(1, settings.MaxAreaPixels) / Pi)));
            return (minimum, maximum);
        }

        /// <summary>
        /// Converts the limit multiple into pixels as limit * pi * d^2 / 4, with the multiple at
        /// least 2. Limit 20 and diameter 36 give 20358. A limit that is not above zero, or a
        /// diameter below 1, returns 0, meaning no limit.
        /// </summary>
        public static long ResolveAdaptiveOtsuClumpLimitPixels(
            CropImageSettings? settings, int maximumDiameter)
        {
            double limit = settings?.AdaptiveOtsuClumpLimit ?? 0;
            if (!(limit > 0) || maximumDiameter < 1) return 0;
            // The limit is a multiple (at least 2) of the area of a circle with
            // the maximum nucleus diameter.
            return (long)Math.Ceiling(Math.Max(limit, 2.0) * Math.PI
                * maximumDiameter * maximumDiameter / 4.0);
        }

        // Marks pixels of an oversized clump whose smoothed raw intensity stands
        // clearly above a median-smoothed local floor. Returns null when no pixel
        // qualifies.
        internal static unsafe byte[]? RescueBrightObjectsInClumps(
            IntPtr rawPointer, int width, int height, byte[] oversized)
        {
            // Histogram samples and floor cells are both taken every 4 pixels. A clump pixel is
            // kept when its smoothed value exceeds 1.5 times the local floor.
            const int CoarseTile = 4;
            const int SpatialFloorTile = 4;
            const double RetentionMultiplier = 1.5;
            // The pointer is read as contiguous 16-bit rows of width pixels; the caller must keep
            // that memory pinned for the whole call.
            var rawPixels = (ushort*)rawPointer;
            int minX = width, minY = height, maxX = -1, maxY = -1;
            // Finds the bounding box of the clump pixels one row at a time, using the first and
            // last nonzero entry of each row.
            for (int y = 0; y < height; y++)
            {
                var row = oversized.AsSpan(y * width, width);
                int first = row.IndexOfAnyExcept((byte)0);
                if (first < 0) continue;
                minX = Math.Min(minX, first);
                maxX = Math.Max(maxX, row.LastIndexOfAnyExcept((byte)0));
                if (minY == height) minY = y;
                maxY = y;
            }
            // No clump pixel means nothing to rescue.
            if (maxX < 0) return null;

            // Sample every fourth pixel of the clump to find its median and
            // near-peak raw intensity.
            int coarseWidth = (width + CoarseTile - 1) / CoarseTile;
            int coarseHeight = (height + CoarseTile - 1) / CoarseTile;
            // One entry per 16-bit value, so raw pixels index the histogram directly. Samples are
            // the top-left pixel of each 4 by 4 tile.
            var histogram = new int[UInt16.MaxValue + 1];
            long objectSupport = 0;
            for (int y = 0; y < coarseHeight; y++)
                for (int x = 0; x < coarseWidth; x++)
                {
                    int sampled = y * CoarseTile * width + x * CoarseTile;
                    if (oversized[sampled] == 0) continue;
                    histogram[rawPixels[sampled]]++;
                    objectSupport++;
                }
            if (objectSupport == 0) return null;

            // low is the median sample, the first value whose cumulative count reaches half; 5
            // samples give the third smallest. high is the value where 99.9 percent of samples are
            // reached, and is at least 1.
            int low = 0, high = 1;
            long target = (objectSupport + 1) / 2;
            long cumulative = 0;
            long objectSoftTarget = (long)Math.Ceiling(0.999 * objectSupport);
            for (int value = 0; value < histogram.Length; value++)
            {
                if (histogram[value] == 0) continue;
                long before = cumulative;
                cumulative += histogram[value];
                if (before < target && cumulative >= target) low = value;
                if (cumulative >= objectSoftTarget)
                {
                    high = Math.Max(1, value);
                    break;
                }
            }
            // Median scaled so that high maps to 255: low 400 and high 1600 give 64.
            byte softFloor = (byte)Math.Min(255,
                (int)Math.Round(low * 255.0 / high));

            // Coarse floor: clump samples scaled to bytes, everything else at the
            // clump's median level, then median-smoothed.
            int floorWidth = (width + SpatialFloorTile - 1) / SpatialFloorTile;
            int floorHeight = (height + SpatialFloorTile - 1) / SpatialFloorTile;
            var spatialFloor = new byte[floorWidth * floorHeight];
            // Cells outside the clump take the clump median; cells inside take their sample scaled
            // the same way, capped at 255.
            for (int y = 0; y < floorHeight; y++)
                for (int x = 0; x < floorWidth; x++)
                {
                    int sampled = y * SpatialFloorTile * width + x * SpatialFloorTile;
                    spatialFloor[y * floorWidth + x] = oversized[sampled] == 0
                        ? softFloor
                        : (byte)Math.Min(255,
                            (int)Math.Round(rawPixels[sampled] * 255.0 / high));
                }
            using (var floorMat = new Mat(floorHeight, floorWidth, MatType.CV_8UC1))
            using (var smoothedFloor = new Mat())
            {
                floorMat.SetArray(spatialFloor);
                // A median filter with a 51-cell aperture, about 204 image pixels, smooths the
                // floor. The grid is 8-bit because OpenCV's median filter needs 8-bit input for
                // apertures this large.
                Cv2.MedianBlur(floorMat, smoothedFloor, 51);
                smoothedFloor.GetArray(out spatialFloor);
            }

            // Smooth the raw intensities inside the clump's bounding box plus a
            // small margin.
            int expansion = 4;
            // Region bounds are clamped to the image, so the 4-pixel margin shrinks at the edges.
            int regionX0 = Math.Max(0, minX - expansion);
            int regionY0 = Math.Max(0, minY - expansion);
            int regionX1 = Math.Min(width - 1, maxX + expansion);
            int regionY1 = Math.Min(height - 1, maxY + expansion);
            int regionWidth = regionX1 - regionX0 + 1;
            int regionHeight = regionY1 - regionY0 + 1;
            var sourceRegion = new float[regionWidth * regionHeight];
            for (int row = 0; row < regionHeight; row++)
            {
                // Copies each row of the region to floats for the Gaussian blur; the pointer is
                // read as 16-bit elements.
                var source = new Span<ushort>(
                    (short*)rawPointer + (regionY0 + row) * width + regionX0,
                    regionWidth);
                for (int column = 0; column < regionWidth; column++)
                    sourceRegion[row * regionWidth + column] = source[column];
            }

            float[] response;
            using (var regionMat = new Mat(regionHeight, regionWidth, MatType.CV_32FC1))
            using (var smoothed = new Mat())
            {
                regionMat.SetArray(sourceRegion);
                // Gaussian blur with sigma 1; the zero size lets OpenCV choose the kernel size
                // from sigma.
                Cv2.GaussianBlur(regionMat, smoothed, new OpenCvSharp.Size(0, 0), 1.0);
                smoothed.GetArray(out response);
            }

            var recovery = new byte[width * height];
            bool recovered = false;
            // Turns the byte-scale floor back into raw units, since the floor values were scaled
            // by 255 / high.
            double ratio = high / 255.0;
            for (int y = minY; y <= maxY; y++)
            {
                // Bilinear position in the floor grid at the pixel centre: y 10 maps to 2.125,
                // mixing rows 2 and 3 with weight 0.125. The two tile sizes are both 4, so the
                // same mapping fits the grid.
                double floorY = Math.Clamp((y + 0.5) / CoarseTile - 0.5, 0,
                    floorHeight - 1);
                int floorY0 = (int)floorY;
                int floorY1 = Math.Min(floorHeight - 1, floorY0 + 1);
                double yWeight = floorY - floorY0;
                for (int x = minX; x <= maxX; x++)
                {
                    int index = y * width + x;
                    if (oversized[index] == 0) continue;
                    double floorX = Math.Clamp((x + 0.5) / CoarseTile - 0.5, 0,
                        floorWidth - 1);
                    int floorX0 = (int)floorX;
                    int floorX1 = Math.Min(floorWidth - 1, floorX0 + 1);
                    double xWeight = floorX - floorX0;
                    double floor =
                        (spatialFloor[floorY0 * floorWidth + floorX0] * (1 - xWeight)
                            + spatialFloor[floorY0 * floorWidth + floorX1] * xWeight)
                            * (1 - yWeight)
                        + (spatialFloor[floorY1 * floorWidth + floorX0] * (1 - xWeight)
                            + spatialFloor[floorY1 * floorWidth + floorX1] * xWeight)
                            * yWeight;
                    // With floor 64 and high 1600, the cut-off is 1.5 * 64 * 1600 / 255, about
                    // 602, so a smoothed value of 700 is kept.
                    if (response[(y - regionY0) * regionWidth + (x - regionX0)]
                            > RetentionMultiplier * floor * ratio)
                    {
                        recovery[index] = 1;
                        recovered = true;
                    }
                }
            }
            // null rather than an empty mask tells the caller that nothing qualified.
            return recovered ? recovery : null;
        }

        /// <summary>
        /// Copies the adaptive settings into options. The floor percent becomes a fraction (70
        /// becomes 0.7), and the background radius is scaled by the bin factor, so 50 at bin 2
        /// becomes 100.
        /// </summary>
        public static AdaptiveOtsuOptions CreateAdaptiveOtsuOptions(
            CropImageSettings settings,
            int bin = 1)
            => new()
            {
                WindowSize = settings.AdaptiveOtsuWindow,
                SmoothingScale = settings.AdaptiveOtsuSmoothingScale,
                CorrectionFactor = settings.AdaptiveOtsuCorrectionFactor,
                LowerBound = settings.AdaptiveOtsuLowerBound,
                UpperBound = settings.AdaptiveOtsuUpperBound,
                FloorFraction = settings.AdaptiveOtsuFloorPercent / 100.0,
                MultiLevel = settings.AdaptiveOtsuMultiLevel,
                // The configured radius is scaled by the bin factor.
                BackgroundRadius = Math.Max(0, settings.AdaptiveOtsuBackgroundRadius)
                    * Math.Max(1, bin),
            };

        // Uses the supplied raw pixels when they are valid; otherwise loads the
        // image from disk.
        public static unsafe byte[] BuildAdaptiveOtsuForeground(
            CropImageSettings settings, XDCE_Image? image, int binFactor,
            ushort[]? rawPixels, int rawWidth, int rawHeight,
            out AdaptiveOtsuDiagnostics diagnostics,
            List<RectangleF>? sizeRejected = null,
            Action<string, TimeSpan>? thresholdProfiler = null,
            Action<string, TimeSpan>? declumpProfiler = null,
            Action<int[]>? onSplitOrigin = null,
            ushort blackPoint = 0,
            ushort whitePoint = UInt16.MaxValue)
        {
            // Throws ArgumentNullException for null settings before any pixels are read.
            ArgumentNullException.ThrowIfNull(settings);
            int bin = Math.Max(1, binFactor);
            var options = CreateAdaptiveOtsuOptions(settings, bin);
            // When the settings ask for raw pixels, no black and white levels are applied;
            // otherwise the given points build them.
            var levels = settings.AdaptiveOtsuRawPixels
                ? AdaptiveOtsuLevels.None
                : AdaptiveOtsuLevels.Create(blackPoint, whitePoint);

            // Splits the thresholded mask. With any algorithm other than ShapeWatershed, the
            // binned binary mask is returned as is and onSplitOrigin is never called. Shape
            // declumping works at the bin scale, with diameters, clump limit and bright-object
            // rescue derived from the settings.
            byte[] SplitForeground(byte[] mask, int width, int height, IntPtr rawPointer)
            {
                var algorithm = settings.SplittingAlgorithm.HasValue
                    ? NuclearSplitting.Resolve(settings, image)
                    : NuclearSplittingAlgorithm.ShapeWatershed;
                int[]? maskClumps = null;
                // Clump labels are computed only when another algorithm needs the binary mask, or
                // when split origins must be reported.
                if (algorithm != NuclearSplittingAlgorithm.ShapeWatershed || onSplitOrigin != null)
                {
                    var binary = ShapeDeclump.ToForeground(LabelFourConnected(mask, width, height), width, height, bin);
                    maskClumps = LabelFourConnected(binary, width / bin, height / bin);
                    if (algorithm != NuclearSplittingAlgorithm.ShapeWatershed)
                        return binary;
                }
                // Diameters are scaled by the bin factor, so the clump limit is in the same pixels
                // as the mask passed in.
                var resolvedDiameter = ResolveAdaptiveOtsuDiameter(settings, bin);
                long clumpLimitPx = ResolveAdaptiveOtsuClumpLimitPixels(
                    settings, resolvedDiameter.Maximum);
                var segmented = ShapeDeclump.ApplyToForeground(
                    mask, width, height,
                    resolvedDiameter.Minimum,
                    resolvedDiameter.Maximum,
                    bin,
                    out _,
                    declumpProfiler,
                    // Rejected boxes are reported scaled down by the bin factor.
                    sizeRejected == null ? null : r
                        => sizeRejected.Add(new RectangleF(
                            r.X / bin, r.Y / bin, r.Width / bin, r.Height / bin)),
                    clumpLimitPx,
                    // Bright-object rescue runs only when a clump limit is set.
                    clumpLimitPx > 0 ? oversized => RescueBrightObjectsInClumps(
                        rawPointer, width, height, oversized) : null,
                    false);
                // Extracts objects from the declumped mask at binned size, marks those from
                // multi-body clumps, and hands the callback a mask with 1 at each split object's
                // pixel, indexed y * width + x.
                if (onSplitOrigin != null)
                {
                    int fullWidth = width / bin;
                    var objects = ThreshImage.Extract(
                        segmented, fullWidth, height / bin, null);
                    MarkShapeSplitObjects(
                        objects, maskClumps!, fullWidth,
                        NuclearSplittingAlgorithm.ShapeWatershed);
                    var mask8 = new int[segmented.Length];
                    foreach (var spawned in objects)
                        if (spawned.FromWatershed)
                            foreach (ref readonly var pixel in spawned.AsSpan())
                                mask8[pixel.Y * fullWidth + pixel.X] = 1;
                    onSplitOrigin(mask8);
                }
                return segmented;
            }

            // Supplied raw pixels are used only if the buffer holds at least width * height
            // values. They stay pinned through splitting, because the bright-object rescue reads
            // them through the pointer.
            if (rawPixels != null && rawWidth > 0 && rawHeight > 0
                && rawPixels.Length >= checked(rawWidth * rawHeight))
            {
                fixed (ushort* rawPointer = rawPixels)
                {
                    var mask = levels.Threshold(rawPointer, rawWidth, rawHeight,
                        options, out diagnostics, thresholdProfiler);
                    return SplitForeground(mask, rawWidth, rawHeight, (IntPtr)rawPointer);
                }
            }

            // Reached only when no valid raw buffer was supplied; then an image is required, and
            // null throws ArgumentNullException.
            ArgumentNullException.ThrowIfNull(image);
            var imagePath = DrawingUtils.AdjustImagePath(image);
            var loaded = CoreImageLoader.CoreLogic.ProccessUnmanagedArray(
                new FileInfo(imagePath));
            try
            {
                // The threshold walks rows as contiguous runs of width values, so padded rows are
                // refused.
                if (loaded.StrideUShort != loaded.Width)
                    throw new InvalidOperationException(
                        $"Adaptive Otsu expects unpadded image rows: '{imagePath}'.");

                var mask = levels.Threshold((ushort*)loaded.Ptr, loaded.Width, loaded.Height, options, out diagnostics, thresholdProfiler);
                return SplitForeground(mask, loaded.Width, loaded.Height, (IntPtr)loaded.Ptr);
            }
            finally
            {
                // The loaded image is kept alive until after the native pointer is last used, then
                // disposed even when thresholding throws.
                GC.KeepAlive(loaded);
                loaded.Dispose();
            }
        }

        /// <summary>
        /// Dense nuclei apply only when the resolved algorithm is LegacyDense and the image falls
        /// within the dense well and FOV scope.
        /// </summary>
        public static bool ShouldUseDenseNuclei(CropImageSettings settings, XDCE_Image? image)
        {
            if (NuclearSplitting.Resolve(settings) != NuclearSplittingAlgorithm.LegacyDense
                || image == null)
            {
                return false;
            }

            return MatchesNuclearSplittingScope(settings, image);
        }

        /// <summary>
        /// Null settings or image never match.
        /// </summary>
        internal static bool MatchesNuclearSplittingScope(
            CropImageSettings? settings, XDCE_Image? image)
        {
            if (settings == null || image == null) return false;
            return MatchesSelectiveSegmentationScope(
                settings.DenseNucleiWells, settings.DenseNucleiFovs, image);
        }

        /// <summary>
        /// Neural objects need the feature enabled and the image inside the object-detection well
        /// and FOV scope.
        /// </summary>
        public static bool ShouldUseNeuralObjects(CropImageSettings? settings, XDCE_Image? image)
        {
            if (settings == null || image == null
                || !NeuralObjectSegmentation.IsEnabled(settings))
                return false;
            return MatchesSelectiveSegmentationScope(
                settings.Seg_Object_Detection_Wells, settings.Seg_Object_Detection_Fovs, image);
        }

        /// <summary>
        /// Order of precedence: a configured and enabled neural model in scope, then adaptive Otsu,
        /// then dense nuclei, then the core engine. Null settings or image give Core.
        /// </summary>
        public static SegmentationObjectEngine ResolveObjectEngine(
            CropImageSettings? settings, XDCE_Image? image)
        {
            if (settings == null || image == null)
                return SegmentationObjectEngine.Core;
            if (NeuralObjectSegmentation.IsConfigured(settings)
                && ShouldUseNeuralObjects(settings, image))
                return SegmentationObjectEngine.NeuralNetwork;
            if (settings.AdaptiveOtsuMode)
                return SegmentationObjectEngine.AdaptiveOtsu;
            return ShouldUseDenseNuclei(settings, image)
                ? SegmentationObjectEngine.Dense
                : SegmentationObjectEngine.Core;
        }

        /// <summary>
        /// Neural scopes use the same grammar as the dense scopes.
        /// </summary>
        public static bool IsValidNeuralObjectWellScope(string? scope)
            => IsValidDenseWellScope(scope);

        public static bool IsValidNeuralObjectFovScope(string? scope)
            => IsValidDenseFovScope(scope);

        /// <summary>
        /// Both scopes must be valid and both must match; an invalid scope matches no image.
        /// </summary>
        private static bool MatchesSelectiveSegmentationScope(
            string? wellScope, string? fovScope, XDCE_Image image)
        {
            if (!IsValidDenseWellScope(wellScope) || !IsValidDenseFovScope(fovScope))
                return false;
            if (!MatchesDenseWellScope(wellScope, image.WellLabel, image.FOV))
                return false;
            return MatchesDenseFovScope(fovScope, image.FOV);
        }

        /// <summary>
        /// Well scope grammar: entries separated by ';', each a well list with an optional ":fovs".
        /// Wells are separated by ',', each an exact well like A1 or a row range like A..C. Blank
        /// means every well, so "A1,B2:1-3;C..D" is valid, while "A1:1:2" and "A" are not.
        /// </summary>
        public static bool IsValidDenseWellScope(string? scope)
        {
            if (string.IsNullOrWhiteSpace(scope)) return true;
            var wellTokens = scope.Split(
                ';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (wellTokens.Length == 0) return false;
            foreach (var wellToken in wellTokens)
            {
                // A second colon makes the entry invalid.
                int colon = wellToken.IndexOf(':');
                if (colon >= 0 && wellToken.IndexOf(':', colon + 1) >= 0)
                    return false;
                var wellSpec = colon < 0 ? wellToken : wellToken[..colon].Trim();
                if (!IsValidDenseWellSpec(wellSpec)) return false;
                if (colon >= 0)
                {
                    var fovScope = wellToken[(colon + 1)..].Trim();
                    if (fovScope.Length == 0 || !IsValidDenseFovScope(fovScope))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// FOVs are separated by ',' or ';', each a non-negative integer or an inclusive range such
        /// as 2-5 or 2..5 with start &lt;= end. "-3" is not a range and fails as a negative number.
        /// </summary>
        public static bool IsValidDenseFovScope(string? scope)
        {
            if (string.IsNullOrWhiteSpace(scope)) return true;
            var tokens = scope.Split(
                new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return false;
            foreach (var token in tokens)
            {
                if (!TrySplitInclusiveRange(token, out var startToken, out var endToken))
                {
                    if (!int.TryParse(token, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int value) || value < 0)
                        return false;
                    continue;
                }
                if (!int.TryParse(startToken, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int start)
                    || !int.TryParse(endToken, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int end)
                    || start < 0 || end < start)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// An entry matches when one of its wells matches and, if it has a FOV part, the FOV is
        /// listed. With "A1:2-4;B..C", well B05 at FOV 9 matches through the row range, while A1 at
        /// FOV 9 matches neither entry.
        /// </summary>
        private static bool MatchesDenseWellScope(string? scope, string? wellLabel, int fov)
        {
            if (string.IsNullOrWhiteSpace(scope)) return true;
            var target = NormalizeWellScopeToken(wellLabel);
            foreach (var wellToken in scope.Split(
                ';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = wellToken.IndexOf(':');
                var wellSpec = colon < 0 ? wellToken : wellToken[..colon].Trim();
                if (!MatchesDenseWellSpec(wellSpec, target)) continue;
                if (colon < 0) return true;
                var fovScope = wellToken[(colon + 1)..].Trim();
                if (fovScope.Length != 0 && MatchesDenseFovScope(fovScope, fov))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every comma-separated well must be a valid row range or an exact well with a number.
        /// </summary>
        private static bool IsValidDenseWellSpec(string wellSpec)
        {
            var wells = wellSpec.Split(
                ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (wells.Length == 0) return false;
            foreach (var well in wells)
            {
                // A range needs letters only on both sides, so "A..C" is valid but "A1..C12" is
                // not; TrySplitWellRowRange has already required start <= end.
                if (TrySplitWellRowRange(well, out var startRow, out var endRow))
                {
                    int separator = well.IndexOf("..", StringComparison.Ordinal);
                    int endStart = separator + 2;
                    while (endStart < well.Length && well[endStart] == '.')
                        endStart++;
                    if (!IsValidWellRowToken(well[..separator]) || !IsValidWellRowToken(well[endStart..])
                        || startRow.Length == 0 || endRow.Length == 0)
                        return false;
                    continue;
                }
                var normalized = NormalizeWellScopeToken(well);
                var row = WellRow(normalized);
                // An exact well must have letters, an optional hyphen and digits; after
                // normalising, digits must follow the row.
                if (!IsValidExactWellToken(well) || row.Length == 0
                    || normalized.Length == row.Length)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Row ranges compare ordinally, ignoring case, so multi-letter rows sort as text: "AA"
        /// falls between "A" and "C".
        /// </summary>
        private static bool MatchesDenseWellSpec(string wellSpec, string normalizedTarget)
        {
            foreach (var well in wellSpec.Split(
                ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (TrySplitWellRowRange(well, out var startRow, out var endRow))
                {
                    var targetRow = WellRow(normalizedTarget);
                    if (string.Compare(targetRow, startRow, StringComparison.OrdinalIgnoreCase) >= 0
                        && string.Compare(targetRow, endRow, StringComparison.OrdinalIgnoreCase) <= 0)
                    {
                        return true;
                    }
                }
                else if (string.Equals(
                    NormalizeWellScopeToken(well), normalizedTarget, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Blank means every FOV. Unparsable tokens simply fail to match, since validation happens
        /// elsewhere.
        /// </summary>
        private static bool MatchesDenseFovScope(string scope, int fov)
        {
            if (string.IsNullOrWhiteSpace(scope)) return true;
            var tokens = scope.Split(
                new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                if (!TrySplitInclusiveRange(token, out var startToken, out var endToken))
                {
                    if (int.TryParse(token, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int value) && value == fov)
                        return true;
                    continue;
                }
                if (int.TryParse(startToken, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int start)
                    && int.TryParse(endToken, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int end)
                    && fov >= start && fov <= end)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// ".." separates a range, and extra dots are skipped, so "1...5" gives "1" and "5".
        /// Otherwise a hyphen that is neither first nor last separates one, so "2-4" splits and
        /// "-3" does not.
        /// </summary>
        private static bool TrySplitInclusiveRange(string token, out string start, out string end)
        {
            start = "";
            end = "";
            int separator = token.IndexOf("..", StringComparison.Ordinal);
            if (separator >= 0)
            {
                int endStart = separator + 2;
                while (endStart < token.Length && token[endStart] == '.')
                    endStart++;
                start = token[..separator].Trim();
                end = token[endStart..].Trim();
                return start.Length > 0 && end.Length > 0;
            }

            // A single hyphen also separates a range. Well ranges use '..'
            // because well tokens may contain a hyphen (for example A-1).
            int hyphen = token.IndexOf('-');
            if (hyphen <= 0 || hyphen >= token.Length - 1) return false;
            start = token[..hyphen].Trim();
            end = token[(hyphen + 1)..].Trim();
            return start.Length > 0 && end.Length > 0;
        }

        // Well ranges compare rows only: A1..C12 covers every well in rows A
        // through C.
        private static bool TrySplitWellRowRange(string token, out string startRow, out string endRow)
        {
            startRow = "";
            endRow = "";
            int separator = token.IndexOf("..", StringComparison.Ordinal);
            if (separator < 0) return false;
            int endStart = separator + 2;
            while (endStart < token.Length && token[endStart] == '.')
                endStart++;
            startRow = WellRow(NormalizeWellScopeToken(token[..separator]));
            endRow = WellRow(NormalizeWellScopeToken(token[endStart..]));
            return startRow.Length > 0 && endRow.Length > 0
                && string.Compare(startRow, endRow, StringComparison.OrdinalIgnoreCase) <= 0;
        }

        /// <summary>
        /// Letters and whitespace only, with at least one letter.
        /// </summary>
        private static bool IsValidWellRowToken(string token)
        {
            bool hasLetter = false;
            foreach (var character in token.Trim())
            {
                if (char.IsLetter(character)) hasLetter = true;
                else if (!char.IsWhiteSpace(character)) return false;
            }
            return hasLetter;
        }

        /// <summary>
        /// After whitespace is removed: letters, then an optional single hyphen, then at least one
        /// digit and nothing else. "A-01" and "A 1" pass; "1A" and "A-" fail.
        /// </summary>
        private static bool IsValidExactWellToken(string token)
        {
            var compact = new StringBuilder(token.Length);
            foreach (var c in token)
                if (!char.IsWhiteSpace(c)) compact.Append(c);

            var normalized = compact.ToString();
            int index = 0;
            while (index < normalized.Length && char.IsLetter(normalized[index])) index++;
            if (index == 0) return false;
            if (index < normalized.Length && normalized[index] == '-') index++;
            int numberStart = index;
            while (index < normalized.Length && char.IsDigit(normalized[index])) index++;
            return numberStart < index && index == normalized.Length;
        }

        /// <summary>
        /// Leading letters only; a well with no leading letter gives an empty row.
        /// </summary>
        private static string WellRow(string normalizedWell)
        {
            int index = 0;
            while (index < normalizedWell.Length && char.IsLetter(normalizedWell[index])) index++;
            return normalizedWell[..index];
        }

        /// <summary>
        /// Uppercases the text and collects letters and digits from anywhere, dropping everything
        /// else; digits lose leading zeros, so "b-07" becomes "B7" and "A1B" becomes "AB1". Digits
        /// too long for an int leave only the letters.
        /// </summary>
        private static string NormalizeWellScopeToken(string? value)
        {
            var trimmed = value?.Trim().ToUpperInvariant() ?? "";
            var letters = new StringBuilder();
            var digits = new StringBuilder();

            foreach (var c in trimmed)
            {
                if (char.IsLetter(c))
                    letters.Append(c);
                else if (char.IsDigit(c))
                    digits.Append(c);
            }

            if (digits.Length > 0 &&
                int.TryParse(digits.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
            {
                return letters.ToString() + numeric.ToString(CultureInfo.InvariantCulture);
            }

            return letters.ToString();
        }

        /// <summary>
        /// In automatic mode the value is raised to at least 5. An explicit override replaces it,
        /// truncated to an integer and at least 4: "7.9" gives 7.
        /// </summary>
        public static void ApplyBgMinAboveOverride(CropImageSettings settings, ref int bgMinAbove)
        {
            var trimmed = NormalizeBgMinAboveOverrideOrDefault(settings?.BGMinAboveOverride);
            if (trimmed.Equals("y", StringComparison.OrdinalIgnoreCase))
                bgMinAbove = Math.Max(MinimumNuclearMinAbove, bgMinAbove);
            else if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var explicitValue))
                bgMinAbove = Math.Max(
                    MinimumNuclearMinAboveOverride, (int)explicitValue);
        }

        /// <summary>
        /// Float version of the same rule, but an explicit override keeps its fraction, so "7.9"
        /// gives 7.9.
        /// </summary>
        public static void ApplyBgMinAboveOverride(CropImageSettings settings, ref float bgMinAbove)
        {
            var trimmed = NormalizeBgMinAboveOverrideOrDefault(settings?.BGMinAboveOverride);
            if (trimmed.Equals("y", StringComparison.OrdinalIgnoreCase))
                bgMinAbove = Math.Max(MinimumNuclearMinAbove, bgMinAbove);
            else if (float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var explicitValue))
                bgMinAbove = Math.Max(MinimumNuclearMinAboveOverride, explicitValue);
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '.', '-' and '_'; each run of other characters becomes one
        /// '_'. Leading and trailing '_' and '.' are trimmed, and an empty result gives "Unknown".
        /// "Plate #1 / A" becomes "Plate_1_A".
        /// </summary>
        public static string SanitizeDirName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "Unknown";
            var sb = new StringBuilder(raw.Length);
            bool lastSep = false;
            foreach (var c in raw)
            {
                bool keep = (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z')
                    || (c is >= '0' and <= '9') || c == '.' || c == '-' || c == '_';
                if (keep)
                {
                    sb.Append(c);
                    lastSep = (c == '_');
                }
                else if (!lastSep)
                {
                    sb.Append('_');
                    lastSep = true;
                }
            }
            var result = sb.ToString().Trim('_', '.');
            return string.IsNullOrEmpty(result) ? "Unknown" : result;
        }

        /// <summary>
        /// Writes "name=probability" pairs joined by ';', taking names from the classifier metadata
        /// or "Class i" when a name is missing. Semicolons in names become commas so the list stays
        /// splittable. G9 invariant output gives "0.899999976" for 0.9f. Null or empty
        /// probabilities give an empty string.
        /// </summary>
        public static string FormatClassProbabilities(
            VelveRia.ClassifierOnnxRunner.ClsMeta? meta,
            float[]? probabilities)
        {
            if (probabilities == null || probabilities.Length == 0) return "";
            string[] names = meta?.Output?.ClassNames ?? Array.Empty<string>();
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < probabilities.Length; i++)
            {
                if (i > 0) result.Append(';');
                string name = i < names.Length && !string.IsNullOrWhiteSpace(names[i])
                    ? names[i] : $"Class {i}";
                result.Append(name.Replace(';', ','))
                    .Append('=')
                    .Append(probabilities[i].ToString("G9", CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }
    }
}
