/*
 * Adds a fixed time to live and public cache scope to the JSON results of the MCP list methods. A
 * response carries no method name of its own. CaptureRequestMethodForOutgoingFilter therefore
 * stores the request's method in the message context items, and ResolveOutgoingRequestMethod reads
 * it back for the outgoing message. TryApplyOutgoingJsonRpcSuccessResult uses that method to
 * decide, then writes the hints straight into the response's JSON object through a small
 * ICacheableResult adapter.
 */
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TalroTix.MCP;

/// <summary>
/// List caching hints on server/discover, tools/list, resources/list,
/// and prompts/list. Those responses are catalog-backed, not per-entity lookups,
/// and get a fixed time to live with a public cache scope.
/// </summary>
public static class McpCacheHints
{
    /// <summary>
    /// Time to live stamped on list-method responses.
    /// </summary>
    public static readonly TimeSpan ListTimeToLive = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Cache scope stamped on list-method responses.
    /// </summary>
    public static CacheScope ListScope => CacheScope.Public;

    /// <summary>
    /// Overwrites any hints already present, so every stamped list gets 30 seconds and public
    /// scope.
    /// </summary>
    public static void Apply(ICacheableResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        result.TimeToLive = ListTimeToLive;
        result.CacheScope = ListScope;
    }

    /// <summary>JSON-RPC method on the outgoing context (unsolicited pushes have no request).</summary>
    public const string OutgoingRequestMethodItemKey = "Calrorel.Mcp.OutgoingRequestMethod";

    /// <summary>
    /// Only requests that carry a method are recorded; other messages leave Items untouched.
    /// </summary>
    public static void CaptureRequestMethodForOutgoingFilter(MessageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (context.JsonRpcMessage is JsonRpcRequest request && request.Method is { } method)
            context.Items[OutgoingRequestMethodItemKey] = method;
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive; a null method matches none of the four and returns
    /// false.
    /// </summary>
    public static bool ShouldStampOutgoingListCacheHints(string jsonRpcMethod) =>
        string.Equals(jsonRpcMethod, "server/discover", StringComparison.Ordinal)
        || string.Equals(jsonRpcMethod, RequestMethods.ToolsList, StringComparison.Ordinal)
        || string.Equals(jsonRpcMethod, RequestMethods.ResourcesList, StringComparison.Ordinal)
        || string.Equals(jsonRpcMethod, RequestMethods.PromptsList, StringComparison.Ordinal);

    public static string? ResolveOutgoingRequestMethod(JsonRpcMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A request names its own method; any other message falls back to the value captured in
        // its context, and a missing, non-string or empty value counts as absent.
        if (message is JsonRpcRequest request)
            return request.Method;

        if (message.Context?.Items?.TryGetValue(OutgoingRequestMethodItemKey, out var value) == true
            && value is string method
            && !string.IsNullOrEmpty(method))
        {
            return method;
        }

        return null;
    }

    /// <summary>
    /// Stamps list-method successes whose result is a JSON object.
    /// </summary>
    public static bool TryApplyOutgoingJsonRpcSuccessResult(JsonRpcMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Error responses, and results that are not JSON objects such as arrays or null, are left
        // unchanged.
        if (message is not JsonRpcResponse { Result: JsonObject result })
            return false;

        if (!ShouldStampOutgoingListCacheHints(ResolveOutgoingRequestMethod(message)))
            return false;

        // The adapter edits the JsonObject in place, so the serialized response gains ttlMs 30000
        // and cacheScope public.
        Apply(new JsonRpcCacheableResult(result));
        return true;
    }

    private sealed class JsonRpcCacheableResult(JsonObject result) : ICacheableResult
    {
        public TimeSpan? TimeToLive
        {
            // Reads ttlMs back only when it parses as a long; a missing or non-numeric value
            // yields null.
            get => result["ttlMs"] is JsonValue value && value.TryGetValue<long>(out var ms)
                ? TimeSpan.FromMilliseconds(ms)
                : null;
            set
            {
                // The cast truncates fractional milliseconds, so 1.9 ms is written as 1; assigning
                // null removes the key instead of writing null.
                if (value is not null)
                    result["ttlMs"] = (long)value.Value.TotalMilliseconds;
                else
                    result.Remove("ttlMs");
            }
        }

        public CacheScope? CacheScope
        {
            get
            {
                if (result["cacheScope"] is not JsonValue value ||
                    !value.TryGetValue<string>(out var raw))
                {
                    return null;
                }

                // Matching is case-insensitive, and any other string, such as shared, reads as no
                // scope.
                if (string.Equals(raw, "public", StringComparison.OrdinalIgnoreCase))
                    return ModelContextProtocol.Protocol.CacheScope.Public;
                if (string.Equals(raw, "private", StringComparison.OrdinalIgnoreCase))
                    return ModelContextProtocol.Protocol.CacheScope.Private;

                return null;
            }
            set
            {
                // Every scope other than public is written as private.
                if (value is not null)
                    result["cacheScope"] = value.Value == ModelContextProtocol.Protocol.CacheScope.Public ? "public" : "private";
                else
                    result.Remove("cacheScope");
            }
        }
    }
}
