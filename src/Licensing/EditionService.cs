/*
 * Plain data holders for license content: feature flags, optional per-count limit overrides, the
 * license record that groups them with holder, expiry and tier, and the resolved limits.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Licensing
{
    public class LicenseFeatures
    {
        public bool EnableLOTAdvancedFunctions { get; set; } = false;
        public bool EnableRouteAdvancedTiers { get; set; } = false;
        public bool EnableCluster { get; set; } = false;
        public bool EnableAdvancedRoutes { get; set; } = false;
        public bool EnableRBAC { get; set; } = false;
        public bool EnableAdvancedAi { get; set; } = false;
    }

    /// <summary>
    /// Each limit is nullable, so an unset value stays distinguishable from an explicit zero.
    /// </summary>
    public class LicenseLimitsOverride
    {
        public int? MaxModels { get; set; }
        public int? MaxRoutes { get; set; }
        public int? MaxRules { get; set; }
        public int? MaxActions { get; set; }
        public int? MaxVisus { get; set; }
        public int? MaxCertInTls { get; set; }
        public int? MaxArtifacts { get; set; }
        public int? MaxConnections { get; set; }
    }

    /// <summary>
    /// Features and Limits start as empty instances, so a record built without them reads every
    /// flag as false and every override as null.
    /// </summary>
    public class LicenseData
    {
        public string LicensedTo { get; set; }
        public DateTime ExpirationDateUtc { get; set; }
        public LicenseType TierType { get; set; }
        public LicenseFeatures Features { get; set; } = new LicenseFeatures();
        public LicenseLimitsOverride Limits { get; set; } = new LicenseLimitsOverride();
    }

    /// <summary>
    /// Unlike the overrides, each count here is a plain int, so an unset count is 0; only
    /// MaxConnections starts at 10000.
    /// </summary>
    public class EffectiveLimits
    {
        public int MaxModels { get; set; }
        public int MaxRoutes { get; set; }
        public int MaxRules { get; set; }
        public int MaxActions { get; set; }
        public int MaxVisus { get; set; }
        public int MaxCertInTls { get; set; }
        public int MaxArtifacts { get; set; }
        public int MaxConnections { get; set; } = 10000;
        public bool AdvancedRoutesEnabled { get; set; }
        public bool RBACEnabled { get; set; }
    }
}
