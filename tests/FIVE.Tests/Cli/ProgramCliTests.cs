/*
 * Runs the CLI's Main in process, with Console output redirected to string writers, and checks
 * exit codes, usage text and the JSON error written to stdout. The Cli console collection runs
 * without parallelization because these tests swap the process-wide Console.
 */
using System.Text.Json;
using FiveAvalonia.Cli;

namespace FIVE.Tests.Cli;

[CollectionDefinition("Cli console", DisableParallelization = true)]
public sealed class CliConsoleCollection { }

/// <summary>Runs the CLI's own Main with stdout/stderr captured.</summary>
[Collection("Cli console")]
public sealed class ProgramCliTests
{
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        // The old writers are restored in finally, so a failing command cannot leave Console
        // pointed at a test writer.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try { return (Program.Main(args).GetAwaiter().GetResult(), o.ToString(), e.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    [Fact]
    public void NoCommand_PrintsUsage_AndJsonOnlyMovesItToStderr()
    {
        var (code, stdout, _) = Run();
        Assert.Equal(0, code);
        Assert.Contains("FiveAvalonia.Cli segmentation-preview", stdout);
        Assert.Contains("serve-live-mcp", stdout);

        (code, stdout, var stderr) = Run("help", "--json-only");
        // Under --json-only the usage goes to stderr, and stdout must parse as one JSON object
        // reporting success false, with exit code 1.
        Assert.Equal(1, code);
        Assert.Contains("FiveAvalonia.Cli segmentation-preview", stderr);
        using var doc = JsonDocument.Parse(stdout);
        Assert.False(doc.RootElement.GetProperty("success").GetBoolean());
    }

    [Theory]
    [InlineData("--crop-width needs a positive integer value.", "segmentation-preview", "s.json", "--crop-width", "0", "plate")]
    [InlineData("--crop-width needs a value.", "segmentation-preview", "s.json", "--crop-width")]
    [InlineData("Unknown command 'no-such-command'.", "no-such-command")]
    public void BadArguments_ExitOne_WithJsonError(string expected, params string[] args)
    {
        // Each bad-argument case must give exit code 1, a JSON error on stdout whose text equals
        // the expected message, and the same message on stderr.
        var (code, stdout, stderr) = Run(args);
        Assert.Equal(1, code);
        using var doc = JsonDocument.Parse(stdout);
        Assert.False(doc.RootElement.GetProperty("success").GetBoolean());
        Assert.Equal(expected, doc.RootElement.GetProperty("error").GetString());
        Assert.Contains(expected, stderr);
    }
}
