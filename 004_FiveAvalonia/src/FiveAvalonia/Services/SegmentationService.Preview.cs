/*
 * Immutable records that bundle the image file paths and summary values of a segmentation preview,
 * adaptive comparison results with a suggested multi-level setting and background radius, and
 * per-well cell mask visualizations.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// Both comparison paths are nullable and default to null, so callers may omit them.
/// </summary>
public sealed record SegmentationPreviewImageSet(
    string OriginalPath,
    string ThresholdPath,
    string ObjectsPath,
    string ResultPath,
    string ContactSheetPath,
    string RepresentativeCropPath,
    string? SegmentationModeComparisonPath = null,
    string? AlgorithmComparisonPath = null);

public sealed record SegmentationPreviewAdaptiveVariant(
    string Label,
    bool MultiLevel,
    int BackgroundRadius,
    int ObjectCount);

public sealed record SegmentationPreviewAdaptiveComparison(
    IReadOnlyList<SegmentationPreviewAdaptiveVariant> Variants,
    string ComparisonPath,
    string ZoomPath,
    bool SuggestMultiLevel,
    string Reason,
    double PixelSizeMicrons,
    int SuggestedBackgroundRadius);

/// <summary>
/// Identifies one well, field of view and time point.
/// </summary>
public sealed record SegmentationPreviewCellMaskVisualization(
    string Well,
    int Fov,
    int TimePoint,
    string Summary,
    string SourcePath,
    string BinaryPath,
    string OverlayPath,
    string DisplayImage);
