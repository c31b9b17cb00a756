namespace TalroTix.Agents.Definition;

/// <summary>
/// Autonomy ceiling of an AI agent, read off the command token its declared skill names by the
/// SAME classifier that produces the MCP <c>CommandLevel</c> (ADR-011):
/// <see cref="Read"/> = Query, <see cref="Write"/> = SafeMutation,
/// <see cref="WriteConfirm"/> = DestructiveBroker. ADR-013 D2 caps an AGENT at these three; the
/// command surface's own Restricted/UserSpace tier (beyond DestructiveBroker) is NEVER agent
/// reachable, even when a skill names such a command.
/// </summary>
public enum AgentToolLevel
{
    /// <summary>
    /// Order matters if callers compare levels: Read is the lowest ceiling and WriteConfirm the
    /// highest an agent may reach.
    /// </summary>
    Read,
    Write,
    WriteConfirm
}
