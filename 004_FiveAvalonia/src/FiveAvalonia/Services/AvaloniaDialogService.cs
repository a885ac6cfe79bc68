/*
 * Provides the app's file, folder and message dialogs, plus helpers that decide whether a settings
 * dialog's advanced section should start expanded. The pickers ask the window's storage provider
 * for a picker and turn the chosen items into local paths, returning null or an empty list on
 * cancel or when no provider exists. ConfirmAsync and ShowInfoAsync build modal windows over the
 * owner that `_ownerLookup` returns at call time, and report the result through a
 * TaskCompletionSource set by a button or by the window closing. The advanced-section check
 * compares each field's text with the default that field is assumed to have.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService : IDialogService
{
    private const string MaxGrowToolTip =
        "Max Growth (px): how far each detected spot may grow beyond its seed, in spot-map pixels (binned pixels when spots are binned). A spot grows only into dimmer neighbouring pixels that still pass MinAbove and reach a third of the spot's own peak, only inside crop boxes (never in Extended), never into another spot or the nucleus. 0 turns growth off (the default).";

    /// <summary>
    /// Called on every dialog request, so the owner is found when the dialog is shown; a null owner
    /// makes the message dialogs return without showing anything.
    /// </summary>
    private readonly Func<Window?> _ownerLookup;

    public AvaloniaDialogService(Func<Window?> ownerLookup)
    {
        _ownerLookup = ownerLookup ?? throw new ArgumentNullException(nameof(ownerLookup));
    }

    /// <summary>
    /// Starting values for a new spot channel: the scope from SpotCompartmentScopes.NewRowDefault,
    /// with the giant screen switched on.
    /// </summary>
    internal static (SpotCompartmentScope Scope, bool UseGiantScreen) NewSpotChannelDefaults() =>
        (SpotCompartmentScopes.NewRowDefault, true);

    /// <summary>
    /// List form: the first loop only learns whether an adaptive algorithm is selected (a later
    /// "Segmentation Algorithm" entry overrides an earlier one), because the Minimum_Threshold
    /// default depends on it.
    /// </summary>
    private static bool ShouldStartAdvancedExpanded(
        string title,
        IReadOnlyList<(string Label, string Value)> fields,
        HashSet<string> advancedFields)
    {
        // Titles naming the Degeneration Index flip the expected default of
        // UseFillCloseEllipses(y).
        bool degenerationIndex = title.Contains("Degeneration Index", StringComparison.OrdinalIgnoreCase);
        bool adaptive = false;
        foreach (var (fieldLabel, fieldValue) in fields)
        {
            if (fieldLabel == "Segmentation Algorithm")
                adaptive = IsAdaptiveAlgorithm(fieldValue);
        }
        // Second pass: returns true at the first advanced field holding a non-default value, so
        // fields listed before the algorithm entry are also judged with the right adaptive flag.
        for (int i = 0; i < fields.Count; i++)
        {
            var (label, value) = fields[i];
            if (IsAdvancedConfigurationActive(label, value, degenerationIndex, advancedFields, adaptive))
                return true;
        }
        return false;
    }

    private static bool ShouldStartAdvancedExpanded(
        string title,
        IReadOnlyDictionary<string, string> fields,
        HashSet<string> advancedFields)
    {
        bool degenerationIndex = title.Contains("Degeneration Index", StringComparison.OrdinalIgnoreCase);
        // Dictionary form: the algorithm is read directly, so no separate scanning pass is needed.
        bool adaptive = fields.TryGetValue("Segmentation Algorithm", out string? algo) && IsAdaptiveAlgorithm(algo);
        foreach (KeyValuePair<string, string> pair in fields)
        {
            if (IsAdvancedConfigurationActive(pair.Key, pair.Value, degenerationIndex, advancedFields, adaptive))
                return true;
        }
        return false;
    }

    private static bool IsAdvancedConfigurationActive(
        string label,
        string value,
        bool degenerationIndex,
        HashSet<string> advancedFields,
        bool adaptive)
    {
        // Both tests must hold: a non-default value in a field outside the advanced set never
        // expands the section.
        return advancedFields.Contains(label) &&
               IsNonDefaultAdvancedValue(label, value, degenerationIndex, adaptive);
    }

    private static bool IsAdaptiveAlgorithm(string value)
    {
        // Case-insensitive, so "otsu" or "adaptive otsu" also count as adaptive.
        return string.Equals(value, "Adaptive", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Adaptive Otsu", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "OTSU", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when a field's text differs from its assumed default. Numbers are parsed with
    /// the invariant culture, so text that does not parse (such as "0,5" or an empty field) counts
    /// as non-default for numeric fields. Labels not listed in the switch count as default.
    /// </summary>
    private static bool IsNonDefaultAdvancedValue(string label, string value, bool degenerationIndex, bool adaptive)
    {
        // Tolerance of 1e-6, so "0.990000" matches 0.99.
        bool NumericEquals(string text, double expected) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) &&
            Math.Abs(parsed - expected) < 0.000001;
        // Empty text, "y", anything starting with "Auto", or the "__auto__:" prefix all count as
        // automatic, which is the default for the MinAbove-style fields.
        bool IsAutomaticValue(string text)
        {
            string normalized = text.Trim();
            return string.IsNullOrEmpty(normalized) ||
                   normalized.Equals("y", StringComparison.OrdinalIgnoreCase) ||
                   normalized.StartsWith("Auto", StringComparison.OrdinalIgnoreCase) ||
                   normalized.StartsWith("__auto__:", StringComparison.OrdinalIgnoreCase);
        }

        // A null value is treated as empty text, which counts as "no" for yes/no fields and as
        // non-default for numeric ones.
        value ??= "";
        // Some yes/no fields default to yes (hence the negation), others to no. Example:
        // Minimum_Threshold "8" matches the default when adaptive is set, but is non-default
        // otherwise, because the expected value is then 0.
        return label switch
        {
            "Also Assign Regions(y)" => !IsYesAdvancedValue(value),
            "Class_Min_Confidence" => !NumericEquals(value, 0.0),
            "Auto_Correlation(y)" => !IsYesAdvancedValue(value),
            "Pearson Correlation Within Mask(y)" => IsYesAdvancedValue(value),
            "Pearson Correlation WV A" => !NumericEquals(value, 1.0),
            "Pearson Correlation WV B" => !NumericEquals(value, 2.0),
            "Minimum_Threshold" => !NumericEquals(value, adaptive ? 8.0 : 0.0),
            "Adaptive Otsu Minimum Floor (%)" => !NumericEquals(value, 70.0),
            "Minimum Nuclei Fill" => !NumericEquals(value, 0.0),
            "SegDI_BinFactor" => !NumericEquals(value, 2.0),
            "Spot_BinFactor" => !NumericEquals(value, 1.0),
            "ClipPostThresh(y)" => !IsYesAdvancedValue(value),
            "Legacy 8-bit Thresholding(y)" => IsYesAdvancedValue(value),
            "Nuclear MinAbove" or "Minimum Foreground Above Background" or "BGMinAbove(y)" => !IsAutomaticValue(value),
            "Run_Watershed(y)" => IsYesAdvancedValue(value),
            "Seg_Padding_Budget(0.X)" => !NumericEquals(value, 0.25),
            "UseFillCloseEllipses(y)" => degenerationIndex ? IsYesAdvancedValue(value) : !IsYesAdvancedValue(value),
            "Max Overlap %" => !NumericEquals(value, 0.99),
            "Only Assign Regions(y)" => IsYesAdvancedValue(value),
            "Save Cropped Images(y)" => !IsYesAdvancedValue(value),
            "Export Histogram(y)" => IsYesAdvancedValue(value),
            _ => false,
        };
    }

    /// <summary>
    /// After trimming, text starting with Y or T, or exactly "1", means yes; "yes", "True" and "1"
    /// pass, while "no", "0" and "" do not.
    /// </summary>
    private static bool IsYesAdvancedValue(string value)
    {
        string normalized = (value ?? "").Trim();
        return normalized.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("T", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks in three places in order: the caller's non-blank tip, then the built-in FieldToolTips
    /// entry, then a generic check-box hint for labels ending in "(y)". Any other label gets null.
    /// </summary>
    private static string GetFieldToolTip(string label, IReadOnlyDictionary<string, string>? fieldToolTips = null)
    {
        // Dynamic tip first; fall back to built-ins.
        if (fieldToolTips != null && fieldToolTips.TryGetValue(label, out string? dynamicTip) &&
            !string.IsNullOrWhiteSpace(dynamicTip))
        {
            return dynamicTip!;
        }
        if (FieldToolTips.TryGetValue(label, out var toolTip)) return toolTip;
        if (!label.EndsWith("(y)", StringComparison.OrdinalIgnoreCase)) return null!;
        return "Check to enable. Leave unchecked to disable.";
    }

    /// <summary>
    /// Gives the same answers as IsYesAdvancedValue; blank or whitespace text returns false before
    /// the prefix test.
    /// </summary>
    private static bool IsYesFieldValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        string normalized = value.Trim();
        return normalized.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("T", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyFieldToolTip(Control control, string tip)
    {
        // Blank or null tips leave the control without a tooltip, so a null from GetFieldToolTip
        // can be passed straight in.
        if (!string.IsNullOrWhiteSpace(tip)) ToolTip.SetTip(control, tip);
    }

    private static string CombineToolTips(string primary, string secondary)
    {
        // When the second tip is blank, the first is returned unchanged; otherwise the two are
        // separated by an empty line.
        if (string.IsNullOrWhiteSpace(secondary)) return primary;
        return primary + Environment.NewLine + Environment.NewLine + secondary;
    }

    /// <summary>
    /// Returns null when there is no storage provider, when the user cancels, or when the chosen
    /// folder has no local path.
    /// </summary>
    public async Task<string?> PickFolderAsync(string title, string? initialPath = null)
    {
        var provider = GetStorageProvider();
        if (provider == null) return null;

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        };

        if (!string.IsNullOrWhiteSpace(initialPath))
        {
            try
            {
                // new Uri throws on relative or malformed paths; the catch lets the picker open at
                // its own default location instead.
                IStorageFolder? folder = await provider.TryGetFolderFromPathAsync(new Uri(initialPath));
                if (folder != null)
                {
                    options.SuggestedStartLocation = folder;
                }
            }
            catch
            {
                // Ignore invalid suggested locations.
            }
        }

        var folders = await provider.OpenFolderPickerAsync(options);
        if (folders == null || folders.Count == 0) return null;
        return folders[0].TryGetLocalPath();
    }

    /// <summary>
    /// Reuses the multi-file path with a single selection, returning the first path or null.
    /// </summary>
    public async Task<string?> PickFileAsync(string title, string? filterName = null, string[]? extensions = null)
    {
        IReadOnlyList<string> values = await PickFilesAsync(title, filterName, extensions, allowMultiple: false);
        return values.Count == 0 ? null : values[0];
    }

    public Task<IReadOnlyList<string>> PickFilesAsync(string title, string? filterName = null, string[]? extensions = null)
    {
        return PickFilesAsync(title, filterName, extensions, allowMultiple: true);
    }

    /// <summary>
    /// Returns the chosen local path, or null when there is no provider, the user cancels, or the
    /// file has no local path.
    /// </summary>
    public async Task<string?> SaveFileAsync(string title, string? suggestedFileName = null, string? initialDirectory = null, string? filterName = null, string[]? extensions = null)
    {
        var provider = GetStorageProvider();
        if (provider == null) return null;

        var fileTypes = new List<FilePickerFileType>();
        if (extensions is { Length: > 0 })
        {
            // Extensions may be given with or without a dot: "png" and ".png" both become "*.png".
            // The All filter is always appended after this one.
            fileTypes.Add(new FilePickerFileType(filterName ?? "Files")
            {
                Patterns = Array.ConvertAll(extensions, e => "*." + e.TrimStart('.'))
            });
        }

        fileTypes.Add(FilePickerFileTypes.All);

        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = fileTypes,
            ShowOverwritePrompt = true
        };

        if (!string.IsNullOrWhiteSpace(initialDirectory))
        {
            try
            {
                IStorageFolder? folder = await provider.TryGetFolderFromPathAsync(new Uri(initialDirectory));
                if (folder != null)
                {
                    options.SuggestedStartLocation = folder;
                }
            }
            catch
            {
                // Ignore invalid directory suggestions.
            }
        }

        if (extensions is { Length: > 0 })
        {
            // The first extension, with its dot removed, becomes the default extension.
            options.DefaultExtension = extensions[0].TrimStart('.');
        }

        IStorageFile? file = await provider.SaveFilePickerAsync(options);
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Shared by both public pick methods. Files without a local path are dropped, so the result
    /// can be shorter than what the user selected.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickFilesAsync(string title, string? filterName, string[]? extensions, bool allowMultiple)
    {
        IStorageProvider? provider = GetStorageProvider();
        if (provider == null) return Array.Empty<string>();

        var fileTypes = new List<FilePickerFileType>();
        if (extensions is { Length: > 0 })
        {
            fileTypes.Add(new FilePickerFileType(filterName ?? "Files")
            {
                Patterns = Array.ConvertAll(extensions, e => "*." + e.TrimStart('.'))
            });
        }

        fileTypes.Add(FilePickerFileTypes.All);

        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = allowMultiple,
            FileTypeFilter = fileTypes
        };

        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(options);
        if (files == null || files.Count == 0) return Array.Empty<string>();

        return files
            .Select(file => file.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray()!;
    }

    private static TextBox CreateSelectableMessageText(string message)
    {
        // A read-only TextBox with no border, background or padding looks like plain text but lets
        // the user select and copy the message.
        return new TextBox
        {
            Text = message ?? "",
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0),
        };
    }

    /// <summary>
    /// Returns false without showing anything when no owner window is available.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", string cancelText = "Cancel")
    {
        var owner = _ownerLookup();
        if (owner == null) return false;

        // Holds the result from whichever happens first: a button click or the window closing.
        var tcs = new TaskCompletionSource<bool>();
        var confirm = new Window
        {
            Title = title,
            Width = 520,
            MinHeight = 180,
            MaxHeight = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 18,
                Children =
                {
                    new ScrollViewer
                    {
                        // Long messages scroll inside this 360-pixel area, so the buttons stay
                        // within the 560-pixel window limit.
                        MaxHeight = 360,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        Content = CreateSelectableMessageText(message),
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children =
                        {
                            new Button { Content = string.IsNullOrWhiteSpace(cancelText) ? "Cancel" : cancelText, Tag = false },
                            new Button { Content = string.IsNullOrWhiteSpace(confirmText) ? "OK" : confirmText, Tag = true, IsDefault = true }
                        }
                    }
                }
            }
        };

        // The handlers find the buttons by position (the second child of the root, then cancel
        // first and confirm second), so reordering the layout above would break this wiring.
        if (confirm.Content is StackPanel root)
        {
            if (root.Children[1] is StackPanel buttons)
            {
                if (buttons.Children[0] is Button cancel)
                    cancel.Click += (_, _) => { tcs.TrySetResult(false); confirm.Close(); };
                if (buttons.Children[1] is Button confirmButton)
                    confirmButton.Click += (_, _) => { tcs.TrySetResult(true); confirm.Close(); };
            }
        }

        // Closing the window any other way counts as cancel.
        confirm.Closed += (_, _) => tcs.TrySetResult(false);
        // ShowDialog completes only after the window closes, by which time the task already holds
        // a result.
        await confirm.ShowDialog(owner);
        return await tcs.Task;
    }

    /// <summary>
    /// Returns at once, without showing anything, when there is no owner window.
    /// </summary>
    public async Task ShowInfoAsync(string title, string message)
    {
        var owner = _ownerLookup();
        if (owner == null) return;

        var tcs = new TaskCompletionSource<bool>();
        var info = new Window
        {
            Title = title,
            Width = 540,
            MinHeight = 180,
            MaxHeight = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 18,
                Children =
                {
                    new ScrollViewer
                    {
                        MaxHeight = 360,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        Content = CreateSelectableMessageText(message),
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children =
                        {
                            new Button { Content = "OK", IsDefault = true }
                        }
                    }
                }
            }
        };

        if (info.Content is StackPanel root)
        {
            // Like ConfirmAsync, the OK button is found by its position in the layout.
            if (root.Children[1] is StackPanel buttons &&
                buttons.Children[0] is Button ok)
            {
                ok.Click += (_, _) =>
                {
                    tcs.TrySetResult(true);
                    info.Close();
                };
            }
        }

        // Any kind of close finishes the dialog; an OK click has already set the result, so this
        // call does nothing in that case.
        info.Closed += (_, _) => tcs.TrySetResult(true);
        await info.ShowDialog(owner);
        await tcs.Task;
    }
}
