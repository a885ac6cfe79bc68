/*
 * Drives the folder-watcher toggle on the view model. A missing folder is refused. Once on, the
 * watcher logs a directory created under the library root into the operation output. After it is
 * toggled off, new directories are no longer logged.
 */
namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class WatcherJobsTests
{
    [Fact]
    public async Task Folder_watcher_reports_new_entries_while_on_and_stops_when_toggled_off()
    {
        using var lib = new PlateLibrary();
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel();
            vm.SelectedFolderPath = Path.Combine(lib.Root, "missing");
            await vm.ToggleWatcherCommand.RunAsync();
            Assert.Equal("Pick a valid source folder before starting the watcher.", vm.StatusMessage);

            vm.SelectedFolderPath = lib.Root;
            await vm.ToggleWatcherCommand.RunAsync();
            Assert.Equal("Watching: " + lib.Root, vm.StatusMessage);
            string first = Directory.CreateDirectory(Path.Combine(lib.Root, "PLATE_NEW")).FullName;
            // Change events arrive asynchronously, so the test polls for up to 50 x 100 ms = 5 s.
            for (int i = 0; i < 50 && !vm.OperationOutputText.Contains("Created: " + first); i++) await Task.Delay(100);
            Assert.Contains("Created: " + first, vm.OperationOutputText);

            await vm.ToggleWatcherCommand.RunAsync();
            Assert.Equal("Watcher stopped.", vm.StatusMessage);
            string second = Directory.CreateDirectory(Path.Combine(lib.Root, "PLATE_LATER")).FullName;
            // An absence cannot be polled for, so a fixed 500 ms wait gives a still-running
            // watcher time to log the second directory.
            await Task.Delay(500);
            Assert.DoesNotContain(second, vm.OperationOutputText);
        });
    }
}
