/*
 * Builds the control tree for one field-of-view tile in the Raft Calibration window: a card with a
 * header row above an image surface. Every displayed value comes from a binding path that resolves
 * against the tile item the caller sets as DataContext, so this code only wires the layout. The
 * surface stacks, bottom to top, the bitmap, six draw-command overlays and a loading cover.
 * Overlays and the cover ignore hit testing, so pointer input reaches the surface, whose handlers
 * live on the window. The rotate and full-size buttons also forward their clicks to window
 * handlers, which decide what changes.
 */
namespace FiveAvalonia;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FiveAvalonia.Controls;
using FIVE.RaftCal;
using FIVE.RaftCal.Primitives;

/// <summary>
/// The Raft Calibration window. Every field of view is shown as a card tile in
/// a 2x2 grid, or alone at full size. A tile has a header row (title, FOV
/// number, channel summary, held-frame warning, rotate and full-size buttons,
/// Z label) over an image surface stacked with draw-command overlays and a
/// loading cover. Rotation is display only.
/// </summary>
public partial class RaftCalibrationWindow : Window
{
    /// <summary>
    /// Builds one field tile. Its bindings resolve against the tile item set
    /// as the DataContext; pointer and button events go to this window.
    /// </summary>
    private Control BuildTile()
    {
        // The card's width, height and margin are bound to the tile item, so the grid or full-size
        // layout is set by those item values, not here.
        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(5),
        };
        card.Classes.Add("card");
        // These bindings name no source, so they use the inherited DataContext; the paths are
        // strings, so a renamed item property is not caught at compile time.
        card.Bind(Layoutable.WidthProperty, new Binding("TileWidth"));
        card.Bind(Layoutable.HeightProperty, new Binding("TileHeight"));
        card.Bind(Layoutable.MarginProperty, new Binding("TileMargin"));

        // Row 0 sizes to the header; row 1 gives the surface the remaining height.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        card.Child = layout;

        // Columns in order: title, FOV, channels, held warning, rotate, full size, Z. Only the
        // channels column is star-sized, so it takes the leftover width and trims. The
        // Grid.SetColumn indices below must follow this order.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 4,
            Margin = new Thickness(1, 0, 1, 0),
            MinHeight = 17,
        };
        layout.Children.Add(header);

        // The title sets no column, so it sits in column 0.
        var title = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = this.FindResource("BrandTextBrush") as IBrush,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var fov = new TextBlock
        {
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = this.FindResource("BrandTextMutedBrush") as IBrush,
        };
        Grid.SetColumn(fov, 1);
        // For example, a FieldIndex of 3 shows "FOV 3".
        fov.Bind(TextBlock.TextProperty, new Binding("FieldIndex") { StringFormat = "FOV {0}" });
        header.Children.Add(fov);

        var channels = new TextBlock
        {
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 0, 0, 0),
            Foreground = this.FindResource("BrandTextBrush") as IBrush,
        };
        Grid.SetColumn(channels, 2);
        channels.Bind(TextBlock.TextProperty, new Binding("ChannelSummary"));
        header.Children.Add(channels);

        // The warning uses a fixed ARGB brush, not a theme resource. It shows only while
        // HasHeldChannels is true.
        var held = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFF6D44A),
        };
        Grid.SetColumn(held, 3);
        held.Bind(TextBlock.TextProperty, new Binding("HeldText"));
        held.Bind(Visual.IsVisibleProperty, new Binding("HasHeldChannels"));
        ToolTip.SetTip(held, "These channels have no frame at this timepoint, so their latest earlier frame is shown. Measurements never use held frames.");
        header.Children.Add(held);

        var rotate = new Button { Content = "Rotate 90" };
        Grid.SetColumn(rotate, 4);
        rotate.Classes.Add("tileRotate");
        // The "rotated" class follows IsRotated, so styles can mark a turned tile. Both buttons
        // hide when ShowTileControls is false.
        rotate.BindClass("rotated", new Binding("IsRotated"), null);
        rotate.Bind(Visual.IsVisibleProperty, new Binding("ShowTileControls"));
        rotate.Click += RotateTile_Click;
        ToolTip.SetTip(rotate, "Turn this field's view 90° clockwise; four clicks bring it back. Display only: the image, ROIs and measurements are unchanged. The field keeps its rotation across timepoints and channels while this window is open.");
        header.Children.Add(rotate);

        var fullSize = new ToggleButton { Content = "Full Size" };
        Grid.SetColumn(fullSize, 5);
        fullSize.Classes.Add("fullSize");
        // The binding is OneWay, so the toggle flipping itself on click does not write IsFullSize
        // back. The item stays the source of truth, and the Click handler decides the change.
        fullSize.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFullSize") { Mode = BindingMode.OneWay });
        fullSize.Bind(Visual.IsVisibleProperty, new Binding("ShowTileControls"));
        fullSize.Click += FullSizeToggle_Click;
        ToolTip.SetTip(fullSize, "Show this field at full size (Ctrl+click it does the same). Click again or press Esc for the 2x2 view.");
        header.Children.Add(fullSize);

        var zLabel = new TextBlock
        {
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = this.FindResource("BrandTextMutedBrush") as IBrush,
        };
        Grid.SetColumn(zLabel, 6);
        zLabel.Bind(TextBlock.TextProperty, new Binding("ZText"));
        header.Children.Add(zLabel);

        // ClipToBounds keeps the image and overlays inside the rounded surface.
        var surface = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF2E3238),
            BorderBrush = this.FindResource("BrandBorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Cross),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetRow(surface, 1);
        surface.Classes.Add("tileSurface");
        // A RenderTransform applies only at render time, so rotation does not change the surface's
        // layout size, which still comes from SurfaceWidth and SurfaceHeight.
        surface.Bind(Visual.RenderTransformProperty, new Binding("RotationTransform"));
        surface.PointerPressed += TileSurface_PointerPressed;
        surface.PointerMoved += TileSurface_PointerMoved;
        surface.PointerExited += TileSurface_PointerExited;
        surface.PointerReleased += TileSurface_PointerReleased;
        // Capture loss goes to the window's annotation handler, not to a tile-specific one.
        surface.PointerCaptureLost += AnnotationPointerCaptureLost;
        surface.Bind(Layoutable.WidthProperty, new Binding("SurfaceWidth"));
        surface.Bind(Layoutable.HeightProperty, new Binding("SurfaceHeight"));
        surface.Bind(Layoutable.MarginProperty, new Binding("SurfaceMargin"));
        layout.Children.Add(surface);

        // A Grid with no row or column definitions puts every child in one cell. Later children
        // draw above earlier ones, so the order of Add calls is the stacking order.
        var stack = new Grid();
        surface.Child = stack;

        // Uniform stretch keeps the bitmap's aspect ratio inside the surface.
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("Bitmap"));
        stack.Children.Add(image);

        // Each overlay binds the same SourceWidth and SourceHeight as the tile and is not hit-test
        // visible, so presses pass through to the surface.
        DrawCommandOverlay AddOverlay(string commandsPath, string? visiblePath)
        {
            var overlay = new DrawCommandOverlay { IsHitTestVisible = false };
            overlay.Bind(DrawCommandOverlay.CommandsProperty, new Binding(commandsPath));
            overlay.Bind(DrawCommandOverlay.SourceWidthProperty, new Binding("SourceWidth"));
            overlay.Bind(DrawCommandOverlay.SourceHeightProperty, new Binding("SourceHeight"));
            // With a null visibility path, the overlay is always visible.
            if (visiblePath != null)
                overlay.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            stack.Children.Add(overlay);
            return overlay;
        }

        // Draw order is regions, movers, outlines, markers, annotations and preview on top. Only
        // the region overlay also binds HideAnnotationRegions.
        var regions = AddOverlay("Commands", null);
        regions.Bind(DrawCommandOverlay.HideAnnotationRegionsProperty, new Binding("HideAnnotationRegions"));
        AddOverlay("MoverCommands", "ShowMovers");
        AddOverlay("OutlineCommands", "ShowOutlines");
        AddOverlay("MarkerCommands", "ShowMarkers");
        AddOverlay("AnnotationCommands", null);
        AddOverlay("PreviewCommands", null);

        // A black cover with 0x66 alpha dims the image without hiding it. Because it is added
        // last, it draws over every overlay, yet it still lets pointer input through.
        var loading = new Border
        {
            Background = new ImmutableSolidColorBrush(0x66000000),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "Loading...",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                Foreground = this.FindResource("BrandTextBrush") as IBrush,
            },
        };
        loading.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        stack.Children.Add(loading);

        // The card is the root; the caller supplies the tile item as its DataContext.
        return card;
    }
}
