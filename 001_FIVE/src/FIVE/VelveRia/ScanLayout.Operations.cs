/*
 * Stores and resolves per-plate scan metadata, either as inline values keyed by well, row, column
 * or whole plate, or by looking rows up in an external delimited plate-map file. Loading and
 * saving go through one JSON document per scan folder; loading fills in null collections so later
 * code can dereference them, and saving upgrades the schema and replaces the file through a
 * temporary copy. Value lookups turn a well label such as "A03" into the key each column's scope
 * needs, using the shared label parsers and normalizers near the end. External lookups re-read the
 * plate map on every call, so batch callers should use ResolveValuesForWells, which filters by
 * plate once and then matches each well in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FIVE.VelveRia
{
    public sealed partial class ScanLayout
    {
        /// <summary>
        /// Describes where an external plate map lives and which header names hold plate, well, row
        /// and column values; ResolveExternalRows compares these names with the file header
        /// case-insensitively, and a blank name switches that filter off.
        /// </summary>
        public sealed class ExternalReference
        {
            [JsonPropertyName("file_path")]
            public string FilePath { get; set; } = "";

            [JsonPropertyName("format")]
            public string Format { get; set; } = "tab";

            [JsonPropertyName("plate_column")]
            public string PlateColumn { get; set; } = "Plate";

            [JsonPropertyName("well_column")]
            public string WellColumn { get; set; } = "Well";

            [JsonPropertyName("row_column")]
            public string RowColumn { get; set; } = "Row";

            [JsonPropertyName("column_column")]
            public string ColumnColumn { get; set; } = "Column";

            [JsonPropertyName("class_column")]
            public string ClassColumn { get; set; } = "Name";

            [JsonPropertyName("grouping_columns")]
            public List<string> GroupingColumns { get; set; } = new();

            /// <summary>
            /// Plate IDs whose rows are kept; when this has no non-blank entry, ResolveExternalRows
            /// falls back to the layout's own PlateId.
            /// </summary>
            [JsonPropertyName("plates")]
            public List<string> Plates { get; set; } = new();
        }

        // ---------- External plate-map reference ----------

        /// <summary>
        /// Loads a delimited plate-map file.
        /// The returned columns are the trimmed header names; every non-blank row
        /// below the header becomes one row keyed by those names.
        /// </summary>
        public static ExternalPlateMapLoadResult LoadExternalPlateMap(string filePath)
        {
            // Blank and missing paths are reported as messages rather than thrown, so callers only
            // need to check the result.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return new ExternalPlateMapLoadResult(null, "Choose a plate-map file first.");
            }
            if (!File.Exists(filePath))
            {
                return new ExternalPlateMapLoadResult(null, $"Plate-map file was not found: {filePath}");
            }

            try
            {
                // Blank lines are dropped before header detection, so every index below refers to
                // this filtered array rather than to file line numbers.
                string[] rawLines = File.ReadAllLines(filePath)
                    .Where(static line => !string.IsNullOrWhiteSpace(line))
                    .ToArray();
                if (rawLines.Length == 0)
                {
                    return new ExternalPlateMapLoadResult(null, "The plate-map file is empty.");
                }

                // Lines above the detected header, such as titles or notes, are skipped and never
                // become rows.
                int headerIndex = FindPlateMapHeaderLine(rawLines);
                // The delimiter is detected from the header line alone and then applied to every
                // data line below it.
                char delimiter = DetectDelimiter(rawLines[headerIndex]);
                List<string> columns = ParseDelimitedLine(rawLines[headerIndex], delimiter)
                    .Select(static header => header.Trim())
                    .ToList();
                // Blank names are rejected because rows are keyed by header name and a blank key
                // could not be requested by any reference column.
                if (columns.Count == 0 || columns.Any(string.IsNullOrWhiteSpace))
                {
                    return new ExternalPlateMapLoadResult(null, "The plate-map header contains a blank column name.");
                }
                // Rows use a case-insensitive dictionary, so "Well" and "WELL" would write to the
                // same key; duplicates are therefore rejected with the same comparison.
                string? duplicateHeader = columns
                    .GroupBy(static header => header, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault(static group => group.Count() > 1)?.Key;
                if (duplicateHeader != null)
                {
                    return new ExternalPlateMapLoadResult(null, $"The plate-map header repeats \"{duplicateHeader}\".");
                }

                var rows = new List<IReadOnlyDictionary<string, string>>();
                for (int i = headerIndex + 1; i < rawLines.Length; i++)
                {
                    List<string> values = ParseDelimitedLine(rawLines[i], delimiter);
                    // A line made only of delimiters, such as ",,,", parses to all-blank fields
                    // and is skipped like a blank line.
                    if (values.All(string.IsNullOrWhiteSpace))
                    {
                        continue;
                    }

                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int column = 0; column < columns.Count; column++)
                    {
                        // Short lines are padded and extra fields are dropped: with header
                        // "Plate,Well,Name", the line "P1,A1" gives Name = "" and "P1,A1,CN,x"
                        // ignores "x".
                        row[columns[column]] = column < values.Count ? values[column].Trim() : "";
                    }
                    rows.Add(row);
                }

                return new ExternalPlateMapLoadResult(
                    new ExternalPlateMap(columns, rows, delimiter),
                    "");
            }
            catch (Exception ex)
            {
                // Any read or parse failure becomes a message carrying the exception text, with no
                // map.
                return new ExternalPlateMapLoadResult(null, $"Could not read the plate map: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the external plate-map rows matching the configured plate/well filter.
        /// Empty result means the file could not be read or no rows matched the filter.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<string, string>> ResolveExternalRows(string? wellLabel = null)
        {
            // Inline layouts and references without a file path have nothing to read, so the
            // result is an empty list.
            if (!IsExternal || Reference == null)
            {
                return Array.Empty<IReadOnlyDictionary<string, string>>();
            }

            // The file is read again on every call; nothing is cached between calls.
            ExternalPlateMapLoadResult load = LoadExternalPlateMap(Reference.FilePath);
            if (!load.IsSuccess || load.Map == null)
            {
                return Array.Empty<IReadOnlyDictionary<string, string>>();
            }

            // Each flag is true only when the reference names a column that actually appears in
            // the header, which decides below which filters can apply.
            bool hasPlateColumn = !string.IsNullOrWhiteSpace(Reference.PlateColumn)
                && load.Map.Columns.Contains(Reference.PlateColumn, StringComparer.OrdinalIgnoreCase);
            bool hasWellColumn = !string.IsNullOrWhiteSpace(Reference.WellColumn)
                && load.Map.Columns.Contains(Reference.WellColumn, StringComparer.OrdinalIgnoreCase);
            bool hasRowColumn = !string.IsNullOrWhiteSpace(Reference.RowColumn)
                && load.Map.Columns.Contains(Reference.RowColumn, StringComparer.OrdinalIgnoreCase);
            bool hasColumnColumn = !string.IsNullOrWhiteSpace(Reference.ColumnColumn)
                && load.Map.Columns.Contains(Reference.ColumnColumn, StringComparer.OrdinalIgnoreCase);

            IReadOnlyList<string> plateIds = (Reference.Plates ?? new List<string>())
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .ToList();
            // With no explicit plate list, the layout's own PlateId filters the rows; when both
            // are blank, every row in the file is kept.
            if (plateIds.Count == 0 && !string.IsNullOrWhiteSpace(PlateId))
            {
                plateIds = new[] { PlateId! };
            }

            IEnumerable<IReadOnlyDictionary<string, string>> filtered = load.Map.Rows;
            // Without a plate column in the file the plate list is ignored rather than removing
            // every row.
            if (plateIds.Count > 0 && hasPlateColumn)
            {
                filtered = filtered.Where(row =>
                    row.TryGetValue(Reference.PlateColumn, out string? value)
                    && plateIds.Contains(value, StringComparer.OrdinalIgnoreCase));
            }

            // Well matching prefers a single well column, then row plus column, then column alone,
            // then row alone; ExternalRowMatchesWell keeps the same order. If none of these
            // columns exist, the label does not narrow the rows at all.
            if (!string.IsNullOrWhiteSpace(wellLabel))
            {
                if (hasWellColumn)
                {
                    // Both sides are normalized, so a label "b07" matches a cell "B7" or "B07"
                    // because each becomes "B7".
                    string normalizedWell = NormalizeWellKey(wellLabel);
                    filtered = filtered.Where(row =>
                        row.TryGetValue(Reference.WellColumn, out string? value)
                        && string.Equals(NormalizeWellKey(value), normalizedWell, StringComparison.OrdinalIgnoreCase));
                }
                else if (hasRowColumn && hasColumnColumn)
                {
                    // For label "C05" the row key is "C" and the column key is "5"; the cell "05"
                    // also normalizes to "5", so zero padding in the file does not matter.
                    string rowKey = RowLetterOf(wellLabel);
                    string columnKey = ColumnNumberOf(wellLabel).ToString();
                    filtered = filtered.Where(row =>
                        row.TryGetValue(Reference.RowColumn, out string? rowValue)
                        && row.TryGetValue(Reference.ColumnColumn, out string? columnValue)
                        && string.Equals(rowValue?.Trim(), rowKey, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(NormalizeColumnKey(columnValue), columnKey, StringComparison.Ordinal));
                }
                else if (hasColumnColumn)
                {
                    string columnKey = ColumnNumberOf(wellLabel).ToString();
                    filtered = filtered.Where(row =>
                        row.TryGetValue(Reference.ColumnColumn, out string? value)
                        && string.Equals(NormalizeColumnKey(value), columnKey, StringComparison.Ordinal));
                }
                else if (hasRowColumn)
                {
                    string rowKey = RowLetterOf(wellLabel);
                    filtered = filtered.Where(row =>
                        row.TryGetValue(Reference.RowColumn, out string? value)
                        && string.Equals(value?.Trim(), rowKey, StringComparison.OrdinalIgnoreCase));
                }
            }

            // The deferred filters run here, once, producing a list the caller can index and
            // count.
            return filtered.ToList();
        }

        // ---------- Persistence ----------

        public static string PathFor(string scanFolder)
        {
            // The layout file always sits directly inside the scan folder under the fixed
            // FileName.
            return Path.Combine(scanFolder, FileName);
        }

        public static bool Exists(string scanFolder)
        {
            // A blank folder returns false instead of building a path from it.
            return !string.IsNullOrWhiteSpace(scanFolder) && File.Exists(PathFor(scanFolder));
        }

        /// <summary>
        /// Distinguishes a missing file (Missing, with an empty message) from one that exists but
        /// cannot be used (Invalid, with a reason), so callers can offer to create a layout only in
        /// the first case.
        /// </summary>
        public static ScanLayoutLoadResult LoadWithDiagnostics(string scanFolder)
        {
            if (string.IsNullOrWhiteSpace(scanFolder))
            {
                return new ScanLayoutLoadResult(
                    ScanLayoutLoadStatus.Invalid,
                    null,
                    "The scan folder path is blank.");
            }

            string path = PathFor(scanFolder);
            if (!File.Exists(path))
            {
                return new ScanLayoutLoadResult(
                    ScanLayoutLoadStatus.Missing,
                    null,
                    "");
            }

            try
            {
                string json = File.ReadAllText(path);
                // The shared options are used so that the same property names and ignore rules
                // apply here and in Save.
                var layout = JsonSerializer.Deserialize<ScanLayout>(json, SerializerOptions);
                if (layout == null)
                {
                    return new ScanLayoutLoadResult(
                        ScanLayoutLoadStatus.Invalid,
                        null,
                        $"{FileName} contains no layout document.");
                }
                // Both the current and the older schema names are accepted, compared
                // case-insensitively; the stored SchemaVersion is kept as read until Save rewrites
                // it.
                if (!string.Equals(layout.SchemaVersion, CurrentSchemaVersion, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(layout.SchemaVersion, LegacySchemaVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return new ScanLayoutLoadResult(
                        ScanLayoutLoadStatus.Invalid,
                        null,
                        $"Unsupported {FileName} schema \"{layout.SchemaVersion}\".");
                }
                // JSON may carry explicit nulls for these collections; replacing them with empty
                // ones lets GetValue, SetValue and the resolvers dereference them freely.
                layout.Columns ??= new List<string>();
                layout.GroupingColumns ??= new List<string>();
                layout.Wells ??= new Dictionary<string, Dictionary<string, string>>();
                // A layout always ends up with at least one metadata column, the default one, so a
                // document with an empty column list still shows something.
                if (layout.Columns.Count == 0)
                {
                    layout.Columns.Add(DefaultColumnName);
                }

                // The nested reference lists get the same null repair, since DeepClone and the
                // resolvers read them.
                if (layout.Reference != null)
                {
                    layout.Reference.GroupingColumns ??= new List<string>();
                    layout.Reference.Plates ??= new List<string>();
                }
                return new ScanLayoutLoadResult(
                    ScanLayoutLoadStatus.Loaded,
                    layout,
                    "");
            }
            catch (Exception ex)
            {
                return new ScanLayoutLoadResult(
                    ScanLayoutLoadStatus.Invalid,
                    null,
                    $"{FileName} could not be loaded: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the loaded layout, or null when it is missing or invalid.
        /// </summary>
        public static ScanLayout? TryLoad(string scanFolder)
            => LoadWithDiagnostics(scanFolder).Layout;

        /// <summary>
        /// Saving changes this object as well as the file: PlatePath becomes the target folder,
        /// UpdatedAt gets a round-trip ("o") timestamp and the schema is set to the current
        /// version. Write and move exceptions are not caught and reach the caller.
        /// </summary>
        public void Save(string scanFolder)
        {
            PlatePath = scanFolder;
            UpdatedAt = DateTimeOffset.Now.ToString("o");
            SchemaVersion = CurrentSchemaVersion;
            // Mirrors the load rule so a saved document never has an empty column list.
            if (Columns == null || Columns.Count == 0)
            {
                Columns = new List<string> { DefaultColumnName };
            }

            string path = PathFor(scanFolder);
            // Unique temp names prevent concurrent rewrites from trampling each other.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Serializing happens before any file is touched, so a serialization error leaves the
            // existing layout file unchanged.
            string json = JsonSerializer.Serialize(this, SerializerOptions);
            try
            {
                // The full document is written to the temporary file first and then moved over the
                // target, so a failed write never leaves a half-written layout at the real path.
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone and nothing is deleted; it
                // only remains here when the write or move failed.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // Best-effort cleanup; the previously saved layout remains in place.
                }
            }
        }

        /// <summary>
        /// Creates an independent copy so edits to the copy cannot change this layout.
        /// </summary>
        public ScanLayout DeepClone()
        {
            // Every list and dictionary, including each inner well dictionary and the reference
            // lists, is rebuilt; only the immutable strings are shared. Null collections in this
            // layout become empty ones in the clone, except ColumnScopes and Reference, which stay
            // null.
            var clone = new ScanLayout
            {
                SchemaVersion = SchemaVersion,
                PlateId = PlateId,
                PlatePath = PlatePath,
                Scope = Scope,
                Columns = new List<string>(Columns ?? new List<string>()),
                ColumnScopes = ColumnScopes == null
                    ? null
                    : new Dictionary<string, string>(ColumnScopes, StringComparer.OrdinalIgnoreCase),
                GroupingColumns = new List<string>(GroupingColumns ?? new List<string>()),
                Wells = (Wells ?? new Dictionary<string, Dictionary<string, string>>()).ToDictionary(
                    static entry => entry.Key,
                    static entry => new Dictionary<string, string>(entry.Value ?? new Dictionary<string, string>()),
                    StringComparer.Ordinal),
                Reference = Reference == null
                    ? null
                    : new ExternalReference
                    {
                        FilePath = Reference.FilePath,
                        Format = Reference.Format,
                        PlateColumn = Reference.PlateColumn,
                        WellColumn = Reference.WellColumn,
                        RowColumn = Reference.RowColumn,
                        ColumnColumn = Reference.ColumnColumn,
                        ClassColumn = Reference.ClassColumn,
                        GroupingColumns = new List<string>(Reference.GroupingColumns ?? new List<string>()),
                        Plates = new List<string>(Reference.Plates ?? new List<string>()),
                    },
                UpdatedAt = UpdatedAt,
            };
            return clone;
        }

        // ---------- Reading / writing values ----------

        public string GetValue(string key, string column)
        {
            // A missing key, a missing column or a stored null all read as "", so callers cannot
            // tell an unset value from an empty one.
            if (Wells.TryGetValue(key, out var row)
                && row.TryGetValue(column, out var value))
            {
                return value ?? "";
            }
            return "";
        }

        /// <summary>
        /// Resolves the metadata value for each layout column for a specific well.
        /// External layouts read from the configured plate-map file.
        /// Inline layouts apply the scope selected for each metadata type.
        /// </summary>
        public IReadOnlyDictionary<string, string> ResolveValuesForWell(string wellLabel)
        {
            // The result is keyed case-insensitively, so callers may ask for a column in any
            // letter case.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (IsExternal)
            {
                // Only the first matching row is used, even when several rows match the plate and
                // well filters.
                IReadOnlyDictionary<string, string>? row = ResolveExternalRows(wellLabel)
                    .FirstOrDefault();
                // When nothing matches, the result has no entries at all rather than a blank entry
                // per column.
                if (row == null)
                {
                    return result;
                }

                foreach (string column in Columns ?? new List<string>())
                {
                    // The row is looked up by a case-insensitive name match, so a layout column
                    // "name" reads the file's "Name" cell.
                    string? matchingKey = row.Keys.FirstOrDefault(key =>
                        string.Equals(key, column, StringComparison.OrdinalIgnoreCase));
                    result[column] = matchingKey != null && row.TryGetValue(matchingKey, out string? value)
                        ? value ?? ""
                        : "";
                }
                return result;
            }

            // Inline scans may mix well, row, column, and plate scopes, so each column
            // resolves its key from its own scope.
            string originalWellLabel = wellLabel ?? "";

            // Example: a column scoped "row" and label "C05" reads key "C", a plate-scoped column
            // reads "*", and a well-scoped column reads whichever stored key normalizes like
            // "C05".
            foreach (string column in Columns ?? new List<string>())
            {
                string scope = GetColumnScope(column);
                // Well scope goes through FindWellKey so an existing key spelled "A01" is found
                // for label "A1"; the other scopes produce their key directly.
                string? key = string.Equals(scope, ScopeWell, StringComparison.OrdinalIgnoreCase)
                    ? FindWellKey(originalWellLabel)
                    : KeyForScope(scope, originalWellLabel);
                // A blank key, as with an empty label under row scope, yields ""; a blank label
                // under column scope gives key "0", which is looked up like any other key.
                result[column] = string.IsNullOrWhiteSpace(key) ? "" : GetValue(key!, column);
            }
            return result;
        }

        /// <summary>
        /// Resolves every layout column for several wells while loading an external plate
        /// map only once.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ResolveValuesForWells(
            IEnumerable<string> wellLabels)
        {
            // Labels are deduplicated case-insensitively, keeping the first spelling seen, and
            // blank labels are dropped; a null sequence is treated as empty.
            var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(
                StringComparer.OrdinalIgnoreCase);
            var seenWellLabels = new List<string>();
            foreach (string wellLabel in wellLabels ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(wellLabel)
                    && !seenWellLabels.Contains(wellLabel, StringComparer.OrdinalIgnoreCase))
                {
                    seenWellLabels.Add(wellLabel);
                }
            }

            // Inline layouts read no file, so resolving each well on its own costs nothing extra.
            if (!IsExternal || Reference == null)
            {
                foreach (string wellLabel in seenWellLabels)
                {
                    result[wellLabel] = ResolveValuesForWell(wellLabel);
                }
                return result;
            }

            // Load the plate-filtered rows once, then match each well against them.
            IReadOnlyList<IReadOnlyDictionary<string, string>> rows = ResolveExternalRows();
            // Every parsed row carries every header name, so any one row proves a column exists;
            // when no rows survive the plate filter all three flags are false and every well gets
            // blank values.
            bool hasWellColumn = HasExternalColumn(rows, Reference.WellColumn);
            bool hasRowColumn = HasExternalColumn(rows, Reference.RowColumn);
            bool hasColumnColumn = HasExternalColumn(rows, Reference.ColumnColumn);

            foreach (string wellLabel in seenWellLabels)
            {
                // The first row that matches wins, the same choice ResolveValuesForWell makes with
                // FirstOrDefault.
                IReadOnlyDictionary<string, string>? matchingRow = null;
                foreach (IReadOnlyDictionary<string, string> row in rows)
                {
                    if (ExternalRowMatchesWell(
                        row, wellLabel, hasWellColumn, hasRowColumn, hasColumnColumn))
                    {
                        matchingRow = row;
                        break;
                    }
                }

                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Unlike the single-well call, every requested well gets an entry with every
                // column present, set to "" when no row matched.
                foreach (string column in Columns ?? new List<string>())
                {
                    values[column] = matchingRow != null
                        && matchingRow.TryGetValue(column, out string? value)
                        ? value ?? ""
                        : "";
                }
                result[wellLabel] = values;
            }
            return result;
        }

        /// <summary>
        /// Reports whether any row has the named column; false for a blank name or an empty row
        /// list.
        /// </summary>
        private static bool HasExternalColumn(
            IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
            string column)
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                return false;
            }
            foreach (IReadOnlyDictionary<string, string> row in rows)
            {
                if (row.ContainsKey(column))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies to one row the same well-matching rules that ResolveExternalRows applies as
        /// filters, using the column flags the caller computed once for the whole row set.
        /// </summary>
        private bool ExternalRowMatchesWell(
            IReadOnlyDictionary<string, string> row,
            string wellLabel,
            bool hasWellColumn,
            bool hasRowColumn,
            bool hasColumnColumn)
        {
            if (Reference == null)
            {
                return false;
            }
            // Preserve ResolveExternalRows' precedence: an explicit well column wins,
            // row+column is next, and the individual row/column fields are fallbacks.
            if (hasWellColumn)
            {
                return row.TryGetValue(Reference.WellColumn, out string? value)
                    && string.Equals(
                        NormalizeWellKey(value), NormalizeWellKey(wellLabel),
                        StringComparison.OrdinalIgnoreCase);
            }
            if (hasRowColumn && hasColumnColumn)
            {
                return row.TryGetValue(Reference.RowColumn, out string? rowValue)
                    && row.TryGetValue(Reference.ColumnColumn, out string? columnValue)
                    && string.Equals(rowValue?.Trim(), RowLetterOf(wellLabel), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(
                        NormalizeColumnKey(columnValue), ColumnNumberOf(wellLabel).ToString(),
                        StringComparison.Ordinal);
            }
            if (hasColumnColumn)
            {
                return row.TryGetValue(Reference.ColumnColumn, out string? value)
                    && string.Equals(
                        NormalizeColumnKey(value), ColumnNumberOf(wellLabel).ToString(),
                        StringComparison.Ordinal);
            }
            if (hasRowColumn)
            {
                return row.TryGetValue(Reference.RowColumn, out string? value)
                    && string.Equals(value?.Trim(), RowLetterOf(wellLabel), StringComparison.OrdinalIgnoreCase);
            }
            // With none of the three columns available, no row matches; in the single-well path
            // the same case leaves the rows unfiltered instead.
            return false;
        }

        /// <summary>
        /// Resolves the scope of a single column.
        /// Falls back to the legacy Scope property when the column has no per-column override.
        /// </summary>
        public string GetColumnScope(string column)
        {
            // A per-column override only counts when it names one of the four inline scopes;
            // anything else falls through to the layout-wide Scope.
            if (ColumnScopes != null
                && ColumnScopes.TryGetValue(column, out string? scope)
                && IsInlineScope(scope))
            {
                return scope;
            }
            // When Scope itself is not inline, as with "experiment" or "mixed", the column is
            // treated as plate-scoped.
            return IsInlineScope(Scope) ? Scope : ScopePlate;
        }

        /// <summary>
        /// True when at least two metadata columns have different inline scopes.
        /// </summary>
        [JsonIgnore]
        public bool HasMixedColumnScopes =>
            (Columns ?? new List<string>())
                .Select(GetColumnScope)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Skip(1)
                .Any();

        /// <summary>
        /// Writes one value under a key such as "A01", "B", "3" or "*"; the key's inner dictionary
        /// is created on first use.
        /// </summary>
        public void SetValue(string key, string column, string value)
        {
            if (!Wells.TryGetValue(key, out var row))
            {
                row = new Dictionary<string, string>();
                Wells[key] = row;
            }
            // An empty or null value deletes the column, so clearing a cell does not store "". The
            // key's dictionary stays in Wells even once it is empty, and FormatEntry then renders
            // it as "".
            if (string.IsNullOrEmpty(value))
            {
                row.Remove(column);
            }
            else
            {
                row[column] = value;
            }
        }

        // ---------- Derived data ----------

        /// <summary>
        /// Renders a confirmation string for the current scope plus a single well label,
        /// e.g. "A1: mlClassSimple=CN, mock=5". Without a well label every stored entry is listed.
        /// </summary>
        public string ToDisplaySummary(string? wellLabel = null)
        {
            // External layouts describe the first matching row instead of stored entries.
            if (IsExternal)
            {
                IReadOnlyList<IReadOnlyDictionary<string, string>> rows = ResolveExternalRows(wellLabel);
                if (rows.Count == 0)
                {
                    // With no matching rows, a request for one well gives "" while the general
                    // summary still names the referenced file.
                    return string.IsNullOrWhiteSpace(wellLabel)
                        ? $"→ external plate map: {Reference!.FilePath}"
                        : "";
                }

                // Only the first row's non-blank values are shown, in layout column order, and a
                // count suffix notes extra matches: two matching rows with Name=CN give "Name=CN
                // (2 matching rows)".
                var firstValues = (Columns ?? new List<string>())
                    .Select(column => new
                    {
                        column,
                        value = rows[0].TryGetValue(column, out string? value) ? value : "",
                    })
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.value))
                    .Select(pair => $"{pair.column}={pair.value}");
                string valuesText = string.Join(", ", firstValues);
                string countText = rows.Count > 1 ? $" ({rows.Count} matching rows)" : "";
                // A well-specific request with values gets just the values; otherwise the file
                // path comes first, on its own line when values follow.
                if (!string.IsNullOrEmpty(valuesText) && !string.IsNullOrWhiteSpace(wellLabel))
                {
                    return $"{valuesText}{countText}";
                }
                return string.IsNullOrEmpty(valuesText)
                    ? $"→ external plate map: {Reference!.FilePath}{countText}"
                    : $"→ external plate map: {Reference!.FilePath}\n{valuesText}{countText}";
            }

            if (!string.IsNullOrWhiteSpace(wellLabel))
            {
                // With mixed scopes each column is looked up under its own scope's key, and the
                // pairs are joined without a key prefix since they may come from different keys.
                if (HasMixedColumnScopes)
                {
                    return string.Join(", ",
                        (Columns ?? new List<string>())
                            .Select(column => new
                            {
                                column,
                                value = GetValue(
                                    KeyForScope(GetColumnScope(column), wellLabel),
                                    column),
                            })
                            .Where(pair => !string.IsNullOrEmpty(pair.value))
                            .Select(pair => $"{pair.column}={pair.value}"));
                }

                // With a single scope, one stored entry is shown; Scope values outside the four
                // cases give a blank key and therefore "".
                string? key = Scope switch
                {
                    ScopeWell => FindWellKey(wellLabel),
                    ScopeRow => RowLetterOf(wellLabel),
                    ScopeColumn => ColumnNumberOf(wellLabel).ToString(),
                    ScopePlate => PlateScopeKey,
                    _ => "",
                };

                if (!string.IsNullOrWhiteSpace(key))
                {
                    Dictionary<string, string>? values;
                    // A key with no stored entry gives "" rather than an error.
                    if (Wells.TryGetValue(key!, out values))
                    {
                        return FormatEntry(key!, values);
                    }
                    return "";
                }
                return "";
            }

            if (Wells.Count == 0)
            {
                return "";
            }

            // Without a well label every stored entry is listed, one per line, and entries with no
            // non-empty values are left out.
            var parts = new List<string>();
            foreach (var kvp in Wells)
            {
                var formatted = FormatEntry(kvp.Key, kvp.Value);
                if (!string.IsNullOrEmpty(formatted))
                {
                    parts.Add(formatted);
                }
            }
            return string.Join("\n", parts);
        }

        // ---------- Well-label parsing ----------

        /// <summary>Extracts the row letter ("A") from a label like "A03".</summary>
        public static string RowLetterOf(string? wellLabel)
        {
            // Blank labels give "" rather than throwing.
            if (string.IsNullOrWhiteSpace(wellLabel))
                return "";
            string trimmed = wellLabel!.Trim();
            // Only the leading letters count: " aa12" gives "AA", while "3A" gives "" because it
            // starts with a digit.
            string letters = new string(trimmed.TakeWhile(char.IsLetter).ToArray());
            return letters.ToUpperInvariant();
        }

        /// <summary>Extracts the integer column index from a label like "A03" (3).</summary>
        public static int ColumnNumberOf(string? wellLabel)
        {
            // A blank label gives column 0, which the key helpers turn into the key "0".
            if (string.IsNullOrWhiteSpace(wellLabel))
                return 0;
            string trimmed = wellLabel!.Trim();
            // Leading non-digits are skipped and the first run of digits is read, so "A03" gives 3
            // and "AB" gives 0; a run too long for an int also gives 0.
            string digits = new string(trimmed.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out int value) ? value : 0;
        }

        /// <summary>
        /// Returns the stored key spelling that normalizes like the label, so "A1" finds an entry
        /// saved as "A01"; otherwise it returns the label itself. Each call scans every key in
        /// Wells.
        /// </summary>
        private string? FindWellKey(string wellLabel)
        {
            var normalized = NormalizeWellKey(wellLabel);
            return Wells.Keys.FirstOrDefault(key =>
                string.Equals(NormalizeWellKey(key), normalized, StringComparison.OrdinalIgnoreCase))
                ?? wellLabel;
        }

        /// <summary>
        /// Formats one stored entry as "key: col=value, ..." in layout column order, skipping empty
        /// values: key "B" with mlClassSimple=CN gives "B: mlClassSimple=CN".
        /// </summary>
        private string? FormatEntry(string key, Dictionary<string, string>? values)
        {
            if (values == null)
            {
                return "";
            }
            var pairs = Columns
                .Select(column => new
                {
                    column,
                    value = values.TryGetValue(column, out string? value) ? value : "",
                })
                .Where(pair => !string.IsNullOrEmpty(pair.value))
                .Select(pair => $"{pair.column}={pair.value}");
            string joined = string.Join(", ", pairs);
            // An entry with no non-empty values yields "" so callers can drop it.
            if (string.IsNullOrEmpty(joined))
            {
                return "";
            }
            // Plate-wide values are shown without the "*" prefix.
            return key == PlateScopeKey ? joined : $"{key}: {joined}";
        }

        // ---------- Scope key resolution helpers ----------

        private static string NormalizeWellKey(string? value)
        {
            // Labels with both a row and a positive column collapse to letters plus an unpadded
            // number, so "A03", "a3" and " A3 " all become "A3".
            string trimmed = (value ?? "").Trim();
            string row = RowLetterOf(trimmed);
            int column = ColumnNumberOf(trimmed);
            // Other text, such as "*" or "A0", is kept with spaces removed and upper-cased so it
            // can still be compared.
            return row.Length > 0 && column > 0
                ? $"{row}{column}"
                : trimmed.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        }

        private static string NormalizeColumnKey(string? value)
        {
            // The first run of digits is the column number; labels without one
            // are kept as trimmed text.
            string trimmed = (value ?? "").Trim();
            string digits = new string(trimmed.SkipWhile(static c => !char.IsDigit(c))
                .TakeWhile(char.IsDigit)
                .ToArray());
            // Example: "03" and "Col 12" become "3" and "12", while "x" stays "x" because it has
            // no digits.
            return int.TryParse(digits, out int column) ? column.ToString() : trimmed;
        }

        /// <summary>
        /// Returns the lookup key a well label resolves to for the given scope.
        /// Returns "" when scope is empty or unknown.
        /// </summary>
        public static string KeyForScope(string? scope, string wellLabel)
        {
            // The scope is trimmed and lower-cased before matching, and all four constants are
            // lower-case, so scope names match in any letter case and with surrounding spaces.
            switch ((scope ?? "").Trim().ToLowerInvariant())
            {
                case ScopeWell:
                    return NormalizeWellKey(wellLabel);
                case ScopeRow:
                    return RowLetterOf(wellLabel);
                case ScopeColumn:
                    // A label without digits gives key "0".
                    return ColumnNumberOf(wellLabel).ToString();
                case ScopePlate:
                    return PlateScopeKey;
                default:
                    return "";
            }
        }

        /// <summary>
        /// "mixed" and "experiment" are not inline, so GetColumnScope never returns them.
        /// </summary>
        public static bool IsInlineScope(string? scope)
        {
            return string.Equals(scope, ScopeWell, StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, ScopeRow, StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, ScopeColumn, StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, ScopePlate, StringComparison.OrdinalIgnoreCase);
        }

        // ---------- File-format detection ----------

        private static char DetectDelimiter(string header)
        {
            // Each candidate character is counted in the header line alone.
            int tabCount = header.Count(character => character == '\t');
            int commaCount = header.Count(character => character == ',');
            int semicolonCount = header.Count(character => character == ';');
            // Ties favour tab, then comma; a line with none of the three characters therefore
            // resolves to tab.
            if (tabCount >= commaCount && tabCount >= semicolonCount)
            {
                return '\t';
            }
            // Example: "Plate,Well;Name" has one comma and one semicolon, and the tie picks ','.
            return commaCount >= semicolonCount ? ',' : ';';
        }

        /// <summary>
        /// Finds the header by scoring every line on how many of its fields are recognized plate,
        /// well, row or column names; a strictly higher score is needed to replace the earlier
        /// line, so the first of equally scored lines wins.
        /// </summary>
        private static int FindPlateMapHeaderLine(IReadOnlyList<string> lines)
        {
            int bestLine = 0;
            int bestScore = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                // Each line is split with its own detected delimiter, since the header may be
                // preceded by lines formatted differently.
                char delimiter = DetectDelimiter(lines[i]);
                List<string> fields = ParseDelimitedLine(lines[i], delimiter);
                if (fields.Count < 2)
                {
                    continue;
                }
                // Only letters and digits are compared, lower-cased, so "Well ID", "well_id" and
                // "WellID" all count as "wellid".
                int score = fields.Count(static field =>
                {
                    var normalized = new StringBuilder(field.Length);
                    foreach (char character in field)
                    {
                        if (char.IsLetterOrDigit(character))
                        {
                            normalized.Append(char.ToLowerInvariant(character));
                        }
                    }
                    return normalized.ToString() is ScopePlate or "rowid" or "plateid"
                        or "wellrow" or ScopeWell or "wellid"
                        or ScopeColumn or "wellproper" or "wellcolumn"
                        or "welllabel" or ScopeRow or "col";
                });
                if (score > bestScore)
                {
                    bestScore = score;
                    bestLine = i;
                }
            }
            // When no line has a recognized name the first line is used as the header.
            return bestScore > 0 ? bestLine : 0;
        }

        /// <summary>
        /// Splits one line on the delimiter, treating quoted text as a single field; the number of
        /// fields is always the number of unquoted delimiters plus one.
        /// </summary>
        private static List<string> ParseDelimitedLine(string text, char delimiter)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            foreach (char character in text)
            {
                // Quote characters are removed and only toggle quoting, so a doubled quote inside
                // a field disappears instead of producing a literal quote.
                if (character == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                if (character == delimiter && !inQuotes)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(character);
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing delimiter gives a trailing empty field.
            result.Add(current.ToString());
            return result;
        }
    }
}
