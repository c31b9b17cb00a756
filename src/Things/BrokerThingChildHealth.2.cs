using TalroTix.Helpers;
using TalroTix.Routes;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;

namespace TalroTix.Things;

/// <summary>
/// The broker's own registries, kind by kind: a route through the monitored-route table, an
/// agent through the agent registry, and an action through the ActionTracer that records
/// when one last failed to compile. Every other kind reads as healthy.
/// </summary>
public sealed class BrokerThingChildHealth : IThingChildHealth
{
    private readonly IThingEntityInventory _inventory;

    public BrokerThingChildHealth(IThingEntityInventory? inventory = null)
        => _inventory = inventory ?? new BrokerThingEntityInventory();

    public ThingChildState StateOf(ThingChildRef child)
    {
        ThingLiveEntity? entity;
        try { entity = _inventory.Find(child.Kind, child.Name); }
        catch (ThingBrokerStateException)
        {
            // The child's state could not be read, which is not proof that it is missing, so it
            // reads as Degraded rather than Error.
            return ThingChildState.Degraded;
        }

        // The inventory has no such child, so it reads as an Error.
        if (entity is null) return ThingChildState.Error;

        return entity.Kind switch
        {
            ThingClauseKind.Route => RouteHandler.MonitoredRoutes.TryGetValue(entity.Name, out var monitored)
                ? monitored.Status.Health switch
                {
                    RouteHealthStatus.Green => ThingChildState.Ok,
                    RouteHealthStatus.Yellow => ThingChildState.Degraded,
                    _ => ThingChildState.Error
                }
                : ThingChildState.Ok,

            ThingClauseKind.Agent => AgentDefinitionAdapter.SharedRegistry.StatusOf(entity.Name) switch
            {
                "online" => ThingChildState.Ok,
                "error" => ThingChildState.Error,
                _ => ThingChildState.Degraded
            },

            ThingClauseKind.Action => ActionTracer.GetLastError(entity.Name) is null
                ? ThingChildState.Ok
                : ThingChildState.Degraded,

            _ => ThingChildState.Ok
        };
    }
}
