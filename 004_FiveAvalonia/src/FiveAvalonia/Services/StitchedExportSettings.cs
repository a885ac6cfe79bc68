/*
 * Holds an immutable, JSON-persisted selection of wavelengths, fields of view, wells, rows,
 * columns, time point, tile size, montage limit and image format for stitched exports. Load and
 * Save pass every value through Normalize, and FromFieldValues and ToFieldList map the same
 * settings to and from labeled text fields, so all of these routes end up in one canonical shape:
 * sorted, de-duplicated lists, where null means "All". Wavelengths, FOVs and columns are stored as
 * positive one-based numbers, and rows are stored as letter labels. The Resolve methods turn these
 * into sorted zero-based indices. The Format string decides the file extension and the encoder
 * parameters through ResolveFormatSpec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using OpenCvSharp;

namespace FiveAvalonia.Services;

/// <summary>
/// Serializable selection model for stitched exports.
/// Empty lists mean "All".
/// </summary>
public sealed record StitchedExportSettings
{
    /// <summary>
    /// Normalize and the field parsers also use these defaults when a stored or typed value is zero
    /// or negative.
    /// </summary>
    private const int DefaultTileSize = 200;
    private const int DefaultMaxImagesPerMontage = 512;
    private const string DefaultFormat = "PNG-3";

    /// <summary>
    /// NormalizeFormat accepts only these exact strings, compared without regard to case, and turns
    /// anything else into PNG-3.
    /// </summary>
    public static readonly IReadOnlyList<string> FormatChoices = new[]
    {
        "PNG-3", "PNG-0", "JPEG-90", "JPEG-75", "TIFF"
    };

    /// <summary>
    /// Null selection arrays are left out when writing, so an absent key on reading again means
    /// "All". Reading ignores key case, accepts trailing commas and skips unknown properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>Resolved encode parameters for a format choice. Use this everywhere we need
    /// to write a tile so the PNG vs JPG vs TIFF decision is made in exactly one place.</summary>
    public readonly record struct StitchedFormatSpec(
        string Extension,
        bool IsJpeg,
        int JpegQuality,
        int PngCompression,
        double DiskRatio);

    /// <summary>
    /// Trims and upper-cases the choice before matching, so " jpeg-75" and "JPG-75" both resolve to
    /// JPEG quality 75. Null, empty or unknown text gets the PNG-3 spec with compression level 3.
    /// </summary>
    public static StitchedFormatSpec ResolveFormatSpec(string? format) =>
        (format ?? "").Trim().ToUpperInvariant() switch
        {
            "PNG-0"                 => new("png", false, 0, 0, 0.85),
            "JPEG-90" or "JPG-90"   => new("jpg", true, 90, 0, 0.16),
            "JPEG-75" or "JPG-75"   => new("jpg", true, 75, 0, 0.09),
            "TIFF" or "TIF"         => new("tiff", false, 0, 0, 1.00),
            // PNG-3 and anything unrecognized fall back to safe PNG-3.
            _                       => new("png", false, 0, 3, 0.45)
        };

    /// <summary>
    /// Returns one OpenCV write parameter for JPEG (quality) or PNG (compression level), and null
    /// for TIFF so that the encoder defaults apply. For example, a null Format resolves to PNG-3
    /// and gives PngCompression 3.
    /// </summary>
    public ImageEncodingParam[]? BuildEncodeParams()
    {
        var spec = ResolveFormatSpec(Format);
        if (spec.IsJpeg)
            return new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, spec.JpegQuality) };
        if (string.Equals(spec.Extension, "png", StringComparison.OrdinalIgnoreCase))
            return new[] { new ImageEncodingParam(ImwriteFlags.PngCompression, spec.PngCompression) };
        return null;
    }

    /// <summary>Reverse mapping so a settings file authored when we used Extension alone
    /// still produces a sensible Format value.</summary>
    private static string DeriveFormatFromExtension(string extension) =>
        NormalizeExtension(extension) switch
        {
            "jpg"  => "JPEG-90",
            "tiff" => "TIFF",
            _      => DefaultFormat
        };

    /// <summary>
    /// Normalize copies Version unchanged; nothing in this type checks it.
    /// </summary>
    public int Version { get; init; } = 1;

    public string OutputFolder { get; init; } = "";
    public string ExportedFrom { get; init; } = "";

    /// <summary>
    /// These are display numbers, so 1 means the first wavelength, FOV or column. Null or empty
    /// means every available value.
    /// </summary>
    public int[]? Wavelengths { get; init; }
    public int[]? Fovs { get; init; }
    public string[]? Wells { get; init; }
    public string[]? Rows { get; init; }
    public int[]? Columns { get; init; }
    /// <summary>
    /// A positive time-series order picks a single time point; Normalize turns zero or a negative
    /// value into null, meaning all time points.
    /// </summary>
    public int? TimeSeriesOrder { get; init; }

    public int TileSize { get; init; } = DefaultTileSize;
    public int MaxImagesPerMontage { get; init; } = DefaultMaxImagesPerMontage;
    public bool DrawRectangles { get; init; }
    /// <summary>
    /// Only consulted when Format is blank. Normalize always rewrites it from the resolved Format,
    /// so the two cannot disagree after normalization.
    /// </summary>
    public string ImageExtension { get; init; } = "png";
    public string? Format { get; init; }

    /// <summary>
    /// Throws InvalidDataException for a blank path or for a JSON body that is the literal null,
    /// and FileNotFoundException for a missing file. Malformed JSON surfaces as the JsonException
    /// that System.Text.Json throws.
    /// </summary>
    public static StitchedExportSettings Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Stitched export settings JSON path was not provided.");
        if (!File.Exists(path))
            throw new FileNotFoundException("Stitched export settings JSON file was not found.", path);

        var json = File.ReadAllText(path);
        var settings = JsonSerializer.Deserialize<StitchedExportSettings>(json, JsonOptions)
            ?? throw new InvalidDataException("Stitched export settings JSON was empty.");
        return settings.Normalize();
    }

    /// <summary>
    /// Creates the parent folder if needed and writes the normalized copy. A bare file name has no
    /// directory part and is written relative to the current directory.
    /// </summary>
    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Stitched export settings JSON path was not provided.");

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        File.WriteAllText(path, JsonSerializer.Serialize(Normalize(), JsonOptions));
    }

    /// <summary>
    /// Returns a new record with cleaned values. TileSize 0 becomes 200, 5000 clamps to 1024 and 10
    /// clamps to 32; MaxImagesPerMontage -1 becomes 512 and 9000 clamps to 4096.
    /// </summary>
    public StitchedExportSettings Normalize()
    {
        var normalized = this with
        {
            OutputFolder = OutputFolder?.Trim() ?? "",
            ExportedFrom = ExportedFrom?.Trim() ?? "",
            Wavelengths = NormalizeIntList(Wavelengths),
            Fovs = NormalizeIntList(Fovs),
            Wells = NormalizeWellList(Wells),
            Rows = NormalizeRowList(Rows),
            Columns = NormalizeIntList(Columns),
            TimeSeriesOrder = TimeSeriesOrder is > 0 ? TimeSeriesOrder : null,
            TileSize = Math.Clamp(TileSize <= 0 ? DefaultTileSize : TileSize, 32, 1024),
            MaxImagesPerMontage = Math.Clamp(MaxImagesPerMontage <= 0 ? DefaultMaxImagesPerMontage : MaxImagesPerMontage, 1, 4096),
            DrawRectangles = DrawRectangles,
        };

        // Format is worked out from this instance's own Format and ImageExtension, and then the
        // extension is taken from that format. For example, Format null with ImageExtension ".tif"
        // gives "TIFF" and the extension "tiff".
        var format = NormalizeFormat();
        normalized = normalized with
        {
            Format = format,
            ImageExtension = ResolveFormatSpec(format).Extension,
        };

        return normalized;
    }

    /// <summary>Reconcile incoming Format / legacy ImageExtension into one canonical Format value.
    /// A Format from the chosen-list wins; otherwise derive from the extension on disk.</summary>
    private string NormalizeFormat()
    {
        // A non-blank Format takes precedence over the extension.
        var fmt = string.IsNullOrWhiteSpace(Format)
            ? DeriveFormatFromExtension(ImageExtension)
            : Format.Trim();
        // Returns the list's own spelling, so "jpeg-75" is stored as "JPEG-75". Any text not in
        // FormatChoices, including the "JPG-90" alias that ResolveFormatSpec understands, becomes
        // PNG-3.
        return FormatChoices.FirstOrDefault(c =>
            string.Equals(c, fmt, StringComparison.OrdinalIgnoreCase)) ?? DefaultFormat;
    }

    /// <summary>
    /// Reads the same labels that ToFieldList writes. A missing or blank field takes its fallback,
    /// and the whole result is normalized.
    /// </summary>
    public static StitchedExportSettings FromFieldValues(
        IReadOnlyDictionary<string, string> values,
        string fallbackOutputFolder,
        int? fallbackTimeSeriesOrder = null)
    {
        // "Current" takes fallbackTimeSeriesOrder; any other text that is not a positive integer,
        // such as "All", leaves the order null.
        var timeSeriesText = GetValue(values, "Time Series", "");
        var timeSeriesOrder = ParseNullablePositiveInt(timeSeriesText);
        if (timeSeriesOrder == null && timeSeriesText.Equals("Current", StringComparison.OrdinalIgnoreCase))
            timeSeriesOrder = fallbackTimeSeriesOrder;

        // Extension only affects the result when Image Format is empty, because Normalize prefers
        // Format.
        return new StitchedExportSettings
        {
            OutputFolder = GetValue(values, "Output Folder", fallbackOutputFolder),
            Wavelengths = ParseIntSelectionText(GetValue(values, "Wavelength(s)", "All")),
            Fovs = ParseIntSelectionText(GetValue(values, "FOV(s)", "All")),
            Wells = ParseWellSelectionText(GetValue(values, "Well(s)", "All")),
            Rows = ParseRowSelectionText(GetValue(values, "Row(s)", "All")),
            Columns = ParseIntSelectionText(GetValue(values, "Column(s)", "All")),
            TimeSeriesOrder = timeSeriesOrder,
            TileSize = ParsePositiveInt(GetValue(values, "Tile Size", DefaultTileSize.ToString()), DefaultTileSize),
            MaxImagesPerMontage = ParsePositiveInt(GetValue(values, "Max Images Per Montage", DefaultMaxImagesPerMontage.ToString()), DefaultMaxImagesPerMontage),
            DrawRectangles = ParseBool(GetValue(values, "Draw Rectangles", "False")),
            Format = GetValue(values, "Image Format", ""),
            ImageExtension = GetValue(values, "Extension", "png")
        }.Normalize();
    }

    /// <summary>
    /// Builds an ordinal, case-sensitive lookup from ToFieldList; FromFieldValues can read the
    /// result back.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToFieldValues()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (label, value) in ToFieldList())
            values[label] = value;
        return values;
    }

    /// <summary>
    /// Emits normalized values in a fixed display order. "Montage Estimate" carries the text
    /// "Estimating..." and FromFieldValues ignores it.
    /// </summary>
    public IReadOnlyList<(string Label, string Value)> ToFieldList()
    {
        var normalized = Normalize();
        return
        [
            ("Output Folder", normalized.OutputFolder),
            ("Wavelength(s)", ToSelectionText(normalized.Wavelengths)),
            ("FOV(s)", ToSelectionText(normalized.Fovs)),
            ("Well(s)", ToSelectionText(normalized.Wells)),
            ("Row(s)", ToRowSelectionText(normalized.Rows)),
            ("Column(s)", ToSelectionText(normalized.Columns)),
            ("Time Series", normalized.TimeSeriesOrder?.ToString() ?? "All"),
            ("Tile Size", normalized.TileSize.ToString()),
            ("Max Images Per Montage", normalized.MaxImagesPerMontage.ToString()),
            ("Draw Rectangles", normalized.DrawRectangles ? "True" : "False"),
            ("Image Format", normalized.Format ?? DefaultFormat),
            ("Montage Estimate", "Estimating...")
        ];
    }

    /// <summary>
    /// Turns zero-based row indices into labels after dropping negatives and duplicates, with "All"
    /// first; for example 0 gives "A" and 26 gives "AA".
    /// </summary>
    public static IReadOnlyList<string> BuildRowChoices(IEnumerable<int> rowIndices)
    {
        var choices = new List<string> { "All" };
        choices.AddRange(rowIndices
            .Where(index => index >= 0)
            .Distinct()
            .OrderBy(index => index)
            .Select(RowLabelFromIndex)
            .Where(label => !string.IsNullOrWhiteSpace(label)));
        return choices;
    }

    /// <summary>
    /// Column choices are shown one-based, so index 0 is listed as "1".
    /// </summary>
    public static IReadOnlyList<string> BuildColumnChoices(IEnumerable<int> columnIndices)
    {
        var choices = new List<string> { "All" };
        choices.AddRange(columnIndices
            .Where(index => index >= 0)
            .Distinct()
            .OrderBy(index => index)
            .Select(index => (index + 1).ToString(CultureInfo.InvariantCulture)));
        return choices;
    }

    /// <summary>
    /// Divides 8000 by the larger grid dimension plus 3. For example, 12 columns by 8 rows gives
    /// 8000 / 15 = 533, and 100 columns gives 77. A 0 by 0 grid gives 2666, which clamps to 1024.
    /// Math.Max(1, ...) keeps the divisor positive.
    /// </summary>
    public static int SuggestTileSize(int columnCount, int rowCount)
    {
        int denom = Math.Max(1, Math.Max(columnCount, rowCount) + 3);
        return Math.Clamp(8000 / denom, 32, 1024);
    }

    /// <summary>
    /// These three return zero-based indices: a configured value of 1 resolves to index 0, and an
    /// empty selection returns the sorted distinct available values.
    /// </summary>
    public IReadOnlyList<int> ResolveWavelengths(IEnumerable<int> availableValues)
        => ResolveDisplayIntSelection(Wavelengths, availableValues);

    public IReadOnlyList<int> ResolveFovs(IEnumerable<int> availableValues)
        => ResolveDisplayIntSelection(Fovs, availableValues);

    public IReadOnlyList<int> ResolveColumns(IEnumerable<int> availableValues)
        => ResolveDisplayIntSelection(Columns, availableValues);

    /// <summary>
    /// Requested row labels are converted to zero-based indices and returned without being checked
    /// against availableValues. Only an empty request uses the available set.
    /// </summary>
    public IReadOnlyList<int> ResolveRows(IEnumerable<int> availableValues)
    {
        var available = availableValues.Distinct().OrderBy(v => v).ToArray();
        var requested = NormalizeRowList(Rows) ?? Array.Empty<string>();
        if (requested.Length == 0)
            return available;

        return requested
            .Select(TryParseRowIndex)
            .Where(v => v >= 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray();
    }

    /// <summary>
    /// Returns the requested wells as normalized keys, such as "B-3"; otherwise it returns every
    /// available well, normalized, de-duplicated without regard to case, and sorted.
    /// </summary>
    public IReadOnlyList<string> ResolveWells(IEnumerable<string> availableValues)
    {
        var requested = NormalizeWellList(Wells) ?? Array.Empty<string>();
        if (requested.Length > 0)
            return requested;
        return availableValues.Select(NormalizeWellKey).Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Keeps positive values only, removes duplicates and sorts. For example, [3, 0, 1, 3] becomes
    /// [1, 3], and an empty result becomes null.
    /// </summary>
    private static int[]? NormalizeIntList(IEnumerable<int>? values) =>
        (values?.Where(v => v > 0).Distinct().OrderBy(v => v).ToArray() ?? Array.Empty<int>()) is { Length: > 0 } items ? items : null;

    private static string[]? NormalizeWellList(IEnumerable<string>? values) =>
        (values?.Select(NormalizeWellKey).Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToArray() ?? Array.Empty<string>())
        is { Length: > 0 } items ? items : null;

    /// <summary>
    /// Sorts by parsed row index rather than alphabetically, so "Z" comes before "AA". For example,
    /// ["AA", "b", "2"] becomes ["B", "AA"], because "b" and "2" both normalize to "B". Labels that
    /// cannot be parsed sort last, by text.
    /// </summary>
    private static string[]? NormalizeRowList(IEnumerable<string>? values) =>
        (values?.Select(NormalizeRowKey).Where(row => !string.IsNullOrWhiteSpace(row))
             .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(TryParseRowIndex).ThenBy(row => row, StringComparer.OrdinalIgnoreCase).ToArray()
         ?? Array.Empty<string>())
        is { Length: > 0 } items ? items : null;

    /// <summary>
    /// Accepts single numbers and ranges, for example "1-3, 5" becomes "1..3, 5" and then {1, 2, 3,
    /// 5}. A reversed range such as "5..2" is swapped. Tokens that cannot be parsed are skipped.
    /// Range ends are not checked for sign here; Normalize later drops non-positive values.
    /// </summary>
    private static int[]? ParseIntSelectionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
            return null;

        var normalized = NormalizeRangeOperators(text);
        var values = new SortedSet<int>();
        // Spaces are separators too, which is why range operators are collapsed first: otherwise
        // "1 - 3" would split into three tokens.
        foreach (var token in normalized.Split([',', ';', '|', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var range = token.Split("..", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (range.Length == 2 && int.TryParse(range[0], out var start) && int.TryParse(range[1], out var end))
            {
                if (end < start)
                    (start, end) = (end, start);
                for (int n = start; n <= end; n++)
                    values.Add(n);
                continue;
            }
            if (range.Length == 1 && int.TryParse(range[0], out var single) && single > 0)
                values.Add(single);
        }

        return values.Count > 0 ? values.ToArray() : null;
    }

    /// <summary>
    /// Works like the integer parser but takes row letters or one-based numbers as bounds. For
    /// example, "A-C, 5" gives indices 0 to 2 and 4, and returns "A", "B", "C", "E"; "B to 4" gives
    /// "B", "C", "D".
    /// </summary>
    private static string[]? ParseRowSelectionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
            return null;

        var normalized = NormalizeRangeOperators(text);
        var values = new SortedSet<int>();
        foreach (var token in normalized.Split([',', ';', '|', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var range = token.Split("..", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (range.Length == 2 && TryParseRowBound(range[0], out var start) && TryParseRowBound(range[1], out var end))
            {
                if (end < start)
                    (start, end) = (end, start);
                for (int n = start; n <= end; n++)
                    values.Add(n);
                continue;
            }
            if (range.Length == 1 && TryParseRowBound(range[0], out var single))
                values.Add(single);
        }

        return values.Count > 0 ? values.Select(RowLabelFromIndex).ToArray() : null;
    }

    /// <summary>
    /// Splits only on commas and semicolons, so "B 3" stays one token and normalizes to "B-3".
    /// Wells have no range syntax.
    /// </summary>
    private static string[]? ParseWellSelectionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
            return null;
        var values = text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeWellKey).Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToArray();
        return values.Length > 0 ? values : null;
    }

    /// <summary>
    /// Stored display numbers become zero-based by subtracting 1, so [2, 5] resolves to [1, 4].
    /// </summary>
    private static IReadOnlyList<int> ResolveDisplayIntSelection(IEnumerable<int>? configuredValues, IEnumerable<int> availableValues)
    {
        var configured = NormalizeIntList(configuredValues) ?? Array.Empty<int>();
        return configured.Length > 0
            ? configured.Select(value => value - 1).Where(value => value >= 0).Distinct().OrderBy(v => v).ToArray()
            : availableValues.Distinct().OrderBy(v => v).ToArray();
    }

    /// <summary>
    /// Each overload normalizes first and prints "All" for an empty or null selection, which
    /// matches what the matching parser reads back as null.
    /// </summary>
    private static string ToSelectionText(IEnumerable<int>? values) =>
        (NormalizeIntList(values) ?? Array.Empty<int>()) is { Length: > 0 } items
            ? string.Join(",", items)
            : "All";

    private static string ToSelectionText(IEnumerable<string>? values) =>
        (NormalizeWellList(values) ?? Array.Empty<string>()) is { Length: > 0 } items
            ? string.Join(",", items)
            : "All";

    private static string ToRowSelectionText(IEnumerable<string>? values) =>
        (NormalizeRowList(values) ?? Array.Empty<string>()) is { Length: > 0 } items
            ? string.Join(",", items)
            : "All";

    /// <summary>
    /// Turns "...", "..", "-" or "to" (in any case) between two letters or digits into "..",
    /// including any spaces around it. For example, "A to D" becomes "A..D". A leading "-3" is left
    /// alone because the lookbehind needs a character before the operator.
    /// </summary>
    private static string NormalizeRangeOperators(string? text)
    {
        var normalized = (text ?? "").Replace("...", "..", StringComparison.Ordinal);
        return Regex.Replace(
            normalized,
            @"(?<=[0-9A-Za-z])\s*(?:\.\.|-|to)\s*(?=[0-9A-Za-z])",
            "..",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Removes everything except letters and digits, then turns any parseable result into a
    /// canonical label, so "b", "2" and "B." all become "B".
    /// </summary>
    private static string NormalizeRowKey(string? row)
    {
        if (string.IsNullOrWhiteSpace(row))
            return "";

        var cleaned = new string(row.Where(char.IsLetterOrDigit).ToArray());
        return TryParseRowBound(cleaned, out var index) ? RowLabelFromIndex(index) : cleaned.ToUpperInvariant();
    }

    /// <summary>
    /// A positive integer is read as a one-based row number, so "3" gives index 2. Otherwise the
    /// letters are read in bijective base 26, so "AB" is 1 × 26 + 2 = 28, giving index 27.
    /// </summary>
    private static bool TryParseRowBound(string? text, out int index)
    {
        index = -1;
        var token = (text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(token))
            return false;

        if (int.TryParse(token, out var displayRow) && displayRow > 0)
        {
            index = displayRow - 1;
            return true;
        }

        // Digits mixed with letters are dropped, so "B2" is read as "B". Letters that fall outside
        // A to Z after upper-casing make the parse fail.
        var letters = new string(token.Where(char.IsLetter).ToArray()).ToUpperInvariant();
        if (letters.Length == 0)
            return false;

        var difference = 0;
        foreach (var ch in letters)
        {
            if (ch < 'A' || ch > 'Z')
                return false;
            difference = difference * 26 + (ch - 'A' + 1);
        }
        index = difference - 1;
        return true;
    }

    /// <summary>
    /// Rows that cannot be parsed map to int.MaxValue so that ordering puts them last.
    /// </summary>
    private static int TryParseRowIndex(string? row) =>
        TryParseRowBound(row, out var index) ? index : int.MaxValue;

    /// <summary>
    /// Inverse of the letter parse. For index 27: it becomes 28, then 27 % 26 gives 'B' and 27 / 26
    /// leaves 1, then 0 gives 'A', so the label is "AB". Negative indices give "".
    /// </summary>
    private static string RowLabelFromIndex(int index)
    {
        if (index < 0)
            return "";

        index += 1;
        var label = "";
        while (index > 0)
        {
            index -= 1;
            char ch = (char)('A' + index % 26);
            label = ch + label;
            index /= 26;
        }
        return label;
    }

    private static int ParsePositiveInt(string? text, int fallback) =>
        int.TryParse(text, out var value) && value > 0 ? value : fallback;

    private static int? ParseNullablePositiveInt(string? text) =>
        int.TryParse(text, out var value) && value > 0 ? value : null;

    /// <summary>
    /// Only true, t, yes, y and 1 (in any case) count as true; any other text, including blank, is
    /// false.
    /// </summary>
    private static bool ParseBool(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var value = text.Trim();
        return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("t", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("y", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A key whose value is whitespace counts as missing and yields the fallback; found values are
    /// trimmed.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>
    /// Removes a leading dot and maps "tif" (in any case) to "tiff"; a blank extension counts as
    /// "png".
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        var normalized = string.IsNullOrWhiteSpace(extension) ? "png" : extension.Trim().TrimStart('.');
        return normalized.Equals("tif", StringComparison.OrdinalIgnoreCase) ? "tiff" : normalized;
    }

    /// <summary>
    /// Removes whitespace, upper-cases, and writes wells as prefix-dash-number with leading zeros
    /// dropped. For example, "b 03" becomes "B-3" and "c-07" becomes "C-7". A suffix that is not a
    /// number is kept, so "a-x" becomes "A-X", and a value without a letter prefix is returned
    /// compacted.
    /// </summary>
    private static string NormalizeWellKey(string? well)
    {
        if (string.IsNullOrWhiteSpace(well))
            return "";

        var compact = new string(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        var dash = compact.IndexOf('-');
        if (dash > 0)
        {
            var prefix = compact[..dash];
            var suffix = compact[(dash + 1)..];
            return int.TryParse(suffix, out var number) ? $"{prefix}-{number}" : $"{prefix}-{suffix}";
        }

        var prefixLength = compact.TakeWhile(char.IsLetter).Count();
        return prefixLength > 0 && prefixLength < compact.Length && int.TryParse(compact[prefixLength..], out var numericSuffix)
            ? $"{compact[..prefixLength]}-{numericSuffix}"
            : compact;
    }
}
