/*
 * Finds segmentation runs for a plate and applies the run list to the observable SegRegionRuns on
 * the UI thread. For the selected run it loads region files per well, synchronously, into a
 * per-image cache. Ellipse and mask geometry tables load on pool tasks, and their results are
 * accepted on the UI thread only if the mode, run and source file still match. Draw commands built
 * from those tables are cached by key and trimmed oldest-first. InvalidateSegRegionSources cancels
 * all loads and empties every cache. The same code reports plates that have no regions, masks or
 * ellipses, and runs the segmentation or Degeneration Index settings dialog, applying accepted
 * values to the live crop settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using FiveAvalonia.Services;
using FIVE.FOVtoRaftID;
using FIVE.VelveRia;
using FIVE.Geometry;
using FIVE.RaftCal.Primitives;
using Path = System.IO.Path;

namespace FiveAvalonia.ViewModels;

/// <summary>
/// Finds segmentation runs for the selected plate, loads the region, mask and
/// ellipse overlays of the selected run, and opens the segmentation settings
/// dialog. Region overlays are cached per image; loaded region files are
/// tracked per well.
/// </summary>
public sealed partial class RaftCalibrationViewModel
{
    /// <summary>
    /// Keeps the current selection as the first option and checks the other candidate folders
    /// against the current mode flags on a pool task, then posts the list to
    /// ReconcileSegRegionRuns. The method returns void at once and cannot be awaited.
    /// </summary>
    private void PopulateRemainingSegRegionRunsAsync()
    {
        SegRegionRunOption? newest = SelectedSegRegionRun;
        if (newest is null || _segRegionRunCandidates.Count == 0)
            return;

        // Cancelling the previous scan before replacing its source makes any older scan's UI
        // callback see a cancelled token and drop its results.
        _segRegionDiscoveryCts?.Cancel();
        _segRegionDiscoveryCts?.Dispose();
        _segRegionDiscoveryCts = new CancellationTokenSource();
        CancellationToken token = _segRegionDiscoveryCts.Token;
        // The plate path, candidate array and mode flags are snapshots, so the pool task reads no
        // live view-model state; the UI callback compares them with the live values.
        string platePath = Folder?.FullPath ?? string.Empty;
        IReadOnlyList<SEG_Analysis_Folder> candidates = _segRegionRunCandidates.ToArray();
        bool requireRegions = SegRegionsMode;
        bool requireMasks = SegMasksMode;
        bool requireEllipses = SegEllipsesMode;

        _ = Task.Run(() =>
            {
                // The newest option goes in at index 0 without passing TryCreate again. The loop
                // skips its folder by case-insensitive path, so it is never added twice.
                var options = new List<SegRegionRunOption>(candidates.Count) { newest };
                foreach (SEG_Analysis_Folder candidate in candidates)
                {
                    // The same token is passed to Task.Run, so throwing here ends the task as
                    // Canceled rather than Faulted, and the continuation logs nothing.
                    token.ThrowIfCancellationRequested();
                    if (!string.Equals(candidate.FolderPath, newest.FolderPath, StringComparison.OrdinalIgnoreCase)
                        && SegRegionRunOption.TryCreate(
                            candidate,
                            requireRegions,
                            requireMasks,
                            requireEllipses,
                            out SegRegionRunOption? option)
                        && option is not null)
                    {
                        options.Add(option);
                    }
                }

                Dispatcher.UIThread.Post(() =>
                {
                    // Stale results are dropped: the scan was cancelled, every mode is now off,
                    // the mode set changed since the snapshot, or another plate is open. For
                    // example, if masks were switched on during the scan, requireMasks is false
                    // but SegMasksMode is true, so the list filtered without masks is discarded.
                    if (token.IsCancellationRequested
                        || !(SegRegionsMode || SegMasksMode || SegEllipsesMode)
                        || requireRegions != SegRegionsMode
                        || requireMasks != SegMasksMode
                        || requireEllipses != SegEllipsesMode
                        || !string.Equals(
                            Folder?.FullPath,
                            platePath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Passing the newest folder as the preferred path keeps the run that was
                    // selected before the scan.
                    ReconcileSegRegionRuns(options, newest.FolderPath);
                });
            }, token)
            .ContinueWith(task =>
            {
                // Only a real failure is traced; a cancellation surfacing as an exception is
                // ignored.
                if (task.IsFaulted
                    && task.Exception?.GetBaseException() is not OperationCanceledException)
                {
                    Trace.WriteLine("[Seg Regions] Run discovery failed: "
                        + task.Exception?.GetBaseException().Message);
                }
            }, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    /// <summary>
    /// Edits SegRegionRuns in place so bound views keep their existing items, and leaves it in the
    /// same order as options. A null options list is treated as empty, which removes every run and
    /// sets the selection to null.
    /// </summary>
    internal void ReconcileSegRegionRuns(
        IReadOnlyList<SegRegionRunOption> options,
        string? preferredFolderPath = null)
    {
        options ??= Array.Empty<SegRegionRunOption>();
        // A non-blank preferred path wins, then the current selection's path. An empty string
        // matches no run, so the first-item fallback below picks the selection.
        string selectedFolderPath = !string.IsNullOrWhiteSpace(preferredFolderPath)
            ? preferredFolderPath
            : SelectedSegRegionRun?.FolderPath ?? string.Empty;
        // Blank paths are left out of the set, so any existing run with a blank path is removed
        // below.
        HashSet<string> authorizedPaths = options
            .Select(option => option.FolderPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Iterating backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (int index = SegRegionRuns.Count - 1; index >= 0; index--)
        {
            if (!authorizedPaths.Contains(SegRegionRuns[index].FolderPath))
                SegRegionRuns.RemoveAt(index);
        }

        // After the removals every remaining run has a match in options, and each pass puts
        // options[target] at index target. Example: existing [B, A] with options [A, B, C]: target
        // 0 finds A at 1 and moves it, giving [A, B]; target 1 finds B in place; target 2 inserts
        // C, giving [A, B, C].
        for (int target = 0; target < options.Count; target++)
        {
            SegRegionRunOption option = options[target];
            int current = -1;
            for (int index = 0; index < SegRegionRuns.Count; index++)
            {
                if (string.Equals(
                    SegRegionRuns[index].FolderPath,
                    option.FolderPath,
                    StringComparison.OrdinalIgnoreCase))
                {
                    current = index;
                    break;
                }
            }

            // A run already present keeps its existing instance; only missing paths get the new
            // option object.
            if (current < 0)
                SegRegionRuns.Insert(target, option);
            else if (current != target)
                SegRegionRuns.Move(current, target);
        }

        SegRegionRunOption? selected = SegRegionRuns.FirstOrDefault(option =>
                string.Equals(
                    option.FolderPath,
                    selectedFolderPath,
                    StringComparison.OrdinalIgnoreCase))
            ?? SegRegionRuns.FirstOrDefault();
        // When the chosen object is the same instance, the change notification is raised directly
        // so observers are still told.
        if (!ReferenceEquals(_selectedSegRegionRun, selected))
            SelectedSegRegionRun = selected;
        else
            OnPropertyChanged(nameof(SelectedSegRegionRun));
    }

    /// <summary>
    /// Loads or clears artifact overlays for the selected well after the user
    /// chooses a run or switches wells. Wells outside that run keep no overlay.
    /// </summary>
    private void ActivateSelectedSegRegionRun()
    {
        // With no run selected nothing is cleared; the existing overlays stay as they are.
        SegRegionRunOption? option = SelectedSegRegionRun;
        if (option is null) return;

        // Each mode is checked on its own, so several overlay kinds can load in one call.
        if (SegRegionsMode
            && TryGetSelectedWell(out XDCE_ImageGroup? regionWell)
            && regionWell is not null)
        {
            LoadSegRegionOverlays(regionWell, option);
        }

        if (SegMasksMode
            && TryGetSelectedWell(out XDCE_ImageGroup? selectedMaskWell)
            && selectedMaskWell is not null)
        {
            // Masks are chosen per well by name, while ellipses below come from one objects file
            // for the whole run.
            StartSegMaskLoad(option, selectedMaskWell.NameAtLevel);
        }

        if (SegEllipsesMode)
            StartSegEllipseLoad(option);

        // Tiles are redrawn at once; the background ellipse and mask loads redraw again when they
        // finish.
        UpdateTiles();
        RefreshZoomOverlay();
    }

    /// <summary>
    /// Loads the region file of the selected run for the well (if present),
    /// attaches the regions to the well's images and caches them per image.
    /// Returns false when no region file exists or loading fails.
    /// </summary>
    private bool LoadSegRegionOverlays(
        XDCE_ImageGroup well,
        SegRegionRunOption option)
    {
        // If the well has no images or the run has no region file for it, the well's cached
        // overlays and loaded-source record are cleared, so regions from the previous run are not
        // shown.
        if (well?.Images is null || !option.TryGetRegionFile(well.NameAtLevel, out string? regionFilePath))
        {
            ClearSegRegionOverlays(well);
            return false;
        }

        // The canonical key lets different spellings of one well name share a loaded-source entry.
        string wellKey = SegRegionRunOption.CanonicalWellKey(well.NameAtLevel);
        // The same file, compared case-insensitively, is already loaded for this well, so the
        // per-image cache is kept and nothing is read.
        if (_segRegionLoadedSources.TryGetValue(wellKey, out string? loadedSource)
            && string.Equals(
                loadedSource,
                regionFilePath,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        bool loaded;
        try
        {
            // clearExisting is true so regions from an earlier file are not merged with this one.
            loaded = well.LoadRegionsFromFile(
                regionFilePath,
                clearExisting: true);
            foreach (XDCE_Image image in well.Images)
            {
                XDCE_Image wellImage = image;
                // Only regions with a non-null RR are cached. An image with none is removed from
                // the cache, so TryGetSegRegionOverlays returns false for it.
                var regions = wellImage?.Rafts?.Values
                    .Where(region => region?.RR is not null)
                    .ToArray()
                    ?? Array.Empty<xI_RaftInfo>();
                if (wellImage is not null && regions.Length > 0)
                {
                    _segRegionOverlays[wellImage] = regions;
                }
                else if (wellImage is not null)
                {
                    _segRegionOverlays.TryRemove(wellImage, out _);
                }
            }

            // The session's calibration is used only when the well has none of its own and is the
            // session's current well.
            CalibrationRafts? calibration = well.CalibrationRaftSettings;
            if (calibration is null && ReferenceEquals(well, _session?.CurrentWell))
                calibration = _session?.Calibration;
            if (calibration?.Calibrated == true)
                RefreshCalibrationGridRafts(
                    well,
                    calibration);
        }
        catch (Exception ex)
        {
            // The failure is reported to the output pane and not rethrown. Cache entries written
            // before the throw are removed by ClearSegRegionOverlays below.
            AppendOutput($"Region load skipped for {well.NameAtLevel}: {ex.Message}");
            loaded = false;
        }

        // Recording the source only after a successful load is what lets the early return above
        // skip rereading the file.
        if (loaded)
            _segRegionLoadedSources[wellKey] = regionFilePath;
        else
        {
            _segRegionLoadedSources.TryRemove(wellKey, out _);
            ClearSegRegionOverlays(well);
        }
        return loaded;
    }

    /// <summary>
    /// Returns the region overlays cached for an image, or false when none
    /// are cached.
    /// </summary>
    private bool TryGetSegRegionOverlays(
        XDCE_Image image,
        out IReadOnlyList<xI_RaftInfo>? regions)
    {
        return _segRegionOverlays.TryGetValue(image, out regions);
    }

    /// <summary>
    /// Removes any cached region overlays for the supplied well.
    /// </summary>
    private void ClearSegRegionOverlays(XDCE_ImageGroup well)
    {
        // A null well or image list clears nothing, including the loaded-source record.
        if (well?.Images is null)
            return;

        foreach (XDCE_Image image in well.Images)
        {
            if (image is not null)
                _segRegionOverlays.TryRemove(image, out _);
        }

        // Forgetting the loaded file makes the next LoadSegRegionOverlays for this well read it
        // again.
        _segRegionLoadedSources.TryRemove(
            SegRegionRunOption.CanonicalWellKey(well.NameAtLevel),
            out _);
    }

    /// <summary>
    /// Three guards return early: the run has no objects file, the current table came from that
    /// file, or a load of that same file is still running. Otherwise the old load is cancelled and
    /// a new one is started.
    /// </summary>
    private void StartSegEllipseLoad(SegRegionRunOption option)
    {
        string sourcePath = option.SegObjectsFile;
        if (string.IsNullOrWhiteSpace(sourcePath))
            return;

        SegEllipseGeometryTable? current = _segEllipseTable;
        if (current?.MatchesSource(sourcePath) == true)
            return;
        if (string.Equals(
                _segEllipseLoadingSource,
                sourcePath,
                StringComparison.OrdinalIgnoreCase)
            && _segEllipseLoadTask?.IsCompleted == false)
        {
            return;
        }

        // Dropping the table and its draw cache before the new load means tiles show no ellipses
        // until the new table arrives.
        CancelSegEllipseLoad();
        _segEllipseTable = null;
        ClearSegEllipseDrawCache();
        _segEllipseLoadingSource = sourcePath;
        _segEllipseLoadCts = new CancellationTokenSource();
        CancellationToken token = _segEllipseLoadCts.Token;
        Status = "Loading segmentation ellipses...";
        Task<SegEllipseGeometryTable> load = Task.Run(
            () => SegEllipseGeometryLoader.Load(sourcePath, token),
            token);
        _segEllipseLoadTask = load;
        // The continuation is given CancellationToken.None, so it runs for every outcome. It only
        // posts to the UI thread; all state changes happen in CompleteSegEllipseLoad.
        _ = load.ContinueWith(completed =>
        {
            Dispatcher.UIThread.Post(() =>
                CompleteSegEllipseLoad(sourcePath, token, completed));
        }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void CompleteSegEllipseLoad(
        string sourcePath,
        CancellationToken token,
        Task<SegEllipseGeometryTable> completed)
    {
        // A stale completion returns without touching the load fields, because a newer load may
        // own them. It is stale when its token was cancelled by a newer start or a cancel, the
        // mode is off, or the selected run now names another objects file.
        if (token.IsCancellationRequested || !SegEllipsesMode
            || !string.Equals(
                SelectedSegRegionRun?.SegObjectsFile,
                sourcePath,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // This load now owns the bookkeeping fields, so they are reset before the outcome is
        // checked.
        _segEllipseLoadingSource = string.Empty;
        _segEllipseLoadCts?.Dispose();
        _segEllipseLoadCts = null;
        _segEllipseLoadTask = null;

        // A cancelled load leaves no status message.
        if (completed.IsCanceled)
            return;
        if (completed.IsFaulted)
        {
            string message = completed.Exception?.GetBaseException().Message
                ?? "Unknown error";
            Status = "Seg ellipse load failed";
            AppendOutput("Seg ellipse load failed: " + message);
            return;
        }

        // Reading Result is safe here because the cancelled and faulted cases have already
        // returned.
        SegEllipseGeometryTable table = completed.Result;
        _segEllipseTable = table;
        // Cache keys do not identify the table, so entries must be dropped whenever the table
        // changes.
        ClearSegEllipseDrawCache();
        Status = $"Loaded {table.RowsLoaded:N0} segmentation ellipses";
        AppendOutput(
            $"Loaded {table.RowsLoaded:N0} {table.ObjectPrefix} ellipses from "
            + $"{Path.GetFileName(sourcePath)} for {table.ImageCount:N0} images "
            + $"({table.SkippedRows:N0} rows skipped).");
        UpdateTiles();
        RefreshZoomOverlay();
    }

    /// <summary>
    /// Returns false when there is nothing to draw: the mode is off, no table is loaded, a size is
    /// not positive, or the image has no ellipses.
    /// </summary>
    private bool TryGetSegEllipseOverlayCommands(
        XDCE_Image image,
        Size targetSize,
        out IReadOnlyList<DrawCommand> commands)
    {
        commands = Array.Empty<DrawCommand>();
        SegEllipseGeometryTable? table = _segEllipseTable;
        if (!SegEllipsesMode || table is null || image is null)
            return false;

        int stagedWidth = image.Width_Pixels;
        int stagedHeight = image.Height_Pixels;
        if (stagedWidth <= 0 || stagedHeight <= 0
            || targetSize.Width <= 0 || targetSize.Height <= 0)
        {
            return false;
        }

        string wellKey = SegEllipseGeometryLoader.CanonicalWellKey(image.WellLabel);
        // The key covers well, FOV, time order, staged size and target size; a change in any of
        // them builds a new entry.
        var key = new SegEllipseDrawCacheKey(
            wellKey,
            image.FOV,
            image.TimeSeriesOrder,
            stagedWidth,
            stagedHeight,
            targetSize.Width,
            targetSize.Height);
        if (!_segEllipseDrawCache.TryGetValue(key, out commands))
        {
            IReadOnlyList<DrawCommand> built = table.BuildDrawCommands(
                image.WellLabel,
                image.FOV,
                image.TimeSeriesOrder,
                stagedWidth,
                stagedHeight,
                targetSize);
            // TryAdd fails if another caller stored the same key first; the stored list is then
            // used, or the locally built one if trimming has already removed it.
            if (_segEllipseDrawCache.TryAdd(key, built))
            {
                commands = built;
                // The order queue records insertion order, so trimming removes the oldest entries
                // first.
                _segEllipseDrawCacheOrder.Enqueue(key);
                TrimSegEllipseDrawCache();
            }
            else
            {
                commands = _segEllipseDrawCache.TryGetValue(key, out var cached)
                    ? cached
                    : built;
            }
        }

        // An empty list is still cached, so an image with no ellipses is not rebuilt on every
        // draw.
        return commands.Count > 0;
    }

    /// <summary>
    /// Removes the oldest keys until the count is no more than the maximum. With a maximum of N,
    /// adding entry N+1 removes the first key queued. The loop also stops when the queue is empty.
    /// </summary>
    private void TrimSegEllipseDrawCache()
    {
        while (_segEllipseDrawCache.Count > MaxSegEllipseDrawCacheEntries
               && _segEllipseDrawCacheOrder.TryDequeue(out SegEllipseDrawCacheKey key))
        {
            _segEllipseDrawCache.TryRemove(key, out _);
        }
    }

    private void ClearSegEllipseDrawCache()
    {
        _segEllipseDrawCache.Clear();
        // The queue is drained item by item so it does not keep keys the cleared dictionary no
        // longer holds.
        while (_segEllipseDrawCacheOrder.TryDequeue(out _)) { }
    }

    private void CancelSegEllipseLoad()
    {
        // The in-flight task's completion later sees its cancelled token and is ignored.
        _segEllipseLoadCts?.Cancel();
        _segEllipseLoadCts?.Dispose();
        _segEllipseLoadCts = null;
        _segEllipseLoadTask = null;
        _segEllipseLoadingSource = string.Empty;
    }

    /// <summary>
    /// Resets all run-derived state when sources change. The discovery source is cancelled but
    /// kept; PopulateRemainingSegRegionRunsAsync disposes it on its next call. With the
    /// loaded-source records gone, region files are read again on next use.
    /// </summary>
    private void InvalidateSegRegionSources()
    {
        _segRegionDiscoveryCts?.Cancel();
        _segRegionOverlays.Clear();
        _segRegionLoadedSources.Clear();
        CancelSegEllipseLoad();
        _segEllipseTable = null;
        ClearSegEllipseDrawCache();
        CancelSegMaskLoad();
        _segMaskTable = null;
        ClearSegMaskDrawCache();
    }

    /// <summary>
    /// The status and output line are always set. The dialog is shown only when a dialog service
    /// exists, and its task is not awaited.
    /// </summary>
    private void ReportNoPlateRegions()
    {
        Status = NoPlateRegionsMessage;
        AppendOutput(NoPlateRegionsMessage);
        if (_dialogs is not null)
            _ = ShowNoPlateRegionsAsync();
    }

    private async Task ShowNoPlateRegionsAsync()
    {
        // Exceptions are caught here because the caller discards this task.
        try
        {
            await _dialogs!
                .ShowInfoAsync("Seg Regions", NoPlateRegionsMessage)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(
                "[Seg Regions] Unable to show no-regions message: " + ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as ReportNoPlateRegions, for ellipses.
    /// </summary>
    private void ReportNoPlateEllipses()
    {
        Status = NoPlateEllipsesMessage;
        AppendOutput(NoPlateEllipsesMessage);
        if (_dialogs is not null)
            _ = ShowNoPlateEllipsesAsync();
    }

    /// <summary>
    /// Same pattern as ReportNoPlateRegions, for masks.
    /// </summary>
    private void ReportNoPlateMasks()
    {
        Status = NoPlateMasksMessage;
        AppendOutput(NoPlateMasksMessage);
        if (_dialogs is not null)
            _ = ShowNoPlateMasksAsync();
    }

    private async Task ShowNoPlateMasksAsync()
    {
        try
        {
            await _dialogs!
                .ShowInfoAsync("Seg Masks", NoPlateMasksMessage)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(
                "[Seg Masks] Unable to show no-masks message: " + ex.Message);
        }
    }

    private async Task ShowNoPlateEllipsesAsync()
    {
        try
        {
            await _dialogs!
                .ShowInfoAsync("Seg Ellipses", NoPlateEllipsesMessage)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(
                "[Seg Ellipses] Unable to show no-ellipses message: " + ex.Message);
        }
    }

    /// <summary>
    /// True only while a load task is set and unfinished. Completion or cancellation clears the
    /// task, giving false.
    /// </summary>
    internal bool SegMaskLoadInProgress => _segMaskLoadTask?.IsCompleted == false;
    internal int SegMaskObjectsLoaded => _segMaskTable?.ObjectCount ?? 0;

    /// <summary>
    /// The mask file is looked up for the named well, so each well can have its own mask table.
    /// </summary>
    private void StartSegMaskLoad(
        SegRegionRunOption option,
        string wellName)
    {
        // Unlike ellipses, a missing source clears the current table and cache, so masks from
        // another well are not drawn.
        if (!option.TryGetMaskFile(wellName, out string? sourcePath))
        {
            CancelSegMaskLoad();
            _segMaskTable = null;
            ClearSegMaskDrawCache();
            return;
        }

        SegMaskGeometryTable? current = _segMaskTable;
        if (current?.MatchesSource(sourcePath) == true)
            return;
        // A load of this same file is still running, so it is left to finish.
        if (string.Equals(
                _segMaskLoadingSource,
                sourcePath,
                StringComparison.OrdinalIgnoreCase)
            && _segMaskLoadTask?.IsCompleted == false)
        {
            return;
        }

        CancelSegMaskLoad();
        _segMaskTable = null;
        ClearSegMaskDrawCache();
        _segMaskLoadingSource = sourcePath;
        _segMaskLoadCts = new CancellationTokenSource();
        CancellationToken token = _segMaskLoadCts.Token;
        Status = "Loading segmentation masks...";
        Task<SegMaskGeometryTable> load = Task.Run(
            () => SegMaskGeometryLoader.Load(sourcePath, token),
            token);
        _segMaskLoadTask = load;
        // Same continuation pattern as the ellipse load: it runs for every outcome and only posts
        // to the UI thread.
        _ = load.ContinueWith(completed =>
        {
            Dispatcher.UIThread.Post(() =>
                CompleteSegMaskLoad(sourcePath, token, completed));
        }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void CompleteSegMaskLoad(
        string sourcePath,
        CancellationToken token,
        Task<SegMaskGeometryTable> completed)
    {
        // The expected file is looked up again for SelectedWell. If the user moved to a well with
        // a different mask file, or the run or mode changed, the result is discarded.
        if (token.IsCancellationRequested
            || !SegMasksMode
            || SelectedSegRegionRun is null
            || !SelectedSegRegionRun.TryGetMaskFile(SelectedWell, out string? expectedPath)
            || !string.Equals(
                expectedPath,
                sourcePath,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // As with ellipses, the bookkeeping is reset only for a completion that is still current.
        _segMaskLoadingSource = string.Empty;
        _segMaskLoadCts?.Dispose();
        _segMaskLoadCts = null;
        _segMaskLoadTask = null;

        if (completed.IsCanceled)
            return;
        if (completed.IsFaulted)
        {
            string message = completed.Exception?.GetBaseException().Message
                ?? "Unknown error";
            Status = "Seg mask load failed";
            AppendOutput("Seg mask load failed: " + message);
            return;
        }

        SegMaskGeometryTable table = completed.Result;
        _segMaskTable = table;
        // The draw cache is cleared because its keys do not identify the table.
        ClearSegMaskDrawCache();
        Status = $"Loaded {table.ObjectCount:N0} exact segmentation masks";
        AppendOutput(
            $"Loaded {table.ObjectCount:N0} exact segmentation masks "
            + $"({table.RunCount:N0} runs) from {Path.GetFileName(sourcePath)} "
            + $"for {table.ImageCount:N0} images.");
        UpdateTiles();
        RefreshZoomOverlay();
    }

    /// <summary>
    /// The key and the build call use only FOV, time order and target size, because the table was
    /// loaded from one well's mask file.
    /// </summary>
    private bool TryGetSegMaskOverlayCommands(
        XDCE_Image image,
        FIVE.Geometry.Size targetSize,
        out IReadOnlyList<DrawCommand> commands)
    {
        commands = Array.Empty<DrawCommand>();
        SegMaskGeometryTable? table = _segMaskTable;
        if (!SegMasksMode || table is null || image is null
            || targetSize.Width <= 0 || targetSize.Height <= 0)
        {
            return false;
        }

        var key = new SegMaskDrawCacheKey(
            image.FOV,
            image.TimeSeriesOrder,
            targetSize.Width,
            targetSize.Height);
        if (!_segMaskDrawCache.TryGetValue(key, out commands))
        {
            IReadOnlyList<DrawCommand> built = table.BuildDrawCommands(
                image.FOV,
                image.TimeSeriesOrder,
                targetSize);
            // The same race handling as for ellipses: a competing entry for the key wins and is
            // shared.
            if (_segMaskDrawCache.TryAdd(key, built))
            {
                commands = built;
                _segMaskDrawCacheOrder.Enqueue(key);
                TrimSegMaskDrawCache();
            }
            else
            {
                commands = _segMaskDrawCache.TryGetValue(key, out var cached)
                    ? cached
                    : built;
            }
        }

        return commands.Count > 0;
    }

    private void TrimSegMaskDrawCache()
    {
        // Oldest-first trimming down to MaxSegMaskDrawCacheEntries.
        while (_segMaskDrawCache.Count > MaxSegMaskDrawCacheEntries
               && _segMaskDrawCacheOrder.TryDequeue(out SegMaskDrawCacheKey key))
        {
            _segMaskDrawCache.TryRemove(key, out _);
        }
    }

    private void ClearSegMaskDrawCache()
    {
        _segMaskDrawCache.Clear();
        while (_segMaskDrawCacheOrder.TryDequeue(out _)) { }
    }

    private void CancelSegMaskLoad()
    {
        // Cancelling makes any pending CompleteSegMaskLoad return early for this token.
        _segMaskLoadCts?.Cancel();
        _segMaskLoadCts?.Dispose();
        _segMaskLoadCts = null;
        _segMaskLoadTask = null;
        _segMaskLoadingSource = string.Empty;
    }

    private Task OpenSegmentationDiSettingsAsync()
    {
        // DI mode is used when any wavelength has DegenerationIndex set.
        bool diMode = Wavelengths.Any(w => w.DegenerationIndex);
        return OpenSegSettingsAsync(diMode);
    }

    /// <summary>
    /// Previews work on copies built by SegSettingsFromDialogValues, so _cropSettings changes only
    /// after the dialog is accepted.
    /// </summary>
    private async Task OpenSegSettingsAsync(bool diMode)
    {
        if (_dialogs is null)
        {
            Status = "Dialog service unavailable.";
            AppendOutput(Status);
            return;
        }

        string dialogTitle = diMode ? "Degeneration Index Settings" : "Segmentation Settings";
        List<(string Field, string Value)> fields = BuildSegSettingsFieldsForMode(diMode);
        IReadOnlyDictionary<string, IReadOnlyList<string>> choices = BuildSegSettingsFieldChoices();
        IReadOnlyDictionary<string, string>? values = await _dialogs.ShowFieldEditorAsync(
            dialogTitle,
            fields,
            onPreview: current =>
            {
                // Values that do not apply give null, so no preview runs.
                if (SegSettingsFromDialogValues(current) is { } settings)
                    PreviewSegmentation(diMode ? PreviewMode.DI : PreviewMode.Segmentation, null, settings,
                        TryGetSegmentationWavelengthThresholdRaw(current));
            },
            onSave: SaveSegSettingsJson,
            onLoad: LoadSegSettingsJsonAsync,
            choices: choices,
            onChanged: ApplySegSettingsDialogChanged,
            advancedFields: diMode ? DegenerationIndexAdvancedFields : SegmentationAdvancedFields,
            computeHiddenFields: ComputeSegHiddenFields,
            fieldToolTips: BuildNeuralObjectFieldToolTips(),
            onCellMaskPreview: diMode ? null : current =>
            {
                if (SegSettingsFromDialogValues(current) is { } settings) PreviewCellMask(settings);
            },
            onLoadModel: fields.Any(field => string.Equals(field.Field, NeuralModelField, StringComparison.Ordinal))
                ? LoadNeuralObjectModelAsync
                : null,
            alwaysBottomFields: SegmentationBottomFields,
            onSpotMaskPreview: diMode ? null : (current, wavelength) =>
            {
                if (SegSettingsFromDialogValues(current) is { } settings) PreviewSpotMask(settings, wavelength);
            },
            showRejected: ShowRejectedSegmentationObjects,
            onShowRejectedChanged: show => ShowRejectedSegmentationObjects = show);

        // Restore live binding now that the dialog closed.
        RefreshAdaptiveThresholdVisibility(_cropSettings.AdaptiveOtsuMode);

        // A null result means the dialog was cancelled, and nothing is applied.
        if (values is null)
            return;

        // Default spot channel names are filled in before the values are applied, and keys are
        // compared ordinally.
        Dictionary<string, string> appliedValues = new(
            WithDefaultSpotChannelNames(values),
            StringComparer.Ordinal);
        // If the classifier model check fails, the method returns with the live settings
        // unchanged.
        if (!await EnsureSegSettingsClassifierModelIsOnnxAsync(appliedValues).ConfigureAwait(true))
            return;
        // When the values apply, the wavelength parameters are rebuilt from the updated settings,
        // sanitized and saved before tiles redraw.
        if (TryApplyFieldValues(appliedValues, _cropSettings, updateViewModelPaths: true))
        {
            // Only the segmentation dialog marks settings as chosen; the DI dialog does not.
            if (!diMode)
                _segmentationSettingsChosen = true;
            _currentWvParams = BuildCurrentWvParams(true);
            DORNEVIA.Seg.Segmentation.SanitizeWavelengthInfo(_currentWvParams);
            SaveCurrentWavelengthFiles(_currentWvParams);
            MarkSegSettingsTouchedThisSession();
            Status = (diMode ? "DI" : "Segmentation") + " settings applied.";
            AppendOutput(Status);
            UpdateTiles();
        }
    }

    /// <summary>
    /// The crop settings the dialog's current values describe, applied to a copy of the current
    /// settings; null when the values are rejected.
    /// </summary>
    private DORNEVIA.Seg.CropImageSettings? SegSettingsFromDialogValues(IReadOnlyDictionary<string, string>? values)
    {
        if (values is null) return null;
        var settings = new DORNEVIA.Seg.CropImageSettings(_cropSettings);
        // Passing false here skips the view-model path updates that the accept path requests with
        // updateViewModelPaths: true.
        return TryApplyFieldValues(values, settings, false) ? settings : null;
    }
}
