using System;
using ModelContextProtocol;

namespace TalroTix.MCP
{
    /// <summary>
    /// Canonical <see cref="McpProtocolException"/>s for MCP spec error shapes.
    /// </summary>
    /// <remarks>
    /// Raise these from MCP tool handlers instead of ad-hoc exception types or local
    /// <c>JsonRpcError.error</c> objects so wire responses stay stable across hosts.
    /// </remarks>
    public static class McpProtocolErrors
    {
        /// <summary>
        /// Creates a protocol exception for a resource read that could not be satisfied.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Formats the spec-shaped <see cref="ModelContextProtocol.McpErrorCode.InvalidParams"/> message
        /// <c>"Resource not found: {uri}"</c> and pairs it with
        /// <see cref="ModelContextProtocol.McpErrorCode.InvalidParams"/> (-32602).
        /// </para>
        /// <para>
        /// Hand-writing that message is error-prone: the wording must stay exact so SDK clients and
        /// integration tests keep matching <c>isError</c> / <c>InvalidParams</c> responses.
        /// </para>
        /// <para>
        /// Always throw the returned exception—do not construct
        /// <see cref="ModelContextProtocol.McpProtocolException"/> directly for missing resources.
        /// </para>
        /// </remarks>
        /// <param name="uri">Exact <c>resources/read</c> URI that could not be resolved.</param>
        /// <exception cref="ArgumentException"><paramref name="uri"/> is null, empty, or whitespace.</exception>
        public static McpProtocolException MissingResource(string uri)
        {
            // A blank URI would yield "Resource not found: " with nothing after it, so it is
            // rejected before the message is formatted.
            ArgumentException.ThrowIfNullOrWhiteSpace(uri);

            return new McpProtocolException(
                $"Resource not found: {uri}",
                McpErrorCode.InvalidParams);
        }

        /// <summary>
        /// Creates a protocol exception for a <c>resources/read</c> request the caller may not fulfill.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Formats the spec-shaped <see cref="ModelContextProtocol.McpErrorCode.InvalidRequest"/> message
        /// <c>"Access denied for resource: {uri}. {reason}"</c> and pairs it with
        /// <see cref="ModelContextProtocol.McpErrorCode.InvalidRequest"/> (-32600).
        /// </para>
        /// <para>
        /// Use this when the requester is authenticated but lacks permission to read the resource.
        /// This is distinct from <see cref="MissingResource"/>, which maps to
        /// <see cref="ModelContextProtocol.McpErrorCode.InvalidParams"/>.
        /// </para>
        /// <para>
        /// Always throw the returned exception—do not construct
        /// <see cref="ModelContextProtocol.McpProtocolException"/> directly for access denial.
        /// </para>
        /// </remarks>
        /// <param name="uri">Exact <c>resources/read</c> URI the requester attempted.</param>
        /// <param name="reason">
        /// Short, client-safe explanation appended after the standard prefix (no stack traces or secrets).
        /// </param>
        /// <exception cref="ArgumentException"><paramref name="uri"/> is null, empty, or whitespace.</exception>
        public static McpProtocolException AccessDenied(string uri, string reason)
        {
            // Only the URI is validated; a null or empty reason just leaves the text after "Access
            // denied for resource: {uri}. " empty.
            ArgumentException.ThrowIfNullOrWhiteSpace(uri);

            return new McpProtocolException(
                $"Access denied for resource: {uri}. {reason}",
                McpErrorCode.InvalidRequest);
        }

        /// <summary>
        /// Turns the SDK's ResourceNotFound error into the InvalidParams shape built by
        /// MissingResource, so resources/read failures reach clients with one stable code and
        /// wording. Every other exception is returned as the same instance, which lets a caller
        /// test with ReferenceEquals and rethrow the original.
        /// </summary>
        internal static Exception MapReadResourceException(Exception ex, string? uri)
        {
            ArgumentNullException.ThrowIfNull(ex);

            if (ex is McpProtocolException mcp && mcp.ErrorCode == McpErrorCode.ResourceNotFound)
            {
                // MissingResource rejects a null or blank URI, so a blank URI falls back to
                // "unknown" instead of raising ArgumentException while an error is already being
                // mapped.
                var safeUri = string.IsNullOrWhiteSpace(uri) ? "unknown" : uri;
                return MissingResource(safeUri);
            }

            return ex;
        }
    }
}
