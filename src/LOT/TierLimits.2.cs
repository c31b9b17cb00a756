using TalroTix.Licensing;

namespace TalroTix.LOT
{
    /// <summary>
    /// LoT DEFINE-block limits — thin wrappers over the single source of truth,
    /// <see cref="TalroTix.Licensing.LicenseManager.CurrentEffectiveLimits"/>, which merges tier
    /// constants with any per-customer LimitsJwt. Lookups live in the parser; these properties are the
    /// validator's hint surface, so they report today's effective limits.
    /// </summary>
    internal static class TierLimits
    {
        // Community tier constants — retained for back-compat / constant-time hint UX.
        public const int CommunityMaxArtifacts = 24;
        /// <summary>
        /// A value of 0 for Community rules means no rule blocks are allowed at that tier.
        /// </summary>
        public const int CommunityMaxRoutes    = 3;
        public const int CommunityMaxModels    = 24;
        public const int CommunityMaxActions   = 24;
        public const int CommunityMaxVisus     = 5;
        public const int CommunityMaxRules     = 0;

        // Growth tier constants
        public const int GrowthMaxArtifacts = 100;
        public const int GrowthMaxRoutes    = 5;
        public const int GrowthMaxModels    = 100;
        public const int GrowthMaxActions   = 100;
        public const int GrowthMaxVisus     = 30;
        public const int GrowthMaxRules     = 100;

        // Enterprise tier constants
        public const int EnterpriseMaxArtifacts = 1000;
        /// <summary>
        /// int.MaxValue means in practice that there is no route cap at Enterprise.
        /// </summary>
        public const int EnterpriseMaxRoutes    = int.MaxValue;
        public const int EnterpriseMaxModels    = 1000;
        public const int EnterpriseMaxActions   = 1000;
        public const int EnterpriseMaxVisus     = 200;
        public const int EnterpriseMaxRules     = 1000;

        // Defaults when no license key is set
        public const int DefaultMaxModels   = CommunityMaxModels;
        public const int DefaultMaxRoutes   = CommunityMaxRoutes;
        public const int DefaultMaxRules    = CommunityMaxRules;
        public const int DefaultMaxActions  = CommunityMaxActions;
        public const int DefaultMaxVisus    = CommunityMaxVisus;
        public const int DefaultMaxCertInTls = 5;

        /// <summary>Effective model limit — tier constant or LimitsJwt <c>MaxModels</c>, whichever applies.</summary>
        public static int ModelLimit  => LicenseManager.CurrentEffectiveLimits.MaxModels;

        /// <summary>Effective route limit.</summary>
        public static int RouteLimit  => LicenseManager.CurrentEffectiveLimits.MaxRoutes;

        /// <summary>Effective rule limit.</summary>
        public static int RuleLimit   => LicenseManager.CurrentEffectiveLimits.MaxRules;

        /// <summary>Effective action limit.</summary>
        public static int ActionLimit => LicenseManager.CurrentEffectiveLimits.MaxActions;

        /// <summary>Effective visu-page limit.</summary>
        public static int VisuLimit   => LicenseManager.CurrentEffectiveLimits.MaxVisus;

        /// <summary>Effective mTLS / client-cert-in-TLS limit.</summary>
        public static int MTLSLimit   => LicenseManager.CurrentEffectiveLimits.MaxCertInTls;

        /// <summary>Effective total-artifact limit.</summary>
        public static int ArtifactLimit => LicenseManager.CurrentEffectiveLimits.MaxArtifacts;

        /// <summary>Effective advanced-routes (rules engine) flag.</summary>
        public static bool AdvancedRoutesEnabled => LicenseManager.CurrentEffectiveLimits.AdvancedRoutesEnabled;

        /// <summary>Effective RBAC flag.</summary>
        public static bool RBACEnabled => LicenseManager.CurrentEffectiveLimits.RBACEnabled;
    }
}
