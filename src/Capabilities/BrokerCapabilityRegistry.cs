/*
 * Holds the fixed set of broker capability names and the description text served for each one.
 * Names lists nine capabilities, and Describe maps each of those same nine to its text through a
 * switch. The two must be edited together: a name added to Names without a Describe arm makes
 * Describe throw for it. An arm added to Describe without a Names entry never matches a name taken
 * from the set.
 */
using System.Collections.Frozen;

namespace TalroTix.Capabilities;

/// <summary>
/// Single registration path for broker capabilities. A capability serves one shared definition as
/// an MCP tool and an A2A skill, both named by their registry entry.
/// </summary>
public static class BrokerCapabilityRegistry
{
    /// <summary>
    /// Compared ordinally, so membership is case-sensitive. Freezing builds the set once at type
    /// initialization for fast reads and prevents later changes.
    /// </summary>
    public static readonly FrozenSet<string> Names =
        new[] { "explore_topics", "diagnose", "provision_data_source", "deploy_lot", "run_connector", "query_connector",
                "render_surface", "get_surface_values", "get_storage_locations" }
            .ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// A C# string switch matches ordinally and case-sensitively, like Names. For example,
    /// "Diagnose" or any unlisted name reaches the default arm and throws
    /// ArgumentOutOfRangeException carrying the offending value.
    /// </summary>
    public static string Describe(string name) => name switch
    {
        "explore_topics" =>
            "List MQTT topics the broker knows about, with inferred JSON schema. " +
            "Default concise pages (max 50) omit payloads; use response_format=detailed for payloads and " +
            "field-level schema. Use filter to narrow by topic prefix. Does not wait for live publishes.",
        "diagnose" =>
            "Aggregate broker health in one call: connection status, action errors, and pending status. " +
            "Takes no arguments. Partial results are returned when a source fails, with each failure listed in errors[].",
        "provision_data_source" =>
            "Provision an OT or database connector from a LoT DEFINE ROUTE (or DEFINE CONNECTOR). " +
            "Required: route_type, name. Omit definition to fetch the connector-type template without deploying. " +
            "With definition, adds the connector, checks the connection, then explores matching topics " +
            "(filter, or the connector name as prefix).",
        "deploy_lot" =>
            "Atomically deploy LoT DEFINE ACTION, MODEL, ROUTE (or CONNECTOR), AGENT, and RULE blocks. " +
            "Adds them in source order via one command per DEFINE (AGENT blocks through -addAgent, so " +
            "place an agent after the LLM connector it uses); after each action, checks compile errors. " +
            "On first failure, removes everything this call added (reverse order) and returns rolled_back=true. " +
            "Write tool — not available in Insight mode.",
        "run_connector" =>
            "Run one event of a connector now and return its result, waiting up to wait_ms for the message on " +
            "the event's destination topic. Write tool — not available in Insight mode.",
        "query_connector" =>
            "Run one read-only query (SELECT, WITH, SHOW, EXPLAIN or DESCRIBE) on a connector that sets AGENT_QUERIES, " +
            "or list the tables and columns it can read (operation=schema). Rows are capped by the connector.",
        "render_surface" =>
            "Render a one-shot A2UI 1.0 surface (title, flat component list, optional bindings to topics and static " +
            "data) and return its messages; the current values of bound topics are read with the caller's rights.",
        "get_surface_values" =>
            "Return the current values for a rendered surface's bindings ({ topic, json_path? } by JSON Pointer), " +
            "read with the caller's rights. Used by the surface view to refresh itself.",
        "get_storage_locations" =>
            "List the storage folders the broker may write to, and the recommended STORAGE_DIR for a file-storage " +
            "connector named route_name (default 'history').",
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown capability.")
    };
}
