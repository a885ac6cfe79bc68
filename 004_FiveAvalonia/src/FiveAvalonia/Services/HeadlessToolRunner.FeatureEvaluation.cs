/*
 * Picks which image fields to preview, measures segmentation features for one field at a time, and
 * renders spot comparison images for the best-scoring results. GetAllPreviewCandidateFields lists
 * resolvable fields in well, FOV and time order, and GetBusyRepresentativeCandidateFields trims
 * that list to at most 12 fields drawn from up to 3 wells. EvaluateFeatureCandidate runs basic
 * segmentation on one field and condenses it into a SegmentationFeatureCandidate holding cell,
 * collar and spot measurements. BuildSpotFeatureExamples takes such candidates, ranks them by
 * their spot measurements and writes a no-spot versus spot comparison image for up to three of
 * them.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using FuzzySharp;
using OpenCvSharp;
using FIVE.VelveRia;
using FIVE.Geometry;
using FIVE.RaftCal.Services;
using FIVE.RaftCal.Primitives;
using DORNEVIA;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Iterator method: nothing is previewed or written until the caller enumerates it, and
    /// cancellation is checked once per ranked candidate.
    /// </summary>
    private IEnumerable<SegmentationPreviewFeatureExample> BuildSpotFeatureExamples(
        string outputDirectory,
        CropImageSettings crop,
        wvDisplayParams displayParams,
        IReadOnlyList<SegmentationFeatureCandidate> candidates,
        ImageQueue queue,
        CancellationToken cancellationToken)
    {
        // The two crop settings differ only in spot handling; the no-spot variant feeds the left
        // panel and the spot variant the right, so the image pair isolates the spot overlay.
        var displayBackground = BuildSpotOnlyCrop(crop);
        var fullObjectCrop = BuildNoSpotCrop(crop);
        // Candidates with at least 10 spot components inside their spot-dense crop are preferred,
        // each passed through UseSpotCropRectangle.
        var focusedCandidates = candidates
            .Where(c => c.SpotCropComponents >= 10)
            .Select(UseSpotCropRectangle)
            .ToArray();
        // Fallback when no candidate reaches 10 crop components: accept any with at least 3 spot
        // components in the whole FOV. For example, crop counts of 4 and 7 leave the preferred set
        // empty, so this wider filter applies.
        var spotCandidates = focusedCandidates.Length == 0
            ? candidates
                .Where(c => c.SpotComponents >= 3)
                .Select(UseSpotCropRectangle)
            : (IEnumerable<SegmentationFeatureCandidate>)focusedCandidates;

        // Ranked by variety score, then crop component count, then FOV spot foreground pixels; at
        // most three comparisons are attempted.
        foreach (SegmentationFeatureCandidate candidate in spotCandidates
                     .OrderByDescending(static c => c.SpotVarietyScore)
                     .ThenByDescending(static c => c.SpotCropComponents)
                     .ThenByDescending(static c => c.SpotForegroundPixels)
                     .Take(3))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both previews use the same image, well, display parameters and queue, so the spot
            // setting is the only difference; only the fourth panel and its draw commands are
            // used.
            SegmentationPreviewResult noSpotPreview = _segmentationPreview.PreviewSegmentation(
                fullObjectCrop,
                displayParams,
                candidate.Image,
                candidate.Well,
                queue,
                includeThirdPanel: false);
            SegmentationPreviewResult previewWithSpots = _segmentationPreview.PreviewSegmentation(
                displayBackground,
                displayParams,
                candidate.Image,
                candidate.Well,
                queue,
                includeThirdPanel: false);

            // Both panels are cut to the candidate's crop rectangle; the file name is "spots_"
            // plus the candidate's stem.
            string? comparisonPath = WritePreviewCropComparison(
                Path.Combine(outputDirectory, "spots_" + FeatureExampleStem(candidate) + ".png"),
                [
                    ("No Spots", noSpotPreview.Fourth, noSpotPreview.FourthCommands),
                    (Segmentation.ResolveSpotName(crop) + " Spots", previewWithSpots.Fourth, previewWithSpots.FourthCommands)
                ],
                candidate.CropRectangle);
            // A null path means no comparison was written; the candidate is skipped rather than
            // replaced, so fewer than three examples can be yielded.
            if (comparisonPath == null)
            {
                continue;
            }

            // A missing well label becomes an empty string; the description text reports crop and
            // FOV spot counts, crop foreground pixels and the spot area coefficient of variation.
            yield return new SegmentationPreviewFeatureExample(
                "Spots",
                candidate.Image.WellLabel ?? "",
                candidate.Image.FOV,
                candidate.Image.TimeSeriesOrder,
                candidate.SpotVarietyScore,
                $"{candidate.SpotCropComponents} spot components in crop ({candidate.SpotComponents} in FOV), {candidate.SpotCropForegroundPixels:N0} crop foreground px, area CV {candidate.SpotAreaCoefficientOfVariation:0.00}",
                comparisonPath);
        }
    }

    /// <summary>
    /// Returns fields whose well can be resolved, sorted case-insensitively by well label, then
    /// FOV, then time-series order.
    /// </summary>
    private static List<(XDCE_Image Image, XDCE_ImageGroup Well)> GetAllPreviewCandidateFields(INCELL_Folder folder, short objectWavelength)
    {
        var candidates = folder.XDCE.Images
            .Where(i => i != null && i.wavelength == objectWavelength)
            .OrderBy(i => i.WellLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.FOV)
            .ThenBy(i => i.TimeSeriesOrder)
            .Select(i => (Image: i, Well: ResolveWell(folder, i)))
            .Where(static x => x.Well != null)
            .Select(static x => (Image: x.Image, Well: x.Well!))
            .ToList();

        // If no image matches the object wavelength, images of every wavelength are tried, so a
        // wavelength mismatch still yields fields; the result can still be empty.
        if (candidates.Count == 0)
        {
            candidates = folder.XDCE.Images
                .Where(i => i != null)
                .OrderBy(i => i.WellLabel, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.FOV)
                .ThenBy(i => i.TimeSeriesOrder)
                .Select(i => (Image: i, Well: ResolveWell(folder, i)))
                .Where(static x => x.Well != null)
                .Select(static x => (Image: x.Image, Well: x.Well!))
                .ToList();
        }

        return candidates;
    }

    /// <summary>
    /// Caps the preview workload at 12 fields while still drawing from up to 3 different wells.
    /// </summary>
    private static List<(XDCE_Image Image, XDCE_ImageGroup Well)> GetBusyRepresentativeCandidateFields(INCELL_Folder folder, short objectWavelength)
    {
        const int maxCandidates = 12;
        const int maxRepresentativeWells = 3;

        List<(XDCE_Image Image, XDCE_ImageGroup Well)> allCandidates = GetAllPreviewCandidateFields(folder, objectWavelength);
        // Lists of 12 or fewer are returned whole without regrouping.
        if (allCandidates.Count <= maxCandidates)
        {
            return allCandidates;
        }

        // Blank or null well labels are grouped together under the empty key; groups are sorted
        // case-insensitively.
        var byWell = allCandidates
            .GroupBy(c => string.IsNullOrWhiteSpace(c.Image.WellLabel) ? "" : c.Image.WellLabel!, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With a single well there is nothing to spread across, so TakeEvenly selects up to 12
        // fields from the whole list.
        if (byWell.Count <= 1)
        {
            return TakeEvenly(allCandidates, Math.Min(maxCandidates, allCandidates.Count)).ToList();
        }

        // Example: 5 wells give 3 representative wells and ceil(12 / 3) = 4 fields each; 2 wells
        // give 6 fields each.
        int representativeWellCount = Math.Min(maxRepresentativeWells, byWell.Count);
        int perWellCount = (int)Math.Ceiling(maxCandidates / (double)representativeWellCount);
        var selected = new List<(XDCE_Image Image, XDCE_ImageGroup Well)>(maxCandidates + representativeWellCount);
        foreach (IGrouping<string, (XDCE_Image Image, XDCE_ImageGroup Well)> well in TakeEvenly(byWell, representativeWellCount))
        {
            List<(XDCE_Image Image, XDCE_ImageGroup Well)> wellCandidates = well
                .OrderBy(static x => x.Image.FOV)
                .ThenBy(static x => x.Image.TimeSeriesOrder)
                .ToList();
            selected.AddRange(TakeEvenly(wellCandidates, Math.Min(perWellCount, wellCandidates.Count)));
        }

        // Wells with fewer fields than their share leave a shortfall, which is filled from the
        // full list in TakeEvenly's order, skipping images already chosen via the hash set.
        if (selected.Count < maxCandidates)
        {
            var selectedImages = selected.Select(static s => s.Image).ToHashSet();
            foreach ((XDCE_Image Image, XDCE_ImageGroup Well) item in TakeEvenly(allCandidates, allCandidates.Count))
            {
                if (selectedImages.Add(item.Image))
                {
                    selected.Add(item);
                    if (selected.Count >= maxCandidates)
                    {
                        break;
                    }
                }
            }
        }

        // The final Take keeps the result at no more than 12.
        return selected.Take(maxCandidates).ToList();
    }

    /// <summary>
    /// Returns null when no segmented object qualifies; segmentation mats are released in finally
    /// on every path, including exceptions.
    /// </summary>
    private static SegmentationFeatureCandidate? EvaluateFeatureCandidate(
        CropImageSettings crop,
        wvDisplayParams displayParams,
        wvDisplayParam objectParam,
        XDCE_Image image,
        XDCE_ImageGroup well)
    {
        BasicSegmentatioResults? segResults = null;
        try
        {
            segResults = RunBasicSegmentation(
                crop,
                displayParams,
                objectParam.wvIdx,
                objectParam.Threshold_Raw,
                image,
                well,
                false);

            // Keeps objects that are not on the border, not highly convex, larger than 1 pixel and
            // brighter than 200; a null result or DeOverlap list gives an empty list and thus
            // null.
            List<SegObject> objects = segResults?.DeOverlap?
                .Where(static o => o is { IsBorder: false, HighlyConvex: false, Area: > 1, MaxIntensity: > 200 })
                .ToList() ?? new List<SegObject>();
            if (objects.Count == 0)
            {
                return null;
            }

            // Segmentation-grid size comes from the post-threshold mat, otherwise from image size
            // divided by the bin factor, never below 1; e.g. 2048 px with bin 4 gives 512.
            int segDiCropWidth = Math.Max(1, segResults?.PostThreshMat?.Width ?? Math.Max(1, image.Width_Pixels / Math.Max(1, crop.SegDI_BinFactor)));
            int segDiCropHeight = Math.Max(1, segResults?.PostThreshMat?.Height ?? Math.Max(1, image.Height_Pixels / Math.Max(1, crop.SegDI_BinFactor)));
            int cellArea = objects.Sum(static o => o.Area);
            // Crop size in binned pixels, using the result's binning when present, e.g. a
            // 256-pixel crop at binning 2 gives 128.
            int fullCropCellForegroundPixels = Math.Max(1, crop.CropSize.Width / Math.Max(1, segResults?.Binning ?? crop.SegDI_BinFactor));
            int fullCropCellForegroundRows = Math.Max(1, crop.CropSize.Height / Math.Max(1, segResults?.Binning ?? crop.SegDI_BinFactor));
            int cellForegroundPixels = MeasureRenderableCellMaskPixels(
                objects,
                segResults?.CellForegroundMap,
                segDiCropWidth,
                segDiCropHeight,
                fullCropCellForegroundPixels,
                fullCropCellForegroundRows,
                crop.Seg_Collar_Pixels);
            var collarMass = MeasureCollarMassFromObjects(objects, segDiCropWidth, segDiCropHeight, crop.Seg_Collar_Pixels);
            int collarPixels = collarMass.MaskPixels;
            double collarPercent = collarMass.PercentMask;
            // With adjusted compartments and an ownership map, the object-based numbers are
            // replaced by per-cell owned pixels: primary counts as cell area, and foreground is
            // collar plus distal plus primary.
            if (SegmentationMaskAdjustments.RequiresAdjustedCompartments(crop) && segResults?.Ownership != null)
            {
                collarPixels = 0;
                collarPercent = 0;
                cellArea = 0;
                cellForegroundPixels = 0;
                foreach (CellRegionOwnership.Cell ownedCell in segResults.Ownership.Cells)
                {
                    cellArea += ownedCell.Pixels[CellRegionOwnership.Primary].Length;
                    collarPixels += ownedCell.Pixels[CellRegionOwnership.Collar].Length;
                    cellForegroundPixels += ownedCell.Pixels[CellRegionOwnership.Collar].Length + ownedCell.Pixels[CellRegionOwnership.Distal].Length + ownedCell.Pixels[CellRegionOwnership.Primary].Length;
                }
                // Example: 300 primary and 100 collar pixels give 100 * 100 / 400 = 25%.
                collarPercent = cellArea + collarPixels == 0 ? 0 : 100.0 * collarPixels / (cellArea + collarPixels);
                // Without a cell foreground map the owned-pixel foreground is discarded, so mask
                // fill becomes 0.
                if (segResults.CellForegroundMap == null)
                {
                    cellForegroundPixels = 0;
                }
            }
            // Foreground as a share of area plus foreground, e.g. 400 area and 600 foreground give
            // 60%; both zero gives 0 instead of dividing by zero.
            double maskFillPercent = cellArea + cellForegroundPixels <= 0
                ? 0
                : 100.0 * cellForegroundPixels / (cellArea + cellForegroundPixels);

            var spotMeasurement = MeasureSpotComponents(
                segResults?.SpotForegroundMap,
                segDiCropWidth,
                segDiCropHeight,
                crop.Spot_Min_Area,
                crop.Spot_Max_Area);
            // The tuple holds total spot components, components within the min/max area range, and
            // the area coefficient of variation.
            int spotComponents = spotMeasurement.Item1;
            int spotGoodComponents = spotMeasurement.Item2;
            double spotAreaCoefficientOfVariation = spotMeasurement.Item3;
            FIVE.Geometry.RectangleF? representativeCrop = ChooseRepresentativeCropRectangle(segResults?.CropRectangles, image.Width_Pixels, image.Height_Pixels);
            FIVE.Geometry.RectangleF? cellDenseCrop = ChooseCellMaskDenseCropRectangle(
                segResults?.CropRectangles,
                segResults?.CellForegroundMap,
                segDiCropWidth,
                segDiCropHeight,
                image.Width_Pixels,
                image.Height_Pixels);
            // Cell crop pixels are counted only when a cell-dense crop was found.
            int cellCropForegroundPixels = cellDenseCrop == null
                ? 0
                : CountForegroundPixelsInImageRect(segResults?.CellForegroundMap, segDiCropWidth, segDiCropHeight, cellDenseCrop.Value, image.Width_Pixels, image.Height_Pixels);
            FIVE.Geometry.RectangleF? spotDenseCrop = ChooseSpotDenseCropRectangle(
                segResults?.CropRectangles,
                segResults?.SpotForegroundMap,
                segDiCropWidth,
                segDiCropHeight,
                image.Width_Pixels,
                image.Height_Pixels,
                crop.Spot_Min_Area,
                crop.Spot_Max_Area);
            int spotCropComponents;
            int spotCropForegroundPixels;
            // Without a spot-dense crop both crop counts are 0, which keeps the candidate out of
            // the preferred set in BuildSpotFeatureExamples.
            if (spotDenseCrop == null)
            {
                spotCropComponents = 0;
                spotCropForegroundPixels = 0;
            }
            else
            {
                var spotCropMeasurement = MeasureSpotComponentsInImageRect(
                    segResults?.SpotForegroundMap,
                    segDiCropWidth,
                    segDiCropHeight,
                    spotDenseCrop.Value,
                    image.Width_Pixels,
                    image.Height_Pixels,
                    crop.Spot_Min_Area,
                    crop.Spot_Max_Area);
                spotCropComponents = spotCropMeasurement.Item1;
                spotCropForegroundPixels = spotCropMeasurement.Item2;
            }

            // The variation bonus is capped at 3, e.g. 8 good components with CV 0.9 give 9.8,
            // while CV 2.0 gives 8 + 3 = 11.
            double spotVarietyScore = spotGoodComponents + Math.Min(3.0, spotAreaCoefficientOfVariation * 2.0);
            return new SegmentationFeatureCandidate(
                image,
                well,
                representativeCrop,
                objects.Count,
                Median(objects.Select(static o => (double)o.Area)),
                objects.Max(static o => o.MaxIntensity),
                CountCentralCropRectangles(segResults?.CropRectangles, image.Width_Pixels, image.Height_Pixels),
                cellArea,
                cellForegroundPixels,
                maskFillPercent,
                cellDenseCrop,
                cellCropForegroundPixels,
                collarPixels,
                collarPercent,
                segDiCropWidth * segDiCropHeight,
                spotComponents,
                spotGoodComponents,
                spotDenseCrop,
                spotCropComponents,
                spotCropForegroundPixels,
                spotAreaCoefficientOfVariation,
                spotVarietyScore);
        }
        finally
        {
            // Runs even when segmentation throws or returns early.
            DisposeBasicSegmentationMats(segResults);
        }
    }
}
