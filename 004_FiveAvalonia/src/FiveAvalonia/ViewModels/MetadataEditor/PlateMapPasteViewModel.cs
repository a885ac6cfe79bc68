/*
 * Copies chosen metadata columns from a copied PlateMap payload into the PlateMaps of one or more
 * destination plate folders. Each column carries a source scope, a source join scope, a
 * destination scope and a destination join scope. Source cells are reduced to join keys, then each
 * destination's storage keys are mapped to the same join keys and matching values are written.
 * Paste runs in phases: it builds all source values, then loads and prepares every target, and
 * only if no issue was found anywhere does it apply and save each layout; a save exception partway
 * leaves earlier targets saved, and StatusText reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

using FIVE.VelveRia;

using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels.MetadataEditor;

public sealed class PlateMapPasteViewModel : ObservableObject
{
    /// <summary>
    /// Only read here: writes go to each target's own layout, never to the payload's layout.
    /// </summary>
    private readonly PlateMapCopyPayload _payload;
    /// <summary>
    /// Null folders and folders with blank paths are dropped, and duplicate paths are collapsed
    /// case-insensitively, keeping the first.
    /// </summary>
    private readonly IReadOnlyList<INCELL_Folder> _targets;
    /// <summary>
    /// The public constructor passes null here, so layout.Save(folder) is used; the internal
    /// overload lets another saver be supplied.
    /// </summary>
    private readonly Action<ScanLayout, string> _saveLayout;
    /// <summary>
    /// When true, ApplyWrites clears the destination column from every row before writing, so cells
    /// with no matching source value end up empty.
    /// </summary>
    private bool _replaceExistingValues = true;
    private string _statusText = "Choose fields and coordinate joins, then paste.";

    public PlateMapPasteViewModel(
        PlateMapCopyPayload payload,
        IEnumerable<INCELL_Folder> targets)
        : this(payload, targets, null)
    {
    }

    internal PlateMapPasteViewModel(
        PlateMapCopyPayload payload,
        IEnumerable<INCELL_Folder> targets,
        Action<ScanLayout, string>? saveLayout)
    {
        _payload = payload ?? throw new ArgumentNullException(nameof(payload));
        _targets = (targets ?? Enumerable.Empty<INCELL_Folder>())
            .Where(folder => folder != null && !string.IsNullOrWhiteSpace(folder.FullPath))
            .GroupBy(folder => folder.FullPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        _saveLayout = saveLayout ?? ((layout, folder) => layout.Save(folder));

        // Order matters: OptionFor falls back to index 0, so any unrecognised scope becomes Well.
        ScopeOptions = new ReadOnlyCollection<PlateMapScopeOption>(new[]
        {
            new PlateMapScopeOption("well", "Well"),
            new PlateMapScopeOption("row", "Row"),
            new PlateMapScopeOption("column", "Column"),
            new PlateMapScopeOption("plate", "Whole plate")
        });

        Columns = new ObservableCollection<PlateMapPasteColumnViewModel>();
        // Blank column names are skipped; each column's source scope comes from the payload
        // layout's scope for that column.
        foreach (var column in _payload.Layout.Columns ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(column))
                continue;

            var sourceScope = OptionFor(_payload.Layout.GetColumnScope(column));
            Columns.Add(new PlateMapPasteColumnViewModel(
                column,
                sourceScope,
                ScopeOptions));
        }
    }

    public ObservableCollection<PlateMapPasteColumnViewModel> Columns { get; }

    public IReadOnlyList<PlateMapScopeOption> ScopeOptions { get; }

    public string Title => $"Paste PlateMap - {_payload.SourcePlateId}";

    public string SourceSummary
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_payload.SourcePlateId))
                return $"Source: {_payload.SourcePlateId}";
            return "Copied source PlateMap";
        }
    }

    /// <summary>
    /// Picks the singular wording only for exactly one target, so zero reads "0 selected plates".
    /// </summary>
    public string TargetSummary =>
        _targets.Count == 1
            ? "Paste into 1 selected plate"
            : $"Paste into {_targets.Count} selected plates";

    public bool ReplaceExistingValues
    {
        get => _replaceExistingValues;
        set => SetProperty(ref _replaceExistingValues, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Returns true only when every selected column and every target passed validation and saved
    /// without an exception.
    /// </summary>
    public bool Paste()
    {
        var selectedColumns = Columns
            .Where(column => column.IsIncluded)
            .ToList();
        if (selectedColumns.Count == 0)
        {
            StatusText = "Select at least one metadata field to paste.";
            return false;
        }

        if (_targets.Count == 0)
        {
            StatusText = "Select at least one destination plate before pasting.";
            return false;
        }

        // Phase one: every selected column is checked instead of stopping at the first failure, so
        // the status can list all source problems together.
        var sourceWrites =
            new Dictionary<PlateMapPasteColumnViewModel, Dictionary<string, string>>();
        var issues = new List<string>();
        foreach (var column in selectedColumns)
        {
            if (!TryBuildSourceValues(
                    column,
                    out var values,
                    out var error))
            {
                issues.Add(error!);
                continue;
            }

            sourceWrites[column] = values!;
        }

        if (issues.Count > 0)
        {
            StatusText = "Nothing was pasted. " + string.Join(" ", issues);
            return false;
        }

        // Phase two: nothing is saved yet, so any issue found here still leaves every destination
        // file untouched.
        var preparedTargets = new List<PreparedTarget>();
        foreach (var target in _targets)
        {
            // An Invalid status skips the target with an error; a valid result that has no loaded
            // layout starts an empty layout carrying the folder's plate id.
            var loadedLayout = ScanLayout.LoadWithDiagnostics(target.FullPath);
            if (loadedLayout.Status ==
                ScanLayoutLoadStatus.Invalid)
            {
                issues.Add(
                    $"{DisplayName(target)} has an unreadable existing PlateMap: " +
                    loadedLayout.ErrorMessage);
                continue;
            }

            var layout = loadedLayout.IsLoaded
                ? loadedLayout.Layout!.DeepClone()
                : new ScanLayout
                {
                    PlateId = target.PlateID ?? "",
                    Columns = new List<string>(),
                    Wells = new Dictionary<string, Dictionary<string, string>>()
                };

            // External layouts are rejected because this paste writes only inline values.
            if (layout.IsExternal)
            {
                issues.Add(
                    $"{DisplayName(target)} references an external PlateMap and cannot be replaced by an inline paste.");
                continue;
            }

            var writes =
                new Dictionary<PlateMapPasteColumnViewModel, IReadOnlyDictionary<string, string>>();
            // A failing column adds an issue and the target is still prepared, but the issue count
            // check below stops the whole paste anyway.
            foreach (var column in selectedColumns)
            {
                if (!TryBuildTargetValues(
                        target,
                        layout,
                        column,
                        sourceWrites[column],
                        out var values,
                        out var error))
                {
                    issues.Add($"{DisplayName(target)}, {column.Name}: {error}");
                    continue;
                }

                writes[column] = values!;
            }

            preparedTargets.Add(new PreparedTarget(target, layout, writes));
        }

        // Only three issues are shown; for five issues the text adds " (2 more issue(s).)".
        if (issues.Count > 0)
        {
            StatusText = "Nothing was pasted. " +
                string.Join(" ", issues.Take(3)) +
                (issues.Count > 3 ? $" ({issues.Count - 3} more issue(s).)" : "");
            return false;
        }

        var writeIssues = new List<string>();
        // Phase three: each target is applied and saved on its own, so an exception on one target
        // does not stop the remaining ones.
        foreach (var prepared in preparedTargets)
        {
            try
            {
                ApplyWrites(
                    prepared.Layout,
                    selectedColumns,
                    prepared.Writes);
                _saveLayout(prepared.Layout, prepared.Target.FullPath);
            }
            catch (Exception ex)
            {
                writeIssues.Add($"{DisplayName(prepared.Target)} could not be saved: {ex.Message}");
            }
        }

        if (writeIssues.Count > 0)
        {
            StatusText = "Some PlateMaps were saved before an error occurred. " +
                string.Join(" ", writeIssues);
            return false;
        }

        StatusText =
            $"Pasted {selectedColumns.Count} metadata field(s) into {preparedTargets.Count} plate(s).";
        return true;
    }

    /// <summary>
    /// Walks the payload's rows, whose keys are storage keys in the column's source scope, and
    /// turns each cell holding the column into an entry keyed by its join key. Rows lacking the
    /// column are skipped. Join keys are compared case-insensitively, and two rows that reach the
    /// same join key must carry ordinally equal values.
    /// </summary>
    private bool TryBuildSourceValues(
        PlateMapPasteColumnViewModel column,
        out Dictionary<string, string>? values,
        out string? error)
    {
        values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        error = null;

        foreach (var storedRow in _payload.Layout.Wells ??
            new Dictionary<string, Dictionary<string, string>>())
        {
            if (!TryGetValue(storedRow.Value, column.Name, out var cellValue))
                continue;

            if (!TryMapStorageKey(
                    storedRow.Key,
                    column.SourceScope.Key,
                    column.SourceJoinScope.Key,
                    out var joinKey,
                    out var scopeError))
            {
                error = $"{column.Name}: {scopeError}";
                return false;
            }

            // For example, when a well-scoped field is joined by row, two wells of the same row
            // holding "x" and "y" give a conflict, while equal values merge into one entry.
            if (values.TryGetValue(joinKey, out var existingValue) &&
                !string.Equals(existingValue, cellValue, StringComparison.Ordinal))
            {
                error =
                    $"{column.Name}: source {column.SourceJoinScope.Label.ToLowerInvariant()} " +
                    $"\"{joinKey}\" has conflicting values (\"{existingValue}\" and \"{cellValue}\").";
                return false;
            }

            values[joinKey] = cellValue;
        }

        return true;
    }

    /// <summary>
    /// Lists the destination's storage keys for the destination scope, maps each to a join key, and
    /// keeps only keys that have a source value. Storage keys without a match are left out, so
    /// nothing is written to them.
    /// </summary>
    private bool TryBuildTargetValues(
        INCELL_Folder target,
        ScanLayout targetLayout,
        PlateMapPasteColumnViewModel column,
        IReadOnlyDictionary<string, string> sourceValues,
        out IReadOnlyDictionary<string, string>? values,
        out string? error)
    {
        values = null;
        error = null;

        if (!TryGetTargetStorageKeys(
                target,
                targetLayout,
                column.DestinationScope.Key,
                out var storageKeys,
                out error))
        {
            return false;
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var storageKey in storageKeys!)
        {
            if (!TryMapStorageKey(
                    storageKey,
                    column.DestinationScope.Key,
                    column.DestinationJoinScope.Key,
                    out var joinKey,
                    out var scopeError))
            {
                error = scopeError;
                return false;
            }

            if (sourceValues.TryGetValue(joinKey, out var value))
                result[storageKey] = value;
        }

        values = result;
        return true;
    }

    /// <summary>
    /// Plate scope always yields the single key "*". Otherwise the folder's known wells are
    /// preferred, each converted to a key in the requested scope. When no wells are known, keys are
    /// taken from the existing layout rows that normalise in that scope.
    /// </summary>
    private static bool TryGetTargetStorageKeys(
        INCELL_Folder target,
        ScanLayout layout,
        string storageScope,
        out IReadOnlyList<string>? keys,
        out string? error)
    {
        error = null;
        storageScope = storageScope?.Trim().ToLowerInvariant() ?? "";

        if (storageScope == "plate")
        {
            keys = new[] { "*" };
            return true;
        }

        var knownWells = GetKnownWellsSafely(target);
        if (knownWells.Count > 0)
        {
            keys = knownWells
                .Select(well => ScanLayout.KeyForScope(storageScope, well))
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return keys.Count > 0;
        }

        keys = layout.Wells.Keys
            .Where(key => IsStorageKeyCompatible(key, storageScope))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (keys.Count > 0)
            return true;

        error = $"the destination has no known {ScopeLabel(storageScope).ToLowerInvariant()} entries";
        return false;
    }

    /// <summary>
    /// Null collections on the layout are created first. Then each column is found or added, given
    /// its destination scope, optionally cleared, written, and added to the grouping columns if it
    /// is a grouping column in the source.
    /// </summary>
    private void ApplyWrites(
        ScanLayout layout,
        IReadOnlyList<PlateMapPasteColumnViewModel> selectedColumns,
        IReadOnlyDictionary<PlateMapPasteColumnViewModel, IReadOnlyDictionary<string, string>> writes)
    {
        layout.Columns ??= new List<string>();
        layout.Wells ??= new Dictionary<string, Dictionary<string, string>>();
        layout.ColumnScopes ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var column in selectedColumns)
        {
            // Existing casing wins: pasting "Dose" into a layout that already has "dose" writes
            // under "dose".
            var destinationColumn = FindOrAddColumn(layout.Columns, column.Name);
            SetColumnScope(
                layout.ColumnScopes,
                destinationColumn,
                column.DestinationScope.Key);

            // Clearing covers all rows, including rows that receive no new value.
            if (ReplaceExistingValues)
            {
                foreach (var row in layout.Wells.Values)
                    RemoveValue(row, destinationColumn);
            }

            if (writes.TryGetValue(column, out var values))
            {
                foreach (var value in values)
                    layout.SetValue(value.Key, destinationColumn, value.Value);
            }

            if (_payload.Layout.GroupingColumns?.Contains(
                    column.Name,
                    StringComparer.OrdinalIgnoreCase) == true &&
                !layout.GroupingColumns.Contains(
                    destinationColumn,
                    StringComparer.OrdinalIgnoreCase))
            {
                layout.GroupingColumns.Add(destinationColumn);
            }
        }

        // Each selected column was found or added above, so Columns has at least one entry. Scope
        // becomes "mixed" when the columns use more than one distinct scope: a well column and a
        // row column give "mixed", while two row columns give "row".
        layout.Scope = layout.Columns
            .Select(layout.GetColumnScope)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Skip(1)
            .Any()
                ? "mixed"
                : layout.GetColumnScope(layout.Columns[0]);
    }

    /// <summary>
    /// Matches keys case-insensitively and falls back to the first option, Well.
    /// </summary>
    private PlateMapScopeOption OptionFor(string scope) =>
        ScopeOptions.FirstOrDefault(option =>
            string.Equals(option.Key, scope, StringComparison.OrdinalIgnoreCase)) ??
        ScopeOptions[0];

    /// <summary>
    /// Maps a key stored in one scope to its key in the join scope. Equal scopes just normalise the
    /// key. A plate join collapses everything to "*". Only a well key can be mapped to a different
    /// join scope, through ScanLayout.KeyForScope. Any other pairing fails: a row field joined by
    /// column gives "a row field cannot be matched by column".
    /// </summary>
    private static bool TryMapStorageKey(
        string storageKey,
        string storageScope,
        string joinScope,
        out string joinKey,
        out string error)
    {
        joinKey = "";
        error = "";
        // Both scopes are trimmed and lowercased here, so the comparisons and ScopeLabel below see
        // lowercase keys.
        storageScope = storageScope?.Trim().ToLowerInvariant() ?? "";
        joinScope = joinScope?.Trim().ToLowerInvariant() ?? "";

        if (storageScope == joinScope)
        {
            joinKey = NormalizeStorageKey(storageKey, storageScope);
            return !string.IsNullOrWhiteSpace(joinKey);
        }

        if (joinScope == "plate")
        {
            joinKey = "*";
            return true;
        }

        if (storageScope == "well")
        {
            joinKey = ScanLayout.KeyForScope(joinScope, storageKey);
            if (!string.IsNullOrWhiteSpace(joinKey))
                return true;
        }

        error =
            $"a {ScopeLabel(storageScope).ToLowerInvariant()} field cannot be matched by " +
            ScopeLabel(joinScope).ToLowerInvariant();
        return false;
    }

    /// <summary>
    /// Returns "" for keys that do not fit the scope, which callers treat as incompatible or
    /// unmappable.
    /// </summary>
    private static string NormalizeStorageKey(string storageKey, string storageScope)
    {
        if (storageScope == "plate")
            return "*";
        if (storageScope == "well")
            return ScanLayout.KeyForScope("well", storageKey);
        if (storageScope == "row")
            return ScanLayout.RowLetterOf(storageKey);
        if (storageScope != "column")
            return "";

        // Column keys keep only their digits, so "col07" gives "7". "0", a key without digits, or
        // a digit run too large for int all give "".
        var digits = new string((storageKey ?? "").Where(char.IsDigit).ToArray());
        return int.TryParse(
                digits,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var column) && column > 0
            ? column.ToString(CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// Any exception while reading the folder's well list yields an empty list, which sends
    /// TryGetTargetStorageKeys to the layout-row fallback.
    /// </summary>
    internal static IReadOnlyList<string> GetKnownWellsSafely(INCELL_Folder folder)
    {
        try
        {
            return folder.XDCE?.Wells.Keys
                .Where(well => !string.IsNullOrWhiteSpace(well))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static bool IsStorageKeyCompatible(string key, string scope) =>
        !string.IsNullOrWhiteSpace(NormalizeStorageKey(key, scope));

    /// <summary>
    /// Matches case-insensitively and returns the stored spelling, so a column is never added twice
    /// with different casing.
    /// </summary>
    private static string FindOrAddColumn(ICollection<string> columns, string requestedName)
    {
        var existing = columns.FirstOrDefault(name =>
            string.Equals(name, requestedName, StringComparison.OrdinalIgnoreCase)) ?? "";
        if (!string.IsNullOrWhiteSpace(existing))
            return existing;

        columns.Add(requestedName);
        return requestedName;
    }

    /// <summary>
    /// Tries an exact key lookup first, then a case-insensitive scan. A null cell value is reported
    /// as found with value "".
    /// </summary>
    private static bool TryGetValue(
        IReadOnlyDictionary<string, string> row,
        string name,
        out string value)
    {
        if (row.TryGetValue(name, out var direct))
        {
            value = direct ?? "";
            return true;
        }

        var key = row.Keys.FirstOrDefault(candidate =>
            string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
        if (key != null && row.TryGetValue(key, out var fuzzy))
        {
            value = fuzzy ?? "";
            return true;
        }

        value = "";
        return false;
    }

    /// <summary>
    /// Removes only the first key that matches case-insensitively.
    /// </summary>
    private static void RemoveValue(IDictionary<string, string> row, string name)
    {
        var key = row.Keys.FirstOrDefault(candidate =>
            string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
        if (key != null)
            row.Remove(key);
    }

    /// <summary>
    /// Drops keys that differ from name only by casing before setting it. An existing scope
    /// dictionary may not ignore case, so "Dose" and "dose" could otherwise both remain.
    /// </summary>
    private static void SetColumnScope(
        IDictionary<string, string> scopes,
        string name,
        string scope)
    {
        foreach (var staleKey in scopes.Keys
            .Where(key => !string.Equals(key, name, StringComparison.Ordinal) &&
                string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            scopes.Remove(staleKey);
        }
        scopes[name] = scope;
    }

    /// <summary>
    /// Expects the lowercase scope keys; any other input reads "Unknown".
    /// </summary>
    private static string ScopeLabel(string scope) =>
        scope switch
        {
            "well" => "Well",
            "row" => "Row",
            "column" => "Column",
            "plate" => "Whole plate",
            _ => "Unknown"
        };

    /// <summary>
    /// Falls back to the folder name from the path when the plate id is blank.
    /// </summary>
    private static string DisplayName(INCELL_Folder folder) =>
        !string.IsNullOrWhiteSpace(folder.PlateID)
            ? folder.PlateID
            : Path.GetFileName(folder.FullPath);

    /// <summary>
    /// Holds one validated target, its layout to be edited, and the per-column writes keyed by
    /// storage key. All of these are built before any save begins.
    /// </summary>
    private sealed record PreparedTarget(
        INCELL_Folder Target,
        ScanLayout Layout,
        IReadOnlyDictionary<PlateMapPasteColumnViewModel, IReadOnlyDictionary<string, string>> Writes);
}
