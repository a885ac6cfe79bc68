/*
 * Collects diagnostic text for exceptions and keeps it in three places: Trace output, a
 * size-limited trace log file, and a per-session JSON Lines log that is written to the temp folder
 * and can be uploaded to an Azure Files directory. LogException formats each exception and its
 * causes through LogLine, which sends each line to Trace and also adds it to a StringBuilder. When
 * InitPersistentTraceLog has run, a trace listener batches those lines into recent-trace.log under
 * a named mutex, and GetRecentExceptionTraceForReport later reads them back and groups recent
 * exceptions. The finished text goes to ExceptionUpload.Record, which drops long runs of identical
 * exceptions, appends a JSON line, rewrites the local session file and starts a background upload
 * when a usable SAS URL has been loaded through InitExceptionUploadFromConfig. The two nested
 * classes each guard their own state with their own lock object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;

namespace CoreImageLoader
{
    /// <summary>
    /// Static entry point: the small public members forward to the two nested classes, and the
    /// LogException overloads build the text that both nested classes consume.
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// Holds 0 until InitGlobalExceptionHandlers first runs and 1 afterwards. It is swapped
        /// with Interlocked so the handlers are attached once, even under concurrent calls.
        /// </summary>
        private static int _globalHandlersInitialized;
        private static string _logFilePath;

        /// <summary>
        /// Causes are printed at levels 1 through 32. A child reached at depth 33 or deeper is
        /// replaced by an "omitted" line, which bounds both recursion and output.
        /// </summary>
        private const int MaxCauseDepth = 32;   // guard against pathological nesting

        /// <summary>
        /// Computed on first read as exceptions.log in the user temp folder, then cached.
        /// </summary>
        public static string LogFilePath => _logFilePath ??= Path.Combine(Path.GetTempPath(), "exceptions.log");

        /// <summary>
        /// RecentTraceLog.Initialize ignores every call after the first, so the app name from the
        /// first call picks the trace folder. Lines traced before this call are not persisted.
        /// </summary>
        public static void InitPersistentTraceLog(string appName = "SYMERIXTools")
        {
            RecentTraceLog.Initialize(appName);
        }

        /// <summary>
        /// Can be called again. The session is reset when the resolved application name changes.
        /// Until a usable URL is loaded, records go only to the local session file.
        /// </summary>
        public static void InitExceptionUploadFromConfig(string configPath = null, string appName = "SYMERIXTools")
        {
            ExceptionUpload.ConfigureFromConfig(configPath, appName);
        }

        public static bool ExceptionUploadConfigured => ExceptionUpload.IsConfigured;

        public static string ExceptionUploadTarget => ExceptionUpload.TargetWithoutSecret;

        /// <summary>
        /// Temp-folder path of this session's JSON Lines file. It changes when a different app name
        /// is configured.
        /// </summary>
        public static string ExceptionUploadLocalPath => ExceptionUpload.LocalSessionPath;

        /// <summary>
        /// Reflects only the latest outcome: each new record sets it to false until that record's
        /// upload completes.
        /// </summary>
        public static bool ExceptionUploadLastRemoteWriteSucceeded => ExceptionUpload.LastRemoteWriteSucceeded;

        public static string ExceptionUploadLastStatus => ExceptionUpload.LastStatus;

        /// <summary>
        /// Blocks for up to the timeout while uploads are still running, and returns at once when
        /// none are running.
        /// </summary>
        public static void FlushExceptionUpload(TimeSpan timeout)
        {
            ExceptionUpload.Flush(timeout);
        }

        /// <summary>
        /// Unlike exception records, issue reports are never suppressed as duplicates.
        /// </summary>
        public static void LogIssueReport(string issueType, string name, string email, string description, string formattedReport)
        {
            ExceptionUpload.RecordIssueReport(issueType, name, email, description, formattedReport);
        }

        public static void FlushRecentTraceLog()
        {
            RecentTraceLog.Flush();
        }

        /// <summary>
        /// Reads the persisted trace file back, so this returns "" unless InitPersistentTraceLog
        /// succeeded earlier.
        /// </summary>
        public static string GetRecentExceptionTraceForReport(TimeSpan lookback, int maxCharacters = 12000)
        {
            return RecentTraceLog.GetRecentExceptionTraceForReport(lookback, maxCharacters);
        }

        // ------------------------------------------------------------
        // AggregateException support (log each inner exception)
        // ------------------------------------------------------------
        public static void LogException(AggregateException aex, object[] parameters = null, string filePath = null)
        {
            var sb = new StringBuilder();

            // The header counts the direct inner exceptions. The loop below walks the flattened
            // list instead.
            LogLine(sb, $"[AGGREGATE] {aex.InnerExceptions.Count} inner exception(s).");

            // Flatten merges nested AggregateExceptions, so each exception visited here is a
            // non-aggregate. Each one still has its own InnerException chain walked by LogCauses.
            foreach (var inner in aex.Flatten().InnerExceptions)
            {
                try
                {
                    // No filePath is passed here, so the inner calls write nothing to disk. Each
                    // one does call ExceptionUpload.Record, passing the builder's text so far,
                    // which includes the header and every earlier inner exception.
                    LogException(inner, parameters, inRecursion: false, filePath: null, sb: sb);
                }
                catch
                {
                    // best-effort logging
                }
            }

            // The whole builder is appended to the file once, after every inner exception has been
            // formatted. I/O errors are swallowed.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                try { File.AppendAllText(filePath, sb.ToString()); } catch { }
            }
        }
        public static void LogException(string context, Exception ex, string filePath = null)
        {
            var sb = new StringBuilder();
            // The context line goes into the same builder first, so it appears ahead of the
            // exception lines in both the file text and the uploaded record.
            LogLine(sb, "[CONTEXT] " + context);
            LogException(ex, parameters: null, inRecursion: false, filePath: filePath, sb: sb);
        }

        // ------------------------------------------------------------
        // Single-exception path (also walks Inner/InnerExceptions)
        // ------------------------------------------------------------
        private static void LogLine(StringBuilder sb, string message)
        {
            // RecentTraceLog.TryReadTraceTimestamp parses this exact format back. Changing it
            // stops GetRecentExceptionTraceForReport from finding these lines.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string line = $"[{timestamp}] {message}";
            // Goes to every registered trace listener, including RecentTraceListener once the
            // persistent log is initialized. That is how "[EX]" and "[STACKTRACE]" lines reach the
            // trace file.
            Trace.WriteLine(line);
            sb.AppendLine(line);
        }

        /// <summary>
        /// Formats one exception into sb. With inRecursion true it returns after its own lines,
        /// leaving the cause walk, the file append and the upload to the outermost call. A null sb
        /// gets a fresh builder, so a direct caller receives only this exception's text.
        /// </summary>
        public static void LogException(Exception ex, object[] parameters = null, bool inRecursion = false, string filePath = null, StringBuilder sb = null)
        {
            if (sb == null)
                sb = new StringBuilder();

            // RecentTraceLog groups on this "[EX] Type: Message" shape, and the text after "[EX]"
            // becomes the report signature.
            LogLine(sb, $"[EX] {ex.GetType().FullName}: {ex.Message}");
            // Printed as eight uppercase hex digits; for example, an HResult of -1 prints as
            // 0xFFFFFFFF.
            LogLine(sb, $"[HRESULT] 0x{ex.HResult:X8}");

            if (!string.IsNullOrWhiteSpace(ex.Source))
                LogLine(sb, "[SRC] " + ex.Source);

            // TargetSite is null when there is no stack trace to resolve it from, and all the
            // method lines below are then skipped.
            if (ex.TargetSite != null)
            {
                var m = ex.TargetSite;

                LogLine(sb, "[SITE] " + m.DeclaringType?.FullName + "." + m.Name + "()");
                var attr = m.Attributes;
                var flags = new[]
                {
                    m.IsPublic ? "Public" : (m.IsPrivate ? "Private" : null),
                    m.IsStatic ? "Static" : null,
                    m.IsVirtual ? "Virtual" : null
                }.Where(f => f != null);

                LogLine(sb, "[METHOD ATTRIBUTES] " + (flags.Any() ? string.Join(", ", flags) : "<none>"));

                // Constructors are a MethodBase but not a MethodInfo, so they get no return-type
                // line.
                if (m is MethodInfo mi)
                    LogLine(sb, "[RETURN TYPE] " + mi.ReturnType.Name);

                // Names and types come from the method signature. The values below come from the
                // caller and are printed in order, with no check that they line up with these
                // parameters.
                var args = m.GetParameters();
                string retval = args.Length > 0 ? string.Join(", ", args.Select(pi => pi.Name)) : "<none>";
                string types = args.Length > 0 ? string.Join(", ", args.Select(pi => pi.ParameterType.Name)) : "<none>";

                LogLine(sb, "[PARAMETER NAMES] " + retval);
                LogLine(sb, "[PARAMETER TYPES] " + types);

                // Optional parameter VALUES
                if (parameters != null && parameters.Length > 0)
                {
                    // Each value is rendered with ToString, and null prints as "<null>". LogCauses
                    // passes the same array to every inner exception as well.
                    var valuesStr = string.Join(", ", parameters.Select(p => p?.ToString() ?? "<null>"));
                    LogLine(sb, "[PARAMETER VALUES] " + valuesStr);
                }
            }

            // The stack trace keeps its line breaks in the builder. The trace listener joins them
            // with " | ", and ExtractStackFrames splits on that separator when the log is read
            // back. A null stack trace leaves an empty tail.
            LogLine(sb, "[STACKTRACE] " + ex.StackTrace?.Trim());

            // Calls made from LogCauses stop here, so causes are walked once, by the outermost
            // call, and one upload record is made per top-level exception.
            if (inRecursion)
                return;

            // ---- Recurse into Inner / InnerExceptions ----
            LogCauses(ex, parameters, sb, depth: 1);

            // Also append to file directly if requested
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                try { File.AppendAllText(filePath, sb.ToString()); } catch { }
            }

            // Runs on every top-level call, even when filePath is null. The full text, including
            // every cause, becomes the record's message.
            ExceptionUpload.Record(ex, sb.ToString());
        }

        /// <summary>
        /// Walks the cause tree depth-first: each child gets a level header and its own lines, then
        /// its causes are walked at depth + 1. For an AggregateException every InnerExceptions
        /// entry is a child; otherwise only InnerException is. Example: A with inner B with inner C
        /// logs B at level 1 and C at level 2.
        /// </summary>
        private static void LogCauses(Exception ex, object[] parameters, StringBuilder sb, int depth)
        {
            IReadOnlyList<Exception> causes;
            if (ex is AggregateException agg)
            {
                causes = agg.InnerExceptions;
                for (int i = 0; i < causes.Count; i++)
                {
                    var child = causes[i];
                    // Checked for each child before printing, so at depth 33 the first child
                    // prints the omitted notice and returns, which also skips its siblings.
                    if (depth > MaxCauseDepth)
                    {
                        LogLine(sb, "[INNER EXCEPTION] further nested exceptions omitted");
                        return;
                    }
                    // The "i OF n" form is used only when an aggregate has more than one inner
                    // exception; a single cause gets the plain level header.
                    LogLine(sb, causes.Count > 1
                        ? $"[INNER EXCEPTION {i + 1} OF {causes.Count}, LEVEL {depth}]"
                        : $"[INNER EXCEPTION, LEVEL {depth}]");
                    LogException(child, parameters, inRecursion: true, filePath: null, sb: sb);
                    LogCauses(child, parameters, sb, depth + 1);
                }
            }
            else
            {
                // Holds zero or one child. The loop body is the same as in the aggregate branch.
                causes = ex.InnerException != null
                    ? new[] { ex.InnerException }
                    : Array.Empty<Exception>();
                for (int i = 0; i < causes.Count; i++)
                {
                    var child = causes[i];
                    if (depth > MaxCauseDepth)
                    {
                        LogLine(sb, "[INNER EXCEPTION] further nested exceptions omitted");
                        return;
                    }
                    LogLine(sb, causes.Count > 1
                        ? $"[INNER EXCEPTION {i + 1} OF {causes.Count}, LEVEL {depth}]"
                        : $"[INNER EXCEPTION, LEVEL {depth}]");
                    LogException(child, parameters, inRecursion: true, filePath: null, sb: sb);
                    LogCauses(child, parameters, sb, depth + 1);
                }
            }
        }

        /// <summary>
        /// Subscribe once (e.g., at app start) to catch unhandled exceptions.
        /// </summary>
        public static void InitGlobalExceptionHandlers(Action<Exception> threadExceptionHandler = null)
        {
            // Exchange returns the previous value, so only the first caller sees 0 and goes on to
            // subscribe.
            if (Interlocked.Exchange(ref _globalHandlersInitialized, 1) == 1)
                return;

            // Background threads (non-WinForms)
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject need not be an Exception; such objects are only traced.
                if (e.ExceptionObject is Exception ex)
                {
                    // Written and flushed to the trace file first, because the process may end
                    // before LogException and the upload finish.
                    RecentTraceLog.RecordCrash(ex, "AppDomain UnhandledException");
                    LogException(ex);
                    // Waits at most 3 seconds for pending uploads, including the one LogException
                    // just started.
                    ExceptionUpload.Flush(TimeSpan.FromSeconds(3));
                }
                else
                {
                    Trace.WriteLine($"[UnhandledException] {e.ExceptionObject}");
                }
            };

            // TPL background tasks not observed
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // e.Exception is typed as AggregateException, so the LogException call below binds
                // to the aggregate overload and logs each flattened inner exception separately.
                RecentTraceLog.RecordCrash(e.Exception, "TaskScheduler UnobservedTaskException");
                LogException(e.Exception);
                ExceptionUpload.Flush(TimeSpan.FromSeconds(3));
                // Marks the exception as handled so the runtime does not escalate it under its
                // unobserved-task policy.
                e.SetObserved();
            };
        }

        /// <summary>
        /// Keeps an in-memory JSON Lines log for this process session and rewrites a local copy
        /// after each entry. When a usable SAS directory URL is configured, it uploads the whole
        /// log again as one Azure Files file. Sync guards all fields; disk and network work runs
        /// outside the lock.
        /// </summary>
        private static class ExceptionUpload
        {
            /// <summary>
            /// Every property is nullable so MergeOptions can tell "not set" apart from a set
            /// value. A null left after merging means the default applies.
            /// </summary>
            private sealed class UploadOptions
            {
                public bool? Enabled { get; set; }
                public string AzureFilesDirectoryUrl { get; set; }
                public string ApplicationName { get; set; }
                public int? MaxSessionBytes { get; set; }
                public int? TimeoutMilliseconds { get; set; }
            }

            /// <summary>
            /// RetryableFailure allows one more attempt; PermanentFailure ends the upload at once.
            /// </summary>
            private enum UploadAttemptResult
            {
                Success,
                RetryableFailure,
                PermanentFailure
            }

            /// <summary>
            /// 256 KiB. Configured values are clamped to the range 32 KiB to 4 MiB.
            /// </summary>
            private const int DefaultMaxSessionBytes = 262144;
            private const int DefaultTimeoutMilliseconds = 5000;
            /// <summary>
            /// Used by both the upload retry and the local-file retry.
            /// </summary>
            private const int RetryDelayMilliseconds = 2000;
            /// <summary>
            /// Five identical logged signatures in a row must be seen before later repeats are
            /// suppressed.
            /// </summary>
            private const int DuplicateWindowSize = 5;

            private static readonly object Sync = new object();
            /// <summary>
            /// A single client is reused for all uploads.
            /// </summary>
            private static readonly HttpClient Http = new HttpClient();
            /// <summary>
            /// Allows one upload at a time, so two snapshots of the same remote file are never
            /// written concurrently.
            /// </summary>
            private static readonly SemaphoreSlim UploadGate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Upload tasks that Flush can wait on. Completed tasks are pruned whenever a new one
            /// is added.
            /// </summary>
            private static readonly List<Task> Pending = new List<Task>();
            /// <summary>
            /// The whole session content. Every local write and every upload replaces its target
            /// with this text.
            /// </summary>
            private static readonly StringBuilder SessionLog = new StringBuilder();
            /// <summary>
            /// Sliding window of the most recently logged signatures. Suppressed signatures are not
            /// added to it.
            /// </summary>
            private static readonly Queue<string> RecentSignatures = new Queue<string>(DuplicateWindowSize);
            /// <summary>
            /// Fixed for the process. Its first eight characters also appear in the file name.
            /// </summary>
            private static readonly string SessionId = Guid.NewGuid().ToString("N");
            /// <summary>
            /// The machine name is only ever emitted as this 10-character hash.
            /// </summary>
            private static readonly string MachineHash = ShortHash(Environment.MachineName);

            private static string _directoryUrl;
            private static string _appName = "SYMERIXTools";
            private static string _sessionFileName;
            private static int _maxSessionBytes = DefaultMaxSessionBytes;
            private static int _timeoutMilliseconds = DefaultTimeoutMilliseconds;
            /// <summary>
            /// Hold the repeated signature and how many times it was skipped, until
            /// TakeSuppressionLineNoLock writes them out as a notice.
            /// </summary>
            private static string _suppressedSignature;
            private static int _suppressedCount;
            private static bool _lastRemoteWriteSucceeded;
            private static string _lastStatus = "";

            /// <summary>
            /// True only for an absolute https URL with a non-empty query.
            /// </summary>
            public static bool IsConfigured
            {
                get
                {
                    lock (Sync) { return IsUsableDirectoryUrl(_directoryUrl); }
                }
            }

            /// <summary>
            /// Strips the query string, which for a SAS URL carries the signature token, so the
            /// value can be shown. Returns "" when nothing is configured.
            /// </summary>
            public static string TargetWithoutSecret
            {
                get
                {
                    lock (Sync) { return RemoveQuery(_directoryUrl); }
                }
            }

            public static string LocalSessionPath
            {
                get
                {
                    lock (Sync) { return BuildLocalSessionPathNoLock(); }
                }
            }

            public static bool LastRemoteWriteSucceeded
            {
                get
                {
                    lock (Sync) { return _lastRemoteWriteSucceeded; }
                }
            }

            public static string LastStatus
            {
                get
                {
                    lock (Sync) { return _lastStatus; }
                }
            }

            public static void ConfigureFromConfig(string configPath, string appName)
            {
                try
                {
                    // Defaults to config.json next to the executable. A secrets file in the same
                    // folder is read as well.
                    string path = string.IsNullOrWhiteSpace(configPath)
                        ? Path.Combine(AppContext.BaseDirectory, "config.json")
                        : configPath;
                    // This environment variable, when set, takes precedence over any URL found in
                    // files.
                    string envUrl = Environment.GetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL");
                    // Values from the secrets file override config.json field by field. A missing
                    // config file counts as empty options.
                    var options = MergeOptions(
                        File.Exists(path) ? ReadOptions(path) : new UploadOptions(),
                        ReadLocalSecretsOptions(path));
                    string configUrl = !string.IsNullOrWhiteSpace(envUrl)
                        ? envUrl
                        : options.AzureFilesDirectoryUrl;
                    // Upload stays enabled unless a file sets Enabled to false.
                    bool enabled = options.Enabled ?? true;
                    string app = string.IsNullOrWhiteSpace(options.ApplicationName) ? appName : options.ApplicationName;

                    lock (Sync)
                    {
                        // Invalid file-name characters become '_', because the name is used in
                        // both folder and file names.
                        string newApp = SanitizeFileName(app);
                        // A different app name starts a fresh session: the log text, duplicate
                        // window, suppression counters and file name are all cleared, so the old
                        // session is not uploaded under the new name.
                        if (!_appName.Equals(newApp, StringComparison.OrdinalIgnoreCase))
                        {
                            SessionLog.Clear();
                            RecentSignatures.Clear();
                            _suppressedSignature = null;
                            _suppressedCount = 0;
                            _sessionFileName = null;
                        }

                        _appName = newApp;
                        // Example: MaxSessionBytes 10000 becomes 32768, and 10000000 becomes
                        // 4194304.
                        _maxSessionBytes = Math.Clamp(options.MaxSessionBytes ?? DefaultMaxSessionBytes, 32 * 1024, 4 * 1024 * 1024);
                        // Bounded to 1 to 30 seconds. It covers a whole upload, including its
                        // retry.
                        _timeoutMilliseconds = Math.Clamp(options.TimeoutMilliseconds ?? DefaultTimeoutMilliseconds, 1000, 30000);

                        // The name is kept across reconfigurations that keep the same app name, so
                        // later uploads keep overwriting the same remote file.
                        if (_sessionFileName == null)
                            _sessionFileName = BuildSessionFileName();
                    }

                    // Each early return clears the URL, so reconfiguring can also switch upload
                    // off.
                    if (!enabled)
                    {
                        DisableRemoteUpload();
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(configUrl))
                    {
                        DisableRemoteUpload();
                        return;
                    }

                    // A "<" or the word "paste" is treated as an unfilled template value.
                    if (configUrl.Contains("<", StringComparison.Ordinal)
                        || configUrl.Contains("paste", StringComparison.OrdinalIgnoreCase))
                    {
                        DisableRemoteUpload();
                        Trace.WriteLine("[ExceptionUpload] config.json has a placeholder SAS URL; upload disabled.");
                        return;
                    }

                    lock (Sync)
                    {
                        // Stored only after every check passes. IsUsableDirectoryUrl is applied
                        // again on each record.
                        _directoryUrl = configUrl.Trim();
                    }
                }
                catch (Exception ex)
                {
                    // Settings applied before the failure point stay in effect.
                    Trace.WriteLine("[ExceptionUpload] config load failed: " + ex.Message);
                }
            }

            private static void DisableRemoteUpload()
            {
                lock (Sync)
                {
                    _directoryUrl = null;
                    // Only the list is cleared. Uploads already started keep running, but Flush no
                    // longer waits for them.
                    Pending.Clear();
                    _lastRemoteWriteSucceeded = false;
                    _lastStatus = "remote upload disabled";
                }
            }

            /// <summary>
            /// Under the lock, in this order: suppression check, pending suppression notice,
            /// remembering the signature, appending the entry, trimming, and taking a snapshot. The
            /// file write and the upload then use that snapshot outside the lock.
            /// </summary>
            public static void Record(Exception ex, string formattedException)
            {
                try
                {
                    // Built before the lock is taken, because it reads stack text and redacts
                    // paths.
                    var signature = BuildSignature(ex);
                    string snapshot;
                    string localPath;
                    string directoryUrl = null;
                    string fileName = null;
                    int timeoutMs = DefaultTimeoutMilliseconds;

                    lock (Sync)
                    {
                        // A suppressed record leaves the window and the session log unchanged and
                        // writes nothing to disk.
                        if (ShouldSuppressNoLock(signature))
                            return;

                        // If repeats were skipped before this entry, a line with their count is
                        // written just ahead of it.
                        string suppressionLine = TakeSuppressionLineNoLock();
                        if (!string.IsNullOrWhiteSpace(suppressionLine))
                            SessionLog.AppendLine(suppressionLine);

                        RememberSignatureNoLock(signature);
                        string line = BuildJsonLine(ex, formattedException, signature);
                        SessionLog.AppendLine(line);
                        TrimSessionLogNoLock();
                        // Uploads receive this snapshot, so later entries never change an upload
                        // that is already queued.
                        snapshot = SessionLog.ToString();
                        localPath = BuildLocalSessionPathNoLock();
                        // Status is set to pending here; the upload task later overwrites it with
                        // its outcome.
                        if (IsUsableDirectoryUrl(_directoryUrl))
                        {
                            directoryUrl = _directoryUrl;
                            fileName = string.IsNullOrWhiteSpace(_sessionFileName) ? BuildSessionFileName() : _sessionFileName;
                            timeoutMs = _timeoutMilliseconds;
                            SetLastStatusNoLock(false, "remote upload pending");
                        }
                        else
                        {
                            SetLastStatusNoLock(false, "remote upload disabled");
                        }
                    }

                    // Runs synchronously and may sleep 2 seconds on a busy file, so the logging
                    // caller can block for that long.
                    TryWriteLocalSession(localPath, snapshot);

                    if (!string.IsNullOrWhiteSpace(directoryUrl))
                    {
                        // Task.Run keeps the HTTP work off the caller's thread.
                        var uploadTask = Task.Run(() => UploadSessionAsync(directoryUrl, fileName, snapshot, timeoutMs, localPath));
                        lock (Sync)
                        {
                            Pending.Add(uploadTask);
                            // Pruning on every add keeps finished tasks from piling up in the
                            // list.
                            Pending.RemoveAll(t => t.IsCompleted);
                        }
                    }
                }
                catch
                {
                    // Never allow upload diagnostics to mask the original exception.
                }
            }

            /// <summary>Records a user issue report in the session log.</summary>
            public static void RecordIssueReport(string issueType, string name, string email, string description, string formattedReport)
            {
                try
                {
                    string snapshot;
                    string localPath;
                    string directoryUrl = null;
                    string fileName = null;
                    int timeoutMs = DefaultTimeoutMilliseconds;

                    lock (Sync)
                    {
                        // Writing any pending suppression notice first keeps it in order ahead of
                        // this report.
                        string suppressionLine = TakeSuppressionLineNoLock();
                        if (!string.IsNullOrWhiteSpace(suppressionLine))
                            SessionLog.AppendLine(suppressionLine);

                        // This path neither checks nor updates the duplicate window, so identical
                        // reports are all logged and do not affect exception suppression.
                        string line = BuildIssueReportJsonLine(issueType, name, email, description, formattedReport);
                        SessionLog.AppendLine(line);
                        TrimSessionLogNoLock();
                        snapshot = SessionLog.ToString();
                        localPath = BuildLocalSessionPathNoLock();
                        if (IsUsableDirectoryUrl(_directoryUrl))
                        {
                            directoryUrl = _directoryUrl;
                            fileName = string.IsNullOrWhiteSpace(_sessionFileName) ? BuildSessionFileName() : _sessionFileName;
                            timeoutMs = _timeoutMilliseconds;
                            SetLastStatusNoLock(false, "issue report upload pending");
                        }
                        else
                        {
                            SetLastStatusNoLock(false, "issue report saved locally; remote upload disabled");
                        }
                    }

                    TryWriteLocalSession(localPath, snapshot);

                    if (!string.IsNullOrWhiteSpace(directoryUrl))
                    {
                        var uploadTask = Task.Run(() => UploadSessionAsync(directoryUrl, fileName, snapshot, timeoutMs, localPath));
                        lock (Sync)
                        {
                            Pending.Add(uploadTask);
                            Pending.RemoveAll(t => t.IsCompleted);
                        }
                    }
                }
                catch
                {
                    // Never allow upload diagnostics to mask the original exception.
                }
            }

            /// <summary>
            /// Unfinished tasks are copied under the lock, and the wait happens outside it, so new
            /// records are not blocked while flushing.
            /// </summary>
            public static void Flush(TimeSpan timeout)
            {
                Task[] tasks;
                lock (Sync)
                    tasks = Pending.Where(t => !t.IsCompleted).ToArray();
                if (tasks.Length == 0) return;
                try
                {
                    // WaitAll with a timeout returns false when time runs out rather than
                    // throwing. Faulted tasks surface as an AggregateException, which is
                    // swallowed.
                    Task.WaitAll(tasks, timeout);
                }
                catch
                {
                    // Best-effort flush before process exit.
                }
            }

            /// <summary>
            /// Example: the window holds five copies of S, so a sixth S is suppressed and counted.
            /// Because the sixth is not enqueued, the window still holds five S, and every further
            /// S is suppressed until a different signature gets logged.
            /// </summary>
            private static bool ShouldSuppressNoLock(string signature)
            {
                // With fewer than five logged entries, nothing can be suppressed yet.
                if (RecentSignatures.Count < DuplicateWindowSize)
                    return false;

                bool allDuplicates = RecentSignatures.All(s => s.Equals(signature, StringComparison.Ordinal));
                if (allDuplicates)
                {
                    _suppressedSignature = signature;
                    _suppressedCount++;
                }
                return allDuplicates;
            }

            /// <summary>
            /// Keeps at most five entries by dropping the oldest.
            /// </summary>
            private static void RememberSignatureNoLock(string signature)
            {
                RecentSignatures.Enqueue(signature);
                while (RecentSignatures.Count > DuplicateWindowSize)
                    RecentSignatures.Dequeue();
            }

            /// <summary>
            /// Returns null when nothing was suppressed. Otherwise it builds one JSON notice and
            /// resets both counters so the same count is not reported twice.
            /// </summary>
            private static string TakeSuppressionLineNoLock()
            {
                if (_suppressedCount <= 0)
                    return null;

                var line = new Dictionary<string, object>
                {
                    ["timestampUtc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    ["application"] = _appName,
                    ["sessionId"] = SessionId,
                    ["machineHash"] = MachineHash,
                    ["notice"] = "suppressedRepeatedExceptions",
                    ["suppressedCount"] = _suppressedCount,
                    ["signature"] = _suppressedSignature ?? ""
                };
                _suppressedCount = 0;
                _suppressedSignature = null;
                return JsonSerializer.Serialize(line);
            }

            /// <summary>
            /// Reads either the top-level object or its "ExceptionLogging" section, matching
            /// property names case-insensitively. Any read or parse error yields empty options, so
            /// defaults apply.
            /// </summary>
            private static UploadOptions ReadOptions(string path)
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    JsonElement root = doc.RootElement;
                    // A root that is not a JSON object makes EnumerateObject throw; the catch
                    // below handles that.
                    if (TryGetPropertyIgnoreCase(root, "ExceptionLogging", out var section))
                        root = section;

                    var result = new UploadOptions();
                    // Only real JSON booleans count; a string such as "false" is ignored.
                    if (TryGetPropertyIgnoreCase(root, "Enabled", out var enabled)
                        && (enabled.ValueKind == JsonValueKind.True || enabled.ValueKind == JsonValueKind.False))
                    {
                        result.Enabled = enabled.GetBoolean();
                    }

                    // Uses the first of these three keys that holds a string.
                    result.AzureFilesDirectoryUrl = GetString(root, "AzureFilesDirectoryUrl")
                                                    ?? GetString(root, "SasUrl")
                                                    ?? GetString(root, "Url");
                    result.ApplicationName = GetString(root, "ApplicationName");
                    result.MaxSessionBytes = GetInt(root, "MaxSessionBytes");
                    result.TimeoutMilliseconds = GetInt(root, "TimeoutMilliseconds");
                    return result;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[ExceptionUpload] config parse failed: " + ex.Message);
                    return new UploadOptions();
                }
            }

            /// <summary>
            /// Looks in the config file's folder for the first existing file among four
            /// secrets-file names. If none exists, or anything throws, it returns empty options.
            /// </summary>
            private static UploadOptions ReadLocalSecretsOptions(string configPath)
            {
                try
                {
                    string directory = Path.GetDirectoryName(configPath);
                    if (string.IsNullOrWhiteSpace(directory))
                        directory = AppContext.BaseDirectory;

                    string path = new[]
                        {
                            Path.Combine(directory, "Secrets.json"),
                            Path.Combine(directory, "secrets.json"),
                            Path.Combine(directory, "Secrets.local.json"),
                            Path.Combine(directory, "secrets.local.json")
                        }
                        .FirstOrDefault(File.Exists);

                    return string.IsNullOrWhiteSpace(path)
                        ? new UploadOptions()
                        : ReadOptions(path);
                }
                catch
                {
                    return new UploadOptions();
                }
            }

            /// <summary>
            /// Each field takes the override value when it is set (non-blank for strings) and the
            /// base value otherwise. A new object is returned, so neither input is changed.
            /// </summary>
            private static UploadOptions MergeOptions(UploadOptions baseOptions, UploadOptions overrideOptions)
            {
                if (overrideOptions == null)
                    return baseOptions ?? new UploadOptions();
                if (baseOptions == null)
                    baseOptions = new UploadOptions();

                return new UploadOptions
                {
                    Enabled = overrideOptions.Enabled ?? baseOptions.Enabled,
                    AzureFilesDirectoryUrl = string.IsNullOrWhiteSpace(overrideOptions.AzureFilesDirectoryUrl)
                        ? baseOptions.AzureFilesDirectoryUrl
                        : overrideOptions.AzureFilesDirectoryUrl,
                    ApplicationName = string.IsNullOrWhiteSpace(overrideOptions.ApplicationName)
                        ? baseOptions.ApplicationName
                        : overrideOptions.ApplicationName,
                    MaxSessionBytes = overrideOptions.MaxSessionBytes ?? baseOptions.MaxSessionBytes,
                    TimeoutMilliseconds = overrideOptions.TimeoutMilliseconds ?? baseOptions.TimeoutMilliseconds
                };
            }

            /// <summary>
            /// The whole upload must finish within timeoutMilliseconds: waiting for the gate, both
            /// attempts and the retry delay. Example: with 5000 ms, a retryable failure after 1500
            /// ms leaves 3500 ms; the delay uses 2000 ms, leaving 1500 ms for the second attempt
            /// before the token cancels.
            /// </summary>
            private static async Task UploadSessionAsync(string directoryUrl,
                                                         string fileName,
                                                         string content,
                                                         int timeoutMilliseconds,
                                                         string localPath)
            {
                using var cts = new CancellationTokenSource(timeoutMilliseconds);
                try
                {
                    // If the token cancels during this wait, the throw happens before the inner
                    // try, so Release is never called for a gate that was not taken.
                    await UploadGate.WaitAsync(cts.Token).ConfigureAwait(false);
                    try
                    {
                        // At most two attempts. Success or a permanent failure returns at once,
                        // keeping the status set by UploadSessionOnceAsync.
                        for (int attempt = 0; attempt < 2; attempt++)
                        {
                            var result = await UploadSessionOnceAsync(directoryUrl, fileName, content, cts.Token).ConfigureAwait(false);
                            if (result == UploadAttemptResult.Success || result == UploadAttemptResult.PermanentFailure)
                                return;

                            // The delay follows only the first attempt; after a second retryable
                            // failure the loop simply ends.
                            if (attempt == 0)
                                await Task.Delay(RetryDelayMilliseconds, cts.Token).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        UploadGate.Release();
                    }

                    // Reached only after two retryable failures.
                    Trace.WriteLine("[ExceptionUpload] Azure upload failed after retry; local copy retained at " + localPath);
                    SetLastStatus(false, "Azure upload failed after retry; local copy retained at " + localPath);
                }
                catch (Exception ex)
                {
                    // Timeout cancellations and network exceptions end up here. The local file
                    // written earlier still holds the content.
                    Trace.WriteLine("[ExceptionUpload] upload failed; local copy retained at " + localPath + ". " + ex.Message);
                    SetLastStatus(false, "upload failed; local copy retained at " + localPath + ". " + ex.Message);
                }
            }

            /// <summary>
            /// Makes two Azure Files REST calls. Create File sizes the file to the content length,
            /// then Put Range writes every byte from offset 0. Re-creating the file on each call
            /// means the remote file always matches the latest snapshot.
            /// </summary>
            private static async Task<UploadAttemptResult> UploadSessionOnceAsync(string directoryUrl,
                                                                                  string fileName,
                                                                                  string content,
                                                                                  CancellationToken token)
            {
                // Empty content counts as success and sends no request, since a zero-length range
                // cannot be written.
                byte[] bytes = Encoding.UTF8.GetBytes(content ?? "");
                if (bytes.Length == 0)
                    return UploadAttemptResult.Success;

                Uri createUri = BuildFileUri(directoryUrl, fileName, false);
                Uri rangeUri = BuildFileUri(directoryUrl, fileName, true);

                // Create the file, then upload its content as one range.
                // This replaces the file content on each upload.
                using (var create = new HttpRequestMessage(HttpMethod.Put, createUri))
                {
                    create.Headers.TryAddWithoutValidation("x-ms-version", "2023-11-03");
                    // The "file" type and the content-length header make this a Create File
                    // request that sets the file's size.
                    create.Headers.TryAddWithoutValidation("x-ms-type", "file");
                    create.Headers.TryAddWithoutValidation("x-ms-content-length", bytes.Length.ToString(CultureInfo.InvariantCulture));
                    // Create File takes no request body.
                    create.Content = new ByteArrayContent(Array.Empty<byte>());
                    using (var response = await Http.SendAsync(create, token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Trace.WriteLine($"[ExceptionUpload] create file failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                            SetLastStatus(false, $"create file failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                            return IsRetryableStatus((int)response.StatusCode)
                                ? UploadAttemptResult.RetryableFailure
                                : UploadAttemptResult.PermanentFailure;
                        }
                    }
                }

                using (var write = new HttpRequestMessage(HttpMethod.Put, rangeUri))
                {
                    write.Headers.TryAddWithoutValidation("x-ms-version", "2023-11-03");
                    write.Headers.TryAddWithoutValidation("x-ms-write", "update");
                    // The byte range is inclusive; for 1000 bytes this sends "bytes=0-999".
                    write.Headers.TryAddWithoutValidation("x-ms-range", "bytes=0-" + (bytes.Length - 1).ToString(CultureInfo.InvariantCulture));
                    write.Content = new ByteArrayContent(bytes);
                    using (var response = await Http.SendAsync(write, token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Trace.WriteLine($"[ExceptionUpload] write range failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                            SetLastStatus(false, $"write range failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                            return IsRetryableStatus((int)response.StatusCode)
                                ? UploadAttemptResult.RetryableFailure
                                : UploadAttemptResult.PermanentFailure;
                        }
                    }
                }

                // The query is removed so the SAS token does not appear in trace output or the
                // status text.
                string target = RemoveQuery(directoryUrl).TrimEnd('/') + "/" + fileName;
                Trace.WriteLine("[ExceptionUpload] Azure upload completed: " + target);
                SetLastStatus(true, "Azure upload completed: " + target);
                return UploadAttemptResult.Success;
            }

            private static void SetLastStatus(bool success, string status)
            {
                lock (Sync)
                    SetLastStatusNoLock(success, status);
            }

            private static void SetLastStatusNoLock(bool success, string status)
            {
                _lastRemoteWriteSucceeded = success;
                _lastStatus = status ?? "";
            }

            /// <summary>
            /// Request timeout, conflict, precondition failed, locked, throttling and listed server
            /// errors are retried. Any other failing code, such as 403, is final.
            /// </summary>
            private static bool IsRetryableStatus(int statusCode)
            {
                return statusCode == 408
                    || statusCode == 409
                    || statusCode == 412
                    || statusCode == 423
                    || statusCode == 429
                    || statusCode == 500
                    || statusCode == 502
                    || statusCode == 503
                    || statusCode == 504;
            }

            /// <summary>
            /// Overwrites the local session file with the full snapshot. On an IOException, such as
            /// another handle holding the file, it retries once after 2 seconds. Any other failure
            /// returns false at once.
            /// </summary>
            private static bool TryWriteLocalSession(string localPath, string snapshot)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        // Creates the temp/app/exception-logs folder when it is missing.
                        Directory.CreateDirectory(Path.GetDirectoryName(localPath) ?? Path.GetTempPath());
                        File.WriteAllText(localPath, snapshot ?? "", Encoding.UTF8);
                        return true;
                    }
                    catch (IOException ioex)
                    {
                        if (attempt == 0)
                        {
                            // RetryDelayMilliseconds / 1000 is integer division, so 2000 prints as
                            // 2.
                            Trace.WriteLine("[ExceptionUpload] local exception file is busy; retrying in " + (RetryDelayMilliseconds / 1000) + " seconds. " + ioex.Message);
                            try { Thread.Sleep(RetryDelayMilliseconds); } catch { }
                            continue;
                        }
                        Trace.WriteLine("[ExceptionUpload] local exception write failed after retry: " + ioex.Message);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[ExceptionUpload] local exception write failed: " + ex.Message);
                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Appends the escaped file name to the directory path and carries the directory's
            /// query (the SAS token) over. For a query q, the create URI ends in "?q" and the range
            /// URI ends in "?comp=range&amp;q".
            /// </summary>
            private static Uri BuildFileUri(string directoryUrl, string fileName, bool range)
            {
                var source = new Uri(directoryUrl);
                // GetLeftPart(Path) drops the query, and trimming the trailing slash leaves
                // exactly one "/" before the file name.
                string basePath = source.GetLeftPart(UriPartial.Path).TrimEnd('/');
                string query = source.Query.TrimStart('?');
                string encodedFileName = Uri.EscapeDataString(fileName);
                string comp = range ? "comp=range" : "";
                // Three cases: with no query, only comp is used (which may be empty, leaving a
                // bare "?"); with a query but no comp, only the query is used; with both, comp
                // comes first.
                string pieces = string.IsNullOrWhiteSpace(query)
                    ? comp
                    : (string.IsNullOrWhiteSpace(comp) ? query : comp + "&" + query);
                return new Uri(basePath + "/" + encodedFileName + "?" + pieces);
            }

            /// <summary>
            /// Builds one JSON object per line. JsonSerializer's default compact output escapes
            /// newlines inside strings, so the session stays valid JSON Lines.
            /// </summary>
            private static string BuildJsonLine(Exception ex, string formattedException, string signature)
            {
                var line = new Dictionary<string, object>
                {
                    ["timestampUtc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    ["eventType"] = "exception",
                    ["application"] = _appName,
                    ["sessionId"] = SessionId,
                    ["machineHash"] = MachineHash,
                    ["processId"] = Environment.ProcessId,
                    ["os"] = RuntimeInformation.OSDescription,
                    ["exceptionType"] = ex.GetType().FullName ?? ex.GetType().Name,
                    ["signature"] = signature,
                    ["message"] = Redact(formattedException)
                };
                return JsonSerializer.Serialize(line);
            }

            private static string BuildIssueReportJsonLine(string issueType, string name, string email, string description, string formattedReport)
            {
                // Identity fields are flattened to one line. The description and report keep their
                // line breaks but are redacted.
                string safeIssueType = OneLine(issueType);
                string safeName = OneLine(name);
                string safeEmail = OneLine(email);
                string safeDescription = description ?? "";
                string safeReport = formattedReport ?? "";
                var line = new Dictionary<string, object>
                {
                    ["timestampUtc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    ["eventType"] = "issueReport",
                    ["application"] = _appName,
                    ["sessionId"] = SessionId,
                    ["machineHash"] = MachineHash,
                    ["processId"] = Environment.ProcessId,
                    ["os"] = RuntimeInformation.OSDescription,
                    ["issueType"] = safeIssueType,
                    ["name"] = safeName,
                    ["email"] = safeEmail,
                    ["description"] = Redact(safeDescription),
                    ["signature"] = BuildIssueReportSignature(safeIssueType, safeName, safeEmail, safeDescription),
                    ["message"] = Redact(safeReport)
                };
                return JsonSerializer.Serialize(line);
            }

            /// <summary>
            /// Stores only a hash of the joined fields, prefixed with "IssueReport|", so the
            /// signature does not repeat the name or email in clear text.
            /// </summary>
            private static string BuildIssueReportSignature(string issueType, string name, string email, string description)
            {
                const string separator = "|";
                string material = string.Join(separator, new[]
                {
                    issueType ?? "",
                    name ?? "",
                    email ?? "",
                    description ?? ""
                });
                return "IssueReport|" + ShortHash(material);
            }

            /// <summary>
            /// Example: " a\r\n  b " becomes " a    b " after CR and LF turn into spaces, then "a
            /// b" after trimming, then "a b" once runs of spaces collapse.
            /// </summary>
            private static string OneLine(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return "";
                string s = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
                while (s.Contains("  ", StringComparison.Ordinal))
                    s = s.Replace("  ", " ", StringComparison.Ordinal);
                return s;
            }

            /// <summary>
            /// Joins type, HResult, message, target method and first stack frame with "|", then
            /// redacts the result. Two exceptions with the same signature count as repeats for
            /// suppression.
            /// </summary>
            private static string BuildSignature(Exception ex)
            {
                string firstFrame = "";
                // Only the first stack line is used, so the same throw point matches no matter
                // which deeper callers led to it.
                using (var reader = new StringReader(ex.StackTrace ?? ""))
                    firstFrame = reader.ReadLine()?.Trim() ?? "";
                string site = ex.TargetSite == null ? "" : ex.TargetSite.DeclaringType?.FullName + "." + ex.TargetSite.Name;
                const string separator = "|";
                string material = string.Join(separator, new[]
                {
                    ex.GetType().FullName ?? ex.GetType().Name,
                    ex.HResult.ToString("X8", CultureInfo.InvariantCulture),
                    ex.Message ?? "",
                    site,
                    firstFrame
                });
                return Redact(material);
            }

            /// <summary>
            /// When the log is over the limit, keeps its last _maxSessionBytes characters and puts
            /// a notice line in front, so the result exceeds the limit by the notice's length.
            /// </summary>
            private static void TrimSessionLogNoLock()
            {
                if (SessionLog.Length <= _maxSessionBytes)
                    return;

                // keep always equals _maxSessionBytes here, since Length already exceeds it.
                // ToString(start, keep) copies only the tail.
                int keep = Math.Min(_maxSessionBytes, SessionLog.Length);
                int start = Math.Max(0, SessionLog.Length - keep);
                string tail = SessionLog.ToString(start, keep);
                SessionLog.Clear();
                SessionLog.AppendLine("{\"notice\":\"session log trimmed to most recent entries\"}");
                SessionLog.Append(tail);
            }

            /// <summary>
            /// Produces a name shaped like App-yyyyMMddTHHmmssZ-hash-pid-id8.jsonl, using the
            /// current UTC time.
            /// </summary>
            private static string BuildSessionFileName()
            {
                string timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
                return $"{_appName}-{timestamp}-{MachineHash}-{Environment.ProcessId}-{SessionId.Substring(0, 8)}.jsonl";
            }

            /// <summary>
            /// Builds a fresh name when none is set, so before configuration calls made in
            /// different seconds return different paths.
            /// </summary>
            private static string BuildLocalSessionPathNoLock()
            {
                string file = string.IsNullOrWhiteSpace(_sessionFileName) ? BuildSessionFileName() : _sessionFileName;
                return Path.Combine(Path.GetTempPath(), _appName, "exception-logs", file);
            }

            /// <summary>
            /// Replaces the user profile path, then the temp path, with placeholders,
            /// case-insensitively. Both the form with a trailing separator and the form without one
            /// are replaced.
            /// </summary>
            private static string Redact(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return "";

                string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string temp = Path.GetTempPath();

                return ReplaceIfPresent(ReplaceIfPresent(value, user, "%USERPROFILE%"), temp, "%TEMP%");
            }

            /// <summary>
            /// A blank needle returns the value unchanged, because String.Replace throws on an
            /// empty search string.
            /// </summary>
            private static string ReplaceIfPresent(string value, string needle, string replacement)
            {
                if (string.IsNullOrWhiteSpace(needle))
                    return value;
                return value
                    .Replace(needle.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), replacement, StringComparison.OrdinalIgnoreCase)
                    .Replace(needle, replacement, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Requiring a query means a URL without a SAS token is never used.
            /// </summary>
            private static bool IsUsableDirectoryUrl(string url)
            {
                return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(uri.Query);
            }

            private static string RemoveQuery(string url)
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    return "";
                return uri.GetLeftPart(UriPartial.Path);
            }

            /// <summary>
            /// Scans the properties linearly with an ordinal case-insensitive compare; the first
            /// match wins. Throws when the element is not an object, which callers catch.
            /// </summary>
            private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = prop.Value;
                        return true;
                    }
                }
                value = default;
                return false;
            }

            private static string GetString(JsonElement element, string name)
            {
                if (TryGetPropertyIgnoreCase(element, name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
                return null;
            }

            /// <summary>
            /// Returns null for a missing key, a non-number, or a number with a fraction or outside
            /// the int range, so the default applies.
            /// </summary>
            private static int? GetInt(JsonElement element, string name)
            {
                if (TryGetPropertyIgnoreCase(element, name, out var value)
                    && value.ValueKind == JsonValueKind.Number
                    && value.TryGetInt32(out int result))
                {
                    return result;
                }
                return null;
            }

            /// <summary>
            /// Returns the first 10 hex characters of the SHA-256 of the UTF-8 text, lower-cased,
            /// or "unknown" if hashing throws.
            /// </summary>
            private static string ShortHash(string value)
            {
                try
                {
                    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? ""))).Substring(0, 10).ToLowerInvariant();
                }
                catch
                {
                    return "unknown";
                }
            }

            /// <summary>
            /// Replaces each invalid file-name character with '_' and falls back to the default
            /// name for blank input.
            /// </summary>
            private static string SanitizeFileName(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return "SYMERIXTools";
                char[] invalid = Path.GetInvalidFileNameChars();
                string cleaned = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
                return string.IsNullOrWhiteSpace(cleaned) ? "SYMERIXTools" : cleaned;
            }
        }

        /// <summary>
        /// Persists Trace output to recent-trace.log under the temp folder. Lines are buffered in
        /// memory and appended in batches, and appends, trims and reads hold a session-wide named
        /// mutex so several processes can share the file. The file is read back to summarise recent
        /// exceptions for issue reports.
        /// </summary>
        private static class RecentTraceLog
        {
            /// <summary>
            /// One distinct "[EX]" signature seen within the lookback: its hit count, latest time,
            /// and up to three frames from the first stack trace that followed it.
            /// </summary>
            private sealed class ExceptionGroup
            {
                public int Count;
                public DateTime LastSeen;
                public string Signature { get; }
                public List<string> StackFrames { get; } = new List<string>(3);

                public ExceptionGroup(string signature)
                {
                    Signature = signature;
                }
            }

            /// <summary>
            /// Initialize adds this to Trace.Listeners. It routes every traced message into the
            /// pending buffer.
            /// </summary>
            private sealed class RecentTraceListener : TraceListener
            {
                public RecentTraceListener()
                {
                    Name = "SYMERIXToolsRecentTrace";
                }

                /// <summary>
                /// A write without a newline is treated as a whole line, so partial writes are
                /// never joined; blank fragments are dropped.
                /// </summary>
                public override void Write(string message)
                {
                    if (!string.IsNullOrWhiteSpace(message))
                        WriteLine(message);
                }

                public override void WriteLine(string message)
                {
                    try
                    {
                        lock (Sync)
                        {
                            BufferTraceLine(message);
                            // Writes to disk once 25 lines are buffered. Holding Sync keeps
                            // buffering and flushing from interleaving.
                            if (Pending.Count >= FlushThreshold)
                                FlushLocked();
                        }
                    }
                    catch
                    {
                        // Diagnostics must not affect normal operation.
                    }
                }

                /// <summary>
                /// Trace.Flush reaches this method and writes out whatever is buffered.
                /// </summary>
                public override void Flush()
                {
                    ExceptionHelper.RecentTraceLog.Flush();
                }
            }

            /// <summary>
            /// Once the file passes 256 KiB, it is cut back to roughly its last 128 KiB.
            /// </summary>
            private const int MaxCurrentLogBytes = 256 * 1024;
            private const int KeptCurrentLogBytes = 128 * 1024;
            private const int FlushThreshold = 25;
            private const int WriteRetries = 3;
            private const int WriteRetryDelayMs = 25;
            /// <summary>
            /// Longest wait for the cross-process mutex. If the wait times out, the disk operation
            /// is skipped.
            /// </summary>
            private const int FileMutexTimeoutMs = 500;
            /// <summary>
            /// When appends keep failing, the buffer keeps only the newest 250 lines.
            /// </summary>
            private const int MaxPendingLines = 250;
            /// <summary>
            /// The Local\ prefix scopes the named mutex to the current session, so processes in
            /// that session serialize their access to the trace file.
            /// </summary>
            private const string FileMutexName = @"Local\SYMERIXToolsRecentTraceLog";

            private static readonly object Sync = new object();
            /// <summary>
            /// Lines waiting to be written. They are cleared only after a successful append, so a
            /// failed write is tried again on the next flush.
            /// </summary>
            private static readonly List<string> Pending = new List<string>(FlushThreshold * 2);
            private static string _diagnosticsFolder;
            private static string _currentTracePath;
            private static int _initialized;
            /// <summary>
            /// Counts successful flushes; every tenth one checks the file size.
            /// </summary>
            private static int _writesSinceTrimCheck;

            /// <summary>
            /// Runs once per process. If any step throws, the listener is not added, and while the
            /// path is unset buffering does nothing.
            /// </summary>
            public static void Initialize(string appName)
            {
                if (Interlocked.Exchange(ref _initialized, 1) == 1)
                    return;

                try
                {
                    // Invalid file-name characters become '_'.
                    string safeAppName = string.IsNullOrWhiteSpace(appName) ? "SYMERIXTools" : new string((appName ?? "SYMERIXTools").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
                    _diagnosticsFolder = GetWritableDiagnosticsFolder(safeAppName);
                    _currentTracePath = Path.Combine(_diagnosticsFolder, "recent-trace.log");

                    Directory.CreateDirectory(_diagnosticsFolder);
                    // An existing file is trimmed at startup, with the trim forced even when the
                    // file is under the size limit.
                    EnsureTraceFile();
                    // Added last, so lines are captured only after the folder and file are in
                    // place.
                    Trace.Listeners.Add(new RecentTraceListener());
                }
                catch
                {
                    // Persistent trace logging is best-effort.
                }
            }

            /// <summary>
            /// Buffers the exception's full ToString and flushes at once, for unhandled-exception
            /// handlers where the process may exit next.
            /// </summary>
            public static void RecordCrash(Exception ex, string source)
            {
                try
                {
                    lock (Sync)
                    {
                        // NormalizeTraceMessage joins the text's lines with " | ", so the whole
                        // crash stays on one log line.
                        BufferTraceLine($"[{source}] {ex}");
                        FlushLocked();
                    }
                }
                catch (Exception diagEx)
                {
                    Trace.WriteLine(diagEx.Message);
                }
            }

            public static void Flush()
            {
                lock (Sync)
                    FlushLocked();
            }

            /// <summary>
            /// Flushes buffered lines, then scans the whole file. Each "[EX]" line within the
            /// lookback starts or updates a group keyed by its redacted "Type: Message" text, and
            /// the first "[STACKTRACE]" line after it supplies up to three frames. The top five
            /// groups by count, then by latest time, are printed and cut to maxCharacters. Returns
            /// "" when nothing matches or on any error.
            /// </summary>
            public static string GetRecentExceptionTraceForReport(TimeSpan lookback, int maxCharacters)
            {
                try
                {
                    Flush();
                    if (string.IsNullOrWhiteSpace(_currentTracePath) || !File.Exists(_currentTracePath))
                        return "";

                    // Uses local time, matching the timestamps that LogLine and BufferTraceLine
                    // write.
                    DateTime cutoff = DateTime.Now - lookback;
                    var groups = new Dictionary<string, ExceptionGroup>(StringComparer.Ordinal);
                    ExceptionGroup current = null;

                    foreach (var rawLine in ReadAllLinesSnapshot(_currentTracePath))
                    {
                        // Lines without a leading timestamp are skipped without resetting the
                        // current group.
                        if (!TryReadTraceTimestamp(rawLine, out DateTime timestamp))
                            continue;

                        // A line older than the cutoff resets the current group, so an old stack
                        // trace is never attached to a newer exception.
                        if (timestamp < cutoff)
                        {
                            current = null;
                            continue;
                        }

                        string message = StripTimestamp(rawLine);
                        if (message.StartsWith("[EX]", StringComparison.Ordinal))
                        {
                            // Substring(4) drops "[EX]". The rest, such as "System.IO.IOException:
                            // message", becomes the group key after user-path redaction.
                            string signature = Redact(message.Substring(4).Trim());
                            if (!groups.TryGetValue(signature, out current))
                            {
                                current = new ExceptionGroup(signature);
                                groups[signature] = current;
                            }

                            current.Count++;
                            current.LastSeen = timestamp;
                        }
                        else if (current != null && message.StartsWith("[STACKTRACE]", StringComparison.Ordinal) && current.StackFrames.Count == 0)
                        {
                            // Only the first stack trace after a matching "[EX]" line fills the
                            // frames; later ones are ignored because the list is no longer empty.
                            foreach (var frame in ExtractStackFrames(message.Substring("[STACKTRACE]".Length).Trim()))
                            {
                                current.StackFrames.Add(Redact(frame));
                                if (current.StackFrames.Count >= 3)
                                    break;
                            }
                        }
                    }

                    if (groups.Count == 0)
                        return "";

                    // Example: with groups seen 4, 2 and 2 times, the 4-count group prints first,
                    // then the more recent of the two 2-count groups.
                    var grouped = groups.Values
                        .OrderByDescending(g => g.Count)
                        .ThenByDescending(g => g.LastSeen)
                        .Take(5)
                        .ToList();

                    var sb = new StringBuilder();
                    foreach (var group in grouped)
                    {
                        // The header shows the hit count, for example "[EX][#3][Trace] Type:
                        // message", followed by indented frames.
                        sb.AppendLine($"[EX][#{group.Count}][Trace] {group.Signature}");
                        foreach (var frame in group.StackFrames)
                            sb.AppendLine($"    at {frame}");
                    }

                    var result = sb.ToString().TrimEnd();
                    // A maxCharacters of zero or less disables the cut. Otherwise the text is
                    // truncated with no marker.
                    if (maxCharacters > 0 && result.Length > maxCharacters)
                        result = result.Substring(0, maxCharacters);
                    return result;
                }
                catch
                {
                    return "";
                }
            }

            /// <summary>
            /// Falls back to the application folder only if building the temp path throws.
            /// </summary>
            private static string GetWritableDiagnosticsFolder(string safeAppName)
            {
                try
                {
                    return Path.Combine(Path.GetTempPath(), safeAppName);
                }
                catch
                {
                    return Path.Combine(AppContext.BaseDirectory, safeAppName);
                }
            }

            /// <summary>
            /// Runs under the file mutex and is skipped if the mutex is not obtained within 500 ms.
            /// </summary>
            private static void EnsureTraceFile()
            {
                TryRunWithFileMutex(EnsureTraceFileNoLock);
            }

            /// <summary>
            /// An existing file is rewritten to its last 128 KiB; a missing file is created empty.
            /// </summary>
            private static void EnsureTraceFileNoLock()
            {
                if (File.Exists(_currentTracePath))
                {
                    TrimCurrentLogIfNeededNoLock(force: true);
                    return;
                }

                using (new FileStream(_currentTracePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                {
                }
            }

            /// <summary>
            /// Flattens the message to one line, makes sure it starts with a timestamp, then caps
            /// the buffer. Does nothing until Initialize has set the path.
            /// </summary>
            private static void BufferTraceLine(string message)
            {
                if (string.IsNullOrWhiteSpace(_currentTracePath))
                    return;

                var flat = NormalizeTraceMessage(message);
                // LogLine output already carries a timestamp; adding a second one would double it.
                if (TryReadTraceTimestamp(flat, out _))
                {
                    Pending.Add(flat);
                }
                else
                {
                    DateTime now = DateTime.Now;
                    string timestamp = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    Pending.Add("[" + timestamp + "] " + flat);
                }
                TrimPendingBufferIfNeeded();
            }

            /// <summary>
            /// Joins every pending line into one payload, so the batch lands in a single append
            /// under one mutex hold.
            /// </summary>
            private static void FlushLocked()
            {
                if (Pending.Count == 0 || string.IsNullOrWhiteSpace(_currentTracePath))
                    return;

                var sb = new StringBuilder(Pending.Count * 128);
                foreach (var line in Pending)
                    sb.Append(line).Append(Environment.NewLine);
                string payload = sb.ToString();

                // On failure the lines stay buffered for the next flush.
                if (!AppendWithRetry(_currentTracePath, payload))
                    return;

                Pending.Clear();

                // The size check runs on every tenth successful flush, not on every write.
                if (++_writesSinceTrimCheck >= 10)
                {
                    _writesSinceTrimCheck = 0;
                    TrimCurrentLogIfNeeded();
                }
            }

            /// <summary>
            /// True only if the mutex was obtained and the append itself succeeded.
            /// </summary>
            private static bool AppendWithRetry(string path, string payload)
            {
                bool wrote = false;
                return TryRunWithFileMutex(() => { wrote = AppendNoLockWithRetry(path, payload); })
                       && wrote;
            }

            /// <summary>
            /// Tries up to three times, 25 ms apart, when an IOException such as a sharing conflict
            /// occurs; any other exception fails at once. FileShare.Read lets readers open the file
            /// during the write.
            /// </summary>
            private static bool AppendNoLockWithRetry(string path, string payload)
            {
                for (int attempt = 0; attempt < WriteRetries; attempt++)
                {
                    try
                    {
                        using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                        using var sw = new StreamWriter(fs, Encoding.UTF8);
                        sw.Write(payload);
                        return true;
                    }
                    catch (IOException)
                    {
                        if (attempt == WriteRetries - 1)
                            return false;
                        try { Thread.Sleep(WriteRetryDelayMs); } catch { }
                    }
                    catch
                    {
                        return false;
                    }
                }
                return false;
            }

            private static void TrimCurrentLogIfNeeded(bool force = false)
            {
                TryRunWithFileMutex(() => TrimCurrentLogIfNeededNoLock(force));
            }

            /// <summary>
            /// Without force, nothing happens until the file exceeds 256 KiB. It is then rewritten
            /// with its last 128 KiB, starting at a whole line.
            /// </summary>
            private static void TrimCurrentLogIfNeededNoLock(bool force = false)
            {
                try
                {
                    var info = new FileInfo(_currentTracePath);
                    if (!info.Exists) return;
                    if (!force && info.Length <= MaxCurrentLogBytes) return;

                    string tail = ReadFileTail(_currentTracePath, KeptCurrentLogBytes);
                    File.WriteAllText(_currentTracePath, tail);
                }
                catch
                {
                    // Best-effort log maintenance.
                }
            }

            /// <summary>
            /// Runs the action while holding the named mutex, waiting up to 500 ms. Returns false,
            /// without running the action, if the mutex is not obtained; also returns false if
            /// anything throws, including the action itself.
            /// </summary>
            private static bool TryRunWithFileMutex(Action action)
            {
                bool acquired = false;
                Mutex mutex = null;
                try
                {
                    mutex = new Mutex(false, FileMutexName);
                    try
                    {
                        // WaitOne returns false when the timeout expires.
                        acquired = mutex.WaitOne(FileMutexTimeoutMs);
                    }
                    catch (AbandonedMutexException)
                    {
                        // Abandoned by a process that exited - safe to take ownership and continue.
                        acquired = true;
                    }
                    if (!acquired)
                        return false;
                    action();
                    return true;
                }
                catch
                {
                    // Best-effort cross-process coordination. If we cannot lock, skip the disk
                    // operation rather than risking partial / corrupt content.
                    return false;
                }
                finally
                {
                    // Released only when owned, because ReleaseMutex throws on a mutex the thread
                    // does not own.
                    if (acquired)
                    {
                        try { mutex.ReleaseMutex(); } catch { }
                    }
                    mutex?.Dispose();
                }
            }

            /// <summary>
            /// Reads the last maxBytes bytes and, when reading started mid-file, drops the first,
            /// possibly partial, line. Example: for a 300 KiB file and a 128 KiB limit, reading
            /// starts at 172 KiB and the result begins after the first newline found there.
            /// </summary>
            private static string ReadFileTail(string path, int maxBytes)
            {
                var info = new FileInfo(path);
                if (!info.Exists) return "";

                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long start = Math.Max(0L, fs.Length - maxBytes);
                fs.Seek(start, SeekOrigin.Begin);
                using var sr = new StreamReader(fs, Encoding.UTF8, true);
                var text = sr.ReadToEnd();
                if (start > 0)
                {
                    int firstBreak = text.IndexOf('\n');
                    // If the only newline is the last character, the text is kept whole rather
                    // than returned empty.
                    if (firstBreak >= 0 && firstBreak < text.Length - 1)
                        text = text.Substring(firstBreak + 1);
                }
                return text;
            }

            /// <summary>
            /// Reads under the mutex when it can; otherwise reads without it, since
            /// FileShare.ReadWrite allows that while another process appends.
            /// </summary>
            private static List<string> ReadAllLinesSnapshot(string path)
            {
                var lines = new List<string>();
                if (TryRunWithFileMutex(() => { lines = ReadAllLinesShared(path).ToList(); }))
                    return lines;
                try { return ReadAllLinesShared(path).ToList(); }
                catch { return new List<string>(); }
            }

            /// <summary>
            /// A lazy iterator: the file stays open until enumeration ends, which is why callers
            /// materialize it with ToList.
            /// </summary>
            private static IEnumerable<string> ReadAllLinesShared(string path)
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8, true);
                string line;
                while ((line = sr.ReadLine()) != null)
                    yield return line;
            }

            /// <summary>
            /// Removes every leading "[timestamp]" block; for example, "[t1] [t2] [EX] ..." becomes
            /// "[EX] ...".
            /// </summary>
            private static string StripTimestamp(string line)
            {
                string trimmed = line;
                while (TryReadTraceTimestamp(trimmed, out _))
                {
                    int close = trimmed.IndexOf(']');
                    // Stops when nothing follows the closing bracket, leaving the line as it is.
                    if (close < 0 || close + 2 > trimmed.Length)
                        break;
                    trimmed = trimmed.Substring(close + 1).TrimStart();
                }
                return trimmed;
            }

            /// <summary>
            /// True only for a line that starts with "[", then exactly a "yyyy-MM-dd HH:mm:ss.fff"
            /// timestamp, then "]". That timestamp is 23 characters, so with brackets a match needs
            /// at least 25.
            /// </summary>
            private static bool TryReadTraceTimestamp(string line, out DateTime timestamp)
            {
                timestamp = default;
                if (string.IsNullOrWhiteSpace(line) || line.Length < 25 || line[0] != '[')
                    return false;

                int close = line.IndexOf(']');
                if (close <= 1)
                    return false;

                string text = line.Substring(1, close - 1);
                return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp);
            }

            /// <summary>
            /// Each CRLF, CR or LF becomes " | ", keeping a multi-line message on one log line.
            /// ExtractStackFrames splits on the same separator.
            /// </summary>
            private static string NormalizeTraceMessage(string message)
            {
                return (message ?? "").Replace("\r\n", " | ").Replace("\r", " | ").Replace("\n", " | ");
            }

            /// <summary>
            /// Splits a flattened stack trace into frames, removing each leading "at " and skipping
            /// empty parts.
            /// </summary>
            private static IEnumerable<string> ExtractStackFrames(string stackTrace)
            {
                if (string.IsNullOrWhiteSpace(stackTrace))
                    yield break;

                string normalized = NormalizeTraceMessage(stackTrace);
                foreach (var rawPart in normalized.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var part = rawPart.Trim();
                    if (part.StartsWith("at ", StringComparison.Ordinal))
                        part = part.Substring(3).TrimStart();
                    if (part.Length > 0)
                        yield return part;
                }
            }

            /// <summary>
            /// Drops the oldest lines first.
            /// </summary>
            private static void TrimPendingBufferIfNeeded()
            {
                int overflow = Pending.Count - MaxPendingLines;
                if (overflow > 0)
                    Pending.RemoveRange(0, overflow);
            }

            /// <summary>
            /// Matches a drive letter followed by \Users\ and one folder name, the usual Windows
            /// profile path.
            /// </summary>
            private static readonly System.Text.RegularExpressions.Regex UserPathRegex =
                new System.Text.RegularExpressions.Regex(@"[A-Za-z]:\\Users\\[^\\]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

            /// <summary>
            /// Replaces every matched profile prefix with %USER%. Because it works by pattern
            /// rather than by the current user's actual path, it masks any user's profile path.
            /// </summary>
            private static string Redact(string s)
            {
                if (string.IsNullOrEmpty(s)) return s;
                return UserPathRegex.Replace(s, "%USER%");
            }
        }
    }
}
