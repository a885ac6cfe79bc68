/*
 * Runs one segmentation pass over a plate's image groups and returns the SegResults it filled. It
 * sets the class's static run flags, writes the run metadata under a new run folder, and orders
 * fields by plate well order and then by FOV. From the CPU budget and ONNX clipping setting it
 * chooses how fields are read ahead and how many are segmented at once. Prefetch, segmentation,
 * ordered commit and per-well logging all share one FieldRunState. After the loop it waits for
 * background writers, flushes temp output and reports problems; a failed run instead shuts every
 * pipeline down in its finally block. BuildNeuralBatchWindows groups a well's consecutive
 * neural-network fields into batches keyed by their first field index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using static DORNEVIA.Utilities.DrawingUtils;
using XDCE_ImageGroup = FIVE.VelveRia.XDCE_ImageGroup;
using XDCE_Images = FIVE.VelveRia.XDCE_Image;
namespace DORNEVIA.Seg
{
    public static partial class Segmentation
    {
        /// <summary>
        /// ImageParts must hold at least one group whose Images list is non-empty, because both
        /// branches below call First() on it. A failure passes through RecordRunFailure as an
        /// exception filter and then leaves the method whatever the filter returns, while the
        /// finally block undoes the half-finished run.
        /// </summary>
        public static SegResults RunSegmentation(
            bool UseRafts, DateTime Start,
            ConcurrentDictionary<string, XDCE_ImageGroup> ImageParts,
            CropImageSettings CropSettings, INCELL_WV_Notes wvNotes,
            ImageQueue ImgQueuePass = null, BackgroundWorker BW = null,
            bool batch = false, int BatchPlateCount = 1,
            Action<string> metadataSaved = null)
        {
            BatchSegmentation = batch;
            // A weak reference lets the static field point at the worker without keeping it alive
            // after the caller drops it.
            BWWorkerRef = BW != null ? new WeakReference<BackgroundWorker>(BW) : null;

            if (batch && BW is not null)
            {
                plateCount = BatchPlateCount;
                string testFilePath = AdjustImagePath(ImageParts.Values.First().Images.First());
                ReportProgress(BW, 0, "Starting Batch Run! " + testFilePath);

                // The measurement lookup flag is cleared at the start of every run, in batch and
                // non-batch mode alike.
                SegObject.measurementLookupTablesInitialized = false;
            }
            else
            {
                plateCount = 1;

                if (BW is not null)
                {
                    ReportProgress(BW, 0, "Go!");
                }

                SegObject.measurementLookupTablesInitialized = false;
            }

            // These file counters are static and outlive a run, so they are emptied before this
            // run writes any crops.
            if (CropImageSettings._fileCounters.Count > 0)
            {
                CropImageSettings._fileCounters.Clear();
            }

            if (batch)
            {
                // In batch mode the shared queue is cleared, and the null-coalescing assignment
                // keeps it if GlobalClear left an instance behind, or makes a fresh one if not.
                GlobalClear(ref ImgQueue, null);
                ImgQueue = ImgQueue ?? new ImageQueue();

                string arbitraryImageFile = AdjustImagePath(ImageParts.Values.First().Images.First());

                // Both branches ping with the first image of the first group, so that image's path
                // must resolve through AdjustImagePath.
                CoreLogic.PingForTemplate(arbitraryImageFile, new FileInfo(arbitraryImageFile));

                first = true;
                // The first and warmup flags are set only for batch runs, and nothing here resets
                // them for single runs.
                warmup = true;
            }
            else
            {
                ImgQueue = ImgQueuePass == null ? new ImageQueue() : ImgQueuePass;

                string arbitraryImageFile = AdjustImagePath(ImageParts.Values.First().Images.First());
                CoreLogic.PingForTemplate(arbitraryImageFile, new FileInfo(arbitraryImageFile));
            }

            // In degeneration-index-only mode, region assignment is off, both run-folder flags are
            // false, and object-mask and spot exports are skipped further down.
            bool degenerationIndexOnly =
                ApplyDegenerationIndexOnlyOutputPolicy(CropSettings, wvNotes);

            // Region assignment is on when either region flag is set, unless the
            // degeneration-index-only policy applies.
            bool AssignRegion = !degenerationIndexOnly
                && (CropSettings.OnlyForRegionAssignment
                    || CropSettings.AlsoAssignRegions);

            // This value is the run folder path, despite its name; metadata, the measurement guide
            // and problem reports are all written under it.
            var timestamp = GetRunFolderPath(
                AdjustImagePath(ImageParts.Values.First().Images.First()),
                !degenerationIndexOnly, !degenerationIndexOnly);
            // Spot_Name is set before CreateRunSettings receives CropSettings.
            CropSettings.Spot_Name = ResolveSpotName(CropSettings, wvNotes);

            RunSettings runsettings = AddClassifierMetadataSidecar(
                CreateRunSettings(CropSettings, wvNotes), CropSettings, timestamp);

            // An empty or null PlateID on the first group falls back to the literal "Plate".
            var pr_name = ImageParts.Values.FirstOrDefault()?.PlateID ?? "Plate";
            runsettings = AddNeuralModelSidecars(
                runsettings, CropSettings, timestamp, pr_name, null);

            // The callback runs only after Save and WriteMeasurementGuide both return, so it never
            // sees a path that has not been written.
            string settingsPath = Path.Combine(timestamp, "Seg_Metadata.json");
            runsettings.Save(settingsPath);
            WriteMeasurementGuide(timestamp, CropSettings, wvNotes);
            metadataSaved?.Invoke(settingsPath);

            // The results object is sized by group count and published through LastRunResults
            // before any field runs.
            SegResults ResA = new SegResults(ImageParts.Count);
            LastRunResults = ResA;
            ResA.ConfigureObjectMaskExport(RegionsFolder, !degenerationIndexOnly && CropSettings.AlsoAssignRegions);
            // True when the images in all groups carry more than one distinct TimeSeriesOrder. For
            // example, orders {0, 0, 1} give two distinct values, so the run is treated as
            // timelapse.
            ResA.HasMultipleTimepoints =
                ImageParts.Values
                    .SelectMany(g => g.Images)
                    .Select(i => i.TimeSeriesOrder)
                    .Distinct().Count() > 1;

            // PrepareCropSettings runs before the object prefix is resolved from the same
            // settings.
            PrepareCropSettings(CropSettings);

            ResA.ObjectPrefix = SegObject.ResolveObjectPrefix(CropSettings);

            // Abbreviations are filled only when they are missing and the run does more than
            // assign regions; the ref argument lets the call replace wvNotes.
            if (!CropSettings.OnlyForRegionAssignment && !wvNotes.HasAllAbbreviations)
            {
                FlushManager.SetAbbreviations(ref wvNotes);
            }

            // Well order comes from the first group's XDCE well list. The index map turns each
            // well key into its position on that list.
            var wells = ImageParts.First().Value.ParentFolder.XDCE.Wells.Keys;

            var wellKeyIndices = wells.Select((key, index) => new { key, index })
                .ToDictionary(x => x.key, x => x.index);

            // Groups are sorted by well position, then by FOV. A well label missing from the map
            // leaves index at 0, so its groups sort with the first well. Every group needs at
            // least one image here. For example, with wells A1→0 and A2→1, group (A2, FOV 1) sorts
            // after (A1, FOV 5).
            var OrderedArray = ImageParts
                .OrderBy(kvp => { wellKeyIndices.TryGetValue(kvp.Value.Images[0].WellLabel, out var index); return index; })
                .ThenBy(kvp => kvp.Value.Images[0].FOV)
                .ToArray();

            // Well labels are compared case-insensitively, so "a1" and "A1" count as one well.
            bool singleWellRun = OrderedArray
                .Select(kvp => kvp.Value.Images[0].WellLabel)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() == 1;

            var neural_batch_fields = BuildNeuralBatchWindows(OrderedArray, CropSettings, wvNotes);
            // The neural result dictionary exists only when at least one batch window was built;
            // otherwise it stays null.
            var neural_objects = neural_batch_fields.Count > 0
                ? new ConcurrentDictionary<XDCE_Images, NeuralObjectSegmentation.Result>()
                : null;

            // Per-run region state is reset only when regions will be assigned.
            if (AssignRegion)
            {
                ResetRunState(ImageParts);
            }

            KeyValuePair<string, XDCE_ImageGroup> PreviousKVP = default;

            // The byte cache reference is read once with a volatile read, so the whole run uses
            // the same cache instance even if the static field is replaced during it.
            var cache = System.Threading.Volatile.Read(ref CoreImageLoader.CoreLogic.ByteCache);
            Task wellRegionsTask = Task.CompletedTask;

            // Worker tiers depend on the CPU budget. At 8 or more workers: 3 lookahead slots, a
            // 24-field window and 8 readers. At 6 or 7: 2, 12 and 6. Below 6: 1, 6 and 4.
            int cores = CpuBudget.RecommendedComputeWorkers;
            int onnxLookaheadSlots = cores >= 8 ? 3 : cores >= 6 ? 2 : 1;
            int fieldWindow = cores >= 8 ? 24 : cores >= 6 ? 12 : 6;
            int readerLimit = cores >= 8 ? 8 : cores >= 6 ? 6 : 4;
            // A positive integer in FIVE_PREFETCH_READERS overrides the reader count, capped at
            // 16; an unparsable or non-positive value keeps the tier default.
            if (int.TryParse(
                    Environment.GetEnvironmentVariable("FIVE_PREFETCH_READERS"),
                    out int configuredReaders)
                && configuredReaders > 0)
            {
                readerLimit = Math.Min(configuredReaders, 16);
            }
            // The mask pool allows 6 masks in flight above 12 workers, and 4 otherwise.
            int maskPoolInFlight = cores > 12 ? 6 : 4;

            var onnx_clipping = wvNotes.DisplayParams.ClipConfig.OnnxClip_Enabled;
            // Pooled clipping needs more than one lookahead slot, so it is only used at 6 or more
            // compute workers.
            var use_pooled_onnx_clipping = onnx_clipping && onnxLookaheadSlots > 1;
            var onnx_mask_cache = onnx_clipping
                ? new ConcurrentDictionary<OnnxMaskKey, byte[]>()
                : null;

            if (use_pooled_onnx_clipping)
            {
                var clipping = wvNotes.DisplayParams.ClipConfig;
                VelveRia.SimpleOnnxRunner.WarmupMaskPool(
                    clipping.OnnxClip_ModelPath,
                    clipping.OnnxClip_MetaPath,
                    onnxLookaheadSlots,
                    maskPoolInFlight);
            }

            // Lookahead slots exist only with ONNX clipping. Each starts as a completed task so
            // that waiting on all of them later succeeds even for slots that never receive work.
            var prefetchTasks = onnx_clipping
                ? new Task[onnxLookaheadSlots]
                : Array.Empty<Task>();

            for (int i = 0; i < prefetchTasks.Length; i++)
            {
                prefetchTasks[i] = Task.CompletedTask;
            }

            TimelapseFieldPlan timelapse_plan = null;
            // Streaming timepoints needs no ONNX clipping, exactly one tracing, and no
            // shared-state blocker. Prefetch depth is at least 4, or twice the timepoints in
            // flight: with 3 in flight, 6 are loaded ahead. Readers for timelapse are capped at 4.
            if (ResA.HasMultipleTimepoints && !CropSettings.OnlyForRegionAssignment)
            {
                bool stream = !onnx_clipping
                    && wvNotes.DisplayParams.Tracings.Count == 1
                    && FindSharedStateBlocker(
                            CropSettings,
                            wvNotes,
                            OrderedArray,
                            UseRafts,
                            neural_batch_fields.Count > 0,
                            false) == null;
                int timepointsInFlight = stream ? RequestedTimepointsInFlight() : 1;
                timelapse_plan = new TimelapseFieldPlan
                {
                    Stream = stream,
                    TimepointsInFlight = timepointsInFlight,
                    PrefetchTimepoints = Math.Max(4, timepointsInFlight * 2),
                    PrefetchReaders = Math.Min(readerLimit, 4),
                    Cache = cache
                };
            }
            // With no timelapse plan, one timepoint in flight is reported.
            LastTimepointsInFlight = timelapse_plan?.TimepointsInFlight ?? 1;

            // The field pipeline (prefetch, segment, ordered commit, well logging) runs on one
            // shared run state.
            var state = new FieldRunState
            {
                wellKeyIndices = wellKeyIndices,
                cache = cache,
                wvNotes = wvNotes,
                onnxMaskCache = onnx_mask_cache,
                usePooledOnnxClipping = use_pooled_onnx_clipping,
                timelapsePlan = timelapse_plan,
                OrderedArray = OrderedArray,
                neuralBatchWindows = neural_batch_fields,
                CropSettings = CropSettings,
                neuralObjectResults = neural_objects,
                onnxClipping = onnx_clipping,
                prefetchTasks = prefetchTasks,
                onnxLookaheadSlots = onnxLookaheadSlots,
                ResA = ResA,
                UseRafts = UseRafts,
                BW = BW,
                PlateCount = Math.Max(1, plateCount),
                batch = batch,
                AssignRegion = AssignRegion,
                PreviousKVP = PreviousKVP,
                wellRegionsTask = wellRegionsTask,
                singleWellRun = singleWellRun
            };

            // The first field is loaded synchronously before any background reader starts. This is
            // why prefetchReady below leaves index 0 without a completion source.
            if (OrderedArray.Length != 0)
            {
                if (onnx_clipping)
                {
                    PrefetchAndClip(OrderedArray[0], cache, wvNotes, onnx_mask_cache, use_pooled_onnx_clipping);
                }
                else
                {
                    state.PrefetchDispatchedField(OrderedArray[0]);
                }
            }

            // Lookahead starts at field 1 and is bounded by both the slot count and the array
            // length. For example, with 3 slots and 2 fields, only field 1 is started.
            for (int i = 0; onnx_clipping && i < onnxLookaheadSlots && i + 1 < OrderedArray.Length; i++)
            {
                prefetchTasks[i] = state.StartLookahead(OrderedArray[i + 1]);
            }

            TaskCompletionSource<bool>[] prefetchReady = null;
            SemaphoreSlim prefetchWindow = null;
            CancellationTokenSource prefetchCancellation = null;
            Task prefetchWorkers = Task.CompletedTask;

            // Without clipping, each field from index 1 gets a completion source that a reader
            // sets when the field is loaded. Asynchronous continuations keep a waiting consumer
            // from running on the reader's thread. The semaphore limits how many fields can be
            // loaded ahead of the consumer.
            if (!onnx_clipping && OrderedArray.Length > 1)
            {
                prefetchReady = new TaskCompletionSource<bool>[OrderedArray.Length];
                for (int i = 1; i < prefetchReady.Length; i++)
                {
                    prefetchReady[i] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                prefetchWindow = new SemaphoreSlim(fieldWindow, fieldWindow);
                prefetchCancellation = new CancellationTokenSource();

                state.prefetchReady = prefetchReady;
                state.prefetchWindow = prefetchWindow;
                state.prefetchCancellation = prefetchCancellation;
                var producer = new PrefetchProducer
                {
                    window = prefetchWindow,
                    prefetchToken = prefetchCancellation.Token,
                    nextPrefetchIndex = 0,
                    ready = prefetchReady,
                    state = state
                };

                // Readers number at most one per field after the first. For example, 8 readers and
                // 4 fields give 3 workers. LongRunning asks the default scheduler for dedicated
                // threads, since readers block on I/O and the window semaphore.
                var workers = new Task[Math.Min(readerLimit, OrderedArray.Length - 1)];
                for (int i = 0; i < workers.Length; i++)
                {
                    workers[i] = Task.Factory.StartNew(
                        producer.Run,
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                        TaskScheduler.Default);
                }
                prefetchWorkers = Task.WhenAll(workers);
            }

            // These flags tell the finally block whether the run finished and whether the prefetch
            // pipeline was already stopped and disposed.
            bool completed = false;
            bool prefetchStopped = false;

            try
            {
                ResA.TextFolder = TextDataFolder;

                int fieldsInFlight = RequestedFieldsInFlight();
                // Any blocker forces one field at a time, and its text is shown in the progress
                // message.
                string blocker = fieldsInFlight > 1
                    ? FindFieldConcurrencyBlocker(
                        CropSettings,
                        wvNotes,
                        OrderedArray,
                        UseRafts,
                        neural_batch_fields.Count > 0,
                        ResA.HasMultipleTimepoints)
                    : null;
                if (blocker != null)
                {
                    fieldsInFlight = 1;
                }
                LastFieldsInFlight = fieldsInFlight;

                // Timelapse checkpoints are used only in serial mode, for a multi-timepoint run
                // that does more than assign regions and has exactly one tracing.
                bool timelapseCheckpoints = fieldsInFlight == 1
                    && ResA.HasMultipleTimepoints
                    && !CropSettings.OnlyForRegionAssignment
                    && wvNotes.DisplayParams.Tracings.Count == 1;

                string progress =
                    (fieldsInFlight > 1
                        ? $"Processing {fieldsInFlight} fields at a time."
                        : blocker != null
                            ? "Processing one field at a time: " + blocker + "."
                            : "Processing one field at a time.")
                    + (timelapse_plan == null
                        ? ""
                        : timelapse_plan.Stream
                            ? $" Segmenting {timelapse_plan.TimepointsInFlight} timepoint(s) of a field at a time, loading up to {timelapse_plan.PrefetchTimepoints} ahead."
                            : " Segmenting one timepoint at a time with each field loaded whole.");
                ReportProgress(BW, 0, progress);

                var dispatcher = new FieldDispatcher { timelapseCheckpoints = timelapseCheckpoints, state = state };
                if (fieldsInFlight == 1)
                {
                    // In the serial path, each field is prepared (including any prefetch wait),
                    // segmented, then committed in order, with -1 passed for the last timing
                    // value. Cancellation, or a false result from preparing or committing, ends
                    // the loop early.
                    for (int i = 0; i < OrderedArray.Length; i++)
                    {
                        if (CancellationPending || !state.PrepareDispatch(i, out long waitMs))
                        {
                            break;
                        }

                        FieldCommitBuffer commit = dispatcher.ComputeDispatchedField(i, out long segmentMs);

                        if (CancellationPending || !state.CommitDispatchedField(i, commit, waitMs, segmentMs, -1L))
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // With more than one field in flight, the dispatcher does both segmentation
                    // and ordered commits itself.
                    dispatcher.DispatchAndCommit(fieldsInFlight);
                }

                // The last well has no following well boundary, so its timing is reported here
                // once the loop ends.
                if (state.currentWell != null)
                {
                    ReportEtaProgress(
                        state.currentWell, state.wellFOVCount, state.wellMs, state.processedFOVs,
                        state.cumulativeMs, state.cumulativeCpuMs, state.cumulativePrefetchWaitMs,
                        state.cumulativeCropWriteMs, ResA.TotalCountToProcess,
                        state.PlateCount, batch, BW);
                }

                // The previous region writer is awaited before the last well's regions are
                // written, so only one well-region write is pending at a time.
                if (AssignRegion && state.PreviousKVP.Value != null)
                {
                    state.wellRegionsTask.GetAwaiter().GetResult();
                    state.wellRegionsTask = state.PreviousKVP.Value.SaveWellRegions(RegionsFolder);
                }

                // The last region write must finish before the mask export is completed; success
                // is passed only when the run was not cancelled.
                state.wellRegionsTask.GetAwaiter().GetResult();
                ResA.CompleteObjectMaskExport(!CancellationPending);

                if (!degenerationIndexOnly && !CancellationPending && ShouldExportSpots(CropSettings, wvNotes))
                {
                    ResA.ExportSpotRegions(RegionsFolder);
                }

                if (!onnx_clipping)
                {
                    // A pending cancellation also cancels the readers, so none of them stays
                    // blocked on the window.
                    if (CancellationPending)
                    {
                        prefetchCancellation?.Cancel();
                    }

                    try
                    {
                        try
                        {
                            // An OperationCanceledException from the readers is swallowed only
                            // when the run itself was cancelled; any other failure goes on to the
                            // outer handlers.
                            prefetchWorkers.GetAwaiter().GetResult();
                        }
                        catch (OperationCanceledException) when (CancellationPending)
                        {
                        }
                    }
                    finally
                    {
                        prefetchCancellation?.Dispose();
                        prefetchWindow?.Dispose();
                        // The token source and window are disposed even if waiting failed, and the
                        // flag stops the failure cleanup from disposing them a second time.
                        prefetchStopped = true;
                    }
                }
                else
                {
                    try
                    {
                        // ONNX lookahead failures are logged one by one after flattening and do
                        // not fail the run.
                        Task.WaitAll(prefetchTasks);
                    }
                    catch (AggregateException ex)
                    {
                        foreach (Exception inner in ex.Flatten().InnerExceptions)
                        {
                            ExceptionHelper.LogException("ONNX clipping prefetch", inner, null);
                        }
                    }
                    prefetchStopped = true;
                }

                // Pending crop writes are drained before any flush, so the bulk move sees complete
                // files.
                DrainCropWritePipeline();

                bool flushed = false;
                // Network flushing happens only when output went to a non-local drive and a batch
                // directory was set.
                if (!_localDrive && _batchDir != null)
                {
                    flushed = true;
                    FlushManager.FlushToNetwork(_destDir, true);
                    FlushManager.StopAndDrain();
                }

                if (flushed)
                {
                    // On a flush error the temp files are kept, the session is marked failed and
                    // closed, and the error is thrown. The throw passes through RecordRunFailure
                    // and the failure cleanup in finally, because completed is still false.
                    if (FlushManager.HasFlushErrors)
                    {
                        IOException flushError = FlushManager.CreateFlushException();
                        FlushManager.MarkTempSessionFailed();
                        ReportProgress(BW, 0, "[Flush][PROBLEM] One or more bulk moves failed. Temp files were retained for recovery: " + _tempRoot);
                        FlushManager.CompleteTempSession();
                        SupportsParallel = null;
                        ClearProgressWorker(BW);
                        throw flushError;
                    }

                    try
                    {
                        // Failing to delete the temp root is logged and does not fail an otherwise
                        // successful run.
                        if (_tempRoot != null && Directory.Exists(_tempRoot))
                        {
                            Directory.Delete(_tempRoot, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.LogException("[Cleanup] Could not delete session dir", ex, null);
                    }

                    FlushManager.CleanupOrphanedSegDirs(false);
                    FlushManager.CompleteTempSession();
                }

                // On success, problems are reported here; the failure path writes its report in
                // finally instead.
                ReportRunProblems(ResA, timestamp, BW);
                SupportsParallel = null;
                ClearProgressWorker(BW);
                completed = true;
                return ResA;
            }
            catch (Exception ex) when (RecordRunFailure(ResA, ex))
            {
                throw;
            }
            finally
            {
                // Failure cleanup runs each step in its own try block, so one failing step does
                // not skip the others. The order is: problem report, region writer, mask export
                // (marked unsuccessful), prefetch shutdown, crop writes, then bulk moves.
                if (!completed)
                {
                    try
                    {
                        if (ResA.Problems.Any)
                        {
                            ResA.Problems.WriteReport(timestamp);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.LogException("Writing the problem report after a failed run", ex, null);
                    }

                    try
                    {
                        state.wellRegionsTask.GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.LogException("[Cleanup] Well-region writer shutdown after a failed run", ex, null);
                    }

                    try
                    {
                        ResA.CompleteObjectMaskExport(false);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.LogException("[Cleanup] Object-mask writer shutdown after a failed run", ex, null);
                    }

                    if (!prefetchStopped)
                    {
                        if (!onnx_clipping)
                        {
                            try
                            {
                                // Cancel can meet an already disposed token source, and that
                                // exception is ignored so shutdown can continue.
                                prefetchCancellation?.Cancel();
                            }
                            catch (ObjectDisposedException)
                            {
                            }

                            try
                            {
                                prefetchWorkers.GetAwaiter().GetResult();
                            }
                            catch (Exception ex)
                            {
                                ExceptionHelper.LogException("[Cleanup] Prefetch shutdown after a failed run", ex, null);
                            }
                            finally
                            {
                                prefetchCancellation?.Dispose();
                                prefetchWindow?.Dispose();
                            }
                        }
                        else
                        {
                            try
                            {
                                Task.WaitAll(prefetchTasks);
                            }
                            catch (Exception ex)
                            {
                                ExceptionHelper.LogException("[Cleanup] ONNX prefetch shutdown after a failed run", ex, null);
                            }
                        }
                    }

                    try
                    {
                        DrainCropWritePipeline();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.LogException("[Cleanup] Crop-writer shutdown after a failed run", ex, null);
                    }

                    // For non-local output, the bulk mover is drained and the temp session is
                    // always marked failed and closed.
                    if (!_localDrive)
                    {
                        try
                        {
                            FlushManager.StopAndDrain();
                        }
                        catch (Exception ex)
                        {
                            ExceptionHelper.LogException("[Cleanup] Bulk-move shutdown after a failed run", ex, null);
                        }
                        FlushManager.MarkTempSessionFailed();
                        FlushManager.CompleteTempSession();
                    }

                    SupportsParallel = null;
                    ClearProgressWorker(BW);
                }
            }
        }

        /// <summary>
        /// Returns no windows when there are no fields, the run only assigns regions, neural
        /// segmentation is off, or parallel precompute is not allowed. Otherwise it builds
        /// per-field arrays in plate order and passes them to the scheduling overload. A missing
        /// first image gives an empty well label, and its FOV falls back to the field index. A
        /// field is eligible when it has at least one neural-network image.
        /// </summary>
        static Dictionary<int, int[]> BuildNeuralBatchWindows(
            IReadOnlyList<KeyValuePair<string, XDCE_ImageGroup>> orderedFovs,
            CropImageSettings settings,
            INCELL_WV_Notes wvNotes)
        {
            int count = orderedFovs != null ? orderedFovs.Count : 0;
            if (count == 0
                || settings?.OnlyForRegionAssignment == true
                || !NeuralObjectSegmentation.IsEnabled(settings)
                || !CanUseParallelNeuralPrecompute(settings, wvNotes?.DisplayParams))
            {
                return new Dictionary<int, int[]>();
            }

            var wellLabels = new string[count];
            var fovs = new int[count];
            var eligible = new bool[count];

            for (int i = 0; i < count; i++)
            {
                XDCE_ImageGroup group = orderedFovs[i].Value;
                XDCE_Images firstImage = group?.Images?.FirstOrDefault();
                wellLabels[i] = firstImage?.WellLabel ?? string.Empty;
                fovs[i] = firstImage?.FOV ?? i;
                eligible[i] = GetNeuralObjectImages(group, settings, wvNotes).Count > 0;
            }

            return BuildNeuralBatchWindows(
                wellLabels, fovs, eligible,
                VelveRia.YoloOnnxRunner.MaximumParallelSessions);
        }

        /// <summary>
        /// Parallel neural precompute is allowed when clipping happens after thresholding, or when
        /// there is no clip configuration. Otherwise it is refused if ONNX clipping is on, or if
        /// wavelength clipping is enabled with a non-negative positive or negative channel index.
        /// </summary>
        internal static bool CanUseParallelNeuralPrecompute(CropImageSettings settings, wvDisplayParams displayParams)
        {
            if (settings?.ClipPostThresh == true)
            {
                return true;
            }

            ClippingConfig clip = displayParams?.ClipConfig;
            if (clip == null)
            {
                return true;
            }

            return !(clip.Enabled
                    && (clip.PositiveClip_WavelengthIndex >= 0 || clip.NegativeClip_WavelengthIndex >= 0))
                && !clip.OnnxClip_Enabled;
        }

        /// <summary>
        /// Splits each run of adjacent fields with the same well label (case-insensitive) into
        /// batches of eligible field indices. The result maps each batch's first index to the whole
        /// batch. Wells are grouped only where they are adjacent, so the input must already be in
        /// well order. Sessions are clamped to 1..8, and fewer than 6 sessions yields no windows at
        /// all. A well qualifies only with at least 6 distinct eligible FOVs, while batch sizes are
        /// counted over all eligible fields.
        /// </summary>
        internal static Dictionary<int, int[]> BuildNeuralBatchWindows(
            IReadOnlyList<string> wells,
            IReadOnlyList<int> fovs,
            IReadOnlyList<bool> eligible,
            int maxParallelSessions)
        {
            if (wells == null || fovs == null || eligible == null
                || wells.Count != fovs.Count || wells.Count != eligible.Count)
            {
                throw new ArgumentException("Neural FOV scheduling inputs must have matching lengths.");
            }

            const int MinimumBatch = 6;
            const int MaximumMergedBatch = 16;

            var windows = new Dictionary<int, int[]>();
            int sessions = Math.Clamp(maxParallelSessions, 1, 8);
            if (sessions < MinimumBatch)
            {
                return windows;
            }

            int start = 0;
            while (start < wells.Count)
            {
                int end = start + 1;
                while (end < wells.Count
                    && string.Equals(wells[start], wells[end], StringComparison.OrdinalIgnoreCase))
                {
                    end++;
                }

                var candidates = new List<int>();
                var distinctFovs = new HashSet<int>();
                for (int i = start; i < end; i++)
                {
                    if (eligible[i])
                    {
                        candidates.Add(i);
                        distinctFovs.Add(fovs[i]);
                    }
                }

                if (distinctFovs.Count >= MinimumBatch)
                {
                    var batches = new List<int[]>();
                    int offset = 0;
                    // Each batch takes up to the session count. If that would leave 1 to 5 fields,
                    // the batch shrinks so the rest can reach 6, provided the batch itself stays
                    // at 6 or more. For example, with 8 sessions and 20 candidates the batches are
                    // 8, 6 (leaving 6 rather than 4), then 6. With 11 candidates it is 8, and the
                    // last 3 fields stay unbatched.
                    while (candidates.Count - offset >= MinimumBatch)
                    {
                        int remaining = candidates.Count - offset;
                        int take = Math.Min(sessions, remaining);
                        int leftover = remaining - take;
                        if (leftover > 0 && leftover < MinimumBatch)
                        {
                            int shortfall = MinimumBatch - leftover;
                            if (take - shortfall >= MinimumBatch)
                            {
                                take -= shortfall;
                            }
                        }

                        var batchIndices = new int[take];
                        candidates.CopyTo(offset, batchIndices, 0, take);
                        batches.Add(batchIndices);
                        offset += take;
                    }

                    int b = 0;
                    // Adjacent batches are merged in pairs when their total is 16 or less. In the
                    // 8, 6, 6 example, 8+6 becomes one window of 14 and the final 6 stays alone.
                    // Keys cannot collide, because each field index belongs to only one batch.
                    while (b < batches.Count)
                    {
                        int[] current = batches[b];
                        if (b + 1 < batches.Count)
                        {
                            int[] next = batches[b + 1];
                            if (current.Length + next.Length <= MaximumMergedBatch)
                            {
                                var merged = new int[current.Length + next.Length];
                                Array.Copy(current, 0, merged, 0, current.Length);
                                Array.Copy(next, 0, merged, current.Length, next.Length);
                                windows.Add(merged[0], merged);
                                b += 2;
                                continue;
                            }
                        }

                        windows.Add(current[0], current);
                        b++;
                    }
                }

                start = end;
            }

            return windows;
        }

        /// <summary>
        /// Collects a group's images whose object engine resolves to neural network, going tracing
        /// by tracing. For each tracing it takes images with a matching wavelength, sorted by
        /// TimeSeriesOrder; List.Sort is unstable, so images with equal order may land in any
        /// order. If no image matches, the group's first image stands in. The seen set keeps an
        /// image shared by several tracings from being added twice. Null images, an empty list or
        /// null tracings give an empty result.
        /// </summary>
        static List<XDCE_Images> GetNeuralObjectImages(
            XDCE_ImageGroup group,
            CropImageSettings settings,
            INCELL_WV_Notes wvNotes)
        {
            var images = new List<XDCE_Images>();
            if (group?.Images == null
                || group.Images.Count == 0
                || wvNotes?.DisplayParams?.Tracings == null)
            {
                return images;
            }

            var seen = new HashSet<XDCE_Images>();
            foreach (var tracing in wvNotes.DisplayParams.Tracings)
            {
                var channelImages = new List<XDCE_Images>();
                for (int i = 0; i < group.Images.Count; i++)
                {
                    XDCE_Images image = group.Images[i];
                    if (image.wavelength == tracing.wvIdx)
                    {
                        channelImages.Add(image);
                    }
                }

                channelImages.Sort((left, right) => left.TimeSeriesOrder.CompareTo(right.TimeSeriesOrder));

                if (channelImages.Count == 0)
                {
                    channelImages.Add(group.Images[0]);
                }

                foreach (XDCE_Images image in channelImages)
                {
                    if (ResolveObjectEngine(settings, image) == SegmentationObjectEngine.NeuralNetwork
                        && seen.Add(image))
                    {
                        images.Add(image);
                    }
                }
            }

            return images;
        }
    }
}
