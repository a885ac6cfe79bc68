/*
 * Builds the whole window in code: a three-column grid with a scrolling settings form, a preview
 * area of bound images above a read-only status log, and an editable entry list. Every input,
 * button, image and list is wired by binding path to the DataContext the window inherits, so the
 * view model holds the values and the commands rather than the controls. Small static helpers
 * create each kind of bound control and set its grid row and column, which lets BuildLayout build
 * and nest them in single expressions. ResourceBrush resolves theme brushes once, at the moment
 * each control is built.
 */
namespace FiveAvalonia;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using FiveAvalonia.ViewModels;

public partial class FiveLayoutsWindow : Window
{
    /// <summary>
    /// Assembles the full control tree bottom-up and assigns it to Content only as the last step,
    /// after all three columns have been added to the root grid.
    /// </summary>
    private void BuildLayout()
    {
        // rowBrush and columnBrush colour the labels passed to LabeledField. They are immutable,
        // so one instance can be shared by many TextBlocks.
        var mutedBrush = ResourceBrush("BrandTextMutedBrush");
        var rowBrush = new ImmutableSolidColorBrush(0xFFFF6C6Cu);
        var columnBrush = new ImmutableSolidColorBrush(0xFF49D06Fu);

        Width = 1220;
        Height = 760;
        MinWidth = 1040;
        MinHeight = 660;
        // The title follows the Title property of the window's DataContext and stays empty until a
        // DataContext providing it is present.
        this.Bind(TitleProperty, new Binding("Title"));
        Background = ResourceBrush("BrandBackgroundBrush");
        // A window-level style that applies only while a Border carries the entryListSelected
        // class. The entry list border toggles that class from IsEntryListSelected further down,
        // and that toggle is how the selection highlight appears.
        Styles.Add(new Style(x => x.OfType<Border>().Class("entryListSelected"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF5AA0FFu)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x265AA0FFu)),
            },
        });

        // The outer columns are fixed and the middle preview column takes the rest. At the default
        // width of 1220, removing 24 of margin, 24 of column spacing, 390 and 360 leaves about 422
        // for the preview. At the 1040 minimum it shrinks to about 242.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("390,*,360"),
            ColumnSpacing = 12,
            Margin = new Thickness(12),
        };

        // Settings column
        var settings = new StackPanel { Spacing = 10 };
        settings.Children.Add(SectionTitle("FIV LAYOUTS"));

        // The name field takes the star column and the two numeric fields get 82 each. Row 1 holds
        // the export folder picker spanning all three columns.
        var experimentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,82,82"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 5,
        };
        experimentGrid.Children.Add(LabeledField("Exp Name", mutedBrush, "ExpName",
            "Experiment name used in generated layout and export filenames.", 0, 0));
        experimentGrid.Children.Add(LabeledField("Plate Start", mutedBrush, "PlateStartText",
            "First destination plate number to generate.", 0, 1));
        experimentGrid.Children.Add(LabeledField("Count", mutedBrush, "PlateCountText",
            "Number of destination plates to fill/export.", 0, 2));

        // Place sets only the row and column, so the span is applied separately to the same
        // instance it returns.
        var exportPanel = Place(new StackPanel { Spacing = 2 }, 1, 0);
        Grid.SetColumnSpan(exportPanel, 3);
        exportPanel.Children.Add(new TextBlock { Text = "Export Folder", FontSize = 11, Foreground = mutedBrush });
        // The path box fills the star column and the Browse button sizes to its content in the
        // Auto column beside it.
        var exportRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        exportRow.Children.Add(Place(BoundTextBox("ExportFolder",
            "Folder where arrangement files, form-field JSON, and mix-plan JSON are written."), 0, 0));
        exportRow.Children.Add(Place(CommandButton("ghost", "Browse", "PickExportFolderCommand",
            new Thickness(9, 4), "Choose the Five Layouts export folder."), 0, 1));
        exportPanel.Children.Add(exportRow);
        experimentGrid.Children.Add(exportPanel);
        settings.Children.Add(experimentGrid);

        // Splits the settings width evenly between the destination range fields and the source
        // plate fields.
        var platesGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };

        var destinationPanel = Place(new StackPanel { Spacing = 5 }, 0, 0);
        var destinationTitle = SectionTitle("Destination");
        destinationTitle.FontSize = 11;
        destinationPanel.Children.Add(destinationTitle);
        // Rows 0 and 1 hold the four range fields, row 2 holds two preset buttons side by side,
        // and row 3 holds one preset spanning both columns.
        var destinationGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 6,
            RowSpacing = 5,
        };
        destinationGrid.Children.Add(LabeledField("First Row", rowBrush, "RowFirstText",
            "First destination row included in the layout, such as A.", 0, 0));
        destinationGrid.Children.Add(LabeledField("First Column", columnBrush, "ColFirstText",
            "First destination column included in the layout, such as 1.", 0, 1));
        destinationGrid.Children.Add(LabeledField("Last Row", rowBrush, "RowLastText",
            "Last destination row included in the layout.", 1, 0));
        destinationGrid.Children.Add(LabeledField("Last Column", columnBrush, "ColLastText",
            "Last destination column included in the layout.", 1, 1));
        // The presets write nothing to the text boxes directly. The range fields show whatever the
        // bound RowFirstText, ColFirstText, RowLastText and ColLastText hold after the command
        // runs.
        destinationGrid.Children.Add(Place(CommandButton("ghost", "96 Mote", "Set96MoteCommand",
            new Thickness(6, 4), "Use the standard 96-well mote destination range."), 2, 0));
        destinationGrid.Children.Add(Place(CommandButton("ghost", "96 Full", "Set96FullCommand",
            new Thickness(6, 4), "Use the full 96-well destination range."), 2, 1));
        var fullButton = Place(CommandButton("ghost", "384 Full", "Set384FullCommand",
            new Thickness(6, 4), "Use the full 384-well destination range."), 3, 0);
        Grid.SetColumnSpan(fullButton, 2);
        destinationGrid.Children.Add(fullButton);
        destinationPanel.Children.Add(destinationGrid);
        platesGrid.Children.Add(destinationPanel);

        // Sits in column 1 of platesGrid, beside the destination panel in column 0.
        var sourcePanel = Place(new StackPanel { Spacing = 5 }, 0, 1);
        var sourceTitle = SectionTitle("Source Plate");
        sourceTitle.FontSize = 11;
        sourcePanel.Children.Add(sourceTitle);
        // Preset buttons fill rows 0 and 1, the physical dimensions row 2 and the virtual
        // dimensions row 3.
        var sourceGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 6,
            RowSpacing = 5,
        };
        sourceGrid.Children.Add(Place(CommandButton("ghost", "12 Well", "Set12WellSourceCommand",
            new Thickness(6, 4), "Set the source plate dimensions for a 12-well plate."), 0, 0));
        sourceGrid.Children.Add(Place(CommandButton("ghost", "24 Well", "Set24WellSourceCommand",
            new Thickness(6, 4), "Set the source plate dimensions for a 24-well plate."), 0, 1));
        sourceGrid.Children.Add(Place(CommandButton("ghost", "48 Well", "Set48WellSourceCommand",
            new Thickness(6, 4), "Set the source plate dimensions for a 48-well plate."), 1, 0));
        sourceGrid.Children.Add(Place(CommandButton("ghost", "96 Well", "Set96WellSourceCommand",
            new Thickness(6, 4), "Set the source plate dimensions for a 96-well plate."), 1, 1));
        sourceGrid.Children.Add(LabeledField("Physical Rows", rowBrush, "SourcePlateActualRowsText",
            "Physical row count on the source plate.", 2, 0));
        sourceGrid.Children.Add(LabeledField("Physical Cols", rowBrush, "SourcePlateActualColsText",
            "Physical column count on the source plate.", 2, 1));
        sourceGrid.Children.Add(LabeledField("Virtual Rows", columnBrush, "SourcePlateMappedRowsText",
            "Virtual row count used when mapping source wells into the destination layout.", 3, 0));
        sourceGrid.Children.Add(LabeledField("Virtual Cols", columnBrush, "SourcePlateMappedColsText",
            "Virtual column count used when mapping source wells into the destination layout.", 3, 1));
        sourcePanel.Children.Add(sourceGrid);
        platesGrid.Children.Add(sourcePanel);
        settings.Children.Add(platesGrid);

        // A three-by-four grid whose twelve cells are each filled once. The two ordering radios
        // and Rand Empty share row 0, and rows 1 to 3 hold three numeric fields each.
        var optionsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 5,
        };
        // Both radios join the same fixed group, so checking one unchecks the other. Both two-way
        // bindings, IsRandomize and IsOrdered, then receive the change.
        optionsGrid.Children.Add(Place(BoundRadioButton("Randomize", "IsRandomize",
            "Randomly assign source entries into available destination wells."), 0, 0));
        optionsGrid.Children.Add(Place(BoundRadioButton("Ordered", "IsOrdered",
            "Assign source entries in order instead of shuffling."), 0, 1));
        optionsGrid.Children.Add(LabeledField("Rand Empty", mutedBrush, "RandomEmptyText",
            "Number of destination wells to intentionally leave empty when randomizing.", 0, 2));
        optionsGrid.Children.Add(LabeledField("Tips", mutedBrush, "ActiveTipsText",
            "Number of active liquid-handler tips used for the transfer plan.", 1, 0));
        optionsGrid.Children.Add(LabeledField("Wells/Aspirate", mutedBrush, "WellsPerAspirateText",
            "How many wells one aspiration should dispense into before the next aspiration.", 1, 1));
        optionsGrid.Children.Add(LabeledField("F Factor", mutedBrush, "FFactorText",
            "Volume planning factor used when calculating source draw and reserve volume.", 1, 2));
        optionsGrid.Children.Add(LabeledField("Dispense Vol", mutedBrush, "DispenseVolumeText",
            "Base dispense volume per destination well, in uL.", 2, 0));
        optionsGrid.Children.Add(LabeledField("+/- Rand uL", mutedBrush, "DispenseVolRandText",
            "Maximum random volume offset around the base dispense volume, in uL.", 2, 1));
        optionsGrid.Children.Add(LabeledField("Min Src uL", mutedBrush, "MinSourceVolumeText",
            "Minimum source-well volume to leave available after planning, in uL.", 2, 2));
        optionsGrid.Children.Add(LabeledField("Ab Reps", mutedBrush, "AbPlateRepsText",
            "Number of antibody-plate replicate placements to generate.", 3, 0));
        optionsGrid.Children.Add(LabeledField("Ab Start Col", mutedBrush, "AbPlateStartColText",
            "First antibody-plate source column used for antibody layout generation.", 3, 1));
        optionsGrid.Children.Add(LabeledField("Cells per Well", mutedBrush, "CellsPerWellText",
            "Expected cell count per destination well for layout planning.", 3, 2));
        settings.Children.Add(optionsGrid);

        // The WrapPanel lets the four checkboxes flow onto extra lines when the settings column
        // cannot fit them on one. A right margin of 12 spaces them, and the last one has none.
        var flags = new WrapPanel();
        flags.Children.Add(BoundCheckBox("Ab Plate", "AbPlateUse",
            "Enable antibody-plate layout rules using the Ab fields above.", new Thickness(0, 0, 12, 0)));
        flags.Children.Add(BoundCheckBox("Vol Rand Balance", "BalancedRandomVolumes",
            "Shuffle an even volume list instead of drawing independent random volumes.", new Thickness(0, 0, 12, 0)));
        flags.Children.Add(BoundCheckBox("Auto Mixes", "AutoMixes",
            "Recognize Mix## rows and export a first-pass mix plan.", new Thickness(0, 0, 12, 0)));
        flags.Children.Add(BoundCheckBox("Top/Bottom Balance", "BalanceTopBottom",
            "Balance each replicate set across the upper and lower destination halves.", new Thickness(0)));
        settings.Children.Add(flags);

        var actions = new StackPanel { Spacing = 6 };
        var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 8 };
        actionGrid.Children.Add(Place(CommandButton("primary", "Fill Plates", "FillPlatesCommand",
            new Thickness(10, 7), "Generate the plate arrangement preview from the current fields."), 0, 0));
        actionGrid.Children.Add(Place(CommandButton("ghost", "Import Fields", "ImportFieldsCommand",
            new Thickness(10, 7), "Load saved Five Layouts form fields from JSON."), 0, 1));
        actionGrid.Children.Add(Place(CommandButton("ghost", "Export Fields", "ExportFormFieldsCommand",
            new Thickness(10, 7), "Save the current Five Layouts form fields as JSON."), 0, 2));
        actions.Children.Add(actionGrid);
        // The star weights give Export Arrangement 1.45 of 2.45 parts, about 59 percent of the
        // width, against about 41 percent for the mix plan button.
        var exportGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("1.45*,*"), ColumnSpacing = 8 };
        exportGrid.Children.Add(Place(CommandButton("ghost", "Export Arrangement", "ExportArrangementCommand",
            new Thickness(10, 7), "Write the generated plate arrangement files to the export folder."), 0, 0));
        exportGrid.Children.Add(Place(CommandButton("ghost", "MixPlan JSON", "ExportMixPlanJsonCommand",
            new Thickness(10, 7), "Export the first-pass mix plan JSON for automated mixing workflows."), 0, 1));
        actions.Children.Add(exportGrid);
        settings.Children.Add(actions);

        // Wrapping the card in a ScrollViewer lets the form scroll vertically once it is taller
        // than the window, while its width stays fixed by the 390 column.
        var settingsCard = new Border { Padding = new Thickness(12), Child = settings };
        settingsCard.Classes.Add("card");
        var settingsScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = settingsCard,
        };
        Grid.SetColumn(settingsScroll, 0);
        root.Children.Add(settingsScroll);

        // Preview column
        var previewGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 10 };
        Grid.SetColumn(previewGrid, 1);

        // Both top images are capped at 165 high, share the width equally and scale uniformly
        // within their cells.
        var topImages = Place(new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 }, 0, 0);
        topImages.Children.Add(Place(ImagePanel("Plate1Image", 165), 0, 0));
        topImages.Children.Add(Place(ImagePanel("Plate2Image", 165), 0, 1));
        previewGrid.Children.Add(topImages);

        // The legend sits in a fixed 220 column so the main plate preview gets the rest of the
        // width. Neither image passes a height, so both size to the star row.
        var bottomImages = Place(new Grid { ColumnDefinitions = new ColumnDefinitions("*,220"), ColumnSpacing = 10 }, 1, 0);
        bottomImages.Children.Add(Place(ImagePanel("Plate3Image"), 0, 0));
        bottomImages.Children.Add(Place(ImagePanel("LegendImage"), 0, 1));
        previewGrid.Children.Add(bottomImages);

        // The log is read-only but still a TextBox, so its text can be selected. AcceptsReturn
        // with wrapping shows multi-line status text as written, and the font list is tried in
        // order until one is available.
        var statusBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas,Menlo,monospace"),
            FontSize = 12,
            Height = 190,
            Background = ResourceBrush("BrandSurfaceAltBrush"),
            Foreground = ResourceBrush("BrandTextBrush"),
        };
        // The box follows StatusText as the view model changes it.
        statusBox.Bind(TextBox.TextProperty, new Binding("StatusText"));
        previewGrid.Children.Add(Place(statusBox, 2, 0));
        root.Children.Add(previewGrid);

        // Entry list column
        var entryDock = new DockPanel { LastChildFill = true };

        // The title takes the star column and the three buttons size to their content in the Auto
        // columns.
        var entryHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(entryHeader, Dock.Top);
        entryHeader.Children.Add(Place(SectionTitle("DEST"), 0, 0));
        // The margin is set after Place because the helper only sets the grid position. The
        // padding passed to CommandButton controls the button's inner space, while this right
        // margin of 6 sets the gap to the next button.
        var copyButton = Place(CommandButton("ghost", "Copy Names", "CopyNamesCommand", new Thickness(10, 3),
            "Copy the whole list to the clipboard as Name/Well/Relative, ready to paste into Excel. Pasting it back restores every field exactly."), 0, 1);
        copyButton.Margin = new Thickness(0, 0, 6, 0);
        entryHeader.Children.Add(copyButton);
        var pasteButton = Place(CommandButton("ghost", "Paste Names", "PasteNamesCommand", new Thickness(10, 3),
            "Replace the list with names copied from Excel or a text list. Accepts a column, a row, or a table; wells are filled in row-major order (A1, A2, ... then B1)."), 0, 2);
        pasteButton.Margin = new Thickness(0, 0, 6, 0);
        entryHeader.Children.Add(pasteButton);
        entryHeader.Children.Add(Place(CommandButton("ghost", "Add", "AddEntryCommand", new Thickness(10, 3),
            "Add a destination/source entry row."), 0, 3));
        entryDock.Children.Add(entryHeader);

        // The column header docks at the top and the scroll viewer, added last, fills the rest.
        // The headings therefore stay in place while the entries scroll.
        var listDock = new DockPanel { LastChildFill = true };
        // Name gets the star column, Well 80 and Relative 82, with 8 between them.
        var columnHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80,82"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 4),
        };
        DockPanel.SetDock(columnHeader, Dock.Top);
        columnHeader.Children.Add(Place(new TextBlock { Text = "Name", FontSize = 11, Foreground = mutedBrush }, 0, 0));
        columnHeader.Children.Add(Place(new TextBlock { Text = "Well", FontSize = 11, Foreground = mutedBrush }, 0, 1));
        columnHeader.Children.Add(Place(new TextBlock { Text = "Relative", FontSize = 11, Foreground = mutedBrush }, 0, 2));
        listDock.Children.Add(columnHeader);

        // The template ignores both the item and the parent it is given and calls BuildEntryRow
        // for each entry the ItemsControl realizes. Each row gets its FiveLayoutEntryViewModel as
        // DataContext through the item container.
        var entries = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FiveLayoutEntryViewModel>((_, _) => BuildEntryRow()),
        };
        // Rows are created and removed as the bound Entries collection changes, with no code here
        // tracking them.
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        listDock.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = entries,
        });

        var listBorder = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 3),
            Child = listDock,
        };
        // The entryListSelected class is added while IsEntryListSelected is true and removed when
        // it is false, which switches the window-level style on and off for this border.
        listBorder.BindClass("entryListSelected", new Binding("IsEntryListSelected"), null!);
        entryDock.Children.Add(listBorder);

        // The card fills column 2, the fixed 360 column of the root grid.
        var entryCard = new Border { Padding = new Thickness(12), Child = entryDock };
        entryCard.Classes.Add("card");
        Grid.SetColumn(entryCard, 2);
        root.Children.Add(entryCard);

        Content = root;
    }

    /// <summary>
    /// FindResource searches this window's resource chain upward. Anything that is not an IBrush,
    /// including a missing key, yields null, which is then assigned as-is. The lookup happens once
    /// per call, so later changes to the resource are not followed.
    /// </summary>
    private IBrush? ResourceBrush(string key) => this.FindResource(key) as IBrush;

    /// <summary>
    /// Sets the Grid attached row and column and returns the same instance typed as T, so a control
    /// can be created, positioned and added in one expression. The values only matter when the
    /// parent is a Grid.
    /// </summary>
    private static T Place<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// The look comes from the section-title class and the margin is cleared explicitly. Callers
    /// may still change the returned block, as the destination and source titles do with their font
    /// size.
    /// </summary>
    private static TextBlock SectionTitle(string text)
    {
        var title = new TextBlock { Text = text, Margin = new Thickness(0) };
        title.Classes.Add("section-title");
        return title;
    }

    /// <summary>
    /// The text is bound two-way to the path so edits flow back to the view model. Every numeric
    /// setting in this form is bound as text through this helper, so parsing happens wherever those
    /// properties are defined.
    /// </summary>
    private static TextBox BoundTextBox(string path, string tip)
    {
        var box = new TextBox { FontSize = 12 };
        box.Bind(TextBox.TextProperty, new Binding(path, BindingMode.TwoWay));
        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>
    /// Stacks a small coloured label above a bound text box and positions the pair in the caller's
    /// grid by row and column.
    /// </summary>
    private static StackPanel LabeledField(string label, IBrush? labelBrush, string path, string tip, int row, int column)
    {
        var panel = Place(new StackPanel { Spacing = 2 }, row, column);
        panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = labelBrush });
        panel.Children.Add(BoundTextBox(path, tip));
        return panel;
    }

    /// <summary>
    /// styleClass selects the button look, such as ghost or primary. The command is bound by path
    /// against the DataContext, so the view model decides when the button runs.
    /// </summary>
    private static Button CommandButton(string styleClass, string content, string commandPath, Thickness padding, string tip)
    {
        var button = new Button { Content = content, Padding = padding };
        button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The group name is fixed, so every radio made here is mutually exclusive with every other
    /// radio made here.
    /// </summary>
    private static RadioButton BoundRadioButton(string content, string path, string tip)
    {
        var radio = new RadioButton { Content = content, GroupName = "Order", FontSize = 12 };
        radio.Bind(ToggleButton.IsCheckedProperty, new Binding(path, BindingMode.TwoWay));
        ToolTip.SetTip(radio, tip);
        return radio;
    }

    /// <summary>
    /// Follows the same pattern as the other helpers: two-way bound check state, a tooltip, and a
    /// margin chosen by the caller for spacing inside the wrap panel.
    /// </summary>
    private static CheckBox BoundCheckBox(string content, string path, string tip, Thickness margin)
    {
        var check = new CheckBox { Content = content, Margin = margin, FontSize = 12 };
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(path, BindingMode.TwoWay));
        ToolTip.SetTip(check, tip);
        return check;
    }

    /// <summary>
    /// A NaN height means no explicit height, so the image takes the height its grid cell allows.
    /// Uniform stretch keeps the bound image's aspect ratio inside that space, and the frame
    /// brushes are resolved each time a panel is built.
    /// </summary>
    private Border ImagePanel(string sourcePath, double height = double.NaN)
    {
        var image = new Image { Stretch = Stretch.Uniform, Height = height };
        image.Bind(Image.SourceProperty, new Binding(sourcePath));
        return new Border
        {
            BorderBrush = ResourceBrush("BrandBorderBrush"),
            BorderThickness = new Thickness(1),
            Background = ResourceBrush("BrandSurfaceBrush"),
            Padding = new Thickness(4),
            Child = image,
        };
    }
}
