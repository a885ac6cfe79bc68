/*
 * Code-behind for a dialog that edits label rows through a TimeRegionLabelsViewModel set as its
 * DataContext. Control focus updates the selected row, Enter runs the add-class command, and Apply
 * or Cancel closes the window with a true or false result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia
{
    public partial class TimeRegionLabelsWindow : Window
    {
        public TimeRegionLabelsWindow()
        {
            InitializeComponent();
        }

        private void LabelControl_GotFocus(object? sender, RoutedEventArgs e)
        {
            // Each control inside a row has that row as its DataContext, so focusing any of them
            // selects the row.
            if (sender is Control control &&
                control.DataContext is TimeRegionLabelRow row &&
                DataContext is TimeRegionLabelsViewModel viewModel)
            {
                viewModel.SelectedRow = row;
            }
        }

        private void CustomClass_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // Enter is marked handled only when the command ran; otherwise the key keeps routing.
            if (DataContext is TimeRegionLabelsViewModel viewModel &&
                viewModel.AddClassCommand.CanExecute(null))
            {
                viewModel.AddClassCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void Apply_Click(object? sender, RoutedEventArgs e)
        {
            // The true result tells the caller to accept the edits; Cancel returns false.
            Close(true);
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
