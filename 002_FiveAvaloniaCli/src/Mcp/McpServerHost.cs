/*
 * Hosts an MCP server that serves the wizard and TimePoint tools, either over stdio or over
 * Streamable HTTP at a URL built from the command line. RunAsync parses the flags and picks one of
 * two hosting paths. Both paths register the same singleton services and tool classes, and add the
 * live tools only when --include-live is given. TimePointJobs is one shared singleton: it allows a
 * single running job, keeps at most 32 entries, and answers polls and cancels by job ID.
 * TimePointMcpTools either runs the wizard inline and returns its result with the collected
 * progress, or starts a background job and returns the ID that timepoint_job polls.
 */
using System.ComponentModel;
using System.Text.Json;
using FiveAvalonia.Services;
using FiveAvalonia.Services.LiveMcp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace FiveAvalonia.Cli.Mcp;

/// <summary>In-app MCP server (`FiveAvalonia.Cli serve-mcp`): stdio, or localhost-only Streamable HTTP.</summary>
internal static class McpServerHost
{
    const string DefaultHost = "127.0.0.1";
    const int DefaultPort = 8765;

    /// <summary>
    /// Matches any of four aliases, ignoring case, and returns false for every other string. A null
    /// arg throws because Equals is called on it.
    /// </summary>
    public static bool IsServeCommand(string arg) =>
        arg.Equals("serve-mcp", StringComparison.OrdinalIgnoreCase)
        || arg.Equals("mcp-serve", StringComparison.OrdinalIgnoreCase)
        || arg.Equals("serve", StringComparison.OrdinalIgnoreCase)
        || arg.Equals("mcp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans the arguments left to right, so later flags override earlier ones: "--stdio --http"
    /// ends in HTTP mode. Returns 0 after help or a normal shutdown. Bad arguments throw
    /// ArgumentException instead of returning a code.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // HTTP is the transport unless --stdio appears, and a later --http turns it back off.
        bool stdio = false;
        bool includeLive = false;
        string host = DefaultHost;
        int port = DefaultPort;
        string? urlOverride = null;

        for (int i = 0; i < args.Length; i++)
        {
            // Trimming lets a whitespace-only argument reach the last branch, where
            // IsNullOrWhiteSpace skips it instead of rejecting it.
            string a = args[i].Trim();
            if (a.Equals("--stdio", StringComparison.OrdinalIgnoreCase)) stdio = true;
            else if (a.Equals("--include-live", StringComparison.OrdinalIgnoreCase)) includeLive = true;
            else if (a.Equals("--http", StringComparison.OrdinalIgnoreCase)) stdio = false;
            else if (a.Equals("--port", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // Each value-taking flag needs another argument after it. If --port is last, its
                // condition fails and the flag falls through to the unexpected-argument throw. ++i
                // consumes the value so it is not parsed again as a flag. "--port 0" and "--port
                // abc" both throw, while "--port 8080" is accepted.
                if (!int.TryParse(args[++i], out port) || port is < 1 or > 65535)
                    throw new ArgumentException("--port needs a value from 1 to 65535.");
            }
            else if ((a.Equals("--host", StringComparison.OrdinalIgnoreCase)
                      || a.Equals("--bind", StringComparison.OrdinalIgnoreCase)) && i + 1 < args.Length)
                host = args[++i].Trim();
            else if ((a.Equals("--urls", StringComparison.OrdinalIgnoreCase)
                      || a.Equals("--url", StringComparison.OrdinalIgnoreCase)) && i + 1 < args.Length)
                urlOverride = args[++i].Trim();
            else if (a.Equals("--help", StringComparison.OrdinalIgnoreCase) || a.Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                // Help returns at once, before any later arguments are checked and before any
                // server starts.
                PrintUsage();
                return 0;
            }
            else if (!string.IsNullOrWhiteSpace(a))
                throw new ArgumentException(
                    $"Unexpected serve-mcp argument '{a}'. Use --stdio | --http | --port <n> | --host <addr> | --urls <url>.");
        }

        return stdio
            ? await RunStdioAsync(includeLive).ConfigureAwait(false)
            : await RunHttpAsync(urlOverride ?? $"http://{host}:{port}", includeLive).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds an ASP.NET Core web app listening on url. Because the services are singletons, every
    /// HTTP request shares one TimePointJobs and its single-job rule. Returns 0 once the host
    /// stops.
    /// </summary>
    static async Task<int> RunHttpAsync(string url, bool includeLive)
    {
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder();
        // Clearing the default providers and setting the stderr threshold to Trace sends every log
        // level to stderr, next to the banner below.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.WebHost.UseUrls(url);
        // The container creates these once and disposes the disposable ones at shutdown, so
        // disposing TimePointJobs cancels any job still running when the server exits.
        builder.Services.AddSingleton<HeadlessToolRunner>();
        builder.Services.AddSingleton<ImageFolderMetadataWizardSessionStore>();
        builder.Services.AddSingleton<TimePointJobs>();
        builder.Services.AddSingleton<LiveMcpClient>();
        // Tool classes get their constructor arguments from these registrations;
        // TimePointMcpTools, for example, receives the runner and the shared job store.
        var server = builder.Services
            .AddMcpServer()
            .WithHttpTransport()
            .WithTools<WizardMcpTools>()
            .WithTools<TimePointMcpTools>();
        // WithTools changes the same builder, so its return value is not needed; without the flag
        // the live tools are never exposed.
        if (includeLive)
            server.WithTools<LiveMcpTools>();
        var app = builder.Build();
        // Adds the MCP endpoints to the app; the registration command printed below points at the
        // bare url.
        app.MapMcp();
        Console.Error.WriteLine($"FiveAvalonia wizard MCP server (HTTP) listening on {url}");
        Console.Error.WriteLine("Register with Claude Code:");
        Console.Error.WriteLine($"  claude mcp add --transport http fiveavalonia-wizards {url.TrimEnd('/')}");
        // This list is fixed text. It is not built from the registered tools and does not change
        // with includeLive, so it has to be updated by hand when tools change.
        Console.Error.WriteLine(
            "Serving wizard tools: wavelength_settings_op, segmentation_preview, segmentation_settings_create, "
            + "degeneration_index_preview, degeneration_index_settings_create, "
            + "pick_plate_preview, pick_plate_create, "
            + "image_folder_metadata_preview, image_folder_metadata_create, "
            + "timepoint_inspect, timepoint_wizard, timepoint_measure_start, timepoint_job");
        Console.Error.WriteLine("Press Ctrl+C to stop.");
        // Blocks until the host shuts down, for example on Ctrl+C.
        await app.RunAsync().ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Same services and tools as the HTTP path, but on a generic host with no URL or web server;
    /// the protocol travels over stdin and stdout.
    /// </summary>
    static async Task<int> RunStdioAsync(bool includeLive)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // Stdout carries the MCP messages, so with the stderr threshold at Trace every log line
        // goes to stderr and none mixes into the protocol stream.
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Services.AddSingleton<HeadlessToolRunner>();
        builder.Services.AddSingleton<ImageFolderMetadataWizardSessionStore>();
        builder.Services.AddSingleton<TimePointJobs>();
        builder.Services.AddSingleton<LiveMcpClient>();
        var server = builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithTools<WizardMcpTools>()
            .WithTools<TimePointMcpTools>();
        if (includeLive)
            server.WithTools<LiveMcpTools>();
        // Runs until the host stops, then returns 0.
        await builder.Build().RunAsync().ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Usage goes to stderr, like all other output of this class.
    /// </summary>
    static void PrintUsage()
    {
        Console.Error.WriteLine("FiveAvalonia.Cli serve-mcp — run the wizard MCP server");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Usage:");
        Console.Error.WriteLine("  FiveAvalonia.Cli serve-mcp [--http] [--host 127.0.0.1] [--port 8765] [--urls <url>]");
        Console.Error.WriteLine("  FiveAvalonia.Cli serve-mcp --stdio");
        Console.Error.WriteLine("  FiveAvalonia.Cli serve-mcp --stdio --include-live  (wizards + running GUI tools)");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Default: HTTP on http://127.0.0.1:8765 (localhost only).");
        Console.Error.WriteLine("Serves the wizard families (wavelength / segmentation / degeneration-index / pick-plate / image-folder metadata / timepoint).");
    }
}

/// <summary>One TimePoint job per server, with pollable progress and bounded result retention.</summary>
public sealed class TimePointJobs : IDisposable
{
    /// <summary>
    /// Each job is its own progress sink. Report overwrites Message, so a poll only shows the
    /// latest line. Volatile is used because the worker writes Message without taking _gate while
    /// Status reads it.
    /// </summary>
    private sealed class Job : IProgress<string>
    {
        /// <summary>
        /// Owned per job; its token is the one passed to run, and Status or Dispose cancel it.
        /// </summary>
        public readonly CancellationTokenSource Cancellation = new();
        /// <summary>
        /// Start replaces this placeholder inside the same lock that adds the job, so no caller
        /// holding _gate sees a job without its real task.
        /// </summary>
        public Task Task = Task.CompletedTask;
        /// <summary>
        /// Result, Error and Cancelled are written by the worker; Status exposes them only after
        /// Task.IsCompleted is true.
        /// </summary>
        public object? Result;
        public string? Error;
        public string Message = "Starting";
        public bool Cancelled;
        public void Report(string value) => Volatile.Write(ref Message, value);
    }

    /// <summary>
    /// Guards _jobs and _disposed; Start, Status and Dispose all take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Job> _jobs = new();
    private bool _disposed;

    /// <summary>
    /// Throws if the store is disposed or any stored job is still running. At 32 entries it removes
    /// the first key the dictionary enumerates. Then it stores a new job and starts run on the
    /// thread pool, passing the job as the progress sink. Returns the new ID at once, without
    /// waiting for the work.
    /// </summary>
    public string Start(Func<IProgress<string>, CancellationToken, Task<object?>> run)
    {
        Job job;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Finished jobs never block a new one; only a task that is not yet complete does.
            foreach (Job active in _jobs.Values)
                if (!active.Task.IsCompleted)
                    throw new InvalidOperationException(
                        "A TimePoint operation is already running. Check or cancel that job first.");
            // After the loop above, every stored job is complete, so disposing the removed job's
            // token source cannot disturb a running worker. The count never goes above 32.
            if (_jobs.Count >= 32)
            {
                string? oldest = null;
                foreach (string key in _jobs.Keys) { oldest = key; break; }
                if (oldest != null) { _jobs[oldest].Cancellation.Dispose(); _jobs.Remove(oldest); }
            }
            // "N" formats the GUID as 32 hex digits with no hyphens.
            string id = Guid.NewGuid().ToString("N");
            job = new Job();
            _jobs.Add(id, job);
            // Every exception from run is caught inside the lambda, so the task itself always
            // completes normally and the state comes from Cancelled and Error. Any
            // OperationCanceledException counts as cancelled, and only the message of another
            // exception is kept.
            job.Task = Task.Run(async () =>
            {
                try { job.Result = await run(job, job.Cancellation.Token); }
                catch (OperationCanceledException) { job.Cancelled = true; }
                catch (Exception ex) { job.Error = ex.Message; }
            });
            return id;
        }
    }

    /// <summary>
    /// Unknown IDs, including removed ones, throw. Cancel only affects a job that is still running.
    /// State trace: running with cancel requested gives "cancelling"; done after a cancel exception
    /// gives "cancelled"; done with Error set gives "failed"; otherwise "completed".
    /// </summary>
    public object Status(string id, bool cancel = false)
    {
        lock (_gate)
        {
            if (!_jobs.TryGetValue(id, out var job))
                throw new ArgumentException("Unknown job ID (jobs belong to this MCP server process).");
            if (cancel && !job.Task.IsCompleted) job.Cancellation.Cancel();
            // Read after the cancel request, so a call with cancel=true on a running job reports
            // "cancelling" in the same reply.
            bool done = job.Task.IsCompleted;
            return new
            {
                jobId = id,
                state = !done
                    ? (job.Cancellation.IsCancellationRequested ? "cancelling" : "running")
                    : job.Cancelled ? "cancelled"
                    : job.Error != null ? "failed"
                    : "completed",
                message = Volatile.Read(ref job.Message),
                result = done ? job.Result : null,
                error = done ? job.Error : null
            };
        }
    }

    /// <summary>
    /// Marks the store disposed so Start throws, and signals every stored job's token. It does not
    /// wait for the tasks or dispose their token sources, and Status keeps working afterward. A
    /// second call only repeats the cancels.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            foreach (Job job in _jobs.Values) job.Cancellation.Cancel();
        }
    }
}

/// <summary>MCP tools exposing the TimePoint Time Regions wizard over a loaded plate's data folder.</summary>
[McpServerToolType]
public sealed class TimePointMcpTools(HeadlessToolRunner runner, TimePointJobs jobs)
{
    /// <summary>
    /// Runs inline with default options and is tied to the MCP request's token, not to the job
    /// store.
    /// </summary>
    [McpServerTool(Name = "timepoint_inspect")]
    [Description("Inspect a plate's wells, zero-based metadata FOVs, acquired timepoints and one-based wavelengths. Does not run segmentation or write results. Use before choosing a field; FOV alignment across fields or plates is never assumed.")]
    public Task<CallToolResult> Inspect(string folder, CancellationToken cancellationToken = default) =>
        Run(folder, new TimePointWizardOptions(), cancellationToken);

    [McpServerTool(Name = "timepoint_wizard")]
    [Description("Headless fixed-ROI wizard with the Time Regions panel's tools. options.Operation: find, configure, preview (inspect also accepted), clear (Clear Well: Well, optional Fov for one field), draw (Well, Fov, Shape Ellipse/Rectangle/Triangle/NGon/Circle/Line, Sides for NGon, box Left/Top/Width/Height in full-resolution field pixels, optional Name and Class; a Line runs from (Left,Top) to (Left+Width,Top+Height)), remove (RoiIds, the numbers on the preview) and edit (RoiIds with Name/Class, MoveX/MoveY to move, or one RoiId with a new box to redraw). Empty Name/Class clears that label; omitted fields are kept. Custom classes persist in the definition. Each editing call needs the previous DefinitionJson (draw may start without one) and returns a new DefinitionJson and a preview of the field; RotateDegrees 0/90/180/270 turns the preview. inspect returns ElapsedSeconds per timepoint. Find uses Adaptive Otsu + Shape Based Splitting at each field's earliest timepoint. Requires SettingsJson. FindScope: Globally (all wells; omit Well/Fov), PerWell (requires Well), Field (requires Well and zero-based Fov). Omitted scope infers Field from Well+Fov, PerWell from Well, otherwise Globally. DefinitionJson accepts GUI ROI_Metadata.json or a previous ROI_Definition.json and preserves manual, edited and legacy masks; repeat Find replaces untouched generated masks in the processed scope. Size overrides MinimumSizePixels/MaximumSizePixels use full-resolution area (GUI area times Seg bin squared). SubtractBackground=true splits touching cells: after the normal find, a pass with a background 1.5x the objects' median radius subtracted replaces an object by the two or more pieces inside it when they cover at least half of it. Clumps up to 5x MaximumSizePixels are split the same way and kept only as pieces within the size limits; nothing else is dropped or added. Preview requires Well/Fov and accepts Timepoint and one-based Wavelength. A batch find returns one representative preview identified by PreviewField. CollarPercent 0–20 (default 0), DriftScope None/PerWell/PerObject/Hybrid, DriftEvery (default 25), DriftModel FollowSamples/Line. MaxParallel=0 uses Segmentation's CPU budget with an eight-worker minimum; positive values override it. PrefetchParallelism independently sets image readers (0=automatic). Use timepoint_wizard_start for long global finds or an authorized automated run. Masks can be imported with five_import_time_regions. Suggest PerWell drift for stable structures. ROI IDs are reference masks, not tracked cell identities. This collar percentage differs from full segmentation's collarPixels.")]
    public Task<CallToolResult> Wizard(string folder, TimePointWizardOptions options, CancellationToken cancellationToken = default)
    {
        // Measure and run are accepted only through the background job tools; here they throw
        // before any work starts. Matching ignores case.
        if (options.Operation.Equals("measure", StringComparison.OrdinalIgnoreCase)
            || options.Operation.Equals("run", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Use timepoint_wizard_start or timepoint_measure_start for measurements, then timepoint_job to check progress.");
        return Run(folder, options, cancellationToken);
    }

    [McpServerTool(Name = "timepoint_wizard_start")]
    [Description("Start any headless TimePoint workflow as a cancellable background job, returning immediately. Operation=find creates masks globally/per well/per field; Operation=run finds masks then measures all masks across acquired timepoints without GUI interaction. Use run when the user has authorized automated processing with these settings. Find/run require SettingsJson; optional DefinitionJson preserves manual, edited and legacy masks while replacing untouched generated masks in the processed scope. FindScope Globally requires no Well/Fov; PerWell requires Well; Field requires Well and zero-based Fov. MaxParallel=0 automatically follows the Segmentation CPU budget with minimum eight workers; positive values override it. PrefetchParallelism independently sets image readers (0=automatic). OutputFolder redirects outputs. Read well and within-well progress using timepoint_job; cancel=true stops the job. One TimePoint job runs per server; keep the server alive.")]
    public object WizardStart(string folder, TimePointWizardOptions options)
    {
        // A record with-expression makes a shallow copy, so the background job holds its own
        // options object instead of the caller's.
        var definition = options with { };
        // If another job is still running, Start throws and the error reaches the MCP caller
        // before any ID exists. The "running" returned below is fixed text; the job may already
        // have finished.
        string id = jobs.Start((progress, token) =>
            runner.RunTimePointWizardAsync(folder, definition, progress, token));
        return new { jobId = id, state = "running" };
    }

    [McpServerTool(Name = "timepoint_measure_start")]
    [Description("Start a cancellable background measurement of accepted fixed ROIs over all acquired timepoints in their own fields. Requires DefinitionJson; SettingsJson is needed for drift if absent from the definition. Raw ROI and optional collar statistics go in one file; collar excludes all ROI interiors and columns exist only for nonempty collars. Returns a job ID immediately. MaxParallel sets compute workers; PrefetchParallelism independently sets image readers (0=automatic). OutputFolder redirects results away from the plate; omitted uses the GUI's output convention. One job runs per server. Keep this server alive, poll timepoint_job with backoff, and report completion/failure. Does not re-segment or establish persistent cell identities.")]
    public object MeasureStart(string folder, TimePointWizardOptions options)
    {
        // Forces Operation to "measure" whatever the client sent, keeping every other option.
        var definition = options with { Operation = "measure" };
        string id = jobs.Start((progress, token) =>
            runner.RunTimePointWizardAsync(folder, definition, progress, token));
        return new { jobId = id, state = "running" };
    }

    [McpServerTool(Name = "timepoint_job")]
    [Description("Get progress and final output paths for a TimePoint job in this server. Set cancel=true to request cancellation; state remains cancelling until the worker stops. Completed output is retained for the most recent 32 jobs. Server exit cancels running work.")]
    public object Job(string jobId, bool cancel = false) => jobs.Status(jobId, cancel);

    /// <summary>
    /// Collects progress lines in a ListProgress and hands them, with the result, to BuildResult
    /// under the "timepoint-wizard" tag. Exceptions from the runner propagate to the MCP caller.
    /// </summary>
    async Task<CallToolResult> Run(string folder, TimePointWizardOptions options, CancellationToken token)
    {
        var progress = new WizardMcpTools.ListProgress();
        object result = await runner.RunTimePointWizardAsync(folder, options, progress, token);
        return WizardMcpTools.BuildResult("timepoint-wizard", result, progress);
    }
}
