using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Agents.Definition;
using TalroTix.Capabilities;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// <c>read_mqtt</c>: the latest payload of every known topic matching a concrete MQTT filter.
///
/// The catalogue it reads comes from <see cref="BrokerToolServices.TopicCatalog"/> for every
/// principal, and the page then comes from
/// <see cref="TalroTix.Capabilities.ExploreTopicsCapability"/>.
/// </summary>
internal static class ReadMqttTool
{
    public const string Name = "read_mqtt";

    /// <summary>
    /// How much of a payload a wildcard read returns per topic, in characters.
    ///
    /// <para>
    /// A wildcard read is a glance at what is there; the topic itself is named in <c>topic</c>,
    /// so the model that wants the whole payload reads it exactly with the same tool. An exact
    /// read is never shortened.
    /// </para>
    /// </summary>
    internal const int WildcardPayloadPreviewChars = 1024;

    public static AIFunction Create(AgentToolGrant live, string principal, BrokerToolServices services)
    {
        return AgentToolSurface.CreateFunction(
            (
                [System.ComponentModel.Description("MQTT topic filter to read, e.g. 'lines/+/temp' or 'lines/#'. It must lie inside the granted topics.")]
                string topic,
                [System.ComponentModel.Description("Page size. Default 50, maximum 200.")]
                int? limit = null,
                [System.ComponentModel.Description("Opaque pagination cursor from the previous page's next_cursor.")]
                string? cursor = null
            ) => Read(topic, limit, cursor, principal, services),
            Name,
            "Read the latest payload of every known topic matching an MQTT filter. With a wildcard filter, "
            + $"payloads longer than {WildcardPayloadPreviewChars} characters are cut to a preview marked payload_truncated; "
            + "read that exact topic for the whole payload. Granted topics: "
            + string.Join(", ", live.Topics) + ".",
            live,
            scopeArgument: "topic",
            propertyKey: "calrorel.acl_checked",
            propertyValue: true);
    }

    static string Read(string topic, int? limit, string? cursor, string principal, BrokerToolServices services)
    {
        var filter = topic ?? string.Empty;
        // The filter wraps the intersected catalogue, so a topic appears only if every principal
        // may read it and the filter matches it.
        var catalog = new FilterCatalog(ReadableByAll(AgentToolSurface.Principals(principal), services), filter);

        // The prefix only narrows what the catalogue lists; the filter still decides which topics
        // match.
        var page = new ExploreTopicsCapability(catalog).Execute(Prefix(filter), ListQuery.Parse(limit, cursor, "detailed"));
        return Serialize(page, filter);
    }

    /// <summary>
    /// Serialize the page, previewing payloads only for a wildcard read.
    ///
    /// <para>
    /// An exact read is never shortened, because the model asked for that payload.
    /// </para>
    /// </summary>
    internal static string Serialize(PagedResult<ExploredTopic> page, string filter)
    {
        // No '+' or '#' means an exact read, which returns the page as the capability produced it,
        // payloads whole.
        if (filter.AsSpan().IndexOfAny(['+', '#']) < 0)
        {
            return JsonSerializer.Serialize(page);
        }

        // The preview list keeps the page's order and count, so Total and NextCursor stay valid
        // for the rebuilt page.
        var previews = new List<ReadMqttItem>(page.Items.Count);
        foreach (var topic in page.Items)
        {
            previews.Add(ReadMqttItem.Preview(topic));
        }

        return JsonSerializer.Serialize(new PagedResult<ReadMqttItem>
        {
            Items = previews,
            Total = page.Total,
            NextCursor = page.NextCursor,
            ResponseFormat = page.ResponseFormat,
        });
    }

    /// <summary>
    /// A null result means no usable prefix, as for "#" or "+/temp", and the whole catalogue is
    /// then listed and left to the filter to select.
    /// </summary>
    static string? Prefix(string filter)
    {
        // Cut at the first wildcard and step back to a whole level. Without the step-back the
        // catalogue prefilters on a fragment: "factory/floor/ro" would also ask for topics under
        // "factory/floor/ro..." that are neither matched nor wanted.
        var wildcard = filter.AsSpan().IndexOfAny(['+', '#']);
        var prefix = wildcard < 0 ? filter : filter[..wildcard];
        // Example: "factory/floor/+/temp" cuts to "factory/floor/" and trims to "factory/floor";
        // "#" trims to empty and returns null.
        prefix = prefix.TrimEnd('/');
        return prefix.Length == 0 ? null : prefix;
    }

    /// <summary>
    /// The subscription grants of every named principal, intersected.
    /// </summary>
    static ITopicCatalog ReadableByAll(IReadOnlyList<string> principals, BrokerToolServices services)
    {
        // Assumes at least one principal; the first catalogue lists the topics and each later one
        // only narrows them.
        var catalog = services.TopicCatalog(principals[0]);
        for (var i = 1; i < principals.Count; i++)
        {
            catalog = new IntersectCatalog(catalog, services.TopicCatalog(principals[i]));
        }
        return catalog;
    }

    /// <summary>
    /// One page item of a wildcard read: the preview with a flag saying it was cut.
    ///
    /// <para>
    /// <see cref="PayloadTruncated"/> appears only when it is true and
    /// <see cref="PayloadChars"/> only then too, because the absence is the common, meaningful
    /// case: a model should not have to wonder whether "payload_chars": null meant zero.
    /// </para>
    /// </summary>
    internal sealed class ReadMqttItem
    {
        [JsonPropertyName("topic")]
        public required string Topic { get; init; }

        [JsonPropertyName("payload")]
        public string? Payload { get; init; }

        [JsonPropertyName("payload_truncated"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool PayloadTruncated { get; init; }

        [JsonPropertyName("payload_chars"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PayloadChars { get; init; }

        [JsonPropertyName("source")]
        public required string Source { get; init; }

        [JsonPropertyName("last_seen_utc")]
        public string? LastSeenUtc { get; init; }

        [JsonPropertyName("schema")]
        public required object? Schema { get; init; }

        /// <summary>
        /// Example: a 3000-character payload becomes its first 1024 characters, with
        /// payload_truncated true and payload_chars 3000; a null or short payload passes through
        /// unchanged.
        /// </summary>
        public static ReadMqttItem Preview(ExploredTopic topic)
        {
            var payload = topic.Payload;
            var truncated = payload != null && payload.Length > WildcardPayloadPreviewChars;
            return new ReadMqttItem
            {
                Topic = topic.Topic,
                Payload = truncated ? payload![..WildcardPayloadPreviewChars] : payload,
                PayloadTruncated = truncated,
                PayloadChars = truncated ? payload!.Length : null,
                Source = topic.Source,
                LastSeenUtc = topic.LastSeenUtc,
                Schema = topic.Schema,
            };
        }
    }

    /// <summary>
    /// Intersection of two catalogues: what both principals may read.
    /// </summary>
    private sealed class IntersectCatalog(ITopicCatalog first, ITopicCatalog second) : ITopicCatalog
    {
        public IReadOnlyList<TopicSnapshot> List(string? prefix)
        {
            // Listing runs on the first catalogue only; the second is asked per topic, so a topic
            // only the second knows never appears.
            var both = first.List(prefix);
            var readable = new List<TopicSnapshot>(both.Count);
            foreach (var snapshot in both)
            {
                if (second.Get(snapshot.Topic) != null) readable.Add(snapshot);
            }
            return readable;
        }

        public TopicSnapshot? Get(string topic) =>
            second.Get(topic) != null ? first.Get(topic) : null;
    }

    /// <summary>
    /// Restricts a catalogue to the topics a filter selects, and nothing else.
    /// </summary>
    private sealed class FilterCatalog(ITopicCatalog inner, string filter) : ITopicCatalog
    {
        public IReadOnlyList<TopicSnapshot> List(string? prefix)
        {
            var selected = inner.List(prefix);
            var matched = new List<TopicSnapshot>(selected.Count);
            foreach (var snapshot in selected)
            {
                if (AgentTopicScope.Matches(filter, snapshot.Topic))
                {
                    matched.Add(snapshot);
                }
            }
            return matched;
        }

        /// <summary>
        /// Get applies the filter too, so an exact lookup cannot reach a topic the filter excludes.
        /// </summary>
        public TopicSnapshot? Get(string topic) =>
            AgentTopicScope.Matches(filter, topic) ? inner.Get(topic) : null;
    }
}
