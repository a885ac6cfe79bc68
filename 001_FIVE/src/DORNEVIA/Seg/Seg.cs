/*
 * Two buffers that keep memory use bounded. FieldCommitBuffer collects degeneration-index entries
 * and, once their in-memory image bytes pass a limit, moves those bytes to a temporary spool file
 * that is deleted when the stream closes. TakeDiImage then returns each image once, either from
 * memory or from the spool. ParallelCropWriter is a producer/consumer writer: Enqueue blocks on a
 * byte budget and on a bounded queue, worker tasks write the files, and the first worker failure
 * is recorded and rethrown to producers. CompleteAndDrain, or Dispose, closes the queue and waits
 * for the workers to finish.
 */
using Microsoft.ML.OnnxRuntime;
using OpenCvSharp;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FIVE.VelveRia;
using ZstdSharp;

namespace DORNEVIA.Seg
{
    internal sealed partial class FieldCommitBuffer : IDisposable
    {
        /// <summary>
        /// 32 &lt;&lt; 20 is 33,554,432 bytes, or 32 MiB.
        /// </summary>
        internal const long DefaultDiImageMemoryLimit = 32L << 20;
        private readonly string diSpoolDirectory;
        private readonly long diImageMemoryLimit;
        private FileStream diSpool;
        /// <summary>
        /// Index of the first entry no spill has visited yet. Every entry before it was either
        /// written to the spool or had no buffer, so later spills skip it.
        /// </summary>
        private int firstUnspooledDiEntry;

        internal long BufferedDiImageBytes { get; private set; }
        internal List<FieldCommitBuffer.Pass> Passes { get; } = new();
        internal List<FieldCommitBuffer.DegenerationIndexEntry> DegenerationIndex { get; } = new();

        internal FieldCommitBuffer(string diSpoolDirectory = null,
                                   long diImageMemoryLimit = DefaultDiImageMemoryLimit)
        {
            // A limit of 1 makes any entry with a non-empty buffer trigger a spill.
            if (diImageMemoryLimit < 1) throw new ArgumentOutOfRangeException(nameof(diImageMemoryLimit));
            this.diSpoolDirectory = diSpoolDirectory;
            this.diImageMemoryLimit = diImageMemoryLimit;
        }

        internal void AddDegenerationIndex(DegenerationIndexEntry entry)
        {
            // Drops the result's object lists before storing it. The caller's result object is
            // changed as well.
            if (entry.Result != null)
            {
                entry.Result.FilterObjs = null;
                entry.Result.Objs = null;
            }
            DegenerationIndex.Add(entry);
            // Entries without a buffer add 0. The check uses strictly greater, so reaching the
            // limit exactly does not spill.
            BufferedDiImageBytes += entry.ImageBuffer?.Length ?? 0;
            // The spill writes every entry added since the previous spill, not only this one.
            if (BufferedDiImageBytes > diImageMemoryLimit) SpillDiImages();
        }

        private void SpillDiImages()
        {
            if (diSpool == null)
            {
                // A null or blank directory falls back to the system temp path.
                string dir = string.IsNullOrWhiteSpace(diSpoolDirectory) ? Path.GetTempPath() : diSpoolDirectory;
                Directory.CreateDirectory(dir);
                // A random GUID name with FileMode.CreateNew keeps separate buffers from sharing a
                // file. DeleteOnClose removes the file when the stream is disposed.
                string path = Path.Combine(dir, $".five-di-buffer-{Guid.NewGuid():N}.tmp");
                diSpool = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite,
                                         FileShare.None, bufferSize: 64 << 10,
                                         options: FileOptions.DeleteOnClose);
            }
            for (int i = firstUnspooledDiEntry; i < DegenerationIndex.Count; i++)
            {
                var entry = DegenerationIndex[i];
                if (entry.ImageBuffer is { })
                {
                    // The position is reset to the end each time because TakeDiImage moves it for
                    // reads. Without this, a write after a read would overwrite spooled bytes.
                    diSpool.Position = diSpool.Length;
                    long offset = diSpool.Position;
                    diSpool.Write(entry.ImageBuffer, 0, entry.ImageBuffer.Length);
                    BufferedDiImageBytes -= entry.ImageBuffer.Length;
                    // The entry is a readonly record struct, so the list slot is replaced with a
                    // copy carrying the offset and length. Setting ImageBuffer to null drops the
                    // list's reference to the array.
                    DegenerationIndex[i] = entry with
                    {
                        ImageOffset = offset,
                        ImageLength = entry.ImageBuffer.Length,
                        ImageBuffer = null,
                    };
                }
                // This advances even past entries without a buffer, so they are not rescanned.
                firstUnspooledDiEntry = i + 1;
            }
        }

        /// <summary>
        /// Consumes the image. After the call the entry has neither buffer nor offset, so a second
        /// call returns null, as does an entry that never had an image. For example, an entry
        /// spooled at offset 1000 with length 500 reads 500 bytes starting at 1000.
        /// </summary>
        internal byte[] TakeDiImage(int index)
        {
            var entry = DegenerationIndex[index];
            byte[] image = entry.ImageBuffer;
            if (image != null)
            {
                BufferedDiImageBytes -= image.Length;
            }
            else if (entry.ImageOffset >= 0)
            {
                // Reached when an entry was spooled but the buffer has since been disposed.
                if (diSpool == null) throw new InvalidOperationException("DI image spool is unavailable.");
                image = new byte[entry.ImageLength];
                diSpool.Position = entry.ImageOffset;
                // ReadExactly throws if the file holds fewer than ImageLength bytes from that
                // offset.
                diSpool.ReadExactly(image);
            }
            // Only the image fields are reset. Image, ChannelName, Result and ImagePath stay on
            // the entry.
            DegenerationIndex[index] = entry with
            {
                ImageBuffer = null,
                ImageOffset = -1,
                ImageLength = 0,
            };
            return image;
        }

        /// <summary>
        /// Closing the spool deletes the temp file. Spooled entries keep their offsets, so a later
        /// TakeDiImage on them throws.
        /// </summary>
        public void Dispose()
        {
            diSpool?.Dispose();
            diSpool = null;
        }

        /// <summary>
        /// An ImageOffset of -1 means the image is not spooled. An entry holds its image either in
        /// ImageBuffer or at a spool offset, never both.
        /// </summary>
        internal readonly record struct DegenerationIndexEntry(
            XDCE_Image Image,
            string ChannelName,
            BasicSegmentatioResults Result,
            string ImagePath = null,
            byte[] ImageBuffer = null,
            long ImageOffset = -1,
            int ImageLength = 0);
    }

    // Bounded producer/consumer crop writer.
    internal sealed class ParallelCropWriter : IDisposable
    {
        /// <summary>
        /// 256 &lt;&lt; 20 is 268,435,456 bytes, or 256 MiB.
        /// </summary>
        internal const long DefaultByteLimit = 256L << 20;
        internal const int DefaultNetworkWorkers = 16;

        /// <summary>
        /// "8" yields 8, null or blank yields 16, and "65" or "abc" throws. A result of 0 cannot be
        /// passed to the constructor, which requires 1 to 64. The error text ties 0 to legacy
        /// staging.
        /// </summary>
        internal static int ResolveWorkerCount(bool localDrive, string configuredWorkers)
        {
            if (localDrive) return 0;
            if (string.IsNullOrWhiteSpace(configuredWorkers)) return DefaultNetworkWorkers;
            if (!int.TryParse(configuredWorkers, out int n) || n is < 0 or > 64)
                throw new ArgumentException(
                    "FIVE_CROP_DIRECT_WRITERS must be 0 (legacy staging) or between 1 and 64.");
            return n;
        }

        /// <summary>
        /// Created with capacity maxQueuedFiles, so Add blocks when the queue is full. This is a
        /// second limit alongside the byte budget.
        /// </summary>
        private readonly BlockingCollection<(string, byte[])> queue;
        /// <summary>
        /// Guards bufferedBytes and peakBufferedBytes. Producers waiting for budget sleep on it,
        /// and Release and CompleteAdding pulse it.
        /// </summary>
        private readonly object budgetGate = new();
        private readonly long byteLimit;
        private readonly Action<string, byte[]> writeFile;  // null = File.WriteAllBytes with directory cache + IOException retry
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Task completion;
        private long bufferedBytes;
        private long peakBufferedBytes;
        private long writtenBytes;
        private long writtenFiles;
        private int completed;
        private int disposed;
        private int activeWriters;
        private int peakActiveWriters;
        private int retries;
        /// <summary>
        /// Holds the first exception from any worker. It is set only once, through CompareExchange.
        /// </summary>
        private Exception failure;

        internal ParallelCropWriter(int workers,
                                    long maxBufferedBytes = DefaultByteLimit,
                                    int maxQueuedFiles = 1024,
                                    Action<string, byte[]> writeFile = null)
        {
            if (workers is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(workers));
            if (maxBufferedBytes < 1) throw new ArgumentOutOfRangeException(nameof(maxBufferedBytes));
            if (maxQueuedFiles < 1) throw new ArgumentOutOfRangeException(nameof(maxQueuedFiles));
            WorkerCount = workers;
            byteLimit = maxBufferedBytes;
            this.writeFile = writeFile;
            queue = new BlockingCollection<(string, byte[])>(maxQueuedFiles);
            var tasks = new Task[workers];
            for (int i = 0; i < tasks.Length; i++)
            {
                // LongRunning gives each worker its own thread, because the loops block on the
                // queue and on file I/O.
                tasks[i] = Task.Factory.StartNew(WriteLoop, CancellationToken.None,
                                                 TaskCreationOptions.LongRunning |
                                                 TaskCreationOptions.DenyChildAttach,
                                                 TaskScheduler.Default);
            }
            // Finishes when every worker exits, which happens after the queue is closed and
            // drained, or after a failure.
            completion = Task.WhenAll(tasks);
        }

        internal int WorkerCount { get; }
        internal long PeakBufferedBytes => Interlocked.Read(in peakBufferedBytes);
        internal int PeakActiveWriters => Volatile.Read(in peakActiveWriters);
        internal long WrittenFiles => Interlocked.Read(in writtenFiles);
        internal long WrittenBytes => Interlocked.Read(in writtenBytes);
        internal int RetryCount => Volatile.Read(in retries);
        internal double ElapsedSeconds => clock.Elapsed.TotalSeconds;

        // Returns queue handoff delay (not disk time); total runtime = ElapsedSeconds.
        internal long Enqueue((string RelativePath, byte[] Buffer)[] items)
        {
            var blocked = Stopwatch.StartNew();
            foreach (var item in items)
            {
                int length = item.Buffer.Length;
                // An item larger than the whole budget could never fit, so it fails at once
                // instead of waiting forever.
                if (length > byteLimit) throw new IOException(
                    $"A crop exceeds the direct writer's {byteLimit}-byte buffer limit.");
                lock (budgetGate)
                {
                    // The test is written as a subtraction so that bufferedBytes + length cannot
                    // overflow. With a 256 MiB limit, 250 MiB buffered and a 10 MiB item, 250 >
                    // 246, so the producer waits until releases bring the total to 246 MiB or
                    // less.
                    while (bufferedBytes > byteLimit - length)
                    {
                        // Rechecked on every wakeup, so a failure or completion during the wait
                        // throws instead of blocking forever.
                        ThrowIfUnavailable();
                        Monitor.Wait(budgetGate);
                    }
                    ThrowIfUnavailable();
                    bufferedBytes += length;
                    if (bufferedBytes > peakBufferedBytes) peakBufferedBytes = bufferedBytes;
                }
                try
                {
                    // Add runs outside the lock, so workers can still Release while it blocks on a
                    // full queue. If the queue was closed, the catch returns the reservation and
                    // prefers to throw the recorded failure.
                    queue.Add((item.RelativePath, item.Buffer));
                }
                catch
                {
                    Release(length);
                    ThrowIfUnavailable();
                    throw;
                }
            }
            ThrowIfFailed();
            return blocked.ElapsedMilliseconds;
        }

        [SuppressMessage("Design", "CA1031:Bounded worker must contain queue work")]
        private void WriteLoop()
        {
            // Each worker has its own directory cache, case-insensitive on Windows, so it calls
            // CreateDirectory once per directory.
            var ensured = new HashSet<string>(OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            try
            {
                foreach (var (path, buffer) in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        // After any failure, a worker throws on the next item it takes instead of
                        // writing it, which ends its loop.
                        ThrowIfFailed();
                        int active = Interlocked.Increment(ref activeWriters);
                        int observedPeak;
                        // A lock-free maximum: it retries until the stored peak is at least active
                        // or the compare-exchange succeeds.
                        do
                        {
                            observedPeak = Volatile.Read(in peakActiveWriters);
                        }
                        while (active > observedPeak &&
                               Interlocked.CompareExchange(
                                   ref peakActiveWriters, active, observedPeak) != observedPeak);
                        try
                        {
                            if (writeFile is not null)
                            {
                                writeFile(path, buffer);
                            }
                            else
                            {
                                string directory = Path.GetDirectoryName(path);
                                if (!string.IsNullOrEmpty(directory) && ensured.Add(directory))
                                    Directory.CreateDirectory(directory);
                                // Up to three attempts, sleeping 50 ms after the first IOException
                                // and 100 ms after the second. A third IOException, or any other
                                // exception, propagates.
                                for (int attempt = 0; ; attempt++)
                                {
                                    try
                                    {
                                        File.WriteAllBytes(path, buffer);
                                        break;
                                    }
                                    catch (IOException) when (attempt < 2)
                                    {
                                        Interlocked.Increment(ref retries);
                                        Thread.Sleep(50 * (attempt + 1));
                                    }
                                }
                            }
                            // Counted only after a successful write.
                            Interlocked.Increment(ref writtenFiles);
                            Interlocked.Add(ref writtenBytes, buffer.LongLength);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref activeWriters);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Records only the first failure. The rethrow ends this worker's loop
                        // through the outer catch.
                        Interlocked.CompareExchange(ref failure, ex, null);
                        throw;
                    }
                    finally
                    {
                        // The budget is returned for every dequeued item, written or not, which
                        // wakes blocked producers.
                        Release(buffer.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Interlocked.CompareExchange(ref failure, ex, null);
                // Closes the queue and wakes waiting producers so they see the failure.
                CompleteAdding();
            }
        }

        private void Release(int bytes)
        {
            lock (budgetGate)
            {
                bufferedBytes -= bytes;
                // PulseAll is used because several producers may be waiting on different item
                // lengths.
                Monitor.PulseAll(budgetGate);
            }
        }

        private void CompleteAdding()
        {
            // The Exchange ensures queue.CompleteAdding runs once, even when a worker failure and
            // CompleteAndDrain race. The pulse happens on every call.
            if (Interlocked.Exchange(ref completed, 1) == 0)
                queue.CompleteAdding();
            lock (budgetGate) Monitor.PulseAll(budgetGate);
        }

        private void ThrowIfFailed()
        {
            var ex = Volatile.Read(ref failure);
            if (ex is not null)
                throw new IOException("Direct crop writing failed; segmentation output is incomplete.", ex);
        }

        private void ThrowIfUnavailable()
        {
            ThrowIfFailed();
            if (Volatile.Read(ref completed) != 0)
                throw new InvalidOperationException("The crop writer is complete.");
        }

        /// <summary>
        /// Worker exceptions are caught inside WriteLoop, so waiting on completion does not throw
        /// them. The failure surfaces through the final ThrowIfFailed. After this call, Enqueue
        /// throws.
        /// </summary>
        internal void CompleteAndDrain()
        {
            CompleteAdding();
            completion.GetAwaiter().GetResult();
            clock.Stop();
            ThrowIfFailed();
        }

        public void Dispose()
        {
            // Repeat calls return at once. If draining throws, the queue is still disposed and the
            // exception leaves Dispose.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            try { CompleteAndDrain(); }
            finally { queue.Dispose(); }
        }
    }
}
