namespace TalroTix.MCP;

/// <summary>Authentication outcome (D5). The carrier (HTTP header vs TLS peer presentation) is
/// the composition root's business; the outcome each carrier produces is this same honest set.</summary>
public enum McpAuthOutcome { Authenticated, MissingCredentials, InvalidCredentials }
