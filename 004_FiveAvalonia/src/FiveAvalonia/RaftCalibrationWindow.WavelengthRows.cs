/*
 * Builds one row of wavelength-editing controls in code, with every control bound by property-name
 * strings to the DataContext that the row inherits. BuildWavelengthRow lays out nine fixed-width
 * columns: a short label, a title, brightness steppers or exact entry, a colour picker or hex
 * editor, three role check boxes, a threshold range and a background-subtraction radius. Local
 * helper functions build the repeated pieces. User actions go to handlers declared elsewhere in
 * this partial class, and several of those handlers are shared by controls that carry distinct Tag
 * strings. Some columns stack alternative controls in one Panel, and visibility bindings decide
 * which of them shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using FiveAvalonia.Controls;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia;

public partial class RaftCalibrationWindow : Window
{
    /// <summary>
    /// Each call returns a new Grid with its own controls, and nothing is cached. The bindings have
    /// no Source, so they resolve against whatever DataContext the row gets once it is placed.
    /// </summary>
    private Grid BuildWavelengthRow()
    {
        // The column widths add up to 21+49+58+70+20+20+20+86+56 = 400 pixels, plus eight 1-pixel
        // gaps, giving 408. Children below use column indices 0 to 8, so adding or removing a
        // width shifts every later SetColumn call.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("21,49,58,70,20,20,20,86,56"),
            ColumnSpacing = 1,
            Margin = new Thickness(-2, 0, 0, 2)
        };
        // IsEnabled is inherited, so a false RowControlsEnabled disables every child, and the
        // inner IsEnabled bindings can only disable further.
        row.Bind(InputElement.IsEnabledProperty, new Binding("RowControlsEnabled"));

        // A RepeatButton keeps raising Click while it is held: the first repeat comes after 350
        // ms, then one every 55 ms, which is about 18 steps per second. The Tag joins the prefix
        // and direction, for example "black-up".
        RepeatButton CreateStepButton(string content, string tag, string tipPath)
        {
            var button = new RepeatButton
            {
                Content = content,
                Tag = tag,
                Delay = 350,
                Interval = 55
            };
            button.Classes.Add("bw");
            button.Click += BrightnessStep_Click;
            button.PointerPressed += BrightnessStep_PointerPressed;
            // The tooltip is bound to a path, so its text comes from the bound model and can
            // change while the row is shown.
            button.Bind(ToolTip.TipProperty, new Binding(tipPath));
            return button;
        }

        // Shows a bound label as its content; clicks go to BrightnessValue_Click, and no Tag is
        // set.
        Button CreateValueButton(string contentPath, string tipPath)
        {
            var button = new Button();
            button.Classes.Add("bwvalue");
            button.Bind(ContentControl.ContentProperty, new Binding(contentPath));
            button.Click += BrightnessValue_Click;
            button.Bind(ToolTip.TipProperty, new Binding(tipPath));
            return button;
        }

        // The parameters are consumed in order as up-button tip, value content, value tip and
        // down-button tip, so the argument order at each call decides which label becomes content
        // and which becomes a tooltip.
        StackPanel CreateStepColumn(string prefix, string upTipPath, string valuePath, string valueTipPath, string downTipPath)
        {
            var column = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            column.Children.Add(CreateStepButton("▲", prefix + "-up", upTipPath));
            column.Children.Add(CreateValueButton(valuePath, valueTipPath));
            column.Children.Add(CreateStepButton("▼", prefix + "-down", downTipPath));
            return column;
        }

        // The 20×20 size fits the 20-pixel columns 4 to 6. The scale(0.94) render transform
        // shrinks the drawing about its centre without changing layout size.
        CheckBox CreateRoleCheckBox(int columnIndex, string checkedPath, string tip)
        {
            var checkBox = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                MinWidth = 0,
                Width = 20,
                Height = 20,
                Margin = new Thickness(0),
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RenderTransform = TransformOperations.Parse("scale(0.94)")
            };
            Grid.SetColumn(checkBox, columnIndex);
            // TwoWay, so ticking the box writes straight back to the bound flag.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(checkBox, tip);
            return checkBox;
        }

        // A read-only badge showing the selected colour's title on that colour's brush. It is used
        // twice, once over the combo box and once over the hex box, each time with its own
        // visibility path.
        Border CreateColorDisplay(string visiblePath, bool hitTestVisible)
        {
            var display = new Border
            {
                BorderBrush = (IBrush?)this.FindResource("BrandBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                MinHeight = 22,
                Height = 22,
                Padding = new Thickness(3, 1, 3, 1),
                Margin = new Thickness(0, 1, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            // With hit testing off, pointer input passes through to the control beneath in the
            // same Panel, here the combo box added before it. The second badge keeps hit testing
            // and takes the input itself while visible.
            if (!hitTestVisible)
            {
                display.IsHitTestVisible = false;
            }
            display.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            // This shares the SelectedWavelengthColor* properties with the combo box, so the badge
            // and the picker always show the same colour.
            display.Bind(Border.BackgroundProperty, new Binding("SelectedWavelengthColorBrush"));

            var title = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("SelectedWavelengthColorTitle"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("SelectedWavelengthColorForeground"));
            display.Child = title;
            return display;
        }

        TextBlock CreateSliderLabel(string textPath, string tipPath)
        {
            var label = new TextBlock
            {
                FontSize = 9.25,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (IBrush?)this.FindResource("BrandTextBrush")
            };
            // Row 1 of the two-row slider grid, so the label sits under the slider in row 0.
            Grid.SetRow(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding(textPath));
            label.Bind(ToolTip.TipProperty, new Binding(tipPath));
            return label;
        }

        TextBox CreateDeferredTextBox(string textPath, string tag, string visiblePath, string tip)
        {
            var box = new TextBox
            {
                Tag = tag,
                FontSize = 10,
                Padding = new Thickness(3, 1, 3, 1),
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // OneWay means typing never writes back through the binding; edits reach the model
            // only through the TextChanged and LostFocus handlers attached below.
            box.Bind(TextBox.TextProperty, new Binding(textPath) { Mode = BindingMode.OneWay });
            box.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            box.TextChanged += DeferredTextBox_TextChanged;
            box.LostFocus += DeferredTextBox_LostFocus;
            ToolTip.SetTip(box, tip);
            return box;
        }

        // Has no SetColumn call, so it takes column 0. Its horizontal padding is zero to fit the
        // 21-pixel width.
        var shortNameBox = new TextBox
        {
            FontSize = 10,
            Padding = new Thickness(0, 1, 0, 1),
            MinWidth = 0,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        shortNameBox.Bind(TextBox.TextProperty, new Binding("WavelengthWhiteLabel") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(shortNameBox, "Short wavelength abbreviation. Saved by Save WV.");
        row.Children.Add(shortNameBox);

        var titleBox = new TextBox
        {
            FontSize = 10,
            Padding = new Thickness(3, 1, 3, 1),
            MinWidth = 0
        };
        Grid.SetColumn(titleBox, 1);
        titleBox.Bind(TextBox.TextProperty, new Binding("WavelengthColorTitle") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(titleBox, "Display name for this wavelength. Saved by Save WV.");
        row.Children.Add(titleBox);

        // Enabled only while WavelengthWhite is true, the same flag the first check box toggles.
        // Unticking that box therefore locks the brightness controls too.
        var brightnessPanel = new Panel { Margin = new Thickness(-3, 0, 0, 0) };
        Grid.SetColumn(brightnessPanel, 2);
        brightnessPanel.Bind(InputElement.IsEnabledProperty, new Binding("WavelengthWhite"));

        var stepGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The "!" prefix negates the flag. The steppers show when BrightnessTextEntryVisible is
        // false and the text box shows when it is true, so one flag keeps exactly one of them
        // visible.
        stepGrid.Bind(Visual.IsVisibleProperty, new Binding("!BrightnessTextEntryVisible"));
        // The black column stays in column 0 by default, and its buttons carry the tags "black-up"
        // and "black-down".
        stepGrid.Children.Add(CreateStepColumn("black",
            "BlackWhiteRawMaxHoverLabel", "BlackWhiteRawMaxLabel", "BlackWhiteRawMinHoverLabel", "BlackWhiteRawMinLabel"));
        var whiteColumn = CreateStepColumn("white",
            "WhiteBlackRawMaxHoverLabel", "WhiteBlackRawMaxLabel", "WhiteBlackRawMinHoverLabel", "WhiteBlackRawMinLabel");
        // The white column goes to column 1, with the tags "white-up" and "white-down".
        Grid.SetColumn(whiteColumn, 1);
        stepGrid.Children.Add(whiteColumn);
        brightnessPanel.Children.Add(stepGrid);

        var brightnessBox = new TextBox
        {
            Tag = "BrightnessEdit",
            FontSize = 10,
            Padding = new Thickness(3, 1, 3, 1),
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        brightnessBox.Bind(TextBox.TextProperty, new Binding("WhiteBlackRangeLabel") { Mode = BindingMode.OneWay });
        brightnessBox.Bind(Visual.IsVisibleProperty, new Binding("BrightnessTextEntryVisible"));
        // This is the only text box in the row with a KeyDown handler, on top of the deferred-edit
        // handlers shared with the other boxes.
        brightnessBox.KeyDown += BrightnessTextBox_KeyDown;
        brightnessBox.TextChanged += DeferredTextBox_TextChanged;
        brightnessBox.LostFocus += DeferredTextBox_LostFocus;
        ToolTip.SetTip(brightnessBox, "Exact White/Black entry, for example 1.25/9000. Valid edits apply after a 1.25 second pause or when you leave the box.");
        brightnessPanel.Children.Add(brightnessBox);
        row.Children.Add(brightnessPanel);

        // Holds four overlapping children, in this order: combo box, badge, hex box, badge. Each
        // has its own visibility binding, and later children draw on top.
        var colorPanel = new Panel();
        Grid.SetColumn(colorPanel, 3);

        // The template ignores its arguments and builds a fresh item for each entry. The bindings
        // inside it resolve against the WavelengthColorChoice item as DataContext.
        var colorCombo = new ComboBox
        {
            FontSize = 11,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 24,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<WavelengthColorChoice>((_, _) => BuildWavelengthColorChoiceItem())
        };
        colorCombo.Classes.Add("colorcombo");
        colorCombo.Bind(Visual.IsVisibleProperty, new Binding("WavelengthColorComboVisible"));
        colorCombo.Bind(InputElement.IsEnabledProperty, new Binding("ColorControlsEnabled"));
        colorCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColorChoices"));
        colorCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedWavelengthColor") { Mode = BindingMode.TwoWay });
        // Background and foreground follow the selected colour, so the closed combo box shows the
        // chosen colour.
        colorCombo.Bind(TemplatedControl.BackgroundProperty, new Binding("SelectedWavelengthColorBrush"));
        colorCombo.Bind(TemplatedControl.ForegroundProperty, new Binding("SelectedWavelengthColorForeground"));
        ToolTip.SetTip(colorCombo, "Display color for this wavelength. Use the Color header to switch to raw hex editing.");
        colorPanel.Children.Add(colorCombo);

        colorPanel.Children.Add(CreateColorDisplay("WavelengthColorDisplayVisible", false));

        // Looked up once and shared by the three hex-box brush bindings.
        var hexBrushConverter = (IValueConverter?)this.FindResource("HexColorEditorBrushConverter");
        // Binds to the box's own Text through RelativeSource Self, so the colours follow the typed
        // text at once, before a deferred edit reaches the model. A null parameter is used for the
        // background and "Foreground" for the text and caret.
        Binding CreateHexBrushBinding(string? parameter) => new Binding("Text")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.Self),
            Converter = hexBrushConverter,
            ConverterParameter = parameter
        };

        var hexBox = new TextBox
        {
            Tag = "ColorHexEdit",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(3, 1, 3, 1),
            MinWidth = 0
        };
        hexBox.Bind(Visual.IsVisibleProperty, new Binding("ColorHexEditorVisible"));
        hexBox.Classes.Add("colorHexEditor");
        hexBox.Bind(InputElement.IsEnabledProperty, new Binding("ColorControlsEnabled"));
        // OneWay from SelectedWavelengthColorHex, so raw text reaches the model only through the
        // deferred handlers.
        hexBox.Bind(TextBox.TextProperty, new Binding("SelectedWavelengthColorHex") { Mode = BindingMode.OneWay });
        hexBox.Bind(TemplatedControl.BackgroundProperty, CreateHexBrushBinding(null));
        hexBox.Bind(TemplatedControl.ForegroundProperty, CreateHexBrushBinding("Foreground"));
        hexBox.Bind(TextBox.CaretBrushProperty, CreateHexBrushBinding("Foreground"));
        hexBox.TextChanged += DeferredTextBox_TextChanged;
        hexBox.LostFocus += DeferredTextBox_LostFocus;
        ToolTip.SetTip(hexBox, "Raw RGB hex color for this wavelength, for example FF0000. Text and caret automatically contrast with the selected color; valid edits apply after a 1.25 second pause or when you leave the box.");
        colorPanel.Children.Add(hexBox);

        colorPanel.Children.Add(CreateColorDisplay("ColorHexDisplayVisible", true));
        row.Children.Add(colorPanel);

        // Columns 4, 5 and 6 hold the preview, Seg and DI roles, each a two-way flag.
        row.Children.Add(CreateRoleCheckBox(4, "WavelengthWhite", "Show this wavelength in the preview image."));
        row.Children.Add(CreateRoleCheckBox(5, "WavelengthSeg", "Use this wavelength as the Seg channel for segmentation/object detection."));
        row.Children.Add(CreateRoleCheckBox(6, "WavelengthDI", "Use this wavelength for Degeneration Index analysis."));

        // Only the right border edge is drawn, as a divider before column 8. The background panel
        // binds the same three RawOptimization properties, so the two columns show, enable and
        // fade together.
        var thresholdColumn = new Border
        {
            BorderBrush = (IBrush?)this.FindResource("BrandBorderBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(0, 0, 3, 0),
            Margin = new Thickness(0, 0, 2, 0)
        };
        Grid.SetColumn(thresholdColumn, 7);
        thresholdColumn.Bind(Visual.IsVisibleProperty, new Binding("RawOptimizationControlsVisible"));
        thresholdColumn.Bind(InputElement.IsEnabledProperty, new Binding("RawOptimizationControlsEnabled"));
        thresholdColumn.Bind(Visual.OpacityProperty, new Binding("RawOptimizationControlsOpacity"));

        var thresholdPanel = new Panel();
        var thresholdSliderGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        // Unlike brightness, the slider and the text box here use separate visibility paths,
        // ThresholdSliderVisible and ThresholdInputVisible, rather than one negated flag.
        thresholdSliderGrid.Bind(Visual.IsVisibleProperty, new Binding("ThresholdSliderVisible"));

        // Snapping to a tick frequency of 1 means the handles only land on whole numbers from 0 to
        // 100; a drag to 67.4 settles at 67.
        var thresholdSlider = new RangeSlider
        {
            Minimum = 0,
            Maximum = 100,
            TickFrequency = 1,
            IsSnapToTickEnabled = true
        };
        // Both ends are bound TwoWay, so moving either handle updates ThresholdLower or
        // ThresholdUpper directly.
        thresholdSlider.Bind(RangeSlider.LowerValueProperty, new Binding("ThresholdLower") { Mode = BindingMode.TwoWay });
        thresholdSlider.Bind(RangeSlider.UpperValueProperty, new Binding("ThresholdUpper") { Mode = BindingMode.TwoWay });
        thresholdSlider.Bind(ToolTip.TipProperty, new Binding("ThresholdTooltip"));
        thresholdSliderGrid.Children.Add(thresholdSlider);
        thresholdSliderGrid.Children.Add(CreateSliderLabel("ThresholdLabel", "ThresholdTooltip"));
        thresholdPanel.Children.Add(thresholdSliderGrid);

        var thresholdBox = CreateDeferredTextBox("ThresholdInput", "ThresholdEdit", "ThresholdInputVisible",
            "Raw foreground threshold range for Seg/DI on this wavelength. Decimals are supported; use 67.2 or 85..120. Double-click to preview this row.");
        // DoubleTapped is attached only to the threshold box.
        thresholdBox.DoubleTapped += ThresholdBox_DoubleTapped;
        thresholdPanel.Children.Add(thresholdBox);
        thresholdColumn.Child = thresholdPanel;
        row.Children.Add(thresholdColumn);

        var backgroundPanel = new Panel { Margin = new Thickness(2, 0, 0, 0) };
        Grid.SetColumn(backgroundPanel, 8);
        backgroundPanel.Bind(Visual.IsVisibleProperty, new Binding("RawOptimizationControlsVisible"));
        backgroundPanel.Bind(InputElement.IsEnabledProperty, new Binding("RawOptimizationControlsEnabled"));
        backgroundPanel.Bind(Visual.OpacityProperty, new Binding("RawOptimizationControlsOpacity"));

        var backgroundSliderGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        backgroundSliderGrid.Bind(Visual.IsVisibleProperty, new Binding("BackgroundSubtractionSliderVisible"));

        // With a single handle, only UpperValue is bound, and it serves as the radius. Snapping
        // gives seven positions, 0 through 6.
        var backgroundSlider = new RangeSlider
        {
            SingleHandle = true,
            Minimum = 0,
            Maximum = 6,
            TickFrequency = 1,
            IsSnapToTickEnabled = true
        };
        backgroundSlider.Bind(RangeSlider.UpperValueProperty, new Binding("BackgroundSubtractionRadius") { Mode = BindingMode.TwoWay });
        backgroundSlider.Bind(ToolTip.TipProperty, new Binding("BackgroundSubtractionTooltip"));
        backgroundSliderGrid.Children.Add(backgroundSlider);
        backgroundSliderGrid.Children.Add(CreateSliderLabel("BackgroundSubtractionLabel", "BackgroundSubtractionTooltip"));
        backgroundPanel.Children.Add(backgroundSliderGrid);

        // This deferred box has no handlers beyond the shared TextChanged and LostFocus pair.
        backgroundPanel.Children.Add(CreateDeferredTextBox("BackgroundSubtractionInput", "BackgroundSubtractionEdit", "BackgroundSubtractionInputVisible",
            "Raw background-subtraction radius. Use 0 or blank to disable it."));
        row.Children.Add(backgroundPanel);

        return row;
    }

    /// <summary>One colour choice in the wavelength colour list: its name on its swatch.</summary>
    private static Control BuildWavelengthColorChoiceItem()
    {
        // These bindings resolve against the WavelengthColorChoice item, reading its Name,
        // TextBrush and Swatch. The method is static and uses no window resources, so each item
        // looks the same wherever the list is shown.
        var name = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
        var swatch = new Border { Padding = new Thickness(4, 1, 4, 1), CornerRadius = new CornerRadius(2), Child = name };
        swatch.Bind(Border.BackgroundProperty, new Binding("Swatch"));
        return swatch;
    }
}
