using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>Selected analysis payload and launch settings handed off to Apres.</summary>
public sealed record ApresLaunchRequest(
    IReadOnlyList<INCARTA_Analysis_Folder> IncartaAnalyses,
    IReadOnlyList<SEG_Analysis_Folder> SegAnalyses,
    string PreferredOutputFolder,
    string? ConfiguredExecutablePath = null,
    string? FirstSelectedPlateFolder = null);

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
