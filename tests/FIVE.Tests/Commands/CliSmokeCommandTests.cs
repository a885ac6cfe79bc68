using System.Text.Json;
using CoreImageLoader;
using FiveAvalonia.Cli;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class CliSmokeCommandTests
{
    private static JsonElement Run(params string[] args)
    {
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(new StringWriter());
        try { Assert.Equal(0, Program.Main([.. args, "--json-only"]).GetAwaiter().GetResult()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        return JsonDocument.Parse(output.ToString()).RootElement.Clone();
    }

    [Fact]
    public void Plate_commands_take_their_arguments_from_the_command_line()
    {
        string dir = Directory.CreateTempSubdirectory("five-cli-").FullName;
        try
        {
            string plate = TestPlate.Write(dir);
            string output = Path.Combine(dir, "out");
            Assert.Equal(1, Run("plate-traverse", dir, "--output", output).GetProperty("data").GetProperty("PlateCount").GetInt32());
            Assert.Equal(8, Run("histogram-export", plate, "--output", output).GetProperty("data").GetProperty("FilesWritten").GetInt32());
            string json = Path.Combine(dir, "image.json");
            new FiveAvalonia.Services.ImageExportSettings { OutputFolder = output, Wavelengths = [1], IncludeComposite = false }.Save(json);
            Assert.Equal(4, Run("image-export", plate, "--settings", json).GetProperty("data").GetProperty("FilesWritten").GetInt32());
            string tdd = Path.Combine(dir, "run.tdd");
            File.WriteAllText(tdd, "<Root><Protocol><Fluids><Fluid ID=\"1\"><Name>A</Name></Fluid></Fluids><Plates><Plate><Rows>1</Rows><Cols>1</Cols></Plate></Plates></Protocol></Root>");
            Assert.True(File.Exists(Run("tecan-decode", "--input", tdd, "--output", output).GetProperty("data").GetProperty("PreCsvPath").GetString()));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Upload_smokes_log_their_marker_to_the_local_session_file_when_no_upload_target_is_set()
    {
        Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", null);
        foreach (var command in new[] { "exception-upload-smoke", "issue-upload-smoke" })
        {
            var json = Run(command);
            Assert.True(json.GetProperty("success").GetBoolean(), json.ToString());
            Assert.False(json.GetProperty("configured").GetBoolean());
            Assert.Contains(json.GetProperty("marker").GetString()!, File.ReadAllText(ExceptionHelper.ExceptionUploadLocalPath));
        }
    }

    [Fact]
    public void Upload_smokes_write_the_session_log_to_the_share_the_sas_url_names()
    {
        string dir = Directory.CreateTempSubdirectory("five-share-").FullName;
        try
        {
            using var share = new Stubs.AzureFiles.AzureFilesReceiver(dir);
            Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", share.DirectoryUrl);
            foreach (var command in new[] { "exception-upload-smoke", "issue-upload-smoke" })
            {
                var json = Run(command);
                Assert.True(json.GetProperty("remoteWriteSucceeded").GetBoolean(), json.ToString());
                string uploaded = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Single();
                Assert.Contains(json.GetProperty("marker").GetString()!, File.ReadAllText(uploaded));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", null);
            ExceptionHelper.InitExceptionUploadFromConfig(Path.Combine(dir, "none.json"), "FiveTests");
            Directory.Delete(dir, true);
        }
    }
}
