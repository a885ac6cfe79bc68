/*
 * Holds the options for exporting raft image crops and converts them between three forms: a JSON
 * file, a flat dictionary or list of text fields, and lists resolved against the values actually
 * available. Load, Save, FromFieldValues and ToFieldList all pass through Normalize. After that
 * pass, every selection list is sorted and de-duplicated, and an empty selection is stored as
 * null. Callers read a null selection as "All", and the text form writes it as "All". The Resolve
 * methods then turn a null selection into the full set of available values. Field text can be
 * one-based for FOVs and wavelengths while the stored values stay zero-based, so FromFieldValues
 * and ToFieldList must be given the same flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FiveAvalonia.Services;

/// <summary>
/// Immutable record, so each normalizing step returns a copy made with a with-expression and leaves
/// the instance it was called on unchanged.
/// </summary>
public sealed record RaftExportSettings
{
    private const int DefaultCropSize = 256;
    /// <summary>
    /// Shared by Load and Save. Null selections are left out of the written JSON, and on reading,
    /// property names match regardless of case, trailing commas are accepted and unknown properties
    /// are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    public int Version { get; init; } = 1;
    public string OutputFolder { get; init; } = "";
    public string ExportedFrom { get; init; } = "";
    public int[]? Wavelengths { get; init; }
    public int[]? Fovs { get; init; }
    public string[]? Wells { get; init; }
    public string[]? RaftIds { get; init; }
    public int? TimeSeriesOrder { get; init; }
    public int CropSize { get; init; } = DefaultCropSize;
    public bool UseCalibratedRaftSize { get; init; } = true;
    public bool SquareOnly { get; init; } = true;
    public bool NearlySquare { get; init; }
    public double SingleSidePaddingBudget { get; init; } = 0.25;
    public double TotalPaddingBudget { get; init; } = 0.33;
    public bool IncludeFiducialRafts { get; init; }
    public bool IncludeComposite { get; init; }
    public int RotationDegrees { get; init; }
    public bool ExportFourRotations { get; init; }
    public string ImageExtension { get; init; } = "png";

    /// <summary>
    /// Throws InvalidDataException for a blank path or a JSON literal null, and
    /// FileNotFoundException when the file is missing. Properties absent from the JSON keep their
    /// initializer defaults before Normalize runs.
    /// </summary>
    public static RaftExportSettings Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Raft export settings JSON path was not provided.");
        if (!File.Exists(path))
            throw new FileNotFoundException("Raft export settings JSON file was not found.", path);
        var json = File.ReadAllText(path);
        var settings = JsonSerializer.Deserialize<RaftExportSettings>(json, JsonOptions)
                       ?? throw new InvalidDataException("Raft export settings JSON was empty.");
        return settings.Normalize();
    }

    /// <summary>
    /// Writes the normalized copy rather than this instance. Because null selections are omitted, a
    /// saved file has no Wavelengths or Fovs property when all are selected.
    /// </summary>
    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Raft export settings JSON path was not provided.");
        // GetDirectoryName yields an empty string for a bare file name, and in that case the
        // current directory is used and nothing is created.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(Normalize(), JsonOptions));
    }

    /// <summary>
    /// Fields not listed here, such as the booleans, pass through unchanged. Examples: a CropSize
    /// of 0 becomes 256, 10 is raised to 32 and 5000 is lowered to 2048. An extension of ".tif"
    /// becomes "tiff", and a TimeSeriesOrder of 0 becomes null.
    /// </summary>
    public RaftExportSettings Normalize()
    {
        var settings = this with
        {
            OutputFolder = OutputFolder?.Trim() ?? "",
            ExportedFrom = ExportedFrom?.Trim() ?? "",
            Wavelengths = NormalizeIntListAllowZero(Wavelengths),
            Fovs = NormalizeIntListAllowZero(Fovs),
            Wells = NormalizeWellList(Wells),
            RaftIds = NormalizeStringList(RaftIds),
            TimeSeriesOrder = TimeSeriesOrder is > 0 ? TimeSeriesOrder : null,
            CropSize = Math.Clamp(CropSize <= 0 ? DefaultCropSize : CropSize, 32, 2048),
            SingleSidePaddingBudget = NormalizeFraction(SingleSidePaddingBudget, 0.25),
            TotalPaddingBudget = NormalizeFraction(TotalPaddingBudget, 0.33),
            RotationDegrees = AnnotationExportSettings.NormalizeRotationDegrees(RotationDegrees),
            ImageExtension = NormalizeExtension(ImageExtension)
        };
        return settings;
    }

    /// <summary>
    /// Field keys must match exactly the ones ToFieldList writes. GetValue turns a missing or blank
    /// field into the fallback shown here, and the final Normalize call cleans up the extension and
    /// clamps the ranges.
    /// </summary>
    public static RaftExportSettings FromFieldValues(
        IReadOnlyDictionary<string, string> values,
        string fallbackOutputFolder,
        int? fallbackTimeSeriesOrder = null,
        bool fovOneBased = false,
        bool wavelengthOneBased = false)
    {
        var timeSeriesText = GetValue(values, "Time Series", "");
        var timeSeriesOrder = ParseNullablePositiveInt(timeSeriesText);
        // The literal "Current" (any case) means the caller's fallback order, which may itself be
        // null. Any other text that is not a positive integer, including "All", leaves the order
        // null.
        if (timeSeriesOrder is null && timeSeriesText.Equals("Current", StringComparison.OrdinalIgnoreCase))
            timeSeriesOrder = fallbackTimeSeriesOrder;

        return new RaftExportSettings
        {
            OutputFolder = GetValue(values, "Output Folder", fallbackOutputFolder),
            Wavelengths = ParseOneBasedSelection(GetValue(values, "Wavelength(s)", "All"), wavelengthOneBased),
            Fovs = ParseOneBasedSelection(GetValue(values, "FOV(s)", "All"), fovOneBased),
            Wells = ParseWellSelectionText(GetValue(values, "Well(s)", "All")),
            RaftIds = ParseStringSelectionText(GetValue(values, "Raft(s)", "All")),
            TimeSeriesOrder = timeSeriesOrder,
            CropSize = ParsePositiveInt(GetValue(values, "Crop Size", DefaultCropSize.ToString()), DefaultCropSize),
            UseCalibratedRaftSize = ParseBool(GetValue(values, "Use Calibrated Raft Size", "true"), true),
            SquareOnly = ParseBool(GetValue(values, "Only Export Square", GetValue(values, "Square Only", "true")), true),
            NearlySquare = ParseBool(GetValue(values, "Nearly Square", "false"), false),
            SingleSidePaddingBudget = ParseFraction(GetValue(values, "Single Side Padding Budget", "0.25"), 0.25),
            TotalPaddingBudget = ParseFraction(GetValue(values, "Total Padding Budget", "0.33"), 0.33),
            IncludeFiducialRafts = ParseBool(GetValue(values, "Include Fiducials", "false"), false),
            IncludeComposite = ParseBool(GetValue(values, "Include Composite", "false"), false),
            RotationDegrees = ParsePositiveOrZeroInt(GetValue(values, "Rotation", "0"), 0),
            ExportFourRotations = ParseBool(GetValue(values, "4 Rotations", "false"), false),
            ImageExtension = GetValue(values, "Extension", "png")
        }.Normalize();
    }

    /// <summary>
    /// Ordinal keys, so lookups are case-sensitive and must use the exact labels from ToFieldList.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToFieldValues(bool fovOneBased = false, bool wavelengthOneBased = false)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in ToFieldList(fovOneBased, wavelengthOneBased))
            values[key] = value;
        return values;
    }

    /// <summary>
    /// Builds the field list from a normalized copy, in a fixed order. A null time series order is
    /// written as "All", not "Current", so feeding this list back into FromFieldValues keeps the
    /// order null. Example: Fovs [0,2] with fovOneBased true gives "1,3".
    /// </summary>
    public IReadOnlyList<(string Key, string Value)> ToFieldList(bool fovOneBased = false, bool wavelengthOneBased = false)
    {
        var settings = Normalize();
        return new (string Key, string Value)[]
        {
            new("Output Folder", settings.OutputFolder),
            new("Wavelength(s)", ToOneBasedSelectionText(settings.Wavelengths, wavelengthOneBased)),
            new("FOV(s)", ToOneBasedSelectionText(settings.Fovs, fovOneBased)),
            new("Well(s)", ToSelectionText(settings.Wells)),
            new("Raft(s)", ToStringSelectionText(settings.RaftIds)),
            new("Time Series", settings.TimeSeriesOrder?.ToString() ?? "All"),
            new("Crop Size", settings.CropSize.ToString()),
            new("Use Calibrated Raft Size", settings.UseCalibratedRaftSize ? "true" : "false"),
            new("Only Export Square", settings.SquareOnly ? "true" : "false"),
            new("Nearly Square", settings.NearlySquare ? "true" : "false"),
            new("Single Side Padding Budget", FormatFraction(settings.SingleSidePaddingBudget)),
            new("Total Padding Budget", FormatFraction(settings.TotalPaddingBudget)),
            new("Include Fiducials", settings.IncludeFiducialRafts ? "true" : "false"),
            new("Include Composite", settings.IncludeComposite ? "true" : "false"),
            new("Rotation", settings.RotationDegrees.ToString()),
            new("4 Rotations", settings.ExportFourRotations ? "true" : "false"),
            new("Extension", settings.ImageExtension)
        };
    }

    /// <summary>
    /// A configured list wins. Otherwise every non-negative available value is returned,
    /// de-duplicated and sorted.
    /// </summary>
    public IReadOnlyList<int> ResolveWavelengths(IEnumerable<int> availableValues)
    {
        return ResolveIntSelection(Wavelengths, availableValues);
    }

    public IReadOnlyList<int> ResolveFovs(IEnumerable<int> availableValues)
    {
        return ResolveIntSelection(Fovs, availableValues);
    }

    /// <summary>
    /// Configured wells are re-normalized here because a record built directly may not have passed
    /// through Normalize. Without a configured list, the available names are normalized to keys
    /// such as "A-1" and sorted case-insensitively.
    /// </summary>
    public IReadOnlyList<string> ResolveWells(IEnumerable<string> availableValues)
    {
        var configured = NormalizeWellList(Wells);
        if (configured is { Length: > 0 })
            return configured;
        return availableValues
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns an empty list, not null, when no raft IDs are configured.
    /// </summary>
    public IReadOnlyList<string> ResolveRaftIds()
    {
        return NormalizeStringList(RaftIds) ?? [];
    }

    /// <summary>
    /// When four rotations are requested, the fixed set 0/90/180/270 replaces RotationDegrees
    /// entirely.
    /// </summary>
    public IReadOnlyList<int> ResolveRotations()
    {
        if (ExportFourRotations)
            return [0, 90, 180, 270];
        return [AnnotationExportSettings.NormalizeRotationDegrees(RotationDegrees)];
    }

    /// <summary>
    /// Unlike NormalizeIntListAllowZero, this also drops zero, keeping only positive values.
    /// </summary>
    private static int[]? NormalizeIntList(IEnumerable<int>? values)
    {
        var normalized = values?
            .Where(v => v > 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray() ?? [];
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Zero is kept because stored wavelength and FOV values are zero-based. Negatives are dropped,
    /// and an empty result becomes null so that it reads as "All".
    /// </summary>
    private static int[]? NormalizeIntListAllowZero(IEnumerable<int>? values)
    {
        var normalized = values?
            .Where(v => v >= 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray() ?? [];
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Shifts one-based input down by one. Example: "1-3" parses to [1,2,3] and becomes [0,1,2]. A
    /// typed 0 becomes -1 and is dropped, and if nothing remains the result is null ("All").
    /// </summary>
    private static int[]? ParseOneBasedSelection(string? text, bool oneBased)
    {
        var parsed = ParseIntSelectionText(text);
        if (!oneBased || parsed is null)
            return parsed;
        var normalized = parsed
            .Select(v => v - 1)
            .Where(v => v >= 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray();
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// The inverse of ParseOneBasedSelection for display. Example: stored [0,1,2] with oneBased
    /// true gives "1,2,3", and an empty or null list gives "All".
    /// </summary>
    private static string ToOneBasedSelectionText(int[]? values, bool oneBased)
    {
        var normalized = NormalizeIntListAllowZero(values) ?? [];
        if (normalized.Length == 0)
            return "All";
        return string.Join(",", oneBased ? normalized.Select(v => v + 1) : normalized);
    }

    private static string[]? NormalizeWellList(IEnumerable<string>? values)
    {
        var normalized = values?
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Used for raft IDs. Entries are trimmed and upper-cased, so "a1" and "A1 " collapse into one
    /// "A1".
    /// </summary>
    private static string[]? NormalizeStringList(IEnumerable<string>? values)
    {
        var normalized = values?
            .Select(value => (value ?? "").Trim().ToUpperInvariant())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Accepts lists separated by commas, semicolons or spaces, plus ranges written as "a-b",
    /// "a..b" or "a...b". Example: "5-3, 7" gives [3,4,5,7], because reversed ranges are swapped.
    /// Hyphens are rewritten before splitting, so "-2" becomes "..2", which splits into the single
    /// entry "2". Unparseable parts are ignored, and the SortedSet keeps the result sorted and
    /// unique.
    /// </summary>
    private static int[]? ParseIntSelectionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
            return null;
        var values = new SortedSet<int>();
        foreach (var part in text.Replace("...", "..", StringComparison.Ordinal)
                     .Replace("-", "..", StringComparison.Ordinal)
                     .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // RemoveEmptyEntries means "3.." yields one part, so it is parsed as a single value
            // rather than as a range.
            var range = part.Split("..", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (range.Length == 2 && int.TryParse(range[0], out var start) && int.TryParse(range[1], out var end))
            {
                if (end < start)
                    (start, end) = (end, start);
                for (var value = start; value <= end; value++)
                    values.Add(value);
            }
            else if (range.Length == 1 && int.TryParse(range[0], out var value) && value >= 0)
            {
                values.Add(value);
            }
        }
        return values.Count == 0 ? null : values.ToArray();
    }

    /// <summary>
    /// Spaces are not separators here because NormalizeWellKey strips them, so "A 1" is read as one
    /// well, "A-1".
    /// </summary>
    private static string[]? ParseWellSelectionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
            return null;
        var values = text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return values.Length == 0 ? null : values;
    }

    /// <summary>
    /// Unlike wells, raft IDs may also be separated by '|' or spaces, and each ID is upper-cased.
    /// </summary>
    private static string[]? ParseStringSelectionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("All", StringComparison.OrdinalIgnoreCase))
            return null;
        var values = text.Split([',', ';', '|', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => value.Trim().ToUpperInvariant())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return values.Length == 0 ? null : values;
    }

    private static IReadOnlyList<int> ResolveIntSelection(IEnumerable<int>? configuredValues, IEnumerable<int> availableValues)
    {
        var configured = NormalizeIntListAllowZero(configuredValues) ?? [];
        if (configured.Length > 0)
            return configured;
        return availableValues.Where(v => v >= 0).Distinct().OrderBy(v => v).ToArray();
    }

    /// <summary>
    /// Uses the positive-only normalizer, so zero never appears in this text.
    /// </summary>
    private static string ToSelectionText(IEnumerable<int>? values)
    {
        var normalized = NormalizeIntList(values) ?? [];
        return normalized.Length == 0 ? "All" : string.Join(",", normalized);
    }

    /// <summary>
    /// Overload for well names, rendered through NormalizeWellList as comma-joined keys, or "All"
    /// when empty.
    /// </summary>
    private static string ToSelectionText(IEnumerable<string>? values)
    {
        var normalized = NormalizeWellList(values) ?? [];
        return normalized.Length == 0 ? "All" : string.Join(",", normalized);
    }

    private static string ToStringSelectionText(IEnumerable<string>? values)
    {
        var normalized = NormalizeStringList(values) ?? [];
        return normalized.Length == 0 ? "All" : string.Join(",", normalized);
    }

    private static int ParsePositiveInt(string? text, int fallback)
    {
        return int.TryParse(text, out var value) && value > 0 ? value : fallback;
    }

    private static int ParsePositiveOrZeroInt(string? text, int fallback)
    {
        return int.TryParse(text, out var value) && value >= 0 ? value : fallback;
    }

    private static int? ParseNullablePositiveInt(string? text)
    {
        return int.TryParse(text, out var value) && value > 0 ? value : null;
    }

    /// <summary>
    /// Accepts "true"/"false" in any case, and also integers where any non-zero value is true.
    /// Other text such as "yes" falls back.
    /// </summary>
    private static bool ParseBool(string? text, bool fallback)
    {
        if (bool.TryParse(text, out var value))
            return value;
        if (int.TryParse(text, out var number))
            return number != 0;
        return fallback;
    }

    /// <summary>
    /// Accepts a fraction or a percentage. Examples: "25%" gives 0.25, "25" is greater than 1 so it
    /// is read as a percent and gives 0.25, "0.5" stays 0.5, "1" stays 1.0, and "150%" gives 1.5,
    /// which is clamped to 1.0. The invariant culture is tried before the current culture.
    /// </summary>
    private static double ParseFraction(string? text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;
        var trimmed = text.Trim();
        var percent = trimmed.EndsWith("%", StringComparison.Ordinal);
        if (percent)
            trimmed = trimmed[..^1].Trim();
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
            !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            return fallback;
        if (percent || value > 1.0)
            value /= 100.0;
        return NormalizeFraction(value, fallback);
    }

    /// <summary>
    /// NaN and infinities fall back to the default. Everything else is clamped to 0..1, so a
    /// negative value becomes 0.
    /// </summary>
    private static double NormalizeFraction(double value, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return fallback;
        return Math.Clamp(value, 0.0, 1.0);
    }

    /// <summary>
    /// Writes up to three decimals with a '.' separator: 0.25 gives "0.25", 1/3 gives "0.333" and
    /// 1.0 gives "1".
    /// </summary>
    private static string FormatFraction(double value)
    {
        return NormalizeFraction(value, 0.0).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing key and a whitespace-only value are treated the same, and both return the fallback
    /// untrimmed.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
    }

    /// <summary>
    /// Strips any leading dots and maps "tif" to "tiff" in any case. Other extensions keep their
    /// original case.
    /// </summary>
    private static string NormalizeExtension(string? extension)
    {
        var normalized = string.IsNullOrWhiteSpace(extension) ? "png" : extension.Trim().TrimStart('.');
        return normalized.Equals("tif", StringComparison.OrdinalIgnoreCase) ? "tiff" : normalized;
    }

    /// <summary>
    /// Removes all whitespace, upper-cases, and writes letter-plus-number wells with a dash and no
    /// leading zeros. Examples: "a 01" gives "A-1", "B-007" gives "B-7" and "b-x" gives "B-X".
    /// Input with no leading letters, such as "12" or "-5", and input of letters only, such as
    /// "AB", is returned just upper-cased.
    /// </summary>
    private static string NormalizeWellKey(string? well)
    {
        if (string.IsNullOrWhiteSpace(well))
            return "";
        var raw = new string(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        var dash = raw.IndexOf('-');
        // A dash at position 0 is not a separator and falls through to the letter split.
        if (dash > 0)
        {
            var prefix = raw[..dash];
            var suffix = raw[(dash + 1)..];
            return int.TryParse(suffix, out var suffixNumber) ? $"{prefix}-{suffixNumber}" : $"{prefix}-{suffix}";
        }
        var split = raw.TakeWhile(char.IsLetter).Count();
        if (split > 0 && split < raw.Length && int.TryParse(raw[split..], out var number))
            return $"{raw[..split]}-{number}";
        return raw;
    }
}
