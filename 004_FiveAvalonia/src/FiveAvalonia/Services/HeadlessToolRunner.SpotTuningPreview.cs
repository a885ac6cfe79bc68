/*
 * Renders a step-by-step spot-detection tuning preview for one plate folder and one spot row,
 * writing images, a settings JSON and a report JSON into a new output folder.
 * PreviewSpotTuningAsync loads the settings and metadata, picks a field, and hands that image and
 * its well to BuildSpotTuningPreview. BuildSpotTuningPreview uses SpotTuningSteps to check the
 * order of the tuning stages. For each stage it renders variants that change one setting, using
 * _segmentationPreview.PreviewSpotMask. Baseline segmentation geometry is shared by every variant
 * unless the Extended flag or Bounding changes, and all geometry is disposed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner {
    /// <summary>
    /// Runs the whole preview on a worker thread. Failures such as a bad settings file, an unknown
    /// preview field or an invalid stage surface as a faulted task, not as synchronous exceptions.
    /// </summary>
    public Task<HeadlessSpotTuningResult> PreviewSpotTuningAsync(string folderPath, string settingsJsonPath,
        string? outputRoot = null, SpotTuningOptions? options = null,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default) {
        // The token is passed to Task.Run so a cancelled request never starts, and it is checked
        // again inside once the work is running.
        return Task.Run(() => {
            cancellationToken.ThrowIfCancellationRequested();
            var settingsPath = ValidateJsonFile(settingsJsonPath, "Spot preview settings JSON");
            // LoadMetadataFolders takes a collection of folders; only one is given here, so only
            // the first result is used.
            var metadata = LoadMetadataFolders([folderPath])[0];
            var leveledWavelengths = EnsureLeveledWavelengthXml(metadata);
            var suggested = DORNEVIA.Seg.Segmentation.RunSettings.Load(settingsPath);
            var template = DORNEVIA.Seg.Segmentation.CreateCropSettings(suggested);
            NormalizePreviewCropSettings(template);
            var display = ResolveSegmentationPreviewDisplayParams(metadata, suggested);
            var objectChannel = ResolveObjectAnalysisParam(display, metadata);
            // Defaults must be in place before ValidatePreviewLeveling, which reads
            // options.PreviewField.
            options ??= new SpotTuningOptions();
            ValidatePreviewLeveling(metadata, leveledWavelengths, display, objectChannel.wvIdx,
                options.PreviewField, progress, cancellationToken);

            (FIVE.VelveRia.XDCE_Image Image, FIVE.VelveRia.XDCE_ImageGroup Well)? requestedField = null;
            // An explicitly named field must exist among the candidates for the object channel; a
            // missing name throws rather than falling back to an automatic choice.
            if (!string.IsNullOrWhiteSpace(options.PreviewField)) {
                var available = GetAllPreviewCandidateFields(metadata, objectChannel.wvIdx);
                requestedField = MatchPreferredField(available, options.PreviewField);
                if (requestedField is null) {
                    throw new ArgumentException("The requested spot preview field was not found: "
                        + options.PreviewField);
                }
            }

            // With no field requested, a representative image is chosen from the crop template and
            // display settings.
            var fullField = requestedField ?? SelectRepresentativeSegmentationImage(metadata, template, display,
                objectChannel, progress, cancellationToken);
            // The folder name is the sanitized plate id plus the first 10 hex digits of a new
            // GUID, so repeated previews of one plate go to separate folders (for example
            // "Plate1_3f2a9c0d1b").
            var directory = Path.Combine(ResolveHeadlessOutputFolder(outputRoot, "SpotPreview"),
                SanitizePathPart(DerivePlateId(folderPath)) + "_" + Guid.NewGuid().ToString("N")[..10]);
            return BuildSpotTuningPreview(folderPath, suggested, template, display, fullField.Image, fullField.Well,
                directory, options, progress, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Produces every file and the result record for one preview call, on a field that has already
    /// been chosen. The requested stage must follow the order that SpotTuningSteps builds from the
    /// source args.
    /// </summary>
    internal HeadlessSpotTuningResult BuildSpotTuningPreview(string folderPath,
        DORNEVIA.Seg.Segmentation.RunSettings source, DORNEVIA.Seg.CropImageSettings template,
        FIVE.VelveRia.wvDisplayParams display, FIVE.VelveRia.XDCE_Image objectImage,
        FIVE.VelveRia.XDCE_ImageGroup well, string directory, SpotTuningOptions options,
        IProgress<string>? progress, CancellationToken cancellationToken) {
        // A null stage means "all". The value is trimmed and lower-cased, so " Growth " is
        // accepted as "growth".
        var requestedStage = (options.Stage ?? "all").Trim().ToLowerInvariant();
        var valid = requestedStage is "extended" or "bounding" or "background" or "threshold" or "min-above"
            or "growth" or "review" or "all";
        if (!valid) throw new ArgumentException("Spot preview stage must be extended, bounding, background, threshold, min-above, growth, review, or all.");

        Directory.CreateDirectory(directory);
        var warnings = new List<string>();
        // Returns the settings to tune and, via row, the spot row being tuned; any adjustment
        // messages go into warnings.
        var rowSettings = PrepareSpotTuningSettings(template, options, warnings, out var row);
        var hasCellMask = HasUsableCellMaskForSpotQuestions(rowSettings);
        // The Extended compartment needs a cell mask, whether it is asked for as the stage or
        // switched on through options.
        if ((requestedStage == "extended" || options.ExtendedEnabled == true) && !hasCellMask)
            throw new ArgumentException("An Extended compartment requires a configured cell mask. Choose the cell-mask wavelength and threshold first.");
        // The horizontal pixel calibration is used below for default background text, captions and
        // benchmark lookup.
        var pixelScale = DORNEVIA.Seg.CropImageSettings.ReadPixelCalibration(objectImage.Parent).Width;
        // A raw-count row whose threshold text gives no background radii gets this plate's default
        // background. The legacy fields are then re-synced from the rows so both views agree.
        if (row.RawCountMode && !DORNEVIA.Seg.RawSpotDetection.TryGetBackgroundRadii(row.ThresholdRaw,
            out _, out _)) {
            var defaultBackground = DORNEVIA.Seg.RawSpotDetection.DefaultBackgroundText(
                pixelScale, 1, row.Organelle);
            SetSpotTuningBackground(row, defaultBackground);
            ApplyLegacySpotFromRows(rowSettings);
            warnings.Add($"WV{row.Wavelength} had no background override, so it starts at this plate's default {defaultBackground}.");
        }
        // The stage order depends on the source args, on whether a cell mask exists, and on raw
        // versus legacy mode. A stage outside that order is refused with a message that lists the
        // valid order.
        var steps = SpotTuningSteps.Read(source.Args, hasCellMask, row.RawCountMode);
        if (requestedStage != "all" && !steps.Order.Contains(requestedStage))
            throw new ArgumentException(row.RawCountMode
                ? $"WV{row.Wavelength} is an automatic spot row (RawCounts=true); its stages are {string.Join(" > ", steps.Order)}. Separate MinAbove and growth controls belong to legacy display-level rows."
                : $"WV{row.Wavelength} is a legacy display-level spot row; its stages are {string.Join(" > ", steps.Order)}. Threshold × belongs to automatic rows.");
        // Earlier stages are checked before this stage is recorded as shown, so a refused request
        // does not mark anything as shown.
        steps.RequireEarlierStages(requestedStage, row, rowSettings);
        steps.RecordShown(requestedStage, row, rowSettings);

        // The queue is disposed when the method exits, after the geometry mats released in the
        // outer finally.
        using var queue = new DORNEVIA.ImageQueue();
        DORNEVIA.Seg.BasicSegmentatioResults? metrics = null;
        try {
            // Baseline geometry is built once and reused by each variant that leaves Extended and
            // Bounding unchanged.
            metrics = BuildSpotTuningGeometry(rowSettings, display, objectImage, well, queue);
            var (objectId, selectedBox) = ChooseSpotTuningObject(metrics, objectImage.Width_Pixels,
                objectImage.Height_Pixels, options.ObjectId, options.ExcludeObjectIds);
            // A box whose edge reaches any FOV border is still used, but a warning is added
            // because its crop is clipped.
            if (selectedBox is { } box && (box.Left <= 0 || box.Top <= 0
                || box.Right >= objectImage.Width_Pixels || box.Bottom >= objectImage.Height_Pixels))
                warnings.Add("The selected object touches the FOV boundary; its crop is clipped. Choose another ObjectId or field to review a complete cell.");
            // With no box, the crop images are skipped and stage sheets fall back to the whole
            // FOV.
            if (selectedBox is null)
                warnings.Add(options.ExcludeObjectIds?.Count > 0
                    ? "No other representative complete-object crop is available in this FOV under the current segmentation settings. Choose another FOV."
                    : "No representative complete-object crop is available in this FOV under the current segmentation settings. Choose another FOV.");

            // The baseline renders the current settings. Original is the source panel and Fourth
            // is the rendered spot overlay, and both are required.
            var baseline = _segmentationPreview.PreviewSpotMask(rowSettings, display, objectImage, well, queue,
                row.Wavelength, metrics, showCrop: true);
            // If either image is missing, the preview report text becomes the exception message.
            if (baseline.Original == null || baseline.Fourth == null) throw new InvalidOperationException(baseline.Report);
            var fovPath = WriteSpotTuningImage(Path.Combine(directory, "unbinned_fov.png"), baseline.Original);
            var cropPath = selectedBox is null ? null
                : WriteSpotTuningImage(Path.Combine(directory, "representative_object.png"), baseline.Original,
                    selectedBox);
            var previewPath = WriteSpotTuningImage(Path.Combine(directory, "current_preview.png"),
                baseline.Fourth);
            var settingsPath = Path.Combine(directory, "spot-preview-settings.json");
            // The saved settings carry steps.ToArgs(), so the record of shown stages travels with
            // the JSON used for the next call.
            SaveSuggestedSegmentationSettings(source, rowSettings, display, settingsPath, null, steps.ToArgs());

            var comparisons = new List<SpotTuningComparison>();
            // Review has no variants, so it is skipped. When one stage is requested, only that
            // stage is rendered.
            foreach (var stage in steps.Order) {
                if (stage == "review") continue;
                if (requestedStage != "all" && requestedStage != stage) continue;
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"WV{row.Wavelength}: comparing {stage} on {objectImage.WellLabel}/FOV {objectImage.FOV}, object {objectId?.ToString() ?? "none"}.");
                var values = new List<string>();
                // Each stage gets its own list of candidate values. Extended and bounding fall
                // through to a plain Off/On pair.
                if (stage == "background") {
                    values.AddRange(SpotBackgroundPairs);
                } else if (stage == "min-above") {
                    foreach (var value in SpotMinAboveExamples) values.Add(value.ToString(CultureInfo.InvariantCulture));
                } else if (stage == "growth") {
                    foreach (var value in SpotGrowthExamples) values.Add(value.ToString(CultureInfo.InvariantCulture));
                } else if (stage == "threshold") {
                    foreach (var value in DORNEVIA.Seg.RawSpotDetection.WizardThresholdScales)
                        values.Add(DORNEVIA.Seg.RawSpotDetection.FormatThresholdScale(value));
                } else {
                    values.AddRange(["Off", "On"]);
                }
                // The Extended comparison is written for the whole FOV; other stages are cropped
                // to the selected box when there is one.
                var cropForStage = stage == "extended" ? null : selectedBox;
                var choices = new List<SpotTuningChoice>();
                var panels = new List<(string Caption, FIVE.RaftCal.Primitives.ImageBuffer Image)>
                    { ("Source", baseline.Original) };
                foreach (var value in values) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each value starts from a fresh clone of the tuned settings, so each variant
                    // differs from the baseline in exactly one setting. The row lookup assumes the
                    // wavelength is present in the clone.
                    var candidate = CloneSpotTuningSettings(rowSettings);
                    var stageRow = FindSpotTuningRow(candidate, row.Wavelength)!;
                    if (stage == "background") SetSpotTuningBackground(stageRow, value);
                    else if (stage == "min-above") stageRow.SpotMinAbove = int.Parse(value, CultureInfo.InvariantCulture);
                    else if (stage == "growth") stageRow.MaxSeedGrowth = int.Parse(value, CultureInfo.InvariantCulture);
                    else if (stage == "threshold") stageRow.RawThresholdScale = double.Parse(value, CultureInfo.InvariantCulture);
                    else if (stage == "bounding") stageRow.SpotCompartments = WithBounding(stageRow.SpotCompartments, value == "On");
                    // Only the shared Extended Boolean differs in this comparison.
                    else candidate.Extended_Enabled = value == "On";
                    // Re-syncs the legacy spot fields after the row edit, as is done for the
                    // default background above.
                    ApplyLegacySpotFromRows(candidate);
                    DORNEVIA.Seg.BasicSegmentatioResults? variantMetrics = null;
                    try {
                        // Geometry is rebuilt only when Extended or any Bounding scope differs
                        // from the baseline. Otherwise the shared baseline metrics are reused and
                        // variantMetrics stays null.
                        if (candidate.Extended_Enabled != rowSettings.Extended_Enabled
                            || DORNEVIA.Seg.SpotCompartmentScopes.AnyBounding(candidate)
                                != DORNEVIA.Seg.SpotCompartmentScopes.AnyBounding(rowSettings))
                            variantMetrics = BuildSpotTuningGeometry(candidate, display, objectImage, well, queue);
                        var preview = _segmentationPreview.PreviewSpotMask(candidate, display, objectImage,
                            well, queue, row.Wavelength, variantMetrics ?? metrics, showCrop: true);
                        // Only Fourth is needed from variants; the source panel comes from the
                        // baseline.
                        if (preview.Fourth == null) throw new InvalidOperationException(preview.Report);
                        // The file is named from the stage and value text, for example
                        // "growth_3.png"; the crop is applied when cropForStage is set.
                        var cropPreview = WriteSpotTuningImage(
                            Path.Combine(directory, $"{stage}_{value}.png"), preview.Fourth, cropForStage);
                        // Preserve the whole-FOV companion whenever the sheet itself is drawn as a close object panel.
                        var fovForStage = cropForStage is null ? cropPreview
                            : WriteSpotTuningImage(
                                Path.Combine(directory, $"{stage}_{value}_fov.png"), preview.Fourth);
                        // Only one value can be marked as suggested: scale 1 for threshold, or the
                        // default background for background. That default is the plate-scaled text
                        // for raw rows and NewRowSpotBackground for legacy rows. Other stages
                        // never suggest a value.
                        var recommended = stage == "threshold"
                            ? value == DORNEVIA.Seg.RawSpotDetection.FormatThresholdScale(1)
                            : stage == "background" && value == (row.RawCountMode
                                ? DORNEVIA.Seg.RawSpotDetection.DefaultBackgroundText(
                                    pixelScale, 1, row.Organelle)
                                : DORNEVIA.Seg.ChannelThreshold.NewRowSpotBackground);
                        // Benchmark scores are looked up only for background and threshold stages,
                        // and the lookup may still find none.
                        var metric = (stage == "background" || stage == "threshold")
                            ? SpotDetectionBenchmark.Find(candidate, stageRow, pixelScale) : null;
                        choices.Add(new SpotTuningChoice(value, stageRow.ToToken(),
                            stageRow.EffectiveSpotMinAbove, stageRow.EffectiveMaxSeedGrowth,
                            stageRow.DenseSpots, candidate.Extended_Enabled, candidate.FormatExtendedReach(), candidate.Extended_Units,
                            preview.FilteredObjectCount, preview.Report, cropPreview, fovForStage, recommended, metric,
                            HasBounding(stageRow)));
                        // Example captions: growth 3 gives "3 px", background "a+b" gives "Fine a
                        // + broad b", and bounding On with 1234 spots gives "Bounding on (1,234
                        // spots)".
                        var caption = stage == "growth" ? $"{value} px"
                            : stage == "background" ? $"Fine {value.Replace("+", " + broad ")}"
                            : stage == "threshold" ? ThresholdScaleLabel(stageRow.RawThresholdScale)
                            : stage == "bounding" ? $"Bounding {value.ToLowerInvariant()} ({preview.FilteredObjectCount:N0} spots)" : value;
                        if (recommended) caption += " (suggested)";
                        // Raw rows on background or threshold with no matching benchmark get an
                        // explicit note instead of blank score lines.
                        if (metric != null) caption += $"\n{metric.ReferenceText}\n{metric.ScoreText}";
                        else if (row.RawCountMode && (stage == "background" || stage == "threshold"))
                            caption += "\nNo matching FIW152 reference";
                        panels.Add((caption, preview.Fourth));
                    } finally {
                        // Each variant's own geometry is released right after use, even when
                        // rendering throws; the shared baseline metrics are left alone.
                        DisposeBasicSegmentationMats(variantMetrics);
                    }
                }
                // The sheet lists Source first, then one panel per value in the same order as the
                // choices list.
                var (comparisonPath, overviewPath, cropViewPath) = WriteSpotTuningComparisonViews(
                    directory, stage, panels, selectedBox,
                    $"WV{row.Wavelength} | {stage} | {SpotPreviewLegend}",
                    $"{SpotRowSettingsText(row, pixelScale)} | Extended {(rowSettings.Extended_Enabled ? "on" : "off")} (only {stage} varies)");
                // The reference-score note is attached only where scores can appear: raw rows on
                // background or threshold.
                comparisons.Add(new SpotTuningComparison(stage, comparisonPath, choices,
                    overviewPath, cropViewPath,
                    row.RawCountMode && (stage == "background" || stage == "threshold")
                        ? "FIW152 raw-seed reference scores, before outline refinement: P = precision, R = recall. These are not scores for the recovered outlines or the Mito mask method. These scores describe annotated benchmark crops, not the current plate. Puncta references use lysosomes. Scores require the tested background/factor, Bin 1, area 2-3200 and Dense on; other settings have no matching reference." : null));
            }
            // Without a cell mask, the compartments that need one are reported as unavailable.
            if (!hasCellMask)
                warnings.Add("Extended and Distal are unavailable until a cell mask is configured; Primary, Collar and Bounding remain available.");
            warnings.Add(SpotMethodText(row, pixelScale));
            warnings.Add("Accepted spot counts measure compartment coverage and detections, not outline accuracy. Inspect missed ends, extra surrounding signal, and incorrect splits or merges in the close crop; reference precision, recall and F1 do not measure recovered shapes.");
            warnings.Add("Each comparison changes one setting on the same field and object. The top row shows the whole FOV; the bottom row shows the selected crop when available. Re-render the next stage after accepting a choice. Counts describe the whole FOV for the selected row before channel combinations. Individual FOV images retain native resolution; comparison sheets are resized for display.");
            var reviewImage = previewPath;
            // Review builds a two-panel sheet, baseline source against current settings, using the
            // same crop box.
            if (requestedStage == "review")
                // Final review also needs both projections: the close crop can hide partial detections elsewhere in the FOV.
                (reviewImage, _, _) = WriteSpotTuningComparisonViews(directory, "review",
                    [("Source", baseline.Original), ("Selected settings", baseline.Fourth)], selectedBox,
                    $"WV{row.Wavelength} | review | {SpotPreviewLegend}",
                    $"{SpotRowSettingsText(row, pixelScale)} | Extended {(rowSettings.Extended_Enabled ? "on" : "off")}");

            // The main display image is the unbinned FOV for "all", the first comparison sheet for
            // a single variant stage, or the review sheet when no comparison was made.
            var result = new HeadlessSpotTuningResult(folderPath, objectImage.WellLabel ?? "",
                    objectImage.FOV, objectImage.TimeSeriesOrder, row.Wavelength,
                    objectId, selectedBox, settingsPath, row.ToToken(), 1,
                    row.EffectiveSpotMinAbove, row.EffectiveMaxSeedGrowth, row.DenseSpots,
                    fovPath, cropPath, previewPath, comparisons, [],
                    requestedStage == "all" ? fovPath : comparisons.Count > 0 ? comparisons[0].DisplayImage : reviewImage,
                    "Show the unbinned FOV and representative object first. Ask about Extended, then this row's Bounding, before tuning spots. Every comparison and final review shows the whole FOV above the same close object crop, with matching columns. Show both views with each question so network coverage and individual spot detail can be judged together. FullFovDisplayImage and CropDisplayImage are separate sheets when more space is needed; FullFovPreviewPath preserves each variant at native resolution. Wait for the answer, then use SettingsJson and the same field/ObjectId to render the next stage with the accepted override. After the row is approved, ask spot-additional-channels: Yes repeats tuning for another row while preserving completed rows and the shared Extended choice; No returns to the remaining segmentation-wizard questions. Stage=all compares the current baseline; later sheets must be re-rendered after changing earlier settings.",
                    warnings) {
                RawCounts = row.RawCountMode,
                ThresholdScale = row.RawCountMode ? DORNEVIA.Seg.RawSpotDetection.ResolveThresholdScale(row.RawThresholdScale) : null,
                SpotType = SpotTypeName(row.Organelle),
                DetectionMethod = SpotMethodText(row, pixelScale),
                DisplayLevelsAffectDetection = !row.RawCountMode || row.Organelle == DORNEVIA.Seg.SpotOrganelle.Puncta,
                Bounding = HasBounding(row),
                Compartments = DORNEVIA.Seg.SpotCompartmentScopes.ToToken(
                    DORNEVIA.Seg.SpotCompartmentScopes.Effective(row.SpotCompartments))
            };
            // Questions are built from the tuned settings and the result just assembled, then
            // filtered to the requested stage.
            var baseQuestions = BuildSpotTuningQuestions(rowSettings, result, pixelScale);
            var questions = new List<SegmentationPreviewQuestion>();
            // Question keys differ from stage names for extended and background; every other stage
            // maps to "spot-" plus its name, for example "growth" gives "spot-growth".
            var stagePrefix = requestedStage switch {
                "extended" => "extended-compartment",
                "background" => "spot-background-subtraction",
                _ => "spot-" + requestedStage
            };
            foreach (var question in baseQuestions)
                if (requestedStage == "all" || question.Key == stagePrefix)
                    questions.Add(question);
            // Review adds its own confirmation question plus the question about tuning another
            // spot channel.
            if (requestedStage == "review") {
                questions.Add(new SegmentationPreviewQuestion("spot-review", $"Review this spot row across the whole FOV and the selected crop with all accepted choices before saving or tuning another row. {result.DetectionMethod} Confirm compartments {result.Compartments}, Bounding {(result.Bounding ? "On" : "Off")}, and shared Extended {(rowSettings.Extended_Enabled ? "On" : "Off")}. Inspect outline extent and incorrect splits or merges as well as missed or extra detections; counting F1 is not outline accuracy. Yellow is detected, translucent red is rejected, and green is added growth.", row.ToToken(), row.ToToken(), [reviewImage]));
                questions.Add(BuildAdditionalSpotChannelQuestion());
            }
            // The next stage is worked out after this stage was recorded as shown, so it points
            // past the current one.
            var nextStage = steps.NextStage(row, rowSettings);
            // The with-expression makes a copy of the record holding the filtered questions and an
            // extended presentation hint.
            result = result with { Questions = questions, NextStage = nextStage,
                PresentationHint = result.PresentationHint + $" Stages are enforced in order ({string.Join(" > ", steps.Order)}); a stage is refused until every earlier one has been shown with the current choices. Next: {nextStage}." };
            // The report is written last, so the file matches the returned result, questions and
            // next stage included.
            File.WriteAllText(Path.Combine(directory, "spot-preview-report.json"),
                JsonSerializer.Serialize(result, HeadlessJsonOptions));
            return result;
        } finally {
            // Releases the baseline geometry on success and on any exception, including
            // cancellation inside the loop.
            DisposeBasicSegmentationMats(metrics);
        }
    }
}
