namespace DORNEVIA.Seg;


/// <summary>
/// Image-compartment scope for both detected-spot ownership and residual
/// background measurement. Values are flags and can be combined.
/// </summary>
public static class SpotCompartmentScopes
{
    /// <summary>
    /// Compatibility default for rows saved before compartment scopes existed.
    /// </summary>
    public const SpotCompartmentScope LegacyDefault = SpotCompartmentScope.Distal;

    /// <summary>
    /// Scope assigned to rows added while this schema exists. Extended is
    /// excluded because it is expensive and should remain an explicit choice.
    /// </summary>
    public const SpotCompartmentScope NewRowDefault =
        // Distal is the normal cytoplasmic/neuron compartment.
        SpotCompartmentScope.Primary | SpotCompartmentScope.Collar |
        SpotCompartmentScope.Distal | SpotCompartmentScope.Bounding;

    /// <summary>
    /// Maps a stored scope to the one actually used. None means a row saved before scopes existed,
    /// so it becomes LegacyDefault (Distal); any other value keeps only the five known bits.
    /// </summary>
    public static SpotCompartmentScope Effective(SpotCompartmentScope scope)
    {
        if (scope == SpotCompartmentScope.None) return LegacyDefault;
        const SpotCompartmentScope knownBits = SpotCompartmentScope.Primary |
            SpotCompartmentScope.Collar | SpotCompartmentScope.Distal |
            SpotCompartmentScope.Extended | SpotCompartmentScope.Bounding;
        // Unknown bits are dropped here, so a value holding only unknown bits comes back as None
        // rather than falling back to the legacy default.
        return scope & knownBits;
    }

    /// <summary>
    /// True when at least one live spot channel (wavelength above zero) ends up with Bounding in
    /// its effective scope. A null settings object or null channel list gives false.
    /// </summary>
    public static bool AnyBounding(CropImageSettings? settings)
    {
        if (settings?.Spot_Channels == null) return false;
        foreach (var channel in settings.Spot_Channels)
        {
            if (channel != null && channel.Wavelength > 0 &&
                Effective(channel.SpotCompartments).HasFlag(SpotCompartmentScope.Bounding))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The run switch alone decides Extended: the stored Extended bit is cleared first and is set
    /// again only when extendedEnabled is true. For example, Distal|Extended with the switch off
    /// runs as Distal.
    /// </summary>
    public static SpotCompartmentScope ForRun(SpotCompartmentScope scope, bool extendedEnabled)
    {
        var effective = Effective(scope) & ~SpotCompartmentScope.Extended;
        return extendedEnabled ? effective | SpotCompartmentScope.Extended : effective;
    }

    /// <summary>
    /// Accepts names split by '|', '+', ',' or spaces, in any case. Unknown words are skipped, and
    /// if nothing is recognised the fallback is returned, never None.
    /// </summary>
    public static SpotCompartmentScope Parse(
        string? value,
        SpotCompartmentScope fallback = SpotCompartmentScope.Distal)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var scope = SpotCompartmentScope.None;
        foreach (var raw in value.Split(
            new[] { '|', '+', ',', ' ' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (raw.Trim().ToUpperInvariant())
            {
                case "ALL":
                case "ALLAVAILABLE":
                    // All is ORed in as the enum defines it; ToToken writes out only the five
                    // named flags, so only those bits survive a round trip.
                    scope |= SpotCompartmentScope.All;
                    break;
                case "PRIMARY":
                case "NUCLEUS":
                case "NUCLEI":
                    scope |= SpotCompartmentScope.Primary;
                    break;
                case "COLLAR":
                    scope |= SpotCompartmentScope.Collar;
                    break;
                case "DISTAL":
                    scope |= SpotCompartmentScope.Distal;
                    break;
                case "EXTENDED":
                    scope |= SpotCompartmentScope.Extended;
                    break;
                case "BOUNDING":
                    scope |= SpotCompartmentScope.Bounding;
                    break;
            }
        }
        // A blank input and an input made only of unknown words both give the fallback, so the two
        // cases cannot be told apart afterwards.
        return scope == SpotCompartmentScope.None ? fallback : scope;
    }

    /// <summary>
    /// Writes the effective scope, so None is written as "DISTAL" and unknown bits are dropped. The
    /// fixed order (PRIMARY, COLLAR, DISTAL, EXTENDED, BOUNDING) keeps the tokens stable, and Parse
    /// reads them back.
    /// </summary>
    public static string ToToken(SpotCompartmentScope scope)
    {
        scope = Effective(scope);
        return string.Join(
            "|",
            new[]
            {
                scope.HasFlag(SpotCompartmentScope.Primary) ? "PRIMARY" : null,
                scope.HasFlag(SpotCompartmentScope.Collar) ? "COLLAR" : null,
                scope.HasFlag(SpotCompartmentScope.Distal) ? "DISTAL" : null,
                scope.HasFlag(SpotCompartmentScope.Extended) ? "EXTENDED" : null,
                scope.HasFlag(SpotCompartmentScope.Bounding) ? "BOUNDING" : null,
            }.Where(value => value != null));
    }
}

/// <summary>
/// One structured entry under the spot catalogue's <c>Spot_Groups</c> JSON key — the spot
/// counterpart to <see cref="CellMaskSource"/>. All live channels measured in one genuine
/// single-pass <c>StreamSessionMeasure</c> run assigned to the same <see cref="SpotGroup"/>
/// are partitioned together into this one spot group; the group's lead channel's threshold
/// (Catalogue v1.7 pipe-less row) also serves as that group's cell-mask source.
/// </summary>
public sealed class SpotGroup
{
    /// <summary>
    /// Pipe-less lead <see cref="ChannelThreshold"/>.Wavelength of
    /// the group; also this group's entry into the cell mask's OR-paints.
    /// </summary>
    public string Name { get; init; } = "Spot";

    /// <summary>
    /// Used as the group default when a channel gives no minimum spot area.
    /// </summary>
    public int MinArea { get; init; } = 2;  // MIN_AREA, like SpotCluster

    /// <summary>
    /// This default matches ChannelThreshold.LegacySpotMaxArea, not its DefaultSpotMaxArea of 200.
    /// </summary>
    public int MaxArea { get; init; } = 50; // MAX_AREA, like SpotCluster

    /// <summary>
    /// The effective image-compartment scopes shared by this genuine
    /// single-pass group. Only Extended is an expensive explicit add-on.
    /// </summary>
    public SpotCompartmentScope Compartments { get; init; } =
        SpotCompartmentScope.Distal;

    /// <summary>
    /// One-time morphology split marks for this genuine multi-channel
    /// group. Empty preserves the connected-blob baseline.
    /// </summary>
    public Dictionary<int, int> SplitProminences { get; init; } = new();

    /// <summary>
    /// One-time seed-first growth policies for this genuine multi-channel
    /// group. Empty preserves the classic equal-footprint baseline.
    /// </summary>
    public Dictionary<int, SpotSeedGrowth> SeedGrowths { get; init; } = new();

    /// <summary>
    /// One-time Hessian scale-space confidence values. Empty preserves the
    /// current Gaussian 8-LoG baseline exactly.
    /// </summary>
    public Dictionary<int, int> HessianStrengths { get; init; } = new();

    /// <summary>
    /// Per-fluorophore visual grammar built into this live filter. A small
    /// channel wins small scale ties, while a large-spot channel wins large
    /// scale ties. Empty preserves baseline arbitration.
    /// </summary>
    public Dictionary<int, HessianSpotFilter> HessianChannelFilters { get; } = new();

    /// <summary>
    /// A channel's own mask as a <c>wavelength-hint</c> <see cref="CellMaskSource"/>
    /// (blob ownership + the map-fill), OR-painted into the cell mask.
    /// </summary>
    public List<(int WvIdx, byte[] Map)> ChannelMaps { get; init; } = new();

    /// <summary>
    /// Keyed by wavelength index, with several maps per channel.
    /// </summary>
    public Dictionary<int, IReadOnlyList<byte[]>> AdaptiveChannelMaps { get; init; } = new();

    /// <summary>
    /// Optional centroid-anchored peak split. Absent/invalid strength
    /// preserves the legacy connected-blob baseline exactly.
    /// </summary>
    public Dictionary<int, SpotPeakSplitter> PeakSplitters { get; init; } = new();

    /// <summary>
    /// Optional centroid-anchored boundary repair for seed-first growth.
    /// Absent/invalid strength preserves the CPU baseline exactly.
    /// </summary>
    public Dictionary<int, SpotOutlineRefiner> OutlineRefiners { get; init; } = new();

    /// <summary>
    /// Unlike ChannelThreshold.DefaultDenseSpots, this defaults to false.
    /// </summary>
    public bool DenseSpots { get; init; }
}
