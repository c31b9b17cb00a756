namespace TalroTix.MCP;

/// <summary>A persisted, revocable MCP access token bound to one broker user.</summary>
public sealed class McpTokenRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Only a hash of the secret is persisted. The plaintext exists solely in the mint reply.
    /// </summary>
    public string SecretHash { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Null means the token never expires.
    /// </summary>
    public DateTime? ExpiresUtc { get; set; }
    /// <summary>
    /// Null is listed as "never" used.
    /// </summary>
    public DateTime? LastUsedUtc { get; set; }
    public bool Revoked { get; set; }
}

/// <summary>Container for a set of MCP token records.</summary>
public sealed class McpTokenStoreData
{
    public List<McpTokenRecord> Tokens { get; set; } = [];
}
