/*
 * Builds a field-editing window from a list of name/value pairs and returns the edited values, or
 * null when the user cancels or closes it. ShowFieldEditorAsync puts every callback and the shared
 * controls into a DialogSession, makes a control for each field, lays out a top row of toggles,
 * the field grid, message lines and buttons, then wires the handlers. The result passes through
 * the session's TaskCompletionSource: OK sets the read values, and any close sets null, but only
 * the first result counts. The window opens modal, or modeless when the owner must stay usable.
 * GetStorageProvider and CreateClassicDesktopOwnerLookup find the window that owns the dialog and
 * its file pickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService : IDialogService
{
    public async Task<IReadOnlyDictionary<string, string>?> ShowFieldEditorAsync(
        string title,
        IReadOnlyList<(string Field, string Value)> fields,
        Action<IReadOnlyDictionary<string, string>?>? onPreview = null,
        Action<IReadOnlyDictionary<string, string>>? onSave = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoad = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? choices = null,
        Action<IReadOnlyDictionary<string, string>, Action<string, string>>? onChanged = null,
        Func<IReadOnlyDictionary<string, string>, string?>? onValidate = null,
        Func<IReadOnlyDictionary<string, string>, string?>? onWarning = null,
        IReadOnlyCollection<string>? advancedFields = null,
        Func<IReadOnlyDictionary<string, string>, IReadOnlyCollection<string>>? computeHiddenFields = null,
        IReadOnlyDictionary<string, string>? fieldToolTips = null,
        bool keepOwnerInteractive = false,
        Action<IReadOnlyDictionary<string, string>?>? onCellMaskPreview = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoadModel = null,
        IReadOnlyCollection<string>? alwaysBottomFields = null,
        Action<IReadOnlyDictionary<string, string>, int>? onSpotMaskPreview = null,
        bool showRejected = false,
        Action<bool>? onShowRejectedChanged = null)
    {
        // Nothing is shown when no owner window is found or there are no fields. The caller then
        // gets null, the same result as a cancel.
        var owner = _ownerLookup();
        if (owner is null || fields is null || fields.Count == 0)
        {
            return null;
        }

        // The session holds every control and callback that the handlers below share. Its members,
        // not these locals, are the state that stays alive while the window is open.
        var session = new DialogSession
        {
            service = this, title = title, fields = fields, onPreview = onPreview, onSave = onSave,
            onLoad = onLoad, choices = choices, onChanged = onChanged, onValidate = onValidate,
            onWarning = onWarning, computeHiddenFields = computeHiddenFields, fieldToolTips = fieldToolTips,
            onCellMaskPreview = onCellMaskPreview, onLoadModel = onLoadModel,
            onSpotMaskPreview = onSpotMaskPreview, onShowRejectedChanged = onShowRejectedChanged
        };
        // These are local aliases of the session's collections. writers is keyed by field name,
        // and Load uses it to push values back into the matching controls.
        var tcs = session.tcs;
        var readers = session.readers;
        var writers = session.writers;
        // This flag is checked elsewhere to skip change notifications while values are being
        // written programmatically.
        // The freshness label exists only when a preview callback is given. Its text starts out
        // telling the user to run Preview.
        var previewFreshness = session.previewFreshness = onPreview is null
            ? null
            : new TextBlock
            {
                Text = "Preview not run - click Preview",
                Foreground = Brushes.Gold,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
        var fieldsGrid = session.fieldsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowSpacing = 4,
            ColumnSpacing = 18
        };
        // Both sets use ordinal comparison, so field names must match exactly, including case. A
        // null argument gives an empty set.
        var advanced = session.advanced = advancedFields is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(advancedFields, StringComparer.Ordinal);
        var pinnedBottom = session.pinnedBottom = alwaysBottomFields is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(alwaysBottomFields, StringComparer.Ordinal);
        // The Advanced checkbox exists only when at least one advanced field name was supplied.
        // With an empty set there is nothing to reveal.
        var advancedToggle = session.advancedToggle = advanced.Count > 0
            ? new CheckBox
            {
                Content = "Advanced",
                IsChecked = ShouldStartAdvancedExpanded(title, fields, advanced),
                Foreground = Brushes.WhiteSmoke,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4)
            }
            : null;
        if (advancedToggle is not null)
            ToolTip.SetTip(advancedToggle, "Show advanced parameters. It opens automatically when advanced behavior differs from its default.");
        // Auto-Preview, Show Rejected, the transparency slider and the debounce timer are created
        // only when a preview callback exists. Show Rejected also needs its own change callback.
        if (onPreview is not null)
        {
            session.autoPreviewToggle = new CheckBox
            {
                Content = "Auto-Preview",
                IsChecked = false,
                Foreground = Brushes.WhiteSmoke,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4)
            };
            ToolTip.SetTip(
                session.autoPreviewToggle,
                "Re-run Preview automatically a moment after each change — rapid prototyping without clicking Preview.");
            if (onShowRejectedChanged is not null)
            {
                var rejectedToggle = session.showRejectedToggle = new CheckBox
                {
                    Content = "Show Rejected",
                    IsChecked = showRejected,
                    Foreground = Brushes.WhiteSmoke,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                ToolTip.SetTip(
                    rejectedToggle,
                    "Outline detected objects that segmentation rejected (size, shape, fill, or overlap) with a red box on the preview.");
                // The callback receives false when IsChecked is null as well as when it is false.
                rejectedToggle.IsCheckedChanged += (_, _) =>
                    onShowRejectedChanged(rejectedToggle.IsChecked == true);
            }
            // The upper limit of 0.85 means the window's opacity never drops below 0.15, so it can
            // fade but never fully vanish.
            session.transparencySlider = new Slider
            {
                Minimum = 0d,
                Maximum = 0.85d,
                Value = 0d,
                Width = 110,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTip.SetTip(
                session.transparencySlider,
                "Fade this window so the preview behind it shows through. Slide back left to restore it.");
            // The 500 ms interval is the pause between a change and the automatic preview.
            session.autoPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        }

        var autoPreviewToggle = session.autoPreviewToggle;
        var showRejectedToggle = session.showRejectedToggle;
        var transparencySlider = session.transparencySlider;
        var autoPreviewTimer = session.autoPreviewTimer;
        Control? segmentationAlgorithmControl = null;
        Control? nuclearSplittingAlgorithmControl = null;
        // When a Segmentation_Wavelength field is present, the fields that IsNarrowField accepts
        // are left out of the form. Fields whose names start with "Extended_" never get a control
        // in this loop.
        var hasExtendedSegmentationGroup = fields.Any(
            static f => f.Field.Equals("Segmentation_Wavelength", StringComparison.Ordinal));
        var built = session.built;
        foreach (var field in fields)
        {
            if (field.Field.StartsWith("Extended_", StringComparison.Ordinal))
                continue;
            if (hasExtendedSegmentationGroup &&
                IsNarrowField(field.Field))
                continue;
            // The two algorithm selectors are taken out of the grid and placed in the top controls
            // row. Every other field goes into built, along with a flag from IsWideField, in input
            // order.
            var built2 = session.BuildFieldControl(field.Field, field.Value);
            if (field.Field.Equals("Segmentation Algorithm", StringComparison.Ordinal))
                segmentationAlgorithmControl = built2;
            else if (field.Field.Equals("Nuclear Splitting Algorithm", StringComparison.Ordinal))
                nuclearSplittingAlgorithmControl = built2;
            else
                built.Add((field.Field, IsWideField(field.Field), built2));
        }
        if (advancedToggle is not null)
        {
            // Rebuilding needs the last hidden-field set. Before the first layout it is null, so
            // toggling the checkbox at that point does nothing.
            advancedToggle.IsCheckedChanged += (_, _) =>
            {
                if (session.lastHidden is not null) session.RefreshVisibleFields();
            };
        }

        // Load, Save and Preview are always created, but they are hidden when their callback is
        // null. This keeps the button row's layout the same in every case.
        var loadButton = new Button
        {
            Content = "Load",
            IsVisible = onLoad is not null
        };
        var saveButton = new Button
        {
            Content = "Save",
            IsVisible = onSave is not null
        };
        var previewButton = new Button
        {
            Content = "Preview",
            IsVisible = onPreview is not null
        };
        var cancelButton = new Button { Content = "Cancel" };
        // With IsDefault set, pressing Enter activates OK, so Enter runs the same validation path
        // as a click.
        var okButton = new Button { Content = "OK", IsDefault = true };
        ToolTip.SetTip(loadButton, "Choose a saved JSON/settings file and load its values into this form.");
        ToolTip.SetTip(saveButton, "Choose where to save the current form values as a JSON/settings file.");
        ToolTip.SetTip(previewButton, "Preview the current form values without closing the dialog.");
        ToolTip.SetTip(cancelButton, "Close without applying these edits.");
        ToolTip.SetTip(okButton, "Apply the current values and close this dialog.");

        var loadSaveRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6
        };
        loadSaveRow.Children.Add(loadButton);
        loadSaveRow.Children.Add(saveButton);
        loadSaveRow.Children.Add(previewButton);
        var okCancelRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        okCancelRow.Children.Add(cancelButton);
        okCancelRow.Children.Add(okButton);
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0)
        };
        Grid.SetColumn(loadSaveRow, 0);
        Grid.SetColumn(okCancelRow, 2);
        buttons.Children.Add(loadSaveRow);
        buttons.Children.Add(okCancelRow);

        var topPanel = new StackPanel { Spacing = 4 };
        // Show Rejected, the slider and the freshness label exist only together with Auto-Preview,
        // so this condition covers them. Without any top control, only the field grid goes into
        // the panel.
        if (advancedToggle is not null || segmentationAlgorithmControl is not null || nuclearSplittingAlgorithmControl is not null || autoPreviewToggle is not null)
        {
            var controlsRow = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            if (segmentationAlgorithmControl is not null)
                controlsRow.Children.Add(segmentationAlgorithmControl);
            if (nuclearSplittingAlgorithmControl is not null)
                controlsRow.Children.Add(nuclearSplittingAlgorithmControl);
            if (advancedToggle is not null)
                controlsRow.Children.Add(advancedToggle);
            if (autoPreviewToggle is not null)
                controlsRow.Children.Add(autoPreviewToggle);
            if (showRejectedToggle is not null)
                controlsRow.Children.Add(showRejectedToggle);
            if (transparencySlider is not null)
            {
                var transparencyCluster = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                transparencyCluster.Children.Add(new TextBlock
                {
                    Text = "Transparency",
                    Foreground = Brushes.WhiteSmoke,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                });
                transparencyCluster.Children.Add(transparencySlider);
                controlsRow.Children.Add(transparencyCluster);
            }
            if (previewFreshness is not null)
                controlsRow.Children.Add(previewFreshness);
            // Each check-off stands alone on the same row — equal spacing between
            // control groups, so no separators are needed.
            foreach (var item in controlsRow.Children)
                item.Margin = new Thickness(0, 0, 18, 4);
            topPanel.Children.Add(controlsRow);
        }
        topPanel.Children.Add(fieldsGrid);
        var scrollViewer = new ScrollViewer
        {
            Content = topPanel,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            // Cap the height so the fields scroll instead of the dialog
            // growing off-screen.
            MaxHeight = 720
        };

        var validationError = session.validationError = new TextBlock
        {
            Foreground = Brushes.OrangeRed,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var warningNotice = session.warningNotice = new TextBlock
        {
            Foreground = Brushes.Gold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The three bottom-docked children stack upward in the order they are added: buttons at
        // the very bottom, then the error line, then the warning. The scroll viewer is added last
        // and fills the remaining space.
        var dialogBody = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(validationError, Dock.Bottom);
        DockPanel.SetDock(warningNotice, Dock.Bottom);
        dialogBody.Children.Add(buttons);
        dialogBody.Children.Add(validationError);
        dialogBody.Children.Add(warningNotice);
        dialogBody.Children.Add(scrollViewer);
        var dialogChrome = session.dialogChrome = new Border { Child = dialogBody };
        // The width is fixed while the height follows the content, up to 900. The field area
        // itself is capped lower, so the buttons stay on screen.
        var dialog = session.dialog = new Window
        {
            Title = title,
            Width = 1060,
            MaxHeight = 900,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = dialogChrome
        };

        // seeThrough records whether the window is currently faded. Example: moving the slider to
        // 0.3 sets opacity to 0.7 and seeThrough to true. Moving it back to 0 restores 1.0 and
        // clears the flag. A value of 0 while the window is not faded changes nothing.
        if (transparencySlider is not null)
        {
            var seeThrough = false;
            transparencySlider.ValueChanged += (_, _) =>
            {
                var p = transparencySlider.Value;
                if (seeThrough && p > 0d)
                {
                    // Stay see-through: track the slider smoothly.
                    dialog.Opacity = 1d - p;
                }
                else if (seeThrough && p == 0d)
                {
                    // Back at the left end: restore full opacity.
                    seeThrough = false;
                    dialog.Opacity = 1d;
                }
                else if (!seeThrough && p > 0d)
                {
                    dialog.Opacity = 1d - p;
                    seeThrough = true;
                }
            };
        }
        previewButton.Click += (_, _) => session.TryPreview();
        if (autoPreviewToggle is not null && autoPreviewTimer is not null)
        {
            // The timer stops itself before previewing, so each start produces one preview at
            // most, 500 ms later.
            autoPreviewTimer.Tick += (_, _) =>
            {
                autoPreviewTimer.Stop();
                session.TryPreview();
            };
            autoPreviewToggle.IsCheckedChanged += (_, _) => session.ApplyPreviewFreshness();
        }
        // Save does nothing when there is no storage provider, saving is not supported, or the
        // user cancels the picker. onSave receives the values read from the form, and any
        // exception it throws is shown in the red error line instead of escaping the handler.
        saveButton.Click += async (_, _) =>
        {
            var provider = GetStorageProvider();
            if (provider?.CanSave != true || onSave is null) return;
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save settings",
                SuggestedFileName = "DevelopSettings.json",
                DefaultExtension = "json",
                FileTypeChoices =
                [
                    new FilePickerFileType("JSON") { Patterns = ["*.json"] },
                    new FilePickerFileType("INI") { Patterns = ["*.ini"] }
                ]
            });
            if (file is null) return;
            try
            {
                onSave(session.ReadValues());
            }
            catch (Exception ex)
            {
                validationError.Text = $"Save failed: {ex.Message}";
                validationError.IsVisible = true;
            }
        };
        loadButton.Click += async (_, _) =>
        {
            if (onLoad is null) return;
            var provider = GetStorageProvider();
            if (provider?.CanOpen != true) return;
            // AllowMultiple is false, so a successful pick returns exactly one file. A cancelled
            // picker returns an empty list, and files[0] is then never read.
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load settings",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("JSON") { Patterns = ["*.json"] },
                    new FilePickerFileType("INI") { Patterns = ["*.ini"] }
                ]
            });
            var file = files.Count == 1 ? files[0] : null;
            if (file is null) return;
            try
            {
                // The loaded pairs are written in the dictionary's enumeration order. Keys with no
                // writer, such as names that are not in this form, are ignored, and a null result
                // leaves the form unchanged.
                var loaded = await onLoad();
                if (loaded is null) return;
                foreach (var pair in loaded)
                {
                    if (writers.TryGetValue(pair.Key, out var write))
                        write(pair.Value);
                }
            }
            catch (Exception ex)
            {
                validationError.Text = $"Load failed: {ex.Message}";
                validationError.IsVisible = true;
            }
        };
        okButton.Click += (_, _) =>
        {
            // OK runs two checks in order (the form's own validators, then onValidate), and a
            // failure in either keeps the dialog open with no result set.
            if (!session.Validate(session.ReadValues()))
                return;

            // The result is set before Close runs. The Closed handler's TrySetResult(null) then
            // finds the task already completed and changes nothing, so OK keeps its values.
            tcs.TrySetResult(session.ReadValues());
            dialog.Close();
        };
        // Cancel only closes the window. The Closed handler then completes the task with null, the
        // same as closing with the title bar.
        cancelButton.Click += (_, _) => dialog.Close();

        ((TopLevel)dialog).Closed += (_, _) => tcs.TrySetResult(null);
        // Both calls run before the window is shown, so the freshness label and the set of visible
        // fields are correct from the first frame.
        session.ApplyPreviewFreshness();
        session.RefreshVisibleFields();
        // In modeless mode the method waits on the task itself, which completes on OK or on close.
        // ShowDialog instead waits for the window to close.
        if (keepOwnerInteractive)
        {
            dialog.Show(owner);
            await tcs.Task;
        }
        else
        {
            await dialog.ShowDialog(owner);
        }

        // The task is already complete at this point, because the Closed handler has run, so this
        // await returns at once with the values or null.
        return await tcs.Task;
    }

    /// <summary>
    /// The owner is looked up again on each call instead of being kept from when the dialog opened.
    /// The result is null when there is no owner or its top level has no provider.
    /// </summary>
    private IStorageProvider? GetStorageProvider()
    {
        var owner = _ownerLookup();
        return owner is null ? null : TopLevel.GetTopLevel(owner)?.StorageProvider;
    }

    /// <summary>
    /// Returns null outside a classic desktop lifetime. Otherwise it prefers the most recently
    /// listed window that is both visible and active, then the last visible one, and finally
    /// MainWindow, which may itself be null. While a field editor is open and active, it can be the
    /// window returned here.
    /// </summary>
    public static Func<Window?> CreateClassicDesktopOwnerLookup() =>
        () =>
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return null;

            var active = desktop.Windows.OfType<Window>().LastOrDefault(static w => w.IsVisible && w.IsActive);
            if (active is not null)
                return active;

            return desktop.Windows.OfType<Window>().LastOrDefault(static w => w.IsVisible) ?? desktop.MainWindow;
        };
}
