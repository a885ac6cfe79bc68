/*
 * Runs loading and measuring at the same time over the indices 0..count-1. Reader tasks claim
 * indices from a shared counter, call load and add each result to a bounded BlockingCollection.
 * Consumer tasks take items, call measure(item, worker) and dispose each one. The bound blocks
 * readers when consumers fall behind, which limits how many loaded items exist at once. The first
 * failure is captured and cancels all tasks; it is rethrown after every task ends, and any items
 * still queued are disposed.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Bounded producer → consumer pipeline. Producers save RAM by materializing a
/// time-point only when a measurement slot is ready for it; consumers keep
/// every ready core busy; disposing consumed work returns its memory at once.
/// </summary>
internal static class TimeRegionPipeline
{
    internal static int PrefetchWorkers(int computeWorkers, int requested = 0)
    {
        if (requested < 0)
            throw new ArgumentOutOfRangeException(nameof(requested));
        // Zero picks automatic, with the same floor of eight used by TimeRegionBatch; negative
        // values throw.
        return requested == 0 ? Math.Max(8, computeWorkers) : requested;
    }

    internal static void Run<T>(int count, int computeWorkers, Func<int, T> load,
        Action<T, int> measure, CancellationToken token, int prefetchParallelism = 0)
        where T : class, IDisposable
    {
        token.ThrowIfCancellationRequested();
        if (count == 0) return;
        int readers = Math.Min(count, PrefetchWorkers(computeWorkers, prefetchParallelism));
        int consumers = Math.Min(count, computeWorkers);
        // Capacity is max(readers, consumers); for example, 8 readers and 4 consumers allow at
        // most 8 queued items, plus one held by each reader and each consumer.
        using var ready = new BlockingCollection<T>(Math.Max(readers, consumers));
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        ExceptionDispatchInfo? failure = null;
        int next = -1;
        int remainingReaders = readers;

        void Fail(Exception error)
        {
            // Cancellation caused by stop, whether from another failure or from the caller, is not
            // recorded as a failure.
            if (error is OperationCanceledException && stop.IsCancellationRequested)
                return;
            // Keeps only the first captured error.
            Interlocked.CompareExchange(ref failure,
                ExceptionDispatchInfo.Capture(error), null);
            stop.Cancel();
        }

        void ReadMaterial()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    int index = Interlocked.Increment(ref next);
                    if (index >= count)
                        break;
                    var item = load(index);
                    // Clearing item after a successful Add hands ownership to the collection, so
                    // finally disposes the item only if Add threw, for example on cancellation.
                    try { ready.Add(item, stop.Token); item = null!; }
                    finally { item?.Dispose(); }
                }
            }
            catch (Exception error) { Fail(error); }
            finally
            {
                // The last reader to exit completes adding, which ends the consumers' enumeration.
                if (Interlocked.Decrement(ref remainingReaders) == 0)
                    ready.CompleteAdding();
            }
        }

        void Measure(int worker)
        {
            try
            {
                // Passing stop.Token wakes consumers that are blocked waiting when a failure
                // cancels the run.
                foreach (T item in ready.GetConsumingEnumerable(stop.Token))
                {
                    // Each item is disposed even when measure throws or cancellation is observed.
                    using (item)
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        measure(item, worker);
                    }
                }
            }
            catch (Exception error) { Fail(error); }
        }

        var tasks = new Task[readers + consumers];
        for (int i = 0; i < readers; i++)
            tasks[i] = Task.Factory.StartNew(ReadMaterial, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        for (int i = 0; i < consumers; i++)
        {
            int worker = i;
            tasks[readers + i] = Task.Factory.StartNew(() => Measure(worker), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        try
        {
            Task.WhenAll(tasks).GetAwaiter().GetResult();
        }
        finally
        {
            // Disposes items loaded but never consumed, which happens after a cancellation.
            while (ready.TryTake(out var material))
                material.Dispose();
        }
        // A recorded failure takes precedence over the caller's cancellation.
        failure?.Throw();
        token.ThrowIfCancellationRequested();
    }
}
