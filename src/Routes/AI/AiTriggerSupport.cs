using TalroTix.Routes.Base;

namespace TalroTix.Routes.AI;

/// <summary>
/// Shared lookups for the two AI mappings — AI_AGENT (agent engine) and AI_MCP
/// (MCP client bridge). Both resolve the same "event value" parameter: the
/// TOPIC_RECEIVER name is the inbound topic it matched; the DESTINATION names the
/// topic the AI's answer publishes to.
/// </summary>
internal static class AiTriggerSupport
{
    private static DatabaseEvent? Find(IReadOnlyDictionary<string, DatabaseEvent> events, string? mappingName)
    {
        // Null or empty mapping names resolve to nothing, so both callers treat them as unmapped.
        if (string.IsNullOrEmpty(mappingName)) return null;
        // An exact key match wins; the case-insensitive scan runs only as a fallback, and when
        // several keys differ only by case it returns whichever the dictionary enumerates first.
        if (events.TryGetValue(mappingName, out var exact)) return exact;
        foreach (var kvp in events)
        {
            if (string.Equals(kvp.Key, mappingName, StringComparison.OrdinalIgnoreCase)) return kvp.Value;
        }
        return null;
    }

    /// <summary>The DESTINATION topic of the AI_AGENT/AI_MCP mapping, or null when unmapped.</summary>
    internal static string? DestinationTopic(IReadOnlyDictionary<string, DatabaseEvent> events, string? mappingName)
    {
        var value = Find(events, mappingName)?.DestinationTopic;
        // A blank or whitespace destination counts as unmapped, so callers never publish to an
        // empty topic.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>The ADD TOOL name for audit rows — the TOOL parameter, mapping name as fallback.</summary>
    internal static string ToolName(IReadOnlyDictionary<string, DatabaseEvent> events, string? mappingName)
    {
        var mapping = Find(events, mappingName);
        if (mapping?.Parameters is not null)
        {
            foreach (var kvp in mapping.Parameters)
            {
                // The key is matched case-insensitively; the first non-blank TOOL value wins.
                if (string.Equals(kvp.Key, "TOOL", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(kvp.Value))
                    return kvp.Value.Trim().Trim('"');
            }
        }
        // Never returns null; an unknown mapping falls back to its own name, or an empty string.
        return mappingName ?? "";
    }
}
