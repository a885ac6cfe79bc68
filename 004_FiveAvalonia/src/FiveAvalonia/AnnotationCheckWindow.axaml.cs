/*
 * Intercepts pointer presses on annotation tile buttons before the buttons act on them: a left
 * press toggles the tile's export selection, and a right press opens a context menu rebuilt from
 * the tile's current state. The menu shows the raft header, the current annotation, a scope
 * submenu and the annotation options with their shortcut gestures. It adds add and remove entries
 * only when the window's DataContext is an AnnotationCheckViewModel. While the menu is open, key
 * presses are turned back into shortcut characters and passed to the tile. The copy handlers
 * report each clipboard outcome through the view model's status.
 */
using FiveAvalonia.ViewModels;
using FIVE.ImageCheck;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace FiveAvalonia;

public partial class AnnotationCheckWindow : Window
{
    public AnnotationCheckWindow()
    {
        InitializeComponent();
        // Tunnel routing with handledEventsToo set to true lets the window see the press before
        // the button does, even if something has already marked it handled; setting Handled below
        // then keeps the button from processing it.
        AddHandler(PointerPressedEvent, AnnotationTileButton_PointerPressed, RoutingStrategies.Tunnel, true);
    }

    private void AnnotationTileButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // e.Source is often a child visual such as the text inside the button, so the search walks
        // up to the tile's button.
        var button = FindAnnotationTileButton(e.Source);
        var tile = button?.DataContext as AnnotationCheckTileViewModel;
        // Header tiles and presses outside any tile are left unhandled, so they keep their normal
        // behaviour.
        if (tile == null || tile.IsHeader)
        {
            return;
        }

        // Both the update kind and the pressed state are checked, and left is tested first, so a
        // press with both buttons down counts as a left click.
        var properties = e.GetCurrentPoint(button).Properties;
        var isLeftClick = properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed
            || properties.IsLeftButtonPressed;
        var isRightClick = properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed
            || properties.IsRightButtonPressed;

        if (isLeftClick)
        {
            if (tile.ToggleExportSelectionCommand.CanExecute(null))
            {
                tile.ToggleExportSelectionCommand.Execute(null);
            }
            // The press is consumed even when the toggle command cannot execute, so the button
            // never sees a left press on a tile.
            e.Handled = true;
            return;
        }

        if (isRightClick)
        {
            // Any earlier menu is closed and replaced, so every right click shows freshly built
            // options, annotation and scope.
            button!.ContextMenu?.Close();
            button.ContextMenu = DataContext is AnnotationCheckViewModel viewModel
                ? BuildAnnotationContextMenu(tile, viewModel)
                : BuildAnnotationContextMenu(tile);
            button.ContextMenu!.Open(button);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns the source itself when it is a tile button, otherwise the nearest ancestor Button
    /// bound to a tile; a source that is not a Visual gives null.
    /// </summary>
    private static Button? FindAnnotationTileButton(object? source)
    {
        if (source is Button button && button.DataContext is AnnotationCheckTileViewModel)
        {
            return button;
        }

        return (source as Visual)?.GetVisualAncestors().OfType<Button>().FirstOrDefault(candidate =>
            candidate.DataContext is AnnotationCheckTileViewModel);
    }

    private async void CopySourceFolderPaths_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AnnotationCheckViewModel viewModel)
        {
            await CopyTextToClipboardAsync(viewModel.SourceFolderPathsText, "plate folder path");
        }
    }

    private async void CopyExportFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AnnotationCheckViewModel viewModel)
        {
            await CopyTextToClipboardAsync(viewModel.ExportFolder, "export folder path");
        }
    }

    /// <summary>
    /// Null or whitespace-only text is reported rather than copied; with the label "export folder
    /// path" the status reads "No export folder path to copy."
    /// </summary>
    private async Task CopyTextToClipboardAsync(string? text, string label)
    {
        if (DataContext is not AnnotationCheckViewModel viewModel)
        {
            return;
        }

        var value = text ?? "";
        if (string.IsNullOrWhiteSpace(value))
        {
            viewModel.ReportClipboardStatus("No " + label + " to copy.");
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            viewModel.ReportClipboardStatus("Clipboard is not available.");
            return;
        }

        // The success status is set only after the clipboard write has completed.
        await clipboard.SetTextAsync(value);
        viewModel.ReportClipboardStatus("Copied " + label + ".");
    }

    /// <summary>
    /// Passing null for viewModel leaves out the whole add and remove section.
    /// </summary>
    private static ContextMenu BuildAnnotationContextMenu(AnnotationCheckTileViewModel tile, AnnotationCheckViewModel? viewModel = null)
    {
        var items = new List<Control>
        {
            new MenuItem
            {
                Header = tile.ContextMenuRaftHeader,
                FontWeight = FontWeight.SemiBold,
                IsEnabled = false
            },
            new Separator(),
            new MenuItem
            {
                Header = "Current: " + tile.EffectiveAnnotation,
                FontWeight = FontWeight.Bold,
                IsEnabled = false
            },
            BuildScopeMenu(tile),
            new Separator()
        };

        // Unused options get a " (unused)" suffix, italic text and a gray foreground, and the
        // tile's current option is shown in bold.
        foreach (var option in tile.Options)
        {
            var item = new MenuItem
            {
                Header = option.IsUnused ? option.Label + " (unused)" : option.Label,
                Command = option.SelectCommand,
                FontWeight = tile.IsCurrentOption(option) ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = option.IsUnused ? FontStyle.Italic : FontStyle.Normal
            };
            if (option.IsUnused)
            {
                item.Foreground = Brushes.Gray;
            }

            // The gesture is shown only when the shortcut maps to a Key name: '3' becomes "D3" and
            // so Key.D3, and 'a' becomes "A".
            if (option.Shortcut is char shortcut && TryShortcutKey(shortcut, out var key))
            {
                item.InputGesture = new KeyGesture(key);
            }

            items.Add(item);
        }

        if (viewModel != null)
        {
            items.Add(new Separator());
            var addItem = new MenuItem
            {
                Header = "Add annotation..."
            };
            addItem.Click += async (_, _) => await viewModel.AddAnnotationAsync(tile).ConfigureAwait(true);
            items.Add(addItem);

            // The removable list is taken when the menu is built, and the submenu is disabled when
            // that list is empty.
            var removableOptions = tile.Options.Where(option => option.CanRemove).ToList();
            var removeItem = new MenuItem
            {
                Header = "Remove unused annotation",
                IsEnabled = removableOptions.Count > 0,
                ItemsSource = removableOptions.Select(option =>
                {
                    var removeOption = new MenuItem
                    {
                        Header = option.Label
                    };
                    removeOption.Click += (_, _) => viewModel.RemoveCommonAnnotation(option.Label);
                    return removeOption;
                }).ToList()
            };
            items.Add(removeItem);
        }

        var contextMenu = new ContextMenu { ItemsSource = items };
        // Keys are converted to shortcut characters; only when the tile accepts the character does
        // the menu close and the key count as handled, so other keys such as arrows keep normal
        // menu navigation.
        contextMenu.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (TryShortcutCharacter(e.Key, out var shortcut) && tile.SelectShortcut(shortcut))
            {
                contextMenu.Close();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, true);

        return contextMenu;
    }

    private static MenuItem BuildScopeMenu(AnnotationCheckTileViewModel tile)
    {
        var items = new List<Control>();
        var autoItem = new MenuItem
        {
            Header = $"Auto (currently {tile.AutomaticScope})",
            FontWeight = tile.IsCurrentScope(ImageCheckScope.Auto) ? FontWeight.Bold : FontWeight.Normal
        };
        autoItem.Click += (_, _) => tile.SelectScope(ImageCheckScope.Auto);
        items.Add(autoItem);
        items.Add(new Separator());

        foreach (var scope in new[]
        {
            ImageCheckScope.Cell,
            ImageCheckScope.Raft,
            ImageCheckScope.FOV,
            ImageCheckScope.Well,
            ImageCheckScope.Row,
            ImageCheckScope.Column,
            ImageCheckScope.Plate
        })
        {
            var enabled = tile.CanUseScope(scope);
            // Only Cell and Raft have a reason; other disabled scopes show just their name.
            var reason = scope switch
            {
                ImageCheckScope.Cell => "requires Object ID",
                ImageCheckScope.Raft => "requires physical RaftID",
                _ => ""
            };
            var item = new MenuItem
            {
                Header = enabled || string.IsNullOrEmpty(reason)
                    ? scope.ToString()
                    : $"{scope} ({reason})",
                IsEnabled = enabled,
                FontWeight = tile.IsCurrentScope(scope) ? FontWeight.Bold : FontWeight.Normal
            };
            // Each loop iteration has its own scope variable, so each handler selects its own
            // scope.
            item.Click += (_, _) => tile.SelectScope(scope);
            items.Add(item);
        }

        return new MenuItem
        {
            Header = tile.ContextMenuScopeHeader,
            ItemsSource = items
        };
    }

    /// <summary>
    /// Works on the enum name: "A" gives 'A', "D7" gives '7', "NumPad7" gives '7', and names such
    /// as "Enter" return false with '\0'.
    /// </summary>
    private static bool TryShortcutCharacter(Key key, out char shortcut)
    {
        var keyName = key.ToString();
        if (keyName.Length == 1 && char.IsLetterOrDigit(keyName[0]))
        {
            shortcut = char.ToUpperInvariant(keyName[0]);
            return true;
        }

        if (keyName.Length == 2 && keyName[0] == 'D' && char.IsDigit(keyName[1]))
        {
            shortcut = keyName[1];
            return true;
        }

        const string numPadPrefix = "NumPad";
        if (keyName.StartsWith(numPadPrefix, StringComparison.Ordinal)
            && keyName.Length == numPadPrefix.Length + 1
            && char.IsDigit(keyName[^1]))
        {
            shortcut = keyName[^1];
            return true;
        }

        shortcut = '\0';
        return false;
    }

    /// <summary>
    /// Inverse of TryShortcutCharacter for letters and top-row digits; the character is uppercased
    /// because Enum.TryParse here matches names case-sensitively, and keypad keys are never
    /// produced.
    /// </summary>
    private static bool TryShortcutKey(char shortcut, out Key key)
    {
        var keyName = char.IsDigit(shortcut)
            ? "D" + shortcut
            : char.ToUpperInvariant(shortcut).ToString();
        return Enum.TryParse(keyName, out key);
    }
}
