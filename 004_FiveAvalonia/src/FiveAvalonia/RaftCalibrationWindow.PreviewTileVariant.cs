/*
 * Builds one preview tile for a calibration field and handles that tile's rotate button. Every
 * visible value is bound by property path against the card's DataContext; the row object passed in
 * is used only as the rotate button's Tag. The card holds a header row of labels and buttons above
 * a surface. The surface stacks the image, six draw-command overlays and a loading shade. Pointer
 * input on the surface and full-size clicks are routed to the window's handlers.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FiveAvalonia.Controls;
using FIVE.RaftCal;

namespace FiveAvalonia;

public partial class RaftCalibrationWindow : Window
{
    private void RotateTile_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The handler acts only when the window holds the view model, previews exist and the
        // button's Tag row is still in PreviewRows. A tile whose row is no longer listed is
        // ignored.
        if (DataContext is RaftCalibrationViewModel viewModel
            && viewModel.PreviewRows is { Count: > 0 } rows
            && sender is Button { Tag: FlexibleChannelCalibrationRowViewModel row }
            && rows.Contains(row))
        {
            // The rotation is applied before the repair highlight is refreshed and before only
            // this row is re-rendered.
            viewModel.RotateRow(row);
            UpdateTileRepairHighlight();
            RenderRow(row);
        }

        // The click is marked handled even when it is ignored, so it stops here.
        e.Handled = true;
    }

    /// <summary>
    /// FindResource returns null when the key is missing, and the cast gives null when the resource
    /// is not a brush. Either way the receiving property is set to null.
    /// </summary>
    private IBrush? FindBrush(string key) => this.FindResource(key) as IBrush;

    private Control BuildPreviewTile(FlexibleChannelCalibrationRowViewModel row, INameScope nameScope)
    {
        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(5),
        };
        card.Classes.Add("card");
        // The card's width follows TileWidth rather than its content.
        card.Bind(WidthProperty, new Binding("TileWidth"));

        // The first row sizes to the header, and the surface gets the remaining height.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        card.Child = layout;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 4,
            Margin = new Thickness(1, 0, 1, 0),
            MinHeight = 17,
        };
        layout.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FindBrush("BrandTextBrush"),
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var fieldIndex = new TextBlock
        {
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FindBrush("BrandTextMutedBrush"),
        };
        Grid.SetColumn(fieldIndex, 1);
        fieldIndex.Bind(TextBlock.TextProperty, new Binding("FovIndex") { StringFormat = "FOV {0}" });
        header.Children.Add(fieldIndex);

        var status = new TextBlock
        {
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 0, 0, 0),
            Foreground = FindBrush("BrandTextBrush"),
        };
        Grid.SetColumn(status, 2);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        header.Children.Add(status);

        var heldChannels = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF6D44A)),
        };
        Grid.SetColumn(heldChannels, 3);
        heldChannels.Bind(TextBlock.TextProperty, new Binding("HeldChannelsText"));
        // The held-channel label is shown only while HasHeldChannels is true.
        heldChannels.Bind(IsVisibleProperty, new Binding("HasHeldChannels"));
        ToolTip.SetTip(heldChannels, "These channels have no frame at this timepoint, so their latest earlier frame is shown. Measurements never use held frames.");
        header.Children.Add(heldChannels);

        // The Tag carries the row so RotateTile_Click can tell which tile was clicked.
        var rotateButton = new Button { Content = "Rotate 90", Tag = row };
        Grid.SetColumn(rotateButton, 4);
        rotateButton.Classes.Add("tileRotate");
        // The "rotated" style class is added or removed as IsRotated changes; no anchor object is
        // passed.
        rotateButton.BindClass("rotated", new Binding("IsRotated"), null!);
        rotateButton.Click += RotateTile_Click;
        ToolTip.SetTip(rotateButton, "Turn this field's view 90° clockwise; four clicks bring it back. Display only: the image, ROIs and measurements are unchanged.");
        header.Children.Add(rotateButton);

        var fullSizeToggle = new ToggleButton { Name = "FullSizeToggleOn", Content = "Full Size" };
        // Every tile registers the same name, so each call needs its own name scope for the lookup
        // to resolve to a single toggle.
        nameScope.Register("FullSizeToggleOn", fullSizeToggle);
        Grid.SetColumn(fullSizeToggle, 5);
        fullSizeToggle.Classes.Add("fullSize");
        // OneWay means a click never writes IsFullSize back. The Click handler carries the change,
        // and the bound value then sets the checked state.
        fullSizeToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFullSize") { Mode = BindingMode.OneWay });
        fullSizeToggle.Click += FullSizeToggle_Click;
        ToolTip.SetTip(fullSizeToggle, "Back to the 2x2 view (Esc or Ctrl+click does the same).");
        header.Children.Add(fullSizeToggle);

        var scale = new TextBlock
        {
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FindBrush("BrandTextMutedBrush"),
        };
        Grid.SetColumn(scale, 6);
        scale.Bind(TextBlock.TextProperty, new Binding("ScaleText"));
        header.Children.Add(scale);

        var surface = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2E3238)),
            BorderBrush = FindBrush("BrandBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Cross),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetRow(surface, 1);
        surface.Classes.Add("tileSurface");
        // A render transform is applied after layout, so TileTransform changes how the surface is
        // drawn without changing the space it occupies.
        surface.Bind(RenderTransformProperty, new Binding("TileTransform"));
        surface.PointerPressed += TileSurface_PointerPressed;
        surface.PointerMoved += TileSurface_PointerMoved;
        surface.PointerExited += TileSurface_PointerExited;
        surface.PointerReleased += TileSurface_PointerReleased;
        surface.PointerCaptureLost += AnnotationPointerCaptureLost;
        // The surface size comes from DisplayWidth and DisplayHeight, and ClipToBounds cuts off
        // anything drawn outside it.
        surface.Bind(WidthProperty, new Binding("DisplayWidth"));
        surface.Bind(HeightProperty, new Binding("DisplayHeight"));
        layout.Children.Add(surface);

        var surfaceContent = new Grid();
        surface.Child = surfaceContent;

        // Uniform stretch keeps the image's aspect ratio inside the surface.
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        surfaceContent.Children.Add(image);

        // The region overlay has no visibility binding, but its HideAnnotationRegions property can
        // suppress part of what it draws.
        var regionOverlay = CreateOverlay("RegionCommands", null);
        regionOverlay.Bind(DrawCommandOverlay.HideAnnotationRegionsProperty, new Binding("HideAnnotationRegions"));
        surfaceContent.Children.Add(regionOverlay);

        // Grid children later in the list draw on top, so the stack runs guides, repair arrows,
        // highlight, annotations, then hover marks uppermost.
        surfaceContent.Children.Add(CreateOverlay("GuideCommands", "ShowGuides"));
        surfaceContent.Children.Add(CreateOverlay("RepairCommands", "ShowRepairArrows"));
        surfaceContent.Children.Add(CreateOverlay("HighlightCommands", "ShowHighlight"));
        surfaceContent.Children.Add(CreateOverlay("AnnotationCommands", null));
        surfaceContent.Children.Add(CreateOverlay("HoverCommands", null));

        // The alpha byte 0x66 gives a partly transparent dark shade. Because the shade is not
        // hit-testable, pointer events still reach the surface while loading.
        var loadingShade = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x66000000)),
            IsHitTestVisible = false,
        };
        loadingShade.Bind(IsVisibleProperty, new Binding("IsLoading"));
        loadingShade.Child = new TextBlock
        {
            Text = "Loading...",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = FindBrush("BrandTextBrush"),
        };
        surfaceContent.Children.Add(loadingShade);

        return card;
    }

    /// <summary>
    /// Every overlay reads its command list from commandsPath, along with SourceWidth and
    /// SourceHeight from the same DataContext. It is made non-hit-testable so clicks pass through
    /// to the surface handlers.
    /// </summary>
    private static DrawCommandOverlay CreateOverlay(string commandsPath, string? visibilityPath)
    {
        var overlay = new DrawCommandOverlay { IsHitTestVisible = false };
        overlay.Bind(DrawCommandOverlay.CommandsProperty, new Binding(commandsPath));
        overlay.Bind(DrawCommandOverlay.SourceWidthProperty, new Binding("SourceWidth"));
        overlay.Bind(DrawCommandOverlay.SourceHeightProperty, new Binding("SourceHeight"));
        // With a null visibilityPath no binding is made, so the overlay keeps the default
        // IsVisible of true.
        if (visibilityPath != null)
        {
            overlay.Bind(IsVisibleProperty, new Binding(visibilityPath));
        }

        return overlay;
    }
}
