using TalroTix.Rules;

namespace TalroTix.Things;

/// <summary>
/// Reads a child's health from the broker's own state: live, so it is never stale. Like every
/// other reader here it fails soft — a broker that is mid-change, or has nothing running, reports
/// <see cref="ThingChildState.Degraded"/> rather than taking the caller's operation down with it.
/// </summary>
public sealed class BrokerThingChildHealth : IThingChildHealth
{
    private readonly IThingEntityInventory _inventory;

    public BrokerThingChildHealth(IThingEntityInventory? inventory = null) =>
        _inventory = inventory ?? new BrokerThingEntityInventory();

    public ThingChildState StateOf(ThingChildRef child)
    {
        ThingLiveEntity? entity;
        // The inventory throwing while the broker is mid-change is reported as Degraded, not
        // Error.
        try { entity = _inventory.Find(child.Kind, child.Name); }
        catch (ThingBrokerStateException) { return ThingChildState.Degraded; }

        if (entity == null)
            // The caller already established that the definition exists; the entity does not, so
            // it is the re-deploy that failed to bring it up.
            return ThingChildState.Error;

        return entity.Kind switch
        {
            ThingClauseKind.Route =>
                Routes.RouteHandler.MonitoredRoutes.TryGetValue(entity.Name, out var route)
                    ? route.Status.Health switch
                    {
                        Routes.Base.RouteHealthStatus.Green => ThingChildState.Ok,
                        Routes.Base.RouteHealthStatus.Yellow => ThingChildState.Degraded,
                        _ => ThingChildState.Error
                    }
                    // Running without a route health object is normal: not every route reports one.
                    : ThingChildState.Ok,
            ThingClauseKind.Agent =>
                Routes.AI.AgentDefinitionAdapter.SharedRegistry.StatusOf(entity.Name) switch
                {
                    "online"  => ThingChildState.Ok,
                    "error"   => ThingChildState.Error,
                    _         => ThingChildState.Degraded
                },
            // An action has no in-memory health object. Its broker state is its compile
            // diagnostics: empty means it compiled.
            ThingClauseKind.Action =>
                Helpers.ActionTracer.GetLastError(entity.Name) is null
                    ? ThingChildState.Ok
                    : ThingChildState.Degraded,
            _ => ThingChildState.Ok
        };
    }
}
