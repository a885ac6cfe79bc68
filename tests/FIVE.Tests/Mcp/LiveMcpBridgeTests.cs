using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using FiveAvalonia.ViewModels;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using static FIVE.Tests.App.MainWindowStartupTests;

namespace FIVE.Tests.Mcp;

/// <summary>The headless app's bridge answers the CLI's `serve-live-mcp --stdio` server (a child process).</summary>
public sealed class LiveMcpBridgeTests
{
    /// <summary>
    /// App starts the bridge and publishes its session file; the CLI's live server reads it, and
    /// five_main_status reaches the main window's view model on the UI thread. A command that
    /// fails in the app comes back as a tool error.
    /// </summary>
    [Fact]
    public async Task LiveServer_ReachesMainWindowViewModel_ThroughAppBridge()
    {
        await Session.Dispatch(async () =>
        {
            var app = (FiveAvalonia.App)Application.Current!;
            var desktop = new ClassicDesktopStyleApplicationLifetime();
            app.ConfigureDesktopLifetime(desktop, enableUpdateCheck: false);
            var vm = Assert.IsType<MainWindowViewModel>(desktop.MainWindow!.DataContext);
            vm.StatusMessage = "live-probe";
            var sessionFile = FiveAvalonia.Services.LiveMcp.LiveMcpSessionInfo.DefaultSessionPath;
            Assert.True(File.Exists(sessionFile));
            try
            {
                var transport = new StdioClientTransport(new StdioClientTransportOptions
                {
                    Name = "five-live", Command = "dotnet", Arguments = [McpStdioServerTests.CliDll(), "serve-live-mcp", "--stdio"],
                });
                await using var client = await McpClient.CreateAsync(transport);
                var status = await client.CallToolAsync("five_main_status");
                var text = status.Content.OfType<TextContentBlock>().First().Text;
                Assert.True(status.IsError != true, text);
                var snapshot = JsonDocument.Parse(text).RootElement;
                Assert.True(snapshot.GetProperty("HasMainWindow").GetBoolean());
                Assert.Equal("live-probe", snapshot.GetProperty("StatusMessage").GetString());

                var missing = await client.CallToolAsync("five_select_plate",
                    new Dictionary<string, object?> { ["plateIdOrPath"] = "no-such-plate" });
                Assert.True(missing.IsError);
            }
            finally { app.LiveMcpBridge?.Dispose(); }
            Assert.False(File.Exists(sessionFile));
        }, CancellationToken.None);
    }
}
