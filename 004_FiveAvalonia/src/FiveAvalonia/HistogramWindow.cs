/*
 * Shows one histogram snapshot as a PNG chart that HistogramPreviewService renders, and renders it
 * again each time the logarithmic box is ticked or cleared. Render keeps the latest PNG bytes in
 * _png, so SaveAsync writes the chart on screen without rendering it again. In the layout the
 * buttons sit at the very bottom, the binning text sits above them, and the chart fills the rest.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FIVE.RaftCal.Services;

namespace FiveAvalonia;

/// <summary>
/// Shows one histogram snapshot as the chart HistogramPreviewService renders, with a linear or
/// logarithmic count axis and a Save PNG button.
/// </summary>
public sealed class HistogramWindow : Window
{
    private readonly HistogramSnapshot _snapshot;
    private readonly Image _chart = new() { Stretch = Stretch.Uniform };
    private readonly CheckBox _logarithmic = new() { Content = "Logarithmic counts", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Starts empty. The constructor calls Render before the window can be shown, so Save always
    /// has the bytes of the last render.
    /// </summary>
    private byte[] _png = [];

    public HistogramWindow(HistogramSnapshot snapshot)
    {
        // The null check comes first because Title and the binning text read the snapshot straight
        // after.
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Title = snapshot.Title;
        Width = 1040;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var save = new Button { Content = "Save PNG..." };
        save.Click += async (_, _) => await SaveAsync();
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        _logarithmic.IsCheckedChanged += (_, _) => Render();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        buttons.Children.Add(_logarithmic);
        buttons.Children.Add(save);
        buttons.Children.Add(close);
        var binning = new TextBlock { Text = snapshot.BinningText, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 6, 0, 0) };

        var root = new DockPanel { Margin = new Avalonia.Thickness(12) };
        // DockPanel docks children in the order they are added, so buttons take the bottom edge
        // first and binning stacks above them. The chart is added last and fills what remains.
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(binning, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(binning);
        root.Children.Add(_chart);
        Content = root;
        Render();
    }

    private void Render()
    {
        // IsChecked is a nullable bool, so the "== true" test renders an indeterminate state on
        // the linear axis.
        _png = HistogramPreviewService.RenderChartPng(_snapshot, _logarithmic.IsChecked == true);
        // The old bitmap is disposed before the new one is assigned, so each re-render frees the
        // image it replaces.
        using var stream = new MemoryStream(_png);
        (_chart.Source as IDisposable)?.Dispose();
        _chart.Source = new Bitmap(stream);
    }

    private async Task SaveAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save histogram",
            SuggestedFileName = _snapshot.SuggestedFileName,
            DefaultExtension = "png",
            FileTypeChoices = [new FilePickerFileType("PNG image") { Patterns = ["*.png"] }],
        });
        // Null means the picker was cancelled, and nothing is written.
        if (file is null)
            return;
        await using var stream = await file.OpenWriteAsync();
        // Writes the bytes of the most recent Render, so the file matches the axis mode on screen.
        await stream.WriteAsync(_png);
    }
}
