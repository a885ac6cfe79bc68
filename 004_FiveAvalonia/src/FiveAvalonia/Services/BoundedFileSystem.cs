using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FiveAvalonia.Services;

/// <summary>
/// Storage bridge for migrating Avalonia code away from direct
/// <see cref="Directory"/>/<see cref="File"/>/<see cref="Path.Exists(string?)"/>
/// calls. Use this facade in new or touched code: the call sites read like
/// System.IO, but every operation runs through the bounded
/// <see cref="PathProbe"/> worker.
///
/// <para>When a network folder is mapped but unreachable, .NET can block
/// synchronous path probes and file operations for SMB connect/name-resolution
/// timeouts (~20 s). A common call site can stall the UI thread for that whole
/// window. This facade bounds probes and enumerations with the canonical
/// <c>PathProbe</c> timeouts and worker pool, keeping UI work interactive.</para>
/// </summary>
public static class BoundedFileSystem
{
    /// <summary>Default per-call bound for path existence probes.</summary>
    public static TimeSpan DefaultPathTimeout => PathProbe.DefaultTimeout;

    /// <summary>Bounded <see cref="Directory.Exists(string?)"/> replacement.</summary>
    public static Task<bool> DirectoryExistsAsync(
        string? path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        PathProbe.DirectoryExistsAsync(path, timeout, cancellationToken);

    /// <summary>Bounded <see cref="File.Exists(string?)"/> replacement.</summary>
    public static Task<bool> FileExistsAsync(
        string? path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        PathProbe.FileExistsAsync(path, timeout, cancellationToken);

    /// <summary>Bounded <see cref="Path.Exists(string?)"/> replacement.</summary>
    public static Task<bool> ExistsAsync(
        string? path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        PathProbe.ExistsAsync(path, timeout, cancellationToken);

    /// <summary>Bounded <see cref="File.GetAttributes(string?)"/> directory check.</summary>
    public static Task<bool> IsDirectoryAsync(
        string? path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        PathProbe.IsDirectoryAsync(path, timeout, cancellationToken);

    /// <summary>Bounded <see cref="Directory.GetFileSystemEntries(string)"/> replacement.</summary>
    public static Task<List<string>> EnumerateFileSystemEntriesAsync(
        string? path, TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        PathProbe.EnumerateFileSystemEntriesAsync(path, timeout, cancellationToken);

    /// <summary>Bounded <see cref="Directory.GetDirectories(string, string, SearchOption)"/> replacement.</summary>
    public static Task<List<string>> EnumerateDirectoriesAsync(
        string? path, string searchPattern, SearchOption searchOption,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        PathProbe.EnumerateDirectoriesAsync(path, searchPattern, searchOption, timeout, cancellationToken);

    /// <summary>Bounded <see cref="Directory.GetFiles(string, string, SearchOption)"/> replacement.</summary>
    public static Task<List<string>> EnumerateFilesAsync(
        string? path, string searchPattern, SearchOption searchOption,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        PathProbe.EnumerateFilesAsync(path, searchPattern, searchOption, timeout, cancellationToken);
}
