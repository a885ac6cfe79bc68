/*
 * Checks the main view model's library jobs: the folder pickers, refreshing and sorting the plate
 * list, copying the selected plate's folder path, and the open-folder commands, whose status
 * messages name the folder they handed on. Plates come from PlateLibrary, and prompts are answered
 * by NoDialogs.
 */
using System.Text.RegularExpressions;
using FiveAvalonia.ViewModels;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class PlateLibraryJobsTests
{
    [Fact]
    public async Task Refresh_lists_the_library_plates_sorts_them_and_copies_the_selected_folders()
    {
        using var lib = new PlateLibrary();
        // Added in reverse order so the sorts have something to reorder.
        string p2 = lib.AddPlate("PLATE2", "B - 3", "C - 4");
        string p1 = lib.AddPlate("PLATE1", "B - 3");
        await CommandRun.OnUi(async () =>
        {
            // The folder picker double answers both the source and the default pickers with the
            // library root.
            var vm = PlateLibrary.NewViewModel(new NoDialogs { Folder = lib.Root });
            await vm.PickSourceFolderCommand.RunAsync();
            await vm.PickDefaultFolderCommand.RunAsync();
            Assert.Equal(lib.Root, vm.DefaultFolderPath);
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            await vm.RefreshLibraryCommand.RunAsync();
            // On failure, the message carries both the status and the operation output.
            Assert.True(vm.Plates.Count == 2, vm.StatusMessage + "\n" + vm.OperationOutputText);

            // The first sort is ascending; a second click reverses it.
            vm.SortByPlateIdCommand.Execute(null);
            Assert.Equal(["PLATE1", "PLATE2"], vm.Plates.Select(p => p.PlateId));
            vm.SortByPlateIdCommand.Execute(null);
            Assert.Equal(["PLATE2", "PLATE1"], vm.Plates.Select(p => p.PlateId));
            vm.SortByAqpCommand.Execute(null); // no AQP on either plate: ties fall back to plate id
            Assert.Equal(["PLATE1", "PLATE2"], vm.Plates.Select(p => p.PlateId));

            string? copied = null;
            // Stands in for the clipboard; returning true reports the copy as done.
            vm.CopyTextRequested += text => { copied = text; return Task.FromResult(true); };
            vm.SelectOnlyPlate(vm.Plates.Single(p => p.PlateId == "PLATE1"));
            await vm.CopySelectedPlateFolderPathsCommand.RunAsync();
            // The copied path may carry a trailing separator, so it is trimmed before comparing.
            Assert.Equal(p1, copied?.TrimEnd(Path.DirectorySeparatorChar));
        });
    }

    [Fact]
    public async Task Open_commands_report_the_folder_they_hand_to_the_opener_and_create_a_missing_output_folder()
    {
        using var lib = new PlateLibrary();
        lib.AddPlate("PLATE1", "B - 3");
        // Creates PLATE1/Seg/Seg_1.0_1/TextData; seg is the Seg_1.0_1 folder, the analysis folder
        // the selection should find.
        string seg = Directory.CreateDirectory(Path.Combine(lib.Root, "PLATE1", "Seg", "Seg_1.0_1", "TextData")).Parent!.FullName;
        string output = Path.Combine(lib.Root, "out");
        // With no folder opener (xdg-open), as here and in CI, the launch fails; either answer names the folder.
        const string opened = "^(Opened|Could not open) ";
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel();
            // With nothing selected, the command is disabled; executing it anyway only reports
            // that no folder is set.
            Assert.False(vm.OpenSelectedAnalysisFolderCommand.CanExecute(null));
            vm.OpenSelectedAnalysisFolderCommand.Execute(null);
            Assert.Equal("No selected analysis folder is set.", vm.StatusMessage);

            vm.OutputFolderPath = output;
            vm.OpenOutputFolderCommand.Execute(null);
            Assert.Matches(opened + "output folder: " + Regex.Escape(output) + "$", vm.StatusMessage);
            // Opening the output folder creates it if it is missing.
            Assert.True(Directory.Exists(output));
            vm.SelectedFolderPath = lib.Root;
            await vm.RefreshLibraryCommand.RunAsync();
            vm.OpenSourceFolderCommand.Execute(null);
            Assert.Matches(opened + "source folder: " + Regex.Escape(lib.Root) + "$", vm.StatusMessage);

            // One plate selected: its latest analysis is selected with it.
            vm.SelectOnlyPlate(vm.Plates.Single());
            Assert.True(vm.OpenSelectedAnalysisFolderCommand.CanExecute(null));
            // The analysis folder is deleted after selection, so opening it must report failure
            // with its path.
            Directory.Delete(seg, true);
            vm.OpenSelectedAnalysisFolderCommand.Execute(null);
            Assert.Equal("Could not open selected analysis folder: " + seg, vm.StatusMessage);
        });
    }
}
