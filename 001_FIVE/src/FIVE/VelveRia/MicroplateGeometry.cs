using System;
using System.Globalization;

namespace FIVE.VelveRia;

/// <summary>
/// Standard ANSI-SLAS microplate geometry, plate-agnostic: one 127.76 × 85.48 mm
/// footprint for every format, with wells laid out inside it by pitch.
///
/// Everything here is derived from the plate format alone, which makes it usable for a
/// plate that records no geometry. Where a plate records its own layout, that layout wins.
/// </summary>
internal static class MicroplateGeometry
{
    /// <summary>ANSI-SLAS footprint.</summary>
    private const double FootprintWidthMm = 127.76;
    /// <summary>
    /// With 96-well pitch 9: x = (127.76 − 11 × 9) / 2 = 14.38, y = (85.48 − 7 × 9) / 2 = 11.24.
    /// </summary>
    private const double FootprintHeightMm = 85.48;

    /// <summary>
    /// Well-center pitch in millimetres for a plate format, keyed on the standard ANSI-SLAS
    /// formats. Falls back to 108 mm divided by the column count for a non-standard layout.
    /// </summary>
    public static double WellPitchMm(int rows, int columns) => (rows, columns) switch
    {
        (2, 3)   => 39.12,   //   6-well
        (3, 4)   => 26.01,   //  12-well
        (4, 6)   => 19.30,   //  24-well
        (6, 8)   => 13.0,    //  48-well
        (8, 12)  => 9.0,     //  96-well
        (16, 24) => 4.5,     // 384-well
        (32, 48) => 2.25,    // 1536-well
        (48, 72) => 1.5,     // 3456-well
        _ => columns > 0 ? 108.0 / columns : 9.0,
    };

    /// <summary>Well-center offset of the top-left well from the footprint's top-left corner.</summary>
    public static (double X, double Y) TopLeftWellCenterMm(int rows, int columns)
    {
        double pitch = WellPitchMm(rows, columns);
        // Max(1, …) keeps a zero count from shifting the single well off centre; the wells are
        // centred in the footprint.
        double x = (FootprintWidthMm - (Math.Max(1, columns) - 1) * pitch) / 2;
        double y = (FootprintHeightMm - (Math.Max(1, rows) - 1) * pitch) / 2;
        return (x, y);
    }

    /// <summary>
    /// Position of a well centre in micrometres, measured from the footprint's top-left corner.
    /// </summary>
    public static (double X, double Y) WellCenterUm(int rows, int columns, int row, int column)
    {
        double pitch = WellPitchMm(rows, columns);
        var (left, top) = TopLeftWellCenterMm(rows, columns);
        // Converts mm to µm; row and column are 1-based, so well A1 sits at the top-left offset.
        return ((left + (column - 1) * pitch) * 1000, (top + (row - 1) * pitch) * 1000);
    }

    /// <summary>
    /// 1-based row index to spreadsheet-style label (1 → "A", 26 → "Z", 27 → "AA").
    /// </summary>
    public static string RowLetters(int row)
    {
        // Non-positive rows return "?" instead of an empty label.
        if (row <= 0) return "?";
        string letters = "";
        // Bijective base 26: the −1 makes 26 map to "Z" and 27 to "AA" with no zero digit.
        for (int n = row; n > 0; n = (n - 1) / 26)
        {
            int rem = (n - 1) % 26;
            letters = (char)('A' + rem) + letters;
        }
        return letters;
    }

    /// <summary>Parses "A1", "AB12" into 1-based row/column indices.</summary>
    public static bool TryParseWell(string token, out int row, out int column)
    {
        row = column = 0;
        if (string.IsNullOrWhiteSpace(token)) return false;

        int i = 0;
        while (i < token.Length && char.IsLetter(token[i]))
        {
            // Inverse of RowLetters, so "AA" gives 27; any letter is accepted, including ones
            // outside A–Z.
            row = row * 26 + (char.ToUpperInvariant(token[i]) - 'A' + 1);
            i++;
        }
        // Requires letters, then digits only (no sign or space), and a column above 0; "A0" and
        // "12" fail.
        return i > 0 && i < token.Length
            && int.TryParse(token.AsSpan(i), NumberStyles.None, CultureInfo.InvariantCulture, out column)
            && column > 0;
    }

    /// <summary>
    /// Full-scale value (2^bits − 1) for a bit depth from 8 to 16; 0 for any other bit depth.
    /// </summary>
    public static int FullScaleForBits(int bits)
        => bits is >= 8 and <= 16 ? (1 << bits) - 1 : 0;

    /// <summary>
    /// The data type's range implied by an image's brightest pixel: 4095 for 12-bit content,
    /// 16383 for 14-bit, the type max when the pixels exceed either. 0 for an unmeasured image.
    /// </summary>
    public static int FullScaleForBrightestPixel(int maxPixel)
        => maxPixel <= 0 ? 0 : maxPixel <= 4095 ? 4095 : maxPixel <= 16383 ? 16383 : 65535;

    /// <summary>Well label in the "A - 1" form.</summary>
    public static string WellLabel(int row, int column)
        => $"{RowLetters(row)} - {column.ToString(CultureInfo.InvariantCulture)}";
}
