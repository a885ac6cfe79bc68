/*
 * Builds, in code, the controls for plate list rows and for title and detail text, each bound by
 * property name to whatever data context it later receives. The row and cell builders take their
 * brushes from the window's resources through one lookup helper, where a missing key gives a null
 * brush. The two static builders set no brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace FiveAvalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gives null when the key is not found or the resource is not a brush.
    /// </summary>
    private IBrush? FindBrush(string key) => this.FindResource(key) as IBrush;

    // One plate row: name with metadata badge, then three detail columns.
    private Control BuildPlateRow()
    {
        // Fixed pixel widths: name 170, code 46, description 150, status 86. Children pick their
        // column by index below.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,46,150,86"),
            ColumnSpacing = 12
        };

        var namePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        Grid.SetColumn(namePanel, 0);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = FindBrush("BrandTextBrush"),
            FontSize = 13
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        namePanel.Children.Add(nameText);

        var metaBadge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Background = FindBrush("BrandAccentMutedBrush"),
            Child = new TextBlock
            {
                Text = "Meta ✓",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                Foreground = FindBrush("BrandTextBrush")
            }
        };
        // The badge shows only while the bound HasMetadata is true. The name stays visible either
        // way.
        metaBadge.Bind(Visual.IsVisibleProperty, new Binding("HasMetadata"));
        ToolTip.SetTip(metaBadge, "This plate has FIVE metadata");
        namePanel.Children.Add(metaBadge);

        grid.Children.Add(namePanel);
        grid.Children.Add(BuildCell(1, "Code"));
        grid.Children.Add(BuildCell(2, "Description"));
        grid.Children.Add(BuildCell(3, "Status"));

        return grid;
    }

    /// <summary>
    /// The column picks the grid slot and the path names the bound property. Long values end in an
    /// ellipsis rather than spilling past the fixed column width.
    /// </summary>
    private TextBlock BuildCell(int column, string path)
    {
        var cell = new TextBlock
        {
            Foreground = FindBrush("BrandTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13
        };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }

    private static Control BuildDetailText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            FontSize = 12
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    }

    /// <summary>
    /// Unlike the detail text, titles are cut off with an ellipsis when they are too long.
    /// </summary>
    private static Control BuildTitleText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13.5
        };
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        return text;
    }
}
