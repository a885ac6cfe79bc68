/*
 * Plain data records for batch image export: progress snapshots, the final result, an internal
 * parallel-scheduling decision, overlay settings and tiles of the current view. None of them hold
 * logic beyond default values.
 */
using System;
using System.Collections.Generic;
using FIVE;
using FIVE.VelveRia;
using FIVE.RaftCal;
using FIVE.RaftCal.Primitives;

namespace FiveAvalonia.Services;

/// <summary>
/// Progress information for batch image export.
/// </summary>
public sealed record ImageExportProgress(
    int Processed,
    int Total,
    double Percent,
    string Status);

/// <summary>
/// Result returned when batch image export finishes.
/// </summary>
public sealed record ImageExportResult(
    int FilesWritten,
    int SourceImagesProcessed,
    string OutputDirectory,
    IReadOnlyList<string> Files);

/// <summary>
/// Visible only inside this assembly; pairs the parallel-or-not choice with a degree cap and a
/// Reason string.
/// </summary>
internal sealed record ImageExportSchedulingDecision(
    bool UseParallel,
    int MaxDegreeOfParallelism,
    string Reason);

/// <summary>
/// Init-only properties: the strings default to empty and every Include flag defaults to true, so a
/// bare new ImageExportOverlayOptions() turns on all overlay parts.
/// </summary>
public sealed record ImageExportOverlayOptions
{
    public string PlateId { get; init; } = "";

    public string FileName { get; init; } = "";

    /// <summary>
    /// The pixel sizes stay 0 unless set.
    /// </summary>
    public double PixelWidthMicrons { get; init; }

    public double PixelHeightMicrons { get; init; }

    public bool IncludeFileName { get; init; } = true;

    public bool IncludeMicronInfo { get; init; } = true;

    public bool IncludeScaleBar { get; init; } = true;

    public string AdditionalOverlayText { get; init; } = "";
}

public sealed record CurrentViewTile(
    int QuadrantIndex,
    ImageBuffer Buffer,
    XDCE_Image Image);
