/*
 * Exposes the bindable state of the raft-calibration view model and turns property writes into
 * view refreshes. Most setters store through SetProperty and run follow-up work such as
 * UpdateTiles, RefreshZoomOverlay or LoadSelectedWell only when the value really changed. Several
 * computed properties, such as OperationUpdateText, ShowSpotLegend and CalibrationPanelVisible,
 * have no field of their own, so the setters that feed them must raise their names as well. Mode
 * flags guard one another: SpotGridMode and SpotPixelMode switch back off when their data cannot
 * load, and CalibrationMode and SeeCalibrationMode clear each other. It also builds the outline
 * and handle draw commands for an annotation region and keeps the annotation scope list in display
 * order.
 */
using Avalonia.Media.Imaging;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels;
public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Appends draw commands for one annotation region on a tile and adds nothing when the region
    /// is invalid. The outline is computed in image-buffer pixels. Handle positions come from
    /// DefiningPoints in field-pixel units (FieldPixelSize) and are rescaled to buffer pixels
    /// before drawing. When zoom is true, every point goes through Project so the shapes line up
    /// with the zoom preview instead of the tile.
    /// </summary>
    private void AddAnnotationRegionCommands(
        List<DrawCommand> commands,
        ImageCheckRegion region,
        double cx,
        double cy,
        RaftTilePreview tile,
        bool zoom,
        ColorRgba color,
        bool drawOutline,
        bool drawHandles)
    {
        // Leaves points unchanged for the tile view. For the zoom view it maps them with the
        // current zoom source origin and ZoomScale, so each call reads that zoom state as it is at
        // the time of the call.
        Point2f Project(double x, double y)
        {
            var point = new Point2f((float)x, (float)y);
            return zoom ? ProjectZoomPoint(point, _zoomSourceLeft, _zoomSourceTop, (float)ZoomScale) : point;
        }

        if (!region.IsValid)
        {
            return;
        }

        var imageBuffer = tile.ImageBuffer;
        if (drawOutline)
        {
            var points = region.Outline(cx, cy, imageBuffer.Width, imageBuffer.Height);
            // Holds one more slot than the outline has points, so the last slot can repeat the
            // first point and close the shape.
            var polyline = new Point2f[points.Count + 1];
            for (var pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                polyline[pointIndex] = Project(points[pointIndex].X, points[pointIndex].Y);
            }

            polyline[^1] = polyline[0];
            commands.Add(new DrawPolyline(polyline, color, 2f, LineStyle.Solid) { IsAnnotation = true });
        }

        if (!drawHandles)
        {
            return;
        }

        // Handles live at the defining points and are skipped when too dense to grab at this zoom.
        var (tileWidth, tileHeight) = FieldPixelSize(tile);
        // Uses field-pixel size, not buffer size, so the handle coordinates below must be rescaled
        // per axis by buffer width over tileWidth and buffer height over tileHeight.
        var dataDefining = region.DefiningPoints(cx, cy, tileWidth, tileHeight);
        // Screen pixels per buffer pixel. In zoom this is ZoomScale. Otherwise it is the smaller
        // of the width and height ratios of display surface to buffer, and a non-positive surface
        // size counts as a ratio of one for that axis.
        var screenScale = zoom
            ? ZoomScale
            : Math.Min(
                (tile.ImageSurfaceWidth > 0 ? tile.ImageSurfaceWidth : imageBuffer.Width) / imageBuffer.Width,
                (tile.ImageSurfaceHeight > 0 ? tile.ImageSurfaceHeight : imageBuffer.Height) / imageBuffer.Height);
        // Turns the spacing between handles from field pixels into screen pixels. For example, a
        // spacing of 40 on a field 2000 pixels wide, with a 1000-wide buffer and a screen scale of
        // 0.5, gives 40 × 1000 / 2000 × 0.5 = 10. No handles are drawn when the result is below
        // TimeRegionHandleMinimumScreenGap.
        var handleGapScreen = TimeRegionGeometry.HandleSpacing(region.GeometryShape, dataDefining)
            * imageBuffer.Width / tileWidth * screenScale;
        if (handleGapScreen < TimeRegionHandleMinimumScreenGap)
        {
            return;
        }

        var handles = TimeRegionGeometry.Handles(region.GeometryShape, dataDefining);
        foreach (var handle in handles)
        {
            // Rescales each handle from field pixels to buffer pixels, one axis at a time, and
            // then projects it the same way as the outline.
            var imageX = handle.X * imageBuffer.Width / tileWidth;
            var imageY = handle.Y * imageBuffer.Height / tileHeight;
            commands.Add(new DrawDot(
                Project(imageX, imageY),
                4f,
                color,
                ColorRgba.Black,
                1f));
        }
    }

    /// <summary>
    /// Returns the palette entry when index falls inside DefaultClassColorPalette. Otherwise it
    /// derives an HSL colour from the class name's hash, and a null name hashes to 0. .NET string
    /// hash codes are not stable across process runs, so a fallback colour only stays the same
    /// within one run.
    /// </summary>
    public static string GenerateClassColor(int index, string className)
    {
        if (index >= 0 && index < DefaultClassColorPalette.Length)
            return DefaultClassColorPalette[index];

        // Fallback: hash-based color
        var hash = className?.GetHashCode() ?? 0;
        // Ensure positive
        var absHash = hash < 0 ? -(hash + 1) : hash;
        // absHash maps negative hashes with -(hash + 1), so int.MinValue becomes int.MaxValue
        // instead of overflowing. The hue starts in 0–279, and values from 80 up are shifted by
        // 60, which leaves the ranges 0–79 and 140–339. For example, absHash 100 gives hue 160,
        // and absHash 50 keeps 50.
        var hueDeg = absHash % 280;
        if (hueDeg >= 80) hueDeg += 60; // skip the 80-140 range
        // Bits 8–15 of the hash spread saturation over 0.7–0.9, and bits 16–23 spread lightness
        // over 0.55–0.70.
        var saturation = 0.7 + ((absHash >> 8) & 0xFF) / 255.0 * 0.2;
        var lightness = 0.55 + ((absHash >> 16) & 0xFF) / 255.0 * 0.15;
        return RaftCalHelpers.HslToHexRgb(hueDeg, saturation, lightness);
    }

    // Parameterless constructor for the Avalonia XAML designer; it has no plate folder.
    public RaftCalibrationViewModel() : this(null, new FiveAvalonia.Services.BackendServices(null), null, true, null) { }

    public event Action<AnnotationCheckViewModel>? OpenAnnotationCheckRequested;
    public event EventHandler<FormLoadingProgressEventArgs>? FormLoadingProgressChanged;
    public event EventHandler? FormLoadingCompleted;
    /// <summary>
    /// Null when the view model comes from the parameterless designer constructor. PlateId and
    /// FolderPath then fall back to "No plate" and an empty string.
    /// </summary>
    public INCELL_Folder? Folder { get; }
    public ObservableCollection<string> Wells { get; }
    public ObservableCollection<MetadataWellFilterOption> MetadataConditions { get; }
    public ObservableCollection<WavelengthRow> Wavelengths { get; }
    public ObservableCollection<RaftTilePreview> Tiles { get; }
    public ObservableCollection<string> AnnotationChoices { get; }
    public ObservableCollection<ImageCheckScope> AnnotationScopeChoices { get; }
    public string Title => $"Inspect and Adjust Plate - {PlateId}";
    public string PlateId => Folder?.PlateID ?? "No plate";
    public string FolderPath => Folder?.FullPath ?? "";
    /// <summary>
    /// Loads scan metadata on first read through EnsureScanMetadataLoaded and summarises it for
    /// SelectedWell. It returns an empty string when there is no layout. HasScanMetadata reads this
    /// property, so reading that flag can also trigger the load.
    /// </summary>
    public string ScanMetadataSummary
    {
        get
        {
            EnsureScanMetadataLoaded();
            return _scanLayout?.ToDisplaySummary(SelectedWell) ?? "";
        }
    }
    public bool HasScanMetadata => !string.IsNullOrEmpty(ScanMetadataSummary);
    /// <summary>
    /// Needs more than one option. A single option offers nothing to pick between.
    /// </summary>
    public bool HasMetadataConditions => MetadataConditions.Count > 1;

    public MetadataWellFilterOption SelectedMetadataCondition
    {
        get => _selectedMetadataCondition;
        set
        {
            if (SetProperty(ref _selectedMetadataCondition, value))
            {
                ApplyMetadataWellFilter();
            }
        }
    }

    /// <summary>
    /// Runs its follow-up steps in order: it notifies the summary and its flag, loads the new well,
    /// and then raises the time-region well change. Nothing runs when the same well is assigned
    /// again.
    /// </summary>
    public string SelectedWell
    {
        get => _selectedWell;
        set
        {
            if (SetProperty(ref _selectedWell, value))
            {
                OnPropertyChanged(nameof(ScanMetadataSummary));
                OnPropertyChanged(nameof(HasScanMetadata));
                LoadSelectedWell();
                RaiseClearTimeRegionWellChanged();
            }
        }
    }

    /// <summary>
    /// Negative values are stored as 0, and the tiles and position label refresh only when the
    /// clamped value differs from the current one.
    /// </summary>
    public int CurrentFov
    {
        get => _currentFov;
        set
        {
            if (SetProperty(ref _currentFov, Math.Max(0, value)))
            {
                UpdateTiles();
                OnPropertyChanged(nameof(TimePointPositionLabel));
            }
        }
    }

    /// <summary>
    /// Clamps to 1 through MaxTimePoint, or to exactly 1 when MaxTimePoint is below 1. For example,
    /// 20 with MaxTimePoint 12 stores 12, and any value with MaxTimePoint 0 stores 1.
    /// </summary>
    public int TimePoint
    {
        get => _timePoint;
        set
        {
            var next = Math.Clamp(value, 1, Math.Max(1, MaxTimePoint));
            // Any direct set supersedes a pending slider scrub: clear the timer too so a
            // pending scrub cannot fire afterwards and move the view back.
            _pendingTimePointScrub = null;
            _timePointScrubTimer?.Stop();
            if (SetProperty(ref _timePoint, next))
            {
                ClearTimeRegionSaveResult();
                UpdateTiles();
            }
            // Raised even when the value did not change, for example when the clamp gives back the
            // current time point, so the position display still refreshes.
            RaiseTimePointPositionChanged();
        }
    }

    /// <summary>
    /// Like Column, this clamps at 0 and rebuilds the tiles only on a real change.
    /// </summary>
    public int Row
    {
        get => _row;
        set
        {
            if (SetProperty(ref _row, Math.Max(0, value)))
            {
                UpdateTiles();
            }
        }
    }

    public int Column
    {
        get => _column;
        set
        {
            if (SetProperty(ref _column, Math.Max(0, value)))
            {
                UpdateTiles();
            }
        }
    }

    /// <summary>
    /// Stores at least 1. Navigation uses the other coordinate as currently stored, and it is
    /// skipped while _suppressWellPositionNavigation is set, which lets the fields change without
    /// moving to another well.
    /// </summary>
    public int WellRow
    {
        get => _wellRow;
        set
        {
            var normalized = Math.Max(1, value);
            if (SetProperty(ref _wellRow, normalized) && !_suppressWellPositionNavigation)
            {
                NavigateToWellPosition(normalized, WellColumn);
            }
        }
    }

    public int WellColumn
    {
        get => _wellColumn;
        set
        {
            var normalized = Math.Max(1, value);
            if (SetProperty(ref _wellColumn, normalized) && !_suppressWellPositionNavigation)
            {
                NavigateToWellPosition(WellRow, normalized);
            }
        }
    }

    public int MaxTimePoint { get; private set; }
    /// <summary>
    /// Needs at least two available time points; a single time point does not count as a series.
    /// </summary>
    public bool HasTimeSeries => _availableTimePoints.Count > 1;
    public bool IsSlideShowRunning
    {
        get => _isSlideShowRunning;
        private set => SetProperty(ref _isSlideShowRunning, value);
    }

    public string SlideShowLabel => IsSlideShowRunning ? "■ Stop" : "▶ Play";

    /// <summary>
    /// OperationUpdateText falls back to Status, so a change here must also notify that computed
    /// text.
    /// </summary>
    public string Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(OperationUpdateText));
            }
        }
    }

    public string OperationOutputText
    {
        get => _operationOutputText;
        set
        {
            if (SetProperty(ref _operationOutputText, value))
            {
                OnPropertyChanged(nameof(OperationUpdateText));
            }
        }
    }

    /// <summary>
    /// Raises HasProgressLine and OperationUpdateText, because both read this backing field
    /// directly.
    /// </summary>
    public string OperationProgressLine
    {
        get => _operationProgressLine;
        private set
        {
            if (SetProperty(ref _operationProgressLine, value))
            {
                OnPropertyChanged(nameof(HasProgressLine));
                OnPropertyChanged(nameof(OperationUpdateText));
            }
        }
    }

    public bool HasProgressLine => !string.IsNullOrWhiteSpace(_operationProgressLine);

    public double OperationProgressValue
    {
        get => _operationProgressValue;
        // Stored clamped to 0–100, so a value of 150 is stored as 100.
        private set => SetProperty(ref _operationProgressValue, Math.Clamp(value, 0, 100));
    }

    public bool OperationProgressVisible
    {
        get => _operationProgressVisible;
        private set => SetProperty(ref _operationProgressVisible, value);
    }

    public bool ShowLoadingSplash
    {
        get => _showLoadingSplash;
        private set => SetProperty(ref _showLoadingSplash, value);
    }

    public string LoadingSplashMessage
    {
        get => _loadingSplashMessage;
        private set => SetProperty(ref _loadingSplashMessage, value ?? "");
    }

    /// <summary>
    /// Picks the first non-blank text in priority order: the progress line, then the output text,
    /// then the status, and finally ServiceStatus. The chosen text is trimmed, so a blank progress
    /// line with output " Done " shows "Done".
    /// </summary>
    public string OperationUpdateText =>
        !string.IsNullOrWhiteSpace(_operationProgressLine)
            ? _operationProgressLine.Trim()
            : !string.IsNullOrWhiteSpace(_operationOutputText)
                ? _operationOutputText.Trim()
                : string.IsNullOrWhiteSpace(_status)
                    ? ServiceStatus
                    : _status.Trim();

    public WriteableBitmap? ZoomPreviewImage
    {
        get => _zoomPreviewImage;
        private set => SetProperty(ref _zoomPreviewImage, value);
    }

    public string ZoomLabel
    {
        get => _zoomLabel;
        private set => SetProperty(ref _zoomLabel, value);
    }

    public string ZoomPixelInfo
    {
        get => _zoomPixelInfo;
        private set => SetProperty(ref _zoomPixelInfo, value);
    }

    public string ZoomLockStatus
    {
        get => _zoomLockStatus;
        private set
        {
            if (SetProperty(ref _zoomLockStatus, value))
            {
                OnPropertyChanged(nameof(HasZoomLockStatus));
            }
        }
    }

    public bool HasZoomLockStatus => !string.IsNullOrWhiteSpace(_zoomLockStatus);

    public bool HasLockedZoomAnchor => IsViewLockEnabled && _zoomPinnedAnchor.HasValue;

    /// <summary>
    /// True only with a locked zoom anchor and at least two tiles that are synthetic previews with
    /// an image buffer. The loop returns as soon as it finds the second such tile.
    /// </summary>
    public bool CanCycleLockedPreview
    {
        get
        {
            if (!HasLockedZoomAnchor)
            {
                return false;
            }

            var count = 0;
            for (var index = 0; index < Tiles.Count; index++)
            {
                var tile = Tiles[index];
                if (!tile.IsSyntheticPreview || tile.ImageBuffer == null)
                {
                    continue;
                }

                count++;
                if (count > 1)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The flag is an integer read with Volatile.Read, so each read sees the latest written value
    /// instead of a cached one.
    /// </summary>
    public bool IsClipboardCopyInProgress => Volatile.Read(ref _clipboardCopyInProgress) != 0;
    public bool CanCopyLockedView => HasLockedZoomAnchor && !IsClipboardCopyInProgress;

    public bool IsLockedZoomCopyReady
    {
        get => _isLockedZoomCopyReady;
        private set => SetProperty(ref _isLockedZoomCopyReady, value);
    }

    public bool IsLockedFovCopyReady
    {
        get => _isLockedFovCopyReady;
        private set => SetProperty(ref _isLockedFovCopyReady, value);
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Turning the lock on refreshes the lock status.
    /// Turning it off drops the pinned anchor and stops any hover candidate, which also makes
    /// HasLockedZoomAnchor false.
    /// </summary>
    public bool IsViewLockEnabled
    {
        get => _isViewLockEnabled;
        set
        {
            if (!SetProperty(ref _isViewLockEnabled, value))
            {
                return;
            }

            if (value)
            {
                UpdateZoomLockStatus();
            }
            else
            {
                SetZoomPinnedAnchor(null);
                StopZoomHoverCandidate();
            }
        }
    }

    public bool HasZoomPreview
    {
        get => _hasZoomPreview;
        private set => SetProperty(ref _hasZoomPreview, value);
    }

    public bool IsFullscreen
    {
        get => _isFullscreen;
        private set => SetProperty(ref _isFullscreen, value);
    }

    public bool IsWindowFullscreen
    {
        get => _isWindowFullscreen;
        set
        {
            if (SetProperty(ref _isWindowFullscreen, value))
            {
                RefreshFullscreenTile();
            }
        }
    }

    /// <summary>
    /// On a real change, applies field rotation and refreshes the time-region, annotation-preview
    /// and held-frames overlays for the new tile, which may be null.
    /// </summary>
    public RaftTilePreview? FullscreenTile
    {
        get => _fullscreenTile;
        private set
        {
            if (SetProperty(ref _fullscreenTile, value))
            {
                ApplyFieldRotation(value);
                RefreshTileTimeRegionCommands(value);
                RefreshAnnotationShapePreview(value);
                RefreshTileHeldFramesNote(value);
            }
        }
    }

    /// <summary>
    /// A square side equal to the smaller available dimension, never below TileImageSize.
    /// </summary>
    public double FullscreenImageSurfaceSize
    {
        get
        {
            var (availableWidth, availableHeight) = GetFullscreenSurfaceBounds();
            return Math.Max(TileImageSize, Math.Min(availableWidth, availableHeight));
        }
    }

    /// <summary>
    /// Subtracts both side rails and 20 from the window width, and subtracts 31 from the height, or
    /// 35 in window fullscreen. For example, a 1600 × 900 window with rails of 200 and 300 gives
    /// 1080 × 869, and the surface size above is then 869.
    /// </summary>
    private (double Width, double Height) GetFullscreenSurfaceBounds()
    {
        var availableWidth = Math.Max(TileImageSize, WindowWidth - LeftRailWidth - RightRailWidth - 20);
        var chromeHeight = 31 + (IsWindowFullscreen ? 4 : 0);
        var availableHeight = Math.Max(TileImageSize, WindowHeight - chromeHeight);
        return (availableWidth, availableHeight);
    }

    /// <summary>
    /// The SetProperty result is ignored, so the time-region and annotation-preview refreshes run
    /// on every assignment, even when the same list is assigned again.
    /// </summary>
    public IReadOnlyList<DrawCommand> ZoomDrawCommands
    {
        get => _zoomDrawCommands;
        private set
        {
            SetProperty(ref _zoomDrawCommands, value);
            RefreshZoomTimeRegionCommands();
            RefreshAnnotationShapePreview();
        }
    }

    public double ZoomImageWidth => ZoomPreviewWidth;
    public double ZoomImageHeight => ZoomPreviewHeight;
    public double ZoomScale => _zoomScale;
    // Effective magnification shown to the user: the configured default magnification
    // times the current mouse-wheel scale, rounded to one decimal.
    public double ZoomMagnification => Math.Round(ZoomDefaultMagnification * ZoomScale, 1, MidpointRounding.AwayFromZero);
    /// <summary>
    /// For example, a default magnification of 10 and a scale of 1.25 give 12.5 and the label
    /// "12.5x".
    /// </summary>
    public string ZoomScaleLabel => $"{ZoomMagnification:0.0}x";
    /// <summary>
    /// A scale within 0.001 of 1 counts as the default. IsZoomAdjusted uses the same tolerance, so
    /// the two always agree.
    /// </summary>
    public string ZoomScaleText => Math.Abs(ZoomScale - 1.0) < 0.001 ? $"Default {ZoomDefaultMagnification:0.0}x" : $"Zoom {ZoomScaleLabel}";
    public double ZoomDefaultMagnification => _zoomDefaultMagnification;
    public bool IsZoomAdjusted => Math.Abs(ZoomScale - 1.0) >= 0.001;

    /// <summary>
    /// Pushes the new setting to every tile and to the fullscreen tile, then rebuilds the zoom
    /// overlay. Nothing happens when the value is unchanged.
    /// </summary>
    public bool ZoomShowSynthetic
    {
        get => _zoomShowSynthetic;
        set
        {
            if (SetProperty(ref _zoomShowSynthetic, value))
            {
                for (var index = 0; index < Tiles.Count; index++)
                {
                    Tiles[index].ShowSynthetic = value;
                }

                if (FullscreenTile != null)
                {
                    FullscreenTile.ShowSynthetic = value;
                }

                RefreshZoomOverlay();
            }
        }
    }

    public bool ShowSpotAssignments
    {
        get => _showSpotAssignments;
        set
        {
            if (!SetProperty(ref _showSpotAssignments, value)) return;
            for (var index = 0; index < Tiles.Count; index++)
            {
                Tiles[index].ShowSpotAssignments = value;
            }

            if (FullscreenTile != null)
            {
                FullscreenTile.ShowSpotAssignments = value;
            }

            RefreshZoomOverlay();
        }
    }

    public bool SpotAssignmentsAvailable
    {
        get => _spotAssignmentsAvailable;
        private set
        {
            if (SetProperty(ref _spotAssignmentsAvailable, value))
            {
                OnPropertyChanged(nameof(HasAdditionalZoomOverlayOptions));
            }
        }
    }

    /// <summary>
    /// When a segmentation preview is held, it is rebuilt from the stored result, title and source
    /// image so the labels change. Otherwise only the zoom overlay is refreshed.
    /// </summary>
    public bool ShowSpotLabels
    {
        get => _showSpotLabels;
        set
        {
            if (!SetProperty(ref _showSpotLabels, value)) return;

            OnPropertyChanged(nameof(ShowSpotLegend));
            if (_segmentationPreviewActive && _lastSegmentationPreviewResult != null)
            {
                ShowPreviewBuffers(_lastSegmentationPreviewResult, _lastSegmentationPreviewTitle, _lastSegmentationPreviewSourceImage);
            }
            else
            {
                RefreshZoomOverlay();
            }
        }
    }

    /// <summary>
    /// ShowSpotLegend and HasAdditionalZoomOverlayOptions both depend on this flag, so both are
    /// notified.
    /// </summary>
    public bool SpotPreviewLabelsAvailable
    {
        get => _spotPreviewLabelsAvailable;
        private set
        {
            if (!SetProperty(ref _spotPreviewLabelsAvailable, value)) return;

            OnPropertyChanged(nameof(ShowSpotLegend));
            OnPropertyChanged(nameof(HasAdditionalZoomOverlayOptions));
        }
    }

    public bool HasAdditionalZoomOverlayOptions => SpotPreviewLabelsAvailable || SpotAssignmentsAvailable;
    public bool ShowSpotLegend => SpotPreviewLabelsAvailable && ShowSpotLabels;

    // Per-type show/hide switches for the spot-segmentation preview markers.
    public bool ShowPrimarySpotMarkers
    {
        get => _showPrimarySpotMarkers;
        set { if (SetProperty(ref _showPrimarySpotMarkers, value)) RefreshSpotMarkerVisibility(); }
    }

    public bool ShowCollarSpotMarkers
    {
        get => _showCollarSpotMarkers;
        set { if (SetProperty(ref _showCollarSpotMarkers, value)) RefreshSpotMarkerVisibility(); }
    }

    public bool ShowDistalSpotMarkers
    {
        get => _showDistalSpotMarkers;
        set { if (SetProperty(ref _showDistalSpotMarkers, value)) RefreshSpotMarkerVisibility(); }
    }

    public bool ShowExtendedSpotMarkers
    {
        get => _showExtendedSpotMarkers;
        set { if (SetProperty(ref _showExtendedSpotMarkers, value)) RefreshSpotMarkerVisibility(); }
    }

    // Re-render the held spot-segmentation preview so the new type filters apply.
    private void RefreshSpotMarkerVisibility()
    {
        if (!_segmentationPreviewActive || _lastSegmentationPreviewResult == null)
        {
            RefreshZoomOverlay();
            return;
        }
        // Saves the selected preview text and the status before the rebuild and restores them
        // afterwards, so toggling a marker filter leaves both as they were.
        var selectedText = SelectedSpotPreviewText;
        var status = Status;
        ShowPreviewBuffers(_lastSegmentationPreviewResult, _lastSegmentationPreviewTitle, _lastSegmentationPreviewSourceImage);
        SelectedSpotPreviewText = selectedText;
        Status = status;
    }

    public string SpotPreviewPrimaryLabel
    {
        get => _spotPreviewPrimaryLabel;
        private set => SetProperty(ref _spotPreviewPrimaryLabel, value);
    }

    public string SelectedSpotPreviewText
    {
        get => _selectedSpotPreviewText;
        private set
        {
            if (SetProperty(ref _selectedSpotPreviewText, value))
            {
                OnPropertyChanged(nameof(HasSelectedSpotPreview));
            }
        }
    }

    public bool HasSelectedSpotPreview => !string.IsNullOrWhiteSpace(SelectedSpotPreviewText);

    /// <summary>
    /// Turning grid mode on refreshes the grid source only when a selected well resolves. Turning
    /// it off skips that step and just rebuilds the tiles and overlay.
    /// </summary>
    public bool GridMode
    {
        get => _gridMode;
        set
        {
            if (SetProperty(ref _gridMode, value))
            {
                // Turning grid mode on refreshes the grid source for the selected well.
                if (value && TryGetSelectedWell(out var selectedWell) && selectedWell != null)
                {
                    RefreshGridModeSource(selectedWell);
                }

                UpdateTiles();
                RefreshZoomOverlay();
            }
        }
    }

    /// <summary>
    /// A request the plate cannot support is reported through Status and the output and stored as
    /// false. For example, true on an incompatible plate leaves the flag false and does not rebuild
    /// the tiles when it was already false.
    /// </summary>
    public bool SquareMode
    {
        get => _squareMode;
        set
        {
            var effective = value && CanUseSquareMode;
            if (value && !effective)
            {
                Status = SquareModeTooltip;
                AppendOutput(Status);
            }
            if (SetProperty(ref _squareMode, effective))
            {
                UpdateTiles();
            }
        }
    }

    public bool CanUseSquareMode => TryGetSelectedWell(out var selectedWell) && selectedWell != null && IsSquareModeCompatible(selectedWell);

    public string SquareModeGridLabel => TryGetSelectedWell(out var selectedWell) && selectedWell != null
        ? $"{selectedWell.Row_Count}x{selectedWell.Col_Count}"
        : "No well";

    public string SquareModeLabel => CanUseSquareMode ? "Square" : $"Disabled (Plate {SquareModeGridLabel})";

    public string SquareModeTooltip => CanUseSquareMode
        ? "Show the square-mode movement grid for row/column navigation."
        : $"Square mode is disabled because this plate is {SquareModeGridLabel}; square mode requires a mostly filled rectangular FOV grid.";

    public bool ViewAnnotatedMode
    {
        get => _viewAnnotatedMode;
        set
        {
            if (SetProperty(ref _viewAnnotatedMode, value))
            {
                UpdateTiles();
                RefreshZoomOverlay();
            }
        }
    }

    /// <summary>
    /// The flag is set to true before loading. If loading fails it is set back to false, giving two
    /// change notifications and skipping the tile refresh. SpotPixelMode below follows the same
    /// pattern.
    /// </summary>
    public bool SpotGridMode
    {
        get => _spotGridMode;
        set
        {
            if (!SetProperty(ref _spotGridMode, value)) return;
            if (value)
            {
                if (!EnsureSpotGridLoaded())
                {
                    // Spot geometry not loadable: leave the flag off (binding snaps back).
                    SetProperty(ref _spotGridMode, false);
                    return;
                }
            }
            UpdateTiles();
            RefreshZoomOverlay();
        }
    }

    public bool SpotPixelMode
    {
        get => _spotPixelMode;
        set
        {
            if (!SetProperty(ref _spotPixelMode, value)) return;
            if (value)
            {
                if (!EnsureSpotPixelSourceLoaded())
                {
                    // Pixel source could not be loaded: leave off.
                    SetProperty(ref _spotPixelMode, false);
                    return;
                }
            }
            UpdateTiles();
            RefreshZoomOverlay();
        }
    }

    public bool ViewSchemaMode
    {
        get => _viewSchemaMode;
        set
        {
            if (SetProperty(ref _viewSchemaMode, value))
            {
                UpdateTiles();
            }
        }
    }

    public bool CopyMetadataOverlay
    {
        get => _copyMetadataOverlay;
        set => SetProperty(ref _copyMetadataOverlay, value);
    }

    // Read-only summary of the saved class schema: (class name, colour) per row.
    public IReadOnlyList<(string Name, string Colour)> ClassSchema => _classSchema;

    /// <summary>
    /// When SeeCalibrationMode is on, enabling this clears it and returns early. The
    /// SeeCalibrationMode setter then notifies CalibrationPanelVisible and rebuilds the tiles, so
    /// that work is not repeated here.
    /// </summary>
    public bool CalibrationMode
    {
        get => _calibrationMode;
        set
        {
            if (!SetProperty(ref _calibrationMode, value))
            {
                return;
            }

            if (value && SeeCalibrationMode)
            {
                // See Calibration and Calibration are deliberately mutually exclusive
                SeeCalibrationMode = false;
                return;
            }

            OnPropertyChanged(nameof(CalibrationPanelVisible));
            UpdateTiles();
        }
    }

    /// <summary>
    /// Without a completed calibration, a request to enable is changed to false and reported.
    /// Enabling clears CalibrationMode; that setter sees a false value and does not call back into
    /// this one.
    /// </summary>
    public bool SeeCalibrationMode
    {
        get => _seeCalibrationMode;
        set
        {
            if (value && !HasCompletedCalibration)
            {
                // A half-calibrated plate has no full grid to hit-test against - refuse
                // cleanly rather than binding a mode that can only produce empty results.
                Status = "See Calibration needs a completed (4-corner) calibration first.";
                AppendOutput(Status);
                value = false;
            }

            if (!SetProperty(ref _seeCalibrationMode, value))
            {
                return;
            }

            if (value)
            {
                CalibrationMode = false;
                Status = "See Calibration: click any tile to identify the raft at that point.";
                AppendOutput(Status);
            }

            OnPropertyChanged(nameof(SeeCalibrationLabel));
            OnPropertyChanged(nameof(CalibrationPanelVisible));
            UpdateTiles();
        }
    }

    // The raft panel shows for either mode.
    public bool CalibrationPanelVisible => CalibrationMode || SeeCalibrationMode;

    // Gates See Calibration, which needs a full 4-corner calibration to hit-test against.
    public bool HasCompletedCalibration => _session?.Calibration?.Calibrated == true;

    // Spot interrogation is meaningful once ANY calibration (partial or complete) exists,
    // falling back to the well's stored settings when the session has none.
    public bool HasCalibratedRafts
    {
        get
        {
            if (_session?.Calibration?.Calibrated == true)
            {
                return true;
            }

            var selectedWell = GetSelectedWellSilently();
            return selectedWell?.CalibrationRaftSettings?.Calibrated == true;
        }
    }

    /// <summary>
    /// Null is stored as an empty string, and text is upper-cased with the invariant culture, so
    /// "a1" is stored as "A1".
    /// </summary>
    public string RaftIdToSave
    {
        get => _raftIdToSave;
        set => SetProperty(ref _raftIdToSave, (value ?? "").ToUpperInvariant());
    }

    public string CustomAnnotationText
    {
        get => _customAnnotationText;
        set => SetProperty(ref _customAnnotationText, value ?? "");
    }

    /// <summary>
    /// The getter resolves the stored label against the current choices through
    /// ResolveAnnotationChoice, and the setter always notifies.
    /// </summary>
    public string SelectedAnnotationLabel
    {
        get => ResolveAnnotationChoice(_selectedAnnotationLabel);
        set => SetSelectedAnnotationLabel(value, forceNotify: true);
    }

    public ImageCheckScope SelectedAnnotationScope
    {
        get => _selectedAnnotationScope;
        // A scope not in the current choice list falls back to FOV.
        set => SetProperty(ref _selectedAnnotationScope, AnnotationScopeChoices.Contains(value) ? value : ImageCheckScope.FOV);
    }

    // The scope choice list, in display order: FOV, Well, Column, Row,
    // then Raft (when rafts are calibrated) and Cell (when a region run is active).
    private void RefreshAnnotationScopeChoices()
    {
        // Returns early while the choice collection is null.
        if (AnnotationScopeChoices is null)
        {
            return;
        }

        var order = new List<ImageCheckScope>
        {
            ImageCheckScope.FOV,
            ImageCheckScope.Well,
            ImageCheckScope.Column,
            ImageCheckScope.Row
        };
        if (HasCalibratedRafts)
        {
            order.Add(ImageCheckScope.Raft);
        }

        if (SegRegionsMode && SelectedSegRegionRun is not null)
        {
            order.Add(ImageCheckScope.Cell);
        }

        // Resets the selection to FOV first when the current scope is leaving the list, so the
        // selection never points at a removed entry.
        if (!order.Contains(_selectedAnnotationScope))
        {
            SelectedAnnotationScope = ImageCheckScope.FOV;
        }

        // In-place reorder: Add/Remove would reset the list and collapse the open ComboBox.
        for (var index = AnnotationScopeChoices.Count - 1; index >= 0; index--)
        {
            // Walks backwards so that each RemoveAt only shifts entries that have already been
            // checked.
            if (!order.Contains(AnnotationScopeChoices[index]))
            {
                AnnotationScopeChoices.RemoveAt(index);
            }
        }

        // Inserts missing scopes and moves present ones to their target index, which leaves the
        // collection in the same order as order. For example, with [FOV, Well, Column, Row, Cell]
        // and Raft newly allowed, Raft is inserted at index 4, before Cell.
        for (var index = 0; index < order.Count; index++)
        {
            var scope = order[index];
            var current = AnnotationScopeChoices.IndexOf(scope);
            if (current < 0)
            {
                AnnotationScopeChoices.Insert(index, scope);
            }
            else if (current != index)
            {
                AnnotationScopeChoices.Move(current, index);
            }
        }
    }
}
