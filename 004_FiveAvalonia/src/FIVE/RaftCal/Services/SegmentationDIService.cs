/*
 * Builds four kinds of one-field preview. Each preview loads the image through LoadSource, so it
 * gets the same preprocessing as a real run. It then runs BasicSegmentation or DegenerationIndex,
 * turns the resulting Mats into ImageBuffers and writes a text report. DisposeMats frees the
 * result's Mats in a finally block. The cell-mask and spot-mask previews take a low-resolution
 * grid map, scale it up with nearest-neighbour interpolation and paint it over an 8-bit BGR copy
 * of the source. A spot preview can reuse a result the caller passes in, and it leaves that result
 * undisposed.
 */
using DORNEVIA;
using DORNEVIA.Seg;
using DORNEVIA.Utilities;
using FIVE.RaftCal.Primitives;
using FIVE.VelveRia;
using OpenCvSharp;

namespace FIVE.RaftCal.Services;

/// <summary>
/// One-field previews of what a segmentation run would do with the current settings: objects,
/// degeneration index, cell mask and spot mask. Each runs the run's own BasicSegmentatioResults
/// pipeline on one image and hands back its stages as display buffers (Original, Thresholded,
/// Secondary, Fourth) with a text report.
/// </summary>
public sealed class SegmentationDIService
{
    /// <summary>
    /// Default stroke for crop rectangles in CropCommands.
    /// </summary>
    private static readonly ColorRgba CropStroke = new(255, 255, 0);
    /// <summary>
    /// Stroke for rectangles the run rejected, with alpha 200.
    /// </summary>
    private static readonly ColorRgba RejectedStroke = new(255, 64, 64, 200);
    private static readonly ColorRgba SpotLabelColor = new(255, 255, 255);
    /// <summary>
    /// Used by SetTo on the 3-channel copy from ToBgr8, so the value is read in BGR order.
    /// </summary>
    private static readonly Scalar CellMaskGreen = new(0, 255, 0);

    /// <summary>
    /// Objects preview. draw bakes the crop rectangles into the result image (otherwise they come
    /// back as FourthCommands); preparePreProcess applies the pre-threshold channel clipping the run
    /// applies; readImage reads the colour composite the result is drawn on; includeOriginal and
    /// includeThirdPanel build those panels.
    /// </summary>
    public SegmentationPreviewResult PreviewSegmentation(
        CropImageSettings cs, wvDisplayParams wvParams, XDCE_Image image, XDCE_ImageGroup well, ImageQueue queue,
        bool draw = true, bool requireDiChannel = false, bool includeOriginal = true, bool readImage = true,
        bool preparePreProcess = true, bool includeThirdPanel = true)
    {
        // A null wvParams or List falls through the ?. chain and raises the same error as having
        // no object-analysis wavelength.
        wvDisplayParam param = wvParams?.List?.FirstOrDefault(p => p != null && p.ObjectAnalysis)
            ?? throw new InvalidOperationException("No wavelength is checked for object analysis.");
        // wvParams is known to be non-null here, because the lookup above has already succeeded.
        if (requireDiChannel && !wvParams.List.Any(p => p != null && p.DI_Analysis))
            throw new InvalidOperationException("No wavelength has DI enabled.");
        // A bin factor of 0 or less is treated as 1, that is, no binning.
        int bin = Math.Max(1, cs.SegDI_BinFactor);

        using Mat source = LoadSource(cs, param, wvParams, image, well, preparePreProcess);
        using Mat? combined = readImage && !cs.OnlyForRegionAssignment ? queue.CombinedBMAPMat(well, image, wvParams).image : null;
        // A null result throws; source and combined are still released by their using
        // declarations.
        BasicSegmentatioResults r = BasicSegmentatioResults.BasicSegmentation(cs, param, wvParams, image, well, source, combined, bin,
            MakeThreshImage: true, MakeObjectImage: includeThirdPanel, MakeRectBitmap: true, bakeCropRectangles: draw)
            ?? throw new InvalidOperationException("Segmentation preview could not run on " + image.FileName + ".");
        // The finally block frees the result's Mats even if building the preview throws.
        try
        {
            // found counts every object detected, kept counts those left after de-overlapping; a
            // missing list counts as 0.
            int found = r.Objs?.Count ?? 0, kept = r.DeOverlap?.Count() ?? 0;
            // FOV and wvIdx are zero-based and shown one-based, so FOV 0 is reported as FOV 1.
            var report = $"{image.WellLabel} FOV {image.FOV + 1} WV{param.wvIdx + 1} ({r.ObjectEngine}, {r.SplittingAlgorithm}): {kept} object(s) kept of {found} found; threshold {param.Threshold}, bin {bin}; "
                + $"threshold {r.ThreshTime:0} ms, objects {r.ObjTime:0} ms, regions {r.RegionsTime:0} ms";
            // Adds one line for each spot summary, split into primary, collar and distal counts.
            foreach (var spots in r.SpotPreviewSummaries)
                report += $"\n{spots.Name} WV{spots.Wavelength}: {spots.TotalCount} spot(s) (primary {spots.PrimaryCount}, collar {spots.CollarCount}, distal {spots.DistalCount})";
            // The original panel prefers the colour composite and falls back to the segmented
            // source; the third panel prefers the outline image. When draw is false the crop
            // rectangles were not baked in, so they come back as FourthCommands instead.
            return new SegmentationPreviewResult(
                includeOriginal ? MatToImageBuffer(combined ?? source) : null,
                MatToImageBuffer(r.PostThreshMat),
                includeThirdPanel ? MatToImageBuffer(r.FilteredObjectsOutlineMat ?? r.FilteredObjectsMat) : null,
                MatToImageBuffer(r.DeOverlappedObjectsMat),
                report,
                FourthCommands: draw ? null : CropCommands(r.CropRectangles?.Values),
                FilteredObjectCount: kept,
                FourthSpotLabelCommands: BuildSpotLabelCommands(r.SpotPreviewDetails),
                SpotDetails: r.SpotPreviewDetails,
                FinalMasks: MatToImageBuffer(r.FilteredObjectsMat),
                SegmentedWavelength: MatToImageBuffer(source),
                ThresholdMilliseconds: r.ThreshTime,
                ObjectDetectionMilliseconds: r.ObjTime,
                RegionsMilliseconds: r.RegionsTime,
                OwnershipMilliseconds: r.OwnershipTime,
                SpotsMilliseconds: r.SpotsTime,
                RejectedCommands: CropCommands(r.RejectedRectangles, RejectedStroke));
        }
        finally { DisposeMats(r); }
    }

    /// <summary>Degeneration index of one field: fragments outlined red (fragmented) or green, and the DI value.</summary>
    public SegmentationPreviewResult PreviewDegenerationIndex(
        CropImageSettings cs, wvDisplayParams wvParams, XDCE_Image image, XDCE_ImageGroup well, ImageQueue queue, wvDisplayParam diParam)
    {
        // Unlike the other previews, the DI wavelength is passed in rather than looked up in
        // wvParams.
        ArgumentNullException.ThrowIfNull(diParam);
        using Mat source = LoadSource(cs, diParam, wvParams, image, well, preProcess: true);
        // The bin factor comes from ResolveDiBinFactor, again at least 1, and no colour composite
        // is passed.
        BasicSegmentatioResults r = BasicSegmentatioResults.DegenerationIndex(cs, diParam, image, source, null, Math.Max(1, cs.ResolveDiBinFactor()),
            MakeThreshImage: true, MakeObjectImage: true, MakeRectBitmap: false, actuallyAssign: true,
            wvParams: wvParams, currentWell: well, makeResultImage: true)
            ?? throw new InvalidOperationException("Degeneration index preview could not run on " + image.FileName + ".");
        try
        {
            // DI is shown to three decimals; the aggregate and debris parts appear only when those
            // steps ran.
            string report = $"{image.WellLabel} FOV {image.FOV + 1} WV{diParam.wvIdx + 1}: DI {r.DI:0.000} (fragmented area {r.FAA:0}, total area {r.TAA:0}"
                + (r.DIAggregatesMasked ? $", aggregates {r.DIAggregateArea:0}" : "") + (r.DIDebrisRemoved ? $", debris {r.DIDebrisArea:0}" : "") + ")";
            // The fourth panel prefers the fragment preview and falls back to the outlines.
            return new SegmentationPreviewResult(
                MatToImageBuffer(source),
                MatToImageBuffer(r.PostThreshMat),
                MatToImageBuffer(r.FilteredObjectsMat),
                MatToImageBuffer(r.FragmentPreviewMat ?? r.FilteredObjectsOutlineMat),
                report,
                DegenerationIndex: r.DI,
                FilteredObjectCount: r.FilterObjs?.Count() ?? 0,
                ThresholdMilliseconds: r.ThreshTime,
                ObjectDetectionMilliseconds: r.ObjTime);
        }
        finally { DisposeMats(r); }
    }

    /// <summary>
    /// The cell mask the run builds around the objects: the (first) cell-mask channel's image, the
    /// binary mask, and the mask in green over that image.
    /// </summary>
    public SegmentationPreviewResult PreviewCellMask(
        CropImageSettings cs, wvDisplayParams wvParams, XDCE_Image image, XDCE_ImageGroup well, ImageQueue queue)
    {
        // Same object-wavelength lookup as PreviewSegmentation; the run itself is what builds the
        // cell mask.
        wvDisplayParam param = wvParams?.List?.FirstOrDefault(p => p != null && p.ObjectAnalysis)
            ?? throw new InvalidOperationException("No wavelength is checked for object analysis.");
        using Mat objectSource = LoadSource(cs, param, wvParams, image, well, preProcess: true);
        // Only the default outputs are requested, because this preview reads the foreground map
        // and not the panels.
        BasicSegmentatioResults r = BasicSegmentatioResults.BasicSegmentation(cs, param, wvParams, image, well, objectSource, null,
            Math.Max(1, cs.SegDI_BinFactor))
            ?? throw new InvalidOperationException("Cell mask preview could not run on " + image.FileName + ".");
        try
        {
            // The map must exist and have positive dimensions; otherwise the settings built no
            // cell mask.
            if (r.CellForegroundMap is not { } map || r.ForegroundMapWidth <= 0 || r.ForegroundMapHeight <= 0)
                throw new InvalidOperationException("These settings build no cell mask (set a cell-mask channel).");
            // Takes the first cell-mask channel that has a positive wavelength and either a
            // threshold or BgUse, and falls back to Cell_Mask_Wavelength when none qualifies or
            // the list is null.
            int maskWavelength = cs.Cell_Mask_Channels?.FirstOrDefault(c => c != null && c.Wavelength > 0 && (c.Thresh > 0 || c.BgUse))?.Wavelength
                ?? cs.Cell_Mask_Wavelength;
            // maskWavelength is one-based and wvIdx zero-based, so wavelength 2 matches wvIdx 1.
            // With no match, a clone of the object image is used so that the using declaration
            // disposes only the copy.
            wvDisplayParam? maskParam = wvParams.List.FirstOrDefault(p => p != null && p.wvIdx == maskWavelength - 1);
            using Mat source = maskParam is null ? objectSource.Clone()
                : DrawingUtils.GetAdjustedImageMat(FieldImage(well, image, maskParam.wvIdx), maskParam.Brightness, null, true, false, maskParam.Invert);
            using Mat mask = Mat.FromPixelData(r.ForegroundMapHeight, r.ForegroundMapWidth, MatType.CV_8UC1, map);
            using Mat binary = new();
            // A threshold of 0 turns every nonzero grid value into 255.
            Cv2.Threshold(mask, binary, 0, 255, ThresholdTypes.Binary);
            using Mat full = new();
            // Nearest-neighbour scaling keeps the mask strictly 0 or 255 when stretching the grid
            // to the image size.
            Cv2.Resize(binary, full, new Size(source.Width, source.Height), 0, 0, InterpolationFlags.Nearest);
            using Mat overlay = ToBgr8(source);
            // Paints green wherever the upscaled mask is nonzero.
            overlay.SetTo(CellMaskGreen, full);
            // Coverage is counted on the grid, not on the upscaled mask, and gridPixels is at
            // least 1, so the division is safe: 300 of 1200 gives 25.0%.
            int cellPixels = Cv2.CountNonZero(binary), gridPixels = Math.Max(1, binary.Width * binary.Height);
            int kept = r.DeOverlap?.Count() ?? 0;
            return new SegmentationPreviewResult(
                MatToImageBuffer(source),
                MatToImageBuffer(full),
                null,
                MatToImageBuffer(overlay),
                $"{image.WellLabel} FOV {image.FOV + 1}: cell mask WV{maskWavelength} covers {cellPixels} of {gridPixels} grid pixels ({100.0 * cellPixels / gridPixels:0.0}%) around {kept} object(s)",
                FilteredObjectCount: kept,
                OriginalTileTitle: "Cell Mask source",
                ThresholdTileTitle: "Cell Mask",
                FourthTileTitle: "Cell Mask over source",
                ThresholdMilliseconds: r.ThreshTime,
                ObjectDetectionMilliseconds: r.ObjTime,
                OwnershipMilliseconds: r.OwnershipTime);
        }
        finally { DisposeMats(r); }
    }

    /// <summary>
    /// The spots found on one (one-based) wavelength of image's field: that wavelength's image, the
    /// spot mask, and the spots over the image. metrics is an earlier run of the same field whose spot layers are reused; showCrop
    /// adds its object crop rectangles.
    /// </summary>
    public SegmentationPreviewResult PreviewSpotMask(
        CropImageSettings cs, wvDisplayParams wvParams, XDCE_Image image, XDCE_ImageGroup well, ImageQueue queue, int wavelength,
        BasicSegmentatioResults? metrics = null, bool draw = true, bool showCrop = false)
    {
        // wavelength is one-based, so wavelength 3 matches wvIdx 2.
        wvDisplayParam param = wvParams?.List?.FirstOrDefault(p => p != null && p.wvIdx == wavelength - 1)
            ?? throw new InvalidOperationException($"Wavelength {wavelength} is not in the display settings.");
        // Holds only a result built here; the finally block disposes it, while a caller's metrics
        // is left alone.
        BasicSegmentatioResults? owned = null;
        // A geometry-only run (spot rows removed) has no layer for this wavelength; the spots of cs are then found afresh.
        if (metrics?.SpotLayers?.Any(l => l.Wavelength == wavelength) != true) metrics = null;
        // Runs a fresh segmentation on the object wavelength's image of the same field, with crop
        // rectangles requested.
        if (metrics is null)
        {
            wvDisplayParam objectParam = wvParams.List.FirstOrDefault(p => p != null && p.ObjectAnalysis)
                ?? throw new InvalidOperationException("No wavelength is checked for object analysis.");
            using Mat objectSource = LoadSource(cs, objectParam, wvParams, FieldImage(well, image, objectParam.wvIdx), well, preProcess: true);
            owned = BasicSegmentatioResults.BasicSegmentation(cs, objectParam, wvParams, FieldImage(well, image, objectParam.wvIdx), well,
                objectSource, null, Math.Max(1, cs.SegDI_BinFactor), MakeRectBitmap: true, bakeCropRectangles: draw);
        }
        // A fresh run that returns null ends up here and throws.
        var r = metrics ?? owned ?? throw new InvalidOperationException("Spot preview could not run on " + image.FileName + ".");
        try
        {
            var layer = (r.SpotLayers ?? []).FirstOrDefault(l => l.Wavelength == wavelength);
            // A null map means cs sets no spot channel on this wavelength.
            if (layer.Map is null)
                throw new InvalidOperationException($"No spot channel is set on wavelength {wavelength}.");
            // The layer map is sized from the run's foreground map dimensions; grid gives the rows
            // and columns used to wrap it below.
            var grid = layer.GridOn(r.ForegroundMapWidth, r.ForegroundMapHeight);
            using Mat spotSource = DrawingUtils.GetAdjustedImageMat(FieldImage(well, image, param.wvIdx), param.Brightness, null, true, false, param.Invert);
            using Mat mask = Mat.FromPixelData(grid.Height, grid.Width, MatType.CV_8UC1, layer.Map);
            using Mat binary = new();
            // As for the cell mask: a nonzero grid value becomes 255 and is then scaled up with
            // nearest-neighbour interpolation.
            Cv2.Threshold(mask, binary, 0, 255, ThresholdTypes.Binary);
            using Mat full = new();
            Cv2.Resize(binary, full, new Size(spotSource.Width, spotSource.Height), 0, 0, InterpolationFlags.Nearest);
            using Mat overlay = ToBgr8(spotSource);
            // Each spot layer paints in its own colour.
            overlay.SetTo(layer.Color, full);
            // Only this wavelength's spots are kept; their count becomes FilteredObjectCount.
            var details = r.SpotPreviewDetails.Where(d => d.Wavelength == wavelength).ToList();
            string report = $"{layer.Name} WV{wavelength} on {image.WellLabel} FOV {image.FOV + 1}: {details.Count} spot(s) drawn, {Cv2.CountNonZero(binary)} mask pixels, area {layer.MinArea}-{layer.MaxArea}";
            // Crop rectangles come back as commands when asked for, or when draw was false so they
            // were not baked into the image.
            return new SegmentationPreviewResult(
                MatToImageBuffer(spotSource),
                MatToImageBuffer(full),
                null,
                MatToImageBuffer(overlay),
                report,
                FourthCommands: showCrop || !draw ? CropCommands(r.CropRectangles?.Values) : null,
                FilteredObjectCount: details.Count,
                FourthSpotLabelCommands: BuildSpotLabelCommands(details),
                SpotDetails: details,
                SpotPrimaryLabel: layer.Name,
                ThresholdTileTitle: "Spot Mask",
                FourthTileTitle: "Spots over WV" + wavelength,
                SpotsMilliseconds: r.SpotsTime);
        }
        finally { if (owned != null) DisposeMats(owned); }
    }

    /// <summary>A number at each spot, counting its layer's spots.</summary>
    public static IReadOnlyList<DrawCommand> BuildSpotLabelCommands(IReadOnlyList<MasksHelper.SpotPreviewDetail>? details)
        => details is null ? [] : details.Select(d => (DrawCommand)new DrawText((d.SpotIndex + 1).ToString(),
            new Point2f((float)d.X, (float)d.Y), SpotLabelColor, 10f)).ToList();

    /// <summary>
    /// Null, disposed and empty Mats give null, so that panel is simply absent.
    /// </summary>
    public static ImageBuffer? MatToImageBuffer(Mat? mat)
        => mat is null || mat.IsDisposed || mat.Empty() ? null : ImageRenderer.MatToImageBuffer(mat);

    private static Mat LoadSource(CropImageSettings cs, wvDisplayParam param, wvDisplayParams wvParams, XDCE_Image image, XDCE_ImageGroup well, bool preProcess)
    {
        // The same source the run segments: the neural engine's fixed input, else the adjusted image,
        // clipped before thresholding unless the settings clip after it.
        Mat mat = Segmentation.ResolveObjectEngine(cs, image) == SegmentationObjectEngine.NeuralNetwork
            ? NeuralObjectSegmentation.LoadFixedInferenceSource(image, cs)
            : DrawingUtils.GetAdjustedImageMat(image, param.Brightness, null, true, false, param.Invert);
        // With no clipping config, a default one is used.
        ClippingConfig clip = wvParams.ClipConfig ?? new ClippingConfig();
        // Clipping counts as active when ONNX clipping is on, or when ordinary clipping is on with
        // at least one channel index of 0 or more.
        bool clipping = clip.OnnxClip_Enabled || (clip.Enabled && (clip.NegativeClip_WavelengthIndex >= 0 || clip.PositiveClip_WavelengthIndex >= 0));
        // The unclipped Mat is returned when preprocessing is off, when the settings clip after
        // thresholding, or when no clipping is active.
        if (!preProcess || cs.ClipPostThresh || !clipping)
            return mat;
        Mat clipped = DrawingUtils.ClipChannels(mat, wvParams, well, image);
        // ClipChannels may return the same Mat; the input is disposed only when a new one came
        // back, so the caller always owns exactly one Mat.
        if (!ReferenceEquals(clipped, mat)) mat.Dispose();
        return clipped;
    }

    /// <summary>
    /// Looks in the well for the image with the same FOV, wavelength index and time point, and
    /// falls back to the given image.
    /// </summary>
    private static XDCE_Image FieldImage(XDCE_ImageGroup well, XDCE_Image image, short wvIdx)
        => well.Images.FirstOrDefault(i => i.FOV == image.FOV && i.wavelength == wvIdx && i.TimeSeriesOrder == image.TimeSeriesOrder) ?? image;

    /// <summary>
    /// The caller owns the returned Mat; the intermediate eight is released by its using
    /// declaration.
    /// </summary>
    private static Mat ToBgr8(Mat source)
    {
        using Mat eight = new();
        // 8-bit input is copied as it is; any other depth is min-max stretched, so values from 100
        // to 4000 map to 0 to 255.
        if (source.Depth() == MatType.CV_8U) source.CopyTo(eight);
        else Cv2.Normalize(source, eight, 0, 255, NormTypes.MinMax, MatType.CV_8U);
        // Grey and BGRA become 3-channel BGR; any other channel count is cloned unchanged.
        return eight.Channels() switch
        {
            1 => eight.CvtColor(ColorConversionCodes.GRAY2BGR),
            4 => eight.CvtColor(ColorConversionCodes.BGRA2BGR),
            _ => eight.Clone()
        };
    }

    /// <summary>
    /// Each rectangle is drawn from its X, Y corner with no fill, a 1.5 stroke width and CropStroke
    /// unless another stroke is given.
    /// </summary>
    private static IReadOnlyList<DrawCommand>? CropCommands(IEnumerable<FIVE.Geometry.RectangleF>? rectangles, ColorRgba? stroke = null)
        => rectangles?.Select(r => (DrawCommand)new DrawRectangle(new Point2f(r.X, r.Y), r.Width, r.Height, null, stroke ?? CropStroke, 1.5f)).ToList();

    private static void DisposeMats(BasicSegmentatioResults r)
    {
        // Only these six Mats of the result are disposed; null entries are skipped.
        foreach (Mat? mat in new[] { r.CombinedMat, r.PostThreshMat, r.FilteredObjectsMat, r.FilteredObjectsOutlineMat, r.DeOverlappedObjectsMat, r.FragmentPreviewMat })
            mat?.Dispose();
    }
}
