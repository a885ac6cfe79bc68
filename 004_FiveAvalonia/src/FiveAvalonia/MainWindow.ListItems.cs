/*
 * Builds list-item controls in code: a title-and-description block bound to Title and Description
 * on its data context, and a recent-folder row whose label and remove button both bind to the item
 * itself. A helper returns a callback that makes one PlateRow the list's only selection.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Selection is deferred until the returned action runs. Clearing SelectedItems and adding
        /// the row leaves exactly one item selected in multi-select lists; SelectedItem is the
        /// fallback when that collection is null.
        /// </summary>
        private static Action SelectOnlyRow(ListBox listBox, PlateRow row)
        {
            return () =>
            {
                var selected = listBox.SelectedItems;
                if (selected != null)
                {
                    selected.Clear();
                    selected.Add(row);
                    return;
                }
                listBox.SelectedItem = row;
            };
        }

        private Control BuildInfoItem()
        {
            var panel = new StackPanel { Spacing = 2 };

            var title = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = this.FindResource("BrandTextBrush") as IBrush
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var description = new TextBlock
            {
                FontSize = 11,
                Foreground = this.FindResource("BrandTextMutedBrush") as IBrush,
                TextWrapping = TextWrapping.Wrap
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            panel.Children.Add(description);

            return panel;
        }

        private Control BuildRecentSourceItem()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                MinWidth = 340
            };

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // An empty binding path shows the data context itself, so the item's own text (a
            // folder entry) becomes the label.
            label.Bind(TextBlock.TextProperty, new Binding());
            grid.Children.Add(label);

            var remove = new Button
            {
                Content = "×",
                Focusable = false,
                Padding = new Thickness(7, 1, 7, 1),
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 13
            };
            Grid.SetColumn(remove, 1);
            // Tag holds the row's item so the shared click handler can tell which folder to
            // remove.
            remove.Bind(Control.TagProperty, new Binding());
            remove.Click += RemoveRecentSourceFolder_Click;
            remove.Classes.Add("ghost");
            ToolTip.SetTip(remove, "Remove this folder from the recent list");
            grid.Children.Add(remove);

            return grid;
        }
    }
}
