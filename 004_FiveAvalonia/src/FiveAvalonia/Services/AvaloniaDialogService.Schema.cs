/*
 * Builds and shows a modal grid editor for schema rows, one grid row per item under a header row,
 * and returns an edited copy when the user saves. Each item row gets a swatch, a name, a label
 * box, a colour picker and a count. The colour picker is either a dropdown over the given choices
 * or a free hex box. The editors are kept in lists that line up with the input rows, so the save
 * handler can read them back by index. A TaskCompletionSource joins the Save, Cancel and
 * window-close paths into one result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FiveAvalonia.Services;

/// <summary>
/// Avalonia implementation of IDialogService.
/// </summary>
public sealed partial class AvaloniaDialogService : IDialogService
{
    /// <summary>
    /// Shows a modal editor for the given rows and returns a copy of them with edited
    /// labels and colours, or null when cancelled, closed or not shown. Rows whose label is
    /// reserved keep their values.
    /// </summary>
    public async Task<IReadOnlyList<SchemaRow>?> ShowSchemaAsync(
        string title,
        IReadOnlyList<SchemaRow> rows,
        IReadOnlyList<SchemaColorChoice>? colorChoices = null)
    {
        var owner = _ownerLookup();
        // Nothing is shown when there is no owner window or no rows, and callers get null just as
        // they would for a cancel.
        if (owner is null || rows is null || rows.Count == 0)
            return null;

        // The five columns line up with the five headers added below, in the same order.
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("32,110,*,92,70"),
            RowSpacing = 6,
            ColumnSpacing = 12
        };
        // Row 0 holds the headers, so item rows start at grid row 1.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        void AddHeader(string text, int column) {
            grid.Children.Add(new TextBlock {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.LightGray,
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = column
            });
        }

        AddHeader("Color", 0);
        AddHeader("Name", 1);
        AddHeader("Class", 2);
        AddHeader("Hex", 3);
        AddHeader("Count", 4);

        // These lists stay aligned with rows by index. Every item adds one label box plus one
        // entry to whichever of hexEditors or colorCombos is in use, so index i in the save
        // handler finds the right controls.
        var labelEditors = new List<TextBox>(rows.Count);
        var hexEditors = new List<TextBox>(rows.Count);
        var useColorDropdown = colorChoices is { Count: > 0 };
        var colorCombos = new List<ComboBox>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Reserved rows are shown but locked: the label and hex boxes are read-only, the
            // dropdown is disabled, and the save handler skips them.
            var isAgar = IsReservedSchemaLabel(row.Label);
            int row_ = i + 1;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            // A stored hex that does not parse falls back to a gray swatch.
            var color = TryParseHex(row.ColorHex, out var parsed) ? parsed : Colors.Gray;
            var swatch = new Border {
                Background = new SolidColorBrush(color),
                Width = 24,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                BorderBrush = Brushes.DimGray,
                BorderThickness = new Thickness(1),
                [Grid.RowProperty] = row_,
                [Grid.ColumnProperty] = 0,
            };
            grid.Children.Add(swatch);

            var nameText = new TextBlock {
                Text = row.ColorName,
                FontSize = 12,
                Foreground = Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center,
                [Grid.RowProperty] = row_,
                [Grid.ColumnProperty] = 1
            };
            grid.Children.Add(nameText);

            var labelBox = new TextBox {
                Text = row.Label,
                FontSize = 12,
                Padding = new Thickness(4, 2),
                MinWidth = 140,
                IsReadOnly = isAgar,
                Background = isAgar ? Brushes.Transparent : Brushes.Black,
                Foreground = Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center,
                [Grid.RowProperty] = row_,
                [Grid.ColumnProperty] = 2
            };
            grid.Children.Add(labelBox);
            labelEditors.Add(labelBox);

            if (useColorDropdown)
            {
                var colorCombo = new ComboBox {
                    FontSize = 12,
                    MinWidth = 100,
                    IsEnabled = !isAgar,
                    ItemsSource = colorChoices!.Select(c => c.Name).ToList(),
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.RowProperty] = row_,
                    [Grid.ColumnProperty] = 3
                };
                var hexForCompare = NormalizeHexForDisplay(row.ColorHex);
                // If no choice matches the row's hex, the first choice is preselected, so saving
                // without touching the dropdown writes choice 0 into that row.
                int idx = 0;
                for (int i2 = 0; i2 < colorChoices.Count; i2++) {
                    if (string.Equals(NormalizeHexForDisplay(colorChoices[i2].Hex), hexForCompare,
                            StringComparison.OrdinalIgnoreCase)) { idx = i2; break; }
                }
                colorCombo.SelectedIndex = idx;
                colorCombo.SelectionChanged += (_, _) => {
                    int sel = colorCombo.SelectedIndex;
                    // SelectedIndex is -1 when nothing is selected, and this range check leaves
                    // the swatch unchanged in that case.
                    if (sel >= 0 && sel < colorChoices.Count)
                        swatch.Background = new SolidColorBrush(
                            Color.Parse(NormalizeHexWithHash(colorChoices[sel].Hex)));
                };
                grid.Children.Add(colorCombo);
                colorCombos!.Add(colorCombo);
            }
            else
            {
                var hexText = new TextBox {
                    Text = NormalizeHexForDisplay(row.ColorHex),
                    FontSize = 12,
                    Padding = new Thickness(4, 2),
                    MinWidth = 82,
                    IsReadOnly = isAgar,
                    Background = Brushes.Black,
                    Foreground = Brushes.WhiteSmoke,
                    [Grid.RowProperty] = row_,
                    [Grid.ColumnProperty] = 3
                };
                hexText.TextChanged += (_, _) => {
                    // Only text that parses updates the swatch, so while a hex is half typed the
                    // swatch keeps the last valid colour.
                    if (TryParseHex(hexText.Text, out var previewColor))
                    {
                        swatch.Background = new SolidColorBrush(previewColor);
                    }
                };
                grid.Children.Add(hexText);
                hexEditors.Add(hexText);
            }

            var countText = new TextBlock {
                Text = row.Count.ToString(),
                FontSize = 12,
                FontWeight = row.Count > 0 ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = row.Count > 0 ? Brushes.WhiteSmoke : Brushes.DimGray,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                [Grid.RowProperty] = row_,
                [Grid.ColumnProperty] = 4
            };
            grid.Children.Add(countText);
        }

        var saveButton = new Button
        {
            Content = "Save",
            IsDefault = true,
            MinWidth = 80,
            Padding = new Thickness(0, 5)
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            MinWidth = 80,
            Padding = new Thickness(0, 5)
        };

        var buttonBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Spacing = 8,
            Children = { cancelButton, saveButton }
        };
        DockPanel.SetDock(buttonBar, Dock.Bottom);

        var container = new DockPanel { Margin = new Thickness(16) };
        container.Children.Add(buttonBar);
        container.Children.Add(grid);

        // The height grows by 30 per row from a base of 190 and is capped. For example, 10 rows
        // give 490, 19 rows reach 760, and any more rows stay at 760.
        int windowHeight = Math.Min(760, 190 + rows.Count * 30);
        var popup = new Window
        {
            Title = title,
            Width = 620,
            Height = windowHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = container
        };

        // With focus on Save, Enter saves at once through IsDefault, while Escape reaches Cancel
        // through IsCancel.
        popup.Opened += (_, _) => saveButton.Focus();

        var tcs = new TaskCompletionSource<IReadOnlyList<SchemaRow>?>();
        // The rows are immutable records, so edits go into a copy of the list that is returned.
        saveButton.Click += (_, _) =>
        {
            var edited = rows.ToList();
            for (int i = 0; i < rows.Count; i++) {
                // Reserved rows keep all of their original values, label included.
                if (IsReservedSchemaLabel(rows[i].Label)) continue;
                if (useColorDropdown)
                {
                    var sel = colorCombos![i].SelectedIndex;
                    if (sel >= 0 && sel < colorChoices!.Count) {
                        edited[i] = edited[i] with { ColorHex = colorChoices[sel].Hex, ColorName = colorChoices[sel].Name };
                    }
                }
                else
                {
                    var raw = (hexEditors[i].Text ?? string.Empty).Trim();
                    var normalized = NormalizeHexForDisplay(raw);
                    // A new hex is stored only if it parses and normalizes to six characters.
                    // Otherwise the row keeps its old ColorHex, but its label is still updated.
                    if (TryParseHex(raw, out _) && normalized.Length == 6)
                        edited[i] = edited[i] with { ColorHex = normalized };
                }
                // This builds on edited[i], which may already carry the new colour, so both
                // changes are kept. A cleared box gives an empty label after trimming.
                edited[i] = edited[i] with { Label = (labelEditors[i].Text ?? string.Empty).Trim() };
            }
            // TrySetResult lets the first outcome win. The Close call then raises Closed, whose
            // null result is ignored because the task is already complete.
            tcs.TrySetResult(edited);
            popup.Close();
        };
        cancelButton.Click += (_, _) => {
            tcs.TrySetResult(null);
            popup.Close();
        };
        // Closing the window any other way, such as from the title bar, completes the task with
        // null.
        popup.Closed += (_, _) => tcs.TrySetResult(null);

        await popup.ShowDialog(owner);
        // By the time ShowDialog returns, Closed has fired, so this await yields whichever result
        // was set first.
        return await tcs.Task;
    }
}
