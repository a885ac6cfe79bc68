/*
 * Scores candidate object thresholds and builds comparison previews for background-subtraction and
 * collar choices. Each evaluation runs a basic segmentation with one threshold text and gathers
 * object counts, foreground fraction, median size and crop rectangles into a ThresholdEvaluation.
 * The scoring helpers turn that record into a 0–1 score. A stability pass blends each score with
 * how alike its threshold neighbours are, and the selectors then pick separated or lowest
 * nearly-tied thresholds. The background and collar builders evaluate or measure every choice,
 * render previews through _segmentationPreview, write one comparison PNG and stamp its path onto
 * every returned option.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FIVE.VelveRia;
using FIVE.Geometry;
using DORNEVIA;
using DORNEVIA.Seg;
using DORNEVIA.Utilities;
using FIVE.RaftCal.Services;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;
using ImageBuffer = FIVE.RaftCal.Primitives.ImageBuffer;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Sorts the scores by threshold so that index ±1 are the adjacent thresholds. Each positive
    /// score is blended 78/22 with its average similarity to those neighbours. Example: current has
    /// 20 objects at fraction 0.05, neighbour has 30 at 0.06; object difference 10/25 = 0.4,
    /// fraction difference 0.01/0.055 ≈ 0.18, similarity 1/(1 + 0.4 + 0.35 × 0.18) ≈ 0.68. A raw
    /// score of 0.8 becomes 0.8 × 0.78 + 0.68 × 0.22 ≈ 0.77.
    /// </summary>
    private static IReadOnlyList<SegmentationPreviewThresholdScore> ApplyThresholdStabilityScore(
        IReadOnlyList<SegmentationPreviewThresholdScore> rawScores)
    {
        var ordered = rawScores
            .OrderBy(score => score.Threshold)
            .ToArray();
        var stabilized = new List<SegmentationPreviewThresholdScore>(ordered.Length);
        for (var index = 0; index < ordered.Length; index++)
        {
            var current = ordered[index];
            var neighbors = new List<SegmentationPreviewThresholdScore>(2);
            if (index > 0)
                neighbors.Add(ordered[index - 1]);
            if (index < ordered.Length - 1)
                neighbors.Add(ordered[index + 1]);

            // A lone score has no neighbours and gets a neutral similarity of 0.5.
            var neighborhoodSimilarity = neighbors.Count == 0
                ? 0.5d
                : neighbors.Average(neighbor =>
                {
                    // The floor of 1 keeps the division finite when both object counts are zero.
                    var denominator = Math.Max(1d, (current.FinalObjects + neighbor.FinalObjects) / 2d);
                    var normalizedObjectDifference = Math.Abs(current.FinalObjects - neighbor.FinalObjects) / denominator;
                    // Same guard for fractions: two zero fractions compare as equal instead of
                    // dividing by zero.
                    var thresholdFractionDenominator = Math.Max(1e-6, (current.ThresholdFraction + neighbor.ThresholdFraction) / 2d);
                    var normalizedFractionDifference = Math.Abs(current.ThresholdFraction - neighbor.ThresholdFraction) / thresholdFractionDenominator;
                    return 1d / (1d + normalizedObjectDifference + 0.35 * normalizedFractionDifference);
                });
            // A zero or negative score stays at zero, so good neighbours cannot revive a threshold
            // that found nothing.
            var stabilizedScore = current.Score <= 0d
                ? 0d
                : Math.Clamp(current.Score * 0.78 + neighborhoodSimilarity * 0.22, 0d, 1d);
            stabilized.Add(current with { Score = stabilizedScore });
        }

        // Output is best-first; equal scores put the lower threshold first.
        return stabilized
            .OrderByDescending(score => score.Score)
            .ThenBy(score => score.Threshold)
            .ToArray();
    }

    /// <summary>
    /// Greedy pick in score order, skipping any threshold closer than minThresholdDifference to one
    /// already taken. Example: 100 (0.9), 105 (0.85), 130 (0.8) with a minimum gap of 10 and count
    /// 2 yields 100 and 130.
    /// </summary>
    private static IEnumerable<SegmentationPreviewThresholdScore> SelectSeparatedThresholdScores(
        IEnumerable<SegmentationPreviewThresholdScore> scores,
        int count,
        int minThresholdDifference)
    {
        var selected = new List<SegmentationPreviewThresholdScore>(count);
        foreach (var score in scores.OrderByDescending(score => score.Score).ThenBy(score => score.Threshold))
        {
            // Zero-scored entries are admitted only as the first pick, so a non-empty input still
            // returns something.
            if (score.Score <= 0d && selected.Count > 0)
                continue;

            if (selected.Any(existing => Math.Abs(existing.Threshold - score.Threshold) < minThresholdDifference))
                continue;

            selected.Add(score);
            if (selected.Count >= count)
                break;
        }

        return selected;
    }

    private static IReadOnlyList<int> BuildPreviewThresholdChoices() => SegmentationPreviewThresholdChoices;

    /// <summary>
    /// A degree of 1 makes the PLINQ query in BuildObjectThresholdBackgroundOptions evaluate one
    /// choice at a time.
    /// </summary>
    private static int GetPreviewScoringDegreeOfParallelism() => 1;

    /// <summary>
    /// Returns the lowest threshold whose score is within NearlyTiedScoreTolerance of the best, or
    /// null for empty input. Example: best 0.80 at 120 and 0.79 at 90 with a tolerance of at least
    /// 0.01 yields 90.
    /// </summary>
    private static SegmentationPreviewThresholdScore? SelectSuggestedThresholdScore(
        IEnumerable<SegmentationPreviewThresholdScore> scores)
    {
        var ordered = scores
            .Where(score => score is not null)
            .OrderByDescending(score => score.Score)
            .ThenBy(score => score.Threshold)
            .ToArray();
        if (ordered.Length == 0)
            return null;

        var bestScore = ordered[0].Score;
        return ordered
            .Where(score => score.Score >= bestScore - NearlyTiedScoreTolerance)
            .OrderBy(score => score.Threshold)
            .First();
    }

    /// <summary>
    /// Merges a ±50 window in steps of 5 (clamped to 5..250), a fixed grid 30..220 in steps of 10,
    /// and the current value. For a normalized 100 the result is 50, 55, …, 150 plus 30, 40, …,
    /// 220. The SortedSet removes duplicates and returns the values ascending.
    /// </summary>
    private static IReadOnlyList<int> BuildThresholdCandidateValues(int currentThreshold)
    {
        currentThreshold = NormalizeThreshold(currentThreshold);
        var values = new SortedSet<int>();
        for (var value = Math.Max(5, currentThreshold - 50); value <= Math.Min(250, currentThreshold + 50); value += 5)
            values.Add(value);
        for (var value = 30; value <= 220; value += 10)
            values.Add(value);
        values.Add(currentThreshold);
        return values.ToArray();
    }

    /// <summary>
    /// Weighted mix of area fit (0.35), retention (0.25), object count (0.25) and foreground
    /// fraction (0.15). These weights sum to 1, so inputs in 0..1 keep the raw score in that range
    /// before penalties.
    /// </summary>
    private static double ScoreThresholdEvaluation(ThresholdEvaluation evaluation, double areaScore, double retentionScore)
    {
        // Any stage ending with no objects scores zero outright.
        if (evaluation.TotalObjects <= 0 || evaluation.FilteredObjects <= 0 || evaluation.FinalObjects <= 0)
            return 0d;

        // Saturating count term: 4 objects give 1 − e⁻¹ ≈ 0.63, and 20 give ≈ 0.99.
        var objectCountScore = 1d - Math.Exp(-evaluation.FinalObjects / 4d);
        var foregroundScore = ScoreForegroundFraction(evaluation.ThresholdFraction);
        // More than 250 objects scales the score down proportionally; 500 objects halves it.
        var tooManyPenalty = evaluation.FinalObjects > 250
            ? 250d / evaluation.FinalObjects
            : 1d;
        // Keeping under 5% of the filtered objects quarters the score.
        var retentionGate = retentionScore < 0.05 ? 0.25d : 1d;
        return Math.Clamp(
            (0.35 * areaScore + 0.25 * retentionScore + 0.25 * objectCountScore + 0.15 * foregroundScore) *
            tooManyPenalty *
            retentionGate,
            0d,
            1d);
    }

    /// <summary>
    /// Compares the median object size with the geometric mean of the area limits; the score equals
    /// the smaller of median/center and center/median. Example: limits 100 and 400 give a center of
    /// 200, so a median of 100 or 400 scores 0.5.
    /// </summary>
    private static double ScoreAreaCenter(double medianArea, int minArea, int maxArea)
    {
        if (medianArea <= 0d || minArea <= 0 || maxArea <= 0)
            return 0d;

        // A maxArea below minArea is raised to minArea, so the center never falls below minArea.
        var center = Math.Sqrt(minArea * (double)Math.Max(minArea, maxArea));
        return Math.Clamp(Math.Exp(-Math.Abs(Math.Log(Math.Max(1d, medianArea) / Math.Max(1d, center)))), 0d, 1d);
    }

    /// <summary>
    /// Piecewise foreground score: a linear ramp up to 0.00025, flat at 1 through 0.12, then a
    /// linear decline floored at 0.05 (0.05 from 0.35 up). Example: 0.235 gives 1 − 0.115/0.23 =
    /// 0.5.
    /// </summary>
    private static double ScoreForegroundFraction(double fraction)
    {
        if (fraction <= 0d)
            return 0d;
        if (fraction < 0.00025)
            return fraction / 0.00025;
        if (fraction <= 0.12)
            return 1d;
        if (fraction >= 0.35)
            return 0.05d;
        return Math.Clamp(1d - (fraction - 0.12) / 0.23, 0.05, 1d);
    }
    /// <summary>
    /// Evaluates the given threshold to report crop counts and reuse its chosen crop rectangle.
    /// Without one, it centres a box at least 32 px per side but no larger than the image. Example:
    /// a 1000×800 image with a 64×64 crop gives (468, 368, 64, 64).
    /// </summary>
    private static RectangleF? GetRepresentativeCropRectangle(
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        XDCE_Image image,
        XDCE_ImageGroup well,
        int threshold,
        out int totalCrops,
        out int fullSizeCrops)
    {
        var text = BuildThresholdText(objectParam.Threshold_Raw, threshold);
        var evaluation = RunThresholdEvaluation(crop, displayParams, objectParam.wvIdx, text, image, well);
        totalCrops = evaluation.TotalCropCount;
        fullSizeCrops = evaluation.FullSizeCropCount;
        if (evaluation.CropRectangle.HasValue)
            return evaluation.CropRectangle;

        var imageWidth = Math.Max(1, image.Width_Pixels);
        var imageHeight = Math.Max(1, image.Height_Pixels);
        var width = Math.Min(Math.Max(32, crop.CropSize.Width), imageWidth);
        var height = Math.Min(Math.Max(32, crop.CropSize.Height), imageHeight);
        return new RectangleF(
            (imageWidth - width) / 2f,
            (imageHeight - height) / 2f,
            width,
            height);
    }

    /// <summary>
    /// Exceptions from segmentation propagate, but the finally block still disposes the result's
    /// mats.
    /// </summary>
    private static ThresholdEvaluation RunThresholdEvaluation(
        CropImageSettings crop,
        wvDisplayParams displayParams,
        short objectWavelength,
        string thresholdText,
        XDCE_Image image,
        XDCE_ImageGroup well)
    {
        BasicSegmentatioResults? result = null;
        try
        {
            result = RunBasicSegmentation(crop, displayParams, objectWavelength, thresholdText, image, well,
                makeThresholdImage: false);
            var totalObjects = SafeCount(result?.Objs);
            var filteredObjects = SafeCount(result?.FilterObjs);
            // Objects flagged Removed are excluded, and what remains is the final object count.
            var deOverlap = result?.DeOverlap?
                .Where(o => !o.Removed())
                .ToList() ?? new List<SegObject>();
            var foregroundPixels = CountForegroundPixels(result?.PostThreshMat);
            // The pixel total uses the thresholded mat's size, falls back to the image's
            // dimensions, and is at least 1 so the fraction never divides by zero.
            var imagePixels = Math.Max(1, (result?.PostThreshMat?.Width ?? image.Width_Pixels) *
                                          (result?.PostThreshMat?.Height ?? image.Height_Pixels));
            var medianArea = Median(deOverlap.Select(o => (double)o.SegCntrs.Size));
            var crops = result?.CropRectangles;
            var cropRectangle = ChooseRepresentativeCropRectangle(crops, image.Width_Pixels, image.Height_Pixels);
            var centralCrops = CountCentralCropRectangles(crops, image.Width_Pixels, image.Height_Pixels);
            var totalCrops = crops?.Count ?? 0;
            // The full-size crop count is only computed when crop rectangles exist.
            var fullSizeCrops = crops is { Count: > 0 } ? FullSizeCrops(crops.Values).Count : 0;
            return new ThresholdEvaluation(totalObjects, filteredObjects, deOverlap.Count, foregroundPixels,
                (double)foregroundPixels / imagePixels, medianArea, cropRectangle, centralCrops, totalCrops,
                fullSizeCrops);
        }
        finally
        {
            DisposeBasicSegmentationMats(result);
        }
    }

    /// <summary>
    /// Works on copies from CloneCropSettings and CloneDisplayParams, so the threshold and region
    /// flag are set on those objects and not on the caller's arguments.
    /// </summary>
    private static BasicSegmentatioResults RunBasicSegmentation(
        CropImageSettings crop,
        wvDisplayParams displayParams,
        short objectWavelength,
        string thresholdText,
        XDCE_Image image,
        XDCE_ImageGroup well,
        bool makeThresholdImage)
    {
        var cropClone = CloneCropSettings(crop);
        cropClone.OnlyForRegionAssignment = false;

        var displayClone = CloneDisplayParams(displayParams);
        SetObjectThreshold(displayClone, objectWavelength, thresholdText);
        // First throws if the wavelength has no entry in the display list.
        var objectParam = displayClone.List.First(p => p.wvIdx == objectWavelength);

        Mat? imageMat = null;
        try
        {
            imageMat = DrawingUtils.GetAdjustedImageMat(image, objectParam.Brightness, null, true, false);
            // Channel clipping is applied to the image before segmentation only when clipping is
            // not deferred to post-threshold and a preview clip is configured.
            if (!cropClone.ClipPostThresh && HasPreviewClipping(displayClone))
            {
                var clippedMat = DrawingUtils.ClipChannels(imageMat, displayClone, well, image);
                // When ClipChannels returns a new mat, the old one is disposed and replaced, so
                // the finally block releases exactly the mat still in use.
                if (!ReferenceEquals(clippedMat, imageMat))
                {
                    imageMat.Dispose();
                    imageMat = clippedMat;
                }
            }

            return BasicSegmentatioResults.BasicSegmentation(
                cropClone,
                objectParam,
                displayClone,
                image,
                well,
                imageMat,
                null,
                Math.Max(1, cropClone.SegDI_BinFactor),
                MakeThreshImage: makeThresholdImage,
                MakeObjectImage: true);
        }
        finally
        {
            imageMat?.Dispose();
        }
    }

    /// <summary>
    /// By operator precedence this is (Enabled and a positive or negative wavelength index) or
    /// OnnxClip_Enabled, so ONNX clipping counts even when Enabled is false.
    /// </summary>
    private static bool HasPreviewClipping(wvDisplayParams displayParams)
    {
        var clip = displayParams?.ClipConfig;
        if (clip is null)
            return false;

        return clip.Enabled && (clip.PositiveClip_WavelengthIndex >= 0 ||
                                clip.NegativeClip_WavelengthIndex >= 0) ||
               clip.OnnxClip_Enabled;
    }

    private IReadOnlyList<SegmentationPreviewBackgroundOption> BuildObjectThresholdBackgroundOptions(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        IReadOnlyList<SegmentationPreviewThresholdScore> thresholdScores,
        int selectedThreshold,
        XDCE_Image image,
        XDCE_ImageGroup well,
        RectangleF? cropRectangle,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        // A non-positive threshold falls back to the suggested score's threshold; if that is still
        // not positive, no options are built.
        selectedThreshold = NormalizeThreshold(selectedThreshold);
        if (selectedThreshold <= 0)
            selectedThreshold = SelectSuggestedThresholdScore(thresholdScores)?.Threshold ?? 0;

        if (selectedThreshold <= 0)
            return Array.Empty<SegmentationPreviewBackgroundOption>();

        // Choices are numbered from 1 in list order; these numbers label the panels and keep
        // output order.
        var backgroundChoices = BuildBackgroundComparisonChoices()
            .Select((choice, index) => new { Number = index + 1, Options = choice.BackgroundSubtraction, FeatureLabel = choice.Radius, Description = choice.Label })
            .ToArray();

        // AsOrdered keeps results in choice order, and WithCancellation stops the query when the
        // token fires.
        var candidates = backgroundChoices
            .AsParallel()
            .AsOrdered()
            .WithCancellation(cancellationToken)
            .WithDegreeOfParallelism(GetPreviewScoringDegreeOfParallelism())
            .Select(choice =>
            {
                var featureThresholdText = BuildFeatureThresholdText(selectedThreshold, choice.Options, choice.FeatureLabel);
                var localDisplayParams = CloneDisplayParams(displayParams);
                SetObjectThreshold(localDisplayParams, objectParam.wvIdx, featureThresholdText);

                // A failing evaluation leaves this null, which yields score 0 and the "no
                // previewable objects" text.
                ThresholdEvaluation? evaluation = null;
                try
                {
                    evaluation = RunThresholdEvaluation(crop, localDisplayParams, objectParam.wvIdx,
                        featureThresholdText, image, well);
                }
                catch
                {
                    // Keep the comparison pane available even when a background feature fails.
                }
                var score = 0d;
                var evaluationText = "no previewable objects";
                if (evaluation is not null)
                {
                    var areaScore = ScoreAreaCenter(evaluation.MedianArea, crop.MinAreaPixels, crop.MaxAreaPixels);
                    // Retention is final over filtered objects, clamped to 0..1; 30 of 40 gives
                    // 0.75.
                    var retentionScore = evaluation.FilteredObjects <= 0
                        ? 0d
                        : Math.Clamp(evaluation.FinalObjects / (double)Math.Max(1, evaluation.FilteredObjects), 0d, 1d);
                    score = ScoreThresholdEvaluation(evaluation, areaScore, retentionScore);
                    evaluationText =
                        $"{evaluation.FinalObjects} objects, {evaluation.ThresholdFraction:P1} foreground, median area {evaluation.MedianArea:0.#} px";
                }

                var option = new SegmentationPreviewBackgroundOption(
                    "Object",
                    choice.Number,
                    selectedThreshold,
                    featureThresholdText,
                    choice.Options,
                    choice.FeatureLabel,
                    choice.Options ? Math.Max(5, selectedThreshold - 75) : 0,
                    score,
                    evaluationText,
                    null);

                return new { number = choice.Number, label = choice.Description, threshold = featureThresholdText, option };
            })
            .ToArray();

        var items = new List<SegmentationPreviewBackgroundOption>(candidates.Select(candidate => candidate.option));
        var previewImages = new List<(string, ImageBuffer?,
            IReadOnlyList<DrawCommand>?)>();
        // Second, sequential pass renders each candidate's thresholded preview. A failure adds a
        // null image, so its labelled panel still appears.
        foreach (var candidate in candidates.OrderBy(candidate => candidate.number))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var localDisplayParams = CloneDisplayParams(displayParams);
                SetObjectThreshold(localDisplayParams, objectParam.wvIdx, candidate.threshold);
                var result = _segmentationPreview.PreviewSegmentation(
                    crop,
                    localDisplayParams,
                    image,
                    well,
                    queue,
                    readImage: false);
                previewImages.Add(($"{candidate.number}. {candidate.label} {candidate.threshold}", result.Thresholded,
                    null));
            }
            catch
            {
                previewImages.Add(($"{candidate.number}. {candidate.label} {candidate.threshold}", null, null));
            }
        }

        // The threshold is zero-padded to three digits, e.g. 45 → object_background_thr_045.png.
        var comparisonPath = WritePreviewCropComparison(
            Path.Combine(outputDirectory,
                $"object_background_thr_{selectedThreshold.ToString("000", CultureInfo.InvariantCulture)}.png"),
            previewImages,
            cropRectangle,
            image.Width_Pixels,
            image.Height_Pixels,
            MinimumSegmentationPreviewComparisonPanelWidth,
            false);

        // Every option carries the same comparison image path.
        return items
            .Select(item => item with { ComparisonPath = comparisonPath })
            .ToArray();
    }

    /// <summary>
    /// Measures and previews each collar width on its own crop and returns one option per collar
    /// value, all sharing a combined comparison image.
    /// </summary>
    private IReadOnlyList<SegmentationPreviewCollarOption> BuildCollarOptions(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        XDCE_Image image,
        XDCE_ImageGroup well,
        RectangleF? cropRectangle,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        var options = new List<SegmentationPreviewCollarOption>();
        var previewImages = new List<(string, ImageBuffer?,
            IReadOnlyList<DrawCommand>?)>();

        var collarChoices = BuildSegmentationPreviewCollarChoices();
        var collarValues = new List<int?>();
        // A leading null entry stands for the crop's own collar setting. It is added when an
        // offset is set or the current pixel width is not one of the standard choices.
        if (crop.Seg_Collar_Offset.HasValue || !collarChoices.Contains(crop.Seg_Collar_Pixels))
            collarValues.Add(null);
        foreach (var choice in collarChoices)
            collarValues.Add(choice);

        foreach (var collarValue in collarValues)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh collar-only crop per value keeps one choice's width from leaking into the
            // next.
            var collarCrop = BuildCollarOnlyCrop(crop);
            if (collarValue.HasValue)
                collarCrop.Seg_Collar_Pixels = collarValue.Value;

            var (massPercent, measuredObjects, measuredPixels) =
                MeasureCollarMass(collarCrop, displayParams, objectParam, image, well);
            var result = _segmentationPreview.PreviewSegmentation(
                collarCrop,
                displayParams,
                image,
                well,
                queue,
                readImage: false);
            var label = collarValue.HasValue
                ? FormatCollarPreviewLabel(collarValue.Value)
                : FormatMaskAdjustment(SegmentationMaskAdjustments.CollarOffset(collarCrop), collarCrop.Seg_Collar_Units);
            // The micro sign is replaced with ASCII "um" in labels.
            label = label.Replace("µm", "um", StringComparison.Ordinal);

            var overlay = new List<DrawCommand>();
            // Text draw commands are dropped, and shapes from the fourth preview layer are kept as
            // overlay.
            foreach (var command in result.FourthCommands ?? Array.Empty<DrawCommand>())
            {
                if (command is not DrawText)
                    overlay.Add(command);
            }

            // The file suffix is the two-digit width (5 → collar_05_crop.png), or "selected" for
            // the null entry.
            var suffix = collarValue?.ToString("00", CultureInfo.InvariantCulture) ?? "selected";
            var cropPath = WritePreviewCropComparison(
                Path.Combine(outputDirectory, $"collar_{suffix}_crop.png"),
                [($"{label}, {massPercent:0.0}%", result.Fourth, (IReadOnlyList<DrawCommand>?)overlay)],
                cropRectangle,
                null,
                null,
                DefaultSegmentationPreviewCropWidth,
                true);

            options.Add(new SegmentationPreviewCollarOption(
                collarCrop.Seg_Collar_Pixels,
                massPercent,
                measuredObjects,
                measuredPixels,
                cropPath,
                null,
                DescribeMaskAdjustment(SegmentationMaskAdjustments.CollarOffset(collarCrop), collarCrop.Seg_Collar_Units)));
            // Panel numbers follow the options' position, starting at 1.
            previewImages.Add(($"{options.Count}. {label}, {massPercent:0.0}%", result.Fourth, overlay));
        }

        var comparisonPath = WritePreviewCropComparison(
            Path.Combine(outputDirectory, "collar_options.png"),
            previewImages,
            cropRectangle,
            null,
            null,
            DefaultSegmentationPreviewCropWidth,
            true);

        return options
            .Select(option => option with { ComparisonPath = comparisonPath })
            .ToArray();
    }
}
