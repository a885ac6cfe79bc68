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
}
