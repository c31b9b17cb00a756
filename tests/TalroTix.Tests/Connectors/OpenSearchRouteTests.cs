/*
 * Runs an OPENSEARCH route against a StubProgram HTTP server started in-process. An IndexDoc event
 * stores each JSON payload in index p5docs, and a FindDocs event runs a term query built from the
 * payload and publishes the hits. The test reads the stored documents straight from the server
 * over HTTP before checking the published search result.
 */
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Connectors;

[Collection("broker")]
public class OpenSearchRouteTests
{
    private readonly InProcessBroker _broker;
    public OpenSearchRouteTests(InProcessBroker broker) { _broker = broker; }

    /// <summary>Against the OpenSearch stand-in (stubs/OpenSearch): an event indexes documents, a search event publishes the hits.</summary>
    [Fact]
    public async Task OpenSearchRoute_StoresDocumentsAndPublishesSearchHits()
    {
        // InitializeAsync starts the server; its Port is known only after that, and the route's
        // BASE_URL is built from it.
        var server = new StubProgram("OpenSearch", "OpenSearch stand-in");
        await server.InitializeAsync();
        // Four dollar signs are needed because the FindDocs query ends in a run of three closing
        // braces, which must stay literal. Only {{{{server.Port}}}} is interpolated. {value.json}
        // and {machine} reach the route as written, and the test relies on {machine} being taken
        // from the published payload.
        var added = RouteHandler.AddRoute($$$$"""
            DEFINE ROUTE P5Search WITH TYPE OPENSEARCH
                ADD OPENSEARCH_CONFIG
                    WITH BASE_URL "http://127.0.0.1:{{{{server.Port}}}}"
                ADD EVENT IndexDoc
                    WITH SOURCE_TOPIC "p5/search/in"
                    WITH QUERY "CLEAN:{index: p5docs; body: {value.json}}"
                ADD EVENT FindDocs
                    WITH SOURCE_TOPIC "p5/search/find"
                    WITH DESTINATION_TOPIC "p5/search/found"
                    WITH QUERY "CLEAN:{index: p5docs; query: {term: {machine: {machine}}}; size: 5}"
            """);
        try
        {
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            var check = RouteHandler.CheckRouteConnection("P5Search");
            Assert.True(check.Success, check.Message);

            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync("p5/search/found");
            await client.PublishAsync("p5/search/in", "{\"machine\":\"m1\",\"temp\":71.5}");
            await client.PublishAsync("p5/search/in", "{\"machine\":\"m2\",\"temp\":60}");
            // What the route stored, as the server holds it.
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/") };
            var stored = "";
            // Each pass posts an empty search straight to the server until both machines show up.
            // The assertion inside the loop fails the test once ten seconds have passed.
            for (var until = DateTime.UtcNow.AddSeconds(10); !stored.Contains("m2") || !stored.Contains("m1"); await Task.Delay(50))
            {
                Assert.True(DateTime.UtcNow < until, "the documents were not stored: " + stored);
                stored = await (await http.PostAsync("p5docs/_search", new StringContent("{}"))).Content.ReadAsStringAsync();
            }
            // The stored _source must equal the published JSON, field order and number format
            // included.
            Assert.Contains("\"_source\":{\"machine\":\"m1\",\"temp\":71.5}", stored);

            await client.PublishAsync("p5/search/find", "{\"machine\":\"m1\"}");
            // The published result is a JSON array of the hit _source objects only, and just the
            // m1 document matches the term.
            Assert.Equal("[{\"machine\":\"m1\",\"temp\":71.5}]", await client.WaitForAsync("p5/search/found", seconds: 10));
        }
        finally
        {
            RouteHandler.RemoveRoute("P5Search");
            await server.DisposeAsync();
        }
    }
}
