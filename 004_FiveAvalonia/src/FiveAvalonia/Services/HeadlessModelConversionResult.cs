/*
 * Immutable record holding one conversion's paths, kind, input shape, opset, exit code and log.
 */
namespace FiveAvalonia.Services;

public sealed record HeadlessModelConversionResult(
    string InputPath,
    string OutputOnnxPath,
    string OutputMetadataPath,
    string MetadataPath,
    string Kind,
    string InputShape,
    int OpsetVersion,
    int ExitCode,
    string Log);
