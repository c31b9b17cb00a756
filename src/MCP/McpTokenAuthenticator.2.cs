using System;

namespace TalroTix.MCP;

/// <summary>
/// The result of attempting to authenticate an MCP request. A discriminated union:
/// ask <see cref="Outcome"/>, never compare strings.
/// </summary>
public readonly record struct McpAuthResult(McpAuthOutcome Outcome, McpCaller? Caller);

/// <summary>
/// Resolves an HTTP <c>Authorization</c> header into an <see cref="McpCaller"/> by
/// verifying the presented bearer token against the broker's MCP token register.
/// </summary>
/// <remarks>
/// <para>
/// The caller name is read from the matched <see cref="McpTokenStore"/> record only;
/// nothing else a client sends is consulted. See <seealso cref="McpCaller"/>.
/// </para>
/// <para>
/// A strict <c>Authorization: Bearer &lt;token&gt;</c> header is required.
/// </para>
/// </remarks>
public static class McpTokenAuthenticator
{
    private const string BearerPrefix = "Bearer ";

    /// <summary>
    /// Authenticates the given <c>Authorization</c> header value.
    /// </summary>
    /// <param name="authorizationHeader">
    /// The full header value, e.g. <c>"Bearer mcp_abc123..."</c>. May be <c>null</c> or empty.
    /// </param>
    public static McpAuthResult Authenticate(string? authorizationHeader)
    {
        // The "Bearer " prefix, including its space, is matched case-insensitively. A header
        // without that space, or using another scheme, counts as missing credentials, not invalid
        // ones.
        if (string.IsNullOrWhiteSpace(authorizationHeader)
            || !authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return new McpAuthResult(McpAuthOutcome.MissingCredentials, null);
        }

        // Surrounding whitespace is trimmed, so "Bearer    " with nothing after it yields an empty
        // token and is reported as missing credentials.
        var presentedToken = authorizationHeader[BearerPrefix.Length..].Trim();
        if (presentedToken.Length == 0)
        {
            return new McpAuthResult(McpAuthOutcome.MissingCredentials, null);
        }

        // Only a verified store record supplies the user name; McpCaller is never built from
        // request data.
        var verification = McpTokenStore.Verify(presentedToken);
        if (!verification.Success)
        {
            return new McpAuthResult(McpAuthOutcome.InvalidCredentials, null);
        }

        var caller = new McpCaller(verification.UserName!, verification.TokenId);
        return new McpAuthResult(McpAuthOutcome.Authenticated, caller);
    }
}
