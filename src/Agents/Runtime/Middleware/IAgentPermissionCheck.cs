namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>Decides whether a given principal (user/agent) may run a broker command at all.</summary>
public interface IAgentPermissionCheck
{
    /// <summary>
    /// True if <paramref name="principal"/> is authorized to execute the broker command known as
    /// <paramref name="commandToken"/> (case-insensitive short command token, e.g. "sessions.kick").
    /// </summary>
    bool IsCommandAllowed(string principal, string commandToken, out string? denialReason);
}
