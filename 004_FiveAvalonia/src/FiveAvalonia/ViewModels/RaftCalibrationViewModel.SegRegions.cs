/*
 * Handles three kinds of viewer behaviour: undo of image-check edits, navigation between fields of
 * view, wells, time points and 2x2 squares of the image grid, and the segmentation overlay modes.
 * Image-check undo pops recorded actions from `_imageCheckUndoStack`. It shares `_lastUndoContext`
 * with the wavelength undo snapshot so that one command can undo whichever kind came last.
 * Navigation keeps `_row`, `_column`, `CurrentFov`, `TimePoint` and `_session` consistent,
 * clamping grid positions so a full 2x2 square fits in the well. The overlay modes find analysis
 * run folders for the plate, show the first one that qualifies at once and leave the rest to a
 * background fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using FiveAvalonia.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel
{
    /// <summary>
    /// Chooses whether a grid jump goes to index 0 or to the last position where a 2x2 square still
    /// fits.
    /// </summary>
    private enum GridJumpEdge
    {
        First,
        Last
    }

    /// <summary>
    /// Pops a recorded action when one exists. With an empty stack it instead removes the newest
    /// point of the selected well's list, and that removal is not recorded. Both paths then refresh
    /// the annotation counts, choices, status and tiles, and settle the undo context.
    /// </summary>
    private void UndoImageCheck()
    {
        if (_imageCheckUndoStack.Count > 0)
        {
            var action = _imageCheckUndoStack.Pop();
            Status = UndoImageCheckAction(action);
            InvalidateAnnotationCountCache(false);
            RefreshAnnotationChoicesFromLoadedAnnotations();
            UpdateImageCheckStatus(action.Well);
            AppendOutput(Status);
            UpdateTiles();
            RefreshUndoContextAfterImageCheckUndo();
            UndoContextCommand.RaiseCanExecuteChanged();
            return;
        }

        if (!TryGetSelectedWell(out var well) || well == null)
            return;

        var points = well.ImageCheck_PointsList;
        if (points == null || points.Count == 0)
        {
            Status = "No image-check point to undo.";
            AppendOutput(Status);
            return;
        }

        // With no recorded action, only the newest point can be taken back, whatever kind of edit
        // created it.
        points.RemoveLast();
        InvalidateAnnotationCountCache(false);
        RefreshAnnotationChoicesFromLoadedAnnotations();
        UpdateImageCheckStatus(well);
        Status = $"Undid last image-check point. {points.Count} point(s).";
        AppendOutput(Status);
        UpdateTiles();
        RefreshUndoContextAfterImageCheckUndo();
        UndoContextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Marks image-check as the most recent undo context, so `UndoMostRecentContext` tries this
    /// stack first.
    /// </summary>
    private void PushImageCheckUndoAction(ImageCheckUndoAction action)
    {
        _imageCheckUndoStack.Push(action);
        _lastUndoContext = UndoContext.ImageCheck;
        UndoContextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Acts only once image-check was the last context and its stack has run dry. It then hands the
    /// context to wavelength if a snapshot is waiting, and otherwise to none.
    /// </summary>
    private void RefreshUndoContextAfterImageCheckUndo()
    {
        if (_lastUndoContext == UndoContext.ImageCheck && _imageCheckUndoStack.Count == 0)
            _lastUndoContext = _wavelengthInfoUndoSnapshot != null ? UndoContext.Wavelength : UndoContext.None;
    }

    /// <summary>
    /// True when either source has something to undo, whatever `_lastUndoContext` says.
    /// </summary>
    private bool CanUndoMostRecentContext()
        => _wavelengthInfoUndoSnapshot != null || _imageCheckUndoStack.Count > 0;

    /// <summary>
    /// Undoes the context that was recorded last if it still has something. Otherwise wavelength
    /// wins over image-check. Example: the context is ImageCheck but the stack is empty and a
    /// wavelength snapshot exists, so the third check undoes the wavelength change.
    /// </summary>
    private void UndoMostRecentContext()
    {
        if (_lastUndoContext == UndoContext.Wavelength && _wavelengthInfoUndoSnapshot != null)
        {
            UndoWavelengthInfo();
            return;
        }
        if (_lastUndoContext == UndoContext.ImageCheck && _imageCheckUndoStack.Count > 0)
        {
            UndoImageCheck();
            return;
        }
        if (_wavelengthInfoUndoSnapshot != null)
        {
            UndoWavelengthInfo();
            return;
        }
        if (_imageCheckUndoStack.Count > 0)
        {
            UndoImageCheck();
            return;
        }

        Status = "No undoable wavelength or image-check action.";
        AppendOutput(Status);
        UndoContextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Switches on the concrete action type, edits the captured point objects in place and returns
    /// the status text to show.
    /// </summary>
    private static string UndoImageCheckAction(ImageCheckUndoAction action)
    {
        switch (action)
        {
            // Puts back the region shape, the fractional pixel position and the plate coordinates
            // captured before the edit, then flags the list as changed.
            case RestoreImageCheckRegionUndoAction region:
                region.Point.Region = region.Region;
                region.Point.PixelX_Fraction = region.X;
                region.Point.PixelY_Fraction = region.Y;
                region.Point.Plate_Xum = region.PlateX;
                region.Point.Plate_Yum = region.PlateY;
                region.PointList.Dirty_Saved = true;
                return "Restored the annotation's previous position and shape.";

            case RemoveImageCheckPointUndoAction remove:
                // Undoing an add removes the point only if the list still holds that exact
                // instance. Otherwise it only flags the list as changed.
                if (remove.PointList.Points?.Contains(remove.Point) ?? false)
                {
                    remove.PointList.RemovePoints(new List<ImageCheck_Point> { remove.Point });
                    return $"Undid {remove.AnnotationLabel} image-check point. {remove.PointList.Count} point(s).";
                }
                remove.PointList.Dirty_Saved = true;
                return "Image-check point was already removed.";

            // Only the first annotation of the point takes part. A null previous annotation means
            // the edit added it, so undo removes index 0. Otherwise the previous one is re-added,
            // or copied back into the existing one.
            case RestoreImageCheckAnnotationUndoAction annotation:
                if (annotation.Point.Annotations == null)
                    annotation.Point.Annotations = new List<ImageCheck_Annotation>();

                if (annotation.PreviousAnnotation == null)
                {
                    if (annotation.Point.Annotations.Count > 0)
                        annotation.Point.Annotations.RemoveAt(0);
                }
                else if (annotation.Point.Annotations.Count == 0)
                {
                    annotation.Point.Annotations.Add(annotation.PreviousAnnotation.ToAnnotation());
                }
                else
                {
                    annotation.PreviousAnnotation.Restore(annotation.Point.Annotations[0]);
                }
                annotation.PointList.Dirty_Saved = true;
                return $"Undid annotation change {annotation.PreviousLabel} -> {annotation.NewLabel}. {annotation.PointList.Count} point(s).";

            // Undoing a Reset puts the captured list object back on the well as a whole.
            case RestoreImageCheckListUndoAction list:
                list.Well.ImageCheck_PointsList = list.PointList;
                return $"Restored {list.PointList.Count} image-check point(s) cleared by Reset.";

            // Unknown action types only mark their list as changed.
            default:
                action.PointList.Dirty_Saved = true;
                return "Undid image-check action.";
        }
    }

    /// <summary>
    /// Without a selected well, only `CurrentFov` shifts, floored at 0. In square mode the move
    /// pages through the grid and falls through to the adjacent well at the grid ends. Otherwise it
    /// pages four entries at a time through the sorted distinct FOVs, using only the sign of
    /// `delta`.
    /// </summary>
    private void MoveFov(int delta)
    {
        if (!TryGetSelectedWell(out var well))
        {
            CurrentFov = Math.Max(0, CurrentFov + delta);
            return;
        }

        short wavelength = GetVisibleWavelength();
        if (UsesSquareNavigation)
        {
            if (TryMoveSquarePageWithinWell(well, delta))
                return;
            // Moving backward into the previous well lands on its last page (`useLastFov` is true
            // only for negative `delta`).
            MoveToAdjacentWell(delta > 0 ? 1 : -1, delta < 0);
            return;
        }

        // Example: FOVs [1..10] with `CurrentFov` 3 give start index 2. Forward targets index 6,
        // FOV 7. Backward gives -2, which is pulled to 0 (FOV 1) because start > 0. From start 0,
        // backward stays negative and leaves the well.
        var fovs = GetDistinctFovs(well, wavelength, TimePoint);
        int start = FindFovPageStartIndex(fovs, CurrentFov);
        int target = start + (delta < 0 ? -4 : 4);
        if (target < 0 && start > 0)
            target = 0;
        if (target >= 0 && target < fovs.Count)
        {
            CurrentFov = fovs[target];
            return;
        }
        MoveToAdjacentWell(delta > 0 ? 1 : -1, delta < 0);
    }

    /// <summary>
    /// Index of the first visible wavelength, or 0 when none is visible.
    /// </summary>
    private short GetVisibleWavelength()
    {
        var visible = Wavelengths.FirstOrDefault(w => w.Visible);
        return visible == null ? (short)0 : visible.Index;
    }

    /// <summary>
    /// Square navigation needs both the user toggle and a well that passes the compatibility check.
    /// </summary>
    private bool UsesSquareNavigation => SquareMode && CanUseSquareMode;

    /// <summary>
    /// A 2x2 square needs at least two rows and two columns.
    /// </summary>
    public static bool IsSquareModeCompatible(int rowCount, int colCount)
        => rowCount >= 2 && colCount >= 2;

    /// <summary>
    /// Maps each image's plate coordinates to a grid cell and counts the distinct cells filled.
    /// Example: a 3x3 grid expects 9 cells. With 7 filled (difference 2, 7 &gt; 4) it is
    /// compatible. With 5 filled (difference 4) it is not. Any exception during the scan counts as
    /// incompatible.
    /// </summary>
    public static bool IsSquareModeCompatible(XDCE_ImageGroup? well)
    {
        if (well == null || !IsSquareModeCompatible(well.Row_Count, well.Col_Count))
            return false;

        try
        {
            var cells = new HashSet<(int, int)>();
            foreach (var image in well.Images ?? Enumerable.Empty<XDCE_Image>())
            {
                if (well.Y_to_Index.TryGetValue(image.PlateY_um, out int row)
                        && well.X_to_Index.TryGetValue(image.PlateX_um, out int col))
                    cells.Add((row, col));
            }

            int expected = well.Row_Count * well.Col_Count;
            if (Math.Abs(expected - cells.Count) > 3)
                return false;
            return cells.Count > expected / 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clamps the current `Row`/`Column` into the range where a square still fits. It writes the
    /// backing fields and raises a change only for a value that moved. Tiles are not redrawn here.
    /// </summary>
    private void ClampGridPositionToWell(XDCE_ImageGroup? well)
    {
        if (well == null) return;

        int row = ClampGridRow(well, Row);
        int col = ClampGridColumn(well, Column);
        if (row != _row)
        {
            _row = row;
            OnPropertyChanged(nameof(Row));
        }
        if (col != _column)
        {
            _column = col;
            OnPropertyChanged(nameof(Column));
        }
    }

    /// <summary>
    /// Moves the grid position to the cell holding the given image. Images whose coordinates are
    /// missing from the maps leave the position unchanged.
    /// </summary>
    private void SyncGridPositionFromImage(XDCE_ImageGroup? well, XDCE_Image? image)
    {
        if (!TryGetGridPositionForImage(well, image, out int row, out int col))
            return;

        if (row != _row)
        {
            _row = row;
            OnPropertyChanged(nameof(Row));
        }
        if (col != _column)
        {
            _column = col;
            OnPropertyChanged(nameof(Column));
        }
    }

    /// <summary>
    /// The map indexers throw for plate coordinates not in the maps. The catch turns that into
    /// false, with row and column left at 0.
    /// </summary>
    private static bool TryGetGridPositionForImage(XDCE_ImageGroup? well, XDCE_Image? image, out int row, out int col)
    {
        row = 0;
        col = 0;
        if (well == null || image == null)
            return false;

        try
        {
            row = well.Y_to_Index[image.PlateY_um];
            col = well.X_to_Index[image.PlateX_um];
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// `Row` is the top of a 2x2 square, so its maximum is `Row_Count` - 2. A null well or fewer
    /// than two rows gives the range 0..0. Example: `Row_Count` 5 gives 0..3.
    /// </summary>
    private static int ClampGridRow(XDCE_ImageGroup? well, int row)
        => Math.Clamp(row, 0, Math.Max(0, (well?.Row_Count ?? 1) - 2));

    private static int ClampGridColumn(XDCE_ImageGroup? well, int col)
        => Math.Clamp(col, 0, Math.Max(0, (well?.Col_Count ?? 1) - 2));

    /// <summary>
    /// For Last, clamping `int.MaxValue` yields the last row where a square still fits.
    /// </summary>
    private static int ResolveGridJumpRow(XDCE_ImageGroup well, GridJumpEdge edge)
        => edge != GridJumpEdge.Last ? 0 : ClampGridRow(well, int.MaxValue);

    private static int ResolveGridJumpColumn(XDCE_ImageGroup well, GridJumpEdge edge)
        => edge != GridJumpEdge.Last ? 0 : ClampGridColumn(well, int.MaxValue);

    /// <summary>
    /// Records the direction for the snake pattern even when the move fails and control passes to
    /// the adjacent well.
    /// </summary>
    private bool TryMoveSquarePageWithinWell(XDCE_ImageGroup? well, int delta)
    {
        if (well == null) return false;

        _lastSquareDirection = delta > 0 ? 1 : -1;
        if (!TryComputeSquarePageMove(ClampGridRow(well, Row), ClampGridColumn(well, Column),
                well.Row_Count, well.Col_Count, delta, out int newRow, out int newCol))
            return false;

        SetGridPositionAndUpdate(well, newRow, newCol);
        return true;
    }

    /// <summary>
    /// Pages in reading order. Forward takes the next column start in the same row, else the next
    /// row start at column 0. Backward takes the previous column start, else the previous row start
    /// at the last column start. At the grid ends it returns false with the clamped input. Example:
    /// 5 columns give starts [0,2,3], so column 2 moves to 3, and column 3 moves to the next row.
    /// </summary>
    public static bool TryComputeSquarePageMove(int row, int col, int rowCount, int colCount, int delta, out int newRow, out int newCol)
    {
        int maxRow = Math.Max(0, rowCount - 2);
        int maxCol = Math.Max(0, colCount - 2);
        row = Math.Clamp(row, 0, maxRow);
        col = Math.Clamp(col, 0, maxCol);
        int direction = delta >= 0 ? 1 : -1;

        var rowStarts = BuildSquarePageStarts(rowCount);
        var colStarts = BuildSquarePageStarts(colCount);

        if (direction > 0)
        {
            int nextCol = FirstPageStartGreaterThan(colStarts, col);
            if (nextCol >= 0)
            {
                newRow = row;
                newCol = colStarts[nextCol];
                return true;
            }
            int nextRow = FirstPageStartGreaterThan(rowStarts, row);
            if (nextRow >= 0)
            {
                newRow = rowStarts[nextRow];
                newCol = colStarts[0];
                return true;
            }
        }
        else
        {
            int prevCol = LastPageStartLessThan(colStarts, col);
            if (prevCol >= 0)
            {
                newRow = row;
                newCol = colStarts[prevCol];
                return true;
            }
            int prevRow = LastPageStartLessThan(rowStarts, row);
            if (prevRow >= 0)
            {
                newRow = rowStarts[prevRow];
                newCol = colStarts[colStarts.Count - 1];
                return true;
            }
        }

        newRow = row;
        newCol = col;
        return false;
    }

    /// <summary>
    /// Starts step by two, and the last valid start is appended so the final square touches the
    /// edge, overlapping the previous one when the count is odd. Example: 6 gives [0,2,4], 5 gives
    /// [0,2,3], and 1 or 2 gives [0].
    /// </summary>
    private static IReadOnlyList<int> BuildSquarePageStarts(int count)
    {
        int max = Math.Max(0, count - 2);
        var starts = new List<int> { 0 };
        for (int start = 2; start <= max; start += 2)
            starts.Add(start);
        if (starts[starts.Count - 1] != max)
            starts.Add(max);
        return starts;
    }

    /// <summary>
    /// Linear search. Returns the index of the first start above `value`, or -1 when none exists.
    /// </summary>
    private static int FirstPageStartGreaterThan(IReadOnlyList<int> starts, int value)
    {
        for (int i = 0; i < starts.Count; i++)
        {
            if (starts[i] > value)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Searches from the end. Returns the index of the last start below `value`, or -1 when none
    /// exists.
    /// </summary>
    private static int LastPageStartLessThan(IReadOnlyList<int> starts, int value)
    {
        for (int i = starts.Count - 1; i >= 0; i--)
        {
            if (starts[i] < value)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Clamps both coordinates, raises both change notifications even if unchanged, then redraws
    /// the tiles.
    /// </summary>
    private void SetGridPositionAndUpdate(XDCE_ImageGroup well, int row, int col)
    {
        _row = ClampGridRow(well, row);
        _column = ClampGridColumn(well, col);
        OnPropertyChanged(nameof(Row));
        OnPropertyChanged(nameof(Column));
        UpdateTiles();
    }

    /// <summary>
    /// Checks FOV numbers `startFov` to `startFov` + 3 inclusive, by value rather than list
    /// position. Images must match the wavelength and the current time point.
    /// </summary>
    private bool WouldDisplayAnyFov(XDCE_ImageGroup? well, int startFov, short wavelength)
    {
        if (well?.Images == null || well.Images.Count == 0)
            return false;

        int endFov = startFov + 3;
        int timePoint = TimePoint;
        return well.Images.Any(image => image.FOV >= startFov && image.FOV <= endFov
            && image.wavelength == wavelength && image.TimeSeriesOrder == timePoint);
    }

    /// <summary>
    /// Sorted unique FOV numbers for one wavelength and time point. The list is empty when the well
    /// or its images are null.
    /// </summary>
    internal static List<int> GetDistinctFovs(XDCE_ImageGroup? well, short wavelength, int timePoint)
    {
        var fovs = new HashSet<int>();
        if (well?.Images != null)
        {
            foreach (var image in well.Images)
            {
                if (image.wavelength == wavelength && image.TimeSeriesOrder == timePoint)
                    fovs.Add(image.FOV);
            }
        }
        var sorted = new List<int>(fovs);
        sorted.Sort();
        return sorted;
    }

    /// <summary>
    /// Slots past the end of the list stay null, and a `pageSize` below 1 still gives one slot.
    /// Example: FOVs [1,2,5] with `currentFov` 2 start at index 1, giving [2,5,null,null].
    /// </summary>
    internal static int?[] BuildDistinctFovPage(XDCE_ImageGroup? well, short wavelength, int timePoint, int currentFov, int pageSize = 4)
    {
        var page = new int?[Math.Max(1, pageSize)];
        var fovs = GetDistinctFovs(well, wavelength, timePoint);
        int start = FindFovPageStartIndex(fovs, currentFov);
        for (int i = 0; i < page.Length && start + i < fovs.Count; i++)
            page[i] = fovs[start + i];
        return page;
    }

    /// <summary>
    /// Time points below 1 are counted as 1, and the result falls back to [1], so callers get at
    /// least one entry.
    /// </summary>
    internal static List<int> GetDistinctTimePoints(XDCE_ImageGroup? well)
    {
        var timePoints = new HashSet<int>();
        if (well?.Images != null)
        {
            foreach (var image in well.Images)
                timePoints.Add(Math.Max(1, image.TimeSeriesOrder));
        }
        if (timePoints.Count == 0)
            timePoints.Add(1);
        var sorted = new List<int>(timePoints);
        sorted.Sort();
        return sorted;
    }

    /// <summary>
    /// Returns the first index whose FOV is at or above the current one. A current value past the
    /// end maps to the last index. Example: in [1,3,5], 4 gives index 2 and 9 also gives 2.
    /// </summary>
    private static int FindFovPageStartIndex(IReadOnlyList<int>? fovs, int currentFov)
    {
        if (fovs == null || fovs.Count == 0)
            return 0;

        for (int i = 0; i < fovs.Count; i++)
        {
            if (fovs[i] >= currentFov)
                return i;
        }
        return Math.Max(0, fovs.Count - 1);
    }

    /// <summary>
    /// The last page starts four entries from the end so a full page shows. With four or fewer FOVs
    /// that is index 0. Example: 10 FOVs give index 6. With no FOVs it returns `FOV_Min`, floored
    /// at 0.
    /// </summary>
    private int ResolveEdgeFov(XDCE_ImageGroup well, bool useLastPage)
    {
        var fovs = GetDistinctFovs(well, GetVisibleWavelength(), TimePoint);
        if (fovs.Count == 0)
            return Math.Max(0, well.FOV_Min);

        int index = useLastPage ? Math.Max(0, fovs.Count - 4) : 0;
        return fovs[index];
    }

    /// <summary>
    /// Moves through `Wells` with wrap-around and then places the view at the first or last page of
    /// the new well. With a single well it only jumps to that well's opposite edge. Square
    /// positions of `Row_Count` - 2 are clamped in `SetGridPositionAndUpdate`.
    /// </summary>
    private void MoveToAdjacentWell(int direction, bool useLastFov)
    {
        if (Wells.Count == 0 || string.IsNullOrWhiteSpace(SelectedWell))
            return;

        int index = Wells.IndexOf(SelectedWell);
        if (index < 0)
            index = 0;

        if (Wells.Count == 1)
        {
            if (TryGetSelectedWell(out var onlyWell))
            {
                if (UsesSquareNavigation)
                {
                    SetGridPositionAndUpdate(onlyWell, useLastFov ? onlyWell.Row_Count - 2 : 0, useLastFov ? onlyWell.Col_Count - 2 : 0);
                    return;
                }
                CurrentFov = ResolveEdgeFov(onlyWell, useLastFov);
            }
            return;
        }

        // Adding `Count` before the modulo keeps the index non-negative. Example: index 0,
        // direction -1 and 4 wells give 3.
        int next = (index + direction + Wells.Count) % Wells.Count;
        SelectedWell = Wells[next];
        // The edge placement below runs after `ApplySelectedWellPosition`, so it sets the final
        // grid or FOV.
        ApplySelectedWellPosition();
        if (TryGetSelectedWell(out var well))
        {
            if (UsesSquareNavigation)
            {
                SetGridPositionAndUpdate(well, useLastFov ? well.Row_Count - 2 : 0, useLastFov ? well.Col_Count - 2 : 0);
                return;
            }
            CurrentFov = ResolveEdgeFov(well, useLastFov);
        }
    }

    /// <summary>
    /// Steps one distinct time point in the direction of `delta`'s sign, stopping at the ends, and
    /// keeps the session's `TimeSeriesOrder` in step. Example: [1,2,5] at 2 with `delta` +3 goes to
    /// 5. An unknown current value starts from index 0.
    /// </summary>
    private void MoveTimePoint(int delta)
    {
        ClearTimeRegionSaveResult();
        if (!TryGetSelectedWell(out var well))
        {
            // Without a well there is no list to bound the step.
            TimePoint += delta;
            return;
        }

        var timePoints = GetDistinctTimePoints(well);
        int index = timePoints.IndexOf(TimePoint);
        if (index < 0)
            index = 0;

        int nextIndex = Math.Clamp(index + Math.Sign(delta), 0, timePoints.Count - 1);
        int next = timePoints[nextIndex];
        bool moved = nextIndex != index;
        if (_session != null)
            _session = _session with { TimeSeriesOrder = next };
        TimePoint = next;
        Status = moved ? $"Moved to T{next:D3}." : $"T{next:D3} is the edge of this plate.";
    }

    /// <summary>
    /// Moves by a single cell, not a page, clamped into the range where a square fits.
    /// </summary>
    private void MoveSquareRow(int delta)
    {
        if (!TryGetSelectedWell(out var well) || well == null)
            return;
        SetGridPositionAndUpdate(well, Row + delta, Column);
    }

    /// <summary>
    /// With `rememberDirection`, a column nudge also sets the direction the snake pattern continues
    /// in.
    /// </summary>
    private void MoveSquareColumn(int delta, bool rememberDirection)
    {
        if (!TryGetSelectedWell(out var well) || well == null)
            return;
        if (rememberDirection && delta != 0)
            _lastSquareDirection = Math.Sign(delta);
        SetGridPositionAndUpdate(well, Row, Column + delta);
    }

    /// <summary>
    /// Jumps to a corner or edge of the grid, given separately for rows and columns.
    /// </summary>
    private void JumpSquareGrid(GridJumpEdge rowEdge, GridJumpEdge colEdge)
    {
        if (!TryGetSelectedWell(out var well) || well == null)
            return;
        int row = ResolveGridJumpRow(well, rowEdge);
        int col = ResolveGridJumpColumn(well, colEdge);
        SetGridPositionAndUpdate(well, row, col);
    }

    /// <summary>
    /// Walks the grid in a snake: two columns at a time in the last direction, and on hitting the
    /// edge, two rows up with the direction reversed. Example: 6 columns allow a start of 4 at
    /// most. From column 4 going right the clamp leaves the column at 4, so the row drops by 2 and
    /// the direction becomes -1.
    /// </summary>
    private void MoveSquareSnakePattern()
    {
        if (!TryGetSelectedWell(out var well) || well == null)
            return;

        if (!UsesSquareNavigation)
        {
            MoveFov(4);
            return;
        }

        // A well with exactly four FOVs is advanced by FOV number instead of by grid position.
        if (well.FOVCount == 4)
        {
            CurrentFov += 4;
            return;
        }

        // A direction never set yet defaults to forward.
        if (_lastSquareDirection == 0)
            _lastSquareDirection = 1;

        int col = ClampGridColumn(well, Column);
        int nextCol = ClampGridColumn(well, col + _lastSquareDirection * 2);
        int row = ClampGridRow(well, Row);
        if (nextCol == col)
        {
            row = ClampGridRow(well, row - 2);
            _lastSquareDirection *= -1;
        }
        SetGridPositionAndUpdate(well, row, nextCol);
    }

    /// <summary>
    /// Lets the navigator compute the next session state, building one from the well if needed. The
    /// result is clamped to the range where a square fits and written back into `_session` so the
    /// session and the view model agree. Backing fields are set directly, then the three
    /// notifications fire and the tiles redraw.
    /// </summary>
    private void NavigateGrid(Func<RaftCalNavigator, RaftCalSessionState, RaftCalSessionState> move)
    {
        if (!TryGetSelectedWell(out var well))
            return;

        var session = _session ?? BuildSession(well, _session?.PrimaryImage);
        if (session == null)
            return;

        _session = move(_navigator, session);
        if (_session == null)
            return;

        _row = ClampGridRow(well, _session.Row);
        _column = ClampGridColumn(well, _session.Col);
        _session = _session with { Row = _row, Col = _column };
        _currentFov = Math.Max(0, _session.CurrentFOV);
        OnPropertyChanged(nameof(Row));
        OnPropertyChanged(nameof(Column));
        OnPropertyChanged(nameof(CurrentFov));
        UpdateTiles();
    }

    /// <summary>
    /// Filled first with the first qualifying run, then extended by the background discovery.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SegRegionRunOption> SegRegionRuns { get; } = new();

    /// <summary>
    /// The run selector is shown while any of the three overlay modes is on.
    /// </summary>
    public bool SegOverlayRunSelectorVisible => SegRegionsMode || SegMasksMode || SegEllipsesMode;

    /// <summary>
    /// A missing task counts as not loading.
    /// </summary>
    internal bool SegEllipseLoadInProgress => _segEllipseLoadTask?.IsCompleted == false;
    internal int SegEllipseRowsLoaded => _segEllipseTable?.RowsLoaded ?? 0;

    /// <summary>
    /// Turning on requires a run that has regions and also meets the needs of the other active
    /// modes. If none exists the flag stays false, and `OnPropertyChanged` fires anyway so a bound
    /// toggle snaps back. Turning off while other modes stay on rediscovers runs without the region
    /// requirement. With every mode off, background discovery is cancelled.
    /// </summary>
    public bool SegRegionsMode
    {
        get => _segRegionsMode;
        set
        {
            if (value && !HasSegOverlayRun(requireRegions: true, SegMasksMode, SegEllipsesMode))
            {
                if (!SetProperty(ref _segRegionsMode, false))
                    OnPropertyChanged();
                ReportNoPlateRegions();
                return;
            }

            // An unchanged value skips the refresh work below.
            if (!SetProperty(ref _segRegionsMode, value)) return;

            OnPropertyChanged(nameof(SegOverlayRunSelectorVisible));

            if (value)
            {
                RefreshSegOverlayRunsForPlate(requireRegions: true, SegMasksMode, SegEllipsesMode);
                ActivateSelectedSegRegionRun();
                PopulateRemainingSegRegionRunsAsync();
            }
            else if (SegMasksMode || SegEllipsesMode)
            {
                RefreshSegOverlayRunsForPlate(requireRegions: false, SegMasksMode, SegEllipsesMode);
                ActivateSelectedSegRegionRun();
            }
            else
            {
                _segRegionDiscoveryCts?.Cancel();
            }

            RefreshAnnotationScopeChoices();

            UpdateTiles();
            RefreshZoomOverlay();
        }
    }

    /// <summary>
    /// Same rules as `SegRegionsMode`. Turning off also cancels any mask load and drops the mask
    /// table and its draw cache before rediscovering or cancelling discovery.
    /// </summary>
    public bool SegMasksMode
    {
        get => _segMasksMode;
        set
        {
            if (value && !HasSegOverlayRun(SegRegionsMode, requireMasks: true, SegEllipsesMode))
            {
                if (!SetProperty(ref _segMasksMode, false))
                    OnPropertyChanged();
                ReportNoPlateMasks();
                return;
            }

            if (!SetProperty(ref _segMasksMode, value)) return;

            OnPropertyChanged(nameof(SegOverlayRunSelectorVisible));

            if (value)
            {
                RefreshSegOverlayRunsForPlate(SegRegionsMode, requireMasks: true, SegEllipsesMode);
                ActivateSelectedSegRegionRun();
                PopulateRemainingSegRegionRunsAsync();
            }
            else
            {
                CancelSegMaskLoad();
                _segMaskTable = null;
                ClearSegMaskDrawCache();
                if (SegRegionsMode || SegEllipsesMode)
                {
                    RefreshSegOverlayRunsForPlate(SegRegionsMode, requireMasks: false, SegEllipsesMode);
                    ActivateSelectedSegRegionRun();
                }
                else
                {
                    _segRegionDiscoveryCts?.Cancel();
                }
            }

            UpdateTiles();
            RefreshZoomOverlay();
        }
    }

    /// <summary>
    /// Same rules again for ellipses. Turning off cancels the ellipse load and drops its table and
    /// draw cache.
    /// </summary>
    public bool SegEllipsesMode
    {
        get => _segEllipsesMode;
        set
        {
            if (value && !HasSegOverlayRun(SegRegionsMode, SegMasksMode, requireEllipses: true))
            {
                if (!SetProperty(ref _segEllipsesMode, false))
                    OnPropertyChanged();
                ReportNoPlateEllipses();
                return;
            }

            if (!SetProperty(ref _segEllipsesMode, value)) return;

            OnPropertyChanged(nameof(SegOverlayRunSelectorVisible));

            if (value)
            {
                RefreshSegOverlayRunsForPlate(SegRegionsMode, SegMasksMode, requireEllipses: true);
                ActivateSelectedSegRegionRun();
                PopulateRemainingSegRegionRunsAsync();
            }
            else
            {
                CancelSegEllipseLoad();
                _segEllipseTable = null;
                ClearSegEllipseDrawCache();
                if (SegRegionsMode || SegMasksMode)
                {
                    RefreshSegOverlayRunsForPlate(SegRegionsMode, SegMasksMode, requireEllipses: false);
                    ActivateSelectedSegRegionRun();
                }
                else
                {
                    _segRegionDiscoveryCts?.Cancel();
                }
            }

            UpdateTiles();
            RefreshZoomOverlay();
        }
    }

    /// <summary>
    /// A new run invalidates the cached sources. It is activated only while an overlay mode is on,
    /// so picking a run with all modes off just stores it.
    /// </summary>
    public SegRegionRunOption? SelectedSegRegionRun
    {
        get => _selectedSegRegionRun;
        set
        {
            if (!SetProperty(ref _selectedSegRegionRun, value)) return;
            InvalidateSegRegionSources();
            if ((SegRegionsMode || SegMasksMode || SegEllipsesMode) && value != null)
                ActivateSelectedSegRegionRun();
        }
    }

    /// <summary>
    /// Discovery requiring only regions.
    /// </summary>
    internal static IReadOnlyList<SegRegionRunOption> DiscoverSegRegionRuns(INCELL_Folder? folder)
        => DiscoverSegOverlayRuns(folder, requireRegions: true, requireMasks: false, requireEllipses: false);

    /// <summary>
    /// Overload that leaves out the mask requirement.
    /// </summary>
    internal static IReadOnlyList<SegRegionRunOption> DiscoverSegOverlayRuns(
        INCELL_Folder? folder,
        bool requireRegions,
        bool requireEllipses)
        => DiscoverSegOverlayRuns(folder, requireRegions, requireMasks: false, requireEllipses);

    /// <summary>
    /// Builds every qualifying option synchronously, in the sorted candidate order.
    /// </summary>
    internal static IReadOnlyList<SegRegionRunOption> DiscoverSegOverlayRuns(
        INCELL_Folder? folder,
        bool requireRegions,
        bool requireMasks,
        bool requireEllipses)
    {
        var candidates = FindSegRegionRunCandidates(folder);
        var runs = new List<SegRegionRunOption>(candidates.Count);
        foreach (var candidate in candidates)
        {
            if (SegRegionRunOption.TryCreate(candidate, requireRegions, requireMasks, requireEllipses, out var option)
                    && option != null)
                runs.Add(option);
        }
        return runs;
    }

    /// <summary>
    /// Refresh requiring only regions. Returns whether a run was found.
    /// </summary>
    internal bool RefreshSegRegionRunsForPlate()
        => RefreshSegOverlayRunsForPlate(requireRegions: true, requireMasks: false, requireEllipses: false);

    /// <summary>
    /// Stops at the first candidate that qualifies. The option it creates is discarded.
    /// </summary>
    private bool HasSegOverlayRun(bool requireRegions, bool requireMasks, bool requireEllipses)
    {
        var candidates = FindSegRegionRunCandidates(Folder);
        for (int i = 0; i < candidates.Count; i++)
        {
            if (SegRegionRunOption.TryCreate(candidates[i], requireRegions, requireMasks, requireEllipses, out _))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Cancels any running discovery and caches the candidates for the background fill. The list is
    /// reset to just the first qualifying run, which becomes selected. Returns whether one was
    /// found.
    /// </summary>
    private bool RefreshSegOverlayRunsForPlate(bool requireRegions, bool requireMasks, bool requireEllipses)
    {
        _segRegionDiscoveryCts?.Cancel();
        _segRegionRunCandidates = FindSegRegionRunCandidates(Folder);

        SegRegionRunOption? initial = null;
        foreach (var candidate in _segRegionRunCandidates)
        {
            if (SegRegionRunOption.TryCreate(candidate, requireRegions, requireMasks, requireEllipses, out initial)
                    && initial != null)
                break;
        }

        SegRegionRuns.Clear();
        if (initial != null)
            SegRegionRuns.Add(initial);
        SelectedSegRegionRun = initial;

        if (initial != null && (SegRegionsMode || SegMasksMode || SegEllipsesMode))
            PopulateRemainingSegRegionRunsAsync();
        return initial != null;
    }

    /// <summary>
    /// Returns an empty list when there is no folder path. The candidates are sorted with the
    /// type's own ordering, and any exception while reading them also yields an empty list.
    /// </summary>
    private static IReadOnlyList<SEG_Analysis_Folder> FindSegRegionRunCandidates(INCELL_Folder? folder)
    {
        if (folder == null || string.IsNullOrWhiteSpace(folder.FullPath))
            return Array.Empty<SEG_Analysis_Folder>();

        try
        {
            var candidates = SEG_Analysis_Folder.GetFromFolder(folder, int.MaxValue);
            candidates.Sort();
            return candidates;
        }
        catch
        {
            return Array.Empty<SEG_Analysis_Folder>();
        }
    }
}
