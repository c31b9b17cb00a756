namespace TalroTix.MCP;

/// <summary>
/// The authenticated identity behind a bearer-authenticated MCP request.
/// </summary>
/// <remarks>
/// It carries what the server needs to evaluate the caller against the
/// broker's permission rules: no raw token and no credential.
/// </remarks>
/// <param name="UserName">
/// The broker user the token belongs to.
/// </param>
/// <param name="TokenId">
/// The identifier of the presented token, never the token itself.
/// </param>
public sealed record McpCaller(string UserName, string TokenId);
