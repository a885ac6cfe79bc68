/*
 * Builds parts of the annotation check window in code. For each tile, clicking the actions button
 * adds an annotation, and its context menu offers scope choices and removal of options. Data
 * templates render each option as a check box and each group as a title above a wrapping list of
 * tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using FiveAvalonia.Services;
using FiveAvalonia.ViewModels;

using FIVE.ImageCheck;

namespace FiveAvalonia;

public partial class AnnotationCheckWindow : Window
{
    /// <summary>
    /// The context menu lists the scope items, then a separator, then one removal item for each
    /// option whose CanRemove is true; removal goes through the window's view model rather than the
    /// tile.
    /// </summary>
    private void SetupTile(AnnotationCheckViewModel viewModel, AnnotationCheckTileViewModel tile, Button actionsButton)
    {
        actionsButton.Click += async (_, _) => await viewModel.AddAnnotationAsync(tile).ConfigureAwait(true);
        var contextMenu = new ContextMenu();
        // The menu closes and the key counts as handled only when the key maps to a shortcut
        // character and the tile accepts it; any other key reaches the menu as usual.
        contextMenu.KeyDown += (_, e) =>
        {
            if (TryShortcutCharacter(e.Key, out var shortcut) && tile.SelectShortcut(shortcut))
            {
                contextMenu.Close();
                e.Handled = true;
            }
        };
        // The list is typed as Control because the Separator added next is not a MenuItem.
        var items = new List<Control>(CreateScopeMenuItems(tile));
        items.Add(new Separator());
        items.AddRange(tile.Options.Where(option => option.CanRemove).Select(option =>
        {
            var item = new MenuItem { Header = option.Label };
            item.Click += (_, _) => viewModel.RemoveCommonAnnotation(option.Label);
            return item;
        }));
        contextMenu.ItemsSource = items;
        actionsButton.ContextMenu = contextMenu;
    }

    private static List<MenuItem> CreateScopeMenuItems(AnnotationCheckTileViewModel tile)
    {
        var items = new List<MenuItem>();
        // Cell is the only scope with a localized label.
        var scale = new MenuItem { Header = Loc.Get("image_check_show_scale") };
        scale.Click += (_, _) => tile.SelectScope(ImageCheckScope.Cell);
        items.Add(scale);
        // Cell already has the scale entry above, so it is skipped to avoid a second entry;
        // every other enum value gets its own item, labelled with its name.
        foreach (var scope in Enum.GetValues<ImageCheckScope>())
        {
            if (scope == ImageCheckScope.Cell)
            {
                continue;
            }

            var split = new MenuItem { Header = scope.ToString() };
            // The foreach variable is fresh on each pass, so each item's handler selects its own
            // scope value.
            split.Click += (_, _) => tile.SelectScope(scope);
            items.Add(split);
        }
        return items;
    }

    /// <summary>
    /// IsSelected is bound two-way, so ticking the box writes back to the option item.
    /// </summary>
    private IDataTemplate CreateOptionTemplate() =>
        new FuncDataTemplate<object>((_, _) => new CheckBox
        {
            [!ContentControl.ContentProperty] = new Binding("Label"),
            [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
            FontSize = 12,
            Margin = new Thickness(0, 1, 0, 1),
        });

    /// <summary>
    /// The tile template is passed in and used for each tile in the group's Tiles.
    /// </summary>
    private IDataTemplate CreateGroupTemplate(IDataTemplate tileTemplate) =>
        new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = this.FindResource("BrandTextBrush") as IBrush,
                    Margin = new Thickness(4, 6, 0, 3),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Tiles"),
                    ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
                    ItemTemplate = tileTemplate,
                },
            },
        });
}
