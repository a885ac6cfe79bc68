using CoreImageLoader;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.Seg.Pipeline;
using DORNEVIA.Utilities;
using OpenCvSharp;
using System.Diagnostics;
using System.Xml.Linq;
using static CoreImageLoader.CoreLogicMath;
using static DORNEVIA.Utilities.DrawingHelper;
using Rectangle = FIVE.Geometry.Rectangle;
using Size = FIVE.Geometry.Size;
using Scalar = OpenCvSharp.Scalar;

namespace DORNEVIA.Seg;

public class BasicSegmentatioResults
{
    //Timing Props
    public double ThreshTime { get; set; }
    public double ObjTime { get; set; }
    public double RegionsTime { get; set; }
    public double OwnershipTime { get; set; }
    public double SpotsTime { get; set; }
    public double FragmentTime { get; set; }
    //Degeneration Index
    public double FAA { get; set; } // Fragmented area accumulator
    public double TAA { get; set; } // Total area accumlator

    public double DI { get; set; }
    public int Binning = 4;

    public OpenCvSharp.Mat CombinedMat { get; set; }
    public OpenCvSharp.Mat PostThreshMat { get; set; }
    public OpenCvSharp.Mat FilteredObjectsMat { get; set; }
    public OpenCvSharp.Mat FilteredObjectsOutlineMat { get; set; }
    public OpenCvSharp.Mat DeOverlappedObjectsMat { get; set; }

    public OpenCvSharp.Mat FragmentPreviewMat { get; set; }

    public SegObjects Objs { get; set; }
    public IEnumerable<SegObject> FilterObjs { get; set; }

    public IEnumerable<SegObject> DeOverlap { get; set; }
    public Dictionary<int, RectangleF> CropRectangles { get; set; }

    /// <summary>Detected objects that were rejected when building the final segmentation layer.</summary>
    public IReadOnlyList<RectangleF> RejectedRectangles { get; set; } = Array.Empty<RectangleF>();

    /// <summary>Per-spot summaries collected while drawing the preview</summary>
    public IReadOnlyList<MasksHelper.SpotPreviewSummary> SpotPreviewSummaries { get; set; }
        = Array.Empty<MasksHelper.SpotPreviewSummary>();

    /// <summary>Per-spot details collected while drawing the preview</summary>
    public IReadOnlyList<MasksHelper.SpotPreviewDetail> SpotPreviewDetails { get; set; }
        = Array.Empty<MasksHelper.SpotPreviewDetail>();

    /// <summary>Convert linear cell indices to source-grid points</summary>
    public static FIVE.Geometry.Point[] CellMaskToPoints(int[] cellMaskIndices, int count, int gridW)
    {
        var points = new FIVE.Geometry.Point[count];
        for (int i = 0; i < count; i++)
        {
            int idx = cellMaskIndices[i];
            // Row-major index: with gridW 100, index 250 maps to (50, 2). Only the first count
            // entries of cellMaskIndices are read.
            points[i] = new FIVE.Geometry.Point(idx % gridW, idx / gridW);
        }
        return points;
    }

    /// <summary>
    /// Collect the rectangles of every object the detector found that the final segmentation
    /// rejected. Passing <paramref name="final"/> as the detected set yields nothing.
    /// </summary>
    /// <param name="detected">All objects returned by the extractor.</param>
    /// <param name="final">The objects that survived segmentation.</param>
    /// <param name="scaleX">Detector-to-preview scale horizontally.</param>
    /// <param name="scaleY">Detector-to-preview scale vertically.</param>
    internal static List<RectangleF> CollectRejectedRectangles(
         IEnumerable<SegObject> detected,
         IEnumerable<SegObject> final,
         double scaleX,
         double scaleY)
    {
        List<RectangleF> rejected = [];
        // A null detected set yields an empty list; a null final set counts every non-null
        // detected object as rejected.
        if (detected is null) return rejected;

        // Membership is by reference, so an equal-valued but distinct object in final does not
        // hide a detected one.
        HashSet<SegObject> keep = new(final ?? Enumerable.Empty<SegObject>(), ReferenceEqualityComparer.Instance);
        foreach (SegObject obj in detected)
        {
            if (obj is null || keep.Contains(obj)) continue;

            RectangleF r = obj.Rect;
            // The detector's Rect edges are inclusive, so one pixel is added to width and height
            // before scaling; a 10x10 pixel box at scale 4 becomes 44x44 preview units.
            rejected.Add(new RectangleF(
                (float)(r.Left * scaleX),
                (float)(r.Top * scaleY),
                (float)((r.Width + 1f) * scaleX),
                (float)((r.Height + 1f) * scaleY)));
        }
        return rejected;
    }

    /// <summary>Cell mask foreground bytes</summary>
    public byte[] CellForegroundMap { get; set; }

    /// <summary>Nuclear foreground bytes at the threshold map's resolution</summary>
    public byte[] NuclearForegroundMap { get; set; }

    /// <summary>Per-object region ownership. Null when it was not built</summary>
    public CellRegionOwnership Ownership { get; set; }

    /// <summary>Mask of the first spot layer</summary>
    public byte[] SpotForegroundMap { get; set; }

    /// Per-channel spot layers (detection colour + bounds gating)
    public IReadOnlyList<MasksHelper.SpotLayer> SpotLayers { get; set; }

    public int CWidth { get; private set; }

    public int CHeight { get; private set; }

    public int ForegroundMapWidth { get; set; }

    public int ForegroundMapHeight { get; set; }

    public SegmentationObjectEngine ObjectEngine { get; private set; }

    public bool UsedNeuralObjectSource => ObjectEngine == SegmentationObjectEngine.NeuralNetwork;

    public NuclearSplittingAlgorithm SplittingAlgorithm { get; private set; }

    public AdaptiveOtsuDiagnostics AdaptiveOtsu { get; private set; }

    /// <summary>
    /// Segment nuclei, spots and cell masks of one image and build the preview layers
    /// </summary>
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
        // A null cs gets a default settings object; any other missing input returns null instead
        // of a result.
        cs ??= new(false, true);
        if (Param is null || Wvps?.List is null || xI is null || CurrentWell is null || matPreThresh is null)
            return null;

        float Threshold = Param.Threshold;
        int MaxThreshold = Param.MaxThreshold;
        bool BGCorrect = Param.BGCorrect_Use;
        int BGRadius = (int)Param.BGRadius;
        float BGMinAbove = Param.BGMin_Above;
        Segmentation.ApplyBgMinAboveOverride(cs, ref BGMinAbove);

        // Output size comes from the pre-threshold image; when it is empty, the image metadata is
        // used, and a missing height falls back to the width.
        int FinalWidth = matPreThresh.Width > 0 ? matPreThresh.Width : Math.Max(1, xI.Width_Pixels);

        int FinalHeight = matPreThresh.Height > 0 ? matPreThresh.Height
            : (xI.Height_Pixels > 0 ? xI.Height_Pixels : FinalWidth);
        float _H_W_Ratio = cs.Height_Width_Ratio;
        int MinThreshold = cs.Min_Threshold;
        SegmentationObjectEngine engineRequested = Segmentation.ResolveObjectEngine(cs, xI);
        bool NeuralObjects = engineRequested == SegmentationObjectEngine.NeuralNetwork;
        bool DenseObjects = engineRequested == SegmentationObjectEngine.Dense;
        bool AdaptiveObjects = engineRequested == SegmentationObjectEngine.AdaptiveOtsu;
        NuclearSplittingAlgorithm splittingRequested = NuclearSplitting.Resolve(cs, xI);
        bool ShapeWatershedObjects = splittingRequested == NuclearSplittingAlgorithm.ShapeWatershed;
        int[] adaptiveClumps = null;
        // The rejected-box list exists only for engines that report rejections, so later code
        // tests it for null.
        List<RectangleF> adaptiveRejectedBoxes = AdaptiveObjects || ShapeWatershedObjects ? [] : null;
        bool hasSpot = cs.Spot_Detection_Wavelength > 0 && cs.Spot_Detection_Threshold > 0;
        int spotThresh = cs.Spot_Detection_Threshold;

        // A bin of zero would divide crop sizes and scales by zero later, so it falls back to 2.
        if (bin == 0)
            bin = 2;

        if (cs.MinAreaPixels <= 0)
            cs.MinAreaPixels = 10;

        if (cs.MaxAreaPixels <= 0)
            cs.MaxAreaPixels = 200;

        if (cs.CropSize == new Size(0, 0))
            cs.CropSize = new Size(128, 128);

        // MaxOverlapAllowed is floored at 0.001 so de-overlapping never runs with a zero or
        // negative tolerance.
        if (cs.MaxOverlapAllowed < 0.001)
            cs.MaxOverlapAllowed = 0.001f;

        BasicSegmentatioResults Obj = new()
        {
            ObjectEngine = engineRequested,
            SplittingAlgorithm = splittingRequested,
            Binning = bin,
            CombinedMat = matCombined?.Clone()
        };

        // Cell Mask comes first
        byte[] cellMapSource = BuildPreviewCellMaskForegroundMap(
            cs, Wvps, xI, CurrentWell, bin, out int cmw, out int cmh);
        if (cellMapSource is not null)
        {
            Obj.CellForegroundMap = cellMapSource;
            Obj.CWidth = cmw;
            Obj.CHeight = cmh;
        }

        DateTime dtSpots = DateTime.Now;
        // One bundled detection covers each spot-detecting channel
        List<ChannelThreshold> spotChannelSource = cs.Spot_Channels is not null
                    && cs.Spot_Channels.Any(c => c is not null && c.Wavelength > 0 && (c.Thresh > 0 || c.BgUse || c.RawCountMode))
            ? [.. cs.Spot_Channels.Where(c => c is not null && c.Wavelength > 0 && (c.Thresh > 0 || c.BgUse || c.RawCountMode))]
            : hasSpot
                ? [new ChannelThreshold
                    {
                        Wavelength = cs.Spot_Detection_Wavelength,
                        Thresh = spotThresh,
                        BgUse = cs.Spot_Bg_Use,
                        BgRadius = cs.Spot_BgRadius,
                        BgMinAbove = cs.Spot_Bg_MinAbove,
                        SpotMinAbove = 12,
                        MinArea = cs.Spot_Min_Area,
                        MaxArea = cs.Spot_Max_Area
                    }]
                : new List<ChannelThreshold>();
        if (spotChannelSource.Count > 0)
        {
            int spotBin = CropImageSettings.ResolveSpotBinFactor(cs.Spot_BinFactor, bin);
            List<MasksHelper.SpotLayer> spotLayers = new(spotChannelSource.Count);
            for (int ci = 0; ci < spotChannelSource.Count; ci++)
            {
                ChannelThreshold ch = spotChannelSource[ci];
                // Channel wavelengths are one-based in the settings, while display params and
                // images use zero-based indices.
                int chWvIdx = ch.Wavelength - 1;
                wvDisplayParam spotWvParam = Wvps?.List?.FirstOrDefault(p => p is not null
                    && p.wvIdx == chWvIdx);
                XDCE_Image spotImg = CurrentWell?.Images?.FirstOrDefault(t => t is not null
                    && t.wavelength == chWvIdx && t.FOV == xI.FOV && t.TimeSeriesOrder == xI.TimeSeriesOrder);
                // A channel without a matching display param or same-FOV, same-timepoint image is
                // skipped and gets no layer or colour slot.
                if (spotWvParam is null || spotImg is null) continue;

                byte[] scaleMap;
                IReadOnlyList<byte[]> scaleMaps = null;
                int spotMapWidth = 0;
                int spotMapHeight = 0;
                RawSpotMaps rawMaps = null;
                if (ch.RawCountMode)
                {
                    // Raw count mode needs the raw 16-bit pixels; if they cannot be read the
                    // channel is skipped.
                    if (!TryLoadPreviewIntensityPixels(spotImg, out ushort[] rawPixels, out int rawWidth, out int rawHeight)
                        || rawPixels is null || rawWidth <= 0 || rawHeight <= 0)
                        continue;
                    var cal = CropImageSettings.ReadPixelCalibration(spotImg.Parent);
                    rawMaps = SpotDetection.Build(rawPixels, rawWidth, rawHeight, spotBin,
                        cal.Item1, ch, spotWvParam);
                    scaleMaps = rawMaps.Passes;
                    // The last pass map is used as the layer's main map.
                    scaleMap = scaleMaps[^1];
                    spotMapWidth = rawMaps.Width;
                    spotMapHeight = rawMaps.Height;
                }
                else if (ch.TryGetBackgroundPasses(out int smallPass, out int largePass))
                {
                    // Small pass first, large pass last, so maps[^1] is the large-radius map; all
                    // passes share one width and height.
                    int[] passes = [smallPass, largePass];
                    List<byte[]> maps = new(passes.Length);
                    foreach (int pass in passes)
                    {
                        // Each pass copies the channel, forcing background correction at the pass radius
                        ChannelThreshold pc = new()
                        {
                            Wavelength = ch.Wavelength,
                            ThresholdRaw = ch.ThresholdRaw,
                            Thresh = ch.Thresh,
                            MaxThresh = ch.MaxThresh,
                            BgUse = true,
                            BgRadius = pass,
                            BgMinAbove = ch.BgMinAbove,
                            SpotMinAbove = ch.EffectiveSpotMinAbove,
                            Combine = ch.Combine,
                            Name = ch.Name,
                            MinArea = ch.MinArea,
                            MaxArea = ch.MaxArea,
                            SpotCompartments = ch.SpotCompartments,
                            DenseSpots = ch.DenseSpots
                        };
                        byte[] passMap = Segmentation.BuildSpotChannelForegroundMap(
                            cs, spotImg, spotWvParam, pc, spotBin, null,
                            out spotMapWidth, out spotMapHeight);
                        maps.Add(passMap);
                    }
                    scaleMaps = maps;
                    scaleMap = maps[^1];
                }
                else
                {
                    scaleMap = Segmentation.BuildSpotChannelForegroundMap(
                        cs, spotImg, spotWvParam, ch, spotBin, null,
                        out spotMapWidth, out spotMapHeight);
                }
                // Only channels with any foreground become a layer
                if (scaleMaps is not null ? scaleMaps.Any(scale => ContainsNonZero(scale, spotMapWidth * spotMapHeight))
                        : ContainsNonZero(scaleMap, spotMapWidth * spotMapHeight))
                {
                    // The layer works on a copy of the map
                    scaleMap = (byte[])scaleMap.Clone();
                    var (sR, sG, sB) = SpotColorStore.RgbForIndex(ci);
                    // Colour is chosen by the channel's position in the source list, and Scalar
                    // takes BGR order.
                    Scalar slotColour = new(sB, sG, sR);
                    int layerMinArea = cs.ResolveSpotMinArea(ch.MinArea);
                    // Without a channel maximum, the settings maximum is used, never below the
                    // layer minimum.
                    int layerMaxArea = ch.MaxArea > 0 ? ch.MaxArea : Math.Max(layerMinArea, cs.Spot_Max_Area);
                    string spotName = string.IsNullOrWhiteSpace(ch.Name) ? "Spots" : ch.Name.Trim();
                    ushort[] layerPixels = null; int layerWidth = 0, layerHeight = 0;
                    if (TryLoadPreviewIntensityPixels(spotImg, out ushort[] loadedPx, out int loadedW, out int loadedH))
                    { layerPixels = loadedPx; layerWidth = loadedW; layerHeight = loadedH; }
                    var (layerPxUm, layerPyUm) = CropImageSettings.ReadPixelCalibration(spotImg.Parent);
                    HessianSpotFilter layerHessian = ch.HessianFilter
                        ? HessianSpotFilter.Create(layerPixels, layerWidth, layerHeight,
                            spotMapWidth, spotMapHeight, layerPxUm, layerPyUm, ch.HessianStrength)
                        : null;
                    spotLayers.Add(new MasksHelper.SpotLayer(
                        scaleMap, layerMinArea, layerMaxArea, slotColour, spotName, ch.Wavelength,
                        SpotCompartmentScopes.ForRun(
                            ch.SpotCompartments, cs.Extended_Enabled), ch.DenseSpots, layerPixels, layerWidth, layerHeight, scaleMaps,
                            layerHessian,
                            ch.DenseSpots ? (rawMaps is not null ? Math.Max(1, (int)Math.Round(rawMaps.ThresholdCounts))
                                    : Segmentation.SpotSplitProminence(spotWvParam, ch)) : 0,
                            rawMaps is not null ? null : Segmentation.CreateSpotSeedGrowth(spotWvParam, ch),
                            spotBin == Math.Max(1, bin) ? null
                                : new SpotGrid(spotMapWidth, spotMapHeight, Math.Max(1, bin) / spotBin),
                            // Raw channels carry their own splitter and outline onto the layer
                            rawMaps?.Splitter, rawMaps?.Outline));
                }
            }
            if (spotLayers.Count > 0)
            {
                Obj.SpotLayers = spotLayers;
                // The first layer's map is also exposed alone for callers expecting one spot mask.
                Obj.SpotForegroundMap = spotLayers[0].Map;
            }
        }
        Obj.SpotsTime = (DateTime.Now - dtSpots).TotalMilliseconds;

        int DenseNucleiBackgroundCorrectionPercent = Segmentation.ResolveDenseNucleiBackgroundCorrectionPercent(cs);
        int ResolvedDenseNucleiEdgeDelta = Segmentation.ResolveDenseNucleiEdgeDelta(cs, (int)BGMinAbove);
        int ResolvedDenseNucleiCoreDelta = Segmentation.ResolveDenseNucleiCoreDelta(cs, ResolvedDenseNucleiEdgeDelta);
        //   Derive low/high clip ends from the Brightness settings. Low is
        //   Brightness_Low; high is the highest 16-bit value that still maps
        //   to white.
        ushort brightnessLow = (ushort)Math.Clamp((int)Param.Brightness_Low, 0, ushort.MaxValue - 1);
        // High clip end is 65535 divided by Brightness, floored at 0.0001 to avoid division by
        // zero and kept above the low end; Brightness 2 gives 32767.
        ushort brightnessHigh = (ushort)Math.Clamp(
            ushort.MaxValue / Math.Max(0.0001f, Param.Brightness),
            brightnessLow + 1, ushort.MaxValue);
        // Neural engines skip the 16-bit threshold image; otherwise it is built only when the
        // settings and wavelengths allow.
        Mat thresholdImage =
            NeuralObjects || !Segmentation.CanUse16BitNuclearThreshold(cs, Wvps)
                ? null
                : DrawingUtils.GetAdjustedImageGray16Mat(xI, brightnessLow, brightnessHigh);
        try
        {
            // With clipping after thresholding off, a validity mask is used during thresholding
            // instead; the two paths never both run.
            bool postThreshClips = !cs.ClipPostThresh;
            byte[] cellMaskForEval = null;
            if (thresholdImage is not null && !thresholdImage.Empty() && postThreshClips)
            {
                byte[] clippedNeuronsOverride = null;
                cellMaskForEval = DrawingUtils.BuildClippingValidityMask(thresholdImage.Width, thresholdImage.Height, Wvps, CurrentWell, xI, ref clippedNeuronsOverride);
            }

            Mat sourceImage = thresholdImage is not null && !thresholdImage.Empty()
                ? thresholdImage
                : matPreThresh;
            byte[] adaptiveExternalBackground = null;
            ThreshImage ImgToSeg;
            if (AdaptiveObjects)
            {
                adaptiveExternalBackground = SegmentationUtils.BuildAdaptiveOtsuForeground(
                    cs, xI, bin,
                    null,
                    0,
                    0,
                    out AdaptiveOtsuDiagnostics adaptive,
                    adaptiveRejectedBoxes,
                    null,
                    null,
                    value => adaptiveClumps = value,
                    brightnessLow,
                    brightnessHigh);
                Obj.AdaptiveOtsu = adaptive;
            }

            ImgToSeg = new ThreshImage(
                    sourceImage,
                    Threshold,
                    BGRadius,
                    BGMinAbove,
                    MinThreshold,
                    BGCorrect,
                    true,
                    bin,
                    false,
                    1,
                    cs.UseFillCloseEllipses,
                    MaxThreshold,
                    DenseObjects,
                    ResolvedDenseNucleiEdgeDelta,
                    ResolvedDenseNucleiCoreDelta,
                    DenseNucleiBackgroundCorrectionPercent,
                    cs.MinAreaPixels,
                    cs.MaxAreaPixels,
                    cellMaskForEval,
                    adaptiveExternalBackground);
            // Adaptive Otsu with legacy dense splitting splits here, before clipping and the
            // general splitting step.
            if (AdaptiveObjects && splittingRequested == NuclearSplittingAlgorithm.LegacyDense)
                ImgToSeg.SplitUsingIntensityCenters(cs, sourceImage, BGRadius,
                    ResolvedDenseNucleiEdgeDelta, ResolvedDenseNucleiCoreDelta, cellMaskForEval,
                    true);

            if (cs.ClipPostThresh)
            {
                byte[] clippedNeuronsOverride = null;
                Segmentation.ApplyPostThresholdClipping(ImgToSeg, matPreThresh,
                    Wvps, CurrentWell, xI, ref clippedNeuronsOverride, bin);
            }

            int[] nuclearSeedLabels = ImgToSeg.ApplyPostThresholdSplitting(
                cs, splittingRequested, sourceImage, BGRadius,
                ResolvedDenseNucleiEdgeDelta, ResolvedDenseNucleiCoreDelta,
                cellMaskForEval, adaptiveClumps,
                adaptiveRejectedBoxes);

            DateTime dtMid = DateTime.Now;
            if (NeuralObjects)
            {
                NeuralObjectSegmentation.Result neural = NeuralObjectSegmentation.Run(matPreThresh, cs, xI, bin, false);
                Obj.Objs = neural.Objects;
                Obj.NuclearForegroundMap = neural.ForegroundMap;
                Obj.ForegroundMapWidth = neural.Width;
                Obj.ForegroundMapHeight = neural.Height;
                // The neural branch replaces any existing post-threshold image, disposing it
                // first.
                Obj.PostThreshMat?.Dispose();
                Obj.PostThreshMat = MakeThreshImage
                    ? MasksHelper.DrawMaskMat(Obj.Objs, neural.Width, neural.Height, FinalWidth, FinalHeight, 0, false)
                    : null;
            }
            else
            {
                Obj.Objs = FlushManager.SegExtractor.ExtractParallel(ImgToSeg, xI, resolutionThreshold: 1f);
                if (nuclearSeedLabels is not null)
                    SegmentationUtils.MarkShapeSplitObjects(Obj.Objs, nuclearSeedLabels,
                        ImgToSeg.Width, splittingRequested,
                        AdaptiveObjects && splittingRequested == NuclearSplittingAlgorithm.ShapeWatershed);
                ImgToSeg.ApplyDenseOrigin(Obj.Objs);

                // Retry once with adjusted parameters when nothing was found
                if (Obj.Objs.Count == 0 && !AdaptiveObjects)
                {
                    SegmentationUtils.EmptyObjectRetryParameters adjusted = SegmentationUtils
                        .ResolveEmptyObjectRetry(Threshold, BGRadius, MinThreshold);
                    int retryDenseEdgeDelta = Segmentation.ResolveDenseNucleiEdgeDelta(
                        cs, adjusted.BackgroundMinAbove);
                    int retryDenseCoreDelta = Segmentation.ResolveDenseNucleiCoreDelta(
                        cs, retryDenseEdgeDelta);
                    ImgToSeg = new ThreshImage(
                        sourceImage,
                        adjusted.Threshold,
                        adjusted.BackgroundRadius,
                        adjusted.BackgroundMinAbove,
                        adjusted.MinimumThreshold,
                        BGCorrect,
                        true,
                        bin,
                        false,
                        1,
                        cs.UseFillCloseEllipses,
                        MaxThreshold,
                        DenseObjects,
                        retryDenseEdgeDelta,
                        retryDenseCoreDelta,
                        DenseNucleiBackgroundCorrectionPercent,
                        cs.MinAreaPixels,
                        cs.MaxAreaPixels,
                        cellMaskForEval,
                        null);
                    if (cs.ClipPostThresh)
                    {
                        byte[] clippedNeuronsOverride = null;
                        Segmentation.ApplyPostThresholdClipping(ImgToSeg, matPreThresh,
                            Wvps, CurrentWell, xI, ref clippedNeuronsOverride, bin);
                    }
                    adaptiveRejectedBoxes?.Clear();
                    nuclearSeedLabels = ImgToSeg.ApplyPostThresholdSplitting(
                        cs, splittingRequested, sourceImage,
                        adjusted.BackgroundRadius,
                        retryDenseEdgeDelta, retryDenseCoreDelta, cellMaskForEval, null,
                        adaptiveRejectedBoxes);
                    Obj.Objs = FlushManager.SegExtractor.ExtractParallel(ImgToSeg, xI, resolutionThreshold: 1f);
                    if (nuclearSeedLabels is not null)
                        SegmentationUtils.MarkShapeSplitObjects(Obj.Objs, nuclearSeedLabels,
                            ImgToSeg.Width, splittingRequested, false);
                    ImgToSeg.ApplyDenseOrigin(Obj.Objs);
                }

                // The nuclear map, its width and height are set from the final threshold image, so
                // after a retry they match the retried objects.
                Obj.NuclearForegroundMap = ImgToSeg.ThreshTable;
                Obj.ForegroundMapWidth = ImgToSeg.Size.Width;
                Obj.ForegroundMapHeight = ImgToSeg.Size.Height;
            }
            Obj.ObjTime = (DateTime.Now - dtMid).TotalMilliseconds;
            if (!NeuralObjects)
                Obj.PostThreshMat = MakeThreshImage ? ImgToSeg.PostThreshMat.Clone() : Obj.PostThreshMat;

            Obj.ThreshTime = (DateTime.Now - dtMid).TotalMilliseconds;
            Obj.ObjTime = (DateTime.Now - dtMid).TotalMilliseconds;

            dtMid = DateTime.Now;

            // The crop size is divided by the binning because objects live on the binned grid; 128
            // at bin 4 gives 32.
            Size BinnedCropSize = new(cs.CropSize.Width / bin, cs.CropSize.Height / bin);

            // Apply the area, ratio and fill bounds to the extracted objects
            IEnumerable<SegObject> exportEligibleObjects = SegmentationUtils.SelectExportEligibleObjects(
                Obj.Objs,
                cs.MinAreaPixels,
                cs.MaxAreaPixels,
                _H_W_Ratio,
                NeuralObjects,
                cs.Min_Nuclei_Fill);

            Obj.FilterObjs = exportEligibleObjects;

            Obj.FilteredObjectsMat = MakeObjectImage
                ? MasksHelper.DrawMaskMat(Obj.FilterObjs, ImgToSeg.Size.Width, ImgToSeg.Size.Height, FinalWidth, FinalHeight, 0, true)
                : null;
            Obj.FilteredObjectsOutlineMat = MakeObjectImage
                ? MasksHelper.DrawObjectsOutlinesMat(Obj.FilterObjs, ImgToSeg.Size.Width, ImgToSeg.Size.Height, FinalWidth, FinalHeight)
                : null;
            // Dense objects, a single object, or a disabled setting keep every filtered object
            // uncropped by overlap.
            if (!removeOverlappingCrops
                || DenseObjects
                || Obj.FilterObjs.Count() == 1)
            {
                Obj.DeOverlap = Obj.FilterObjs;
            }
            else
            {
                Obj.DeOverlap = SegObjects.DeOverlap(Obj.FilterObjs,
                                                     cs.MaxOverlapAllowed,
                                                     BinnedCropSize);
            }
            DateTime dtOwnership = DateTime.Now;
            if (cs.Extended_Enabled || SpotCompartmentScopes.AnyBounding(cs)
                || SegmentationMaskAdjustments.RequiresAdjustedCompartments(cs))
            {
                // Renumber the objects before building ownership
                long ownershipStart = Stopwatch.GetTimestamp();
                // IDs are renumbered from zero before ownership is built, since ownership is
                // looked up per object.
                List<SegObject> adjOwnedLive = [.. Obj.DeOverlap];
                for (int i = 0; i < adjOwnedLive.Count; i++)
                    adjOwnedLive[i].ObjID = i;
                Obj.DeOverlap = adjOwnedLive;
                (double adjPxUm, double adjPyUm) = CropImageSettings.ReadPixelCalibration(xI.Parent);
                Obj.Ownership = CellRegionOwnership.BuildWhenEnabled(
                    adjOwnedLive, ImgToSeg.Size.Width, ImgToSeg.Size.Height, FinalWidth, FinalHeight, cs,
                    Obj.CellForegroundMap, adjPxUm, adjPyUm);
                // Apply the adjusted primary masks
                if (SegmentationMaskAdjustments.RequiresAdjustedCompartments(cs))
                {
                    foreach (SegObject adjObjL in adjOwnedLive)
                        adjObjL.SetAdjustedPrimaryMask(
                            Obj.Ownership.ForObject(adjObjL).Pixels[1],
                            ImgToSeg.Size.Width, ImgToSeg.Size.Height);
                }
                Obj.OwnershipTime = Stopwatch.GetElapsedTime(ownershipStart).TotalMilliseconds;
            }

            List<MasksHelper.SpotPreviewSummary> spotPreviewSummaries = [];
            List<MasksHelper.SpotPreviewDetail> spotPreviewDetails = [];
            Obj.DeOverlappedObjectsMat = MakeRectBitmap
            ? MasksHelper.DrawMaskWithSizeMat(
                Obj.DeOverlap,
                cs.Seg_Collar_Pixels,
                ImgToSeg.Size.Width,
                ImgToSeg.Size.Height,
                FinalWidth,
                FinalHeight,
                maskSize: BinnedCropSize,
                matCombinedFluorescence: Obj.CombinedMat,
                cellMask: Obj.CellForegroundMap,
                spotForegroundMap: Obj.SpotForegroundMap,
                spotMinArea: cs.Spot_Min_Area,
                spotMaxArea: cs.Spot_Max_Area,
                bakeCropRectangles: bakeCropRectangles,
                spotLayers: Obj.SpotLayers,
                spotSummariesTarget: spotPreviewSummaries,
                spotDetailTarget: spotPreviewDetails,
                ownership: Obj.Ownership)
            : null;

            Obj.SpotPreviewSummaries = spotPreviewSummaries;
            Obj.SpotPreviewDetails = spotPreviewDetails;

            if (Obj.SpotForegroundMap is not null)
                Obj.SpotsTime += (DateTime.Now - dtOwnership).TotalMilliseconds;

            // Renumber the final objects
            List<SegObject> finalOwnedObjects = [.. Obj.DeOverlap];
            for (int i = 0; i < finalOwnedObjects.Count; i++)
                finalOwnedObjects[i].ObjID = i;
            Obj.DeOverlap = finalOwnedObjects;

            // Scales map binned object coordinates to preview pixels; width is floored at 1 to
            // avoid division by zero.
            double previewScaleX = (double)FinalWidth / Math.Max(1, ImgToSeg.Size.Width);
            double previewScaleY = (double)FinalHeight / Math.Max(1, ImgToSeg.Size.Height);
            List<RectangleF> rejectedRectangles = [.. CollectRejectedRectangles(
                Obj.Objs, finalOwnedObjects, previewScaleX, previewScaleY)];

            // Boxes the segmenter rejected, scaled to preview coordinates
            if (adaptiveRejectedBoxes is not null)
            {
                foreach (RectangleF adaptiveRejectedBox in adaptiveRejectedBoxes)
                {
                    rejectedRectangles.Add(new RectangleF(
                        (float)(adaptiveRejectedBox.X * previewScaleX),
                        (float)(adaptiveRejectedBox.Y * previewScaleY),
                        (float)(adaptiveRejectedBox.Width * previewScaleX),
                        (float)(adaptiveRejectedBox.Height * previewScaleY)));
                }
            }
            Obj.RejectedRectangles = rejectedRectangles;

            Obj.CropRectangles = Obj.DeOverlap.ToDictionary(
                k => k.ObjID,
                x => x.CropRectScaled(
                    cs.CropSize.Width,
                    cs.CropSize.Height,
                    previewScaleX,
                    previewScaleY,
                    FinalWidth,
                    FinalHeight));

            Obj.RegionsTime = (DateTime.Now - dtMid).TotalMilliseconds;
            return Obj;
        }
        finally
        {
            // The 16-bit threshold image is owned here and disposed on every exit, including
            // exceptions.
            thresholdImage?.Dispose();
        }
    }

    /// <summary>Copy the raw 16-bit intensities of an image; false when it cannot be read</summary>
    private static unsafe bool TryLoadPreviewIntensityPixels(XDCE_Image image, out ushort[] pixels, out int width, out int height)
    {
        pixels = null;
        width = 0;
        height = 0;
        if (image is null) return false;

        HybridCache.UnmanagedArray parallelArray = null;
        try
        {
            parallelArray = CoreLogic.ProccessUnmanagedArray(new FileInfo(DrawingUtils.AdjustImagePath(image)));
            // A null or zero pointer, or a non-positive size, means nothing to read.
            if (parallelArray is null || (nint)parallelArray.Ptr == 0 || parallelArray.Width <= 0 || parallelArray.Height <= 0)
                return false;
            width = parallelArray.Width;
            height = parallelArray.Height;
            // checked makes a too-large image throw, which the catch turns into a false return.
            int count = checked(width * height);
            int bytes = checked(count * sizeof(ushort));
            pixels = GC.AllocateUninitializedArray<ushort>(count, false);
            fixed (ushort* dst = pixels)
            {
                Buffer.MemoryCopy((void*)parallelArray.Ptr, dst, bytes, bytes);
            }
            return true;
        }
        catch { pixels = null; width = 0; height = 0; return false; }
        finally { parallelArray?.Dispose(); }
    }

    /// <summary>
    /// Cell mask channels from the settings, with legacy settings as a one-channel
    /// fallback
    /// </summary>
    internal static IReadOnlyList<ChannelThreshold> ResolvePreviewCellMaskChannels(CropImageSettings cs)
    {
        // A channel counts only with a positive wavelength and either a threshold or background
        // correction.
        var scoped = cs?.Cell_Mask_Channels?.Where(ch => ch is not null && ch.Wavelength > 0
            && (ch.Thresh > 0 || ch.BgUse)).ToList();
        if (scoped is not null && scoped.Count > 0) return scoped;
        return cs is null || cs.Cell_Mask_Wavelength <= 0
            || (cs.Cell_Mask_Thresh <= 0 && !cs.Cell_Mask_Bg_Use)
            ? Array.Empty<ChannelThreshold>()
            : [new ChannelThreshold
            {
                Wavelength = cs.Cell_Mask_Wavelength,
                ThresholdRaw = cs.Cell_Mask_Threshold ?? "",
                Thresh = cs.Cell_Mask_Thresh,
                BgUse = cs.Cell_Mask_Bg_Use,
                BgRadius = cs.Cell_Mask_bgRadius,
                BgMinAbove = cs.Cell_Mask_Bg_MinAbove
            }];
    }

    /// <summary>
    /// Compute the cell mask foreground at the preview binning. Channels of matching
    /// size are merged by their combine operation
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
        IReadOnlyList<ChannelThreshold> lacunaeChannels = ResolvePreviewCellMaskChannels(cs);
        if (lacunaeChannels.Count == 0 || wvps?.List is null
            || xI is null || currentWell?.Images is null)
            return null;

        byte[] combined = null;
        foreach (ChannelThreshold ch in lacunaeChannels)
        {
            int chWvIdx = ch.Wavelength - 1;
            wvDisplayParam wvParam = wvps.List.FirstOrDefault(
                p => p is not null && p.wvIdx == chWvIdx);
            XDCE_Image img = currentWell.Images.FirstOrDefault(t => t is not null
                && t.wavelength == chWvIdx && t.FOV == xI.FOV && t.TimeSeriesOrder == xI.TimeSeriesOrder);
            if (wvParam is null || img is null) continue;

            int channelWidth, channelHeight;
            byte[] channel = Segmentation.BuildChannelForegroundMap(cs, img, wvParam,
                ch, bin, null, out channelWidth, out channelHeight);
            if (combined is null)
            {
                combined = (byte[])channel.Clone();
                width = channelWidth;
                height = channelHeight;
            }
            else if (channelWidth == width && channelHeight == height)
            {
                ForegroundCombineOp op = ch.CombineOp;
                // ExceptChannel is treated as And here.
                if (op == ForegroundCombineOp.ExceptChannel) op = ForegroundCombineOp.And;
                CombineBytesInPlace(combined, channel, combined.Length, op, forceCanvas: true, cheap: true);
            }
        }
        return combined;
    }

    public static void DebugShowImages(Mat matPreThresh, Mat matClipped, Mat matPostThresh, string title = "Debug")
    {
        DebugImageViewer.Show(title,
            ("PreThresh (Segmentation Input)", matPreThresh),
            ("Clipped (Display Only)", matClipped),
            ("PostThresh", matPostThresh));
    }

    public static BasicSegmentatioResults BasicSegmentation(CropImageSettings cs,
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
        cs ??= new(false, true);
        if (wvPs?.List is null || xI is null || CurrentWell is null || ImgQueue is null)
            return null;

        IEnumerable<wvDisplayParam> wavsToAnal = wvPs.List.Where(x => x is not null && x.ObjectAnalysis);

        // Without any wavelength marked for object analysis there is no threshold source, so null
        // is returned.
        if (wavsToAnal.Count() <= 0)
            return null;

        var param = wavsToAnal.First();

        Mat wholeWell = null;
        // The combined whole-well image is only built when segmentation is not just for region
        // assignment.
        if (cs.OnlyForRegionAssignment is false)
            wholeWell = ImgQueue.CombinedBMAPMat(CurrentWell, xI, wvPs).Item1;

        Mat matPreThresh = Segmentation.ResolveObjectEngine(cs, xI) == SegmentationObjectEngine.NeuralNetwork
            ? NeuralObjectSegmentation.LoadFixedInferenceSource(xI, cs)
            : DrawingUtils.GetAdjustedImageMat(xI, param.Brightness, Save8Bit: true);

        ClippingConfig cfg = wvPs.ClipConfig ?? new ClippingConfig();
        bool hasPosClip = cfg.Enabled && (cfg.NegativeClip_WavelengthIndex >= 0 || cfg.PositiveClip_WavelengthIndex >= 0);
        bool hasOnnxClip = cfg.OnnxClip_Enabled;

        // Pre-threshold clipping runs only when post-threshold clipping is off and some clip
        // source is enabled.
        if (!cs.ClipPostThresh && (hasPosClip || hasOnnxClip))
            matPreThresh = DrawingUtils.ClipChannels(matPreThresh, wvPs, CurrentWell, xI);

        BasicSegmentatioResults blc = BasicSegmentation(
        cs,
        param,
        wvPs,
        xI,
        CurrentWell,
        matPreThresh,
        wholeWell,
        bin,
        MakeThreshImage,
        MakeObjectImage,
        MakeRectBitmap,
            actuallyAssign,
            bakeCropRectangles: bakeCropRectangles,
            removeOverlappingCrops: removeOverlappingCrops);

        // Both mats are owned here; the result keeps its own clone of the combined image.
        matPreThresh?.Dispose();
        wholeWell?.Dispose();

        return blc;
    }

    /// <summary>
    /// Calculates the degeneration index for an image.
    /// </summary>
    public static BasicSegmentatioResults DegenerationIndex(CropImageSettings cs,
        wvDisplayParam wvParam,
        XDCE_Image xI,
        Mat matPreThresh,
        Mat matCombined,
        int bin = 4,
        bool MakeThreshImage = false,
        bool MakeObjectImage = false,
        bool MakeRectBitmap = false,
        bool actuallyAssign = true,
        wvDisplayParams wvParams = null,
        XDCE_ImageGroup currentWell = null,
        byte[] onnxMask = null)
    {
        cs ??= new();
        // When cancellation is pending, an empty result with only binning and the combined image
        // is returned; later checks return a partly filled result.
        if (Segmentation.CancellationPending)
            return new BasicSegmentatioResults { Binning = bin, CombinedMat = matCombined?.Clone() };
        // Gets route and parameters for segmentation
        float Threshold = wvParam.Threshold;
        int MaxThreshold = wvParam.MaxThreshold;
        bool BGCorrect = wvParam.BGCorrect_Use;
        int BGRadius = (int)wvParam.BGRadius;
        float BGMinAbove = wvParam.BGMin_Above;
        Segmentation.ApplyBgMinAboveOverride(cs, ref BGMinAbove);
        int MinThreshold = cs.Min_Threshold;

        if (bin == 0)
            bin = 2;

        int FinalWidth = matPreThresh.Width > 0 ? matPreThresh.Width : Math.Max(1, xI.Width_Pixels);

        int FinalHeight = matPreThresh.Height > 0 ? matPreThresh.Height
            : (xI.Height_Pixels > 0 ? xI.Height_Pixels : FinalWidth);

        if (cs.DI_Fragmented_CompactnessThresh <= 0)
            cs.DI_Fragmented_CompactnessThresh = 0.3D;

        if (cs.DI_MinPerimeterDensity <= 0)
            cs.DI_MinPerimeterDensity = 0.4D;

        if (cs.DI_Max_Area_Bounding <= 0)
            cs.DI_Max_Area_Bounding = 5000;

        if (cs.DI_Slice_ModulusFactor_PreBin <= 0)
            cs.DI_Slice_ModulusFactor_PreBin = 64;

        BasicSegmentatioResults Obj = new()
        {
            Binning = bin,
            CombinedMat = matCombined?.Clone()
        };

        DateTime dtNucFinished = DateTime.Now;

        // The slice modulus is set on a static of ThreshImage, so it affects other uses of that
        // type; 64 at bin 4 gives 16, floored at 1.
        ThreshImage.Slice_ModulusFactor = Math.Max(1, cs.DI_Slice_ModulusFactor_PreBin / bin);

        //   Derive clip ends from Brightness_Low / Brightness, same
        //   derivation as BasicSegmentation().
        ushort DefBrightnessLow = (ushort)Math.Clamp((int)wvParam.Brightness_Low, 0, ushort.MaxValue - 1);
        ushort DefBrightnessHigh = (ushort)Math.Clamp(
            ushort.MaxValue / Math.Max(0.0001f, wvParam.Brightness),
            DefBrightnessLow + 1, ushort.MaxValue);
        using Mat thresholdImage = Segmentation.CanUse16BitNuclearThreshold(cs, wvParams)
            ? DrawingUtils.GetAdjustedImageGray16Mat(xI, DefBrightnessLow, DefBrightnessHigh)
            : null;
        byte[] clippingValidity = null;
        bool postThreshClips = !cs.ClipPostThresh;
        if (thresholdImage is not null && !thresholdImage.Empty() && postThreshClips)
        {
            clippingValidity = DrawingUtils.BuildClippingValidityMask(
                thresholdImage.Width, thresholdImage.Height, wvParams, currentWell, xI, ref onnxMask);
        }

        ThreshImage ImgToSeg = new(
                thresholdImage is not null && !thresholdImage.Empty() ? thresholdImage : matPreThresh,
                Threshold,
                BGRadius,
                BGMinAbove,
                MinThreshold,
                BGCorrect,
                true,
                bin,
                true,
                1,
                cs.UseFillCloseEllipses,
                MaxThreshold,
                false, 20, 43, 100, 60, 1600, clippingValidity);
        if (cs.ClipPostThresh)
        {
            Segmentation.ApplyPostThresholdClipping(ImgToSeg, matPreThresh,
                wvParams, currentWell, xI, ref onnxMask, bin);
        }
        if (Segmentation.CancellationPending)
            return Obj;
        Obj.PostThreshMat = MakeThreshImage ? ImgToSeg.PostThreshMat.Clone() : null;
        Obj.ThreshTime = (DateTime.Now - dtNucFinished).TotalMilliseconds;

        dtNucFinished = DateTime.Now;

        Obj.Objs = FlushManager.SegExtractor.ExtractParallel(ImgToSeg, xI, resolutionThreshold: 0.3f);
        if (Segmentation.CancellationPending)
            return Obj;

        Obj.ObjTime = (DateTime.Now - dtNucFinished).TotalMilliseconds;

        // get filtered list of segobjects
        dtNucFinished = DateTime.Now;

        // Objects with almost no perimeter density are dropped before scoring.
        Obj.FilterObjs = Obj.Objs.Where(o => o.m_PerimeterDensity > 0.0002);

        Obj.FilteredObjectsMat = MakeObjectImage
            ? MasksHelper.DrawMaskMat(Obj.FilterObjs, ImgToSeg.Size.Width, ImgToSeg.Size.Height, FinalWidth, FinalHeight, 0, true)
            : null;

        Obj.FilteredObjectsOutlineMat = MakeObjectImage
            ? MasksHelper.DrawObjectsOutlinesMat(Obj.FilterObjs, ImgToSeg.Size.Width, ImgToSeg.Size.Height, FinalWidth, FinalHeight)
            : null;

        Obj.RegionsTime = (DateTime.Now - dtNucFinished).TotalMilliseconds;

        // Get Degeneration Index
        dtNucFinished = DateTime.Now;
        double faa = 0;
        double taa = 0;

        double perimeterDensityThresh = cs.DI_MinPerimeterDensity;
        double maxAreaStdSwitch = cs.DI_Max_Area_Bounding;
        double compactnessThresh = cs.DI_Fragmented_CompactnessThresh;
        bool bDrawOutline = MakeObjectImage;

        foreach (SegObject obj in Obj.FilterObjs)
        {
            if (Segmentation.CancellationPending)
                return Obj;

            // Objects below the perimeter-density floor or above the bounding-area cap are
            // outlined purple and left out of both totals.
            int Area = obj.m_Area_Pixels;
            if (obj.m_PerimeterDensity < perimeterDensityThresh)
            {
                if (bDrawOutline)
                    obj.DisplayColor = FIVE.Geometry.Scalar.Purple;

                continue;
            }
            if (obj.Area_Bounding > maxAreaStdSwitch)
            {
                if (bDrawOutline)
                    obj.DisplayColor = FIVE.Geometry.Scalar.Purple;

                continue;
            }
            // Every scored object adds to the total area; those above the compactness threshold
            // also add to the fragmented area and are red, the rest light green.
            taa += Area;

            if (obj.m_Compactness > compactnessThresh)
            {
                faa += Area;
                if (bDrawOutline)
                    obj.DisplayColor = FIVE.Geometry.Scalar.Red;
                continue;
            }

            if (bDrawOutline)
                obj.DisplayColor = FIVE.Geometry.Scalar.LightGreen;
        }

        Obj.FAA = faa;
        Obj.TAA = taa;
        // The index is derived from the fragmented and total areas kept on the result.
        Obj.DI = DORNEVIA.Seg.DegenerationIndex.Calculate(Obj.FAA, Obj.TAA);
        Obj.FragmentPreviewMat = MakeObjectImage
           ? MasksHelper.DrawObjectsOutlinesMat(Obj.FilterObjs, ImgToSeg.Size.Width, ImgToSeg.Size.Height, FinalWidth, FinalHeight)
           : null;

        Obj.FragmentTime = (DateTime.Now - dtNucFinished).TotalMilliseconds;

        return Obj;
    }
}
