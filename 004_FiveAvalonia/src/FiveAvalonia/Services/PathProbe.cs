/*
 * Answers file-system questions about a path without letting a hung mount block the caller.
 * Boolean probes run directly for local paths. For rooted paths on network drives or under mount
 * points such as /Volumes or /mnt, they instead relaunch the app with ChildCommand and an
 * operation name, then map the child's exit code 0, 1 or anything else to true, false or the
 * fallback. Enumerations always run in-process on the thread pool and are abandoned after the
 * timeout. For the child side to work, startup has to pass its arguments to TryRunChild and use
 * exitCode as the process exit code when it returns true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FiveAvalonia.Services;

/// <summary>
/// Policy-aware path probing for OS-sensitive portable folders. Local paths stay
/// in-process; known network/external paths are checked with the Five host
/// executable so a stuck directory operation cannot pin the UI process.
/// </summary>
public static class PathProbe
{
    /// <summary>
    /// Must be the first argument of a child command line; it is matched case-insensitively.
    /// </summary>
    public const string ChildCommand = "--fiveavalonia-path-probe";
    /// <summary>
    /// Three seconds. This limit applies both to child processes and to in-process enumeration.
    /// </summary>
    public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromMilliseconds(3000);

    public static Task<bool> DirectoryExistsAsync(
        string? path,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ProbeBooleanAsync("directory-exists", path, DirectoryExistsCore, false, timeout, cancellationToken);

    public static Task<bool> FileExistsAsync(
        string? path,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ProbeBooleanAsync("file-exists", path, FileExistsCore, false, timeout, cancellationToken);

    public static Task<bool> ExistsAsync(
        string? path,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ProbeBooleanAsync("exists", path, ExistsCore, false, timeout, cancellationToken);

    public static Task<bool> IsDirectoryAsync(
        string? path,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ProbeBooleanAsync("is-directory", path, IsDirectoryCore, false, timeout, cancellationToken);

    /// <summary>
    /// Returns an empty list on error or timeout, which callers cannot tell apart from an empty
    /// directory.
    /// </summary>
    public static Task<List<string>> EnumerateFileSystemEntriesAsync(
        string path,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => RunInProcessAsync(
            () => Directory.EnumerateFileSystemEntries(path).ToList(),
            [],
            timeout,
            cancellationToken);

    /// <summary>
    /// With AllDirectories the whole tree is materialised by ToList. After a timeout that work
    /// keeps running in the background.
    /// </summary>
    public static Task<List<string>> EnumerateDirectoriesAsync(
        string path,
        string searchPattern,
        SearchOption searchOption,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => RunInProcessAsync(
            () => Directory.EnumerateDirectories(path, searchPattern, searchOption).ToList(),
            [],
            timeout,
            cancellationToken);

    public static Task<List<string>> EnumerateFilesAsync(
        string path,
        string searchPattern,
        SearchOption searchOption,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => RunInProcessAsync(
            () => Directory.EnumerateFiles(path, searchPattern, searchOption).ToList(),
            [],
            timeout,
            cancellationToken);

    /// <summary>
    /// Requires at least the command and an operation. When it returns false, exitCode stays 0 and
    /// normal startup should proceed.
    /// </summary>
    public static bool TryRunChild(string[] args, out int exitCode)
    {
        exitCode = 0;

        if (args is not { Length: >= 2 } ||
            !args[0].Equals(ChildCommand, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        exitCode = RunChild(args);
        return true;
    }

    private static async Task<bool> ProbeBooleanAsync(
        string operation,
        string? path,
        Func<string, bool> probe,
        bool timeoutResult,
        TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        // Blank paths return false without running any probe or starting a child.
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (!ShouldProbeOutOfProcess(path))
        {
            // An exception from a local probe yields timeoutResult, which every public caller
            // passes as false.
            try { return probe(path); }
            catch { return timeoutResult; }
        }

        var exitCode = await RunChildProcessAsync(
                operation,
                [path],
                timeout ?? DefaultTimeout,
                cancellationToken)
            .ConfigureAwait(false);

        // A child exit code of 2 (child exception) or null (no host, start failure or timeout)
        // falls to the default arm.
        return exitCode switch
        {
            0 => true,
            1 => false,
            _ => timeoutResult
        };
    }

    private static async Task<T> RunInProcessAsync<T>(
        Func<T> probe,
        T timeoutResult,
        TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        // The work is started with CancellationToken.None and cannot be stopped. On timeout its
        // eventual result is simply dropped.
        var task = Task.Run(
            () =>
            {
                try { return probe(); }
                catch { return timeoutResult; }
            },
            CancellationToken.None);

        var effectiveTimeout = timeout ?? DefaultTimeout;
        var completed = await Task.WhenAny(
                task,
                Task.Delay(effectiveTimeout, cancellationToken))
            .ConfigureAwait(false);

        // This check also fires when the work won the race, so a cancelled call throws rather than
        // returning a result.
        cancellationToken.ThrowIfCancellationRequested();
        return ReferenceEquals(completed, task)
            ? await task.ConfigureAwait(false)
            : timeoutResult;
    }

    private static async Task<int?> RunChildProcessAsync(
        string operation,
        IReadOnlyList<string> operationArguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var startInfo = CreateProbeStartInfo(operation, operationArguments);
        if (startInfo is null)
            return null;

        using var process = new Process { StartInfo = startInfo };

        try
        {
            if (!process.Start())
                return null;

            // Kills the child as soon as cancellation is requested, even mid-wait. The
            // registration is disposed before the method returns.
            using var registration = cancellationToken.Register(() => KillProcess(process));
            // Uses CancellationToken.None so that only the race against the delay decides between
            // timeout and cancellation.
            var exited = process.WaitForExitAsync(CancellationToken.None);
            var completed = await Task.WhenAny(
                    exited,
                    Task.Delay(timeout, cancellationToken))
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            // On timeout the child tree is killed, and the method waits at most one second for it
            // to exit before returning null.
            if (!ReferenceEquals(completed, exited))
            {
                KillProcess(process);
                await WaitAfterKillAsync(process).ConfigureAwait(false);
                return null;
            }

            // Observing the exit before reading ExitCode avoids an exception for a process that is
            // still running.
            await exited.ConfigureAwait(false);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            KillProcess(process);
            await WaitAfterKillAsync(process).ConfigureAwait(false);
            throw;
        }
        catch
        {
            KillProcess(process);
            await WaitAfterKillAsync(process).ConfigureAwait(false);
            return null;
        }
    }

    private static ProcessStartInfo? CreateProbeStartInfo(
        string operation,
        IReadOnlyList<string> operationArguments)
    {
        // For example, "file-exists" with "/Volumes/x" gives ["--fiveavalonia-path-probe",
        // "file-exists", "/Volumes/x"].
        var childArgs = new List<string>(operationArguments.Count + 2) { ChildCommand, operation };
        foreach (var value in operationArguments)
            childArgs.Add(value);

        return CreateChildStartInfo(childArgs);
    }

    /// <summary>
    /// Returns null when no host can be resolved. A host assembly path, when present, precedes
    /// every other argument so that a dotnet host runs the dll.
    /// </summary>
    internal static ProcessStartInfo? CreateChildStartInfo(IReadOnlyList<string> arguments)
    {
        var fileName = ResolveProbeHostPath(out var hostAssembly);
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        if (!string.IsNullOrWhiteSpace(hostAssembly))
            startInfo.ArgumentList.Add(hostAssembly);

        foreach (var value in arguments)
            startInfo.ArgumentList.Add(value);

        // Hide the child window on Windows only.
        if (OperatingSystem.IsWindows())
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

        return startInfo;
    }

    /// <summary>
    /// If this assembly is the entry assembly and has a location, it prefers a companion executable
    /// beside it, then a dotnet host with the dll as its first argument. Otherwise it falls back to
    /// the current process path, adding the entry assembly when that process is dotnet. It returns
    /// null only when there is no process path.
    /// </summary>
    private static string? ResolveProbeHostPath(out string? hostAssembly)
    {
        hostAssembly = null;

        // Location can be empty, for example under single-file publishing, which skips the first
        // branch.
        var fiveDllName = typeof(PathProbe).Assembly.Location;
        var runningAppHost = Environment.ProcessPath;

        if (!string.IsNullOrWhiteSpace(fiveDllName) &&
            typeof(PathProbe).Assembly.EntryPoint is not null)
        {
            var launcherPath = CompanionExecutablePath(fiveDllName);
            if (!string.IsNullOrWhiteSpace(launcherPath) && File.Exists(launcherPath))
                return launcherPath;

            var dotnetPath = IsDotNetHost(runningAppHost) ? runningAppHost : FindDotNetHost();
            if (!string.IsNullOrWhiteSpace(dotnetPath))
            {
                hostAssembly = fiveDllName;
                return dotnetPath;
            }
        }

        if (string.IsNullOrWhiteSpace(runningAppHost))
            return null;

        var entryAssembly = Assembly.GetEntryAssembly()?.Location;
        if (IsDotNetHost(runningAppHost) && !string.IsNullOrWhiteSpace(entryAssembly))
            hostAssembly = entryAssembly;

        return runningAppHost;
    }

    /// <summary>
    /// "/app/Five.dll" maps to "/app/Five", or to "/app/Five.exe" on Windows.
    /// </summary>
    private static string? CompanionExecutablePath(string assemblyPath)
    {
        var directory = Path.GetDirectoryName(assemblyPath);
        var name = Path.GetFileNameWithoutExtension(assemblyPath);
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(name))
            return null;

        return Path.Combine(
            directory,
            OperatingSystem.IsWindows() ? $"{name}.exe" : name);
    }

    /// <summary>
    /// Search order is the current process, then DOTNET_ROOT, then each PATH entry in order; the
    /// first existing file wins.
    /// </summary>
    private static string? FindDotNetHost()
    {
        var currentHost = Environment.ProcessPath;
        if (IsDotNetHost(currentHost))
            return currentHost;

        var dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrWhiteSpace(dotnetRoot))
        {
            var candidate = Path.Combine(
                dotnetRoot,
                OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
            if (File.Exists(candidate))
                return candidate;
        }

        var pathDirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.None);
        foreach (var dir in pathDirs)
        {
            if (string.IsNullOrWhiteSpace(dir))
                continue;

            var candidate = Path.Combine(
                dir.Trim(),
                OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static bool IsDotNetHost(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // "/usr/share/dotnet/dotnet" and "C:\dotnet\dotnet.exe" both reduce to "dotnet"; the
        // comparison is case-insensitive.
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Equals("dotnet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Operation names are case-insensitive, and unknown operations return 1 (false). An exception
    /// returns 2, which the parent maps to its fallback.
    /// </summary>
    private static int RunChild(string[] args)
    {
        try
        {
            var operation = args[1];
            var path = args.Length >= 3 ? args[2] : null;
            var result = operation.ToLowerInvariant() switch
            {
                "directory-exists" => DirectoryExistsCore(path),
                "file-exists" => FileExistsCore(path),
                "exists" => ExistsCore(path),
                "is-directory" => IsDirectoryCore(path),
                _ => false
            };

            return result ? 0 : 1;
        }
        catch
        {
            return 2;
        }
    }

    private static bool DirectoryExistsCore(string? path)
        => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

    private static bool FileExistsCore(string? path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    private static bool ExistsCore(string? path)
        => !string.IsNullOrWhiteSpace(path) && (Directory.Exists(path) || File.Exists(path));

    /// <summary>
    /// File.GetAttributes throws for a missing path. That surfaces as false in-process and as exit
    /// code 2 in a child.
    /// </summary>
    private static bool IsDirectoryCore(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        return (File.GetAttributes(path) & FileAttributes.Directory) != 0;
    }

    /// <summary>
    /// Relative paths always stay in-process. On Unix, "/Volumes/Share/a" or "\Volumes\Share" go
    /// out of process, while "/Volumesx" and a bare "/mnt" do not.
    /// </summary>
    private static bool ShouldProbeOutOfProcess(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var trimmed = path.Trim();
        if (!Path.IsPathRooted(trimmed))
            return false;

        if (OperatingSystem.IsWindows())
            return IsWindowsNetworkPath(trimmed);

        var normalized = trimmed.Replace('\\', '/');
        return normalized.StartsWith("/Volumes/", StringComparison.Ordinal) ||
               normalized.Equals("/Volumes", StringComparison.Ordinal) ||
               normalized.StartsWith("/Network/", StringComparison.Ordinal) ||
               normalized.Equals("/Network", StringComparison.Ordinal) ||
               normalized.StartsWith("/mnt/", StringComparison.Ordinal) ||
               normalized.StartsWith("/media/", StringComparison.Ordinal) ||
               normalized.StartsWith("/run/user/", StringComparison.Ordinal);
    }

    /// <summary>
    /// UNC and "//" prefixes count as network. Unknown and NoRootDirectory drive types do too, and
    /// a DriveInfo failure returns true, so uncertain drives are probed out of process.
    /// </summary>
    private static bool IsWindowsNetworkPath(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        var root = Path.GetPathRoot(path);
        if (string.IsNullOrWhiteSpace(root))
            return false;

        try
        {
            var drive = new DriveInfo(root);
            return drive.DriveType is DriveType.Network or DriveType.Unknown or DriveType.NoRootDirectory;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Kills the whole process tree. Exceptions are ignored, for example when the child exits
    /// between the check and the kill.
    /// </summary>
    private static void KillProcess(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch { }
    }

    /// <summary>
    /// The wait is bounded to one second, and its timeout exception is swallowed.
    /// </summary>
    private static async Task WaitAfterKillAsync(Process process)
    {
        try
        {
            await process.WaitForExitAsync(CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(1))
                .ConfigureAwait(false);
        }
        catch { }
    }
}
