/*
 * Routes the calibration window's pointer, keyboard, button and lifecycle events to the
 * RaftCalibrationViewModel found in DataContext or held as the attached view model. The zoom
 * buttons repeat while held: a press runs the command once, captures the pointer and starts the
 * shared timer, which waits an initial delay and then repeats at a shorter interval until the
 * button is released or left, or the command can't run. Key handling records modifier state for
 * brightness steps, then dispatches Escape, Ctrl+C, zoom and annotation keys. Closing stops both
 * kinds of timers and detaches the view model from the registry and its events.
 */
using System;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using FIVE.RaftCal.Services;
using FiveAvalonia.Services.LiveMcp;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia;

public partial class RaftCalibrationWindow : Window
{
    /// <summary>
    /// Runs the command once at once, so a short click zooms a single step; capturing the pointer
    /// sends the later release to this control.
    /// </summary>
    private void StartZoomRepeat(Control control, PointerPressedEventArgs e, ICommand command)
    {
        if (!command.CanExecute(null))
        {
            return;
        }

        command.Execute(null);
        _zoomRepeatCommand = command;
        _zoomRepeatFirstTick = true;
        // The first wait uses the longer delay; the first tick switches it to the repeat interval.
        _zoomRepeatTimer.Interval = TimeSpan.FromMilliseconds(ZoomRepeatDelayMs);
        _zoomRepeatTimer.Start();
        e.Pointer.Capture(control);
        e.Handled = true;
    }

    private void ZoomRepeatTimer_Tick(object? sender, EventArgs e)
    {
        // A held button gives one step on press, one after ZoomRepeatDelayMs, then one every
        // ZoomRepeatIntervalMs.
        if (_zoomRepeatFirstTick)
        {
            _zoomRepeatFirstTick = false;
            _zoomRepeatTimer.Interval = TimeSpan.FromMilliseconds(ZoomRepeatIntervalMs);
        }

        var command = _zoomRepeatCommand;
        // Ends the repeat once StopZoomRepeat has cleared the command or the command reports it
        // can't run.
        if (command is null || !command.CanExecute(null))
        {
            StopZoomRepeat();
            return;
        }

        command.Execute(null);
    }

    private void ZoomRepeatButton_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        StopZoomRepeat();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the button ends the repeat even while it is still pressed.
    /// </summary>
    private void ZoomRepeatButton_PointerExited(object? sender, PointerEventArgs e)
    {
        StopZoomRepeat();
        e.Pointer.Capture(null);
    }

    private void StopZoomRepeat()
    {
        _zoomRepeatTimer.Stop();
        _zoomRepeatCommand = null;
        _zoomRepeatFirstTick = false;
    }

    private async void RaftCalibrationWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers are stored before the DataContext check, so they stay current even without a
        // view model.
        _brightnessStepModifiers = e.KeyModifiers;
        if (DataContext is not RaftCalibrationViewModel viewModel)
        {
            return;
        }

        // Escape is tried in order: cancel an annotation shape, leave view-model fullscreen, then
        // leave window fullscreen; the first that applies consumes the key.
        if (e.Key == Key.Escape && viewModel.CancelAnnotationShape())
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && viewModel.IsFullscreen)
        {
            viewModel.ExitFullscreen();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && WindowState == WindowState.FullScreen)
        {
            ApplyWindowedLayout();
            e.Handled = true;
            return;
        }

        // Checked before the TextBox test, so Ctrl+C copies the hovered image even while a text
        // box has focus; Handled is set before the await.
        if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            await viewModel.CopyHoveredImageToClipboardAsync(TopLevel.GetTopLevel(this)?.Clipboard);
            return;
        }

        // The remaining keys are plain characters or plus and minus, left to a TextBox for typing.
        if (e.Source is TextBox)
        {
            return;
        }

        // Covers both the keypad and main-row plus keys; the key counts as handled even when
        // zooming can't run.
        if (e.Key == Key.Add || e.Key == Key.OemPlus)
        {
            if (viewModel.ZoomInCommand.CanExecute(null))
            {
                viewModel.ZoomInCommand.Execute(null);
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
        {
            if (viewModel.ZoomOutCommand.CanExecute(null))
            {
                viewModel.ZoomOutCommand.Execute(null);
            }

            e.Handled = true;
            return;
        }

        // X calls AnnotateHoveredField with true, Z with false.
        if (e.Key == Key.X)
        {
            viewModel.AnnotateHoveredField(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Z)
        {
            viewModel.AnnotateHoveredField(false);
            e.Handled = true;
        }
    }

    private async void CopyLocked_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RaftCalibrationViewModel viewModel)
        {
            await viewModel.CopyLockedZoomToClipboardAsync(TopLevel.GetTopLevel(this)?.Clipboard);
        }
    }

    private async void CopyLockedFov_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RaftCalibrationViewModel viewModel)
        {
            await viewModel.CopyLockedFovToClipboardAsync(TopLevel.GetTopLevel(this)?.Clipboard);
        }
    }

    private async void ViewPictureBoxHistogram_Click(object? sender, RoutedEventArgs e)
    {
        // No dialog opens without a view model, when the build fails, or when it yields no
        // snapshot.
        if (DataContext is not RaftCalibrationViewModel viewModel
            || !viewModel.TryBuildLockedPictureBoxHistogram(out HistogramSnapshot? snapshot)
            || snapshot is null)
        {
            return;
        }

        await new HistogramWindow(snapshot).ShowDialog(this);
    }

    private async void ViewFovHistogram_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RaftCalibrationViewModel viewModel)
        {
            return;
        }

        var snapshot = await viewModel.BuildLockedFovHistogramAsync();
        if (snapshot is null)
        {
            return;
        }

        await new HistogramWindow(snapshot).ShowDialog(this);
    }

    private void RaftCalibrationWindow_KeyUp(object? sender, KeyEventArgs e)
    {
        // Refreshes the stored modifiers so releasing a modifier key is seen by the brightness
        // step.
        _brightnessStepModifiers = e.KeyModifiers;
    }

    private void RaftCalibrationWindow_Opened(object? sender, EventArgs e)
    {
        WireViewModelSizeLimits();
    }

    private void RaftCalibrationWindow_Activated(object? sender, EventArgs e)
    {
        if (_attachedViewModel is { } viewModel)
        {
            LiveMcpAppRegistry.MarkActive(viewModel);
        }
    }

    private void RaftCalibrationWindow_Closed(object? sender, EventArgs e)
    {
        // The timers stop first so none ticks after close; the view model is then unregistered,
        // unsubscribed and told to release its folder.
        StopZoomRepeat();
        StopDeferredNumericEditTimers();
        if (_attachedViewModel is { } viewModel)
        {
            LiveMcpAppRegistry.UnregisterCalibration(viewModel);
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.OpenAnnotationCheckRequested -= OpenAnnotationCheck;
            viewModel.ReleaseFolder();
        }
    }
}
