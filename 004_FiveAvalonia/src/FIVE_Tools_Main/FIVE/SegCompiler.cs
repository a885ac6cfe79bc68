/*
 * Merges SEG analysis tables from several folders into one tab-delimited output per result kind
 * (Cell, Agg, DI, Spots) and copies histogram files into an output folder. Compile builds one
 * SegDiscoveryCache per folder, and FindBestFile then picks, for each kind, the highest-scoring
 * file whose header passes that kind's shape test. Each compile step builds a canonical header as
 * the union of the source headers, deduplicated by normalized name. It then tries the
 * byte-projection fast path and otherwise writes row by row through a source-to-canonical column
 * map. Cell rows are also joined to raft and annotation side tables by a row key and overlaid with
 * raft calibration, scan layout and ImageCheck values, each filling only blank cells. Every header
 * comparison goes through NormalizeHeader, so "Well Label", "WELL_LABEL" and "welllabel" count as
 * the same column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using FIVE.VelveRia;
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;

namespace FIVE_Tools_Main.FIVE
{
    /// <summary>
    /// Compiles SEG analysis result files (Cell, Agg, DI, Spots) from several
    /// folders into single tab-delimited outputs and copies histogram files.
    /// </summary>
    public static class SegCompiler
    {
        /// <summary>
        /// When true, the byte-projection fast path is skipped and every
        /// compile uses the row-by-row path.
        /// </summary>
        internal static bool DisableByteFastPath;
        /// <summary>
        /// The kinds every discovered file is scored against. Histogram is scored but never picked
        /// by FindBestFile, whose shape switch returns false for it; histogram files are found by
        /// name in CopyHistogramFiles and by positive score in ValidateForCellCompilation.
        /// </summary>
        public enum SegFileKind
        {
            CellMain,
            Raft,
            Annotation,
            Agg,
            DI,
            Spots,
            Histogram,
        }

        private static readonly Dictionary<string, string> PreferredHeaderByNormalized =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["PLATE ID"] = "PLATEID",
            };

        /// <summary>
        /// Fallback raft column set, used wherever a raft header list is absent; the names are
        /// compared after NormalizeHeader like every other header.
        /// </summary>
        private static readonly string[] DefaultRaftHeaders =
        {
            "RAFTID", "CROPIMAGENAME", "CROPIMAGEFOLDER",
        };
        private static readonly string[] DefaultAnnotationHeaders =
        {
            "ANNOTATION",
        };
        /// <summary>
        /// Appended to the Cell canonical header whether or not calibration exists, so the output
        /// layout does not depend on calibration. EnrichRaftRow fills these by name, and each must
        /// normalize to the key it writes (for example "RaftID" becomes RAFTID).
        /// </summary>
        private static readonly string[] RaftEnrichmentColumns =
        {
            "RaftID", "RaftRow", "RaftCol",
            "umXOnRaft", "umYOnRaft", "umFromBorderOfRaft",
            "umXFromCenterOfRaft", "umYFromCenterOfRaft", "umFromCenterOfRaft",
        };

        /// <summary>
        /// Appended to every Cell output. FolderImageCheckEnricher addresses these columns by name,
        /// so "ImageCheck_Cell" must keep normalizing to IMAGECHECKCELL, which is also what
        /// IsScopedImageCheckHeader tests for.
        /// </summary>
        private static readonly string[] ImageCheckEnrichmentColumns =
        {
            "ImageCheck", "ImageCheckScope",
            "ImageCheck_Cell", "ImageCheck_Raft", "ImageCheck_FOV",
            "ImageCheck_Well", "ImageCheck_Row", "ImageCheck_Column",
            "ImageCheck_Plate",
        };

        /// <summary>
        /// Shared empty lookup that stands in for side data when raft or annotation columns are not
        /// part of the output; AppendCellFolder only reads from it.
        /// </summary>
        private static readonly Dictionary<string, string[]> EmptyLookup =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Member names probed by reflection, in this order, on a folder object and then on its
        /// Parent. The first one that holds an existing directory becomes the folder path.
        /// </summary>
        private static readonly string[] PathPropertyNames =
        {
            "FolderPath", "Path", "FullPath", "DirectoryPath", "AnalysisPath",
            "OutputFolder", "DestFolder", "TextFolder", "Folder", "Dir",
        };

        /// <summary>
        /// Per-folder loader of raft calibration that remembers one result per well label,
        /// including null results, so a well with no calibration is not searched for again on every
        /// row.
        /// </summary>
        private sealed class FolderRaftEnricher
        {
            private readonly List<string> _dirs;
            private readonly Dictionary<string, CalibrationRafts?> _byWell =
                new(StringComparer.OrdinalIgnoreCase);

            public bool HasCalibration { get; }
            public FolderRaftEnricher(SEG_Analysis_Folder sf)
            {
                // Search order is the parent object's FullPath, the SEG folder, its parent and its
                // grandparent. The order decides which calibration wins when several folders hold
                // one.
                _dirs = GetCalibrationSearchFolders(sf);
                // HasCalibration only says that some search folder holds a RaftCalibration*.XML
                // file; whether a given well loads is settled later in GetForWell.
                HasCalibration = _dirs.Any(HasCalibrationFile);
            }
            private static bool HasCalibrationFile(string dir)
            {
                try
                {
                    // An inaccessible or vanished directory counts as having no calibration
                    // instead of failing the compile.
                    return Directory.EnumerateFiles(dir, "RaftCalibration*.XML").Any();
                }
                catch { return false; }
            }
            /// <summary>
            /// Tries a well-specific load in each search folder in order, then falls back to a load
            /// with an empty well in each folder. For example, if "B03" loads nowhere, the first
            /// folder whose well-less load succeeds supplies the result. A null label maps to the
            /// "" key and skips straight to the fallback loop.
            /// </summary>
            public CalibrationRafts? GetForWell(string wellLabel)
            {
                string key = wellLabel ?? "";
                if (_byWell.TryGetValue(key, out CalibrationRafts? cached)) return cached;

                CalibrationRafts? result = null;
                if (!string.IsNullOrEmpty(key))
                {
                    foreach (string dir in _dirs)
                    {
                        result = TryLoad(dir, key);
                        if (result != null) break;
                    }
                }
                if (result == null)
                {
                    foreach (string dir in _dirs)
                    {
                        result = TryLoad(dir, "");
                        if (result != null) break;
                    }
                }
                // Stores misses too, so later rows with the same well reuse the null without
                // touching the disk.
                _byWell[key] = result;
                return result;
            }
            private static CalibrationRafts? TryLoad(string dir, string well)
            {
                // Any exception from the calibration loader is treated as "not found here", and
                // the search moves to the next folder.
                try { return CalibrationRafts.Load_Assumed(dir, well); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Builds eight lookups from ImageCheck point-list files, one per annotation scope. Each
        /// lookup maps a composite key to a sorted, case-insensitive set of annotation values.
        /// Enrich fills the scoped columns of a Cell row from these lookups and then picks the
        /// effective value.
        /// </summary>
        private sealed class FolderImageCheckEnricher
        {
            private readonly Dictionary<string, SortedSet<string>> _cell = new(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, SortedSet<string>> _cellPosition = new(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, SortedSet<string>> _raft = new(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, SortedSet<string>> _fov = new(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, SortedSet<string>> _well = new(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, SortedSet<string>> _row = new(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, SortedSet<string>> _column = new(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, SortedSet<string>> _plate = new(StringComparer.OrdinalIgnoreCase);

            public bool HasAnnotations => _cell.Count > 0 || _cellPosition.Count > 0 ||
                _raft.Count > 0 || _fov.Count > 0 || _well.Count > 0 ||
                _row.Count > 0 || _column.Count > 0 || _plate.Count > 0;

            public FolderImageCheckEnricher(SEG_Analysis_Folder sf)
            {
                // Files are deduplicated by full path, so a list reached through two search
                // folders, or through two spellings of one directory, is added only once and its
                // values are not doubled.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string dir in GetCalibrationSearchFolders(sf))
                {
                    IEnumerable<string> files;
                    try
                    {
                        // Only files directly in each search folder that match the point list's
                        // default save name followed by a space and any suffix are read.
                        files = Directory.EnumerateFiles(
                            dir,
                            ImageCheck_PointList.DefaultSaveName + " *." +
                            ImageCheck_PointList.DefaultExtension,
                            SearchOption.TopDirectoryOnly);
                    }
                    catch
                    {
                        // A search folder that cannot be listed is skipped and the rest are still
                        // read.
                        continue;
                    }
                    foreach (string path in files)
                    {
                        string fullPath;
                        // If the path cannot be made absolute, the raw path serves as the dedupe
                        // key.
                        try { fullPath = Path.GetFullPath(path); }
                        catch { fullPath = path; }
                        if (!seen.Add(fullPath)) continue;
                        ImageCheck_PointList? list;
                        // A list that fails to load is skipped silently; annotations from the
                        // other files still apply.
                        try { list = ImageCheck_PointList.Load(path); }
                        catch { continue; }
                        if (list?.Points == null) continue;
                        foreach (ImageCheck_Point point in list.Points) Add(point);
                    }
                }
            }

            /// <summary>
            /// Reads the row's identifiers through the canonical index and normalizes them the same
            /// way Add normalized point fields, so the lookup keys line up. An unparsable FOV
            /// becomes "0" and a missing or unparsable time point becomes "1".
            /// </summary>
            public void Enrich(string[] row, Dictionary<string, int> index)
            {
                string well = RowValue(row, index, "WELLLABEL");
                if (string.IsNullOrWhiteSpace(well)) well = RowValue(row, index, "WELL");
                string fov = NormalizeInteger(RowValue(row, index, "FOV"), 0);
                string timePoint = NormalizeTimePoint(RowValue(row, index, "TIMEPOINT"));
                string objectId = Normalize(RowValue(row, index, "OBJECTID"));
                string raftId = Normalize(RowValue(row, index, "RAFTID"));
                string wellRow = Normalize(RowValue(row, index, "ROW"));
                // When the row has no ROW or COLUMN value, these are derived from the well label
                // by the scope resolver, so row-scoped and column-scoped annotations still match.
                if (string.IsNullOrEmpty(wellRow))
                    wellRow = Normalize(ImageCheckScopeResolver.RowOf(well));
                string wellColumn = Normalize(RowValue(row, index, "COLUMN"));
                if (string.IsNullOrEmpty(wellColumn))
                    wellColumn = Normalize(
                        ImageCheckScopeResolver.ColumnOf(well));

                // The object-ID match runs before the plate-position match. Because both go
                // through FillIfEmpty, the object-ID values win when both match.
                if (!string.IsNullOrEmpty(objectId) && _cell.TryGetValue(
                    Key(well, fov, timePoint, objectId), out SortedSet<string>? cell))
                {
                    FillIfEmpty(row, index, "ImageCheck_Cell", Join(cell));
                }
                // Both coordinates must parse. They are rounded to three decimals before lookup,
                // so 100.0004 and 100.0001 both give key part "100.000".
                if (TryParseCoord(RowValue(row, index, "PLATEXUM"), out double x) &&
                    TryParseCoord(RowValue(row, index, "PLATEYUM"), out double y) &&
                    _cellPosition.TryGetValue(Key(well, fov, timePoint, Coordinate(x), Coordinate(y)), out SortedSet<string>? positioned))
                {
                    FillIfEmpty(row, index, "ImageCheck_Cell", Join(positioned));
                }
                // Raft-scoped values only apply to raft IDs of the letter-digit-letter-digit form,
                // the same test Add applies when it stores them.
                if (IsCalibratedRaftId(raftId) && _raft.TryGetValue(Key(well, timePoint, raftId), out SortedSet<string>? raft))
                    FillIfEmpty(row, index, "ImageCheck_Raft", Join(raft));
                if (_fov.TryGetValue(Key(well, fov, timePoint), out SortedSet<string>? fovScope))
                    FillIfEmpty(row, index, "ImageCheck_FOV", Join(fovScope));
                if (_well.TryGetValue(Key(well, timePoint), out SortedSet<string>? wellScope))
                    FillIfEmpty(row, index, "ImageCheck_Well", Join(wellScope));
                if (!string.IsNullOrEmpty(wellRow) && _row.TryGetValue(Key(wellRow, timePoint), out SortedSet<string>? rowScope))
                    FillIfEmpty(row, index, "ImageCheck_Row", Join(rowScope));
                if (!string.IsNullOrEmpty(wellColumn) && _column.TryGetValue(Key(wellColumn, timePoint), out SortedSet<string>? column))
                    FillIfEmpty(row, index, "ImageCheck_Column", Join(column));
                // Plate scope is keyed by time point alone, so it applies to every row at that
                // time point.
                if (_plate.TryGetValue(Key(timePoint), out SortedSet<string>? plate))
                    FillIfEmpty(row, index, "ImageCheck_Plate", Join(plate));
                // Runs after all scoped columns are filled so the effective value can fall through
                // from the finest scope to the coarsest.
                SetEffectiveImageCheck(row, index);
            }

            private void Add(ImageCheck_Point point)
            {
                // Points without annotations add nothing. The time point is floored at 1 to match
                // NormalizeTimePoint, which the row side uses.
                if (point?.Annotations == null) return;
                string well = point.Well_Label;
                string fov = point.FOV.ToString(CultureInfo.InvariantCulture);
                string timePoint = Math.Max(1, point.TimePointForExport)
                    .ToString(CultureInfo.InvariantCulture);
                string objectId = Normalize(point.ObjectIDForExport);
                string raftId = Normalize(point.RaftID);
                string wellRow = Normalize(point.Well_Row);
                string wellColumn = Normalize(point.Well_Col);
                foreach (ImageCheck_Annotation? annotation in point.Annotations)
                {
                    // Ignored annotations and empty or "-" values are dropped so they never occupy
                    // a scope.
                    if (annotation == null || annotation.Ignore) continue;
                    string value = annotation.Value?.ToString()?.Trim() ?? "";
                    if (IsEmptyImageCheckValue(value)) continue;
                    Dictionary<string, SortedSet<string>> index;
                    string key;
                    // The scope comes from the annotation's stated scope together with the point's
                    // object and raft IDs; scopes the switch does not handle are skipped.
                    switch (ImageCheckScopeResolver.Resolve(
                        annotation.Scope, objectId, raftId))
                    {
                        case ImageCheckScope.Cell:
                            // Cell scope uses the object ID unless it is missing or starts with
                            // "FIELD:". Otherwise the point is keyed by plate position, and a
                            // point without finite coordinates is dropped.
                            if (!string.IsNullOrEmpty(objectId) &&
                                !objectId.StartsWith("FIELD:", StringComparison.OrdinalIgnoreCase))
                            {
                                index = _cell;
                                key = Key(well, fov, timePoint, objectId);
                            }
                            else
                            {
                                if (!double.IsFinite(point.Plate_Xum) ||
                                    !double.IsFinite(point.Plate_Yum))
                                {
                                    continue;
                                }

                                index = _cellPosition;
                                key = Key(well, fov, timePoint,
                                    Coordinate(point.Plate_Xum),
                                    Coordinate(point.Plate_Yum));
                            }
                            break;
                        case ImageCheckScope.Raft:
                            // A raft-scoped point whose raft ID is not of the calibrated
                            // four-character form cannot be keyed and is skipped.
                            if (!IsCalibratedRaftId(raftId)) continue;
                            index = _raft; key = Key(well, timePoint, raftId); break;
                        case ImageCheckScope.FOV:
                            index = _fov; key = Key(well, fov, timePoint); break;
                        case ImageCheckScope.Well:
                            index = _well; key = Key(well, timePoint); break;
                        case ImageCheckScope.Row:
                            // Row and column scopes need the point's well row or column; without
                            // it the annotation is skipped.
                            if (string.IsNullOrEmpty(wellRow)) continue;
                            index = _row; key = Key(wellRow, timePoint); break;
                        case ImageCheckScope.Column:
                            if (string.IsNullOrEmpty(wellColumn)) continue;
                            index = _column; key = Key(wellColumn, timePoint); break;
                        case ImageCheckScope.Plate:
                            index = _plate; key = Key(timePoint); break;
                        default:
                            continue;
                    }
                    // One set per key collects every value for that key. Because the set is sorted
                    // and case-insensitive, "Dead" and "dead" collapse to one entry.
                    if (!index.TryGetValue(key, out SortedSet<string>? values))
                    {
                        values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                        index[key] = values;
                    }
                    values.Add(value);
                }
            }

            /// <summary>
            /// The header is normalized before lookup, so "WELLLABEL" finds a "Well Label" column.
            /// A missing column or an index past the row's end yields "".
            /// </summary>
            private static string RowValue(string[] row, Dictionary<string, int> index,
                string header)
            {
                return index.TryGetValue(NormalizeHeader(header), out int position) &&
                    position >= 0 && position < row.Length ? row[position] ?? "" : "";
            }

            /// <summary>
            /// For example " 07 " becomes "7", and "x" or "" becomes the fallback.
            /// </summary>
            private static string NormalizeInteger(string? value, int fallback)
            {
                return int.TryParse(value?.Trim(), out int parsed)
                    ? parsed.ToString(CultureInfo.InvariantCulture)
                    : fallback.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Strips quotes, leading dots and a leading T before parsing. For example ".T003"
            /// becomes "T003", then "003", and finally "3". "0" is raised to "1", and anything
            /// unparsable becomes "1", the same floor Add uses.
            /// </summary>
            private static string NormalizeTimePoint(string? value)
            {
                string tp = (value ?? "").Trim().Trim('"').TrimStart('.');
                if (tp.StartsWith("T", StringComparison.OrdinalIgnoreCase)) tp = tp.Substring(1);
                return int.TryParse(tp, out int parsed)
                    ? Math.Max(1, parsed).ToString(CultureInfo.InvariantCulture)
                    : "1";
            }

            /// <summary>
            /// Blank or whitespace input becomes "". Otherwise the value is trimmed, surrounding
            /// quotes are removed and it is upper-cased, which makes key matching case-insensitive.
            /// </summary>
            private static string Normalize(string? value) =>
                string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Trim('"').ToUpperInvariant();
            /// <summary>
            /// Three decimals with away-from-zero rounding and invariant "F3" formatting, so a
            /// double from a point and text parsed from a row produce the same key string.
            /// </summary>
            private static string Coordinate(double value) =>
                Math.Round(value, 3, MidpointRounding.AwayFromZero)
                    .ToString("F3", CultureInfo.InvariantCulture);
            /// <summary>
            /// Joins the normalized parts with the unit-separator character so parts cannot run
            /// together: ("A1", "2") and ("A", "12") give different keys.
            /// </summary>
            private static string Key(params string[] parts)
            {
                static string Part(string part) => Normalize(part);
                return string.Join("\u001F", parts.Select(Part));
            }
            /// <summary>
            /// Values come out in the set's sorted order, for example {"Dead", "Good"} becomes
            /// "Dead|Good".
            /// </summary>
            private static string Join(IEnumerable<string> values) => string.Join("|", values);

            /// <summary>
            /// Writes the finest scoped non-empty ImageCheck value into the
            /// effective ImageCheck/ImageCheckScope columns from cell to plate.
            /// </summary>
            private static void SetEffectiveImageCheck(string[] row,
                Dictionary<string, int> index)
            {
                // Checks the scopes from cell to plate and stops at the first one holding a real
                // value, which becomes the effective ImageCheck and ImageCheckScope.
                if (TrySetEffectiveImageCheck(row, index, "ImageCheck_Cell", "Cell") ||
                    TrySetEffectiveImageCheck(row, index, "ImageCheck_Raft", "Raft") ||
                    TrySetEffectiveImageCheck(row, index, "ImageCheck_FOV", "FOV") ||
                    TrySetEffectiveImageCheck(row, index, "ImageCheck_Well", "Well") ||
                    TrySetEffectiveImageCheck(row, index, "ImageCheck_Row", "Row") ||
                    TrySetEffectiveImageCheck(row, index, "ImageCheck_Column", "Column") ||
                    TrySetEffectiveImageCheck(row, index, "ImageCheck_Plate", "Plate"))
                {
                    return;
                }

                // No scoped value was found. If ImageCheck is also empty, both effective columns
                // become "-". If ImageCheck already holds a value, that value is kept and only a
                // blank scope is set to "-".
                if (IsEmptyImageCheckValue(RowValue(row, index, "ImageCheck").Trim()))
                {
                    SetColumn(row, index, "ImageCheck", "-");
                    SetColumn(row, index, "ImageCheckScope", "-");
                }
                else if (IsEmptyImageCheckValue(
                    RowValue(row, index, "ImageCheckScope").Trim()))
                {
                    SetColumn(row, index, "ImageCheckScope", "-");
                }
            }

            /// <summary>
            /// An empty scoped value returns false so the next scope is tried. A scoped cell
            /// holding exactly "-" is cleared to "", so the sentinel only ever appears in the two
            /// effective columns.
            /// </summary>
            private static bool TrySetEffectiveImageCheck(string[] row,
                Dictionary<string, int> index, string scopedHeader, string scope)
            {
                string value = RowValue(row, index, scopedHeader).Trim();
                if (IsEmptyImageCheckValue(value))
                {
                    if (string.Equals(value, EmptyImageCheckSentinel,
                        StringComparison.Ordinal))
                    {
                        SetColumn(row, index, scopedHeader, "");
                    }
                    return false;
                }
                SetColumn(row, index, "ImageCheck", value);
                SetColumn(row, index, "ImageCheckScope", scope);
                return true;
            }

            /// <summary>
            /// Columns absent from the canonical header are ignored, so enrichment never fails on a
            /// header that lacks them.
            /// </summary>
            private static void SetColumn(string[] row, Dictionary<string, int> index,
                string header, string value)
            {
                if (index.TryGetValue(NormalizeHeader(header), out int position) &&
                    position >= 0 && position < row.Length)
                {
                    row[position] = value;
                }
            }
        }

        /// <summary>
        /// Cached per-folder file discovery and parse results.
        ///
        /// Lists every .txt/.tsv/.csv file under a SEG folder once, scores each
        /// file for every file kind, and lazily caches its header, parsed table
        /// and data-row presence so the compile passes don't re-read the disk.
        /// </summary>
        public sealed class SegDiscoveryCache
        {
            public string RootPath { get; }
            public List<CachedFile> Files { get; }

            public SegDiscoveryCache(string rootPath)
            {
                RootPath = rootPath;
                Files = new List<CachedFile>();
                // Lists every file under the root recursively and keeps only .txt, .tsv and .csv,
                // with the extension compared case-insensitively. Scoring uses only the file name,
                // so building the cache reads no file contents. An inaccessible root makes the
                // constructor throw.
                foreach (string path in Directory.GetFiles(rootPath, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext is not (".txt" or ".tsv" or ".csv")) continue;
                    var cf = new CachedFile { Path = path, Scores = new Dictionary<SegFileKind, int>() };
                    foreach (SegFileKind k in new[] { SegFileKind.CellMain, SegFileKind.Raft, SegFileKind.Annotation, SegFileKind.Agg, SegFileKind.DI, SegFileKind.Spots, SegFileKind.Histogram })
                    {
                        cf.Scores[k] = ScoreFile(path, k);
                    }
                    Files.Add(cf);
                }
            }
            /// <summary>
            /// Parses the file on first request. A parse failure leaves Table null, so the file is
            /// read again on the next call.
            /// </summary>
            public DelimitedTable? GetTable(CachedFile cf)
            {
                if (cf.Table == null) cf.Table = ReadDelimitedTableAuto(cf.Path);
                return cf.Table;
            }
            public string[] GetHeader(CachedFile cf)
            {
                // Uses the parsed table's header when the table is already loaded, otherwise only
                // the first line. A failure is stored as an empty array and is not retried.
                if (cf.Header == null) cf.Header = cf.Table?.Header ?? ReadHeaderOnly(cf.Path) ?? Array.Empty<string>();
                return cf.Header;
            }
            public bool HasDataRows(CachedFile cf)
            {
                // With a parsed table this is a row count; otherwise it only checks that a second
                // line exists, so even a blank second line counts as data.
                if (cf.HasData == null) cf.HasData = cf.Table != null ? cf.Table.Rows.Count > 0 : FileHasDataRow(cf.Path);
                return cf.HasData.Value;
            }
        }

        /// <summary>
        /// Mutable per-file record. Null Table, Header and HasData mean the value has not been
        /// computed yet.
        /// </summary>
        public sealed class CachedFile
        {
            public string Path = string.Empty;
            public Dictionary<SegFileKind, int> Scores = new Dictionary<SegFileKind, int>();
            public DelimitedTable? Table;
            public string[]? Header;
            public bool? HasData;
        }

        public sealed class DelimitedTable
        {
            public string[] Header { get; set; } = Array.Empty<string>();
            public List<string[]> Rows { get; } = new List<string[]>();
        }

        /// <summary>
        /// Placeholder written to the effective ImageCheck columns when a row has no value;
        /// IsEmptyImageCheckValue treats it as empty.
        /// </summary>
        private const string EmptyImageCheckSentinel = "-";
        /// <summary>
        /// A map value distinct from -1 ("column not found"). It tells TryLoadSideData to emit the
        /// folder name taken from the row's crop image path instead of a source cell.
        /// </summary>
        private const int CropImageFolderSentinel = -2;

        /// <summary>
        /// Runs the requested compilations and returns the written file paths.
        /// </summary>
        public static SegCompilationResult Compile(SegCompilationRequest request, BackgroundWorker? bw = null)
        {
            // An empty folder list or a missing output folder throws before anything is written.
            if (request.SegFolders == null || request.SegFolders.Count == 0)
            {
                throw new InvalidOperationException("No SEG folders were selected.");
            }
            if (string.IsNullOrWhiteSpace(request.OutputFolder) ||
                !Directory.Exists(request.OutputFolder))
            {
                throw new DirectoryNotFoundException("Output folder does not exist: " + request.OutputFolder);
            }

            SegCompilationResult result = new SegCompilationResult();
            // Local time, taken once, so every output file from one run carries the same suffix.
            string timeStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            var discoveryCaches = new Dictionary<SEG_Analysis_Folder, SegDiscoveryCache>();
            // Folders whose path cannot be resolved to an existing directory get no cache.
            // FindBestFile then returns "" for them, so every compile step skips them.
            for (int i = 0; i < request.SegFolders.Count; i++)
            {
                SEG_Analysis_Folder sf = request.SegFolders[i];
                string folder = GetSegFolderPath(sf);
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                    discoveryCaches[sf] = new SegDiscoveryCache(folder);
            }

            // Each enabled step runs in a fixed order with its own progress band: Cell from 0, Agg
            // from 40, DI from 60, Spots from 75 and histograms from 80. A result path stays empty
            // when its kind was not requested or had no input.
            if (request.CompileCell)
            {
                ReportProgress(bw, 0, "Starting Cell compilation . . .");
                result.CellFilePath = CompileCellFiles(
                    request.SegFolders, discoveryCaches, request.OutputFolder, timeStamp,
                    request.CellOutputFileName, bw);
            }
            if (request.CompileAgg)
            {
                ReportProgress(bw, 40, "Starting Agg compilation . . .");
                result.AggFilePath = CompileAggFiles(request.SegFolders, discoveryCaches, request.OutputFolder, timeStamp, bw);
            }
            if (request.CompileDI)
            {
                ReportProgress(bw, 60, "Starting DI compilation . . .");
                result.DIFilePath = CompileDIFiles(request.SegFolders, discoveryCaches, request.OutputFolder, timeStamp, bw);
            }
            if (request.CompileSpots)
            {
                ReportProgress(bw, 75, "Checking Spot files . . .");
                result.SpotsFilePath = CompileSpotFiles(request.SegFolders, discoveryCaches, request.OutputFolder, timeStamp, bw);
            }
            if (request.CopyHistograms)
            {
                ReportProgress(bw, 80, "Copying Histogram files . . .");
                result.HistogramFilesCopied = CopyHistogramFiles(request.SegFolders, discoveryCaches, request.OutputFolder, bw);
            }

            return result;
        }

        // ------------------------------------------------------------
        // Byte-projection fast path.
        //
        // Copies source columns into the canonical header layout without
        // building per-row string arrays. Returns false when it does not
        // apply, so callers fall back to the row-by-row path.
        // ------------------------------------------------------------

        private static bool TryByteCompile(
            IReadOnlyList<SegByteProjectionCompiler.FileSpec> specs,
            List<string> canonicalHeader,
            string outPath)
        {
            // Each check declines instead of throwing, so the caller then writes the same outPath
            // through the row-by-row path.
            if (DisableByteFastPath) return false;
            if (specs == null || specs.Count == 0) return false;
            // Eligibility is decided by the projection compiler for all files together; one
            // ineligible file sends the whole compile to the row path.
            if (!SegByteProjectionCompiler.AllFilesEligible(specs.Select(s => s.Path))) return false;
            return SegByteProjectionCompiler.TryCompile(specs, canonicalHeader, outPath);
        }

        /// <summary>
        /// Byte fast path applies only when every folder's Cell main file has
        /// no separate Raft / Annotation side file and no scoped ImageCheck
        /// columns.
        /// </summary>
        private static bool TryByteCompileCell(
            List<SEG_Analysis_Folder> cellFolders,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            List<string> canonicalHeader,
            bool includeRaftInfo,
            string outPath)
        {
            // Builds one FileSpec per Cell folder. Any folder that cannot use the byte path makes
            // the whole compile decline.
            var specs = new List<SegByteProjectionCompiler.FileSpec>(cellFolders.Count);
            foreach (SEG_Analysis_Folder folder in cellFolders)
            {
                string file = FindBestFile(folder, caches, SegFileKind.CellMain);
                if (string.IsNullOrWhiteSpace(file)) return false;
                // When Raft / Annotation live in separate files, byte path
                // can't carry their values — fall back to row-tuple path.
                if (HasSeparateSideFile(folder, caches, SegFileKind.Raft, file)) return false;
                if (HasSeparateSideFile(folder, caches, SegFileKind.Annotation, file)) return false;

                // Scoped ImageCheck columns need row-level enrichment, which the
                // byte path doesn't perform. Fall back to the row-tuple compile
                // when the source Cell file carries scoped columns.
                string[] cellHeader = ReadHeaderCached(file, caches);
                // Scoped columns arriving in the source file would need the cell-to-plate
                // resolution that only SetEffectiveImageCheck performs.
                if (cellHeader.Any(IsScopedImageCheckHeader)) return false;

                // Synthesize the values the row path would fill in.
                var synths = new List<SegByteProjectionCompiler.SynthFill>(3);
                // Corresponds to the row path, where TryLoadSideData takes CROPIMAGEFOLDER from
                // the directory part of CROPIMAGENAME.
                if (includeRaftInfo)
                {
                    synths.Add(new SegByteProjectionCompiler.SynthFill(
                        "CROPIMAGEFOLDER", "CROPIMAGENAME", "", DeriveFolder: true));
                }
                // Rows with no ImageCheck data get "-" in both effective columns in the row path,
                // so the byte path requests the same sentinel.
                synths.Add(new SegByteProjectionCompiler.SynthFill(
                    "ImageCheck", null, EmptyImageCheckSentinel, DeriveFolder: false));
                synths.Add(new SegByteProjectionCompiler.SynthFill(
                    "ImageCheckScope", null, EmptyImageCheckSentinel, DeriveFolder: false));

                specs.Add(new SegByteProjectionCompiler.FileSpec(file, synths));
            }
            return TryByteCompile(specs, canonicalHeader, outPath);
        }

        /// <summary>
        /// Tests the normalized names of four scoped columns: Cell, Raft, FOV and Well.
        /// </summary>
        private static bool IsScopedImageCheckHeader(string header)
        {
            string h = NormalizeHeader(header);
            return h == "IMAGECHECKCELL" || h == "IMAGECHECKRAFT" ||
                   h == "IMAGECHECKFOV" || h == "IMAGECHECKWELL";
        }

        /// <summary>
        /// True only when the side kind's best file exists and is a different file. When the Cell
        /// file is also the best raft or annotation file, its columns travel with the byte copy.
        /// </summary>
        private static bool HasSeparateSideFile(
            SEG_Analysis_Folder sf,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            SegFileKind kind,
            string mainPath)
        {
            string side = FindBestFile(sf, caches, kind);
            return !string.IsNullOrWhiteSpace(side)
                   && !string.Equals(side, mainPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When header is PlateID (after normalization match), emit "PlateID" literally.
        /// Other headers pass through with normal canonical-name dedup.
        /// </summary>
        private static List<string> CanonicalizePreferredHeaders(IEnumerable<string> headers)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string h in headers)
            {
                string normalized = NormalizeHeader(h);
                string emit = normalized == "PLATEID" ? "PlateID" : h;
                if (seen.Add(NormalizeHeader(emit))) result.Add(emit);
            }
            return result;
        }

        private static string CompileCellFiles(
            List<SEG_Analysis_Folder> segFolders,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            string outputFolder, string stamp, string requestedOutputFileName,
            BackgroundWorker? bw)
        {
            // Only folders with a recognisable Cell table take part. Without any such folder the
            // Cell output is skipped and "" is returned.
            var cellFolders = new List<SEG_Analysis_Folder>(segFolders.Count);
            foreach (SEG_Analysis_Folder sf in segFolders)
            {
                if (!string.IsNullOrWhiteSpace(FindBestFile(sf, caches, SegFileKind.CellMain)))
                    cellFolders.Add(sf);
            }
            if (cellFolders.Count == 0) return string.Empty;

            // Scan layouts are looked up once per folder. Their columns are collected for the
            // header, and the layout is later used per row to fill values by well.
            var raftInfoPerFolder = new Dictionary<SEG_Analysis_Folder, ScanLayout?>();
            var rowJoinColumns = new List<string>();
            foreach (SEG_Analysis_Folder sf in cellFolders)
            {
                var info = FindScanLayout(sf);
                raftInfoPerFolder[sf] = info;
                if (info != null) AddMissingColumns(rowJoinColumns, info.Columns ?? new List<string>());
            }

            var raftHeadersPerFolder = new List<string>();
            var annotationHeadersPerFolder = new List<string>();
            var raftHeaderSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var annotationHeaderSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Merges raft and annotation columns across folders by normalized name, keeping the
            // first spelling seen.
            foreach (SEG_Analysis_Folder sf in cellFolders)
            {
                foreach (string header in DiscoverFolderRaftHeaders(sf, caches))
                {
                    if (raftHeaderSet.Add(NormalizeHeader(header))) raftHeadersPerFolder.Add(header);
                }
                foreach (string header in DiscoverFolderAnnotationHeaders(sf, caches))
                {
                    if (annotationHeaderSet.Add(NormalizeHeader(header))) annotationHeadersPerFolder.Add(header);
                }
            }
            bool includeRaftInfo = raftHeadersPerFolder.Count > 0;
            bool includeAnnotationInfo = annotationHeadersPerFolder.Count > 0;
            string[]? raftArr = raftHeadersPerFolder.ToArray();
            string[]? annArr = annotationHeadersPerFolder.ToArray();
            string first = FindBestFile(cellFolders[0], caches, SegFileKind.CellMain);
            if (string.IsNullOrWhiteSpace(first)) return string.Empty;
            string[] firstHeader = ReadHeaderCached(first, caches);
            // The first folder's header must parse or the compile fails; unreadable headers in
            // later folders are simply skipped.
            if (firstHeader.Length == 0) throw new InvalidOperationException("Could not parse the Cell results file: " + first);

            // Column order is: first file's header, new columns from later files, raft side
            // columns, annotation side columns, raft enrichment columns, ImageCheck columns,
            // scan-layout columns, and finally the PlateID spelling pass.
            List<string> canonicalHeader = new List<string>(firstHeader);
            for (int i = 1; i < cellFolders.Count; i++)
            {
                string file = FindBestFile(cellFolders[i], caches, SegFileKind.CellMain);
                if (string.IsNullOrWhiteSpace(file)) continue;
                string[] header = ReadHeaderCached(file, caches);
                if (header.Length > 0) AddMissingColumns(canonicalHeader, header);
            }
            if (includeRaftInfo) AddMissingColumns(canonicalHeader, raftArr ?? DefaultRaftHeaders);
            if (includeAnnotationInfo) AddMissingColumns(canonicalHeader, annArr ?? DefaultAnnotationHeaders);
            // Enrichers are built for every folder before writing, because whether any folder has
            // calibration or annotations decides between the byte path and the row path.
            var raftEnrichers = new Dictionary<SEG_Analysis_Folder, FolderRaftEnricher>();
            foreach (SEG_Analysis_Folder sf in cellFolders) raftEnrichers[sf] = new FolderRaftEnricher(sf);
            bool hasRaftCalibration = raftEnrichers.Values.Any(e => e.HasCalibration);
            AddMissingColumns(canonicalHeader, RaftEnrichmentColumns);
            var imageCheckEnrichers = new Dictionary<SEG_Analysis_Folder, FolderImageCheckEnricher>();
            foreach (SEG_Analysis_Folder sf in cellFolders) imageCheckEnrichers[sf] = new FolderImageCheckEnricher(sf);
            bool hasImageCheckAnnotations = imageCheckEnrichers.Values.Any(e => e.HasAnnotations);
            AddMissingColumns(canonicalHeader, ImageCheckEnrichmentColumns);
            AddMissingColumns(canonicalHeader, rowJoinColumns);
            canonicalHeader = CanonicalizePreferredHeaders(canonicalHeader);

            // Only the file-name part of a requested name is used, so the output always lands in
            // outputFolder. An existing file with that name is overwritten.
            string fileName = string.IsNullOrWhiteSpace(requestedOutputFileName)
                ? "SEG_Compilation_" + stamp + ".txt"
                : Path.GetFileName(requestedOutputFileName.Trim());
            string outPath = Path.Combine(outputFolder, fileName);

            /* Byte fast path only when no raft calibration, scan layout or
             * ImageCheck annotation would overlay the cell rows. */
            if (!hasRaftCalibration
                && raftInfoPerFolder.Values.All(layout => layout == null)
                && !hasImageCheckAnnotations
                && TryByteCompileCell(cellFolders, caches, canonicalHeader,
                                       includeRaftInfo, outPath))
            {
                return outPath;
            }

            int rowsWithCalibratedRaft = 0;
            // Header first, then each folder's rows in selection order, all through a 64 KB
            // buffered UTF-8 writer.
            using (var sw = new StreamWriter(outPath, false, Encoding.UTF8, 65536))
            {
                WriteDelimitedLine(sw, canonicalHeader);
                for (int folderIdx = 0; folderIdx < cellFolders.Count; folderIdx++)
                {
                    ReportProgress(bw, Pct(folderIdx, cellFolders.Count), "Compiling Cell " + (folderIdx + 1) + " / " + cellFolders.Count);
                    rowsWithCalibratedRaft += AppendCellFolder(
                        sw, cellFolders[folderIdx], caches, canonicalHeader,
                        includeRaftInfo, includeAnnotationInfo, raftArr, annArr,
                        hasRaftCalibration ? raftEnrichers[cellFolders[folderIdx]] : null,
                        raftInfoPerFolder[cellFolders[folderIdx]],
                        imageCheckEnrichers[cellFolders[folderIdx]]);
                }
            }
            // Reported only when calibration actually produced raft IDs.
            if (rowsWithCalibratedRaft > 0)
                ReportProgress(bw, 38, "Computed raft IDs from calibration for "
                    + rowsWithCalibratedRaft + " cell row(s).");
            return outPath;
        }

        /// <summary>
        /// Appends one folder's Cell rows in canonical column order, merging
        /// raft and annotation side data, raft fields from the plate's XML
        /// <c>RaftCalibration</c>, scan layout values and ImageCheck
        /// annotations. Returns the number of rows whose raft fields were
        /// filled from calibration.
        /// </summary>
        private static int AppendCellFolder(
            StreamWriter sw,
            SEG_Analysis_Folder sf,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            List<string> canonicalHeader,
            bool includeRaftInfo,
            bool includeAnnotationInfo,
            string[] raftHeaders,
            string[] annotationHeaders,
            FolderRaftEnricher? raftEnricher,
            ScanLayout? scanLayout,
            FolderImageCheckEnricher imageCheckEnricher)
        {
            // A folder whose Cell file is missing or unparsable contributes no rows and no raft
            // count.
            string main = FindBestFile(sf, caches, SegFileKind.CellMain);
            if (string.IsNullOrWhiteSpace(main)) return 0;
            DelimitedTable? mainTable = ReadDelimitedTableCached(main, caches);
            if (mainTable == null) return 0;

            int rafted = 0;
            bool useCalibration = raftEnricher != null && raftEnricher.HasCalibration;
            Dictionary<string, int> canonicalIndex = BuildHeaderIndex(canonicalHeader);
            Dictionary<string, int> mainIndex = BuildHeaderIndex(mainTable.Header);
            // Maps each main-file column to its canonical position, with -1 for columns not in the
            // output.
            int[]? mainToCanon = BuildColumnCopyMap(mainTable.Header, canonicalIndex);
            // Resolves key columns once per file instead of once per row.
            RowKeyPlan mainKeyPlan = BuildRowKeyPlan(mainIndex);
            // Scan-layout values are resolved once per well label and reused for every row of that
            // well.
            var cache = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string[] raftSourceHeaders = raftHeaders ?? DefaultRaftHeaders;
            string[] annotationSourceHeaders = annotationHeaders ?? DefaultAnnotationHeaders;
            int[]? raftToCanon = includeRaftInfo
                ? BuildHeaderToCanonicalMap(raftSourceHeaders, canonicalIndex)
                : Array.Empty<int>();
            int[]? annotationToCanon = includeAnnotationInfo
                ? BuildHeaderToCanonicalMap(annotationSourceHeaders, canonicalIndex)
                : Array.Empty<int>();
            // Folder name used as the key suffix for main-file rows; it must agree with the folder
            // TryLoadSideData uses so that side rows join.
            string cropImageFolderName = GetCropImageFolderName(sf, caches, mainTable);
            // Side lookups are keyed by the same row key as the main rows. Without a side file
            // they fall back to the Cell file itself.
            var raftLookup = includeRaftInfo
                ? TryLoadSideData(sf, caches, SegFileKind.Raft,
                    raftSourceHeaders, cropImageFolderName)
                : EmptyLookup;
            var annotationLookup = includeAnnotationInfo
                ? TryLoadSideData(sf, caches, SegFileKind.Annotation,
                    annotationSourceHeaders, cropImageFolderName)
                : EmptyLookup;

            // Every enrichment step fills only blank cells, so the order sets precedence: main
            // file, then raft side, annotation side, calibration, scan layout and ImageCheck.
            foreach (string[] mainRow in mainTable.Rows)
            {
                string[] merged = new string[canonicalHeader.Count];
                CopyMappedColumns(mainRow, merged, mainToCanon);
                // Crop image name is preferred as the key, then an explicit SEG object key, then
                // AGGKEY or plate.well.fov.raft plus time point and folder; see
                // BuildSegObjectRowKey.
                string key = BuildCompilationKey(mainRow, mainKeyPlan, cropImageFolderName);

                if (includeRaftInfo && raftLookup.TryGetValue(key, out string[]? rv))
                {
                    // Bounded by both the header list and the stored values, so a short side row
                    // only fills what it has.
                    for (int i = 0; i < raftSourceHeaders.Length && i < rv.Length; i++)
                    {
                        int idx = i < raftToCanon!.Length ? raftToCanon[i] : -1;
                        if (idx >= 0 && string.IsNullOrWhiteSpace(merged[idx])) merged[idx] = rv[i];
                    }
                }
                if (includeAnnotationInfo && annotationLookup.TryGetValue(key, out string[]? av))
                {
                    for (int i = 0; i < annotationSourceHeaders.Length && i < av.Length; i++)
                    {
                        int idx = i < annotationToCanon!.Length ? annotationToCanon[i] : -1;
                        if (idx >= 0 && string.IsNullOrWhiteSpace(merged[idx])) merged[idx] = av[i];
                    }
                }
                // Runs after side data, so a raft ID already supplied by a raft file is not
                // replaced.
                if (useCalibration && raftEnricher != null && EnrichRaftRow(merged, canonicalIndex, raftEnricher)) rafted++;

                if (scanLayout != null)
                {
                    // "WELL LABEL" normalizes to WELLLABEL, matching "Well Label" or "Well_Label"
                    // in the main file.
                    string well = GetCell(mainRow, mainIndex, "WELL LABEL");
                    if (string.IsNullOrWhiteSpace(well)) well = GetCell(mainRow, mainIndex, "WELL");
                    IReadOnlyDictionary<string, string> rowValues;
                    if (!cache.TryGetValue(well, out rowValues))
                    {
                        rowValues = scanLayout.ResolveValuesForWell(well);
                        cache[well] = rowValues;
                    }
                    foreach (var kv in rowValues)
                    {
                        FillIfEmpty(merged, canonicalIndex, kv.Key, kv.Value);
                    }
                }
                // Works on the merged row, so it sees values filled by every earlier step, such as
                // the RAFTID from calibration.
                imageCheckEnricher?.Enrich(merged, canonicalIndex);
                WriteDelimitedLine(sw, merged);
            }
            return rafted;
        }

        /// <summary>
        /// Fill the raft columns
        /// from the plate's XML RaftCalibration when calibration for the
        /// row's well label is present. Returns true when the row was
        /// modified.
        /// </summary>
        private static bool EnrichRaftRow(
            string[] outRow,
            Dictionary<string, int> canonicalIndex,
            FolderRaftEnricher raftEnricher)
        {
            int xIdx, yIdx;
            // Both plate coordinates must exist and parse, or the row is left untouched.
            if (!canonicalIndex.TryGetValue("PLATEXUM", out xIdx) || xIdx < 0 || xIdx >= outRow.Length)
                return false;
            if (!canonicalIndex.TryGetValue("PLATEYUM", out yIdx) || yIdx < 0 || yIdx >= outRow.Length)
                return false;
            if (!TryParseCoord(outRow[xIdx], out double x)) return false;
            if (!TryParseCoord(outRow[yIdx], out double y)) return false;
            // Falls back to WELL when WELLLABEL is blank; a row with neither uses the well-less
            // calibration through GetForWell.
            string wellLabel = "";
            if (canonicalIndex.TryGetValue("WELLLABEL", out int wlIdx) && wlIdx >= 0 && wlIdx < outRow.Length)
                wellLabel = outRow[wlIdx] ?? "";
            if (string.IsNullOrWhiteSpace(wellLabel)
                && canonicalIndex.TryGetValue("WELL", out int wIdx) && wIdx >= 0 && wIdx < outRow.Length)
                wellLabel = outRow[wIdx] ?? "";
            CalibrationRafts? calib = raftEnricher.GetForWell(wellLabel.Trim());
            if (calib == null) return false;
            // Looks up the raft at the row's plate position in the calibration. A missing raft or
            // an ID not of the letter-digit-letter-digit form ends enrichment.
            ReturnRaft? raft = calib.FindRaftID_RR(x, y);
            string? serial = raft?.RaftID;
            if (!IsCalibratedRaftId(serial)) return false;
            string? cellRaft = null;
            if (canonicalIndex.TryGetValue("RAFTID", out int rIdx) && rIdx >= 0 && rIdx < outRow.Length)
                cellRaft = outRow[rIdx];
            // RaftRow and RaftCol come from the row's own RAFTID when it is well-formed, otherwise
            // from the calibrated ID. For example "C4D7" gives RaftRow "C4" and RaftCol "D7".
            string cellRaftSerial = IsCalibratedRaftId(cellRaft) ? cellRaft! : serial!;
            FillIfEmpty(outRow, canonicalIndex, "RaftID", serial);
            FillIfEmpty(outRow, canonicalIndex, "RaftRow", cellRaftSerial.Substring(0, 2));
            FillIfEmpty(outRow, canonicalIndex, "RaftCol", cellRaftSerial.Substring(2, 2));
            // Numbers are written with invariant culture so the output uses '.' decimals
            // regardless of machine settings.
            FillIfEmpty(outRow, canonicalIndex, "umXOnRaft", raft!.XOnRaft.ToString(CultureInfo.InvariantCulture));
            FillIfEmpty(outRow, canonicalIndex, "umYOnRaft", raft.YOnRaft.ToString(CultureInfo.InvariantCulture));
            FillIfEmpty(outRow, canonicalIndex, "umFromBorderOfRaft", raft.MinDistToEdge.ToString(CultureInfo.InvariantCulture));
            FillIfEmpty(outRow, canonicalIndex, "umXFromCenterOfRaft", raft.XFromCenter.ToString(CultureInfo.InvariantCulture));
            FillIfEmpty(outRow, canonicalIndex, "umYFromCenterOfRaft", raft.YFromCenter.ToString(CultureInfo.InvariantCulture));
            FillIfEmpty(outRow, canonicalIndex, "umFromCenterOfRaft", raft.DistanceFromCenter.ToString(CultureInfo.InvariantCulture));
            // The row counts as enriched once a valid ID is found, even if every target cell was
            // already filled.
            return true;
        }

        /// <summary>
        /// Null or empty values never overwrite anything. A cell holding only whitespace counts as
        /// empty and is replaced.
        /// </summary>
        private static void FillIfEmpty(string[] outRow, Dictionary<string, int> canonicalIndex, string columnName, string? value)
        {
            if (String.IsNullOrEmpty(value)) return;
            if (canonicalIndex.TryGetValue(NormalizeHeader(columnName), out int idx)
                && idx >= 0 && idx < outRow.Length
                && String.IsNullOrWhiteSpace(outRow[idx]))
            {
                outRow[idx] = value;
            }
        }

        /// <summary>
        /// Invariant culture is tried first, then the current culture. "12.5" parses on the first
        /// try, and "12,5" can parse on the second when the machine uses comma decimals.
        /// </summary>
        private static bool TryParseCoord(string s, out double value)
        {
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Requires exactly four characters in letter-digit-letter-digit order. For example "B3C5"
        /// passes, while "B03C" and "1A2B" fail. char.IsLetter also accepts lowercase and non-Latin
        /// letters.
        /// </summary>
        private static bool IsCalibratedRaftId(string? raftId)
        {
            return !string.IsNullOrWhiteSpace(raftId) && raftId!.Length == 4 &&
                   char.IsLetter(raftId[0]) && char.IsDigit(raftId[1]) &&
                   char.IsLetter(raftId[2]) && char.IsDigit(raftId[3]);
        }

        /// <summary>
        /// Order is the parent's FullPath, the SEG folder, its parent and its grandparent. Missing
        /// directories and repeats are dropped, and earlier entries win in the calibration and
        /// ImageCheck searches.
        /// </summary>
        private static List<string> GetCalibrationSearchFolders(SEG_Analysis_Folder sf)
        {
            var dirs = new List<string>();
            object? parent = TryGetObjectMember(sf, "Parent");
            if (parent != null) TryAddDir(TryGetStringMember(parent, "FullPath"), dirs);
            string segPath = GetSegFolderPath(sf);
            TryAddDir(segPath, dirs);
            if (!string.IsNullOrWhiteSpace(segPath))
            {
                try
                {
                    var di = new DirectoryInfo(segPath);
                    TryAddDir(di.Parent?.FullName, dirs);
                    TryAddDir(di.Parent?.Parent?.FullName, dirs);
                }
                catch { }
            }
            return dirs;
        }

        private static void TryAddDir(string? d, List<string> dirs)
        {
            // Paths are compared case-insensitively, so the same directory in a different letter
            // case is listed once.
            if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d) && !dirs.Contains(d, StringComparer.OrdinalIgnoreCase))
                dirs.Add(d);
        }

        private static string CompileAggFiles(
            List<SEG_Analysis_Folder> segFolders,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            string outputFolder, string stamp, BackgroundWorker? bw)
        {
            // Folders without an Agg-shaped file are skipped; with none at all, no Agg output is
            // written.
            var candidates = new List<(SEG_Analysis_Folder, string)>();
            foreach (SEG_Analysis_Folder sf in segFolders)
            {
                string file = FindBestFile(sf, caches, SegFileKind.Agg);
                if (!string.IsNullOrWhiteSpace(file)) candidates.Add((sf, file));
            }
            if (candidates.Count == 0) return string.Empty;

            // Only the first Agg file must have a readable header; later files without one add no
            // columns.
            string[] firstHeader = ReadHeaderCached(candidates[0].Item2, caches);
            if (firstHeader.Length == 0) throw new InvalidOperationException("Could not parse the Agg results file: " + candidates[0].Item2);

            List<string> canonicalHeader = new List<string>(firstHeader);
            for (int i = 1; i < candidates.Count; i++)
            {
                string[] header = ReadHeaderCached(candidates[i].Item2, caches);
                if (header.Length > 0) AddMissingColumns(canonicalHeader, header);
            }
            canonicalHeader = CanonicalizePreferredHeaders(canonicalHeader);

            var outPath = Path.Combine(outputFolder, "SEG_Agg_Compilation_" + stamp + ".txt");
            /* Byte fast path first; falls through to the row loop when it
             * declines. */
            if (TryByteCompile(
                candidates.Select(c => new SegByteProjectionCompiler.FileSpec(c.Item2, Array.Empty<SegByteProjectionCompiler.SynthFill>())).ToList(),
                canonicalHeader, outPath))
            {
                return outPath;
            }

            using (var sw = new StreamWriter(outPath, false, Encoding.UTF8, 65536))
            {
                WriteDelimitedLine(sw, canonicalHeader);
                Dictionary<string, int> canonicalIndex = BuildHeaderIndex(canonicalHeader);
                for (int idx = 0; idx < candidates.Count; idx++)
                {
                    // Maps the folder index into the 50–99 progress band.
                    ReportProgress(bw, 50 + Pct(idx, candidates.Count) / 2, "Compiling Agg " + (idx + 1) + " / " + candidates.Count);
                    DelimitedTable? sideTable = ReadDelimitedTableCached(candidates[idx].Item2, caches);
                    if (sideTable == null) continue;
                    int[]? sourceToCanon = BuildColumnCopyMap(sideTable.Header, canonicalIndex);
                    foreach (string[] row in sideTable.Rows)
                    {
                        string[] merged = new string[canonicalHeader.Count];
                        // Columns a file lacks stay null in merged and are written as empty
                        // fields.
                        CopyMappedColumns(row, merged, sourceToCanon);
                        WriteDelimitedLine(sw, merged);
                    }
                }
            }
            return outPath;
        }

        private static string CompileDIFiles(
            List<SEG_Analysis_Folder> segFolders,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            string outputFolder, string stamp, BackgroundWorker? bw)
        {
            var candidates = new List<(SEG_Analysis_Folder, string)>();
            foreach (SEG_Analysis_Folder sf in segFolders)
            {
                // FindBestFile already requires DI files to have at least one data row.
                string file = FindBestFile(sf, caches, SegFileKind.DI);
                if (!string.IsNullOrWhiteSpace(file)) candidates.Add((sf, file));
            }
            if (candidates.Count == 0) return string.Empty;

            string[] firstHeader = ReadHeaderCached(candidates[0].Item2, caches);
            // When the first candidate has no header or no data, the whole DI output is skipped
            // and "" is returned.
            if (firstHeader.Length == 0 || !HasDataRowsCached(candidates[0].Item2, caches)) return string.Empty;

            List<string> canonicalHeader = new List<string>(firstHeader);
            for (int i = 1; i < candidates.Count; i++)
            {
                string[] header = ReadHeaderCached(candidates[i].Item2, caches);
                // Later files without header or data add no columns.
                if (header.Length == 0 || !HasDataRowsCached(candidates[i].Item2, caches)) continue;
                AddMissingColumns(canonicalHeader, header);
            }
            canonicalHeader = CanonicalizePreferredHeaders(canonicalHeader);

            var outPath = Path.Combine(outputFolder, "SEG_DI_Compilation_" + stamp + ".txt");
            if (TryByteCompile(
                candidates.Select(c => new SegByteProjectionCompiler.FileSpec(c.Item2, Array.Empty<SegByteProjectionCompiler.SynthFill>())).ToList(),
                canonicalHeader, outPath))
            {
                return outPath;
            }

            using (var sw = new StreamWriter(outPath, false, Encoding.UTF8, 65536))
            {
                WriteDelimitedLine(sw, canonicalHeader);
                Dictionary<string, int> canonicalIndex = BuildHeaderIndex(canonicalHeader);
                for (int idx = 0; idx < candidates.Count; idx++)
                {
                    // Maps the folder index into the 60–79 progress band.
                    ReportProgress(bw, 60 + Pct(idx, candidates.Count) / 5, "Compiling DI " + (idx + 1) + " / " + candidates.Count);
                    DelimitedTable? sideTable = ReadDelimitedTableCached(candidates[idx].Item2, caches);
                    if (sideTable == null || sideTable.Rows.Count == 0) continue;
                    int[]? sourceToCanon = BuildColumnCopyMap(sideTable.Header, canonicalIndex);
                    foreach (string[] row in sideTable.Rows)
                    {
                        string[] merged = new string[canonicalHeader.Count];
                        CopyMappedColumns(row, merged, sourceToCanon);
                        WriteDelimitedLine(sw, merged);
                    }
                }
            }
            return outPath;
        }

        private static string CompileSpotFiles(
            List<SEG_Analysis_Folder> segFolders,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            string outputFolder, string stamp, BackgroundWorker? bw)
        {
            var candidates = new List<(SEG_Analysis_Folder, string)>();
            foreach (SEG_Analysis_Folder sf in segFolders)
            {
                // Spot files are matched by their spot columns, which also keeps Cell tables
                // (which must lack spot columns) out of this list.
                string file = FindBestFile(sf, caches, SegFileKind.Spots);
                if (!string.IsNullOrWhiteSpace(file)) candidates.Add((sf, file));
            }
            if (candidates.Count == 0) return string.Empty;

            string[] firstHeader = ReadHeaderCached(candidates[0].Item2, caches);
            if (firstHeader.Length == 0) throw new InvalidOperationException("Could not parse the Spot results file: " + candidates[0].Item2);

            List<string> canonicalHeader = new List<string>(firstHeader);
            for (int i = 1; i < candidates.Count; i++)
            {
                string[] header = ReadHeaderCached(candidates[i].Item2, caches);
                if (header.Length > 0) AddMissingColumns(canonicalHeader, header);
            }
            // PlateID and Plate are always present in spot output, even when no source file has
            // them.
            AddMissingColumns(canonicalHeader, new[] { "PlateID", "Plate" });
            canonicalHeader = CanonicalizePreferredHeaders(canonicalHeader);
            // Plate is moved first and then PlateID, so the output starts with PlateID followed by
            // Plate.
            MovePlateColumnsFirst(canonicalHeader);

            var outPath = Path.Combine(outputFolder, "SEG_Spots_Compilation_" + stamp + ".txt");
            /* Byte path: each file gets its inferred plate written into the
             * PlateID and Plate columns where the source leaves them empty. */
            if (TryByteCompile(
                    candidates
                        .Select(c =>
                        {
                            // Each file's plate comes from InferPlateId; both columns take it as
                            // their fill value.
                            string plate = InferPlateId(c.Item1, c.Item2);
                            var synths = new[]
                            {
                                new SegByteProjectionCompiler.SynthFill(
                                    "PlateID", "PlateID", plate, DeriveFolder: false),
                                new SegByteProjectionCompiler.SynthFill(
                                    "Plate", "PlateID", plate, DeriveFolder: false),
                            };
                            return new SegByteProjectionCompiler.FileSpec(c.Item2, synths);
                        })
                        .ToList(),
                    canonicalHeader, outPath))
            {
                return outPath;
            }

            using (var sw = new StreamWriter(outPath, false, Encoding.UTF8, 65536))
            {
                WriteDelimitedLine(sw, canonicalHeader);
                Dictionary<string, int> canonicalIndex = BuildHeaderIndex(canonicalHeader);
                int plateIdIdx = canonicalIndex.TryGetValue(NormalizeHeader("PlateID"), out int pIdx) ? pIdx : -1;
                int plateCanonIdx = canonicalIndex.TryGetValue(NormalizeHeader("Plate"), out int plIdx) ? plIdx : -1;
                for (int idx = 0; idx < candidates.Count; idx++)
                {
                    // Maps the folder index into the 75–79 progress band.
                    ReportProgress(bw, 75 + Pct(idx, candidates.Count) / 20, "Compiling Spots " + (idx + 1) + " / " + candidates.Count);
                    DelimitedTable? sideTable = ReadDelimitedTableCached(candidates[idx].Item2, caches);
                    if (sideTable == null) continue;
                    int[]? sourceToCanon = BuildColumnCopyMap(sideTable.Header, canonicalIndex);
                    string plateFallback = InferPlateId(candidates[idx].Item1, candidates[idx].Item2);
                    foreach (string[] row in sideTable.Rows)
                    {
                        string[] merged = new string[canonicalHeader.Count];
                        CopyMappedColumns(row, merged, sourceToCanon);
                        // PlateID is filled from the fallback when blank. A blank Plate then
                        // copies PlateID, so a row with PlateID "P7" and no Plate gets Plate "P7",
                        // while a row with neither gets the inferred plate in both.
                        string effl = plateFallback;
                        if (plateIdIdx >= 0)
                        {
                            if (string.IsNullOrWhiteSpace(merged[plateIdIdx])) merged[plateIdIdx] = plateFallback;
                            if (!string.IsNullOrWhiteSpace(merged[plateIdIdx])) effl = merged[plateIdIdx];
                        }
                        if (plateCanonIdx >= 0 && string.IsNullOrWhiteSpace(merged[plateCanonIdx]))
                            merged[plateCanonIdx] = effl;
                        WriteDelimitedLine(sw, merged);
                    }
                }
            }
            return outPath;
        }

        private static int CopyHistogramFiles(
            List<SEG_Analysis_Folder> segFolders,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            string outputFolder, BackgroundWorker? bw)
        {
            int copied = 0;
            var allHistFiles = new List<(int idx, string path)>();
            for (int i = 0; i < segFolders.Count; i++)
            {
                SEG_Analysis_Folder sf = segFolders[i];
                if (!caches.TryGetValue(sf, out SegDiscoveryCache? cache)) continue;
                // A file qualifies when its name contains both HIST and BIN in any case. Only
                // .txt, .tsv and .csv files are candidates because the cache keeps nothing else.
                foreach (CachedFile cf in cache.Files.Where(c => Path.GetFileName(c.Path).ToUpperInvariant().Contains("HIST") && Path.GetFileName(c.Path).ToUpperInvariant().Contains("BIN")))
                {
                    allHistFiles.Add((i, cf.Path));
                }
            }
            // At least 1 so the progress division is safe when there are no files.
            int pack = Math.Max(1, allHistFiles.Count);
            foreach ((int sfIdx, string srcPath) in allHistFiles)
            {
                string dstPath = Path.Combine(outputFolder, Path.GetFileName(srcPath));
                // A name clash gets the 1-based folder position appended: "Hist_Bin.txt" from the
                // second folder becomes "Hist_Bin_2.txt". Copying never overwrites, so if that
                // name is also taken the copy throws and a warning is reported.
                if (File.Exists(dstPath))
                {
                    string baseName = Path.GetFileNameWithoutExtension(srcPath);
                    string ext = Path.GetExtension(srcPath);
                    dstPath = Path.Combine(outputFolder, baseName + "_" + (sfIdx + 1) + ext);
                }
                try
                {
                    long sizeMb = new FileInfo(srcPath).Length / (1024 * 1024);
                    // Maps the count copied so far into the 80–99 progress band.
                    int pct = 80 + (int)Math.Round((double)copied / pack * 19);
                    ReportProgress(bw, pct, "Copying " + Path.GetFileName(srcPath)
                        + " (" + sizeMb + " MB)");
                    File.Copy(srcPath, dstPath, false);
                    copied++;
                }
                catch (Exception ex)
                {
                    // A failed copy is reported and skipped; the remaining files are still copied
                    // and only successes are counted.
                    ReportProgress(bw, 0, "Warning: could not copy " + Path.GetFileName(srcPath) + " — " + ex.Message);
                }
            }
            return copied;
        }

        private static string DisambiguateDestination(string destPath)
        {
            // Returns the path unchanged when it is free, otherwise the first free "_n" variant:
            // "out.txt" becomes "out_1.txt", then "out_2.txt".
            if (!File.Exists(destPath)) return destPath;
            string dir = Path.GetDirectoryName(destPath) ?? "";
            string stem = Path.GetFileNameWithoutExtension(destPath);
            string ext = Path.GetExtension(destPath);
            int n = 1;
            string candidate;
            do
            {
                candidate = Path.Combine(dir, stem + "_" + n + ext);
                n++;
            }
            while (File.Exists(candidate));
            return candidate;
        }

        private static void MovePlateColumnsFirst(List<string> header)
        {
            // Order matters: each call inserts at index 0, so the name moved last ends up first.
            MoveCanonicalHeader(header, "Plate", 0);
            MoveCanonicalHeader(header, "PlateID", 0);
        }

        private static void MoveCanonicalHeader(List<string> header, string canonicalName, int targetIndex)
        {
            // Matches by normalized name, rewrites any existing spelling to the canonical one and
            // moves it. When no match exists the canonical name is inserted, with the index capped
            // at the list length.
            string canonicalNorm = NormalizeHeader(canonicalName);
            int existing = header.FindIndex(h => NormalizeHeader(h).Equals(canonicalNorm, StringComparison.OrdinalIgnoreCase));
            if (existing < 0)
            {
                header.Insert(Math.Min(targetIndex, header.Count), canonicalName);
                return;
            }
            header[existing] = canonicalName;
            if (existing == targetIndex) return;
            header.RemoveAt(existing);
            header.Insert(Math.Min(targetIndex, header.Count), canonicalName);
        }

        /// <summary>
        /// Scores a file name against one kind by adding and subtracting for substrings; only a
        /// positive total makes the file a candidate in FindBestFile.
        /// </summary>
        private static int ScoreFile(string path, SegFileKind kind)
        {
            string name = Path.GetFileName(path).ToUpperInvariant();
            int score = 0;
            // Penalties keep earlier compiled outputs and summary files from outscoring raw
            // per-folder results.
            if (name.Contains("COMPILE")) score -= 100;
            if (name.Contains("COMPILATION")) score -= 100;
            if (name.Contains("SUMMARY")) score -= 25;
            if (name.Contains("TEMP")) score -= 10;

            // Matching is by plain substring, so short tokens such as DI also hit inside longer
            // words. For example "SegObjsCell_P1.txt" scores 90 for CellMain (CELL +50, SEG +40)
            // and -60 for Agg (CELL -80, SEG +20).
            switch (kind)
            {
                case SegFileKind.CellMain:
                    if (name.Contains("MEASURE")) score += 80;
                    if (name.Contains("RESULT")) score += 70;
                    if (name.Contains("OBJECT")) score += 60;
                    if (name.Contains("CELL")) score += 50;
                    if (name.Contains("SEG")) score += 40;
                    if (name.Contains("ANNOT")) score -= 60;
                    if (name.Contains("IMAGECHECK")) score -= 60;
                    if (name.Contains("RAFT")) score -= 40;
                    if (name.Contains("CROP")) score -= 20;
                    if (name.Contains("AGG")) score -= 80;
                    break;

                case SegFileKind.Raft:
                    if (name.Contains("RAFT")) score += 90;
                    if (name.Contains("CROP")) score += 80;
                    if (name.Contains("IMAGE")) score += 20;
                    if (name.Contains("ANNOT")) score -= 70;
                    if (name.Contains("IMAGECHECK")) score -= 70;
                    if (name.Contains("AGG")) score -= 60;
                    break;

                case SegFileKind.Annotation:
                    if (name.Contains("ANNOT")) score += 100;
                    if (name.Contains("IMAGECHECK")) score += 90;
                    if (name.Contains("CHECK")) score += 40;
                    if (name.Contains("RAFT")) score -= 30;
                    if (name.Contains("AGG")) score -= 60;
                    break;

                case SegFileKind.Agg:
                    if (name.Contains("AGG")) score += 100;
                    if (name.Contains("AVERAGE")) score += 60;
                    if (name.Contains("MEAN")) score += 40;
                    if (name.Contains("SEG")) score += 20;
                    if (name.Contains("OBJECT")) score -= 80;
                    if (name.Contains("CELL")) score -= 80;
                    if (name.Contains("ANNOT")) score -= 60;
                    if (name.Contains("RAFT")) score -= 40;
                    if (name.Contains("CROP")) score -= 40;
                    if (name.Contains("HIST")) score -= 60;
                    if (name.Contains("BIN")) score -= 40;
                    break;

                case SegFileKind.DI:
                    if (name.Contains("DI")) score += 90;
                    if (name.Contains("DEGEN")) score += 80;
                    if (name.Contains("INDEX")) score += 30;
                    if (name.Contains("SEG")) score += 20;
                    if (name.Contains("AGG")) score -= 60;
                    if (name.Contains("OBJECT")) score -= 80;
                    if (name.Contains("CELL")) score -= 80;
                    if (name.Contains("HIST")) score -= 80;
                    if (name.Contains("BIN")) score -= 60;
                    if (name.Contains("ANNOT")) score -= 60;
                    if (name.Contains("RAFT")) score -= 40;
                    if (name.Contains("CROP")) score -= 40;
                    break;

                case SegFileKind.Spots:
                    if (name.Contains("SPOT")) score += 100;
                    if (name.Contains("SEG")) score += 30;
                    // For example "SegSpots_P1.txt" scores 210 for Spots: SPOT +100, SEG +30 and
                    // the SEGSPOTS prefix +80.
                    if (name.StartsWith("SEGSPOTS", StringComparison.OrdinalIgnoreCase)) score += 80;
                    if (name.Contains("OBJECT")) score -= 30;
                    if (name.Contains("CELL")) score -= 30;
                    if (name.Contains("AGG")) score -= 80;
                    if (name.Contains("DI")) score -= 80;
                    if (name.Contains("HIST")) score -= 80;
                    if (name.Contains("BIN")) score -= 60;
                    if (name.Contains("ANNOT")) score -= 80;
                    break;

                case SegFileKind.Histogram:
                    if (name.Contains("HIST")) score += 100;
                    if (name.Contains("BIN")) score += 90;
                    if (name.Contains("SEG")) score += 20;
                    if (name.Contains("AGG")) score -= 80;
                    if (name.Contains("CELL")) score -= 40;
                    if (name.Contains("DI")) score -= 60;
                    if (name.Contains("ANNOT")) score -= 80;
                    break;
            }
            return score;
        }

        private static string FindBestFile(
            SEG_Analysis_Folder sf,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            SegFileKind kind)
        {
            // A folder without a discovery cache has no files of any kind.
            if (!caches.TryGetValue(sf, out SegDiscoveryCache? cache)) return string.Empty;
            string? best = null;
            int bestScore = int.MinValue;
            foreach (CachedFile cf in cache.Files)
            {
                int s = cf.Scores[kind];
                // Non-positive scores are skipped before any file is opened, so header reads only
                // happen for plausible names.
                if (s <= 0) continue;
                string[] h = cache.GetHeader(cf);
                if (h.Length == 0) continue;
                // Each kind adds a header shape test. DI also requires a data row, and Histogram
                // always fails here.
                bool ok = kind switch
                {
                    SegFileKind.CellMain => LooksLikeCellTable(h),
                    SegFileKind.Agg => LooksLikeAggTable(h),
                    SegFileKind.DI => LooksLikeDITable(h) && cache.HasDataRows(cf),
                    SegFileKind.Spots => LooksLikeSpotTable(h),
                    SegFileKind.Raft => DiscoverRaftHeaders(h).Length > 0,
                    SegFileKind.Annotation => DiscoverAnnotationHeaders(h).Length > 0,
                    _ => false,
                };
                if (!ok) continue;
                // Strictly greater, so on equal scores the file enumerated first wins.
                if (s > bestScore) { bestScore = s; best = cf.Path; }
            }
            return best ?? string.Empty;
        }

        private static bool LooksLikeCellTable(string[] header)
        {
            // Requires PlateID, a well column, FOV and an object or crop identifier. Spot columns
            // disqualify the file so that spot tables carrying OBJECTID are not taken as Cell
            // tables.
            HashSet<string> set = ToHeaderSet(header);
            bool plate = set.Contains("PLATEID");
            bool well = set.Contains("WELLLABEL") || set.Contains("WELL");
            bool fov = set.Contains("FOV");
            bool obj = set.Contains("OBJECTID") || set.Contains("OBJID") || set.Contains("CROPIMAGENAME");
            bool spot = set.Contains("SPOTNAME") || set.Contains("SPOTINDEX") || set.Contains("SPOTX");
            return plate && well && fov && obj && !spot;
        }

        private static bool LooksLikeAggTable(string[] header)
        {
            HashSet<string> set = ToHeaderSet(header);
            // KEY must be a column named exactly Key after normalization; "Agg Key" normalizes to
            // AGGKEY and does not count. An object ID column disqualifies the file as per-object
            // data.
            bool key = set.Contains("KEY");
            bool count = set.Contains("OBJECTS") || set.Contains("OBJECTCOUNT") || set.Contains("COUNT");
            bool obj = set.Contains("OBJECTID") || set.Contains("OBJID");
            return key && count && !obj;
        }

        private static bool LooksLikeDITable(string[] header)
        {
            // Needs plate, well, FOV, a channel column, and at least one of DI, FAA or TAA.
            HashSet<string> set = ToHeaderSet(header);
            bool plate = set.Contains("PLATEID");
            bool well = set.Contains("WELLLABEL") || set.Contains("WELL");
            bool fov = set.Contains("FOV");
            bool ch = set.Contains("CH") || set.Contains("CHANNEL");
            bool di = set.Contains("DI") || set.Contains("FAA") || set.Contains("TAA");
            return plate && well && fov && ch && di;
        }

        private static bool LooksLikeSpotTable(string[] header)
        {
            // Needs a spot measure column, both spot coordinates, and a plate/well position or
            // object ID.
            HashSet<string> set = ToHeaderSet(header);
            bool spotMeasure = set.Contains("SPOTNAME") || set.Contains("SPOTWV") || set.Contains("SPOTINDEX");
            bool spotXY = set.Contains("SPOTX") && set.Contains("SPOTY");
            bool xumYum = set.Contains("PLATEXUM") || set.Contains("WELLXUM") || set.Contains("OBJECTID");
            return spotMeasure && spotXY && xumYum;
        }

        private static bool IsEmptyImageCheckValue(string value)
        {
            // Whitespace and the "-" sentinel both count as no ImageCheck value.
            return string.IsNullOrWhiteSpace(value) ||
                   string.Equals(value.Trim(), EmptyImageCheckSentinel,
                                 StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers raft columns found inside the Cell file itself when it has RAFTID, CROPIMAGENAME
        /// or CROPSAVEPATH; otherwise reads them from the best Raft file. Any exception yields no
        /// raft columns.
        /// </summary>
        private static string[] DiscoverFolderRaftHeaders(
            SEG_Analysis_Folder sf,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches)
        {
            try
            {
                string cellMain = FindBestFile(sf, caches, SegFileKind.CellMain);
                if (!string.IsNullOrWhiteSpace(cellMain))
                {
                    string[] cellHeader = ReadHeaderCached(cellMain, caches);
                    if (cellHeader.Length > 0)
                    {
                        HashSet<string> set = ToHeaderSet(cellHeader);
                        if (set.Contains("RAFTID") || set.Contains("CROPIMAGENAME") || set.Contains("CROPSAVEPATH"))
                        {
                            string[] fromCell = DiscoverRaftHeaders(cellHeader);
                            if (fromCell.Length > 0) return fromCell;
                        }
                    }
                }
                string raft = FindBestFile(sf, caches, SegFileKind.Raft);
                if (string.IsNullOrWhiteSpace(raft)) return Array.Empty<string>();
                string[] header = ReadHeaderCached(raft, caches);
                if (header.Length == 0) return Array.Empty<string>();
                return DiscoverRaftHeaders(header);
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Same strategy as the raft discovery, using annotation and ImageCheck info columns in the
        /// Cell file before falling back to the best Annotation file.
        /// </summary>
        private static string[] DiscoverFolderAnnotationHeaders(
            SEG_Analysis_Folder sf,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches)
        {
            try
            {
                string cellMain = FindBestFile(sf, caches, SegFileKind.CellMain);
                if (!string.IsNullOrWhiteSpace(cellMain))
                {
                    string[] cellHeader = ReadHeaderCached(cellMain, caches);
                    if (cellHeader.Length > 0)
                    {
                        HashSet<string> set = ToHeaderSet(cellHeader);
                        if (set.Contains("ANNOTATION") || set.Contains("ANNOTATIONLABEL") ||
                            set.Contains("IMAGECHECKINFO") || set.Contains("ANNOTATIONINFO") ||
                            set.Contains("ANNOTATIONDETAILS"))
                        {
                            string[] fromCell = DiscoverAnnotationHeaders(cellHeader);
                            if (fromCell.Length > 0) return fromCell;
                        }
                    }
                }
                string ann = FindBestFile(sf, caches, SegFileKind.Annotation);
                if (string.IsNullOrWhiteSpace(ann)) return Array.Empty<string>();
                string[] header = ReadHeaderCached(ann, caches);
                if (header.Length == 0) return Array.Empty<string>();
                return DiscoverAnnotationHeaders(header);
            }
            catch { return Array.Empty<string>(); }
        }

        private static string NormalizeRowKeyValue(string? s)
        {
            // Blank values become "", and the rest are trimmed with surrounding quotes removed, so
            // quoted and unquoted keys match.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            return s.Trim().Trim('"');
        }

        /// <summary>
        /// Column positions of the key fields in one table, with -1 where a column is absent.
        /// GetCell(row, -1) returns "", so missing columns simply contribute nothing.
        /// </summary>
        private readonly struct RowKeyPlan
        {
            public readonly int SegObjectKey, CropImageName, CropSavePath, AggKey, PlateId, WellLabel, Well, Fov, RaftId, TimePoint;
            public RowKeyPlan(int segObjectKey, int cropImageName, int cropSavePath, int aggKey, int plateId, int wellLabel, int well, int fov, int raftId, int timePoint)
            {
                SegObjectKey = segObjectKey; CropImageName = cropImageName; CropSavePath = cropSavePath;
                AggKey = aggKey; PlateId = plateId; WellLabel = wellLabel; Well = well; Fov = fov; RaftId = raftId;
                TimePoint = timePoint;
            }
        }

        private static RowKeyPlan BuildRowKeyPlan(Dictionary<string, int> idx)
        {
            int Resolve(string name) => idx.TryGetValue(NormalizeHeader(name), out int v) ? v : -1;
            return new RowKeyPlan(
                Resolve("SEG OBJECT KEY"), Resolve("CROPIMAGENAME"), Resolve("CROPSAVEPATH"), Resolve("AGGKEY"),
                Resolve("PLATEID"), Resolve("WELLLABEL"), Resolve("WELL"), Resolve("FOV"), Resolve("RAFTID"),
                Resolve("TIMEPOINT"));
        }

        private static string BuildSegObjectRowKey(string[] row, Dictionary<string, int> idx, string folderName)
            => BuildSegObjectRowKey(row, BuildRowKeyPlan(idx), folderName);

        /// <summary>
        /// Builds the join key between main and side rows. A crop image name (or else the crop save
        /// path) is used as-is with no folder suffix. Next comes an explicit SEG object key.
        /// Otherwise AGGKEY, or plate.well.fov.raft plus the time-point suffix, is used with "."
        /// and the folder appended. For example P1, A01, 3, B2C4, time point 2 and folder Crops
        /// give "P1.A01.3.B2C4.T002.Crops".
        /// </summary>
        private static string BuildSegObjectRowKey(string[] row, RowKeyPlan plan, string folderName)
        {
            string crop = GetCell(row, plan.CropImageName);
            if (string.IsNullOrWhiteSpace(crop)) crop = GetCell(row, plan.CropSavePath);
            crop = NormalizeRowKeyValue(crop);
            if (!string.IsNullOrWhiteSpace(crop)) return crop;

            string explicitKey = NormalizeRowKeyValue(GetCell(row, plan.SegObjectKey));
            if (!string.IsNullOrWhiteSpace(explicitKey)) return explicitKey;

            string aggKey = GetCell(row, plan.AggKey);
            if (string.IsNullOrWhiteSpace(aggKey))
            {
                string plateId = GetCell(row, plan.PlateId);
                string wellLabel = GetCell(row, plan.WellLabel);
                if (string.IsNullOrWhiteSpace(wellLabel)) wellLabel = GetCell(row, plan.Well);
                string fov = GetCell(row, plan.Fov);
                string raftId = GetCell(row, plan.RaftId);
                string timePoint = GetCell(row, plan.TimePoint);
                aggKey = BuildAggKey(plateId, wellLabel, fov, raftId, timePoint);
            }
            aggKey = NormalizeRowKeyValue(aggKey);
            folderName = NormalizeRowKeyValue(folderName);
            if (string.IsNullOrWhiteSpace(aggKey)) return string.Empty;
            if (!string.IsNullOrWhiteSpace(folderName)) return aggKey + "." + folderName;
            return aggKey;
        }

        /// <summary>
        /// Collects RAFTID, CROPIMAGENAME, CROPSAVEPATH and any column starting with RAFT, then
        /// appends RAFTID, CROPIMAGENAME and CROPIMAGEFOLDER when missing. The result is therefore
        /// never empty, and the Raft shape test in FindBestFile accepts any non-empty header,
        /// leaving selection to the score.
        /// </summary>
        private static string[] DiscoverRaftHeaders(string[] header)
        {
            List<string> cols = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void TryAdd(string name)
            {
                string norm = NormalizeHeader(name);
                if (seen.Add(norm)) cols.Add(name);
            }
            foreach (string h in header)
            {
                string n = NormalizeHeader(h);
                if (n == "RAFTID" || n == "CROPIMAGENAME" || n == "CROPSAVEPATH" || n.StartsWith("RAFT"))
                {
                    TryAdd(h);
                }
            }
            if (!seen.Contains("RAFTID")) TryAdd("RAFTID");
            if (!seen.Contains("CROPIMAGENAME")) TryAdd("CROPIMAGENAME");
            if (!seen.Contains("CROPIMAGEFOLDER")) TryAdd("CROPIMAGEFOLDER");
            return cols.ToArray();
        }

        /// <summary>
        /// Takes annotation-like and ImageCheck-like columns. When there are none, it takes every
        /// column except the identifiers, so a header of PlateID, Well, FOV and Label yields
        /// ["Label"].
        /// </summary>
        private static string[] DiscoverAnnotationHeaders(string[] header)
        {
            List<string> cols = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string h in header)
            {
                string n = NormalizeHeader(h);
                if (n == "ANNOTATION" || n == "ANNOTATIONLABEL" || n == "ANNOTATIONINFO" ||
                    n == "ANNOTATIONDETAILS" || n == "IMAGECHECKINFO" ||
                    n.Contains("ANNOT") || n.Contains("IMAGECHECK"))
                {
                    if (seen.Add(n)) cols.Add(h);
                }
            }
            if (cols.Count == 0)
            {
                foreach (string h in header)
                {
                    string n = NormalizeHeader(h);
                    if (n == "AGGKEY" || n == "PLATEID" || n == "WELLLABEL" || n == "WELL" || n == "FOV" ||
                        n == "RAFTID" || n == "OBJECTID" || n == "OBJID" || n == "CROPIMAGENAME") continue;
                    if (seen.Add(n)) cols.Add(h);
                }
            }
            return cols.ToArray();
        }

        /// <summary>
        /// Reads a side table into key → values aligned with outHeaders. Without a side file it
        /// falls back to the Cell file. For duplicate keys the last row wins.
        /// </summary>
        private static Dictionary<string, string[]> TryLoadSideData(
            SEG_Analysis_Folder sf,
            Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches,
            SegFileKind kind,
            string[] outHeaders,
            string folderName)
        {
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string file = FindBestFile(sf, caches, kind);
            if (string.IsNullOrWhiteSpace(file))
                file = FindBestFile(sf, caches, SegFileKind.CellMain);
            if (string.IsNullOrWhiteSpace(file)) return result;
            DelimitedTable? table = ReadDelimitedTableCached(file, caches);
            if (table == null) return result;
            Dictionary<string, int> sourceIndex = BuildHeaderIndex(table.Header);
            RowKeyPlan keyPlan = BuildRowKeyPlan(sourceIndex);
            int[]? sourceForOut = BuildSideDataSourceMap(outHeaders, sourceIndex);
            // A table with no column that BuildSegObjectRowKey could key on contributes nothing.
            if (!sourceIndex.ContainsKey("SEGOBJECTKEY") &&
                !sourceIndex.ContainsKey("CROPIMAGENAME") &&
                !sourceIndex.ContainsKey("CROPSAVEPATH") &&
                !sourceIndex.ContainsKey("AGGKEY") &&
                !(sourceIndex.ContainsKey("PLATEID") &&
                  (sourceIndex.ContainsKey("WELLLABEL") || sourceIndex.ContainsKey("WELL")) &&
                  sourceIndex.ContainsKey("FOV"))) return result;
            foreach (string[] row in table.Rows)
            {
                // The folder comes from the row's own crop path when it has a directory part,
                // otherwise from the folder passed in. This folder feeds both the key suffix and
                // the CROPIMAGEFOLDER value.
                string crop = GetCell(row, keyPlan.CropImageName);
                string? rowFolder = string.IsNullOrWhiteSpace(crop)
                    ? null
                    : TryExtractFolderNameFromCropImage(crop);
                string effectiveFolder = string.IsNullOrWhiteSpace(rowFolder)
                    ? folderName : rowFolder;
                string key = BuildJoinKey(row, keyPlan, effectiveFolder);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    string[] vals = new string[outHeaders.Length];
                    for (int i = 0; i < outHeaders.Length; i++)
                    {
                        int srcIdx = sourceForOut![i];
                        if (srcIdx == CropImageFolderSentinel) vals[i] = rowFolder ?? "";
                        else if (srcIdx >= 0 && srcIdx < row.Length) vals[i] = row[srcIdx] ?? "";
                        else vals[i] = "";
                    }
                    result[key] = vals;
                }
            }
            return result;
        }

        private static string BuildAggKey(string plateId, string wellLabel, string fov, string raftId)
            => BuildAggKey(plateId, wellLabel, fov, raftId, null);

        /// <summary>
        /// Joins the four parts with '.' and adds the time-point suffix only when there is one. For
        /// example P1, A01, 3, B2C4 and "T1" give "P1.A01.3.B2C4".
        /// </summary>
        private static string BuildAggKey(string plateId, string wellLabel, string fov, string raftId, string? timePoint)
        {
            string baseKey = plateId + "." + wellLabel + "." + fov + "." + raftId;
            string suffix = NormalizeTimepointSuffix(timePoint);
            return suffix.Length == 0 ? baseKey : baseKey + suffix;
        }

        /// <summary>
        /// TimePoint suffix contract: blank/null -> "" (no suffix),
        /// N>1 -> ".T00N", N==1 -> "" (drop),
        /// "T00N" / ".T00N" inputs -> same numeric rule,
        /// unrecognised -> ".&lt;value&gt;".
        /// </summary>
        private static string NormalizeTimepointSuffix(string? timePoint)
        {
            // Further cases: "3" gives ".T003", "0" or negatives give "", 1234 gives ".T1234",
            // ".tbase" gives ".TBASE" (a .T prefix keeps the upper-cased value), and "Day2" gives
            // ".Day2".
            if (string.IsNullOrWhiteSpace(timePoint)) return "";
            string tp = timePoint.Trim().Trim('"');
            if (tp.Length == 0) return "";
            if (tp.StartsWith(".T", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(tp.Substring(2), out int n)) return Format(n);
                return tp.ToUpperInvariant();
            }
            if (tp.StartsWith("T", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(tp.Substring(1), out int n1)) return Format(n1);
            if (int.TryParse(tp, out int n2)) return Format(n2);
            return "." + tp;

            static string Format(int n) => n > 1 ? $".T{n:D3}" : string.Empty;
        }

        private static string BuildJoinKey(string[] row, Dictionary<string, int> idx, string folderName)
            => BuildSegObjectRowKey(row, idx, folderName);

        private static string BuildJoinKey(string[] row, RowKeyPlan plan, string folderName)
            => BuildSegObjectRowKey(row, plan, folderName);

        private static string BuildCompilationKey(string[] row, Dictionary<string, int> idx, string folderName)
            => BuildSegObjectRowKey(row, idx, folderName);

        private static string BuildCompilationKey(string[] row, RowKeyPlan plan, string folderName)
            => BuildSegObjectRowKey(row, plan, folderName);

        internal static string GetSegFolderPath(SEG_Analysis_Folder sf)
        {
            // Probes the path members on the folder object first, then on its Parent. Only a value
            // naming an existing directory is accepted, and "" means nothing was found.
            foreach (string candidate in PathPropertyNames)
            {
                string value = TryGetStringMember(sf, candidate);
                if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value)) return value;
            }
            object? parent = TryGetObjectMember(sf, "Parent");
            if (parent != null)
            {
                foreach (string candidate in PathPropertyNames)
                {
                    string value = TryGetStringMember(parent, candidate);
                    if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value)) return value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Tries the parent object's FullPath, then the SEG folder and each ancestor up to the
        /// root, nearest first. The first directory where ScanLayout.TryLoad succeeds supplies the
        /// layout.
        /// </summary>
        private static ScanLayout? FindScanLayout(SEG_Analysis_Folder sf)
        {
            var candidateDirectories = new List<string>();
            object? parent = TryGetObjectMember(sf, "Parent");
            if (parent != null)
                AddCandidateDirectory(TryGetStringMember(parent, "FullPath"), candidateDirectories);

            string segPath = GetSegFolderPath(sf);
            try
            {
                DirectoryInfo? current = string.IsNullOrWhiteSpace(segPath) ? null : new DirectoryInfo(segPath);
                while (current != null)
                {
                    AddCandidateDirectory(current.FullName, candidateDirectories);
                    current = current.Parent;
                }
            }
            catch { }

            foreach (string candidateDirectory in candidateDirectories)
            {
                ScanLayout? layout = ScanLayout.TryLoad(candidateDirectory);
                if (layout != null) return layout;
            }
            return null;
        }

        private static void AddCandidateDirectory(string? directory, List<string> candidateDirectories)
        {
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) &&
                !candidateDirectories.Contains(directory, StringComparer.OrdinalIgnoreCase))
                candidateDirectories.Add(directory);
        }

        internal static string GetSegDisplayName(SEG_Analysis_Folder sf)
        {
            // Falls back to "SEG" for a null folder or an unresolvable path; otherwise uses the
            // folder's own directory name.
            if (sf == null) return "SEG";
            string p = GetSegFolderPath(sf);
            if (!string.IsNullOrWhiteSpace(p)) return new DirectoryInfo(p).Name;
            return "SEG";
        }

        /// <summary>
        /// Priority is the folder's PlateID member, the parent's PlateID, the file-name pattern,
        /// then the SEG folder's parent directory name (or its own name at a root), and finally "".
        /// </summary>
        private static string InferPlateId(SEG_Analysis_Folder sf, string filePath)
        {
            string fromFolder = TryGetStringMember(sf, "PlateID");
            if (!string.IsNullOrWhiteSpace(fromFolder)) return fromFolder.Trim();
            string fromParent = TryGetStringMember(TryGetObjectMember(sf, "Parent"), "PlateID");
            if (!string.IsNullOrWhiteSpace(fromParent)) return fromParent.Trim();
            // The known prefix and an optional underscore are stripped from the file name:
            // "SegSpots_P1234" gives "P1234" and "SegDIPlate9" gives "Plate9".
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(filePath) ?? "",
                "^(?:SegSpots|SegObjsCell|SegObjsAgg|SegDI)_?(?<plate>.+)$",
                RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups["plate"].Value.Trim();
            string folderPath = GetSegFolderPath(sf);
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);
                return di.Parent?.Name ?? di.Name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses the first row whose CROPIMAGENAME has a directory part, taking that directory's
        /// last segment. Then folder members holding a directory or a crop-style path are tried,
        /// then the SEG folder's own name, and finally "SEG".
        /// </summary>
        private static string GetCropImageFolderName(SEG_Analysis_Folder sf, Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches, DelimitedTable mainTable)
        {
            Dictionary<string, int> idx = BuildHeaderIndex(mainTable.Header);
            int cropIdx;
            if (idx.TryGetValue(NormalizeHeader("CROPIMAGENAME"), out cropIdx))
            {
                foreach (string[] row in mainTable.Rows)
                {
                    if (cropIdx < 0 || cropIdx >= row.Length) continue;
                    string? folder = TryExtractFolderNameFromCropImage(row[cropIdx]);
                    if (!string.IsNullOrWhiteSpace(folder)) return folder;
                }
            }
            foreach (string candidate in new[] { "CropImageFolder", "CropImagesFolder", "CropFolder", "ImageDestFolder", "DestFolder", "OutputFolder", "FolderPath", "Path" })
            {
                string v = TryGetStringMember(sf, candidate);
                if (string.IsNullOrWhiteSpace(v)) continue;
                if (Directory.Exists(v)) return new DirectoryInfo(v).Name;
                string? folder = TryExtractFolderNameFromCropImage(v);
                if (!string.IsNullOrWhiteSpace(folder)) return folder;
            }
            string sfPath = GetSegFolderPath(sf);
            if (!string.IsNullOrWhiteSpace(sfPath)) return new DirectoryInfo(sfPath).Name;
            return "SEG";
        }

        private static string? TryExtractFolderNameFromCropImage(string? cropImageName)
        {
            if (string.IsNullOrWhiteSpace(cropImageName)) return null;
            // Backslashes become the platform separator so Windows-style paths resolve on any OS.
            // A bare file name has no separator and yields null, so "run1/crops/img.png" gives
            // "crops" but "img.png" gives nothing.
            string value = cropImageName.Trim().Trim('"').Replace('\\', Path.DirectorySeparatorChar);
            try
            {
                if (value.IndexOfAny(new[] { '\\', '/' }) >= 0)
                {
                    string? dir = Path.GetDirectoryName(value);
                    if (!string.IsNullOrWhiteSpace(dir)) return new DirectoryInfo(dir).Name;
                }
            }
            catch { }
            return null;
        }

        internal static DelimitedTable? ReadDelimitedTableAuto(string path)
        {
            // Splits on the delimiter literally, without interpreting quotes. A header that does
            // not split into at least two fields rejects that delimiter.
            static DelimitedTable? Try(string path, string delim)
            {
                try
                {
                    DelimitedTable table = new DelimitedTable();
                    using (StreamReader sr = new StreamReader(path))
                    {
                        string? first = sr.ReadLine();
                        if (first == null) return null;
                        table.Header = first.Split(new[] { delim }, StringSplitOptions.None);
                        if (table.Header.Length <= 1) return null;
                        while (!sr.EndOfStream)
                        {
                            string? line = sr.ReadLine();
                            if (line == null) break;
                            table.Rows.Add(line.Split(new[] { delim }, StringSplitOptions.None));
                        }
                    }
                    return table;
                }
                catch { return null; }
            }
            // Tab is tried first, so a tab-delimited file whose cells contain commas is not split
            // on the commas.
            return Try(path, "\t") ?? Try(path, ",");
        }

        /// <summary>
        /// Applies the same tab-then-comma rule to the first line only; a single-field header gives
        /// null.
        /// </summary>
        internal static string[]? ReadHeaderOnly(string path)
        {
            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    string? first = sr.ReadLine();
                    if (first == null) return null;
                    string[] tab = first.Split('\t');
                    if (tab.Length > 1) return tab;
                    string[] comma = first.Split(',');
                    return comma.Length > 1 ? comma : null;
                }
            }
            catch { return null; }
        }

        private static bool FileHasDataRow(string path)
        {
            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    // True when a second line exists, whatever it contains.
                    if (sr.ReadLine() == null) return false;
                    return sr.ReadLine() != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Searches every folder cache for the path, compared case-insensitively, so a header
        /// already read during discovery is reused. Paths outside the caches are read directly.
        /// </summary>
        private static string[] ReadHeaderCached(string path, Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches)
        {
            if (string.IsNullOrWhiteSpace(path)) return Array.Empty<string>();
            foreach (SegDiscoveryCache cache in caches.Values)
            {
                CachedFile? cf = cache.Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (cf != null) return cache.GetHeader(cf);
            }
            return ReadHeaderOnly(path) ?? Array.Empty<string>();
        }

        /// <summary>
        /// Same lookup as ReadHeaderCached, for the data-row flag.
        /// </summary>
        private static bool HasDataRowsCached(string path, Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            foreach (SegDiscoveryCache cache in caches.Values)
            {
                CachedFile? cf = cache.Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (cf != null) return cache.HasDataRows(cf);
            }
            return FileHasDataRow(path);
        }

        /// <summary>
        /// Same lookup, for the full table. The table stays in its cache, so reading the same file
        /// again for side data costs nothing.
        /// </summary>
        private static DelimitedTable? ReadDelimitedTableCached(string path, Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> caches)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            foreach (SegDiscoveryCache cache in caches.Values)
            {
                CachedFile? cf = cache.Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (cf != null) return cache.GetTable(cf);
            }
            return ReadDelimitedTableAuto(path);
        }

        private static void WriteDelimitedLine(StreamWriter sw, IEnumerable<string> fields)
        {
            // Fields are tab-separated, and the line ends with the writer's newline.
            bool first = true;
            foreach (string field in fields)
            {
                if (!first) sw.Write('\t');
                WriteEscapedField(sw, field);
                first = false;
            }
            sw.WriteLine();
        }

        /// <summary>
        /// Characters that force a field to be quoted. Fields without them are
        /// written straight from a span; quotes inside quoted fields are doubled.
        /// </summary>
        private static readonly System.Buffers.SearchValues<char> TsvEscapeChars =
            System.Buffers.SearchValues.Create(new char[] { '\t', '\r', '\n', '"' });

        private static void WriteEscapedField(StreamWriter sw, string value)
        {
            // Null arises for canonical columns a source row did not supply and is written as an
            // empty field.
            if (value == null) value = string.Empty;
            ReadOnlySpan<char> span = value.AsSpan();
            // Fields without tabs, line breaks or quotes are written directly.
            if (span.IndexOfAny(TsvEscapeChars) < 0) { sw.Write(span); return; }
            sw.Write('"');
            int start = 0;
            while (start < span.Length)
            {
                // Copies the text between quotes and doubles each quote, so a"b is written as
                // "a""b" and a field holding a tab is written inside quotes.
                int q = span[start..].IndexOf('"');
                if (q < 0) { sw.Write(span[start..]); break; }
                if (q > 0) sw.Write(span.Slice(start, q));
                sw.Write("\"\"");
                start += q + 1;
            }
            sw.Write('"');
        }

        /// <summary>
        /// Removes whitespace, underscores, hyphens, dots, slashes, backslashes and parentheses:
        /// "Plate X (um)" becomes "PLATEXUM" once upper-cased.
        /// </summary>
        public static Regex normalizeHeader = new Regex(@"[\s_\-./\\()]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.NonBacktracking);

        internal static string NormalizeHeader(string s)
        {
            // Blank headers normalize to "", so at most one blank column is indexed.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            return normalizeHeader.Replace(s.Trim().ToUpperInvariant(), "");
        }

        /// <summary>
        /// For duplicate normalized names the first position wins, so a repeated column never
        /// shadows the earlier one.
        /// </summary>
        internal static Dictionary<string, int> BuildHeaderIndex(IReadOnlyList<string> header)
        {
            Dictionary<string, int> idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Count; i++)
            {
                string key = NormalizeHeader(header[i]);
                if (!idx.ContainsKey(key)) idx[key] = i;
            }
            return idx;
        }

        private static int[]? BuildColumnCopyMap(IReadOnlyList<string> sourceHeader, Dictionary<string, int> canonicalIndex)
        {
            // Each source column maps to its canonical position, or -1 when it has no output
            // column. Two source columns with the same normalized name map to the same target, and
            // the later one overwrites in CopyMappedColumns.
            int[] map = new int[sourceHeader.Count];
            Array.Fill(map, -1);
            for (int i = 0; i < sourceHeader.Count; i++)
            {
                string key = NormalizeHeader(sourceHeader[i]);
                if (canonicalIndex.TryGetValue(key, out int target)) map[i] = target;
            }
            return map;
        }

        private static int[] BuildHeaderToCanonicalMap(IReadOnlyList<string> headers, Dictionary<string, int> canonicalIndex)
        {
            int[] map = new int[headers.Count];
            Array.Fill(map, -1);
            for (int i = 0; i < headers.Count; i++)
            {
                string key = NormalizeHeader(headers[i]);
                if (canonicalIndex.TryGetValue(key, out int target)) map[i] = target;
            }
            return map;
        }

        private static int[]? BuildSideDataSourceMap(IReadOnlyList<string> outHeaders, Dictionary<string, int> sourceIndex)
        {
            // CROPIMAGEFOLDER always gets the sentinel, even when the source has such a column, so
            // its value comes from the row's crop path.
            int[] map = new int[outHeaders.Count];
            Array.Fill(map, -1);
            for (int i = 0; i < outHeaders.Count; i++)
            {
                string key = NormalizeHeader(outHeaders[i]);
                if (key == "CROPIMAGEFOLDER")
                {
                    map[i] = CropImageFolderSentinel;
                    continue;
                }
                if (sourceIndex.TryGetValue(key, out int src)) map[i] = src;
            }
            return map;
        }

        private static void CopyMappedColumns(string[] sourceRow, string[] outRow, int[]? sourceToCanonical)
        {
            // Short rows leave their missing targets null, and cells beyond the source header are
            // ignored.
            int n = Math.Min(sourceRow.Length, sourceToCanonical!.Length);
            for (int i = 0; i < n; i++)
            {
                int target = sourceToCanonical[i];
                if (target >= 0 && target < outRow.Length) outRow[target] = sourceRow[i];
            }
        }

        private static HashSet<string> ToHeaderSet(IEnumerable<string> header)
        {
            return new HashSet<string>(header.Select(NormalizeHeader), StringComparer.OrdinalIgnoreCase);
        }

        private static void AddMissingColumns(List<string> header, IEnumerable<string> extraCols)
        {
            // New columns go on the end and keep their own spelling; a name already present under
            // any spelling is not added.
            HashSet<string> seen = new HashSet<string>(header.Select(NormalizeHeader), StringComparer.OrdinalIgnoreCase);
            foreach (string c in extraCols)
            {
                string key = NormalizeHeader(c);
                if (seen.Add(key)) header.Add(c);
            }
        }

        private static string GetCell(string[] row, Dictionary<string, int> idx, string headerName)
        {
            int i;
            if (idx.TryGetValue(NormalizeHeader(headerName), out i) && i >= 0 && i < row.Length) return row[i] ?? string.Empty;
            return string.Empty;
        }

        private static string GetCell(string[] row, int index)
        {
            if (index < 0 || index >= row.Length) return string.Empty;
            return row[index] ?? string.Empty;
        }

        /// <summary>
        /// Looks up a property, then a field, by case-insensitive name, public or not. A null
        /// object or an unknown member yields null.
        /// </summary>
        private static object? TryGetObjectMember(object? obj, string memberName)
        {
            if (obj == null) return null;
            Type type = obj.GetType();
            PropertyInfo? p = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (p != null) return p.GetValue(obj);
            FieldInfo? f = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            return f?.GetValue(obj);
        }

        /// <summary>
        /// A missing member becomes "", so callers only need to check for blank strings.
        /// </summary>
        private static string TryGetStringMember(object? obj, string memberName) =>
            Convert.ToString(TryGetObjectMember(obj, memberName)) ?? string.Empty;

        /// <summary>
        /// Pre-flight check: confirms each chosen SEG folder exists and holds
        /// at least one recognised SEG result file.
        /// </summary>
        public static (bool ok, string error) ValidateForCellCompilation(List<SEG_Analysis_Folder> segFolders)
        {
            // Fails on the first folder that is missing or has no result file, naming that folder
            // in the message.
            if (segFolders == null || segFolders.Count == 0) return (false, "No SEG folders selected.");
            foreach (SEG_Analysis_Folder sf in segFolders)
            {
                string folderPath = GetSegFolderPath(sf);
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                    return (false, "Folder not found for " + GetSegDisplayName(sf));
                // A throwaway cache per folder; Compile builds its own caches and lists the
                // folders again.
                var dcache = new SegDiscoveryCache(folderPath);
                var tmpCaches = new Dictionary<SEG_Analysis_Folder, SegDiscoveryCache> { [sf] = dcache };
                // Any of Cell, Agg, DI, Spots or a positively scored histogram file is enough for
                // a folder to pass.
                bool ok = !string.IsNullOrWhiteSpace(FindBestFile(sf, tmpCaches, SegFileKind.CellMain))
                       || !string.IsNullOrWhiteSpace(FindBestFile(sf, tmpCaches, SegFileKind.Agg))
                       || !string.IsNullOrWhiteSpace(FindBestFile(sf, tmpCaches, SegFileKind.DI))
                       || !string.IsNullOrWhiteSpace(FindBestFile(sf, tmpCaches, SegFileKind.Spots))
                       || dcache.Files.Any(cf => cf.Scores.TryGetValue(SegFileKind.Histogram, out int s) && s > 0);
                if (!ok) return (false, "No SEG result files found for " + GetSegDisplayName(sf));
            }
            return (true, string.Empty);
        }
        private static void ReportProgress(BackgroundWorker? bw, int pct, string message)
        {
            // Values are clamped to 0–100, and nothing is sent when there is no worker or it does
            // not report progress.
            if (bw != null && bw.WorkerReportsProgress) bw.ReportProgress(Math.Clamp(pct, 0, 100), message);
        }
        /// <summary>
        /// For example, folder 2 of 8 gives 25. The total is floored at 1 so an empty list cannot
        /// divide by zero.
        /// </summary>
        private static int Pct(int current, int total) =>
            (int)((double)current / (double)Math.Max(1, total) * 100);
    }
}
