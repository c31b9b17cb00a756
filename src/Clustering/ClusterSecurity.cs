using TalroTix.Helpers;
using Serilog;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Cluster transport authentication.
    ///
    /// Every cluster/replication envelope carries a 32-byte HMAC-SHA256 tag keyed by the shared
    /// secret. Accounts matching the cluster data-plane username are recognised as cluster peers.
    /// </summary>
    public static class ClusterSecurity
    {
        internal const string AllowReservedClientIdsEnv = "CALROREL_ALLOW_RESERVED_CLIENT_IDS";

        /// <summary>
        /// Override for the reserved internal client id check, read once from the environment
        /// variable <see cref="AllowReservedClientIdsEnv"/>. This is an internal/testing override only;
        /// production deployments must not use it.
        /// </summary>
        private static readonly Lazy<ReservedClientIdAllowance> AllowedReservedIds =
            new(() => ReservedClientIdAllowance.Parse(Environment.GetEnvironmentVariable(AllowReservedClientIdsEnv)));

        /// <summary>
        /// Production hygiene check: warn once at startup if the reserved internal client id override is
        /// enabled. Logs the override as an internal testing mechanism only and the specific ids it
        /// exempts, so a deployment that left it on is immediately auditable. Returns true when enabled.
        /// </summary>
        public static bool WarnIfReservedClientIdsAllowed(Func<string, string?>? getEnv = null)
        {
            // A supplied getEnv is parsed afresh and bypasses the cached process value, so the
            // check can run against any environment source.
            var allowance = getEnv == null
                ? AllowedReservedIds.Value
                : ReservedClientIdAllowance.Parse(getEnv(AllowReservedClientIdsEnv));
            // Nothing was set, or it was set to false or whitespace, so there is nothing to warn
            // about.
            if (allowance.IsEmpty)
                return false;

            if (allowance.BlanketRequested)
                Log.Warning("ClusterSecurity: {Env}=true is no longer supported and allows no client id. " +
                    "Reserved internal client ids stay refused at CONNECT. Unset it in production (internal testing override only).",
                    AllowReservedClientIdsEnv);

            if (allowance.Ignored.Length > 0)
                Log.Warning("ClusterSecurity: {Env} lists ids that are not reserved, so they need no exception " +
                    "and are ignored: {Ignored}",
                    AllowReservedClientIdsEnv, string.Join(", ", allowance.Ignored));

            if (allowance.Ids.Count > 0)
                Log.Warning("ClusterSecurity: {Env} (internal testing override) lets external clients connect " +
                    "with these reserved internal client ids: {Ids}. A session using one skips the publish ACL " +
                    "and $SYS protections such as the read-only $SYS/Calrorel/Process topic. Unset it in production.",
                    AllowReservedClientIdsEnv, string.Join(", ", allowance.Ids.Order(StringComparer.Ordinal)));

            return true;
        }

        private static volatile ClusterConfiguration? _config;

        public const int TagSize = 32;

        public static bool IsActive => _config != null;

        public static string? SharedSecret => _config?.SharedSecret;

        public static void Configure(ClusterConfiguration config)
        {
            // A null config is accepted and deactivates cluster security, same as Reset.
            _config = config;

            if (config != null && string.IsNullOrEmpty(config.SharedSecret))
                Log.Warning("ClusterSecurity: Cluster.SharedSecret is not set. Cluster and replication envelopes " +
                            "are then authenticated only by the data-plane MQTT account; set a shared secret " +
                            "(CALROREL_CLUSTER_SHARED_SECRET) so every envelope is HMAC-verified.");
        }

        public static void Reset() => _config = null;

        public static bool IsClusterPeerUser(string? userName)
        {
            // Read the volatile field once so both checks see the same configuration even if
            // Configure runs concurrently.
            var config = _config;
            // An unset data-plane username matches no one, including a null or empty userName.
            return config != null
                   && !string.IsNullOrEmpty(config.DataPlaneUsername)
                   && string.Equals(userName, config.DataPlaneUsername, StringComparison.Ordinal);
        }

        public static bool IsReservedClientId(string clientId)
        {
            return IsReservedClientId(clientId, AllowedReservedIds.Value);
        }

        internal static bool IsReservedClientId(string clientId, ReservedClientIdAllowance allowance)
        {
            // An id is reserved only if the broker treats it as internal and the override has not
            // exempted it. Non-internal ids are never reserved.
            return BrokerMqttClientIds.IsBrokerInternal(clientId) && !allowance.Ids.Contains(clientId);
        }

        /// <summary>
        /// Compute the 32-byte HMAC-SHA256 tag over <paramref name="data"/> with the given secret as key.
        /// </summary>
        public static byte[] ComputeTag(string secret, ReadOnlySpan<byte> data)
        {
            // A null secret is hashed as an empty key rather than throwing.
            var key = Encoding.UTF8.GetBytes(secret ?? string.Empty);
            return HMACSHA256.HashData(key, data); // 32-byte output
        }

        /// <summary>Compute the tag into a caller-supplied span (avoids per-call byte[] allocation).</summary>
        public static void ComputeTag(string secret, ReadOnlySpan<byte> data, Span<byte> destination)
        {
            var key = Encoding.UTF8.GetBytes(secret ?? string.Empty);
            HMACSHA256.HashData(key, data, destination);
        }

        /// <summary>
        /// Constant-time check of <paramref name="tag"/> against the HMAC of <paramref name="data"/> for any
        /// of the supplied secrets (current + optional previous, for rotation).
        /// </summary>
        public static bool VerifyTag(IEnumerable<string> secrets, ReadOnlySpan<byte> data, ReadOnlySpan<byte> tag)
        {
            // Any tag not exactly 32 bytes fails before hashing, which also satisfies
            // FixedTimeEquals needing equal lengths.
            if (tag.Length != TagSize)
                return false;

            // One stack buffer is reused for every candidate secret, avoiding heap allocation per
            // check.
            Span<byte> expected = stackalloc byte[TagSize];
            foreach (var secret in secrets)
            {
                // Empty or null secrets are skipped, so an unset previous secret never matches.
                // With no usable secret the result is false.
                if (string.IsNullOrEmpty(secret))
                    continue;

                ComputeTag(secret, data, expected);
                // Returns on the first matching secret, so the current and the previous secret are
                // both accepted during rotation.
                if (CryptographicOperations.FixedTimeEquals(expected, tag))
                    return true;
            }

            return false;
        }

        internal sealed class ReservedClientIdAllowance
        {
            public static readonly ReservedClientIdAllowance None = new(
                FrozenSet<string>.Empty,
                false,
                Array.Empty<string>());

            private ReservedClientIdAllowance(FrozenSet<string> ids, bool blanketRequested, string[] ignored)
            {
                Ids = ids;
                BlanketRequested = blanketRequested;
                Ignored = ignored;
            }

            public FrozenSet<string> Ids { get; }

            public bool BlanketRequested { get; }

            public string[] Ignored { get; }

            public bool IsEmpty => Ids.Count == 0 && !BlanketRequested && Ignored.Length == 0;

            public static ReservedClientIdAllowance Parse(string? raw)
            {
                // Unset, empty or whitespace input means no override at all.
                if (string.IsNullOrWhiteSpace(raw))
                    return None;

                // Legacy blanket boolean: recorded so it can be warned about, but it exempts no id.
                // Anything but a valid boolean true stays strict.
                if (bool.TryParse(raw.Trim(), out var blanketRequested))
                    return blanketRequested
                        ? new ReservedClientIdAllowance(FrozenSet<string>.Empty, true, Array.Empty<string>())
                        : None;

                var exempted = new HashSet<string>(StringComparer.Ordinal);
                var ignored = new List<string>();
                // Ids are matched ordinally after trimming, and blank entries between commas are
                // dropped; duplicates collapse in the set.
                foreach (var id in raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    // Only ids that are actually broker-internal go into the exemption set. Others
                    // are kept aside purely so startup can report them.
                    if (BrokerMqttClientIds.IsBrokerInternal(id))
                        exempted.Add(id);
                    else
                        ignored.Add(id);
                }

                return new ReservedClientIdAllowance(
                    exempted.ToFrozenSet(StringComparer.Ordinal),
                    false,
                    ignored.ToArray());
            }
        }
    }
}
