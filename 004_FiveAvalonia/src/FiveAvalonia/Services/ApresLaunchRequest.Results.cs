using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>Outcome of attempting to launch a manifest-driven Apres session.</summary>
public sealed record ApresLaunchResult(
    bool Success,
    string Message,
    string? ManifestPath = null,
    string? ExecutablePath = null,
    IReadOnlyList<string>? CheckedExecutablePaths = null,
    bool AutoInstalled = false);

/// <summary>Progress text emitted while a manifest-driven Apres launch is in flight.</summary>
public sealed record ApresLaunchProgress(
    string Stage,
    string Message,
    double? Percent = null);
