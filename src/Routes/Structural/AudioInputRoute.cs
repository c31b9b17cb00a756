namespace TalroTix.Routes.Structural;

/// <summary>
/// AUDIO_INPUT: publishes ffmpeg's raw 16-bit PCM output in chunks of CHUNK_MS milliseconds, one
/// binary message each; a shorter last chunk is published when the capture ends.
/// </summary>
public class AudioInputRoute : FfmpegInputRoute
{
    private readonly AudioInputConfig _config;

    /// <summary>The first config is the one captured.</summary>
    public AudioInputRoute(List<AudioInputConfig> configs, string name) : base(name)
    {
        _config = configs?.FirstOrDefault() ?? throw new ArgumentException("AUDIO_INPUT needs an AUDIO_INPUT_CONFIG.", nameof(configs));
    }

    protected override string Kind => "AUDIO_INPUT";
    protected override string Source => _config.Source;
    protected override string DestinationTopic => _config.DestinationTopic;
    protected override TimeSpan? StartupTimeout => AudioInputFfmpeg.GetStartupTimeout(_config.Source, VideoInputFfmpeg.CurrentOs);

    protected override IReadOnlyList<VideoCaptureAttempt> BuildAttempts(int? durationSeconds) =>
        AudioInputFfmpeg.BuildCaptureAttempts(_config.Source, _config.SampleRate, _config.Channels, durationSeconds, VideoInputFfmpeg.CurrentOs);

    protected override async Task PumpAsync(Stream output, Action<byte[]> publish, CancellationToken cancellationToken)
    {
        var chunk = new byte[AudioInputFfmpeg.ChunkByteCount(_config.SampleRate, _config.Channels, _config.ChunkMs)];
        int filled = 0;
        int read;
        while ((read = await output.ReadAsync(chunk.AsMemory(filled), cancellationToken).ConfigureAwait(false)) > 0)
        {
            filled += read;
            if (filled == chunk.Length)
            {
                publish(chunk.ToArray());
                filled = 0;
            }
        }
        if (filled > 0)
            publish(chunk.AsSpan(0, filled).ToArray());
    }
}
