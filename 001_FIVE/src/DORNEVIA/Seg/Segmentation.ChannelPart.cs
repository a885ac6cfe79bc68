/*
 * Segments one field image for one channel and commits the measured objects to the field's output
 * buffer. It loads raw pixels for every displayed wavelength, builds the 8-bit composite and an
 * optional 16-bit leveled source, and thresholds nuclei with the resolved object engine (dense,
 * adaptive Otsu, neural network or the default threshold path), followed by optional clipping and
 * splitting. Cell-body masks and spot groups are built before thresholding and handed, with the
 * threshold image, to a shared PartRun and PassRun that parallel workers read while measuring
 * objects. After measurement, failed objects are dropped and renumbered, a pass is appended to
 * fieldOutput, and result rows, de-overlapped region objects and encoded, optionally classified,
 * crops are attached to that pass as the settings allow. Cancellation is polled between stages and
 * ends the call early, and finally blocks release the composite Mats on every exit path.
 */
using CoreImageLoader;
using FIVE;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using FuzzySharp;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Size = FIVE.Geometry.Size;
using Scalar = OpenCvSharp.Scalar;
using FOVtoRaftID = FIVE.FOVtoRaftID;

namespace DORNEVIA.Seg;

public static partial class Segmentation
{
    /// <summary>
    /// Settings must be non-null, because it is dereferenced with the null-forgiving operator
    /// before any other use. When CountObjects is false the field is thresholded but nothing is
    /// measured and no pass reaches fieldOutput. Failures in the empty-object retry, raft
    /// calibration and crop stages are recorded in Results.Problems and do not stop the batch.
    /// </summary>
    static void Segmentation_Part(SegResults Results, FieldCommitBuffer fieldOutput, XDCE_Image xI, XDCE_ImageGroup CurrentWell, ThreadLocal<ACFProfileExtractor> extractorLocal, INCELL_WV_Notes wvNotes, wvDisplayParam wvparam, string ChannelName, int ThreshBinning = 2, bool CountObjects = true, string RaftID = "", CropImageSettings? Settings = null, ConcurrentDictionary<OnnxMaskKey, byte[]>? onnxMaskCache = null
        , NeuralObjectSegmentation.Result? precomputedNeuralResult = null
        , SharedFieldPixels? sharedPixels = null
        )
    {
        // Checked before any pixels are loaded, so a stopped run does no file reads for this
        // field.
        if (CancellationPending) return;

        // A missing planned timepoint only skips this field at that timepoint.
        if (TryFindMissingTimeSeriesFrame(xI, wvNotes, out XDCE_Image? missingFrame))
        {
            // The problem is recorded with the frame that was absent, and the method returns
            // before reading any settings, so no pass is added for this field at this timepoint.
            Results.Problems.FieldStageFailed(
                FieldContext(xI),
                "load frames (field skipped at this timepoint)",
                MissingFrameException(missingFrame!));
            return;
        }

        // The ThreshBinning argument is replaced by the bin factor from the settings here, so the
        // value passed by the caller has no effect on anything below.
        ThreshBinning = Settings!.SegDI_BinFactor;
        // Spot binning is resolved separately and can differ from ThreshBinning; the Hessian
        // filter setup later compares the two to choose which grid its maps use.
        int SpotBinning = Settings.ResolveSpotBinFactor();
        // Always update threshold microsettings for each wavelength.
        float Threshold = wvparam.Threshold;
        int MaxThreshold = wvparam.MaxThreshold;
        bool Background_Correct = wvparam.BGCorrect_Use;
        int Background_Radius = (int)wvparam.BGRadius;
        float Background_MinAbove = wvparam.BGMin_Above;
        // The override may replace the display parameter's BGMin_Above; the result feeds both the
        // threshold image and the dense-nuclei edge delta below.
        ApplyBgMinAboveOverride(Settings, ref Background_MinAbove);
        int Brightness = (int)wvparam.Brightness;
        int MinimumThreshold = Settings.Min_Threshold;

        // The three flags below compare against distinct engine values, so at most one of them is
        // true; all three are false for any other engine.
        SegmentationObjectEngine objectEngine = ResolveObjectEngine(Settings, xI);
        bool useNeuralObjects = objectEngine == SegmentationObjectEngine.NeuralNetwork;
        bool useDenseNuclei = objectEngine == SegmentationObjectEngine.Dense;
        bool useAdaptiveOtsu = objectEngine == SegmentationObjectEngine.AdaptiveOtsu;
        // The splitting algorithm is consulted four times later: for the skip decision, the legacy
        // dense split, post-threshold splitting and marking split objects.
        NuclearSplittingAlgorithm nuclearSplittingAlgorithm = NuclearSplitting.Resolve(Settings, xI);
        float Height_Width_Ratio = Settings.Height_Width_Ratio; // Height should be at least this large relative to width

        int Min_Displayed_Area = Settings.MinAreaPixels;
        int Max_Displayed_Area = Settings.MaxAreaPixels;

        int collarPixels = Settings.Seg_Collar_Pixels;
        int cWidth = Settings.CropSize.Width;
        int cHeight = Settings.CropSize.Height;

        // The cell-body mask needs a mask wavelength plus either a positive threshold or
        // background correction; if the mask builder later returns null, the pass is turned off
        // again.
        bool cellMaskEnabled = Settings.Cell_Mask_Wavelength > 0
            && (Settings.Cell_Mask_Thresh > 0 || Settings.Cell_Mask_Bg_Use);

        // Spot detection needs both a wavelength and a positive threshold; it is also turned off
        // later when no spot channels are listed or no group produces maps.
        bool spotPassEnabled = Settings.Spot_Detection_Wavelength > 0
            && Settings.Spot_Detection_Threshold > 0;

        float Min_Class_Confidence = Settings.Class_Min_Confidence;
        // A NaN or negative confidence setting is replaced by 0, so downstream code always
        // receives a value of zero or more.
        if (float.IsNaN(Min_Class_Confidence) || Min_Class_Confidence < 0) Min_Class_Confidence = 0f;

        // Stage accumulators for SegmentationStageProfile (record only when profiling is enabled).
        long stageStart = SegmentationStageProfile.Start();

        // Maps each display parameter to this field's image for its wavelength; entries whose
        // image is null are skipped by the pixel-loading loop.
        ConcurrentDictionary<wvDisplayParam, XDCE_Image> IDPsImages = new ConcurrentDictionary<wvDisplayParam, XDCE_Image>(DrawingUtils.PerChannelSet_PerWVP(xI, wvNotes.DisplayParams));

        // Keyed by zero-based wavelength index (wvIdx); every entry records the template width and
        // height, not dimensions read from the file.
        Dictionary<int, (ushort[]? pix, int w, int h)> pixelCache = [];
        Mat? bmap = null;

        // warmup lives outside this call; the first call builds and immediately disposes one
        // composite, then clears the flag so later calls skip this block.
        if (warmup)
        {
            // Warm up JIT / native CombinedBMAPMat (avoids first-run perf spike)
            {
                using var m = DrawingUtils.CombinedBMAPMat(xI, wvNotes.DisplayParams);
                warmup = false;
            }
        }
        // n is the per-image pixel count handed to the loader, e.g. a 2048 by 2048 template gives
        // 4,194,304 values.
        int n = CoreLogic.Template_Width * CoreLogic.Template_Height;
        foreach (KeyValuePair<wvDisplayParam, XDCE_Image> kvp in IDPsImages)
        {
            if (CancellationPending) return;

            if (kvp.Value != null)
            {
                wvDisplayParam wvp = kvp.Key;
                XDCE_Image image = kvp.Value;
                string path = DrawingUtils.AdjustImagePath(image);
                FileInfo fi = new FileInfo(path);
                // With a shared pixel store, its Take receives the path and the loader as a
                // factory; if no store is given or it yields null, the file is read directly.
                ushort[] im = sharedPixels?.Take(path, () => SummonPixels(fi, n)) ?? SummonPixels(fi, n);
                pixelCache[(int)wvp.wvIdx] = (im, CoreLogic.Template_Width, CoreLogic.Template_Height);
            }
        }
        // Stage laps only record time when profiling is enabled, and each lap resets stageStart
        // for the next stage.
        SegmentationStageProfile.Lap(SegmentationStage.PixelCache, ref stageStart);

        // Creates a 16-bit leveled source once per (wavelength, low, high) from the cached pixels.
        using LeveledGray16SourceCache leveled16Sources = new LeveledGray16SourceCache(pixelCache,
            (wavelength, ex) => Console.WriteLine($"[WARNING] leveled 16-bit source failed for wv{wavelength}: {ex.Message}"));
        // PartRun bundles the per-field inputs that mask builders and measurement workers read;
        // the threshold image, cell mask and spot groups are assigned to it only after
        // thresholding and filtering.
        PartRun part = new PartRun
        {
            useNeuralObjects = useNeuralObjects, xI = xI, Settings = Settings, brightness = Brightness, n = n,
            Results = Results, ChannelName = ChannelName, ThreshBinning = ThreshBinning, wvNotes = wvNotes,
            CurrentWell = CurrentWell, leveled16Sources = leveled16Sources, pixelCache = pixelCache!,
            SpotBinning = SpotBinning, extractorLocal = extractorLocal, cWidth = cWidth, cHeight = cHeight,
            collarPixels = collarPixels, RaftID = RaftID, objectEngine = objectEngine,
            Min_Class_Confidence = Min_Class_Confidence
        };

        // onnxMask starts from this image's cache entry when one exists; the composite, clipping
        // and validity-mask calls take it by reference, and the cache entry is removed once
        // display preparation ends.
        byte[]? onnxMask = null;
        onnxMaskCache?.TryGetValue(OnnxCacheKey(xI), out onnxMask);
        using Mat combinedBgMat = DrawingUtils.CombinedBMAPMat(xI, wvNotes.DisplayParams, ref onnxMask,
            CurrentWell, Settings!.RandomizeImageIntensity_Min, "Add");
        if (CancellationPending) return;

        // The independent clipped threshold image is skipped when the adaptive mask alone suffices.
        bool canSkipIndependentClippedThreshold =
            useAdaptiveOtsu &&
            !NuclearSplitting.UsesIntensityCenters(nuclearSplittingAlgorithm) &&
            !ForceAdaptiveThresholdImages &&
            ((Settings?.ClipPostThresh ?? false) || !HasClipping(wvNotes.DisplayParams));

        // After warmup the flag is false, so this branch depends only on the skip decision.
        // Clipping is applied to the 8-bit composite here unless ClipPostThresh defers it until
        // after thresholding.
        if (!warmup && !canSkipIndependentClippedThreshold)
        {
            bmap = DrawingUtils.CombinedBMAPMat(xI, wvNotes.DisplayParams);
            if (!(Settings?.ClipPostThresh ?? false))
                bmap = DrawingUtils.ClipChannels(bmap, wvNotes.DisplayParams, CurrentWell, xI, ref onnxMask);
        }

        // 16-bit leveled mirror of the 8-bit composite, so the promoted threshold
        // consumes the same levels the 8-bit mat showed.
        ushort leveled16Low = (ushort)Math.Clamp((int)wvparam.Brightness_Low, 0, ushort.MaxValue - 1);
        // Example: Brightness_Low 100 and Brightness 2 give the range 100 to 32767; Brightness 0.5
        // gives 131070, clamped to 65535. Brightness at or below 0.0001 is treated as 0.0001, and
        // the low end is capped at 65534 so that high is always at least low + 1.
        ushort leveled16High = (ushort)Math.Clamp(ushort.MaxValue / Math.Max(0.0001f, wvparam.Brightness),
            leveled16Low + 1, ushort.MaxValue);
        // The 16-bit source is used only for non-neural thresholding that is not skipped and that
        // CanUse16BitNuclearThreshold allows; it is requested from leveled16Sources by wavelength
        // and level range.
        Mat? bmap16 = !useNeuralObjects
            && !canSkipIndependentClippedThreshold
            && CanUse16BitNuclearThreshold(Settings, wvNotes.DisplayParams)
            ? leveled16Sources.GetOrCreate(xI.wavelength, xI, leveled16Low, leveled16High)
            : null;

        byte[]? postThreshInvalidMask = null;
        // The 16-bit source is made from raw pixels and does not go through ClipChannels, so
        // pre-threshold clipping reaches it as this validity mask, which thresholding and
        // splitting take as an argument.
        if (!warmup && bmap16 != null && !bmap16.Empty()
            && !(Settings?.ClipPostThresh ?? false))
        {
            postThreshInvalidMask = DrawingUtils.BuildClippingValidityMask(bmap16.Width, bmap16.Height,
                wvNotes.DisplayParams, CurrentWell, xI, ref onnxMask);
        }

        // Thresholding prefers the 16-bit source and falls back to the clipped 8-bit composite;
        // this is null when both were skipped.
        Mat? nuclearDisplayMat = (bmap16 != null && !bmap16.Empty()) ? bmap16 : bmap;

        // display/prep stage complete
        SegmentationStageProfile.Lap(SegmentationStage.DisplayImages, ref stageStart);

        // The cell-body mask is built from its configured wavelength set.
        onnxMaskCache?.TryRemove(OnnxCacheKey(xI), out _);
        byte[]? CellForeground = null;
        string cellMaskWavelengthRecipe = "";
        List<CellMaskSource>? cellMaskSources = null;
        // BuildCellForegroundMap fills cellMaskSources with the maps it used; those sources and
        // the recipe string are later attached to PartRun.
        if (cellMaskEnabled)
        {
            cellMaskSources = [];
            CellForeground = part.BuildCellForegroundMap(
                Settings.Cell_Mask_Channels, sourceMaps: cellMaskSources);
            if (CellForeground == null)
            {
                // A null map disables the cell mask for the rest of the field, so PartRun later
                // receives no cell foreground.
                cellMaskEnabled = false;
            }
            else
            {
                cellMaskWavelengthRecipe = CollapseAnnotationStrings(
                    Settings.Cell_Mask_Channels);
            }
        }

        List<SpotGroup>? spotGroups = null;
        if (spotPassEnabled && Settings.Spot_Channels != null && Settings.Spot_Channels.Count > 0)
        {
            // The trimmed Spot_Name, or "Spot" when it is blank, is the fallback group and result
            // name.
            string fallbackName = string.IsNullOrWhiteSpace(Settings.Spot_Name) ? "Spot" : Settings.Spot_Name.Trim();
            int groupMin = Settings.ResolveSpotMinArea(0);
            // The maximum defaults to 50 when Spot_Max_Area is not positive; per-member limits
            // below can replace both defaults.
            int groupMax = Settings.Spot_Max_Area > 0 ? Settings.Spot_Max_Area : 50;

            spotGroups = [];
            // Channels are grouped by an ordinal, case-sensitive comparison of their group name,
            // so "Foci" and "foci" form separate groups.
            ChannelGrouping grouping = new ChannelGrouping { fallbackName = fallbackName };
            // Channels sharing a result name collapse into one group, so each channel is computed once per field.
            foreach (IGrouping<string, (string Name, ChannelThreshold Ct)> grp in Settings.Spot_Channels
                .Select(ct => (Name: grouping.GroupOf(ct).group, Ct: ct))
                .ToList()
                .GroupBy(t => t.Name, StringComparer.Ordinal))
            {
                List<ChannelThreshold> members = grp.Select(t => t.Ct).ToList();

                // Returns one foreground map per wavelength plus adaptive variants and raw-count
                // maps for the members; a group with no maps is skipped entirely.
                List<(int wv, byte[] thresh)>? channelMaps = part.BuildSpotForegroundMaps(
                    members, out Dictionary<int, IReadOnlyList<byte[]>> adaptiveChannelMaps,
                    out Dictionary<int, RawSpotMaps> rawSpotMaps);
                if (channelMaps == null || channelMaps.Count == 0) continue;

                // With more than one channel, a combined foreground of all members is built at
                // spot binning, and each channel map, including every adaptive variant, is
                // combined with it in place using the Except operation.
                if (channelMaps.Count > 1)
                {
                    byte[]? nuclearBin = part.BuildCellForegroundMap(members, binning: SpotBinning);
                    if (nuclearBin != null)
                    {
                        foreach ((int _, byte[] bin) in channelMaps)
                            CoreLogicMath.CombineBytesInPlace(bin, nuclearBin, bin.Length,
                                CoreLogicMath.ForegroundCombineOp.Except, true, true);

                        foreach (IReadOnlyList<byte[]> sets in adaptiveChannelMaps.Values)
                            foreach (byte[] bin in sets)
                                CoreLogicMath.CombineBytesInPlace(bin, nuclearBin, bin.Length,
                                    CoreLogicMath.ForegroundCombineOp.Except, true, true);
                    }
                }

                // A member's own area limits override the group defaults.
                int memberMinArea = members.Where(m => m.MinArea > 0).Select(m => m.MinArea).FirstOrDefault();
                // The first member with a positive limit wins, e.g. MinArea values 0, 4 and 6 give
                // 4; a result of 0 falls back to the group default when the group is added.
                int memberMaxArea = members.Where(m => m.MaxArea > 0).Select(m => m.MaxArea).FirstOrDefault();

                // A separate first member keeps its own trimmed name, or the fallback when blank;
                // otherwise the group key is the result name.
                string resultName = members[0].IsSeparate
                    ? (string.IsNullOrWhiteSpace(members[0].Name) ? fallbackName : members[0].Name.Trim())
                    : grp.Key;

                // Keyed by Wavelength - 1, the zero-based index; Hessian filters are later looked
                // up with the wavelength keys of ChannelMaps, so a channel gets a filter only when
                // the two agree.
                Dictionary<int, int> groupLocalMaxStrengths = new Dictionary<int, int>();
                foreach (ChannelThreshold ct in members)
                    if (ct.HessianFilter) groupLocalMaxStrengths[ct.Wavelength - 1] = ct.HessianStrength;

                Dictionary<int, int> groupDenseProms = new Dictionary<int, int>();
                Dictionary<int, SpotSeedGrowth> seedGrowthSpecs = new Dictionary<int, SpotSeedGrowth>();
                Dictionary<int, SpotPeakSplitter> peakSplitters = new Dictionary<int, SpotPeakSplitter>();
                Dictionary<int, SpotOutlineRefiner> outlineRefiners = new Dictionary<int, SpotOutlineRefiner>();
                foreach (ChannelThreshold ct in members)
                {
                    int rowWv = ct.Wavelength - 1;
                    // Raw-count members take their split prominence, peak splitter and outline
                    // refiner from the raw maps, and a member without raw maps contributes
                    // nothing.
                    if (ct.RawCountMode)
                    {
                        // Raw-count spots take splitting and outlines from their raw maps.
                        if (!rawSpotMaps.TryGetValue(rowWv, out var raw)) continue;
                        if (ct.DenseSpots)
                            groupDenseProms[rowWv] = Math.Max(1, (int)Math.Round(raw.ThresholdCounts));
                        if (raw.Splitter != null)
                            peakSplitters[rowWv] = raw.Splitter;
                        if (raw.Outline != null)
                            outlineRefiners[rowWv] = raw.Outline;
                        continue;
                    }
                    // A member whose wavelength has no display parameter gets no split prominence
                    // and no seed growth.
                    wvDisplayParam? cdp = wvNotes.DisplayParams.List.FirstOrDefault(d => d.wvIdx == rowWv);
                    if (cdp == null) continue;
                    if (ct.DenseSpots) groupDenseProms[rowWv] = SpotSplitProminence(cdp, ct);
                    SpotSeedGrowth? sg = CreateSpotSeedGrowth(cdp, ct);
                    if (sg != null) seedGrowthSpecs[rowWv] = sg;
                }
                // One dense member makes the whole group dense.
                bool denseGroup = members.Any(m => m.DenseSpots);
                spotGroups.Add(new SpotGroup
                {
                    Name = resultName,
                    MinArea = memberMinArea > 0 ? memberMinArea : groupMin,
                    MaxArea = memberMaxArea > 0 ? memberMaxArea : groupMax,
                    Compartments = SpotCompartmentScopes.ForRun(
                        members[0].SpotCompartments, Settings.Extended_Enabled),
                    DenseSpots = denseGroup,
                    HessianStrengths = groupLocalMaxStrengths,
                    SplitProminences = groupDenseProms,
                    SeedGrowths = seedGrowthSpecs,
                    ChannelMaps = channelMaps,
                    AdaptiveChannelMaps = adaptiveChannelMaps,
                    PeakSplitters = peakSplitters,
                    OutlineRefiners = outlineRefiners
                });
            }

            // Nothing usable left -> disable the pass so we don't waste work on an empty list.
            if (spotGroups.Count == 0) spotPassEnabled = false;
        }
        else if (spotPassEnabled)
        {
            // Spot detection was requested but no channels are listed, so the pass is turned off
            // and spotGroups stays null.
            spotPassEnabled = false;
        }

        // The finally of this try disposes bmap on every exit, including the early returns below.
        try
        {
            SizeF pixelDims;
            // With a raft ID, work continues only when the raft rectangle has width and height of
            // at least one pixel and top and left of at least one; otherwise the method returns
            // before thresholding.
            if (RaftID != "") // means only specific FOVs?
            {
                FOVtoRaftID.ReturnRaft rr = xI.Parent!.Wells[xI.WellLabel].CalibrationRaftSettings.FindRaftID_RR(xI, RaftID);
                Mat raftSource = bmap ?? combinedBgMat;
                pixelDims = new SizeF(raftSource.Width, raftSource.Height);
                RectangleF RFOV = FOVtoRaftID.ReturnRaft.RectFromCorners(
                    xI,
                    rr,
                    pixelDims // A Point and Size for repeated use
                );

                // Ensure RFOV has positive dimensions
                if (RFOV.Width < 1F || RFOV.Height < 1F || RFOV.Top < 1F || RFOV.Left < 1F)
                    return;
            }
            // The edge delta is resolved from Background_MinAbove truncated to an integer, e.g.
            // 12.7 gives 12, and the core delta is derived from the edge delta, so this order is
            // required.
            int backgroundCorrectionPercent = ResolveDenseNucleiBackgroundCorrectionPercent(Settings);
            int denseLocalMaximumEdgeDelta = ResolveDenseNucleiEdgeDelta(Settings, (int)Background_MinAbove);
            int denseCoreDelta = ResolveDenseNucleiCoreDelta(Settings, denseLocalMaximumEdgeDelta);

            SegmentationStageProfile.Lap(SegmentationStage.CellMaskAndSpots, ref stageStart);

            byte[]? adaptiveThresholdMask = null;
            int[]? adaptiveClumps = null;
            // The threshold grid defaults to the composite size; adaptive Otsu can replace it with
            // the raw exposure size.
            int thresholdWidth = combinedBgMat.Width;
            int thresholdHeight = combinedBgMat.Height;
            // The raw exposure is looked up by xI.wavelength; if it is missing, pix is null and
            // the grid stays at the composite size. The callback stores the measured clumps, which
            // later drive splitting and parent marking.
            if (useAdaptiveOtsu)
            {
                pixelCache.TryGetValue(xI.wavelength, out (ushort[]? pix, int w, int h) adaptiveExposure);
                // Adaptive threshold defines its own threshold grid from the raw exposure.
                if (adaptiveExposure.pix != null)
                {
                    thresholdWidth = adaptiveExposure.w;
                    thresholdHeight = adaptiveExposure.h;
                }
                adaptiveThresholdMask = SegmentationUtils.BuildAdaptiveOtsuForeground(
                    Settings, xI, ThreshBinning, adaptiveExposure.pix, adaptiveExposure.w, adaptiveExposure.h,
                    out _, null, SegmentationStageProfile.SubStage("threshold: "),
                    SegmentationStageProfile.SubStage("declump: "),
                    measured => adaptiveClumps = measured, leveled16Low, leveled16High);
            }

            SegmentationStageProfile.Lap(SegmentationStage.ThresholdAndDeclump, ref stageStart);

            // The skip branch wraps the adaptive mask as a threshold image on its own grid;
            // otherwise a full threshold is run on the display image, with the adaptive mask still
            // passed in when adaptive Otsu is the engine.
            ThreshImage Thresh = canSkipIndependentClippedThreshold
                ? new ThreshImage(adaptiveThresholdMask!, thresholdWidth, thresholdHeight, ThreshBinning, false)
                : new ThreshImage(nuclearDisplayMat, Threshold, Background_Radius, Background_MinAbove, MinimumThreshold,
                    Background_Correct, CreateLinks: true, ThreshBinning, false, ShorterDimSize: 1,
                    Settings?.UseFillCloseEllipses ?? false, MaxThreshold, useDenseNuclei,
                    denseLocalMaximumEdgeDelta, denseCoreDelta, backgroundCorrectionPercent,
                    Min_Displayed_Area, Max_Displayed_Area, postThreshInvalidMask,
                    adaptiveOtsuForeground: useAdaptiveOtsu ? adaptiveThresholdMask : null);

            // Only adaptive Otsu combined with LegacyDense runs this extra intensity-center split
            // with the legacy flag set.
            if (useAdaptiveOtsu &&
                nuclearSplittingAlgorithm == NuclearSplittingAlgorithm.LegacyDense)
            {
                // Preserve legacy Adaptive plus dense behavior for a stored old note.
                Thresh.SplitUsingIntensityCenters(Settings, nuclearDisplayMat, Background_Radius, denseLocalMaximumEdgeDelta,
                    denseCoreDelta, postThreshInvalidMask, legacy: true);
            }

            // Deferred clipping uses bmap when it was built and the combined composite otherwise.
            if (Settings?.ClipPostThresh ?? false)
            {
                ApplyPostThresholdClipping(Thresh, bmap ?? combinedBgMat, wvNotes.DisplayParams,
                    CurrentWell, xI, ref onnxMask, ThreshBinning);
            }

            // Splitting returns a replacement label table when it split objects, or null when it
            // did not; the table is needed to mark split children after extraction.
            int[]? replacementSplitTable = Thresh.ApplyPostThresholdSplitting(
                Settings, nuclearSplittingAlgorithm, nuclearDisplayMat, Background_Radius,
                denseLocalMaximumEdgeDelta, denseCoreDelta, postThreshInvalidMask,
                adaptiveClumps: adaptiveClumps);

            SegmentationStageProfile.Lap(SegmentationStage.ThresholdImage, ref stageStart);
            if (CancellationPending) return;
        
            // Everything below, including the pass added to fieldOutput, runs only when objects
            // are counted.
            if (CountObjects)
            {
                SegObjects All_Objects;
                if (useNeuralObjects)
                {
                    // A result precomputed for this field is reused; otherwise the network runs on
                    // the clipped composite without computing metrics.
                    All_Objects = precomputedNeuralResult?.Objects ?? NeuralObjectSegmentation.Run(
                        bmap, Settings, xI, ThreshBinning, computeMetrics: false).Objects;
                }
                else
                {
                    // Objects are extracted from the threshold table at scale 1, so their
                    // coordinates stay on the threshold grid.
                    All_Objects = ThreshImage.Extract(Thresh.ThreshTable, Thresh.Width, Thresh.Height, xI, 1f);

                    // Split sub-objects did not exist in the fresh threshold table; transfer their
                    // parent-label ownership. Adaptive shape-watershed clumps are known split parents.
                    if (replacementSplitTable != null)
                    {
                        // Only adaptive Otsu with shape watershed treats the clumps as known split
                        // parents.
                        SegmentationUtils.MarkShapeSplitObjects(All_Objects, replacementSplitTable, Thresh.Width,
                            nuclearSplittingAlgorithm,
                            knownSplitParents: useAdaptiveOtsu &&
                                nuclearSplittingAlgorithm == NuclearSplittingAlgorithm.ShapeWatershed);
                    }
                }

                // Dense and adaptive engines move each object's origin using the threshold image's
                // dense data.
                if (useDenseNuclei || useAdaptiveOtsu)
                    Thresh.ApplyDenseOrigin(All_Objects);
                SegmentationStageProfile.Lap(SegmentationStage.ObjectExtraction, ref stageStart);

                // The retry applies only to engines other than neural and adaptive Otsu, and only
                // when extraction found no objects at all.
                if (!useNeuralObjects && !useAdaptiveOtsu && All_Objects.Count == 0)
                {
                    try
                    {
                        // The composite is rebuilt from scratch, and clipped again when clipping
                        // precedes thresholding.
                        bmap?.Dispose();
                        bmap = DrawingUtils.CombinedBMAPMat(xI, wvNotes.DisplayParams);
                        if (!warmup)
                        {
                            if (!(Settings?.ClipPostThresh ?? false))
                                bmap = DrawingUtils.ClipChannels(bmap, wvNotes.DisplayParams, CurrentWell, xI, ref onnxMask);
                        }

                        // Retry threshold, radius and minimum are derived from the original ones,
                        // and the dense deltas are recomputed from the retry BackgroundMinAbove,
                        // keeping the same order as the first attempt.
                        SegmentationUtils.EmptyObjectRetryParameters retry = SegmentationUtils.ResolveEmptyObjectRetry(
                            Threshold,
                            Background_Radius,
                            MinimumThreshold);
                        int retryBackgroundMinAbove = ResolveDenseNucleiEdgeDelta(
                            Settings,
                            retry.BackgroundMinAbove);
                        int retryDenseCoreDelta = ResolveDenseNucleiCoreDelta(Settings, retryBackgroundMinAbove);
                        // The retry uses the 16-bit source when present and does not pass an
                        // adaptive foreground.
                        Mat thresholdSource = bmap16 != null && !bmap16.Empty() ? bmap16 : bmap;
                        Thresh = new ThreshImage(thresholdSource, retry.Threshold, retry.BackgroundRadius,
                            retry.BackgroundMinAbove, retry.MinimumThreshold, Background_Correct, CreateLinks: true,
                            ThreshBinning, false, ShorterDimSize: 1, Settings?.UseFillCloseEllipses ?? false,
                            MaxThreshold, useDenseNuclei, retryBackgroundMinAbove, retryDenseCoreDelta,
                            backgroundCorrectionPercent, Min_Displayed_Area, Max_Displayed_Area,
                            postThreshInvalidMask);

                        if (Settings?.ClipPostThresh ?? false)
                        {
                            ApplyPostThresholdClipping(Thresh, bmap, wvNotes.DisplayParams,
                                CurrentWell, xI, ref onnxMask, ThreshBinning);
                        }

                        // No adaptive clumps are passed here, so knownSplitParents is false for
                        // retry objects.
                        replacementSplitTable = Thresh.ApplyPostThresholdSplitting(
                            Settings, nuclearSplittingAlgorithm, thresholdSource, retry.BackgroundRadius,
                            retryBackgroundMinAbove, retryDenseCoreDelta, postThreshInvalidMask);
                        All_Objects = ThreshImage.Extract(Thresh.ThreshTable, Thresh.Width, Thresh.Height, xI, 1f);
                        if (replacementSplitTable != null)
                            SegmentationUtils.MarkShapeSplitObjects(All_Objects, replacementSplitTable, Thresh.Width,
                                nuclearSplittingAlgorithm, knownSplitParents: false);
                        if (useDenseNuclei)
                            Thresh.ApplyDenseOrigin(All_Objects);
                    }
                    catch (Exception exCtx)
                    {
                        // The failure is recorded against this channel and processing continues
                        // instead of ending the field.
                        Results.Problems.FieldStageFailed(
                            FieldContext(xI) + " channel " + ChannelName,
                            "empty-result threshold retry",
                            exCtx);
                    }
                }

                // Filters on display area bounds, height-to-width ratio and minimum nuclear fill;
                // neural objects are flagged to the filter separately.
                SegObject[] checkedObjects = SegmentationUtils.SelectExportEligibleObjects(
                    All_Objects, Min_Displayed_Area, Max_Displayed_Area, Height_Width_Ratio,
                    useNeuralObjects, Settings.Min_Nuclei_Fill).ToArray();
                if (CancellationPending) return;

                (ushort[]? pix, int w, int h) refKvp =
                    pixelCache.Values.First();
                // The first cached channel (refKvp) supplies the raw image size; every entry holds
                // the template dimensions, so any one stands for all, and First requires at least
                // one channel to have loaded. Ownership is built only for extended compartments,
                // bounding spot compartments or adjusted compartments.
                CellRegionOwnership? ownership = null;
                if (Settings.Extended_Enabled
                    || SpotCompartmentScopes.AnyBounding(Settings)
                    || SegmentationMaskAdjustments.RequiresAdjustedCompartments(Settings))
                {
                    (double pixelWidthUm, double pixelHeightUm) = CropImageSettings.ReadPixelCalibration(xI.Parent!);
                    ownership = CellRegionOwnership.BuildWhenEnabled(
                        checkedObjects,
                        Thresh.Width, Thresh.Height,
                        refKvp.w, refKvp.h,
                        Settings, CellForeground,
                        pixelWidthUm, pixelHeightUm);
                }

                // Per-spot-group Hessian inputs use the raw pixels of each spot channel.
                // Missing pixels are an exception, never a NaN map.
                if (spotGroups != null)
                {
                    (double pwUm, double phUm) = CropImageSettings.ReadPixelCalibration(xI.Parent!);
                    // Groups without Hessian strengths are skipped; a listed channel without
                    // cached raw pixels throws, leaving the method through the outer finally.
                    foreach (SpotGroup splitSg in spotGroups)
                    {
                        if (splitSg.HessianStrengths.Count == 0) continue;
                        foreach ((int wi, byte[] _) in splitSg.ChannelMaps)
                        {
                            if (!splitSg.HessianStrengths.TryGetValue(wi, out int hs)) continue;
                            if (!pixelCache.TryGetValue(wi, out (ushort[]? pix, int w, int h) spotPx))
                                throw new InvalidOperationException("Hessian filtering requires the raw spot-channel image.");

                            // Example: spot binning 4 gives shift 2, so a 2048-pixel raw width
                            // becomes a 512-wide map; when spot and threshold binning match, the
                            // threshold grid size is used instead.
                            int factor = SpotBinning == 8 ? 3 : SpotBinning == 4 ? 2 : SpotBinning == 2 ? 1 : 0;
                            bool spotLayoutMatches = SpotBinning == ThreshBinning;
                            int mapW = spotLayoutMatches ? Thresh.Width : spotPx.w >> factor;
                            int mapH = spotLayoutMatches ? Thresh.Height : spotPx.h >> factor;
                            splitSg.HessianChannelFilters[wi] = HessianSpotFilter.Create(
                                spotPx.pix!, spotPx.w, spotPx.h,
                                mapW, mapH,
                                pwUm, phUm, hs);
                        }
                    }
                }

                // The context is created once for all objects and disposed in the finally below.
                SegObject.LocalBackgroundContext localBackgroundContext =
                    SegObject.LocalBackgroundContext.Create(
                        checkedObjects, cWidth, cHeight, refKvp.w, refKvp.h,
                        Thresh.Width, Thresh.Height);
                try
                {
                    // Cleared before the parallel pass so that any object whose measurement does
                    // not finish counts as failed.
                    foreach (SegObject o in checkedObjects)
                        o.PassedCheck = false;

                    SegmentationStageProfile.Lap(SegmentationStage.FilterAndPrepare, ref stageStart);

                    // The threshold image and masks are assigned only now, after filtering, so
                    // measurement workers read the final values.
                    part.Thresh = Thresh;
                    part.CellForegroundMap = cellMaskEnabled ? CellForeground : null;
                    part.SpotGroups = spotGroups;
                    part.cellMaskWavelengthRecipe = cellMaskWavelengthRecipe;
                    part.cellMaskSources = cellMaskSources;
                    part.adaptiveClumps = adaptiveClumps;
                    // PassRun shares the part data, the filtered objects and the local-background
                    // and ownership data across all workers.
                    PassRun run = new PassRun
                    {
                        Part = part, CheckedObjects = checkedObjects,
                        localBackgroundContext = localBackgroundContext, ownership = ownership
                    };
                    // Each worker measures intensities, spot metrics and cell-mask overlap of one
                    // object; PassedCheck is set only once its measurement returns.
                    Parallel.ForEach(checkedObjects, ResolveMeasureIntensitiesParallelOptions(), run.MeasureObject);

                    SegmentationStageProfile.Lap(SegmentationStage.Measure, ref stageStart);
                    SegmentationStageProfile.AddObjects(checkedObjects.Length);
                    if (CancellationPending)
                    {
                        return;
                    }

                    // Example: five objects where object 2 failed leave four survivors renumbered
                    // 0 to 3, keeping ObjID equal to array index for the row and crop arrays.
                    bool anyRemeasure = checkedObjects.Any(o => o.CellMask_Needs_Remeasure || !o.PassedCheck);
                    if (anyRemeasure)
                    {
                        // Objects that need remeasuring, or whose measurement failed, are dropped.
                        // The survivors are renumbered 0..n-1 so that ObjID matches their array index.
                        checkedObjects = checkedObjects.Where(o => !o.CellMask_Needs_Remeasure && o.PassedCheck).ToArray();
                        for (int k = 0; k < checkedObjects.Length; k++)
                            checkedObjects[k].ObjID = k;
                    }

                    // The pass is added whether or not results are stored, so it always carries
                    // the surviving objects.
                    FieldCommitBuffer.Pass? pass = new FieldCommitBuffer.Pass
                    {
                        Image = xI,
                        Objects = checkedObjects
                    };
                    // One unit per wavelength/channel segmentation.
                    fieldOutput.Passes.Add(pass);
                    // Later row and crop workers read the pass and the filtered objects through
                    // run, so both must be updated here.
                    run.pass = pass;
                    run.CheckedObjects = checkedObjects;

                    if (Settings.StoreResults)
                    {
                        if (CancellationPending)
                            return;

                        // Measurements are scaled from the threshold grid to the composite, e.g. a
                        // 2048-pixel composite over a 1024-cell grid gives scale 2.0; each side is
                        // at least 1 to avoid division by zero.
                        int targetW = Math.Max(1, combinedBgMat.Width);
                        int targetH = Math.Max(1, combinedBgMat.Height);
                        int gridW = Math.Max(1, Thresh.Width);
                        int gridH = Math.Max(1, Thresh.Height);
                        double measurementScaleX = (double)targetW / gridW;
                        double measurementScaleY = (double)targetH / gridH;

                        SegmentationUtils.ApplySpatialMetrics(xI, checkedObjects, targetW, targetH, gridW, gridH);

                        double imageX = 0;
                        double imageY = 0;

                        // The well origin is the smallest plate X and Y over all images in the
                        // well; without a well entry it stays 0 and a warning is traced.
                        if (xI.Parent != null && xI.Parent.Wells.TryGetValue(xI.WellLabel, out var well))
                        {
                            imageX = well.Images.Min(img => img.PlateX_um);
                            imageY = well.Images.Min(img => img.PlateY_um);
                        }
                        else
                        {
                            Trace.WriteLine("WARNING: No well origin for " + xI?.WellLabel + ", well coordinates will be invalid");
                        }

                        // A calibration read error is recorded and rows are still built, only
                        // without raft IDs.
                        Exception? calibrationReadError = null;
                        FOVtoRaftID.CalibrationRafts? calibSettings = GetRaftCalibration(xI, out calibrationReadError);
                        if (calibrationReadError != null)
                        {
                            Results.Problems.FieldStageFailed(
                                FieldContext(xI) + " channel " + ChannelName,
                                "raft calibration (raft IDs missing)",
                                calibrationReadError);
                        }
                        // These flags tell the row builder whether raft IDs can come from a
                        // calibrated grid, an explicit raft, or the image's own raft regions.
                        bool calibratedRaftGrid = calibSettings != null;
                        bool explicitRaftContext = !string.IsNullOrWhiteSpace(RaftID);
                        bool hasImageRegions = xI.Rafts?.Count > 0;

                        // Snapshot the current well calibration once per field.
                        XDCE calibXDCE = xI.Parent;
                        // Calibration is read once per field so every row uses the same pixel size
                        // and plate origin.
                        double calibPixelWidth = calibXDCE.PixelWidth_in_um;
                        double calibPixelHeight = calibXDCE.PixelHeight_in_um;
                        double calibPlateOriginX = xI.PlateX_um;
                        double calibPlateOriginY = xI.PlateY_um;

                        SegResultFovContext resultFovContext = Results.CreateFovContext(
                            xI,
                            imageX,
                            imageY,
                            ChannelName,
                            ThreshBinning,
                            targetW,
                            targetH,
                            gridW,
                            gridH,
                            pixelWidthUm: calibPixelWidth,
                            pixelHeightUm: calibPixelHeight,
                            imagePlateOriginXUm: calibPlateOriginX,
                            imagePlateOriginYUm: calibPlateOriginY);
                        pass.FovContext = resultFovContext;
                        // Rows and raft IDs are index-aligned with the renumbered objects, so each
                        // parallel worker writes only its own slot.
                        pass.Rows = new SegResultsObj[checkedObjects.Length];
                        pass.RaftIds = new string[checkedObjects.Length];

                        RowBuilder rows = new RowBuilder
                        {
                            measurementScaleX = measurementScaleX, measurementScaleY = measurementScaleY,
                            pixelWidth_um = calibPixelWidth, pixelHeight_um = calibPixelHeight,
                            imagePlateOriginX_um = calibPlateOriginX, imagePlateOriginY_um = calibPlateOriginY,
                            calibratedRaftGrid = calibratedRaftGrid, calibrationSettings = calibSettings,
                            explicitRaftContext = explicitRaftContext, hasImageRegions = hasImageRegions,
                            resultFovContext = resultFovContext, Run = run
                        };
                        // One row per object index, built in parallel into the arrays above.
                        Parallel.For(0, checkedObjects.Length, rows.BuildRow);

                        // Masks are appended only when regions are assigned and the run was not
                        // cancelled during row building.
                        pass.AppendMasks = Settings.AlsoAssignRegions && !CancellationPending;
                    }

                    SegmentationStageProfile.Lap(SegmentationStage.SpatialAndRows, ref stageStart);
                    if (CancellationPending)
                        return;

                    int validObjectCount = checkedObjects.Length;

                    if (Settings.AlsoAssignRegions)
                    {
                        // A single object needs no de-overlapping; otherwise the region size is
                        // the crop size divided by the bin factor, e.g. 128 by 128 at bin 2 gives
                        // 64 by 64.
                        IEnumerable<SegObject> deOverlapped = checkedObjects.Length <= 1
                            ? checkedObjects
                            : SegObjects.DeOverlap(
                                checkedObjects,
                                Settings.MaxOverlapAllowed,
                                RegionSize: new Size(
                                    Settings.CropSize.Width / Settings.SegDI_BinFactor,
                                    Settings.CropSize.Height / Settings.SegDI_BinFactor));

                        // Region objects are ordered by ObjID so their order matches the rows.
                        pass.RegionObjects = deOverlapped.OrderBy(o => o.ObjID).ToArray();
                        pass.RegionContext = new SegObject.RaftContext(
                            xI,
                            Settings.CropSize,
                            Settings.SegDI_BinFactor);
                    }

                    SegmentationStageProfile.Lap(SegmentationStage.DeOverlap, ref stageStart);
                    if (CancellationPending)
                        return;

                    int bmapWidth = combinedBgMat.Width;
                    int bmapHeight = combinedBgMat.Height;
                    Size cropCanvas = Settings.CropSize;
                    int cropW = cropCanvas.Width;
                    int cropH = cropCanvas.Height;
                    // Example: threshold binning 4 gives level 2 and stride 4, so a 2040-wide
                    // composite gives a 510-wide grid and a scale of 4.0; binning other than 2, 4
                    // or 8 means stride 1.
                    int cropBinningLevel = ThreshBinning == 8 ? 3
                        : ThreshBinning == 4 ? 2
                        : ThreshBinning == 2 ? 1 : 0;
                    int cropGridStride = 1 << cropBinningLevel;
                    int cropGridW = Math.Max(1, bmapWidth / cropGridStride);
                    int cropGridH = Math.Max(1, bmapHeight / cropGridStride);
                    double gridToSourceScaleX = (double)bmapWidth / cropGridW;
                    double gridToSourceScaleY = (double)bmapHeight / cropGridH;
                    try
                    {
                        // Crops are made only when saving is enabled and at least one object
                        // survived.
                        if (Settings.SaveCroppedImages && validObjectCount > 0)
                        {
                            string? clsModelPath = Settings.Seg_Classification_Model;
                            string? clsMetaPath = Settings.Seg_Classification_Metadata;
                            // Classification runs only when IsClassificationAvailable accepts both
                            // the model and metadata paths; otherwise crops are only encoded.
                            bool useClassificationModel = IsClassificationAvailable(clsModelPath, clsMetaPath);
                            // Keep a private 3-channel source for per-worker cropping; a
                            // 4-channel composite is converted to 3 channels.
                            Mat srcMat = combinedBgMat.Type() == MatType.CV_8UC3
                                ? combinedBgMat.Clone()
                                : combinedBgMat.CvtColor(ColorConversionCodes.BGRA2BGR);
                            // The private copy of the composite is disposed in this finally
                            // whether cropping succeeds or throws.
                            try
                            {
                                // One pending crop per surviving object, indexed like the rows.
                                FieldCommitBuffer.PendingCrop[] crops = new FieldCommitBuffer.PendingCrop[validObjectCount];
                                pass.Crops = crops;
                                pass.CropsClassified = useClassificationModel;
                                run.cropW = cropW; run.cropH = cropH;
                                run.bmapWidth = bmapWidth; run.bmapHeight = bmapHeight;
                                run.gridToSourceScaleX = gridToSourceScaleX;
                                run.gridToSourceScaleY = gridToSourceScaleY;
                                CropEncoder encoder = new CropEncoder
                                {
                                    clsModelPath = clsModelPath, clsMetaPath = clsMetaPath,
                                    crops = crops, srcMat = srcMat, Run = run
                                };

                                if (useClassificationModel)
                                {
                                    // Each session has fixed CPU parallelism. Keep concurrent
                                    // queries below the configured session's ExecutionThreads.
                                    int maxDegree = Math.Max(1, VelveRia.ClassifierOnnxRunner.RecommendedClassifierWorkerCount / Math.Max(1, LastFieldsInFlight));
                                    ParallelOptions popts = new ParallelOptions { MaxDegreeOfParallelism = maxDegree };
                                    // Warm up the shared session before the parallel loop.
                                    VelveRia.ClassifierOnnxRunner.WarmupBound(clsModelPath!, clsMetaPath!, maxDegree);
                                    // Classifier input height and width come from the metadata and
                                    // size every worker's resized crop.
                                    var metaRef =
                                        VelveRia.ClassifierOnnxRunner.GetMeta(clsMetaPath!);
                                    int clsH = metaRef.Input.Height;
                                    int clsW = metaRef.Input.Width;

                                    // Each worker owns private crop/resize Mats and a rented bound
                                    // session; no Mat buffer is shared across threads. Crops are
                                    // stored in saved-image/grid order without sorting.
                                    CropClassifier classifier = new CropClassifier
                                    {
                                        clsH = clsH, clsW = clsW, clsMeta = metaRef, Encoder = encoder
                                    };
                                    // Each worker gets its own state from CreateWorkerState,
                                    // classifies its crops, and on exit disposes its Mats and
                                    // returns its bound session.
                                    Parallel.For(0, validObjectCount, popts,
                                        classifier.CreateWorkerState,
                                        classifier.ClassifyCrop,
                                        st =>
                                        {
                                            // The Mats are disposed and the session goes back to
                                            // the pool.
                                            st.dest.Dispose();
                                            st.resized.Dispose();
                                            VelveRia.ClassifierOnnxRunner.ReturnBoundSession(st.sess);
                                        });
                                }
                                else
                                {
                                    // Each worker owns its private crop source, so no crop buffer is shared.
                                    Parallel.For(0, validObjectCount, Poptions,
                                        run.CreateCropMat,
                                        encoder.EncodeCrop,
                                        rectSource => rectSource.Dispose());
                                }
                            }
                            finally
                            {
                                // The null check also covers a Mat that failed to be created
                                // before the try.
                                srcMat?.Dispose();
                            }
                        }

                        // A normal finish returns here, so the crop-stage finally still records
                        // the lap and releases bmap.
                        return;
                    }
                    catch (Exception cropEx)   // intentional: per-FOV crop step must not kill the batch
                    {
                        // Any crop or classification failure is recorded for this channel and ends
                        // only this field's pass, not the batch.
                        Results.Problems.FieldStageFailed(
                            FieldContext(xI) + " channel " + ChannelName,
                            "crops",
                            cropEx);
                        return;
                    }
                    finally
                    {
                        // crops stage record
                        SegmentationStageProfile.Lap(SegmentationStage.Crops, ref stageStart);

                        // bmap is released here and again by the outer finally; Thresh is cleared
                        // so the threshold image is no longer referenced by this method.
                        bmap?.Dispose();
                        Thresh = null!;
                    }
                }
                finally
                {
                    // Disposed after the crop stage ends, whether it returned normally or failed.
                    localBackgroundContext?.Dispose();
                }
            }
        }
        finally
        {
            // Reached on every exit of the main try, including the early returns for the raft
            // check and cancellation.
            bmap?.Dispose();
        }
    }
}
