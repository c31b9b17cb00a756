namespace TalroTix.Routes.Structural;

/// <summary>
/// VIDEO_INPUT: publishes each JPEG frame of ffmpeg's motion-JPEG output as one binary message.
/// </summary>
public class VideoInputRoute : FfmpegInputRoute
{
    private readonly VideoInputConfig _config;

    /// <summary>The first config is the one captured.</summary>
    public VideoInputRoute(List<VideoInputConfig> configs, string name) : base(name)
    {
        _config = configs?.FirstOrDefault() ?? throw new ArgumentException("VIDEO_INPUT needs a VIDEO_INPUT_CONFIG.", nameof(configs));
    }

    protected override string Kind => "VIDEO_INPUT";
    protected override string Source => _config.Source;
    protected override string DestinationTopic => _config.DestinationTopic;
    protected override TimeSpan? StartupTimeout => VideoInputFfmpeg.GetStartupTimeout(_config.Source, VideoInputFfmpeg.CurrentOs);

    protected override IReadOnlyList<VideoCaptureAttempt> BuildAttempts(int? durationSeconds) =>
        VideoInputFfmpeg.BuildCaptureAttempts(_config.Source, _config.ExtraFfmpegArgs, durationSeconds, null, VideoInputFfmpeg.CurrentOs);

    /// <summary>
    /// Cuts the stream at the JPEG start (FF D8) and end (FF D9) markers. Inside a JPEG's coded data
    /// an FF byte is always followed by 00 or a restart marker, so FF D9 only ends a frame.
    /// </summary>
    protected override async Task PumpAsync(Stream output, Action<byte[]> publish, CancellationToken cancellationToken)
    {
        var frame = new MemoryStream();
        var buffer = new byte[64 * 1024];
        bool inFrame = false;
        byte previous = 0;
        int read;
        while ((read = await output.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                var b = buffer[i];
                if (!inFrame)
                {
                    if (previous == 0xFF && b == 0xD8)
                    {
                        inFrame = true;
                        frame.SetLength(0);
                        frame.WriteByte(0xFF);
                        frame.WriteByte(0xD8);
                    }
                }
                else
                {
                    frame.WriteByte(b);
                    if (previous == 0xFF && b == 0xD9)
                    {
                        publish(frame.ToArray());
                        inFrame = false;
                        b = 0;
                    }
                }
                previous = b;
            }
        }
    }
}
