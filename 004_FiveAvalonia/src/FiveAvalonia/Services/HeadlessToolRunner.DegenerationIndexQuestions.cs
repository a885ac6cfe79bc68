/*
 * Builds the ordered questions a Degeneration Index setup asks: which wavelength, crop and DI
 * shape fields, threshold sensitivity, background subtraction, an advanced-settings gate with a
 * conditional follow-up, and a final confirmation. Each question pairs a prompt with a current
 * value and a suggested answer, taken from the crop settings, the DI display parameter and the
 * per-threshold DI scores passed in. Two helpers render the same six advanced settings, once as a
 * semicolon-joined summary and once as labelled choices. Both show the nuclear MinAbove as AUTO
 * when no value resolves.
 */
using System.Globalization;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Reads its inputs without changing them and returns eight questions whose list order is the
    /// order they are asked.
    /// </summary>
    private static List<SegmentationPreviewQuestion> BuildDegenerationIndexPreviewQuestions(
        DORNEVIA.Seg.CropImageSettings crop,
        FIVE.VelveRia.wvDisplayParam diParam,
        string suggestedThresholdText,
        IReadOnlyList<DegenerationIndexThresholdScore> diScores,
        IReadOnlyList<SegmentationPreviewBackgroundOption> backgroundOptions,
        IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengthOptions)
    {
        // Invariant culture keeps numbers machine-independent, so 0.5 is written "0.5" and never
        // "0,5" under a comma-decimal locale.
        var ci = CultureInfo.InvariantCulture;
        // With no wavelength options the choices fall back to the plain labels "1" through "8".
        var questionWaveLabels = wavelengthOptions.Count > 0
            ? BuildWavelengthQuestionOptions(wavelengthOptions, false)
            : Enumerable.Range(1, 8).Select(n => n.ToString(ci)).ToArray();
        // One entry per score, with DI rounded to two decimals, e.g. "<label> -> DI 0.42 (n=37)".
        // With no scores the string is empty.
        var diRows = string.Join(", ", diScores.Select(s => $"{WavelengthSettingsBuilder.SensitivityLabel(s.Threshold)} -> DI {s.DegenerationIndex:0.00} (n={s.FilteredObjects})"));
        // Matches the suggested threshold text ignoring case, so "90/10" and "90/10" in any casing
        // agree. Yields null when nothing matches.
        SegmentationPreviewBackgroundOption? suggestedBackground = backgroundOptions.FirstOrDefault(o =>
            string.Equals(o.ThresholdText, suggestedThresholdText, StringComparison.OrdinalIgnoreCase));
        // First option without background subtraction, used as the fallback suggestion when no
        // option matches the suggested threshold.
        SegmentationPreviewBackgroundOption? bestOff = backgroundOptions.FirstOrDefault(o => !o.BackgroundSubtraction);
        var questions = new List<SegmentationPreviewQuestion>();
        // wvIdx is zero-based, while the question uses user-facing numbers: wvIdx 2 becomes "3".
        questions.Add(new SegmentationPreviewQuestion(
            "di-wavelength",
            "Which wavelength carries the Degeneration Index signal? Choose by user-facing number and JDCE-derived abbreviation/name.",
            (diParam.wvIdx + 1).ToString(ci),
            (diParam.wvIdx + 1).ToString(ci),
            Options: questionWaveLabels));
        // Current and suggested values are the same string, so accepting the defaults keeps the
        // crop settings unchanged.
        questions.Add(new SegmentationPreviewQuestion(
            "crop-basics",
            "Confirm the basic crop fields (Crop Width, Min Area, Max Area, Max Overlap) or accept the defaults.",
            $"crop={crop.CropSize.Width}; min={crop.MinAreaPixels}; max={crop.MaxAreaPixels}; maxOverlap={crop.MaxOverlapAllowed.ToString(ci)}",
            $"crop={crop.CropSize.Width}; min={crop.MinAreaPixels}; max={crop.MaxAreaPixels}; maxOverlap={crop.MaxOverlapAllowed.ToString(ci)}"));
        questions.Add(new SegmentationPreviewQuestion(
            "di-parameters",
            "Confirm the DI shape parameters or accept the defaults.",
            $"compactness={crop.DI_Fragmented_CompactnessThresh.ToString(ci)}; maxBounding={crop.DI_Max_Area_Bounding}; minPerimeterDensity={crop.DI_MinPerimeterDensity.ToString(ci)}; sliceModulus={crop.DI_Slice_ModulusFactor_PreBin}",
            $"compactness={crop.DI_Fragmented_CompactnessThresh.ToString(ci)}; maxBounding={crop.DI_Max_Area_Bounding}; minPerimeterDensity={crop.DI_MinPerimeterDensity.ToString(ci)}; sliceModulus={crop.DI_Slice_ModulusFactor_PreBin}"));
        questions.Add(new SegmentationPreviewQuestion(
            "di-threshold",
            $"Pick the detection Sensitivity for the DI threshold (Incarta-style, 1-100; the single thresholding decision). Options are shown as 'Sensitivity N T(threshold/255)' and power users can name an exact threshold. When creating the settings, pass the threshold value (the number inside T(.../255)), not the Sensitivity number. DI by option: {diRows}.",
            suggestedThresholdText,
            suggestedThresholdText,
            Options: diScores.Select(s => WavelengthSettingsBuilder.SensitivityLabel(s.Threshold)).ToArray()));
        // The suggestion falls through three sources: the matching background option's text, else
        // the first OFF option's text, else the raw suggested threshold text.
        questions.Add(new SegmentationPreviewQuestion(
            "di-background-subtraction",
            "After accepting the DI threshold, compare local background subtraction on the same threshold: OFF, /8 (small radius, light subtraction), /10 (medium, usual balance), and /12 (large, aggressive). Answer OFF/NONE to keep the threshold without a background suffix, or pass threshold/radius such as 90/10 to degeneration-index-settings-create.",
            suggestedBackground?.ThresholdText ?? bestOff?.ThresholdText ?? suggestedThresholdText,
            suggestedBackground?.ThresholdText ?? bestOff?.ThresholdText ?? suggestedThresholdText,
            Options: BuildBackgroundQuestionOptions(backgroundOptions)));
        questions.Add(new SegmentationPreviewQuestion(
            "advanced-settings",
            "Are there any Advanced Settings you would like to change? This decision is a required step; ask it explicitly and do not infer or skip it.",
            "No",
            "No",
            Options: ["No", "Yes"]));
        // Only shown when the "advanced-settings" answer is "Yes". Its suggested answer is a
        // prompt, not a value, because no override is preselected.
        questions.Add(new SegmentationPreviewQuestion(
            "advanced-settings-overrides",
            "The user answered Yes to Advanced Settings. Now show these six choices and ask which values to change. Unselected values must remain exactly as they are in the template.",
            FormatDegenerationIndexAdvancedSettings(crop),
            "Choose one or more overrides",
            Options: BuildDegenerationIndexAdvancedSettingOptions(crop),
            DependsOnQuestion: "advanced-settings",
            ShowWhenAnswer: "Yes"));
        // No current value exists for this confirmation, so it is empty while "yes" is suggested.
        questions.Add(new SegmentationPreviewQuestion(
            "looks-good",
            "Does the Degeneration Index preview (threshold + background comparison sheets) look correct for this plate?",
            "",
            "yes",
            Options: ["yes", "no"]));
        return questions;
    }

    private static string FormatDegenerationIndexAdvancedSettings(DORNEVIA.Seg.CropImageSettings crop)
    {
        // AUTO stands in whenever the resolver returns null.
        string minimumAbove = ResolveMinimumForegroundAboveBackground(crop)?.ToString(CultureInfo.InvariantCulture) ?? "AUTO";
        return $"binFactor={crop.SegDI_BinFactor}; minimumThreshold={crop.Min_Threshold}; fillCloseEllipses={crop.UseFillCloseEllipses}; clipPostThreshold={crop.ClipPostThresh}; legacy8BitThresholding={crop.Legacy8BitThresholding}; minimumForegroundAboveBackground={minimumAbove}";
    }

    /// <summary>
    /// Choices follow the same order as the summary from FormatDegenerationIndexAdvancedSettings,
    /// and each states its allowed range beside the current value.
    /// </summary>
    private static string[] BuildDegenerationIndexAdvancedSettingOptions(DORNEVIA.Seg.CropImageSettings crop)
    {
        string minimumAbove = ResolveMinimumForegroundAboveBackground(crop)?.ToString(CultureInfo.InvariantCulture) ?? "AUTO";
        return [
            $"Segmentation Bin Factor (positive integer; current {crop.SegDI_BinFactor})",
            $"Minimum Threshold (integer 0-255; current {crop.Min_Threshold})",
            $"Fill/Close Ellipses (true/false; current {crop.UseFillCloseEllipses})",
            $"Clip Post Threshold (true/false; current {crop.ClipPostThresh})",
            $"Legacy 8-bit Thresholding (true/false; current {crop.Legacy8BitThresholding})",
            $"Nuclear MinAbove (AUTO or number from 4 through 255; current {minimumAbove}; applies to Nucleus/Object, DI, and Cell Mask; spot wavelengths use their own MinAbove)"
        ];
    }
}
