using FiveAvalonia.ViewModels;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class PlateLibraryJobsTests
{
    [Fact]
    public async Task Refresh_lists_the_library_plates_sorts_them_and_copies_the_selected_folders()
    {
        using var lib = new PlateLibrary();
        string p2 = lib.AddPlate("PLATE2", "B - 3", "C - 4");
        string p1 = lib.AddPlate("PLATE1", "B - 3");
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel(new NoDialogs { Folder = lib.Root });
            await vm.PickSourceFolderCommand.RunAsync();
            await vm.PickDefaultFolderCommand.RunAsync();
            Assert.Equal(lib.Root, vm.DefaultFolderPath);
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            await vm.RefreshLibraryCommand.RunAsync();
            Assert.True(vm.Plates.Count == 2, vm.StatusMessage + "\n" + vm.OperationOutputText);

            vm.SortByPlateIdCommand.Execute(null);
            Assert.Equal(["PLATE1", "PLATE2"], vm.Plates.Select(p => p.PlateId));
            vm.SortByPlateIdCommand.Execute(null);
            Assert.Equal(["PLATE2", "PLATE1"], vm.Plates.Select(p => p.PlateId));
            vm.SortByAqpCommand.Execute(null); // no AQP on either plate: ties fall back to plate id
            Assert.Equal(["PLATE1", "PLATE2"], vm.Plates.Select(p => p.PlateId));

            string? copied = null;
            vm.CopyTextRequested += text => { copied = text; return Task.FromResult(true); };
            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE1"));
            await vm.CopySelectedPlateFolderPathsCommand.RunAsync();
            Assert.Equal(p1, copied?.TrimEnd(Path.DirectorySeparatorChar));
        });
    }
}
