/*
 * Runs the raft-calibration window jobs on the headless UI. One test does a full calibration from
 * typed IDs and mouse clicks, then saves it and exports raft crops; others cover the rail controls
 * (ROIs box, wavelength format toggles, clipping), ROI import across time points, zoom, and the
 * slide show. Two checks need no window: one on folder checkout markers and one on wavelength
 * threshold text. Window tests open through PlateLibrary.Calibrate on a library plate or through
 * OpenPlateWindow on a TestPlate time series, then poll tiles until their image buffers arrive.
 * Input goes through headless MouseDown/MouseUp and KeyTextInput at points translated into window
 * coordinates, and menu items are fired by raising Click.
 */
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using FIVE.RaftCal.Primitives;
using FiveAvalonia;
using FiveAvalonia.ViewModels;
using OpenCvSharp;

namespace FIVE.Tests.MainWindowJobs;

/// <summary>
/// Shares the serial job collection with the other main-window job tests.
/// </summary>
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
            // Walls fall at 16, 64, 112, 160 and 208 px, drawn 3 px thick at 4000 on a 300
            // background, so raft centres sit halfway between them.
            for (int wall = 16; wall < 256; wall += 48)
            {
                Cv2.Line(rafts, new Point(wall, 0), new Point(wall, 255), new Scalar(4000), 3);
                Cv2.Line(rafts, new Point(0, wall), new Point(255, wall), new Scalar(4000), 3);
            }
            // Overwrites the disc image AddPlate wrote for this well.
            Cv2.ImWrite(Path.Combine(plate, "B - 3(fld 1 wv DAPI).tif"), rafts);
        }
        string output = Path.Combine(lib.Root, "out");
        await CommandRun.OnUi(async () =>
        {
            // Any field-editor dialog is answered with this Output Folder value.
            var vm = PlateLibrary.NewViewModel(new NoDialogs { FieldValues = new Dictionary<string, string> { ["Output Folder"] = output } });
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = output;
            var (window, raft) = await PlateLibrary.Calibrate(vm);
            try
            {
                // Polls up to 400 times at 25 ms (10 s) for a tile with pixels that meets done;
                // First throws if none appears.
                async Task<RaftTilePreview> Loaded(Func<RaftTilePreview, bool> done)
                {
                    for (int i = 0; i < 400 && !raft.Tiles.Any(t => t.ImageBuffer is not null && done(t)); i++) await Task.Delay(25);
                    return raft.Tiles.First(t => t.ImageBuffer is not null && done(t));
                }
                var tile = await Loaded(_ => true);

                // Calibrate: tick Calibrate, then type each raft's ID in the window's raft-ID box and click its centre on
                // the field: the lower left, upper left and upper right; the fourth is inferred. A third raft off the
                // upper left's axis (A5A5) is refused.
                void Click(Avalonia.Controls.Control control, Avalonia.Point at)
                {
                    // Headless mouse input is given to the window, so the control-local point is
                    // translated into window coordinates.
                    var p = Avalonia.VisualExtensions.TranslatePoint(control, at, window)!.Value;
                    window.MouseDown(p, MouseButton.Left);
                    window.MouseUp(p, MouseButton.Left);
                }
                window.UpdateLayout();
                var calibrate = window.GetVisualDescendants().OfType<Avalonia.Controls.CheckBox>().Single(c => c.Content as string == "Calibrate");
                // 8 px in from the left and halfway down lands on the box itself, not its label.
                Click(calibrate, new Avalonia.Point(8, calibrate.Bounds.Height / 2));
                Assert.True(raft.CalibrationMode, raft.Status);
                var said = new List<string>();
                // Each raft id pairs with its centre in field pixels, with x giving the row and y
                // the column; the third pick (A5A5) is the one expected to be refused.
                foreach (var (id, x, y) in new[] { ("A1A5", 40, 232), ("A1A1", 40, 40), ("A5A5", 232, 232), ("A5A1", 232, 40) })
                {
                    window.UpdateLayout();
                    var box = window.GetVisualDescendants().OfType<Avalonia.Controls.TextBox>().Single(t => t.Name == "RaftIdToSaveBox");
                    // Focus and SelectAll make the typed id replace the previous one.
                    box.Focus();
                    box.SelectAll();
                    window.KeyTextInput(id);
                    // The field the window shows (the full-size tile of this one-field well).
                    var surface = window.GetVisualDescendants().OfType<Avalonia.Controls.Border>()
                        .Single(b => b.Classes.Contains("tileSurface") && b.IsEffectivelyVisible);
                    var image = ((RaftTilePreview)surface.DataContext!).ImageBuffer!;
                    // The image is fitted uniformly and centred; for example, a 512 x 400 surface
                    // gives scale 400/256 = 1.5625 and a 56 px left margin, so pixel x 40 is
                    // clicked at 56 + 62.5 = 118.5.
                    double scale = Math.Min(surface.Bounds.Width / image.Width, surface.Bounds.Height / image.Height);
                    Click(surface, new Avalonia.Point((surface.Bounds.Width - image.Width * scale) / 2 + x * scale,
                                                      (surface.Bounds.Height - image.Height * scale) / 2 + y * scale));
                    said.Add(raft.Status);
                }
                // said[2] is the status after the A5A5 click.
                Assert.StartsWith("Please select a raft to the right of the previous point", said[2]);
                // The three accepted picks complete the calibration even though one pick was
                // refused.
                Assert.True(raft.HasCompletedCalibration, raft.Status);

                // The overlay (See Calibration) labels every raft of the field from the calibration.
                Assert.True(raft.SeeCalibrationMode, raft.Status);
                // Waits for a tile redrawn with text overlay commands.
                tile = await Loaded(t => t.DrawCommands.OfType<DrawText>().Any());
                var labels = tile.DrawCommands.OfType<DrawText>().Select(t => t.Value).ToList();
                Assert.Contains("A3A3", labels);
                Assert.Contains("A5A5", labels);

                // A plate of one field a well opens that field at full size, in place of the 2x2 grid.
                Assert.True(raft.IsFullscreen, raft.Status);
                window.UpdateLayout();
                // The full-size view is the ContentControl hosting the tile preview; it must be
                // visible with an image loaded.
                var full = window.GetVisualDescendants().OfType<Avalonia.Controls.ContentControl>().Single(c => c.Content is RaftTilePreview);
                Assert.True(full.IsEffectivelyVisible && full.GetVisualDescendants().OfType<Avalonia.Controls.Image>().Any(i => i.Source is not null));
                raft.ExitFullscreen();

                raft.SaveCalibrationCommand.Execute(null);
                // The calibration is saved beside the plate images, named by well.
                string saved = Path.Combine(plate, "RaftCalibration B - 3.XML");
                Assert.True(File.Exists(saved) && FIVE.FOVtoRaftID.CalibrationRafts.Load(saved).Calibrated, raft.Status);

                await raft.ExportRaftsCommand.RunAsync();
                // Crop file names contain the raft id between underscores.
                var crops = Directory.GetFiles(Path.Combine(output, "RaftExport", "PLATE1")).Select(Path.GetFileName).ToList();
                // Every whole raft is cut out but A5A5, a corner fiducial (left out by default).
                for (int r = 1; r <= 5; r++)
                    for (int c = 1; c <= 5; c++)
                        Assert.True(crops.Any(f => f!.Contains($"_A{r}A{c}_")) != (r == 5 && c == 5), $"A{r}A{c}: {raft.Status}\n{string.Join("\n", crops)}");
                // A whole raft is cut at its calibrated size (48 px), walls at its edges, dark inside.
                using var crop = Cv2.ImRead(Path.Combine(output, "RaftExport", "PLATE1", crops.Single(f => f!.Contains("_A3A3_"))!), ImreadModes.Grayscale);
                Assert.Equal((48, 48), (crop.Width, crop.Height));
                // At takes (row, column): (24, 0) is on the left wall and (24, 24) is the centre,
                // which must be over four times darker.
                Assert.True(crop.At<byte>(24, 0) > 4 * crop.At<byte>(24, 24), $"{crop.At<byte>(24, 0)} {crop.At<byte>(24, 24)}");
            }
            finally { window.Close(); }
        });
    }

    [Fact]
    public void Folder_checked_out_by_a_machine_whose_name_extends_this_ones_stays_theirs()
    {
        var folder = Directory.CreateTempSubdirectory("five-checkout-");
        try
        {
            // Lab machines PC1 and PC12: PC12's checkout is not this machine's own.
            string marker = Path.Combine(folder.FullName, ".FIVTools_RaftCal.checkout");
            // The holder is this machine's name with "2" appended, so a prefix match would wrongly
            // claim it.
            string theirs = $"pat@{Environment.MachineName}2 2024-05-01T09:00:00.0000000+00:00";
            File.WriteAllText(marker, theirs);
            // TryCheckOut returns the other holder's marker text and leaves the marker file
            // unchanged.
            Assert.Equal(theirs, new FIVE.RaftCal.Services.FolderCheckoutService().TryCheckOut(folder.FullName));
            Assert.Equal(theirs, File.ReadAllText(marker));
        }
        finally { folder.Delete(recursive: true); }
    }

    /// <summary>Opens the plate window as Plates > Calibrate does, on the plate, and waits for its first field.</summary>
    private static async Task<(MainWindow Main, RaftCalibrationWindow Window, RaftCalibrationViewModel Raft)> OpenPlateWindow(FIVE.Tests.App.TestPlate plate)
    {
        var main = new MainWindow();
        var vm = (MainWindowViewModel)main.DataContext!;
        main.Show();
        // The list is replaced by the test plate alone, selected, so Calibrate acts on it.
        vm.Plates.Clear();
        vm.Plates.Add(new PlateRow(plate.Open()) { IsSelected = true });
        vm.CalibrateCommand.Execute(null);
        // Waits up to 10 s for the owned window; Single then requires exactly one.
        for (int i = 0; i < 400 && main.OwnedWindows.Count == 0; i++) await Task.Delay(25);
        var window = Assert.IsType<RaftCalibrationWindow>(Assert.Single(main.OwnedWindows));
        var raft = (RaftCalibrationViewModel)window.DataContext!;
        // Also waits for the time series and the first tile's pixels, so callers start with a
        // loaded field.
        for (int i = 0; i < 400 && !(raft.HasTimeSeries && raft.Tiles.Count > 0 && raft.Tiles[0].ImageBuffer is not null); i++) await Task.Delay(25);
        window.UpdateLayout();
        return (main, window, raft);
    }

    /// <summary>
    /// Searches the logical tree and raises Click directly, so no menu has to be opened first.
    /// </summary>
    private static void Menu(RaftCalibrationWindow window, string header) =>
        window.GetLogicalDescendants().OfType<Avalonia.Controls.MenuItem>().First(m => m.Header as string == header)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));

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
                // The checkbox centre in window coordinates; the failure message reports it with
                // the rail width.
                var centre = Avalonia.VisualExtensions.TranslatePoint(rois, new Avalonia.Point(rois.Bounds.Width / 2, rois.Bounds.Height / 2), window)!.Value;
                window.MouseDown(centre, MouseButton.Left);
                window.MouseUp(centre, MouseButton.Left);
                Assert.True(raft.TimeRegionsMode, $"{raft.Status} ROIs at {centre}, rail {raft.LeftRailWidth}");
            }
            finally { main.Close(); }
        });
    }

    [Fact]
    public async Task Wavelength_format_toggles_switch_each_editor_and_the_drop_down_and_sliders_set_what_the_boxes_show()
    {
        using var plate = new FIVE.Tests.App.TestPlate(timePoints: 2);
        await CommandRun.OnUi(async () =>
        {
            var (main, window, raft) = await OpenPlateWindow(plate);
            try
            {
                // Every control checked below is bound to this first wavelength row.
                var row = raft.Wavelengths[0];
                // Forces a layout pass and keeps only this row's controls that are actually
                // visible, so toggled-away editors drop out.
                List<T> Shown<T>() where T : Avalonia.Controls.Control
                {
                    window.UpdateLayout();
                    return window.GetVisualDescendants().OfType<T>().Where(c => c.DataContext == row && c.IsEffectivelyVisible).ToList();
                }
                // Text of the one visible box carrying that tag; Single throws if it is missing.
                string Box(string tag) => Shown<Avalonia.Controls.TextBox>().Single(b => b.Tag as string == tag).Text!;

                // The row opens with the colour drop-down and the threshold, max and background sliders, no raw box.
                Assert.Empty(Shown<Avalonia.Controls.TextBox>().Where(b => b.Tag as string != "BrightnessEdit"));
                // The hex box shown after the colour toggle must reflect this choice.
                Shown<Avalonia.Controls.ComboBox>().Single().SelectedIndex = 2;
                var sliders = Shown<Avalonia.Controls.Slider>();
                // Per the opening comment, the sliders are threshold, max and background, in that
                // order.
                Assert.Equal(3, sliders.Count);
                sliders[2].Value = 1;
                sliders[0].Value = 120;

                Menu(window, "Toggle Color Format");
                Assert.Empty(Shown<Avalonia.Controls.ComboBox>());
                Assert.Equal("FF0000", Box("ColorHexEdit"));
                Menu(window, "Toggle Threshold Format");
                Assert.Empty(Shown<Avalonia.Controls.Slider>());
                // The raw threshold text joins the threshold and background values with a slash;
                // the background box shows the same value.
                Assert.Equal(("120/7", "7"), (Box("ThresholdEdit"), Box("BackgroundSubtractionEdit")));
                // Toggling the threshold back brings its sliders back; the background toggle then
                // leaves two sliders and shows only the background box.
                Menu(window, "Toggle Threshold Format");
                Menu(window, "Toggle Background Subtraction Format");
                Assert.Equal(2, Shown<Avalonia.Controls.Slider>().Count);
                Assert.Equal("7", Box("BackgroundSubtractionEdit"));
                Assert.DoesNotContain(Shown<Avalonia.Controls.TextBox>(), b => b.Tag as string == "ThresholdEdit");
            }
            finally { main.Close(); }
        });
    }

    [Fact]
    public async Task Clip_settings_typed_in_the_rail_preview_and_apply_clipping()
    {
        using var plate = new FIVE.Tests.App.TestPlate(timePoints: 2);
        // The first time point's field: a dim top half, a bright bottom half that the positive clip keeps.
        using (var field = new Mat(64, 64, MatType.CV_16UC1, new Scalar(8000)))
        {
            // Rows 32 to 63 are set to 30000; the top half stays at 8000.
            field.RowRange(32, 64).SetTo(new Scalar(30000));
            Cv2.ImWrite(Path.Combine(plate.Dir, "B - 3(fld 1 wv DAPI - t0).tif"), field);
        }
        // Samples one byte at the centre column, at a quarter and at three quarters of the height,
        // via row * Stride + column * BytesPerPixel.
        static (byte Top, byte Bottom) Halves(ImageBuffer b) =>
            (b.Pixels[b.Height / 4 * b.Stride + b.Width / 2 * b.BytesPerPixel], b.Pixels[b.Height * 3 / 4 * b.Stride + b.Width / 2 * b.BytesPerPixel]);
        await CommandRun.OnUi(async () =>
        {
            var (main, window, raft) = await OpenPlateWindow(plate);
            try
            {
                var before = Halves(raft.Tiles[0].ImageBuffer!);
                Assert.True(before.Top > 0 && before.Bottom > before.Top, $"{before}");

                // The box is ticked through IsChecked rather than a click.
                window.GetVisualDescendants().OfType<Avalonia.Controls.CheckBox>().Single(c => c.Content as string == "Clipping").IsChecked = true;
                window.UpdateLayout();
                // Each box is found by the start of its tooltip; typing replaces the whole text.
                foreach (var (tip, text) in new[] { ("Positive clip wavelength", "1"), ("Positive clip threshold", "128"), ("Positive clip expansion", "2") })
                {
                    var box = window.GetVisualDescendants().OfType<Avalonia.Controls.TextBox>().Single(t => (Avalonia.Controls.ToolTip.GetTip(t) as string ?? "").StartsWith(tip));
                    box.Focus();
                    box.SelectAll();
                    window.KeyTextInput(text);
                }

                Menu(window, "Preview Clipping");
                // The preview's second tile holds the clipped pixels: the dim half is cleared.
                Assert.Equal("Clipping preview displayed.", raft.Status);
                // Tiles[1] is the clipped side of the preview.
                var clipped = Halves(raft.Tiles[1].ImageBuffer!);
                Assert.True(clipped.Top == 0 && clipped.Bottom > 0, $"{clipped}");

                Menu(window, "Apply Clipping");
                // Waits for the first tile to be rebuilt with its top half cleared.
                for (int i = 0; i < 400 && !(raft.Tiles.Count > 0 && raft.Tiles[0].ImageBuffer is { } b && Halves(b).Top == 0); i++) await Task.Delay(25);
                var after = Halves(raft.Tiles[0].ImageBuffer!);
                Assert.True(after.Top == 0 && after.Bottom > 0, $"{after} {raft.Status}");
            }
            finally { main.Close(); }
        });
    }

    [Fact]
    public void Background_slider_off_keeps_the_typed_threshold_and_its_saved_text_reads_back_off()
    {
        // "100/10" sets the threshold and the background together; index 0 turns background
        // subtraction off and drops the "/10".
        var row = new WavelengthRow { ThresholdRaw = "100/10" };
        row.BackgroundSliderIndex = 0;
        Assert.Equal("100", row.ThresholdRaw);
        // The saved text "100" is loaded back with background subtraction still off.
        var loaded = new WavelengthRow { ThresholdRaw = row.ThresholdRaw };
        // Text with no slash reads back with a background of "0".
        Assert.Equal(("100", "0"), (loaded.ThresholdRaw, loaded.BackgroundSubtraction));
    }

    /// <summary>Runs the body on the plate window of a made time-series plate.</summary>
    private static Task OnPlateWindow(int timePoints, Func<RaftCalibrationViewModel, string, Task> body) => CommandRun.OnUi(async () =>
    {
        // Disposed after the finally block has closed the main window.
        using var plate = new FIVE.Tests.App.TestPlate(timePoints);
        var (main, _, raft) = await OpenPlateWindow(plate);
        try { await body(raft, plate.Dir); }
        finally { main.Close(); }
    });

    [Fact]
    public Task Rois_are_drawn_on_the_tiles_rebuilt_for_the_next_time_point() => OnPlateWindow(2, async (raft, dir) =>
    {
        string rois = Path.Combine(dir, "rois.json");
        // One rectangular ROI in well B - 3, field 0, on a 64 x 64 image.
        File.WriteAllText(rois, """{"Regions":[{"Id":1,"Well":"B - 3","Fov":0,"ImageWidth":64,"ImageHeight":64,"Shape":"Rectangle","Vertices":[[5,5],[30,5],[30,30],[5,30]]}]}""");
        // Replaces any existing regions without loading saved settings.
        raft.ImportTimeRegionDefinition(rois, replace: true, loadSettings: false);
        raft.NextTimePointCommand.Execute(null);
        // Only a tile rebuilt for time point 2 with pixels and ROI draw commands counts.
        Func<RaftTilePreview, bool> drawn = t => t.TimePoint == 2 && t.ImageBuffer is not null && t.TimeRegionCommands.Count > 0;
        for (int i = 0; i < 200 && !raft.Tiles.Any(drawn); i++) await Task.Delay(25);
        Assert.True(raft.Tiles.Any(drawn), raft.Status);
    });

    [Fact]
    public Task Zoom_starts_at_scale_one_with_zoom_in_and_out_enabled() => OnPlateWindow(2, (raft, _) =>
    {
        Assert.Equal((1.0, true, true), (raft.ZoomScale, raft.ZoomInCommand.CanExecute(null), raft.ZoomOutCommand.CanExecute(null)));
        return Task.CompletedTask;
    });

    [Fact]
    public Task Slide_show_moves_at_most_one_time_point_in_its_first_300_ms() => OnPlateWindow(8, async (raft, _) =>
    {
        // Started, given 300 ms, and checked to have reached at most time point 2.
        raft.ToggleSlideShowCommand.Execute(null);
        await Task.Delay(300);
        Assert.True(raft.IsSlideShowRunning && raft.TimePoint <= 2, raft.Status);
        // Toggled again so the show stops before the window closes.
        raft.ToggleSlideShowCommand.Execute(null);
    });
}
