/*
 * Segments one field image and gathers everything that run produces into one result object:
 * preview Mats, foreground maps, object lists, display-space rectangles, spot layers, stage
 * timings and degeneration-index area totals. The ImageQueue overload of BasicSegmentation picks
 * the first object-analysis wavelength parameter, builds the combined composite and the
 * pre-threshold image, and clips channels if needed. It then calls the Mat-based overload and
 * disposes both Mats. That overload builds cell-mask and spot maps, thresholds and extracts
 * objects, filters and de-overlaps them, optionally builds cell-region ownership, draws previews
 * and scales rectangles to display pixels. DegenerationIndex is a separate path that thresholds,
 * builds optional aggregate and round-cell masks, and sorts each fragment into FAA, TAA or
 * excluded area.
 */
using CoreImageLoader;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using System.Diagnostics;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Holds the output of either pipeline; each static entry point creates a fresh instance and
    /// fills only the members its own path touches, so any other member keeps its default.
    /// </summary>
    public class BasicSegmentatioResults
    {
		/// <summary>
		/// Clone of the composite passed in, so the caller may dispose its own Mat; null when no
		/// composite was supplied.
		/// </summary>
		public OpenCvSharp.Mat CombinedMat { get; set; } = null;
		/// <summary>
		/// Set only when MakeThreshImage is requested; on the threshold path it is a clone of the
		/// ThreshImage preview, on the neural path a mask drawn from the network objects.
		/// </summary>
		public OpenCvSharp.Mat PostThreshMat { get; set; } = null;
		/// <summary>
		/// Filled mask of the filtered objects, drawn at the final display size; null unless
		/// MakeObjectImage is set.
		/// </summary>
		public OpenCvSharp.Mat FilteredObjectsMat { get; set; } = null;
		/// <summary>
		/// Outline drawing of the filtered objects at the final display size; null unless
		/// MakeObjectImage is set.
		/// </summary>
		public OpenCvSharp.Mat FilteredObjectsOutlineMat { get; set; } = null;
		/// <summary>
		/// Crop-rectangle preview, built only when MakeRectBitmap is set.
		/// </summary>
		public OpenCvSharp.Mat DeOverlappedObjectsMat { get; set; } = null;
		/// <summary>
		/// Set by DegenerationIndex only, and only when an object or result image was requested;
		/// outlines are drawn in each fragment's DisplayColor.
		/// </summary>
		public OpenCvSharp.Mat FragmentPreviewMat { get; set; } = null;
        /// <summary>
        /// Stage durations in milliseconds, taken from DateTime.Now differences; stages that do not
        /// run keep 0.
        /// </summary>
        public double ThreshTime { get; set; } = 0;
		public double ObjTime { get; set; } = 0;
		public double RegionsTime { get; set; } = 0;
        public double OwnershipTime { get; set; } = 0;
		public double SpotsTime { get; set; } = 0;
		/// <summary>
		/// Decodes row-major indices, where each value is y * gridW + x, back into points. Only the
		/// first count entries are read, so the array may be longer than count. Example: gridW 100
		/// and value 253 give x = 253 % 100 = 53 and y = 253 / 100 = 2. A gridW of 0 throws a
		/// divide-by-zero exception.
		/// </summary>
		public static FIVE.Geometry.Point[] CellMaskToPoints(int[] cellMaskIndices, int count, int gridW)
        {
            FIVE.Geometry.Point[] pts = new FIVE.Geometry.Point[count];
            for (int j = 0; j < count; j++)
            {
                int enc = cellMaskIndices[j];
                pts[j] = new FIVE.Geometry.Point(enc % gridW, enc / gridW);
            }
            return pts;
        }
		public double FragmentTime { get; set; } = 0;
        /// <summary>
        /// FAA and TAA are sums of fragment pixel areas (m_Area_Pixels) from DegenerationIndex; FAA
        /// is always a subset of TAA, so FAA never exceeds TAA.
        /// </summary>
        public double FAA { get; set; } = 0;
        public double TAA { get; set; } = 0;
        /// <summary>
        /// Computed from FAA and TAA by DegenerationIndex.Calculate at the end of the
        /// classification loop.
        /// </summary>
        public double DI { get; set; } = 0;

        /// <summary>
        /// Row-major byte mask of nuclear foreground: the ThreshImage table on the threshold path,
        /// or the network map on the neural path. Its size is ForegroundMapWidth by
        /// ForegroundMapHeight.
        /// </summary>
        public byte[] NuclearForegroundMap { get; set; }
        /// <summary>
        /// Combined cell-mask map, sized CWidth by CHeight; null, with both sizes left at 0, when
        /// no cell-mask channel resolves to an image.
        /// </summary>
        public byte[] CellForegroundMap { get; set; }
        /// <summary>
        /// Built only when extended compartments, a bounding spot scope or adjusted compartments
        /// are enabled; null otherwise.
        /// </summary>
        public CellRegionOwnership Ownership { get; set; }
        /// <summary>
        /// Same array as the first spot layer's map; null when no spot channel produced a hit.
        /// </summary>
        public byte[] SpotForegroundMap { get; set; }
        /// <summary>
        /// One layer per spot channel that had at least one foreground pixel; null when none did.
        /// </summary>
        public IReadOnlyList<MasksHelper.SpotLayer> SpotLayers { get; set; }
        public int CWidth { get; private set; }
        public int CHeight { get; private set; }
        public int ForegroundMapWidth { get; set; }
        public int ForegroundMapHeight { get; set; }
        /// <summary>
        /// Set only by BasicSegmentation; DegenerationIndex leaves the enum defaults.
        /// </summary>
        public SegmentationObjectEngine ObjectEngine { get; private set; }
        public NuclearSplittingAlgorithm SplittingAlgorithm { get; private set; }
        /// <summary>
        /// Diagnostics from the adaptive Otsu foreground build; null for every other object engine.
        /// </summary>
        public AdaptiveOtsuDiagnostics AdaptiveOtsu { get; private set; }

        /// <summary>True when the objects came from the neural network engine.</summary>
        public bool UsedNeuralObjectSource => ObjectEngine == SegmentationObjectEngine.NeuralNetwork;

        /// <summary>True when the DI aggregate mask was successfully applied this frame.</summary>
        public bool DIAggregatesMasked { get; set; } = false;

        /// <summary>Area (binned pixels) of fragments centred in the aggregate mask, 0 when
        /// masking is off or the aggregate mask failed this frame.</summary>
        public double DIAggregateArea { get; set; } = 0;

        /// <summary>Baseline start timepoint recorded on this result (usually 0).</summary>
        public int DIBaselineStartTimepoint { get; set; } = 0;

        /// <summary>True when the round-cell "interest" mask was applied before the FAA/TAA decision.</summary>
        public bool DIDebrisRemoved { get; set; } = false;

        /// <summary>True when oversized rim particles were excluded from the TAA denominator.</summary>
        public bool DIParticlesFiltered { get; set; } = false;

        /// <summary>Area (binned pixels) of fragments treated as round cells or small particles,
        /// 0 when removal was off or the detection failed this frame.</summary>
        public double DIDebrisArea { get; set; } = 0;

        /// <summary>Number of round-cell candidates detected this frame, 0 when removal was off.</summary>
        public int DIRoundCells { get; set; } = 0;

        /// <summary>1-based wavelength the round-cell candidates were actually detected on.</summary>
        public int DIDebrisWavelength { get; set; } = 0;

        /// <summary>
        /// Public field that both pipelines overwrite with the effective bin, after a bin of 0 has
        /// been replaced by 2. The cancelled early return in DegenerationIndex stores the bin
        /// before that replacement.
        /// </summary>
        public int Binning = 4;

        /// <summary>
        /// Every extracted object before the size/shape filters; CollectRejectedRectangles compares
        /// the final list against this list.
        /// </summary>
        public SegObjects Objs { get; set; }

		/// <summary>
		/// After BasicSegmentation this holds the export-eligible objects. In DegenerationIndex it
		/// is a deferred Where query over Objs, so each enumeration runs the perimeter-density test
		/// again.
		/// </summary>
		public IEnumerable<SegObject> FilterObjs { get; set; }

		/// <summary>
		/// Final retained objects, renumbered so that ObjID runs 0..n-1 in list order.
		/// </summary>
		public IEnumerable<SegObject> DeOverlap { get; set; }

        /// <summary>
        /// Keyed by the renumbered ObjID, with rectangles in display pixels.
        /// </summary>
        public Dictionary<int, FIVE.Geometry.RectangleF> CropRectangles { get; set; }

        // Rectangles (in preview pixel space) of every candidate the current filter
        // settings discard: segmented objects rejected by the size/shape filters,
        // candidates dropped by the overlap filter, and watershed cut regions.
        public IReadOnlyList<FIVE.Geometry.RectangleF> RejectedRectangles { get; set; } = Array.Empty<FIVE.Geometry.RectangleF>();

        /// <summary>
        /// Returns a display-space rectangle for every detected object that is absent from the
        /// final list. Membership uses reference identity, so a value-equal copy of a kept object
        /// still counts as rejected. Width and height get +1 because the object rectangle has
        /// inclusive bounds. Example: Left 10, Width 4, scaleX 2 give X 20 and width (4+1)*2 = 10.
        /// </summary>
        internal static List<FIVE.Geometry.RectangleF> CollectRejectedRectangles(
            System.Collections.Generic.IEnumerable<SegObject> detected,
            System.Collections.Generic.IEnumerable<SegObject> final,
            double scaleX,
            double scaleY)
        {
            List<FIVE.Geometry.RectangleF> rejected = new List<FIVE.Geometry.RectangleF>();
            // A null detected list yields an empty list; a null final list makes every non-null
            // detected object count as rejected.
            if (detected == null) return rejected;
            HashSet<SegObject> kept = new HashSet<SegObject>(final ?? Enumerable.Empty<SegObject>(), ReferenceEqualityComparer.Instance);
            foreach (SegObject obj in detected)
            {
                // Null entries in the detected list are skipped rather than throwing.
                if (obj == null || kept.Contains(obj)) continue;
                FIVE.Geometry.RectangleF rect = obj.Rect;                        // top-left frame
                rejected.Add(new FIVE.Geometry.RectangleF((float)(rect.Left * scaleX), (float)(rect.Top * scaleY),
                    (float)((rect.Width + 1f) * scaleX), (float)((rect.Height + 1f) * scaleY)));   // inclusive bounds
            }
            return rejected;
        }

        // Per-spot-layer preview summaries and details.
        public IReadOnlyList<MasksHelper.SpotPreviewSummary> SpotPreviewSummaries { get; set; } = Array.Empty<MasksHelper.SpotPreviewSummary>();
        public IReadOnlyList<MasksHelper.SpotPreviewDetail> SpotPreviewDetails { get; set; } = Array.Empty<MasksHelper.SpotPreviewDetail>();

        /// <summary>
        /// Runs the segmentation pipeline on an already prepared pre-threshold image and
        /// combined composite.
        /// </summary>
        /// <returns>Segmentation results or null on failure</returns>
        public static BasicSegmentatioResults BasicSegmentation(
			CropImageSettings cs,
			wvDisplayParam Param,
            wvDisplayParams Wvps,
			XDCE_Image xI,
			XDCE_ImageGroup CurrentWell,
			Mat matPreThresh,
			Mat matCombined,
			int bin = 4,
			bool MakeThreshImage = false,
			bool MakeObjectImage = false,
			bool MakeRectBitmap = false,
			bool ActuallyAssign = true,
			bool bakeCropRectangles = true,
            bool removeOverlappingCrops = true)
        {
            // Missing settings are replaced by a default instance built with (false, true); later
            // defaulting steps write into this object.
            if (cs is null)
                cs = new CropImageSettings(false, true);

            // Returns null only for missing required inputs; matCombined may be null, and it then
            // just leaves CombinedMat null.
            if (Param is null || Wvps?.List is null || xI is null || CurrentWell is null || matPreThresh is null)
                return null;

            float Thresh = Param.Threshold;
            int MaxThresh = Param.MaxThreshold;
            bool BGCorrect_Use = Param.BGCorrect_Use;
            int BG_Radius = (int)Param.BGRadius;
            float BG_MinAbove = Param.BGMin_Above;
            // The settings may override the background minimum-above value taken from the
            // wavelength parameter, so every later use sees the overridden value.
            Segmentation.ApplyBgMinAboveOverride(cs, ref BG_MinAbove);
            // The final display size falls back from the Mat size to the image's pixel size. Width
            // never drops below 1, and height falls back to the width. Example: a 0x0 Mat with an
            // image reporting width 0 and height 0 gives 1x1.
            int FinalWidth = matPreThresh.Width > 0 ? matPreThresh.Width : Math.Max(1, xI.Width_Pixels);
            int FinalHeight = matPreThresh.Height > 0 ? matPreThresh.Height : xI.Height_Pixels > 0 ? xI.Height_Pixels : FinalWidth;
            float PeakHeightToWidth = cs.Height_Width_Ratio;
            int NoiseThresh = cs.Min_Threshold;
            // The resolved engine sets at most one of the three engine flags below, since each
            // compares against a different enum value.
            var objectEngine = Segmentation.ResolveObjectEngine(cs, xI);
            bool useNeuralObjects = objectEngine == SegmentationObjectEngine.NeuralNetwork;
            bool useDenseObjects = objectEngine == SegmentationObjectEngine.Dense;
            bool useAdaptiveOtsu = objectEngine == SegmentationObjectEngine.AdaptiveOtsu;
            var splittingAlgorithm = NuclearSplitting.Resolve(cs, xI);
            // Shape-watershed splitting is recorded separately from the engine because it also
            // turns on collection of watershed cut rectangles.
            bool useShapeSplitting = splittingAlgorithm == NuclearSplittingAlgorithm.ShapeWatershed;
            // Only used when no multi-channel spot entry qualifies, as the single legacy spot
            // channel.
            bool useSpotDetection = cs.Spot_Detection_Wavelength > 0 && cs.Spot_Detection_Threshold > 0; // legacy single-channel mode
            int Spot_Detection_Wavelength = cs.Spot_Detection_Wavelength;
            int Spot_Detection_Threshold = cs.Spot_Detection_Threshold;

            // Binning defaults
            if (bin == 0) bin = 2;
            // These defaults are written back into the settings object itself, so they persist for
            // the caller and for later calls that share it: area limits 10 and 200 binned pixels,
            // a 128x128 crop, and an overlap floor of 0.001.
            if (cs.MinAreaPixels <= 0) cs.MinAreaPixels = 10;
            if (cs.MaxAreaPixels <= 0) cs.MaxAreaPixels = 200;
            if (cs.CropSize == new FIVE.Geometry.Size(0, 0)) cs.CropSize = new FIVE.Geometry.Size(128, 128);
            if (cs.MaxOverlapAllowed < 0.001) cs.MaxOverlapAllowed = 0.001f;

            BasicSegmentatioResults results = new BasicSegmentatioResults();
            results.ObjectEngine = objectEngine;
            results.SplittingAlgorithm = splittingAlgorithm;
            results.Binning = bin;
            // Cloning decouples the result from the caller's Mat; the ImageQueue overload disposes
            // its composite right after this call returns.
            results.CombinedMat = matCombined?.Clone();

            // lastLook is reset before each timed stage; the stage times are differences from it.
            DateTime lastLook = DateTime.Now;
            
            // === MASK BUILDING FOR CELL BOUNDS ONLY ===
            var cellMap = BuildPreviewCellMaskForegroundMap(cs, Wvps, xI, CurrentWell, bin,
                out int cellWidth, out int cellHeight);
            // A null map leaves CellForegroundMap null and CWidth/CHeight at 0; downstream drawing
            // and ownership receive that null.
            if (cellMap != null)
            {
                results.CellForegroundMap = cellMap;
                results.CWidth = cellWidth;
                results.CHeight = cellHeight;
            }
		
            // Restart the clock so SpotsTime covers only spot-map building; overlay drawing time
            // is added later.
            lastLook = DateTime.Now;

            // Spot detection (multi-channel, matching the standalone SpotFinder):
            // each Spot channel is its own threshold + local-background pass on its
            // own wavelength, grouped per channel into its own mask and preview layer.
            // Spot_Detection_* singles fill in as a one-channel run when the multi-
            // channel set is empty (legacy settings).
            List<ChannelThreshold> spotRun = (cs.Spot_Channels != null &&
                cs.Spot_Channels.Any(c => c != null && c.Wavelength > 0 && (c.Thresh > 0 || c.BgUse || c.RawCountMode)))
                    ? cs.Spot_Channels.Where(c => c != null && c.Wavelength > 0 && (c.Thresh > 0 || c.BgUse || c.RawCountMode)).ToList()
                    : (useSpotDetection
                        ? new List<ChannelThreshold>
                        {
                            new ChannelThreshold
                            {
                                // Only when no Spot_Channels entry has a wavelength plus a
                                // threshold, background use or raw-count mode does this single
                                // legacy channel run, with SpotMinAbove fixed at 12.
                                Wavelength = Spot_Detection_Wavelength,
                                Thresh = Spot_Detection_Threshold,
                                BgUse = cs.Spot_Bg_Use,
                                BgRadius = cs.Spot_BgRadius,
                                BgMinAbove = cs.Spot_Bg_MinAbove,
                                SpotMinAbove = 12,
                                MinArea = cs.Spot_Min_Area,
                                MaxArea = cs.Spot_Max_Area
                            }
                        }
                        : new List<ChannelThreshold>());
            // With an empty run list, SpotLayers and SpotForegroundMap stay null.
            if (spotRun.Count > 0)
            {
                // Spot maps may use their own bin factor, resolved from the setting and the
                // nuclear bin; the Grid on each layer relates the two.
                int spotBin = CropImageSettings.ResolveSpotBinFactor(cs.Spot_BinFactor, bin);
                var spotLayers = new List<MasksHelper.SpotLayer>(spotRun.Count);
                for (int i = 0; i < spotRun.Count; i++)
                {
                    var ch = spotRun[i];
                    // Settings store 1-based wavelengths while images and parameters use 0-based
                    // indices; Wavelength 2 matches wvIdx 1.
                    int chWvIdx = ch.Wavelength - 1;
                    // The matching image must share the current field of view and timepoint. A
                    // channel lacking a parameter or image is skipped, but the loop index still
                    // advances, so later layers keep their colour index i.
                    var spotWvParam = Wvps?.List?.FirstOrDefault(p => p != null && p.wvIdx == chWvIdx);
                    var spotWellImg = CurrentWell?.Images?.FirstOrDefault(t => t != null && t.wavelength == chWvIdx
                        && t.FOV == xI.FOV
                        && t.TimeSeriesOrder == xI.TimeSeriesOrder);
                    if (spotWvParam == null || spotWellImg == null)
                        continue;
                    int spotMapWidth = 0, spotMapHeight = 0;
                    byte[] spotMap;
                    IReadOnlyList<byte[]> passes = null;
                    RawSpotMaps rawMaps = null;
                    // Raw-count mode works on the unadjusted intensity pixels and the pixel
                    // calibration. The last of its passes is the final map, and its own width and
                    // height define the map size.
                    if (ch.RawCountMode)
                    {
                        // If the raw pixels cannot be loaded, this channel is skipped entirely.
                        if (!TryLoadPreviewIntensityPixels(spotWellImg, out ushort[] rawPixels, out int rw, out int rh))
                            continue;
                        float rawPixelSizeUm = (float)CropImageSettings.ReadPixelCalibration(spotWellImg.Parent).Item1;
                        rawMaps = SpotDetection.Build(
                            rawPixels, rw, rh, spotBin, rawPixelSizeUm, ch, spotWvParam);
                        passes = rawMaps.Passes;
                        spotMap = passes[passes.Count - 1];
                        spotMapWidth = rawMaps.Width;
                        spotMapHeight = rawMaps.Height;
                    }
                    else if (ch.TryGetBackgroundPasses(out int coarseRadius, out int fineRadius))
                    {
                        int[] backgroundRadii = [coarseRadius, fineRadius];
                        var scaleMaps = new List<byte[]>(backgroundRadii.Length);
                        foreach (int backgroundRadius in backgroundRadii)
                        {
                            var scaleChannel = new ChannelThreshold
                            {
                                Wavelength = ch.Wavelength,
                                ThresholdRaw = ch.ThresholdRaw,
                                Thresh = ch.Thresh,
                                MaxThresh = ch.MaxThresh,
                                BgUse = true,
                                BgRadius = backgroundRadius,
                                BgMinAbove = ch.BgMinAbove,
                                SpotMinAbove = ch.EffectiveSpotMinAbove,
                                Combine = ch.Combine,
                                Name = ch.Name,
                                MinArea = ch.MinArea,
                                MaxArea = ch.MaxArea,
                                SpotCompartments = ch.SpotCompartments,
                                DenseSpots = ch.DenseSpots,
                            };
                            var scaleMap = Segmentation.BuildSpotChannelForegroundMap(
                                cs, spotWellImg, spotWvParam, scaleChannel, spotBin,
                                null, out spotMapWidth, out spotMapHeight);
                            scaleMaps.Add(scaleMap);
                        }
                        passes = scaleMaps;
                        spotMap = scaleMaps[scaleMaps.Count - 1];
                    }
                    else
                    {
                        // Single-pass channel: one threshold map, with passes left null.
                        spotMap = Segmentation.BuildSpotChannelForegroundMap(
                            cs, spotWellImg, spotWvParam, ch, spotBin,
                            null, out spotMapWidth, out spotMapHeight);
                    }
                    // Only channels with at least one foreground pixel become a layer.
                    bool hasHits = passes?.Any(scale => CoreLogicMath.ContainsNonZero(scale, spotMapWidth * spotMapHeight)) == true
                                || CoreLogicMath.ContainsNonZero(spotMap, spotMapWidth * spotMapHeight);
                    if (hasHits)
                    {
                        // The layer keeps its own copy of the map array rather than the array
                        // returned by the builder.
                        spotMap = (byte[])spotMap.Clone();
                        // The colour is chosen by position in the run list and converted to
                        // OpenCV's BGR channel order.
                        var (r, g, b) = SpotColorStore.RgbForIndex(i);
                        var bgr = new OpenCvSharp.Scalar(b, g, r);
                        int spotAreaMin = cs.ResolveSpotMinArea(ch.MinArea);
                        // Max area uses the channel value when positive, else the larger of the
                        // min area and the settings-wide maximum. Example: min 5 with
                        // Spot_Max_Area 3 gives 5.
                        int spotAreaMax = ch.MaxArea > 0 ? ch.MaxArea : Math.Max(spotAreaMin, cs.Spot_Max_Area);
                        string spotLabel = string.IsNullOrWhiteSpace(ch.Name) ? $"Spots" : ch.Name.Trim();
                        // Raw pre-threshold image for the intensity readouts - the threshold
                        // map is binary, so it cannot supply mean, median or total intensity.
                        TryLoadPreviewIntensityPixels(spotWellImg, out ushort[] spotPixels,
                            out int spotIntW, out int spotIntH);
                        var spotPixelCalibration = CropImageSettings.ReadPixelCalibration(spotWellImg.Parent);
                        var hessian = ch.HessianFilter
                            ? HessianSpotFilter.Create(spotPixels, spotIntW, spotIntH, spotMapWidth, spotMapHeight,
                                spotPixelCalibration.Item1, spotPixelCalibration.Item2, ch.HessianStrength)
                            : null;
                        // SplitProminence is non-zero only for dense spots; raw-count mode rounds
                        // ThresholdCounts with a floor of 1, so 2.4 gives 2 and 0.3 gives 1. Seed
                        // growth is created only outside raw-count mode. Grid is null when the
                        // spot bin equals the nuclear bin (at least 1); otherwise its factor is
                        // the integer ratio, for example bin 4 over spot bin 2 gives 2.
                        spotLayers.Add(new MasksHelper.SpotLayer(
                            spotMap, spotAreaMin, spotAreaMax, bgr, spotLabel,
                            ch.Wavelength, SpotCompartmentScopes.ForRun(ch.SpotCompartments, cs.Extended_Enabled),
                            ch.DenseSpots, spotPixels, spotIntW, spotIntH,
                            passes, hessian,
                            SplitProminence: ch.DenseSpots
                                ? (rawMaps == null ? Segmentation.SpotSplitProminence(spotWvParam, ch) : Math.Max(1, (int)Math.Round(rawMaps.ThresholdCounts))) : 0,
                            SeedGrowth: rawMaps == null ? Segmentation.CreateSpotSeedGrowth(spotWvParam, ch) : null,
                            Grid: spotBin == Math.Max(1, bin)
                                ? null
                                : new SpotGrid(spotMapWidth, spotMapHeight, Math.Max(1, bin) / spotBin),
                            PeakSplit: rawMaps?.Splitter,
                            Outline: rawMaps?.Outline));
                    }
                }
                if (spotLayers.Count > 0)
                {
                    // SpotForegroundMap mirrors the first layer only; the preview drawing receives
                    // the full layer list as well.
                    results.SpotLayers = spotLayers;
                    results.SpotForegroundMap = spotLayers[0].Map;
                }
            }
            // Set here and extended below by the overlay drawing time when a spot map exists.
            results.SpotsTime = (DateTime.Now - lastLook).TotalMilliseconds;

            // Automatic compact-nuclei mode keeps the sharper Cell-Cycle background cleanup.
            var denseBgCorrectPercent = Segmentation.ResolveDenseNucleiBackgroundCorrectionPercent(cs);
            // The dense-nuclei edge delta uses the background minimum truncated to int, and the
            // core delta is derived from that edge delta.
            var denseEdgeDelta = Segmentation.ResolveDenseNucleiEdgeDelta(cs, (int)BG_MinAbove);
            var denseCoreDelta = Segmentation.ResolveDenseNucleiCoreDelta(cs, denseEdgeDelta);

            // Convert Brightness_Low to proper 16-bit threshold value (0-65535)
            ushort lowThreshold = (ushort)Math.Clamp((int)Param.Brightness_Low, 0, 65534);
            // The white point is 65535 divided by Brightness, clamped between the black point + 1
            // and 65535. Brightness 2 gives 32767; Brightness 0.5 gives 131070, clamped to 65535.
            // The 0.0001 floor keeps zero or negative Brightness from dividing by zero, and it
            // also clamps to 65535.
            ushort highThreshold = (ushort)Math.Clamp(65535f / Math.Max(0.0001f, Param.Brightness), lowThreshold + 1, 65535f);

            // Use current XDCE intensity values if different from post-combining values
            Mat thresholdSource16 = useNeuralObjects ? null : Segmentation.CanUse16BitNuclearThreshold(cs, Wvps)
                ? DrawingUtils.GetAdjustedImageGray16Mat(xI, lowThreshold, highThreshold, Param.Invert)
                : null;
            // The finally block disposes the 16-bit source on every exit path, including
            // exceptions thrown by the stages below.
            try
            {
                byte[] adaptiveClippingValid = null;
                // The validity mask is built only for a usable 16-bit source and only when
                // clipping is not deferred until after thresholding.
                if (thresholdSource16 != null && !thresholdSource16.Empty() && !cs.ClipPostThresh)
                {
                    byte[] maskBuffer = null;
                    adaptiveClippingValid = DrawingUtils.BuildClippingValidityMask(
                        thresholdSource16.Width, thresholdSource16.Height, Wvps, CurrentWell, xI, ref maskBuffer);
                }
                // An absent or empty 16-bit Mat makes thresholding fall back to the 8-bit
                // pre-threshold image.
                var thresholdSource = thresholdSource16 != null && !thresholdSource16.Empty()
                    ? thresholdSource16 : matPreThresh;
                byte[] denseForeground = null;
                int[] adaptiveClumps = null;
                // The cut list exists only for adaptive Otsu or shape splitting; its rectangles,
                // in threshold-image pixels, are reported later as rejected.
                var watershedCuts = useAdaptiveOtsu || useShapeSplitting ? new List<FIVE.Geometry.RectangleF>() : null;
                if (useAdaptiveOtsu)
                {
                    // Adaptive Otsu builds the foreground before the ThreshImage and passes it in.
                    // The split clumps come back through the callback and are later given to the
                    // post-threshold splitting step.
                    denseForeground = SegmentationUtils.BuildAdaptiveOtsuForeground(
                        cs, xI, bin, null, 0, 0, diagnostics: out var adaptiveOtsuDiagnostics,
                        sizeRejected: watershedCuts,
                        onSplitOrigin: clumps => adaptiveClumps = clumps,
                        blackPoint: lowThreshold, whitePoint: highThreshold);
                    results.AdaptiveOtsu = adaptiveOtsuDiagnostics;
                }
                ThreshImage ti = new ThreshImage(thresholdSource, Thresh, (float)BG_Radius, BG_MinAbove,
                    NoiseThresh, BGCorrect_Use, true, (float)bin, false, denseNucleiMode: useDenseObjects,
                    useFillCloseEllipses: cs.UseFillCloseEllipses, maxThreshold: MaxThresh,
                    denseNucleiEdgeDelta: denseEdgeDelta,
                    denseNucleiCoreDelta: denseCoreDelta, denseNucleiBackgroundCorrectionPercent: denseBgCorrectPercent,
                    denseNucleiMinArea: cs.MinAreaPixels, denseNucleiMaxArea: cs.MaxAreaPixels,
                    validityMask: adaptiveClippingValid,
                    adaptiveOtsuForeground: denseForeground);
                // Legacy dense splitting under adaptive Otsu uses intensity centres, and it runs
                // before post-threshold clipping and the general splitting step.
                if (useAdaptiveOtsu && splittingAlgorithm == NuclearSplittingAlgorithm.LegacyDense)
                    ti.SplitUsingIntensityCenters(cs, thresholdSource, BG_Radius, denseEdgeDelta,
                        denseCoreDelta, adaptiveClippingValid);
                // Deferred clipping edits the thresholded image in place; the back-projection
                // buffer is local, so nothing is reused between runs.
                if (cs.ClipPostThresh)
                {
                    byte[] backproject = null;
                    Segmentation.ApplyPostThresholdClipping(
                        ti, matPreThresh, Wvps, CurrentWell, xI, ref backproject, bin);
                }
                // Returns a component array when shape splitting produced one, else null; the
                // array is used below to mark split objects.
                int[] shapeComponents = ti.ApplyPostThresholdSplitting(
                    cs, splittingAlgorithm, thresholdSource, BG_Radius, denseEdgeDelta,
                    denseCoreDelta, adaptiveClippingValid, adaptiveClumps, watershedCuts);
                lastLook = DateTime.Now;

                // In neural mode the objects, foreground map and map size all come from the
                // network; the ThreshImage built above still supplies the size used by later
                // drawing and ownership.
                if (useNeuralObjects)
                {
                    var neuralResult = NeuralObjectSegmentation.Run(
                        matPreThresh, cs, xI, bin, applyClippingPostThreshold: false);
                    results.Objs = neuralResult.Objects;
                    results.NuclearForegroundMap = neuralResult.ForegroundMap;
                    results.ForegroundMapWidth = neuralResult.Width;
                    results.ForegroundMapHeight = neuralResult.Height;
                    if (MakeThreshImage)
                    {
                        // Any earlier PostThreshMat is disposed before it is replaced.
                        results.PostThreshMat?.Dispose();
                        results.PostThreshMat = MasksHelper.DrawMaskMat(results.Objs, neuralResult.Width,
                            neuralResult.Height, FinalWidth, FinalHeight);
                    }
                }
                else
                {
                    results.Objs = FlushManager.SegExtractor.ExtractParallel(ti, xI, 1.0f);
                    if (shapeComponents != null)
                    {
                        SegmentationUtils.MarkShapeSplitObjects(results.Objs, shapeComponents, ti.Width,
                            splittingAlgorithm, splittingAlgorithm == NuclearSplittingAlgorithm.ShapeWatershed
                            && useAdaptiveOtsu);
                    }
                    // Applied after split marking, and again after a retry, so both object sets
                    // get the same treatment.
                    ti.ApplyDenseOrigin(results.Objs);
                    // When extraction finds nothing, outside adaptive Otsu, the pipeline retries
                    // once with adjusted threshold, radius and minimums. Clipping and splitting
                    // are redone, the cut list is cleared so only the retry's cuts are reported,
                    // and adaptive clumps are not passed.
                    if (results.Objs.Count == 0 && !useAdaptiveOtsu)
                    {
                        var adjusted = SegmentationUtils.ResolveEmptyObjectRetry(Thresh, BG_Radius, NoiseThresh);
                        var retryEdgeDelta = Segmentation.ResolveDenseNucleiEdgeDelta(cs, adjusted.BackgroundMinAbove);
                        var retryCoreDelta = Segmentation.ResolveDenseNucleiCoreDelta(cs, retryEdgeDelta);
                        ti = new ThreshImage(thresholdSource, adjusted.Threshold, adjusted.BackgroundRadius,
                            adjusted.BackgroundMinAbove, adjusted.MinimumThreshold,
                            BGCorrect_Use, true, (float)bin, false, denseNucleiMode: useDenseObjects,
                            useFillCloseEllipses: cs.UseFillCloseEllipses, maxThreshold: MaxThresh,
                            denseNucleiEdgeDelta: retryEdgeDelta,
                            denseNucleiCoreDelta: retryCoreDelta, denseNucleiBackgroundCorrectionPercent: denseBgCorrectPercent,
                            denseNucleiMinArea: cs.MinAreaPixels, denseNucleiMaxArea: cs.MaxAreaPixels,
                            validityMask: adaptiveClippingValid);
                        if (cs.ClipPostThresh)
                        {
                            byte[] backproject = null;
                            Segmentation.ApplyPostThresholdClipping(
                                ti, matPreThresh, Wvps, CurrentWell, xI, ref backproject, bin);
                        }
                        watershedCuts?.Clear();
                        shapeComponents = ti.ApplyPostThresholdSplitting(cs, splittingAlgorithm,
                            thresholdSource, adjusted.BackgroundRadius, retryEdgeDelta, retryCoreDelta,
                            adaptiveClippingValid, sizeRejected: watershedCuts);
                        results.Objs = FlushManager.SegExtractor.ExtractParallel(ti, xI, 1.0f);
                        if (shapeComponents != null) SegmentationUtils.MarkShapeSplitObjects(
                            results.Objs, shapeComponents, ti.Width, splittingAlgorithm, false);
                        ti.ApplyDenseOrigin(results.Objs);
                    }
                    // The nuclear map is the table of whichever ThreshImage produced the final
                    // objects, the retry one when a retry ran.
                    results.NuclearForegroundMap = ti.ThreshTable;
                    results.ForegroundMapWidth = ti.Size.Width;
                    results.ForegroundMapHeight = ti.Size.Height;
                }
                results.ObjTime = (DateTime.Now - lastLook).TotalMilliseconds;

                // Neural mode already set PostThreshMat above; here it is a clone only when
                // requested, otherwise it keeps its current value.
                if (!useNeuralObjects)
                    results.PostThreshMat = MakeThreshImage ? ti.PostThreshMat.Clone() : results.PostThreshMat;

                results.ThreshTime = (DateTime.Now - lastLook).TotalMilliseconds;

                results.ObjTime = (DateTime.Now - lastLook).TotalMilliseconds;
                lastLook = DateTime.Now;

                // Crop size converted to binned pixels, so a 128x128 crop at bin 4 becomes a 32x32
                // region for de-overlap and drawing.
                var regionSize = new FIVE.Geometry.Size(cs.CropSize.Width / bin, cs.CropSize.Height / bin);
                // Applies the area, height-to-width, fill and engine rules to pick the objects
                // eligible for export.
                var filtered = SegmentationUtils.SelectExportEligibleObjects(
                    results.Objs, cs.MinAreaPixels, cs.MaxAreaPixels, PeakHeightToWidth,
                    useNeuralObjects, cs.Min_Nuclei_Fill);

                results.FilterObjs = filtered;
                results.FilteredObjectsMat = MakeObjectImage ? MasksHelper.DrawMaskMat(results.FilterObjs, ti.Size.Width, ti.Size.Height,
                    FinalWidth, FinalHeight) : null;
                results.FilteredObjectsOutlineMat = MakeObjectImage
                    ? MasksHelper.DrawObjectsOutlinesMat(results.FilterObjs, ti.Size.Width, ti.Size.Height,
                        FinalWidth, FinalHeight, 5)
                    : null;
                // De-overlap is skipped when disabled or in dense mode, and for a single object,
                // which cannot overlap anything. The non-short-circuit operator evaluates both
                // operands.
                if (removeOverlappingCrops == false | useDenseObjects)
                    results.DeOverlap = results.FilterObjs;
                else if (results.FilterObjs.Count() != 1)
                    results.DeOverlap = SegObjects.DeOverlap(results.FilterObjs, cs.MaxOverlapAllowed, regionSize, 12);
                else
                    results.DeOverlap = results.FilterObjs;
                // Two clocks: a wall-clock start for the spot overlay time and a Stopwatch
                // timestamp for ownership.
                DateTime spotOverlayStart = DateTime.Now;
                var ownershipWatch = Stopwatch.GetTimestamp();
                // Ownership is built only for extended compartments, bounding spot scopes or
                // adjusted compartments. Objects are first copied to a list and renumbered 0..n-1
                // in that order.
                if (cs.Extended_Enabled || SpotCompartmentScopes.AnyBounding(cs)
                    || SegmentationMaskAdjustments.RequiresAdjustedCompartments(cs))
                {
                    var retained = new List<SegObject>(results.DeOverlap);
                    for (int objectId = 0; objectId < retained.Count; objectId++)
                        retained[objectId].ObjID = objectId;
                    results.DeOverlap = retained;
                    var pixelCalibration = CropImageSettings.ReadPixelCalibration(xI.Parent);
                    results.Ownership = CellRegionOwnership.BuildWhenEnabled(
                        retained, ti.Size.Width, ti.Size.Height, FinalWidth, FinalHeight, cs,
                        results.CellForegroundMap, pixelCalibration.Item1, pixelCalibration.Item2);
                    // With adjusted compartments, each object's primary mask is replaced by the
                    // Cell-region pixels its ownership entry reports.
                    if (SegmentationMaskAdjustments.RequiresAdjustedCompartments(cs))
                        foreach (SegObject obj in retained)
                            obj.SetAdjustedPrimaryMask(results.Ownership.ForObject(obj).Pixels[(int)CellRegionKind.Cell],
                                ti.Size.Width, ti.Size.Height);
                    // Outside this branch OwnershipTime stays 0.
                    results.OwnershipTime = Stopwatch.GetElapsedTime(ownershipWatch).TotalMilliseconds;
                }

                var spotPreviewSummaries = new List<MasksHelper.SpotPreviewSummary>();
                var spotPreviewDetails = new List<MasksHelper.SpotPreviewDetail>();
                // The drawing call fills the summary and detail lists. Without MakeRectBitmap no
                // drawing happens, and both lists stay empty but non-null.
                var deoverlappedObjectsMat = MakeRectBitmap ? MasksHelper.DrawMaskWithSizeMat(
                    results.DeOverlap, cs.Seg_Collar_Pixels, ti.Size.Width, ti.Size.Height, FinalWidth, FinalHeight,
                    0, false, regionSize, results.CombinedMat,
                    results.CellForegroundMap, results.SpotForegroundMap, cs.Spot_Min_Area, cs.Spot_Max_Area,
                    bakeCropRectangles, results.SpotLayers,
                    spotPreviewSummaries,
                    spotPreviewDetails,
                    results.Ownership) : null;
                results.DeOverlappedObjectsMat = deoverlappedObjectsMat;
                results.SpotPreviewSummaries = spotPreviewSummaries;
                results.SpotPreviewDetails = spotPreviewDetails;
                // Overlay drawing time is added to SpotsTime only when a spot map exists.
                if (results.SpotForegroundMap != null)
                    results.SpotsTime += (DateTime.Now - spotOverlayStart).TotalMilliseconds;

                // Renumbering makes ObjID unique and contiguous, which ToDictionary below needs; a
                // duplicate key would make it throw.
                var finalList = results.DeOverlap.ToList();
                for (int i = 0; i < finalList.Count; i++) { finalList[i].ObjID = i; }
                results.DeOverlap = finalList;

                // Threshold-image coordinates are scaled up to the full display resolution.
                var toDisplayX = (double)FinalWidth / (double)Math.Max(1, ti.Size.Width);
                // Display scale factors; a 2048-wide display over a 512-wide threshold image gives
                // 4.0. Math.Max keeps a zero-sized image from dividing by zero.
                var toDisplayY = (double)FinalHeight / (double)Math.Max(1, ti.Size.Height);
                // Max intensity is read from the pre-threshold image at display resolution, using
                // these scale factors.
                foreach (var obj in finalList) obj.MeasureMaxIntensity(matPreThresh, toDisplayX, toDisplayY);

                // Rejected-object overlays (segmented but discarded by the filters above).
                var rejected = CollectRejectedRectangles(results.Objs, finalList, toDisplayX, toDisplayY);
                // Watershed cut rectangles are scaled directly, without the +1 inclusive-bounds
                // widening used for rejected objects.
                if (watershedCuts != null)
                    foreach (FIVE.Geometry.RectangleF cut in watershedCuts)
                        rejected.Add(new FIVE.Geometry.RectangleF((float)(cut.X * toDisplayX), (float)(cut.Y * toDisplayY),
                            (float)(cut.Width * toDisplayX), (float)(cut.Height * toDisplayY)));
                results.RejectedRectangles = rejected;

                // Each crop rectangle is centred by the object's own method on the display-scaled
                // position, given the full crop size and display bounds.
                results.CropRectangles = finalList.ToDictionary(
                k => k.ObjID,
                x => x.CropRectScaled(cs.CropSize.Width, cs.CropSize.Height, toDisplayX, toDisplayY, FinalWidth, FinalHeight));
                // Measured from the reset after the threshold and object stages, so it spans
                // filtering through the crop rectangles.
                results.RegionsTime = (DateTime.Now - lastLook).TotalMilliseconds;

                return results;
            }
            finally
            {
                // Disposed here because this method created it; matPreThresh and matCombined stay
                // owned by the caller.
                thresholdSource16?.Dispose();
            }
        }

        /// <summary>
        /// Loads an image's <b>pre-adjustment</b> intensity plane — no brightness,
        /// black/white-point or low-threshold transform — so intensity readouts reflect
        /// raw acquisition signal rather than the display adjustment.
        /// </summary>
        private static unsafe bool TryLoadPreviewIntensityPixels(
            XDCE_Image image, out ushort[] pixels, out int width, out int height)
        {
            // Outputs are cleared first, so every false return leaves pixels null and the sizes 0.
            pixels = null;
            width = 0;
            height = 0;
            if (image == null) return false;
            HybridCache.UnmanagedArray loaded = null;
            try
            {
                // Reads from the path DrawingUtils.AdjustImagePath resolves for this image into an
                // unmanaged buffer.
                loaded = CoreImageLoader.CoreLogic.ProccessUnmanagedArray(
                    new FileInfo(DrawingUtils.AdjustImagePath(image)));
                // A null result, null pointer or non-positive size counts as a failed load.
                if (loaded == null || (nint)loaded.Ptr == 0 || loaded.Width <= 0 || loaded.Height <= 0)
                    return false;
                width = loaded.Width;
                height = loaded.Height;
                // Checked arithmetic turns a size overflow into an exception, which the catch
                // below converts into a false return.
                int pixelCount = checked(width * height);
                int byteCount = checked(pixelCount * 2);
                // An uninitialised array is enough because the copy below overwrites all of it
                // with byteCount bytes of 16-bit samples.
                pixels = GC.AllocateUninitializedArray<ushort>(pixelCount);
                fixed (ushort* dst = pixels)
                    Buffer.MemoryCopy(loaded.Ptr, dst, byteCount, byteCount);
                return true;
            }
            catch
            {
                // Any exception, including I/O and overflow, yields false with outputs reset
                // instead of propagating.
                pixels = null;
                width = 0;
                height = 0;
                return false;
            }
            finally
            {
                // The unmanaged buffer is released in every case; the returned array is a separate
                // managed copy.
                loaded?.Dispose();
            }
        }

        /// <summary>
        /// Cell-mask channels on the preview-bound results: the user's Cell Mask Channels,
        /// or the single legacy Cell_Mask_* pass when none are listed.
        /// </summary>
        internal static IReadOnlyList<ChannelThreshold> ResolvePreviewCellMaskChannels(CropImageSettings cs)
        {
            // A listed channel counts only with a wavelength and either a threshold or background
            // use; any such entry wins over the legacy fields.
            var listed = cs?.Cell_Mask_Channels?.Where(ch => ch != null && ch.Wavelength > 0
                && (ch.Thresh > 0 || ch.BgUse)).ToList();
            if (listed is { Count: > 0 }) return listed;
            // The legacy single channel applies only with a wavelength and either a threshold or
            // background use; otherwise the result is an empty array, never null.
            if (cs == null || cs.Cell_Mask_Wavelength <= 0
                || (cs.Cell_Mask_Thresh <= 0 && !cs.Cell_Mask_Bg_Use))
                return Array.Empty<ChannelThreshold>();
            return new[]
            {
                new ChannelThreshold
                {
                    Wavelength = cs.Cell_Mask_Wavelength,
                    ThresholdRaw = cs.Cell_Mask_Threshold ?? "",
                    Thresh = cs.Cell_Mask_Thresh,
                    BgUse = cs.Cell_Mask_Bg_Use,
                    BgRadius = cs.Cell_Mask_bgRadius,
                    BgMinAbove = cs.Cell_Mask_Bg_MinAbove
                }
            };
        }

        /// <summary>
        /// Combines the foreground maps of all resolved cell-mask channels into one byte map. The
        /// first map that loads is cloned and sets the size. Later maps are merged in place with
        /// their channel's combine operation, and maps of a different size are skipped. Returns
        /// null when no channel yields an image.
        /// </summary>
        private static byte[] BuildPreviewCellMaskForegroundMap(
            CropImageSettings cs,
            wvDisplayParams wvps,
            XDCE_Image xI,
            XDCE_ImageGroup currentWell,
            int bin,
            out int width,
            out int height)
        {
            width = 0;
            height = 0;
            var channels = ResolvePreviewCellMaskChannels(cs);
            // With no channels or missing inputs, returns null with sizes 0, which leaves the
            // result's cell map unset.
            if (channels.Count == 0 || wvps?.List == null || xI == null || currentWell?.Images == null)
                return null;

            byte[] combined = null;
            foreach (var channel in channels)
            {
                int chWvIdx = channel.Wavelength - 1;
                var cellWvParam = wvps.List.FirstOrDefault(p => p != null && p.wvIdx == chWvIdx);
                var cellWellImg = currentWell.Images.FirstOrDefault(t => t != null
                    && t.wavelength == chWvIdx && t.FOV == xI.FOV && t.TimeSeriesOrder == xI.TimeSeriesOrder);
                // Channels with no matching parameter or image for this FOV and timepoint are
                // skipped.
                if (cellWvParam == null || cellWellImg == null)
                    continue;
                var map = Segmentation.BuildChannelForegroundMap(cs, cellWellImg, cellWvParam, channel, bin,
                    null, out var w, out var h);
                if (combined == null)
                {
                    // The first map is cloned so the in-place merges below never modify the
                    // builder's array.
                    combined = (byte[])map.Clone();
                    width = w;
                    height = h;
                }
                else if (w == width && h == height)
                {
                    // Later channels merge into the first one by their own combine operation over
                    // the whole combined length.
                    var op = channel.CombineOp;
                    CoreLogicMath.CombineBytesInPlace(combined, map, combined.Length, op);
                }
            }
            return combined;
        }

        /// <summary>Debug helper to show key intermediate images via image viewer</summary>
        public static void DebugShowImages(Mat matPreThresh, Mat matClipped, Mat matPostThresh, string title = "Debug")
        {
            // Each entry pairs a viewer caption with a Mat; the viewer receives all three in this
            // order.
            var images = new (string name, Mat mat)[]
                {
                    ("PreThresh (Segmentation Input)", matPreThresh),
                    ("Clipped (Display Only)", matClipped),
                    ("PostThresh", matPostThresh)
                };
            DebugImageViewer.Show(title, images);
        }
        /// <summary>
        /// Adapter: runs the static segmentation pipeline using an ImageQueue as the
        /// composite source.
        /// </summary>
        public static BasicSegmentatioResults BasicSegmentation(
			CropImageSettings cs,
			wvDisplayParams wvPs,
			XDCE_Image xI,
			XDCE_ImageGroup CurrentWell,
			ImageQueue ImgQueue,
			int bin = 4,
			bool MakeThreshImage = false,
			bool MakeObjectImage = false,
			bool MakeRectBitmap = false,
			bool actuallyAssign = true,
			bool FromRaftCal = false,
			bool bakeCropRectangles = true,
            bool removeOverlappingCrops = true)
        {
            // Same default-settings substitution as the Mat overload, so both entry points start
            // from an equivalent CropImageSettings.
            if (cs is null)
                cs = new CropImageSettings(false, true);

            // Any missing wavelength list, image, well or queue ends the run with null before any
            // Mat is built.
            if (wvPs?.List is null || xI is null || CurrentWell is null || ImgQueue is null)
                return null;

            // The first non-null parameter flagged for object analysis drives thresholding; with
            // none, the method returns null.
            var objectAnalysisParams = wvPs.List.Where(x => x != null && x.ObjectAnalysis);
            if (objectAnalysisParams.Count() <= 0)
                return null;
            var Param = objectAnalysisParams.First();

            Mat combinedMat = null;
            // The composite is skipped for region-assignment-only runs, and combinedMat then stays
            // null.
            if (cs.OnlyForRegionAssignment == false)
            {
                var packedCombined = ImgQueue.CombinedBMAPMat(
                    CurrentWell,
                    xI,
                    wvPs);
                // Only the Mat from the queue's tuple is used.
                combinedMat = packedCombined.Item1;
            }
            
            // Neural runs read the fixed inference source; other engines use the adjusted image at
            // this parameter's brightness and inversion.
            Mat matPreThresh = Segmentation.ResolveObjectEngine(cs, xI) == SegmentationObjectEngine.NeuralNetwork
                ? NeuralObjectSegmentation.LoadFixedInferenceSource(xI, cs)
                : DrawingUtils.GetAdjustedImageMat(xI, Param.Brightness, null, true, false, Param.Invert);

            // A missing clip configuration means a default one, with whatever Enabled and ONNX
            // flags it defaults to.
            ClippingConfig cfg = wvPs.ClipConfig ?? new ClippingConfig();
            bool useChannelClip = cfg.Enabled
                && (cfg.NegativeClip_WavelengthIndex >= 0 || cfg.PositiveClip_WavelengthIndex >= 0);
            bool useOnnxClip = cfg.OnnxClip_Enabled;

            // Channel or ONNX clipping is applied to the pre-threshold image here only when
            // clipping is not deferred until after thresholding.
            if (!cs.ClipPostThresh && (useChannelClip || useOnnxClip))
            {
                matPreThresh = DrawingUtils.ClipChannels(
                    matPreThresh,
                    wvPs,
                    CurrentWell,
                    xI);
            }

            // The actuallyAssign flag is passed through; FromRaftCal is not forwarded.
            var results = BasicSegmentation(cs, Param, wvPs, xI, CurrentWell,
                matPreThresh, combinedMat, bin, MakeThreshImage, MakeObjectImage,
                MakeRectBitmap, actuallyAssign, bakeCropRectangles, removeOverlappingCrops);
            // Both Mats are disposed once the core run returns; the result holds its own clone of
            // the composite.
            matPreThresh?.Dispose();
            combinedMat?.Dispose();
            return results;
        }
        /// <summary>
        /// Computes the degeneration index for one image. It thresholds the image, optionally masks
        /// large aggregates and round cells, extracts fragments, and sorts each one into FAA, TAA
        /// or excluded area while optionally colouring it for an overlay. Cancellation is checked
        /// between stages and inside the loop, and a cancelled run returns whatever results were
        /// filled so far.
        /// </summary>
        public static BasicSegmentatioResults DegenerationIndex(
			CropImageSettings cs,
			wvDisplayParam wvParam,
			XDCE_Image xI,
			OpenCvSharp.Mat matPreThresh,
			OpenCvSharp.Mat matCombined,
			int bin = 4,
			bool MakeThreshImage = false,
			bool MakeObjectImage = false,
			bool MakeRectBitmap = false,
			bool actuallyAssign = true,
			wvDisplayParams wvParams = null,
			XDCE_ImageGroup currentWell = null,
			byte[] onnxMask = null,
			bool makeResultImage = false)
        {
            // Unlike BasicSegmentation, a missing settings object here is replaced by the
            // parameterless constructor.
            if (cs is null)
                cs = new CropImageSettings();

            // An already cancelled run returns a near-empty result holding only the bin and a
            // composite clone.
            if (Segmentation.CancellationPending)
                return new BasicSegmentatioResults { Binning = bin, CombinedMat = matCombined?.Clone() };

            float Thresh = wvParam.Threshold;
			int MaxThresh = wvParam.MaxThreshold;
            bool BGCorrect_Use = wvParam.BGCorrect_Use;
			int BG_Radius = (int)wvParam.BGRadius;
			float BG_MinAbove = wvParam.BGMin_Above;
			Segmentation.ApplyBgMinAboveOverride(cs, ref BG_MinAbove);
			int NoiseThresh = cs.Min_Threshold;

            // Final output dims for bitmap rasterization
            if (bin == 0) bin = 2;
            // Rounded to the nearest pixel and never below one pixel.
            int bgRadiusAdjustedDownsampledPixels = Math.Max(1, (int)Math.Round(BG_Radius * bin / 2.0));
            // The display size follows the same fallback as in BasicSegmentation, so a zero-sized
            // Mat uses the image's pixel size.
            int FinalWidth = matPreThresh.Width > 0 ? matPreThresh.Width : Math.Max(1, xI.Width_Pixels);
            int FinalHeight = matPreThresh.Height > 0 ? matPreThresh.Height : xI.Height_Pixels > 0 ? xI.Height_Pixels : FinalWidth;

            // Set DI-specific defaults
            if (cs.DI_Fragmented_CompactnessThresh <= 0) cs.DI_Fragmented_CompactnessThresh = 0.3;
            // Like the other defaults, these are written back into the settings object; the slice
            // factor defaults to 64.
            if (cs.DI_MinPerimeterDensity <= 0) cs.DI_MinPerimeterDensity = cs.ResolveDefaultDiMinPerimeterDensity();
            if (cs.DI_Max_Area_Bounding <= 0) cs.DI_Max_Area_Bounding = cs.ResolveDefaultDiMaxAreaBounding();
            if (cs.DI_Slice_ModulusFactor_PreBin <= 0) cs.DI_Slice_ModulusFactor_PreBin = 64;

            BasicSegmentatioResults results = new BasicSegmentatioResults();
            results.Binning = bin;
            // Negative baseline timepoints are stored as 0.
            results.DIBaselineStartTimepoint = Math.Max(0, cs.DI_Baseline_Start_Timepoint);
            results.CombinedMat = matCombined?.Clone();

            // Optional per-stage timing; null outside a profiling window.
            var profile = SegmentationStageProfile.SubStage("degeneration index: ");
            // The profile clock is read only when a profiling callback exists.
            long profileClock = profile is null ? 0 : Stopwatch.GetTimestamp();
            // Reports the time since the previous lap to the profiler and restarts the lap clock;
            // it does nothing when profiling is off.
            void ProfileLap(string stage)
            {
                if (profile is null) return;
                long now = Stopwatch.GetTimestamp();
                profile(stage, Stopwatch.GetElapsedTime(profileClock, now));
                profileClock = now;
            }

            DateTime lastLook = DateTime.Now;

            // Slice modulus scales inversely with bin.
            int diSliceModulus = Math.Max(1, cs.DI_Slice_ModulusFactor_PreBin / bin);

            // When aggregates are masked, slicing is turned off in the ThreshImage and applied
            // manually after the aggregate mask is built.
            bool maskAggregates = cs.DI_Mask_Aggregates;

            // Convert Brightness_Low to proper 16-bit threshold value (0-65535)
            ushort lowThreshold = (ushort)Math.Clamp((int)wvParam.Brightness_Low, 0, 65534);
            // Same black/white-point derivation as in BasicSegmentation: 65535 / Brightness
            // clamped between black + 1 and 65535.
            ushort highThreshold = (ushort)Math.Clamp(65535f / Math.Max(0.0001f, wvParam.Brightness), lowThreshold + 1, 65535f);

            // Use the cached 16-bit matrix when the nuclear threshold can run on it.
            using (var thresholdSource16 = Segmentation.CanUse16BitNuclearThreshold(cs, wvParams)
                ? DrawingUtils.GetCachedAdjustedImageGray16Mat(xI, lowThreshold, highThreshold, wvParam.Invert)
                : null)
            {
                // The first lap covers fetching or building the 16-bit source.
                ProfileLap("16-bit image");

                byte[] adaptiveClippingValid = null;
                // onnxMask is passed by reference, so a mask built here can be reused by the
                // post-threshold clipping below.
                if (thresholdSource16 != null && !thresholdSource16.Empty() && !cs.ClipPostThresh)
                {
                    // Build from per-channel source images — no Mat clip cycle
                    adaptiveClippingValid = DrawingUtils.BuildClippingValidityMask(
                        thresholdSource16.Width, thresholdSource16.Height, wvParams, currentWell, xI, ref onnxMask);
                }

                // Falls back to the 8-bit pre-threshold Mat when no usable 16-bit source exists.
                var thresholdSource = thresholdSource16 != null && !thresholdSource16.Empty()
                    ? thresholdSource16
                    : matPreThresh;
                // Slice is the inverse of aggregate masking, and the slice modulus shrinks with
                // bin.
                ThreshImage tiDI = new ThreshImage(thresholdSource, Thresh, (float)BG_Radius, BG_MinAbove,
                    NoiseThresh, BGCorrect_Use, true, (float)bin, Slice: !maskAggregates,
                    useFillCloseEllipses: cs.UseFillCloseEllipses, maxThreshold: MaxThresh,
                    validityMask: adaptiveClippingValid, sliceModulus: diSliceModulus);
                // Deferred clipping edits the DI threshold image in place and shares the onnxMask
                // buffer.
                if (cs.ClipPostThresh)
                    Segmentation.ApplyPostThresholdClipping(tiDI, matPreThresh, wvParams, currentWell, xI, ref onnxMask, bin);

                ProfileLap("threshold");

                // Build the aggregate mask BEFORE min-area filtering: the raw below-threshold
                // component map is what separates small bright aggregates from debris.
                byte[] debrisMask = null;
                // The mask must be built from the unsliced table; slicing is applied right after,
                // so aggregate detection never sees the cuts.
                if (maskAggregates && tiDI.ThreshTable != null)
                {
                    // The micron scale comes from the source width against the DI table width, so
                    // area limits can stay in physical units.
                    double diMicronsPerPixel = DegenerationIndexAggregateMask.MicronsPerDiPixel(
                        xI, thresholdSource.Width, tiDI.Width);
                    debrisMask = DegenerationIndexAggregateMask.Build(
                        tiDI.ThreshTable, tiDI.Width, tiDI.Height, diMicronsPerPixel);
                    ThreshImage.ApplySliceMask(tiDI.ThreshTable, tiDI.Width, tiDI.Height, diSliceModulus);
                }
                // Records whether the aggregate mask was actually built this frame.
                results.DIAggregatesMasked = debrisMask != null;

                ProfileLap("aggregate mask");
                // A cancelled run returns the partial result, with thresholding done but no
                // objects or areas.
                if (Segmentation.CancellationPending) return results;

                // Round-cell removal runs on the configured round-cell detection wavelength,
                // which may differ from the segmentation wavelength.
                byte[] debrisRoundMask = null;
                double maxParticlePixelsBinned = 0;
                if (cs.DI_Remove_Debris && tiDI.ThreshTable != null)
                {
                    // If the configured round-cell wavelength differs from the segmented one, that
                    // channel is loaded to match the current source's bit depth, clipping state
                    // and size; the using declaration disposes it at the end of this block.
                    int debrisWvIdx = cs.ResolveDiDebrisWavelengthIndex(xI.wavelength);
                    using var debrisSource = debrisWvIdx != xI.wavelength
                        ? DegenerationIndexDebris.LoadSearchChannel(
                            xI, debrisWvIdx, currentWell, wvParams,
                            sixteenBit: !ReferenceEquals(thresholdSource, matPreThresh),
                            clipChannels: !cs.ClipPostThresh,
                            expectedWidth: thresholdSource.Width, expectedHeight: thresholdSource.Height)
                        : null;
                    var roundSource = debrisSource ?? thresholdSource;
                    // Round-cell detection reuses the segmentation threshold settings, but with
                    // the bin-adjusted background radius, and outputs a mask at the DI table size.
                    debrisRoundMask = DegenerationIndexDebris.BuildRoundCellMask(
                        roundSource, Thresh, bgRadiusAdjustedDownsampledPixels,
                        BG_MinAbove, NoiseThresh, BGCorrect_Use,
                        validityMask: adaptiveClippingValid, sourceMicronsPerPixel: DegenerationIndexAggregateMask.MicronsPerDiPixel(
                            xI, roundSource.Width, roundSource.Width),
                        diWidth: tiDI.Width, diHeight: tiDI.Height,
                        out int roundCandidateCount);
                    // The debris wavelength is stored 1-based, so index 0 is reported as 1.
                    results.DIRoundCells = roundCandidateCount;
                    results.DIDebrisRemoved = true;
                    results.DIDebrisWavelength = (debrisSource != null ? debrisWvIdx : xI.wavelength) + 1;
                }
                // With particle filtering on, the particle cap is converted to binned pixels. A
                // µm² cap is used only when no pixel cap is set. Example: a 2 µm pitch and a 20
                // µm² cap give 20 / 4 = 5 pixels; otherwise a 160-pixel cap at bin 4 gives 160 /
                // 16 = 10.
                if (cs.ResolveDiFilterParticles() && tiDI.ThreshTable != null)
                {
                    if (cs.DI_Particle_Max_Pixels <= 0 && cs.DI_Debris_Max_Particle_um2 > 0)
                    {
                        // Convert the particle area cap from square micrometres to binned pixels.
                        double pitch = DegenerationIndexAggregateMask.MicronsPerDiPixel(xI,
                            thresholdSource.Width, tiDI.Width);
                        // A non-finite or non-positive pitch leaves the cap at 0.
                        if (double.IsFinite(pitch) && pitch > 0)
                            maxParticlePixelsBinned = cs.DI_Debris_Max_Particle_um2 / (pitch * pitch);
                    }
                    else maxParticlePixelsBinned = cs.ResolveDiParticleMaxPixels() / (double)(bin * bin);
                    results.DIParticlesFiltered = true;
                }
                ProfileLap("round cells");
                if (Segmentation.CancellationPending) return results;

                // The threshold preview is cloned only when requested; otherwise it is explicitly
                // null.
                results.PostThreshMat = MakeThreshImage ? tiDI.PostThreshMat.Clone() : null;

                results.ThreshTime = (DateTime.Now - lastLook).TotalMilliseconds;
                lastLook = DateTime.Now;

                // Fragments are extracted from the sliced and clipped DI table.
                results.Objs = FlushManager.SegExtractor.ExtractParallel(tiDI, xI, 0.3f);
                ProfileLap("objects");
                if (Segmentation.CancellationPending) return results;

                results.ObjTime = (DateTime.Now - lastLook).TotalMilliseconds;

                lastLook = DateTime.Now;

                // Deferred filter: fragments at or below the perimeter-density floor of 0.0002
                // never enter the classification or the drawings.
                results.FilterObjs = results.Objs.Where(o => o.m_PerimeterDensity > 0.0002);

                results.FilteredObjectsMat = MakeObjectImage
                    ? MasksHelper.DrawMaskMat(results.FilterObjs, tiDI.Size.Width, tiDI.Size.Height,
                        FinalWidth, FinalHeight)
                    : null;
                results.FilteredObjectsOutlineMat = MakeObjectImage
                    ? MasksHelper.DrawObjectsOutlinesMat(results.FilterObjs, tiDI.Size.Width, tiDI.Size.Height,
                        FinalWidth, FinalHeight, 5)
                    : null;

                // RegionsTime here covers only drawing the filtered-object images.
                results.RegionsTime = (DateTime.Now - lastLook).TotalMilliseconds;
                lastLook = DateTime.Now;

                // Single FAA/TAA loop: classify every candidate fragment exactly once and
                // paint its display-only overlay at the same time. Classification order:
                //   purple   -> invalid shape (low perimeter density / large bounding area)
                //   gray     -> centred in the large-aggregate mask
                //   lightblue-> centred in the round-cell "interest" mask
                //   orange   -> small enough to be a particle
                //   red/green-> FAA / TAA on the compactness test
                // Mask-centred candidates are tested FIRST; every masked candidate is
                // excluded from the TAA denominator but keeps its own overlay color.
                double faa = 0;
                // Running sums in binned pixels; areas that go to the aggregate, round-cell or
                // particle tests are kept out of TAA.
                double taa = 0;
                double aggregateArea = 0;
                double debrisArea = 0;
                double compTolerance = cs.DI_MinPerimeterDensity;
                double maxBoundingArea = cs.DI_Max_Area_Bounding;
                double fragmentedCompactness = cs.DI_Fragmented_CompactnessThresh;
                // The overlay is coloured when either an object image or a result image was asked
                // for.
                bool paintOverlay = MakeObjectImage | makeResultImage;
                foreach (var fragment in results.FilterObjs)
                {
                    // Cancelling mid-loop returns before FAA, TAA and DI are stored, so they
                    // remain 0.
                    if (Segmentation.CancellationPending) return results;
                    // Fragments below the configured perimeter-density tolerance are marked
                    // invalid and add to no total.
                    if (fragment.m_PerimeterDensity < compTolerance)
                    {
                        if (paintOverlay) fragment.DisplayColor = FIVE.Geometry.Scalar.Purple;
                        continue;
                    }
                    // Fragments whose bounding area exceeds the configured maximum are likewise
                    // invalid.
                    if (fragment.Area_Bounding > maxBoundingArea)
                    {
                        if (paintOverlay) fragment.DisplayColor = FIVE.Geometry.Scalar.Purple;
                        continue;
                    }
                    var integralArea = fragment.m_Area_Pixels;
                    // Precedence: large aggregate > round-cell interest > small particle > FAA/TAA split.
                    if (debrisMask != null && DegenerationIndexAggregateMask.InsideFraction(
                            fragment, debrisMask, tiDI.Width, tiDI.Height) >= 0.5)
                    {
                        // A fragment whose inside fraction for the aggregate mask is at least 0.5
                        // counts as aggregate area; that test takes precedence over every later
                        // one.
                        aggregateArea += integralArea;
                        if (paintOverlay) fragment.DisplayColor = FIVE.Geometry.Scalar.LightGray;
                    }
                    else if (debrisRoundMask != null && DegenerationIndexAggregateMask.InsideFraction(
                            fragment, debrisRoundMask, tiDI.Width, tiDI.Height) >= 0.5)
                    {
                        // Round-cell fragments are tested only when the aggregate test did not
                        // claim them, and they add to debris area.
                        debrisArea += integralArea;
                        if (paintOverlay) fragment.DisplayColor = FIVE.Geometry.Scalar.LightBlue;
                    }
                    else if (integralArea <= maxParticlePixelsBinned)
                    {
                        // Small particles also go to debris area; with the cap at 0, only
                        // fragments of zero area can land here.
                        debrisArea += integralArea;
                        if (paintOverlay) fragment.DisplayColor = FIVE.Geometry.Scalar.Orange;
                    }
                    else
                    {
                        // Every fragment that gets here counts toward TAA. Those above the
                        // compactness threshold also count toward FAA. Example: areas 30
                        // (compactness 0.4) and 70 (0.2) with threshold 0.3 give TAA 100 and FAA
                        // 30.
                        taa += integralArea;
                        if (fragment.m_Compactness > fragmentedCompactness)
                        {
                            faa += integralArea;
                            if (paintOverlay) fragment.DisplayColor = FIVE.Geometry.Scalar.Red;
                        }
                        else if (paintOverlay)
                        {
                            fragment.DisplayColor = FIVE.Geometry.Scalar.LightGreen;
                        }
                    }
                }

                results.FAA = faa;
                results.TAA = taa;
                results.DIAggregateArea = aggregateArea;
                results.DIDebrisArea = debrisArea;
                // The index is computed from the stored totals only after the loop has finished.
                results.DI = DORNEVIA.Seg.DegenerationIndex.Calculate(results.FAA, results.TAA);
                ProfileLap("classify");
                // The fragment preview is drawn after classification so each outline uses the
                // fragment's assigned colour.
                results.FragmentPreviewMat = paintOverlay
                    ? MasksHelper.DrawObjectsOutlinesMat(results.FilterObjs, tiDI.Size.Width, tiDI.Size.Height,
                        FinalWidth, FinalHeight, 5)
                    : null;
                // Covers the classification loop and the preview drawing.
                results.FragmentTime = (DateTime.Now - lastLook).TotalMilliseconds;
                return results;
            }
        }
    }
}
