namespace TalroTix.Routes.Structural;

/// <summary>
/// VIDEO_OUTPUT_CONFIG of a VIDEO_OUTPUT connector: the topic whose frames are served, and how
/// (OUTPUT_PROTOCOL "http" serves them on the port given as OUTPUT_PATH).
/// </summary>
public class VideoOutputConfig
{
    public string SourceTopic { get; set; }
    public string OutputProtocol { get; set; }
    public string OutputPath { get; set; }
}
