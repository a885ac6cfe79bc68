using System.Text.Json;
using FiveAvalonia.Cli;

namespace FIVE.Tests.Commands;

/// <summary>Runs the command line as a user would (Program.Main with --json-only) and returns its exit code and the one JSON object it printed.
/// Callers carry [Collection("Cli console")], since the console is swapped while it runs.</summary>
internal static class CliMain
{
    public static (int Code, JsonElement Json) Run(params string[] args)
    {
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(new StringWriter());
        int code;
        try { code = Program.Main([.. args, "--json-only"]).GetAwaiter().GetResult(); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        return (code, JsonDocument.Parse(output.ToString()).RootElement.Clone());
    }

    /// <summary>Runs a command that must succeed and returns its "data".</summary>
    public static JsonElement Data(params string[] args)
    {
        var (code, json) = Run(args);
        Assert.True(code == 0, json.ToString());
        return json.GetProperty("data");
    }

    /// <summary>Runs a command that must fail (exit code 1) and returns its error message.</summary>
    public static string Error(params string[] args)
    {
        var (code, json) = Run(args);
        Assert.True(code == 1, json.ToString());
        Assert.False(json.GetProperty("success").GetBoolean());
        return json.GetProperty("error").GetString()!;
    }

    /// <summary>The stand-ins folder (stubs/) at the repository root.</summary>
    public static string StubPath(params string[] path)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs"))) dir = dir.Parent;
        return Path.Combine([dir.FullName, "stubs", .. path]);
    }
}
