/*
 * Bundles three JSON strings with the individual object, cell mask and spot segmentation
 * parameters, channel lists and optional mask adjustments into one immutable value.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// Record equality compares the list members with their own Equals, which is reference equality for
/// ordinary lists; the two adjustment options may be omitted and then stay null.
/// </summary>
public sealed record HeadlessSegmentationSettingsCreatorResult(
    string InputSettingsJson,
    string OutputSettingsJson,
    string SettingsJson,
    int CropWidth,
    int MinArea,
    int MaxArea,
    double MaxOverlap,
    double MaxHeightWidthRatio,
    int ObjectWavelength,
    string ObjectThreshold,
    int CollarPixels,
    int CellMaskWavelength,
    string CellMaskThreshold,
    int SpotWavelength,
    string SpotName,
    int SpotMinArea,
    int SpotMaxArea,
    string SpotThreshold,
    bool UseFillCloseEllipses,
    string OutputFormat,
    IReadOnlyList<string> CellMaskChannels,
    IReadOnlyList<string> SpotChannels,
    IReadOnlyList<string> ChangedSettings,
    float? MinimumForegroundAboveBackground,
    SegmentationMaskAdjustmentOptions? NucleusAdjustment = null,
    SegmentationMaskAdjustmentOptions? CollarAdjustment = null);
