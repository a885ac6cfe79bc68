using FiveAvalonia.Cli.Mcp;

namespace FIVE.Tests.Cli;

public sealed class LiveMcpHostArgumentTests
{
    /// <summary>serve-live-mcp refuses a bad port, a value-less trailing flag and an unknown flag before any server starts.</summary>
    [Theory]
    [InlineData("--port needs a value from 1 to 65535.", "--port", "70000")]
    [InlineData("Unexpected serve-live-mcp argument '--port'.", "--stdio", "--port")]
    [InlineData("Unexpected serve-live-mcp argument '--verbose'.", "--verbose")]
    public async Task BadArguments_AreRejected(string expectedStart, params string[] args)
    {
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => LiveMcpServerHost.RunAsync(args));
        Assert.StartsWith(expectedStart, ex.Message);
    }
}
