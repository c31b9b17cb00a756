/*
 * Starts a plain MQTTnet server on a free loopback port as the remote side and adds a FEDERATION
 * route pointing at it under an Enterprise tier. It then polls the route's connection check until
 * the check reports the link connected to that address and port.
 */
using System.Net;
using MQTTnet;
using MQTTnet.Server;
using TalroTix.Licensing;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Routes;

/// <summary>A FEDERATION route (advanced type) hands its link to the FederationManager, which connects to the remote broker.</summary>
[Collection("broker")]
public class FederationRouteTests
{
    private readonly InProcessBroker _broker;
    public FederationRouteTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task FederationLinkConnectsToTheRemoteBroker()
    {
        var port = BrokerProcess.FreePort();
        using var remote = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await remote.StartAsync();
        var route = $@"DEFINE ROUTE FedT WITH TYPE FEDERATION
    ADD FEDERATION_CONFIG
        WITH REMOTE_ADDRESS ""127.0.0.1""
        WITH REMOTE_PORT {port}
        WITH REMOTE_CLUSTER_ID ""far""
        WITH USERNAME ""u""
        WITH PASSWORD ""p""
        WITH DATA_LANE ""true""
        WITH DATA_OUTBOUND ""fed_t/#""
        WITH SHARED_SECRET ""0123456789abcdef0123456789abcdef""";
        // The tier is applied before AddRoute and reset in finally, so the license state stays
        // confined to this test.
        LicenseManager.ApplyTierForTests(LicenseType.Enterprise);
        try
        {
            var added = RouteHandler.AddRoute(route);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            var check = RouteHandler.CheckRouteConnection("FedT");
            // The link comes up asynchronously, so the check is repeated every 200 ms for up to 10
            // seconds before the final assertions judge its last result.
            for (var until = DateTime.UtcNow.AddSeconds(10); !check.Success && DateTime.UtcNow < until; check = RouteHandler.CheckRouteConnection("FedT"))
                await Task.Delay(200);
            Assert.True(check.Success, check.Message);
            Assert.Contains($"Federation link connected to 127.0.0.1:{port}", check.Message);
        }
        finally
        {
            RouteHandler.RemoveRoute("FedT");
            LicenseManager.ResetForTests();
        }
    }
}
