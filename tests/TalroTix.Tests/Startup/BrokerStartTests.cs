using MQTTnet.Protocol;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

public class BrokerStartTests
{
    [Fact]
    public async Task StartedBrokerCarriesAPublishFromTheDefaultUserToASubscriber()
    {
        await using var broker = await BrokerProcess.StartAsync();
        await using var client = await MqttTestClient.ConnectAsync(broker.MqttPort);

        await client.SubscribeAsync("plant/line1/#");
        await client.PublishAsync("plant/line1/temp", "21.5");

        Assert.Equal("21.5", await client.WaitForAsync("plant/line1/temp"));
    }
}
