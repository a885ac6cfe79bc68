/*
 * Immutable option records for segmentation, covering per-wavelength spot channel settings and
 * nucleus or collar mask adjustments.
 */
using System.ComponentModel;

namespace FiveAvalonia.Services;

/// <summary>
/// Only Wavelength is required; every other setting defaults to null, so an unset value stays
/// distinct from an explicit one.
/// </summary>
public sealed record SegmentationSpotChannelOption(
    int Wavelength,
    string? Threshold = null,
    string? Name = null,
    int? MinArea = null,
    int? MaxArea = null,
    string? Combine = null,
    string? Compartments = null,
    int? SpotMinAbove = null,
    int? MaxSeedGrowth = null,
    bool? DenseSpots = null,
    bool? RawCounts = null,
    double? ThresholdScale = null,
    string? SpotType = null);

/// <summary>
/// The property: target puts each Description on the generated property, so reflection finds it
/// there rather than on the constructor parameter.
/// </summary>
public sealed record SegmentationMaskAdjustmentOptions(
    [property: Description("Off, Expand, or Contract. Off leaves the nucleus unchanged or disables the collar.")]
    string Operation,
    [property: Description("Non-negative distance; ignored when Off.")]
    double Amount = 0,
    [property: Description("Pixels (segmentation grid), µm (calibrated), or % (each nucleus's equivalent radius). Nucleus is adjusted before Collar.")]
    string Units = "Pixels");
