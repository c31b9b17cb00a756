namespace TalroTix.Routes.Structural;

/// <summary>
/// Finds the ffmpeg executable that VIDEO_INPUT and AUDIO_INPUT capture with: the FFMPEG_PATH
/// environment variable when it names a file, else "ffmpeg" next to the broker, else on the PATH.
/// </summary>
public static class FFmpegManager
{
    private static string ExecutableName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    public static bool TryResolveFFmpeg(out string ffmpegPath)
    {
        var configured = Environment.GetEnvironmentVariable("FFMPEG_PATH");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            ffmpegPath = configured;
            return true;
        }

        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, ExecutableName) };
        var searchPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in searchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(dir.Trim().Trim('"'), ExecutableName));

        ffmpegPath = candidates.FirstOrDefault(File.Exists) ?? "";
        return ffmpegPath.Length > 0;
    }

    /// <summary>How to install FFmpeg on this operating system.</summary>
    public static string GetInstallationInstructions()
    {
        var install = OperatingSystem.IsWindows()
            ? "install it with 'winget install ffmpeg' (or download it from https://ffmpeg.org/download.html)"
            : OperatingSystem.IsMacOS()
                ? "install it with 'brew install ffmpeg'"
                : "install it with your package manager, e.g. 'sudo apt-get install ffmpeg'";
        return $"FFmpeg is required for video and audio input: {install}, or set FFMPEG_PATH to the ffmpeg executable.";
    }
}
