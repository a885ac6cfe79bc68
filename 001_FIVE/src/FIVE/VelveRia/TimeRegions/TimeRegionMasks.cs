using DORNEVIA.Seg;
using DORNEVIA.Utilities;
using OpenCvSharp;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Reuses the main app's nuclei display pipeline to generate editable, field-centre aware time-course masks.
/// </summary>
public static class TimeRegionMasks
{
    public const double BackgroundRadiusPerObjectRadius = 1.5;
    public const double MinimumSplitCoverage = 0.5;
    public const int OversizedClumpFactor = 5;

    /// <summary>
    /// The background radius, in binned pixels, for the split pass: a multiple of the median object radius found, or 0 when nothing was found.
    /// </summary>
    public static int BackgroundRadiusFor(IReadOnlyList<TimeRegionFoundField> fields, int bin)
    {
        var radii = new List<double>();
        foreach (var field in fields)
            foreach (var ellipse in field.Ellipses)
                radii.Add(Math.Sqrt(ellipse.Rx * ellipse.Ry));
        // Returning 0 tells FindPlateWithBackground to skip both extra passes.
        if (radii.Count == 0) return 0;
        radii.Sort();
        var middle = radii.Count / 2;
        // With an even count the median is the mean of the two middle values. Example: radii 4, 6,
        // 8, 10 give (6 + 8) / 2 = 7.
        var median = radii.Count % 2 == 1 ? radii[middle] : (radii[middle - 1] + radii[middle]) / 2.0;
        // Takes 1.5 times the median radius and converts it to binned pixels, never below 1.
        // Example: a median of 12 at bin 2 gives round(9) = 9. The median radius here is the
        // geometric mean of Rx and Ry.
        return Math.Max(1, (int)Math.Round(BackgroundRadiusPerObjectRadius * median / Math.Max(1, bin)));
    }

    /// <summary>
    /// Finds the masks, then looks again for oversized clumps and for touching objects with a background radius taken from the
    /// objects found, and splits the masks that the smaller pieces cover.
    /// </summary>
    public static (IReadOnlyList<TimeRegionFoundField> Fields, int BackgroundRadius, int Split) FindPlateWithBackground(
        INCELL_Folder folder,
        int wavelength,
        CropImageSettings settings,
        wvDisplayParams display,
        string? wellLabel = null,
        IProgress<TimeRegionBatchProgress>? progress = null,
        CancellationToken cancellationToken = default,
        int maxParallel = 0,
        int? fov = null)
    {
        var baseSettings = new CropImageSettings(settings);
        var found = FindPlate(folder, wavelength, baseSettings, display, wellLabel, progress, cancellationToken, null, maxParallel, fov, "Finding masks");
        var radius = BackgroundRadiusFor(found, baseSettings.SegDI_BinFactor);
        // Nothing was found, so there is no object size to base a background radius on. The first
        // pass is returned as it stands.
        if (radius == 0) return (found, 0, 0);
        // The clump pass allows objects five times the normal maximum area. It divides any
        // adaptive clump limit by the same factor, but keeps it at 2 or above, so large merged
        // blobs surface as single objects. The checked multiply throws on overflow instead of
        // wrapping to a small or negative limit.
        var clumpSettings = new CropImageSettings(baseSettings)
        {
            MaxAreaPixels = checked(baseSettings.MaxAreaPixels * OversizedClumpFactor),
            AdaptiveOtsuClumpLimit = baseSettings.AdaptiveOtsuClumpLimit > 0
                ? Math.Max(2.0, baseSettings.AdaptiveOtsuClumpLimit / OversizedClumpFactor)
                : 0.0,
        };
        var oversized = FindPlate(folder, wavelength, clumpSettings, display, wellLabel, progress, cancellationToken, null, maxParallel, fov, "Looking for oversized clumps");
        wvDisplayParam? objectChannel = null;
        foreach (var parameter in display.List)
            if (parameter is not null && parameter.wvIdx == wavelength) { objectChannel = parameter; break; }
        // The split pass starts from the caller's settings, not the clump settings, so the size
        // limits stay normal. Only the background radius is overridden.
        var splitSettings = AdaptiveSettings(settings, null, objectChannel);
        splitSettings.AdaptiveOtsuBackgroundRadius = radius;
        var pieces = FindPlate(folder, wavelength, splitSettings, display, wellLabel, progress, cancellationToken, null, maxParallel, fov, "Splitting touching objects");
        // The order matters. Ordinary masks claim pieces first, then clumps that no mask overlaps
        // try the leftover pieces.
        return (SplitWithPieces(found, pieces, out var split, oversized), radius, split);
    }

    /// <summary>
    /// Replaces each mask by the pieces whose centres it holds, when there are at least two of them and they cover enough of it;
    /// oversized clumps that no mask overlaps are split the same way.
    /// </summary>
    public static IReadOnlyList<TimeRegionFoundField> SplitWithPieces(
        IReadOnlyList<TimeRegionFoundField> found,
        IReadOnlyList<TimeRegionFoundField> pieces,
        out int split,
        IReadOnlyList<TimeRegionFoundField>? oversized = null)
    {
        bool TrySplit(TimeRegionEllipse whole, IReadOnlyList<TimeRegionEllipse> candidates, bool[] used, List<TimeRegionEllipse> into)
        {
            var inside = new List<int>();
            var area = 0.0;
            for (var i = 0; i < candidates.Count; i++)
            {
                if (used[i] || !ContainsPoint(whole, candidates[i].Cx, candidates[i].Cy)) continue;
                inside.Add(i);
                area += candidates[i].Rx * candidates[i].Ry;
            }
            // A split needs at least two piece centres inside the whole. Their summed Rx*Ry must
            // also reach half of the whole's Rx*Ry. Since pi cancels, this compares ellipse areas.
            // Example: a whole of 10 by 8 (80) needs pieces totalling at least 40.
            if (inside.Count < 2 || area < MinimumSplitCoverage * whole.Rx * whole.Ry) return false;
            foreach (var i in inside)
            {
                // Marking a piece as used stops it being handed to a second mask or clump in the
                // same field.
                used[i] = true;
                into.Add(candidates[i]);
            }
            return true;
        }

        split = 0;
        var piecesByField = new Dictionary<string, IReadOnlyList<TimeRegionEllipse>>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in pieces)
            piecesByField[TimeRegionExport.DriftKey(field.Image.WellLabel, field.Image.FOV)] = field.Ellipses;
        var oversizedByField = new Dictionary<string, IReadOnlyList<TimeRegionEllipse>>(StringComparer.OrdinalIgnoreCase);
        if (oversized is not null)
            foreach (var field in oversized)
                oversizedByField[TimeRegionExport.DriftKey(field.Image.WellLabel, field.Image.FOV)] = field.Ellipses;
        var result = new List<TimeRegionFoundField>(found.Count);
        foreach (var field in found)
        {
            var key = TimeRegionExport.DriftKey(field.Image.WellLabel, field.Image.FOV);
            // If a field has no pieces, or its list of pieces is empty, it passes through
            // unchanged.
            if (!piecesByField.TryGetValue(key, out var candidates) || candidates.Count == 0)
            {
                result.Add(field);
                continue;
            }
            // The used flags are shared across the masks and the clumps of one field, and they
            // reset per field.
            var used = new bool[candidates.Count];
            var ellipses = new List<TimeRegionEllipse>(field.Ellipses.Count);
            foreach (var ellipse in field.Ellipses)
            {
                if (TrySplit(ellipse, candidates, used, ellipses)) split++;
                else ellipses.Add(ellipse);
            }
            if (oversizedByField.TryGetValue(key, out var clumps))
            {
                foreach (var clump in clumps)
                {
                    var overlaps = false;
                    // The check runs against the original masks in field.Ellipses, not the split
                    // result being built.
                    foreach (var ellipse in field.Ellipses)
                    {
                        // A clump counts as already found when either centre lies inside the other
                        // shape. Only clumps that no original mask overlaps are split into new
                        // regions. An overlapping clump is dropped, even if it could not be split.
                        if (ContainsPoint(ellipse, clump.Cx, clump.Cy) || ContainsPoint(clump, ellipse.Cx, ellipse.Cy))
                        {
                            overlaps = true;
                            break;
                        }
                    }
                    if (!overlaps && TrySplit(clump, candidates, used, ellipses)) split++;
                }
            }
            result.Add(new TimeRegionFoundField(field.Image, ellipses));
        }
        return result;
    }

    /// <summary>
    /// This rotates the point into the ellipse's own axes and tests (u/Rx)² + (v/Ry)² &lt;= 1.
    /// Points on the boundary count as inside. A radius of zero is clamped to 1e-9 to avoid
    /// dividing by zero.
    /// </summary>
    private static bool ContainsPoint(TimeRegionEllipse ellipse, double x, double y)
    {
        var cos = Math.Cos(ellipse.Angle);
        var sin = Math.Sin(ellipse.Angle);
        var dx = x - ellipse.Cx;
        var dy = y - ellipse.Cy;
        // Angle is used as radians by Math.Cos and Math.Sin.
        var u = (dx * cos + dy * sin) / Math.Max(1e-9, ellipse.Rx);
        var v = (-dx * sin + dy * cos) / Math.Max(1e-9, ellipse.Ry);
        return u * u + v * v <= 1.0;
    }

    /// <summary>
    /// Segments the earliest time point of each field at the given wavelength, optionally limited
    /// to one well and one FOV. Results keep plan order whatever the parallel scheduling. When a
    /// detector is given, it replaces FindEllipses.
    /// </summary>
    public static IReadOnlyList<TimeRegionFoundField> FindPlate(
        INCELL_Folder folder,
        int wavelength,
        CropImageSettings settings,
        wvDisplayParams display,
        string? wellLabel = null,
        IProgress<TimeRegionBatchProgress>? progress = null,
        CancellationToken cancellationToken = default,
        Func<XDCE_Image, XDCE_ImageGroup, IReadOnlyList<TimeRegionEllipse>>? detector = null,
        int maxParallel = 0,
        int? fov = null,
        string phase = "Finding masks")
    {
        progress?.Report(TimeRegionBatchProgress.Busy("Preparing mask search"));
        var plan = new List<(XDCE_Image Image, XDCE_ImageGroup Well)>();
        var expected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (folder.XDCE?.Wells is not null)
        {
            foreach (var pair in folder.XDCE.Wells)
            {
                if (wellLabel is not null && !string.Equals(wellLabel, pair.Key, StringComparison.OrdinalIgnoreCase)) continue;
                var chosen = new SortedDictionary<int, XDCE_Image>();
                foreach (var image in pair.Value.Images)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A null image is skipped, because its null-conditional wavelength never
                    // equals an int.
                    if (image?.wavelength != wavelength || (fov.HasValue && image.FOV != fov.Value)) continue;
                    // This keeps the lowest TimeSeriesOrder per FOV, so each field is detected
                    // once, on its first time point. When orders are equal, the first one seen
                    // wins.
                    if (!chosen.TryGetValue(image.FOV, out var existing) || image.TimeSeriesOrder < existing.TimeSeriesOrder)
                        chosen[image.FOV] = image;
                }
                // The per-well expected count feeds the progress tracker. A well with no matching
                // images records 0.
                expected[pair.Key] = chosen.Count;
                foreach (var image in chosen.Values) plan.Add((image, pair.Value));
            }
        }
        var tracker = new TimeRegionProgressTracker(expected, phase, "fields", progress);
        // Each parallel task writes only its own index, so the array needs no locking.
        var found = new TimeRegionFoundField[plan.Count];
        TimeRegionBatch.Run(plan.Count, maxParallel, (i, _) =>
        {
            var item = plan[i];
            var ellipses = detector is null ? FindEllipses(settings, display, item.Image, item.Well) : detector(item.Image, item.Well);
            found[i] = new(item.Image, ellipses);
            tracker.Complete(item.Image.WellLabel);
        }, cancellationToken);
        return found;
    }

    /// <summary>
    /// Adds a region for each mask whose centre no region of its field contains, displacing none of them.
    /// </summary>
    public static List<TimeRegion> AddUncovered(
        IReadOnlyList<TimeRegionFoundField> fields,
        IReadOnlyList<TimeRegion> existing,
        int nextId,
        CancellationToken token = default)
    {
        var regionsByField = new Dictionary<string, List<TimeRegion>>(StringComparer.OrdinalIgnoreCase);
        foreach (var region in existing)
        {
            var key = TimeRegionExport.DriftKey(region.WellLabel, region.Fov);
            if (!regionsByField.TryGetValue(key, out var list)) regionsByField[key] = list = [];
            list.Add(region);
            // New ids always start above every existing id, whatever nextId was passed in.
            nextId = Math.Max(nextId, region.Id + 1);
        }
        var added = new List<TimeRegion>();
        foreach (var field in fields)
        {
            token.ThrowIfCancellationRequested();
            var key = TimeRegionExport.DriftKey(field.Image.WellLabel, field.Image.FOV);
            // A field with no regions gets an empty list, so regions added to it still block later
            // masks.
            if (!regionsByField.TryGetValue(key, out var list)) regionsByField[key] = list = [];
            foreach (var ellipse in field.Ellipses)
            {
                // A mask is skipped when its centre falls inside any region of the same field.
                // That includes regions added earlier in this loop, so duplicate masks at one spot
                // yield one region.
                var covered = list.Any(r => TimeRegionGeometry.Contains(r.Shape, r.Vertices, ellipse.Cx, ellipse.Cy, 0));
                if (covered) continue;
                // The image width and height are set to 0 here.
                var region = ToRegion(ellipse, nextId++, field.Image.WellLabel, field.Image.FOV, 0, 0);
                added.Add(region);
                list.Add(region);
            }
        }
        return added;
    }

    /// <summary>
    /// Works out what the Generate button should do: replaceable generated regions in the searched fields are to be replaced,
    /// and masks that the remaining regions do not cover are added as new regions.
    /// </summary>
    /// <param name="fields">Foreground masks found per field.</param>
    /// <param name="existing">The regions currently in the experiment.</param>
    /// <param name="nextId">The id the next created region would take.</param>
    /// <returns>The regions to replace and the new regions for masks that the remaining regions do not cover.</returns>
    public static (List<TimeRegion> Replace, List<TimeRegion> Add) PlanReplacement(
        IReadOnlyList<TimeRegionFoundField> fields,
        IReadOnlyList<TimeRegion> existing,
        int nextId,
        CancellationToken token = default)
    {
        var foundFieldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
            foundFieldKeys.Add(TimeRegionExport.DriftKey(field.Image.WellLabel, field.Image.FOV));
        var covered = new List<TimeRegion>();
        var keep = new List<TimeRegion>();
        foreach (var region in existing)
        {
            token.ThrowIfCancellationRequested();
            // The id is raised past replaced regions too, so new regions never reuse an id that is
            // being replaced.
            nextId = Math.Max(nextId, region.Id + 1);
            // Only replaceable generated regions in a field that was searched again are replaced.
            if (region.CanReplaceGenerated && foundFieldKeys.Contains(TimeRegionExport.DriftKey(region.WellLabel, region.Fov)))
                covered.Add(region);
            else
                keep.Add(region);
        }
        // Only the kept regions can block masks. Regions due for replacement do not suppress the
        // masks that take their place.
        var add = AddUncovered(fields, keep, nextId, token);
        token.ThrowIfCancellationRequested();
        return (covered, add);
    }

    /// <summary>
    /// The accepted analysis settings for finding masks on uncropped fields, with the adaptive threshold floor applied and the
    /// object size limits taken on top.
    /// </summary>
    public static CropImageSettings FindSettings(CropImageSettings accepted, TimeRegionSizeLimits? sizes = null, wvDisplayParam? objectChannel = null)
    {
        ArgumentNullException.ThrowIfNull(accepted);
        var settings = new CropImageSettings(accepted) { OnlyForRegionAssignment = false };
        Segmentation.SanitizeCropSettings(settings);
        // The floor is capped at the upper bound, so the lower bound never exceeds it.
        if (settings.AdaptiveOtsuMode) settings.AdaptiveOtsuLowerBound = Math.Min(MinimumThreshold(objectChannel), settings.AdaptiveOtsuUpperBound);
        sizes?.ApplyTo(settings);
        return settings;
    }

    /// <summary>
    /// The analysis settings forced through the adaptive Otsu threshold with shape watershed splitting, with the threshold floor
    /// applied and the object size limits taken on top.
    /// </summary>
    public static CropImageSettings AdaptiveSettings(CropImageSettings source, TimeRegionSizeLimits? sizes = null, wvDisplayParam? objectChannel = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var settings = new CropImageSettings(source)
        {
            AdaptiveOtsuMode = true,
            DenseNucleiMode = false,
            SplittingAlgorithm = NuclearSplittingAlgorithm.ShapeWatershed,
            Run_Watershed = true,
            Seg_Object_Detection_Model = "",
            OnlyForRegionAssignment = false,
        };
        Segmentation.SanitizeCropSettings(settings);
        // Unlike FindSettings, the floor applies unconditionally here, because this method always
        // forces adaptive mode.
        settings.AdaptiveOtsuLowerBound = Math.Min(MinimumThreshold(objectChannel), settings.AdaptiveOtsuUpperBound);
        sizes?.ApplyTo(settings);
        return settings;
    }

    /// <summary>
    /// The lowest threshold the adaptive mode may use: the object channel's black point on the 16-bit scale, never below 8 out of 255.
    /// </summary>
    public static double MinimumThreshold(wvDisplayParam? objectChannel)
    {
        // 8/255 is the minimum floor, about 0.031 on a 0–1 scale. A black point raises the floor
        // only when it is finite and positive. It is clamped to 65535 and scaled. Example: 4000
        // gives about 0.061.
        var floor = 8 / 255.0;
        var manual = objectChannel?.Brightness_Low ?? 0f;
        if (float.IsFinite(manual) && manual > 0f) floor = Math.Max(floor, Math.Min(manual, 65535f) / 65535.0);
        return floor;
    }

    /// <summary>
    /// A human-readable account of the segmentation mode and splitting that the given settings run with.
    /// </summary>
    /// <param name="settings">The settings the (first) generation pass ran with.</param>
    /// <param name="objectChannel">The designated object (nuclei) channel, or null.</param>
    public static string DescribeAlgorithm(CropImageSettings settings, wvDisplayParam? objectChannel)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var threshold = string.IsNullOrWhiteSpace(objectChannel?.Threshold_Raw) ? "" : $" (threshold {objectChannel!.Threshold_Raw})";
        // The order of checks matters. A configured neural model overrides adaptive mode, and
        // adaptive mode overrides dense mode.
        var mode = NeuralObjectSegmentation.IsConfigured(settings)
            ? "Neural Network"
            : settings.AdaptiveOtsuMode
                ? $"Adaptive Otsu (minimum threshold {DescribeMinimumThreshold(settings, objectChannel)})"
                : settings.DenseNucleiMode ? $"Legacy Dense{threshold}" : $"Traditional{threshold}";
        return $"{mode}, splitting {NuclearSplitting.DisplayName(NuclearSplitting.Resolve(settings))}";
    }

    /// <summary>
    /// The minimum threshold of the adaptive Otsu path, with the object channel's black point alongside when one is set.
    /// </summary>
    public static string DescribeMinimumThreshold(CropImageSettings adaptive, wvDisplayParam? objectChannel)
    {
        ArgumentNullException.ThrowIfNull(adaptive);
        var value = SegmentationUtils.GetMinimumThreshold(adaptive).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var manual = objectChannel?.Brightness_Low ?? 0f;
        // A black point that is NaN, infinite, zero or negative is reported as automatic.
        if (!float.IsFinite(manual) || manual <= 0f) return $"{value} (automatic black point)";
        var manualText = manual.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        // A lower bound above 8/255 means the black point set the floor. Otherwise the default
        // floor won.
        return adaptive.AdaptiveOtsuLowerBound > 8 / 255.0
            ? $"{value} (the black point, {manualText})"
            : $"{value} (black point {manualText} is lower)";
    }

    /// <summary>Uses the same watershed branch as main-app Auto Generate Masks (drawn-object bounds in full-frame pixels).</summary>
    public static List<TimeRegionEllipse> FindEllipses(CropImageSettings adaptiveSettings, wvDisplayParams displayParams, XDCE_Image image, XDCE_ImageGroup well)
    {
        ArgumentNullException.ThrowIfNull(adaptiveSettings); ArgumentNullException.ThrowIfNull(displayParams); ArgumentNullException.ThrowIfNull(image); ArgumentNullException.ThrowIfNull(well);
        // Never mutate the caller's settings object; use an isolated copy.
        adaptiveSettings = new CropImageSettings(adaptiveSettings);
        var ellipses = new List<TimeRegionEllipse>();
        wvDisplayParam? disp = null;
        // The first display parameter for the image's wavelength is used. Without one, the field
        // yields no ellipses.
        foreach (var parameter in displayParams.List)
            if (parameter?.wvIdx == image.wavelength) { disp = parameter; break; }
        if (disp is null) return ellipses;
        // The bin factor is kept at 1 or above, because it scales every returned coordinate.
        var bin = Math.Max(1, adaptiveSettings.SegDI_BinFactor);
        Mat? source = null;
        try
        {
            // A neural run segments the model's input frame; otherwise the display-adjusted channel image is used.
            source = Segmentation.ResolveObjectEngine(adaptiveSettings, image) == SegmentationObjectEngine.NeuralNetwork
                ? NeuralObjectSegmentation.LoadFixedInferenceSource(image, adaptiveSettings)
                : DrawingUtils.GetAdjustedImageMat(image, disp.Brightness, null, true, true);
            // Clip the channels before thresholding unless clipping is applied after it.
            var clip = displayParams.ClipConfig ?? new ClippingConfig();
            if (!adaptiveSettings.ClipPostThresh
                && (clip.OnnxClip_Enabled || (clip.Enabled
                    && (clip.NegativeClip_WavelengthIndex >= 0 || clip.PositiveClip_WavelengthIndex >= 0))))
                source = DrawingUtils.ClipChannels(source, displayParams, well, image);
            var segmented = BasicSegmentatioResults.BasicSegmentation(
                cs: adaptiveSettings,
                Param: disp,
                Wvps: displayParams,
                xI: image,
                CurrentWell: well,
                matPreThresh: source,
                matCombined: null,
                bin: bin);
            if (segmented?.DeOverlap is null) return ellipses;
            foreach (var item in segmented.DeOverlap)
            {
                var snapshot = item.GetPrimaryMaskShapeFeatureSnapshot();
                // Objects with a zero-length axis are dropped, because they cannot form an
                // ellipse.
                if (snapshot.MajorAxisLength > 0 && snapshot.MinorAxisLength > 0)
                    ellipses.Add(new TimeRegionEllipse((snapshot.Centroid.X + 0.5) * bin, (snapshot.Centroid.Y + 0.5) * bin,
                        2 * snapshot.MajorAxisLength * bin, 2 * snapshot.MinorAxisLength * bin, snapshot.MajorAxisAngleRadians));
            }
        }
        finally { source?.Dispose(); }
        return ellipses;
    }

    /// <summary>Finds object centres for one acquired field without reusing range-finder overlays.</summary>
    public static List<TimeRegionDetection>? FindCentres(CropImageSettings adaptiveSettings, wvDisplayParams displayParams, XDCE_Image image, XDCE_ImageGroup well)
    {
        var settings = AdaptiveSettings(adaptiveSettings);
        // Raw pixels are turned on after AdaptiveSettings, so this flag is not lost when the
        // settings are sanitized.
        settings.AdaptiveOtsuRawPixels = true;
        List<TimeRegionEllipse> ellipses;
        try { ellipses = FindEllipses(settings, displayParams, image, well); }
        catch (IOException) { return null; } // deleted/unreachable image: bookkeeping, not a segmentation failure
        var regions = new List<TimeRegionDetection>(ellipses.Count);
        foreach (var ellipse in ellipses) regions.Add(new TimeRegionDetection(ellipse.Cx, ellipse.Cy));
        return regions;
    }

    public static TimeRegion ToRegion(
        TimeRegionEllipse ellipse, int id, string wellLabel, int fov, int imageWidth, int imageHeight)
    {
        return new TimeRegion
        {
            Id = id,
            Shape = TimeRegionShape.Ellipse,
            WellLabel = wellLabel,
            Fov = fov,
            ImageWidth = imageWidth,
            ImageHeight = imageHeight,
            Vertices = TimeRegionGeometry.EllipseVertices(ellipse.Cx, ellipse.Cy, ellipse.Rx, ellipse.Ry, ellipse.Angle),
            GeneratedOutline = TimeRegionGeometry.EllipseVertices(ellipse.Cx, ellipse.Cy, ellipse.Rx, ellipse.Ry, ellipse.Angle)
        };
    }
}
