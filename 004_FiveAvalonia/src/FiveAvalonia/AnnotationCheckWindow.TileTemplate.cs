/*
 * Builds in code the visual tree for one thumbnail tile: a column holding a file-name caption, a
 * square button that frames the thumbnail image with an optional centered yellow ring, and a
 * status caption. Sizes, text, brushes and visibility come from bindings against the tile's data
 * context, so the tree is built once and follows later changes to that context. The returned root
 * is the stack panel, and the service provider argument is not read.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace FiveAvalonia
{
    public partial class AnnotationCheckWindow : Window
    {
        private partial class AnnotationTileTemplate
        {
            public static object? BuildTile(IServiceProvider? serviceProvider)
            {
                StackPanel stackPanel = new StackPanel();
                // Binding the column width to ThumbnailSize keeps both captions as wide as the
                // square image, so their ellipsis trimming starts at the tile edge.
                stackPanel.Bind(Layoutable.WidthProperty, new Binding("ThumbnailSize"));
                stackPanel.Margin = new Thickness(3.0, 3.0, 3.0, 3.0);

                TextBlock nameText = new TextBlock();
                stackPanel.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
                // The brush follows the BrandTextBrush resource through an observable, so a
                // resource change after building still reaches it.
                nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("BrandTextBrush"));
                nameText.FontSize = 10.0;
                nameText.Height = 16.0;
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;

                Button button = new Button();
                stackPanel.Children.Add(button);
                // With no padding or border, the button's content fills exactly the ThumbnailSize
                // square.
                button.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
                button.Bind(Layoutable.WidthProperty, new Binding("ThumbnailSize"));
                button.Bind(Layoutable.HeightProperty, new Binding("ThumbnailSize"));
                button.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
                button.Background = Brushes.Transparent;
                button.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

                Border border = new Border();
                button.Content = border;
                border.Bind(Layoutable.WidthProperty, new Binding("ThumbnailSize"));
                border.Bind(Layoutable.HeightProperty, new Binding("ThumbnailSize"));
                border.Bind(Border.BorderThicknessProperty, new Binding("BorderThickness"));
                border.Bind(Border.BorderBrushProperty, new Binding("BorderBrush"));
                // Black shows through while Thumbnail is still null.
                border.Background = Brushes.Black;

                Grid grid = new Grid();
                border.Child = grid;

                Image image = new Image();
                grid.Children.Add(image);
                image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
                // UniformToFill crops non-square images to cover the whole square rather than
                // leaving bars.
                image.Stretch = Stretch.UniformToFill;

                Ellipse ellipse = new Ellipse();
                grid.Children.Add(ellipse);
                ellipse.Width = 14.0;
                ellipse.Height = 14.0;
                ellipse.Stroke = Brushes.Yellow;
                ellipse.StrokeThickness = 1.5;
                ellipse.Fill = Brushes.Transparent;
                ellipse.HorizontalAlignment = HorizontalAlignment.Center;
                ellipse.VerticalAlignment = VerticalAlignment.Center;
                ellipse.IsHitTestVisible = false;
                // The ring is shown only while HasManualClick is true.
                ellipse.Bind(Visual.IsVisibleProperty, new Binding("HasManualClick"));
                ToolTip.SetTip(ellipse, "Saved manual click position");

                TextBlock statusText = new TextBlock();
                stackPanel.Children.Add(statusText);
                statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
                statusText.FontSize = 10.0;
                statusText.FontWeight = FontWeight.SemiBold;
                // Both captions have a fixed height, so a ThumbnailSize of 100 gives a 16 + 100 +
                // 16 = 132 tall column before the 3-unit margins.
                statusText.Height = 16.0;
                statusText.TextTrimming = TextTrimming.CharacterEllipsis;

                return stackPanel;
            }
        }
    }
}
