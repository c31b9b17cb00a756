/*
 * Implements THING's license gate and inline-child executor against the live broker. Snapshot
 * gathers current usage counts and tier limits inside one ThingBrokerState.Read call. Cost charges
 * only ROUTE clauses: it takes the route either from the live inventory by name or by parsing
 * supplied source, then counts its events and checks whether its type is advanced. The executor
 * resolves a command token through the registry and invokes its handler on behalf of the
 * requesting user.
 */
namespace TalroTix.Things;

using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Licensing;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Visus;

/// <summary>Real broker license limits and route-state accounting for THING.</summary>
public sealed class BrokerThingLicenseGate : IThingLicenseGate
{
    /// <summary>
    /// Model and action usage count as 0 when their collections are null.
    /// </summary>
    public ThingLicenseSnapshot Snapshot() => ThingBrokerState.Read("license usage", () => new ThingLicenseSnapshot
    {
        Routes = RouteHandler.RouteSlotsUsed,
        RouteLimit = TierLimits.RouteLimit,
        Models = ModelHandler.Models?.Count ?? 0,
        ModelLimit = TierLimits.ModelLimit,
        ActionSlots = ActionHandler.Actions?.Count ?? 0,
        ActionLimit = TierLimits.ActionLimit,
        Rules = PermissionRules.CompiledScripts.Count,
        RuleLimit = TierLimits.RuleLimit,
        Panels = VisusHandler.GetPanelCount(),
        PanelLimit = TierLimits.VisuLimit,
        Artifacts = LicenseManager.CountArtifacts(),
        ArtifactLimit = TierLimits.ArtifactLimit,
        AdvancedRoutesEnabled = TierLimits.AdvancedRoutesEnabled,
        RbacEnabled = TierLimits.RBACEnabled
    });

    public ThingChildCost Cost(ThingClauseKind kind, string name, string? code)
    {
        // Every clause kind other than ROUTE gets the default cost.
        if (kind is not ThingClauseKind.Route) return default;
        // Without source code the route must already exist live. An unknown name or unparseable
        // code yields null, which falls through to the default cost.
        RouteProvider? route = code is null ? LiveRoute(name) : ParseRoute(code);
        return route is null ? default : new ThingChildCost(
            RouteHandler.CountRouteEvents(route), RouteTemplates.IsAdvancedRouteType(route.Type));
    }

    /// <summary>Live, non-agent route with this name (case-insensitive), or null.</summary>
    private static RouteProvider? LiveRoute(string name) =>
        ThingBrokerState.Read("the live ROUTE inventory", () =>
            RouteHandler.SnapshotRoutes().FirstOrDefault(r =>
                r is not null && !RouteHandler.IsAgentDefinition(r)
                && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Parses a ROUTE's source to count its action events and advanced status.</summary>
    private static RouteProvider? ParseRoute(string code)
    {
        // Any lexer or parser exception is caught and turned into null, so malformed source is
        // costed as the default.
        try
        {
            var tokens = new Lexer().Tokenize(code);
            var parser = new ASTParser(tokens) { ValidationMode = true };
            var node = parser.Parse(code, ParseType.Route);
            // A parse whose RunActions is not a RouteProvider counts as having no route.
            if (node?.RunActions is not RouteProvider route) return null;
            // Cost the route by the canonical type its declared type resolves to.
            route.Type = RouteTemplates.ResolveCanonicalType(route.Type);
            return route;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>
/// Live command execution for THING's inline children, reusing the
/// command registry and dispatcher.
/// </summary>
public sealed class BrokerThingChildExecutor : IThingChildExecutor
{
    public static BrokerThingChildExecutor Instance { get; } = new();

    public CommandResult Execute(string token, string argument, string user)
    {
        // An unknown token fails with a message and an empty error list instead of throwing.
        if (!BrokerCommandRegistry.ByToken.TryGetValue(token, out BrokerCommandDescriptor? descriptor))
        {
            return new CommandResult { Success = false, Message = "Unknown command: " + token, Errors = new List<string>() };
        }

        // The requesting-user scope stays open until Execute returns, so it covers the whole
        // Invoke call.
        using var _ = LotCommandDispatcher.UseRequestingUser(user);
        // A handler with a null namespace is passed as an empty string.
        return BrokerCommandInvoker.Invoke(
            descriptor.Handler.Namespace ?? string.Empty, descriptor.Handler.Name, descriptor.Method, argument);
    }
}
