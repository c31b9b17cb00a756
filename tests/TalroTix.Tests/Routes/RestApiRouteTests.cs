/*
 * Tests REST_API routes as an HTTP client, against TestHttpEndpoint, and as an HTTP server on a
 * free port. Timed events depend on EverySecondChange, so SecondTicks calls it on a background
 * loop for as long as its using scope lasts. TestHttpEndpoint records each request as method, path
 * and body in Requests and answers with a small JSON echo. Some tests go through RouteHandler with
 * route text; others build GlobalRestApiRoute or RESTApiClient directly and call StartAsync,
 * ExecuteEventAsync and StopAsync themselves.
 */
using System.Net;
using System.Text;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Routes;

/// <summary>A REST_API route against an HttpListener on 127.0.0.1 (started by the test).</summary>
[Collection("broker")]
public class RestApiRouteTests
{
    private readonly InProcessBroker _broker;
    public RestApiRouteTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task EveryEventAndTopicMappingCallTheEndpointAndPublishTheAnswer()
    {
        using var http = new TestHttpEndpoint();
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("rest_t/#");
        // The poll event fires on the one-second timer and publishes the endpoint's answer on
        // rest_t/polled. The echo event is driven by messages on rest_t/in and POSTs them to
        // /echo.
        var route = $@"DEFINE ROUTE RestT WITH TYPE REST_API
    ADD REST_API_CONFIG
        WITH BASE_ADDRESS ""{http.BaseUrl}""
    ADD EVENT poll
        WITH EVERY 1 SECOND
        WITH METHOD ""GET""
        WITH ENDPOINT ""/poll""
        WITH DESTINATION_TOPIC ""rest_t/polled""
    ADD EVENT echo
        WITH SOURCE_TOPIC ""rest_t/in""
        WITH METHOD ""POST""
        WITH ENDPOINT ""/echo""
        WITH DESTINATION_TOPIC ""rest_t/echoed""";
        // The harness does not schedule Program's EverySecondChange job: the test ticks it.
        using var ticks = new SecondTicks();
        try
        {
            Assert.True(RouteHandler.AddRoute(route).Success);

            // Each answer contains its request path, so the predicates accept only a reply from
            // the matching endpoint.
            Assert.Contains("/poll", await client.WaitForAsync("rest_t/polled", p => p.Contains("/poll")));
            await client.PublishAsync("rest_t/in", "{\"v\":7}");
            Assert.Contains("/echo", await client.WaitForAsync("rest_t/echoed", p => p.Contains("/echo")));
            // The request log shows the incoming MQTT payload was sent as the POST body.
            Assert.Contains(http.Requests, r => r.StartsWith("POST /echo") && r.Contains("\"v\":7"));
        }
        finally
        {
            RouteHandler.RemoveRoute("RestT");
        }
    }

    [Fact]
    public async Task AnEventAfterAStopAndStartStillReachesTheEndpoint()
    {
        using var http = new TestHttpEndpoint();
        // Only the config is parsed from route text; the route object is built directly so the
        // test controls its start and stop.
        var config = TalroTix.Routes.Structural.GlobalRestApiRoute.GetRestApiConfig(RouteHandler.ParseRouteBlock(
            $"DEFINE ROUTE RestRestartT WITH TYPE REST_API\n    ADD REST_API_CONFIG\n        WITH BASE_ADDRESS \"{http.BaseUrl}\""));
        var route = new TalroTix.Routes.Structural.GlobalRestApiRoute(config, "RestRestartT");
        route.AddEvent(new TalroTix.Routes.Base.DatabaseEvent { Name = "call", Query = "{\"method\":\"GET\",\"endpoint\":\"/again\"}" });

        // Start, stop, start again and then call: the event must still reach the endpoint after a
        // restart.
        await route.StartAsync();
        await route.StopAsync();
        await route.StartAsync();
        await route.ExecuteEventAsync("call");
        await route.StopAsync();

        Assert.Contains(http.Requests, r => r.StartsWith("GET /again"));
    }

    [Theory]
    [InlineData("POST")]
    [InlineData("DELETE")]
    [InlineData("GET")]
    [InlineData("HEAD")]
    public async Task AnEventTheServerAnswersWithAnErrorIsRecordedAsAnError(string method)
    {
        using var http = new TestHttpEndpoint();
        // /fail always answers 500, so for each method the route must count one error and no
        // success, HEAD included.
        var route = new TalroTix.Routes.DB.RESTApiClient(new TalroTix.Routes.DB.RESTApiConfig { BaseUrl = http.BaseUrl }, "RestFailT");
        route.AddEvent(new TalroTix.Routes.Base.DatabaseEvent { Name = "call", Query = $"{{\"method\":\"{method}\",\"endpoint\":\"/fail\"}}" });

        await route.ExecuteEventAsync("call");

        Assert.Equal(0, route.Status.TotalMessagesSucceeded);
        Assert.Equal(1, route.Status.TotalErrors);
    }
}

[Collection("broker")]
public class RestApiServerRouteTests
{
    private readonly InProcessBroker _broker;
    public RestApiServerRouteTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task WithEnableServerItsOwnEndpointAnswersAndPublishesTheBody()
    {
        // The route's own server listens on this free port.
        var port = BrokerProcess.FreePort();
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync("rest_srv_t/#");
        // ENABLE_SERVER makes the route listen on SERVER_PORT; the POST event then serves /ingest
        // and publishes the request body on its destination topic.
        var route = $@"DEFINE ROUTE RestSrvT WITH TYPE REST_API
    ADD REST_API_CONFIG
        WITH ENABLE_SERVER ""true""
        WITH SERVER_PORT {port}
    ADD EVENT ingest
        WITH METHOD ""POST""
        WITH ENDPOINT ""/ingest""
        WITH DESTINATION_TOPIC ""rest_srv_t/ingested""";
        try
        {
            Assert.True(RouteHandler.AddRoute(route).Success);
            using var http = new HttpClient();
            var answer = await http.PostAsync($"http://127.0.0.1:{port}/ingest", new StringContent("{\"n\":1}", Encoding.UTF8, "application/json"));

            Assert.True(answer.IsSuccessStatusCode, answer.StatusCode.ToString());
            Assert.Equal("{\"n\":1}", await client.WaitForAsync("rest_srv_t/ingested"));
            // A path that no event registered must answer 404.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/other")).StatusCode);
        }
        finally
        {
            RouteHandler.RemoveRoute("RestSrvT");
        }
    }

    [Fact]
    public async Task RemovingAnEventTakesItsEndpointOffTheServer()
    {
        var port = BrokerProcess.FreePort();
        // Built directly: the event's METHOD and ENDPOINT come as Parameters rather than as a
        // Query.
        var route = new TalroTix.Routes.Structural.GlobalRestApiRoute(new TalroTix.Routes.Structural.RestApiConfig { ServerPort = port }, "RestSrvRemoveT");
        route.AddEvent(new TalroTix.Routes.Base.DatabaseEvent
            { Name = "ingest", DestinationTopic = "rest_srv_t/removed", Parameters = new() { ["METHOD"] = "POST", ["ENDPOINT"] = "/ingest" } });
        await route.StartAsync();
        try
        {
            // The event is removed while the server is already running, so the 404 shows removal
            // takes the endpoint off a live server.
            route.RemoveEvent("ingest");
            using var http = new HttpClient();
            var answer = await http.PostAsync($"http://127.0.0.1:{port}/ingest", new StringContent("{}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.NotFound, answer.StatusCode);
        }
        finally
        {
            await route.StopAsync();
        }
    }
}

/// <summary>Runs Program's every-second job (EverySecondChange -> EventController.DispatchTimeEvents) while alive.</summary>
internal sealed class SecondTicks : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose to end the tick loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Ticks about twice a second, more often than the one-second events it drives; Dispose only
    /// signals, so one more tick may run after it.
    /// </summary>
    public SecondTicks() => _ = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            await new TalroTix.Schedulers.EverySecondChange().Invoke();
            await Task.Delay(500);
        }
    });

    public void Dispose() => _stop.Cancel();
}

/// <summary>An HTTP endpoint on 127.0.0.1 that answers every request with a JSON echo of its method and path (status 500 for /fail).</summary>
internal sealed class TestHttpEndpoint : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    public System.Collections.Concurrent.ConcurrentQueue<string> Requests { get; } = new();

    public TestHttpEndpoint()
    {
        // HttpListener prefixes must end in a slash, hence the trailing / on BaseUrl.
        var port = BrokerProcess.FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var path = ctx.Request.Url!.AbsolutePath;
            // Entries read method, path and body separated by spaces, which the tests match with
            // StartsWith and Contains.
            Requests.Enqueue($"{ctx.Request.HttpMethod} {path} {body}");
            // n is the queue length after this request, so answers differ per call; for example
            // the third request, to /poll, answers with path /poll and n 3.
            var answer = Encoding.UTF8.GetBytes($"{{\"path\":\"{path}\",\"n\":{Requests.Count}}}");
            ctx.Response.ContentType = "application/json";
            // The status must be set before the body is written, because the headers go out with
            // the first write.
            if (path == "/fail") ctx.Response.StatusCode = 500;
            await ctx.Response.OutputStream.WriteAsync(answer);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
