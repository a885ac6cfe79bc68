/*
 * Static helpers for the raft calibration view model. They convert HSL to hex colour strings,
 * validate hex codes and turn them into drawing colours, and parse text fields with fallbacks.
 * They also map user wavelength input, which is 1-based and may carry a "WV" prefix, to a 0-based
 * index, and tidy wavelength abbreviations.
 */
using System.Globalization;
using FiveAvalonia.Services;
using FIVE.Geometry;
using FIVE.ImageCheck;
using DORNEVIA.Seg;

namespace FiveAvalonia.ViewModels;

internal static class RaftCalHelpers
{
    /// <summary>
    /// Uses the standard chroma method, with hue in degrees and sat and lit from 0 to 1. For
    /// example, hue 120, sat 1 and lit 0.5 give c = 1, h2 = 2 and x = 0, which picks the third
    /// branch and returns "00FF00". A hue of 300 or more uses the final branch.
    /// </summary>
    internal static string HslToHexRgb(double hue, double sat, double lit)
    {
        double c = (1 - Math.Abs(2 * lit - 1)) * sat;
        double h2 = hue / 60.0;
        double x = c * (1 - Math.Abs(h2 % 2 - 1));
        double r1, g1, b1;
        if (h2 < 1) { r1 = c; g1 = x; b1 = 0; }
        else if (h2 < 2) { r1 = x; g1 = c; b1 = 0; }
        else if (h2 < 3) { r1 = 0; g1 = c; b1 = x; }
        else if (h2 < 4) { r1 = 0; g1 = x; b1 = c; }
        else if (h2 < 5) { r1 = x; g1 = 0; b1 = c; }
        else { r1 = c; g1 = 0; b1 = x; }
        double m = lit - c / 2;
        // Clamping keeps results in byte range even when the inputs fall outside their expected
        // ranges.
        byte r = (byte)Math.Clamp((int)Math.Round((r1 + m) * 255), 0, 255);
        byte g = (byte)Math.Clamp((int)Math.Round((g1 + m) * 255), 0, 255);
        byte b = (byte)Math.Clamp((int)Math.Round((b1 + m) * 255), 0, 255);
        return $"{r:X2}{g:X2}{b:X2}";
    }

    internal static string ColorNameForHex(string hex) => AnnotationPalette.GetColorName(hex);

    /// <summary>
    /// Prefers the trimmed value text, then the trimmed name, and finally returns "(unlabeled)"
    /// when both are blank.
    /// </summary>
    internal static string AnnotationClassValue(ImageCheck_Annotation annotation)
    {
        string value = annotation?.Value?.ToString()?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(value)) return value;
        string name = annotation?.Name?.Trim() ?? "";
        return !string.IsNullOrWhiteSpace(name) ? name : "(unlabeled)";
    }

    /// <summary>
    /// Accepts surrounding whitespace and one or more leading '#' signs, then requires six
    /// characters that parse as three hex byte pairs. For example, " #ff8000" gives "FF8000", while
    /// "FFF" fails and leaves hex empty.
    /// </summary>
    internal static bool TryNormalizeHex(string raw, out string hex)
    {
        hex = "";
        string value = (raw ?? "").Trim().TrimStart('#');
        if (value.Length != 6) return false;
        if (!byte.TryParse(value[..2], NumberStyles.HexNumber, null, out _)
            || !byte.TryParse(value.Substring(2, 2), NumberStyles.HexNumber, null, out _)
            || !byte.TryParse(value.Substring(4, 2), NumberStyles.HexNumber, null, out _))
            return false;
        hex = value.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// Returns the fallback for any text that TryNormalizeHex rejects. Otherwise it passes the
    /// three pairs, in order, as integers.
    /// </summary>
    internal static Scalar DrawingColorFromHex(string hex, Scalar fallback)
    {
        if (!TryNormalizeHex(hex, out string normalized)) return fallback;
        return Scalar.FromArgb(
            Convert.ToInt32(normalized[..2], 16),
            Convert.ToInt32(normalized.Substring(2, 2), 16),
            Convert.ToInt32(normalized.Substring(4, 2), 16));
    }

    internal static byte ParseByteOrDefault(string value, byte fallback) => byte.TryParse(value, out byte parsed) ? parsed : fallback;

    /// <summary>
    /// Parses with the invariant culture and rejects NaN and infinity. Results are clamped, so
    /// "300" gives 255 and "-4" gives 0.
    /// </summary>
    internal static float ParseDisplayThresholdOrDefault(string value, float fallback)
    {
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) || !float.IsFinite(parsed))
            return fallback;
        return Math.Clamp(parsed, 0f, 255f);
    }

    internal static int ParseIntOrDefault(string value, int fallback) => int.TryParse(value, out int parsed) ? parsed : fallback;

    /// <summary>
    /// The number the user types is 1-based, so "WV 3" gives index 2. Blank input, the disabled
    /// words, "0", negative numbers and non-numbers all give -1.
    /// </summary>
    internal static int ParseDisplayWavelengthInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return -1;
        string value = input.Trim();
        if (value.Equals("disabled", StringComparison.OrdinalIgnoreCase)
            || value.Equals("none", StringComparison.OrdinalIgnoreCase)
            || value.Equals("off", StringComparison.OrdinalIgnoreCase)
            || value.Equals("x", StringComparison.OrdinalIgnoreCase)
            || value.Equals("-1", StringComparison.OrdinalIgnoreCase))
            return -1;
        if (value.StartsWith("WV", StringComparison.OrdinalIgnoreCase))
            value = value[2..].Trim();
        return int.TryParse(value, out int oneBased) && oneBased > 0 ? oneBased - 1 : -1;
    }

    /// <summary>
    /// Reverses the 1-based mapping, so index 2 shows as "3" and -1 shows as "0".
    /// </summary>
    internal static string FormatDisplayWavelength(int wavelengthIndex) => (wavelengthIndex + 1).ToString();

    /// <summary>
    /// Indexes 0 to 5 each get a fixed primary or secondary colour, and any other index gets white.
    /// </summary>
    internal static string DefaultColor(short wavelength) => wavelength switch
    {
        0 => "0000FF",
        1 => "00FF00",
        2 => "FF0000",
        3 => "00FFFF",
        4 => "FFFF00",
        5 => "FF00FF",
        _ => "FFFFFF"
    };

    /// <summary>
    /// Removes repeated "WV" prefixes along with any dash, underscore or space after them. For
    /// example, "wv-dapi" gives "DAPI", while plain "WV" stays "WV" because the loop needs more
    /// than two characters. Blank input, "-" and "WV-", or input left empty after stripping such as
    /// "WV--", fall back to inferring from quickName and the index.
    /// </summary>
    internal static string NormalizeAbbreviation(string? abbreviation, string? quickName, int wavelengthIndex = -1)
    {
        string normalized = (abbreviation ?? "").Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(normalized) && normalized != "-" && normalized != "WV-")
        {
            while (normalized.StartsWith("WV", StringComparison.Ordinal) && normalized.Length > 2)
                normalized = normalized[2..].TrimStart('-', '_', ' ');
            if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
        }
        return FlushManager.InferAbbreviation(quickName, wavelengthIndex);
    }
}
