/*
 * Opens the program's windows headlessly and checks that each command or menu item shows the
 * expected owned window with the expected view model type. Each test builds temporary plates and
 * dispatches onto the shared Avalonia session. There it creates and shows a MainWindow, replaces
 * its plate list and triggers commands. Commands and loading finish asynchronously, so Until polls
 * a condition and Opened waits for a new owned window; both rely on owned windows being listed in
 * opening order. Each main window is closed in finally so later tests start with no leftover
 * windows.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FiveAvalonia;
using FiveAvalonia.ViewModels;
using Xunit;

namespace FIVE.Tests.App;

public class WindowOpeningTests
{
    // Commands and window loading are async void: let the dispatcher run until the condition holds.
    private static async Task Until(Func<bool> done)
    {
        // Polls at most 400 times at 25 ms, about ten seconds, and returns without failing on
        // timeout, so the caller's next assertion is what reports the failure.
        for (int i = 0; i < 400 && !done(); i++)
            await Task.Delay(25);
    }

    /// <summary>
    /// Waits for the owner's window count to pass before, then requires exactly one window beyond
    /// the first before ones, of type T. For example, with before 2 and three owned windows, the
    /// third is returned.
    /// </summary>
    private static async Task<T> Opened<T>(MainWindow main, int before) where T : Window
    {
        await Until(() => main.OwnedWindows.Count > before);
        return Assert.IsType<T>(Assert.Single(main.OwnedWindows.Skip(before)));
    }

    [Fact]
    public async Task Calibrate_command_opens_raft_calibration_on_the_selected_plate()
    {
        using var plate = new TestPlate();
        await Session.Dispatch(async () =>
        {
            var main = new MainWindow();
            var vm = (MainWindowViewModel)main.DataContext!;
            main.Show();
            try
            {
                var folder = plate.Open();
                vm.Plates.Clear();
                // The plate list is replaced with a single selected row, so the calibrate command
                // has exactly this plate to act on.
                vm.Plates.Add(new PlateRow(folder) { IsSelected = true });
                vm.CalibrateCommand.Execute(null);

                var window = await Opened<RaftCalibrationWindow>(main, 0);
                var raft = Assert.IsType<RaftCalibrationViewModel>(window.DataContext);
                Assert.True(window.IsVisible);
                Assert.Same(folder, raft.Folder);
                Assert.Contains("PLATE1", raft.PlateId);
                // Wells load after the window opens, so the count is awaited first, and the status
                // text is the assertion message to show why loading failed.
                await Until(() => raft.Wells.Count > 0);
                Assert.True(raft.Wells.Count == 1, raft.Status);
                window.Close();
            }
            finally { main.Close(); }
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Main_window_commands_open_their_windows_with_view_models()
    {
        using var source = new TestPlate();
        using var target = new TestPlate();
        new FIVE.VelveRia.ScanLayout { PlateId = "PLATE1", Wells = { ["B3"] = new() { ["Group"] = "A" } } }.Save(source.Dir);
        await Session.Dispatch(async () =>
        {
            var main = new MainWindow();
            var vm = (MainWindowViewModel)main.DataContext!;
            main.Show();
            try
            {
                var first = new PlateRow(source.Open()) { IsSelected = true };
                var second = new PlateRow(target.Open());
                vm.Plates.Clear();
                vm.Plates.Add(first);
                vm.Plates.Add(second);
                // n counts the windows already owned by main. Each Open call passes it to Opened
                // and then increments it, so every opened window has to stay open while the next
                // command runs.
                int n = 0;
                async Task<Window> Open<TWindow, TViewModel>(System.Windows.Input.ICommand command) where TWindow : Window
                {
                    // Executing before CanExecute turns true could open nothing, so waiting first
                    // keeps the owned-window count in step with n.
                    await Until(() => command.CanExecute(null));
                    command.Execute(null);
                    var window = await Opened<TWindow>(main, n++);
                    Assert.IsType<TViewModel>(window.DataContext);
                    Assert.True(window.IsVisible);
                    return window;
                }

                await Open<MetadataEditorWindow, FiveAvalonia.ViewModels.MetadataEditor.MetadataEditorViewModel>(vm.EditMetadataCommand);
                await Open<AnnotationCheckWindow, AnnotationCheckViewModel>(vm.CheckAnnotationsCommand);
                await Open<FiveLayoutsWindow, FiveLayoutsViewModel>(vm.FiveLayoutsCommand);
                await Open<ExperimentCatalogWindow, ExperimentCatalogViewModel>(vm.RunCatalogCommand);
                // Copying opens no window, so n is unchanged. The selection then moves to the
                // second plate, so the paste command runs with a different plate selected than the
                // one copied from.
                vm.CopyPlateMapCommand.Execute(null);
                first.IsSelected = false;
                second.IsSelected = true;
                await Open<PlateMapPasteWindow, FiveAvalonia.ViewModels.MetadataEditor.PlateMapPasteViewModel>(vm.PastePlateMapCommand);
            }
            finally { main.Close(); }
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Raft_calibration_window_opens_its_ai_connection_and_fov_histogram_windows()
    {
        using var plate = new TestPlate();
        await Session.Dispatch(async () =>
        {
            var main = new MainWindow();
            var vm = (MainWindowViewModel)main.DataContext!;
            main.Show();
            try
            {
                vm.Plates.Clear();
                vm.Plates.Add(new PlateRow(plate.Open()) { IsSelected = true });
                vm.CalibrateCommand.Execute(null);
                var window = await Opened<RaftCalibrationWindow>(main, 0);
                var raft = (RaftCalibrationViewModel)window.DataContext!;
                // Tiles load asynchronously, and the status text is shown if none arrive.
                await Until(() => raft.Tiles.Count > 0);
                Assert.True(raft.Tiles.Count > 0, raft.Status);

                var ai = window.FindControl<ToggleButton>("ConnectAiButton")!;
                // IsChecked is set by hand because raising ClickEvent directly only runs its
                // handlers and does not toggle the button the way a real click does.
                ai.IsChecked = true;
                ai.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The AI connection window is owned by the calibration window, not by main, so
                // from here on counts are taken on window.OwnedWindows.
                await Until(() => window.OwnedWindows.Count > 0);
                Assert.IsType<AiConnectionWindow>(Assert.Single(window.OwnedWindows));

                // Lock the zoom on the first field, then View FOV Histogram reads its 16-bit source.
                await Until(() => raft.Tiles[0].ImageBuffer is not null);
                raft.IsViewLockEnabled = true;
                raft.UpdateZoomPreview(raft.Tiles[0], 10, 10, 64, 64);
                raft.AdvanceZoomHoverLock(DateTime.UtcNow.AddMinutes(1));
                var item = window.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == "View FOV Histogram");
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Until(() => window.OwnedWindows.Count > 1);
                // The message lists status, lock state and tile width to show which precondition
                // failed.
                Assert.True(window.OwnedWindows.Count > 1, $"{raft.Status} {raft.IsViewLockEnabled} {raft.Tiles[0].ImageBuffer?.Width}");
                Assert.IsType<HistogramWindow>(window.OwnedWindows[1]);

                // With one annotated point on the plate, Check Annotations opens its window over the calibration.
                raft.Folder!.XDCE.Wells.Values.First().ImageCheck_PointsList = new() { Points = { new() } };
                raft.CheckAnnotationsCommand.Execute(null);
                await Until(() => window.OwnedWindows.Count > 2);
                // Index 2 follows the AI connection window at 0 and the histogram window at 1.
                Assert.IsType<AnnotationCheckViewModel>(Assert.IsType<AnnotationCheckWindow>(window.OwnedWindows[2]).DataContext);
            }
            finally { main.Close(); }
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Debug_image_viewer_shows_its_window_once_registered()
    {
        var shown = new List<Window>();
        await Session.Dispatch(() =>
        {
            // The class handler records every window opened during this test, and disposing the
            // subscription at the end of the lambda stops it from catching windows from later
            // tests.
            using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => shown.Add(w));
            FiveAvalonia.Services.DebugImageWindow.Register();
            using var mat = new OpenCvSharp.Mat(8, 8, OpenCvSharp.MatType.CV_8UC1, new OpenCvSharp.Scalar(9));
            // Register runs before ShowWindow is called. The call takes a title and named
            // PNG-encoded images, here one 8x8 image, and it must return true and open exactly one
            // window with that title.
            Assert.True(DORNEVIA.DebugImageViewer.ShowWindow!("mask", [("a", mat.ToBytes(".png"))]));
            var window = Assert.Single(shown);
            Assert.Equal("mask", window.Title);
            window.Close();
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Roi_labels_open_on_a_time_series_with_a_region_in_the_selected_well()
    {
        // Two time points give the plate a time series, and the ROI file defines one rectangle in
        // well B - 3, field 0, sized for the 64x64 images.
        using var plate = new TestPlate(timePoints: 2);
        string roiPath = Path.Combine(plate.Dir, "rois.json");
        File.WriteAllText(roiPath, """{"Regions":[{"Id":1,"Well":"B - 3","Fov":0,"ImageWidth":64,"ImageHeight":64,"Shape":"Rectangle","Vertices":[[5,5],[30,5],[30,30],[5,30]]}]}""");
        await Session.Dispatch(async () =>
        {
            var main = new MainWindow();
            var vm = (MainWindowViewModel)main.DataContext!;
            main.Show();
            try
            {
                vm.Plates.Clear();
                vm.Plates.Add(new PlateRow(plate.Open()) { IsSelected = true });
                vm.CalibrateCommand.Execute(null);
                var window = await Opened<RaftCalibrationWindow>(main, 0);
                var raft = (RaftCalibrationViewModel)window.DataContext!;
                // The ROI file is imported only once the time series and a selected well have
                // loaded, after which the labels must be editable.
                await Until(() => raft.HasTimeSeries && raft.SelectedWell is not null);
                raft.TimeRegionsMode = true;
                raft.ImportTimeRegionDefinition(roiPath, replace: true, loadSettings: false);
                Assert.True(raft.CanEditTimeRegionLabels, raft.Status);

                var item = window.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == "ROI Labels...");
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Until(() => window.OwnedWindows.Count > 0);
                Assert.IsType<TimeRegionLabelsViewModel>(Assert.IsType<TimeRegionLabelsWindow>(Assert.Single(window.OwnedWindows)).DataContext);
            }
            finally { main.Close(); }
            return true;
        }, CancellationToken.None);
    }

    /// <summary>
    /// All tests here dispatch on the session created in MainWindowStartupTests.
    /// </summary>
    private static Avalonia.Headless.HeadlessUnitTestSession Session => MainWindowStartupTests.Session;
}
