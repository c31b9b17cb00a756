namespace TalroTix.Routes.Structural;

/// <summary>
/// The operating system whose ffmpeg capture devices (dshow, avfoundation, v4l2/alsa) a capture command uses.
/// </summary>
public enum VideoCaptureOs
{
    Windows,
    MacOS,
    Linux
}
