/*
 * Defines the JSON shape of an analysis manifest, plus a record that reports where an executable
 * was found. FiveAnalysisManifest is the root object. It nests selected analyses, channels,
 * plate/well field entries and segmentation settings, and each member maps to a snake_case key
 * through JsonPropertyName. Every string and collection defaults to an empty value, so a key that
 * is missing from the JSON leaves "" or an empty list rather than null.
 * SelectedAnalysisManifestItem also holds an in-memory INCELL_Folder that is never serialized, and
 * WithoutParent returns a copy without it.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// Pairs the resolved executable path with the list of candidate paths that were examined to find
/// it.
/// </summary>
internal sealed record ApresExecutableResolution(
    string ExecutablePath,
    IReadOnlyList<string> CheckedPaths
);

internal sealed class FiveAnalysisManifest
{
    [JsonPropertyName("manifest_version")]
    public string ManifestVersion { get; init; } = "";

    [JsonPropertyName("source_application")]
    public string SourceApplication { get; init; } = "";

    [JsonPropertyName("source_version")]
    public string SourceVersion { get; init; } = "";

    [JsonPropertyName("project_id")]
    public string ProjectId { get; init; } = "";

    [JsonPropertyName("analysis_id")]
    public string AnalysisId { get; init; } = "";

    [JsonPropertyName("dataset_name")]
    public string DatasetName { get; init; } = "";

    [JsonPropertyName("suggested_output_folder")]
    public string SuggestedOutputFolder { get; init; } = "";

    [JsonPropertyName("selected_analyses")]
    public IReadOnlyList<SelectedAnalysisManifestItem> SelectedAnalyses { get; init; } =
        Array.Empty<SelectedAnalysisManifestItem>();

    [JsonPropertyName("channels")]
    public IReadOnlyList<ChannelManifestItem> Channels { get; init; } =
        Array.Empty<ChannelManifestItem>();

    /// <summary>
    /// Because the element type is object, System.Text.Json writes each element by its runtime
    /// type, such as a PlateWellFieldManifestItem. On reading, the elements come back as
    /// JsonElement values, not typed items.
    /// </summary>
    [JsonPropertyName("plate_well_fields")]
    public IReadOnlyList<object> PlateWellFields { get; init; } = Array.Empty<object>();

    [JsonPropertyName("segmentation_settings")]
    public IReadOnlyList<SegmentationSettingsManifestItem> SegmentationSettings { get; init; } =
        Array.Empty<SegmentationSettingsManifestItem>();
}

internal sealed class PlateWellFieldManifestItem
{
    [JsonPropertyName("plate_id")]
    public string PlateId { get; init; } = "";

    [JsonPropertyName("scope")]
    public string Scope { get; init; } = "";

    [JsonPropertyName("columns")]
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    [JsonPropertyName("grouping_columns")]
    public IReadOnlyList<string> GroupingColumns { get; init; } = Array.Empty<string>();

    [JsonPropertyName("rows")]
    public IReadOnlyList<Dictionary<string, string>> Rows { get; init; } =
        Array.Empty<Dictionary<string, string>>();

    /// <summary>
    /// This member and Reference are left out of the written JSON when they are null, so a reader
    /// must treat a missing key as "not present".
    /// </summary>
    [JsonPropertyName("column_scopes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? ColumnScopes { get; init; }

    [JsonPropertyName("reference")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlateWellReferenceManifestItem? Reference { get; init; }
}

internal sealed class PlateWellReferenceManifestItem
{
    [JsonPropertyName("file_path")]
    public string FilePath { get; init; } = "";

    [JsonPropertyName("format")]
    public string Format { get; init; } = "";

    [JsonPropertyName("plate_column")]
    public string PlateColumn { get; init; } = "";

    [JsonPropertyName("well_column")]
    public string WellColumn { get; init; } = "";

    [JsonPropertyName("row_column")]
    public string RowColumn { get; init; } = "";

    [JsonPropertyName("column_column")]
    public string ColumnColumn { get; init; } = "";

    [JsonPropertyName("class_column")]
    public string ClassColumn { get; init; } = "";

    [JsonPropertyName("grouping_columns")]
    public IReadOnlyList<string> GroupingColumns { get; init; } = Array.Empty<string>();

    [JsonPropertyName("plates")]
    public IReadOnlyList<string> Plates { get; init; } = Array.Empty<string>();
}

internal sealed class SelectedAnalysisManifestItem
{
    /// <summary>
    /// Holds a runtime link to the source folder and is excluded from JSON, so it is null on any
    /// item read back from a manifest.
    /// </summary>
    [JsonIgnore]
    public INCELL_Folder? ParentFolder { get; init; }

    [JsonPropertyName("analysis_type")]
    public string AnalysisType { get; init; } = "";

    [JsonPropertyName("project_id")]
    public string ProjectId { get; init; } = "";

    [JsonPropertyName("analysis_id")]
    public string AnalysisId { get; init; } = "";

    [JsonPropertyName("scan_id")]
    public string ScanId { get; init; } = "";

    [JsonPropertyName("plate_id")]
    public string PlateId { get; init; } = "";

    [JsonPropertyName("plate_path")]
    public string PlatePath { get; init; } = "";

    [JsonPropertyName("analysis_folder")]
    public string AnalysisFolder { get; init; } = "";

    [JsonPropertyName("feature_table_paths")]
    public IReadOnlyList<string> FeatureTablePaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Copies every serialized property but leaves ParentFolder null. FeatureTablePaths is the same
    /// list instance, not a copy. Any property added to this class must also be added here, or the
    /// copy silently drops it.
    /// </summary>
    public SelectedAnalysisManifestItem WithoutParent()
    {
        return new SelectedAnalysisManifestItem
        {
            AnalysisType = AnalysisType,
            ProjectId = ProjectId,
            AnalysisId = AnalysisId,
            ScanId = ScanId,
            PlateId = PlateId,
            PlatePath = PlatePath,
            AnalysisFolder = AnalysisFolder,
            FeatureTablePaths = FeatureTablePaths,
        };
    }
}

internal sealed class ChannelManifestItem
{
    /// <summary>
    /// Has no initializer, so when the "index" key is missing the value reads as 0.
    /// </summary>
    [JsonPropertyName("index")]
    public int Index { get; init; }

    [JsonPropertyName("wavelength")]
    public string Wavelength { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("abbreviation")]
    public string Abbreviation { get; init; } = "";

    [JsonPropertyName("role")]
    public string Role { get; init; } = "";
}

internal sealed class SegmentationSettingsManifestItem
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    /// <summary>
    /// Only this default dictionary compares keys without regard to case. A Values set by an
    /// initializer or built during deserialization keeps its own comparer, so lookups on it may be
    /// case-sensitive.
    /// </summary>
    [JsonPropertyName("values")]
    public IReadOnlyDictionary<string, string> Values { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
