namespace TalroTix.Commands;

/// <summary>
/// The command domain's ERROR namespace (DEVICE_*, USER_* ... like the LOT validator's own
/// LOT0NNN/LOT2NNN/... tiers), separate from the lex TOKEN ranges CommandRegistry.PrefixToken
/// derives from CommandToken — error codes are NOT tokens. A RegisterNoun throw, a cycle,
/// split colliding registrations, or a self-colliding spec are authoring bugs, not runtime
/// conditions, so they throw at registration/probe time rather than being mapped onto the
/// error envelope.
/// </summary>
public static class CommandErrorCodes
{
    /// <summary>
    /// ROUTE_INIT_FAILED: <c>DB_Init</c> could not open a saved route (createNewDb first). One
    /// stable, named catchable value (STABILITY.md) replacing the old exit-2 ExitWith teardown,
    /// a gap the notebook's three-mode integration proved: restoring a saved route had no
    /// catchable failure.
    /// </summary>
    public const string RouteInitFailed = "ROUTE_INIT_FAILED";

    /// <summary>ROUTE_ACTION_LIMIT_EXCEEDED: <c>AddActionsToRoute</c> refused the insertion.</summary>
    public const string RouteActionLimitExceeded = "ROUTE_ACTION_LIMIT_EXCEEDED";
}
