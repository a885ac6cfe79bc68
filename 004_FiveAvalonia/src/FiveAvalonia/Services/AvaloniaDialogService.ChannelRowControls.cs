/*
 * Static helpers and data behind the dialog service's settings forms: tooltip text keyed by field
 * label, the bundle of controls and per-row state for one editable channel row, and conversions
 * between threshold tokens, display thresholds and slider sensitivities. Display thresholds are
 * whole numbers clamped to 10-255, and sensitivities are whole numbers clamped to 0-100. A maximum
 * of 0 stands for "no upper limit" throughout, so each parse, format and convert pair here keeps
 * that convention in both directions. Threshold text is read with the invariant culture, so
 * entered numbers do not depend on the user's locale. The label predicates at the end sort field
 * labels into folder, notes, summary, wide and narrow groups by exact or suffix matches.
 */
using System.Globalization;
using DORNEVIA.Seg;
using FiveAvalonia.Controls;
using FiveAvalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService : IDialogService
{
    /// <summary>
    /// Lookup uses OrdinalIgnoreCase, so "crop width" and "Crop Width" find the same entry. The
    /// spaced and underscored forms of one setting (for example "Spot Min Area" and
    /// "Spot_Min_Area") are separate keys that carry identical text, so a label in either spelling
    /// gets help.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FieldToolTips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Annotation"] = "Annotation label to assign when adding or overriding an ImageCheck point.",
        ["Crop Width"] = "Horizontal crop size, in pixels, used around each detected object or raft.",
        ["Crop Height"] = "Vertical crop size, in pixels, used around each detected object or raft.",
        ["Crop Size"] = "Output crop size, in pixels, for each exported raft.",
        ["Extension"] = "Image file type written by the run, such as tiff, png, jpg, or jpeg.",
        ["Min Area"] = "Minimum object area, in pixels. Objects smaller than this are rejected as debris.",
        ["Max Area"] = "Maximum object area, in pixels. Objects larger than this are rejected.",
        ["Max Overlap %"] = "Maximum allowed overlap between objects before one is rejected or split.",
        ["Max Height/Width Ratio"] = "Shape filter for elongated objects. Lower values reject long thin detections more aggressively.",
        ["Minimum Nuclei Fill"] = "Optional shape filter: nucleus area divided by the area of its fitted second-moment ellipse. Compact nuclei are near 1; sparse crescents and edge fragments have lower fill. Adaptive applies this after splitting nuclei. This does not fill holes or change intensity thresholds. Default 0 disables the filter; higher values reject more objects. Show Rejected displays rejected objects.",
        ["Minimum_Threshold"] = "Advanced 0-255 intensity floor. Adaptive defaults to 8 (raw 2,056, or the black point when that is higher) and thresholds the leveled image like Traditional; with Adaptive background subtraction on it is replaced by a noise floor. Traditional and Dense apply it after background correction. It does not filter Neural Network proposals. Usually leave it at its default.",
        ["Seg Collar Pixels"] = "Number of pixels to grow around the segmented object when building the collar/cell mask region.",
        ["Seg_Collar_Pixels"] = "Positive values grow a collar outward. Negative values erode the primary mask inward and use the removed pixels as the collar.",
        ["Cell Mask Wavelength"] = "Display wavelength used to build the cell mask. Choose OFF to disable cell-mask based spot support.",
        ["Cell_Mask_Wavelength(1-5)"] = "Display wavelength used to build the cell mask. Choose OFF to disable cell-mask based spot support.",
        ["Cell Mask Threshold"] = "Threshold for the cell-mask wavelength. Syntax can include background correction, for example 90/10.",
        ["Cell_Mask_Threshold"] = "Threshold for the cell-mask wavelength. Syntax can include background correction, for example 90/10.",
        ["Cell_Mask_Channels"] = "One or more cell-mask wavelength rows. Use OR/AND/THEN to combine rows; the visible op applies this row to the next active row.",
        ["Spot Detection Wavelength"] = "Display wavelength used to find spots in the selected Primary, Collar, and/or Distal compartments. Choose OFF to disable spots.",
        ["Spot_Detection_Wavelength(1-5)"] = "Display wavelength used to find spots in the selected Primary, Collar, and/or Distal compartments. Choose OFF to disable spots.",
        ["Spot Detection Threshold"] = "Spot foreground threshold. Syntax can include background correction, for example 90/10.",
        ["Spot_Detection_Threshold"] = "Spot foreground threshold. Syntax can include background correction, for example 90/10.",
        ["Spot_Channels"] = "One or more spot-detection wavelength rows. Local and Broad BS run as two full-field passes and merge detections without double counting. Choose Primary, Collar, and/or Distal for each group. Use SEPARATE for independent groups, or OR/AND/EXCEPT to combine rows with the same name. New rows work on raw counts: Threshold ×1.0 (Auto) sets the contrast from the field's own noise, so display levels do not change detection. Rows saved before keep their Threshold Range, MinAbove and Max Grow.",
        ["Spot Min Area"] = "Minimum spot area, in pixels. Smaller spot candidates are ignored.",
        ["Spot_Min_Area"] = "Minimum spot area, in pixels. Smaller spot candidates are ignored.",
        ["Spot Max Area"] = "Maximum spot area, in pixels. Larger spot candidates are ignored.",
        ["Spot_Max_Area"] = "Maximum spot area, in pixels. Larger spot candidates are ignored.",
        ["Spot Name"] = "Name used for exported spot measurements, for example Mito.",
        ["Spot_Name"] = "Name used for exported spot measurements, for example Mito.",
        ["Classification_Model_Name"] = "Path to the ONNX/classification model used after segmentation. Click the label to choose a file.",
        ["Classification_Model_Meta"] = "Path to the metadata JSON that belongs with the classification model. Click the label to choose a file.",
        ["Class_Min_Confidence"] = "Minimum model confidence required to keep an assigned class label.",
        ["Use_Single_Directory(y)"] = "Write outputs into one directory instead of splitting them across multiple subfolders.",
        ["UseFillCloseEllipses(y)"] = "Fill enclosed holes and close short gaps in thresholded nuclei. In Dense Mode this runs after splitting and preserves component ownership, so separated nuclei are not joined back together.",
        ["ClipPostThresh(y)"] = "When enabled, clipping masks are applied after thresholding instead of before it. This avoids background-correction halos at clip boundaries.",
        ["Legacy 8-bit Thresholding(y)"] = "Use the historical 8-bit mask-generation path for reproducibility. This affects object, Dense, DI, Cell Mask, and Spot thresholds in Preview and full runs; measurement intensities remain at native precision.",
        ["Nuclear MinAbove"] = "Minimum brightness difference between foreground and local background for Nucleus/Object, DI, and Cell Mask detection. Auto uses max(5, Threshold - 75). Enter 4 or more to override it. Spot wavelengths use the per-row MinAbove value.",
        ["BGMinAbove(y)"] = "Minimum brightness difference between foreground and local background for Nucleus/Object, DI, and Cell Mask detection. Auto uses max(5, Threshold - 75). Enter 4 or more to override it. Spot wavelengths use the per-row MinAbove value.",
        ["Minimum Foreground Above Background"] = "Minimum brightness difference between foreground and local background for Nucleus/Object, DI, and Cell Mask detection. Auto uses max(5, Threshold - 75). Enter 4 or more to override it. Spot wavelengths use the per-row MinAbove value.",
        ["Dense Nuclei Background Correction (%)"] = "Strength of local illumination flattening used to find split centres inside oversized Normal-mode clumps. Auto preserves the established 100% correction. Set 0 to disable flattening or enter 1-100 for partial correction; accepted Normal objects are preserved.",
        ["Dense Nuclei Edge Delta"] = "Minimum intensity above robust local background included in a nucleus. Auto displays the current computed value; editing the number switches to a plate-wide override.",
        ["Dense Nuclei Core Delta"] = "Brighter intensity above robust local background required to seed a nucleus inside a clump. Auto displays the current computed value; editing the number switches to a plate-wide override.",
        ["Dense Nuclei Wells"] = "Optional Dense scope. Blank means every well. B2, B-2, and B - 2 are equivalent; use commas for well lists, B..C or B...C for complete row ranges, and semicolons between per-well FOV clauses such as B2:0-5; B5:10-12. FOV values are zero-based. The separate FOV field is an additional global filter.",
        ["Dense Nuclei FOVs"] = "Optional global FOV filter. Blank means every FOV allowed by the Wells clauses. FOVs are zero-based and accept 6,7,8,9; 6-9; or 6..9. This intersects with per-well clauses such as B5:10-12.",
        ["Nuclear Splitting Algorithm"] = "Splitting defaults to None and is independent of Algorithm. Shape Watershed finds centers and boundaries from shape. Legacy Dense Intensity uses intensity centers and nearest-center boundaries, preserving older Dense cleanup and clipping order. Hybrid Watershed uses intensity centers with shape-based boundaries after post-threshold clipping. Yellow outlines identify split children; the preview reports the net additional count separately. Neural objects bypass splitting; these settings apply outside the neural scope. Loaded settings retain their saved splitting behavior.",
        ["Seg_Padding_Budget(0.X)"] = "Fractional padding budget around segmentation crops. Higher values allow more surrounding context.",
        ["Auto_Correlation(y)"] = "Calculate radial autocorrelation profile measurements (`ACF_*`). This is different from channel-vs-channel Pearson correlation within masks.",
        ["Pearson Correlation Within Mask(y)"] = "Calculate Pearson channel-vs-channel correlation inside each object mask/region. This is different from Auto_Correlation(y).",
        ["Pearson Correlation WV A"] = "First display wavelength/channel for Pearson correlation within each mask.",
        ["Pearson Correlation WV B"] = "Second display wavelength/channel for Pearson correlation within each mask.",
        ["Pearson Correlation WV A(1-5)"] = "First display wavelength/channel for Pearson correlation within each mask.",
        ["Pearson Correlation WV B(1-5)"] = "Second display wavelength/channel for Pearson correlation within each mask.",
        ["Only Assign Regions(y)"] = "Assign region IDs without running the full measurement/export path.",
        ["Also Assign Regions(y)"] = "Include region assignment in addition to the normal segmentation output.",
        ["Save Cropped Images(y)"] = "Save per-object crop images during the run.",
        ["Export Histogram(y)"] = "Write the optional per-object 32-bin linear-intensity table. This can be several gigabytes on dense plates; scalar statistics such as quartiles, kurtosis, entropy, and energy are always retained.",
        ["SegDI_BinFactor"] = "Binning factor used by Segmentation/DI thresholding. Larger values are faster but reduce detail.",
        ["Spot_BinFactor"] = "Binning factor for spot detection only; nuclei and cell mask keep SegDI_BinFactor. 1 (default) detects spots unbinned. Must divide SegDI_BinFactor; a coarser value falls back to it. Spot Min/Max area, background radii and Max Growth are counted in spot-map pixels. Blank = same as SegDI_BinFactor, for settings saved before this option that already have spot rows; without spot rows blank becomes 1.",
        ["DI_Fragmented_CompactnessThresh"] = "DI compactness cutoff used to flag fragmented objects.",
        ["DI_Max_Area_Bounding"] = "Maximum DI bounding area allowed before an object is filtered.",
        ["DI_MinPerimeterDensity"] = "Minimum perimeter-density score used by DI object filtering.",
        ["DI_Slice_ModulusFactor_PreBin"] = "DI slice sampling factor before binning. Higher values sample more coarsely.",
        ["Output Folder"] = "Destination folder for generated images, JSON, or export output.",
        ["Wavelength(s)"] = "Wavelength selection. Use All, a single number, a comma list, or a range when supported.",
        ["FOV(s)"] = "Field-of-view selection. Use All, a single number, a comma list, or a range when supported.",
        ["Well(s)"] = "Well selection. Use All, one well, or a comma-separated list.",
        ["Row(s)"] = "Plate row selection for stitched exports. Use All or row letters such as A, B, C.",
        ["Column(s)"] = "Plate column selection for stitched exports. Use All or column numbers such as 1, 2, 3.",
        ["Raft(s)"] = "Optional raft ID filter. Leave blank or All for every raft.",
        ["Time Series"] = "Time point/order to export. Use All to include every time point.",
        ["File Name"] = "Base filename or naming pattern for exported images.",
        ["Include File Name"] = "Draw the source filename onto exported images.",
        ["Include Micron Info"] = "Draw pixel/micron calibration information onto exported images.",
        ["Include Scale Bar"] = "Draw a scale bar onto exported images.",
        ["Include Raft IDs"] = "Draw raft IDs onto exported images.",
        ["Include Composite"] = "Create a combined multi-wavelength image in addition to individual wavelengths.",
        ["Raw Grayscale 16-bit"] = "Export raw 16-bit grayscale data instead of an 8-bit display rendering.",
        ["Use Calibrated Raft Size"] = "Use calibrated raft dimensions when cropping instead of only the detected rectangle.",
        ["Only Export Square"] = "Force raft exports to square crops.",
        ["Nearly Square"] = "Allow small padding adjustments so raft crops are close to square.",
        ["Single Side Padding Budget"] = "Maximum fractional padding allowed on any one side of a raft crop.",
        ["Total Padding Budget"] = "Maximum total fractional padding allowed across the whole raft crop.",
        ["Include Fiducials"] = "Include fiducial/control rafts in the export.",
        ["Rotation"] = "Rotation angle, in degrees, applied to exported raft images.",
        ["4 Rotations"] = "Export 0, 90, 180, and 270 degree versions of each raft.",
        ["Tile Size"] = "Pixel size of each tile in the stitched montage.",
        ["Max Images Per Montage"] = "Maximum number of source images allowed in one stitched montage file.",
        ["Draw Rectangles"] = "Draw source image boundaries on the stitched montage.",
        ["Image Format"] = "Output format and quality preset for stitched export.",
        ["Montage Estimate"] = "Estimated montage dimensions and file/memory cost for the current choices."
    };

    /// <summary>
    /// Groups every control and non-visual flag for one channel row so the row can be read back or
    /// rebuilt as a unit. All required init members must be supplied in the object initializer. The
    /// raw-mode cells are nullable and may be absent.
    /// </summary>
    private sealed class ChannelRowControls
    {
        /// <summary>
        /// Grid that hosts all of this row's cells; removing or reordering the row moves this one
        /// element.
        /// </summary>
        public required Grid Row { get; init; }
        public required ComboBox Wavelength { get; init; }
        public required TextBox Name { get; init; }
        public required TextBox MinArea { get; init; }
        public required TextBox MaxArea { get; init; }
        /// <summary>
        /// Operator dropdown that links this row to the next active row.
        /// </summary>
        public required ComboBox Combine { get; init; }
        // Min cell: threshold slider + bare number entry.
        public required TextBox Threshold { get; init; }
        /// <summary>
        /// Container for the threshold entry and its range slider, so both can be shown or hidden
        /// together.
        /// </summary>
        public required Grid ThresholdCell { get; init; }
        public required RangeSlider ThresholdRange { get; init; }
        // Max cell: bare number/raw-count entry + optional background slider (channel rows only).
        public required TextBox BackgroundRaw { get; init; }
        /// <summary>
        /// Container for the background entry and slider; the slider is optional and appears on
        /// channel rows only.
        /// </summary>
        public required Grid BackgroundCell { get; init; }
        public required RangeSlider Background { get; init; }
        // Spot Min Above cell: absolute raw-count floor above the local background.
        public required Grid SpotMinAbove { get; init; }
        public required TextBox SpotMinAboveValue { get; init; }
        // Spot Max Grow cell: how far a spot may expand; blank/0 = unlimited.
        public required Grid MaxGrow { get; init; }
        public required TextBox MaxGrowValue { get; init; }
        /// <summary>
        /// Colour badge for the spot map; SpotBadgeStyle supplies its fill and text brushes.
        /// </summary>
        public required Border SpotColorBadge { get; init; }
        public required Button PreviewSpotMask { get; init; }
        /// <summary>
        /// Settable, unlike the control references, so the compartment choice can change after the
        /// row is built without recreating it.
        /// </summary>
        public SpotCompartmentScope SpotCompartments { get; set; }
        public bool DenseSpots { get; set; }
        /// <summary>
        /// Fixed at creation; a row cannot switch between raw and display-threshold modes in place.
        /// </summary>
        public bool RawMode { get; init; }
        /// <summary>
        /// Present only on rows that have a raw threshold cell; check for null before touching
        /// either of these two members.
        /// </summary>
        public Grid? RawThresholdCell { get; init; }
        public TextBox? RawThresholdValue { get; init; }
        // True while the spot label is mitochondria (Mito.*); keeps the MITO ·
        // NUCLEAR wording for the Distal compartment.
        public bool Mitochondria { get; set; }
        // True while the Type dropdown mirrors the component word inferred from
        // the channel NAME (fish/target/nuclear/...). Drops to false the moment
        // the Type dropdown is touched by the user, and loaded settings that
        // carry an explicit Type field clear it.
        public bool SpotTypeFollowsName { get; set; }
        // The Remove button doubles as the row's click-drag handle.
        public required Button Remove { get; init; }
        // Raw-count threshold multiplier applied by the whole-plate spot preview:
        // meaningful only on new Raw rows (1.0 = the Auto contrast).
        public double RawScale { get; set; } = 1.0;
        // Channel tokens the UI has no control for ('~', label, ':MA=' — kept
        // verbatim by Compose) re-emitted after every token this row's controls
        // manage (Compose moves '~' to last position at save).
        public string ExtraTail { get; init; } = "";
    }

    private readonly partial record struct ChannelEditorRow(
        string Wavelength,
        string Threshold,
        string MaxThreshold,
        string Background,
        string Combine,
        string Name,
        string MinArea,
        string MaxArea,
        SpotCompartmentScope SpotCompartments,
        bool DenseSpots,
        string SpotMinAbove,
        string MaxSeedGrowth,
        string RawTail = "");

    /// <summary>
    /// Cell-mask rows chain with OR, AND or THEN. Spot rows instead offer SEPARATE for independent
    /// groups and EXCEPT for subtraction. The two lists are kept apart so each row kind offers only
    /// its own operators.
    /// </summary>
    private static readonly string[] CellMaskCombineOps = ["OR", "AND", "THEN"];
    private static readonly string[] SpotCombineOps = ["SEPARATE", "OR", "AND", "EXCEPT"];

    // Spot-map badge for a colour index: the palette name, the fill brush, and
    // black or white text picked by luminance.
    internal static (string Hex, IBrush Badge, IBrush Ink) SpotBadgeStyle(int index)
    {
        // Looks up the colour for this index from the store and parses it as a hex colour after
        // adding a leading "#".
        string hex = SpotColorStore.ColorForIndex(index);
        Color swatch = Color.Parse("#" + hex);
        // Double modulo wraps negative indices into range. With a palette of 8, index -1 gives (-1
        // % 8) + 8 = 7, then 7 % 8 = 7, so it picks the last entry instead of throwing.
        string name = SpotColorStore.Palette[((index % SpotColorStore.Palette.Length)
            + SpotColorStore.Palette.Length) % SpotColorStore.Palette.Length].Item1;
        // Weighted brightness with Rec. 709 coefficients. Pure yellow (255,255,0) scores about 237
        // and gets black text. Pure blue (0,0,255) scores about 18 and gets white text. The
        // cut-off is 150.
        double luma = 0.2126 * swatch.R + 0.7152 * swatch.G + 0.0722 * swatch.B;
        return (name,
            (IBrush)new SolidColorBrush(swatch),
            luma >= 150 ? Brushes.Black : Brushes.White);
    }

    // Threshold token -> display threshold clamped to 10-255; unparseable ->
    // the threshold for the sensitivity 50 default.
    internal static int ChannelSensitivityOf(string? threshold)
    {
        // Null, blank and any non-integer token, such as "90/10" or "12.5", fall back to the
        // sensitivity-50 threshold instead of failing.
        if (!int.TryParse((threshold ?? "").Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int value))
            return WavelengthRow.SensitivityToThreshold(50.0);
        // Parsed integers are clamped: "5" becomes 10 and "300" becomes 255.
        return DisplayMinFromRaw(value);
    }

    // Sensitivity -> "Sensitivity 70".
    internal static string SpotLevelLabel(double sensitivity)
        => "Sensitivity " + Math.Clamp((int)Math.Round(sensitivity, MidpointRounding.AwayFromZero), 0, 100)
            .ToString(CultureInfo.InvariantCulture);

    // Threshold token -> "Threshold 70".
    internal static string SpotLevelLabel(string? threshold)
        => "Threshold " + ChannelSensitivityOf(threshold)
            .ToString(CultureInfo.InvariantCulture);

    // Scale -> "Threshold ×1.0 (Auto)" / "Threshold ×0.9", for raw spot rows.
    internal static string SpotRawScaleLabel(double scale)
    {
        // The text comes from FormatThresholdScale, while the Auto test below runs on the resolved
        // scale. Any input that ResolveThresholdScale maps to 1.0 is therefore labelled Auto,
        // whatever its raw value.
        string invariant = "Threshold ×"
            + RawSpotDetection.FormatThresholdScale(scale);
        return Math.Abs(RawSpotDetection.ResolveThresholdScale(scale) - 1.0) < 1e-9
            ? invariant + " (Auto)" : invariant;
    }

    /// <summary>
    /// Rounds half away from zero, then clamps to the 10-255 display range, so 9.5 becomes 10 and
    /// 254.5 becomes 255. NaN and infinities return the sensitivity-50 threshold. Same result as
    /// ClampThreshold.
    /// </summary>
    internal static int DisplayMinFromRaw(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return WavelengthRow.SensitivityToThreshold(50.0);
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 10.0, 255.0);
    }

    /// <summary>
    /// Turns a slider value into a whole sensitivity in 0-100, rounding half away from zero. NaN
    /// and infinities give the midpoint 50. Same result as ClampSensitivity.
    /// </summary>
    internal static int DisplayMaxFromRaw(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 50;
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0.0, 100.0);
    }

    /// <summary>
    /// Reads the background half of a threshold token as a display value. Blank, "OFF" and "0" mean
    /// no background correction and return 0. Non-integers such as "10.5" also return 0. Integers
    /// are clamped, so "3" becomes 10 and "15" stays 15.
    /// </summary>
    internal static int NumericBackgroundFromToken(string? threshold)
    {
        string background = (threshold ?? "").Trim();
        if (string.IsNullOrWhiteSpace(background)
            || background.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || background.Equals("0", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (!int.TryParse(background, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int radius))
        {
            return 0;
        }
        return DisplayMinFromRaw(radius);
    }

    /// <summary>
    /// Maps a stored threshold pair to slider sensitivities. A max threshold of 0 or less means no
    /// upper limit and always yields sensitivity 100. For example (85, 0) gives
    /// (ThresholdToSensitivity(85), 100).
    /// </summary>
    internal static (double MinThreshold, double MaxThreshold) RawRangeToSensitivity(
        int minThreshold,
        int maxThreshold)
    {
        int min = DisplayMinFromRaw(minThreshold);
        // No max is treated as the 255 ceiling so the later ordering check has a value to compare.
        int raw = (maxThreshold > 0 ? DisplayMinFromRaw(maxThreshold) : 255);
        // An inverted pair such as (120, 60) is collapsed to (120, 120) before conversion, so the
        // slider never receives a max below its min.
        if (raw < min) raw = min;
        int minSensitivity = WavelengthRow.ThresholdToSensitivity(min);
        int maxSensitivity = maxThreshold <= 0
            ? 100
            : WavelengthRow.ThresholdToSensitivity(raw);
        // Enforces the order again after conversion, so the pair stays ordered whichever way
        // ThresholdToSensitivity maps thresholds.
        if (maxSensitivity < minSensitivity) maxSensitivity = minSensitivity;
        return (minSensitivity, maxSensitivity);
    }

    /// <summary>
    /// A range counts as "no max" when the upper handle sits at 100 or has met or passed the lower
    /// handle. SensitivityToRawRange and RawRangeSummary both rely on this. Same test as
    /// IsOpenRange.
    /// </summary>
    internal static bool IsMaximumSensitivity(
        int minSensitivity,
        int maxSensitivity)
    {
        return maxSensitivity >= 100
            || maxSensitivity <= minSensitivity;
    }

    /// <summary>
    /// Inverse of RawRangeToSensitivity. Slider values are first rounded and clamped to 0-100. The
    /// returned max is 0 whenever the range is open, so callers store "min" without "..max".
    /// </summary>
    internal static (int MinThreshold, int MaxThreshold) SensitivityToRawRange(
        double minThresholdValue,
        double maxThresholdValue)
    {
        int minSensitivity = DisplayMaxFromRaw(minThresholdValue);
        int maxSensitivity = DisplayMaxFromRaw(maxThresholdValue);
        int minThreshold = WavelengthRow.SensitivityToThreshold(minSensitivity);
        if (IsMaximumSensitivity(minSensitivity, maxSensitivity))
        {
            return (minThreshold, 0);
        }

        int rawMax = WavelengthRow.SensitivityToThreshold(maxSensitivity);
        // A max is kept only if it lies strictly between the min threshold and 255. One equal to
        // the min, below it, or at the 255 ceiling collapses to 0 (no max), matching
        // ParseThresholdRange's rule that 255 means no max.
        return rawMax > minThreshold && rawMax < 255
            ? (minThreshold, rawMax)
            : (minThreshold, 0);
    }

    /// <summary>
    /// Produces "85" when there is no max, or "85..200" otherwise. Both ends go through the 10-255
    /// clamp, so out-of-range stored numbers print clamped.
    /// </summary>
    internal static string FormatRawRange(int minThreshold, int maxThreshold)
    {
        string min = DisplayMinFromRaw(minThreshold)
            .ToString(CultureInfo.InvariantCulture);
        return maxThreshold <= 0
            ? min
            : min + ".." + DisplayMinFromRaw(maxThreshold)
                .ToString(CultureInfo.InvariantCulture);
    }

    internal static (int MinThreshold, int MaxThreshold) ParseThresholdTokenParts(
        string? threshold)
    {
        // SplitThresholdAndBackground separates the threshold syntax from its
        // background-correction part; the third result is not needed here.
        var (thresholdSyntax, backgroundSyntax, _) =
            SplitThresholdAndBackground(threshold ?? "");
        // Returns the display threshold and the background value. Each part falls back on its own:
        // a bad threshold gives the sensitivity-50 default and a bad background gives 0.
        return (ChannelSensitivityOf(thresholdSyntax),
                NumericBackgroundFromToken(backgroundSyntax));
    }

    /// <summary>
    /// Builds text such as "Sensitivity 40 / Max 170", or "Sensitivity 40 / Max Off" when the range
    /// is open, from the two slider positions.
    /// </summary>
    internal static string RawRangeSummary(
        double minThresholdValue,
        double maxThresholdValue)
    {
        int minSensitivity = DisplayMaxFromRaw(minThresholdValue);
        int maxSensitivity = DisplayMaxFromRaw(maxThresholdValue);
        int maxThreshold = WavelengthRow.SensitivityToThreshold(maxSensitivity);
        string max = IsMaximumSensitivity(minSensitivity, maxSensitivity)
            ? "Max Off"
            : "Max " + maxThreshold.ToString(CultureInfo.InvariantCulture);
        // minSensitivity is an int, which converts implicitly to double but not to string, so this
        // resolves to the "Sensitivity N" overload rather than "Threshold N".
        return SpotLevelLabel(minSensitivity) + " / " + max;
    }

    // Editable threshold entry box.
    internal static TextBox ThresholdEntryBox(string text, double width, string? placeholder)
    {
        // Height is fixed at 25 and aligned to the top so entry boxes line up across rows. A null
        // text becomes an empty box, and a null placeholder leaves no watermark.
        var box = new TextBox
        {
            Text = text?.Trim() ?? "",
            MinWidth = width,
            Height = 25,
            MinHeight = 25,
            FontSize = 12,
            Padding = new Thickness(5, 2),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        box.Watermark = placeholder;
        return box;
    }

    // Display name for the channel on this spot row, or a generic fallback
    // while the row has no name.
    private static string SpotChannelName(ChannelRowControls row)
    {
        // Whitespace-only names count as missing, so the fallback phrase is used and messages
        // never show a blank channel name.
        string name = row.Name.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(name)) return name;
        return "this spot wavelength";
    }

    /// <summary>
    /// Only assigns the Grid column; the caller must still add the label to the grid. Bottom
    /// alignment keeps short labels level with the entries beneath them.
    /// </summary>
    internal static TextBlock ColumnLabel(string text, int column)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = Brushes.LightGray,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(label, column);
        return label;
    }

    /// <summary>
    /// Same rule as DisplayMinFromRaw: round half away from zero, clamp to 10-255, and use the
    /// sensitivity-50 threshold for NaN or infinity.
    /// </summary>
    internal static int ClampThreshold(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return WavelengthRow.SensitivityToThreshold(50.0);
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 10.0, 255.0);
    }

    /// <summary>
    /// Same rule as DisplayMaxFromRaw: clamp to 0-100, with 50 for NaN or infinity.
    /// </summary>
    internal static int ClampSensitivity(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 50;
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0.0, 100.0);
    }

    /// <summary>
    /// Same test as IsMaximumSensitivity: the top at 100, or collapsed onto or below the minimum,
    /// means no upper limit.
    /// </summary>
    internal static bool IsOpenRange(int minSensitivity, int maxSensitivity)
    {
        return maxSensitivity >= 100
            || maxSensitivity <= minSensitivity;
    }

    // "min" or "min..max" -> clamped thresholds; blank -> 85, and a max of 255
    // or more means no max (0).
    internal static (int MinThreshold, int MaxThreshold) ParseThresholdRange(string? text)
    {
        // Blank text becomes "85", so an empty field reads as threshold 85 with no max.
        string value = (text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value)) value = "85";
        // Only the two-dot form separates min from max. Without "..", the whole text is treated as
        // the minimum.
        int separator = value.IndexOf("..", StringComparison.Ordinal);
        int max = 0;
        string minText = separator >= 0 ? value.Substring(0, separator).Trim() : value;
        // An unparseable min, including an empty part as in "..200", falls back to the
        // sensitivity-50 threshold instead of failing.
        if (!int.TryParse(minText, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int min))
        {
            min = WavelengthRow.SensitivityToThreshold(50.0);
        }
        // A max that is missing or fails to parse leaves max at 0, so "85..abc" reads as an open
        // range.
        if (separator >= 0
            && int.TryParse(value.Substring(separator + 2).Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int parsedMax))
        {
            max = ClampThreshold(parsedMax);
        }
        // Min is clamped only after the max is parsed; "7..50" becomes (10, 50).
        min = ClampThreshold(min);
        // An inverted pair is raised rather than reopened: "100..60" returns (100, 100), not an
        // open range.
        if (max > 0 && max < min) max = min;
        // A max at the 255 ceiling is treated as no max, so "85..300" clamps to 255 and then
        // returns (85, 0).
        if (max >= 255) max = 0;
        return (min, max);
    }

    /// <summary>
    /// Writes the text form that ParseThresholdRange reads back, clamping both ends to 10-255. A
    /// max of 0 or less prints the min alone.
    /// </summary>
    internal static string FormatThresholdRange(int minThreshold, int maxThreshold)
    {
        string min = ClampThreshold(minThreshold)
            .ToString(CultureInfo.InvariantCulture);
        return maxThreshold <= 0
            ? min
            : min + ".." + ClampThreshold(maxThreshold)
                .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unlike ColumnLabel, this adds the header to the grid directly and leaves vertical alignment
    /// at its default.
    /// </summary>
    internal static void AddColumnHeader(Grid grid, string headerText, int column)
    {
        var header = new TextBlock
        {
            Text = headerText,
            FontSize = 11,
            Foreground = Brushes.LightGray
        };
        Grid.SetColumn(header, column);
        grid.Children.Add(header);
    }

    /// <summary>
    /// Case-insensitive; any label ending in " Folder" qualifies, not only "Output Folder".
    /// </summary>
    internal static bool IsFolderField(string label)
    {
        return label.Equals("Output Folder", StringComparison.OrdinalIgnoreCase)
            || label.EndsWith(" Folder", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case sensitivity is mixed: "Well Dictionary" matches in any case, but the segmentation and
    /// neural-net labels must match their exact capitalisation. Channel-list, notes and summary
    /// labels are also wide.
    /// </summary>
    internal static bool IsWideField(string label)
    {
        return label.Equals("Well Dictionary", StringComparison.OrdinalIgnoreCase)
            || label.Equals("Segmentation_Wavelength", StringComparison.Ordinal)
            || label.Equals("Segmentation Model", StringComparison.Ordinal)
            || label.Equals("Segmentation Model Metadata", StringComparison.Ordinal)
            || label.Equals("Neural Net Model", StringComparison.Ordinal)
            || label.Equals("Neural Net Metadata", StringComparison.Ordinal)
            || label.Equals("Neural Net Included Classes", StringComparison.Ordinal)
            || label.Equals("Neural Net Wells", StringComparison.Ordinal)
            || label.Equals("Neural Net FOVs", StringComparison.Ordinal)
            || IsChannelListField(label)
            || IsNotesField(label)
            || IsSummaryField(label);
    }

    /// <summary>
    /// Free-text fields, matched case-insensitively against three exact labels.
    /// </summary>
    internal static bool IsNotesField(string label)
    {
        return label.Equals("Description", StringComparison.OrdinalIgnoreCase)
            || label.Equals("Details", StringComparison.OrdinalIgnoreCase)
            || label.Equals("Notes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read-only estimate and summary fields are recognised by label, including any label ending in
    /// " Summary" or " Files".
    /// </summary>
    internal static bool IsSummaryField(string label)
    {
        return label.Equals("Montage Estimate", StringComparison.OrdinalIgnoreCase)
            || label.EndsWith(" Summary", StringComparison.OrdinalIgnoreCase)
            || label.EndsWith(" Files", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every comparison is ordinal and case-sensitive, so a label differing only in case is not
    /// narrow. Both the spaced and underscored collar-pixel spellings are listed.
    /// </summary>
    internal static bool IsNarrowField(string label)
    {
        return label.Equals("Seg_Nucleus_Offset", StringComparison.Ordinal)
            || label.Equals("Seg_Nucleus_Units", StringComparison.Ordinal)
            || label.Equals("Seg_Collar_Offset", StringComparison.Ordinal)
            || label.Equals("Seg_Collar_Units", StringComparison.Ordinal)
            || label.Equals("Adaptive Otsu Multi-Level(y)", StringComparison.Ordinal)
            || label.Equals("Adaptive Otsu Background Subtraction (px)", StringComparison.Ordinal)
            || label.Equals("Crop Width", StringComparison.Ordinal)
            || label.Equals("Crop Height", StringComparison.Ordinal)
            || label.Equals("Extension", StringComparison.Ordinal)
            || label.Equals("Seg Collar Pixels", StringComparison.Ordinal)
            || label.Equals("Seg_Collar_Pixels", StringComparison.Ordinal)
            || label.Equals("Max Height/Width Ratio", StringComparison.Ordinal);
    }
}
