/*
 * Helpers for a headless question-and-answer flow that turn wavelength, background and parameter
 * candidates into labelled option strings and write validated answers back into a
 * CropImageSettings instance. Option builders only format data. The Select helpers pick a
 * suggested candidate by score with fixed tie-breaks. The Apply helpers change crop in place and
 * throw ArgumentException or ArgumentOutOfRangeException on input they reject. Mask adjustments
 * are first written as string key/value pairs and then handed to
 * SegmentationMaskAdjustments.ReadSettings, so they are parsed the same way as stored settings.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.HighPerformance;
using DORNEVIA.Seg;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Avalonia;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Builds one prompt line per advanced setting, each showing its allowed values and the current
    /// value read from crop. Numbers are formatted with the invariant culture, so decimals always
    /// use a dot.
    /// </summary>
    private static string[] BuildSegmentationAdvancedSettingOptions(CropImageSettings crop)
    {
        // A null result means no explicit override is set, and the Nuclear MinAbove line then
        // shows AUTO.
        float? minimumForeground = ResolveMinimumForegroundAboveBackground(crop);
        string minimumForegroundText = minimumForeground is null
            ? "AUTO"
            : minimumForeground.Value.ToString(CultureInfo.InvariantCulture);
        // The Minimum Threshold line says "number" in adaptive Otsu mode and "integer" otherwise.
        // Its current value uses the "0.#####" format, so 8 shows as "8" and 8.25 as "8.25".
        return
        [
            $"Also Assign Regions (true/false; current {crop.AlsoAssignRegions})",
            $"Class Minimum Confidence (0-1; current {crop.Class_Min_Confidence.ToString(CultureInfo.InvariantCulture)})",
            $"Auto Correlation (true/false; current {crop.Auto_Correlation})",
            $"Export Histogram (true/false; current {crop.ExportHistogram}; can create multi-gigabyte output on dense plates)",
            $"Pearson Correlation Within Mask (true/false; current {crop.Pearson_Correlation_Within_Mask})",
            $"Pearson Correlation Wavelength A (OFF/0 or 1-8; current {crop.Pearson_Correlation_Wavelength_A})",
            $"Pearson Correlation Wavelength B (OFF/0 or 1-8; current {crop.Pearson_Correlation_Wavelength_B})",
            $"Minimum Threshold ({(crop.AdaptiveOtsuMode ? "number" : "integer")} 0-255; current {SegmentationUtils.GetMinimumThreshold(crop).ToString("0.#####", CultureInfo.InvariantCulture)}; Adaptive default 8, usually leave unchanged; the channel's black point raises it when higher)",
            $"Segmentation Bin Factor (positive integer; current {crop.SegDI_BinFactor})",
            $"Spot Bin Factor (1, 2, 4 or 8, at most the Segmentation Bin Factor; current {(crop.Spot_BinFactor?.ToString(CultureInfo.InvariantCulture) ?? "same as Segmentation Bin Factor")}; spot areas, radii and Max Growth are in spot-map pixels)",
            $"Clip Post Threshold (true/false; current {crop.ClipPostThresh})",
            $"Legacy 8-bit Thresholding (true/false; current {crop.Legacy8BitThresholding})",
            $"Nuclear MinAbove (AUTO or number from 4 through 255; current {minimumForegroundText}; applies to Nucleus/Object, DI, and Cell Mask; spot wavelengths use their own MinAbove)",
            $"Segmentation Padding Budget (>0 through 1; current {crop.Seg_Padding_Budget.ToString(CultureInfo.InvariantCulture)})",
            $"Only Assign Regions (true/false; current {crop.OnlyForRegionAssignment})",
            $"Save Cropped Images (true/false; current {crop.SaveCroppedImages})",
            $"Dense Background Correction (AUTO or integer 0-100; current {crop.DenseNucleiBackgroundCorrectionOverride})",
            $"Dense Edge Delta (AUTO or integer 1-255; current {crop.DenseNucleiEdgeDeltaOverride})",
            $"Dense Core Delta (AUTO or integer 1-255; current {crop.DenseNucleiCoreDeltaOverride})",
            $"Dense Wells (blank=all; B2, B-2, B..C, or B5:10-12; current {crop.DenseNucleiWells})",
            $"Dense FOVs (blank=all; 6, 6-9, or 6,7,8,9; current {crop.DenseNucleiFovs})",
            $"Adaptive Otsu Minimum Floor (OTSU mode; percent 0-100 of the whole-field threshold; CellProfiler fixes it at 70; lower finds dimmer nuclei but risks debris in sparse fields; current {crop.AdaptiveOtsuFloorPercent.ToString(CultureInfo.InvariantCulture)})",
            $"Adaptive Otsu Multi-Level (OTSU mode; true/false; thresholds just above the background so dim nuclei beside bright ones are kept; current {crop.AdaptiveOtsuMultiLevel})",
            $"Adaptive Otsu Background Subtraction (OTSU mode; radius in segmentation-grid pixels like Core's BS, 0 = off, use more than the largest nucleus radius; replaces Minimum Threshold with a noise floor; current {crop.AdaptiveOtsuBackgroundRadius})",
            $"Adaptive Otsu Window (OTSU mode; pixels, at least 3 and at most half the image; current {crop.AdaptiveOtsuWindow})",
            $"Adaptive Otsu Smoothing Scale (OTSU mode; 0 or more, 1.3488 = sigma 1; current {crop.AdaptiveOtsuSmoothingScale.ToString(CultureInfo.InvariantCulture)})",
            $"Adaptive Otsu Correction Factor (OTSU mode; above 0; current {crop.AdaptiveOtsuCorrectionFactor.ToString(CultureInfo.InvariantCulture)})",
            $"Adaptive Otsu Lower Bound (OTSU mode; 0-1 as raw/65535; current {crop.AdaptiveOtsuLowerBound.ToString(CultureInfo.InvariantCulture)})",
            $"Adaptive Otsu Upper Bound (OTSU mode; 0-1 as raw/65535; current {crop.AdaptiveOtsuUpperBound.ToString(CultureInfo.InvariantCulture)})",
            $"Adaptive Otsu Clump Limit (OTSU mode; clumps above this many x the largest nucleus area are not split, bright nuclei inside are kept; 0 = off, else at least 2; default 20; current {crop.AdaptiveOtsuClumpLimit.ToString(CultureInfo.InvariantCulture)})",
            $"Neural Wells (blank=all; A1, A-1, A..B, or B10:6-9; current {crop.Seg_Object_Detection_Wells})",
            $"Neural FOVs (blank=all; 1, 1-5, or 1...5; current {crop.Seg_Object_Detection_Fovs})"
        ];
    }

    /// <summary>
    /// The neural check comes first, so a crop with a configured model is labelled Neural Network
    /// even when AdaptiveOtsuMode is also true.
    /// </summary>
    private static string ResolveCreatorSegmentationMode(CropImageSettings crop)
    {
        if (NeuralObjectSegmentation.IsConfigured(crop)) return "Neural Network";
        return crop.AdaptiveOtsuMode ? "Adaptive" : "Traditional";
    }

    /// <summary>
    /// A null crop gives false: the null-conditional makes the pattern test fail, and &amp;&amp;
    /// then skips reading Cell_Mask_Thresh. Both the wavelength and the threshold must be positive.
    /// </summary>
    private static bool HasUsableCellMaskForSpotQuestions(CropImageSettings? crop)
        => crop?.Cell_Mask_Wavelength is > 0
            && crop.Cell_Mask_Thresh > 0;

    /// <summary>
    /// Each label is "{number}. {abbreviation} {name}". The name comes from FirstNonEmpty over
    /// QuickName, Name and, last, "WV" plus the display number.
    /// </summary>
    private static string[] BuildWavelengthQuestionOptions(
        IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths,
        bool includeNo)
    {
        var options = new List<string>();
        // When includeNo is set, "No" is placed at index 0, ahead of every wavelength.
        if (includeNo) options.Add("No");
        options.AddRange(wavelengths.Select(w =>
            $"{w.DisplayWavelength}. {w.Abbreviation} {FirstNonEmpty(w.QuickName, w.Name, "WV" + w.DisplayWavelength.ToString(CultureInfo.InvariantCulture))}".Trim()));
        return options.ToArray();
    }

    /// <summary>
    /// Yields "No" plus an OR entry and a THEN entry for each wavelength other than the primary.
    /// For example, four wavelengths that include the primary give 1 + 2×3 = 7 options.
    /// </summary>
    private static string[] BuildSecondCellMaskQuestionOptions(
        IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths,
        int primaryWavelength)
    {
        var options = new List<string> { "No" };
        // The primary wavelength is excluded so it cannot be offered as its own second mask.
        foreach (var wavelength in wavelengths.Where(w => w.DisplayWavelength != primaryWavelength))
        {
            string label = WavelengthOptionLabel(wavelength);
            options.Add($"OR {label} - combine primary and this channel as cell-mask signal");
            options.Add($"THEN {label} - use primary first, then this channel as backup signal");
        }
        return options.ToArray();
    }

    /// <summary>
    /// After "No", adds one "Add … as SEPARATE spot row" entry for every wavelength except the
    /// first spot wavelength.
    /// </summary>
    private static string[] BuildAdditionalSpotQuestionOptions(
        IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths,
        int firstSpotWavelength)
    {
        var options = new List<string> { "No" };
        options.AddRange(wavelengths
            .Where(w => w.DisplayWavelength != firstSpotWavelength)
            .Select(w => "Add " + WavelengthOptionLabel(w) + " as SEPARATE spot row"));
        return options.ToArray();
    }

    private static string WavelengthOptionLabel(SegmentationPreviewWavelengthOption wavelength)
        => $"{wavelength.DisplayWavelength}. {wavelength.Abbreviation} {FirstNonEmpty(wavelength.QuickName, wavelength.Name, "WV" + wavelength.DisplayWavelength.ToString(CultureInfo.InvariantCulture))}".Trim();

    /// <summary>
    /// Same label layout as WavelengthOptionLabel, with " ✓ Seg" appended when the wavelength's
    /// ObjectAnalysis flag is set.
    /// </summary>
    private static string[] BuildObjectWavelengthQuestionOptions(IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths)
        => wavelengths.Select(w =>
        {
            string flag = w.ObjectAnalysis ? " ✓ Seg" : "";
            return $"{w.DisplayWavelength}. {w.Abbreviation} {FirstNonEmpty(w.QuickName, w.Name, "WV" + w.DisplayWavelength.ToString(CultureInfo.InvariantCulture))}{flag}".Trim();
        }).ToArray();

    /// <summary>
    /// Clamps to 0..1 before scaling, so 0.1234 gives "12.3%", 1.5 gives "100%" and -0.2 gives
    /// "0%".
    /// </summary>
    private static string FormatPercent(double fraction)
        => (Math.Clamp(fraction, 0, 1) * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    private static string[] BuildBackgroundQuestionOptions(
        IReadOnlyList<SegmentationPreviewBackgroundOption> options)
        => options.Select(o =>
        {
            // With subtraction on, the background shows as "/radius", for example "/8". With it
            // off, it shows as "NONE" and the minAbove part is left out.
            var background = o.BackgroundSubtraction ? "/" + o.BackgroundRadius.ToString(CultureInfo.InvariantCulture) : "NONE";
            var corridor = o.BackgroundSubtraction
                ? $" minAbove={o.MinAboveBackground}"
                : "";
            return $"{o.Choice}. {background} threshold={o.ThresholdText}{corridor} score={o.Score:0.000} {o.Summary} sheet={o.ComparisonPath}";
        }).ToArray();

    /// <summary>
    /// Highest score wins. On a tie, candidates without background subtraction come first because
    /// they sort as 0, then the smaller radius wins. An empty list gives null.
    /// </summary>
    private static SegmentationPreviewBackgroundOption? SelectSuggestedBackgroundOption(
        IReadOnlyList<SegmentationPreviewBackgroundOption> options)
        => options
            .OrderByDescending(o => o.Score)
            .ThenBy(o => o.BackgroundSubtraction ? 1 : 0)
            .ThenBy(o => o.BackgroundRadius)
            .FirstOrDefault();

    /// <summary>
    /// Highest score wins. On a tie, the threshold nearest 90 wins, then the lower threshold: 85
    /// and 95 are both 5 away from 90, so 85 is chosen. An empty list gives null.
    /// </summary>
    private static SegmentationPreviewParameterOption? SelectSuggestedParameterOption(
        IReadOnlyList<SegmentationPreviewParameterOption> options)
        => options
            .OrderByDescending(o => o.Score)
            .ThenBy(o => Math.Abs(o.Threshold - 90))
            .ThenBy(o => o.Threshold)
            .FirstOrDefault();

    /// <summary>
    /// Every candidate has subtraction on, so no "none" choice is offered. Radii run from small to
    /// large: 5, 8, 10.
    /// </summary>
    private static (bool BackgroundSubtraction, int Radius, string Label)[] BuildBackgroundComparisonChoices()
        => new[]
        {
            (true, 5, "/5"),
            (true, 8, "/8"),
            (true, 10, "/10")
        };

    /// <summary>
    /// Same three radii as the general comparison, in the opposite order: 10, 8, 5.
    /// </summary>
    private static (bool BackgroundSubtraction, int Radius, string Label)[] BuildSpotBackgroundComparisonChoices()
        => new[]
        {
            (true, 10, "/10"),
            (true, 8, "/8"),
            (true, 5, "/5")
        };

    private static IReadOnlyList<int> BuildSegmentationPreviewCollarChoices()
    {
        return SegmentationPreviewCollarChoices;
    }

    /// <summary>
    /// Negative values mean inward and positive values mean outward, so -3 gives "Inward 3px", 0
    /// gives "NONE" and 4 gives "Outward 4px". int.MinValue is shown as int.MaxValue because
    /// Math.Abs(int.MinValue) throws OverflowException.
    /// </summary>
    private static string FormatCollarPreviewLabel(int collarPixels)
        => collarPixels < 0
            ? $"Inward {(collarPixels == int.MinValue ? int.MaxValue : Math.Abs(collarPixels))}px"
            : collarPixels == 0
                ? "NONE"
                : $"Outward {collarPixels}px";

    /// <summary>
    /// Nucleus and collar options go through WriteMaskAdjustmentSettings into a key/value set,
    /// which ReadSettings then applies to crop. A null option writes no keys for that mask. The
    /// legacy pixel count is assigned directly to crop before ReadSettings runs.
    /// </summary>
    internal static void ApplyMaskAdjustmentOptions(
        CropImageSettings crop,
        SegmentationMaskAdjustmentOptions? nucleus,
        SegmentationMaskAdjustmentOptions? collar,
        int? legacyCollarPixels = null)
    {
        // The collar can be given either as an adjustment object or as legacy pixels, never both.
        if (collar is not null && legacyCollarPixels.HasValue)
            throw new ArgumentException("Use collarAdjustment or legacy collarPixels, not both.");
        var values = new Dictionary<string, string>();
        WriteMaskAdjustmentSettings(nucleus, "Seg_Nucleus_Offset", "Seg_Nucleus_Units", values);
        WriteMaskAdjustmentSettings(collar, "Seg_Collar_Offset", "Seg_Collar_Units", values);
        if (legacyCollarPixels.HasValue)
        {
            crop.Seg_Collar_Pixels = legacyCollarPixels.Value;
        }

        SegmentationMaskAdjustments.ReadSettings(values, crop);
    }

    /// <summary>
    /// Converts one adjustment into an offset key and a units key. A null options argument writes
    /// nothing. The operation is matched after trimming, ignoring case. A null or unknown
    /// operation, an Expand or Contract with a zero amount, or units other than pixels or percent
    /// each throw ArgumentException naming the mask.
    /// </summary>
    private static void WriteMaskAdjustmentSettings(
        SegmentationMaskAdjustmentOptions? options,
        string offsetKey,
        string unitsKey,
        IDictionary<string, string> values)
    {
        if (options == null) return;
        var unit = SegmentationMaskAdjustments.NormalizeUnits(options.Units);
        // The absolute value is taken so the sign comes only from the operation. Contract with
        // Amount -2 or with Amount 2 both give an offset of -2.
        double amount = Math.Abs(options.Amount);
        // The guarded Contract/Expand arm comes before the plain arms, so a zero amount is
        // rejected before a signed offset is produced. Off always gives 0, whatever the amount.
        double offset = options.Operation?.Trim().ToUpperInvariant() switch
        {
            "OFF" => 0,
            "CONTRACT" or "EXPAND" when amount <= 0 =>
                throw new ArgumentException($"{offsetKey.Replace("_Offset", "")} adjustment is not Off, so its amount must be greater than zero.", nameof(options)),
            "CONTRACT" => -amount,
            "EXPAND" => amount,
            _ => throw new ArgumentException($"{offsetKey.Replace("_Offset", "")} operation must be Off, Contract, or Expand.", nameof(options))
        };
        // Units are checked only after the operation, so a bad operation is reported first.
        if (unit != "px" && unit != "%")
            throw new ArgumentException($"{offsetKey.Replace("_Offset", "")} units must be Pixels or Percent.", nameof(options));
        // The "0.########" format keeps up to eight decimals with no exponent, so -2.5 is written
        // as "-2.5".
        values[offsetKey] = offset.ToString("0.########", CultureInfo.InvariantCulture);
        values[unitsKey] = unit == "px" ? "Pixels" : unit;
    }

    /// <summary>
    /// Reverses WriteMaskAdjustmentSettings. The sign of offset picks the operation and its
    /// magnitude becomes the amount, so (-3, "px") gives Contract 3 Pixels. A normalized unit other
    /// than "px" is passed through unchanged.
    /// </summary>
    private static SegmentationMaskAdjustmentOptions DescribeMaskAdjustment(double offset, string units)
    {
        string unit = SegmentationMaskAdjustments.NormalizeUnits(units);
        return new SegmentationMaskAdjustmentOptions(
            offset < 0 ? "Contract" : offset > 0 ? "Expand" : "Off",
            Math.Abs(offset),
            unit == "px" ? "Pixels" : unit);
    }

    private static string FormatMaskAdjustment(double offset, string units)
        => FormatMaskAdjustment(DescribeMaskAdjustment(offset, units));

    /// <summary>
    /// Off prints as just "Off". Otherwise the text is "{Operation} {Amount} {Units}", for example
    /// "Expand 2 Pixels".
    /// </summary>
    private static string FormatMaskAdjustment(SegmentationMaskAdjustmentOptions value)
        => value.Operation == "Off"
            ? "Off"
            : $"{value.Operation} {value.Amount.ToString(CultureInfo.InvariantCulture)} {value.Units}";

    private static string NormalizePreviewOutputFormat(string? extension)
    {
        // A null extension defaults to png. Surrounding spaces and leading dots are removed and
        // case is ignored, so ".JPEG" becomes "jpg" and "TIF" becomes "tiff". Any other value
        // falls back to png.
        string normalized = (extension ?? "png").Trim().TrimStart('.').ToLowerInvariant();
        return normalized switch
        {
            "jpg" or "jpeg" => "jpg",
            "tif" or "tiff" => "tiff",
            _ => "png"
        };
    }

    /// <summary>
    /// Uses current when selected is null. Zero or negative values return 0. Positive values are
    /// range-checked, and the display number itself is returned, so 3 gives 3, not 2.
    /// </summary>
    private static int NormalizeOptionalWavelength(int? selected, int current)
    {
        int value = selected ?? current;
        if (value <= 0) return 0;
        // The converted value is discarded. The call is made only for the range check, which
        // throws on out-of-range values.
        ToInternalWavelength(value, nameof(selected));
        return value;
    }

    /// <summary>
    /// Converts a 1-based display wavelength to the 0-based short used internally, so 1 becomes 0.
    /// Values below 1 or above MaxSupportedWavelength throw ArgumentOutOfRangeException.
    /// </summary>
    private static short ToInternalWavelength(int displayWavelength, string parameterName)
    {
        if (displayWavelength is < 1 or > MaxSupportedWavelength)
            throw new ArgumentOutOfRangeException(parameterName, displayWavelength,
                "Wavelength must be a user-facing number from 1 to 8.");
        return (short)(displayWavelength - 1);
    }

    /// <summary>
    /// A value of 0 or less returns 0. Otherwise the maximum is clamped between max(1,
    /// minThreshold) and 254. For example, max 300 with min 20 gives 254, max 10 with min 20 gives
    /// 20, and max 5 with min 0 gives 5.
    /// </summary>
    private static int NormalizeMaxThreshold(int maxThreshold, int minThreshold)
    {
        if (maxThreshold <= 0) return 0;
        return Math.Clamp(
            maxThreshold,
            Math.Max(1, minThreshold),
            254);
    }

    /// <summary>
    /// There are three cases. A blank path gives a timestamped JSON file in a fixed folder, which
    /// is C:\Temp on Windows and the system temp folder elsewhere. A path ending in .json is used
    /// as the file itself. Any other path is treated as a directory that receives a timestamped
    /// file. Folders are created as needed.
    /// </summary>
    private static string ResolveSegmentationSettingsCreatorOutputPath(string? outputJsonPath)
    {
        string outputPath = outputJsonPath?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            string directory = OperatingSystem.IsWindows()
                ? @"C:\Temp\FiveAvaloniaSegmentationSettings"
                : Path.Combine(Path.GetTempPath(), "FiveAvaloniaSegmentationSettings");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "SegmentationSettings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
        }

        outputPath = Path.GetFullPath(outputPath);
        if (Path.GetExtension(outputPath).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            // GetDirectoryName returns null for a root path, in which case the current directory
            // is created or reused instead.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? Environment.CurrentDirectory);
            return outputPath;
        }

        Directory.CreateDirectory(outputPath);
        return Path.Combine(outputPath, "SegmentationSettings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
    }

    private static void ApplyCellMaskThresholdText(CropImageSettings crop, string thresholdText)
    {
        // The fifth value returned by the parser is not used when setting the cell-mask threshold.
        var (min, max, black, bgRadius, _) = ParseFeatureThresholdText(thresholdText, "cell-mask threshold");
        SetCellMaskThreshold(crop, min, max, black, bgRadius);
    }

    /// <summary>
    /// A null value leaves the existing override unchanged. Values below 4 or above 255 throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void ApplyMinimumForegroundAboveBackgroundOverride(
        CropImageSettings crop,
        float? minimumForegroundAboveBackground,
        string label)
    {
        if (minimumForegroundAboveBackground is null) return;
        if (minimumForegroundAboveBackground.Value < 4f
            || minimumForegroundAboveBackground.Value > 255f)
            throw new ArgumentOutOfRangeException(
                nameof(minimumForegroundAboveBackground),
                minimumForegroundAboveBackground.Value,
                $"{label} must be from 4 through 255.");
        // The "G9" format gives enough digits for a float to round-trip exactly when the text is
        // read back.
        crop.BGMinAboveOverride = minimumForegroundAboveBackground.Value.ToString("G9", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This text overload accepts blank, AUTO, or a number. Blank leaves the override unchanged.
    /// AUTO is matched ignoring case. A number must parse with the invariant culture, be finite,
    /// and fall within 4 to 255.
    /// </summary>
    private static void ApplyMinimumForegroundAboveBackgroundOverride(
        CropImageSettings crop,
        string? minimumForegroundAboveBackground,
        string label)
    {
        if (string.IsNullOrWhiteSpace(minimumForegroundAboveBackground)) return;
        string text = minimumForegroundAboveBackground.Trim();
        if (text.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
        {
            // AUTO is stored as the literal "y" rather than as a number.
            crop.BGMinAboveOverride = "y";
            return;
        }

        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !float.IsFinite(value)
            || value < 4f
            || value > 255f)
            throw new ArgumentException(
                $"{label} must be AUTO or a number from 4 through 255.",
                nameof(minimumForegroundAboveBackground));
        crop.BGMinAboveOverride = value.ToString("G9", CultureInfo.InvariantCulture);
    }

    private static void ApplyCreatorSegmentationMode(CropImageSettings crop, string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return;
        // Underscores, dashes, plus signs and spaces are removed and the text is uppercased, so
        // "Dense+Neural", "dense-neural" and "DENSE_NEURAL" all match "DENSENEURAL".
        var normalized = mode.Trim()
            .Replace("_", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal)
            .Replace("+", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .ToUpperInvariant();
        // The previous mode is captured before AdaptiveOtsuMode is cleared, so the lower bound
        // below is reset only when switching into adaptive mode. An existing adaptive lower bound
        // is kept.
        bool previousAdaptiveMode = crop.AdaptiveOtsuMode;
        // SplittingAlgorithm is filled from NuclearSplitting.Resolve only when it is still null.
        crop.SplittingAlgorithm ??= DORNEVIA.Seg.NuclearSplitting.Resolve(crop);
        // Cleared up front so that the adaptive branch is the only one that leaves
        // AdaptiveOtsuMode set to true.
        crop.AdaptiveOtsuMode = false;
        switch (normalized)
        {
            case "ADAPTIVE" or "OTSU" or "ADAPTIVEOTSU" or "CELLPROFILER":
                crop.AdaptiveOtsuMode = true;
                if (!previousAdaptiveMode)
                    crop.AdaptiveOtsuLowerBound = 0.03137254901960784;
                crop.DenseNucleiMode = false;
                // Non-neural modes clear both model paths, so a later neural mode needs them
                // supplied again.
                crop.Seg_Object_Detection_Model = "";
                crop.Seg_Object_Detection_Metadata = "";
                break;
            case "STANDARD" or "CORE" or "TRADITIONAL" or "NORMAL":
                crop.DenseNucleiMode = false;
                crop.Seg_Object_Detection_Model = "";
                crop.Seg_Object_Detection_Metadata = "";
                break;
            case "DENSENUCLEI" or "DENSE":
                crop.DenseNucleiMode = true;
                crop.SplittingAlgorithm = DORNEVIA.Seg.NuclearSplittingAlgorithm.LegacyDense;
                crop.Seg_Object_Detection_Model = "";
                crop.Seg_Object_Detection_Metadata = "";
                break;
            case "ONNX" or "NEURAL" or "NEURALNETWORK":
                // Neural mode does not set any paths itself. The model and metadata must already
                // be on crop, from the template JSON or from ApplyCreatorSegmentationModel, and
                // IsConfigured must agree.
                if (!NeuralObjectSegmentation.IsConfigured(crop)
                    || string.IsNullOrWhiteSpace(crop.Seg_Object_Detection_Model)
                    || string.IsNullOrWhiteSpace(crop.Seg_Object_Detection_Metadata))
                    throw new ArgumentException("NEURAL segmentation mode requires both the model and metadata paths in the template settings JSON.", nameof(mode));
                crop.DenseNucleiMode = false;
                break;
            // The dense-plus-neural variant applies the same model checks as neural mode, and it
            // also turns on dense nuclei with LegacyDense splitting.
            case "DENSENEURAL" or "NEURALDENSE" or "HYBRID" or "DENSENEURALNETWORK":
                if (!NeuralObjectSegmentation.IsConfigured(crop)
                    || string.IsNullOrWhiteSpace(crop.Seg_Object_Detection_Model)
                    || string.IsNullOrWhiteSpace(crop.Seg_Object_Detection_Metadata))
                    throw new ArgumentException("DENSE+NEURAL segmentation mode requires both the model and metadata paths in the template settings JSON.", nameof(mode));
                crop.DenseNucleiMode = true;
                crop.SplittingAlgorithm = DORNEVIA.Seg.NuclearSplittingAlgorithm.LegacyDense;
                break;
            default:
                throw new ArgumentException("Algorithm must be Traditional, Adaptive, or Neural Network. Choose Legacy Dense Intensity or Hybrid Watershed with splittingAlgorithm. Older CORE, OTSU, NEURAL, DENSE, and DENSE+NEURAL aliases are still accepted.", nameof(mode));
        }
    }

    /// <summary>
    /// The model and metadata must be given together, and giving neither leaves crop unchanged.
    /// Both are made absolute. The model must have an .onnx extension, and both files must exist.
    /// The per-model overrides are reset only when either path differs from the stored one.
    /// </summary>
    private static void ApplyCreatorSegmentationModel(CropImageSettings crop, string? modelPath, string? metadataPath)
    {
        bool hasModel = !string.IsNullOrWhiteSpace(modelPath);
        bool hasMetadata = !string.IsNullOrWhiteSpace(metadataPath);
        if (!hasModel && !hasMetadata) return;
        if (!hasModel || !hasMetadata)
            throw new ArgumentException("A neural segmentation model and its metadata JSON must be supplied together.");

        string fullModel = Path.GetFullPath(modelPath!.Trim());
        string fullMetadata = Path.GetFullPath(metadataPath!.Trim());
        if (!Path.GetExtension(fullModel).Equals(".onnx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The segmentation pipeline runs ONNX models. Convert PT/PTH/Keras/H5 models with model_conversion first.", nameof(modelPath));
        if (!File.Exists(fullModel))
            throw new FileNotFoundException("Segmentation ONNX model was not found.", fullModel);
        if (!File.Exists(fullMetadata))
            throw new FileNotFoundException("Segmentation model metadata JSON was not found.", fullMetadata);

        // The comparison ignores case, so the same path written with different capitalization
        // counts as unchanged and keeps the existing overrides.
        bool changedModel = !string.Equals(crop.Seg_Object_Detection_Model, fullModel, StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(crop.Seg_Object_Detection_Metadata, fullMetadata, StringComparison.OrdinalIgnoreCase);
        crop.Seg_Object_Detection_Model = fullModel;
        crop.Seg_Object_Detection_Metadata = fullMetadata;
        if (!changedModel) return;

        // Metadata is authoritative.  Earlier overrides belong to another model and must
        // not leak into the selected model's labels, geometry, CLAHE or tiling.
        crop.Seg_Object_Detection_Tile_Size = 0;
        crop.Seg_Object_Detection_Tile_Overlap = -1;
        crop.Seg_Object_Detection_Pre_Resize_Size = -1;
        crop.Seg_Object_Detection_Confidence = -1f;
        crop.Seg_Object_Detection_IoU = -1f;
        crop.Seg_Object_Detection_Dedup_IoU = -1f;
        crop.Seg_Object_Detection_Max_Detections = 0;
        crop.Seg_Object_Detection_Classes = "";
        crop.Seg_Object_Detection_Wells = "";
        crop.Seg_Object_Detection_Fovs = "";
        crop.Seg_Object_Detection_Fixed_Black_Point = -1;
        crop.Seg_Object_Detection_Fixed_White_Point = -1;
    }

    /// <summary>
    /// With a cell mask, spots are scoped to Primary, Collar and Distal. Without one, they are
    /// scoped to Primary and Collar only.
    /// </summary>
    private static DORNEVIA.Seg.SpotCompartmentScope DefaultSpotCompartments(bool hasCellMask)
        => hasCellMask ? DORNEVIA.Seg.SpotCompartmentScope.Primary | DORNEVIA.Seg.SpotCompartmentScope.Collar | DORNEVIA.Seg.SpotCompartmentScope.Distal
            : DORNEVIA.Seg.SpotCompartmentScope.Primary | DORNEVIA.Seg.SpotCompartmentScope.Collar;
}
