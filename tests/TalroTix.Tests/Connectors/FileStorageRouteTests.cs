/*
 * Checks a FILE_STORAGE route through MQTT against the shared in-process broker. One event appends
 * published JSON rows to a per-table file under the broker's data path, and another event answers
 * with the rows that match a filter. Each test adds the route with RouteHandler.AddRoute, drives
 * it from an MqttTestClient and removes it in finally, so a failed assertion does not leave the
 * route behind for later tests in the broker collection.
 */
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Connectors;

[Collection("broker")]
public class FileStorageRouteTests
{
    private readonly InProcessBroker _broker;
    public FileStorageRouteTests(InProcessBroker broker) { _broker = broker; }

    /// <summary>
    /// The triple-dollar raw string interpolates only {{{...}}}, so single-brace text such as
    /// {value.json} and the filter object reach the route definition literally, while name, format
    /// and dir fill the config and every topic.
    /// </summary>
    private static string Route(string name, string format, string dir) => $$$"""
        DEFINE ROUTE {{{name}}} WITH TYPE FILE_STORAGE
            ADD FILE_STORAGE_CONFIG
                WITH STORAGE_DIR "{{{dir}}}"
                WITH FORMAT "{{{format}}}"
            ADD EVENT StoreRow
                WITH SOURCE_TOPIC "p5/{{{dir}}}/in"
                WITH QUERY "CLEAN:{table: readings; data: {value.json}}"
            ADD EVENT ReadRows
                WITH SOURCE_TOPIC "p5/{{{dir}}}/query"
                WITH DESTINATION_TOPIC "p5/{{{dir}}}/rows"
                WITH QUERY "CLEAN:{table: readings; filter: {machine: m2}; limit: 10}"
        """;

    [Theory]
    [InlineData("CSV", "readings.csv")]
    [InlineData("JSON", "readings.json")]
    public async Task FileStorageRoute_WritesRows_AndAnswersAQuery(string format, string file)
    {
        // For CSV this gives route P5FilesCSV and directory p5filescsv, so the two theory cases
        // never share a route, a directory or a topic.
        var name = "P5Files" + format;
        var dir = "p5files" + format.ToLowerInvariant();
        var added = RouteHandler.AddRoute(Route(name, format, dir));
        try
        {
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync($"p5/{dir}/rows");
            await client.PublishAsync($"p5/{dir}/in", "{\"machine\":\"m1\",\"temp\":20.5}");
            // This temp value is the text a, "quoted" text, which holds a comma and double quotes,
            // and the query answer at the end must return it unchanged in both formats.
            await client.PublishAsync($"p5/{dir}/in", "{\"machine\":\"m2\",\"temp\":\"a, \\\"quoted\\\" text\"}");

            var path = Path.Combine(_broker.DataPath, "storage", dir, file);
            var until = DateTime.UtcNow.AddSeconds(10);
            // Polls every 50 ms for up to ten seconds until the file exists and holds the second
            // row; if that never happens, the read that follows fails the test.
            while (DateTime.UtcNow < until && !(File.Exists(path) && File.ReadAllText(path).Contains("m2")))
                await Task.Delay(50);
            var text = File.ReadAllText(path);
            Assert.Contains("m1", text);
            Assert.Contains("20.5", text);

            await client.PublishAsync($"p5/{dir}/query", "{}");
            var rows = await client.WaitForAsync($"p5/{dir}/rows", seconds: 10);
            var parsed = Newtonsoft.Json.Linq.JArray.Parse(rows);
            // The ReadRows query fixes its filter to machine m2, so the m1 row is excluded and
            // exactly one row comes back.
            var row = Assert.Single(parsed);
            Assert.Equal("m2", (string?)row["machine"]);
            Assert.Equal("a, \"quoted\" text", (string?)row["temp"]);
        }
        finally
        {
            RouteHandler.RemoveRoute(name);
        }
    }

    [Fact]
    public async Task FileStorageRoute_AppendsToAJsonFileHoldingOneObject_KeepingIt()
    {
        const string name = "P5FilesOneObject", dir = "p5filesoneobject";
        var path = Path.Combine(_broker.DataPath, "storage", dir, "readings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is seeded with one bare JSON object, not an array, before the route exists;
        // after one append it must parse as an array holding the seeded m0 row first, then m1.
        File.WriteAllText(path, "{\"machine\":\"m0\",\"temp\":1}");
        var added = RouteHandler.AddRoute(Route(name, "JSON", dir));
        try
        {
            Assert.True(added.Success, added.Message + " " + string.Join(" | ", added.Errors));
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.PublishAsync($"p5/{dir}/in", "{\"machine\":\"m1\",\"temp\":2}");

            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until && !File.ReadAllText(path).Contains("m1"))
                await Task.Delay(50);
            var rows = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(path));
            Assert.Equal(new[] { "m0", "m1" }, rows.Select(r => (string?)r["machine"]));
        }
        finally
        {
            RouteHandler.RemoveRoute(name);
        }
    }
}
