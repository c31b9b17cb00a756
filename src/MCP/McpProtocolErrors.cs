/*
 * Builds MCP protocol exceptions for resource reads: a missing resource maps to InvalidParams and
 * an access denial to InvalidRequest, while the read mapper rewrites only ResourceNotFound errors
 * into the missing-resource form.
 */
using ModelContextProtocol;

namespace TalroTix.MCP;

/// <summary>
/// Protocol-level MCP errors. These represent transport or resource access
/// failures, not tool execution outcomes.
/// </summary>
public static class McpProtocolErrors
{
    public static McpProtocolException MissingResource(string uri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uri);
        return new McpProtocolException($"Resource not found: {uri}", McpErrorCode.InvalidParams);
    }

    public static McpProtocolException AccessDenied(string uri, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uri);
        return new McpProtocolException($"Access denied for resource: {uri}. {reason}", McpErrorCode.InvalidRequest);
    }

    internal static Exception MapReadResourceException(Exception ex, string? uri)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Any other exception type or error code is returned unchanged.
        if (ex is not McpProtocolException protocolException ||
            protocolException.ErrorCode != McpErrorCode.ResourceNotFound)
            return ex;

        // A blank or null uri becomes "unknown", since MissingResource throws on blank input.
        var safeUri = string.IsNullOrWhiteSpace(uri) ? "unknown" : uri;
        return MissingResource(safeUri);
    }
}
