/*
 * Immutable records that carry the outcome of a headless degeneration-index preview: one per
 * processed folder, holding output file paths, the representative field and time point, suggested
 * threshold and index, images and choice lists, plus a wrapper for the whole run.
 */
using System.Text.Json;
using FiveCore;
using OpenCvSharp;

namespace FiveAvalonia.Services;

/// <summary>
/// As a positional record, equality compares every listed value, and the suggested threshold is
/// kept both as a number and as display text.
/// </summary>
public sealed record HeadlessDegenerationIndexPreviewFolderResult(
    string Folder,
    string PlateId,
    string OutputDirectory,
    string InputSettingsJson,
    string SuggestedSettingsJson,
    string ReportJson,
    string RepresentativeWell,
    int RepresentativeFov,
    int RepresentativeTimePoint,
    int DiDisplayWavelength,
    IReadOnlyList<SegmentationPreviewWavelengthOption> WavelengthOptions,
    int SuggestedThreshold,
    string SuggestedThresholdText,
    double SuggestedDegenerationIndex,
    SegmentationPreviewImageSet Images,
    string ThresholdComparisonPath,
    string BackgroundComparisonPath,
    IReadOnlyList<SegmentationPreviewBackgroundOption> BackgroundOptions,
    IReadOnlyList<DegenerationIndexThresholdScore> ThresholdScores,
    IReadOnlyList<SegmentationPreviewFieldOption> AlternateFields,
    IReadOnlyList<SegmentationPreviewQuestion> Questions,
    string DisplayImage,
    string PresentationHint);

/// <summary>
/// ProcessedFolders is stored as given rather than computed from Folders, so whoever builds this
/// keeps the two consistent.
/// </summary>
public sealed record HeadlessDegenerationIndexPreviewResult(
    int ProcessedFolders,
    IReadOnlyList<HeadlessDegenerationIndexPreviewFolderResult> Folders);
