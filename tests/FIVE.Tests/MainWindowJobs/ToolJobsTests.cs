/*
 * Runs four tool commands of the main-window view model against real files in a temporary plate
 * library and checks the status text and the files each command leaves. The commands are the
 * layout decode, the issue report, the hand-off to an external viewer, and model conversion
 * followed by quantization. Dialogs are replaced by NoDialogs, which is seeded with the file,
 * folder or field values to return. The helper programs are executables and scripts found under a
 * `stubs` folder above the test output. The xUnit collection keeps these tests from running
 * alongside others in "MainWindowJobs", since they change process-wide state such as environment
 * variables and the report-upload setup.
 */
using CoreImageLoader;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class ToolJobsTests
{
    [Fact]
    public async Task Tecan_decode_writes_the_layout_csvs_beside_the_picked_document()
    {
        using var lib = new PlateLibrary();
        string protocol = Path.Combine(lib.Root, "run.tdd");
        // The protocol puts fluid 1 (DrugA, 1.5) in well row 0, column 0 of a 1 x 2 plate. The
        // Randomize entry moves that well to row 0, column 1.
        File.WriteAllText(protocol, """
            <Root><Protocol>
              <Fluids><Fluid ID="1"><Name>DrugA</Name></Fluid></Fluids>
              <Plates><Plate><Rows>1</Rows><Cols>2</Cols><Name>P1</Name>
                <Wells><Well Row="0" Col="0"><Fluid ID="1">1.5</Fluid></Well></Wells>
                <Randomize><Well R="0" C="0" ToR="0" ToC="1" /></Randomize>
              </Plate></Plates>
            </Protocol></Root>
            """);
        await CommandRun.OnUi(async () =>
        {
            // A view model with no picked file shows that the command stops with a status message
            // instead of failing.
            var vm = PlateLibrary.NewViewModel();
            await vm.TecanDecodeCommand.RunAsync();
            Assert.Equal("Tecan: no file selected.", vm.StatusMessage);

            vm = PlateLibrary.NewViewModel(new NoDialogs { PickedFile = protocol });
            await vm.TecanDecodeCommand.RunAsync();
            Assert.StartsWith("Tecan decoded -> ", vm.StatusMessage);
            var csvs = Directory.GetFiles(lib.Root, "*.csv", SearchOption.AllDirectories);
            // The status message is the failure text, so a wrong file count shows what the command
            // reported.
            Assert.True(csvs.Length == 2, vm.StatusMessage);
            // Traced from the protocol, the drug ends up at zero-based row 0, column 1, which
            // reads as row "A", column "2" in the CSV.
            Assert.Contains(csvs.SelectMany(File.ReadAllLines), l => l.StartsWith("A, 2, DrugA"));
        });
    }

    [Fact]
    public async Task Report_issue_writes_the_report_locally_and_uploads_it_to_the_configured_share()
    {
        // A fresh marker lets the later asserts find this run's report and not one left by an
        // earlier run.
        string marker = "report-" + Guid.NewGuid().ToString("N");
        var dialogs = new NoDialogs
        {
            FieldValues = new Dictionary<string, string> { ["Name"] = "Tester", ["Email"] = "", ["Type"] = "Error Report", ["Description"] = marker }
        };
        string dir = Directory.CreateTempSubdirectory("five-share-").FullName;
        try
        {
            // As FiveAvalonia.Program does at start (no upload target yet): this names the session's log file.
            ExceptionHelper.InitExceptionUploadFromConfig(appName: "FiveAvalonia");
            await CommandRun.OnUi(async () =>
            {
                var vm = PlateLibrary.NewViewModel(dialogs);
                await vm.ReportIssueCommand.RunAsync();
                // With no SAS URL in the environment, the report is kept only in the session's
                // local file.
                Assert.Equal("Issue report saved locally; cloud upload is not configured.", vm.StatusMessage);
            });
            Assert.Contains(marker, File.ReadAllText(ExceptionHelper.ExceptionUploadLocalPath));

            // The receiver serves `dir` as a share, so a successful upload appears there as a
            // file.
            using var share = new Stubs.AzureFiles.AzureFilesReceiver(dir);
            Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", share.DirectoryUrl);
            // As FiveAvalonia.Program does at start.
            ExceptionHelper.InitExceptionUploadFromConfig(appName: "FiveAvalonia");
            await CommandRun.OnUi(async () =>
            {
                var vm = PlateLibrary.NewViewModel(dialogs);
                await vm.ReportIssueCommand.RunAsync();
                Assert.Equal("Issue Report Successful.", vm.StatusMessage);
            });
            // `Single` requires exactly one uploaded file in the share folder.
            Assert.Contains(marker, File.ReadAllText(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Single()));
        }
        finally
        {
            // Clearing the variable and re-initialising from a config path that the test never
            // creates stops the upload setting from pointing at the share folder. That folder is
            // deleted on the next line.
            Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", null);
            ExceptionHelper.InitExceptionUploadFromConfig(Path.Combine(dir, "none.json"), "FiveTests");
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Send_to_apres_asks_for_the_missing_apres_then_launches_it_with_the_manifest()
    {
        using var lib = new PlateLibrary();
        string plate = lib.AddPlate("PLATE1", "B - 3");
        string textData = Directory.CreateDirectory(Path.Combine(plate, "Seg", "Seg_1.0_1", "TextData")).FullName;
        // A tab-separated segmentation table with one cell row for PLATE1 in well "B - 3",
        // matching the plate added above. This gives the plate exactly one SEG analysis.
        File.WriteAllText(Path.Combine(textData, "PLATE1_SegObjsCell.txt"), "PlateID\tWELL LABEL\nPLATE1\tB - 3\n");
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(stubs!.FullName, "stubs"))) stubs = stubs.Parent;
        string apres = Path.Combine(Directory.CreateDirectory(Path.Combine(lib.Root, "apres")).FullName, "Apres.Avalonia");
        File.Copy(Path.Combine(stubs.FullName, "stubs", "Apres", "Apres.Avalonia"), apres);
        // `File.SetUnixFileMode` is not supported on Windows, so this test needs a Unix-like
        // system. The copied file must be executable to be launched.
        File.SetUnixFileMode(apres, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel(new NoDialogs { PickedFile = apres });
            vm.SelectedFolderPath = lib.Root;
            vm.OutputFolderPath = Path.Combine(lib.Root, "out");
            // With the executable path empty, the send command has to ask for it; the dialog
            // answers with the copied file.
            vm.ApresExecutablePath = "";
            await vm.RefreshLibraryCommand.RunAsync();
            vm.SelectOnlyPlate(vm.Plates.Single());
            await vm.RefreshAnalysesCommand.RunAsync();
            Assert.True(vm.SegItems.Count == 1, vm.StatusMessage + "\n" + vm.OperationOutputText);
            vm.SelectAllSegCommand.Execute(null);
            await vm.SendToApresCommand.RunAsync();
            // The picked executable is kept in the view model after the send.
            Assert.Equal(apres, vm.ApresExecutablePath);
            string launched = Path.Combine(lib.Root, "apres", "launched.txt");
            // The launch is not awaited by the command, so the test polls for the marker file for
            // up to 50 x 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(launched); i++) await Task.Delay(100);
            Assert.True(File.Exists(launched), vm.StatusMessage + "\n" + vm.OperationOutputText);
            // The launched program writes the manifest's path into `launched.txt`; the manifest
            // must name the plate.
            string manifest = File.ReadAllText(launched).Trim();
            Assert.Contains("\"PLATE1\"", File.ReadAllText(manifest));
        });
    }

    [Fact]
    public async Task Model_conversion_then_quantization_run_the_python_runtime_on_the_picked_model()
    {
        using var lib = new PlateLibrary();
        string model = Path.Combine(lib.Root, "net.h5");
        File.WriteAllText(model, "weights");
        string output = Directory.CreateDirectory(Path.Combine(lib.Root, "onnx")).FullName;
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(stubs!.FullName, "stubs"))) stubs = stubs.Parent;
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel(new NoDialogs { PickedFile = model, Folder = output });
            // The conversion runs this `python3` script from the stubs folder instead of a real
            // interpreter.
            vm.PythonRuntimePath = Path.Combine(stubs.FullName, "stubs", "Python", "python3");
            // Browsing takes the picked `net.h5` as input and the seeded folder as output.
            await vm.BrowseModelConversionInputCommand.RunAsync();
            await vm.RunModelConversionCommand.RunAsync();
            Assert.Equal("Done: net.onnx", vm.ModelConversionStatus);
            // The output file begins with the model type, input path and output path the script
            // was called with. This shows the arguments the command passed.
            Assert.StartsWith($"stand-in model: keras {model} {Path.Combine(output, "net.onnx")}", File.ReadAllText(vm.ModelConversionOutputPath));

            await vm.RunModelQuantizationCommand.RunAsync();
            Assert.StartsWith("Quantized: 2x speed", vm.ModelConversionStatus);
            // Quantization writes a separate file and moves `ModelConversionOutputPath` to it.
            Assert.True(File.Exists(vm.ModelConversionOutputPath) && vm.ModelConversionOutputPath != Path.Combine(output, "net.onnx"));
        });
    }
}
