/*
 * Runs a Sparkplug edge route and a host route against the shared in-process broker and watches
 * both through an MQTT test client. The host route is defined first, then the edge route. The
 * edge's births, device data and death are checked on the spBv1.0 topics, and the host's decoded
 * values and node status under sparkplug/decoded. Removing the edge route must make the host
 * report the node offline.
 */
using System.Buffers;
using TalroTix.Capabilities;
using TalroTix.Commands;
using TalroTix.Sparkplug;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Things;

[Collection("broker")]
public class SparkplugRouteTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public SparkplugRouteTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    /// <summary>
    /// Runs one broker command as root through a fresh executor and logs the outcome, so a failed
    /// step shows its message and errors in the test output.
    /// </summary>
    private CommandResult Run(string command, string argument = "")
    {
        var r = new DispatcherBrokerCommandExecutor(useMcpCallerContext: false).Execute(command, argument, "root");
        _out.WriteLine($"{command}: {r.Success} {r.Message} {string.Join(" | ", r.Errors)}");
        return r;
    }

    [Fact]
    public async Task EdgeRoute_PublishesBirthsAndData_HostRouteDecodesThem()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("spBv1.0/P8G/#");
        await client.SubscribeAsync("sparkplug/decoded/P8G/#");
        // The host route is registered before the edge route exists, so it is already running when
        // the edge publishes its births.
        var host = Run("-addRoute",
            "DEFINE ROUTE P8Host WITH TYPE SPARKPLUG_HOST\n" +
            "    ADD SPARKPLUG_HOST_CONFIG\n" +
            "        WITH HOST_ID \"P8H\"\n" +
            "        WITH SERVER \"127.0.0.1\"\n" +
            $"        WITH PORT {_broker.MqttPort}\n" +
            "        WITH USERNAME \"root\"\n" +
            "        WITH PASSWORD \"calrorel\"\n" +
            "        WITH CLIENT_ID \"p8host\"\n");
        Assert.True(host.Success, host.Message);
        // The edge route runs in ENCODE mode. The node metric speed and device Pump's metric rpm
        // each take their values from a plain MQTT source topic.
        var add = Run("-addRoute",
            "DEFINE ROUTE P8Edge WITH TYPE SPARKPLUG\n" +
            "    ADD SPARKPLUG_CONFIG\n" +
            "        WITH MODE \"ENCODE\"\n" +
            "        WITH GROUP_ID \"P8G\"\n" +
            "        WITH EDGE_NODE_ID \"P8N\"\n" +
            "        WITH SERVER \"127.0.0.1\"\n" +
            $"        WITH PORT {_broker.MqttPort}\n" +
            "        WITH USERNAME \"root\"\n" +
            "        WITH PASSWORD \"calrorel\"\n" +
            "        WITH CLIENT_ID \"p8edge\"\n" +
            "        ADD METRIC speed\n" +
            "            TO DATA_TYPE \"Double\"\n" +
            "            TO SOURCE_TOPIC \"p8/sp/speed\"\n" +
            "        ADD DEVICE Pump\n" +
            "            ADD METRIC rpm\n" +
            "                TO DATA_TYPE \"Int32\"\n" +
            "                TO SOURCE_TOPIC \"p8/sp/rpm\"\n");
        // The edge route is removed even when an assertion fails, so later tests on the shared
        // broker never meet it.
        try
        {
            Assert.True(add.Success, add.Message);
            // NBIRTH and then DBIRTH must appear before any value is sent.
            await client.WaitForAsync("spBv1.0/P8G/NBIRTH/P8N", seconds: 20);
            await client.WaitForAsync("spBv1.0/P8G/DBIRTH/P8N/Pump", seconds: 10);
            // The text 1500 on rpm's source topic should come out as a DDATA for device Pump.
            await client.PublishAsync("p8/sp/rpm", "1500");
            await client.WaitForAsync("spBv1.0/P8G/DDATA/P8N/Pump", seconds: 10);
            var data = client.Received.First(m => m.Topic == "spBv1.0/P8G/DDATA/P8N/Pump");
            Assert.True(SparkplugCodec.TryDecode(data.Payload.ToArray(), out var decoded, out _));
            // The births used the earlier sequence numbers, so this DDATA's seq is past zero.
            Assert.True(decoded.Seq > 0);

            // The host route publishes its decoded view of the same value under group, node,
            // device and metric.
            var rpm = await client.WaitForAsync("sparkplug/decoded/P8G/P8N/Pump/rpm", p => p.Contains("1500"), seconds: 10);
            _out.WriteLine(rpm);
            foreach (var t in client.Received.Select(m => m.Topic).Distinct()) _out.WriteLine(t);
        }
        finally
        {
            Run("-removeRoute", "P8Edge");
        }
        // Removing the edge route publishes its NDEATH, and the host then reports the node's
        // status as false or offline.
        await client.WaitForAsync("spBv1.0/P8G/NDEATH/P8N", seconds: 10);
        _out.WriteLine(await client.WaitForAsync("sparkplug/decoded/P8G/P8N/$status", p => p.Contains("false") || p.Contains("OFFLINE", StringComparison.OrdinalIgnoreCase), seconds: 10));
        Run("-removeRoute", "P8Host");
    }
}
