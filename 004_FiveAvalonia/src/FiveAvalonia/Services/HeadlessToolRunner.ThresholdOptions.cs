/*
 * Scores candidate segmentation thresholds for the cell-mask and spot features on one
 * representative image and writes preview options and comparison images to an output directory.
 * The two threshold builders follow the same path: pick a representative from the shared
 * candidates, copy the crop settings for a single feature and set one threshold from the fixed
 * choice list on that copy, evaluate and score it in parallel, narrow the results with
 * SelectFixedParameterCandidates, then hand them to WriteParameterOptions. The cell-mask
 * background builder keeps one chosen threshold and varies only the background-subtraction
 * settings, then stitches those previews into one shared comparison image. MeasureCollarMass
 * separately reports what share of segmented pixels lie in collars rather than in nuclei.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FIVE.Geometry;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Returns the collar share of nucleus-plus-collar pixels for one image, together with the raw
    /// counts behind it.
    /// </summary>
    private static (double CollarPviPercent, int NucleusPixels, int CollarPixels) MeasureCollarMass(
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        XDCE_Image image,
        XDCE_ImageGroup well)
    {
        // Declared outside the try so the finally block can dispose the segmentation mats even
        // when segmentation or measuring throws.
        BasicSegmentatioResults? results = null;
        try
        {
            results = RunBasicSegmentation(crop, displayParams, objectParam.wvIdx, objectParam.Threshold_Raw, image, well, true);
            // Prefers the post-threshold mat size and otherwise uses the image size divided by the
            // bin factor, e.g. 2048 px with bin factor 2 gives 1024. Each Math.Max(1, …) keeps a
            // missing mat or a zero bin factor from producing a zero or negative size or a
            // division by zero.
            int imageWidth = Math.Max(1, results?.PostThreshMat?.Width ?? Math.Max(1, image.Width_Pixels / Math.Max(1, crop.SegDI_BinFactor)));
            int imageHeight = Math.Max(1, results?.PostThreshMat?.Height ?? Math.Max(1, image.Height_Pixels / Math.Max(1, crop.SegDI_BinFactor)));
            var nucleusPixels = 0;
            var collarPixels = 0;
            var useAdjustedCompartments = SegmentationMaskAdjustments.RequiresAdjustedCompartments(crop);

            // Null objects are skipped, and a missing DeOverlap list means no iterations, so the
            // method returns 0% with zero counts.
            foreach (var nucleus in results?.DeOverlap?.Where(static item => item is not null) ?? Enumerable.Empty<SegObject>())
            {
                // Starts as the segmented nucleus but is replaced by the nucleus that
                // ComputeInwardCollarPixels returns when the collar grows inward, so the nucleus
                // count matches the pixels left outside the collar.
                SegObject measuredNucleus = nucleus;
                Point[] collarPixelPoints = Array.Empty<Point>();
                Point[] holePixels = Array.Empty<Point>();

                // With adjusted compartments and an ownership map, the counts come straight from
                // the per-cell pixel lists, and the collar geometry below is skipped.
                if (useAdjustedCompartments && results?.Ownership is not null)
                {
                    var cell = results.Ownership.ForObject(nucleus);
                    // Pixel list 1 is counted as nucleus and list 2 as collar.
                    nucleusPixels += cell.Pixels[1].Length;
                    collarPixels += cell.Pixels[2].Length;
                    continue;
                }

                // A positive collar width measures a ring outside the nucleus and a negative one
                // measures inward. A zero width leaves both arrays empty, so only nucleus pixels
                // are counted.
                if (crop.Seg_Collar_Pixels > 0)
                {
                    (collarPixelPoints, holePixels) = MasksHelper.ComputeCollarPixels(nucleus, imageWidth, imageHeight, crop.Seg_Collar_Pixels);
                }
                else if (crop.Seg_Collar_Pixels < 0)
                {
                    // Math.Abs(int.MinValue) would throw an OverflowException, so int.MinValue
                    // maps to int.MaxValue rows. Otherwise -3 becomes 3 rows.
                    var holeRows = crop.Seg_Collar_Pixels == int.MinValue ? int.MaxValue : Math.Abs(crop.Seg_Collar_Pixels);
                    (measuredNucleus, collarPixelPoints, holePixels) = MasksHelper.ComputeInwardCollarPixels(nucleus, imageWidth, imageHeight, holeRows);
                }

                // Clamped so a negative count cannot reduce the running total.
                nucleusPixels += Math.Max(0, measuredNucleus.Count);
                // Hole pixels are added to the collar side, not the nucleus side.
                collarPixels += (collarPixelPoints?.Length ?? 0) + (holePixels?.Length ?? 0);
            }

            var total = nucleusPixels + collarPixels;
            // For example, 300 nucleus px and 100 collar px give 100 / 400 * 100 = 25%. An empty
            // total returns 0 rather than dividing by zero, which for doubles would give NaN.
            var percent = total <= 0 ? 0.0 : collarPixels / (double)total * 100d;
            return (percent, nucleusPixels, collarPixels);
        }
        finally
        {
            DisposeBasicSegmentationMats(results);
        }
    }

    /// <summary>
    /// Writes the source, binary and overlay PNGs plus a side-by-side crop comparison for one
    /// cell-mask candidate. Returns null when the cell mask is off, no candidate exists, any
    /// preview buffer is missing, or no comparison path comes back.
    /// </summary>
    private SegmentationPreviewCellMaskVisualization? WriteCellMaskVisualization(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        SegmentationFeatureCandidate? representativeCandidate,
        IReadOnlyList<SegmentationFeatureCandidate> sharedCandidates,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        if (crop.Cell_Mask_Wavelength <= 0 || crop.Cell_Mask_Thresh <= 0)
        {
            return null;
        }

        // An explicit representative wins, and otherwise the best cell-mask candidate is taken
        // from the shared list.
        var candidate = representativeCandidate ?? SelectBestCellMaskFromCandidates(sharedCandidates);
        if (candidate is null)
        {
            return null;
        }

        // Checked before the preview, which is the expensive step.
        cancellationToken.ThrowIfCancellationRequested();
        // Uses a cell-mask-only copy of the crop, so the caller's settings are not changed.
        var previewCrop = BuildCellMaskOnlyCrop(crop);
        var preview = _segmentationPreview.PreviewCellMask(previewCrop, displayParams, candidate.Image, candidate.Well, queue);
        if (preview.Original is null || preview.Thresholded is null || preview.Fourth is null)
        {
            return null;
        }

        var stem = "cell_mask_visualization_" + FeatureExampleStem(candidate);
        var sourcePath = WritePreviewBuffer(Path.Combine(outputDirectory, stem + "_1_source.png"), preview.Original, preview.OriginalCommands);
        var binaryPath = WritePreviewBuffer(Path.Combine(outputDirectory, stem + "_2_binary.png"), preview.Thresholded, preview.ThresholdCommands);
        var overlayPath = WritePreviewBuffer(Path.Combine(outputDirectory, stem + "_3_overlay.png"), preview.Fourth, preview.FourthCommands);
        // Prefers the cell-mask crop rectangle over the general crop rectangle, then widens it to
        // preview size.
        var cropRectangle = ExpandCellMaskPreviewRectangle(candidate.CellMaskCropRectangle ?? candidate.CropRectangle, candidate.Image.Width_Pixels, candidate.Image.Height_Pixels);
        var comparisonPath = WritePreviewCropComparison(
            Path.Combine(outputDirectory, stem + "_comparison.png"),
            new[]
            {
                ("1. Cell-mask source", preview.Original, preview.OriginalCommands),
                ("2. Binary cell mask", preview.Thresholded, preview.ThresholdCommands),
                ("3. Cell mask ON (green)", preview.Fourth, preview.FourthCommands)
            },
            cropRectangle,
            candidate.Image.Width_Pixels,
            candidate.Image.Height_Pixels,
            DefaultSegmentationPreviewCropWidth);
        // Only the comparison path decides success. The three single-image paths are passed
        // through as returned.
        return string.IsNullOrWhiteSpace(comparisonPath)
            ? null
            : new SegmentationPreviewCellMaskVisualization(
                candidate.Image.WellLabel ?? "",
                candidate.Image.FOV,
                candidate.Image.TimeSeriesOrder,
                preview.Report,
                sourcePath,
                binaryPath,
                overlayPath,
                comparisonPath);
    }

    /// <summary>
    /// Doubles the crop around its centre, with at least 512 px per side, capped at the image size
    /// and shifted to stay inside it. For example, (1000, 100, 100, 80) in a 2048 x 2048 image
    /// gives a 512 x 512 box centred at (1050, 140). Its left edge is 794, and its top of -116 is
    /// clamped to 0.
    /// </summary>
    internal static RectangleF ExpandCellMaskPreviewRectangle(
        RectangleF? cropRectangle,
        int imageWidth,
        int imageHeight)
    {
        // Keeps zero or negative image sizes from giving an empty rectangle. Width never exceeds
        // this value, so the Clamp upper bound below is never below zero and Math.Clamp cannot
        // throw.
        var safeImageWidth = Math.Max(1, imageWidth);
        var safeImageHeight = Math.Max(1, imageHeight);
        if (cropRectangle is null)
        {
            // With no crop, the whole image is previewed.
            return new RectangleF(0, 0, safeImageWidth, safeImageHeight);
        }

        var sourceCrop = cropRectangle.Value;
        var width = Math.Min(safeImageWidth, Math.Max(512f, sourceCrop.Width * 2f));
        var height = Math.Min(safeImageHeight, Math.Max(512f, sourceCrop.Height * 2f));
        var centerX = sourceCrop.Left + sourceCrop.Width / 2f;
        var centerY = sourceCrop.Top + sourceCrop.Height / 2f;
        var left = Math.Clamp(centerX - width / 2f, 0f, safeImageWidth - width);
        var top = Math.Clamp(centerY - height / 2f, 0f, safeImageHeight - height);
        return new RectangleF(left, top, width, height);
    }

    /// <summary>
    /// Scores every preview threshold for the cell mask and writes the selected choices as options.
    /// Background options always stay empty in this method.
    /// </summary>
    private IReadOnlyList<SegmentationPreviewParameterOption> BuildCellMaskThresholdOptions(
        INCELL_Folder folder,
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        IReadOnlyList<SegmentationFeatureCandidate> sharedCandidates,
        IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths,
        ImageQueue queue,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        out IReadOnlyList<SegmentationPreviewBackgroundOption> backgroundOptions)
    {
        backgroundOptions = Array.Empty<SegmentationPreviewBackgroundOption>();
        if (crop.Cell_Mask_Wavelength <= 0)
        {
            return Array.Empty<SegmentationPreviewParameterOption>();
        }

        // The representative is chosen once and reused for every threshold, so scores compare
        // thresholds on the same cell rather than on different images.
        var representative = SelectBestCellMaskFromCandidates(sharedCandidates);
        if (representative is null)
        {
            return Array.Empty<SegmentationPreviewParameterOption>();
        }

        representative = UseCellMaskCropRectangle(representative);
        progress?.Report($"Scoring cell-mask thresholds on {representative.Image.WellLabel}, FOV {representative.Image.FOV}, T{representative.Image.TimeSeriesOrder:D3}...");
        // A ConcurrentBag is used because the scoring lambda runs on several threads. Its order is
        // not fixed, so messages are sorted before reporting.
        var skippedThresholds = new ConcurrentBag<string>();

        // AsOrdered keeps the candidates in threshold order even though they are evaluated in
        // parallel.
        var candidates = BuildPreviewThresholdChoices()
            .AsParallel()
            .AsOrdered()
            .WithCancellation(cancellationToken)
            .WithDegreeOfParallelism(GetPreviewScoringDegreeOfParallelism())
            .Select(threshold =>
            {
                try
                {
                    // Each threshold gets its own fresh crop copy, so parallel workers never share
                    // or overwrite each other's threshold settings.
                    var candidateCrop = BuildCellMaskOnlyCrop(crop);
                    SetCellMaskThreshold(candidateCrop, threshold, false, 0);
                    var evaluated = EvaluateFeatureCandidate(candidateCrop, displayParams, objectParam, representative.Image, representative.Well);
                    // When evaluation yields nothing, the representative with zeroed mask
                    // statistics is scored in its place. The threshold then stays in the list
                    // instead of being dropped.
                    evaluated ??= representative with { CellMaskPixels = 0, CellMaskPercent = 0 };
                    evaluated = UseCellMaskCropRectangle(evaluated) with
                    {
                        // Keep the same cell around while changing the threshold; a per-threshold bbox
                        // would recenter the preview on whatever large/noisy component is visible.
                        CropRectangle = representative.CropRectangle
                    };
                    // Read after SetCellMaskThreshold, so it holds the settings that threshold
                    // actually produced.
                    var settings = candidateCrop.Cell_Mask_Threshold;
                    return new SegmentationPreviewParameterCandidate(threshold, settings, ScoreCellMaskOption(evaluated), evaluated);
                }
                catch (Exception ex)
                {
                    // A failure removes only this threshold. The rest of the scan continues.
                    skippedThresholds.Add($"Skipped cell-mask threshold {threshold}: {ex.Message}");
                    return null;
                }
            })
            .Where(candidate => candidate is not null)
            .Cast<SegmentationPreviewParameterCandidate>()
            .ToList();

        // Ordinal, case-insensitive sorting gives the same report order on every run.
        foreach (var message in skippedThresholds.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            progress?.Report(message);
        }

        var selectedCandidates = SelectFixedParameterCandidates(candidates).ToList();
        var cellMaskShortLabel = BuildShortWavelengthLabel(crop.Cell_Mask_Wavelength, wavelengths);
        // The zeros sit where the spot version passes its area bounds. The per-candidate builder
        // recreates the scored crop, with the same threshold and background subtraction off, so
        // written previews match what was scored.
        return WriteParameterOptions(
            outputDirectory,
            "CellMask",
            "cell_mask_choice",
            BuildWavelengthLabel(crop.Cell_Mask_Wavelength, wavelengths),
            crop.Cell_Mask_Wavelength,
            0,
            0,
            selectedCandidates,
            _ => BuildNoCellMaskCrop(crop),
            candidate =>
            {
                var candidateCrop = BuildCellMaskOnlyCrop(crop);
                SetCellMaskThreshold(candidateCrop, candidate.Threshold, false, 0);
                return candidateCrop;
            },
            _ => "No Cell Mask",
            candidate => $"Choice {candidate.Choice}: {cellMaskShortLabel} {WavelengthSettingsBuilder.SensitivityLabel(candidate.Threshold)}",
            candidate => $"mask {candidate.FeatureCandidate.CellMaskPercent:0.0}% of nucleus+cell pixels; {candidate.FeatureCandidate.CellMaskPixels:N0} mask px, {candidate.FeatureCandidate.NucleusPixels:N0} nucleus px",
            displayParams,
            queue,
            cancellationToken,
            dedicatedCellMaskPreview: true);
    }

    /// <summary>
    /// Spot counterpart of the cell-mask scan. It also builds background options around the
    /// candidate matching the expected threshold.
    /// </summary>
    private IReadOnlyList<SegmentationPreviewParameterOption> BuildSpotThresholdOptions(
        INCELL_Folder folder,
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        IReadOnlyList<SegmentationFeatureCandidate> sharedCandidates,
        IReadOnlyList<SegmentationPreviewWavelengthOption> wavelengths,
        ImageQueue queue,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        out IReadOnlyList<SegmentationPreviewBackgroundOption> backgroundOptions)
    {
        backgroundOptions = Array.Empty<SegmentationPreviewBackgroundOption>();
        if (crop.Spot_Detection_Wavelength <= 0)
        {
            return Array.Empty<SegmentationPreviewParameterOption>();
        }

        // Defaults apply when settings are unusable. A non-positive minimum area becomes 2, and a
        // maximum below the minimum becomes 200 (e.g. min 5, max 3 gives 200). A non-positive
        // threshold becomes 90 before normalization.
        var spotMinArea = crop.Spot_Min_Area > 0 ? crop.Spot_Min_Area : 2;
        var spotMaxArea = crop.Spot_Max_Area >= spotMinArea ? crop.Spot_Max_Area : 200;
        var expectedSpotThreshold = NormalizeThreshold(crop.Spot_Detection_Threshold > 0 ? crop.Spot_Detection_Threshold : 90);

        var representative = SelectBestSpotFromCandidates(sharedCandidates);
        if (representative is null)
        {
            return Array.Empty<SegmentationPreviewParameterOption>();
        }

        progress?.Report($"Scoring spot thresholds on {representative.Image.WellLabel}, FOV {representative.Image.FOV}, T{representative.Image.TimeSeriesOrder:D3}...");
        var skippedThresholds = new ConcurrentBag<string>();

        var candidates = BuildPreviewThresholdChoices()
            .AsParallel()
            .AsOrdered()
            .WithCancellation(cancellationToken)
            .WithDegreeOfParallelism(GetPreviewScoringDegreeOfParallelism())
            .Select(threshold =>
            {
                try
                {
                    var candidateCrop = BuildSpotOnlyCrop(crop);
                    SetSpotThreshold(candidateCrop, threshold, spotMinArea, spotMaxArea, false, 0);
                    var evaluated = EvaluateFeatureCandidate(candidateCrop, displayParams, objectParam, representative.Image, representative.Well);
                    // Zeroed spot statistics stand in when evaluation returns nothing, so the
                    // threshold is still scored.
                    evaluated ??= representative with
                    {
                        SpotForegroundPixels = 0,
                        SpotComponents = 0,
                        SpotCropRectangle = null,
                        SpotCropForegroundPixels = 0,
                        SpotCropComponents = 0,
                        SpotAreaCoefficientOfVariation = 0,
                        SpotVarietyScore = 0
                    };
                    // Unlike the cell-mask scan, the crop rectangle is not pinned to the
                    // representative here.
                    evaluated = UseSpotCropRectangle(evaluated);
                    // The raw spot threshold is recorded as the option's settings value.
                    var settings = candidateCrop.Spot_Detection_Threshold_Raw;
                    return new SegmentationPreviewParameterCandidate(threshold, settings, ScoreSpotOption(evaluated), evaluated);
                }
                catch (Exception ex)
                {
                    skippedThresholds.Add($"Skipped spot threshold {threshold}: {ex.Message}");
                    return null;
                }
            })
            .Where(candidate => candidate is not null)
            .Cast<SegmentationPreviewParameterCandidate>()
            .ToList();

        foreach (var message in skippedThresholds.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            progress?.Report(message);
        }

        var spotName = Segmentation.ResolveSpotName(crop, null);
        var selectedCandidates = SelectFixedParameterCandidates(candidates).ToList();
        // Background options use whichever selected candidate SelectParameterCandidateForThreshold
        // returns for the expected threshold.
        backgroundOptions = BuildSpotBackgroundOptions(outputDirectory, crop, displayParams, objectParam, SelectParameterCandidateForThreshold(selectedCandidates, expectedSpotThreshold), spotMinArea, spotMaxArea, queue, cancellationToken);

        return WriteParameterOptions(
            outputDirectory,
            "Spots",
            "spots_choice",
            BuildWavelengthLabel(crop.Spot_Detection_Wavelength, wavelengths),
            crop.Spot_Detection_Wavelength,
            spotMinArea,
            spotMaxArea,
            selectedCandidates,
            _ => BuildNoSpotCrop(crop),
            candidate =>
            {
                var candidateCrop = BuildSpotOnlyCrop(crop);
                SetSpotThreshold(candidateCrop, candidate.Threshold, spotMinArea, spotMaxArea, false, 0);
                return candidateCrop;
            },
            _ => "No Spots",
            candidate => $"Choice {candidate.Choice}: {spotName} {WavelengthSettingsBuilder.SensitivityLabel(candidate.Threshold)}",
            candidate => $"{candidate.FeatureCandidate.SpotCropComponents} crop components ({candidate.FeatureCandidate.SpotComponents} FOV components), {candidate.FeatureCandidate.SpotCropForegroundPixels:N0} crop foreground px, area CV {candidate.FeatureCandidate.SpotAreaCoefficientOfVariation:0.00}",
            displayParams,
            queue,
            cancellationToken,
            dedicatedCellMaskPreview: false);
    }
    /// <summary>
    /// Keeps the selected cell-mask threshold fixed and compares each background-subtraction
    /// choice. It returns one option per choice, and all options point to a single comparison
    /// image.
    /// </summary>
    private IReadOnlyList<SegmentationPreviewBackgroundOption> BuildCellMaskBackgroundOptions(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        SegmentationPreviewParameterCandidate selectedCandidate,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        // No selected threshold means there is nothing to compare.
        if (selectedCandidate is null)
        {
            return Array.Empty<SegmentationPreviewBackgroundOption>();
        }

        // Choices are numbered from 1 in list order. These numbers also order the panels in the
        // comparison.
        var choices = BuildBackgroundComparisonChoices()
            .Select((choice, index) => (Choice: index + 1, Enabled: choice.BackgroundSubtraction, choice.Radius, Settings: choice.Label))
            .ToArray();
        var comparisonInputs = choices
            .AsParallel()
            .AsOrdered()
            .WithCancellation(cancellationToken)
            .WithDegreeOfParallelism(GetPreviewScoringDegreeOfParallelism())
            .Select(choice =>
            {
                var candidateCrop = BuildCellMaskOnlyCrop(crop);
                SetCellMaskThreshold(candidateCrop, selectedCandidate.Threshold, choice.Enabled, choice.Radius);
                SegmentationFeatureCandidate? candidate = null;
                try
                {
                    candidate = EvaluateFeatureCandidate(
                        candidateCrop,
                        displayParams,
                        objectParam,
                        selectedCandidate.FeatureCandidate.Image,
                        selectedCandidate.FeatureCandidate.Well);
                }
                catch
                {
                    candidate = null;
                }
                var reason = candidate is null
                    ? "no previewable cell-mask objects"
                    : $"mask {candidate.CellMaskPercent:0.0}% of nucleus+cell pixels; {candidate.CellMaskPixels:N0} mask px";
                var score = candidate is null ? 0 : ScoreCellMaskOption(candidate);
                var option = new SegmentationPreviewBackgroundOption(
                    "CellMask",
                    choice.Choice,
                    selectedCandidate.Threshold,
                    candidateCrop.Cell_Mask_Threshold,
                    choice.Enabled,
                    choice.Radius,
                    candidateCrop.Cell_Mask_Bg_MinAbove,
                    score,
                    reason,
                    null);
                // The choice number travels with each result so the sequential pass below can
                // restore list order.
                return (Choice: choice.Choice, Label: choice.Settings, Option: option);
            })
            .ToArray();

        var options = comparisonInputs.Select(entry => entry.Option).ToList();
        var comparisonInputsList = new List<(string Label, ImageBuffer? Image, IReadOnlyList<DrawCommand>? Commands)>();
        // Previews are rendered one at a time in choice order. A failed preview still adds a
        // labelled empty panel, so the comparison keeps one slot per choice.
        foreach (var entry in comparisonInputs.OrderBy(entry => entry.Choice))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The crop is rebuilt because the copies made during parallel scoring are not kept.
            var candidateCrop = BuildCellMaskOnlyCrop(crop);
            SetCellMaskThreshold(candidateCrop, selectedCandidate.Threshold, entry.Option.BackgroundSubtraction, entry.Option.BackgroundRadius);
            try
            {
                var preview = _segmentationPreview.PreviewCellMask(candidateCrop, displayParams, selectedCandidate.FeatureCandidate.Image, selectedCandidate.FeatureCandidate.Well, queue);
                comparisonInputsList.Add(($"{entry.Choice}. {entry.Label} {entry.Option.ThresholdText} (green mask)", preview.Fourth, preview.FourthCommands));
            }
            catch
            {
                comparisonInputsList.Add(($"{entry.Choice}. {entry.Label} {entry.Option.ThresholdText}", null, null));
            }
        }

        var candidateForSavedSize = selectedCandidate.FeatureCandidate;
        // Uses the candidate's general crop rectangle, not a cell-mask one, widened like the
        // single-candidate visualization.
        var cropRectangleForSavedComparison = ExpandCellMaskPreviewRectangle(
            candidateForSavedSize.CropRectangle,
            candidateForSavedSize.Image.Width_Pixels,
            candidateForSavedSize.Image.Height_Pixels);
        var comparisonPath = WritePreviewCropComparison(
            Path.Combine(outputDirectory, "cell_mask_background_thr_" + selectedCandidate.Threshold.ToString("000", CultureInfo.InvariantCulture) + ".png"),
            comparisonInputsList,
            cropRectangleForSavedComparison,
            candidateForSavedSize.Image.Width_Pixels,
            candidateForSavedSize.Image.Height_Pixels,
            DefaultSegmentationPreviewCropWidth);
        // Every option receives the same comparison path, because all choices share one image.
        return options
            .Select(option => option with { ComparisonPath = comparisonPath })
            .ToArray();
    }
}
