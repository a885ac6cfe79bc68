/*
 * Turns pointer input on raft-calibration tiles into edits: picking a detected spot in the zoom
 * preview, moving calibration points, and adding, relabelling, saving or clearing image-check
 * points. A pointer position is first rescaled from the control into image pixels or image
 * fractions. It is then converted to plate coordinates with PlateCoordinates_FromFraction, and
 * from there resolved to a raft or a Seg Region. A calibration move takes two calls in order:
 * TryBeginCalibrationDrag fills _activeCalibrationDrag, and HandleTilePointerReleased takes it
 * back out, then either commits the move or restores the snapshot it holds. Image-check point
 * lists live on each well and are created on first use. Additions, relabels and clears push undo
 * actions, and the annotation count cache is adjusted alongside them.
 */
using Avalonia.Media;
using Avalonia.Threading;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.Geometry;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA.Seg;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using OpenCvSharp;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Size = FIVE.Geometry.Size;
using Scalar = FIVE.Geometry.Scalar;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Maps a pointer position in the displayed zoom control back to source-image pixels, then asks
    /// TrySelectSpotPreview for the closest visible spot. It returns false without selecting
    /// anything when spot labels are hidden, the tile has no spot details, the control has no size,
    /// or the pointer lies outside it.
    /// </summary>
    public bool HandleZoomSpotPointer(double x, double y, double width, double height)
    {
        var tile = _zoomRenderedTile;
        if (!ShowSpotLabels ||
            tile?.SpotDetails is not { Count: > 0 } spots ||
            width <= 0 ||
            height <= 0 ||
            x < 0 || y < 0 || x >= width || y >= height)
        {
            return false;
        }

        // The control can be drawn at a different size from the preview bitmap, so the position is
        // first rescaled to preview pixels. Example: a 200 px wide control showing a 400 px
        // preview turns x=50 into localX=100.
        var scaleX = ZoomPreviewWidth / width;
        var scaleY = ZoomPreviewHeight / height;
        var localX = x * scaleX;
        var localY = y * scaleY;
        // Dividing by ZoomScale undoes the zoom and adding the source offset places the point in
        // the image. With ZoomScale 2 and _zoomSourceLeft 300, localX=100 gives imageX=350; the
        // 0.001 floor keeps a zero scale from dividing by zero.
        var imageX = _zoomSourceLeft + localX / Math.Max(0.001, ZoomScale);
        var imageY = _zoomSourceTop + localY / Math.Max(0.001, ZoomScale);
        // The hit radius is a fixed 14 preview pixels expressed in image pixels, so it shrinks as
        // the user zooms in: 7 image pixels at ZoomScale 2.
        var hitRadius = 14.0 / Math.Max(0.001, ZoomScale);
        return TrySelectSpotPreview(tile, imageX, imageY, hitRadius);
    }

    /// <summary>
    /// Selects the visible spot nearest the image point within hitRadius and writes its description
    /// into SelectedSpotPreviewText. Squared distances are compared against the squared radius, so
    /// no square root is taken. OrderBy is stable, so when two spots are equally close the one
    /// listed first wins.
    /// </summary>
    private bool TrySelectSpotPreview(RaftTilePreview tile, double imageX, double imageY, double hitRadius)
    {
        var nearest = tile.SpotDetails?
            .Where(IsSpotMarkerVisible)
            .Select(detail => new
            {
                Detail = detail,
                DistanceSquared = Math.Pow(detail.X - imageX, 2) + Math.Pow(detail.Y - imageY, 2)
            })
            .Where(candidate => candidate.DistanceSquared <= hitRadius * hitRadius)
            .OrderBy(candidate => candidate.DistanceSquared)
            .Select(candidate => candidate.Detail)
            .FirstOrDefault();

        // A click that hits no spot clears any earlier selection text instead of leaving it stale.
        if (nearest is null)
        {
            SelectedSpotPreviewText = "";
            return false;
        }

        // Primary uses the configurable SpotPreviewPrimaryLabel, while the other scopes have fixed
        // names; any value not listed is shown as "Unknown".
        var compartment = nearest.AssignedCompartment switch
        {
            SpotCompartmentScope.Primary => SpotPreviewPrimaryLabel,
            SpotCompartmentScope.Collar => "Collar",
            SpotCompartmentScope.Distal => "Distal",
            SpotCompartmentScope.Extended => "Extended",
            SpotCompartmentScope.Bounding => "Bounding",
            _ => "Unknown"
        };
        // A wavelength of zero or below counts as not recorded.
        var wavelength = nearest.Wavelength > 0 ? $"WV{nearest.Wavelength}" : "wavelength unknown";
        // A NaN mean intensity means no intensity was measured, so both intensity figures are left
        // out.
        var intensity = double.IsNaN(nearest.MeanIntensity)
            ? "intensity unavailable"
            : $"mean intensity={nearest.MeanIntensity:0.##}, total intensity={nearest.TotalIntensity:0.##}";
        var area = "";
        // A missing source image or parent gives pixel size 0, so the physical area is shown only
        // when both pixel sizes pass IsUsefulPixelSize. Example: 50 px² at 0.65 µm × 0.65 µm
        // prints "21.125 um²".
        var pixelWidth = tile.SourceImage?.Parent?.PixelWidth_in_um ?? 0;
        var pixelHeight = tile.SourceImage?.Parent?.PixelHeight_in_um ?? 0;
        if (IsUsefulPixelSize(pixelWidth) && IsUsefulPixelSize(pixelHeight))
        {
            area = $" ({nearest.AreaPixels * pixelWidth * pixelHeight:0.###} um²)";
        }

        // ObjectId is zero-based and printed one-based, so 0 shows as N1; a negative id means no
        // nucleus and adds nothing.
        var nucleusText = nearest.ObjectId >= 0 ? $" · nucleus=N{nearest.ObjectId + 1}" : "";
        SelectedSpotPreviewText =
            $"{nearest.Name} #{nearest.SpotIndex}/{nearest.TotalCount} · {wavelength} · {compartment}\n" +
            $"center=({nearest.X:0.##}, {nearest.Y:0.##}) px · area={nearest.AreaPixels:N0} px²{area}{nucleusText}\n" +
            intensity;
        Status = $"Selected {nearest.Name} spot #{nearest.SpotIndex} in {compartment}.";
        // The output log gets the two-line preview folded onto one line.
        AppendOutput(Status + " " + SelectedSpotPreviewText.Replace('\n', ' '));
        return true;
    }

    /// <summary>
    /// Handles a pointer release in a fixed order of priority. A time-region action comes first,
    /// then an annotation shape in progress, and only then a pending calibration drag. Each of the
    /// first two consumes the release on its own. Every path that ends a calibration drag returns
    /// true.
    /// </summary>
    public bool HandleTilePointerReleased(RaftTilePreview tile, double x, double y, double width, double height, bool shiftDown)
    {
        if (HandleTimeRegionTileReleased(tile, x, y, width, height))
        {
            return true;
        }

        if (ContinueAnnotationShape(tile, x, y, width, height))
        {
            return CompleteAnnotationShape();
        }

        if (tile?.IsSyntheticPreview == true)
        {
            return false;
        }

        var drag = _activeCalibrationDrag;
        if (drag is null)
        {
            return false;
        }
        // The drag state is cleared before any outcome, so a drag ends exactly once, whether it is
        // committed or restored.
        _activeCalibrationDrag = null;

        // Shift must be held at release to commit. A plain release returns the raft to the
        // position and return raft recorded when the drag began.
        if (!shiftDown)
        {
            RestoreCalibrationDrag(drag);
            Status = "Cancelled calibration-point move.";
            AppendOutput(Status);
            UpdateTiles();
            return true;
        }

        var buffer = tile?.ImageBuffer;
        if (tile?.SourceImage is null || buffer is null || width <= 0 || height <= 0)
        {
            RestoreCalibrationDrag(drag);
            Status = "Cancelled calibration-point move.";
            AppendOutput(Status);
            UpdateTiles();
            return true;
        }

        // The last two mapped outputs are used as image fractions: they are passed to
        // PlateCoordinates_FromFraction to get plate coordinates for the drop point.
        if (!TryGetSelectedWell(out var well) ||
            !TryMapTilePointToImage(buffer, x, y, width, height,
                out _, out _,
                out var rawX, out var rawY))
        {
            RestoreCalibrationDrag(drag);
            Status = "Could not resolve the calibration-point drop location.";
            AppendOutput(Status);
            UpdateTiles();
            return true;
        }

        tile.SourceImage.PlateCoordinates_FromFraction(rawX, rawY, out var fullX, out var fullY);
        CommitCalibrationDrag(well, drag, fullX, fullY);
        UpdateTiles();
        return true;
    }

    /// <summary>
    /// Starts a calibration-point drag only when the well has a calibration that reports
    /// Calibrated. It uses the well's own settings if set, otherwise the session calibration. It
    /// snapshots the raft's ID, X, Y and ReturnRaft into _activeCalibrationDrag so a cancelled or
    /// invalid drop can be reverted.
    /// </summary>
    private bool TryBeginCalibrationDrag(
        XDCE_ImageGroup well,
        RaftTilePreview tile,
        ImageBuffer buffer,
        double imageX,
        double imageY)
    {
        var calibration = well?.CalibrationRaftSettings ?? _session?.Calibration;
        if (well is null || tile?.SourceImage is null || buffer is null || calibration?.Calibrated != true)
        {
            return false;
        }

        // The grid rafts are refreshed before the hit test, so the lookup below uses the current
        // calibration state.
        RefreshCalibrationGridRafts(well, calibration);
        var raft = FindCalibrationDragTarget(calibration, tile.SourceImage, buffer, imageX, imageY);
        if (raft is null)
        {
            return false;
        }
        // Parent is set to the calibration in use, as CommitCalibrationDrag also does before it
        // reads ReturnRaft.
        raft.Parent = calibration;

        _activeCalibrationDrag = new CalibrationDragState(
            raft,
            raft.RaftID,
            raft.X,
            raft.Y,
            raft.ReturnRaft)
        {
            CurrentImageName = tile.SourceImage.FileName,
            CurrentX = raft.X,
            CurrentY = raft.Y
        };
        Status = $"Dragging {raft.RaftID}. Release with Shift held to move this calibration point.";
        AppendOutput(Status);
        // Only this tile is redrawn to show the active drag; the full UpdateTiles happens on
        // release.
        RefreshTileDrawCommands(tile);
        return true;
    }

    /// <summary>
    /// Returns the known raft, listed in the image's raft keys, whose projected centre is nearest
    /// the pointer in buffer pixels and under 18 px away. Rafts whose return raft has fewer than
    /// three corners have no usable centre and are skipped.
    /// </summary>
    private static KnownRaft? FindCalibrationDragTarget(
        CalibrationRafts calibration,
        XDCE_Image image,
        ImageBuffer buffer,
        double imageX,
        double imageY)
    {
        if (calibration is null ||
            image?.Rafts is null ||
            buffer is null ||
            image.Rafts.Count == 0)
        {
            return null;
        }

        const float selectionRadiusSquared = 18f * 18f;
        // Starting the best distance at the squared radius makes 18 px the cutoff. Example:
        // centres 10 px and 20 px away give 100 and 400 against 324, so only the first can win.
        double bestDistanceSquared = selectionRadiusSquared;
        KnownRaft? best = null;
        var bufferSize = new Size(buffer.Width, buffer.Height);
        foreach (var raft in calibration.KnownRaftsContained(image.Rafts.Keys))
        {
            raft.Parent = calibration;
            var returnRaft = raft.ReturnRaft;
            if (returnRaft?.RaftCorners is not { Count: >= 3 })
            {
                continue;
            }
            var center = RaftDrawingService.ProjectRaftCenter(bufferSize, image, returnRaft);
            var dx = center.X - imageX;
            var dy = center.Y - imageY;
            var d2 = dx * dx + dy * dy;
            if (d2 < bestDistanceSquared)
            {
                bestDistanceSquared = d2;
                best = raft;
            }
        }

        return best;
    }

    /// <summary>
    /// Commits a drop at plate coordinates fullX, fullY. The move is kept only if the raft at the
    /// new position still resolves to the ID it had when the drag began; otherwise it is reverted.
    /// A kept move marks the calibration dirty, stores it back on the well and in the session, and
    /// logs it.
    /// </summary>
    private void CommitCalibrationDrag(XDCE_ImageGroup well, CalibrationDragState drag, double fullX, double fullY)
    {
        var calibration = well?.CalibrationRaftSettings ?? _session?.Calibration;
        if (calibration is null)
        {
            RestoreCalibrationDrag(drag);
            Status = "Calibration-point move failed: no calibration is loaded.";
            AppendOutput(Status);
            return;
        }

        var raft = drag.Raft;
        raft.Parent = calibration;
        raft.X = fullX;
        raft.Y = fullY;
        // The cached return raft is cleared before being read again. Whatever that read returns
        // decides the outcome: null, or a different raft ID (compared case-insensitively), reverts
        // the move.
        raft.ReturnRaft = null;
        var resolved = raft.ReturnRaft;
        if (resolved is null || !string.Equals(resolved.RaftID, drag.RaftId, StringComparison.OrdinalIgnoreCase))
        {
            RestoreCalibrationDrag(drag);
            Status = $"Invalid move: position resolves to {resolved?.RaftID ?? "none"}, expected {drag.RaftId}. Reverted.";
            AppendOutput(Status);
            return;
        }

        calibration.Dirty = true;
        // CalCodeShift runs only after the move has been checked, so it never sees a position that
        // would be reverted.
        calibration.CalCodeShift();
        well.CalibrationRaftSettings = calibration;
        // Without a session, one is built from the well so the edited calibration is still stored;
        // the session is replaced with a copy carrying the new calibration, not edited in place.
        var session = _session ?? BuildSession(well, null);
        if (session is not null)
        {
            _session = session with { Calibration = calibration };
        }
        RefreshCalibrationAvailability();

        Status = $"Moved {drag.RaftId} to ({fullX:0.0}, {fullY:0.0}).";
        AppendOutput(Status);
        // Prepending puts the newest move first in the saved-calibration text.
        SavedCalibrationText = Status + "\r\n" + SavedCalibrationText;
    }

    /// <summary>
    /// Puts back the position and return raft captured when the drag began. It is used by every
    /// cancel, failure and invalid-move path.
    /// </summary>
    private static void RestoreCalibrationDrag(CalibrationDragState drag)
    {
        drag.Raft.X = drag.OldX;
        drag.Raft.Y = drag.OldY;
        drag.Raft.ReturnRaft = drag.OldReturnRaft;
    }

    /// <summary>
    /// Finds the raft under a plate point. A calibrated calibration is asked directly, and its
    /// answer is returned even if null, with no fallback. Only without calibration are the image's
    /// own raft regions searched, returning the first that contains the point.
    /// </summary>
    private ReturnRaft? ResolveRaftForImageCheck(
        XDCE_Image? image, double fullX, double fullY,
        XDCE_ImageGroup well)
    {
        var calibration = well.CalibrationRaftSettings ?? _session?.Calibration;
        if (calibration?.Calibrated == true)
        {
            return calibration.FindRaftID_RR(fullX, fullY);
        }
        if (image?.Rafts is { Count: > 0 })
        {
            foreach (var info in image.Rafts.Values)
            {
                if (info?.ContainsPoint(fullX, fullY) == true)
                {
                    return info.RR;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Adds an image-check point at a click, or relabels the nearest existing point. Relabelling
    /// happens when a schema annotation is selected and no region is given. x and y are positions
    /// in the control of the given width and height, while fullX and fullY are plate coordinates.
    /// Raft and Cell scopes refuse the click when nothing of that kind lies under it.
    /// </summary>
    private void AddImageCheckPoint(RaftTilePreview tile, XDCE_ImageGroup well, double x, double y, double width, double height, double fullX, double fullY, bool rightClick, ImageCheckRegion? region = null)
    {
        var pointList = well.ImageCheck_PointsList;
        if (pointList is null)
        {
            pointList = new ImageCheck_PointList { Name = FolderPath, Well = well.NameAtLevel };
            well.ImageCheck_PointsList = pointList;
        }
        var raft = ResolveRaftForImageCheck(tile.SourceImage, fullX, fullY, well);
        var scope = SelectedAnnotationScope;
        var objectId = string.Empty;
        // For Cell scope, TryResolveCellTarget replaces these with the Seg Region's centre and
        // object id.
        var plateX = fullX;
        var plateY = fullY;
        if (scope == ImageCheckScope.Raft && !ImageCheckScopeResolver.IsPhysicalRaftId(raft?.RaftID))
        {
            Status = "Raft scope requires a calibrated raft under the click.";
            AppendOutput(Status);
            return;
        }
        if (scope == ImageCheckScope.Cell &&
            !TryResolveCellTarget(tile.SourceImage, fullX, fullY, out objectId, out plateX, out plateY))
        {
            Status = "Cell scope requires a Seg Region under the click.";
            AppendOutput(Status);
            return;
        }
        // The button decides the default class: right-click is "Bad" in red, left-click is "Good"
        // in light green. A selected schema annotation overrides both, using its schema colour
        // with yellow as the fallback.
        var evt = new PointerEvent(
            rightClick ? PointerButton.Right : PointerButton.Left,
            new Point2f((float)x, (float)y),
            PointerModifiers.None);
        try
        {
            var hasAnnotation = HasSelectedSchemaAnnotation(out var selectedAnnotation);
            var annotationText = hasAnnotation ? selectedAnnotation : rightClick ? "Bad" : "Good";
            // The Annotation textbox is a plain string; only the
            // dropdown/Custom toggle adds it to the class schema. A raw
            // click annotation stays a loose note - recording never
            // auto-permanentizes a class (and the right-click "Bad"
            // default must not pre-seed the schema).
            var annotationIsNewClass = hasAnnotation && EnsureClassSchemaEntry(annotationText);
            var annotationColorHex = hasAnnotation ? FindClassColorHex(annotationText) : null;
            var annotationColor = hasAnnotation
                ? RaftCalHelpers.DrawingColorFromHex(annotationColorHex, Scalar.Yellow)
                : rightClick ? Scalar.Red : Scalar.LightGreen;
            // Changing the current dropdown/Custom value means "correct the
            // nearby annotation", not "stack a second class on one point".
            if (region == null && hasAnnotation && TryOverrideNearestImageCheckPoint(pointList, tile.SourceImage, x, y, width, height,
                    annotationText, annotationColor, scope, objectId, plateX, plateY,
                    out var previousAnnotation, out var changedPoint,
                    out var previousSnapshot))
            {
                // A nearest point that already matched class, colour, scope and target returns
                // true without a changed point, so no undo step is pushed for it.
                if (changedPoint is not null && previousSnapshot is not null)
                {
                    PushImageCheckUndoAction(new RestoreImageCheckAnnotationUndoAction(
                        well, pointList, changedPoint, previousSnapshot,
                        previousAnnotation, annotationText));
                }
                Status = $"Changed annotation {previousAnnotation} -> {annotationText}.";
                ImageCheckStatus = annotationIsNewClass
                    ? $"{pointList.Count} point(s). Added class '{annotationText}' and updated nearest point."
                    : $"{pointList.Count} point(s). Updated nearest point to {annotationText}.";
                // Annotation change may have been from the set; deltas keep
                // the live counts fresh at O(1).
                if (!string.Equals(previousAnnotation, annotationText, StringComparison.OrdinalIgnoreCase))
                {
                    ApplyAnnotationCountDeltas((previousAnnotation, -1), (annotationText, 1));
                }
                AppendOutput(Status);
                UpdateTiles();
                return;
            }

            // The control size is rounded to whole pixels. Custom text and colour are passed only
            // when a schema annotation is selected, leaving the button default to the drawing
            // service otherwise.
            var result = _drawing.AddImageCheckPoint(fullX, fullY,
                new Size((int)Math.Round(width), (int)Math.Round(height)),
                tile.SourceImage, raft, evt, mouseModifierIgnore: true, mouseModifierKey: '\0', pointList: pointList,
                customAnnotationText: hasAnnotation ? annotationText : null,
                customAnnotationColor: hasAnnotation ? annotationColor : null,
                annotationScope: scope);
            var markerText = annotationText;
            if (result.Point is not null)
            {
                // A Cell-scope point takes the object id and, when not tied to a region, the Seg
                // Region's plate centre instead of the raw click position.
                result.Point.Region = region;
                if (scope == ImageCheckScope.Cell)
                {
                    result.Point.ObjectID = objectId;
                    if (region == null)
                    {
                        result.Point.Plate_Xum = plateX;
                        result.Point.Plate_Yum = plateY;
                    }
                }
                PushImageCheckUndoAction(new RemoveImageCheckPointUndoAction(well, pointList, result.Point, annotationText));
            }
            BumpAnnotationCountCache(markerText, 1);
            Status = $"{markerText} image-check point added at {scope} scope. {result.Count} point(s).";
            ImageCheckStatus = annotationIsNewClass
                ? $"{result.Count} point(s). Added class '{markerText}' at FOV {tile.Fov}."
                : $"{result.Count} point(s). Last: {markerText} at FOV {tile.Fov}.";
            AppendOutput(Status);
            UpdateTiles();
        }
        catch (Exception ex)
        {
            Status = "Could not add image-check point: " + ex.Message;
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// Relabels the point nearest the click in this image's well and FOV. It returns true both when
    /// it changed a point and when the point already matched, and sets changedPoint only in the
    /// first case. It returns false when no point lies within the pick radius, or when the inputs,
    /// such as blank annotation text, rule it out.
    /// </summary>
    private static bool TryOverrideNearestImageCheckPoint(
        ImageCheck_PointList pointList, XDCE_Image image,
        double x, double y, double width, double height,
        string annotationText, Scalar annotationColor,
        ImageCheckScope annotationScope, string cellObjectId,
        double cellPlateX, double cellPlateY,
        out string previousAnnotation, out ImageCheck_Point? changedPoint,
        out ImageCheckAnnotationSnapshot? previousSnapshot)
    {
        previousAnnotation = "";
        changedPoint = null;
        previousSnapshot = null;
        if (pointList?.Points is null || image is null ||
            string.IsNullOrWhiteSpace(annotationText) ||
            width <= 0 || height <= 0)
        {
            return false;
        }
        const double AnnotationPickFraction = 0.08;
        const double AnnotationPickMin = 24.0;
        const double AnnotationPickMaxPx = 56.0;
        // The pick radius is 8% of the larger control side, clamped to 24–56 px. Example: 400×300
        // gives 32 px, 200×150 gives 16 and rises to 24, and 1000×800 gives 80 and falls to 56.
        var hitRadius = Math.Clamp(
            Math.Max(width, height) * AnnotationPickFraction,
            AnnotationPickMin, AnnotationPickMaxPx);
        var hitRadiusSquared = hitRadius * hitRadius;

        ImageCheck_Point? nearest = null;
        foreach (var point in pointList.FromDictionary(
            image.Well_Row, image.Well_Column, image.FOV, 1))
        {
            if (point is null)
            {
                continue;
            }
            // Candidates are already confined to this image's well and FOV.
            var pointX = point.PixelX_Fraction * width;
            var pointY = point.PixelY_Fraction * height;
            var dx = pointX - x;
            var dy = pointY - y;
            var distance = dx * dx + dy * dy;
            if (distance >= hitRadiusSquared)
            {
                continue;
            }
            // Narrowing the radius to each hit means later points must be strictly closer; on a
            // tie the point found first is kept.
            hitRadiusSquared = distance;
            nearest = point;
        }
        if (nearest is null)
        {
            return false;
        }
        nearest.Annotations ??= new List<ImageCheck_Annotation>();
        var first = nearest.Annotations.Count > 0 ? nearest.Annotations[0] : null;
        if (first is null)
        {
            previousAnnotation = "(unlabeled)";
        }
        else
        {
            previousSnapshot = ImageCheckAnnotationSnapshot.Capture(first);
            previousAnnotation = RaftCalHelpers.AnnotationClassValue(first);
        }
        // The new text is trimmed before comparison, and an empty annotation list never matches,
        // because it yields "(unlabeled)".
        var sameClass = string.Equals(
            previousAnnotation, annotationText.Trim(), StringComparison.OrdinalIgnoreCase);
        var sameColor = first is not null && AnnotationColorMatches(first, annotationColor);
        var sameScope = first is not null && first.Scope == annotationScope;
        // Target identity matters only for Cell scope: the object id and both plate coordinates
        // must match, the coordinates to within 0.001.
        var sameTarget = annotationScope != ImageCheckScope.Cell ||
            (string.Equals(nearest.ObjectID ?? "", cellObjectId, StringComparison.OrdinalIgnoreCase) &&
             Math.Abs(nearest.Plate_Xum - cellPlateX) < 0.001 &&
             Math.Abs(nearest.Plate_Yum - cellPlateY) < 0.001);
        if (sameClass && sameColor && sameScope && sameTarget)
        {
            return true;
        }
        if (first is null)
        {
            first = new ImageCheck_Annotation();
            nearest.Annotations.Add(first);
        }
        // The previous name, value and score are prepended to the note, so the newest change
        // appears first above any older history.
        var oldAnnotation = $"{first.Name}:{first.Value ?? ""} score={first.Score}".Trim();
        first.Name = "ManualOverride";
        first.Value = annotationText.Trim();
        first.Color = annotationColor;
        first.Scope = annotationScope;
        first.Score = 1.0f;
        first.Ignore = false;
        first.Note = string.IsNullOrWhiteSpace(first.Note)
            ? "Changed from " + oldAnnotation
            : "Changed from " + oldAnnotation + Environment.NewLine + first.Note;
        if (annotationScope == ImageCheckScope.Cell)
        {
            nearest.ObjectID = cellObjectId;
            nearest.Plate_Xum = cellPlateX;
            nearest.Plate_Yum = cellPlateY;
        }
        // The list is flagged Dirty_Saved only when a point was actually changed.
        pointList.Dirty_Saved = true;
        changedPoint = nearest;
        return true;
    }

    /// <summary>
    /// Finds the Seg Region overlay containing a plate point when Seg Regions mode is on. It
    /// returns the region's trimmed RaftID as the object id and its centre as plate coordinates.
    /// The first containing overlay wins, and a region with a non-finite centre counts as no match.
    /// </summary>
    private bool TryResolveCellTarget(XDCE_Image image, double fullX, double fullY, out string objectId, out double plateX, out double plateY)
    {
        objectId = string.Empty;
        plateX = fullX;
        plateY = fullY;
        if (!SegRegionsMode || !TryGetSegRegionOverlays(image, out var overlays))
        {
            return false;
        }
        var region = overlays.FirstOrDefault(candidate => candidate is not null && candidate.ContainsPoint(fullX, fullY));
        if (region is null || !double.IsFinite(region.FullX) || !double.IsFinite(region.FullY))
        {
            return false;
        }
        objectId = region.RaftID?.Trim() ?? string.Empty;
        plateX = region.FullX;
        plateY = region.FullY;
        return true;
    }

    /// <summary>
    /// Only red, green and blue are compared; any other channel of the Scalar is ignored.
    /// </summary>
    private static bool AnnotationColorMatches(ImageCheck_Annotation annotation, Scalar color)
    {
        var existing = annotation.Color;
        return existing.R == color.R && existing.G == color.G && existing.B == color.B;
    }

    /// <summary>
    /// X/Z shortcut on the hovered tile. Without markBad it removes every image-check point in that
    /// FOV. With markBad it covers the field with an 8×8 grid of right-click "Bad" points.
    /// </summary>
    public void AnnotateHoveredField(bool markBad)
    {
        var tile = _lastHoveredTile;
        if (tile?.SourceImage is null || tile.ImageBuffer is null)
        {
            Status = "Hover over an image before using X/Z field annotation.";
            AppendOutput(Status);
            return;
        }

        if (!TryGetSelectedWell(out var well))
        {
            return;
        }

        var pointList = GetOrCreateImageCheckPointList(well);
        var requestedImage = tile.SourceImage;
        if (!markBad)
        {
            pointList.RemovePoints(pointList.FromDictionary(requestedImage.Well_Row, requestedImage.Well_Column, requestedImage.FOV, 1));
            // Removal may lower the count of any class, so the whole cache is invalidated instead
            // of adjusted.
            InvalidateAnnotationCountCache(false);
            RefreshAnnotationChoicesFromLoadedAnnotations();
            Status = $"Reset image-check points for FOV {requestedImage.FOV}.";
            UpdateImageCheckStatus(well);
            AppendOutput(Status);
            UpdateTiles();
            return;
        }

        var count = 0;
        const double step = 0.125;
        // A step of 0.125 is exact in binary, so each loop runs exactly eight times and places
        // points at cell centres 0.0625, 0.1875, … 0.9375: 64 points per field.
        for (var xFraction = 0.0; xFraction < 1.0; xFraction += step)
        {
            for (var yFraction = 0.0; yFraction < 1.0; yFraction += step)
            {
                var fractionX = xFraction + step / 2.0;
                var fractionY = yFraction + step / 2.0;
                var rawX = fractionX * tile.ImageBuffer.Width;
                var rawY = fractionY * tile.ImageBuffer.Height;
                requestedImage.PlateCoordinates_FromFraction(fractionX, fractionY, out var fullX, out var fullY);
                var raft = ResolveRaftForImageCheck(requestedImage, fullX, fullY, well);
                var evt = new PointerEvent(
                    PointerButton.Right,
                    new Point2f((float)rawX, (float)rawY),
                    PointerModifiers.None);
                // No custom annotation is passed, so each point takes the right-click default;
                // this is why the cache is bumped under "Bad" by the full count.
                _drawing.AddImageCheckPoint(fullX, fullY,
                    new Size(tile.ImageBuffer.Width, tile.ImageBuffer.Height),
                    requestedImage, raft, evt, mouseModifierIgnore: true, mouseModifierKey: '\0', pointList: pointList);
                count++;
            }
        }

        BumpAnnotationCountCache("Bad", count);
        Status = $"Marked FOV {requestedImage.FOV} field bad with {count} image-check point(s).";
        UpdateImageCheckStatus(well);
        AppendOutput(Status);
        UpdateTiles();
    }

    private void UpdateImageCheckStatus(XDCE_ImageGroup well)
    {
        var count = well?.ImageCheck_PointsList?.Count ?? 0;
        ImageCheckStatus = count > 0
            ? $"{count} image-check point(s). Default: left-click adds Good, right-click adds Bad. Dropdown/Custom overrides nearest point."
            : "Default: left-click adds Good, right-click adds Bad. Dropdown/Custom overrides nearest point.";
    }

    /// <summary>
    /// Returns the well's point list, creating and attaching an empty one named for the current
    /// folder and well on first use.
    /// </summary>
    private ImageCheck_PointList GetOrCreateImageCheckPointList(XDCE_ImageGroup well)
    {
        var pointList = well.ImageCheck_PointsList;
        if (pointList is null)
        {
            pointList = new ImageCheck_PointList { Name = FolderPath, Well = well.NameAtLevel };
            well.ImageCheck_PointsList = pointList;
        }
        return pointList;
    }

    /// <summary>
    /// Saves the point lists of every well in the plate, not just the selected one. A failure is
    /// reported in Status only, and ImageCheckStatus keeps its previous text.
    /// </summary>
    private void SaveImageCheck()
    {
        if (Folder?.XDCE?.Wells is null)
        {
            Status = "No plate is loaded.";
            AppendOutput(Status);
            return;
        }
        try
        {
            SaveAllLoadedImageCheckXml(out var wellsSaved, out var totalPoints);
            Status = wellsSaved > 0
                ? $"Saved {totalPoints} image-check point(s) across {wellsSaved} well(s)."
                : "No image-check annotations are loaded to save.";
            ImageCheckStatus = Status;
        }
        catch (Exception ex)
        {
            Status = "Image-check save failed: " + ex.Message;
        }
        AppendOutput(Status);
    }

    private void SaveAllLoadedImageCheckXml(out int wellsSaved, out int totalPoints)
    {
        wellsSaved = 0;
        totalPoints = 0;
        if (Folder?.XDCE?.Wells is null)
        {
            return;
        }
        foreach (var well in Folder.XDCE.Wells.Values)
        {
            var pointList = well.ImageCheck_PointsList;
            if (pointList is null)
            {
                continue;
            }
            // Name and Well are set again before saving so the file matches the current folder
            // path and well.
            pointList.Name = FolderPath;
            pointList.Well = well.NameAtLevel;
            pointList.SaveDefault(FolderPath);
            well.ImageCheck_PointsList = pointList;
            wellsSaved++;
            totalPoints += pointList.Count;
        }
    }

    /// <summary>
    /// Clears the selected well's image-check points in memory only. The confirmation dialog is
    /// shown only when a dialog service is available; without it the clear goes ahead unasked.
    /// </summary>
    private async Task ResetImageCheckAsync()
    {
        if (!TryGetSelectedWell(out var well) || well is null) return;
        var previous = well.ImageCheck_PointsList;
        if (previous is null || previous.Count == 0)
        {
            Status = "No image-check points to clear.";
            AppendOutput(Status);
            return;
        }

        if (_dialogs is not null)
        {
            var ok = await _dialogs.ConfirmAsync(
                "Clear image-check points?",
                $"Clear {previous.Count} image-check point(s) from {well.NameAtLevel}?\n\nThis changes only the current in-memory view until Save is clicked. You can use Undo to restore the complete list.",
                "Clear points", "Cancel").ConfigureAwait(true);
            if (!ok)
            {
                return;
            }
        }

        // A new empty list replaces the old one instead of emptying it. The old list object stays
        // whole for the undo action, which can put it back as it was.
        well.ImageCheck_PointsList = new ImageCheck_PointList
        {
            Name = FolderPath,
            Well = well.NameAtLevel,
            Dirty_Saved = true,
        };
        PushImageCheckUndoAction(new RestoreImageCheckListUndoAction(well, previous));
        InvalidateAnnotationCountCache(false);
        RefreshAnnotationChoicesFromLoadedAnnotations();
        UpdateImageCheckStatus(well);
        Status = $"Cleared {previous.Count} image-check point(s) in memory. Use Undo to restore them; Save is required to change the XML.";
        AppendOutput(Status);
        UpdateTiles();
    }
}
