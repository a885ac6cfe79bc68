/*
 * Builds the segmentation-channel editor for a dialog session and returns it as one vertical
 * panel. The panel holds a title, a column header grid, one row of editors and a mask-adjustment
 * section. The threshold, background-subtraction and adaptive background-subtraction editors each
 * pair a slider with a hidden raw text box, and each pair keeps its two controls in step through
 * local handlers. Each pair has its own sync flag so that programmatic writes do not echo back
 * through those handlers. The method registers read and write delegates in the shared readers and
 * writers dictionaries. It also stores a threshold-reload delegate in
 * refreshSegmentationThresholdEditors, so other code can later push saved threshold values into
 * the editors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FiveAvalonia.Controls;

namespace FiveAvalonia.Services
{
    public sealed partial class AvaloniaDialogService : IDialogService
    {
        private sealed partial class DialogSession
        {
            /// <summary>
            /// Creates every control, connects the control pairs, and registers the field readers
            /// and writers before it returns the panel. fieldLabel is the dictionary key for the
            /// name box's reader and writer, and fieldValue is the name box's starting text. In
            /// this method the threshold and main background editors get no starting value from
            /// saved fields. They are filled only when the delegate stored in
            /// refreshSegmentationThresholdEditors is invoked.
            /// </summary>
            internal Control BuildSegmentationChannelRow(string fieldLabel, string fieldValue)
            {
                // The collar box is created with its saved value, or "6" when there is none. At
                // build time its text also seeds the default of the Collar adjustment editor. It
                // is exposed through two reader and writer keys near the end of the method.
                var segCollarBox = new TextBox
                {
                    Text = GetFieldValue("Seg Collar Pixels", "6"),
                    Width = 46,
                    MinWidth = 0,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    Padding = new Thickness(5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The extension picker's items and selection are set further down, after the
                // option list has been built and any saved extension has been merged into it.
                var extensionBox = new ComboBox
                {
                    MinWidth = 84,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                IReadOnlyList<string> extensionOptionsProvided;
                // When choices supplies an "Extension" list, blank entries are dropped and
                // duplicates are removed without regard to case, keeping the first spelling seen.
                // For example, ["PNG", "png", " ", "tiff"] becomes ["PNG", "tiff"]. Without that
                // list, the three built-in options are used. Both branches produce a mutable List,
                // which later calls to Insert rely on.
                var extensionOptions = choices != null && choices.TryGetValue("Extension", out extensionOptionsProvided)
                    ? extensionOptionsProvided
                        .Where(option => !string.IsNullOrWhiteSpace(option))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                    : new List<string> { "jpeg", "tiff", "png" };
                // A saved extension that is not among the options is placed at the front so it can
                // still be selected. For example, a saved "bmp" with the built-in options gives
                // ["bmp", "jpeg", "tiff", "png"]. A blank saved value is never inserted.
                var extensionValue = GetFieldValue("Extension", "jpeg");
                if (!string.IsNullOrWhiteSpace(extensionValue) &&
                    !extensionOptions.Contains(extensionValue, StringComparer.OrdinalIgnoreCase))
                {
                    extensionOptions.Insert(0, extensionValue);
                }
                extensionBox.ItemsSource = extensionOptions;
                // Matching ignores case, so a saved "JPEG" selects the "jpeg" entry. If nothing
                // matches, as with a blank saved value, the first option is selected. If the list
                // is empty, the selection is null.
                extensionBox.SelectedItem = extensionOptions.FirstOrDefault(option =>
                    option.Equals(extensionValue, StringComparison.OrdinalIgnoreCase)) ?? extensionOptions.FirstOrDefault();
                // The name box is the only control in the row that stretches horizontally. Its
                // text is seeded from fieldValue through ApplySegmentationChannelValue.
                var nameBox = new TextBox
                {
                    MinWidth = 60,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    Padding = new Thickness(5, 2),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // This is a two-handle slider covering 0..100 in steps of 1. Both LowerValue and
                // UpperValue feed the threshold text through SlidersToSegmentationThreshold.
                var threshSlider = new RangeSlider
                {
                    Minimum = 0,
                    Maximum = 100,
                    TickFrequency = 1,
                    IsSnapToTickEnabled = true,
                    Width = 132,
                    Height = 22,
                    MinHeight = 22,
                    MaxHeight = 22,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // This is a single-handle slider, so only UpperValue carries the radius. It covers
                // positions 0..6, which BackgroundRadiusToSlider and SliderToBackgroundRadius
                // convert to and from a radius.
                var bsSlider = new RangeSlider
                {
                    SingleHandle = true,
                    Minimum = 0,
                    Maximum = 6,
                    TickFrequency = 1,
                    IsSnapToTickEnabled = true,
                    LowerValue = 0,
                    Width = 132,
                    Height = 22,
                    MinHeight = 22,
                    MaxHeight = 22,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The raw threshold box starts hidden, so the slider is what shows first. The
                // watermark shows the range form that the raw text takes.
                var threshRawBox = new TextBox
                {
                    Width = 132,
                    Height = 24,
                    MinHeight = 24,
                    FontSize = 12,
                    Padding = new Thickness(5, 1),
                    Watermark = "85..120",
                    VerticalAlignment = VerticalAlignment.Center,
                    IsVisible = false
                };
                var bsRawBox = new TextBox
                {
                    Width = 132,
                    Height = 24,
                    MinHeight = 24,
                    FontSize = 12,
                    Padding = new Thickness(5, 1),
                    Watermark = "0",
                    VerticalAlignment = VerticalAlignment.Center,
                    IsVisible = false
                };
                // This button, like the other two toggle buttons, gets no Content when it is
                // created. Its label is assigned only inside its Click handler.
                var threshButton = new Button
                {
                    MinHeight = 22,
                    FontSize = 10.5,
                    Padding = new Thickness(5, 1),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var bsButton = new Button
                {
                    MinHeight = 22,
                    FontSize = 10.5,
                    Padding = new Thickness(5, 1),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var minBox = new TextBox
                {
                    Width = 58,
                    MinWidth = 0,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    Padding = new Thickness(5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var maxBox = new TextBox
                {
                    Width = 58,
                    MinWidth = 0,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    Padding = new Thickness(5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var cropWidthBox = new TextBox
                {
                    Text = GetFieldValue("Crop Width", "96"),
                    Width = 46,
                    MinWidth = 0,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    Padding = new Thickness(5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // When no crop height is saved, the height falls back to the saved crop width, and
                // then to "96". For example, a saved width of "128" with no height gives "128".
                var cropHeightBox = new TextBox
                {
                    Text = GetFieldValue("Crop Height", GetFieldValue("Crop Width", "96")),
                    Width = 46,
                    MinWidth = 0,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    Padding = new Thickness(5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The ratio is kept as text here, and its reader returns whatever is typed,
                // unparsed.
                var maxRatioBox = new TextBox
                {
                    Text = GetFieldValue("Max Height/Width Ratio", "0.25"),
                    Width = 52,
                    MinWidth = 0,
                    Height = 25,
                    MinHeight = 25,
                    FontSize = 12,
                    Padding = new Thickness(5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The check state comes from IsYesFieldValue applied to the saved text, with an
                // empty string passed when nothing is saved.
                var multiLevelBox = new CheckBox
                {
                    Content = "Multi-Level",
                    IsChecked = IsYesFieldValue(GetFieldValue("Adaptive Otsu Multi-Level(y)", "")),
                    FontSize = 12,
                    Foreground = Brushes.WhiteSmoke,
                    MinHeight = 22,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Uses the same 0..6 single-handle setup as bsSlider and the same radius
                // conversions, but it has its own raw box and sync flag.
                var adaptiveBsSlider = new RangeSlider
                {
                    SingleHandle = true,
                    Minimum = 0,
                    Maximum = 6,
                    TickFrequency = 1,
                    IsSnapToTickEnabled = true,
                    LowerValue = 0,
                    Width = 132,
                    Height = 22,
                    MinHeight = 22,
                    MaxHeight = 22,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var adaptiveBsRawBox = new TextBox
                {
                    Width = 132,
                    Height = 24,
                    MinHeight = 24,
                    FontSize = 12,
                    Padding = new Thickness(5, 1),
                    Watermark = "0",
                    VerticalAlignment = VerticalAlignment.Center,
                    IsVisible = false
                };
                var adaptiveBsButton = new Button
                {
                    MinHeight = 22,
                    FontSize = 10.5,
                    Padding = new Thickness(5, 1),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Seeds the name box, turning a null value into an empty string.
                void ApplySegmentationChannelValue(string value)
                {
                    nameBox.Text = value ?? "";
                }

                ApplySegmentationChannelValue(fieldValue);

                // These flags are captured by the local functions and handlers below. While one is
                // true, that pair's PropertyChanged and TextChanged handlers do nothing, which
                // stops a programmatic write on one control from syncing straight back into the
                // other.
                var syncingThreshold = false;
                var syncingBackground = false;
                var syncingAdaptiveBackground = false;

                // Writes the slider's two handle values into the raw box as threshold text. The
                // finally block clears the flag even if formatting throws, so later user edits are
                // still synced.
                void SyncThresholdFromSlider()
                {
                    syncingThreshold = true;
                    try
                    {
                        threshRawBox.Text = SlidersToSegmentationThreshold(threshSlider.LowerValue, threshSlider.UpperValue);
                    }
                    finally
                    {
                        syncingThreshold = false;
                    }
                }

                // Text that does not parse leaves the slider where it is. Parsed text is written
                // to both handles, and then the raw box is rewritten from the values the slider
                // now holds. That rewrite happens under the flag, so it does not re-enter this
                // function from TextChanged.
                void SyncThresholdSlider()
                {
                    if (!TryParseSegmentationThreshold(threshRawBox.Text, out var lower, out var upper)) return;
                    syncingThreshold = true;
                    try
                    {
                        threshSlider.LowerValue = lower;
                        threshSlider.UpperValue = upper;
                        threshRawBox.Text = SlidersToSegmentationThreshold(threshSlider.LowerValue, threshSlider.UpperValue);
                    }
                    finally
                    {
                        syncingThreshold = false;
                    }
                }

                // A change to either handle regenerates the threshold text. Other property
                // changes, and changes made while the flag is set, are ignored.
                threshSlider.PropertyChanged += (_, e) =>
                {
                    if (!syncingThreshold && e.Property == RangeSlider.LowerValueProperty)
                        SyncThresholdFromSlider();

                    if (!syncingThreshold && e.Property == RangeSlider.UpperValueProperty)
                        SyncThresholdFromSlider();
                };
                threshRawBox.TextChanged += (_, _) =>
                {
                    if (!syncingThreshold) SyncThresholdSlider();
                };

                // The mode follows the slider's current visibility, and exactly one of the two
                // editors is shown after each click. The button label names the mode the next
                // click switches to. Focus moves to the raw box when it appears.
                threshButton.Click += (_, _) =>
                {
                    var useSlider = !threshSlider.IsVisible;
                    threshSlider.IsVisible = useSlider;
                    threshRawBox.IsVisible = !useSlider;
                    threshButton.Content = useSlider ? "Raw" : "Slider";
                    if (!useSlider) threshRawBox.Focus();
                };

                // The background slider is single-handle, so only UpperValue is converted back to
                // a radius string.
                void SyncBackgroundFromSlider()
                {
                    syncingBackground = true;
                    try
                    {
                        bsRawBox.Text = SliderToBackgroundRadius(bsSlider.UpperValue);
                    }
                    finally
                    {
                        syncingBackground = false;
                    }
                }

                // Parsed radius text moves the slider to the matching position and is then
                // rewritten as the slider's own radius. Text that does not parse is left as typed,
                // and the slider stays where it is.
                void SyncBackgroundSlider()
                {
                    if (!TryParseBackgroundRadius(bsRawBox.Text, out var radius)) return;
                    syncingBackground = true;
                    try
                    {
                        bsSlider.UpperValue = BackgroundRadiusToSlider(radius);
                        bsRawBox.Text = SliderToBackgroundRadius(bsSlider.UpperValue);
                    }
                    finally
                    {
                        syncingBackground = false;
                    }
                }

                // Only UpperValue changes are synced, because LowerValue stays at 0 on this
                // single-handle slider.
                bsSlider.PropertyChanged += (_, e) =>
                {
                    if (!syncingBackground && e.Property == RangeSlider.UpperValueProperty)
                        SyncBackgroundFromSlider();
                };
                bsRawBox.TextChanged += (_, _) =>
                {
                    if (!syncingBackground) SyncBackgroundSlider();
                };
                // Toggles between the background slider and the raw radius box in the same way as
                // the threshold toggle.
                bsButton.Click += (_, _) =>
                {
                    var useSlider = !bsSlider.IsVisible;
                    bsSlider.IsVisible = useSlider;
                    bsRawBox.IsVisible = !useSlider;
                    bsButton.Content = useSlider ? "Raw" : "Slider";
                    if (!useSlider) bsRawBox.Focus();
                };

                void SyncAdaptiveBackgroundFromSlider()
                {
                    syncingAdaptiveBackground = true;
                    try
                    {
                        adaptiveBsRawBox.Text = SliderToBackgroundRadius(adaptiveBsSlider.UpperValue);
                    }
                    finally
                    {
                        syncingAdaptiveBackground = false;
                    }
                }

                // Unlike the main background pair, the text written back here is the parsed radius
                // itself, formatted with the invariant culture, and not the slider's preset. A
                // radius beyond the slider's range therefore keeps its exact value in the raw box
                // while the slider moves to its converted position.
                void SyncAdaptiveBackgroundSlider()
                {
                    if (!TryParseBackgroundRadius(adaptiveBsRawBox.Text, out var radius)) return;
                    syncingAdaptiveBackground = true;
                    try
                    {
                        adaptiveBsSlider.UpperValue = BackgroundRadiusToSlider(radius);
                        adaptiveBsRawBox.Text = radius.ToString(CultureInfo.InvariantCulture);
                    }
                    finally
                    {
                        syncingAdaptiveBackground = false;
                    }
                }

                // Loads a saved adaptive radius under the flag, so loading does not trigger the
                // text-to-slider sync. The raw box keeps the exact radius, even one outside the
                // slider's presets. A value that does not parse puts the slider back to 0 but
                // keeps the original text in the raw box, so the saved entry is still visible.
                void ApplyAdaptiveBackgroundValue(string value)
                {
                    syncingAdaptiveBackground = true;
                    try
                    {
                        if (TryParseBackgroundRadius(value, out var radius))
                        {
                            adaptiveBsSlider.UpperValue = BackgroundRadiusToSlider(radius);
                            adaptiveBsRawBox.Text = radius.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            adaptiveBsSlider.UpperValue = 0;
                            adaptiveBsRawBox.Text = value;
                        }
                    }
                    finally
                    {
                        syncingAdaptiveBackground = false;
                    }
                }

                // The saved adaptive radius is loaded, with "0" as the default, before the
                // adaptive handlers below are attached.
                ApplyAdaptiveBackgroundValue(
                    GetFieldValue("Adaptive Otsu Background Subtraction (px)", "0"));
                adaptiveBsSlider.PropertyChanged += (_, e) =>
                {
                    if (!syncingAdaptiveBackground && e.Property == RangeSlider.UpperValueProperty)
                        SyncAdaptiveBackgroundFromSlider();
                };
                // The writer registered further down sets only this box's text, and this handler
                // then carries a parseable value across to the slider.
                adaptiveBsRawBox.TextChanged += (_, _) =>
                {
                    if (!syncingAdaptiveBackground) SyncAdaptiveBackgroundSlider();
                };
                adaptiveBsButton.Click += (_, _) =>
                {
                    var useSlider = !adaptiveBsSlider.IsVisible;
                    adaptiveBsSlider.IsVisible = useSlider;
                    adaptiveBsRawBox.IsVisible = !useSlider;
                    adaptiveBsButton.Content = useSlider ? "Raw" : "Slider";
                    if (!useSlider) adaptiveBsRawBox.Focus();
                };

                // These edits notify DynamicValidationChanged. The threshold and background
                // editors are not connected to it here.
                multiLevelBox.IsCheckedChanged += (_, _) => DynamicValidationChanged();
                nameBox.TextChanged += (_, _) => DynamicValidationChanged();
                minBox.TextChanged += (_, _) => DynamicValidationChanged();
                maxBox.TextChanged += (_, _) => DynamicValidationChanged();
                cropWidthBox.TextChanged += (_, _) => DynamicValidationChanged();
                cropHeightBox.TextChanged += (_, _) => DynamicValidationChanged();
                maxRatioBox.TextChanged += (_, _) => DynamicValidationChanged();
                segCollarBox.TextChanged += (_, _) => DynamicValidationChanged();
                extensionBox.SelectionChanged += (_, _) => DynamicValidationChanged();

                // Each cell stacks slider, raw box and toggle button. Only one of the first two is
                // visible at a time.
                var threshCell = new StackPanel { Spacing = 1 };
                threshCell.Children.Add(threshSlider);
                threshCell.Children.Add(threshRawBox);
                threshCell.Children.Add(threshButton);

                var bsCell = new StackPanel { Spacing = 1 };
                bsCell.Children.Add(bsSlider);
                bsCell.Children.Add(bsRawBox);
                bsCell.Children.Add(bsButton);

                // The header grid and the row grid use the same nine column widths and the same
                // spacing, so each header lines up over its editor. A change to one definition
                // string has to be matched in the other.
                var headerGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("84,150,150,62,62,48,48,56,84"),
                    ColumnSpacing = 8,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                AddColumnHeader(headerGrid, "Name", 0);
                AddColumnHeader(headerGrid, "Thresh", 1);
                AddColumnHeader(headerGrid, "BS", 2);
                AddColumnHeader(headerGrid, "Min Area\n(px)", 3);
                AddColumnHeader(headerGrid, "Max Area\n(px)", 4);
                AddColumnHeader(headerGrid, "Crop W", 5);
                AddColumnHeader(headerGrid, "Crop H", 6);
                AddColumnHeader(headerGrid, "Max H/W", 7);
                AddColumnHeader(headerGrid, "Extension", 8);

                // Column order here matches the header labels above: name, threshold, background
                // subtraction, min and max area, crop width and height, ratio, and extension.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("84,150,150,62,62,48,48,56,84"),
                    ColumnSpacing = 8
                };
                Grid.SetColumn(nameBox, 0);
                Grid.SetColumn(threshCell, 1);
                Grid.SetColumn(bsCell, 2);
                Grid.SetColumn(minBox, 3);
                Grid.SetColumn(maxBox, 4);
                Grid.SetColumn(cropWidthBox, 5);
                Grid.SetColumn(cropHeightBox, 6);
                Grid.SetColumn(maxRatioBox, 7);
                Grid.SetColumn(extensionBox, 8);
                grid.Children.Add(nameBox);
                grid.Children.Add(threshCell);
                grid.Children.Add(bsCell);
                grid.Children.Add(minBox);
                grid.Children.Add(maxBox);
                grid.Children.Add(cropWidthBox);
                grid.Children.Add(cropHeightBox);
                grid.Children.Add(maxRatioBox);
                grid.Children.Add(extensionBox);

                // The adaptive multi-level cell goes in column 1, the same column as the threshold
                // cell. It carries a Name and starts hidden. Nothing in this method changes its
                // visibility.
                var adaptiveLevelCell = new StackPanel
                {
                    Name = "AdaptiveLevels",
                    Spacing = 1,
                    IsVisible = false,
                    VerticalAlignment = VerticalAlignment.Center
                };
                adaptiveLevelCell.Children.Add(multiLevelBox);
                Grid.SetColumn(adaptiveLevelCell, 1);
                grid.Children.Add(adaptiveLevelCell);

                // The adaptive background cell shares column 2 with bsCell. It carries a Name and
                // starts hidden, so by default only the standard background editor shows in that
                // column.
                var adaptiveBsCell = new StackPanel
                {
                    Name = "AdaptiveBackground",
                    Spacing = 1,
                    IsVisible = false
                };
                adaptiveBsCell.Children.Add(adaptiveBsSlider);
                adaptiveBsCell.Children.Add(adaptiveBsRawBox);
                adaptiveBsCell.Children.Add(adaptiveBsButton);
                Grid.SetColumn(adaptiveBsCell, 2);
                grid.Children.Add(adaptiveBsCell);

                // Reloads all three editor pairs from a dictionary of field values, each under its
                // own flag so that no handler fires during the reload. When the threshold text
                // does not parse, the slider opens to its full range, 0 to Maximum (100), and both
                // background sliders go to 0. In each of these cases the raw box keeps the
                // original text so the saved entry stays visible. Parsed main threshold and
                // background values are rewritten from the slider, while the adaptive radius is
                // kept exact.
                void ApplySegmentationChannelThresholds(IReadOnlyDictionary<string, string> values)
                {
                    var thresholdValue = FieldValuesReader(values, "Threshold");
                    syncingThreshold = true;
                    try
                    {
                        if (TryParseSegmentationThreshold(thresholdValue, out var lower, out var upper))
                        {
                            threshSlider.LowerValue = lower;
                            threshSlider.UpperValue = upper;
                            threshRawBox.Text = SlidersToSegmentationThreshold(threshSlider.LowerValue, threshSlider.UpperValue);
                        }
                        else
                        {
                            threshSlider.LowerValue = 0;
                            threshSlider.UpperValue = threshSlider.Maximum;
                            threshRawBox.Text = thresholdValue;
                        }
                    }
                    finally
                    {
                        syncingThreshold = false;
                    }

                    var backgroundValue = FieldValuesReader(values, "Background subtraction");
                    syncingBackground = true;
                    try
                    {
                        if (TryParseBackgroundRadius(backgroundValue, out var radius))
                        {
                            bsSlider.UpperValue = BackgroundRadiusToSlider(radius);
                            bsRawBox.Text = SliderToBackgroundRadius(bsSlider.UpperValue);
                        }
                        else
                        {
                            bsSlider.UpperValue = 0;
                            bsRawBox.Text = backgroundValue;
                        }
                    }
                    finally
                    {
                        syncingBackground = false;
                    }

                    var adaptiveValue = FieldValuesReader(values, "Adaptive Otsu Background Subtraction (px)");
                    syncingAdaptiveBackground = true;
                    try
                    {
                        if (TryParseBackgroundRadius(adaptiveValue, out var adaptiveRadius))
                        {
                            adaptiveBsSlider.UpperValue = BackgroundRadiusToSlider(adaptiveRadius);
                            adaptiveBsRawBox.Text = adaptiveRadius.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            adaptiveBsSlider.UpperValue = 0;
                            adaptiveBsRawBox.Text = adaptiveValue;
                        }
                    }
                    finally
                    {
                        syncingAdaptiveBackground = false;
                    }
                }
                // Assigning this delegate replaces whatever was stored before, so it always refers
                // to the editors of the most recently built row.
                refreshSegmentationThresholdEditors = ApplySegmentationChannelThresholds;

                // Puts the parts of the editor in order inside a single panel: the wavelength
                // title, headers, the editor row, the adjustments title, adjustment headers, and
                // then the Nucleus and Collar editors.
                var list = new StackPanel { Spacing = 2 };
                list.Children.Add(new TextBlock
                {
                    Text = "Segmentation Wavelength",
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.WhiteSmoke,
                    Margin = new Thickness(0, 4, 0, 2)
                });
                list.Children.Add(headerGrid);
                list.Children.Add(grid);
                list.Children.Add(new TextBlock
                {
                    Text = "Mask adjustments",
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.WhiteSmoke,
                    Margin = new Thickness(0, 8, 0, 2)
                });
                // Four headers for the adjustment rows that BuildAdjustmentEditor adds below.
                var adjustmentHeaderGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("84,110,80,100"),
                    ColumnSpacing = 8
                };
                AddColumnHeader(adjustmentHeaderGrid, "Region", 0);
                AddColumnHeader(adjustmentHeaderGrid, "Operation", 1);
                AddColumnHeader(adjustmentHeaderGrid, "Amount", 2);
                AddColumnHeader(adjustmentHeaderGrid, "Units", 3);
                list.Children.Add(adjustmentHeaderGrid);
                // The Collar default is read from segCollarBox once, at this point. Editing the
                // collar box later does not change the default already passed in. The ?? "6"
                // covers a null Text.
                list.Children.Add(BuildAdjustmentEditor("Nucleus", "Seg_Nucleus_Offset", "Seg_Nucleus_Units", "0"));
                list.Children.Add(BuildAdjustmentEditor("Collar", "Seg_Collar_Offset", "Seg_Collar_Units", segCollarBox.Text ?? "6"));

                // The literal tooltips describe controls that have no field tooltip. The others
                // come from GetFieldToolTip, looked up by field name.
                ApplyFieldToolTip(nameBox, "Name for the segmented object region (default Nuclei). Becomes the output column prefix, e.g. NUCLEI / SOMA.");
                ApplyFieldToolTip(threshSlider, "Sensitivity threshold range for the segmented wavelength. Left handle is the minimum accepted value; right handle caps bright pixels (drag fully right for Max Off).");
                ApplyFieldToolTip(threshRawBox, "Exact raw threshold range for the segmented wavelength. Use 85 or 85..120.");
                ApplyFieldToolTip(threshButton, "Click to switch between the sensitivity/max slider and exact raw threshold values.");
                ApplyFieldToolTip(bsSlider, "Background-subtraction radius for the segmented wavelength. Leftmost is Off.");
                ApplyFieldToolTip(bsRawBox, "Exact background-subtraction radius for the segmented wavelength. Use 0 or blank for Off.");
                ApplyFieldToolTip(bsButton, "Click to switch between the background-subtraction slider and exact radius value.");
                ApplyFieldToolTip(multiLevelBox, GetFieldToolTip("Adaptive Otsu Multi-Level(y)", fieldToolTips));
                ApplyFieldToolTip(adaptiveBsSlider, GetFieldToolTip("Adaptive Otsu Background Subtraction (px)", fieldToolTips));
                ApplyFieldToolTip(adaptiveBsRawBox, GetFieldToolTip("Adaptive Otsu Background Subtraction (px)", fieldToolTips));
                ApplyFieldToolTip(adaptiveBsButton, "Click to switch between the background-subtraction slider and an exact radius, which can be larger than the slider's range.");
                ApplyFieldToolTip(minBox, "Minimum object area in segmentation-grid pixels (at the selected bin factor).");
                ApplyFieldToolTip(maxBox, "Maximum object area in segmentation-grid pixels (at the selected bin factor).");
                ApplyFieldToolTip(cropWidthBox, GetFieldToolTip("Crop Width", null));
                ApplyFieldToolTip(cropHeightBox, GetFieldToolTip("Crop Height", null));
                ApplyFieldToolTip(maxRatioBox, GetFieldToolTip("Max Height/Width Ratio", null));
                ApplyFieldToolTip(segCollarBox, GetFieldToolTip("Seg Collar Pixels", null));
                ApplyFieldToolTip(extensionBox, GetFieldToolTip("Extension", null));

                // The name box is registered under the caller's fieldLabel rather than a fixed
                // key. Writing null stores an empty string.
                readers[fieldLabel] = () => nameBox.Text ?? "";
                writers[fieldLabel] = value => nameBox.Text = value ?? "";
                // The reader reports "true" or "false", and the writer accepts any text that
                // IsYesFieldValue understands. An unchecked or indeterminate box reads as "false".
                readers["Adaptive Otsu Multi-Level(y)"] = () =>
                    multiLevelBox.IsChecked == true ? "true" : "false";
                writers["Adaptive Otsu Multi-Level(y)"] = value =>
                    multiLevelBox.IsChecked = IsYesFieldValue(value);
                // The adaptive radius is read back from the raw text box, which holds the exact
                // radius; text that does not parse falls back to the slider position.
                readers["Adaptive Otsu Background Subtraction (px)"] = () =>
                    TryParseBackgroundRadius(adaptiveBsRawBox.Text, out var radius)
                        ? radius.ToString(CultureInfo.InvariantCulture)
                        : SliderToBackgroundRadius(adaptiveBsSlider.UpperValue);
                // Sets only the raw text. If the flag is clear, the TextChanged handler then moves
                // the slider when the text parses.
                writers["Adaptive Otsu Background Subtraction (px)"] = value =>
                    adaptiveBsRawBox.Text = value ?? "";
                readers["Crop Width"] = () => cropWidthBox.Text ?? "";
                writers["Crop Width"] = value => cropWidthBox.Text = value ?? "";
                readers["Crop Height"] = () => cropHeightBox.Text ?? "";
                writers["Crop Height"] = value => cropHeightBox.Text = value ?? "";
                // The selected item is preferred, and the ComboBox Text is used only when no
                // string item is selected.
                readers["Extension"] = () => extensionBox.SelectedItem as string ?? extensionBox.Text ?? "";
                // A null value becomes "jpeg". An unknown extension is inserted at the front of
                // the same list that was built above. Because a List raises no change
                // notifications, ItemsSource is cleared and then reassigned so the picker shows
                // the new entry before it is selected.
                writers["Extension"] = value =>
                {
                    var extension = value ?? "jpeg";
                    if (!string.IsNullOrWhiteSpace(extension) &&
                        !extensionOptions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                    {
                        extensionOptions.Insert(0, extension);
                        extensionBox.ItemsSource = null;
                        extensionBox.ItemsSource = extensionOptions;
                    }
                    extensionBox.SelectedItem = extensionOptions.FirstOrDefault(option =>
                        option.Equals(extension, StringComparison.OrdinalIgnoreCase)) ?? extensionOptions.FirstOrDefault();
                };
                readers["Seg Collar Pixels"] = () => segCollarBox.Text ?? "";
                writers["Seg Collar Pixels"] = value => segCollarBox.Text = value ?? "";
                // The underscore spelling reuses the same delegates, so both keys read and write
                // the one collar box.
                readers["Seg_Collar_Pixels"] = readers["Seg Collar Pixels"];
                writers["Seg_Collar_Pixels"] = writers["Seg Collar Pixels"];
                readers["Max Height/Width Ratio"] = () => maxRatioBox.Text ?? "";
                writers["Max Height/Width Ratio"] = value => maxRatioBox.Text = value ?? "";

                // The caller is responsible for placing the returned panel. The registered readers
                // and writers keep references to these controls, so field values are read from and
                // written to the controls in this panel.
                return list;
            }
        }
    }
}
