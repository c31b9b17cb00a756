namespace TalroTix.Agents;

/// <summary>
/// Names the tools an agent is offered.
///
/// The name carries a kind, so distinct actions never share a name:
///
/// - <c>broker__&lt;name&gt;</c>: the broker's own tool, with the name
///   the broker gave it.
/// - <c>agent__&lt;name&gt;__ask</c>: delegation to another agent.
/// - <c>handoff__&lt;name&gt;</c>: handing the conversation to another
///   agent.
///
/// These are pure conversions, so every caller builds the same name for
/// the same tool.
/// </summary>
public static class AgentNames
{
    /// <summary>
    /// Each prefix differs, so a broker tool, delegation and handoff for the same name never
    /// collide.
    /// </summary>
    public const string BrokerToolPrefix = "broker__";
    public const string DelegationToolPrefix = "agent__";
    public const string DelegationToolSuffix = "__ask";
    public const string HandoffToolPrefix = "handoff__";

    /// <summary>
    /// The advertised name is appended as given and is not checked against the allowed characters.
    /// </summary>
    public static string BrokerTool(string advertised) =>
        BrokerToolPrefix + advertised;

    /// <summary>
    /// For agent "planner" this gives "agent__planner__ask".
    /// </summary>
    public static string DelegationTool(string agentName) =>
        DelegationToolPrefix + agentName + DelegationToolSuffix;

    public static string HandoffTool(string agentName) =>
        HandoffToolPrefix + agentName;

    /// <summary>
    /// Whether <paramref name="agentName"/> is safe to use as a tool-name
    /// component: letters, digits, <c>_</c> and <c>-</c>.
    /// </summary>
    public static bool IsValidAgentName(string agentName)
    {
        // An empty or null name is refused, since the tool name would then carry only a prefix.
        if (string.IsNullOrEmpty(agentName))
        {
            return false;
        }

        foreach (var c in agentName)
        {
            // Only ASCII letters and digits pass, so accented or other non-ASCII letters are
            // refused.
            if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Refuses an agent name that would corrupt a tool name.
    /// </summary>
    public static void EnsureValidAgentName(string agentName)
    {
        // Callers that need a hard stop use this; callers that only test use the Boolean form.
        if (!IsValidAgentName(agentName))
        {
            throw new ArgumentException(
                $"Agent name '{agentName}' is not valid. Use letters, digits, '_' or '-' only: " +
                "the name becomes part of a tool name, and OpenAI and Anthropic reject anything else.",
                nameof(agentName));
        }
    }
}
