/*
 * Runs batch segmentation end to end from the main window view model on a generated plate library,
 * then works through the analysis list: sorting, refresh, selection, copying paths, compiling and
 * deleting. What is saved is checked by loading the database in a separate view model, once after
 * the refresh and once after the delete. All view model work runs on the UI thread through
 * CommandRun.OnUi.
 */
using FIVE.VelveRia;
using Seg = DORNEVIA.Seg.Segmentation;

namespace FIVE.Tests.MainWindowJobs;

/// <summary>
/// Sharing the MainWindowJobs collection keeps xUnit from running these job tests in parallel with
/// one another.
/// </summary>
[Collection("MainWindowJobs")]
public sealed class AnalysisJobsTests
{
    [Fact]
    public async Task Batch_segmentation_adds_a_seg_analysis_that_refreshes_compiles_and_deletes()
    {
        using var lib = new PlateLibrary();
        // PLATE1, with two wells, is the plate segmented; PLATE0 stays unanalysed, so the sorts
        // have two plates to order.
        lib.AddPlate("PLATE1", "B - 3", "C - 4");
        lib.AddPlate("PLATE0", "B - 3");
        var channel = new wvDisplayParam { wvIdx = 0, Active = true, ObjectAnalysis = true, Brightness = 1, Color = "0000FF" };
        channel.Threshold = 4;
        string json = Path.Combine(lib.Root, "seg.json");
        // The single active object-analysis channel is saved into seg.json, which the file picker
        // stub then returns.
        Seg.CreateRunSettings(new DORNEVIA.Seg.CropImageSettings(false), new wvDisplayParams { List = [channel] }).Save(json);
        string compiled = Directory.CreateDirectory(Path.Combine(lib.Root, "compiled")).FullName;
        // The dialog stub answers every prompt: the file picker returns seg.json, the folder
        // picker the compile folder, and each confirmation says yes.
        var dialogs = new NoDialogs { Files = [json], Folder = compiled, Confirm = true };
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel(dialogs);
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            await vm.RefreshLibraryCommand.RunAsync();
            // Only PLATE1 is selected, so the status must report one processed plate.
            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE1"));

            await vm.BatchSegmentationCommand.RunAsync();
            Assert.True(vm.StatusMessage.Contains("1 processed"), vm.StatusMessage + "\n" + vm.OperationOutputText);
            Assert.Single(vm.SegItems);
            // Analyses and Latest Event sort descending first: the analysed plate leads the one, the newest
            // plate file (ties by plate id) the other.
            vm.SortByAnalysesCommand.Execute(null);
            Assert.Equal(["PLATE1", "PLATE0"], vm.Plates.Select(p => p.PlateId));
            vm.SortByLatestEventCommand.Execute(null);
            Assert.Equal(vm.Plates.OrderByDescending(p => p.LatestEventValue).ThenByDescending(p => p.PlateId).Select(p => p.PlateId), vm.Plates.Select(p => p.PlateId));

            await vm.RefreshAnalysesCommand.RunAsync();
            var seg = Assert.Single(vm.SegItems);
            Assert.Equal(1, await SavedSegCountAsync(lib.Root)); // refresh saves the database with the analysis
            vm.ClearSegSelCommand.Execute(null);
            // With nothing selected, compile cannot run; selecting all then picks up the one
            // analysis.
            Assert.False(vm.CompileSelectedCommand.CanExecute(null));
            vm.SelectAllSegCommand.Execute(null);
            Assert.True(seg.IsSelected);
            string? copied = null;
            // The copy request is captured by the handler; with one analysis selected the text is
            // just its folder path.
            vm.CopyTextRequested += text => { copied = text; return Task.FromResult(true); };
            await vm.CopySelectedAnalysisPathsCommand.RunAsync();
            Assert.Equal(seg.Folder.FolderPath, copied);

            await vm.CompileSelectedCommand.RunAsync();
            // The tables go to the picked folder, which the completion message names.
            Assert.StartsWith("Compile complete", vm.StatusMessage);
            var cells = File.ReadAllLines(Directory.GetFiles(compiled, "SEG_Compilation_*.txt", SearchOption.AllDirectories).Single());
            // After the header line, one row remains for each of the two wells.
            Assert.Equal(2, cells.Length - 1); // one nucleus in each of the two wells

            string segFolder = seg.Folder.FolderPath;
            // Deleting must remove the folder on disk, the list entry and the saved record,
            // checked in that order below.
            await vm.DeleteSelectedCommand.RunAsync();
            Assert.False(Directory.Exists(segFolder), vm.StatusMessage);
            Assert.Empty(vm.SegItems);
            Assert.Equal(0, await SavedSegCountAsync(lib.Root));
        });
    }

    /// <summary>
    /// Returns PLATE1's analysis count as read from the database saved under root.
    /// </summary>
    private static async Task<int> SavedSegCountAsync(string root)
    {
        // Its own backend, as a second program start would have, so the job's session stays untouched.
        var vm = new FiveAvalonia.ViewModels.MainWindowViewModel(new FiveAvalonia.Services.BackendServices(null), new NoDialogs());
        vm.SelectedFolderPath = root;
        await vm.LoadDatabaseCommand.RunAsync();
        return vm.Plates.Single(p => p.PlateId == "PLATE1").SegCount;
    }
}
