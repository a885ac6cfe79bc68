/*
 * Keeps process-wide references to the main window, its view model and every open raft calibration
 * window behind one lock, so bridge code running off the UI thread can look them up.
 * RegisterCalibration, MarkActive and UnregisterCalibration keep an ordered list of calibration
 * entries plus an "active" pointer, and the active view model falls back to the most recently
 * registered entry. Readers receive copies of the list, not the list itself. FindOpenCalibration
 * turns a free-text plate id or folder into one open window. The Build methods flatten view model
 * state into snapshot records, replacing null text with empty strings.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services.LiveMcp;

public static class LiveMcpAppRegistry
{
    /// <summary>
    /// Guards the four fields below; each read and write of them takes this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Entries are kept in registration order, with at most one per view model reference. The last
    /// entry serves as the fallback active window.
    /// </summary>
    private static readonly List<LiveMcpCalibrationEntry> CalibrationWindows = [];
    private static MainWindowViewModel? _mainViewModel;
    private static Window? _mainWindow;
    /// <summary>
    /// Under the methods shown, this either refers to a listed entry or is null with the list
    /// empty.
    /// </summary>
    private static RaftCalibrationViewModel? _activeCalibration;

    /// <summary>
    /// A later call overwrites the earlier pair. Only Clear resets them.
    /// </summary>
    public static void RegisterMain(MainWindowViewModel viewModel, Window window)
    {
        lock (Sync)
        {
            _mainViewModel = viewModel;
            _mainWindow = window;
        }
    }

    public static void RegisterCalibration(RaftCalibrationViewModel viewModel, Window window)
    {
        lock (Sync)
        {
            // Re-registering the same view model (by reference) drops its old entry first, so the
            // window moves to the end instead of being listed twice.
            CalibrationWindows.RemoveAll(entry => ReferenceEquals(entry.ViewModel, viewModel));
            CalibrationWindows.Add(new LiveMcpCalibrationEntry(viewModel, window));
            _activeCalibration = viewModel;
        }
    }

    public static void MarkActive(RaftCalibrationViewModel viewModel)
    {
        lock (Sync)
        {
            // View models that aren't registered are ignored, so the active pointer never points
            // at a window that isn't in the list.
            if (CalibrationWindows.Any(entry => ReferenceEquals(entry.ViewModel, viewModel)))
            {
                _activeCalibration = viewModel;
            }
        }
    }

    public static void UnregisterCalibration(RaftCalibrationViewModel viewModel)
    {
        lock (Sync)
        {
            CalibrationWindows.RemoveAll(entry => ReferenceEquals(entry.ViewModel, viewModel));
            if (ReferenceEquals(_activeCalibration, viewModel))
            {
                // When the active window closes, the most recently registered remaining one takes
                // over, or null if none remain.
                _activeCalibration = CalibrationWindows.LastOrDefault()?.ViewModel;
            }
        }
    }

    public static MainWindowViewModel? MainViewModel
    {
        get
        {
            lock (Sync)
            {
                return _mainViewModel;
            }
        }
    }

    public static Window? MainWindow
    {
        get
        {
            lock (Sync)
            {
                return _mainWindow;
            }
        }
    }

    public static RaftCalibrationViewModel? ActiveCalibrationViewModel
    {
        get
        {
            lock (Sync)
            {
                // Falls back to the last opened window whenever no active one is set.
                return _activeCalibration ?? CalibrationWindows.LastOrDefault()?.ViewModel;
            }
        }
    }

    public static IReadOnlyList<LiveMcpCalibrationEntry> OpenCalibrationWindows
    {
        get
        {
            lock (Sync)
            {
                // Returns a copy made under the lock, so callers can enumerate it while windows
                // open or close.
                return [.. CalibrationWindows];
            }
        }
    }

    public static LiveMcpCalibrationEntry? FindOpenCalibration(string? plateIdOrPath)
    {
        // Matching runs on a copy without holding the lock, so a matched window may close before
        // the caller uses it.
        var open = OpenCalibrationWindows.ToArray();
        if (open.Length == 0)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(plateIdOrPath))
        {
            // A blank query picks the active window's entry, else the last opened one.
            // ActiveCalibrationViewModel takes the lock again on its own.
            return open.FirstOrDefault(entry => ReferenceEquals(entry.ViewModel, ActiveCalibrationViewModel))
                ?? open.LastOrDefault();
        }

        // Example: " Plate7 " becomes "Plate7". For folder "C:\data\plate7", the exact pass
        // matches the folder's last segment case-insensitively. A folder path ending in a
        // separator has an empty file name and never matches that way.
        var query = plateIdOrPath.Trim();
        foreach (var entry in open)
        {
            if (MatchesExactly(entry.ViewModel.PlateId, query)
                || MatchesExactly(entry.ViewModel.FolderPath, query)
                || MatchesExactly(Path.GetFileName(entry.ViewModel.FolderPath), query))
            {
                return entry;
            }
        }

        // The substring pass runs only after no window matched exactly. So with windows "plate12"
        // then "plate1", the query "plate1" returns the second window, not the first.
        foreach (var entry in open)
        {
            if (Contains(entry.ViewModel.PlateId, query)
                || Contains(entry.ViewModel.FolderPath, query)
                || Contains(Path.GetFileName(entry.ViewModel.FolderPath), query))
            {
                return entry;
            }
        }

        return null;
    }

    public static LiveMcpOpenPlateSnapshot? BuildSnapshot(RaftCalibrationViewModel? viewModel)
    {
        // No view model means no snapshot, unlike BuildMainSnapshot, which always returns one.
        if (viewModel is null)
        {
            return null;
        }

        return new LiveMcpOpenPlateSnapshot(
            viewModel.PlateId,
            viewModel.FolderPath,
            viewModel.SelectedWell,
            viewModel.CurrentFov,
            viewModel.Row,
            viewModel.Column,
            viewModel.TimePoint,
            viewModel.Status ?? "",
            viewModel.SegMasksMode,
            viewModel.SegEllipsesMode,
            viewModel.SelectedSegRegionRun?.DisplayName ?? "",
            viewModel.SegMaskLoadInProgress,
            viewModel.SegMaskObjectsLoaded,
            viewModel.SegEllipseLoadInProgress,
            viewModel.SegEllipseRowsLoaded,
            viewModel.Wavelengths.OrderBy(row => row.Index).Select(row => new LiveMcpChannelSnapshot(
                row.Index + 1,
                row.Abbreviation ?? "",
                row.Name ?? "",
                row.Brightness ?? "",
                row.WhiteGain,
                row.BlackPoint,
                row.Visible,
                row.Exists,
                row.ObjectChannel,
                row.DegenerationIndex,
                row.AnalysisEnabled,
                row.ColorHex ?? "",
                row.ThresholdRaw ?? "",
                row.Sensitivity,
                row.SensitivityLabel ?? "",
                row.BackgroundSubtraction ?? "")).ToArray());
    }

    /// <summary>
    /// Empties the list and nulls every reference in one locked step.
    /// </summary>
    internal static void Clear()
    {
        lock (Sync)
        {
            CalibrationWindows.Clear();
            _mainViewModel = null;
            _mainWindow = null;
            _activeCalibration = null;
        }
    }

    /// <summary>
    /// Does nothing when the view model is null or not registered, or when its entry has no window.
    /// </summary>
    public static void Activate(RaftCalibrationViewModel? viewModel)
    {
        var entry = OpenCalibrationWindows.FirstOrDefault(candidate => ReferenceEquals(candidate.ViewModel, viewModel));
        entry?.Window?.Activate();
    }

    public static LiveMcpMainSnapshot BuildMainSnapshot(MainWindowViewModel? viewModel)
    {
        if (viewModel is null)
        {
            // Even with no view model, callers get an object, flagged false in its first field,
            // with empty strings and arrays.
            return new LiveMcpMainSnapshot(
                false,
                "",
                "",
                "",
                "",
                false,
                false,
                false,
                false,
                "",
                "",
                "",
                [],
                [],
                [],
                []);
        }

        return new LiveMcpMainSnapshot(
            true,
            viewModel.SelectedFolderPath ?? "",
            viewModel.OutputFolderPath ?? "",
            viewModel.DefaultFolderPath ?? "",
            viewModel.SearchText ?? "",
            viewModel.OnlyAnalyses,
            viewModel.RaftsOnly,
            viewModel.OnlyToday,
            viewModel.IsBusy,
            viewModel.StatusMessage ?? "",
            viewModel.SelectedPlateSummary ?? "",
            viewModel.SelectedPlateTypeSummary ?? "",
            viewModel.RecentSourceFolders.ToArray(),
            viewModel.Plates.Select(row => new LiveMcpPlateSnapshot(
                row.PlateId ?? "",
                row.Folder?.FullPath ?? "",
                row.Aqp ?? "",
                row.LatestEvent ?? "",
                row.IncartaCount,
                row.SegCount,
                row.AnalysisSummary ?? "",
                row.IsSelected)).ToArray(),
            viewModel.IncartaItems.Select(item => new LiveMcpAnalysisSnapshot(
                "INCARTA",
                item.Display ?? "",
                item.Folder?.FolderPath ?? "",
                item.IsSelected,
                !string.IsNullOrWhiteSpace(item.Folder?.FolderPath),
                null)).ToArray(),
            viewModel.SegItems.Select(item => new LiveMcpAnalysisSnapshot(
                "SEG",
                item.Display ?? "",
                item.Folder?.FolderPath ?? "",
                item.IsSelected,
                !string.IsNullOrWhiteSpace(item.Folder?.FolderPath),
                item.Folder?.LastModified is { } lastModified && lastModified != default ? lastModified : null)).ToArray());
    }

    /// <summary>
    /// Blank values never match. The value is trimmed here, while the query arrives already trimmed
    /// from FindOpenCalibration.
    /// </summary>
    private static bool MatchesExactly(string? value, string query)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        return string.Equals(value.Trim(), query, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Contains(string? value, string query)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        // A case-insensitive substring test on the untrimmed value.
        return value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }
}
