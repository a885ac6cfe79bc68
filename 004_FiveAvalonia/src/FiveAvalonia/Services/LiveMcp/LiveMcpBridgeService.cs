/*
 * Lets local clients drive the running app through a line-based JSON protocol over loopback TCP.
 * Start binds the first free port from 8766 upward, creates a session with a random token, and
 * writes it to a session file, from which clients learn the port and token. It then starts the
 * accept loop. Each connection carries one request line, which is deserialized, checked against
 * the token and passed to LiveMcpController; one JSON response line is written back. Dispose
 * cancels the loop, stops the listener and deletes the session file.
 */
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace FiveAvalonia.Services.LiveMcp;

public sealed class LiveMcpBridgeService : IDisposable
{
    /// <summary>
    /// Together with the next constant, this covers ports 8766 through 8805.
    /// </summary>
    private const int DefaultPort = 8766;
    private const int MaxPortProbeCount = 40;
    /// <summary>
    /// Nulls are left out when writing, and property names match case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    private readonly CancellationTokenSource _cts = new();
    private readonly LiveMcpController _controller = new();
    private TcpListener? _listener;
    private Task? _acceptLoopTask;
    /// <summary>
    /// Set once by Start. Its Token is what every request must carry.
    /// </summary>
    private LiveMcpSessionInfo? _session;

    public LiveMcpSessionInfo? Session => _session;

    public LiveMcpSessionInfo Start()
    {
        // Repeated calls return the first session without binding again.
        if (_session is not null)
        {
            return _session;
        }

        _listener = BindAndStartLoopbackListener();
        var endpoint = (System.Net.IPEndPoint)_listener.LocalEndpoint;
        _session = new LiveMcpSessionInfo(
            "127.0.0.1",
            endpoint.Port,
            GenerateToken(),
            Environment.ProcessId,
            ResolveAppVersion(),
            DateTimeOffset.UtcNow);
        WriteSessionFile(_session);
        _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
        return _session;
    }

    public void Dispose()
    {
        // Cancelling first lets the accept loop exit through OperationCanceledException, or
        // through ObjectDisposedException once the listener stops.
        _cts.Cancel();
        _listener?.Stop();
        DeleteSessionFile();
        _cts.Dispose();
    }

    private static TcpListener BindAndStartLoopbackListener()
    {
        for (var offset = 0; offset < MaxPortProbeCount; offset++)
        {
            var port = DefaultPort + offset;
            var listener = new TcpListener(System.Net.IPAddress.Loopback, port);
            // Start throws SocketException when the port is taken; that listener is stopped and
            // the next port is tried.
            try
            {
                listener.Start();
                return listener;
            }
            catch (SocketException)
            {
                listener.Stop();
            }
        }

        throw new IOException($"FiveAvalonia live MCP bridge could not bind loopback ports {DefaultPort}-{DefaultPort + MaxPortProbeCount - 1}.");
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        if (_listener is null)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Each client runs on its own task without being awaited, so a slow client doesn't
                // hold up later accepts.
                _ = Task.Run(() => HandleClientAsync(client, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using var stream = client.GetStream();
        using var ownedClient = client;
        // leaveOpen keeps the reader and writer from closing the stream, which the using above
        // owns.
        using var reader = new StreamReader(stream, leaveOpen: true);
        await using var writer = new StreamWriter(stream, leaveOpen: true) { AutoFlush = true };

        // Only the first line is read, so one connection carries one request. A null line (peer
        // closed early) or a blank one yields "Empty request.".
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        var response = string.IsNullOrWhiteSpace(line)
            ? LiveMcpWireResponse.Fail("Empty request.")
            : await HandleRequestLineAsync(line, cancellationToken).ConfigureAwait(false);

        var json = JsonSerializer.Serialize(response, JsonOptions);
        await writer.WriteLineAsync(json.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private async Task<LiveMcpWireResponse> HandleRequestLineAsync(string line, CancellationToken cancellationToken)
    {
        try
        {
            // Any exception here, from bad JSON to a failing command, becomes a Fail response
            // carrying its message, so the client still gets a reply line.
            var request = JsonSerializer.Deserialize<LiveMcpWireRequest>(line, JsonOptions);
            if (request is null)
            {
                return LiveMcpWireResponse.Fail("Invalid request.");
            }

            // An exact, case-sensitive match is required.
            if (!string.Equals(request.Token, _session?.Token, StringComparison.Ordinal))
            {
                return LiveMcpWireResponse.Fail("Invalid live MCP token.");
            }

            if (string.IsNullOrWhiteSpace(request.Command))
            {
                return LiveMcpWireResponse.Fail("Command is required.");
            }

            var result = await _controller.ExecuteAsync(request.Command, request.Parameters, cancellationToken).ConfigureAwait(false);
            return LiveMcpWireResponse.Ok(result);
        }
        catch (Exception ex)
        {
            return LiveMcpWireResponse.Fail(ex.Message);
        }
    }

    private static string GenerateToken()
    {
        // 32 random bytes become a 64-character hex string.
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes);
    }

    private static void WriteSessionFile(LiveMcpSessionInfo session)
    {
        // Creates the directory if needed and overwrites any earlier session file.
        Directory.CreateDirectory(LiveMcpSessionInfo.SessionDirectory);
        var json = JsonSerializer.Serialize(session, JsonOptions);
        File.WriteAllText(LiveMcpSessionInfo.DefaultSessionPath, json);
    }

    private static void DeleteSessionFile()
    {
        if (File.Exists(LiveMcpSessionInfo.DefaultSessionPath))
        {
            File.Delete(LiveMcpSessionInfo.DefaultSessionPath);
        }
    }

    private static string ResolveAppVersion()
    {
        var assembly = typeof(LiveMcpBridgeService).Assembly;
        // Prefers the file's product version, then the assembly version, then an empty string.
        return System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "";
    }
}
