using System.Diagnostics;

namespace DORNEVIA.Seg;

/// <summary>
/// Keeps the next N timepoint stacks decoded in the shared Hybrid Cache while the
/// segmentation pipeline works on the current ones. Reading is by far the most
/// expensive per-image operation in the run and dominates when the source files
/// sit on a network share.
///
/// The look-ahead is expressed in TIMEPOINTS rather than in contexts, because one
/// timepoint fills the cache. The window slot is released when a timepoint's commit
/// *completes*, not when its decode is merely queued.
///
/// Halts by cancellation when the run ends or is cancelled. Other failures stop
/// the prefetch and are written to the trace log.
/// </summary>
internal sealed class TimepointPrefetcher : IDisposable
{
    /// <summary>
    /// The index into this list is the timepoint number passed to TimepointDone.
    /// </summary>
    private readonly IReadOnlyList<FileInfo[]> filesByTimepoint;  // ordered the way the work is consumed
    private readonly HybridCache cache;
    private readonly SemaphoreSlim window;
    private readonly Task[] readers;
    private readonly int[] finished;
    private readonly CancellationTokenSource stop = new();
    private int next = -1;

    /// <param name="readerCount">
    /// Concurrent read workers. Only worthwhile over a network share, where opening
    /// the next stack while the current one decodes hides link latency.
    /// </param>
    internal TimepointPrefetcher(IReadOnlyList<FileInfo[]> filesByTimepoint,
                                 HybridCache cache, int lookahead, int readerCount) {
        this.filesByTimepoint = filesByTimepoint;
        this.cache = cache;
        finished = new int[filesByTimepoint.Count];
        // Lookahead below 1 is raised to 1, so at least one timepoint is always read ahead.
        window = new SemaphoreSlim(Math.Max(1, lookahead));
        // Never more readers than timepoints, and at least one even for an empty list.
        readers = new Task[Math.Clamp(readerCount, 1, Math.Max(1, filesByTimepoint.Count))];
        CancellationToken token = stop.Token;
        for (int i = 0; i < readers.Length; i++) {
            readers[i] = Task.Factory.StartNew(
                () => Read(token), CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
        }
    }

    private void Read(CancellationToken token) {
        try {
            while (true) {
                window.Wait(token);
                // The shared counter hands each timepoint to exactly one reader.
                int i = Interlocked.Increment(ref next);
                if (i >= filesByTimepoint.Count) return;
                // A timepoint already committed is skipped; the slot just taken is kept because
                // TimepointDone already released one for it.
                if (Volatile.Read(in finished[i]) != 0) { continue; }
                cache.Prefetch(filesByTimepoint[i]);
            }
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            // Declining to prewarm is not a problem: the run still produces correct
            // output.
            return;
        } catch (Exception ex) {
            Trace.WriteLine($"[Seg] Timepoint prefetch stopped: {ex.Message}");
        }
    }

    /// <summary>Called once a timepoint's commit has completed (crop files written);
    /// frees its window slot so the next stack may be read.</summary>
    internal void TimepointDone(int index) {
        // The unsigned cast rejects negative and too-large indexes in one compare, but the slot is
        // released either way.
        if ((uint)index < (uint)finished.Length) Volatile.Write(ref finished[index], 1);
        window.Release();
    }

    public void Dispose() {
        stop.Cancel();
        // Readers are joined before the semaphore is disposed so none waits on a disposed
        // semaphore.
        try { Task.WaitAll(readers); } catch (AggregateException) { }
        stop.Dispose();
        window.Dispose();
    }
}
