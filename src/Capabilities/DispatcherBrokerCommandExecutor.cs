using TalroTix.Commands;
using TalroTix.Clustering.Lot;
using TalroTix.Rules;
using TalroTix.Users;
using TalroTix.MCP;

namespace TalroTix.Capabilities;

public sealed class DispatcherBrokerCommandExecutor : IBrokerCommandExecutor
{
    /// <summary>
    /// By default a blank user falls back to the MCP caller's identity.
    /// </summary>
    public DispatcherBrokerCommandExecutor() : this(useMcpCallerContext: true) { }

    /// <param name="useMcpCallerContext">When false, a missing <c>user</c> is an explicit failure rather
    /// than a fallback to the ambient MCP caller identity — for callers that impersonate a user deliberately.</param>
    public DispatcherBrokerCommandExecutor(bool useMcpCallerContext)
    {
        _useMcpCallerContext = useMcpCallerContext;
    }

    private readonly bool _useMcpCallerContext;

    public CommandResult Authorize(string token, string user)
        => TryPrepare(token, user, out _, out _) ?? new CommandResult
        {
            Success = true,
            Message = "authorized",
        };

    public CommandResult Execute(string token, string argument, string user)
    {
        if (TryPrepare(token, user, out var effectiveUser, out var spec) is { } failure)
            return failure;

        // Refusal is checked against the canonical token, so an alias of the same command cannot
        // get past the Thing-owned-child guard.
        var refusal = Things.ThingOwnedChildGuard.Refusal(
            LotCommandDispatcher.CanonicalCommandToken(spec!, token), argument);
        if (refusal is not null)
        {
            return Fail(refusal);
        }

        // The requesting user stays set until the handler returns and is cleared when the using
        // block ends.
        using var requestingUser = LotCommandDispatcher.UseRequestingUser(effectiveUser);
        return LotWriteGate.Run(spec!, argument, effectiveUser,
            () => McpServerTools.ExecuteHandlerMethod(spec!.Namespace, spec.HandlerName, spec.MethodName, argument));
    }

    // The one place authorisation happens, so Authorize and Execute can never disagree.
    private CommandResult? TryPrepare(string token, string user, out string effectiveUser, out CommandSpec? spec)
    {
        effectiveUser = user;
        spec = null;

        // The ambient caller is consulted only when no user was passed in; an explicit user always
        // wins.
        if (string.IsNullOrWhiteSpace(effectiveUser) && _useMcpCallerContext)
        {
            var callerUser = McpCallerContext.Current?.UserName;
            if (!string.IsNullOrWhiteSpace(callerUser))
                effectiveUser = callerUser;
        }

        // No caller identity means an unauthenticated call — refuse it outright rather than run it as a
        // fabricated admin.
        if (string.IsNullOrWhiteSpace(effectiveUser))
            return Fail("No authenticated identity for this call. MCP clients must present a bearer token.");

        var commands = LotCommandDispatcher.GetCommandSpecs();
        // Token lookup comes before the user lookup, so an unknown command is reported even for an
        // unknown user.
        if (!commands.TryGetValue(token, out spec))
            return Fail("Unknown command: " + token);

        var mqttUser = MQTTUsers.GetUserByUsername(effectiveUser);
        if (mqttUser is null)
            return Fail("User '" + effectiveUser + "' not found");

        // No extra context is passed, so only the command's required permission is checked.
        if (!PermissionRules.CheckPermission(spec.RequiredPermission, mqttUser, null))
            return Fail($"Permission denied for user '{effectiveUser}' on command '{spec.CommandName}'");

        return null;
    }

    /// <summary>
    /// The message also goes into Errors, so callers that only read Errors still see why it failed.
    /// </summary>
    private static CommandResult Fail(string message)
        => new() { Success = false, Message = message, Errors = [message] };
}
