/*
 * Lets the user draw, move and reshape region annotations (rectangle, ellipse, circle, polygon) on
 * field-of-view tiles and on the zoom view, and serialises a JSON context snapshot of the open
 * plate. A press reaches BeginAnnotationShape, which either grabs an existing region found by
 * FindAnnotationRegionAt or starts a fresh drag. Moves go through UpdateAnnotationShapeDrag. A
 * release reaches CompleteAnnotationShape, which turns the drag into an ImageCheckRegion via
 * AnnotationRegionFromDrag and either overwrites the grabbed point with an undo entry or adds a
 * new point. The single in-progress drag lives in _annotationShapeDrag, and every step ends in
 * RefreshAnnotationShapePreview, which rebuilds draw commands for the grid tiles, the fullscreen
 * tile, the drag's tile and the zoom view.
 */
using System.Collections.Concurrent;
using FIVE.ImageCheck;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using CommunityToolkit.HighPerformance;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FiveAvalonia.Services.LiveMcp;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA.Seg;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Builds a JSON snapshot for an in-process Live MCP client: the open plate,
    /// the displayed fields of view with their metadata, the current Find-Masks
    /// settings, and the current time-region review with its drift correction.
    /// </summary>
    public string BuildAiContext()
    {
        // Called before _timeRegions is read below, so the snapshot lists the regions as they
        // stand after that load step.
        EnsureSavedTimeRegionsLoaded();

        // Each displayed field of view with its metadata, once per image path.
        List<object> fovs = new();
        // Case-insensitive on Windows to match its file-system convention, so two paths differing
        // only in letter case count as one image there.
        HashSet<string> seen = new(System.OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        foreach (RaftTilePreview tile in Tiles)
        {
            XDCE_Image? image = tile.SourceImage;
            // Tiles without a source image are skipped, and HashSet.Add returns false for a path
            // already seen, so an image shown by several tiles yields a single entry.
            if (image is null || !seen.Add(image.FullPath))
                continue;
            // A sorted dictionary gives the metadata keys a stable order in the JSON from run to
            // run.
            SortedDictionary<string, string> metadata = new();
            if (image.KVPs is not null)
                foreach (KeyValuePair<string, object> kv in image.KVPs)
                    metadata[kv.Key] = Convert.ToString(
                        kv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            fovs.Add(new
            {
                Path = image.FullPath,
                Well = image.WellLabel,
                image.FOV,
                image.TimeSeriesOrder,
                Wavelength = image.wavelength + 1,
                Metadata = metadata
            });
        }

        // The current review: one element per time region not pending deletion.
        List<object> regions = new();
        foreach (TimeRegion region in _timeRegions)
        {
            // Regions queued for deletion are left out. The unsaved state is still reported
            // through HasUnsavedTimeRegions at the end of the packet.
            if (_timeRegionsPendingDelete.Contains(region))
                continue;
            List<double[]> vertices = new();
            foreach (TimeRegionPoint vertex in region.Vertices)
                vertices.Add(new[] { vertex.X, vertex.Y });
            regions.Add(new
            {
                region.Id,
                region.Name,
                Shape = region.Shape.ToString(),
                Well = region.WellLabel,
                region.Fov,
                region.ImageWidth,
                region.ImageHeight,
                Vertices = vertices,
                Outline = region.GeneratedOutline
            });
        }

        // Built once and its fields copied into the packet. Enum fields are converted with
        // ToString so the JSON shows names; System.Text.Json would otherwise write their numbers.
        TimeRegionDriftOptions drift = BuildTimeRegionDriftOptions();

        // An anonymous object serialises under its property names. When Folder is null, its
        // Protocol, Timestamp and Plate entries come out as null.
        var packet = new
        {
            Plate = LiveMcpAppRegistry.BuildSnapshot(this),
            Folder = new
            {
                Protocol = Folder?.AcquisitionProtocol,
                Timestamp = Folder?.AcquisitionTime,
                Plate = Folder?.XDCE.FilePath,
                Wells = Wells,
                TimePoints = _availableTimePoints,
                HasTimeSeries,
                Fovs = fovs,
                Note = "Plate summary and metadata for the displayed images; raw image pixels are not copied. FOV values use the plate metadata."
            },
            FindMasksSettings = Segmentation.CreateRunSettings(_cropSettings, BuildCurrentWvParams(false)),
            FindMasksScope = SelectedFindMasksScope,
            TimeRegions = new
            {
                Folder = FolderPath,
                Regions = regions,
                SizeLimits = ReadTimeRegionSizeLimits(),
                CollarPercent = new { TimeRegionCollarPercent },
                DriftCorrection = new
                {
                    drift.Enabled,
                    drift.EveryTimepoints,
                    Scope = drift.Scope.ToString(),
                    Model = drift.Model.ToString(),
                    drift.MatchDistancePixels,
                    drift.MaxObjectCorrectionPixels
                }
            },
            HasUnsavedTimeRegions
        };
        // Indented output keeps the snapshot readable by a person as well as by the client.
        return JsonSerializer.Serialize(packet, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Point is absent because it means plain point annotation; the other four choices switch
    /// region drawing on through SelectedAnnotationShape.
    /// </summary>
    public IReadOnlyList<ImageCheckShape> AnnotationShapeChoices { get; }
        = [ImageCheckShape.Rectangle, ImageCheckShape.Ellipse, ImageCheckShape.Circle, ImageCheckShape.Polygon];

    /// <summary>
    /// True only while an existing region is grabbed. Drawing a new region leaves Target null, so
    /// this stays false.
    /// </summary>
    public bool IsEditingAnnotationRegion => _annotationShapeDrag?.Target != null;

    /// <summary>
    /// The zoom view counts as editing only when the tile it shows (the rendered one, else the last
    /// hovered) is the same well and FOV as the drag's tile.
    /// </summary>
    public bool IsEditingZoomAnnotationRegion =>
        IsEditingAnnotationRegion && SameAnnotationField(_zoomRenderedTile ?? _lastHoveredTile, _annotationShapeDrag?.Tile);

    /// <summary>
    /// Region editing needs a region shape selected, the annotated view on, and none of the
    /// time-region or calibration modes active.
    /// </summary>
    private bool CanEditAnnotationRegions =>
        SelectedAnnotationShape != ImageCheckShape.Point
        && ViewAnnotatedMode && !TimeRegionsMode && !CalibrationMode && !SeeCalibrationMode;

    public ImageCheckShape SelectedAnnotationShape
    {
        get => _selectedAnnotationShape;
        set
        {
            // An out-of-range enum value, for example from a binding, is treated as Point rather
            // than stored.
            if (!Enum.IsDefined(value))
                value = ImageCheckShape.Point;
            // SetProperty returns false when the value is unchanged, so re-selecting the current
            // shape keeps any drag in progress.
            if (!SetProperty(ref _selectedAnnotationShape, value))
                return;
            // A running drag captured the old Shape and Sides when it began, so it is dropped
            // rather than finished with the wrong shape.
            CancelAnnotationShape();
            OnPropertyChanged(nameof(IsAnnotationPolygon));
            // Choosing a region shape switches on the annotated view, which
            // CanEditAnnotationRegions requires. Choosing Point leaves the view as it is.
            if (value != ImageCheckShape.Point)
                ViewAnnotatedMode = true;
            RefreshAnnotationShapePreview();
        }
    }

    public bool IsAnnotationPolygon => SelectedAnnotationShape == ImageCheckShape.Polygon;

    public int AnnotationPolygonSides
    {
        get => _annotationPolygonSides;
        // Stored clamped to the 3..64 range, for example 2 becomes 3 and 100 becomes 64.
        set => SetProperty(ref _annotationPolygonSides, Math.Clamp(value, 3, 64));
    }

    /// <summary>
    /// Rebuilt by RefreshAnnotationShapePreview on each change; the zoom view draws these over its
    /// image.
    /// </summary>
    public IReadOnlyList<DrawCommand> ZoomAnnotationShapeCommands
    {
        get => _zoomAnnotationShapeCommands;
        private set => SetProperty(ref _zoomAnnotationShapeCommands, value);
    }

    /// <summary>
    /// A left click first hit-tests existing regions and grabs one if found; a right click always
    /// starts a new region. Both paths return true, marking the press as handled.
    /// </summary>
    private bool BeginAnnotationShape(
        RaftTilePreview tile,
        XDCE_ImageGroup well,
        TimeRegionPoint point,
        double fullPerScreen,
        bool rightClick,
        bool fromTile = true)
    {
        if (!rightClick)
        {
            var existing = FindAnnotationRegionAt(tile, well, point, fullPerScreen, out int handle);
            if (existing is not null)
            {
                (int width, int height) = FieldPixelSize(tile);
                // Original holds the grabbed region's defining points in field pixels. Edited is
                // the copy that moves, and each move restarts from Original.
                List<TimeRegionPoint> original = existing.Region.DefiningPoints(
                    existing.PixelX_Fraction, existing.PixelY_Fraction, width, height);
                _annotationShapeDrag = new AnnotationShapeDrag
                {
                    Tile = tile, Well = well, Start = point, End = point,
                    Shape = existing.Region.Shape, Sides = existing.Region.Sides,
                    Target = existing, Handle = handle, FullPerScreen = fullPerScreen,
                    Original = original,
                    Edited = [..original]
                };
                OnPropertyChanged(nameof(IsEditingAnnotationRegion));
                // A handle index of 0 or more means a specific handle was hit and the drag
                // reshapes. Index -1 means the body was hit and the drag moves the region.
                ImageCheckStatus = handle >= 0
                    ? "Drag to reshape this annotation. Escape cancels."
                    : "Drag to move this annotation. Escape cancels.";
                RefreshAnnotationShapePreview();
                return true;
            }
        }

        // Only presses on a grid tile recentre the picture box; zoom presses pass fromTile false.
        if (fromTile)
            CenterPictureBoxOn(tile, point);
        // The template exists only to map the selected ImageCheckShape to its geometry shape.
        ImageCheckRegion template = new() { Shape = SelectedAnnotationShape };
        TimeRegionShape geometry = template.GeometryShape;
        // MinimumSize is MinimumRegionScreenSize scaled by fullPerScreen. DefaultBox is the box
        // used instead when the release comes without a real drag.
        _annotationShapeDrag = new AnnotationShapeDrag
        {
            Tile = tile,
            Well = well,
            Start = point,
            End = point,
            Shape = SelectedAnnotationShape,
            Sides = AnnotationPolygonSides,
            RightClick = rightClick,
            MinimumSize = MinimumRegionScreenSize(geometry, AnnotationPolygonSides) * fullPerScreen,
            DefaultBox = DefaultRegionBox(geometry, AnnotationPolygonSides, tile, point)
        };
        // The initializer sets neither Target nor Handle, so this drag is treated as a new region
        // from here to release.
        ImageCheckStatus = "Release to place it, or drag to size it. Escape cancels.";
        RefreshAnnotationShapePreview();
        return true;
    }

    private bool ContinueAnnotationShape(RaftTilePreview tile, double x, double y, double width, double height)
    {
        if (_annotationShapeDrag is null)
            return false;
        // When the position cannot be mapped to the field, End keeps its last value, but the
        // preview is still refreshed.
        if (TryTileToField(tile, x, y, width, height, out TimeRegionPoint point, out _, clampToImage: true))
            UpdateAnnotationShapeDrag(point);
        RefreshAnnotationShapePreview();
        return true;
    }

    private bool CompleteAnnotationShape()
    {
        AnnotationShapeDrag? drag = _annotationShapeDrag;
        if (drag is null)
            return false;
        // The drag is cleared first so the previews rebuilt next no longer show it as in progress.
        // Its tile is refreshed explicitly because the parameterless refresh reaches it only
        // through _annotationShapeDrag, which is now null.
        _annotationShapeDrag = null;
        OnPropertyChanged(nameof(IsEditingAnnotationRegion));
        RefreshAnnotationShapePreview(drag.Tile);
        RefreshAnnotationShapePreview();

        // If a mode was switched on, or another well was selected during the drag, the result is
        // discarded. The release still counts as handled.
        if (TimeRegionsMode || CalibrationMode || SeeCalibrationMode
            || !string.Equals(SelectedWell, drag.Well.NameAtLevel, StringComparison.OrdinalIgnoreCase))
            return true;

        (ImageCheckRegion region, double centerX, double centerY) = AnnotationRegionFromDrag(drag);
        // A region that fails IsValid is dropped without a status message.
        if (!region.IsValid)
            return true;

        XDCE_Image image = drag.Tile.SourceImage;
        FIVE.RaftCal.Primitives.ImageBuffer imageBuffer = drag.Tile.ImageBuffer;
        // Plate coordinates are taken at the region centre, given as fractions of the image.
        image.PlateCoordinates_FromFraction(centerX, centerY, out double plateX, out double plateY);

        if (drag.Target is { } target)
        {
            // A click on an existing region that never passed the jitter threshold leaves it
            // unchanged.
            if (!drag.Moved)
                return true;
            ImageCheck_PointList pointList = drag.Well.ImageCheck_PointsList;
            // The undo entry captures the region, fractions and plate coordinates before they are
            // overwritten below.
            PushImageCheckUndoAction(new RestoreImageCheckRegionUndoAction(
                drag.Well, pointList, target, target.Region,
                target.PixelX_Fraction, target.PixelY_Fraction, target.Plate_Xum, target.Plate_Yum));
            target.Region = region;
            target.PixelX_Fraction = (float)centerX;
            target.PixelY_Fraction = (float)centerY;
            target.Plate_Xum = plateX;
            target.Plate_Yum = plateY;
            pointList.Dirty_Saved = true;
            ImageCheckStatus = "Updated annotation region. Save to keep it; Undo restores its previous shape.";
            UpdateTiles();
            return true;
        }

        // Centre fractions become buffer pixels here, for example 0.25 × 2048 = 512.
        AddImageCheckPoint(
            drag.Tile, drag.Well, centerX * imageBuffer.Width, centerY * imageBuffer.Height,
            imageBuffer.Width, imageBuffer.Height, plateX, plateY, drag.RightClick, region);
        return true;
    }

    public bool CancelAnnotationShape()
    {
        if (_annotationShapeDrag is null)
            return false;
        // The tile is kept before the drag is cleared so that its preview can still be refreshed.
        RaftTilePreview tile = _annotationShapeDrag.Tile;
        _annotationShapeDrag = null;
        OnPropertyChanged(nameof(IsEditingAnnotationRegion));
        RefreshAnnotationShapePreview(tile);
        RefreshAnnotationShapePreview();
        ImageCheckStatus = "Region annotation cancelled.";
        return true;
    }

    public bool HandleAnnotationZoomPressed(
        double x,
        double y,
        double width,
        double height,
        bool rightClick)
    {
        // Returns false, meaning not handled, in Point mode, in time-region or calibration modes,
        // or when no well is selected.
        if (SelectedAnnotationShape == ImageCheckShape.Point || TimeRegionsMode
            || CalibrationMode || SeeCalibrationMode
            || !TryGetSelectedWell(out XDCE_ImageGroup? well) || well is null)
            return false;

        // Maps the zoom-view position to the tile it shows and a point in that tile's field, plus
        // field pixels per screen pixel.
        if (!TryZoomToField(x, y, width, height, out RaftTilePreview? tile,
                out TimeRegionPoint point, out double fullPerScreen))
            return false;

        // The tile out value is used non-null because TryZoomToField succeeded.
        return BeginAnnotationShape(tile!, well!, point, fullPerScreen, rightClick, fromTile: false);
    }

    public bool HandleAnnotationZoomMoved(double x, double y, double width, double height)
    {
        if (_annotationShapeDrag is null)
            return false;
        // Only the point is used; the drag keeps the tile it started on.
        if (TryZoomToField(x, y, width, height, out RaftTilePreview? tile,
                out TimeRegionPoint point, out _))
            UpdateAnnotationShapeDrag(point);
        RefreshAnnotationShapePreview();
        return true;
    }

    public bool HandleAnnotationZoomReleased(double x, double y, double width, double height)
    {
        // The release position is applied as a final move before completing. With no drag in
        // progress, nothing is completed and false is returned.
        if (!HandleAnnotationZoomMoved(x, y, width, height))
            return false;
        return CompleteAnnotationShape();
    }

    public string? AnnotationTileHint(
        RaftTilePreview? tile, double x, double y, double width, double height)
    {
        // Null means no hint: hints are shown only while region editing is allowed, no drag is
        // running, and the position maps into the field.
        if (!CanEditAnnotationRegions || _annotationShapeDrag is not null
            || !TryTileToField(tile, x, y, width, height,
                out TimeRegionPoint point, out double fullPerScreen, clampToImage: false))
            return null;
        return AnnotationHintAt(tile!, point, fullPerScreen);
    }

    public string? AnnotationZoomHint(double x, double y, double width, double height)
    {
        if (!CanEditAnnotationRegions || _annotationShapeDrag is not null
            || !TryZoomToField(x, y, width, height, out RaftTilePreview? tile,
                out TimeRegionPoint point, out double fullPerScreen))
            return null;
        return AnnotationHintAt(tile!, point, fullPerScreen);
    }

    private string? AnnotationHintAt(RaftTilePreview tile, TimeRegionPoint point, double fullPerScreen)
    {
        XDCE_ImageGroup? well = ResolveTileWell(tile);
        if (well is null)
            return null;
        ImageCheck_Point? region = FindAnnotationRegionAt(tile, well, point, fullPerScreen, out int handle);
        // Nothing under the pointer, so a press here would create a new region.
        if (region is null)
            return "Click to Create Annotation; Drag to Size";
        if (handle < 0)
            return "Drag to Move Annotation";
        // For an ellipse, handle 0 stretches the width, handle 1 the height, and any other handle
        // resizes. Every circle handle resizes. For any other shape, each handle is a vertex.
        return region.Region.Shape switch
        {
            ImageCheckShape.Ellipse => handle switch
            {
                0 => "Drag to Stretch Width",
                1 => "Drag to Stretch Height",
                _ => "Drag to Resize"
            },
            ImageCheckShape.Circle => "Drag to Resize",
            _ => "Drag to Move This Vertex"
        };
    }

    /// <summary>
    /// For a new region, the box spans Start to End and is centred at their midpoint. For example,
    /// Start (100,100) and End (60,140) give a 40×40 box centred at (80,120).
    /// </summary>
    private static (ImageCheckRegion Region, double CenterX, double CenterY) AnnotationRegionFromDrag(AnnotationShapeDrag drag)
    {
        // Editing an existing region rebuilds it from its edited vertices.
        if (drag.Target is not null)
            return AnnotationRegionFromVertices(drag);
        double rawX = drag.End.X - drag.Start.X;
        double rawY = drag.End.Y - drag.Start.Y;
        double x = Math.Abs(rawX);
        double y = Math.Abs(rawY);
        double centerX = drag.Start.X + rawX / 2;
        double centerY = drag.Start.Y + rawY / 2;
        // && binds tighter than ||, so the default box replaces the drag when both sides are under
        // MinimumSize or either side is zero. With a minimum of 20, a 10×30 drag is kept and a
        // 10×15 drag is replaced.
        if (x < drag.MinimumSize && y < drag.MinimumSize || x == 0 || y == 0)
        {
            x = y = drag.DefaultBox.SizeInField;
            centerX = drag.DefaultBox.Left + x / 2;
            centerY = drag.DefaultBox.Top + y / 2;
        }
        // A circle takes the smaller side, so 40×60 becomes 40×40 around the same centre.
        if (drag.Shape == ImageCheckShape.Circle)
            x = y = Math.Min(x, y);

        (int width, int height) = FieldPixelSize(drag.Tile);
        // Size and centre become fractions of the field pixel size. For example, 40 px on a
        // 2048-px-wide field is about 0.0195.
        return (new()
        {
            Shape = drag.Shape,
            Sides = drag.Sides,
            WidthFraction = x / width,
            HeightFraction = y / height
        }, centerX / width, centerY / height);
    }

    private void UpdateAnnotationShapeDrag(TimeRegionPoint point)
    {
        // Callers reach this only after checking that a drag exists.
        AnnotationShapeDrag drag = _annotationShapeDrag!;
        drag.End = point;
        if (drag.Target is null)
            return;  // a fresh drag; its current size comes from Start/End at build time

        double deltaX = point.X - drag.Start.X;
        double deltaY = point.Y - drag.Start.Y;
        // The threshold is 4 screen pixels expressed in field pixels, for example 8 when
        // fullPerScreen is 2. Squared distances are compared so no square root is needed.
        double dragThreshold = 4 * drag.FullPerScreen;
        if (!drag.Moved && (deltaX * deltaX + deltaY * deltaY) < dragThreshold * dragThreshold)
            return;  // ignore tiny jitter during stationary clicks
        drag.Moved = true;
        // Edited is rebuilt from Original on every move, so each move applies the total offset
        // from Start once and never stacks offsets.
        drag.Edited = [..drag.Original];
        TimeRegionShape geometry = drag.Target.Region.GeometryShape;
        // A grabbed handle reshapes through MoveHandle; only body grabs reach the shift below.
        if (drag.Handle >= 0)
        {
            TimeRegionGeometry.MoveHandle(geometry, drag.Edited, drag.Handle, point);
            return;
        }

        (int width, int height) = FieldPixelSize(drag.Tile);
        // The bounding box of the shape's outline sets how far the whole region may shift.
        List<TimeRegionPoint> outline = TimeRegionGeometry.Outline(geometry, drag.Original);
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (TimeRegionPoint outlinePoint in outline)
        {
            minX = Math.Min(minX, outlinePoint.X);
            minY = Math.Min(minY, outlinePoint.Y);
            maxX = Math.Max(maxX, outlinePoint.X);
            maxY = Math.Max(maxY, outlinePoint.Y);
        }

        // The shift keeps the outline between 0 and the field width. With minX 10, maxX 1990 and
        // width 2000, a deltaX of -50 becomes -10 and +50 becomes 10. Math.Max keeps the upper
        // bound at or above the lower one, which Math.Clamp requires or it throws.
        double shiftX = Math.Clamp(deltaX, -minX, Math.Max(-minX, width - maxX));
        double shiftY = Math.Clamp(deltaY, -minY, Math.Max(-minY, height - maxY));
        for (int i = 0; i < drag.Edited.Count; i++)
            drag.Edited[i] = new(drag.Original[i].X + shiftX, drag.Original[i].Y + shiftY);
    }

    private static (ImageCheckRegion Region, double CenterX, double CenterY) AnnotationRegionFromVertices(
        AnnotationShapeDrag drag)
    {
        // Uses the edited vertices as left by the last move.
        List<TimeRegionPoint> vertices = drag.Edited;
        TimeRegionShape geometry = drag.Target!.Region.GeometryShape;
        (int width, int height) = FieldPixelSize(drag.Tile);
        ImageCheckRegion region = new() { Shape = drag.Shape, Sides = drag.Sides };
        double centerX, centerY, radiusX, radiusY;
        // Polygonal shapes take their centre and radii from the vertices' bounding box and store
        // each vertex relative to that box. For x from 100 to 300, the centre is 200 and the
        // radius 100, so x = 300 becomes 1 and x = 100 becomes -1. Other shapes get their centre
        // and radii from TimeRegionGeometry.Radii.
        if (TimeRegionGeometry.IsPolygonal(geometry))
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (TimeRegionPoint point in vertices)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
            centerX = (minX + maxX) / 2;
            centerY = (minY + maxY) / 2;
            // The 1e-9 floor avoids dividing by zero when every vertex shares one x or one y.
            radiusX = Math.Max(1e-9, (maxX - minX) / 2);
            radiusY = Math.Max(1e-9, (maxY - minY) / 2);
            region.Vertices = new List<ImageCheckVertex>(vertices.Count);
            foreach (TimeRegionPoint point in vertices)
                region.Vertices.Add(new()
                {
                    X = (point.X - centerX) / radiusX,
                    Y = (point.Y - centerY) / radiusY
                });
        }
        else
        {
            (centerX, centerY, radiusX, radiusY) = TimeRegionGeometry.Radii(geometry, vertices);
        }
        // Width and height fractions are full diameters over the field size.
        region.WidthFraction = radiusX * 2 / width;
        region.HeightFraction = radiusY * 2 / height;
        return (region, centerX / width, centerY / height);
    }

    /// <summary>
    /// Searches in two passes, handles first and then region bodies. handleIndex stays -1 unless a
    /// handle is hit.
    /// </summary>
    private ImageCheck_Point? FindAnnotationRegionAt(
        RaftTilePreview tile, XDCE_ImageGroup well, TimeRegionPoint point, double fullPerScreen, out int handleIndex)
    {
        handleIndex = -1;
        if (!CanEditAnnotationRegions)
            return null;
        List<ImageCheck_Point>? points = well.ImageCheck_PointsList?.Points;
        if (points is null)
            return null;

        (int width, int height) = FieldPixelSize(tile);
        // Seven screen pixels, expressed in field pixels; the body test also uses it as its
        // tolerance.
        double handleRadius = 7 * fullPerScreen;
        double handleRadiusSquared = handleRadius * handleRadius;
        ImageCheck_Point? handleOwner = null;
        // Handles first, and of every region — the handle nearest the click wins, and across regions the
        // most recently added first, so two regions drawn close together don't hide each other's handles.
        for (int index = points.Count - 1; index >= 0; index--)
        {
            ImageCheck_Point candidate = points[index];
            // Skips points without a valid region and points on another FOV of the well.
            if (candidate.Region?.IsValid != true || candidate.FOV != tile.SourceImage.FOV)
                continue;
            List<TimeRegionPoint> defining = candidate.Region.DefiningPoints(
                candidate.PixelX_Fraction, candidate.PixelY_Fraction, width, height);
            // Dividing by fullPerScreen puts the handle spacing in screen pixels before it is
            // compared with the minimum gap.
            if (TimeRegionGeometry.HandleSpacing(candidate.Region.GeometryShape, defining) / fullPerScreen
                < TimeRegionHandleMinimumScreenGap)
                continue;  // no room for vertex editing; fall through to the whole-region hit test
            List<TimeRegionPoint> handles = TimeRegionGeometry.Handles(candidate.Region.GeometryShape, defining);
            for (int handle = 0; handle < handles.Count; handle++)
            {
                double deltaX = handles[handle].X - point.X;
                double deltaY = handles[handle].Y - point.Y;
                double distance = deltaX * deltaX + deltaY * deltaY;
                // A strictly nearer handle always wins. A handle exactly on the radius is taken
                // only while no owner exists, so on ties the region scanned first, the later in
                // the list, keeps the hit.
                if (distance < handleRadiusSquared || handleOwner is null && distance <= handleRadiusSquared)
                {
                    handleOwner = candidate;
                    // The search radius shrinks to the best distance so far, so later handles must
                    // be strictly nearer to win.
                    handleRadiusSquared = distance;
                    handleIndex = handle;
                }
            }
        }
        if (handleOwner is not null)
            return handleOwner;

        // The body pass also scans from the end, so the later region in the list wins where
        // regions overlap.
        for (int index = points.Count - 1; index >= 0; index--)
        {
            ImageCheck_Point candidate = points[index];
            if (candidate.Region?.IsValid != true || candidate.FOV != tile.SourceImage.FOV)
                continue;
            List<TimeRegionPoint> defining = candidate.Region.DefiningPoints(
                candidate.PixelX_Fraction, candidate.PixelY_Fraction, width, height);
            if (TimeRegionGeometry.Contains(candidate.Region.GeometryShape, defining, point.X, point.Y, handleRadius))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// The drag's tile is refreshed on its own because it need not be one of Tiles or the
    /// fullscreen tile.
    /// </summary>
    private void RefreshAnnotationShapePreview()
    {
        foreach (RaftTilePreview tile in Tiles)
            RefreshAnnotationShapePreview(tile);
        RefreshAnnotationShapePreview(FullscreenTile);
        RefreshAnnotationShapePreview(_annotationShapeDrag?.Tile);
        RaftTilePreview? zoomTile = _zoomRenderedTile ?? _lastHoveredTile;
        // Raised by hand because this property is computed from the zoom tile and the drag and has
        // no setter.
        OnPropertyChanged(nameof(IsEditingZoomAnnotationRegion));
        ZoomAnnotationShapeCommands = AnnotationShapePreviewFor(zoomTile, zoom: true);
    }

    private void RefreshAnnotationShapePreview(RaftTilePreview? tile)
    {
        if (tile is null)
            return;
        // The drag is used non-null here: the && short-circuits unless IsEditingAnnotationRegion
        // is true, and that requires a drag with a Target.
        tile.IsEditingAnnotationRegion = IsEditingAnnotationRegion && SameAnnotationField(tile, _annotationShapeDrag!.Tile);
        tile.AnnotationShapeCommands = AnnotationShapePreviewFor(tile);
    }

    /// <summary>
    /// Compares by FOV and well label (ignoring case), not by reference, so different tile objects
    /// showing the same field match.
    /// </summary>
    private static bool SameAnnotationField(RaftTilePreview? first, RaftTilePreview? second) =>
        first?.SourceImage is not null && second?.SourceImage is not null
        && first.SourceImage.FOV == second.SourceImage.FOV
        && string.Equals(first.SourceImage.WellLabel, second.SourceImage.WellLabel, StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<DrawCommand> AnnotationShapePreviewFor(RaftTilePreview? tile, bool zoom = false)
    {
        AnnotationShapeDrag? drag = _annotationShapeDrag;
        // Returns no commands when annotations are hidden, when editing is not allowed and no drag
        // is running, or when the tile lacks an image or buffer, or is a synthetic preview.
        if (!ViewAnnotatedMode
            || (!CanEditAnnotationRegions && drag is null)
            || tile?.SourceImage is null
            || tile.ImageBuffer is null
            || tile.IsSyntheticPreview)
            return [];

        List<DrawCommand> commands = new();
        bool dragInTile = drag is not null && SameAnnotationField(tile, drag.Tile);
        bool draggingTarget = dragInTile && drag!.Target is not null;
        ImageCheck_PointList? pointList = ResolveTileWell(tile)?.ImageCheck_PointsList;
        // Stored regions are drawn while editing is allowed, and also while a grabbed region of
        // this field is being dragged, even if editing has since become disallowed.
        if ((CanEditAnnotationRegions || draggingTarget) && pointList is not null)
        {
            Dictionary<string, ColorRgba> fallbackAnnotationColors = RaftDrawingService.BuildFallbackAnnotationColors(pointList);
            foreach (ImageCheck_Point point in pointList.Points)
            {
                if (point.Region?.IsValid != true || point.FOV != tile.SourceImage.FOV)
                    continue;
                ImageCheckRegion region = point.Region;
                double centerX = point.PixelX_Fraction;
                double centerY = point.PixelY_Fraction;
                ColorRgba color = RaftDrawingService.GetImageCheckPointColor(point, fallbackAnnotationColors);
                // The grabbed region is drawn in yellow from its in-progress geometry instead of
                // its stored shape.
                if (draggingTarget && point == drag!.Target)
                {
                    (region, centerX, centerY) = AnnotationRegionFromDrag(drag);
                    color = ColorRgba.Yellow;
                }
                AddAnnotationRegionCommands(
                    commands, region, centerX, centerY, tile, zoom, color,
                    draggingTarget, CanEditAnnotationRegions);
            }
        }
        // A new region being drawn is previewed in yellow.
        if (dragInTile && drag!.Target is null)
        {
            (ImageCheckRegion region, double centerX, double centerY) = AnnotationRegionFromDrag(drag);
            AddAnnotationRegionCommands(commands, region, centerX, centerY, tile, zoom, ColorRgba.Yellow, true, true);
        }
        return commands;
    }
}
