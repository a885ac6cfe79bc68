/*
 * The partial DialogSession and its helper classes handle the event side of a generated parameter
 * dialog. They load values through per-label writers, check snapshots read from the controls, run
 * previews and complete the dialog's result task. Each button or timer handler reads a snapshot
 * with ReadValues() and passes it through Validate(). Only a valid snapshot reaches the preview,
 * save or OK callback. The helper classes hold per-field state and share the session's
 * suppressChangeNotifications flag, so values written by code do not start their own refreshes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FiveCore;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services
{
    public sealed partial class AvaloniaDialogService : IDialogService
    {
        private sealed partial class DialogSession
        {
            /// <summary>
            /// Writers run with change notifications suppressed so each loaded value does not
            /// trigger its own preview refresh; one DynamicValidationChanged() call at the end covers the whole batch.
            /// </summary>
            internal void ApplyValues(IReadOnlyDictionary<string, string> values) {
                // The finally block clears the flag even if a writer throws, so later user edits
                // still notify.
                suppressChangeNotifications = true;
                try {
                    foreach (var pair in values) {
                        // Keys with no registered writer are skipped silently, and a null value is
                        // written as an empty string.
                        if (writers.TryGetValue(pair.Key, out var writer))
                            writer(pair.Value ?? "");
                    }
                } finally {
                    suppressChangeNotifications = false;
                }
                // This can only expand the advanced section, never collapse it. ReadValues() runs
                // after every writer, so the check sees the fully loaded state.
                if (advancedToggle != null
                    && advancedToggle.IsChecked != true
                    && ShouldStartAdvancedExpanded(title, ReadValues(), advanced)) {
                    advancedToggle.IsChecked = true;
                }
                // This runs after suppression ends, so the whole batch produces one refresh.
                DynamicValidationChanged();
            }

            /// <summary>
            /// The first internal check that returns non-blank text wins. The caller's onWarning
            /// callback is consulted only when every internal check came back blank. A blank result
            /// clears and hides the notice.
            /// </summary>
            internal void UpdateWarning(IReadOnlyDictionary<string, string> snapshot) {
                string warning = null;
                foreach (var check in internalWarnings) {
                    warning = check();
                    if (!string.IsNullOrWhiteSpace(warning))
                        break;
                }
                if (string.IsNullOrWhiteSpace(warning))
                    warning = onWarning?.Invoke(snapshot);
                warningNotice.Text = string.IsNullOrWhiteSpace(warning) ? "" : "Warning: " + warning;
                warningNotice.IsVisible = !string.IsNullOrWhiteSpace(warning);
            }

            /// <summary>
            /// Warnings are refreshed first but never block. Errors follow the same precedence:
            /// internal validators first, then onValidate. The method returns true only when no
            /// error text was produced, and otherwise shows that text in validationError.
            /// </summary>
            internal bool Validate(IReadOnlyDictionary<string, string> snapshot) {
                UpdateWarning(snapshot);
                string error = null;
                foreach (var check in internalValidators) {
                    error = check();
                    if (!string.IsNullOrWhiteSpace(error))
                        break;
                }
                if (string.IsNullOrWhiteSpace(error))
                    error = onValidate?.Invoke(snapshot);
                if (string.IsNullOrWhiteSpace(error)) {
                    validationError.IsVisible = false;
                    return true;
                }
                validationError.Text = error;
                validationError.IsVisible = true;
                return false;
            }

            /// <summary>
            /// Preview runs only on a valid snapshot. It then marks previewHasRun and sets the
            /// freshness label if that label exists.
            /// </summary>
            internal void OnPreviewClick(object sender, RoutedEventArgs e) {
                var snapshot = ReadValues();
                if (Validate(snapshot)) {
                    onPreview?.Invoke(snapshot);
                    previewHasRun = true;
                    if (previewFreshness != null) {
                        previewFreshness.Text = "Preview current";
                        previewFreshness.Foreground = Brushes.LightGreen;
                    }
                }
            }

            /// <summary>
            /// The timer is stopped first, so one scheduled change gives one tick. After that it
            /// follows the same path as the Preview button.
            /// </summary>
            internal void OnAutoPreviewTick(object sender, EventArgs e) {
                autoPreviewTimer.Stop();
                var snapshot = ReadValues();
                if (Validate(snapshot)) {
                    onPreview?.Invoke(snapshot);
                    previewHasRun = true;
                    if (previewFreshness != null) {
                        previewFreshness.Text = "Preview current";
                        previewFreshness.Foreground = Brushes.LightGreen;
                    }
                }
            }

            /// <summary>
            /// Only switching auto preview on calls DynamicValidationChanged(). Switching it off
            /// does nothing here.
            /// </summary>
            internal void OnAutoPreviewToggled(object sender, RoutedEventArgs e) {
                if (autoPreviewToggle.IsChecked == true)
                    DynamicValidationChanged();
            }

            /// <summary>
            /// Save hands over the validated snapshot but leaves the dialog open.
            /// </summary>
            internal void OnSaveClick(object sender, RoutedEventArgs e) {
                var snapshot = ReadValues();
                if (Validate(snapshot))
                    onSave?.Invoke(snapshot);
            }

            /// <summary>
            /// The loader is awaited. A null result means nothing is applied. A non-null result
            /// goes through ApplyValues(), so it is written with notifications suppressed.
            /// </summary>
            internal async void OnLoadClick(object sender, RoutedEventArgs e) {
                if (onLoad == null)
                    return;
                var loaded = await onLoad();
                if (loaded != null)
                    ApplyValues(loaded);
            }

            /// <summary>
            /// An invalid snapshot keeps the dialog open with the error visible. The result is set
            /// before Close(), so the later TrySetResult(null) from the close handler has no
            /// effect.
            /// </summary>
            internal void OnOkClick(object sender, RoutedEventArgs e) {
                var snapshot = ReadValues();
                if (!Validate(snapshot))
                    return;
                tcs.TrySetResult(snapshot);
                dialog.Close();
            }

            /// <summary>
            /// Cancel completes the task with null, the same result as closing the window.
            /// </summary>
            internal void OnCancelClick(object sender, RoutedEventArgs e) {
                tcs.TrySetResult(null);
                dialog.Close();
            }

            /// <summary>
            /// This covers closing by the window frame. After OK or Cancel has already set a
            /// result, this call does nothing.
            /// </summary>
            internal void OnDialogClosed(object sender, EventArgs e) {
                tcs.TrySetResult(null);
            }
        }

        /// <summary>
        /// Writes one field on behalf of another field's change, with notifications suppressed, and
        /// records in wroteDependentValue that a write happened. An unknown label leaves both the
        /// field and the flag untouched.
        /// </summary>
        private sealed class DependentValueWriter
        {
            public bool wroteDependentValue;
            public DialogSession session;

            internal void Write(string label, string nextValue) {
                if (!session.writers.TryGetValue(label, out var writer))
                    return;
                session.suppressChangeNotifications = true;
                try {
                    writer(nextValue ?? "");
                    wroteDependentValue = true;
                } finally {
                    session.suppressChangeNotifications = false;
                }
            }
        }

        /// <summary>
        /// Three controls together stand for one signed amount. The operation is Off, Expand or
        /// Contract, the text box holds a non-negative magnitude, and the combo box holds the
        /// units.
        /// </summary>
        private sealed class MaskAdjustmentField
        {
            public ComboBox operation;
            public TextBox amount;
            public ComboBox units;
            public string fallback;
            public DialogSession session;

            internal void OnOperationChanged(object sender, SelectionChangedEventArgs e) {
                UpdateEnabled();
                session.DynamicValidationChanged();
            }

            /// <summary>
            /// Examples: Contract with "2.5" reads "-2.5", and Expand with "2.5" reads "2.5". Off
            /// reads "0" whatever the box holds. Text that is negative, unparseable or infinite
            /// reads as the string "NaN".
            /// </summary>
            internal string ReadAmount() {
                var op = operation.SelectedItem?.ToString();
                if (op == "Off")
                    return "0";
                if (!double.TryParse(amount.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    || value < 0d
                    || !double.IsFinite(value))
                    return "NaN";
                return (op == "Contract" ? -value : value).ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// The "Pixels" item maps to "px". Other unit names pass through unchanged, and no
            /// selection gives "px".
            /// </summary>
            internal string ReadUnits() {
                var selected = units.SelectedItem?.ToString();
                if (selected == "Pixels")
                    return "px";
                return selected ?? "px";
            }

            /// <summary>
            /// The amount and units controls are disabled while the operation is Off.
            /// </summary>
            internal void UpdateEnabled() {
                amount.IsEnabled = units.IsEnabled = operation.SelectedItem?.ToString() != "Off";
            }

            /// <summary>
            /// A normalized "px" is shown as the "Pixels" item. Any other normalized value is
            /// selected as it stands.
            /// </summary>
            internal void WriteUnits(string value) {
                units.SelectedItem = SegmentationMaskAdjustments.NormalizeUnits(value) == "px"
                    ? "Pixels"
                    : SegmentationMaskAdjustments.NormalizeUnits(value);
            }

            /// <summary>
            /// Blank input falls back to the configured default. Examples: "-3" shows "3" with
            /// Contract, "4" shows "4" with Expand, and "0" shows "0" with Off.
            /// </summary>
            internal void WriteAmount(string value) {
                if (string.IsNullOrWhiteSpace(value))
                    value = fallback;
                // Unparseable text is kept in the box with Expand selected, so ReadAmount() will
                // return "NaN" for it.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    || !double.IsFinite(parsed)) {
                    operation.SelectedItem = "Expand";
                    amount.Text = value;
                    return;
                }
                amount.Text = Math.Abs(parsed).ToString(CultureInfo.InvariantCulture);
                operation.SelectedItem = parsed < 0d ? "Contract" : parsed > 0d ? "Expand" : "Off";
            }
        }

        /// <summary>
        /// State for a text field, with an optional Browse button that uses the field's label.
        /// </summary>
        private sealed class TextFieldState
        {
            public string value;
            public TextBox tb;
            public bool isSegmentationModelField;
            public string label;
            public DialogSession session;

            /// <summary>
            /// Compares the given option with the stored value, ignoring case.
            /// </summary>
            internal bool MatchesValue(string option) {
                return string.Equals(option, value, StringComparison.OrdinalIgnoreCase);
            }

            internal string Read() {
                return tb.Text ?? "";
            }

            internal void Write(string nextValue) {
                tb.Text = nextValue ?? "";
            }

            /// <summary>
            /// A segmentation model field with an onLoadModel loader hands off to that loader and
            /// applies the whole returned value set. Other fields open a folder picker, which
            /// starts from the current text, or a file picker. An empty or null pick leaves the
            /// text unchanged.
            /// </summary>
            internal async void OnBrowseClick(object sender, RoutedEventArgs e) {
                if (isSegmentationModelField && session.onLoadModel != null) {
                    var loaded = await session.onLoadModel();
                    if (loaded != null)
                        session.ApplyValues(loaded);
                    return;
                }
                string picked;
                if (IsFolderField(label))
                    picked = await session.service.PickFolderAsync("Choose " + label, tb.Text);
                else
                    picked = await session.service.PickFileAsync("Choose " + label, null, null);
                if (!string.IsNullOrEmpty(picked))
                    tb.Text = picked;
            }
        }

        /// <summary>
        /// A numeric control with an optional automatic checkbox. updatingInteger guards against
        /// the control events that this class's own writes set off.
        /// </summary>
        private sealed class NumericFieldState
        {
            public bool automatic;
            public bool fractionalField;
            public NumericUpDown numeric;
            public bool updatingInteger;
            public CheckBox automaticCheck;
            public decimal minimum;
            public decimal maximum;
            public TextFieldState field;

            /// <summary>
            /// Automatic reads "y". Integer fields truncate toward zero, so 3.7 reads "3".
            /// Fractional fields keep at most two decimals, so 2.50 reads "2.5". An empty control
            /// counts as 0.
            /// </summary>
            internal string Read() {
                if (automatic)
                    return "y";
                if (!fractionalField)
                    return decimal.ToInt32(numeric.Value.GetValueOrDefault()).ToString(CultureInfo.InvariantCulture);
                return numeric.Value.GetValueOrDefault().ToString("0.##", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Examples: "__auto__:5" turns automatic on and sets 5. "y" turns automatic on and
            /// keeps the current number, because "y" does not parse. "12" sets manual 12. Every
            /// number is clamped, so 150 with a maximum of 100 becomes 100.
            /// </summary>
            internal void Write(string nextValue) {
                const string autoPrefix = "__auto__:";
                var text = nextValue?.Trim() ?? "";
                var isAuto = text.StartsWith(autoPrefix, StringComparison.Ordinal)
                    || text.Equals("y", StringComparison.OrdinalIgnoreCase);
                var numberText = text.StartsWith(autoPrefix, StringComparison.Ordinal)
                    ? text.Substring(autoPrefix.Length)
                    : text;
                if (!decimal.TryParse(numberText, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                    number = numeric.Value.GetValueOrDefault();
                // Both control updates happen under the guard, so OnAutomaticChanged and
                // OnNumericChanged return early instead of calling DynamicValidationChanged().
                updatingInteger = true;
                automatic = isAuto;
                if (automaticCheck != null)
                    automaticCheck.IsChecked = automatic;
                numeric.Value = Math.Clamp(number, minimum, maximum);
                updatingInteger = false;
            }

            /// <summary>
            /// The guard skips changes made by Write(). A user toggle copies the checkbox state and
            /// refreshes, and an indeterminate state counts as false.
            /// </summary>
            internal void OnAutomaticChanged(object sender, RoutedEventArgs e) {
                if (updatingInteger)
                    return;
                automatic = automaticCheck.IsChecked.GetValueOrDefault();
                field.session.DynamicValidationChanged();
            }

            /// <summary>
            /// A manual change to the number always turns automatic off. The checkbox is unticked
            /// under the guard so OnAutomaticChanged does not run DynamicValidationChanged() a second time.
            /// </summary>
            internal void OnNumericChanged(object sender, NumericUpDownValueChangedEventArgs e) {
                if (updatingInteger)
                    return;
                automatic = false;
                if (automaticCheck != null) {
                    updatingInteger = true;
                    automaticCheck.IsChecked = false;
                    updatingInteger = false;
                }
                field.session.DynamicValidationChanged();
            }
        }

        /// <summary>
        /// A predicate that keeps an entry whose first item, the field label, is not in the hidden
        /// set. It uses the set's own comparer.
        /// </summary>
        private sealed class HiddenFieldFilter
        {
            public HashSet<string> hidden;

            internal bool IsShown((string, bool, Control) entry) {
                return !hidden.Contains(entry.Item1);
            }
        }

        /// <summary>
        /// The first nonzero slider value makes the window transparent, once only. The old window
        /// background moves onto the chrome, so the chrome's opacity controls the see-through
        /// effect.
        /// </summary>
        private sealed class SeeThroughState
        {
            public bool seeThrough;
            public DialogSession session;

            internal void OnOpacityChanged(object sender, RangeBaseValueChangedEventArgs e) {
                if (!seeThrough && e.NewValue > 0d) {
                    // Black is used when the window has no background of its own.
                    session.dialogChrome.Background = session.dialog.Background ?? Brushes.Black;
                    session.dialog.TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
                    session.dialog.Background = Brushes.Transparent;
                    seeThrough = true;
                }
                // The slider value is inverted: 0.3 gives a chrome opacity of 0.7, and 0 gives
                // fully opaque chrome. Transparency is never turned off again.
                session.dialogChrome.Opacity = 1d - e.NewValue;
            }
        }

        private sealed partial class ChannelListEditor
        {
            /// <summary>
            /// Editor for a list of channel rows, each picking a wavelength from baseOptions. A
            /// channel may be active in only one row at a time.
            /// </summary>
            public List<string> baseOptions;
            public List<ChannelRowControls> rows;
            public bool suppressRowEvents;
            public bool isSpotList;
            public StackPanel spotCompartmentHost;
            public string expandedRawSpotColumns;
            public string compactRawSpotColumns;
            public string expandedChannelColumns;
            public string compactChannelColumns;
            public Grid header;
            public string offChannelColumns;
            public List<Control> activeOnlyHeaderControls;
            public TextBlock opHeader;
            public TextBlock spotThresholdHeader;
            public TextBlock minAboveHeader;
            public TextBlock maxGrowHeader;
            public TextBlock clrHeader;
            public int knownActiveRows;
            public int backgroundMaxRadius;
            public int backgroundNumericIndexOffset;
            public int localBackgroundMinRadius;
            public int backgroundMinRadius;
            public bool usesFineBackgroundSlider;
            public StackPanel rowsHost;
            public string label;
            public DialogSession session;

            /// <summary>
            /// Returns baseOptions without the off entries, keeping their order.
            /// </summary>
            internal List<string> ActiveOptions() {
                return baseOptions.Where(o => !IsChannelOff(o)).ToList();
            }

            /// <summary>
            /// Returns the first active option that no row has selected, ignoring case. When every
            /// option is taken, it returns the off entry from baseOptions, or "OFF" if there is
            /// none.
            /// </summary>
            internal string NextFreeChannel() {
                var used = new HashSet<string>(
                    rows.Select(r => r.Wavelength.SelectedItem?.ToString())
                        .Where(s => !string.IsNullOrWhiteSpace(s) && !IsChannelOff(s)),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var option in ActiveOptions()) {
                    if (!used.Contains(option))
                        return option;
                }
                return baseOptions.FirstOrDefault(IsChannelOff) ?? "OFF";
            }

            /// <summary>
            /// Each row's list is "OFF" plus the active options not taken by another row. Example:
            /// with options A, B and C, where row 1 has A and row 2 has B, row 1 offers OFF, A, C
            /// and row 2 offers OFF, B, C. Row events are suppressed because replacing ItemsSource
            /// and the selection would otherwise look like user edits.
            /// </summary>
            internal void RefreshWavelengthOptions() {
                suppressRowEvents = true;
                try {
                    foreach (var row in rows) {
                        var current = row.Wavelength.SelectedItem?.ToString() ?? "OFF";
                        var takenByOthers = new HashSet<string>(
                            rows.Where(other => other != row)
                                .Select(other => other.Wavelength.SelectedItem?.ToString())
                                .Where(s => !string.IsNullOrWhiteSpace(s) && !IsChannelOff(s)),
                            StringComparer.OrdinalIgnoreCase);
                        var options = new List<string> { "OFF" };
                        foreach (var option in ActiveOptions()) {
                            if (string.Equals(option, current, StringComparison.OrdinalIgnoreCase) || !takenByOthers.Contains(option))
                                options.Add(option);
                        }
                        // A current selection missing from baseOptions is still kept, placed just
                        // after "OFF".
                        if (!IsChannelOff(current) && !options.Contains(current, StringComparer.OrdinalIgnoreCase))
                            options.Insert(1, current);
                        row.Wavelength.ItemsSource = options;
                        // If the current value is not found, the row falls back to options[0],
                        // which is "OFF".
                        row.Wavelength.SelectedItem =
                            options.FirstOrDefault(o => string.Equals(o, current, StringComparison.OrdinalIgnoreCase)) ?? options[0];
                    }
                } finally {
                    suppressRowEvents = false;
                }
            }

            internal int CountActiveRows() {
                return rows.Count(r => !IsChannelOff(r.Wavelength.SelectedItem?.ToString()));
            }

            /// <summary>
            /// Acts only for spot lists that have an Extended_Enabled(y) field, and compares
            /// against the count the caller took before the change. Going from 0 active rows to
            /// some sets "y", but only if Cell_Mask_Channels is non-blank. Going from some to 0
            /// clears it. Any other change leaves it alone.
            /// </summary>
            internal void SyncExtendedEnabled(int activeBefore) {
                if (!isSpotList || !session.writers.TryGetValue("Extended_Enabled(y)", out var writeExtended))
                    return;
                var activeNow = CountActiveRows();
                if (activeBefore == 0 && activeNow > 0) {
                    if (session.readers.TryGetValue("Cell_Mask_Channels", out var readCellMask)
                        && !string.IsNullOrWhiteSpace(readCellMask())) {
                        writeExtended("y");
                    }
                } else if (activeBefore > 0 && activeNow == 0) {
                    writeExtended("");
                }
            }

            /// <summary>
            /// Colors are handed out in order over active rows only. Rows that are active, off and
            /// active get styles 0 and 1. Off rows hide their badge, and rows without a badge use
            /// up no index.
            /// </summary>
            internal void RefreshSpotBadges() {
                if (!isSpotList)
                    return;
                var colorIndex = 0;
                foreach (var row in rows) {
                    if (row.SpotColorBadge == null)
                        continue;
                    var active = !IsChannelOff(row.Wavelength.SelectedItem?.ToString());
                    row.SpotColorBadge.IsVisible = active;
                    if (!active)
                        continue;
                    var (colorName, fill, border) = SpotBadgeStyle(colorIndex++);
                    row.SpotColorBadge.Background = fill;
                    row.SpotColorBadge.BorderBrush = border;
                    // The tooltip uses the trimmed row name, or "Spot" when the name text is null.
                    ToolTip.SetTip(row.SpotColorBadge, (row.Name.Text?.Trim() ?? "Spot") + " overlay color: " + colorName);
                }
            }
        }
    }
}
