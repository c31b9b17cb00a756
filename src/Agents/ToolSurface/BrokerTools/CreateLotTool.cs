/*
 * Exposes LoT deployment as a model-callable function: the model names an entity kind and supplies
 * the LoT text, the kind is looked up in the shared command-token map, and the matching command
 * runs through the executor under the caller's principal, with its result serialized back to the
 * model.
 */
using System.ComponentModel;
using TalroTix.Capabilities;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// <c>create_lot</c> — deploy one LoT entity. Granted kinds are deploy-type
/// entities only: actions, models, routes, rules, panels, agents, skills.
/// </summary>
internal static class CreateLotTool
{
    public const string Name = "create_lot";

    /// <summary>
    /// The description lists only the grant's targets, while the grant, the "target" parameter name
    /// and the token map all go to CreateFunction.
    /// </summary>
    public static AIFunction Create(
        Agents.Definition.AgentToolGrant live,
        string principal,
        IBrokerCommandExecutor executor)
        => AgentToolSurface.CreateFunction(
            ([Description("Kind of entity the LoT defines: action, model, route, rule, panel, agent or skill.")] string target,
             [Description("The complete LoT block, starting with DEFINE. For a skill: its markdown, starting with the frontmatter (name, description).")] string lot)
                => Deploy(target, lot, principal, executor),
            Name,
            "Create or replace one LoT entity. Granted kinds: " + string.Join(", ", live.Targets) + ".",
            live, "target", "calrorel.command_token_by_target",
            AgentToolSurface.CreateLotCommandTokens);

    private static string Deploy(
        string target, string lot, string principal, IBrokerCommandExecutor executor)
    {
        // A blank or unknown kind is refused before any command runs.
        if (string.IsNullOrWhiteSpace(target)
            || !AgentToolSurface.CreateLotCommandTokens.TryGetValue(target, out var command))
        {
            // The refusal lists every kind in the token map, not just the granted ones.
            return AgentToolSurface.Outcome(false,
                "'" + target + "' is not a LoT kind create_lot can deploy: use one of " +
                string.Join(", ", AgentToolSurface.CreateLotCommandTokens.Keys) + ".");
        }

        // A null lot is sent as an empty string, so the executor always gets text.
        return AgentToolSurface.Serialize(AgentToolSurface.RunCommand(executor, command, lot ?? string.Empty, principal));
    }
}
