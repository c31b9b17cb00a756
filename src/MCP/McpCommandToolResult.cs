/*
 * Carries the outcome of a command run or a command-catalog read as a JSON object, with snake_case
 * wire names fixed by the JsonPropertyName attributes, so renaming a C# property leaves the
 * serialized form unchanged.
 */
using System.Text.Json.Serialization;

namespace TalroTix.MCP;

/// <summary>
/// Structured MCP tool response for command execution and command-catalog reads.
/// </summary>
public sealed class McpCommandToolResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("user")]
    public string? User { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null, so the timestamp key always serializes as a
    /// string even when no time was set.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = string.Empty;

    [JsonPropertyName("execution_time_ms")]
    public long ExecutionTimeMs { get; set; }

    [JsonPropertyName("errors")]
    public IList<string> Errors { get; set; }

    [JsonPropertyName("warnings")]
    public IList<string> Warnings { get; set; }

    [JsonPropertyName("required_permission")]
    public string? RequiredPermission { get; set; }
}
