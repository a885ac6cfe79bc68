/*
 * Turns per-file brightness samples into gain and level text for wavelength rows, and drives the
 * magnified preview that follows the pointer over image tiles. On the brightness side,
 * ComputeBrightnessMeasurements decodes files in parallel and
 * BuildBrightnessStateFromDecodedPoints fills up to three slots per channel through
 * StoreBrightnessMeasurement. TryCompleteAlgorithmicBrightnessFromState then averages those slots
 * into row text. On the zoom side, UpdateZoomPreview maps the pointer to an image pixel and tracks
 * a hover candidate, which the timer turns into a pinned anchor after a dwell. RenderZoomPreview
 * draws the crop and records the tile, scale and center it used. Refreshes try the pinned anchor
 * first, then the last hovered point, then a fallback anchor built from the first tile that has an
 * image.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CoreImageLoader;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA.Utilities;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using SkiaSharp;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject {
    /// <summary>
    /// A path listed under both a transmitted-light channel and another channel is decoded only
    /// once, with the transmitted-light routine, and that single result feeds both buckets. A file
    /// that fails to decode is logged and dropped, so a channel whose files all fail gets no entry
    /// at all.
    /// </summary>
    internal static RaftCalBrightnessState ComputeBrightnessMeasurements(
        Dictionary<int, List<string>> fovPathsByChannel,
        IReadOnlySet<int>? transmittedLightChannels = null) {
        // Decode each distinct file once and reuse the points across all of its channel
        // buckets instead of re-reading and scanning it per (channel, path) pair.
        var distinctPaths = fovPathsByChannel.Values
            .SelectMany(p => p)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When transmittedLightChannels is null the null-conditional yields null, which is not
        // true, so the set is empty and every file goes through ComputePointsForFile. It uses the
        // same case-insensitive comparer as distinctPaths so that lookups agree.
        var transmittedPaths = new HashSet<string>(
            fovPathsByChannel
                .Where(kv => transmittedLightChannels?.Contains(kv.Key) == true)
                .SelectMany(kv => kv.Value),
            StringComparer.OrdinalIgnoreCase);
        // A concurrent dictionary is needed because the Parallel.ForEach body below writes results
        // from several threads at once.
        var pointsByPath = new ConcurrentDictionary<string, (ushort Black, ushort White)>(
            StringComparer.OrdinalIgnoreCase);
        // Files finish in arbitrary order, but that does not matter: the loop below rebuilds each
        // channel's list in that channel's own path order.
        Parallel.ForEach(distinctPaths, path => {
            try {
                pointsByPath[path] = transmittedPaths.Contains(path)
                    ? CoreLogic.ComputeTransmittedLightPointsForFile(path)
                    : CoreLogic.ComputePointsForFile(path);
            } catch (Exception ex) {
                // The failed path gets no entry, and the ContainsKey filter below skips it
                // silently.
                Trace.WriteLine($"Brightness decode failed for {path}: {ex.Message}");
            }
        });
        var pointsByChannel = new Dictionary<int, IReadOnlyList<(ushort Black, ushort White)>>();
        foreach (var (channel, paths) in fovPathsByChannel) {
            // Duplicate paths within one channel's list are kept. A file listed twice therefore
            // contributes two identical points.
            var points = paths
                .Where(pointsByPath.ContainsKey)
                .Select(p => pointsByPath[p])
                .ToList();
            // Channels left with no decoded points are omitted rather than stored as empty lists.
            if (points.Count > 0) {
                pointsByChannel[channel] = points;
            }
        }

        return BuildBrightnessStateFromDecodedPoints(pointsByChannel);
    }

    // Routes already-decoded values channel -> wavelength, up to three points each, so callers
    // can reuse one decode across many channel buckets.
    internal static RaftCalBrightnessState BuildBrightnessStateFromDecodedPoints(
        IReadOnlyDictionary<int, IReadOnlyList<(ushort Black, ushort White)>> pointsByChannel) {
        var brightnessState = new RaftCalBrightnessState {
            NonAlgorithmicBrightness = false
        };

        foreach (var (channel, points) in pointsByChannel) {
            if (points.Count == 0) {
                continue;
            }

            // Exactly three slots are always filled per channel, cycling through whatever points
            // exist. For example, points [A, B] fill the slots with A, B, A, and a single point
            // fills all three. Points beyond the third are ignored.
            for (int slot = 0; slot < 3; slot++) {
                var (black, white) = points[slot % points.Count];
                StoreBrightnessMeasurement(brightnessState, black, white, channel);
            }
        }

        return brightnessState;
    }

    /// <summary>
    /// The channel number is used directly as the wavelength index, and indexes outside
    /// MeasurementCount are ignored. Values go into the next free slot of the two-dimensional
    /// arrays. Once a wavelength already holds three values, the call stores nothing and only sets
    /// AllWavelengthsHaveThreeMeasurements.
    /// </summary>
    private static void StoreBrightnessMeasurement(RaftCalBrightnessState state, ushort black, ushort white, int wvIdx) {
        if (wvIdx < 0 || wvIdx >= state.MeasurementCount.Length) {
            return;
        }

        int currentCount = state.MeasurementCount[wvIdx];
        if (currentCount >= 3) {
            state.AllWavelengthsHaveThreeMeasurements = true;
            return;
        }

        state.BottomValuesChannel[wvIdx, currentCount] = black;
        state.TopValuesChannel[wvIdx, currentCount] = white;
        state.MeasurementCount[wvIdx] = currentCount + 1;

        // NewWavelength is raised at the moment the third slot is filled.
        if (state.MeasurementCount[wvIdx] >= 3) {
            state.NewWavelength = true;
        }
    }

    /// <summary>
    /// Falls back to 65535 when no folder or XDCE metadata is loaded.
    /// </summary>
    private int CameraMaxIntensity =>
        Folder?.XDCE?.CameraMaxIntensity ?? 65535;

    /// <summary>
    /// Lists only wavelengths with all three slots filled, using the same averaging and level
    /// rounding as TryCompleteAlgorithmicBrightnessFromState. It applies none of that method's skip
    /// rules or the safety check, though, so it can report wavelengths that were not applied.
    /// </summary>
    private static string FormatAutoBrightnessMeasurementSummary(
        RaftCalBrightnessState state,
        IEnumerable<WavelengthRow> rows,
        int cameraMaxIntensity) {
        var entries = rows
            .Where(row => row.Index >= 0 && row.Index < state.MeasurementCount.Length &&
                          state.MeasurementCount[row.Index] >= 3)
            .Select(row => {
                int index = row.Index;
                float top = DrawingUtils.CalculateRobustAverage(
                    state.TopValuesChannel[index, 0],
                    state.TopValuesChannel[index, 1],
                    state.TopValuesChannel[index, 2]);
                float bottom = DrawingUtils.CalculateRobustAverage(
                    state.BottomValuesChannel[index, 0],
                    state.BottomValuesChannel[index, 1],
                    state.BottomValuesChannel[index, 2]);
                double autoGain = WavelengthRow.ResolveAutoGain(top, cameraMaxIntensity);
                // Math.Round uses banker's rounding here. A bottom of 250 gives 2.5, which rounds
                // to 2 and yields 200, while 350 gives 3.5, which rounds to 4 and yields 400.
                double autoLevel = Math.Round(bottom / 100.0) * 100.0;

                return $"WV {RaftCalHelpers.FormatDisplayWavelength(index)} {autoGain:0.##}/{autoLevel:0}";
            });

        string entryText = string.Join(", ", entries);
        // An empty join means no row had three measurements.
        return string.IsNullOrWhiteSpace(entryText)
            ? "Auto brightness measured no complete wavelength sets."
            : $"Auto brightness measured: {entryText}";
    }

    /// <summary>
    /// Runs until _brightnessLoading is cleared elsewhere, updating the label every 400 ms, and
    /// restores the default label afterwards. ConfigureAwait(true) resumes on the captured context,
    /// so the label is always set where the loop started.
    /// </summary>
    private async Task AnimateBrightnessLoadingAsync() {
        int dots = 1;
        while (_brightnessLoading) {
            AlgorithmicBrightnessLabel = $"Loading{new string('.', dots)}";
            // Cycles the dot count 1, 2, 3, 1.
            dots = dots % 3 + 1;
            await Task.Delay(400).ConfigureAwait(true);
        }
        AlgorithmicBrightnessLabel = DefaultAlgorithmicBrightnessLabel;
    }

    private void ScheduleStartupBrightnessHarvest() {
        // Only bumps the version counter; no work starts here.
        _brightnessHarvestVersion++;
    }

    /// <summary>
    /// Optionally snapshots the drawing brightness state first, then tries to write gain and level
    /// text into rows. On success, the flags are reset before ApplySessionBrightnessState runs, so
    /// it sees the cleared NonAlgorithmicBrightness and NewWavelength values, and the wavelength
    /// parameters are rebuilt afterwards.
    /// </summary>
    private bool TryApplyCollectedAlgorithmicBrightness(
        IEnumerable<WavelengthRow> rows,
        bool requireAlgorithmicText,
        bool captureDrawingState = true) {
        if (captureDrawingState) {
            CaptureDrawingBrightnessState();
        }

        bool applied = TryCompleteAlgorithmicBrightnessFromState(requireAlgorithmicText);
        if (applied) {
            GetBrightnessState().NonAlgorithmicBrightness = null;
            GetBrightnessState().NewWavelength = false;
            ApplySessionBrightnessState();
            BuildCurrentWvParams(false);
        }

        return applied;
    }

    /// <summary>
    /// Writes into a static lookup shared by every instance. Each row's index is switched on and
    /// nothing here switches it off; out-of-range indexes are skipped.
    /// </summary>
    private static void EnableKdeMeasurementFor(IEnumerable<WavelengthRow> rows) {
        foreach (var row in rows) {
            int wvIdx = row.Index;
            if (wvIdx >= 0 && wvIdx < CoreLogic.ValidWavelengthLookup.Length) {
                CoreLogic.ValidWavelengthLookup[wvIdx] = true;
            }
        }
    }

    private string FormatMeasurementCounts(IEnumerable<WavelengthRow> rows) {
        var state = GetBrightnessState();
        return string.Join(", ", rows.Select(row => {
            int index = row.Index;
            // Indexes outside the measurement array report 0. A count never exceeds 3, because
            // StoreBrightnessMeasurement stops at three.
            int count = index >= 0 && index < state.MeasurementCount.Length ? state.MeasurementCount[index] : 0;
            return $"WV {RaftCalHelpers.FormatDisplayWavelength(index)}: {count}/3";
        }));
    }

    /// <summary>
    /// Returns true if at least one row's brightness text was replaced. The suppression flag is
    /// held across the loop and cleared in finally, so an exception still leaves it false.
    /// </summary>
    private bool TryCompleteAlgorithmicBrightnessFromState(bool requireAlgorithmicText = true) {
        var state = GetBrightnessState();
        bool updated = false;
        _suppressWavelengthUpdates = true;
        try {
            foreach (var row in Wavelengths.Where(w => w.Index >= 0 && w.Index < state.MeasurementCount.Length)) {
                // With requireAlgorithmicText set, rows whose current text does not call for
                // algorithmic brightness keep their value.
                if (requireAlgorithmicText && !DrawingUtils.NeedsAlgorithmicBrightness(row.Brightness)) {
                    continue;
                }

                int index = row.Index;
                if (state.MeasurementCount[index] < 3) {
                    continue;
                }

                float top = DrawingUtils.CalculateRobustAverage(
                    state.TopValuesChannel[index, 0],
                    state.TopValuesChannel[index, 1],
                    state.TopValuesChannel[index, 2]);
                float bottom = DrawingUtils.CalculateRobustAverage(
                    state.BottomValuesChannel[index, 0],
                    state.BottomValuesChannel[index, 1],
                    state.BottomValuesChannel[index, 2]);
                // A non-positive average top is skipped before any gain is derived from it.
                if (top <= 0f) {
                    continue;
                }

                double autoGain = WavelengthRow.ResolveAutoGain(top, CameraMaxIntensity);
                double autoLevel = Math.Round(bottom / 100.0) * 100.0;
                // Rejects a gain at or above 65535 and a level at or below zero. For example, a
                // bottom average of 40 gives Math.Round(0.4) = 0, so the level is 0 and the row is
                // skipped.
                if (autoGain >= 65535.0 || autoLevel <= 0) {
                    continue;
                }

                // Gain and level are passed by ref and may be adjusted; the row is left unchanged
                // when no acceptable pair is found.
                if (!TryResolveSafeAutoBrightness(row, ref autoGain, ref autoLevel)) {
                    AppendOutput($"Auto brightness skipped WV {row.DisplayIndex}: sampled pixels would become all white or all black.");
                    continue;
                }

                // The undo snapshot is taken once, before the first change, so a single undo
                // covers every row changed in this pass.
                if (!updated) {
                    CaptureWavelengthInfoUndoSnapshot();
                }
                row.Brightness = WavelengthRow.FormatBrightnessText(autoGain, autoLevel);
                updated = true;
            }
        } finally {
            _suppressWavelengthUpdates = false;
        }

        return updated;
    }

    /// <summary>
    /// Pointer coordinates outside the surface, or an empty buffer, are ignored.
    /// </summary>
    public void UpdateZoomPreview(RaftTilePreview tile, double pointerX, double pointerY, double surfaceWidth, double surfaceHeight) {
        var buffer = tile?.ImageBuffer;
        if (tile == null || buffer == null || buffer.Width <= 0 || buffer.Height <= 0 ||
            surfaceWidth <= 0 || surfaceHeight <= 0 ||
            pointerX < 0 || pointerY < 0 || pointerX >= surfaceWidth || pointerY >= surfaceHeight) {
            return;
        }

        if (!TryMapTilePointToImage(buffer, pointerX, pointerY, surfaceWidth, surfaceHeight, out double mappedX, out double mappedY, out _, out _)) {
            return;
        }

        // Rounding can land one past the edge, so the result is clamped. For example, a mapped x
        // of 511.6 on a 512-wide image rounds to 512 and clamps to 511.
        int sourceX = Math.Clamp((int)Math.Round(mappedX), 0, buffer.Width - 1);
        int sourceY = Math.Clamp((int)Math.Round(mappedY), 0, buffer.Height - 1);

        // The default magnification is refreshed before rendering so the scale labels match the
        // current surface size.
        UpdateZoomDefaultMagnification(buffer, surfaceWidth, surfaceHeight);
        _zoomUserHovered = true;
        TrackZoomHoverCandidate(tile, sourceX, sourceY);
        // force is false, so nothing is redrawn when the tile, center and scale match the last
        // render.
        RenderZoomPreview(tile, buffer, sourceX, sourceY, false);
    }

    /// <summary>
    /// Drops any pending hover lock, then renders the pinned anchor, the stored fallback, or a
    /// newly created fallback, whichever works first.
    /// </summary>
    public void RestoreUsefulZoomPreview() {
        StopZoomHoverCandidate();

        if (TryRenderZoomAnchor(_zoomPinnedAnchor, true) ||
            TryRenderZoomAnchor(_zoomFallbackAnchor, true)) {
            return;
        }

        if (TryEnsureFallbackZoomAnchor(out var fallbackAnchor)) {
            TryRenderZoomAnchor(fallbackAnchor, true);
        }
    }

    /// <summary>
    /// Only runs while view lock is on. Staying within the tolerance of the pinned anchor on the
    /// same tile keeps the current lock. Staying within the tolerance of the current candidate
    /// keeps its original start time, so small jitter does not reset the dwell. Any other move
    /// starts a new candidate.
    /// </summary>
    private void TrackZoomHoverCandidate(RaftTilePreview tile, int sourceX, int sourceY) {
        if (!IsViewLockEnabled) {
            StopZoomHoverCandidate();
            return;
        }

        string tileKey = ZoomTileKey(tile);
        if (_zoomPinnedAnchor is { } pinned &&
            string.Equals(pinned.TileKey, tileKey, StringComparison.Ordinal) &&
            Math.Abs(pinned.SourceX - sourceX) <= ZoomHoverMovementTolerancePixels &&
            Math.Abs(pinned.SourceY - sourceY) <= ZoomHoverMovementTolerancePixels) {
            StopZoomHoverCandidate();
            return;
        }

        if (_zoomHoverCandidate is { } candidate &&
            string.Equals(candidate.TileKey, tileKey, StringComparison.Ordinal) &&
            Math.Abs(candidate.SourceX - sourceX) <= ZoomHoverMovementTolerancePixels &&
            Math.Abs(candidate.SourceY - sourceY) <= ZoomHoverMovementTolerancePixels) {
            if (!_zoomHoverTimer.IsEnabled) {
                _zoomHoverTimer.Start();
            }
            UpdateZoomLockStatus();
            return;
        }

        _zoomHoverCandidate = new ZoomHoverCandidate(tileKey, sourceX, sourceY, DateTime.UtcNow);
        // Stopping before starting restarts the timer interval from now.
        _zoomHoverTimer.Stop();
        _zoomHoverTimer.Start();
        UpdateZoomLockStatus();
    }

    private void StopZoomHoverCandidate() {
        _zoomHoverCandidate = null;
        _zoomHoverTimer.Stop();
        UpdateZoomLockStatus();
    }

    private void ZoomHoverTimer_Tick(object? sender, EventArgs e) {
        AdvanceZoomHoverLock(DateTime.UtcNow);
    }

    /// <summary>
    /// Takes the current time as a parameter, so the dwell check does not depend on the timer
    /// firing. The first lock needs ZoomInitialLockMilliseconds; while something is already pinned,
    /// ZoomRelockMilliseconds applies instead.
    /// </summary>
    internal void AdvanceZoomHoverLock(DateTime utcNow) {
        var candidate = _zoomHoverCandidate;
        if (candidate == null || !IsViewLockEnabled) {
            _zoomHoverTimer.Stop();
            return;
        }

        double elapsedMs = (utcNow - candidate.StartedUtc).TotalMilliseconds;
        int requiredMs = _zoomPinnedAnchor == null ? ZoomInitialLockMilliseconds : ZoomRelockMilliseconds;
        if (elapsedMs < requiredMs) {
            return;
        }

        SetZoomPinnedAnchor(new ZoomAnchor(candidate.TileKey, candidate.SourceX, candidate.SourceY));
        _zoomHoverCandidate = null;
        _zoomHoverTimer.Stop();
        UpdateZoomLockStatus();
    }

    private void UpdateZoomLockStatus() {
        if (!IsViewLockEnabled) {
            ZoomLockStatus = "";
            return;
        }

        // "Locking…" appears only while a candidate exists and its timer is running.
        if (_zoomHoverCandidate != null && _zoomHoverTimer.IsEnabled) {
            ZoomLockStatus = "Locking…";
        } else if (_zoomPinnedAnchor != null) {
            ZoomLockStatus = "Locked";
        } else {
            ZoomLockStatus = "";
        }
    }

    /// <summary>
    /// baseScale is the factor that fits the image into the surface, and its inverse becomes the
    /// default magnification. For example, a 2048x2048 image on a 512x512 surface gives 0.25, hence
    /// a default of 4. Notifications fire only when the value moves by 0.001 or more.
    /// </summary>
    private void UpdateZoomDefaultMagnification(ImageBuffer buffer, double surfaceWidth, double surfaceHeight) {
        double baseScale = Math.Min(surfaceWidth / buffer.Width, surfaceHeight / buffer.Height);
        if (baseScale <= 0 || double.IsNaN(baseScale) || double.IsInfinity(baseScale)) {
            return;
        }

        double defaultMagnification = RoundDefaultZoomMagnification(1.0 / baseScale);
        if (Math.Abs(_zoomDefaultMagnification - defaultMagnification) < 0.001) {
            return;
        }

        _zoomDefaultMagnification = defaultMagnification;
        OnPropertyChanged(nameof(ZoomDefaultMagnification));
        OnPropertyChanged(nameof(ZoomMagnification));
        OnPropertyChanged(nameof(ZoomScaleLabel));
        OnPropertyChanged(nameof(ZoomScaleText));
    }

    private static double RoundDefaultZoomMagnification(double magnification) {
        if (magnification <= 0 || double.IsNaN(magnification) || double.IsInfinity(magnification)) {
            return ZoomDefaultMagnificationFallback;
        }

        // Rounds to the nearest half and never goes below 0.5. For example, 3.33 doubles to 6.67,
        // rounds to 7 and halves to 3.5, while 0.2 doubles to 0.4, rounds to 0 and is raised to
        // 0.5.
        return Math.Max(0.5, Math.Round(magnification * 2.0, 0, MidpointRounding.AwayFromZero) / 2.0);
    }

    private void ZoomIn() {
        // Steps in magnification units, not scale; SetZoomMagnification converts the value to a
        // scale.
        SetZoomMagnification(ZoomMagnification + 0.1);
    }

    private void ZoomOut() {
        SetZoomMagnification(ZoomMagnification - 0.1);
    }

    private void ResetZoom() {
        // A scale of 1 is what SetZoomMagnification produces when the requested magnification
        // equals the default.
        SetZoomScale(1);
    }

    /// <summary>
    /// Finds the tile of the pinned anchor, then walks forward through Tiles with wraparound to the
    /// next synthetic preview that has an image. The anchor is carried across proportionally and
    /// becomes both the pinned and the fallback anchor. The last step returns to the starting tile,
    /// so a lone synthetic tile is re-pinned onto itself.
    /// </summary>
    private void CycleLockedPreview() {
        if (_zoomPinnedAnchor is not { } anchor || !CanCycleLockedPreview) {
            return;
        }

        int currentIndex = -1;
        RaftTilePreview? currentTile = null;
        for (int i = 0; i < Tiles.Count; i++) {
            var t = Tiles[i];
            if (string.Equals(ZoomTileKey(t), anchor.TileKey, StringComparison.Ordinal)) {
                currentIndex = i;
                currentTile = t;
                break;
            }
        }
        var currentBuffer = currentTile?.ImageBuffer;
        if (currentIndex < 0 || currentBuffer == null) {
            return;
        }

        for (int step = 1; step <= Tiles.Count; step++) {
            int candidateIndex = (currentIndex + step) % Tiles.Count;
            var candidate = Tiles[candidateIndex];
            var candidateBuffer = candidate.ImageBuffer;
            if (!candidate.IsSyntheticPreview || candidateBuffer == null) {
                continue;
            }

            var (mappedX, mappedY) = MapZoomAnchorToBuffer(
                currentBuffer, candidateBuffer, anchor.SourceX, anchor.SourceY);
            var mappedAnchor = new ZoomAnchor(ZoomTileKey(candidate), mappedX, mappedY);
            StopZoomHoverCandidate();
            SetZoomPinnedAnchor(mappedAnchor);
            _zoomFallbackAnchor = mappedAnchor;
            TryRenderZoomAnchor(mappedAnchor, true);
            UpdateZoomLockStatus();
            return;
        }
    }

    /// <summary>
    /// Maps through pixel centers so that sizes which differ by an integer factor stay aligned. For
    /// example, x = 49 in a 100-wide source gives 49.5 / 100 = 0.495, which becomes 99 in a
    /// 200-wide target. Throws ArgumentException when either image is null or empty.
    /// </summary>
    internal static (int X, int Y) MapZoomAnchorToBuffer(
        ImageBuffer source,
        ImageBuffer target,
        int sourceX,
        int sourceY) {
        if (source == null || source.Width <= 0 || source.Height <= 0) {
            throw new ArgumentException("The source preview image is empty.", nameof(source));
        }

        if (target == null || target.Width <= 0 || target.Height <= 0) {
            throw new ArgumentException("The target preview image is empty.", nameof(target));
        }

        int clampedX = Math.Clamp(sourceX, 0, source.Width - 1);
        int clampedY = Math.Clamp(sourceY, 0, source.Height - 1);
        double normalizedX = (clampedX + 0.5) / source.Width;
        double normalizedY = (clampedY + 0.5) / source.Height;

        int x = Math.Clamp((int)Math.Floor(normalizedX * target.Width), 0, target.Width - 1);
        int y = Math.Clamp((int)Math.Floor(normalizedY * target.Height), 0, target.Height - 1);
        return (x, y);
    }

    private void SetZoomMagnification(double value) {
        // The default is floored at 0.1 so the division cannot blow up, and the request is rounded
        // to one decimal. For example, a default of 4 with a request of 4.1 gives a scale of
        // 1.025.
        double defaultMagnification = Math.Max(0.1, ZoomDefaultMagnification);
        double requestedMagnification = Math.Round(value, 1, MidpointRounding.AwayFromZero);
        SetZoomScale(requestedMagnification / defaultMagnification);
    }

    private void SetZoomScale(double value) {
        // Clamps to the scale limits. SetProperty returns false when the value is unchanged, which
        // skips every notification and the re-render.
        double clamped = Math.Clamp(value, ZoomScaleMin, ZoomScaleMax);
        if (!SetProperty(ref _zoomScale, clamped, nameof(ZoomScale))) {
            return;
        }

        OnPropertyChanged(nameof(ZoomMagnification));
        OnPropertyChanged(nameof(ZoomScaleLabel));
        OnPropertyChanged(nameof(ZoomScaleText));
        OnPropertyChanged(nameof(IsZoomAdjusted));
        ZoomInCommand.RaiseCanExecuteChanged();
        ZoomOutCommand.RaiseCanExecuteChanged();
        ResetZoomCommand.RaiseCanExecuteChanged();
        RefreshZoomPreviewAtLastPoint();
    }

    /// <summary>
    /// Fallback order is the pinned anchor, the last hovered point, the stored fallback, then a
    /// newly created fallback. If none of them can render, only the overlay is refreshed.
    /// </summary>
    private void RefreshZoomPreviewAtLastPoint() {
        if (TryRenderZoomAnchor(_zoomPinnedAnchor, true) ||
            TryRenderCurrentZoomPoint(true) ||
            TryRenderZoomAnchor(_zoomFallbackAnchor, true)) {
            return;
        }

        if (TryEnsureFallbackZoomAnchor(out var fallbackAnchor) &&
            TryRenderZoomAnchor(fallbackAnchor, true)) {
            return;
        }

        RefreshZoomOverlay();
    }

    /// <summary>
    /// With preferFallback set, the last hovered point is skipped and a new fallback anchor is
    /// created instead.
    /// </summary>
    private void RefreshZoomAfterTileUpdate(bool preferFallback) {
        if (TryRenderZoomAnchor(_zoomPinnedAnchor, true)) {
            return;
        }

        if (!preferFallback && TryRenderCurrentZoomPoint(true)) {
            return;
        }

        if (TryEnsureFallbackZoomAnchor(out var fallbackAnchor)) {
            TryRenderZoomAnchor(fallbackAnchor, true);
        }
    }

    private void RefreshZoomAfterPreviewTileUpdate() {
        bool hadChannelAnchor = _zoomPinnedAnchor != null;

        if (TryRenderZoomAnchor(_zoomPinnedAnchor, true)) {
            return;
        }

        // A pinned anchor whose tile key no longer matches a tile with an image is released, so
        // the lock status stops showing "Locked".
        if (hadChannelAnchor) {
            SetZoomPinnedAnchor(null);
            UpdateZoomLockStatus();
        }

        if (TryRenderCurrentZoomPoint(true)) {
            return;
        }

        if (TryEnsureFallbackZoomAnchor(out var fallbackAnchor)) {
            TryRenderZoomAnchor(fallbackAnchor, true);
        }
    }

    private bool TryRenderCurrentZoomPoint(bool force) {
        // A negative center is the reset value set by ResetZoomAnchorState, meaning nothing has
        // been rendered yet.
        if (_lastHoveredTile == null || _zoomSourceCenterX < 0 || _zoomSourceCenterY < 0) {
            return false;
        }

        var anchor = new ZoomAnchor(ZoomTileKey(_lastHoveredTile), _zoomSourceCenterX, _zoomSourceCenterY);
        return TryRenderZoomAnchor(anchor, force);
    }

    private bool TryRenderZoomAnchor(ZoomAnchor? anchor, bool force) {
        if (anchor == null) {
            return false;
        }

        return TryRenderZoomAnchor(anchor.Value, force);
    }

    private bool TryRenderZoomAnchor(ZoomAnchor anchor, bool force) {
        var tile = FindTileForZoomAnchor(anchor);
        var buffer = tile?.ImageBuffer;
        if (tile == null || buffer == null || buffer.Width <= 0 || buffer.Height <= 0) {
            return false;
        }

        // Clamped because the tile's current image may be smaller than the one the anchor was
        // taken from.
        int sourceX = Math.Clamp(anchor.SourceX, 0, buffer.Width - 1);
        int sourceY = Math.Clamp(anchor.SourceY, 0, buffer.Height - 1);
        RenderZoomPreview(tile, buffer, sourceX, sourceY, force);
        return true;
    }

    private bool TryEnsureFallbackZoomAnchor(out ZoomAnchor anchor) {
        // A newly created fallback replaces the stored one, so later refreshes reuse it.
        if (CreateFallbackZoomAnchor() is { } created) {
            _zoomFallbackAnchor = created;
            anchor = created;
            return true;
        }

        anchor = default;
        return false;
    }

    private ZoomAnchor? CreateFallbackZoomAnchor() {
        // Prefers the first tile, then any tile with an image, and centers on the point
        // SelectInterestingZoomCenter chooses.
        var source = Tiles.Count > 0 && Tiles[0].ImageBuffer != null
            ? Tiles[0]
            : Tiles.FirstOrDefault(t => t.ImageBuffer != null);
        var buffer = source?.ImageBuffer;
        if (source == null || buffer == null || buffer.Width <= 0 || buffer.Height <= 0) {
            return null;
        }

        var (x, y) = SelectInterestingZoomCenter(buffer);
        return new ZoomAnchor(ZoomTileKey(source), x, y);
    }

    private RaftTilePreview? FindTileForZoomAnchor(ZoomAnchor anchor) {
        return Tiles.FirstOrDefault(t =>
            t.ImageBuffer != null &&
            string.Equals(ZoomTileKey(t), anchor.TileKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// The -1 values and the null rendered tile defeat the cache check in RenderZoomPreview, so the
    /// next render always draws. With clearPreview set, the image, labels and overlay are also
    /// reset to the idle state.
    /// </summary>
    private void ResetZoomAnchorState(bool clearPreview) {
        StopZoomHoverCandidate();
        SetZoomPinnedAnchor(null);
        _zoomFallbackAnchor = null;
        _zoomUserHovered = false;
        _lastHoveredTile = null;
        _zoomRenderedTile = null;
        _zoomRenderedScale = -1;
        _zoomSourceCenterX = -1;
        _zoomSourceCenterY = -1;
        ZoomLockStatus = "";

        if (!clearPreview) {
            return;
        }

        ZoomPreviewImage = null;
        ZoomLabel = "Hover over an image";
        ZoomPixelInfo = "";
        HasZoomPreview = false;
        ZoomDrawCommands = ZoomCrosshairCommands;
    }

    private void RenderZoomPreview(RaftTilePreview tile, ImageBuffer buffer, int sourceX, int sourceY, bool force) {
        // Without force, the call is skipped when the tile, center and scale all match the last
        // render.
        if (!force &&
            ReferenceEquals(_zoomRenderedTile, tile) &&
            _zoomSourceCenterX == sourceX &&
            _zoomSourceCenterY == sourceY &&
            Math.Abs(_zoomRenderedScale - ZoomScale) < 0.001) {
            return;
        }

        var (left, top) = ZoomSourceOrigin(buffer, sourceX, sourceY, ZoomScale);
        var crop = BuildZoomBuffer(buffer, sourceX, sourceY, ZoomScale);
        var zoomBitmap = ImageBufferWriteableBitmapAdapter.ToWriteableBitmap(crop);
        ZoomPreviewImage = zoomBitmap;

        // The pixel is read from the full buffer, not the crop. Alpha is discarded and the
        // channels are shown in RGB order.
        ReadPixelBgra(buffer, sourceX, sourceY, out byte b, out byte g, out byte r, out _);

        ZoomLabel = $"{tile.Label} FOV {tile.Fov} {tile.ImageName}";
        string pixelSizeText = FormatZoomPixelSize(tile.SourceImage);
        ZoomPixelInfo = string.IsNullOrWhiteSpace(pixelSizeText)
            ? $"{sourceX}, {sourceY}   RGB:{r},{g},{b}"
            : $"{sourceX}, {sourceY}   RGB:{r},{g},{b}   {pixelSizeText}";
        HasZoomPreview = zoomBitmap != null;

        // These fields feed the skip check above and the refresh paths, so they must be updated
        // only after a render succeeds.
        _lastHoveredTile = tile;
        _zoomRenderedTile = tile;
        _zoomRenderedScale = ZoomScale;
        _zoomSourceCenterX = sourceX;
        _zoomSourceCenterY = sourceY;
        _zoomSourceLeft = left;
        _zoomSourceTop = top;
        ZoomDrawCommands = BuildZoomDrawCommands(tile, buffer, left, top, true);
    }

    /// <summary>
    /// Returns an empty string when there is no parent image data or a size is zero, NaN or
    /// infinite. Widths within 0.0005 of the height are shown as a single value, for example "0.65
    /// um/pixel".
    /// </summary>
    private static string FormatZoomPixelSize(XDCE_Image? image) {
        var parent = image?.Parent;
        double pixelWidth = parent?.PixelWidth_in_um ?? 0.0;
        double pixelHeight = parent?.PixelHeight_in_um ?? 0.0;
        if (!IsUsefulPixelSize(pixelWidth) || !IsUsefulPixelSize(pixelHeight)) {
            return "";
        }

        return Math.Abs(pixelWidth - pixelHeight) < 0.0005
            ? $"{pixelWidth:0.###} um/pixel"
            : $"{pixelWidth:0.###} x {pixelHeight:0.###} um/pixel";
    }

    private static bool IsUsefulPixelSize(double value) {
        return value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Replaceable delegates; they stay null unless assigned.
    /// </summary>
    internal Func<Bitmap, Task>? ClipboardBitmapWriter { get; set; }
    internal Func<int, Task>? ClipboardRetryDelay { get; set; }
    internal Func<Task, Task>? ClipboardOperationAwaiter { get; set; }
}
