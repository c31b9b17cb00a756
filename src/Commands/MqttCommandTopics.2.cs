/*
 * Holds the default command and output topic names, derives a response topic from a publish topic,
 * and finds where a request option tail begins inside payload text.
 */
using System;

namespace TalroTix.Commands
{
    /// <summary>MQTT topics for broker command execution.</summary>
    public static class MqttCommandTopics
    {
        public const string Command = "$SYS/Calrorel/Command";
        public const string Output = "$SYS/Calrorel/Command/Output";

        /// <summary>
        /// Response topic for a command published on <paramref name="publishTopic"/>,
        /// e.g. <c>$SYS/Calrorel/Command</c> → <c>$SYS/Calrorel/Command/Output</c>.
        /// </summary>
        public static string OutputForPublishTopic(string publishTopic)
        {
            // Null or blank topics fall back to Output; trailing slashes are trimmed, so "a/b/"
            // yields "a/b/Output".
            if (string.IsNullOrWhiteSpace(publishTopic))
                return Output;

            return publishTopic.TrimEnd('/') + "/Output";
        }

        /// <summary>
        /// Spaces on both sides mean an option counts only when preceded by a space and followed by
        /// a value separator.
        /// </summary>
        internal static readonly string[] OptionTailMarkers =
        {
            " -requestId ", " -requestUser ", " -requestClientId ",
            " --request-id ", " --request-user ", " --request-client-id "
        };

        /// <summary>
        /// Returns the smallest index of any marker, matched ignoring case, which is the position
        /// of its leading space, or -1 when none occurs.
        /// </summary>
        internal static int FindOptionTailIndex(string tail)
        {
            if (string.IsNullOrEmpty(tail))
                return -1;

            var best = -1;
            foreach (var marker in OptionTailMarkers)
            {
                var index = tail.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index >= 0 && (best < 0 || index < best))
                    best = index;
            }

            return best;
        }
    }
}
