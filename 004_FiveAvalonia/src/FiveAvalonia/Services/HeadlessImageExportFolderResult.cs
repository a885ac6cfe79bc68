/*
 * Immutable per-folder result: folder, count of files written, output directory.
 */
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FiveAvalonia.Services;

public sealed record HeadlessImageExportFolderResult(
    string Folder,
    int FilesWritten,
    string OutputDirectory);
