using Avalonia.Controls;
using FiveAvalonia;
using FiveAvalonia.ViewModels;
using Xunit;

namespace FIVE.Tests.App;

public class WindowOpeningTests
{
    // Commands and window loading are async void: let the dispatcher run until the condition holds.
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++)
            await Task.Delay(25);
    }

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
                vm.Plates.Add(new PlateRow(folder) { IsSelected = true });
                vm.CalibrateCommand.Execute(null);

                var window = await Opened<RaftCalibrationWindow>(main, 0);
                var raft = Assert.IsType<RaftCalibrationViewModel>(window.DataContext);
                Assert.True(window.IsVisible);
                Assert.Same(folder, raft.Folder);
                Assert.Contains("PLATE1", raft.PlateId);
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
                int n = 0;
                async Task<Window> Open<TWindow, TViewModel>(System.Windows.Input.ICommand command) where TWindow : Window
                {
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
                vm.CopyPlateMapCommand.Execute(null);
                first.IsSelected = false;
                second.IsSelected = true;
                await Open<PlateMapPasteWindow, FiveAvalonia.ViewModels.MetadataEditor.PlateMapPasteViewModel>(vm.PastePlateMapCommand);
            }
            finally { main.Close(); }
            return true;
        }, CancellationToken.None);
    }

    private static Avalonia.Headless.HeadlessUnitTestSession Session => MainWindowStartupTests.Session;
}
