using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>
/// The broker's own publishers of its state on $SYS topics: their client id must be one that
/// BrokerMqttClientIds classes as internal, or InterceptPublishCore checks the publish as an unknown
/// client and the seed rules refuse it, so the retained state never reaches a subscriber.
/// </summary>
[Collection("broker")]
public class InternalPublisherTests
{
    private readonly InProcessBroker _broker;

    public InternalPublisherTests(InProcessBroker broker)
    {
        _broker = broker;
        BehindTheGate.Enter();
    }

    [Fact]
    public async Task AddedSkillsMetadataReachesASubscriberOfTheSkillsTopic()
    {
        var name = "p2b-skill-" + Guid.NewGuid().ToString("N")[..6];
        var topic = "$SYS/Calrorel/Skills/" + name;
        await using var subscriber = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await subscriber.SubscribeAsync(topic);
        try
        {
            Assert.Contains(name, await _broker.CommandAsync($"-addSkill ---\nname: {name}\ndescription: A p2b skill.\n---\nSay hi."));
            Assert.Contains(name, await subscriber.WaitForAsync(topic, p => p.Length > 0, seconds: 10));
        }
        finally
        {
            await _broker.CommandAsync("-removeSkill " + name);
        }
    }
}
