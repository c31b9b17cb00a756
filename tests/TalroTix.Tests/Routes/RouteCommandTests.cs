/*
 * Drives the route commands through the broker's command channel and checks three things: the
 * replies, the routes file under bin in the data folder, and whether a REST_API route really calls
 * a TestHttpEndpoint. The tests cover the full add, list, check, disable, enable and remove cycle,
 * the refusal of an invalid setting without storing it, and reloading saved routes through the two
 * boot steps.
 */
using System.Reflection;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Routes;

/// <summary>The route commands, published on $SYS/Calrorel/Command, and the boot path of bin/routes.lot.</summary>
[Collection("broker")]
public class RouteCommandTests
{
    private readonly InProcessBroker _broker;
    public RouteCommandTests(InProcessBroker broker) => _broker = broker;

    /// <summary>
    /// The file is read fresh on each access, so assertions see it as the last command left it.
    /// </summary>
    private string RoutesFile => File.ReadAllText(Path.Combine(_broker.DataPath, "bin", "routes.lot"));

    /// <summary>
    /// Both topics are derived from the route name (name/in and name/out), so routes built here do
    /// not share topics.
    /// </summary>
    private static string CallRoute(string name, string baseUrl) => $@"DEFINE ROUTE {name} WITH TYPE REST_API
    ADD REST_API_CONFIG
        WITH BASE_ADDRESS ""{baseUrl}""
    ADD EVENT call
        WITH SOURCE_TOPIC ""{name}/in""
        WITH METHOD ""POST""
        WITH ENDPOINT ""/call""
        WITH DESTINATION_TOPIC ""{name}/out""";

    /// <summary>Publishes on the route's source topic and tells whether the route called the endpoint.</summary>
    private static async Task<bool> CallsThrough(MqttTestClient client, TestHttpEndpoint http, string name, int seconds)
    {
        // Counts requests before publishing, then polls every 50 ms; a new request on the endpoint
        // counts as a call. A false result takes the whole window, so negative checks pass only 1
        // or 2 seconds.
        var before = http.Requests.Count;
        await client.PublishAsync(name + "/in", "{}");
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(50))
            if (http.Requests.Count > before) return true;
        return false;
    }

    [Fact]
    public async Task AddedRouteIsStoredPublishedStartedAndAnswersEveryRouteCommand()
    {
        using var http = new TestHttpEndpoint();
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        // Subscribed before -addRoute so the definition the route publishes under Routes/LifeT can
        // be received.
        await client.SubscribeAsync("$SYS/Calrorel/Routes/#");
        try
        {
            Assert.Contains("\"success\":true", await _broker.CommandAsync("-addRoute " + CallRoute("LifeT", http.BaseUrl)));
            Assert.Contains("DEFINE ROUTE LifeT WITH TYPE REST_API", RoutesFile);
            Assert.Contains("BASE_ADDRESS", await client.WaitForAsync("$SYS/Calrorel/Routes/LifeT"));
            Assert.True(await CallsThrough(client, http, "LifeT", 10));

            Assert.Contains("{\"name\":\"LifeT\",\"type\":\"REST_API\",\"status\":\"Connected\"", await _broker.CommandAsync("-listRoutes"));
            Assert.Contains("\"success\":true,\"command\":\"CheckRouteConnection\",\"message\":\"REST API connection successful", await _broker.CommandAsync("-checkRouteConnection LifeT"));
            Assert.Contains("WITH TYPE REST_API", await _broker.CommandAsync("-routeCode REST_API"));
            Assert.Contains("\"MQTT_BRIDGE\":{", await _broker.CommandAsync("-listTemplates"));
            Assert.Contains("\"success\":true", await _broker.CommandAsync("-connectionStatus"));

            // Disabling writes DISABLE true into the stored definition and stops calls without
            // removing the route.
            Assert.Contains("\"success\":true", await _broker.CommandAsync("-disableRoute LifeT"));
            Assert.Contains("DISABLE true", RoutesFile);
            Assert.False(await CallsThrough(client, http, "LifeT", 2));
            Assert.Contains("\"success\":true", await _broker.CommandAsync("-enableRoute LifeT"));
            Assert.True(await CallsThrough(client, http, "LifeT", 10));
            Assert.Contains("\"success\":true", await _broker.CommandAsync("-removeRoute LifeT"));
        }
        finally
        {
            // Runs even after a successful -removeRoute, so a failed assertion never leaves LifeT
            // registered.
            RouteHandler.RemoveRoute("LifeT");
        }
        // Removal is checked in three places: the routes file, the command listing and the absence
        // of calls.
        Assert.DoesNotContain("LifeT", RoutesFile);
        Assert.DoesNotContain("\"name\":\"LifeT\"", await _broker.CommandAsync("-listRoutes"));
        Assert.False(await CallsThrough(client, http, "LifeT", 1));
    }

    [Fact]
    public async Task RouteWithABadSettingIsRefusedWithTheValidatorsMessageAndNotStored()
    {
        var reply = await _broker.CommandAsync(@"-addRoute DEFINE ROUTE BadPortT WITH TYPE REST_API
    ADD REST_API_CONFIG
        WITH BASE_ADDRESS ""http://127.0.0.1:9""
        WITH SERVER_PORT ""70000""");
        try
        {
            Assert.Contains("\"success\":false", reply);
            // 70000 exceeds 65535, so the validator's message comes back in the command reply.
            Assert.Contains("SERVER_PORT must be a valid port number between 1 and 65535.", reply);
            Assert.DoesNotContain("BadPortT", RoutesFile);
            Assert.Null(RouteHandler.FindRoute(r => r.Name == "BadPortT"));
        }
        finally
        {
            RouteHandler.RemoveRoute("BadPortT");
        }
    }

    [Fact]
    public async Task RoutesSavedInTheRoutesFileStartAgainAtBoot()
    {
        using var http = new TestHttpEndpoint();
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        try
        {
            Assert.True(RouteHandler.AddRoute(CallRoute("BootT", http.BaseUrl)).Success);
            // "Restart": the running route is torn down, keeping only bin/routes.lot, and the boot path
            // (LoadRoutesFileAtBoot at project load, StartRoutesLoadedAtBoot from MqttService) runs again.
            RouteHandler.ReleaseRouteRuntime(RouteHandler.FindRoute(r => r.Name == "BootT")!, "test restart", keepDefinition: true);
            // Released with keepDefinition true, the route no longer calls out while its
            // definition stays in the routes file.
            Assert.False(await CallsThrough(client, http, "BootT", 1));
            // Clears the private static _routesFileLoaded flag through reflection before the load
            // step is called again in this process.
            typeof(RouteHandler).GetField("_routesFileLoaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

            RouteHandler.LoadRoutesFileAtBoot();
            Assert.NotNull(RouteHandler.FindRoute(r => r.Name == "BootT"));
            // Loading registers the route from the file but does not start it; the route calls
            // through only after StartRoutesLoadedAtBoot.
            Assert.False(await CallsThrough(client, http, "BootT", 1));
            RouteHandler.StartRoutesLoadedAtBoot();
            Assert.True(await CallsThrough(client, http, "BootT", 10));
        }
        finally
        {
            RouteHandler.RemoveRoute("BootT");
        }
    }
}
