/*
 * Holds fixed limit constants for each license tier plus community defaults, and exposes limits
 * and feature gates that read the currently effective license on each access.
 */
namespace TalroTix.LOT;

using TalroTix.Licensing;

/// <summary>
/// Single source of truth for the license-tier limit constants, and
/// accessors for the limits of the currently effective license.
/// </summary>
internal static class TierLimits
{
    // Per-tier limits.
    public const int CommunityMaxArtifacts = 24;
    public const int CommunityMaxRoutes = 3;
    public const int CommunityMaxModels = 24;
    public const int CommunityMaxActions = 24;
    public const int CommunityMaxVisus = 5;
    public const int CommunityMaxRules = 0;

    public const int GrowthMaxArtifacts = 100;
    public const int GrowthMaxRoutes = 5;
    public const int GrowthMaxModels = 100;
    public const int GrowthMaxActions = 100;
    public const int GrowthMaxVisus = 30;
    public const int GrowthMaxRules = 100;

    public const int EnterpriseMaxArtifacts = 1000;
    /// <summary>
    /// int.MaxValue leaves enterprise routes uncapped for any int count, but arithmetic such as
    /// limit + 1 on it would overflow to a negative value.
    /// </summary>
    public const int EnterpriseMaxRoutes = int.MaxValue;
    public const int EnterpriseMaxModels = 1000;
    public const int EnterpriseMaxActions = 1000;
    public const int EnterpriseMaxVisus = 200;
    public const int EnterpriseMaxRules = 1000;

    // Community defaults.
    public const int DefaultMaxModels = CommunityMaxModels;
    /// <summary>
    /// Each default is a const alias of the community value, so editing a Community constant
    /// changes its default too; DefaultMaxCertInTls has no per-tier counterpart here.
    /// </summary>
    public const int DefaultMaxRoutes = CommunityMaxRoutes;
    public const int DefaultMaxRules = CommunityMaxRules;
    public const int DefaultMaxActions = CommunityMaxActions;
    public const int DefaultMaxVisus = CommunityMaxVisus;
    public const int DefaultMaxCertInTls = 5;

    /// <summary>
    /// These properties cache nothing: each read goes to LicenseManager.CurrentEffectiveLimits, so
    /// two reads can differ if the effective license changes between them.
    /// </summary>
    public static int ModelLimit => LicenseManager.CurrentEffectiveLimits.MaxModels;
    public static int RouteLimit => LicenseManager.CurrentEffectiveLimits.MaxRoutes;
    public static int RuleLimit => LicenseManager.CurrentEffectiveLimits.MaxRules;
    public static int ActionLimit => LicenseManager.CurrentEffectiveLimits.MaxActions;
    public static int VisuLimit => LicenseManager.CurrentEffectiveLimits.MaxVisus;
    public static int MTLSLimit => LicenseManager.CurrentEffectiveLimits.MaxCertInTls;
    public static int ArtifactLimit => LicenseManager.CurrentEffectiveLimits.MaxArtifacts;

    // Tier feature gates.
    public static bool AdvancedRoutesEnabled => LicenseManager.CurrentEffectiveLimits.AdvancedRoutesEnabled;
    /// <summary>
    /// Like the limits, these gates are evaluated anew from the current effective license on every
    /// read.
    /// </summary>
    public static bool RBACEnabled => LicenseManager.CurrentEffectiveLimits.RBACEnabled;
}
