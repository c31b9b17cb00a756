namespace TalroTix.Commands;

/// <summary>
/// Well-known MQTT topic constants for the Calrorel command bus.
/// </summary>
public static class MqttCommandTopics
{
    /// <summary>
    /// The MQTT topic the broker subscribes to for incoming commands.
    /// </summary>
    public const string Command = "$SYS/Calrorel/Command";

    /// <summary>
    /// The shared topic where the broker publishes command output.
    /// </summary>
    public const string Output = "$SYS/Calrorel/Command/Output";

    /// <summary>
    /// Per-session output topic: <see cref="Output"/> followed by the client id as one more
    /// path segment. Returns null for an unsafe segment (empty, or containing a topic
    /// separator, wildcard or NUL).
    /// </summary>
    public static string? SessionOutput(string? clientId)
    {
        // An id such as "a/b" or "x#" would form a different topic or a wildcard filter, so it
        // gets null rather than a topic.
        if (string.IsNullOrEmpty(clientId) ||
            clientId.IndexOfAny(MqttTopicSeparators) >= 0)
            return null;

        return Output + "/" + clientId;
    }

    /// <summary>
    /// Declared after SessionOutput but still initialised before any static method runs.
    /// </summary>
    private static readonly char[] MqttTopicSeparators = ['/', '+', '#', '\0'];

    /// <summary>
    /// Output topic paired with an explicit command topic. If <paramref name="publishTopic"/>
    /// is <c>$SYS/Calrorel/Command/Output/foo/Command</c>, the paired output is
    /// <c>$SYS/Calrorel/Command/Output/foo/Command/Output</c>. A blank topic gives
    /// <see cref="Output"/>.
    /// </summary>
    public static string OutputForPublishTopic(string publishTopic)
    {
        if (string.IsNullOrWhiteSpace(publishTopic))
            return Output;

        // Trailing slashes are trimmed so "a/Command/" gives "a/Command/Output" rather than an
        // empty topic level.
        return publishTopic.TrimEnd('/') + "/Output";
    }

    /// <summary>
    /// Earliest position of a request id / user / client-id marker (case-insensitive), or -1.
    /// Each marker requires a space before and after the flag, which leaves non-command
    /// text alone.
    /// </summary>
    internal static int FindOptionTailIndex(string tail)
    {
        if (string.IsNullOrEmpty(tail))
            return -1;

        int earliest = -1;
        foreach (string marker in OptionTailMarkers)
        {
            // Each marker needs spaces on both sides, so a flag at the very start of the tail or
            // at its very end is not found.
            int index = tail.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0 && (earliest < 0 || index < earliest))
                earliest = index;
        }

        return earliest;
    }

    /// <summary>
    /// Adding a new request option here also makes ExpandSplitPayloadTail and StripBodyOptionTail
    /// split at it.
    /// </summary>
    internal static readonly string[] OptionTailMarkers =
    {
        " -requestId ", " -requestUser ", " -requestClientId ",
        " --request-id ", " --request-user ", " --request-client-id "
    };
}
