/*
 * Checks when exception uploads get switched on. Each case writes a config file, and optionally a
 * Secrets.json beside it, into a fresh temporary folder, runs the upload initialisation on that
 * config and reads back the static configured flag. The flag is shared by the whole test run, so
 * each case ends by initialising again from a file that does not exist.
 */
using CoreImageLoader;

namespace FIVE.Tests.CoreImageLoader;

public class ExceptionHelperConfigTests
{
    // .invalid never resolves, so nothing could be sent even if a test failed.
    private const string UsableUrl = "https://example.invalid/share/logs?sig=secret";

    private static bool ConfiguredWith(string configJson, string? secretsJson = null)
    {
        string dir = Directory.CreateTempSubdirectory("five-exc-").FullName;
        try
        {
            // Cleared first so the outcome depends only on the files this helper writes.
            Environment.SetEnvironmentVariable("FIVE_EXCEPTION_LOG_SAS_URL", null);
            string config = Path.Combine(dir, "config.json");
            File.WriteAllText(config, configJson);
            if (secretsJson != null) File.WriteAllText(Path.Combine(dir, "Secrets.json"), secretsJson);
            ExceptionHelper.InitExceptionUploadFromConfig(config, "FiveTests");
            return ExceptionHelper.ExceptionUploadConfigured;
        }
        finally
        {
            // Leave uploads off for the rest of the run.
            ExceptionHelper.InitExceptionUploadFromConfig(Path.Combine(dir, "none.json"), "FiveTests");
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Uploads_are_off_without_a_usable_target()
    {
        Assert.False(ConfiguredWith("{}"));
        // The rejected targets are a placeholder host, a plain http scheme and, in the next case,
        // a URL with no sig query.
        Assert.False(ConfiguredWith("{ \"ExceptionLogging\": { \"SasUrl\": \"https://<paste-url-here>?sig=x\" } }"));
        Assert.False(ConfiguredWith("{ \"Url\": \"http://example.invalid/share?sig=x\" }"));
        Assert.False(ConfiguredWith("{ \"Url\": \"https://example.invalid/share\" }"));
    }

    [Fact]
    public void Secrets_beside_the_config_override_it_field_by_field()
    {
        // The section name in lower case and the AzureFilesDirectoryUrl key are still read.
        Assert.True(ConfiguredWith($"{{ \"exceptionlogging\": {{ \"AzureFilesDirectoryUrl\": \"{UsableUrl}\" }} }}"));
        // Enabled false in the secrets file wins over Enabled true in the config.
        Assert.False(ConfiguredWith($"{{ \"Enabled\": true, \"Url\": \"{UsableUrl}\" }}", "{ \"Enabled\": false }"));
        // A null Enabled in the secrets file does not replace the config's true, while the URL
        // comes from secrets alone.
        Assert.True(ConfiguredWith("{ \"Enabled\": true }", $"{{ \"SasUrl\": \"{UsableUrl}\", \"Enabled\": null }}"));
    }
}
