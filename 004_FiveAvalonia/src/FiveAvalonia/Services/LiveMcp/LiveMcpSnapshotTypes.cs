/*
 * Three immutable records form a nested snapshot: the main record holds folder paths, filter
 * flags, busy and status text, and lists of plate and analysis records.
 */
using System;
using System.Collections.Generic;

namespace FiveAvalonia.Services.LiveMcp;

/// <summary>
/// Both analysis lists use one record type, which keeps a Kind field for telling entries apart.
/// </summary>
public sealed record LiveMcpMainSnapshot(
    bool HasMainWindow,
    string SelectedFolderPath,
    string OutputFolderPath,
    string DefaultFolderPath,
    string SearchText,
    bool OnlyAnalyses,
    bool RaftsOnly,
    bool OnlyToday,
    bool IsBusy,
    string StatusMessage,
    string SelectedPlateSummary,
    string SelectedPlateTypeSummary,
    IReadOnlyList<string> RecentSourceFolders,
    IReadOnlyList<LiveMcpPlateSnapshot> VisiblePlates,
    IReadOnlyList<LiveMcpAnalysisSnapshot> IncartaAnalyses,
    IReadOnlyList<LiveMcpAnalysisSnapshot> SegAnalyses);

/// <summary>
/// Holds the counts of both analysis kinds next to a summary string.
/// </summary>
public sealed record LiveMcpPlateSnapshot(
    string PlateId,
    string FolderPath,
    string Aqp,
    string LatestEvent,
    int IncartaCount,
    int SegCount,
    string AnalysisSummary,
    bool Selected);

/// <summary>
/// The LastModified timestamp is nullable, so it may be absent.
/// </summary>
public sealed record LiveMcpAnalysisSnapshot(
    string Kind,
    string Display,
    string FolderPath,
    bool Selected,
    bool Exists,
    DateTime? LastModified);
