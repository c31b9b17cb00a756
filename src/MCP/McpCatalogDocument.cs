/*
 * Defines the JSON shape of the MCP tool catalog that McpToolCatalog.Build fills. One document
 * carries a revision hash, the policy flags, the display groups, one entry per tool and name
 * patterns for tools created at runtime. Every property maps to a snake_case key through
 * JsonPropertyName, so renaming a C# member leaves the wire keys unchanged.
 */
using System.Text.Json.Serialization;

namespace TalroTix.MCP
{
    /// <summary>
    /// A family of tools whose names are built at runtime, described by a
    /// name pattern.
    /// </summary>
    public sealed record McpCatalogDynamicTools(
        [property: JsonPropertyName("pattern")] string Pattern,
        [property: JsonPropertyName("description")] string Description);

    /// <summary>
    /// The required members force every object initializer to supply the revision, both policy
    /// flags and all three lists.
    /// </summary>
    public sealed class McpCatalogDocument
    {
        /// <summary>
        /// Build never sets this, so the serialized value is this default of 1.
        /// </summary>
        [JsonPropertyName("catalog_version")]
        public int CatalogVersion { get; init; } = 1;

        [JsonPropertyName("revision")]
        public required string Revision { get; init; }

        [JsonPropertyName("broker_version")]
        public string? BrokerVersion { get; init; }

        [JsonPropertyName("mcp_enabled")]
        public required bool McpEnabled { get; init; }

        [JsonPropertyName("enable_all_tools")]
        public required bool EnableAllTools { get; init; }

        [JsonPropertyName("groups")]
        public required IReadOnlyList<McpCatalogGroup> Groups { get; init; }

        [JsonPropertyName("tools")]
        public required IReadOnlyList<McpCatalogTool> Tools { get; init; }

        [JsonPropertyName("dynamic_tools")]
        public required IReadOnlyList<McpCatalogDynamicTools> DynamicTools { get; init; }
    }

    /// <summary>One display group of the catalog: its id and its heading.</summary>
    public sealed record McpCatalogGroup(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("title")] string Title);

    /// <summary>One tool of the catalog with its effective enabled state.</summary>
    public sealed class McpCatalogTool
    {
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        [JsonPropertyName("title")]
        public string? Title { get; init; }

        [JsonPropertyName("group")]
        public required string Group { get; init; }

        [JsonPropertyName("description")]
        public string? Description { get; init; }

        /// <summary>
        /// Both default to false when unset; Build takes ReadOnly from the tool's read-only hint
        /// and Sensitive from McpToolCatalog.IsSensitive.
        /// </summary>
        [JsonPropertyName("read_only")]
        public bool ReadOnly { get; init; }

        [JsonPropertyName("sensitive")]
        public bool Sensitive { get; init; }

        /// <summary>
        /// Defaults to an empty list, so an entry built without aliases serializes as an empty
        /// array rather than null.
        /// </summary>
        [JsonPropertyName("aliases")]
        public IReadOnlyList<string> Aliases { get; init; } = [];

        /// <summary>
        /// Judged by the gate of the current configuration, not by the all-enabled gate used to
        /// enumerate the tools.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; init; }

        /// <summary>builtin, command or capability.</summary>
        [JsonPropertyName("kind")]
        public required string Kind { get; init; }
    }
}
