/*
 * Holds one video input's settings: source, destination topic, and extra ffmpeg options.
 */
using System.Collections.Generic;
namespace TalroTix.Routes.Structural;

public class VideoInputConfig
{
    public string Source { get; set; }
    public string DestinationTopic { get; set; }
    public Dictionary<string, string> ExtraFfmpegArgs { get; set; } = new();
}
