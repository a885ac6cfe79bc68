using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// Inputs to the pick pipeline. Folders carry their already-loaded records;
/// Filter selects which records qualify; the rest configures plate grouping,
/// output locations, and naming.
/// </summary>
public sealed record PickPlateRequest(
    IReadOnlyList<INCELL_Folder> Folders,
    AnnotationFilter Filter,
    bool IncludePickedRafts = false,
    int WellsPerPlate = 96,
    string? OutputFolder = null,
    string? CmsPickListRoot = null,
    string? PickPlateName = null,
    string? CmsTimestamp = null,
    IReadOnlyList<AnnotationCheckSourceRecord>? CandidateRecords = null);
