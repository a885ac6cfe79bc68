/*
 * Bundles the outcome of a headless segmentation preview for one folder into a single immutable
 * value. It holds the plate, the output location, the input and suggested settings and report as
 * JSON text, a representative well, field and time point, suggested numeric parameters, preview
 * images, and lists of scored or optional choices.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// Record equality compares the list members by reference, so two results holding equal but
/// separate lists are unequal. The last four parameters default to null, so callers may omit them.
/// </summary>
public sealed record HeadlessSegmentationPreviewFolderResult(
    string Folder,
    string PlateId,
    string OutputDirectory,
    string InputSettingsJson,
    string SuggestedSettingsJson,
    string ReportJson,
    string RepresentativeWell,
    int RepresentativeFov,
    int RepresentativeTimePoint,
    int ObjectDisplayWavelength,
    int SuggestedThreshold,
    int SuggestedCropWidth,
    int SuggestedMinArea,
    int SuggestedMaxArea,
    string PreviewReport,
    SegmentationPreviewImageSet Images,
    IReadOnlyList<SegmentationPreviewThresholdScore> ThresholdScores,
    IReadOnlyList<SegmentationPreviewBackgroundOption> ObjectBackgroundOptions,
    IReadOnlyList<SegmentationPreviewCollarOption> CollarOptions,
    IReadOnlyList<SegmentationPreviewParameterOption> CellMaskOptions,
    IReadOnlyList<SegmentationPreviewBackgroundOption> CellMaskBackgroundOptions,
    IReadOnlyList<SegmentationPreviewParameterOption> SpotOptions,
    IReadOnlyList<SegmentationPreviewBackgroundOption> SpotBackgroundOptions,
    IReadOnlyList<SegmentationPreviewWavelengthOption> WavelengthOptions,
    IReadOnlyList<SegmentationPreviewFeatureExample> FeatureExamples,
    IReadOnlyList<SegmentationPreviewQuestion> Questions,
    IReadOnlyList<SegmentationPreviewFieldOption> AlternateFields,
    string DisplayImage,
    string PresentationHint,
    SegmentationPreviewCellMaskVisualization? CellMaskVisualization = null,
    IReadOnlyList<DORNEVIA.MasksHelper.SpotPreviewDetail>? PredictedSpots = null,
    HeadlessSpotTuningResult? SpotTuning = null,
    SegmentationPreviewAdaptiveComparison? AdaptiveComparison = null);
