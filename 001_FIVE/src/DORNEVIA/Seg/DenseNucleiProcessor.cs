/*
 * Segments densely packed nuclei in 8-bit or 16-bit grayscale images, splits merged blobs, and
 * runs a final per-component close and hole fill. A grey-level opening estimates the background,
 * and the residual is thresholded twice: once at an edge level and once at a stricter core level.
 * CompleteForegroundMap then cleans and measures the components, optionally replacing them with a
 * supplied Normal foreground, and marks as candidates those that are oversized, large relative to
 * the median accepted area, or in a crowded window. A multi-scale difference-of-Gaussian score map
 * supplies seeds, and a candidate is cut along nearest-peak boundaries only if every child is
 * large enough and the children keep 90 percent of its pixels. SplitByIntensityWatershed reuses
 * the same classification and scores to repair an existing foreground, while
 * ApplyFinalEllipseCleanup adds pixels only where a single component owns the surroundings.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;
using FIVE.Geometry;
using OpenCvSharp;
using Point = FIVE.Geometry.Point;

namespace DORNEVIA.Seg;

public static partial class DenseNucleiProcessor
{
    /// <summary>
    /// Marks label-buffer pixels that belong to no partition child. Peak indices written during
    /// partitioning stay below 64, so this value never collides with a real child, and
    /// TryPartitionComponent reads it as "outside the current component" when it looks for
    /// separating lines.
    /// </summary>
    private const byte UnassignedLabel = 255;

    /// <summary>
    /// Returns a zero placeholder instead of reading the clock when no profiler is attached, so
    /// disabled profiling costs almost nothing; ProfileStop ignores the value in that case.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long ProfileStart(Action<string, TimeSpan>? profiler) => profiler == null ? 0L : Stopwatch.GetTimestamp();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ProfileStop(Action<string, TimeSpan>? profiler, string stage, long started)
    {
        // Reports the time since a ProfileStart timestamp under the stage name. Stages may nest:
        // the surface cleanup timer wraps several sub-stages, so reported times are not additive.
        if (profiler != null)
            profiler(stage, Stopwatch.GetElapsedTime(started));
    }

    /// <summary>
    /// Public 8-bit entry without Normal support. It forwards with a null Normal foreground, so
    /// core-less components are rejected and FillDenseEllipses runs on the whole foreground instead
    /// of the Normal-guided oversized fill.
    /// </summary>
    public static byte[] BuildForegroundMap(
        Mat gray8,
        int backgroundRadius,
        int edgeDelta,
        int coreDelta,
        int minArea,
        int maxArea,
        out Diagnostics diagnostics,
        int backgroundCorrectionPercent = 100)
    {
        return BuildForegroundMap(
            gray8,
            backgroundRadius,
            edgeDelta,
            coreDelta,
            minArea,
            maxArea,
            normalForeground: null,
            out diagnostics,
            backgroundCorrectionPercent);
    }

    /// <summary>
    /// Public 8-bit entry that accepts an optional Normal foreground and discards the per-pixel
    /// split classification map.
    /// </summary>
    public static byte[] BuildForegroundMap(
        Mat gray8,
        int backgroundRadius,
        int edgeDelta,
        int coreDelta,
        int minArea,
        int maxArea,
        byte[]? normalForeground,
        out Diagnostics diagnostics,
        int backgroundCorrectionPercent = 100)
    {
        return BuildForegroundMap(
            gray8,
            backgroundRadius,
            edgeDelta,
            coreDelta,
            minArea,
            maxArea,
            normalForeground,
            out diagnostics,
            out _,
            backgroundCorrectionPercent);
    }

    /// <summary>
    /// 8-bit pipeline. It checks for a non-empty CV_8UC1 image, clamps the deltas,
    /// background-corrects the image, thresholds the residual at the edge and core levels, and
    /// hands both masks to CompleteForegroundMap. The final component list that method produces is
    /// dropped here. The returned array is the edited foreground mask.
    /// </summary>
    internal static byte[] BuildForegroundMap(
        Mat gray8,
        int backgroundRadius,
        int edgeDelta,
        int coreDelta,
        int minArea,
        int maxArea,
        byte[]? normalForeground,
        out Diagnostics diagnostics,
        out byte[] denseSplitForeground,
        int backgroundCorrectionPercent = 100)
    {
        if (gray8 == null || gray8.Empty())
            throw new ArgumentException("Dense nuclei processing requires a non-empty image.", nameof(gray8));
        if (gray8.Type() != MatType.CV_8UC1)
            throw new ArgumentException("Dense nuclei processing requires an 8-bit grayscale image.", nameof(gray8));

        // The clamps keep the core delta at least one above the edge delta. For example, edge 0
        // and core 0 become 1 and 2, while edge 300 becomes 254 and forces core to 255.
        var resolvedEdgeDelta = Math.Clamp(edgeDelta, 1, 254);
        var resolvedCoreDelta = Math.Clamp(coreDelta, resolvedEdgeDelta + 1, 255);
        var resolvedBackgroundCorrection = Math.Clamp(backgroundCorrectionPercent, 0, 100);
        // The residual Mat is disposed when this method returns. CompleteForegroundMap reads it
        // only synchronously before that.
        using var corrected = BuildBackgroundCorrectedSignal(
            gray8,
            backgroundRadius,
            resolvedBackgroundCorrection,
            out var referenceBackground);
        // With the clamps above, the two thresholds fall in 0..253 and 1..254, and the core
        // threshold is always strictly above the foreground threshold, so the core map is the
        // stricter of the two masks on the same residual.
        var foregroundThreshold = resolvedEdgeDelta - 1;
        var coreThreshold = resolvedCoreDelta - 1;
        var foreground = CoreLogicMath.BuildForegroundMapFromMat(corrected, foregroundThreshold);
        var coreSupport = CoreLogicMath.BuildForegroundMapFromMat(corrected, coreThreshold);
        return CompleteForegroundMap(
            corrected,
            foreground,
            coreSupport,
            resolvedEdgeDelta,
            resolvedCoreDelta,
            resolvedBackgroundCorrection,
            referenceBackground,
            minArea,
            maxArea,
            normalForeground,
            out diagnostics,
            out denseSplitForeground,
            out _);
    }

    /// <summary>
    /// 16-bit pipeline with the same flow as the 8-bit one, plus an optional validity mask and
    /// profiler, and it exposes the final component list. The mask must hold at least width*height
    /// bytes. Zero entries mark invalid pixels, which are excluded from the background estimate,
    /// its median and the thresholds, and are cleared from both output maps.
    /// </summary>
    internal static byte[] BuildForegroundMap16(
        Mat gray16,
        int backgroundRadius,
        int edgeDelta,
        int coreDelta,
        int minArea,
        int maxArea,
        byte[]? normalForeground,
        out Diagnostics diagnostics,
        out byte[] denseSplitForeground,
        out SegObjects finalComponents,
        int backgroundCorrectionPercent = 100,
        byte[]? validityMask = null,
        Action<string, TimeSpan>? profiler = null)
    {
        if (gray16 == null || gray16.Empty())
            throw new ArgumentException("Dense nuclei processing requires a non-empty image.", nameof(gray16));
        if (gray16.Type() != MatType.CV_16UC1)
            throw new ArgumentException("16-bit dense nuclei processing requires a 16-bit grayscale image.", nameof(gray16));

        var resolvedEdgeDelta = Math.Clamp(edgeDelta, 1, 254);
        var resolvedCoreDelta = Math.Clamp(coreDelta, resolvedEdgeDelta + 1, 255);
        var resolvedBackgroundCorrection = Math.Clamp(backgroundCorrectionPercent, 0, 100);
        // The checked multiplication throws on images whose pixel count exceeds the int range,
        // instead of wrapping to a wrong buffer length.
        var pixelCount = checked(gray16.Width * gray16.Height);
        if (validityMask != null && validityMask.Length < pixelCount)
            throw new ArgumentException("Validity mask is smaller than the Dense image.", nameof(validityMask));
        var stageStart = ProfileStart(profiler);
        using var corrected = BuildBackgroundCorrectedSignal16(
            gray16,
            backgroundRadius,
            resolvedBackgroundCorrection,
            out var referenceBackground,
            validityMask,
            profiler);
        ProfileStop(profiler, "Background correction", stageStart);
        stageStart = ProfileStart(profiler);
        // Both threshold calls run with adaptive mode off and a zero background radius on a
        // residual whose background the opening has already removed. They differ only in the
        // threshold, so foreground and core support come from the same signal.
        var foreground = CoreLogicMath.BuildForegroundMap16(
            corrected,
            bgRadius: 0,
            minAboveBg: 0f,
            absFloor: 0f,
            useAdaptive: false,
            trueThreshold: resolvedEdgeDelta - 1,
            maxThreshold: 0,
            allowVector256: true,
            allowVector128: true,
            validityMask: validityMask);
        var coreSupport = CoreLogicMath.BuildForegroundMap16(
            corrected,
            bgRadius: 0,
            minAboveBg: 0f,
            absFloor: 0f,
            useAdaptive: false,
            trueThreshold: resolvedCoreDelta - 1,
            maxThreshold: 0,
            allowVector256: true,
            allowVector128: true,
            validityMask: validityMask);
        ProfileStop(profiler, "Edge and core thresholds", stageStart);
        return CompleteForegroundMap(
            corrected,
            foreground,
            coreSupport,
            resolvedEdgeDelta,
            resolvedCoreDelta,
            resolvedBackgroundCorrection,
            referenceBackground,
            minArea,
            maxArea,
            normalForeground,
            out diagnostics,
            out denseSplitForeground,
            out finalComponents,
            validityMask,
            profiler);
    }

    /// <summary>
    /// Shared second half of both pipelines. The foreground is edited in place and returned,
    /// coreSupport is only read, and denseSplitForeground is newly allocated. That split map is
    /// nonzero only at surviving pixels of split components, where it holds their candidate flags.
    /// Stage order: initial components and optional Normal support, hole filling, validity masking,
    /// component refresh, core rejection, typical area, candidate classification, peak scoring,
    /// partitioning, and a final extraction with support check. Diagnostics are filled on each of
    /// the three return paths.
    /// </summary>
    private static byte[] CompleteForegroundMap(
        Mat residual,
        byte[] foreground,
        byte[] coreSupport,
        int edge,
        int core,
        int correctionPercent,
        int referenceBackground,
        int minArea,
        int maxArea,
        byte[]? normalForeground,
        out Diagnostics diagnostics,
        out byte[] denseSplitForeground,
        out SegObjects finalComponents,
        byte[]? validityMask = null,
        Action<string, TimeSpan>? profiler = null)
    {
        var width = residual.Width;
        var height = residual.Height;
        var pixelCount = checked(width * height);
        denseSplitForeground = new byte[pixelCount];
        // Area limits get floors so later ratios stay meaningful. For example, min 0 and max 0
        // become 1 and 2, and the maximum always exceeds the minimum.
        var effectiveMinArea = Math.Max(1, minArea);
        var effectiveMaxArea = Math.Max(effectiveMinArea + 1, maxArea);
        var stageStart = ProfileStart(profiler);
        SegObjects? components = null;
        SegObjects? normalSupportComponents = null;
        byte[]? normalSupport = null;

        // The initial Dense and Normal component extractions are independent; relative size
        // calibration cannot start until both masks are complete.
        if (normalForeground == null || CpuBudget.RecommendedComputeWorkers < 2)
        {
            components = ThreshImage.Extract(foreground, width, height, null, 0f);
            if (normalForeground != null)
                normalSupport = BuildNormalSupportMask(
                    normalForeground,
                    width,
                    height,
                    effectiveMinArea,
                    out normalSupportComponents);
        }
        else
        {
            // Each lambda writes only its own captured variable, and Parallel.Invoke returns only
            // after both have finished, so the results are visible to the code below.
            Parallel.Invoke(
                new ParallelOptions { MaxDegreeOfParallelism = 2 },
                () => components = ThreshImage.Extract(foreground, width, height, null, 0f),
                () => normalSupport = BuildNormalSupportMask(
                    normalForeground,
                    width,
                    height,
                    effectiveMinArea,
                    out normalSupportComponents));
        }

        // In Normal mode this overwrites the Dense foreground with the Normal support mask; the
        // Dense components serve only to count those that never touch support. Without Normal
        // foreground it returns 0 and leaves the foreground alone.
        var rejectedUnsupportedComponentCount = SetForegroundToNormalSupport(
            components!,
            foreground,
            normalSupport,
            width);
        ProfileStop(profiler, "Initial components and normal support", stageStart);

        var surfaceStart = ProfileStart(profiler);
        // In Normal mode only Normal support components larger than the maximum area are hole
        // filled. Otherwise FillDenseEllipses runs over the whole foreground, and a positive count
        // means pixels changed.
        var normalHoleFillRequired = normalForeground != null;
        bool holesFilled;
        if (normalHoleFillRequired)
        {
            holesFilled = FillOversizedNormalComponents(
                foreground,
                normalSupportComponents,
                width,
                height,
                effectiveMaxArea,
                profiler);
        }
        else
        {
            stageStart = ProfileStart(profiler);
            holesFilled = FillDenseEllipses(foreground, width, height, effectiveMaxArea) > 0;
            ProfileStop(profiler, "Surface bounded hole fill", stageStart);
        }
        stageStart = ProfileStart(profiler);
        // Applied after hole filling so that pixels added inside invalid areas are cleared before
        // components are measured.
        CoreLogicMath.ApplyValidityMask(foreground, validityMask, pixelCount);
        ProfileStop(profiler, "Surface validity mask", stageStart);
        // The earlier Normal components are reused only when the foreground still equals the
        // support mask exactly, meaning no hole was filled and no validity clearing ran. That mask
        // is the union of exactly those components, so re-extraction would find the same set.
        if (!holesFilled && validityMask == null && normalSupportComponents != null)
        {
            components = normalSupportComponents;
        }
        else
        {
            stageStart = ProfileStart(profiler);
            components = ThreshImage.Extract(foreground, width, height, null, 0f);
            ProfileStop(profiler, "Surface component extraction", stageStart);
        }

        stageStart = ProfileStart(profiler);
        // The core-support rejection applies only without Normal support. In Normal mode it is
        // skipped and reported as zero.
        var rejectedCorelessComponentCount = normalForeground == null
            ? RejectCorelessComponents(components, foreground, coreSupport, width, effectiveMinArea)
            : 0;
        // RejectCorelessComponents clears pixels in the foreground but leaves the list untouched,
        // so the list is rebuilt whenever something was removed.
        if (rejectedCorelessComponentCount > 0)
            components = ThreshImage.Extract(foreground, width, height, null, 0f);
        // Median area of components within [min, max]. It is 0 when fewer than three qualify,
        // which sends control to the early return below.
        var typicalArea = FindTypicalArea(components, effectiveMinArea, effectiveMaxArea);
        // Counts Normal components accepted by size. The split loop lowers this count for each
        // such component it splits.
        var preservedNormalComponentCount = normalHoleFillRequired
            ? CountAcceptedNormalComponents(components, effectiveMinArea, effectiveMaxArea)
            : 0;
        ProfileStop(profiler, "Surface component filtering and statistics", stageStart);
        ProfileStop(profiler, "Surface cleanup and component refresh", surfaceStart);

        // With no components or no typical area, no split is tried. The foreground is returned
        // with an all-zero split map and zeroed split counters.
        if (components.Count == 0 || typicalArea <= 0)
        {
            finalComponents = components;
            diagnostics = new Diagnostics(
                edge,
                core,
                correctionPercent,
                referenceBackground,
                components.Count,
                preservedNormalComponentCount,
                rejectedCorelessComponentCount,
                rejectedUnsupportedComponentCount,
                0,
                0,
                0,
                0,
                typicalArea);
            return foreground;
        }

        // Worked example: typical area 200 and min area 50 give a relative threshold of max(100,
        // 320) = 320 and a crowded threshold of max(100, 190) = 190. Both thresholds are always at
        // least twice the minimum area.
        var relativeCandidateArea = Math.Max(effectiveMinArea * 2, (int)Math.Ceiling(typicalArea * 1.6));
        var crowdedCandidateArea = Math.Max(effectiveMinArea * 2, (int)Math.Ceiling(typicalArea * 0.95));
        stageStart = ProfileStart(profiler);
        // The summed-area table is built once so each crowded-neighbourhood test costs four
        // lookups rather than a window scan.
        var foregroundIntegral = BuildForegroundIntegral(foreground, width, height);
        ProfileStop(profiler, "Foreground integral", stageStart);
        stageStart = ProfileStart(profiler);
        // The list is allocated only when the first candidate appears; null after the loop means
        // no component qualified.
        List<(SegObject Component, DenseNucleiClassification Reason)>? candidates = null;
        foreach (var component in components)
        {
            var reason = ClassifyCandidate(
                component,
                effectiveMaxArea,
                relativeCandidateArea,
                crowdedCandidateArea,
                foregroundIntegral,
                width,
                height,
                typicalArea);
            if (reason != DenseNucleiClassification.None)
                (candidates ??= new List<(SegObject Component, DenseNucleiClassification Reason)>()).Add((component, reason));
        }
        ProfileStop(profiler, "Candidate precheck", stageStart);
        // No candidate: the same validity masking as the final path is applied to both outputs,
        // and the split counters stay zero.
        if (candidates == null)
        {
            finalComponents = components;
            CoreLogicMath.ApplyValidityMask(foreground, validityMask, pixelCount);
            CoreLogicMath.ApplyValidityMask(denseSplitForeground, validityMask, pixelCount);
            diagnostics = new Diagnostics(
                edge,
                core,
                correctionPercent,
                referenceBackground,
                components.Count,
                preservedNormalComponentCount,
                rejectedCorelessComponentCount,
                rejectedUnsupportedComponentCount,
                0,
                0,
                0,
                0,
                typicalArea);
            return foreground;
        }

        stageStart = ProfileStart(profiler);
        // The score map is built only when candidates exist, because it is the costliest stage:
        // six Gaussian blurs, a smoothing blur and two dilations.
        var scores = BuildPeakScoreMap(residual, coreSupport, typicalArea, validityMask, profiler);
        ProfileStop(profiler, "Peak score map", stageStart);
        var selectedPeakCount = 0;
        var splitComponentCount = 0;
        var producedChildCount = 0;
        stageStart = ProfileStart(profiler);
        // The pooled buffer may be longer than pixelCount, so only the first pixelCount entries
        // are used and initialised. TryPartitionComponent restores every pixel it labels to
        // UnassignedLabel on each exit, so every candidate starts from the all-unassigned state
        // without refilling.
        var labels = ArrayPool<byte>.Shared.Rent(pixelCount);
        Array.Fill(labels, UnassignedLabel, 0, pixelCount);
        try
        {
            foreach (var candidate in candidates)
            {
                var component = candidate.Component;
                var reason = candidate.Reason;
                // A candidate can carry several flags. The oversized flag takes precedence: it
                // skips the support test and allows geometric fallback peaks.
                var oversized = (reason & DenseNucleiClassification.OversizedComponent) != 0;
                var crowded = (reason & DenseNucleiClassification.CrowdedNeighborhood) != 0;
                var peaks = SelectComponentPeaks(
                    component,
                    scores,
                    width,
                    typicalArea);
                // Non-oversized candidates need either two DoG-backed peaks or a crowded
                // neighbourhood before they are split. Their selected peaks are counted in the
                // diagnostics even when the candidate is then skipped.
                if (!oversized)
                {
                    selectedPeakCount += peaks.Count;
                    if (!HasSupportedUnderMaximumSplit(peaks, crowded))
                        continue;
                }
                else
                {
                    // Oversized components with fewer than two intensity peaks get their peaks
                    // from BuildGeometricFallbackPeaks, using the typical area.
                    if (peaks.Count < 2)
                        peaks = BuildGeometricFallbackPeaks(component, typicalArea);
                    selectedPeakCount += peaks.Count;
                }

                // Either branch can still end with fewer than two peaks. A partition needs at
                // least two seeds, so the candidate stays whole.
                if (peaks.Count < 2)
                    continue;
                // On failure the foreground is untouched. On success the separating-line pixels of
                // this component are zeroed in the foreground.
                if (!TryPartitionComponent(
                    component,
                    peaks,
                    foreground,
                    labels,
                    width,
                    height,
                    effectiveMinArea,
                    effectiveMaxArea,
                    typicalArea,
                    out var children))
                {
                    continue;
                }

                splitComponentCount++;
                producedChildCount += children;
                // Runs after a successful partition, so only pixels that are still foreground (the
                // children, not the separating lines) get the flags.
                MarkSplitComponent(
                    component,
                    foreground,
                    denseSplitForeground,
                    width,
                    reason);
                // Non-oversized candidates have at least twice the minimum area and at most the
                // maximum, so they were counted as accepted Normal components. Once split, such a
                // component no longer counts as preserved.
                if (normalHoleFillRequired && !oversized)
                    preservedNormalComponentCount--;
            }
        }
        finally
        {
            // The buffer is returned even if a partition throws.
            ArrayPool<byte>.Shared.Return(labels);
        }

        ProfileStop(profiler, "Candidate selection and partitioning", stageStart);
        stageStart = ProfileStart(profiler);
        // Without any split, the components extracted before the loop still describe the
        // foreground.
        if (splitComponentCount == 0)
        {
            finalComponents = components;
        }
        else
        {
            // Splitting changed connectivity, so the final list is extracted again from the edited
            // foreground.
            finalComponents = ThreshImage.Extract(foreground, width, height, null, 0f);
            // Peak selection cannot introduce foreground outside a connected High/Normal area.
            rejectedUnsupportedComponentCount += RejectComponentsWithoutNormalSupport(
                finalComponents,
                foreground,
                normalSupport,
                width,
                effectiveMinArea);
        }
        // Final masking keeps every invalid pixel out of both outputs, including split flags
        // written inside invalid areas.
        CoreLogicMath.ApplyValidityMask(foreground, validityMask, pixelCount);
        CoreLogicMath.ApplyValidityMask(denseSplitForeground, validityMask, pixelCount);
        ProfileStop(profiler, "Final component validation", stageStart);
        // ComponentCount reports the count before splitting. CandidateComponentCount covers every
        // flagged component, including those left whole.
        diagnostics = new Diagnostics(
            edge,
            core,
            correctionPercent,
            referenceBackground,
            components.Count,
            preservedNormalComponentCount,
            rejectedCorelessComponentCount,
            rejectedUnsupportedComponentCount,
            candidates.Count,
            selectedPeakCount,
            splitComponentCount,
            producedChildCount,
            typicalArea);
        return foreground;
    }

    /// <summary>
    /// Combines independent flags. With typical area 200, min 50 and max 800: area 900 is oversized
    /// and a relative outlier, and also crowded if its neighbourhood is dense; area 250 can only be
    /// crowded; area 150 gets None. Thanks to short-circuit evaluation, the integral lookup runs
    /// only for components that reach the crowded area.
    /// </summary>
    private static DenseNucleiClassification ClassifyCandidate(
        SegObject component,
        int effectiveMaxArea,
        int relativeCandidateArea,
        int crowdedCandidateArea,
        int[] foregroundIntegral,
        int width,
        int height,
        int typicalArea)
    {
        var classification = DenseNucleiClassification.None;
        if (component.Count > effectiveMaxArea)
            classification |= DenseNucleiClassification.OversizedComponent;
        if (component.Count >= relativeCandidateArea)
            classification |= DenseNucleiClassification.RelativeSizeOutlier;
        if (component.Count >= crowdedCandidateArea
            && HasDenseNeighborhood(component, foregroundIntegral, width, height, typicalArea))
        {
            classification |= DenseNucleiClassification.CrowdedNeighborhood;
        }

        return classification;
    }

    /// <summary>
    /// Writes the flag byte for pixels that are still foreground. Separating-line pixels zeroed by
    /// the partition stay 0 in both maps.
    /// </summary>
    private static void MarkSplitComponent(
        SegObject component,
        byte[] foreground,
        byte[] denseSplitForeground,
        int width,
        DenseNucleiClassification classification)
    {
        var componentPoints = component.AsSpan();
        for (var i = 0; i < componentPoints.Length; i++)
        {
            var point = componentPoints[i];
            var index = point.Y * width + point.X;
            if (foreground[index] != 0)
                denseSplitForeground[index] = (byte)classification;
        }
    }

    /// <summary>
    /// Estimates the background with a grey-level opening (erosion then dilation) using an
    /// elliptical footprint. The kernel size is 4*max(3, radius)+1, clamped to 9..121 and then
    /// capped by the image's smaller side made odd. Examples: radius 10 gives 41, radius 1 gives
    /// 13, radius 40 gives 121, and in a 20x30 image 41 is capped to 19. The returned Mat is owned
    /// by the caller.
    /// </summary>
    internal static Mat BuildBackgroundCorrectedSignal(
        Mat gray8,
        int backgroundRadius,
        int backgroundCorrectionPercent,
        out int referenceBackground)
    {
        if (gray8 == null || gray8.Empty())
            throw new ArgumentException("Dense background correction requires a non-empty image.", nameof(gray8));
        if (gray8.Type() != MatType.CV_8UC1)
            throw new ArgumentException("Dense background correction requires an 8-bit grayscale image.", nameof(gray8));

        var smallerSide = Math.Min(gray8.Width, gray8.Height);
        // An even smaller side is reduced by one so a capped kernel stays odd and fits inside the
        // image.
        if ((smallerSide & 1) == 0)
            smallerSide--;
        var kernelSize = Math.Clamp(Math.Max(3, backgroundRadius) * 4 + 1, 9, 121);
        if (kernelSize > smallerSide)
            kernelSize = smallerSide;
        if (kernelSize < 3)
            kernelSize = 3;
        if ((kernelSize & 1) == 0)
            kernelSize--;

        var kernel = GetBackgroundKernel(kernelSize);
        using var background = MorphologyOpenExactParallel(gray8, kernel);
        // The median of the opened background becomes the reported reference level and the offset
        // used for partial correction.
        referenceBackground = FindMedianByte(background);

        var percent = Math.Clamp(backgroundCorrectionPercent, 0, 100);
        var corrected = new Mat();
        // Full correction is a saturating subtraction, so pixels darker than the local background
        // become 0.
        if (percent == 100)
        {
            Cv2.Subtract(gray8, background, corrected);
            return corrected;
        }

        // Partial correction computes image − f·background − (1−f)·reference in float. Example
        // with f 0.5, reference 40, pixel 100 over background 60: 100 − 30 − 20 = 50, whereas full
        // correction gives 40. Conversion back to 8-bit saturates negative results to 0.
        var factor = percent / 100d;
        using var image32 = new Mat();
        using var background32 = new Mat();
        gray8.ConvertTo(image32, MatType.CV_32FC1);
        background.ConvertTo(background32, MatType.CV_32FC1);
        var destinationOffset = -(1d - factor) * referenceBackground;
        using var adjusted32 = new Mat();
        Cv2.AddWeighted(image32, 1, background32, -factor, destinationOffset, adjusted32);
        adjusted32.ConvertTo(corrected, MatType.CV_8UC1);
        return corrected;
    }

    /// <summary>
    /// 16-bit variant with the same kernel sizing. The background comes from a validity-aware
    /// opening, and the median uses only valid pixels. The reported reference is the 16-bit median
    /// shifted to 8-bit scale (for example 0x2A40 becomes 42), while partial correction uses the
    /// full 16-bit median. Invalid pixels are zeroed in the returned residual.
    /// </summary>
    internal static Mat BuildBackgroundCorrectedSignal16(
        Mat gray16,
        int backgroundRadius,
        int backgroundCorrectionPercent,
        out int referenceBackground,
        byte[]? validityMask = null,
        Action<string, TimeSpan>? profiler = null)
    {
        if (gray16 == null || gray16.Empty())
            throw new ArgumentException("Dense background correction requires a non-empty image.", nameof(gray16));
        if (gray16.Type() != MatType.CV_16UC1)
            throw new ArgumentException("16-bit dense background correction requires a 16-bit grayscale image.", nameof(gray16));
        var pixelCount = checked(gray16.Width * gray16.Height);
        if (validityMask != null && validityMask.Length < pixelCount)
            throw new ArgumentException("Validity mask is smaller than the Dense image.", nameof(validityMask));

        var stageStart = ProfileStart(profiler);
        var smallerSide = Math.Min(gray16.Width, gray16.Height);
        if ((smallerSide & 1) == 0) smallerSide--;
        var kernelSize = Math.Clamp(Math.Max(3, backgroundRadius) * 4 + 1, 9, 121);
        if (kernelSize > smallerSide) kernelSize = smallerSide;
        if (kernelSize < 3) kernelSize = 3;
        if ((kernelSize & 1) == 0) kernelSize--;
        var kernel = GetBackgroundKernel(kernelSize);
        ProfileStop(profiler, "Background kernel setup", stageStart);
        stageStart = ProfileStart(profiler);
        using var background = BuildMorphologicalBackground16(gray16, kernel, validityMask);
        ProfileStop(profiler, "Background morphology", stageStart);
        stageStart = ProfileStart(profiler);
        var referenceWide = FindMedianUShort(background, validityMask);
        referenceBackground = referenceWide >> 8;
        ProfileStop(profiler, "Background median", stageStart);
        var percent = Math.Clamp(backgroundCorrectionPercent, 0, 100);
        var corrected = new Mat();
        stageStart = ProfileStart(profiler);
        if (percent == 100)
        {
            // Cv2.Subtract saturates 16-bit results at 0, so pixels below the background give 0
            // rather than wrapping.
            Cv2.Subtract(gray16, background, corrected);
            SetInvalidPixels16(corrected, validityMask, 0, allowVector256: true, allowVector128: true);
            ProfileStop(profiler, "Background residual", stageStart);
            return corrected;
        }

        var factor = percent / 100d;
        using var image32 = new Mat();
        using var background32 = new Mat();
        gray16.ConvertTo(image32, MatType.CV_32FC1);
        background.ConvertTo(background32, MatType.CV_32FC1);
        var destinationOffset = -(1d - factor) * referenceWide;
        using var adjusted32 = new Mat();
        Cv2.AddWeighted(image32, 1, background32, -factor, destinationOffset, adjusted32);
        // Float results outside 0..65535 saturate during conversion, and invalid pixels are then
        // forced to 0.
        adjusted32.ConvertTo(corrected, MatType.CV_16UC1);
        SetInvalidPixels16(corrected, validityMask, 0, allowVector256: true, allowVector128: true);
        ProfileStop(profiler, "Background residual", stageStart);
        return corrected;
    }

    /// <summary>
    /// Lazy with ExecutionAndPublication ensures only one Mat is built per size. When concurrent
    /// GetOrAdd calls race, only the Lazy stored in the dictionary is ever evaluated. Sizes are
    /// always odd values from 3 to 121.
    /// </summary>
    private static Mat GetBackgroundKernel(int kernelSize)
    {
        // The footprint is immutable, represents the same stable diameter on each axis, and may be
        // read concurrently by multiple dense workers.
        return BackgroundKernels.GetOrAdd(
            kernelSize,
            static size => new Lazy<Mat>(
                () => Cv2.GetStructuringElement(
                    MorphShapes.Ellipse,
                    new OpenCvSharp.Size(size, size)),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    private static Mat BuildMorphologicalBackground16(Mat gray16, Mat backgroundElement, byte[]? validityMask)
    {
        // Without a mask this is a plain opening.
        if (validityMask == null)
            return MorphologyOpenExactParallel(gray16, backgroundElement);
        // Invalid pixels are raised to the maximum before erosion so they cannot pull the background down.
        using var mask = gray16.Clone();
        SetInvalidPixels16(mask, validityMask, 65535, allowVector256: true, allowVector128: true);
        using var eroded = MorphologyPhaseExactParallel(mask, backgroundElement, erode: true);
        // After erosion, invalid pixels are set to 0 so the dilation, which takes maxima, cannot
        // spread their values into valid neighbours; the final output is also zero there.
        SetInvalidPixels16(eroded, validityMask, 0, allowVector256: true, allowVector128: true);
        var opened = MorphologyPhaseExactParallel(eroded, backgroundElement, erode: false);
        SetInvalidPixels16(opened, validityMask, 0, allowVector256: true, allowVector128: true);
        return opened;
    }

    /// <summary>
    /// Opening: erosion followed by dilation with the same element. The intermediate Mat is
    /// disposed and the result belongs to the caller.
    /// </summary>
    private static Mat MorphologyOpenExactParallel(Mat source, Mat kernel)
    {
        using var eroded = MorphologyPhaseExactParallel(source, kernel, erode: true);
        return MorphologyPhaseExactParallel(eroded, kernel, erode: false);
    }

    /// <summary>
    /// Example: height 1000 and kernel 41 give radius 20 and granularity 1000/40 = 25, so min(8,
    /// workers, 25) bands. A band whose output rows are 250–374 reads rows 230–394, runs the
    /// operation, skips the first 20 result rows and copies 125 rows. Bands split rows only and
    /// keep the full width, so column borders behave as in a single call.
    /// </summary>
    private static Mat MorphologyPhaseExactParallel(Mat source, Mat kernel, bool erode)
    {
        // Overlapping a processing band by the kernel radius exactly reproduces the global
        // morphology at each seam.
        int width = source.Width, height = source.Height;
        int dependencyRadius = kernel.Height / 2;
        int granularity = Math.Max(1, height / Math.Max(1, dependencyRadius * 2));
        int workers = Math.Min(Math.Min(8, CpuBudget.RecommendedComputeWorkers), granularity);
        // Avoid thread/pool overhead when no overlapped band split would be created.
        if (workers <= 1)
        {
            var direct = new Mat();
            if (erode)
                Cv2.Erode(source, direct, kernel);
            else
                Cv2.Dilate(source, direct, kernel);
            return direct;
        }
        // Consecutive output ranges tile rows 0..height exactly, so every row of the uninitialised
        // result is written by one band.
        var result = new Mat(height, width, source.Type());
        try
        {
            Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers },
                worker =>
                {
                    int outputStart = height * worker / workers;
                    int outputEnd = height * (worker + 1) / workers;
                    int sourceStart = Math.Max(0, outputStart - dependencyRadius);
                    int sourceEnd = Math.Min(height, outputEnd + dependencyRadius);
                    using var sourceBand = new Mat(source, new OpenCvSharp.Rect(0, sourceStart, width, sourceEnd - sourceStart));
                    using var resultBand = new Mat();
                    if (erode)
                        Cv2.Erode(sourceBand, resultBand, kernel);
                    else
                        Cv2.Dilate(sourceBand, resultBand, kernel);
                    int trim = outputStart - sourceStart;
                    int rows = outputEnd - outputStart;
                    using var trimmed = new Mat(resultBand, new OpenCvSharp.Rect(0, trim, width, rows));
                    using var destination = new Mat(result, new OpenCvSharp.Rect(0, outputStart, width, rows));
                    trimmed.CopyTo(destination);
                });
            return result;
        }
        catch
        {
            // Disposes the partly written result if any band throws; Parallel.For reports band
            // failures as an AggregateException.
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes value into every pixel whose mask byte is zero. The mask is packed row-major with
    /// width bytes per row, while the image may have a padded step. A null mask returns before any
    /// image check. Each row runs 32-pixel chunks, then 16-pixel chunks, then a scalar tail.
    /// Uniform chunks are skipped or filled in bulk, and mixed chunks are broken down to 8-byte
    /// groups and then single pixels.
    /// </summary>
    internal static unsafe void SetInvalidPixels16(
        Mat image,
        byte[]? validityMask,
        ushort value,
        bool allowVector256 = true,
        bool allowVector128 = true)
    {
        if (validityMask == null)
            return;
        if (image == null || image.Empty())
            throw new ArgumentException("Dense validity masking requires a non-empty image.", nameof(image));
        if (image.Type() != MatType.CV_16UC1)
            throw new ArgumentException("Dense validity masking requires a 16-bit grayscale image.", nameof(image));
        var width = image.Width;
        var height = image.Height;
        var pixelCount = checked(width * height);
        if (validityMask.Length < pixelCount)
            throw new ArgumentException("Validity mask is smaller than the image.", nameof(validityMask));

        var imageBase = (byte*)image.DataPointer;
        var imageStep = image.Step();
        fixed (byte* maskBase = validityMask)
        {
            for (var y = 0; y < height; y++)
            {
                // Image rows are addressed through the Mat step and mask rows through the packed
                // width.
                var pixels = (ushort*)(imageBase + y * imageStep);
                var validity = maskBase + y * width;
                var x = 0;
                if (allowVector256 && Vector256.IsHardwareAccelerated)
                {
                    var width256 = Vector256<byte>.Count;
                    // Each 32-byte mask vector covers 32 ushort pixels, that is 64 image bytes.
                    for (; x <= width - width256; x += width256)
                    {
                        // The mask may contain any non-zero validity representation. Normalize it once
                        // so the general predicate path and the bulk-invalid fast path cannot diverge.
                        var valid = NormalizeValidity(Vector256.Load(validity + x));
                        var uniformity = ClassifyValidity(valid);
                        if (uniformity == MaskUniformity.AllInvalid)
                        {
                            // Fill a maximal contiguous invalid run at once.
                            var runStart = x;
                            x += width256;
                            // The run extension tests raw mask bytes for zero directly. This
                            // matches the normalized test, because normalization maps only zero
                            // bytes to zero.
                            while (x <= width - width256 &&
                                   Vector256.EqualsAll(Vector256.Load(validity + x), Vector256<byte>.Zero))
                            {
                                x += width256;
                            }
                            FillInvalidPixels(pixels + runStart, x - runStart, value);
                            continue;
                        }
                        if (uniformity == MaskUniformity.AllValid)
                        {
                            x += width256;
                            continue;
                        }

                        // The lower half covers pixels x..x+15 and the upper half x+16..x+31.
                        var lower = Vector256.GetLower(valid);
                        var upper = Vector256.GetUpper(valid);
                        // Mixed chunk: process each 128-bit half separately.
                        ProcessValidity(lower, pixels + x, value);
                        ProcessValidity(upper, pixels + x + Vector128<byte>.Count, value);
                        x += width256;
                    }
                }
                // The 128-bit loop resumes where the 256-bit loop stopped, taking a remaining
                // block of 16 columns before the scalar tail.
                if (allowVector128 && Vector128.IsHardwareAccelerated)
                {
                    var width128 = Vector128<byte>.Count;
                    for (; x <= width - width128; x += width128)
                    {
                        var valid = NormalizeValidity(Vector128.Load(validity + x));
                        var uniformity = ClassifyValidity(valid);
                        if (uniformity == MaskUniformity.AllInvalid)
                        {
                            var runStart = x;
                            x += width128;
                            while (x <= width - width128 &&
                                   Vector128.EqualsAll(Vector128.Load(validity + x), Vector128<byte>.Zero))
                            {
                                x += width128;
                            }
                            FillInvalidPixels(pixels + runStart, x - runStart, value);
                            continue;
                        }
                        if (uniformity == MaskUniformity.AllValid)
                        {
                            x += width128;
                            continue;
                        }
                        ProcessValidity(valid, pixels + x, value);
                        x += width128;
                    }
                }
                for (; x < width; x++)
                {
                    if (validity[x] == 0) pixels[x] = value;
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<byte> NormalizeValidity(Vector256<byte> validity)
    {
        // Convert invalid byte 0 to zero and every non-zero validity value to an all-ones byte mask.
        return Vector256.Xor(Vector256.Equals(validity, Vector256<byte>.Zero), Vector256.Create((byte)255));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> NormalizeValidity(Vector128<byte> validity)
    {
        return Vector128.Xor(Vector128.Equals(validity, Vector128<byte>.Zero), Vector128.Create((byte)255));
    }

    /// <summary>
    /// Expects normalized input where every byte is 0 or 255. A chunk of 31 valid bytes and one
    /// zero byte is Mixed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static MaskUniformity ClassifyValidity(Vector256<byte> validity)
    {
        var allOnes = Vector256.Create((byte)255);
        if (Avx.IsSupported)
        {
            // VPTEST: ZF is set when validity is all zero and CF when it is all ones;
            // neither flag means a mixed chunk.
            if (Avx.TestNotZAndNotC(validity, allOnes))
                return MaskUniformity.Mixed;
            // With the mixed case ruled out, the carry flag alone separates all ones from all
            // zero.
            return Avx.TestC(validity, allOnes)
                ? MaskUniformity.AllValid
                : MaskUniformity.AllInvalid;
        }

        if (Vector256.EqualsAll(validity, Vector256<byte>.Zero))
            return MaskUniformity.AllInvalid;
        return Vector256.EqualsAll(validity, allOnes)
            ? MaskUniformity.AllValid
            : MaskUniformity.Mixed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static MaskUniformity ClassifyValidity(Vector128<byte> validity)
    {
        var allOnes = Vector128.Create((byte)255);
        if (Sse41.IsSupported)
        {
            if (Sse41.TestNotZAndNotC(validity, allOnes))
                return MaskUniformity.Mixed;
            return Sse41.TestC(validity, allOnes)
                ? MaskUniformity.AllValid
                : MaskUniformity.AllInvalid;
        }

        if (Vector128.EqualsAll(validity, Vector128<byte>.Zero))
            return MaskUniformity.AllInvalid;
        return Vector128.EqualsAll(validity, allOnes)
            ? MaskUniformity.AllValid
            : MaskUniformity.Mixed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ProcessValidity(Vector128<byte> validity, ushort* pixels, ushort value)
    {
        var uniformity = ClassifyValidity(validity);
        if (uniformity == MaskUniformity.AllValid)
            return;
        if (uniformity == MaskUniformity.AllInvalid)
        {
            FillInvalidPixels(pixels, Vector128<byte>.Count, value);
            return;
        }

        // Process each 64-bit half independently. Decompose only unresolved eight-byte groups
        // so already eight-byte invalid/valid runs do not enter the per-pixel path.
        var lanes = Vector128.AsUInt64(validity);
        ProcessValidity(Vector128.GetElement(lanes, 0), pixels, value);
        ProcessValidity(Vector128.GetElement(lanes, 1), pixels + 8, value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ProcessValidity(ulong validity, ushort* pixels, ushort value)
    {
        if (validity == ulong.MaxValue)
            return;
        if (validity == 0)
        {
            FillInvalidPixels(pixels, 8, value);
            return;
        }
        // Decompose only the eight-byte groups that contain a valid/invalid transition.
        for (var byteIndex = 0; byteIndex < 8; byteIndex++)
        {
            if ((validity & (0xFFUL << (byteIndex * 8))) == 0)
                pixels[byteIndex] = value;
        }
    }

    /// <summary>
    /// 0 and 65535 have identical high and low bytes (0x00 or 0xFF), so a byte fill of count*2
    /// bytes gives the right ushort values. Other values such as 0x1234 need the per-pixel loop.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void FillInvalidPixels(ushort* pixels, int count, ushort value)
    {
        if (value == 0 || value == 65535)
        {
            Unsafe.InitBlockUnaligned(
                pixels,
                value == 0 ? (byte)0 : (byte)255,
                checked((uint)count * sizeof(ushort)));
            return;
        }

        for (var pixel = 0; pixel < count; pixel++)
            pixels[pixel] = value;
    }

    /// <summary>
    /// Counts components whose area lies inside the inclusive range [minArea, maxArea].
    /// </summary>
    private static int CountAcceptedNormalComponents(SegObjects components, int minArea, int maxArea)
    {
        var count = 0;
        foreach (var component in components)
        {
            if (component.Count >= minArea && component.Count <= maxArea)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Summed-area table with one extra zero row and column, stride width+1. Entry (y+1, x+1) holds
    /// the foreground count in rows 0..y and columns 0..x, computed as the entry above plus the
    /// running count of the current row. Example: a fully set 2x2 image ends with 4 in the last
    /// entry.
    /// </summary>
    private static int[] BuildForegroundIntegral(byte[] foreground, int width, int height)
    {
        var stride = width + 1;
        var integral = new int[checked(stride * (height + 1))];
        // One pass, replacing a window scan around every dense component candidate.
        for (var y = 0; y < height; y++)
        {
            var rowCount = 0;
            var sourceRow = y * width;
            var integralRow = (y + 1) * stride;
            var previousRow = y * stride;
            for (var x = 0; x < width; x++)
            {
                if (foreground[sourceRow + x] != 0)
                    rowCount++;
                integral[integralRow + x + 1] = integral[previousRow + x + 1] + rowCount;
            }
        }
        return integral;
    }

    /// <summary>
    /// Expands the component's bounding box by radius = max(4, round(3*sqrt(typicalArea/π))) and
    /// counts foreground in that window with four integral lookups, with right and bottom
    /// exclusive. Example: typical 200 gives a radius of 24. A 20x20 box away from the border then
    /// yields a 68x68 window (4624 pixels), dense only with at least 650 foreground pixels
    /// (3.25×200) and at least 12 percent of the window (555). Near the image edge the window
    /// shrinks.
    /// </summary>
    private static bool HasDenseNeighborhood(
        SegObject component,
        int[] integral,
        int width,
        int height,
        int typicalArea)
    {
        var points = component.AsSpan();
        if (points.Length == 0 || typicalArea <= 0)
            return false;
        var minX = width - 1;
        var maxX = 0;
        var minY = height - 1;
        var maxY = 0;
        foreach (var point in points)
        {
            if (point.X < minX) minX = point.X;
            if (point.X > maxX) maxX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.Y > maxY) maxY = point.Y;
        }

        var expectedDiameter = Math.Sqrt(typicalArea / Math.PI);
        var radius = Math.Max(4, (int)Math.Round(expectedDiameter * 3));
        var left = Math.Max(0, minX - radius);
        var right = Math.Min(width, maxX + radius + 1);
        var top = Math.Max(0, minY - radius);
        var bottom = Math.Min(height, maxY + radius + 1);
        var stride = width + 1;
        var localCount = integral[bottom * stride + right]
                         - integral[top * stride + right]
                         - integral[bottom * stride + left]
                         + integral[top * stride + left];
        var localArea = Math.Max(1, (right - left) * (bottom - top));
        return localCount >= typicalArea * 3.25 && localCount >= localArea * 0.12;
    }

    /// <summary>
    /// Peaks scoring at least CoreSupportedPeakScore come from DoG maxima, because intensity maxima
    /// score below it. Two such peaks, or a crowded neighbourhood, allow a split. Example: three
    /// peaks with only one DoG peak pass only when crowded.
    /// </summary>
    private static bool HasSupportedUnderMaximumSplit(List<Peak> peaks, bool crowded)
    {
        if (peaks.Count < 2)
            return false;

        var supportedPeakCount = 0;
        for (var i = 0; i < peaks.Count; i++)
        {
            if (peaks[i].Score >= CoreSupportedPeakScore)
                supportedPeakCount++;
        }
        return supportedPeakCount >= 2 || crowded;
    }

    /// <summary>
    /// Lower median by histogram. Example: pixels 10, 20, 30, 40 give target 1, and the running
    /// count first exceeds 1 at 20. Every caller passes a non-empty image, so the loop returns
    /// before the trailing 0.
    /// </summary>
    private static int FindMedianByte(Mat gray8)
    {
        var histogram = new int[256];
        var width = gray8.Width;
        var height = gray8.Height;
        unsafe
        {
            var basePointer = (byte*)gray8.DataPointer;
            var step = gray8.Step();
            for (var y = 0; y < height; y++)
            {
                var row = basePointer + y * step;
                for (var x = 0; x < width; x++)
                    histogram[row[x]]++;
            }
        }

        var target = (width * height - 1) / 2;
        var cumulative = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            cumulative += histogram[value];
            if (cumulative > target)
                return value;
        }
        return 0;
    }

    /// <summary>
    /// Two-pass radix median over valid pixels. The first pass histograms the high bytes and picks
    /// the bucket holding the lower-median rank. The second pass histograms the low bytes of pixels
    /// in that bucket only. Both histograms sit on the stack, 4 KB each. Returns 0 when no pixel is
    /// valid.
    /// </summary>
    private static ushort FindMedianUShort(Mat gray16, byte[]? validityMask = null)
    {
        // Four interleaved 256-bin copies: neighbouring pixels update different copies, so runs of
        // equal values do not all increment the same counter. The copies are summed when the
        // buckets are scanned.
        Span<int> firstHistogram = stackalloc int[1 << 10];
        firstHistogram.Clear();
        var width = gray16.Width;
        var height = gray16.Height;
        unsafe
        {
            var basePointer = (byte*)gray16.DataPointer;
            var step = gray16.Step();
            var validCount = 0;
            for (var y = 0; y < height; y++)
            {
                var row = (ushort*)(basePointer + y * step);
                var maskRow = y * width;
                var x = 0;
                if (validityMask == null)
                {
                    for (; x <= width - 4; x += 4)
                    {
                        // Four independent coarse bins per loop.
                        ++firstHistogram[row[x] >> 8];
                        ++firstHistogram[256 + (row[x + 1] >> 8)];
                        ++firstHistogram[512 + (row[x + 2] >> 8)];
                        ++firstHistogram[768 + (row[x + 3] >> 8)];
                    }
                    for (; x < width; x++)
                        ++firstHistogram[row[x] >> 8];
                    validCount += width;
                    continue;
                }

                for (; x < width; x++)
                {
                    if (validityMask[maskRow + x] == 0)
                        continue;
                    ++firstHistogram[row[x] >> 8];
                    validCount++;
                }
            }

            if (validCount == 0)
                return 0;
            // Example: 11 valid pixels give target 5. If bucket 0 holds 3 pixels and bucket 1
            // holds 4, the running count reaches 3 and then 7 > 5, so high = 1. The remaining rank
            // is 2, the third-smallest value in bucket 1.
            var target = (validCount - 1) / 2;
            var cumulative = 0;
            var high = 0;
            for (; high < 256; high++)
            {
                var count = firstHistogram[high] + firstHistogram[256 + high] +
                            firstHistogram[512 + high] + firstHistogram[768 + high];
                var next = cumulative + count;
                if (next > target)
                    break;
                cumulative = next;
            }

            Span<int> secondHistogram = stackalloc int[1 << 10];
            secondHistogram.Clear();
            for (var y = 0; y < height; y++)
            {
                var row = (ushort*)(basePointer + y * step);
                var maskRow = y * width;
                var x = 0;
                if (validityMask == null)
                {
                    for (; x <= width - 4; x += 4)
                    {
                        var p0 = row[x];
                        var p1 = row[x + 1];
                        var p2 = row[x + 2];
                        var p3 = row[x + 3];

                        if (p0 >> 8 == high)
                            ++secondHistogram[p0 & 255];
                        if (p1 >> 8 == high)
                            ++secondHistogram[256 + (p1 & 255)];
                        if (p2 >> 8 == high)
                            ++secondHistogram[512 + (p2 & 255)];
                        if (p3 >> 8 == high)
                            ++secondHistogram[768 + (p3 & 255)];
                    }
                    for (; x < width; x++)
                    {
                        var pixel = row[x];
                        if ((pixel >> 8) == high)
                            ++secondHistogram[pixel & 255];
                    }
                    continue;
                }
                for (; x < width; x++)
                {
                    if (validityMask[maskRow + x] == 0) continue;
                    var pixel = row[x];
                    if ((pixel >> 8) == high)
                        ++secondHistogram[pixel & 255];
                }
            }
            var remaining = target - cumulative;
            cumulative = 0;
            for (var low = 0; low < 256; low++)
            {
                cumulative += secondHistogram[low] + secondHistogram[256 + low] + secondHistogram[512 + low] + secondHistogram[768 + low];
                if (cumulative > remaining)
                    return (ushort)((high << 8) | low);
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns false without allocating when no component exceeds the maximum area. Otherwise it
    /// copies only the oversized components into a separate mask, runs FillDenseEllipses on that
    /// mask, and merges whatever the mask then holds into the foreground, but only when that call
    /// reported a nonzero count. Components must be non-null; Normal mode always supplies them.
    /// </summary>
    private static bool FillOversizedNormalComponents(
        byte[] foreground,
        SegObjects? components,
        int width,
        int height,
        int maximumAcceptedArea,
        Action<string, TimeSpan>? profiler = null)
    {
        var hasOversizedComponent = false;
        foreach (var component in components!)
        {
            if (component.Count > maximumAcceptedArea)
            {
                hasOversizedComponent = true;
                break;
            }
        }
        if (!hasOversizedComponent)
            return false;

        var stageStart = ProfileStart(profiler);
        var fillMask = new byte[checked(width * height)];
        foreach (var component in components)
        {
            if (component.Count <= maximumAcceptedArea)
                continue;
            foreach (var point in component.AsSpan())
                fillMask[point.Y * width + point.X] = 1;
        }

        ProfileStop(profiler, "Surface oversized mask build", stageStart);
        stageStart = ProfileStart(profiler);
        var holesFilled = FillDenseEllipses(fillMask, width, height, maximumAcceptedArea);
        ProfileStop(profiler, "Surface oversized hole fill", stageStart);
        if (holesFilled == 0)
            return false;

        stageStart = ProfileStart(profiler);
        for (var pixel = 0; pixel < foreground.Length; pixel++)
        {
            if (fillMask[pixel] != 0)
                foreground[pixel] = 1;
        }

        ProfileStop(profiler, "Surface oversized mask merge", stageStart);
        return true;
    }

    /// <summary>
    /// A Dense component counts as touching if any of its pixels is set in support. The copy spans
    /// the whole support array, which BuildNormalSupportMask sizes to exactly width*height.
    /// </summary>
    private static int SetForegroundToNormalSupport(
        SegObjects denseComponents,
        byte[] foreground,
        byte[]? support,
        int width)
    {
        if (support == null)
            return 0;

        // Count Dense components that do not touch the supporting Normal area, then replace
        // the foreground with that support.
        var separated = 0;
        foreach (var component in denseComponents)
        {
            var componentPoints = component.AsSpan();
            var touches = false;
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                if (support[point.Y * width + point.X] == 0)
                    continue;
                touches = true;
                break;
            }

            if (!touches)
                separated++;
        }

        Array.Copy(support, foreground, support.Length);
        return separated;
    }

    /// <summary>
    /// A component needs clamp(ceil(0.05·min(area, minArea)), 2, 12) supporting pixels. For
    /// example, minArea 100 needs 5, minArea 20 needs 2 (1 raised to the floor), and minArea 400
    /// needs 12. The scan stops once enough are found, and a failing component is erased from the
    /// foreground and counted.
    /// </summary>
    private static int RejectComponentsWithoutNormalSupport(
        SegObjects denseComponents,
        byte[] foreground,
        byte[]? support,
        int width,
        int minArea)
    {
        if (support == null)
            return 0;

        var rejected = 0;
        foreach (var component in denseComponents)
        {
            var componentPoints = component.AsSpan();
            var requiredSupport = Math.Clamp(
                (int)Math.Ceiling(Math.Min(component.Count, minArea) * 0.05),
                2,
                12);
            var supportingPixels = 0;
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                if (support[point.Y * width + point.X] == 0)
                    continue;
                supportingPixels++;
                if (supportingPixels >= requiredSupport)
                    break;
            }

            if (supportingPixels >= requiredSupport)
                continue;

            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                foreground[point.Y * width + point.X] = 0;
            }
            rejected++;
        }
        return rejected;
    }

    /// <summary>
    /// Throws when the Normal mask is shorter than the image. Only Normal components of at least
    /// minArea enter the mask and the returned list, so small Normal specks never support Dense
    /// pixels.
    /// </summary>
    private static byte[] BuildNormalSupportMask(
        byte[] normalForeground,
        int width,
        int height,
        int minArea,
        out SegObjects supportedComponents)
    {
        var pixelCount = checked(width * height);
        if (normalForeground.Length < pixelCount)
            throw new ArgumentException("Normal foreground support is smaller than width * height.", nameof(normalForeground));

        var support = new byte[pixelCount];
        var normalComponents = ThreshImage.Extract(normalForeground, width, height, null, 0f);
        supportedComponents = new SegObjects();
        foreach (var component in normalComponents)
        {
            if (component.Count < minArea)
                continue;
            supportedComponents.Add(component);
            var componentPoints = component.AsSpan();
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                support[point.Y * width + point.X] = 1;
            }
        }
        return support;
    }

    /// <summary>
    /// Same support rule as the Normal check, but tested against the core mask. Example: a
    /// 300-pixel component with minArea 80 needs ceil(4) = 4 core pixels, or it is erased from the
    /// foreground.
    /// </summary>
    private static int RejectCorelessComponents(
        SegObjects components,
        byte[] foreground,
        byte[] coreSupport,
        int width,
        int minArea)
    {
        var rejected = 0;
        foreach (var component in components)
        {
            var componentPoints = component.AsSpan();
            var requiredSupport = Math.Clamp((int)Math.Ceiling(Math.Min(component.Count, minArea) * 0.05), 2, 12);
            var supportingPixels = 0;
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                if (coreSupport[point.Y * width + point.X] == 0)
                    continue;
                supportingPixels++;
                if (supportingPixels >= requiredSupport)
                    break;
            }
            if (supportingPixels >= requiredSupport)
                continue;
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                foreground[point.Y * width + point.X] = 0;
            }
            rejected++;
        }
        return rejected;
    }

    /// <summary>
    /// Repairs an existing foreground and returns a new array, leaving the input unchanged. It
    /// recomputes the background residual, core mask and peak scores, classifies each component
    /// like CompleteForegroundMap, and for qualifying candidates runs marker-based declumping
    /// inside a padded crop. The result is accepted only under the same size and coverage rules.
    /// </summary>
    internal static byte[] SplitByIntensityWatershed(
        Mat source,
        byte[] foreground,
        CropImageSettings settings,
        int backgroundRadius,
        int edgeDelta,
        int coreDelta,
        byte[]? validityMask = null)
    {
        var width = source.Width;
        var height = source.Height;
        var effectiveMinArea = Math.Max(1, settings.MinAreaPixels);
        var effectiveMaxArea = Math.Max(effectiveMinArea + 1, settings.MaxAreaPixels);
        var components = ThreshImage.Extract(foreground, width, height, null, 0f);
        var typicalArea = FindTypicalArea(components, effectiveMinArea, effectiveMaxArea);
        // Fallback typical area is the geometric mean of the area limits: min 50 and max 800 give
        // sqrt(40000) = 200.
        if (typicalArea <= 0)
            typicalArea = Math.Max(effectiveMinArea, (int)Math.Sqrt(effectiveMinArea * (double)effectiveMaxArea));

        // Any source that is not 16-bit goes to the 8-bit path, which throws unless the source is
        // CV_8UC1.
        using var corrected = source.Type() == MatType.CV_16UC1
            ? BuildBackgroundCorrectedSignal16(
                source,
                Math.Max(3, backgroundRadius),
                Segmentation.ResolveDenseNucleiBackgroundCorrectionPercent(settings),
                out _,
                validityMask)
            : BuildBackgroundCorrectedSignal(
                source,
                Math.Max(3, backgroundRadius),
                Segmentation.ResolveDenseNucleiBackgroundCorrectionPercent(settings),
                out _);
        // The edge delta is not clamped here, so the clamp uses it as given. Example: edge 20 and
        // core 10 give a core threshold of 21 − 1 = 20.
        var coreSupport = corrected.Type() == MatType.CV_16UC1
            ? CoreLogicMath.BuildForegroundMap16(
                corrected,
                bgRadius: 0,
                minAboveBg: 0f,
                absFloor: 0f,
                useAdaptive: false,
                trueThreshold: Math.Clamp(coreDelta, edgeDelta + 1, 255) - 1,
                maxThreshold: 0,
                allowVector256: true,
                allowVector128: true,
                validityMask: validityMask)
            : CoreLogicMath.BuildForegroundMapFromMat(corrected, Math.Clamp(coreDelta, edgeDelta + 1, 255) - 1);
        var scores = BuildPeakScoreMap(corrected, coreSupport, typicalArea, validityMask);
        var result = (byte[])foreground.Clone();
        var integral = BuildForegroundIntegral(foreground, width, height);
        var oversizedAdaptiveClumpLimit = SegmentationUtils.ResolveAdaptiveOtsuClumpLimitPixels(
            settings,
            SegmentationUtils.DiameterRangeFromAreas(settings, 1).Item2);

        // Components above the adaptive Otsu clump limit keep the adaptive result;
        // only candidates at or below it may be repaired here.
        foreach (var component in components)
        {
            // A limit of zero or less turns this skip off.
            if (oversizedAdaptiveClumpLimit > 0 && component.Count > oversizedAdaptiveClumpLimit)
                continue;
            var reason = ClassifyCandidate(
                component,
                effectiveMaxArea,
                Math.Max(effectiveMinArea * 2, (int)Math.Ceiling(typicalArea * 1.6)),
                Math.Max(effectiveMinArea * 2, (int)Math.Ceiling(typicalArea * 0.95)),
                integral,
                width,
                height,
                typicalArea);
            if (reason == DenseNucleiClassification.None)
                continue;

            var peaks = SelectComponentPeaks(component, scores, width, typicalArea);
            var oversized = (reason & DenseNucleiClassification.OversizedComponent) != 0;
            var crowded = (reason & DenseNucleiClassification.CrowdedNeighborhood) != 0;
            // Unlike CompleteForegroundMap there is no geometric fallback, so an oversized
            // component with fewer than two peaks stays as it is.
            if (peaks.Count < 2)
                continue;
            if (!oversized && !HasSupportedUnderMaximumSplit(peaks, crowded))
                continue;

            // Partition only this candidate's bounding crop, padded by one pixel on each side.
            // A rejected partition keeps the adaptive decision.
            var componentPoints = component.AsSpan();
            var cropLeft = width;
            var cropTop = height;
            var cropRight = 0;
            var cropBottom = 0;
            for (var index = 0; index < componentPoints.Length; index++)
            {
                var point = componentPoints[index];
                if (point.X < cropLeft) cropLeft = point.X;
                if (point.Y < cropTop) cropTop = point.Y;
                if (point.X > cropRight) cropRight = point.X;
                if (point.Y > cropBottom) cropBottom = point.Y;
            }
            // A one-pixel margin on each side keeps every neighbour read inside the crop and
            // surrounds the component with background. Example: points with X from 10 to 19 give
            // 12 columns, and crop column = X − left + 1.
            var cropWidth = cropRight - cropLeft + 3;
            var cropHeight = cropBottom - cropTop + 3;
            var croppedForeground = new byte[cropWidth * cropHeight];
            for (var index = 0; index < componentPoints.Length; index++)
            {
                var point = componentPoints[index];
                croppedForeground[(point.Y - cropTop + 1) * cropWidth + point.X - cropLeft + 1] = 1;
            }

            // Each retry drops one peak, until the partition is accepted or rejected or fewer than
            // two peaks remain.
            while (peaks.Count >= 2)
            {
                var markers = new byte[croppedForeground.Length];
                foreach (var peak in peaks)
                    markers[(peak.Y - cropTop + 1) * cropWidth + peak.X - cropLeft + 1] = 1;
                // One marker per peak. The returned labels are read per crop pixel, with 0 meaning
                // unlabelled.
                var labels = ShapeDeclump.ApplyWithMarkers(croppedForeground, markers, cropWidth, cropHeight);

                // A labelled foreground pixel is kept only if no 4-neighbour carries a smaller
                // nonzero label. The higher-labelled side of each boundary loses one pixel, which
                // separates the children. The padding ring is never visited.
                var candidate = new byte[croppedForeground.Length];
                for (var y = 1; y < cropHeight - 1; y++)
                {
                    for (var x = 1; x < cropWidth - 1; x++)
                    {
                        var pixel = y * cropWidth + x;
                        var label = labels[pixel];
                        if (croppedForeground[pixel] != 1 || label == 0)
                            continue;
                        if (labels[pixel - 1] > 0 && labels[pixel - 1] < label) continue;
                        if (labels[pixel + 1] > 0 && labels[pixel + 1] < label) continue;
                        if (labels[pixel - cropWidth] > 0 && labels[pixel - cropWidth] < label) continue;
                        if (labels[pixel + cropWidth] > 0 && labels[pixel + cropWidth] < label) continue;
                        candidate[pixel] = 1;
                    }
                }

                var childComponents = ThreshImage.Extract(candidate, cropWidth, cropHeight, null, 0f);
                // Example: typical 200 and min 50 give max(50, 80) = 80.
                var minimumChildArea = Math.Max(effectiveMinArea, (int)Math.Round(typicalArea * 0.4));
                var producedPixels = 0;
                // Accepting requires one child per peak and no child above the maximum area.
                var allowed = childComponents.Count == peaks.Count;
                var smallestChildArea = int.MaxValue;
                var smallestLabel = 0;
                var childLabels = new HashSet<int>();
                foreach (var childComponent in childComponents)
                {
                    producedPixels += childComponent.Count;
                    var pixel = childComponent.AsSpan()[0];
                    childLabels.Add(labels[pixel.Y * cropWidth + pixel.X]);
                    if (childComponent.Count > effectiveMaxArea)
                        allowed = false;
                    if (childComponent.Count < smallestChildArea)
                    {
                        smallestChildArea = childComponent.Count;
                        smallestLabel = labels[pixel.Y * cropWidth + pixel.X];
                    }
                }

                // A peak whose label no surviving child carries has lost its region. It is dropped
                // and the declumping rerun.
                var unusedPeakIndex = -1;
                for (var i = 0; i < peaks.Count; i++)
                {
                    var peak = peaks[i];
                    var label = labels[(peak.Y - cropTop + 1) * cropWidth + peak.X - cropLeft + 1];
                    if (childLabels.Contains(label))
                        continue;
                    unusedPeakIndex = i;
                    break;
                }
                if (unusedPeakIndex >= 0)
                {
                    peaks.RemoveAt(unusedPeakIndex);
                    continue;
                }

                // The peak whose label matches the smallest child is dropped and the crop
                // declumped again. If no peak carries that label, the loop stops and the component
                // stays unchanged.
                if (smallestChildArea < minimumChildArea && smallestLabel > 0)
                {
                    var removedIndex = peaks.FindIndex(peak =>
                        labels[(peak.Y - cropTop + 1) * cropWidth + peak.X - cropLeft + 1] == smallestLabel);
                    if (removedIndex < 0)
                        break;
                    peaks.RemoveAt(removedIndex);
                    continue;
                }

                // Children must keep at least 90 percent of the component: 600 pixels need 540.
                // Only the component's pixels are overwritten, so separating pixels become 0. Any
                // other outcome keeps the original, and the loop ends after one decision.
                if (allowed && producedPixels >= component.Count * 0.9)
                {
                    foreach (var point in componentPoints)
                    {
                        result[point.Y * width + point.X] = candidate[(point.Y - cropTop + 1) * cropWidth + point.X - cropLeft + 1];
                    }
                }
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Upper median of the in-range areas. Example: 100, 150, 220, 400 sorted give index 2, which
    /// is 220. Fewer than three in-range components give 0.
    /// </summary>
    private static int FindTypicalArea(SegObjects components, int minArea, int maxArea)
    {
        var input = new List<int>(components.Count);
        foreach (var component in components)
        {
            var area = component.Count;
            if (area >= minArea && area <= maxArea)
                input.Add(area);
        }
        if (input.Count < 3)
            return 0;
        input.Sort();
        return input[input.Count / 2];
    }

    /// <summary>
    /// Produces one score per pixel. Pixels outside core support score 0. DoG maxima score
    /// CoreSupportedPeakScore plus their response, local maxima of the smoothed residual score
    /// their smoothed value, and every other pixel scores 0. Scales are relative to the expected
    /// radius sqrt(typicalArea/π).
    /// </summary>
    private static unsafe float[] BuildPeakScoreMap(
        Mat residual,
        byte[] coreSupport,
        int typicalArea,
        byte[]? validityMask = null,
        Action<string, TimeSpan>? profiler = null)
    {
        var stageStart = ProfileStart(profiler);
        var width = residual.Width;
        var height = residual.Height;
        var pixelCount = checked(width * height);
        var expectedRadius = Math.Sqrt(typicalArea / Math.PI);
        var sixteenBit = residual.Type() == MatType.CV_16UC1;
        using var residualFloat = new Mat();
        // Scaling 16-bit residuals by 1/256 puts both bit depths on a 0..256 scale, so the 0.5 DoG
        // threshold and the intensity scores mean the same thing. Example: a 16-bit residual of
        // 5120 becomes 20.
        residual.ConvertTo(residualFloat, MatType.CV_32FC1, sixteenBit ? 1d / 256d : 1d);
        using var response = new Mat(height, width, MatType.CV_32FC1);
        // The weight and weighted-residual Mats exist only with a mask, and they feed the
        // normalized blurs.
        using var validityWeights = validityMask == null ? null : BuildValidityWeights(validityMask, width, height);
        using var weightedResidual = validityWeights == null ? null : new Mat();
        if (validityWeights != null)
            Cv2.Multiply(residualFloat, validityWeights, weightedResidual);
        ProfileStop(profiler, "Peak float setup", stageStart);
        // Normalized DoG: response strength remains comparable while the scale changes.
        var blurredScales = new Mat[PeakRelativeScales.Length * 2];
        using var smoothedResidual = new Mat();
        using var intensityMaximum = new Mat();
        var gaussianElapsed = TimeSpan.Zero;
        var intensityElapsed = TimeSpan.Zero;
        // Even indices use the base sigma, odd indices 1.55 times it. Example with typical 200
        // (radius 7.98): base sigmas 3.35, 4.95 and 6.54, wide sigmas 5.19, 7.67 and 10.14. Null
        // inputs passed with ! reach GaussianBlurValid, which then uses a plain blur. Each index
        // writes only its own slot.
        void BlurScale(int blurIndex)
        {
            var scaleIndex = blurIndex / 2;
            var baseSigma = Math.Max(0.8, expectedRadius * PeakRelativeScales[scaleIndex]);
            var sigma = (blurIndex & 1) == 0 ? baseSigma : baseSigma * 1.55;
            var blurred = new Mat();
            try
            {
                GaussianBlurValid(
                    residualFloat,
                    weightedResidual!,
                    validityWeights!,
                    validityMask!,
                    blurred,
                    sigma);
                blurredScales[blurIndex] = blurred;
            }
            catch
            {
                blurred.Dispose();
                throw;
            }
        }

        // Without a mask, an 8-bit residual is blurred in its own byte type, while 16-bit or
        // masked input is blurred in float. floatSmoothed below picks the matching pointer type
        // from this choice.
        void BuildSmoothingAndIntensityMaximum()
        {
            var phaseStart = Stopwatch.GetTimestamp();
            try
            {
                if (validityMask == null)
                {
                    Cv2.GaussianBlur(
                        sixteenBit ? residualFloat : residual,
                        smoothedResidual,
                        new OpenCvSharp.Size(0, 0),
                        0.8,
                        0.8);
                }
                else
                {
                    GaussianBlurValid(
                        residualFloat,
                        weightedResidual!,
                        validityWeights!,
                        validityMask,
                        smoothedResidual,
                        0.8);
                }

                // Local maxima of the smoothed residual serve as secondary peak scores.
                var maximumRadius = Math.Max(2, (int)Math.Round(expectedRadius * 0.38));
                var maximumSize = maximumRadius * 2 + 1;
                using var maximumElement = Cv2.GetStructuringElement(
                    MorphShapes.Ellipse,
                    new OpenCvSharp.Size(maximumSize, maximumSize));
                Cv2.Dilate(smoothedResidual, intensityMaximum, maximumElement);
            }
            finally
            {
                intensityElapsed = Stopwatch.GetElapsedTime(phaseStart);
            }
        }

        try
        {
            // These two scale spaces are independent. Overlap them before combining Dog responses;
            // the existing Parallel.For below supplies any remaining CPU parallelism.
            Parallel.Invoke(
                new ParallelOptions { MaxDegreeOfParallelism = 2 },
                () =>
                {
                    // The six scale-space Gaussians are independent. A worker fans out only
                    // within this call; outer image-level parallelism remains capped.
                    var gaussianStart = Stopwatch.GetTimestamp();
                    try
                    {
                        // Parallelism is capped at the six blurs and at the recommended worker
                        // count.
                        Parallel.For(
                            0,
                            blurredScales.Length,
                            new ParallelOptions
                            {
                                MaxDegreeOfParallelism = Math.Min(
                                    blurredScales.Length,
                                    CpuBudget.RecommendedComputeWorkers)
                            },
                            BlurScale);
                        // Combining runs in the same branch once all six blurs exist. The finally
                        // block disposes every created blur whether or not combining succeeds,
                        // skipping empty slots.
                        CombineDogResponses(blurredScales, response, width, height);
                    }
                    finally
                    {
                        foreach (var mat in blurredScales)
                            mat?.Dispose();
                        gaussianElapsed = Stopwatch.GetElapsedTime(gaussianStart);
                    }
                },
                BuildSmoothingAndIntensityMaximum);
            // Both elapsed values are read only after Parallel.Invoke has returned, so each branch
            // has stored its timing.
            if (profiler != null)
            {
                profiler("Peak Gaussian scale space", gaussianElapsed);
                profiler("Peak intensity maxima", intensityElapsed);
            }

            stageStart = ProfileStart(profiler);
            // Keep scale/location separate: measure the fixed peak with a small neighborhood.
            var maximumKernelSize = Math.Max(2, (int)Math.Round(expectedRadius * 0.72)) * 2 + 1;
            using var maximumKernel = Cv2.GetStructuringElement(
                MorphShapes.Ellipse,
                new OpenCvSharp.Size(maximumKernelSize, maximumKernelSize));
            using var maximum = new Mat();
            Cv2.Dilate(response, maximum, maximumKernel);
            ProfileStop(profiler, "Peak scale-space maxima", stageStart);
            stageStart = ProfileStart(profiler);
            var floatSmoothed = sixteenBit || validityMask != null;
            var result = new float[pixelCount];
            byte* responseBase = (byte*)response.DataPointer;
            var responseStep = response.Step();
            byte* maximumBase = (byte*)maximum.DataPointer;
            var maximumStep = maximum.Step();
            byte* smoothedBase = (byte*)smoothedResidual.DataPointer;
            var smoothedStep = smoothedResidual.Step();
            byte* intensityBase = (byte*)intensityMaximum.DataPointer;
            var intensityStep = intensityMaximum.Step();
            for (var y = 0; y < height; y++)
            {
                var responseRow = (float*)(responseBase + y * responseStep);
                var maximumRow = (float*)(maximumBase + y * maximumStep);
                var smoothedRow = smoothedBase + y * smoothedStep;
                var intensityRow = intensityBase + y * intensityStep;
                var smoothedRow32 = (float*)smoothedRow;
                var intensityRow32 = (float*)intensityRow;
                var dataRow = y * width;
                for (var x = 0; x < width; x++)
                {
                    // Peaks remain gated by core support; DoG maxima outrank plain intensity maxima.
                    var value = responseRow[x];
                    var index = dataRow + x;
                    if (coreSupport[index] == 0) continue;
                    // The small tolerance absorbs float rounding between the response and its
                    // dilated maximum. Intensity scores never exceed about 256, so adding 1024
                    // ranks every DoG peak above them and lets HasSupportedUnderMaximumSplit count
                    // them by threshold.
                    if (value > 0.5f && value >= maximumRow[x] - 0.0001f)
                        result[index] = CoreSupportedPeakScore + value;
                    else if (floatSmoothed
                             ? smoothedRow32[x] == intensityRow32[x]
                             : smoothedRow[x] == intensityRow[x])
                    {
                        result[index] = floatSmoothed ? smoothedRow32[x] : smoothedRow[x];
                    }
                }
            }
            ProfileStop(profiler, "Peak score extraction", stageStart);
            return result;
        }
        finally
        {
            residualFloat.Dispose();
            validityWeights?.Dispose();
            weightedResidual?.Dispose();
        }
    }

    /// <summary>
    /// Expects the six blurs in pairs (base, wide) per scale. Addresses are captured as nint
    /// because the row lambda cannot hold pointer locals. Rows are written independently, each as
    /// the maximum over scales of max(0, base − wide).
    /// </summary>
    private static unsafe void CombineDogResponses(Mat[] blurredScales, Mat response, int width, int height)
    {
        if (blurredScales.Length != PeakRelativeScales.Length * 2)
            throw new ArgumentException("The Gaussian scale array is incomplete.", nameof(blurredScales));
        var destinationAddress = (nint)response.DataPointer;
        var destinationStride = response.Step();
        var small0Address = (nint)blurredScales[0].DataPointer;
        var small0Stride = blurredScales[0].Step();
        var large0Address = (nint)blurredScales[1].DataPointer;
        var large0Stride = blurredScales[1].Step();
        var small1Address = (nint)blurredScales[2].DataPointer;
        var small1Stride = blurredScales[2].Step();
        var large1Address = (nint)blurredScales[3].DataPointer;
        var large1Stride = blurredScales[3].Step();
        var small2Address = (nint)blurredScales[4].DataPointer;
        var small2Stride = blurredScales[4].Step();
        var large2Address = (nint)blurredScales[5].DataPointer;
        var large2Stride = blurredScales[5].Step();
        Parallel.For(0, height, new ParallelOptions { MaxDegreeOfParallelism = CpuBudget.RecommendedComputeWorkers }, y =>
        {
            var destination = (float*)(destinationAddress + (nint)(y * destinationStride));
            var small0 = (float*)(small0Address + (nint)(y * small0Stride));
            var large0 = (float*)(large0Address + (nint)(y * large0Stride));
            var small1 = (float*)(small1Address + (nint)(y * small1Stride));
            var large1 = (float*)(large1Address + (nint)(y * large1Stride));
            var small2 = (float*)(small2Address + (nint)(y * small2Stride));
            var large2 = (float*)(large2Address + (nint)(y * large2Stride));
            var x = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                var width256 = Vector256<float>.Count;
                for (; x <= width - width256; x += width256)
                {
                    // Store the maximum of the three non-negative DoG responses.
                    var d0 = Vector256.Max(Vector256<float>.Zero, Vector256.Subtract(Vector256.Load(small0 + x), Vector256.Load(large0 + x)));
                    var d1 = Vector256.Max(Vector256<float>.Zero, Vector256.Subtract(Vector256.Load(small1 + x), Vector256.Load(large1 + x)));
                    var d2 = Vector256.Max(Vector256<float>.Zero, Vector256.Subtract(Vector256.Load(small2 + x), Vector256.Load(large2 + x)));
                    var maximum256 = Vector256.Max(Vector256.Max(d0, d1), d2);
                    Vector256.Store(maximum256, destination + x);
                }
            }
            else if (Vector128.IsHardwareAccelerated)
            {
                var width128 = Vector128<float>.Count;
                for (; x <= width - width128; x += width128)
                {
                    // Store the maximum of the three non-negative DoG responses.
                    var d0 = Vector128.Max(Vector128<float>.Zero, Vector128.Subtract(Vector128.Load(small0 + x), Vector128.Load(large0 + x)));
                    var d1 = Vector128.Max(Vector128<float>.Zero, Vector128.Subtract(Vector128.Load(small1 + x), Vector128.Load(large1 + x)));
                    var d2 = Vector128.Max(Vector128<float>.Zero, Vector128.Subtract(Vector128.Load(small2 + x), Vector128.Load(large2 + x)));
                    Vector128.Store(Vector128.Max(Vector128.Max(d0, d1), d2), destination + x);
                }
            }
            // Scalar tail; clamping the first difference keeps the result non-negative.
            for (; x < width; x++)
            {
                var dog = Math.Max(0f, small0[x] - large0[x]);
                dog = Math.Max(dog, small1[x] - large1[x]);
                destination[x] = Math.Max(dog, small2[x] - large2[x]);
            }
        });
    }

    /// <summary>
    /// Float weights are 1 at valid and 0 at invalid pixels. The mask is read packed, while the Mat
    /// is written through its step.
    /// </summary>
    private static unsafe Mat BuildValidityWeights(byte[] validityMask, int width, int height)
    {
        var weights = new Mat(height, width, MatType.CV_32FC1);
        var basePointer = (byte*)weights.DataPointer;
        var step = weights.Step();
        for (var y = 0; y < height; y++)
        {
            var row = (float*)(basePointer + y * step);
            var source = y * width;
            for (var x = 0; x < width; x++)
                row[x] = validityMask[source + x] != 0 ? 1f : 0f;
        }

        return weights;
    }

    /// <summary>
    /// Normalized convolution: blur(value·weight) divided by blur(weight). Example: a pixel whose
    /// kernel mass is half on valid pixels of value 40 gets numerator 20 and denominator 0.5, so it
    /// keeps 40 instead of dropping to 20. The 1e-12 floor avoids division by zero where no valid
    /// pixel is in reach. Invalid outputs are then zeroed. If any masked input is null, a plain
    /// blur is used.
    /// </summary>
    private static unsafe void GaussianBlurValid(
        Mat source,
        Mat weightedSource,
        Mat validityWeights,
        byte[]? validityMask,
        Mat destination,
        double sigma)
    {
        if (validityWeights == null || weightedSource == null || validityMask == null)
        {
            Cv2.GaussianBlur(source, destination, new OpenCvSharp.Size(0, 0), sigma, sigma);
            return;
        }

        using var convolvedValue = new Mat();
        using var convolvedWeight = new Mat();
        using var denominator = new Mat();
        Cv2.GaussianBlur(weightedSource, convolvedValue, new OpenCvSharp.Size(0, 0), sigma, sigma);
        Cv2.GaussianBlur(validityWeights, convolvedWeight, new OpenCvSharp.Size(0, 0), sigma, sigma);
        Cv2.Max(convolvedWeight, 1e-12, denominator);
        Cv2.Divide(convolvedValue, denominator, destination);

        var width = destination.Width;
        var height = destination.Height;
        var destinationBase = (byte*)destination.DataPointer;
        var destinationStep = destination.Step();
        for (var y = 0; y < height; y++)
        {
            var destinationRow = (float*)(destinationBase + y * destinationStep);
            var maskRow = y * width;
            for (var x = 0; x < width; x++)
            {
                if (validityMask[maskRow + x] == 0)
                    destinationRow[x] = 0;
            }
        }
    }

    /// <summary>
    /// Greedy non-maximum suppression over the component's positive scores, highest first, so DoG
    /// peaks are taken before intensity peaks. Example with typical 200: minimum separation
    /// round(0.78×7.98) = 6, so accepted peaks are at least 6 pixels apart. A 600-pixel component
    /// allows round(3×1.15) = 3 peaks, and the count is always clamped to 2..64.
    /// </summary>
    private static unsafe List<Peak> SelectComponentPeaks(
        SegObject component,
        float[] scores,
        int width,
        int typicalArea)
    {
        var candidates = new List<Peak>();
        var componentPoints = component.AsSpan();
        for (var i = 0; i < componentPoints.Length; i++)
        {
            var point = componentPoints[i];
            var score = scores[point.Y * width + point.X];
            if (score > 0)
                candidates.Add(new Peak(point.X, point.Y, score));
        }

        // List.Sort is not stable, so equal scores have no fixed order.
        candidates.Sort(static (left, right) => right.Score.CompareTo(left.Score));
        var expectedDiameter = Math.Sqrt(typicalArea / Math.PI);
        var minimumSeparation = Math.Max(2, (int)Math.Round(expectedDiameter * 0.78));
        var minimumSeparationSquared = minimumSeparation * minimumSeparation;
        var maxPeaks = Math.Clamp(
            (int)Math.Round((double)component.Count / typicalArea * 1.15),
            2,
            64);

        var selected = new List<Peak>(Math.Min(maxPeaks, candidates.Count));
        foreach (var candidate in candidates)
        {
            var conflicts = false;
            foreach (var previous in selected)
            {
                var dx = candidate.X - previous.X;
                var dy = candidate.Y - previous.Y;
                if (dx * dx + dy * dy < minimumSeparationSquared)
                {
                    conflicts = true;
                    break;
                }
            }
            if (!conflicts)
                selected.Add(candidate);
            if (selected.Count >= maxPeaks)
                break;
        }

        return selected;
    }

    /// <summary>
    /// Splits a component by nearest-peak assignment. labels must hold UnassignedLabel at every
    /// pixel on entry and is restored to that state on every exit. The peak list is copied, so the
    /// caller's list is unchanged. A child below minChildArea removes its peak and reassigns; the
    /// first assignment without such a child either passes the maximum-area and 90-percent coverage
    /// checks, and then its separating pixels are cleared, or fails and the component is left
    /// whole.
    /// </summary>
    private static bool TryPartitionComponent(
        SegObject component,
        List<Peak> initialPeaks,
        byte[] foreground,
        byte[] labels,
        int width,
        int height,
        int minArea,
        int maxArea,
        int typicalArea,
        out int producedChildren)
    {
        producedChildren = 0;
        var peaks = new List<Peak>(initialPeaks);
        var componentPoints = component.AsSpan();
        var minChildArea = Math.Max(minArea, (int)Math.Round(typicalArea * 0.4));
        while (peaks.Count >= 2)
        {
            // Each pixel goes to the nearest peak by squared distance, with ties going to the
            // lower index because of the strict comparison. The label byte is the peak index,
            // always below 64.
            var counts = new int[peaks.Count];
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                var best = 0;
                var bestDistance = int.MaxValue;
                for (var peakIndex = 0; peakIndex < peaks.Count; peakIndex++)
                {
                    var peak = peaks[peakIndex];
                    var dx = point.X - peak.X;
                    var dy = point.Y - peak.Y;
                    var distance = dx * dx + dy * dy;
                    if (distance >= bestDistance)
                        continue;
                    bestDistance = distance;
                    best = peakIndex;
                }
                labels[point.Y * width + point.X] = (byte)best;
            }
            // A pixel next to a lower-labelled child joins the separating line and is not counted
            // toward any child.
            var touchesOther = new bool[componentPoints.Length];
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                var index = point.Y * width + point.X;
                var label = labels[index];
                // Pixels bordering a lower-labelled child form the separating line;
                // unassigned neighbours outside the component are ignored.
                var touches = (point.X > 0 && labels[index - 1] != UnassignedLabel && labels[index - 1] < label)
                    || (point.X + 1 < width && labels[index + 1] != UnassignedLabel && labels[index + 1] < label)
                    || (point.Y > 0 && labels[index - width] != UnassignedLabel && labels[index - width] < label)
                    || (point.Y + 1 < height && labels[index + width] != UnassignedLabel && labels[index + width] < label);
                touchesOther[i] = touches;
                if (!touches)
                    counts[label]++;
            }

            var smallestIndex = 0;
            for (var i = 1; i < counts.Length; i++)
            {
                if (counts[i] < counts[smallestIndex])
                    smallestIndex = i;
            }
            // Example: typical 200 and min 50 give a minimum of 80. A smaller child removes its
            // peak, and all pixels are reassigned to the remaining peaks.
            if (counts[smallestIndex] < minChildArea)
            {
                ClearLabels(labels, componentPoints, width);
                peaks.RemoveAt(smallestIndex);
                continue;
            }

            var producedPixels = 0;
            var allowed = true;
            for (var i = 0; i < counts.Length; i++)
            {
                producedPixels += counts[i];
                if (counts[i] > maxArea)
                    allowed = false;
            }
            // Example: a 600-pixel component fails if the counted children hold fewer than 540
            // pixels.
            if (producedPixels < component.Count * 0.9)
                allowed = false;
            if (!allowed)
            {
                // Retain the original field rather than writing unsupported empty space.
                ClearLabels(labels, componentPoints, width);
                return false;
            }

            // On success the separating pixels are cleared from the foreground and every label is
            // reset; producedChildren is the number of surviving peaks.
            for (var i = 0; i < componentPoints.Length; i++)
            {
                var point = componentPoints[i];
                var index = point.Y * width + point.X;
                if (touchesOther[i])
                    foreground[index] = 0;
                labels[index] = UnassignedLabel;
            }
            producedChildren = counts.Length;
            return true;
        }

        ClearLabels(labels, componentPoints, width);
        return false;
    }

    /// <summary>
    /// Restores the all-unassigned state that the next partition in the shared buffer depends on.
    /// </summary>
    private static void ClearLabels(byte[] labels, ReadOnlySpan<Point> points, int width)
    {
        for (var i = 0; i < points.Length; i++)
        {
            var point = points[i];
            labels[point.Y * width + point.X] = UnassignedLabel;
        }
    }

    /// <summary>
    /// Copies a Mat into a packed array, reading width bytes per row through the step and so
    /// dropping any row padding.
    /// </summary>
    private static unsafe byte[] CopyByteMat(Mat mat)
    {
        var width = mat.Width;
        var height = mat.Height;
        var result = new byte[checked(width * height)];
        var basePointer = (byte*)mat.DataPointer;
        var step = mat.Step();
        for (var y = 0; y < height; y++)
        {
            var row = basePointer + y * step;
            var destinationRow = y * width;
            for (var x = 0; x < width; x++)
                result[destinationRow + x] = row[x];
        }
        return result;
    }

    /// <summary>
    /// Validates the sizes, then gives each component a label from 1 to N in a pooled int buffer.
    /// It closes one-pixel gaps and fills small holes, both limited to pixels owned by a single
    /// component. Returns the pixels added by both steps. A supplied component list is used as
    /// given, so it must describe this foreground.
    /// </summary>
    internal static int ApplyFinalEllipseCleanup(
        byte[] foreground,
        int width,
        int height,
        int passes,
        int maximumHoleArea,
        byte[]? validityMask = null,
        Action<string, TimeSpan>? profiler = null,
        SegObjects? reusableComponents = null)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Dense cleanup dimensions must be positive.");
        var pixelCount = checked(width * height);
        if (foreground == null || foreground.Length < pixelCount)
            throw new ArgumentException("Foreground map is smaller than width * height.", nameof(foreground));
        if (validityMask != null && validityMask.Length < pixelCount)
            throw new ArgumentException("Validity mask is smaller than width * height.", nameof(validityMask));

        var stageStart = ProfileStart(profiler);
        var components = reusableComponents ?? ThreshImage.Extract(foreground, width, height, null, 0f);
        ProfileStop(profiler, "Final cleanup component extraction", stageStart);
        // With no components there is no owner, so nothing is added and the mask is not touched.
        if (components.Count == 0)
            return 0;

        // The buffer is cleared to pixelCount, where 0 means background or no owner.
        var componentLabels = ArrayPool<int>.Shared.Rent(pixelCount);
        Array.Clear(componentLabels, 0, pixelCount);
        try
        {
            stageStart = ProfileStart(profiler);
            var currentLabel = 0;
            foreach (var component in components)
            {
                currentLabel++;
                var componentPoints = component.AsSpan();
                for (var i = 0; i < componentPoints.Length; i++)
                {
                    var point = componentPoints[i];
                    componentLabels[point.Y * width + point.X] = currentLabel;
                }
            }

            ProfileStop(profiler, "Final cleanup component labels", stageStart);
            // Close inside each existing component only. Background is never nibbled at tunnel entrances.
            stageStart = ProfileStart(profiler);
            var closeAdded = CloseWithinComponents(
                foreground,
                componentLabels,
                width,
                height,
                Math.Max(0, passes),
                validityMask);
            ProfileStop(profiler, "Final cleanup owned close", stageStart);
            stageStart = ProfileStart(profiler);
            // Hole fill also works per owner; it can never adopt an adjacent connected field.
            var holesAdded = closeAdded + FillSingleComponentHoles(
                foreground,
                componentLabels,
                width,
                height,
                Math.Max(0, maximumHoleArea),
                validityMask);
            ProfileStop(profiler, "Final cleanup owned holes", stageStart);
            CoreLogicMath.ApplyValidityMask(foreground, validityMask, pixelCount);
            return holesAdded;
        }
        finally
        {
            ArrayPool<int>.Shared.Return(componentLabels);
        }
    }

    /// <summary>
    /// Each pass marks valid interior background pixels whose left and right, or upper and lower,
    /// neighbours both equal 1. A pixel is queued only if a single component owns it, and queued
    /// pixels are written after the pass. Passes stop early once one adds nothing. Border rows and
    /// columns never change, and images under 3 pixels in either direction are skipped.
    /// </summary>
    private static unsafe int CloseWithinComponents(
        byte[] foreground,
        int[] componentLabels,
        int width,
        int height,
        int passes,
        byte[]? validityMask)
    {
        if (passes == 0 || width < 3 || height < 3)
            return 0;

        var added = 0;
        var scratchCount = checked(width * height);
        // Each pixel is tested at most once per pass, so pixelCount slots always suffice.
        var pendingUpdates = ArrayPool<long>.Shared.Rent(scratchCount);
        try
        {
            fixed (byte* foregroundPointer = foreground)
            fixed (byte* validityPointer = validityMask)
            {
                // Pinned pointers become IntPtr because fixed locals cannot be used inside the row
                // lambda. A null mask pins to a null pointer and is stored as zero.
                var foregroundBase = (IntPtr)foregroundPointer;
                var validityBase = validityMask == null ? IntPtr.Zero : (IntPtr)validityPointer;
                // Hardware-accelerated 256-bit/128-bit close phases use the same two-phase set logic as scalar cleanup.
                for (var pass = 0; pass < passes; pass++)
                {
                    var passAdded = 0;
                    Parallel.For(
                        1,
                        height - 1,
                        new ParallelOptions { MaxDegreeOfParallelism = CpuBudget.RecommendedComputeWorkers },
                        y =>
                        {
                            var row = (byte*)foregroundBase + y * width;
                            var validityRow = validityBase == IntPtr.Zero
                                ? null
                                : (byte*)validityBase + y * width;
                            var rowStart = y * width;
                            var x = 1;
                            if (Vector256.IsHardwareAccelerated)
                            {
                                var one = Vector256.Create((byte)1);
                                var zero = Vector256<byte>.Zero;
                                // The bound keeps the right-neighbour load inside the row.
                                // Example: width 100 with 32 lanes starts chunks at 1, 33 and 65,
                                // covering columns up to 96, and the scalar loop handles 97 and
                                // 98.
                                for (; x <= width - Vector256<byte>.Count - 1; x += Vector256<byte>.Count)
                                {
                                    var center = Vector256.Load(row + x);
                                    var horizontal = Vector256.BitwiseAnd(
                                        Vector256.Equals(Vector256.Load(row + x - 1), one),
                                        Vector256.Equals(Vector256.Load(row + x + 1), one));
                                    var vertical = Vector256.BitwiseAnd(
                                        Vector256.Equals(Vector256.Load(row + x - width), one),
                                        Vector256.Equals(Vector256.Load(row + x + width), one));
                                    // A lane is useful when a full neighbour pair is set and the
                                    // centre is not 1; invalid lanes are then removed. The
                                    // most-significant-bit extraction gives one bit per lane,
                                    // visited lowest first.
                                    var useful = Vector256.AndNot(Vector256.BitwiseOr(horizontal, vertical), Vector256.Equals(center, one));
                                    if (validityRow != null)
                                    {
                                        var invalid = Vector256.Equals(Vector256.Load(validityRow + x), zero);
                                        useful = Vector256.AndNot(useful, invalid);
                                    }

                                    var lanes = Vector256.ExtractMostSignificantBits(useful);
                                    while (lanes != 0)
                                    {
                                        var lane = BitOperations.TrailingZeroCount(lanes);
                                        QueueClosedPixel(componentLabels, pendingUpdates, ref passAdded, width, height, rowStart + x + lane);
                                        lanes &= lanes - 1;
                                    }
                                }
                            }
                            else if (Vector128.IsHardwareAccelerated)
                            {
                                var one128 = Vector128.Create((byte)1);
                                var zero128 = Vector128<byte>.Zero;
                                for (; x <= width - Vector128<byte>.Count - 1; x += Vector128<byte>.Count)
                                {
                                    var center = Vector128.Load(row + x);
                                    var horizontal = Vector128.BitwiseAnd(
                                        Vector128.Equals(Vector128.Load(row + x - 1), one128),
                                        Vector128.Equals(Vector128.Load(row + x + 1), one128));
                                    var vertical = Vector128.BitwiseAnd(
                                        Vector128.Equals(Vector128.Load(row + x - width), one128),
                                        Vector128.Equals(Vector128.Load(row + x + width), one128));
                                    var useful = Vector128.AndNot(Vector128.BitwiseOr(horizontal, vertical), Vector128.Equals(center, one128));
                                    if (validityRow != null)
                                    {
                                        var invalid = Vector128.Equals(Vector128.Load(validityRow + x), zero128);
                                        useful = Vector128.AndNot(useful, invalid);
                                    }

                                    var lanes = Vector128.ExtractMostSignificantBits(useful);
                                    while (lanes != 0)
                                    {
                                        var lane = BitOperations.TrailingZeroCount(lanes);
                                        QueueClosedPixel(componentLabels, pendingUpdates, ref passAdded, width, height, rowStart + x + lane);
                                        lanes &= lanes - 1;
                                    }
                                }
                            }
                            // The scalar loop also stops before the last column, matching the
                            // vector bounds.
                            for (; x < width - 1; x++)
                            {
                                var index = rowStart + x;
                                if (row[x] != 0 || (validityRow != null && validityRow[x] == 0))
                                    continue;
                                var useful = (row[x - 1] == 1 && row[x + 1] == 1)
                                             || (row[x - width] == 1 && row[x + width] == 1);
                                if (!useful) continue;
                                QueueClosedPixel(componentLabels, pendingUpdates, ref passAdded, width, height, index);
                            }
                        });
                    if (passAdded == 0)
                        break;

                    // Each queued entry is decoded into pixel index and owner, then written to
                    // both maps before the next pass reads them.
                    for (var update = 0; update < passAdded; update++)
                    {
                        var encoded = pendingUpdates[update];
                        var index = unchecked((int)(uint)encoded);
                        var scratchOwnerLabel = unchecked((int)(encoded >> 32));
                        componentLabels[index] = scratchOwnerLabel;
                        foreground[index] = 1;
                    }

                    added += passAdded;
                }
            }
        }
        finally
        {
            ArrayPool<long>.Shared.Return(pendingUpdates);
        }

        return added;
    }

    /// <summary>
    /// Finds an owner from opposite neighbours that share a nonzero label; conflicting pairs give
    /// 0. The whole 3x3 window must then contain only 0 or that owner. Example: left 3, right 3,
    /// down 5 gives owner 3, but the 5 in the window rejects the pixel, so two components are never
    /// bridged.
    /// </summary>
    private static int ResolveSingleComponentOwner(
        int[] componentLabels,
        int index,
        int width,
        int height)
    {
        var left = componentLabels[index - 1];
        var right = componentLabels[index + 1];
        var up = componentLabels[index - width];
        var down = componentLabels[index + width];
        var horizontalOwner = left != 0 && left == right ? left : 0;
        var verticalOwner = up != 0 && up == down ? up : 0;
        if (horizontalOwner == 0 && verticalOwner == 0)
            return 0;
        if (horizontalOwner != 0 && verticalOwner != 0 && horizontalOwner != verticalOwner)
            return 0;

        var owner = horizontalOwner != 0 ? horizontalOwner : verticalOwner;
        var y = index / width;
        var x = index - y * width;
        var top = Math.Max(0, y - 1);
        var bottom = Math.Min(height - 1, y + 1);
        var leftColumn = Math.Max(0, x - 1);
        var rightColumn = Math.Min(width - 1, x + 1);
        for (var yy = top; yy <= bottom; yy++)
        {
            var row = yy * width;
            for (var xx = leftColumn; xx <= rightColumn; xx++)
            {
                var neighborOwner = componentLabels[row + xx];
                if (neighborOwner != 0 && neighborOwner != owner)
                    return 0;
            }
        }
        return owner;
    }

    /// <summary>
    /// Finds 4-connected background regions of at most maximumHoleArea whose bounding box does not
    /// touch the image border. Such a region is filled only if every labelled pixel in the 3x3
    /// neighbourhoods of its pixels belongs to one owner and none of its pixels is invalid. Filled
    /// pixels take the owner's label. Example: a 5-pixel hole enclosed by component 7 adds 5 pixels
    /// labelled 7.
    /// </summary>
    private static unsafe int FillSingleComponentHoles(
        byte[] foreground,
        int[] componentLabels,
        int width,
        int height,
        int maximumHoleArea,
        byte[]? validityMask)
    {
        if (maximumHoleArea == 0)
            return 0;

        // The foreground stays pinned so OpenCV can read it in place.
        var filled = 0;
        fixed (byte* foregroundBase = foreground)
        using (var foregroundMat = Mat.FromPixelData(height, width, MatType.CV_8UC1, (IntPtr)foregroundBase, width))
        using (var backgroundMask = new Mat())
        using (var labels = new Mat())
        using (var stats = new Mat())
        using (var centroids = new Mat())
        {
            // Background becomes 255 and foreground 0, so the labelling below numbers background
            // regions, with label 0 for the foreground.
            Cv2.Compare(foregroundMat, 0, backgroundMask, CmpTypes.EQ);
            var componentCount = Cv2.ConnectedComponentsWithStats(
                backgroundMask,
                labels,
                stats,
                centroids,
                PixelConnectivity.Connectivity4,
                MatType.CV_32S);
            var labelBase = (byte*)labels.DataPointer;
            var labelStep = labels.Step();
            for (var component = 1; component < componentCount; component++)
            {
                var left = stats.At<int>(component, (int)ConnectedComponentsTypes.Left);
                var top = stats.At<int>(component, (int)ConnectedComponentsTypes.Top);
                var componentWidth = stats.At<int>(component, (int)ConnectedComponentsTypes.Width);
                var componentHeight = stats.At<int>(component, (int)ConnectedComponentsTypes.Height);
                var area = stats.At<int>(component, (int)ConnectedComponentsTypes.Area);
                // A bounding edge on the image border means the region is open to the outside, not
                // a hole.
                if (area > maximumHoleArea || left == 0 || top == 0
                    || left + componentWidth == width || top + componentHeight == height)
                {
                    continue;
                }

                var owner = 0;
                var multipleOwners = false;
                var hasInvalidBoundary = false;
                var right = top + componentHeight;
                var columnLimit = left + componentWidth;
                for (var y = top; y < right && !(multipleOwners || hasInvalidBoundary); y++)
                {
                    var row = (int*)(labelBase + y * labelStep);
                    var dataRow = y * width;
                    for (var x = left; x < columnLimit; x++)
                    {
                        if (row[x] != component)
                            continue;
                        var current = dataRow + x;
                        if (validityMask != null && validityMask[current] == 0)
                        {
                            // A connected mixed-geometry hole is partly invalid. Leave it untouched.
                            hasInvalidBoundary = true;
                            break;
                        }

                        var yMin = Math.Max(0, y - 1);
                        var yMax = Math.Min(height - 1, y + 1);
                        var xMin = Math.Max(0, x - 1);
                        var xMax = Math.Min(width - 1, x + 1);
                        for (var yy = yMin; yy <= yMax; yy++)
                        {
                            var neighborRow = yy * width;
                            for (var xx = xMin; xx <= xMax; xx++)
                            {
                                var neighborOwner = componentLabels[neighborRow + xx];
                                if (neighborOwner == 0)
                                    continue;
                                if (owner == 0)
                                {
                                    owner = neighborOwner;
                                }
                                else if (owner != neighborOwner)
                                {
                                    multipleOwners = true;
                                    break;
                                }
                            }
                            if (multipleOwners)
                                break;
                        }
                        if (multipleOwners)
                            break;
                    }
                }

                if (hasInvalidBoundary || multipleOwners || owner == 0)
                    continue;
                for (var y = top; y < right; y++)
                {
                    var row = (int*)(labelBase + y * labelStep);
                    var dataRow = y * width;
                    for (var x = left; x < columnLimit; x++)
                    {
                        if (row[x] != component)
                            continue;
                        var index = dataRow + x;
                        foreground[index] = 1;
                        componentLabels[index] = owner;
                    }
                }
                // The region's full area is counted, since every pixel of it was set.
                filled += area;
            }
        }

        return filled;
    }

    /// <summary>
    /// Three scales relative to the expected radius; each gives a base and a wider blur, six in
    /// total, matching the pairs CombineDogResponses expects.
    /// </summary>
    private static readonly double[] PeakRelativeScales = new[] { 0.42, 0.62, 0.82 };
    /// <summary>
    /// Offset added to DoG peak scores, well above any smoothed-intensity score (at most about
    /// 256), so DoG peaks always rank first and can be counted by threshold.
    /// </summary>
    private const float CoreSupportedPeakScore = 1024f;
    /// <summary>
    /// Caches elliptical background footprints by odd kernel size, shared by all callers and
    /// threads.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Lazy<Mat>> BackgroundKernels = new();

    /// <summary>
    /// Resolves the owner first and skips unowned pixels. Interlocked.Increment returns the new
    /// count, so subtracting one gives each thread its own slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void QueueClosedPixel(
        int[] componentLabels,
        long[] pendingUpdates,
        ref int added,
        int width,
        int height,
        int index)
    {
        var ownerLabel = ResolveSingleComponentOwner(componentLabels, index, width, height);
        if (ownerLabel == 0)
            return;
        // Updates are applied after the pass so every pixel of the pass sees the same state.
        var slot = Interlocked.Increment(ref added) - 1;
        // Packs the owner into the high 32 bits and the pixel index into the low 32 bits, matching
        // the decode after the pass.
        pendingUpdates[slot] = ((long)ownerLabel << 32) | (uint)index;
    }

    /// <summary>
    /// Result of testing a normalized validity chunk: every byte zero, every byte 255, or a mix.
    /// </summary>
    private enum MaskUniformity
    {
        AllInvalid,
        AllValid,
        Mixed
    }

    /// <summary>
    /// Counters reported by CompleteForegroundMap. EdgeDelta and CoreDelta are the clamped values,
    /// ReferenceBackground is on 8-bit scale for both bit depths, and TypicalArea is 0 when fewer
    /// than three components fell inside the area limits.
    /// </summary>
    public readonly record struct Diagnostics(
        int EdgeDelta,
        int CoreDelta,
        int BackgroundCorrectionPercent,
        int ReferenceBackground,
        int ComponentCount,
        int PreservedNormalComponentCount,
        int RejectedCorelessComponentCount,
        int RejectedUnsupportedComponentCount,
        int CandidateComponentCount,
        int SelectedPeakCount,
        int SplitComponentCount,
        int ProducedChildCount,
        int TypicalArea);

    /// <summary>
    /// A seed in image coordinates, with its score from the peak score map.
    /// </summary>
    private readonly record struct Peak(int X, int Y, float Score);
}
