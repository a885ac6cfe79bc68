/*
 * Immutable records that pair local and machine plate-map path lists with local and experiment
 * prep-map paths, both planned and as reported after a pick-list export along with a message.
 */
using System;
using System.Collections.Generic;

namespace FiveAvalonia.Services;

public sealed record CmsPickListPlannedPaths(
    IReadOnlyList<string> LocalPlateMapPaths,
    IReadOnlyList<string> MachinePlateMapPaths,
    string LocalPrepMapPath,
    string ExperimentPrepMapPath);

public sealed record CmsPickListExportResult(
    IReadOnlyList<string> LocalPlateMapPaths,
    IReadOnlyList<string> MachinePlateMapPaths,
    string LocalPrepMapPath,
    string ExperimentPrepMapPath,
    string Message)
{
    /// <summary>
    /// Builds a result with empty path lists and empty path strings, so only the message carries
    /// information.
    /// </summary>
    public static CmsPickListExportResult Skipped(string message) =>
        new(Array.Empty<string>(), Array.Empty<string>(), "", "", message);
}
