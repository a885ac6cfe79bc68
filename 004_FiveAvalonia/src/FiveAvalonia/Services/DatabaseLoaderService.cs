/*
 * Loads or rebuilds the image-source database for a chosen folder. DatabaseLoaderService checks
 * and normalizes the folder path, then either loads an existing database on a thread-pool task or
 * hands a refresh to DatabaseRefreshWorker. The worker starts a child process with ChildCommand as
 * the first argument, which TryRunChild recognizes on the child side. The child scans the folder,
 * saves a snapshot to a temporary file, checks that it loads, optionally publishes it into the
 * folder, and writes prefixed progress lines to standard output. The parent reads those lines,
 * enforces a no-progress and an absolute timeout, and kills the child tree on timeout,
 * cancellation or error. It then loads the snapshot and deletes it, while the child kills itself
 * if the parent process exits.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using FIVE.VelveRia;
using DORNEVIA;

namespace FiveAvalonia.Services;

public sealed class DatabaseLoaderService
{
    /// <summary>
    /// Options for every isolated refresh; the public constructor uses defaults, while the internal
    /// one lets callers change timeouts, environment and publishing.
    /// </summary>
    private readonly DatabaseRefreshProcessOptions _refreshOptions;

    public DatabaseLoaderService() : this(new DatabaseRefreshProcessOptions())
    {
    }

    internal DatabaseLoaderService(DatabaseRefreshProcessOptions refreshOptions)
    {
        _refreshOptions = refreshOptions ?? throw new ArgumentNullException(nameof(refreshOptions));
    }

    /// <summary>
    /// Bad input comes back as a result with a message, not as an exception. For example, null
    /// settings give "Settings are missing.", and a folder of "   " trims to "" and gives "Folder
    /// path is empty.".
    /// </summary>
    public async Task<DatabaseLoadResult> RefreshAsync(
        Store_Validation_Parameters settings,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (settings == null)
            return new DatabaseLoadResult(null, "", "Settings are missing.");

        string basePath = settings.HCS_Image_SourceFolder?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(basePath))
            return new DatabaseLoadResult(null, basePath, "Folder path is empty.");

        // Normalizing before the existence probes means the probes and the child worker see the
        // same path; for example "C:data" becomes "C:\data" on Windows.
        string normalizedBasePath = NormalizeTraversalRoot(basePath);

        // The file check runs first so that a path naming a file gets its own message rather than
        // "not found".
        if (await BoundedFileSystem.FileExistsAsync(normalizedBasePath, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
            return new DatabaseLoadResult(null, normalizedBasePath, "Path is a file, not a folder.");

        if (!await BoundedFileSystem.DirectoryExistsAsync(normalizedBasePath, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
        {
            return new DatabaseLoadResult(
                null, normalizedBasePath, "Folder path was not found: " + normalizedBasePath);
        }

        progress?.Report("Starting isolated database refresh...");
        return await DatabaseRefreshWorker.RunIsolatedAsync(
                normalizedBasePath,
                settings.SearchPattern ?? "",
                progress,
                _refreshOptions,
                cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads an existing database without scanning the folder, using the same path checks as
    /// RefreshAsync but on a raw path string.
    /// </summary>
    public async Task<DatabaseLoadResult> LoadAsync(
        string basePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(basePath))
            return new DatabaseLoadResult(null, basePath ?? "", "Folder path is empty.");

        string normalizedBasePath = NormalizeTraversalRoot(basePath);

        if (await BoundedFileSystem.FileExistsAsync(normalizedBasePath, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
            return new DatabaseLoadResult(null, normalizedBasePath, "Path is a file, not a folder.");

        if (!await BoundedFileSystem.DirectoryExistsAsync(normalizedBasePath, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
        {
            return new DatabaseLoadResult(
                null, normalizedBasePath, "Folder path was not found: " + normalizedBasePath);
        }

        // Cancellation is observed only before loading starts; once Load_From_BasePath runs, it
        // finishes, and any exception it throws becomes the result's message.
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                INCELL_DB? date = INCELL_DB.Load_From_BasePath(normalizedBasePath);
                if (date == null)
                {
                    // A null database with no RecentError is read as "no database file yet", which
                    // points the user to Refresh.
                    string message = string.IsNullOrEmpty(INCELL_DB.RecentError)
                        ? "No " + INCELL_DB.DefaultDBXMLName + " found under the selected folder. Run Refresh to create it."
                        : INCELL_DB.RecentError;
                    return new DatabaseLoadResult(null, normalizedBasePath, message);
                }

                return new DatabaseLoadResult(date, normalizedBasePath, null);
            }
            catch (Exception ex)
            {
                return new DatabaseLoadResult(null, normalizedBasePath, ex.Message);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims the path and fixes its separators by kind. For example, "D:" becomes "D:\" and
    /// "D:images" becomes "D:\images" on Windows, while "D:/images" and other relative paths come
    /// back only trimmed.
    /// </summary>
    public static string NormalizeTraversalRoot(string basePath)
    {
        basePath = basePath.Trim();
        // UNC roots are checked before the single-slash case because "//server/share" also starts
        // with "/"; on Unix both separator chars are '/', so this Replace changes nothing there.
        if (basePath.StartsWith(@"\\", StringComparison.Ordinal) ||
            basePath.StartsWith("//", StringComparison.Ordinal))
        {
            return basePath.Replace(
                Path.AltDirectorySeparatorChar,
                Path.DirectorySeparatorChar);
        }

        if (basePath.StartsWith("/", StringComparison.Ordinal))
            return basePath.Replace('\\', '/');

        // A drive code without a separator is drive-relative on Windows. Treat
        // the FIVE root policy as drive-rooted before creating any search
        // token from it.
        if (basePath.Length >= 2 && basePath[1] == ':' && char.IsLetter(basePath[0]))
        {
            // A bare drive such as "C:" gets a separator appended so that it names the drive root.
            if (basePath.Length == 2)
                return basePath + Path.DirectorySeparatorChar;

            if (basePath[2] is not '\\' and not '/')
                basePath = basePath.Insert(2, Path.DirectorySeparatorChar.ToString());
        }

        return basePath;
    }
}

internal sealed class DatabaseRefreshProcessOptions
{
    /// <summary>
    /// Longest gap allowed between progress lines before the parent kills the child; by default 30
    /// seconds.
    /// </summary>
    public TimeSpan NoProgressTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Cap on total run time no matter how much progress arrives; 100 minutes by default, shown in
    /// messages as "100-minute limit".
    /// </summary>
    public TimeSpan AbsoluteTimeout { get; init; } = TimeSpan.FromMinutes(100);
    /// <summary>
    /// How often the parent wakes to check the timeouts; all three TimeSpans must be positive or
    /// RunIsolatedAsync throws.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Null means the child watches the current process.
    /// </summary>
    public int? ParentProcessId { get; init; }
    /// <summary>
    /// False passes "scan-only", so the child builds and checks the snapshot but does not write it
    /// into the folder.
    /// </summary>
    public bool PublishDatabase { get; init; } = true;
    /// <summary>
    /// Receives the child's process id right after it starts.
    /// </summary>
    public Action<int>? WorkerStarted { get; init; }

    /// <summary>
    /// Keys compare case-insensitively; the entries are copied into the child's environment after
    /// the start info is built, so they override inherited values.
    /// </summary>
    public Dictionary<string, string> ChildEnvironmentVariables { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}

internal static class DatabaseRefreshWorker
{
    /// <summary>
    /// Marks a child invocation; TryRunChild matches it case-insensitively.
    /// </summary>
    public const string ChildCommand = "--fiveavalonia-database-refresh";
    /// <summary>
    /// When set to "1" in the child, the child sleeps forever after its first progress line, which
    /// lets the no-progress timeout path run.
    /// </summary>
    internal const string TestHangEnvironmentVariable =
        "FIVEAVALONIA_TEST_DATABASE_REFRESH_HANG";

    /// <summary>
    /// Progress lines have the form prefix, percent, tab, message; the parent ignores stdout lines
    /// without this prefix.
    /// </summary>
    private const string ProgressPrefix = "FIVE_DB_PROGRESS\t";
    /// <summary>
    /// Keeps progress lines whole when WriteProgress is called from both the BackgroundWorker's
    /// progress events and the child's main thread.
    /// </summary>
    private static readonly object ConsoleWriteLock = new();

    /// <summary>
    /// Returns false unless args holds at least five entries starting with ChildCommand. Otherwise
    /// it runs the child and sets exitCode: 0 on success, 2 for bad arguments, 3 for a failed scan
    /// or save.
    /// </summary>
    public static bool TryRunChild(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args == null || args.Length < 5 || !args[0].Equals(ChildCommand, StringComparison.OrdinalIgnoreCase))
            return false;

        exitCode = RunChild(args);
        return true;
    }

    public static async Task<DatabaseLoadResult> RunIsolatedAsync(
        string basePath,
        string searchPattern,
        IProgress<string>? progress,
        DatabaseRefreshProcessOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateTimeout(options.NoProgressTimeout, nameof(options.NoProgressTimeout));
        ValidateTimeout(options.AbsoluteTimeout, nameof(options.AbsoluteTimeout));
        ValidateTimeout(options.PollInterval, nameof(options.PollInterval));

        // A unique temporary file per refresh; the finally block deletes it whatever the outcome.
        string localResultPath = Path.Combine(
            Path.GetTempPath(),
            "FiveAvaloniaDatabaseRefresh_" + Guid.NewGuid().ToString("N") + ".db");

        // The argument order is what RunChild reads: [1] parent id, [2] base path, [3] pattern,
        // [4] result path, [5] mode.
        var arguments = new List<string>
        {
            ChildCommand,
            (options.ParentProcessId ?? Environment.ProcessId).ToString(),
            basePath,
            searchPattern ?? "",
            localResultPath,
            options.PublishDatabase ? "publish" : "scan-only"
        };

        ProcessStartInfo? startInfo = PathProbe.CreateChildStartInfo(arguments);
        if (startInfo == null)
        {
            return new DatabaseLoadResult(
                null,
                basePath,
                "Could not locate the FiveAvalonia database refresh worker.");
        }

        // Stdout carries progress lines, and stderr is kept as failure detail.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        foreach (KeyValuePair<string, string> variable in options.ChildEnvironmentVariables)
            startInfo.Environment[variable.Key] = variable.Value;

        using var process = new Process { StartInfo = startInfo };
        // lastProgressAt is written from the reader task and read here, so it is accessed through
        // Interlocked for atomic 64-bit access.
        long startedAt = Stopwatch.GetTimestamp();
        long lastProgressAt = startedAt;
        string? timeoutMessage = null;

        try
        {
            if (!process.Start())
            {
                return new DatabaseLoadResult(
                    null,
                    basePath,
                    "Could not start the database refresh worker.");
            }

            options.WorkerStarted?.Invoke(process.Id);
            progress?.Report($"Database refresh worker started (process {process.Id}).");

            // Both pipes are drained at the same time, so the child never blocks on a full pipe,
            // and every progress line resets the no-progress clock.
            Task outputTask = ReadProgressAsync(
                process.StandardOutput,
                message =>
                {
                    Interlocked.Exchange(ref lastProgressAt, Stopwatch.GetTimestamp());
                    progress?.Report(message);
                });
            // These tasks ignore the caller's token; on cancellation the process is killed
            // instead.
            Task<string> errorTask = process.StandardError.ReadToEndAsync(CancellationToken.None);
            Task exitTask = process.WaitForExitAsync(CancellationToken.None);

            // Task.Delay with the token completes as canceled without WhenAny throwing, so
            // ThrowIfCancellationRequested is what raises the cancellation. For example, with a
            // 30-second limit and the last line at 10 s, the check at 40.1 s stops "after 30
            // seconds without progress". The no-progress check wins if both limits have passed.
            while (!exitTask.IsCompleted)
            {
                await Task.WhenAny(exitTask, Task.Delay(options.PollInterval, cancellationToken))
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (exitTask.IsCompleted)
                    break;

                long now = Stopwatch.GetTimestamp();
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startedAt, now);
                TimeSpan sinceProgress = Stopwatch.GetElapsedTime(
                    Interlocked.Read(ref lastProgressAt),
                    now);
                if (sinceProgress >= options.NoProgressTimeout)
                {
                    timeoutMessage =
                        $"Database refresh stopped after {sinceProgress.TotalSeconds:0} seconds without progress.";
                    break;
                }

                if (elapsed >= options.AbsoluteTimeout)
                {
                    timeoutMessage =
                        $"Database refresh stopped after reaching the {options.AbsoluteTimeout.TotalMinutes:0.#}-minute limit.";
                    break;
                }
            }

            if (timeoutMessage != null)
            {
                // The existing exitTask is reused so the wait after the kill watches the same
                // exit.
                KillProcessTree(process);
                await WaitAfterKillAsync(process, exitTask).ConfigureAwait(false);
            }
            else
            {
                await exitTask.ConfigureAwait(false);
            }

            // Do not let a grandchild process inheriting the pipe handles keep
            // the parent application alive after its worker has gone.
            await AwaitPipeCompletionAsync(outputTask).ConfigureAwait(false);
            // errorText is "" if stderr does not end within a second.
            string errorText = await AwaitErrorCompletionAsync(errorTask).ConfigureAwait(false);

            // A timeout result is returned only after the pipes have had their chance to finish.
            if (timeoutMessage != null)
                return new DatabaseLoadResult(null, basePath, timeoutMessage);

            if (process.ExitCode != 0)
            {
                // Stderr text is preferred; without it the message is, for example, "Database
                // refresh failed: worker exit code 3".
                string detail = string.IsNullOrWhiteSpace(errorText)
                    ? $"worker exit code {process.ExitCode}"
                    : errorText.Trim();
                return new DatabaseLoadResult(
                    null,
                    basePath,
                    "Database refresh failed: " + detail);
            }

            if (!File.Exists(localResultPath))
            {
                return new DatabaseLoadResult(
                    null,
                    basePath,
                    "Database refresh worker returned no database.");
            }

            // The snapshot is tied back to the parent's basePath; a load failure here falls to the
            // general catch and becomes a failure result.
            INCELL_DB loaded = INCELL_DB.Load(localResultPath);
            loaded.ReAssociateAfterLoad(basePath);
            TimeSpan duration = Stopwatch.GetElapsedTime(startedAt);
            progress?.Report($"Database refresh worker completed in {duration.TotalSeconds:0.0} seconds.");
            return new DatabaseLoadResult(loaded, basePath, null);
        }
        catch (OperationCanceledException)
        {
            // Kills the child and waits for it before rethrowing, so the caller gets the
            // cancellation rather than a result.
            KillProcessTree(process);
            await WaitAfterKillAsync(process).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            KillProcessTree(process);
            await WaitAfterKillAsync(process).ConfigureAwait(false);
            return new DatabaseLoadResult(
                null,
                basePath,
                "Database refresh failed: " + ex.Message);
        }
        finally
        {
            // The snapshot is already loaded in memory or unneeded, so the temporary file is
            // always removed.
            TryDelete(localResultPath);
        }
    }

    private static int RunChild(string[] args)
    {
        // The parent id must be a positive integer; otherwise the worker exits with code 2 before
        // doing any work.
        if (!int.TryParse(args[1], out int parentProcessId) || parentProcessId <= 0)
        {
            Console.Error.WriteLine("The database refresh worker received an invalid parent process id.");
            return 2;
        }

        string basePath = args[2];
        string searchPattern = args[3];
        string resultPath = args[4];
        // Mode is optional and defaults to "publish"; any other value than the two accepted ones
        // exits with code 2.
        string mode = args.Length >= 6 ? args[5] : "publish";
        if (!mode.Equals("publish", StringComparison.OrdinalIgnoreCase) &&
            !mode.Equals("scan-only", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("The database refresh worker received an invalid mode.");
            return 2;
        }

        // Started before any work so that a parent exit during the scan ends this child as well.
        StartParentExitMonitor(parentProcessId);

        try
        {
            WriteProgress(0, "Database refresh worker is ready.");
            if (Environment.GetEnvironmentVariable(TestHangEnvironmentVariable) == "1")
                Thread.Sleep(Timeout.Infinite);

            // Starts from an empty database for the folder, not the existing file.
            var database = new INCELL_DB { BasePath = basePath };
            ScanDatabase(database, searchPattern);

            WriteProgress(100, "Serializing refreshed database locally...");
            string? resultDirectory = Path.GetDirectoryName(resultPath);
            if (!string.IsNullOrWhiteSpace(resultDirectory))
                Directory.CreateDirectory(resultDirectory);
            // A failed save ends with exit code 3 and the exception text on stderr.
            if (!database.Save(resultPath))
                throw new IOException("The refreshed database could not be serialized.");

            // Prove the worker's completed local snapshot can be read before
            // either publishing it or reporting success to the parent.
            INCELL_DB.Load(resultPath);

            if (mode.Equals("publish", StringComparison.OrdinalIgnoreCase))
            {
                PublishDatabase(basePath, resultPath);
                WriteProgress(100, "Database refresh completed and was saved.");
            }
            else
            {
                WriteProgress(100, "Database scan completed without publishing.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception text goes to stderr, which the parent shows as the failure
            // detail.
            Console.Error.WriteLine(ex.ToString());
            return 3;
        }
    }

    /// <summary>
    /// Runs the refresh on a BackgroundWorker so its progress reports become progress lines. The
    /// calling thread blocks until completion, and an exception from DoWork arrives through e.Error
    /// and is rethrown wrapped.
    /// </summary>
    private static void ScanDatabase(INCELL_DB database, string searchPattern)
    {
        using var worker = new BackgroundWorker { WorkerReportsProgress = true };
        using var completed = new ManualResetEventSlim(false);
        Exception? failure = null;
        worker.DoWork += (_, _) => database.Refresh(worker, searchPattern, false);
        worker.ProgressChanged += (_, e) =>
            WriteProgress(e.ProgressPercentage, e.UserState?.ToString() ?? "Scanning image source folder...");
        worker.RunWorkerCompleted += (_, e) =>
        {
            // failure is set before the event is signalled, so the read after Wait sees it.
            failure = e.Error;
            completed.Set();
        };

        worker.RunWorkerAsync();
        completed.Wait();
        if (failure != null)
            throw new InvalidOperationException("Database traversal failed.", failure);
    }

    /// <summary>
    /// Copies the snapshot to a uniquely named temporary file beside the target and checks that it
    /// loads. Only then does it move it over the existing database file, so that file is replaced
    /// only by a copy that passed the load check. If the move does not happen, the finally block
    /// removes the temporary copy.
    /// </summary>
    private static void PublishDatabase(string basePath, string localResultPath)
    {
        string destinationPath = Path.Combine(basePath, INCELL_DB.DefaultDBXMLName);
        string publicationPath = destinationPath + ".refresh-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            WriteProgress(100, "Publishing refreshed database...");
            File.Copy(localResultPath, publicationPath, overwrite: false);
            INCELL_DB.Load(publicationPath);
            File.Move(publicationPath, destinationPath, overwrite: true);
        }
        finally
        {
            TryDelete(publicationPath);
        }
    }

    /// <summary>
    /// Reads until the stream ends. For "FIVE_DB_PROGRESS\t42\tScanning", the tab after "42" is
    /// found and "Scanning" is reported. With no second tab, or nothing after it, a generic message
    /// is reported instead, and the percent is never used.
    /// </summary>
    private static async Task ReadProgressAsync(StreamReader reader, Action<string> report)
    {
        while (true)
        {
            string? line = await reader.ReadLineAsync(CancellationToken.None).ConfigureAwait(false);
            if (line == null)
                break;
            if (!line.StartsWith(ProgressPrefix, StringComparison.Ordinal))
                continue;

            int tabIndex = line.IndexOf('\t', ProgressPrefix.Length);
            string message = tabIndex >= 0 && tabIndex + 1 < line.Length
                ? line[(tabIndex + 1)..]
                : "Database refresh is active.";
            report(message);
        }
    }

    private static void WriteProgress(int percent, string message)
    {
        // Replacing CR, LF and tab keeps each message on one line and keeps the second tab as the
        // only separator; the percent is clamped, so 150 becomes 100.
        string safeMessage = (message ?? "")
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\t', ' ');
        lock (ConsoleWriteLock)
        {
            Console.Out.WriteLine($"{ProgressPrefix}{Math.Clamp(percent, 0, 100)}\t{safeMessage}");
            // Flushing lets the parent see each line at once, which the no-progress timeout
            // depends on.
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// A background thread, so it never keeps the child alive by itself. It blocks until the parent
    /// exits, then kills this process tree, and uses FailFast if the kill itself throws.
    /// </summary>
    private static void StartParentExitMonitor(int parentProcessId)
    {
        var monitor = new Thread(() =>
        {
            try
            {
                // If the parent is already gone, this lookup throws, and the thread goes straight
                // to the kill.
                using var parent = Process.GetProcessById(parentProcessId);
                parent.WaitForExit();
            }
            catch
            {
                // A race with exit is sufficient: fall through and terminate
                // this child tree just as if the exit notification had arrived.
            }

            try
            {
                using var current = Process.GetCurrentProcess();
                current.Kill(entireProcessTree: true);
            }
            catch
            {
                Environment.FailFast("The FiveAvalonia database refresh parent exited.");
            }
        })
        {
            IsBackground = true,
            Name = "FiveAvalonia database refresh parent monitor"
        };
        monitor.Start();
    }

    /// <summary>
    /// Errors are ignored because the process can exit between the HasExited check and the kill.
    /// </summary>
    private static void KillProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Waits up to five seconds for exit, then retries the kill and waits one more second; it never
    /// throws.
    /// </summary>
    private static async Task WaitAfterKillAsync(Process process, Task? exitTask = null)
    {
        try
        {
            exitTask ??= process.WaitForExitAsync(CancellationToken.None);
            await exitTask.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch
        {
            KillProcessTree(process);
            try
            {
                await process.WaitForExitAsync(CancellationToken.None)
                    .WaitAsync(TimeSpan.FromSeconds(1))
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Gives the reader one second, so a leftover pipe holder cannot hold up the result; errors are
    /// ignored.
    /// </summary>
    private static async Task AwaitPipeCompletionAsync(Task task)
    {
        try
        {
            await task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns "" when stderr does not finish within a second or reading it fails.
    /// </summary>
    private static async Task<string> AwaitErrorCompletionAsync(Task<string> task)
    {
        try
        {
            return await task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Best-effort removal; a failure leaves the file in place.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Zero or negative values throw, naming the option, before any process is started.
    /// </summary>
    private static void ValidateTimeout(TimeSpan value, string name)
    {
        if (value <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(name, "Timeouts must be positive.");
    }
}
