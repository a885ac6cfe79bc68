/*
 * Same shape as AutoRaftAnnotationResult but without a raft count; a positional record with value
 * equality and init-only properties.
 */
namespace FiveAvalonia.Services;

public sealed record SegObjectsAnnotationImportResult(
    bool Success,
    string SourceFile,
    int RowsRead,
    int PointsWritten,
    int WellsWritten,
    int ExistingPointsReplaced,
    int SkippedRows,
    string Report);
