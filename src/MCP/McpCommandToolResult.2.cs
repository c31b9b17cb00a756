using System.Text.Json.Serialization;

namespace TalroTix.MCP;

/// <summary>
/// Payload of a command tool call.
/// </summary>
public sealed class McpCommandToolResult
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
    [JsonPropertyName("error")] public string Error { get; set; }
    [JsonPropertyName("command")] public string Command { get; set; }
    [JsonPropertyName("user")] public string User { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so the serialized timestamp is always a string.
    /// </summary>
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = string.Empty;
    [JsonPropertyName("execution_time_ms")] public long ExecutionTimeMs { get; set; }
    /// <summary>
    /// Null lists serialize as JSON null, because no ignore-null option is set here.
    /// </summary>
    [JsonPropertyName("errors")] public IList<string> Errors { get; set; }
    [JsonPropertyName("warnings")] public IList<string> Warnings { get; set; }

    /// <summary>Present on denials only: names the permission level that was required.</summary>
    [JsonPropertyName("required_permission")] public string RequiredPermission { get; set; }
}
