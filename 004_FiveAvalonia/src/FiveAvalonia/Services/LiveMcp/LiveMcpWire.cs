using System.Text.Json;
using System.Text.Json.Serialization;

namespace FiveAvalonia.Services.LiveMcp;

/// <summary>Wire envelopes for live MCP commands sent to the desktop app.
///
/// Single field semantics:
/// <list type="bullet">
///   <item><c>Token</c> — ties a request to the running process the session
///     record points at.</item>
///   <item><c>Command</c> — the routed op name.</item>
///   <item><c>Parameters</c> — free-form JSON blob with the command's arguments.</item>
/// </list></summary>
internal sealed class LiveMcpWireRequest
{
    /// <summary>
    /// Expected to match the per-launch token in the session record; a request carrying another
    /// token belongs to a different launch.
    /// </summary>
    public string Token { get; set; }
    public string Command { get; set; }
    public JsonElement Parameters { get; set; }
}

/// <summary>
/// Result and Error are mutually exclusive when built through Ok or Fail; Success tells which one
/// is set.
/// </summary>
internal sealed class LiveMcpWireResponse
{
    public bool Success { get; set; }
    public object? Result { get; set; }
    public string? Error { get; set; }

    public static LiveMcpWireResponse Ok(object result) => new() { Success = true, Result = result };
    public static LiveMcpWireResponse Fail(string error) => new() { Success = false, Error = error };
}
