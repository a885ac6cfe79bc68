using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using FIVE.RaftCal.Primitives;
using FiveAvalonia;
using FiveAvalonia.ViewModels;
using OpenCvSharp;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class RaftJobsTests
{
    [Fact]
    public async Task Raft_calibration_from_three_picks_shows_the_raft_grid_saves_and_exports_raft_crops()
    {
        using var lib = new PlateLibrary();
        string plate = lib.AddPlate("PLATE1", "B - 3");
        // The field shows raft walls every 48 px (24 um) from 16 px: whole rafts 1-5 with centres at 40, 88 ... 232 px.
        // The raft row index runs along x and the column index along y, the layout XDCE_Image.RefreshRafts probes for.
        using (var rafts = new Mat(256, 256, MatType.CV_16UC1, new Scalar(300)))
        {
            for (int wall = 16; wall < 256; wall += 48)
            {
                Cv2.Line(rafts, new Point(wall, 0), new Point(wall, 255), new Scalar(4000), 3);
                Cv2.Line(rafts, new Point(0, wall), new Point(255, wall), new Scalar(4000), 3);
            }
            Cv2.ImWrite(Path.Combine(plate, "B - 3(fld 1 wv DAPI).tif"), rafts);
        }
        string output = Path.Combine(lib.Root, "out");
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel(new NoDialogs { FieldValues = new Dictionary<string, string> { ["Output Folder"] = output } });
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = output;
            await vm.RefreshLibraryCommand.RunAsync();
            vm.SelectOnlyPlate(vm.Plates.Single());
            RaftCalibrationViewModel? raft = null;
            vm.OpenRaftCalibrationRequested += r => raft = r;
            await vm.CalibrateCommand.RunAsync();
            var window = new RaftCalibrationWindow { DataContext = raft };
            window.Show();
            try
            {
                async Task<RaftTilePreview> Loaded(Func<RaftTilePreview, bool> done)
                {
                    for (int i = 0; i < 400 && !raft!.Tiles.Any(t => t.ImageBuffer is not null && done(t)); i++) await Task.Delay(25);
                    return raft!.Tiles.First(t => t.ImageBuffer is not null && done(t));
                }
                var tile = await Loaded(_ => true);

                // Calibrate: tick Calibrate, then type each raft's ID in the window's raft-ID box and click its centre on
                // the field: the lower left, upper left and upper right; the fourth is inferred. A third raft off the
                // upper left's axis (A5A5) is refused.
                void Click(Avalonia.Controls.Control control, Avalonia.Point at)
                {
                    var p = Avalonia.VisualExtensions.TranslatePoint(control, at, window)!.Value;
                    window.MouseDown(p, MouseButton.Left);
                    window.MouseUp(p, MouseButton.Left);
                }
                window.UpdateLayout();
                var calibrate = window.GetVisualDescendants().OfType<Avalonia.Controls.CheckBox>().Single(c => c.Content as string == "Calibrate");
                Click(calibrate, new Avalonia.Point(8, calibrate.Bounds.Height / 2));
                Assert.True(raft.CalibrationMode, raft.Status);
                var said = new List<string>();
                foreach (var (id, x, y) in new[] { ("A1A5", 40, 232), ("A1A1", 40, 40), ("A5A5", 232, 232), ("A5A1", 232, 40) })
                {
                    window.UpdateLayout();
                    var box = window.GetVisualDescendants().OfType<Avalonia.Controls.TextBox>().Single(t => t.Name == "RaftIdToSaveBox");
                    box.Focus();
                    box.SelectAll();
                    window.KeyTextInput(id);
                    // The field the window shows (the full-size tile of this one-field well).
                    var surface = window.GetVisualDescendants().OfType<Avalonia.Controls.Border>()
                        .Single(b => b.Classes.Contains("tileSurface") && b.IsEffectivelyVisible);
                    var image = ((RaftTilePreview)surface.DataContext!).ImageBuffer!;
                    double scale = Math.Min(surface.Bounds.Width / image.Width, surface.Bounds.Height / image.Height);
                    Click(surface, new Avalonia.Point((surface.Bounds.Width - image.Width * scale) / 2 + x * scale,
                                                      (surface.Bounds.Height - image.Height * scale) / 2 + y * scale));
                    said.Add(raft.Status);
                }
                Assert.StartsWith("Please select a raft above the previous point", said[2]);
                Assert.True(raft.HasCompletedCalibration, raft.Status);

                // The overlay (See Calibration) labels every raft of the field from the calibration.
                Assert.True(raft.SeeCalibrationMode, raft.Status);
                tile = await Loaded(t => t.DrawCommands.OfType<DrawText>().Any());
                var labels = tile.DrawCommands.OfType<DrawText>().Select(t => t.Value).ToList();
                Assert.Contains("A3A3", labels);
                Assert.Contains("A5A5", labels);

                // A plate of one field a well opens that field at full size, in place of the 2x2 grid.
                Assert.True(raft.IsFullscreen, raft.Status);
                window.UpdateLayout();
                var full = window.GetVisualDescendants().OfType<Avalonia.Controls.ContentControl>().Single(c => c.Content is RaftTilePreview);
                Assert.True(full.IsEffectivelyVisible && full.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any(i => i.Source is not null));
                raft.ExitFullscreen();

                raft.SaveCalibrationCommand.Execute(null);
                string saved = Path.Combine(plate, "RaftCalibration B - 3.XML");
                Assert.True(File.Exists(saved) && FIVE.FOVtoRaftID.CalibrationRafts.Load(saved).Calibrated, raft.Status);

                await raft.ExportRaftsCommand.RunAsync();
                var crops = Directory.GetFiles(Path.Combine(output, "RaftExport", "PLATE1")).Select(Path.GetFileName).ToList();
                // Every whole raft is cut out but A5A5, a corner fiducial (left out by default).
                for (int r = 1; r <= 5; r++)
                    for (int c = 1; c <= 5; c++)
                        Assert.True(crops.Any(f => f!.Contains($"_A{r}A{c}_")) != (r == 5 && c == 5), $"A{r}A{c}: {raft.Status}\n{string.Join("\n", crops)}");
                // A whole raft is cut at its calibrated size (48 px), walls at its edges, dark inside.
                using var crop = Cv2.ImRead(Path.Combine(output, "RaftExport", "PLATE1", crops.Single(f => f!.Contains("_A3A3_"))!), ImreadModes.Grayscale);
                Assert.Equal((48, 48), (crop.Width, crop.Height));
                Assert.True(crop.At<byte>(24, 0) > 4 * crop.At<byte>(24, 24), $"{crop.At<byte>(24, 0)} {crop.At<byte>(24, 24)}");
            }
            finally { window.Close(); }
        });
    }

    /// <summary>Opens the plate window as Plates > Calibrate does, on the plate, and waits for its first field.</summary>
    private static async Task<(MainWindow Main, RaftCalibrationWindow Window, RaftCalibrationViewModel Raft)> OpenPlateWindow(FIVE.Tests.App.TestPlate plate)
    {
        var main = new MainWindow();
        var vm = (MainWindowViewModel)main.DataContext!;
        main.Show();
        vm.Plates.Clear();
        vm.Plates.Add(new PlateRow(plate.Open()) { IsSelected = true });
        vm.CalibrateCommand.Execute(null);
        for (int i = 0; i < 400 && main.OwnedWindows.Count == 0; i++) await Task.Delay(25);
        var window = Assert.IsType<RaftCalibrationWindow>(Assert.Single(main.OwnedWindows));
        var raft = (RaftCalibrationViewModel)window.DataContext!;
        for (int i = 0; i < 400 && !(raft.HasTimeSeries && raft.Tiles.Count > 0 && raft.Tiles[0].ImageBuffer is not null); i++) await Task.Delay(25);
        window.UpdateLayout();
        return (main, window, raft);
    }

    [Fact]
    public async Task Rois_box_in_the_windowed_rail_is_ticked_by_a_mouse_click()
    {
        using var plate = new FIVE.Tests.App.TestPlate(timePoints: 2);
        await CommandRun.OnUi(async () =>
        {
            var (main, window, raft) = await OpenPlateWindow(plate);
            try
            {
                var rois = window.GetVisualDescendants().OfType<Avalonia.Controls.CheckBox>().Single(c => c.Content as string == "ROIs");
                var centre = Avalonia.VisualExtensions.TranslatePoint(rois, new Avalonia.Point(rois.Bounds.Width / 2, rois.Bounds.Height / 2), window)!.Value;
                window.MouseDown(centre, MouseButton.Left);
                window.MouseUp(centre, MouseButton.Left);
                Assert.True(raft.TimeRegionsMode, $"{raft.Status} ROIs at {centre}, rail {raft.LeftRailWidth}");
            }
            finally { main.Close(); }
        });
    }
}
