/*
 * Two jobs are handled here: building the question list for a segmentation spot-tuning preview,
 * and running the headless TimePoint ROI wizard. BuildSpotTuningQuestions picks the spot row that
 * matches the preview's wavelength and orders its questions to follow the Stage chain the prompts
 * name, either background then threshold or background, min-above and growth. RunTimePointWizard
 * checks and normalizes the options and loads or creates a TimePointDefinition. It then finds,
 * edits or previews ROIs, renders a preview for one field, and saves the definition into a fresh
 * job folder. Inspect and measure return early with their own results, and run ends by measuring.
 */
using System.Globalization;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using CommunityToolkit.HighPerformance;
using FIVE;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using DORNEVIA.Seg;
using static DORNEVIA.Seg.Segmentation;
using Region = FIVE.VelveRia.TimeRegions.TimeRegion;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Questions come back in display order. The cell-mask question is added first when a usable
    /// mask exists, then the FOV question, then Bounding when a spot row matched, then either the
    /// raw-count pair or the three non-raw questions.
    /// </summary>
    static IReadOnlyList<SegmentationPreviewQuestion> BuildSpotTuningQuestions(CropImageSettings crop,
        HeadlessSpotTuningResult? preview, double pixelWidthUm = 0)
    {
        // Added word for word to the raw-mode background and threshold prompts, so the
        // seed-detection reference scores there always carry their conditions.
        const string referenceNote = "FIW152 raw-seed reference scores, before outline refinement: P = precision, R = recall. These are not scores for the recovered outlines or the Mito mask method. These scores describe annotated benchmark crops, not the current plate. Puncta references use lysosomes. Scores require the tested background/factor, Bin 1, area 2-3200 and Dense on; other settings have no matching reference.";

        // Invariant culture keeps the option text the same on every locale, so it can match choice
        // values in the comparisons.
        static string[] Values(int[] values)
            => values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray();

        // Joins the values with a serial comma. For {1, 2, 3} it gives "1, 2" + "," + " and 3" =
        // "1, 2, and 3". For {4, 8} there is no extra comma, giving "4 and 8". One value stands
        // alone, and an empty array gives "".
        static string JoinChoices(int[] values)
        {
            var text = Values(values);
            if (text.Length >= 2)
                return string.Join(", ", text[..^1]) + (text.Length > 2 ? "," : "") + " and " + text[^1];
            return string.Join("", text);
        }

        // Builds one option string per value. Each one is tagged with the comparison image for the
        // stage and, where a comparison choice has the same value, with "suggested" and that
        // choice's benchmark reference and score text. For example, "On" becomes "On;
        // comparison=<image>; suggested".
        string[] Options(string stage, string[] values)
        {
            // With no preview there are no comparisons, so every option carries only the
            // placeholder instruction.
            var comparisons = preview?.Comparisons ?? Array.Empty<SpotTuningComparison>();
            // Until a preview has run for this stage, the option points the user to the preview
            // call instead of an image.
            string comparison = "Run segmentation_spot_preview Stage=" + stage;
            foreach (var candidate in comparisons)
                if (candidate.Stage == stage)
                {
                    comparison = candidate.DisplayImage;
                    // The first comparison for the stage supplies the image, even if later ones
                    // match too.
                    break;
                }
            var result = new string[values.Length];
            for (int index = 0; index < values.Length; index++)
            {
                result[index] = values[index] + "; comparison=" + comparison;
                // Every comparison for the stage is scanned again. A value that matches in more
                // than one of them gets its tags appended once per match.
                foreach (var candidate in comparisons)
                {
                    if (candidate.Stage != stage)
                        continue;
                    foreach (var choice in candidate.Choices)
                    {
                        if (choice.Value != values[index])
                            continue;
                        if (choice.Suggested)
                            result[index] += "; suggested";
                        if (choice.Benchmark is { } benchmark)
                            result[index] += "; " + benchmark.ReferenceText + "; " + benchmark.ScoreText;
                    }
                }
            }
            return result;
        }

        ChannelThreshold? row = null;
        // Without spot channels, row stays null. The Bounding and raw-count questions are then
        // skipped, and the crop-level background and the fallbacks below are used.
        if (crop.Spot_Channels is { Count: > 0 })
            row = FindSpotTuningRow(crop, preview?.Wavelength);
        string background = row?.ThresholdRaw ?? crop.Spot_Detection_Threshold_Raw;
        // 8 and 0 are the same new-row defaults that the min-above and growth prompts give as
        // suggestions.
        int minAbove = row?.EffectiveSpotMinAbove ?? 8;
        int growth = row?.EffectiveMaxSeedGrowth ?? 0;
        // Unlike JoinChoices, this always places ", and" before the last background pair.
        string backgroundChoices = string.Join(", ", SpotBackgroundPairs[..^1]) + ", and " + SpotBackgroundPairs[^1];

        var questions = new List<SegmentationPreviewQuestion>();
        if (HasUsableCellMaskForSpotQuestions(crop))
            questions.Add(BuildExtendedCompartmentQuestion(crop, preview));
        // Added even with no preview. The answer text is then empty, and the path options read
        // just "FOV=" and "Object=", because concatenating null adds nothing.
        questions.Add(new SegmentationPreviewQuestion("spot-unbinned-fov",
            "Review the unbinned spot wavelength FOV, then confirm the representative SegObject. Keep this field and ObjectId for all comparisons; choose another if it is unrepresentative. To request the next generally representative crop, add rejected ObjectIds to ExcludeObjectIds and omit ObjectId. If no complete crop remains, report that and offer another FOV. Spot areas, background radii, and growth are in unbinned spot-map pixels. Yellow: detected seed; translucent red: rejected; green: added growth.",
            preview == null ? "" : $"{preview.Well}/{preview.Fov}; object={preview.ObjectId}",
            "Review FOV, then object",
            new[] { "FOV=" + preview?.UnbinnedFovPath, "Object=" + preview?.RepresentativeObjectPath },
            null, null, true));

        if (row is not null)
        {
            // The row's current Bounding state serves as both the current and the suggested
            // answer, so an existing choice is kept by default.
            string bounding = HasBounding(row) ? "On" : "Off";
            questions.Add(new SegmentationPreviewQuestion("spot-bounding",
                $"Compare Bounding Off and On across the whole FOV and the same SegObject crop. Bounding keeps spots inside a cell's bounding (crop) box that no mask covers, the box minus the nucleus, collar and cell mask, instead of dropping them. Off shows them rejected in translucent red; On accepts them in yellow. They are reported as that cell's Bounding spots (count, total area, mean intensity) and as SegSpots rows with SPOT COMPARTMENT = Bounding; when boxes overlap, the nearest nucleus gets the spot. It matters most with large crop boxes (this plate's box is {crop.CropSize.Width}x{crop.CropSize.Height} px) or without a cell mask, where much of the box is otherwise never searched. It works with or without a cell mask and is never part of ALL. New rows start On; saved rows keep their existing choice. Choose Off or On for this row, then re-run segmentation_spot_preview with Bounding set to the answer (true/false) and Stage=background.",
                bounding, bounding, Options("bounding", new[] { "Off", "On" }), null, null, true));
        }

        // Raw-count rows get only background and threshold questions and return early, so MinAbove
        // and growth are never offered for them.
        if (row is not null && row.RawCountMode)
        {
            // The preset is used only to label the plate as 40x-like or 20x-like in the prompt.
            RawSpotPreset preset = RawSpotDetection.ResolvePreset(pixelWidthUm, 1, row.Organelle, row.RawThresholdScale);
            string defaultBackground = RawSpotDetection.DefaultBackgroundText(pixelWidthUm, 1, row.Organelle);
            string resolution = preset.HighResolution ? "40x-like" : "20x-like";
            questions.Add(new SegmentationPreviewQuestion("spot-background-subtraction",
                $"Compare fine + broad background subtraction {backgroundChoices} across the whole FOV and the same SegObject crop. Choose the fine+broad pair; an exact pair, a single radius, or 0/Off is also allowed. {SpotMethodText(row, pixelWidthUm)} Split clumps remains an independent choice. With background subtraction off, puncta use the raw cutoff and Mito uses its display threshold; {defaultBackground} is the suggested default for this {resolution} plate. Compare available reference precision, recall and F1 alongside the images, and inspect outline extent and splits separately. {referenceNote} Keep the current Threshold factor fixed for this comparison; new rows start at ×1.0 (Auto). Re-run segmentation_spot_preview with Background set to the answer and Stage=threshold before judging the next step.",
                background, defaultBackground, Options("background", SpotBackgroundPairs), null, null, true));

            // The scales are formatted once and reused for both the prompt and the options, so the
            // two agree. If they were 0.5, 1.0 and 2.0, the prompt would read "×0.5, ×1.0, and
            // ×2.0".
            var scales = new string[RawSpotDetection.WizardThresholdScales.Length];
            for (int index = 0; index < scales.Length; index++)
                scales[index] = RawSpotDetection.FormatThresholdScale(RawSpotDetection.WizardThresholdScales[index]);
            // Puncta and Mito scale different cutoffs, so the note explains what the factor
            // actually moves for this row's organelle.
            string scaleNote = row.Organelle == SpotOrganelle.Puncta
                ? "For Puncta this factor scales the cutoff derived from field noise or texture; display levels do not affect detection."
                : $"For Mito this factor scales this row's saved MinAbove ({row.EffectiveSpotMinAbove} display units at ×1.0), independent of nuclear MinAbove. Keep the channel's display levels fixed. With background Off, the foreground uses the fixed display threshold, so these factors do not change that foreground cutoff.";
            // The current answer is the row's resolved scale, and the suggested answer is always
            // 1.0, matching the prompt's "Suggest ×1.0 (Auto)".
            questions.Add(new SegmentationPreviewQuestion("spot-threshold",
                $"Compare Threshold ×{string.Join(", ×", scales[..^1])}, and ×{scales[^1]} across the whole FOV and the same SegObject crop using the chosen background pair. Suggest ×1.0 (Auto). {scaleNote} Outline recovery is automatic; do not offer a separate MinAbove or growth control for automatic rows. Lower thresholds can favor recall at the cost of more false positives; higher thresholds can favor precision at the cost of missed spots. Show available reference precision, recall and F1 for the three choices, clearly identified as seed-detection references. Do not invent scores when no matching reference exists. The user may favor extra detections for downstream filtering. {referenceNote} Any factor from 0.1 to 10 may be set on request. Re-run with ThresholdScale set to the answer and Stage=review before tuning the next spot row.",
                RawSpotDetection.FormatThresholdScale(RawSpotDetection.ResolveThresholdScale(row.RawThresholdScale)),
                RawSpotDetection.FormatThresholdScale(1.0),
                Options("threshold", scales), null, null, true));
            return questions;
        }

        // In the non-raw path, the three questions are added in the Stage order that each prompt
        // asks to re-run: min-above after background, growth after min-above, then review.
        questions.Add(new SegmentationPreviewQuestion("spot-background-subtraction",
            "Compare fine + broad background subtraction " + backgroundChoices + " across the whole FOV and the same SegObject crop. Choose the fine+broad pair; an exact pair, a single radius, or 0/Off is also allowed. Keep the absolute threshold fixed (new rows start at 10, Sensitivity 0; MinAbove sets the contrast next). Re-run segmentation_spot_preview with Background set to the answer and Stage=min-above before judging the next step.",
            background, ChannelThreshold.NewRowSpotBackground, Options("background", SpotBackgroundPairs), null, null, true));
        // The current MinAbove is the row's effective value, or 8 without a row, and 8 is always
        // suggested.
        questions.Add(new SegmentationPreviewQuestion("spot-min-above",
            "Compare MinAbove " + JoinChoices(SpotMinAboveExamples) + " across the whole FOV and the same SegObject crop using the chosen background pair. New rows default to 8. This is this spot row's contrast above background, independent of nuclear MinAbove. Re-run with MinAbove set to the answer and Stage=growth before continuing.",
            minAbove.ToString(CultureInfo.InvariantCulture), 8.ToString(CultureInfo.InvariantCulture),
            Options("min-above", Values(SpotMinAboveExamples)), null, null, true));
        // Growth defaults to 0 both as the fallback current value and as the suggestion.
        questions.Add(new SegmentationPreviewQuestion("spot-growth",
            "Compare growth caps " + JoinChoices(SpotGrowthExamples) + " px across the whole FOV and the same SegObject crop using the chosen background pair and MinAbove. Green is only the added footprint; yellow is the detected seed and translucent red is rejected. Growth happens only inside crop boxes (Primary, Collar, Distal), never in Extended, so neurite spots far from a soma do not grow. The default is 0 (off); growth is for unusual cells, such as a too-tight footprint around the soma. More than 2 px is a special case: set MaxGrowth explicitly only when asked. Choose MaxGrowth for this row. Preserve DenseSpots as chosen for this row. Re-run Stage=review with the accepted value before tuning the next spot row.",
            growth.ToString(CultureInfo.InvariantCulture), 0.ToString(CultureInfo.InvariantCulture),
            Options("growth", Values(SpotGrowthExamples)), null, null, true));
        return questions;
    }

    /// <summary>Run the mask wizard on a worker thread; the UI remains responsive.</summary>
    public Task<object> RunTimePointWizardAsync(string folderPath, TimePointWizardOptions options,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run<object>(() => RunTimePointWizard(folderPath, options, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// This is the single entry point for every TimePoint operation. It returns the inspect result,
    /// the measure result, or an anonymous summary that points to the saved definition and preview.
    /// </summary>
    static object RunTimePointWizard(string folderPath, TimePointWizardOptions options,
        IProgress<string>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The folder is made absolute here so that the comparison against the definition's plate
        // folder below uses absolute paths on both sides.
        var folder = Path.GetFullPath(folderPath);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException(folder);

        progress?.Report("Reading plate metadata...");
        var plate = new INCELL_Folder(folder, null);
        // The operation is trimmed and lowercased, so "Find" or " RUN " are accepted.
        string operation = options.Operation.Trim().ToLowerInvariant();
        // Inspect needs only the plate, so it returns before any option checks or definition
        // loading.
        if (operation == "inspect")
            return InspectTimePoints(plate, token);
        if (operation != "find" && operation != "draw" && operation != "edit"
            && operation != "configure" && operation != "preview" && operation != "measure"
            && operation != "run" && operation != "clear" && operation != "remove")
            throw new ArgumentException("TimePoint operation must be inspect, find, configure, preview, measure, run (find then measure), clear (Clear Well), draw, remove or edit.");
        // Run is find followed by measure, so both operations go through the mask-finding branch.
        bool findsMasks = operation == "find" || operation == "run";
        bool edits = (operation is "clear" or "draw" or "remove" or "edit");

        // A MaxParallel of 0 means an automatic CPU budget, as the progress message reports.
        int parallelism = TimeRegionBatch.ResolveParallelism(options.MaxParallel);
        if (options.PrefetchParallelism < 0)
            throw new ArgumentOutOfRangeException(nameof(options.PrefetchParallelism));
        // Null is allowed and is treated as 0 when rendering and in the result.
        if (options.RotateDegrees is not (null or 0 or 90 or 180 or 270))
            throw new ArgumentException("RotateDegrees must be 0, 90, 180 or 270.");
        progress?.Report($"TimePoints: up to {parallelism} frames in flight " +
            $"({(options.MaxParallel == 0 ? "automatic CPU budget" : "explicit limit")}).");
        // Only find, run and draw may start from an empty definition. Every other operation works
        // on an existing one.
        if (!findsMasks && operation != "draw"
            && string.IsNullOrWhiteSpace(options.DefinitionJson))
            throw new ArgumentException("Provide DefinitionJson from Find, the GUI export, or a saved ROI_Metadata.json.");

        var definition = string.IsNullOrWhiteSpace(options.DefinitionJson)
            ? new TimePointDefinition()
            : TimePointDefinition.Load(options.DefinitionJson);
        // Trailing separators are trimmed on both sides, and case is ignored only on Windows, so
        // the same plate given two ways is not rejected.
        if (!string.IsNullOrWhiteSpace(definition.PlateFolder)
            && !string.Equals(Path.GetFullPath(definition.PlateFolder).TrimEnd('\\', '/'),
                folder.TrimEnd('\\', '/'), OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("This ROI definition belongs to a different plate. Create masks for this plate; FOV alignment is not assumed.");
        // The definition is re-pointed at this folder, so the saved copy always names the plate it
        // was checked against.
        definition.PlateFolder = folder;
        if (options.SettingsJson != null)
            definition.SettingsJson = Path.GetFullPath(options.SettingsJson);
        if (options.CollarPercent is double collar)
            definition.CollarPercent = options.CollarPercent.Value;
        // Clearing happens before the merge below. For example, Clear with MinimumSizePixels=50
        // gives limits (50, null, false).
        if (options.ClearSizeOverrides)
            definition.SizeLimits = new TimeRegionSizeLimits(null, null, false);
        // Each limit given in the options replaces the stored one, and an omitted limit keeps it.
        definition.SizeLimits = new TimeRegionSizeLimits(options.MinimumSizePixels ?? definition.SizeLimits.MinimumSizePixels,
            options.MaximumSizePixels ?? definition.SizeLimits.MaximumSizePixels,
            options.SubtractBackground ?? definition.SizeLimits.SubtractBackground);
        ApplyTimePointDriftOptions(definition.Drift, options);
        // Validation runs after every override is applied, so the merged values are what get
        // checked.
        definition.Validate();
        ValidateTimePointFields(plate, definition.Regions);
        RunSettings? settings = null;
        if (!string.IsNullOrWhiteSpace(definition.SettingsJson))
            settings = RunSettings.Load(definition.SettingsJson);
        // Settings are required for find and run, and for measure or preview only when drift is
        // enabled.
        if ((findsMasks || (definition.Drift.Enabled
            && (operation is "measure" or "preview"))) && settings is null)
            throw new ArgumentException("Find and drift correction need SettingsJson with the selected Seg channel and display levels.");
        // For finding, only the chosen channel keeps ObjectAnalysis on, compared by reference. If
        // no channel matches, every channel is switched off.
        if (options.Wavelength is int chosenWavelength && settings != null)
        {
            var chosenChannel = TimePointObjectChannel(settings, options.Wavelength);
            if (findsMasks)
                foreach (var channel in settings.WavelengthInfo.List)
                    channel.ObjectAnalysis = ReferenceEquals(channel, chosenChannel);
        }
        // Measure returns before any edit, job folder or preview work.
        if (operation == "measure")
            return MeasureTimePointDefinition(plate, definition, settings!, options, progress, token);

        string? editSummary = null;
        XDCE_Image? single = null;
        if (edits)
        {
            // Without a matching channel, the 1-based Wavelength becomes a 0-based index. For
            // example, Wavelength 3 gives 2, and no Wavelength gives 0.
            var editChannel = TimePointObjectChannel(settings!, options.Wavelength);
            var updated = ApplyTimePointEdit(plate, definition, options, operation,
                editChannel?.wvIdx ?? (options.Wavelength ?? 1) - 1);
            single = updated.Item1;
            editSummary = updated.Item2;
            // The edit may have changed regions, so the definition is validated again before it is
            // used.
            definition.Validate();
            progress?.Report(editSummary);
        }
        string outFolder = options.OutputFolder ?? Path.Combine(Path.GetTempPath(),
            "FiveAvaloniaTimePoints");
        // A new GUID, written as 32 hex digits without dashes, gives each call its own job folder,
        // so earlier outputs are never overwritten.
        string job = Guid.NewGuid().ToString("N");
        string jobFolder = Path.Combine(outFolder, job);
        // Run always measures and returns inside the find branch, so it never needs a job folder
        // or a settings copy.
        if (operation != "run")
            Directory.CreateDirectory(jobFolder);
        // The settings are copied beside the definition, and SettingsJson is re-pointed to the
        // copy, so the saved ROI_Definition.json refers to settings stored with it.
        if (settings != null && operation != "run")
        {
            definition.SettingsJson = Path.Combine(jobFolder, "segmentation-settings.json");
            settings.Save(definition.SettingsJson);
        }

        string? preview = null;
        XDCE_Image? first = null;
        wvDisplayParam? objectChannel = null;
        if (findsMasks)
        {
            // Spaces are removed and the text lowercased, so "Per Well" is accepted. Without
            // FindScope, the scope follows the inputs: no Well gives globally, a Well without Fov
            // gives perwell, and both give field.
            var requestedScope = options.FindScope?.Replace(" ", "").ToLowerInvariant()
                ?? (options.Well == null ? "globally"
                    : (options.Fov == null ? "perwell" : "field"));
            if (requestedScope != "globally" && requestedScope != "perwell" && requestedScope != "field")
                throw new ArgumentException("FindScope must be Globally, PerWell or Field.");
            if (requestedScope == "globally" && (options.Well != null || options.Fov != null))
                throw new ArgumentException("Globally processes every well; omit Well and Fov, or choose PerWell/Field.");
            if (requestedScope != "globally" && string.IsNullOrWhiteSpace(options.Well))
                throw new ArgumentException("PerWell and Field require Well from inspect.");
            if (requestedScope == "field" && options.Fov == null)
                throw new ArgumentException("Field requires the zero-based Fov from inspect.");
            if (requestedScope == "perwell" && options.Fov != null)
                throw new ArgumentException("PerWell processes all fields; omit Fov or choose Field.");
            string? wellLabel = null;
            // The well label is taken from the first image of the resolved well. For globally it
            // stays null and is passed on as null.
            if (requestedScope != "globally")
                foreach (var image in ResolveTimePointWell(plate, options.Well).Images)
                {
                    wellLabel = image.WellLabel;
                    break;
                }
            objectChannel = TimePointObjectChannel(settings!, options.Wavelength);
            var segmentationSettings = TimeRegionMasks.FindSettings(
                Segmentation.CreateCropSettings(settings!), definition.SizeLimits, objectChannel!);
            progress?.Report($"Find Masks settings (SettingsJson): " +
                $"{TimeRegionMasks.DescribeAlgorithm(segmentationSettings, objectChannel!)}; " +
                $"Min/Max Area {segmentationSettings.MinAreaPixels}/{segmentationSettings.MaxAreaPixels} at bin " +
                $"{segmentationSettings.SegDI_BinFactor}; clump limit {segmentationSettings.AdaptiveOtsuClumpLimit}; " +
                (definition.SizeLimits.SubtractBackground
                    ? "Subtract Background splits touching objects." : "no background subtraction."));
            // Batch progress is flattened to text so it reaches the same string progress sink.
            var findProgress = new ActionProgress<TimeRegionBatchProgress>(p => progress?.Report(p.ToString()));
            // A field index is passed only for the field scope. Perwell and globally scan every
            // field.
            int? findFov = requestedScope == "field" ? options.Fov : null;
            IReadOnlyList<TimeRegionFoundField> detected;
            if (definition.SizeLimits.SubtractBackground)
            {
                // This path also returns the background radius and the number of split objects,
                // which only the report below uses.
                var (scanned, radius, split) = TimeRegionMasks.FindPlateWithBackground(plate,
                    objectChannel!.wvIdx, segmentationSettings, settings!.WavelengthInfo, wellLabel,
                    findProgress, token, parallelism, findFov);
                detected = scanned;
                // A radius of 0 is reported as having no objects to size the background from.
                progress?.Report(radius > 0
                    ? $"Subtract Background split {split:N0} object(s) into touching cells (background radius {radius} px at bin {segmentationSettings.SegDI_BinFactor}, {1.5:0.#}x the objects' median radius)."
                    : "Subtract Background: no objects to size the background from.");
            }
            else
                detected = TimeRegionMasks.FindPlate(plate, objectChannel!.wvIdx,
                    segmentationSettings, settings!.WavelengthInfo, wellLabel, findProgress, token,
                    null, parallelism, findFov, "Finding masks");
            // Finding nothing is an error, because later steps index detected[0].
            if (detected.Count == 0)
                throw new InvalidDataException("The selected scope has no images of the Seg channel.");
            // Replace only the previous Found set; drawn and edited ROIs remain.
            progress?.Report("Updating found ROIs...");
            var found = TimeRegionMasks.PlanReplacement(detected, definition.Regions, 1, token);
            // Old found ROIs are removed before the new ones are added, so none of the new ROIs
            // can be removed by mistake.
            foreach (var old in found.Item1) definition.Regions.Remove(old);
            definition.Regions.AddRange(found.Item2);
            progress?.Report($"Replaced {found.Item1.Count:N0} found ROIs; added {found.Item2.Count:N0} ROIs across {detected.Count:N0} fields. Drawn, edited and older ROIs kept.");
            // The first detected field is the one previewed.
            first = detected[0].Image;
            // Run measures the updated definition in memory and returns without saving a
            // definition or rendering a preview.
            if (operation == "run")
                return MeasureTimePointDefinition(plate, definition, settings!, options, progress, token);
        }
        else if (operation == "preview")
        {
            // A preview needs one field, because masks are specific to each field.
            if (string.IsNullOrWhiteSpace(options.Well) || options.Fov == null)
                throw new ArgumentException("Choose Well and Fov from inspect; masks are specific to each field.");
            var well = ResolveTimePointWell(plate, options.Well);
            objectChannel = TimePointObjectChannel(settings!, options.Wavelength);
            int channelIndex = objectChannel?.wvIdx ?? (options.Wavelength ?? 1) - 1;
            XDCE_Image? pick = null;
            // Picks the matching field and channel image. When a Timepoint is given, only that
            // timepoint matches; otherwise the image with the lowest TimeSeriesOrder wins.
            foreach (XDCE_Image image in well.Images)
                if (image.FOV == options.Fov && image.wavelength == channelIndex
                    && (operation != "preview" || options.Timepoint == null
                        || image.TimeSeriesOrder == options.Timepoint)
                    && (pick == null || image.TimeSeriesOrder < pick.TimeSeriesOrder))
                    pick = image;
            if (pick == null)
                throw new InvalidDataException("The selected field/timepoint/channel has no image.");
            first = pick;
        }
        else if (edits)
        {
            // Edits preview the image that the edit returned.
            first = single;
            objectChannel = TimePointObjectChannel(settings!, options.Wavelength);
        }
        if (first != null)
        {
            // The preview gets a reduced definition holding only the regions on the previewed well
            // and field. It shares drift, collar and size limits with the full definition.
            var previewDefinition = new TimePointDefinition
            {
                Drift = definition.Drift,
                CollarPercent = definition.CollarPercent,
                SizeLimits = definition.SizeLimits
            };
            foreach (Region region in definition.Regions)
                if (region.WellLabel == first.WellLabel && region.Fov == first.FOV)
                    previewDefinition.Regions.Add(region);
            IReadOnlyDictionary<string, TimeRegionFieldDrift>? previewDrift = null;
            // Drift is computed only for preview. Find and edit render their masks without drift.
            if (operation == "preview")
            {
                previewDrift = ComputeTimePointDrift(plate, previewDefinition, settings!,
                    progress, token, parallelism);
            }
            preview = Path.Combine(jobFolder, "preview.png");
            // The rotation applies only to the rendered PNG, with a default of 0.
            RenderTimePointPreview(first, objectChannel!, previewDefinition, previewDrift,
                preview, options.RotateDegrees ?? 0);
        }

        // Cancellation is checked once more before anything is written to the job folder.
        token.ThrowIfCancellationRequested();
        string definitionPath = Path.Combine(jobFolder, "ROI_Definition.json");
        // The full definition is saved, not the reduced preview copy, so later calls that receive
        // this path see every ROI.
        definition.Save(definitionPath);
        // DefinitionJson in the summary is the path to feed back into the next draw, edit, remove,
        // clear, configure or measure call. FirstFrame is null when nothing was previewed.
        return new
        {
            DefinitionJson = definitionPath,
            PreviewPng = preview,
            RegionCount = definition.Regions.Count,
            Edit = editSummary,
            FirstFrame = first == null ? null : new
            { first.WellLabel, first.FOV, first.TimeSeriesOrder },
            RotateDegrees = options.RotateDegrees ?? 0,
            Parallelism = parallelism,
            CollarPercent = definition.CollarPercent,
            SizeLimits = definition.SizeLimits,
            Drift = definition.Drift.Enabled ? definition.Drift.Scope.ToString() : "None",
            Next = new[] {
                "Show the preview; refine the ROIs with draw, edit, remove or clear (pass the returned DefinitionJson each time), or import it into Five for drawing and review.",
                "Configure collar (0–20%, default 0) and drift (None or PerWell for shared motion; no duration-based Hybrid recommendation).",
                "Measure the accepted definition. ROI IDs identify reference masks; this does not track changing cell identities."
            }
        };
    }
}
