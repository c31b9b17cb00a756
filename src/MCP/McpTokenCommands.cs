/*
 * Console commands that mint, list and revoke MCP access tokens by calling McpTokenStore and
 * wrapping each outcome in a CommandResult. Each command splits its raw argument on spaces with
 * Split, checks the parts, calls the store, and on success serializes a JSON object into Message.
 * Failures go through Fail with a plain-text message instead. Times in replies are formatted by
 * Stamp. Revoke first resolves the argument to a record with FindActive and then asks the store to
 * revoke it.
 */
using System.Text.Json;
using TalroTix.Commands;
using Serilog;

namespace TalroTix.MCP;

/// <summary>
/// Console commands for the MCP access tokens — mint, revoke and list.
/// <para>
/// The plaintext bearer token appears only in the reply of the mint command.
/// </para>
/// </summary>
public static class McpTokenCommands
{
    /// <summary>
    /// Mints an MCP access token bound to the named user.
    /// </summary>
    /// <param name="argument">
    /// <c>&lt;username&gt; &lt;token-name&gt; [ttlDays]</c> — <c>ttlDays</c> omitted for a
    /// non-expiring token.
    /// </param>
    public static CommandResult CreateTokenCommand(string argument)
    {
        // Parts are space-separated, so a token name cannot contain spaces; parts beyond the third
        // are ignored.
        var parts = Split(argument);
        if (parts.Length < 2)
        {
            return Fail("Usage: -createMcpToken <username> <token-name> [ttlDays]");
        }

        var username = parts[0];
        var tokenName = parts[1];

        int? ttlDays = null;
        if (parts.Length >= 3)
        {
            // Non-numeric or negative ttl values are refused before the store is called, so "alice
            // ci 30" passes 30 while "alice ci -1" fails here.
            if (!int.TryParse(parts[2], out var ttl) || ttl < 0)
            {
                return Fail($"ttlDays '{parts[2]}' must be a whole number of days, 0 or greater.");
            }
            ttlDays = ttl;
        }

        var result = McpTokenStore.Mint(username, tokenName, ttlDays);
        if (!result.Success)
        {
            return Fail(result.Error ?? "Failed to mint MCP token.");
        }

        // A successful result that carries no record is still treated as a failure, so the reply
        // below never reads a null record.
        var record = result.Record;
        if (record == null)
        {
            return Fail("Failed to mint MCP token.");
        }

        var expires = record.ExpiresUtc.HasValue ? Stamp(record.ExpiresUtc.Value) : "never";

        // This warning is logged on every successful mint, whatever the transport, and records the
        // token id and user but not the secret.
        Log.Warning(
            "MCP token {TokenId} was minted for user {UserName}. If this command arrived over MQTT, the reply carrying the secret was published to $SYS/Calrorel/Command/Output, which every subscriber permitted by AllowSubscribeCommandOutput can read. Revoke it with -revokeMcpToken {TokenId} if that audience is wider than intended.",
            record.Id, record.UserName, record.Id);

        var message =
            $"MCP token '{record.Name}' created for user '{record.UserName}' " +
            $"(id {record.Id}, expires {expires}). " +
            $"Store it now — it cannot be shown again: {result.PlaintextToken}" +
            " — NOTE: if you sent this over MQTT, this reply went to $SYS/Calrorel/Command/Output and any subscriber allowed there has seen the token. Revoke with -revokeMcpToken " +
            record.Id + " if that is not acceptable.";

        // The plaintext token appears twice in the JSON reply: inside the message text and as its
        // own token field.
        return new CommandResult
        {
            Success = true,
            EntityName = record.Name,
            EntityType = "McpToken",
            Message = JsonSerializer.Serialize(new
            {
                message,
                token = result.PlaintextToken,
                id = record.Id,
                name = record.Name,
                username = record.UserName,
                expires
            })
        };
    }

    /// <summary>Lists MCP tokens, optionally narrowed to one user. Hashes are never listed.</summary>
    /// <param name="argument">Optional <c>[username]</c>.</param>
    public static CommandResult ListTokensCommand(string argument)
    {
        var parts = Split(argument);
        var username = parts.Length == 0 ? null : parts[0];

        // An empty argument gives a null username, which lists the tokens of every user.
        var tokens = McpTokenStore.List(username);
        var entries = tokens.Select(ToMetadata).ToArray();

        string message;
        if (entries.Length == 0)
        {
            message = username == null
                ? "No MCP tokens. Create one with -createMcpToken <username> <token-name>."
                : $"No MCP tokens for user '{username}'.";
        }
        else
        {
            message = username == null
                ? $"Listed {entries.Length} MCP token(s)."
                : $"Listed {entries.Length} MCP token(s) for user '{username}'.";
        }

        // The username key is added to the JSON only when the list was narrowed to one user.
        return new CommandResult
        {
            Success = true,
            EntityType = "McpToken",
            EntityName = username,
            Message = username == null
                ? JsonSerializer.Serialize(new { message, tokens = entries, count = entries.Length })
                : JsonSerializer.Serialize(new { message, tokens = entries, count = entries.Length, username })
        };
    }

    /// <summary>
    /// Revokes an MCP token by its id or, failing that, by its name (matched case-insensitively
    /// among the tokens that are not revoked).
    /// </summary>
    /// <param name="argument">The token id (exact) or name.</param>
    public static CommandResult RevokeTokenCommand(string argument)
    {
        var parts = Split(argument);
        if (parts.Length < 1)
        {
            return Fail("Usage: -revokeMcpToken <token-id|token-name>");
        }

        var idOrName = parts[0];
        // The lookup and the store's revoke must both succeed, and either failing gives the same
        // reply. The store receives the raw argument, while the reply reports the id, name and
        // user of the record found here.
        var token = FindActive(idOrName);
        if (token == null || !McpTokenStore.Revoke(idOrName))
        {
            return Fail($"No active MCP token matching '{idOrName}'.");
        }

        return new CommandResult
        {
            Success = true,
            EntityName = token.Name,
            EntityType = "McpToken",
            Message = JsonSerializer.Serialize(new
            {
                message = $"MCP token '{token.Name}' revoked.",
                id = token.Id,
                name = token.Name,
                username = token.UserName,
                status = "revoked"
            })
        };
    }

    /// <summary>
    /// A null argument is treated as empty, so every command gets zero parts instead of throwing.
    /// </summary>
    private static string[] Split(string argument)
        => (argument ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();

    /// <summary>
    /// Formats to whole seconds; the T and Z are literal characters, and the value is written
    /// without any time-zone conversion.
    /// </summary>
    private static string Stamp(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static McpTokenRecord? FindActive(string idOrName)
    {
        var tokens = McpTokenStore.List(null);
        // An exact, case-sensitive id match is tried first across all tokens. Only if no id
        // matches is the name compared case-insensitively among tokens that are not revoked, and
        // the first hit in list order wins.
        return tokens.FirstOrDefault(t => string.Equals(t.Id, idOrName, StringComparison.Ordinal))
            ?? tokens.FirstOrDefault(t => !t.Revoked && string.Equals(t.Name, idOrName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Revoked takes precedence over expiry, so a revoked token past its expiry reports revoked.
    /// Expiry is compared with the current UTC time, so an expiry equal to now already reads
    /// expired.
    /// </summary>
    private static object ToMetadata(McpTokenRecord t) => new
    {
        id = t.Id,
        name = t.Name,
        username = t.UserName,
        created = Stamp(t.CreatedUtc),
        expires = t.ExpiresUtc.HasValue ? Stamp(t.ExpiresUtc.Value) : "never",
        lastUsed = t.LastUsedUtc.HasValue ? Stamp(t.LastUsedUtc.Value) : "never",
        status = t.Revoked ? "revoked" : t.ExpiresUtc.HasValue && t.ExpiresUtc.Value <= DateTime.UtcNow ? "expired" : "active"
    };

    /// <summary>
    /// The message goes into both Message and the single entry of Errors, and EntityName and
    /// EntityType are left unset.
    /// </summary>
    private static CommandResult Fail(string message) => new()
    {
        Success = false,
        Message = message,
        Errors = [message]
    };
}
