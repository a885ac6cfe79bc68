using OpenCvSharp;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Estimates the stage displacement between two time points' fields.
/// 
/// The scene motion is mostly a rigid stage translation, so its phase correlation is a sharp
/// spike. Once the bulk shift is known, matching a small template around each region within
/// a window placed by that shift finds the region's local residual motion.
/// </summary>
public static class TimeRegionRegistration
{
    /// <summary>A correlation below this indicates no usable match.</summary>
    public const double MinimumResponse = 0.5;

    /// <summary>The smallest template worth correlating, in pixels.</summary>
    public const int MinimumTemplate = 16;

    /// <summary>
    /// The largest template used for per-region shifts. A cell's footprint need not fill it.
    /// </summary>
    public const int MaximumTemplate = 160;

    /// <summary>
    /// Extra pixels searched around the expected position. Sized for residual drift across
    /// the time series; too small a window and the match clamps at its edge.
    /// </summary>
    public const int MinimumSearchMargin = 8;

    /// <summary>
    /// The whole-field shift between two time points, as (dx, dy, response), or null when
    /// the fields differ in size, are too small, lack contrast, have no usable match, or
    /// the shift exceeds a quarter of the field.
    /// </summary>
    public static (double Dx, double Dy, double Response)? FieldShift(TimeRegionImage first, TimeRegionImage later)
    {
        // Equal sizes are needed because phase correlation and the shared Hanning window take one
        // size for both fields; below the minimum template there is too little to correlate.
        if (first.Width != later.Width || first.Height != later.Height ||
            first.Width < MinimumTemplate || first.Height < MinimumTemplate)
        {
            return null;
        }

        // The pixels are loaded as 16-bit single-channel matrices, so Pixels must hold exactly
        // Width times Height values in row-major order.
        using var firstRaw = new Mat(first.Height, first.Width, MatType.CV_16UC1);
        using var laterRaw = new Mat(later.Height, later.Width, MatType.CV_16UC1);
        firstRaw.SetArray(first.Pixels);
        laterRaw.SetArray(later.Pixels);

        using var firstFloat = new Mat();
        using var laterFloat = new Mat();
        // Phase correlation needs floating-point input, and the mean subtraction below would clip
        // to zero if done on unsigned pixels.
        firstRaw.ConvertTo(firstFloat, MatType.CV_32FC1);
        laterRaw.ConvertTo(laterFloat, MatType.CV_32FC1);

        // An unexposed or subtracted field has no contrast to correlate.
        Cv2.MeanStdDev(firstFloat, out var firstMean, out var firstSpread);
        Cv2.MeanStdDev(laterFloat, out var laterMean, out var laterSpread);
        // A spread under one grey level means the field is essentially flat, and its correlation
        // peak would be noise.
        if (firstSpread.Val0 < 1 || laterSpread.Val0 < 1)
        {
            return null;
        }

        // Background differences otherwise dominate the correlation peak.
        Cv2.Subtract(firstFloat, firstMean, firstFloat);
        Cv2.Subtract(laterFloat, laterMean, laterFloat);

        using var window = new Mat();
        // The window tapers the field edges to zero so the implied wrap-around of the Fourier
        // transform does not add a false peak at zero shift.
        Cv2.CreateHanningWindow(window, firstFloat.Size(), MatType.CV_32FC1);

        // The returned shift is how far the later field moved relative to the first, with a
        // sub-pixel fraction.
        var shift = Cv2.PhaseCorrelate(firstFloat, laterFloat, window, out var response);

        // A shift beyond a quarter of the field is not taken as a plausible stage move.
        if (!double.IsFinite(shift.X) || !double.IsFinite(shift.Y) || !(response >= MinimumResponse) ||
            Math.Abs(shift.X) > first.Width / 4.0 || Math.Abs(shift.Y) > first.Height / 4.0)
        {
            return null;
        }

        return (shift.X, shift.Y, response);
    }

    /// <summary>
    /// A square template size for a roughly circular region, with some context around it
    /// so its surroundings anchor the match when the region itself is nearly featureless.
    /// </summary>
    public static int TemplateSizeFor(double radius) =>
        Math.Clamp((int)Math.Ceiling(2.5 * radius), MinimumTemplate, MaximumTemplate);

    /// <summary>
    /// The larger radius of a circle or ellipse, otherwise half the larger extent of the
    /// region's vertices.
    /// </summary>
    public static double RadiusOf(TimeRegion region)
    {
        // A circle or ellipse already knows its radii.
        if (region.Shape is TimeRegionShape.Circle or TimeRegionShape.Ellipse)
        {
            // Only the larger radius is kept so the template covers the whole region along its
            // long axis.
            var (_, _, minor, major) = TimeRegionGeometry.Radii(region.Shape, region.Vertices);
            return Math.Max(minor, major);
        }

        // The sentinels make an empty vertex list give a negative extent, which TemplateSizeFor
        // then raises to MinimumTemplate.
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        foreach (var vertex in region.Vertices)
        {
            minX = Math.Min(minX, vertex.X);
            maxX = Math.Max(maxX, vertex.X);
            minY = Math.Min(minY, vertex.Y);
            maxY = Math.Max(maxY, vertex.Y);
        }

        return Math.Max(maxX - minX, maxY - minY) / 2;
    }

    /// <summary>
    /// The motion of a region's surroundings between two time points, in pixels, as
    /// (dx, dy, response), or null when the fields differ in size, the search window is too
    /// small, or the match is without a usable peak.
    /// 
    /// The template is taken around the region's position in <paramref name="first"/>; the
    /// search covers the displacement predicted by the whole-field shift, grown by
    /// <paramref name="searchMargin"/> so residual motion beyond it is still found.
    /// 
    /// The template and search window are clamped inside the field rather than failing, so
    /// a position near the border is reported with what is recoverable. The caller should
    /// reject results too close to the border to be trusted.
    /// </summary>
    public static (double Dx, double Dy, double Response)? Shift(
        TimeRegionImage first,
        TimeRegionImage later,
        double cx,
        double cy,
        double expectedDx,
        double expectedDy,
        int templateSize,
        int searchMargin)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(later);
        if (first.Width != later.Width || first.Height != later.Height)
        {
            return null;
        }

        // The template is capped at half the shorter side so a search window larger than it still
        // fits inside the field.
        int size = Math.Min(templateSize, Math.Min(first.Width, first.Height) / 2);
        // At least one pixel of margin keeps the correlation result larger than a single sample,
        // so a peak can be located.
        int margin = Math.Max(1, searchMargin);
        // A template under 4 pixels carries too little structure for a normalised correlation to
        // mean anything.
        if (size < 4)
        {
            return null;
        }

        // The template, centered on the region, kept fully inside the first time point.
        int templateLeft = Math.Clamp((int)Math.Round(cx) - size / 2, 0, first.Width - size);
        int templateTop = Math.Clamp((int)Math.Round(cy) - size / 2, 0, first.Height - size);

        // The window starts at the template's corner moved by the expected shift, less the margin;
        // for example a template at 100 with expectedDx 12.4 and margin 8 starts the window at
        // 104.
        int searchLeft = Math.Clamp(templateLeft + (int)Math.Round(expectedDx) - margin, 0, later.Width - size);
        int searchTop = Math.Clamp(templateTop + (int)Math.Round(expectedDy) - margin, 0, later.Height - size);
        // The right and bottom edges are clamped no lower than size so a window pushed off the
        // field still has room for the template.
        int searchRight = Math.Clamp(templateLeft + (int)Math.Round(expectedDx) + margin + size, size, later.Width);
        int searchBottom = Math.Clamp(templateTop + (int)Math.Round(expectedDy) + margin + size, size, later.Height);

        // Clamping at a border can shrink the window to barely the template; at least two extra
        // pixels are needed for a peak with neighbours on both sides.
        if (searchRight - searchLeft < size + 2 || searchBottom - searchTop < size + 2)
        {
            return null;
        }

        using var template = Crop(first, templateLeft, templateTop, size, size);
        using var search = Crop(later, searchLeft, searchTop, searchRight - searchLeft, searchBottom - searchTop);

        using var result = new Mat();
        // Normalised correlation coefficient keeps the response in the range -1 to 1, so
        // MinimumResponse has the same meaning for every region and brightness.
        Cv2.MatchTemplate(search, template, result, TemplateMatchModes.CCoeffNormed);
        Cv2.MinMaxLoc(result, out _, out double response, out _, out var peak);
        if (!(response >= MinimumResponse))
        {
            return null;
        }

        // The peak lies on whole pixels. A parabola through the peak and its neighbours
        // recovers the fraction.
        var indexer = result.GetGenericIndexer<float>();
        double subX = peak.X;
        double subY = peak.Y;
        // Refinement needs a neighbour on both sides, so a peak on the result's edge keeps its
        // whole-pixel position.
        if (peak.X > 0 && peak.X < result.Cols - 1)
        {
            subX += Vertex(indexer[peak.Y, peak.X - 1], indexer[peak.Y, peak.X], indexer[peak.Y, peak.X + 1]);
        }

        if (peak.Y > 0 && peak.Y < result.Rows - 1)
        {
            subY += Vertex(indexer[peak.Y - 1, peak.X], indexer[peak.Y, peak.X], indexer[peak.Y + 1, peak.X]);
        }

        // Relative to where the template actually sits, not where the window started.
        return (searchLeft + subX - templateLeft, searchTop + subY - templateTop, response);
    }

    /// <summary>
    /// The sub-pixel offset of the peak of a parabola through three equally-spaced samples,
    /// or 0 when they are not concave. Clamped: a flat-topped correlation surface is common
    /// and its vertex is otherwise unconstrained.
    /// </summary>
    private static double Vertex(double left, double middle, double right)
    {
        // The second difference is negative only for a peak; zero or positive means flat or a
        // trough, where the vertex formula fails or misleads.
        double curvature = left - 2 * middle + right;
        if (!(curvature < 0))
        {
            return 0;
        }

        // For example samples 0.8, 1.0 and 0.9 give curvature -0.3 and an offset of 0.167 toward
        // the higher neighbour.
        return Math.Clamp(0.5 * (left - right) / curvature, -0.5, 0.5);
    }

    /// <summary>The pixels at a region of the field, as floats ready for correlation.</summary>
    private static Mat Crop(TimeRegionImage image, int left, int top, int width, int height)
    {
        var crop = new Mat(height, width, MatType.CV_32FC1);
        var indexer = crop.GetGenericIndexer<float>();

        for (int y = 0; y < height; y++)
        {
            // Pixels is row-major with a stride of Width; the caller must keep the rectangle
            // inside the field, as nothing is checked here.
            int source = (top + y) * image.Width + left;
            for (int x = 0; x < width; x++)
            {
                indexer[y, x] = image.Pixels[source + x];
            }
        }

        return crop;
    }
}
