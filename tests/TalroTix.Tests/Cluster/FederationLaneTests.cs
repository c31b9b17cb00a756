using System.Net;
using MQTTnet;
using MQTTnet.Server;
using TalroTix.Clustering.Federation;
using TalroTix.Licensing;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Cluster;

/// <summary>
/// The federation data lane of a FEDERATION route: a local publish on an outbound topic leaves as a signed
/// envelope on the remote broker, and an envelope the remote cluster publishes to this broker is republished here
/// (and acked) only when its shared-secret tag holds. The remote cluster is a plain MQTTnet server plus a test client
/// playing its link.
/// </summary>
[Collection("broker")]
public class FederationLaneTests
{
    private const string Secret = "0123456789abcdef0123456789abcdef";
    private readonly InProcessBroker _broker;
    public FederationLaneTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task DataCrossesBothWaysAndAForgedEnvelopeIsDropped()
    {
        var port = BrokerProcess.FreePort();
        using var remote = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await remote.StartAsync();
        await using var far = await MqttTestClient.ConnectAsync(port, "u", "p");
        await far.SubscribeAsync(FederationTopics.Prefix + "#");
        await using var local = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await local.SubscribeAsync("fedlane/in/#");

        LicenseManager.ApplyTierForTests(LicenseType.Enterprise);
        try
        {
            var added = RouteHandler.AddRoute($@"DEFINE ROUTE FedLane WITH TYPE FEDERATION
    ADD FEDERATION_CONFIG
        WITH REMOTE_ADDRESS ""127.0.0.1""
        WITH REMOTE_PORT {port}
        WITH REMOTE_CLUSTER_ID ""far""
        WITH USERNAME ""u""
        WITH PASSWORD ""p""
        WITH DATA_LANE ""true""
        WITH DATA_OUTBOUND ""fedlane/out/#""
        WITH SHARED_SECRET ""{Secret}""");
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            var check = RouteHandler.CheckRouteConnection("FedLane");
            for (var until = DateTime.UtcNow.AddSeconds(10); !check.Success && DateTime.UtcNow < until; check = RouteHandler.CheckRouteConnection("FedLane"))
                await Task.Delay(200);
            Assert.True(check.Success, check.Message);

            // Outbound: captured from the local publish, shipped to the remote's data topic, signed.
            await local.PublishAsync("fedlane/out/1", "to far");
            await far.WaitForAsync(FederationTopics.Data, p => FederationCodec.DecodeFromString(p)?.Topic == "fedlane/out/1", 15);
            var sent = FederationCodec.DecodeFromString(far.Received.First(m => m.Topic == FederationTopics.Data).ConvertPayloadToString())!;
            Assert.Equal("to far", System.Text.Encoding.UTF8.GetString(sent.Payload!));
            Assert.True(sent.VerifySecret(Secret));

            // Inbound: the remote's link publishes envelopes to this broker; only the signed one is republished.
            FederationEnvelope Envelope(long seq, string topic, string secret)
            {
                var env = new FederationEnvelope
                {
                    Lane = FederationLane.Data, OriginClusterId = "far", LinkName = "back", Sequence = seq, Topic = topic,
                    Payload = System.Text.Encoding.UTF8.GetBytes("from far"),
                };
                env.SecretHash = FederationEnvelope.ComputeSecretHash(secret, "far", seq, FederationLane.Data, env);
                return env;
            }
            await local.PublishAsync(FederationTopics.Data, FederationCodec.EncodeToString(Envelope(7, "fedlane/in/forged", "wrong")));
            await local.PublishAsync(FederationTopics.Data, FederationCodec.EncodeToString(Envelope(8, "fedlane/in/1", Secret)));
            Assert.Equal("from far", await local.WaitForAsync("fedlane/in/1", seconds: 10));
            await far.WaitForAsync(FederationTopics.Ack, p => FederationCodec.DecodeFromString(p)?.AckSequence == 8, 10);
            Assert.DoesNotContain(local.Received, m => m.Topic == "fedlane/in/forged");
        }
        finally
        {
            RouteHandler.RemoveRoute("FedLane");
            LicenseManager.ResetForTests();
        }
    }

    [Fact]
    public void AReplayAfterTheOutOfOrderWindowOverflowsIsStillADuplicate()
    {
        // Sequence 1 is lost for good; 2..66 arrive and overflow the 64-entry window.
        var dedup = new FederationDedup("here", windowSize: 64);
        FederationEnvelope Frame(long seq) => new() { OriginClusterId = "there", Lane = FederationLane.Data, Sequence = seq };
        for (long seq = 2; seq <= 66; seq++) Assert.True(dedup.ShouldProcess(Frame(seq)));
        Assert.False(dedup.ShouldProcess(Frame(30)));
    }
}
