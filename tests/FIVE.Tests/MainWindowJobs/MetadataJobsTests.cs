/*
 * Covers the main window's metadata jobs: copying a plate's saved PlateMap fields and pasting them
 * into another plate, typing per-well values in the metadata editor, and attaching a plate-map CSV
 * as a reference. Each test builds plates with PlateLibrary, refreshes the library on the UI
 * thread, selects one plate, catches the paste or editor view model from its request event, and
 * saves. Once the UI body ends, it reads the ScanLayout back from the plate folder. The checks pin
 * down the well-name forms: the library lists "B - 3", saved layouts are keyed "B3", and
 * ResolveValuesForWell accepts the listed form.
 */
using FIVE.VelveRia;
using FiveAvalonia.ViewModels.MetadataEditor;

namespace FIVE.Tests.MainWindowJobs;

/// <summary>
/// Shares the serial job collection because these tests also write the user settings file.
/// </summary>
[Collection("MainWindowJobs")]
public sealed class MetadataJobsTests
{
    [Fact]
    public async Task Copy_plate_map_then_paste_saves_its_fields_into_the_other_selected_plate_and_its_editor_shows_them()
    {
        using var lib = new PlateLibrary();
        // AddPlate returns the plate folder, which is also where ScanLayout saves and loads.
        string source = lib.AddPlate("PLATE1", "B - 3", "B - 4");
        string target = lib.AddPlate("PLATE2", "B - 3", "B - 4");
        // Only PLATE1 gets a layout: one Group column, with wells keyed in the library's "B - 3"
        // form.
        new ScanLayout { PlateId = "PLATE1", Columns = ["Group"], Wells = { ["B - 3"] = new() { ["Group"] = "Treated" }, ["B - 4"] = new() { ["Group"] = "Ctrl" } } }.Save(source);
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel();
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            await vm.RefreshLibraryCommand.RunAsync();
            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE2"));
            vm.CopyPlateMapCommand.Execute(null);
            // Copying from a plate with no layout fails with a message and leaves nothing to
            // paste.
            Assert.Equal("PLATE2 has no saved PlateMap metadata to copy.", vm.StatusMessage);
            Assert.False(vm.PastePlateMapCommand.CanExecute(null));

            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE1"));
            vm.CopyPlateMapCommand.Execute(null);
            // The single Group column counts as one copied field.
            Assert.StartsWith("Copied 1 PlateMap field(s) from PLATE1", vm.StatusMessage);
            PlateMapPasteViewModel? paste = null;
            // Subscribed before the paste command so the handler receives its view model.
            vm.OpenPlateMapPasteRequested += p => paste = p;
            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE2"));
            vm.PastePlateMapCommand.Execute(null);
            Assert.NotNull(paste);
            // Paste returns whether it saved; the status text serves as the failure message.
            Assert.True(paste.Paste(), paste.StatusText);
            // The pasted layout is stored under the compact key "B3".
            Assert.Equal("Treated", ScanLayout.LoadWithDiagnostics(target).Layout!.Wells["B3"]["Group"]);

            // Edit Metadata on PLATE2 shows the pasted values (stored as "B3", "B4"); one is changed, then OK.
            MetadataEditorViewModel? editor = null;
            vm.OpenMetadataEditorRequested += e => editor = e;
            vm.EditMetadataCommand.Execute(null);
            // Rows follow well order, and the first cell is the Group column.
            Assert.Equal(["Treated", "Ctrl"], editor!.Rows.Select(r => r.Cells[0].Value));
            editor.Rows[0].Cells[0].Value = "Mock";
            // SaveAllWithResult is the OK button's save without the window.
            Assert.True(editor.SaveAllWithResult().IsSuccess, editor.StatusText);
        });
        var saved = ScanLayout.LoadWithDiagnostics(target).Layout!;
        // The editor writes over the pasted keys instead of adding listed-form keys beside them.
        Assert.Equal(["B3", "B4"], saved.Wells.Keys); // saved over the pasted entries, no "B - 3" beside them
        // Lookup by the listed name still reaches the compact keys.
        Assert.Equal("Mock", saved.ResolveValuesForWell("B - 3")["Group"]);
        Assert.Equal("Ctrl", saved.ResolveValuesForWell("B - 4")["Group"]);
    }

    [Fact]
    public async Task Edit_metadata_saves_a_typed_well_value_then_a_plate_map_read_from_a_file()
    {
        using var lib = new PlateLibrary();
        string plate = lib.AddPlate("PLATE1", "B - 3", "C - 4");
        string map = Path.Combine(lib.Root, "map.csv");
        // Two value columns besides Plate and Well; C04 is zero-padded, so it must still match the
        // library's "C - 4".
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
            // Rows follow well order, so index 1 is C4.
            editor.Rows[1].Cells[0].Value = "Ctrl";
            Assert.True(editor.SaveAllWithResult().IsSuccess, editor.StatusText);
            // With no saved layout, the editor's single field is mlClassSimple.
            Assert.Equal("Ctrl", ScanLayout.LoadWithDiagnostics(plate).Layout!.ResolveValuesForWell("C - 4")["mlClassSimple"]);

            // The request event fires again; editor now holds the reopened view model.
            vm.EditMetadataCommand.Execute(null); // reopened on the saved layout
            Assert.Equal("Ctrl", editor.Rows[1].Cells[0].Value);
            editor.SharedPlateMapPath = map; // the path Browse... puts in the box, then "Read columns"
            editor.ReadPlateMapCommand.Execute(null);
            // Columns are listed in file order (Plate, Well, Treatment, Dose) with only the value
            // columns ticked, so index 3 is Dose.
            Assert.Equal(["Treatment", "Dose"], editor.IncludedPlateMapColumns.Where(c => c.IsIncluded).Select(c => c.Name));
            editor.IncludedPlateMapColumns[3].IsIncluded = false;
            editor.ApplyPlateMapReferenceCommand.Execute(null);
            // The saved layout keeps the reference file and only the ticked Treatment column, and
            // C04 resolves for "C - 4".
            Assert.True(editor.SaveAllWithResult().IsSuccess, editor.StatusText);
        });
        var saved = ScanLayout.LoadWithDiagnostics(plate);
        Assert.True(saved.IsLoaded, saved.ErrorMessage);
        Assert.Equal(map, saved.Layout!.Reference!.FilePath);
        Assert.Equal(["Treatment"], saved.Layout.Columns);
        Assert.Equal("Drug", saved.Layout.ResolveValuesForWell("C - 4")["Treatment"]);
    }

    [Fact]
    public async Task Edit_metadata_on_a_saved_plate_map_reference_keeps_its_columns_when_one_is_added()
    {
        using var lib = new PlateLibrary();
        string plate = lib.AddPlate("PLATE1", "B - 3", "C - 4");
        string map = Path.Combine(lib.Root, "map.csv");
        File.WriteAllText(map, "Plate,Well,Treatment,Dose\nPLATE1,B3,DMSO,0\nPLATE1,C04,Drug,10\n");
        // An existing reference layout that carries Treatment only, so the test checks that adding
        // Dose keeps it.
        new ScanLayout { PlateId = "PLATE1", Scope = "experiment", Columns = ["Treatment"], GroupingColumns = ["Treatment"],
            Reference = new() { FilePath = map, Format = "csv", ClassColumn = "Treatment", GroupingColumns = ["Treatment"], Plates = ["PLATE1"] } }.Save(plate);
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
            // The saved Treatment column shows ticked; Dose is ticked as well, applied, then OK.
            editor!.IncludedPlateMapColumns.Single(c => c.Name == "Dose").IsIncluded = true;
            // Applying after the tick rebuilds the reference with both columns.
            editor.ApplyPlateMapReferenceCommand.Execute(null);
            Assert.True(editor.SaveAllWithResult().IsSuccess, editor.StatusText);
        });
        var saved = ScanLayout.LoadWithDiagnostics(plate).Layout!;
        // Dose is appended after the column already saved.
        Assert.Equal(["Treatment", "Dose"], saved.Columns);
        Assert.Equal("Drug", saved.ResolveValuesForWell("C - 4")["Treatment"]);
    }
}
