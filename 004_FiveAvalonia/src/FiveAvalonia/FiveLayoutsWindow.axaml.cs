/*
 * Connects window keyboard and pointer input to a FiveLayoutsViewModel and gives it delegates that
 * read and write the clipboard. A tunnelling key handler turns Ctrl+A in an entry TextBox into a
 * list-selected state, makes Ctrl+C copy names while that state is set, and sends Ctrl+V either to
 * the TextBox's own paste or to the view model's paste command. Pointer presses and other keys
 * clear the selected state.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia;

public partial class FiveLayoutsWindow : Window
{
    public FiveLayoutsWindow()
    {
        InitializeComponent();
        BuildLayout();
        // Subscribing before the default DataContext is assigned lets that assignment attach the
        // clipboard; the call below covers a DataContext that was already set.
        DataContextChanged += (_, _) => AttachClipboard();
        // Tunnel routing with handled events included lets the window see keys before the focused
        // TextBox does, even if something already handled them.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, true);
        if (DataContext == null)
        {
            DataContext = new FiveLayoutsViewModel();
        }
        AttachClipboard();
    }

    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not FiveLayoutsViewModel viewModel)
        {
            return;
        }

        bool isEntryTextBox = e.Source is TextBox textBox && textBox.DataContext is FiveLayoutEntryViewModel;
        bool modifier = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        // Marking Ctrl+A handled keeps the TextBox from selecting its own text.
        if (modifier && e.Key == Key.A && isEntryTextBox)
        {
            viewModel.IsEntryListSelected = true;
            e.Handled = true;
            return;
        }

        // No entry TextBox is needed here; the selected state alone enables the copy, and it is
        // cleared first.
        if (modifier && e.Key == Key.C && viewModel.IsEntryListSelected)
        {
            e.Handled = true;
            viewModel.IsEntryListSelected = false;
            viewModel.CopyNamesCommand.Execute(null);
            return;
        }

        if (modifier && e.Key == Key.V && isEntryTextBox)
        {
            // The key event is marked handled before this await, so the TextBox does not paste on
            // its own while the text is read.
            var entryTextBox = e.Source as TextBox;
            e.Handled = true;
            var clipboardText = await ReadClipboardTextAsync();
            // A null result, such as when no clipboard is reachable, also falls back to the
            // TextBox paste.
            if (string.IsNullOrWhiteSpace(clipboardText))
            {
                entryTextBox?.Paste();
                return;
            }
            // Text with no line break or tab goes to the TextBox's own paste; only
            // multi-line or tabbed text is split into several names.
            if (!clipboardText.Contains('\n') && !clipboardText.Contains('\r') && !clipboardText.Contains('\t'))
            {
                entryTextBox?.Paste();
                return;
            }
            viewModel.IsEntryListSelected = false;
            viewModel.PasteNamesCommand.Execute(null);
            return;
        }

        // Shift and Ctrl are ignored so that pressing Ctrl to begin Ctrl+C does not clear the
        // selection.
        if (viewModel.IsEntryListSelected && e.Key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl))
        {
            viewModel.IsEntryListSelected = false;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (DataContext is FiveLayoutsViewModel viewModel)
        {
            viewModel.IsEntryListSelected = false;
        }
    }

    private void AttachClipboard()
    {
        if (DataContext is FiveLayoutsViewModel viewModel)
        {
            viewModel.ClipboardTextProvider = ReadClipboardTextAsync;
            viewModel.ClipboardTextWriter = WriteClipboardTextAsync;
        }
    }

    private async Task<string?> ReadClipboardTextAsync()
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        return clipboard == null ? null : await clipboard.TryGetTextAsync();
    }

    private async Task WriteClipboardTextAsync(string text)
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        // With no top level or clipboard, the write does nothing.
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
