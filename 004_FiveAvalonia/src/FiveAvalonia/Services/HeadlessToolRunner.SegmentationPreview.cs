/*
 * Builds a segmentation preview for one plate folder and writes images, suggested settings and a
 * JSON report into a new timestamped output folder. It loads crop settings from a settings file,
 * applies and validates the caller's overrides, and picks a representative field. It then scores
 * threshold candidates on that field and selects a suggested threshold. With the selected
 * parameters it renders comparison panels for algorithms, splitting methods, thresholds,
 * backgrounds, collars, cell masks and spots. Each answer is gathered into one result record,
 * which is serialized next to the images and returned. All preview renders share one image queue,
 * which is disposed in a finally block.
 */
using FIVE.Geometry;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Every nullable override falls back to the value in the loaded settings when null, so the
    /// settings file at settingsPath is the baseline and each argument only replaces what it names.
    /// The method runs synchronously and checks the cancellation token between the heavier steps;
    /// it throws ArgumentException for an out-of-range adaptive radius.
    /// </summary>
    private HeadlessSegmentationPreviewFolderResult BuildSegmentationPreview(
        INCELL_Folder folder,
        string settingsPath,
        string? outputRootOverride,
        string? objectThresholdOverride,
        int? objectWavelengthOverride,
        int? cropWidthOverride,
        int? minAreaOverride,
        int? maxAreaOverride,
        double? maxOverlapOverride,
        double? maxHeightWidthRatioOverride,
        int? collarPixelsOverride,
        int? cellMaskWavelengthOverride,
        string? cellMaskThresholdOverride,
        float? minimumForegroundAboveBackgroundOverride,
        int? spotWavelengthOverride,
        string? spotNameOverride,
        int? spotMinAreaOverride,
        int? spotMaxAreaOverride,
        string? spotThresholdOverride,
        string? segmentationModelOverride,
        string? segmentationModelMetadataOverride,
        string? preferredFieldOverride,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        string? segmentationModeOverride = null,
        int? adaptiveBackgroundOverride = null,
        string? splittingAlgorithmOverride = null,
        SegmentationMaskAdjustmentOptions? nucleusAdjustment = null,
        SegmentationMaskAdjustmentOptions? collarAdjustment = null,
        WavelengthDisplayOptions? wavelengthDisplay = null,
        SegmentationAdvancedSettingsOptions? advancedSettings = null,
        bool? fillCloseEllipses = null)
    {
        // Checks for cancellation before any settings are loaded or folders created, so a run that
        // is already cancelled writes nothing to disk.
        cancellationToken.ThrowIfCancellationRequested();

        // The run settings loaded here are kept for the whole method: they seed the crop settings,
        // the display parameters, the wavelength notes, the suggested-settings file and the spot
        // tuning.
        var runSettings = DORNEVIA.Seg.Segmentation.RunSettings.Load(settingsPath);
        var crop = DORNEVIA.Seg.Segmentation.CreateCropSettings(runSettings);
        NormalizePreviewCropSettings(crop);
        // Object overrides are checked against the normalized crop before any of them are copied
        // into the scoring crop further down.
        ValidateSegmentationObjectOverrides(
            crop,
            cropWidthOverride,
            minAreaOverride,
            maxAreaOverride,
            maxOverlapOverride,
            maxHeightWidthRatioOverride);
        // Nucleus and collar adjustments, plus the collar pixel override, are applied to crop
        // first so the validation in the next block sees the adjusted values.
        ApplyMaskAdjustmentOptions(crop, nucleusAdjustment, collarAdjustment, collarPixelsOverride);
        {
            // The pixel calibration is read from the folder's XDCE data, and mask adjustments are
            // checked against that physical scale; the inner braces keep these two locals out of
            // the rest of the method.
            var (umPerPixel, frameWidthPx) =
                DORNEVIA.Seg.CropImageSettings.ReadPixelCalibration(folder?.XDCE);
            DORNEVIA.Seg.SegmentationMaskAdjustments.Validate(crop, umPerPixel, frameWidthPx, true);
        }

        // A null override passes this check because the property pattern does not match null.
        // Values from 0 to 500 are accepted, for example 500, while 501 or -1 throw.
        if (adaptiveBackgroundOverride is < 0 or > 500)
        {
            throw new ArgumentException(
                "The Adaptive background-subtraction radius must be 0 (off) up to 500 segmentation-grid pixels.",
                nameof(adaptiveBackgroundOverride));
        }

        ApplyCreatorSegmentationModel(crop, segmentationModelOverride, segmentationModelMetadataOverride);
        ApplyCreatorSegmentationMode(crop, segmentationModeOverride);
        ApplyCreatorSegmentationAdvancedOptions(crop, advancedSettings);
        // When fillCloseEllipses is null, the value loaded from the settings file is kept.
        crop.UseFillCloseEllipses = fillCloseEllipses ?? crop.UseFillCloseEllipses;
        // The splitting algorithm changes only when a text override is given; its text is parsed
        // by NuclearSplitting.Parse.
        if (splittingAlgorithmOverride is not null)
        {
            crop.SplittingAlgorithm = NuclearSplitting.Parse(splittingAlgorithmOverride);
        }

        // The returned wavelength modes are passed into the leveling validation below.
        var savedWavelengthModes = EnsureLeveledWavelengthXml(folder);
        // This flag is set on the HybridCache type itself, and this method does not reset it
        // afterwards.
        HybridCache.DecodedDiskCacheEnabled = true;
        // The plate id comes from the folder's full path, then from its PlateID, then from the
        // literal "Plate" when both are null.
        var plateId = DerivePlateId(folder.FullPath ?? folder.PlateID ?? "Plate");
        var outputRoot = ResolveHeadlessOutputFolder(outputRootOverride, "SegmentationPreview");
        // The yyyyMMdd_HHmmss local-time suffix gives repeated runs on the same plate separate
        // output folders, as long as they start in different seconds.
        var plateFolder = Path.Combine(outputRoot, SanitizePathPart(plateId) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(plateFolder);

        var displayParams = ResolveSegmentationPreviewDisplayParams(folder, runSettings);
        ApplyWavelengthDisplayOptions(displayParams, wavelengthDisplay);
        // The object analysis parameter is resolved from the display parameters and can then be
        // replaced by the wavelength override. Its wvIdx selects the object channel everywhere
        // below.
        var objectParam = ResolveObjectAnalysisParam(displayParams, folder);
        objectParam = ApplyObjectAnalysisWavelength(displayParams, objectWavelengthOverride, objectParam);
        NormalizePreviewWavelengthChoices(crop, displayParams, folder);
        // Leveling is checked against the saved wavelength modes for the object channel before any
        // scoring work begins.
        ValidatePreviewLeveling(
            folder,
            savedWavelengthModes,
            displayParams,
            objectParam.wvIdx,
            preferredFieldOverride,
            progress,
            cancellationToken);
        var wavelengthNotes = ResolvePreviewWavelengthNotes(folder, runSettings, displayParams);
        var wavelengthOptions = BuildPreviewWavelengthOptions(displayParams, wavelengthNotes);
        // The override or the configured width is raised to at least 1 pixel. A zero or negative
        // value therefore becomes 1.
        var rawCropWidth = Math.Max(1, cropWidthOverride ?? crop.CropSize.Width);
        var cropWidth = rawCropWidth <= 0 ? DefaultSegmentationPreviewCropWidth : rawCropWidth;
        var minArea = minAreaOverride ?? crop.MinAreaPixels;
        var maxArea = maxAreaOverride ?? crop.MaxAreaPixels;
        // Overrides are written into a copy so that crop keeps the normalized, validated settings
        // from the file.
        var scoringCrop = CloneCropSettings(crop);
        // An explicit width override makes the crop square, for example width 64 gives a 64×64
        // crop. Otherwise the configured height is kept, raised to at least 1.
        var cropHeight = cropWidthOverride.HasValue ? cropWidth : Math.Max(1, crop.CropSize.Height);
        scoringCrop.CropSize = new FIVE.Geometry.Size(cropWidth, cropHeight);
        scoringCrop.MinAreaPixels = minArea;
        scoringCrop.MaxAreaPixels = maxArea;
        if (maxOverlapOverride.HasValue)
        {
            // The overlap override is clamped to the fraction range 0 to 1, so 1.4 becomes 1 and
            // -0.2 becomes 0.
            scoringCrop.MaxOverlapAllowed = (float)Math.Clamp(maxOverlapOverride.Value, 0d, 1d);
        }
        if (maxHeightWidthRatioOverride.HasValue)
        {
            // The height/width ratio is clamped to the range 0.001 to 1, so 2.5 becomes 1 and 0
            // becomes 0.001.
            scoringCrop.Height_Width_Ratio = (float)Math.Clamp(maxHeightWidthRatioOverride.Value, 0.001d, 1d);
        }
        ApplyOptionalPreviewFeatureOverrides(
            scoringCrop,
            cellMaskWavelengthOverride,
            cellMaskThresholdOverride,
            minimumForegroundAboveBackgroundOverride,
            spotWavelengthOverride,
            spotNameOverride,
            spotMinAreaOverride,
            spotMaxAreaOverride,
            spotThresholdOverride);

        // Candidate fields are scored with the fully overridden scoringCrop. The same list later
        // feeds the field options, the cell-mask options and the feature examples.
        var featureCandidates = EvaluatePreviewFeatureCandidates(
            folder,
            scoringCrop,
            displayParams,
            objectParam,
            progress,
            cancellationToken);
        var representativeCandidate = SelectRepresentativeFromCandidates(featureCandidates);
        // A requested field is looked up first among the sampled candidates. If it is missing
        // there, it is looked up among all fields for the object channel and scored on demand.
        if (!string.IsNullOrWhiteSpace(preferredFieldOverride))
        {
            var requested = MatchPreferredField(featureCandidates, preferredFieldOverride);
            if (requested is null)
            {
                var imageGroup = MatchPreferredField(
                    GetAllPreviewCandidateFields(folder, objectParam.wvIdx),
                    preferredFieldOverride);
                if (imageGroup.HasValue)
                {
                    try
                    {
                        requested = EvaluateFeatureCandidate(
                            scoringCrop,
                            displayParams,
                            objectParam,
                            imageGroup.Value.Image,
                            imageGroup.Value.ImageGroup);
                        if (requested is not null)
                        {
                            // A new list is built, rather than adding to the existing one, so the
                            // requested field joins the field options and later steps alongside
                            // the sampled candidates.
                            var augmented = new List<SegmentationFeatureCandidate>(featureCandidates.Count + 1);
                            augmented.AddRange(featureCandidates);
                            augmented.Add(requested);
                            featureCandidates = augmented;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A scoring failure is only reported; requested stays null, so the
                        // auto-selected field is used.
                        progress?.Report($"{plateId}: requested preview field '{preferredFieldOverride}' could not be scored: {ex.Message}");
                    }
                }
            }
            if (requested is not null)
            {
                representativeCandidate = requested;
                progress?.Report($"{plateId}: using requested preview field {requested.Image.WellLabel}, FOV {requested.Image.FOV}.");
            }
            else
            {
                progress?.Report(plateId + ": requested preview field '" + preferredFieldOverride + "' is not among the sampled fields; using the auto-selected field.");
            }
        }
        // When no candidate could be chosen, the representative image and well come from a
        // separate selection pass over the folder.
        var representative = representativeCandidate is not null
            ? (representativeCandidate.Image, representativeCandidate.Well)
            : SelectRepresentativeSegmentationImage(
                folder,
                scoringCrop,
                displayParams,
                objectParam,
                progress,
                cancellationToken);
        // Field choices are ordered by final object count, highest first, and the representative
        // is flagged by reference identity, so only the exact chosen candidate instance is marked.
        IReadOnlyList<SegmentationPreviewFieldOption> fieldOptions = featureCandidates
            .OrderByDescending(c => c.FinalObjects)
            .Select(c => new SegmentationPreviewFieldOption(
                c.Image.WellLabel ?? "",
                c.Image.FOV,
                c.Image.TimeSeriesOrder,
                c.FinalObjects,
                ReferenceEquals(c, representativeCandidate)))
            .ToList();
        progress?.Report($"{plateId}: representative field {representative.Image.WellLabel}, FOV {representative.Image.FOV}, T{representative.Image.TimeSeriesOrder:D3}.");

        var sourceThreshold = NormalizeThreshold(objectParam.Threshold);
        // Adaptive Otsu mode scores only the threshold configured on the object channel. Other
        // modes score the fixed preview threshold choices.
        var thresholdChoices = scoringCrop.AdaptiveOtsuMode
            ? (IReadOnlyList<int>)new[] { sourceThreshold }
            : BuildPreviewThresholdChoices();
        var thresholdOverride = NormalizePreviewThresholdOverride(objectThresholdOverride);
        // A requested threshold of 0 means there is no override; otherwise the leading number is
        // taken from the override text.
        var requestedThreshold = thresholdOverride is null
            ? 0
            : ExtractLeadingThreshold(thresholdOverride);
        progress?.Report($"{plateId}: scoring {thresholdChoices.Count} threshold candidate(s)...");
        // Scoring runs in parallel, but AsOrdered keeps the results in the same order as
        // thresholdChoices, and the cancellation token stops the query.
        var scores = thresholdChoices
            .AsParallel()
            .AsOrdered()
            .WithCancellation(cancellationToken)
            .WithDegreeOfParallelism(GetPreviewScoringDegreeOfParallelism())
            .Select(threshold => EvaluateThresholdScore(
                scoringCrop,
                displayParams,
                objectParam,
                representative.Image,
                representative.Well,
                threshold))
            .ToArray();
        var scored = ApplyThresholdStabilityScore(scores);
        // The stability-scored results are matched back to the threshold choices in order; a
        // choice with no scored entry is dropped.
        var representativeScores = thresholdChoices
            .Select(t => scored.FirstOrDefault(s => s.Threshold == t))
            .Where(s => s is not null)
            .Cast<SegmentationPreviewThresholdScore>()
            .ToList();
        // When no score survives the matching, the configured source threshold is scored directly.
        // This keeps the list non-empty, so the [0] index below always has an element.
        if (representativeScores.Count == 0)
        {
            representativeScores.Add(EvaluateThresholdScore(
                scoringCrop,
                displayParams,
                objectParam,
                representative.Image,
                representative.Well,
                sourceThreshold));
        }

        // A positive requested threshold wins. Otherwise the selector's pick is used, and if it
        // returns null the first score is used.
        var suggestedThreshold = requestedThreshold > 0
            ? requestedThreshold
            : SelectSuggestedThresholdScore(representativeScores)?.Threshold ?? representativeScores[0].Threshold;
        // An override string is kept exactly as typed. Otherwise the text is built from the raw
        // threshold and the suggested number.
        var selectedThresholdText = thresholdOverride
            ?? BuildThresholdText(objectParam.Threshold_Raw, suggestedThreshold);
        if (progress is not null)
        {
            progress.Report(scoringCrop.AdaptiveOtsuMode
                ? $"{plateId}: Adaptive automatic threshold; minimum intensity floor "
                    + SegmentationUtils.GetMinimumThreshold(scoringCrop).ToString("0.#####", CultureInfo.InvariantCulture)
                    + " /255 (Advanced)."
                : $"{plateId}: {(thresholdOverride is null ? "suggested" : "selected")} threshold {selectedThresholdText}; "
                + $"fixed choices {string.Join(", ", representativeScores.Select(s => s.Threshold.ToString(CultureInfo.InvariantCulture)))}.");
        }
        // The selected threshold goes into a copy, so displayParams keeps the original thresholds
        // for the per-candidate renders below. selectedObjectParam is then read back from that
        // copy.
        var selectedParams = CloneDisplayParams(displayParams);
        SetObjectThreshold(selectedParams, objectParam.wvIdx, selectedThresholdText);
        var selectedObjectParam = selectedParams.List.First(p => p.wvIdx == objectParam.wvIdx);

        var suggestedCrop = CloneCropSettings(scoringCrop);
        var suggestedSettingsPath = Path.Combine(plateFolder, "suggested-settings.json");
        // The suggested settings are written before any preview rendering. The spot tuning step
        // below may overwrite this file.
        SaveSuggestedSegmentationSettings(runSettings, suggestedCrop, selectedParams, suggestedSettingsPath, DORNEVIA.Seg.Segmentation.CreateChannelLabels(folder.InCell_Wavelength_Notes));

        // One queue is shared by every PreviewSegmentation call in this block, and the finally
        // clause disposes it on return, exception or cancellation.
        var queue = new ImageQueue();
        try
        {
            var preview = _segmentationPreview.PreviewSegmentation(suggestedCrop, selectedParams, representative.Image, representative.Well, queue);
            // Besides the crop rectangle, the out values give the total object crop count and the
            // number that are full-size. These counts are used only for the edge-exclusion
            // message.
            var representativeCropRectangle = GetRepresentativeCropRectangle(
                suggestedCrop,
                selectedParams,
                objectParam,
                representative.Image,
                representative.Well,
                suggestedThreshold,
                out var representativeCropCount,
                out var representativeFullSizeCount);
            if (progress is not null)
            {
                // The edge-clipped count is the total minus the full-size count, with a floor of
                // 0. For example, 40 crops with 33 full-size gives 7 excluded.
                progress.Report($"Edge-exclusion ({representative.Image.WellLabel}/s{representative.Image.FOV}): {representativeFullSizeCount} "
                    + $"of {representativeCropCount} object crops are full-size; {Math.Max(0, representativeCropCount - representativeFullSizeCount)} edge-clipped crop(s) excluded from the wizard's crop choice.");
            }
            var imageSet = WritePreviewImageSet(plateFolder, "suggested", preview, representativeCropRectangle);

            // Algorithm panels show the thresholded buffer over the whole frame with no overlay,
            // and each label carries the filtered object count.
            var algorithmPanels = new List<(string Label, ImageBuffer Buffer, IReadOnlyList<DrawCommand>? Overlay)>();
            foreach (var algorithm in BuildAlgorithmPreviewCandidates(suggestedCrop, selectedParams, objectParam.wvIdx))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = _segmentationPreview.PreviewSegmentation(algorithm.Settings, algorithm.DisplayParams, representative.Image, representative.Well, queue);
                var label = $"{algorithm.Label} n={result.FilteredObjectCount}";
                algorithmPanels.Add((label, result.Thresholded, null));
                progress?.Report($"Algorithm comparison, splitting None ({representative.Image.WellLabel}/s{representative.Image.FOV}): {label}");
            }
            // Each panel is at least 480 pixels wide, or wider if the minimum comparison panel
            // width constant is larger.
            var algorithmComparisonPath = WritePreviewCropComparison(
                Path.Combine(plateFolder, "algorithm_comparison.png"),
                algorithmPanels,
                new RectangleF(0, 0, representative.Image.Width_Pixels, representative.Image.Height_Pixels),
                representative.Image.Width_Pixels,
                representative.Image.Height_Pixels,
                Math.Max(480, MinimumSegmentationPreviewComparisonPanelWidth));
            imageSet = imageSet with { AlgorithmComparisonPath = algorithmComparisonPath };

            var splittingPanels = new List<(string Label, ImageBuffer Buffer, IReadOnlyList<DrawCommand>? Overlay)>();
            // Each splitting choice renders an object-only copy of the suggested crop. The
            // dense-nuclei and watershed flags are set to match the parsed algorithm, so only
            // LegacyDense turns on dense mode and only ShapeWatershed turns on watershed.
            foreach (var splitter in NuclearSplitting.Choices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var splitCrop = BuildObjectOnlyCrop(suggestedCrop);
                splitCrop.SplittingAlgorithm = NuclearSplitting.Parse(splitter);
                splitCrop.DenseNucleiMode = splitCrop.SplittingAlgorithm == NuclearSplittingAlgorithm.LegacyDense;
                splitCrop.Run_Watershed = splitCrop.SplittingAlgorithm == NuclearSplittingAlgorithm.ShapeWatershed;
                var result = _segmentationPreview.PreviewSegmentation(
                    splitCrop, selectedParams, representative.Image, representative.Well, queue);
                var label = $"{splitter} n={result.FilteredObjectCount}";
                var panelCommands = new List<DrawCommand>();
                // Text draw commands are removed so that only shape overlays remain on the
                // splitting panels; a null command list counts as empty.
                foreach (var command in result.FourthCommands ?? Array.Empty<DrawCommand>())
                {
                    if (command is not DrawText) panelCommands.Add(command);
                }
                splittingPanels.Add((label, result.Fourth, panelCommands));
                if (progress is not null)
                    progress.Report($"Splitting comparison ({ResolveCreatorSegmentationMode(splitCrop)}, {representative.Image.WellLabel}/s{representative.Image.FOV}): {label}");
            }
            var splittingComparisonPath = WritePreviewCropComparison(
                Path.Combine(plateFolder, "splitting_comparison.png"),
                splittingPanels,
                new RectangleF(0, 0, representative.Image.Width_Pixels, representative.Image.Height_Pixels),
                representative.Image.Width_Pixels,
                representative.Image.Height_Pixels,
                Math.Max(480, MinimumSegmentationPreviewComparisonPanelWidth));
            imageSet = imageSet with { SegmentationModeComparisonPath = splittingComparisonPath };

            // The adaptive option comparison exists only in adaptive Otsu mode. Elsewhere it stays
            // null, and no adaptive questions are inserted.
            var adaptiveComparison = suggestedCrop.AdaptiveOtsuMode
                ? BuildAdaptiveOptionComparison(
                    plateFolder,
                    suggestedCrop,
                    selectedParams,
                    representative.Image,
                    representative.Well,
                    folder,
                    adaptiveBackgroundOverride,
                    queue, progress, cancellationToken)
                : null;

            var thresholdScores = new List<SegmentationPreviewThresholdScore>(representativeScores.Count);
            var topCropPanels = new List<(string Label, ImageBuffer Buffer, IReadOnlyList<DrawCommand>? Overlay)>();
            // This object-only crop is built once and reused for every threshold render and for
            // the background options.
            var firstThresholdCrop = BuildObjectOnlyCrop(suggestedCrop);
            foreach (var candidateScore in representativeScores)
            {
                // In adaptive mode each score is passed through unchanged, with no crop image,
                // because only the single source threshold was scored.
                if (suggestedCrop.AdaptiveOtsuMode)
                {
                    thresholdScores.Add(candidateScore);
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                var candidateParams = CloneDisplayParams(displayParams);
                SetObjectThreshold(candidateParams, objectParam.wvIdx, candidateScore.ThresholdText);
                var candidateResult = _segmentationPreview.PreviewSegmentation(
                    firstThresholdCrop, candidateParams, representative.Image, representative.Well, queue);
                // The threshold is zero-padded to three digits in the file name, so threshold 7
                // gives threshold_007_crop.png.
                var cropOnlyPath = WritePreviewCrop(
                    Path.Combine(plateFolder, $"threshold_{candidateScore.Threshold:000}_crop.png"),
                    candidateResult.Thresholded,
                    null,
                    representativeCropRectangle,
                    $"{WavelengthSettingsBuilder.SensitivityLabel(candidateScore.Threshold)}, Score {candidateScore.Score:0.000}",
                    representative.Image.Width_Pixels,
                    representative.Image.Height_Pixels);
                // The with expression copies the score record, clearing the contact sheet path and
                // pointing to the crop image.
                thresholdScores.Add(candidateScore with
                {
                    ContactSheetPath = "",
                    CropPath = cropOnlyPath
                });
                topCropPanels.Add((
                    $"{WavelengthSettingsBuilder.SensitivityLabel(candidateScore.Threshold)}  Score {candidateScore.Score:0.000}",
                    candidateResult.Thresholded,
                    null));
            }
            var topCropsPath = WritePreviewCropComparison(
                Path.Combine(plateFolder, "top_threshold_crops.png"),
                topCropPanels,
                representativeCropRectangle,
                representative.Image.Width_Pixels,
                representative.Image.Height_Pixels,
                MinimumSegmentationPreviewComparisonPanelWidth);
            // When no top-crops image comes back (null), the representative crop path from the
            // first image set is kept.
            imageSet = imageSet with
            {
                RepresentativeCropPath = topCropsPath ?? imageSet.RepresentativeCropPath
            };

            // In adaptive mode there are no background options, so an empty array is used.
            var backgroundOptions = suggestedCrop.AdaptiveOtsuMode
                ? Array.Empty<SegmentationPreviewBackgroundOption>()
                : BuildObjectThresholdBackgroundOptions(
                    plateFolder,
                    firstThresholdCrop,
                    displayParams,
                    objectParam,
                    representativeScores,
                    suggestedThreshold,
                    representative.Image,
                    representative.Well,
                    representativeCropRectangle,
                    queue,
                    cancellationToken);
            var collarOptions = BuildCollarOptions(
                plateFolder,
                suggestedCrop,
                selectedParams,
                selectedObjectParam,
                representative.Image,
                representative.Well,
                representativeCropRectangle,
                queue,
                cancellationToken);
            var cellMaskOptions = BuildCellMaskThresholdOptions(
                folder,
                plateFolder,
                suggestedCrop,
                selectedParams,
                selectedObjectParam,
                featureCandidates,
                wavelengthOptions,
                queue,
                progress,
                cancellationToken,
                out var localBackgroundOptions);
            var cellMaskVisualization = WriteCellMaskVisualization(
                plateFolder, suggestedCrop, selectedParams, representativeCandidate, featureCandidates, queue, cancellationToken);
            // Spot options and spot background options stay empty here. Spot results come only
            // through spotTuning.
            IReadOnlyList<SegmentationPreviewParameterOption> spotOptions = Array.Empty<SegmentationPreviewParameterOption>();
            IReadOnlyList<SegmentationPreviewBackgroundOption> spotBackgroundOptions = Array.Empty<SegmentationPreviewBackgroundOption>();
            HeadlessSpotTuningResult? spotTuning = null;
            // Spot tuning runs when a spot detection wavelength is set or at least one spot
            // channel is configured.
            if (suggestedCrop.Spot_Detection_Wavelength > 0 || suggestedCrop.Spot_Channels.Count > 0)
            {
                spotTuning = BuildSpotTuningPreview(
                    folder.FullPath ?? "",
                    runSettings,
                    suggestedCrop,
                    selectedParams,
                    representative.Image,
                    representative.Well,
                    Path.Combine(plateFolder, "spot_tuning"),
                    new SpotTuningOptions(
                        Wavelength: spotWavelengthOverride > 0 ? spotWavelengthOverride : null,
                        Stage: "all",
                        MinArea: spotMinAreaOverride,
                        MaxArea: spotMaxAreaOverride),
                    progress,
                    cancellationToken);
                // The settings produced by spot tuning replace the suggested-settings file written
                // earlier, so the report's suggested path points to them.
                File.Copy(spotTuning.SettingsJson, suggestedSettingsPath, overwrite: true);
            }
            // The collar width used is the option closest to the crop's configured collar. OrderBy
            // is stable, so on a tie the earlier option wins: options 4, 8, 12 with 10 configured
            // give 8. With no options, the configured value is used.
            var featureExamples = BuildFeatureExamples(
                folder,
                plateFolder,
                suggestedCrop,
                selectedParams,
                selectedObjectParam,
                featureCandidates,
                collarOptions.OrderBy(c => Math.Abs(c.CollarPixels - suggestedCrop.Seg_Collar_Pixels)).FirstOrDefault()?.CollarPixels ?? suggestedCrop.Seg_Collar_Pixels,
                progress,
                cancellationToken);
            var questions = BuildSegmentationPreviewQuestions(
                suggestedCrop,
                thresholdScores,
                suggestedThreshold,
                selectedThresholdText,
                backgroundOptions,
                collarOptions,
                wavelengthOptions,
                cellMaskOptions,
                localBackgroundOptions,
                spotOptions,
                spotBackgroundOptions,
                featureExamples,
                splittingComparisonPath,
                spotTuning,
                algorithmComparisonPath);
            if (adaptiveComparison is not null)
            {
                questions = InsertAdaptiveOptionQuestions(questions, suggestedCrop, adaptiveComparison);
            }

            var representativeReportPath = Path.Combine(plateFolder, "segmentation-preview-report.json");
            // The wavelength is stored one-based, so wvIdx 0 is reported as 1. When no algorithm
            // comparison path comes back, the contact sheet path is used instead.
            var representativeReportResult = new HeadlessSegmentationPreviewFolderResult(
                folder.FullPath ?? "",
                plateId,
                plateFolder,
                settingsPath,
                suggestedSettingsPath,
                representativeReportPath,
                representative.Image.WellLabel ?? "",
                representative.Image.FOV,
                representative.Image.TimeSeriesOrder,
                objectParam.wvIdx + 1,
                suggestedThreshold,
                cropWidth,
                minArea,
                maxArea,
                preview.Report,
                imageSet,
                thresholdScores,
                backgroundOptions,
                collarOptions,
                cellMaskOptions,
                localBackgroundOptions,
                spotOptions,
                spotBackgroundOptions,
                wavelengthOptions,
                featureExamples,
                questions,
                fieldOptions,
                algorithmComparisonPath ?? imageSet.ContactSheetPath,
                PreviewPresentationHint,
                cellMaskVisualization,
                preview.SpotDetails ?? Array.Empty<DORNEVIA.MasksHelper.SpotPreviewDetail>(),
                spotTuning,
                adaptiveComparison);
            // The report file holds the same record that is returned, serialized with the shared
            // headless JSON options.
            File.WriteAllText(representativeReportPath, JsonSerializer.Serialize(representativeReportResult, HeadlessJsonOptions));
            progress?.Report($"{plateId}: preview written to {plateFolder}");
            return representativeReportResult;
        }
        finally
        {
            queue.Dispose();
        }
    }
}
