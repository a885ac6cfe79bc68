/*
 * Immutable result records that report what a headless run produced: counts of inputs and copied
 * files, plus the paths it wrote. Because they are records, two instances with the same values
 * compare equal.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

public sealed record HeadlessSegCompilationResult(
    int InputAnalysisFolders,
    string OutputFolder,
    string CellFilePath,
    string AggFilePath,
    string DIFilePath,
    string SpotsFilePath,
    int HistogramFilesCopied,
    int SupplementalFilesCopied);

public sealed record HeadlessIncartaCompilationResult(
    int InputAnalysisFolders,
    string OutputFolder,
    IReadOnlyList<string> CsvFiles);

/// <summary>
/// Has the same fields as HeadlessTecanDecodeResult but is a separate type, so instances of the two
/// never compare equal and do not convert implicitly.
/// </summary>
public sealed record TecanDecodeResult(
    string InputFile,
    string OutputFolder,
    string PreCsvPath,
    string PostCsvPath);

public sealed record HeadlessTecanDecodeResult(
    string InputFile,
    string OutputFolder,
    string PreCsvPath,
    string PostCsvPath);

public sealed record HeadlessPlateTraversalResult(
    int RootCount,
    int PlateCount,
    string OutputJsonPath,
    string OutputListPath,
    IReadOnlyList<PlateTraversalItem> Plates);
