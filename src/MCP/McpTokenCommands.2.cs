/*
 * Implements the MCP token broker commands. Each takes one space-separated argument string, parses
 * it with Split and returns a CommandResult whose Message is a JSON object. Creating and revoking
 * go through McpTokenStore.Mint and Revoke, while listing and the id-or-name lookup read
 * McpTokenStore.List. Only the create reply includes the plaintext secret; listings pass each
 * record through ToMetadata. Every failure is built by Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TalroTix.Commands;

namespace TalroTix.MCP;

/// <summary>
/// The three <c>-createMcpToken</c>/<c>-listMcpTokens</c>/<c>-revokeMcpToken</c> broker
/// commands, which mint, list and revoke MCP tokens.
/// </summary>
public static class McpTokenCommands
{
    public static CommandResult CreateTokenCommand(string argument)
    {
        var parts = Split(argument);
        // The user name and token name are required and positional, and any word after the third
        // is ignored. Example: "alice ci-bot 30" mints a token named ci-bot for alice with a ttl
        // of 30 days.
        if (parts.Length < 2)
            return Fail("Usage: -createMcpToken <username> <token-name> [ttlDays]");

        int? ttlDays = null;
        if (parts.Length >= 3)
        {
            // Zero is accepted and passed to Mint as is. A negative or non-numeric value stops the
            // command before anything is minted. Leaving ttlDays out passes null.
            if (!int.TryParse(parts[2], out var ttl) || ttl < 0)
                return Fail($"ttlDays '{parts[2]}' must be a whole number of days, 0 or greater.");
            ttlDays = ttl;
        }

        var mint = McpTokenStore.Mint(parts[0], parts[1], ttlDays);
        if (!mint.Success)
            return Fail(mint.Error ?? "Failed to mint MCP token.");

        // A successful mint that returns no record is still reported as a failure, so the reply
        // below can rely on record.
        var record = mint.Record;
        if (record is null)
            return Fail("Failed to mint MCP token.");

        // Expires reads "never" when the stored record has no expiry.
        var expires = record.ExpiresUtc.HasValue
            ? record.ExpiresUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ")
            : "never";

        // The reply built below carries the raw secret (PlaintextToken). When this command
        // arrives over MQTT the reply is published to $SYS/Calrorel/Command/Output, which
        // any admin client subscribed there reads. Surface that fact at mint time.
        Serilog.Log.Warning(
            "MCP token {TokenId} was minted for user {UserName}. " +
            "If this command arrived over MQTT, the reply carrying the secret was published to " +
            "$SYS/Calrorel/Command/Output, which every subscriber permitted by " +
            "AllowSubscribeCommandOutput can read. Revoke it with -revokeMcpToken {TokenId} if " +
            "that audience is wider than intended.",
            record.Id, record.UserName, record.Id);

        // The secret appears twice in the reply: inside this message text and again as the
        // separate PlaintextToken field.
        var message = $"MCP token '{record.Name}' created for user '{record.UserName}' " +
                      $"(id {record.Id}, expires {expires}). " +
                      $"Store it now — it cannot be shown again: {mint.PlaintextToken} — " +
                      $"NOTE: if you sent this over MQTT, this reply went to " +
                      $"$SYS/Calrorel/Command/Output and any subscriber allowed there has seen " +
                      $"the token. Revoke with -revokeMcpToken {record.Id} if that is not " +
                      $"acceptable.";

        return new CommandResult
        {
            Success = true,
            EntityName = record.Name,
            EntityType = "McpToken",
            // Shaped to the console CreateMcpToken tool's documented {Message,PlaintextToken,Id,...} shape.
            Message = JsonSerializer.Serialize(new
            {
                Message = message,
                PlaintextToken = mint.PlaintextToken,
                record.Id,
                record.Name,
                record.UserName,
                Expires = expires
            })
        };
    }

    public static CommandResult ListTokensCommand(string argument)
    {
        var parts = Split(argument);
        // Only the first word is used, as a user filter. With no argument, the list covers every
        // user.
        string? userName = parts.Length > 0 ? parts[0] : null;

        var tokens = McpTokenStore.List(userName);
        var metadata = tokens.Select(ToMetadata).ToArray();

        string resultMessage;
        if (metadata.Length == 0)
        {
            resultMessage = userName is null
                ? "No MCP tokens. Create one with -createMcpToken <username> <token-name>."
                : $"No MCP tokens for user '{userName}'.";
        }
        else
        {
            resultMessage = userName is null
                ? $"Listed {metadata.Length} MCP token(s)."
                : $"Listed {metadata.Length} MCP token(s) for user '{userName}'.";
        }

        // With a userName the payload also carries a UserName; without one it doesn't.
        return new CommandResult
        {
            Success = true,
            EntityType = "McpToken",
            EntityName = userName,
            Message = userName is null
                ? JsonSerializer.Serialize(new { Message = resultMessage, Tokens = metadata, Count = metadata.Length })
                : JsonSerializer.Serialize(new { Message = resultMessage, Tokens = metadata, Count = metadata.Length, UserName = userName })
        };
    }

    public static CommandResult RevokeTokenCommand(string argument)
    {
        var parts = Split(argument);
        if (parts.Length < 1)
            return Fail("Usage: -revokeMcpToken <token-id|token-name>");

        var idOrName = parts[0];
        // The record is looked up first so its name and user can be reported, but the revoke
        // itself is given the original idOrName. Both steps must succeed, or the single no-match
        // message is returned.
        var target = FindActive(idOrName);
        if (target is null || !McpTokenStore.Revoke(idOrName))
            return Fail($"No active MCP token matching '{idOrName}'.");

        return new CommandResult
        {
            Success = true,
            EntityName = target.Name,
            EntityType = "McpToken",
            // Shaped to the console RevokeMcpToken tool's documented {Id,Name,UserName,Status,Message} shape.
            Message = JsonSerializer.Serialize(new
            {
                Message = $"MCP token '{target.Name}' revoked.",
                Id = target.Id,
                target.Name,
                target.UserName,
                Status = "revoked"
            })
        };
    }

    /// <summary>
    /// Splits on the space character only, then trims each piece and drops empty ones. So "alice
    /// ci-bot" gives two parts, and a null or empty argument gives none.
    /// </summary>
    private static string[] Split(string? argument)
    {
        return (argument ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Formats to the second with a literal Z suffix, without converting the value's time zone.
    /// </summary>
    private static string Stamp(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>
    /// Resolves a token by exact id first, then by case-insensitive name among non-revoked tokens.
    /// </summary>
    private static McpTokenRecord? FindActive(string idOrName)
    {
        // An id match is searched across the whole returned list with no Revoked filter; only the
        // name fallback skips revoked tokens. Ids are compared case-sensitively, names are not.
        var active = McpTokenStore.List(userName: null);
        return active.FirstOrDefault(t => string.Equals(t.Id, idOrName, StringComparison.Ordinal))
               ?? active.FirstOrDefault(t => !t.Revoked && string.Equals(t.Name, idOrName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Never returns the hash - the plaintext is only ever shown at mint time.</summary>
    private static object ToMetadata(McpTokenRecord t) => new
    {
        t.Id,
        t.Name,
        t.UserName,
        Created = Stamp(t.CreatedUtc),
        Expires = t.ExpiresUtc.HasValue ? Stamp(t.ExpiresUtc.Value) : "never",
        LastUsed = t.LastUsedUtc.HasValue ? Stamp(t.LastUsedUtc.Value) : "never",
        Status = t.Revoked
            ? "revoked"
            : (t.ExpiresUtc.HasValue && t.ExpiresUtc.Value <= DateTime.UtcNow ? "expired" : "active")
    };

    /// <summary>
    /// Errors holds the same single message as Message.
    /// </summary>
    private static CommandResult Fail(string message) => new()
    {
        Success = false,
        Message = message,
        Errors = new List<string> { message }
    };
}
