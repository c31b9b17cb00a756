using System;
using System.Collections.Generic;
using TalroTix.Routes.Base;

namespace TalroTix.Routes.AI;

/// <summary>
/// Lookups on a route's event mappings used by AI triggers.
/// </summary>
internal static class AiTriggerSupport
{
    /// <summary>The destination topic of an event mapping, or null when unbound.</summary>
    internal static string? DestinationTopic(IReadOnlyDictionary<string, DatabaseEvent> events, string mappingName)
    {
        // Whitespace-only destinations count as unbound.
        var found = Find(events, mappingName)?.DestinationTopic;
        return string.IsNullOrWhiteSpace(found) ? null : found;
    }

    /// <summary>
    /// The TOOL parameter of a mapping (quotes trimmed), falling back to the mapping name.
    /// </summary>
    internal static string ToolName(IReadOnlyDictionary<string, DatabaseEvent> events, string mappingName)
    {
        var parameters = Find(events, mappingName)?.Parameters;
        if (parameters != null)
        {
            foreach (var kv in parameters)
            {
                // The key matches case-insensitively. The first non-blank TOOL entry wins when
                // more than one matches.
                if (string.Equals(kv.Key, "TOOL", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(kv.Value))
                {
                    // Trims outer whitespace first, then quotes, so ' "x" ' becomes x.
                    return kv.Value.Trim().Trim('"');
                }
            }
        }
        return mappingName ?? string.Empty;
    }

    private static DatabaseEvent? Find(IReadOnlyDictionary<string, DatabaseEvent> events, string mappingName)
    {
        if (string.IsNullOrEmpty(mappingName))
        {
            return null;
        }
        // An exact match is tried first. The case-insensitive scan then returns the first match in
        // enumeration order when names differ only by case.
        if (events.TryGetValue(mappingName, out var found))
        {
            return found;
        }
        foreach (var kv in events)
        {
            if (string.Equals(kv.Key, mappingName, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value;
            }
        }
        return null;
    }
}
