namespace FiveAvalonia.Services;

/// <summary>Outcome of a raft export: file and image counts, output directory and the files written.</summary>
public sealed record RaftExportResult(
    int FilesWritten,
    int SourceImagesProcessed,
    string OutputDirectory,
    IReadOnlyList<string> Files);
