using MQTTnet;
using MQTTnet.Protocol;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>Connect, publish, subscribe, retained and QoS 1 through the broker's own hooks.</summary>
[Collection("broker")]
public class MqttBrokerTests
{
    private readonly InProcessBroker _broker;

    public MqttBrokerTests(InProcessBroker broker)
    {
        _broker = broker;
        BehindTheGate.Enter();
    }

    [Fact]
    public async Task UserAddedByCommandConnectsWithItsPasswordOnly()
    {
        var user = "p2user" + Guid.NewGuid().ToString("N")[..6];
        Assert.Contains("\"success\":true", await _broker.CommandAsync($"-addUser {user} Pa55word"));
        try
        {
            var (good, goodResult) = await MqttTestClient.TryConnectAsync(_broker.MqttPort, user, "Pa55word");
            await using (good) Assert.Equal(MqttClientConnectResultCode.Success, goodResult);

            var (bad, badResult) = await MqttTestClient.TryConnectAsync(_broker.MqttPort, user, "wrong");
            await using (bad) Assert.NotEqual(MqttClientConnectResultCode.Success, badResult);
        }
        finally
        {
            await _broker.CommandAsync($"-removeUser {user}");
        }
    }

    [Theory]
    [InlineData(TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "-p2")]
    [InlineData(TalroTix.Helpers.BrokerMqttClientIds.ModelClientPrefix + "p2")]
    public async Task ClientIdOfTheBrokersOwnClientsIsRefusedAtConnect(string clientId)
    {
        // Such ids skip the publish checks, so the broker must never admit them from outside.
        var (client, result) = await MqttTestClient.TryConnectAsync(_broker.MqttPort, "root", "calrorel", clientId);
        await using (client) Assert.Equal(MqttClientConnectResultCode.ClientIdentifierNotValid, result);
    }

    [Fact]
    public async Task RetainedQos1PublishIsAckedAndReachesLateAndLiveSubscribers()
    {
        var topic = "p2/retained/" + Guid.NewGuid().ToString("N")[..6];
        await using var publisher = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        var ack = await publisher.PublishAsync(topic, "first", retain: true, qos: MqttQualityOfServiceLevel.AtLeastOnce);
        Assert.True(ack.IsSuccess, ack.ReasonCode.ToString());

        await using var subscriber = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await subscriber.SubscribeAsync(topic);
        Assert.Equal("first", await subscriber.WaitForAsync(topic, seconds: 10));
        Assert.True(subscriber.Received.Single(m => m.Topic == topic).Retain);

        await publisher.PublishAsync(topic, "second");
        Assert.Equal("second", await subscriber.WaitForAsync(topic, p => p == "second", seconds: 10));
        await publisher.PublishAsync(topic, "", retain: true); // clears the retained message
    }
}
