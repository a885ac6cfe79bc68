namespace FiveAvalonia.Services;

/// <summary>
/// Shared hex palette for class annotations. "Good"/"Bad" have their own colours,
/// separate from the class palette.
/// </summary>
public static class AnnotationPalette
{
    public const string GoodHex = "40C040";
    public const string BadHex = "E04040";

    /// <summary>
    /// Colours for the first class slots, by index.
    /// </summary>
    private static readonly string[] ClassHexColors =
    [
        "FF00FF",
        "00FFFF",
        "FFFF00",
        "FFFFFF",
        "FF8C00",
        "3070FF",
        "4B35C8",
        "A65E2E",
    ];

    public static int ClassColorCount => ClassHexColors.Length;

    /// <summary>
    /// Tries to give a human-readable name for a hex string.
    /// </summary>
    public static string GetColorName(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return "";

        // Input may carry a leading '#' and any letter case. These names must stay in step with
        // ClassHexColors and the Good/Bad constants.
        return hex.Trim().TrimStart('#').ToUpperInvariant() switch
        {
            GoodHex => "Green",
            BadHex => "Red",
            "FF00FF" => "Magenta",
            "00FFFF" => "Cyan",
            "FFFF00" => "Yellow",
            "FFFFFF" => "White",
            "FF8C00" => "Orange",
            "3070FF" => "Blue",
            "4B35C8" => "Purple",
            "A65E2E" => "Brown",
            _ => "Custom",
        };
    }

    /// <summary>
    /// Returns a stable "RRGGBB" hex (no leading '#') for the given class slot.
    /// </summary>
    public static string GetClassHex(int index, string? className)
    {
        // The uint cast also sends negative indexes to the hash fallback.
        if ((uint)index < (uint)ClassHexColors.Length)
        {
            return ClassHexColors[index];
        }

        var hash = StableOrdinalIgnoreCaseHash(className ?? "");
        // Maps negatives to 0..int.MaxValue without negating int.MinValue, which would overflow.
        // For example, -1 becomes 0.
        var seed = hash < 0 ? unchecked(-(hash + 1)) : hash;

        // Deterministic fallback so unknown class names still get a stable, distinct
        // color between sessions instead of drifting.
        var hue = seed % 280;
        // Hue 0..279 is shifted to 0..79 or 140..339. That skips the 80..139 band around the green
        // used for Good. For example, seed 100 gives hue 160.
        if (hue >= 80)
            hue += 60;
        // Saturation falls in 0.7..0.9 and lightness in 0.55..0.70. Each comes from a different
        // byte of the seed.
        var sat = 0.7 + ((seed >> 8) & 0xFF) / 255d * 0.2;
        var lit = 0.55 + ((seed >> 16) & 0xFF) / 255d * 0.15;

        return HslToHexRgb(hue, sat, lit);
    }

    private static int StableOrdinalIgnoreCaseHash(string value)
    {
        unchecked
        {
            // These are the 32-bit FNV-1a offset and prime, written as signed ints. Unlike
            // string.GetHashCode, the result is the same across processes.
            const int offset = -2128831035;
            const int prime = 16777619;
            var hash = offset;
            foreach (var ch in value)
            {
                // Upper-casing first makes names that differ only in case share a colour.
                hash ^= char.ToUpperInvariant(ch);
                hash *= prime;
            }
            return hash;
        }
    }

    private static string HslToHexRgb(double hue, double sat, double lit)
    {
        var c = (1 - Math.Abs(2 * lit - 1)) * sat;
        var hp = hue / 60d;
        var x = c * (1 - Math.Abs(hp % 2 - 1));
        double r1, g1, b1;
        if (hp < 1) { r1 = c; g1 = x; b1 = 0; }
        else if (hp < 2) { r1 = x; g1 = c; b1 = 0; }
        else if (hp < 3) { r1 = 0; g1 = c; b1 = x; }
        else if (hp < 4) { r1 = 0; g1 = x; b1 = c; }
        else if (hp < 5) { r1 = x; g1 = 0; b1 = c; }
        else { r1 = c; g1 = 0; b1 = x; }

        // m lifts every channel to reach the target lightness. Rounding can slightly overshoot the
        // range, which the clamps absorb.
        var m = lit - c / 2;
        var r = (byte)Math.Clamp((int)Math.Round((r1 + m) * 255), 0, 255);
        var g = (byte)Math.Clamp((int)Math.Round((g1 + m) * 255), 0, 255);
        var b = (byte)Math.Clamp((int)Math.Round((b1 + m) * 255), 0, 255);
        return $"{r:X2}{g:X2}{b:X2}";
    }
}
