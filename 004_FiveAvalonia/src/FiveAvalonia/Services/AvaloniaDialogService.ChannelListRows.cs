/*
 * Builds one editable row of a channel list and wires it into the list's shared state. AddRow
 * parses the stored string settings into numbers, creates the row's controls and lays them out in
 * a column grid, whose shape depends on whether the list holds spot rows or cell-mask rows. A new
 * ChannelRowEditor keeps the controls and a back-reference to the editor, and its methods serve as
 * the row's event handlers. The row is recorded as a ChannelRowControls entry in rows and its grid
 * is appended to rowsHost before any handler is attached. Most handlers then do nothing while
 * suppressRowEvents is set, and otherwise ask the session to revalidate. The threshold and
 * background label texts are synced as the last setup step, just before the Remove handler is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FiveCore;
using FiveAvalonia.Controls;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService : IDialogService
{
    private sealed partial class ChannelListEditor
    {
        /// <summary>
        /// Every setting arrives as text and is parsed here with fallbacks. An unparseable or
        /// non-positive maxThreshold uses the range's own max. An unparseable spotMinAbove becomes
        /// 12. An unparseable maxSeedGrowth becomes 0, and a parsed one is clamped to 0..20.
        /// rawTail is read only for spot lists, and spotTypeFollowsName survives only in raw mode.
        /// </summary>
        internal void AddRow(string wavelength, string threshold, string maxThreshold, string background, string combine, string name, string minArea, string maxArea, DORNEVIA.Seg.SpotCompartmentScope spotCompartments, bool denseSpots = false, string? spotMinAbove = null, string? maxSeedGrowth = null, string? rawTail = null, bool spotTypeFollowsName = false)
        {
            // rowState is the per-row object whose methods are attached below as handlers, so
            // every control those handlers touch must be stored on it. The editor reference gives
            // them access to the list-wide fields used in this method.
            ChannelRowEditor rowState = new ChannelRowEditor();
            rowState.editor = this;
            // A blank or whitespace wavelength falls back to NextFreeChannel(); a given one is trimmed so it
            // matches the single-item list bound below.
            string selectedWavelength = string.IsNullOrWhiteSpace(wavelength) ? NextFreeChannel() : wavelength.Trim();
            bool rawMode;
            double rawScale;
            bool mitochondria;
            string extraTail;
            // Cell-mask lists never enter raw mode. The scale is fixed at 1.0, the mitochondria
            // flag is off, the extra tail is empty, and the rawTail argument is ignored.
            if (!isSpotList)
            {
                rawScale = 1.0;
                extraTail = "";
                mitochondria = false;
                rawMode = false;
            }
            else
            {
                (rawMode, rawScale, mitochondria, extraTail) = ParseSpotRawTail(rawTail);
            }
            // In raw mode an empty background string is replaced by the organelle-specific value
            // from DefaultSpotBackgroundText, so the sliders below never start from a blank radius pair.
            if (rawMode && string.IsNullOrWhiteSpace(background))
            {
                // Which default is chosen depends only on the mitochondria flag parsed from
                // rawTail: Mitochondria when it is set, Puncta otherwise.
                background = DefaultSpotBackgroundText(mitochondria ? DORNEVIA.Seg.SpotOrganelle.Mitochondria : DORNEVIA.Seg.SpotOrganelle.Puncta);
            }

            (int thresholdMin, int thresholdMax) = ParseThresholdRange(threshold);
            // NumberStyles.Integer accepts surrounding whitespace and a sign, so " -4 " parses to
            // -4. That value, like 0 or text such as "max", ends up replaced by thresholdMax.
            int thresholdCap = int.TryParse(maxThreshold, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedCap) ? parsedCap : 0;
            // Example: with threshold "85..255" and maxThreshold "", thresholdCap becomes whatever
            // upper value ParseThresholdRange returned for that range.
            if (thresholdCap <= 0)
            {
                thresholdCap = thresholdMax;
            }

            // The combo is created empty on purpose. Its items and selection are set only near the
            // end of this method, after its SelectionChanged handler is known not to be attached
            // yet.
            rowState.wavelengthBox = new ComboBox
            {
                MinWidth = 56.0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 25.0,
                FontSize = 12.0
            };
            ApplyFieldToolTip(rowState.wavelengthBox, "Display wavelength for this row. Wavelengths used by another row in this same list are not offered; segmentation and the other analysis roles may reuse it.");
            // The name box is created for both list kinds but placed in the grid only for spot
            // lists. Cell-mask rows still keep it in controls.Name and still attach
            // onNameTextChanged to it.
            rowState.nameBox = ThresholdEntryBox(name, 66.0, "Mito");
            ApplyFieldToolTip(rowState.nameBox, "Spot group name. Rows with the same name are combined; SEPARATE rows stay independent even if names match.");
            // The area boxes, like the name box, exist for every row but are added to the row grid
            // only in the spot-list branch.
            TextBox minAreaBox = ThresholdEntryBox(minArea, 44.0, "Min");
            ApplyFieldToolTip(minAreaBox, "Minimum spot area for this row/group, in pixels.");
            TextBox maxAreaBox = ThresholdEntryBox(maxArea, 44.0, "Max");
            ApplyFieldToolTip(maxAreaBox, "Maximum spot area for this row/group, in spot-map pixels. Larger components are rejected, or split into peaks when Dense is on.");
            // Parsed values are only re-formatted, not clamped. For example " 07" becomes "7", and
            // unparseable text such as "" or "1.5" keeps the default "12".
            string spotMinAboveText = 12.ToString(CultureInfo.InvariantCulture);
            if (int.TryParse(spotMinAbove, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMinAbove))
            {
                spotMinAboveText = parsedMinAbove.ToString(CultureInfo.InvariantCulture);
            }

            // The value box sits in the middle row of a three-row stepper grid, between the up and
            // down repeat buttons.
            rowState.spotMinAboveValue = new TextBox
            {
                Name = "SpotMinAboveValue",
                Text = spotMinAboveText,
                Width = 44.0,
                Height = 20.0,
                MinHeight = 20.0,
                FontSize = 11.0,
                Padding = new Thickness(2.0, 0.0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Held down, the RepeatButton first waits 350 ms and then fires Click every 55 ms, so
            // each repeat runs the row's step handler attached further down.
            RepeatButton spotMinAboveUp = new RepeatButton
            {
                Name = "SpotMinAboveUp",
                Content = "▲",
                Width = 40.0,
                Height = 14.0,
                MinWidth = 0.0,
                MinHeight = 0.0,
                Padding = new Thickness(0.0),
                FontSize = 8.0,
                Delay = 350,
                Interval = 55,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            RepeatButton spotMinAboveDown = new RepeatButton
            {
                Name = "SpotMinAboveDown",
                Content = "▼",
                Width = 40.0,
                Height = 14.0,
                MinWidth = 0.0,
                MinHeight = 0.0,
                Padding = new Thickness(0.0),
                FontSize = 8.0,
                Delay = 350,
                Interval = 55,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Both arrow buttons get the same "bw" style class, as the max-grow arrows do below.
            spotMinAboveUp.Classes.Add("bw");
            spotMinAboveDown.Classes.Add("bw");
            // The row heights 14, 20 and 14 match the heights of the two arrow buttons and the
            // value box, giving a 48-pixel-tall stepper that is 44 wide.
            Grid spotMinAboveEditor = new Grid
            {
                Name = "SpotMinAboveEditor",
                Width = 44.0,
                RowDefinitions = new RowDefinitions("14,20,14"),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(spotMinAboveUp, 0);
            Grid.SetRow(rowState.spotMinAboveValue, 1);
            Grid.SetRow(spotMinAboveDown, 2);
            spotMinAboveEditor.Children.Add(spotMinAboveUp);
            spotMinAboveEditor.Children.Add(rowState.spotMinAboveValue);
            spotMinAboveEditor.Children.Add(spotMinAboveDown);
            // One tooltip string is reused for the whole stepper and for its text box, so hovering
            // either shows the same text.
            string spotMinAboveToolTip = "Minimum foreground brightness above the locally subtracted background for this spot wavelength. " + "It applies to both Local and Broad passes. Minimum: 5; " + "recommended maximum: 30; " + "default: 12. Values above the recommended range may be typed manually.";
            ApplyFieldToolTip(spotMinAboveEditor, spotMinAboveToolTip);
            ApplyFieldToolTip(rowState.spotMinAboveValue, spotMinAboveToolTip);
            // The default is "0". A parsed value is clamped to 0..20, so "35" gives "20" and "-2"
            // gives "0". Unparseable text keeps "0".
            string maxGrowText = "0";
            if (int.TryParse(maxSeedGrowth, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMaxGrow))
            {
                maxGrowText = Math.Clamp(parsedMaxGrow, 0, 20).ToString(CultureInfo.InvariantCulture);
            }

            // This stepper is built the same way as the min-above stepper: a text box between two
            // repeat buttons in a 14/20/14 grid.
            rowState.maxGrowValue = new TextBox
            {
                Name = "MaxGrowValue",
                Text = maxGrowText,
                Width = 44.0,
                Height = 20.0,
                MinHeight = 20.0,
                FontSize = 11.0,
                Padding = new Thickness(2.0, 0.0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            RepeatButton maxGrowUp = new RepeatButton
            {
                Name = "MaxGrowUp",
                Content = "▲",
                Width = 40.0,
                Height = 14.0,
                MinWidth = 0.0,
                MinHeight = 0.0,
                Padding = new Thickness(0.0),
                FontSize = 8.0,
                Delay = 350,
                Interval = 55,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            RepeatButton maxGrowDown = new RepeatButton
            {
                Name = "MaxGrowDown",
                Content = "▼",
                Width = 40.0,
                Height = 14.0,
                MinWidth = 0.0,
                MinHeight = 0.0,
                Padding = new Thickness(0.0),
                FontSize = 8.0,
                Delay = 350,
                Interval = 55,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            maxGrowUp.Classes.Add("bw");
            maxGrowDown.Classes.Add("bw");
            Grid maxGrowEditor = new Grid
            {
                Name = "MaxGrowEditor",
                Width = 44.0,
                RowDefinitions = new RowDefinitions("14,20,14"),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(maxGrowUp, 0);
            Grid.SetRow(rowState.maxGrowValue, 1);
            Grid.SetRow(maxGrowDown, 2);
            maxGrowEditor.Children.Add(maxGrowUp);
            maxGrowEditor.Children.Add(rowState.maxGrowValue);
            maxGrowEditor.Children.Add(maxGrowDown);
            // The shared MaxGrowToolTip text is put on both the stepper grid and its text box.
            ApplyFieldToolTip(maxGrowEditor, MaxGrowToolTip);
            ApplyFieldToolTip(rowState.maxGrowValue, MaxGrowToolTip);
            // The items and minimum width depend on the list kind. NormalizeChannelCombine maps
            // the stored combine text to the item that starts selected, using the same isSpotList
            // switch that picks the item list.
            ComboBox combineBox = new ComboBox
            {
                MinWidth = (isSpotList ? 96 : 84),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 25.0,
                FontSize = 12.0,
                ItemsSource = (isSpotList ? SpotCombineOps : CellMaskCombineOps),
                SelectedItem = NormalizeChannelCombine(combine, isSpotList)
            };
            ApplyFieldToolTip(combineBox, isSpotList ? "How the next active row combines with this accumulated map. SEPARATE starts an independent spot group, OR unions, AND intersects, and EXCEPT subtracts the next row from prior rows." : "How the next active row combines with this accumulated cell mask. OR unions, AND intersects, and THEN applies the next row after prior rows.");

            // The raw text starts from the minimum plus thresholdCap, not thresholdMax, so a
            // separate maxThreshold value overrides the range's upper bound. The box starts hidden
            // behind the slider, and thresholdButton's click handler switches between them.
            rowState.thresholdBox = new TextBox
            {
                Text = FormatRawRange(thresholdMin, thresholdCap),
                Width = 82.0,
                MinHeight = 25.0,
                FontSize = 12.0,
                Padding = new Thickness(5.0, 2.0),
                Watermark = "85..255"
            };
            rowState.thresholdBox.IsVisible = false;
            ApplyFieldToolTip(rowState.thresholdBox, "Raw foreground threshold range. Use min..max, e.g. 85..255. Omit max for legacy high-pass behavior.");

            (double lowerValue, double upperValue) = RawRangeToSensitivity(thresholdMin, thresholdCap);
            rowState.thresholdRange = new RangeSlider
            {
                Minimum = 0.0,
                Maximum = 100.0,
                TickFrequency = 1.0,
                IsSnapToTickEnabled = true,
                LowerValue = lowerValue,
                UpperValue = upperValue,
                Width = 124.0,
                Height = 22.0,
                MinHeight = 22.0,
                MaxHeight = 22.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            ApplyFieldToolTip(rowState.thresholdRange, "Foreground raw threshold range. Left handle is the minimum accepted value; right handle caps bright pixels. Drag the right handle fully right for Max Off.");

            // The button's first label is taken from the slider's handle values, not from the raw
            // text box.
            rowState.thresholdButton = new Button
            {
                Content = RawRangeSummary(rowState.thresholdRange.LowerValue, rowState.thresholdRange.UpperValue),
                MinHeight = 24.0,
                FontSize = 11.0,
                Padding = new Thickness(5.0, 1.0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            ApplyFieldToolTip(rowState.thresholdButton, "Click to switch between the sensitivity/max sliders and the raw threshold range.");

            (int localRadius, int broadRadius) = ParseBackgroundSliderValues(background);
            // LowerValue stays 0 with SingleHandle on, so only UpperValue carries the radius.
            // Maximum comes from BackgroundSliderMaximum of the shared minimum radius.
            rowState.backgroundSlider = new RangeSlider
            {
                Name = (isSpotList ? "SpotBroadBackground" : "CellMaskBackground"),
                SingleHandle = true,
                Minimum = 0.0,
                Maximum = BackgroundSliderMaximum(backgroundMinRadius),
                TickFrequency = 1.0,
                IsSnapToTickEnabled = true,
                LowerValue = 0.0,
                UpperValue = broadRadius,
                Width = (isSpotList ? 92 : 124),
                Height = 22.0,
                MinHeight = 22.0,
                MaxHeight = 22.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only spot lists get a local-radius slider. Its null or non-null state later decides
            // whether the background cell gets a second column, a local button and a second slider
            // handler.
            rowState.localBackgroundSlider = (isSpotList ? new RangeSlider
            {
                Name = "SpotLocalBackground",
                SingleHandle = true,
                Minimum = 0.0,
                Maximum = BackgroundSliderMaximum(localBackgroundMinRadius),
                TickFrequency = 1.0,
                IsSnapToTickEnabled = true,
                LowerValue = 0.0,
                UpperValue = localRadius,
                Width = 92.0,
                Height = 22.0,
                MinHeight = 22.0,
                MaxHeight = 22.0,
                VerticalAlignment = VerticalAlignment.Center
            } : null);
            // The raw text holds the normalized stored string, and the button summary just below
            // is computed from that text rather than from the sliders.
            rowState.backgroundBox = new TextBox
            {
                Text = NormalizeBackgroundForEditor(background),
                Width = (isSpotList ? 92 : 64),
                MinHeight = 25.0,
                FontSize = 12.0,
                Padding = new Thickness(5.0, 2.0),
                Watermark = "0"
            };
            // The raw box starts hidden, like the threshold raw box, until the background button
            // toggles it.
            rowState.backgroundBox.IsVisible = false;
            ApplyFieldToolTip(rowState.backgroundBox, isSpotList ? "Raw background subtraction. Enter local+broad (for example 4+10) for two full-field passes, one radius for a single pass, or 0 for Off." : "Raw background-subtraction radius. Use 0 or blank for Off.");

            rowState.backgroundButton = new Button
            {
                Content = FormatBackgroundSummary(rowState.backgroundBox.Text),
                MinHeight = 24.0,
                FontSize = 11.0,
                Padding = new Thickness(5.0, 1.0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            ApplyFieldToolTip(rowState.backgroundButton, isSpotList ? "Click either BS value to edit the raw local+broad radii. Equal radii run a single pass." : "Click to switch between the background-subtraction slider and raw radius value.");
            // The broad slider's tooltip depends on both isSpotList and usesFineBackgroundSlider.
            // The spot-specific text applies only when both are true.
            ApplyFieldToolTip(rowState.backgroundSlider, usesFineBackgroundSlider
                ? isSpotList
                    ? "Broad BS radius for a full-field pass. Dense splitting runs in both passes before duplicate detections are reconciled. Equal radii run one pass."
                    : "Background-subtraction radius. Leftmost is Off; active radius values are 3-12 for cell masks and punctate structures."
                : "Background-subtraction radius. Leftmost is Off; active radius values match the main wavelength controls.");
            // Rows 26 and 22 hold the label button and the slider. The Auto row holds the hidden
            // raw box, so it takes no height until that box is shown.
            Grid thresholdCell = new Grid
            {
                RowDefinitions = new RowDefinitions("26,22,Auto"),
                RowSpacing = 2.0
            };
            Grid.SetRow(rowState.thresholdButton, 0);
            Grid.SetRow(rowState.thresholdRange, 1);
            Grid.SetRow(rowState.thresholdBox, 2);
            thresholdCell.Children.Add(rowState.thresholdButton);
            thresholdCell.Children.Add(rowState.thresholdRange);
            thresholdCell.Children.Add(rowState.thresholdBox);
            // All three raw-threshold fields stay null unless rawMode is on. The handler hookup
            // after the row is registered runs only when all three are set.
            Grid? rawThresholdCell = null;
            rowState.rawThresholdButton = null;
            rowState.rawThresholdSlider = null;
            rowState.rawThresholdBox = null;
            if (rawMode)
            {
                rowState.rawThresholdButton = new Button
                {
                    Name = "RawThresholdLabel",
                    Content = SpotRawScaleLabel(rawScale),
                    MinHeight = 24.0,
                    FontSize = 11.0,
                    Padding = new Thickness(5.0, 1.0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // The slider's positions are indices into ThresholdScaleSteps (0 to Length-1), not
                // factors. It starts at the step nearest rawScale, while the text box below shows
                // the exact rawScale, so the two can differ when rawScale is between steps.
                rowState.rawThresholdSlider = new RangeSlider
                {
                    Name = "RawThresholdScale",
                    SingleHandle = true,
                    Minimum = 0.0,
                    Maximum = DORNEVIA.Seg.RawSpotDetection.ThresholdScaleSteps.Length - 1,
                    TickFrequency = 1.0,
                    IsSnapToTickEnabled = true,
                    LowerValue = 0.0,
                    UpperValue = DORNEVIA.Seg.RawSpotDetection.NearestThresholdScaleStep(rawScale),
                    Width = 124.0,
                    Height = 22.0,
                    MinHeight = 22.0,
                    MaxHeight = 22.0,
                    VerticalAlignment = VerticalAlignment.Center
                };
                rowState.rawThresholdBox = new TextBox
                {
                    Name = "RawThresholdValue",
                    Text = DORNEVIA.Seg.RawSpotDetection.FormatThresholdScale(rawScale),
                    Width = 82.0,
                    MinHeight = 25.0,
                    FontSize = 12.0,
                    Padding = new Thickness(5.0, 2.0),
                    Watermark = "1.0",
                    IsVisible = false
                };
                // The same long factor description is applied to the label, the slider and the
                // hidden text box.
                ApplyFieldToolTip(rowState.rawThresholdButton, "Threshold factor: ×1.0 is the suggested starting contrast. Puncta use raw detection + reshape: 10 × field texture at 20x-like resolution, or 45 × pixel noise at 40x-like resolution, independent of display levels. With Puncta unchecked, the existing display-leveled masks use this factor on the row's MinAbove (normally 8), plus conditional one-pixel tracing at 40x-like resolution. Lower factors find more and dimmer spots. Split clumps is independent. Click the label to type a factor from 0.1 to 10.");
                ApplyFieldToolTip(rowState.rawThresholdSlider, "Threshold factor: ×1.0 is the suggested starting contrast. Puncta use raw detection + reshape: 10 × field texture at 20x-like resolution, or 45 × pixel noise at 40x-like resolution, independent of display levels. With Puncta unchecked, the existing display-leveled masks use this factor on the row's MinAbove (normally 8), plus conditional one-pixel tracing at 40x-like resolution. Lower factors find more and dimmer spots. Split clumps is independent. Click the label to type a factor from 0.1 to 10.");
                ApplyFieldToolTip(rowState.rawThresholdBox, "Threshold factor: ×1.0 is the suggested starting contrast. Puncta use raw detection + reshape: 10 × field texture at 20x-like resolution, or 45 × pixel noise at 40x-like resolution, independent of display levels. With Puncta unchecked, the existing display-leveled masks use this factor on the row's MinAbove (normally 8), plus conditional one-pixel tracing at 40x-like resolution. Lower factors find more and dimmer spots. Split clumps is independent. Click the label to type a factor from 0.1 to 10.");
                // This cell uses the same three-row stack as thresholdCell, so it can take that
                // cell's place in the row grid when it is shown.
                rawThresholdCell = new Grid
                {
                    Name = "RawThresholdEditor",
                    RowDefinitions = new RowDefinitions("26,22,Auto"),
                    RowSpacing = 2.0
                };
                Grid.SetRow(rowState.rawThresholdButton, 0);
                Grid.SetRow(rowState.rawThresholdSlider, 1);
                Grid.SetRow(rowState.rawThresholdBox, 2);
                rawThresholdCell.Children.Add(rowState.rawThresholdButton);
                rawThresholdCell.Children.Add(rowState.rawThresholdSlider);
                rawThresholdCell.Children.Add(rowState.rawThresholdBox);
            }

            // Spot lists split the cell into two 96-pixel columns, with local in column 0 and
            // broad in column 1. Cell masks use one star column, so every control sits at the
            // default column 0.
            Grid backgroundCell = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(isSpotList ? "96,96" : "*"),
                ColumnSpacing = (isSpotList ? 6 : 0),
                RowDefinitions = new RowDefinitions("26,22,Auto"),
                RowSpacing = 2.0
            };
            // These placements leave the broad controls in column 0. The spot branch below moves
            // them to column 1 and makes the raw box span both columns.
            Grid.SetRow(rowState.backgroundButton, 0);
            Grid.SetRow(rowState.backgroundSlider, 1);
            Grid.SetRow(rowState.backgroundBox, 2);
            backgroundCell.Children.Add(rowState.backgroundButton);
            backgroundCell.Children.Add(rowState.backgroundSlider);
            backgroundCell.Children.Add(rowState.backgroundBox);
            rowState.localBackgroundButton = null;
            if (rowState.localBackgroundSlider != null)
            {
                // The local button and local slider take the default column 0, with the button in
                // row 0 and the slider in row 1. The broad button is renamed so the two value
                // buttons can be told apart.
                rowState.localBackgroundButton = new Button
                {
                    Name = "SpotLocalBackgroundValue",
                    MinHeight = 24.0,
                    FontSize = 11.0,
                    Padding = new Thickness(5.0, 1.0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                rowState.backgroundButton.Name = "SpotBroadBackgroundValue";
                Grid.SetColumn(rowState.backgroundButton, 1);
                Grid.SetColumn(rowState.backgroundSlider, 1);
                // The single raw box edits both radii as one "local+broad" string, so it spans
                // both columns instead of having a box per slider.
                Grid.SetColumnSpan(rowState.backgroundBox, 2);
                Grid.SetRow(rowState.localBackgroundSlider, 1);
                backgroundCell.Children.Add(rowState.localBackgroundButton);
                backgroundCell.Children.Add(rowState.localBackgroundSlider);
                ApplyFieldToolTip(rowState.localBackgroundSlider, "Local BS radius from 1-12 pixels for a full-field pass, including Dense splitting when enabled. Smaller radii can separate narrow structures. Equal Local/Broad radii run one pass.");
                ApplyFieldToolTip(rowState.localBackgroundButton, "Click to edit the raw local+broad radii.");
            }

            Button removeButton = new Button
            {
                Content = "Remove",
                MinHeight = 25.0,
                FontSize = 12.0,
                Padding = new Thickness(8.0, 2.0)
            };
            // rows.Count is read before this row is added to rows, so the first row of a list gets
            // a hidden Remove button and every later row gets a visible one. Visibility of earlier
            // rows is not changed here.
            removeButton.IsVisible = rows.Count > 0;
            // Only spot lists get a preview button. It is enabled only when the session has an
            // onSpotMaskPreview callback, and the row handler attached below does the work on
            // click.
            Button? previewButton = ((!isSpotList) ? null : new Button
            {
                Name = "PreviewSpotMask",
                Content = "Preview Mask",
                MinHeight = 25.0,
                FontSize = 11.0,
                Padding = new Thickness(3.0, 2.0),
                VerticalAlignment = VerticalAlignment.Top,
                IsEnabled = session.onSpotMaskPreview != null
            });
            if (previewButton != null)
            {
                ApplyFieldToolTip(previewButton, "Preview this row with unsaved settings: yellow detected pixels, red rejections (including spots outside the selected compartments), and green added growth. Uses current cell segmentation; before channel combinations.");
                previewButton.Click += rowState.onPreviewSpotMask;
            }

            // Spot rows get a 22×22 color badge that starts hidden. Cell-mask rows keep null here
            // and in controls.SpotColorBadge.
            Border? spotColorBadge = ((!isSpotList) ? null : new Border
            {
                Width = 22.0,
                Height = 22.0,
                MinWidth = 22.0,
                MinHeight = 22.0,
                CornerRadius = new CornerRadius(4.0),
                BorderThickness = new Thickness(1.0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                IsVisible = false
            });
            // The column definitions come from the list-wide expandedChannelColumns string, so
            // every row in a list shares the same column layout.
            rowState.row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(expandedChannelColumns),
                ColumnSpacing = 8.0
            };
            Grid.SetColumn(rowState.wavelengthBox, 0);
            rowState.row.Children.Add(rowState.wavelengthBox);
            // Spot rows use columns 0 wavelength, 1 name, 2 min area, 3 max area, 4 combine, 5
            // threshold, 6 background, 7 min-above, 8 max-grow, 9 badge, 10 preview and 11 remove.
            // Cell-mask rows use only columns 0 to 4.
            if (isSpotList)
            {
                Grid.SetColumn(rowState.nameBox, 1);
                Grid.SetColumn(minAreaBox, 2);
                Grid.SetColumn(maxAreaBox, 3);
                Grid.SetColumn(combineBox, 4);
                Grid.SetColumn(thresholdCell, 5);
                Grid.SetColumn(backgroundCell, 6);
                Grid.SetColumn(spotMinAboveEditor, 7);
                Grid.SetColumn(maxGrowEditor, 8);
                if (spotColorBadge != null)
                {
                    Grid.SetColumn(spotColorBadge, 9);
                }

                Grid.SetColumn(removeButton, 11);
                // The null-forgiving operator holds because previewButton is created whenever
                // isSpotList is true, which is the only case that reaches this branch.
                Grid.SetColumn(previewButton!, 10);
                rowState.row.Children.Add(previewButton!);
                rowState.row.Children.Add(rowState.nameBox);
                rowState.row.Children.Add(minAreaBox);
                rowState.row.Children.Add(maxAreaBox);
                rowState.row.Children.Add(spotMinAboveEditor);
                rowState.row.Children.Add(maxGrowEditor);
                if (spotColorBadge != null)
                {
                    rowState.row.Children.Add(spotColorBadge);
                }
            }
            else
            {
                // Cell-mask rows place only combine, threshold, background and Remove here. The
                // name, area, stepper, badge and preview controls are never added to their grid.
                Grid.SetColumn(combineBox, 1);
                Grid.SetColumn(thresholdCell, 2);
                Grid.SetColumn(backgroundCell, 3);
                Grid.SetColumn(removeButton, 4);
            }

            // These children are added for both list kinds, after the kind-specific ones. Order
            // among children affects only drawing order, not the column each one occupies.
            rowState.row.Children.Add(combineBox);
            rowState.row.Children.Add(thresholdCell);
            // The raw factor editor shares column 5 with thresholdCell and starts hidden, so the
            // threshold cell is the one shown when the row first appears. It exists only for spot
            // rows in raw mode.
            if (rawThresholdCell != null)
            {
                Grid.SetColumn(rawThresholdCell, 5);
                rawThresholdCell.IsVisible = false;
                rowState.row.Children.Add(rawThresholdCell);
            }

            rowState.row.Children.Add(backgroundCell);
            rowState.row.Children.Add(removeButton);
            // The stored record keeps every control, including ones not placed in the grid for
            // cell masks. It also keeps the parsed raw-mode values and ExtraTail.
            // SpotTypeFollowsName is true only when rawMode is also on.
            rowState.controls = new ChannelRowControls
            {
                Row = rowState.row,
                Wavelength = rowState.wavelengthBox,
                Name = rowState.nameBox,
                MinArea = minAreaBox,
                MaxArea = maxAreaBox,
                Combine = combineBox,
                Threshold = rowState.thresholdBox,
                ThresholdCell = thresholdCell,
                ThresholdRange = rowState.thresholdRange,
                BackgroundRaw = rowState.backgroundBox,
                BackgroundCell = backgroundCell,
                Background = rowState.backgroundSlider,
                SpotMinAbove = spotMinAboveEditor,
                SpotMinAboveValue = rowState.spotMinAboveValue,
                MaxGrow = maxGrowEditor,
                MaxGrowValue = rowState.maxGrowValue,
                SpotColorBadge = spotColorBadge,
                PreviewSpotMask = previewButton,
                SpotCompartments = spotCompartments,
                DenseSpots = denseSpots,
                RawMode = rawMode,
                RawScale = rawScale,
                RawThresholdCell = rawThresholdCell,
                RawThresholdValue = rowState.rawThresholdBox,
                Mitochondria = mitochondria,
                SpotTypeFollowsName = rawMode && spotTypeFollowsName,
                ExtraTail = extraTail,
                Remove = removeButton
            };
            // The row is registered before any handler is attached. A later AddRow therefore sees
            // the larger rows.Count, and the layout refreshes run by the handlers see this row.
            rows.Add(rowState.controls);
            rowsHost.Children.Add(rowState.row);
            if (rowState.rawThresholdButton != null && rowState.rawThresholdSlider != null && rowState.rawThresholdBox != null)
            {
                // Raw-factor syncing uses its own object and flag rather than rowState's threshold
                // flag, so its slider/text exchange is tracked apart from the main threshold pair.
                // The label button's toggle, however, stays on rowState.
                RawThresholdSync rawThresholdState = new RawThresholdSync();
                rawThresholdState.rowEditor = rowState;
                rawThresholdState.syncingRawThreshold = false;
                rowState.rawThresholdSlider.PropertyChanged += rawThresholdState.onRawThresholdSliderChanged;
                rowState.rawThresholdBox.TextChanged += rawThresholdState.onRawThresholdTextChanged;
                rowState.rawThresholdButton.Click += rowState.onRawThresholdFormatToggle;
            }

            // The combo gets only its own value as its single item here. The handler attached next
            // is what calls RefreshWavelengthOptions after later selection changes, and because it
            // is attached after this assignment, the initial selection does not run it.
            rowState.wavelengthBox.ItemsSource = new List<string> { selectedWavelength };
            rowState.wavelengthBox.SelectedItem = selectedWavelength;
            rowState.wavelengthBox.SelectionChanged += delegate
            {
                // suppressRowEvents stops bulk updates from starting a rebuild for each change.
                // Every handler below checks it before calling DynamicValidationChanged.
                if (!suppressRowEvents)
                {
                    // knownActiveRows is read before the options and layout are refreshed, so
                    // RefreshColumnHighlights can compare the old active-row count with the new one.
                    int previousActiveRows = knownActiveRows;
                    RefreshWavelengthOptions();
                    UpdateChannelLayout();
                    RefreshColumnHighlights(previousActiveRows);
                    session.DynamicValidationChanged();
                }
            };
            // A combine change only requests revalidation. Unlike a wavelength change, it does not
            // refresh the options, layout or column highlights.
            combineBox.SelectionChanged += delegate
            {
                if (!suppressRowEvents)
                {
                    session.DynamicValidationChanged();
                }
            };
            // The name handler lives on rowState, unlike the inline validation-only handlers
            // around it.
            rowState.nameBox.TextChanged += rowState.onNameTextChanged;
            // Edits to the area boxes, as with the stepper boxes below, only request revalidation,
            // and only when row events are not suppressed.
            minAreaBox.TextChanged += delegate
            {
                if (!suppressRowEvents)
                {
                    session.DynamicValidationChanged();
                }
            };
            maxAreaBox.TextChanged += delegate
            {
                if (!suppressRowEvents)
                {
                    session.DynamicValidationChanged();
                }
            };
            // Arrow clicks go to rowState's step handlers. Text typed straight into the value box
            // reaches validation through the TextChanged handler below.
            spotMinAboveUp.Click += rowState.onSpotMinAboveUp;
            spotMinAboveDown.Click += rowState.onSpotMinAboveDown;
            rowState.spotMinAboveValue.TextChanged += delegate
            {
                if (!suppressRowEvents)
                {
                    session.DynamicValidationChanged();
                }
            };
            maxGrowUp.Click += rowState.onSpotMaxGrowUp;
            maxGrowDown.Click += rowState.onSpotMaxGrowDown;
            rowState.maxGrowValue.TextChanged += delegate
            {
                if (!suppressRowEvents)
                {
                    session.DynamicValidationChanged();
                }
            };
            // The threshold sync flag is cleared before the slider, text and toggle handlers that
            // share it are attached. The slider listens to PropertyChanged, which is raised for
            // any property of the control.
            rowState.syncingThreshold = false;
            rowState.thresholdRange.PropertyChanged += rowState.onThresholdRangeChanged;
            rowState.thresholdBox.TextChanged += rowState.onThresholdTextChanged;
            rowState.thresholdButton.Click += rowState.onThresholdFormatToggle;
            // Both background sliders, when the local one exists, share onBackgroundRangeChanged
            // and this single flag, so a change to either radius is handled in one place.
            rowState.syncingBackground = false;
            rowState.backgroundSlider.PropertyChanged += rowState.onBackgroundRangeChanged;
            if (rowState.localBackgroundSlider != null)
            {
                rowState.localBackgroundSlider.PropertyChanged += rowState.onBackgroundRangeChanged;
            }

            rowState.backgroundBox.TextChanged += rowState.onBackgroundTextChanged;
            // The broad and local buttons share one toggle handler, matching the tooltip that
            // clicking either value edits the combined local+broad text.
            rowState.backgroundButton.Click += rowState.onBackgroundFormatToggle;
            if (rowState.localBackgroundButton != null)
            {
                rowState.localBackgroundButton.Click += rowState.onBackgroundFormatToggle;
            }

            // The labels are synced after all handlers are attached, the same way later edits sync
            // them.
            rowState.syncThresholdButtonText();
            rowState.syncBackgroundButtonTexts();
            // Remove is wired last, once the row, its record in rows and all its other handlers
            // are in place.
            removeButton.Click += rowState.onRemoveClick;
        }
    }
}
