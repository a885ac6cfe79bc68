using System;
using System.Diagnostics;
using CoreImageLoader;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using OpenCvSharp;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Finds small, round, compact debris particles on a chosen channel and builds a mask of them at
    /// DI resolution.
    /// </summary>
    internal static class DegenerationIndexDebris
    {
        /// <summary> Cell grid bin factor; component areas are scaled down by its square. </summary>
        internal const int CellGridBin = 2;
        /// <summary> Major over minor axis of the moment ellipse; components above 2 are rejected. </summary>
        internal const double MaxElongation = 2.0;
        /// <summary> Area over hull area plus half the hull perimeter; components below 0.75 are rejected. </summary>
        internal const double MinSolidity = 0.75;
        /// <summary> Source transmitted-wavelength resolution; sizes are scaled by its square at bin factor 2. </summary>
        internal const double TunedSourceMicronsPerPixel = 0.622;
        /// <summary> Smallest passing source component area; 25 cell-grid pixels at bin factor 2. </summary>
        internal const int TunedMinAreaSourcePixels = 100;
        /// <summary> Largest passing source component area; 500 cell-grid pixels at bin factor 2. </summary>
        internal const int TunedMaxAreaSourcePixels = 2000;
        /// <summary> Fraction of a detected object's points that must fall inside the mask. </summary>
        internal const double MinimumInsideFraction = 0.5;

        /// <summary>
        /// The wavelength's image for the same field, adjusted with that wavelength's display settings:
        /// brightness, invert, and optionally channel clipping.
        /// A null result means the wavelength cannot supply one, so the caller searches the DI channel.
        /// </summary>
        internal static Mat LoadSearchChannel(
            XDCE_Image diImage, int wavelength, XDCE_ImageGroup well, wvDisplayParams wvParams,
            bool sixteenBit, bool clipChannels, int expectedWidth, int expectedHeight)
        {
            // wavelength is zero-based; the log messages show it plus one.
            if (diImage == null || well == null || wavelength < 0) return null;
            XDCE_Image open = well.GetField(diImage.FOV, (short)wavelength, diImage.TimeSeriesOrder);
            wvDisplayParam display = null;
            var displays = wvParams?.List;
            // The first display entry whose wvIdx matches is used.
            if (displays != null)
                foreach (var candidate in displays)
                    if (candidate != null && candidate.wvIdx == wavelength) { display = candidate; break; }
            if (open == null || display == null)
            {
                // Not an error: the caller searches the DI wavelength instead.
                Trace.WriteLine(
                    $"Debris Removal Seg: wavelength {wavelength + 1} has no {(open == null ? "image" : "display settings")} for {diImage.WellLabel} FOV {diImage.FOV} T{diImage.TimeSeriesOrder}; searching the DI wavelength instead.");
                return null;
            }
            Mat render = null;
            try
            {
                if (sixteenBit)
                {
                    // The low bound stays below 65535 and the high bound above the low one.
                    ushort low = (ushort)Math.Clamp((int)display.Brightness_Low, 0, 65534);
                    // Example: Brightness 2 gives 65535 / 2 = 32767.5, stored as 32767. The 0.0001
                    // floor keeps a zero brightness from dividing by zero, and the clamp then
                    // gives 65535.
                    ushort high = (ushort)Math.Clamp(
                        65535f / Math.Max(0.0001f, display.Brightness), low + 1, 65535f);
                    render = DrawingUtils.GetCachedAdjustedImageGray16Mat(open, low, high, display.Invert);
                }
                else
                {
                    render = DrawingUtils.GetAdjustedImageMat(
                        open, display.Brightness, null, true, false, display.Invert);
                    if (clipChannels && render != null && !render.Empty())
                    {
                        // The gray table is not needed here.
                        byte[] grayTable = null;
                        render = DrawingUtils.ClipChannels(render, wvParams, well, diImage, ref grayTable);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged, not raised: the caller falls back to the DI wavelength.
                Trace.WriteLine(
                    $"Debris Removal Seg: wavelength {wavelength + 1} could not be read for {diImage.WellLabel} FOV {diImage.FOV}; searching the DI wavelength instead. {e.Message}");
                // A render made before the failure is disposed before the fallback.
                render?.Dispose();
                return null;
            }
            if (render == null || render.Empty() || render.Width != expectedWidth || render.Height != expectedHeight)
            {
                // A channel image of another size cannot supply a comparable search region.
                Trace.WriteLine(
                    $"Debris Removal Seg: wavelength {wavelength + 1} is not the DI image's size for {diImage.WellLabel} FOV {diImage.FOV}; searching the DI wavelength instead.");
                render?.Dispose();
                return null;
            }
            return render;
        }

        /// <summary>
        /// The debris mask at DI resolution: thresholding and round-cell selection run on the source, then
        /// the selected components are dilated once and resized to the DI size.
        /// Returns null when the source cannot be thresholded; cellCount receives the number of selected components.
        /// </summary>
        internal static byte[] BuildRoundCellMask(
            Mat source, float threshold, int backgroundRadiusAtCellGrid, float minimumAboveBackground,
            int minimumThreshold, bool useBackgroundCorrection, byte[] validityMask,
            double sourceMicronsPerPixel, int diWidth, int diHeight, out int cellCount)
        {
            cellCount = 0;
            if (source == null || source.Empty() || diWidth <= 0 || diHeight <= 0) return null;

            // The background radius is at least one pixel; no resize precedes thresholding.
            int radius = Math.Max(1, backgroundRadiusAtCellGrid);
            var debris = new ThreshImage(source, threshold, radius, minimumAboveBackground, minimumThreshold, useBackgroundCorrection,
                true, 2f, false, 1, false, 0, false, 20, 43, TunedMinAreaSourcePixels, 60, 1600, validityMask, null, 0);
            // A null table means the source could not be thresholded; cellCount stays 0.
            byte[] table = debris.ThreshTable;
            if (table == null) return null;

            int width = debris.Width;
            int height = debris.Height;
            int length = checked(width * height);
            var membership = new byte[length];  // Transient mask at the source resolution.
            byte[] invert = null;
            // With background correction the inverted source is thresholded too and its pixels
            // join the membership. Its table is used only when its size matches the first result.
            if (useBackgroundCorrection)
            {
                using var inverted = new Mat();
                Cv2.BitwiseNot(source, inverted);
                var removal = new ThreshImage(inverted, threshold, radius, minimumAboveBackground, minimumThreshold,
                    true, true, 2f, false, 1, false, 0, false, 20, 43, TunedMinAreaSourcePixels, 60, 1600, validityMask, null, 0);
                if (removal.ThreshTable != null && removal.Width == width && removal.Height == height)
                    invert = removal.ThreshTable;
            }

            for (int i = 0; i < length; i++)
                membership[i] = (byte)((table[i] != 0 || invert != null && invert[i] != 0) ? 1 : 0);
            CoreLogicMath.CloseEllipses(membership, width, height, 4);
            CoreLogicMath.FillEllipses(membership, width, height);

            // Area limits scale with the source resolution and the cell-grid bin.
            double sizeRatio = double.IsFinite(sourceMicronsPerPixel) && sourceMicronsPerPixel > 0.0
                ? TunedSourceMicronsPerPixel / sourceMicronsPerPixel : 1.0;                     // 1 at the tuned resolution.
            double areaScale = sizeRatio * sizeRatio / (CellGridBin * CellGridBin);             // 0.25 at bin factor 2 and the tuned resolution.
            int minimumArea = Math.Max(1, (int)Math.Round(TunedMinAreaSourcePixels * areaScale)); //  25 px at the tuned resolution.
            int maximumArea = Math.Max(minimumArea, (int)Math.Round(TunedMaxAreaSourcePixels * areaScale)); // 500 px at the tuned resolution.

            // The membership and the selection buffers are wrapped without copying; one pass over the labels
            // gathers the moment sums for elongation.
            var allocatedCropMembership = new byte[length];
            unsafe
            {
                // The Mats wrap the pinned arrays and are disposed inside the fixed block before
                // unpinning. Writes through label4 land in allocatedCropMembership, which starts
                // all zero.
                fixed (byte* pMembership = membership)
                fixed (byte* pLabelBytes = allocatedCropMembership)
                using (var areaImage = Mat.FromPixelData(height, width, MatType.CV_8UC1, (IntPtr)pMembership, width))
                using (var label4 = Mat.FromPixelData(height, width, MatType.CV_8UC1, (IntPtr)pLabelBytes, width))
                using (var labels = new Mat())
                using (var stats = new Mat())
                using (var centroids = new Mat())
                {
                    int components = Cv2.ConnectedComponentsWithStats(
                        areaImage, labels, stats, centroids, PixelConnectivity.Connectivity4, MatType.CV_32S);
                    // Indexed by label; entry 0, the background, stays unused.
                    var sumX = new double[components];
                    var sumY = new double[components];
                    var sumXX = new double[components];
                    var sumYY = new double[components];
                    var sumXY = new double[components];
                    byte* labelBytes = labels.DataPointer;
                    long step = labels.Step();
                    for (int y = 0; y < height; y++)
                    {
                        // The row address uses the Mat's step, since rows may be padded past width
                        // * 4 bytes.
                        int* row = (int*)(labelBytes + y * step);
                        for (int x = 0; x < width; x++)
                        {
                            int label = row[x];
                            if (label == 0) continue;
                            sumX[label] += x; sumY[label] += y;
                            // Products are taken in double so large coordinates cannot overflow
                            // int.
                            sumXX[label] += (double)x * x; sumYY[label] += (double)y * y; sumXY[label] += (double)x * y;
                        }
                    }
                    for (int i = 1; i < components; i++)
                    {
                        int area = stats.At<int>(i, (int)ConnectedComponentsTypes.Area);
                        if (area < minimumArea || area > maximumArea) continue;
                        if (Elongation(area, sumX[i], sumY[i], sumXX[i], sumYY[i], sumXY[i]) > MaxElongation) continue;
                        var rect = new Rect(
                            stats.At<int>(i, (int)ConnectedComponentsTypes.Left),
                            stats.At<int>(i, (int)ConnectedComponentsTypes.Top),
                            stats.At<int>(i, (int)ConnectedComponentsTypes.Width),
                            stats.At<int>(i, (int)ConnectedComponentsTypes.Height));
                        using var crop = new Mat(labels, rect);
                        using var component = new Mat();
                        // The bounding box can hold pixels of other labels; InRange keeps only
                        // label i, as 255 on 0.
                        Cv2.InRange(crop, new Scalar(i), new Scalar(i), component);
                        if (Solidity(component, area) < MinSolidity) continue;
                        // This is a view into label4, so SetTo writes 1 straight into
                        // allocatedCropMembership for the component's pixels.
                        using var pixels = new Mat(label4, rect);
                        pixels.SetTo(new Scalar(1), component);  // The selection, filled in place.
                        cellCount++;
                    }

                    using var dilateElement = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
                    // Runs in place on the wrapped buffer. Each selection grows by one pixel in
                    // all eight directions, so selections one pixel apart can merge.
                    Cv2.Dilate(label4, label4, dilateElement, iterations: 1);
                    // At matching sizes the wrapped buffer itself is returned, with no copy.
                    if (width == diWidth && height == diHeight) return allocatedCropMembership;

                    // Nearest-neighbour resizing keeps the mask binary.
                    var diMembership = new byte[checked(diWidth * diHeight)];
                    fixed (byte* pDiMembership = diMembership)
                    using (var Image_diMembership = Mat.FromPixelData(diHeight, diWidth, MatType.CV_8UC1, (IntPtr)pDiMembership, diWidth))
                        Cv2.Resize(label4, Image_diMembership, new Size(diWidth, diHeight), 0, 0, InterpolationFlags.Nearest);
                    return diMembership;
                }
            }
        }

        /// <summary>
        /// The selection's elongation from the raster moments the label scan accumulates (mu20 + mu02 +
        /// sqrt of (mu20 - mu02)^2 + 4 mu11^2, over mu20 + mu02 - sqrt of the same radicand) and the square
        /// root of their ratio.
        /// </summary>
        internal static double Elongation(int area, double sumX, double sumY, double sumXX, double sumYY, double sumXY)
        {
            // A single pixel or an empty area counts as round.
            if (area <= 1) return 1.0;

            double meanX = sumX / area;
            double meanY = sumY / area;
            double xx = sumXX / area - meanX * meanX;
            double yy = sumYY / area - meanY * meanY;
            double xy = sumXY / area - meanX * meanY;
            double half = (xx + yy) / 2.0;
            // The covariance eigenvalues are half plus or minus root. The floor at 0 absorbs
            // rounding that would leave the radicand slightly negative.
            double root = Math.Sqrt(Math.Max(0.0, half * half - (xx * yy - xy * xy)));
            double major = half + root;
            double minor = half - root;
            // Example: a one-pixel-high line of 5 pixels has xx 2, yy 0 and xy 0, so major is 2
            // and minor 0. The 1e-6 floor gives about 1414, well above 2; a filled square gives 1.
            return Math.Sqrt(major / Math.Max(minor, 1e-6));
        }

        /// <summary>Area over convex-hull area plus half the hull perimeter, the +1 keeping the denominator positive.</summary>
        internal static double Solidity(Mat component, int area)
        {
            // External contours only, so holes in the component add no points.
            Cv2.FindContours(
                component, out Point[][] contours, out HierarchyIndex[] hierarchy,
                RetrievalModes.External, ContourApproximationModes.ApproxNone);
            var points = new System.Collections.Generic.List<Point>();
            // All contours' points go into one hull, so separate pieces are judged together.
            foreach (Point[] contour in contours)
                points.AddRange(contour);
            // No contour gives 0, which fails MinSolidity.
            if (points.Count == 0) return 0.0;

            Point[] hull = Cv2.ConvexHull(points, false);
            double hullArea = hull.Length >= 3 ? Cv2.ContourArea(hull, false) : 0.0;
            double hullPerimeter = hull.Length >= 2 ? Cv2.ArcLength(hull, true) : 0.0;
            // Hull vertices are pixel centres, so the half perimeter stands in for the pixel
            // border the hull misses. A filled 5 by 5 square has hull area 16 and perimeter 16,
            // giving 25 / (16 + 8 + 1) = 1.0; a single pixel gives 1 / 1.
            return area / (hullArea + 0.5 * hullPerimeter + 1.0);
        }
    }
}
