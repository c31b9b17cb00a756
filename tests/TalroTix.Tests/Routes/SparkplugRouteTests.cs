/*
 * Integration tests that add Sparkplug routes through RouteHandler and watch their output with an
 * MQTT test client on the shared in-process broker. xUnit injects that broker through the "broker"
 * collection. Each test subscribes before adding its route so the messages published at start are
 * not missed. Each test removes its route in finally, so a failed assertion leaves no route
 * running for later tests in the collection.
 */
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Routes;

/// <summary>A SPARKPLUG_B route in ENCODE mode, publishing as an edge node to the program's own broker.</summary>
[Collection("broker")]
public class SparkplugRouteTests
{
    private readonly InProcessBroker _broker;
    public SparkplugRouteTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task EncodeRouteBirthsTheNodeAndPublishesItsMetricAsNData()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("spBv1.0/SpT/#");
        var route = $@"DEFINE ROUTE SparkT WITH TYPE SPARKPLUG_B
    ADD SPARKPLUG_CONFIG
        WITH MODE ""ENCODE""
        WITH GROUP_ID ""SpT""
        WITH EDGE_NODE_ID ""Node1""
        WITH SERVER ""127.0.0.1""
        WITH PORT {_broker.MqttPort}
        WITH USERNAME ""root""
        WITH PASSWORD ""calrorel""
    ADD METRIC temp
        WITH DATA_TYPE ""Double""
        WITH SOURCE_TOPIC ""spark_t/temp""";
        try
        {
            // The message and error list go into the failure text, so a refused definition shows
            // why it was refused.
            var added = RouteHandler.AddRoute(route);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            // The birth for edge node Node1 in group SpT must show up before any data is fed in.
            await client.WaitForAsync("spBv1.0/SpT/NBIRTH/Node1", seconds: 15);
            // Publishing on the metric's SOURCE_TOPIC is what leads to the node's NDATA; the value
            // is sent as text for the Double metric.
            await client.PublishAsync("spark_t/temp", "21.5");
            await client.WaitForAsync("spBv1.0/SpT/NDATA/Node1", seconds: 15);
        }
        finally
        {
            RouteHandler.RemoveRoute("SparkT");
        }
    }

    [Fact]
    public async Task HostRoutePublishesItsRetainedOnlineState()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("spBv1.0/STATE/#");
        var route = $@"DEFINE ROUTE SparkHostT WITH TYPE SPARKPLUG_HOST
    ADD SPARKPLUG_HOST_CONFIG
        WITH HOST_ID ""HostT""
        WITH SERVER ""127.0.0.1""
        WITH PORT {_broker.MqttPort}
        WITH USERNAME ""root""
        WITH PASSWORD ""calrorel""";
        try
        {
            var added = RouteHandler.AddRoute(route);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            // The host's state goes to spBv1.0/STATE/HostT as JSON containing "online":true.
            await client.WaitForAsync("spBv1.0/STATE/HostT", p => p.Contains("\"online\":true"), seconds: 15);
            // Retained: a client that subscribes later still gets it.
            await using var late = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await late.SubscribeAsync("spBv1.0/STATE/HostT");
            await late.WaitForAsync("spBv1.0/STATE/HostT", p => p.Contains("\"online\":true"), seconds: 5);
        }
        finally
        {
            RouteHandler.RemoveRoute("SparkHostT");
        }
    }
}
