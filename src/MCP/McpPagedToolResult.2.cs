using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Capabilities;

namespace TalroTix.MCP;

/// <summary>
/// Response envelope shared by the paged MCP list tools. Carries the fields of
/// <see cref="McpCommandToolResult"/>, with the list payload mapped onto
/// <c>items</c>/<c>total</c>/<c>next_cursor</c>/<c>response_format</c>.
/// <c>message</c> is only set when the command failed.
/// </summary>
public sealed class McpPagedToolResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>Command key the result was produced for.</summary>
    [JsonPropertyName("command")]
    public string? Command { get; set; }

    /// <summary>Authenticated user when a command context was available.</summary>
    [JsonPropertyName("user")]
    public string? User { get; set; }

    /// <summary>Wall-clock milliseconds spent dispatching.</summary>
    [JsonPropertyName("execution_time_ms")]
    public long ExecutionTimeMs { get; set; }

    [JsonPropertyName("errors")]
    public IList<string>? Errors { get; set; }

    [JsonPropertyName("warnings")]
    public IList<string>? Warnings { get; set; }

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";

    [JsonPropertyName("required_permission")]
    public string? RequiredPermission { get; set; }

    [JsonPropertyName("items")]
    public JsonElement Items { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("next_cursor")]
    public string? NextCursor { get; set; }

    /// <summary>
    /// The format applied to <c>items</c> for this page (default <c>concise</c>).
    /// </summary>
    [JsonPropertyName("response_format")]
    public string ResponseFormat { get; set; } = "concise";

    /// <summary>
    /// Builds an envelope from a raw command outcome by treating its message as
    /// a JSON array, validating paging arguments and slicing the page.
    /// </summary>
    public static McpPagedToolResult FromCommand(
        McpCommandToolResult raw,
        int? limit,
        string? cursor,
        string? responseFormat)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var query = ListQuery.Parse(limit, cursor, responseFormat);
        // A missing message is treated as an empty list, giving zero items and a total of 0.
        var page = ListPresentation.Apply(raw.Message ?? "[]", query);
        return FromPage(raw, page, query);
    }

    /// <summary>
    /// Builds an envelope from an endpoint-produced JSON array.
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
        // When the payload is null, the stored message stays null even though paging used "[]".
        var raw = new McpCommandToolResult
        {
            Success = success,
            Message = payload,
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        };
        return FromPage(raw, page, query);
    }

    private static McpPagedToolResult FromPage(
        McpCommandToolResult raw,
        ListPresentation.Page page,
        ListQuery query)
    {
        // Items are cloned because the page document is disposed on return.
        using var pageRoot = JsonDocument.Parse(page.Json);
        JsonElement items;
        if (pageRoot.RootElement.TryGetProperty("items", out var itemsElement))
        {
            items = itemsElement.Clone();
        }
        else
        {
            // A page without items still yields a JSON array, so the required items field is never
            // undefined.
            using var empty = JsonDocument.Parse("[]");
            items = empty.RootElement.Clone();
        }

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
            ResponseFormat = query.Format.ToString().ToLowerInvariant(),
        };
    }
}
