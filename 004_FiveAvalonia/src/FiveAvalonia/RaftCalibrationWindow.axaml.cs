/*
 * Code-behind for a calibration window that drives a tile-preview view model. The constructor
 * wires the zoom buttons and the Loaded and Opened events; Opened applies screen size limits and
 * then awaits the view model's form load. AttachViewModel keeps a single view model subscribed and
 * registered in the live registry, and the closing, property-change and working-area code reads
 * that attached instance. Most other handlers read DataContext directly. Layout buttons switch
 * between windowed, fullscreen and minimized states and keep the view model's fullscreen flag in
 * step. Pointer presses on tile surfaces are passed to the view model, and any hint text it
 * returns is drawn in an overlay canvas.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FiveAvalonia.Services.LiveMcp;
using FiveAvalonia.ViewModels;
using FIVE.VelveRia.TimeRegions;
using System;
using System.Linq;
using System.ComponentModel;

namespace FiveAvalonia
{
    public partial class RaftCalibrationWindow : Window
    {
        /// <summary>
        /// The constructor sets the zoom repeat timer's interval from this value, so the timer's
        /// first tick comes 300 ms after it starts.
        /// </summary>
        private const int ZoomRepeatDelayMs = 300;
        private const int ZoomRepeatIntervalMs = 80;
        private const int DeferredNumericCommitDelayMs = 1250;

        /// <summary>
        /// The view model whose events and live-registry entry this window currently holds;
        /// AttachViewModel unhooks the previous one before taking a new one.
        /// </summary>
        private RaftCalibrationViewModel? _attachedViewModel;
        private readonly DispatcherTimer _zoomRepeatTimer;
        private System.Windows.Input.ICommand? _zoomRepeatCommand;
        private bool _zoomRepeatFirstTick;
        private KeyModifiers _brightnessStepModifiers;
        private bool _isClosing;
        private bool _applyingDeferredEdit;
        /// <summary>
        /// Set once the user agrees to discard unsaved time regions, so the second Close call from
        /// the closing handler goes through without a new prompt.
        /// </summary>
        private bool _timeRegionDiscardConfirmed;
        private readonly System.Collections.Generic.Dictionary<TextBox, System.Threading.CancellationTokenSource> _deferredEditDelays = new();
        /// <summary>
        /// The single AI connection window, or null when none is open; its Closed handler clears
        /// this field, so the next toggle creates a fresh window.
        /// </summary>
        private AiConnectionWindow? _aiConnectionWindow;

        /// <summary>
        /// Counts the text boxes that have an entry in the deferred-edit map; it is zero when none
        /// is pending.
        /// </summary>
        internal int PendingDeferredEditCount => _deferredEditDelays.Count;

        public RaftCalibrationWindow()
        {
            // InitializeComponent must run before WireZoomRepeatButtons, because that method reads
            // the named zoom buttons this call creates.
            InitializeComponent();
            _zoomRepeatTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ZoomRepeatDelayMs) };
            _zoomRepeatTimer.Tick += ZoomRepeatTimer_Tick;
            WireZoomRepeatButtons();
            // Loaded and Opened both apply the working-area limits; Opened also starts the view
            // model's form load.
            Loaded += FormRaftCal_Load;
            Opened += FormRaftCal_Shown;
        }

        private void ConnectAi_Click(object? sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so a null state counts as off, like false; closing the window
            // fires its Closed handler, which clears the field.
            if (!ConnectAiButton.IsChecked.GetValueOrDefault())
            {
                _aiConnectionWindow?.Close();
                return;
            }
            // With no matching view model the handler returns while the button stays checked and
            // no window opens.
            if (DataContext is not RaftCalibrationViewModel vm)
            {
                return;
            }
            if (_aiConnectionWindow is not null)
            {
                _aiConnectionWindow.Activate();
                return;
            }
            // The view model's BuildAiContext is passed as a delegate, not as a value computed
            // now.
            _aiConnectionWindow = new AiConnectionWindow(vm.BuildAiContext);
            // However the AI window closes, this clears the field and unchecks the button, so the
            // toggle follows the window's lifetime.
            _aiConnectionWindow.Closed += (_, _) =>
            {
                _aiConnectionWindow = null;
                ConnectAiButton.IsChecked = false;
            };
            _aiConnectionWindow.Show(this);
        }

        private async void TimeRegionLabels_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not RaftCalibrationViewModel vm || !vm.CanEditTimeRegionLabels)
            {
                return;
            }
            var editor = vm.CreateTimeRegionLabelsEditor();
            // While the dialog is open, each selection change in the editor highlights the
            // matching label through the view model.
            editor.SelectionChanged += vm.HighlightTimeRegionLabel;
            try
            {
                var window = new TimeRegionLabelsWindow { DataContext = editor };
                // The edits are applied only when the dialog returns true; closing it without a
                // result gives default false, and the editor's changes are dropped.
                if (await window.ShowDialog<bool>(this))
                {
                    vm.ApplyTimeRegionLabels(editor);
                }
            }
            finally
            {
                // Runs on confirm, cancel or exception: it removes the handler so the editor stops
                // driving the view model, and clears any highlight left behind.
                editor.SelectionChanged -= vm.HighlightTimeRegionLabel;
                vm.HighlightTimeRegionLabel(null);
            }
        }

        private async void RaftCalibrationWindow_Closing(object? sender, WindowClosingEventArgs e)
        {
            if (!_timeRegionDiscardConfirmed
                && _attachedViewModel is { HasUnsavedTimeRegions: true })
            {
                // Cancel must be set before the await, because the closing event reads it when the
                // handler first returns. Once the user confirms, the flag is set and Close is
                // called again; that call re-enters this handler and skips the prompt.
                e.Cancel = true;
                if (await _attachedViewModel.ConfirmDiscardTimeRegionsAsync())
                {
                    _timeRegionDiscardConfirmed = true;
                    Close();
                }
                return;
            }
            // Reached only when no prompt is needed or the discard was already confirmed.
            _isClosing = true;
        }

        private void WireZoomRepeatButtons()
        {
            // Button marks pointer presses as handled, so these handlers tunnel and ask for
            // handled events too; without that the window would never see the press or release.
            // Both buttons share the release and exit handlers.
            ZoomOutButton.AddHandler(PointerPressedEvent, ZoomOutButton_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            ZoomOutButton.AddHandler(PointerReleasedEvent, ZoomRepeatButton_PointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            ZoomOutButton.AddHandler(PointerExitedEvent, ZoomRepeatButton_PointerExited, RoutingStrategies.Tunnel, handledEventsToo: true);

            ZoomInButton.AddHandler(PointerPressedEvent, ZoomInButton_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            ZoomInButton.AddHandler(PointerReleasedEvent, ZoomRepeatButton_PointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            ZoomInButton.AddHandler(PointerExitedEvent, ZoomRepeatButton_PointerExited, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        private void WireViewModelSizeLimits()
        {
            // A DataContext of any other type becomes null here, which detaches the current view
            // model.
            AttachViewModel(DataContext as RaftCalibrationViewModel);
            ApplyWorkingAreaLimits();
        }

        private void FormRaftCal_Load(object? sender, RoutedEventArgs e)
        {
            ApplyWorkingAreaLimits();
        }

        private async void FormRaftCal_Shown(object? sender, System.EventArgs e)
        {
            // Limits are applied before the awaited load, so any size the view model sets during
            // loading is capped against the screen.
            ApplyWorkingAreaLimits();
            if (DataContext is RaftCalibrationViewModel vm)
            {
                await vm.LoadFormAsync();
            }
        }

        private void AttachViewModel(RaftCalibrationViewModel? viewModel)
        {
            // Attaching the same instance twice is a no-op, which prevents duplicate event
            // subscriptions and double registry entries.
            if (ReferenceEquals(_attachedViewModel, viewModel))
            {
                return;
            }

            if (_attachedViewModel is not null)
            {
                // The old view model is fully unhooked before the field changes; passing null
                // stops here and leaves nothing attached.
                LiveMcpAppRegistry.UnregisterCalibration(_attachedViewModel);
                _attachedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                _attachedViewModel.OpenAnnotationCheckRequested -= OpenAnnotationCheck;
            }
            _attachedViewModel = viewModel;
            if (_attachedViewModel is not null)
            {
                _attachedViewModel.PropertyChanged += ViewModel_PropertyChanged;
                _attachedViewModel.OpenAnnotationCheckRequested += OpenAnnotationCheck;
                LiveMcpAppRegistry.RegisterCalibration(_attachedViewModel, this);
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Catches state changes that do not come from the layout buttons, such as those made
            // by the OS, and mirrors the fullscreen state into the view model.
            if (change.Property == WindowStateProperty)
            {
                SyncWindowFullscreenFlag();
            }
        }

        private void OpenAnnotationCheck(AnnotationCheckViewModel viewModel)
        {
            var window = new AnnotationCheckWindow { DataContext = viewModel };
            // Bounds.Height is zero before layout, so the set Height is used instead. NaN or
            // infinite values leave the child at its own height. For a 900-high parent the child
            // gets floor(855.0) = 855, but never less than its MinHeight.
            var parentHeight = Bounds.Height > 0 ? Bounds.Height : Height;
            if (parentHeight > 0 && !double.IsNaN(parentHeight) && !double.IsInfinity(parentHeight))
            {
                window.Height = Math.Max(
                    window.MinHeight,
                    Math.Floor(parentHeight * 0.95));
            }
            // Shown without a dialog but owned by this window, so the calibration window stays
            // usable.
            window.Show(this);
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(RaftCalibrationViewModel.WindowHeight)
                or nameof(RaftCalibrationViewModel.WindowWidth))
            {
                ApplyWorkingAreaLimits();
            }
            if (e.PropertyName == nameof(RaftCalibrationViewModel.TimeRegionsMode)
                && sender is RaftCalibrationViewModel vm)
            {
                // Cross cursor in time-regions mode and hand cursor otherwise; leaving the mode
                // also removes any hint still on screen.
                ZoomPreviewSurface.Cursor = new Cursor(
                    vm.TimeRegionsMode ? StandardCursorType.Cross : StandardCursorType.Hand);
                if (!vm.TimeRegionsMode)
                {
                    HideTimeRegionHint();
                }
            }
        }

        // ---- Time-region hint tooltips ----
        // A custom tooltip presenter drawn in an overlay Canvas. The hint is
        // measured after each change and placed above the pointer, clamped to
        // the canvas bounds.
        private void ShowTimeRegionHint(Point positionInWindow, string? text)
        {
            // A null or empty hint hides the overlay, so callers can pass a lookup result straight
            // through.
            if (string.IsNullOrEmpty(text))
            {
                HideTimeRegionHint();
                return;
            }
            if (!string.Equals(TimeRegionHintText.Text, text, StringComparison.Ordinal))
            {
                TimeRegionHintText.Text = text;
            }
            TimeRegionHint.IsVisible = true;
            // Measuring with unbounded space gives the hint's natural size even on its first
            // display, before any layout pass has placed it.
            TimeRegionHint.Measure(Size.Infinity);
            var size = TimeRegionHint.DesiredSize;
            // Centres the hint on the pointer. With a pointer X of 100, hint width 80 and canvas
            // width 500, left is 60; a pointer X of 480 gives 440, which is clamped to 420. The
            // Max(0, …) keeps the upper bound at or above zero when the hint is wider than the
            // canvas, because Math.Clamp throws if min exceeds max.
            var left = Math.Clamp(
                positionInWindow.X - size.Width / 2,
                0,
                Math.Max(0, TimeRegionHintCanvas.Bounds.Width - size.Width));
            // Places the hint 14 units above the pointer and clamps it to the top edge; nothing
            // limits the bottom.
            var top = Math.Max(0, positionInWindow.Y - size.Height - 14);
            Canvas.SetLeft(TimeRegionHint, left);
            Canvas.SetTop(TimeRegionHint, top);
        }

        private void HideTimeRegionHint()
        {
            if (TimeRegionHint.IsVisible)
            {
                TimeRegionHint.IsVisible = false;
            }
        }

        internal string? PreviewTimeRegionTileHint(
            int tileIndex,
            double fractionX,
            double fractionY)
        {
            // Returns null for a missing view model, an index out of range, or a tile whose
            // surface is not in the visual tree.
            if (DataContext is not RaftCalibrationViewModel vm
                || tileIndex < 0
                || tileIndex >= vm.Tiles.Count)
            {
                return null;
            }
            var item = vm.Tiles[tileIndex];
            Control? surface = null;
            // Finds the rendered control for the tile by the tileSurface class together with
            // reference equality on its DataContext.
            foreach (var control in this.GetVisualDescendants().OfType<Control>())
            {
                if (control.Classes.Contains("tileSurface")
                    && ReferenceEquals(control.DataContext, item))
                {
                    surface = control;
                    break;
                }
            }
            if (surface is null)
            {
                return null;
            }
            // Turns fractions into surface pixels: 0.5 and 0.25 on a 400×200 surface give (200,
            // 50).
            var x = fractionX * surface.Bounds.Width;
            var y = fractionY * surface.Bounds.Height;
            var text = vm.TimeRegionTileHint(
                item, x, y, surface.Bounds.Width, surface.Bounds.Height);
            // The point is translated into hint-canvas coordinates, not window coordinates. If the
            // translation fails, no hint is drawn but the text is still returned.
            var windowPoint = surface.TranslatePoint(
                new Point(x, y), TimeRegionHintCanvas);
            if (windowPoint.HasValue)
            {
                ShowTimeRegionHint(windowPoint.Value, text);
            }
            return text;
        }

        private void SyncWindowFullscreenFlag()
        {
            if (DataContext is RaftCalibrationViewModel vm)
            {
                vm.IsWindowFullscreen = WindowState == WindowState.FullScreen;
            }
        }

        private void ApplyWorkingAreaLimits()
        {
            // Falls back to the primary screen; with no screen at all, the limits stay unchanged.
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen is null)
            {
                return;
            }

            // Screen rectangles are in physical pixels, so they are divided by the scaling to get
            // device-independent units. A zero or negative scaling is treated as 1. For example, a
            // 3840×2160 working area at scale 2 becomes 1920×1080.
            var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
            var workAreaWidth = screen.WorkingArea.Width / scale;
            var workAreaHeight = screen.WorkingArea.Height / scale;

            if (WindowState == WindowState.FullScreen)
            {
                // Fullscreen caps use the whole screen, not the working area, and do not shrink
                // the current Width or Height.
                MaxWidth = Math.Max(MinWidth, screen.Bounds.Width / scale);
                MaxHeight = Math.Max(MinHeight, screen.Bounds.Height / scale);
                return;
            }

            // Each maximum is kept at or above its minimum so the two never conflict. Height
            // leaves 8 units of the working area free; 1080 becomes a MaxHeight of 1072.
            MaxWidth = Math.Max(MinWidth, workAreaWidth);
            MaxHeight = Math.Max(MinHeight, workAreaHeight - 8);

            // Shrinks a window that is already larger than the new caps.
            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }
            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }
        }

        private void WindowedLayout_Click(object? sender, RoutedEventArgs e)
        {
            ApplyWindowedLayout();
        }

        private void FullScreenLayout_Click(object? sender, RoutedEventArgs e)
        {
            ApplyFullScreenLayout();
        }

        private void ApplyWindowedLayout()
        {
            Topmost = false;
            // Fullscreen is left before the limits are applied, because ApplyWorkingAreaLimits
            // chooses its branch by WindowState; run while still fullscreen, it would keep the
            // full-screen caps.
            if (WindowState == WindowState.FullScreen)
            {
                WindowState = WindowState.Normal;
            }
            if (DataContext is RaftCalibrationViewModel vm)
            {
                vm.IsWindowFullscreen = false;
                vm.ApplyWindowedViewPreset();
            }
            ApplyWorkingAreaLimits();
            Activate();
        }

        private void ApplyFullScreenLayout()
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            double? screenWidth = null;
            double? screenHeight = null;
            if (screen is not null)
            {
                var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
                screenWidth = screen.Bounds.Width / scale;
                screenHeight = screen.Bounds.Height / scale;
                // The caps are raised to the full screen bounds before entering fullscreen, so
                // working-area limits set earlier cannot hold the window below screen size.
                MaxWidth = Math.Max(MinWidth, screenWidth.Value);
                MaxHeight = Math.Max(MinHeight, screenHeight.Value);
            }

            Topmost = false;
            WindowState = WindowState.FullScreen;
            if (DataContext is RaftCalibrationViewModel vm)
            {
                vm.IsWindowFullscreen = true;
                // The screen size is passed on only when a screen was found; otherwise the
                // preset's parameterless overload is used.
                if (screenWidth.HasValue && screenHeight.HasValue)
                {
                    vm.ApplyFullScreenViewPreset(screenWidth.Value, screenHeight.Value);
                }
                else
                {
                    vm.ApplyFullScreenViewPreset();
                }
            }
            Activate();
        }

        private void MinimizeWindow_Click(object? sender, RoutedEventArgs e)
        {
            Topmost = false;
            if (DataContext is RaftCalibrationViewModel vm)
            {
                vm.IsWindowFullscreen = false;
            }
            // This WindowState change also triggers SyncWindowFullscreenFlag, which writes the
            // same false value.
            WindowState = WindowState.Minimized;
        }

        private async void CopyFolderPath_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not RaftCalibrationViewModel viewModel)
            {
                return;
            }

            var path = viewModel.FolderPath;
            // An empty or whitespace-only path is reported in the status text, not copied.
            if (string.IsNullOrWhiteSpace(path))
            {
                viewModel.Status = "No plate folder path to copy.";
                return;
            }

            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is null)
                {
                    viewModel.Status = "Clipboard is not available.";
                    return;
                }

                await clipboard.SetTextAsync(path);
                viewModel.Status = "Copied plate folder path.";
            }
            catch (Exception ex)
            {
                // Any clipboard failure ends up in the status line instead of propagating out of
                // this async void handler.
                viewModel.Status = "Could not copy plate folder path: " + ex.Message;
            }
        }

        private void FullSizeToggle_Click(object? sender, RoutedEventArgs e)
        {
            // The button's DataContext is the tile it belongs to; clicks outside a tile template
            // are ignored.
            if (sender is not Control { DataContext: RaftTilePreview item }
                || DataContext is not RaftCalibrationViewModel vm)
            {
                return;
            }

            vm.ToggleTileFullscreen(item);
            // Marking the click handled stops it from bubbling to ancestor handlers.
            e.Handled = true;
        }

        private void RotateTile_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { DataContext: RaftTilePreview item }
                || DataContext is not RaftCalibrationViewModel vm)
            {
                return;
            }

            vm.RotateTileField(item);
            e.Handled = true;
        }

        private void TileSurface_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Control { DataContext: RaftTilePreview item } control
                || DataContext is not RaftCalibrationViewModel vm)
            {
                return;
            }

            var point = e.GetPosition(control);
            var pointer = e.GetCurrentPoint(control);
            // Ctrl+press takes precedence over every other action: it only toggles the tile's
            // fullscreen state and shows no hint.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                vm.ToggleTileFullscreen(item);
                e.Handled = true;
                return;
            }
            var pointerUpdate = pointer.Properties.PointerUpdateKind;
            // Right-button presses and either extra mouse button all count as the right button for
            // the view model.
            var rightButton = pointer.Properties.IsRightButtonPressed
                || pointerUpdate == PointerUpdateKind.RightButtonPressed
                || pointerUpdate == PointerUpdateKind.XButton1Pressed
                || pointerUpdate == PointerUpdateKind.XButton2Pressed;
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var width = control.Bounds.Width;
            var height = control.Bounds.Height;

            // The pointer is captured only when the view model accepts the press, so later move
            // and release events from that gesture reach this surface.
            if (vm.HandleTilePointer(item, point.X, point.Y, width, height, rightButton, shift))
            {
                e.Pointer.Capture(control);
            }
            var windowPoint = e.GetPosition(TimeRegionHintCanvas);
            // A time-region hint wins; the annotation hint is the fallback, and when both are null
            // the overlay is hidden.
            var hint = vm.TimeRegionTileHint(item, point.X, point.Y, width, height)
                       ?? vm.AnnotationTileHint(item, point.X, point.Y, width, height);
            ShowTimeRegionHint(windowPoint, hint);
            e.Handled = true;
        }
    }
}
