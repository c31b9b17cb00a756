/*
 * Integration test for a VIDEO_OUTPUT route on the shared broker. It raises the license tier, adds
 * the route and fires its START event through RouteHandler.Trigger. It then keeps publishing
 * frames on the source topic, polls the HTTP port until the stream answers, and reads the body
 * until a frame appears. The route is removed and the license reset in finally, so other tests in
 * the collection see the default tier.
 */
using System.Text;
using TalroTix.Licensing;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Routes;

/// <summary>A VIDEO_OUTPUT route (advanced type): its START event serves the frames of its topic as an MJPEG stream over HTTP.</summary>
[Collection("broker")]
public class VideoOutputRouteTests
{
    private readonly InProcessBroker _broker;
    public VideoOutputRouteTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task StartEventServesFramesFromTheConfiguredTopic()
    {
        // The free port doubles as OUTPUT_PATH for HTTP output, and the stream is fetched at that
        // same port.
        var port = BrokerProcess.FreePort();
        var route = $@"DEFINE ROUTE VoutT WITH TYPE VIDEO_OUTPUT
    ADD VIDEO_OUTPUT_CONFIG
        WITH SOURCE_TOPIC ""vout_t/frames""
        WITH OUTPUT_PROTOCOL ""HTTP""
        WITH OUTPUT_PATH ""{port}""
    ADD EVENT go
        WITH QUERY ""START""";
        // Raising the tier comes before AddRoute, since the summary marks this route type as
        // advanced.
        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        try
        {
            var added = RouteHandler.AddRoute(route);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            // LOT's TriggerRoute "VoutT" "go" calls this.
            RouteHandler.Trigger("VoutT", "go", "");

            // The stream's headers go out with its first frame: frames keep coming while the test connects.
            using var frames = new CancellationTokenSource();
            // The loop publishes every 200 ms until frames is cancelled, which happens once a
            // frame has been read back.
            _ = Task.Run(async () => { while (!frames.IsCancellationRequested) { await client.PublishAsync("vout_t/frames", "FRAME-1"); await Task.Delay(200); } });
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            HttpResponseMessage? response = null;
            // The listener may not be up right after Trigger, so a refused connection
            // (HttpRequestException) is swallowed and retried every 100 ms for up to 10 s. If it
            // never answers, response stays null and NotNull fails. ResponseHeadersRead returns
            // once headers arrive instead of waiting for a body that does not end.
            for (var until = DateTime.UtcNow.AddSeconds(10); response == null && DateTime.UtcNow < until; await Task.Delay(100))
                try { response = await http.GetAsync($"http://127.0.0.1:{port}/", HttpCompletionOption.ResponseHeadersRead); } catch (HttpRequestException) { }
            Assert.NotNull(response);
            Assert.Equal("multipart/x-mixed-replace", response!.Content.Headers.ContentType!.MediaType);

            using var stream = await response.Content.ReadAsStreamAsync();
            var buffer = new byte[256];
            var read = 0;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The bytes read so far are decoded again on each pass; the 10-second token bounds the
            // wait if "FRAME-1" never arrives.
            while (!Encoding.ASCII.GetString(buffer, 0, read).Contains("FRAME-1"))
                read += await stream.ReadAsync(buffer.AsMemory(read), cts.Token);
            frames.Cancel();
            // Each multipart part carries its own image/jpeg header, even though the published
            // payload is plain text.
            Assert.Contains("Content-Type: image/jpeg", Encoding.ASCII.GetString(buffer, 0, read));
        }
        finally
        {
            RouteHandler.RemoveRoute("VoutT");
            LicenseManager.ResetForTests();
        }
    }
}
