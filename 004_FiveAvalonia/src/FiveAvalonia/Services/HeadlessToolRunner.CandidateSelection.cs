/*
 * Picks which segmentation candidates and threshold settings to show, scores cell-mask and spot
 * options on a 0 to 1 scale, and renders example comparison images. The selection helpers keep
 * candidates that found objects and rank them by ordered keys. The parameter helpers choose
 * thresholds by score, by required separation, or from a fixed list. BuildFeatureExamples hands
 * one ImageQueue and one filtered candidate list to the cell-mask, collar and spot example
 * builders and gathers whatever images each one writes.
 */
using System.Text.Json;
using FIVE;
using FIVE.Geometry;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using FiveCore;
using DORNEVIA;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Sorts a copy of the values and returns 0 when there are none. For an even count it averages
    /// the two middle values, so {4,1,3,2} sorts to 1,2,3,4, mid is 2, and the result is (2+3)/2 =
    /// 2.5.
    /// </summary>
    private static double MedianOf(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        if (sorted.Length == 0) return 0;
        var mid = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    private static SegmentationFeatureCandidate? SelectBestCellMaskFromCandidates(
        IReadOnlyList<SegmentationFeatureCandidate> candidates)
    {
        var active = candidates.Where(c => c.FinalObjects > 0 && (c.CellMaskCropPixels > 0 || c.CellMaskPixels > 0)).ToList();
        // The fallback keeps candidates that found objects but have no mask pixels, so a result
        // comes back whenever any candidate has FinalObjects above zero.
        if (active.Count == 0)
            active = candidates.Where(c => c.FinalObjects > 0).ToList();
        if (active.Count == 0)
            return null;

        // Candidates with at least 5 central crops are preferred but not required. If none reach
        // 5, ranking runs over the whole active set.
        var robust = active.Where(c => c.CentralCropCount >= 5).ToList();
        return (robust.Count > 0 ? robust : active)
            .OrderByDescending(c => c.CellMaskCropPixels)
            .ThenByDescending(c => c.CellMaskPercent)
            .ThenByDescending(c => c.CentralCropCount)
            .First();
    }

    /// <summary>
    /// Uses the same two-step filter as the cell-mask selector but has no central-crop preference.
    /// Crop spot components rank first and the whole-image count breaks ties.
    /// </summary>
    private static SegmentationFeatureCandidate? SelectBestSpotFromCandidates(
        IReadOnlyList<SegmentationFeatureCandidate> candidates)
    {
        var active = candidates.Where(c => c.FinalObjects > 0 && (c.SpotCropComponents > 0 || c.SpotComponents > 0)).ToList();
        if (active.Count == 0)
            active = candidates.Where(c => c.FinalObjects > 0).ToList();
        if (active.Count == 0)
            return null;

        return active
            .OrderByDescending(c => c.SpotCropComponents)
            .ThenByDescending(c => c.SpotComponents)
            .ThenByDescending(c => c.SpotVarietyScore)
            .ThenByDescending(c => c.CentralCropCount)
            .First();
    }

    /// <summary>
    /// The with expression returns a modified copy, so the caller's candidate keeps its own
    /// CropRectangle. Without a spot rectangle the same candidate comes back unchanged.
    /// </summary>
    private static SegmentationFeatureCandidate UseSpotCropRectangle(SegmentationFeatureCandidate candidate)
        => candidate.SpotCropRectangle.HasValue
            ? candidate with { CropRectangle = candidate.SpotCropRectangle }
            : candidate;

    private static SegmentationFeatureCandidate UseCellMaskCropRectangle(SegmentationFeatureCandidate candidate)
        => candidate.CellMaskCropRectangle.HasValue
            ? candidate with { CropRectangle = candidate.CellMaskCropRectangle }
            : candidate;

    /// <summary>
    /// Selects up to <paramref name="count"/> candidates whose thresholds are at least
    /// <paramref name="minThresholdDifference"/> apart. Scored runs (Score &gt; 0) take priority;
    /// unscored runs are only used when no run scored.
    /// </summary>
    private static IEnumerable<SegmentationPreviewParameterCandidate> SelectSeparatedParameterCandidates(
        IEnumerable<SegmentationPreviewParameterCandidate> candidates,
        int count,
        int minThresholdDifference)
    {
        // Threshold is the secondary key, so among equal scores the lower threshold is considered
        // first and claims its separation band first.
        var ordered = candidates
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Threshold)
            .ToArray();

        var anyScored = ordered.Any(c => c.Score > 0);
        var selected = new List<SegmentationPreviewParameterCandidate>(count);
        foreach (var candidate in ordered)
        {
            // Because the list is sorted by descending score, the first non-positive score means
            // every later one is non-positive too. Unscored runs are reached only when nothing
            // scored above zero.
            if (anyScored && candidate.Score <= 0)
                break;
            // Greedy spacing against thresholds already chosen. With minThresholdDifference 5 and
            // candidates 50 (0.9), 52 (0.8) and 60 (0.7), 50 is taken, 52 is skipped because it
            // differs by 2, and 60 is taken.
            if (selected.Any(s => Math.Abs(s.Threshold - candidate.Threshold) < minThresholdDifference))
                continue;

            selected.Add(candidate);
            if (selected.Count >= count)
                break;
        }
        return selected;
    }

    private static IEnumerable<SegmentationPreviewParameterCandidate> SelectFixedParameterCandidates(
        IEnumerable<SegmentationPreviewParameterCandidate> candidates,
        IReadOnlyList<int>? thresholdChoices = null)
    {
        // Duplicate thresholds collapse to their best-scoring run. The output follows the order of
        // the threshold choices rather than score, and choices with no candidate are skipped.
        // Being an iterator, none of this runs until the result is enumerated.
        var byThreshold = candidates
            .GroupBy(c => c.Threshold)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.Score).First());

        foreach (var threshold in thresholdChoices ?? BuildPreviewThresholdChoices())
        {
            if (byThreshold.TryGetValue(threshold, out var candidate))
                yield return candidate;
        }
    }

    private static SegmentationPreviewParameterCandidate? SelectParameterCandidateForThreshold(
        IEnumerable<SegmentationPreviewParameterCandidate> candidates,
        int threshold)
    {
        // The threshold is normalized before the exact match. If nothing matches, the suggested
        // candidate is returned instead, which is null when the sequence is empty.
        var normalized = NormalizeThreshold(threshold);
        return candidates.FirstOrDefault(c => c.Threshold == normalized) ?? SelectSuggestedParameterCandidate(candidates);
    }

    /// <summary>
    /// Highest-scoring candidate; among near-ties (within <see cref="NearlyTiedScoreTolerance"/>) the lowest threshold wins.
    /// </summary>
    private static SegmentationPreviewParameterCandidate? SelectSuggestedParameterCandidate(
        IEnumerable<SegmentationPreviewParameterCandidate> candidates)
    {
        var ordered = candidates
            .Where(c => c is not null)
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Threshold)
            .ToArray();
        if (ordered.Length == 0)
            return null;

        // Every run within the tolerance of the top score competes on threshold alone. For
        // example, if 0.90 at threshold 40 and 0.89 at threshold 30 both fall within it, threshold
        // 30 is returned.
        var bestScore = ordered[0].Score;
        return ordered
            .Where(c => c.Score >= bestScore - NearlyTiedScoreTolerance)
            .OrderBy(c => c.Threshold)
            .First();
    }

    /// <summary>
    /// Weights 0.40, 0.30, 0.20 and 0.10 sum to 1. The score is 0 outright when either nucleus or
    /// mask pixels are missing.
    /// </summary>
    private static double ScoreCellMaskOption(SegmentationFeatureCandidate candidate)
    {
        if (candidate.NucleusPixels <= 0 || candidate.CellMaskPixels <= 0)
            return 0.0;

        // Mask size relative to nucleus size, saturating at three times. 1500 mask px over 1000
        // nucleus px gives 1.5 / 3 = 0.5.
        var maskSizeScore = Math.Clamp(candidate.CellMaskPixels / (double)Math.Max(1, candidate.NucleusPixels) / 3.0, 0.0, 1.0);
        var maskPercent = candidate.CellMaskPercent / 100.0;
        // Coverage rises linearly to 1 at 20%, holds at 1 up to 85%, then falls. At 100% it gives
        // 1 - (0.15 / 0.15) × 0.65 = 0.35, and the 0.15 floor applies only above that.
        var coverageScore = maskPercent <= 0.0
            ? 0.0
            : maskPercent < 0.20
                ? maskPercent / 0.20
                : maskPercent <= 0.85
                    ? 1.0
                    : Math.Clamp(1.0 - (maskPercent - 0.85) / 0.15 * 0.65, 0.15, 1.0);
        // Saturating object reward: 0 objects gives 0, and 3 objects give 1 - e^-1 ≈ 0.63.
        var foundMaskScore = 1.0 - Math.Exp(-candidate.FinalObjects / 3.0);
        // Log scale of the largest nucleus area: an area of 99 gives 0.5, and 9999 or more gives
        // 1.
        var nucleusEvidence = Math.Clamp(Math.Log10(candidate.LargestNucleusArea + 1.0) / 4.0, 0.0, 1.0);

        return Math.Clamp(
            0.40 * maskSizeScore +
            0.30 * coverageScore +
            0.20 * foundMaskScore +
            0.10 * nucleusEvidence,
            0.0,
            1.0);
    }

    /// <summary>
    /// Uses the larger of the crop and whole-image counts. Weights 0.30, 0.25, 0.20, 0.15 and 0.10
    /// sum to 1.
    /// </summary>
    private static double ScoreSpotOption(SegmentationFeatureCandidate candidate)
    {
        var spotComponents = Math.Max(candidate.SpotCropComponents, candidate.SpotComponents);
        var spotPixels = Math.Max(candidate.SpotCropForegroundPixels, candidate.SpotForegroundPixels);
        if (spotComponents <= 0 || spotPixels <= 0)
            return 0.0;

        // 59 or more components give 1. Six components give ln 7 / ln 60 ≈ 0.48.
        var spotCountScore = Math.Clamp(Math.Log(spotComponents + 1.0) / Math.Log(60.0), 0.0, 1.0);
        // A coefficient of variation of 0.75 scores 0.5, and 1.5 or more saturates at 1.
        var varietyScore = Math.Clamp(candidate.SpotAreaCoefficientOfVariation / 1.5, 0.0, 1.0);
        var strengthScore = Math.Clamp(Math.Log10(spotPixels + 1.0) / 4.0, 0.0, 1.0);
        var foundSpotScore = 1.0 - Math.Exp(-candidate.FinalObjects / 3.0);
        // Max(1, …) keeps the division defined when the foreground map is empty.
        var mapFraction = spotPixels / (double)Math.Max(1, candidate.ForegroundMapPixels);
        // The fraction score ramps up to 0.2% of the map, holds at 1 up to 10%, then falls
        // linearly, so 17.5% gives 1 - 0.075 / 0.15 = 0.5. From 25% upward it is pinned at 0.05.
        var fractionScore = mapFraction <= 0.0
            ? 0.0
            : mapFraction < 0.002
                ? mapFraction / 0.002
                : mapFraction <= 0.10
                    ? 1.0
                    : mapFraction >= 0.25
                        ? 0.05
                        : Math.Clamp(1.0 - (mapFraction - 0.10) / 0.15, 0.05, 1.0);

        return Math.Clamp(
            0.30 * spotCountScore +
            0.25 * varietyScore +
            0.20 * fractionScore +
            0.15 * strengthScore +
            0.10 * foundSpotScore,
            0.0,
            1.0);
    }

    private IReadOnlyList<SegmentationPreviewFeatureExample> BuildFeatureExamples(
        INCELL_Folder folder,
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        IReadOnlyList<SegmentationFeatureCandidate> sharedCandidates,
        int selectedCollarPixels,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // Null candidates and candidates without final objects are dropped once here, so every
        // builder works from the same list.
        var candidates = sharedCandidates.Where(c => c is not null && c.FinalObjects > 0).ToList();
        var examples = new List<SegmentationPreviewFeatureExample>();
        // Each builder is a lazy iterator, and AddRange enumerates it to the end before this
        // method returns. Every render therefore finishes while the queue is still alive, before
        // the using statement disposes it.
        using var imageQueue = new ImageQueue();

        // Cell-mask examples are built only when both the cell-mask wavelength and the threshold
        // are positive.
        if (crop.Cell_Mask_Wavelength > 0 && crop.Cell_Mask_Thresh > 0)
            examples.AddRange(BuildCellMaskFeatureExamples(outputDirectory, crop, displayParams, candidates, imageQueue, cancellationToken));

        // Always visualize collar masks: show "no collar" vs the selected collar size (fixed, initial, or default 1px).
        examples.AddRange(BuildCollarFeatureExamples(outputDirectory, crop, displayParams, selectedCollarPixels, candidates, imageQueue, cancellationToken));

        // Spot examples follow the same rule, needing a positive detection wavelength and a
        // positive threshold.
        if (crop.Spot_Detection_Wavelength > 0 && crop.Spot_Detection_Threshold > 0)
            examples.AddRange(BuildSpotFeatureExamples(outputDirectory, crop, displayParams, candidates, imageQueue, cancellationToken));

        return examples;
    }

    private IEnumerable<SegmentationPreviewFeatureExample> BuildCellMaskFeatureExamples(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        IReadOnlyList<SegmentationFeatureCandidate> candidates,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        var withCellMask = BuildCellMaskOnlyCrop(crop);
        // Requires more mask pixels than the larger of 250 and a quarter of the nucleus pixels. A
        // nucleus of 2000 px needs more than 500, and one of 400 px needs more than 250. At most
        // three examples are kept.
        var examples = candidates
            .Select(UseCellMaskCropRectangle)
            .Where(c => c.CellMaskPixels > Math.Max(250, c.NucleusPixels / 4))
            .OrderByDescending(c => c.CellMaskPercent)
            .ThenByDescending(c => c.CellMaskCropPixels)
            .ThenByDescending(c => c.FinalObjects)
            .Take(3);

        foreach (var candidate in examples)
        {
            // Checked before each render, so cancelling throws from inside the caller's AddRange.
            cancellationToken.ThrowIfCancellationRequested();
            var outputs = _segmentationPreview.PreviewCellMask(
                withCellMask,
                displayParams,
                candidate.Image,
                candidate.Well,
                queue);
            var stem = FeatureExampleStem(candidate);
            var path = Path.Combine(outputDirectory, $"cell_mask_{stem}.png");
            // The crop rectangle is widened within the image bounds so the mask context around the
            // cells shows.
            var previewRectangle = ExpandCellMaskPreviewRectangle(
                candidate.CropRectangle,
                candidate.Image.Width_Pixels,
                candidate.Image.Height_Pixels);
            var crop2x2 = WritePreviewCropComparison(
                path,
                [
                    ("1. Cell-mask source", outputs.Original, outputs.OriginalCommands),
                    ("2. Binary cell mask", outputs.Thresholded, outputs.ThresholdCommands),
                    ($"3. Cell Mask WV{crop.Cell_Mask_Wavelength} ON (green)", outputs.Fourth, outputs.FourthCommands)
                ],
                previewRectangle,
                candidate.Image.Width_Pixels,
                candidate.Image.Height_Pixels,
                DefaultSegmentationPreviewCropWidth,
                false);
            // When no comparison image is produced, that candidate yields nothing, so fewer than
            // three examples can appear.
            if (crop2x2 is not null)
            {
                yield return new SegmentationPreviewFeatureExample(
                    "CellMask",
                    candidate.Image.WellLabel ?? "",
                    candidate.Image.FOV,
                    candidate.Image.TimeSeriesOrder,
                    candidate.CellMaskPercent,
                    $"cell mask foreground {candidate.CellMaskPercent:0.0}% of nucleus+cell pixels ({candidate.CellMaskPixels:N0} mask px, {candidate.NucleusPixels:N0} nucleus px)",
                    crop2x2);
            }
        }
    }

    private IEnumerable<SegmentationPreviewFeatureExample> BuildCollarFeatureExamples(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        int selectedCollarPixels,
        IReadOnlyList<SegmentationFeatureCandidate> candidates,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        // Both crops come from the same builder. Only the second one receives the collar size, so
        // the pair differs only in collar.
        var noCollar = BuildCollarOnlyCrop(crop);
        noCollar.Seg_Collar_Pixels = 0;

        var withCollar = BuildCollarOnlyCrop(crop);
        // A selected size of 0 becomes 1 so the comparison still shows a collar. When an offset is
        // configured, withCollar keeps whatever collar settings BuildCollarOnlyCrop produced.
        if (crop.Seg_Collar_Offset is null)
            withCollar.Seg_Collar_Pixels = selectedCollarPixels == 0 ? 1 : selectedCollarPixels;

        // Shows up to three candidates with the largest nuclei. Collar share breaks ties.
        var examplesCandidates = candidates
            .Where(c => c.LargestNucleusArea > 0)
            .OrderByDescending(c => c.LargestNucleusArea)
            .ThenByDescending(c => c.CollarMassPercent)
            .Take(3);

        foreach (var candidate in examplesCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each candidate is rendered twice on the shared queue, and only the Fourth output of
            // each render is used in the comparison.
            var outputs0 = _segmentationPreview.PreviewSegmentation(
                noCollar,
                displayParams,
                candidate.Image,
                candidate.Well,
                queue,
                includeOriginal: false);
            var outputsC = _segmentationPreview.PreviewSegmentation(
                withCollar,
                displayParams,
                candidate.Image,
                candidate.Well,
                queue,
                includeOriginal: false);
            var path = Path.Combine(outputDirectory, $"collar_example_{FeatureExampleStem(candidate)}.png");
            // The panel label is derived from withCollar, so it matches the collar that was
            // actually rendered.
            var collarLabel = FormatMaskAdjustment(SegmentationMaskAdjustments.CollarOffset(withCollar), withCollar.Seg_Collar_Units);
            // Unlike the cell-mask examples, the crop rectangle is passed unexpanded, with no
            // image size and a width of 0.
            var crop2x1 = WritePreviewCropComparison(
                path,
                [
                    ("No Collar", outputs0.Fourth, outputs0.FourthCommands),
                    ($"Collar {collarLabel}", outputsC.Fourth, outputsC.FourthCommands)
                ],
                candidate.CropRectangle,
                null,
                null,
                0,
                false);
            if (crop2x1 is not null)
            {
                yield return new SegmentationPreviewFeatureExample(
                    "Collar",
                    candidate.Image.WellLabel ?? "",
                    candidate.Image.FOV,
                    candidate.Image.TimeSeriesOrder,
                    candidate.LargestNucleusArea,
                    $"largest nucleus {candidate.LargestNucleusArea:N0} px; collar is {candidate.CollarMassPercent:0.0}% of nucleus+collar pixels",
                    crop2x1);
            }
        }
    }
}
