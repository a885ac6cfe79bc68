/*
 * Builds a degeneration-index (DI) preview for one plate folder and writes every artifact into a
 * new timestamped output folder. It loads the run settings and applies the caller's overrides to a
 * cloned crop configuration. It samples candidate fields and picks one representative field, then
 * scores a ladder of thresholds on that field. From there it writes the sweep and background
 * comparison images, a suggested-settings JSON, a report JSON and an HTML index. Every threshold
 * and background run goes through RunDegenerationIndexPreview, which isolates the DI wavelength on
 * a cloned copy of the display parameters.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Collections.Generic;
using FIVE.Geometry;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Each nullable override left null keeps the value from the settings file or a built-in
    /// default. Cancellation is checked on entry and again before each threshold and background
    /// run. The returned result is the same object serialized as the report JSON.
    /// </summary>
    private HeadlessDegenerationIndexPreviewFolderResult BuildDegenerationIndexPreview(
        INCELL_Folder folder,
        string settingsPath,
        string? outputRootOverride,
        int? diWavelengthOverride,
        string? diThresholdOverride,
        int? cropWidthOverride,
        int? minAreaOverride,
        int? maxAreaOverride,
        double? maxOverlapOverride,
        double? compactnessOverride,
        int? maxBoundingOverride,
        double? minPerimeterDensityOverride,
        int? sliceModulusOverride,
        string? preferredFieldOverride,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        DegenerationIndexSettingsCreatorOptions? sourceOptions = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Bring the wavelengths' XML-leveling cache up to date BEFORE the preview samples fields.
        var savedLevels = EnsureLeveledWavelengthXml(folder);
        // Enable the disk cache for this run too so the fields the preview decodes can reuse it.
        HybridCache.DecodedDiskCacheEnabled = true;
        // Falls back from the folder's full path to its PlateID, then to the literal "Plate".
        var plateId = DerivePlateId(folder.FullPath ?? folder.PlateID ?? "Plate");
        var root = ResolveHeadlessOutputFolder(outputRootOverride, "DegenerationIndexPreview");
        // Folder name is the sanitized plate id plus the local time to the second, so repeated
        // runs of a plate land in separate folders.
        var outputDirectory = Path.Combine(root, $"{SanitizePathPart(plateId)}_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(outputDirectory);

        var settings = Segmentation.RunSettings.Load(settingsPath);
        var cropSettings = Segmentation.CreateCropSettings(settings);
        NormalizePreviewCropSettings(cropSettings);
        var displayParams = ResolveSegmentationPreviewDisplayParams(folder, settings);
        // Runs before the DI parameter is resolved, so ResolveDegenerationIndexParam sees the
        // display parameters as this call leaves them.
        ApplyDegenerationIndexSourceOptions(cropSettings, displayParams, sourceOptions);
        var diParam = ResolveDegenerationIndexParam(displayParams, diWavelengthOverride);
        NormalizePreviewWavelengthChoices(cropSettings, displayParams, folder);
        ValidatePreviewLeveling(folder, savedLevels, displayParams, diParam.wvIdx, preferredFieldOverride, progress, cancellationToken);
        var notes = ResolvePreviewWavelengthNotes(folder, settings, displayParams);
        var wavelengthOptions = BuildPreviewWavelengthOptions(displayParams, notes);
        // The overrides below go onto this clone, while cropSettings stays untouched as the source
        // of fallback values.
        var crop = CloneCropSettings(cropSettings);
        // Width comes from the override, else the positive settings width, else the default, and
        // is never below 1. A width override also forces a square crop: an override of 300 gives
        // 300x300, while no override keeps the settings height (at least 1).
        int previewCropWidth = Math.Max(1, cropWidthOverride ?? (cropSettings.CropSize.Width > 0 ? cropSettings.CropSize.Width : DefaultSegmentationPreviewCropWidth));
        int previewCropHeight = cropWidthOverride.HasValue
            ? previewCropWidth
            : Math.Max(1, cropSettings.CropSize.Height);
        crop.CropSize = new Size(previewCropWidth, previewCropHeight);
        crop.MinAreaPixels = Math.Max(1, minAreaOverride ?? (cropSettings.MinAreaPixels > 0 ? cropSettings.MinAreaPixels : DefaultSegmentationPreviewMinArea));
        // Max area is raised to at least the min area, so min 500 with a max override of 200
        // yields max 500.
        crop.MaxAreaPixels = Math.Max(crop.MinAreaPixels, maxAreaOverride ?? (cropSettings.MaxAreaPixels > 0 ? cropSettings.MaxAreaPixels : DefaultSegmentationPreviewMaxArea));
        if (maxOverlapOverride.HasValue)
            crop.MaxOverlapAllowed = (float)Math.Clamp(maxOverlapOverride.Value, 0.0, 1.0);
        if (compactnessOverride.HasValue)
            crop.DI_Fragmented_CompactnessThresh = compactnessOverride.Value;
        if (maxBoundingOverride.HasValue)
            crop.DI_Max_Area_Bounding = Math.Max(1, maxBoundingOverride.Value);
        if (minPerimeterDensityOverride.HasValue)
            crop.DI_MinPerimeterDensity = minPerimeterDensityOverride.Value;
        if (sliceModulusOverride.HasValue)
            crop.DI_Slice_ModulusFactor_PreBin = Math.Max(1, sliceModulusOverride.Value);

        // These sampled candidates feed the representative choice, the field list in the result
        // and the three spread-out result images further down.
        var sampledCandidates = EvaluatePreviewFeatureCandidates(folder, crop, displayParams, diParam, progress, cancellationToken);
        var representativeCandidate = SelectRepresentativeFromCandidates(sampledCandidates);
        // A requested preview field overrides the sampler's pick. When the requested field wasn't among the
        // sampled FOVs we keep the automatically selected one rather than failing, and report the mismatch.
        if (!string.IsNullOrWhiteSpace(preferredFieldOverride))
        {
            // On a match, the preferred field replaces the automatic pick and is flagged as
            // representative in the field list.
            var requested = MatchPreferredField(sampledCandidates, preferredFieldOverride!);
            if (requested is not null)
            {
                representativeCandidate = requested;
                progress?.Report($"{plateId}: using requested preview field {requested.Image.WellLabel}, FOV {requested.Image.FOV}.");
            }
            else
            {
                progress?.Report($"{plateId}: requested preview field '{preferredFieldOverride}' is not among the sampled fields; using the auto-selected field.");
            }
        }
        (XDCE_Image image, XDCE_ImageGroup well) representative = representativeCandidate is not null
            ? (representativeCandidate.Image, representativeCandidate.Well)
            : SelectRepresentativeSegmentationImage(folder, crop, displayParams, diParam, progress, cancellationToken);
        // Listed from most to fewest final objects. The flag compares by reference, so when the
        // representative came from the fallback selector, no field is flagged.
        var sampledFields = sampledCandidates
            .OrderByDescending(c => c.FinalObjects)
            .Select(c => new SegmentationPreviewFieldOption(
                c.Image.WellLabel ?? "",
                c.Image.FOV,
                c.Image.TimeSeriesOrder,
                c.FinalObjects,
                ReferenceEquals(c, representativeCandidate)))
            .ToList();

        progress?.Report($"{plateId}: DI preview field {representative.image.WellLabel}, FOV {representative.image.FOV}, T{representative.image.TimeSeriesOrder:D3}.");
        // One queue is shared by every preview run in this method and disposed when the method
        // returns.
        using var queue = new ImageQueue();
        var thresholdChoices = BuildPreviewThresholdChoices();
        // An explicit --di-threshold overrides the sweep-suggested one, so the curated panels and
        // the background comparison all run at the threshold the user asked for.
        var thresholdOverride = NormalizePreviewThresholdOverride(diThresholdOverride);
        // Scores and panels are filled in ladder order, one entry per threshold.
        var thresholdScores = new List<DegenerationIndexThresholdScore>(thresholdChoices.Count);
        var panels = new List<(string Label, ImageBuffer Image, IReadOnlyList<DrawCommand> Overlays)>(thresholdChoices.Count);
        foreach (var threshold in thresholdChoices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var thresholdText = BuildThresholdText(diParam.Threshold_Raw, threshold);
            // Every rung runs on the same representative field with the unmodified crop, so only
            // the threshold differs between panels.
            var audition = RunDegenerationIndexPreview(crop, displayParams, diParam.wvIdx, thresholdText, representative.image, representative.well, queue);
            var degeneration = NormalizeDegenerationIndexForPreview(audition.DegenerationIndex);
            thresholdScores.Add(new DegenerationIndexThresholdScore(threshold, thresholdText, degeneration, audition.FilteredObjectCount));
            // Panel label reads like "<sensitivity>  n=12  DI 0.37", and a missing or non-finite
            // DI shows as 0.00.
            panels.Add(($"{WavelengthSettingsBuilder.SensitivityLabel(threshold)}  n={audition.FilteredObjectCount}  DI {degeneration:0.00}", audition.Thresholded, audition.ThresholdCommands));
        }

        // Keep the current threshold as the suggested setting when it sits on the ladder;
        // otherwise take the middle rung.
        var currentThreshold = NormalizeThreshold(diParam.Threshold);
        // With no override, a ladder of five rungs and a current threshold that is not on it, the
        // choice is index 5/2 = 2. With four rungs, index 2 is the upper of the two middle rungs.
        var suggestedThreshold = thresholdOverride is not null
            ? ExtractLeadingThreshold(thresholdOverride)
            : (currentThreshold > 0 && thresholdChoices.Contains(currentThreshold)
                ? currentThreshold
                : thresholdChoices[thresholdChoices.Count / 2]);
        // An override text is used verbatim, whereas the suggested rung is rebuilt into text from
        // the raw threshold.
        var finalThresholdText = thresholdOverride ?? BuildThresholdText(diParam.Threshold_Raw, suggestedThreshold);
        progress?.Report($"{plateId}: scoring {thresholdChoices.Count} DI threshold(s); {(thresholdOverride is not null ? "selected" : "suggested")} {finalThresholdText}.");

        var selectedDisplayParams = CloneDisplayParams(displayParams);
        // First throws InvalidOperationException if no display parameter carries the DI wavelength
        // index.
        var selectedDiParam = selectedDisplayParams.List.First(p => p.wvIdx == diParam.wvIdx);
        // Unlike the helper, only the DI threshold changes here: other wavelengths keep their
        // Active flags and colors. The parsed flag is cleared after the raw text changes, as the
        // helper also does.
        selectedDiParam.Threshold_Raw = finalThresholdText;
        selectedDiParam._parsed = false;

        var selectedCrop = CloneCropSettings(crop);
        var previewResult = _segmentationPreview.PreviewDegenerationIndex(
            selectedCrop,
            selectedDisplayParams,
            representative.image,
            representative.well,
            queue,
            selectedDiParam);
        // The final preview is saved under the "suggested" prefix, separately from the sweep
        // panels.
        var suggestedBundle = WritePreviewImageSet(outputDirectory, "suggested", previewResult, null);

        // The whole threshold ladder on one image; each panel is labelled with its threshold,
        // object count and DI.
        var allThresholdsPath = Path.Combine(outputDirectory, "di_binary_threshold_sweep.png");
        // A null path from the writer becomes an empty string in the result.
        var allThresholdsComparison = WritePreviewCropComparison(allThresholdsPath, panels, null) ?? "";

        // A few DI results spread across the object-count range.
        var visibleSamples = sampledCandidates.OrderBy(c => c.FinalObjects).ToList();
        var visibleResultKeys = new HashSet<(string Well, int Fov)>();
        // 0.35 / 0.50 / 0.65 — the middle band of the object-count distribution.
        foreach (var raw in new[] { 0.35d, 0.5d, 0.65d })
        {
            if (visibleSamples.Count == 0) break;
            // Picks ranks at 35%, 50% and 65% of the ascending object counts. With 10 samples:
            // 3.15→3, 4.5→4 (Math.Round rounds half to even), 5.85→6. With two samples the picks
            // are 0, 0 and 1.
            var idx = (int)Math.Clamp(Math.Round(raw * (visibleSamples.Count - 1)), 0, visibleSamples.Count - 1);
            var candidate = visibleSamples[idx];
            var wellLabel = candidate.Image.WellLabel ?? "";
            // Duplicate well/FOV picks, common with one or two samples, are skipped rather than
            // written twice.
            if (!visibleResultKeys.Add((wellLabel, candidate.Image.FOV))) continue;
            // These runs use the chosen final threshold text on other fields, so their DI can be
            // compared against the representative.
            var visibleResult = RunDegenerationIndexPreview(crop, displayParams, diParam.wvIdx, finalThresholdText,
                candidate.Image, candidate.Well, queue);
            var baseName = $"di_result_{SanitizePathPart(wellLabel)}_s{candidate.Image.FOV}";
            WritePreviewBuffer(Path.Combine(outputDirectory, $"{baseName}_orig.jpg"), visibleResult.Original, visibleResult.OriginalCommands);
            var visibleFinalPath = WritePreviewBuffer(Path.Combine(outputDirectory, $"{baseName}.jpg"), visibleResult.Fourth, visibleResult.FourthCommands) ?? "";
            // A missing DI is reported as 0.00 here.
            progress?.Report($"{plateId}: DI 3-FOV {wellLabel}/s{candidate.Image.FOV} Degen {visibleResult.DegenerationIndex ?? 0:0.00} -> {visibleFinalPath}");
        }

        // Background comparison for the DI channel at the chosen threshold: background off first,
        // then each background level offered for comparison.
        var backgroundSensitivity = ExtractLeadingThreshold(finalThresholdText);
        // "OFF" is always the first panel, so it sits at position 1 of the comparison.
        var backgroundChoices = new List<(bool Binary, int Capacity, string Color)> { (false, 0, "OFF") };
        backgroundChoices.AddRange(BuildBackgroundComparisonChoices());
        var backgroundPanels = new List<(string Label, ImageBuffer Image, IReadOnlyList<DrawCommand> Overlays)>(backgroundChoices.Count);
        var backgroundOptions = new List<SegmentationPreviewBackgroundOption>();
        foreach (var (binary, capacity, color) in backgroundChoices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Binary choices use "sensitivity/capacity" text, for example 90 with capacity 40
            // gives "90/40", while OFF uses just "90". Invariant culture keeps the decimal format
            // independent of the machine locale.
            var bgTextThreshold = binary ? $"{backgroundSensitivity.ToString(CultureInfo.InvariantCulture)}/{capacity.ToString(CultureInfo.InvariantCulture)}" : backgroundSensitivity.ToString(CultureInfo.InvariantCulture);
            var bg = RunDegenerationIndexPreview(crop, displayParams, diParam.wvIdx, bgTextThreshold, representative.image, representative.well, queue);
            var bgDegeneration = NormalizeDegenerationIndexForPreview(bg.DegenerationIndex);
            var bgObjects = bg.FilteredObjectCount;
            backgroundPanels.Add(($"{color}  DI {bgDegeneration:0.00}  n={bgObjects}", bg.Fourth, bg.FourthCommands));
            // For binary choices this is the sensitivity minus 75, floored at 5: 90 gives 15 and
            // 60 gives 5. OFF gives 0.
            var bindingBackgroundThreshold = binary ? Math.Max(5, backgroundSensitivity - 75) : 0;
            // The panel count after the add serves as this option's 1-based position in the
            // comparison image.
            backgroundOptions.Add(new SegmentationPreviewBackgroundOption("DI", backgroundPanels.Count, backgroundSensitivity, bgTextThreshold, binary, capacity, bindingBackgroundThreshold, bgDegeneration, $"DI {bgDegeneration:0.00}, n={bgObjects}", null));
        }
        var backgroundComparisonFile = Path.Combine(outputDirectory, "di_background_comparison.png");
        var backgroundComparisonPath = WritePreviewCropComparison(backgroundComparisonFile, backgroundPanels, null) ?? "";
        // The comparison path is known only after every panel is written, so each record is copied
        // with it afterwards.
        backgroundOptions = backgroundOptions
            .Select(option => option with { ComparisonPath = backgroundComparisonPath })
            .ToList();

        // Values come from selectedCrop, which is a clone of the overridden crop, and keys are
        // matched case-insensitively.
        var suggestedSegmentationFeatures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["DI_Fragmented_CompactnessThresh"] = selectedCrop.DI_Fragmented_CompactnessThresh.ToString(CultureInfo.InvariantCulture),
            ["DI_Max_Area_Bounding"] = selectedCrop.DI_Max_Area_Bounding.ToString(CultureInfo.InvariantCulture),
            ["DI_MinPerimeterDensity"] = selectedCrop.DI_MinPerimeterDensity.ToString(CultureInfo.InvariantCulture),
            ["DI_Slice_ModulusFactor_PreBin"] = selectedCrop.DI_Slice_ModulusFactor_PreBin.ToString(CultureInfo.InvariantCulture)
        };
        var settingsJson = Path.Combine(outputDirectory, "suggested-di-settings.json");
        SaveSuggestedSegmentationSettings(settings, selectedCrop, selectedDisplayParams, settingsJson, Segmentation.CreateChannelLabels(folder.InCell_Wavelength_Notes), suggestedSegmentationFeatures);

        // The DI is taken from the sweep score at the suggested threshold. When an override text
        // is not on the ladder, no score matches and the final preview's DI is used instead.
        var suggestedDegeneration = thresholdScores
            .FirstOrDefault(s => s.Threshold == suggestedThreshold)?.DegenerationIndex
            ?? previewResult.DegenerationIndex;
        var finalDegeneration = NormalizeDegenerationIndexForPreview(suggestedDegeneration);
        var questions = BuildDegenerationIndexPreviewQuestions(crop, diParam, finalThresholdText, thresholdScores, backgroundOptions, wavelengthOptions);
        var reportPath = Path.Combine(outputDirectory, "degeneration-index-preview-report.json");
        // The DI wavelength is reported 1-based (wvIdx + 1), and the sweep comparison path fills
        // two positions of the result.
        var folderResult = new HeadlessDegenerationIndexPreviewFolderResult(
            folder.FullPath ?? "",
            plateId,
            outputDirectory,
            settingsPath,
            settingsJson,
            reportPath,
            representative.image.WellLabel ?? "",
            representative.image.FOV,
            representative.image.TimeSeriesOrder,
            diParam.wvIdx + 1,
            wavelengthOptions,
            suggestedThreshold,
            finalThresholdText,
            finalDegeneration,
            suggestedBundle,
            allThresholdsComparison,
            backgroundComparisonPath,
            backgroundOptions,
            thresholdScores,
            sampledFields,
            questions,
            allThresholdsComparison,
            PreviewPresentationHint);
        // The report is written before the index page, which lists only .jpg and .png files, so
        // the JSON does not appear there.
        File.WriteAllText(reportPath, JsonSerializer.Serialize(folderResult, HeadlessJsonOptions));
        // One index page of every preview image so they can all be viewed in a single glance.
        var previewHtml = WritePreviewHtmlIndex(outputDirectory,
            $"DI preview — {plateId} — {representative.image.WellLabel}/s{representative.image.FOV} — threshold {finalThresholdText}, DI {finalDegeneration:0.00}");
        progress?.Report($"{plateId}: DI preview ready — suggested threshold {finalThresholdText}, DI {finalDegeneration:0.00}. Review {outputDirectory}.");
        // Print the single openable index last, so it is the thing the GUI log and a caller read and click to see everything inline.
        progress?.Report($"VIEW ALL PREVIEWS (opens every image inline in a browser): {previewHtml}");
        return folderResult;
    }

    // Missing or non-finite values count as 0.
    internal static double NormalizeDegenerationIndexForPreview(double? value)
    {
        // Null, NaN and ±Infinity all become 0, and any finite value passes through unchanged.
        if (value is not { } d || !double.IsFinite(d)) return 0;
        return d;
    }

    /// <summary>
    /// Writes a single HTML page that shows every JPEG/PNG in the preview folder, referenced by
    /// relative path, so the entire preview can be viewed in one browser page.
    /// </summary>
    private static string WritePreviewHtmlIndex(string outputDirectory, string title)
    {
        // Sorting by name with case ignored interleaves JPEGs and PNGs instead of grouping them by
        // extension.
        var entries = Directory.EnumerateFiles(outputDirectory, "*.jpg")
            .Concat(Directory.EnumerateFiles(outputDirectory, "*.png"))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var sb = new StringBuilder();
        // Titles are HTML-encoded because they carry plate and well text.
        sb.Append("<!doctype html><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(title)).Append("</title>");
        sb.Append("<style>body{background:#111;color:#ddd;font:14px system-ui,sans-serif;margin:16px}")
          .Append("h1{font-size:17px;color:#fff}figure{margin:0 0 26px}")
          .Append("figcaption{margin:0 0 6px;color:#8cf}img{max-width:100%;border:1px solid #333;background:#000}</style>");
        sb.Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>");
        foreach (var path in entries)
        {
            var name = Path.GetFileName(path);
            // Relative src (browser resolves it against preview.html's own folder).
            var safeRef = WebUtility.HtmlEncode(Uri.EscapeDataString(name));
            // Each image links to its own file, so clicking it opens the full-size image.
            sb.Append("<figure><a href=\"").Append(safeRef).Append("\"><figcaption>")
              .Append(WebUtility.HtmlEncode(name))
              .Append("</figcaption><img loading=\"lazy\" src=\"")
              .Append(safeRef).Append("\"></a></figure>");
        }
        // The page is saved as preview.html inside the preview folder, so the relative image links
        // resolve to the same folder.
        var previewHtmlPath = Path.Combine(outputDirectory, "preview.html");
        File.WriteAllText(previewHtmlPath, sb.ToString());
        return previewHtmlPath;
    }

    /// <summary>
    /// Works on a clone so the caller's display parameters stay unchanged between runs. It runs the
    /// preview with only the DI wavelength active and drawn in white, at the given threshold text.
    /// </summary>
    private FIVE.RaftCal.Services.SegmentationPreviewResult RunDegenerationIndexPreview(
        CropImageSettings crop,
        wvDisplayParams displayParams,
        short diWavelength,
        string thresholdText,
        XDCE_Image image,
        XDCE_ImageGroup well,
        ImageQueue queue)
    {
        var selectedDisplayParams = CloneDisplayParams(displayParams);
        var selectedDiParam = selectedDisplayParams.List.First(p => p.wvIdx == diWavelength);
        // A blank threshold text falls back to "90".
        selectedDiParam.Threshold_Raw = string.IsNullOrWhiteSpace(thresholdText) ? "90" : thresholdText;
        selectedDiParam._parsed = false;
        foreach (var param in selectedDisplayParams.List)
            param.Active = param.wvIdx == diWavelength;
        selectedDiParam.Color = "FFFFFF";
        return _segmentationPreview.PreviewDegenerationIndex(
            crop,
            selectedDisplayParams,
            image,
            well,
            queue,
            selectedDiParam);
    }
}
