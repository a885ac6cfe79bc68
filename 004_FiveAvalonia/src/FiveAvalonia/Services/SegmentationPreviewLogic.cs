using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// Describes one selectable field of view in the interactive segmentation preview.
/// </summary>
public sealed record SegmentationPreviewFieldOption(
    string Well,
    int Fov,
    int TimePoint,
    int FinalObjects,
    bool IsSelected);

/// <summary>
/// Summarizes a headless segmentation preview run.
/// </summary>
public sealed record HeadlessSegmentationPreviewResult(
    int ProcessedFolders,
    IReadOnlyList<HeadlessSegmentationPreviewFolderResult> Folders);

/// <summary>
/// Describes the degeneration index obtained for one threshold.
/// </summary>
public sealed record DegenerationIndexThresholdScore(
    int Threshold,
    string ThresholdText,
    double DegenerationIndex,
    int FilteredObjects);
