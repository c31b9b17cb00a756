using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalroTix.Capabilities;

/// <summary>
/// Shapes a broker command's array-valued result for a constrained caller.
///
/// The broker answers several list commands — <c>-returnRoutes</c>, <c>-returnTopics</c>,
/// the action/model/rule listings — with the whole list in one MQTT message. Passed through
/// verbatim, a caller that never asked for the full list still receives all of it.
///
/// This paginates and projects such results, so the broker itself is unchanged. The broker's
/// output shape is not uniform, so this adapts rather than assuming one: it locates the
/// sequence wherever it sits, returns it paginated in the configured shape, and reports the
/// total so the caller knows the result was windowed.
/// </summary>
public static class ListPresentation
{
    /// <summary>Property names probed, in order, when the payload has several arrays.</summary>
    private static readonly string[] ArrayPropertyPriority =
    {
        "items", "topics", "commands", "routes", "actions", "models", "rules", "templates",
    };

    /// <summary>
    /// The property names <see cref="ProjectItem"/> keeps in <b>concise</b>
    /// responses, matched case-insensitively; everything else is detail.
    /// </summary>
    private static readonly FrozenSet<string> ConciseKeys = FrozenSet.ToFrozenSet<string>
    (
        ["name", "id", "command", "topic", "type", "status", "health", "count", "total", "next_cursor"],
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>A windowed result: its JSON, the total before paging, and the next-page cursor.</summary>
    public sealed record Page(string Json, int Total, string? NextCursor);

    /// <summary>
    /// Paginates and projects a broker command's array-valued result.
    /// </summary>
    public static Page Apply(string payload, ListQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // A null payload is treated as an empty array, so the result is a page with total 0 rather
        // than an error.
        payload ??= "[]";
        if (string.IsNullOrWhiteSpace(payload))
        {
            return BuildPage([], query, siblings: null);
        }

        List<JsonElement> items;
        JsonObject? siblings;
        try
        {
            // Parsing happens inside the try so any malformed payload drops to the line split
            // below instead of failing the call.
            using var document = JsonDocument.Parse(payload);
            (items, siblings) = ExtractItems(document.RootElement);
        }
        catch (JsonException)
        {
            // Not JSON at all — treat each line as a row, so a caller that asked for a window
            // gets one too rather than being handed back the whole thing.
            items = SplitLines(payload);
            siblings = null;
        }

        // Every path ends here, so even a single value or text lines come back in the same paged
        // shape with total and cursor.
        return BuildPage(items, query, siblings);
    }

    /// <summary>Windows the extracted sequence and serialises it in the configured shape.</summary>
    private static Page BuildPage(List<JsonElement> items, ListQuery query, JsonObject? siblings)
    {
        var total = items.Count;
        // With 7 items, skip 5 and limit 5: start 5, count 2, end 7 and no cursor; a skip of 20
        // clamps to 7 and gives an empty page.
        var start = Math.Min(query.Skip, total);
        var count = Math.Min(query.Limit, total - start);

        var projected = new JsonArray();
        for (var i = 0; i < count; i++)
        {
            projected.Add(ProjectItem(items[start + i], query.Format));
        }

        var end = start + count;
        var cursor = end < total ? ListQuery.EncodeCursor(end) : null;

        // Keep the payload's own scalar fields, so nothing the broker returned beside its
        // sequence is silently dropped.
        var result = siblings ?? new JsonObject();
        // These keys are set after the siblings are copied, so a broker field of the same name is
        // overwritten by the paging metadata.
        result["items"] = projected;
        result["total"] = total;
        result["next_cursor"] = cursor is null ? null : JsonValue.Create(cursor);
        result["response_format"] = query.Format.ToString().ToLowerInvariant();

        return new Page(result.ToJsonString(), total, cursor);
    }

    /// <summary>
    /// Finds the sequence in a parsed payload: the root array itself, the array property of an
    /// object (with the object's other scalar fields as siblings), or the value as a single item.
    /// </summary>
    private static (List<JsonElement> Items, JsonObject? Siblings) ExtractItems(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            return (CloneArray(root), null);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            // A JSON null is an empty list, while any other scalar becomes a one-item list.
            if (root.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                return (new List<JsonElement>(), null);
            }

            // Clone is required because the element would otherwise point into the document
            // disposed when Apply leaves its using scope.
            return (new List<JsonElement> { root.Clone() }, null);
        }

        if (TryFindArrayProperty(root, out var name, out var array))
        {
            var siblings = new JsonObject();
            foreach (var property in root.EnumerateObject())
            {
                // The chosen array is matched case-insensitively so it is never also copied as a
                // sibling.
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only scalars are kept beside the items; nested objects and other arrays are
                // dropped.
                if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    continue;
                }

                siblings[property.Name] = JsonNode.Parse(property.Value.GetRawText());
            }

            return (CloneArray(array), siblings);
        }

        // An object with no array, or with several arrays none of them a known name, is returned
        // whole as one item.
        return (new List<JsonElement> { root.Clone() }, null);
    }

    /// <summary>
    /// Picks the array property of an object: the first of <see cref="ArrayPropertyPriority"/>
    /// present, otherwise the only array property there is.
    /// </summary>
    private static bool TryFindArrayProperty(JsonElement root, out string name, out JsonElement value)
    {
        // Candidates are tried in priority order, not document order, so "items" wins over
        // "topics" wherever each appears.
        foreach (var candidate in ArrayPropertyPriority)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.Array
                    && string.Equals(property.Name, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    name = property.Name;
                    value = property.Value;
                    return true;
                }
            }
        }

        string? onlyName = null;
        var onlyValue = default(JsonElement);
        var arrays = 0;
        foreach (var property in root.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                arrays++;
                onlyName = property.Name;
                onlyValue = property.Value;
            }
        }

        // With two or more unnamed arrays the choice would be ambiguous, so none is picked.
        if (arrays == 1 && onlyName is not null)
        {
            name = onlyName;
            value = onlyValue;
            return true;
        }

        name = "";
        value = default;
        return false;
    }

    private static List<JsonElement> CloneArray(JsonElement array)
    {
        var items = new List<JsonElement>(array.GetArrayLength());
        foreach (var item in array.EnumerateArray())
        {
            items.Add(item.Clone());
        }

        return items;
    }

    /// <summary>Turns a non-JSON payload into one string item per line.</summary>
    private static List<JsonElement> SplitLines(string payload)
    {
        var lines = payload.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var items = new List<JsonElement>(lines.Length);
        foreach (var line in lines)
        {
            // Each line is serialized as a JSON string first so it can be held as a JsonElement
            // like any other item.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(line));
            items.Add(document.RootElement.Clone());
        }

        return items;
    }

    /// <summary>Returns an item whole for detailed responses, or only its concise keys.</summary>
    private static JsonNode? ProjectItem(JsonElement item, ResponseFormat format)
    {
        // Non-object items such as numbers or strings have no keys to filter, so they pass through
        // whole even when concise.
        if (format == ResponseFormat.Detailed || item.ValueKind != JsonValueKind.Object)
        {
            return JsonNode.Parse(item.GetRawText());
        }

        var concise = new JsonObject();
        foreach (var property in item.EnumerateObject())
        {
            if (ConciseKeys.Contains(property.Name))
            {
                concise[property.Name] = JsonNode.Parse(property.Value.GetRawText());
            }
        }

        return concise;
    }
}
