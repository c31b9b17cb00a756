using System.Text.Json.Serialization;

namespace TalroTix.Things;

/// <summary>The projection of a Thing's children by their own state.</summary>
public sealed record ThingStatusCounts(
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("ok")] int Ok,
    [property: JsonPropertyName("degraded")] int Degraded,
    [property: JsonPropertyName("error")] int Error);

/// <summary>One child the rule singled out as carrying the worst state.</summary>
public sealed record ThingStatusChild(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("state")] string State);

/// <summary>
/// The derived state of a Thing: its own state joined with its children's (docs/thinglang.md §12).
///
/// Which of the children is the <see cref="Worst"/> one is exported with the state instead of being re-derived by the
/// consumer, and <see cref="Updated"/> is when the projection last changed. <see cref="Reason"/> says why the broker
/// itself wrote the error (it is null while the Thing is healthy, see §12.3 and §16.5).
/// </summary>
public sealed record ThingStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("children")] ThingStatusCounts Children,
    [property: JsonPropertyName("worst")] IReadOnlyList<ThingStatusChild> Worst,
    [property: JsonPropertyName("updated")] string Updated,
    [property: JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null);
