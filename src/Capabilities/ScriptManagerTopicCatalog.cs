using System.Globalization;
using TalroTix.LOT;

namespace TalroTix.Capabilities;

/// <summary>
/// The broker's live topic catalogue as the script engine holds it: the kept topic values
/// (source "keep") and the topics observed in message traffic (source "observed"). A topic
/// known both ways is listed once, with the kept value.
/// </summary>
public sealed class ScriptManagerTopicCatalog : ITopicCatalog
{
    public IReadOnlyList<TopicSnapshot> List(string? filter)
    {
        var observed = ScriptManager.GetObservedTopicSnapshot();
        var result = new Dictionary<string, TopicSnapshot>(StringComparer.Ordinal);

        foreach (var (topic, payload) in ScriptManager.GetTopicSnapshot())
        {
            if (!Matches(topic, filter)) continue;
            result[topic] = new TopicSnapshot
            {
                Topic = topic,
                Payload = payload,
                Source = "keep",
                LastSeenUtc = observed.TryGetValue(topic, out var seen) ? Format(seen.LastSeenUtc) : null,
            };
        }

        foreach (var (topic, entry) in observed)
        {
            if (result.ContainsKey(topic) || !Matches(topic, filter)) continue;
            result[topic] = new TopicSnapshot
            {
                Topic = topic,
                Payload = entry.Payload,
                Source = "observed",
                LastSeenUtc = Format(entry.LastSeenUtc),
            };
        }

        return result.Values.OrderBy(snapshot => snapshot.Topic, StringComparer.Ordinal).ToList();
    }

    public TopicSnapshot? Get(string topic)
    {
        if (string.IsNullOrEmpty(topic)) return null;

        var seen = ScriptManager.TryGetObservedTopicPayload(topic, out var observedPayload, out var lastSeenUtc);
        if (ScriptManager.TryGetTopicPayload(topic, out var payload))
        {
            return new TopicSnapshot { Topic = topic, Payload = payload, Source = "keep", LastSeenUtc = seen ? Format(lastSeenUtc) : null };
        }

        return seen
            ? new TopicSnapshot { Topic = topic, Payload = observedPayload, Source = "observed", LastSeenUtc = Format(lastSeenUtc) }
            : null;
    }

    /// <summary>An empty filter lists all; otherwise the topic must contain it.</summary>
    private static bool Matches(string topic, string? filter)
        => string.IsNullOrEmpty(filter) || topic.Contains(filter, StringComparison.Ordinal);

    private static string Format(DateTime utc) => utc.ToString("O", CultureInfo.InvariantCulture);
}
