using System.Text.Json.Serialization;

namespace TalroTix.MCP
{
    /// <summary>
    /// The structured, schema'd result of running a broker ACTION through MCP.
    /// Mirrors the ActionHandler envelope ({success, message, ...}) in a stable shape
    /// the agent can reason about instead of parsing concatenated text.
    /// </summary>
    public sealed class McpActionToolResult
    {
        /// <summary>
        /// Every property carries an explicit camelCase name, so the serialized keys match the
        /// published output schema whatever the serializer's naming policy.
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>The action's human-facing answer.</summary>
        [JsonPropertyName("message")]
        public string? Message { get; set; }

        /// <summary>Any structured data the action emitted alongside its message.</summary>
        [JsonPropertyName("data")]
        public object? Data { get; set; }

        /// <summary>Populated on failure.</summary>
        [JsonPropertyName("error")]
        public string? Error { get; set; }

        /// <summary>The action that was run.</summary>
        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        /// <summary>
        /// The timestamp is a UTC ISO-8601 string with milliseconds and a trailing Z, formatted by
        /// the producer rather than left as a DateTime.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public string Timestamp { get; set; } = "";
    }
}
