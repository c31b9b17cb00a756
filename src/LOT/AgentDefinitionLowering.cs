
namespace TalroTix.LOT;

/// <summary>
/// Named vocabulary for storing a DEFINE AGENT definition.
///
/// <para>An agent definition is stored as a <see cref="RouteProvider"/>: the agent's model and
/// settings live in an AGENT config and each bound tool in a TOOL config. These names were
/// collected here instead of being repeated as bare string literals.</para>
/// </summary>
public static class AgentDefinitionLowering
{
    /// <summary>RouteProvider.Type an agent definition is stored as.</summary>
    public const string RouteType = "AGENT_DEFINITION";

    /// <summary>RouteProvider.Configs element type carrying the agent's model and settings.</summary>
    public const string AgentConfigType = "AGENT";

    /// <summary>RouteProvider.Configs element type for each bound tool.</summary>
    public const string ToolConfigType = "TOOL";

    /// <summary>AGENT config setting naming the connector / LLM model the agent runs against.</summary>
    public const string LlmRouteSetting = "LLM_ROUTE";

    /// <summary>TOOL config setting naming the tool.</summary>
    public const string ToolNameSetting = "NAME";

    /// <summary>
    /// Retired definition type, answered with a migration message.
    /// </summary>
    public const string RemovedAgentV2Type = "AGENT_V2";

    /// <summary>
    /// Text returned when an AGENT_V2 definition is met.
    /// </summary>
    public const string AgentV2RemovedMessage =
        "AGENT_V2 was replaced by DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-def-agents.md).";

    /// <summary>
    /// Removed bare <c>TYPE AGENT</c> definition type, answered with a migration message.
    /// </summary>
    public const string RemovedAgentType = "AGENT";

    /// <summary>
    /// Text returned when a bare TYPE AGENT definition is met; note that AGENT is also the name of
    /// the AgentConfigType config element.
    /// </summary>
    public const string AgentRemovedMessage =
        "TYPE AGENT was removed. Define the model as a TYPE LLM connector and the agent as "
        + "DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-def-agents.md).";

    /// <summary>The bound LLM connector / model name held in a lowered agent's AGENT config.</summary>
    public static string LlmRouteOf(RouteProvider agent)
    {
        // Configs are scanned in order, and the first AGENT config that has LLM_ROUTE wins, even
        // if its value is null.
        foreach (var config in agent.Configs)
        {
            // The comparison is ordinal and case-sensitive, so a config typed "agent" is not
            // matched.
            if (config.ConfigType == AgentConfigType && config.Settings.TryGetValue(LlmRouteSetting, out var value))
                return value ?? string.Empty;
        }

        // No AGENT config, or one without LLM_ROUTE, gives an empty string rather than null.
        return string.Empty;
    }
}
