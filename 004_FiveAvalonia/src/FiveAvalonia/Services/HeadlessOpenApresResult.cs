/*
 * Records an operation's outcome, with value equality: a success flag and message, plate lists,
 * two analysis counts, two optional paths and a download-or-update flag.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

public sealed record HeadlessOpenApresResult(
    bool Success,
    string Message,
    IReadOnlyList<string> PlateIds,
    IReadOnlyList<string> PlateFolders,
    int IncartaAnalysisCount,
    int SegAnalysisCount,
    string? ManifestPath,
    string? ExecutablePath,
    bool DownloadedOrUpdatedApres);
