/*
 * Immutable records describing an annotation import: one per folder with its row and point counts,
 * success flag and report, and one for the whole run that holds those folder results.
 */
namespace FiveAvalonia.Services;

public sealed record HeadlessSegAnnotationImportFolderResult(
    string Folder,
    string SourceFile,
    bool Success,
    int RowsRead,
    int PointsWritten,
    int WellsWritten,
    int ExistingPointsReplaced,
    int SkippedRows,
    string Report);

/// <summary>
/// The run record repeats the folder record's count fields and adds folder tallies, a
/// SegObjectsPath string and a read-only list of folder results.
/// </summary>
public sealed record HeadlessSegAnnotationImportResult(
    int ProcessedFolders,
    int SuccessfulFolders,
    int RowsRead,
    int PointsWritten,
    int WellsWritten,
    int ExistingPointsReplaced,
    int SkippedRows,
    string SegObjectsPath,
    IReadOnlyList<HeadlessSegAnnotationImportFolderResult> Folders);
