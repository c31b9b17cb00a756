namespace TalroTix.MCP;

/// <summary>Outcome of authenticating an MCP request by bearer token.</summary>
/// <param name="Outcome">What happened.</param>
/// <param name="Caller">The verified caller when <see cref="Outcome"/> is authenticated.</param>
public readonly record struct McpAuthResult(McpAuthOutcome Outcome, McpCaller? Caller);

/// <summary>
/// Authenticates an MCP HTTP request from its <c>Authorization</c> header. The Bearer token is
/// verified against <see cref="McpTokenStore"/>.
/// </summary>
public static class McpTokenAuthenticator
{
    private const string BearerPrefix = "Bearer ";

    /// <summary>
    /// Authenticates an <c>Authorization</c> header value. The scheme is matched case-insensitively;
    /// the token is trimmed and verified against the MCP token store.
    /// </summary>
    /// <param name="authorizationHeader">The raw <c>Authorization</c> header value, if any.</param>
    /// <returns>Authentication outcome plus the verified caller when successful.</returns>
    public static McpAuthResult Authenticate(string? authorizationHeader)
    {
        if (string.IsNullOrWhiteSpace(authorizationHeader)
            || !authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return new McpAuthResult(McpAuthOutcome.MissingCredentials, null);
        }

        // Slicing at the prefix length is sound because the check above proved the header starts
        // with "Bearer " in any letter case. For example, "bearer abc " yields "abc".
        var token = authorizationHeader[BearerPrefix.Length..].Trim();
        // A header holding only the scheme and spaces trims to empty. It is reported as missing
        // credentials, not invalid ones.
        if (token.Length == 0)
        {
            return new McpAuthResult(McpAuthOutcome.MissingCredentials, null);
        }

        var verified = McpTokenStore.Verify(token);
        if (!verified.Success)
        {
            // Every verification failure maps to this single outcome, so the result does not tell
            // an unknown token apart from a revoked or expired one.
            return new McpAuthResult(McpAuthOutcome.InvalidCredentials, null);
        }

        return new McpAuthResult(McpAuthOutcome.Authenticated,
            new McpCaller(verified.UserName, verified.TokenId));
    }
}
