/*
 * Loads the metadata layouts of several plate folders into one editable grid, lets the user add or
 * remove fields, and writes each plate's layout back to its own folder. The constructor loads
 * every folder's layout into a per-plate working copy and merges their field names into a single
 * column list. It then picks an initial display mode and builds rows for each plate in that mode.
 * Each row carries one cell per column at the same index. Mode changes, pastes and saves go
 * through SyncRowsToWorking, which copies writable cells back into the working layouts before the
 * rows are rebuilt or written. Saving validates the names, applies the final column schema to a
 * clone of each layout, and hands it to the save delegate one plate at a time.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using FIVE.VelveRia;
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels.MetadataEditor
{
    /// <summary>
    /// Backs the spreadsheet-style metadata editor window. One editor instance covers one or more
    /// selected plates: the well grid is the union of every selected plate's wells, and OK saves
    /// each plate's layout to its own scan folder.
    /// </summary>
    public sealed class MetadataEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Selected plate folders in selection order, with no nulls, no blank paths and no
        /// duplicates; every per-plate dictionary below is keyed by these same instances.
        /// </summary>
        private readonly List<INCELL_Folder> _folders;

        /// <summary>
        /// Current state per plate. A plate's entry is updated every time its rows are synced from
        /// an edit, and OK saves from this dictionary.
        /// </summary>
        private readonly Dictionary<INCELL_Folder, ScanLayout> _working = new();
        /// <summary>
        /// Sorted well labels per folder, filled on the first call to GetWellLabels; later calls
        /// return the stored list.
        /// </summary>
        private readonly Dictionary<INCELL_Folder, IReadOnlyList<string>> _wellCache = new();
        /// <summary>
        /// Folders whose layout loaded successfully from disk. A saved plate is added here too, and
        /// only these folders let Auto mode read the mode from stored scopes.
        /// </summary>
        private readonly HashSet<INCELL_Folder> _existingLayouts = new();
        /// <summary>
        /// Messages for folders whose stored layout was rejected as invalid; while this has
        /// entries, validation refuses to save and the status line reports the problem.
        /// </summary>
        private readonly Dictionary<INCELL_Folder, string> _loadErrors = new();
        /// <summary>
        /// Writes one layout to one scan folder; failures are caught per plate in
        /// SaveAllWithResult.
        /// </summary>
        private readonly Action<ScanLayout, string> _saveLayout;
        /// <summary>
        /// Largest well count that Auto mode still shows well by well; the setter raises values
        /// below 1 to 1.
        /// </summary>
        private int _collapseThreshold = 12;

        /// <summary>User editor without save injection: OK persists through ScanLayout.Save.</summary>
        public MetadataEditorViewModel(IEnumerable<INCELL_Folder> folders)
            : this(folders, null)
        {
        }

        /// <summary>
        /// A null saveLayout falls back to calling ScanLayout.Save, so a caller can substitute
        /// another writer without changing the grid logic.
        /// </summary>
        internal MetadataEditorViewModel(IEnumerable<INCELL_Folder> folders, Action<ScanLayout, string> saveLayout)
        {
            // A null sequence becomes an empty selection; Distinct uses the folder type's own
            // equality to drop repeated folders.
            _folders = (folders ?? Enumerable.Empty<INCELL_Folder>())
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.FullPath))
                .Distinct()
                .ToList();
            // The lambda runs only when OK saves, so building the editor never writes anything.
            _saveLayout = saveLayout ?? ((layout, scanFolder) => layout.Save(scanFolder));

            Columns = new ObservableCollection<MetadataColumnViewModel>();
            Rows = new ObservableCollection<MetadataRowViewModel>();
            PlateMapColumns = new ObservableCollection<string>();
            IncludedPlateMapColumns = new ObservableCollection<ExternalMapColumnViewModel>();
            // The can-execute check depends on NewColumnName, whose setter raises
            // CanExecuteChanged so the button follows the text box.
            AddColumnCommand = new RelayCommand(AddColumn, () => !string.IsNullOrWhiteSpace(NewColumnName));
            // At least one column must remain, because saving uses the first column's scope as the
            // layout scope.
            RemoveLastColumnCommand = new RelayCommand(RemoveLastColumn, () => Columns.Count > 1);
            // Reads whatever path is currently bound; a load failure only sets StatusText.
            ReadPlateMapCommand = new RelayCommand(() => LoadSharedPlateMap(SharedPlateMapPath));
            // No can-execute predicate; ApplyPlateMapReference checks its own preconditions and
            // reports what is missing.
            ApplyPlateMapReferenceCommand = new RelayCommand(ApplyPlateMapReference);

            // Order matters: loading fills _working and _existingLayouts, which the mode selection
            // reads. The default field scope is fixed only after the mode is known, and rows are
            // built last from the finished columns and mode.
            LoadFromFolders();
            SelectInitialDisplayMode();
            SetInitialDefaultFieldScope();
            RebuildRows();
        }

        #region --- bindable collections & commands ---

        public ObservableCollection<MetadataColumnViewModel> Columns { get; }

        public ObservableCollection<MetadataRowViewModel> Rows { get; }

        public ObservableCollection<string> PlateMapColumns { get; }

        public ObservableCollection<ExternalMapColumnViewModel> IncludedPlateMapColumns { get; }

        public RelayCommand AddColumnCommand { get; }

        public RelayCommand RemoveLastColumnCommand { get; }

        public RelayCommand ReadPlateMapCommand { get; }

        public RelayCommand ApplyPlateMapReferenceCommand { get; }

        #endregion

        #region --- bindable state ---

        /// <summary>
        /// One plate shows its plate id; any other count, including zero, shows the count, e.g.
        /// "Edit Metadata - 3 plates".
        /// </summary>
        public string Title => _folders.Count == 1
            ? "Edit Metadata - " + _folders[0].PlateID
            : $"Edit Metadata - {_folders.Count} plates";

        private bool _settingsExpanded;

        public bool SettingsExpanded
        {
            get => _settingsExpanded;
            set => SetProperty(ref _settingsExpanded, value);
        }

        public int CollapseThreshold
        {
            get => _collapseThreshold;
            set
            {
                // The clamp keeps Auto's range test (1 to threshold wells) meaningful; the grid is
                // rebuilt only when the stored value actually changes.
                if (SetProperty(ref _collapseThreshold, value <= 0 ? 1 : value))
                    RebuildRows();
            }
        }

        private MetadataDisplayMode _displayMode;

        /// <summary>How the plates are displayed. Switching rebuilds the grid.</summary>
        public MetadataDisplayMode DisplayMode
        {
            get => _displayMode;
            set
            {
                if (SetProperty(ref _displayMode, value))
                {
                    // Edits must be copied into the working layouts while the old rows still
                    // exist, because the new rows use different keys (wells, row letters, column
                    // numbers or "*").
                    SyncRowsToWorking();
                    // Runs before the rebuild so that still-empty added fields take the new scope
                    // and come out writable in the new rows.
                    RetargetEmptyNewColumns();
                    OnPropertyChanged(nameof(IsModeAuto));
                    OnPropertyChanged(nameof(IsModeWell));
                    OnPropertyChanged(nameof(IsModeRow));
                    OnPropertyChanged(nameof(IsModeColumn));
                    OnPropertyChanged(nameof(IsModePlate));
                    // The five IsMode properties are raised first so every radio button updates
                    // before the rows are rebuilt.
                    RebuildRows();
                }
            }
        }

        public bool IsModeAuto
        {
            get => DisplayMode == MetadataDisplayMode.Auto;
            set { if (value) DisplayMode = MetadataDisplayMode.Auto; }
        }

        public bool IsModeWell
        {
            get => DisplayMode == MetadataDisplayMode.Well;
            set { if (value) DisplayMode = MetadataDisplayMode.Well; }
        }

        public bool IsModeRow
        {
            get => DisplayMode == MetadataDisplayMode.Row;
            set { if (value) DisplayMode = MetadataDisplayMode.Row; }
        }

        public bool IsModeColumn
        {
            get => DisplayMode == MetadataDisplayMode.Column;
            set { if (value) DisplayMode = MetadataDisplayMode.Column; }
        }

        public bool IsModePlate
        {
            get => DisplayMode == MetadataDisplayMode.Plate;
            set { if (value) DisplayMode = MetadataDisplayMode.Plate; }
        }

        /// <summary>Name of the leftmost entry column; names the row-entry kind once a mode is chosen.</summary>
        public string EntryHeader
        {
            get
            {
                // Collects the effective mode of each plate. Mixed modes, or no plates at all,
                // give the neutral header "Entry".
                var set = new HashSet<MetadataDisplayMode>();
                foreach (var f in _folders) set.Add(EffectiveModeFor(f));
                // EffectiveModeFor never returns Auto, so the fallback "Plate" below covers only
                // Plate.
                if (set.Count != 1) return "Entry";
                var only = set.First();
                return only == MetadataDisplayMode.Well ? "Well"
                     : only == MetadataDisplayMode.Row ? "Row"
                     : only == MetadataDisplayMode.Column ? "Column"
                     : "Plate";
            }
        }

        private string _newColumnName = "";

        public string NewColumnName
        {
            get => _newColumnName;
            set
            {
                // Re-evaluates AddColumnCommand's can-execute only when the text actually changed.
                if (SetProperty(ref _newColumnName, value))
                    AddColumnCommand.RaiseCanExecuteChanged();
            }
        }

        private string _statusText = "";

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        private string _sharedPlateMapPath = "";

        /// <summary>
        /// Optional external plate-map file. Applying it saves a reference to this path for each
        /// plate; the file itself is not copied.
        /// </summary>
        public string SharedPlateMapPath
        {
            get => _sharedPlateMapPath;
            set => SetProperty(ref _sharedPlateMapPath, value ?? "");
        }

        private string _plateMapPlateColumn = "";
        private string _plateMapWellColumn = "";
        private string _plateMapRowColumn = "";
        private string _plateMapColumnColumn = "";

        public string PlateMapPlateColumn
        {
            get => _plateMapPlateColumn;
            set => SetProperty(ref _plateMapPlateColumn, value ?? "");
        }

        public string PlateMapWellColumn
        {
            get => _plateMapWellColumn;
            set => SetProperty(ref _plateMapWellColumn, value ?? "");
        }

        public string PlateMapRowColumn
        {
            get => _plateMapRowColumn;
            set => SetProperty(ref _plateMapRowColumn, value ?? "");
        }

        public string PlateMapColumnColumn
        {
            get => _plateMapColumnColumn;
            set => SetProperty(ref _plateMapColumnColumn, value ?? "");
        }

        /// <summary>
        /// Reads a plate map and exposes every column in it for explicit inclusion.
        /// </summary>
        public bool LoadSharedPlateMap(string? filePath)
        {
            // The trimmed path is stored before loading, so a failed read still leaves the typed
            // path in the box.
            SharedPlateMapPath = filePath?.Trim() ?? "";
            var result = ScanLayout.LoadExternalPlateMap(SharedPlateMapPath);
            // On failure the previously read columns and their included flags stay as they were;
            // only the status message changes.
            if (!result.IsSuccess || result.Map is null)
            {
                StatusText = result.ErrorMessage;
                return false;
            }

            // Header names are listed in file order; the four mapping guesses below pick from this
            // list.
            PlateMapColumns.Clear();
            foreach (var column in result.Map.Columns) PlateMapColumns.Add(column);
            // Each guess is the first header, in file order, that matches any listed name
            // case-insensitively, or "" when none does.
            PlateMapPlateColumn = FindLikelyColumn("PlateID", "Plate", "Plate Id", "Plate_ID");
            PlateMapWellColumn = FindLikelyColumn("Well", "WellID", "Well Id", "Well_ID");
            PlateMapRowColumn = FindLikelyColumn("Row", "RowID", "WellRow");
            PlateMapColumnColumn = FindLikelyColumn("Column", "Col", "WellColumn");
            // Recomputed after the guesses so that the plate, well, row and column mapping columns
            // start unchecked and every other header starts checked.
            RebuildIncludedPlateMapColumns();
            StatusText = $"Read {result.Map.Columns.Count} column(s) and {result.Map.Rows.Count} row(s) from {Path.GetFileName(SharedPlateMapPath)}.";
            return true;
        }

        public bool HasLoadErrors => _loadErrors.Count > 0;

        #endregion

        #region --- loading ---

        /// <summary>
        /// Union of the selected plates' metadata: the column order of the first plate that has
        /// any, then columns unique to later plates appended.
        /// </summary>
        private void LoadFromFolders()
        {
            // Field names across all plates, compared ordinally, so "Dose" and "dose" from
            // different plates both appear here.
            var merged = new List<string>();
            foreach (var folder in _folders)
            {
                // A missing layout and an invalid one both give an empty starting layout, but only
                // an invalid one is recorded as a load error that blocks saving.
                var loaded = ScanLayout.LoadWithDiagnostics(folder.FullPath);
                ScanLayout layout;
                if (loaded.IsLoaded)
                {
                    layout = loaded.Layout;
                    _existingLayouts.Add(folder);
                }
                else
                {
                    layout = new ScanLayout
                    {
                        PlateId = folder.PlateID ?? "",
                        Columns = new List<string>()
                    };
                    // Only the Invalid status is recorded; any other failed status is treated as a
                    // plate without metadata.
                    if (loaded.Status == ScanLayoutLoadStatus.Invalid)
                        _loadErrors[folder] = loaded.ErrorMessage;
                }

                // Every selected folder gets a working layout, so later code indexes
                // _working[folder] without checking.
                _working[folder] = layout;

                foreach (var c in layout.Columns)
                {
                    // Blank names are skipped, and a name already seen keeps its first position;
                    // e.g. plate 1 [A, B] and plate 2 [B, C] merge to [A, B, C].
                    if (!string.IsNullOrWhiteSpace(c) && !merged.Contains(c, StringComparer.Ordinal))
                        merged.Add(c);
                }
            }

            // With no field on any plate, one default field is created so the grid always has a
            // column. The pending flag lets SetInitialDefaultFieldScope retarget it once the mode
            // is chosen.
            if (merged.Count == 0)
            {
                merged.Add("mlClassSimple");
                _defaultFieldScopePending = true;
            }

            Columns.Clear();

            foreach (var col in merged)
            {
                // Finds the first layout that already has the field, matched case-insensitively,
                // to take its stored scope.
                var existingLayout = _working.Values.FirstOrDefault(layout =>
                    layout.Columns.Contains(col, StringComparer.OrdinalIgnoreCase));

                // A field found in a stored layout keeps that layout's scope; otherwise it follows
                // the mode a new column would target.
                string scope = existingLayout?.GetColumnScope(col) ?? ScopeForDisplayMode(EffectiveModeForNewColumn());

                // OriginalName is set only for fields that exist on disk. Renames use it to find
                // old values, and a null value marks the column as newly added.
                Columns.Add(new MetadataColumnViewModel(
                    col,
                    existingLayout == null ? null : col,
                    scope));
            }

            // Finds the first plate whose layout references an external plate map with a non-blank
            // path, and uses its settings to fill the plate-map panel.
            var external = _working.Values.Select(layout => layout.Reference)
                .FirstOrDefault(reference => reference is not null
                    && !string.IsNullOrWhiteSpace(reference.FilePath));
            var shared = external is null ? null : _working.Values.First(layout => layout.Reference is not null
                && !string.IsNullOrWhiteSpace(layout.Reference.FilePath));
            // The file is re-read to list its headers, then the guessed mapping columns are
            // replaced by the ones saved in the reference before the include list is rebuilt.
            if (shared?.Reference is not null)
            {
                SharedPlateMapPath = shared.Reference.FilePath;
                LoadSharedPlateMap(SharedPlateMapPath);
                PlateMapPlateColumn = shared.Reference.PlateColumn;
                PlateMapWellColumn = shared.Reference.WellColumn;
                PlateMapRowColumn = shared.Reference.RowColumn;
                PlateMapColumnColumn = shared.Reference.ColumnColumn;
                RebuildIncludedPlateMapColumns();
                // Restores the saved selection: a header is checked exactly when the shared layout
                // lists it as a column, case-insensitively.
                foreach (var candidate in IncludedPlateMapColumns)
                    candidate.IsIncluded = shared.Columns.Contains(candidate.Name, StringComparer.OrdinalIgnoreCase);
            }
        }

        private bool _defaultFieldScopePending;

        /// <summary>
        /// Writes the backing field rather than DisplayMode, so no sync or rebuild runs while the
        /// grid is still empty.
        /// </summary>
        private void SelectInitialDisplayMode()
        {
            // Distinct scopes of every field on plates loaded from disk, excluding external
            // references.
            var appliedScopes = _folders
                .Where(folder => _existingLayouts.Contains(folder))
                .Select(folder => _working[folder])
                .Where(layout => !layout.IsExternal)
                .SelectMany(layout => layout.Columns.Select(layout.GetColumnScope))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no stored scopes the mode stays at its default Auto.
            if (appliedScopes.Count == 0) return;

            // Only the first distinct scope decides the mode; an unrecognized scope name leaves
            // Auto.
            _displayMode = appliedScopes[0].ToLowerInvariant() switch
            {
                "well" => MetadataDisplayMode.Well,
                "row" => MetadataDisplayMode.Row,
                "column" => MetadataDisplayMode.Column,
                "plate" => MetadataDisplayMode.Plate,
                _ => MetadataDisplayMode.Auto
            };
        }

        /// <summary>
        /// Applies only to the single default field created by LoadFromFolders, and only once.
        /// </summary>
        private void SetInitialDefaultFieldScope()
        {
            if (!_defaultFieldScopePending) return;
            // Guard: skips the retarget when the columns are not exactly that one default field.
            if (Columns.Count != 1) return;

            // Recomputed now that SelectInitialDisplayMode may have changed DisplayMode since the
            // scope was first chosen.
            Columns[0].SetScope(ScopeForDisplayMode(EffectiveModeForNewColumn()));
            _defaultFieldScopePending = false;
        }

       /// <summary>
       /// The row granularity a newly added metadata column should target. An explicit display
       /// mode wins; in Auto it matches how the plates would currently be displayed.
       /// </summary>
       private MetadataDisplayMode EffectiveModeForNewColumn()
       {
           // A mode the user picked explicitly wins.
           if (DisplayMode != MetadataDisplayMode.Auto)
               return DisplayMode;

           // With no plates there is nothing to inspect, so new columns default to plate scope.
           if (_folders.Count <= 0)
               return MetadataDisplayMode.Plate;

           return EffectiveModeFor(_folders[0]);
       }

       private static string ScopeForDisplayMode(MetadataDisplayMode mode)
       {
           return mode switch
           {
               MetadataDisplayMode.Well => "well",
               MetadataDisplayMode.Row => "row",
               MetadataDisplayMode.Column => "column",
               _ => "plate"
           };
       }

        private static string ScopeLabel(string scope) => scope switch
        {
            "well" => "per well",
            "row" => "per row",
            "column" => "per column",
            _ => "whole plate"
        };

       private static string DisplayModeLabel(string scope) => scope switch
       {
           "well" => "Per well",
           "row" => "Per row",
           "column" => "Per column",
           _ => "Whole plate"
       };

       /// <summary>
       /// Columns added after the granularity changed should follow the new mode until the user
       /// has typed values for them; a column with values keeps its existing scope.
       /// </summary>
       private void RetargetEmptyNewColumns()
       {
           // Only columns without an OriginalName (added in this session) are candidates, and only
           // while no plate holds a non-empty value for them.
           var scope = ScopeForDisplayMode(EffectiveModeForNewColumn());
           // The check reads the working layouts, so it depends on the caller having synced the
           // rows first, as the DisplayMode setter does.
           foreach (var column in Columns)
               if (column.OriginalName == null && !ColumnHasValue(column.Name))
                   column.SetScope(scope);
       }

       private bool ColumnHasValue(string columnName)
       {
           // Scans every entry key of every plate (wells, row letters, column numbers and "*"), so
           // a value anywhere counts.
           foreach (var layout in _working.Values)
               foreach (var entry in layout.Wells.Values)
                   if (entry.TryGetValue(columnName, out var v) && !string.IsNullOrEmpty(v))
                       return true;
           return false;
       }

        private IReadOnlyList<string> GetWellLabels(INCELL_Folder folder)
        {
            // Cached lists are returned as they are, so labels read from the XDCE or the draft on
            // the first call are used for the rest of the editor's life.
            if (_wellCache.TryGetValue(folder, out var cached))
                return cached;

            var labels = new List<string>();
            try
            {
                // Loads the XDCE only when the folder has none yet, and stores it on the folder
                // for later use.
                if (folder.XDCE == null && INCELL_Helper.TryLoadXDCE(folder.FullPath, out var loadedXdce, out var _))
                    folder.XDCE = loadedXdce;

                if (folder.XDCE?.Wells is { Count: > 0 } wells)
                    labels = wells.Keys.Where(k => !string.IsNullOrWhiteSpace(k)).ToList();

                // Without XDCE wells, a draft that has a well-scoped field supplies its own stored
                // well keys; "*" is the whole-plate key and is excluded.
                if (labels.Count == 0
                    && _working.TryGetValue(folder, out var draft)
                    && draft.Columns.Any(column =>
                        string.Equals(draft.GetColumnScope(column), "well", StringComparison.OrdinalIgnoreCase)))
                {
                    labels = draft.Wells.Keys
                        .Where(key => !string.IsNullOrWhiteSpace(key) && key != "*")
                        .ToList();
                }
            }
            catch
            {
                // Fall through to the whole-plate row below.
            }

            // Sorted in numeric-aware order, so "A2" comes before "A10".
            labels.Sort(CompareWellLabels);
            _wellCache[folder] = labels;
            return labels;
        }

        private IReadOnlyList<string> GetRowLetters(INCELL_Folder folder)
        {
            // A draft with a row-scoped field lists its stored row keys directly. Only all-letter
            // keys count, de-duplicated and sorted case-insensitively.
            if (_working.TryGetValue(folder, out var draft)
                && draft.Columns.Any(column =>
                    string.Equals(draft.GetColumnScope(column), "row", StringComparison.OrdinalIgnoreCase)))
            {
                // The all-letter filter keeps well keys such as "B3" and the "*" key out of the
                // row list.
                var letters = draft.Wells.Keys
                    .Where(key => !string.IsNullOrWhiteSpace(key) && key.All(char.IsLetter))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (letters.Count > 0) return letters;
            }

            // Otherwise the rows are derived from the well labels; e.g. wells A1, A2, B1 give rows
            // A and B. Empty results are dropped.
            return GetWellLabels(folder)
                .Select(ScanLayout.RowLetterOf)
                .Where(r => !string.IsNullOrEmpty(r))
                .Distinct()
                .OrderBy(r => r, StringComparer.Ordinal)
                .ToList();
        }

        private IReadOnlyList<string> GetColumnNumbers(INCELL_Folder folder)
        {
            if (_working.TryGetValue(folder, out var draft)
                && draft.Columns.Any(column =>
                    string.Equals(draft.GetColumnScope(column), "column", StringComparison.OrdinalIgnoreCase)))
            {
                // Only positive integer keys count, sorted by value, so keys "10" and "2" become
                // "2", "10".
                var columns = draft.Wells.Keys
                    .Where(key => int.TryParse(key, out var value) && value > 0)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(key => int.Parse(key))
                    .ToList();
                if (columns.Count > 0) return columns;
            }

            // Otherwise the column numbers are derived from the well labels, dropping non-positive
            // results, and sorted numerically before being turned back into text.
            return GetWellLabels(folder)
                .Select(ScanLayout.ColumnNumberOf)
                .Where(number => number > 0)
                .Distinct()
                .OrderBy(number => number)
                .Select(number => number.ToString())
                .ToList();
        }

        /// <summary>
        /// Syncs pending edits first, then throws the old rows away; the cells of each new row are
        /// read fresh from the working layouts.
        /// </summary>
        private void RebuildRows()
        {
            SyncRowsToWorking();
            Rows.Clear();
            foreach (var folder in _folders)
            {
                string plateId = folder.PlateID ?? "";
                var mode = EffectiveModeFor(folder);
                string modeScope = ScopeForDisplayMode(mode);
                var layout = _working[folder];
                // An external reference always shows as one read-only "*" row whatever the mode,
                // so its values can only be changed in the source plate map.
                if (layout.IsExternal)
                {
                    var fileName = Path.GetFileName(layout.Reference!.FilePath);
                    AddRow(folder, plateId, "*", "(external: " + fileName + ")", layout,
                        modeScope, true);
                    continue;
                }

                switch (mode)
                {
                    case MetadataDisplayMode.Well:
                        var wells = GetWellLabels(folder);
                        // When no wells can be found, the plate still gets one whole-plate row
                        // keyed "*" so it stays visible and editable. The Row and Column cases
                        // below follow the same rule.
                        if (wells.Count == 0)
                        {
                            AddRow(folder, plateId, "*", "(whole plate)", layout, modeScope);
                            break;
                        }
                        foreach (var well in wells)
                            AddRow(folder, plateId, well, well, layout, modeScope);
                        break;
                    case MetadataDisplayMode.Row:
                        var rows = GetRowLetters(folder);
                        if (rows.Count == 0)
                        {
                            AddRow(folder, plateId, "*", "(whole plate)", layout, modeScope);
                            break;
                        }
                        foreach (var r in rows)
                            AddRow(folder, plateId, r, "Row " + r, layout, modeScope);
                        break;
                    case MetadataDisplayMode.Column:
                        var cols = GetColumnNumbers(folder);
                        if (cols.Count == 0)
                        {
                            AddRow(folder, plateId, "*", "(whole plate)", layout, modeScope);
                            break;
                        }
                        foreach (var c in cols)
                            AddRow(folder, plateId, c, "Column " + c, layout, modeScope);
                        break;
                    default:
                        AddRow(folder, plateId, "*", "(whole plate)", layout, modeScope);
                        break;
                }
            }

            // Refreshes the remove button, the entry header (which depends on each plate's
            // effective mode) and the summary after every rebuild.
            RemoveLastColumnCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(EntryHeader));
            UpdateStatus();
        }

        /// <summary>The mode a folder's rows are shown in (handles Auto per folder).</summary>
        private MetadataDisplayMode EffectiveModeFor(INCELL_Folder folder)
        {
            // Auto is resolved per plate, so plates in one editor can show in different modes.
            if (DisplayMode != MetadataDisplayMode.Auto)
                return DisplayMode;

            // A plate loaded from disk reuses the scope of its first field, or the layout scope
            // when it has no fields. An unrecognized value falls through to the well-count rule.
            if (_existingLayouts.Contains(folder))
            {
                var layout = _working[folder];
                string scope = layout.Columns.Select(layout.GetColumnScope).FirstOrDefault() ?? layout.Scope;
                if (string.Equals(scope, "well", StringComparison.OrdinalIgnoreCase)) return MetadataDisplayMode.Well;
                if (string.Equals(scope, "row", StringComparison.OrdinalIgnoreCase)) return MetadataDisplayMode.Row;
                if (string.Equals(scope, "column", StringComparison.OrdinalIgnoreCase)) return MetadataDisplayMode.Column;
                if (string.Equals(scope, "plate", StringComparison.OrdinalIgnoreCase)) return MetadataDisplayMode.Plate;
            }

            // Small plates are shown by well and larger ones as a single row; e.g. with the
            // default threshold of 12, an 8-well plate shows 8 well rows while a 96-well or
            // wellless plate shows one plate row.
            int wellCount = GetWellLabels(folder).Count;
            return wellCount > 0 && wellCount <= CollapseThreshold
                ? MetadataDisplayMode.Well
                : MetadataDisplayMode.Plate;
        }

        private void AddRow(
            INCELL_Folder folder,
            string plateId,
            string key,
            string wellDisplay,
            ScanLayout layout,
            string rowScope,
            bool isReadOnly = false)
        {
            // A pasted plate map stores a well as "B3"; a row labelled "B - 3" with no entry of its
            // own reads and saves that entry, so its cells show and no second entry shadows it.
            string storedKey = ScanLayout.KeyForScope(rowScope, key);
            if (!layout.Wells.ContainsKey(key) && layout.Wells.ContainsKey(storedKey))
                key = storedKey;
            var row = new MetadataRowViewModel(folder, plateId, key, wellDisplay, rowScope);

            foreach (var column in Columns)
            {
                // A cell can be edited only when its column's scope equals the row's scope; the
                // comparison ignores case.
                bool matchingScope = string.Equals(column.Scope, rowScope, StringComparison.OrdinalIgnoreCase);

                string value = "";
                if (matchingScope)
                {
                    value = layout.GetValue(key, column.Name);
                }
                else if (string.Equals(rowScope, "well", StringComparison.OrdinalIgnoreCase))
                {
                    // Well rows also display fields of other scopes read-only, using the key
                    // ScanLayout.KeyForScope derives for that scope from the well key. A blank
                    // derived key leaves the cell empty.
                    var effectiveKey = ScanLayout.KeyForScope(column.Scope, key);
                    if (!string.IsNullOrWhiteSpace(effectiveKey))
                        value = layout.GetValue(effectiveKey, column.Name);
                }
                else if (string.Equals(column.Scope, "plate", StringComparison.OrdinalIgnoreCase))
                {
                    // Row and column rows show only plate-scoped values from the "*" entry; other
                    // mismatched fields stay blank.
                    value = layout.GetValue("*", column.Name);
                }

                // External rows are read-only in every column, and their tooltip overrides the
                // scope explanation.
                bool cellIsReadOnly = isReadOnly || !matchingScope;
                string tooltip = "";

                if (isReadOnly)
                {
                    tooltip = "This plate references an external PlateMap. Edit the source PlateMap to change this value.";
                }
                else if (!matchingScope)
                {
                    tooltip =
                        $"This is a {column.ScopeLabel} field. Switch to {DisplayModeLabel(column.Scope)} to edit it, " +
                        $"or use Settings > Add field to this scope to create a {ScopeLabel(rowScope)} field.";
                }

                row.Cells.Add(new MetadataCellViewModel(value, cellIsReadOnly, tooltip));
            }

            Rows.Add(row);
        }

        /// <summary>Capture edited cells of shown rows into the per-plate layouts.</summary>
        private void SyncRowsToWorking()
        {
            // Copies each writable cell into its plate's layout under the row key. Column i names
            // cell i, which is why every column command keeps Cells aligned with Columns.
            foreach (var row in Rows)
            {
                if (!_working.TryGetValue(row.Folder, out var layout))
                    continue;
                // Read-only cells are skipped, so values shown from another scope or from an
                // external map are never written back under the wrong key.
                for (int i = 0; i < Columns.Count && i < row.Cells.Count; i++)
                    if (!row.Cells[i].IsReadOnly)
                        layout.SetValue(row.Key, Columns[i].Name, row.Cells[i].Value);
            }
        }

        #endregion

        #region --- column commands ---

        /// <summary>
        /// Appends one column and one empty cell to every row at the same index, which keeps cells
        /// aligned with columns.
        /// </summary>
        private void AddColumn()
        {
            var name = NewColumnName.Trim();
            if (string.IsNullOrWhiteSpace(name))
                return;
            // Names are compared case-insensitively, matching the uniqueness check done before
            // saving.
            if (Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                StatusText = "Column \"" + name + "\" already exists.";
                return;
            }

            // The new field's scope decides which existing rows can edit it; in Auto this is the
            // mode of the first plate.
            var scope = ScopeForDisplayMode(EffectiveModeForNewColumn());
            Columns.Add(new MetadataColumnViewModel(name, null, scope));

            foreach (var row in Rows)
            {
                bool cellIsReadOnly = !string.Equals(row.Scope, scope, StringComparison.OrdinalIgnoreCase);

                string tooltip = cellIsReadOnly
                    ? $"This is a {ScopeLabel(scope)} field. Switch to {DisplayModeLabel(scope)} to edit it."
                    : "";

                row.Cells.Add(new MetadataCellViewModel("", cellIsReadOnly, tooltip));
            }

            // Clearing the name also disables the add command through the NewColumnName setter.
            NewColumnName = "";
            RemoveLastColumnCommand.RaiseCanExecuteChanged();
            UpdateStatus();
        }

        /// <summary>
        /// Removes only the last column, together with the last cell of every row; the guard keeps
        /// at least one column.
        /// </summary>
        private void RemoveLastColumn()
        {
            if (Columns.Count <= 1)
                return;

            // Rows shorter than the column list are checked first, so no cell beyond a row's end
            // is removed.
            int index = Columns.Count - 1;
            Columns.RemoveAt(index);
            foreach (var row in Rows)
            {
                if (row.Cells.Count > index)
                    row.Cells.RemoveAt(index);
            }

            RemoveLastColumnCommand.RaiseCanExecuteChanged();
            UpdateStatus();
        }

        #endregion

            /// <summary>
            /// Returns the first header, in file order, equal to any candidate ignoring case; ""
            /// when none matches.
            /// </summary>
            private string FindLikelyColumn(params string[] candidates)
        {
            return PlateMapColumns.FirstOrDefault(header =>
                candidates.Any(candidate => string.Equals(header, candidate, StringComparison.OrdinalIgnoreCase)))
                ?? "";
        }

        /// <summary>
        /// The four mapping columns hold identifiers rather than metadata, so they start excluded
        /// while every other header starts included. A blank mapping entry matches no header.
        /// </summary>
        private void RebuildIncludedPlateMapColumns()
        {
            var mapColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                PlateMapPlateColumn,
                PlateMapWellColumn,
                PlateMapRowColumn,
                PlateMapColumnColumn
            };

            IncludedPlateMapColumns.Clear();
            // Each call makes new entries, so any include choices made earlier are replaced by
            // these defaults.
            foreach (var column in PlateMapColumns)
                IncludedPlateMapColumns.Add(new ExternalMapColumnViewModel(column, !mapColumns.Contains(column)));
        }

        /// <summary>
        /// A reference needs a path, a plate-id column and at least one included metadata column;
        /// well, row and column mappings are optional.
        /// </summary>
        private bool CanApplyPlateMapReference()
        {
            return !string.IsNullOrWhiteSpace(SharedPlateMapPath)
                && !string.IsNullOrWhiteSpace(PlateMapPlateColumn)
                && IncludedPlateMapColumns.Any(column => column.IsIncluded);
        }

        /// <summary>
        /// Replaces every selected plate's working layout with a layout that only references the
        /// plate map; nothing is written until OK.
        /// </summary>
        private void ApplyPlateMapReference()
        {
            if (!CanApplyPlateMapReference())
            {
                StatusText = "Choose the plate-id column and at least one metadata column from the plate map.";
                return;
            }

            // Included columns keep plate-map header order, and the first one becomes both the
            // class column and the only grouping column.
            var includedColumns = IncludedPlateMapColumns
                .Where(column => column.IsIncluded)
                .Select(column => column.Name)
                .ToList();
            foreach (var folder in _folders)
            {
                // Any stored per-well values are dropped from the working copy; the scope is
                // "experiment" and the plate list holds this plate's id, or is empty when the id
                // is blank.
                var layout = new ScanLayout
                {
                    PlateId = folder.PlateID ?? "",
                    Scope = "experiment",
                    Columns = new List<string>(includedColumns),
                    GroupingColumns = new List<string> { includedColumns[0] },
                    Reference = new ScanLayout.ExternalReference
                    {
                        FilePath = SharedPlateMapPath,
                        Format = DetectReferenceFormat(SharedPlateMapPath),
                        PlateColumn = PlateMapPlateColumn,
                        WellColumn = PlateMapWellColumn,
                        RowColumn = PlateMapRowColumn,
                        ColumnColumn = PlateMapColumnColumn,
                        ClassColumn = includedColumns[0],
                        GroupingColumns = new List<string> { includedColumns[0] },
                        Plates = string.IsNullOrWhiteSpace(folder.PlateID)
                            ? new List<string>()
                            : new List<string> { folder.PlateID! }
                    }
                };
                _working[folder] = layout;
            }

            // Clearing first means the sync inside RebuildRows finds no old rows, so cells of the
            // replaced layouts are not written into the new references.
            Rows.Clear();
            RebuildRows();
            StatusText = $"Shared reference is ready for {_folders.Count} plate(s). Click OK to save it; the source plate map is not copied.";
        }

        /// <summary>
        /// Only a ".csv" extension, in any case, gives "csv"; every other extension, or none, is
        /// read as tab-separated.
        /// </summary>
        private static string DetectReferenceFormat(string path)
        {
            return string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase)
                ? "csv"
                : "tab";
        }

        #region --- table <-> TSV (paste / copy) ---

        /// <summary>
        /// Serializes the visible table to TSV with a header (Plate, Well, column names), so
        /// the grid can be pasted into a spreadsheet or back into this editor.
        /// </summary>
        public string BuildTableTsv()
        {
            // The two leading columns are Plate and the shown entry label, so a value column j
            // sits at tab position j + 2.
            var sb = new StringBuilder();
            sb.Append("Plate\tWell");
            foreach (var column in Columns)
                sb.Append('\t').Append(column.Name);
            sb.Append('\n');

            // Rows are written in grid order with the same cell order as Columns, each line ending
            // in "\n".
            foreach (var row in Rows)
            {
                sb.Append(row.PlateId).Append('\t').Append(row.WellDisplay);
                foreach (var cell in row.Cells)
                    sb.Append('\t').Append(cell.Value);
                sb.Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes clipboard TSV into writable cells starting at (startRow, startColumn); Excel-style
        /// anchor paste. Cells beyond the grid are ignored (no row or column is added). Returns
        /// whether anything was written.
        /// </summary>
        public bool ApplyPaste(int startRow, int startColumn, string clipboardText)
        {
            // The start indexes point into Rows and into a row's Cells (the value columns), not
            // into the Plate or Well display columns.
            if (string.IsNullOrEmpty(clipboardText) || startRow < 0 || startColumn < 0)
                return false;

            // CRLF and lone CR are both normalized to LF before splitting, so clipboard text from
            // any platform splits the same way.
            var lines = clipboardText
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n');

            // Spreadsheet clipboards end with a trailing newline; not a real empty row.
            int lineCount = lines.Length;
            if (lineCount > 1 && lines[lineCount - 1].Length == 0)
                lineCount--;

            bool wrote = false;
            for (int i = 0; i < lineCount; i++)
            {
                int rowIndex = startRow + i;
                if (rowIndex >= Rows.Count)
                    break;

                // Each tab-separated field goes to the next cell to the right; fields past the
                // last cell of the row are dropped.
                var cells = lines[i].Split('\t');
                var row = Rows[rowIndex];
                for (int c = 0; c < cells.Length; c++)
                {
                    int colIndex = startColumn + c;
                    if (colIndex >= row.Cells.Count)
                        break;
                    // Read-only cells are skipped without shifting the remaining fields, so fields
                    // stay in their pasted columns.
                    if (!row.Cells[colIndex].IsReadOnly)
                    {
                        row.Cells[colIndex].Value = cells[c];
                        wrote = true;
                    }
                }
            }

            if (wrote)
                UpdateStatus();
            return wrote;
        }

        #endregion

        #region --- save ---

        /// <summary>Save every plate's metadata; returns how many plates were written.</summary>
        public int SaveAll() => SaveAllWithResult().WrittenCount;

        /// <summary>
        /// Validates, then saves every plate, reporting one failure per failed plate. Plates saved
        /// before or after a failure stay saved. The caller decides whether to keep the editor open
        /// and retry the failures.
        /// </summary>
        public MetadataSaveResult SaveAllWithResult()
        {
            // Validation failures stop everything before any plate is written; nothing is saved
            // and the written count is 0.
            var failures = ValidateBeforeSave();
            if (failures.Count > 0)
            {
                StatusText = "Cannot save: " + string.Join(" ", failures);
                return new MetadataSaveResult(0, failures);
            }

            // Names are trimmed in the grid too, so the column view models and the saved layouts
            // agree on each name.
            var normalized = Columns.Select(c => c.Name.Trim()).ToList();
            for (int i = 0; i < Columns.Count; i++)
                Columns[i].Name = normalized[i];

            // Edits are captured in the working layouts before they are cloned, so nothing typed
            // since the last rebuild is lost.
            SyncRowsToWorking();

            int writtenCount = 0;
            foreach (var folder in _folders)
            {
                // Rows are matched to their plate by reference, so only this plate's shown rows
                // are applied to its layout.
                var visibleRows = Rows.Where(row => ReferenceEquals(row.Folder, folder)).ToList();
                // Works on a clone, so a plate whose save throws keeps its unchanged working
                // layout for a retry.
                var layout = _working[folder].DeepClone();
                if (!layout.IsExternal)
                {
                    layout.PlateId = folder.PlateID ?? "";
                    // External references skip the schema and row steps and are saved exactly as
                    // they stand.
                    ApplyColumnSchema(layout, normalized);
                    ApplyVisibleRows(layout, visibleRows, normalized);
                }
                try
                {
                    // After a successful write the working copy becomes a fresh clone of what was
                    // saved, and the plate counts as having stored metadata.
                    _saveLayout(layout, folder.FullPath);
                    _working[folder] = layout.DeepClone();
                    _existingLayouts.Add(folder);
                    writtenCount++;
                }
                catch (Exception e)
                {
                    // The failure list from validation is empty here, so it now collects only the
                    // per-plate save errors, each prefixed with the plate id or path.
                    failures.Add(DisplayName(folder) + ": " + e.Message);
                }
            }

            if (failures.Count == 0)
                StatusText = $"Saved metadata for {writtenCount} plate(s).";
            else
                StatusText = $"Saved {writtenCount} plate(s); failed: {string.Join(" ", failures)}";

            return new MetadataSaveResult(writtenCount, failures);
        }

        /// <summary>
        /// Collects every problem rather than stopping at the first; column numbers in the messages
        /// count from 1.
        /// </summary>
        private List<string> ValidateBeforeSave()
        {
            var failures = new List<string>();
            foreach (var error in _loadErrors)
                failures.Add(DisplayName(error.Key) + " existing metadata could not be loaded: " + error.Value);

            for (int c = 0; c < Columns.Count; c++)
            {
                if (string.IsNullOrWhiteSpace(Columns[c].Name))
                    failures.Add($"Metadata column {c + 1} needs a name.");
            }

            // Only the first duplicated name, compared after trimming and ignoring case, is
            // reported. Blank names are excluded here because the loop above already reports them.
            var duplicated = Columns
                .Select(column => column.Name.Trim())
                .Where(name => name.Length > 0)
                .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1)?.Key;
            if (duplicated != null)
                failures.Add("Metadata column names must be unique; \"" + duplicated + "\" appears more than once.");

            return failures;
        }

        /// <summary>
        /// Applies the editor's final column schema to a plate's layout: each well's values move
        /// to their renamed columns, removed columns drop, and per-well cells the single grid
        /// could not display (for example values on non-first wells) are preserved.
        /// </summary>
        private void ApplyColumnSchema(ScanLayout layout, IReadOnlyList<string> mergedColumns)
        {
            // Keys are copied to a list because each entry is replaced while the loop runs.
            foreach (var wellKey in layout.Wells.Keys.ToList())
            {
                var oldEntry = layout.Wells[wellKey];
                var newEntry = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < Columns.Count; i++)
                {
                    var originalName = Columns[i].OriginalName;
                    var mergedName = mergedColumns[i];
                    string? value = null;
                    // A value is looked up under the field's original name first and then under
                    // its current name; e.g. a field loaded as "Dose" and renamed "Conc" moves
                    // {Dose: "5"} to {Conc: "5"}.
                    if (!string.IsNullOrEmpty(originalName) && oldEntry.TryGetValue(originalName, out var rn))
                        value = rn;
                    else if (oldEntry.TryGetValue(mergedName, out var mn))
                        value = mn;
                    // Empty values are not stored, and fields no longer in the grid are simply not
                    // copied, which removes them.
                    if (!string.IsNullOrEmpty(value))
                        newEntry[mergedName] = value;
                }

                layout.Wells[wellKey] = newEntry;
            }

            // Grouping columns follow renames, and those no longer present drop out.
            layout.GroupingColumns = MapGroupingColumns(layout.GroupingColumns, mergedColumns);
            layout.Columns = new List<string>(mergedColumns);
            // Validation has already ruled out names that differ only in case, so this
            // case-insensitive dictionary gets one key per field.
            layout.ColumnScopes = Columns
                .Select((column, index) => (column: mergedColumns[index], scope: column.Scope))
                .ToDictionary(item => item.column, item => item.scope, StringComparer.OrdinalIgnoreCase);
            // The layout scope is "mixed" when fields disagree, otherwise the first field's scope;
            // the grid always keeps at least one column, so index 0 exists.
            layout.Scope = layout.HasMixedColumnScopes
                ? "mixed"
                : layout.GetColumnScope(mergedColumns[0]);
        }

        /// <summary>
        /// Each grouping name is matched against both the original and the current column names,
        /// ignoring case; the first matching column gives its new name. Unmatched names are dropped
        /// and repeated results kept once.
        /// </summary>
        private List<string> MapGroupingColumns(IEnumerable<string>? groupingColumns, IReadOnlyList<string> mergedColumns)
        {
            var result = new List<string>();
            foreach (string groupingColumn in groupingColumns ?? Enumerable.Empty<string>())
            {
                int index = Columns
                    .Select((column, i) => (column, i))
                    .Where(item => string.Equals(item.column.OriginalName, groupingColumn, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(item.column.Name, groupingColumn, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.i)
                    .DefaultIfEmpty(-1)
                    .First();
                if (index >= 0 && !result.Contains(mergedColumns[index], StringComparer.OrdinalIgnoreCase))
                    result.Add(mergedColumns[index]);
            }
            return result;
        }

        /// <summary>Shown rows save over their own addresses: a well row writes well cells.</summary>
        private void ApplyVisibleRows(ScanLayout layout, IEnumerable<MetadataRowViewModel> rows, IReadOnlyList<string> mergedColumns)
        {
            // Writes every writable cell over the row's key, after the schema step has moved
            // stored values to their final names.
            foreach (var row in rows)
            {
                for (int i = 0; i < mergedColumns.Count && i < row.Cells.Count; i++)
                {
                    if (row.Cells[i].IsReadOnly)
                        continue;
                    layout.SetValue(row.Key, mergedColumns[i], row.Cells[i].Value);
                }
            }
        }

        #endregion

        /// <summary>
        /// Plate id when set, otherwise the folder path, used to label plates in messages.
        /// </summary>
        private static string DisplayName(INCELL_Folder folder)
            => string.IsNullOrWhiteSpace(folder.PlateID) ? folder.FullPath : folder.PlateID!;

        /// <summary>
        /// Load errors replace the summary entirely, so the user sees why saving is refused.
        /// </summary>
        private void UpdateStatus()
        {
            if (_loadErrors.Count > 0)
            {
                StatusText = "Cannot save until existing metadata is repaired: " + string.Join(" ",
                    _loadErrors.Select(error => DisplayName(error.Key) + ": " + error.Value));
                return;
            }
            var summary = $"{_folders.Count} plate(s), {Rows.Count} row(s), {Columns.Count} column(s).";
            // Counts external references among the working layouts, including references just
            // applied and not yet saved.
            int readOnly = _working.Values.Count(layout => layout.IsExternal);
            StatusText = readOnly > 0
                ? summary + $" {readOnly} external plate-map reference(s) are read-only and will be preserved."
                : summary;
        }

        /// <summary>
        /// Numeric-aware well ordering: a plain ordinal compare puts "P10" before "P2".
        /// Keep the well list in numeric order.
        /// </summary>
        private static int CompareWellLabels(string? a, string? b)
        {
            // Labels are split into their leading letters and the first run of digits; e.g. "P2"
            // gives ("P", 2) and "P10" gives ("P", 10), so P2 sorts first.
            var (la, na) = SplitWell(a);
            var (lb, nb) = SplitWell(b);

            // Letters are compared uppercase and ordinally, so "a1" and "A1" tie on letters and
            // number.
            int cmp = string.Compare(la, lb, StringComparison.Ordinal);
            if (cmp != 0)
                return cmp;

            if (na != nb)
                return na.CompareTo(nb);

            // Full labels break the tie ordinally, so the order is total; e.g. "A1" comes before
            // "a1".
            return string.Compare(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank labels give ("", 0) and sort before any lettered label.
        /// </summary>
        private static (string letters, int number) SplitWell(string? wellLabel)
        {
            if (string.IsNullOrWhiteSpace(wellLabel))
                return ("", 0);

            var trimmed = wellLabel.Trim();
            // Letters are taken only from the start of the trimmed label and uppercased.
            var letters = new string(trimmed.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
            // Digits come from the first digit run after any non-digits; e.g. "B - 3" gives 3. A
            // run too long for int, or no digits, gives 0.
            var digits = new string(trimmed.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());

            int number = int.TryParse(digits, out var n) ? n : 0;
            return (letters, number);
        }
    }
}
