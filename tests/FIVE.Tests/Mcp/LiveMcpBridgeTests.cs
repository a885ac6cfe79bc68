/*
 * Runs the real app inside the shared headless session so that it starts its live MCP bridge and
 * publishes a session file. The CLI is then launched as a child process serving live MCP over
 * stdio, and tools are called through an MCP client, with their JSON answers and error flags
 * checked against the app's view models. Disposing the bridge must remove the session file. The
 * second test runs the CLI's setup command, starts the server command it prints, and checks which
 * tools that server lists.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using FiveAvalonia.ViewModels;
using FiveAvalonia.Services.LiveMcp;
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
    /// fails in the app comes back as a tool error. five_open_plate answers once a made plate's window
    /// has loaded, so five_select_field straight after holds; five_set_channel_brightness sets its first
    /// channel's white gain and refuses a channel name the plate lacks.
    /// </summary>
    [Fact]
    public async Task LiveServer_ReachesMainWindowViewModel_ThroughAppBridge()
    {
        // Session comes from MainWindowStartupTests through the static using, so the app runs on
        // that session's UI thread.
        await Session.Dispatch(async () =>
        {
            var app = (FiveAvalonia.App)Application.Current!;
            // ConfigureDesktopLifetime on a fresh lifetime builds the main window; the update
            // check is turned off.
            var desktop = new ClassicDesktopStyleApplicationLifetime();
            app.ConfigureDesktopLifetime(desktop, enableUpdateCheck: false);
            var vm = Assert.IsType<MainWindowViewModel>(desktop.MainWindow!.DataContext);
            desktop.MainWindow.Show();
            // Waits up to 100 × 50 ms for startup to end (not busy and status "Ready.") before the
            // test writes its own status.
            for (var wait = 0; wait < 100 && (vm.IsBusy || vm.StatusMessage != "Ready."); wait++) await Task.Delay(50);
            // This status is read back through five_main_status, which shows the tool reads this
            // very view model.
            vm.StatusMessage = "live-probe";
            var sessionFile = FiveAvalonia.Services.LiveMcp.LiveMcpSessionInfo.DefaultSessionPath;
            // The bridge must have written its session file by the time the lifetime is
            // configured.
            Assert.True(File.Exists(sessionFile));
            try
            {
                // The CLI is started with dotnet and its dll path; it finds the app through the
                // session file.
                var transport = new StdioClientTransport(new StdioClientTransportOptions
                {
                    Name = "five-live", Command = "dotnet", Arguments = [McpStdioServerTests.CliDll(), "serve-live-mcp", "--stdio"],
                });
                await using var client = await McpClient.CreateAsync(transport);
                var status = await client.CallToolAsync("five_main_status");
                var text = status.Content.OfType<TextContentBlock>().First().Text;
                // IsError != true also accepts a null IsError; the reply text is shown if the
                // check fails.
                Assert.True(status.IsError != true, text);
                var snapshot = JsonDocument.Parse(text).RootElement;
                Assert.True(snapshot.GetProperty("HasMainWindow").GetBoolean());
                Assert.Equal("live-probe", snapshot.GetProperty("StatusMessage").GetString());

                var missing = await client.CallToolAsync("five_select_plate",
                    new Dictionary<string, object?> { ["plateIdOrPath"] = "no-such-plate" });
                // An unknown plate reaches the client as a tool error.
                Assert.True(missing.IsError);

                var plate = Directory.CreateTempSubdirectory("five-live-").FullName;
                TimePointCommandTests.WritePlate(plate);
                var opened = await client.CallToolAsync("five_open_plate", new Dictionary<string, object?> { ["path"] = plate });
                text = opened.Content.OfType<TextContentBlock>().First().Text;
                Assert.True(opened.IsError != true, text);
                Assert.Equal("B - 3", JsonDocument.Parse(text).RootElement.GetProperty("Plate").GetProperty("SelectedWell").GetString());
                // The well is given as "B03" while the plate reports "B - 3"; timepoint 2 is later
                // checked on the active calibration view model.
                var field = await client.CallToolAsync("five_select_field", new Dictionary<string, object?> { ["well"] = "B03", ["timepoint"] = 2 });
                Assert.True(field.IsError != true, field.Content.OfType<TextContentBlock>().First().Text);
                var bright = await client.CallToolAsync("five_set_channel_brightness",
                    new Dictionary<string, object?> { ["displayWavelength"] = 1, ["whiteGain"] = 7.5 });
                text = bright.Content.OfType<TextContentBlock>().First().Text;
                Assert.True(bright.IsError != true, text);
                var row = JsonDocument.Parse(text).RootElement;
                Assert.Equal(1, row.GetProperty("DisplayWavelength").GetInt32());
                Assert.Equal(7.5, row.GetProperty("WhiteGain").GetDouble());
                // A channel name the plate lacks is refused as a tool error.
                Assert.True((await client.CallToolAsync("five_set_channel_brightness",
                    new Dictionary<string, object?> { ["channel"] = "nosuchdye" })).IsError);
                // Shows that five_select_field changed the calibration view model of the opened
                // plate.
                Assert.Equal(2, LiveMcpAppRegistry.ActiveCalibrationViewModel!.TimePoint);
                Directory.Delete(plate, true);
            }
            finally { app.LiveMcpBridge?.Dispose(); desktop.MainWindow.Close(); }
            // Disposing the bridge must delete its session file.
            Assert.False(File.Exists(sessionFile));
            // The value returned is ignored by the test; returning one selects the Func<Task<T>>
            // overload.
            return true; // Dispatch(Func<Task<T>>) awaits the whole body; a plain Func<Task> would not.
        }, CancellationToken.None);
    }

    /// <summary>live-mcp-setup --json names the server command a client must start; started as printed, it serves the live tools.</summary>
    [Fact]
    public async Task Setup_PrintsACommandThatServesTheLiveTools()
    {
        // The apphost sits beside the CLI dll: the same path with .exe on Windows and with no
        // extension elsewhere.
        var apphost = Path.ChangeExtension(McpStdioServerTests.CliDll(), OperatingSystem.IsWindows() ? ".exe" : null);
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(apphost, "live-mcp-setup --json") { RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit, so a full output pipe cannot
        // stall the child process.
        var setup = JsonDocument.Parse(process.StandardOutput.ReadToEnd()).RootElement;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // The printed command must be the apphost's full path.
        Assert.Equal(Path.GetFullPath(apphost), setup.GetProperty("command").GetString());
        // The server entry is looked up under mcpServers by the name fiveavalonia-live.
        var server = setup.GetProperty("mcpConfig").GetProperty("mcpServers").GetProperty("fiveavalonia-live");

        // The server is started exactly as printed, with its command and args.
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = server.GetProperty("command").GetString()!,
            Arguments = server.GetProperty("args").EnumerateArray().Select(a => a.GetString()!).ToArray(),
        }));
        var names = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("five_main_status", names);
        Assert.Contains("five_set_channel_brightness", names);
        // The live server lists the live tools but not the serve-mcp tool timepoint_wizard.
        Assert.DoesNotContain("timepoint_wizard", names);
    }
}
