/*
 * Runs scheduler jobs at once by calling Invoke on a new job instance, instead of waiting for
 * their schedule. Each test then reads the job's output over MQTT or from the stats file under the
 * data folder. All tests share the one in-process broker of the "broker" collection, so they use
 * topics made unique with a GUID.
 */
using TalroTix.Schedulers;
using TalroTix.Station;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

/// <summary>
/// The collection gives every class in it the same InProcessBroker, because the program keeps its
/// state in statics.
/// </summary>
[Collection("broker")]
public class SchedulerJobTests
{
    private readonly InProcessBroker _broker;

    public SchedulerJobTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task CommsHealthJobPublishesTheMachinesTcpListenersRetained()
    {
        await new CheckHealthOfComms().Invoke();

        // A client that subscribes afterwards gets the retained snapshot, which lists the broker's own port.
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        // The topic prefix is the detected operating system's name, so the test follows whichever
        // OS it runs on.
        var topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/Listeners";
        await client.SubscribeAsync(topic);
        var listeners = await client.WaitForAsync(topic, seconds: 10);
        // The snapshot is JSON, and one listener entry carries the broker's own MQTT port.
        Assert.Contains($"\"Port\":{_broker.MqttPort}", listeners);
    }

    [Fact]
    public async Task StatsFileJobWritesTodaysSubscriptionCountsUnderTheDataFolder()
    {
        // Subscriptions are counted for $SYS filters.
        var topic = "$SYS/StatsTest/" + Guid.NewGuid().ToString("N")[..8];
        await using (var client = await MqttTestClient.ConnectAsync(_broker.MqttPort))
            await client.SubscribeAsync(topic);

        // The file is named after today's UTC date in yyyyMMdd form.
        var file = Path.Combine(_broker.DataPath, "stats", $"FluxCapacitorStats_{DateTime.UtcNow:yyyyMMdd}.json");
        // Counting can lag the subscribe, so the loop tries up to 20 times, waiting 100 ms before
        // each job run, and stops once the file holds the topic.
        for (var i = 0; i < 20 && !(File.Exists(file) && File.ReadAllText(file).Contains(topic)); i++)
        {
            await Task.Delay(100);
            await new StoreBrokerStatsFile().Invoke();
        }
        Assert.Contains(topic, File.ReadAllText(file));
    }

    [Fact]
    public async Task StatsFileJobWritesTodaysPublishCounts()
    {
        var topic = "stats/publish/" + Guid.NewGuid().ToString("N")[..8];
        await using (var client = await MqttTestClient.ConnectAsync(_broker.MqttPort))
            await client.PublishAsync(topic, "1");

        await new StoreBrokerStatsFile().Invoke();
        var file = Path.Combine(_broker.DataPath, "stats", $"FluxCapacitorStats_{DateTime.UtcNow:yyyyMMdd}.json");
        // A single publish must show as a count of 1, in exactly the form "topic": 1.
        Assert.Contains($"\"{topic}\": 1", File.ReadAllText(file));
    }

    [Fact]
    public async Task GlobalStatsJobPublishesTheBrokerStats()
    {
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("$SYS/Calrorel/Stats");

        // The subscription is made before the job runs, so the published stats reach this client.
        await new StoreBrokerStats().Invoke();
        Assert.Contains("topicSubscriptionCounts", await client.WaitForAsync("$SYS/Calrorel/Stats", seconds: 10));
    }
}
