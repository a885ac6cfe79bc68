/*
 * Represents plate wells as 1-based row and column numbers and formats them as labels such as
 * "B5", "B - 5" or "B05". The string constructor parses a letter followed by a number, and To384
 * halves the coordinates. FiveLayoutPlateHelper translates a source well through a fixed
 * twelve-entry table, built on first use, only when conversion is requested.
 */
using System.Globalization;

namespace FiveAvalonia.Services;

public sealed class FiveLayoutWell
{
    /// <summary>
    /// Row 1 maps to 'A' (1 + 64 = 65), and row 2 maps to 'B'.
    /// </summary>
    public string RowName => char.ConvertFromUtf32(Row + 64);

    public int Row { get; set; }

    public int Col { get; set; }

    public string WellLabel => $"{RowName} - {Col.ToString(CultureInfo.InvariantCulture)}";

    public string Well => $"{RowName}{Col.ToString(CultureInfo.InvariantCulture)}";

    public string WellProper => $"{RowName}{Col.ToString("00", CultureInfo.InvariantCulture)}";

    public FiveLayoutWell()
    {
        Row = 1;
        Col = 1;
    }

    public FiveLayoutWell(string well)
    {
        if (string.IsNullOrWhiteSpace(well))
        {
            Row = 1;
            Col = 1;
            return;
        }

        var letter = char.ToUpperInvariant(well[0]);
        // "C7" gives Row 3 and Col 7. A non-numeric remainder makes int.Parse throw, and blank
        // input defaults to A1.
        Row = 1 + letter - 'A';
        Col = int.Parse(well.Substring(1), CultureInfo.InvariantCulture);
    }

    public FiveLayoutWell(int row1Indexed, int col1Indexed)
    {
        Row = row1Indexed;
        Col = col1Indexed;
    }

    /// <summary>
    /// Halves the 1-based coordinates, rounding down: row 4, col 7 becomes row 2, col 4.
    /// </summary>
    public FiveLayoutWell To384()
    {
        return new FiveLayoutWell
        {
            Col = 1 + (Col - 1) / 2,
            Row = 1 + (Row - 1) / 2
        };
    }
}

public static class FiveLayoutPlateHelper
{
    private static Dictionary<string, FiveLayoutWell>? _from12To96;

    public static void Convert12To96(string sourceRow12, string sourceCol12, bool convertScriptSource12To96, out string sourceRow96, out int sourceCol96)
    {
        if (convertScriptSource12To96)
        {
            var converted = From12To96(sourceRow12 + sourceCol12);
            sourceRow96 = converted.RowName;
            sourceCol96 = converted.Col;
            return;
        }

        sourceRow96 = sourceRow12;
        sourceCol96 = int.Parse(sourceCol12, CultureInfo.InvariantCulture);
    }

    private static FiveLayoutWell From12To96(string well12)
    {
        // The table is case-insensitive. Wells not in it fall back to parsing the input unchanged.
        _from12To96 ??= new Dictionary<string, FiveLayoutWell>(StringComparer.OrdinalIgnoreCase)
        {
            ["A1"] = new("B2"),
            ["A2"] = new("B5"),
            ["A3"] = new("B7"),
            ["A4"] = new("B10"),
            ["B1"] = new("D2"),
            ["B2"] = new("D5"),
            ["B3"] = new("D7"),
            ["B4"] = new("D10"),
            ["C1"] = new("G2"),
            ["C2"] = new("G5"),
            ["C3"] = new("G7"),
            ["C4"] = new("G10")
        };

        return _from12To96.TryGetValue(well12, out var well) ? well : new FiveLayoutWell(well12);
    }
}
