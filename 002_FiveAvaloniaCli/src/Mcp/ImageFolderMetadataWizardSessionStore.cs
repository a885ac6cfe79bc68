/*
 * Runs a step-by-step wizard that builds metadata for an image folder, and hosts an MCP server
 * that connects clients to a running GUI. Each wizard session holds the answers given so far, the
 * questions still open and a last-touched time. Preview merges new answers, can accept one
 * suggested value, reruns the wizard and records which questions are still open. Create runs the
 * wizard again and writes the metadata only when nothing is left open, then drops the session. The
 * host class reads command-line flags and starts the MCP tool server over HTTP or stdio, or prints
 * registration instructions.
 */
using System.Collections.Concurrent;
using System.Globalization;
using FIVE.VelveRia;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace FiveAvalonia.Cli.Mcp;

/// <summary>
/// Sessions live only in memory, so they are lost when the process ends. Every public call locks
/// the chosen session's Gate before touching its answers or question sets.
/// </summary>
public sealed class ImageFolderMetadataWizardSessionStore
{
    /// <summary>
    /// Sessions idle for longer than two hours are purged at the start of Preview; Create does not
    /// purge them.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(2);
    /// <summary>
    /// Session ids are matched case-insensitively, and a trimmed id is used for lookups.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);

    public ImageFolderMetadataWizardSessionPreview Preview(
        string? folder,
        string? sessionId,
        string? acceptQuestionKey,
        string? plateId,
        string? defaultWellLabel,
        string? fileRole,
        int? fovStart,
        double? pixelWidthUm,
        double? pixelHeightUm,
        string[]? wavelengthLabels,
        ImageFolderFileOverride[]? fileAssignments)
    {
        // Checks the folder before any session work, so a missing directory fails without creating
        // a session.
        var normalizedFolder = NormalizeFolder(folder);
        RemoveExpiredSessions();
        var session = ResolveSession(normalizedFolder, sessionId);

        lock (session.Gate)
        {
            // Answers are merged before acceptQuestionKey is handled, and PendingQuestions still
            // holds the questions from the previous call. On a brand-new session it is empty, so
            // any acceptQuestionKey fails on the first call.
            ApplyAnswers(
                session, plateId, defaultWellLabel, fileRole, fovStart,
                pixelWidthUm, pixelHeightUm, wavelengthLabels, fileAssignments);
            if (!string.IsNullOrWhiteSpace(acceptQuestionKey))
                AcceptQuestion(session, acceptQuestionKey.Trim());

            var preview = ImageFolderMetadataWizard.Preview(session.Folder, session.Answers);
            // The pending list is refreshed from this run before canCreate is worked out, so
            // questions the wizard has just raised count as open.
            UpdatePendingQuestions(session, preview);
            session.LastTouchedUtc = DateTime.UtcNow;
            // Both checks are needed. A question raised by an earlier run that has not been
            // answered stays pending even when the wizard no longer asks it.
            var canCreate = preview.Questions.Count == 0 && GetUnresolvedQuestions(session).Count == 0;
            return new ImageFolderMetadataWizardSessionPreview(
                session.Id, preview.Folder, preview.OutputPath, preview.ExistingMetadata,
                preview.ImageCount, preview.ImageFiles, preview.Draft, preview.DraftJson,
                preview.Evidence, GetUnresolvedQuestions(session), preview.Warnings, canCreate,
                preview.PresentationHint,
                canCreate
                    ? "Call image_folder_metadata_create with this sessionId."
                    : "Answer the first unresolved question or pass acceptQuestionKey to explicitly accept its suggested value.");
        }
    }

    public ImageFolderMetadataWizardSessionCreateResult Create(
        string? folder, string? sessionId, bool overwrite)
    {
        var normalizedFolder = NormalizeFolder(folder);
        // Looks up the trimmed id as Preview does, but Create never starts a new session, so
        // Preview must have been called first.
        if (string.IsNullOrWhiteSpace(sessionId) || !_sessions.TryGetValue(sessionId.Trim(), out var session))
            throw new InvalidOperationException(
                "A valid image-folder metadata wizard sessionId is required. Call image_folder_metadata_preview first.");
        if (!string.Equals(session.Folder, normalizedFolder, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The wizard session belongs to a different image folder.");

        lock (session.Gate)
        {
            // Runs the wizard again under the lock, because the folder contents may have changed
            // since the last preview.
            var preview = ImageFolderMetadataWizard.Preview(session.Folder, session.Answers);
            UpdatePendingQuestions(session, preview);
            var unresolved = GetUnresolvedQuestions(session);
            if (preview.Questions.Count > 0 || unresolved.Count > 0)
            {
                var keys = string.Join(", ", unresolved.Select(question => question.Key));
                throw new InvalidOperationException(
                    "Metadata creation is blocked until every returned wizard question is answered or explicitly accepted. Unresolved: " +
                    (string.IsNullOrWhiteSpace(keys) ? "wizard validation" : keys) + ".");
            }

            var result = ImageFolderMetadataWizard.Create(session.Folder, session.Answers, overwrite);
            // The session is removed only after ImageFolderMetadataWizard.Create returns. If it
            // throws, the session stays and can be retried.
            _sessions.TryRemove(session.Id, out _);
            return new ImageFolderMetadataWizardSessionCreateResult(session.Id, result);
        }
    }

    private Session ResolveSession(string folder, string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            // The "N" format gives 32 hex digits without hyphens. TryAdd fails only if that id is
            // already stored.
            var session = new Session(Guid.NewGuid().ToString("N"), folder);
            if (!_sessions.TryAdd(session.Id, session))
                throw new InvalidOperationException("Could not create an image-folder metadata wizard session.");
            return session;
        }

        if (!_sessions.TryGetValue(sessionId.Trim(), out var existing))
            throw new InvalidOperationException(
                "The image-folder metadata wizard session was not found or expired. Start with preview again.");
        // A session is tied to the full path it was started with. Reusing its id with another
        // folder fails, even if the answers would fit.
        if (!string.Equals(existing.Folder, folder, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The wizard session belongs to a different image folder.");
        return existing;
    }

    /// <summary>
    /// A null or blank argument means the caller did not answer that question, and the stored
    /// answer is kept. Each answer that is supplied also marks its question key as resolved.
    /// PlateId and FovStart are stored but mark no key.
    /// </summary>
    private static void ApplyAnswers(
        Session session,
        string? plateId,
        string? defaultWellLabel,
        string? fileRole,
        int? fovStart,
        double? pixelWidthUm,
        double? pixelHeightUm,
        string[]? wavelengthLabels,
        ImageFolderFileOverride[]? fileAssignments)
    {
        // Unlike the other strings, plateId is taken whenever it is not null, so an empty string
        // clears it.
        if (plateId is not null) session.Answers.PlateId = plateId.Trim();
        if (!string.IsNullOrWhiteSpace(defaultWellLabel))
        {
            session.Answers.DefaultWellLabel = defaultWellLabel.Trim();
            session.ResolvedQuestionKeys.Add("defaultWellLabel");
        }
        if (!string.IsNullOrWhiteSpace(fileRole))
        {
            var normalized = fileRole.Trim().ToLowerInvariant();
            // Matching happens after trimming and lower-casing, so " FOVs " is stored as "fovs".
            if (normalized is not ("fovs" or "wavelengths" or "timepoints" or "explicit"))
                throw new ArgumentException("fileRole must be fovs, wavelengths, timepoints, or explicit.", nameof(fileRole));
            session.Answers.FileRole = normalized;
            session.ResolvedQuestionKeys.Add("fileRole");
        }
        if (fovStart.HasValue) session.Answers.FovStart = fovStart;
        if (pixelWidthUm.HasValue)
        {
            RequirePositive(pixelWidthUm.Value, nameof(pixelWidthUm));
            session.Answers.PixelWidthUm = pixelWidthUm;
            session.ResolvedQuestionKeys.Add("pixelWidthUm");
        }
        if (pixelHeightUm.HasValue)
        {
            RequirePositive(pixelHeightUm.Value, nameof(pixelHeightUm));
            session.Answers.PixelHeightUm = pixelHeightUm;
            session.ResolvedQuestionKeys.Add("pixelHeightUm");
        }
        // Blank entries are dropped and the rest are trimmed. For example, [" a ", "", "b"]
        // becomes ["a", "b"], and an array that is all blanks throws.
        if (wavelengthLabels is { Length: > 0 })
        {
            var trimmed = new List<string>(wavelengthLabels.Length);
            for (var index = 0; index < wavelengthLabels.Length; index++)
                if (!string.IsNullOrWhiteSpace(wavelengthLabels[index]))
                    trimmed.Add(wavelengthLabels[index].Trim());
            if (trimmed.Count == 0)
                throw new ArgumentException("wavelengthLabels must contain at least one non-empty label.", nameof(wavelengthLabels));
            session.Answers.WavelengthLabels = [.. trimmed];
            session.ResolvedQuestionKeys.Add("wavelengthLabels");
        }
        // This runs after fileRole, so explicit assignments always set FileRole to "explicit",
        // even if another role was passed in the same call. It also resolves the validation key
        // that belongs to them.
        if (fileAssignments is { Length: > 0 })
        {
            session.Answers.Files = fileAssignments;
            session.Answers.FileRole = "explicit";
            session.ResolvedQuestionKeys.Add("fileAssignments");
            session.ResolvedQuestionKeys.Add("assignmentValidation");
        }
    }

    /// <summary>
    /// Accepting goes through ApplyAnswers, so a suggested value is checked exactly like a typed
    /// answer.
    /// </summary>
    private static void AcceptQuestion(Session session, string key)
    {
        if (!session.PendingQuestions.TryGetValue(key, out var question))
            throw new InvalidOperationException(
                "acceptQuestionKey must name a question returned by this session and not already resolved.");

        var suggestion = SuggestedValue(session, question);
        switch (question.Key)
        {
            case "fileRole": ApplyAnswers(session, null, null, suggestion, null, null, null, null, null); break;
            case "defaultWellLabel": ApplyAnswers(session, null, suggestion, null, null, null, null, null, null); break;
            case "pixelWidthUm": ApplyAnswers(session, null, null, null, null, ParsePositive(suggestion, question.Key), null, null, null); break;
            case "pixelHeightUm": ApplyAnswers(session, null, null, null, null, null, ParsePositive(suggestion, question.Key), null, null); break;
            case "wavelengthLabels":
                // A comma-separated suggestion is split into trimmed, non-empty labels. For
                // example, "a, b,,c" becomes ["a", "b", "c"].
                var labels = suggestion.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                ApplyAnswers(session, null, null, null, null, null, null, labels, null);
                break;
            case "fileAssignments":
            // These two keys can only be cleared by sending a fileAssignments array through
            // Preview.
            case "assignmentValidation":
                throw new InvalidOperationException(
                    question.Key + " cannot be accepted without data. Submit a complete, corrected fileAssignments array.");
            default:
                throw new InvalidOperationException("Unsupported image-folder metadata question: " + question.Key);
        }
        session.ResolvedQuestionKeys.Add(question.Key);
        session.PendingQuestions.Remove(question.Key);
    }

    /// <summary>
    /// When a pixel width or height question has no suggestion of its own, the answer already given
    /// for the other axis is used. Any other empty suggestion throws.
    /// </summary>
    private static string SuggestedValue(Session session, ImageFolderMetadataQuestion question)
    {
        if ((question.Key.Equals("pixelWidthUm", StringComparison.Ordinal) ||
             question.Key.Equals("pixelHeightUm", StringComparison.Ordinal)) &&
            string.IsNullOrWhiteSpace(question.SuggestedValue))
        {
            var reciprocal = question.Key.Equals("pixelWidthUm", StringComparison.Ordinal)
                ? session.Answers.PixelHeightUm
                : session.Answers.PixelWidthUm;
            if (reciprocal.HasValue)
                return reciprocal.Value.ToString("G17", CultureInfo.InvariantCulture);
        }
        if (string.IsNullOrWhiteSpace(question.SuggestedValue))
            throw new InvalidOperationException(question.Key + " has no suggested value to accept; provide an explicit answer.");
        return question.SuggestedValue;
    }

    private static double ParsePositive(string? value, string key)
    {
        // Parsing uses the invariant culture without thousands separators, so "0.65" parses but
        // "0,65" fails and throws.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            throw new InvalidOperationException(key + " does not have a positive numeric suggested value; provide an explicit answer.");
        RequirePositive(parsed, key);
        return parsed;
    }

    private static void RequirePositive(double value, string key)
    {
        // Rejects NaN, both infinities, zero and negative numbers.
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(key, "Pixel calibration must be a positive finite number.");
    }

    /// <summary>
    /// Any question the latest wizard run returns is opened again, even if it was answered before,
    /// and replaces the stored copy. After that, pending entries whose key is marked resolved are
    /// dropped. The keys are collected first because the dictionary cannot be changed while its
    /// keys are being enumerated.
    /// </summary>
    private static void UpdatePendingQuestions(Session session, ImageFolderMetadataWizardPreview preview)
    {
        foreach (var question in preview.Questions)
        {
            session.ResolvedQuestionKeys.Remove(question.Key);
            session.PendingQuestions[question.Key] = question;
        }

        var stillResolved = new List<string>();
        foreach (var key in session.PendingQuestions.Keys)
            if (session.ResolvedQuestionKeys.Contains(key)) stillResolved.Add(key);
        foreach (var key in stillResolved) session.PendingQuestions.Remove(key);
    }

    /// <summary>
    /// Returns copies with filled-in suggestions and leaves the stored questions as they are. For
    /// example, with PixelHeightUm 0.65 and no width suggestion, the width question is returned
    /// suggesting "0.65".
    /// </summary>
    private static List<ImageFolderMetadataQuestion> GetUnresolvedQuestions(Session session)
    {
        var result = new List<ImageFolderMetadataQuestion>(session.PendingQuestions.Count);
        foreach (var question in session.PendingQuestions.Values)
        {
            var suggestedValue = question.SuggestedValue;
            if (string.IsNullOrWhiteSpace(suggestedValue) &&
                question.Key.Equals("pixelWidthUm", StringComparison.Ordinal) &&
                session.Answers.PixelHeightUm is { } height)
                suggestedValue = height.ToString("G17", CultureInfo.InvariantCulture);
            else if (string.IsNullOrWhiteSpace(suggestedValue) &&
                question.Key.Equals("pixelHeightUm", StringComparison.Ordinal) &&
                session.Answers.PixelWidthUm is { } width)
                suggestedValue = width.ToString("G17", CultureInfo.InvariantCulture);
            result.Add(question with { SuggestedValue = suggestedValue });
        }
        return result;
    }

    private void RemoveExpiredSessions()
    {
        // The age is measured from LastTouchedUtc, which Preview updates and which Create never
        // reads.
        var cutoff = DateTime.UtcNow - SessionLifetime;
        // A ConcurrentDictionary may be enumerated while entries are being removed from it.
        // LastTouchedUtc is read here without taking the session's Gate.
        foreach (var item in _sessions)
            if (item.Value.LastTouchedUtc < cutoff) _sessions.TryRemove(item.Key, out _);
    }

    private static string NormalizeFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("An image folder is required.", nameof(folder));
        // Relative paths resolve against the process's current directory. The resulting full path
        // is the folder identity that sessions are compared by.
        var normalized = Path.GetFullPath(folder.Trim());
        if (!Directory.Exists(normalized))
            throw new DirectoryNotFoundException("Image folder was not found: " + normalized);
        return normalized;
    }

    /// <summary>
    /// A sealed class with constructor parameters. Answers and the two key collections are changed
    /// in place and are not thread-safe, so they are only touched while Gate is held.
    /// </summary>
    private sealed class Session(string id, string folder)
    {
        public object Gate { get; } = new();
        public string Id { get; } = id;
        public string Folder { get; } = folder;
        public ImageFolderMetadataCreationAnswers Answers { get; } = new();
        public Dictionary<string, ImageFolderMetadataQuestion> PendingQuestions { get; } =
            new(StringComparer.Ordinal);
        public HashSet<string> ResolvedQuestionKeys { get; } = new(StringComparer.Ordinal);
        public DateTime LastTouchedUtc { get; set; } = DateTime.UtcNow;
    }
}

internal static class LiveMcpServerHost
{
    /// <summary>
    /// By default the HTTP transport listens only on the loopback address.
    /// </summary>
    private const string DefaultHost = "127.0.0.1";
    private const int DefaultPort = 8767;

    /// <summary>
    /// Aliases are compared case-insensitively. Only an exact match counts, not a prefix.
    /// </summary>
    public static bool IsServeCommand(string arg)
        => arg.Equals("serve-live-mcp", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("live-mcp", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("mcp-live", StringComparison.OrdinalIgnoreCase);

    public static bool IsSetupCommand(string arg)
        => arg.Equals("live-mcp-setup", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("live-mcp-config", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("mcp-live-setup", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Flags are read from left to right. The last of --stdio and --http wins, and --http is the
    /// default.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var useStdio = false;
        var host = DefaultHost;
        var port = DefaultPort;
        string? urls = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i].Trim();
            if (arg.Equals("--stdio", StringComparison.OrdinalIgnoreCase))
            {
                useStdio = true;
                continue;
            }
            if (arg.Equals("--http", StringComparison.OrdinalIgnoreCase))
            {
                useStdio = false;
                continue;
            }
            // Value flags take the next argument only if one exists. A trailing "--port" with
            // nothing after it is reported as an unexpected argument.
            if (arg.Equals("--port", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // A failed parse overwrites port with zero, but the throw stops it from being
                // used. For example, "--port 70000" passes the parse but fails the range check.
                if (!int.TryParse(args[++i], out port) || port is < 1 or > 65535)
                    throw new ArgumentException("--port needs a value from 1 to 65535.");
                continue;
            }
            if ((arg.Equals("--host", StringComparison.OrdinalIgnoreCase) || arg.Equals("--bind", StringComparison.OrdinalIgnoreCase))
                && i + 1 < args.Length)
            {
                host = args[++i].Trim();
                continue;
            }
            if ((arg.Equals("--urls", StringComparison.OrdinalIgnoreCase) || arg.Equals("--url", StringComparison.OrdinalIgnoreCase))
                && i + 1 < args.Length)
            {
                urls = args[++i].Trim();
                continue;
            }
            // Help returns at once, so arguments after it are never checked.
            if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                PrintUsage();
                return 0;
            }
            // Arguments that are blank after trimming are skipped without an error.
            if (!string.IsNullOrWhiteSpace(arg))
                throw new ArgumentException(
                    $"Unexpected serve-live-mcp argument '{arg}'. Use --stdio | --http | --port <n> | --host <addr> | --urls <url>.");
        }

        return useStdio
            ? await RunStdioAsync().ConfigureAwait(false)
            : await RunHttpAsync(urls ?? $"http://{host}:{port}").ConfigureAwait(false);
    }

    private static async Task<int> RunHttpAsync(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // A Trace threshold sends every log level to stderr.
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.WebHost.UseUrls(url);

        // One LiveMcpClient instance is shared by all LiveMcpTools calls for as long as the host
        // runs.
        builder.Services.AddSingleton<FiveAvalonia.Services.LiveMcp.LiveMcpClient>();
        builder.Services.AddMcpServer()
            .WithHttpTransport()
            .WithTools<LiveMcpTools>();

        var app = builder.Build();
        // MapMcp exposes the MCP endpoint at the URL that UseUrls configured. The console messages
        // that follow go to stderr as well.
        app.MapMcp();
        Console.Error.WriteLine("FiveAvalonia live MCP server (HTTP) listening on " + url);
        Console.Error.WriteLine("Register with Claude Code: claude mcp add --transport http fiveavalonia-live " + url.TrimEnd('/'));
        Console.Error.WriteLine("Start the FiveAvalonia GUI before calling live tools.");
        // Runs until the host shuts down, then returns exit code 0.
        await app.RunAsync().ConfigureAwait(false);
        return 0;
    }

    private static async Task<int> RunStdioAsync()
    {
        // The stdio transport carries protocol messages on stdout, so console logging is
        // redirected to stderr and no banner is printed.
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Services.AddSingleton<FiveAvalonia.Services.LiveMcp.LiveMcpClient>();
        builder.Services.AddMcpServer()
            .WithStdioServerTransport()
            .WithTools<LiveMcpTools>();

        var app = builder.Build();
        await app.RunAsync().ConfigureAwait(false);
        return 0;
    }

    public static int PrintSetup(string[] args)
    {
        // "--json" or "--json-only" anywhere among the arguments selects the machine-readable
        // output.
        var json = args.Any(arg => arg.Equals("--json", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("--json-only", StringComparison.OrdinalIgnoreCase));
        // Uses the path of the running executable, or a bare file name when the runtime cannot
        // report one.
        var command = Environment.ProcessPath ?? "FiveAvalonia.Cli.exe";
        var serverArgs = new[] { "serve-live-mcp", "--stdio" };
        // The executable path is quoted so that a path with spaces stays a single argument.
        var claudeCommand = $"claude mcp add fiveavalonia-live -- \"{command}\" serve-live-mcp --stdio";
        var genericJson = new { mcpServers = new Dictionary<string, object>
        {
            ["fiveavalonia-live"] = new
            {
                command,
                args = serverArgs
            }
        } };

        if (json)
        {
            // JSON mode writes one indented object that holds the name, command, arguments,
            // registration command, generic config and prompt text.
            Console.Out.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
            {
                name = "fiveavalonia-live",
                command,
                args = serverArgs,
                claudeCode = claudeCommand,
                mcpConfig = genericJson,
                naiveAgentPrompt = "Use the fiveavalonia-live MCP server. Start by calling five_live_capabilities, then five_app_status, then five_main_status. Control the already-running FiveAvalonia GUI through the live tools."
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        // Text mode prints the same registration command and generic JSON as readable steps. Both
        // modes return 0.
        Console.Out.WriteLine("FiveAvalonia live MCP setup");
        Console.Out.WriteLine();
        Console.Out.WriteLine("1. Start the FiveAvalonia GUI first.");
        Console.Out.WriteLine("2. Register this CLI as an MCP stdio server:");
        Console.Out.WriteLine();
        Console.Out.WriteLine("   " + claudeCommand);
        Console.Out.WriteLine();
        Console.Out.WriteLine("Generic MCP JSON:");
        Console.Out.WriteLine(System.Text.Json.JsonSerializer.Serialize(genericJson, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        Console.Out.WriteLine();
        Console.Out.WriteLine("Naive-agent prompt:");
        Console.Out.WriteLine("   Use the fiveavalonia-live MCP server. Start by calling five_live_capabilities, then five_app_status, then five_main_status. Control the already-running FiveAvalonia GUI through the live tools.");
        return 0;
    }

    /// <summary>
    /// Writes to stderr so that usage text never mixes with stdout output.
    /// </summary>
    private static void PrintUsage()
    {
        Console.Error.WriteLine("FiveAvalonia.Cli serve-live-mcp - bridge MCP clients to the running FiveAvalonia GUI");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Usage:");
        Console.Error.WriteLine("  FiveAvalonia.Cli serve-live-mcp --stdio");
        Console.Error.WriteLine("  FiveAvalonia.Cli serve-live-mcp [--http] [--host 127.0.0.1] [--port 8767]");
        Console.Error.WriteLine();
        Console.Error.WriteLine("The FiveAvalonia GUI must already be running; it publishes a loopback session file in %LOCALAPPDATA%.");
    }
}
