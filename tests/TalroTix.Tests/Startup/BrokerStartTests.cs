/*
 * Starts the real program as a child process for each test, through BrokerProcess with a new data
 * folder and free loopback ports, and checks it from outside over MQTT or its data folder. Covers
 * publish and subscribe over TCP, login refusal and the anonymous-login setting, MQTT over the
 * WebSocket listener, and the system-info job's topics and alive file. `await using` kills each
 * child and deletes its folder when the test ends.
 */
using MQTTnet;
using MQTTnet.Protocol;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

public class BrokerStartTests
{
    [Fact]
    public async Task StartedBrokerCarriesAPublishFromTheDefaultUserToASubscriber()
    {
        // StartAsync returns only after the child logs "Application started", or throws after 90
        // seconds or if the child exits first.
        await using var broker = await BrokerProcess.StartAsync();
        await using var client = await MqttTestClient.ConnectAsync(broker.MqttPort);

        await client.SubscribeAsync("plant/line1/#");
        await client.PublishAsync("plant/line1/temp", "21.5");

        Assert.Equal("21.5", await client.WaitForAsync("plant/line1/temp"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task WrongPasswordIsRefusedAndAnonymousLoginFollowsTheConfig(bool anonymousLogin)
    {
        // The callback runs after the writer's defaults, which turn anonymous login on, so passing
        // false overrides them.
        await using var broker = await BrokerProcess.StartAsync(c => c.AnonymousLogin = anonymousLogin);

        // The wrong password must be refused whatever the anonymous setting is.
        var (wrong, wrongResult) = await MqttTestClient.TryConnectAsync(broker.MqttPort, "root", "not-the-password");
        // Disposing inside `await using` closes the client even when the assert throws.
        await using (wrong)
            Assert.NotEqual(MqttClientConnectResultCode.Success, wrongResult);

        // With no credentials, only the config decides: the connect succeeds exactly when
        // AnonymousLogin is true.
        var (anonymous, anonymousResult) = await MqttTestClient.TryConnectAsync(broker.MqttPort);
        await using (anonymous)
            Assert.Equal(anonymousLogin, anonymousResult == MqttClientConnectResultCode.Success);
    }

    [Fact]
    public async Task WebSocketListenerCarriesMqttAtSlashMqtt()
    {
        await using var broker = await BrokerProcess.StartAsync();
        using var client = new MqttClientFactory().CreateMqttClient();
        string? received = null;
        client.ApplicationMessageReceivedAsync += e => { received = e.ApplicationMessage.ConvertPayloadToString(); return Task.CompletedTask; };

        // The WebSocket listener answers on the /mqtt path, and this client passes the root
        // credentials itself.
        await client.ConnectAsync(new MqttClientOptionsBuilder()
            .WithWebSocketServer(o => o.WithUri($"ws://127.0.0.1:{broker.WebSocketPort}/mqtt"))
            .WithCredentials("root", "calrorel").WithTimeout(TimeSpan.FromSeconds(10)).Build());
        await client.SubscribeAsync("ws/echo", MqttQualityOfServiceLevel.AtLeastOnce);
        await client.PublishStringAsync("ws/echo", "over-ws", MqttQualityOfServiceLevel.AtLeastOnce);

        // Polls up to 100 times 100 ms, about 10 seconds, until the receive handler has stored the
        // payload.
        for (var i = 0; i < 100 && received == null; i++) await Task.Delay(100);
        Assert.Equal("over-ws", received);
    }

    [Fact]
    public async Task SystemInfoJobPublishesTheBrokerStateOnItsSchedule()
    {
        await using var broker = await BrokerProcess.StartAsync();
        await using var client = await MqttTestClient.ConnectAsync(broker.MqttPort);
        // Subscribing first with the wildcard lets both later waits match.
        await client.SubscribeAsync("$SYS/Calrorel/#");

        // SendSystemInfo runs every 7 seconds; the version is published retained by it.
        var version = await client.WaitForAsync("$SYS/Calrorel/Version", seconds: 20);
        // The version payload is a JSON object.
        Assert.StartsWith("{", version);
        await client.WaitForAsync("$SYS/Calrorel/Comms/Clients", seconds: 20);
    }

    [Fact]
    public async Task SystemInfoJobAdvancesTheLifecycleAliveMark()
    {
        await using var broker = await BrokerProcess.StartAsync();
        var alive = Path.Combine(broker.DataPath, TalroTix.Telemetry.ShutdownMarker.AliveFileName);

        // Re-reads and parses the file on every call, so each loop pass sees the job's latest
        // rewrite.
        DateTime Mark(string name) => Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(alive)).Value<DateTime>(name);

        // SendSystemInfo runs every 7 seconds; each run rewrites lastAliveAt past startedAt.
        for (var i = 0; i < 100 && Mark("lastAliveAt") == Mark("startedAt"); i++) await Task.Delay(200);
        Assert.True(Mark("lastAliveAt") > Mark("startedAt"));
    }
}
