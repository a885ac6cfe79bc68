/*
 * Shows folder and file pickers and hand-built modal windows over the main window, and returns
 * what the user chose as a task result. The pickers go through the top level's storage provider
 * and return a local path or null. Each hand-built dialog pairs a Window with a
 * TaskCompletionSource. Button handlers set the result and then close the window. The Closed
 * handler sets the cancel value, and since TrySetResult keeps only the first value, the button's
 * answer survives the close. The settings editor keeps per-label reader and writer delegates, so
 * values can be read, written and reloaded whatever control edits them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DORNEVIA;
using DORNEVIA.Seg;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services;

/// <summary>
/// Avalonia implementation of <see cref="IDialogService"/> using
/// <see cref="Window"/>-based modal dialogs.
/// </summary>
public sealed partial class AvaloniaDialogService : IDialogService
{
    /// <summary>
    /// Returns the local path of the single folder picked, or null when there is no top level, the
    /// picker is cancelled, or nothing is picked. A start folder is suggested only when initialDir
    /// is given, and its lookup is awaited inside the options initializer, so it finishes before
    /// the picker opens.
    /// </summary>
    public async Task<string?> BrowseForNewFolderAsync(string title, string? initialDir, CancellationToken cancellationToken = default)
    {
        // Without a top level there is no storage provider to open a picker from, so the method
        // returns null at once.
        var topLevel = GetTopLevel();
        if (topLevel is null)
            return null;

        IReadOnlyList<IStorageFolder> result;
        try
        {
            result = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title                  = title,
                    AllowMultiple          = false,
                    SuggestedStartLocation = initialDir is not null
                        ? await topLevel.StorageProvider
                            .TryGetFolderFromPathAsync(initialDir)
                        : null,
                });
        }
        catch (OperationCanceledException)
        {
            // Cancellation gives the same null answer as dismissing the picker without a choice.
            return null;
        }

        // AllowMultiple is false, so only the first entry can matter; an empty list means the
        // picker was dismissed.
        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    /// <summary>
    /// Follows the same flow as BrowseForNewFolderAsync. It returns null when there is no top
    /// level, when the picker is cancelled or when nothing is selected, and otherwise the first
    /// folder's local path.
    /// </summary>
    public async Task<string?> BrowseForDirectoryAsync(string title, string? initialDir, CancellationToken cancellationToken = default)
    {
        var topLevel = GetTopLevel();
        if (topLevel is null)
            return null;

        IReadOnlyList<IStorageFolder> result;
        try
        {
            result = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title                    = title,
                    AllowMultiple            = false,
                    SuggestedStartLocation   = initialDir is not null
                        ? await topLevel.StorageProvider
                            .TryGetFolderFromPathAsync(initialDir)
                        : null,
                });
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    /// <summary>
    /// Returns one picked file's local path or null. A given filter becomes a single file type
    /// named after the title; a null filter leaves the picker unfiltered.
    /// </summary>
    public async Task<string?> BrowseForFileAsync(string title, string? filter, string? initialDir, CancellationToken cancellationToken = default)
    {
        var topLevel = GetTopLevel();
        if (topLevel is null) return null;

        // Avalonia converts POSIX glob patterns ("*.ext") to its own regex via
        // its internal FilePickerFileTypes.ConvertToRegex, which anchors with ^…$.
        // Bare extensions like ".json;.png" are NOT valid POSIX globs ('.' is a
        // literal), so they fall through as regex and ".json;.png" fails to anchor.
        // Emit proper "*.ext" patterns so every platform handles the filter correctly.
        var globs = filter?
            .Split(new[] { '|', ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p =>
            {
                // An entry that already looks like a glob passes through untouched, for example
                // '*.tif' or 'img[0-9].png'.
                if (p.Contains('*') || (p.Contains('[') && p.Contains(']')))
                    return p;
                // A bare extension is rebuilt as a glob. '.json;.png' splits into '.json' and
                // '.png', each loses its leading dots, and they become '*.json' and '*.png'. An
                // entry made only of dots trims to empty and is dropped as null.
                var ext = p.Trim().TrimStart('.');
                return string.IsNullOrEmpty(ext) ? null : "*." + ext;
            })
            .Where(p => p is not null)
            .Select(p => p!)
            .ToArray();

        // A null filter leaves globs null, so FileTypeFilter stays null and the picker shows every
        // file type.
        var fileTypeFilter = globs is not null
            ? new List<FilePickerFileType> { new(title) { Patterns = globs } }
            : null;

        IReadOnlyList<IStorageFile> result;
        try
        {
            result = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title            = title,
                    AllowMultiple    = false,
                    FileTypeFilter   = fileTypeFilter,
                    SuggestedStartLocation = initialDir is not null
                        ? await topLevel.StorageProvider
                            .TryGetFolderFromPathAsync(initialDir)
                        : null,
                });
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    /// <summary>
    /// Asks a yes/no question and returns proceed = true only when the Yes button is clicked. No,
    /// or closing the window any other way, yields false.
    /// </summary>
    public async Task<(bool proceed, string? outputDir)> ConfirmSaveAsync(
        string message, string title, CancellationToken cancellationToken = default)
    {
        // Completed by whichever comes first: a button click, which sets that button's Tag, or the
        // window closing, which sets false.
        var tcs     = new TaskCompletionSource<bool>();
        var confirm = new Window
        {
            Title                 = title,
            Width                 = 340,
            Height                = 130,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize             = false,
            Background            = new SolidColorBrush(Color.Parse("#1E1E1E")),
        };

        var root = new StackPanel
        {
            Margin  = new Thickness(16),
            Spacing = 14,
        };
        // The caller's message is shown first, followed by the fixed question about the output
        // subfolder.
        root.Children.Add(new TextBlock
        {
            Text         = message + " Save to a subfolder 'output/' ?",
            Foreground   = Brushes.WhiteSmoke,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });

        var btnRow = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing             = 10,
        };

        // Each button's Tag carries the bool it answers with. The click handler unboxes it, so the
        // Tag must stay a bool.
        var btnYes = new Button { Content = "Yes – save results", Padding = new Thickness(12, 6), Width = 170, Tag = true };
        var btnNo  = new Button { Content = "No – don\u2019t save", Padding = new Thickness(12, 6), Width = 130, Tag = false };

        // No is added before Yes, so with right alignment Yes ends up at the far right.
        btnRow.Children.Add(btnNo);
        btnRow.Children.Add(btnYes);
        root.Children.Add(btnRow);
        confirm.Content = root;

        // Handlers are attached by walking the layout. Only StackPanel children of root are
        // searched, and every Button found in them gets the same close-with-Tag handler.
        foreach (var child in root.Children)
        {
            if (child is StackPanel row)
            foreach (var c in row.Children)
            {
                if (c is Button btn)
                    btn.Click += (_, _) =>
                    {
                        // TrySetResult is used because the Close call below raises Closed, which
                        // tries to set false; only the first call takes effect.
                        tcs.TrySetResult((bool)btn.Tag!);
                        confirm.Close();
                    };
            }
        }

        // Covers closing the window without using a button. After a click this call does nothing,
        // because the result is already set.
        confirm.Closed += (_, _) => tcs.TrySetResult(false);
        // ShowDialog completes only after the window closes, and closing always sets the result,
        // so reading Result afterwards does not block.
        await confirm.ShowDialog(GetMainWindow());
        return (tcs.Task.Result, null); // caller sets output subfolder
    }

    /// <summary>
    /// Yes/no dialog using the same completion pattern as ConfirmSaveAsync: Yes returns true, and
    /// No or closing the window returns false.
    /// </summary>
    public async Task<bool> AskRaftAnnotationsAsync(CancellationToken cancellationToken = default)
    {
        var tcs     = new TaskCompletionSource<bool>();
        var confirm = new Window
        {
            Title                 = "Import raft annotations?",
            Width                 = 480,
            Height                = 190,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize             = false,
            Background            = new SolidColorBrush(Color.Parse("#171717")),
        };

        var root = new StackPanel { Margin = new Thickness(16), Spacing = 14 };
        root.Children.Add(new TextBlock
        {
            Text = "Federated Level 2 raft results can include encrypted annotations. "
                 + "Decrypt and use them to choose/verify colony class?",
            Foreground = Brushes.WhiteSmoke,
            TextWrapping = TextWrapping.Wrap,
        });

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
        };
        var btnYes = new Button { Content = "Yes – verify", Width = 110, Tag = true };
        var btnNo = new Button { Content = "No - automatic", Width = 120, Tag = false };
        // Handlers are attached while the buttons are added in No-then-Yes order, which places Yes
        // at the right.
        foreach (var btn in new[] { btnNo, btnYes })
        {
            btn.Click += (_, _) =>
            {
                // Each iteration of a C# foreach gets a fresh loop variable, so each handler reads
                // its own button's Tag.
                tcs.TrySetResult((bool)btn.Tag!);
                confirm.Close();
            };
            btnRow.Children.Add(btn);
        }
        root.Children.Add(btnRow);
        confirm.Content = root;
        confirm.Closed += (_, _) => tcs.TrySetResult(false);
        await confirm.ShowDialog(GetMainWindow());
        return tcs.Task.Result;
    }

    /// <summary>
    /// Yes/no dialog using the same completion pattern. It returns true only when 'Yes - add
    /// labels' is clicked, and false for No or for closing the window.
    /// </summary>
    public async Task<bool> AskAddLabelsAsync(CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<bool>();
        var confirm = new Window
        {
            Title = "Add training labels?",
            Width = 500,
            Height = 190,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#171717")),
        };

        var root = new StackPanel { Margin = new Thickness(16), Spacing = 14 };
        root.Children.Add(new TextBlock
        {
            Text = "Should uncertain drop and whole-spot groups saved from this image "
                 + "be added to the reusable label store?",
            Foreground = Brushes.WhiteSmoke,
            TextWrapping = TextWrapping.Wrap,
        });

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
        };
        var btnNo = new Button { Content = "No - only save results", Width = 160, Tag = false };
        var btnYes = new Button { Content = "Yes - add labels", Width = 150, Tag = true };
        foreach (var btn in new[] { btnNo, btnYes })
        {
            btn.Click += (_, _) =>
            {
                tcs.TrySetResult((bool)btn.Tag!);
                confirm.Close();
            };
            btnRow.Children.Add(btn);
        }

        root.Children.Add(btnRow);
        confirm.Content = root;
        confirm.Closed += (_, _) => tcs.TrySetResult(false);
        await confirm.ShowDialog(GetMainWindow());
        return tcs.Task.Result;
    }

    /// <summary>
    /// Shows one editable row per rule plus a spot threshold. It returns the edited rules with the
    /// chosen threshold, or null on Cancel or close. The returned list has one entry per input rule
    /// in the same order, disabled rules included.
    /// </summary>
    public async Task<AutoRaftAnnotationOptions?> AskAutoRaftAnnotationAsync(
        IReadOnlyList<AutoRaftAnnotationRule> rules,
        int spotThresh,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<AutoRaftAnnotationOptions?>();
        // Height grows 52 px per rule over a 280 px base and is clamped to 320..860. No rules give
        // 320, 3 rules give 436, and 12 rules would give 904, which is capped at 860.
        var popup = new Window
        {
            Title = "Configure Raft Annotations",
            Width = 620,
            Height = Math.Clamp(280 + (rules.Count * 52), 320, 860),
            MinWidth = 520,
            MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#171717")),
            ShowInTaskbar = false,
            SystemDecorations = SystemDecorations.Full,
        };

        // The starting threshold is forced into 1..100: a spotThresh of 0 or below shows 1, and
        // 250 shows 100.
        var thresholdEditor = new NumericUpDown
        {
            Minimum = 1m,
            Maximum = 100m,
            Increment = 1m,
            Value = Math.Clamp(Math.Max(1, spotThresh), 1, 100),
            FormatString = "0",
            Width = 120,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Any validation error already reported on the new editor is cleared, so it opens without
        // an error state.
        if (DataValidationErrors.GetHasErrors(thresholdEditor))
            DataValidationErrors.ClearErrors(thresholdEditor);

        // The five columns line up with the five headers added below: check box, channels,
        // condition, folder label and annotation text.
        var grid = new Grid
        {
            Margin = new Thickness(16),
            ColumnSpacing = 10,
            RowSpacing = 8,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,170,*,160"),
        };
        // Two rows exist up front, one for the header and one for the first rule. The loop
        // therefore adds a row only from the second rule on, and with no rules the grid still has
        // an empty second row.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // These lists are filled once per rule in rule order, so index i in each matches rules[i].
        // The threshold handler and Apply both rely on that alignment.
        var labelEditors = new List<TextBox>(rules.Count);
        var enabledEditors = new List<CheckBox>(rules.Count);
        var conditionLabels = new List<TextBlock>(rules.Count);
        // Holds the threshold the current suggestions were written for. The ValueChanged handler
        // compares each text box against the suggestion at this value before moving to the new
        // threshold.
        int displayedThreshold = Math.Max(1, (int)(thresholdEditor.Value ?? 1m));

        void MakeHeader(string text, int column)
        {
            var header = new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Foreground = Brushes.WhiteSmoke,
            };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, column);
            grid.Children.Add(header);
        }

        MakeHeader("Enabled", 0);
        MakeHeader("Channels", 1);
        MakeHeader("Condition", 2);
        MakeHeader("Folder label", 3);
        MakeHeader("raft_annotations.txt", 4);

        for (int i = 0; i < rules.Count; i++)
        {
            // Row i+1 holds rule i, because row 0 is the header row.
            int row = i + 1;
            var rule = rules[i];
            if (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var enabled = new CheckBox
            {
                IsChecked = rule.Enabled,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(enabled, rule.ShortReason);
            enabledEditors.Add(enabled);

            // With Ch1 = 1 the channel text reads 'CH1'. With Ch2 = 3 as well it reads 'CH1 +
            // CH3'.
            var channels = new TextBlock
            {
                Text = $"CH{rule.Ch1}" + (rule.Ch2.HasValue ? $" + CH{rule.Ch2.Value}" : ""),
                Foreground = Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(channels, rule.ShortReason);

            // The condition text depends on the threshold and is rewritten whenever the threshold
            // changes.
            var condition = new TextBlock
            {
                Text = rule.GetDisplayCondition(displayedThreshold),
                Foreground = Brushes.Gainsboro,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(condition, rule.ShortReason);
            conditionLabels.Add(condition);

            var folder = new TextBlock
            {
                Text = rule.Name,
                Foreground = Brushes.LightSkyBlue,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(folder, rule.ShortReason);

            // The annotation text is single-line and limited to 256 characters.
            var text = new TextBox
            {
                Text = rule.AnnotationText,
                MaxLength = 256,
                AcceptsReturn = false,
                AcceptsTab = false,
                TextWrapping = TextWrapping.NoWrap,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(text, rule.ShortReason);
            labelEditors.Add(text);

            Grid.SetRow(enabled, row);
            Grid.SetColumn(enabled, 0);
            grid.Children.Add(enabled);

            Grid.SetRow(channels, row);
            Grid.SetColumn(channels, 1);
            grid.Children.Add(channels);

            Grid.SetRow(condition, row);
            Grid.SetColumn(condition, 2);
            grid.Children.Add(condition);

            Grid.SetRow(folder, row);
            Grid.SetColumn(folder, 3);
            grid.Children.Add(folder);

            Grid.SetRow(text, row);
            Grid.SetColumn(text, 4);
            grid.Children.Add(text);
        }

        // Rewrites every condition for the new threshold. An annotation text is replaced only if
        // it still equals, trimmed and ignoring case, the suggestion for the previous threshold.
        // Going from 3 to 5 updates a box still holding the threshold-3 suggestion to the
        // threshold-5 one, while text the user typed is kept.
        thresholdEditor.ValueChanged += (_, _) =>
        {
            // A cleared editor (null Value) counts as 1, and so does anything below 1.
            int newThreshold = Math.Max(1, (int)(thresholdEditor.Value ?? 1m));
            for (int i = 0; i < rules.Count; i++)
            {
                conditionLabels[i].Text = rules[i].GetDisplayCondition(newThreshold);
                string oldSuggestion = rules[i].GetSuggestedAnnotationText(displayedThreshold);
                if (string.Equals(labelEditors[i].Text?.Trim(), oldSuggestion, StringComparison.OrdinalIgnoreCase))
                    labelEditors[i].Text = rules[i].GetSuggestedAnnotationText(newThreshold);
            }
            // Updated after the loop, so every rule compares against the same old threshold.
            displayedThreshold = newThreshold;
        };

        var validationError = new TextBlock
        {
            Foreground = Brushes.OrangeRed,
            FontSize = 12,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
        };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        var btnApply = new Button { Content = "Apply", Width = 100 };
        var btnCancel = new Button { Content = "Cancel", Width = 100 };
        btnRow.Children.Add(btnCancel);
        btnRow.Children.Add(btnApply);

        var titleRow = new StackPanel
        {
            Margin = new Thickness(16, 16, 16, 0),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 12,
        };
        titleRow.Children.Add(new TextBlock
        {
            Text = "Configure Raft Annotations",
            Foreground = Brushes.WhiteSmoke,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = "Spot threshold",
            Foreground = Brushes.WhiteSmoke,
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleRow.Children.Add(thresholdEditor);

        var status = new TextBlock
        {
            Foreground = Brushes.Gainsboro,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = "Select folder rules to create. Edit the annotation text written into each folder's raft_annotations.txt.",
            Margin = new Thickness(0, 0, 0, 12),
        };

        var root = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(16),
        };
        root.Children.Add(titleRow);
        root.Children.Add(status);
        root.Children.Add(grid);
        root.Children.Add(validationError);
        root.Children.Add(btnRow);
        popup.Content = root;

        // Checks rules in order, and the first enabled rule with blank text stops Apply with an
        // error while the dialog stays open. Disabled rules may have empty text. Each rule is
        // copied with its check state and trimmed text, and its other properties are unchanged.
        btnApply.Click += (_, _) =>
        {
            var editedRules = new List<AutoRaftAnnotationRule>(rules.Count);
            bool anySelected = false;
            for (int i = 0; i < rules.Count; i++)
            {
                bool enabled = enabledEditors[i].IsChecked == true;
                string text = (labelEditors[i].Text ?? "").Trim();
                if (enabled)
                {
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        validationError.Text = "Enabled rules need annotation text.";
                        validationError.IsVisible = true;
                        return;
                    }
                    anySelected = true;
                }
                // The with expression builds a new rule value, so rules[i] itself is left as it
                // was.
                editedRules.Add(rules[i] with
                {
                    Enabled = enabled,
                    AnnotationText = text,
                });
            }

            // At least one rule must be enabled. Otherwise an error is shown and the dialog stays
            // open.
            if (!anySelected)
            {
                validationError.Text = "Select at least one annotation rule.";
                validationError.IsVisible = true;
                return;
            }

            // The threshold is read again from the editor, using the same rule as elsewhere: null
            // counts as 1 and the minimum is 1.
            int chosenThreshold = Math.Max(1, (int)(thresholdEditor.Value ?? 1m));
            // The result is set before Close, so the Closed handler's null is ignored.
            tcs.TrySetResult(new AutoRaftAnnotationOptions(editedRules, chosenThreshold));
            popup.Close();
        };

        btnCancel.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            popup.Close();
        };
        popup.Opened += (_, _) => BringWindowToFront(popup);
        // Closing by any route other than Apply yields null.
        popup.Closed += (_, _) => tcs.TrySetResult(null);

        await popup.ShowDialog(GetMainWindow());
        return tcs.Task.Result;
    }

    /// <summary>
    /// Lets the user rename each schema row and choose its color. It returns one updated row per
    /// input row, in the same order, or null on Cancel or close. The color editor is a preset
    /// dropdown when SchemaColorChoices has entries and a hex text box otherwise, and that mode is
    /// fixed for the whole dialog.
    /// </summary>
    public async Task<IReadOnlyList<SchemaRow>?> AskSchemaEditorAsync(
        IReadOnlyList<SchemaRow> rows,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<IReadOnlyList<SchemaRow>?>();
        // Height follows the same rule of 52 px per row over a 280 px base, capped at 700. 5 rows
        // give 540, and 9 rows would give 748, which is capped.
        var popup = new Window
        {
            Title = "Edit Schema Labels and Colors",
            Width = 600,
            Height = Math.Clamp(280 + (rows.Count * 52), 320, 700),
            MinWidth = 520,
            MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.Full,
            Background = new SolidColorBrush(Color.Parse("#171717")),
            ShowInTaskbar = false,
        };

        var grid = new Grid
        {
            Margin = new Thickness(16),
            ColumnSpacing = 12,
            RowSpacing = 8,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,210,130"),
        };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        void MakeHeader(string text, int column)
        {
            var header = new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Foreground = Brushes.WhiteSmoke,
            };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, column);
            grid.Children.Add(header);
        }

        MakeHeader("Label", 1);
        MakeHeader("Color", 2);
        MakeHeader("Hex", 3);

        // Per-row editor lists are indexed like rows. Only the list for the active mode,
        // colorCombos or hexEditors, is filled, and Save reads only that one.
        var labelEditors = new List<TextBox>(rows.Count);
        IReadOnlyList<SchemaColorChoice> colorChoices = DORNEVIA.Seg.SegmentationConfig.SchemaColorChoices;
        bool useColorDropdown = colorChoices.Count > 0;
        var colorCombos = new List<ComboBox>(rows.Count);
        var hexEditors = new List<TextBox>(rows.Count);

        for (int i = 0; i < rows.Count; i++)
        {
            int row = i + 1;
            var rowData = rows[i];
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            // The swatch previews the row's color and has no background when the stored hex does
            // not parse.
            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.Parse("#7A7A7A")),
                VerticalAlignment = VerticalAlignment.Center,
            };

            if (TryParseHex(rowData.ColorHex, out var parsedColor))
                swatch.Background = new SolidColorBrush(parsedColor, 1);

            var label = new TextBox
            {
                Text = rowData.Label,
                MaxLength = 64,
                AcceptsReturn = false,
                AcceptsTab = false,
                TextWrapping = TextWrapping.NoWrap,
            };
            ToolTip.SetTip(label, rowData.Label);
            labelEditors.Add(label);

            Control colorEditor;
            if (useColorDropdown)
            {
                var colorCombo = new ComboBox
                {
                    ItemsSource = colorChoices.Select(c => c.Name).ToList(),
                    Width = 200,
                    Height = 30,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                // Presets are matched by comparing the normalized stored hex with each choice's
                // Hex, ignoring case. With no match SelectedIndex stays -1, so the combo starts
                // empty.
                string? normalizedHex = NormalizeHexForDisplay(rowData.ColorHex);
                int matchIndex = -1;
                for (int c = 0; c < colorChoices.Count; c++)
                {
                    if (string.Equals(colorChoices[c].Hex, normalizedHex, StringComparison.OrdinalIgnoreCase))
                    {
                        matchIndex = c;
                        break;
                    }
                }
                colorCombo.SelectedIndex = matchIndex;
                colorCombos.Add(colorCombo);

                // Only an in-range selection whose hex parses recolors the swatch. A cleared
                // selection leaves the last color.
                colorCombo.SelectionChanged += (_, _) =>
                {
                    int selected = colorCombo.SelectedIndex;
                    if (selected >= 0 && selected < colorChoices.Count && TryParseHex(colorChoices[selected].Hex, out var chosenColor))
                        swatch.Background = new SolidColorBrush(chosenColor, 1);
                };
                colorEditor = colorCombo;
            }
            else
            {
                var hexText = new TextBox
                {
                    Text = NormalizeHexForDisplay(rowData.ColorHex),
                    MaxLength = 8,
                    AcceptsReturn = false,
                    AcceptsTab = false,
                    Width = 130,
                    TextWrapping = TextWrapping.NoWrap,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                hexEditors.Add(hexText);
                // The swatch follows the text only while it parses, so a half-typed value keeps
                // the previous color.
                hexText.TextChanged += (_, _) =>
                {
                    if (TryParseHex(hexText.Text, out var chosenColor))
                        swatch.Background = new SolidColorBrush(chosenColor, 1);
                };
                colorEditor = hexText;
            }

            Grid.SetRow(swatch, row);
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            Grid.SetRow(label, row);
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);

            Grid.SetRow(colorEditor, row);
            Grid.SetColumn(colorEditor, 2);
            grid.Children.Add(colorEditor);
        }

        var saveBtn = new Button { Content = "Save", Width = 100 };
        var cancelBtn = new Button { Content = "Cancel", Width = 100 };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(saveBtn);

        var status = new TextBlock
        {
            Foreground = Brushes.Gainsboro,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = useColorDropdown
                ? "Each color row is locked to class count. Select a preset color from the dropdown."
                : "Each color row is locked to class count. Enter only valid #RRGGBB hex values.",
            Margin = new Thickness(0, 0, 0, 12),
        };

        var root = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(16),
        };
        root.Children.Add(status);
        root.Children.Add(grid);
        root.Children.Add(btnRow);
        popup.Content = root;

        // Builds each row from its editors. The label is the trimmed text, falling back to the
        // original label. The color comes from the editor of the active mode and is normalized the
        // same way as for display.
        saveBtn.Click += (_, _) =>
        {
            var updated = new List<SchemaRow>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var newLabel = (labelEditors[i].Text ?? row.Label ?? "").Trim();
                string colorHex;
                if (useColorDropdown)
                {
                    // With no preset selected, the row keeps its original ColorHex, normalized.
                    int selected = colorCombos[i].SelectedIndex;
                    colorHex = NormalizeHexForDisplay(selected >= 0 && selected < colorChoices.Count
                        ? colorChoices[selected].Hex
                        : row.ColorHex)!;
                }
                else
                {
                    // In hex mode the text in the box is passed through NormalizeHexForDisplay and
                    // stored.
                    colorHex = NormalizeHexForDisplay(hexEditors[i].Text)!;
                }
                // Every other property of the row is carried over unchanged into the new value.
                updated.Add(row with
                {
                    ColorHex = colorHex,
                    Label = newLabel,
                });
            }

            tcs.TrySetResult(updated);
            popup.Close();
        };

        cancelBtn.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            popup.Close();
        };
        popup.Opened += (_, _) => BringWindowToFront(popup);
        popup.Closed += (_, _) => tcs.TrySetResult(null);

        await popup.ShowDialog(GetMainWindow());
        return tcs.Task.Result;
    }

    /// <summary>
    /// Builds an editor for each field, with the control type chosen from the field's label. After
    /// Save passes validation it returns the final values keyed by label. It returns null on
    /// Cancel, on close, or when fields is empty. The callbacks let the caller react to edits, hide
    /// rows, show warnings, validate, preview and load values while the dialog is open.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> AskTextEditorAsync(
        string title,
        IReadOnlyList<(string Label, string Value)> fields,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? choices = null,
        IReadOnlyDictionary<string, string>? fieldToolTips = null,
        Func<IReadOnlyDictionary<string, string>, string?>? onValidate = null,
        Func<IReadOnlyDictionary<string, string>, string?>? onWarning = null,
        Action<IReadOnlyDictionary<string, string>>? onSave = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoadModel = null,
        Action<IReadOnlyDictionary<string, string>, Action<string, string>>? onChanged = null,
        Func<IReadOnlyDictionary<string, string>, IReadOnlyCollection<string>>? computeHiddenFields = null,
        Action<IReadOnlyDictionary<string, string>>? onCellMaskPreview = null,
        Action<IReadOnlyDictionary<string, string>, int>? onSpotMaskPreview = null,
        bool showRejected = false,
        Action<bool>? onShowRejectedChanged = null,
        Action<IReadOnlyDictionary<string, string>>? onPreview = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoad = null,
        CancellationToken cancellationToken = default)
    {
        // With nothing to edit, no window is shown.
        if (fields.Count == 0)
            return null;

        var tcs = new TaskCompletionSource<IReadOnlyDictionary<string, string>?>();
        const int defaultPopupWidth = 680;
        const int defaultPopupHeight = 720;
        const int minPopupWidth = 420;
        const int minPopupHeight = 420;

        // readers and writers map each label, ignoring case, to delegates over its editor, so
        // callers need not know whether it is a text box, combo, check box or check-box group.
        // RegisterEditor fills them.
        var readers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase);
        var writers = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
        var contextualRefreshers = new List<Action>();
        // Holds the last hidden set applied to the grid. It starts empty, so an empty hidden list
        // at startup causes no rebuild.
        var lastHidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        TextBlock? previewFreshness = null;
        CheckBox? autoPreviewToggle = null;
        DispatcherTimer? autoPreviewTimer = null;
        bool previewHasRun = false;

        // Reads the live editor when one is registered, and otherwise the field's original value.
        // A label missing from fields yields null, because FirstOrDefault returns the default
        // tuple.
        string? GetValue(string label)
        {
            if (readers.TryGetValue(label, out var reader))
                return reader();
            return fields.FirstOrDefault(field => field.Label == label).Value;
        }

        // A label without a writer is ignored, so loaded or dependent keys that match no editor
        // are dropped.
        void SetValue(string label, string value)
        {
            if (writers.TryGetValue(label, out var writer))
                writer(value);
        }

        // Snapshots every field, hidden ones included, into a dictionary keyed with ordinal
        // comparison, and turns null reads into empty strings. With duplicate labels, the later
        // field overwrites the earlier key.
        IReadOnlyDictionary<string, string> BuildValues()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in fields)
                values[field.Label] = GetValue(field.Label) ?? "";
            return values;
        }

        var dialog = new Window
        {
            Title = title,
            Width = defaultPopupWidth,
            Height = defaultPopupHeight,
            MinWidth = minPopupWidth,
            MinHeight = minPopupHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#050505")),
            ShowInTaskbar = false,
        };

        // The columns are the label, the preview button under the 'Segmentation options' header,
        // the read-only default value, and the editor, which takes the remaining width.
        var fieldsGrid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        fieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        void MakeHeader(string headerText, int column)
        {
            var header = new TextBlock
            {
                Text = headerText,
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Foreground = Brushes.WhiteSmoke,
            };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, column);
            fieldsGrid.Children.Add(header);
        }

        MakeHeader("Segmentation options", 1);
        MakeHeader("Label", 0);
        MakeHeader("Default value", 2);
        MakeHeader("User editable value", 3);

        // Every editor is built once and kept here. PopulateFieldsGrid only moves these controls
        // in and out of the grid, so edits survive row rebuilds.
        var built = new List<(string Label, bool Internal, Control Editor)>(fields.Count);
        var internalValidators = new List<Func<string?>>();
        var internalWarnings = new List<Func<string?>>();
        // Set while values are written by code, so the editors' change events return early instead
        // of each running NotifyChanged. The code doing the writes runs one pass afterwards.
        var suppressChangeNotifications = false;
        // These labels are always placed after every other visible row.
        var pinnedBottom = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SegmentationConfig.ShowRejectedLabel,
            SegmentationConfig.SaveModelLabel,
        };
        // Holds the 'sitk' labels revealed by the advanced toggle. While it is empty, every label
        // containing 'sitk' is left out.
        var advanced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Drops 'sitk' labels that are not revealed, then the labels the caller hides for the
        // current values, then moves pinned labels to the end. Fields [A, sitkX, SaveModel, B],
        // with nothing revealed and B hidden, give [A, SaveModel].
        IReadOnlyList<(string Label, string Value)> BuildVisibleFields()
        {
            var visible = new List<(string Label, string Value)>();
            foreach (var field in fields)
            {
                if (field.Label.Contains("sitk", StringComparison.OrdinalIgnoreCase) && !advanced.Contains(field.Label))
                    continue;
                visible.Add(field);
            }
            // computeHiddenFields receives the live values, so which rows show can depend on other
            // settings. A null result hides nothing.
            var hidden = computeHiddenFields is null
                ? Array.Empty<string>()
                : computeHiddenFields(BuildValues()) ?? Array.Empty<string>();
            var hiddenSet = hidden.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var shown = new List<(string Label, string Value)>();
            var bottom = new List<(string Label, string Value)>();
            foreach (var field in visible)
            {
                if (hiddenSet.Contains(field.Label)) continue;
                if (pinnedBottom.Contains(field.Label)) bottom.Add(field);
                else shown.Add(field);
            }
            shown.AddRange(bottom);
            return shown;
        }

        var warningNotice = new TextBlock
        {
            Foreground = Brushes.Gold,
            FontSize = 12,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
        };

        var validationError = new TextBlock
        {
            Foreground = Brushes.Red,
            FontSize = 12,
            IsVisible = false,
        };

        void UpdateNotices(IReadOnlyDictionary<string, string> values)
        {
            // The caller's warning wins. The internal checks are consulted only when it is blank,
            // and the first non-blank one is used; a blank result hides the notice.
            string? warning = onWarning?.Invoke(values);
            if (string.IsNullOrWhiteSpace(warning))
                warning = internalWarnings.Select(check => check()).FirstOrDefault(w => !string.IsNullOrWhiteSpace(w));
            warningNotice.Text = warning ?? "";
            warningNotice.IsVisible = !string.IsNullOrWhiteSpace(warning);
        }

        // Rebuilds the grid only when the hidden set differs, ignoring case, from the last one
        // applied. Edits that don't change visibility leave the grid alone.
        void RefreshHiddenRows()
        {
            var hidden = computeHiddenFields?.Invoke(BuildValues()) ?? Array.Empty<string>();
            if (lastHidden.SetEquals(hidden))
                return;
            lastHidden = new HashSet<string>(hidden, StringComparer.OrdinalIgnoreCase);
            PopulateFieldsGrid();
        }

        void RunPreview()
        {
            // Without a preview callback nothing runs, and the freshness text is left as it is.
            if (onPreview is null)
                return;
            onPreview(BuildValues());
            // Recording that a preview ran makes later staleness text say 'out of date' instead of
            // 'not run'.
            previewHasRun = true;
            if (previewFreshness is not null)
            {
                previewFreshness.Text = "Preview up to date";
                previewFreshness.Foreground = Brushes.LightGreen;
            }
        }

        // Central reaction to any edit. It runs the refreshers, updates hidden rows, marks the
        // preview stale and restarts the auto-preview delay. It then lets onChanged write
        // dependent values and finally refreshes the notices. It returns at once while a write
        // made by code is in progress.
        void NotifyChanged()
        {
            if (suppressChangeNotifications)
                return;

            // ToArray snapshots the list, so a refresher may change it during the loop.
            foreach (var refresh in contextualRefreshers.ToArray())
                refresh();
            RefreshHiddenRows();

            if (previewFreshness is not null)
            {
                // With auto preview on, the text says the preview is updating. Otherwise it tells
                // a preview that ran before apart from one that never ran.
                previewFreshness.Text = autoPreviewToggle?.IsChecked == true
                    ? "Preview updating..."
                    : previewHasRun
                        ? "Preview out of date - click Preview"
                        : "Preview not run - click Preview";
                previewFreshness.Foreground = Brushes.Gold;
            }

            // Stop followed by Start restarts the one-second interval, so a burst of edits
            // triggers a single preview one second after the last change.
            if (autoPreviewToggle?.IsChecked == true && onPreview is not null && autoPreviewTimer is not null)
            {
                autoPreviewTimer.Stop();
                autoPreviewTimer.Start();
            }

            // Without onChanged, or before any editor is registered, only the notices are
            // refreshed.
            if (onChanged is null || readers.Count == 0)
            {
                UpdateNotices(BuildValues());
                return;
            }

            bool wroteDependentValue = false;
            // onChanged receives the current values and a setter. Each setter call writes through
            // the label's writer with notifications suppressed, so it does not recurse into
            // NotifyChanged. Unknown labels are ignored, and a null value is written as an empty
            // string.
            onChanged(BuildValues(), (label, nextValue) =>
            {
                if (!writers.TryGetValue(label, out var write))
                    return;
                suppressChangeNotifications = true;
                try
                {
                    write(nextValue ?? "");
                    wroteDependentValue = true;
                }
                finally
                {
                    suppressChangeNotifications = false;
                }
            });

            // A dependent write may change visibility or contextual state, so those steps run once
            // more and read the new values.
            if (wroteDependentValue)
            {
                foreach (var refresh in contextualRefreshers.ToArray())
                    refresh();
                RefreshHiddenRows();
            }
            UpdateNotices(BuildValues());
        }

        // Connects an editor to readers, writers and NotifyChanged according to its control type.
        // A control that matches no case registers nothing, so its field keeps reading the
        // original value.
        void RegisterEditor(string label, Control editor)
        {
            switch (editor)
            {
                case CheckBox checkBox:
                    // A check box reads as 'True' or 'False'. After trimming, the writer treats
                    // only the listed spellings as true: '1' or 'yes' checks the box, while 'TRUE'
                    // or 'on' unchecks it.
                    readers[label] = () => checkBox.IsChecked == true ? "True" : "False";
                    writers[label] = v => checkBox.IsChecked = v.Trim() is "True" or "true" or "1" or "yes" or "y";
                    checkBox.IsCheckedChanged += (_, _) => NotifyChanged();
                    break;
                case ComboBox combo:
                    readers[label] = () => combo.SelectedItem?.ToString() ?? "";
                    // The writer assigns the string straight to SelectedItem.
                    writers[label] = v => combo.SelectedItem = v;
                    combo.SelectionChanged += (_, _) => NotifyChanged();
                    break;
                case TextBox textBox:
                    readers[label] = () => textBox.Text ?? "";
                    writers[label] = v => textBox.Text = v;
                    textBox.TextChanged += (_, _) => NotifyChanged();
                    break;
                // A browse panel is registered through its first TextBox. The path text is what
                // gets read and written, and typing a path triggers NotifyChanged.
                case Grid browsePanel when browsePanel.Children.OfType<TextBox>().FirstOrDefault() is { } pathBox:
                    RegisterEditor(label, pathBox);
                    break;
                case StackPanel panel:
                    var checks = panel.Children.OfType<CheckBox>().ToList();
                    // A check-box group reads as the string Tags of its checked boxes, joined with
                    // commas in panel order. Writing 'channel_shift, vignette' checks both boxes,
                    // ignoring case. Reading back gives 'vignette,channel_shift' when vignette
                    // comes first in the panel.
                    readers[label] = () => string.Join(",", checks.Where(c => c.IsChecked == true).Select(c => c.Tag as string ?? ""));
                    writers[label] = v =>
                    {
                        var selectedItems = v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        foreach (var c in checks)
                            c.IsChecked = selectedItems.Contains(c.Tag as string ?? "", StringComparer.OrdinalIgnoreCase);
                    };
                    foreach (var c in checks)
                        c.IsCheckedChanged += (_, _) => NotifyChanged();
                    break;
            }
        }

        // Picks one editor per field by its label, trying these cases in order: the show-rejected
        // check box, the save-model check box, a path with Browse, fixed or caller-supplied
        // choices, the three-class preset, check-box groups, the merge strategy, and finally a
        // plain text box.
        foreach (var (Label, Value) in fields)
        {
            Control editor;

            if (Label.Equals(SegmentationConfig.ShowRejectedLabel, StringComparison.OrdinalIgnoreCase))
            {
                // The initial state comes from the showRejected argument, not from the field's
                // value. Each toggle is also reported through onShowRejectedChanged, in addition
                // to the NotifyChanged hook added later.
                var checkBox = new CheckBox
                {
                    IsChecked = showRejected,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                checkBox.IsCheckedChanged += (_, _) => onShowRejectedChanged?.Invoke(checkBox.IsChecked == true);
                editor = checkBox;
            }
            else if (Label.Equals(SegmentationConfig.SaveModelLabel, StringComparison.OrdinalIgnoreCase))
            {
                // GetValue runs before this field's editor is registered, so it reads the field's
                // original value. Any value that is not a false spelling (False, false, 0, no, n)
                // starts checked, including an empty or null one.
                var checkBox = new CheckBox
                {
                    IsChecked = GetValue(Label)?.Trim() is "False" or "false" or "0" or "no" or "n" ? false : true,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                editor = checkBox;
            }
            else if (Label.Equals("sitkpath", StringComparison.OrdinalIgnoreCase) ||
                Label.Contains("directory", StringComparison.OrdinalIgnoreCase))
            {
                // A label containing 'directory' gets a folder picker, and 'sitkpath' gets a file
                // picker. Since 'sitkpath' contains 'sitk', its row shows only when the advanced
                // toggle is on.
                bool isDirectory = Label.Contains("directory", StringComparison.OrdinalIgnoreCase);
                var path = new TextBox
                {
                    Text = Value,
                    AcceptsReturn = false,
                    AcceptsTab = false,
                    TextWrapping = TextWrapping.NoWrap,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    IsReadOnly = false,
                };
                ToolTip.SetTip(path, Label);
                ToolTip.SetShowDelay(path, 2000);

                var browse = new Button
                {
                    Content = "Browse",
                    Width = 200,
                    FontSize = 10,
                };
                ToolTip.SetTip(browse, Label);
                ToolTip.SetShowDelay(browse, 2000);
                browse.Classes.Add("fiveGrayButton");
                
                // The picker starts at the typed path when it is an existing folder. For the file
                // picker it can also start at the parent of an existing file; otherwise no start
                // folder is suggested. The path box changes only when exactly one item comes back,
                // and that change raises NotifyChanged through the text box.
                browse.Click += async (_, _) => {
                    var topLevel = GetTopLevel();
                    if (topLevel is null)
                        return;

                    if (isDirectory)
                    {
                        var folder = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                        {
                            Title = Label,
                            AllowMultiple = false,
                            SuggestedStartLocation = Directory.Exists(path.Text) ?
                                await topLevel.StorageProvider.TryGetFolderFromPathAsync(path.Text) : null
                        });
                        if (folder is { Count: 1 })
                            path.Text = folder[0].Path.LocalPath;
                    }
                    else
                    {
                        var suggestedStart = Directory.Exists(path.Text)
                            ? await topLevel.StorageProvider.TryGetFolderFromPathAsync(path.Text)
                            : File.Exists(path.Text)
                                ? await topLevel.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(path.Text)!)
                                : null;

                        var file = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                        {
                            Title = Label,
                            AllowMultiple = false,
                            SuggestedStartLocation = suggestedStart
                        });
                        if (file is { Count: 1 })
                            path.Text = file[0].Path.LocalPath;
                    }
                };

                var browsePanel = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                Grid.SetColumn(path, 0);
                Grid.SetColumn(browse, 1);
                browsePanel.Children.Add(path);
                browsePanel.Children.Add(browse);

                editor = browsePanel;
            }
            else if (Label.Equals(SegmentationConfig.ModelArchitectureLabel, StringComparison.OrdinalIgnoreCase) ||
                Label.Equals(SegmentationConfig.LossFunctionLabel, StringComparison.OrdinalIgnoreCase) ||
                choices?.ContainsKey(Label) == true)
            {
                // A value not found among the options, compared ordinally after trimming, is
                // replaced by the first option, so 'b' with options ['a','c'] becomes 'a'. With no
                // options the original text is kept.
                var selected = Value?.Trim() ?? "";
                IReadOnlyList<string> options;
                // The architecture and loss labels always use the built-in lists, even when
                // choices has an entry for them.
                if (Label.Equals(SegmentationConfig.ModelArchitectureLabel, StringComparison.OrdinalIgnoreCase))
                    options = SegmentationConfig.ModelArchitectures;
                else if (Label.Equals(SegmentationConfig.LossFunctionLabel, StringComparison.OrdinalIgnoreCase))
                    options = SegmentationConfig.LossFunctions;
                else
                    options = choices![Label];

                if (!options.Any(x => string.Equals(x, selected, StringComparison.Ordinal)))
                    selected = options.FirstOrDefault() ?? selected;

                var combo = new ComboBox
                {
                    ItemsSource = options,
                    SelectedItem = selected,
                    Height = 30,
                    Width = 220,
                };
                // Only a label equal to LossFunctionLabel gets the loss text. Every other combo
                // from this branch gets the architecture text.
                ToolTip.SetTip(combo, Label == SegmentationConfig.LossFunctionLabel
                    ? "Training loss/objective. Switching to DiceBCE enables the BCE/Dice sliders."
                    : "Model architecture used by this segmentation run.");
                editor = combo;
            }
            else if (Label.Equals(SegmentationConfig.ThreeClassPresetLabel, StringComparison.OrdinalIgnoreCase))
            {
                // A preset value that fails to parse falls back to the default preset's name.
                var selected = SegmentationConfig.ParseThreeClassPreset(Value) is { } preset
                    ? SegmentationConfig.ThreeClassPresetToString(preset)
                    : SegmentationConfig.ThreeClassPresetToString(SegmentationConfig.DefaultThreeClassPreset);
                var combo = new ComboBox
                {
                    ItemsSource = SegmentationConfig.ThreeClassPresetNames,
                    SelectedItem = selected,
                    Height = 30,
                    Width = 260,
                };
                ToolTip.SetTip(combo, "Applies the standard 3-class receptor/vginie or repressor layout.");
                editor = combo;
            }
            else if (Label.Equals(SegmentationConfig.AugmentationPolicyLabel, StringComparison.OrdinalIgnoreCase) ||
                     Label.Equals(SegmentationConfig.SpotCompartmentsLabel, StringComparison.OrdinalIgnoreCase))
            {
                // Entries are trimmed and empty ones dropped, so 'vignette, ,channel_shift' yields
                // two. A null value leaves every box unchecked.
                var values = Value?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(x => x.Trim())
                                  .Where(x => x.Length > 0)
                                  .ToArray()
                             ?? Array.Empty<string>();

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                };

                if (Label.Equals(SegmentationConfig.AugmentationPolicyLabel, StringComparison.OrdinalIgnoreCase))
                {
                    // The augmentation choices come from choices when it has this label, and
                    // otherwise from the two built-in options.
                    string[] policyChoices = choices?.TryGetValue(Label, out var customChoices) == true
                        ? customChoices.ToArray()
                        : new[] { "vignette", "channel_shift" };

                    foreach (var choice in policyChoices)
                    {
                        var check = new CheckBox
                        {
                            Content = choice,
                            Foreground = Brushes.WhiteSmoke,
                            IsChecked = values.Any(v => string.Equals(v, choice, StringComparison.OrdinalIgnoreCase)),
                            Tag = choice,
                        };
                        panel.Children.Add(check);
                    }
                }
                else
                {
                    // The compartment options come from choices when it has an entry for
                    // SpotCompartmentsLabel, and otherwise from SegmentationConfig.
                    var customChoices = choices?.TryGetValue(SegmentationConfig.SpotCompartmentsLabel, out var spotCompartmentChoices) == true
                        ? spotCompartmentChoices
                        : SegmentationConfig.SpotCompartmentChoices;
                    var nullValuesItem = GetFirstSpotCompartmentNullValuesItem(customChoices);

                    foreach (var choice in customChoices)
                    {
                        var check = new CheckBox
                        {
                            Content = choice,
                            Foreground = Brushes.WhiteSmoke,
                            IsChecked = values.Any(v => string.Equals(v, choice, StringComparison.OrdinalIgnoreCase)),
                            Tag = choice,
                        };

                        // When an exclusive entry exists, checking any other box unchecks it. The
                        // rule works one way only: checking the exclusive entry itself leaves the
                        // other boxes checked.
                        if (nullValuesItem is not null &&
                            !string.Equals(choice, nullValuesItem, StringComparison.OrdinalIgnoreCase))
                        {
                            check.IsCheckedChanged += (_, _) =>
                            {
                                if (check.IsChecked != true)
                                    return;

                                foreach (var child in panel.Children)
                                {
                                    if (child is CheckBox other &&
                                        string.Equals(
                                            other.Tag as string,
                                            nullValuesItem,
                                            StringComparison.OrdinalIgnoreCase))
                                    {
                                        other.IsChecked = false;
                                    }
                                }
                            };
                        }

                        panel.Children.Add(check);
                    }
                }

                editor = panel;
            }
            else if (Label.Equals(SegmentationConfig.SpotMergeStrategyLabel, StringComparison.OrdinalIgnoreCase))
            {
                // Matches the known strategies ignoring case. Anything else, including null,
                // selects HybridPriority.
                var selected = SegmentationConfig.SpotMergeStrategies.FirstOrDefault(x =>
                    string.Equals(x, (Value ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? SegmentationConfig.HybridPriority;
                var combo = new ComboBox
                {
                    ItemsSource = SegmentationConfig.SpotMergeStrategies,
                    SelectedItem = selected,
                    Height = 30,
                    Width = 220,
                };
                ToolTip.SetTip(combo, "How annotation-derived spots hand off to SAM spots for M refinement.");
                editor = combo;
            }
            else
            {
                // The PripsConfig field gets a multi-line monospace editor of up to 50000
                // characters that accepts Return and Tab. Every other field gets a single-line box
                // of up to 256 characters.
                var maxLength = Label.Equals(PripsConfig.ConfigLabel, StringComparison.OrdinalIgnoreCase) ? 50000 : 256;
                var multiline = Label.Equals(PripsConfig.ConfigLabel, StringComparison.OrdinalIgnoreCase);
                var valueEditor = new TextBox
                {
                    Text = Value,
                    MaxLength = maxLength,
                    AcceptsReturn = multiline,
                    AcceptsTab = false,
                    TextWrapping = multiline ? Avalonia.Media.TextWrapping.Wrap : TextWrapping.NoWrap,
                    VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                };
                if (multiline)
                {
                    valueEditor.FontFamily = new FontFamily("Consolas, SF Mono, Menlo, monospace");
                    valueEditor.FontSize = 12;
                    valueEditor.MinHeight = 220;
                    valueEditor.AcceptsTab = true;
                }
                ToolTip.SetTip(valueEditor, Label);
                editor = valueEditor;
            }
            // Registering right after construction lets later fields read live values for earlier
            // labels through GetValue.
            built.Add((Label, false, editor));
            RegisterEditor(Label, editor);
        }

        // Removes every control below the header row and every row definition but the first, then
        // lays out the visible fields one per row at a fixed 135 px. Labels, preview buttons and
        // default cells are recreated each time, while editors come from built and are only
        // re-attached. Editors that end up hidden stay registered, so their values remain part of
        // BuildValues.
        void PopulateFieldsGrid()
        {
            var rowsToRemove = fieldsGrid.Children.Where(c => Grid.GetRow(c) > 0).ToArray();
            foreach (var child in rowsToRemove)
                fieldsGrid.Children.Remove(child);

            for (int r = fieldsGrid.RowDefinitions.Count; r > 1; r--)
                fieldsGrid.RowDefinitions.RemoveAt(r - 1);

            var visible = BuildVisibleFields();
            for (int i = 0; i < visible.Count; i++)
            {
                int rowIdx = i + 1;
                fieldsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(135) });

                TextBlock label = new()
                {
                    Text = visible[i].Label,
                    Foreground = Brushes.WhiteSmoke,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Uses the caller's tooltip for this label when there is one, and the label text
                // otherwise.
                ToolTip.SetTip(label, fieldToolTips?.TryGetValue(visible[i].Label, out var tip) == true ? tip : visible[i].Label);
                Grid.SetRow(label, rowIdx);
                Grid.SetColumn(label, 0);

                Button previewButton = new()
                {
                    Content = "🔍",
                    Padding = new Thickness(4),
                    Height = 30,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Classes = { "fiveRedBorder" },
                };
                ToolTip.SetTip(previewButton, "View image");
                // The preview button shows only on labels containing 'path_focus' or 'path_total'.
                previewButton.IsVisible = visible[i].Label.Contains("path_focus", StringComparison.OrdinalIgnoreCase)
                                          || visible[i].Label.Contains("path_total", StringComparison.OrdinalIgnoreCase);
                Grid.SetRow(previewButton, rowIdx);
                Grid.SetColumn(previewButton, 1);

                // Shows the value passed in, read-only, next to the editable one.
                TextBox defaultValue = new()
                {
                    IsReadOnly = true,
                    Text = visible[i].Value,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetRow(defaultValue, rowIdx);
                Grid.SetColumn(defaultValue, 2);

                var fieldLabel = visible[i].Label;
                // The editor is found by exact ordinal label; with duplicate labels the first one
                // built is used.
                var fieldEditor = built.First(b => string.Equals(b.Label, fieldLabel, StringComparison.Ordinal)).Editor;
                Grid.SetRow(fieldEditor, rowIdx);
                Grid.SetColumn(fieldEditor, 3);

                fieldsGrid.Children.Add(label);
                fieldsGrid.Children.Add(previewButton);
                fieldsGrid.Children.Add(defaultValue);
                fieldsGrid.Children.Add(fieldEditor);
            }
        }

        // Every editor is registered by this point, so the hidden-field check reads live editor
        // values.
        PopulateFieldsGrid();

        var loadRow = new Grid
        {
            Margin = new Thickness(16, 8, 16, 8),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        var loadBtn = new Button { Content = "Load configuration...", Width = 220, FontSize = 10 };
        var loadRowLabel = new TextBlock
        {
            Text = "Configuration",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.WhiteSmoke,
        };
        var loadRowWidget = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
        };
        loadRowWidget.Children.Add(loadRowLabel);
        // Children[0] and Children[1] are the label and the button just added.
        Grid.SetColumn(loadRowWidget.Children[0], 0);
        loadRowWidget.Children.Add(loadBtn);
        Grid.SetColumn(loadRowWidget.Children[1], 1);
        loadRow.Children.Add(loadRowWidget);
        // The load row shows only when an onLoad callback is supplied.
        loadRow.IsVisible = onLoad is not null;

        // Applies each loaded pair through its label's writer with notifications suppressed, then
        // runs NotifyChanged once. A null result from onLoad leaves the editors unchanged, and
        // keys that match no editor are ignored.
        loadBtn.Click += async (_, _) =>
        {
            if (onLoad is null)
                return;
            var loaded = await onLoad();
            if (loaded is null)
                return;
            suppressChangeNotifications = true;
            try
            {
                foreach (var pair in loaded)
                    SetValue(pair.Key, pair.Value);
            }
            finally
            {
                suppressChangeNotifications = false;
            }
            NotifyChanged();
        };

        var modelAloneTrainingToggle = new CheckBox
        {
            Content = "Model alone training",
            IsChecked = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        ToolTip.SetTip(modelAloneTrainingToggle,
            "Train the SAM-UNet model alone, without running spot finding, cell finding, or downstream DORNEVIA post-processing.");

        // Starts on, so once a preview callback exists, edits schedule a preview automatically.
        autoPreviewToggle = new CheckBox
        {
            Content = "Auto preview",
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(autoPreviewToggle,
            "Automatically re-runs the mask preview about a second after segmentation settings change.");

        var previewBtn = new Button { Content = "Preview", Width = 100, IsVisible = onPreview is not null };
        // The freshness label and the delay timer exist only when onPreview is supplied. Without
        // them, NotifyChanged skips both the stale text and the timer restart.
        if (onPreview is not null)
        {
            previewFreshness = new TextBlock
            {
                Text = "Preview not run - click Preview",
                Foreground = Brushes.Gold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            autoPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The tick stops the timer first, so it fires only once per restart.
            autoPreviewTimer.Tick += (_, _) =>
            {
                autoPreviewTimer?.Stop();
                RunPreview();
            };
        }
        previewBtn.Click += (_, _) => RunPreview();

        var saveBtn = new Button { Content = "Save", Width = 100 };
        var cancelBtn = new Button { Content = "Cancel", Width = 100 };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
        };
        if (previewFreshness is not null)
            btnRow.Children.Add(previewFreshness);
        btnRow.Children.Add(previewBtn);
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(saveBtn);

        var status = new TextBlock
        {
            Foreground = Brushes.Gainsboro,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "Rows that are needed for specific run cases are hidden by default. If you need to set something, click on the toggles to display them in relevant settings. All the settings should work now but since I don't have hands to train and validate these on some samples, there may be something unexplored. Apologies for this. More settings I've not figured out yet may show up after the run. Sam: Waiting for your bugs!",
            Margin = new Thickness(0, 0, 0, 12),
        };

        // Starts unchecked whatever showRejected is. It reports through the same
        // onShowRejectedChanged callback as the ShowRejected field's check box.
        var showRejectedToggle = new CheckBox
        {
            Content = "Show rejected spots",
            Foreground = Brushes.WhiteSmoke,
            IsChecked = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        ToolTip.SetTip(showRejectedToggle,
            "Shows spot finding and rejected spots. Enables additional customization of spot detection thresholds.\nRecurring rejects can be used for training, if saved.");
        showRejectedToggle.IsCheckedChanged += (_, _) => onShowRejectedChanged?.Invoke(showRejectedToggle.IsChecked == true);

        var advancedToggle = new CheckBox
        {
            Content = "Reveal all SimpleITK parameters",
            IsChecked = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(advancedToggle, "Show SimpleITK parameters that are normally redundant because of strong defaults.");
        // When checked, the advanced set is rebuilt from every field label containing 'sitk'; when
        // unchecked it is emptied. The grid is then re-laid directly, because the caller's hidden
        // set has not changed.
        advancedToggle.IsCheckedChanged += (_, _) =>
        {
            advanced.Clear();
            if (advancedToggle.IsChecked == true)
            {
                foreach (var field in fields)
                {
                    if (field.Label.Contains("sitk", StringComparison.OrdinalIgnoreCase))
                        advanced.Add(field.Label);
                }
            }
            PopulateFieldsGrid();
        };

        var root = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(16),
        };
        root.Children.Add(status);
        root.Children.Add(loadRow);

        var togglesPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4),
        };
        togglesPanel.Children.Add(showRejectedToggle);
        togglesPanel.Children.Add(advancedToggle);
        togglesPanel.Children.Add(autoPreviewToggle);
        togglesPanel.Children.Add(modelAloneTrainingToggle);
        root.Children.Add(togglesPanel);

        root.Children.Add(fieldsGrid);
        root.Children.Add(warningNotice);
        root.Children.Add(validationError);
        root.Children.Add(btnRow);
        dialog.Content = root;

        // The caller's validation runs first, and the internal validators are consulted only when
        // it returns blank. Any error is shown and the dialog stays open. On success, onSave gets
        // the same snapshot that becomes the result. The result is set before Close, so the Closed
        // handler's null is ignored.
        saveBtn.Click += (_, _) =>
        {
            var values = BuildValues();
            string? error = onValidate?.Invoke(values);
            if (string.IsNullOrWhiteSpace(error))
                error = internalValidators.Select(check => check()).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
            if (!string.IsNullOrWhiteSpace(error))
            {
                validationError.Text = error;
                validationError.IsVisible = true;
                return;
            }

            onSave?.Invoke(values);
            tcs.TrySetResult(values);
            dialog.Close();
        };

        cancelBtn.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            dialog.Close();
        };
        dialog.Opened += (_, _) => BringWindowToFront(dialog);
        // Stopping the timer keeps a pending auto preview from firing after the dialog has closed.
        dialog.Closed += (_, _) =>
        {
            autoPreviewTimer?.Stop();
            tcs.TrySetResult(null);
        };

        // Shows any warning for the initial values before the dialog opens.
        UpdateNotices(BuildValues());
        await dialog.ShowDialog(GetMainWindow());
        // The window has closed by now, and closing always completes the task, so Result is
        // already set.
        return tcs.Task.Result;
    }
}
