/*
 * Two nested helpers of the dialog service hold the controls of a segmentation settings form and
 * react to their events. ExtendedReachPreview rebuilds a resolved-reach label from the reach text,
 * the selected units and pw/ph whenever the user clicks, types or changes a selection.
 * SegmentationFormState keeps three slider/raw-text pairs (threshold, background, adaptive
 * background) in step, using one syncing flag per pair so that a write from one side is not echoed
 * back by the other side's change handler. It also refreshes the toggle-button labels and offers
 * Read/Write pairs that turn controls into field strings and back. The nuclei field uses the
 * layout "min|max|threshold[/background]|name", which LoadNucleiValue parses and ReadNucleiValue
 * builds, and the change handlers pass each edit on to the form's DynamicValidationChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DORNEVIA.Seg;
using FiveAvalonia.Controls;
using FiveAvalonia.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService : IDialogService
{
    /// <summary>
    /// Live preview of the Extended Segmentation reach: shows the effective +N px reach resolved
    /// from the calibrated pixel size, or "Full FOV" when the reach is Auto.
    /// </summary>
    private sealed class ExtendedReachPreview
    {
        public TextBox reach = null!;
        public ComboBox units = null!;
        public StackPanel extendedRow = null!;
        public TextBlock resolved = null!;
        /// <summary>
        /// pw and ph are passed unchanged as the two arguments of ResolveExtendedReach; they are
        /// not read anywhere else here.
        /// </summary>
        public double pw;
        public double ph;
        public ExtendedReachScope extendedScope = null!;

        internal void UpdateResolvedReach()
        {
            // The label is cleared first, so text that cannot be parsed, or a value of zero or
            // less, leaves it empty rather than showing a stale reach.
            extendedRow.IsVisible = true;
            resolved.Text = "";
            // The text is trimmed and compared without regard to case, so " auto " also counts; a
            // null Text compares unequal and falls through to parsing.
            bool auto = string.Equals(reach.Text?.Trim(), "Auto", StringComparison.OrdinalIgnoreCase);
            // Units are disabled in Auto mode because no numeric reach is resolved for them.
            units.IsEnabled = !auto;
            if (auto)
            {
                resolved.Text = "  → Full FOV";
                return;
            }

            // Invariant culture makes "1.5" parse the same under any UI locale; zero, negative and
            // unparsable values skip the preview entirely.
            if (double.TryParse(reach.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0d)
            {
                try
                {
                    var settings = new CropImageSettings(false, true)
                    {
                        Extended_Reach = value,
                        Extended_Units = extendedScope.form.readers["Extended_Units"](),
                    };
                    var (rx, ry) = settings.ResolveExtendedReach(pw, ph);
                    // Equal reaches print once, e.g. "  → +12 px"; otherwise both axes are shown,
                    // e.g. "  → +12 px X / +9 px Y".
                    resolved.Text = rx == ry ? $"  → +{rx} px" : $"  → +{rx} px X / +{ry} px Y";
                }
                catch (ArgumentException)
                {
                    // An ArgumentException from building or resolving the settings is reported to
                    // the user as missing calibration instead of escaping the event handler.
                    resolved.Text = "  Calibration metadata required";
                }
            }
        }

        /// <summary>
        /// All three handlers share one body so that a click, an edit and a selection change each
        /// refresh the preview before validation runs again.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            UpdateResolvedReach();
            extendedScope.form.DynamicValidationChanged();
        }

        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateResolvedReach();
            extendedScope.form.DynamicValidationChanged();
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateResolvedReach();
            extendedScope.form.DynamicValidationChanged();
        }
    }

    /// <summary>
    /// State of the segmentation settings form: keeps the threshold, background and adaptive
    /// background sliders in step with their raw-text boxes and toggle labels, and reads and
    /// writes the form's field values.
    /// </summary>
    private sealed class SegmentationFormState
    {
        /// <summary>
        /// Compared against combo options by MatchesExtensionValue, ignoring case.
        /// </summary>
        public string extensionValue = "";
        public RangeSlider threshSlider = null!;
        public Button threshButton = null!;
        public TextBox threshRawBox = null!;
        public TextBox bsRawBox = null!;
        public Button bsButton = null!;
        public TextBox nameBox = null!;
        public TextBox minBox = null!;
        public TextBox maxBox = null!;
        public RangeSlider bsSlider = null!;
        /// <summary>
        /// While a syncing flag is true, one side of a pair is writing the other, and that side's
        /// change handler must not write back.
        /// </summary>
        public bool syncingThreshold;
        public bool syncingBackground;
        public TextBox adaptiveBsRawBox = null!;
        public Button adaptiveBsButton = null!;
        public bool syncingAdaptiveBackground;
        public RangeSlider adaptiveBsSlider = null!;
        public StackPanel threshCell = null!;
        public StackPanel bsCell = null!;
        public StackPanel adaptiveLevelCell = null!;
        public StackPanel adaptiveBsCell = null!;
        public Grid headerGrid = null!;
        public CheckBox multiLevelBox = null!;
        public TextBox cropWidthBox = null!;
        public TextBox cropHeightBox = null!;
        public ComboBox extensionBox = null!;
        /// <summary>
        /// The same list instance is the combo's ItemsSource; WriteExtension may insert into it.
        /// </summary>
        public List<string> extensionOptions = null!;
        public TextBox segCollarBox = null!;
        public TextBox maxRatioBox = null!;
        public DialogSession formScope = null!;

        internal bool MatchesExtensionValue(string option)
        {
            return string.Equals(option, extensionValue, StringComparison.OrdinalIgnoreCase);
        }

        internal string ThresholdTextFromSlider()
        {
            // Both sensitivities are clamped before conversion, so out-of-range slider values
            // cannot give out-of-range thresholds.
            int lower = ClampSensitivity(threshSlider.LowerValue);
            int upper = ClampSensitivity(threshSlider.UpperValue);
            int minThreshold = WavelengthRow.SensitivityToThreshold(lower);
            int maxThreshold = WavelengthRow.SensitivityToThreshold(upper);
            // A maximum is written only when the pair is not at maximum sensitivity, is above the
            // minimum and is below 255; otherwise 0 is passed as the high bound. ReadNucleiValue
            // applies the same test.
            if (!IsMaximumSensitivity(lower, upper) && maxThreshold > minThreshold && maxThreshold < 255)
                return FormatThresholdRange(minThreshold, maxThreshold);
            return FormatThresholdRange(minThreshold, 0);
        }

        internal void ApplyThresholdText(string text)
        {
            var (low, high) = ParseThresholdRange(text);
            threshSlider.LowerValue = WavelengthRow.ThresholdToSensitivity(low);
            // A high bound of 0 moves the upper thumb to 100 instead of converting 0.
            threshSlider.UpperValue = high > 0 ? WavelengthRow.ThresholdToSensitivity(high) : 100;
        }

        internal void UpdateToggleLabels()
        {
            int lower = ClampSensitivity(threshSlider.LowerValue);
            int upper = ClampSensitivity(threshSlider.UpperValue);
            int maxThreshold = WavelengthRow.SensitivityToThreshold(upper);
            // With the raw box shown, the label reflects the typed range; with the slider shown,
            // it reads e.g. "Sens 40 / Max Off" at maximum sensitivity.
            threshButton.Content = threshRawBox.IsVisible
                ? "Threshold " + FormatThresholdRange(ParseThresholdRange(threshRawBox.Text).Item1, ParseThresholdRange(threshRawBox.Text).Item2)
                : $"Sens {lower} / " + (IsMaximumSensitivity(lower, upper) ? "Max Off" : $"Max {maxThreshold}");

            string background = bsRawBox.Text?.Trim() ?? "";
            // Both branches treat blank text or "0" as off and differ only in how the "BS" prefix
            // is joined.
            bsButton.Content = bsRawBox.IsVisible
                ? "BS " + (string.IsNullOrWhiteSpace(background) || background.Equals("0", StringComparison.OrdinalIgnoreCase) ? "Off" : background)
                : string.IsNullOrWhiteSpace(background) || background == "0" ? "BS Off" : "BS " + background;
        }

        internal void LoadNucleiValue(string v)
        {
            // Example "5|200|30..180/2|Big|Cells" gives min "5", max "200", threshold part
            // "30..180/2" and name "Big|Cells", because everything after the third bar is joined
            // back together.
            string[] parts = (v ?? "").Split('|', StringSplitOptions.None);
            string name = parts.Length > 3 ? string.Join("|", parts.Skip(3)) : "";
            nameBox.Text = string.IsNullOrWhiteSpace(name) ? "Nuclei" : name;
            // Empty input still yields one empty part, so min and max fall back to "0" and the
            // name to "Nuclei".
            minBox.Text = parts.Length != 0 && parts[0].Length > 0 ? parts[0] : "0";
            maxBox.Text = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "0";

            string thresholdPart = parts.Length > 2 ? parts[2].Trim() : "";
            string rangeText = thresholdPart;
            string backgroundText = "";
            // Only the first slash splits range from background; "30/2" gives range "30" and
            // background "2".
            int slash = thresholdPart.IndexOf('/');
            if (slash >= 0)
            {
                rangeText = thresholdPart.Substring(0, slash);
                backgroundText = thresholdPart.Substring(slash + 1);
            }

            // Defaults used when the range text is absent. A failed TryParse inside a range writes
            // 0 into low or high, and ClampThreshold then bounds it.
            int low = 10;
            int high = 0;
            int dots = rangeText.IndexOf("..", StringComparison.Ordinal);
            if (dots >= 0)
            {
                // With "..", each side is parsed separately, so "30..180" gives low 30 and high
                // 180 before clamping.
                int.TryParse(rangeText.Substring(0, dots), out low);
                int.TryParse(rangeText.Substring(dots + 2), out high);
            }
            else
            {
                if (!int.TryParse(rangeText, out low))
                    low = 10;
            }

            low = ClampThreshold(low);
            // A missing or zero upper bound becomes 255, and a high below low is raised to low, so
            // "30" is stored as the range 30 to 255.
            high = high > 0 ? ClampThreshold(high) : 255;
            if (high < low)
                high = low;

            threshSlider.LowerValue = WavelengthRow.ThresholdToSensitivity(low);
            threshSlider.UpperValue = high > 0 ? WavelengthRow.ThresholdToSensitivity(high) : 100;
            // Without a slash, backgroundText is empty; the slider index comes from that empty
            // text, and the raw box below shows "0".
            bsSlider.UpperValue = WavelengthRow.BackgroundSliderIndexFromText(backgroundText);
            threshRawBox.Text = FormatThresholdRange(low, high);
            bsRawBox.Text = string.IsNullOrWhiteSpace(backgroundText) ? "0" : backgroundText.Trim();
            UpdateToggleLabels();
        }

        internal void OnThresholdSliderChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Other RangeSlider property changes, such as layout-driven ones, are ignored here.
            if (e.Property != RangeSlider.LowerValueProperty && e.Property != RangeSlider.UpperValueProperty)
                return;
            // When the raw-text handler moved the slider, the text is not rewritten, but labels
            // and validation are still refreshed.
            if (!syncingThreshold)
            {
                syncingThreshold = true;
                try
                {
                    threshRawBox.Text = ThresholdTextFromSlider();
                }
                finally
                {
                    syncingThreshold = false;
                }
            }
            UpdateToggleLabels();
            formScope.DynamicValidationChanged();
        }

        internal void OnThresholdRawTextChanged(object sender, TextChangedEventArgs e)
        {
            // The slider handler is writing this text, so the whole handler is skipped to avoid
            // reparsing and moving the thumbs again.
            if (syncingThreshold)
                return;
            syncingThreshold = true;
            try
            {
                ApplyThresholdText(threshRawBox.Text);
            }
            finally
            {
                syncingThreshold = false;
            }
            UpdateToggleLabels();
            formScope.DynamicValidationChanged();
        }

        internal void OnThresholdToggleClick(object sender, RoutedEventArgs e)
        {
            // Opening the raw box fills it from the slider; closing it pushes the typed text into
            // the slider before the controls swap visibility.
            bool showRaw = !threshRawBox.IsVisible;
            if (showRaw)
                threshRawBox.Text = ThresholdTextFromSlider();
            else
                ApplyThresholdText(threshRawBox.Text);
            threshRawBox.IsVisible = showRaw;
            threshSlider.IsVisible = !showRaw;
            UpdateToggleLabels();
            formScope.DynamicValidationChanged();
        }

        internal void OnBackgroundSliderChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != RangeSlider.UpperValueProperty)
                return;
            if (!syncingBackground)
            {
                syncingBackground = true;
                try
                {
                    bsRawBox.Text = WavelengthRow.BackgroundTextFromSliderIndex(bsSlider.UpperValue);
                }
                finally
                {
                    syncingBackground = false;
                }
            }
            UpdateToggleLabels();
            formScope.DynamicValidationChanged();
        }

        internal void OnBackgroundRawTextChanged(object sender, TextChangedEventArgs e)
        {
            if (syncingBackground)
                return;
            syncingBackground = true;
            try
            {
                bsSlider.UpperValue = WavelengthRow.BackgroundSliderIndexFromText(bsRawBox.Text);
            }
            finally
            {
                syncingBackground = false;
            }
            UpdateToggleLabels();
            formScope.DynamicValidationChanged();
        }

        internal void OnBackgroundToggleClick(object sender, RoutedEventArgs e)
        {
            bool showRaw = !bsRawBox.IsVisible;
            // Only closing the raw box copies text to the slider; when it opens, the slider
            // handler has already kept the text current.
            if (!showRaw)
                bsSlider.UpperValue = WavelengthRow.BackgroundSliderIndexFromText(bsRawBox.Text);
            bsRawBox.IsVisible = showRaw;
            bsSlider.IsVisible = !showRaw;
            UpdateToggleLabels();
            formScope.DynamicValidationChanged();
        }

        internal void UpdateAdaptiveBackgroundLabel()
        {
            string background = adaptiveBsRawBox.Text?.Trim() ?? "";
            adaptiveBsButton.Content = string.IsNullOrWhiteSpace(background) || background == "0" ? "BS Off" : "BS " + background;
        }

        internal void SetAdaptiveBackground(string value)
        {
            // Blank or "OFF" in any case is stored as "0".
            string text = (value ?? "").Trim();
            if (text.Length == 0 || text.Equals("OFF", StringComparison.OrdinalIgnoreCase))
                text = "0";
            // Both controls are set while the flag is raised, so neither change handler reacts.
            // Unlike the event handlers, this path does not call DynamicValidationChanged.
            syncingAdaptiveBackground = true;
            try
            {
                adaptiveBsRawBox.Text = text;
                adaptiveBsSlider.UpperValue = WavelengthRow.BackgroundSliderIndexFromText(text);
            }
            finally
            {
                syncingAdaptiveBackground = false;
            }
            UpdateAdaptiveBackgroundLabel();
        }

        internal void OnAdaptiveBackgroundSliderChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Returns for properties other than UpperValue or while a sync is in progress.
            if (e.Property != RangeSlider.UpperValueProperty | syncingAdaptiveBackground)
                return;
            syncingAdaptiveBackground = true;
            try
            {
                adaptiveBsRawBox.Text = WavelengthRow.BackgroundTextFromSliderIndex(adaptiveBsSlider.UpperValue);
            }
            finally
            {
                syncingAdaptiveBackground = false;
            }
            UpdateAdaptiveBackgroundLabel();
            formScope.DynamicValidationChanged();
        }

        internal void OnAdaptiveBackgroundRawTextChanged(object sender, TextChangedEventArgs e)
        {
            if (syncingAdaptiveBackground)
                return;
            syncingAdaptiveBackground = true;
            try
            {
                adaptiveBsSlider.UpperValue = WavelengthRow.BackgroundSliderIndexFromText(adaptiveBsRawBox.Text);
            }
            finally
            {
                syncingAdaptiveBackground = false;
            }
            UpdateAdaptiveBackgroundLabel();
            formScope.DynamicValidationChanged();
        }

        internal void OnAdaptiveBackgroundToggleClick(object sender, RoutedEventArgs e)
        {
            // Only visibility swaps here; the two change handlers already keep the box and slider
            // in step, so nothing is copied.
            bool showRaw = !adaptiveBsRawBox.IsVisible;
            adaptiveBsRawBox.IsVisible = showRaw;
            adaptiveBsSlider.IsVisible = !showRaw;
        }

        internal void ApplyAlgorithmVisibility(IReadOnlyDictionary<string, string> values)
        {
            // A missing algorithm key leaves algorithm null, and that null is passed to
            // IsAdaptiveAlgorithm.
            values.TryGetValue("Segmentation Algorithm", out string? algorithm);
            bool adaptive = IsAdaptiveAlgorithm(algorithm);
            threshCell.IsVisible = !adaptive;
            bsCell.IsVisible = !adaptive;
            adaptiveLevelCell.IsVisible = adaptive;
            adaptiveBsCell.IsVisible = adaptive;
            // Only TextBlocks in header column 1 are relabeled, naming the column after whichever
            // cells are visible.
            foreach (Control child in headerGrid.Children)
            {
                if (child is TextBlock header && Grid.GetColumn(child) == 1)
                    header.Text = adaptive ? "Levels" : "Thresh";
            }
        }

        internal string ReadNucleiValue()
        {
            int lower = ClampSensitivity(threshSlider.LowerValue);
            int upper = ClampSensitivity(threshSlider.UpperValue);
            int minThreshold = WavelengthRow.SensitivityToThreshold(lower);
            int maxThreshold = WavelengthRow.SensitivityToThreshold(upper);
            string range;
            // Example: thresholds 30 and 180 with background "2" and name "Nuclei" give
            // "5|200|30..180/2|Nuclei"; at maximum sensitivity the range is just "30", and
            // LoadNucleiValue reads it back as 30 to 255.
            if (IsMaximumSensitivity(lower, upper) || maxThreshold <= minThreshold || maxThreshold >= 255)
                range = minThreshold.ToString(CultureInfo.InvariantCulture);
            else
                range = $"{minThreshold}..{maxThreshold}";

            string background = bsRawBox.Text?.Trim() ?? "";
            // A blank or "0" background is left out together with its slash.
            string thresholdPart = string.IsNullOrWhiteSpace(background) || background == "0" ? range : range + "/" + background;
            string name = string.IsNullOrWhiteSpace(nameBox.Text) ? "Nuclei" : nameBox.Text.Trim();
            string min = string.IsNullOrWhiteSpace(minBox.Text) ? "0" : minBox.Text.Trim();
            string max = string.IsNullOrWhiteSpace(maxBox.Text) ? "0" : maxBox.Text.Trim();
            return $"{min}|{max}|{thresholdPart}|{name}";
        }

        /// <summary>
        /// Writing goes through the full parse, so the sliders, raw boxes and labels all update
        /// together.
        /// </summary>
        internal void WriteNucleiValue(string v)
        {
            LoadNucleiValue(v);
        }

        internal string ReadMultiLevel()
        {
            // Unchecked and indeterminate (null) both read as "", and checked as "y".
            if (!multiLevelBox.IsChecked.GetValueOrDefault())
                return "";
            return "y";
        }

        internal void WriteMultiLevel(string v)
        {
            multiLevelBox.IsChecked = IsYesFieldValue(v);
        }

        internal string ReadAdaptiveBackground()
        {
            string background = adaptiveBsRawBox.Text?.Trim() ?? "";
            // A blank box reads as "0", matching what SetAdaptiveBackground stores for blank
            // input.
            if (background.Length != 0)
                return background;
            return "0";
        }

        internal void WriteAdaptiveBackground(string v)
        {
            SetAdaptiveBackground(v);
        }

        internal string ReadCropWidth()
        {
            return cropWidthBox.Text?.Trim() ?? "";
        }

        internal void WriteCropWidth(string v)
        {
            cropWidthBox.Text = v?.Trim() ?? "";
        }

        internal string ReadCropHeight()
        {
            return cropHeightBox.Text?.Trim() ?? "";
        }

        internal void WriteCropHeight(string v)
        {
            cropHeightBox.Text = v?.Trim() ?? "";
        }

        internal string ReadExtension()
        {
            return extensionBox.SelectedItem?.ToString() ?? "";
        }

        internal void WriteExtension(string v)
        {
            string text = v?.Trim() ?? "";
            // A non-blank value not already in the list, compared without case, is added at the
            // front so a saved value can still be selected.
            if (!string.IsNullOrWhiteSpace(text) && !extensionOptions.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                extensionOptions.Insert(0, text);
                // ItemsSource is set to null and back so the combo picks up the list it already
                // holds after the insert.
                extensionBox.ItemsSource = null;
                extensionBox.ItemsSource = extensionOptions;
            }
            // A case-insensitive match is selected if present, otherwise the first option; an
            // empty list leaves no selection.
            extensionBox.SelectedItem =
                extensionOptions.FirstOrDefault(option => string.Equals(option, text, StringComparison.OrdinalIgnoreCase))
                ?? extensionOptions.FirstOrDefault();
        }

        internal string ReadSegCollar()
        {
            return segCollarBox.Text?.Trim() ?? "";
        }

        internal void WriteSegCollar(string v)
        {
            segCollarBox.Text = v?.Trim() ?? "";
        }

        /// <summary>
        /// Reads and writes the same box as ReadSegCollar/WriteSegCollar, so both fields share one
        /// value.
        /// </summary>
        internal string ReadSegCollarAlternate()
        {
            return segCollarBox.Text?.Trim() ?? "";
        }

        internal void WriteSegCollarAlternate(string v)
        {
            segCollarBox.Text = v?.Trim() ?? "";
        }

        internal string ReadMaxRatio()
        {
            return maxRatioBox.Text?.Trim() ?? "";
        }

        internal void WriteMaxRatio(string v)
        {
            maxRatioBox.Text = v?.Trim() ?? "";
        }
    }
}
