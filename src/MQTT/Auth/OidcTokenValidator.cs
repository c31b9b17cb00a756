using TalroTix.Users;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace TalroTix.MQTT.Auth;

/// <summary>
/// The OIDC login path (platform D3.5, D3.6): organization bindings live INSIDE
/// claim entries, and a name that leaves its organization simply fails to match
/// (X.9/X.10).
///
/// The projection: the token's organization list must contain the organization
/// the broker is bound to (T-1); an unbound broker accepts only tokens of a
/// declared dedicated issuer. PLAIN group and role entries are usable only on an
/// unbound broker; <c>org:name</c> entries are usable only for the bound
/// organization and project to the plain name; an entry naming an organization
/// absent from the token's organization list rejects the token.
/// </summary>
public sealed class OidcTokenValidator
{
    private readonly OidcConfiguration _cfg;
    private readonly List<IConfigurationManager<OpenIdConnectConfiguration>> _managers;
    private static readonly JsonWebTokenHandler Handler = new();

    public OidcTokenValidator(OidcConfiguration cfg)
    {
        _cfg = cfg;
        _managers = new List<IConfigurationManager<OpenIdConnectConfiguration>>();

        foreach (var issuer in cfg.Issuers)
        {
            // The discovery document sits at the issuer with any trailing slash removed, plus the
            // standard well-known suffix; plain HTTP is refused.
            var metadata = issuer.TrimEnd('/') + "/.well-known/openid-configuration";
            _managers.Add(new ConfigurationManager<OpenIdConnectConfiguration>(
                metadata,
                new OpenIdConnectConfigurationRetriever(),
                new HttpDocumentRetriever { RequireHttps = true }));
        }
    }

    /// <summary>Test seam: a validator over pre-supplied configuration managers.</summary>
    internal OidcTokenValidator(OidcConfiguration cfg, IEnumerable<IConfigurationManager<OpenIdConnectConfiguration>> managers)
    {
        _cfg = cfg;
        _managers = new List<IConfigurationManager<OpenIdConnectConfiguration>>(managers);
    }

    public async Task<OidcValidationResult> ValidateAsync(string token, CancellationToken ct = default)
    {
        var signingKeys = new List<SecurityKey>();
        foreach (var manager in _managers)
        {
            // Discovery is fetched on first use and cached by the manager, so only the first login
            // pays for the network round trip.
            var discovery = await manager.GetConfigurationAsync(ct).ConfigureAwait(false);
            signingKeys.AddRange(discovery.SigningKeys);
        }

        var parameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuers = _cfg.Issuers,
            ValidateAudience = false,
            ValidateLifetime = true,
            RequireExpirationTime = true,
            IssuerSigningKeys = signingKeys,
            ValidAlgorithms = new[] { "RS256" },
            ClockSkew = TimeSpan.FromSeconds(_cfg.ClockSkewSeconds)
        };

        var result = await Handler.ValidateTokenAsync(token, parameters).ConfigureAwait(false);
        if (!result.IsValid)
        {
            return OidcValidationResult.Fail(result.Exception?.Message ?? "token failed validation");
        }

        if (result.SecurityToken is not JsonWebToken jwt)
        {
            return OidcValidationResult.Fail("unexpected token type");
        }

        if (!jwt.TryGetPayloadValue<string>("token_use", out var tokenUse) || tokenUse != "access")
        {
            return OidcValidationResult.Fail("not an access token");
        }

        jwt.TryGetPayloadValue<string>("client_id", out var clientId);
        // An absent client_id is rejected outright; matching is exact and case-sensitive.
        if (clientId == null || !_cfg.ClientIdAllowlist.Contains(clientId, StringComparer.Ordinal))
        {
            return OidcValidationResult.Fail("client_id not allowed");
        }

        if (!string.IsNullOrEmpty(_cfg.RequiredScope))
        {
            jwt.TryGetPayloadValue<string>("scope", out var scope);
            // Scopes are space-separated per OAuth2 whatever GroupsSeparator is set to.
            var scopes = (scope ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!scopes.Contains(_cfg.RequiredScope))
            {
                return OidcValidationResult.Fail("required scope missing");
            }
        }

        // The claims contract's version handshake (finding 4.8). A token of any
        // other version is REJECTED — a newer contract may have moved or changed a
        // claim and this broker cannot know — and a token without the claim is
        // likewise rejected rather than assumed compatible.
        if (!string.IsNullOrEmpty(_cfg.RequiredClaimsVersion))
        {
            jwt.TryGetPayloadValue<string>(_cfg.ClaimsVersionClaim, out var claimsVersion);
            if (!string.Equals(claimsVersion, _cfg.RequiredClaimsVersion, StringComparison.Ordinal))
            {
                return OidcValidationResult.Fail(
                    $"unsupported {_cfg.ClaimsVersionClaim} '{claimsVersion}' (expected '{_cfg.RequiredClaimsVersion}')");
            }
        }

        // Platform D3.5/D3.6 (T-1/X.10): the token's organization list must
        // contain the organization the broker is pinned to — otherwise a broker
        // bound to organization A would accept org B's tokens. An unbound broker
        // accepts only tokens of a declared dedicated issuer; an unbound shared
        // issuer would let any organization vouch for entries naming any other
        // organization in the pool.
        var orgs = SplitList(jwt, _cfg.OrgsClaim);
        var bound = _cfg.BoundOrg?.Trim();
        if (string.IsNullOrEmpty(bound))
        {
            // Matched ordinally against the token's iss, so the dedicated entry must be spelled
            // exactly as the issuer emits it.
            if (!_cfg.DedicatedIssuers.Contains(jwt.Issuer, StringComparer.Ordinal))
            {
                return OidcValidationResult.Fail(
                    "broker has no bound organization and the token's issuer is not declared dedicated — refusing rather than accepting every organization in a shared pool (T-2)");
            }
        }
        else if (!orgs.Contains(bound))
        {
            return OidcValidationResult.Fail("organization binding mismatch");
        }

        // Projection fails the whole login as soon as one entry names an organization missing from
        // the token, even if other entries are fine.
        if (!TryProject(SplitList(jwt, _cfg.GroupsClaim), orgs, bound, out var groups, out var groupsError))
        {
            return OidcValidationResult.Fail(groupsError!);
        }

        // The role claim follows the same rule as groups. An org-qualified role
        // naming an organization outside the token's list fails before it reaches
        // the role match below, which therefore remains name-only.
        if (!TryProject(SplitList(jwt, _cfg.RoleClaim), orgs, bound, out var projectedRole, out var roleError))
        {
            return OidcValidationResult.Fail(roleError!);
        }

        // System capabilities. The operator opts an IdP identity in
        // by naming its role or group in the config. Independent checks (OR) — a
        // user matching EITHER is admitted.
        var isAdmin = projectedRole.Any(r => _cfg.AdminRoles.Contains(r, StringComparer.Ordinal))
                      || groups.Any(g => _cfg.AdminGroups.Contains(g, StringComparer.OrdinalIgnoreCase));

        // Display name for the HMI. A claim that is absent, empty, or whitespace
        // leaves the property empty rather than storing junk.
        var displayName = string.Empty;
        if (!string.IsNullOrEmpty(_cfg.DisplayNameClaim)
            && jwt.TryGetPayloadValue<string>(_cfg.DisplayNameClaim, out var rawDisplayName)
            && !string.IsNullOrWhiteSpace(rawDisplayName))
        {
            displayName = rawDisplayName.Trim();
        }

        // The subject the credential authenticates under, read from the
        // configured username claim.
        jwt.TryGetPayloadValue<string>(_cfg.UsernameClaim, out var downstreamSubject);
        if (string.IsNullOrWhiteSpace(downstreamSubject))
        {
            return OidcValidationResult.Fail("token carries no username claim '" + _cfg.UsernameClaim + "'");
        }

        // Every projected user is built fresh from the token; no local record is read.
        var user = new MQTTUser
        {
            UserName = downstreamSubject,

            // The user is federated: its identity comes from the token, not from
            // a local row.
            IsFederated = true,

            // No base topic is granted; the user's access comes from the
            // projected groups only.
            AllowedBaseTopic = string.Empty,
            Groups = groups,
            DisplayName = displayName,
            AllowedSystemConfiguration = isAdmin,
            AllowedUserManagement = isAdmin,
            AllowedLogManagement = isAdmin
        };

        // The token's own lifetime, returned to the authenticator as the disconnect
        // deadline. ValidTo is marked UTC because the JWT library surfaces the
        // `exp` epoch as UTC.
        return OidcValidationResult.Ok(
            user,
            new DateTimeOffset(DateTime.SpecifyKind(result.SecurityToken.ValidTo, DateTimeKind.Utc)));
    }

    private List<string> SplitList(JsonWebToken jwt, string claim)
    {
        jwt.TryGetPayloadValue<string>(claim, out var value);
        return string.IsNullOrEmpty(value)
            ? new List<string>()
            : new List<string>(value.Split(_cfg.GroupsSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static bool TryProject(List<string> entries, List<string> orgs, string? bound, out List<string> projected, out string? error)
    {
        projected = new List<string>();
        error = null;

        foreach (var entry in entries)
        {
            // Only the first colon splits, so "acme:ops:x" projects to the name "ops:x" under
            // organization "acme".
            var separator = entry.IndexOf(':');
            if (separator < 0)
            {
                // A plain entry names no organization, so it is usable only on an
                // unbound broker.
                if (string.IsNullOrEmpty(bound))
                {
                    // On a bound broker a plain entry is silently skipped rather than rejected.
                    projected.Add(entry);
                }

                continue;
            }

            var org = entry.Substring(0, separator);
            var name = entry.Substring(separator + 1);
            if (!orgs.Contains(org, StringComparer.Ordinal))
            {
                error = $"claim entry '{entry}' names organization '{org}', which is absent from the token's organization list (T-1)";
                return false;
            }

            // A valid entry for another listed organization is neither an error nor projected; an
            // empty name is dropped.
            if (name.Length > 0 && string.Equals(org, bound, StringComparison.Ordinal))
            {
                projected.Add(name);
            }
        }

        return true;
    }
}
