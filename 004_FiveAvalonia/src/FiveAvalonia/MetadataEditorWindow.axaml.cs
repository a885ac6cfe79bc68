/*
 * Connects the metadata table editor's window events to a MetadataEditorViewModel read from
 * DataContext, and the handlers that use it return early when DataContext is another type. A
 * tunnelling key handler catches Ctrl+V in a cell's TextBox, finds that cell's row and column in
 * the view model's rows, and passes the clipboard text to ApplyPaste. The other handlers pick a
 * plate map file, copy the table to the clipboard as tab-separated text, or close the window with
 * true after a successful save or false on cancel.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using FiveAvalonia.ViewModels.MetadataEditor;

namespace FiveAvalonia;

/// <summary>
/// Spreadsheet-style table editor (one editable cell per well&times;column).
/// OK saves; Cancel closes without saving.
/// </summary>
public partial class MetadataEditorWindow : Window
{
    public MetadataEditorWindow()
    {
        InitializeComponent();
        // Tunnel routing with handledEventsToo lets the window see Ctrl+V before the focused
        // TextBox does, even if the event was already marked handled.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
    }


    private async void BrowsePlateMap_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MetadataEditorViewModel vm)
            await PickPlateMapAsync(vm);
    }

    private async Task PickPlateMapAsync(MetadataEditorViewModel viewModel)
    {
        var storageProvider = StorageProvider;
        if (storageProvider is null)
            return;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose shared PlateMap",
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.TextPlain, FilePickerFileTypes.All }
        });
        if (files.Count > 0)
            viewModel.LoadSharedPlateMap(files[0].TryGetLocalPath() ?? files[0].Path.LocalPath);
    }


    private void Cell_GotFocus(object? sender, RoutedEventArgs e)
    {
        // Only controls bound to a cell view model update _currentCell.
        if (sender is Control { DataContext: MetadataCellViewModel cell })
            _currentCell = cell;
    }

    /// <summary>Ctrl+V in a cell pastes a block from Excel, starting at that cell.</summary>
    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;
        if (DataContext is not MetadataEditorViewModel vm)
            return;
        if (e.Source is not TextBox { DataContext: MetadataCellViewModel cell })
            return;

        var (row, col) = FindCell(vm, cell);
        if (row < 0)
            return;

        // This is set before the first await, while the event is still routing, so the TextBox
        // does not also paste the whole clipboard text into this single cell.
        e.Handled = true;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
            return;
        var text = await clipboard.TryGetTextAsync();
        if (!string.IsNullOrEmpty(text))
            vm.ApplyPaste(row, col, text);
    }

    private static (int row, int col) FindCell(MetadataEditorViewModel vm, MetadataCellViewModel cell)
    {
        // This is a linear scan. A cell at index 2 of the second row gives (1, 2), and a cell in
        // no row gives (-1, -1), which makes the key handler ignore the key.
        for (var r = 0; r < vm.Rows.Count; r++)
        {
            var c = vm.Rows[r].Cells.IndexOf(cell);
            if (c >= 0)
                return (r, c);
        }
        return (-1, -1);
    }

    private async void CopyTable_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MetadataEditorViewModel vm)
            return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(vm.BuildTableTsv());
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MetadataEditorViewModel vm)
            return;
        var result = vm.SaveAllWithResult();
        // On a failed save the window stays open and Close is not called.
        if (result.IsSuccess)
            Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Cell_GotFocus sets this to the view model of the most recently focused cell.
    /// </summary>
    private MetadataCellViewModel? _currentCell;
}
