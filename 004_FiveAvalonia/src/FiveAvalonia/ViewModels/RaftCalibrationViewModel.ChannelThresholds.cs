/*
 * Converts per-channel threshold settings between ChannelThreshold objects and a compact text
 * form, and keeps the older single-channel fields of CropImageSettings in step with the channel
 * lists. The formatter writes one token per channel, shaped as wavelength=threshold~combine
 * followed by colon-separated optional fields, and joins tokens with commas. The parser reads
 * those fields back by position. The Mirror methods copy the first valid channel into the
 * single-channel fields, and the Sync methods rebuild a one-channel list from them. Segmentation
 * settings travel as a pipe-separated min|max|threshold|name string, and the threshold is copied
 * to the grid row or the display parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using FIVE.VelveRia;
using DORNEVIA.Seg;
using FiveAvalonia.Mvvm;
using static FIVE.VelveRia.wvDisplayParam;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Channels with a positive wavelength are filled in with fallbacks and joined with commas.
    /// Only when there are none is a single token built from the loose single-channel arguments,
    /// with the background radius zeroed if background is off.
    /// </summary>
    static string FormatSpotChannelThresholdList(
        List<ChannelThreshold>? channels,
        int legacyWavelength,
        string? legacyThresholdRaw,
        int legacyThreshold,
        bool legacyBgUse,
        int legacyBgRadius,
        string? legacyName,
        int legacyMinArea,
        int legacyMaxArea,
        Func<int, string>? defaultNameForWavelength = null)
    {
        // A null list counts as empty, and null entries or wavelengths of zero or below are
        // dropped before formatting.
        var valid = (channels ?? []).Where(ch => ch is not null && ch.Wavelength > 0).ToList();
        if (valid.Any())
            return string.Join(",", valid.Select(ch => FormatChannelThresholdToken(
                HydrateSpotChannelForDisplay(ch, legacyName, legacyMinArea, legacyMaxArea, defaultNameForWavelength))));

        // If there are no channels and no single-channel wavelength, the result is an empty string
        // rather than a token.
        if (legacyWavelength <= 0) return "";
        return FormatChannelThresholdToken(new ChannelThreshold
        {
            Wavelength = legacyWavelength,
            ThresholdRaw = legacyThresholdRaw?.Trim() ?? "",
            Thresh = legacyThreshold,
            BgUse = legacyBgUse,
            BgRadius = legacyBgUse ? legacyBgRadius : 0,
            Name = SpotDisplayName("", legacyName, legacyWavelength, defaultNameForWavelength),
            MinArea = legacyMinArea,
            MaxArea = legacyMaxArea
        });
    }

    /// <summary>
    /// Builds a new object, so the caller's channel is left unchanged. A blank name, or an area of
    /// zero or less, falls back to the given values, and SpotMinAbove is replaced by its effective
    /// value.
    /// </summary>
    static ChannelThreshold HydrateSpotChannelForDisplay(
        ChannelThreshold channel,
        string? legacyName,
        int legacyMinArea,
        int legacyMaxArea,
        Func<int, string>? defaultNameForWavelength)
    {
        return new ChannelThreshold
        {
            Wavelength = channel.Wavelength,
            ThresholdRaw = channel.ThresholdRaw,
            Thresh = channel.Thresh,
            MaxThresh = channel.MaxThresh,
            BgUse = channel.BgUse,
            BgRadius = channel.BgRadius,
            BgMinAbove = channel.BgMinAbove,
            SpotMinAbove = channel.EffectiveSpotMinAbove,
            MaxSeedGrowth = channel.MaxSeedGrowth,
            Combine = channel.Combine,
            Name = SpotDisplayName(channel.Name, legacyName, channel.Wavelength, defaultNameForWavelength),
            MinArea = channel.MinArea > 0 ? channel.MinArea : legacyMinArea,
            MaxArea = channel.MaxArea > 0 ? channel.MaxArea : legacyMaxArea,
            SpotCompartments = SpotCompartmentScopes.Effective(channel.SpotCompartments),
            DenseSpots = channel.DenseSpots,
            HessianFilter = channel.HessianFilter,
            HessianStrength = channel.HessianStrength,
            ThresholdMode = channel.ThresholdMode,
            RawThresholdScale = channel.RawThresholdScale,
            Organelle = channel.Organelle
        };
    }

    /// <summary>
    /// Returns the first argument that is not blank, trimmed, or "" if every argument is null or
    /// whitespace.
    /// </summary>
    static string FirstNonBlank(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return "";
    }

    /// <summary>
    /// Name priority is the row's own name, then the single-channel name unless it is a
    /// placeholder, then the per-wavelength default. If that default is blank, the placeholder is
    /// kept, so legacy "Mito" with a default of "" still yields "Mito".
    /// </summary>
    static string SpotDisplayName(string? rowName, string? legacyName, int wavelength, Func<int, string>? defaultNameForWavelength)
    {
        if (!string.IsNullOrWhiteSpace(rowName)) return rowName.Trim();
        var trimmedLegacy = legacyName?.Trim() ?? "";
        if (!IsDefaultSpotNameForUiFallback(trimmedLegacy))
            return trimmedLegacy;
        return FirstNonBlank(defaultNameForWavelength?.Invoke(wavelength), trimmedLegacy);
    }

    /// <summary>
    /// Blank, "Spot" and "Mito" (any case) count as placeholders that a per-wavelength default may
    /// replace.
    /// </summary>
    static bool IsDefaultSpotNameForUiFallback(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        var t = name.Trim();
        return t.Equals("Spot", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Mito", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: wavelength 488, threshold "50/10", combine OR, name "Foci" and MinArea 4 give head
    /// "488=50/10". The suffix is "Foci:4" plus eight empty fields, which are trimmed away, so the
    /// token is "488=50/10:Foci:4". A combine value that normalizes to anything other than OR or
    /// empty is appended after "~".
    /// </summary>
    static string FormatChannelThresholdToken(ChannelThreshold channel)
    {
        var thresh = ChannelThresholdRaw(channel);
        var core = string.IsNullOrWhiteSpace(thresh) ? channel.Wavelength.ToString(CultureInfo.InvariantCulture)
            : $"{channel.Wavelength}={thresh}";
        var combine = ChannelThreshold.NormalizeCombineName(channel.Combine);
        var head = combine == "OR" || combine == ""
            ? core
            : $"{core}~{combine}";
        var name = channel.Name?.Trim() ?? "";
        var hasName = name.Length > 0;
        var hasMin = channel.MinArea > 0;
        var hasMax = channel.MaxArea > 0;
        var hasCompartment = channel.SpotCompartments != SpotCompartmentScope.None;
        var hasSpotMinAbove = channel.SpotMinAbove > 0;
        var hasMaxSeedGrowth = channel.MaxSeedGrowth.HasValue;
        var hasRaw = channel.RawCountMode;
        var hasMito = channel.Organelle == SpotOrganelle.Mitochondria;
        // With no optional field set, the token is only the head, with no trailing colon.
        if (!hasName && !hasMin && !hasMax && !hasCompartment && !channel.DenseSpots && !channel.HessianFilter
            && !hasSpotMinAbove && !hasMaxSeedGrowth && !hasRaw && !hasMito)
            return head;
        // Field order is name, min, max, compartment, dense, hessian, spot-min-above, seed growth,
        // raw mode, mito, matching parts[0] to parts[9] in the parser. Empty fields keep their
        // place, so MinArea 4 with no name gives ":4".
        var suffix = $"{(hasName ? name : "")}:{(hasMin ? channel.MinArea.ToString(CultureInfo.InvariantCulture) : "")}:"
                     + $"{(hasMax ? channel.MaxArea.ToString(CultureInfo.InvariantCulture) : "")}:"
                     + $"{(hasCompartment ? SpotCompartmentScopes.ToToken(channel.SpotCompartments) : "")}"
                     + $":{(channel.DenseSpots ? "DENSE" : "")}"
                     + $":{(channel.HessianFilter ? HessianSpotFilter.StrengthToken(channel.HessianStrength) : "")}"
                     + $":{(hasSpotMinAbove ? channel.EffectiveSpotMinAbove.ToString(CultureInfo.InvariantCulture) : "")}"
                     + $":{(hasMaxSeedGrowth ? channel.EffectiveMaxSeedGrowth.ToString(CultureInfo.InvariantCulture) : "")}"
                     + $":{(hasRaw ? ChannelThreshold.RawModeToken(channel.RawThresholdScale) : "")}"
                     + $":{(hasMito ? "MITO" : "")}";
        // Trailing empty fields are trimmed, and the parser then uses its defaults for the
        // positions that are missing.
        return $"{head}:{suffix.TrimEnd(':')}";
    }

    /// <summary>
    /// Stored raw text wins. Otherwise the text is rebuilt as "t", "t..max", "t/radius" or
    /// "t..max/radius". With Thresh 40, no max, background on and radius 12, the result is "40/12".
    /// A threshold of zero or below with background off gives "".
    /// </summary>
    static string ChannelThresholdRaw(ChannelThreshold channel)
    {
        if (!string.IsNullOrWhiteSpace(channel.ThresholdRaw)) return channel.ThresholdRaw.Trim();
        if (channel.Thresh <= 0 && !channel.BgUse) return "";
        var value = Math.Max(0, channel.Thresh).ToString(CultureInfo.InvariantCulture);
        if (channel.MaxThresh > 0)
            value += ".." + channel.MaxThresh.ToString(CultureInfo.InvariantCulture);
        if (!channel.BgUse || channel.BgRadius <= 0) return value;
        return value + "/" + channel.BgRadius.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tokens that parse to null are skipped, so the list can be shorter than the token count.
    /// </summary>
    static List<ChannelThreshold> ParseChannelThresholdList(string? raw, bool useSpotDefaults = false)
    {
        var list = new List<ChannelThreshold>();
        foreach (var token in SplitChannelListTokens(raw))
        {
            var parsed = ParseChannelThresholdToken(token, useSpotDefaults);
            if (parsed is not null) list.Add(parsed);
        }
        return list;
    }

    /// <summary>
    /// Returns null for a blank token, an "off" wavelength, or a wavelength that is not numeric or
    /// is zero or below. The suffix and the combine part are removed before the wavelength is read.
    /// </summary>
    static ChannelThreshold? ParseChannelThresholdToken(string? token, bool useSpotDefaults = false)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var name = "";
        var minArea = 0;
        var maxArea = 0;
        var compartment = SpotCompartmentScope.None;
        var dense = false;
        var hessian = false;
        var hessianStrength = 5;
        // Under spot defaults, SpotMinAbove starts at ZoomHoverMovementTolerancePixels. Otherwise
        // it starts at 0.
        var spotMinAbove = useSpotDefaults ? ZoomHoverMovementTolerancePixels : 0;
        int? maxSeedGrowth = null;
        var thresholdMode = SpotThresholdMode.Display;
        double? rawModeScale = null;
        var organelle = SpotOrganelle.Puncta;
        // The first colon ends the head, so a colon inside a name would push every later field one
        // place along.
        var nameSep = token.IndexOf(':');
        if (nameSep >= 0)
        {
            var suffix = token[(nameSep + 1)..];
            token = token[..nameSep];
            var parts = suffix.Split(':');
            if (parts.Length >= 1) name = parts[0].Trim();
            // Area values that are not numeric, or are zero or below, leave the area at 0, which
            // the formatter treats as unset.
            if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ma) && ma > 0)
                minArea = ma;
            if (parts.Length >= 3 && int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mx) && mx > 0)
                maxArea = mx;
            if (parts.Length >= 4)
                compartment = SpotCompartmentScopes.Parse(parts[3]);
            if (parts.Length >= 5)
                dense = parts[4].Trim().Equals("DENSE", StringComparison.OrdinalIgnoreCase);
            if (parts.Length >= 6)
                hessian = HessianSpotFilter.TryParseStrengthToken(parts[5], out hessianStrength);
            // Values under 5 keep the default, and values above 255 are capped, so "300" becomes
            // 255.
            if (parts.Length >= 7 && int.TryParse(parts[6].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sma) && sma >= 5)
                spotMinAbove = Math.Min(sma, 255);
            // Any integer is clamped to 0..20, so "25" becomes 20 and "-2" becomes 0.
            if (parts.Length >= 8 && int.TryParse(parts[7].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var msg))
                maxSeedGrowth = Math.Clamp(msg, 0, 20);
            // A recognized raw-mode token switches the mode to RawNoise and records its scale.
            if (parts.Length >= 9
                && ChannelThreshold.TryParseRawModeToken(parts[8], out var rawScale))
            {
                thresholdMode = SpotThresholdMode.RawNoise;
                rawModeScale = rawScale;
            }

            if (parts.Length >= 10
                && parts[9].Trim().Equals("MITO", StringComparison.OrdinalIgnoreCase))
                organelle = SpotOrganelle.Mitochondria;
        }

        // Combine defaults to OR and is read only from the head, after the colon suffix has been
        // cut off.
        var combine = "OR";
        var combineSep = token.IndexOf('~');
        if (combineSep >= 0)
        {
            combine = ChannelThreshold.NormalizeCombineName(token[(combineSep + 1)..]);
            token = token[..combineSep];
        }

        var eq = token.IndexOf('=');
        var wlPart = (eq >= 0 ? token[..eq] : token).Trim();
        var threshPart = eq >= 0 ? token[(eq + 1)..].Trim() : "";
        if (IsWavelengthOff(wlPart)) return null;
        if (!int.TryParse(wlPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wl) || wl <= 0) return null;
        // Without spot defaults, seed growth, threshold mode, raw scale and organelle are reset to
        // their plain values even if the token carries them. Name, areas, compartment, dense and
        // hessian are kept either way.
        var channel = new ChannelThreshold
        {
            Wavelength = wl,
            ThresholdRaw = threshPart,
            Combine = combine,
            Name = name,
            MinArea = minArea,
            MaxArea = maxArea,
            SpotCompartments = compartment,
            DenseSpots = dense,
            HessianFilter = hessian,
            HessianStrength = hessianStrength,
            SpotMinAbove = spotMinAbove,
            MaxSeedGrowth = useSpotDefaults ? maxSeedGrowth : null,
            ThresholdMode = useSpotDefaults ? thresholdMode : SpotThresholdMode.Display,
            RawThresholdScale = useSpotDefaults ? rawModeScale : null,
            Organelle = useSpotDefaults ? organelle : SpotOrganelle.Puncta
        };
        // The numeric threshold fields are set only when threshold text is present. Otherwise they
        // keep whatever defaults ChannelThreshold starts with.
        if (!string.IsNullOrWhiteSpace(threshPart))
        {
            int t, tmax, bgR, bgMinAbove;
            bool bg;
            // Spot channels use the spot variant of the parser, and other channels use the general
            // one.
            if (useSpotDefaults)
                ThresholdBgParser.ParseSpot(threshPart, out t, out tmax, out bg, out bgR, out bgMinAbove);
            else
                ThresholdBgParser.Parse(threshPart, out t, out tmax, out bg, out bgR, out bgMinAbove);
            channel.Thresh = t;
            channel.MaxThresh = tmax;
            channel.BgUse = bg;
            // Radius and min-above are zeroed whenever the parsed text has background turned off.
            channel.BgRadius = bg ? bgR : 0;
            channel.BgMinAbove = bg ? bgMinAbove : 0;
        }

        return channel;
    }

    /// <summary>
    /// Copies the first channel with a positive wavelength into the cell-mask fields. The parsed
    /// numbers are written back into that channel so both agree, but MaxThresh is not written back.
    /// With no valid channel, the wavelength becomes 0 and the threshold is cleared.
    /// </summary>
    static void MirrorCellMaskFromChannels(CropImageSettings c)
    {
        var first = c.Cell_Mask_Channels?.FirstOrDefault(ch => ch is not null && ch.Wavelength > 0);
        if (first is null)
        {
            c.Cell_Mask_Wavelength = 0;
            ApplyCellMaskThreshold(c, "");
            return;
        }

        c.Cell_Mask_Wavelength = first.Wavelength;
        ApplyCellMaskThreshold(c, first.ThresholdRaw);
        first.Thresh = c.Cell_Mask_Thresh;
        first.BgUse = c.Cell_Mask_Bg_Use;
        first.BgRadius = c.Cell_Mask_bgRadius;
        first.BgMinAbove = c.Cell_Mask_Bg_MinAbove;
    }

    /// <summary>
    /// Same pattern for spot detection. Name and areas are copied only when the channel sets them,
    /// so existing single-channel values otherwise survive.
    /// </summary>
    static void MirrorSpotFromChannels(CropImageSettings c)
    {
        var first = c.Spot_Channels?.FirstOrDefault(ch => ch is not null && ch.Wavelength > 0);
        if (first is null)
        {
            c.Spot_Detection_Wavelength = 0;
            ApplySpotDetectionThreshold(c, "");
            return;
        }

        c.Spot_Detection_Wavelength = first.Wavelength;
        ApplySpotDetectionThreshold(c, first.ThresholdRaw);
        first.Thresh = c.Spot_Detection_Threshold;
        first.BgUse = c.Spot_Bg_Use;
        first.BgRadius = c.Spot_BgRadius;
        // Both BgMinAbove and SpotMinAbove take the effective spot value, not the Spot_Bg_MinAbove
        // that was just parsed.
        first.BgMinAbove = first.EffectiveSpotMinAbove;
        first.SpotMinAbove = first.EffectiveSpotMinAbove;
        if (!string.IsNullOrWhiteSpace(first.Name))
            c.Spot_Name = first.Name.Trim();
        if (first.MinArea > 0)
            c.Spot_Min_Area = first.MinArea;
        if (first.MaxArea > 0)
            c.Spot_Max_Area = first.MaxArea;
    }

    /// <summary>
    /// Builds a "wavelength=threshold" token and parses it with general rules. If parsing fails, a
    /// bare channel with only the wavelength is used, and a wavelength of zero or below gives an
    /// empty list.
    /// </summary>
    static void SyncCellMaskChannelsFromLegacy(CropImageSettings c)
    {
        c.Cell_Mask_Channels = c.Cell_Mask_Wavelength > 0
            ? [ParseChannelThresholdToken(
                   c.Cell_Mask_Wavelength.ToString(CultureInfo.InvariantCulture)
                   + (string.IsNullOrWhiteSpace(c.Cell_Mask_Threshold) ? "" : "=" + c.Cell_Mask_Threshold.Trim()),
                   false)
               ?? new ChannelThreshold { Wavelength = c.Cell_Mask_Wavelength }]
            : [];
    }

    /// <summary>
    /// Raw text is preferred. Otherwise the integer threshold is written out, so 0 gives a token
    /// like "561=0". The token is then parsed with spot defaults.
    /// </summary>
    static void SyncSpotChannelsFromLegacy(CropImageSettings c)
    {
        string raw;
        if (!string.IsNullOrWhiteSpace(c.Spot_Detection_Threshold_Raw))
            raw = c.Spot_Detection_Threshold_Raw.Trim();
        else
        {
            int thresh = c.Spot_Detection_Threshold;
            raw = thresh.ToString(CultureInfo.InvariantCulture);
        }

        c.Spot_Channels = c.Spot_Detection_Wavelength > 0
            ? [ParseChannelThresholdToken(
                   c.Spot_Detection_Wavelength.ToString(CultureInfo.InvariantCulture)
                   + (string.IsNullOrWhiteSpace(raw) ? "" : "=" + raw),
                   true)
               ?? new ChannelThreshold { Wavelength = c.Spot_Detection_Wavelength }]
            : [];
    }

    /// <summary>
    /// Blank text clears the cell mask, with Thresh -1 as the "none" value. Text that is not blank
    /// goes through the Parse overload that has no max output.
    /// </summary>
    static void ApplyCellMaskThreshold(CropImageSettings c, string? rawThreshold)
    {
        c.Cell_Mask_Threshold = rawThreshold?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(c.Cell_Mask_Threshold))
        {
            c.Cell_Mask_Thresh = -1;
            c.Cell_Mask_Bg_Use = false;
            c.Cell_Mask_bgRadius = 0;
            c.Cell_Mask_Bg_MinAbove = 0;
            return;
        }

        ThresholdBgParser.Parse(c.Cell_Mask_Threshold, out var thresh, out var bg, out var bgR, out var bgMinAbove);
        c.Cell_Mask_Thresh = thresh;
        c.Cell_Mask_Bg_Use = bg;
        c.Cell_Mask_bgRadius = bg ? bgR : 0;
        c.Cell_Mask_Bg_MinAbove = bg ? bgMinAbove : 0;
    }

    /// <summary>
    /// Unlike the cell mask, a blank spot threshold resets the threshold to 0 rather than -1.
    /// </summary>
    static void ApplySpotDetectionThreshold(CropImageSettings c, string? rawThreshold)
    {
        c.Spot_Detection_Threshold_Raw = rawThreshold?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(c.Spot_Detection_Threshold_Raw))
        {
            c.Spot_Detection_Threshold = 0;
            c.Spot_Bg_Use = false;
            c.Spot_BgRadius = 0;
            c.Spot_Bg_MinAbove = 0;
            return;
        }

        ThresholdBgParser.ParseSpot(
            c.Spot_Detection_Threshold_Raw,
            out var thresh,
            out var bg,
            out var bgR,
            out var bgMinAbove);
        c.Spot_Detection_Threshold = thresh;
        c.Spot_Bg_Use = bg;
        c.Spot_BgRadius = bg ? bgR : 0;
        c.Spot_Bg_MinAbove = bg ? bgMinAbove : 0;
    }

    /// <summary>
    /// Forwards to the static overload using this view model's crop settings.
    /// </summary>
    bool TryApplyFieldValues(IReadOnlyDictionary<string, string> values, bool persistent) =>
        TryApplyFieldValues(values, _cropSettings, persistent);

    /// <summary>
    /// Example: 50, 2000, "85/10" and a blank name give "50|2000|85/10|Nuclei".
    /// </summary>
    static string EncodeSegmentationWavelength(int minArea, int maxArea, string? thresholdRaw, string? name)
    {
        return $"{minArea}|{maxArea}|{(thresholdRaw ?? "").Trim()}|{(string.IsNullOrWhiteSpace(name) ? "Nuclei" : name.Trim())}";
    }

    /// <summary>
    /// Missing or non-numeric areas become 0. Parts after the third are joined again with "|", so a
    /// name containing pipes survives, and a blank name becomes "Nuclei".
    /// </summary>
    static (int minArea, int maxArea, string? thresholdRaw, string? name) DecodeSegmentationWavelength(string? value)
    {
        var parts = (value ?? "").Split('|');
        var minArea = parts.Length > 0 && int.TryParse(parts[0], out var parsedMin) ? parsedMin : 0;
        var maxArea = parts.Length > 1 && int.TryParse(parts[1], out var parsedMax) ? parsedMax : 0;
        var thresholdRaw = parts.Length > 2 ? parts[2].Trim() : "";
        var name = parts.Length > 3 ? string.Join("|", parts.Skip(3)).Trim() : "";
        return (minArea, maxArea, thresholdRaw, string.IsNullOrWhiteSpace(name) ? "Nuclei" : name);
    }

    /// <summary>
    /// Returns null when the field is absent or its decoded threshold is blank.
    /// </summary>
    static string? TryGetSegmentationWavelengthThresholdRaw(IReadOnlyDictionary<string, string> values)
    {
        if (values.TryGetValue(SegmentationWavelengthField, out var encoded))
        {
            var threshold = DecodeSegmentationWavelength(encoded).thresholdRaw;
            return string.IsNullOrWhiteSpace(threshold) ? null : threshold.Trim();
        }

        return null;
    }

    /// <summary>
    /// Requires _cropSettings to be set. Areas and name come from the loaded values, falling back
    /// to crop settings and then "Nuclei". The threshold comes from the display parameters, or
    /// "85/10" if none is found there.
    /// </summary>
    string BuildLoadedSegmentationWavelengthValue(IReadOnlyDictionary<string, string> values)
    {
        int minArea = TryReadInt(values, "Min Area", _cropSettings!.MinAreaPixels);
        int maxArea = TryReadInt(values, "Max Area", _cropSettings.MaxAreaPixels);
        string name = values.TryGetValue("Object_Name", out var parsedName) && !string.IsNullOrWhiteSpace(parsedName)
            ? parsedName.Trim()
            : string.IsNullOrWhiteSpace(_cropSettings!.Object_Name) ? "Nuclei" : _cropSettings.Object_Name.Trim();
        string threshold = SegmentationThresholdRawFromDisplayParams(_currentWvParams) ?? "85/10";
        return EncodeSegmentationWavelength(minArea, maxArea, threshold, name);

        static int TryReadInt(IReadOnlyDictionary<string, string> source, string key, int fallback) =>
            source.TryGetValue(key, out var raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Blank text is ignored. Only the first existing row marked as an object channel receives the
    /// threshold.
    /// </summary>
    void ApplySegThresholdToGrid(string thresholdRaw)
    {
        if (string.IsNullOrWhiteSpace(thresholdRaw)) return;
        if (Wavelengths?.FirstOrDefault(w => w is { Exists: true, ObjectChannel: true }) is { } row)
            row.ThresholdRaw = thresholdRaw.Trim();
    }

    /// <summary>
    /// Does nothing without a list, threshold text or a matching parameter. Otherwise it sets the
    /// new text and clears the _parsed flag at the same time.
    /// </summary>
    static void ApplySegThresholdToDisplayParams(wvDisplayParams? displayParams, string? thresholdRaw)
    {
        if (displayParams?.List is null || string.IsNullOrWhiteSpace(thresholdRaw)) return;
        var seg = FindSegmentedDisplayParam(displayParams);
        if (seg is null) return;
        seg.Threshold_Raw = thresholdRaw.Trim();
        seg._parsed = false;
    }

    static string? SegmentationThresholdRawFromDisplayParams(wvDisplayParams? displayParams)
    {
        var seg = FindSegmentedDisplayParam(displayParams);
        return string.IsNullOrWhiteSpace(seg?.Threshold_Raw) ? null : seg.Threshold_Raw.Trim();
    }

    /// <summary>
    /// Returns null for an empty list. Otherwise it prefers the first object-analysis parameter,
    /// then the first tracing, then the first entry in the list.
    /// </summary>
    static wvDisplayParam? FindSegmentedDisplayParam(wvDisplayParams? displayParams)
    {
        if (displayParams?.List is null || displayParams.List.Count == 0) return null;
        return displayParams.List.FirstOrDefault(p => p is not null && p.ObjectAnalysis)
            ?? displayParams.Tracings.FirstOrDefault()
            ?? displayParams.List.FirstOrDefault();
    }
}
