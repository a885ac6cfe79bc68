/*
 * Immutable result records for a headless histogram export: one per processed folder, plus a
 * summary for the run.
 */
namespace FiveAvalonia.Services;

public sealed record HeadlessHistogramExportFolderResult(
    string Folder,
    int FilesWritten,
    string OutputDirectory);

public sealed record HeadlessHistogramExportResult(
    int ProcessedFolders,
    int FilesWritten,
    IReadOnlyList<HeadlessHistogramExportFolderResult> Folders);
