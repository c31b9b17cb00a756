namespace TalroTix.Licensing;

/// <summary>
/// Customer licence models (PRODUCT_MONETIZATION_MECHANICS.md E.8). <see cref="Community"/> is itself a
/// licensed entitlement (the full-capability local tier), distinct from running WITHOUT a licence; a client
/// renews with its own model so a licence-free LAN node never phones home.
/// </summary>
public enum LicenseType
{
    /// <summary>
    /// Community is a held licence, not the absence of one.
    /// </summary>
    Community,
    Growth,
    Enterprise
}
