/*
 * Adds rules through the command path and checks what they decide, both on real MQTT publishes and
 * by calling PermissionRules.CheckPermission directly with client id "me". Adding rules needs the
 * Growth tier, so each test that adds one raises the tier with ApplyTierForTests. In finally, it
 * removes its rule and model and sets the tier back to Community, which keeps the shared broker as
 * later tests expect it. Rule, model and topic names carry a random suffix so that runs do not
 * collide.
 */
using MQTTnet;
using TalroTix.Licensing;
using TalroTix.Rules;
using TalroTix.Tests.Support;
using TalroTix.Users;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>Permission rules: the seed rules the broker runs on, and rules added by command (-addRule / -removeRule).</summary>
[Collection("broker")]
public class PermissionRuleTests
{
    private readonly InProcessBroker _broker;

    public PermissionRuleTests(InProcessBroker broker)
    {
        _broker = broker;
        BehindTheGate.Enter();
    }

    /// <summary>
    /// Example: DenyRule("P2Denyab12cd", 100, "p2blocked/P2Denyab12cd/#") gives a publish rule at
    /// priority 100 on that filter whose body is a single DENY.
    /// </summary>
    private static string DenyRule(string name, int priority, string topic) =>
        $"-addRule DEFINE RULE {name} WITH PRIORITY {priority} FOR Publish TO TOPIC \"{topic}\"\n    DENY";

    [Fact]
    public async Task AddedRuleRefusesAPublishUntilItIsRemoved()
    {
        var name = "P2Deny" + Guid.NewGuid().ToString("N")[..6];
        var topic = "p2blocked/" + name;
        // The client connects with the broker's default login, and its publishes are what the rule
        // decides.
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);

        // Access-control rules are a licensed feature: on Community the rule is refused with the tier's reason.
        Assert.Contains("require a Growth or Enterprise license", await _broker.CommandAsync(DenyRule(name, 100, topic + "/#")));

        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        try
        {
            // Under Growth, the identical rule text that was just refused is accepted.
            Assert.Contains("\"success\":true", await _broker.CommandAsync(DenyRule(name, 100, topic + "/#")));
            var refused = await client.PublishAsync(topic + "/x", "1");
            // A denied publish is reported to the publisher with a NotAuthorized reason code.
            Assert.Equal(MqttClientPublishReasonCode.NotAuthorized, refused.ReasonCode);

            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeRule {name}"));
            // Once the rule is removed, the same topic accepts publishes again.
            Assert.True((await client.PublishAsync(topic + "/x", "2")).IsSuccess);

            // A user rule may not sit above the built-in rules' priorities.
            Assert.Contains("\"success\":false", await _broker.CommandAsync(DenyRule(name, 5, topic + "/#")));
        }
        finally
        {
            // The rule may already be gone by this point; the reply is ignored, and the call only
            // guards against a rule left behind by a failure.
            await _broker.CommandAsync($"-removeRule {name}");
            LicenseManager.ApplyTierForTests(LicenseType.Community);
        }
    }

    [Fact]
    public async Task PayloadRuleRefusesAPayloadThatIsNoInstanceOfItsModel()
    {
        var id = Guid.NewGuid().ToString("N")[..6];
        string model = "P2Telemetry" + id, rule = "P2Payload" + id, topic = "p2payload/" + id;
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        try
        {
            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-addModel DEFINE MODEL {model} WITH TOPIC \"p2model/{id}\"\n    ADD DOUBLE \"temperature\""));
            // The rule checks the payload: a payload that is an instance of the model is allowed,
            // and any other payload is denied.
            var added = await _broker.CommandAsync($"-addRule DEFINE RULE {rule} WITH PRIORITY 100 FOR PublishPayload TO TOPIC \"{topic}\"\n    IF PAYLOAD IS {model} THEN\n        ALLOW\n    ELSE\n        DENY");
            // The reply is passed as the assertion message so that a refusal shows its reason.
            Assert.True(added.Contains("\"success\":true"), added);

            Assert.True((await client.PublishAsync(topic, "{\"temperature\": 21.5}")).IsSuccess);
            // A payload that is not even JSON fails the model check, and the publisher gets
            // PayloadFormatInvalid instead of NotAuthorized.
            Assert.Equal(MqttClientPublishReasonCode.PayloadFormatInvalid, (await client.PublishAsync(topic, "not json")).ReasonCode);
        }
        finally
        {
            await _broker.CommandAsync($"-removeRule {rule}");
            await _broker.CommandAsync($"-removeModel {model}");
            LicenseManager.ApplyTierForTests(LicenseType.Community);
        }
    }

    [Fact]
    public async Task AddedSubscribeRuleDecidesOnlyTheTopicItNames()
    {
        var name = "P2SubDeny" + Guid.NewGuid().ToString("N")[..6];
        var root = MQTTUsers.GetUserByUsername("root");
        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        try
        {
            var added = await _broker.CommandAsync($"-addRule DEFINE RULE {name} WITH PRIORITY 100 FOR Subscribe TO TOPIC \"p2subblocked/{name}/#\"\n    DENY");
            Assert.True(added.Contains("\"success\":true"), added);
            // The denied filter covers the first topic, while a topic outside it still passes.
            Assert.False(PermissionRules.CheckPermission(OperationType.Subscribe, root, $"p2subblocked/{name}/x", "me"));
            Assert.True(PermissionRules.CheckPermission(OperationType.Subscribe, root, $"p2subfree/{name}/x", "me"));
        }
        finally
        {
            await _broker.CommandAsync($"-removeRule {name}");
            LicenseManager.ApplyTierForTests(LicenseType.Community);
        }
    }

    [Fact]
    public void ClientMayReadOnlyItsOwnCommandOutput()
    {
        var root = MQTTUsers.GetUserByUsername("root");
        // The last segment of the Output topic must equal the caller's client id ("me"); another
        // id and a wildcard covering every client's output are both refused.
        Assert.True(PermissionRules.CheckPermission(OperationType.SubscribeSys, root, "$SYS/Calrorel/Command/Output/me", "me"));
        Assert.False(PermissionRules.CheckPermission(OperationType.SubscribeSys, root, "$SYS/Calrorel/Command/Output/other", "me"));
        Assert.False(PermissionRules.CheckPermission(OperationType.SubscribeSys, root, "$SYS/Calrorel/Command/Output/#", "me"));
        // Other $SYS topics fall to the broader seed rule that lets root read them.
        Assert.True(PermissionRules.CheckPermission(OperationType.SubscribeSys, root, "$SYS/Calrorel/License", "me"));
        // A user unknown to the seed rules does not get the $SYS read that root has.
        Assert.False(PermissionRules.CheckPermission(OperationType.SubscribeSys, new MQTTUser { UserName = "p2nobody" }, "$SYS/Calrorel/License", "me"));
    }
}
