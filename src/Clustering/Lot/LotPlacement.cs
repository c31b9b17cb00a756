using TalroTix.LOT;
using TalroTix.Routes;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// One piece of work the leader places on exactly one node.
///
/// The weight decides balance. A route is worth <see cref="RouteWeight"/> because it is a long
/// running connection - an inverter, a serial port, an edge gateway - while a timer or an ON
/// START action is short-lived and worth one.  Counting routes the same as timers would leave
/// the node holding every driver overloaded while the others sit idle.
/// </summary>
public sealed record LotOwnedEntity(
    LotEntityKey Key,
    string Reason,
    int Weight = LotOwnedEntity.TimerWeight,
    string? Affinity = null)
{
    /// <summary>A live driver connection, with its exclusive resource - deliberately dearer than short-lived work.</summary>
    public const int RouteWeight = 10;
    /// <summary>
    /// Timers, ON START actions and scheduled route events all use this weight, so one single-owner
    /// route balances like ten of them.
    /// </summary>
    public const int TimerWeight = 1;
}

/// <summary>The work the leader places, derived from the committed definitions.</summary>
public static class LotOwnedEntities
{
    /// <summary>
    /// Every entity that is owned work: timers, ON START actions, single-owner routes and the
    /// scheduled EVERY events of other routes.
    /// Ordinary actions (RECEIVED, MANUAL) are not owned.
    ///
    /// Each single-owner route is an entity weighted <see cref="LotOwnedEntity.RouteWeight"/> -
    /// a driver connection. For any other route, each of its EVERY events is owned individually.
    /// </summary>
    public static IReadOnlyList<LotOwnedEntity> From(LotSnapshot desired)
    {
        var owned = new List<LotOwnedEntity>();
        foreach (var entity in desired.Entities)
        {
            switch (entity.Kind)
            {
                case "action":
                    var actionReason = ActionReason(entity.Source);
                    if (actionReason != null) owned.Add(new LotOwnedEntity(entity.Key, actionReason));
                    break;
                case "route":
                    owned.AddRange(RouteEntities(entity));
                    break;
            }
        }
        // Sorting by kind and then name makes the list the same on every node for the same
        // definitions, whatever order the entities came in.
        return owned.OrderBy(o => o.Key.Kind, StringComparer.Ordinal)
            .ThenBy(o => o.Key.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Why an action is owned work, or null if it is not.</summary>
    static string? ActionReason(string source)
    {
        var node = ParseAction(source);
        if (node == null) return null;
        // Any TIME or DATE_TIME action is a timer and must run on one node only, or it would fire
        // once per node.
        if (node.Trigger is triggerType.TIME or triggerType.DATE_TIME) return "timer";
        if (node.Trigger == triggerType.CALLED && node.TriggerType == ActionTriggerType.OnStart)
            return "on-start";
        return null;
    }

    /// <summary>A route's placements: one exclusive entity, or its scheduled EVERY events.</summary>
    static IEnumerable<LotOwnedEntity> RouteEntities(LotEntity entity)
    {
        var route = ParseRoute(entity.Source);
        if (route == null) yield break;
        // Classification uses the route type together with its traits, so two routes of the same
        // type can still be placed differently.
        var cls = LotPlacementClassifier.Classify(route.Type, RouteHandler.GetRouteTraits(route));
        var affinity = LotAffinity.FromRoute(route);

        // A single-owner route is placed as one whole unit, and its EVERY events are not placed
        // separately; its owner runs all of them.
        if (cls == RouteClass.SingleOwner)
        {
            yield return new LotOwnedEntity(entity.Key, $"route:{cls}",
                LotOwnedEntity.RouteWeight, affinity);
            yield break;
        }

        // A route that does work on a schedule owns each event (ROUTE evt) independently.
        var scheduled = route.Mappings.Where(m => m.Settings.ContainsKey("EVERY")).ToList();

        // A route with no EVERY mappings adds no entities, so it is not placed on any node. An
        // event with no name gets a key ending in "/".
        foreach (var evt in scheduled)
            yield return new LotOwnedEntity(
                new LotEntityKey("route-event", EventName(entity.Name, evt.Name ?? string.Empty)),
                "scheduled-event",
                LotOwnedEntity.TimerWeight,
                affinity);
    }

    /// <summary>
    /// The separator is not escaped, so a route name containing "/" can produce the same key as a
    /// different route and event pair.
    /// </summary>
    public static string EventName(string route, string eventName) => route + "/" + eventName;

    static ActionNode? ParseAction(string source)
    {
        // A definition that fails to parse gives null, so it becomes no owned work instead of
        // stopping placement for everything else.
        try
        {
            var script = new ASTParser(new Lexer().Tokenize(source)).Parse(source, ParseType.Action);
            return script.RunActions as ActionNode;
        }
        catch { return null; }
    }

    static RouteProvider? ParseRoute(string source)
    {
        try
        {
            var script = new ASTParser(new Lexer().Tokenize(source)).Parse(source, ParseType.Route);
            return script.RunActions as RouteProvider;
        }
        catch { return null; }
    }
}
