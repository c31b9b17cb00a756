using System.Collections.Generic;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// One platform-specific capture command to try for a given video input.
    /// </summary>
    public readonly record struct VideoCaptureAttempt(string Label, IReadOnlyList<string> Arguments)
    {
        /// <summary>Space-joined argument list (pre-input options included).</summary>
        public string Args => VideoInputFfmpeg.FormatArguments(Arguments);
    }
}
