namespace TalroTix.Commands;

/// <summary>
/// The structured JSON a handler may return alongside its CommandResult.
///
/// <para>Recognized fields (all optional): <c>data</c> (any JSON value, e.g. a
/// profiles array), <c>message</c>, <c>entityName</c>, <c>entityType</c>,
/// <c>requestId</c>.</para>
/// </summary>
internal sealed class HandlerJsonContext
{
    /// <summary>
    /// Holds any JSON value, array, object or scalar, and is null when the handler returns no data.
    /// </summary>
    public System.Text.Json.Nodes.JsonNode? Data { get; init; }
    public string? Message { get; init; }
    public string? EntityName { get; init; }
    public string? EntityType { get; init; }

    /// <summary>
    /// Caller correlation identifier.
    /// </summary>
    public string? RequestId { get; init; }
}
