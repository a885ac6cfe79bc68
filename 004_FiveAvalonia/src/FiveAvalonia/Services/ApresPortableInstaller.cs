/*
 * Holds the inputs and the outcome of installing a portable build: where to fetch metadata and the
 * zip, an optional token, the install root, and the result.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FiveAvalonia.Services;

internal sealed record ApresPortableInstallResult(
    bool Success,
    string Message,
    string? ExecutablePath = null,
    IReadOnlyList<string>? CheckedPaths = null,
    string? Version = null,
    bool DownloadedNewBuild = false
);

internal sealed record ApresPortableInstallOptions(
    string LatestMetadataUrl,
    string PortableZipUrl,
    string? GitHubPat,
    string InstallRoot
);
