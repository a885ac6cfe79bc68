/*
 * Builds the editable channel-list field for the settings dialog and wires it into the dialog
 * session. BuildBoundedMultiSelectFieldControl creates a ChannelListEditor holding the grid column
 * layouts and header labels, fills its rows from the stored string while row events are
 * suppressed, then registers the editor's GetValue and SetValue as the field's reader and writer.
 * Spot lists also add their validators and a warning to the session. RefreshColumnHighlights is
 * the shared step that the add, remove, wavelength and name handlers call after rows change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService
{
    private sealed partial class DialogSession
    {
        /// <summary>
        /// Builds a channel-list field (Cell_Mask_Channels, Spot_Channels): a header, one row per
        /// channel of the stored value and an Add button. The list is read and written as one
        /// value; spot lists also register their MinAbove, MaxGrow and raw-threshold checks.
        /// </summary>
        internal Control BuildBoundedMultiSelectFieldControl(string label, string value, IReadOnlyList<string> channelOptions)
        {
            // Only the exact, case-sensitive label Spot_Channels gets the spot layout, and every
            // other label gets the five-column cell-mask layout.
            bool isSpotList = label.Equals("Spot_Channels", StringComparison.Ordinal);
            var editor = new ChannelListEditor
            {
                session = this,
                label = label,
                isSpotList = isSpotList,
                baseOptions = channelOptions.Where(o => !string.IsNullOrWhiteSpace(o)).ToList(),
                rows = [],
                rowsHost = new StackPanel { Spacing = 4 },
                spotCompartmentHost = new StackPanel { Spacing = 4, IsVisible = false },
                header = new Grid { ColumnSpacing = 6 },
                activeOnlyHeaderControls = [],
                // Slider positions: 0 is Off, then one step a radius from the minimum to 12.
                backgroundMaxRadius = WavelengthRowMaxRadius,
                backgroundNumericIndexOffset = 1,
                backgroundMinRadius = 3,
                localBackgroundMinRadius = 3,
                usesFineBackgroundSlider = true,
                // Wavelength, [Name, Min, Max,] Combine, Threshold, BS, [MinAbove, MaxGrow,] colour, preview, Remove.
                expandedChannelColumns = isSpotList ? "72,70,48,48,96,132,196,48,48,22,Auto,Auto" : "72,84,132,132,Auto",
                compactChannelColumns = isSpotList ? "72,70,48,48,0,132,196,48,48,22,Auto,Auto" : "72,0,132,132,Auto",
                expandedRawSpotColumns = "72,70,48,48,96,132,196,22,Auto,Auto",
                compactRawSpotColumns = "72,70,48,48,0,132,196,22,Auto,Auto",
                offChannelColumns = "72,Auto"
            };
            editor.header.Children.Add(ColumnLabel("Wavelength", 0));
            // Column indexes follow the width strings above. In a spot list Name, Min Area and Max
            // Area take columns 1 to 3, so Combine moves from 1 to 4 and Threshold and BS shift to
            // 5 and 6.
            editor.opHeader = ColumnLabel("Combine", isSpotList ? 4 : 1);
            editor.spotThresholdHeader = ColumnLabel(isSpotList ? "Threshold Range" : "Threshold", isSpotList ? 5 : 2);
            var headerControls = new List<Control> { editor.spotThresholdHeader, ColumnLabel("BS", isSpotList ? 6 : 3) };
            if (isSpotList)
            {
                editor.minAboveHeader = ColumnLabel("Min Above", 7);
                editor.maxGrowHeader = ColumnLabel("Max Grow", 8);
                editor.clrHeader = ColumnLabel("Clr", 9);
                headerControls.AddRange([ColumnLabel("Name", 1), ColumnLabel("Min Area", 2), ColumnLabel("Max Area", 3), editor.clrHeader]);
            }
            // Wavelength, Combine, Min Above and Max Grow are kept out of this list, so only the
            // remaining labels are tracked as active-only.
            editor.activeOnlyHeaderControls.AddRange(headerControls);
            editor.header.Children.AddRange(headerControls);
            editor.header.Children.Add(editor.opHeader);
            if (isSpotList)
            {
                editor.header.Children.Add(editor.minAboveHeader);
                editor.header.Children.Add(editor.maxGrowHeader);
            }

            // Row handlers return early while this flag is set, so loading the stored rows raises
            // no validation change or per-row rebuild. The flag is cleared only after the options,
            // layout and badges are refreshed.
            editor.suppressRowEvents = true;
            editor.AddRowsFromParsed(ParseChannelListEditorValue(value));
            // A spot list always keeps at least one row (switched OFF when unused).
            if (isSpotList && editor.rows.Count == 0)
            {
                // The placeholder row uses the same spot defaults as the Add button, except that
                // its wavelength is OFF, so GetValue leaves it out of the written value.
                editor.AddRow("OFF", "10", "", editor.DefaultSpotBackgroundText(), "OR", "", "2", "3200",
                    SpotCompartmentScopes.NewRowDefault, true, "8", "0", null, false);
            }
            editor.RefreshWavelengthOptions();
            editor.UpdateChannelLayout();
            editor.RefreshSpotBadges();
            editor.suppressRowEvents = false;

            var addButton = new Button { Content = AddChannelButtonText(label), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left };
            addButton.Click += editor.OnAddChannelClick;
            // The dialog reads and restores this field only through these two delegates, which
            // serialize and reparse the whole row list as one string.
            readers[label] = editor.GetValue;
            writers[label] = editor.SetValue;
            if (isSpotList)
            {
                // Cell-mask lists register no checks here. The notice goes to the warning list,
                // separate from the validators.
                internalValidators.Add(editor.ValidateSpotMinAbove);
                internalValidators.Add(editor.ValidateMaxGrow);
                internalValidators.Add(editor.ValidateRawThreshold);
                internalWarnings.Add(editor.SpotMinAboveNotice);
            }

            var panel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 4) };
            var title = new TextBlock
            {
                Text = ChannelListDisplayName(label),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.WhiteSmoke
            };
            ApplyFieldToolTip(title, GetFieldToolTip(label, fieldToolTips));
            // Children are stacked in display order, with the spot compartment host last, and that
            // host starts hidden.
            panel.Children.Add(title);
            panel.Children.Add(editor.header);
            panel.Children.Add(editor.rowsHost);
            panel.Children.Add(addButton);
            panel.Children.Add(editor.spotCompartmentHost);
            return panel;
        }
    }

    /// <summary>
    /// Used as the editor's backgroundMaxRadius, so the slider's top step matches the row view
    /// model's limit.
    /// </summary>
    private const int WavelengthRowMaxRadius = FiveAvalonia.ViewModels.WavelengthRow.MaxBackgroundSubtractionRadius;

    private sealed partial class ChannelListEditor
    {
        /// <summary>
        /// After rows change: turns Extended on or off when the active spot count crossed zero
        /// (given the count from before the change), and recolours the spot badges.
        /// </summary>
        internal void RefreshColumnHighlights(int activeBefore = -1)
        {
            // The default of -1 skips the Extended sync, so a call with no argument, as from a
            // name change, only recolours the badges.
            if (activeBefore >= 0)
                SyncExtendedEnabled(activeBefore);
            RefreshSpotBadges();
        }
    }
}
