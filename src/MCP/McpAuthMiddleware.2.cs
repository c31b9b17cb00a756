using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalroTix.MCP
{
    /// <summary>
    /// Bearer-token gate for the MCP endpoint and /info, run BEFORE the MCP protocol
    /// pipeline. The broker authenticates here: the Authorization header must carry a
    /// broker-issued token (created with -createMcpToken).
    ///
    /// On success the caller is captured in <see cref="McpCallerContext"/> for the duration
    /// of the request, so the DynamicActionToolProvider gates each tool run through the same
    /// ActionManagementRun permission ladder the broker itself uses. Deny-by-default: any
    /// outcome other than authorized → 401, no broker access.
    /// </summary>
    public static class McpAuthMiddleware
    {
        public static void UseMcpBearerAuth(this WebApplication app, string endpoint)
        {
            ArgumentNullException.ThrowIfNull(app);

            app.Use((context, next) => HandleAsync(context, endpoint, next));
        }

        internal static async Task HandleAsync(HttpContext context, string endpoint, Func<Task> next)
        {
            var path = context.Request.Path.Value ?? string.Empty;
            // The match is a case-insensitive prefix, so any path that starts with the endpoint,
            // including longer sibling paths, requires a token.
            bool isMcpPath = path.StartsWith(endpoint, StringComparison.OrdinalIgnoreCase)
                          || path.Equals("/info", StringComparison.OrdinalIgnoreCase);

            if (!isMcpPath)
            {
                // Requests outside the MCP paths pass through with no token check and no caller
                // context.
                await next().ConfigureAwait(false);
                return;
            }

            var result = McpTokenAuthenticator.Authenticate(context.Request.Headers.Authorization);

            if (result.Outcome != McpAuthOutcome.Authorized)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                // The WWW-Authenticate header tells clients that bearer authentication is
                // expected, as RFC 6750 specifies for a 401 response.
                context.Response.Headers.WWWAuthenticate = "Bearer";

                await Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                    nameof(McpAuthMiddleware), nameof(McpTokenAuthenticator.Authenticate),
                    $"MCP request refused ({result.Outcome}) from " +
                    $"{context.Connection.RemoteIpAddress?.ToString() ?? "unknown"}.").ConfigureAwait(false);

                await context.Response.WriteAsJsonAsync(new
                {
                    error = "unauthorized",
                    message = "A broker-issued MCP bearer token is required. Create one with -createMcpToken <username> <token-name>."
                }).ConfigureAwait(false);
                // The pipeline stops here, so a refused request never reaches the MCP handlers or
                // the broker.
                return;
            }

            // hold the caller for the rest of the request so tool runs happen under its identity
            using (McpCallerContext.Use(result.Caller!))
            {
                await next().ConfigureAwait(false);
            }
        }
    }
}
