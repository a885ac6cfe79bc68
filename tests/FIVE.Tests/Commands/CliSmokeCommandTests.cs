/*
 * Checks the exception and issue upload smoke commands in two modes. With the upload URL variable
 * cleared, the marker must reach the local session log. With the URL pointing at an in-process
 * share receiver, the marker must land in the uploaded file. With an unreachable URL, the smoke
 * must report a failure while the command itself still exits with 0. The environment variable is
 * process-wide, so the second test clears it again in finally.
 */
using CoreImageLoader;
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class CliSmokeCommandTests
{
    [Fact]
    public void Upload_smokes_log_their_marker_to_the_local_session_file_when_no_upload_target_is_set()
    {
        // With the variable cleared, each command must report configured as false and still
        // succeed.
        Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", null);
        foreach (var command in new[] { "exception-upload-smoke", "issue-upload-smoke" })
        {
            var json = Run(command).Json;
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
                var json = Run(command).Json;
                Assert.True(json.GetProperty("remoteWriteSucceeded").GetBoolean(), json.ToString());
                // Single requires exactly one file in the share folder, so both commands must
                // write to the same uploaded path.
                string uploaded = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Single();
                Assert.Contains(json.GetProperty("marker").GetString()!, File.ReadAllText(uploaded));
            }
            // A share nothing listens on: the smoke reports its own failure (exit code 0, success false).
            Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", "https://127.0.0.1:1/share?sig=x");
            foreach (var (command, name) in new[] { ("exception-upload-smoke", "Exception"), ("issue-upload-smoke", "Issue") })
            {
                var (code, json) = Run(command);
                Assert.Equal((0, false), (code, json.GetProperty("success").GetBoolean()));
                Assert.StartsWith(name + " upload smoke did not complete the Azure write.", json.GetProperty("failure").GetString());
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", null);
            // After the variable is cleared, upload settings are reloaded from a config path that
            // is never written, inside the folder deleted next.
            ExceptionHelper.InitExceptionUploadFromConfig(Path.Combine(dir, "none.json"), "FiveTests");
            Directory.Delete(dir, true);
        }
    }
}
