/*
 * Two end-to-end UI tests, each run on the UI thread through CommandRun.OnUi. The first builds a
 * library plate with an ImageCheck XML of two reviewed rafts and a SEG object table of two
 * classified cells. It then opens the annotation check window and drives paging, reclassing from a
 * context menu, commit, crop export, pick-plate creation and clearing of picked tags, checking the
 * XML and exported files after each step. The second opens a two-time-point plate in the main
 * window, starts calibration, and drives the FOV histogram and ROI labels windows through their
 * menu items before saving ROI measurements. Both close their windows in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using FiveAvalonia;
using FiveAvalonia.ViewModels;

namespace FIVE.Tests.MainWindowJobs;

/// <summary>
/// Tests in the MainWindowJobs collection run one at a time.
/// </summary>
[Collection("MainWindowJobs")]
public sealed class CheckJobsTests
{
    [Fact]
    public async Task Annotation_check_window_pages_reclasses_exports_and_makes_a_pick_plate()
    {
        using var lib = new PlateLibrary();
        // AddPlate returns the plate folder, which receives the ImageCheck XML and the SEG output
        // below.
        string plate = lib.AddPlate("PLATE1", "B - 3");
        // Two rafts a reviewer marked Live (CMS raft IDs), then the SEG classifier's two cells join them.
        static string Raft(string id, double at) => $"""<ImageCheck_Point><PixelX_Fraction>{at}</PixelX_Fraction><PixelY_Fraction>{at}</PixelY_Fraction><Well_Row>B</Well_Row><Well_Col>3</Well_Col><FOV>0</FOV><RaftID>{id}</RaftID><PlateID>PLATE1</PlateID><Annotations><ImageCheck_Annotation><Name>Review</Name><Value xsi:type="xsd:string">Live</Value><Scope>Raft</Scope></ImageCheck_Annotation></Annotations></ImageCheck_Point>""";
        // The test later reloads this XML file to check the committed relabel and the PickPlate
        // tags.
        File.WriteAllText(Path.Combine(plate, "ImageCheckList B - 3.XML"), $"""<ImageCheck_PointList xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema"><Name>{plate}</Name><Well>B - 3</Well><Points>{Raft("B2C3", 0.3)}{Raft("B4C2", 0.7)}</Points></ImageCheck_PointList>""");
        string textData = Directory.CreateDirectory(Path.Combine(plate, "Seg", "Seg_1.0_1", "TextData")).FullName;
        // Two SEG cells on the same well and field: object 1 classed Live at (120, 120) and object
        // 2 classed Dead at (60, 60).
        File.WriteAllLines(Path.Combine(textData, "SegObjsCell_PLATE1.txt"), [
            "PlateID\tWELL LABEL\tFOV\tOBJECT ID\tNUCLEI CENTER OF GRAVITY X WV1\tNUCLEI CENTER OF GRAVITY Y WV1\tCLASS NAME\tCLASS PROBABILITY",
            "PLATE1\tB - 3\t0\t1\t120\t120\tLive\t0.9",
            "PLATE1\tB - 3\t0\t2\t60\t60\tDead\t0.8"]);
        // NoDialogs answers folder prompts with Folder; the test changes Folder before each export
        // so every export lands in its own folder, and later sets FieldValues and Confirm for the
        // pick-plate and clear prompts.
        var dialogs = new NoDialogs { Folder = Path.Combine(lib.Root, "crops") };
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel(dialogs);
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            // The plate list is filled by the refresh, so Plates.Single() below depends on the
            // library holding only this plate.
            await vm.RefreshLibraryCommand.RunAsync();
            vm.SelectOnlyPlate(vm.Plates.Single());
            // The SEG import must run before the check so that the two cells join the two reviewed
            // rafts.
            await vm.ImportSegAnnotationsCommand.RunAsync();
            AnnotationCheckViewModel? check = null;
            // The check command hands its view model out through this event, so the handler is
            // attached before the command runs; otherwise check stays null.
            vm.OpenAnnotationCheckRequested += c => check = c;
            await vm.CheckAnnotationsCommand.RunAsync();
            // The window is shown so that its tiles get visual buttons and layout positions, which
            // Press needs.
            var window = new AnnotationCheckWindow { DataContext = check };
            window.Show();
            try
            {
                // Entries mixes header rows with tiles, hence the filter: 2 reviewed rafts + 2 SEG
                // cells = 4 tiles.
                Assert.Equal(4, check!.Entries.Count(e => !e.IsHeader));

                // Pages of two: Next shows the other two, Prev comes back.
                check.PageSizeText = "2";
                // A new page size takes effect only when the search is applied.
                await check.ApplySearchCommand.RunAsync();
                var first = check.Entries.Where(e => !e.IsHeader).Select(e => e.Record!.Raft.RaftID).ToList();
                Assert.Equal(2, first.Count);
                await check.NextPageCommand.RunAsync();
                var second = check.Entries.Where(e => !e.IsHeader).Select(e => e.Record!.Raft.RaftID).ToList();
                Assert.Equal(2, second.Count);
                // Four tiles in pages of two make exactly two pages: the second holds the two
                // tiles the first did not, and Next is disabled on it.
                Assert.Empty(first.Intersect(second));
                Assert.False(check.NextPageCommand.CanExecute(null));
                await check.PreviousPageCommand.RunAsync();
                Assert.Equal(first, check.Entries.Where(e => !e.IsHeader).Select(e => e.Record!.Raft.RaftID));

                // A page of 10 puts all four tiles on one page, so Press can find any of them.
                check.PageSizeText = "10";
                await check.ApplySearchCommand.RunAsync();

                // Press runs a layout pass so the tile's button exists and has a position, finds
                // the button bound to the tile, and presses and releases the given mouse button 10
                // px inside it in window coordinates.
                Button Press(AnnotationCheckTileViewModel tile, MouseButton mouse)
                {
                    window.UpdateLayout();
                    var button = window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext == tile);
                    var at = button.TranslatePoint(new(10, 10), window)!.Value;
                    window.MouseDown(at, mouse);
                    window.MouseUp(at, mouse);
                    return button;
                }

                // Right-click the Dead cell, choose Live from its menu and commit: its saved annotation now says Live,
                // marked as overridden.
                var menu = Press(check.Entries.Single(t => t.Record?.OriginalAnnotation == "Dead"), MouseButton.Right).ContextMenu!;
                // The right click alone must open the tile's context menu.
                Assert.True(menu.IsOpen);
                // The Live item's command is run directly rather than clicked, then the menu is
                // closed by hand.
                menu.Items.OfType<MenuItem>().Single(m => m.Header as string == "Live").Command!.Execute(null);
                menu.Close();
                await check.CommitEditsCommand.RunAsync();
                Assert.Equal("Committed 1 annotation edit(s) to 1 ImageCheck XML file(s).", check.StatusText);
                var saved = FIVE.ImageCheck.ImageCheck_PointList.Load(Path.Combine(plate, "ImageCheckList B - 3.XML"));
                // ObjectID 2 is the cell the SEG table classed Dead.
                var recast = saved.Points.Single(p => p.ObjectID == "2").Annotations.Single();
                Assert.Equal(("Live", "ManualOverride"), (recast.Value as string, recast.Origin.ToString()));

                // A left click on a tile selects it; Export Selection writes that one crop, Export Annotations all four.
                var tile = check.Entries.First(e => !e.IsHeader);
                // A left click selects exactly one tile.
                Press(tile, MouseButton.Left);
                Assert.Equal(1, check.SelectedCount);
                dialogs.Folder = Path.Combine(lib.Root, "selection");
                await check.ExportSelectionCommand.RunAsync();
                // The crop file is named plate.well.raftID.FOV.bmp and goes under a folder named
                // for its class.
                Assert.Equal([$"PLATE1.B - 3.{tile.Record!.Raft.RaftID}.0.bmp"], Directory.GetFiles(Path.Combine(dialogs.Folder, "Live")).Select(Path.GetFileName));
                dialogs.Folder = Path.Combine(lib.Root, "crops");
                await check.SaveAnnotationsCommand.RunAsync();
                Assert.StartsWith("Saved 4 crop image(s)", check.StatusText);
                // All four crops land in Live because the Dead cell was recast as Live and
                // committed above.
                Assert.Equal(4, Directory.GetFiles(Path.Combine(dialogs.Folder, "Live"), "*.bmp").Length);

                // Make Pick Plate lists the two CMS rafts (not the SEG cells), writes the CMS plate map from the
                // shipped template, copies it to the CMS folder, and tags the rafts picked; a second pick finds none left.
                string picks = Path.Combine(lib.Root, "picks"), cms = Path.Combine(lib.Root, "cms");
                // These values answer the pick-plate field prompt: plate name, local folder and
                // CMS copy folder.
                dialogs.FieldValues = new Dictionary<string, string> { ["Pick Plate Name"] = "PLATE1P1", ["Local Pick Folder"] = picks, ["CMS Pick-List Copy Folder"] = cms };
                await check.MakePickPlateCommand.RunAsync();
                Assert.StartsWith("Pick plate PLATE1P1: wrote 2 raft(s)", check.StatusText);
                string list = File.ReadAllText(Path.Combine(picks, "PLATE1P1.txt"));
                Assert.True(list.Contains("B2C3") && list.Contains("B4C2") && !list.Contains("nr0"), list);
                // Exactly one CMS plate map matching this pattern is written to the local folder,
                // and a copy must sit under the A1 folder of the CMS copy folder.
                string map = Assert.Single(Directory.GetFiles(picks, "CMSPlateMap__A1_P1_*.xlsx"));
                Assert.True(File.Exists(Path.Combine(cms, "A1", Path.GetFileName(map))), check.StatusText);
                // Picked rafts are tagged in the same ImageCheck XML with the pick plate's name.
                Assert.Contains("PickPlate=PLATE1P1", File.ReadAllText(Path.Combine(plate, "ImageCheckList B - 3.XML")));
                // The two picked rafts leave the list, leaving the two SEG cells.
                Assert.Equal(2, check.Entries.Count(e => !e.IsHeader));
                await check.MakePickPlateCommand.RunAsync();
                Assert.Equal("No eligible unpicked CMS rafts matched the current filter.", check.StatusText);
                // Clear Picked Markers (confirmed) takes the tags off and the two rafts come back.
                dialogs.Confirm = true;
                // Confirm answers the confirmation prompt so that the clear goes ahead.
                await check.ClearPickedCommand.RunAsync();
                Assert.Equal(4, check.Entries.Count(e => !e.IsHeader));
                Assert.DoesNotContain("PickPlate=", File.ReadAllText(Path.Combine(plate, "ImageCheckList B - 3.XML")));

                // With the Live class filter on, a tile relabelled Dead but not committed leaves the saved set as it leaves the screen.
                check.AvailableClasses.Single(c => c.Label == "Live").IsSelected = true;
                await check.ApplySearchCommand.RunAsync();
                // SelectAnnotation returns true once the tile's label is changed; nothing is
                // committed.
                Assert.True(check.Entries.First(e => !e.IsHeader).SelectAnnotation("Dead"));
                dialogs.Folder = Path.Combine(lib.Root, "filtered");
                await check.SaveAnnotationsCommand.RunAsync();
                // 4 Live tiles − 1 relabelled Dead = 3 crops, and no Dead folder is made for the
                // relabelled one.
                Assert.StartsWith("Saved 3 crop image(s)", check.StatusText);
                Assert.False(Directory.Exists(Path.Combine(dialogs.Folder, "Dead")));
            }
            finally { window.Close(); }
        });
    }

    [Fact]
    public async Task Raft_window_fov_histogram_counts_the_field_and_roi_labels_are_edited_applied_and_saved()
    {
        // The plate has two time points, so each ROI is measured once per time point.
        using var plate = new FIVE.Tests.App.TestPlate(timePoints: 2);
        // The first time point's field: three quarters at 200, the bottom quarter at 3000.
        using (var field = new OpenCvSharp.Mat(64, 64, OpenCvSharp.MatType.CV_16UC1, new OpenCvSharp.Scalar(200)))
        {
            // Rows 48–63 are the bottom quarter of the 64-row field.
            field.RowRange(48, 64).SetTo(new OpenCvSharp.Scalar(3000));
            OpenCvSharp.Cv2.ImWrite(Path.Combine(plate.Dir, "B - 3(fld 1 wv DAPI - t0).tif"), field);
        }
        string roiPath = Path.Combine(plate.Dir, "rois.json");
        // One rectangle ROI from (5, 5) to (30, 30) on field 0 of well B - 3, sized to the 64 × 64
        // image.
        File.WriteAllText(roiPath, """{"Regions":[{"Id":1,"Well":"B - 3","Fov":0,"ImageWidth":64,"ImageHeight":64,"Shape":"Rectangle","Vertices":[[5,5],[30,5],[30,30],[5,30]]}]}""");
        // Until polls every 25 ms for at most 400 tries (about 10 s) and returns without failing;
        // the asserts after it catch a timeout.
        static async Task Until(Func<bool> done) { for (int i = 0; i < 400 && !done(); i++) await Task.Delay(25); }
        await CommandRun.OnUi(async () =>
        {
            var main = new MainWindow();
            var vm = (MainWindowViewModel)main.DataContext!;
            main.Show();
            try
            {
                // The library list is replaced by the test plate alone, selected, so calibration
                // opens on it.
                vm.Plates.Clear();
                vm.Plates.Add(new PlateRow(plate.Open()) { IsSelected = true });
                // The calibration window opens asynchronously, hence the wait for an owned window.
                vm.CalibrateCommand.Execute(null);
                await Until(() => main.OwnedWindows.Count > 0);
                var window = Assert.IsType<RaftCalibrationWindow>(Assert.Single(main.OwnedWindows));
                var raft = (RaftCalibrationViewModel)window.DataContext!;
                // The histogram needs a tile with its image loaded, so the test waits for the
                // first tile's buffer.
                await Until(() => raft.Tiles.Count > 0 && raft.Tiles[0].ImageBuffer is not null);
                void Click(string header) => window.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == header)
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

                // View FOV Histogram with no locked zoom says so and opens nothing; locked on the field, it counts
                // every pixel of its 16-bit source.
                Click("View FOV Histogram");
                // Without a locked zoom location the command only sets a status and opens no
                // window.
                Assert.Equal("Lock a zoom location before viewing its source FOV histogram.", raft.Status);
                Assert.Empty(window.OwnedWindows);
                raft.IsViewLockEnabled = true;
                // The zoom preview is set on the first tile, and the hover lock is advanced with a
                // time a minute ahead so that the lock takes hold before the histogram is
                // requested.
                raft.UpdateZoomPreview(raft.Tiles[0], 10, 10, 64, 64);
                raft.AdvanceZoomHoverLock(DateTime.UtcNow.AddMinutes(1));
                Click("View FOV Histogram");
                await Until(() => window.OwnedWindows.Count > 0);
                var histogram = Assert.IsType<HistogramWindow>(Assert.Single(window.OwnedWindows));
                // The snapshot is read from the window's private _snapshot field through
                // reflection.
                var shown = (FIVE.RaftCal.Services.HistogramSnapshot)typeof(HistogramWindow).GetField("_snapshot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(histogram)!;
                Assert.Equal("FOV Histogram - B - 3(fld 1 wv DAPI - t0).tif", histogram.Title);
                // 4096 = 64 × 64 pixels; three quarters are 200, so the median is 200, and the
                // mean is (3 × 200 + 3000) / 4 = 900.
                Assert.Equal((4096L, 200, 200, 900.0, 3000), (shown.PixelCount, shown.Minimum, shown.Median, shown.Mean, shown.Maximum));
                Assert.NotNull(histogram.GetLogicalDescendants().OfType<Image>().Single().Source);
                histogram.Close();

                // ROI Labels: name the ROI, add a class (it goes to the selected ROI; the same name again is reused),
                // Apply, then Measure & Save keeps the name and class with the plate.
                await Until(() => raft.HasTimeSeries && raft.SelectedWell is not null);
                // Time regions mode is switched on before ROIs are imported or reset.
                raft.TimeRegionsMode = true;
                // Reset Time Regions with nothing saved yet drops the unsaved ROI.
                raft.ImportTimeRegionDefinition(roiPath, replace: true, loadSettings: false);
                // Nothing has been saved yet, so the reset leaves no ROI at all.
                raft.ResetTimeRegionsCommand.Execute(null);
                Assert.Empty(raft.TimeRegions);
                raft.ImportTimeRegionDefinition(roiPath, replace: true, loadSettings: false);
                Click("ROI Labels...");
                await Until(() => window.OwnedWindows.Count > 0);
                var labelsWindow = Assert.IsType<TimeRegionLabelsWindow>(Assert.Single(window.OwnedWindows));
                var labels = (TimeRegionLabelsViewModel)labelsWindow.DataContext!;
                var row = Assert.Single(labels.Rows);
                row.Name = "Left patch";
                // A new class is given to the selected row, so the row is selected first.
                labels.SelectedRow = row;
                labels.NewClassName = "Tumour";
                labels.AddClassCommand.Execute(null);
                Assert.Equal(("Tumour", "Added Tumour to this plate's classes."), (row.SelectedClass.Value, labels.ClassStatus));
                // Differing only in case and a trailing space, this name must match the existing
                // Tumour class rather than add a second one.
                labels.NewClassName = "tumour ";
                labels.AddClassCommand.Execute(null);
                Assert.Equal("Using the existing Tumour class.", labels.ClassStatus);
                // Apply hands the labels back to the calibration view model, which reports the
                // update in TimeRegionStatus.
                labelsWindow.FindControl<Button>("ApplyLabels")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Until(() => raft.TimeRegionStatus.StartsWith("Updated"));
                Assert.StartsWith("Updated labels for 1 ROI(s).", raft.TimeRegionStatus);
                await raft.SaveTimeRegionsCommand.RunAsync();
                // One ROI measured at two time points gives 2 rows.
                Assert.StartsWith("Saved 1 ROI(s), 2 rows", raft.TimeRegionStatus);
                var table = File.ReadAllLines(Assert.Single(Directory.GetFiles(raft.TimeRegionSavedFolder, "SegROI_*.txt")));
                // Both data rows, after the header, carry the ROI name and end with its class.
                Assert.Equal(2, table.Skip(1).Count(l => l.Contains("\tLeft patch\t") && l.EndsWith("\tTumour")));
            }
            finally { main.Close(); }
        });
    }
}
