/*
 * Publishes JSON patches as root to $SYS/Calrorel/Config/New and reads the broker's replies on its
 * /Result topic. The first test turns anonymous login off, confirms that an anonymous connect is
 * then refused, sends a JSON array and expects a Bad Config failure, and finally restores
 * anonymous login. The second test subscribes to the patch topic itself and checks that the copy
 * delivered there masks the certificate password.
 */
using MQTTnet;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>The live config patch: $SYS/Calrorel/Config/New merged onto the stored config, answered on .../Result.</summary>
[Collection("broker")]
public class ConfigNewTests
{
    private const string Topic = "$SYS/Calrorel/Config/New";
    private readonly InProcessBroker _broker;

    public ConfigNewTests(InProcessBroker broker)
    {
        _broker = broker;
        BehindTheGate.Enter();
    }

    [Fact]
    public async Task AnonymousLoginPatchAppliesLiveAndABadPatchIsRefused()
    {
        await using var root = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await root.SubscribeAsync(Topic + "/Result");
        try
        {
            await root.PublishAsync(Topic, "{\"AnonymousLogin\": false}");
            // A patch that applies is answered with a reply starting with "[SUCCESS]".
            Assert.StartsWith("[SUCCESS]", await root.WaitForAsync(Topic + "/Result", seconds: 10));
            var (anonymous, result) = await MqttTestClient.TryConnectAsync(_broker.MqttPort);
            await using (anonymous) Assert.NotEqual(MqttClientConnectResultCode.Success, result);

            await root.PublishAsync(Topic, "[1, 2]");
            // The filter waits for the "[FAIL]" reply, so the earlier success reply on the same
            // topic cannot match; an array is not a config object.
            Assert.Contains("Bad Config", await root.WaitForAsync(Topic + "/Result", p => p.StartsWith("[FAIL]"), seconds: 10));
        }
        finally
        {
            // Anonymous login is restored in finally, and the wait holds until the result shows it
            // is true again, since other tests on the shared broker connect anonymously.
            await root.PublishAsync(Topic, "{\"AnonymousLogin\": true}");
            await root.WaitForAsync(Topic + "/Result", p => p.Contains("\"AnonymousLogin\":true"), seconds: 10);
        }
    }

    [Fact]
    public async Task DeliveredPatchHasItsSecretsMasked()
    {
        await using var root = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await root.SubscribeAsync(Topic);
        try
        {
            await root.PublishAsync(Topic, "{\"ServerCertificatePassword\": \"p8-config-secret\"}");
            // This is the copy that subscribers of the patch topic receive, not the broker's
            // /Result reply.
            var delivered = await root.WaitForAsync(Topic, seconds: 10);
            Assert.DoesNotContain("p8-config-secret", delivered);
            Assert.Contains("ServerCertificatePassword", delivered);
        }
        finally
        {
            // The password is reset to an empty string so that the test value does not stay in the
            // shared broker's config.
            await root.PublishAsync(Topic, "{\"ServerCertificatePassword\": \"\"}");
        }
    }
}
