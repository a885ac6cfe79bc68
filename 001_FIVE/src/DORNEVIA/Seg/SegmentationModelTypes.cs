using System.Globalization;
using System.Text.Json.Serialization;
using CoreImageLoader;

namespace DORNEVIA.Seg;

[Flags]
public enum SpotCompartmentScope
{
    None = 0,
    Primary = 1 << 0,
    Collar = 1 << 1,
    Distal = 1 << 2,
    Extended = 1 << 3,
    Bounding = 1 << 4,
    All = Primary | Collar | Distal | Extended | Bounding,
}

public static class SpotCompartmentScopes
{
    public const SpotCompartmentScope LegacyDefault = SpotCompartmentScope.Distal;
    public const SpotCompartmentScope NewRowDefault =
        SpotCompartmentScope.Primary | SpotCompartmentScope.Collar |
        SpotCompartmentScope.Distal | SpotCompartmentScope.Bounding;

    /// <summary>
    /// Only an exact None falls back to Distal. Other values drop undefined bits, so a value
    /// holding only undefined bits becomes None.
    /// </summary>
    public static SpotCompartmentScope Effective(SpotCompartmentScope scope)
        => scope == SpotCompartmentScope.None
            ? SpotCompartmentScope.Distal
            : scope & SpotCompartmentScope.All;

    /// <summary>
    /// Returns true when any channel with a positive wavelength counts Bounding spots. Null
    /// settings, a null list and null channels give false.
    /// </summary>
    public static bool AnyBounding(CropImageSettings? settings)
    {
        if (settings?.Spot_Channels is null)
            return false;
        foreach (var channel in settings.Spot_Channels)
        {
            if (channel is null || channel.Wavelength <= 0)
                continue;
            if (Effective(channel.SpotCompartments)
                .HasFlag(SpotCompartmentScope.Bounding))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The stored Extended bit is ignored; only extendedEnabled decides it. Example: None becomes
    /// Distal, then Distal | Extended when enabled.
    /// </summary>
    public static SpotCompartmentScope ForRun(SpotCompartmentScope scope, bool extendedEnabled)
    {
        var effective = Effective(scope) & ~SpotCompartmentScope.Extended;
        return extendedEnabled
            ? effective | SpotCompartmentScope.Extended
            : effective;
    }

    /// <summary>
    /// Tokens split on '|', '+', ',' or space and match case-insensitively. Unknown tokens are
    /// ignored. Blank input, or input with no known token, returns fallback. Example:
    /// "nuclei+collar" gives Primary | Collar.
    /// </summary>
    public static SpotCompartmentScope Parse(string? value,
        SpotCompartmentScope fallback = SpotCompartmentScope.Distal)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        SpotCompartmentScope scope = SpotCompartmentScope.None;
        foreach (string raw in value.Split(
                     new[] { '|', '+', ',', ' ' },
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (raw.Trim().ToUpperInvariant())
            {
                case "ALL":
                case "ALLAVAILABLE":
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
        return scope == SpotCompartmentScope.None ? fallback : scope;
    }

    /// <summary>
    /// Flags are written in a fixed order joined by '|', so Parse reads them back. None is written
    /// as DISTAL. Example: All gives "PRIMARY|COLLAR|DISTAL|EXTENDED|BOUNDING".
    /// </summary>
    public static string ToToken(SpotCompartmentScope scope)
    {
        scope = Effective(scope);
        var parts = new[]
        {
            scope.HasFlag(SpotCompartmentScope.Primary) ? "PRIMARY" : null,
            scope.HasFlag(SpotCompartmentScope.Collar) ? "COLLAR" : null,
            scope.HasFlag(SpotCompartmentScope.Distal) ? "DISTAL" : null,
            scope.HasFlag(SpotCompartmentScope.Extended) ? "EXTENDED" : null,
            scope.HasFlag(SpotCompartmentScope.Bounding) ? "BOUNDING" : null,
        }.Where(static value => value is not null);
        return string.Join("|", parts);
    }
}

public sealed class SpotGroup
{
    public string Name { get; init; } = "Spot";
    public int MinArea { get; init; } = ChannelThreshold.DefaultSpotMinArea;
    /// <summary>
    /// Defaults to the legacy limit of 50, not DefaultSpotMaxArea.
    /// </summary>
    public int MaxArea { get; init; } = ChannelThreshold.LegacySpotMaxArea;
    public SpotCompartmentScope Compartments { get; init; } = SpotCompartmentScopes.LegacyDefault;
    public Dictionary<int, int> SplitProminences { get; init; } = new();
    public Dictionary<int, SpotSeedGrowth> SeedGrowths { get; init; } = new();
    public Dictionary<int, int> HessianStrengths { get; init; } = new();
    public Dictionary<int, HessianSpotFilter> HessianChannelFilters { get; } = new();
    public bool DenseSpots { get; init; }
    public List<(int WvIdx, byte[] Map)> ChannelMaps { get; init; } = new();
    public Dictionary<int, IReadOnlyList<byte[]>> AdaptiveChannelMaps { get; init; } = new();
    public Dictionary<int, SpotPeakSplitter> PeakSplitters { get; init; } = new();
    public Dictionary<int, SpotOutlineRefiner> OutlineRefiners { get; init; } = new();
}

public sealed class CellMaskSource
{
    public int WvIdx { get; init; }
    public byte[] Map { get; init; } = Array.Empty<byte>();
}

public sealed class ChannelThreshold
{
    public const int DefaultSpotMinAbove = 12;
    public const int MinimumSpotMinAbove = 5;
    public const int RecommendedMaximumSpotMinAbove = 30;
    public const int MaximumSpotMinAbove = byte.MaxValue;
    public const int DefaultMaxSeedGrowth = 0;
    public const int DefaultSpotMinArea = 2;
    public const int DefaultSpotMaxArea = 200;
    public const bool DefaultDenseSpots = true;
    public const int NewRowSpotMinAbove = 8;
    public const int NewRowSpotLocalBackground = 4;
    public const int NewRowSpotBroadBackground = 16;
    public static string NewRowSpotBackground =>
        NewRowSpotLocalBackground + "+" + NewRowSpotBroadBackground;
    public const int NewRowSpotThreshold = 10;
    public const int LegacySpotMaxArea = 50;
    public const int MaximumMaxSeedGrowth = 20;

    public int Wavelength { get; set; }

    public string ThresholdRaw { get; set; } = "";

    public int Thresh { get; set; }

    public int MaxThresh { get; set; }

    public string Combine { get; set; } = "OR";

    public string Name { get; set; } = "";

    public bool BgUse { get; set; }

    public int BgRadius { get; set; }

    public int BgMinAbove { get; set; }

    public int SpotMinAbove { get; set; }
    /// <summary>
    /// Zero or negative means the default of 12. The result is clamped to 5..255, so 3 gives 5 and
    /// 300 gives 255.
    /// </summary>
    public int EffectiveSpotMinAbove =>
        Math.Clamp(SpotMinAbove > 0 ? SpotMinAbove : DefaultSpotMinAbove,
            MinimumSpotMinAbove, MaximumSpotMinAbove);
    public int? MaxSeedGrowth { get; set; }
    /// <summary>
    /// Unset means 0. The result is clamped to 0..20.
    /// </summary>
    public int EffectiveMaxSeedGrowth => Math.Clamp(MaxSeedGrowth ?? DefaultMaxSeedGrowth,
        0, MaximumMaxSeedGrowth);
    public bool MultiPassBackground => TryGetBackgroundPasses(out _, out _);

    /// <summary>
    /// Reads "a+b" after the '/' in ThresholdRaw, in either order. Example: "500/8+3" gives local 3
    /// and broad 8. A case-insensitive AUTO takes fixed constants instead. Missing, non-positive or
    /// equal radii return false, with both outputs 0.
    /// </summary>
    public bool TryGetBackgroundPasses(out int localRadius, out int broadRadius)
    {
        localRadius = broadRadius = 0;
        string raw = ThresholdRaw?.Trim() ?? "";
        int split = raw.IndexOf('/');
        if (split < 0 || split + 1 >= raw.Length)
            return false;
        string expression = raw[(split + 1)..].Trim();
        if (expression.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
        {
            localRadius = NewRowSpotLocalBackground;
            broadRadius = NewRowSpotThreshold;
            return true;
        }

        int separator = expression.IndexOf('+');
        if (separator <= 0 || separator + 1 >= expression.Length)
            return false;
        bool validFirst = int.TryParse(
            expression[..separator].Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int first);
        bool validSecond = int.TryParse(
            expression[(separator + 1)..].Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int second);
        if (!validFirst || !validSecond || first <= 0 || second <= 0 || first == second)
            return false;
        localRadius = Math.Min(first, second);
        broadRadius = Math.Max(first, second);
        return true;
    }

    public bool IsSeparate =>
        NormalizeCombineName(Combine) == "SEPARATE";

    public int MinArea { get; set; }

    public int MaxArea { get; set; }

    public SpotCompartmentScope SpotCompartments { get; set; }

    public bool DenseSpots { get; set; }

    public bool HessianFilter { get => false; set { } }

    public int HessianStrength { get; set; } = 5;

    public SpotThresholdMode ThresholdMode { get; set; }

    public double? RawThresholdScale { get; set; }

    public SpotOrganelle Organelle { get; set; }

    public bool RawCountMode =>
        ThresholdMode == SpotThresholdMode.RawNoise;

    /// <summary>
    /// Null, NaN, or a scale within 1e-9 of 1 is written as plain RAW. Any other scale is resolved
    /// and appended after '@', with up to three decimals and an invariant dot.
    /// </summary>
    public static string RawModeToken(double? scale)
    {
        if (scale is not double value || !(Math.Abs(value - 1.0) > 0.000000001))
            return "RAW";
        double resolved = RawSpotDetection.ResolveThresholdScale(value);
        return "RAW@" + resolved.ToString(
            "0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns true for any token starting with RAW, in any case. scale stays null unless the text
    /// after '@' is a finite positive invariant number.
    /// </summary>
    public static bool TryParseRawModeToken(string? token, out double? scale)
    {
        scale = null;
        string value = (token ?? "").Trim();
        if (!value.StartsWith("RAW", StringComparison.OrdinalIgnoreCase))
            return false;
        int separator = value.IndexOf('@');
        if (separator > 0 && double.TryParse(
                value[(separator + 1)..], NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed)
            && double.IsFinite(parsed) && parsed > 0)
        {
            scale = RawSpotDetection.ResolveThresholdScale(parsed);
        }
        return true;
    }

    /// <summary>
    /// SEPARATE, like any unknown name, maps to Or here. IsSeparate reports it on its own.
    /// </summary>
    public CoreLogicMath.ForegroundCombineOp CombineOp =>
        NormalizeCombineName(Combine) switch
        {
            "AND" => CoreLogicMath.ForegroundCombineOp.And,
            "THEN" => CoreLogicMath.ForegroundCombineOp.Then,
            "EXCEPT" => CoreLogicMath.ForegroundCombineOp.Except,
            _ => CoreLogicMath.ForegroundCombineOp.Or,
        };

    /// <summary>
    /// Case and surrounding spaces are ignored. Null, blank and unknown names become OR, and all
    /// the subtraction aliases become EXCEPT.
    /// </summary>
    public static string NormalizeCombineName(string? combine)
    {
        string c = (combine ?? "OR").Trim().ToUpperInvariant();
        return c switch
        {
            "AND" => "AND",
            "THEN" => "THEN",
            "XOR" or "SUB" or "XOR1" or "EXCEPT" or "REMOVE"
                or "MINUS" or "XOR_1" or "WITHOUT" or "AND_NOT"
                or "PREFER_FIRST_XOR" or "FIRST_XOR" => "EXCEPT",
            "SEPARATE" => "SEPARATE",
            _ => "OR",
        };
    }

    /// <summary>
    /// Derived from other properties, so it is excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => Wavelength > 0 && (Thresh > 0 || BgUse || RawCountMode);

    /// <summary>
    /// CLI / single-channel display token: "wavelength=threshold", a "~combine"
    /// suffix when the combination rule is not OR, then optional
    /// ":name:minArea:maxArea:compartments:DENSE:hessian:stimulus:seedGrowth:raw:MITO"
    /// metadata with trailing empty fields dropped.
    /// </summary>
    public string ToToken()
    {
        string baseToken = Wavelength.ToString(CultureInfo.InvariantCulture);
        string thr = string.IsNullOrWhiteSpace(ThresholdRaw)
            ? baseToken
            : baseToken + "=" + ThresholdRaw.Trim();
        string c = NormalizeCombineName(Combine);
        // The suffix holds the normalized name, so an alias such as MINUS is written as EXCEPT.
        string tok = c == "OR" || string.IsNullOrEmpty(c) ? thr : thr + "~" + c;
        string spotName = (Name ?? "").Trim();
        bool hasName = spotName.Length > 0;
        bool hasMin = MinArea > 0;
        bool hasMax = MaxArea > 0;
        bool hasCompartments = SpotCompartments != SpotCompartmentScope.None;
        bool hasStimulus = SpotMinAbove > 0;
        bool hasSeedGrowth = MaxSeedGrowth.HasValue;
        bool hasRawMode = RawCountMode;
        bool hasMitochondria = Organelle == SpotOrganelle.Mitochondria;
        if (!hasName && !hasMin && !hasMax
            && !hasCompartments && !DenseSpots && !HessianFilter
            && !hasStimulus && !hasSeedGrowth && !hasRawMode
            && !hasMitochondria)
            return tok;
        string minStr = hasMin ? MinArea.ToString(CultureInfo.InvariantCulture) : "";
        string maxStr = hasMax ? MaxArea.ToString(CultureInfo.InvariantCulture) : "";
        string compartmentStr = hasCompartments
            ? SpotCompartmentScopes.ToToken(SpotCompartments) : "";
        string denseStr = DenseSpots ? "DENSE" : "";
        // Writes the clamped effective values, so SpotMinAbove 3 is written as 5, and a set seed
        // growth of 0 is still written.
        string stimulusStr = hasStimulus
            ? EffectiveSpotMinAbove.ToString(CultureInfo.InvariantCulture) : "";
        string seedGrowthStr = hasSeedGrowth
            ? EffectiveMaxSeedGrowth.ToString(CultureInfo.InvariantCulture) : "";
        string rawStr = hasRawMode ? RawModeToken(RawThresholdScale) : "";
        string mitochondriaStr = hasMitochondria ? "MITO" : "";
        string meta = $"{(hasName ? spotName : "")}:{minStr}:{maxStr}:{compartmentStr}:{denseStr}:{(HessianFilter ? HessianSpotFilter.StrengthToken(HessianStrength) : "")}:{stimulusStr}:{seedGrowthStr}:{rawStr}:{mitochondriaStr}";
        // Fields keep fixed positions, so empty middle fields stay and only trailing ones are cut.
        // Example: 561, "40", "and" and MinArea 3, with nothing else set, give "561=40~AND::3".
        meta = meta.TrimEnd(':');
        return tok + ":" + meta;
    }
}
