/*
 * Turns an audio source string into ffmpeg arguments that write raw 16-bit little-endian PCM to
 * stdout, and sizes the chunks read from that stream. BuildCaptureAttempts first validates the
 * source and the target OS. BuildOne then picks an input format from the source's shape: silent or
 * tone test sources, a numbered microphone, a Windows DirectShow device, or a plain input.
 * BuildArgs and GetStartupTimeout build on the same source parsers. The log helpers pass straight
 * through to VideoInputFfmpeg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace TalroTix.Routes.Structural;

/// <summary>Shared ffmpeg input-building and audio chunk sizing for AUDIO_INPUT and ADV_TTS transcription.</summary>
public static class AudioInputFfmpeg
{
    /// <summary>Output PCM sample format contract for both AUDIO_INPUT topics and ADV_TTS transcription.</summary>
    public const int BytesPerSample = 2;

    /// <summary>Bytes in one PCM chunk for the shared ffmpeg output contract.</summary>
    public static int ChunkByteCount(int sampleRate, int channels, int chunkMs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkMs);
        // Computes bytes per second, then scales by milliseconds. For example, 16000 Hz × 1
        // channel × 2 bytes × 100 ms = 3,200,000, divided by 1000 gives 3200 bytes. The checked
        // block throws on overflow before the division happens.
        return checked(sampleRate * channels * BytesPerSample * chunkMs) / 1000;
    }

    /// <summary>
    /// Live devices get a 5-second startup timeout: a mic index on any OS, or an "audio=" source on
    /// Windows. Every other source returns null.
    /// </summary>
    public static TimeSpan? GetStartupTimeout(string source, VideoCaptureOs os)
        => TryParseMicIndex(source, out _) || (os == VideoCaptureOs.Windows && source.StartsWith("audio=", StringComparison.OrdinalIgnoreCase))
            ? TimeSpan.FromSeconds(5)
            : null;

    /// <summary>Builds the ffmpeg argv (excluding the executable) that decodes `source` into 16-bit PCM on stdout.</summary>
    public static string BuildArgs(string source, int sampleRate, int channels, int? durationSeconds, VideoCaptureOs os)
        => BuildCaptureAttempts(source, sampleRate, channels, durationSeconds, os)[0].Args;

    public static IReadOnlyList<VideoCaptureAttempt> BuildCaptureAttempts(string source, int sampleRate, int channels, int? durationSeconds, VideoCaptureOs os)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

        // A source with the "mic:" prefix but a bad suffix, such as "mic:abc" or "mic:-1", is
        // rejected here rather than being passed to ffmpeg as a literal input.
        bool hasMicPrefix = source.StartsWith("mic:", StringComparison.OrdinalIgnoreCase);
        bool hasMicIndex = TryParseMicIndex(source, out var micIndex);
        if (hasMicPrefix && !hasMicIndex)
            throw new ArgumentException("AUDIO_INPUT mic sources must use a non-negative numeric index such as 'mic:0'.", nameof(source));

        if (hasMicIndex && os == VideoCaptureOs.Windows)
            throw new NotSupportedException("Windows AUDIO_INPUT microphones must use an exact DirectShow source name such as 'audio=<device name>'. List devices with: ffmpeg -list_devices true -f dshow -i dummy");

        // Exactly one attempt is produced, labelled "default", so BuildArgs can always take
        // element 0.
        return [new VideoCaptureAttempt("default", BuildOne(source, sampleRate, channels, durationSeconds, os))];
    }

    public static string FormatForLog(string executable, IReadOnlyList<string> arguments)
        => VideoInputFfmpeg.FormatForLog(executable, arguments);
    public static string RedactSensitiveText(string value) => VideoInputFfmpeg.RedactSensitiveText(value);

    private static IReadOnlyList<string> BuildOne(string source, int sampleRate, int channels, int? durationSeconds, VideoCaptureOs os)
    {
        var args = new List<string> { "-loglevel", "error" };

        var input = source;
        // Any channel count other than 1 is labelled "stereo". This label only affects the lavfi
        // silence source; the real output channel count comes from -ac below.
        var layout = channels == 1 ? "mono" : "stereo";

        // The checks run in order: silence, tone, mic index, then Windows DirectShow. Any other
        // source, such as a file path or URL, is passed to -i unchanged with no -f, so ffmpeg
        // detects its format.
        if (TryParseLavfiNull(source, out _))
        {
            args.AddRange(["-f", "lavfi"]);
            input = $"anullsrc=channel_layout={layout}:sample_rate={sampleRate}";
        }
        else if (TryParseTone(source, out var freq))
        {
            args.AddRange(["-f", "lavfi"]);
            input = $"sine=frequency={freq}:sample_rate={sampleRate}";
        }
        else if (TryParseMicIndex(source, out var micIndex))
        {
            switch (os)
            {
                case VideoCaptureOs.Linux:
                    // On Linux, mic:0 maps to the PulseAudio default source; any other index N
                    // maps to ALSA card N, device 0.
                    if (micIndex == 0)
                    {
                        args.AddRange(["-f", "pulse"]);
                        input = "default";
                    }
                    else
                    {
                        args.AddRange(["-f", "alsa"]);
                        input = $"hw:{micIndex},0";
                    }
                    break;
                case VideoCaptureOs.MacOS:
                    args.AddRange(["-f", "avfoundation"]);
                    input = $"none:{micIndex}";
                    break;
                default:
                    // Windows mic indexes are rejected in BuildCaptureAttempts before this method
                    // is reached.
                    throw new UnreachableException();
            }
        }
        else if (os == VideoCaptureOs.Windows && source.StartsWith("audio=", StringComparison.OrdinalIgnoreCase))
        {
            // The "audio=<name>" source is already in DirectShow's input form, so input stays as
            // the source string.
            args.AddRange(["-f", "dshow", "-rtbufsize", "50M"]);
        }

        args.AddRange(["-i", input]);

        // With a duration, ffmpeg stops after that many seconds; with null, it runs until the
        // process is stopped.
        if (durationSeconds is not null)
            args.AddRange(["-t", $"{durationSeconds}"]);

        // s16le matches BytesPerSample of 2. Setting -flush_packets 1 makes each packet reach the
        // pipe promptly instead of being buffered.
        args.AddRange(["-ac", channels.ToString(), "-ar", sampleRate.ToString(), "-flush_packets", "1", "-f", "s16le", "pipe:1"]);
        return args;
    }

    private static bool TryParseMicIndex(string source, out int index)
    {
        index = 0;
        if (!source.StartsWith("mic:", StringComparison.OrdinalIgnoreCase))
            return false;
        return int.TryParse(source.AsSpan("mic:".Length), out index) && index >= 0;
    }

    private static bool TryParseLavfiNull(string source, [NotNullWhen(true)] out string? label)
    {
        // The label is always the source itself. Only an exact "anullsrc" or "lavfi:anullsrc"
        // matches, ignoring case.
        label = source;
        return source.Equals("anullsrc", StringComparison.OrdinalIgnoreCase)
            || source.Equals("lavfi:anullsrc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseTone(string source, out int frequency)
    {
        frequency = 0;
        // The first matching prefix decides the result. "tone:440" yields 440, while "tone:0" and
        // "sine:x" return false.
        foreach (var prefix in new[] { "tone:", "sine:" })
        {
            if (source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return int.TryParse(source.AsSpan(prefix.Length), out frequency) && frequency > 0;
        }
        return false;
    }
}
