/*
 * Handles the events and the string form of the channel-list dialog editor. Most row handlers only
 * call session.DynamicValidationChanged, and skip even that while the editor's suppressRowEvents
 * flag is set. Adding, removing or re-tuning a row also rebuilds the wavelength options, the
 * layout and the column highlights, in that order. GetValue turns the active rows into a
 * comma-separated spec string; SetValue and AddRowsFromParsed rebuild rows from parsed specs. The
 * nested helper classes hold the controls of a spot group, a single row, a raw-threshold pair and
 * the extended-reach fields, and use guard flags so that two linked controls can update each other
 * without echoing back.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DORNEVIA.Seg;
using FiveAvalonia.Controls;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService : IDialogService
{
    private sealed partial class ChannelListEditor
    {
        /// <summary>
        /// The active-row count is read before the refresh calls, which may change it, and that
        /// earlier value is handed to RefreshColumnHighlights.
        /// </summary>
        internal void OnWavelengthSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // While rows are being suppressed, nothing is refreshed here, including the layout and
            // the highlights.
            if (suppressRowEvents)
            {
                return;
            }
            int knownBeforeChange = knownActiveRows;
            RefreshWavelengthOptions();
            UpdateChannelLayout();
            RefreshColumnHighlights(knownBeforeChange);
            session.DynamicValidationChanged();
        }

        /// <summary>
        /// Combine and text edits leave the row layout alone and only re-run validation, unless row
        /// events are suppressed.
        /// </summary>
        internal void OnCombineSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!suppressRowEvents)
            {
                session.DynamicValidationChanged();
            }
        }

        internal void OnMinAreaTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (!suppressRowEvents)
            {
                session.DynamicValidationChanged();
            }
        }

        internal void OnMaxAreaTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (!suppressRowEvents)
            {
                session.DynamicValidationChanged();
            }
        }

        internal void OnSpotMinAboveTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (!suppressRowEvents)
            {
                session.DynamicValidationChanged();
            }
        }

        internal void OnMaxGrowTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (!suppressRowEvents)
            {
                session.DynamicValidationChanged();
            }
        }

        /// <summary>
        /// Shows "Off" when the clamped slider value is zero. Otherwise it shows the radius
        /// converted from the slider value, written in invariant digits.
        /// </summary>
        internal string FormatCompactRadiusEnd(double value, int minimumRadius)
        {
            if (ClampBackgroundSliderValue(value, minimumRadius) != 0)
            {
                return BackgroundSliderValueToRadius(value, minimumRadius).ToString(CultureInfo.InvariantCulture);
            }
            return "Off";
        }

        /// <summary>
        /// Builds the default spot background for an organelle from the session's pixel width and
        /// bin factors.
        /// </summary>
        internal string DefaultSpotBackgroundText(SpotOrganelle organelle = SpotOrganelle.Puncta)
        {
            // If the pixel width is missing or does not parse, TryParse leaves pixelWidthUm at 0,
            // and that 0 is passed on.
            double.TryParse(session.GetParam("Extended_PixelWidth_um"), NumberStyles.Float, CultureInfo.InvariantCulture, out double pixelWidthUm);
            // A missing or unparsable segmentation bin factor counts as 1.
            int segBinFactor = int.TryParse(session.GetParam("SegDI_BinFactor"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedSegBin)
                ? parsedSegBin
                : 1;
            int spotBinFactor;
            if (int.TryParse(session.GetParam("Spot_BinFactor"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedSpotBin))
            {
                spotBinFactor = CropImageSettings.ResolveSpotBinFactor(parsedSpotBin, segBinFactor);
            }
            else
            {
                // With no explicit spot bin factor, the segmentation factor is used once at least
                // one row is active, floored at 1. A segmentation factor of 0 gives 1 and 2 gives
                // 2. With no active rows the factor is 1.
                spotBinFactor = CountActiveRows() > 0 ? Math.Max(1, segBinFactor) : 1;
            }
            return RawSpotDetection.DefaultBackgroundText(pixelWidthUm, spotBinFactor, organelle);
        }

        internal void OnAddChannelClick(object? sender, RoutedEventArgs e)
        {
            // Spot lists start at "10". Other lists copy the first row's threshold, or use "90"
            // when there are no rows yet; a blank copied value also falls back to "90" below.
            string threshold = isSpotList
                ? "10"
                : rows.Count > 0 ? rows[0].Threshold.Text ?? "" : "90";
            if (string.IsNullOrWhiteSpace(threshold))
            {
                threshold = "90";
            }
            // Spot lists take the computed default background. Other lists copy the first row's
            // background after normalising it, or leave it empty when there are no rows.
            string background = isSpotList
                ? DefaultSpotBackgroundText()
                : rows.Count > 0 ? NormalizeBackgroundForEditor(rows[0].BackgroundRaw.Text ?? "") : "";
            // This is the combine token given to the row that was last active before the add:
            // "THEN" for the Cell_Mask_Channels list and "SEPARATE" for the others.
            string previousCombine = label.Equals("Cell_Mask_Channels", StringComparison.Ordinal) ? "THEN" : "SEPARATE";
            // Looked up before AddRow so that the new row is not the one found.
            ChannelRowControls? lastActive = rows.LastOrDefault(r => !IsChannelOff(r.Wavelength.SelectedItem?.ToString()));
            SpotCompartmentScope compartments;
            bool denseSpots;
            if (isSpotList)
            {
                (compartments, denseSpots) = NewSpotChannelDefaults();
            }
            else
            {
                compartments = SpotCompartmentScope.None;
                denseSpots = false;
            }
            // Arguments, in order: wavelength, threshold, max threshold, background, combine,
            // name, min area, max area, compartments, dense flag, MinAbove, max seed growth, raw
            // tail, and a final flag. Spot lists get min area 2 and max area 3200.
            AddRow(
                NextFreeChannel(),
                threshold,
                "",
                background,
                "OR",
                "",
                isSpotList ? "2" : "",
                isSpotList ? "3200" : "",
                compartments,
                denseSpots,
                "8",
                "0",
                isSpotList ? ChannelThreshold.RawModeToken(null) : null,
                isSpotList);
            // A row's Combine links it to the next active row, because GetValue reads it from the
            // previous row. Setting it on the old last active row joins that row to the new one.
            if (lastActive is not null)
            {
                lastActive.Combine.SelectedItem = NormalizeChannelCombine(previousCombine, isSpotList);
            }
            // Same refresh order as a wavelength change, with the active-row count taken before
            // the refresh.
            int knownBeforeAdd = knownActiveRows;
            RefreshWavelengthOptions();
            UpdateChannelLayout();
            RefreshColumnHighlights(knownBeforeAdd);
            session.DynamicValidationChanged();
        }

        /// <summary>
        /// Writes each active row as wavelength[=triplet][~combine][:spot fields] and joins the
        /// rows with commas. Two active rows A and B, with A's combine not OR, give "A=tA,B=tB~X",
        /// where X is A's token. It returns an empty string when no row is active.
        /// </summary>
        internal string GetValue()
        {
            List<string> specs = [];
            ChannelRowControls? previous = null;
            foreach (ChannelRowControls row in rows)
            {
                string wavelength = (row.Wavelength.SelectedItem?.ToString() ?? "").Trim();
                // OFF rows are skipped without updating previous, so a combine always comes from
                // the last row that was actually written.
                if (IsChannelOff(wavelength))
                {
                    continue;
                }
                string background = NormalizeBackgroundForEditor(row.BackgroundRaw.Text);
                // In raw mode an empty background field is serialized explicitly as 0.
                if (row.RawMode && background.Length == 0)
                {
                    background = "0";
                }
                // The middle part, the max threshold, is always written empty here.
                string triplet = JoinThresholdAndBackground(
                    row.Threshold.Text ?? "",
                    "",
                    background);
                // When the threshold and background are both blank, only the wavelength is
                // written, with no "=".
                string channelSpec = string.IsNullOrWhiteSpace(triplet) ? wavelength : wavelength + "=" + triplet;

                if (previous is not null)
                {
                    // The token lives on the row before this one and is written on this row. OR is
                    // the default and is left out, which matches AddRowsFromParsed falling back to
                    // OR.
                    string combineToken = ChannelCombineTokenValue(previous.Combine.SelectedItem?.ToString(), isSpotList);
                    if (!string.Equals(combineToken, "OR", StringComparison.Ordinal))
                    {
                        channelSpec += "~" + combineToken;
                    }
                }

                // Spot fields are written as name:min:max:scope:dense::minAbove:maxGrow, with an
                // optional :rawTail. The slot between the dense flag and MinAbove is always empty.
                if (isSpotList)
                {
                    string spotName = (row.Name.Text ?? "").Trim();
                    string minArea = (row.MinArea.Text ?? "").Trim();
                    string maxArea = (row.MaxArea.Text ?? "").Trim();
                    string compartmentScopeToken = SpotCompartmentScopes.ToToken(row.SpotCompartments);
                    string densePart = row.DenseSpots ? "DENSE" : "";
                    // MinAbove defaults to 12 when it does not parse and is clamped to 5 through
                    // 255. "300" is written as 255 and "abc" as 12.
                    int minAboveValue = 12;
                    if (int.TryParse(row.SpotMinAboveValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedMinAbove))
                    {
                        minAboveValue = Math.Clamp(parsedMinAbove, 5, 255);
                    }
                    // MaxGrow defaults to 0 when it does not parse and is clamped to 0 through 20.
                    int maxGrowValue = 0;
                    if (int.TryParse(row.MaxGrowValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedMaxGrow))
                    {
                        maxGrowValue = Math.Clamp(parsedMaxGrow, 0, 20);
                    }
                    string thresholdPart = spotName + ":" + minArea + ":" + maxArea + ":" + compartmentScopeToken
                        + ":" + densePart + "::" + minAboveValue.ToString(CultureInfo.InvariantCulture) + ":" + maxGrowValue.ToString(CultureInfo.InvariantCulture);
                    string rawTail = FormatSpotRawTail(
                        row.RawMode,
                        row.RawScale,
                        row.Mitochondria,
                        row.ExtraTail);
                    // The raw tail, with its separating colon, is added only when it is not empty.
                    if (rawTail.Length > 0)
                    {
                        thresholdPart += ":" + rawTail;
                    }
                    channelSpec += ":" + thresholdPart;
                }

                specs.Add(channelSpec);
                previous = row;
            }

            return string.Join(",", specs);
        }

        /// <summary>
        /// Clears the row list and the host's children together so the two stay matched, then
        /// rebuilds. Unlike add and remove, it does not refresh column highlights or call
        /// validation.
        /// </summary>
        internal void SetValue(string nextValue)
        {
            rows.Clear();
            rowsHost.Children.Clear();
            AddRowsFromParsed(ParseChannelListEditorValue(nextValue));
            RefreshWavelengthOptions();
            UpdateChannelLayout();
        }

        /// <summary>
        /// Returns the message for the first active, non-raw row whose MinAbove is not a whole
        /// number from 5 through 255, or null when every such row passes. OFF rows and raw-mode
        /// rows are not checked.
        /// </summary>
        internal string? ValidateSpotMinAbove()
        {
            foreach (ChannelRowControls row in rows)
            {
                if (IsChannelOff(row.Wavelength.SelectedItem?.ToString()) || row.RawMode)
                {
                    continue;
                }
                if (!int.TryParse(row.SpotMinAboveValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minAbove))
                {
                    return "MinAbove for " + SpotChannelName(row) + " must be a whole number.";
                }
                if (minAbove < 5)
                {
                    return $"MinAbove for {SpotChannelName(row)} cannot be below 5.";
                }
                if (minAbove > 255)
                {
                    return $"MinAbove for {SpotChannelName(row)} cannot exceed 255.";
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the same checks as ValidateSpotMinAbove, and also warns about values from 31
        /// through 255, which are accepted. The message comes from the first row that produces any
        /// of these.
        /// </summary>
        internal string? SpotMinAboveNotice()
        {
            foreach (ChannelRowControls row in rows)
            {
                if (IsChannelOff(row.Wavelength.SelectedItem?.ToString()) || row.RawMode)
                {
                    continue;
                }
                if (!int.TryParse(row.SpotMinAboveValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minAbove))
                {
                    return "MinAbove for " + SpotChannelName(row) + " must be a whole number.";
                }
                if (minAbove < 5)
                {
                    return "MinAbove below 5 is not allowed because it produces unstable masks.";
                }
                if (minAbove > 255)
                {
                    return "MinAbove above 255 is not supported.";
                }
                if (minAbove > 30)
                {
                    return "MinAbove above 30 is allowed when typed manually, "
                        + "but it can reject dim spots.";
                }
            }
            return null;
        }

        /// <summary>
        /// The range of 0 through 20 matches the clamp GetValue applies when it writes MaxGrow.
        /// </summary>
        internal string? ValidateMaxGrow()
        {
            foreach (ChannelRowControls row in rows)
            {
                if (IsChannelOff(row.Wavelength.SelectedItem?.ToString()) || row.RawMode)
                {
                    continue;
                }
                if (!int.TryParse(row.MaxGrowValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxGrow))
                {
                    return "MaxGrow for " + SpotChannelName(row) + " must be a whole number.";
                }
                if (maxGrow < 0 || maxGrow > 20)
                {
                    return $"MaxGrow for {SpotChannelName(row)} must be from 0 through 20.";
                }
            }
            return null;
        }

        /// <summary>
        /// Checks only active raw-mode rows that have a raw threshold box. The range itself is
        /// decided by TryParseRawThresholdScale; this message only states it.
        /// </summary>
        internal string? ValidateRawThreshold()
        {
            foreach (ChannelRowControls row in rows)
            {
                if (!IsChannelOff(row.Wavelength.SelectedItem?.ToString())
                    && row.RawMode
                    && row.RawThresholdValue is not null
                    && !TryParseRawThresholdScale(row.RawThresholdValue.Text, out _))
                {
                    return "Threshold × for " + SpotChannelName(row) + " must be a number from "
                        + 0.1.ToString(CultureInfo.InvariantCulture) + " to "
                        + 10d.ToString(CultureInfo.InvariantCulture) + " (1.0 = Auto).";
                }
            }
            return null;
        }

        /// <summary>
        /// A parsed row carries the combine that joins it to the row before it, while a row control
        /// holds the combine to the next active row. So each row takes the combine of the next
        /// non-OFF parsed row. For A, OFF, B~THEN: A and the OFF row both get THEN, and B, having
        /// no later row, gets OR.
        /// </summary>
        internal void AddRowsFromParsed(IReadOnlyList<ChannelEditorRow> parsedRows)
        {
            for (int i = 0; i < parsedRows.Count; i++)
            {
                ChannelEditorRow parsed = parsedRows[i];
                string combine = "OR";
                for (int j = i + 1; j < parsedRows.Count; j++)
                {
                    if (!IsChannelOff(parsedRows[j].Wavelength))
                    {
                        combine = parsedRows[j].Combine;
                        break;
                    }
                }
                AddRow(
                    parsed.Wavelength,
                    parsed.Threshold,
                    parsed.MaxThreshold,
                    parsed.Background,
                    combine,
                    parsed.Name,
                    parsed.MinArea,
                    parsed.MaxArea,
                    parsed.SpotCompartments,
                    parsed.DenseSpots,
                    parsed.SpotMinAbove,
                    parsed.MaxSeedGrowth,
                    parsed.RawTail,
                    false);
            }
        }
    }

    /// <summary>
    /// Group-level check boxes whose changes are copied to every row in groupRows.
    /// </summary>
    private sealed class SpotGroupToggles
    {
        /// <summary>
        /// Set while the handler re-checks a box itself, so the event raised by that change is
        /// ignored.
        /// </summary>
        public bool updatingScope;
        public CheckBox primary;
        public CheckBox collar;
        public CheckBox distal;
        public CheckBox bounding;
        public List<ChannelRowControls> groupRows;
        public CheckBox dense;
        public CheckBox puncta;
        public ChannelListEditor editor;

        /// <summary>
        /// Rebuilds the compartment flags from the four boxes. If the last checked box was just
        /// cleared, it is checked again and the rows keep their previous scope, so at least one
        /// compartment always stays selected.
        /// </summary>
        public void scopeChanged(CheckBox changed)
        {
            if (updatingScope)
            {
                return;
            }
            SpotCompartmentScope scope = SpotCompartmentScope.None;
            if (primary.IsChecked == true) scope |= SpotCompartmentScope.Primary;
            if (collar.IsChecked == true) scope |= SpotCompartmentScope.Collar;
            if (distal.IsChecked == true) scope |= SpotCompartmentScope.Distal;
            if (bounding.IsChecked == true) scope |= SpotCompartmentScope.Bounding;
            if (scope == SpotCompartmentScope.None)
            {
                updatingScope = true;
                changed.IsChecked = true;
                updatingScope = false;
                return;
            }
            foreach (ChannelRowControls row in groupRows)
            {
                row.SpotCompartments = scope;
            }
            editor.session.DynamicValidationChanged();
        }
        public void onPrimaryChanged(object? s, RoutedEventArgs e) => scopeChanged(primary);
        public void onCollarChanged(object? s, RoutedEventArgs e) => scopeChanged(collar);
        public void onDistalChanged(object? s, RoutedEventArgs e) => scopeChanged(distal);
        public void onBoundingChanged(object? s, RoutedEventArgs e) => scopeChanged(bounding);
        /// <summary>
        /// Copies the group's dense flag to every row in the group.
        /// </summary>
        public void onDenseChanged(object? s, RoutedEventArgs e)
        {
            bool denseSpots = dense.IsChecked == true;
            foreach (ChannelRowControls row in groupRows)
            {
                row.DenseSpots = denseSpots;
            }
            editor.session.DynamicValidationChanged();
        }
        /// <summary>
        /// An unchecked puncta box means every row in the group is switched to mitochondria.
        /// </summary>
        public void onPunctaToggled(object? s, RoutedEventArgs e)
        {
            bool useSmall = !puncta.IsChecked.GetValueOrDefault(false);
            foreach (ChannelRowControls row in groupRows)
            {
                // A raw row whose background still equals the default for its current organelle
                // gets the default for the new organelle. A background the user changed is left as
                // it is.
                if (row.RawMode)
                {
                    if (editor.NormalizeBackgroundForEditor(row.BackgroundRaw.Text ?? "")
                        == editor.DefaultSpotBackgroundText(row.Mitochondria ? SpotOrganelle.Mitochondria : SpotOrganelle.Puncta))
                    {
                        row.BackgroundRaw.Text = editor.DefaultSpotBackgroundText(useSmall ? SpotOrganelle.Mitochondria : SpotOrganelle.Puncta);
                    }
                }
                row.Mitochondria = useSmall;
                // Clearing this stops later name edits in onNameTextChanged from overriding the
                // type chosen here.
                row.SpotTypeFollowsName = false;
            }
            editor.session.DynamicValidationChanged();
        }
    }

    /// <summary>
    /// Holds the controls of one channel row and keeps its threshold and background text fields in
    /// step with their sliders.
    /// </summary>
    private sealed class ChannelRowEditor
    {
        public ComboBox wavelengthBox;
        public RangeSlider rawThresholdSlider;
        public ChannelRowControls controls;
        public TextBox rawThresholdBox;
        public Button rawThresholdButton;
        public TextBox nameBox;
        public TextBox spotMinAboveValue;
        public TextBox maxGrowValue;
        public Button thresholdButton;
        public TextBox thresholdBox;
        public RangeSlider thresholdRange;
        public bool syncingThreshold;
        public RangeSlider? localBackgroundSlider;
        public Button backgroundButton;
        public TextBox backgroundBox;
        public Button localBackgroundButton;
        public RangeSlider backgroundSlider;
        public bool syncingBackground;
        public Grid row;
        public ChannelListEditor editor;

        /// <summary>
        /// The preview runs only when the selected wavelength parses as a positive integer and the
        /// session allows it. OFF does not parse, so it never previews.
        /// </summary>
        public void onPreviewSpotMask(object? s, RoutedEventArgs e)
        {
            IReadOnlyDictionary<string, string> parameters = editor.session.GetParams();
            if (int.TryParse(wavelengthBox.SelectedItem?.ToString(), out int illumination) && illumination > 0 && editor.session.CanPreviewSpotMask(parameters))
            {
                editor.session.onSpotMaskPreview?.Invoke(parameters, illumination);
            }
        }
        /// <summary>
        /// Sets each control to the opposite of the box's old visibility, so the box and the slider
        /// take turns being shown.
        /// </summary>
        public void onRawThresholdFormatToggle(object? s, RoutedEventArgs e)
        {
            bool useField = !rawThresholdBox.IsVisible;
            rawThresholdBox.IsVisible = useField;
            rawThresholdSlider.IsVisible = !useField;
        }

        /// <summary>
        /// While the spot type follows the name, the organelle is guessed again from the name on
        /// every edit.
        /// </summary>
        public void onNameTextChanged(object? s, TextChangedEventArgs e)
        {
            if (editor.suppressRowEvents) return;
            if (controls.SpotTypeFollowsName)
            {
                SpotOrganelle defaultOrganelle = controls.Mitochondria ? SpotOrganelle.Mitochondria : SpotOrganelle.Puncta;
                SpotOrganelle nameOrganelle = RawSpotDetection.GuessOrganelle(nameBox.Text ?? "");
                // The same default-background swap as the group puncta toggle: only a raw row
                // whose background is still the old default gets the new default.
                if (controls.RawMode
                    && editor.NormalizeBackgroundForEditor(controls.BackgroundRaw.Text ?? "")
                        == editor.DefaultSpotBackgroundText(defaultOrganelle))
                {
                    controls.BackgroundRaw.Text = editor.DefaultSpotBackgroundText(nameOrganelle);
                }
                controls.Mitochondria = nameOrganelle == SpotOrganelle.Mitochondria;
            }
            editor.RefreshColumnHighlights();
            editor.session.DynamicValidationChanged();
        }
        /// <summary>
        /// The arrows stay within 5 through 30, though typed values up to 255 are accepted. At 100,
        /// up gives 30 and down gives 99.
        /// </summary>
        public void adjustSpotMinAbove(int direction)
        {
            int minAboveValue = 12;
            // A failed TryParse sets the out value to 0, so 12 is assigned again here.
            if (!int.TryParse(spotMinAboveValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out minAboveValue)) minAboveValue = 12;
            int next = direction > 0
                ? Math.Min(minAboveValue + 1, 30)
                : Math.Max(minAboveValue - 1, 5);
            spotMinAboveValue.Text = next.ToString(CultureInfo.InvariantCulture);
        }
        public void onSpotMinAboveUp(object? s, RoutedEventArgs e) => adjustSpotMinAbove(1);
        public void onSpotMinAboveDown(object? s, RoutedEventArgs e) => adjustSpotMinAbove(-1);

        /// <summary>
        /// Steps by one within 0 through 20. Text that does not parse counts as 0, so up gives 1.
        /// </summary>
        public void adjustSpotMaxGrow(int direction)
        {
            int currentMaxGrow;
            if (!int.TryParse(maxGrowValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out currentMaxGrow)) currentMaxGrow = 0;
            int next = Math.Clamp(currentMaxGrow + direction, 0, 20);
            maxGrowValue.Text = next.ToString(CultureInfo.InvariantCulture);
        }
        public void onSpotMaxGrowUp(object? s, RoutedEventArgs e) => adjustSpotMaxGrow(1);
        public void onSpotMaxGrowDown(object? s, RoutedEventArgs e) => adjustSpotMaxGrow(-1);

        /// <summary>
        /// The label describes whichever of the text box and the range slider is currently visible.
        /// </summary>
        public void syncThresholdButtonText()
        {
            thresholdButton.Content = thresholdBox.IsVisible
                ? SpotLevelLabel(thresholdBox.Text)
                : RawRangeSummary(thresholdRange.LowerValue, thresholdRange.UpperValue);
        }

        public void syncThresholdFieldFromRange()
        {
            var (lower, upper) = SensitivityToRawRange(thresholdRange.LowerValue, thresholdRange.UpperValue);
            thresholdBox.Text = FormatRawRange(lower, upper);
        }

        /// <summary>
        /// Only the lower and upper value properties are handled. syncingThreshold stops the text
        /// change this causes from writing back to the slider.
        /// </summary>
        public void onThresholdRangeChanged(object? s, AvaloniaPropertyChangedEventArgs e)
        {
            if ((e.Property != RangeSlider.LowerValueProperty
                && e.Property != RangeSlider.UpperValueProperty) || syncingThreshold)
            {
                return;
            }
            syncingThreshold = true;
            try
            {
                syncThresholdFieldFromRange();
            }
            finally
            {
                syncingThreshold = false;
            }
            syncThresholdButtonText();
            if (!editor.suppressRowEvents) editor.session.DynamicValidationChanged();
        }
        /// <summary>
        /// Parses the text into a raw range and moves the slider to it. The guard stops the slider
        /// events from rewriting the text while the user types.
        /// </summary>
        public void onThresholdTextChanged(object? s, TextChangedEventArgs e)
        {
            if (syncingThreshold) return;
            syncingThreshold = true;
            try
            {
                var (lower, upper) = ParseThresholdRange(thresholdBox.Text);
                var (rangeLower, rangeUpper) = RawRangeToSensitivity(lower, upper);
                thresholdRange.LowerValue = rangeLower;
                thresholdRange.UpperValue = rangeUpper;
            }
            finally
            {
                syncingThreshold = false;
            }
            syncThresholdButtonText();
            if (!editor.suppressRowEvents) editor.session.DynamicValidationChanged();
        }
        public void onThresholdFormatToggle(object? s, RoutedEventArgs e)
        {
            bool useField = !thresholdBox.IsVisible;
            thresholdBox.IsVisible = useField;
            thresholdRange.IsVisible = !useField;
            syncThresholdButtonText();
        }

        /// <summary>
        /// Without a local slider, a single button summarises the text. With one, each button shows
        /// the upper radius of its own slider.
        /// </summary>
        public void syncBackgroundButtonTexts()
        {
            if (localBackgroundSlider is null)
            {
                backgroundButton.Content = editor.FormatBackgroundSummary(backgroundBox.Text);
                return;
            }
            localBackgroundButton.Content = "Local BS " + editor.FormatCompactRadiusEnd(localBackgroundSlider.UpperValue, editor.localBackgroundMinRadius);
            backgroundButton.Content = "Broad BS " + editor.FormatCompactRadiusEnd(backgroundSlider.UpperValue, editor.backgroundMinRadius);
        }

        /// <summary>
        /// Keeps the local radius no larger than the broad radius once both sliders are above zero.
        /// The slider not being dragged is the one that moves: if dragging local gives 12 against a
        /// broad radius of 8, broad is raised to 12; if dragging broad does it, local is lowered to
        /// match.
        /// </summary>
        public void onBackgroundRangeChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if ((e.Property != RangeSlider.LowerValueProperty
                && e.Property != RangeSlider.UpperValueProperty) || syncingBackground)
            {
                return;
            }
            syncingBackground = true;
            try
            {
                if (localBackgroundSlider is not null && backgroundSlider.UpperValue > 0 && localBackgroundSlider.UpperValue > 0)
                {
                    int localMax = editor.BackgroundSliderValueToRadius(localBackgroundSlider.UpperValue, editor.localBackgroundMinRadius);
                    int broadMax = editor.BackgroundSliderValueToRadius(backgroundSlider.UpperValue, editor.backgroundMinRadius);
                    if (localMax > broadMax)
                    {
                        if (ReferenceEquals(sender, localBackgroundSlider))
                        {
                            backgroundSlider.UpperValue = editor.BackgroundRadiusToSliderValue(localMax, editor.backgroundMinRadius);
                        }
                        else
                        {
                            localBackgroundSlider.UpperValue = editor.BackgroundRadiusToSliderValue(broadMax, editor.localBackgroundMinRadius);
                        }
                    }
                }
                // Builds the text from the local upper value, or from the broad slider's lower
                // value when there is no local slider, together with the broad upper value.
                backgroundBox.Text = editor.FormatBackgroundFromSliders(localBackgroundSlider?.UpperValue ?? backgroundSlider.LowerValue, backgroundSlider.UpperValue);
            }
            finally
            {
                syncingBackground = false;
            }
            syncBackgroundButtonTexts();
            if (!editor.suppressRowEvents) editor.session.DynamicValidationChanged();
        }
        /// <summary>
        /// Text to sliders: the parsed values are written to the slider uppers, and the guard keeps
        /// the range handler from rewriting the text.
        /// </summary>
        public void onBackgroundTextChanged(object? s, TextChangedEventArgs e)
        {
            if (syncingBackground) return;
            syncingBackground = true;
            try
            {
                var (localStorage, broadStorage) = editor.ParseBackgroundSliderValues(backgroundBox.Text);
                if (localBackgroundSlider is not null) localBackgroundSlider.UpperValue = localStorage;
                backgroundSlider.UpperValue = broadStorage;
            }
            finally
            {
                syncingBackground = false;
            }
            syncBackgroundButtonTexts();
            if (!editor.suppressRowEvents) editor.session.DynamicValidationChanged();
        }

        /// <summary>
        /// The local slider, when present, is shown or hidden along with the broad slider.
        /// </summary>
        public void onBackgroundFormatToggle(object? sender, RoutedEventArgs e)
        {
            bool useField = !backgroundBox.IsVisible;
            backgroundBox.IsVisible = useField;
            backgroundSlider.IsVisible = !useField;
            if (localBackgroundSlider is not null) localBackgroundSlider.IsVisible = !useField;
            syncBackgroundButtonTexts();
        }
        public void onRemoveClick(object? s, RoutedEventArgs e)
        {
            // A spot list always keeps at least one row; removing the last one only switches it to
            // OFF.
            if (editor.isSpotList && editor.rows.Count == 1)
            {
                wavelengthBox.SelectedItem = "OFF";
                return;
            }
            int knownBeforeRemove = editor.knownActiveRows;
            // The row is removed from both the list and the host so the two stay matched.
            editor.rows.Remove(controls);
            editor.rowsHost.Children.Remove(row);
            editor.RefreshWavelengthOptions();
            editor.UpdateChannelLayout();
            editor.RefreshColumnHighlights(knownBeforeRemove);
            editor.session.DynamicValidationChanged();
        }
    }

    /// <summary>
    /// Keeps a row's raw-threshold slider, which holds an index into ThresholdScaleSteps, in step
    /// with its text box, which holds the scale value itself.
    /// </summary>
    private sealed class RawThresholdSync
    {
        public bool syncingRawThreshold;
        public ChannelRowEditor rowEditor;

        public void onRawThresholdSliderChanged(object? a, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != RangeSlider.UpperValueProperty || syncingRawThreshold) return;
            // Rounds half away from zero and clamps to a valid index, so 2.5 selects step 3.
            int step = (int)Math.Clamp(Math.Round(rowEditor.rawThresholdSlider.UpperValue, MidpointRounding.AwayFromZero),
                0,
                RawSpotDetection.ThresholdScaleSteps.Length - 1);
            rowEditor.controls.RawScale = RawSpotDetection.ThresholdScaleSteps[step];
            syncingRawThreshold = true;
            try
            {
                rowEditor.rawThresholdBox.Text = RawSpotDetection.FormatThresholdScale(rowEditor.controls.RawScale);
            }
            finally
            {
                syncingRawThreshold = false;
            }
            rowEditor.rawThresholdButton.Content = SpotRawScaleLabel(rowEditor.controls.RawScale);
            if (!rowEditor.editor.suppressRowEvents) rowEditor.editor.session.DynamicValidationChanged();
        }
        /// <summary>
        /// Valid text sets RawScale and moves the slider to the nearest step. Invalid text leaves
        /// both unchanged, but validation still runs and ValidateRawThreshold reports the problem.
        /// </summary>
        public void onRawThresholdTextChanged(object? a, TextChangedEventArgs b)
        {
            if (syncingRawThreshold) return;
            if (TryParseRawThresholdScale(rowEditor.rawThresholdBox.Text, out double scale))
            {
                rowEditor.controls.RawScale = scale;
                syncingRawThreshold = true;
                try
                {
                    rowEditor.rawThresholdSlider.UpperValue = RawSpotDetection.NearestThresholdScaleStep(scale);
                }
                finally
                {
                    syncingRawThreshold = false;
                }
                rowEditor.rawThresholdButton.Content = SpotRawScaleLabel(scale);
            }
            if (!rowEditor.editor.suppressRowEvents) rowEditor.editor.session.DynamicValidationChanged();
        }
    }

    private sealed partial class ExtendedReachEditor
    {
        /// <summary>
        /// Fields for the extended-reach option of the editor, written and read back as strings.
        /// </summary>
        public CheckBox enabled;
        public TextBox reach;
        public ComboBox units;
        public bool calibrated;
        public StackPanel extendedRow;
        public TextBlock resolved;
        public double pw;
        public double ph;
        public ChannelListEditor editor;

        /// <summary>
        /// Enabled is written as "y" or as an empty string.
        /// </summary>
        public string getEnabled() { return enabled.IsChecked == true ? "y" : ""; }
        public string getReach() { return reach.Text?.Trim() ?? ""; }
        /// <summary>
        /// Any unit item that starts with "µm", including the label used when there is no
        /// calibration, reads back as "µm"; everything else reads as "px".
        /// </summary>
        public string getUnits() { return ((units.SelectedItem?.ToString() ?? "px").StartsWith("µm", StringComparison.Ordinal)) ? "µm" : "px"; }
        public void setEnabled(string v) { enabled.IsChecked = IsYesFieldValue(v); }
        public void setReach(string v) { reach.Text = v; }
        /// <summary>
        /// Without calibration, a µm or um value replaces the items with "px" and "µm (metadata
        /// required)" so that the selection below is in the list. Any other value selects "px".
        /// </summary>
        public void setUnits(string v) { if (!calibrated) { if (v == "µm" || v == "um") { units.ItemsSource = new[] { "px", "µm (metadata required)" }; } }
            units.SelectedItem = v == "µm" || v == "um" ? (calibrated ? "µm" : "µm (metadata required)") : "px"; }
    }
}
