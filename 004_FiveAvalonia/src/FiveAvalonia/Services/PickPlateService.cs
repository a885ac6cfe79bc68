/*
 * Three immutable positional records carry pick-plate data as plain values, with no behaviour of
 * their own: a plan, a result with matching names and paths, and a clear result holding counts and
 * a report.
 */
namespace FiveAvalonia.Services;

/// <summary>
/// Compared with PickPlateResult, this adds WellsPerPlate, ExperimentPrepMapPath and
/// CmsPickListRoot, and holds EligibleRafts where the result holds counts.
/// </summary>
public sealed record PickPlatePlan(
    int EligibleRafts,
    int WellsPerPlate,
    string PickPlateName,
    string OutputPath,
    string OutputFolder,
    IReadOnlyList<string> CmsPlateMapPaths,
    IReadOnlyList<string> CmsMachineCopyPaths,
    string PrepMapPath,
    string ExperimentPrepMapPath,
    string CmsPickListRoot,
    string Report,
    IReadOnlyList<AnnotationCheckSourceRecord> Records);

/// <summary>
/// Drops three plan fields and has RaftsWritten and XmlFilesSaved in place of EligibleRafts.
/// </summary>
public sealed record PickPlateResult(
    int RaftsWritten,
    int XmlFilesSaved,
    string PickPlateName,
    string OutputPath,
    string OutputFolder,
    IReadOnlyList<string> CmsPlateMapPaths,
    IReadOnlyList<string> CmsMachineCopyPaths,
    string PrepMapPath,
    string Report,
    IReadOnlyList<AnnotationCheckSourceRecord> Records);

public sealed record ClearPickedResult(
    int AnnotationsCleared,
    int XmlFilesSaved,
    string Report);
