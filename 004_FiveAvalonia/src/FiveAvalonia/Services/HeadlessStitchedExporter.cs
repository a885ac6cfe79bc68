/*
 * Immutable records for a headless stitched export run; each folder result holds a list of files
 * instead of an output directory.
 */
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FiveAvalonia.Services;

public sealed record HeadlessStitchedExportFolderResult(
    string Folder,
    int FilesWritten,
    IReadOnlyList<string> Files);

public sealed record HeadlessStitchedExportResult(
    int ProcessedFolders,
    int FilesWritten,
    StitchedExportSettings Settings,
    IReadOnlyList<HeadlessStitchedExportFolderResult> Folders);
