/*
 * Sends one named command with optional parameters to a local bridge over TCP and returns the
 * bridge's result as indented JSON. Each call reads host, port and token from a session file,
 * opens a new connection, writes one JSON request line and reads one JSON response line. A failed
 * response is turned into an exception before any result is returned. The only state shared
 * between calls is the static serializer options.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FiveAvalonia.Services.LiveMcp
{
    public sealed class LiveMcpClient
    {
        /// <summary>
        /// Null members are omitted from requests, so a call with no parameters sends no Parameters
        /// field; property names are matched ignoring case when reading responses and the session
        /// file.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true
        };

        public async Task<string> SendCommandJsonAsync(string command, object? parameters = null, CancellationToken cancellationToken = default)
        {
            var response = await SendCommandAsync(command, parameters, cancellationToken).ConfigureAwait(false);
            if (!response.Success)
            {
                // A failure that carries no error text still throws, using a generic message.
                throw new InvalidOperationException(response.Error ?? "FiveAvalonia live MCP command failed.");
            }

            // Uses separate options so the returned text is indented.
            return JsonSerializer.Serialize(response.Result, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });
        }

        private async Task<LiveMcpWireResponse> SendCommandAsync(string command, object? parameters = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentException("Command is required.", nameof(command));
            }

            var session = await LoadSessionAsync(cancellationToken).ConfigureAwait(false);
            using var client = new TcpClient();
            await client.ConnectAsync(session.Host, session.Port, cancellationToken).ConfigureAwait(false);
            await using var stream = client.GetStream();
            // leaveOpen stops the reader and writer from closing the network stream, which is
            // disposed by its own using.
            using var reader = new StreamReader(stream, leaveOpen: true);
            // AutoFlush pushes the request onto the socket immediately; otherwise it could sit in
            // the buffer while the read below waits for a reply.
            await using var writer = new StreamWriter(stream, leaveOpen: true) { AutoFlush = true };

            // No naming policy is set, so the fields go out as Token, Command and Parameters.
            var request = new { session.Token, Command = command, Parameters = parameters };
            var requestLine = JsonSerializer.Serialize(request, JsonOptions);
            await writer.WriteLineAsync(requestLine.AsMemory(), cancellationToken).ConfigureAwait(false);

            // Only the first line is read, so the bridge must answer on a single line.
            var responseLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(responseLine))
            {
                throw new IOException("FiveAvalonia live MCP bridge closed the connection without a response.");
            }

            // A literal null response becomes a failed response, which SendCommandJsonAsync then
            // throws.
            return JsonSerializer.Deserialize<LiveMcpWireResponse>(responseLine, JsonOptions)
                ?? LiveMcpWireResponse.Fail("FiveAvalonia live MCP bridge returned an empty response.");
        }

        private static async Task<LiveMcpSessionInfo> LoadSessionAsync(CancellationToken cancellationToken)
        {
            var path = LiveMcpSessionInfo.DefaultSessionPath;
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("FiveAvalonia live MCP session file was not found. Start the FiveAvalonia app first.", path);
            }

            await using var stream = File.OpenRead(path);
            var session = await JsonSerializer.DeserializeAsync<LiveMcpSessionInfo>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            // Only token and port are validated here; the host is passed to ConnectAsync
            // unchecked.
            if (session == null || string.IsNullOrWhiteSpace(session.Token) || session.Port <= 0)
            {
                throw new InvalidDataException($"FiveAvalonia live MCP session file is invalid: {path}");
            }

            return session;
        }
    }
}
