using System.Text.Json;
using System.Text.Json.Serialization;

namespace FiveAvalonia.Services.LiveMcp;

/// <summary>
/// Handshake record describing where the running desktop app accepts live
/// MCP commands: host, port, the per-launch token, the process id, the app
/// version and the start time. It is stored under <see cref="DefaultSessionPath"/>.
/// </summary>
public sealed record LiveMcpSessionInfo(
    string Host,
    int Port,
    string Token,
    int ProcessId,
    string AppVersion,
    DateTimeOffset StartedUtc)
{
    /// <summary>Directory under <c>%LocalAppData%</c> where the session file lives.</summary>
    public static string SessionDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FiveAvalonia", "LiveMcp");

    /// <summary>Absolute path of the session record.</summary>
    public static string DefaultSessionPath => Path.Combine(SessionDirectory, "session.json");
}
