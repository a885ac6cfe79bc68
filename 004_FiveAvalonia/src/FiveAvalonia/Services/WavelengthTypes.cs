namespace FiveAvalonia.Services;

// Immutable contracts shared between WavelengthProber, the JS side, and the log
// reader. No FiveCore or UI references: pure data.

/// <summary>One wavelength's full analysis state on one field: the four numbers the
/// user watches (Gain, Black, Emission nm, gain-to-16-bit) plus how they were
/// derived. SourceWell/SourceFov/Rescued are per-wavelength provenance, deliberately
/// kept separate from the single shared field crop.</summary>
public sealed record WvChannelLevel(
    int WvIdx,              // = file wavelength (1..6)
    int FileWavelength,     // = WvIdx and the Cell.Csv channel number
    string Name,            // per-well fallback: Well.wellMeta.wavNames[WvIdx-1]
    string Abbrev,          // "gc"/"nuclear"/.../"EQE"
    int EmissionNm,         // per-well fallback: Well.wellMeta.emLambda[WvIdx-1]
    double Gain,            // FiveCore.Levels: 1.0512^gain_exp (profile-driven)
    int Black,              // FiveCore.Levels: black_max + offset
    string SourceWell = "", // where these numbers came from on THIS field, e.g. "A01"; "" when nothing on the field had the wavelength
    int SourceFov = 0,
    bool Rescued = false,   // numbers came from the donor vote, not from this well
    bool HasSignal = true); // false only if no well on the whole field had the wavelength

/// <summary>Identifies one field: a well plus a normalized (0-based) FOV.</summary>
public sealed record WvFieldRef(string Well, int Fov);

/// <summary>Everything /wavelength returns about a folder. Pure data; serializer and
/// log live elsewhere.</summary>
public sealed record WavelengthAnalysis(
    string ImageFolder,
    string MetadataSource,                          // Path.GetFileName(logUsed), "" if none
    bool MetadataFound,                             // any matching line, incl. a docked run
    WvFieldRef Field,
    IReadOnlyList<WvFieldRef> RankedCandidates,     // first = best, ≤ Main.LevelFocusMax
    IReadOnlyList<WvChannelLevel> Channels,         // up to 6, ordered by WvIdx
    bool Reshuffled = false);                       // whole-field rescue search also ran

/// <summary>One row of a focus field's Gain/Black tables. Mirrors the
/// Settings.tsx table plus the two extra columns the level panel has
/// (Emission nm, 16-bit). The panel never stores a transformed 16-bit value;
/// conversion happens at render time, so gbl_edit can carry any future
/// transformation unchanged.</summary>
public sealed record WvChannelChoice(
    int FileWavelength,
    double Gain,
    int Black,
    string ColorHex,    // "#9CA3AF" when UiWvColors has no entry, matching subChCol
    bool Active);       // FALSE DOES NOT REMOVE THE ROW: it collapses the panel to one line

/// <summary>One line of the shared mono panel (Screens/Analysis.cs _monoGbY):
/// the first ACTIVE row of a Gain/Black table.</summary>
public sealed record WvGrayPanel(
    int FileWavelength,
    double Gain,
    int Black,
    string Label);
