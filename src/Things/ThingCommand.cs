/*
 * Defines a record of current license counts paired with limits and feature flags, and helpers
 * that turn a ThingClauseKind into the command token for adding or removing that kind of child.
 * Add tokens are looked up by the kind's lowercase name, while remove tokens come from a fixed
 * switch.
 */
using TalroTix.Agents.ToolSurface;

namespace TalroTix.Things;

public sealed record ThingLicenseSnapshot
{
    public int Routes { get; init; }
    /// <summary>
    /// Every limit defaults to int.MaxValue and each flag defaults to true, so an unset snapshot
    /// describes no restriction.
    /// </summary>
    public int RouteLimit { get; init; } = int.MaxValue;
    public int Models { get; init; }
    public int ModelLimit { get; init; } = int.MaxValue;
    public int ActionSlots { get; init; }
    public int ActionLimit { get; init; } = int.MaxValue;
    public int Rules { get; init; }
    public int RuleLimit { get; init; } = int.MaxValue;
    public int Panels { get; init; }
    public int PanelLimit { get; init; } = int.MaxValue;
    public int Artifacts { get; init; }
    public int ArtifactLimit { get; init; } = int.MaxValue;
    public bool AdvancedRoutesEnabled { get; init; } = true;
    public bool RbacEnabled { get; init; } = true;
}

public static class ThingChildCommands
{
    /// <summary>
    /// Route maps to the key "route" in CreateLotCommandTokens.
    /// </summary>
    public static string AddToken(ThingClauseKind kind) =>
        AgentToolSurface.CreateLotCommandTokens[CreateLotTarget(kind)];

    /// <summary>
    /// Only these six kinds have remove tokens; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public static string RemoveToken(ThingClauseKind kind) => kind switch
    {
        ThingClauseKind.Route => "-removeRoute",
        ThingClauseKind.Model => "-removeModel",
        ThingClauseKind.Agent => "-removeAgent",
        ThingClauseKind.Action => "-removeAction",
        ThingClauseKind.Rule => "-removeRule",
        ThingClauseKind.Panel => "-removePanel",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// The invariant lowercasing keeps keys independent of the current culture.
    /// </summary>
    public static string CreateLotTarget(ThingClauseKind kind) => kind.ToString().ToLowerInvariant();
}
