using TalroTix.Capabilities;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// The seams the live topic and route tools reach through — the broker's own
/// topic registry, publish path, route runtime and route manager — bundled so
/// the tools are constructed the way they run and tests can substitute the
/// lot in one step, without threading a new parameter through the surface
/// builder and the tool surface every time one of them is needed.
/// </summary>
public sealed record BrokerToolServices(string? AgentName = null)
{
    /// <summary>
    /// The agent's own name (<c>agent:&lt;name&gt;</c>), so the trigger
    /// gate can tell "the agent's own tool" from "the model CALLING
    /// that tool" — the same lot-created route is triggerable from the first
    /// and not the second. Null outside a run.
    /// </summary>
    public string? AgentName { get; init; } = AgentName;

    /// <summary>
    /// Arguments are principal, operation and topic, and the result answers whether the principal
    /// may do that operation there.
    /// </summary>
    public Func<string, Rules.OperationType, string, bool> TopicPermission { get; init; }
        = IsTopicPermitted;

    public Func<string, ITopicCatalog> TopicCatalog { get; init; }
        = principal => new PermittedTopicCatalog(new ScriptManagerTopicCatalog(), principal);

    public Action<string, string, string, bool> Publish { get; init; }
        = (topic, payload, clientId, retain) => Station.StationRuntime.SendPublishOfTopic(topic, payload, clientId, 0, retain);

    public Func<string, string, Dictionary<string, object?>, bool> TriggerRouteEvent { get; init; }
        = Routes.RouteEventController.TryExecuteEvent;

    /// <summary>
    /// Whether a route name is an agent route. Injectable so the
    /// trigger gate's allow and deny paths are each reachable from a test
    /// without registering a real agent route instance.
    /// </summary>
    public Func<string, bool> IsAgentRoute { get; init; } = Routes.RouteHandler.IsAgentRoute;

    // The catalogue lookup is injectable too: registering real MCP
    // connections from a test would leave live ones behind for whatever
    // test ran next, and it needs the object manager behind it.
    public Func<string, IMcpToolSource?> McpConnection { get; init; } = McpToolCatalog.Find;

    /// <summary>
    /// Resolves an <see cref="IAgentQueryableConnector"/> handle created as
    /// <c>'conn:&lt;name&gt;'</c> (LoT 2.9.0). Injectable so tests can supply a
    /// fake-backed connector without registering a real object manager
    /// connector — the same seam shape <see cref="McpConnection"/> uses.
    /// </summary>
    public Func<string, IAgentQueryableConnector?> AgentQueryable { get; init; }
        = Routes.RouteHandler.TryGetAgentQueryable;

    /// <summary>
    /// An unresolved principal is denied outright rather than checked as an anonymous user.
    /// </summary>
    private static bool IsTopicPermitted(string principal, Rules.OperationType operation, string topic)
    {
        var user = BrokerSurfaceAuthorization.ResolveUser(principal);
        return user is not null && Rules.PermissionRules.CheckPermission(operation, user, topic, null, null);
    }
}
