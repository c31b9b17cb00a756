using System.Text.Json;

namespace TalroTix.Agents.Definition;

/// <summary>
/// Which resources an agent may reach through a tool, and at which level.
/// </summary>
/// <param name="Tool">Tool name, either a canonical name or one of its aliases (see <see cref="Canonical"/>).</param>
/// <param name="Topics">MQTT topics the tool may read or write.</param>
/// <param name="Targets">Named targets: LOTs for the LOT tools, connectors for the connector tools.</param>
/// <param name="Level">Read, write or both.</param>
public sealed record AgentToolGrant(
    string                    Tool,
    IReadOnlyList<string>     Topics,
    IReadOnlyList<string>     Targets,
    AgentToolLevel            Level)
{
    /// <summary>The SCOPED value the grant was written with, when it was one; <c>null</c> otherwise.</summary>
    public string? WrittenAs { get; init; }

    /// <summary>The catalog entry for the server's own tools.</summary>
    public const string Mcp = "mcp";

    /// <summary>An alias of <c>execute_routes</c>.</summary>
    public const string ExecuteConnectorsAlias = "execute_connectors";

    /// <summary>
    /// Maps every known tool name, primary names and aliases alike, to the name the engine enforces.
    /// </summary>
    private static readonly Dictionary<string, string> CanonicalNames = new(StringComparer.Ordinal)
    {
        ["mqtt_read"]                   = "read_mqtt",
        ["mqtt_write"]                  = "write_mqtt",
        ["lot_read"]                    = "read_lot",
        ["lot_write"]                   = "create_lot",
        ["lot_run"]                     = "run_lot_once",
        ["action_run"]                  = "execute_actions",
        ["connector_run"]               = "execute_routes",
        ["connector_query"]             = "query_connector",
        ["mcp"]                         = "mcp",
        ["read_mqtt"]                   = "read_mqtt",
        ["write_mqtt"]                  = "write_mqtt",
        ["read_lot"]                    = "read_lot",
        ["create_lot"]                  = "create_lot",
        ["run_lot_once"]                = "run_lot_once",
        ["execute_actions"]             = "execute_actions",
        ["execute_routes"]              = "execute_routes",
        ["execute_connectors"]          = "execute_routes",
        ["query_connector"]             = "query_connector",
    };

    /// <summary>The primary tool names a definition is written with.</summary>
    public  static readonly IReadOnlyList<string>     PrimaryNames =
    [
        "mqtt_read", "mqtt_write", "lot_read", "lot_write", "lot_run",
        "action_run", "connector_run", "connector_query", "mcp",
    ];

    /// <summary>
    /// Every name the catalog decodes: the <see cref="PrimaryNames"/> and their aliases.
    /// </summary>
    public  static readonly IReadOnlyList<string>     Vocabulary = [.. CanonicalNames.Keys];

    /// <summary>
    /// The canonical names whose tool only reads. They never leave an agent able to change the engine — see
    /// <see cref="IsWriteGrant"/>.
    /// </summary>
    private static readonly HashSet<string> ReadTools = new(StringComparer.Ordinal) { "read_mqtt", "read_lot", "query_connector" };

    /// <summary>Decodes a tool name to its canonical name; an unknown name decodes to itself.</summary>
    public static string Canonical(string tool)
        => CanonicalNames.TryGetValue(tool, out var canonical) ? canonical : tool;

    /// <summary>Whether the name is one this catalog knows, including its aliases.</summary>
    public static bool IsKnown(string tool) => CanonicalNames.ContainsKey(tool);

    /// <summary>Whether the tool changes the engine.</summary>
    public static bool IsWriteTool(string tool) => !ReadTools.Contains(Canonical(tool));

    /// <summary>Whether the grant lets the agent change the engine, rather than only read it.</summary>
    public static bool IsWriteGrant(AgentToolGrant grant)
    {
        // Every tool except read_mqtt, read_lot and query_connector counts as a write, and that
        // includes an unknown tool name. The level is ignored for all tools except mcp, so
        // mqtt_write with Read is still a write grant. Only mcp with Read is downgraded to
        // read. The mcp check compares the name as written, and mcp has no alias.
        ArgumentNullException.ThrowIfNull(grant);
        // Only `mcp` takes its access from the grant's level; every other tool states it by its name.
        return IsWriteTool(grant.Tool) && !(grant.Tool == Mcp && grant.Level == AgentToolLevel.Read);
    }
}

/// <param name="Value">The SCOPED value as written in a definition.</param>
/// <param name="Level">What that value means.</param>
public sealed record AgentScopedValue(string Value, AgentToolLevel Level);
