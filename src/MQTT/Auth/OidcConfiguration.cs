namespace TalroTix.MQTT.Auth;

/// <summary>
/// OIDC access-token authentication for <c>AUTH.Login</c>.
///
/// A token is acceptable only when ALL of the following hold: the signature
/// verifies against a signing key of the configured issuer's discovery document,
/// the lifetime is in range, the <c>token_use</c> is <c>access</c>, and the
/// <c>client_id</c> is on the allowlist below. The allowlist is mandatory
/// because validating the issuer alone would accept a token issued to a
/// COMPLETELY UNRELATED application on the same Authentik instance — a valid
/// <c>calrorel:orgs</c> claim says nothing about who the token was issued TO.
///
/// Off by default.
/// </summary>
public class OidcConfiguration
{
    /// <summary>
    /// With Enabled false, Validate reports nothing and the accessor builds no validator.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Discovery endpoints. The signing keys are read from
    /// <c>jwks_uri</c>; the issuer is also required to MATCH the
    /// <c>iss</c> claim of the token.
    /// </summary>
    public List<string> Issuers { get; set; } = new();

    /// <summary>
    /// Issuers that serve exactly this broker's own organization, so a token
    /// from one of them may authenticate a host that has no
    /// <see cref="BoundOrg"/>.
    ///
    /// This declaration is what separates a dedicated issuer from a shared one:
    /// against a shared IdP pool an unbound broker would accept tokens naming ANY
    /// organization in the pool. A host that pins nothing and whose
    /// issuer is NOT declared here is therefore refused at authentication time.
    /// </summary>
    public List<string> DedicatedIssuers { get; set; } = new();

    /// <summary>
    /// Exact <c>client_id</c> values this broker accepts (C-3).
    /// There is deliberately no wildcard: an empty list with the validator
    /// enabled is a configuration error (see <see cref="Validate"/>), never
    /// "accept any client on this IdP".
    /// </summary>
    public List<string> ClientIdAllowlist { get; set; } = new();

    /// <summary>
    /// When non-empty, the token's <c>scope</c> must contain it.
    /// </summary>
    public string RequiredScope { get; set; }

    /// <summary>
    /// The organization this broker is bound to. The token's organization list
    /// must contain it, and only <c>org:name</c> entries for it are projected.
    /// </summary>
    public string? BoundOrg { get; set; }

    /// <summary>
    /// Claim names. <c>calrorel</c> is RESERVED as the namespace root for every
    /// Calrorel claim — the plural <c>calrorel:orgs</c> carries the full org set,
    /// and the per-org entries of the groups and role claims are
    /// <c>org:name</c>. These names must never be pointed at another meaning
    /// (platform D5.7/D5.8).
    ///
    /// Org and group names are matched verbatim and split on
    /// <see cref="GroupsSeparator"/>, so a separator inside a name makes it
    /// unmatchable — which fails CLOSED (denial), never widens access
    /// (platform D5.9).
    /// </summary>
    public string OrgsClaim { get; set; } = "calrorel:orgs";
    /// <summary>
    /// Groups and role values are split on GroupsSeparator before projection.
    /// </summary>
    public string GroupsClaim { get; set; } = "calrorel:groups";
    public string RoleClaim { get; set; } = "calrorel:role";
    /// <summary>
    /// Compared ordinally against RequiredClaimsVersion; an empty RequiredClaimsVersion skips the
    /// check entirely.
    /// </summary>
    public string ClaimsVersionClaim { get; set; } = "calrorel:claims_version";

    /// <summary>
    /// The token's claims version must EQUAL this value; any other version, or a
    /// missing <c>calrorel:claims_version</c> claim, rejects the token.
    /// </summary>
    public string RequiredClaimsVersion { get; set; } = "1";

    /// <summary>
    /// Claim carrying the authenticating subject's username. Default is OIDC's
    /// standard <c>sub</c>.
    /// </summary>
    public string UsernameClaim { get; set; } = "sub";

    /// <summary>
    /// Claim carrying the person's display name, mapped to the user's
    /// <c>DisplayName</c>. Default is OIDC's standard
    /// <c>preferred_username</c>. Empty disables the mapping.
    /// </summary>
    public string DisplayNameClaim { get; set; } = "preferred_username";

    /// <summary>
    /// A projected role entry equal to any of these grants the OIDC user the
    /// system capabilities (configuration, user and log management).
    /// Empty (the default) grants an OIDC user none of them.
    ///
    /// Entries must be the plain role NAME: no colon (platform D5.9 — a colon is
    /// the organization separator), and no mention of an organization — the match
    /// is name-only by design. Unmatchable entries are refused loudly by
    /// <see cref="Validate"/>.
    /// </summary>
    public List<string> AdminRoles { get; set; } = new();

    /// <summary>
    /// A projected groups entry equal to any of these grants the same
    /// capabilities. Same single-segment, name-only rules as
    /// <see cref="AdminRoles"/>, matched case-insensitively (an IdP UI may
    /// capitalize a group the platform emitted in lowercase).
    /// </summary>
    public List<string> AdminGroups { get; set; } = new();

    /// <summary>Separator the groups/role claims are split on. OAuth2 uses a space.</summary>
    public string GroupsSeparator { get; set; } = " ";

    /// <summary>Leeway applied to exp/nbf checks, in seconds.</summary>
    public int ClockSkewSeconds { get; set; } = 60;

    /// <summary>
    /// Mid-session expiry: when an authenticated session's
    /// token reaches <c>exp</c> the client is disconnected server-side, so the
    /// stale authentication does not outlive its token.
    ///
    /// On by default.
    /// </summary>
    public bool DisconnectOnExpiry { get; set; } = true;

    /// <summary>
    /// Extra grace after <c>exp</c> before the disconnect lands. Kept independent
    /// of <see cref="ClockSkewSeconds"/> so skew tolerance and re-login draining
    /// are tuned separately.
    /// </summary>
    public int ExpiryGraceSeconds { get; set; } = 30;

    /// <summary>
    /// Reject the whole configuration when OIDC is enabled without an issuer,
    /// with more than one issuer, without an allowlist (C-3), with a shared
    /// issuer on a host that has no <see cref="BoundOrg"/> (T-2), or with an
    /// admin role or group entry that can never match.
    /// <paramref name="enrollmentPending"/> exempts a broker nothing has
    /// authenticated yet from the unbound-host check; the caller passes only a
    /// confirmed first run.
    /// </summary>
    public List<string> Validate(bool enrollmentPending = false)
    {
        var issues = new List<string>();

        // A disabled configuration is never rejected, however incomplete its other fields are.
        if (!Enabled)
        {
            return issues;
        }

        if (Issuers.Count == 0)
        {
            issues.Add("OIDC is enabled but no issuers are configured");
        }

        // Only one issuer is accepted because the validator merges every issuer's signing keys
        // into a single set.
        if (Issuers.Count > 1)
        {
            issues.Add(
                "OIDC is enabled with more than one issuer — signing keys from every issuer are unioned until " +
                "TrustedIssuerRegistry binds them per iss, so a token for issuer A signed with issuer B's key would " +
                "validate. Configure a single issuer");
        }

        if (ClientIdAllowlist.Count == 0)
        {
            // Deliberately NOT a silent empty set — an empty list is "no constraint"
            // everywhere else in this config, and here that would mean C-3.
            issues.Add(
                "OIDC is enabled but the client allowlist is empty — populate OidcClientAllowlist with the client ids this broker accepts (C-3)");
        }

        // An issuer counts as dedicated only on an exact ordinal match, so a trailing slash or a
        // case difference makes it shared.
        if (string.IsNullOrWhiteSpace(BoundOrg) && !enrollmentPending
            && Issuers.Any(issuer => !DedicatedIssuers.Contains(issuer, StringComparer.Ordinal)))
        {
            // Declared dedicated issuers are legal with no local BoundOrg.
            issues.Add(
                "OIDC is enabled with a shared issuer but BoundOrg is not set — an unbound broker on a shared pool " +
                "accepts tokens from every organization in it (T-2). Set BoundOrg, or declare the issuer in " +
                "DedicatedIssuers if it serves exactly one organization");
        }

        // Entries are compared to projected names, which never contain ':' because projection
        // strips the organization prefix.
        if (AdminRoles.Any(IsUnmatchableName))
        {
            issues.Add("OIDC AdminRoles holds an entry that can never match — use the plain role name (\"owner\"), not an empty or organization-qualified one");
        }

        // The same rule applies to groups, although group matching itself ignores case.
        if (AdminGroups.Any(IsUnmatchableName))
        {
            issues.Add("OIDC AdminGroups holds an entry that can never match — use the plain group name (\"broker-admins\"), not an empty or organization-qualified one");
        }

        return issues;
    }

    // A name the projection could never produce: empty, or carrying a ':' — the
    // platform's own entry separator (X.10 D5.9).
    private static bool IsUnmatchableName(string name) =>
        string.IsNullOrWhiteSpace(name) || name.Contains(':');
}
