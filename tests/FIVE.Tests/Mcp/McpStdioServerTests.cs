/*
 * Starts the built CLI as a separate `dotnet` process in MCP server mode and talks to it through
 * the MCP client library. One test uses stdio; the other uses HTTP on a free loopback port.
 * `CliDll` finds the CLI assembly by walking up from the test output to the solution file;
 * LiveMcpToolsTests uses it too. `Envelope` checks that a tool call succeeded and parses its JSON
 * text. The stdio test keeps one session id across several calls, so it depends on the server
 * keeping that session between them.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using OpenCvSharp;

namespace FIVE.Tests.Mcp;

/// <summary>Starts the built CLI's `serve-mcp --stdio` and talks to it with the MCP package's own client.</summary>
public sealed class McpStdioServerTests
{
    /// <summary>FiveAvaloniaCli.dll built beside this test assembly's configuration (bin/&lt;config&gt;/net10.0).</summary>
    internal static string CliDll()
    {
        // Trimming the trailing separator makes `Name` the framework folder and `Parent.Name` the
        // build configuration. For example, `.../bin/Debug/net10.0/` gives "net10.0" and "Debug".
        var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var config = dir.Parent!.Name;
        var root = dir;
        while (!File.Exists(Path.Combine(root.FullName, "FIVE.sln"))) root = root.Parent!;
        return Path.Combine(root.FullName, "002_FiveAvaloniaCli", "bin", config, dir.Name, "FiveAvaloniaCli.dll");
    }

    static JsonElement Envelope(CallToolResult result)
    {
        var text = result.Content.OfType<TextContentBlock>().First().Text;
        Assert.True(result.IsError != true, text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Lists the wizard and TimePoint tools, then runs the image-folder metadata wizard on a made
    /// folder across calls: the session must survive between tool calls (one store per server),
    /// create is refused while questions are open, and succeeds once every question is accepted.
    /// </summary>
    [Fact]
    public async Task Stdio_ListsTools_AndRunsImageFolderMetadataSession()
    {
        var folder = Directory.CreateTempSubdirectory("five-mcp-").FullName;
        try
        {
            // Two identical 8 x 8, 16-bit images with every pixel at 1000 give the wizard two
            // files for well A01.
            using (var img = new Mat(8, 8, MatType.CV_16UC1, new Scalar(1000)))
            {
                Cv2.ImWrite(Path.Combine(folder, "A01_f1.tif"), img);
                Cv2.ImWrite(Path.Combine(folder, "A01_f2.tif"), img);
            }
            var transport = new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = "five", Command = "dotnet", Arguments = [CliDll(), "serve-mcp", "--stdio"],
            });
            await using var client = await McpClient.CreateAsync(transport);

            var names = (await client.ListToolsAsync()).Select(t => t.Name).ToHashSet();
            Assert.Superset(new HashSet<string> { "image_folder_metadata_preview", "image_folder_metadata_create",
                "segmentation_preview", "pick_plate_create", "timepoint_wizard", "timepoint_job" }, names);
            // The live app tools must not be offered by the plain `serve-mcp` server.
            Assert.DoesNotContain("five_app_status", names);

            var preview = Envelope(await client.CallToolAsync("image_folder_metadata_preview",
                new Dictionary<string, object?> { ["folder"] = folder })).GetProperty("result");
            var session = preview.GetProperty("SessionId").GetString()!;
            Assert.Equal(2, preview.GetProperty("ImageCount").GetInt32());
            Assert.False(preview.GetProperty("ReadyToCreate").GetBoolean());

            // Create is refused while the new session still has open questions.
            var refused = await client.CallToolAsync("image_folder_metadata_create",
                new Dictionary<string, object?> { ["folder"] = folder, ["sessionId"] = session });
            Assert.True(refused.IsError);

            preview = Envelope(await client.CallToolAsync("image_folder_metadata_preview", new Dictionary<string, object?>
            {
                ["folder"] = folder, ["sessionId"] = session, ["plateId"] = "P1",
                ["pixelWidthUm"] = 0.65, ["pixelHeightUm"] = 0.65, ["wavelengthLabels"] = new[] { "DAPI" },
                ["fileAssignments"] = new[] { 1, 2 }.Select(f => new
                    { FileName = $"A01_f{f}.tif", WellLabel = "A01", Fov = f, Wavelength = 1, TimePoint = 1 }).ToArray(),
            })).GetProperty("result");
            // Each pass accepts the first open question, stopping once the session is ready or
            // after 12 passes.
            for (var guard = 0; !preview.GetProperty("ReadyToCreate").GetBoolean() && guard < 12; guard++)
                preview = Envelope(await client.CallToolAsync("image_folder_metadata_preview",
                    new Dictionary<string, object?>
                    {
                        ["folder"] = folder, ["sessionId"] = session,
                        ["acceptQuestionKey"] = preview.GetProperty("Questions")[0].GetProperty("Key").GetString(),
                    })).GetProperty("result");
            Assert.True(preview.GetProperty("ReadyToCreate").GetBoolean(), preview.ToString());

            Envelope(await client.CallToolAsync("image_folder_metadata_create",
                new Dictionary<string, object?> { ["folder"] = folder, ["sessionId"] = session }));
            Assert.True(File.Exists(preview.GetProperty("OutputPath").GetString()));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>The default HTTP transport on 127.0.0.1 serves the same tools; a TimePoint job id this server never issued is a tool error.</summary>
    [Fact]
    public async Task Http_OnLoopback_ListsToolsAndAnswers()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is then stopped so the
        // server can bind that port.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            ArgumentList = { CliDll(), "serve-mcp", "--port", port.ToString() }, RedirectStandardError = true,
        })!;
        try
        {
            McpClient? client = null;
            // The server needs time to start listening, so connection attempts repeat every 250
            // ms. From attempt 60 the exception filter no longer matches and the exception ends
            // the test.
            for (var attempt = 0; client is null; attempt++)
            {
                try
                {
                    client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
                        { Endpoint = new Uri($"http://127.0.0.1:{port}") }));
                }
                catch (Exception) when (attempt < 60) { await Task.Delay(250); }
            }
            await using (client)
            {
                Assert.Contains((await client.ListToolsAsync()), t => t.Name == "timepoint_wizard_start");
                var unknown = await client.CallToolAsync("timepoint_job", new Dictionary<string, object?> { ["jobId"] = "nope" });
                Assert.True(unknown.IsError);
            }
        }
        finally { server.Kill(true); }
    }
}
