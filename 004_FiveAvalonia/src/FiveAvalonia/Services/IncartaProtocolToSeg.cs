using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FIVE.VelveRia;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services;

/// <summary>
/// Converts an INCARTA (Cytiva IN Carta) analysis protocol (<c>.json</c>) into a Five
/// segmentation settings file (<c>Segmentation.CreateRunSettings(CropImageSettings, wvDisplayParams)</c>).
///
/// <para>
/// <b>Parameter mapping</b>:
/// </para>
/// <list type="bullet">
///   <item><term>Object channel</term><description>the first target whose segmentation operation is WBNS
///   or whose type is Nuclei; that channel becomes <c>ObjectAnalysis = true</c> with the rest false.
///   Without such a target, wavelength 1 is used.</description></item>
///   <item><term>CollarRadius</term><description>→ <c>Seg_Collar_Pixels</c>.</description></item>
///   <item><term>Area filters</term><description>→ <c>Min/MaxAreaPixels</c>. Five's values are pixels while
///   INCARTA's are µm², so supply the acquisition pixel size (<c>pixelSizeUm</c>) to convert; without it Five defaults
///   are kept and a warning is emitted.</description></item>
///   <item><term>Threshold</term><description>Five stores &quot;intensity/bgRadius&quot; as a string; it is derived
///   from INCARTA's detection sensitivity by <see cref="SensitivityToThreshold"/>. Verify visually with Preview.</description></item>
///   <item>Not mapped: <c>BinarizationMethod</c>, <c>NucDiameter</c>, border removal, intensity filters, and the
///   full target tree.</item>
/// </list>
/// </summary>
public static class IncartaProtocolToSeg
{
    /// <summary>
    /// Maps INCARTA detection sensitivity to a Five segmentation threshold "T/bgRadius":
    /// T = 105 − 0.5 × sensitivity, rounded away from zero and clamped to [50, 100].
    /// </summary>
    public static string SensitivityToThreshold(int sensitivity, int bgRadius = 9)
    {
        // Rounding happens before clamping. Sensitivity 30 gives 90 and 50 gives 80, which match
        // the anchors in the warning text. Sensitivity 31 gives 89.5, which rounds to 90. Any
        // sensitivity of 110 or more clamps to 50, and any of 10 or less clamps to 100.
        int t = (int)Math.Round(105.0 - 0.5 * sensitivity, MidpointRounding.AwayFromZero);
        t = Math.Clamp(t, 50, 100);
        return $"{t}/{bgRadius}";
    }

    /// <summary>Convert an on-disk INCARTA protocol file.</summary>
    /// <param name="pixelSizeUm">The acquisition pixel size (µm per pixel) — required to convert INCARTA's µm² area filters
    /// and µm collar into Five's pixel units. If omitted, area filters and collar
    /// fall back to Five's defaults and a warning is emitted.</param>
    public static IncartaToSegResult ConvertFile(string protocolPath, string outputPath, double? pixelSizeUm = null)
        => Convert(File.ReadAllText(protocolPath), outputPath, pixelSizeUm);

    /// <summary>Convert INCARTA protocol JSON, write the Five settings to <paramref name="outputPath"/>, and return a summary.</summary>
    public static IncartaToSegResult Convert(string protocolJson, string outputPath, double? pixelSizeUm = null)
    {
        var warnings = new List<string>();
        // Parse throws on malformed JSON before any file is written. The document is disposed when
        // Convert returns.
        using var doc = JsonDocument.Parse(protocolJson);
        var root = doc.RootElement;

        // --- Object channel: the target whose operation is WBNS or whose type is Nuclei. ---
        int objectChannel = 0;                       // fallback (wavelength 1, 0-based)
        int detectionSensitivity = 30;
        double? areaMinUm2 = null, areaMaxUm2 = null, collarUm = null;
        bool chosen = false;
        var channelsSeen = new HashSet<int>();
        int maxChannel = 0;

        if (root.TryGetProperty("targets", out var targets) && targets.ValueKind == JsonValueKind.Array)
        {
            foreach (var t in targets.EnumerateArray())
            {
                // A target without an integer channel counts as channel 0, the same as the
                // fallback object channel.
                int ch = TryInt(t, "channel") ?? 0;
                maxChannel = Math.Max(maxChannel, ch);
                string op = "";
                JsonElement seg = default;
                // If op stays empty, the target can still be chosen through its type.
                if (t.TryGetProperty("segmentation", out seg) && seg.TryGetProperty("operationType", out var opEl))
                    op = opEl.GetString() ?? "";
                // Identify a target via segmentation.operationType, falling back to targets[].type.
                string type = t.TryGetProperty("type", out var typeEl) ? (typeEl.GetString() ?? "") : "";

                // Only the first matching target wins. Later WBNS or Nuclei targets are ignored,
                // so their sensitivity and area filters are never read.
                if (!chosen && (op == "WBNS" || type.Equals("Nuclei", StringComparison.OrdinalIgnoreCase)))
                {
                    chosen = true;
                    objectChannel = ch;
                    // This checks ValueKind because seg stays default (Undefined) when the target
                    // has no segmentation property. When parameters has no DetectionSensitivity,
                    // the current value is kept.
                    if (seg.ValueKind == JsonValueKind.Object && seg.TryGetProperty("parameters", out var np))
                        detectionSensitivity = TryInt(np, "DetectionSensitivity") ?? detectionSensitivity;
                    // Only the first BFLT block of the chosen target is used. If it lacks min or
                    // max, the null stops the area conversion further down.
                    var area = FindBfltArea(t);
                    areaMinUm2 = area.min;
                    areaMaxUm2 = area.max;
                }
                if (op == "COLL" && seg.TryGetProperty("parameters", out var cp))
                    collarUm ??= TryDouble(cp, "collarRadius");
            }
        }

        if (!chosen)
            warnings.Add("No WBNS/Nuclei target found in the protocol; defaulted object channel to wavelength 1 and sensitivity 30.");

        // DetectChannelCount is seeded with maxChannel and already adds 1, so the count is never
        // below 1 and always covers the highest target channel and the highest measure channel.
        int channelCount = Math.Max(maxChannel + 1, DetectChannelCount(root, maxChannel));
        string[] stainNames = ParseStainNames(root, channelCount);

        // --- CropImageSettings. ---
        // Five's area/collar values are PIXELS; INCARTA's AreaFilter min/max are µm² and CollarRadius is µm, so
        // convert via the acquisition pixel size. Skip (keep Five defaults) when no pixel size is supplied.
        var settings = new CropImageSettings(true, false);
        // Both bounds must be present. A single bound leaves both Five defaults untouched and adds
        // no warning.
        if (areaMinUm2 is not null && areaMaxUm2 is not null)
        {
            // A zero or negative pixel size is treated the same as a missing one, which also keeps
            // the division below away from zero.
            if (pixelSizeUm is { } px && px > 0)
            {
                double pxArea = px * px;
                // Min is floored at 1 pixel, so a very small or zero µm² minimum still gives a
                // positive pixel area.
                settings.MinAreaPixels = Math.Max(1, (int)Math.Round(areaMinUm2.Value / pxArea));
                // Max is raised to at least Min, so an inverted or tiny source range never gives
                // Max below Min. For example, at 0.5 µm/px one pixel is 0.25 µm², so 50 µm²
                // becomes 200 px².
                settings.MaxAreaPixels = Math.Max(settings.MinAreaPixels, (int)Math.Round(areaMaxUm2.Value / pxArea));
                warnings.Add($"Area filters converted µm²→px² @ {px} µm/px: min {areaMinUm2}→{settings.MinAreaPixels}px², max {areaMaxUm2}→{settings.MaxAreaPixels}px².");
            }
            else
                warnings.Add($"INCARTA area filters (min {areaMinUm2}, max {areaMaxUm2}) are µm²; no pixel size supplied so Five defaults kept (min {settings.MinAreaPixels}, max {settings.MaxAreaPixels} px²). Re-run with a pixel size to convert.");
        }
        if (collarUm is not null)
        {
            if (pixelSizeUm is { } px && px > 0)
            {
                // Collar is in µm, so it is divided by the linear pixel size, not the area. For
                // example, 2 µm at 0.65 µm/px is 3.08, which rounds to 3 px.
                settings.Seg_Collar_Pixels = Math.Max(0, (int)Math.Round(collarUm.Value / px));
                warnings.Add($"Collar radius {collarUm} µm → {settings.Seg_Collar_Pixels} px @ {px} µm/px.");
            }
            else warnings.Add($"INCARTA collarRadius {collarUm} is µm; no pixel size supplied so Five default {settings.Seg_Collar_Pixels} px kept.");
        }

        // --- Object threshold (Five format: "intensity/bgRadius"), derived from the detection sensitivity. ---
        string intensity = SensitivityToThreshold(detectionSensitivity);
        // This warning is always added, because the mapping from sensitivity to threshold is an
        // approximation that needs visual checking.
        warnings.Add($"Object threshold {intensity} derived heuristically from DetectionSensitivity={detectionSensitivity} (anchors: 30→90/9, 50→80/9). Verify with Preview.");
        warnings.Add("Not mapped (no Five analogue): BinarizationMethod, NucDiameter, border removal (BOR), per-object intensity filters, INCARTA's full target tree.");

        // --- wvDisplayParams: object channel ObjectAnalysis=true, the rest false. ---
        var display = new wvDisplayParams { ColorCalcTypeStr = "Sum", UseClipping = false };
        for (int id = 0; id < channelCount; id++)
        {
            // Every channel stays Active. Only the object channel carries a threshold, and the
            // others get an empty Threshold_Raw. Colors cycle through the palette, so channel 6
            // reuses the first color.
            bool isObj = id == objectChannel;
            display.Add(new wvDisplayParam
            {
                wvIdx = (short)id,
                Color = DefaultPalette[id % DefaultPalette.Length],
                Brightness = 1f,
                Active = true,
                ObjectAnalysis = isObj,
                DI_Analysis = false,
                Threshold_Raw = isObj ? intensity : "",
            });
        }

        // Stains are reported as a warning only. They are not written into the settings.
        if (stainNames.Length > 0)
            warnings.Add("Channel stains (informational; Five re-derives abbreviations): " +
                         string.Join(", ", System.Linq.Enumerable.Select(stainNames, (s, i) => $"{i}:{(string.IsNullOrEmpty(s) ? "?" : s)}")));

        // --- Write the settings and read back the saved document. ---
        Segmentation.CreateRunSettings(settings, display).Save(outputPath);
        // The settings are read back from disk, so SettingsJson is exactly what Save wrote and not
        // a separately serialized copy.
        string savedJson = File.ReadAllText(outputPath);

        return new IncartaToSegResult(
            OutputPath: outputPath,
            SettingsJson: savedJson,
            ObjectWavelength1Based: objectChannel + 1,
            ObjectThreshold: intensity,
            DetectionSensitivity: detectionSensitivity,
            MinArea: settings.MinAreaPixels,
            MaxArea: settings.MaxAreaPixels,
            CollarPixels: settings.Seg_Collar_Pixels,
            ChannelCount: channelCount,
            StainNames: stainNames,
            Warnings: warnings);
    }

    private static (double? min, double? max) FindBfltArea(JsonElement target)
    {
        if (target.TryGetProperty("postprocessing", out var post) && post.ValueKind == JsonValueKind.Array)
            foreach (var b in post.EnumerateArray())
                if (b.TryGetProperty("operationType", out var o) && o.GetString() == "BFLT"
                    && b.TryGetProperty("parameters", out var p))
                    return (TryDouble(p, "minimumArea"), TryDouble(p, "maximumArea"));
        // No BFLT block means no area bounds, and the caller then keeps the Five defaults.
        return (null, null);
    }

    /// <summary>Count measure channels across all targets, to size the display list.</summary>
    private static int DetectChannelCount(JsonElement root, int seedMax)
    {
        int max = seedMax;
        if (root.TryGetProperty("targets", out var targets) && targets.ValueKind == JsonValueKind.Array)
            foreach (var t in targets.EnumerateArray())
                if (t.TryGetProperty("measures", out var measures) && measures.ValueKind == JsonValueKind.Array)
                    foreach (var m in measures.EnumerateArray())
                        if (m.TryGetProperty("parameters", out var ps) && ps.ValueKind == JsonValueKind.Array)
                            foreach (var p in ps.EnumerateArray())
                                if (p.TryGetProperty("channels", out var chs) && chs.ValueKind == JsonValueKind.Array)
                                    foreach (var c in chs.EnumerateArray())
                                        if (c.TryGetInt32(out int ch)) max = Math.Max(max, ch);
        // The +1 turns a 0-based highest index into a count. For example, channels 0..3 give 4.
        return max + 1;
    }

    /// <summary>Best-effort stain names: pull the "(N) - stain" displayName off a measure's measureIDs.</summary>
    private static readonly Regex StainFromDisplayName = new(@"\((\d+)\)\s*-\s*(.+?)\s*$", RegexOptions.Compiled);

    private static string[] ParseStainNames(JsonElement root, int channelCount)
    {
        // The array has one slot per channel, so the result lines up with the wavelength indices
        // used for display.
        var stains = new string[Math.Max(0, channelCount)];
        if (!root.TryGetProperty("targets", out var targets) || targets.ValueKind != JsonValueKind.Array) return stains;
        foreach (var t in targets.EnumerateArray())
            if (t.TryGetProperty("measures", out var measures) && measures.ValueKind == JsonValueKind.Array)
                foreach (var m in measures.EnumerateArray())
                    if (m.TryGetProperty("parameters", out var ps) && ps.ValueKind == JsonValueKind.Array)
                        foreach (var p in ps.EnumerateArray())
                            if (p.TryGetProperty("measureIDs", out var ids) && ids.ValueKind == JsonValueKind.Array)
                                foreach (var id in ids.EnumerateArray())
                                {
                                    string dn = id.TryGetProperty("displayName", out var d) ? (d.GetString() ?? "") : "";
                                    // The regex takes the number in the last "(N) - name" suffix
                                    // as the channel index and the trimmed text after the dash as
                                    // the stain.
                                    var mm = StainFromDisplayName.Match(dn);
                                    // The first display name seen for an index wins. Indices
                                    // outside the channel range are dropped, and unmatched names
                                    // leave the slot null, which shows as "?" in the warning.
                                    if (mm.Success && int.TryParse(mm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                                        && idx >= 0 && idx < stains.Length && string.IsNullOrEmpty(stains[idx]))
                                        stains[idx] = mm.Groups[2].Value.Trim();
                                }
        return stains;
    }

    /// <summary>
    /// The result is null when obj is not an object, the property is missing, or the value is not
    /// an integer that fits Int32, so 3.5 yields null.
    /// </summary>
    private static int? TryInt(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var e) && e.TryGetInt32(out int v) ? v : null;

    /// <summary>
    /// The result is null on a non-object, a missing property or a non-numeric value, and callers
    /// treat that as "not given".
    /// </summary>
    private static double? TryDouble(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var e) && e.TryGetDouble(out double v) ? v : null;

    // Distinct per-channel display colors.
    private static readonly string[] DefaultPalette = { "FF0000", "00FF00", "0000FF", "FFFF00", "FF00FF", "00FFFF" };
}

/// <summary>Result of converting an INCARTA protocol into a Five segmentation settings file. <see cref="SettingsJson"/> is the document written to <see cref="OutputPath"/>.</summary>
public sealed record IncartaToSegResult(
    string OutputPath,
    string SettingsJson,
    int ObjectWavelength1Based,
    string ObjectThreshold,
    int DetectionSensitivity,
    int MinArea,
    int MaxArea,
    int CollarPixels,
    int ChannelCount,
    IReadOnlyList<string> StainNames,
    IReadOnlyList<string> Warnings);
