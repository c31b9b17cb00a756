/*
 * Runs an HttpListener on a free loopback port as a minimal OpenSearch-like endpoint that records
 * every request. The test checks that an OPENSEARCH route passes its connection check and stores a
 * published MQTT payload as a document under the p5docs index. A background loop answers the root
 * path with a version document and any other path with a created result. The test then polls the
 * recorded requests for a path under /p5docs/ and checks that the body carries the payload's
 * fields. The route is removed first, then the listener is stopped, which ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Connectors;

[Collection("broker")]
public class OpenSearchRouteTests
{
    private readonly InProcessBroker _broker;
    public OpenSearchRouteTests(InProcessBroker broker) { _broker = broker; }

    [Fact]
    public async Task OpenSearchRoute_StoresDocumentsIntoTheHttpEndpoint()
    {
        var port = BrokerProcess.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var requests = new ConcurrentQueue<(string Method, string Path, string Body)>();
        // This loop is started without being awaited. It ends once the listener stops, either
        // because IsListening turns false or because GetContextAsync throws and the catch block
        // returns.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(ctx.Request.InputStream);
                // The request body is read in full and recorded before any response is written.
                requests.Enqueue((ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, await reader.ReadToEndAsync()));
                // Whatever the method, the root path gets a version object and every other path
                // gets a created-index result.
                var body = ctx.Request.Url.AbsolutePath == "/"
                    ? "{\"version\":{\"number\":\"2.11.0\"}}"
                    : "{\"_index\":\"p5docs\",\"result\":\"created\"}";
                var bytes = Encoding.UTF8.GetBytes(body);
                // PUT requests get 201 Created; every other method gets 200.
                ctx.Response.StatusCode = ctx.Request.HttpMethod == "PUT" ? 201 : 200;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var added = RouteHandler.AddRoute($$$"""
            DEFINE ROUTE P5Search WITH TYPE OPENSEARCH
                ADD OPENSEARCH_CONFIG
                    WITH BASE_URL "http://127.0.0.1:{{{port}}}"
                ADD EVENT IndexDoc
                    WITH SOURCE_TOPIC "p5/search/in"
                    WITH QUERY "CLEAN:{index: p5docs; body: {value.json}}"
            """);
        try
        {
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            var check = RouteHandler.CheckRouteConnection("P5Search");
            Assert.True(check.Success, check.Message);

            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.PublishAsync("p5/search/in", "{\"machine\":\"m1\",\"temp\":71.5}");
            var until = DateTime.UtcNow.AddSeconds(10);
            // Polls every 50 ms for up to 10 seconds for any request under /p5docs/, the index
            // named in the route's QUERY.
            while (DateTime.UtcNow < until && !requests.Any(r => r.Path.StartsWith("/p5docs/")))
                await Task.Delay(50);
            var stored = requests.FirstOrDefault(r => r.Path.StartsWith("/p5docs/"));
            // If nothing matches, FirstOrDefault on the value tuple returns default with a null
            // Path. That is why Path is checked for null, and the failure message lists every
            // request that did arrive.
            Assert.True(stored.Path != null, "no document reached the endpoint; got: " + string.Join(", ", requests.Select(r => r.Method + " " + r.Path)));
            Assert.Contains("\"machine\":\"m1\"", stored.Body);
            Assert.Contains("71.5", stored.Body);
        }
        finally
        {
            RouteHandler.RemoveRoute("P5Search");
            listener.Stop();
        }
    }
}
