/*
 * Builds one editable entry row as a three-column grid whose text boxes two-way bind to Name, Well
 * and RelativeRepresentationText on the row's inherited data context, so edits write back to the
 * bound item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FiveCore;

namespace FiveAvalonia;

public partial class FiveLayoutsWindow : Window
{
    private static Control BuildEntryRow()
    {
        // The name column takes all leftover width, the other two stay fixed at 80 and 82 pixels,
        // and the 5-pixel bottom margin spaces stacked rows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(82, GridUnitType.Pixel))
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 5)
        };

        grid.Children.Add(CreateEntryBox(0, "Name",
            "Entry or reagent name to place into destination wells."));
        grid.Children.Add(CreateEntryBox(1, "Well",
            "Source well for this entry, such as A1."));
        grid.Children.Add(CreateEntryBox(2, "RelativeRepresentationText",
            "Relative representation or weight used when distributing this entry."));

        return grid;
    }

    private static TextBox CreateEntryBox(int column, string path, string tip)
    {
        var box = new TextBox
        {
            FontSize = 12,
            Padding = new Thickness(5, 3, 5, 3)
        };
        Grid.SetColumn(box, column);
        // Paths resolve by name at runtime, so a renamed property leaves the box empty instead of
        // failing to compile.
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(box, tip);
        return box;
    }
}
