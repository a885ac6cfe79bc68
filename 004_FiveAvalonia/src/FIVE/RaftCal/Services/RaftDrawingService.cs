/*
 * Builds lists of draw commands that overlay raft outlines, calibration markers and image-check
 * annotations on a displayed field image, and records new image-check points from pointer clicks.
 * Raft corners in plate micrometres are projected into display coordinates through the parent XDCE
 * pixel size and field size, then drawn as polylines that are clipped to the image when any corner
 * falls outside it. In calibration mode, each raft is matched against the known calibration rafts
 * by ID or by bounding-box overlap, which picks its colour, its label and whether it gets a drag
 * square. The caller owns and renders the returned command lists; this class keeps no per-instance
 * state.
 */
using OpenCvSharp;
using FIVE.FOVtoRaftID;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using Size = FIVE.Geometry.Size;
using Scalar = FIVE.Geometry.Scalar;
using FIVE.ImageCheck;
using FIVE.VelveRia.TimeRegions;
using System.Globalization;

namespace FIVE.RaftCal.Services;

public sealed class RaftDrawingService
{
    /// <summary>
    /// Fraction of the smaller of two clipped bounding-box areas that must overlap before a
    /// detected raft counts as a known raft. Example: two 100x100 boxes that overlap by 10x40 give
    /// 400/10000 = 0.04, which is at or above 0.03, so they match.
    /// </summary>
    private const float KnownRaftOverlapRatioThreshold = 0.03f;

    /// <summary>
    /// Returns an empty result when the image or calibration is null. In grid mode every raft is
    /// yellow and the known-raft matching, labels and drag squares are skipped. Any exception is
    /// written to the trace and the commands built so far are still returned.
    /// </summary>
    public CalibrationOverlayResult BuildCalibrationOverlay(
        Size imageSize,
        FIVE.VelveRia.XDCE_Image? image,
        CalibrationRafts? calibration,
        XDCE_ImageGroup? well,
        bool gridMode,
        string? suppressDragSquareRaftId = null)
    {
        var commands = new List<DrawCommand>();
        if (image is null || calibration is null)
            return new CalibrationOverlayResult(commands);

        try
        {
            // Rafts computed under a different calibration code are discarded, so the refresh
            // below recomputes them for the current calibration.
            if (image.RaftCalCode != calibration.CalCode) image.Rafts.Clear();
            if (image.Rafts.Count == 0)
                image.RefreshRafts(well, null);

            // Known-raft geometry is computed once per call and reused both for overlap tests and
            // for the final on-top outlines.
            var visibleKnownRafts = gridMode
                ? new List<KnownRaftOverlayGeometry>()
                : BuildVisibleKnownRaftGeometry(imageSize, image, calibration);

            foreach (var pair in image.Rafts)
            {
                var rr = pair.Value?.RR;
                var raftId = rr?.RaftID;
                // Falls back to the dictionary key when the raft record has no usable ID.
                var name = !string.IsNullOrWhiteSpace(raftId) ? raftId! : pair.Key;
                var points = ProjectRaftCorners(imageSize, image, rr);
                string? overlappingKnownRaftId = null;
                var isCalibrated = false;

                if (points.Count >= 2)
                {
                    // Matching is tried first by the raft's displayed name, then by its dictionary
                    // key.
                    var knownRaftId = GetKnownCalibrationRaftId(calibration, pair.Key, name);
                    var isDetectedCalibrationRaft = knownRaftId is not null;
                    // The overlap test runs only for rafts that did not match by ID, so an ID
                    // match takes priority.
                    if (!gridMode && !isDetectedCalibrationRaft)
                    {
                        overlappingKnownRaftId = GetOverlappingKnownRaftId(visibleKnownRafts, points, imageSize);
                    }

                    var isKnownRaft = isDetectedCalibrationRaft || overlappingKnownRaftId is not null;
                    isCalibrated = isKnownRaft;

                    var color = gridMode
                        ? ColorRgba.Yellow
                        : isKnownRaft
                            ? ColorRgba.CalibrationGreen
                            : ColorRgba.Red;
                    if (!gridMode && isKnownRaft)
                    {
                        // A wider translucent black stroke is added before the coloured one,
                        // giving known rafts a dark halo beneath the 5-pixel line.
                        AddPolylineSegments(commands, points, imageSize, new ColorRgba(0, 0, 0, 220), 8f);
                    }
                    AddPolylineSegments(commands, points, imageSize, color, isKnownRaft ? 5f : 2f);

                    // The raft whose ID equals suppressDragSquareRaftId (ignoring case) gets no
                    // drag square.
                    if (!gridMode && isDetectedCalibrationRaft && !string.Equals(knownRaftId, suppressDragSquareRaftId, StringComparison.OrdinalIgnoreCase))
                    {
                        var center = GetRaftCenter(points);
                        commands.Add(BuildDragSquare(center));
                    }
                }

                // Rafts that overlap a known raft get no label, because the known raft's own
                // outline is drawn over them.
                if (!gridMode && overlappingKnownRaftId is null && !string.IsNullOrWhiteSpace(name) && rr is not null && points.Count > 0)
                {
                    var minX = points.Min(p => p.X);
                    var minY = points.Min(p => p.Y);
                    var maxX = points.Max(p => p.X);
                    var maxY = points.Max(p => p.Y);
                    // Label height is 18% of the smaller box side, clamped to 22..72. Example: a
                    // 200x300 box gives 36, and the inset is max(4, 9) = 9.
                    var labelSize = Math.Clamp(Math.Min(maxX - minX, maxY - minY) * 0.18f, 22f, 72f);
                    var labelInset = Math.Max(4f, labelSize * 0.25f);
                    var position = new Point2f(minX + labelInset, minY + labelInset);
                    commands.Add(new DrawText(name!, position, isCalibrated ? ColorRgba.CalibrationGreen : ColorRgba.Red, labelSize, "Segoe UI", Bold: true));
                }
            }

            if (!gridMode)
            {
                // Known-raft outlines are appended after every detected raft, so they come last in
                // the command list.
                AddKnownRaftOverlaysOnTop(commands, visibleKnownRafts, imageSize);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("Calibration overlay failed: " + ex.Message);
        }

        return new CalibrationOverlayResult(commands);
    }

    /// <summary>
    /// Returns the known-raft key in its stored spelling, or null when neither the name nor the key
    /// matches.
    /// </summary>
    private static string? GetKnownCalibrationRaftId(CalibrationRafts calibration, string raftKey, string raftId)
    {
        var knownRafts = calibration.KnownRaftSet;
        return TryGetKnownRaftId(knownRafts, raftId, out var matchedRaftId)
               || TryGetKnownRaftId(knownRafts, raftKey, out matchedRaftId)
            ? matchedRaftId
            : null;
    }

    /// <summary>
    /// An exact dictionary lookup is tried first, then a case-insensitive scan of the keys. On a
    /// match, the dictionary's own key is returned rather than the candidate. Blank candidates
    /// never match, and raftId is set to an empty string on failure.
    /// </summary>
    private static bool TryGetKnownRaftId(Dictionary<string, KnownRaft> knownRafts, string? candidate, out string raftId)
    {
        if (!string.IsNullOrWhiteSpace(candidate))
        {
            if (knownRafts.ContainsKey(candidate))
            {
                raftId = candidate;
                return true;
            }

            foreach (var key in knownRafts.Keys)
                if (string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    raftId = key;
                    return true;
                }
        }

        raftId = "";
        return false;
    }

    /// <summary>
    /// Skips known rafts that are null, have blank IDs, project to fewer than two points, or whose
    /// clipped box has zero area, so only rafts that touch the image are kept.
    /// </summary>
    private static List<KnownRaftOverlayGeometry> BuildVisibleKnownRaftGeometry(
        Size imageSize,
        FIVE.VelveRia.XDCE_Image image,
        CalibrationRafts calibration)
    {
        var result = new List<KnownRaftOverlayGeometry>();

        foreach (var knownRaft in calibration.KnownRafts)
        {
            if (knownRaft is null || string.IsNullOrWhiteSpace(knownRaft.RaftID)) continue;

            // The calibration is assigned as the known raft's parent before its geometry is
            // resolved.
            knownRaft.Parent = calibration;
            var raft = ResolveKnownRaftGeometry(calibration, knownRaft);
            var points = ProjectRaftCorners(imageSize, image, raft);
            if (points.Count < 2) continue;

            var bounds = ClipProjectedBounds(GetProjectedBounds(points), imageSize);
            if (bounds.Area <= 0f) continue;

            result.Add(new KnownRaftOverlayGeometry(knownRaft.RaftID, points, bounds));
        }

        return result;
    }

    /// <summary>
    /// Prefers the stored ReturnRaft when it has at least two corners and the same ID. Otherwise it
    /// recomputes from the known raft's X and Y and caches the result only if the computed ID
    /// matches. If both fail, the stored value is returned as-is, which may be null or mismatched.
    /// </summary>
    private static ReturnRaft? ResolveKnownRaftGeometry(CalibrationRafts calibration, KnownRaft known)
    {
        var parsed = known.ReturnRaft;
        if (parsed is not null
            && parsed.RaftCorners?.Count >= 2
            && string.Equals(parsed.RaftID, known.RaftID, StringComparison.OrdinalIgnoreCase))
        {
            return parsed;
        }

        try
        {
            var computed = calibration.FindRaftID_RR(known.X, known.Y);
            if (computed is not null
                && computed.RaftCorners?.Count >= 2
                && string.Equals(computed.RaftID, known.RaftID, StringComparison.OrdinalIgnoreCase))
            {
                known.ReturnRaft = computed;
                return computed;
            }
        }
        catch
        {
        }

        return parsed;
    }

    /// <summary>
    /// Returns the ID of the first known raft in list order whose clipped box overlaps this raft's
    /// clipped box by at least the threshold fraction of the smaller area.
    /// </summary>
    private static string? GetOverlappingKnownRaftId(
        IReadOnlyList<KnownRaftOverlayGeometry> visibleKnownRafts,
        IReadOnlyList<Point2f> points,
        Size imageSize)
    {
        if (visibleKnownRafts.Count == 0 || points.Count < 2) return null;

        var bounds = ClipProjectedBounds(GetProjectedBounds(points), imageSize);
        if (bounds.Area <= 0f) return null;

        foreach (var known in visibleKnownRafts)
        {
            var overlapArea = GetOverlapArea(bounds, known.Bounds);
            var smallerArea = MathF.Min(bounds.Area, known.Bounds.Area);
            if (smallerArea <= 0f) continue;

            if (overlapArea / smallerArea >= KnownRaftOverlapRatioThreshold)
                return known.RaftId;
        }

        return null;
    }

    /// <summary>
    /// Area of the intersection of two axis-aligned boxes. Width or height is floored at zero when
    /// the boxes do not overlap on that axis.
    /// </summary>
    private static float GetOverlapArea(ProjectedBounds first, ProjectedBounds second)
    {
        var overlapWidth = MathF.Max(0f, MathF.Min(first.MaxX, second.MaxX) - MathF.Max(first.MinX, second.MinX));
        var overlapHeight = MathF.Max(0f, MathF.Min(first.MaxY, second.MaxY) - MathF.Max(first.MinY, second.MinY));
        return overlapWidth * overlapHeight;
    }

    private static void AddKnownRaftOverlaysOnTop(
        List<DrawCommand> commands,
        IReadOnlyList<KnownRaftOverlayGeometry> visibleKnownRafts,
        Size imageSize)
    {
        foreach (var known in visibleKnownRafts)
        {
            AddPolylineSegments(commands, known.Points, imageSize, new ColorRgba(0, 0, 0, 220), 8f);
            AddPolylineSegments(commands, known.Points, imageSize, ColorRgba.CalibrationGreen, 5f);
        }
    }

    /// <summary>
    /// Returns false for null or empty point lists and for non-positive image sizes; otherwise it
    /// tests the clipped bounding box for positive area.
    /// </summary>
    private static bool ProjectedBoundsIntersectImage(IReadOnlyList<Point2f> points, Size imageSize)
    {
        if (points is null || points.Count == 0 || imageSize.Width <= 0 || imageSize.Height <= 0) return false;
        return ProjectedBoundsIntersectImage(GetProjectedBounds(points), imageSize);
    }

    /// <summary>
    /// Axis-aligned box in display coordinates. Width and Height never go below zero, so an
    /// inverted box has zero area.
    /// </summary>
    private readonly record struct ProjectedBounds(float MinX, float MinY, float MaxX, float MaxY)
    {
        public float Width => MathF.Max(0f, MaxX - MinX);
        public float Height => MathF.Max(0f, MaxY - MinY);
        public float Area => Width * Height;
    }

    /// <summary>
    /// Bounds holds the box already clipped to the image, so overlap tests ignore the parts of a
    /// raft that lie off-screen.
    /// </summary>
    private sealed record KnownRaftOverlayGeometry(string RaftId, List<Point2f> Points, ProjectedBounds Bounds);

    private static bool ProjectedBoundsIntersectImage(ProjectedBounds bounds, Size imageSize)
    {
        return ClipProjectedBounds(bounds, imageSize).Area > 0f;
    }

    private static ProjectedBounds GetProjectedBounds(IReadOnlyList<Point2f> points)
    {
        return new ProjectedBounds(
            points.Min(p => p.X),
            points.Min(p => p.Y),
            points.Max(p => p.X),
            points.Max(p => p.Y));
    }

    /// <summary>
    /// Clamps each edge into 0..size. A box that lies completely outside the image, or an image of
    /// zero size, yields an all-zero box with zero area.
    /// </summary>
    private static ProjectedBounds ClipProjectedBounds(ProjectedBounds bounds, Size imageSize)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0)
        {
            return new ProjectedBounds(0f, 0f, 0f, 0f);
        }

        var left = Math.Clamp(bounds.MinX, 0f, imageSize.Width);
        var top = Math.Clamp(bounds.MinY, 0f, imageSize.Height);
        var right = Math.Clamp(bounds.MaxX, 0f, imageSize.Width);
        var bottom = Math.Clamp(bounds.MaxY, 0f, imageSize.Height);

        if (right <= left || bottom <= top)
        {
            return new ProjectedBounds(0f, 0f, 0f, 0f);
        }

        return new ProjectedBounds(left, top, right, bottom);
    }

    /// <summary>
    /// The polyline is kept as one command when all points lie inside the image. Otherwise each
    /// segment is clipped separately, and segments lying entirely outside are dropped, so one
    /// outline may become several two-point polylines.
    /// </summary>
    private static void AddPolylineSegments(
        List<DrawCommand> commands,
        IReadOnlyList<Point2f> points,
        Size imageSize,
        ColorRgba color,
        float thickness)
    {
        if (points is null || points.Count < 2) return;

        if (AllPointsInsideImage(points, imageSize))
        {
            commands.Add(new DrawPolyline(points.ToArray(), color, thickness));
            return;
        }

        for (var i = 1; i < points.Count; i++)
        {
            if (TryClipSegmentToImage(points[i - 1], points[i], imageSize, thickness, out var start, out var end))
            {
                commands.Add(new DrawPolyline(new[] { start, end }, color, thickness));
            }
        }
    }

    /// <summary>
    /// Edges are inclusive, so a point exactly on the width or height still counts as inside.
    /// Zero-size images return false.
    /// </summary>
    private static bool AllPointsInsideImage(IReadOnlyList<Point2f> points, Size imageSize)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0) return false;

        foreach (var point in points)
        {
            if (point.X < 0f || point.Y < 0f || point.X > imageSize.Width || point.Y > imageSize.Height)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Clips the segment to the image rectangle expanded by half the stroke thickness, at least 1
    /// pixel, so strokes that run along an edge stay visible. The four boundary tests trim the
    /// parameter range enter..exit of start + t*(end-start). Example: from (-50,10) to (50,10) with
    /// thickness 2, margin 1 gives enter 0.49, so the clipped start is (-1,10).
    /// </summary>
    private static bool TryClipSegmentToImage(
        Point2f start,
        Point2f end,
        Size imageSize,
        float thickness,
        out Point2f clippedStart,
        out Point2f clippedEnd)
    {
        clippedStart = default;
        clippedEnd = default;
        if (imageSize.Width <= 0 || imageSize.Height <= 0) return false;

        var margin = MathF.Max(1f, thickness * 0.5f);
        var left = -margin;
        var top = -margin;
        var right = imageSize.Width + margin;
        var bottom = imageSize.Height + margin;

        var x = start.X;
        var y = start.Y;
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var enter = 0f;
        var exit = 1f;

        // Each call handles one edge: left, right, top, then bottom. Any failure means no part of
        // the segment lies inside.
        if (!ClipLineBoundary(-dx, x - left, ref enter, ref exit) ||
            !ClipLineBoundary(dx, right - x, ref enter, ref exit) ||
            !ClipLineBoundary(-dy, y - top, ref enter, ref exit) ||
            !ClipLineBoundary(dy, bottom - y, ref enter, ref exit))
        {
            return false;
        }

        clippedStart = new Point2f(x + enter * dx, y + enter * dy);
        clippedEnd = new Point2f(x + exit * dx, y + exit * dy);
        return true;
    }

    /// <summary>
    /// One edge test of parametric line clipping. A direction near zero means the segment runs
    /// parallel to the edge, and it is kept only if it lies on the inner side. A negative direction
    /// marks entry, which raises enter; a positive one marks exit, which lowers exit. The test
    /// fails once enter would exceed exit.
    /// </summary>
    private static bool ClipLineBoundary(float direction, float distance, ref float enter, ref float exit)
    {
        if (MathF.Abs(direction) < 1e-4f)
        {
            return distance >= 0f;
        }

        var ratio = distance / direction;
        if (direction < 0f)
        {
            if (ratio > exit) return false;
            if (ratio > enter) enter = ratio;
        }
        else
        {
            if (ratio < enter) return false;
            if (ratio < exit) exit = ratio;
        }

        return true;
    }

    /// <summary>
    /// The centre is moved by half the size to get the top-left corner. Example: centre (100,100)
    /// with the default size 60 gives (70,70).
    /// </summary>
    public static DrawRectangle BuildDragSquare(Point2f center, float size = 60f)
    {
        return new DrawRectangle(
            new Point2f(center.X - (size * 0.5f), center.Y - (size * 0.5f)),
            size,
            size,
            new ColorRgba(0, 0, 0, 150),
            ColorRgba.Yellow,
            3f);
    }

    public IReadOnlyList<DrawCommand> BuildRegionOverlay(Size imageSize, FIVE.VelveRia.XDCE_Image? image)
    {
        // Uses all of the image's rafts as the regions.
        return BuildRegionOverlay(imageSize, image, image?.Rafts?.Values);
    }

    public IReadOnlyList<DrawCommand> BuildRegionOverlay(
        Size imageSize,
        FIVE.VelveRia.XDCE_Image? image,
        IEnumerable<FIVE.VelveRia.xI_RaftInfo>? regions)
    {
        // Each region with a raft that projects to at least two points becomes a thin yellow
        // closed outline. Null regions and rafts without corners are skipped.
        if (image is null || regions is null) return Array.Empty<DrawCommand>();

        var commands = new List<DrawCommand>();
        foreach (var region in regions)
        {
            var raft = region?.RR;
            if (raft is null) continue;
            var points = ProjectRaftCorners(imageSize, image, raft);
            if (points.Count < 2) continue;
            commands.Add(new DrawPolyline(points.ToArray(), ColorRgba.Yellow, 1f));
        }
        return commands;
    }

    public IReadOnlyList<DrawCommand> BuildCheckPointCommands(FIVE.VelveRia.XDCE_Image? image, Size imageSize, ImageCheck_PointList? pointList)
    {
        if (image is null || pointList is null) return Array.Empty<DrawCommand>();

        // Selects points for this image's well row, well column and FOV, and draws nothing when
        // none are found.
        var points = pointList.FromDictionary(image.Well_Row, image.Well_Column, image.FOV, 1);
        if (points.Count == 0) return Array.Empty<DrawCommand>();

        // Fallback colours are built once from the whole point list, so each annotation class
        // keeps the same colour across points.
        var colors = BuildFallbackAnnotationColors(pointList);
        var commands = new List<DrawCommand>(points.Count);
        foreach (var point in points)
        {
            // Points with a valid region are drawn as the region outline centred at the point's
            // fractional position. All other points become 4.5-pixel dots at fraction times
            // display size.
            if (point.Region?.IsValid == true)
            {
                commands.Add(BuildAnnotationRegionCommand(
                    point.Region,
                    point.PixelX_Fraction,
                    point.PixelY_Fraction,
                    imageSize.Width,
                    imageSize.Height,
                    GetImageCheckPointColor(point, colors)));
            }
            else
            {
                commands.Add(new DrawDot(
                    new Point2f((float)(point.PixelX_Fraction * imageSize.Width), (float)(point.PixelY_Fraction * imageSize.Height)),
                    4.5f,
                    GetImageCheckPointColor(point, colors)));
            }
        }

        return commands;
    }

    internal static DrawPolyline BuildAnnotationRegionCommand(
        ImageCheckRegion region,
        double centerX,
        double centerY,
        double imageWidth,
        double imageHeight,
        ColorRgba color)
    {
        var outline = region.Outline(centerX, centerY, imageWidth, imageHeight);
        // One extra slot is reserved to repeat the first vertex, which closes the outline. An
        // empty outline produces an empty point array.
        var points = new Point2f[outline.Count + (outline.Count > 0 ? 1 : 0)];
        for (var i = 0; i < outline.Count; i++)
            points[i] = new Point2f((float)outline[i].X, (float)outline[i].Y);
        if (outline.Count > 0)
            points[^1] = points[0];

        return new DrawPolyline(points, color, 2f) { IsAnnotation = true };
    }

    /// <summary>
    /// Only the first annotation decides the colour. A usable stored colour comes first, then the
    /// fallback colour for its trimmed value. Without either, bad points are red and all others
    /// light green.
    /// </summary>
    internal static ColorRgba GetImageCheckPointColor(ImageCheck_Point point, IReadOnlyDictionary<string, ColorRgba> fallbackColors)
    {
        var annotation = point.Annotations?.FirstOrDefault();
        if (annotation is not null)
        {
            var color = annotation.Color;
            if (ShouldUsePersistedAnnotationColor(annotation, color))
                return ColorRgba.FromArgb(color.ToArgb());

            var value = annotation.Value?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(value) && fallbackColors.TryGetValue(value.Trim(), out var fallback))
                return fallback;
        }

        return point.IsBad ? ColorRgba.Red : ColorRgba.LightGreen;
    }

    /// <summary>
    /// Keys are compared without case, and the first occurrence of each value wins. Good and Bad
    /// values are skipped, so those points keep the red or green default.
    /// </summary>
    internal static Dictionary<string, ColorRgba> BuildFallbackAnnotationColors(ImageCheck_PointList pointList)
    {
        var result = new Dictionary<string, ColorRgba>(StringComparer.OrdinalIgnoreCase);
        if (pointList?.Points is null) return result;

        foreach (var point in pointList.Points)
        {
            if (point?.Annotations is null) continue;
            foreach (var annotation in point.Annotations)
            {
                var value = annotation?.Value?.ToString()?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(value) || IsGoodOrBad(value) || result.ContainsKey(value)) continue;

                var color = annotation!.Color;
                if (ShouldUsePersistedAnnotationColor(annotation, color))
                {
                    result[value] = ColorRgba.FromArgb(color.ToArgb());
                    continue;
                }

                // The palette index is the number of classes already recorded, including those
                // that kept a stored colour. So the third distinct class gets palette entry 2 even
                // if an earlier class kept its stored colour.
                result[value] = ColorRgbaFromHex(GenerateFallbackAnnotationColor(result.Count, value));
            }
        }

        return result;
    }

    /// <summary>
    /// Rejects empty and MintCream colours. White is accepted only for annotations named SEG ONNX;
    /// for any other annotation, white falls through to the fallback colour.
    /// </summary>
    private static bool ShouldUsePersistedAnnotationColor(ImageCheck_Annotation annotation, Scalar color)
    {
        if (color.IsEmpty || color.ToArgb() == Scalar.MintCream.ToArgb()) return false;
        if (color.ToArgb() == Scalar.White.ToArgb()
            && !string.Equals(annotation.Name, "SEG ONNX", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    private static bool IsGoodOrBad(string value)
    {
        return string.Equals(value, ImageCheck_Annotation.Good.Value?.ToString(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, ImageCheck_Annotation.Bad.Value?.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first palette entries go by index. After that, a hue comes from the name's
    /// case-insensitive hash modulo 280. Hues above 80 are moved up by 60, so hues 81 to 140 never
    /// occur. Example: a hash remainder of 100 gives hue 160.
    /// </summary>
    private static string GenerateFallbackAnnotationColor(int index, string className)
    {
        if (index >= 0 && index < AnnotationClassPalette.Length)
            return AnnotationClassPalette[index];

        var hue = Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(className ?? "") % 280);
        if (hue > 80) hue += 60;
        return HslToHex(hue, 0.78, 0.58);
    }

    /// <summary>
    /// Standard HSL to RGB conversion returning six uppercase hex digits without '#'. Example: hue
    /// 160 with s 0.78 and l 0.58 gives c 0.6552, x 0.4368 and m 0.2524, which becomes 40E7B0.
    /// </summary>
    private static string HslToHex(double hue, double saturation, double lightness)
    {
        var c = (1 - Math.Abs((2 * lightness) - 1)) * saturation;
        var x = c * (1 - Math.Abs(((hue / 60) % 2) - 1));
        var m = lightness - (c / 2);
        var (r, g, b) = hue switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x)
        };
        var rr = (int)Math.Round((r + m) * 255);
        var gg = (int)Math.Round((g + m) * 255);
        var bb = (int)Math.Round((b + m) * 255);
        return $"{Math.Clamp(rr, 0, 255):X2}{Math.Clamp(gg, 0, 255):X2}{Math.Clamp(bb, 0, 255):X2}";
    }

    private static ColorRgba ColorRgbaFromHex(string hex)
    {
        // Accepts exactly six hex digits, with an optional leading '#'. Anything else falls back
        // to yellow.
        var sanit = (hex ?? "").Trim().TrimStart('#');
        if (sanit.Length == 6
            && byte.TryParse(sanit[..2], NumberStyles.HexNumber, null, out var r)
            && byte.TryParse(sanit.Substring(2, 2), NumberStyles.HexNumber, null, out var g)
            && byte.TryParse(sanit.Substring(4, 2), NumberStyles.HexNumber, null, out var b))
        {
            return new ColorRgba(r, g, b, 255);
        }

        return ColorRgba.Yellow;
    }

    /// <summary>
    /// Returns the projected corners plus a copy of the first corner, which closes the outline. No
    /// corners gives an empty list, which callers treat as nothing to draw.
    /// </summary>
    private static List<Point2f> ProjectRaftCorners(Size imageSize, FIVE.VelveRia.XDCE_Image image, ReturnRaft? raft)
    {
        if (raft?.RaftCorners is null || raft.RaftCorners.Count == 0)
            return new List<Point2f>();

        var result = new List<Point2f>(raft.RaftCorners.Count + 1);
        foreach (var corner in raft.RaftCorners)
            result.Add(ProjectPlatePoint(imageSize, image, corner.Item1, corner.Item2));

        if (result.Count > 0)
            result.Add(result[0]);

        return result;
    }

    /// <summary>
    /// Subtracts the image's plate origin, divides by micrometres per pixel to get field pixels,
    /// divides by the field size (at least 1) to get a fraction, then scales to the display size.
    /// Example: plate X 1000, origin 900 and 0.5 um per pixel give 200 pixels; on a 2000-pixel
    /// field that is 0.1, which is 80 on an 800-wide display.
    /// </summary>
    public static Point2f ProjectPlatePoint(Size imageSize, FIVE.VelveRia.XDCE_Image image, double platePointX, double platePointY)
    {
        var parentXDCE = (XDCE)image.Parent;
        var pixelWidth = parentXDCE.PixelWidth_in_um;
        var pixelHeight = parentXDCE.PixelHeight_in_um;
        var fieldImageWidth = parentXDCE.ImageWidth_in_Pixels;
        var fieldImageHeight = parentXDCE.ImageHeight_in_Pixels;

        var imagePixelX = (float)((platePointX - image.PlateX_um) / pixelWidth);
        var imagePixelY = (float)((platePointY - image.PlateY_um) / pixelHeight);
        var fractionX = imagePixelX / Math.Max(1f, fieldImageWidth);
        var fractionY = imagePixelY / Math.Max(1f, fieldImageHeight);
        return new Point2f(imageSize.Width * fractionX, imageSize.Height * fractionY);
    }

    /// <summary>
    /// Needs at least three corners, otherwise it returns the default point at the origin. It
    /// projects the raft's full-resolution centre rather than averaging corners.
    /// </summary>
    public static Point2f ProjectRaftCenter(Size imageSize, FIVE.VelveRia.XDCE_Image image, ReturnRaft? raft)
    {
        if (raft?.RaftCorners is null || raft.RaftCorners.Count < 3)
            return default;

        var fullCenter = raft.RaftCenterFull;
        return ProjectPlatePoint(imageSize, image, fullCenter.X, fullCenter.Y);
    }

    /// <summary>
    /// Takes the midpoint of points 0 and 2, which are opposite corners of a four-corner outline.
    /// With fewer than three points, it returns the first point or the default.
    /// </summary>
    private static Point2f GetRaftCenter(IReadOnlyList<Point2f> points)
    {
        if (points.Count >= 3)
        {
            return new Point2f(
                (points[0].X + points[2].X) * 0.5f,
                (points[0].Y + points[2].Y) * 0.5f);
        }

        return points.Count > 0 ? points[0] : default;
    }

    /// <summary>
    /// Stores the click as fractions of the surface size, or 0 when that dimension is zero,
    /// together with the plate position and the image's well, FOV, wavelength and time point. The
    /// point is appended to pointList, and the returned count is the list size after the addition.
    /// </summary>
    public AddImageCheckPointResult AddImageCheckPoint(
        double fullX,
        double fullY,
        Size surfaceSize,
        FIVE.VelveRia.XDCE_Image image,
        ReturnRaft? raft,
        PointerEvent pointer,
        bool mouseModifierIgnore,
        char mouseModifierKey,
        ImageCheck_PointList pointList,
        string? customAnnotationText = null,
        Scalar? customAnnotationColor = null,
        ImageCheckScope annotationScope = ImageCheckScope.FOV)
    {
        var point = new ImageCheck_Point
        {
            PixelX_Fraction = surfaceSize.Width <= 0 ? 0f : pointer.Position.X / surfaceSize.Width,
            PixelY_Fraction = surfaceSize.Height <= 0 ? 0f : pointer.Position.Y / surfaceSize.Height,
            Plate_Xum = fullX,
            Plate_Yum = fullY,
            WaveLength = image.wavelength,
            TimePoint = image.TimeSeriesOrder,
            Well_Row = image.Well_Row,
            Well_Col = image.Well_Column.ToString(),
            FOV = image.FOV,
            RaftID = raft?.RaftID,
            PlateID = ((XDCE_ImageGroup)image.Parent)?.ParentFolder?.PlateID ?? ""
        };

        // Each new point carries exactly one annotation when it is created.
        var annotation = CreateImageCheckAnnotation(pointer, customAnnotationText, customAnnotationColor, annotationScope);
        point.Add(annotation);

        pointList.Add(point);
        return new AddImageCheckPointResult(pointList.Count, point);
    }

    private static ImageCheck_Annotation CreateImageCheckAnnotation(
        PointerEvent pointer,
        string? customAnnotationText,
        Scalar? customAnnotationColor,
        ImageCheckScope annotationScope)
    {
        // Non-blank custom text, after trimming, takes precedence over the mouse button. It
        // creates a Manual annotation coloured yellow unless a colour is given, with a NaN score.
        var customText = (customAnnotationText ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(customText))
        {
            return new ImageCheck_Annotation
            {
                Name = "Manual",
                Origin = AnnotationOrigin.ManualNew,
                Scope = annotationScope,
                Value = customText,
                Color = customAnnotationColor ?? Scalar.Yellow,
                Score = float.NaN,
                Ignore = false
            };
        }

        // A right click gives the Bad template; every other button gives Good.
        var baseAnnotation = pointer.Button == PointerButton.Right
            ? ImageCheck_Annotation.Bad
            : ImageCheck_Annotation.Good;

        // The template's fields are copied into a new instance, so Origin and Scope are set on
        // this point's annotation and not on the shared Good or Bad object.
        return new ImageCheck_Annotation
        {
            Name = baseAnnotation.Name,
            Origin = AnnotationOrigin.ManualNew,
            Scope = annotationScope,
            Value = baseAnnotation.Value,
            Default_Key = baseAnnotation.Default_Key,
            Default_Button = baseAnnotation.Default_Button,
            Score = baseAnnotation.Score,
            Note = baseAnnotation.Note,
            Ignore = baseAnnotation.Ignore,
            Color = baseAnnotation.Color
        };
    }

    /// <summary>
    /// Colours for the first eight fallback annotation classes in order of first appearance, stored
    /// as six hex digits in the form ColorRgbaFromHex reads.
    /// </summary>
    private static readonly string[] AnnotationClassPalette =
    {
        "FF00FF",
        "00FFFF",
        "FFFF00",
        "FFFFFF",
        "FF8C00",
        "3070FF",
        "4B35C8",
        "A65E2E"
    };
}
