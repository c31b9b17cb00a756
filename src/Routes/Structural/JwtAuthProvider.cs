/*
 * Validates incoming bearer JWTs, signs new HS256 tokens and looks up OAuth clients, all driven by
 * RestApiConfig. ValidateToken builds its key list on each call from the configured shared secret
 * and/or a JWKS URL. GetJwksKeys reuses a configuration manager held in static fields and rebuilds
 * it only when the URL changes. JwksConfigurationRetriever lets that URL point at either a bare
 * key set or a discovery document. IssueToken signs with the same UTF-8 secret bytes, so its
 * tokens verify in ValidateToken while the secret, issuer and audience settings stay the same.
 */
using TalroTix.Station;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// JWT bearer authentication provider.
    /// Supports both shared-secret (HMAC) and RSA/OIDC (JWKS endpoint) validation.
    /// </summary>
    public static class JwtAuthProvider
    {
        /// <summary>
        /// Shared by every call so the key document is not fetched for each validation; GetJwksKeys
        /// replaces it whenever a different URL is requested.
        /// </summary>
        private static ConfigurationManager<OpenIdConnectConfiguration> _jwksManager;
        /// <summary>
        /// The URL the cached manager was built for, compared in GetJwksKeys to decide whether to
        /// rebuild it.
        /// </summary>
        private static string _jwksUrl;

        /// <summary>
        /// Validates a JWT token and returns claim data as JObject.
        /// </summary>
        public static JwtValidationResult ValidateToken(string token, RestApiConfig config)
        {
            var handler = new JwtSecurityTokenHandler();

            // This only checks that the string has JWT form; no signature or claim is checked
            // before the keys are built.
            if (!handler.CanReadToken(token))
                return new JwtValidationResult { Error = "Malformed JWT" };

            // Issuer and audience are checked only when configured. With 30 seconds of skew, a
            // token that expired 20 seconds ago still passes, but one that expired 40 seconds ago
            // is rejected.
            var validationParams = new TokenValidationParameters
            {
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromSeconds(30),
                ValidateIssuer = !string.IsNullOrEmpty(config.JwtIssuer),
                ValidIssuer = config.JwtIssuer,
                ValidateAudience = !string.IsNullOrEmpty(config.JwtAudience),
                ValidAudience = config.JwtAudience,
            };

            // Build signing keys from configured sources
            var signingKeys = new List<SecurityKey>();

            // Shared secret (HMAC)
            if (!string.IsNullOrEmpty(config.JwtSecret))
            {
                // Uses the same UTF-8 conversion as IssueToken; any other encoding would make
                // self-issued tokens fail signature checks.
                var keyBytes = Encoding.UTF8.GetBytes(config.JwtSecret);
                signingKeys.Add(new SymmetricSecurityKey(keyBytes));
            }

            // JWKS endpoint (OIDC providers)
            if (!string.IsNullOrEmpty(config.JwksUrl))
            {
                // A failed JWKS fetch is logged and swallowed so a configured secret can still
                // validate tokens; with no secret it ends in the "No signing keys" error below.
                try
                {
                    var jwksKeys = GetJwksKeys(config.JwksUrl);
                    if (jwksKeys != null)
                        signingKeys.AddRange(jwksKeys);
                }
                catch (Exception ex)
                {
                    // Wait blocks until the log entry is written before validation continues.
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "JwtAuthProvider", "ValidateToken", $"Failed to fetch JWKS keys from {config.JwksUrl}: {ex.Message}").Wait();
                }
            }

            if (signingKeys.Count == 0)
                return new JwtValidationResult { Error = "No signing keys configured (set JWT_SECRET or JWKS_URL)" };

            // HMAC and JWKS keys can be listed together; the handler checks the signature against
            // the candidates.
            validationParams.IssuerSigningKeys = signingKeys;

            try
            {
                // Throws on any failed check; the catch blocks below turn each exception into an
                // error text instead of letting it escape.
                var principal = handler.ValidateToken(token, validationParams, out _);

                // Extract claims into JObject
                var claims = new JObject();
                // Repeated claim types are merged into a JSON array. For example, scope claims
                // "read" and "write" give scope: ["read","write"], and a third value is appended
                // to that array.
                foreach (var claim in principal.Claims)
                {
                    if (claims.ContainsKey(claim.Type))
                    {
                        // Multi-value claim — convert to array
                        var existing = claims[claim.Type];
                        if (existing is JArray arr)
                            arr.Add(claim.Value);
                        else
                            claims[claim.Type] = new JArray(existing.ToString(), claim.Value);
                    }
                    else
                    {
                        // Every value is stored as a string, including numeric claims such as iat.
                        claims[claim.Type] = claim.Value;
                    }
                }

                return new JwtValidationResult { Valid = true, Claims = claims };
            }
            catch (SecurityTokenExpiredException)
            {
                return new JwtValidationResult { Error = "Token expired" };
            }
            catch (SecurityTokenInvalidIssuerException)
            {
                return new JwtValidationResult { Error = "Invalid issuer" };
            }
            catch (SecurityTokenInvalidAudienceException)
            {
                return new JwtValidationResult { Error = "Invalid audience" };
            }
            catch (SecurityTokenInvalidSignatureException)
            {
                return new JwtValidationResult { Error = "Invalid signature" };
            }
            catch (Exception ex)
            {
                // Any other failure, such as no matching key or a not-yet-valid token, reports the
                // library's own message.
                return new JwtValidationResult { Error = $"Token validation failed: {ex.Message}" };
            }
        }

        /// <summary>
        /// Issues JWT tokens using shared-secret HMAC-SHA256 signing.
        /// </summary>
        public static string IssueToken(string clientId, string[] scopes, RestApiConfig config)
        {
            // Only the shared secret can sign; JWKS keys are used for verification only.
            if (string.IsNullOrEmpty(config.JwtSecret))
                throw new InvalidOperationException("JWT_SECRET is required to issue tokens");

            var keyBytes = Encoding.UTF8.GetBytes(config.JwtSecret);
            var securityKey = new SymmetricSecurityKey(keyBytes);
            var credentials = new SigningCredentials(securityKey, "HS256");

            // One timestamp feeds both iat and exp. For example, with JwtExpiry 3600, exp is
            // exactly one hour after iat.
            var now = DateTime.UtcNow;
            var claimsList = new List<Claim>
            {
                new Claim("sub", clientId),
                new Claim("jti", Guid.NewGuid().ToString("N")),
                new Claim("iat", new DateTimeOffset(now).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
            };

            // scopes must not be null. Each scope becomes its own "scope" claim, which
            // ValidateToken later merges into an array; an empty array adds none.
            foreach (var scope in scopes)
                claimsList.Add(new Claim("scope", scope));

            var descriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claimsList),
                Expires = now.AddSeconds(config.JwtExpiry),
                Issuer = config.JwtIssuer ?? "calrorel",
                Audience = config.JwtAudience,
                SigningCredentials = credentials
            };

            var handler = new JwtSecurityTokenHandler();
            var token = handler.CreateToken(descriptor);
            return handler.WriteToken(token);
        }

        /// <summary>
        /// Finds an OAuth client by client_id + client_secret from OAUTH_CLIENTS JSON array.
        /// </summary>
        public static JObject FindOAuthClient(string clientId, string clientSecret, RestApiConfig config)
        {
            // Missing configuration gives the same null result as a failed match, apart from the
            // warning log.
            if (string.IsNullOrEmpty(config.OAuthClients))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "JwtAuthProvider", "FindOAuthClient", "OAUTH_CLIENTS is null or empty").Wait();
                return null;
            }

            try
            {
                var raw = config.OAuthClients;

                // Strip outer quotes if the value was JSON-encoded as a string literal
                // e.g. "\"[{...}]\"" -> "[{...}]"
                if (raw.StartsWith("\"") && raw.EndsWith("\""))
                {
                    try
                    {
                        // Unwraps a JSON string literal that holds the array; if that fails, the
                        // raw text is parsed as is.
                        raw = JsonConvert.DeserializeObject<string>(raw);
                    }
                    catch { /* not a quoted string, continue */ }
                }

                // Invalid JSON or a non-array value throws here and ends in the catch below with a
                // null result.
                var clients = JArray.Parse(raw);
                // Non-object entries are skipped. The first entry whose id and secret both match
                // exactly is returned, or null if none match.
                return clients.OfType<JObject>().FirstOrDefault(c =>
                    c.Value<string>("client_id") == clientId &&
                    c.Value<string>("client_secret") == clientSecret);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "JwtAuthProvider", "FindOAuthClient", $"Failed to parse OAUTH_CLIENTS: {ex.Message}").Wait();
                return null;
            }
        }

        private static IEnumerable<SecurityKey> GetJwksKeys(string jwksUrl)
        {
            // A new URL discards the old manager and its cached keys.
            if (_jwksManager == null || _jwksUrl != jwksUrl)
            {
                _jwksUrl = jwksUrl;
                _jwksManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    jwksUrl,
                    new JwksConfigurationRetriever(),
                    new HttpDocumentRetriever());
            }

            // Blocks on the async fetch; any failure propagates to ValidateToken, which logs it.
            var config = _jwksManager.GetConfigurationAsync(System.Threading.CancellationToken.None)
                .ConfigureAwait(false).GetAwaiter().GetResult();

            return config.SigningKeys;
        }

        /// <summary>
        /// Accepts either a bare JWKS document or an OpenID discovery document.
        /// </summary>
        private sealed class JwksConfigurationRetriever : IConfigurationRetriever<OpenIdConnectConfiguration>
        {
            /// <summary>
            /// Called by the configuration manager whenever it needs to load or refresh keys from
            /// the address.
            /// </summary>
            public async Task<OpenIdConnectConfiguration> GetConfigurationAsync(string address, IDocumentRetriever retriever, System.Threading.CancellationToken cancel)
            {
                var json = await retriever.GetDocumentAsync(address, cancel).ConfigureAwait(false);
                // A JSON object without "keys" is treated as a discovery document. The standard
                // retriever loads that address itself and then the key set it names.
                if (!JObject.Parse(json).ContainsKey("keys"))
                    return await OpenIdConnectConfigurationRetriever.GetAsync(address, retriever, cancel).ConfigureAwait(false);

                var keySet = new JsonWebKeySet(json);
                var oidc = new OpenIdConnectConfiguration { JsonWebKeySet = keySet };
                // Keys are copied into SigningKeys because that collection is what GetJwksKeys
                // returns.
                foreach (var key in keySet.GetSigningKeys())
                    oidc.SigningKeys.Add(key);
                return oidc;
            }
        }
    }
}
