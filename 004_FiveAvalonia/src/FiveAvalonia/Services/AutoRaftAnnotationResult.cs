/*
 * Immutable positional record with value equality, returning one annotation run's success flag,
 * source file, row/raft/point/well counts and report text.
 */
namespace FiveAvalonia.Services;

public sealed record AutoRaftAnnotationResult(
    bool Success,
    string SourceFile,
    int RowsRead,
    int RaftsMatched,
    int PointsWritten,
    int WellsWritten,
    int ExistingPointsReplaced,
    int SkippedRows,
    string Report);
