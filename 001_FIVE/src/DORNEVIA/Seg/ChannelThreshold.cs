using System.Globalization;

namespace DORNEVIA.Seg;

/// <summary>
/// The serializable shape of one per-wavelength threshold-row, 1:1 with a
/// <c>Measure Channels</c> row (see FIVE.exe's MeasureForm.cs) -- the single source of
/// truth shared between standalone masking (Load Mask) and the full pipeline, mirroring
/// the companion-box MEASURE's per-channel <c>wv~expr~combine</c> token grammar.
/// </summary>
public sealed class ChannelThreshold
{
    public const int DefaultSpotMinAbove = 12;         // MIN_ABOVE default
    public const int MinimumSpotMinAbove = 5;
    public const int RecommendedMaximumSpotMinAbove = 30;
    /// <summary>
    /// The 255 ceiling matches the 8-bit intensity range; RecommendedMaximumSpotMinAbove is not
    /// enforced in the shown code.
    /// </summary>
    public const int MaximumSpotMinAbove = 255;        // full 8-bit threshold range
    public const int DefaultMaxSeedGrowth = 0;     // MAX_SEED_GROWTH default
    public const int DefaultSpotMinArea = 2;       // AreaMin default
    public const int DefaultSpotMaxArea = 200;     // AreaMax default; listings do not prune
    public const bool DefaultDenseSpots = true;   // Favor touching bodies over swallowed fragments
    /// <summary>
    /// The approved all-zero spot seed background: a 4-radius local mean plus a
    /// radius-16 broad mean. Values above both means become spot seeds.
    /// </summary>
    public const int NewRowSpotMinAbove = 8;
    public const int NewRowSpotLocalBackground = 4;
    public const int NewRowSpotBroadBackground = 16;
    public const int NewRowSpotThreshold = 10;
    /// <summary>
    /// Largest spot body accepted by rows predating <c>MAX_AREA</c>.
    /// New rows deliberately default to the legacy maximum, not to
    /// <see cref="DefaultSpotMaxArea"/>.
    /// </summary>
    public const int LegacySpotMaxArea = 50;
    /// <summary>
    /// Upper clamp used by EffectiveMaxSeedGrowth.
    /// </summary>
    public const int MaximumMaxSeedGrowth = 20;
    public int Wavelength { get; set; }
    /// <summary>
    /// A value of zero or below means no explicit inclusion threshold; see IsActive.
    /// </summary>
    public int Thresh { get; set; }
    public int MaxThresh { get; set; }
    public bool BgUse { get; set; }
    public int BgRadius { get; set; }
    public int BgMinAbove { get; set; }
    /// <summary>
    /// Post-subtraction intensity required to seed a spot. This is separate
    /// from <see cref="Thresh"/>, which remains the broad cell-mask threshold.
    /// </summary>
    public int SpotMinAbove { get; set; }
    /// <summary>
    /// Zero or negative falls back to 12, and the result is then clamped to 5..255. For example, 3
    /// becomes 5 and 400 becomes 255.
    /// </summary>
    public int EffectiveSpotMinAbove =>
        Math.Clamp(
            SpotMinAbove > 0 ? SpotMinAbove : DefaultSpotMinAbove,
            MinimumSpotMinAbove,
            MaximumSpotMinAbove);

    /// <summary>
    /// Constrained background notation: <c>localRadius + backgroundRadius</c>.
    /// This supports smaller structures such as lysosomes without exposing a
    /// fake one-channel wavelength control.
    /// </summary>
    public string? ThresholdRaw { get; set; } = "";
    /// <summary>
    /// Gives "4+16", the form TryGetBackgroundPasses reads after a '/'.
    /// </summary>
    public static string NewRowSpotBackground =>
        $"{NewRowSpotLocalBackground}+{NewRowSpotBroadBackground}";
    public int? MaxSeedGrowth { get; set; }
    /// <summary>
    /// Null is treated as 0, and the result is clamped to 0..20. ToToken still tells null apart
    /// from an explicit 0.
    /// </summary>
    public int EffectiveMaxSeedGrowth =>
        Math.Clamp(MaxSeedGrowth ?? 0, 0, MaximumMaxSeedGrowth);
    public bool MultiPassBackground =>
        TryGetBackgroundPasses(out _, out _);

    /// <summary>
    /// Reads the "local+broad" radii from the text after the first '/' in ThresholdRaw. "AUTO" uses
    /// the new-row local radius 4 with a broad radius of NewRowSpotThreshold (10), not
    /// NewRowSpotBroadBackground (16).
    /// </summary>
    public bool TryGetBackgroundPasses(out int localRadius, out int broadRadius)
    {
        localRadius = 0;
        broadRadius = 0;
        var raw = (ThresholdRaw ?? "").Trim();
        var slash = raw.IndexOf('/');
        if (slash < 0 || slash + 1 >= raw.Length) return false;
        var notation = raw[(slash + 1)..].Trim();
        if (notation.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
        {
            localRadius = NewRowSpotLocalBackground;
            broadRadius = NewRowSpotThreshold;
            return true;
        }
        var plus = notation.IndexOf('+');
        // The '+' must have text on both sides. Both radii must be positive integers and must
        // differ.
        if (plus <= 0 || plus + 1 >= notation.Length) return false;
        if (!int.TryParse(
                notation[..plus].Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var local) ||
            !int.TryParse(
                notation[(plus + 1)..].Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var broad) ||
            local <= 0 ||
            broad <= 0 ||
            local == broad) return false;
        // The order is normalised, so "16+4" and "4+16" both give local 4 and broad 16.
        localRadius = Math.Min(local, broad);
        broadRadius = Math.Max(local, broad);
        return true;
    }

    /// <summary>
    /// Whether the cross-channel combine operator is <c>SEPARATE</c>: per-channel
    /// ownership rather than a mask combine.
    /// </summary>
    public bool IsSeparate =>
        NormalizeCombineName(Combine) == "SEPARATE";

    public int MinArea { get; set; }
    public int MaxArea { get; set; }
    public SpotCompartmentScope SpotCompartments { get; set; }
    public bool DenseSpots { get; set; }
    /// <summary>
    /// This always reads false and ignores writes, so ToToken always leaves the hessian field
    /// empty.
    /// </summary>
    public bool HessianFilter { get => false; set { } }
    public int HessianStrength { get; set; } = 5;
    public SpotThresholdMode ThresholdMode { get; set; }
    public double? RawThresholdScale { get; set; }
    public SpotOrganelle Organelle { get; set; }
    /// <summary>
    /// Raw-noise mode counts as an active row even when there is no Thresh or BgUse; see IsActive.
    /// </summary>
    public bool RawCountMode => ThresholdMode == SpotThresholdMode.RawNoise;

    public static string RawModeToken(double? scale)
    {
        if (!scale.HasValue || !(Math.Abs(scale.Value - 1d) > 1e-9))
            return "RAW";
        return "RAW@" + RawSpotDetection.ResolveThresholdScale(scale)
            .ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static bool TryParseRawModeToken(string? token, out double? scale)
    {
        scale = null;
        var value = (token ?? "").Trim();
        // Any token starting with RAW counts as raw mode. A missing, non-finite or non-positive
        // "@" value leaves scale null rather than failing, so "RAW@x" still parses as raw mode
        // with no scale.
        if (!value.StartsWith("RAW", StringComparison.OrdinalIgnoreCase)) return false;
        var at = value.IndexOf('@');
        if (at > 0 &&
            double.TryParse(value[(at + 1)..], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed) &&
            parsed > 0d)
        {
            scale = RawSpotDetection.ResolveThresholdScale(parsed);
        }
        return true;
    }

    /// <summary>
    /// SEPARATE and any unknown name both fall to Or here; IsSeparate is the place to check for
    /// SEPARATE ownership.
    /// </summary>
    public CoreImageLoader.CoreLogicMath.ForegroundCombineOp CombineOp =>
        NormalizeCombineName(Combine) switch
        {
            "AND" => CoreImageLoader.CoreLogicMath.ForegroundCombineOp.And,
            "THEN" => CoreImageLoader.CoreLogicMath.ForegroundCombineOp.Then,
            // EXCEPT is the human name; XOR1 is the typed compatibility alias.
            // Both subtract later foregrounds from the first.
            "EXCEPT" => CoreImageLoader.CoreLogicMath.ForegroundCombineOp.Except,
            _ => CoreImageLoader.CoreLogicMath.ForegroundCombineOp.Or,
        };

    /// <summary>
    /// Canonical display and catalogue spelling for cross-channel combine. Exact
    /// difference is <c>EXCEPT</c>; <c>XOR</c>, <c>XOR1</c>, <c>SUB</c>, <c>REMOVE</c>,
    /// and <c>MINUS</c> remain parsed as aliases of it for compatibility.
    /// </summary>
    public static string NormalizeCombineName(string? combine) =>
        (combine ?? "OR").Trim().ToUpperInvariant() switch
        {
            "AND" => "AND",
            "THEN" => "THEN",
            "XOR" or "XOR1" or "SUB" or "XOR_1" or "WITHOUT" or "AND_NOT" or
                "PREFER_FIRST_XOR" or "FIRST_XOR" or "EXCEPT" or
                "REMOVE" or "MINUS" => "EXCEPT",
            "SEPARATE" => "SEPARATE", // ownership, not a mask combine op
            _ => "OR",
        };

    /// <summary>
    /// Whether this row actually contributes a mask at all -- exactly
    /// <c>MeasureForm.BackendThreshold.IsActive</c>'s meaning: a wavelength plus
    /// either its own inclusion threshold (<c>Thresh</c>) or auto-bg (<c>THRESH~BG</c>),
    /// not merely a wavelength dragged in as a combine operand.
    /// </summary>
    public bool IsActive => Wavelength > 0 && (Thresh > 0 || BgUse || RawCountMode);

    /// <summary>
    /// Serializes to the
    /// <c>wv[=threshold][~combine]:name:min:max:compartments:dense:hessian:minAbove:seedGrowth:raw:mito</c>
    /// token grammar the companion box's catalogue already uses (a pipe-less Spot_Groups
    /// entry), with trailing empty fields dropped.
    /// </summary>
    public string ToToken()
    {
        // The output is wv, then "=raw" only if ThresholdRaw is non-blank, then "~COMBINE" only if
        // the combine is not OR. For example, 488=5/4+16~AND.
        var wavelength = Wavelength.ToString(CultureInfo.InvariantCulture);
        var thresholdExplicit = string.IsNullOrWhiteSpace(ThresholdRaw)
            ? wavelength
            : wavelength + "=" + ThresholdRaw.Trim();
        var combineName = NormalizeCombineName(Combine);
        var combineToken = combineName == "OR" || combineName == ""
            ? thresholdExplicit
            : thresholdExplicit + "~" + combineName;
        var name = (Name ?? "").Trim();
        var hasName = name.Length > 0;
        var hasMin = MinArea > 0;
        var hasMax = MaxArea > 0;
        var hasCompartments = SpotCompartments != SpotCompartmentScope.None;
        var hasMinAbove = SpotMinAbove > 0;
        var hasSeedGrowth = MaxSeedGrowth != null;
        var hasRaw = RawCountMode;
        var hasMitochondria = Organelle == SpotOrganelle.Mitochondria;
        // A row with no extra fields set is written as the bare combine token, with no colons.
        if (!hasName && !hasMin && !hasMax && !hasCompartments &&
            !DenseSpots && !HessianFilter && !hasMinAbove && !hasSeedGrowth &&
            !hasRaw && !hasMitochondria)
            return combineToken;

        var nameText = hasName ? name : "";
        var minText = hasMin ? MinArea.ToString(CultureInfo.InvariantCulture) : "";
        var maxText = hasMax ? MaxArea.ToString(CultureInfo.InvariantCulture) : "";
        var compartmentText = hasCompartments ? SpotCompartmentScopes.ToToken(SpotCompartments) : "";
        var denseText = DenseSpots ? "DENSE" : "";
        // A positive SpotMinAbove is written in its clamped form, so a stored 3 is saved as 5.
        var minAboveText = hasMinAbove
            ? EffectiveSpotMinAbove.ToString(CultureInfo.InvariantCulture)
            : "";
        // Fields keep fixed positions, so empty middle fields stay as "::" placeholders. Only
        // trailing empty fields are dropped below; for example, name "A" with dense only gives
        // "A::::DENSE".
        var body = nameText + ":" + minText + ":" + maxText + ":" + compartmentText + ":" + denseText +
                   ":" + (HessianFilter ? HessianSpotFilter.StrengthToken(HessianStrength) : "") +
                   ":" + minAboveText + ":" + (hasSeedGrowth ? EffectiveMaxSeedGrowth.ToString(CultureInfo.InvariantCulture) : "") +
                   ":" + (hasRaw ? RawModeToken(RawThresholdScale) : "") +
                   ":" + (hasMitochondria ? "MITO" : "");
        body = body.TrimEnd(':');
        return combineToken + ":" + body;
    }

    /// <summary>
    /// A null value is read as OR by NormalizeCombineName.
    /// </summary>
    public string Combine { get; set; } = "OR";

    public string Name { get; set; } = "";
}
