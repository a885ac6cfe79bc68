using Avalonia.Controls;
using FiveAvalonia;
using FiveAvalonia.ViewModels;
using Xunit;

namespace FIVE.Tests.App;

public class WindowOpeningTests
{
    private static async Task<T> Opened<T>(MainWindow main, int before) where T : Window
    {
        // Commands are async void: let the dispatcher run until the new owned window appears.
        for (int i = 0; i < 200 && main.OwnedWindows.Count <= before; i++)
            await Task.Delay(25);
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
                window.Close();
            }
            finally { main.Close(); }
            return true;
        }, CancellationToken.None);
    }

    private static Avalonia.Headless.HeadlessUnitTestSession Session => MainWindowStartupTests.Session;
}
