using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TalroTix.Station;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Text.Json;

namespace TalroTix.MCP;

/// <summary>
/// Enforces <see cref="McpSessionGovernor"/> on the MCP endpoint and ties each request's lifetime to
/// its token's. Registered before the generated MCP endpoint so an over-quota <c>initialize</c> is
/// answered here and never reaches a session.
/// </summary>
/// <remarks>
/// A request without a token is forwarded untracked: a missing token is the authentication
/// layer's refusal to make.
/// </remarks>
public static class McpSessionLimitsMiddleware
{
    public const string SessionIdHeader = "Mcp-Session-Id";

    /// <summary>JSON-RPC "server error"; <c>-32600</c> would mean the request itself was malformed.</summary>
    public const int RateLimitedErrorCode = -32029;

    public static void UseMcpSessionLimits(this WebApplication app, string endpoint, McpSessionGovernor governor)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(governor);

        // The endpoint string is matched as a case-insensitive prefix of the request path.
        app.Use((context, next) => HandleAsync(context, endpoint, governor, next));
    }

    internal static async Task HandleAsync(HttpContext context, string endpoint, McpSessionGovernor governor, Func<Task> next)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        var tokenId = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // Requests outside the endpoint or without a NameIdentifier claim pass through untouched
        // and untracked.
        if (!path.StartsWith(endpoint, StringComparison.OrdinalIgnoreCase) || tokenId == null)
        {
            await next().ConfigureAwait(false);
            return;
        }

        var request = context.Request;
        // An empty header value counts as absent.
        bool hasSessionId = !string.IsNullOrEmpty(request.Headers[SessionIdHeader]);

        // The body is read when it alone marks the request as an `initialize`: a POST carrying an
        // `Mcp-Session-Id` is a non-initialize message for a session that should already exist.
        if (HttpMethods.IsPost(request.Method) && !hasSessionId)
        {
            var (isInitialize, id) = await ReadInitializeAsync(request).ConfigureAwait(false);
            if (isInitialize)
            {
                // The slot is held for the whole downstream call and released when this block
                // exits, so Pending covers the time until the session registers.
                using var admission = governor.TryAdmitInitialize(tokenId);
                if (!admission.Admitted)
                {
                    await RefuseAsync(context, governor, admission, id).ConfigureAwait(false);
                }
                else
                {
                    // An initialize is tracked as a plain request, never as a stream, so it gets
                    // no lifetime limit.
                    await RunTrackedAsync(context, governor, tokenId, isStream: false, next).ConfigureAwait(false);
                }

                return;
            }
        }

        // Only GET is treated as a server stream and given the lifetime limit.
        await RunTrackedAsync(context, governor, tokenId, HttpMethods.IsGet(request.Method), next).ConfigureAwait(false);
    }

    private static async Task RunTrackedAsync(HttpContext context, McpSessionGovernor governor, string tokenId, bool isStream, Func<Task> next)
    {
        var original = context.RequestAborted;
        using var tracked = governor.TrackRequest(tokenId, isStream, original);

        // Downstream code sees the tracked token, so token close or stream expiry cancels its
        // work; the original is restored afterwards for the rest of the pipeline.
        context.RequestAborted = tracked.Token;

        try
        {
            await next().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (tracked.Token.IsCancellationRequested && !original.IsCancellationRequested)
        {
            // the lifetime or a token close ended the work; the client is still connected
        }
        finally
        {
            context.RequestAborted = original;
        }
    }

    /// <summary>
    /// Classifies a POST body without consuming it. The body is buffered so the generated endpoint can
    /// read it again from the start.
    /// </summary>
    internal static async Task<(bool IsInitialize, JsonNode? Id)> ReadInitializeAsync(HttpRequest request)
    {
        // Buffering lets the body be rewound; the finally block resets Position to 0 on every
        // path, including parse failure.
        request.EnableBuffering();
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body, cancellationToken: request.HttpContext.RequestAborted).ConfigureAwait(false);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return (false, null);

            bool isInitialize = false;
            JsonNode? id = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.NameEquals("method") && property.Value.ValueKind == JsonValueKind.String
                    && property.Value.ValueEquals("initialize"))
                    isInitialize = true;
                else if (property.NameEquals("id") && property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    id = JsonNode.Parse(property.Value.GetRawText());
            }

            return (isInitialize, id);
        }
        catch (JsonException)
        {
            // Not JSON. The generated endpoint owns the parse error.
            return (false, null);
        }
        finally
        {
            request.Body.Position = 0;
        }
    }

    private static async Task RefuseAsync(HttpContext context, McpSessionGovernor governor, McpSessionGovernor.Admission admission, JsonNode? id)
    {
        var retryAfter = admission.RetryAfter;
        // Rounded up so the advertised wait is never shorter than the real one; e.g. 14.2 s
        // becomes 15.
        int seconds = (int)Math.Ceiling(retryAfter.TotalSeconds);
        var message = admission.Refusal == McpSessionGovernor.Refusal.TooManySessions
            ? $"This token already holds {governor.MaxSessionsPerToken} MCP sessions, the most allowed. Close one (DELETE) or let one expire, then retry."
            : $"This token started {governor.MaxInitializePerMinute} MCP sessions in the last minute, the most allowed. Retry after {seconds} s.";

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Fail, "McpSessionLimits", "Initialize",
            $"MCP initialize refused ({admission.Refusal}) from {context.Connection.RemoteIpAddress?.ToString() ?? "unknown"}.").ConfigureAwait(false);

        context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        // The header and retry_after_seconds in the body carry the same value.
        context.Response.Headers.RetryAfter = seconds.ToString(CultureInfo.InvariantCulture);
        context.Response.ContentType = "application/json";

        var error = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject
            {
                ["code"] = RateLimitedErrorCode,
                ["message"] = message,
                ["data"] = new JsonObject
                {
                    ["reason"] = admission.Refusal == McpSessionGovernor.Refusal.TooManySessions
                        ? "too_many_sessions" : "too_many_initializes",
                    ["retry_after_seconds"] = seconds,
                },
            },
        };

        await context.Response.WriteAsync(error.ToJsonString(), context.RequestAborted).ConfigureAwait(false);
    }
}
