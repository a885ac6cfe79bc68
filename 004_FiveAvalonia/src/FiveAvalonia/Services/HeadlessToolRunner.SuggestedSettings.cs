/*
 * Static helpers for the headless runner that turn a crop-settings object and wavelength display
 * list into a Settings.txt file, and report which settings and which analysis threshold or
 * wavelength differ between two RunSettings. The other helpers copy display parameters and make
 * one wavelength the sole object-analysis channel with a threshold text, find a well for an image,
 * and pick or count crop rectangles. The rest count foreground pixels in a Mat, take medians and
 * sample a list evenly. All members are stateless and share no fields, so they can be called in
 * any order.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using FIVE.Geometry;
using FIVE.VelveRia;
using FiveAvalonia.ViewModels;
using DORNEVIA.Seg;
using static DORNEVIA.Seg.Segmentation;
using FuzzySharp;
using OpenCvSharp;

namespace FiveAvalonia.Services;

/// <summary>
/// Headless tool pipeline mirroring FIVE_Analysis.exe's subject-compare CLI:
/// seg + extract on an input Settings.txt plus N full-frame seg images.
/// </summary>
public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Write a Settings.txt file using the same INI-style <c>key=value</c> format
    /// that the Legacy CLI saves with "Save settings" / Ctrl+S, so a suggested file
    /// can be loaded back in the CLI and used like any other segmentation settings.
    /// Includes every robust crop/segmentation setting the GUI control lists expose
    /// (crop size, min/max area, overlap, ratio, collar, nucleus/collar offsets,
    /// channel-mask, spot-detection thresholds + areas, extended measurements, etc.).
    /// </summary>
    private static void SaveSuggestedSegmentationSettings(RunSettings source, CropImageSettings crop,
        wvDisplayParams displayParams, string path,
        IReadOnlyList<ChannelLabel>? channelsOverride = null,
        IReadOnlyDictionary<string, string>? extraArgs = null)
    {
        // The dictionary starts as a case-insensitive copy of source.Args, and the initializer
        // then overwrites the listed keys with values from crop, so any source key not listed here
        // is written unchanged. Defaults are applied while mapping: a blank extension becomes
        // "png" and " .TIF" becomes "tif". A wavelength of 0 or less becomes "-1". Spot_Max_Area
        // is never below the resolved minimum (min 20, max 5 writes "20"). Booleans become "y" or
        // an empty string. Extended_Units is forced to "px" when the reach is 0. The double fields
        // use "R" formatting so they round-trip exactly.
        var args = new Dictionary<string, string>(source.Args, StringComparer.OrdinalIgnoreCase)
        {
            ["Crop Width"] = crop.CropSize.Width.ToString(CultureInfo.InvariantCulture),
            ["Crop Height"] = crop.CropSize.Height.ToString(CultureInfo.InvariantCulture),
            ["Extension"] = string.IsNullOrWhiteSpace(crop.SaveTypeExtension_NoDot) ? "png" : crop.SaveTypeExtension_NoDot.Trim().TrimStart('.').ToLowerInvariant(),
            ["Min Area"] = crop.MinAreaPixels.ToString(CultureInfo.InvariantCulture),
            ["Max Area"] = crop.MaxAreaPixels.ToString(CultureInfo.InvariantCulture),
            ["Max Overlap %"] = crop.MaxOverlapAllowed.ToString(CultureInfo.InvariantCulture),
            ["Max Height/Width Ratio"] = crop.Height_Width_Ratio.ToString(CultureInfo.InvariantCulture),
            ["Seg_Collar_Pixels"] = crop.Seg_Collar_Pixels.ToString(CultureInfo.InvariantCulture),
            ["Seg_Nucleus_Offset"] = crop.Seg_Nucleus_Offset.ToString(CultureInfo.InvariantCulture),
            ["Seg_Nucleus_Units"] = crop.Seg_Nucleus_Units,
            ["Seg_Collar_Offset"] = crop.Seg_Collar_Offset?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["Seg_Collar_Units"] = crop.Seg_Collar_Units,
            ["Cell_Mask_Wavelength(1-5)"] = crop.Cell_Mask_Wavelength > 0 ? crop.Cell_Mask_Wavelength.ToString(CultureInfo.InvariantCulture) : "-1",
            ["Cell_Mask_Threshold"] = crop.Cell_Mask_Threshold ?? "",
            ["Spot_Detection_Wavelength(1-5)"] = crop.Spot_Detection_Wavelength > 0 ? crop.Spot_Detection_Wavelength.ToString(CultureInfo.InvariantCulture) : "-1",
            ["Spot_Detection_Threshold"] = !string.IsNullOrWhiteSpace(crop.Spot_Detection_Threshold_Raw) ? crop.Spot_Detection_Threshold_Raw : crop.Spot_Detection_Threshold.ToString(CultureInfo.InvariantCulture),
            ["Spot_Min_Area"] = crop.ResolveSpotMinArea().ToString(CultureInfo.InvariantCulture),
            ["Spot_Max_Area"] = Math.Max(crop.ResolveSpotMinArea(), crop.Spot_Max_Area).ToString(CultureInfo.InvariantCulture),
            ["Export_Spots(y)"] = crop.Export_Spots ? "y" : "",
            ["Spot_Name"] = crop.Spot_Name ?? "Spot",
            ["Spot_BinFactor"] = crop.Spot_BinFactor?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["Extended_Enabled(y)"] = crop.Extended_Enabled ? "y" : "",
            ["Extended_Reach"] = crop.FormatExtendedReach(),
            ["Extended_Units"] = crop.Extended_Reach == 0 ? "px" : crop.Extended_Units,
            ["Cell_Mask_Channels"] = string.Join(",", FormatChannelThresholdTokens(crop.Cell_Mask_Channels)),
            ["Spot_Channels"] = string.Join(",", FormatChannelThresholdTokens(crop.Spot_Channels)),
            ["UseFillCloseEllipses(y)"] = crop.UseFillCloseEllipses ? "y" : "",
            ["ClipPostThresh(y)"] = crop.ClipPostThresh ? "y" : "",
            ["Legacy 8-bit Thresholding(y)"] = crop.Legacy8BitThresholding ? "y" : "",
            ["BGMinAbove(y)"] = Segmentation.NormalizeBgMinAboveOverrideOrDefault(crop.BGMinAboveOverride),
            ["Dense Nuclei Mode(y)"] = crop.DenseNucleiMode ? "y" : "",
            ["Nuclear Splitting Algorithm"] = crop.SplittingAlgorithm.HasValue ? crop.SplittingAlgorithm.Value.ToString() : "",
            ["Dense Nuclei Background Correction (%)"] = Segmentation.NormalizeDenseBackgroundCorrectionOverrideOrDefault(crop.DenseNucleiBackgroundCorrectionOverride),
            ["Dense Nuclei Edge Delta"] = Segmentation.NormalizeDenseDeltaOverrideOrDefault(crop.DenseNucleiEdgeDeltaOverride),
            ["Dense Nuclei Core Delta"] = Segmentation.NormalizeDenseDeltaOverrideOrDefault(crop.DenseNucleiCoreDeltaOverride),
            ["Dense Nuclei Wells"] = crop.DenseNucleiWells ?? "",
            ["Dense Nuclei FOVs"] = crop.DenseNucleiFovs ?? "",
            ["Adaptive Otsu Mode(y)"] = crop.AdaptiveOtsuMode ? "y" : "",
            ["Adaptive Otsu Window (px)"] = crop.AdaptiveOtsuWindow.ToString(CultureInfo.InvariantCulture),
            ["Adaptive Otsu Smoothing Scale"] = crop.AdaptiveOtsuSmoothingScale.ToString("R", CultureInfo.InvariantCulture),
            ["Adaptive Otsu Correction Factor"] = crop.AdaptiveOtsuCorrectionFactor.ToString("R", CultureInfo.InvariantCulture),
            ["Adaptive Otsu Lower Bound"] = crop.AdaptiveOtsuLowerBound.ToString("R", CultureInfo.InvariantCulture),
            ["Adaptive Otsu Upper Bound"] = crop.AdaptiveOtsuUpperBound.ToString("R", CultureInfo.InvariantCulture),
            ["Adaptive Otsu Multi-Level(y)"] = crop.AdaptiveOtsuMultiLevel ? "y" : "",
            ["Adaptive Otsu Background Subtraction (px)"] = crop.AdaptiveOtsuBackgroundRadius.ToString(CultureInfo.InvariantCulture),
            ["Adaptive Otsu Minimum Floor (%)"] = crop.AdaptiveOtsuFloorPercent.ToString("R", CultureInfo.InvariantCulture),
            ["Adaptive Otsu Clump Limit (x largest nucleus)"] = crop.AdaptiveOtsuClumpLimit.ToString("R", CultureInfo.InvariantCulture),
            ["Object_Detection_Model"] = crop.Seg_Object_Detection_Model ?? "",
            ["Object_Detection_Metadata"] = crop.Seg_Object_Detection_Metadata ?? "",
            ["Object_Detection_Tile_Size"] = crop.Seg_Object_Detection_Tile_Size.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_Tile_Overlap"] = crop.Seg_Object_Detection_Tile_Overlap.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_Pre_Resize_Size"] = crop.Seg_Object_Detection_Pre_Resize_Size.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_Confidence"] = crop.Seg_Object_Detection_Confidence.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_IoU"] = crop.Seg_Object_Detection_IoU.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_Dedup_IoU"] = crop.Seg_Object_Detection_Dedup_IoU.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_Max_Detections"] = crop.Seg_Object_Detection_Max_Detections.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_Classes"] = crop.Seg_Object_Detection_Classes ?? "",
            ["Object_Detection_Wells"] = crop.Seg_Object_Detection_Wells ?? "",
            ["Object_Detection_FOVs"] = crop.Seg_Object_Detection_Fovs ?? "",
            ["Object_Detection_Fixed_Black_Point"] = crop.Seg_Object_Detection_Fixed_Black_Point.ToString(CultureInfo.InvariantCulture),
            ["Object_Detection_Fixed_White_Point"] = crop.Seg_Object_Detection_Fixed_White_Point.ToString(CultureInfo.InvariantCulture),
            ["Object_Name"] = string.IsNullOrWhiteSpace(crop.Object_Name) ? "Nuclei" : crop.Object_Name.Trim(),
        };
        // extraArgs are applied last, so they override both the source keys and the crop-derived
        // values; matching ignores case because of the dictionary's comparer.
        if (extraArgs != null)
        {
            foreach (var kv in extraArgs)
                args[kv.Key] = kv.Value;
        }

        // The saved file combines the merged args with displayParams and the source Type;
        // channelsOverride, when given, replaces the source channel list.
        var clone = new RunSettings(args, null, displayParams, source.Type)
        {
            Channels = channelsOverride ?? source.Channels
        };
        clone.Save(path);
    }

    /// <summary>
    /// Only keys present in result are checked, so a key that exists only in source is not
    /// reported. Values are trimmed and compared ignoring case, so "Y " and "y" count as unchanged.
    /// </summary>
    private static IReadOnlyList<string> BuildChangedSettingsSummary(RunSettings source, RunSettings result)
    {
        var differences = new List<string>();
        // A null source.Args is treated as empty, so every non-blank result value is then reported
        // as changed.
        var sourceArgs = source.Args ?? new Dictionary<string, string>();

        foreach (var kv in result.Args ?? new Dictionary<string, string>())
        {
            sourceArgs.TryGetValue(kv.Key, out var before);
            var valueChanged = !string.Equals((before ?? "").Trim(), (kv.Value ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            if (valueChanged)
                differences.Add($"{kv.Key}: {FormatOrBlank(before)} → {FormatOrBlank(kv.Value)}");
        }

        // Each side uses its first wavelength flagged for object or DI analysis; null entries are
        // skipped.
        var sourceObj = source.WavelengthInfo?.List?.FirstOrDefault(p => p != null && (p.ObjectAnalysis || p.DI_Analysis));
        var resultObj = result.WavelengthInfo?.List?.FirstOrDefault(p => p != null && (p.ObjectAnalysis || p.DI_Analysis));
        // Threshold and wavelength differences are reported only when result has such a
        // wavelength.
        if (resultObj != null)
        {
            // wvIdx is zero-based and shown one-based, so wvIdx 2 appears as "WV3".
            if (!string.Equals((sourceObj?.Threshold_Raw ?? "").Trim(), (resultObj.Threshold_Raw ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                differences.Add($"Threshold (WV{resultObj.wvIdx + 1}): {FormatOrBlank(sourceObj?.Threshold_Raw)} → {FormatOrBlank(resultObj.Threshold_Raw)}");

            // Reported when the source had no analysis wavelength or used a different index.
            if (sourceObj == null || sourceObj.wvIdx != resultObj.wvIdx)
                differences.Add($"Analysis wavelength → WV{resultObj.wvIdx + 1}");
        }

        // Sorting ignoring case gives a stable alphabetical summary instead of dictionary
        // enumeration order.
        differences.Sort(StringComparer.OrdinalIgnoreCase);
        return differences;
    }

    /// <summary>
    /// Finds or creates the display entry for objectWavelength. It then makes that entry the only
    /// one with ObjectAnalysis set, marks it active and stores the threshold text.
    /// </summary>
    private static void SetObjectThreshold(wvDisplayParams displayParams, short objectWavelength, string thresholdText)
    {
        var objectDisplay = displayParams.List.FirstOrDefault(p => p.wvIdx == objectWavelength);
        if (objectDisplay == null)
        {
            // A missing entry is added as active and white with brightness 2, so the chosen
            // wavelength always exists afterwards.
            objectDisplay = new wvDisplayParam
            {
                wvIdx = objectWavelength,
                Active = true,
                ObjectAnalysis = true,
                Brightness = 2,
                Color = "FFFFFF"
            };
            displayParams.Add(objectDisplay);
        }

        // Clears ObjectAnalysis on every other wavelength so exactly one matches on wvIdx. Entries
        // that share the same wvIdx all stay set.
        foreach (var display in displayParams.List)
            display.ObjectAnalysis = display.wvIdx == objectWavelength;

        objectDisplay.Active = true;
        // A blank threshold falls back to "90".
        objectDisplay.Threshold_Raw = string.IsNullOrWhiteSpace(thresholdText) ? "90" : thresholdText;
        // Reset after Threshold_Raw changes, so the entry is not treated as already parsed.
        objectDisplay._parsed = false;
    }

    /// <summary>
    /// Replaces the part before the first slash and keeps the trimmed remainder. With threshold 95,
    /// "80/ 200" becomes "95/200" and "80" becomes "95". A null source yields just "95".
    /// </summary>
    private static string BuildThresholdText(string? sourceText, int threshold)
    {
        var raw = sourceText?.Trim() ?? "";
        if (raw.Contains('/', StringComparison.Ordinal))
        {
            var slash = raw.IndexOf('/', StringComparison.Ordinal);
            var suffix = raw.Substring(slash + 1).Trim();
            return threshold.ToString(CultureInfo.InvariantCulture) + "/" + suffix;
        }

        return threshold.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Zero or negative input falls back to 90. Math.Round uses banker's rounding, so 90.5 gives
    /// 90. The clamp keeps the result in 1..254: 300 gives 254, and 0.3 rounds to 0 and becomes 1.
    /// </summary>
    private static int NormalizeThreshold(float threshold)
    {
        var value = (int)Math.Round(threshold <= 0 ? 90f : threshold);
        return Math.Clamp(value, 1, 254);
    }

    /// <summary>
    /// NormalizePreviewCropSettings is applied to the new copy, not to the object passed in.
    /// </summary>
    private static CropImageSettings CloneCropSettings(CropImageSettings source)
    {
        var clone = new CropImageSettings(source);
        NormalizePreviewCropSettings(clone);
        return clone;
    }

    /// <summary>
    /// A null source yields defaults: "Add" colour calculation, no clipping, zero expansion, a new
    /// ClippingConfig and an empty list.
    /// </summary>
    private static wvDisplayParams CloneDisplayParams(wvDisplayParams? source)
    {
        var clone = new wvDisplayParams
        {
            ColorCalcTypeStr = string.IsNullOrWhiteSpace(source?.ColorCalcTypeStr) ? "Add" : source!.ColorCalcTypeStr,
            UseClipping = source?.UseClipping ?? false,
            ClippingExpand_positive = source?.ClippingExpand_positive ?? 0,
            ClippingExpand_negative = source?.ClippingExpand_negative ?? 0,
            UseSquareMode = source?.UseSquareMode ?? false,
            ClipConfig = source?.ClipConfig?.Clone() ?? new ClippingConfig()
        };

        // Each entry goes through CloneDisplayParam, so blank colours and thresholds are filled in
        // on the copy.
        foreach (var display in source?.List ?? [])
            clone.Add(CloneDisplayParam(display));

        return clone;
    }

    /// <summary>
    /// Only the listed properties are copied; any other property keeps its constructor default. A
    /// blank Color becomes "FFFFFF" and a blank Threshold_Raw becomes "90". _parsed is false so the
    /// copy is not treated as already parsed.
    /// </summary>
    private static wvDisplayParam CloneDisplayParam(wvDisplayParam source)
    {
        return new wvDisplayParam
        {
            Active = source.Active,
            Brightness = source.Brightness,
            Brightness_Low = source.Brightness_Low,
            Color = string.IsNullOrWhiteSpace(source.Color) ? "FFFFFF" : source.Color,
            wvIdx = source.wvIdx,
            Threshold_Raw = string.IsNullOrWhiteSpace(source.Threshold_Raw) ? "90" : source.Threshold_Raw,
            ObjectAnalysis = source.ObjectAnalysis,
            DI_Analysis = source.DI_Analysis,
            _parsed = false
        };
    }

    /// <summary>
    /// Returns null when the folder, its well table or the image is missing.
    /// </summary>
    private static XDCE_ImageGroup? ResolveWell(INCELL_Folder folder, XDCE_Image image)
    {
        if (folder?.XDCE?.Wells == null || image == null)
            return null;

        // A direct lookup by WellLabel is tried first.
        if (!string.IsNullOrWhiteSpace(image.WellLabel) && folder.XDCE.Wells.TryGetValue(image.WellLabel, out var direct))
            return direct;

        // Otherwise the first well whose Images list contains this image is used, or null when
        // none does.
        return folder.XDCE.Wells.Values.FirstOrDefault(w => w?.Images?.Contains(image) == true);
    }

    /// <summary>
    /// Among full-size crops, picks the one whose centre is nearest the image centre; squared
    /// distance orders the same as true distance. In a 1000×800 image the centre is (500,400), so a
    /// 100×100 rectangle at (450,350) has distance 0 and wins.
    /// </summary>
    private static FIVE.Geometry.RectangleF? ChooseRepresentativeCropRectangle(Dictionary<int, FIVE.Geometry.RectangleF>? cropRectangles, int imageWidth, int imageHeight)
    {
        if (cropRectangles == null || cropRectangles.Count == 0)
            return null;

        // A non-positive size is raised to 1, so the centre is at least 0.5.
        var centerX = Math.Max(1, imageWidth) / 2.0;
        var centerY = Math.Max(1, imageHeight) / 2.0;
        var ordered = FullSizeCrops(cropRectangles.Values)
            .OrderBy(r =>
            {
                var dx = r.Left + (r.Width / 2.0) - centerX;
                var dy = r.Top + (r.Height / 2.0) - centerY;
                return dx * dx + dy * dy;
            })
            .ToList();

        // Null when no rectangle has a positive width and height.
        return ordered.Count > 0 ? ordered[0] : (FIVE.Geometry.RectangleF?)null;
    }

    /// <summary>
    /// Keeps positive-size rectangles within 1.5 px of the largest width and the largest height.
    /// With widths 64, 63 and 40, the threshold is 62.5, so the 40-wide one is dropped.
    /// </summary>
    internal static List<FIVE.Geometry.RectangleF> FullSizeCrops(IEnumerable<FIVE.Geometry.RectangleF> rectangles)
    {
        var candidates = rectangles.Where(r => r.Width > 0 && r.Height > 0).ToList();
        if (candidates.Count == 0) return candidates;

        var maxW = candidates.Max(r => r.Width);
        var maxH = candidates.Max(r => r.Height);
        // The maximum width and maximum height may come from different rectangles, so this can
        // match nothing.
        var fullSize = candidates.Where(r => r.Width >= maxW - 1.5f && r.Height >= maxH - 1.5f).ToList();
        // In that case every positive-size rectangle is returned instead.
        return fullSize.Count > 0 ? fullSize : candidates;
    }

    /// <summary>
    /// Counts rectangles with positive size that lie entirely inside the image bounds; an edge at
    /// exactly width or height still counts.
    /// </summary>
    private static int CountCentralCropRectangles(Dictionary<int, FIVE.Geometry.RectangleF>? cropRectangles, int imageWidth, int imageHeight)
    {
        if (cropRectangles == null || cropRectangles.Count == 0)
            return 0;

        var width = Math.Max(1, imageWidth);
        var height = Math.Max(1, imageHeight);
        return cropRectangles.Values.Count(r => r.Width > 0 && r.Height > 0 &&
                                                r.Left >= 0 && r.Top >= 0 &&
                                                r.Left + r.Width <= width &&
                                                r.Top + r.Height <= height);
    }

    /// <summary>
    /// Counts non-zero pixels after reducing the image to one 8-bit channel. Null or empty images
    /// and channel counts other than 1, 3 or 4 give 0.
    /// </summary>
    private static int CountForegroundPixels(Mat? source)
    {
        if (source == null || source.Empty())
            return 0;

        using var work = new Mat();
        switch (source.Channels())
        {
            case 1:
                if (source.Depth() == MatType.CV_8U)
                    return Cv2.CountNonZero(source);
                // 16-bit data is scaled by 255/65535 with rounding to nearest, so raw values up to
                // 128 become 0 and count as background. Other depths are converted with scale 1
                // and saturated.
                source.ConvertTo(work, MatType.CV_8U, source.Depth() == MatType.CV_16U ? 255.0 / 65535.0 : 1.0, 0);
                return Cv2.CountNonZero(work);
            case 3:
                // Colour images are converted to grayscale and counted there, so a pixel counts
                // only if its grayscale value is non-zero.
                Cv2.CvtColor(source, work, ColorConversionCodes.BGR2GRAY);
                return Cv2.CountNonZero(work);
            case 4:
                Cv2.CvtColor(source, work, ColorConversionCodes.BGRA2GRAY);
                return Cv2.CountNonZero(work);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Null entries are not counted, and a null sequence gives 0.
    /// </summary>
    private static int SafeCount(IEnumerable<SegObject>? objects)
    {
        return objects?.Count(o => o != null) ?? 0;
    }

    /// <summary>
    /// NaN and infinite values are dropped first. An empty result gives 0, and an even count
    /// averages the two middle values: {7,1,5,3} gives 4.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var list = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).OrderBy(v => v).ToArray();
        if (list.Length == 0) return 0;
        var mid = list.Length / 2;
        return list.Length % 2 == 1 ? list[mid] : (list[mid - 1] + list[mid]) / 2.0;
    }

    /// <summary>
    /// Returns source itself when it has no more items than requested. Otherwise indices are spread
    /// from the first to the last: 10 items and count 4 give scale 3 and indices 0, 3, 6, 9.
    /// </summary>
    private static IEnumerable<T> TakeEvenly<T>(IReadOnlyList<T> source, int count)
    {
        if (source.Count <= count) return source;
        // A count of 1 or less, including 0, still yields the single middle element.
        if (count <= 1) return [source[source.Count / 2]];
        var indices = new List<T>(count);
        var scale = (source.Count - 1) / (double)(count - 1);
        for (var i = 0; i < count; i++)
            indices.Add(source[(int)Math.Round(i * scale)]);
        return indices;
    }
}
