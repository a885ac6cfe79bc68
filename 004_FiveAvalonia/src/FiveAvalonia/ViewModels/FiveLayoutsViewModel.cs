/*
 * Backs a plate-layout form: text fields and flags from the UI are parsed into FiveLayoutSettings
 * and a table of source entries, then validated and filled by FiveLayoutService on a worker
 * thread. The filled result is kept in _filled, which feeds the preview images and enables the
 * arrangement and MixPlan exports. Form state can be saved to a camelCase JSON document and
 * restored from one. The entry list can be copied or pasted as tab-separated text through
 * clipboard delegates that the view assigns. Fill, import and the three exports each set IsBusy
 * first, which disables the other async commands until a finally block clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;

namespace FiveAvalonia.ViewModels;

public sealed class FiveLayoutsViewModel : ObservableObject
{
    /// <summary>
    /// Does the validation, filling and export work; when the constructor receives no service, it
    /// creates its own FiveLayoutService.
    /// </summary>
    private readonly FiveLayoutService _service;
    /// <summary>
    /// May be null. In that case import reports a cancel, the JSON exports write to a default path
    /// without asking, and an overwrite of an existing layout goes ahead without confirmation.
    /// </summary>
    private readonly IDialogService? _dialogs;
    /// <summary>
    /// Holds the last successful fill. It is replaced only after Fill returns and cleared on
    /// import, so a later failed validation leaves the previous result exportable. The two export
    /// commands check it in their CanExecute.
    /// </summary>
    private FiveLayoutFilledPlates? _filled;

    /// <summary>
    /// Parameterless constructor: it passes null dialogs and no service, so a default
    /// FiveLayoutService is created and every dialog path takes its null branch.
    /// </summary>
    public FiveLayoutsViewModel() : this(null!, null) { }

    public FiveLayoutsViewModel(IDialogService? dialogs, FiveLayoutService? service = null)
    {
        _dialogs = dialogs;
        _service = service ?? new FiveLayoutService();
        // Seeds the grid from the service's default table. Entries whose Main flag is false get a
        // leading underscore on their display name, for example "X" becomes "_X".
        Entries = new ObservableCollection<FiveLayoutEntryViewModel>(
            _service.CreateDefaultTable().ListFull.Select(e => new FiveLayoutEntryViewModel(
                e.Main ? e.DisplayName : "_" + e.DisplayName,
                e.Well,
                e.RelativeRepresentation)));

        FillPlatesCommand = new AsyncRelayCommand(FillPlatesAsync, () => !IsBusy);
        ImportFieldsCommand = new AsyncRelayCommand(ImportFieldsAsync, () => !IsBusy);
        ExportFormFieldsCommand = new AsyncRelayCommand(ExportFormFieldsAsync, () => !IsBusy);
        // These two also require a filled result. Because _filled changes outside IsBusy, the
        // methods that set or clear it raise CanExecuteChanged for them explicitly.
        ExportArrangementCommand = new AsyncRelayCommand(ExportArrangementAsync, () => !IsBusy && _filled is not null);
        ExportMixPlanJsonCommand = new AsyncRelayCommand(ExportMixPlanJsonAsync, () => !IsBusy && _filled is not null);
        PickExportFolderCommand = new AsyncRelayCommand(PickExportFolderAsync, () => !IsBusy);
        // AddEntry and the preset commands are built without a predicate, so IsBusy is not checked
        // for them.
        AddEntryCommand = new RelayCommand(AddEntry);
        PasteNamesCommand = new AsyncRelayCommand(PasteNamesAsync, () => !IsBusy);
        CopyNamesCommand = new AsyncRelayCommand(CopyNamesAsync, () => !IsBusy);
        Set96MoteCommand = new RelayCommand(Set96Mote);
        Set96FullCommand = new RelayCommand(Set96Full);
        Set384FullCommand = new RelayCommand(Set384Full);
        Set12WellSourceCommand = new RelayCommand(Set12WellSource);
        Set24WellSourceCommand = new RelayCommand(Set24WellSource);
        Set48WellSourceCommand = new RelayCommand(Set48WellSource);
        Set96WellSourceCommand = new RelayCommand(Set96WellSource);
    }

    public string Title => "FIV Layouts";
    public ObservableCollection<FiveLayoutEntryViewModel> Entries { get; }

    /// <summary>
    /// Changing the name can rewrite ExportFolder through ApplyExperimentFolderDefault; assigning
    /// the same value does nothing.
    /// </summary>
    private string _expName = "FIV999";
    public string ExpName
    {
        get => _expName;
        set
        {
            // Null is stored as an empty string. The folder default runs only when SetProperty
            // reports an actual change.
            if (SetProperty(ref _expName, value ?? ""))
                ApplyExperimentFolderDefault();
        }
    }

    /// <summary>
    /// Numeric inputs are kept as raw text so the form can hold partial or invalid entries;
    /// TryBuildInputs parses them only at fill time. A null assignment restores the field's default
    /// literal instead of an empty string.
    /// </summary>
    private string _plateStartText = "1";
    public string PlateStartText { get => _plateStartText; set => SetProperty(ref _plateStartText, value ?? "1"); }

    private string _plateCountText = "2";
    public string PlateCountText { get => _plateCountText; set => SetProperty(ref _plateCountText, value ?? "2"); }

    private string _randomEmptyText = "1";
    public string RandomEmptyText { get => _randomEmptyText; set => SetProperty(ref _randomEmptyText, value ?? "1"); }

    private string _rowFirstText = "1";
    public string RowFirstText { get => _rowFirstText; set => SetProperty(ref _rowFirstText, value ?? "1"); }

    private string _rowLastText = "8";
    public string RowLastText { get => _rowLastText; set => SetProperty(ref _rowLastText, value ?? "8"); }

    private string _colFirstText = "1";
    public string ColFirstText { get => _colFirstText; set => SetProperty(ref _colFirstText, value ?? "1"); }

    private string _colLastText = "12";
    public string ColLastText { get => _colLastText; set => SetProperty(ref _colLastText, value ?? "12"); }

    /// <summary>
    /// The initial folder comes from DORNEVIA.Store_Validation_Parameters. When this is left blank,
    /// the two JSON exports fall back to the Desktop, while the arrangement export passes it to the
    /// service unchanged.
    /// </summary>
    private string _exportFolder = DORNEVIA.Store_Validation_Parameters.GetPlatformDefaultFolder();
    public string ExportFolder { get => _exportFolder; set => SetProperty(ref _exportFolder, value ?? ""); }

    private bool _isRandomize = true;
    public bool IsRandomize
    {
        get => _isRandomize;
        // IsOrdered is computed from this flag, so its change notification is raised here as well.
        set { if (SetProperty(ref _isRandomize, value)) OnPropertyChanged(nameof(IsOrdered)); }
    }

    public bool IsOrdered
    {
        get => !IsRandomize;
        // Only a true value has an effect and sets IsRandomize to false. Assigning false leaves
        // the flag unchanged, so switching back to randomized must go through IsRandomize.
        set { if (value) IsRandomize = false; }
    }

    private string _activeTipsText = "2";
    public string ActiveTipsText { get => _activeTipsText; set => SetProperty(ref _activeTipsText, value ?? "2"); }

    private string _wellsPerAspirateText = "2";
    public string WellsPerAspirateText { get => _wellsPerAspirateText; set => SetProperty(ref _wellsPerAspirateText, value ?? "2"); }

    private string _ffactorText = "1.1";
    public string FFactorText { get => _ffactorText; set => SetProperty(ref _ffactorText, value ?? "1.1"); }

    private string _minSourceVolumeText = "1200";
    public string MinSourceVolumeText { get => _minSourceVolumeText; set => SetProperty(ref _minSourceVolumeText, value ?? "1200"); }

    private string _dispenseVolumeText = "100";
    public string DispenseVolumeText { get => _dispenseVolumeText; set => SetProperty(ref _dispenseVolumeText, value ?? "100"); }

    private string _dispenseVolRandText = "0";
    public string DispenseVolRandText { get => _dispenseVolRandText; set => SetProperty(ref _dispenseVolRandText, value ?? "0"); }

    private bool _abPlateUse;
    public bool AbPlateUse { get => _abPlateUse; set => SetProperty(ref _abPlateUse, value); }

    private string _abPlateRepsText = "4";
    public string AbPlateRepsText { get => _abPlateRepsText; set => SetProperty(ref _abPlateRepsText, value ?? "4"); }

    private string _abPlateStartColText = "2";
    public string AbPlateStartColText { get => _abPlateStartColText; set => SetProperty(ref _abPlateStartColText, value ?? "2"); }

    private string _cellsPerWellText = "5000";
    public string CellsPerWellText { get => _cellsPerWellText; set => SetProperty(ref _cellsPerWellText, value ?? "5000"); }

    private string _sourcePlateActualRowsText = "3";
    public string SourcePlateActualRowsText { get => _sourcePlateActualRowsText; set => SetProperty(ref _sourcePlateActualRowsText, value ?? "3"); }

    private string _sourcePlateActualColsText = "4";
    public string SourcePlateActualColsText { get => _sourcePlateActualColsText; set => SetProperty(ref _sourcePlateActualColsText, value ?? "4"); }

    private string _sourcePlateMappedRowsText = "8";
    public string SourcePlateMappedRowsText { get => _sourcePlateMappedRowsText; set => SetProperty(ref _sourcePlateMappedRowsText, value ?? "8"); }

    private string _sourcePlateMappedColsText = "12";
    public string SourcePlateMappedColsText { get => _sourcePlateMappedColsText; set => SetProperty(ref _sourcePlateMappedColsText, value ?? "12"); }

    private bool _balancedRandomVolumes = true;
    public bool BalancedRandomVolumes { get => _balancedRandomVolumes; set => SetProperty(ref _balancedRandomVolumes, value); }

    private bool _autoMixes;
    public bool AutoMixes { get => _autoMixes; set => SetProperty(ref _autoMixes, value); }

    private bool _balanceTopBottom = true;
    public bool BalanceTopBottom { get => _balanceTopBottom; set => SetProperty(ref _balanceTopBottom, value); }

    private string _statusText = "Ready.";
    /// <summary>
    /// Shows a single message or, after a fill, several lines joined with Environment.NewLine:
    /// warnings, stats and the mix plan.
    /// </summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    private Bitmap? _plate1Image;
    /// <summary>
    /// Set only from PNG bytes produced by the filled result; null means there is no preview for
    /// that plate.
    /// </summary>
    public Bitmap? Plate1Image { get => _plate1Image; private set => SetProperty(ref _plate1Image, value); }

    private Bitmap? _plate2Image;
    public Bitmap? Plate2Image { get => _plate2Image; private set => SetProperty(ref _plate2Image, value); }

    private Bitmap? _plate3Image;
    public Bitmap? Plate3Image { get => _plate3Image; private set => SetProperty(ref _plate3Image, value); }

    private Bitmap? _legendImage;
    public Bitmap? LegendImage { get => _legendImage; private set => SetProperty(ref _legendImage, value); }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Re-queries every async command so their buttons disable while work runs and enable
            // again afterwards. The plain RelayCommands are not included.
            if (SetProperty(ref _isBusy, value))
            {
                FillPlatesCommand.RaiseCanExecuteChanged();
                ImportFieldsCommand.RaiseCanExecuteChanged();
                ExportFormFieldsCommand.RaiseCanExecuteChanged();
                ExportArrangementCommand.RaiseCanExecuteChanged();
                ExportMixPlanJsonCommand.RaiseCanExecuteChanged();
                PickExportFolderCommand.RaiseCanExecuteChanged();
                PasteNamesCommand.RaiseCanExecuteChanged();
                CopyNamesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public AsyncRelayCommand FillPlatesCommand { get; }
    public AsyncRelayCommand ImportFieldsCommand { get; }
    public AsyncRelayCommand ExportFormFieldsCommand { get; }
    public AsyncRelayCommand ExportArrangementCommand { get; }
    public AsyncRelayCommand ExportMixPlanJsonCommand { get; }
    public AsyncRelayCommand PickExportFolderCommand { get; }
    public RelayCommand AddEntryCommand { get; }
    public AsyncRelayCommand PasteNamesCommand { get; }
    public AsyncRelayCommand CopyNamesCommand { get; }
    public RelayCommand Set96MoteCommand { get; }
    public RelayCommand Set96FullCommand { get; }
    public RelayCommand Set384FullCommand { get; }
    public RelayCommand Set12WellSourceCommand { get; }
    public RelayCommand Set24WellSourceCommand { get; }
    public RelayCommand Set48WellSourceCommand { get; }
    public RelayCommand Set96WellSourceCommand { get; }

    private async Task FillPlatesAsync()
    {
        // Guards against re-entry in case Execute is invoked while a CanExecute refresh is still
        // pending.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Parse errors come back as a message such as "Invalid input: Count must be an
            // integer." and end the fill before validation.
            if (!TryBuildInputs(out var settings, out var table, out var error))
            {
                StatusText = error;
                return;
            }

            if (settings is null || table is null)
                throw new InvalidOperationException("Layout inputs were not created.");

            var validation = _service.Validate(settings, table);
            // Validation errors stop the fill, and _filled keeps whatever it held before.
            if (!validation.IsValid)
            {
                StatusText = validation.Format();
                return;
            }

            StatusText = "Filling plates...";
            // Fill runs on a worker thread. ConfigureAwait(true) resumes on the UI context, so the
            // property and bitmap updates after it happen on the UI thread.
            var filled = await Task.Run(() => _service.Fill(settings, table)).ConfigureAwait(true);
            _filled = filled;
            DrawFilledPlatePreview(filled);

            var lines = new List<string>();
            // Warnings do not block the fill; they are listed first with a "WARNING: " prefix,
            // followed by the table stats and the mix plan.
            if (validation.Warnings.Count > 0)
                lines.AddRange(validation.Warnings.Select(w => "WARNING: " + w));
            lines.Add(filled.Table.Stats);
            var mixPlan = filled.Table.BuildMixPlan(filled.Settings);
            if (!string.IsNullOrWhiteSpace(mixPlan))
                lines.Add(mixPlan);
            // Blank lines are dropped, so an empty stats string or mix plan leaves no gap in the
            // status text.
            StatusText = string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        }
        catch (Exception ex)
        {
            StatusText = "Fill failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Raised again after IsBusy clears so the export buttons reflect whether _filled now
            // holds a result.
            ExportArrangementCommand.RaiseCanExecuteChanged();
            ExportMixPlanJsonCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task ImportFieldsAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Without a dialog service the path is null, so the import ends as a cancel.
            var path = _dialogs is null
                ? null
                : await _dialogs.PickFileAsync("Import FIV Layout form fields", "JSON", new[] { "json" }).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "Import fields canceled.";
                return;
            }

            // Reading and deserializing the file happens off the UI thread. The JSON file's own
            // folder becomes the export-folder fallback when the document has no folder.
            var document = await Task.Run(() => LoadFormFieldsDocument(path)).ConfigureAwait(true);
            ApplyFormFieldsDocument(document, Path.GetDirectoryName(path));
        }
        catch (Exception ex)
        {
            StatusText = "Import fields failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            ExportArrangementCommand.RaiseCanExecuteChanged();
            // Import sets _filled to null, so the export buttons must be re-queried here.
            ExportMixPlanJsonCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task ExportFormFieldsAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // A blank export folder falls back to the user's Desktop as the starting location.
            var folder = string.IsNullOrWhiteSpace(ExportFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : ExportFolder;
            // The suggested name is the trimmed experiment name with invalid file-name characters
            // replaced. For example, "FIV123" gives "FIV123_FormFields.json", and a blank name
            // gives "FIVLayout_FormFields.json".
            var suggested = SanitizeFileName(string.IsNullOrWhiteSpace(ExpName) ? "FIVLayout" : ExpName.Trim()) + "_FormFields.json";
            var path = _dialogs is null
                ? Path.Combine(folder, suggested)
                : await _dialogs.SaveFileAsync("Export FIV Layout form fields", suggested, folder, "JSON", new[] { "json" }).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "Export form fields canceled.";
                return;
            }

            // Forces a .json extension whatever the user typed. For example, "fields.txt" becomes
            // "fields.json" and "fields" becomes "fields.json".
            if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
                path = Path.ChangeExtension(path, ".json");

            // The document is built on the UI thread from the current property values; only
            // serialization and the file write run on the worker.
            var document = CreateFormFieldsDocument();
            // The export uses camelCase names. LoadFormFieldsDocument reads case-insensitively, so
            // a file saved here loads back.
            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            };
            // The local copy fixes the path that the lambda captures.
            var finalPath = path;
            await Task.Run(() => File.WriteAllText(finalPath, System.Text.Json.JsonSerializer.Serialize(document, options))).ConfigureAwait(true);
            StatusText = "Exported form fields JSON." + Environment.NewLine + finalPath;
        }
        catch (Exception ex)
        {
            StatusText = "Export form fields failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ExportArrangementAsync()
    {
        if (IsBusy || _filled is null) return;
        IsBusy = true;
        try
        {
            // Asks before replacing an existing plate map in ExportFolder. When there is no dialog
            // service, ok is true and the export continues.
            if (FiveLayoutService.ExistingPlateMapWouldBeOverwritten(_filled, ExportFolder))
            {
                var ok = _dialogs is null || await _dialogs.ConfirmAsync(
                    "Layout Tool for Plating",
                    "Already found a layout, overwrite it?",
                    "OK",
                    "Cancel").ConfigureAwait(true);
                if (!ok)
                {
                    StatusText = "Export cancelled.";
                    return;
                }
            }

            // Overwrite is passed as true because any confirmation has already been handled above.
            var result = await Task.Run(() => _service.Export(_filled, ExportFolder, overwrite: true)).ConfigureAwait(true);
            StatusText = "Exported." + Environment.NewLine + result.OutputFolder;
            // Opening the output folder is best effort; a failure there does not change the
            // success message.
            TryOpenFolder(result.OutputFolder);
        }
        catch (Exception ex)
        {
            StatusText = "Export failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ExportMixPlanJsonAsync()
    {
        if (IsBusy || _filled is null) return;
        IsBusy = true;
        try
        {
            var folder = string.IsNullOrWhiteSpace(ExportFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : ExportFolder;
            // Headless use writes MixPlan.json directly into the folder, replacing any file of
            // that name, since no dialog is asked.
            var path = _dialogs is null
                ? Path.Combine(folder, "MixPlan.json")
                : await _dialogs.SaveFileAsync("Export MixPlan JSON", "MixPlan.json", folder, "JSON", new[] { "json" }).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "MixPlan JSON export canceled.";
                return;
            }

            // The same extension rule as the form-field export: any other extension is replaced
            // with .json.
            if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
                path = Path.ChangeExtension(path, ".json");

            var finalPath = path;
            await Task.Run(() => _service.ExportMixPlanJson(_filled, finalPath)).ConfigureAwait(true);
            StatusText = "Exported MixPlan JSON." + Environment.NewLine + finalPath;
        }
        catch (Exception ex)
        {
            StatusText = "MixPlan JSON export failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// No IsBusy guard here; the command's CanExecute provides it. A cancelled or blank pick leaves
    /// ExportFolder unchanged, and without a dialog service the current folder is reassigned to
    /// itself.
    /// </summary>
    private async Task PickExportFolderAsync()
    {
        var folder = _dialogs is null
            ? ExportFolder
            : await _dialogs.PickFolderAsync("Choose Five Layouts export folder", ExportFolder).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(folder))
            ExportFolder = folder;
    }

    /// <summary>
    /// Parses every text field into a settings object and builds the entry table. It returns false
    /// with a message instead of throwing, so FillPlatesAsync can show the error in the status
    /// text.
    /// </summary>
    private bool TryBuildInputs(out FiveLayoutSettings? settings, out FiveLayoutTable? table, out string error)
    {
        settings = null;
        table = null;
        error = "";
        try
        {
            // Each ParseInt, ParseFloat or ParseDouble throws FormatException carrying its label.
            // The first failure aborts the whole build and its message becomes the error.
            settings = new FiveLayoutSettings
            {
                ExpName = ExpName.Trim().ToUpperInvariant(),
                DestStartPlate = ParseInt(PlateStartText, "Plate Start"),
                DestPlates = ParseInt(PlateCountText, "Count"),
                RowFirst = ParseInt(RowFirstText, "First Row"),
                RowLast = ParseInt(RowLastText, "Last Row"),
                ColFirst = ParseInt(ColFirstText, "First Column"),
                ColLast = ParseInt(ColLastText, "Last Column"),
                RandEmpties = ParseInt(RandomEmptyText, "Rand Empty"),
                RandomizeOrdered = IsRandomize,
                ActiveTips = ParseInt(ActiveTipsText, "Tips"),
                WellsPerAspirate = ParseInt(WellsPerAspirateText, "Wells/Aspirate"),
                FFactor = ParseDouble(FFactorText, "F Factor"),
                MinVolSourceUl = ParseDouble(MinSourceVolumeText, "Min Src uL"),
                DispenseVolume = ParseFloat(DispenseVolumeText, "Dispense Vol"),
                DispenseVolRand = ParseFloat(DispenseVolRandText, "+/- Rand uL"),
                BalancedRandomVolumes = BalancedRandomVolumes,
                AutoMixes = AutoMixes,
                BalanceReplicatesTopBottom = BalanceTopBottom,
                AbPlateUse = AbPlateUse,
                AbPlateReps = ParseInt(AbPlateRepsText, "Ab Reps"),
                AbPlateStartCol = ParseInt(AbPlateStartColText, "Ab Start Col"),
                CellsPerWell = ParseInt(CellsPerWellText, "Cells per Well"),
                SourcePlateActualRows = ParseInt(SourcePlateActualRowsText, "Physical Rows"),
                SourcePlateActualCols = ParseInt(SourcePlateActualColsText, "Physical Cols"),
                SourcePlateMappedRows = ParseInt(SourcePlateMappedRowsText, "Virtual Rows"),
                SourcePlateMappedCols = ParseInt(SourcePlateMappedColsText, "Virtual Cols"),
            };
            // The conversion flag is derived, not entered: only the exact 3×4 physical to 8×12
            // mapped combination sets it, which is what Set12WellSource fills in.
            settings.ConvertScriptSource12To96 = settings.SourcePlateActualRows == 3
                && settings.SourcePlateActualCols == 4
                && settings.SourcePlateMappedRows == 8
                && settings.SourcePlateMappedCols == 12;

            // A blank or unparseable relative representation counts as 1 instead of failing the
            // fill. For example, "abc" gives 1f and "2.5" gives 2.5f.
            table = _service.CreateTable(Entries.Select(e => new FiveLayoutInputEntry(
                e.Name,
                e.Well,
                ParseFloatOrDefault(e.RelativeRepresentationText, 1f))));
            return true;
        }
        catch (Exception ex)
        {
            error = "Invalid input: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Derives an export folder only for names starting with FIV (any case), excluding the default
    /// FIV999. On Windows, "FIV123" gives R:\FIVE\Exp\FIV123\4 Mapping\ with a trailing separator.
    /// Elsewhere the same subpath is placed under the platform default folder.
    /// </summary>
    private void ApplyExperimentFolderDefault()
    {
        var exp = (ExpName ?? "").Trim();
        if (exp.StartsWith("FIV", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(exp, "FIV999", StringComparison.OrdinalIgnoreCase))
        {
            var folder = OperatingSystem.IsWindows()
                ? Path.Combine("R:\\FIVE\\Exp", exp, "4 Mapping")
                : Path.Combine(DORNEVIA.Store_Validation_Parameters.GetPlatformDefaultFolder(), "FIVE", "Exp", exp, "4 Mapping");
            ExportFolder = folder + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>
    /// A new row starts with a blank name and well and a relative value of "1".
    /// </summary>
    private void AddEntry() => Entries.Add(new FiveLayoutEntryViewModel("", "", "1"));

    /// <summary>
    /// Both delegates are assigned by the view. While null, copy does nothing and paste passes null
    /// text to the parser.
    /// </summary>
    public Func<Task<string?>>? ClipboardTextProvider { get; set; }
    public Func<string, Task>? ClipboardTextWriter { get; set; }

    private bool _isEntryListSelected;
    public bool IsEntryListSelected { get => _isEntryListSelected; set => SetProperty(ref _isEntryListSelected, value); }

    private async Task CopyNamesAsync()
    {
        if (ClipboardTextWriter is not null)
            await ClipboardTextWriter(BuildNamesTsv()).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds a header row and then one row per entry, with tab-separated columns and '\n' line
    /// ends. For example, an entry A, B2, 1 gives "A\tB2\t1\n".
    /// </summary>
    public string BuildNamesTsv()
    {
        var sb = new StringBuilder();
        sb.Append("Name\tWell\tRelative\n");
        foreach (var e in Entries)
            sb.Append(e.Name).Append('\t').Append(e.Well).Append('\t').Append(e.RelativeRepresentationText).Append('\n');
        return sb.ToString();
    }

    private async Task PasteNamesAsync()
    {
        // Any issue is shown only when a dialog service exists; otherwise the returned message is
        // dropped.
        var text = ClipboardTextProvider is null ? null : await ClipboardTextProvider().ConfigureAwait(true);
        var issue = ApplyPastedNames(text);
        if (issue is not null && _dialogs is not null)
            await _dialogs.ShowInfoAsync("Paste Names", issue).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns null on success and an error message otherwise. The current entries are replaced
    /// only after a successful parse, so a failed paste leaves the list as it was.
    /// </summary>
    public string? ApplyPastedNames(string? clipboardText)
    {
        // The parser receives the physical source plate size. Invalid, zero or negative text falls
        // back to 3×4; for example, "0" rows gives 3.
        var rows = ParsePositiveOrDefault(SourcePlateActualRowsText, 3);
        var cols = ParsePositiveOrDefault(SourcePlateActualColsText, 4);
        var result = FiveLayoutNamePaste.Parse(clipboardText, rows, cols);
        if (!result.Success)
            return result.Error ?? "The clipboard has no names to paste.";

        Entries.Clear();
        foreach (var e in result.Entries)
            Entries.Add(new FiveLayoutEntryViewModel(e.Name, e.Well, e.RelativeText));
        return null;
    }

    /// <summary>
    /// Trims before parsing and rejects values of zero or below, unlike ParseInt, which accepts any
    /// integer.
    /// </summary>
    private static int ParsePositiveOrDefault(string? text, int fallback)
    {
        if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value <= 0)
            return fallback;
        return value;
    }


    /// <summary>
    /// Stores the raw text fields rather than parsed numbers, so even an invalid entry round-trips
    /// unchanged. ExportedAt is local time.
    /// </summary>
    private FivLayoutFormFieldsDocument CreateFormFieldsDocument()
    {
        return new FivLayoutFormFieldsDocument
        {
            ExportedAt = DateTime.Now,
            Fields = new FivLayoutFormFields
            {
                ExpName = ExpName,
                ExportFolder = ExportFolder,
                PlateStart = PlateStartText,
                PlateCount = PlateCountText,
                RandomEmpty = RandomEmptyText,
                RowFirst = RowFirstText,
                RowLast = RowLastText,
                ColFirst = ColFirstText,
                ColLast = ColLastText,
                RandomizeOrdered = IsRandomize,
                ActiveTips = ActiveTipsText,
                WellsPerAspirate = WellsPerAspirateText,
                FFactor = FFactorText,
                MinSourceVolume = MinSourceVolumeText,
                DispenseVolume = DispenseVolumeText,
                DispenseVolRand = DispenseVolRandText,
                AbPlateUse = AbPlateUse,
                AbPlateReps = AbPlateRepsText,
                AbPlateStartCol = AbPlateStartColText,
                CellsPerWell = CellsPerWellText,
                SourcePlateActualRows = SourcePlateActualRowsText,
                SourcePlateActualCols = SourcePlateActualColsText,
                SourcePlateMappedRows = SourcePlateMappedRowsText,
                SourcePlateMappedCols = SourcePlateMappedColsText,
                BalancedRandomVolumes = BalancedRandomVolumes,
                AutoMixes = AutoMixes,
                BalanceTopBottom = BalanceTopBottom,
            },
            Entries = Entries.Where(e => !string.IsNullOrWhiteSpace(e.Name) || !string.IsNullOrWhiteSpace(e.Well))
                .Select(e => new FivLayoutFormFieldsEntry
                {
                    Name = e.Name,
                    Well = e.Well,
                    RelativeRepresentation = string.IsNullOrWhiteSpace(e.RelativeRepresentationText) ? "1" : e.RelativeRepresentationText,
                }).ToList(),
        };
    }

    /// <summary>
    /// A file without a Fields object is rejected. A missing Entries array becomes an empty list,
    /// so ApplyFormFieldsDocument can iterate it without a null check.
    /// </summary>
    private static FivLayoutFormFieldsDocument LoadFormFieldsDocument(string path)
    {
        var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var doc = System.Text.Json.JsonSerializer.Deserialize<FivLayoutFormFieldsDocument>(File.ReadAllText(path), options);
        if (doc?.Fields is null)
            throw new InvalidOperationException("The selected JSON is not a FIV Layout form-fields file.");
        doc.Entries ??= [];
        return doc;
    }

    /// <summary>
    /// Applies only the fields present in the document, so older or partial files keep the current
    /// values for absent keys. The entry list is always replaced.
    /// </summary>
    private void ApplyFormFieldsDocument(FivLayoutFormFieldsDocument document, string? sourceFolder)
    {
        var f = document.Fields;
        // ExpName is applied before ExportFolder on purpose. The name setter may derive a folder,
        // and an explicit folder in the file must overwrite that default instead of being
        // overwritten by it.
        SetIfPresent(value => ExpName = value, f.ExpName);
        SetIfPresent(value => ExportFolder = value, f.ExportFolder);
        // If no folder came from the file or the name, the folder containing the imported JSON is
        // used.
        if (string.IsNullOrWhiteSpace(ExportFolder) && !string.IsNullOrWhiteSpace(sourceFolder))
            ExportFolder = sourceFolder + Path.DirectorySeparatorChar;
        SetIfPresent(value => PlateStartText = value, f.PlateStart);
        SetIfPresent(value => PlateCountText = value, f.PlateCount);
        SetIfPresent(value => RandomEmptyText = value, f.RandomEmpty);
        SetIfPresent(value => RowFirstText = value, f.RowFirst);
        SetIfPresent(value => RowLastText = value, f.RowLast);
        SetIfPresent(value => ColFirstText = value, f.ColFirst);
        SetIfPresent(value => ColLastText = value, f.ColLast);
        // Boolean fields are nullable in the document; HasValue distinguishes absent from false.
        if (f.RandomizeOrdered.HasValue) IsRandomize = f.RandomizeOrdered.Value;
        SetIfPresent(value => ActiveTipsText = value, f.ActiveTips);
        SetIfPresent(value => WellsPerAspirateText = value, f.WellsPerAspirate);
        SetIfPresent(value => FFactorText = value, f.FFactor);
        SetIfPresent(value => MinSourceVolumeText = value, f.MinSourceVolume);
        SetIfPresent(value => DispenseVolumeText = value, f.DispenseVolume);
        SetIfPresent(value => DispenseVolRandText = value, f.DispenseVolRand);
        if (f.AbPlateUse.HasValue) AbPlateUse = f.AbPlateUse.Value;
        SetIfPresent(value => AbPlateRepsText = value, f.AbPlateReps);
        SetIfPresent(value => AbPlateStartColText = value, f.AbPlateStartCol);
        SetIfPresent(value => CellsPerWellText = value, f.CellsPerWell);
        SetIfPresent(value => SourcePlateActualRowsText = value, f.SourcePlateActualRows);
        SetIfPresent(value => SourcePlateActualColsText = value, f.SourcePlateActualCols);
        SetIfPresent(value => SourcePlateMappedRowsText = value, f.SourcePlateMappedRows);
        SetIfPresent(value => SourcePlateMappedColsText = value, f.SourcePlateMappedCols);
        if (f.BalancedRandomVolumes.HasValue) BalancedRandomVolumes = f.BalancedRandomVolumes.Value;
        if (f.AutoMixes.HasValue) AutoMixes = f.AutoMixes.Value;
        if (f.BalanceTopBottom.HasValue) BalanceTopBottom = f.BalanceTopBottom.Value;

        Entries.Clear();
        foreach (var entry in document.Entries)
        {
            if (!string.IsNullOrWhiteSpace(entry.Name) || !string.IsNullOrWhiteSpace(entry.Well))
                Entries.Add(new FiveLayoutEntryViewModel(entry.Name ?? "", entry.Well ?? "", string.IsNullOrWhiteSpace(entry.RelativeRepresentation) ? "1" : entry.RelativeRepresentation));
        }

        // Any previous fill no longer matches the imported inputs, so the result and its previews
        // are discarded and the user must fill again.
        _filled = null;
        ClearPlatePreview();
        StatusText = $"Imported {Entries.Count} source row(s) from form fields JSON. Click Fill Plates to derive the arrangement and MixPlan.";
    }

    /// <summary>
    /// Skips null only; an empty string is still applied. Text setters also turn null into their
    /// defaults, but that path is not reached here.
    /// </summary>
    private static void SetIfPresent(Action<string> setter, string? value)
    {
        if (value is not null)
            setter(value);
    }

    /// <summary>
    /// Reverses TryBuildInputs by formatting numbers with the invariant culture so they parse back
    /// identically. Assigning ExpName can also rewrite ExportFolder through its setter.
    /// </summary>
    private void ApplySettings(FiveLayoutSettings settings)
    {
        ExpName = settings.ExpName;
        PlateStartText = settings.DestStartPlate.ToString(CultureInfo.InvariantCulture);
        PlateCountText = settings.DestPlates.ToString(CultureInfo.InvariantCulture);
        RandomEmptyText = settings.RandEmpties.ToString(CultureInfo.InvariantCulture);
        RowFirstText = settings.RowFirst.ToString(CultureInfo.InvariantCulture);
        RowLastText = settings.RowLast.ToString(CultureInfo.InvariantCulture);
        ColFirstText = settings.ColFirst.ToString(CultureInfo.InvariantCulture);
        ColLastText = settings.ColLast.ToString(CultureInfo.InvariantCulture);
        IsRandomize = settings.RandomizeOrdered;
        ActiveTipsText = settings.ActiveTips.ToString(CultureInfo.InvariantCulture);
        WellsPerAspirateText = settings.WellsPerAspirate.ToString(CultureInfo.InvariantCulture);
        FFactorText = settings.FFactor.ToString(CultureInfo.InvariantCulture);
        MinSourceVolumeText = settings.MinVolSourceUl.ToString(CultureInfo.InvariantCulture);
        DispenseVolumeText = settings.DispenseVolume.ToString(CultureInfo.InvariantCulture);
        DispenseVolRandText = settings.DispenseVolRand.ToString(CultureInfo.InvariantCulture);
        AbPlateUse = settings.AbPlateUse;
        AbPlateRepsText = settings.AbPlateReps.ToString(CultureInfo.InvariantCulture);
        AbPlateStartColText = settings.AbPlateStartCol.ToString(CultureInfo.InvariantCulture);
        CellsPerWellText = settings.CellsPerWell.ToString(CultureInfo.InvariantCulture);
        SourcePlateActualRowsText = settings.SourcePlateActualRows.ToString(CultureInfo.InvariantCulture);
        SourcePlateActualColsText = settings.SourcePlateActualCols.ToString(CultureInfo.InvariantCulture);
        SourcePlateMappedRowsText = settings.SourcePlateMappedRows.ToString(CultureInfo.InvariantCulture);
        SourcePlateMappedColsText = settings.SourcePlateMappedCols.ToString(CultureInfo.InvariantCulture);
        BalancedRandomVolumes = settings.BalancedRandomVolumes;
        AutoMixes = settings.AutoMixes;
        BalanceTopBottom = settings.BalanceReplicatesTopBottom;
    }

    private void DrawFilledPlatePreview(FiveLayoutFilledPlates filled)
    {
        // Previews use plate indices 0 to 2 at 420×260. Plates 2 and 3 are drawn only when
        // DestPlates is larger than 1 or 2, and plates beyond the third are not previewed.
        Plate1Image = ToBitmap(filled.MakePlatePreviewPng(0, 420, 260));
        Plate2Image = filled.Settings.DestPlates > 1 ? ToBitmap(filled.MakePlatePreviewPng(1, 420, 260)) : null;
        Plate3Image = filled.Settings.DestPlates > 2 ? ToBitmap(filled.MakePlatePreviewPng(2, 420, 260)) : null;
        LegendImage = ToBitmap(filled.MakeLegendPng(280, 280));
    }

    private void ClearPlatePreview()
    {
        Plate1Image = null;
        Plate2Image = null;
        Plate3Image = null;
        LegendImage = null;
    }

    /// <summary>
    /// Rows 2–7 and columns 2–11: the 1–8 by 1–12 grid of Set96Full without its first and last rows
    /// and columns.
    /// </summary>
    private void Set96Mote()
    {
        RowFirstText = "2"; RowLastText = "7"; ColFirstText = "2"; ColLastText = "11";
    }
    private void Set96Full() { RowFirstText = "1"; RowLastText = "8"; ColFirstText = "1"; ColLastText = "12"; }
    private void Set384Full() { RowFirstText = "1"; RowLastText = "16"; ColFirstText = "1"; ColLastText = "24"; }
    /// <summary>
    /// The 3×4 physical plate mapped to 8×12 makes TryBuildInputs set ConvertScriptSource12To96.
    /// This preset also resets tips, wells per aspirate and dispense volume.
    /// </summary>
    private void Set12WellSource()
    {
        SourcePlateActualRowsText = "3"; SourcePlateActualColsText = "4";
        SourcePlateMappedRowsText = "8"; SourcePlateMappedColsText = "12";
        MinSourceVolumeText = "1200"; ActiveTipsText = "2"; WellsPerAspirateText = "2"; DispenseVolumeText = "100";
    }
    /// <summary>
    /// Physical and mapped sizes are equal here, so no conversion is flagged. Tips, wells per
    /// aspirate and dispense volume keep their current values, whatever preset set them last.
    /// </summary>
    private void Set24WellSource()
    {
        SourcePlateActualRowsText = "4"; SourcePlateActualColsText = "6";
        SourcePlateMappedRowsText = "4"; SourcePlateMappedColsText = "6";
        MinSourceVolumeText = "600";
    }
    /// <summary>
    /// Besides the 6×8 plate, this preset sets one tip, four wells per aspirate and a 50 µL
    /// dispense volume.
    /// </summary>
    private void Set48WellSource()
    {
        SourcePlateActualRowsText = "6"; SourcePlateActualColsText = "8";
        SourcePlateMappedRowsText = "6"; SourcePlateMappedColsText = "8";
        MinSourceVolumeText = "300"; ActiveTipsText = "1"; WellsPerAspirateText = "4"; DispenseVolumeText = "50";
    }
    /// <summary>
    /// Like the 24-well preset, this changes only the plate size and minimum source volume.
    /// </summary>
    private void Set96WellSource()
    {
        SourcePlateActualRowsText = "8"; SourcePlateActualColsText = "12";
        SourcePlateMappedRowsText = "8"; SourcePlateMappedColsText = "12";
        MinSourceVolumeText = "150";
    }

    /// <summary>
    /// Wraps the PNG bytes in a MemoryStream and decodes them into an Avalonia Bitmap.
    /// </summary>
    private static Bitmap ToBitmap(byte[] png) => new(new MemoryStream(png));
    /// <summary>
    /// NumberStyles.Integer with the invariant culture allows surrounding spaces and a sign, but
    /// not group separators. For example, "1,200" throws with the label.
    /// </summary>
    private static int ParseInt(string text, string label) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new FormatException(label + " must be an integer.");
    /// <summary>
    /// NumberStyles.Float with the invariant culture accepts "1.5" and "1e2" but rejects a decimal
    /// comma such as "1,5".
    /// </summary>
    private static float ParseFloat(string text, string label) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : throw new FormatException(label + " must be a number.");
    private static float ParseFloatOrDefault(string text, float fallback) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    private static double ParseDouble(string text, string label) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : throw new FormatException(label + " must be a number.");
    /// <summary>
    /// Replaces each character that is invalid on the current platform with '_'. For example, on a
    /// platform where '/' is invalid, "FIV 1/2" becomes "FIV 1_2".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '_');
        return value;
    }
    /// <summary>
    /// Opens the folder through the shell's default handler; any exception is swallowed so a
    /// successful export is still reported.
    /// </summary>
    private static void TryOpenFolder(string folder)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch { }
    }
}
