/*
 * Holds one pick-list row as plain strings, with SourceName optional and empty by default.
 */
namespace FiveAvalonia.Services;

public sealed record CmsPickListRow(
    string MlPlateIndex, string RaftId, string MlClassLayout,
    string PredictedClass, string Rank, string CellsPerRaft,
    string PickSubPlate, string ModelAtPick, string SourceName = "");
