namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// The agent's delegated-authority gate (ADR-013 D2, S1 MEDIUM fix): every tool command an
/// agent execution issues runs under an AGENT-SCOPED role check derived from the agent's
/// skill-bounded tool set. This is what stops a READ-level agent invoked by a written admin
/// session from issuing admin-level tools - the invoker's own write permission NEVER carries
/// through to the agent. The composition root's adapter implements this over the agent's
/// authority (<c>AgentRunner.IsCommandPermitted</c>) with no token knowledge of its own, and
/// the agent-tools runner consults it for every tool token.
/// </summary>
/// <remarks>
/// Core keeps this shape so the dispatcher's middleware never demands a permission adapter
/// (an EMPTY tool set denies every command, the fail-closed default); the null adapter admits
/// every command, but no production agent execution runs without one.
/// </remarks>
public interface IAgentPermissionCheck
{
    /// <summary>
    /// Whether <paramref name="principal"/>'s authority admits the command token
    /// <paramref name="commandToken"/> (<c>ADD USER</c>, <c>UPSERT CONFIG</c>, ...).
    /// Returns <c>true</c> only when the principal exists, the command is on the agent's
    /// declared authority (skill-bounded + boundary-gated), AND its level is within the
    /// principal's permitted towers. On a denial, <paramref name="denialReason"/> carries a
    /// stable code (<c>permission_denied</c>, <c>unknown_command</c>) the gate maps onto the
    /// result-error vocabulary.
    /// </summary>
    bool IsCommandAllowed(string principal, string commandToken, out string denialReason);
}
