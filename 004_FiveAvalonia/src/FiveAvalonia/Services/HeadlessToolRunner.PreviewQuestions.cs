/*
 * Builds the ordered list of questions for the segmentation settings wizard from the loaded crop
 * settings and precomputed preview results such as background, collar, cell-mask and spot options.
 * Each question carries a key, a prompt, a current value, a suggested value and usually a list of
 * options. A few questions are hidden until an earlier question gets a specific answer, using
 * DependsOnQuestion and ShowWhenAnswer. The order of the Add calls is the order in which questions
 * are asked. crop.AdaptiveOtsuMode, the cell-mask wavelength, cell-mask availability and the spot
 * settings decide which optional questions are included.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CoreImageLoader;
using DORNEVIA.Seg;
using FuzzySharp;
using OpenCvSharp;
using FIVE;
using FIVE.Geometry;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Point = FIVE.Geometry.Point;
using SkiaSharp;
using Rect = Avalonia.Rect;
using Size = FIVE.Geometry.Size;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// The option lists are expected to be computed by earlier preview runs; this method only
    /// formats them into questions and never runs segmentation itself. The optional spotTuning
    /// replaces the default spot row token and spot tuning questions when it is supplied.
    /// </summary>
    static IReadOnlyList<SegmentationPreviewQuestion> BuildSegmentationPreviewQuestions(
        CropImageSettings crop,
        IReadOnlyList<SegmentationPreviewThresholdScore> thresholds,
        int selectedObjectThreshold,
        string selectedObjectThresholdText,
        IReadOnlyList<SegmentationPreviewBackgroundOption> objectBackgroundOptions,
        IReadOnlyList<SegmentationPreviewCollarOption> collars,
        IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths,
        IReadOnlyList<SegmentationPreviewParameterOption> cellMaskOptions,
        IReadOnlyList<SegmentationPreviewBackgroundOption> cellMaskBackgroundOptions,
        IReadOnlyList<SegmentationPreviewParameterOption> spotOptions,
        IReadOnlyList<SegmentationPreviewBackgroundOption> spotBackgroundOptions,
        IReadOnlyList<SegmentationPreviewFeatureExample> featureExamples,
        string segmentationModeComparisonPath,
        HeadlessSpotTuningResult? spotTuning = null,
        string? algorithmComparisonPath = null)
    {
        // The output format is normalized once so the crop-box or crop-output question shows the
        // same format string in both its current and suggested values.
        var outputFormat = NormalizePreviewOutputFormat(crop.SaveTypeExtension_NoDot);
        // The fallback chain picks the first wavelength flagged for object analysis, then the
        // first wavelength of any kind, then 1 when the list is empty. For example, wavelengths
        // displayed as 2 (not flagged) and 3 (flagged) give 3.
        var objectWavelength = wavelengths.FirstOrDefault(w => w.ObjectAnalysis)?.DisplayWavelength
                               ?? wavelengths.FirstOrDefault()?.DisplayWavelength
                               ?? 1;
        // A case-insensitive match on the selected threshold text, such as "90" against "90",
        // finds the background option for the chosen threshold. When nothing matches this is null,
        // and the background question below falls back to other options.
        var suggestedBackground = objectBackgroundOptions.FirstOrDefault(o =>
            string.Equals(o.ThresholdText, selectedObjectThresholdText, StringComparison.OrdinalIgnoreCase));
        // This suggestion is reused as the last fallback for both the cell-mask threshold and
        // cell-mask background answers.
        var suggestedNeural = SelectSuggestedParameterOption(cellMaskOptions);
        var formattedMaxOverlap = FormatPercent(crop.MaxOverlapAllowed);
        // Invariant culture keeps a dot decimal separator in every locale, and "0.###" trims
        // trailing zeros. For example, 0.25 gives "0.25", 1 gives "1", and 0.33333 gives "0.333".
        var formattedHeightWidthRatio = crop.Height_Width_Ratio.ToString("0.###", CultureInfo.InvariantCulture);
        // This flag gates the extended-compartment question and decides whether the spot prompt
        // offers DISTAL and ALL.
        var neuralAvailable = HasUsableCellMaskForSpotQuestions(crop);

        var questions = new List<SegmentationPreviewQuestion>();
        // Algorithm choice comes BEFORE any threshold question. Splitting comes after the user has
        // previewed a threshold.
        var selectedSegmentationMode = ResolveCreatorSegmentationMode(crop);
        // A Traditional mode is expanded with the threshold text so that it matches one of the
        // option labels. For example, "90" becomes "Traditional T90/255". A threshold outside 80
        // to 110 yields a current value that is not among the options, which the prompt allows as
        // a custom threshold.
        if (selectedSegmentationMode == "Traditional")
            selectedSegmentationMode = "Traditional T" + selectedObjectThresholdText + "/255";
        // The current and suggested values are both the resolved mode, so the default answer keeps
        // what is loaded. The comparison path is appended to the prompt only when it is non-blank.
        questions.Add(new SegmentationPreviewQuestion(
            "segmentation-mode",
            "Show the five-image Algorithm comparison BEFORE asking the user to choose ONE image: Traditional at thresholds 80, 90, 100, and 110, plus one Adaptive automatic result. All five use the same field, display levels and object filters with Splitting None. These are the actual threshold masks; compare foreground coverage, missed nuclei and joined regions. The counts are retained objects for the whole field after the current filters. Adaptive computes its threshold automatically; there are no 80-Adaptive or 90-Adaptive variants. A Traditional image selects BOTH segmentationMode=Traditional and its objectThreshold; the Adaptive image selects segmentationMode=Adaptive. Do not ask a separate threshold question afterward. Exact custom thresholds are still accepted on request. Re-run with that choice, then show that Algorithm's splitting comparison and ask for Splitting Method. New wizard setups suggest Shape Watershed; the comparison does not change loaded settings or their saved splitting choice, including None. Neural Network remains available on request with a model and metadata; show its separate preview before accepting that choice. " + (string.IsNullOrWhiteSpace(algorithmComparisonPath) ? "" : "Algorithm comparison: " + algorithmComparisonPath),
            selectedSegmentationMode,
            selectedSegmentationMode,
            // Only the four Traditional thresholds plus Adaptive.
            new[] { "Traditional T80/255", "Traditional T90/255", "Traditional T100/255", "Traditional T110/255", "Adaptive" },
            DependsOnQuestion: null,
            ShowWhenAnswer: null,
            Required: true));

        // The splitting selection comes from the loaded settings, so an explicit None is kept as
        // both the current and the suggested answer.
        var splittingSelection = NuclearSplitting.Resolve(crop);
        var splittingDisplay = NuclearSplitting.DisplayName(splittingSelection);
        // This question reuses segmentationModeComparisonPath as its splitting comparison sheet,
        // and the prompt lists the options from NuclearSplitting.Choices.
        questions.Add(new SegmentationPreviewQuestion(
            "splitting-algorithm",
            "After choosing Algorithm and re-running its preview, show its four-option splitting comparison, then choose Splitting: None, Shape Watershed, Legacy Dense Intensity, or Hybrid Watershed. Shape Watershed is the default suggestion for new wizard setups. Keep None when splitting is unnecessary or breaks up real nuclei. Preserve the current choice from loaded settings, including an explicit None. Compare the final object counts for all four choices on the same field with the selected Algorithm. Legacy Dense Intensity preserves the old cleanup and split-before-post-clipping order. Hybrid Watershed uses intensity centers and shape-based boundaries after foreground clipping. Neural objects bypass splitting; this selection applies to the threshold fallback outside the neural scope. Pass splittingAlgorithm when previewing and saving. Re-run with the chosen splitter to review its comparison pane: yellow outlines mark every split child, while net change reports the additional nuclei. " + (string.IsNullOrWhiteSpace(segmentationModeComparisonPath) ? "" : "Splitting comparison: " + segmentationModeComparisonPath),
            splittingDisplay,
            splittingDisplay,
            NuclearSplitting.Choices,
            DependsOnQuestion: null,
            ShowWhenAnswer: null,
            Required: true));
        // Any positive limit is shown as a multiple of the largest nucleus; zero or a negative
        // value reads "off". For example, 20 gives "20x largest nucleus" and 2.5 gives "2.5x
        // largest nucleus".
        var adaptiveClumpText = crop.AdaptiveOtsuClumpLimit > 0
            ? crop.AdaptiveOtsuClumpLimit.ToString("0.##", CultureInfo.InvariantCulture) + "x largest nucleus"
            : "off";
        var adaptiveMultiLevelText = crop.AdaptiveOtsuMultiLevel ? "on" : "off";
        // A positive radius such as 25 reads "radius 25"; zero or less reads "off".
        var adaptiveBackgroundText = crop.AdaptiveOtsuBackgroundRadius > 0
            ? "radius " + crop.AdaptiveOtsuBackgroundRadius.ToString(CultureInfo.InvariantCulture)
            : "off";
        // One summary string serves as both the current and the suggested value, so keeping the
        // defaults leaves every listed Adaptive setting as loaded. Areas are printed as raw pixel
        // counts, matching the prompt's rule that areas stay in segmentation-grid pixels.
        var adaptiveSummary = $"Bounding Box={crop.CropSize.Width} x {crop.CropSize.Height} pixels; Min Area={crop.MinAreaPixels} pixels; Max Area={crop.MaxAreaPixels} pixels; Height/Width Ratio={formattedHeightWidthRatio}; Clump Limit={adaptiveClumpText}; Multi-Level={adaptiveMultiLevelText}; Background Subtraction={adaptiveBackgroundText}; Minimum Floor={crop.AdaptiveOtsuFloorPercent.ToString("0.##", CultureInfo.InvariantCulture)}%";
        // This question is shown only when the segmentation-mode answer is exactly "Adaptive". A
        // Traditional answer such as "Traditional T90/255" leaves it hidden.
        questions.Add(new SegmentationPreviewQuestion(
            "adaptive-defaults",
            "Are you happy with these Adaptive defaults, or do you want to change Bounding Box Size (width x height in pixels), Min Area, Max Area, Height/Width Ratio, or Clump Limit? Keep the existing area defaults unless the user changes them. Areas remain segmentation-grid pixels, never micrometers or diameters. Declumping diameter is derived automatically from the area limits. Clump Limit (default 20x the largest nucleus area) stops haze or debris clumps from being split into false nuclei while keeping bright nuclei inside them; change it with the Advanced setting 'Adaptive Otsu Clump Limit' (0 = off, else at least 2). Three more Adaptive options are in the app's Segmentation row and Advanced list and are off or at CellProfiler's value by default: Multi-Level thresholds between the background and the dim objects, so dim nuclei beside bright ones are kept (it helps dense fields with a wide brightness range; in sparse high-magnification fields it can widen outlines, so use it only when the preview misses dim nuclei); Background Subtraction removes the local background first, with Core's BS radius in segmentation-grid pixels (0 = off; use more than the largest nucleus radius; it replaces Minimum Threshold with a noise floor); and Minimum Floor (%) (default 70) is the lowest local threshold as a percent of the whole-field threshold. Set them with the Advanced settings 'Adaptive Otsu Multi-Level', 'Adaptive Otsu Background Subtraction' and 'Adaptive Otsu Minimum Floor'. Offer them only if the user wants them. Preview the result; Show Rejected marks size, shape and crop-filter rejections. Minimum Threshold (default 8 on the 0-255 scale) and Padding Budget (default 0.25) are Advanced settings; do not offer routine tuning of them. Adaptive thresholds the leveled image like Traditional, so the channel's black point and gain matter: a higher black point leaves dim debris out, a higher gain finds dimmer objects; at black point 0 and gain 1 it is CellProfiler's threshold exactly. Change only the values the user requests.",
            adaptiveSummary,
            adaptiveSummary,
            new[] { "Keep defaults", "Change settings" },
            DependsOnQuestion: "segmentation-mode",
            ShowWhenAnswer: "Adaptive",
            Required: true));
        // The default wavelength is the object-analysis wavelength resolved above, formatted with
        // invariant culture so the number text matches across locales.
        questions.Add(new SegmentationPreviewQuestion(
            "segmentation-wavelength",
            "Choose the original wavelength for segmentation/object detection. The channel currently marked Seg is suggested; the user may choose any available wavelength.",
            objectWavelength.ToString(CultureInfo.InvariantCulture),
            objectWavelength.ToString(CultureInfo.InvariantCulture),
            BuildObjectWavelengthQuestionOptions(wavelengths),
            DependsOnQuestion: null,
            ShowWhenAnswer: null,
            Required: true));

        // Traditional mode asks for the crop box and object filters together, and then asks for a
        // background-subtraction radius. In that crop question the suggestion keeps the crop width
        // and format but swaps in the default area limits. For the background answer, the current
        // value falls back to the first option without subtraction. The suggestion falls back to
        // SelectSuggestedBackgroundOption, then to the first option, and then to an empty string.
        if (!crop.AdaptiveOtsuMode)
        {
            // Crop box + object filters + output format in ONE step.
            questions.Add(new SegmentationPreviewQuestion(
                "crop-box-and-filters",
                "Now set the crop box, object filters, AND the saved-crop output format for the segmentation wavelength in one step: Crop Width, Min Area, Max Area, Max Overlap, Max Height/Width Ratio, and Output Format (PNG/JPG/TIFF). Start with Min Area 100, Max Area 2000, Max Overlap 99% (0.99), and Max Height/Width Ratio 0.25 (rejects objects more elongated than 4:1 and helps reject tray). Change them only if the preview is accepting debris, excluding real objects, or showing overlapping/elongated false positives. Max Area MUST be greater than Min Area — if Min >= Max the run silently rejects every object (empty result), so always keep Max strictly above Min.",
                CurrentValue: $"crop={crop.CropSize.Width}; min={crop.MinAreaPixels}; max={crop.MaxAreaPixels}; maxOverlap={formattedMaxOverlap}; maxHeightWidthRatio={formattedHeightWidthRatio}; format={outputFormat}",
                SuggestedValue: $"crop={crop.CropSize.Width}; min={DefaultSegmentationPreviewMinArea}; max={DefaultSegmentationPreviewMaxArea}; maxOverlap=99%; maxHeightWidthRatio=0.25 (4:1); format={outputFormat}",
                Required: true));
            // Background-subtraction radius — mirrors the cell-mask stage: compare the three
            // radii first, then apply.
            questions.Add(new SegmentationPreviewQuestion(
                "threshold-background-subtraction",
                "After choosing the object threshold, compare three local background-subtraction radii: /8 (small radius, light subtraction that trims only the immediate halo), /10 (medium, the usual balance that helps split touching objects), and /12 (large, aggressive subtraction that removes broad gradients but can erode objects). Answer NONE to skip background subtraction entirely.",
                CurrentValue: suggestedBackground?.ThresholdText ?? objectBackgroundOptions.FirstOrDefault(o => !o.BackgroundSubtraction)?.ThresholdText ?? "",
                SuggestedValue: suggestedBackground?.ThresholdText ?? SelectSuggestedBackgroundOption(objectBackgroundOptions)?.ThresholdText ?? objectBackgroundOptions.FirstOrDefault()?.ThresholdText ?? "",
                BuildBackgroundQuestionOptions(objectBackgroundOptions),
                Required: true));
        }
        else
        {
            // In Adaptive mode the filters were already covered by the adaptive-defaults question,
            // so only the crop width and output format are confirmed. The current and suggested
            // values are identical.
            questions.Add(new SegmentationPreviewQuestion(
                "crop-output",
                "Confirm the saved-crop output format. Bounding Box Size and Adaptive object filters were confirmed in the defaults step.",
                CurrentValue: $"crop={crop.CropSize.Width}; format={outputFormat}",
                SuggestedValue: $"crop={crop.CropSize.Width}; format={outputFormat}",
                Required: true));
        }

        // The current and suggested values are both built from the loaded nucleus offset and
        // units, so accepting the default keeps the saved adjustment unchanged.
        questions.Add(new SegmentationPreviewQuestion(
            "nucleus-adjustment",
            "Nucleus: keep the current setting unless the user requests a change. Choose Off, Expand, or Contract, an Amount, and Units (Pixels, µm, or %). Pass nucleusAdjustment with Operation/Amount/Units to segmentation_preview and segmentation_settings_create. Pixels use the segmentation grid; µm requires image calibration; % uses each detected nucleus's equivalent radius sqrt(area/pi). Adjustment follows detection and size filtering and precedes Collar. Contraction preserves a nonempty core. Preview any change before saving.",
            FormatMaskAdjustment(crop.Seg_Nucleus_Offset, crop.Seg_Nucleus_Units),
            FormatMaskAdjustment(crop.Seg_Nucleus_Offset, crop.Seg_Nucleus_Units),
            ["Off", "Expand", "Contract"],
            Required: true));
        // The collar offset is derived through SegmentationMaskAdjustments rather than read
        // directly. Options are numbered from 1 in list order, and each is labelled by pixels when
        // it has no Adjustment object. For example, the first option might read "1. …
        // collarMass=12.3% crop=… sheet=…", with the mass percent formatted to one decimal place.
        questions.Add(new SegmentationPreviewQuestion(
            "collar",
            "Collar: choose Off, Expand (outer ring), or Contract (inner rim removed from the primary mask), an Amount, and Units (Pixels, µm, or %). Pass collarAdjustment with Operation/Amount/Units to segmentation_preview and segmentation_settings_create; do not also pass legacy collarPixels. Keep the current setting unless changed. Nucleus adjustment runs first; % uses the adjusted nucleus's equivalent radius sqrt(area/pi), not area; µm requires calibration. Pixel comparisons include -4 px inward erosion, NONE, and 4, 6, 8, 10, or 12 px outward expansion without cell-mask or spot overlays. Re-preview the chosen values before saving.",
            FormatMaskAdjustment(
                SegmentationMaskAdjustments.CollarOffset(crop),
                crop.Seg_Collar_Units),
            FormatMaskAdjustment(
                SegmentationMaskAdjustments.CollarOffset(crop),
                crop.Seg_Collar_Units),
            collars.Select((c, i) =>
                $"{i + 1}. {(c.Adjustment == null ? FormatCollarPreviewLabel(c.CollarPixels) : FormatMaskAdjustment(c.Adjustment))} collarMass={c.CollarMassPercent:0.0}% crop={c.PreviewPath} sheet={c.ComparisonPath}").ToArray(),
            Required: true));
        // A wavelength of zero or less is shown as "No". That same value decides below whether any
        // cell-mask follow-up questions are added.
        questions.Add(new SegmentationPreviewQuestion(
            "cell-mask-wavelength",
            "Choose the PRIMARY cell-mask wavelength by abbreviation/name, or NONE. It may be the segmentation wavelength when a different threshold should define the inflated whole-cell region. A cell mask enables DISTAL/cytoplasmic spot searches. Without one, spots may still be measured in PRIMARY and COLLAR, so skip only the cell-mask threshold/rescue questions. If a cell-mask wavelength is chosen, its threshold is required.",
            crop.Cell_Mask_Wavelength > 0 ? crop.Cell_Mask_Wavelength.ToString(CultureInfo.InvariantCulture) : "No",
            crop.Cell_Mask_Wavelength > 0 ? crop.Cell_Mask_Wavelength.ToString(CultureInfo.InvariantCulture) : "No",
            BuildWavelengthQuestionOptions(wavelengths, includeNo: true),
            Required: true));

        // The follow-up questions need both a chosen cell-mask wavelength and computed threshold
        // options. If either is missing, the threshold, background and second-wavelength questions
        // are all left out.
        if (crop.Cell_Mask_Wavelength > 0 && cellMaskOptions.Count > 0)
        {
            // Each option line joins the choice number, the wavelength label, a sensitivity label,
            // the score to three decimals, a summary and the sheet and crop paths.
            questions.Add(new SegmentationPreviewQuestion(
                "cell-mask-threshold",
                $"For the selected cell-mask wavelength, choose threshold 80, 90, 100, 110, or 140 from the all-options sheet. Each choice shows the cell-mask source, the binary mask, and the green mask overlay without object crop boxes. If scores are nearly the same, prefer the smaller threshold.",
                suggestedNeural?.ThresholdText ?? "",
                suggestedNeural?.ThresholdText ?? "",
                cellMaskOptions.Select(o => $"{o.Choice}. {o.WavelengthLabel} {WavelengthSettingsBuilder.SensitivityLabel(o.Threshold)} score={o.Score:0.000} {o.Summary} sheet={o.OptionsPath} crop={o.ComparisonPath}").ToArray(),
                Required: true));

            if (cellMaskBackgroundOptions.Count > 0)
            {
                // The loaded cell-mask threshold text is matched case-insensitively against the
                // background options so the saved threshold and radius pair is proposed again.
                var suggestedCellMaskBackground = cellMaskBackgroundOptions.FirstOrDefault(o =>
                    string.Equals(o.ThresholdText, crop.Cell_Mask_Threshold, StringComparison.OrdinalIgnoreCase));
                // Both defaults fall back the same way as the object background question, with one
                // extra step: the suggested neural threshold is tried before ending at an empty
                // string.
                questions.Add(new SegmentationPreviewQuestion(
                    "cell-mask-background-subtraction",
                    "After choosing the cell-mask threshold, compare the green mask-only overlays for local background subtraction on that same threshold. Answer NONE to keep a plain threshold, or pass the selected threshold/radius (for example 80/12) to segmentation-settings-create.",
                    suggestedCellMaskBackground?.ThresholdText
                    ?? cellMaskBackgroundOptions.FirstOrDefault(o => !o.BackgroundSubtraction)?.ThresholdText
                    ?? suggestedNeural?.ThresholdText
                    ?? "",
                    suggestedCellMaskBackground?.ThresholdText
                    ?? SelectSuggestedBackgroundOption(cellMaskBackgroundOptions)?.ThresholdText
                    ?? suggestedNeural?.ThresholdText
                    ?? "",
                    BuildBackgroundQuestionOptions(cellMaskBackgroundOptions),
                    Required: true));
            }

            // The current answer is a plain "No", while the suggestion adds guidance about using
            // THEN. The options are built from the wavelengths together with the primary cell-mask
            // wavelength.
            questions.Add(new SegmentationPreviewQuestion(
                "cell-mask-second-wavelength",
                "Optional rescue channel: ask whether the user wants ONE second cell-mask wavelength. Use OR when both channels are real cell-mask signal; use THEN when the primary channel is preferred but the second channel should rescue fields/cells where coverage is missing or weak. Do not offer a third cell-mask wavelength in this wizard; that is almost always chasing edge cases rather than solving the mask problem.",
                "No",
                "No; if needed use THEN with a different cell-mask/cytoplasm wavelength",
                BuildSecondCellMaskQuestionOptions(wavelengths, crop.Cell_Mask_Wavelength),
                Required: true));
        }

        // The compartment question is added ahead of the spot row, and only when a usable cell
        // mask exists.
        if (neuralAvailable)
            questions.Add(BuildExtendedCompartmentQuestion(crop, spotTuning));

        // The current value prefers the tuning row token. Otherwise it is built from the loaded
        // spot settings, for example wavelength 3 named Lyso with areas 2 to 3200 gives "3:Lyso
        // min=2 max=3200". With no spot wavelength it is "No". The compartment list in the prompt
        // changes with neuralAvailable.
        questions.Add(new SegmentationPreviewQuestion(
            "spot-wavelength-and-size-range",
            // Puncta vs Mito must come from the USER, never from reasoning on the wavelength.
            "Choose the FIRST spot row: wavelength, Name, whether the spots are Puncta (round dots such as lysosomes, vesicles or peroxisomes) or not (networks such as mitochondria), Min/Max Area, Dense splitting, and compartments. Ask whether these are Puncta (round dots) or Mito (networks/tubules), and pass their answer as SpotType=Puncta or SpotType=Mito; never decide it from the wavelength. Puncta selects raw-count detection + reshape at both resolutions. Mito selects the existing display-leveled masks, optional DoG splitting and conditional one-pixel tracing at 40x-like resolution. Pixel metadata selects the resolution; do not ask about binning or microns. DenseSpots controls split clumps independently of SpotType. Spot search uses BinFactor=1; areas and background radii are in unbinned spot-map pixels. New rows use automatic method selection (RawCounts=true is the compatibility API flag). Puncta contrast comes from field noise or texture and is independent of display brightness. Mito uses the channel's display levels and a ThresholdScale factor on its existing MinAbove, normally 8; correctly level that channel first. Puncta background defaults to 2+8 at 40x-like pixel sizes or 4+16 at 20x-like pixel sizes; Mito defaults to 4+16 at either resolution. They default to Min/Max Area 2-3200, Dense on, Threshold ×1.0 (Auto, tuned later), and Puncta unless the name starts with Mito; pass the answer as SpotType (Puncta or Mito). Rows that already exist keep their own mode; changing SpotType alone does not migrate a legacy display-level row. Dense splitting is per row, independent of nuclear Dense mode. Then tune the row with segmentation_spot_preview, one stage at a time; stages cannot be skipped. Valid compartments are PRIMARY and COLLAR" + (neuralAvailable ? ", plus DISTAL or ALL" : "; DISTAL is unavailable without a cell mask") + ". BOUNDING (On by default for new rows; saved choices are preserved; never part of ALL) adds spots inside a cell's bounding box that no mask covers (the box minus nucleus, collar and cell mask); compare Off and On for every row, especially when the crop box is large or there is no cell mask, since that area is otherwise never searched. The name must come from the user. If NONE, skip the remaining spot questions.",
            CurrentValue: spotTuning?.RowToken
                                   ?? (crop.Spot_Detection_Wavelength > 0 ? $"{crop.Spot_Detection_Wavelength}:{crop.Spot_Name} min={crop.Spot_Min_Area} max={crop.Spot_Max_Area}" : "No"),
            SuggestedValue: spotTuning?.RowToken
                               ?? $"No; if enabled, provide Name, Puncta or not, area limits (default 2-3200), Dense splitting (default on), and compartments",
            BuildWavelengthQuestionOptions(wavelengths, includeNo: true),
            Required: true));
        // Spot tuning questions are added when a primary spot wavelength is set or any extra spot
        // channel exists. When no tuning result is supplied, they come from
        // BuildSpotTuningQuestions(crop, null, 0).
        if (crop.Spot_Detection_Wavelength > 0 || crop.Spot_Channels.Count > 0)
        {
            // The extended-compartment question is dropped here because it is placed, when
            // available, before the spot row rather than among the tuning questions.
            foreach (var question in spotTuning?.Questions ?? BuildSpotTuningQuestions(crop, null, 0))
            {
                // The compartment choice comes before tuning.
                if (question.Key != "extended-compartment")
                    questions.Add(question);
            }
            // The question about an additional spot channel comes after all tuning questions for
            // the first row. Its options are built from the wavelengths together with the primary
            // spot wavelength.
            questions.Add(BuildAdditionalSpotChannelQuestion(
                BuildAdditionalSpotQuestionOptions(wavelengths, crop.Spot_Detection_Wavelength)));
        }

        // Fill/Close Ellipses is asked only outside Adaptive mode. The current value is a short
        // label taken from the loaded flag, while each option carries extra explanatory text after
        // the label.
        if (!crop.AdaptiveOtsuMode)
        {
            questions.Add(new SegmentationPreviewQuestion(
                "fill-close-ellipses",
                "Are the segmented objects spherical or elliptical like nuclei, or elongated like tubulin? Use Fill/Close Ellipses for spherical/elliptical objects; leave it off for elongated structures.",
                crop.UseFillCloseEllipses ? "Spherical/Elliptical" : "Elongated",
                crop.UseFillCloseEllipses ? "Spherical/Elliptical" : "Elongated",
                new[] { "Spherical/Elliptical - use Fill/Close Ellipses", "Elongated - do not use Fill/Close Ellipses" },
                Required: true));
        }

        // The answer to this question gates the overrides question below, so the full Advanced
        // list stays hidden unless the answer is exactly "Yes".
        questions.Add(new SegmentationPreviewQuestion(
            "advanced-settings",
            "Are there any Advanced Settings you would like to change? This decision is a required step; ask it explicitly after the normal segmentation choices and do not infer or skip it. Do not show the full Advanced list unless the user answers Yes.",
            "No",
            "No",
            new[] { "No", "Yes" },
            Required: true));
        // The current value lists the loaded Advanced settings, and the suggestion is an
        // instruction rather than a value. This keeps any unselected setting as it is in the
        // template.
        questions.Add(new SegmentationPreviewQuestion(
            "advanced-settings-overrides",
            "The user answered Yes to Advanced Settings. Only now show the available choices and ask which values to change. Unselected values must remain exactly as they are in the template. Max Overlap and Fill/Close Ellipses were already handled in earlier required steps and should not be asked twice.",
            FormatSegmentationAdvancedSettings(crop),
            "Choose one or more overrides",
            BuildSegmentationAdvancedSettingOptions(crop),
            DependsOnQuestion: "advanced-settings",
            ShowWhenAnswer: "Yes",
            Required: true));

        // Windows gets a fixed folder under C:\Temp. Other systems use the process temp folder,
        // for example /tmp/FiveAvaloniaSegmentationSettings/SegmentationSettings.json.
        var suggestedJsonSavePath = OperatingSystem.IsWindows()
            ? @"C:\Temp\FiveAvaloniaSegmentationSettings\SegmentationSettings.json"
            : Path.Combine(Path.GetTempPath(), "FiveAvaloniaSegmentationSettings", "SegmentationSettings.json");
        // The current value is "json=" with an empty path, and the suggestion appends the temp
        // path. Both keep the same "json=" prefix for the answer format.
        questions.Add(new SegmentationPreviewQuestion(
            "json-save-path",
            "Finally, choose WHERE to save the final FiveAvalonia Segmentation settings JSON (the saved-crop output format was already chosen with the crop box in the crop-box-and-filters step). The settings creator command also returns the JSON text directly.",
            "json=",
            "json=" + suggestedJsonSavePath,
            Required: true));

        // The list is returned as the read-only interface, and the caller asks the questions in
        // the order they were added.
        return questions;
    }
}
