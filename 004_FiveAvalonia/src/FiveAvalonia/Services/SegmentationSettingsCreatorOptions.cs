/*
 * Holds segmentation settings as one immutable record in which every property is nullable and
 * defaults to null, so a caller can name only the values it wants and leave the rest unset.
 */
using System.Text.Json;

namespace FiveAvalonia.Services;

/// <summary>
/// As a positional record it gets value equality and with-expressions for changed copies; the two
/// list properties compare by the list's own Equals, so separate lists holding equal items make two
/// records unequal unless the list type overrides equality.
/// </summary>
public sealed record SegmentationSettingsCreatorOptions(
    int? CropWidth = null,
    int? MinArea = null,
    int? MaxArea = null,
    double? MaxOverlap = null,
    double? MaxHeightWidthRatio = null,
    int? ObjectWavelength = null,
    string? ObjectThreshold = null,
    int? CollarPixels = null,
    int? CellMaskWavelength = null,
    string? CellMaskThreshold = null,
    int? SpotWavelength = null,
    string? SpotName = null,
    int? SpotMinArea = null,
    int? SpotMaxArea = null,
    string? SpotThreshold = null,
    bool? UseFillCloseEllipses = null,
    string? OutputFormat = null,
    IReadOnlyList<SegmentationCellMaskChannelOption>? CellMaskChannels = null,
    IReadOnlyList<SegmentationSpotChannelOption>? SpotChannels = null,
    float? MinimumForegroundAboveBackground = null,
    SegmentationAdvancedSettingsOptions? AdvancedSettings = null,
    string? SegmentationMode = null,
    string? ObjectName = null,
    string? SegmentationModel = null,
    string? SegmentationModelMetadata = null,
    int? SpotBinFactor = null,
    bool? ExtendedEnabled = null,
    string? ExtendedReach = null,
    string? ExtendedUnits = null,
    string? SplittingAlgorithm = null,
    SegmentationMaskAdjustmentOptions? NucleusAdjustment = null,
    SegmentationMaskAdjustmentOptions? CollarAdjustment = null,
    WavelengthDisplayOptions? WavelengthDisplay = null);
