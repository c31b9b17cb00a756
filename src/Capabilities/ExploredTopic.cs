using System.Text.Json.Serialization;

namespace TalroTix.Capabilities;

/// <summary>
/// One topic observed on the broker, with the latest payload, where it came from and an inferred schema.
/// </summary>
public sealed class ExploredTopic
{
    /// <summary>
    /// Serialised names use snake_case to match the other tool results.
    /// </summary>
    [JsonPropertyName("topic")]
    public required string Topic { get; init; }

    /// <summary>The most recent published payload, decoded as text, or <c>null</c> when none is known.</summary>
    [JsonPropertyName("payload")]
    public string? Payload { get; init; }

    /// <summary>Where the topic came from.</summary>
    [JsonPropertyName("source")]
    public required string Source { get; init; }

    /// <summary>UTC instant of the latest remembered publish, or <c>null</c> when none is known.</summary>
    [JsonPropertyName("last_seen_utc")]
    public string? LastSeenUtc { get; init; }

    /// <summary>Inferred JSON schema of <see cref="Payload"/>, null when none was produced.</summary>
    [JsonPropertyName("schema")]
    public required object? Schema { get; init; }
}
