using System.Collections.Generic;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// The app-neutral request a host app gives the APRES prompt composer: which
/// saved INCARTA and/or Seg analyses are selected, the caller's preferred
/// output folder, and optional explicit SurFiNaTra executable path.
/// </summary>
public sealed record ApresLaunchRequest(
    IReadOnlyList<INCARTA_Analysis_Folder> IncartaAnalyses,
    IReadOnlyList<SEG_Analysis_Folder> SegAnalyses,
    string? PreferredOutputFolder,
    string? ConfiguredExecutablePath = null,
    string? FirstSelectedPlateFolder = null);
