/*
 * Immutable records reporting a headless raft export: per-folder outcomes, plus a run summary.
 */
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FiveAvalonia.Services;

public sealed record HeadlessRaftExportFolderResult(
    string Folder,
    int FilesWritten,
    string OutputDirectory);

/// <summary>
/// Carries the RaftExportSettings next to the totals and folder list.
/// </summary>
public sealed record HeadlessRaftExportResult(
    int ProcessedFolders,
    int FilesWritten,
    RaftExportSettings Settings,
    IReadOnlyList<HeadlessRaftExportFolderResult> Folders);
