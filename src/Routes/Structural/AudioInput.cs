/*
 * Turns an AUDIO_INPUT source string into FFmpeg arguments that capture raw 16-bit PCM to stdout,
 * and sizes the byte chunks read from that stream. BuildCaptureAttempts checks the source against
 * the operating system and returns one attempt built by BuildOne. BuildOne maps silence and tone
 * test sources, numbered microphones and Windows DirectShow names to the matching FFmpeg input
 * format, and passes any other source through unchanged. Log formatting and redaction are
 * delegated to VideoInputFfmpeg.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace TalroTix.Routes.Structural;

/// <summary>
/// Builds FFmpeg arguments for AUDIO_INPUT capture. FFmpeg emits signed
/// little-endian PCM on stdout.
/// </summary>
public static class AudioInputFfmpeg
{
    public const int BytesPerSample = 2;

    public static int ChunkByteCount(int sampleRate, int channels, int chunkMs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkMs);

        // Bytes per chunk are rate times channels times 2 bytes times milliseconds, divided by
        // 1000: 16000 Hz mono at 100 ms gives 3,200,000 / 1000 = 3200. The product is checked and
        // throws on overflow before the division.
        return checked(sampleRate * channels * BytesPerSample * chunkMs) / 1000;
    }

    public static TimeSpan? GetStartupTimeout(string source, VideoCaptureOs os)
    {
        var numericMic = TryParseMicIndex(source, out _);
        var windowsRawAudio = os == VideoCaptureOs.Windows
            && source.StartsWith("audio=", StringComparison.OrdinalIgnoreCase);

        // Numbered microphones and Windows DirectShow sources get a 5-second startup limit; every
        // other source gets none.
        return numericMic || windowsRawAudio ? TimeSpan.FromSeconds(5) : null;
    }

    public static string BuildArgs(
        string source,
        int sampleRate,
        int channels,
        int? durationSeconds,
        VideoCaptureOs os)
        => BuildCaptureAttempts(source, sampleRate, channels, durationSeconds, os)[0].Args;

    public static IReadOnlyList<VideoCaptureAttempt> BuildCaptureAttempts(
        string source,
        int sampleRate,
        int channels,
        int? durationSeconds,
        VideoCaptureOs os)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

        var named = source.StartsWith("mic:", StringComparison.OrdinalIgnoreCase);
        var numericMic = TryParseMicIndex(source, out _);
        // A "mic:" prefix without a valid index is rejected: "mic:abc" and "mic:-1" both fail
        // TryParseMicIndex and throw here.
        if (named && !numericMic)
        {
            throw new ArgumentException(
                "AUDIO_INPUT mic sources must use a non-negative numeric index such as 'mic:0'.",
                nameof(source));
        }
        // Windows cannot use numbered microphones; it needs the exact DirectShow device name.
        if (numericMic && os == VideoCaptureOs.Windows)
        {
            throw new NotSupportedException(
                "Windows AUDIO_INPUT microphones must use an exact DirectShow source name such as "
                + "'audio=<device name>'. List devices with: ffmpeg -list_devices true -f dshow -i dummy");
        }

        return
        [
            new VideoCaptureAttempt("default", BuildOne(source, sampleRate, channels, durationSeconds, os))
        ];
    }

    public static string FormatForLog(string executable, IReadOnlyList<string> arguments)
        => VideoInputFfmpeg.FormatForLog(executable, arguments);

    public static string RedactSensitiveText(string value)
        => VideoInputFfmpeg.RedactSensitiveText(value);

    private static IReadOnlyList<string> BuildOne(
        string source,
        int sampleRate,
        int channels,
        int? durationSeconds,
        VideoCaptureOs os)
    {
        var args = new List<string>
        {
            "-loglevel", "error"
        };

        string input = source;
        // The layout is used only for the silence source; any channel count other than 1 is named
        // stereo.
        var layout = channels == 1 ? "mono" : "stereo";
        if (TryParseLavfiNull(source, out _))
        {
            args.AddRange(["-f", "lavfi"]);
            input = $"anullsrc=channel_layout={layout}:sample_rate={sampleRate}";
        }
        else if (TryParseTone(source, out var frequency))
        {
            args.AddRange(["-f", "lavfi"]);
            input = $"sine=frequency={frequency}:sample_rate={sampleRate}";
        }
        else if (TryParseMicIndex(source, out var index))
        {
            switch (os)
            {
                case VideoCaptureOs.Linux:
                    // Index 0 captures the PulseAudio default device, and other indexes open the
                    // ALSA card directly: "mic:2" becomes "hw:2,0".
                    if (index == 0)
                    {
                        args.AddRange(["-f", "pulse"]);
                        input = "default";
                    }
                    else
                    {
                        args.AddRange(["-f", "alsa"]);
                        input = $"hw:{index},0";
                    }
                    break;
                case VideoCaptureOs.MacOS:
                    args.AddRange(["-f", "avfoundation"]);
                    // The avfoundation input is written as video:audio, so "none" captures no
                    // video and N selects the audio device.
                    input = $"none:{index}";
                    break;
                default:
                    // Windows numbered microphones were already rejected in BuildCaptureAttempts;
                    // any os value that reaches this default throws.
                    throw new UnreachableException();
            }
        }
        else if (os == VideoCaptureOs.Windows
            && source.StartsWith("audio=", StringComparison.OrdinalIgnoreCase))
        {
            // DirectShow sources keep their own "audio=..." string as input, with a larger
            // real-time buffer.
            args.AddRange(["-f", "dshow", "-rtbufsize", "50M"]);
        }

        args.AddRange(["-i", input]);
        if (durationSeconds is { } seconds)
        {
            args.AddRange(["-t", seconds.ToString()]);
        }

        // Output is forced to the requested channel count and rate as signed 16-bit little-endian
        // samples on stdout, and each packet is flushed at once so chunks arrive without buffering
        // delay.
        args.AddRange(
        [
            "-ac", channels.ToString(),
            "-ar", sampleRate.ToString(),
            "-flush_packets", "1",
            "-f", "s16le",
            "pipe:1"
        ]);

        return args;
    }

    private static bool TryParseMicIndex(string source, out int index)
    {
        index = 0;
        // The index must parse after the "mic:" prefix and must not be negative, so "mic:-1"
        // returns false.
        return source.StartsWith("mic:", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(source.AsSpan("mic:".Length), out index)
            && index >= 0;
    }

    private static bool TryParseLavfiNull(
        string source,
        [NotNullWhen(true)] out string? label)
    {
        label = source;
        return source.Equals("anullsrc", StringComparison.OrdinalIgnoreCase)
            || source.Equals("lavfi:anullsrc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseTone(string source, out int frequency)
    {
        frequency = 0;
        foreach (var prefix in new[] { "tone:", "sine:" })
        {
            if (source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The first matching prefix decides the result, and the frequency must be
                // positive: "tone:440" gives 440, while "sine:0" returns false.
                return int.TryParse(source.AsSpan(prefix.Length), out frequency) && frequency > 0;
            }
        }

        return false;
    }
}

/// <summary>Configuration for one AUDIO_INPUT pull endpoint.</summary>
public class AudioInputConfig
{
    /// <summary>
    /// Audio source: "mic:N", "audio=<device name>" on Windows dshow, "anullsrc",
    /// "tone:<hz>", or another FFmpeg input device/source string.
    /// </summary>
    public string? Source { get; set; }
    /// <summary>
    /// With these defaults ChunkByteCount gives 3200 bytes per 100 ms chunk.
    /// </summary>
    public int SampleRate { get; set; } = 16000;
    public int Channels { get; set; } = 1;
    public int ChunkMs { get; set; } = 100;
    public string? DestinationTopic { get; set; }
}
