/*
 * Parses a local topic of the form sparkplug/command/{group}/{node}/{rest...} into group, node and
 * the remaining segments. Empty input, a wrong prefix, or any empty segment rejects the whole
 * topic.
 */
using System.Collections.Generic;

namespace TalroTix.Sparkplug
{
    public readonly record struct SparkplugCommandAddress(string Group, string Node, IReadOnlyList<string> Rest)
    {
        public const string Root = "sparkplug/command";

        public static bool TryParse(string localTopic, out SparkplugCommandAddress addr)
        {
            addr = default;
            if (string.IsNullOrEmpty(localTopic)) return false;
            var parts = localTopic.Split('/');
            // Five parts are the minimum, so at least one segment follows node;
            // "sparkplug/command/G/N" has four and fails.
            if (parts.Length < 5) return false;
            if (parts[0] != "sparkplug" || parts[1] != "command") return false;
            if (parts[2].Length == 0 || parts[3].Length == 0) return false;
            var rest = new List<string>(parts.Length - 4);
            for (int i = 4; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) return false;
                rest.Add(parts[i]);
            }
            addr = new SparkplugCommandAddress(parts[2], parts[3], rest);
            return true;
        }
    }
}
