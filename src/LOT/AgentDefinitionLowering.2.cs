namespace TalroTix.LOT;

/// <summary>
/// Constants and helpers for lowering the high-level <c>TYPE AGENT_DEFINITION</c> route
/// into an ordinary agent provider.
/// </summary>
public static class AgentDefinitionLowering
{
    /// <summary>The high-level route type this module lowers.</summary>
    public const string RouteType = "AGENT_DEFINITION";

    /// <summary>The lowered provider's config carrier type.</summary>
    public const string AgentConfigType = "AGENT";

    /// <summary>Per-tool config carrier type.</summary>
    public const string ToolConfigType = "TOOL";

    /// <summary>
    /// Settings key on the agent's own config that holds its USES LLM-CONNECTOR ref.
    /// </summary>
    public const string LlmRouteSetting = "LLM_ROUTE";

    /// <summary>Optional public name for a TYPE TOOL route. Defaults to the route code when absent.</summary>
    public const string ToolNameSetting = "NAME";

    /// <summary>
    /// The removed `AGENT_V2` route type; committed source using it fails with
    /// <see cref="AgentV2RemovedMessage"/>.
    /// </summary>
    public const string RemovedAgentV2Type = "AGENT_V2";

    /// <summary>Renamed-wire diagnostic raised for <see cref="RemovedAgentV2Type"/> routes.</summary>
    public const string AgentV2RemovedMessage =
        "AGENT_V2 was replaced by DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-agents.md).";

    /// <summary>
    /// The retired `TYPE AGENT` wire token; committed source using it fails with
    /// <see cref="AgentRemovedMessage"/>.
    /// </summary>
    public const string RemovedAgentType = "AGENT";

    /// <summary>Renamed-wire diagnostic raised for removed `TYPE AGENT` routes.</summary>
    public const string AgentRemovedMessage =
        "TYPE AGENT was removed. Define the model as a TYPE LLM connector and the agent as DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-agents.md).";

    /// <summary>The agent's USES LLM-CONNECTOR ref, or empty if absent.</summary>
    public static string LlmRouteOf(RouteProvider agent)
    {
        // Only configs of type AGENT are searched. The first one that holds LLM_ROUTE wins.
        foreach (var config in agent.Configs)
        {
            if (config.ConfigType == AgentConfigType
                && config.Settings.TryGetValue(LlmRouteSetting, out var route))
            {
                // A stored null value is normalised to empty.
                return route ?? string.Empty;
            }
        }
        // An empty result covers both "no AGENT config" and "no LLM_ROUTE key". Callers cannot
        // tell these apart.
        return string.Empty;
    }
}
