/*
 * Immutable result holding two update counts and a warning that defaults to empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FIVE.VelveRia;

public sealed class ImageCheckCalibrationMigrationResult
{
    public int FilesUpdated { get; init; }
    public int PointsUpdated { get; init; }
    public string Warning { get; init; } = "";
}
