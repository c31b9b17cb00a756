/*
 * Turns a configured video source into ffmpeg argument lists that stream MJPEG frames to standard
 * output, plus helpers that format those commands for logs. BuildCaptureAttempts sorts the source
 * into one of two paths. Files, HTTP(S) and RTSP sources get a single attempt. Webcam indexes (on
 * macOS and Linux) and Windows "video=" names get an ordered list of fallback attempts built from
 * per-OS input profiles. BuildOne assembles each list as input options, then -i, then output
 * options, then the fixed MJPEG pipe target. BuildArgs keeps only the first attempt, and
 * FormatForLog quotes arguments and masks URL user-info.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.Routes.Structural;

public static class VideoInputFfmpeg
{
    /// <summary>
    /// Any platform that is neither Windows nor macOS is treated as Linux.
    /// </summary>
    public static VideoCaptureOs CurrentOs =>
        OperatingSystem.IsWindows() ? VideoCaptureOs.Windows :
        OperatingSystem.IsMacOS() ? VideoCaptureOs.MacOS :
        VideoCaptureOs.Linux;

    /// <summary>
    /// Only the first attempt's arguments are returned, so the fallback profiles for camera sources
    /// are dropped here, but validation exceptions still surface.
    /// </summary>
    public static string BuildArgs(string source, IReadOnlyDictionary<string, string> extraFfmpegArgs, int? durationSeconds, int? frameCount, VideoCaptureOs os) =>
        BuildCaptureAttempts(source, extraFfmpegArgs, durationSeconds, frameCount, os)[0].Args;

    /// <summary>
    /// A parsable webcam index qualifies on any OS, as does a Windows source starting with
    /// "video=". Either case gets a five-second startup timeout; every other source yields null.
    /// </summary>
    public static TimeSpan? GetStartupTimeout(string source, VideoCaptureOs os) =>
        (TryParseWebcamIndex(source, out _) || (os == VideoCaptureOs.Windows && source.StartsWith("video=", StringComparison.OrdinalIgnoreCase)))
            ? TimeSpan.FromSeconds(5)
            : null;

    public static IReadOnlyList<VideoCaptureAttempt> BuildCaptureAttempts(string source, IReadOnlyDictionary<string, string> extraFfmpegArgs, int? durationSeconds, int? frameCount, VideoCaptureOs os)
    {
        // A null dictionary is treated as empty from here on.
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        extraFfmpegArgs ??= new Dictionary<string, string>();

        var hasWebcamPrefix = source.StartsWith("webcam:", StringComparison.OrdinalIgnoreCase);
        var hasIndex = TryParseWebcamIndex(source, out _);
        // For example, "webcam:abc" or "webcam:-1" has the prefix but fails parsing. It throws
        // here instead of reaching ffmpeg as a literal input path.
        if (hasWebcamPrefix && !hasIndex)
            throw new ArgumentException("VIDEO_INPUT webcam sources must use a non-negative numeric index such as 'webcam:0'.", nameof(source));
        // Rejecting indexes on Windows is what keeps BuildOne's webcam switch from reaching its
        // default arm.
        if (hasIndex && os == VideoCaptureOs.Windows)
            throw new NotSupportedException(
                "Windows VIDEO_INPUT cameras must use an exact DirectShow source name such as 'video=<device name>'. " +
                "List devices with: ffmpeg -list_devices true -f dshow -i dummy");

        var windowsDirectShow = os == VideoCaptureOs.Windows && source.StartsWith("video=", StringComparison.OrdinalIgnoreCase);
        // Non-camera sources get one attempt labelled "default", with video size allowed and no
        // profile arguments.
        if (!hasIndex && !windowsDirectShow)
            return [new VideoCaptureAttempt("default", BuildOne(source, extraFfmpegArgs, durationSeconds, frameCount, os, true, []))];

        // Resulting attempt counts: macOS has 8 profiles plus 2 retries, giving 10. Linux has 3
        // plus 2, giving 5. Windows has 2 plus 2, giving 4.
        var profiles = DeviceInputProfiles(os);
        var attempts = new List<VideoCaptureAttempt>();
        foreach (var (label, profile) in profiles)
            attempts.Add(new VideoCaptureAttempt(label, BuildOne(source, extraFfmpegArgs, durationSeconds, frameCount, os, true, profile)));

        // Some drivers reject explicit resolution even when the input format itself is valid.
        // Try the best profiles once more without -video_size before giving up.
        for (var i = 0; i < Math.Min(2, profiles.Length); i++)
            attempts.Add(new VideoCaptureAttempt(
                profiles[i].Label + " no-video-size",
                BuildOne(source, extraFfmpegArgs, durationSeconds, frameCount, os, false, profiles[i].Profile)));

        return attempts;
    }

    private static (string Label, string[] Profile)[] DeviceInputProfiles(VideoCaptureOs os) => os switch
    {
        // AVFoundation profiles, tried in order: common pixel formats at 30 fps,
        // then plain 30 fps, then lower frame rates.
        VideoCaptureOs.MacOS =>
        [
            ("avfoundation uyvy422@30", ["-pixel_format", "uyvy422", "-framerate", "30"]),
            ("avfoundation nv12@30", ["-pixel_format", "nv12", "-framerate", "30"]),
            ("avfoundation yuyv422@30", ["-pixel_format", "yuyv422", "-framerate", "30"]),
            ("avfoundation 0rgb@30", ["-pixel_format", "0rgb", "-framerate", "30"]),
            ("avfoundation bgr0@30", ["-pixel_format", "bgr0", "-framerate", "30"]),
            ("avfoundation 30fps", ["-framerate", "30"]),
            ("avfoundation uyvy422@15", ["-pixel_format", "uyvy422", "-framerate", "15"]),
            ("avfoundation yuyv422@15", ["-pixel_format", "yuyv422", "-framerate", "15"])
        ],
        VideoCaptureOs.Linux =>
        [
            ("v4l2", []),
            ("v4l2 mjpeg", ["-input_format", "mjpeg"]),
            ("v4l2 yuyv422", ["-input_format", "yuyv422"])
        ],
        _ =>
        [
            // Standard first, then ask the camera for MJPEG.
            ("dshow", []),
            ("dshow mjpeg", ["-vcodec", "mjpeg"])
        ]
    };

    /// <summary>
    /// includeVideoSize matters only for a -video_size extra on camera devices. extraInputArguments
    /// (a profile) goes after the OS-specific input options and before the configured extras.
    /// </summary>
    private static IReadOnlyList<string> BuildOne(string source, IReadOnlyDictionary<string, string> extraFfmpegArgs, int? durationSeconds, int? frameCount, VideoCaptureOs os, bool includeVideoSize, IReadOnlyList<string> extraInputArguments)
    {
        var inputParts = new List<string>();
        // Input options go before -i, output options before the pipe:1 target.
        var outputParts = new List<string> { "-loglevel", "error" };

        var normalizedSource = source;
        var isWebcam = TryParseWebcamIndex(source, out var webcamIndex);
        var isWindowsDirectShow = os == VideoCaptureOs.Windows && source.StartsWith("video=", StringComparison.OrdinalIgnoreCase);
        var isCameraDevice = isWebcam || isWindowsDirectShow;

        if (isWebcam)
        {
            switch (os)
            {
                case VideoCaptureOs.MacOS:
                    inputParts.AddRange(["-f", "avfoundation"]);
                    // AVFoundation takes a "video:audio" device pair, so "none" disables audio;
                    // webcam:1 becomes "1:none".
                    normalizedSource = $"{webcamIndex}:none";
                    break;
                case VideoCaptureOs.Linux:
                    inputParts.AddRange(["-f", "v4l2"]);
                    // For example, webcam:2 becomes /dev/video2.
                    normalizedSource = $"/dev/video{webcamIndex}";
                    break;
                default:
                    // Only Windows reaches this arm, and BuildCaptureAttempts rejects Windows
                    // webcam indexes before calling here.
                    throw new UnreachableException();
            }
        }
        else if (isWindowsDirectShow)
        {
            // Windows webcams use DirectShow and need greater tolerance during initialization.
            inputParts.AddRange(["-f", "dshow", "-rtbufsize", "50M"]);
        }
        // HTTP(S) web-camera endpoints commonly stall while establishing the first
        // connection, so use a microsecond timeout.
        else if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                 source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // 10000000 microseconds is ten seconds.
            inputParts.AddRange(["-timeout", "10000000", "-user_agent", "CalrorelVideoInput/1.0"]);
        }
        else if (source.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
        {
            // Forces RTSP to run over TCP rather than UDP.
            inputParts.AddRange(["-rtsp_transport", "tcp", "-timeout", "10000000"]);
        }

        inputParts.AddRange(extraInputArguments);
        foreach (var arg in extraFfmpegArgs)
        {
            // A configured -framerate becomes the output option -r, so it sets the output frame
            // rate. The device input rate comes from the profile instead.
            if (arg.Key == "-framerate")
                outputParts.AddRange(["-r", arg.Value]);
            else if (arg.Key == "-video_size")
            {
                // For cameras, -video_size is an input option requesting a device resolution, and
                // it is omitted entirely in "no-video-size" retries. For other sources it becomes
                // output scaling. For example, {"-video_size":"1280x720"} yields "-video_size
                // 1280x720" before -i on a webcam but "-s 1280x720" after -i on RTSP.
                if (isCameraDevice)
                {
                    if (includeVideoSize) inputParts.AddRange([arg.Key, arg.Value]);
                }
                else outputParts.AddRange(["-s", arg.Value]);
            }
            else
                outputParts.AddRange([arg.Key, arg.Value]);
        }

        // If both limits are set, ffmpeg stops at whichever is reached first.
        if (durationSeconds.HasValue)
            outputParts.AddRange(["-t", durationSeconds.Value.ToString()]);
        if (frameCount.HasValue)
            outputParts.AddRange(["-frames:v", frameCount.Value.ToString()]);

        // Example for webcam:0 on Linux with profile "v4l2 mjpeg" and no extras: -f v4l2
        // -input_format mjpeg -i /dev/video0 -loglevel error -flush_packets 1 -f mjpeg pipe:1.
        var args = new List<string>();
        args.AddRange(inputParts);
        args.AddRange(["-i", normalizedSource]);
        args.AddRange(outputParts);
        // -flush_packets 1 writes each packet out immediately instead of buffering.
        args.AddRange(["-flush_packets", "1", "-f", "mjpeg", "pipe:1"]);

        return args;
    }
    /// <summary>
    /// Only the arguments are redacted; the executable is quoted but left unredacted.
    /// </summary>
    public static string FormatForLog(string executable, IReadOnlyList<string> arguments) =>
        QuoteForDisplay(executable) + " " + FormatArguments(arguments, true);

    private static readonly Regex CredentialedUrl = new(
        @"(?<scheme>[a-z][a-z0-9+.-]*://)[^@\s/]+@",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string RedactSensitiveText(string value) => CredentialedUrl.Replace(value, "${scheme}***@");

    internal static string FormatArguments(IReadOnlyList<string> arguments, bool redactCredentials = false)
    {
        var builder = new StringBuilder();
        foreach (var argument in arguments)
        {
            if (builder.Length > 0) builder.Append(' ');
            // Redaction runs before quoting, so quote escaping applies to the masked text.
            var displayValue = redactCredentials ? RedactSensitiveText(argument) : argument;
            builder.Append(QuoteForDisplay(displayValue));
        }
        return builder.ToString();
    }

    private static string QuoteForDisplay(string value)
    {
        // Values with no whitespace or double quote are printed bare. Otherwise the value is
        // wrapped in quotes, with backslashes doubled and quotes escaped, so a b\c prints as "a
        // b\\c".
        if (!value.Any(char.IsWhiteSpace) && !value.Contains('"'))
            return value;

        return "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    private static bool TryParseWebcamIndex(string source, out int index)
    {
        const string prefix = "webcam:";
        index = default;
        // The prefix match ignores case, so "WEBCAM:0" is accepted.
        if (!source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        // int.TryParse with default styles allows surrounding whitespace and a sign, so "webcam:
        // +3" parses as 3. Overflowing values fail parsing, and negative ones fail the range
        // check.
        return int.TryParse(source.AsSpan(prefix.Length), out index) && index >= 0;
    }
}
