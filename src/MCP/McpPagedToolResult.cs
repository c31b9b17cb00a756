using System.Text.Json;
using System.Text.Json.Serialization;

using TalroTix.Capabilities;

namespace TalroTix.MCP;

/// <summary>
/// JSON envelope returned by every command-backed MCP tool.
///
/// The wrapper preserves the existing <see cref="McpCommandToolResult"/> fields
/// and adds the consistent pagination contract required by the MCP catalog:
/// <c>response_format</c>, <c>total</c>, optional <c>next_cursor</c>, and an
/// <c>items</c> array.
/// </summary>
public sealed class McpPagedToolResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("user")]
    public string? User { get; set; }

    [JsonPropertyName("execution_time_ms")]
    public long ExecutionTimeMs { get; set; }

    [JsonPropertyName("errors")]
    public IList<string> Errors { get; set; }

    [JsonPropertyName("warnings")]
    public IList<string> Warnings { get; set; }

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";

    [JsonPropertyName("required_permission")]
    public string? RequiredPermission { get; set; }

    /// <summary>
    /// Envelopes built by FromPage overwrite this default with the parsed format in lower case.
    /// </summary>
    [JsonPropertyName("response_format")]
    public string ResponseFormat { get; set; } = "concise";

    [JsonPropertyName("items")]
    public JsonElement Items { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("next_cursor")]
    public string? NextCursor { get; set; }

    /// <summary>
    /// Build a paginated envelope from a command result whose Message is a JSON
    /// array.
    /// </summary>
    public static McpPagedToolResult FromCommand(
        McpCommandToolResult raw,
        int? limit,
        string? cursor,
        string? responseFormat)
    {
        ArgumentNullException.ThrowIfNull(raw);

        var query = ListQuery.Parse(limit, cursor, responseFormat);
        // A null message is treated as an empty array, giving no items and a zero total.
        var page = ListPresentation.Apply(raw.Message ?? "[]", query);
        return FromPage(raw, page, query);
    }

    /// <summary>
    /// Build a paginated envelope from a direct payload, retaining the given
    /// success and metadata fields. Used for envelope-returning handlers whose
    /// message is itself a JSON array of records.
    /// </summary>
    public static McpPagedToolResult FromPayload(
        string? payload,
        int? limit,
        string? cursor,
        string? responseFormat,
        bool success = true)
    {
        var query = ListQuery.Parse(limit, cursor, responseFormat);
        var page = ListPresentation.Apply(payload ?? "[]", query);
        // Message keeps the payload only so a failed result still carries it. Timestamp is UTC
        // with milliseconds, as in "2024-01-31T09:05:07.123Z".
        var raw = new McpCommandToolResult
        {
            Success = success,
            Message = payload,
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };
        return FromPage(raw, page, query);
    }

    private static McpPagedToolResult FromPage(
        McpCommandToolResult raw,
        ListPresentation.Page page,
        ListQuery query)
    {
        // Clone is required because the using declaration disposes the document on return, while
        // the envelope's Items must outlive it. When the paged JSON has no "items" property, Items
        // becomes an empty array.
        using var doc = JsonDocument.Parse(page.Json);
        var items = doc.RootElement.TryGetProperty("items", out var pagedItems)
            ? pagedItems.Clone()
            : JsonDocument.Parse("[]").RootElement.Clone();

        // On success the message text is dropped, since its array content now lives in Items. On
        // failure it is kept as the explanation.
        return new McpPagedToolResult
        {
            Success = raw.Success,
            Message = raw.Success ? null : raw.Message,
            Error = raw.Error,
            Command = raw.Command,
            User = raw.User,
            ExecutionTimeMs = raw.ExecutionTimeMs,
            Errors = raw.Errors,
            Warnings = raw.Warnings,
            Timestamp = raw.Timestamp,
            RequiredPermission = raw.RequiredPermission,
            Items = items,
            Total = page.Total,
            NextCursor = page.NextCursor,
            ResponseFormat = query.Format.ToString().ToLowerInvariant()
        };
    }
}
