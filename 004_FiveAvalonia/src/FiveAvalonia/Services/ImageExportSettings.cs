/*
 * Holds image-export choices as an immutable record and moves them between a JSON file and the
 * editor's string-keyed fields. Load deserializes and then normalizes, Save normalizes and then
 * writes, and FromFieldValues parses editor text before normalizing, while ToFieldList and
 * ToFieldValues turn a normalized copy back into text. Normalize is the shared step: selection
 * lists are filtered, de-duplicated and sorted, and an empty list becomes null, which means "all".
 * The Resolve methods turn a null selection into the caller's available values, cleaned with the
 * same rules.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FiveAvalonia.Services;

public sealed record ImageExportSettings
{
    /// <summary>
    /// Unknown properties are skipped and names match in any case, so extra or oddly cased keys do
    /// not make Load fail. Nulls are left out when writing, so an "all" selection has no entry in
    /// the saved JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    };

    public int Version { get; init; } = 1;
    public string OutputFolder { get; init; } = "";
    public string ExportedFrom { get; init; } = "";

    /// <summary>
    /// Display-space wavelengths to export. Null or empty means all displayed wavelengths.
    /// </summary>
    public int[]? Wavelengths { get; init; }

    /// <summary>
    /// Zero-based capture FOV indexes to export. Null or empty means all available FOVs.
    /// </summary>
    public int[]? Fovs { get; init; }

    /// <summary>
    /// Canonical FOV-row wells, for example F02 or F-02. Null or empty means all available wells.
    /// </summary>
    public string[]? Wells { get; init; }

    /// <summary>
    /// Time-series order. Null means all.
    /// </summary>
    public int? TimeSeriesOrder { get; init; }

    /// <summary>
    /// Normalize keeps only the last path segment, so "sub/a.png" is stored as "a.png".
    /// </summary>
    public string FileName { get; init; } = "";
    public bool IncludeFileName { get; init; } = true;
    public bool IncludeMicronInfo { get; init; } = true;
    public bool IncludeScaleBar { get; init; } = true;
    public bool IncludeRaftIds { get; init; } = true;
    public string AdditionalOverlayText { get; init; } = "";
    public bool IncludeComposite { get; init; } = true;
    /// <summary>
    /// This flag defaults to false, unlike the Include flags, which default to true.
    /// </summary>
    public bool RawGrayscale16Bit { get; init; }
    public string ImageExtension { get; init; } = "png";


    /// <summary>
    /// Throws InvalidDataException for a blank path and FileNotFoundException for a missing file.
    /// Malformed JSON surfaces as the serializer's JsonException.
    /// </summary>
    public static ImageExportSettings Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("Image export settings JSON path was not provided.");
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Image export settings JSON file was not found.", path);
        }

        var json = File.ReadAllText(path);
        // A file holding the JSON literal null deserializes to null, which the ?? turns into an
        // error. A completely empty file makes Deserialize throw instead.
        var settings = JsonSerializer.Deserialize<ImageExportSettings>(json, JsonOptions)
            ?? throw new InvalidDataException("Image export settings JSON was empty.");

        return settings.Normalize();
    }

    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("Image export settings JSON path was not provided.");
        }

        // A bare file name has an empty directory part, so no folder is created and the path is
        // used as given.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The file holds normalized values, so Load on it returns the same settings.
        var normalized = Normalize();
        var json = JsonSerializer.Serialize(normalized, JsonOptions);
        File.WriteAllText(path, json);
    }

    public ImageExportSettings Normalize()
    {
        // The with-expression copies the boolean flags and Version unchanged. A TimeSeriesOrder of
        // zero or less becomes null (all). The ?. guards cover strings that JSON set to null
        // despite their non-null defaults.
        return this with
        {
            OutputFolder = OutputFolder?.Trim() ?? "",
            ExportedFrom = ExportedFrom?.Trim() ?? "",
            Wavelengths = NormalizeIntList(Wavelengths),
            Fovs = NormalizeIntListAllowZero(Fovs),
            Wells = NormalizeWellList(Wells),
            TimeSeriesOrder = TimeSeriesOrder is > 0 ? TimeSeriesOrder : null,
            FileName = string.IsNullOrWhiteSpace(FileName) ? "" : Path.GetFileName(FileName.Trim()),
            AdditionalOverlayText = AdditionalOverlayText?.Trim() ?? "",
            ImageExtension = NormalizeExtension(ImageExtension),
        };
    }

    /// <summary>
    /// Creates normalized settings from the editor's string-keyed field values.
    /// </summary>
    public static ImageExportSettings FromFieldValues(
        IReadOnlyDictionary<string, string> values,
        string fallbackOutputFolder,
        int? fallbackTimeSeriesOrder = null,
        bool fovOneBased = false)
    {
        // "Current" takes fallbackTimeSeriesOrder, which may itself be null. Any other text that
        // is not a positive integer, such as "All", leaves the order null.
        var timeSeriesText = GetValue(values, "Time Series", "");
        var timeSeries = ParseNullablePositiveInt(timeSeriesText);
        if (timeSeries is null && timeSeriesText.Equals("Current", StringComparison.OrdinalIgnoreCase))
        {
            timeSeries = fallbackTimeSeriesOrder;
        }

        // GetValue uses the fallback for missing or blank fields, so an empty Wavelength(s) field
        // means "All". The final Normalize applies the file-name and extension rules.
        return new ImageExportSettings
        {
            OutputFolder = GetValue(values, "Output Folder", fallbackOutputFolder),
            Wavelengths = ParseIntSelectionText(GetValue(values, "Wavelength(s)", "All"), allowZero: false),
            Fovs = ParseFovSelection(GetValue(values, "FOV(s)", "All"), fovOneBased),
            Wells = ParseWellSelectionText(GetValue(values, "Well(s)", "All")),
            TimeSeriesOrder = timeSeries,
            FileName = GetValue(values, "File Name", ""),
            IncludeFileName = ParseBool(GetValue(values, "Include File Name", bool.TrueString), true),
            IncludeMicronInfo = ParseBool(GetValue(values, "Include Micron Info", bool.TrueString), true),
            IncludeScaleBar = ParseBool(GetValue(values, "Include Scale Bar", bool.TrueString), true),
            IncludeRaftIds = ParseBool(GetValue(values, "Include Raft IDs", bool.TrueString), true),
            IncludeComposite = ParseBool(GetValue(values, "Include Composite", bool.TrueString), true),
            RawGrayscale16Bit = ParseBool(GetValue(values, "Raw Grayscale 16-bit", bool.FalseString), false),
            ImageExtension = GetValue(values, "Extension", "png"),
        }.Normalize();
    }

    /// <summary>
    /// Editor fields keyed by field name.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToFieldValues(bool fovOneBased = false)
    {
        // Keys compare ordinally, so callers must use the exact casing that ToFieldList emits.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in ToFieldList(fovOneBased))
        {
            fields[key] = value;
        }

        return fields;
    }

    /// <summary>
    /// Editor fields in display order. Values are string-backed.
    /// </summary>
    public IReadOnlyList<(string Key, string Value)> ToFieldList(bool fovOneBased = false)
    {
        // Normalizing first means empty selections come out as "All" and the extension comes out
        // without a leading dot.
        var normalized = Normalize();
        return
        [
            ("Output Folder", normalized.OutputFolder),
            ("Wavelength(s)", ToSelectionText(normalized.Wavelengths)),
            ("FOV(s)", ToFovSelectionText(normalized.Fovs, fovOneBased)),
            ("Well(s)", ToSelectionText(normalized.Wells)),
            ("Time Series", normalized.TimeSeriesOrder?.ToString() ?? "All"),
            ("File Name", normalized.FileName),
            ("Include File Name", normalized.IncludeFileName ? "true" : "false"),
            ("Include Micron Info", normalized.IncludeMicronInfo ? "true" : "false"),
            ("Include Scale Bar", normalized.IncludeScaleBar ? "true" : "false"),
            ("Include Raft IDs", normalized.IncludeRaftIds ? "true" : "false"),
            ("Include Composite", normalized.IncludeComposite ? "true" : "false"),
            ("Raw Grayscale 16-bit", normalized.RawGrayscale16Bit ? "true" : "false"),
            ("Extension", normalized.ImageExtension),
        ];
    }

    /// <summary>
    /// An explicit selection wins without being checked against what is available: Wavelengths [3]
    /// with available [1,2] returns [3]. Only when nothing is selected are the available values
    /// filtered to positives and sorted.
    /// </summary>
    public IReadOnlyList<int> ResolveDisplayWavelengths(IEnumerable<int> availableDisplayValues)
    {
        var selected = NormalizeIntList(Wavelengths) ?? [];
        if (selected.Length > 0)
        {
            return selected;
        }

        return availableDisplayValues
            .Where(v => v > 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray();
    }

    /// <summary>
    /// Returns zero-based capture FOV indexes. Null or empty means "all FOVs available".
    /// </summary>
    public IReadOnlyList<int> ResolveFovs(IEnumerable<int> availableValues)
    {
        var selected = NormalizeIntListAllowZero(Fovs) ?? [];
        if (selected.Length > 0)
        {
            return selected;
        }

        // Zero is kept here because FOV indexes are zero-based.
        return availableValues.Where(v => v >= 0).Distinct().OrderBy(v => v).ToArray();
    }

    public IReadOnlyList<string> ResolveWells(IEnumerable<string> availableValues)
    {
        var selected = NormalizeWellList(Wells) ?? [];
        if (selected.Length > 0)
        {
            return selected;
        }

        // Available wells get the same key normalization as selections, so "f02" and "F-02" merge
        // into "F-2". Case-insensitive ordinal ordering puts "F-10" before "F-2".
        return availableValues
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Public entry point to the same well-key rule used by every well list in this record.
    /// </summary>
    public static string NormalizeWell(string? well)
    {
        return NormalizeWellKey(well);
    }

    /// <summary>
    /// Keeps positive values only. An empty result becomes null, so "all" has a single
    /// representation.
    /// </summary>
    private static int[]? NormalizeIntList(IEnumerable<int>? values)
    {
        var array = values?
            .Where(v => v > 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray() ?? [];

        return array.Length > 0 ? array : null;
    }

    /// <summary>
    /// Same as NormalizeIntList, except that zero survives, for zero-based FOV indexes.
    /// </summary>
    private static int[]? NormalizeIntListAllowZero(IEnumerable<int>? values)
    {
        var array = values?
            .Where(v => v >= 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray() ?? [];

        return array.Length > 0 ? array : null;
    }

    private static string[]? NormalizeWellList(IEnumerable<string>? values)
    {
        var array = values?
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];

        return array.Length > 0 ? array : null;
    }

    /// <summary>
    /// For one-based input, text such as "1-3" parses to [1,2,3] and is shifted to [0,1,2]. Zero is
    /// rejected before the shift, so no index can go negative.
    /// </summary>
    private static int[]? ParseFovSelection(string? text, bool oneBased)
    {
        if (!oneBased)
        {
            return ParseIntSelectionText(text, allowZero: true);
        }

        var oneBasedValues = ParseIntSelectionText(text, allowZero: false);
        if (oneBasedValues is null)
        {
            return null;
        }

        var zeroBasedValues = oneBasedValues
            .Select(v => v - 1)
            .Where(v => v >= 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray();

        return zeroBasedValues.Length > 0 ? zeroBasedValues : null;
    }

    /// <summary>
    /// Inverse of ParseFovSelection: [0,2] is shown as "1,3" when one-based and as "0,2" otherwise.
    /// </summary>
    private static string ToFovSelectionText(int[]? fovs, bool oneBased)
    {
        var normalized = NormalizeIntListAllowZero(fovs) ?? [];
        if (normalized.Length == 0)
        {
            return "All";
        }

        return string.Join(",", oneBased ? normalized.Select(v => v + 1) : normalized);
    }

    /// <summary>
    /// Returns sorted, distinct values, or null for blank text, "All" or nothing usable.
    /// </summary>
    private static int[]? ParseIntSelectionText(string? text, bool allowZero)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var values = new SortedSet<int>();
        // "..." is rewritten before "-", so "2-4", "2..4" and "2...4" all become the range 2..4.
        // Segments split on commas, semicolons and spaces: "1, 3-5" yields [1,3,4,5].
        var segments = text
            .Replace("...", "..", StringComparison.Ordinal)
            .Replace("-", "..", StringComparison.Ordinal)
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var segment in segments)
        {
            var parts = segment.Split("..", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Segments that are not a single integer or a two-integer range are silently ignored.
            if (parts.Length == 2
                && int.TryParse(parts[0], out var start)
                && int.TryParse(parts[1], out var end))
            {
                // Reversed ranges are swapped, so "5-3" reads as 3 through 5.
                if (end < start)
                {
                    (start, end) = (end, start);
                }

                for (var value = start; value <= end; value++)
                {
                    // Range values outside the allowed span are dropped one by one: "0-2" without
                    // allowZero gives [1,2].
                    if (allowZero ? value >= 0 : value > 0)
                    {
                        values.Add(value);
                    }
                }
            }
            else if (parts.Length == 1 && int.TryParse(parts[0], out var value))
            {
                if (allowZero ? value >= 0 : value > 0)
                {
                    values.Add(value);
                }
            }
        }

        return values.Count == 0 ? null : values.ToArray();
    }

    private static string[]? ParseWellSelectionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only commas and semicolons split wells, because NormalizeWellKey strips inner
        // whitespace: "F 02" becomes "F-2".
        var values = text
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return values.Length == 0 ? null : values;
    }

    private static string ToSelectionText(IEnumerable<int>? values)
    {
        // Values are not filtered here, because callers pass lists that are already normalized.
        var array = values?.Distinct().OrderBy(v => v).ToArray() ?? [];
        return array.Length == 0 ? "All" : string.Join(",", array);
    }

    private static string ToSelectionText(IEnumerable<string>? values)
    {
        var array = NormalizeWellList(values) ?? [];
        return array.Length == 0 ? "All" : string.Join(",", array);
    }

    private static int? ParseNullablePositiveInt(string? text)
    {
        return int.TryParse(text, out var value) && value > 0 ? value : null;
    }

    /// <summary>
    /// bool.TryParse matches "true" and "false" in any case. Failing that, an integer counts as
    /// true when non-zero, and any other text gets the fallback.
    /// </summary>
    private static bool ParseBool(string? text, bool fallback)
    {
        if (bool.TryParse(text, out var value))
        {
            return value;
        }

        if (int.TryParse(text, out var number))
        {
            return number != 0;
        }

        return fallback;
    }

    private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        // Returned values are trimmed. A present but whitespace-only entry counts as missing.
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    private static string NormalizeExtension(string? extension)
    {
        // Leading dots are stripped, and ".TIF" becomes "TIF" and then "tiff" through the
        // case-insensitive match. Other extensions keep their case, so ".PNG" stays "PNG".
        var normalized = string.IsNullOrWhiteSpace(extension) ? "png" : extension.Trim().TrimStart('.');
        return normalized.Equals("tif", StringComparison.OrdinalIgnoreCase) ? "tiff" : normalized;
    }

    private static string NormalizeWellKey(string? well)
    {
        if (string.IsNullOrWhiteSpace(well))
        {
            return "";
        }

        // All whitespace is removed and letters are upper-cased before the key is split.
        var compact = new string(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        var separator = compact.IndexOf('-');
        // Only a hyphen after at least one character splits the key. A leading "-" falls through
        // to the letter-prefix rule.
        if (separator > 0)
        {
            var letters = compact[..separator];
            var digits = compact[(separator + 1)..];
            // Numeric parts lose leading zeros ("F-02" gives "F-2"). A non-numeric part is kept as
            // is: "AB-x1" gives "AB-X1".
            return int.TryParse(digits, out var n)
                ? $"{letters}-{n}"
                : $"{letters}-{digits}";
        }

        var prefixLength = compact.TakeWhile(char.IsLetter).Count();
        // A letter prefix followed by an integer gets a hyphen inserted: "F02" gives "F-2".
        if (prefixLength > 0
            && prefixLength < compact.Length
            && int.TryParse(compact[prefixLength..], out var wellNumber))
        {
            return $"{compact[..prefixLength]}-{wellNumber}";
        }

        // Anything else comes back compacted and upper-cased, for example "A1B", whose "1B" is not
        // an integer.
        return compact;
    }
}
