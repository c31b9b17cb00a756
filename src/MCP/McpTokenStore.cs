using TalroTix.Helpers;
using TalroTix.MQTT;
using TalroTix.Station;
using TalroTix.Users;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.MCP
{
    public static class McpTokenStore
    {
        // Token format: "cfx_mcp_<idChar*8>_<secret>".
        private const string TokenPrefix = "cfx_mcp_";
        private const int IdLength = 8;

        // Unpadded base32 alphabet (RFC 4648) — 8 chars encode exactly 40 bits, so the byte loop
        // below uses every byte's full range without modulo bias.
        private static readonly char[] IdAlphabet = "abcdefghijklmnopqrstuvwxyz234567".ToCharArray();

        private static readonly TimeSpan LastUsedFlushInterval = TimeSpan.FromMinutes(1);
        private static readonly object Gate = new();

        public readonly record struct MintResult(bool Success, string Error, string PlaintextToken, McpTokenRecord Record);
        public readonly record struct VerifyResult(bool Success, string UserName, string TokenId);

        /// <summary>Raised with a token id when that token stops being valid (revoked, or removed with its user),
        /// so sessions opened with it can be closed.</summary>
        public static event Action<string> TokenInvalidated;

        private static Dictionary<string, McpTokenRecord> _byId = new(StringComparer.Ordinal);
        private static bool _loadFailed;
        private static bool _loaded;
        private static DateTime _lastFlushUtc = DateTime.MinValue;

        public static void Load()
        {
            lock (Gate)
            {
                // No file at all is a normal first run: start empty and allow saving.
                if (!File.Exists(StationRuntime.ConfigPathMcpTokens))
                {
                    _byId = new Dictionary<string, McpTokenRecord>(StringComparer.Ordinal);
                    _loadFailed = false;
                    _loaded = true;
                    return;
                }

                try
                {
                    var path = StationRuntime.ConfigPathMcpTokens;

                    // The backup is only consulted when the primary file is unreadable.
                    var tokens = TryReadStoreFile(path);

                    // A null result means unreadable, while an existing file with no tokens yields
                    // an empty list and does not fall back to the backup.
                    if (tokens == null)
                    {
                        var backupPath = BackupPathFor(path);
                        if (File.Exists(backupPath))
                        {
                            tokens = TryReadStoreFile(backupPath);
                            if (tokens != null)
                                Log.Warning("The MCP token store at {Path} was unreadable; recovered {Count} token(s) from the backup at {BackupPath}.", path, tokens.Count, backupPath);
                        }
                    }

                    // Neither file is usable, so the store stays in a failed state and Save
                    // refuses to write until a later Load succeeds.
                    if (tokens == null)
                    {
                        Log.Error("The MCP token store at {Path} exists but could not be read, and no usable backup was found. All MCP requests will be refused until it is repaired or removed; the store will not be overwritten.", path);
                        _loadFailed = true;
                        _loaded = true;
                        return;
                    }

                    // Records with a blank ID are dropped; a duplicate ID throws, which the catch
                    // below turns into a failed load.
                    _byId = tokens.Where(t => !string.IsNullOrWhiteSpace(t.Id)).ToDictionary(t => t.Id, StringComparer.Ordinal);
                    _loadFailed = false;
                    _loaded = true;
                }
                catch (Exception ex)
                {
                    // Keep the in-memory state as it was (not wiped to empty): a transient read failure must not quietly revoke every token.
                    Log.Error(ex, "Failed to load the MCP token store; keeping the previous in-memory state and refusing to persist until the next successful Load()");
                    _loadFailed = true;
                    _loaded = true;
                }
            }
        }

        private static string BackupPathFor(string path)
        {
            // For "tokens.json" in a directory this gives "tokens.bak" in the same directory; the
            // original extension is dropped.
            return Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path) + ".bak");
        }

        /// <summary>
        /// Reads and deserializes one token-store file.
        /// </summary>
        /// <returns>
        /// The tokens on success; <see langword="null" /> if the file cannot be read or its `config` block is missing.
        /// </returns>
        private static List<McpTokenRecord> TryReadStoreFile(string path)
        {
            try
            {
                var file = StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(path);
                if (file?.config == null)
                    return null;

                var data = JsonConvert.DeserializeObject<McpTokenStoreData>(file.config.ToString());
                // A config block with no token list reads as an empty store rather than as a
                // failure.
                return data?.Tokens ?? new List<McpTokenRecord>();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read the MCP token store file at {Path}", path);
                return null;
            }
        }

        private static void EnsureLoaded()
        {
            // Callers already hold Gate; Load takes it again, which the reentrant monitor allows.
            if (!_loaded)
                Load();
        }

        internal static void UnloadForTests()
        {
            lock (Gate)
            {
                _byId = new Dictionary<string, McpTokenRecord>(StringComparer.Ordinal);
                _loadFailed = false;
                _loaded = false;
                _lastFlushUtc = DateTime.MinValue;
            }
        }

        public static MintResult Mint(string userName, string name, int? ttlDays)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return new MintResult(false, "A broker username is required.", null, null);
            if (string.IsNullOrWhiteSpace(name))
                return new MintResult(false, "A token name is required.", null, null);

            var user = MQTTUsers.GetUserByUsername(userName);
            if (user == null)
                return new MintResult(false, $"User '{userName}' not found.", null, null);

            // An explicit argument wins over the configured lifetime; with neither, 0 means the
            // token never expires.
            var ttl = ttlDays ?? Config.MQTTConfig?.Mcp?.TokenLifetimeDays ?? 0;
            if (ttl < 0)
                return new MintResult(false, "Token lifetime in days must be 0 or greater.", null, null);

            lock (Gate)
            {
                EnsureLoaded();

                // A duplicate active name is rejected; the operator revokes the old one first, or picks a distinct name.
                if (_byId.Values.Any(t => !t.Revoked && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return new MintResult(false, $"An active token named '{name}' already exists.", null, null);

                string id;
                // IDs are random, so a collision with an existing ID just draws again.
                do { id = NewId(); } while (_byId.ContainsKey(id));

                var secret = NewSecret();
                var record = new McpTokenRecord
                {
                    Id = id,
                    Name = name,
                    UserName = user.UserName,
                    SecretHash = Hash(secret),
                    CreatedUtc = DateTime.UtcNow,
                    ExpiresUtc = ttl > 0 ? DateTime.UtcNow.AddDays(ttl) : null,
                    Revoked = false
                };

                _byId[id] = record;
                // The record is added before saving so the written file includes it; only a
                // verified save keeps it.
                if (!Save())
                {
                    // Roll back the in-memory state so a failed persist doesn't leave a live-but-unsaved token.
                    _byId.Remove(id);
                    return new MintResult(false, "Failed to persist the new token; it was not saved.", null, null);
                }

                // The plaintext secret is returned only here; the store keeps nothing but its
                // hash, so it cannot be shown again.
                return new MintResult(true, null, TokenPrefix + id + "_" + secret, record);
            }
        }

        public static VerifyResult Verify(string presentedToken)
        {
            if (!TryParse(presentedToken, out var id, out var secret))
                return default;

            McpTokenRecord record;
            lock (Gate)
            {
                EnsureLoaded();
                if (!_byId.TryGetValue(id, out record))
                    return default;
            }

            // A revoked or expired token, or one whose owner no longer exists, never verifies,
            // regardless of whether the secret itself is correct.
            if (record.Revoked)
                return default;
            // An expiry equal to the current instant already counts as expired, the same boundary
            // ActiveCount uses.
            if (record.ExpiresUtc.HasValue && record.ExpiresUtc.Value <= DateTime.UtcNow)
                return default;
            // Both sides are base64 SHA-256 digests of the same length, so the comparison runs in
            // constant time for a stored hash and a presented one.
            if (!FixedTimeEquals(record.SecretHash, Hash(secret)))
                return default;

            var owner = MQTTUsers.GetUserByUsername(record.UserName);
            if (owner == null)
                return default;

            // Only a fully verified token updates its last-used time, so failed attempts never
            // cause a disk write.
            TouchLastUsed(record);
            return new VerifyResult(true, record.UserName, record.Id);
        }

        public static bool Revoke(string idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName))
                return false;

            lock (Gate)
            {
                EnsureLoaded();

                // Match an exact ID first, then an active token by name.
                var record = _byId.Values.FirstOrDefault(t => string.Equals(t.Id, idOrName, StringComparison.Ordinal))
                    ?? _byId.Values.FirstOrDefault(t => !t.Revoked && string.Equals(t.Name, idOrName, StringComparison.OrdinalIgnoreCase));

                if (record == null || record.Revoked)
                    return false;

                record.Revoked = true;
                if (!Save())
                {
                    // Undo the flag so memory keeps matching the file after a failed save.
                    record.Revoked = false;
                    return false;
                }

                TokenInvalidated?.Invoke(record.Id);
                return true;
            }
        }

        public static IReadOnlyList<McpTokenRecord> List(string userName = null)
        {
            lock (Gate)
            {
                EnsureLoaded();
                IEnumerable<McpTokenRecord> source = _byId.Values;
                if (!string.IsNullOrWhiteSpace(userName))
                    source = source.Where(t => string.Equals(t.UserName, userName, StringComparison.OrdinalIgnoreCase));
                // Oldest first; revoked and expired tokens are included.
                return source.OrderBy(t => t.CreatedUtc).ToList();
            }
        }

        public static int ActiveCount()
        {
            var now = DateTime.UtcNow;
            lock (Gate)
            {
                EnsureLoaded();
                // Counts tokens that are neither revoked nor expired at the moment captured before
                // taking the lock.
                return _byId.Values.Count(t => !t.Revoked && (!t.ExpiresUtc.HasValue || t.ExpiresUtc.Value > now));
            }
        }

        public static int RemoveTokensForUser(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return 0;

            lock (Gate)
            {
                EnsureLoaded();
                // Revoked and expired tokens of the user are removed as well, not only active
                // ones.
                var removed = _byId.Values.Where(t => string.Equals(t.UserName, userName, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var token in removed)
                    _byId.Remove(token.Id);

                // Nothing matched, so no file write is needed.
                if (removed.Count == 0)
                    return 0;

                if (!Save())
                {
                    // Restore the removed tokens so a failed persist doesn't silently strip them from this run too.
                    foreach (var token in removed)
                        _byId[token.Id] = token;
                    // Zero is returned on a failed save as well as when nothing matched.
                    return 0;
                }

                foreach (var token in removed)
                    TokenInvalidated?.Invoke(token.Id);
                return removed.Count;
            }
        }

        private static void TouchLastUsed(McpTokenRecord record)
        {
            lock (Gate)
            {
                // The timestamp changes in memory even when the flush below is skipped.
                record.LastUsedUtc = DateTime.UtcNow;
                EnsureLoaded();
                // Coarse-grained flush — rewriting the file on every request would turn every MCP call into a disk
                // write; `LastUsedUtc` is always current in memory and persisted at most once per interval.
                if (DateTime.UtcNow - _lastFlushUtc < LastUsedFlushInterval)
                    return;
                // The flush time moves forward before saving, so a failed save is not retried
                // until the next interval.
                _lastFlushUtc = DateTime.UtcNow;
                Save();
            }
        }

        /// <summary>
        /// Rewrites the whole token-list file, then verifies the write landed before reporting
        /// success — a false return tells the caller to discard the change.
        /// </summary>
        private static bool Save()
        {
            // While the last load failed, every mutation is refused and callers roll back their
            // in-memory change.
            if (_loadFailed)
            {
                Log.Error("Refusing to persist the MCP token store: the last Load() failed to read the existing file, so the in-memory state may not reflect what is on disk. Persisting now could overwrite a good store with an incomplete one.");
                return false;
            }

            var path = StationRuntime.ConfigPathMcpTokens;
            // A snapshot is taken under the caller's lock, so the written file and the
            // verification compare the same records.
            var data = _byId.Values.ToList();
            try
            {
                StationRuntime.CreateOrUpdateConfig(new McpTokenStoreData { Tokens = data }, path, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to persist the MCP token store at {Path}", path);
                return false;
            }

            // A write that threw nothing is still reported as failed unless the file reads back
            // identically.
            return VerifyPersisted(path, data);
        }

        /// <summary>Re-reads what was just written and checks it matches what was intended to land on disk.</summary>
        private static bool VerifyPersisted(string path, List<McpTokenRecord> expected)
        {
            try
            {
                var file = StationRuntime.ReadFromJsonFile<AssetRuntimeConfiguration>(path);
                var back = file?.config == null ? null : JsonConvert.DeserializeObject<McpTokenStoreData>(file.config.ToString());

                // Both lists go through the same serializer, so a match means every record field
                // round-tripped, not just the count.
                var expectedJson = JsonConvert.SerializeObject(expected);
                var backJson = back?.Tokens == null ? null : JsonConvert.SerializeObject(back.Tokens);

                if (!string.Equals(expectedJson, backJson, StringComparison.Ordinal))
                {
                    Log.Error("Failed to persist the MCP token store: reading {Path} back after the write did not match what was saved.", path);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to verify persistence of the MCP token store at {Path}", path);
                return false;
            }
        }

        private static bool TryParse(string presented, out string id, out string secret)
        {
            id = null;
            secret = null;
            if (string.IsNullOrWhiteSpace(presented) || !presented.StartsWith(TokenPrefix, StringComparison.Ordinal))
                return false;

            // Remainder: "<idChar*8>_<secret>" — the ID alphabet has no `_`, so the first `_` after the prefix
            // is the separator even though the secret itself may contain `_`.
            var rest = presented.Substring(TokenPrefix.Length);
            var sep = rest.IndexOf('_');
            // The separator must sit exactly at index 8, so an ID of any other length is refused;
            // a separator as the last character would leave an empty secret.
            if (sep != IdLength || sep == rest.Length - 1)
                return false;

            id = rest.Substring(0, sep);
            secret = rest.Substring(sep + 1);
            // An ID of eight characters that are not from the ID alphabet still parses here; it
            // simply finds no record in the lookup.
            return secret.Length > 0;
        }

        private static string NewId()
        {
            // 8 chars from the 32-char base32 alphabet — the ID never authenticates on its own; the secret hash does.
            Span<byte> bytes = stackalloc byte[IdLength];
            RandomNumberGenerator.Fill(bytes);
            var chars = new char[IdLength];
            // Each random byte picks one character; 256 is a multiple of 32, so every character is
            // equally likely.
            for (var i = 0; i < IdLength; i++)
                chars[i] = IdAlphabet[bytes[i] % IdAlphabet.Length];
            return new string(chars);
        }

        private static string NewSecret()
        {
            // 256 bits of entropy, base64url-encoded without padding so it stays a single shell-safe token segment.
            Span<byte> bytes = stackalloc byte[32];
            RandomNumberGenerator.Fill(bytes);
            var base64 = Convert.ToBase64String(bytes);
            // 32 bytes give 44 base64 characters with one "=" pad, leaving a 43-character secret.
            return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        private static string Hash(string secret)
        {
            // Unsalted SHA-256 is enough here because the secret is 256 random bits, not a
            // user-chosen password.
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
            return Convert.ToBase64String(digest);
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            // A record without a stored hash never matches.
            if (a == null || b == null) return false;
            var ab = Encoding.UTF8.GetBytes(a);
            var bb = Encoding.UTF8.GetBytes(b);
            return CryptographicOperations.FixedTimeEquals(ab, bb);
        }
    }
}
