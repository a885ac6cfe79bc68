/*
 * Builds a tuning copy of crop settings for one spot row, finds a representative object to
 * inspect, and writes PNG comparison images and wizard questions for spot setup.
 * PrepareSpotTuningSettings copies the template, rescales area limits to unbinned pixels, picks
 * the row with FindSpotTuningRow and applies the caller's overrides to it, adding notes to the
 * caller's list. BuildSpotTuningGeometry then runs segmentation with spot detection removed, and
 * ChooseSpotTuningObject picks a crop from that result. WriteSpotTuningComparisonViews renders
 * labelled panels for the whole field and the chosen crop, and the two Build…Question methods
 * phrase the next wizard steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FIVE.Geometry;
using DORNEVIA.Seg;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;
using Scalar = OpenCvSharp.Scalar;

namespace FiveAvalonia.Services
{
    public sealed partial class HeadlessToolRunner
    {
        /// <summary>
        /// Returns the prepared copy and, through row, the one spot row that the overrides were
        /// applied to. Throws ArgumentException or ArgumentOutOfRangeException on a mode mismatch
        /// or an out-of-range option, and OverflowException if scaling an area by bin² overflows.
        /// </summary>
        internal static DORNEVIA.Seg.CropImageSettings PrepareSpotTuningSettings(
            DORNEVIA.Seg.CropImageSettings template,
            SpotTuningOptions options,
            List<string> notes,
            out DORNEVIA.Seg.ChannelThreshold row)
        {
            // Rows are rebuilt as new ChannelThreshold objects, so every edit below changes only
            // the copy and never the template's rows.
            var settings = CloneSpotTuningSettings(template);
            // The bin factor is read before Spot_BinFactor is forced to 1 below; the area
            // conversion needs the old value.
            int bin = settings.ResolveSpotBinFactor();
            // A settings object that has only the single-wavelength spot fields and no rows gets
            // one row built from them, with Bounding cleared from its default compartments.
            if (settings.Spot_Channels.Count == 0 &&
                settings.Spot_Detection_Wavelength > 0)
            {
                settings.Spot_Channels.Add(CreateChannelThreshold(
                    settings.Spot_Detection_Wavelength,
                    settings.Spot_Detection_Threshold_Raw,
                    "SEPARATE",
                    settings.Spot_Name,
                    settings.Spot_Min_Area,
                    settings.Spot_Max_Area,
                    DefaultSpotCompartments(HasUsableCellMaskForSpotQuestions(settings)) &
                    ~SpotCompartmentScope.Bounding));
            }
            // Area limits are stored in binned pixels and are converted to unbinned ones by
            // multiplying by bin². Example with bin 2: MinArea 4 and MaxArea 100 become 16 and
            // 400, and a MinArea of 1 stays 1. A MaxArea of 0 first falls back to the larger of
            // MinArea and Spot_Max_Area.
            foreach (var spotRow in settings.Spot_Channels)
            {
                spotRow.MinArea = settings.ResolveSpotMinArea(spotRow.MinArea);
                spotRow.MaxArea = spotRow.MaxArea > 0
                    ? spotRow.MaxArea
                    : Math.Max(spotRow.MinArea, settings.Spot_Max_Area);
                if (bin > 1)
                {
                    if (spotRow.MinArea > 1) spotRow.MinArea = checked(spotRow.MinArea * bin * bin);
                    spotRow.MaxArea = checked(spotRow.MaxArea * bin * bin);
                }
            }
            settings.Spot_BinFactor = 1;
            if (bin > 1)
            {
                notes.Add(
                    $"Spot binning changed from {bin} to 1. Area limits were converted to unbinned pixels (a minimum of 1 stays 1); explicit area overrides use unbinned pixels.");
            }
            // row refers to an element of settings.Spot_Channels, so every assignment below
            // changes the returned settings.
            row = FindSpotTuningRow(settings, options.Wavelength);
            // Only the threshold and background fields are taken from the parsed threshold; name,
            // areas and compartments stay as they were.
            if (options.Threshold != null)
            {
                var parsed = CreateChannelThreshold(row.Wavelength, options.Threshold, row.Combine);
                row.ThresholdRaw = parsed.ThresholdRaw;
                row.Thresh = parsed.Thresh;
                row.MaxThresh = parsed.MaxThresh;
                row.BgUse = parsed.BgUse;
                row.BgRadius = parsed.BgRadius;
            }
            // Applied after Threshold, so a new background keeps the primary value that was just
            // set.
            if (options.Background != null) SetSpotTuningBackground(row, options.Background);
            // Automatic (RawCountMode) rows and legacy rows accept different tuning options; the
            // wrong kind is rejected before any range check runs.
            if (row.RawCountMode && (options.MinAbove != null || options.MaxGrowth != null))
                throw new ArgumentException(
                    $"WV{row.Wavelength} is an automatic spot row: tune contrast with ThresholdScale (×1.0 = Auto). Puncta reshape and Mito tracing are selected by SpotType; MinAbove and MaxGrowth belong to legacy display-level rows.");
            if (!row.RawCountMode && options.ThresholdScale.HasValue)
                throw new ArgumentException(
                    $"WV{row.Wavelength} is a legacy display-level spot row: tune it with MinAbove and MaxGrowth. ThresholdScale belongs to automatic rows.");
            if (options.SpotType != null) row.Organelle = ParseSpotType(options.SpotType);
            if (options.ThresholdScale is { } scale)
            {
                if (!double.IsFinite(scale) || scale < 0.1 ||
                    scale > 10d)
                    throw new ArgumentOutOfRangeException(nameof(options.ThresholdScale),
                        $"ThresholdScale must be {0.1.ToString(CultureInfo.InvariantCulture)}–{10d.ToString(CultureInfo.InvariantCulture)}; 1.0 is Auto.");
                // A scale within 1e-9 of 1 is stored as null, which means Auto. For example 1.0
                // becomes null and 1.5 stays 1.5.
                row.RawThresholdScale = Math.Abs(scale - 1d) > 1e-9
                    ? scale
                    : null;
            }
            if (options.MinAbove is { } minAbove)
            {
                if (minAbove is < 5 or > 255)
                    throw new ArgumentOutOfRangeException(nameof(options.MinAbove),
                        $"Spot MinAbove must be {5}–{255}; new rows default to {8}.");
                row.SpotMinAbove = minAbove;
            }
            if (options.MaxGrowth is { } growth)
            {
                if (growth is < 0 or > 20)
                    throw new ArgumentOutOfRangeException(nameof(options.MaxGrowth),
                        "Max Growth must be 0–20 spot-map pixels.");
                row.MaxSeedGrowth = growth;
            }
            if (options.DenseSpots is { } dense) row.DenseSpots = dense;
            if (options.Bounding is { } bounding)
                row.SpotCompartments = WithBounding(row.SpotCompartments, bounding);
            // Explicit area overrides are applied after the bin conversion and are not scaled, so
            // they are read as unbinned pixels.
            if (options.MinArea is { } minimum) row.MinArea = minimum;
            if (options.MaxArea is { } maximum) row.MaxArea = maximum;
            // Checked last, so the limit covers converted, defaulted and overridden values alike.
            // For example MinArea 10 with MaxArea 5 throws.
            if (row.MinArea < 1 || row.MaxArea < row.MinArea)
                throw new ArgumentException("Spot area limits require 1 <= Min Area <= Max Area.");
            ApplyExtendedOptions(settings, options.ExtendedEnabled, options.ExtendedReach, options.ExtendedUnits);
            // Runs after every row edit, so it sees the final values of all rows.
            ApplyLegacySpotFromRows(settings);
            return settings;
        }

        /// <summary>
        /// With no wavelength, returns the first row whose wavelength is positive and ignores any
        /// later rows. With a wavelength, exactly one row must match: a second match throws, and so
        /// does no match at all.
        /// </summary>
        private static DORNEVIA.Seg.ChannelThreshold FindSpotTuningRow(
            DORNEVIA.Seg.CropImageSettings crop,
            int? wavelength)
        {
            DORNEVIA.Seg.ChannelThreshold? found = null;
            foreach (var row in crop.Spot_Channels)
            {
                // && binds tighter than ||, so a row is skipped when its wavelength is not
                // positive, or when a wavelength was requested and this row's differs.
                if (row.Wavelength <= 0 || wavelength is { } wanted && row.Wavelength != wanted) continue;
                if (found != null && wavelength != null)
                    throw new ArgumentException(
                        "This wavelength occurs in more than one spot row. Preview a settings file containing only the intended row for that wavelength.");
                found = row;
                if (wavelength == null) break;
            }
            return found ?? throw new ArgumentException("Choose a configured spot wavelength first.");
        }

        /// <summary>
        /// Each row field listed here is copied into a new object. A field missing from this list
        /// would be reset to its default in the tuning copy. A null Spot_Channels yields an empty
        /// list.
        /// </summary>
        private static DORNEVIA.Seg.CropImageSettings CloneSpotTuningSettings(
            DORNEVIA.Seg.CropImageSettings source)
        {
            var clone = CloneCropSettings(source);
            clone.Spot_Channels = new List<DORNEVIA.Seg.ChannelThreshold>();
            foreach (var row in source.Spot_Channels ?? new List<DORNEVIA.Seg.ChannelThreshold>())
                clone.Spot_Channels.Add(new DORNEVIA.Seg.ChannelThreshold
                {
                    Wavelength = row.Wavelength,
                    ThresholdRaw = row.ThresholdRaw,
                    Thresh = row.Thresh,
                    MaxThresh = row.MaxThresh,
                    BgUse = row.BgUse,
                    BgRadius = row.BgRadius,
                    BgMinAbove = row.BgMinAbove,
                    SpotMinAbove = row.SpotMinAbove,
                    MaxSeedGrowth = row.MaxSeedGrowth,
                    Name = row.Name,
                    Combine = row.Combine,
                    MinArea = row.MinArea,
                    MaxArea = row.MaxArea,
                    SpotCompartments = row.SpotCompartments,
                    DenseSpots = row.DenseSpots,
                    ThresholdMode = row.ThresholdMode,
                    RawThresholdScale = row.RawThresholdScale,
                    Organelle = row.Organelle
                });
            return clone;
        }

        /// <summary>
        /// Matching trims the input and ignores case. Null is treated as empty and throws like any
        /// other unknown value.
        /// </summary>
        internal static DORNEVIA.Seg.SpotOrganelle ParseSpotType(string value)
        {
            string normalized = (value ?? "").Trim();
            if (normalized.Equals("Puncta", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Punctum", StringComparison.OrdinalIgnoreCase))
                return DORNEVIA.Seg.SpotOrganelle.Puncta;
            if (normalized.Equals("Mito", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Mitochondria", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Network", StringComparison.OrdinalIgnoreCase))
                return DORNEVIA.Seg.SpotOrganelle.Mitochondria;
            throw new ArgumentException(
                "SpotType must be Puncta (round spots such as lysosomes) or Mito (networks such as mitochondria).");
        }

        /// <summary>
        /// Any organelle other than Mitochondria is shown as "Puncta".
        /// </summary>
        internal static string SpotTypeName(DORNEVIA.Seg.SpotOrganelle organelle) =>
            organelle == DORNEVIA.Seg.SpotOrganelle.Mitochondria ? "Mito" : "Puncta";

        private static bool HasBounding(DORNEVIA.Seg.ChannelThreshold row) =>
            SpotCompartmentScopes.Effective(row.SpotCompartments).HasFlag(SpotCompartmentScope.Bounding);

        /// <summary>
        /// Returns the input unchanged when its effective Bounding flag already matches the
        /// request. Otherwise it returns the effective scope with Bounding set or cleared.
        /// </summary>
        private static DORNEVIA.Seg.SpotCompartmentScope WithBounding(
            DORNEVIA.Seg.SpotCompartmentScope scope,
            bool bounding)
        {
            var effective = SpotCompartmentScopes.Effective(scope);
            if (bounding == effective.HasFlag(SpotCompartmentScope.Bounding)) return scope;
            return bounding
                ? effective | SpotCompartmentScope.Bounding
                : effective & ~SpotCompartmentScope.Bounding;
        }

        /// <summary>
        /// Resolves a null scale through RawSpotDetection before formatting, and appends "(Auto)"
        /// when the result is 1. For example null gives "×1… (Auto)".
        /// </summary>
        private static string ThresholdScaleLabel(double? scale)
        {
            double value = RawSpotDetection.ResolveThresholdScale(scale);
            string text = "×" + RawSpotDetection.FormatThresholdScale(value);
            return Math.Abs(value - 1d) < 1e-9
                ? text + " (Auto)"
                : text;
        }

        /// <summary>
        /// Legacy rows always get the fixed legacy text. Automatic Puncta rows use the library's
        /// description. For automatic Mito rows, the tracing sentence depends on whether the preset
        /// for this pixel width at bin 1 is high resolution.
        /// </summary>
        private static string SpotMethodText(DORNEVIA.Seg.ChannelThreshold row, double pixelWidthUm)
        {
            if (!row.RawCountMode)
                return
                    "Legacy display-leveled detection; display levels affect detection. Saved MinAbove and growth settings remain in use; selecting Puncta or Mito does not convert this row to automatic routing.";
            if (row.Organelle == DORNEVIA.Seg.SpotOrganelle.Puncta)
                return DORNEVIA.Seg.SpotDetection.MethodDescription(row.Organelle);
            bool highResolution = RawSpotDetection.ResolvePreset(
                pixelWidthUm,
                1,
                row.Organelle,
                row.RawThresholdScale).HighResolution;
            return
                "Mito: existing display-leveled masks + optional DoG splitting, " +
                (highResolution ? "with conditional one-pixel tracing on this 40x-like plate. " : "with no outline tracing on this 20x-like plate. ") +
                "Display levels affect detection; correctly level this channel before tuning.";
        }

        /// <summary>
        /// One summary line whose fields depend on the row's mode; the Bounding state is appended
        /// in both cases.
        /// </summary>
        private static string SpotRowSettingsText(
            DORNEVIA.Seg.ChannelThreshold row,
            double pixelWidthUm)
        {
            string text = row.RawCountMode
                ? $"Bin 1 | {(row.Organelle == DORNEVIA.Seg.SpotOrganelle.Puncta ? "Raw + reshape" : RawSpotDetection.ResolvePreset(pixelWidthUm, 1, row.Organelle, row.RawThresholdScale).HighResolution ? "Leveled masks + tracing" : "Leveled masks")} | {row.ThresholdRaw} | {SpotTypeName(row.Organelle)} | Threshold {ThresholdScaleLabel(row.RawThresholdScale)} | Dense {(row.DenseSpots ? "on" : "off")}"
                : $"Bin 1 | {row.ThresholdRaw} | MinAbove {row.EffectiveSpotMinAbove} | Growth {row.EffectiveMaxSeedGrowth} px | Dense {(row.DenseSpots ? "on" : "off")}";
            return text + " | Bounding " + (HasBounding(row) ? "on" : "off");
        }

        /// <summary>
        /// Replaces only the part of ThresholdRaw after '/', and keeps the part before it as the
        /// primary threshold. If that part is blank, Thresh is used, formatted invariantly. For
        /// example "50/10" with background "off" becomes "50/0" before parsing.
        /// </summary>
        private static void SetSpotTuningBackground(
            DORNEVIA.Seg.ChannelThreshold row,
            string background)
        {
            string normalized = background.Trim();
            if (normalized.Equals("NONE", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("OFF", StringComparison.OrdinalIgnoreCase)) normalized = "0";
            int separator = row.ThresholdRaw.IndexOf('/');
            string primary = separator < 0 ? row.ThresholdRaw : row.ThresholdRaw[..separator];
            if (string.IsNullOrWhiteSpace(primary)) primary = row.Thresh.ToString(CultureInfo.InvariantCulture);
            var parsed = CreateChannelThreshold(row.Wavelength, primary + "/" + normalized, row.Combine);
            row.ThresholdRaw = parsed.ThresholdRaw;
            row.BgUse = parsed.BgUse;
            row.BgRadius = parsed.BgRadius;
        }

        /// <summary>
        /// A null argument leaves its setting unchanged. "Auto" clears the reach so that it is
        /// resolved automatically. Unit names are compared with exact case, and "um" is stored as
        /// "µm".
        /// </summary>
        private static void ApplyExtendedOptions(
            DORNEVIA.Seg.CropImageSettings crop,
            bool? enabled,
            string? reach,
            string? units)
        {
            if (enabled.HasValue) crop.Extended_Enabled = enabled.Value;
            if (reach != null)
            {
                if (reach.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
                    crop.Extended_Reach = null;
                else if (double.TryParse(reach, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
                         double.IsFinite(value) &&
                         value >= 0)
                    crop.Extended_Reach = value;
                else
                    throw new ArgumentException("Extended reach must be Auto or a non-negative number.");
            }
            if (units != null)
            {
                if (units != "px" && units != "µm" && units != "um")
                    throw new ArgumentException("Extended units must be px or µm.");
                crop.Extended_Units = units == "um" ? "µm" : units;
            }
        }

        /// <summary>
        /// Segments a copy of the settings with all spot rows removed and the single-wavelength
        /// spot field zeroed, so only cell geometry is computed. Throws when segmentation returns
        /// null.
        /// </summary>
        private static DORNEVIA.Seg.BasicSegmentatioResults? BuildSpotTuningGeometry(
            DORNEVIA.Seg.CropImageSettings crop,
            FIVE.VelveRia.wvDisplayParams display,
            FIVE.VelveRia.XDCE_Image image,
            FIVE.VelveRia.XDCE_ImageGroup well,
            DORNEVIA.ImageQueue queue)
        {
            var geometrySettings = CloneCropSettings(crop);
            geometrySettings.Spot_Channels = new List<DORNEVIA.Seg.ChannelThreshold>();
            geometrySettings.Spot_Detection_Wavelength = 0;
            // Added only when some row in the real settings uses Bounding, so the geometry run
            // still produces the regions that Bounding needs.
            if (SpotCompartmentScopes.AnyBounding(crop))
            {
                // Only crop geometry is requested.
                geometrySettings.Spot_Channels.Add(new DORNEVIA.Seg.ChannelThreshold
                {
                    Wavelength = 1,
                    SpotCompartments = SpotCompartmentScope.Bounding
                });
            }
            geometrySettings.OnlyForRegionAssignment = true;
            return DORNEVIA.Seg.BasicSegmentatioResults.BasicSegmentation(
                geometrySettings, display, image, well,
                queue, Math.Max(1, crop.SegDI_BinFactor)) ??
                throw new InvalidOperationException(
                    "The spot wizard requires a configured Seg wavelength and its source image.");
        }

        /// <summary>
        /// A requested id must not be excluded and must have a crop rectangle, otherwise it throws.
        /// With no id, returns the median-area object among those whose rectangle lies strictly
        /// inside the width×height field, or (null, null) when there are none.
        /// </summary>
        internal static (int? ObjectId, RectangleF? Rectangle) ChooseSpotTuningObject(
            DORNEVIA.Seg.BasicSegmentatioResults geometry,
            int width,
            int height,
            int? requestedId,
            IReadOnlyList<int>? excludeObjectIds = null)
        {
            HashSet<int> excluded = excludeObjectIds == null
                ? new HashSet<int>()
                : new HashSet<int>(excludeObjectIds);
            var rectangles = geometry.CropRectangles;
            if (requestedId is { } id)
            {
                if (excluded.Contains(id))
                    throw new ArgumentException(
                        "The requested ObjectId has already been excluded. Omit ObjectId to choose the next representative crop.");
                if (rectangles == null ||
                    !rectangles.TryGetValue(id, out var bounding))
                {
                    throw new ArgumentException(
                        $"SegObject {id} is not present in this field with the current segmentation settings.");
                }
                return (id, bounding);
            }
            var candidates = new List<DORNEVIA.Seg.SegObject>();
            foreach (var obj in geometry.DeOverlap ?? Array.Empty<DORNEVIA.Seg.SegObject>())
            {
                // Objects whose rectangle touches or crosses any image edge are skipped, so a
                // partly cut-off cell is never chosen.
                if (excluded.Contains(obj.ObjID) ||
                    rectangles == null ||
                    !rectangles.TryGetValue(obj.ObjID, out var bounding) ||
                    bounding.Left <= 0 ||
                    bounding.Top <= 0 ||
                    bounding.Right >= width ||
                    bounding.Bottom >= height)
                    continue;
                candidates.Add(obj);
            }
            if (candidates.Count == 0) return (null, null);
            // Ties in area are broken by ObjID, so the same field always gives the same choice.
            candidates.Sort((a, b) =>
            {
                int comparison = a.m_Area_Pixels.CompareTo(b.m_Area_Pixels);
                return comparison == 0 ? a.ObjID.CompareTo(b.ObjID) : comparison;
            });
            // Lower median: with 4 candidates index 1 is taken, with 5 index 2.
            var selected = candidates[(candidates.Count - 1) / 2];
            // rectangles cannot be null here, because a candidate is added only after a successful
            // lookup in it.
            return (selected.ObjID, rectangles![selected.ObjID]);
        }

        /// <summary>
        /// Writes the whole buffer, or just the clamped rectangle, as a PNG at compression level 3,
        /// and throws IOException if the write fails.
        /// </summary>
        private static string WriteSpotTuningImage(
            string path, FIVE.RaftCal.Primitives.ImageBuffer buffer, RectangleF? rectangle = null)
        {
            using var full = ImageBufferToBgrMat(buffer);
            using var output = new Mat(full, rectangle is { } r ? ToClampedCropRect(r, full.Width, full.Height) : new Rect(0, 0, full.Width, full.Height));
            if (!Cv2.ImWrite(path, output, new[] { (int)ImwriteFlags.PngCompression, 3 }))
                throw new IOException("Could not write spot preview: " + path);
            return path;
        }

        /// <summary>
        /// panels must not be empty, and the first panel sets the size for all of them. Without a
        /// rectangle, the whole-field image is returned as both the review image and the
        /// whole-field view.
        /// </summary>
        private static (string ReviewImage, string WholeField, string? Crop) WriteSpotTuningComparisonViews(
            string directory,
            string stage,
            List<(string Label, FIVE.RaftCal.Primitives.ImageBuffer Buffer)> panels,
            RectangleF? rectangle,
            string title,
            string settings)
        {
            // The panel width follows the image width but is kept between 288 and 640. For example
            // a 2048-pixel image gives 640.
            int panelWidth = Math.Clamp(panels[0].Buffer.Width, 288, 640);
            string whole = WriteSpotTuningComparison(
                Path.Combine(directory, stage + "_fov_comparison.png"),
                panels, null, "Whole FOV | " + title, settings, panelWidth);
            if (rectangle is null)
                return (whole, whole, null);
            string crop = WriteSpotTuningComparison(
                Path.Combine(directory, stage + "_crop_comparison.png"),
                panels, rectangle, "Selected crop | " + title, settings, panelWidth);
            // Both images are drawn with the same panel width and panel count, so their widths
            // match, as VConcat requires.
            using var wholeImage = Cv2.ImRead(whole);
            using var cropImage = Cv2.ImRead(crop);
            using var combined = new Mat();
            Cv2.VConcat(wholeImage, cropImage, combined);
            string reviewImage = Path.Combine(directory, stage + "_comparison.png");
            if (!Cv2.ImWrite(reviewImage, combined, new[] { (int)ImwriteFlags.PngCompression, 3 }))
                throw new IOException("Could not write comparison: " + reviewImage);
            return (reviewImage, whole, crop);
        }

        /// <summary>
        /// Every panel is cut with the rectangle computed from panels[0], so all buffers are
        /// expected to share its dimensions.
        /// </summary>
        private static string WriteSpotTuningComparison(
            string path,
            List<(string Label, FIVE.RaftCal.Primitives.ImageBuffer Buffer)> panels,
            RectangleF? rectangle,
            string title,
            string settings,
            int panelWidth)
        {
            Rect crop = rectangle is { } r
                ? ToClampedCropRect(r, panels[0].Buffer.Width, panels[0].Buffer.Height)
                : new Rect(0, 0, panels[0].Buffer.Width, panels[0].Buffer.Height);
            // The panel height keeps the crop's aspect ratio. For example a 200×100 crop at
            // panelWidth 400 gives 200, and it is never less than 1.
            int panelHeight = Math.Max(1, (int)Math.Round(
                (double)crop.Height * panelWidth / crop.Width));
            int labelRows = 1;
            foreach (var panel in panels)
                labelRows = Math.Max(labelRows, panel.Label.Split('\n').Length);
            // The header is 96 pixels high for one label line, plus 20 for each extra line in the
            // longest label.
            int headerHeight = 96 + (labelRows - 1) * 20;
            // Panels sit side by side with a 12-pixel gap and margin. For example 3 panels of 400
            // give a width of 1248.
            using var output = new Mat(
                panelHeight + headerHeight + 12,
                (panelWidth + 12) * panels.Count + 12,
                MatType.CV_8UC3, new Scalar(26, 22, 18));
            DrawOutlinedText(
                output, title, new Point(12, 26), 0.6, 1);
            // OpenCV's Hershey fonts draw only ASCII, so '×' is replaced with 'x'.
            DrawOutlinedText(
                output, settings.Replace('×', 'x'), new Point(12, 51), 0.50, 1);
            for (int index = 0; index < panels.Count; index++)
            {
                using var full = ImageBufferToBgrMat(panels[index].Buffer);
                using var cropped = new Mat(full, crop);
                using var resized = new Mat();
                // Nearest-neighbour resizing keeps single pixels and mask edges sharp instead of
                // blurring them.
                Cv2.Resize(
                    cropped, resized, new Size(panelWidth, panelHeight),
                    0, 0, InterpolationFlags.Nearest);
                int x = 12 + index * (panelWidth + 12);
                string[] labelLines = panels[index].Label.Replace('×', 'x')
                    .Split('\n');
                for (int line = 0; line < labelLines.Length; line++)
                {
                    // The first label line is larger. Any line wider than panelWidth − 8 is scaled
                    // down in proportion so it fits above its panel.
                    double scale = line == 0 ? 0.65 : 0.42;
                    int width = Cv2.GetTextSize(
                        labelLines[line], HersheyFonts.HersheySimplex,
                        scale, 1, out _).Width;
                    if (width > panelWidth - 8)
                        scale *= (panelWidth - 8d) / width;
                    DrawOutlinedText(
                        output, labelLines[line],
                        new Point(x, 81 + line * 20), scale, 1);
                }
                // destination is a view into output, so CopyTo draws the panel in place below the
                // header.
                using var destination = new Mat(
                    output, new Rect(x, headerHeight, panelWidth, panelHeight));
                resized.CopyTo(destination);
            }
            if (!Cv2.ImWrite(path, output, new[] { (int)ImwriteFlags.PngCompression, 3 }))
                throw new IOException("Could not write comparison: " + path);
            return path;
        }

        /// <summary>
        /// Uses the display image of the preview's "extended" comparison if one exists, and
        /// otherwise an instruction to render it. The same image is attached to both options, and
        /// the suggested value is the current On/Off state.
        /// </summary>
        private static SegmentationPreviewQuestion BuildExtendedCompartmentQuestion(
            DORNEVIA.Seg.CropImageSettings crop, HeadlessSpotTuningResult? preview)
        {
            string comparison = "Run segmentation_spot_preview Stage=extended after configuring a spot row";
            foreach (var other in preview?.Comparisons ?? Array.Empty<SpotTuningComparison>())
            {
                if (other.Stage == "extended") { comparison = other.DisplayImage; break; }
            }
            string value = crop.Extended_Enabled ? "On" : "Off";
            string reach = crop.FormatExtendedReach() + " " + crop.Extended_Units;
            return new SegmentationPreviewQuestion(
                "extended-compartment",
                "Choose the Extended compartment now, after the cell mask and before tuning spots. Compare Off and On across the whole FOV, including neurites beyond the ordinary cell crop, and inspect the same close crop below it. It controls where spots can be assigned, so it changes which spots are rejected in red. It does not grow spot footprints. This applies to all rows. Choose Off or On, then Auto reach or an explicit reach and units (px/µm). Re-render with the accepted ExtendedEnabled/ExtendedReach/ExtendedUnits and Stage=bounding before comparing fine+broad backgrounds.",
                $"{value}; reach={reach}", value,
                new[] { "Off; comparison=" + comparison, "On; comparison=" + comparison });
        }

        /// <summary>
        /// Current and suggested values are left empty so that neither answer is preselected.
        /// Caller options replace the default Yes/No pair.
        /// </summary>
        private static SegmentationPreviewQuestion BuildAdditionalSpotChannelQuestion(
            IReadOnlyList<string>? options = null)
        {
            return new SegmentationPreviewQuestion(
                "spot-additional-channels",
                "After approving this row, would you like to configure another spot channel? If Yes, choose a new wavelength or an existing row to tune, and its name, whether its spots are Puncta or Mito, area limits, Dense splitting, and compartments. New rows use automatic routing (RawCounts=true) with Combine=SEPARATE; do not duplicate a wavelength unless requested. Repeat the FOV/crop review and that row's stages (Bounding Off/On, then automatic rows: fine+broad backgrounds, Threshold ×; legacy display-level rows: fine+broad backgrounds, MinAbove, growth), then the final review, showing both views at every step. Preserve all completed rows and the shared Extended choice. When adding through segmentation_settings_create, supply the complete SpotChannels list including completed rows: this override replaces the list. If No, finish spot setup and return to the remaining segmentation-wizard questions using the latest SettingsJson; keep existing rows.",
                CurrentValue: "",
                SuggestedValue: "",
                options ?? new[] { "Yes - configure another spot channel", "No - finish spot setup and continue" });
        }
    }
}
