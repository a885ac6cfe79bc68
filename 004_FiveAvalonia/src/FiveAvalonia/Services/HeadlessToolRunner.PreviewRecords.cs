/*
 * Declares immutable record types for threshold evaluation results and for segmentation
 * measurements. A parameter candidate pairs a threshold, its text form and a score with one
 * feature candidate, and that feature candidate references the image and well it describes.
 */
using FIVE.Geometry;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// As a positional record, two evaluations with equal values in all ten fields compare equal,
    /// and CropRectangle may be null.
    /// </summary>
    private sealed record ThresholdEvaluation(
        int TotalObjects,
        int FilteredObjects,
        int FinalObjects,
        int ThresholdPixels,
        double ThresholdFraction,
        double MedianArea,
        RectangleF? CropRectangle,
        int CentralCropCount,
        int TotalCropCount,
        int FullSizeCropCount);

    private sealed record SegmentationPreviewParameterCandidate(
        int Threshold,
        string ThresholdText,
        double Score,
        SegmentationFeatureCandidate FeatureCandidate);

    /// <summary>
    /// The overall, cell-mask and spot crop rectangles are each nullable on their own, so each must
    /// be checked separately before use.
    /// </summary>
    private sealed record SegmentationFeatureCandidate(
        XDCE_Image Image,
        XDCE_ImageGroup Well,
        RectangleF? CropRectangle,
        int FinalObjects,
        double MedianArea,
        double LargestNucleusArea,
        int CentralCropCount,
        int NucleusPixels,
        int CellMaskPixels,
        double CellMaskPercent,
        RectangleF? CellMaskCropRectangle,
        int CellMaskCropPixels,
        int CollarPixels,
        double CollarMassPercent,
        int ForegroundMapPixels,
        int SpotForegroundPixels,
        int SpotComponents,
        RectangleF? SpotCropRectangle,
        int SpotCropForegroundPixels,
        int SpotCropComponents,
        double SpotAreaCoefficientOfVariation,
        double SpotVarietyScore);
}
