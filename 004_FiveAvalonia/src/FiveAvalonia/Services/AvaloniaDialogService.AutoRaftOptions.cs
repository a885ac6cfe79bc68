/*
 * Builds a modal dialog for editing automatic annotation rules and a colony cell-count threshold.
 * It also holds static helpers that parse and rebuild channel-list and spot-option strings. The
 * dialog merges stored rules with the default set by condition and lays out one grid row per rule.
 * It keeps condition text and untouched suggested labels in step with the threshold editor, and
 * resolves a TaskCompletionSource when Apply, Cancel or window close happens. The channel helpers
 * split a stored string on ',' or ';', then each entry on ':', '~', '=', '..' and '/', into editor
 * rows; JoinThresholdAndBackground and FormatSpotRawTail put such pieces back together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DORNEVIA.Seg;
using FuzzySharp;
using System.Globalization;
using AvaloniaControls = Avalonia.Controls;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService : IDialogService
{
    public async Task<AutoRaftAnnotationOptions?> ShowAutoRaftAnnotationOptionsAsync(
        AutoRaftAnnotationOptions? options)
    {
        // Without an owner window nothing is shown and the caller gets null, the same result as
        // Cancel.
        Window? owner = _ownerLookup();
        if (owner is null)
        {
            return null;
        }

        // A null options object or an empty rule list falls back to the default rules.
        IReadOnlyList<AutoRaftAnnotationRule> sourceRules = options?.Rules is { Count: > 0 }
            ? options.Rules
            : AutoRaftAnnotationOptions.Defaults.Rules;
        // After merging, rules lines up index for index with Defaults.Rules, which the lookup of
        // defaultAnnotation below depends on.
        List<AutoRaftAnnotationRule> rules = MergeAutoRaftRulesWithDefaults(sourceRules);
        // The threshold is clamped to at least 1, so a stored 0 or negative value opens as 1.
        int defaultThreshold = global::System.Math.Max(
            1,
            options?.ColonyThreshold ?? AutoRaftAnnotationOptions.Defaults.ColonyThreshold);

        TextBlock editorLabel = new()
        {
            Text = "Colony if cell count >",
            FontSize = 12,
            Foreground = Brushes.WhiteSmoke,
            VerticalAlignment = VerticalAlignment.Center,
        };
        NumericUpDown thresholdEditor = new()
        {
            Minimum = 1,
            Maximum = 1000,
            Increment = 1,
            Value = defaultThreshold,
            FormatString = "0",
            Width = 90,
            MinHeight = 25,
            FontSize = 12,
        };
        StackPanel editorRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 12),
        };
        editorRow.Children.Add(editorLabel);
        editorRow.Children.Add(thresholdEditor);

        // Columns are checkbox (32), condition text (132) and annotation editor (the remaining
        // width); row 0 is the header, so rule i goes in row i + 1.
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("32,132,*"),
            RowSpacing = 8,
            ColumnSpacing = 10,
        };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        AddColumnHeader(grid, "", 0);
        AddColumnHeader(grid, "Condition", 1);
        AddColumnHeader(grid, "Annotation", 2);

        // These three lists are parallel to rules, and both click and value handlers read them by
        // the same index i.
        List<CheckBox> enabledEditors = new(rules.Count);
        List<TextBox> labelEditors = new(rules.Count);
        List<TextBlock> conditionLabels = new(rules.Count);

        for (int i = 0; i < rules.Count; i++)
        {
            AutoRaftAnnotationRule rule = rules[i];
            string displayedAnnotation = rule.AnnotationText;
            string defaultAnnotation = AutoRaftAnnotationOptions.Defaults.Rules[i].AnnotationText;
            // A label still equal to the default text (ignoring case) is shown as the
            // threshold-specific suggestion instead, so default labels carry the current
            // threshold.
            if (string.Equals(displayedAnnotation, defaultAnnotation, global::System.StringComparison.OrdinalIgnoreCase))
            {
                displayedAnnotation = rule.GetSuggestedAnnotationText(defaultThreshold);
            }

            int row = i + 1;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            CheckBox enabled = new()
            {
                IsChecked = rule.Enabled,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(enabled, row);
            Grid.SetColumn(enabled, 0);
            grid.Children.Add(enabled);
            enabledEditors.Add(enabled);

            TextBlock condition = new()
            {
                Text = rule.GetDisplayCondition(defaultThreshold),
                FontSize = 12,
                Foreground = Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(condition, row);
            Grid.SetColumn(condition, 1);
            grid.Children.Add(condition);
            conditionLabels.Add(condition);

            TextBox text = new()
            {
                Text = displayedAnnotation,
                FontSize = 12,
                MinWidth = 220,
                Padding = new Thickness(5, 3),
                Background = Brushes.Black,
                Foreground = Brushes.WhiteSmoke,
            };
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);
            labelEditors.Add(text);
        }

        // Shared by both handlers below: the threshold that the visible condition texts and
        // suggested labels were last generated for.
        int displayedThreshold = defaultThreshold;
        thresholdEditor.ValueChanged += (_, _) =>
        {
            // Reads the typed text rather than Value; if the text has no digits the previous
            // threshold is kept. Example: displayed 10, typed "15" gives next = 15.
            int? parsed = ReadThreshold(thresholdEditor.Text);
            int next = global::System.Math.Max(1, parsed ?? displayedThreshold);
            for (int i = 0; i < rules.Count; i++)
            {
                // Only rows whose condition still shows the text generated for the previous
                // threshold are refreshed.
                if (conditionLabels[i].Text != rules[i].GetDisplayCondition(displayedThreshold))
                {
                    continue;
                }

                conditionLabels[i].Text = rules[i].GetDisplayCondition(next);
                string currentLabel = labelEditors[i].Text?.Trim() ?? String.Empty;
                // The label is replaced only when it is blank or, after trimming, exactly matches
                // the old suggestion, so hand-edited labels survive. Example: 10 to 20 swaps
                // suggestion(10) for suggestion(20).
                if (currentLabel.Length == 0 ||
                    currentLabel == rules[i].GetSuggestedAnnotationText(displayedThreshold))
                {
                    labelEditors[i].Text = rules[i].GetSuggestedAnnotationText(next);
                }
            }

            // Updated after the loop so every comparison above uses the old value.
            displayedThreshold = next;
        };

        TextBlock validationError = new()
        {
            Foreground = Brushes.OrangeRed,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };

        Button cancel = new()
        {
            Content = "Cancel",
            IsCancel = true,
            MinWidth = 80,
            Padding = new Thickness(0, 5),
        };
        Button apply = new()
        {
            Content = "Apply",
            IsDefault = true,
            MinWidth = 80,
            Padding = new Thickness(0, 5),
        };
        StackPanel buttonRow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
            Spacing = 8,
        };
        buttonRow.Children.Add(cancel);
        buttonRow.Children.Add(apply);

        DockPanel footer = new()
        {
            Margin = new Thickness(16),
        };
        // Both are docked to the bottom; buttonRow is added first so it sits lowest with the error
        // text above it, and the content stack added later fills the remaining space.
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        DockPanel.SetDock(validationError, Dock.Bottom);
        footer.Children.Add(buttonRow);
        footer.Children.Add(validationError);

        Window popup = new Window
        {
            Title = "Auto Annos",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = footer,
        };
        footer.Children.Add(new StackPanel
        {
            Children =
            {
                editorRow,
                grid,
            },
        });
        popup.Opened += (_, _) => BringWindowToFront(popup);
        // The dialog result travels through this source rather than through ShowDialog's return
        // value.
        TaskCompletionSource<AutoRaftAnnotationOptions?> tcs = new TaskCompletionSource<AutoRaftAnnotationOptions?>();

        cancel.Click += (_, _) => Close(null);
        apply.Click += (_, _) =>
        {
            var mergedRules = new List<AutoRaftAnnotationRule>(rules.Count);
            int? typedThreshold = ReadThreshold(thresholdEditor.Text);
            // With no digits in the editor this falls back to the opening threshold, not to
            // displayedThreshold.
            int resolvedThreshold = global::System.Math.Max(1, typedThreshold ?? defaultThreshold);
            for (int i = 0; i < rules.Count; i++)
            {
                string annotation = labelEditors[i].Text?.Trim() ?? String.Empty;
                string oldSuggestion = rules[i].GetSuggestedAnnotationText(displayedThreshold);
                // Blank labels, or labels still matching the suggestion for displayedThreshold,
                // get the suggestion for the resolved threshold; this covers a typed value that
                // ValueChanged has not yet applied.
                if (annotation.Length == 0 || global::System.String.Equals(
                        annotation,
                        oldSuggestion,
                        global::System.StringComparison.Ordinal))
                {
                    annotation = rules[i].GetSuggestedAnnotationText(resolvedThreshold);
                }

                // The with-expression keeps each rule's other members, Condition included; an
                // indeterminate (null) checkbox counts as disabled.
                mergedRules.Add(rules[i] with
                {
                    Enabled = enabledEditors[i].IsChecked == true,
                    AnnotationText = annotation,
                });
            }

            Close(new AutoRaftAnnotationOptions(mergedRules, resolvedThreshold));
        };

        // Closing by any other route yields null; TrySetResult makes this a no-op once Apply or
        // Cancel has set a result.
        popup.Closed += (_, _) => Cleanup();
        await popup.ShowDialog(owner);
        return await tcs.Task;

        // The result is set before closing so the Closed handler's null cannot win.
        void Close(AutoRaftAnnotationOptions? result)
        {
            tcs.TrySetResult(result);
            popup.Close();
        }

        void Cleanup()
        {
            tcs.TrySetResult(null);
        }

        // The first whole number in the typed text, or null when it holds none.
        static int? ReadThreshold(string? text)
        {
            // The pattern accepts a leading minus, so "-5" parses as -5 and callers clamp it to 1;
            // digits too long for int fail TryParse and give null.
            var match = global::System.Text.RegularExpressions.Regex.Match(text ?? "", "-?[0-9]+");
            return match.Success && int.TryParse(match.Value, out int value) ? value : null;
        }
    }

    private static List<AutoRaftAnnotationRule> MergeAutoRaftRulesWithDefaults(
        IReadOnlyList<AutoRaftAnnotationRule> sourceRules)
    {
        // Null rules are dropped; two rules with the same condition make ToDictionary throw.
        Dictionary<AutoRaftAnnotationCondition, AutoRaftAnnotationRule> sourceByCondition =
            sourceRules
                .Where(r => r is not null)
                .ToDictionary(r => r.Condition, r => r);
        // The result always has the count and order of the default rules; source rules whose
        // condition is not among the defaults are dropped.
        return AutoRaftAnnotationOptions.Defaults.Rules
            .Select(defaultRule =>
                sourceByCondition.TryGetValue(defaultRule.Condition, out AutoRaftAnnotationRule? existing)
                    ? existing
                    : defaultRule)
            .ToList();
    }

    private static bool IsReservedSchemaLabel(string? label)
    {
        // The label is trimmed and compared ignoring case, so " good " counts as reserved.
        return string.Equals(label?.Trim(), "Good", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label?.Trim(), "Bad", StringComparison.OrdinalIgnoreCase);
    }

    private static void BringWindowToFront(Window window)
    {
        try
        {
            window.Activate();
            // Setting Topmost on and then off raises the window without leaving it pinned; any
            // exception is swallowed so a failed raise does not stop the dialog.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }
        catch
        {
        }
    }

    private static bool TryParseHex(string hex, out Color color)
    {
        // Gray is the out value on every failure. Exactly six hex digits are required after
        // leading '#' characters are trimmed, so a three-digit shorthand like "#FFF" is rejected.
        color = Colors.Gray;
        if (String.IsNullOrWhiteSpace(hex)) return false;
        string h = hex.Trim().TrimStart('#');
        if (h.Length != 6) return false;
        if (!Byte.TryParse(h[..2], NumberStyles.HexNumber, null, out byte r)) return false;
        if (!Byte.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, null, out byte g)) return false;
        if (!Byte.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, null, out byte b)) return false;
        color = Color.FromRgb(r, g, b);
        return true;
    }

    private static string NormalizeHexForDisplay(string hex)
    {
        // Strings that are not six characters long come back trimmed and without '#' but with
        // their case unchanged.
        string t = (hex ?? "").Trim().TrimStart('#');
        if (t.Length != 6) return t;
        return t.ToUpperInvariant();
    }

    // Spot-list token tail after the colony minimum:
    //   [RAW[×SCALE]]:[MITO]:[extra]
    internal static (bool Raw, double ThresholdScale, bool Mito, string Extra) ParseSpotRawTail(string tail)
    {
        // Split always yields at least one piece, so pieces[0] exists even for an empty tail.
        // Example: "X:MITO:a:b:" gives Mito true and Extra "a:b".
        string[] pieces = (tail ?? "").Split(':');
        bool raw = ChannelThreshold.TryParseRawModeToken(
            pieces[0],
            out double? parsedScale);
        bool mito = pieces.Length > 1 && pieces[1].Trim().Equals("MITO", StringComparison.OrdinalIgnoreCase);
        string extra = pieces.Length > 2 ? String.Join(":", pieces.Skip(2)).TrimEnd(':') : "";
        // The scale is only resolved in raw mode; otherwise it is 1.0.
        return (raw, raw ? RawSpotDetection.ResolveThresholdScale(parsedScale) : 1.0, mito, extra);
    }

    internal static bool TryParseRawThresholdScale(string text, out double scale)
    {
        // Leading '×', 'x' or 'X' is stripped and the value must be finite and from 0.1 to 10.
        // Example: "x2.5" gives 2.5, while "20" returns false with scale 1.0.
        string numeric = (text ?? "").Trim().TrimStart('×', 'x', 'X').Trim();
        if (double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
            && double.IsFinite(scale) && scale >= 0.1 && scale <= 10.0)
        {
            return true;
        }
        scale = 1.0;
        return false;
    }

    internal static string FormatSpotRawTail(bool raw, double scale, bool mitochondria, string extra)
    {
        string rawToken = raw
            ? ChannelThreshold.RawModeToken(scale)
            : "";
        // Trailing colons are trimmed. Example: not raw, mitochondria on, extra "e" gives
        // ":MITO:e"; with everything off the result is "".
        return $"{rawToken}:{(mitochondria ? "MITO" : "")}{(String.IsNullOrWhiteSpace(extra) ? "" : ":" + extra.Trim())}".TrimEnd(':');
    }

    private static bool IsChannelListField(string label) =>
        label.Equals("Cell_Mask_Channels", StringComparison.Ordinal) ||
        label.Equals("Spot_Channels", StringComparison.Ordinal);

    // Schema key -> display name.
    private static string ChannelListDisplayName(string label) => label switch
    {
        "Cell_Mask_Channels" => "Cell Mask Wavelengths",
        "Spot_Channels" => "Spot Wavelengths",
        _ => label,
    };

    /// <summary>
    /// Any label other than Cell_Mask_Channels gets the spot button text.
    /// </summary>
    private static string AddChannelButtonText(string label) => label switch
    {
        "Cell_Mask_Channels" => "Add Cell Mask Wavelength",
        _ => "Add Spot Wavelength",
    };

    private static bool IsChannelOff(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        string t = value.Trim();
        // Blank, "OFF" or an integer of 0 or below counts as off; other text, such as a
        // non-numeric name, counts as on.
        return t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || (int.TryParse(t, out int n) && n <= 0);
    }

    // Spot lists fold THEN into EXCEPT; cell masks fold EXCEPT/REMOVE into THEN.
    private static string NormalizeChannelCombine(string op, bool isSpotList)
    {
        string normalized = ChannelThreshold.NormalizeCombineName(op);
        // Unrecognized names become OR. Example: "THEN" on a spot list becomes EXCEPT, and
        // "REMOVE" on a cell mask becomes THEN.
        return normalized switch
        {
            "SEPARATE" => "SEPARATE",
            "AND" => "AND",
            "THEN" => isSpotList ? "EXCEPT" : "THEN",
            "EXCEPT" or "REMOVE" => isSpotList ? "EXCEPT" : "THEN",
            _ => "OR",
        };
    }

    private static string ChannelCombineTokenValue(string op, bool isSpotList)
    {
        string normalized = NormalizeChannelCombine(op, isSpotList);
        // For every value NormalizeChannelCombine returns, the token is the normalized name
        // itself.
        return normalized switch
        {
            "SEPARATE" or "AND"
                or "THEN" => normalized,
            "EXCEPT" or "REMOVE"
                => "EXCEPT",
            _ => "OR",
        };
    }

    private static (string Threshold, string MaxThreshold, string Background) SplitThresholdAndBackground(string raw)
    {
        raw = (raw ?? "").Trim();
        // Only the first '/' and the first '..' split the text. Example: "120..400/30" gives
        // ("120", "400", "30"), and "50" gives ("50", "", "").
        int slash = raw.IndexOf('/');
        string beforeSlash = slash < 0 ? raw : raw.Substring(0, slash).Trim();
        string afterSlash = slash < 0 ? "" : raw.Substring(slash + 1).Trim();
        int dots = beforeSlash.IndexOf("..", StringComparison.Ordinal);
        if (dots < 0)
        {
            return (beforeSlash, "", afterSlash);
        }
        return (
            beforeSlash.Substring(0, dots).Trim(),
            beforeSlash.Substring(dots + 2).Trim(),
            afterSlash);
    }

    private static string JoinThresholdAndBackground(string threshold, string maxThreshold, string background)
    {
        threshold = (threshold ?? "").Trim();
        maxThreshold = (maxThreshold ?? "").Trim();
        background = (background ?? "").Trim();
        // A maximum that is blank, "0" or "OFF" is left out. Example: ("120", "0", "30") gives
        // "120/30", and ("120", "400", "") gives "120..400".
        if (!string.IsNullOrWhiteSpace(maxThreshold) &&
            !maxThreshold.Equals("0", StringComparison.OrdinalIgnoreCase) &&
            !maxThreshold.Equals("OFF", StringComparison.OrdinalIgnoreCase))
        {
            threshold = threshold + ".." + maxThreshold;
        }
        return String.IsNullOrWhiteSpace(background) ? threshold : threshold + "/" + background;
    }

    // Pure parser for the stored channel string -> editor rows.
    private static IReadOnlyList<ChannelEditorRow> ParseChannelListEditorValue(string raw)
    {
        List<ChannelEditorRow> rows = new();
        // Entries are separated by commas or semicolons, trimmed, and empty entries are skipped.
        foreach (string optionRaw in (raw ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string option = optionRaw;
            string scope = "";
            string detection = "";
            string measurements = "";
            SpotCompartmentScope spotScope = default(SpotCompartmentScope);
            bool denseMode = false;
            // These defaults stand when the entry has no such field or the field does not parse as
            // an integer.
            string minSize = "12";
            string colonyMinSpots = "0";
            string extraTail = "";
            // Everything after the first colon is positional: scope, detection, measurements, spot
            // scope, DENSE flag, parts[5] (not read here), minimum size, colony minimum spots,
            // then the rest joined again as the extra tail.
            int colon = option.IndexOf(':');
            if (colon >= 0)
            {
                string advanced = option.Substring(colon + 1);
                option = option.Substring(0, colon);
                string[] parts = advanced.Split(':');
                if (parts.Length >= 1) scope = parts[0].Trim();
                if (parts.Length >= 2) detection = parts[1].Trim();
                if (parts.Length >= 3) measurements = parts[2].Trim();
                if (parts.Length >= 4) spotScope = SpotCompartmentScopes.Parse(parts[3], default(SpotCompartmentScope));
                if (parts.Length >= 5) denseMode = parts[4].Trim().Equals("DENSE", StringComparison.OrdinalIgnoreCase);
                if (parts.Length >= 7 && int.TryParse(parts[6].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int savedMinSize))
                {
                    minSize = savedMinSize.ToString(CultureInfo.InvariantCulture);
                }
                if (parts.Length >= 8 && int.TryParse(parts[7].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int savedColonyMinSpots))
                {
                    colonyMinSpots = savedColonyMinSpots.ToString(CultureInfo.InvariantCulture);
                }
                if (parts.Length >= 9) extraTail = String.Join(":", parts.Skip(8)).TrimEnd(':');
            }
            string op = "OR";
            // A '~' left in the channel part introduces the combine operator, stored under its
            // normalized name; without one the operator is OR.
            int chain = option.IndexOf('~');
            if (chain >= 0)
            {
                op = ChannelThreshold.NormalizeCombineName(option.Substring(chain + 1));
                option = option.Substring(0, chain);
            }

            int equals = option.IndexOf('=');
            // Example: "488=120/30~AND:CELL" gives channel "488", threshold "120", background
            // "30", operator AND and scope "CELL"; an entry with no channel name adds no row.
            string channel = equals >= 0 ? option.Substring(0, equals).Trim() : option.Trim();
            string rawThreshold = equals >= 0 ? option.Substring(equals + 1).Trim() : "";
            if (!String.IsNullOrWhiteSpace(channel))
            {
                // Background threshold uses '/'; '..' is the optional upper bound.
                (string segThresh, string maxThresh, string bgThresh) = SplitThresholdAndBackground(rawThreshold);
                rows.Add(new(channel, segThresh, maxThresh, bgThresh, op, scope, detection, measurements, spotScope, denseMode, minSize, colonyMinSpots, extraTail));
            }
        }
        return rows;
    }
}
