/*
 * Immutable record that bundles the paths, mapping verdict, channel details and warnings
 * describing a finished conversion, with no behavior of its own.
 */
namespace FiveAvalonia.Services;

public sealed record IncartaToSegConversionResult(
    string InputFolder,
    string OutputPath,
    string ReportPath,
    string ChosenProfile,
    string MappingStatus,
    string MappingConfidence,
    int ChannelCount,
    int ObjectWavelength1Based,
    string SegmentationDisplayName,
    IReadOnlyList<string> Warnings);
