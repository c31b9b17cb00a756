using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;

namespace TalroTix.MCP
{
    public static class McpAuthMiddleware
    {
        /// <summary>
        /// The <c>AuthenticationType</c> of the ClaimsIdentity the middleware installs on
        /// HttpContext.User - what makes IsAuthenticated true and AuthenticationType non-null.
        /// </summary>
        public const string AuthenticationType = "CalrorelMcpBearer";

        /// <summary>
        /// Registers hand-written bearer-token authentication in front of the MCP endpoint.
        /// </summary>
        /// <remarks>
        /// The token store is read per request, so a token is live the instant it is created
        /// and refused the instant it is revoked.
        /// </remarks>
        public static void UseMcpBearerAuth(this WebApplication app, string endpoint)
        {
            ArgumentNullException.ThrowIfNull(app);
            // This must be registered before the MCP endpoint is mapped, or requests reach the
            // endpoint without authentication.
            app.Use((Microsoft.AspNetCore.Http.HttpContext context, Func<System.Threading.Tasks.Task> next) => HandleAsync(context, endpoint, next));
        }

        internal static async System.Threading.Tasks.Task HandleAsync(
            Microsoft.AspNetCore.Http.HttpContext context, string endpoint, Func<System.Threading.Tasks.Task> next)
        {
            var path = context.Request.Path.Value ?? string.Empty;

            // Prefix match on the MCP endpoint; the /info probe is guarded as well.
            var isMcp = path.StartsWith(endpoint, StringComparison.OrdinalIgnoreCase)
                || path.Equals("/info", StringComparison.OrdinalIgnoreCase);
            if (!isMcp)
            {
                await next().ConfigureAwait(false);
                return;
            }

            // Any outcome other than Authenticated is refused; the outcome name is logged, but
            // only the generic body is sent to the client.
            var result = McpTokenAuthenticator.Authenticate(context.Request.Headers.Authorization);
            if (result.Outcome != McpAuthOutcome.Authenticated)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                // The Bearer challenge tells clients which scheme to retry with.
                context.Response.Headers.WWWAuthenticate = "Bearer";

                // No token hash and no caller name in the message - this path runs for requests
                // that never authenticated at all.
                await Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning,
                    Station.Logger.Outcome.Fail,
                    nameof(McpAuthMiddleware),
                    "Authenticate",
                    $"MCP request refused ({result.Outcome}) from {context.Connection.RemoteIpAddress?.ToString() ?? "unknown"}.").ConfigureAwait(false);

                await context.Response.WriteAsJsonAsync(new { error = "unauthorized", message = "A broker-issued MCP bearer token is required. Create one with -createMcpToken <username> <token-name>." }).ConfigureAwait(false);
                return;
            }

            // Caller is non-null only when the outcome is Authenticated, which the check above
            // guarantees.
            var caller = result.Caller!;
            context.User = new System.Security.Claims.ClaimsPrincipal(
                new System.Security.Claims.ClaimsIdentity(
                    new[]
                    {
                        new System.Security.Claims.Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", caller.TokenId),
                        new System.Security.Claims.Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", caller.UserName),
                    },
                    AuthenticationType));

            // The caller context is disposed when the pipeline returns, so tool code can see
            // McpCallerContext.Current only within this request.
            using (McpCallerContext.Use(caller))
            {
                await next().ConfigureAwait(false);
            }
        }
    }
}
