/*
 * Starts the broker as a separate process with clustering or the durability WAL switched on
 * through environment variables. The first test checks that clustering without a licence logs why,
 * reports itself disabled and leaves the broker serving MQTT alone. The second test makes a
 * persistent session and a retained message on one process. It then starts a second process on the
 * same data directory and checks that both come back.
 */
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Cluster;

/// <summary>The program as started, with clustering or the durability WAL switched on through its environment.</summary>
public class ClusterProcessTests
{
    [Fact]
    public async Task ClusteringWithoutALicenceLogsWhyAndTheBrokerRunsAlone()
    {
        // Both the cluster port and the seed port come from FreePort, so the seed address points
        // at a port nobody else has claimed.
        var env = new Dictionary<string, string>
        {
            ["CALROREL_CLUSTER_ENABLED"] = "true",
            ["CALROREL_CLUSTER_NODE_NAME"] = "gate-node",
            ["CALROREL_CLUSTER_BIND_IP"] = "127.0.0.1",
            ["CALROREL_CLUSTER_PORT"] = BrokerProcess.FreePort().ToString(),
            ["CALROREL_CLUSTER_DISCOVERY"] = "Seeds",
            ["CALROREL_CLUSTER_SEEDS"] = "127.0.0.1:" + BrokerProcess.FreePort(),
        };
        await using var broker = await BrokerProcess.StartAsync(environment: env);
        await broker.WaitForLogAsync("does not grant the cluster feature", TimeSpan.FromSeconds(20));
        // The output must carry no Raft node text, so the cluster layer did not come up.
        Assert.DoesNotContain("Raft node", broker.Output);
        using var http = new HttpClient();
        var cluster = await http.GetStringAsync($"http://127.0.0.1:{broker.OpsPort}/cluster");
        // The ops endpoint's /cluster reply agrees that clustering is off.
        Assert.Contains("\"enabled\":false", cluster);

        // A publish that loops back to its own subscription shows that the broker still serves
        // clients as a single node.
        await using var client = await MqttTestClient.ConnectAsync(broker.MqttPort);
        await client.SubscribeAsync("plant/solo");
        await client.PublishAsync("plant/solo", "alone");
        Assert.Equal("alone", await client.WaitForAsync("plant/solo"));
    }

    [Fact]
    public async Task DurabilityWalBringsRetainedMessagesAndSessionsBackAfterARestart()
    {
        var walDir = BrokerProcess.NewDataPath();
        var env = new Dictionary<string, string>
        {
            ["CALROREL_DURABILITY_ENABLED"] = "true",
            ["CALROREL_DURABILITY_DATA_DIR"] = walDir,
            ["CALROREL_DURABILITY_FSYNC"] = "always",
        };
        try
        {
            await using (var first = await BrokerProcess.StartAsync(environment: env))
            {
                // A persistent session with one subscription, and a retained message.
                using var keeper = await ConnectPersistentAsync(first.MqttPort, "durable-keeper");
                await keeper.SubscribeAsync("line/alarm", MqttQualityOfServiceLevel.AtLeastOnce);
                // With clean start off and a 3600-second expiry, disconnecting leaves the session
                // and its subscription stored for a later reconnect.
                await keeper.DisconnectAsync(new MqttClientDisconnectOptions());

                await using var client = await MqttTestClient.ConnectAsync(first.MqttPort);
                await client.PublishAsync("line/temp", "42", retain: true);
                // The pause gives the retained publish time to be handled before the first process
                // is disposed.
                await Task.Delay(300);
            } // killed, not stopped

            await using var second = await BrokerProcess.StartAsync(environment: env);
            // The count of one matches the single persistent client, durable-keeper, made on the
            // first process.
            await second.WaitForLogAsync("SessionStore: recovered 1 persistent session(s)", TimeSpan.FromSeconds(5));

            await using var reader = await MqttTestClient.ConnectAsync(second.MqttPort);
            await reader.SubscribeAsync("line/temp");
            Assert.Equal("42", await reader.WaitForAsync("line/temp"));

            using var back = new MqttClientFactory().CreateMqttClient();
            var received = new TaskCompletionSource<string>();
            // TrySetResult keeps only the first delivery and ignores any later ones.
            back.ApplicationMessageReceivedAsync += e => { received.TrySetResult(e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
            // Reusing the client id with clean start off resumes the stored session instead of
            // opening a fresh one.
            await back.ConnectAsync(PersistentOptions(second.MqttPort, "durable-keeper"));
            // The restored subscription delivers without subscribing again.
            await reader.PublishAsync("line/alarm", "hot");
            Assert.Equal("hot", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // An IOException during cleanup is swallowed, so it cannot replace the test's own
            // result.
            try { Directory.Delete(walDir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// MQTT 5 with clean start off and a one-hour session expiry is what lets the session outlive a
    /// disconnect and a restart.
    /// </summary>
    private static MqttClientOptions PersistentOptions(int port, string clientId) => new MqttClientOptionsBuilder()
        .WithTcpServer("127.0.0.1", port).WithClientId(clientId).WithCredentials("root", "calrorel")
        .WithProtocolVersion(MqttProtocolVersion.V500).WithCleanStart(false).WithSessionExpiryInterval(3600).Build();

    /// <summary>
    /// The caller owns the returned connected client and must dispose it.
    /// </summary>
    private static async Task<IMqttClient> ConnectPersistentAsync(int port, string clientId)
    {
        var client = new MqttClientFactory().CreateMqttClient();
        await client.ConnectAsync(PersistentOptions(port, clientId));
        return client;
    }
}
