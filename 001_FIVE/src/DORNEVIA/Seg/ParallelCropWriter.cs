using System.Collections.Concurrent;
using System.Diagnostics;

namespace DORNEVIA.Seg;

/// <summary>
/// Writes the segmentation crop PNGs on a bounded worker pool and reports, for
/// each enqueue, how long the caller was held back. Bytes buffered but not yet
/// written are capped: enqueueing blocks once the budget is full, so the stage's
/// memory is bounded regardless of the field size or timepoint count.
/// </summary>
internal sealed class ParallelCropWriter : IDisposable
{
    // Default cap on bytes buffered but not yet written.
    internal const long DefaultByteLimit = 256L * 1024 * 1024;
    // A remote network target needs several overlapping file operations.
    internal const int DefaultNetworkWorkers = 16;
    private readonly BlockingCollection<(string Path, byte[] Buffer)> queue;
    private readonly long byteLimit;
    private readonly Action<string, byte[]>? writeFile;
    private readonly Task completion;
    private readonly object budgetGate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private long bufferedBytes, peakBufferedBytes, writtenBytes, writtenFiles;
    private int completed, disposed, activeWriters, peakActiveWriters, retries;
    private Exception? failure;

    /// <summary>
    /// Chooses the number of direct crop writers: none (legacy staging) for a local
    /// drive, otherwise the configured <c>FIVE_CROP_DIRECT_WRITERS</c> value or the
    /// network default.
    /// </summary>
    internal static int ResolveWorkerCount(bool localDrive, string? configuredWorkers) {
        if (localDrive) return 0;
        if (string.IsNullOrWhiteSpace(configuredWorkers)) return DefaultNetworkWorkers;
        // Zero selects legacy staging; negatives, values over 64 and non-numbers are rejected
        // rather than defaulted.
        if (!int.TryParse(configuredWorkers, out int workers) || workers is < 0 or > 64)
            throw new ArgumentException("FIVE_CROP_DIRECT_WRITERS must be 0 (legacy staging) or between 1 and 64.");
        return workers;
    }

    /// <summary>
    /// <paramref name="writeFile"/> substitutes for the disk; when null each crop is
    /// written to its path and its parent directory is created on first use by
    /// each writer.
    /// </summary>
    internal ParallelCropWriter(int workers, long maxBufferedBytes = DefaultByteLimit,
                                int maxQueuedFiles = 1024,
                                Action<string, byte[]>? writeFile = null) {
        if (workers is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(workers));
        if (maxBufferedBytes < 1) throw new ArgumentOutOfRangeException(nameof(maxBufferedBytes));
        if (maxQueuedFiles < 1) throw new ArgumentOutOfRangeException(nameof(maxQueuedFiles));
        WorkerCount = workers; byteLimit = maxBufferedBytes; this.writeFile = writeFile;
        // The queue bound caps the file count as well as the byte budget; Add blocks when 1024
        // items by default are waiting.
        queue = new(maxQueuedFiles);
        var pool = new Task[workers];
        for (int i = 0; i < pool.Length; i++) {
            pool[i] = Task.Factory.StartNew(WriteLoop, CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
        }
        completion = Task.WhenAll(pool);
    }

    internal int WorkerCount { get; }
    internal long PeakBufferedBytes => Interlocked.Read(ref peakBufferedBytes);
    internal int PeakActiveWriters => Volatile.Read(ref peakActiveWriters);
    internal long WrittenFiles => Interlocked.Read(ref writtenFiles);
    internal long WrittenBytes => Interlocked.Read(ref writtenBytes);
    internal int RetryCount => Volatile.Read(ref retries);
    internal double ElapsedSeconds => clock.Elapsed.TotalSeconds;

    internal long Enqueue((string Path, byte[] Buffer)[] items) {
        var waited = Stopwatch.StartNew();
        foreach (var item in items) {
            int length = item.Buffer.Length;
            // A single crop larger than the whole budget could never fit, so waiting for it would
            // hang forever.
            if (length > byteLimit)
                throw new IOException($"A crop exceeds the direct writer's {byteLimit}-byte buffer limit.");
            lock (budgetGate) {
                // Written as a subtraction so bufferedBytes + length cannot overflow. With a 256
                // MiB limit, 200 MiB buffered and a 60 MiB crop, 200 > 196 and the caller waits.
                while (bufferedBytes > byteLimit - length) {
                    // Checked inside the wait loop so a worker failure or completion wakes and
                    // fails blocked callers instead of leaving them parked.
                    ThrowIfUnavailable();
                    Monitor.Wait(budgetGate);
                }
                ThrowIfUnavailable();
                bufferedBytes += length;
                if (bufferedBytes > peakBufferedBytes) peakBufferedBytes = bufferedBytes;
            }
            try {
                queue.Add(item);
            } catch {
                // The bytes were reserved before Add, so a failed Add must give them back or the
                // budget shrinks permanently.
                Release(length);
                ThrowIfUnavailable();
                throw;
            }
        }
        // Surfaces a worker failure that happened after all items were queued.
        ThrowIfFailed();
        return waited.ElapsedMilliseconds;
    }

    private void WriteLoop() {
        var createdDirectories = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        try {
            foreach (var item in queue.GetConsumingEnumerable()) {
                try {
                    // Once any worker has failed, the remaining items are dropped through the same
                    // path, releasing their bytes.
                    ThrowIfFailed();
                    int active = Interlocked.Increment(ref activeWriters), observed;
                    // Lock-free maximum: retry until the stored peak is at least this writer's
                    // active count.
                    do {
                        observed = Volatile.Read(in peakActiveWriters);
                    } while (active > observed &&
                        Interlocked.CompareExchange(ref peakActiveWriters, active, observed) != observed);
                    try {
                        if (writeFile != null) {
                            writeFile(item.Path, item.Buffer);
                        } else {
                            string? dir = Path.GetDirectoryName(item.Path);
                            if (!string.IsNullOrEmpty(dir) && createdDirectories.Add(dir)) {
                                Directory.CreateDirectory(dir);
                            }
                            for (int attempt = 0; ; attempt++) {
                                try {
                                    File.WriteAllBytes(item.Path, item.Buffer);
                                    break;
                                } catch (IOException) when (attempt < 2) {
                                    Interlocked.Increment(ref retries);
                                    Thread.Sleep(50 * (attempt + 1));
                                }
                            }
                        }
                        Interlocked.Increment(ref writtenFiles);
                        Interlocked.Add(ref writtenBytes, item.Buffer.LongLength);
                    } finally {
                        Interlocked.Decrement(ref activeWriters);
                    }
                } catch (Exception ex) {
                    // Only the first failure is kept; later ones are ignored.
                    Interlocked.CompareExchange(ref failure, ex, null);
                    throw;
                } finally {
                    // Runs for success and failure alike so blocked enqueuers are always woken.
                    Release(item.Buffer.Length);
                }
            }
        } catch (Exception ex) {
            Interlocked.CompareExchange(ref failure, ex, null);
            // Closing the queue stops the other workers and makes pending Add calls throw, which
            // Enqueue turns into the stored failure.
            CompleteAdding();
        }
    }

    private void Release(int bytes) {
        lock (budgetGate) {
            bufferedBytes -= bytes;
            // PulseAll because several enqueuers may wait for different sizes.
            Monitor.PulseAll(budgetGate);
        }
    }

    private void CompleteAdding() {
        // The exchange guards against calling CompleteAdding twice from a worker and the owner.
        if (Interlocked.Exchange(ref completed, 1) == 0) queue.CompleteAdding();
        lock (budgetGate) Monitor.PulseAll(budgetGate);
    }

    private void ThrowIfFailed() {
        // A background worker fault surfaces as the write failure rather than as a
        // raw BlockingCollection exception from a closed queue.
        if (Volatile.Read(in failure) is { } error)
            throw new IOException("Direct crop writing failed; segmentation output is incomplete.", error);
    }

    private void ThrowIfUnavailable() {
        ThrowIfFailed();
        if (Volatile.Read(in completed) != 0)
            throw new InvalidOperationException("The crop writer is complete.");
    }

    internal void CompleteAndDrain() {
        CompleteAdding();
        // Blocks until every worker has written or dropped its items; a worker fault rethrows
        // here.
        completion.GetAwaiter().GetResult();
        clock.Stop();
        ThrowIfFailed();
    }

    public void Dispose() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The queue is disposed even when draining throws.
        try { CompleteAndDrain(); } finally { queue.Dispose(); }
    }
}
