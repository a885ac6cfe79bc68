/*
 * Prepares the wavelength settings behind a segmentation preview and picks the field of view it
 * shows. Display parameters come from the run settings or the plate's wavelength notes. They are
 * filled out with an entry per wavelength found in the plate's image records, and one entry is
 * settled on as the object-analysis channel. Crop wavelength choices are pulled back onto
 * wavelengths the plate actually has, and option records are built for display. The representative
 * field is chosen by scoring candidate fields in parallel and ranking them by object yield.
 */
using System.Collections.Concurrent;
using CoreImageLoader;
using DORNEVIA.Seg;
using FIVE.VelveRia;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Auth.OAuth2;
using FuzzySharp;
using OpenCvSharp;
using System.Runtime.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Drops null channels and any with a wavelength of zero or below; a null input yields an empty
    /// list rather than null.
    /// </summary>
    private static IReadOnlyList<string> FormatChannelThresholdTokens(IEnumerable<ChannelThreshold>? channels)
        => channels?
            .Where(ch => ch != null && ch.Wavelength > 0)
            .Select(ch => ch.ToToken())
            .ToArray() ?? Array.Empty<string>();

    private static wvDisplayParams ResolveSegmentationPreviewDisplayParams(INCELL_Folder folder, Segmentation.RunSettings settings)
    {
        // The run settings' own wavelength info is used only when its list has at least one entry;
        // otherwise the folder notes' display parameters are used, or a new empty set if those are
        // missing.
        var source = settings.WavelengthInfo?.List?.Count > 0
            ? settings.WavelengthInfo
            : (folder.InCell_Wavelength_Notes?.DisplayParams ?? new wvDisplayParams());
        // All later additions and defaults are applied to the value returned by
        // CloneDisplayParams, not to source itself.
        var displayParams = CloneDisplayParams(source);
        displayParams.ClipConfig ??= new ClippingConfig();
        if (string.IsNullOrWhiteSpace(displayParams.ColorCalcTypeStr))
            displayParams.ColorCalcTypeStr = "Add";

        // Only internal indexes 0 to 7 taken from the plate's images are kept, deduplicated and
        // sorted, so missing entries are added in ascending order.
        var referencedWavelengths = ((XDCE_ImageGroup)folder.XDCE).Images
            .Select(i => i.wavelength)
            .Where(wavelength => wavelength >= 0 && wavelength < 8)
            .Distinct()
            .OrderBy(wavelength => wavelength)
            .Select(wavelength => (short)wavelength)
            .ToArray();

        foreach (var wavelength in referencedWavelengths)
        {
            if (displayParams.List.Any(param => param.wvIdx == wavelength))
                continue;

            // Only the entry added to an empty list becomes active and the object channel. For
            // example, plate wavelengths {0, 2} with an empty list give wavelength 0 active and
            // wavelength 2 inactive.
            bool isDefaultPreview = displayParams.List.Count == 0;
            displayParams.Add(new wvDisplayParam
            {
                Active = isDefaultPreview,
                ObjectAnalysis = isDefaultPreview,
                DI_Analysis = false,
                Brightness = 2f,
                Color = "FFFFFF",
                wvIdx = wavelength,
                Threshold_Raw = "90"
            });
        }

        // Reached when the plate referenced no wavelength in range and nothing was configured; a
        // wavelength-0 default guarantees at least one entry.
        if (displayParams.List.Count == 0)
        {
            displayParams.Add(new wvDisplayParam
            {
                Active = true,
                ObjectAnalysis = true,
                Brightness = 2f,
                Color = "FFFFFF",
                wvIdx = 0,
                Threshold_Raw = "90"
            });
        }

        return displayParams;
    }

    private static INCELL_WV_Notes ResolvePreviewWavelengthNotes(INCELL_Folder folder, Segmentation.RunSettings settings, wvDisplayParams displayParams)
    {
        INCELL_WV_Notes? notes = null;
        // Any exception from reading the folder's wavelength notes is swallowed, and the notes are
        // rebuilt from the XDCE metadata instead, or left blank.
        try
        {
            notes = folder.InCell_Wavelength_Notes;
        }
        catch
        {
        }

        notes ??= INCELL_WV_Notes.GetFromXDCE(folder.XDCE, folder.FullPath) ?? new INCELL_WV_Notes();
        // The resolved display parameters replace whatever the notes held before channel labels
        // from the run settings are applied.
        notes.DisplayParams = displayParams;

        Segmentation.ApplyChannelLabels(settings, notes);
        return notes;
    }

    private static wvDisplayParam ResolveObjectAnalysisParam(wvDisplayParams displayParams, INCELL_Folder? folder = null)
    {
        // Precedence for the object channel: the first entry flagged ObjectAnalysis, then the
        // first Active entry, then simply the first entry.
        var active = displayParams.List.FirstOrDefault(p => p.ObjectAnalysis)
            ?? displayParams.List.FirstOrDefault(p => p.Active)
            ?? displayParams.List.FirstOrDefault();

        if (active == null)
        {
            // Only reached with an empty list; uses the smallest wavelength among the folder's
            // images, or 0 when there is no folder or no images.
            var fallbackWavelength = ((XDCE_ImageGroup?)folder?.XDCE)?.Images?.Select(i => i.wavelength).DefaultIfEmpty(0).Min() ?? 0;
            active = new wvDisplayParam
            {
                Active = true,
                ObjectAnalysis = true,
                Brightness = 2f,
                Color = "FFFFFF",
                wvIdx = (short)fallbackWavelength,
                Threshold_Raw = "90"
            };
            displayParams.Add(active);
        }

        // Whichever entry was chosen is forced on as both active and object channel, and missing
        // brightness, color or threshold values get the same defaults used elsewhere in this file.
        active.Active = true;
        active.ObjectAnalysis = true;
        if (active.Brightness <= 0f) active.Brightness = 2f;
        if (string.IsNullOrWhiteSpace(active.Color)) active.Color = "FFFFFF";
        // A threshold that is blank or normalizes to zero or below is reset to "90", and _parsed
        // is cleared together with that text change.
        if (string.IsNullOrWhiteSpace(active.Threshold_Raw) || NormalizeThreshold(active.Threshold) <= 0)
        {
            active.Threshold_Raw = "90";
            active._parsed = false;
        }

        return active;
    }

    private static wvDisplayParam ApplyObjectAnalysisWavelength(wvDisplayParams displayParams, int? displayWavelength, wvDisplayParam current)
    {
        if (!displayWavelength.HasValue)
            return current;

        // With no wavelength requested, the current object parameter is kept unchanged.
        short wavelength = ToInternalWavelength(displayWavelength.Value, nameof(displayWavelength));
        var selected = displayParams.List.FirstOrDefault(p => p.wvIdx == wavelength);
        // Threshold text precedence: the selected wavelength's own entry, then the current object
        // parameter's, then "90".
        string thresholdText = !string.IsNullOrWhiteSpace(selected?.Threshold_Raw)
            ? selected.Threshold_Raw
            : (!string.IsNullOrWhiteSpace(current.Threshold_Raw) ? current.Threshold_Raw : "90");
        SetObjectThreshold(displayParams, wavelength, thresholdText);
        // Returns the entry for the chosen wavelength as it stands after SetObjectThreshold.
        return displayParams.List.First(p => p.wvIdx == wavelength);
    }

    private static void NormalizePreviewWavelengthChoices(CropImageSettings crop, wvDisplayParams displayParams, INCELL_Folder folder)
    {
        // Works in one-based numbers (internal index + 1), the form compared against the crop's
        // wavelength fields; zero or below is dropped.
        var referencedWavelengths = ((XDCE_ImageGroup)folder.XDCE).Images
            .Select(i => i.wavelength + 1)
            .Where(i => i > 0)
            .Distinct()
            .OrderBy(i => i)
            .ToArray();

        if (referencedWavelengths.Length == 0)
        {
            // If the plate lists no wavelengths, the configured display entries supply the allowed
            // set.
            referencedWavelengths = displayParams.List
                .Select(p => p.wvIdx + 1)
                .Where(i => i > 0)
                .Distinct()
                .OrderBy(i => i)
                .ToArray();
        }

        if (referencedWavelengths.Length == 0)
            return;

        int fallback = referencedWavelengths[0];
        // A value of zero or below counts as unset and is left alone. Any other value not on the
        // allowed list becomes the lowest allowed one; for example, allowed {1, 3} turns a cell
        // mask wavelength of 2 into 1.
        if (crop.Cell_Mask_Wavelength > 0 && !referencedWavelengths.Contains(crop.Cell_Mask_Wavelength))
            crop.Cell_Mask_Wavelength = fallback;

        if (crop.Spot_Detection_Wavelength > 0 && !referencedWavelengths.Contains(crop.Spot_Detection_Wavelength))
            crop.Spot_Detection_Wavelength = fallback;
    }

    private static IReadOnlyList<SegmentationPreviewWavelengthOption> BuildPreviewWavelengthOptions(
        wvDisplayParams displayParams,
        INCELL_WV_Notes notes)
    {
        // Options are ordered by internal index, and each one carries both its one-based number
        // and its internal index.
        return displayParams.List
            .Where(p => p != null)
            .OrderBy(p => p.wvIdx)
            .Select(p =>
            {
                // Name precedence: the plate's wavelength name, then the parameter's text form.
                var note = notes?.List != null && p.wvIdx >= 0 && p.wvIdx < notes.List.Count ? notes.List[p.wvIdx] : null;
                return new SegmentationPreviewWavelengthOption(
                    p.wvIdx + 1,
                    p.wvIdx,
                    note?.Abbrev ?? "",
                    DORNEVIA.Seg.SegmentationUtils.GetWavelengthQuickName(notes, p.wvIdx),
                    note?.WAVELENGTH_NAME ?? p.ToString(),
                    p.Active,
                    p.ObjectAnalysis,
                    p.DI_Analysis);
            })
            .ToArray();
    }

    private (XDCE_Image Image, XDCE_ImageGroup Well) SelectRepresentativeSegmentationImage(INCELL_Folder folder, CropImageSettings crop, wvDisplayParams displayParams, wvDisplayParam objectParam, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Every candidate for the object wavelength is gathered first, both as the fallback pool
        // and to fail early when the plate has nothing to preview.
        var allCandidates = GetAllPreviewCandidateFields(folder, objectParam.wvIdx);
        if (allCandidates.Count == 0)
            throw new InvalidDataException("No previewable images were found in the plate metadata.");

        // Busy candidates are preferred; failing those, up to 12 are taken evenly from the full
        // pool.
        var candidates = GetBusyRepresentativeCandidateFields(folder, objectParam.wvIdx);
        if (candidates.Count == 0)
            candidates = TakeEvenly(allCandidates, Math.Min(12, allCandidates.Count)).ToList();

        // The threshold is normalized once and shared by every parallel scoring pass.
        int threshold = NormalizeThreshold(objectParam.Threshold);
        // ConcurrentBag collects results from multiple threads. Its enumeration order is not
        // fixed, so CandidateOrder keeps each candidate's original index for deterministic
        // tie-breaking.
        var evaluatedBag = new ConcurrentBag<(int CandidateOrder, XDCE_Image Image, XDCE_ImageGroup Well, SegmentationPreviewThresholdScore Score, int CentralCropCount)>();
        var skipped = new ConcurrentBag<string>();
        progress?.Report($"Scoring {candidates.Count} candidate FOV(s) for a busy representative preview field...");

        Parallel.ForEach(
            candidates.Select((item, index) => (item.Image, item.Well, index)),
            new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = GetPreviewScoringDegreeOfParallelism()
            },
            candidate =>
            {
                // A failing candidate is recorded and skipped, so one bad image does not abort the
                // scoring of the rest.
                try
                {
                    var evaluation = RunThresholdEvaluation(crop, displayParams, objectParam.wvIdx, BuildThresholdText(objectParam.Threshold_Raw, threshold), candidate.Image, candidate.Well);
                    var score = BuildThresholdScore(crop, evaluation, threshold, BuildThresholdText(objectParam.Threshold_Raw, threshold));
                    evaluatedBag.Add((candidate.index, candidate.Image, candidate.Well, score, evaluation.CentralCropCount));
                }
                catch (Exception ex)
                {
                    skipped.Add($"Skipped preview scoring for {candidate.Image.WellLabel} FOV {candidate.Image.FOV}: {ex.Message}");
                }
            });

        // Skip messages are sorted so reported output does not depend on thread timing.
        foreach (string message in skipped.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
            progress?.Report(message);

        var evaluated = evaluatedBag.ToList();

        // When every candidate failed, the first image in the full pool is used unscored.
        if (evaluated.Count == 0)
            return (allCandidates[0].Image, allCandidates[0].Well);

        var withObjects = evaluated.Where(e => e.Score.FinalObjects > 0).ToList();
        if (withObjects.Count > 0)
        {
            // The preview should be the plate's most object-dense field instead of an
            // average/midpoint field. Prefer fields with enough central crops for a
            // meaningful panel; if none exist, use every field with objects.
            var meaningfulDensityFields = withObjects.Where(e => e.CentralCropCount >= 5).ToList();
            var densityRanked = meaningfulDensityFields.Count > 0 ? meaningfulDensityFields : withObjects;

            // Ranks by final objects, then central crops, then score, then original order; for
            // example, 40 objects beats 35 regardless of score.
            var selected = densityRanked
                .OrderByDescending(e => e.Score.FinalObjects)
                .ThenByDescending(e => e.CentralCropCount)
                .ThenByDescending(e => e.Score.Score)
                .ThenBy(e => e.CandidateOrder)
                .First();
            return (selected.Image, selected.Well);
        }

        // With no field producing final objects, the field with the most thresholded pixels is
        // taken instead.
        var fallbackSelected = evaluated
            .OrderByDescending(e => e.Score.ThresholdPixels)
            .ThenByDescending(e => e.Score.Score)
            .ThenBy(e => e.CandidateOrder)
            .First();
        return (fallbackSelected.Image, fallbackSelected.Well);
    }

    /// <summary>
    /// Scores a single field at a given threshold, using the same evaluation and scoring steps as
    /// one pass of the representative-field loop.
    /// </summary>
    private static SegmentationPreviewThresholdScore EvaluateThresholdScore(CropImageSettings crop, wvDisplayParams displayParams, wvDisplayParam objectParam, XDCE_Image image, XDCE_ImageGroup well, int threshold)
    {
        string thresholdText = BuildThresholdText(objectParam.Threshold_Raw, threshold);
        var evaluation = RunThresholdEvaluation(crop, displayParams, objectParam.wvIdx, thresholdText, image, well);
        return BuildThresholdScore(crop, evaluation, threshold, thresholdText);
    }

    private static SegmentationPreviewThresholdScore BuildThresholdScore(CropImageSettings crop, ThresholdEvaluation evaluation, int threshold, string thresholdText)
    {
        double areaScore = ScoreAreaCenter(evaluation.MedianArea, crop.MinAreaPixels, crop.MaxAreaPixels);
        // Share of filtered objects that survive to the final count, kept within 0 to 1; for
        // example, 6 final out of 8 filtered gives 0.75, and zero filtered gives 0.
        double finalRatio = evaluation.FilteredObjects <= 0 ? 0d : Math.Clamp(evaluation.FinalObjects / (double)Math.Max(1, evaluation.FilteredObjects), 0d, 1d);
        double score = ScoreThresholdEvaluation(evaluation, areaScore, finalRatio);
        // The last two fields of the score are left null here.
        return new SegmentationPreviewThresholdScore(threshold, thresholdText, score, evaluation.TotalObjects, evaluation.FilteredObjects, evaluation.FinalObjects, evaluation.ThresholdPixels, evaluation.ThresholdFraction, evaluation.MedianArea, areaScore, finalRatio, null, null);
    }
}
