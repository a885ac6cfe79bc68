/*
 * Shows the experiment catalog and, once the window opens, awaits its view model's asynchronous
 * initialization.
 */
using Avalonia.Controls;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia;

public partial class ExperimentCatalogWindow : Window
{
    public ExperimentCatalogWindow()
    {
        InitializeComponent();
        Opened += async (_, _) =>
        {
            // Nothing loads unless the DataContext is a catalog view model.
            if (DataContext is ExperimentCatalogViewModel viewModel)
                await viewModel.InitializeAsync();
        };
    }
}
