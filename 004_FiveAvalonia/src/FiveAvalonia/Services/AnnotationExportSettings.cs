/*
 * Holds the annotation-export choices as an immutable record that round-trips through an indented
 * JSON file. Load reads the file, deserializes it with lenient options and returns a normalized
 * copy, while Save normalizes before writing, so both directions pass through Normalize. ToFilter
 * maps only the filter fields onto an AnnotationFilter.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FiveAvalonia.Services;

/// <summary>
/// Headless sidecar for the desktop object-annotation exporter. The UI writes the same
/// AnnotationFilter settings that it uses, so the CLI can replay an experiment without
/// loading a viewport, Avalonia, or the GUI-only export code path.
/// </summary>
public sealed record AnnotationExportSettings
{
    private const int DefaultCropSize = 128;

    /// <summary>
    /// Reading is forgiving: property names match case-insensitively, trailing commas are accepted
    /// and unknown members are skipped. On write, null lists are left out of the file.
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

    // Export filter state is explicit in the sidecar rather than inferred from viewport widgets.
    public bool ExportManualImages { get; init; } = true;
    public bool ExportAutomatedImages { get; init; } = true;
    public bool SaveBackAnnotations { get; init; } = true;
    public bool ExportSingleFolder { get; init; } = false;
    public bool SquareOnly { get; init; } = true;
    public int RotationDegrees { get; init; } = 0;
    public int CropSize { get; init; } = DefaultCropSize;

    public string[]? Wells { get; init; }
    public string[]? Classes { get; init; }
    public int[]? Fovs { get; init; }
    public string[]? RaftIds { get; init; }
    public string[]? Origins { get; init; }
    public int MaxPerWell { get; init; } = 0;
    public string SearchText { get; init; } = "";

    /// <summary>
    /// The lists are passed through unchanged, so callers who want them cleaned must call Normalize
    /// first. Load already does this. The export flags, rotation and crop size are not part of the
    /// filter.
    /// </summary>
    public AnnotationFilter ToFilter() => new()
    {
        Wells = Wells,
        Classes = Classes,
        Fovs = Fovs,
        RaftIds = RaftIds,
        Origins = Origins,
        MaxPerWell = MaxPerWell,
        LegacySearchText = SearchText
    };

    public static AnnotationExportSettings Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Annotation export settings JSON path was not provided.");
        if (!File.Exists(path))
            throw new FileNotFoundException("Annotation export settings JSON file was not found.", path);

        string json = File.ReadAllText(path);
        // Deserialize returns null when the JSON is the literal null, and that case becomes this
        // exception.
        var settings = JsonSerializer.Deserialize<AnnotationExportSettings>(json, JsonOptions)
            ?? throw new InvalidDataException("Annotation export settings JSON was empty.");

        return settings.Normalize();
    }

    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Annotation export settings JSON path was not provided.");

        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);

        // Normalize returns a new copy via `with`, so the file holds cleaned values while this
        // instance stays unchanged.
        File.WriteAllText(path, JsonSerializer.Serialize(Normalize(), JsonOptions));
    }

    /// <summary>
    /// CropSize: 0 or a negative value becomes 128, 10 becomes 32, and 2000 becomes 1024.
    /// MaxPerWell is clamped to the range 0 to 5000, so -5 becomes 0.
    /// </summary>
    public AnnotationExportSettings Normalize() => this with
    {
        OutputFolder = OutputFolder?.Trim() ?? "",
        ExportedFrom = ExportedFrom?.Trim() ?? "",
        RotationDegrees = NormalizeRotationDegrees(RotationDegrees),
        CropSize = Math.Clamp(CropSize <= 0 ? DefaultCropSize : CropSize, 32, 1024),
        Wells = NormalizeStringList(Wells),
        Classes = NormalizeStringList(Classes),
        Fovs = NormalizePositiveIntList(Fovs),
        RaftIds = NormalizeStringList(RaftIds),
        Origins = NormalizeStringList(Origins),
        MaxPerWell = Math.Clamp(MaxPerWell, 0, 5000),
        SearchText = SearchText?.Trim() ?? ""
    };

    private static string[]? NormalizeStringList(IEnumerable<string>? values)
    {
        // Entries are trimmed and blanks dropped. Duplicates are removed ignoring case, keeping
        // the first occurrence's spelling and the original order. For example, [" A1", "a1", ""]
        // becomes ["A1"], and a list that ends up empty becomes null.
        string[]? cleaned = values?
            .Select(value => (value ?? "").Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return cleaned is { Length: > 0 } ? cleaned : null;
    }

    private static int[]? NormalizePositiveIntList(IEnumerable<int>? values)
    {
        // Values that are zero or negative are removed, then duplicates, and the rest is sorted.
        // For example, [3, 0, 3, 1] becomes [1, 3].
        int[]? cleaned = values?
            .Where(v => v > 0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray();

        return cleaned is { Length: > 0 } ? cleaned : null;
    }

    internal static int NormalizeRotationDegrees(int degrees)
    {
        // C#'s % keeps the sign of the input, so -90 % 360 is -90, and adding 360 gives 270. The
        // switch then snaps to the nearest quarter turn: 100 becomes 90, 44 becomes 0, and 320
        // wraps to 0.
        int normalized = degrees % 360;
        if (normalized < 0)
            normalized += 360;

        return normalized switch
        {
            < 45 => 0,
            < 135 => 90,
            < 225 => 180,
            < 315 => 270,
            _ => 0
        };
    }
}
