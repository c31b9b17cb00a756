using System.Text.Json.Serialization;

namespace TalroTix.Capabilities;

/// <summary>
/// A page of broker output plus the metadata a caller needs to page on.
/// </summary>
/// <typeparam name="T">The per-item shape.</typeparam>
public sealed class PagedResult<T>
{
    /// <summary>Items on this page, already shaped by the chosen <see cref="ResponseFormat"/>.</summary>
    [JsonPropertyName("items")]
    public required IReadOnlyList<T> Items { get; init; }

    /// <summary>Total items before paging.</summary>
    [JsonPropertyName("total")]
    public required int Total { get; init; }

    /// <summary>Opaque cursor for the next page, or null on the final page.</summary>
    [JsonPropertyName("next_cursor")]
    public string? NextCursor { get; init; }

    /// <summary>The detail level applied: "concise" or "detailed".</summary>
    [JsonPropertyName("response_format")]
    public required string ResponseFormat { get; init; }
}
