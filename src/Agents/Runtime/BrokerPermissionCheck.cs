using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Capabilities;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// A <see cref="IAgentPermissionCheck" /> backed by the broker's real capability executor, so an agent sees exactly
/// the catalogue a user would and runs commands exactly as that user.
/// </summary>
/// <remarks>
/// This is the credentialed-proxy edge: the runtime itself holds no identity and grants nothing. It asks the broker,
/// the broker consults the user's own permissions, and only then does the tool that called this run anything. The
/// <c>principal</c> is whatever the runtime was told arrived with the task, never something the model said.
/// </remarks>
public sealed class BrokerPermissionCheck : IAgentPermissionCheck
{
    private readonly IBrokerCommandExecutor _executor;

    /// <summary>
    /// Creates a check over <paramref name="executor" />, or the standard dispatcher-backed one when none is given.
    /// </summary>
    public BrokerPermissionCheck(IBrokerCommandExecutor? executor = null)
    {
        // With no executor given, a dispatcher-backed one is created for this check alone.
        _executor = executor ?? new DispatcherBrokerCommandExecutor();
    }

    /// <inheritdoc />
    public bool IsCommandAllowed(string principal, string commandToken, out string? denialReason)
    {
        // Authorization is decided entirely by the executor for this principal; the check adds no
        // rules of its own.
        var authorization = _executor.Authorize(commandToken, principal);
        if (authorization.Success)
        {
            denialReason = null;
            return true;
        }

        // The executor's message is passed through unchanged so the user sees the broker's own
        // reason for the refusal.
        denialReason = authorization.Message;
        return false;
    }
}
