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

    [Fact]
    public async Task Edit_metadata_saves_a_typed_well_value_then_a_plate_map_read_from_a_file()
    {
        using var lib = new PlateLibrary();
        string plate = lib.AddPlate("PLATE1", "B - 3", "C - 4");
        string map = Path.Combine(lib.Root, "map.csv");
        File.WriteAllText(map, "Plate,Well,Treatment,Dose\nPLATE1,B3,DMSO,0\nPLATE1,C04,Drug,10\n");
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel();
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            await vm.RefreshLibraryCommand.RunAsync();
            MetadataEditorViewModel? editor = null;
            vm.OpenMetadataEditorRequested += e => editor = e;
            vm.SelectOnlyPlate(vm.Plates.Single());
            vm.EditMetadataCommand.Execute(null);
            Assert.NotNull(editor);
            // Two wells, no saved layout: one row a well under the default field. Type into C4, then OK.
            Assert.Equal(2, editor.Rows.Count);
            editor.Rows[1].Cells[0].Value = "Ctrl";
            Assert.True(editor.SaveAllWithResult().IsSuccess, editor.StatusText);
            Assert.Equal("Ctrl", ScanLayout.LoadWithDiagnostics(plate).Layout!.ResolveValuesForWell("C - 4")["mlClassSimple"]);

            vm.EditMetadataCommand.Execute(null); // reopened on the saved layout
            Assert.Equal("Ctrl", editor.Rows[1].Cells[0].Value);
            editor.SharedPlateMapPath = map; // the path Browse... puts in the box, then "Read columns"
            editor.ReadPlateMapCommand.Execute(null);
            Assert.Equal(["Treatment", "Dose"], editor.IncludedPlateMapColumns.Where(c => c.IsIncluded).Select(c => c.Name));
            editor.IncludedPlateMapColumns[3].IsIncluded = false;
            editor.ApplyPlateMapReferenceCommand.Execute(null);
            Assert.True(editor.SaveAllWithResult().IsSuccess, editor.StatusText);
        });
        var saved = ScanLayout.LoadWithDiagnostics(plate);
        Assert.True(saved.IsLoaded, saved.ErrorMessage);
        Assert.Equal(map, saved.Layout!.Reference!.FilePath);
        Assert.Equal(["Treatment"], saved.Layout.Columns);
        Assert.Equal("Drug", saved.Layout.ResolveValuesForWell("C - 4")["Treatment"]);
    }
}
