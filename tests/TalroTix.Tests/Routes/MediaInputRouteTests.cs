/*
 * Runs VIDEO_INPUT and AUDIO_INPUT routes under a Growth tier and inspects the first payload each
 * one publishes. The video test first renders a short test-pattern clip with ffmpeg into the
 * broker's data folder. The audio test needs no file, because its source is a generated tone.
 */
using System.Buffers;
using System.Diagnostics;
using TalroTix.Licensing;
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Routes;

/// <summary>VIDEO_INPUT and AUDIO_INPUT routes (advanced types) run Debian's ffmpeg; skipped when ffmpeg is not installed.</summary>
[Collection("broker")]
public class MediaInputRouteTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public MediaInputRouteTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    /// <summary>
    /// Only these two fixed paths are checked. When neither exists, the tests log a note and
    /// return, so they pass without running.
    /// </summary>
    private static bool FfmpegMissing() => !new[] { "/usr/bin/ffmpeg", "/usr/local/bin/ffmpeg" }.Any(File.Exists);

    /// <summary>
    /// Subscribes before adding the route so the first publication is not missed, then takes the
    /// earliest received message on the topic. The route is removed and the license reset even when
    /// an assertion fails.
    /// </summary>
    private async Task<byte[]> FirstPayloadAsync(string name, string definition, string topic)
    {
        LicenseManager.ApplyTierForTests(LicenseType.Growth);
        await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await client.SubscribeAsync(topic);
        try
        {
            var added = RouteHandler.AddRoute(definition);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            await client.WaitForAsync(topic, seconds: 20);
            return client.Received.First(m => m.Topic == topic).Payload.ToArray();
        }
        finally
        {
            RouteHandler.RemoveRoute(name);
            LicenseManager.ResetForTests();
        }
    }

    [Fact]
    public async Task VideoInputPublishesJpegFramesOfItsSource()
    {
        if (FfmpegMissing()) { _out.WriteLine("skipped: ffmpeg is not installed"); return; }
        var clip = Path.Combine(_broker.DataPath, "clip.mp4");
        // Renders five seconds of a 160x120 test pattern at 5 frames per second, overwriting any
        // earlier clip.
        using (var make = Process.Start("ffmpeg", $"-y -loglevel error -f lavfi -i testsrc=duration=5:size=160x120:rate=5 \"{clip}\""))
            await make!.WaitForExitAsync();

        var frame = await FirstPayloadAsync("VidT", $@"DEFINE ROUTE VidT WITH TYPE VIDEO_INPUT
    ADD VIDEO_INPUT_CONFIG
        WITH SOURCE ""{clip}""
        WITH DESTINATION_TOPIC ""vid_t/frames""", "vid_t/frames");

        // A JPEG starts with the FF D8 marker and ends with FF D9, so the payload holds one
        // complete image.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame[..2]);
        Assert.Equal(new byte[] { 0xFF, 0xD9 }, frame[^2..]);
    }

    [Fact]
    public async Task AudioInputPublishesPcmChunksOfItsTone()
    {
        if (FfmpegMissing()) { _out.WriteLine("skipped: ffmpeg is not installed"); return; }

        // The expected size works out as 16000 samples per second × 0.1 s = 1600 samples, times 2
        // bytes per sample = 3200 bytes.
        var chunk = await FirstPayloadAsync("AudT", @"DEFINE ROUTE AudT WITH TYPE AUDIO_INPUT
    ADD AUDIO_INPUT_CONFIG
        WITH SOURCE ""tone:440""
        WITH DESTINATION_TOPIC ""aud_t/pcm""", "aud_t/pcm");

        // 100 ms of 16 kHz mono 16-bit PCM (the defaults).
        Assert.Equal(3200, chunk.Length);
    }
}
