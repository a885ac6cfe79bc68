/*
 * Runs one segmentation pass over fields in acquisition order and writes their crops. Crops go
 * either to a bounded two-batch queue drained by one background thread, or to a parallel direct
 * writer when a direct worker count resolves above zero. FieldRunState holds the state shared by
 * the prefetch producer, the dispatcher and the commit step: ready signals, lookahead tasks,
 * timing totals and the current well. For each index, PrepareDispatch runs first, then the field
 * is computed, then CommitDispatchedField runs in strict index order. Fields run serially until
 * one yields objects, then the rest run on parallel workers. NeuralBatchPipeline prepares neural
 * inputs in parallel and feeds a consumer that stores each inference result.
 */
using CoreImageLoader;
using FuzzySharp;
using FuzzySharp.PreProcess;
using FIVE;
using FIVE.VelveRia;
using OpenCvSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DORNEVIA.Seg
{
    public static partial class Segmentation
    {
        /// <summary>
        /// Applies a bounded, asynchronous write lookahead to synchronous crop producers. Producers block only when the
        /// queue is full. When a direct writer count is resolved, crops go to a parallel direct writer instead.
        /// </summary>
        private sealed partial class CropWritePipeline : IDisposable
        {
            /// <summary>
            /// At most two batches wait here; once both slots are full, Add blocks the producer
            /// until WriteLoop takes one. This collection is only consumed in queue mode.
            /// </summary>
            private readonly BlockingCollection<CropWriteBatch> batches = new(boundedCapacity: 2);

            public CropWritePipeline()
            {
                // A resolved count above zero selects direct mode; zero or less selects the single
                // queue worker.
                var directWriters = ParallelCropWriter.ResolveWorkerCount(_localDrive, Environment.GetEnvironmentVariable("FIVE_CROP_DIRECT_WRITERS"));
                if (directWriters > 0)
                {
                    // 268435456 bytes is 256 MiB. The completion report logs this same value as
                    // bufferBytes.
                    directWriter = new ParallelCropWriter(directWriters, 268435456L, 1024, null);
                    // No queue consumer runs in direct mode, and CompleteAndDrain returns before
                    // it would await this task.
                    worker = Task.CompletedTask;
                    return;
                }

                // LongRunning requests a dedicated thread, because WriteLoop blocks on the queue
                // for the whole run instead of returning to the pool.
                worker = Task.Factory.StartNew(
                    WriteLoop,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);
            }

            /// <summary>Queues one bounded field batch and returns elapsed queue-wait milliseconds.</summary>
            public long Enqueue((string Path, byte[] Bytes)[] items, bool stageLocally)
            {
                // A null or empty batch does no work and reports zero wait.
                if (items is null || items.Length == 0) return 0;
                // In direct mode the direct writer's own return value is passed straight through,
                // and the queue is bypassed.
                if (directWriter != null) return directWriter.Enqueue(items);
                // This check runs before a possibly blocking Add, so a producer does not queue
                // into a worker that has already died.
                ThrowIfFailed();
                var timer = Stopwatch.StartNew();
                // If the worker fails while this call is blocked, its finally block closes adding.
                // Add then throws InvalidOperationException, and the filter converts that into the
                // recorded failure.
                try { batches.Add(new CropWriteBatch(items, stageLocally)); }
                catch (InvalidOperationException) when (Volatile.Read(ref failure) != null)
                {
                    ThrowIfFailed();
                    throw;
                }
                // The worker can fail while this batch is waiting, so failure is checked again
                // after a successful Add.
                ThrowIfFailed();
                // The elapsed time covers any blocking on the full queue, so it measures
                // back-pressure from the writer.
                return timer.ElapsedMilliseconds;
            }

            public void CompleteAndDrain()
            {
                if (directWriter != null)
                {
                    // This waits for the direct writer to finish every queued crop before its
                    // counters are read for the report.
                    directWriter.CompleteAndDrain();
                    // The exchange ensures the statistics are printed once, even when Dispose
                    // calls this again after an explicit drain.
                    if (Interlocked.Exchange(ref directReported, 1) == 0)
                    {
                        Console.Error.WriteLine(
                            "Direct crop writer: " +
                            JsonSerializer.Serialize(new
                            {
                                workers = directWriter.WorkerCount,
                                writtenFiles = directWriter.WrittenFiles,
                                writtenBytes = directWriter.WrittenBytes,
                                peakBufferedBytes = directWriter.PeakBufferedBytes,
                                bufferBytes = 268435456L,
                                peakActiveWriters = directWriter.PeakActiveWriters,
                                retryCount = directWriter.RetryCount,
                                elapsedSeconds = directWriter.ElapsedSeconds,
                            }));
                    }
                    return;
                }
                // The completed flag is shared with WriteLoop's finally block, so only the first
                // of the two closes adding.
                if (Interlocked.Exchange(ref completed, 1) == 0) batches.CompleteAdding();
                // This blocks until the worker has written every queued batch. If the worker
                // faulted, GetResult rethrows its exception here.
                worker.GetAwaiter().GetResult();
            }

            private void WriteLoop()
            {
                try
                {
                    // The loop ends only after adding is completed and every batch already queued
                    // has been written.
                    foreach (var batch in batches.GetConsumingEnumerable())
                    {
                        if (batch.StageLocally)
                        {
                            // The flush manager must be initialized before any staged file is
                            // written or counted.
                            FlushManager.EnsureInitialized();
                        }

                        foreach (var (path, bytes) in batch.Items)
                        {
                            // A staged crop keeps only its file name and goes directly into
                            // _batchDir. A direct crop keeps its full path.
                            var workingPath = batch.StageLocally
                                ? Path.Combine(_batchDir!, Path.GetFileName(path))
                                : path;
                            var directory = Path.GetDirectoryName(workingPath);
                            // GetDirectoryName gives an empty string for a bare file name, so no
                            // directory is created in that case.
                            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                            // File.WriteAllBytes disposes its FileStream before returning.
                            File.WriteAllBytes(workingPath, bytes);
                            if (batch.StageLocally)
                            {
                                // The staged-file counter is incremented atomically because the
                                // same counter is read here and may be touched by other threads.
                                Interlocked.Increment(ref _tempFileCount);
                            }
                        }

                        // The threshold is checked once per batch rather than per file, so the
                        // count can pass BatchSize by up to one batch before a flush.
                        if (batch.StageLocally && _tempFileCount >= FlushManager.BatchSize)
                        {
                            FlushManager.FlushToNetwork(_destDir!, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // CompareExchange keeps only the first failure. That failure is the inner
                    // exception of every later IOException from ThrowIfFailed.
                    Interlocked.CompareExchange(ref failure, ex, null);
                    System.Diagnostics.Trace.WriteLine($"[WriteCrop] Crop writer failed: {ex}");
                    // Rethrowing faults the worker task, so CompleteAndDrain's GetResult observes
                    // the same exception.
                    throw;
                }
                finally
                {
                    if (Volatile.Read(ref failure) != null && Interlocked.Exchange(ref completed, 1) == 0)
                    {
                        // A worker can fail after the producer has enqueued enough batches to fill the
                        // bounded collection. Closing adding mode releases that blocked producer so it can
                        // observe the original failure instead of hanging forever.
                        batches.CompleteAdding();
                    }
                }
            }

            private void ThrowIfFailed()
            {
                var error = Volatile.Read(ref failure);
                if (error != null)
                {
                    // Producers see an IOException that wraps the worker's original exception,
                    // rather than the raw collection error.
                    throw new IOException("The asynchronous crop writer failed; segmentation output is incomplete.", error);
                }
            }

            public void Dispose()
            {
                // The queue and the direct writer are disposed even if draining rethrows a worker
                // failure.
                try { CompleteAndDrain(); }
                finally { directWriter?.Dispose(); batches.Dispose(); }
            }
        }

        /// <summary>Shared state of one ordered field-processing run.</summary>
        private sealed class FieldRunState
        {
            /// <summary>
            /// Maps each well label to its acquisition-order position, for use by WellOrderIndex.
            /// </summary>
            public Dictionary<string, int> wellKeyIndices;
            public HybridCache cache;
            public INCELL_WV_Notes wvNotes;
            public ConcurrentDictionary<OnnxMaskKey, byte[]> onnxMaskCache;
            public bool usePooledOnnxClipping;
            public TimelapseFieldPlan? timelapsePlan;
            /// <summary>
            /// Fields in dispatch order. Index i is shared by prefetchReady, neuralBatchWindows,
            /// the lookahead slots and the commit bookkeeping.
            /// </summary>
            public KeyValuePair<string, XDCE_ImageGroup>[] OrderedArray;
            public CancellationTokenSource prefetchCancellation;
            /// <summary>
            /// Keyed by the index of the field that opens a neural batch window. The value is the
            /// window that PrepareDispatch precomputes.
            /// </summary>
            public Dictionary<int, int[]> neuralBatchWindows;
            public CropImageSettings CropSettings;
            public ConcurrentDictionary<XDCE_Image, NeuralObjectSegmentation.Result> neuralObjectResults;
            public bool onnxClipping;
            /// <summary>
            /// A sliding window of onnxLookaheadSlots tasks. During PrepareDispatch(i), slot 0
            /// holds the lookahead for field i.
            /// </summary>
            public Task[] prefetchTasks;
            /// <summary>
            /// Holds one ready signal per field, completed by PrefetchProducer. Entry 0 is never
            /// awaited, because PrepareDispatch returns before waiting for field 0.
            /// </summary>
            public TaskCompletionSource<bool>[] prefetchReady;
            /// <summary>
            /// Bounds how far prefetch runs ahead. The producer waits on it, and PrepareDispatch
            /// releases one slot per consumed field.
            /// </summary>
            public SemaphoreSlim prefetchWindow;
            public int onnxLookaheadSlots;
            public SegResults ResA;
            public bool UseRafts;
            public BackgroundWorker? BW;
            public int processedFOVs;
            public string? currentWell;
            public int wellFOVCount;
            public long wellMs;
            public long cumulativeMs;
            public long cumulativeCpuMs;
            public long cumulativePrefetchWaitMs;
            public long cumulativeCropWriteMs;
            public int PlateCount;
            public bool batch;
            public bool AssignRegion;
            /// <summary>
            /// PreviousKVP has a null Value until the first commit, and the region-saving check
            /// relies on that.
            /// </summary>
            public KeyValuePair<string, XDCE_ImageGroup> PreviousKVP;
            public Task? wellRegionsTask;
            public bool singleWellRun;

            /// <summary>The well's acquisition-order index;
            /// unknown well keys sort after all known wells instead of throwing mid-run.</summary>
            public int WellOrderIndex(KeyValuePair<string, XDCE_ImageGroup> kvp)
            {
                // The first image's well label decides the order, so Images must not be empty. For
                // example, a label missing from the map returns int.MaxValue and sorts last.
                return wellKeyIndices.TryGetValue(kvp.Value.Images[0].WellLabel, out var index)
                    ? index : int.MaxValue;
            }

            /// <summary>Starts one FOV's prefetch and ONNX clipping as lookahead work.</summary>
            public Task StartLookahead(KeyValuePair<string, XDCE_ImageGroup> kvp) =>
                Task.Factory.StartNew(
                    () =>
                    {
                        // The lambda reads the cache and mask fields when the task runs, not when
                        // StartLookahead is called.
                        PrefetchAndClip(kvp, cache, wvNotes, onnxMaskCache, usePooledOnnxClipping);
                    },
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning |
                        TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);

            /// <summary>
            /// Loads one FOV into the cache; streamed timelapse runs prefetch only their first timepoints.
            /// </summary>
            public void PrefetchDispatchedField(KeyValuePair<string, XDCE_ImageGroup> kvp)
            {
                // This is true only when a plan exists and it streams. Otherwise the whole field
                // is loaded.
                if (timelapsePlan?.Stream == true)
                {
                    // Only files of the first PrefetchTimepoints timepoints are prefetched here;
                    // the rest of the field is not loaded by this call.
                    cache.Prefetch(FirstTimepointFiles(kvp.Value, timelapsePlan.PrefetchTimepoints));
                }
                else
                {
                    LoadFOVIntoCache(kvp, cache);
                }
            }

            /// <summary>Waits for the FOV's prefetch, advances the lookahead window, and reports FOV wait time.</summary>
            public bool PrepareDispatch(int i, out long prefetchWaitMs)
            {
                prefetchWaitMs = 0;

                // If this FOV opens a neural batch window, run the detector over the whole window here,
                // leaving results in neuralObjectResults for the per-FOV processing.
                if (neuralBatchWindows.TryGetValue(i, out var batchWindow))
                    PrecomputeNeuralObjectBatch(
                        OrderedArray!, batchWindow, CropSettings, wvNotes, neuralObjectResults);

                // Field 0 waits for no ready signal or lookahead slot, and it does not advance the
                // window.
                if (i == 0) return true;

                var waitClock = Stopwatch.StartNew();
                if (onnxClipping)
                {
                    // In ONNX mode slot 0 is the lookahead task for field i. GetResult rethrows
                    // any failure from PrefetchAndClip.
                    prefetchTasks[0].GetAwaiter().GetResult();
                }
                else
                {
                    // This throws if the producer cancelled or faulted this signal. The release
                    // then lets the producer fetch one more field.
                    prefetchReady[i].Task.GetAwaiter().GetResult();
                    prefetchWindow.Release();
                }
                prefetchWaitMs = waitClock.ElapsedMilliseconds;
                // A cancellation noticed after the wait stops dispatch before the lookahead window
                // moves.
                if (CancellationPending) return false;

                if (onnxClipping)
                {
                    // The slots shift down by one. For example, with three slots, after
                    // PrepareDispatch(5) the slots hold fields 6, 7 and 8.
                    for (int slot = 0; slot < onnxLookaheadSlots - 1; slot++)
                    {
                        prefetchTasks[slot] = prefetchTasks[slot + 1];
                    }
                    var nextLookahead = i + onnxLookaheadSlots;
                    // Once the next index passes the end, a completed task fills the slot so later
                    // waits return immediately.
                    prefetchTasks[onnxLookaheadSlots - 1] = nextLookahead < OrderedArray!.Length
                        ? StartLookahead(OrderedArray[nextLookahead])
                        : Task.CompletedTask;
                }
                return true;
            }

            /// <summary>Commits the passes completed so far and releases only those rows; the live run continues.</summary>
            public void CheckpointCompletedPasses(FieldCommitBuffer buffer)
            {
                // With no finished passes there is nothing to commit, and the spill check is
                // skipped.
                if (buffer.Passes.Count == 0) return;
                var completed = new FieldCommitBuffer();
                // The finished passes are moved into a separate buffer that the commit owns. The
                // live buffer is cleared, so it keeps collecting later passes without committing
                // them twice.
                completed.Passes.AddRange(buffer.Passes);
                buffer.Passes.Clear();
                CommitField(completed, ResA!, CropSettings);
                CheckResultSpill(lastFov: false, safeBoundary: true);
            }

            /// <summary>Spills retained result rows at a safe boundary when the row count or memory load requires it.</summary>
            public void CheckResultSpill(bool lastFov, bool safeBoundary)
            {
                int retainedRows = ResA!.RetainedObjectCount;
                int retainedSpots = ResA!.RetainedSpotCount;
                // Once the object-row threshold is already reached, the memory query is skipped
                // and a load of 0 is passed.
                uint loadPercent = retainedRows >= ResultSpillObjectRowThreshold
                    ? 0
                    : CurrentMemoryLoadPercent();
                var reason = EvaluateResultSpillAtBoundary(lastFov, safeBoundary, retainedRows, retainedSpots, loadPercent);
                if (reason == ResultSpillReason.None) return;
                var spill = ResA!.SpillCompletedRowsAtSafeBoundary();
                // Nothing is reported or collected when the spill released no rows.
                if (!spill.HasRows) return;
                string cause = reason == ResultSpillReason.ObjectRows
                    ? $"{retainedRows:N0} retained object rows"
                    : $"memory load {loadPercent}%";
                ReportProgress(
                    BW, ProgressPercent(processedFOVs, ResA.TotalCountToProcess),
                    $"Result checkpoint ({cause}): released {spill.ObjectRows:N0} object row(s) " +
                        $"and {spill.SpotRows:N0} spot row(s); append-only spool is " +
                        $"{FormatByteCount(spill.BytesWritten)}.");
                // A blocking, compacting full collection returns the released rows' memory to the
                // system. It stalls the calling thread, which is why this runs only at boundaries.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            }

            /// <summary>
            /// Commits an already computed field in acquisition order, updates the timing totals and well logging,
            /// and returns false when the background worker was cancelled.
            /// </summary>
            public bool CommitDispatchedField(int i, FieldCommitBuffer fieldOutput, long prefetchWaitMs, long cpuMs, long lapMsOverride)
            {
                var kvp = OrderedArray![i];
                var well = kvp.Value.Images[0].WellLabel;

                // When the well changes, progress is reported for the finished well before its
                // per-well counters are reset.
                if (currentWell != null && well != currentWell)
                {
                    ReportEtaProgress(currentWell, wellFOVCount, wellMs,
                        processedFOVs, cumulativeMs, cumulativeCpuMs, cumulativePrefetchWaitMs, cumulativeCropWriteMs,
                        ResA!.TotalCountToProcess, PlateCount, batch, BW);
                    wellFOVCount = 0;
                    wellMs = 0;
                }
                currentWell = well;

                if (AssignRegion && PreviousKVP.Value != null && well != PreviousKVP.Value.Images[0].WellLabel)
                {
                    // Drain the previous asynchronous region write before starting the one for the finished well.
                    wellRegionsTask!.GetAwaiter().GetResult();
                    var previous = PreviousKVP.Value;
                    // The region task started here is for the well that just ended, so its write
                    // overlaps processing of the new well.
                    wellRegionsTask = previous.SaveWellRegions(RegionsFolder!);
                }

                long writeMs = CommitField(fieldOutput, ResA!, CropSettings);
                ResA!.ProcessedCountIncrement();
                // A negative override charges the sum of the parts, for example 20 + 150 + 30 =
                // 200 ms. The parallel path instead passes the time between consecutive commits.
                long lapMs = lapMsOverride >= 0 ? lapMsOverride : prefetchWaitMs + cpuMs + writeMs;
                processedFOVs++;
                cumulativeMs += lapMs;
                cumulativePrefetchWaitMs += prefetchWaitMs;
                cumulativeCropWriteMs += writeMs;
                cumulativeCpuMs += cpuMs;
                wellFOVCount++;
                wellMs += lapMs;
                PreviousKVP = kvp;

                bool lastFov = i == OrderedArray.Length - 1;
                // Indexing i + 1 happens only when this is not the last field, because the ||
                // short-circuits.
                bool finalFovInWell = lastFov || !string.Equals(
                    well, OrderedArray[i + 1].Value.Images[0].WellLabel, StringComparison.OrdinalIgnoreCase);
                // The spill check runs after the lap time is measured, so its cost is not charged to the FOV.
                if (!lastFov && (finalFovInWell || processedFOVs % ResultSpillCheckIntervalFovs == 0))
                {
                    CheckResultSpill(lastFov, safeBoundary: true);
                }

                if (singleWellRun)
                {
                    // Single-well runs report compact progress after every field, not only at well
                    // changes.
                    ReportCompactProgress(currentWell, wellFOVCount, wellMs,
                        processedFOVs, cumulativeMs, cumulativeCpuMs, cumulativePrefetchWaitMs, cumulativeCropWriteMs,
                        ResA!.TotalCountToProcess, PlateCount, batch, BW);
                }

                // With no background worker this always returns true, so the run continues.
                return BW?.CancellationPending != true;
            }
        }

        /// <summary>Prefetches FOVs ahead of dispatch within a bounded window and signals each as ready.</summary>
        private sealed class PrefetchProducer
        {
            public SemaphoreSlim window;
            public CancellationToken prefetchToken;
            public int nextPrefetchIndex;
            public TaskCompletionSource<bool>[] ready;
            public FieldRunState state;

            /// <summary>
            /// Runs up to the bounded window's capacity ahead of dispatch; cancellation releases waiting consumers.
            /// </summary>
            public void Run()
            {
                try
                {
                    while (true)
                    {
                        // Blocks until dispatch frees a window slot. Cancelling the token ends the
                        // loop through the cancellation handler.
                        window.Wait(prefetchToken);
                        // The index is incremented before use, so a counter starting at 0 makes
                        // the first prefetched field index 1.
                        var index = Interlocked.Increment(ref nextPrefetchIndex);
                        if (index >= state.OrderedArray!.Length)
                        {
                            // The slot taken for an index past the end is returned before the
                            // producer stops.
                            window.Release();
                            break;
                        }
                        state.PrefetchDispatchedField(state.OrderedArray[index]);
                        // This wakes a PrepareDispatch call that is blocked on this field.
                        ready[index].TrySetResult(true);
                    }
                }
                catch (OperationCanceledException) when (prefetchToken.IsCancellationRequested)
                {
                    // Release any consumer that has not yet observed cancellation; its main loop returns.
                    for (var i = 1; i < ready.Length; i++) ready[i].TrySetCanceled(prefetchToken);
                }
                catch (Exception ex)
                {
                    // On any other failure the prefetch is cancelled and every pending signal is
                    // faulted with the same exception, so no consumer waits forever.
                    state.prefetchCancellation!.Cancel();
                    for (var i = 1; i < ready.Length; i++) ready[i].TrySetException(ex);
                    throw;
                }
            }
        }

        /// <summary>Computes fields on concurrent workers and commits them in acquisition order.</summary>
        private sealed class FieldDispatcher
        {
            public bool timelapseCheckpoints;
            public FieldRunState state;

            /// <summary>
            /// Computes one field, optionally checkpointing completed timelapse passes, and releases its cache entry.
            /// </summary>
            public FieldCommitBuffer ComputeDispatchedField(int i, out long cpuMs)
            {
                var cpuClock = Stopwatch.StartNew();
                var fieldOutput = new FieldCommitBuffer();
                if (timelapseCheckpoints)
                {
                    // This counter is captured per field, so checkpoint spacing restarts for each
                    // field.
                    int timepointsSinceCommit = 0;
                    fieldOutput.PassCompleted = buffer =>
                    {
                        // For example, with an interval of 4, passes 1 to 3 return early and pass
                        // 4 resets the counter and commits. No checkpoint runs after cancellation.
                        if (++timepointsSinceCommit < TimelapseCheckpointIntervalTimepoints ||
                            CancellationPending) return;
                        timepointsSinceCommit = 0;
                        state.CheckpointCompletedPasses(buffer);
                    };
                }
                Segmentation_Parts(
                    state.OrderedArray![i], state.ResA!, fieldOutput, state.wvNotes, state.UseRafts,
                    state.CropSettings, state.onnxMaskCache, state.neuralObjectResults, state.timelapsePlan);
                // A test hook that can observe or inject a failure after compute. Its absence is a
                // no-op.
                FaultInjectionForTests?.Invoke(
                    "field computed", state.OrderedArray[i].Value.Images.FirstOrDefault(), null);
                // In ONNX clipping mode the cache entry is not released here, and none is released
                // after cancellation.
                if (!CancellationPending && !state.onnxClipping)
                    ReleaseFOVFromCache(state.OrderedArray[i], state.cache);
                // cpuMs includes any checkpoint commits made during compute.
                cpuMs = cpuClock.ElapsedMilliseconds;
                return fieldOutput;
            }

            /// <summary>
            /// Runs fields serially until one yields objects, then the rest on parallel workers with ordered commits.
            /// </summary>
            public void DispatchAndCommit(int workers)
            {
                // Serial phase. Each field is prepared, computed and committed before the next.
                long nextDispatch = 0;
                while (nextDispatch < state.OrderedArray!.Length)
                {
                    if (CancellationPending || !state.PrepareDispatch((int)nextDispatch, out var prefetchWaitMs)) return;
                    var fieldOutput = ComputeDispatchedField((int)nextDispatch, out var cpuMs);
                    if (CancellationPending || !state.CommitDispatchedField((int)nextDispatch, fieldOutput, prefetchWaitMs, cpuMs,
                            lapMsOverride: -1))
                    {
                        return;
                    }
                    // The first field with any non-empty object pass ends the serial phase, after
                    // that field is committed. For example, if fields 0 to 2 are empty and field 3
                    // has objects, parallel work starts at 4.
                    var containsSequentiallyDependentPasses = false;
                    foreach (var pass in fieldOutput.Passes)
                    {
                        if (pass.Objects.Length != 0)
                        {
                            containsSequentiallyDependentPasses = true;
                            break;
                        }
                    }
                    nextDispatch++;
                    if (containsSequentiallyDependentPasses) break;
                }
                // All fields finished serially, so no workers are started.
                if (nextDispatch == state.OrderedArray.Length) return;

                var completed = new FieldCommitBuffer[state.OrderedArray.Length];
                var prefetchWaits = new long[state.OrderedArray.Length];
                var cpuTimes = new long[state.OrderedArray.Length];
                var dispatchGate = new object();
                var commitGate = new object();
                // Commits resume at the first field not committed serially.
                long nextCommit = nextDispatch;
                var failures = new ConcurrentQueue<(int Index, string Stage, Exception Error)>();
                using var stop = new CancellationTokenSource();
                // A slot is returned only when a field commits. For example, with 4 workers at
                // most 8 fields can be dispatched beyond the commit point, which bounds buffered
                // outputs behind a slow field.
                using var aheadSlots = new SemaphoreSlim(workers * 2, workers * 2);
                var commitClock = Stopwatch.StartNew();
                long lastCommitMs = 0;

                void Worker()
                {
                    // The index and stage are reported with any failure. An index of -1 means the
                    // failure came before any dispatch.
                    int activeIndex = -1;
                    string activeStage = "dispatch";
                    try
                    {
                        while (true)
                        {
                            aheadSlots.Wait(stop.Token);
                            int index;
                            long prefetchWaitMs;
                            FieldCommitBuffer fieldOutput;
                            long cpuMs;
                            // The dispatch gate serializes PrepareDispatch, because it must run in
                            // index order and it mutates the shared lookahead state.
                            lock (dispatchGate)
                            {
                                if (stop.IsCancellationRequested || CancellationPending ||
                                    nextDispatch >= state.OrderedArray.Length) return;
                                index = checked((int)nextDispatch++);
                                activeIndex = index;
                                activeStage = "dispatch";
                                // A false result means cancellation. Stopping here also ends the
                                // other workers at their next check.
                                if (!state.PrepareDispatch(index, out prefetchWaitMs))
                                {
                                    stop.Cancel();
                                    return;
                                }
                            }

                            activeStage = "compute";
                            // Compute runs outside both locks, so fields compute concurrently.
                            fieldOutput = ComputeDispatchedField(index, out cpuMs);
                            lock (commitGate)
                            {
                                if (CancellationPending || stop.IsCancellationRequested)
                                {
                                    stop.Cancel();
                                    return;
                                }
                                // This stores the field's output for the commit loop, which may
                                // run on whichever worker completes the gap.
                                completed[index] = fieldOutput;
                                prefetchWaits[index] = prefetchWaitMs;
                                cpuTimes[index] = cpuMs;
                                // Fields complete in any order; commit every completed field in acquisition order.
                                while (nextCommit < state.OrderedArray.Length && completed[nextCommit] != null)
                                {
                                    int committed = checked((int)nextCommit);
                                    activeIndex = committed;
                                    activeStage = "commit";
                                    var output = completed[committed];
                                    // The slot is cleared once taken, so the output can be
                                    // collected after commit and is not committed twice.
                                    completed[committed] = null!;
                                    var nowMs = commitClock.ElapsedMilliseconds;
                                    // The lap passed in is the time since the previous commit, the
                                    // wall-clock cost per field under parallel work.
                                    bool keepGoing = state.CommitDispatchedField(committed, output,
                                        prefetchWaits[committed], cpuTimes[committed],
                                        lapMsOverride: nowMs - lastCommitMs);
                                    lastCommitMs = nowMs;
                                    nextCommit++;
                                    aheadSlots.Release();
                                    if (!keepGoing)
                                    {
                                        stop.Cancel();
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                    catch (Exception ex) { failures.Enqueue((activeIndex, activeStage, ex)); stop.Cancel(); }
                }

                Task.WaitAll(Enumerable.Range(0, workers).Select(_ => Task.Factory.StartNew(
                    Worker, CancellationToken.None,
                    TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default)).ToArray());
                if (failures.IsEmpty) return;
                foreach (var failure in failures)
                {
                    // A failure with no valid index is reported as "no field".
                    var context = failure.Index >= 0 && failure.Index < state.OrderedArray.Length
                        ? FieldContext(state.OrderedArray[failure.Index].Value.Images.FirstOrDefault())
                        : "no field";
                    state.ResA!.Problems.FieldStageFailed(context, failure.Stage + " (run stopped)", failure.Error);
                    MarkRecorded(failure.Error);
                }
                var errors = failures.Select(f => f.Error).ToArray();
                if (errors.Length == 1)
                {
                    // A single failure is rethrown with its original stack trace.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(errors[0]).Throw();
                }
                // Several failures are rethrown together as one AggregateException, with a message
                // naming the first.
                var aggregate = new AggregateException(
                    $"{errors.Length} field workers failed; the first was {errors[0].GetType().Name}: {errors[0].Message}",
                    errors);
                MarkRecorded(aggregate);
                throw aggregate;
            }
        }

        /// <summary>Separate preparation and inference stages of one neural object batch.</summary>
        private sealed partial class NeuralBatchPipeline
        {
            public BlockingCollection<PreparedNeuralBatchItem> prepared;
            public CropImageSettings settings;
            public ConcurrentDictionary<XDCE_Image, NeuralObjectSegmentation.Result> results;
            public SemaphoreSlim preparationSlots;
            public List<XDCE_Image> workItems;
            public int consumerCount;
            public VelveRia.YoloOnnxRunner.Manifest? manifest;

            /// <summary>Consumes prepared inputs one at a time and records each inference result.</summary>
            public void ConsumePrepared()
            {
                // The loop blocks for items until ProducePrepared completes adding and the queue
                // is empty.
                foreach (var item in prepared.GetConsumingEnumerable())
                {
                    try
                    {
                        // After cancellation, items are still drained and disposed without
                        // inference, so the producer is not left blocked.
                        if (!CancellationPending)
                        {
                            var result = NeuralObjectSegmentation.RunPrepared(
                                item.Source, settings, item.Image, settings.SegDI_BinFactor,
                                report: true, laterPassesFollow: false);
                            // TryAdd keeps the first result stored for an image.
                            results.TryAdd(item.Image, result);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed inference stores no result for its image, and the loop
                        // continues with the next item.
                        ExceptionHelper.LogException(
                            "[NeuralBatch] Inference failed for " + item.Image?.FileName + "; the field is retried", e);
                    }
                    finally
                    {
                        item.Dispose();
                        // Each consumed item frees one preparation slot, so preparation can
                        // continue.
                        preparationSlots.Release();
                    }
                }
            }

            /// <summary>Prepares all work items across the consumer workers, then closes the prepared queue.</summary>
            public void ProducePrepared()
            {
                try
                {
                    // Preparation runs on up to consumerCount threads and adds each prepared input
                    // to the queue.
                    Parallel.For(
                        0, workItems.Count, new ParallelOptions { MaxDegreeOfParallelism = consumerCount },
                        new NeuralBatchPreparation(preparationSlots, workItems, settings, manifest!, prepared).PrepareItem);
                }
                finally
                {
                    // Adding is completed even if preparation throws, so ConsumePrepared's loop
                    // can end.
                    prepared.CompleteAdding();
                }
            }
        }
    }
}
