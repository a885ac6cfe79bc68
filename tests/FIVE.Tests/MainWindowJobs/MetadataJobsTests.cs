using FIVE.VelveRia;
using FiveAvalonia.ViewModels.MetadataEditor;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class MetadataJobsTests
{
    [Fact]
    public async Task Copy_plate_map_then_paste_saves_its_fields_into_the_other_selected_plate()
    {
        using var lib = new PlateLibrary();
        string source = lib.AddPlate("PLATE1", "B - 3");
        string target = lib.AddPlate("PLATE2", "B - 3");
        new ScanLayout { PlateId = "PLATE1", Columns = ["Group"], Wells = { ["B3"] = new() { ["Group"] = "Treated" } } }.Save(source);
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel();
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            await vm.RefreshLibraryCommand.RunAsync();
            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE2"));
            vm.CopyPlateMapCommand.Execute(null);
            Assert.Equal("PLATE2 has no saved PlateMap metadata to copy.", vm.StatusMessage);
            Assert.False(vm.PastePlateMapCommand.CanExecute(null));

            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE1"));
            vm.CopyPlateMapCommand.Execute(null);
            Assert.StartsWith("Copied 1 PlateMap field(s) from PLATE1", vm.StatusMessage);
            PlateMapPasteViewModel? paste = null;
            vm.OpenPlateMapPasteRequested += p => paste = p;
            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE2"));
            vm.PastePlateMapCommand.Execute(null);
            Assert.NotNull(paste);
            Assert.True(paste.Paste(), paste.StatusText);
        });
        var pasted = ScanLayout.LoadWithDiagnostics(target);
        Assert.True(pasted.IsLoaded, pasted.ErrorMessage);
        Assert.Equal("Treated", pasted.Layout!.Wells["B3"]["Group"]);
    }
}
