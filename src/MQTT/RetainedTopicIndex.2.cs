using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using TalroTix.Helpers;
using MQTTnet;
using MQTTnet.Server;
using Serilog;

namespace TalroTix.MQTT;

/// <summary>
/// P-2 (audit04): the authoritative, bounded index of retained topics that
/// <c>TOPIC EXISTS</c> consults. The Cache plugin's CONFIG cache was a
/// TTL-expiring view of the log, so a collapsed topic stopped existing — the
/// optimistic TOPIC EXISTS predicate (audit02 C-3) then green-lit writes to a
/// torn-down server.
///
/// The index is the retained session set and nothing else: it is seeded from
/// the retained messages recovered at startup and then follows every retained
/// change, removal and clear the server reports.
///
/// A bare <see cref="ConcurrentDictionary{TKey,TValue}"/> is used without an
/// eviction policy — an evictable entry would re-open the drift window this
/// class closes.
/// </summary>
public static class RetainedTopicIndex
{
    /// <summary>
    /// Keys compare ordinally, so topics differing only in case are distinct entries; the value is
    /// the last retained payload decoded as UTF-8.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Topics =
        new(StringComparer.Ordinal);

    public static int Count => Topics.Count;

    /// <summary>
    /// Wire the always-current feed the index runs on: the set recovered from
    /// the store at startup, then every retained-message change for the life of
    /// the process.
    /// </summary>
    public static void AttachToServer(MqttServer server)
    {
        if (server == null)
        {
            throw new ArgumentNullException(nameof(server));
        }

        // Subscribe before the server loads its retained store, otherwise the startup seed event
        // has already fired and the index starts empty.
        server.LoadingRetainedMessageAsync += OnLoadingRetainedMessages;
        server.RetainedMessageChangedAsync += OnRetainedMessageChanged;
        server.RetainedMessagesClearedAsync += OnRetainedMessagesCleared;
    }

    /// <summary>
    /// Whether the retained set currently holds a message matching
    /// <paramref name="topic"/>'s filter — the exact condition a non-retained
    /// subscriber could match (audit08 U-4). A wildcard topic must therefore
    /// match a RETAINED FILTER; a plain dictionary lookup of the wildcard text
    /// answered only “is this wildcard itself retained”, which for a
    /// telemetry wildcard is never true.
    /// </summary>
    public static bool Exists(string topic)
    {
        // Null or empty never exists, so a blank topic can never pass the existence gate.
        if (string.IsNullOrEmpty(topic))
        {
            return false;
        }

        // An exact hit answers in one lookup; the linear scan below runs only for wildcard
        // filters.
        if (Topics.ContainsKey(topic))
        {
            return true;
        }

        // Wildcard topics can match retained messages without being retained as
        // themselves — `calrorel/broker/telemetry/modbusclient/#` is exactly
        // the shape a telemetry gate asks about, and a shadow-only Client
        // retains nothing under that literal.
        if (topic.IndexOf('+') < 0 && topic.IndexOf('#') < 0)
        {
            return false;
        }

        // Cost grows with the number of retained topics, since every key is tested against the
        // filter until the first match.
        return AnyRetainedMatches(topic);
    }

    private static bool AnyRetainedMatches(string filter)
    {
        foreach (KeyValuePair<string, string> retained in Topics)
        {
            if (Helpers.Helpers.IsAllowedTopic(filter, retained.Key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// U-3: the retained payload held for <paramref name="topic"/>, when the
    /// retained set holds one.
    /// </summary>
    public static bool TryGetPayload(string topic, out string payload)
    {
        if (string.IsNullOrEmpty(topic))
        {
            payload = null;
            return false;
        }

        // Only exact topics are looked up here; a wildcard returns false unless that literal text
        // was itself retained.
        return Topics.TryGetValue(topic, out payload);
    }

    public static void Set(string topic, string payload)
    {
        if (string.IsNullOrEmpty(topic))
        {
            return;
        }

        // A null payload is stored as empty so the value is never null and TryGetPayload always
        // hands back a string on success.
        Topics[topic] = payload ?? string.Empty;
    }

    public static void Remove(string topic)
    {
        if (!string.IsNullOrEmpty(topic))
        {
            // Removing an absent topic is a no-op, so a duplicate removal event is harmless.
            Topics.TryRemove(topic, out _);
        }
    }

    /// <summary>
    /// Every indexed topic at or under <paramref name="root"/> — the set a
    /// collapse of that model removes.
    /// </summary>
    public static List<string> TopicsUnder(string root)
    {
        var under = new List<string>();
        if (string.IsNullOrEmpty(root))
        {
            return under;
        }

        foreach (KeyValuePair<string, string> entry in Topics)
        {
            string topic = entry.Key;
            if (!topic.StartsWith(root, StringComparison.Ordinal))
            {
                continue;
            }

            // The separator check keeps sibling prefixes out: with root "a/b", "a/b/c" and "a/b"
            // qualify but "a/bc" does not.
            if (topic.Length == root.Length || topic[root.Length] == '/')
            {
                under.Add(topic);
            }
        }

        return under;
    }

    public static void Clear()
    {
        Topics.Clear();
    }

    private static Task OnLoadingRetainedMessages(LoadingRetainedMessagesEventArgs args)
    {
        try
        {
            // A failed seed is logged, not thrown, so startup continues with an index that fills
            // only from later changes.
            Seed(args.LoadedRetainedMessages);
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "RetainedTopicIndex: failed to seed from the recovered retained set; TOPIC EXISTS sees only new retained messages until they are republished.");
        }

        return Task.CompletedTask;
    }

    private static void Seed(IList<MqttApplicationMessage>? messages)
    {
        if (messages == null || messages.Count == 0)
        {
            return;
        }

        // Snapshot semantics: the recovered set at one instant and then the
        // change feed.
        foreach (MqttApplicationMessage message in messages)
        {
            // Messages with empty payloads are dropped here exactly as a live removal would drop
            // them.
            Apply(message);
        }

        Log.Information(
            "RetainedTopicIndex: indexed {Count} retained topic(s) recovered at startup.",
            Topics.Count);
    }

    private static Task OnRetainedMessageChanged(RetainedMessageChangedEventArgs args)
    {
        try
        {
            Apply(args.ChangedRetainedMessage);
        }
        catch (Exception ex)
        {
            // A change that cannot be indexed is only logged at debug level, leaving that topic's
            // entry as it was.
            Log.Debug(ex, "RetainedTopicIndex: retained change not indexed");
        }

        return Task.CompletedTask;
    }

    private static Task OnRetainedMessagesCleared(EventArgs args)
    {
        Clear();
        return Task.CompletedTask;
    }

    private static void Apply(MqttApplicationMessage? message)
    {
        if (message?.Topic == null)
        {
            return;
        }

        // An empty retained payload is the MQTT way to delete a retained message, so it removes
        // the topic rather than storing an empty value.
        if (message.Payload.IsEmpty)
        {
            Remove(message.Topic);
        }
        else
        {
            Set(message.Topic, DecodePayload(message));
        }
    }

    private static string DecodePayload(MqttApplicationMessage message)
    {
        ReadOnlySequence<byte> payload = message.Payload;
        // A single-segment payload decodes straight from its span; a multi-segment one is copied
        // to an array first.
        return payload.IsSingleSegment
            ? Encoding.UTF8.GetString(payload.FirstSpan)
            : Encoding.UTF8.GetString(payload.ToArray());
    }
}
