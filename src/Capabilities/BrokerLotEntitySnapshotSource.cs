/*
 * Finds the stored LoT source text of a named entity in the broker's live registries, choosing the
 * registry by entity kind. Names match case-insensitively and the first match wins. THING lookups
 * go through a replaceable delegate so tests can substitute them.
 */
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Things;

namespace TalroTix.Capabilities;

/// <summary>
/// Default source: the live broker registries of actions, models, routes, agents, rules and things.
/// </summary>
public sealed class BrokerLotEntitySnapshotSource : ILotEntitySnapshotSource
{
    /// <summary>Resolves a THING's source via <see cref="ThingManager.Shared"/>. Internal seam for tests.</summary>
    internal static Func<string, string?> ThingSources { get; set; } =
        name => ThingManager.Shared.GetSource(name);

    /// <summary>
    /// Returns null rather than throwing for a blank name, an unmatched name or an unlisted kind;
    /// an entity whose OriginalCode is null also yields null.
    /// </summary>
    public string? TryGetSource(LotEntityKind kind, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Routes and agents share one route snapshot and are told apart by IsAgent, so a Route
        // lookup never returns an agent definition and vice versa. Rules are flattened across
        // every operation's list before the search, so a rule listed under several operations is
        // found at its first occurrence.
        return kind switch
        {
            LotEntityKind.Action =>
                ActionHandler.SnapshotActions().FirstOrDefault(a => Matches(a.Name, name))?.OriginalCode,
            LotEntityKind.Model =>
                ModelHandler.SnapshotModels().FirstOrDefault(m => Matches(m.Name, name))?.OriginalCode,
            LotEntityKind.Route =>
                RouteHandler.SnapshotRoutes().FirstOrDefault(r => !IsAgent(r) && Matches(r.Name, name))?.OriginalCode,
            LotEntityKind.Agent =>
                RouteHandler.SnapshotRoutes().FirstOrDefault(r => IsAgent(r) && Matches(r.Name, name))?.OriginalCode,
            LotEntityKind.Rule =>
                PermissionRules.RulesByOperation.Values.SelectMany(rules => rules)
                    .FirstOrDefault(r => Matches(r.Name, name))?.OriginalCode,
            LotEntityKind.Thing => ThingSources(name),
            _ => null
        };
    }

    private static bool IsAgent(LOT.RouteProvider route) =>
        string.Equals(route.Type, "AGENT_DEFINITION", StringComparison.OrdinalIgnoreCase);

    private static bool Matches(string? candidate, string name) =>
        string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase);
}
