/*
 * Checks the broker's OIDC access-token validation without any network. The validator gets a
 * static discovery document holding an in-memory RSA key, and the tests mint tokens with that key
 * or with a stranger one. One test expects a login that maps the bound organization's admin role
 * onto a federated user allowed system configuration. The others expect refusals for a wrong
 * signing key, a client outside the allowlist, an organization mismatch, a missing binding and a
 * role naming an organization the token does not list.
 */
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using TalroTix.MQTT.Auth;
using Xunit;

namespace TalroTix.Tests.MQTT;

// OIDC login: the broker accepts an IdP access token only under its claims contract.
public class OidcTokenValidatorTests
{
    private const string Issuer = "https://idp.test";
    private static readonly RsaSecurityKey IdpKey = new(RSA.Create(2048)) { KeyId = "idp" };

    /// <summary>
    /// The validator accepts a single issuer, only the client id hmi, and admin as the
    /// administrative role. Passing null for boundOrg leaves the validator without an organization
    /// binding.
    /// </summary>
    private static OidcTokenValidator Validator(string? boundOrg)
    {
        var cfg = new OidcConfiguration
        {
            Enabled = true, Issuers = { Issuer }, ClientIdAllowlist = { "hmi" }, BoundOrg = boundOrg,
            AdminRoles = { "admin" }
        };
        var discovery = new OpenIdConnectConfiguration { Issuer = Issuer };
        discovery.SigningKeys.Add(IdpKey);
        return new OidcTokenValidator(cfg, new[] { new StaticConfigurationManager<OpenIdConnectConfiguration>(discovery) });
    }

    /// <summary>
    /// Tokens are signed with RS256 and expire after five minutes. The orgs claim is a
    /// space-separated list, and the role may carry an organization prefix, as in acme:admin.
    /// </summary>
    private static string Token(SecurityKey key, string clientId, string orgs, string role) =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            Claims = new Dictionary<string, object>
            {
                ["sub"] = "alice", ["token_use"] = "access", ["client_id"] = clientId,
                ["calrorel:claims_version"] = "1", ["calrorel:orgs"] = orgs, ["calrorel:role"] = role
            }
        });

    [Fact]
    public async Task ValidTokenProjectsTheBoundOrganizationsRole()
    {
        var result = await Validator("acme").ValidateAsync(Token(IdpKey, "hmi", "acme beta", "acme:admin"));

        Assert.True(result.Success, result.Reason);
        Assert.Equal("alice", result.User!.UserName);
        Assert.True(result.User.IsFederated);
        Assert.True(result.User.AllowedSystemConfiguration);
    }

    [Fact]
    public async Task TokenOfAnotherKeyClientOrOrganizationIsRefused()
    {
        // This key has the same KeyId as the IdP key but different key material, so its tokens
        // cannot verify against the discovery key.
        var other = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "idp" };
        Assert.False((await Validator("acme").ValidateAsync(Token(other, "hmi", "acme", "acme:admin"))).Success);
        Assert.Equal("client_id not allowed",
            (await Validator("acme").ValidateAsync(Token(IdpKey, "cli", "acme", "acme:admin"))).Reason);
        Assert.Equal("organization binding mismatch",
            (await Validator("acme").ValidateAsync(Token(IdpKey, "hmi", "beta", "beta:admin"))).Reason);
        Assert.Contains("T-2", (await Validator(null).ValidateAsync(Token(IdpKey, "hmi", "acme", "admin"))).Reason);
    }

    [Fact]
    public async Task RoleNamingAnOrganizationOutsideTheTokenFailsTheLogin()
    {
        var result = await Validator("acme").ValidateAsync(Token(IdpKey, "hmi", "acme", "evil:admin"));

        Assert.False(result.Success);
        Assert.Contains("absent from the token's organization list", result.Reason);
    }
}
