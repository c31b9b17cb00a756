using System.Collections.Generic;

namespace TalroTix.MCP;

/// <summary>
/// One minted MCP access token. Only the hash of the secret is ever stored - the plaintext
/// is returned to the caller exactly once, at mint time, and is unrecoverable afterwards.
/// </summary>
public sealed class McpTokenRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Only this hash is kept; the plaintext cannot be rebuilt from a stored record.
    /// </summary>
    public string SecretHash { get; set; } = string.Empty;
    public System.DateTime CreatedUtc { get; set; }
    /// <summary>
    /// A null value means the token never expires.
    /// </summary>
    public System.DateTime? ExpiresUtc { get; set; }
    /// <summary>
    /// A revoked record is kept rather than removed, so it still appears in listings.
    /// </summary>
    public bool Revoked { get; set; }
    public System.DateTime? LastUsedUtc { get; set; }
}

/// <summary>
/// The stored shape of the MCP token register, which holds
/// minted <see cref="McpTokenRecord"/>s.
/// </summary>
public sealed class McpTokenStoreData
{
    public List<McpTokenRecord> Tokens { get; set; } = new();
}
