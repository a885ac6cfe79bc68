/*
 * Runs Convert from InCarta three times: with no folder picked, with a results folder holding a
 * cells CSV and an analysis subfolder with its protocolInfo.json, and after that protocol file is
 * deleted. The status, the output text and the files written beside the CSV are checked each time.
 */
namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class IncartaJobsTests
{
    [Fact]
    public async Task Convert_from_incarta_writes_seg_json_and_report_into_the_picked_results_folder()
    {
        using var lib = new PlateLibrary();
        string results = Directory.CreateDirectory(Path.Combine(lib.Root, "FIV123P1_analysis")).FullName;
        string analysis = Directory.CreateDirectory(Path.Combine(results, "R1")).FullName;
        // One cells row for plate FIV123P1, results R1, well B - 3.
        File.WriteAllText(Path.Combine(results, "FIV123P1_cells.csv"), "PLATEID,RESULTSID,WELL LABEL,FOV,OBJECT ID,NUC AREA WV1\nFIV123P1,R1,B - 3,1,1,55\n");
        // A protocol with one nuclei target on channel 1, its segmentation settings and an area
        // filter from 25 to 250.
        File.WriteAllText(Path.Combine(analysis, "protocolInfo.json"), """
            {"targets":[{"channel":1,"type":"Nuclei","segmentation":{"operationType":"WBNS","parameters":{"DetectionSensitivity":50}},
              "postprocessing":[{"operationType":"BFLT","parameters":{"minimumArea":25,"maximumArea":250}}]}]}
            """);
        await CommandRun.OnUi(async () =>
        {
            var vm = PlateLibrary.NewViewModel();
            await vm.ConvertFromIncartaCommand.RunAsync();
            // The default dialog stub picks no folder, so the job stops at once.
            Assert.Equal("Convert from InCarta: no folder selected.", vm.StatusMessage);

            vm = PlateLibrary.NewViewModel(new NoDialogs { Folder = results });
            await vm.ConvertFromIncartaCommand.RunAsync();
            Assert.True(vm.StatusMessage == "Convert from InCarta finished.", vm.StatusMessage);
            // The output must name the mapped protocol profile and the object wavelength it chose.
            Assert.True(vm.OperationOutputText.Contains("Profile: protocolInfo (Low, Mapped with warnings); object wavelength 2."), vm.OperationOutputText);
            Assert.True(File.Exists(Path.Combine(results, "seg.json")));
            // The translation report names the protocol file it read.
            Assert.Contains("Protocol: " + Path.Combine(analysis, "protocolInfo.json"), File.ReadAllText(Path.Combine(results, "seg_translation_report.txt")));

            vm = PlateLibrary.NewViewModel(new NoDialogs { Folder = lib.Root });
            File.Delete(Path.Combine(analysis, "protocolInfo.json"));
            // With the protocol deleted, picking the library root finds no protocol, and the job
            // reports a failure.
            await vm.ConvertFromIncartaCommand.RunAsync();
            Assert.StartsWith("Convert from InCarta failed: No InCarta protocol", vm.StatusMessage);
        });
    }
}
