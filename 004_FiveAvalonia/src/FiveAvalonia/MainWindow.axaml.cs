/*
 * Code-behind for the main window. It binds to a MainWindowViewModel, turns that view model's
 * open-window and copy requests into child windows and clipboard writes, and reshapes the plates
 * list box selection around pointer gestures. A press records what the gesture should do. A
 * release or double-tap then collapses the selection to one row inside RewritePlateSelection, and
 * SelectionChanged forwards it to the view model. The fields below carry state between those
 * handlers, so a press must come before the release or double-tap that reads it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Reflection;
using System.Threading.Tasks;
using FiveAvalonia.ViewModels;
using FiveAvalonia.ViewModels.MetadataEditor;
using FiveAvalonia.Mvvm;

namespace FiveAvalonia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// View model whose request events are currently subscribed; AttachViewModel swaps it and
        /// keeps at most one set of subscriptions.
        /// </summary>
        private MainWindowViewModel? _attachedViewModel;
        /// <summary>
        /// Row under the last plain left press; PointerReleased consumes it, and it stays null
        /// after modifier, right or non-left presses.
        /// </summary>
        private PlateRow? _pendingPlainPlateSelection;
        /// <summary>
        /// Recomputed on every press so DoubleTapped can ignore double-clicks made while holding
        /// Ctrl, Meta or Shift.
        /// </summary>
        private bool _lastPlatePressHadModifier;
        /// <summary>
        /// True only while a RewritePlateSelection action runs, so SelectionChanged then passes
        /// removals through.
        /// </summary>
        private bool _plateSelectionMutationInProgress;
        /// <summary>
        /// Set by a modifier press and cleared by a background-priority post queued after the next
        /// SelectionChanged.
        /// </summary>
        private bool _honorNextPlateSelectionRemoval;

        public MainWindow()
        {
            InitializeComponent();

            if (this.FindControl<TextBlock>("VersionText") is { } versionText)
            {
                // Falls back to "v?" when the assembly carries no version.
                versionText.Text = "v" + (typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "?");
            }

            // A default view model is made only when nothing assigned one before this point.
            if (DataContext is null)
                DataContext = new MainWindowViewModel();

            // Attach now and on every later DataContext change; a non-MainWindowViewModel context
            // detaches the old one.
            AttachViewModel(DataContext as MainWindowViewModel);
            DataContextChanged += (_, _) => AttachViewModel(DataContext as MainWindowViewModel);
            Loaded += FormMain_Load;
            // Opened drives the initial load; the Loaded handler does nothing.
            Opened += FormMain_Shown;

            if (this.FindControl<TextBox>("OutputBox") is { } outputBox)
            {
                // Runs on every Text change, including each appended line, moving the caret to the
                // end.
                outputBox.PropertyChanged += (_, args) =>
                {
                    if (args.Property == TextBox.TextProperty)
                    {
                        // Keep the output view pinned to the newest lines.
                        outputBox.CaretIndex = outputBox.Text?.Length ?? 0;
                    }
                };
            }
        }

        private void AttachViewModel(MainWindowViewModel? viewModel)
        {
            // Re-attaching the same instance would otherwise subscribe each handler twice and open
            // every window twice.
            if (ReferenceEquals(_attachedViewModel, viewModel)) return;

            // Unsubscribe the old view model first so a replaced one can no longer open windows
            // from here.
            if (_attachedViewModel is not null)
            {
                _attachedViewModel.OpenRaftCalibrationRequested -= OpenRaftCalibration;
                _attachedViewModel.OpenMetadataEditorRequested -= OpenMetadataEditor;
                _attachedViewModel.OpenPlateMapPasteRequested -= OpenPlateMapPaste;
                _attachedViewModel.OpenAnnotationCheckRequested -= OpenAnnotationCheck;
                _attachedViewModel.OpenFiveLayoutsRequested -= OpenFiveLayouts;
                _attachedViewModel.OpenExperimentCatalogRequested -= OpenExperimentCatalog;
                _attachedViewModel.CopyTextRequested -= CopyTextToClipboardAsync;
            }

            _attachedViewModel = viewModel;

            if (_attachedViewModel is not null)
            {
                _attachedViewModel.OpenRaftCalibrationRequested += OpenRaftCalibration;
                _attachedViewModel.OpenMetadataEditorRequested += OpenMetadataEditor;
                _attachedViewModel.OpenPlateMapPasteRequested += OpenPlateMapPaste;
                _attachedViewModel.OpenAnnotationCheckRequested += OpenAnnotationCheck;
                _attachedViewModel.OpenFiveLayoutsRequested += OpenFiveLayouts;
                _attachedViewModel.OpenExperimentCatalogRequested += OpenExperimentCatalog;
                _attachedViewModel.CopyTextRequested += CopyTextToClipboardAsync;
            }
        }

        private async Task<bool> CopyTextToClipboardAsync(string text)
        {
            // Returns false without a top level or clipboard so the caller can tell the copy did
            // not happen.
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
                return false;

            await clipboard.SetTextAsync(text);
            return true;
        }

        private void SourceFolderCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Recent-folder picks are normalized on the VM.
            if (sender is not ComboBox combo || _attachedViewModel is null)
                return;

            // Takes the first non-blank string among the added items; blank or non-string entries
            // are skipped.
            string? raw = null;
            foreach (var item in e.AddedItems)
            {
                if (item is string s && !string.IsNullOrWhiteSpace(s))
                {
                    raw = s;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(raw))
                return;

            // A blank result from the view model means the pick was not taken, so the combo is
            // left as it is.
            var normalized = _attachedViewModel.SelectRecentSourceFolderFromDropdown(raw);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            // Combo mode: clear list highlight and pin the editable text after the VM normalizes.
            combo.SelectedItem = null;
            combo.Text = normalized;
            // The same values are applied again at Background priority so they also hold after any
            // selection work the combo does later in this change.
            Dispatcher.UIThread.Post(() =>
            {
                combo.SelectedItem = null;
                combo.Text = normalized;
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void RemoveRecentSourceFolder_Click(object? sender, RoutedEventArgs e)
        {
            // The button's Tag carries the folder path; marking the click handled stops it
            // bubbling further.
            if (sender is not Button { Tag: string path } || _attachedViewModel is null)
                return;

            _attachedViewModel.RemoveRecentSourceFolder(path);
            e.Handled = true;
        }

        private void PlatesListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Removals count only for programmatic rewrites, modifier clicks, or when items were added.
            var honorList = _plateSelectionMutationInProgress
                            || _honorNextPlateSelectionRemoval
                            || e.AddedItems.Count > 0;

            // Plain deselections with nothing added pass null instead of the removed items.
            _attachedViewModel?.OnListBoxPlateSelectionChanged(
                e.AddedItems,
                honorList ? e.RemovedItems : null);

            if (_honorNextPlateSelectionRemoval)
            {
                // Cleared later rather than now so further SelectionChanged events from the same
                // modifier click still pass their removals.
                Dispatcher.UIThread.Post(() => _honorNextPlateSelectionRemoval = false,
                    Avalonia.Threading.DispatcherPriority.Background);
            }
        }

        private void PlatesListBox_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Reset on every press so a stale row or modifier state never carries into this
            // gesture.
            _pendingPlainPlateSelection = null;
            _lastPlatePressHadModifier = HasPlateSelectionModifier(e.KeyModifiers);

            if (sender is not ListBox listBox || e.Source is not Visual visual)
                return;

            var point = e.GetCurrentPoint(listBox);
            // The source is often a child inside the item template, so walk up to the containing
            // ListBoxItem.
            var item = visual as ListBoxItem
                       ?? visual.FindAncestorOfType<ListBoxItem>();

            // Modifier clicks: let the list box handle selection and honor its next removal.
            if (item?.DataContext is PlateRow
                && HasPlateSelectionModifier(e.KeyModifiers)
                && (point.Properties.IsLeftButtonPressed || point.Properties.IsRightButtonPressed))
            {
                // Returning leaves _pendingPlainPlateSelection null, so the release makes no
                // rewrite.
                _honorNextPlateSelectionRemoval = true;
                return;
            }

            // Right-click on an unselected row selects only that row.
            if (point.Properties.IsRightButtonPressed
                && item?.DataContext is PlateRow rightClickedRow
                && !rightClickedRow.IsSelected)
            {
                // Rewritten inside the flag so the deselection of the previous rows reaches the
                // view model.
                RewritePlateSelection(() =>
                {
                    var ids = listBox.SelectedItems;
                    if (ids is not null)
                    {
                        ids.Clear();
                        ids.Add(rightClickedRow);
                    }
                    else
                    {
                        listBox.SelectedItem = rightClickedRow;
                    }
                });
                return;
            }

            // Middle and other buttons stop here with nothing pending.
            if (!point.Properties.IsLeftButtonPressed)
                return;

            // Null when the press hit empty space, which makes the release a no-op.
            _pendingPlainPlateSelection = item?.DataContext as PlateRow;
        }
        private void PlatesListBox_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Read and cleared together so each press produces at most one rewrite.
            var target = _pendingPlainPlateSelection;
            _pendingPlainPlateSelection = null;
            if (target is null || sender is not ListBox listBox)
                return;

            // Collapses any multi-selection to the pressed row. For example, a plain click on row
            // B while A and B are selected leaves only B.
            RewritePlateSelection(() =>
            {
                // Falls back to SelectedItem when the list box exposes no SelectedItems
                // collection.
                var ids = listBox.SelectedItems;
                if (ids is not null)
                {
                    ids.Clear();
                    ids.Add(target);
                }
                else
                {
                    listBox.SelectedItem = target;
                }
            });
        }

        private void PlatesListBox_DoubleTapped(object? sender, TappedEventArgs e)
        {
            // Modifier double-clicks only adjust the selection and never start calibration.
            if (_lastPlatePressHadModifier)
                return;

            if (sender is not ListBox listBox
                || e.Source is not Visual visual)
                return;

            var item = visual as ListBoxItem
                       ?? visual.FindAncestorOfType<ListBoxItem>();
            if (item?.DataContext is not PlateRow row)
                return;

            // The row is made the only selection before CalibrateCommand's CanExecute is checked
            // and the command runs.
            RewritePlateSelection(() =>
            {
                var ids = listBox.SelectedItems;
                if (ids is not null)
                {
                    ids.Clear();
                    ids.Add(row);
                }
                else
                {
                    listBox.SelectedItem = row;
                }
            });

            if (_attachedViewModel?.CalibrateCommand is { } command
                && command.CanExecute(null))
            {
                command.Execute(null);
            }

            // Handled even when the command could not run, so the double-tap stops here.
            e.Handled = true;
        }

        private static bool HasPlateSelectionModifier(KeyModifiers modifiers) =>
            modifiers.HasFlag(KeyModifiers.Control)
            || modifiers.HasFlag(KeyModifiers.Meta)
            || modifiers.HasFlag(KeyModifiers.Shift);

        private void RewritePlateSelection(Action action)
        {
            // The finally block clears the flag even if the action throws; otherwise later plain
            // deselections would keep passing removals.
            _plateSelectionMutationInProgress = true;
            try
            {
                action();
            }
            finally
            {
                _plateSelectionMutationInProgress = false;
            }
        }

        private void OpenRaftCalibration(RaftCalibrationViewModel viewModel)
        {
            var window = new RaftCalibrationWindow
            {
                DataContext = viewModel
            };

            // Non-modal and owned by this window.
            window.Show(this);
        }

        /// <summary>
        /// Modal. Plate metadata states are refreshed only when the dialog returns true; closing it
        /// without a result yields false.
        /// </summary>
        private async void OpenMetadataEditor(MetadataEditorViewModel viewModel)
        {
            var window = new MetadataEditorWindow
            {
                DataContext = viewModel
            };

            if (await window.ShowDialog<bool>(this))
            {
                _attachedViewModel?.RefreshPlateMetadataStates();
            }
        }

        private async void OpenPlateMapPaste(PlateMapPasteViewModel viewModel)
        {
            var window = new PlateMapPasteWindow
            {
                DataContext = viewModel
            };

            if (await window.ShowDialog<bool>(this))
            {
                _attachedViewModel?.RefreshPlateMetadataStates();
            }
        }

        /// <summary>
        /// Intentionally empty; loading starts in FormMain_Shown.
        /// </summary>
        private void FormMain_Load(object? sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Async void because it is an event handler; with no view model attached nothing is
        /// loaded.
        /// </summary>
        private async void FormMain_Shown(object? sender, EventArgs e)
        {
            if (_attachedViewModel is not null)
                await _attachedViewModel.LoadFormAsync();
        }

        private void OpenAnnotationCheck(AnnotationCheckViewModel viewModel)
        {
            var window = new AnnotationCheckWindow
            {
                DataContext = viewModel
            };

            window.Show(this);
        }

        private void OpenFiveLayouts(FiveLayoutsViewModel viewModel)
        {
            var window = new FiveLayoutsWindow
            {
                DataContext = viewModel
            };

            window.Show(this);
        }

        private void OpenExperimentCatalog(ExperimentCatalogViewModel viewModel)
        {
            var window = new ExperimentCatalogWindow
            {
                DataContext = viewModel
            };

            window.Show(this);
        }

        private void StandardWindow_Click(object? sender, RoutedEventArgs e)
        {
            // Leave maximized or full screen first so the fixed Width and Height take effect.
            WindowState = WindowState.Normal;
            Width = 1280;
            Height = 887;
        }

        private void MediumWindow_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Normal;
            Width = 1600;
            Height = 990;
        }

        private void FullScreenWindow_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.FullScreen;
        }

        private void AnalysisList_DoubleTapped(object? sender, TappedEventArgs e)
        {
            if (e.Source is not Visual visual)
                return;

            var item = visual as ListBoxItem ?? visual.FindAncestorOfType<ListBoxItem>();
            var context = item?.DataContext;

            // Only IncartaItem and SegItem rows can open a folder; any other context counts as not
            // opened.
            var opened = context switch
            {
                IncartaItem row => row.OpenInExplorer(),
                SegItem row => row.OpenInExplorer(),
                _ => false
            };

            // The status message appears only when a row was hit, so double-clicks on empty space
            // stay silent.
            if (!opened && _attachedViewModel is not null && context is not null)
            {
                _attachedViewModel.StatusMessage = "Folder not found on disk.";
            }

            e.Handled = true;
        }
    }
}
