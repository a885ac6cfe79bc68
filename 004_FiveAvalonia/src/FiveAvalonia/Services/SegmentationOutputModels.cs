/*
 * Two immutable positional records carry the inputs for one plate segmentation run and the summary
 * that run reports back.
 */
using FIVE.VelveRia;
using DORNEVIA;
using DORNEVIA.Seg;
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Threading;

namespace FiveAvalonia.Services;

/// <summary>
/// CancellationToken defaults to a token that never cancels and PreferredPreviewImage defaults to
/// null, so callers may omit both.
/// </summary>
public sealed record SegmentationPlateRunRequest(
    bool UseRafts,
    DateTime Start,
    ConcurrentDictionary<string, XDCE_ImageGroup> ImageParts,
    CropImageSettings CropSettings,
    INCELL_WV_Notes WvNotes,
    ImageQueue ImageQueue,
    BackgroundWorker Worker,
    INCELL_Folder? AnnotationFolder,
    bool Batch,
    int BatchPlateCount,
    CancellationToken CancellationToken = default,
    XDCE_Image? PreferredPreviewImage = null);

/// <summary>
/// OutputFolder is nullable, so a result may name no output folder.
/// </summary>
public sealed record SegmentationPlateRunResult(
    string PlateId,
    int ProcessedCount,
    string? OutputFolder,
    bool RegionAssignmentOnly,
    string Summary);
