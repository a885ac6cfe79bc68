/*
 * Supports the Adaptive Otsu segmentation settings in three ways. It formats the current advanced
 * options as "name=value" text, and it checks and applies option overrides. It also previews the
 * same field with Multi-Level and background subtraction each off and on.
 * BuildAdaptiveOptionComparison writes the comparison images, counts the objects and picks the
 * suggestions. InsertAdaptiveOptionQuestions turns that comparison into two questions whose
 * suggested answers come from it, so the comparison must be built first.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CoreImageLoader;
using DORNEVIA;
using DORNEVIA.Seg;
using FIVE.Geometry;
using FIVE.RaftCal.Primitives;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// The current value of every advanced option, one "name=value" per option, in the same order
    /// as BuildSegmentationAdvancedSettingOptions.
    /// </summary>
    private static string FormatSegmentationAdvancedSettings(CropImageSettings crop)
        => string.Join("; ", BuildSegmentationAdvancedSettingOptions(crop)
            .Select(option => Regex.Match(option, @"^(.*?) \(.*?\bcurrent ([^;)]*)"))
            .Where(match => match.Success)
            .Select(match => $"{match.Groups[1].Value}={match.Groups[2].Value.Trim()}"));

    /// <summary>
    /// Applies the Adaptive Otsu advanced options that were given, within the ranges the option
    /// list offers; options left null keep the loaded values.
    /// </summary>
    private static void ApplyAdaptiveOtsuAdvancedSettings(CropImageSettings crop, SegmentationAdvancedSettingsOptions options)
    {
        // Options are applied one by one in this order. An out-of-range value throws
        // ArgumentOutOfRangeException, and any options set before it stay applied on crop.
        if (options.AdaptiveOtsuWindow.HasValue)
            crop.AdaptiveOtsuWindow = options.AdaptiveOtsuWindow.Value >= 3 ? options.AdaptiveOtsuWindow.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuWindow), "Adaptive Otsu window must be at least 3 pixels.");
        if (options.AdaptiveOtsuSmoothingScale.HasValue)
            crop.AdaptiveOtsuSmoothingScale = options.AdaptiveOtsuSmoothingScale.Value >= 0 ? options.AdaptiveOtsuSmoothingScale.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuSmoothingScale), "Adaptive Otsu smoothing scale must be 0 or more.");
        if (options.AdaptiveOtsuCorrectionFactor.HasValue)
            crop.AdaptiveOtsuCorrectionFactor = options.AdaptiveOtsuCorrectionFactor.Value > 0 ? options.AdaptiveOtsuCorrectionFactor.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuCorrectionFactor), "Adaptive Otsu correction factor must be above 0.");
        // Each bound is checked against 0..1 on its own.
        if (options.AdaptiveOtsuLowerBound.HasValue)
            crop.AdaptiveOtsuLowerBound = options.AdaptiveOtsuLowerBound.Value is >= 0 and <= 1 ? options.AdaptiveOtsuLowerBound.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuLowerBound), "Adaptive Otsu lower bound must be from 0 through 1.");
        if (options.AdaptiveOtsuUpperBound.HasValue)
            crop.AdaptiveOtsuUpperBound = options.AdaptiveOtsuUpperBound.Value is >= 0 and <= 1 ? options.AdaptiveOtsuUpperBound.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuUpperBound), "Adaptive Otsu upper bound must be from 0 through 1.");
        // 0 turns the limit off, and 1 is rejected: a value of 1 throws, while 0 or 2 is accepted.
        if (options.AdaptiveOtsuClumpLimit.HasValue)
            crop.AdaptiveOtsuClumpLimit = options.AdaptiveOtsuClumpLimit.Value == 0 || options.AdaptiveOtsuClumpLimit.Value >= 2 ? options.AdaptiveOtsuClumpLimit.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuClumpLimit), "Adaptive Otsu clump limit must be 0 (off) or at least 2.");
        if (options.AdaptiveOtsuFloorPercent.HasValue)
            crop.AdaptiveOtsuFloorPercent = options.AdaptiveOtsuFloorPercent.Value is >= 0 and <= 100 ? options.AdaptiveOtsuFloorPercent.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuFloorPercent), "Adaptive Otsu minimum floor must be from 0 through 100 percent.");
        if (options.AdaptiveOtsuMultiLevel.HasValue)
            crop.AdaptiveOtsuMultiLevel = options.AdaptiveOtsuMultiLevel.Value;
        // The option named background subtraction sets AdaptiveOtsuBackgroundRadius, in pixels
        // from 0 through 500.
        if (options.AdaptiveOtsuBackgroundSubtraction.HasValue)
            crop.AdaptiveOtsuBackgroundRadius = options.AdaptiveOtsuBackgroundSubtraction.Value is >= 0 and <= 500 ? options.AdaptiveOtsuBackgroundSubtraction.Value
                : throw new ArgumentOutOfRangeException(nameof(options.AdaptiveOtsuBackgroundSubtraction), "Adaptive Otsu background subtraction must be 0 (off) up to 500 pixels.");
    }

    /// <summary>
    /// Renders the Adaptive result four ways on the same field (Multi-Level off/on, background
    /// subtraction off/on) and writes a full-field comparison and a zoomed one. Multi-Level is
    /// suggested only when it keeps at least 10% more objects; the suggested radius stays the
    /// loaded (or requested) one. Compared radius: the requested or loaded one, else just over the
    /// largest nucleus radius sqrt(MaxArea/pi).
    /// </summary>
    private SegmentationPreviewAdaptiveComparison BuildAdaptiveOptionComparison(
        string outputDirectory, CropImageSettings crop, wvDisplayParams displayParams, XDCE_Image image,
        XDCE_ImageGroup well, INCELL_Folder folder, int? backgroundOverride, ImageQueue queue,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // An explicit override wins over the loaded radius. This value is returned as the
        // suggestion unchanged, even when it is 0.
        int suggestedRadius = backgroundOverride ?? crop.AdaptiveOtsuBackgroundRadius;
        // With no radius set, the compared radius is just over the largest nucleus radius. For
        // example, MaxAreaPixels 400 gives 400/pi ≈ 127.3, sqrt ≈ 11.3, ceiling 12, plus 1 = 13.
        // Max(1, ...) gives a radius of 2 when the area is 0 or less.
        int radius = suggestedRadius > 0 ? suggestedRadius
            : (int)Math.Ceiling(Math.Sqrt(Math.Max(1, crop.MaxAreaPixels) / Math.PI)) + 1;
        var variants = new List<SegmentationPreviewAdaptiveVariant>();
        var panels = new List<(string Label, ImageBuffer Buffer, IReadOnlyList<DrawCommand>? Overlay)>();
        // The order matters: variants[0] is Single-Level without BS and variants[1] is Multi-Level
        // without BS, which is what the suggestion reads. The panels keep the same order.
        foreach (var (multiLevel, bs) in new[] { (false, 0), (true, 0), (false, radius), (true, radius) })
        {
            // Cancellation is checked before each preview, so a cancel stops between variants and
            // no comparison image is written.
            cancellationToken.ThrowIfCancellationRequested();
            // Each variant starts from BuildObjectOnlyCrop's result, and only the two compared
            // options differ between runs.
            var variantCrop = BuildObjectOnlyCrop(crop);
            variantCrop.AdaptiveOtsuMultiLevel = multiLevel;
            variantCrop.AdaptiveOtsuBackgroundRadius = bs;
            var result = _segmentationPreview.PreviewSegmentation(variantCrop, displayParams, image, well, queue);
            // The labels read like "Single-Level BS off" or "Multi-Level BS 13px".
            var label = (multiLevel ? "Multi-Level" : "Single-Level") + (bs > 0 ? $" BS {bs}px" : " BS off");
            variants.Add(new SegmentationPreviewAdaptiveVariant(label, multiLevel, bs, result.FilteredObjectCount));
            // Each panel shows the preview's Fourth image with its overlay commands, titled with
            // the filtered object count.
            panels.Add(($"{label} n={result.FilteredObjectCount}", result.Fourth, result.FourthCommands));
            progress?.Report($"Adaptive comparison ({image.WellLabel}/s{image.FOV}): {label} n={result.FilteredObjectCount}");
        }

        // The full-field comparison is drawn over the whole image rectangle; the zoomed one passes
        // no region. Panels are at least 480 pixels wide.
        var fullFrame = new RectangleF(0, 0, image.Width_Pixels, image.Height_Pixels);
        var comparisonPath = WritePreviewCropComparison(Path.Combine(outputDirectory, "adaptive_comparison.png"), panels,
            fullFrame, image.Width_Pixels, image.Height_Pixels, Math.Max(480, MinimumSegmentationPreviewComparisonPanelWidth));
        var zoomPath = WritePreviewCropComparison(Path.Combine(outputDirectory, "adaptive_comparison_zoom.png"), panels,
            null, image.Width_Pixels, image.Height_Pixels, Math.Max(480, MinimumSegmentationPreviewComparisonPanelWidth));

        // Only the two variants without background subtraction decide the Multi-Level suggestion.
        int single = variants[0].ObjectCount, multi = variants[1].ObjectCount;
        // The second condition matters when single is 0, since 0 × 1.1 lets any count pass the
        // first. For example, single 100 needs multi ≥ 110, and 0 against 0 suggests Off.
        bool suggestMultiLevel = multi >= single * 1.1 && multi > single;
        string reason = suggestMultiLevel
            ? $"Multi-Level keeps {multi} objects against {single}, so dim nuclei beside bright ones are being missed."
            : $"Multi-Level keeps {multi} objects against {single}; keep it off unless the preview misses dim nuclei.";
        double pixelSize = CropImageSettings.ReadPixelCalibration(folder?.XDCE).Width;
        // Paths that come back null are passed on as "".
        return new SegmentationPreviewAdaptiveComparison(variants, comparisonPath ?? "", zoomPath ?? "",
            suggestMultiLevel, reason, pixelSize, suggestedRadius);
    }

    /// <summary>
    /// Puts the Multi-Level and background-subtraction questions right after "adaptive-defaults"
    /// (or at the end), shown only when the Adaptive algorithm was chosen.
    /// </summary>
    private static IReadOnlyList<SegmentationPreviewQuestion> InsertAdaptiveOptionQuestions(
        IReadOnlyList<SegmentationPreviewQuestion> questions, CropImageSettings crop, SegmentationPreviewAdaptiveComparison comparison)
    {
        var list = questions.ToList();
        // Not finding "adaptive-defaults" returns -1, so the new questions go at the end.
        // Otherwise they go right after that question.
        int at = list.FindIndex(q => q.Key == "adaptive-defaults");
        at = at < 0 ? list.Count : at + 1;
        // The same "label n=count" strings go into the background question's text and serve as its
        // choices.
        var variants = comparison.Variants.Select(v => $"{v.Label} n={v.ObjectCount}").ToArray();
        // Each question carries the current value first and the suggested value second. It ends
        // with "segmentation-mode" and "Adaptive", so it is asked only when the Adaptive algorithm
        // was chosen.
        list.InsertRange(at, new[]
        {
            new SegmentationPreviewQuestion(
                "adaptive-multi-level",
                $"Compare the Adaptive variants ({comparison.ComparisonPath}; zoom {comparison.ZoomPath}). Turn Multi-Level on? {comparison.Reason}",
                crop.AdaptiveOtsuMultiLevel ? "On" : "Off",
                comparison.SuggestMultiLevel ? "On" : "Off",
                ["Off", "On"], "segmentation-mode", "Adaptive"),
            new SegmentationPreviewQuestion(
                "adaptive-background-subtraction",
                "Adaptive Background Subtraction radius in segmentation-grid pixels (0 = off; use more than the largest nucleus radius). Variants: " + string.Join("; ", variants),
                crop.AdaptiveOtsuBackgroundRadius.ToString(CultureInfo.InvariantCulture),
                comparison.SuggestedBackgroundRadius.ToString(CultureInfo.InvariantCulture),
                variants, "segmentation-mode", "Adaptive")
        });
        // The result is a new list, and the input questions are left as they were.
        return list;
    }
}
