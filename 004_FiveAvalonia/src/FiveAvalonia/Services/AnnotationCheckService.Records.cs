/*
 * Groups the private data shapes the annotation check service passes between its steps: per-plate
 * pick work, per-image render requests, pending annotation image exports, calibration snapshots
 * and a compiled annotation filter. Each record is immutable, so a value handed to another step
 * cannot be changed by it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using CoreImageLoader;
using Avalonia.Media.Imaging;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using OpenCvSharp;

namespace FiveAvalonia.Services;

public sealed partial class AnnotationCheckService
{
    private sealed partial record PickPlateWork(List<AnnotationCheckSourceRecord> Eligible, Dictionary<string, ImageCheck_Point> PointByKey, Dictionary<string, XDCE_ImageGroup> WellByKey, int WellsPerPlate, string PickPlateBase, int SubPlate, string? PickPlateName, string OutputFolder, string OutputPath, List<CmsPickListRow>? CmsRows, string? FivId, string? ExperimentRoot, string? CmsTimestamp);
    /// <summary>
    /// Carries one image to render together with its index, source record, well, calibration,
    /// point, timepoint and render key.
    /// </summary>
    private sealed record RenderRequest(int Index, AnnotationCheckSourceRecord Source, XDCE_ImageGroup Well, CalibrationSnapshot Calibration, ImageCheck_Point Point, XDCE_Image Image, int Timepoint, string RenderKey)
    {
        /// <summary>
        /// Folder and Raft read straight through to Source, so they always match the source record.
        /// </summary>
        public INCELL_Folder Folder => Source.Folder;
        public RaftInfoS Raft => Source.Raft;
    }
    private sealed record PendingAnnotationImageExport(AnnotationCheckSourceRecord Source, string CurrentAnnotation);
    private sealed record CalibrationSnapshot(CalibrationRafts Calibration, object SyncRoot);
    /// <summary>
    /// Keeps a calibration file's path, length and last write time (UTC) next to its snapshot.
    /// </summary>
    private sealed record CachedCalibrationSnapshot(string Path, long Length, DateTime LastWriteUtc, CalibrationSnapshot Snapshot);
    private sealed partial class CompiledAnnotationFilter
    {
        private readonly HashSet<string>? _wells;
        private readonly HashSet<string>? _wellsNormalized;
        private readonly HashSet<string>? _classes;
        private readonly HashSet<int>? _fovs;
        private readonly HashSet<string>? _raftIds;
        private readonly bool _filterOrigin;
        private readonly bool _wantAutomated;
        private readonly bool _wantManual;
        private readonly bool _wantOverridden;
        private readonly bool _excludeLetterFiducials;
        private readonly bool _excludeDotFiducials;
        private readonly string _legacySearch;

        /// <summary>
        /// Get-only, so it is fixed once the filter is constructed.
        /// </summary>
        public int MinimumRaftVisiblePercent { get; }
    }
}
