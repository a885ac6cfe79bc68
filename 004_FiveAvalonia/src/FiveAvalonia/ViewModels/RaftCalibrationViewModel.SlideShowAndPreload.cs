/*
 * Builds on-demand segmentation, DI and clipping previews, runs a slideshow over time points,
 * checks the data folder out and in, runs classification, and preloads nearby fields of view in
 * the background. The preview paths follow the same steps: build wavelength parameters from the
 * current UI state, pick a wavelength and image, hand the result to ShowPreviewBuffers, and report
 * through Status and AppendOutput. The slideshow is a reused DispatcherTimer that advances one
 * time point per tick, and only once no tile is still loading. A background preload copies the
 * view position, builds its page list on the UI thread, then loads the pages off-thread. The
 * CancellationTokenSource passed to a preload is disposed by that preload, and _preloadCts is
 * cleared only while it still refers to that same source.
 */
using Avalonia.Threading;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using DORNEVIA;
using DORNEVIA.Seg;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using System.Globalization;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Shows a preview for the selected well's current FOV and time point without committing
    /// settings. forceMode chooses between the Segmentation and DI branches, and
    /// preferredWavelengthIndex narrows which wavelength is matched. The two overrides let a caller
    /// preview crop settings or a threshold string that have not been applied yet.
    /// </summary>
    private void PreviewSegmentation(
        PreviewMode forceMode,
        int? preferredWavelengthIndex = null,
        CropImageSettings settingsOverride = null,
        string segmentationThresholdOverride = null)
    {
        if (!TryGetSelectedWell(out XDCE_ImageGroup well))
            return;

        // Built with false here, while CommitWavelengthParams passes true when it builds the
        // parameters it persists.
        wvDisplayParams wvParams = BuildCurrentWvParams(false);
        // The threshold override is applied before sanitizing, so the sanitizing steps below see
        // the overridden value.
        ApplySegThresholdToDisplayParams(wvParams, segmentationThresholdOverride);
        CropImageSettings cropSettings = settingsOverride ?? _cropSettings;
        Segmentation.SanitizeCropSettings(cropSettings);
        Segmentation.SanitizeWavelengthInfo(wvParams);
        NormalizeSegmentationWavelengthChoices(cropSettings, true);
        // This check runs after sanitizing, so it tests the sanitized set rather than the raw UI
        // rows.
        if (wvParams.Count == 0)
        {
            Status = "No wavelength settings are available for preview.";
            AppendOutput(Status);
            return;
        }

        try
        {
            // With a preferred index, both lookups must match that wvIdx. Without one, they take
            // the first tracing and the first DI-enabled entry. Either result can be null
            // independently of the other.
            wvDisplayParam segmentationParams = preferredWavelengthIndex.HasValue
                ? wvParams.Tracings.FirstOrDefault(x => x.wvIdx == preferredWavelengthIndex.Value)
                : wvParams.Tracings.FirstOrDefault();
            wvDisplayParam diParams = preferredWavelengthIndex.HasValue
                ? wvParams.List.FirstOrDefault(x => x.DI_Analysis == true && x.wvIdx == preferredWavelengthIndex.Value)
                : wvParams.List.FirstOrDefault(x => x.DI_Analysis == true);
            if (forceMode == PreviewMode.Segmentation && segmentationParams == null && diParams == null)
            {
                Status = "No Seg or DI wavelength is checked; nothing to preview.";
                AppendOutput(Status);
                return;
            }
            // A DI preview happens whenever forceMode is DI, and never when it is Segmentation.
            // For any other mode it happens only when no tracing matched but a DI wavelength did.
            // Example: preferred index 2, where WV3 has DI enabled but is not a tracing, gives a
            // DI preview.
            bool isDiPreview = forceMode == PreviewMode.DI
                || (forceMode != PreviewMode.Segmentation && segmentationParams == null && diParams != null);
            SegmentationPreviewResult preview;
            XDCE_Image previewImage;
            if (isDiPreview)
            {
                // This is reached when DI is forced but no DI-enabled wavelength matched.
                if (diParams == null)
                {
                    Status = "DI preview requested but no wavelength has DI enabled.";
                    AppendOutput(Status);
                    return;
                }
                // GetCurrentPreviewImage already sets the status when it returns null, so a null
                // result here returns without a further message.
                previewImage = GetCurrentPreviewImage(well, diParams.wvIdx);
                if (previewImage == null)
                    return;
                preview = _segmentation.PreviewDegenerationIndex(
                    cropSettings,
                    wvParams,
                    previewImage,
                    well,
                    _imageQueue,
                    diParams);
            }
            else
            {
                // Falls back in this order: the matched tracing, then any entry with the preferred
                // index, then the first tracing, then the first entry. The Count check above
                // guarantees that wvParams[0] exists.
                wvDisplayParam previewWv = segmentationParams
                    ?? wvParams.List.FirstOrDefault(x => preferredWavelengthIndex.HasValue && x.wvIdx == preferredWavelengthIndex.Value)
                    ?? wvParams.Tracings.FirstOrDefault()
                    ?? wvParams[0];
                previewImage = GetCurrentPreviewImage(well, previewWv.wvIdx);
                if (previewImage == null)
                    return;

                preview = _segmentation.PreviewSegmentation(
                    cropSettings,
                    wvParams,
                    previewImage,
                    well,
                    _imageQueue,
                    requireDiChannel: false);
                // Reassigned so that the report below names the wavelength that was actually
                // previewed, not the one that was looked up.
                segmentationParams = previewWv;
            }

            ResetSegmentationPreviewOverlay();
            string modePrefix = isDiPreview ? "DI preview" : "Segmentation preview";
            ShowPreviewBuffers(preview, $"{modePrefix}", previewImage);
            // appliedParams is never null here: the DI branch returns when diParams is null, and
            // previewWv always resolves through its fallback chain.
            wvDisplayParam appliedParams = isDiPreview ? diParams : segmentationParams;
            // The raw threshold text is preferred so the log shows the threshold as it was
            // entered. Otherwise the numeric value is written as G9 with the invariant culture,
            // e.g. 0.25 becomes "0.25".
            string appliedThreshold = string.IsNullOrWhiteSpace(appliedParams.Threshold_Raw)
                ? appliedParams.Threshold.ToString("G9", CultureInfo.InvariantCulture)
                : appliedParams.Threshold_Raw.Trim();
            // The automatic-threshold label is used only for segmentation previews with adaptive
            // Otsu enabled. Its lower bound is scaled to the 0–255 range, e.g. 0.1 is written as
            // "minimum 25.5".
            string appliedThresholdLabel = !isDiPreview && cropSettings.AdaptiveOtsuMode
                ? "automatic threshold (minimum " +
                  (cropSettings.AdaptiveOtsuLowerBound * 255.0)
                      .ToString("0.#####", CultureInfo.InvariantCulture) + ")"
                : "threshold " + appliedThreshold;
            AppendOutput($"Preview applied WV{appliedParams.wvIdx + 1} {appliedThresholdLabel}" +
                ". " + preview.Report);
        }
        catch (Exception ex)
        {
            // Any exception during the preview is reported as status text and is not rethrown to
            // the caller.
            Status = "Preview failed: " + ex.Message;
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// Rebuilds the wavelength parameters, sanitizes and saves them, marks the session as touched,
    /// and only then refreshes the tiles. An exception thrown while saving leaves _currentWvParams
    /// already replaced by the new set.
    /// </summary>
    private void CommitWavelengthParams(string label)
    {
        try
        {
            _currentWvParams = BuildCurrentWvParams(true);
            Segmentation.SanitizeWavelengthInfo(_currentWvParams);
            SaveCurrentWavelengthFiles(_currentWvParams);
            MarkSegSettingsTouchedThisSession();
            Status = $"{label} settings committed and saved.";
            AppendOutput(Status);
            UpdateTiles();
        }
        catch (Exception ex)
        {
            Status = $"{label} update failed: " + ex.Message;
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// Clears the time-region save result first. A start is refused unless HasTimeSeries is true,
    /// and that early return skips the SlideShowLabel notification.
    /// </summary>
    private void ToggleSlideShow()
    {
        ClearTimeRegionSaveResult();
        if (IsSlideShowRunning)
        {
            StopSlideShow();
        }
        else
        {
            if (!HasTimeSeries)
            {
                Status = "Slideshow needs more than one time point.";
                AppendOutput(Status);
                return;
            }
            StartSlideShow();
        }
        OnPropertyChanged(nameof(SlideShowLabel));
    }
    private void StartSlideShow()
    {
        // Starts at the first available time point, or at 1 when none are listed.
        int firstTp = _availableTimePoints.Count > 0 ? _availableTimePoints[0] : 1;
        TimePoint = firstTp;
        // The timer is created once and then reused, so its interval is read from
        // _slideShowIntervalMs only at creation; later changes to that field do not take effect.
        _slideShowTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_slideShowIntervalMs) };
        // Removing the handler before adding it keeps a repeated start from attaching
        // SlideShowTick twice.
        _slideShowTimer.Tick -= SlideShowTick;
        _slideShowTimer.Tick += SlideShowTick;
        _slideShowTimer.Start();
        IsSlideShowRunning = true;
        Status = $"Slideshow: T {firstTp} / {MaxTimePoint}";
        AppendOutput("Slideshow started.");
    }
    /// <summary>
    /// Does not raise SlideShowLabel itself; ToggleSlideShow and the completion path in
    /// SlideShowTick do that.
    /// </summary>
    private void StopSlideShow()
    {
        if (_slideShowTimer is not null)
        {
            _slideShowTimer.Stop();
            _slideShowTimer.Tick -= SlideShowTick;
        }
        IsSlideShowRunning = false;
        AppendOutput($"Slideshow stopped at T {TimePoint}.");
    }
    private void SlideShowTick(object? sender, EventArgs e)
    {
        // Stops once the last time point is reached. Example: with MaxTimePoint 5, the tick after
        // TimePoint reaches 5 ends the slideshow instead of advancing.
        if (TimePoint >= MaxTimePoint)
        {
            StopSlideShow();
            OnPropertyChanged(nameof(SlideShowLabel));
            int first = _availableTimePoints.Count > 0 ? _availableTimePoints[0] : 1;
            Status = $"Slideshow complete (T {first} → {MaxTimePoint}).";
            AppendOutput(Status);
            return;
        }
        // Wait for the previous TP's tiles to finish loading before advancing.
        // One TP per tick.
        foreach (RaftTilePreview tile in Tiles)
            if (tile.IsLoading) return;
        // Advances exactly one step, so a slow tile load delays the slideshow rather than skipping
        // time points.
        MoveTimePoint(1);
        Status = $"Slideshow: T {TimePoint} / {MaxTimePoint}";
    }
    /// <summary>
    /// Toggles only when the requested state differs from the current one. It returns the real
    /// state, which stays false when a start is refused for lacking a time series.
    /// </summary>
    public bool SetSlideShowRunning(bool run)
    {
        if (run != IsSlideShowRunning)
            ToggleSlideShow();
        return IsSlideShowRunning;
    }
    // ---------------- clipping preview ----------------

    private void PreviewClipping()
    {
        // The clipping preview uses the first active wavelength, or index 0 when none is active.
        // The image is fetched before the config is checked, so a missing image is reported even
        // when clipping is off.
        if (!TryGetSelectedWell(out XDCE_ImageGroup well))
            return;

        wvDisplayParams wvParams = BuildCurrentWvParams(false);
        XDCE_Image previewImage = GetCurrentPreviewImage(well, wvParams.Actives.FirstOrDefault()?.wvIdx ?? 0);
        if (previewImage == null)
            return;

        try
        {
            // Passes true here; ApplyClippingConfig passes !silent to the same builder.
            ClippingConfig cfg = BuildClippingConfigCore(true);
            if (!cfg.Enabled)
            {
                Status = "Preview skipped: tick \"Enable clipping\" first to render a clipping preview.";
                AppendOutput(Status);
                return;
            }
            ClippingPreviewResult result = _clipping.BuildPreview(cfg, previewImage, well, wvParams);
            if (result == null)
            {
                Status = "Clipping preview returned no image.";
                AppendOutput(Status);
                return;
            }
            // 1 = original, 2 = clipped pixels, 3 = island mask (black = removed),
            // 4 = ONNX mask.
            SegmentationPreviewResult preview = new SegmentationPreviewResult(
                result.Original, result.Clipped, result.Mask, result.Placeholder,
                $"Clipping preview. Positive expansion={result.PositiveExpansion}, " +
                    $"negative expansion={result.NegativeExpansion}.",
                BuildPreviewLabelCommands("1 Original"),
                BuildPreviewLabelCommands("2 Clipped"),
                BuildPreviewLabelCommands("3 Mask (black=removed)"),
                BuildPreviewLabelCommands("4 ONNX Mask"),
                null, 0, null, null,
                "Primary", "Original", "Threshold", "Objects", "Result",
                null, null, null,
                0d, 0d, 0d, 0d, 0d,
                null, null, null, null, null);
            // Unlike the segmentation path, no source image is passed along with the clipping
            // buffers.
            ShowPreviewBuffers(
                preview,
                "Clipping preview",
                null);
        }
        catch (Exception ex)
        {
            Status = "Clipping preview failed: " + ex.Message;
            AppendOutput(Status);
        }
    }

    // Shared by the manual apply and the silent auto-apply.
    private void ApplyClippingConfig(bool silent = false, bool refreshTiles = true)
    {
        try
        {
            // Silent mode also passes false to the config builder, and skips both the
            // session-touched mark and the status messages.
            ClippingConfig cfg = BuildClippingConfigCore(!silent);
            // The old flag is read before it is overwritten, so the message can tell "turned off"
            // apart from "already off".
            bool wasEnabled = _currentWvParams.UseClipping;
            _currentWvParams.ClipConfig = cfg;
            _currentWvParams.UseClipping = cfg.Enabled;
            _currentWvParams.ClippingExpand_positive = cfg.PositiveClip_Expansion;
            _currentWvParams.ClippingExpand_negative = cfg.NegativeClip_Expansion;
            if (!silent)
                MarkSegSettingsTouchedThisSession();
            if (!silent)
            {
                if (cfg.Enabled)
                {
                    Status = "Clipping settings applied.";
                    AppendOutput(Status);
                }
                else if (wasEnabled)
                {
                    Status = "Clipping turned off — \"Enable clipping\" checkbox is now unchecked.";
                    AppendOutput(Status);
                }
                else
                {
                    Status = "Clipping is off — tick the \"Enable clipping\" checkbox to apply these settings.";
                    AppendOutput(Status);
                }
            }
            // refreshTiles lets a caller apply the config without an immediate tile refresh.
            if (refreshTiles)
                UpdateTiles();
        }
        catch (Exception ex)
        {
            Status = "Could not apply clipping settings: " + ex.Message;
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// An empty lockedBy means the check-out succeeded. Any other value opens the folder read-only
    /// and leaves _folderCheckedOut false, so ReleaseFolder will not check the folder in.
    /// Exceptions are only logged.
    /// </summary>
    private void TryCheckOutFolder()
    {
        if (string.IsNullOrWhiteSpace(FolderPath))
            return;
        try
        {
            string lockedBy = _checkout.TryCheckOut(FolderPath);
            if (string.IsNullOrEmpty(lockedBy))
            {
                _folderCheckedOut = true;
            }
            else
            {
                Status = $"Folder is already checked out by {lockedBy} — opening read-only.";
                AppendOutput(Status);
            }
        }
        catch (Exception ex)
        {
            AppendOutput("Folder check-out skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancels all background work before checking the folder in. All steps share one try block, so
    /// an exception in an early step also skips the check-in.
    /// </summary>
    public void ReleaseFolder()
    {
        try
        {
            CancelBackgroundPreload();
            // The discovery source is cancelled, disposed and cleared, while _exportCts is only
            // cancelled and stays assigned.
            _segRegionDiscoveryCts?.Cancel();
            _segRegionDiscoveryCts?.Dispose();
            _segRegionDiscoveryCts = null;
            CancelSegEllipseLoad();
            CancelSegMaskLoad();
            _exportCts?.Cancel();
            if (_folderCheckedOut && !string.IsNullOrWhiteSpace(FolderPath))
            {
                _checkout.CheckIn(FolderPath);
                _folderCheckedOut = false;
            }
        }
        catch
        {
            // best effort cleanup
        }
    }

    /// <summary>
    /// Takes ownership of preloadCts and disposes it on every exit path: early cancellation, an
    /// empty page list, or completion of the load task.
    /// </summary>
    private void StartBackgroundLoadNext(XDCE_ImageGroup well, short wavelength, CancellationTokenSource preloadCts)
    {
        CancellationToken token = preloadCts.Token;
        if (token.IsCancellationRequested)
        {
            // _preloadCts is cleared only if it still holds this source, so a newer preload that
            // replaced it is left alone.
            if (ReferenceEquals(_preloadCts, preloadCts)) _preloadCts = null;
            preloadCts.Dispose();
            return;
        }
        // Preloads with the reference parameters when there are any, otherwise with the current
        // parameters.
        wvDisplayParams referenceForPreload = _referenceWvParams?.Count > 0 ? _referenceWvParams : _currentWvParams;
        bool nonAlgorithmicBrightness = GetBrightnessState().BrightnessFlag;
        // The position is copied on the calling thread, so navigation that happens during the
        // preload does not change which pages are loaded.
        int row = Row, col = Column, fov = CurrentFov, timePoint = TimePoint;
        bool raftMode = UsesSquareNavigation;
        Task.Run(async () =>
        {
            // Page building runs on the UI thread at Background priority because it reads the
            // selected well and Tiles.
            IReadOnlyList<BackgroundFovPage> pages = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                XDCE_ImageGroup? currentWell = GetSelectedWellSilently();
                if (currentWell is null)
                    return Task.FromResult<IReadOnlyList<BackgroundFovPage>>(Array.Empty<BackgroundFovPage>());
                // Full coverage is requested only in raft mode while no visible tile is loading,
                // so a wide preload does not compete with tiles the user is waiting for.
                bool immediatePreloadRunning = Tiles.Any(tile => tile.IsLoading);
                return Task.FromResult<IReadOnlyList<BackgroundFovPage>>(BuildBackgroundPreloadPages(
                    currentWell,
                    wavelength,
                    row,
                    col,
                    fov,
                    timePoint,
                    raftMode,
                    fullCoverage: raftMode && !immediatePreloadRunning));
            }, DispatcherPriority.Background);
            // A cancellation that arrives while pages are built on the UI thread stops the preload
            // here, before any image load starts.
            if (pages.Count == 0 || token.IsCancellationRequested)
            {
                if (ReferenceEquals(_preloadCts, preloadCts)) _preloadCts = null;
                preloadCts.Dispose();
                return;
            }
            await _preloader.LoadPagesAsync(
                pages,
                wavelength,
                timePoint,
                referenceForPreload,
                _imageQueue,
                nonAlgorithmicBrightness,
                token);
        }, token).ContinueWith(_ =>
        {
            // With ExecuteSynchronously and no state filter, this continuation runs whether the
            // load finished, faulted or was cancelled, including a cancellation before Task.Run
            // started.
            if (ReferenceEquals(_preloadCts, preloadCts)) _preloadCts = null;
            preloadCts.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Clears the field before cancelling and does not dispose the source; disposal is left to the
    /// continuation of the preload that owns it.
    /// </summary>
    private void CancelBackgroundPreload()
    {
        try
        {
            CancellationTokenSource? cts = _preloadCts;
            _preloadCts = null;
            cts?.Cancel();
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Interleaves forward and backward pages step by step. The current page and duplicates, keyed
    /// by well label and start FOV without regard to case, are skipped. Example: well A with FOVs
    /// 1–12, FOV 1, three clicks, and neighbours with FOVs 1–12 gives A5, previous well 9, A9,
    /// previous well 5, next well 1, previous well 1.
    /// </summary>
    public static IReadOnlyList<BackgroundFovPage> BuildLinearBackgroundPreloadPages(
        IReadOnlyList<string> wellOrder,
        IReadOnlyDictionary<string, XDCE_ImageGroup> wellsByLabel,
        string? selectedWell,
        int currentFov,
        short wavelength,
        int timePoint,
        int clicksPerDirection = 3)
    {
        // A missing order, a missing map or no selected well all yield an empty list.
        if (wellOrder is null || wellOrder.Count == 0 || wellsByLabel is null || string.IsNullOrWhiteSpace(selectedWell))
            return Array.Empty<BackgroundFovPage>();

        int selectedWellIndex = IndexOfWell(wellOrder, selectedWell!);
        if (selectedWellIndex < 0 || !wellsByLabel.TryGetValue(selectedWell!, out _))
            return Array.Empty<BackgroundFovPage>();

        // Each step moves four FOVs, which matches the start..start+3 window that
        // WouldDisplayAnyFov tests.
        List<BackgroundFovPage> forwardPages = BuildLinearBackgroundPreloadPagesInDirection(
            wellOrder,
            wellsByLabel,
            selectedWellIndex,
            currentFov,
            delta: 4,
            wavelength,
            timePoint,
            clicksPerDirection);
        List<BackgroundFovPage> backwardPages = BuildLinearBackgroundPreloadPagesInDirection(
            wellOrder,
            wellsByLabel,
            selectedWellIndex,
            currentFov,
            delta: -4,
            wavelength,
            timePoint,
            clicksPerDirection);

        var pages = new List<BackgroundFovPage>(forwardPages.Count + backwardPages.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddLinearPreloadPage(BackgroundFovPage page)
        {
            string wellLabel = page.Well.NameAtLevel ?? "";
            if (string.Equals(wellLabel, selectedWell, StringComparison.OrdinalIgnoreCase) &&
                page.StartFov == currentFov)
                return;
            // The label and FOV are joined with a NUL character so that different pairs cannot
            // produce the same key.
            if (seen.Add($"{wellLabel}\0{page.StartFov}"))
                pages.Add(page);
        }

        for (int step = 0; step < clicksPerDirection; step++)
        {
            if (step < forwardPages.Count)
                AddLinearPreloadPage(forwardPages[step]);
            if (step < backwardPages.Count)
                AddLinearPreloadPage(backwardPages[step]);
        }

        return pages;
    }

    /// <summary>
    /// Puts the current wavelength first, then existing rows in ascending index order. Negative
    /// values and duplicates are skipped, and the list stops at maxWavelengths. Example: current 2,
    /// rows 0–3 existing, max 4 gives [2, 0, 1, 3]. Min(max, 4) only sizes the initial capacity.
    /// </summary>
    public static IReadOnlyList<short> BuildBackgroundPreloadWavelengths(
        IEnumerable<WavelengthRow>? wavelengths,
        short currentWavelength,
        int maxWavelengths = 4)
    {
        if (maxWavelengths <= 0)
            return Array.Empty<short>();

        var result = new List<short>(Math.Min(maxWavelengths, 4));

        void AddWavelength(short wavelength)
        {
            if (wavelength < 0 || result.Count >= maxWavelengths || result.Contains(wavelength))
                return;
            result.Add(wavelength);
        }

        AddWavelength(currentWavelength);
        if (wavelengths is not null)
        {
            foreach (WavelengthRow row in wavelengths
                         .Where(row => row.Exists)
                         .OrderBy(row => row.Index))
            {
                AddWavelength(row.Index);
                if (result.Count >= maxWavelengths)
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// A case-insensitive linear search that returns the first match, or -1 when there is none.
    /// </summary>
    private static int IndexOfWell(IReadOnlyList<string> wellOrder, string selectedWell)
    {
        for (int i = 0; i < wellOrder.Count; i++)
            if (string.Equals(wellOrder[i], selectedWell, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// Each click continues from the well and FOV that the previous click resolved. The first
    /// failure ends the loop, so the list can hold fewer than clicks pages.
    /// </summary>
    private static List<BackgroundFovPage> BuildLinearBackgroundPreloadPagesInDirection(
        IReadOnlyList<string> wellOrder,
        IReadOnlyDictionary<string, XDCE_ImageGroup> wellsByLabel,
        int currentWellIndex,
        int currentFov,
        int delta,
        short wavelength,
        int timePoint,
        int clicks)
    {
        var pages = new List<BackgroundFovPage>(clicks);
        int wellIndex = currentWellIndex;
        int fov = currentFov;
        for (int click = 0; click < clicks; click++)
        {
            if (!TryResolveLinearBackgroundPage(
                    wellOrder,
                    wellsByLabel,
                    wellIndex,
                    fov,
                    delta,
                    wavelength,
                    timePoint,
                    out wellIndex,
                    out fov,
                    out BackgroundFovPage page))
                break;

            pages.Add(page);
        }

        return pages;
    }

    /// <summary>
    /// Forward steps stay in the well only if the candidate is within FOV_Max and images exist for
    /// this wavelength and time point; otherwise they jump to the next well. Backward steps check
    /// only FOV_Min. A delta of zero returns false.
    /// </summary>
    private static bool TryResolveLinearBackgroundPage(
        IReadOnlyList<string> wellOrder,
        IReadOnlyDictionary<string, XDCE_ImageGroup> wellsByLabel,
        int currentWellIndex,
        int currentFov,
        int delta,
        short wavelength,
        int timePoint,
        out int nextWellIndex,
        out int nextFov,
        out BackgroundFovPage page)
    {
        nextWellIndex = currentWellIndex;
        nextFov = currentFov;
        // The outputs are preset so that a failure reports the unchanged position.
        page = default;

        if (!TryGetWellAt(wellOrder, wellsByLabel, currentWellIndex, out XDCE_ImageGroup well) || well is null)
            return false;

        int candidateFov = currentFov + delta;
        if (delta > 0)
        {
            if (candidateFov <= well.FOV_Max &&
                WouldDisplayAnyFov(well, candidateFov, wavelength, timePoint))
            {
                nextFov = Math.Max(well.FOV_Min, candidateFov);
                page = new BackgroundFovPage(well, nextFov);
                return true;
            }

            return TryResolveAdjacentLinearBackgroundPage(
                wellOrder,
                wellsByLabel,
                currentWellIndex,
                direction: 1,
                useLastFov: false,
                out nextWellIndex,
                out nextFov,
                out page);
        }

        if (delta < 0)
        {
            if (candidateFov >= well.FOV_Min)
            {
                nextFov = candidateFov;
                page = new BackgroundFovPage(well, nextFov);
                return true;
            }

            return TryResolveAdjacentLinearBackgroundPage(
                wellOrder,
                wellsByLabel,
                currentWellIndex,
                direction: -1,
                useLastFov: true,
                out nextWellIndex,
                out nextFov,
                out page);
        }

        return false;
    }

    /// <summary>
    /// Moves one well in the given direction. Going backward it starts at FOV_Max-3, clamped to
    /// FOV_Min (FOVs 1–10 give 7); going forward it starts at FOV_Min. Images in the new well are
    /// not checked.
    /// </summary>
    private static bool TryResolveAdjacentLinearBackgroundPage(
        IReadOnlyList<string> wellOrder,
        IReadOnlyDictionary<string, XDCE_ImageGroup> wellsByLabel,
        int currentWellIndex,
        int direction,
        bool useLastFov,
        out int nextWellIndex,
        out int nextFov,
        out BackgroundFovPage page)
    {
        nextWellIndex = currentWellIndex;
        nextFov = 0;
        page = default;

        if (wellOrder.Count == 0)
            return false;

        nextWellIndex = currentWellIndex + direction;
        if (nextWellIndex < 0 || nextWellIndex >= wellOrder.Count)
            return false;

        if (!TryGetWellAt(wellOrder, wellsByLabel, nextWellIndex, out XDCE_ImageGroup well) || well is null)
            return false;

        nextFov = useLastFov ? Math.Max(well.FOV_Min, well.FOV_Max - 3) : well.FOV_Min;
        page = new BackgroundFovPage(well, nextFov);
        return true;
    }

    /// <summary>
    /// Bounds-checks the index and then looks up its label. A label that is listed but missing from
    /// the map returns false.
    /// </summary>
    private static bool TryGetWellAt(
        IReadOnlyList<string> wellOrder,
        IReadOnlyDictionary<string, XDCE_ImageGroup> wellsByLabel,
        int index,
        out XDCE_ImageGroup well)
    {
        well = null;
        if (index < 0 || index >= wellOrder.Count)
            return false;

        return wellsByLabel.TryGetValue(wellOrder[index], out well);
    }

    /// <summary>
    /// Tests an inclusive four-FOV window, e.g. startFov 5 covers FOVs 5–8. An image must match
    /// both the wavelength and the time point exactly.
    /// </summary>
    private static bool WouldDisplayAnyFov(XDCE_ImageGroup well, int startFov, short wavelength, int timePoint)
    {
        if (well?.Images is null || well.Images.Count == 0)
            return false;

        int endFov = startFov + 3;
        return well.Images.Any(image =>
            image.FOV >= startFov &&
            image.FOV <= endFov &&
            image.wavelength == wavelength &&
            image.TimeSeriesOrder == timePoint);
    }

    /// <summary>
    /// Runs classification on the selected well. The model path and classification flags are
    /// written into the session's settings object before the run, so they stay set afterwards.
    /// </summary>
    private async Task RunClassificationAsync()
    {
        if (!TryGetSelectedWell(out XDCE_ImageGroup well))
            return;

        Store_Validation_Parameters? store = _backend.Session.Settings;
        if (store?.ModelInferSettings is null)
        {
            Status = "Classification needs loaded FIVE Tools settings.";
            AppendOutput(Status);
            return;
        }

        if (!string.IsNullOrWhiteSpace(ClassificationModelPath))
            store.ModelInferSettings.ModelPath_Classification = ClassificationModelPath;
        store.ModelInferSettings.cmPerformClassifications = true;
        store.ModelInferSettings.cmRecordBackAnnotations = true;
        store.ModelInferSettings.ActiveType_Classify = true;

        try
        {
            // Crop settings and class definitions fall back to the view's crop settings and a new
            // ClassDefinition when the store has none.
            OnnxModelContext context = _onnx.CreateModelContext(
                well,
                BuildCurrentWvParams(false),
                _imageQueue,
                store.ModelInferSettings,
                store.CropSettings ?? _cropSettings,
                store.ClassDef ?? new ClassDefinition(),
                well.ImageCheck_PointsList,
                null);
            // A null TFIM on the context is reported as a model problem, together with the
            // requested model path.
            if (context.TFIM == null)
            {
                Status = "Problem with the classification model: " + context.RequestedModelPath;
                AppendOutput(Status);
                return;
            }
            Status = "Classification run starting . .";
            AppendOutput(Status);
            // Progress<T> invokes its handler on the synchronization context captured at
            // construction, so status updates return to the thread that started the run. Blank
            // messages are ignored.
            var progress = new Progress<string>(message =>
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    Status = message;
                    AppendOutput(message);
                }
            });
            await _onnx.RunModelContextAsync(context, progress);
            Status = "Classification run finished.";
            AppendOutput(Status);
            UpdateTiles();
        }
        catch (Exception ex)
        {
            // Exceptions from both context creation and the model run itself end up here.
            Status = "Classification setup failed: " + ex.Message;
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// Gives the same "Select a well first." message for a missing selection, a missing XDCE and an
    /// unknown well label.
    /// </summary>
    private bool TryGetSelectedWell(out XDCE_ImageGroup well)
    {
        well = null!;
        if (string.IsNullOrWhiteSpace(SelectedWell) || Folder?.XDCE == null)
        {
            Status = "Select a well first.";
            AppendOutput(Status);
            return false;
        }
        var wells = ((XDCE_ImageGroup)Folder.XDCE).Wells;
        if (wells == null || !wells.TryGetValue(SelectedWell, out well!))
        {
            Status = "Select a well first.";
            AppendOutput(Status);
            return false;
        }
        return true;
    }

    /// <summary>
    /// A variant that returns null without setting a status, used by the background preload, where
    /// status messages would interrupt the user.
    /// </summary>
    private XDCE_ImageGroup GetSelectedWellSilently()
    {
        if (string.IsNullOrWhiteSpace(SelectedWell) || Folder?.XDCE == null)
            return null!;
        var wells = ((XDCE_ImageGroup)Folder.XDCE).Wells;
        if (wells == null || !wells.TryGetValue(SelectedWell, out XDCE_ImageGroup well))
            return null!;
        return well;
    }

    /// <summary>
    /// Tries the exact FOV, wavelength and time point first. It then falls back to a displayed
    /// image with the same wavelength, then to any displayed image, so the preview can come from
    /// another FOV or wavelength. The status is set only when every lookup fails; a time point of 7
    /// is shown as T007.
    /// </summary>
    private XDCE_Image? GetCurrentPreviewImage(XDCE_ImageGroup well, int wavelength)
    {
        XDCE_Image? image = well.GetField(CurrentFov, (short)wavelength, TimePoint);
        if (image != null)
            return image;

        image = _session?.DisplayedImages?.FirstOrDefault(i => i != null && i.wavelength == wavelength)
            ?? _session?.DisplayedImages?.FirstOrDefault(i => i != null);
        if (image == null)
        {
            Status = $"No image for FOV {CurrentFov}, WV {RaftCalHelpers.FormatDisplayWavelength(wavelength)}, T{TimePoint:D3}.";
            AppendOutput(Status);
        }
        return image;
    }
}
