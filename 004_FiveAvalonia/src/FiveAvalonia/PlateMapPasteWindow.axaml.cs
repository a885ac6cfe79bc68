/*
 * Dialog that closes with true when its paste view model's Paste succeeds and false on cancel,
 * giving that result to whoever awaits it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FiveAvalonia.ViewModels.MetadataEditor;

namespace FiveAvalonia;

public partial class PlateMapPasteWindow : Window
{
    public PlateMapPasteWindow()
    {
        InitializeComponent();
    }

    private void Paste_Click(object? sender, RoutedEventArgs e)
    {
        // The window stays open if the DataContext is another type or Paste returns false.
        if (DataContext is PlateMapPasteViewModel viewModel && viewModel.Paste())
        {
            Close(true);
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
