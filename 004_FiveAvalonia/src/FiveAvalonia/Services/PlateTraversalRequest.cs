/*
 * Immutable records for a plate traversal: the request takes root paths plus optional prefix, flag
 * and UTC date-bound filters, each defaulted so only Roots is required; found plates become items
 * gathered into the result.
 */
namespace FiveAvalonia.Services;

public sealed record PlateTraversalRequest(
    IReadOnlyList<string> Roots,
    string Prefix = "",
    bool RaftsOnly = false,
    bool OnlyWithAnalysis = false,
    DateTime? CreatedAfterUtc = null,
    DateTime? CreatedBeforeUtc = null,
    DateTime? ModifiedAfterUtc = null,
    DateTime? ModifiedBeforeUtc = null,
    int MaxDepth = 0,
    string? OutputFolder = null);

public sealed record PlateTraversalItem(
    string PlateId,
    string Path,
    DateTime CreatedUtc,
    DateTime ModifiedUtc,
    bool HasMetadata,
    bool HasRafts,
    bool HasAnalysis);

/// <summary>
/// Both output paths are nullable, so a result can hold plates without any output file path.
/// </summary>
public sealed record PlateTraversalResult(
    int RootCount,
    int PlateCount,
    string? OutputJsonPath,
    string? OutputListPath,
    IReadOnlyList<PlateTraversalItem> Plates);
