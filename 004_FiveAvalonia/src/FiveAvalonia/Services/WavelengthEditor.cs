/*
 * Declares immutable records for per-channel wavelength levels, analysis results and channel or
 * gray-panel choices, plus mutable settable classes for an operation spec holding field and
 * channel lists.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services
{
    /// <summary>
    /// Optional trailing parameters default to an empty SourceWell, SourceFov 0, Rescued false and
    /// HasSignal true, so callers may omit them.
    /// </summary>
    public sealed record WvChannelLevel(int WvIdx, int FileWavelength, string Name,
        string Abbrev, int EmissionNm, double Gain, int Black,
        string SourceWell = "", int SourceFov = 0, bool Rescued = false,
        bool HasSignal = true);

    public sealed record WvFieldRef(string Well, int Fov);

    /// <summary>
    /// Reshuffled defaults to false; as a positional record, two analyses compare equal by value.
    /// </summary>
    public sealed record WavelengthAnalysis(
        string ImageFolder,
        string MetadataSource,
        bool MetadataFound,
        WvFieldRef Field,
        IReadOnlyList<WvFieldRef> RankedCandidates,
        IReadOnlyList<WvChannelLevel> Channels,
        bool Reshuffled = false);

    public sealed record WvChannelChoice(int FileWavelength, double Gain,
        int Black, string ColorHex, bool Active, bool Invert = false);

    public sealed record WvGrayPanel(int FileWavelength, double Gain, int Black,
        string Label, bool Invert = false);

    /// <summary>
    /// No initializers are present, so Exclude, Fields and Channels stay null until assigned, and a
    /// nullable Fov lets an absent value differ from 0.
    /// </summary>
    public sealed class WavelengthOpSpec
    {
        public string Op { get; set; }
        public string Well { get; set; }
        public int? Fov { get; set; }
        public string Out { get; set; }
        public List<WavelengthFieldSpec> Exclude { get; set; }
        public List<WavelengthFieldSpec> Fields { get; set; }
        public List<WavelengthChannelSpec> Channels { get; set; }
    }

    public sealed class WavelengthFieldSpec
    {
        public string Well { get; set; }
        public int Fov { get; set; }
    }

    public sealed class WavelengthChannelSpec
    {
        public int Wv { get; set; }
        public double Gain { get; set; }
        public int Black { get; set; }
        public string Name { get; set; }
        public string Hex { get; set; }
        public bool Active { get; set; }
        public bool Invert { get; set; }
    }
}
