/*
 * Declares two immutable positional records that carry data but no logic: the larger one bundles
 * identifiers, detection settings, image strings, notes and preview questions, and holds a list of
 * the smaller record, one per stage, so a complete tuning outcome travels as one value.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using FIVE.Geometry;

namespace FiveAvalonia.Services;

/// <summary>
/// Record equality compares Choices by list reference, not by content, so two comparisons holding
/// identical choices in separate lists are unequal.
/// </summary>
public sealed record SpotTuningComparison(
    string Stage,
    string DisplayImage,
    IReadOnlyList<SpotTuningChoice> Choices,
    string? FullFovDisplayImage = null,
    string? CropDisplayImage = null,
    string? BenchmarkNote = null);

/// <summary>
/// The trailing parameters have defaults and may be omitted at construction; ObjectId and
/// ObjectRectangle are nullable, so a result can describe no particular object.
/// </summary>
public sealed record HeadlessSpotTuningResult(
    string Folder,
    string Well,
    int Fov,
    int TimePoint,
    int Wavelength,
    int? ObjectId,
    RectangleF? ObjectRectangle,
    string SettingsJson,
    string RowToken,
    int SpotBinFactor,
    int MinAbove,
    int MaxGrowth,
    bool DenseSpots,
    string? UnbinnedFovPath,
    string RepresentativeObjectPath,
    string CurrentPreviewPath,
    IReadOnlyList<SpotTuningComparison> Comparisons,
    IReadOnlyList<SegmentationPreviewQuestion> Questions,
    string DisplayImage,
    string PresentationHint,
    IReadOnlyList<string> Notes,
    string? NextStage = null,
    bool RawCounts = false,
    double? ThresholdScale = null,
    string? SpotType = null,
    string? DetectionMethod = null,
    bool DisplayLevelsAffectDetection = true,
    bool Bounding = false,
    string? Compartments = null);
