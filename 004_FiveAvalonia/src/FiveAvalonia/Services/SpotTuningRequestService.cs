/*
 * Two immutable records carry spot-tuning data: one holds optional request settings, the other one
 * result with its parameters, accepted spot count, report and preview paths.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// Every setting except Stage defaults to null, so a caller can leave it unset; Stage defaults to
/// "all".
/// </summary>
public sealed record SpotTuningOptions(
    int? Wavelength = null,
    string Stage = "all",
    string? PreviewField = null,
    int? ObjectId = null,
    string? Background = null,
    int? MinAbove = null,
    int? MaxGrowth = null,
    bool? DenseSpots = null,
    int? MinArea = null,
    int? MaxArea = null,
    string? Threshold = null,
    bool? ExtendedEnabled = null,
    string? ExtendedReach = null,
    string? ExtendedUnits = null,
    IReadOnlyList<int>? ExcludeObjectIds = null,
    double? ThresholdScale = null,
    string? SpotType = null,
    bool? Bounding = null);

/// <summary>
/// FullFovPreviewPath and Benchmark may be null, while Suggested and Bounding default to false.
/// </summary>
public sealed record SpotTuningChoice(
    string Value,
    string RowToken,
    int MinAbove,
    int MaxGrowth,
    bool DenseSpots,
    bool ExtendedEnabled,
    string ExtendedReach,
    string ExtendedUnits,
    int AcceptedSpots,
    string Report,
    string PreviewPath,
    string? FullFovPreviewPath = null,
    bool Suggested = false,
    SpotBenchmarkMetrics? Benchmark = null,
    bool Bounding = false);
