using System.Text.Json;
using TalroTix;
using TalroTix.Clustering.Replication;
using TalroTix.Routes;
using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Carries the one thing LoT-on-cluster may not do locally: a call into a
/// single-owner route's own machine. <c>STORE topic IN route</c> and
/// <c>TRIGGER event IN route</c> reach the route's own subscriptions, so on a
/// node other than the owner they would run against a route that node does not
/// own and never fire.
///
/// The wire is the replication transport, so the call needs no second
/// connection. On the owner the call is executed through
/// <see cref="LotRouteCallExecutor"/>, so nothing about running LOTs is
/// duplicated.
/// </summary>
public sealed class LotRouteCallForwarder
{
    /// <summary>
    /// Case-insensitive so a sender that names properties in another casing still deserializes; the
    /// same options serve both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _selfNode;
    private readonly string _secret;
    private readonly IReplicationTransport _transport;
    private readonly Func<string, bool> _owns;
    private readonly Func<LotRouteCallDto, Task> _execute;

    public LotRouteCallForwarder(
        string selfNode,
        string sharedSecret,
        IReplicationTransport transport,
        Func<string, bool>? owns = null,
        Func<LotRouteCallDto, Task>? execute = null)
    {
        _selfNode = selfNode;
        _secret = sharedSecret;
        _transport = transport;
        // Defaults bind to the broker's real ownership and execution; tests can inject both.
        _owns = owns ?? RouteHandler.OwnsRoute;
        _execute = execute ?? LotRouteCallExecutor.RunHereAsync;
    }

    /// <summary>
    /// Sends a call to the node that owns its route. False when this node could
    /// not be sure the message left.
    /// </summary>
    public async Task<bool> SendAsync(string ownerNode, LotRouteCallDto call)
    {
        var envelope = new ReplicationEnvelope
        {
            Type = ReplicationMessageType.LotRouteCall,
            OriginNode = _selfNode,
            TargetNode = ownerNode,
            Payload = JsonSerializer.SerializeToUtf8Bytes(call, Json)
        };
        // Signed with the shared secret before sending; a change to the envelope after this line
        // is not covered by the signature.
        envelope.Sign(_secret);

        try
        {
            // The transport's own result is passed through, so false can mean the transport
            // refused as well as an exception.
            return await _transport.SendAsync(ownerNode, envelope).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Debug level only: the caller counts it and the router fires and forgets, so a failed
            // send is otherwise silent.
            Log.Debug(ex, "Route call to {Owner} could not be sent", ownerNode);
            return false;
        }
    }

    /// <summary>
    /// Receives a call and runs it here, the only place it may run. A call that
    /// lands on a node that does not own the route — it moved between the
    /// sender's view and now — is dropped rather than mis-fired.
    /// </summary>
    public async Task HandleAsync(ReplicationEnvelope env)
    {
        if (env.Type != ReplicationMessageType.LotRouteCall) return;

        LotRouteCallDto? call;
        try
        {
            // A null payload deserializes as empty input, which throws JsonException and lands in
            // the drop path below.
            call = JsonSerializer.Deserialize<LotRouteCallDto>(env.Payload ?? Array.Empty<byte>(), Json);
        }
        catch (JsonException)
        {
            Log.Warning("A route call from {Origin} was unreadable and was dropped.", env.OriginNode);
            return;
        }

        // Route and Kind are required; a call missing either is dropped before it is counted as
        // received.
        if (call is null || string.IsNullOrEmpty(call.Route) || string.IsNullOrEmpty(call.Kind)) return;

        LotMetrics.Increment(ref LotMetrics.RouteCallsReceived);

        // Ownership is checked again on arrival because it may have moved while the message was in
        // flight.
        if (!_owns(call.Route))
        {
            LotMetrics.Increment(ref LotMetrics.RouteCallsDropped);
            Log.Warning(
                "A route call from {Origin} for '{Route}' arrived here, but this node does not own the route (it moved); the call was dropped.",
                env.OriginNode, call.Route);
            return;
        }

        try
        {
            // Failures on the owner stay here: the sender has already returned and is never told.
            await _execute(call).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LotMetrics.Increment(ref LotMetrics.RouteCallsFailed);
            Log.Warning(ex, "A route call from {Origin} for '{Route}' failed on the owner.",
                env.OriginNode, call.Route);
        }
    }
}
