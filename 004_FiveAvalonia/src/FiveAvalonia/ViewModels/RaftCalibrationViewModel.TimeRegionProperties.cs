using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FiveAvalonia.Mvvm;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    public void HighlightTimeRegionLabel(TimeRegion? region)
    {
        _highlightedTimeRegion = region;

        if (region != null && string.Equals(region.WellLabel, SelectedWell, StringComparison.OrdinalIgnoreCase))
        {
            // The highlighted ROI must be visible on the field.
            ShowFieldTilesForTimeRegions();

            // Move the square grid to the ROI's field.
            if (UsesSquareNavigation && TryGetSelectedWell(out XDCE_ImageGroup? group) && group != null)
            {
                foreach (XDCE_Image img in group.Images)
                {
                    if (img.FOV != region.Fov || !TryGetGridPositionForImage(group, img, out int imgX, out int imgY)) continue;

                    SyncGridPositionFromImage(group, img);
                    // The sync may settle on a neighbouring field; moving the grid further would
                    // then show the wrong field, so the loop stops and leaves the grid where the
                    // sync put it.
                    if (CurrentFov != region.Fov) break; // the sync landed on another field

                    SetGridPositionAndUpdate(group, imgX, imgY);
                    break;
                }
            }

            // Set after the grid move, which can change the current field, so the ROI's field is
            // the one left on screen.
            CurrentFov = region.Fov;

            foreach (RaftTilePreview tile in Tiles)
            {
                if (tile.SourceImage?.FOV != region.Fov || tile.ImageBuffer == null) continue;

                // Center the preview on the ROI: a circle or ellipse keeps its center as the
                // first vertex, other shapes use their centroid.
                TimeRegionPoint anchor = region.Shape is TimeRegionShape.Circle or TimeRegionShape.Ellipse
                    ? region.Vertices[0]
                    : TimeRegionGeometry.Centroid(region.Vertices);
                CenterPictureBoxOn(tile, anchor);
                break;
            }
        }

        RefreshTimeRegionOverlays();
    }
    #region Time Regions

    /// <summary>True when both class lists hold the same names in the same order.</summary>
    private static bool SameTimeRegionClasses(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        // Lists of different lengths cannot match, which also covers one empty and one not.
        if (left.Count != right.Count) return false;
        for (int i = 0; i < left.Count; i++)
            if (!string.Equals(left[i], right[i], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>A Find or a Save is running, so the controls that would derail it wait.</summary>
    public bool TimeRegionOperationActive => IsFindingMasks || IsSavingTimeRegions;

    private TimeRegionBatchProgress _timeRegionProgress;

    /// <summary>The batch in flight, for the bar and its readout.</summary>
    public TimeRegionBatchProgress TimeRegionProgress
    {
        get => _timeRegionProgress;
        private set => SetProperty(ref _timeRegionProgress, value);
    }

    private RelayCommand? _cancelTimeRegionOperationCommand;

    /// <summary>Cancels the Find or Save in flight.</summary>
    public RelayCommand CancelTimeRegionOperationCommand => _cancelTimeRegionOperationCommand ??= new RelayCommand(
        () => _timeRegionOperationCancellation?.Cancel());

    /// <summary>
    /// A progress sink that drops what its operation no longer controls.
    /// </summary>
    /// <remarks>
    /// Progress that arrives after the operation ended, or after another one started, is ignored.
    /// </remarks>
    private IProgress<TimeRegionBatchProgress> CreateTimeRegionBatchProgress()
    {
        // Captured now, not read inside the callback, so a later operation's source is seen as
        // different.
        CancellationTokenSource? operation = _timeRegionOperationCancellation;
        return new Progress<TimeRegionBatchProgress>(p =>
        {
            // The captured source ties this sink to the operation that created it; a report queued
            // before a cancel or a new Find or Save finds a different source, or no active
            // operation, and is dropped so it cannot overwrite the current bar.
            if (!TimeRegionOperationActive || !ReferenceEquals(operation, _timeRegionOperationCancellation)) return;
            TimeRegionProgress = p;
            TimeRegionStatus = p.ToString();
        });
    }

    /// <summary>The shapes a new ROI can be drawn as.</summary>
    public IReadOnlyList<string> TimeRegionShapeChoices { get; }

    private bool _timeRegionsMode;

    /// <summary>Tiles put down ROIs by pointer instead of panning, the way the exclusion tool works.</summary>
    public bool TimeRegionsMode
    {
        get => _timeRegionsMode;
        set
        {
            // Nothing to draw or edit without a time series.
            if (value && !HasTimeSeries) value = false;

            // Nothing below runs when the value did not change, so the status and open gesture
            // survive a redundant set.
            if (!SetProperty(ref _timeRegionsMode, value)) return;
            CancelAnnotationShape();
            ClearTimeRegionSaveResult();
            // Any gesture left open would otherwise keep capturing moves after the mode is
            // switched.
            _timeRegionDrag = null;
            TimeRegionStatus = value ? TimeRegionIdleHint() : "";

            if (value)
            {
                EnsureSavedTimeRegionsLoaded();
                ShowFieldTilesForTimeRegions();
            }
            RaiseClearTimeRegionWellChanged();
            RefreshTimeRegionOverlays();
            RefreshAnnotationShapePreview();
        }
    }

    public string SelectedTimeRegionShapeName
    {
        get => _selectedTimeRegionShapeName;
        set
        {
            // Blank names are ignored so the shape always maps to a known shape; any other unknown
            // name falls back to a quad.
            if (string.IsNullOrWhiteSpace(value)) return;
            if (SetProperty(ref _selectedTimeRegionShapeName, value)) OnPropertyChanged(nameof(IsTimeRegionNGon));
        }
    }

    /// <summary>Only an n-gon has a corner count to choose.</summary>
    public bool IsTimeRegionNGon => string.Equals(_selectedTimeRegionShapeName, TimeRegionNGon, StringComparison.Ordinal);

    /// <summary>The corner count a new n-gon is drawn with, 3 through 64.</summary>
    public int TimeRegionSides
    {
        get => _timeRegionSides;
        // Out-of-range values are clamped, not refused: 2 becomes 3 and 100 becomes 64.
        set => SetProperty(ref _timeRegionSides, Math.Clamp(value, 3, 64));
    }

    /// <summary>The ROIs in the list, not counting replaced ones.</summary>
    public int TimeRegionCount => _timeRegions.Count - _timeRegionsReplaced.Count;

    /// <summary>The largest collar the slider offers, as a percent of an ROI.</summary>
    public double TimeRegionCollarMaximum => 20d;

    private double _timeRegionCollarPercent = TimeRegionCollar.DefaultPercent;

    /// <summary>How far an ROI may be widened, as a percent of its size.</summary>
    /// <remarks>Zero is every ROI where it was drawn.</remarks>
    public double TimeRegionCollarPercent
    {
        get => _timeRegionCollarPercent;
        set
        {
            if (!SetProperty(ref _timeRegionCollarPercent, TimeRegionCollar.NormalizePercent(value))) return;
            OnPropertyChanged(nameof(TimeRegionCollarLabel));
            RaiseTimeRegionCountsChanged();
            RefreshTimeRegionOverlays();
        }
    }

    /// <summary>The collar as it reads: "0.5%".</summary>
    public string TimeRegionCollarLabel => TimeRegionCollarPercent.ToString("0.#") + "%";

    /// <summary>True while there is anything to draw or save.</summary>
    public bool HasTimeRegions => _timeRegions.Count > 0;

    /// <summary>True while there is something to save: unsaved ROIs, or ROIs whose drift settings changed.</summary>
    public bool CanSaveTimeRegions => (HasUnsavedTimeRegions || (HasTimeRegions && TimeRegionDriftSettingsChanged)) && CanFindMasks;

    /// <summary>True when there is anything to throw away: drawn ROIs that are not saved, or ROIs that are.</summary>
    public bool CanResetTimeRegions => (HasUnsavedTimeRegions || HasTimeRegionSavedFolder) && !_isSavingTimeRegions && !_isFindingMasks;

    /// <summary>True while a draw or edit gesture is open, so detection and export wait for it to end.</summary>
    public bool IsTimeRegionDragActive => _timeRegionDrag != null;

    /// <summary>The drawn ROIs, for an analysis step to read.</summary>
    public IReadOnlyList<TimeRegion> TimeRegions => _timeRegions;

    /// <summary>
    /// True while anything is unsaved: an ROI that has changed or is not on disk, a
    /// changed collar or size setting, or a class list that differs from the saved one.
    /// </summary>
    public bool HasUnsavedTimeRegions
    {
        get
        {
            if (!SameTimeRegionClasses(_timeRegionClasses, _savedTimeRegionClasses)) return true;
            // Collar and size settings count as unsaved only while there are ROIs they would apply
            // to.
            if (HasTimeRegions && (_timeRegionCollarPercent != _savedTimeRegionCollarPercent
                || TimeRegionSizeOverridesChanged)) return true;
            foreach (TimeRegion region in _timeRegions)
                if (StateOf(region) != TimeRegionState.Saved) return true;

            return false;
        }
    }

    private IReadOnlyList<DrawCommand> _zoomTimeRegionCommands = Array.Empty<DrawCommand>();

    /// <summary>The ROIs drawn over whichever field the zoom dialog is showing.</summary>
    public IReadOnlyList<DrawCommand> ZoomTimeRegionCommands
    {
        get => _zoomTimeRegionCommands;
        private set => SetProperty(ref _zoomTimeRegionCommands, value ?? Array.Empty<DrawCommand>());
    }

    private bool _isSavingTimeRegions;

    /// <summary>True while a save is running.</summary>
    public bool IsSavingTimeRegions
    {
        get => _isSavingTimeRegions;
        private set
        {
            if (SetProperty(ref _isSavingTimeRegions, value)) RaiseTimeRegionCountsChanged();
        }
    }

    /// <summary>Plain-language progress for the ROI editing surface.</summary>
    public string TimeRegionStatus
    {
        get => _timeRegionStatus;
        private set => SetProperty(ref _timeRegionStatus, value);
    }

    /// <summary>Where the last save wrote, until something changes again.</summary>
    private string _timeRegionSavedFolder = "";

    public string TimeRegionSavedFolder
    {
        get => _timeRegionSavedFolder;
        private set
        {
            if (!SetProperty(ref _timeRegionSavedFolder, value)) return;
            OnPropertyChanged(nameof(HasTimeRegionSavedFolder));
            OnPropertyChanged(nameof(CanResetTimeRegions));
            _openTimeRegionFolderCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>The save status line turns into a link when there is somewhere to open.</summary>
    public bool HasTimeRegionSavedFolder => _timeRegionSavedFolder.Length > 0;

    private RelayCommand? _openTimeRegionFolderCommand;

    /// <summary>Opens the folder the last save wrote to.</summary>
    public RelayCommand OpenTimeRegionFolderCommand => _openTimeRegionFolderCommand ??= new RelayCommand(
        OpenTimeRegionFolder, () => HasTimeRegionSavedFolder);

    private void OpenTimeRegionFolder()
    {
        if (!HasTimeRegionSavedFolder) return;

        // A failed launch is reported both on the surface and in the output log.
        if (!AnalysisItemExplorerLauncher.Launch(TimeRegionSavedFolder))
        {
            TimeRegionStatus = "Could not open the saved folder: " + TimeRegionSavedFolder;
            AppendOutput(TimeRegionStatus);
        }
    }

    /// <summary>Forgets the last save's folder once something changes.</summary>
    private void ClearTimeRegionSaveResult()
    {
        if (!HasTimeRegionSavedFolder) return;

        TimeRegionSavedFolder = "";
        // The idle hint is restored only while the editing mode is on.
        TimeRegionStatus = TimeRegionsMode ? TimeRegionIdleHint() : "";
    }

    public AsyncRelayCommand SaveTimeRegionsCommand => _saveTimeRegionsCommand ??= new AsyncRelayCommand(SaveTimeRegionsAsync);

    public RelayCommand ResetTimeRegionsCommand => _resetTimeRegionsCommand ??= new RelayCommand(ResetTimeRegions);

    public RelayCommand ClearTimeRegionWellCommand => _clearTimeRegionWellCommand ??= new RelayCommand(
        () => ClearTimeRegionWell(), () => CanClearTimeRegionWell);

    /// <summary>True while the selected well has an ROI that Clear Well would take.</summary>
    public bool CanClearTimeRegionWell
    {
        get
        {
            if (!TimeRegionsMode || _isSavingTimeRegions || _isFindingMasks || string.IsNullOrWhiteSpace(SelectedWell)) return false;

            foreach (TimeRegion region in _timeRegions)
                if (IsClearableInSelectedWell(region)) return true;
            return false;
        }
    }

    /// <summary>
    /// Switches a preview tile back to the field, out of the Segmentation preview.
    /// </summary>
    /// <remarks>
    /// ROIs are drawn over a raw field, not over the segmentation preview.
    /// </remarks>
    internal bool ShowFieldTilesForTimeRegions()
    {
        // Returns whether the preview was left, so callers can tell if the tiles were rebuilt.
        if (!_segmentationPreviewActive) return false;

        UpdateTiles();
        AppendOutput("Time Regions: left the Segmentation preview so the ROIs are visible on the field.");
        return true;
    }

    /// <summary>
    /// True when an ROI is on the well on screen and still stands to be cleared.
    /// </summary>
    private bool IsClearableInSelectedWell(TimeRegion region) =>
        !_timeRegionsPendingDelete.Contains(region) && !_timeRegionsReplaced.Contains(region)
        && string.Equals(region.WellLabel, SelectedWell, StringComparison.OrdinalIgnoreCase);

    /// <summary>Takes the selected well's ROIs off the table, and says how many went.</summary>
    /// <remarks>
    /// The ROIs on every other well stay where they are. A saved ROI is only marked for
    /// deletion, which Measure &amp; Save carries out and Reset undoes.
    /// </remarks>
    public int ClearTimeRegionWell()
    {
        ClearTimeRegionSaveResult();
        // The save result is cleared first, so even a call that clears nothing drops the stale
        // folder link.
        if (!CanClearTimeRegionWell) return 0;

        ShowFieldTilesForTimeRegions();
        var cleared = 0;
        // Walked backwards so RemoveAt does not shift the indexes still to be visited.
        for (int i = _timeRegions.Count - 1; i >= 0; i--)
        {
            TimeRegion region = _timeRegions[i];
            if (!IsClearableInSelectedWell(region)) continue;

            // An ROI that was loaded or saved keeps its saved outline and is only marked, so Reset
            // can restore it; an unsaved one has nothing on disk and is removed outright.
            if (_savedTimeRegionOutlines.ContainsKey(region)) _timeRegionsPendingDelete.Add(region);
            else
            {
                _timeRegions.RemoveAt(i);
                // Gives the drawn id back so numbering for new ROIs does not leave gaps for ROIs
                // that were never saved.
                ReleaseUnsavedTimeRegionId(region);
            }
            cleared++;
        }

        _timeRegionDrag = null;
        TimeRegionStatus = $"Cleared {cleared:N0} ROI(s) from {SelectedWell}. Find Masks or draw new ones; saved ROIs are deleted on Measure & Save, and Reset brings them back.";
        AppendOutput("Time Regions: " + TimeRegionStatus);
        RaiseTimeRegionCountsChanged();
        RefreshTimeRegionOverlays();
        return cleared;
    }

    public TimeRegionState StateOf(TimeRegion region)
    {
        if (_timeRegionsPendingDelete.Contains(region)) return TimeRegionState.PendingDelete;
        // Saved only when both the exact outline and the name and class match what was loaded or
        // last saved; any edit, even back to a nearby point, reads as unsaved.
        if (_savedTimeRegionOutlines.TryGetValue(region, out List<TimeRegionPoint>? outline) && SameOutline(outline, region.Vertices)
            && _savedTimeRegionLabels.TryGetValue(region, out (string Name, string Class) labels)
            && labels.Name == region.Name && labels.Class == region.Class) return TimeRegionState.Saved;
        return TimeRegionState.Unsaved;
    }

    /// <summary>Exact, point-by-point equality.</summary>
    private static bool SameOutline(List<TimeRegionPoint> a, List<TimeRegionPoint> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    private TimeRegionShape SelectedTimeRegionShape => _selectedTimeRegionShapeName switch
    {
        TimeRegionTriangle => TimeRegionShape.Triangle,
        TimeRegionNGon => TimeRegionShape.Polygon,
        TimeRegionCircle => TimeRegionShape.Circle,
        TimeRegionEllipse => TimeRegionShape.Ellipse,
        TimeRegionLine => TimeRegionShape.Line,
        _ => TimeRegionShape.Rectangle
    };

    private string TimeRegionIdleHint()
    {
        if (!HasTimeRegions) return "Click a field or the PictureBox to draw an ROI, then drag its corners.";
        return $"{TimeRegionCount} ROI(s). Green = saved, yellow = not saved yet, red = deleted on Measure & Save.";
    }

    private void EnsureSavedTimeRegionsLoaded()
    {
        // Loading runs at most once per view model; the flag is set before the read so a failure
        // is not retried on every entry into the mode.
        if (_savedTimeRegionsLoaded || Folder == null) return;

        _savedTimeRegionsLoaded = true;
        try
        {
            if (!TimeRegionExport.TryLoadLatest(Folder, out var regions, out string folder)) return;
            ApplySavedDriftOptions(TimeRegionExport.ReadDriftOptions(Path.Combine(folder, "ROI_Metadata.json")));
            _savedTimeRegionCollarPercent = TimeRegionExport.ReadCollarPercent(Path.Combine(folder, "ROI_Metadata.json"));
            // Set through the property so the label, counts and overlays refresh, after the saved
            // value is stored so the collar does not read as changed.
            TimeRegionCollarPercent = _savedTimeRegionCollarPercent;
            _savedTimeRegionSizeLimits = TimeRegionExport.ReadSizeLimits(Path.Combine(folder, "ROI_Metadata.json"));
            ApplyTimeRegionSizeLimits(_savedTimeRegionSizeLimits);
            _timeRegionClasses = TimeRegionExport.ReadClasses(Path.Combine(folder, "ROI_Metadata.json"));
            // A separate copy, so edits to the working class list are seen as differences from the
            // saved one.
            _savedTimeRegionClasses = new List<string>(_timeRegionClasses);
            foreach (TimeRegion region in regions)
            {
                _timeRegions.Add(region);
                _savedTimeRegionOutlines[region] = new List<TimeRegionPoint>(region.Vertices);
                _savedTimeRegionLabels[region] = (region.Name, region.Class);
                // New ids continue after the highest loaded id, so a drawn ROI never reuses a
                // saved one's id.
                _nextTimeRegionId = Math.Max(_nextTimeRegionId, region.Id + 1);
            }
            if (regions.Count > 0)
            {
                TimeRegionStatus = $"Loaded {regions.Count} saved ROI(s) from {Path.GetFileName(folder)}.";
                AppendOutput("Time Regions: " + TimeRegionStatus);
            }
            RaiseTimeRegionCountsChanged();
        }
        catch (Exception ex)
        {
            TimeRegionStatus = "Could not load saved Time Regions: " + ex.Message;
            AppendOutput(TimeRegionStatus);
        }
    }

    /// <summary>Pointer down on a field.</summary>
    /// <returns>True when the tile took the press.</returns>
    public bool HandleTimeRegionTilePressed(RaftTilePreview tile, double x, double y, double width, double height, bool rightClick)
    {
        if (!TimeRegionsMode) return false;
        // A press outside the field is refused so the tile can pan as usual.
        if (!TryTileToField(tile, x, y, width, height, out TimeRegionPoint point, out double fullPerScreen, clampToImage: false)) return false;

        return BeginTimeRegionGesture(tile, point, fullPerScreen, rightClick, fromTile: true);
    }

    /// <summary>Pointer moved over a field while a gesture is open.</summary>
    /// <returns>True when a gesture is open, so the tile passes the move along.</returns>
    public bool HandleTimeRegionTileMoved(RaftTilePreview tile, double x, double y, double width, double height)
    {
        if (_timeRegionDrag == null) return false;

        // Outside points are accepted during a drag so a shape can be dragged to the field's edge;
        // a point that still cannot be mapped skips the update but the gesture stays open.
        if (TryTileToField(tile, x, y, width, height, out TimeRegionPoint point, out _, clampToImage: true)) ContinueTimeRegionGesture(point);
        return true;
    }

    /// <summary>Pointer up over a field while a gesture is open.</summary>
    public bool HandleTimeRegionTileReleased(RaftTilePreview tile, double x, double y, double width, double height)
    {
        if (_timeRegionDrag == null) return false;

        if (TryTileToField(tile, x, y, width, height, out TimeRegionPoint point, out _, clampToImage: true)) ContinueTimeRegionGesture(point);
        // The gesture always ends on release, even when the last point could not be mapped.
        EndTimeRegionGesture();
        return true;
    }

    /// <summary>A plain statement about what a click on a field would do, for the surface to show while its tool is on.</summary>
    public string? TimeRegionTileHint(RaftTilePreview tile, double x, double y, double width, double height)
    {
        if (!TimeRegionsMode || _timeRegionDrag != null || _isSavingTimeRegions) return null;
        if (!TryTileToField(tile, x, y, width, height, out TimeRegionPoint point, out double fullPerScreen, clampToImage: false)) return null;

        return TimeRegionHintAt(tile.SourceImage!, point, fullPerScreen);
    }

    /// <summary>Pointer down on the zoom surface.</summary>
    public bool HandleTimeRegionZoomPressed(double x, double y, double width, double height, bool rightClick)
    {
        if (!TimeRegionsMode) return false;
        if (!TryZoomToField(x, y, width, height, out RaftTilePreview tile, out TimeRegionPoint point, out double fullPerScreen)) return false;

        return BeginTimeRegionGesture(tile, point, fullPerScreen, rightClick, fromTile: false);
    }

    /// <summary>Pointer moved over the zoom surface while a gesture is open.</summary>
    public bool HandleTimeRegionZoomMoved(double x, double y, double width, double height)
    {
        if (_timeRegionDrag == null) return false;

        if (TryZoomToField(x, y, width, height, out _, out TimeRegionPoint point, out _)) ContinueTimeRegionGesture(point);
        return true;
    }

    /// <summary>Pointer up over the zoom surface while a gesture is open.</summary>
    public bool HandleTimeRegionZoomReleased(double x, double y, double width, double height)
    {
        if (_timeRegionDrag == null) return false;

        if (TryZoomToField(x, y, width, height, out _, out TimeRegionPoint point, out _)) ContinueTimeRegionGesture(point);
        EndTimeRegionGesture();
        return true;
    }

    public string? TimeRegionZoomHint(double x, double y, double width, double height)
    {
        if (!TimeRegionsMode || _timeRegionDrag != null || _isSavingTimeRegions) return null;
        if (!TryZoomToField(x, y, width, height, out RaftTilePreview tile, out TimeRegionPoint point, out double fullPerScreen)) return null;

        return TimeRegionHintAt(tile.SourceImage!, point, fullPerScreen);
    }

    /// <summary>What the action at that spot is: adding, reshaping, moving, or keeping.</summary>
    private string TimeRegionHintAt(XDCE_Image image, TimeRegionPoint point, double fullPerScreen)
    {
        TimeRegion? region = FindTimeRegionAt(image.WellLabel, image.FOV, point, fullPerScreen, out int vertexIndex);

        if (region == null) return TimeRegionCreateHint;
        if (_timeRegionsPendingDelete.Contains(region)) return TimeRegionKeepHint;
        if (vertexIndex < 0) return TimeRegionMoveHint;

        return region.Shape switch
        {
            TimeRegionShape.Circle => "Drag to Resize",
            TimeRegionShape.Ellipse => vertexIndex == 0 ? "Drag to Stretch Width"
                : vertexIndex == 1 ? "Drag to Stretch Height" : "Drag to Resize",
            TimeRegionShape.Line => "Drag to Move This End",
            _ => TimeRegionReshapeHint
        };
    }

    /// <summary>The size screen-pixel tests are judged against: the spacing of the ROI's handles in full pixels.</summary>
    private static double SmallestEdge(TimeRegion region) =>
        TimeRegionGeometry.HandleSpacing(region.Shape, region.Vertices);

    /// <summary>
    /// Finds the ROI and handle under a point, if any.
    /// </summary>
    /// <remarks>
    /// The pick radius is measured in screen pixels and converted to full pixels, so it is
    /// the same for the hand at every zoom.
    /// </remarks>
    private TimeRegion? FindTimeRegionAt(string well, int fov, TimeRegionPoint point, double fullPerScreen, out int vertexIndex)
    {
        vertexIndex = -1;
        // Seven screen pixels, scaled into full pixels so the reach under the pointer is the same
        // at every zoom.
        double pickRadius = 7d * fullPerScreen;
        TimeRegion? best = null;
        // Distances are compared squared to avoid a square root; with 1.5 full pixels per screen
        // pixel the radius is 10.5 full pixels and this starts at 110.25.
        double bestDistance = pickRadius * pickRadius;

        // The nearest handle within the pick radius wins, top-most first on a tie.
        for (int i = _timeRegions.Count - 1; i >= 0; i--)
        {
            TimeRegion region = _timeRegions[i];
            if (!IsOnField(region, well, fov) || _timeRegionsPendingDelete.Contains(region)
                || SmallestEdge(region) / Math.Max(1e-9, fullPerScreen) < TimeRegionHandleMinimumScreenGap) continue;

            List<TimeRegionPoint> handles = TimeRegionGeometry.Handles(region.Shape, region.Vertices);
            for (int v = 0; v < handles.Count; v++)
            {
                double dx = handles[v].X - point.X, dy = handles[v].Y - point.Y;
                double d = dx * dx + dy * dy;
                // A strictly nearer handle always wins. The equality branch lets the first hit
                // land exactly on the pick radius, and because regions are walked from the end of
                // the list, a later equal distance never displaces the top-most one.
                if (d < bestDistance || (best == null && d <= bestDistance)) { best = region; bestDistance = d; vertexIndex = v; }
            }
        }

        if (best != null) return best;

        // Interior containment still responds top-most first: it means the ROI really
        // is under the hand, so a press inside it is never nothing.
        for (int i = _timeRegions.Count - 1; i >= 0; i--)
        {
            TimeRegion region = _timeRegions[i];
            // Pending-delete regions are skipped by the handle pass but kept here, so a press
            // inside one is found and the hint offers to keep it. Replaced regions are skipped in
            // both passes.
            if (_timeRegionsReplaced.Contains(region) || !IsOnField(region, well, fov)
                || !TimeRegionGeometry.Contains(region.Shape, region.Vertices, point.X, point.Y, pickRadius)) continue;

            return region;
        }

        return null;
    }

    /// <summary>
    /// Starts creating, reshaping, or moving an ROI, or deletes one.
    /// </summary>
    private bool BeginTimeRegionGesture(RaftTilePreview tile, TimeRegionPoint point, double fullPerScreen, bool rightClick, bool fromTile)
    {
        XDCE_Image image = tile.SourceImage!;
        TimeRegion? region = FindTimeRegionAt(image.WellLabel, image.FOV, point, fullPerScreen, out int vertexIndex);

        if (region != null)
        {
            if (rightClick)
            {
                DeleteOrMarkTimeRegion(region);
                // False because no gesture is open after a delete, so the tile does not pass later
                // moves along.
                return false;
            }

            // An ROI marked for deletion cannot be dragged; only a right-click, which unmarks or
            // deletes, acts on it.
            if (_timeRegionsPendingDelete.Contains(region)) return false;

            _timeRegionDrag = new TimeRegionDrag
            {
                Kind = vertexIndex >= 0 ? TimeRegionDragKind.Vertex : TimeRegionDragKind.Move,
                Region = region,
                Tile = tile,
                VertexIndex = vertexIndex,
                Start = point,
                Original = new List<TimeRegionPoint>(region.Vertices),
                FullPerScreen = fullPerScreen
            };
            TimeRegionStatus = vertexIndex >= 0 ? "Moving a corner of " + region.DisplayName + "." : "Moving " + region.DisplayName + ".";
            RefreshTimeRegionOverlays();
            return true;
        }

        // A right-click on empty field draws nothing.
        if (rightClick) return false;

        // Start a new ROI. For a field press, put the preview box here now, so the area around the
        // ROI being drawn is already on screen while the hand is moving.
        if (fromTile) CenterPictureBoxOn(tile, point);

        (int width, int height) = FieldPixelSize(tile);
        TimeRegion dragRegion = new()
        {
            Id = NextDrawnTimeRegionId(),
            Shape = SelectedTimeRegionShape,
            WellLabel = image.WellLabel,
            Fov = image.FOV,
            ImageWidth = width,
            ImageHeight = height
        };
        // Filled after the region exists because the default outline reads the region's shape and
        // field size.
        dragRegion.Vertices = DefaultTimeRegionOutline(dragRegion, tile, point);
        _timeRegionDrag = new TimeRegionDrag
        {
            Kind = TimeRegionDragKind.Create,
            Region = dragRegion,
            Tile = tile,
            Start = point,
            FullPerScreen = fullPerScreen
        };
        TimeRegionStatus = "Release to place it, or drag to size it.";
        RefreshTimeRegionOverlays();
        return true;
    }

    /// <summary>
    /// Applies one pointer movement to an open ROI gesture.
    /// </summary>
    /// <remarks>
    /// Movements under four screen pixels from the start are ignored until the gesture has moved,
    /// so a plain click does not reshape anything.
    /// </remarks>
    private void ContinueTimeRegionGesture(TimeRegionPoint point)
    {
        TimeRegionDrag? drag = _timeRegionDrag;
        if (drag == null) return;

        double fulledX = (point.X - drag.Start.X) / Math.Max(1e-9, drag.FullPerScreen);
        double fulledY = (point.Y - drag.Start.Y) / Math.Max(1e-9, drag.FullPerScreen);
        // The offset is divided back into screen pixels, so 16 is four screen pixels squared: at 2
        // full pixels per screen pixel, a move of 6 full pixels is 3 screen pixels and is still
        // ignored. Once Moved is set the threshold no longer applies, so small later moves track
        // exactly.
        if (!drag.Moved && fulledX * fulledX + fulledY * fulledY < 16d) return;

        drag.Moved = true;
        TimeRegion region = drag.Region;
        switch (drag.Kind)
        {
            case TimeRegionDragKind.Create:
                double width = Math.Abs(point.X - drag.Start.X), height = Math.Abs(point.Y - drag.Start.Y);
                // The minimum is held in screen pixels and converted to full pixels, so a
                // deliberate drag means the same size at every zoom.
                double minimum = MinimumTimeRegionScreenSize(region) * drag.FullPerScreen;

                // Too small to mean anything: hold the ROI at its default outline.
                if (width < minimum && height < minimum)
                    region.Vertices = DefaultTimeRegionOutline(region, drag.Tile, drag.Start);
                else
                    region.Vertices = region.Shape == TimeRegionShape.Line
                        ? new List<TimeRegionPoint> { drag.Start, point }
                        : TimeRegionGeometry.CreateShape(region.Shape, TimeRegionSides,
                            Math.Min(drag.Start.X, point.X), Math.Min(drag.Start.Y, point.Y), width, height);
                break;
            case TimeRegionDragKind.Vertex:
                TimeRegionGeometry.MoveHandle(region.Shape, region.Vertices, drag.VertexIndex, point);
                break;
            case TimeRegionDragKind.Move:
                double moveX = point.X - drag.Start.X, moveY = point.Y - drag.Start.Y;
                // Moves start from the copy taken at press time, not the current vertices, so each
                // step applies the total offset once instead of compounding.
                for (int i = 0; i < drag.Original.Count; i++)
                    region.Vertices[i] = new TimeRegionPoint(drag.Original[i].X + moveX, drag.Original[i].Y + moveY);
                break;
        }

        RefreshTimeRegionOverlays();
    }
    #endregion
}
