/*
 * Drives the broker's action commands end to end: each test sends command text through the shared
 * in-process broker, parses the JSON reply, and watches an MQTT test client for what the action
 * publishes. The main test defines a topic-triggered action under a random name. It then walks the
 * action through a triggered run, disable, a refused -runAction, enable, another triggered run, an
 * on-demand run and removal, checking after each step whether "done" reaches the output topic. The
 * second test only checks the refusal for a name never defined.
 */
using System.Text.Json;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Agents;

/// <summary>
/// The action commands (-addAction, -runAction, -disableAction, -enableAction, -removeAction) on
/// $SYS/Calrorel/Command in the hosted broker, and the topic trigger they switch on and off.
/// </summary>
[Collection("broker")]
public class ActionCommandTests
{
    private readonly InProcessBroker _broker;

    public ActionCommandTests(InProcessBroker broker) => _broker = broker;

    /// <summary>
    /// Clone is needed because the JsonDocument is disposed when the method returns; the cloned
    /// root element outlives it.
    /// </summary>
    private async Task<JsonElement> CommandAsync(string command)
    {
        using var reply = JsonDocument.Parse(await _broker.CommandAsync(command, seconds: 20));
        return reply.RootElement.Clone();
    }

    /// <summary>
    /// Compares the reply's success flag with the expected one and passes the whole reply as the
    /// failure message, so a wrong outcome shows the broker's own text; a reply without a boolean
    /// success property throws instead.
    /// </summary>
    private static void AssertSuccess(JsonElement reply, bool success = true) =>
        Assert.True(reply.GetProperty("success").GetBoolean() == success, reply.ToString());

    [Fact]
    public async Task DisabledActionStaysQuietUntilEnabledAndRunActionRunsItOnDemand()
    {
        // An eight-hex-character suffix makes the action name and both topics unique to this run,
        // so nothing else in the shared broker can trigger or answer them.
        var name = "ActCmd" + Guid.NewGuid().ToString("N")[..8];
        var inTopic = $"actcmd/{name}/in";
        var outTopic = $"actcmd/{name}/out";
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync(outTopic);
        // The definition spans lines: the action name, the trigger topic, then an indented PUBLISH
        // step to the output topic.
        AssertSuccess(await CommandAsync($"-addAction DEFINE ACTION {name}\nON TOPIC \"{inTopic}\" DO\n    PUBLISH TOPIC \"{outTopic}\" WITH \"done\""));
        // The try opens only after the add has succeeded, so the removal in finally only ever
        // targets an action that exists.
        try
        {
            await client.PublishAsync(inTopic, "1");
            Assert.Equal("done", await client.WaitForAsync(outTopic, seconds: 10));

            AssertSuccess(await CommandAsync("-disableAction " + name));
            // Cleared before the publish, so any output message seen afterwards came after the
            // action was disabled.
            client.Received.Clear();
            await client.PublishAsync(inTopic, "2");
            // -runAction refuses a disabled action with the code's own message.
            var refused = await CommandAsync("-runAction " + name);
            AssertSuccess(refused, false);
            Assert.EndsWith($"Action '{name}' is disabled. Enable it with -enableAction {name}.", refused.GetProperty("message").GetString());
            // The half-second pause gives a trigger that wrongly fired time to deliver before the
            // test asserts that nothing arrived.
            await Task.Delay(500);
            Assert.DoesNotContain(client.Received, m => m.Topic == outTopic);

            AssertSuccess(await CommandAsync("-enableAction " + name));
            await client.PublishAsync(inTopic, "3");
            Assert.Equal("done", await client.WaitForAsync(outTopic, seconds: 10));

            // Drops the earlier "done" from Received before the on-demand run.
            client.Received.Clear();
            AssertSuccess(await CommandAsync("-runAction " + name));
            Assert.Equal("done", await client.WaitForAsync(outTopic, seconds: 10));
        }
        finally
        {
            // Runs even when an earlier assert fails; if the removal itself is refused, that
            // failure replaces the earlier one.
            AssertSuccess(await CommandAsync("-removeAction " + name));
        }
        // Removed: its topic no longer runs it.
        client.Received.Clear();
        await client.PublishAsync(inTopic, "4");
        await Task.Delay(500);
        Assert.DoesNotContain(client.Received, m => m.Topic == outTopic);
    }

    [Fact]
    public async Task RunActionOfAnUnknownActionIsRefused()
    {
        var name = "ActCmdMissing" + Guid.NewGuid().ToString("N")[..8];
        var reply = await CommandAsync("-runAction " + name);
        AssertSuccess(reply, false);
        // Here the message must match exactly, whereas the disabled case only checks how the
        // message ends.
        Assert.Equal($"Action '{name}' not found.", reply.GetProperty("message").GetString());
    }
}
