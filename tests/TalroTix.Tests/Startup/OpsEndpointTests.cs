/*
 * Checks the ops HTTP listener, with a broker process of its own for each test. The tests cover
 * its read endpoints and their JSON, that ops routes are missing from the WebSocket port, setting
 * and reading the log level, and switching the listener off through the environment.
 */
using System.Net;
using System.Text.Json;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

public class OpsEndpointTests
{
    [Fact]
    public async Task OpsPortAnswersHealthReadyInfoLicenseAndMetrics()
    {
        await using var broker = await BrokerProcess.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{broker.OpsPort}"), Timeout = TimeSpan.FromSeconds(20) };

        using var health = JsonDocument.Parse(await http.GetStringAsync("/health"));
        Assert.Equal("healthy", health.RootElement.GetProperty("status").GetString());

        using var ready = JsonDocument.Parse(await http.GetStringAsync("/ready"));
        Assert.Equal("ready", ready.RootElement.GetProperty("status").GetString());

        using var info = JsonDocument.Parse(await http.GetStringAsync("/info"));
        // /info reports the ports the broker actually bound, which the harness chose.
        Assert.Equal(broker.MqttPort, info.RootElement.GetProperty("ports").GetProperty("mqtt").GetInt32());
        Assert.Equal(broker.OpsPort, info.RootElement.GetProperty("ports").GetProperty("ops").GetInt32());

        using var license = JsonDocument.Parse(await http.GetStringAsync("/license"));
        Assert.Equal(JsonValueKind.Object, license.RootElement.ValueKind);

        var metrics = await http.GetAsync("/metrics");
        Assert.Equal(HttpStatusCode.OK, metrics.StatusCode);
        // The metrics body is text with "# TYPE" lines, not JSON.
        Assert.Contains("# TYPE", await metrics.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OpsRoutesAreAbsentOnTheWebSocketPortAndLogLevelIsSetByPost()
    {
        await using var broker = await BrokerProcess.StartAsync();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // The WebSocket port answers /health with 404, so ops routes live only on the ops port.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{broker.WebSocketPort}/health")).StatusCode);

        var set = await http.PostAsync($"http://127.0.0.1:{broker.OpsPort}/loglevel?level=Debug", null);
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        Assert.Contains("Debug", await set.Content.ReadAsStringAsync());
        Assert.Contains("Debug", await http.GetStringAsync($"http://127.0.0.1:{broker.OpsPort}/loglevel"));

        // A level name the broker does not know is refused with 400.
        var bad = await http.PostAsync($"http://127.0.0.1:{broker.OpsPort}/loglevel?level=Loud", null);
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task OpsEnvironmentSwitchTurnsTheOpsListenerOff()
    {
        await using var broker = await BrokerProcess.StartAsync(environment: new Dictionary<string, string> { ["CALROREL_OPS_ENABLED"] = "no" });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        // With CALROREL_OPS_ENABLED set to "no", nothing listens on the ops port, so the
        // connection itself fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync($"http://127.0.0.1:{broker.OpsPort}/health"));
    }
}
