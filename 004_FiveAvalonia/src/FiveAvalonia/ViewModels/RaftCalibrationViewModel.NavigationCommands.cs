/*
 * Binds navigation, zoom, segmentation and export commands to shared helpers by passing fixed step
 * sizes, edges or modes. It also supplies the can-execute checks those commands use. Most export
 * and segmentation checks require loaded XDCE data and also require that the matching background
 * job (segmentation/DI or export) is not running. Small static helpers parse parameter strings and
 * fill by-ref accumulator structs that drop duplicates while keeping first-seen order. A few
 * nested types hold the state of an annotation shape drag and the undo records for image-check
 * edits.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FIVE;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using FiveAvalonia.Services;
using OpenCvSharp;
using FiveAvalonia.Controls;
using AvaloniaMedia = Avalonia.Media;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : Mvvm.ObservableObject
{
    /// <summary>
    /// Accumulator passed by ref to AddAnnotationName. The struct is readonly, but its members are
    /// reference-typed collections, so every copy shares the same set and list. Names accumulate in
    /// first-seen order.
    /// </summary>
    private readonly struct AnnotationNameScope
    {
        public HashSet<string> seen
        {
            get;
            init;
        }

        public List<string> names
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Each tuple holds the path, the file's last write time in UTC, the folder time converted to
    /// UTC, and the run number. Entries are added by AddSearchPath.
    /// </summary>
    private readonly struct SearchPathScope
    {
        public List<ValueTuple<string, DateTime, DateTime, int>> candidates
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Filled by AddCandidate. The seen set holds the dedup keys, and the images list holds the
    /// surviving images in insertion order.
    /// </summary>
    private readonly struct ImageCandidateScope
    {
        public HashSet<string> seen
        {
            get;
            init;
        }

        public List<XDCE_Image> images
        {
            get;
            init;
        }
    }

    private void MoveFovPrevious() => MoveFov(-4);

    private void MoveFovNext() => MoveFov(4);

    private void MoveTimePointPrevious() => MoveTimePoint(-1);

    private void MoveTimePointNext() => MoveTimePoint(1);

    private void MoveRowUpAlternate() => MoveSquareRow(-1);

    private void MoveRowDownAlternate() => MoveSquareRow(1);

    /// <summary>
    /// Single-column steps keep the current band, but the five-column page steps pass rememberDirection
    /// false.
    /// </summary>
    private void MoveColumnLeftAlternate() => MoveSquareColumn(-1, rememberDirection: true);

    private void MoveColumnRightAlternate() => MoveSquareColumn(1, rememberDirection: true);

    private void MoveRowUp() => MoveSquareRow(-1);

    private void MoveRowDown() => MoveSquareRow(1);

    private void MoveColumnLeft() => MoveSquareColumn(-1, rememberDirection: true);

    private void MoveColumnRight() => MoveSquareColumn(1, rememberDirection: true);

    private void PageRowUp() => MoveSquareRow(-5);

    private void PageRowDown() => MoveSquareRow(5);

    private void PageColumnLeft() => MoveSquareColumn(-5, rememberDirection: false);

    private void PageColumnRight() => MoveSquareColumn(5, rememberDirection: false);

    private void JumpToFirstRowFirstColumn() => JumpSquareGrid(GridJumpEdge.First, GridJumpEdge.First);

    private void JumpToFirstRowLastColumn() => JumpSquareGrid(GridJumpEdge.First, GridJumpEdge.Last);

    private void JumpToLastRowFirstColumn() => JumpSquareGrid(GridJumpEdge.Last, GridJumpEdge.First);

    private void JumpToLastRowLastColumn() => JumpSquareGrid(GridJumpEdge.Last, GridJumpEdge.Last);

    private void ExitSquareMode() => SquareMode = false;

    private void PreviewSegmentationForeground() => PreviewSegmentation(PreviewMode.Segmentation);

    private void CommitSegmentationParams() => CommitWavelengthParams("Segmentation");

    private void PreviewDegenerationIndex() => PreviewSegmentation(PreviewMode.DI);

    private void CommitDegenerationIndexParams() => CommitWavelengthParams("DI");

    /// <summary>
    /// The UI is reset from a null config first, and the clipping config is applied afterwards.
    /// </summary>
    private void RestoreDefaultClipping()
    {
        ApplyLoadedClippingConfigToUi(null);
        ApplyClippingConfig();
    }

    private bool CanZoomIn() => ZoomScale < ZoomScaleMax;

    private bool CanZoomOut() => ZoomScale > ZoomScaleMin;

    private bool CanResetZoom() => IsZoomAdjusted;

    private Task SegmentObjectsSettingsAsync() => OpenSegSettingsAsync(diMode: false);

    private Task DegenerationIndexSettingsAsync() => OpenSegSettingsAsync(diMode: true);

    /// <summary>
    /// If Folder, XDCE or Images is null, the lifted comparison of a null int? with 0 is false, so
    /// the command stays disabled.
    /// </summary>
    private bool CanAcquireSegmentationAndDegenerationIndex() =>
        Folder?.XDCE?.Images?.Count > 0 && !IsSegmentationDiRunning;

    private bool CanStopSegmentationDiRun() => IsSegmentationDiRunning;

    private bool CanShowAnnotations() =>
        Folder?.XDCE?.Wells?.Count > 0 && _hasClassifiedSegRun && !IsSegmentationDiRunning;

    private bool CanCalculateCrop() =>
        Folder?.XDCE?.Wells?.Count > 0 && !IsSegmentationDiRunning;

    /// <summary>
    /// Needs at least one tile with a loaded image buffer, and no export may already be running.
    /// </summary>
    private bool CanCompositeExport() =>
        Tiles.Any(t => t.ImageBuffer != null) && !IsExportRunning;

    private bool CanCreateTimelapse() =>
        Folder?.XDCE?.Images?.Count > 0 && !IsExportRunning;

    private bool CanExportCalibratedRafts() =>
        Folder?.XDCE?.Images?.Count > 0 && HasCalibratedRafts && !IsExportRunning;

    private bool CanExportImages() =>
        Folder?.XDCE?.Images?.Count > 0 && !IsExportRunning;

    /// <summary>
    /// The cast to object makes this a plain reference null test that skips any == overload on
    /// Folder's type.
    /// </summary>
    private bool CanExportFolder() =>
        (object?)Folder != null && !IsExportRunning;

    private bool HasWells() =>
        Folder?.XDCE?.Wells?.Count > 0;

    private bool CanExportAnnotations() =>
        HasAnnotations && !IsExportRunning;

    private bool CanExportWells() =>
        Folder?.XDCE?.Wells?.Count > 0 && !IsExportRunning;

    private bool CanCancelExport() => IsExportRunning;

    private void ToggleSeeCalibrationMode()
    {
        SeeCalibrationMode = !SeeCalibrationMode;
    }

    /// <summary>
    /// Viewing calibration is allowed while see-calibration mode is on, or once a calibration has
    /// completed.
    /// </summary>
    private bool CanViewCalibration() => SeeCalibrationMode || HasCompletedCalibration;

    private void SetTileImageSize700() => SetTileImageSize(700d);

    /// <summary>
    /// A null name becomes "" and is trimmed, and empty results are skipped. HashSet.Add returns
    /// false for a repeat, so only the first occurrence is listed. For example, " Live " and then
    /// "Live" yield one entry, "Live".
    /// </summary>
    private static void AddAnnotationName(string? name, ref AnnotationNameScope acc)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length > 0 && acc.seen.Add(trimmed))
            acc.names.Add(trimmed);
    }

    private static void AddSearchPath(
        string? path,
        DateTime folderTime,
        int runNumber,
        ref SearchPathScope acc)
    {
        // Blank paths and files that do not exist on disk are dropped silently.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        DateTime writeTime;
        // If reading the timestamp throws, DateTime.MinValue is used so the path is still
        // recorded.
        try
        {
            writeTime = File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            writeTime = DateTime.MinValue;
        }

        // ToUniversalTime treats a folder time of Unspecified kind as local time before converting
        // it.
        acc.candidates.Add((path, writeTime, folderTime.ToUniversalTime(), runNumber));
    }

    /// <summary>
    /// Zero or negative wavelengths map to OffChoice, and any other value maps to its number text.
    /// For example, 0 gives OffChoice and 488 gives "488".
    /// </summary>
    internal static string FormatWavelengthParamChoice(int wavelength)
        => wavelength <= 0 ? OffChoice : wavelength.ToString();

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. For example, (null, "  ", "
    /// a ") gives "a". If every value is blank, it returns "".
    /// </summary>
    internal static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return "";
    }

    /// <summary>
    /// Each literal is an exact, case-sensitive ordinal match. The remaining labels come from the
    /// constant fields and from IsAnyField's check against the three override field names.
    /// </summary>
    internal static bool IsWavelengthParamOption(string label)
    {
        return string.Equals(label, "DI_Fragmented_CompactnessThresh", StringComparison.Ordinal)
            || string.Equals(label, "DI_Max_Area_Bounding", StringComparison.Ordinal)
            || string.Equals(label, "DI_MinPerimeterDensity", StringComparison.Ordinal)
            || string.Equals(label, "DI_Slice_ModulusFactor_PreBin", StringComparison.Ordinal)
            || string.Equals(label, "SegDI_BinFactor", StringComparison.Ordinal)
            || string.Equals(label, "Minimum_Threshold", StringComparison.Ordinal)
            || string.Equals(label, "UseFillCloseEllipses(y)", StringComparison.Ordinal)
            || string.Equals(label, "ClipPostThresh(y)", StringComparison.Ordinal)
            || string.Equals(label, Legacy8BitThresholdingField, StringComparison.Ordinal)
            || IsAnyField(label, BgMinAboveOverrideField, LegacyFriendlyBgMinAboveOverrideField, LegacyBgMinAboveOverrideField);
    }

    /// <summary>
    /// Works like FirstNonEmpty, but a value that is only "-" after trimming is also skipped. For
    /// example, (" - ", " x ") gives "x".
    /// </summary>
    internal static string FirstNonSentinel(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value) && value.Trim() != "-")
                return value.Trim();
        }

        return "";
    }

    /// <summary>
    /// After trimming, any text that starts with Y or T, ignoring case, counts as yes, so "y",
    /// "Yes" and "TRUE" all pass. The digit case needs the exact text "1", so "10" and "0" return
    /// false, as do null and blank input.
    /// </summary>
    internal static bool IsYesString(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        var t = s.Trim();
        return t.StartsWith("Y", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("T", StringComparison.OrdinalIgnoreCase)
            || t.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Images are keyed by FullPath. When FullPath is blank, the key is the well, FOV, time order,
    /// wavelength and file name joined with '|'. The first image for each key is kept, and later
    /// matches are ignored.
    /// </summary>
    private static void AddCandidate(XDCE_Image? image, ref ImageCandidateScope acc)
    {
        if (image == null) return;

        var key = !string.IsNullOrWhiteSpace(image.FullPath)
            ? image.FullPath
            : $"{image.WellLabel}|{image.FOV}|{image.TimeSeriesOrder}|{image.wavelength}|{image.FileName}";
        if (acc.seen.Add(key))
            acc.images.Add(image);
    }

    /// <summary>
    /// State for a single annotation shape drag. The tile, well and start point are required when
    /// the drag is created. End, Edited and Moved change as the pointer moves. Handle is -1 unless
    /// it is set when the object is created.
    /// </summary>
    private sealed class AnnotationShapeDrag
    {
        public required RaftTilePreview Tile { get; init; }

        public required XDCE_ImageGroup Well { get; init; }

        public required TimeRegionPoint Start { get; init; }

        public TimeRegionPoint End { get; set; }

        public FIVE.ImageCheck.ImageCheckShape Shape { get; init; }

        public int Sides { get; init; }

        public bool RightClick { get; init; }

        public double MinimumSize { get; init; }

        public (double Left, double Top, double SizeInField) DefaultBox { get; init; }

        public FIVE.ImageCheck.ImageCheck_Point? Target { get; init; }

        public double FullPerScreen { get; init; }

        public int Handle { get; init; } = -1;

        public List<TimeRegionPoint>? Original { get; init; }

        public List<TimeRegionPoint>? Edited { get; set; }

        public bool Moved { get; set; }

    }

    /// <summary>
    /// Undo record that restores a removed image-check region. Along with the base record's well
    /// and point list, it keeps the point, the region, the point's X/Y coordinates and the plate
    /// coordinates.
    /// </summary>
    private sealed record RestoreImageCheckRegionUndoAction(
        XDCE_ImageGroup Well, ImageCheck_PointList PointList, ImageCheck_Point Point,
        ImageCheckRegion Region, float X, float Y, double PlateX, double PlateY)
        : ImageCheckUndoAction(Well, PointList);

    /// <summary>
    /// Base record for image-check undo entries, each tied to a well and the point list it changed.
    /// </summary>
    private abstract record ImageCheckUndoAction(XDCE_ImageGroup Well, ImageCheck_PointList PointList);

    private sealed partial record RemoveImageCheckPointUndoAction(
        XDCE_ImageGroup Well, ImageCheck_PointList PointList, ImageCheck_Point Point, string AnnotationLabel)
        : ImageCheckUndoAction(Well, PointList);
}
