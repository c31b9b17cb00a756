using TalroTix.Commands;

namespace TalroTix.Capabilities;

/// <summary>
/// Runs one command-surface noun on behalf of an MCP caller, under an explicit user. The
/// capability seam keeps Core IGNORANT of the command classes: the composition root's
/// capabilities host builds this out of <c>CommandRegistry</c> + <c>CommandGate</c>
/// (<c>BrokerCommandExecutor</c>), never core, so no Core project links the broker's command
/// noun. A core tool holds an optional
/// <c>IBrokerCommandExecutor</c> and asks if present; the host registers one only inside a
/// full broker run, where, like the broker's own executor, the registry and gate precede the
/// transport binding, breaking what would otherwise be a Core cycle.
/// </summary>
public interface IBrokerCommandExecutor
{
    /// <summary>
    /// Dispatches <paramref name="token"/> with <paramref name="argument"/> under the
    /// privacy-safe label <paramref name="user"/> (a session holder like <c>mcp:&lt;user&gt;</c>,
    /// never a bearer; <c>LogPrincipal.TransportTag</c> over the wire): resolve the
    /// longest matching prefix, gate it (<c>CommandMw</c>), run the handler inside the gate
    /// block. The result is the SAME envelope the CLI, App IDE, and Server API produce, so
    /// values unwrap identically across every surface; an unknown noun yields the
    /// standard Fail result, never a thrown exception.
    /// </summary>
    CommandResult Execute(string token, string argument, string user);

    /// <summary>
    /// Authorizes an in-process composition-root caller for destructive external command-backed
    /// MCP tools. Core owns the routing/schema reflection, while this host seam owns command
    /// permissions and the same broker confirmation machinery as CLI calls. The returned result
    /// uses ConfirmationRequired for RequireConfirmation roles.
    /// </summary>
    CommandResult Authorize(string token, string user);
}
