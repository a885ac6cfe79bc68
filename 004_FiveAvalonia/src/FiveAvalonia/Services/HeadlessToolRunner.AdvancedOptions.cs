/*
 * Turns the optional settings of a headless run into values on a crop settings object, validating
 * each one and throwing an ArgumentException or ArgumentOutOfRangeException on the first bad
 * value. The Apply methods write options onto the crop, and the Build…Args methods then read the
 * crop back into key/value dictionaries, so the Apply step must run first for the arguments to
 * show normalized values. Threshold text helpers parse or check forms such as "90", "90/10" or
 * "90..200/5" and write the matching threshold, maximum and background fields. The Build…Crop
 * methods start from CloneCropSettings and switch off collar, cell mask or spot features so one
 * feature can run on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CoreImageLoader;
using DORNEVIA;
using OpenCvSharp;
using FiveAvalonia.ViewModels;
using FiveAvalonia.Services;
using ThresholdBgParser = FIVE.VelveRia.wvDisplayParam.ThresholdBgParser;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    // ── SEGMENTATION ─────────────────────────────────────────────────────────

    private static DORNEVIA.Seg.SpotCompartmentScope ParseSpotCompartments(string value, bool hasCellMask)
    {
        // A blank or whitespace value returns the default scope for the given cell mask state
        // instead of an error.
        if (string.IsNullOrWhiteSpace(value))
            return DefaultSpotCompartments(hasCellMask);

        DORNEVIA.Seg.SpotCompartmentScope scope = DORNEVIA.Seg.SpotCompartmentScope.None;
        // Tokens split on '|', '+', ',' or space, trimmed and with empties dropped, so "primary +
        // collar" gives two tokens; flags are ORed together, so a repeated token changes nothing.
        foreach (string raw in value.Split(new[] { '|', '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Matching is case-insensitive because each token is upper-cased with the invariant
            // culture first.
            switch (raw.ToUpperInvariant())
            {
                case "ALL":
                case "ALLAVAILABLE":
                    // ALL takes the default scope but clears Bounding, so "ALL,BOUNDING" is needed
                    // to get both.
                    scope |= DefaultSpotCompartments(hasCellMask) & ~DORNEVIA.Seg.SpotCompartmentScope.Bounding;
                    break;
                case "PRIMARY":
                case "NUCLEUS":
                case "NUCLEI":
                    scope |= DORNEVIA.Seg.SpotCompartmentScope.Primary;
                    break;
                case "COLLAR":
                    scope |= DORNEVIA.Seg.SpotCompartmentScope.Collar;
                    break;
                case "DISTAL":
                    // DISTAL is the only compartment that depends on a cell mask; without one the
                    // whole parse fails.
                    if (!hasCellMask)
                        throw new ArgumentException("DISTAL spot detection requires an enabled cell mask.", nameof(value));
                    scope |= DORNEVIA.Seg.SpotCompartmentScope.Distal;
                    break;
                case "BOUNDING":
                    scope |= DORNEVIA.Seg.SpotCompartmentScope.Bounding;
                    break;
                default:
                    // Any unknown token rejects the whole value, even if other tokens were valid.
                    throw new ArgumentException($"Unknown spot compartment '{raw}'. Use PRIMARY, COLLAR, DISTAL, BOUNDING, or ALL.", nameof(value));
            }
        }

        // Reached with None when no tokens survive the split, for example ",,", or when ALL adds
        // nothing because the default scope holds only Bounding.
        if (scope == DORNEVIA.Seg.SpotCompartmentScope.None)
            throw new ArgumentException("At least one spot compartment is required.", nameof(value));

        return scope;
    }

    /// <summary>
    /// Each option is written only when set, so a null field leaves the crop's current value in
    /// place; fields assigned before a failing check stay changed when the exception is thrown.
    /// </summary>
    private static void ApplyCreatorSegmentationAdvancedOptions(DORNEVIA.Seg.CropImageSettings crop, SegmentationAdvancedSettingsOptions? options)
    {
        // A null options object leaves the crop untouched.
        if (options == null)
            return;

        if (options.AlsoAssignRegions.HasValue)
            crop.AlsoAssignRegions = options.AlsoAssignRegions.Value;

        if (options.OnlyAssignRegions.HasValue)
            crop.OnlyForRegionAssignment = options.OnlyAssignRegions.Value;

        if (options.SaveCroppedImages.HasValue)
            crop.SaveCroppedImages = options.SaveCroppedImages.Value;

        if (options.AutoCorrelation.HasValue)
            crop.Auto_Correlation = options.AutoCorrelation.Value;

        if (options.ExportHistogram.HasValue)
            crop.ExportHistogram = options.ExportHistogram.Value;

        if (options.ClipPostThreshold.HasValue)
            crop.ClipPostThresh = options.ClipPostThreshold.Value;

        if (options.Legacy8BitThresholding.HasValue)
            crop.Legacy8BitThresholding = options.Legacy8BitThresholding.Value;

        // Called even when the value is absent, so any handling of a missing override lies in that
        // helper.
        ApplyMinimumForegroundAboveBackgroundOverride(crop, options.MinimumForegroundAboveBackground, "Minimum foreground above background");

        // RunWatershed also picks the splitting algorithm: ShapeWatershed when true, None when
        // false.
        if (options.RunWatershed.HasValue)
        {
            // The flag and the algorithm are set together, so Run_Watershed and SplittingAlgorithm
            // stay in agreement unless an explicit algorithm follows.
            crop.Run_Watershed = options.RunWatershed.Value;
            crop.SplittingAlgorithm = options.RunWatershed.Value
                ? DORNEVIA.Seg.NuclearSplittingAlgorithm.ShapeWatershed
                : DORNEVIA.Seg.NuclearSplittingAlgorithm.None;
        }

        // Runs after the watershed step, so an explicit algorithm wins: RunWatershed=false with
        // SplittingAlgorithm set leaves Run_Watershed false but stores the parsed algorithm.
        if (options.SplittingAlgorithm != null)
            crop.SplittingAlgorithm = DORNEVIA.Seg.NuclearSplitting.Parse(options.SplittingAlgorithm);

        if (options.DenseNucleiBackgroundCorrection != null)
        {
            // The normalized text from the out parameter is stored, not the raw input.
            if (!DORNEVIA.Seg.Segmentation.TryNormalizeDenseBackgroundCorrectionOverride(
                    options.DenseNucleiBackgroundCorrection,
                    out string correction))
            {
                throw new ArgumentException(
                    "Dense nuclei background correction must be AUTO or an integer from 0 through 100.",
                    nameof(options.DenseNucleiBackgroundCorrection));
            }

            crop.DenseNucleiBackgroundCorrectionOverride = correction;
        }

        if (options.DenseNucleiEdgeDelta != null)
        {
            // Edge and core deltas share one normalizer and therefore one accepted range.
            if (!DORNEVIA.Seg.Segmentation.TryNormalizeDenseDeltaOverride(options.DenseNucleiEdgeDelta, out string edgeDelta))
            {
                throw new ArgumentException(
                    "Dense nuclei edge delta must be AUTO or an integer from 1 through 255.",
                    nameof(options.DenseNucleiEdgeDelta));
            }

            crop.DenseNucleiEdgeDeltaOverride = edgeDelta;
        }

        if (options.DenseNucleiCoreDelta != null)
        {
            if (!DORNEVIA.Seg.Segmentation.TryNormalizeDenseDeltaOverride(options.DenseNucleiCoreDelta, out string coreDelta))
            {
                throw new ArgumentException(
                    "Dense nuclei core delta must be AUTO or an integer from 1 through 255.",
                    nameof(options.DenseNucleiCoreDelta));
            }

            crop.DenseNucleiCoreDeltaOverride = coreDelta;
        }

        if (options.DenseNucleiWells != null)
        {
            // The selector is trimmed before checking and stored in its trimmed form.
            string wellScope = options.DenseNucleiWells.Trim();
            if (!DORNEVIA.Seg.Segmentation.IsValidDenseWellScope(wellScope))
            {
                throw new ArgumentException(
                    "Dense nuclei wells has an invalid selector. Examples: B2, B-2, B..C, or B5:10-12.",
                    nameof(options.DenseNucleiWells));
            }

            crop.DenseNucleiWells = wellScope;
        }

        if (options.DenseNucleiFovs != null)
        {
            string fovScope = options.DenseNucleiFovs.Trim();
            if (!DORNEVIA.Seg.Segmentation.IsValidDenseFovScope(fovScope))
            {
                throw new ArgumentException(
                    "Dense nuclei FOVs has an invalid selector. Examples: 6, 6-9, or 6,7,8,9.",
                    nameof(options.DenseNucleiFovs));
            }

            crop.DenseNucleiFovs = fovScope;
        }

        // Adaptive Otsu options are applied here, between the dense-nuclei and neural selectors.
        ApplyAdaptiveOtsuAdvancedSettings(crop, options);

        // Neural selectors are stored in the Seg_Object_Detection fields with the same trim, check
        // and store steps as the dense selectors.
        if (options.NeuralWells != null)
        {
            string wellScope = options.NeuralWells.Trim();
            if (!DORNEVIA.Seg.Segmentation.IsValidNeuralObjectWellScope(wellScope))
            {
                throw new ArgumentException(
                    "Neural wells has an invalid selector. Examples: A1, A-1, A..B, or B10:6-9.",
                    nameof(options.NeuralWells));
            }

            crop.Seg_Object_Detection_Wells = wellScope;
        }

        if (options.NeuralFovs != null)
        {
            string fovScope = options.NeuralFovs.Trim();
            if (!DORNEVIA.Seg.Segmentation.IsValidNeuralObjectFovScope(fovScope))
            {
                throw new ArgumentException(
                    "Neural FOVs has an invalid selector. Examples: 1, 1-5, or 1...5.",
                    nameof(options.NeuralFovs));
            }

            crop.Seg_Object_Detection_Fovs = fovScope;
        }

        if (options.ClassMinimumConfidence.HasValue)
        {
            double confidence = options.ClassMinimumConfidence.Value;
            // Both ends are inclusive, so 0 and 1 are accepted; the value is stored as a float.
            if (confidence < 0 || confidence > 1)
                throw new ArgumentOutOfRangeException(nameof(options.ClassMinimumConfidence), confidence, "Class minimum confidence must be between 0 and 1.");

            crop.Class_Min_Confidence = (float)confidence;
        }

        // This path hands the value to SetMinimumThreshold without a local range check, unlike the
        // degeneration index path, which checks 0–255 and assigns Min_Threshold directly.
        if (options.MinimumThreshold.HasValue)
            DORNEVIA.Seg.SegmentationUtils.SetMinimumThreshold(crop, options.MinimumThreshold.Value);

        if (options.SegmentationBinFactor.HasValue)
        {
            int segmentationBin = options.SegmentationBinFactor.Value;
            // Zero and negative factors are rejected; any positive integer is accepted.
            if (segmentationBin <= 0)
                throw new ArgumentOutOfRangeException(nameof(options.SegmentationBinFactor), segmentationBin, "Segmentation bin factor must be positive.");

            crop.SegDI_BinFactor = segmentationBin;
        }

        if (options.SpotBinFactor.HasValue)
        {
            int spotBin = options.SpotBinFactor.Value;
            // Only the powers of two 1, 2, 4 and 8 are allowed, so 3 or 16 throw.
            if (spotBin is not (1 or 2 or 4 or 8))
                throw new ArgumentOutOfRangeException(nameof(options.SpotBinFactor), spotBin, "Spot bin factor must be 1, 2, 4 or 8.");

            crop.Spot_BinFactor = spotBin;
        }

        if (options.SegmentationPaddingBudget.HasValue)
        {
            double budget = options.SegmentationPaddingBudget.Value;
            // IsFinite rejects NaN and infinity; the range is open at 0 and closed at 1, so 1.0
            // passes and 0.0 throws.
            if (!double.IsFinite(budget) || budget <= 0 || budget > 1)
                throw new ArgumentOutOfRangeException(
                    nameof(options.SegmentationPaddingBudget),
                    budget,
                    "Segmentation padding budget must be greater than 0 and no more than 1.");

            crop.Seg_Padding_Budget = (float)budget;
        }

        // ValidateAdvancedWavelength allows 0, so a wavelength can be switched off here.
        if (options.PearsonCorrelationWavelengthA.HasValue)
            crop.Pearson_Correlation_Wavelength_A = ValidateAdvancedWavelength(options.PearsonCorrelationWavelengthA.Value, nameof(options.PearsonCorrelationWavelengthA));

        if (options.PearsonCorrelationWavelengthB.HasValue)
            crop.Pearson_Correlation_Wavelength_B = ValidateAdvancedWavelength(options.PearsonCorrelationWavelengthB.Value, nameof(options.PearsonCorrelationWavelengthB));

        if (options.PearsonCorrelationWithinMask.HasValue)
            crop.Pearson_Correlation_Within_Mask = options.PearsonCorrelationWithinMask.Value;

        // The check uses the crop's final values, including ones already on the crop, so enabling
        // within-mask on a crop whose wavelengths were set earlier still passes.
        if (crop.Pearson_Correlation_Within_Mask)
        {
            // For example A=0 throws here, and A=B=2 throws at the next check.
            if (crop.Pearson_Correlation_Wavelength_A <= 0 || crop.Pearson_Correlation_Wavelength_B <= 0)
                throw new ArgumentException("Pearson correlation within mask requires two positive wavelength choices.");
            if (crop.Pearson_Correlation_Wavelength_A == crop.Pearson_Correlation_Wavelength_B)
                throw new ArgumentException("Pearson correlation within mask requires two different wavelengths.");
        }
    }

    // ── degeneration index ───────────────────────────────────────────────────

    private static void ApplyCreatorDegenerationIndexAdvancedOptions(
        DORNEVIA.Seg.CropImageSettings crop,
        DegenerationIndexAdvancedSettingsOptions? options)
    {
        // Mirrors the segmentation apply step for the degeneration index options: a null object
        // changes nothing, and set fields overwrite the crop.
        if (options == null)
            return;

        if (options.SegmentationBinFactor.HasValue)
        {
            int segmentationBin = options.SegmentationBinFactor.Value;
            if (segmentationBin <= 0)
                throw new ArgumentOutOfRangeException(nameof(options.SegmentationBinFactor), segmentationBin, "Segmentation bin factor must be positive.");

            crop.SegDI_BinFactor = segmentationBin;
        }

        if (options.MinimumThreshold.HasValue)
        {
            int minimumThreshold = options.MinimumThreshold.Value;
            // Inclusive 0–255 range, so 255 passes and 256 throws.
            if (minimumThreshold is < 0 or > 255)
                throw new ArgumentOutOfRangeException(nameof(options.MinimumThreshold), minimumThreshold, "Minimum threshold must be between 0 and 255.");

            crop.Min_Threshold = minimumThreshold;
        }

        if (options.UseFillCloseEllipses.HasValue)
            crop.UseFillCloseEllipses = options.UseFillCloseEllipses.Value;

        if (options.ClipPostThreshold.HasValue)
            crop.ClipPostThresh = options.ClipPostThreshold.Value;

        if (options.Legacy8BitThresholding.HasValue)
            crop.Legacy8BitThresholding = options.Legacy8BitThresholding.Value;

        ApplyMinimumForegroundAboveBackgroundOverride(crop, options.MinimumForegroundAboveBackground, "Minimum foreground above background");
        // The ?? form keeps the crop's current value whenever the option is null, like the
        // HasValue checks above.
        crop.DI_Mask_Aggregates = options.MaskAggregates ?? crop.DI_Mask_Aggregates;
        crop.DI_Baseline_Start_Timepoint = options.BaselineStartTimepoint ?? crop.DI_Baseline_Start_Timepoint;
        crop.DI_Remove_Debris = options.RemoveDebris ?? crop.DI_Remove_Debris;
        crop.DI_Particle_Max_Pixels = options.ParticleMaxPixels ?? crop.DI_Particle_Max_Pixels;
        crop.DI_Filter_Particles = options.FilterParticles ?? crop.DI_Filter_Particles;
        crop.DI_BinFactor = options.DiBinFactor ?? crop.DI_BinFactor;
        crop.DI_Save_Images = options.SaveImages ?? crop.DI_Save_Images;
        // Only a non-null format string is parsed by ParseDiImageFormat; null keeps the current
        // format.
        crop.DI_Image_Format = options.ImageFormat is { } imageFormat ? DORNEVIA.Seg.SegmentationUtils.ParseDiImageFormat(imageFormat) : crop.DI_Image_Format;
    }

    /// <summary>Applies the DI debris, particle-filter and wavelength-display choices of a DI run.</summary>
    private static void ApplyDegenerationIndexSourceOptions(DORNEVIA.Seg.CropImageSettings crop, FIVE.VelveRia.wvDisplayParams display, DegenerationIndexSettingsCreatorOptions? options)
    {
        // Advanced options go first, so a set DebrisRemovalSeg or FilterParticles at the top level
        // overwrites the advanced RemoveDebris or FilterParticles value.
        ApplyCreatorDegenerationIndexAdvancedOptions(crop, options?.AdvancedSettings);
        crop.DI_Remove_Debris = options?.DebrisRemovalSeg ?? crop.DI_Remove_Debris;
        crop.DI_Filter_Particles = options?.FilterParticles ?? crop.DI_Filter_Particles;
        crop.DI_Debris_Wavelength = options?.DebrisWavelength ?? crop.DI_Debris_Wavelength;
        // A null options object passes null, which leaves the display untouched.
        ApplyWavelengthDisplayOptions(display, options?.WavelengthDisplay);
    }

    /// <summary>
    /// Imports gain, black, colour and inversion per wavelength from a reviewed wavelength settings
    /// XML (analysis roles and thresholds stay), then sets the inverted wavelengths from "1,3",
    /// "1...5", "All" or "None"; null keeps the saved flags.
    /// </summary>
    private static void ApplyWavelengthDisplayOptions(FIVE.VelveRia.wvDisplayParams display, WavelengthDisplayOptions? options)
    {
        if (!string.IsNullOrWhiteSpace(options?.WavelengthSettingsPath))
        {
            var imported = FIVE.VelveRia.wvDisplayParams.Load(options.WavelengthSettingsPath);
            // Entries are matched on wvIdx; null entries and wavelengths missing from the imported
            // file keep their current values.
            foreach (var p in display.List)
                if (p != null && imported.List.FirstOrDefault(i => i?.wvIdx == p.wvIdx) is { } src)
                    (p.Brightness, p.Brightness_Low, p.Color, p.Invert) = (src.Brightness, src.Brightness_Low, src.Color, src.Invert);
        }
        // A null or blank InvertPixels ends the method here, so the imported inversion flags stay.
        var text = options?.InvertPixels?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        ulong mask = 0;
        // "None" skips parsing and leaves the mask at 0; any other text is parsed into a bit mask,
        // and a parse failure throws with the parser's own message.
        if (!text.Equals("None", StringComparison.OrdinalIgnoreCase) && !FIVE.VelveRia.wvDisplayParams.TryParseWavelengthList(text, out mask, out _, out var error))
            throw new ArgumentException(error, nameof(options.InvertPixels));
        display.ApplyInvertMask(mask);
    }

    /// <summary>
    /// Writes a key only for options that were set, reading each value back from the crop so the
    /// dictionary holds the normalized form; booleans become "y" or an empty string, and keys match
    /// case-insensitively.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildSegmentationAdvancedArgs(
        DORNEVIA.Seg.CropImageSettings crop,
        SegmentationAdvancedSettingsOptions? options)
    {
        // Null options give null, the same result as options with nothing set.
        if (options == null)
            return null;

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (options.AlsoAssignRegions.HasValue)
            values["Also Assign Regions(y)"] = crop.AlsoAssignRegions ? "y" : "";
        if (options.ClassMinimumConfidence.HasValue)
            values["Class_Min_Confidence"] = crop.Class_Min_Confidence.ToString(CultureInfo.InvariantCulture);
        if (options.AutoCorrelation.HasValue)
            values["Auto_Correlation(y)"] = crop.Auto_Correlation ? "y" : "";
        if (options.ExportHistogram.HasValue)
            values["Export Histogram(y)"] = crop.ExportHistogram ? "y" : "";
        if (options.PearsonCorrelationWithinMask.HasValue)
            values["Pearson Correlation Within Mask(y)"] = crop.Pearson_Correlation_Within_Mask ? "y" : "";
        // Non-positive wavelengths are written as "-1" rather than their stored value.
        if (options.PearsonCorrelationWavelengthA.HasValue)
            values["Pearson Correlation WV A(1-5)"] = crop.Pearson_Correlation_Wavelength_A <= 0 ? "-1" : crop.Pearson_Correlation_Wavelength_A.ToString(CultureInfo.InvariantCulture);
        if (options.PearsonCorrelationWavelengthB.HasValue)
            values["Pearson Correlation WV B(1-5)"] = crop.Pearson_Correlation_Wavelength_B <= 0 ? "-1" : crop.Pearson_Correlation_Wavelength_B.ToString(CultureInfo.InvariantCulture);
        if (options.MinimumThreshold.HasValue)
            values["Minimum_Threshold"] = crop.Min_Threshold.ToString(CultureInfo.InvariantCulture);
        if (options.SegmentationBinFactor.HasValue)
            values["SegDI_BinFactor"] = crop.SegDI_BinFactor.ToString(CultureInfo.InvariantCulture);
        // Spot_BinFactor may be null on the crop; then an empty string is written.
        if (options.SpotBinFactor.HasValue)
            values["Spot_BinFactor"] = crop.Spot_BinFactor?.ToString(CultureInfo.InvariantCulture) ?? "";
        if (options.Legacy8BitThresholding.HasValue)
            values["Legacy 8-bit Thresholding(y)"] = crop.Legacy8BitThresholding ? "y" : "";
        if (options.RunWatershed.HasValue)
            values["Run_Watershed(y)"] = crop.Run_Watershed ? "y" : "";
        // Written when either option is set, because both can change the splitting algorithm.
        if (options.RunWatershed.HasValue || options.SplittingAlgorithm != null)
            values["Nuclear Splitting Algorithm"] = crop.SplittingAlgorithm?.ToString() ?? "";

        if (options.SegmentationPaddingBudget.HasValue)
            values["Seg_Padding_Budget(0.X)"] = crop.Seg_Padding_Budget.ToString(CultureInfo.InvariantCulture);
        if (options.OnlyAssignRegions.HasValue)
            values["Only Assign Regions(y)"] = crop.OnlyForRegionAssignment ? "y" : "";
        if (options.SaveCroppedImages.HasValue)
            values["Save Cropped Images(y)"] = crop.SaveCroppedImages ? "y" : "";
        if (options.DenseNucleiBackgroundCorrection != null)
            values["Dense Nuclei Background Correction (%)"] =
                crop.DenseNucleiBackgroundCorrectionOverride;
        if (options.DenseNucleiEdgeDelta != null)
            values["Dense Nuclei Edge Delta"] =
                crop.DenseNucleiEdgeDeltaOverride;
        if (options.DenseNucleiCoreDelta != null)
            values["Dense Nuclei Core Delta"] =
                crop.DenseNucleiCoreDeltaOverride;
        if (options.DenseNucleiWells != null)
            values["Dense Nuclei Wells"] = crop.DenseNucleiWells;
        if (options.DenseNucleiFovs != null)
            values["Dense Nuclei FOVs"] = crop.DenseNucleiFovs;
        if (options.AdaptiveOtsuWindow.HasValue)
            values["Adaptive Otsu Window (px)"] =
                crop.AdaptiveOtsuWindow.ToString(CultureInfo.InvariantCulture);
        // The "R" format keeps the double's full value when written as text.
        if (options.AdaptiveOtsuSmoothingScale.HasValue)
            values["Adaptive Otsu Smoothing Scale"] =
                crop.AdaptiveOtsuSmoothingScale.ToString("R", CultureInfo.InvariantCulture);
        if (options.AdaptiveOtsuCorrectionFactor.HasValue)
            values["Adaptive Otsu Correction Factor"] =
                crop.AdaptiveOtsuCorrectionFactor.ToString("R", CultureInfo.InvariantCulture);
        if (options.AdaptiveOtsuLowerBound.HasValue)
            values["Adaptive Otsu Lower Bound"] =
                crop.AdaptiveOtsuLowerBound.ToString("R", CultureInfo.InvariantCulture);
        if (options.AdaptiveOtsuUpperBound.HasValue)
            values["Adaptive Otsu Upper Bound"] =
                crop.AdaptiveOtsuUpperBound.ToString("R", CultureInfo.InvariantCulture);
        if (options.AdaptiveOtsuFloorPercent.HasValue)
            values["Adaptive Otsu Minimum Floor (%)"] =
                crop.AdaptiveOtsuFloorPercent.ToString("R", CultureInfo.InvariantCulture);
        if (options.AdaptiveOtsuMultiLevel.HasValue)
            values["Adaptive Otsu Multi-Level(y)"] =
                crop.AdaptiveOtsuMultiLevel ? "y" : "";
        // The background subtraction option is reported through the crop's
        // AdaptiveOtsuBackgroundRadius value.
        if (options.AdaptiveOtsuBackgroundSubtraction.HasValue)
            values["Adaptive Otsu Background Subtraction (px)"] =
                crop.AdaptiveOtsuBackgroundRadius.ToString(CultureInfo.InvariantCulture);
        if (options.AdaptiveOtsuClumpLimit.HasValue)
            values["Adaptive Otsu Clump Limit (x largest nucleus)"] =
                crop.AdaptiveOtsuClumpLimit.ToString("R", CultureInfo.InvariantCulture);
        if (options.NeuralWells != null)
            values["Object_Detection_Wells"] = crop.Seg_Object_Detection_Wells;
        if (options.NeuralFovs != null)
            values["Object_Detection_FOVs"] = crop.Seg_Object_Detection_Fovs;

        // An options object with no set fields gives null instead of an empty dictionary.
        return values.Count > 0 ? values : null;
    }

    /// <summary>
    /// Adds up to three keys to the caller's dictionary, overwriting any already there; null
    /// options add nothing.
    /// </summary>
    private static void AddDegenerationIndexAdvancedArgs(
        IDictionary<string, string> args,
        DORNEVIA.Seg.CropImageSettings crop,
        DegenerationIndexAdvancedSettingsOptions? options)
    {
        if (options?.SegmentationBinFactor != null)
            args["SegDI_BinFactor"] = crop.SegDI_BinFactor.ToString(CultureInfo.InvariantCulture);
        if (options?.MinimumThreshold != null)
            args["Minimum_Threshold"] = crop.Min_Threshold.ToString(CultureInfo.InvariantCulture);
        if (options?.Legacy8BitThresholding != null)
            args["Legacy 8-bit Thresholding(y)"] = crop.Legacy8BitThresholding ? "y" : "";
    }

    /// <summary>
    /// Accepts 0 through MaxSupportedWavelength inclusive, with 0 meaning off; the value is
    /// returned unchanged so callers can assign it inline.
    /// </summary>
    private static int ValidateAdvancedWavelength(int value, string name)
    {
        if (value < 0 || value > MaxSupportedWavelength)
            throw new ArgumentOutOfRangeException(name, value, "Wavelength must be OFF/0 or between 1 and 8.");

        return value;
    }

    /// <summary>
    /// Gives null when the normalized override text is not a float; negative values clamp to 0, so
    /// "-3" gives 0.
    /// </summary>
    private static float? ResolveMinimumForegroundAboveBackground(DORNEVIA.Seg.CropImageSettings crop)
    {
        string normalized = DORNEVIA.Seg.Segmentation.NormalizeBgMinAboveOverrideOrDefault(crop.BGMinAboveOverride);
        return float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            ? Math.Max(0f, value)
            : null;
    }

    /// <summary>
    /// Parses with spot defaults and a SEPARATE mode, then writes threshold, maximum, areas and
    /// background settings through SetSpotThreshold.
    /// </summary>
    private static void ApplySpotThresholdText(
        DORNEVIA.Seg.CropImageSettings crop,
        string thresholdText,
        int minArea,
        int maxArea)
    {
        var threshold = CreateChannelThreshold(
            crop.Spot_Detection_Wavelength,
            thresholdText,
            "SEPARATE",
            null,
            0,
            0,
            DORNEVIA.Seg.SpotCompartmentScope.None,
            useSpotDefaults: true);
        SetSpotThreshold(
            crop,
            threshold.Thresh,
            threshold.MaxThresh,
            minArea,
            maxArea,
            threshold.BgUse,
            threshold.BgRadius);
        // Set last, so the crop keeps the raw text from this parse.
        crop.Spot_Detection_Threshold_Raw = threshold.ThresholdRaw;
    }

    private static (
        int Threshold,
        int MaxThreshold,
        bool UseBackground,
        int BackgroundRadius,
        int MinAboveBackground) ParseFeatureThresholdText(
        string thresholdText,
        string label,
        bool useSpotDefaults = false)
    {
        // Blank text falls back to "90", so an empty field yields threshold 90 with no background.
        string text = string.IsNullOrWhiteSpace(thresholdText) ? "90" : thresholdText.Trim();

        try
        {
            // Spot text goes through ParseSpot and all other text through Parse; both branches
            // normalize the threshold before the maximum, because the maximum is checked against
            // it.
            if (useSpotDefaults)
            {
                ThresholdBgParser.ParseSpot(
                    text,
                    out int parsedThreshold,
                    out int parsedMaxThreshold,
                    out bool parsedBg,
                    out int parsedBgRadius,
                    out int parsedThresholdAboveBg);

                int normalizedThreshold = NormalizeThreshold(parsedThreshold);
                int normalizedMaxThreshold = NormalizeMaxThreshold(parsedMaxThreshold, normalizedThreshold);
                // Background with a radius of zero or less is rejected; with background off,
                // radius and above-background value come back as 0.
                if (parsedBg && parsedBgRadius <= 0)
                    throw new ArgumentException(label + " background radius must be a positive integer.");

                return (
                    normalizedThreshold,
                    normalizedMaxThreshold,
                    parsedBg,
                    parsedBg ? parsedBgRadius : 0,
                    parsedBg ? parsedThresholdAboveBg : 0);
            }

            ThresholdBgParser.Parse(
                text,
                out int thresholdValue,
                out int maxThresholdValue,
                out bool bgUse,
                out int bgRadius,
                out int minAboveBackground);

            int threshold = NormalizeThreshold(thresholdValue);
            int maxThreshold = NormalizeMaxThreshold(maxThresholdValue, threshold);
            if (bgUse && bgRadius <= 0)
                throw new ArgumentException(label + " background radius must be a positive integer.");

            return (threshold, maxThreshold, bgUse, bgUse ? bgRadius : 0, bgUse ? minAboveBackground : 0);
        }
        catch (FormatException ex)
        {
            throw new ArgumentException(
                label + " must start with an integer threshold, optionally followed by '..max' and '/radius' (for example 90, 90/10, or 90..200/5).",
                ex);
        }
    }

    /// <summary>
    /// Returns null for blank input; otherwise it checks the text and returns it trimmed but not
    /// rewritten, so fractional thresholds such as 67.2 are kept.
    /// </summary>
    private static string? NormalizePreviewThresholdOverride(string? thresholdText)
    {
        string text = thresholdText?.Trim() ?? "";
        if (text.Length == 0)
            return null;

        try
        {
            ThresholdBgParser.ParsePrecise(
                text,
                out float threshold,
                out int maximumThreshold,
                out bool useBackground,
                out float backgroundRadius,
                out float thresholdAboveBackground);

            // The threshold must be finite and within 0–255 inclusive.
            if (!float.IsFinite(threshold) || threshold is < 0f or > 255f)
                throw new ArgumentException(
                    "Object threshold must be between 0 and 255.",
                    nameof(thresholdText));

            // A maximum of 0 or less means none was given; otherwise 90..200 passes while 90..80
            // or 90..300 throws.
            if (maximumThreshold > 0
                && (maximumThreshold < threshold || maximumThreshold > 255))
            {
                throw new ArgumentException(
                    "Object maximum threshold must be between the lower threshold and 255.",
                    nameof(thresholdText));
            }

            // The radius is checked only when background is on; then it must be finite and above
            // zero.
            if (useBackground
                && (!float.IsFinite(backgroundRadius) || backgroundRadius <= 0f))
            {
                throw new ArgumentException(
                    "Object threshold background radius must be positive.",
                    nameof(thresholdText));
            }

            return text;
        }
        catch (FormatException ex)
        {
            throw new ArgumentException(
                "Object threshold must start with a number, optionally followed by '..max' and '/radius' (for example 67.2, 90/10, or 90..200/5).",
                nameof(thresholdText),
                ex);
        }
    }

    /// <summary>
    /// Takes the text before '/' and then before "..", rounds half away from zero and normalizes:
    /// "90.5..200/5" gives "90.5", then 91. Unparseable text gives 0.
    /// </summary>
    private static int ExtractLeadingThreshold(string thresholdText)
    {
        string text = thresholdText.Trim();
        int slash = text.IndexOf('/', StringComparison.Ordinal);
        string thresholdPart = slash >= 0 ? text[..slash] : text;
        int maxSeparator = thresholdPart.IndexOf("..", StringComparison.Ordinal);
        if (maxSeparator >= 0)
            thresholdPart = thresholdPart[..maxSeparator];
        return float.TryParse(thresholdPart, NumberStyles.Float, CultureInfo.InvariantCulture, out float threshold)
            ? NormalizeThreshold((int)Math.Round(threshold, MidpointRounding.AwayFromZero))
            : 0;
    }

    /// <summary>
    /// Gives labels such as "2: abbrev name", with the name from FirstNonEmpty over QuickName, Name
    /// and "WV2"; an unknown wavelength gives just "WV2".
    /// </summary>
    private static string BuildWavelengthLabel(int displayWavelength, IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths)
    {
        SegmentationPreviewWavelengthOption? wavelength = wavelengths.FirstOrDefault(w => w.DisplayWavelength == displayWavelength);
        if (wavelength == null)
            return "WV" + displayWavelength.ToString(CultureInfo.InvariantCulture);

        string name = FirstNonEmpty([wavelength.QuickName, wavelength.Name, "WV" + wavelength.DisplayWavelength.ToString(CultureInfo.InvariantCulture)]);
        return $"{wavelength.DisplayWavelength}: {wavelength.Abbreviation} {name}".Trim();
    }

    /// <summary>
    /// Falls back to "WVn" when the wavelength is unknown or its abbreviation is blank.
    /// </summary>
    private static string BuildShortWavelengthLabel(int displayWavelength, IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths)
    {
        SegmentationPreviewWavelengthOption? wavelength = wavelengths.FirstOrDefault(w => w.DisplayWavelength == displayWavelength);
        if (wavelength == null || string.IsNullOrWhiteSpace(wavelength.Abbreviation))
            return "WV" + displayWavelength.ToString(CultureInfo.InvariantCulture);

        return wavelength.Abbreviation;
    }

    /// <summary>
    /// Each Build…Crop method works on the result of CloneCropSettings, not on the crop passed in;
    /// this one clears collar, cell mask and spots, keeping only the primary objects.
    /// </summary>
    private static DORNEVIA.Seg.CropImageSettings BuildObjectOnlyCrop(DORNEVIA.Seg.CropImageSettings crop)
    {
        var objectOnly = CloneCropSettings(crop);
        objectOnly.Seg_Collar_Pixels = 0;
        DisableCellMask(objectOnly);
        DisableSpots(objectOnly);
        return objectOnly;
    }

    /// <summary>
    /// Keeps the collar width but clears cell mask and spots.
    /// </summary>
    private static DORNEVIA.Seg.CropImageSettings BuildCollarOnlyCrop(DORNEVIA.Seg.CropImageSettings crop)
    {
        var collarOnly = CloneCropSettings(crop);
        DisableCellMask(collarOnly);
        DisableSpots(collarOnly);
        return collarOnly;
    }

    /// <summary>
    /// Clears collar and spots but keeps the cell mask settings.
    /// </summary>
    private static DORNEVIA.Seg.CropImageSettings BuildCellMaskOnlyCrop(DORNEVIA.Seg.CropImageSettings crop)
    {
        var cellMaskOnly = CloneCropSettings(crop);
        cellMaskOnly.Seg_Collar_Pixels = 0;
        DisableSpots(cellMaskOnly);
        return cellMaskOnly;
    }

    /// <summary>
    /// Builds on the cell-mask-only variant and then clears the mask, so collar, mask and spots are
    /// all off.
    /// </summary>
    private static DORNEVIA.Seg.CropImageSettings BuildNoCellMaskCrop(DORNEVIA.Seg.CropImageSettings crop)
    {
        var noCellMask = BuildCellMaskOnlyCrop(crop);
        DisableCellMask(noCellMask);
        return noCellMask;
    }

    /// <summary>
    /// Keeps spots while clearing collar and cell mask; a minimum area of 0 or less becomes 2, and
    /// a maximum below the minimum is raised: min 2, max 0 gives max 50; min 80, max 10 gives max
    /// 80.
    /// </summary>
    private static DORNEVIA.Seg.CropImageSettings BuildSpotOnlyCrop(DORNEVIA.Seg.CropImageSettings crop)
    {
        var spotOnly = CloneCropSettings(crop);
        spotOnly.Seg_Collar_Pixels = 0;
        DisableCellMask(spotOnly);
        if (spotOnly.Spot_Min_Area <= 0)
            spotOnly.Spot_Min_Area = 2;
        if (spotOnly.Spot_Max_Area < spotOnly.Spot_Min_Area)
            spotOnly.Spot_Max_Area = Math.Max(spotOnly.Spot_Min_Area, 50);
        return spotOnly;
    }

    /// <summary>
    /// Starts from the spot-only variant, so its area defaults are kept even though spots are then
    /// switched off.
    /// </summary>
    private static DORNEVIA.Seg.CropImageSettings BuildNoSpotCrop(DORNEVIA.Seg.CropImageSettings crop)
    {
        var noSpot = BuildSpotOnlyCrop(crop);
        DisableSpots(noSpot);
        return noSpot;
    }

    /// <summary>
    /// Clears the wavelength, the threshold text and all background fields, so no stale value
    /// remains in the cell mask settings.
    /// </summary>
    private static void DisableCellMask(DORNEVIA.Seg.CropImageSettings crop)
    {
        crop.Cell_Mask_Wavelength = 0;
        crop.Cell_Mask_Threshold = "";
        crop.Cell_Mask_Thresh = 0;
        crop.Cell_Mask_Bg_Use = false;
        crop.Cell_Mask_bgRadius = 0;
        crop.Cell_Mask_Bg_MinAbove = 0;
    }

    /// <summary>
    /// Also turns off Export_Spots, so no spot output is requested once detection is off.
    /// </summary>
    private static void DisableSpots(DORNEVIA.Seg.CropImageSettings crop)
    {
        crop.Spot_Detection_Wavelength = 0;
        crop.Spot_Detection_Threshold = 0;
        crop.Spot_Detection_Threshold_Raw = "";
        crop.Spot_Bg_Use = false;
        crop.Spot_BgRadius = 0;
        crop.Spot_Bg_MinAbove = 0;
        crop.Export_Spots = false;
    }

    /// <summary>
    /// Overload that passes a maximum of 0, meaning no upper threshold.
    /// </summary>
    private static void SetCellMaskThreshold(DORNEVIA.Seg.CropImageSettings crop, int threshold, bool useBackground, int backgroundRadius)
    {
        SetCellMaskThreshold(crop, threshold, 0, useBackground, backgroundRadius);
    }

    private static void SetCellMaskThreshold(
        DORNEVIA.Seg.CropImageSettings crop,
        int threshold,
        int maxThreshold,
        bool useBackground,
        int backgroundRadius)
    {
        threshold = NormalizeThreshold(threshold);
        maxThreshold = NormalizeMaxThreshold(maxThreshold, threshold);
        // Background counts as on only when requested with a positive radius; otherwise the radius
        // is stored as 0.
        bool bgUse = useBackground && backgroundRadius > 0;
        int radius = bgUse ? backgroundRadius : 0;
        // The text is built from the normalized values, so it matches the numeric fields set next.
        crop.Cell_Mask_Threshold = BuildFeatureThresholdText(
            threshold, maxThreshold, bgUse, radius);
        crop.Cell_Mask_Thresh = threshold;
        crop.Cell_Mask_Bg_Use = bgUse;
        crop.Cell_Mask_bgRadius = radius;
        // The above-background minimum is derived from the threshold with a floor of 5: threshold
        // 90 gives 15, and 60 gives 5 because 60−75 is below the floor.
        crop.Cell_Mask_Bg_MinAbove = bgUse ? Math.Max(5, threshold - 75) : 0;
    }

    private static void SetSpotThreshold(
        DORNEVIA.Seg.CropImageSettings crop,
        int threshold,
        int minArea,
        int maxArea,
        bool useBackground,
        int backgroundRadius)
    {
        // Overload that passes a maximum of 0 to the full SetSpotThreshold.
        SetSpotThreshold(crop, threshold, 0, minArea, maxArea, useBackground, backgroundRadius);
    }
}
