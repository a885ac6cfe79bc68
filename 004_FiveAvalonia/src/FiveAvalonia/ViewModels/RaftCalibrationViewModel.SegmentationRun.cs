/*
 * Handles segmentation actions and the four-quadrant image display for raft calibration. It runs a
 * one-off Cell Mask preview on the selected well, and runs a full-plate Seg/DI on a
 * BackgroundWorker whose progress, cancellation and completion feed Status, the progress bar and
 * the output log. UpdateTiles rebuilds the 2x2 tiles for the current well, field, time point and
 * first visible wavelength: it adds placeholder tiles at once and leaves decoding to
 * StartForegroundTileRender. That renderer works in pairs behind ForegroundTileRenderGate and
 * posts finished tiles to the UI dispatcher through ApplyDeferredTileRender. Background preloading
 * starts only after that pass and an idle delay. Every UpdateTiles call increments
 * _tileRenderVersion, and each stage compares its captured version with it so work for an older
 * selection is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FiveCore;
using FIVE.VelveRia;
using FIVE.RaftCal;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    // Apply Segmentation: frozen controls, save the form, detect spots, and show a thresholded Cell Mask.
    private void PreviewCellMask(CropImageSettings previewSettings)
    {
        // Without a selected well the preview returns silently and leaves Status unchanged.
        if (!TryGetSelectedWell(out var selectedWell))
        {
            return;
        }

        var wvParams = BuildCurrentWvParams(false);
        // Both settings objects are sanitized before wavelengths are read, so the mask channel
        // lookup below sees normalized values; false keeps the wavelength normalization from
        // reporting its changes, unlike the plate run.
        Segmentation.SanitizeCropSettings(previewSettings);
        Segmentation.SanitizeWavelengthInfo(wvParams);
        NormalizeSegmentationWavelengthChoices(previewSettings, false);
        // Settings hold one-based wavelength numbers, and -1 turns them into the index passed to
        // GetCurrentPreviewImage. The first Cell_Mask_Channels entry with a positive Wavelength
        // wins, otherwise Cell_Mask_Wavelength is used. For example, Wavelength 3 gives 2, while
        // no channels and Cell_Mask_Wavelength 0 give -1, which stops here with a prompt.
        var maskChannel = previewSettings.Cell_Mask_Channels?.FirstOrDefault(channel => channel != null && channel.Wavelength > 0);
        var maskWavelength = maskChannel != null ? maskChannel.Wavelength - 1 : previewSettings.Cell_Mask_Wavelength - 1;
        if (maskWavelength < 0)
        {
            Status = "Add a Cell Mask wavelength before previewing the resulting mask.";
            AppendOutput(Status);
            return;
        }

        // A missing image ends the preview without a message from this method.
        var image = GetCurrentPreviewImage(selectedWell, maskWavelength);
        if (image == null)
        {
            return;
        }

        // A failure in the preview call is reported in Status and the output log instead of
        // propagating to the caller.
        try
        {
            var result = _segmentation.PreviewCellMask(previewSettings, wvParams, image, selectedWell, _imageQueue);
            // The previous overlay is reset before the new result buffers are shown alongside the
            // source image.
            ResetSegmentationPreviewOverlay();
            ShowPreviewBuffers(result, "Resulting Cell Mask preview", image);
            AppendOutput(result.Report);
        }
        catch (Exception ex)
        {
            Status = "Cell Mask preview failed: " + ex.Message;
            AppendOutput(Status);
        }
    }

    // Project-file aliases are not saved crop fields; promote them to their current form names before controls exist.
    private static void PromoteLoadedFieldAlias(IDictionary<string, string> values, string currentLabel, params string[] aliases)
    {
        // An existing value under the current label always wins. Aliases are checked only when it
        // is absent, and the first alias present, in argument order, is copied. With aliases ("A",
        // "B") and both keys set, "A" is used. Alias entries stay in the dictionary.
        if (values.ContainsKey(currentLabel))
        {
            return;
        }

        foreach (var alias in aliases)
        {
            if (values.TryGetValue(alias, out var value))
            {
                values[currentLabel] = value;
                return;
            }
        }
    }

    private static string DescribeWavelengthSet(IEnumerable<int> wavelengths)
    {
        // Non-positive numbers and duplicates are dropped and the rest sorted. So {3, 1, 3, 0}
        // gives "2 wavelengths (WV1, WV3)", {2} gives "1 wavelength (WV2)", and an empty or
        // all-zero set gives "0 wavelengths".
        var ordered = wavelengths.Where(i => i > 0).Distinct().OrderBy(i => i).ToArray();
        var label = ordered.Length == 1 ? "wavelength" : "wavelengths";
        return ordered.Length == 0 ? "0 wavelengths" : $"{ordered.Length} {label} ({string.Join(", ", ordered.Select(i => "WV" + i.ToString(CultureInfo.InvariantCulture)))})";
    }

    private void CancelSegmentationDi()
    {
        var worker = _segmentationDiWorker;
        // Cancelling is a no-op when no run is active or the worker has already finished.
        if (worker == null || !worker.IsBusy)
        {
            return;
        }

        Status = "Cancelling Seg/DI . .";
        ClearOperationProgress();
        AppendOutput(Status);
        // CancelAsync only sets the worker's cancellation request. The completed handler reports a
        // cancellation only if DoWork ends with e.Cancel set, which happens when the run throws
        // OperationCanceledException.
        worker.CancelAsync();
    }

    private Task RunSegmentationDiAsync()
    {
        var folder = Folder;
        // The run refuses to start without wells and returns an already completed task, so callers
        // awaiting it continue at once.
        if (folder?.XDCE?.Wells == null || folder.XDCE.Wells.Count == 0)
        {
            Status = "Run Seg/DI needs a loaded plate.";
            AppendOutput(Status);
            return Task.CompletedTask;
        }

        // Display parameters are sanitized and attached to the folder's wavelength notes here on
        // the calling thread; DoWork assigns them again just before the run.
        var wvParams = BuildCurrentWvParams(false);
        Segmentation.SanitizeWavelengthInfo(wvParams);
        if (folder.InCell_Wavelength_Notes != null)
        {
            folder.InCell_Wavelength_Notes.DisplayParams = wvParams;
        }

        // Crop settings are sanitized, normalized with change reporting and refreshed from their
        // well string before the worker starts, so adjustments are logged up front; a zero
        // SegDI_BinFactor defaults to 2.
        Segmentation.SanitizeCropSettings(_cropSettings);
        NormalizeSegmentationWavelengthChoices(_cropSettings, reportChanges: true);
        _cropSettings.WellDictionary_Refresh_FromString();
        if (_cropSettings.SegDI_BinFactor == 0)
        {
            _cropSettings.SegDI_BinFactor = 2;
        }
        // Non-blank classification paths from the form override the saved model and metadata paths
        // after trimming; blank ones leave the saved values untouched.
        if (!string.IsNullOrWhiteSpace(ClassificationModelPath))
        {
            _cropSettings.Seg_Classification_Model = ClassificationModelPath!.Trim();
        }
        if (!string.IsNullOrWhiteSpace(ClassificationMetaPath))
        {
            _cropSettings.Seg_Classification_Metadata = ClassificationMetaPath!.Trim();
        }
        ReportClassificationForSegmentation(_cropSettings);
        MarkSegSettingsTouchedThisSession();
        _segmentationSettingsChosen = true;
        // The preferred preview image is resolved now, before the worker starts, and captured for
        // RunPlate.
        var preferredPreviewImage = GetPreferredSegmentationPreviewImage(wvParams);

        // RunContinuationsAsynchronously keeps code awaiting the returned task from running inline
        // inside RunWorkerCompleted at TrySetResult. Error, cancellation and success all complete
        // it with null, so callers learn the outcome only through Status and the log.
        var done = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var start = DateTime.Now;
        Status = "Starting Seg/DI for " + PlateId + ".";
        ClearOperationProgress();
        AppendOutput(Status);

        // The worker is kept in _segmentationDiWorker only while it runs, which is how
        // CancelSegmentationDi finds it.
        var worker = new BackgroundWorker
        {
            WorkerReportsProgress = true,
            WorkerSupportsCancellation = true,
        };

        // Blank progress messages are ignored entirely and update neither Status nor the progress
        // bar.
        worker.ProgressChanged += (_, e) =>
        {
            var message = e.UserState?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            message = message.Trim();
            Status = message;
            SetOperationProgress(e.ProgressPercentage, message);
            // Live ticks replace the output with the percent right-aligned in three characters, so
            // 42 with "msg" becomes " 42%  msg"; other messages replace it unprefixed.
            if (IsLiveSegmentationTick(e.ProgressPercentage, message))
            {
                ReplaceOutput($"{e.ProgressPercentage,3}%  {message}");
            }
            else
            {
                ReplaceOutput(message);
            }
        };

        // DoWork runs off the UI thread and uses the folder captured at start instead of reading
        // Folder again. An empty WellFOV_Dict throws, which reaches the completed handler as
        // e.Error.
        worker.DoWork += (_, e) =>
        {
            var cancelled = false;
            var wells = folder.XDCE.WellFOV_Dict;
            if (wells == null || wells.Count == 0)
            {
                throw new InvalidOperationException("No FOV or raft image groups were available for Seg/DI.");
            }

            // The well dictionary refresh and bin factor default are repeated on the same
            // _cropSettings instance right before the run.
            var crop = _cropSettings;
            crop.WellDictionary_Refresh_FromString();
            if (crop.SegDI_BinFactor == 0)
            {
                crop.SegDI_BinFactor = 2;
            }

            var wv = folder.InCell_Wavelength_Notes;
            if (wv != null)
            {
                wv.DisplayParams = wvParams;
            }

            try
            {
                // The local cancelled flag is still false when passed. Only the run's summary is
                // handed to the completed handler through e.Result.
                var result = _backend.SegmentationRuns.RunPlate(new(cancelled, start, wells, crop, wv, _imageQueue, worker, folder, false, 1, PreferredPreviewImage: preferredPreviewImage));
                e.Result = result.Summary;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is mapped to e.Cancel so it arrives as Cancelled rather than Error;
                // any other exception reaches the completed handler as e.Error.
                e.Cancel = true;
            }
        };

        worker.RunWorkerCompleted += async (_, e) =>
        {
            try
            {
                // Error and Cancelled are checked before e.Result is read, because
                // BackgroundWorker throws from Result in either of those cases.
                if (e.Error != null)
                {
                    Status = "Seg/DI run failed: " + e.Error.Message;
                    ClearOperationProgress();
                    AppendOutput(Status);
                    done.TrySetResult(null);
                    return;
                }

                if (e.Cancelled)
                {
                    Status = "Seg/DI run cancelled.";
                    ClearOperationProgress();
                    AppendOutput(Status);
                    done.TrySetResult(null);
                    return;
                }

                Status = $"Segmentation of plate {PlateId} Completed. {e.Result}";
                ClearOperationProgress();
                AppendOutput(Status);
                // Segmentation overlay sources are invalidated only after a successful run.
                InvalidateSegmentationOverlaySources();
                // The catalog refresh runs only when a folder and a refresh callback both exist.
                // ConfigureAwait(true) resumes on the captured context, and a refresh failure is
                // logged without changing the success status.
                if (Folder != null && _refreshAnalysesAfterSegmentation != null)
                {
                    try
                    {
                        await RefreshAnalysisCatalogAfterSuccessfulSegmentationAsync(CancellationToken.None).ConfigureAwait(true);
                        AppendOutput("SEG analysis list refreshed and saved to the database.");
                    }
                    catch (Exception ex)
                    {
                        // The original Seg/DI result is already reported above. Catalog refresh is an
                        // explicit recoverable step, whose failure should not roll back completed files.
                        AppendOutput("Segmentation completed, but the Library analysis list could not be refreshed: " + ex.Message + " Use Refresh Analyses to retry.");
                    }
                }
                done.TrySetResult(null);
            }
            finally
            {
                // The running state is cleared and the worker disposed on every outcome, including
                // a failed catalog refresh.
                _segmentationDiWorker = null;
                IsSegmentationDiRunning = false;
                worker.Dispose();
            }
        };

        // The field and flag are set before RunWorkerAsync, so a cancel request right after
        // starting finds the worker.
        _segmentationDiWorker = worker;
        IsSegmentationDiRunning = true;
        worker.RunWorkerAsync();

        return done.Task;
    }

    /// <summary>
    /// Completes immediately when there is no folder or no refresh callback; otherwise the callback
    /// receives the current folder and token.
    /// </summary>
    internal Task RefreshAnalysisCatalogAfterSuccessfulSegmentationAsync(CancellationToken cancellationToken)
        => Folder == null || _refreshAnalysesAfterSegmentation == null
            ? Task.CompletedTask
            : _refreshAnalysesAfterSegmentation(Folder, cancellationToken);

    private static bool IsLiveSegmentationTick(int percent, string message)
    {
        // A live tick needs a positive percentage under the upper bound, and text that does not
        // start with "[Error]" or "Writing " and contains neither "finished" nor "complete". All
        // tests ignore case, so "Completed" also fails.
        return percent > 0
            && percent < ZoomHoverTimerIntervalMilliseconds
            && !message.StartsWith("[Error]", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("finished", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("complete", StringComparison.OrdinalIgnoreCase)
            && !message.StartsWith("Writing ", StringComparison.OrdinalIgnoreCase);
    }

    private void ReportClassificationForSegmentation(CropImageSettings crop)
    {
        // Blank classification state messages are not logged.
        var message = SegmentationRunService.GetClassificationStateMessage(crop);
        if (!string.IsNullOrWhiteSpace(message))
        {
            AppendOutput(message);
        }
    }

    // Some wells or time points lack the overlay channel, but another displayed wavelength can prove the field was captured.
    private XDCE_Image? FindOtherAcquiredChannel(XDCE_ImageGroup well, short skipWavelength, bool useRowColumn, int row, int column, int? fov)
    {
        // Visible wavelengths are tried in Wavelengths order, skipping the one already missing,
        // and the first image found is returned.
        foreach (var wavelength in Wavelengths)
        {
            if (!wavelength.Visible || wavelength.Index == skipWavelength)
            {
                continue;
            }

            // Square navigation looks up by grid row and column. Otherwise a field number is
            // required, and with no fov every wavelength yields null.
            var image = useRowColumn
                ? well.GetImage(row, column, wavelength.Index, TimePoint, false)
                : fov.HasValue ? well.GetField(fov.Value, wavelength.Index, TimePoint) : null;
            if (image != null)
            {
                return image;
            }
        }

        return null;
    }

    // Builds the four quadrant tiles for the current navigation mode and assigns annotation builds in their original order.
    private void UpdateTiles()
    {
        CancelAnnotationShape();
        // The version is incremented before anything else. Every foreground render and pending
        // preload from an earlier call compares its captured version against this counter and
        // becomes stale.
        var renderVersion = Interlocked.Increment(ref _tileRenderVersion);
        CancelForegroundTileRender();
        _annotationOverlayRequests.Clear();
        CancelBackgroundPreload();
        StopSegmentationPreviewRefresh();
        _segmentationPreviewActive = false;
        OnPropertyChanged(nameof(CanCycleLockedPreview));
        _lastSegmentationPreviewResult = null;
        _lastSegmentationPreviewTitle = "";
        _lastSegmentationPreviewSourceImage = null;
        SegmentationPreviewOverlayAvailable = false;
        SpotPreviewLabelsAvailable = false;
        SelectedSpotPreviewText = "";
        // Tiles and segmentation preview state are cleared before the well check, so an early
        // return below leaves an empty grid.
        Tiles.Clear();

        if (Folder?.XDCE?.Wells == null
            || string.IsNullOrWhiteSpace(SelectedWell)
            || !Folder.XDCE.Wells.TryGetValue(SelectedWell, out var well))
        {
            ResetZoomAnchorState(true);
            Status = "Select a well to display fields.";
            return;
        }

        // The first visible wavelength drives every tile; with none visible, wavelength index 0 is
        // used.
        var activeChannel = Wavelengths.FirstOrDefault(w => w.Visible);
        var wavelength = activeChannel?.Index ?? (short)0;
        var squareNavigation = UsesSquareNavigation;
        if (squareNavigation)
        {
            ClampGridPositionToWell(well);
        }
        TimePointDisplaySelection? timeSelection = null;
        if (!squareNavigation)
        {
            // Field mode asks for a page of up to four distinct FOVs and lets the display service
            // resolve which image fills each box at this time point.
            var desiredFovs = BuildDistinctFovPage(well, wavelength, TimePoint, CurrentFov, 4);
            timeSelection = _display.ResolveTimePointImages(well, desiredFovs, wavelength, TimePoint);
        }

        var images = new XDCE_Image[4];
        var fovs = new int[4];
        var displayedImages = new List<XDCE_Image>();
        for (var index = 0; index < 4; index++)
        {
            // The box index maps onto a 2x2 block from the current Row and Column: 0 is (Row,
            // Column), 1 is (Row, Column+1), 2 is (Row+1, Column) and 3 is (Row+1, Column+1).
            var row = Row + index / 2;
            var column = Column + index % 2;
            var image = squareNavigation
                ? well.GetImage(row, column, wavelength, TimePoint, false)
                : timeSelection.ImagesByBox.Length > index ? timeSelection.ImagesByBox[index] : null;

            // A time point can lose only the active channel after bad-file cleanup. Keep the box
            // populated from another acquired channel instead of suppressing the whole field.
            if (image == null && HasTimeSeries)
            {
                var fov = squareNavigation || timeSelection.FovsByBox.Length <= index ? null : timeSelection.FovsByBox[index];
                image = FindOtherAcquiredChannel(well, wavelength, squareNavigation, row, column, fov);
            }

            // Pad empty boxes with a representative FOV.
            var fovValue = image?.FOV ?? (!squareNavigation && timeSelection.FovsByBox.Length > index && timeSelection.FovsByBox[index].HasValue
                ? timeSelection.FovsByBox[index].Value
                : CurrentFov);
            // The FOV falls back from the image's own FOV, to the box's resolved FOV, to
            // CurrentFov, so every box keeps a field number even when empty.
            images[index] = image;
            fovs[index] = fovValue;
            if (image != null)
            {
                displayedImages.Add(image);
            }

            // Snapshot each field's brightness state before its tile render starts.
            UpdateBrightnessStateBeforeRender(image);
        }

        // Only a change in this signature, built from well, wavelength and the four FOVs, resets
        // the zoom baseline.
        var zoomDisplaySignature = BuildZoomDisplaySignature(SelectedWell, wavelength, fovs);
        var fieldChanged = !string.Equals(_zoomDisplaySignature, zoomDisplaySignature, StringComparison.Ordinal);
        if (fieldChanged)
        {
            // A new well/FOV needs a new zoom baseline.
            _zoomDisplaySignature = zoomDisplaySignature;
            ResetZoomAnchorState(false);
        }
        ReportDuplicateQuadrantAssignments(well, images, fovs, squareNavigation);
        var representativeImage = displayedImages.FirstOrDefault(i => i != null);
        // The session is built from the first displayed image. With no image or a null session, no
        // foreground render starts and every tile stays non-pending.
        _session = BuildSession(well, representativeImage)?.WithDisplayedImages(displayedImages.Where(i => i != null));
        var renderPending = new bool[4];
        Task? foregroundRenderTask = null;
        if (_session is { } renderSession)
        {
            var algorithmicBrightness = GetBrightnessState().BrightnessFlag;
            for (var index = 0; index < 4; index++)
            {
                if (images[index] != null)
                {
                    renderPending[index] = true;
                }
            }
            foregroundRenderTask = StartForegroundTileRender(
                renderVersion,
                well,
                images,
                fovs,
                TimePoint,
                wavelength,
                renderSession,
                algorithmicBrightness);
        }
        // Placeholder tiles are added at once with no rendered tile and marked pending where an
        // image exists; ApplyDeferredTileRender later swaps each finished render in at the same
        // index.
        for (var index = 0; index < 4; index++)
        {
            var image = images[index];
            RenderedTile? tile = null;
            var annotationBuffer = UpdatePooledTileBitmap(index, tile?.Buffer);
            var drawCommands = BuildDrawCommands(well, image, tile?.Buffer, null);
            Tiles.Add(CreateTilePreview(index, fovs[index], TimePoint, wavelength, image, tile, annotationBuffer, drawCommands, null, renderPending[index]));
            ScheduleAnnotationOverlayBuild(renderVersion, index, well, image, tile?.Buffer);
        }

        // Synchronize the grid position from the representative loaded image after all quadrants are added.
        if (representativeImage != null)
        {
            SyncGridPositionFromImage(well, representativeImage);
        }
        // In square mode the first loaded image's FOV replaces _currentFov when they differ, with
        // a change notification so bound editors update.
        if (squareNavigation && images.Any(image => image != null) && _currentFov != images.First(image => image != null)!.FOV)
        {
            // Stamp-derived coordinates are authoritative for squares; update the field spin editor too.
            _currentFov = images.First(image => image != null)!.FOV;
            OnPropertyChanged(nameof(CurrentFov));
        }

        // Field mode lists only the FOVs of boxes that received an image.
        Status = squareNavigation
            ? $"Displaying {SelectedWell}, row {Row}, col {Column}, T{TimePoint:D3}, WV {RaftCalHelpers.FormatDisplayWavelength(wavelength)}."
            : $"Displaying {SelectedWell}, FOV {string.Join(", ", fovs.Where((_, index) => images[index] != null))}, T{TimePoint:D3}, WV {RaftCalHelpers.FormatDisplayWavelength(wavelength)}.";
        AppendOutput(Status);
        ScheduleStartupBrightnessHarvest();
        // Background preloading waits for this call's foreground render task before its idle
        // delay.
        ScheduleBackgroundLoadAfterForegroundRender(renderVersion, well, wavelength, foregroundRenderTask);
        ExportCurrentViewCommand.RaiseCanExecuteChanged();
        ExportImageCommand.RaiseCanExecuteChanged();

        // One-FOV wells stay full size across wells and still restore after the 2x2 escape gesture.
        var restoreFullSize = _fullSizeLabelBeforePreview;
        _fullSizeLabelBeforePreview = null;
        // The saved label is consumed on every call. Fullscreen opens to restore that label or
        // when ShouldOpenSingleFieldInZoom allows it. It uses the tile with the saved label and an
        // image, else the first tile with an image, and logs the hint only when opened
        // automatically.
        if (!IsFullscreen && (restoreFullSize != null || ShouldOpenSingleFieldInZoom()))
        {
            var target = (restoreFullSize != null
                    ? Tiles.FirstOrDefault(t => t.Label == restoreFullSize && t.HasImage) : null)
                ?? Tiles.FirstOrDefault(t => t.HasImage);
            if (target != null)
            {
                FullscreenTile = CreateFullscreenTile(target);
                IsFullscreen = true;
                if (restoreFullSize == null)
                {
                    AppendOutput("One field per well: showing it full size. Click Full Size or press Esc for the 2x2 view.");
                }
            }
        }
        else if (IsFullscreen)
        {
            // Keep the fullscreen view current (pixel data / metrics / recipe) without re-opening it.
            var active = Tiles.FirstOrDefault(t => t.Label == FullscreenTile?.Label);
            // If the previous fullscreen label is gone, the first tile with an image takes over;
            // with none, fullscreen closes.
            if (active == null)
            {
                active = Tiles.FirstOrDefault(t => t.HasImage);
            }
            FullscreenTile = active == null ? null : CreateFullscreenTile(active);
            IsFullscreen = FullscreenTile != null;
        }

        // The zoom is fully refreshed when the field changed or no zoom preview exists.
        RefreshZoomAfterTileUpdate(fieldChanged || !HasZoomPreview);
    }

    // Renders the visible tiles in pairs off the UI thread and posts each finished tile back to the dispatcher.
    private Task? StartForegroundTileRender(int renderVersion, XDCE_ImageGroup well, XDCE_Image[] images, int[] fovs, int timePoint, short wavelength, RaftCalSessionState renderSession, bool algorithmicBrightness)
    {
        // Only boxes with images are rendered, in box order. For images [a, null, c, d] the
        // indexes are [0, 2, 3], giving batches [0, 2] then [3]. With none, null is returned and
        // the preload does not wait.
        var tileIndexes = Enumerable
            .Range(0, images.Length)
            .Where(index => images[index] != null)
            .ToArray();
        if (tileIndexes.Length == 0)
        {
            return null;
        }

        // The source is published in _foregroundRenderCts. The continuation below clears that
        // field only while it still holds this source, so a newer render's source is kept, and it
        // disposes the source once the task ends.
        var foregroundCts = new CancellationTokenSource();
        _foregroundRenderCts = foregroundCts;
        var token = foregroundCts.Token;
        var foregroundRender = Task.Run(async () =>
        {
            try
            {
                for (var batchStart = 0; batchStart < tileIndexes.Length; batchStart += 2)
                {
                    // Each batch checks the token and render version first, so a newer UpdateTiles
                    // stops the remaining batches.
                    if (token.IsCancellationRequested
                        || renderVersion != Volatile.Read(ref _tileRenderVersion))
                    {
                        return;
                    }

                    // Start at most two tiles per batch so the UI gets pauses
                    // between render batches instead of receiving a steady four-tile stream.
                    var batchSize = Math.Min(2, tileIndexes.Length - batchStart);
                    var batch = new List<Task<TileRenderCompletion>>(
                        batchSize);
                    for (var offset = 0; offset < batchSize; offset++)
                    {
                        var index = tileIndexes[batchStart + offset];
                        var image = images[index];
                        if (image != null)
                        {
                            batch.Add(RenderTileWithForegroundGateAsync(
                                renderSession,
                                image,
                                index,
                                algorithmicBrightness,
                                renderVersion,
                                token));
                        }
                    }

                    // Tiles in a batch are handled in completion order, not box order, and the
                    // next batch starts only after every tile in this one is handled.
                    while (batch.Count > 0)
                    {
                        var completedTask = await Task
                            .WhenAny(batch)
                            .ConfigureAwait(false);
                        batch.Remove(completedTask);

                        TileRenderCompletion completion;
                        try
                        {
                            // A cancelled gate wait surfaces here and only drops that tile; render
                            // errors arrive inside the completion instead, since RenderTileSafely
                            // catches them.
                            completion = await completedTask.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            continue;
                        }

                        // A stale result is skipped rather than ending the loop, so the remaining
                        // tasks in the batch are still awaited.
                        if (token.IsCancellationRequested
                            || renderVersion != Volatile.Read(ref _tileRenderVersion))
                        {
                            continue;
                        }

                        // Left and right quadrants can be published together, followed by the
                        // lower pair, without a fixed delay. The UI dispatcher still serializes
                        // the actual control updates, and the next pair remains volatile-gated.
                        Dispatcher.UIThread.Post(
                            () => ApplyDeferredTileRender(
                                renderVersion,
                                well,
                                images,
                                fovs,
                                timePoint,
                                wavelength,
                                completion),
                            DispatcherPriority.Background);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // An unexpected failure ends the whole pass and is only traced; tiles not yet
                // posted keep their pending placeholders.
                Trace.WriteLine("[ForegroundTileRenderer] " + ex.GetBaseException().Message);
            }
        });

        // ExecuteSynchronously on the default scheduler runs this cleanup on whichever thread
        // finished the render, on every outcome.
        _ = foregroundRender.ContinueWith(
            _ =>
            {
                if (ReferenceEquals(_foregroundRenderCts, foregroundCts))
                {
                    _foregroundRenderCts = null;
                }

                foregroundCts.Dispose();
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return foregroundRender;
    }

    // Own one synchronous decode on a ThreadPool task after the shared semaphore admits it. A
    // cancelled wait creates no task, so abandoned selections do not start stale background work.
    private async Task<TileRenderCompletion> RenderTileWithForegroundGateAsync(
        RaftCalSessionState renderSession, XDCE_Image image, int index,
        bool algorithmicBrightness, int renderVersion, CancellationToken token)
    {
        // The first check skips the gate entirely for a stale request; the empty completion is
        // then ignored by the caller's own checks.
        if (token.IsCancellationRequested
            || renderVersion != Volatile.Read(ref _tileRenderVersion))
        {
            return new TileRenderCompletion(index, null, null);
        }

        // If the token is cancelled while waiting, WaitAsync throws OperationCanceledException and
        // takes no slot. That is why the try with Release begins only after the wait succeeds.
        await ForegroundTileRenderGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Re-check after the wait; a stale render never starts ThreadPool work.
            if (token.IsCancellationRequested
                || renderVersion != Volatile.Read(ref _tileRenderVersion))
            {
                return new TileRenderCompletion(index, null, null);
            }

            // CancellationToken.None lets a started decode run to its end; staleness is checked
            // again inside RenderTileSafely.
            return await Task.Run(
                () => RenderTileSafely(
                    renderSession,
                    image,
                    index,
                    algorithmicBrightness,
                    renderVersion),
                CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            ForegroundTileRenderGate.Release();
        }
    }

    private void ScheduleBackgroundLoadAfterForegroundRender(int renderVersion, XDCE_ImageGroup well, short wavelength, Task? foregroundRenderTask)
    {
        // Any earlier preload is cancelled and replaced by a new source stored in _preloadCts.
        CancelBackgroundPreload();
        var preloadCts = new CancellationTokenSource();
        _preloadCts = preloadCts;
        var token = preloadCts.Token;
        _ = Task.Run(async () =>
        {
            var startedPreload = false;
            try
            {
                // The foreground task traps its own exceptions, so awaiting it only waits for the
                // visible tiles before the idle delay.
                if (foregroundRenderTask != null)
                {
                    await foregroundRenderTask.ConfigureAwait(false);
                }

                // Cancellation during the delay throws TaskCanceledException, an
                // OperationCanceledException, which ends the preload silently.
                await Task.Delay(BackgroundPreloadIdleDelayMs, token).ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Token and version are checked again on the UI thread because another
                    // UpdateTiles may have run during the delay. Once the preload starts,
                    // preloadCts is handed to StartBackgroundLoadNext.
                    if (!token.IsCancellationRequested && renderVersion == Volatile.Read(ref _tileRenderVersion))
                    {
                        startedPreload = true;
                        StartBackgroundLoadNext(well, wavelength, preloadCts);
                    }
                }, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    Trace.WriteLine("[BackgroundImageLoader] " + ex.GetBaseException().Message);
                }
            }
            finally
            {
                // An unused source is disposed here only after _preloadCts points elsewhere; while
                // it is still current it is not disposed here.
                if (!startedPreload && !ReferenceEquals(_preloadCts, preloadCts))
                {
                    preloadCts.Dispose();
                }
            }
        });
    }

    private void ApplyDeferredTileRender(int renderVersion, XDCE_ImageGroup well, XDCE_Image[] images, int[] fovs, int timePoint, short wavelength, TileRenderCompletion completion)
    {
        // Runs on the UI thread, and a result from an older UpdateTiles is discarded before
        // anything is logged.
        if (renderVersion != Volatile.Read(ref _tileRenderVersion))
        {
            return;
        }

        var index = completion.Index;
        if (completion.Error != null)
        {
            // Render errors are logged even when the slot checks below then reject the tile.
            var errorLabel = index >= 0 ? TileLabel(index) : "tile";
            AppendOutput("Tile render failed for " + errorLabel + ": " + completion.Error.Message);
        }

        // The uint cast turns a negative index into a huge value, so one comparison rejects both
        // ranges: -1 becomes 4294967295, which is not below 4.
        if ((uint)index >= 4u || Tiles.Count <= index)
        {
            return;
        }

        var image = images[index];
        if (image == null)
        {
            return;
        }

        var current = Tiles[index];
        // The slot must still show the same FOV, time point and wavelength; otherwise the render
        // belongs to another field and is dropped.
        if (current.Fov != fovs[index] || current.TimePoint != timePoint || current.Wavelength != wavelength)
        {
            return;
        }

        var tile = completion.Tile;
        var annotationBuffer = UpdatePooledTileBitmap(index, tile?.Buffer);
        var drawCommands = BuildDrawCommands(well, image, tile?.Buffer, null);
        // The rebuilt tile carries the render error message, if any, and is no longer pending.
        var updated = CreateTilePreview(index, fovs[index], timePoint, wavelength, image, tile, annotationBuffer, drawCommands, completion.Error?.Message, false);
        Tiles[index] = updated;
        ScheduleAnnotationOverlayBuild(renderVersion, index, well, image, tile?.Buffer);
        // Any fullscreen view is refreshed from the updated tile.
        RefreshFullscreenTileAfterTileUpdate(updated);
        // Refresh the zoom unless the user is hovering an existing zoom preview.
        RefreshZoomAfterTileUpdate(!HasZoomPreview || !_zoomUserHovered);
        ExportCurrentViewCommand.RaiseCanExecuteChanged();
        ExportImageCommand.RaiseCanExecuteChanged();
    }

    private TileRenderCompletion RenderTileSafely(RaftCalSessionState renderSession, XDCE_Image image, int index, bool algorithmicBrightness, int renderVersion)
    {
        // Version is checked before and again inside the try, so a render that went stale while
        // queued returns an empty completion.
        if (renderVersion != Volatile.Read(ref _tileRenderVersion))
        {
            return new TileRenderCompletion(index, null, null);
        }

        try
        {
            if (renderVersion != Volatile.Read(ref _tileRenderVersion))
            {
                return new TileRenderCompletion(index, null, null);
            }

            // The with expression gives each tile its own session copy whose PrimaryImage is this
            // tile's image, leaving the shared renderSession unchanged.
            var tile = RenderPreview(renderSession with { PrimaryImage = image }, image, index, algorithmicBrightness);
            return new TileRenderCompletion(index, tile, null);
        }
        catch (Exception ex)
        {
            // Exceptions become the completion's Error, so one failing tile does not end the
            // foreground pass.
            return new TileRenderCompletion(index, null, ex);
        }
    }
}
