/*
 * Drives two main-window jobs end to end on the shared headless UI thread, through the view models
 * the main window hands out by event. The first test catches the layouts form from
 * OpenFiveLayoutsRequested, checks that a bad plate count is refused, fills plates, exports the
 * arrangement, mix plan and form fields through the NoDialogs double, and then imports the fields
 * into a fresh form. The second shows a real MainWindow, opens the catalog as an owned window,
 * builds a cache in a temp store, reopens it, and sends one plate to the library. Both rely on
 * PlateLibrary for temp folders and settings cleanup, and on CommandRun.RunAsync to wait out each
 * async command.
 */
using Avalonia.VisualTree;
using FiveAvalonia.ViewModels;

namespace FIVE.Tests.MainWindowJobs;

/// <summary>
/// Every job test class shares this xUnit collection, so they never run in parallel over the one
/// user settings file that PlateLibrary restores and the one headless UI session.
/// </summary>
[Collection("MainWindowJobs")]
public sealed class LayoutJobsTests
{
    [Fact]
    public async Task Layouts_form_fills_the_plates_exports_arrangement_mix_plan_and_fields_and_reads_the_fields_back()
    {
        // Disposed only after OnUi returns, so the settings restore and folder delete happen after
        // every UI step has finished.
        using var lib = new PlateLibrary();
        string export = Path.Combine(lib.Root, "export");
        // Kept in a variable so later steps can set SavedFile and PickedFile before the commands
        // that prompt.
        var dialogs = new NoDialogs();
        await CommandRun.OnUi(async () =>
        {
            var main = PlateLibrary.NewViewModel(dialogs);
            FiveLayoutsViewModel? layouts = null;
            // The command raises this event rather than opening a window; the handler stores the
            // form's view model, and a later Execute overwrites it with a fresh one.
            main.OpenFiveLayoutsRequested += l => layouts = l;
            main.FiveLayoutsCommand.Execute(null);
            Assert.NotNull(layouts);

            // The user's form: an experiment, a 2 x 4 destination range on one plate, ordered, the default groups plus one more mix.
            layouts.ExpName = "fiv123";
            // The default export folder is built from the experiment name and ends in a separator;
            // it is then moved under the temp library so nothing is written to the user's own
            // folders.
            Assert.EndsWith(Path.Combine("FIVE", "Exp", "fiv123", "4 Mapping") + Path.DirectorySeparatorChar, layouts.ExportFolder);
            layouts.ExportFolder = export;
            layouts.RowLastText = "2";
            layouts.ColLastText = "4";
            // A non-integer count, so the first fill must fail validation.
            layouts.PlateCountText = "one";
            layouts.IsOrdered = true;
            layouts.AutoMixes = true;
            layouts.AddEntryCommand.Execute(null);
            // Entries[^1] is the entry that AddEntryCommand just appended.
            layouts.Entries[^1].Name = "Mix75";
            layouts.Entries[^1].Well = "b1";
            await layouts.FillPlatesCommand.RunAsync();
            Assert.Equal("Invalid input: Count must be an integer.", layouts.StatusText);
            // A failed fill leaves the export disabled.
            Assert.False(layouts.ExportArrangementCommand.CanExecute(null));

            layouts.PlateCountText = "1";
            await layouts.FillPlatesCommand.RunAsync();
            // With a count of 1, only the first plate image is drawn; the status text is the
            // failure message.
            Assert.True(layouts.Plate1Image is not null && layouts.Plate2Image is null, layouts.StatusText);
            // The status lists mixes as tab-separated rows; the experiment name appears
            // upper-cased inside the plate id.
            Assert.Contains("Mix75\t75\tFIV123P1", layouts.StatusText);

            await layouts.ExportArrangementCommand.RunAsync();
            // The export writes into a subfolder named after the upper-cased experiment.
            string plateMap = Path.Combine(export, "FIV123", "FIV123_PlateMap.txt");
            Assert.Equal("Exported." + Environment.NewLine + Path.Combine(export, "FIV123"), layouts.StatusText);
            Assert.Contains("Mix75", File.ReadAllText(plateMap));
            Assert.True(File.Exists(Path.Combine(export, "FIV123", "FIV123_MixPlan.txt")));
            // The plate map is replaced with marker text; the second export finds files already
            // there, gets the double's default false confirmation, and cancels without touching
            // them.
            File.WriteAllText(plateMap, "kept");
            await layouts.ExportArrangementCommand.RunAsync();
            Assert.Equal(("Export cancelled.", "kept"), (layouts.StatusText, File.ReadAllText(plateMap)));

            // The save dialog answers with a .txt name, but the plan lands at plan.json, so its
            // extension is replaced.
            dialogs.SavedFile = Path.Combine(export, "plan.txt");
            await layouts.ExportMixPlanJsonCommand.RunAsync();
            Assert.Contains("Mix75", File.ReadAllText(Path.Combine(export, "plan.json")));
            // A name without an extension gets .json added.
            dialogs.SavedFile = Path.Combine(export, "fields");
            await layouts.ExportFormFieldsCommand.RunAsync();
            Assert.EndsWith("fields.json", layouts.StatusText);

            // A fresh window reads the saved fields back into its form.
            main.FiveLayoutsCommand.Execute(null);
            // layouts now points to the fresh form, reassigned by the event handler, so the import
            // is checked against empty state.
            dialogs.PickedFile = Path.Combine(export, "fields.json");
            await layouts.ImportFieldsCommand.RunAsync();
            // Values come back as saved: the corrected count "1", the typed last column and the
            // ordered (not randomized) choice.
            Assert.Equal(("fiv123", export, "1", "4", false), (layouts.ExpName, layouts.ExportFolder, layouts.PlateCountText, layouts.ColLastText, layouts.IsRandomize));
            Assert.Equal(("Mix75", "b1"), (layouts.Entries[^1].Name, layouts.Entries[^1].Well));
            await layouts.FillPlatesCommand.RunAsync();
            // Refilling from the imported fields is enough to enable the export again.
            Assert.True(layouts.ExportArrangementCommand.CanExecute(null), layouts.StatusText);
        });
    }

    [Fact]
    public async Task Catalog_window_loads_the_cache_on_opening_searches_plates_and_sends_one_to_the_library()
    {
        using var lib = new PlateLibrary();
        // Two plates with the same experiment prefix, so the catalog should fold them into one
        // experiment.
        lib.AddPlate("FAB123P1", "A - 1");
        lib.AddPlate("FAB123P2", "A - 1");
        string store = Path.Combine(lib.Root, "store");
        await CommandRun.OnUi(async () =>
        {
            // A real window is shown because the catalog opens as a window owned by it.
            var window = new FiveAvalonia.MainWindow();
            var main = (MainWindowViewModel)window.DataContext!;
            window.Show();
            try
            {
                // Polls up to 200 times at 20 ms (about 4 s) and returns quietly on timeout; the
                // assertions that follow report the failure.
                async Task Until(Func<bool> done) { for (int i = 0; i < 200 && !done(); i++) await Task.Delay(20); }
                async Task<ExperimentCatalogViewModel> OpenCatalog()
                {
                    // The owned-window count taken before the command is how the new catalog
                    // window is detected.
                    int before = window.OwnedWindows.Count;
                    main.RunCatalogCommand.Execute(null);
                    await Until(() => window.OwnedWindows.Count > before);
                    var opened = (ExperimentCatalogViewModel)window.OwnedWindows[^1].DataContext!;
                    // Opening the window starts a cache load; waiting for IsBusy to clear makes
                    // Results and StatusText settled.
                    await Until(() => !opened.IsBusy);
                    return opened;
                }
                main.OutputFolderPath = Path.Combine(lib.Root, "out");
                var catalog = await OpenCatalog();
                catalog.Roots = lib.Root;
                // A store folder that does not exist gives the no-cache message.
                catalog.StorePath = Path.Combine(lib.Root, "nothing");
                catalog.GoogleEnabled = false;
                await catalog.LoadCacheCommand.RunAsync();
                Assert.Equal("No cache exists yet. Configure roots and choose Refresh catalog.", catalog.StatusText);
                catalog.StorePath = store;
                // Refresh scans Roots and writes the cache into the real store path.
                await catalog.RefreshCommand.RunAsync();
                // Closing the catalog means the reopened one can only get its roots and store from
                // the main window.
                window.OwnedWindows[^1].Close();

                // Reopened, the window keeps the roots and store the main window saved and loads the cache on opening; each row shows its plate.
                catalog = await OpenCatalog();
                Assert.Equal((lib.Root, store), (catalog.Roots, catalog.StorePath));
                // Each result row carries one plate in its Plates text.
                Assert.Equal(["FAB123P1", "FAB123P2"], catalog.Results.Select(r => r.Plates));
                var catalogWindow = window.OwnedWindows[^1];
                // Forces a layout pass, then collects every TextBlock's text, so the check covers
                // what is drawn, not just the bound collection.
                List<string?> Shown() { catalogWindow.UpdateLayout(); return catalogWindow.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().Select(t => t.Text).ToList(); }
                await Until(() => Shown().Contains("FAB123P2")); // the list lays its rows out after the results arrive
                var shown = Shown();
                Assert.True(shown.Contains("FAB123P1") && shown.Contains("FAB123P2") && shown.Contains(catalog.SnapshotDetails), string.Join("|", shown));
                // Both plates count as a single experiment in the snapshot line.
                Assert.StartsWith("1 experiments; updated", catalog.SnapshotDetails);

                // The query is lower case with a space, yet it narrows the list to the one P2 row.
                catalog.Query = "fab123 p2";
                var row = Assert.Single(catalog.Results);
                // The send command stays disabled until a row is selected.
                Assert.False(catalog.UseInLibraryCommand.CanExecute(null));
                catalog.SelectedResult = row;
                await catalog.UseInLibraryCommand.RunAsync();
                Assert.Equal("Sent FAB123 / FAB123P2 to the Library source and filter.", catalog.StatusText);
                // Sending sets the main window's source folder to the root and its search text to
                // the plate id.
                Assert.Equal((lib.Root, "FAB123P2"), (main.SelectedFolderPath, main.SearchText));
                Assert.StartsWith("Catalog selected FAB123 / FAB123P2.", main.StatusMessage);
                await main.RefreshLibraryCommand.RunAsync();
                Assert.Equal("FAB123P2", main.Plates[0].PlateId); // the library's search ranks the sent plate first
            }
            finally { window.Close(); }
        });
    }
}
