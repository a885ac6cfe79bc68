/*
 * Immutable records for reporting batch segmentation: a percent-and-message progress update,
 * overall processed and skipped folder counts, and an optional outcome for each folder.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FiveAvalonia.Services;

public sealed record BatchSegmentationProgress(int Percent, string Message);

/// <summary>
/// Folders is null when the caller omits it, so readers must handle a missing per-folder list.
/// </summary>
public sealed record BatchSegmentationResult(
    int ProcessedFolders,
    int SkippedFolders,
    IReadOnlyList<BatchSegmentationFolderResult>? Folders = null);

public sealed record BatchSegmentationFolderResult(
    string Folder,
    string? SettingsJson,
    bool Success,
    int ProcessedCount,
    string? OutputFolder,
    bool RegionAssignmentOnly,
    string? Message);
