using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// Inputs for the two-loop export (manual + automated). Each pipeline runs only
/// when its corresponding flag is true; setting both writes both layouts.
/// </summary>
public sealed record AnnotationExportRequest(
    IReadOnlyList<AnnotationCheckSourceRecord> Sources,
    IReadOnlyDictionary<string, string> EditedAnnotations,
    string OutputFolder,
    bool ExportManualImages,
    bool ExportAutomatedImages,
    bool SaveBackAnnotations,
    bool ExportSingleFolder,
    wvDisplayParams DisplayParams,
    int CropSize,
    IProgress<string>? Progress = null,
    CancellationToken CancellationToken = default,
    bool SquareOnly = true,
    int RotationDegrees = 0);
