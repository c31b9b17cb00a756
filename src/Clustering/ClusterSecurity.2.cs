using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Helpers for the application-level authenticity layer that sits ON TOP of the MQTT
    /// authentication configured by <see cref="ClusterConfiguration"/>.
    ///
    /// Why a separate layer is needed:
    ///  - Cluster envelopes are plain MQTT messages. Without a framework-level MAC, anyone who can
    ///    authenticate to the broker could publish forged cluster envelopes and disturb cluster state.
    ///  - Cluster/replication envelopes carry an HMAC-SHA256 tag computed with a key derived
    ///    from <see cref="ClusterConfiguration.SharedSecret"/>. When no shared secret is configured a
    ///    warning is logged at configuration time so operators know they are relying solely on MQTT
    ///    credentials for cluster-internal integrity.
    ///
    /// MAC derivation:
    ///   tag = HMAC_SHA256(key = UTF8(sharedSecret), data)
    /// Tag length is exactly 32 bytes (256 bits).
    /// </summary>
    public static class ClusterSecurity
    {
        /// <summary>Process-wide active configuration. When null the layer is inactive.</summary>
        private static volatile ClusterConfiguration? _config;

        /// <summary>True when a cluster configuration has been supplied through <see cref="Configure"/>.</summary>
        public static bool IsActive => _config != null;

        /// <summary>Configured shared secret, or null when the layer is inactive.</summary>
        public static string? SharedSecret => _config?.SharedSecret;

        /// <summary>
        /// Activate the integrity layer from a configuration. Logs a warning when the secret is
        /// empty so operators know envelopes are then authenticated only by the MQTT account.
        /// </summary>
        public static void Configure(ClusterConfiguration config)
        {
            // The configuration is stored before the warning, so the layer is active even when the
            // secret is empty.
            _config = config;
            // A null configuration deactivates the layer without logging anything.
            if (config != null && string.IsNullOrEmpty(config.SharedSecret))
            {
                // Log a warning so this is never silent.
                Serilog.Log.Warning(
                    "ClusterSecurity: Cluster.SharedSecret is not set. Cluster and replication envelopes are then authenticated only by " +
                    "the data-plane MQTT account; set a shared secret (CALROREL_CLUSTER_SHARED_SECRET) so every envelope is HMAC-verified.");
            }
        }

        /// <summary>Deactivate the layer (used by tests and cluster shutdown).</summary>
        public static void Reset() => _config = null;

        /// <summary>
        /// True when the given MQTT user name is this node's configured cluster data-plane peer
        /// account (DataPlaneUsername), compared ordinally.
        /// </summary>
        public static bool IsClusterPeerUser(string? userName)
        {
            var cfg = _config;
            // An unset peer user name never matches, so no account, including one with an empty
            // name, is treated as the cluster peer.
            return cfg != null && !string.IsNullOrEmpty(cfg.DataPlaneUsername)
                   && string.Equals(userName, cfg.DataPlaneUsername, StringComparison.Ordinal);
        }

        /// <summary>Environment variable (truthy = "true") that opts a third-party client back
        /// into a broker-reserved client id. Off by default (see
        /// <see cref="IsReservedClientId"/>).</summary>
        public const string AllowReservedClientIdsEnv = "CALROREL_ALLOW_RESERVED_CLIENT_IDS";

        /// <summary>Whether the reserved client id opt-in is set, read once per process.</summary>
        private static readonly System.Lazy<bool> AllowReservedIds = new(()
            => bool.TryParse(Environment.GetEnvironmentVariable(AllowReservedClientIdsEnv), out var b) && b);

        /// <summary>
        /// True when a connecting MQTT client is asking for a broker-reserved client id. Such ids
        /// carry broker-internal identity, so a third party claiming one could impersonate the
        /// broker's own clients. This is NOT a cryptographic proof — it is a blocklist against the
        /// broker's reserved ids. Rejected unless the <see cref="AllowReservedClientIdsEnv"/> opt-in is set.
        /// </summary>
        public static bool IsReservedClientId(string? clientId)
            => !AllowReservedIds.Value && TalroTix.Helpers.BrokerMqttClientIds.IsBrokerInternal(clientId);

        /// <summary>
        /// Compute a 32-byte HMAC-SHA256 over canonical cluster data, using the one-shot
        /// <c>HashData(key, data)</c> so no hasher instance is created.
        /// </summary>
        public static byte[] ComputeTag(string secret, ReadOnlySpan<byte> data)
        {
            // A null secret is hashed as an empty key instead of throwing; this one-shot form
            // allocates the 32-byte result.
            var key = System.Text.Encoding.UTF8.GetBytes(secret ?? string.Empty);
            return HMACSHA256.HashData(key, data);
        }

        /// <summary>
        /// Compute the 32-byte HMAC-SHA256 tag into <paramref name="destination"/>, with no
        /// allocation beyond the key bytes.
        /// </summary>
        public static void ComputeTag(string secret, ReadOnlySpan<byte> data, Span<byte> destination)
        {
            // The destination must hold at least TagSize bytes; the key is still encoded fresh on
            // every call.
            var key = System.Text.Encoding.UTF8.GetBytes(secret ?? string.Empty);
            HMACSHA256.HashData(key, data, destination);
        }

        /// <summary>
        /// Size in bytes of the HMAC-SHA256 tag produced by <see cref="ComputeTag(string,System.ReadOnlySpan{byte})"/>
        /// and expected by <see cref="VerifyTag(System.Collections.Generic.IEnumerable{string},System.ReadOnlySpan{byte},System.ReadOnlySpan{byte})"/>.
        /// </summary>
        public const int TagSize = 32;

        /// <summary>
        /// Verify a 32-byte HMAC-SHA256 tag against any of the provided secrets, comparing in
        /// constant time. Empty secrets are skipped. A tag whose length is not <see cref="TagSize"/>
        /// is rejected outright.
        /// </summary>
        public static bool VerifyTag(IEnumerable<string> secrets, ReadOnlySpan<byte> data, ReadOnlySpan<byte> tag)
        {
            // Checking the length first keeps the fixed-time comparison to equal-length spans and
            // rejects truncated tags before any hashing.
            if (tag.Length != TagSize)
                return false;

            // Fixed-size scratch for a 32-byte (SHA-256) candidate tag, stack only.
            Span<byte> candidate = stackalloc byte[TagSize];
            // Each listed secret is tried in turn, so several keys can be accepted at once; the
            // loop stops at the first match, so the time taken reveals which position matched.
            foreach (var secret in secrets)
            {
                // Empty secrets are skipped so an unset secret can never verify a tag computed
                // with an empty key.
                if (string.IsNullOrEmpty(secret))
                    continue;
                // The candidate buffer is overwritten for each secret, so no state carries over
                // between attempts.
                ComputeTag(secret, data, candidate);
                // The constant-time comparison keeps the time to reject a tag independent of how
                // many leading bytes match.
                if (CryptographicOperations.FixedTimeEquals(candidate, tag))
                    return true;
            }
            return false;
        }
    }
}
