/*
 * Stages segmentation crop images in numbered batch folders under a per-run temp root, then moves
 * each finished batch to its destination on background threads using robocopy, rsync, ditto or a
 * managed file move. FlushToNetwork and Enqueue add batches to a pending list guarded by _gate,
 * Worker threads take them in order, and ProcessBatch moves, times and deletes each one, passing
 * the timing to ReportFlush, which tunes the next batch size. The temp root, batch folder, batch
 * number and file count live in Segmentation fields; InitializeTempDir or EnsureInitialized must
 * set them up before a flush, CompleteTempSession resets them, and MarkTempSessionFailed keeps the
 * folder for recovery. The same class also derives short channel abbreviations from wavelength
 * names and, in SegExtractor, drops overlapping segmented objects by union-find clustering.
 */
using CoreImageLoader;
using FIVE;
using FIVE.VelveRia;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DORNEVIA.Seg;

/// <summary>Manages disk flushing with automatic parallelism selection.</summary>
public static class FlushManager
{
    /// <summary>
    /// Bounded hand-off queue with capacity MaxQueued; it is null until Start runs and is replaced
    /// by DrainAndRestart. Enqueue empties it into _pendingBatches straight away, so items rarely
    /// stay in it.
    /// </summary>
    private static BlockingCollection<(string dir, int batchNum, string destDir)>? _q;
    /// <summary>
    /// Thread created together with _q. It runs the same Worker loop as the move workers and clears
    /// this field itself when it finds no pending batch.
    /// </summary>
    private static Thread? _worker;
    /// <summary>
    /// Single lock for the queue, worker list, pending and known batches, error list, tuning state
    /// and the Segmentation temp-session fields written here. It is also the monitor that
    /// FlushToNetwork waits on and that Worker pulses.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Caps the move-worker override in ResolveMoveWorkerCount and, through it, MaxQueued.
    /// </summary>
    private const int MaxStagedBatches = 4;
    /// <summary>
    /// CleanupOrphanedSegDirs skips any seg_ folder that contains this file. MarkTempSessionFailed
    /// writes it.
    /// </summary>
    private const string FailedFlushMarkerFileName = ".seg_flush_failed_do_not_delete";

    /// <summary>
    /// Raised with Interlocked by ProcessBatch and reset with Volatile.Write, so HasFlushErrors can
    /// read it without taking _gate.
    /// </summary>
    private static int _flushErrorCount;

    public static bool HasFlushErrors => Volatile.Read(ref _flushErrorCount) > 0;

    /// <summary>
    /// The error list is copied under _gate so that a worker adding a failure at the same moment
    /// cannot change it mid-copy. The message names the temp root so the retained staged files can
    /// be found.
    /// </summary>
    internal static IOException CreateFlushException()
    {
        lock (_gate)
        {
            return new IOException(
                "One or more crop-image bulk moves failed. Staged files were retained for recovery: " +
                Segmentation._tempRoot, new AggregateException("Crop batch failures", _flushErrors.ToArray()));
        }
    }

    /// <summary>
    /// Idempotent: once a queue exists, later calls return at once. Enqueue calls it so callers
    /// need not.
    /// </summary>
    public static void Start()
    {
        lock (_gate)
        {
            if (_q != null) return;
            _q = new(MaxQueued);
            _worker = new Thread(Worker) { IsBackground = true, Name = "FlushWorker" };
            _worker.Start();
        }
    }

    /// <summary>
    /// Queues a batch without a known file count and hands it straight to the pending list. The
    /// move workers start if they are not already running.
    /// </summary>
    public static void Enqueue(string batchDir, int batchNum, string destDir)
    {
        Start();
        BackgroundWorker? BW = default;
        lock (_gate)
        {
            // TryAdd returns false when the bounded queue is at MaxQueued capacity. In that case
            // the queue is rebuilt and the item is added to the new, empty queue.
            if (!_q!.TryAdd((batchDir, batchNum, destDir)))
            {
                if (Segmentation.BWWorkerRef?.TryGetTarget(out BW) is true)
                    if (BW.CancellationPending == false)
                        Segmentation.ReportProgress(0, "Draining copy queue... This can take several minutes");
                // This thread already holds _gate here; Monitor locks are reentrant, so the lock
                // blocks inside DrainAndRestart do not deadlock.
                DrainAndRestart();
                _q!.Add((batchDir, batchNum, destDir));
            }
            TransferQueued(_q!);
        }
    }

    /// <summary>
    /// Callers hold _gate. Batches added here get expectedFiles 0 and are not recorded in
    /// _knownBatches. Duplicate paths are therefore not detected, and a missing source folder is
    /// logged as noise rather than counted as an error.
    /// </summary>
    private static void TransferQueued(BlockingCollection<(string dir, int batchNum, string destDir)> q)
    {
        while (q.TryTake(out var item))
            _pendingBatches.Add(new FlushBatch(item.dir, item.batchNum, item.destDir, 0));
        if (_pendingBatches.Count > 0) EnsureWorkerRunning();
    }

    /// <summary>
    /// Moves whatever the old queue still holds into the pending list, then replaces the queue and
    /// _worker with new instances. The old thread is not joined here; the pending list, not the
    /// queue, is what the workers consume.
    /// </summary>
    private static void DrainAndRestart()
    {
        BackgroundWorker? BW = default;
        lock (_gate)
        {
            if (_q == null) return;
            var oldQ = _q;
            TransferQueued(oldQ);
            var oldWorker = _worker;
            _q = null;
            _worker = null;
        }


        if (Segmentation.BWWorkerRef?.TryGetTarget(out BW) is true)
            if (BW.CancellationPending == false)
                Segmentation.ReportProgress(0, "Draining copy queue... This can take several minutes...");
        // Times only the replacement step and the progress reports around it, not any file
        // movement.
        var sw = Stopwatch.StartNew();


        lock (_gate)
        {
            _q = new BlockingCollection<(string, int, string)>(MaxQueued);
            _worker = new Thread(Worker) { IsBackground = true, Name = "FlushWorker" };
            _worker.Start();
        }

        if (Segmentation.BWWorkerRef?.TryGetTarget(out BW) is true)
            if (BW.CancellationPending == false)
            {
                var progress = 0;
                Segmentation.ReportProgress(progress, $"Copy queue drained and restarted in {sw.Elapsed.TotalSeconds:F1}s");
            }
    }

    /// <summary>
    /// Returns at once while the current batch folder still exists. Otherwise it starts a fresh
    /// session: it clears pending, known and error state, removes old seg_ folders, creates a new
    /// root and opens batch 0.
    /// </summary>
    public static void InitializeTempDir()
    {
        lock (_gate)
        {
            if (Segmentation._batchDir != null && Directory.Exists(Segmentation._batchDir)) return;

            // Reaching this line means a batch path is set but its folder is gone, so the whole
            // session is rebuilt.
            if (Segmentation._batchDir != null) Trace.WriteLine("[Flush] Resetting stale temp batch pointer: " + Segmentation._batchDir);
            _pendingBatches.Clear();
            _knownBatches.Clear();
            _flushErrors.Clear();
            // Cleanup runs while _tempRoot still names the previous root, so that folder is
            // excluded from deletion.
            CleanupOrphanedSegDirs();

            // The seg_ prefix matches the pattern CleanupOrphanedSegDirs enumerates. The tick
            // count gives each session its own folder name.
            Segmentation._tempRoot = Path.Combine(Path.GetTempPath(), $"seg_{Environment.TickCount64}");
            Directory.CreateDirectory(Segmentation._tempRoot);
            Segmentation._batchNumber = 0;
            Volatile.Write(ref _flushErrorCount, 0);
            StartNewBatchDir();
        }
    }

    /// <summary>Lazily initializes temp storage for crops generated after a save phase completed.</summary>
    public static void EnsureInitialized()
    {
        // Unlocked fast path. InitializeTempDir repeats the same check under _gate, so two racing
        // callers create only one session.
        if (Segmentation._batchDir != null && Directory.Exists(Segmentation._batchDir)) return;
        InitializeTempDir();
    }

    /// <summary>
    /// Every branch sets SupportsParallel to true; only _localDrive changes. For example,
    /// "\\server\share\out" or a mapped drive reporting DriveType.Network gives _localDrive false,
    /// and "D:\out" or a blank destination gives true.
    /// </summary>
    public static void SupportsParallelWrites()
    {
        var dest = Segmentation._destDir;
        if (string.IsNullOrWhiteSpace(dest))
        {
            Segmentation.SupportsParallel = true;
            Segmentation._localDrive = true;
            return;
        }

        if (LooksLikeNetworkPath(dest))
        {
            Segmentation.SupportsParallel = true;
            Segmentation._localDrive = false;
            return;
        }

        // DriveInfo can throw for unusual roots. Those cases are logged and the destination falls
        // through to being treated as local.
        try
        {
            var root = Path.GetPathRoot(dest);
            if (!string.IsNullOrWhiteSpace(root) && new DriveInfo(root).DriveType == DriveType.Network)
            {
                Segmentation.SupportsParallel = true;
                Segmentation._localDrive = false;
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Trace.WriteLine($"[Flush] Could not inspect destination drive type for {dest}: {ex.Message}");
        }

        Segmentation.SupportsParallel = true;
        Segmentation._localDrive = true;
    }

    /// <summary>
    /// Treats UNC-style prefixes (\\ or //) as network on every platform. On macOS it also treats
    /// /Volumes and anything under it as network, whatever device is mounted there.
    /// </summary>
    private static bool LooksLikeNetworkPath(string dest)
    {
        if (dest.StartsWith(@"\\", StringComparison.Ordinal) || dest.StartsWith("//", StringComparison.Ordinal))
            return true;

        if (OperatingSystem.IsMacOS())
        {
            // Backslashes are turned into slashes first, so "\Volumes\Share" matches as well.
            var normalized = dest.Replace('\\', '/');
            return normalized.Equals("/Volumes", StringComparison.Ordinal) || normalized.StartsWith("/Volumes/", StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>Deletes stale segmentation crop folders from prior runs.</summary>
    public static void CleanupOrphanedSegDirs(bool timeCutoff = true)
    {
        try
        {
            var tempParent = Path.GetTempPath();
            var currentTempRoot = Segmentation._tempRoot;
            // Folders created within the last hour are kept when timeCutoff is true, so another
            // session that is still running keeps its staging folder.
            var cutoff = DateTime.Now.AddHours(-1);

            foreach (var dir in Directory.EnumerateDirectories(tempParent, "seg_*"))
                if (!string.Equals(dir, currentTempRoot, StringComparison.OrdinalIgnoreCase)
                && !File.Exists(Path.Combine(dir, FailedFlushMarkerFileName))
                && !(Directory.GetCreationTime(dir) > cutoff & timeCutoff))
                   try { Directory.Delete(dir, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                   { Trace.WriteLine(ex.Message); Trace.WriteLine(ex.StackTrace); }
        }
        catch (Exception ex) { Trace.WriteLine("[Cleanup] Critical failure: " + ex.Message); }
    }

    /// <summary>
    /// Callers hold _gate and must have set _tempRoot. The number is zero-padded to four digits, so
    /// _batchNumber 7 gives batch_0007. The per-batch file count restarts at 0.
    /// </summary>
    public static void StartNewBatchDir()
    {
        Segmentation._batchDir = Path.Combine(Segmentation._tempRoot!, $"batch_{Segmentation._batchNumber:0000}");
        Directory.CreateDirectory(Segmentation._batchDir);
        Segmentation._tempFileCount = 0;
    }

    /// <summary>
    /// Picks a bulk mover per platform and returns its name for progress messages. Windows tries
    /// robocopy then a managed move; macOS tries rsync, ditto, then a managed move; other systems
    /// try rsync then a managed move.
    /// </summary>
    private static string ExternalDirectoryMove(string src, string dest)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                RunRobocopy(src, dest);
                return "robocopy";
            }
            catch (Exception ex) when (CanFallbackFromBulkToolFailure(ex))
            {
                try { ManagedDirectoryMove(src, dest); }
                catch (Exception fallbackEx)
                {
                    // Both failures are kept in the inner exception so ProcessBatch records why
                    // each attempt failed.
                    throw new IOException($"Both robocopy and file move failed: {src} -> {dest}", new AggregateException(ex, fallbackEx));
                }

                Trace.WriteLine($"[Flush] File move recovered after robocopy failed: {ex}");
                return "file move";
            }
        }

        if (OperatingSystem.IsMacOS())
            return TryRsyncOrDittoOrMove(src, dest);

        try
        {
            RunRsync(src, dest);
            return "rsync";
        }
        catch (Exception ex) when (CanFallbackFromBulkToolFailure(ex))
        {
            // Outside Windows, a failure of the managed fallback propagates unwrapped to
            // ProcessBatch.
            ManagedDirectoryMove(src, dest);
            return "file move";
        }
    }

    private static string TryRsyncOrDittoOrMove(string src, string dest)
    {
        try
        {
            RunRsync(src, dest);
            return "rsync";
        }
        catch (Exception ex) when (CanFallbackFromBulkToolFailure(ex))
        {
            if (OperatingSystem.IsMacOS())
            {
                try
                {
                    RunDitto(src, dest);
                    return "ditto";
                }
                catch (Exception dittoEx) when (CanFallbackFromBulkToolFailure(dittoEx)) { }
            }

            ManagedDirectoryMove(src, dest);
            return "file move";
        }
    }

    /// <summary>
    /// Win32Exception is what Process.Start throws when the tool cannot be started, for example
    /// when it is not installed. IOException covers the nonzero exit codes the Run methods throw.
    /// Any other exception type skips the fallback and propagates.
    /// </summary>
    private static bool CanFallbackFromBulkToolFailure(Exception ex) =>
        ex is Win32Exception || ex is FileNotFoundException || ex is IOException || ex is UnauthorizedAccessException;

    /// <summary>
    /// /MOV deletes source files after copying, /E includes subfolders, /R:1 /W:2 allow one retry
    /// after 2 seconds, /COPY:D copies file data only, /MT sets RobocopyThreads copy threads, and
    /// /NP /NFL /NDL trim the log output.
    /// </summary>
    private static void RunRobocopy(string src, string dest)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "robocopy",
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = {
                    src, dest,
                    "/E",
                    "/R:1", "/W:2",
                    "/COPY:D",
                    "/MOV",
                    "/MT:" + RobocopyThreads,
                    "/NP","/NFL","/NDL"
                }
        })!;

        // Both streams are read asynchronously before WaitForExit, so robocopy cannot block on a
        // full output pipe.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        Task.WaitAll(stdout, stderr);

        // robocopy exit codes 0 to 7 report different kinds of success, such as 1 for files
        // copied; 8 and above mean at least one failure.
        if (process.ExitCode >= 8)
            throw new IOException(
                $"robocopy failed with exit code {process.ExitCode}: {src} -> {dest}{Environment.NewLine}{stdout.Result}{Environment.NewLine}{stderr.Result}");
    }

    /// <summary>
    /// With trailing separators, rsync copies the contents of src into dest instead of creating a
    /// src subfolder there. --remove-source-files deletes transferred files but leaves the
    /// directories, which ProcessBatch deletes afterwards; "--" stops option parsing before the
    /// paths.
    /// </summary>
    private static void RunRsync(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "rsync",
            CreateNoWindow = true,
            UseShellExecute = false,
            ArgumentList = { "-a", "--remove-source-files", "--", EnsureTrailingDirectorySeparator(src), EnsureTrailingDirectorySeparator(dest) }
        })!;
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException($"rsync failed with exit code {process.ExitCode}");
    }

    /// <summary>
    /// ditto copies the contents of src into dest and leaves the source in place; ProcessBatch's
    /// later Directory.Delete removes it.
    /// </summary>
    private static void RunDitto(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "ditto",
            CreateNoWindow = true,
            UseShellExecute = false,
            ArgumentList = { src, dest }
        })!;
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException($"ditto failed with exit code {process.ExitCode}");
    }

    /// <summary>
    /// "/tmp/a" becomes "/tmp/a/" on Unix and "C:\a" becomes "C:\a\" on Windows. Blank input comes
    /// back unchanged.
    /// </summary>
    private static string EnsureTrailingDirectorySeparator(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        return Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Creates every subdirectory first so that empty ones also exist at the destination. It then
    /// moves each file to the same relative path, overwriting a file already there; for example
    /// src/x/1.png goes to dest/x/1.png. Source directories remain for the caller to delete.
    /// </summary>
    private static void ManagedDirectoryMove(string src, string dest)
    {
        Directory.CreateDirectory(dest);

        foreach (var dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
        {
            var relativeDir = Path.GetRelativePath(src, dir);
            Directory.CreateDirectory(Path.Combine(dest, relativeDir));
        }

        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var relativeFile = Path.GetRelativePath(src, file);
            var destFile = Path.Combine(dest, relativeFile);
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            File.Move(file, destFile, overwrite: true);
        }
    }

    /// <summary>
    /// Blocks until no move worker or legacy worker is alive. It joins outside the lock because
    /// workers need _gate to exit. It loops because batches added while it joins can start new
    /// workers.
    /// </summary>
    public static void StopAndDrain()
    {
        while (true)
        {
            Thread[] workers;
            lock (_gate) // Snapshot under gate (workers may be replaced while joining).
            {
                _moveWorkers.RemoveAll(thread => !thread.IsAlive);
                // _worker may already be listed in _moveWorkers; this check keeps it from
                // appearing twice in the snapshot.
                workers = _worker == null || _moveWorkers.Contains(_worker)
                    ? _moveWorkers.ToArray()
                    : _moveWorkers.Append(_worker).ToArray();
                if (workers.Length == 0) break;
            }

            foreach (var worker in workers) worker.Join();
        }
    }

    /// <summary>
    /// Writes testFiles files in sequence and then in parallel into a hidden folder under testDir,
    /// and returns true only when the parallel pass finishes faster.
    /// </summary>
    public static bool SupportsParallelIO(string testDir, int testFiles = 8, int fileSizeKB = 256)
    {
        var benchDir = Path.Combine(testDir, $".iobench_{Environment.TickCount64}");
        Directory.CreateDirectory(benchDir);
        try
        {
            // Each file is twice fileSizeKB kibibytes, so the default 256 gives 524,288 bytes per
            // file.
            var data = new byte[fileSizeKB * 1024 * 2];
            Random.Shared.NextBytes(data);

            // Sequential
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < testFiles; i++) File.WriteAllBytes(Path.Combine(benchDir, $"seq_{i}.tmp"), data);
            var seqMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();

            // Parallel
            Parallel.For(0, testFiles,
                i => File.WriteAllBytes(Path.Combine(benchDir, $"par_{i}.tmp"), data));
            var parMs = sw.Elapsed.TotalMilliseconds;

            // For example, Seq=80 ms and Par=50 ms give a speedup of 1.6 and return true; equal
            // times give 1.0 and return false.
            var speedup = seqMs / parMs;
            Trace.WriteLine($"[IOBench] Seq={seqMs:F1}ms, Par={parMs:F1}ms, Speedup={speedup:F2}x");
            return speedup > 1.0;
        }
        finally { try { Directory.Delete(benchDir, recursive: true); } catch { } }
    }

    // ===== DYNAMIC BATCH SIZE TUNING =====
    private const int StartSize = 3500;
    /// <summary>
    /// TryStep clamps every tuned size into 1500 to 5000; tuning starts at StartSize, 3500.
    /// </summary>
    private const int MinBatch = 1500;
    private const int MaxBatch = 5_000;    // Upper bound for the tuned batch size

    /// <summary>
    /// Steps of 500 are tried first; after the first probe that fails to improve, ReportFlush
    /// switches to 250 for the rest of the run.
    /// </summary>
    private const int CoarseStep = 500;
    private const int FineStep = 250;
    private const int SamplesPerProbe = 2;     // Average over multiple flushes before deciding
    private const double OutlierThreshold = 3.0;     // A flush slower than a third of the running average is treated as I/O noise
    private const double ImprovementGate = 0.02;    // Require ≥2% measured gain to accept a new batch size
    private const int StableToLock = 2;           // Consecutive non-improving probes before locking

    /// <summary>
    /// Written under _gate and read lock-free through BatchSize.
    /// </summary>
    static int _batchSize = StartSize;
    /// <summary>
    /// Size that produced _bestFPS; ReportFlush returns to it after each probe that does not
    /// improve.
    /// </summary>
    static int _bestSize = StartSize;
    /// <summary>
    /// Best averaged probe throughput, in files per second.
    /// </summary>
    static double _bestFPS = 0;
    static double _runningAvg = 0;     // Mean over all valid flushes so far (outlier gate)
    static int _runningCount = 0;
    static double _probeAccum = 0;     // Accumulates samples until we have SamplesPerProbe
    static int _probeSamples = 0;
    static int _stableRounds = 0;      // Consecutive probes with no meaningful improvement
    static int _stepSize = CoarseStep; // Current step magnitude — shrinks when coarse direction fails
    static bool _tuningLocked = false; // When true, no more tweaks — just the chosen batch size
    static bool _baselineDone = false; // First probe establishes the reference

    /// <summary>
    /// Volatile read, so callers outside _gate see the latest size written by a worker.
    /// </summary>
    public static int BatchSize => Volatile.Read(ref _batchSize);

    public static bool TuningConverged => Volatile.Read(ref _tuningLocked);

    /// <summary>Records a completed flush and returns the batch size to use next, the best throughput so far and whether tuning has locked.</summary>
    public static (int batchSize, double bestFps, bool converged) ReportFlush(int filesFlushed, double elapsedSeconds)
    {
        // A zero or negative time is replaced by 1 ms so the division below cannot divide by zero.
        if (elapsedSeconds <= 0) elapsedSeconds = 0.001;
        var fps = filesFlushed / elapsedSeconds;

        lock (_gate)
        {
            if (_tuningLocked) return (_batchSize, _bestFPS, true);

            // After two counted flushes, a very slow sample is ignored completely. For example,
            // with an average of 900 files/s, 250 is below 300 and is neither averaged nor probed.
            if (_runningCount >= 2 && fps < _runningAvg / OutlierThreshold)
                return (_batchSize, _bestFPS, false);

            _runningCount++;
            // Incremental mean: with an average of 800 over 1 flush, a new sample of 1000 makes
            // the count 2 and the average 900.
            _runningAvg += (fps - _runningAvg) / _runningCount;
            _probeAccum += fps;
            _probeSamples++;
            if (_probeSamples < SamplesPerProbe) return (_batchSize, _bestFPS, false);

            // Averages the two accumulated samples and clears the accumulator for the next probe.
            var probeFps = _probeAccum / SamplesPerProbe;
            _probeAccum = 0;
            _probeSamples = 0;

            // The first probe only records the reference throughput and moves the size up one
            // coarse step.
            if (!_baselineDone)
            {
                _bestFPS = probeFps;
                _bestSize = _batchSize;
                _baselineDone = true;
                _stepSize = CoarseStep;
                TryStep(1);
                return (_batchSize, _bestFPS, false);
            }

            // The gain must exceed 2%: with a best of 1000 files/s, a probe must be above 1020 to
            // be accepted.
            if (probeFps > _bestFPS * (1 + ImprovementGate))
            {
                _bestFPS = probeFps;
                _bestSize = _batchSize;
                _stableRounds = 0;
                TryStep(1);
            }
            else
            {
                _stableRounds++;
                // Every probe that does not improve first returns to the best size, so the next
                // step is taken from there.
                _batchSize = _bestSize;
                // The first failure while on coarse steps switches to fine steps and restarts the
                // stable count instead of locking.
                if (_stepSize == CoarseStep)
                {
                    _stepSize = FineStep;
                    _stableRounds = 0;
                    TryStep(1);
                }
                else if (_stableRounds >= StableToLock)
                {
                    _batchSize = _bestSize;
                    _tuningLocked = true;
                    Segmentation.ReportProgress(0, $"[Tuner] Locked batch size = {_bestSize} ({_bestFPS:F0} files/s)");
                }
                else
                {
                    // After a single failure on fine steps, the size below the best is tried next.
                    TryStep(-1);
                }
            }

            return (_batchSize, _bestFPS, _tuningLocked);
        }
    }

    /// <summary>
    /// If clamping leaves the size unchanged, for example 5000 plus 500, the attempt counts as a
    /// stable round instead of moving.
    /// </summary>
    private static void TryStep(int direction)
    {
        var next = Math.Clamp(_batchSize + direction * _stepSize, MinBatch, MaxBatch);
        if (next == _batchSize)
        {
            _stableRounds++;
            return;
        }
        _batchSize = next;
    }

    /// <summary>
    /// Returns every tuning field to its initial value under _gate, so the next ReportFlush starts
    /// a new baseline at 3500.
    /// </summary>
    public static void ResetTuning()
    {
        lock (_gate)
        {
            _batchSize = StartSize;
            _bestSize = StartSize;
            _bestFPS = 0;
            _runningAvg = 0;
            _runningCount = 0;
            _probeAccum = 0;
            _probeSamples = 0;
            _stableRounds = 0;
            _stepSize = CoarseStep;
            _tuningLocked = false;
            _baselineDone = false;
        }
    }

    /// <summary>
    /// Colour and spectral words that InferAbbreviation skips when looking for a marker name and
    /// uses only as a later fallback.
    /// </summary>
    private static readonly HashSet<string> ColourTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "RED", "FAR", "NEAR", "IR", "NIR", "INFRARED",
        "GREEN", "BLUE", "CYAN", "YELLOW", "ORANGE",
        "MAGENTA", "VIOLET", "PURPLE", "DEEP", "WHITE", "BLACK"
    };

    /// <summary>
    /// Host species from antibody names; InferAbbreviation uses them only after the marker, name
    /// and colour searches find nothing.
    /// </summary>
    private static readonly HashSet<string> SpeciesTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "MOUSE", "RAT", "RABBIT", "HUMAN", "GOAT", "DONKEY",
        "CHICKEN", "HAMSTER", "BOVINE", "SHEEP", "PORCINE", "HORSE", "MURINE"
    };

    /// <summary>
    /// Built from a copy of ColourTokens plus generic antibody words, so colours are skipped in
    /// both the marker and the name searches.
    /// </summary>
    private static readonly HashSet<string> IgnoredNameTokens = new(ColourTokens, StringComparer.OrdinalIgnoreCase)
    {
        "ANTI", "ANTIBODY", "AB", "IGG", "IGG1", "IGG2", "PRIMARY", "SECONDARY",
        "CLONE", "POLYCLONAL", "MONOCLONAL", "STAIN", "MARKER"
    };

    /// <summary>
    /// A positive integer in FIVE_ROBOCOPY_WORKERS overrides the count, capped at MaxStagedBatches;
    /// for example 10 becomes 4. A missing, invalid or non-positive value gives 2.
    /// </summary>
    private static int ResolveMoveWorkerCount()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("FIVE_ROBOCOPY_WORKERS"), out var overrideCount) &&
            overrideCount > 0)
        {
            return Math.Min(overrideCount, MaxStagedBatches);
        }

        // Fewer concurrent copy processes avoid destination thrash.
        return 2;
    }

    /// <summary>
    /// Declared before MaxQueued, so static initialization computes this value first and MaxQueued
    /// sees the resolved count.
    /// </summary>
    internal static readonly int MoveWorkerCount =
        ResolveMoveWorkerCount();

    /// <summary>
    /// A positive FIVE_ROBOCOPY_THREADS value, capped at 128, otherwise 24; it is passed to
    /// robocopy as /MT.
    /// </summary>
    internal static readonly int RobocopyThreads =
        int.TryParse(Environment.GetEnvironmentVariable("FIVE_ROBOCOPY_THREADS"), out var overrideThreads) && overrideThreads > 0
            ? Math.Min(overrideThreads, 128)
            : 24;

    /// <summary>
    /// Live move-worker threads. Worker removes itself on exit, and EnsureWorkerRunning and
    /// StopAndDrain prune dead entries.
    /// </summary>
    private static readonly
        System.Collections.Generic.List<System.Threading.Thread>
        _moveWorkers = [];
    /// <summary>
    /// FIFO list of batches waiting for a worker; Worker always takes index 0.
    /// </summary>
    private static readonly System.Collections.Generic.List<FlushBatch> _pendingBatches = [];
    /// <summary>
    /// Every batch path submitted by FlushToNetwork in this session, keyed by normalized path. It
    /// is cleared only by InitializeTempDir and CompleteTempSession, so a path is accepted at most
    /// once per session.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, FlushBatch> _knownBatches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Failures gathered by ProcessBatch; CreateFlushException wraps them.
    /// </summary>
    private static readonly System.Collections.Generic.List<Exception> _flushErrors = [];
    // Pending batches allowed before staging waits for a move worker.
    private static readonly int MaxQueued = Math.Max(1, MaxStagedBatches - MoveWorkerCount);

    /// <summary>
    /// Queued is set at construction; ProcessBatch then moves a batch to Claimed, then Moving,
    /// Moved and DeletedAfterMove, or ends it at EmptyDeleted, MissingBeforeMove or Error.
    /// </summary>
    private enum FlushBatchState
    {
        Queued,
        Claimed,
        Moving,
        Moved,
        DeletedAfterMove,
        EmptyDeleted,
        MissingBeforeMove,
        Error
    }

    /// <summary>
    /// One staged folder and what happened to it. The mutable members are written under _gate so
    /// that BatchDetails reads consistent values.
    /// </summary>
    private sealed class FlushBatch
    {
        public FlushBatch(string batchDir, int batchNum, string destDir, int expectedFiles)
        {
            BatchDir = batchDir;
            // Normalized form of BatchDir used as the duplicate-detection key.
            BatchKey = NormalizeBatchDir(batchDir);
            BatchNum = batchNum;
            DestDir = destDir;
            ExpectedFiles = expectedFiles;
            QueuedAt = DateTime.Now;
            QueuedThreadId = Environment.CurrentManagedThreadId;
            State = FlushBatchState.Queued;
        }

        public string BatchDir { get; }
        public string BatchKey { get; }
        public int BatchNum { get; }
        public string DestDir { get; }
        /// <summary>
        /// Segmentation._tempFileCount at flush time, or 0 for batches from Enqueue. A missing
        /// source counts as an error only when this is above 0.
        /// </summary>
        public int ExpectedFiles { get; }
        public DateTime QueuedAt { get; }
        public int QueuedThreadId { get; }
        public DateTime? ClaimedAt { get; set; }
        public int? ClaimedThreadId { get; set; }
        public DateTime? CompletedAt { get; set; }
        public int? CompletedThreadId { get; set; }
        /// <summary>
        /// Number of files found recursively just before the move.
        /// </summary>
        public int FilesSeen { get; set; }
        public FlushBatchState State { get; set; }
        /// <summary>
        /// One-based for display: batch number 0 in folder batch_0000 shows as "Batch #1
        /// (batch_0000)".
        /// </summary>
        public string Label => $"Batch #{BatchNum + 1} ({Path.GetFileName(BatchDir)})";
    }

    /// <summary>
    /// Resolves the full path and strips trailing separators, so "temp/batch_0001/" and
    /// "temp/batch_0001" give the same key. If GetFullPath throws, the raw path is only trimmed.
    /// </summary>
    private static string NormalizeBatchDir(string batchDir)
    {
        if (string.IsNullOrWhiteSpace(batchDir)) return string.Empty;
        try { return Path.GetFullPath(batchDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return batchDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    }

    private static string ThreadText(int? threadId) => threadId?.ToString() ?? "none";

    /// <summary>
    /// Single-line summary of a batch's state, counts and thread ids, used in every log and error
    /// message.
    /// </summary>
    private static string BatchDetails(FlushBatch batch) =>
        $"{batch.Label}: state={batch.State}, expectedFiles={batch.ExpectedFiles}, " +
        $"filesSeen={batch.FilesSeen}, queuedThread={batch.QueuedThreadId}, " +
        $"claimedThread={ThreadText(batch.ClaimedThreadId)}, " +
        $"completedThread={ThreadText(batch.CompletedThreadId)}, source={batch.BatchDir}";

    /// <summary>
    /// Sends the same text to the progress reporter and to Trace.
    /// </summary>
    private static void ReportFlushStatus(string message)
    {
        Segmentation.ReportProgress(0, message);
        Trace.WriteLine(message);
    }

    /// <summary>Queues the current temp batch for the move workers and starts a new batch folder.
    /// Waits while too many batches are pending, unless this is the final flush.</summary>
    public static void FlushToNetwork(string destDir, bool finalFlush = false)
    {
        string? duplicateMessage = null;
        string? problemMessage = null;

        // Only the acquisition/staging phase is backpressured.
        Stopwatch? backpressureWait = null;

        lock (_gate)
        {
            // The folder, number and file count are read together under the lock, so they all
            // describe the same batch.
            var src = Segmentation._batchDir;
            var batchNum = Segmentation._batchNumber;
            var expectedFiles = Segmentation._tempFileCount;

            if (string.IsNullOrWhiteSpace(src))
            {
                problemMessage = "[Flush][PROBLEM] Flush requested before a temp batch folder was initialized. " +
                    "No source batch was queued.";
            }
            else
            {
                // The counter moves and a new folder opens before the duplicate check, so staging
                // continues into a fresh folder even when the old path is rejected.
                Segmentation._batchNumber++;
                StartNewBatchDir();

                var srcKey = NormalizeBatchDir(src);
                if (_knownBatches.TryGetValue(srcKey, out var existing))
                {
                    // A retry or cancellation path may reach flush code twice. Never
                    // submit the same directory path twice; log it so data loss is traceable.
                    duplicateMessage = "[Flush] Duplicate flush request ignored for " + BatchDetails(existing) +
                        ". This batch is already known, so it will not be queued a second time.";
                }
                else
                {
                    var batch = new FlushBatch(src, batchNum, destDir, expectedFiles);
                    _knownBatches.Add(batch.BatchKey, batch);
                    _pendingBatches.Add(batch);
                }
            }

            // Also runs when nothing new was added, so leftover pending batches get a worker.
            if (_pendingBatches.Count > 0) EnsureWorkerRunning();
            // Monitor.Wait releases _gate while waiting. Worker pulses after taking a batch and
            // when it exits, and the loop also ends once no worker is listed, so the wait cannot
            // outlast the workers.
            if (!finalFlush && _pendingBatches.Count >= MaxQueued)
            {
                backpressureWait = Stopwatch.StartNew();
                while (_pendingBatches.Count >= MaxQueued && _moveWorkers.Count > 0)
                    Monitor.Wait(_gate);
            }
        }

        // Messages are reported after the lock is released, so the progress callback does not run
        // while _gate is held.
        if (problemMessage != null) ReportFlushStatus(problemMessage);
        if (duplicateMessage != null) ReportFlushStatus(duplicateMessage);
        // Only waits of at least 100 ms are worth a progress message.
        if (backpressureWait != null && backpressureWait.ElapsedMilliseconds >= 100)
        {
            var waitedSeconds = 0;
            Segmentation.ReportProgress(
                waitedSeconds,
                $"Crop staging waited {backpressureWait.Elapsed.TotalSeconds:F1}s for the robocopy workers ({MoveWorkerCount}).");
        }
    }

    /// <summary>
    /// Claims the batch, handles a missing or empty source, moves it with ExternalDirectoryMove,
    /// feeds the timing to ReportFlush, and deletes the staged folder. Any exception is recorded in
    /// _flushErrors and not rethrown, so one failed batch does not stop the worker loop.
    /// </summary>
    private static void ProcessBatch(FlushBatch batch)
    {
        try
        {
            string? duplicateMessage;
            lock (_gate)
            {
                // A batch already finished in this run is reported and skipped instead of being
                // moved again.
                if (batch.State == FlushBatchState.DeletedAfterMove ||
                    batch.State == FlushBatchState.EmptyDeleted)
                {
                    duplicateMessage = "[Flush] Stale duplicate ignored for " + BatchDetails(batch) +
                        ". The batch had already been handled by this run.";
                    Volatile.Write(ref Segmentation.FlushInProgress, 0);
                }
                else
                {
                    batch.State = FlushBatchState.Claimed;
                    batch.ClaimedAt = DateTime.Now;
                    batch.ClaimedThreadId = Environment.CurrentManagedThreadId;
                    duplicateMessage = null;
                }
            }

            if (duplicateMessage != null)
            {
                ReportFlushStatus(duplicateMessage);
                return;
            }

            if (!Directory.Exists(batch.BatchDir))
            {
                string missingMessage;
                lock (_gate)
                {
                    batch.State = FlushBatchState.MissingBeforeMove;
                    batch.CompletedAt = DateTime.Now;
                    batch.CompletedThreadId = Environment.CurrentManagedThreadId;
                    // A missing folder is an error only if files were expected; a batch with a
                    // count of 0 may never have been written to.
                    if (batch.ExpectedFiles > 0)
                    {
                        Interlocked.Increment(ref _flushErrorCount);
                        missingMessage = "[Flush][PROBLEM] " + BatchDetails(batch) +
                            ". Source is missing before bulk move, and no successful move is recorded for this batch. " +
                            "This is NOT an already-flushed batch.";
                        _flushErrors.Add(new DirectoryNotFoundException(missingMessage));
                    }
                    else
                    {
                        missingMessage = "[Flush] " + BatchDetails(batch) +
                            ". Source is missing, but no files were expected; treating as empty cleanup noise.";
                    }
                }
                ReportFlushStatus(missingMessage);
                Volatile.Write(ref Segmentation.FlushInProgress, 0);
                return;
            }

            // The timing covers creating the destination, counting files and the move, so the
            // throughput below includes all three.
            var sw = Stopwatch.StartNew();
            Directory.CreateDirectory(batch.DestDir);
            // Set to 1 for the duration of the move; every exit path below writes it back to 0.
            Volatile.Write(ref Segmentation.FlushInProgress, 1);

            // Counts files in all subfolders, matching what the movers transfer.
            var fileCount = Directory.GetFiles(batch.BatchDir, "*", SearchOption.AllDirectories).Length;
            lock (_gate) batch.FilesSeen = fileCount;

            // An empty folder is deleted without a move and without a call to ReportFlush, so it
            // does not distort the tuning.
            if (fileCount == 0)
            {
                try { Directory.Delete(batch.BatchDir, recursive: true); }
                catch (DirectoryNotFoundException) { }
                lock (_gate)
                {
                    batch.State = FlushBatchState.EmptyDeleted;
                    batch.CompletedAt = DateTime.Now;
                    batch.CompletedThreadId = Environment.CurrentManagedThreadId;
                }
                Volatile.Write(ref Segmentation.FlushInProgress, 0);
                return;
            }

            lock (_gate) batch.State = FlushBatchState.Moving;
            var moveMethod = ExternalDirectoryMove(batch.BatchDir, batch.DestDir);
            Volatile.Write(ref Segmentation.FlushInProgress, 0);
            sw.Stop();

            lock (_gate)
            {
                batch.State = FlushBatchState.Moved;
                batch.CompletedAt = DateTime.Now;
                batch.CompletedThreadId = Environment.CurrentManagedThreadId;
            }

            var elapsed = sw.Elapsed.TotalSeconds;
            // For example, 3500 files in 2.5 s give 1400 files/s.
            var fps = fileCount / elapsed;
            var (threshold, bestFps, converged) = ReportFlush(fileCount, elapsed);

            // The tuned size becomes the next flush threshold for staging.
            Segmentation.FlushThreshold = threshold;
            var tuningStatus = converged ? "LOCKED" : $"probing→{threshold}";

            Segmentation.ReportProgress(
                0,
                $"Flushed {batch.Label} with {moveMethod}: {fileCount} files " +
                $"in {elapsed:F1}s ({fps:F0} img/s) | " +
                $"best={bestFps:F0} img/s @ {_bestSize} [{tuningStatus}]");

            // Removes whatever the mover left behind: emptied directories after robocopy, rsync or
            // the managed move, and every file after ditto.
            Directory.Delete(batch.BatchDir, recursive: true);
            lock (_gate) batch.State = FlushBatchState.DeletedAfterMove;
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _flushErrorCount);
            lock (_gate)
            {
                _flushErrors.Add(new IOException("Crop flush failed: " + BatchDetails(batch) +
                    ", destination=" + batch.DestDir, ex));
                batch.State = FlushBatchState.Error;
                batch.CompletedAt = DateTime.Now;
                batch.CompletedThreadId = Environment.CurrentManagedThreadId;
            }
            Segmentation.ReportProgress(0, "[Flush][PROBLEM] Error in " + BatchDetails(batch) + ": " + ex.Message);
            Trace.WriteLine($"[Flush] Error: {ex}");
            Volatile.Write(ref Segmentation.FlushInProgress, 0);
        }
    }

    /// <summary>
    /// Workers exit when the queue is empty. This prunes dead workers and starts
    /// new ones up to MoveWorkerCount and the number of pending batches.
    /// </summary>
    private static void EnsureWorkerRunning()
    {
        _moveWorkers.RemoveAll(thread => !thread.IsAlive);

        while (_moveWorkers.Count < MoveWorkerCount && _moveWorkers.Count < _pendingBatches.Count)
        {
            var worker = new Thread(Worker)
            {
                IsBackground = true,
                Name = $"FlushWorker{_moveWorkers.Count + 1}"
            };
            _moveWorkers.Add(worker);
            worker.Start();
        }
    }

    /// <summary>
    /// Takes pending batches in FIFO order and processes each one outside the lock. The thread ends
    /// as soon as the list is empty, and EnsureWorkerRunning starts new workers when more work
    /// arrives.
    /// </summary>
    private static void Worker()
    {
        while (true)
        {
            FlushBatch batch;
            lock (_gate)
            {
                if (_pendingBatches.Count == 0)
                {
                    // The thread removes its own entry before exiting, so FlushToNetwork's count
                    // check sees the worker has gone.
                    _moveWorkers.Remove(Thread.CurrentThread);
                    if (ReferenceEquals(_worker, Thread.CurrentThread))
                        _worker = null;
                    // Wakes any FlushToNetwork waiter so it can see that this worker has left.
                    Monitor.PulseAll(_gate);
                    break;
                }

                // Removing a batch lowers the pending count, so waiters are pulsed to recheck the
                // backpressure limit.
                batch = _pendingBatches[0];
                _pendingBatches.RemoveAt(0);
                Monitor.PulseAll(_gate);
            }
            ProcessBatch(batch);
        }
    }

    /// <summary>Completes the temp session after final Save has established disk ownership.</summary>
    public static void CompleteTempSession()
    {
        lock (_gate)
        {
            _pendingBatches.Clear();
            _knownBatches.Clear();
            _flushErrors.Clear();
            _worker = null;
            _moveWorkers.RemoveAll(thread => !thread.IsAlive);
            Segmentation._tempRoot = null;
            Segmentation._batchDir = null;
            Segmentation._tempFileCount = 0;
            Segmentation._batchNumber = 0;
            Volatile.Write(ref _flushErrorCount, 0);
            Volatile.Write(ref Segmentation.FlushInProgress, 0);
        }
    }

    /// <summary>Leaves the staging folder on disk when Save cannot move queued work to the final server.</summary>
    public static void MarkTempSessionFailed()
    {
        try
        {
            var root = Segmentation._tempRoot;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
            File.WriteAllText(Path.Combine(root, FailedFlushMarkerFileName), "A segmentation flush failed. This temp folder is intentionally retained for recovery." + Environment.NewLine + DateTime.Now.ToString("O") + Environment.NewLine + CreateFlushException().ToString());
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[Flush] Could not write failed-session marker: " + ex.Message);
        }
    }

    /// <summary>
    /// Fills in only blank abbreviations or the placeholders "-" and "WV-", writing each result
    /// back onto the note in the list. Abbreviations that are already set stay unchanged.
    /// </summary>
    public static void SetAbbreviations(ref INCELL_WV_Notes wvNotes)
    {
        for (int i = 0; i < wvNotes.List.Count; ++i)
        {
            var note = wvNotes.List[i]!;
            // Scanner files often serialize missing or default abbreviations as
            // "-" (or the legacy "WV-" fallback). Treat those as absent and
            // consistently derive the label from the configured wavelength name.
            if (!string.IsNullOrWhiteSpace(note.Abbrev) && note.Abbrev.Trim() is not ("-" or "WV-"))
                continue;

            // A positive Index1 is treated as one-based, so Index1 = 3 gives index 2; otherwise
            // the list position is used. The index only matters for the numeric fallback.
            var wavelengthIndex = note.Index1 > 0 ? note.Index1 - 1 : i;
            note.Abbrev = InferAbbreviation(note.QuickName, wavelengthIndex);
        }
    }

    /// <summary>
    /// Tries fixed name rules first; the first match wins. It then picks, in order, a short marker
    /// token, a name token, a colour, or a species, cutting each to five characters. If nothing
    /// matches, it returns the one-based index as text.
    /// </summary>
    public static string InferAbbreviation(string wavelengthName, int wavelengthIndex = -1)
    {
        const int maximumLength = 5;
        var normalized = (wavelengthName ?? string.Empty).Trim().ToUpperInvariant();
        // For example, "Alexa Fluor 647" is normalized to "ALEXA FLUOR 647" and compacts to
        // "ALEXAFLUOR647".
        var compact = Regex.Replace(normalized, "[^A-Z0-9]", string.Empty);

        // Preserve natural biological names without carrying over colour words.
        if (compact.StartsWith("HOE") || compact.StartsWith("SPY650") || compact.StartsWith("DAPI") || compact.Contains("NUCLEUS")) return "H";
        if (compact.StartsWith("H2AX")) return "2AX";
        if (compact.StartsWith("BRIGHT") || compact.StartsWith("TL")) return "B";
        if (compact.StartsWith("MTSOX") || compact.StartsWith("MITOSOX")) return "SXM";
        if (compact.Contains("MITO")) return "M";
        if (compact.StartsWith("TMR")) return "T";
        if (compact.StartsWith("TDP43")) return "P43";
        if (compact.Contains("CELLMASK") || compact.Contains("MEMBRA") || compact.StartsWith("CELL")) return "C";
        if (compact.StartsWith("FITC") || compact.StartsWith("LYSO")) return "L";
        if (compact.Contains("TUBULIN")) return "U";
        // The word-boundary test runs on the uncompacted text, so "ER-Tracker Green" gives "ER"
        // while "Bluer" does not match.
        if (compact == "ER" || Regex.IsMatch(normalized, @"\bER\b")) return "ER";
        if (compact.StartsWith("GOLG")) return "GO";
        if (compact.StartsWith("GFP")) return "GFP";
        if (compact.StartsWith("TRITC")) return "A";

        // Splits on any non-alphanumeric run; "Anti-Mouse A647 Far Red" becomes ANTI, MOUSE, A647,
        // FAR, RED.
        var tokens = Regex.Matches(normalized, "[A-Z0-9]+").Select(match => match.Value).ToArray();

        // Prefer an explicit short marker/isotype (for example BG449 or A647).
        var marker = tokens.FirstOrDefault(token =>
            token.Length <= maximumLength && !IgnoredNameTokens.Contains(token) && !SpeciesTokens.Contains(token));
        if (!string.IsNullOrEmpty(marker)) return marker;

        // Fall back to the most specific non-colour name token.
        var name = tokens.FirstOrDefault(token => !IgnoredNameTokens.Contains(token) && !SpeciesTokens.Contains(token));
        if (!string.IsNullOrEmpty(name)) return name[..Math.Min(maximumLength, name.Length)];

        // Plain colours are preferred over modifiers: "Far Red" gives "RED". A name made only of
        // modifiers, such as "Near Far", falls back to its first colour token, "NEAR".
        var colour = tokens.FirstOrDefault(token =>
            ColourTokens.Contains(token) && token is not ("FAR" or "NEAR" or "DEEP")) ??
            tokens.FirstOrDefault(ColourTokens.Contains);
        if (!string.IsNullOrEmpty(colour)) return colour[..Math.Min(maximumLength, colour.Length)];

        // Only names made entirely of species and ignored words reach here; "Mouse IgG" gives
        // "MOUSE".
        var species = tokens.FirstOrDefault(SpeciesTokens.Contains);
        if (!string.IsNullOrEmpty(species)) return species[..Math.Min(maximumLength, species.Length)];

        // For example, an empty name with index 2 gives "3"; with the default index of -1 it gives
        // "1".
        return (wavelengthIndex >= 0 ? wavelengthIndex + 1 : 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    #region SegmentationObjectMinotroTestDeOverlap
    /// <summary>
    /// Overlap removal for segmented objects and a thin wrapper around threshold extraction, with
    /// union-find helpers shared by the clustering passes.
    /// </summary>
    public static class SegExtractor
    {
        /// <summary>
        /// Negative entries mark roots. The first loop finds the root, and the second points every
        /// node on the path straight at it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int Find(int[] parent, int x)
        {
            int root = x;
            while (parent[root] >= 0) root = parent[root];
            while (parent[x] >= 0) { int next = parent[x]; parent[x] = root; x = next; }
            return root;
        }

        /// <summary>
        /// Links the root whose negated entry is smaller under the other. On equal values, ry goes
        /// under rx and rx's entry grows by one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void Union(int[] parent, int x, int y)
        {
            int rx = Find(parent, x), ry = Find(parent, y);
            if (rx == ry) return;
            int sizeX = -parent[rx], sizeY = -parent[ry];
            if (sizeX < sizeY) parent[rx] = ry;
            else if (sizeX > sizeY) parent[ry] = rx;
            else { parent[ry] = rx; parent[rx] = -(sizeX + 1); }
        }

        /// <summary>
        /// Joins objects whose crop rectangles overlap by at least MaximumFractionOverlap of one
        /// region's area into clusters. It then repeatedly removes, in each cluster, the object
        /// whose removal splits the rest into the most pieces, until no cluster with two or more
        /// members remains.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<SegObject> MinotroTestDeOverlap(
        System.Collections.Generic.IEnumerable<SegObject> filterObjs,
        double MaximumFractionOverlap,
        int RegionWidth,
        int MaxTryInCluster = 12)
        {
            // A List input is used as it is, without copying; any other sequence is materialized
            // once.
            var listObjs = filterObjs as System.Collections.Generic.List<SegObject> ?? filterObjs.ToList();
            int N = listObjs.Count;
            // Zero or one object cannot overlap, so the input comes back unchanged.
            if (N <= 1) return listObjs;

            var rects = new FIVE.Geometry.RectangleF[N];
            for (int i = 0; i < N; i++)
                rects[i] = listObjs[i].CropRect(RegionWidth, 1f, int.MaxValue);

            // Overlap is measured against a full square region, not the smaller rectangle: with
            // RegionWidth 40 the area is 1600, so a 20 x 40 intersection gives 0.5.
            double regionArea = (double)RegionWidth * RegionWidth;

            var adj = new System.Collections.Generic.List<int>[N];
            for (int i = 0; i < N; i++) adj[i] = [];

            // Each thread collects its pairs in a local list; the final delegate merges them into
            // the adjacency lists once per thread.
            System.Threading.Tasks.Parallel.For(
                0,
                N,
                () => new System.Collections.Generic.List<(int A, int B)>(),
            (i, _, localPairs) =>
            {
                for (int j = i + 1; j < N; j++)
                {
                    var inter = FIVE.Geometry.RectangleF.Intersect(rects[i], rects[j]);
                    if (inter.Width * inter.Height / regionArea >= MaximumFractionOverlap) 
                    {
                        localPairs.Add((i, j));
                    }
                }

                return localPairs;
            },
            localPairs =>
            {
                foreach (var (a, b) in localPairs)
                {
                    // Merge delegates from different threads can run at the same time, so each
                    // adjacency list is locked while it is appended to. The order of neighbours
                    // can therefore differ between runs.
                    lock (adj[a])
                    {
                        adj[a].Add(b);
                    }

                    lock (adj[b])
                    {
                        adj[b].Add(a);
                    }
                }
            });

            bool[] removed = new bool[N];

            int[] parent = new int[N];
            int[] rank = new int[N];

            bool madeChanges = true;

            // Each pass rebuilds the clusters from objects not yet removed and removes at most one
            // object per cluster. Any pass that still finds a cluster removes something, so the
            // loop ends once every remaining object is isolated.
            while (madeChanges)
            {
                madeChanges = false;

                // Parent and rank are reset each pass, because removed objects must no longer
                // connect their neighbours.
                for (int i = 0; i < N; i++) { parent[i] = i; rank[i] = 0; }

                for (int i = 0; i < N; i++)
                {
                    if (removed[i]) continue;
                    foreach (int j in adj[i])
                        if (!removed[j]) SegExtractor.UnionByRank(parent, rank, i, j);
                }

                // root and clusterSize are filled only for objects still present; entries for
                // removed objects are ignored below.
                int[] root = new int[N];
                int[] clusterSize = new int[N];
                for (int i = 0; i < N; i++)
                {
                    if (removed[i]) continue;
                    int r = SegExtractor.FindRoot(parent, i);
                    root[i] = r;
                    clusterSize[r]++;
                }

                // Members are appended in ascending index order, and only for clusters of two or
                // more.
                var clusterMembers = new System.Collections.Generic.List<int>[N];
                for (int i = 0; i < N; i++)
                {
                    if (removed[i]) continue;
                    int r = root[i];
                    if (clusterSize[r] <= 1) continue;
                    if (clusterMembers[r] == null) clusterMembers[r] = new System.Collections.Generic.List<int>(clusterSize[r]);
                    clusterMembers[r].Add(i);
                }

                for (int r = 0; r < N; r++)
                {
                    var cluster = clusterMembers[r];
                    if (cluster == null) continue;

                    // For a pair, the member with the higher index is dropped and the lower one
                    // kept.
                    if (cluster.Count == 2)
                    {
                        removed[cluster[1]] = true;
                        madeChanges = true;
                        continue;
                    }

                    var candidates = cluster;
                    // For clusters larger than MaxTryInCluster, a random subset of candidates is
                    // tried, so the result can vary between runs.
                    if (cluster.Count > MaxTryInCluster)
                    {
                        var rng = new System.Random();
                        candidates = cluster.OrderBy(_ => rng.Next()).Take(MaxTryInCluster).ToList();
                    }

                    int bestRemaining = int.MinValue;
                    int bestRemove = -1;

                    // In a star where C overlaps L1, L2 and L3, removing C leaves 3 components and
                    // removing a leaf leaves 1, so C is removed. On a tie, the earlier candidate
                    // wins.
                    foreach (int candidate in candidates)
                    {
                        int remaining = MinotroTestDeOverlapCountComponentsWithout(cluster, candidate, adj, removed);
                        if (remaining > bestRemaining)
                        {
                            bestRemaining = remaining;
                            bestRemove = candidate;
                        }
                    }

                    if (bestRemove >= 0)
                    {
                        removed[bestRemove] = true;
                        madeChanges = true;
                    }
                }
            }

            // Evaluated lazily over the removed flags; each enumeration filters listObjs again.
            return listObjs.Where((_, i) => !removed[i]);
        }

        /// <summary>
        /// Counts connected components among the cluster members other than exclude, using only
        /// edges to members that are not removed. The result measures how much removing exclude
        /// breaks the cluster apart.
        /// </summary>
        private static int MinotroTestDeOverlapCountComponentsWithout(
        System.Collections.Generic.List<int> cluster,
        int exclude,
        System.Collections.Generic.List<int>[] adj,
        bool[] removed)
        {
            int clusterCount = cluster.Count;

            // Clusters of up to 128 members use stack memory for the three work arrays; larger
            // ones fall back to heap arrays.
            Span<int> vertices = clusterCount <= 128 ? stackalloc int[clusterCount] : new int[clusterCount];
            Span<int> parent = clusterCount <= 128 ? stackalloc int[clusterCount] : new int[clusterCount];
            Span<int> localRank = clusterCount <= 128 ? stackalloc int[clusterCount] : new int[clusterCount];

            int vertexCount = 0;
            for (int i = 0; i < clusterCount; i++)
            {
                if (cluster[i] == exclude) continue;
                vertices[vertexCount] = cluster[i];
                parent[vertexCount] = vertexCount;
                localRank[vertexCount] = 0;
                vertexCount++;
            }

            int n = vertexCount;

            for (int i = 0; i < n; i++)
            {
                int objectIdx = vertices[i];
                foreach (int neighbor in adj[objectIdx])
                {
                    if (neighbor == exclude || removed[neighbor]) continue;

                    int neighborIdx = -1;
                    // The neighbour's local index is found by a linear scan; a neighbour outside
                    // this cluster is skipped.
                    for (int j = 0; j < n; j++)
                    {
                        if (vertices[j] == neighbor) { neighborIdx = j; break; }
                    }
                    if (neighborIdx < 0) continue;

                    int rootA = i, rootB = neighborIdx;
                    // Path halving while finding roots, the same technique as FindRoot but on the
                    // local spans.
                    while (parent[rootA] != rootA) { parent[rootA] = parent[parent[rootA]]; rootA = parent[rootA]; }
                    while (parent[rootB] != rootB) { parent[rootB] = parent[parent[rootB]]; rootB = parent[rootB]; }

                    if (rootA != rootB)
                    {
                        if (localRank[rootA] < localRank[rootB]) { int t = rootA; rootA = rootB; rootB = t; }
                        parent[rootB] = rootA;
                        if (localRank[rootA] == localRank[rootB]) localRank[rootA]++;
                    }
                }
            }

            // A node that is its own parent is a root, and each root is one component.
            int components = 0;
            for (int i = 0; i < n; i++)
            {
                int root = i;
                while (parent[root] != root) root = parent[root];
                if (root == i) components++;
            }
            return components;
        }

        public static System.Threading.ThreadLocal<System.Random> Rand = new(); // Per-thread random number generator.

        /// <summary>
        /// Hands the threshold table and image size to ThreshImage.Extract and returns its object
        /// collection.
        /// </summary>
        public static SegObjects ExtractParallel(ThreshImage thresh, FIVE.VelveRia.XDCE_Image? xI = null, float shorterDimMinSize = 1.0f)
        {
            return ThreshImage.Extract(thresh.ThreshTable, thresh.Width, thresh.Height, xI, shorterDimMinSize);
        }

        #region union-find

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int FindRoot(int[] parent, int x)
        {
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void UnionByRank(int[] parent, int[] rank, int a, int b)
        {
            a = FindRoot(parent, a);
            b = FindRoot(parent, b);
            if (a == b) return;

            if (rank[a] < rank[b]) { int temp = b; b = a; a = temp; }

            parent[b] = a;

            if (rank[a] == rank[b]) rank[a]++;
        }

        #endregion
    }

    #endregion
}
