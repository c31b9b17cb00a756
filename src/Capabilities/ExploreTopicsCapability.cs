using System.Text.Json;

namespace TalroTix.Capabilities;

/// <summary>One explored topic with its payload, source, recency, and inferred type.</summary>
public sealed class TopicSnapshot
{
    /// <summary>The full topic path.</summary>
    public required string Topic { get; init; }

    /// <summary>The last payload published on the topic, or null for the topic-only surface.</summary>
    public string? Payload { get; init; }

    /// <summary>Where the broker learned the topic.</summary>
    public required string Source { get; init; }

    /// <summary>The last time the topic was published, when known.</summary>
    public string? LastSeenUtc { get; init; }
}

/// <summary>
/// Implements <c>explore_topics</c> for the gateway by reading the broker's topic
/// surface through an <see cref="ITopicCatalog"/> rather than relaying the broker's
/// MQTT commands.
///
/// Discovery returns topics rather than payloads, so the default response is concise:
/// just enough structure for an agent to choose what to ask next. Payloads are opt-in.
/// </summary>
public sealed class ExploreTopicsCapability
{
    private readonly ITopicCatalog _topics;

    /// <param name="topics">
    /// The topic surface to read. The caller is responsible for scoping it to the actor — an
    /// agent must only see what its own identity is allowed to read.
    /// </param>
    public ExploreTopicsCapability(ITopicCatalog topics)
    {
        _topics = topics ?? throw new ArgumentNullException(nameof(topics));
    }

    /// <summary>
    /// Lists the topics visible to the actor, optionally narrowed by <paramref name="filter"/>.
    /// </summary>
    public PagedResult<ExploredTopic> Execute(string? filter, ListQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The catalog decides visibility; paging here only windows what it already returned, so
        // Total counts permitted topics alone when the catalog is scoped to the actor.
        var snapshots = _topics.List(filter);
        var total = snapshots.Count;

        // Skip is clamped to the total so a cursor past the end yields an empty page instead of a
        // negative count; Limit is at least 1 after Parse, so count is never negative. For example
        // 120 topics, skip 100, limit 50 gives start 100, count 20, end 120 and no next cursor.
        var start = Math.Min(query.Skip, total);
        var count = Math.Min(query.Limit, total - start);

        var items = new List<ExploredTopic>(count);
        for (var i = 0; i < count; i++)
        {
            items.Add(Project(snapshots[start + i], query.Format));
        }

        // A cursor is issued only while items remain past this page, so the final page carries
        // null.
        var end = start + count;

        return new PagedResult<ExploredTopic>
        {
            Items = items,
            Total = total,
            NextCursor = end < total ? ListQuery.EncodeCursor(end) : null,
            ResponseFormat = query.Format.ToString().ToLowerInvariant(),
        };
    }

    private static ExploredTopic Project(TopicSnapshot snapshot, ResponseFormat format)
    {
        return new ExploredTopic
        {
            Topic = snapshot.Topic,

            // Payload is the heavy field: omitted for concise, returned whole for detailed.
            Payload = format == ResponseFormat.Detailed ? snapshot.Payload : null,

            Source = snapshot.Source,
            LastSeenUtc = snapshot.LastSeenUtc,

            Schema = InferSchema(snapshot.Payload),
        };
    }

    /// <summary>
    /// Infers a structural schema from a JSON payload: the field names mapped to their value
    /// kind. This is how an agent learns what it may publish to a topic without being handed
    /// every value.
    /// </summary>
    private static object? InferSchema(string? payload)
    {
        // An empty or blank payload is reported as a string, the same as plain text, so every
        // topic carries some schema.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return TypeTag("string");
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            // Only the top level is described; a nested object or array becomes a single kind name
            // rather than its own fields.
            return KindOf(document.RootElement);
        }
        catch (JsonException)
        {
            // Not JSON at all: treat the payload as plain text.
            return TypeTag("string");
        }
    }

    private static object? KindOf(JsonElement element)
    {
        // Kinds without a case fall back to "string" so the schema never fails on an unexpected
        // value.
        return element.ValueKind switch
        {
            JsonValueKind.Object => ObjectFields(element),
            JsonValueKind.Array => TypeTag("array"),
            JsonValueKind.Number => TypeTag("number"),
            JsonValueKind.True or JsonValueKind.False => TypeTag("boolean"),
            JsonValueKind.String => TypeTag("string"),
            JsonValueKind.Null => TypeTag("null"),
            _ => TypeTag("string"),
        };
    }

    private static Dictionary<string, string> TypeTag(string type)
    {
        return new Dictionary<string, string> { ["type"] = type };
    }

    private static Dictionary<string, string> ObjectFields(JsonElement obj)
    {
        // Ordinal keys keep field names that differ only in case as separate entries; a repeated
        // name keeps its last value.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prop in obj.EnumerateObject())
        {
            fields[prop.Name] = JsonKindName(prop.Value.ValueKind);
        }

        return fields;
    }

    private static string JsonKindName(JsonValueKind kind)
    {
        return kind switch
        {
            JsonValueKind.Object => "object",
            JsonValueKind.Array => "array",
            JsonValueKind.Number => "number",
            JsonValueKind.True or JsonValueKind.False => "boolean",
            JsonValueKind.String => "string",
            JsonValueKind.Null => "null",
            _ => "string",
        };
    }
}
