/*
 * Exercises annotation jobs through the main window view model on generated plates. The first test
 * imports classified points from a SEG object table, then reports, checks and saves crops in that
 * order on the same view model. The second opens the plate window through calibration and adds
 * custom classes, checking that the class box and the view model agree in both directions.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using FiveAvalonia;
using FiveAvalonia.ViewModels;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class AnnotationJobsTests
{
    [Fact]
    public async Task Seg_annotations_import_then_get_check_and_save_from_the_main_window()
    {
        using var lib = new PlateLibrary();
        string plate = lib.AddPlate("PLATE1", "B - 3");
        // The import finds the object table under Seg/Seg_1.0_1/TextData inside the plate folder.
        string textData = Directory.CreateDirectory(Path.Combine(plate, "Seg", "Seg_1.0_1", "TextData")).FullName;
        // A tab-separated table with two objects in well B - 3, field 0: one Live and one Dead,
        // each with centre coordinates and a class probability.
        File.WriteAllLines(Path.Combine(textData, "SegObjsCell_PLATE1.txt"), [
            "PlateID\tWELL LABEL\tFOV\tOBJECT ID\tNUCLEI CENTER OF GRAVITY X WV1\tNUCLEI CENTER OF GRAVITY Y WV1\tCLASS NAME\tCLASS PROBABILITY",
            "PLATE1\tB - 3\t0\t1\t120\t120\tLive\t0.9",
            "PLATE1\tB - 3\t0\t2\t60\t60\tDead\t0.8"]);
        await CommandRun.OnUi(async () =>
        {
            // The folder the stub returns is where the saved crops land later.
            var vm = PlateLibrary.NewViewModel(new NoDialogs { Folder = Path.Combine(lib.Root, "crops") });
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            await vm.RefreshLibraryCommand.RunAsync();
            vm.SelectOnlyPlate(vm.Plates.Single());

            await vm.ImportSegAnnotationsCommand.RunAsync();
            Assert.Equal("SEG annotation import finished: 2 point(s), 1 well(s).", vm.StatusMessage);
            // The import writes the points as a checklist XML named after the well, in the plate
            // folder.
            Assert.True(File.Exists(Path.Combine(plate, "ImageCheckList B - 3.XML")), vm.OperationOutputText);

            vm.GetAnnotationsCommand.Execute(null);
            Assert.Equal("Annotation report loaded for 1 plate(s).", vm.StatusMessage);
            Assert.Contains("Live", vm.OperationOutputText);

            FiveAvalonia.ViewModels.AnnotationCheckViewModel? check = null;
            // The check view model is captured from the open event; header entries are excluded,
            // leaving the two imported points.
            vm.OpenAnnotationCheckRequested += c => check = c;
            await vm.CheckAnnotationsCommand.RunAsync();
            Assert.Equal("Annotation check loaded for PLATE1.", vm.StatusMessage);
            Assert.Equal(2, check!.Entries.Count(e => !e.IsHeader));

            await vm.SaveAnnotationsCommand.RunAsync();
            Assert.True(vm.StatusMessage.StartsWith("Saved annotation crops: 2 image(s)"), vm.StatusMessage + "\n" + vm.OperationOutputText);
            var crops = Directory.GetFiles(Path.Combine(lib.Root, "crops"), "*.*", SearchOption.AllDirectories);
            // Both class names must appear in the crop file paths.
            Assert.True(crops.Any(f => f.Contains("Live")) && crops.Any(f => f.Contains("Dead")), string.Join("\n", crops));
        });
    }

    [Fact]
    public async Task Plate_window_class_box_shows_an_added_custom_annotation_and_sets_the_click_class()
    {
        using var lib = new PlateLibrary();
        lib.AddPlate("PLATE1", "B - 3");
        await CommandRun.OnUi(async () =>
        {
            var dialogs = new NoDialogs();
            var vm = PlateLibrary.NewViewModel(dialogs);
            vm.SelectedFolderPath = lib.Root;
            // Calibrate opens the plate window and returns its calibration view model; the finally
            // closes the window even when an assertion fails.
            var (window, raft) = await PlateLibrary.Calibrate(vm);
            try
            {
                // Found by name in the visual tree, so the checks cover what the window shows and
                // not only the view model.
                var combo = window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "AnnotationChoiceCombo");
                // Calibration > Add Custom Annotation, typing each class in its prompt.
                foreach (var added in new[] { "Pcls", "Qcls" })
                {
                    // The dialog stub returns this value for the Annotation field of the prompt.
                    dialogs.FieldValues = new Dictionary<string, string> { ["Annotation"] = added };
                    await raft.AddCustomAnnotationCommand.RunAsync();
                    // Each added class becomes the selected label, and the combo box shows it.
                    Assert.Equal(added, raft.SelectedAnnotationLabel);
                    Assert.Equal(added, combo.SelectedItem);
                }
                // Setting the combo box back to the first class checks that the selection also
                // flows from view to view model.
                combo.SelectedItem = "Pcls";
                Assert.Equal("Pcls", raft.SelectedAnnotationLabel);
            }
            finally { window.Close(); }
        });
    }
}
