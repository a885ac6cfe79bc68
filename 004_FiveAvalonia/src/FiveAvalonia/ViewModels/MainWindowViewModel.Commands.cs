/*
 * Backs the main window's bindable state: settings fields, plate selection, busy and progress
 * flags, update status, and the command objects the view binds to. It also runs the issue-report
 * flow and the folder pick, open and copy actions. Property setters that gate commands call
 * RaiseCanExecuteChanged on the affected commands after a real change, so buttons enable or
 * disable as state moves. Plate selection is shared across `_allPlates`, each row's `IsSelected`,
 * `_plateSelectionOrder` and `_selectedPlate`, and the selection paths keep these in step before
 * refreshing summaries, analyses and commands. Update status may arrive from any thread and is
 * moved onto the UI thread before any property changes.
 */
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using CoreImageLoader;
using FIVE.VelveRia;
using DORNEVIA;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using Google.Apis.Sheets.v4;
using OpenCvSharp;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;

#pragma warning disable CS8618

namespace FiveAvalonia.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// True while a model conversion or quantization runs. The setter is private, and only an
        /// actual change (SetProperty returns true) re-queries the five model-conversion commands,
        /// so their CanExecute checks see the new value.
        /// </summary>
        public bool IsModelConversionRunning
        {
            get => _isModelConversionRunning;
            private set
            {
                if (SetProperty(ref _isModelConversionRunning, value))
                {
                    BrowseModelConversionInputCommand.RaiseCanExecuteChanged();
                    BrowseModelConversionMetadataCommand.RaiseCanExecuteChanged();
                    RunModelConversionCommand.RaiseCanExecuteChanged();
                    RunModelQuantizationCommand.RaiseCanExecuteChanged();
                    CancelModelConversionCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string ApresExecutablePath
        {
            get => _apresExecutablePath;
            // A null value is stored as "", so bound text and later string calls never see null.
            // The other string settings below follow the same rule.
            set => SetProperty(ref _apresExecutablePath, value ?? "");
        }
        public bool ExperimentCatalogGoogleSheetsEnabled
        {
            get => _experimentCatalogGoogleSheetsEnabled;
            set => SetProperty(ref _experimentCatalogGoogleSheetsEnabled, value);
        }
        public string ExperimentCatalogGoogleCredentialPath
        {
            get => _experimentCatalogGoogleCredentialPath;
            set => SetProperty(ref _experimentCatalogGoogleCredentialPath, value ?? "");
        }
        public string ExperimentCatalogGoogleSpreadsheetId
        {
            get => _experimentCatalogGoogleSpreadsheetId;
            set => SetProperty(ref _experimentCatalogGoogleSpreadsheetId, value ?? "");
        }
        public string ExperimentCatalogGoogleSheetName
        {
            get => _experimentCatalogGoogleSheetName;
            // A null, empty or whitespace-only name falls back to the default from
            // Store_Validation_Parameters; any other name is trimmed, so "  Results " is stored as
            // "Results".
            set => SetProperty(ref _experimentCatalogGoogleSheetName, string.IsNullOrWhiteSpace(value) ? Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSheetName() : value.Trim());
        }
        public string ExperimentCatalogGoogleSheetGid
        {
            get => _experimentCatalogGoogleSheetGid;
            set => SetProperty(ref _experimentCatalogGoogleSheetGid, value ?? "");
        }
        /// <summary>
        /// Computed on each read from the static default path; there is no backing field and no
        /// change notification.
        /// </summary>
        public string SettingsFilePath => Store_Validation_Parameters.DefaultPath;
        public string OperationOutputText
        {
            get => _operationOutputText;
            set => SetProperty(ref _operationOutputText, value);
        }
        public string OperationOutputTitle
        {
            get => _operationOutputTitle;
            private set => SetProperty(ref _operationOutputTitle, value);
        }
        public string OperationProgressLine
        {
            get => _operationProgressLine;
            set
            {
                // HasProgressLine is derived from this field, so the view is only told it may have
                // changed when the line itself changes.
                if (SetProperty(ref _operationProgressLine, value))
                {
                    OnPropertyChanged(nameof(HasProgressLine));
                }
            }
        }
        public bool HasProgressLine => !string.IsNullOrWhiteSpace(_operationProgressLine);
        /// <summary>
        /// Single-selection entry point used by binding. Assigning a plate that is not yet checked
        /// makes it the only row with IsSelected set across `_allPlates`. Assigning null or an
        /// already checked plate skips that loop and reloads analyses for the current selection
        /// instead. Either way the summaries and selection-dependent commands are refreshed
        /// afterwards.
        /// </summary>
        public PlateRow? SelectedPlate
        {
            get => _selectedPlate;
            set
            {
                if (SetProperty(ref _selectedPlate, value))
                {
                    // The loop clears IsSelected on every other row, including rows that may be
                    // filtered out of Plates.
                    if (value != null && !value.IsSelected)
                    {
                        foreach (PlateRow plate in _allPlates)
                        {
                            plate.IsSelected = ReferenceEquals(plate, value);
                        }
                    }
                    else
                    {
                        LoadAnalysesForSelectedPlates();
                    }

                    NotifySelectedPlateContextChanged();
                    CalibrateCommand.RaiseCanExecuteChanged();
                    RecomputeSelectionCommands();
                }
            }
        }

        /// <summary>
        /// Examples: no checked plates gives "No plates selected"; one gives its bare PlateId;
        /// three give "3 plates selected: A, B, C"; six give "6 plates selected: A, B, C, D, ..."
        /// because only the first four IDs are listed.
        /// </summary>
        public string SelectedPlateSummary
        {
            get
            {
                var selected = SelectedPlates;
                if (selected.Count == 0)
                {
                    return "No plates selected";
                }

                if (selected.Count == 1)
                {
                    return selected[0].PlateId;
                }

                string ids = string.Join(", ", selected.Take(4).Select(p => p.PlateId));
                if (selected.Count > 4)
                {
                    ids += ", ...";
                }

                return $"{selected.Count} plates selected: {ids}";
            }
        }

        /// <summary>
        /// With exactly one selected plate, a blank Aqp becomes "Unknown scan type". A plate with
        /// Aqp "X" and AnalysisSummary "2 analyses" reads "X scan - 2 analyses", and with no
        /// summary it reads "X scan".
        /// </summary>
        public string SelectedPlateTypeSummary
        {
            get
            {
                var selected = SelectedPlates;
                if (selected.Count == 0)
                {
                    return "No scan selected";
                }

                if (selected.Count > 1)
                {
                    return $"{selected.Count} scans selected";
                }

                PlateRow plate = selected[0];
                string aqp = string.IsNullOrWhiteSpace(plate.Aqp) ? "Unknown scan type" : plate.Aqp;
                if (!string.IsNullOrWhiteSpace(plate.AnalysisSummary))
                {
                    return aqp + " scan - " + plate.AnalysisSummary;
                }

                return aqp + " scan";
            }
        }

        /// <summary>
        /// Filters the displayed Plates collection rather than `_allPlates`, so checked rows hidden
        /// from Plates are not counted. A new list is built on each read, so callers read it once
        /// into a local.
        /// </summary>
        private List<PlateRow> SelectedPlates => Plates.Where(p => p.IsSelected).ToList();

        /// <summary>
        /// Prefers the earliest entry in `_plateSelectionOrder` that is still checked and still in
        /// Plates. If none qualifies, it falls back to the first checked plate in display order, or
        /// null.
        /// </summary>
        private PlateRow? FirstSelectedPlate =>
            _plateSelectionOrder.FirstOrDefault(plate => plate.IsSelected && Plates.Contains(plate))
            ?? SelectedPlates.FirstOrDefault();

        /// <summary>
        /// Both summaries are computed properties with no backing field, so any selection change
        /// must raise them explicitly.
        /// </summary>
        private void NotifySelectedPlateContextChanged()
        {
            OnPropertyChanged(nameof(SelectedPlateSummary));
            OnPropertyChanged(nameof(SelectedPlateTypeSummary));
        }

        /// <summary>
        /// Makes row the sole selected plate. A null row or a row not in `_allPlates` is ignored.
        /// `_updatingPlateSelection` stays true while IsSelected values change and is reset in
        /// finally even if a row setter throws. Only rows whose state differs are written, which
        /// avoids redundant change notifications.
        /// </summary>
        public void SelectOnlyPlate(PlateRow row)
        {
            if (row == null || !_allPlates.Contains(row))
            {
                return;
            }

            _updatingPlateSelection = true;
            try
            {
                foreach (PlateRow plate in _allPlates)
                {
                    bool shouldSelect = ReferenceEquals(plate, row);
                    if (plate.IsSelected != shouldSelect)
                    {
                        plate.IsSelected = shouldSelect;
                    }
                }
            }
            finally
            {
                _updatingPlateSelection = false;
            }

            // The selection order is reset to this one row, so FirstSelectedPlate resolves to it.
            _plateSelectionOrder.Clear();
            _plateSelectionOrder.Add(row);
            // The backing field is written directly, which bypasses the SelectedPlate setter and
            // its own loop and analysis loading. The notification is therefore raised by hand, and
            // only when the reference actually changes.
            if (!ReferenceEquals(_selectedPlate, row))
            {
                _selectedPlate = row;
                OnPropertyChanged(nameof(SelectedPlate));
            }

            NotifySelectedPlateContextChanged();
            LoadAnalysesForSelectedPlates();
            RecomputeSelectionCommands();
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// A change in busy state re-queries Cancel and the nine other commands listed here, whose
        /// CanExecute checks read IsBusy.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    CancelCommand.RaiseCanExecuteChanged();

                    ImportSegAnnotationsCommand.RaiseCanExecuteChanged();
                    CheckAnnotationsCommand.RaiseCanExecuteChanged();
                    SaveAnnotationsCommand.RaiseCanExecuteChanged();
                    ConvertFromIncartaCommand.RaiseCanExecuteChanged();
                    ReportIssueCommand.RaiseCanExecuteChanged();
                    RefreshAnalysesCommand.RaiseCanExecuteChanged();
                    EditMetadataCommand.RaiseCanExecuteChanged();
                    CopyPlateMapCommand.RaiseCanExecuteChanged();
                    PastePlateMapCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ShowLoadingSplash
        {
            get => _showLoadingSplash;
            private set => SetProperty(ref _showLoadingSplash, value);
        }

        public double ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        public bool IsProgressIndeterminate
        {
            get => _isProgressIndeterminate;
            private set => SetProperty(ref _isProgressIndeterminate, value);
        }

        /// <summary>
        /// Rebuilt on every read from ResolveApplicationDisplayVersion; no change notification is
        /// raised for it.
        /// </summary>
        public string AppBuildLabel => "FIVE Tools v" + ResolveApplicationDisplayVersion();
        public string AppBuildToolTip => ResolveApplicationBuildDetails();

        public string UpdateStatusText
        {
            get => _updateStatusText;
            private set
            {
                // Null is stored as "". HasUpdateStatus is raised only when the stored text
                // changes.
                if (SetProperty(ref _updateStatusText, value ?? ""))
                {
                    OnPropertyChanged(nameof(HasUpdateStatus));
                }
            }
        }

        public bool HasUpdateStatus => !string.IsNullOrWhiteSpace(UpdateStatusText);

        public double UpdateProgressValue
        {
            get => _updateProgressValue;
            private set => SetProperty(ref _updateProgressValue, value);
        }

        public bool IsUpdateProgressIndeterminate
        {
            get => _isUpdateProgressIndeterminate;
            private set => SetProperty(ref _isUpdateProgressIndeterminate, value);
        }

        /// <summary>
        /// Safe to call from any thread. Off the UI thread it posts itself to Dispatcher.UIThread
        /// and returns at once, so every property write below runs on the UI thread. The bar is
        /// indeterminate while the trimmed text starts with "Checking for Updates" or "Installing
        /// Update" (case-insensitive). Otherwise a parsed percentage wins, then any "Ready" gives
        /// 100, else 0. For example, "Downloading 45%" sets 45 and "Update Ready" sets 100.
        /// </summary>
        public void ReportUpdateStatus(string message)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => ReportUpdateStatus(message));
                return;
            }

            string status = message?.Trim() ?? "";
            UpdateStatusText = status;

            IsUpdateProgressIndeterminate =
                status.StartsWith("Checking for Updates", StringComparison.OrdinalIgnoreCase) ||
                status.StartsWith("Installing Update", StringComparison.OrdinalIgnoreCase);

            if (TryReadTrailingPercentage(status, out int percentage))
            {
                UpdateProgressValue = percentage;
            } else if (status.Contains("Ready", StringComparison.OrdinalIgnoreCase)) {
                UpdateProgressValue = 100;
            } else {
                UpdateProgressValue = 0;
            }
        }

        /// <summary>
        /// Uses the last '%' in the text, not necessarily one at the end: "45% done" yields 45. A
        /// missing '%', or one at index 0, returns false. The scan walks back over the digits just
        /// before '%'. When none are present, as in "at %", the substring is empty and TryParse
        /// fails. A run too long for int also fails. Parsed values are clamped, so "150%" gives
        /// 100.
        /// </summary>
        private static bool TryReadTrailingPercentage(string status, out int percentage)
        {
            percentage = 0;
            int percentIndex = status.LastIndexOf('%');
            if (percentIndex <= 0)
            {
                return false;
            }

            int start = percentIndex - 1;
            while (start >= 0 && char.IsDigit(status[start]))
            {
                start--;
            }

            if (!int.TryParse(status.Substring(start + 1, percentIndex - start - 1), out int parsed))
            {
                return false;
            }

            percentage = Math.Clamp(parsed, 0, 100);
            return true;
        }

        // helpers exposed to view for labels
        public string WatcherStateLabel
        {
            get
            {
                // Shows the action the toggle would take next, based on the watcher's monitoring
                // state at the moment of reading.
                return _backend.Watcher.IsMonitoring ? "Stop watching" : "Start watching";
            }
        }

        // Commands
        public AsyncRelayCommand PickSourceFolderCommand { get; }
        /// <summary>
        /// These command properties are get-only, so each can only be assigned in this class's
        /// constructor or an initializer.
        /// </summary>
        public AsyncRelayCommand PickDefaultFolderCommand { get; }
        public AsyncRelayCommand PickOutputFolderCommand { get; }
        public AsyncRelayCommand PickLogDirectoryCommand { get; }
        public AsyncRelayCommand PickPythonRuntimeCommand { get; }
        public AsyncRelayCommand PickApresExecutableCommand { get; }
        public AsyncRelayCommand LoadClassDefinitionJsonCommand { get; }
        public AsyncRelayCommand LoadPlateMapFileCommand { get; }

        public AsyncRelayCommand RefreshLibraryCommand { get; }
        public AsyncRelayCommand LoadDatabaseCommand { get; }
        public RelayCommand RunCatalogCommand { get; }
        public AsyncRelayCommand ToggleWatcherCommand { get; }

        public RelayCommand OpenSourceFolderCommand { get; }
        public AsyncRelayCommand CopySourceFolderCommand { get; }
        public RelayCommand OpenOutputFolderCommand { get; }
        public AsyncRelayCommand CopyOutputFolderCommand { get; }
        public AsyncRelayCommand CopySelectedPlateFolderPathsCommand { get; }
        public RelayCommand SortByPlateIdCommand { get; }
        public RelayCommand SortByAqpCommand { get; }
        public RelayCommand SortByAnalysesCommand { get; }
        public RelayCommand SortByLatestEventCommand { get; }
        public RelayCommand OpenSelectedAnalysisFolderCommand { get; }
        public AsyncRelayCommand CopySelectedAnalysisPathsCommand { get; }
        public AsyncRelayCommand CompileSelectedCommand { get; }
        public AsyncRelayCommand SendToApresCommand { get; }
        public AsyncRelayCommand BatchSegmentationCommand { get; }
        public AsyncRelayCommand DeleteSelectedCommand { get; }
        public AsyncRelayCommand RefreshAnalysesCommand { get; }

        public AsyncRelayCommand CalibrateCommand { get; }
        public RelayCommand EditMetadataCommand { get; }
        public RelayCommand CopyPlateMapCommand { get; }
        public RelayCommand PastePlateMapCommand { get; }

        public RelayCommand GetAnnotationsCommand { get; }
        public AsyncRelayCommand ImportSegAnnotationsCommand { get; }
        public AsyncRelayCommand CheckAnnotationsCommand { get; }
        public AsyncRelayCommand SaveAnnotationsCommand { get; }

        public AsyncRelayCommand ConvertFromIncartaCommand { get; }
        public AsyncRelayCommand ReportIssueCommand { get; }
        public AsyncRelayCommand TecanDecodeCommand { get; }
        public RelayCommand FiveLayoutsCommand { get; }

        public AsyncRelayCommand BrowseModelConversionInputCommand { get; }
        public RelayCommand OpenPyTorchExportGuideCommand { get; }
        public RelayCommand OpenYoloExportGuideCommand { get; }
        public AsyncRelayCommand CopyModelConversionExportPromptCommand { get; }
        public AsyncRelayCommand BrowseModelConversionMetadataCommand { get; }
        public AsyncRelayCommand RunModelConversionCommand { get; }
        public AsyncRelayCommand RunModelQuantizationCommand { get; }
        public RelayCommand CancelModelConversionCommand { get; }

        public RelayCommand SelectAllIncartaCommand { get; }
        public RelayCommand ClearIncartaSelCommand { get; }
        public RelayCommand SelectAllSegCommand { get; }
        public RelayCommand ClearSegSelCommand { get; }

        public RelayCommand SaveSettingsCommand { get; }
        public RelayCommand ClearOutputCommand { get; }
        public RelayCommand CancelCommand { get; }
        public AsyncRelayCommand PickExperimentCatalogRootCommand { get; }
        public AsyncRelayCommand PickExperimentCatalogGoogleCredentialCommand { get; }

        /// <summary>
        /// Runs the issue-report dialog. Without a dialog service it only reports that in the
        /// status and output. The field editor is prefilled with the OS user name and the "Error
        /// Report" type, and a null result means the user cancelled. The trimmed values are built
        /// into an entry that includes the version and an application-state section, then logged.
        /// The pending upload is flushed, and the upload flags decide which of three outcomes is
        /// shown. Any exception is logged and shown instead.
        /// </summary>
        private async Task ReportIssueAsync()
        {
            if (_dialogs == null)
            {
                StatusMessage = "Report Issue dialog is not available.";
                AppendOutput(StatusMessage, false);
                return;
            }

            // The Ordinal comparer means the key must match the field label "Type" exactly,
            // including case, for the choices to attach.
            IReadOnlyDictionary<string, IReadOnlyList<string>> suggestions = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
            {
                ["Type"] = new[]
                {
                    "Question",
                    "Feature Request",
                    "Error Report",
                    "Performance Issue",
                    "Data/Output Problem",
                    "User Interface Change"
                }
            };
            IReadOnlyDictionary<string, string> tooltips = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Type"] =
                    "Question: ask how something should work or whether behavior is expected." + Environment.NewLine +
                    "Feature Request: ask for a new capability." + Environment.NewLine +
                    "Error Report: crashes, exceptions, or broken behavior." + Environment.NewLine +
                    "Performance Issue: slow loading, rendering, cache, segmentation, or export." + Environment.NewLine +
                    "Data/Output Problem: wrong or missing results, columns, plate maps, or exports." + Environment.NewLine +
                    "User Interface Change: layout, labels, defaults, or workflow friction."
            };

            // ConfigureAwait(true) keeps the continuation on the UI context, because bound
            // properties and dialogs are used afterwards.
            IReadOnlyDictionary<string, string>? values = await _dialogs.ShowFieldEditorAsync(
                "Report Issue",
                new (string Label, string Value)[]
                {
                    ("Name", Environment.UserName),
                    ("Email", ""),
                    ("Type", "Error Report"),
                    ("Description", "")
                },
                choices: suggestions,
                onValidate: ValidateIssueReport,
                fieldToolTips: tooltips).ConfigureAwait(true);
            if (values == null)
            {
                return;
            }

            string name = GetReportValue(values, "Name");
            string email = GetReportValue(values, "Email");
            string type = GetReportValue(values, "Type");
            string description = GetReportValue(values, "Description");
            try
            {
                string entry = IssueReportBuilder.BuildEntry(type, name, email, description, ResolveApplicationDisplayVersion(), AppendApplicationState);
                ExceptionHelper.LogIssueReport(type, name, email, description, entry);
                // The flush runs on the thread pool with a five-second limit, so the UI stays
                // responsive while it waits.
                await Task.Run(() => ExceptionHelper.FlushExceptionUpload(TimeSpan.FromSeconds(5))).ConfigureAwait(true);
                // Both flags are read after the flush, so they reflect that attempt. Success is
                // reported as successful, a configured upload that failed as pending or failed,
                // and no upload target as not configured.
                bool cloudReportSucceeded = ExceptionHelper.ExceptionUploadLastRemoteWriteSucceeded;
                bool uploadConfigured = ExceptionHelper.ExceptionUploadConfigured;
                StatusMessage = cloudReportSucceeded
                    ? "Issue Report Successful."
                    : uploadConfigured
                        ? "Issue report saved locally; cloud upload is pending or failed."
                        : "Issue report saved locally; cloud upload is not configured.";
                AppendOutput(StatusMessage, false);
                // The longer thank-you text is shown only when the cloud write succeeded;
                // otherwise the dialog repeats the status message.
                string message = cloudReportSucceeded
                    ? BuildIssueReportSuccessMessage()
                    : StatusMessage;
                await _dialogs.ShowInfoAsync("Report Issue", message);
            }
            catch (Exception ex)
            {
                ExceptionHelper.LogException(ex);
                StatusMessage = "Could not submit issue report: " + ex.Message;
                AppendOutput(StatusMessage, false);
                await _dialogs.ShowInfoAsync("Report Issue", StatusMessage);
            }
        }

        /// <summary>
        /// Returns an error message to keep the dialog open, or null to accept. Email is optional.
        /// Values are trimmed before checking, so a whitespace-only Name, Type or Description
        /// counts as missing.
        /// </summary>
        private static string? ValidateIssueReport(IReadOnlyDictionary<string, string> values)
        {
            if (string.IsNullOrWhiteSpace(GetReportValue(values, "Name")) ||
                string.IsNullOrWhiteSpace(GetReportValue(values, "Type")) ||
                string.IsNullOrWhiteSpace(GetReportValue(values, "Description")))
            {
                return "Name, Type, and Description are required.";
            }
            return null;
        }

        private static string BuildIssueReportSuccessMessage()
        {
            return
                "Issue Report Successful." + Environment.NewLine + Environment.NewLine +
                "The cloud-based reporting system will analyze your submission. Reports are compiled once every 24 hours, so it may not be read immediately." + Environment.NewLine + Environment.NewLine +
                "Please allow up to 48 hours for a response." + Environment.NewLine + Environment.NewLine +
                "We appreciate your feedback!";
        }

        /// <summary>
        /// A null dictionary, a missing key and a null value all yield ""; any other value is
        /// trimmed.
        /// </summary>
        private static string GetReportValue(IReadOnlyDictionary<string, string> values, string key)
        {
            return values?.TryGetValue(key, out string? value) == true
                ? value?.Trim() ?? ""
                : "";
        }

        /// <summary>
        /// Passed to IssueReportBuilder.BuildEntry as the callback that writes the
        /// application-state block. Paths go through RedactPath before being written. Blank values
        /// are dropped by AppendReportLine, so empty settings produce no line at all.
        /// </summary>
        private void AppendApplicationState(StringBuilder sb)
        {
            sb.AppendLine("  Application State:");
            AppendReportLine(sb, "View", SelectedNavItem?.Title ?? "");
            AppendReportLine(sb, "Busy", IsBusy.ToString());
            AppendReportLine(sb, "Status", StatusMessage);
            AppendReportLine(sb, "Source Folder", IssueReportBuilder.RedactPath(SelectedFolderPath));
            AppendReportLine(sb, "Default Folder", IssueReportBuilder.RedactPath(DefaultFolderPath));
            AppendReportLine(sb, "Output Folder", IssueReportBuilder.RedactPath(GetEffectiveOutputFolder()));
            AppendReportLine(sb, "Log Directory", IssueReportBuilder.RedactPath(LogDirectoryPath));

            FormMainSessionState session = _backend.Session;
            AppendReportLine(sb, "Session Source", IssueReportBuilder.RedactPath(session.SourceFolder));
            AppendReportLine(sb, "Session Destination", IssueReportBuilder.RedactPath(session.DestinationFolder));
            // Prefers the session's ScanDisplays count and falls back to Plates.Count only when
            // ScanDisplays is null.
            AppendReportLine(sb, "Loaded Plate Count", (session.ScanDisplays?.Count ?? Plates.Count).ToString());
            // An unset (default) timestamp becomes "", so the line is omitted rather than showing
            // a zero date.
            AppendReportLine(sb, "Database Last Updated", session.LastUpdated == default ? "" : session.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));

            var selected = SelectedPlates;
            // The plate list is formatted with 12 passed to FormatReportList, and the analysis
            // lists below pass 8.
            AppendReportLine(sb, "Selected Plates", selected.Count == 0
                ? ""
                : IssueReportBuilder.FormatReportList(selected.Select(plate => plate.PlateId), 12));
            // Counts are taken over all loaded items, so the "selected / loaded" lines appear even
            // when nothing is selected.
            int selectedIncarta = IncartaItems.Count(item => item.IsSelected);
            int selectedSeg = SegItems.Count(item => item.IsSelected);
            AppendReportLine(sb, "INCARTA Analyses", $"{selectedIncarta} selected / {IncartaItems.Count} loaded");
            AppendReportLine(sb, "SEG Analyses", $"{selectedSeg} selected / {SegItems.Count} loaded");
            if (selectedIncarta > 0)
            {
                AppendReportLine(sb, "Selected INCARTA", IssueReportBuilder.FormatReportList(
                    IncartaItems.Where(item => item.IsSelected).Select(item => item.Display), 8));
            }
            if (selectedSeg > 0)
            {
                AppendReportLine(sb, "Selected SEG", IssueReportBuilder.FormatReportList(
                    SegItems.Where(item => item.IsSelected).Select(item => item.Display), 8));
            }

            AppendReportLine(sb, "Exception Upload Configured", ExceptionHelper.ExceptionUploadConfigured.ToString());
            AppendReportLine(sb, "Exception Upload Target", IssueReportBuilder.RedactPath(ExceptionHelper.ExceptionUploadTarget));
            AppendReportLine(sb, "Exception Upload Status", IssueReportBuilder.RedactPath(ExceptionHelper.ExceptionUploadLastStatus));
            AppendReportLine(sb, "Exception Upload Local Log", IssueReportBuilder.RedactPath(ExceptionHelper.ExceptionUploadLocalPath));
        }

        /// <summary>
        /// Blank values are skipped entirely. The four-space indent nests each line under the
        /// two-space "Application State:" header, and the value passes through
        /// IssueReportBuilder.OneLine before being written.
        /// </summary>
        private static void AppendReportLine(StringBuilder sb, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            sb.AppendLine($"    {label}: {IssueReportBuilder.OneLine(value)}");
        }

        /// <summary>
        /// Without a dialog service only the status changes and nothing is written to the output
        /// log. An empty or cancelled pick does nothing. After the folder is set, a failed metadata
        /// check returns early, so the success status is never posted.
        /// </summary>
        private async Task PickSourceFolderAsync()
        {
            if (_dialogs == null) { StatusMessage = "Folder picker not available."; return; }
            string? selected = await _dialogs.PickFolderAsync("Select source folder", SelectedFolderPath);
            if (!string.IsNullOrWhiteSpace(selected))
            {
                SetSelectedSourceFolder(selected, true);
                if (!await EnsureImageFolderMetadataForSelectedFolderAsync().ConfigureAwait(true))
                {
                    return;
                }
                StatusMessage = "Source folder: " + SelectedFolderPath;
                AppendOutput(StatusMessage, false);
            }
        }

        /// <summary>
        /// Returns silently without a dialog service. When no output folder is set yet, the output
        /// folder follows the new default.
        /// </summary>
        private async Task PickDefaultFolderAsync()
        {
            if (_dialogs == null) return;
            string? selected = await _dialogs.PickFolderAsync("Select default folder", DefaultFolderPath);
            if (!string.IsNullOrWhiteSpace(selected))
            {
                DefaultFolderPath = selected;
                if (string.IsNullOrWhiteSpace(OutputFolderPath)) OutputFolderPath = DefaultFolderPath;
                StatusMessage = "Default folder: " + selected;
                AppendOutput(StatusMessage, false);
            }
        }

        private async Task PickOutputFolderAsync()
        {
            if (_dialogs == null) return;
            // The picker opens at the output folder, or at the default folder when no output
            // folder is set.
            string? selected = await _dialogs.PickFolderAsync("Select output folder", string.IsNullOrWhiteSpace(OutputFolderPath) ? DefaultFolderPath : OutputFolderPath);
            if (!string.IsNullOrWhiteSpace(selected))
            {
                OutputFolderPath = selected;
                StatusMessage = "Output folder: " + selected;
                AppendOutput(StatusMessage, false);
            }
        }

        /// <summary>
        /// The source folder is never created; the output folder is created on demand before
        /// opening.
        /// </summary>
        private void OpenSourceFolder() => OpenFolder(SelectedFolderPath, "source folder", createIfMissing: false);
        private void OpenOutputFolder() => OpenFolder(GetEffectiveOutputFolder(), "output folder", createIfMissing: true);

        /// <summary>
        /// Copies one path per line. Any count other than one, including zero, uses the plural
        /// label.
        /// </summary>
        private async Task CopySelectedPlateFolderPathsAsync()
        {
            IReadOnlyList<string> folderPaths = GetSelectedPlateFolderPaths();
            string label = folderPaths.Count == 1 ? "plate folder path" : "plate folder paths";
            await CopyTextAsync(string.Join(Environment.NewLine, folderPaths), label).ConfigureAwait(true);
        }

        /// <summary>
        /// Only the first selected analysis folder is opened. With none selected the path is null,
        /// and OpenFolder reports that no folder is set.
        /// </summary>
        private void OpenSelectedAnalysisFolder()
        {
            string? path = GetSelectedAnalysisFolders().FirstOrDefault();
            OpenFolder(path, "selected analysis folder", createIfMissing: false);
        }

        private async Task CopySelectedAnalysisPathsAsync()
        {
            IReadOnlyList<string> paths = GetSelectedAnalysisFolders();
            string label = paths.Count == 1 ? "selected analysis path" : "selected analysis paths";
            await CopyTextAsync(string.Join(Environment.NewLine, paths), label).ConfigureAwait(true);
        }

        /// <summary>
        /// Trims the path and reports "No &lt;label&gt; is set." when it is blank. With
        /// createIfMissing, a missing folder is created first, and a creation error stops the
        /// method with a status message. Without it, a missing path is still handed to the
        /// launcher. The launcher's boolean result selects the "Opened" or "Could not open"
        /// message.
        /// </summary>
        private void OpenFolder(string? folderPath, string label, bool createIfMissing)
        {
            string path = (folderPath ?? "").Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusMessage = "No " + label + " is set.";
                AppendOutput(StatusMessage, false);
                return;
            }

            try
            {
                if (!Directory.Exists(path) && createIfMissing)
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not create " + label + ": " + ex.Message;
                AppendOutput(StatusMessage, false);
                return;
            }

            if (AnalysisItemExplorerLauncher.Launch(path))
            {
                StatusMessage = "Opened " + label + ": " + path;
                AppendOutput(StatusMessage, false);
                return;
            }

            StatusMessage = "Could not open " + label + ": " + path;
            AppendOutput(StatusMessage, false);
        }
    }
}
