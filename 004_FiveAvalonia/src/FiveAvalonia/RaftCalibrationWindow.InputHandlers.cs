/*
 * Routes pointer, click and text-edit events from the calibration window to its view model. Text
 * edits are held back until a short delay passes, focus leaves, or the user presses elsewhere.
 * Tile and zoom-preview handlers pass surface-relative coordinates and the surface size to the
 * view model. They capture the pointer when the view model reports a drag began and release it on
 * pointer release. After each event they show a time-region hint, or an annotation hint if there
 * is none, on the hint canvas. Each text box has at most one pending delayed commit, a
 * CancellationTokenSource stored in _deferredEditDelays, and _applyingDeferredEdit suppresses
 * TextChanged while a commit runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia;

public partial class RaftCalibrationWindow : Window
{
    /// <summary>
    /// Hovering a tile first offers the move to the view model as a gesture, with the Shift state
    /// passed along. Only when it declines does the zoom preview follow the cursor. Coordinates are
    /// relative to the tile surface and come with its current width and height.
    /// </summary>
    private void TileSurface_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Control surface || surface.DataContext is not RaftTilePreview tile || DataContext is not RaftCalibrationViewModel vm)
            return;
        var point = e.GetPosition(surface);
        if (!vm.HandleTilePointerMoved(tile, point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height, e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
            vm.UpdateZoomPreview(tile, point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        // The hint is positioned against the hint canvas because it is drawn there. The annotation
        // hint is asked for only when the time-region hint is null.
        var hintPoint = e.GetPosition(TimeRegionHintCanvas);
        var hint = vm.TimeRegionTileHint(tile, point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        hint ??= vm.AnnotationTileHint(tile, point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        ShowTimeRegionHint(hintPoint, hint);
    }

    /// <summary>
    /// In time-regions mode a press is always marked handled and refreshes the hint, whether or not
    /// a drag began. Otherwise an annotation press takes priority over moving the zoom spot.
    /// Capture is taken only when the view model returns true, so later moves and the release still
    /// reach this surface if the pointer leaves it.
    /// </summary>
    private void ZoomPreview_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control surface || DataContext is not RaftCalibrationViewModel vm)
            return;
        var point = e.GetPosition(surface);
        if (vm.TimeRegionsMode)
        {
            var rightButton = e.GetCurrentPoint(surface).Properties.IsRightButtonPressed;
            if (vm.HandleTimeRegionZoomPressed(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height, rightButton))
                e.Pointer.Capture(surface);
            var hintPoint = e.GetPosition(TimeRegionHintCanvas);
            var hint = vm.TimeRegionZoomHint(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
            hint ??= vm.AnnotationZoomHint(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
            ShowTimeRegionHint(hintPoint, hint);
            e.Handled = true;
        }
        else if (vm.HandleAnnotationZoomPressed(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height, e.GetCurrentPoint(surface).Properties.IsRightButtonPressed))
        {
            // Any hint is hidden while an annotation drag is in progress.
            HideTimeRegionHint();
            e.Pointer.Capture(surface);
            e.Handled = true;
        }
        else if (vm.HandleZoomSpotPointer(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height))
            e.Handled = true;
    }

    /// <summary>
    /// Both move handlers run on every move, with no short-circuit, so each can update its own drag
    /// state. The hint refreshes whether or not either handler claimed the move.
    /// </summary>
    private void ZoomPreview_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Control surface || DataContext is not RaftCalibrationViewModel vm)
            return;
        var point = e.GetPosition(surface);
        if (vm.HandleTimeRegionZoomMoved(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height))
            e.Handled = true;
        if (vm.HandleAnnotationZoomMoved(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height))
            e.Handled = true;
        var hintPoint = e.GetPosition(TimeRegionHintCanvas);
        var hint = vm.TimeRegionZoomHint(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        hint ??= vm.AnnotationZoomHint(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        ShowTimeRegionHint(hintPoint, hint);
    }

    private void ZoomPreview_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Control surface || DataContext is not RaftCalibrationViewModel vm)
            return;
        var point = e.GetPosition(surface);
        // The || short-circuits, so when the time-region release returns true the annotation
        // release is not called for this event.
        if (vm.HandleTimeRegionZoomReleased(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height) ||
            vm.HandleAnnotationZoomReleased(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height))
        {
            e.Pointer.Capture(null);
            e.Handled = true;
        }
        var hintPoint = e.GetPosition(TimeRegionHintCanvas);
        var hint = vm.TimeRegionZoomHint(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        hint ??= vm.AnnotationZoomHint(point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        ShowTimeRegionHint(hintPoint, hint);
        // This drops any capture the surface still holds, even when neither release handler
        // claimed the event.
        if (e.Pointer.Captured == surface)
            e.Pointer.Capture(null);
    }

    /// <summary>
    /// If capture is lost mid-drag, for example to another control, the partly drawn annotation
    /// shape is cancelled.
    /// </summary>
    private void AnnotationPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (DataContext is RaftCalibrationViewModel vm)
            vm.CancelAnnotationShape();
    }

    /// <summary>
    /// Leaving a tile hides the hint and asks the view model to restore the zoom preview that
    /// hovering had replaced.
    /// </summary>
    private void TileSurface_PointerExited(object? sender, PointerEventArgs e)
    {
        HideTimeRegionHint();
        if (DataContext is RaftCalibrationViewModel vm)
            vm.RestoreUsefulZoomPreview();
    }

    private void ZoomPreview_PointerExited(object? sender, PointerEventArgs e)
    {
        HideTimeRegionHint();
    }

    /// <summary>
    /// Mirrors ZoomPreview_PointerReleased for tiles, passing the Shift state as the tile move
    /// handler does.
    /// </summary>
    private void TileSurface_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Control surface || surface.DataContext is not RaftTilePreview tile || DataContext is not RaftCalibrationViewModel vm)
            return;
        var point = e.GetPosition(surface);
        if (vm.HandleTilePointerReleased(tile, point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height, e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
        {
            e.Pointer.Capture(null);
            e.Handled = true;
        }
        var hintPoint = e.GetPosition(TimeRegionHintCanvas);
        var hint = vm.TimeRegionTileHint(tile, point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        hint ??= vm.AnnotationTileHint(tile, point.X, point.Y, surface.Bounds.Width, surface.Bounds.Height);
        ShowTimeRegionHint(hintPoint, hint);
        if (e.Pointer.Captured == surface)
            e.Pointer.Capture(null);
    }

    /// <summary>
    /// A double-tap first commits whatever is typed, cancelling that box's pending delayed commit,
    /// so the threshold preview uses the typed value. If the value is invalid, the message is
    /// reported and no preview runs.
    /// </summary>
    private void ThresholdBox_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not RaftCalibrationViewModel vm)
            return;
        if (sender is TextBox textBox && textBox.DataContext is WavelengthRow row)
        {
            StopDeferredNumericEditTimer(textBox);
            if (!CommitDeferredTextBox(textBox, out var validationMessage))
            {
                ReportDeferredEditValidation(textBox, validationMessage);
                e.Handled = true;
                return;
            }
            vm.PreviewThresholdFor(row);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each keystroke in a focused box cancels the previous delay for that box and starts a new
    /// one, so only the last edit within DeferredNumericCommitDelayMs commits. Text changes made
    /// while the box is unfocused, or by a commit itself, are ignored. The returned task is
    /// discarded on purpose.
    /// </summary>
    private void DeferredTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox || _applyingDeferredEdit || !textBox.IsFocused)
            return;
        StopDeferredNumericEditTimer(textBox);
        var delay = new CancellationTokenSource();
        _deferredEditDelays[textBox] = delay;
        _ = CommitDeferredTextBoxAfterDelayAsync(textBox, delay);
    }

    /// <summary>
    /// The wait runs off the UI thread and the commit is posted back to it. By the time the post
    /// runs, the window may be closing or a newer keystroke may have replaced this source. The
    /// ReferenceEquals check against the dictionary lets only the still-current delay commit. A
    /// validation failure on this path is dropped silently, unlike focus loss, which reports it.
    /// </summary>
    private async Task CommitDeferredTextBoxAfterDelayAsync(TextBox textBox, CancellationTokenSource delay)
    {
        try
        {
            await Task.Delay(DeferredNumericCommitDelayMs, delay.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing
                || delay.IsCancellationRequested
                || !_deferredEditDelays.TryGetValue(textBox, out var current)
                || !ReferenceEquals(current, delay))
                return;
            // The entry is removed before disposal so StopDeferredNumericEditTimer cannot later
            // cancel a disposed source.
            _deferredEditDelays.Remove(textBox);
            delay.Dispose();
            CommitDeferredTextBox(textBox, out _);
        });
    }

    /// <summary>
    /// On failure the message is reported, focus is pulled back, and a transient brightness editor
    /// stays open. Only a successful commit ends the transient state.
    /// </summary>
    private void DeferredTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_isClosing || sender is not TextBox textBox)
            return;
        StopDeferredNumericEditTimer(textBox);
        if (!CommitDeferredTextBox(textBox, out var validationMessage))
        {
            ReportDeferredEditValidation(textBox, validationMessage);
            return;
        }
        CompleteDeferredTextBoxFocusLoss(textBox);
    }

    private bool CommitDeferredTextBox(TextBox textBox, out string validationMessage)
    {
        // The flag stays set for the whole commit and is cleared in finally even if a setter
        // throws. Otherwise the row updates would re-enter DeferredTextBox_TextChanged and
        // schedule another commit.
        try { _applyingDeferredEdit = true; return TryCommitDeferredTextBox(textBox, out validationMessage); }
        finally { _applyingDeferredEdit = false; }
    }

    /// <summary>
    /// The box's Tag selects the parser. A tag other than the four handled here, or a DataContext
    /// that is not a WavelengthRow, falls through to the generic message. On success
    /// validationMessage is an empty string.
    /// </summary>
    private static bool TryCommitDeferredTextBox(TextBox textBox, out string validationMessage)
    {
        var text = textBox.Text ?? "";
        var tag = textBox.Tag as string ?? "";
        if (textBox.DataContext is WavelengthRow row1)
        {
            if (tag == "BrightnessEdit")
            {
                if (!WavelengthRow.TryNormalizeBrightnessText(text, out var normalized))
                {
                    validationMessage = "Brightness must be a white gain, optionally followed by /black point (for example 1.25/9000).";
                    return false;
                }
                // The normalized text is stored before CommitBrightnessEditText runs, so the
                // commit works from the cleaned value.
                row1.BrightnessEditText = normalized;
                row1.CommitBrightnessEditText();
                validationMessage = "";
                return true;
            }
            if (tag == "ColorHexEdit")
            {
                var normalized = WavelengthColorChoice.NormalizeHex(text);
                // NormalizeHex signals rejection by returning an empty string.
                if (normalized.Length == 0)
                {
                    validationMessage = "Color must be a six-digit RGB hex value (for example FF0000).";
                    return false;
                }
                row1.ColorHex = normalized;
                validationMessage = "";
                return true;
            }
            if (tag == "ThresholdEdit")
            {
                if (!TryNormalizeThresholdEditorText(text, out var normalized))
                {
                    validationMessage = "Threshold must be 50-255 (decimals allowed), optionally followed by ..max and /background (for example 67.2, 80..150, or 80/9).";
                    return false;
                }
                // A value with a background part goes to ThresholdRaw, and any other value goes to
                // Threshold. For example, "80/9" is written to ThresholdRaw, while "80..150" is
                // written to Threshold.
                if (normalized.Contains('/', StringComparison.Ordinal))
                    row1.ThresholdRaw = normalized;
                else
                    row1.Threshold = normalized;
                validationMessage = "";
                return true;
            }
            if (tag == "BackgroundSubtractionEdit")
            {
                if (!TryNormalizeBackgroundEditorText(text, out var normalized))
                {
                    validationMessage = "Background subtraction must be a nonnegative whole number, blank, or Off.";
                    return false;
                }
                row1.BackgroundSubtraction = normalized;
                validationMessage = "";
                return true;
            }
        }
        validationMessage = "This value could not be applied.";
        return false;
    }

    /// <summary>
    /// Only brightness editors have a transient state to end.
    /// </summary>
    private static void CompleteDeferredTextBoxFocusLoss(TextBox textBox)
    {
        if (string.Equals(textBox.Tag as string, "BrightnessEdit", StringComparison.Ordinal)
            && textBox.DataContext is WavelengthRow row)
        {
            row.EndTransientBrightnessEdit();
        }
    }

    /// <summary>
    /// The message appears both in the view model status and as the box's tooltip. Refocus and
    /// select-all are posted at Input priority so they run after the current event finishes. This
    /// lets a focus move already in progress complete before focus is pulled back. A box that has
    /// since been hidden is left alone.
    /// </summary>
    private void ReportDeferredEditValidation(TextBox textBox, string validationMessage)
    {
        if (DataContext is RaftCalibrationViewModel vm)
            vm.Status = validationMessage;
        ToolTip.SetTip(textBox, validationMessage);
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isClosing && textBox.IsVisible)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Accepts min[..max][/background]. For example, " 80..150/9 " trims, splits at '/' to give
    /// background 9, splits "80..150" at ".." to give 80 and 150, and yields "80..150/9". More than
    /// one '/' or "..", or one at the end, is rejected. A leading separator leaves an empty part
    /// that fails to parse. The minimum may be a decimal from 10 to 255. The maximum must be a
    /// whole number from the minimum up to 255.
    /// </summary>
    private static bool TryNormalizeThresholdEditorText(string? value, out string normalized)
    {
        normalized = "";
        var text = value?.Trim() ?? "";
        if (text.Length == 0)
            return false;

        var thresholdText = text;
        string? background = null;
        var backgroundSeparator = text.IndexOf('/');
        if (backgroundSeparator >= 0)
        {
            if (backgroundSeparator != text.LastIndexOf('/') || backgroundSeparator == text.Length - 1)
                return false;
            thresholdText = text[..backgroundSeparator].Trim();
            background = text[(backgroundSeparator + 1)..].Trim();
            // NumberStyles.None accepts digits only, with no sign, so the background is a plain
            // nonnegative integer; "09" is stored as "9".
            if (!int.TryParse(background, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var backgroundValue)
                || backgroundValue < 0)
            {
                return false;
            }
            background = backgroundValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        var minimumText = thresholdText;
        string? maximumText = null;
        var rangeSeparator = thresholdText.IndexOf("..", StringComparison.Ordinal);
        if (rangeSeparator >= 0)
        {
            if (rangeSeparator != thresholdText.LastIndexOf("..", StringComparison.Ordinal) || rangeSeparator == thresholdText.Length - 2)
                return false;
            minimumText = thresholdText[..rangeSeparator].Trim();
            maximumText = thresholdText[(rangeSeparator + 2)..].Trim();
        }

        if (!double.TryParse(minimumText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minimum)
            || !double.IsFinite(minimum)
            || minimum < 10 || minimum > 255)
        {
            return false;
        }

        // G9 keeps up to nine significant digits with no trailing zeros, so 67.20 becomes "67.2"
        // and 80.0 becomes "80".
        normalized = minimum.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
        if (maximumText is not null)
        {
            if (!int.TryParse(maximumText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var maximum)
                || maximum < minimum || maximum > 255)
            {
                // normalized was already assigned above and is cleared so a rejected value returns
                // empty.
                normalized = "";
                return false;
            }
            normalized += ".." + maximum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (background is not null)
            normalized += "/" + background;
        return true;
    }

    /// <summary>
    /// Blank input and "off" in any case both mean 0. Otherwise only unsigned digits are accepted,
    /// so "007" becomes "7" and "-1" is rejected.
    /// </summary>
    private static bool TryNormalizeBackgroundEditorText(string? value, out string normalized)
    {
        var text = value?.Trim() ?? "";
        if (text.Length == 0 || text.Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "0";
            return true;
        }
        if (int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed >= 0)
        {
            normalized = parsed.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        normalized = "";
        return false;
    }

    private void StopDeferredNumericEditTimer(TextBox textBox)
    {
        // Having no pending delay is not an error. Cancelling makes the waiting task hit its
        // OperationCanceledException branch and return without committing.
        if (!_deferredEditDelays.Remove(textBox, out var delay))
            return;
        delay.Cancel();
        delay.Dispose();
    }

    private void StopDeferredNumericEditTimers()
    {
        // Cancels and disposes every pending delay at once, then empties the map. A post already
        // queued would then find no entry and skip its commit.
        foreach (var delay in _deferredEditDelays.Values)
        {
            delay.Cancel();
            delay.Dispose();
        }
        _deferredEditDelays.Clear();
    }

    private void AnnotationLabel_LostFocus(object? sender, RoutedEventArgs e)
    {
        // The annotation label is committed when its box loses focus.
        if (DataContext is RaftCalibrationViewModel vm)
            vm.CommitAnnotationLabelFromUi();
    }

    private void SchemaCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        // The requested state is read from the checkbox after the click has toggled it. Unchecking
        // while not in view-schema mode does nothing. Any other click runs EditSchemaCommand if it
        // can execute.
        var requestedChecked = sender is CheckBox cb && cb.IsChecked == true;
        if (DataContext is not RaftCalibrationViewModel vm)
            return;
        if (!requestedChecked && !vm.ViewSchemaMode)
            return;
        if (vm.EditSchemaCommand.CanExecute(null))
            vm.EditSchemaCommand.Execute(null);
    }

    /// <summary>
    /// The checkbox acts as a button: the command runs if allowed, and the box is always unchecked
    /// afterwards.
    /// </summary>
    private void SpotSchemaCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RaftCalibrationViewModel vm &&
            vm.EditSpotColorsCommand.CanExecute(null))
        {
            vm.EditSpotColorsCommand.Execute(null);
        }

        if (sender is CheckBox cb)
            cb.IsChecked = false;
    }

    private void AnnotationChoiceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // When the selection is cleared while items remain, the first item is reselected, so the
        // combo never shows blank while it has choices.
        if (sender is ComboBox cb && cb.SelectedItem is null && cb.ItemCount > 0)
            cb.SelectedIndex = 0;
    }

    private void ZoomOutButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is RaftCalibrationViewModel vm)
            StartZoomRepeat(sender as Control, e, vm.ZoomOutCommand);
    }

    private void ZoomInButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is RaftCalibrationViewModel vm)
            StartZoomRepeat(sender as Control, e, vm.ZoomInCommand);
    }

    /// <summary>
    /// Modifiers are recorded at press time because Click's RoutedEventArgs carries no key state.
    /// BrightnessStep_Click reads them back.
    /// </summary>
    private void BrightnessStep_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _brightnessStepModifiers = e.KeyModifiers;
    }

    private void BrightnessStep_Click(object? sender, RoutedEventArgs e)
    {
        // The Tag names the level and direction. For example, "black-down" maps to (false, -1) and
        // steps the black point down. An unknown tag maps to sign 0 and is ignored.
        if (sender is not Control { DataContext: WavelengthRow row, Tag: string direction } ||
            DataContext is not RaftCalibrationViewModel vm)
            return;

        var (white, sign) = direction switch
        {
            "white-up" => (true, 1),
            "white-down" => (true, -1),
            "black-up" => (false, 1),
            "black-down" => (false, -1),
            _ => (false, 0),
        };
        if (sign == 0)
            return;
        vm.StepDisplayLevel(row, white, sign, ToDisplayLevelStepModifier(_brightnessStepModifiers));
        e.Handled = true;
    }

    private void BrightnessValue_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: WavelengthRow row })
            return;
        // The row enters transient edit mode first. Focusing is posted at Input priority so the
        // search for the editor runs after this change has been processed by the UI.
        row.BeginTransientBrightnessEdit();
        Dispatcher.UIThread.Post(() => FocusBrightnessEditor(row), DispatcherPriority.Input);
        e.Handled = true;
    }

    private void RaftCalibrationWindow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        CommitTransientBrightnessEditorsOutside(e.Source);
    }

    /// <summary>
    /// Finds the visible brightness editors whose rows are in transient edit. If the press landed
    /// on one of them or inside it, nothing commits, so clicking within the editor keeps it open.
    /// Otherwise each editor is committed. A failed editor is reported and stays open; a successful
    /// one ends its transient state.
    /// </summary>
    private void CommitTransientBrightnessEditorsOutside(object? source)
    {
        var editors = this.GetVisualDescendants()
            .OfType<TextBox>()
            .Where(tb => tb.DataContext is WavelengthRow row
                && row.RawBrightnessIsTransient
                && tb.IsVisible
                && string.Equals(tb.Tag as string, "BrightnessEdit", StringComparison.Ordinal))
            .ToArray();
        if (editors.Length == 0)
            return;

        if (source is Visual sourceVisual
            && editors.Any(editor => ReferenceEquals(editor, sourceVisual)
                || sourceVisual.GetVisualAncestors().Contains(editor)))
        {
            return;
        }

        foreach (var editor in editors)
        {
            if (editor.DataContext is not WavelengthRow row)
                continue;
            StopDeferredNumericEditTimer(editor);
            if (!CommitDeferredTextBox(editor, out var validationMessage))
            {
                ReportDeferredEditValidation(editor, validationMessage);
                continue;
            }
            row.EndTransientBrightnessEdit();
        }
    }

    /// <summary>
    /// Escape cancels the pending delayed commit so the timer cannot apply the typed text. It then
    /// calls BeginBrightnessEdit followed by EndTransientBrightnessEdit on the row and consumes the
    /// key.
    /// </summary>
    private void BrightnessTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not WavelengthRow row)
            return;
        if (e.Key == Key.Escape)
        {
            StopDeferredNumericEditTimer(tb);
            row.BeginBrightnessEdit();
            row.EndTransientBrightnessEdit();
            e.Handled = true;
        }
    }

    private void FocusBrightnessEditor(WavelengthRow row)
    {
        // The editor is matched by its row and the BrightnessEdit tag. If no visible editor is
        // found, nothing is focused.
        var editor = this.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(tb => ReferenceEquals(tb.DataContext, row)
                && tb.IsVisible
                && string.Equals(tb.Tag as string, "BrightnessEdit", StringComparison.Ordinal));
        editor?.Focus();
        editor?.SelectAll();
    }

    /// <summary>
    /// Control is checked first, so Ctrl+Shift gives Coarse. Shift alone gives Fine, and any other
    /// combination gives Normal.
    /// </summary>
    private static DisplayLevelStepModifier ToDisplayLevelStepModifier(KeyModifiers modifiers)
    {
        if (modifiers.HasFlag(KeyModifiers.Control))
            return DisplayLevelStepModifier.Coarse;
        if (modifiers.HasFlag(KeyModifiers.Shift))
            return DisplayLevelStepModifier.Fine;
        return DisplayLevelStepModifier.Normal;
    }
}
