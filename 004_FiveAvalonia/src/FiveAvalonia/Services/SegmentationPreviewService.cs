/*
 * Immutable positional records carrying segmentation preview data: wavelength choices,
 * per-threshold scores with image paths, collar options and a headless export summary.
 */
using System.Collections.Generic;
using CoreImageLoader;
using OpenCvSharp;

namespace FiveAvalonia.Services;

public sealed record SegmentationPreviewWavelengthOption(
    int DisplayWavelength,
    int InternalWavelength,
    string Abbreviation,
    string QuickName,
    string Name,
    bool Active,
    bool ObjectAnalysis,
    bool DegenerationIndex);

/// <summary>
/// Records the threshold as both number and text, with object counts at three stages and component
/// scores beside the overall Score.
/// </summary>
public sealed record SegmentationPreviewThresholdScore(
    int Threshold,
    string ThresholdText,
    double Score,
    int TotalObjects,
    int FilteredObjects,
    int FinalObjects,
    int ThresholdPixels,
    double ThresholdFraction,
    double MedianArea,
    double AreaCenterScore,
    double RetentionScore,
    string ContactSheetPath,
    string CropPath);

/// <summary>
/// ComparisonPath and Adjustment default to null, so the first five values suffice.
/// </summary>
public sealed record SegmentationPreviewCollarOption(
    int CollarPixels,
    double CollarMassPercent,
    int NucleusPixels,
    int CollarPixelsTotal,
    string PreviewPath,
    string? ComparisonPath = null,
    SegmentationMaskAdjustmentOptions? Adjustment = null);

public sealed record HeadlessImageExportResult(
    int ProcessedFolders,
    int FilesWritten,
    ImageExportSettings Settings,
    IReadOnlyList<HeadlessImageExportFolderResult> Folders);
