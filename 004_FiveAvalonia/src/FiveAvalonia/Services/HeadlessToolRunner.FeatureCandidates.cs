/*
 * Scores candidate fields of view (FOVs) for segmentation previews, picks one, and writes
 * comparison PNGs for threshold and background-subtraction choices.
 * EvaluatePreviewFeatureCandidates runs the segmentation scoring over a set of FOVs in parallel.
 * SelectRepresentativeFromCandidates or MatchPreferredField then picks the FOV, and
 * BuildSpotBackgroundOptions and WriteParameterOptions render previews for it. Each option record
 * is built first with null image paths. The paths are added afterwards with `with` copies, once
 * the comparison or options PNG has been written.
 */
using FIVE;
using DORNEVIA;
using DORNEVIA.Seg;
using FIVE.VelveRia;
using FiveCore;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Returns an empty array for a null candidate. Otherwise it scores every spot background
    /// choice in parallel, renders each choice's preview one after another, and writes one
    /// comparison PNG whose path is stamped on every returned option.
    /// </summary>
    private IReadOnlyList<SegmentationPreviewBackgroundOption> BuildSpotBackgroundOptions(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        SegmentationPreviewParameterCandidate selectedCandidate,
        int minArea,
        int maxArea,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        if (selectedCandidate == null)
            return Array.Empty<SegmentationPreviewBackgroundOption>();

        // Index is one-based so it matches the "1. label" prefixes in the comparison image.
        // AsOrdered keeps the results in the same order as the input choices even though scoring
        // runs in parallel.
        var scoredChoices = BuildSpotBackgroundComparisonChoices()
            .Select((choice, index) => (Index: index + 1, Enabled: choice.BackgroundSubtraction, choice.Radius, choice.Label))
            .ToArray()
            .AsParallel()
            .AsOrdered()
            .WithCancellation(cancellationToken)
            .WithDegreeOfParallelism(GetPreviewScoringDegreeOfParallelism())
            .Select(choice =>
            {
                // The crop is built inside the lambda for each choice, not shared across workers.
                // It is then given the selected threshold, the area range and this choice's
                // background settings.
                var scoreCrop = BuildSpotOnlyCrop(crop);
                SetSpotThreshold(scoreCrop, selectedCandidate.Threshold, minArea, maxArea, choice.Enabled, choice.Radius);
                SegmentationFeatureCandidate score = null;
                // A scoring exception is swallowed and treated like no score. The choice still
                // yields an option, with priority 0 and the "no previewable spot objects" text.
                try { score = EvaluateFeatureCandidate(scoreCrop, displayParams, objectParam, selectedCandidate.FeatureCandidate.Image, selectedCandidate.FeatureCandidate.Well); }
                catch { score = null; }
                var result = score == null
                    ? "no previewable spot objects"
                    : $"{score.SpotCropComponents} crop components ({score.SpotComponents} FOV components), {score.SpotCropForegroundPixels:N0} crop foreground px, area CV {score.SpotAreaCoefficientOfVariation:0.00}";
                var priorityScore = score == null ? 0d : ScoreSpotOption(score);
                // The raw threshold and Spot_Bg_MinAbove are read back from the crop after
                // SetSpotThreshold has run, so the option reports the values actually applied.
                // ComparisonPath stays null until the shared PNG exists.
                var option = new SegmentationPreviewBackgroundOption(
                    "Spots", choice.Index, selectedCandidate.Threshold,
                    scoreCrop.Spot_Detection_Threshold_Raw,
                    choice.Enabled,
                    choice.Radius,
                    scoreCrop.Spot_Bg_MinAbove,
                    priorityScore,
                    result,
                    null);
                return (choice.Index, choice.Label, Option: option);
            })
            .ToArray();
        var options = scoredChoices.Select(static scored => scored.Option).ToList();
        var comparisonPreviews = new List<(string Label, ImageBuffer? Image, IReadOnlyList<DrawCommand>? Commands)>();
        // Previews are rendered sequentially in choice order. A failed preview still adds its
        // label with a null image, so the comparison keeps one panel per choice.
        foreach (var scored in scoredChoices.OrderBy(static scored => scored.Index))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var previewCrop = BuildSpotOnlyCrop(crop);
            SetSpotThreshold(previewCrop, selectedCandidate.Threshold, minArea, maxArea,
                scored.Option.BackgroundSubtraction, scored.Option.BackgroundRadius);
            try
            {
                var preview = _segmentationPreview.PreviewSegmentation(previewCrop, displayParams,
                    selectedCandidate.FeatureCandidate.Image, selectedCandidate.FeatureCandidate.Well, queue, includeOriginal: false);
                comparisonPreviews.Add(($"{scored.Index}. {scored.Label} {scored.Option.ThresholdText}", preview.Fourth, preview.FourthCommands));
            }
            catch
            {
                comparisonPreviews.Add(($"{scored.Index}. {scored.Label} {scored.Option.ThresholdText}", null, null));
            }
        }
        // The threshold is zero-padded to three digits: threshold 7 gives
        // spots_background_thr_007.png. No displayed size is passed, and the crop width is 0.
        var comparisonPath = WritePreviewCropComparison(
            Path.Combine(outputDirectory, "spots_background_thr_" + selectedCandidate.Threshold.ToString("000", CultureInfo.InvariantCulture) + ".png"),
            comparisonPreviews, selectedCandidate.FeatureCandidate.CropRectangle, null, null, 0, false);
        return options.Select(o => o with { ComparisonPath = comparisonPath }).ToArray();
    }

    /// <summary>
    /// Walks the candidates in order, numbering options from 1. For each one it writes a
    /// per-candidate composite: off versus on panels, or three panels in cell-mask mode. It also
    /// collects that candidate's "on" panel for a combined options sheet. A candidate whose preview
    /// or write throws keeps its option, but with a null ComparisonPath.
    /// </summary>
    private IReadOnlyList<SegmentationPreviewParameterOption> WriteParameterOptions(
        string outputDirectory,
        string feature,
        string fileStem,
        string wavelengthLabel,
        int? displayWavelength,
        int MinArea,
        int MaxArea,
        IEnumerable<SegmentationPreviewParameterCandidate> candidates,
        Func<SegmentationPreviewParameterCandidate, CropImageSettings> buildOffCrop,
        Func<SegmentationPreviewParameterCandidate, CropImageSettings> buildOnCrop,
        Func<SegmentationPreviewParameterOption, string> offLabel,
        Func<SegmentationPreviewParameterOption, string> onLabel,
        Func<SegmentationPreviewParameterCandidate, string> summary,
        wvDisplayParams displayParams,
        ImageQueue queue,
        CancellationToken cancellationToken,
        bool dedicatedCellMaskPreview = false)
    {
        var list = candidates.ToList();
        var options = new List<SegmentationPreviewParameterOption>();
        var previews = new List<(string Label, ImageBuffer? Image, IReadOnlyList<DrawCommand>? Commands)>();
        // Every panel uses the first crop rectangle any candidate has. If none has one, the
        // rectangle stays null.
        var sharedCropRectangle = list.Select(c => c.FeatureCandidate.CropRectangle).FirstOrDefault(r => r.HasValue);
        int? sharedDisplayedWidth = null;
        int? sharedDisplayedHeight = null;
        // In cell-mask mode, the displayed size comes from the first candidate's image, and the
        // shared rectangle is widened for that size before any candidate is rendered.
        if (dedicatedCellMaskPreview && list.Count > 0)
        {
            var featureCandidate = list[0].FeatureCandidate;
            sharedDisplayedWidth = featureCandidate.Image.Width_Pixels;
            sharedDisplayedHeight = featureCandidate.Image.Height_Pixels;
            sharedCropRectangle = ExpandCellMaskPreviewRectangle(
                sharedCropRectangle, sharedDisplayedWidth.Value, sharedDisplayedHeight.Value);
        }
        var index = 1;
        foreach (var candidate in list)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string savedPath = null;
            var baseOption = new SegmentationPreviewParameterOption(
                feature,
                index,
                displayWavelength,
                wavelengthLabel,
                candidate.Threshold,
                candidate.ThresholdText,
                candidate.Score,
                MinArea,
                MaxArea,
                summary(candidate),
                null,
                null);
            try
            {
                // For example, fileStem "cells", index 2 and threshold 45 give
                // cells_02_thr_045.png.
                var compositePath = Path.Combine(outputDirectory,
                    fileStem + "_" + index.ToString("00", CultureInfo.InvariantCulture) +
                    "_thr_" + candidate.Threshold.ToString("000", CultureInfo.InvariantCulture) + ".png");
                if (dedicatedCellMaskPreview)
                {
                    // Cell-mask mode renders only the "on" crop. It shows the source, the binary
                    // mask and the green overlay side by side.
                    var maskPreview = _segmentationPreview.PreviewCellMask(
                        buildOnCrop(candidate), displayParams,
                        candidate.FeatureCandidate.Image, candidate.FeatureCandidate.Well, queue);
                    previews.Add(($"{onLabel(baseOption)} (green mask)",
                        maskPreview.Fourth, maskPreview.FourthCommands));
                    savedPath = WritePreviewCropComparison(compositePath, new[]
                    {
                        ("1. Cell-mask source", maskPreview.Original, maskPreview.OriginalCommands),
                        ("2. Binary cell mask", maskPreview.Thresholded, maskPreview.ThresholdCommands),
                        ($"{onLabel(baseOption)} (green mask)", maskPreview.Fourth, maskPreview.FourthCommands)
                    }, sharedCropRectangle, sharedDisplayedWidth, sharedDisplayedHeight,
                        DefaultSegmentationPreviewCropWidth);
                }
                else
                {
                    // The off and on crops come from the caller's factories and are rendered
                    // against the same image, well and queue. Only the fourth (overlay) output is
                    // used.
                    var offPreview = _segmentationPreview.PreviewSegmentation(
                        buildOffCrop(candidate), displayParams,
                        candidate.FeatureCandidate.Image, candidate.FeatureCandidate.Well, queue,
                        includeOriginal: false);
                    var onPreview = _segmentationPreview.PreviewSegmentation(
                        buildOnCrop(candidate), displayParams,
                        candidate.FeatureCandidate.Image, candidate.FeatureCandidate.Well, queue,
                        includeOriginal: false);
                    // If the "on" render produced no overlay, the "off" one is shown instead. The
                    // image and the draw commands fall back independently of each other.
                    var maskImage = onPreview.Fourth ?? offPreview.Fourth;
                    var maskCommands = onPreview.FourthCommands ?? offPreview.FourthCommands;
                    previews.Add((onLabel(baseOption), maskImage, maskCommands));
                    savedPath = WritePreviewCropComparison(compositePath, new[]
                    {
                        (offLabel(baseOption), offPreview.Fourth, offPreview.FourthCommands),
                        (onLabel(baseOption), maskImage, maskCommands)
                    }, sharedCropRectangle, null, null, 0);
                }
            }
            catch
            {
                // The panel was added to previews before the composite was written. If only the
                // write fails, this candidate still appears on the options sheet.
                savedPath = null;
            }
            options.Add(baseOption with { ComparisonPath = savedPath });
            index++;
        }
        // The options sheet is written only when at least one panel was collected. The default
        // crop width applies only in cell-mask mode.
        var optionsPath = previews.Count == 0 ? null : WritePreviewCropComparison(
            Path.Combine(outputDirectory, fileStem + "_options.png"), previews,
            sharedCropRectangle, sharedDisplayedWidth, sharedDisplayedHeight,
            dedicatedCellMaskPreview ? DefaultSegmentationPreviewCropWidth : 0);
        return options.Select(o => o with { OptionsPath = optionsPath }).ToArray();
    }

    // Score candidate FOVs by running the selected crop and thresholds through the same
    // segmentation engine used for the comparison PNGs. Scoring runs in parallel.
    private static IReadOnlyList<SegmentationFeatureCandidate> EvaluatePreviewFeatureCandidates(
        INCELL_Folder folder,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Prefer the busy-well candidate fields; fall back to an even sample of all candidate fields.
        var candidateFields = GetBusyRepresentativeCandidateFields(folder, objectParam.wvIdx);
        // With no busy-well fields, at most 12 fields are taken evenly from all candidate fields.
        if (candidateFields.Count == 0)
        {
            var allCandidateFields = GetAllPreviewCandidateFields(folder, objectParam.wvIdx);
            candidateFields = TakeEvenly(allCandidateFields, Math.Min(12, allCandidateFields.Count)).ToList();
        }

        progress?.Report($"Scoring {candidateFields.Count} candidate FOV(s) once for the representative, cell-mask, spot, and collar previews...");
        // ConcurrentBag has no ordering, so each result carries its input index to restore the
        // field order on return.
        var candidates = new ConcurrentBag<(int Index, SegmentationFeatureCandidate Candidate)>();
        var skipped = new ConcurrentBag<string>();
        Parallel.ForEach(candidateFields.Select((item, index) => (Src: item.Image, ImageGroup: item.Well, Index: index)), new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = GetPreviewScoringDegreeOfParallelism()
        }, field =>
        {
            try
            {
                var candidate = EvaluateFeatureCandidate(crop, displayParams, objectParam, field.Src, field.ImageGroup);
                // A null result is dropped without a message; only exceptions are reported as
                // skipped.
                if (candidate != null)
                    candidates.Add((field.Index, candidate));
            }
            catch (Exception ex)
            {
                skipped.Add($"Skipped preview scoring for {field.Src.WellLabel} FOV {field.Src.FOV}: {ex.Message}");
            }
        });
        // Messages are sorted case-insensitively so the report order does not depend on thread
        // timing.
        foreach (var message in skipped.OrderBy(static s => s, StringComparer.OrdinalIgnoreCase))
            progress?.Report(message);
        return candidates.OrderBy(static x => x.Index).Select(static x => x.Candidate).ToList();
    }

    private static SegmentationFeatureCandidate SelectRepresentativeFromCandidates(IReadOnlyList<SegmentationFeatureCandidate> candidates)
    {
        if (candidates.Count == 0)
            return null;
        // Each candidate is reduced to its final object count and its central crop count for the
        // index pick.
        var index = SelectRepresentativeIndex(
            candidates.Select(c => (c.FinalObjects, c.CentralCropCount)).ToList());
        return index < 0 ? candidates[0] : candidates[index];
    }

    // Picks a representative FOV index from <c>(finalObjects, centralCropCount)</c> pairs, skipping
    // busy outliers above three times the median object count.
    internal static int SelectRepresentativeIndex(IReadOnlyList<(int FinalObjects, int CentralCropCount)> stats)
    {
        // Worked example: stats (0,0), (10,2), (12,3), (50,9). Zero-object index 0 is dropped,
        // leaving a median of 12 and a busy ceiling of 36, so index 3 with 50 objects is excluded.
        // Ranking by central count gives 2 then 1. Reordering those two by object count gives 1,
        // 2, and position (2-1)/2 = 0 returns index 1.
        if (stats == null || stats.Count == 0)
            return -1;

        var withObjects = Enumerable.Range(0, stats.Count)
            .Where(i => stats[i].FinalObjects > 0)
            .ToList();
        // When no field has objects, the first field is returned.
        if (withObjects.Count == 0)
            return 0;

        var medianObjects = MedianOf(withObjects.Select(i => (double)stats[i].FinalObjects));
        // The ceiling is kept at least 1, so a median below 1/3 cannot exclude every field.
        var busyCeiling = Math.Max(1d, medianObjects * 3d);
        var notBusy = withObjects.Where(i => stats[i].FinalObjects <= busyCeiling).ToList();
        var eligible = notBusy.Count > 0 ? notBusy : withObjects;

        var withCentralObjects = eligible.Where(i => stats[i].CentralCropCount > 0).ToList();
        // Fields with objects in the central crop are preferred only when at least one has them;
        // otherwise the whole eligible set is ranked.
        if (withCentralObjects.Count > 0)
            eligible = withCentralObjects;

        var ranked = eligible
            .OrderByDescending(i => stats[i].CentralCropCount)
            .ThenByDescending(i => stats[i].FinalObjects)
            .ToList();
        // The top five by central count, then by object count, are re-sorted by object count with
        // the index as tie-break. The pick at (topCount-1)/2 is the middle one, or the lower
        // middle for an even count: 5 gives position 2, 4 gives position 1.
        var topCount = Math.Min(5, ranked.Count);

        return ranked
            .Take(topCount)
            .OrderBy(i => stats[i].FinalObjects)
            .ThenBy(i => i)
            .ToList()[(topCount - 1) / 2];
    }

    // Tries to match a user-selected field label such as "B2 19" or "B2/19". A bare number is also
    // accepted when that FOV number exists in any evaluated well. A dropdown-selected field is not
    // allowed to silently fall back to whatever field happened to score highest.
    private static SegmentationFeatureCandidate MatchPreferredField(IReadOnlyList<SegmentationFeatureCandidate> candidates, string request)
    {
        // Returns null when the request does not parse or there are no candidates. Among the
        // matches, the one with the most final objects wins. A well-only request picks the best
        // FOV in that well; a bare number matches that FOV in any well.
        if (!TryParsePreferredField(request, out var wellPart, out var fovPart) || candidates.Count == 0)
            return null;

        IEnumerable<SegmentationFeatureCandidate> matches = candidates;
        if (!string.IsNullOrWhiteSpace(wellPart))
        {
            var normalizedWell = ImageExportSettings.NormalizeWell(wellPart);
            // Both sides are normalized and compared case-insensitively, so differently formatted
            // well labels can still match.
            matches = matches.Where(c => string.Equals(
                ImageExportSettings.NormalizeWell(c.Image.WellLabel),
                normalizedWell,
                StringComparison.OrdinalIgnoreCase));
        }
        if (fovPart.HasValue)
            matches = matches.Where(c => c.Image.FOV == fovPart.Value);

        return matches.OrderByDescending(c => c.FinalObjects).FirstOrDefault();
    }

    // Lightweight version: it only needs file identity, not a full feature candidate.
    private static (XDCE_Image Image, XDCE_ImageGroup ImageGroup)? MatchPreferredField(
        IReadOnlyList<(XDCE_Image Image, XDCE_ImageGroup ImageGroup)> candidates, string request)
    {
        // Unlike the overload above, this returns the first match in list order rather than the
        // best-scoring one.
        if (!TryParsePreferredField(request, out var wellPart, out var fovPart) || candidates.Count == 0)
            return null;

        var normalizedWell = string.IsNullOrWhiteSpace(wellPart) ? null : ImageExportSettings.NormalizeWell(wellPart);
        foreach (var candidate in candidates)
        {
            if (normalizedWell != null && !string.Equals(
                    ImageExportSettings.NormalizeWell(candidate.Image.WellLabel),
                    normalizedWell,
                    StringComparison.OrdinalIgnoreCase))
                continue;
            if (fovPart.HasValue && candidate.Image.FOV != fovPart.Value)
                continue;
            return candidate;
        }

        return null;
    }

    /// <summary>
    /// The checks run in order: a bare integer ("19"), then a '/' or ':' separator ("B2/19",
    /// "B2:19"), then a trailing whitespace-separated number ("B2 19"). Anything else that is
    /// non-empty becomes a well-only request. Empty or null input returns false.
    /// </summary>
    private static bool TryParsePreferredField(string request, out string wellPart, out int? fovPart)
    {
        wellPart = null;
        fovPart = null;
        var trimmed = request?.Trim() ?? "";
        if (trimmed.Length == 0)
            return false;

        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bareFov))
        {
            fovPart = bareFov;
            return true;
        }

        // The later of '/' and ':' is used as the separator. Separator parsing requires at least
        // one character before it and one after.
        var lastSeparator = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf(':'));
        if (lastSeparator > 0 && lastSeparator + 1 < trimmed.Length &&
            int.TryParse(trimmed.Substring(lastSeparator + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fov))
        {
            wellPart = trimmed.Substring(0, lastSeparator).Trim();
            fovPart = fov;
            return wellPart.Length > 0;
        }

        // The lazy well group with an anchored digit run puts everything before the last number
        // into the well: "Well B2 19" gives well "Well B2" and FOV 19. A digit run too large for
        // int fails TryParse and falls through to a well-only request.
        var whitespaceMatch = Regex.Match(trimmed, @"^(?<well>.+?)\s+(?<fov>\d+)$", RegexOptions.CultureInvariant);
        if (whitespaceMatch.Success && int.TryParse(whitespaceMatch.Groups["fov"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var labelFov))
        {
            wellPart = whitespaceMatch.Groups["well"].Value.Trim();
            fovPart = labelFov;
            return wellPart.Length > 0;
        }

        // A bare well is valid: use the best-scoring FOV within that well.
        wellPart = trimmed;
        // Any leftover text returns true. Whether it names a real well is settled only when
        // candidates are matched.
        return true;
    }
}
