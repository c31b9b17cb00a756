using TalroTix;

namespace TalroTix.Routes.Structural;

/// <summary>Declarative producer config for STRUCTURAL_AUDIO_INPUT.</summary>
public class AudioInputConfig
{
    /// <summary>
    /// Accepted forms follow AudioInputFfmpeg: anullsrc, tone:/sine:, mic:N, audio= on Windows, or
    /// any other ffmpeg input.
    /// </summary>
    public string? Source { get; set; }
    public string? DestinationTopic { get; set; }

    /// <summary>Output sample rate (Hz) for each PCM chunk. Default: 16000.</summary>
    public int SampleRate { get; set; } = 16000;
    /// <summary>Output channel count. Default: 1 (mono).</summary>
    public int Channels { get; set; } = 1;
    /// <summary>PCM chunk duration in ms. Default: 100.</summary>
    public int ChunkMs { get; set; } = 100;
}
