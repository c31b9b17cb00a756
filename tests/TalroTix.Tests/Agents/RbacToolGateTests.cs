/*
 * Drives RbacToolGate with a stub permission check that allows only the command token
 * "-listRoutes" and refuses every other token with a reason naming the principal. CallAsync builds
 * a new gate for principal "operator" on each call and hands it a tool body that returns "ran".
 * The returned value therefore shows whether the gate let the call through or answered in its
 * place. The second test merges an unscoped Read grant with a topic-scoped Write grant for the
 * same tool into a single scope and checks the level each topic gets.
 */
using TalroTix.Agents;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Runtime.Middleware;
using Xunit;

namespace TalroTix.Tests.Agents;

/// <summary>The agent tool middleware's RBAC gate: which tool calls it checks, and what it answers when it refuses.</summary>
public class RbacToolGateTests
{
    private sealed class Check(string allowedToken) : IAgentPermissionCheck
    {
        public bool IsCommandAllowed(string principal, string commandToken, out string? denialReason)
        {
            // The reason is null exactly when the token matches, so the returned boolean and the
            // out value always agree.
            denialReason = commandToken == allowedToken ? null : $"user '{principal}' may not run {commandToken}";
            return denialReason == null;
        }
    }

    private static async Task<object?> CallAsync(Dictionary<string, object?> properties, Dictionary<string, object?>? arguments = null)
    {
        // The second AgentIdentity argument is the principal that the stub puts into its denial
        // text, which is why the expected message below says 'operator'.
        var gate = new RbacToolGate(new Check("-listRoutes"), new AgentIdentity("a", "operator"));
        return await gate.ExecuteAsync("tool", properties, arguments, _ => ValueTask.FromResult<object?>("ran"), CancellationToken.None);
    }

    [Fact]
    public async Task CommandToolsAreCheckedAgainstThePrincipal_AclCheckedToolsPass_AndUnmappedOnesAreRefused()
    {
        Assert.Equal("ran", await CallAsync(new() { ["calrorel.command_token"] = "-listRoutes" }));
        // A refused call never reaches the tool body; its answer is the stub's reason behind an
        // "unauthorized: Permission denied: " prefix.
        Assert.Equal("unauthorized: Permission denied: user 'operator' may not run -removeRoute",
            await CallAsync(new() { ["calrorel.command_token"] = "-removeRoute" }));
        Assert.Equal("ran", await CallAsync(new() { ["calrorel.acl_checked"] = true }));
        // Properties carrying neither a command token, a per-target map nor the acl_checked flag
        // give an answer starting with "unknown_tool:" rather than running the tool.
        Assert.StartsWith("unknown_tool:", (string)(await CallAsync(new()))!);

        var byTarget = new Dictionary<string, object?>
        {
            ["calrorel.command_token_by_target"] = (IReadOnlyDictionary<string, string>)new Dictionary<string, string> { ["routes"] = "-listRoutes" },
            ["calrorel.scope_argument"] = "target",
        };
        // The scope_argument property names the call argument whose value picks the token from the
        // map: "routes" maps to "-listRoutes", which the stub allows.
        Assert.Equal("ran", await CallAsync(byTarget, new() { ["target"] = "routes" }));
        // "users" has no entry in the map, and the call is answered as unauthorized rather than as
        // an unknown tool.
        Assert.StartsWith("unauthorized:", (string)(await CallAsync(byTarget, new() { ["target"] = "users" }))!);
    }

    [Fact]
    public void AnUnscopedReadGrantBesideAScopedWriteGrantKeepsOtherTopicsAtRead()
    {
        var scope = Assert.Single(AgentToolScope.Merge([
            new AgentToolGrant("write_mqtt", [], [], AgentToolLevel.Read),
            new AgentToolGrant("write_mqtt", ["plant/a"], [], AgentToolLevel.Write)]));
        // "plant/b" is covered only by the unscoped grant and stays at Read, while "plant/a" is
        // covered by both grants and gets Write.
        Assert.Equal(AgentToolLevel.Read, scope.LevelOf(granted => AgentScopeGate.Covers("write_mqtt", granted, "plant/b")));
        Assert.Equal(AgentToolLevel.Write, scope.LevelOf(granted => AgentScopeGate.Covers("write_mqtt", granted, "plant/a")));
    }
}
