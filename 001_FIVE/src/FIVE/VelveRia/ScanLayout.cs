using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FIVE.VelveRia
{
    /// <summary>
    /// Named scan-layout metadata carried by each scan folder.
    ///
    /// Lookup keys stored in Wells can use these patterns:
    ///   - plate region: "*"
    ///   - row: "A", "B", etc.
    ///   - column: "1", "2", etc.
    ///   - well: "A01", "B02", etc.
    /// </summary>
    public sealed partial class ScanLayout
    {
        /// <summary>
        /// Fixed file name inside each scan folder; PathFor, Exists and Save all build the path
        /// from it, so renaming it hides layouts already saved.
        /// </summary>
        public const string FileName = "FIV_ScanLayout.json";
        /// <summary>
        /// Save always writes this version. Loading accepts only this value or the legacy one,
        /// compared case-insensitively.
        /// </summary>
        public const string CurrentSchemaVersion = "fiv.scan_layout.v2";
        public const string LegacySchemaVersion = "fiv.scan_layout.v1";
        public const string DefaultColumnName = "mlClassSimple";

        // Metadata scopes (per-well inline scans):
        //   "well"   — one value per well (default)
        //   "row"    — one value per row letter (A, B, C…)
        //   "column" — one value per 1-based column (1, 2…)
        //   "plate"  — one value for the whole plate (stored under "*")
        //   "mixed"  — synthetic overview value when columns have different inline scopes
        //   "experiment" — resolved from an external plate map row
        public const string ScopeWell = "well";
        public const string ScopeRow = "row";
        public const string ScopeColumn = "column";
        public const string ScopePlate = "plate";
        public const string ScopeMixed = "mixed";
        public const string ScopeExperiment = "experiment";
        /// <summary>
        /// Wells key that holds plate-scope values. FormatEntry prints values under this key
        /// without a key prefix.
        /// </summary>
        public const string PlateScopeKey = "*";

        /// <summary>
        /// WhenWritingNull on ColumnScopes and Reference overrides Never, so those two are left out
        /// of the file when null while every other property is always written.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };

        /// <summary>
        /// Per-column scope overrides. GetColumnScope ignores entries that are not inline scopes
        /// and falls back to Scope.
        /// </summary>
        [JsonPropertyName("column_scopes")][JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string>? ColumnScopes { get; set; }

        // Optional external plate-map metadata. When present, values are resolved
        // from the referenced file instead of requiring every well to duplicate the
        // same metadata inside FIV_ScanLayout.json.
        [JsonPropertyName("reference")][JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
        public ExternalReference? Reference { get; set; }

        /// <summary>
        /// True only when a non-blank file path is set. An empty Reference object still counts as
        /// inline.
        /// </summary>
        [JsonIgnore]
        public bool IsExternal =>
            Reference != null
            && !string.IsNullOrWhiteSpace(Reference.FilePath);

        [JsonPropertyName("schema_version")]
        public string SchemaVersion { get; set; } = CurrentSchemaVersion;

        [JsonPropertyName("plate_id")]
        public string PlateId { get; set; } = "";

        [JsonPropertyName("plate_path")]
        public string PlatePath { get; set; } = "";

        /// <summary>
        /// Fallback scope for columns without a valid override. A non-inline value here resolves as
        /// plate scope in GetColumnScope.
        /// </summary>
        [JsonPropertyName("scope")]
        public string Scope { get; set; } = ScopeWell;

        /// <summary>
        /// Column names read from each well entry. Load and Save never leave this empty; they add
        /// DefaultColumnName instead.
        /// </summary>
        [JsonPropertyName("columns")]
        public List<string> Columns { get; set; } = new List<string> { DefaultColumnName };

        [JsonPropertyName("grouping_columns")]
        public List<string> GroupingColumns { get; set; } = new List<string>();

        /// <summary>
        /// Outer keys follow the scope patterns above. Inner maps go from column name to value, and
        /// SetValue removes a column instead of storing an empty value.
        /// </summary>
        [JsonPropertyName("wells")]
        public Dictionary<string, Dictionary<string, string>> Wells { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        [JsonPropertyName("updated_at")]
        public string UpdatedAt { get; set; } = "";
    }
}
