/*
 * Loads the plate database from a folder with no catalogue and from a refreshed library. It checks
 * that a second view model reads what the refresh saved, and that saved settings bring back the
 * source folder and its plates on a simulated program start. The empty folder is a sibling of the
 * library root, so it is deleted by hand at the end.
 */
using DORNEVIA;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class DatabaseJobsTests
{
    [Fact]
    public async Task Load_database_reads_the_refreshed_catalogue_and_save_settings_keeps_the_folders()
    {
        using var lib = new PlateLibrary();
        lib.AddPlate("PLATE1", "B - 3");
        lib.AddPlate("PLATE2", "C - 4");
        // The sibling sits outside lib.Root, which is why the last line deletes it.
        string empty = Directory.CreateDirectory(Path.Combine(lib.Root, "..", Path.GetFileName(lib.Root) + "-empty")).FullName;
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel();
            // No catalogue in the folder yet: the load fails and lists nothing.
            vm.SelectedFolderPath = empty;
            await vm.LoadDatabaseCommand.RunAsync();
            Assert.StartsWith("Load failed", vm.StatusMessage);
            Assert.Empty(vm.Plates);

            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            // The refresh writes the catalogue that the separate view model then loads.
            await vm.RefreshLibraryCommand.RunAsync();

            var second = PlateLibrary.NewViewModel();
            second.SelectedFolderPath = lib.Root;
            await second.LoadDatabaseCommand.RunAsync();
            Assert.True(second.Plates.Count == 2, second.StatusMessage);
            Assert.Equal(["PLATE1", "PLATE2"], second.Plates.Select(p => p.PlateId).Order());

            second.DefaultFolderPath = lib.Root;
            second.SaveSettingsCommand.Execute(null);
            // Read back through the store's own Load; trailing separators are trimmed before
            // comparing.
            var saved = Store_Validation_Parameters.Load()!;
            Assert.Equal(lib.Root, saved.HCS_Image_SourceFolder.TrimEnd(Path.DirectorySeparatorChar));
            Assert.Equal(lib.Root, saved.DefaultFolder.TrimEnd(Path.DirectorySeparatorChar));

            // The next program start reads the saved source folder and loads its database.
            var restarted = new FiveAvalonia.ViewModels.MainWindowViewModel(new FiveAvalonia.Services.BackendServices(null), new NoDialogs());
            Assert.Equal(lib.Root, restarted.SelectedFolderPath);
            await restarted.LoadFormAsync();
            Assert.True(restarted.Plates.Count == 2, restarted.StatusMessage);
        });
        Directory.Delete(empty, true);
    }
}
