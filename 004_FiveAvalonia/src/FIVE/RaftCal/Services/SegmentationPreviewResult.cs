/*
 * Holds the outcome of one segmentation preview: four image tiles with their titles, optional
 * draw-command overlays for each tile, a text report, an optional degeneration index and per-stage
 * timings in milliseconds. Only the four buffers and the report are required; every other member
 * defaults to null, zero or a fixed tile title.
 */
using FIVE.RaftCal.Primitives;

namespace FIVE.RaftCal.Services;

/// <summary>
/// Record equality compares list and dictionary members by reference, so two results with equal
/// overlay contents but separate list instances are not equal.
/// </summary>
public sealed record SegmentationPreviewResult(
    ImageBuffer Original,
    ImageBuffer Thresholded,
    ImageBuffer Secondary,
    ImageBuffer Fourth,
    string Report,
    IReadOnlyList<DrawCommand>? OriginalCommands = null,
    IReadOnlyList<DrawCommand>? ThresholdCommands = null,
    IReadOnlyList<DrawCommand>? SecondaryCommands = null,
    IReadOnlyList<DrawCommand>? FourthCommands = null,
    double? DegenerationIndex = null,
    int FilteredObjectCount = 0,
    IReadOnlyList<DrawCommand>? FourthSpotLabelCommands = null,
    IReadOnlyList<DORNEVIA.MasksHelper.SpotPreviewDetail>? SpotDetails = null,
    string SpotPrimaryLabel = "Primary",
    string OriginalTileTitle = "Original",
    string ThresholdTileTitle = "Threshold",
    string SecondaryTileTitle = "Objects",
    string FourthTileTitle = "Result",
    ImageBuffer? FinalMasks = null,
    ImageBuffer? SegmentedWavelength = null,
    IReadOnlyList<DrawCommand>? SecondarySyntheticCommands = null,
    double ThresholdMilliseconds = 0,
    double ObjectDetectionMilliseconds = 0,
    double RegionsMilliseconds = 0,
    double OwnershipMilliseconds = 0,
    double SpotsMilliseconds = 0,
    IReadOnlyList<DrawCommand>? FourthSpotAssignmentCommands = null,
    IReadOnlyDictionary<int, int>? ExtendedAreaByObject = null,
    IReadOnlyList<DrawCommand>? OriginalSyntheticCommands = null,
    IReadOnlyList<DrawCommand>? RejectedCommands = null,
    ImageBuffer? FourthWithRejected = null);
