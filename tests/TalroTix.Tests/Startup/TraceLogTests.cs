/*
 * Checks that a trace log point added by command publishes matching log events to a topic under
 * $SYS/Calrorel/Log/Traces, and that it stops after removal. A connect with the watched client id
 * must yield a message naming that id. After -removeTraceLog, a second connect must add no
 * messages within half a second. The finally block removes the point again, so a failed assertion
 * leaves none behind in the shared broker.
 */
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

[Collection("broker")]
public class TraceLogTests
{
    private readonly InProcessBroker _broker;

    public TraceLogTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task TraceLogPointPublishesMatchingLogEventsUntilRemoved()
    {
        var id = Guid.NewGuid().ToString("N")[..8];
        var topic = "$SYS/Calrorel/Log/Traces/p1trace" + id;
        await using var watcher = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await watcher.SubscribeAsync(topic);
        try
        {
            // An unnamed key matches the value against the log event's properties (here the client id).
            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-addTraceLog topic=p1trace{id},client=watched-{id}"));

            // Connecting and disposing at once is enough to log events that carry the client id.
            await using (await MqttTestClient.ConnectAsync(_broker.MqttPort, clientId: "watched-" + id)) { }
            Assert.Contains("watched-" + id, await watcher.WaitForAsync(topic, seconds: 10));

            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeTraceLog p1trace{id}"));
            var seen = watcher.Received.Count;
            await using (await MqttTestClient.ConnectAsync(_broker.MqttPort, clientId: "watched-" + id)) { }
            await Task.Delay(500);
            Assert.Equal(seen, watcher.Received.Count);
        }
        finally
        {
            await _broker.CommandAsync($"-removeTraceLog p1trace{id}");
        }
    }
}
