/*
 * Supplies colors for wavelength rows: an eight-color palette, named presets of five hexes, and
 * helpers that normalize hex strings. MaterializeUniquePresetHexes turns a preset into one color
 * per row and replaces repeated colors with unused palette colors. DistinctFixedPresetsForRows and
 * NextPresetIndex both compare presets through that method, so two presets that materialize alike
 * count as the same.
 */
using Avalonia.Media;

namespace FiveAvalonia.ViewModels;

public sealed class WavelengthColorPreset
{
    public WavelengthColorPreset(string name, params string[] hexes)
    {
        Name = name;
        Hexes = hexes.Select(hex => hex.ToUpperInvariant()).ToArray();
    }

    public string Name { get; }
    public IReadOnlyList<string> Hexes { get; }
}

public sealed class WavelengthColorChoice
{
    public WavelengthColorChoice(string name, string hex)
    {
        Name = name;
        Hex = hex;
        var color = Avalonia.Media.Color.Parse("#" + hex);
        Swatch = new SolidColorBrush(color);
        // Weighted brightness picks readable text. Yellow FFFF00 gives about 226 and green about
        // 150, so both get black text; blue gives about 29 and purple 8000FF about 67, so both get
        // white.
        double luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
        TextBrush = luminance >= 140 ? Brushes.Black : Brushes.White;
    }

    public string Name { get; }
    public string Hex { get; }
    public IBrush Swatch { get; }
    public IBrush TextBrush { get; }
    public override string ToString() => Name;

    /// <summary>
    /// Indexes 0 to 5 map to the first six palette colors in order; any other index, including a
    /// negative one, gets white.
    /// </summary>
    public static string DefaultHexForIndex(short wavelength) => wavelength switch
    {
        0 => "0000FF",
        1 => "00FF00",
        2 => "FF0000",
        3 => "00FFFF",
        4 => "FFFF00",
        5 => "FF00FF",
        _ => "FFFFFF",
    };

    public static bool IsPaletteHex(string hex) =>
        PaletteHexSet.Contains(NormalizeHex(hex));

    /// <summary>
    /// For example, "#00ff00" gives "00FF00". An invalid hex falls back to the normalized fallback,
    /// and to white when the fallback is invalid too.
    /// </summary>
    public static string NormalizeHexOrDefault(string hex, string fallback)
    {
        var normal = NormalizeHex(hex);
        if (normal.Length > 0)
            return normal;

        normal = NormalizeHex(fallback);
        return normal.Length > 0 ? normal : "FFFFFF";
    }

    /// <summary>
    /// Keeps the first preset for each distinct materialized color list. With one row, BGRPurpleW
    /// gives [0000FF] like BGRWW, and RMBYP gives [FF0000] like RBGWW, so both are dropped. With
    /// five rows, All White materializes to blue, green, red, cyan, white, the same as BGRWW, so it
    /// is dropped.
    /// </summary>
    public static IReadOnlyList<WavelengthColorPreset> DistinctFixedPresetsForRows(int rowCount)
    {
        if (rowCount <= 0)
            return Array.Empty<WavelengthColorPreset>();

        var distinct = new List<WavelengthColorPreset>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in FixedPresets)
        {
            var materialized = MaterializeUniquePresetHexes(preset, rowCount);
            var key = string.Join(",", materialized);
            if (!seen.Add(key))
                continue;

            distinct.Add(preset);
        }

        return distinct;
    }

    public static IReadOnlyList<string> MaterializeUniquePresetHexes(WavelengthColorPreset preset, int rowCount)
    {
        if (rowCount <= 0)
            return Array.Empty<string>();

        // Rows past the preset's length and invalid hexes become white before deduplication.
        var hexes = Enumerable.Range(0, rowCount)
            .Select(i => NormalizeHex(i < preset.Hexes.Count ? preset.Hexes[i] : "FFFFFF"))
            .Select(hex => string.IsNullOrWhiteSpace(hex) ? "FFFFFF" : hex)
            .ToArray();

        // originalCounts records the last index of each color, so the last occurrence keeps its
        // color and earlier repeats get replaced.
        var originalCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var originalColors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < hexes.Length; i++)
        {
            originalCounts[hexes[i]] = i;
            originalColors.Add(hexes[i]);
        }

        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Trace for BGRWW with five rows: white's last index is 4. Row 3 is therefore replaced by
        // the first palette color that is neither assigned nor used by the preset, which is cyan.
        // Row 4 keeps white, giving blue, green, red, cyan, white.
        for (int i = 0; i < hexes.Length; i++)
        {
            var hex = hexes[i];
            if (originalCounts[hex] != i || !assigned.Add(hex))
            {
                hexes[i] = PickUnusedPaletteHex(assigned, originalColors);
                assigned.Add(hexes[i]);
            }
        }

        return hexes;
    }

    public static int NextPresetIndex(
        IReadOnlyList<WavelengthColorPreset> presets,
        int currentIndex,
        IEnumerable<string> currentHexes)
    {
        if (presets.Count == 0)
            return -1;

        var current = currentHexes.Select(NormalizeHex).ToArray();
        // An out-of-range currentIndex becomes -1, so the search starts at preset 0.
        int start = currentIndex >= 0 && currentIndex < presets.Count ? currentIndex : -1;
        // Tries each preset once, starting after the current one and wrapping around, and returns
        // the first whose materialized colors differ from the current colors; if every preset
        // matches, it simply advances by one.
        for (int step = 1; step <= presets.Count; step++)
        {
            int candidate = (start + step) % presets.Count;
            if (!PresetMatchesCurrentColors(presets[candidate], current))
                return candidate;
        }

        return (start + 1) % presets.Count;
    }

    private static bool PresetMatchesCurrentColors(WavelengthColorPreset preset, IReadOnlyList<string> current)
    {
        // With no current colors nothing matches, so NextPresetIndex just advances.
        if (current.Count == 0)
            return false;

        var hexes = MaterializeUniquePresetHexes(preset, current.Count);
        for (int i = 0; i < current.Count; i++)
        {
            if (!string.Equals(NormalizeHex(hexes[i]), current[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    private static string PickUnusedPaletteHex(HashSet<string> assigned, HashSet<string> originalColors)
    {
        // The first pass skips colors the row list already uses, so a replacement never takes a
        // color that a later row keeps. The second pass allows those colors, and white is returned
        // once all eight palette colors are assigned.
        foreach (var hex in PaletteHexes)
        {
            if (assigned.Contains(hex) || originalColors.Contains(hex))
                continue;
            return hex;
        }

        foreach (var hex in PaletteHexes)
        {
            if (assigned.Contains(hex))
                continue;
            return hex;
        }

        return "FFFFFF";
    }

    public static string NormalizeHex(string hex)
    {
        // Trims whitespace and leading '#' characters, then requires six characters whose three
        // two-character pairs each parse as a hex byte. A valid value is uppercased; anything else
        // gives an empty string.
        var normal = (hex ?? "").Trim().TrimStart('#');
        if (normal.Length != 6)
            return "";

        return byte.TryParse(normal[..2], System.Globalization.NumberStyles.HexNumber, null, out _) &&
               byte.TryParse(normal.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out _) &&
               byte.TryParse(normal.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out _)
            ? normal.ToUpperInvariant()
            : "";
    }

    public static IReadOnlyList<WavelengthColorChoice> Palette { get; } = new[]
    {
        new WavelengthColorChoice("Blue", "0000FF"),
        new WavelengthColorChoice("Green", "00FF00"),
        new WavelengthColorChoice("Red", "FF0000"),
        new WavelengthColorChoice("Cyan", "00FFFF"),
        new WavelengthColorChoice("Yellow", "FFFF00"),
        new WavelengthColorChoice("Magenta", "FF00FF"),
        new WavelengthColorChoice("Purple", "8000FF"),
        new WavelengthColorChoice("White", "FFFFFF"),
    };
    /// <summary>
    /// Static initializers run in declaration order, so PaletteHexes and PaletteHexSet must stay
    /// below Palette, which they read.
    /// </summary>
    public static IReadOnlyList<string> PaletteHexes { get; } = Palette.Select(choice => choice.Hex).ToArray();
    private static readonly HashSet<string> PaletteHexSet = new(
        PaletteHexes,
        StringComparer.OrdinalIgnoreCase);
    public static IReadOnlyList<WavelengthColorPreset> FixedPresets { get; } = new[]
    {
        new WavelengthColorPreset("BGRWW", "0000FF", "00FF00", "FF0000", "FFFFFF", "FFFFFF"),
        new WavelengthColorPreset("RBGWW", "FF0000", "0000FF", "00FF00", "FFFFFF", "FFFFFF"),
        new WavelengthColorPreset("Purple-W-Cyan-W-W", "8000FF", "FFFFFF", "00FFFF", "FFFFFF", "FFFFFF"),
        new WavelengthColorPreset("All White", "FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF"),
        new WavelengthColorPreset("BGRPurpleW", "0000FF", "00FF00", "FF0000", "8000FF", "FFFFFF"),
        new WavelengthColorPreset("RMBYP", "FF0000", "FF00FF", "0000FF", "FFFF00", "8000FF"),
    };
}
