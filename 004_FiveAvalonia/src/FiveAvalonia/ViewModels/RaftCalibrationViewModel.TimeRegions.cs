/*
 * Runs the Time Regions tools and routes pointer input on the raft tiles. The Min/Max area boxes
 * are parsed into size limits at the segmentation bin. FindMaskSettings combines those limits with
 * the crop settings, and Find Masks then searches one well or the whole plate on a worker thread.
 * ReplaceGeneratedTimeRegions merges the results into _timeRegions, queuing stale ROIs that were
 * already saved for deletion. Drift scope and model are held as display strings, turned into
 * TimeRegionDriftOptions, and compared with the last saved copy. Pointer presses go, in order of
 * precedence, to Time Regions, the synthetic spot preview, See Calibration lookup or Shift-drag,
 * image-check annotation, or calibration point entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA.Seg;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Builds a "well|FOV" key such as "B03|7", using invariant digits. It falls back to
    /// SelectedWell and tile.Fov when the tile has no SourceImage. It returns null for an empty
    /// tile or a blank well label.
    /// </summary>
    private string FieldRotationKey(RaftTilePreview tile)
    {
        if (tile == null || !tile.HasImage) return null;
        string well = tile.SourceImage?.WellLabel ?? SelectedWell;
        int fov = tile.SourceImage?.FOV ?? tile.Fov;
        return string.IsNullOrWhiteSpace(well) ? null
            : well + "|" + fov.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Find Masks covers either a single well, or the whole plate.</summary>
    public IReadOnlyList<string> FindMasksScopeChoices { get; } = new[] { FindMasksGlobally, "Per Well" };

    /// <summary>How widely Find Masks searches.</summary>
    public string SelectedFindMasksScope
    {
        get => _selectedFindMasksScope;
        set
        {
            // Only these two strings are accepted, compared by value. Any other value throws
            // instead of being stored.
            if (value != FindMasksGlobally && value != "Per Well")
                throw new ArgumentException("Find Masks scope must be Globally or Per Well.");
            SetProperty(ref _selectedFindMasksScope, value);
        }
    }

    /// <summary>
    /// The "Per Well" literal here must match the string the checkbox writes and the one
    /// ApplySavedDriftOptions restores. An unrecognised scope string falls through to PerWell in
    /// BuildTimeRegionDriftOptions.
    /// </summary>
    public IReadOnlyList<string> TimeRegionDriftScopeChoices { get; } = new[]
    {
        TimeRegionDriftNone, "Per Well", TimeRegionDriftPerObject, TimeRegionDriftHybrid
    };

    public IReadOnlyList<string> TimeRegionDriftModelChoices { get; } = new[]
    {
        TimeRegionDriftFollowSamples, TimeRegionDriftStraightLine
    };

    public AsyncRelayCommand FindMasksCommand => _findMasksCommand ??= new AsyncRelayCommand(FindMasksAsync);

    /// <summary>True while a Find Masks pass is running.</summary>
    public bool IsFindingMasks
    {
        get => _isFindingMasks;
        private set
        {
            // The change is passed on through RaiseTimeRegionCountsChanged only when the value
            // actually changes, so dependants such as CanEditTimeRegionSizes can be re-read.
            if (SetProperty(ref _isFindingMasks, value)) RaiseTimeRegionCountsChanged();
        }
    }

    /// <summary>The size fields and drift controls are edited between finds and saves, never under a running pass.</summary>
    public bool CanEditTimeRegionSizes => !_isFindingMasks && !_isSavingTimeRegions;

    /// <summary>
    /// TimeRegionSizeError re-parses both boxes on every read, so this is re-evaluated from the
    /// current text each time.
    /// </summary>
    public bool CanFindMasks => CanEditTimeRegionSizes && TimeRegionSizeError.Length == 0;

    /// <summary>
    /// Whether Find Masks subtracts background and splits touching objects.
    /// </summary>
    public bool TimeRegionSubtractBackground
    {
        get => _timeRegionSubtractBackground;
        set
        {
            if (SetProperty(ref _timeRegionSubtractBackground, value)) RaiseTimeRegionCountsChanged();
        }
    }

    public string TimeRegionMinimumSize
    {
        get => _timeRegionMinimumSize;
        set
        {
            // Null is stored as "", which Parse treats as blank, meaning "use the Seg settings".
            if (SetProperty(ref _timeRegionMinimumSize, value ?? ""))
                RaiseTimeRegionCountsChanged();
        }
    }

    public string TimeRegionMaximumSize
    {
        get => _timeRegionMaximumSize;
        set
        {
            if (SetProperty(ref _timeRegionMaximumSize, value ?? ""))
                RaiseTimeRegionCountsChanged();
        }
    }

    public string TimeRegionSizeError
    {
        get
        {
            // The entries are validated by running the real conversion: parse the boxes, then
            // build settings with no channel. The message of any ArgumentException becomes the
            // error, and "" means valid. Other exception types are not caught here.
            try
            {
                FindMaskSettings(ReadTimeRegionSizeLimits(), null);
                return "";
            }
            catch (ArgumentException ex)
            {
                return ex.Message;
            }
        }
    }

    public bool HasTimeRegionSizeError => TimeRegionSizeError.Length > 0;

    /// <summary>
    /// The segmentation settings Find Masks searches with, given its size limits and the channel being
    /// segmented: the accepted Segmentation settings when the user has chosen some, else the adaptive picker.
    /// </summary>
    internal CropImageSettings FindMaskSettings(TimeRegionSizeLimits sizes, wvDisplayParam objectParam)
    {
        // The accepted Segmentation settings are used only once the user has chosen some.
        // Otherwise the adaptive picker builds settings from the same crop settings and limits.
        return _segmentationSettingsChosen
            ? TimeRegionMasks.FindSettings(_cropSettings, sizes, objectParam)
            : TimeRegionMasks.AdaptiveSettings(_cropSettings, sizes, objectParam);
    }

    /// <summary>
    /// True when the Min/Max entries are unreadable or differ from the limits last saved.
    /// </summary>
    private bool TimeRegionSizeOverridesChanged => HasTimeRegionSizeError || ReadTimeRegionSizeLimits() != _savedTimeRegionSizeLimits;

    /// <summary>The bin size the size fields' areas are given in. This is the same number <see cref="TimeRegionSizeUnits"/> prints.</summary>
    private int TimeRegionSizeBin
    {
        get
        {
            var bin = _cropSettings.SegDI_BinFactor;
            // A bin factor outside 1, 2, 4 or 8 is shown and used as 2. For example, a crop
            // setting of 3 gives bin 2.
            return bin is 1 or 2 or 4 or 8 ? _cropSettings.SegDI_BinFactor : 2;
        }
    }

    /// <summary>
    /// What the Min/Max boxes' areas are measured in: pixels at the segmentation's bin size.
    /// </summary>
    public string TimeRegionSizeUnits => $"Area at bin {TimeRegionSizeBin} · same as Segmentation";

    internal TimeRegionSizeLimits ReadTimeRegionSizeLimits()
    {
        // Typed areas are multiplied by the bin squared to give pixel counts. For example, "12.3"
        // at bin 2 gives 49.2: a minimum becomes ceil 50 and a maximum becomes floor 49. At bin 1,
        // "0.1" as a minimum becomes 1, but as a maximum it floors to 0 and is rejected.
        var binArea = TimeRegionSizeBin * TimeRegionSizeBin;
        // A minimum is rounded up and a maximum down, so a limit is never looser than the number typed; an area
        // that comes to less than one pixel is rejected.
        int? Parse(string text, bool minimum)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // The upper bound keeps area × binArea within int range before the cast. At bin 2,
            // anything above int.MaxValue / 4 is rejected.
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var area)
                || area <= 0 || area > (decimal)int.MaxValue / binArea)
                throw new ArgumentException("Size must be a positive pixel area, or blank to use Seg settings.");
            var pixels = minimum ? decimal.Ceiling(area * binArea) : decimal.Floor(area * binArea);
            if (pixels < 1)
                throw new ArgumentException("Size must be a positive pixel area, or blank to use Seg settings.");
            return (int)pixels;
        }
        var limits = new TimeRegionSizeLimits(Parse(_timeRegionMinimumSize, minimum: true),
                                              Parse(_timeRegionMaximumSize, minimum: false), _timeRegionSubtractBackground);
        // The pair is checked as a whole after each box has been parsed; anything Validate throws
        // reaches the caller.
        limits.Validate();
        return limits;
    }

    internal void ApplyTimeRegionSizeLimits(TimeRegionSizeLimits sizes)
    {
        // This is the inverse of ReadTimeRegionSizeLimits: pixels divided by the bin squared. For
        // example, 50 pixels at bin 2 shows as "12.5", so "12.3" typed and saved comes back as
        // 12.5. Each of the three setters below raises its own change notification.
        var binArea = TimeRegionSizeBin * TimeRegionSizeBin;
        TimeRegionMinimumSize = sizes.MinimumSizePixels is { } minimum
            ? ((decimal)minimum / binArea).ToString(CultureInfo.InvariantCulture) : "";
        TimeRegionMaximumSize = sizes.MaximumSizePixels is { } maximum
            ? ((decimal)maximum / binArea).ToString(CultureInfo.InvariantCulture) : "";
        TimeRegionSubtractBackground = sizes.SubtractBackground;
        // Accepting settings can change the bin the boxes are measured in.
        OnPropertyChanged(nameof(TimeRegionSizeUnits));
    }

    /// <summary>
    /// The Follow Drift checkbox: it drives <see cref="SelectedTimeRegionDriftScope"/> (checking it picks "Per Well",
    /// unchecking it picks None) and reports it. Toggling it to the state it already shows is ignored.
    /// </summary>
    public bool TimeRegionFollowDrift
    {
        // Every scope other than None counts as following drift, including Per Object and Hybrid.
        get => !string.Equals(_selectedTimeRegionDriftScope, TimeRegionDriftNone, StringComparison.Ordinal);
        set
        {
            // Without this check, re-ticking an already ticked box would replace a Per Object or
            // Hybrid choice with Per Well.
            if (value == TimeRegionFollowDrift) return;
            SelectedTimeRegionDriftScope = value ? "Per Well" : TimeRegionDriftNone;
        }
    }

    public int TimeRegionDriftEvery
    {
        get => _timeRegionDriftEvery;
        set
        {
            // Values are clamped to 1..10,000 before comparison; for example, 0 becomes 1. Setting
            // an out-of-range value whose clamped result equals the current value raises nothing.
            if (SetProperty(ref _timeRegionDriftEvery, Math.Clamp(value, 1, 10_000)))
                RaiseTimeRegionCountsChanged();
        }
    }

    public string SelectedTimeRegionDriftScope
    {
        get => _selectedTimeRegionDriftScope;
        set
        {
            // Blank values are ignored, so the scope is never empty.
            if (string.IsNullOrWhiteSpace(value) || !SetProperty(ref _selectedTimeRegionDriftScope, value)) return;
            // Keep the checkbox and the combo two views of this one property.
            OnPropertyChanged(nameof(TimeRegionFollowDrift));
            RaiseTimeRegionCountsChanged();
        }
    }

    public string SelectedTimeRegionDriftModel
    {
        get => _selectedTimeRegionDriftModel;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || !SetProperty(ref _selectedTimeRegionDriftModel, value)) return;
            RaiseTimeRegionCountsChanged();
        }
    }

    public bool TimeRegionDriftSettingsChanged
    {
        get
        {
            // Once both current and saved are disabled, differences in interval, scope or model do
            // not count. For example, saved (off, every 5) and current (off, every 10) gives
            // false.
            var current = BuildTimeRegionDriftOptions();
            var saved = _savedTimeRegionDriftOptions;
            if (current.Enabled != saved.Enabled) return true;
            return current.Enabled
                && (current.EveryTimepoints != saved.EveryTimepoints
                    || current.Scope != saved.Scope || current.Model != saved.Model);
        }
    }

    internal TimeRegionDriftOptions BuildTimeRegionDriftOptions()
    {
        return new TimeRegionDriftOptions
        {
            Enabled = TimeRegionFollowDrift,
            EveryTimepoints = TimeRegionDriftEvery,
            Scope = _selectedTimeRegionDriftScope switch
            {
                TimeRegionDriftPerObject => TimeRegionDriftScope.PerObject,
                TimeRegionDriftHybrid => TimeRegionDriftScope.Hybrid,
                _ => TimeRegionDriftScope.PerWell
            },
            Model = string.Equals(_selectedTimeRegionDriftModel, TimeRegionDriftStraightLine, StringComparison.Ordinal)
                ? TimeRegionDriftModel.Line
                : TimeRegionDriftModel.FollowSamples
        };
    }

    private void ApplySavedDriftOptions(TimeRegionDriftOptions saved)
    {
        // Null means default options. The clone becomes the baseline that
        // TimeRegionDriftSettingsChanged compares against.
        saved ??= new TimeRegionDriftOptions();
        _savedTimeRegionDriftOptions = saved.Clone();
        TimeRegionDriftEvery = saved.EveryTimepoints;
        // A disabled saved set always shows as None, whatever scope it stores; the baseline still
        // holds the stored scope.
        SelectedTimeRegionDriftScope = !saved.Enabled ? TimeRegionDriftNone : saved.Scope switch
        {
            TimeRegionDriftScope.PerObject => TimeRegionDriftPerObject,
            TimeRegionDriftScope.Hybrid => TimeRegionDriftHybrid,
            _ => "Per Well"
        };
        SelectedTimeRegionDriftModel = saved.Model == TimeRegionDriftModel.Line
            ? TimeRegionDriftStraightLine : TimeRegionDriftFollowSamples;
        RaiseTimeRegionCountsChanged();
    }

    /// <summary>
    /// Find Masks for the live MCP path; returns the number of ROIs added.
    /// </summary>
    public Task<int> FindMasksForLiveMcpAsync() => FindMasksCoreAsync();

    /// <summary>
    /// The command path discards the added-ROI count that the live MCP path returns.
    /// </summary>
    private Task FindMasksAsync() => FindMasksCoreAsync();

    private async Task<int> FindMasksCoreAsync()
    {
        ClearTimeRegionSaveResult();
        // These guards return 0 without setting a status, unlike the missing-well and
        // missing-channel cases below.
        if (!TimeRegionsMode || Folder == null || !CanFindMasks) return 0;
        var selection = GetSelectedWellSilently();
        // A null scope means the whole plate.
        var scope = SelectedFindMasksScope == FindMasksGlobally ? null : SelectedWell;
        // Only Per Well needs a selected well; Globally passes a null scope to search every well.
        if (SelectedFindMasksScope == "Per Well" && selection == null)
        {
            TimeRegionStatus = "Select a well first.";
            return 0;
        }
        var wvParams = BuildCurrentWvParams(false);
        Segmentation.SanitizeWavelengthInfo(wvParams);
        wvDisplayParam objectParam = null;
        // Only the first tracing channel is used; later ticked channels are ignored.
        foreach (var tracing in wvParams.Tracings)
        {
            objectParam = tracing;
            break;
        }
        if (objectParam == null)
        {
            TimeRegionStatus = "Tick Seg for the channel to find objects in, then Find Masks.";
            return 0;
        }
        var sizes = ReadTimeRegionSizeLimits();
        // These are the settings both logged below and passed to the search, so the log matches
        // the run.
        var adaptive = FindMaskSettings(sizes, objectParam);
        ShowFieldTilesForTimeRegions();
        AppendOutput(
            $"Find Masks settings ({(_segmentationSettingsChosen ? "accepted Segmentation" : "no Segmentation settings chosen, so Adaptive")}): " +
            $"{TimeRegionMasks.DescribeAlgorithm(adaptive, objectParam)}; " +
            $"Min/Max Area {adaptive.MinAreaPixels}/{adaptive.MaxAreaPixels} at bin {adaptive.SegDI_BinFactor}; " +
            $"clump limit {adaptive.AdaptiveOtsuClumpLimit}; " +
            (sizes.SubtractBackground ? "Subtract Background splits touching objects." : "no background subtraction."));
        var folder = Folder;
        // The source is published in _timeRegionOperationCancellation so a cancel request
        // elsewhere can reach the worker. The inner finally clears that field before the outer
        // finally disposes the source.
        var cancellation = new CancellationTokenSource();
        try
        {
            _timeRegionOperationCancellation = cancellation;
            TimeRegionProgress = TimeRegionBatchProgress.Busy("Preparing mask search");
            IsFindingMasks = true;
            TimeRegionStatus = $"Finding masks across {scope ?? "all wells"}" +
                (_segmentationSettingsChosen ? " with the accepted Segmentation settings..." : " with Adaptive Otsu (no Segmentation settings chosen)...");
            var progress = CreateTimeRegionBatchProgress();
            try
            {
                // Subtract Background uses the find that also returns the background radius and
                // the number of split objects; a radius of 0 selects the "no objects" note.
                var (discovered, backgroundRadius, splitCount) = await Task.Run(() => sizes.SubtractBackground
                    ? TimeRegionMasks.FindPlateWithBackground(folder, objectParam.wvIdx, adaptive, wvParams, scope, progress, cancellation.Token)
                    : (TimeRegionMasks.FindPlate(folder, objectParam.wvIdx, adaptive, wvParams, scope, progress, cancellation.Token), 0, 0));
                // Without background subtraction, the tuple carries a radius of 0 and a split
                // count of 0, and the note is empty.
                var note = !sizes.SubtractBackground
                    ? ""
                    : backgroundRadius > 0
                        ? $" Subtract Background split {splitCount:N0} object(s) into touching cells (background radius {backgroundRadius} px at bin {adaptive.SegDI_BinFactor}, {1.5:0.#}× the objects' median radius)."
                        : " Subtract Background: no objects to size the background from.";
                TimeRegionProgress = TimeRegionBatchProgress.Busy("Updating found ROIs");
                // This runs after the await, on the caller's context rather than the worker. The
                // same token still applies, so cancelling here also lands in the cancelled branch.
                var (removed, added) = ReplaceGeneratedTimeRegions(discovered, cancellation.Token);
                var totalObjects = 0;
                foreach (var field in discovered) totalObjects += field.Ellipses.Count;
                // Objects found but not added are reported as covered by kept ROIs. For example,
                // 120 objects found and 100 ROIs added gives "20 already covered".
                var overlapped = totalObjects - added;
                var keptNote = overlapped > 0 ? $" {overlapped:N0} already covered by kept ROIs (Clear Well to start over)." : "";
                var carried = $" Replaced {removed:N0} found ROIs; drawn, edited and older ROIs kept.";
                TimeRegionStatus = totalObjects == 0
                    ? $"No objects found across {discovered.Count} field(s). Check the Seg channel and size limits."
                    : $"Found {totalObjects:N0} objects across {discovered.Count:N0} fields; added {added:N0} ROIs.{keptNote} Adjust, add or right-click to remove, then Measure & Save.";
                // The replaced count and background note are appended even when nothing was found.
                TimeRegionStatus += carried + note;
                AppendOutput("Find Masks: " + TimeRegionStatus);
                RaiseTimeRegionCountsChanged();
                RefreshTimeRegionOverlays();
                return added;
            }
            catch (OperationCanceledException)
            {
                // Cancellation keeps whatever ROIs exist and does not write to the output log,
                // unlike a failure.
                TimeRegionStatus = "Find Masks cancelled; existing ROIs kept.";
                return 0;
            }
            catch (Exception ex)
            {
                TimeRegionStatus = "Find Masks failed: " + ex.Message;
                AppendOutput(TimeRegionStatus);
                return 0;
            }
            finally
            {
                _timeRegionOperationCancellation = null;
                // Clearing the flag in finally re-enables the size fields and Find Masks on
                // success, cancel and failure alike.
                IsFindingMasks = false;
            }
        }
        finally
        {
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// Replace generated Find Masks ROIs with newly found ones. Removed ROIs that were already saved are queued
    /// for deletion; the others are dropped. Returns the removed and newly-added count.
    /// </summary>
    internal (int Removed, int Added) ReplaceGeneratedTimeRegions(IReadOnlyList<TimeRegionFoundField> fields, CancellationToken token = default)
    {
        // Regions already pending deletion are left out of the plan.
        var currentFinished = new List<TimeRegion>();
        // Regions already queued for deletion are left out of the plan, so they are not replaced
        // twice.
        foreach (var existing in _timeRegions)
        {
            if (!_timeRegionsPendingDelete.Contains(existing)) currentFinished.Add(existing);
        }
        // PlanReplacement chooses which existing regions to replace and which new ones to add,
        // numbering new regions from _nextTimeRegionId.
        var plan = TimeRegionMasks.PlanReplacement(fields, currentFinished, _nextTimeRegionId, token);
        foreach (var stale in plan.Replace)
        {
            // A replaced region that was already saved stays in _timeRegions, queued for deletion
            // and marked as replaced. An unsaved one is simply removed.
            if (_savedTimeRegionOutlines.ContainsKey(stale))
            {
                _timeRegionsPendingDelete.Add(stale);
                _timeRegionsReplaced.Add(stale);
            }
            else _timeRegions.Remove(stale);
        }
        _timeRegions.AddRange(plan.Add);
        // The next id moves past the highest id added. For example, adding ids 7 and 9 while the
        // next id is 8 leaves it at 10.
        foreach (var region in plan.Add) _nextTimeRegionId = Math.Max(_nextTimeRegionId, region.Id + 1);
        // Removed counts both the queued and the dropped regions.
        return (plan.Replace.Count, plan.Add.Count);
    }

    /// <summary>
    /// One-line account of the drift pass: its scope and model, the largest well shift, and what share of the
    /// sampled timepoints still had their object.
    /// </summary>
    private static string DescribeFollowedDrift(TimeRegionMeasurementSet set, TimeRegionDriftOptions options)
    {
        double worst = 0;
        int found = 0, sampled = 0;
        foreach (var drift in set.Drift.Values)
        {
            foreach (var sample in drift.Samples)
            {
                // The largest shift is the Euclidean length over samples that have both Dx and Dy.
                // For example, dx 3 and dy 4 gives 5 px.
                if (sample.Dx is { } dx && sample.Dy is { } dy) worst = Math.Max(worst, Math.Sqrt(dx * dx + dy * dy));
                found += sample.Found;
                sampled += sample.Regions;
            }
        }
        var scope = options.Scope switch
        {
            TimeRegionDriftScope.PerObject => "per object",
            TimeRegionDriftScope.Hybrid => $"per well plus up to {options.MaxObjectCorrectionPixels:0.#} px per object",
            _ => "per well"
        };
        var model = options.Model == TimeRegionDriftModel.Line ? "straight line" : "following the samples";
        // For example, found 45 of 50 sampled regions prints 90%. The clause is omitted when
        // nothing was sampled, which avoids dividing by zero.
        var holds = sampled > 0 ? $"; objects found at {100.0 * found / sampled:0}% of sampled timepoints" : "";
        return $"Drift followed {scope} every {options.EveryTimepoints} timepoints ({model}): largest well shift {worst:0.0} px{holds}.";
    }

    /// <summary>
    /// Prepare the drift computation for a timepoint pass. Returns null when drift following is off, there are no
    /// regions, or no channel is ticked for Seg.
    /// </summary>
    private Func<IProgress<TimeRegionBatchProgress>, CancellationToken, IReadOnlyDictionary<string, TimeRegionFieldDrift>> PrepareTimeRegionDrift(
        INCELL_Folder folder, IReadOnlyList<TimeRegion> regions, TimeRegionDriftOptions options)
    {
        // Checked before any channel work, so turning drift off or having no regions skips
        // building wavelength parameters.
        if (!options.Enabled || regions.Count == 0) return null;
        var wvParams = BuildCurrentWvParams(false);
        Segmentation.SanitizeWavelengthInfo(wvParams);
        wvDisplayParam objectParam = null;
        foreach (var tracing in wvParams.Tracings)
        {
            objectParam = tracing;
            break;
        }
        if (objectParam == null) return null;
        // Search the channel ticked for Seg.
        var wavelength = objectParam.wvIdx;
        // Drift always uses the adaptive settings with the typed size limits, whether or not
        // Segmentation settings were accepted.
        var adaptive = TimeRegionMasks.AdaptiveSettings(_cropSettings, ReadTimeRegionSizeLimits(), null);
        // Returns a deferred computation: folder, regions, options and channel parameters are
        // captured now, and the caller runs it later with its own progress and token. The centre
        // finder yields null for an image whose well is missing from XDCE.
        return (progress, cancellationToken) => TimeRegionDrift.ComputePlate(folder, regions, options, wavelength,
            image => folder.XDCE?.Wells != null && folder.XDCE.Wells.TryGetValue(image.WellLabel, out var well) && well != null
                ? TimeRegionMasks.FindCentres(adaptive, wvParams, image, well) : null,
            null, cancellationToken, null, progress, 0);
    }

    private void SaveCalibration()
    {
        if (!TryGetSelectedWell(out var selection)) return;
        // The well's own calibration is preferred, and the session calibration is used only when
        // the well has none.
        var calibration = selection.CalibrationRaftSettings
            ?? _session?.Calibration;
        if (calibration == null || !calibration.Calibrated)
        {
            Status = "No completed calibration is available to save.";
            AppendOutput(Status);
            return;
        }
        try
        {
            calibration.Well = SelectedWell;
            var saved = calibration.SaveDefault(FolderPath);
            // Dirty is cleared only when SaveDefault reports success. When it throws, Dirty is
            // left unchanged.
            calibration.Dirty = !saved;
            Status = saved ? "Calibration saved." : "Calibration save failed.";
        }
        catch (Exception ex)
        {
            Status = "Calibration save failed: " + ex.Message;
        }
        AppendOutput(Status);
        RefreshCalibrationAvailability();
    }

    private void ResetCalibration()
    {
        if (!TryGetSelectedWell(out var selection)) return;
        // Room for the four corner points that a completed calibration needs.
        _pendingCalibrationRafts = new List<KnownRaft>(4);
        selection.CalibrationRaftSettings = new CalibrationRafts();
        // The session is replaced with a copy holding the same empty calibration object as the
        // well, so later lookups through either path agree.
        _session = _session! with { Calibration = selection.CalibrationRaftSettings };
        RefreshCalibrationAvailability();
        SavedCalibrationText = "";
        UpdateCalibrationGuidance();
        Status = "Reset calibration.";
        AppendOutput(Status);
        UpdateTiles(); // remove any yellow points already drawn for this well
    }

    public bool HandleTilePointer(
        RaftTilePreview tile,
        double x,
        double y,
        double width,
        double height,
        bool rightClick,
        bool shiftDown = false)
    {
        // In Time Regions mode, the time-region handler takes every press. Otherwise the result is
        // true only when a Shift-drag or an annotation shape begins.
        if (TimeRegionsMode) return HandleTimeRegionTilePressed(tile, x, y, width, height, rightClick);
        // Only the synthetic Spot-labels preview takes this path: a click there selects the spot it is under,
        // and nothing else - no calibration, no image-check points.
        if (tile?.IsSyntheticPreview == true)
        {
            if (ShowSpotLabels
                && tile.ImageBuffer != null
                && TryMapTilePointToImage(
                    tile.ImageBuffer,
                    x,
                    y,
                    width,
                    height,
                    out var px0,
                    out var py0,
                    out _,
                    out _))
            {
                // A 14-display-pixel pick radius, expressed in the synthetic image's own pixels.
                var syntheticScale = Math.Min(
                    width / tile.ImageBuffer.Width,
                    height / tile.ImageBuffer.Height);
                TrySelectSpotPreview(
                    tile,
                    px0,
                    py0,
                    14.0d / Math.Max(0.001d, syntheticScale));
            }
            return false;
        }

        var buffer = tile?.ImageBuffer;
        // A missing image or a zero-sized tile consumes nothing, so no point is recorded.
        if (tile?.SourceImage == null || buffer == null || width <= 0 || height <= 0)
        {
            return false;
        }
        if (!TryGetSelectedWell(out var selection))
        {
            return false;
        }
        if (!TryMapTilePointToImage(buffer, x, y, width, height, out var px, out var py, out var fx, out var fy))
        {
            return false;
        }
        // The click is mapped through the tile's fraction to plate coordinates, which calibration
        // lookup, annotation points and calibration entry all use.
        tile.SourceImage.PlateCoordinates_FromFraction(fx, fy, out var plateX, out var plateY);
        // See Calibration checks are made only while calibration entry is off; with entry on, See
        // Calibration is switched off further down.
        var canCheckCalibration = SeeCalibrationMode && !CalibrationMode;
        if (canCheckCalibration)
        {
            var calibration = selection.CalibrationRaftSettings
                ?? _session?.Calibration;
            if (calibration == null || !calibration.Calibrated)
            {
                SeeCalibrationMode = false;
                Status = "See Calibration needs a completed (4-corner) calibration first.";
                AppendOutput(Status);
                return false;
            }
            // Shift-click picks up a calibration point to drag instead of locating a raft.
            if (shiftDown)
            {
                if (TryBeginCalibrationDrag(selection, tile, buffer, px, py))
                {
                    return true;
                }
                Status = "Shift-click the yellow square calibration point to adjust it.";
                AppendOutput(Status);
                return false;
            }
            var located = calibration.FindRaftID_RR(plateX, plateY);
            var text = $"Raft {located.RaftID}  edge={located.MinDistToEdge:0.0}  ({plateX:0},{plateY:0})";
            Status = text;
            AppendOutput(text);
            // Lookups are prepended, so the newest is shown first; calibration points added below
            // are appended instead.
            SavedCalibrationText = text + "\r\n" + SavedCalibrationText;
            return false;
        }
        if (!CalibrationMode)
        {
            var rectangleShape = SelectedAnnotationShape != ImageCheckShape.Point;
            // A non-point shape whose tile mapping fails falls back to adding a single image-check
            // point.
            if (rectangleShape
                && TryTileToField(tile, x, y, width, height, out var fieldPoint, out var fieldScale, false))
                return BeginAnnotationShape(tile, selection, fieldPoint, fieldScale, rightClick, true);

            AddImageCheckPoint(
                tile,
                selection,
                px,
                py,
                buffer.Width,
                buffer.Height,
                plateX,
                plateY,
                rightClick);
            return false;
        }
        if (SeeCalibrationMode)
        {
            SeeCalibrationMode = false;
        }
        // Without a raft ID, nothing is sent to the calibration service.
        if (string.IsNullOrWhiteSpace(RaftIdToSave))
        {
            Status = "Enter a raft ID to save calibration points, or turn off Raft calibration to draw image-check points.";
            AppendOutput(Status);
            return false;
        }
        var calibrationState = selection.CalibrationRaftSettings ?? new CalibrationRafts();
        // The identity records plate position, FOV and a three-digit timepoint, for example
        // "1200.5,830,FOV=7,T=003".
        var raftIdentity = $"{plateX:0.###},{plateY:0.###},FOV={tile.SourceImage.FOV},T={tile.SourceImage.TimeSeriesOrder:D3}";
        var result = _calibration.AddPoint(new CalibrationPointInput(
            RaftIdToSave, plateX, plateY, raftIdentity, _pendingCalibrationRafts, calibrationState, selection));
        if (!result.Accepted)
        {
            Status = result.ErrorMessage;
            AppendOutput(Status);
            UpdateCalibrationGuidance();
            return false;
        }

        // The pending list and calibration returned by AddPoint replace the well's and the
        // session's copies together, keeping them in step.
        _pendingCalibrationRafts = result.PendingRafts.ToList();
        selection.CalibrationRaftSettings = result.Calibration;
        _session = _session! with { Calibration = result.Calibration };
        RefreshCalibrationAvailability();
        SavedCalibrationText = SavedCalibrationText + result.SavedListLine + "\r\n";
        RaftIdToSave = "";
        UpdateCalibrationGuidance();
        // On completion, See Calibration is turned on so the next click checks a raft. This path
        // does not call UpdateTiles.
        if (result.CalibrationComplete)
        {
            SeeCalibrationMode = true;
            Status = "Calibration completed. See Calibration is on. Review the overlay, then save.";
            AppendOutput(Status);
            return false;
        }
        Status = "Calibration point added.";
        AppendOutput(Status);
        UpdateTiles(); // draw the new yellow square point
        return false;
    }

    public bool HandleTilePointerMoved(RaftTilePreview tile, double x, double y, double width, double height, bool shiftDown)
    {
        // Time-region moves come first, then annotation shapes, and only then a calibration drag.
        if (HandleTimeRegionTileMoved(tile, x, y, width, height)) return true;
        if (ContinueAnnotationShape(tile, x, y, width, height)) return true;

        if (tile?.IsSyntheticPreview == true)
        {
            return false;
        }
        if (_activeCalibrationDrag == null)
        {
            return false;
        }
        // While a drag is active, motion over an unusable tile is still consumed so the drag is
        // not dropped.
        if (tile?.ImageBuffer == null || tile.SourceImage == null || width <= 0 || height <= 0)
        {
            return true;
        }
        // Without Shift held the point is not moved.
        if (!shiftDown)
        {
            // The drag stays active without Shift, but no position is updated.
            Status = "Release with Shift held to move the calibration point, or release now to cancel.";
            return true;
        }
        // Off the tile: ignore this motion report.
        if (!TryMapTilePointToImage(tile.ImageBuffer, x, y, width, height, out _, out _, out var fx, out var fy))
        {
            return true;
        }
        tile.SourceImage.PlateCoordinates_FromFraction(fx, fy, out var plateX, out var plateY);
        // The current image name is recorded along with the position, so the drag can move across
        // tiles.
        _activeCalibrationDrag.CurrentImageName = tile.SourceImage.FileName;
        _activeCalibrationDrag.CurrentX = plateX;
        _activeCalibrationDrag.CurrentY = plateY;
        Status = $"Dragging {_activeCalibrationDrag.RaftId} to ({plateX:0.0}, {plateY:0.0}).";
        RefreshTileDrawCommands(tile);
        return true;
    }
}
