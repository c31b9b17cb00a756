namespace TalroTix.Agents;

public static class AgentNames
{
    /// <summary>
    /// The prefix and suffix wrap an agent name, so "planner" becomes "agent__planner__ask".
    /// </summary>
    public const string DelegationToolPrefix = "agent__";
    public const string BrokerToolPrefix = "broker__";
    public const string DelegationToolSuffix = "__ask";

    /// <summary>Tool exposure: delegation tools are agent-internal; broker tools are the external contract.</summary>
    public static string BrokerTool(string advertised) => BrokerToolPrefix + advertised;

    public static string DelegationTool(string agentName) => DelegationToolPrefix + agentName + DelegationToolSuffix;

    /// <summary>
    /// Tool names must match ^[a-zA-Z0-9_-]{1,64}$ on OpenAI, effectively the same on Anthropic. The agent name is
    /// part of the name, so an invalid one is refused at registration rather than producing a dead advertised tool.
    /// </summary>
    public static bool IsValidAgentName(string agentName)
    {
        // Null or empty is refused, since a tool name needs at least one character.
        if (string.IsNullOrEmpty(agentName)) return false;
        foreach (char c in agentName)
            if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-') return false;
        return true;
    }

    public static void EnsureValidAgentName(string agentName)
    {
        if (!IsValidAgentName(agentName))
            throw new System.ArgumentException(
                $"Agent name '{agentName}' is not valid. Use letters, digits, '_' or '-' only: the name becomes part of a tool name, and OpenAI and Anthropic reject anything else.",
                nameof(agentName));
    }
}
