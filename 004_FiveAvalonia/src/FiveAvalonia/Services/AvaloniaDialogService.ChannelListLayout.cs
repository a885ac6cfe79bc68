/*
 * Lays out the channel-list editor: one pass reshapes the header and every channel row to match
 * which channels are active, and a second builds a grid of per-group spot settings below the list.
 * UpdateChannelLayout drives the work. It picks column sets from the active rows, sets each row's
 * visibility and columns, then refreshes badges, rebuilds the spot group panel through
 * RebuildSpotCompartmentRows and records the active count in knownActiveRows. The spot group
 * checkboxes write straight back into the shared row objects, so every row of a group carries the
 * same scope, dense and puncta values. The remaining helpers convert background text to and from
 * two slider positions (a local and a broad radius), and to normalized and summary strings, with
 * slider value zero meaning off.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services
{
    public sealed partial class AvaloniaDialogService : IDialogService
    {
        private sealed partial class ChannelListEditor
        {
            /// <summary>
            /// Throws away and recreates the whole spot group panel on every call, so it must run
            /// after any change to row names, wavelengths or raw mode; UpdateChannelLayout calls it
            /// as its last layout step. Non-spot lists never get the panel.
            /// </summary>
            internal void RebuildSpotCompartmentRows()
            {
                if (!isSpotList)
                {
                    return;
                }
                // Old grids are dropped first because their click handlers capture the previous
                // grouping; keeping them would write to stale row sets.
                spotCompartmentHost.Children.Clear();
                // Off rows are left out. Rows group by trimmed name ignoring case, and a blank
                // name joins a group keyed "Spots". Example: rows named "Lyso", " lyso " and ""
                // give two groups, the first keyed "Lyso" (the first row seen) holding two rows,
                // the second keyed "Spots".
                var spotGroups = rows
                    .Where(row => !IsChannelOff(row.Wavelength.SelectedItem?.ToString()))
                    .GroupBy(row => string.IsNullOrWhiteSpace(row.Name.Text) ? "Spots" : row.Name.Text.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The panel is hidden when no row is active, and the method stops before adding
                // even the heading.
                spotCompartmentHost.IsVisible = spotGroups.Count > 0;
                if (spotGroups.Count == 0)
                {
                    return;
                }
                spotCompartmentHost.Children.Add(new TextBlock
                {
                    Text = "Spot-group search and dense splitting",
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.WhiteSmoke,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                // Distal counts as available only when a Cell_Mask_Channels reader exists and its
                // current value parses to at least one channel. A missing reader counts as not
                // configured. The checkbox stays clickable either way; only its label and tooltip
                // change.
                bool cellMaskConfigured =
                    session.readers.TryGetValue("Cell_Mask_Channels", out var maskReader) &&
                    AvaloniaDialogService.ParseChannelListEditorValue(maskReader()).Count > 0;
                foreach (var group in spotGroups)
                {
                    var groupRows = group.ToList();
                    // The checkboxes show the first row's effective scope. The other rows are
                    // expected to match because every click below writes the same value to all
                    // rows of the group.
                    var scope = SpotCompartmentScopes.Effective(groupRows[0].SpotCompartments);
                    // Seven columns: the group label, five checkboxes (primary, collar, distal,
                    // bounding, dense) and the puncta box in the last column.
                    var grid = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("110,100,90,160,100,180,80"),
                        ColumnSpacing = 8
                    };

                    // The first raw-mode row of the group is used only to decide whether the dense
                    // tooltip gets the extra raw-count sentence.
                    ChannelRowControls rawRow = null;
                    foreach (var row in groupRows)
                    {
                        if (row.RawMode)
                        {
                            rawRow = row;
                            break;
                        }
                    }

                    var label = new TextBlock
                    {
                        Text = group.Key,
                        FontSize = 12,
                        Foreground = Brushes.LightGray,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var primary = new CheckBox
                    {
                        Content = "Primary",
                        IsChecked = scope.HasFlag(SpotCompartmentScope.Primary)
                    };
                    var collar = new CheckBox
                    {
                        Content = "Collar",
                        IsChecked = scope.HasFlag(SpotCompartmentScope.Collar)
                    };
                    var distal = new CheckBox
                    {
                        Content = cellMaskConfigured ? "Distal" : "Distal (needs Cell Mask)",
                        IsChecked = scope.HasFlag(SpotCompartmentScope.Distal)
                    };
                    var bounding = new CheckBox
                    {
                        Name = "SpotCompartmentBounding",
                        Content = "Bounding",
                        IsChecked = scope.HasFlag(SpotCompartmentScope.Bounding)
                    };
                    var dense = new CheckBox
                    {
                        Content = "Dense Spots (split clumps)",
                        IsChecked = groupRows[0].DenseSpots
                    };
                    AvaloniaDialogService.ApplyFieldToolTip(primary,
                        "Search inside the user-named primary segmented object mask.");
                    AvaloniaDialogService.ApplyFieldToolTip(collar,
                        "Search inside the collar grown around the primary object.");
                    AvaloniaDialogService.ApplyFieldToolTip(distal,
                        cellMaskConfigured
                            ? "Search inside the distal cell-mask region."
                            : "Distal remains selected but is inactive until a Cell Mask is configured. Primary and Collar detection continue normally.");
                    AvaloniaDialogService.ApplyFieldToolTip(bounding,
                        "Keep spots inside a cell's bounding box that no mask covers (the box " +
                        "minus the nucleus, collar and cell mask), instead of dropping them. " +
                        "Works with or without a Cell Mask; Extended still covers everything " +
                        "outside the box. Reported as Bounding spots (count, total area, mean " +
                        "intensity) of the nearest nucleus whose box holds them. Checked by " +
                        "default for new spot groups. Saved settings keep their existing choice.");
                    AvaloniaDialogService.ApplyFieldToolTip(dense,
                        "Enabled by default for new spot wavelengths. Connected components are split when their source image has multiple " +
                        "separated intensity peaks, even when the whole clump is below Max Area. Continuous structures without resolved peaks still follow the " +
                        "configured Min and Max Area limits." +
                        (rawRow == null ? "" :
                            " On raw-count rows at 20x it also cuts clumps between intensity peaks " +
                            "found at the size of one punctum."));
                    // While this flag is set, a nested setScopeFlag call returns without writing,
                    // so one change cannot re-enter itself.
                    var updatingScope = false;

                    // Builds the new scope from the group's first row, not from the other boxes,
                    // so each click flips only its own flag. The result is copied
                    // to every row in the group, which keeps them in step for the next Effective
                    // read.
                    void setScopeFlag(SpotCompartmentScope flag, bool value)
                    {
                        if (updatingScope)
                        {
                            return;
                        }
                        updatingScope = true;
                        var next = SpotCompartmentScopes.Effective(groupRows[0].SpotCompartments);
                        // Example: with Primary|Collar stored, unchecking Collar leaves Primary,
                        // and checking Distal gives Primary|Collar|Distal.
                        if (value) next |= flag;
                        else next &= ~flag;
                        foreach (var row in groupRows)
                        {
                            row.SpotCompartments = next;
                        }
                        updatingScope = false;
                    }
                    // Click fires only on user interaction, so the IsChecked values set while
                    // building the boxes do not write back into the rows.
                    primary.Click += (_, _) => setScopeFlag(SpotCompartmentScope.Primary, primary.IsChecked == true);
                    collar.Click += (_, _) => setScopeFlag(SpotCompartmentScope.Collar, collar.IsChecked == true);
                    distal.Click += (_, _) => setScopeFlag(SpotCompartmentScope.Distal, distal.IsChecked == true);
                    bounding.Click += (_, _) => setScopeFlag(
                        SpotCompartmentScope.Bounding, bounding.IsChecked == true);
                    // Dense splitting is a plain bool outside the scope flags, so it is copied to
                    // every row of the group directly rather than through setScopeFlag.
                    dense.Click += (_, _) =>
                    {
                        var value = dense.IsChecked == true;
                        foreach (var row in groupRows)
                        {
                            row.DenseSpots = value;
                        }
                    };

                    Grid.SetColumn(label, 0);
                    Grid.SetColumn(primary, 1);
                    Grid.SetColumn(collar, 2);
                    Grid.SetColumn(distal, 3);
                    Grid.SetColumn(bounding, 4);
                    Grid.SetColumn(dense, 5);
                    grid.Children.Add(label);
                    grid.Children.Add(primary);
                    grid.Children.Add(collar);
                    grid.Children.Add(distal);
                    grid.Children.Add(bounding);
                    grid.Children.Add(dense);

                    // The box shows the inverse of the first row's Mitochondria flag: checked
                    // means the group is not marked Mitochondria.
                    var puncta = new CheckBox
                    {
                        Name = "SpotTypePuncta",
                        Content = "Puncta",
                        IsChecked = !groupRows[0].Mitochondria,
                    };
                    AvaloniaDialogService.ApplyFieldToolTip(puncta,
                        "Checked: these spots are puncta, round dots such as lysosomes, vesicles " +
                        "or peroxisomes. Unchecked: they are networks or tubules, such as " +
                        "mitochondria. New automatic rows use raw detection + reshape for puncta, " +
                        "or existing display-leveled masks with optional DoG splitting and " +
                        "one-pixel tracing at 40x-like resolution for mitochondria. Split clumps is a separate choice. Saved legacy display rows retain their method. New rows " +
                        "start from the name (a name starting with Mito is unchecked) until this " +
                        "box is changed.");
                    // The click writes the inverse back to every row in the group, keeping all of
                    // them in step with the first row that the box reads.
                    puncta.Click += (_, _) =>
                    {
                        var isPuncta = puncta.IsChecked == true;
                        foreach (var row in groupRows)
                        {
                            row.Mitochondria = !isPuncta;
                        }
                    };
                    Grid.SetColumn(puncta, 6);
                    grid.Children.Add(puncta);
                    // One grid per group is appended under the heading, in the order each group's
                    // first row appears in rows.
                    spotCompartmentHost.Children.Add(grid);
                }
            }
            /// <summary>
            /// Sets the header and every row to match which rows are active. Column sets depend on
            /// how many rows are active and, in spot lists, on whether all active rows are raw.
            /// Rows are walked from last to first so each row knows whether an active row follows
            /// it.
            /// </summary>
            internal void UpdateChannelLayout()
        {
            var activeRows = CountActiveRows();
            var hasAnyActive = activeRows > 0;
            var multipleActive = activeRows > 1;
            var hasSpotRow = false;
            var hasRawSpotRow = false;
            // The raw and non-raw flags are set only for active rows of a spot list; in other
            // lists both stay false.
            foreach (var row in rows)
            {
                if (!isSpotList || IsChannelOff(row.Wavelength.SelectedItem?.ToString()))
                {
                    continue;
                }
                if (row.RawMode)
                {
                    hasRawSpotRow = true;
                }
                else
                {
                    hasSpotRow = true;
                }
            }
            // The wide threshold layout is used in spot lists unless every active row is raw. One
            // raw and one normal row gives true (threshold column 9); only raw rows gives false
            // (column 7). With no active rows it is true, because hasRawSpotRow stays false.
            // Non-spot lists always get false.
            var showMixedThresholds = isSpotList && (hasSpotRow || !hasRawSpotRow);
            var thresholdColumn = showMixedThresholds ? 9 : 7;
            // The raw-spot column sets apply only to spot lists whose active rows are all raw. In
            // both families the expanded set is chosen when more than one row is active, and the
            // compact set otherwise.
            var channelColumns = isSpotList && !showMixedThresholds
                ? (multipleActive ? expandedRawSpotColumns : compactRawSpotColumns)
                : (multipleActive ? expandedChannelColumns : compactChannelColumns);
            // With no active row the header takes the off-row columns, so it lines up with the
            // collapsed rows below.
            header.ColumnDefinitions = new ColumnDefinitions(hasAnyActive ? channelColumns : offChannelColumns);
            foreach (var control in activeOnlyHeaderControls)
            {
                control.IsVisible = hasAnyActive;
            }
            // The combine-operator header only means something with two or more active rows.
            opHeader.IsVisible = hasAnyActive && multipleActive;
            if (isSpotList)
            {
                // A single raw row switches the heading to "Threshold", even when normal rows that
                // show a range are also active.
                spotThresholdHeader.Text = hasRawSpotRow
                    ? "Threshold"
                    : "Threshold Range";
                minAboveHeader.IsVisible = hasAnyActive && showMixedThresholds;
                maxGrowHeader.IsVisible = hasAnyActive && showMixedThresholds;
                // The clr header sits in the same column as the row badges, which move between 7
                // and 9 with the layout.
                Grid.SetColumn(clrHeader, thresholdColumn);
            }
            // The loop runs from the last row to the first. hasPriorActive therefore means that
            // some active row sits below the current one.
            var hasPriorActive = false;
            for (var i = rows.Count - 1; i >= 0; i--)
            {
                var card = rows[i];
                var active = !IsChannelOff(card.Wavelength.SelectedItem?.ToString());
                if (!active)
                {
                    // An off row collapses to the off columns, hides its data cells and keeps only
                    // its Remove button, which moves to column 1.
                    card.Row.ColumnDefinitions = new ColumnDefinitions(offChannelColumns);
                    card.Name.IsVisible = false;
                    card.MinArea.IsVisible = false;
                    card.MaxArea.IsVisible = false;
                    card.Combine.IsVisible = false;
                    card.ThresholdCell.IsVisible = false;
                    if (card.RawThresholdCell != null)
                    {
                        card.RawThresholdCell.IsVisible = false;
                    }
                    card.BackgroundCell.IsVisible = false;
                    card.SpotMinAbove.IsVisible = false;
                    card.MaxGrow.IsVisible = false;
                    if (card.PreviewSpotMask != null)
                    {
                        card.PreviewSpotMask.IsVisible = false;
                    }
                    if (card.SpotColorBadge != null)
                    {
                        card.SpotColorBadge.IsVisible = false;
                    }
                    Grid.SetColumn(card.Remove, 1);
                    if (isSpotList)
                    {
                        // In a spot list, an off row hides Remove when it is the only row, so a
                        // lone row has no visible remove button.
                        card.Remove.IsVisible = rows.Count > 1;
                    }
                    continue;
                }
                card.Row.ColumnDefinitions = new ColumnDefinitions(channelColumns);
                card.Name.IsVisible = isSpotList;
                card.MinArea.IsVisible = isSpotList;
                card.MaxArea.IsVisible = isSpotList;
                // Exactly one of the two threshold cells shows, chosen by RawMode. The raw cell
                // may be null, and then only the normal cell is managed.
                card.ThresholdCell.IsVisible = !card.RawMode;
                if (card.RawThresholdCell != null)
                {
                    card.RawThresholdCell.IsVisible = card.RawMode;
                }
                card.BackgroundCell.IsVisible = true;
                card.SpotMinAbove.IsVisible = isSpotList && !card.RawMode;
                card.MaxGrow.IsVisible = isSpotList && !card.RawMode;
                if (card.PreviewSpotMask != null)
                {
                    card.PreviewSpotMask.IsVisible = true;
                }
                // Non-spot lists use columns 1 to 4 (combine, threshold, background, remove). Spot
                // lists use 4 to 8, then badge, preview and remove from the threshold column.
                // Example: with column 9 they land at 9, 10 and 11. With column 7 they land at 7,
                // 8 and 9, which overlaps min-above and max-grow, but those are hidden because
                // only raw rows are active there.
                Grid.SetColumn(card.Combine, isSpotList ? 4 : 1);
                Grid.SetColumn(card.ThresholdCell, isSpotList ? 5 : 2);
                Grid.SetColumn(card.BackgroundCell, isSpotList ? 6 : 3);
                Grid.SetColumn(card.SpotMinAbove, 7);
                Grid.SetColumn(card.MaxGrow, 8);
                if (card.SpotColorBadge != null)
                {
                    Grid.SetColumn(card.SpotColorBadge, thresholdColumn);
                }
                if (card.PreviewSpotMask != null)
                {
                    Grid.SetColumn(card.PreviewSpotMask, thresholdColumn + 1);
                }
                Grid.SetColumn(card.Remove, isSpotList ? thresholdColumn + 2 : 4);
                if (isSpotList)
                {
                    card.Remove.IsVisible = true;
                }
                // Combine shows only with two or more active rows and at least one active row
                // below this one, so the last active row never shows it. Example: with rows A
                // active, B off and C active, C hides it, B is collapsed and A shows it.
                card.Combine.IsVisible = multipleActive && hasAnyActive && hasPriorActive;
                if (active)
                {
                    hasPriorActive = true;
                }
            }
            // The badges and spot panel are refreshed after visibility is settled, and the active
            // count is stored last, once the layout matches it.
            RefreshSpotBadges();
            RebuildSpotCompartmentRows();
            knownActiveRows = activeRows;
            }

            /// <summary>
            /// Top of the slider range. Slider value 0 means off, and radius minimumRadius maps to
            /// exactly backgroundNumericIndexOffset, so the top value corresponds to
            /// backgroundMaxRadius.
            /// </summary>
            internal int BackgroundSliderMaximum(int minimumRadius) =>
                backgroundMaxRadius - minimumRadius + backgroundNumericIndexOffset;

            /// <summary>
            /// NaN or infinite input gives 0, which means off. Other values round half away from
            /// zero (2.5 becomes 3, -2.5 becomes -3), then clamp to 0 through the slider maximum.
            /// </summary>
            internal int ClampBackgroundSliderValue(double value, int minimumRadius)
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    return 0;
                }
                return (int)Math.Clamp(
                    Math.Round(value, MidpointRounding.AwayFromZero),
                    0,
                    BackgroundSliderMaximum(minimumRadius));
            }

            /// <summary>
            /// The radius is first clamped to minimumRadius through backgroundMaxRadius, so
            /// out-of-range radii land on the nearest end. A radius equal to minimumRadius gives
            /// backgroundNumericIndexOffset.
            /// </summary>
            internal int BackgroundRadiusToSliderValue(int radius, int minimumRadius) =>
                Math.Clamp(radius, minimumRadius, backgroundMaxRadius)
                + backgroundNumericIndexOffset - minimumRadius;

            /// <summary>
            /// This reverses BackgroundRadiusToSliderValue after clamping. A slider value of 0
            /// would give minimumRadius minus the offset, so callers check for 0 (off) before
            /// calling.
            /// </summary>
            internal int BackgroundSliderValueToRadius(double value, int minimumRadius)
            {
                var clampedValue = ClampBackgroundSliderValue(value, minimumRadius);
                return minimumRadius +
                       clampedValue - backgroundNumericIndexOffset;
            }

            /// <summary>
            /// Returns the local slider value first and the broad slider value second. Each uses
            /// its own minimum radius, so the same radius can give different slider values on the
            /// two sliders.
            /// </summary>
            internal (int LowerIndex, int UpperIndex) ParseBackgroundSliderValues(string background)
            {
                var raw = (background ?? "").Trim();
                if (string.IsNullOrWhiteSpace(raw) ||
                    raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
                    raw.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    return (0, 0);
                }
                if (isSpotList && raw.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
                {
                    // In spot lists, AUTO is handled exactly as the pair 4+10.
                    raw = "4+10";
                }
                // The two-part form is tried only in spot lists and only with '+' after the first
                // character. Otherwise the whole text is parsed as one integer, so "4+10" in a
                // non-spot list fails to parse and falls back to radius 10.
                var plus = isSpotList ? raw.IndexOf('+') : -1;
                if (plus > 0 &&
                    int.TryParse(raw[..plus].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var lower) &&
                    int.TryParse(raw[(plus + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var upper))
                {
                    // The two radii are reordered, so "10+4" gives the same sliders as "4+10". The
                    // smaller radius goes on the local slider and the larger on the broad slider.
                    var low = Math.Min(lower, upper);
                    var high = Math.Max(lower, upper);
                    var lowerValue = BackgroundRadiusToSliderValue(low, localBackgroundMinRadius);
                    var upperValue = BackgroundRadiusToSliderValue(high, backgroundMinRadius);
                    return (lowerValue, upperValue);
                }
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var radius))
                {
                    // Text that is not an integer, such as "abc", falls back to radius 10 on both
                    // sliders.
                    radius = int.Parse("10", CultureInfo.InvariantCulture);
                }
                // A single radius drives both sliders, each clamped to its own range. When the
                // radius fits both ranges, FormatBackgroundFromSliders turns the pair back into
                // that single number.
                var localValue = BackgroundRadiusToSliderValue(radius, localBackgroundMinRadius);
                var broadValue = BackgroundRadiusToSliderValue(radius, backgroundMinRadius);
                return (localValue, broadValue);
            }

            /// <summary>
            /// Reverses ParseBackgroundSliderValues. Each slider value is clamped to its own range
            /// before any zero test, so out-of-range or non-finite input behaves as the nearest
            /// valid position or as off.
            /// </summary>
            internal string FormatBackgroundFromSliders(double lowerValue, double upperValue)
            {
                var lower = ClampBackgroundSliderValue(lowerValue, localBackgroundMinRadius);
                var upper = ClampBackgroundSliderValue(upperValue, backgroundMinRadius);
                if (lower == 0 && upper == 0)
                {
                    return "0";
                }
                // With only the broad slider on, the result is the plain broad radius; the next
                // branch does the same for the local slider alone.
                if (lower == 0)
                {
                    var broadOnly = BackgroundSliderValueToRadius(upper, backgroundMinRadius);
                    return broadOnly.ToString(CultureInfo.InvariantCulture);
                }
                if (upper == 0)
                {
                    var localOnly = BackgroundSliderValueToRadius(lower, localBackgroundMinRadius);
                    return localOnly.ToString(CultureInfo.InvariantCulture);
                }
                var low = BackgroundSliderValueToRadius(lower, localBackgroundMinRadius);
                var high = BackgroundSliderValueToRadius(upper, backgroundMinRadius);
                // Both sliders on: local 4 and broad 10 give "4+10" in a spot list. Equal radii,
                // or any non-spot list, give only the broad radius.
                return isSpotList && low != high
                    ? low.ToString(CultureInfo.InvariantCulture) + "+" +
                      high.ToString(CultureInfo.InvariantCulture)
                    : high.ToString(CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Normalizes stored text. The off forms (blank, OFF, 0) become "0", and integers are
            /// rewritten in invariant form (" 007 " becomes "7"). Any other text is only trimmed,
            /// so "4+10" passes through unchanged and is not checked.
            /// </summary>
            internal string NormalizeBackground(string background)
            {
                var raw = (background ?? "").Trim();
                if (string.IsNullOrWhiteSpace(raw) ||
                    raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
                    raw.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    return "0";
                }
                if (isSpotList && raw.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
                {
                    return "4+10";
                }
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
                {
                    return numeric.ToString(CultureInfo.InvariantCulture);
                }
                return raw;
            }

            /// <summary>
            /// Works like NormalizeBackground except that the off forms become an empty string, so
            /// the editor field shows nothing instead of 0.
            /// </summary>
            internal string NormalizeBackgroundForEditor(string background)
            {
                var raw = (background ?? "").Trim();
                if (string.IsNullOrWhiteSpace(raw) ||
                    raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
                    raw.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                if (isSpotList && raw.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
                {
                    return "4+10";
                }
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
                {
                    return numeric.ToString(CultureInfo.InvariantCulture);
                }
                return raw;
            }

            /// <summary>
            /// Builds display text from the normalized value. In a spot list, AUTO gives "Local 4 /
            /// Broad 10"; "" or OFF gives "BS Off"; "12" gives "BS 12". In a non-spot list "4+10"
            /// is not split and gives "BS 4+10".
            /// </summary>
            internal string FormatBackgroundSummary(string background)
            {
                var value = NormalizeBackground(background);
                var separator = value.IndexOf('+');
                if (isSpotList && separator > 0)
                {
                    return "Local " + value[..separator] + " / Broad " + value[(separator + 1)..];
                }
                return value == "0" ? "BS Off" : "BS " + value;
            }
        }
    }
}
