/*
 * Checks the broker's per-client packet trace on the shared in-process broker. A watcher
 * subscribes to the trace topics of one client id before that client connects, and the
 * -mqttPacketTrace command then turns tracing on for that id. The traced client's publish must
 * arrive as a JSON record on the In subtopic. After the off command, a second publish must produce
 * nothing. The finally block sends off again, so a failed assertion does not leave tracing on for
 * the other tests that share the broker.
 */
using System.Text.Json;
using MQTTnet;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

[Collection("broker")]
public class PacketTraceTests
{
    private readonly InProcessBroker _broker;

    public PacketTraceTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task MqttPacketTraceCommandPublishesTheTracedClientsPacketsUntilTurnedOff()
    {
        var tracedId = "traced-" + Guid.NewGuid().ToString("N")[..8];
        await using var watcher = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await watcher.SubscribeAsync($"$SYS/Calrorel/Comms/PacketTrace/{tracedId}/#");
        await using var traced = await MqttTestClient.ConnectAsync(_broker.MqttPort, clientId: tracedId);
        try
        {
            var reply = await _broker.CommandAsync("-mqttPacketTrace " + tracedId);
            Assert.Contains(tracedId, reply);

            await traced.PublishAsync("trace/me", "payload-1");
            var record = await watcher.WaitForAsync($"$SYS/Calrorel/Comms/PacketTrace/{tracedId}/In",
                p => p.Contains("trace/me"));
            using (var json = JsonDocument.Parse(record))
            {
                Assert.Equal("PUBLISH", json.RootElement.GetProperty("packetType").GetString());
                Assert.Equal("inbound", json.RootElement.GetProperty("direction").GetString());
            }

            Assert.Contains("disabled", await _broker.CommandAsync("-mqttPacketTrace off"));
            await traced.PublishAsync("trace/after", "payload-2");
            // Absence can only be shown by waiting, so the trace gets one second to stay silent
            // before the received messages are checked.
            await Task.Delay(1000);
            Assert.DoesNotContain(watcher.Received, m => m.ConvertPayloadToString().Contains("trace/after"));
        }
        finally
        {
            await _broker.CommandAsync("-mqttPacketTrace off");
        }
    }
}
