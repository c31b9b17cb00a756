/*
 * Turns a route's string settings into a typed outbound-authentication configuration, checks it,
 * and supplies the secret values needed when a request is sent. FromSettings is the entry point.
 * It parses CLIENT_AUTH, TOKEN_AUTH and the HTTP methods, binds each secret either as a literal
 * resolved at once or as a credential reference kept for later, and resolves base-relative login,
 * token and SAML URLs against BASE_URL or BASE_ADDRESS. Validate then uses MissingSettings to
 * reject a configuration that lacks fields its kind needs. At use time the Resolved* methods
 * re-resolve references on every call, and SecretValues feeds RedactSecrets so log text can mask
 * them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Serilog;

namespace TalroTix.Routes.Auth;

/// <summary>
/// Parsed outbound-auth configuration: the last hop of a route's REST API client.
/// </summary>
public sealed class OutboundAuthOptions
{
    /// <summary>
    /// Used as the error text when ParseClientAuth meets an unknown value. It names the same kinds
    /// ParseClientAuth accepts, so adding a kind means updating the switch, ClientAuthName and this
    /// list together.
    /// </summary>
    public const string AllowedClientAuthValues =
        "NONE, API_KEY, BEARER, BASIC, AWS_SIGV4, OAUTH2_CLIENT_CREDENTIALS, OAUTH2_REFRESH_TOKEN, " +
        "OAUTH2_JWT_BEARER, GOOGLE_METADATA, LOGIN_TOKEN, OAUTH2_PASSWORD, OAUTH2_SAML_BEARER";

    /// <summary>
    /// FromSettings always overwrites this with the parsed CLIENT_AUTH; a missing setting parses to
    /// None through the "NONE" default.
    /// </summary>
    public ClientAuthKind ClientAuth { get; set; } = ClientAuthKind.None;

    // OAuth 2.0 (RFC 6749).
    public string ApiKeyHeader { get; set; } = "X-API-Key";
    /// <summary>
    /// ParseTokenAuth also returns ClientSecretBasic for a blank TOKEN_AUTH, so a constructed
    /// object and a parsed one agree.
    /// </summary>
    public TokenEndpointAuth TokenAuth { get; set; } = TokenEndpointAuth.ClientSecretBasic;
    public string? Issuer { get; set; }
    public string? TokenUrl { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    /// <summary>
    /// Each secret comes as a literal/Setting pair filled by BindCredential. For a credential
    /// reference, Setting holds the raw reference and the literal is an empty string. Otherwise
    /// Setting is null and the literal holds the value resolved at parse time, or null when absent.
    /// </summary>
    public string? ClientSecretSetting { get; set; }
    public string? RefreshToken { get; set; }
    public string? RefreshTokenSetting { get; set; }
    public string? Scope { get; set; }
    public string? Audience { get; set; }
    public string? ServiceAccountJson { get; set; }
    public string? ServiceAccountSetting { get; set; }
    public string? ClientAssertionKey { get; set; }
    public string? ClientAssertionKeySetting { get; set; }
    public string? BearerToken { get; set; }
    public string? BearerTokenSetting { get; set; }

    // API_KEY / BASIC / LOGIN_TOKEN.
    public string? ApiKey { get; set; }
    /// <summary>
    /// Set only when API_KEY, or AUTH_SECRET in its place, is a credential reference;
    /// ResolvedApiKey checks it before the literal.
    /// </summary>
    public string? ApiKeySetting { get; set; }
    /// <summary>
    /// From AUTH_PREFIX; LoginTokenPrefix also reads it, but only when AuthPrefixSet is true.
    /// </summary>
    public string? ApiKeyPrefix { get; set; }
    /// <summary>
    /// When AUTH_QUERY_PARAM is given, MissingSettings stops demanding AUTH_HEADER for API_KEY.
    /// </summary>
    public string? ApiKeyQueryParam { get; set; }
    public string? Username { get; set; }
    /// <summary>
    /// Password is read as a plain resolved value, not through BindCredential, so no reference is
    /// kept for it; SecretValues still lists it for redaction.
    /// </summary>
    public string? Password { get; set; }

    // AWS_SIGV4.
    public string? AwsAccessKeyId { get; set; }
    /// <summary>
    /// The secret key and session token are also plain resolved values, not references, and both
    /// feed SecretValues.
    /// </summary>
    public string? AwsSecretAccessKey { get; set; }
    public string? AwsSessionToken { get; set; }
    public string? AwsRegion { get; set; }
    public string? AwsService { get; set; }

    // LOGIN_TOKEN.
    public string? LoginUrl { get; set; }
    public string? LoginBody { get; set; }
    /// <summary>
    /// These Login* defaults match the defaults FromSettings passes to GetResolvedSetting.
    /// </summary>
    public string LoginContentType { get; set; } = "application/json";
    public string LoginAccept { get; set; } = "application/json";
    /// <summary>
    /// True only when LOGIN_BASIC equals "true" ignoring case; any other text counts as false. In
    /// MissingSettings it swaps the LOGIN_BODY requirement for USERNAME.
    /// </summary>
    public bool LoginBasic { get; set; }
    /// <summary>
    /// After FromSettings, LoginMethod and TokenMethod hold only "POST" or "GET", because
    /// ParseMethod throws on anything else.
    /// </summary>
    public string LoginMethod { get; set; } = "POST";

    // Generic token-endpoint knobs.
    public string TokenPath { get; set; } = "access_token";
    /// <summary>
    /// 1800 seconds is 30 minutes. It is kept unless TOKEN_TTL gives a positive integer;
    /// FromSettings rejects zero, negatives and non-numbers.
    /// </summary>
    public int TokenTtlSeconds { get; set; } = 1800;
    public string TokenMethod { get; set; } = "POST";
    public string? TokenHeaders { get; set; }
    /// <summary>
    /// ApiKeyHeader always has a value, defaulting to X-API-Key, so it cannot show whether
    /// AUTH_HEADER was written. This flag records that, and LoginTokenHeader falls back to
    /// Authorization without it.
    /// </summary>
    public bool AuthHeaderSet { get; set; }
    /// <summary>
    /// Unlike AuthHeaderSet, this tests only for non-null, so an AUTH_PREFIX that resolves to an
    /// empty string still counts as set and yields an empty LoginTokenPrefix instead of "Bearer ".
    /// </summary>
    public bool AuthPrefixSet { get; set; }
    public string? TokenParams { get; set; }
    public string? AssertionSubject { get; set; }
    public string? AssertionAudience { get; set; }
    public string? SamlIdpUrl { get; set; }
    /// <summary>
    /// Replaced only by a non-blank METADATA_URL in FromSettings.
    /// </summary>
    public string MetadataUrl { get; set; } =
        "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/token";
    /// <summary>
    /// Enabled only by IGNORE_CERT_ERRORS equal to "true" ignoring case.
    /// </summary>
    public bool IgnoreCertificateErrors { get; set; }

    /// <summary>True when the chosen kind acquires tokens from a token/login endpoint.</summary>
    public bool NeedsAccessToken => ClientAuth is ClientAuthKind.Oauth2ClientCredentials
        or ClientAuthKind.Oauth2RefreshToken or ClientAuthKind.Oauth2JwtBearer or ClientAuthKind.GoogleMetadata
        or ClientAuthKind.LoginToken or ClientAuthKind.Oauth2Password or ClientAuthKind.Oauth2SamlBearer;

    /// <summary>Header LOGIN_TOKEN re-sends; "Authorization" when AUTH_HEADER is unset.</summary>
    public string LoginTokenHeader => !AuthHeaderSet || string.IsNullOrWhiteSpace(ApiKeyHeader)
        ? "Authorization"
        : ApiKeyHeader;

    /// <inheritdoc cref="LoginTokenHeader"/>
    public string LoginTokenPrefix => AuthPrefixSet ? (ApiKeyPrefix ?? "") : "Bearer ";

    /// <summary>The CLIENT_AUTH value an operator writes for a kind.</summary>
    public static string ClientAuthName(ClientAuthKind kind) => kind switch
    {
        ClientAuthKind.None => "NONE",
        ClientAuthKind.ApiKey => "API_KEY",
        ClientAuthKind.Bearer => "BEARER",
        ClientAuthKind.Basic => "BASIC",
        ClientAuthKind.AwsSigV4 => "AWS_SIGV4",
        ClientAuthKind.Oauth2ClientCredentials => "OAUTH2_CLIENT_CREDENTIALS",
        ClientAuthKind.Oauth2RefreshToken => "OAUTH2_REFRESH_TOKEN",
        ClientAuthKind.Oauth2JwtBearer => "OAUTH2_JWT_BEARER",
        ClientAuthKind.GoogleMetadata => "GOOGLE_METADATA",
        ClientAuthKind.LoginToken => "LOGIN_TOKEN",
        ClientAuthKind.Oauth2Password => "OAUTH2_PASSWORD",
        ClientAuthKind.Oauth2SamlBearer => "OAUTH2_SAML_BEARER",
        _ => kind.ToString()
    };

    /// <summary>Missing non-secret settings for the chosen kind. Secret presence takes a reference OR a stored value.</summary>
    public IReadOnlyList<string> MissingSettings()
    {
        // Names are added in the order they are checked. None and GOOGLE_METADATA match no case,
        // so they always return an empty list.
        var missing = new List<string>();
        // A secret counts as present when either its literal or its reference is non-blank;
        // neither is resolved here.
        bool Has(string? literal, string? setting) =>
            !string.IsNullOrWhiteSpace(literal) || !string.IsNullOrWhiteSpace(setting);
        // Static, so the list is passed in; blank or whitespace values count as missing.
        static void Required(string? value, string name, List<string> into)
        {
            if (string.IsNullOrWhiteSpace(value))
                into.Add(name);
        }
        switch (ClientAuth)
        {
            case ClientAuthKind.ApiKey:
                // When ApiKeySetting holds a reference, that reference is what is checked. It
                // therefore passes even if it later resolves to empty, a case ResolvedApiKey
                // reports at use time.
                Required(string.IsNullOrEmpty(ApiKeySetting) ? ApiKey : ApiKeySetting, "API_KEY", missing);
                // The header name matters only when the key does not travel in a query parameter.
                if (string.IsNullOrWhiteSpace(ApiKeyQueryParam))
                    Required(ApiKeyHeader, "AUTH_HEADER", missing);
                break;
            case ClientAuthKind.Bearer:
                if (!Has(BearerToken, BearerTokenSetting))
                    missing.Add("BEARER_TOKEN");
                break;
            case ClientAuthKind.Basic:
                // Only USERNAME is required; an empty password is allowed, and BasicCredential
                // then encodes "user:".
                Required(Username, "USERNAME", missing);
                break;
            case ClientAuthKind.AwsSigV4:
                Required(AwsAccessKeyId, "AWS_ACCESS_KEY_ID", missing);
                Required(AwsSecretAccessKey, "AWS_SECRET_ACCESS_KEY", missing);
                Required(AwsRegion, "AWS_REGION", missing);
                Required(AwsService, "AWS_SERVICE", missing);
                break;
            case ClientAuthKind.Oauth2ClientCredentials:
                // Either TOKEN_URL or ISSUER satisfies this. The client secret is not checked for
                // this kind.
                if (string.IsNullOrWhiteSpace(TokenUrl) && string.IsNullOrWhiteSpace(Issuer))
                    missing.Add("TOKEN_URL (or ISSUER)");
                Required(ClientId, "CLIENT_ID", missing);
                break;
            case ClientAuthKind.Oauth2RefreshToken:
                if (string.IsNullOrWhiteSpace(TokenUrl) && string.IsNullOrWhiteSpace(Issuer))
                    missing.Add("TOKEN_URL (or ISSUER)");
                if (!Has(RefreshToken, RefreshTokenSetting))
                    missing.Add("REFRESH_TOKEN");
                break;
            case ClientAuthKind.Oauth2JwtBearer:
                // SERVICE_ACCOUNT JSON carries everything; without it the caller supplies the pieces.
                if (!Has(ServiceAccountJson, ServiceAccountSetting))
                {
                    // With no service account and neither CLIENT_ID nor an assertion key, one
                    // combined name is reported. If either is given, each piece and TOKEN_URL are
                    // checked separately. For example, only CLIENT_ID set reports
                    // CLIENT_ASSERTION_KEY, plus TOKEN_URL when that is blank.
                    if (string.IsNullOrWhiteSpace(ClientId) && !Has(ClientAssertionKey, ClientAssertionKeySetting))
                        missing.Add("SERVICE_ACCOUNT (or CLIENT_ID + CLIENT_ASSERTION_KEY)");
                    else
                    {
                        Required(ClientId, "CLIENT_ID", missing);
                        if (!Has(ClientAssertionKey, ClientAssertionKeySetting))
                            missing.Add("CLIENT_ASSERTION_KEY");
                        Required(TokenUrl, "TOKEN_URL", missing);
                    }
                }
                break;
            case ClientAuthKind.LoginToken:
                Required(LoginUrl, "LOGIN_URL", missing);
                // LOGIN_BASIC "true" needs USERNAME; otherwise a LOGIN_BODY must be given.
                if (LoginBasic)
                    Required(Username, "USERNAME", missing);
                else if (string.IsNullOrWhiteSpace(LoginBody))
                    missing.Add("LOGIN_BODY (or LOGIN_BASIC \"true\")");
                break;
            case ClientAuthKind.Oauth2Password:
                // Every field of the password grant is required, including PASSWORD, which other
                // kinds leave optional.
                Required(TokenUrl, "TOKEN_URL", missing);
                Required(Username, "USERNAME", missing);
                Required(Password, "PASSWORD", missing);
                break;
            case ClientAuthKind.Oauth2SamlBearer:
                // The SAML kind needs its identity-provider URL, the token URL, a client id, a
                // subject and an assertion key, literal or referenced.
                Required(SamlIdpUrl, "SAML_IDP_URL", missing);
                Required(TokenUrl, "TOKEN_URL", missing);
                Required(ClientId, "CLIENT_ID", missing);
                Required(AssertionSubject, "ASSERTION_SUBJECT", missing);
                if (!Has(ClientAssertionKey, ClientAssertionKeySetting))
                    missing.Add("CLIENT_ASSERTION_KEY");
                break;
        }
        return missing;
    }

    /// <summary>Throws when a required non-secret setting is missing/empty for the chosen kind.</summary>
    public void Validate(string routeName, string configType = "REST_API_CONFIG")
    {
        // MissingSettings is recomputed on every call, so Validate reflects any property changes
        // made after FromSettings.
        var missing = MissingSettings();
        if (missing.Count == 0)
            return;
        // Example: Username blank under BASIC with routeName "orders" gives: Route 'orders':
        // CLIENT_AUTH "BASIC" requires a non-empty USERNAME in REST_API_CONFIG.
        throw new ArgumentException(
            $"Route '{routeName}': CLIENT_AUTH \"{ClientAuthName(ClientAuth)}\" requires a non-empty " +
            $"{string.Join(", ", missing)} in {configType}.");
    }

    /// <summary>
    /// Secret-bearing values currently in effect (already resolved) for log redaction.
    /// HTTP Basic also yields its base64 form, which is what actually goes on the wire.
    /// </summary>
    public IEnumerable<string> SecretValues()
    {
        // This is a lazy iterator. Each enumeration calls the Resolved* methods again, so
        // references yield their current values. It may also trigger ResolvedApiKey's empty-key
        // warning.
        foreach (var secret in new[]
        {
            ResolvedApiKey(), ResolvedBearerToken(), Password, ResolvedClientSecret(),
            ResolvedRefreshToken(), AwsSecretAccessKey, AwsSessionToken,
            ResolvedClientAssertionKey(), ResolvedServiceAccount()
        })
        {
            // Null and empty values are skipped, so RedactSecrets never searches for an empty
            // string.
            if (!string.IsNullOrEmpty(secret))
                yield return secret!;
        }
        // Under BASIC the base64 of "user:password" is also listed; it is sent on the wire, so
        // masking only the raw password would leave it visible.
        if (ClientAuth == ClientAuthKind.Basic && !string.IsNullOrEmpty(Username))
            yield return BasicCredential(Username!, Password ?? string.Empty);
    }

    /// <summary>Replaces every secret value found in text with "***".</summary>
    public string RedactSecrets(string text)
    {
        // Null or empty text is returned as is, without touching SecretValues.
        if (string.IsNullOrEmpty(text))
            return text;
        foreach (var secret in SecretValues())
        {
            // Values shorter than four characters are left unmasked; replacing them would also hit
            // unrelated matches in ordinary text.
            if (secret.Length >= 4)
                text = text.Replace(secret, "***", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>The base64 token of an HTTP Basic credential.</summary>
    public static string BasicCredential(string username, string password) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));

    /// <summary>
    /// Null becomes "NONE", then the value is trimmed and upper-cased, so " bearer " gives Bearer.
    /// An unknown value throws, quoting the setting as written when shown is given, else the value
    /// in quotes.
    /// </summary>
    public static ClientAuthKind ParseClientAuth(string? value, string? shown = null) => (value ?? "NONE").Trim().ToUpperInvariant() switch
    {
        "" or "NONE" => ClientAuthKind.None,
        "API_KEY" => ClientAuthKind.ApiKey,
        "BEARER" => ClientAuthKind.Bearer,
        "BASIC" => ClientAuthKind.Basic,
        "AWS_SIGV4" => ClientAuthKind.AwsSigV4,
        "OAUTH2_CLIENT_CREDENTIALS" => ClientAuthKind.Oauth2ClientCredentials,
        "OAUTH2_REFRESH_TOKEN" => ClientAuthKind.Oauth2RefreshToken,
        "OAUTH2_JWT_BEARER" => ClientAuthKind.Oauth2JwtBearer,
        "GOOGLE_METADATA" => ClientAuthKind.GoogleMetadata,
        "LOGIN_TOKEN" => ClientAuthKind.LoginToken,
        "OAUTH2_PASSWORD" => ClientAuthKind.Oauth2Password,
        "OAUTH2_SAML_BEARER" => ClientAuthKind.Oauth2SamlBearer,
        _ => throw new ArgumentException(
            $"Unknown CLIENT_AUTH {shown ?? $"'{value}'"}. Allowed: {AllowedClientAuthValues}.")
    };

    /// <summary>
    /// The setting defaults to "POST" when absent. The as-written form goes to the error, so an
    /// operator sees what they typed, not the resolved text.
    /// </summary>
    private static string ParseSettingMethod(Dictionary<string, string> settings, string setting)
    {
        var resolved = RouteHandler.GetResolvedSetting(settings, setting, "POST");
        return ParseMethod(resolved, setting, RouteHandler.SettingAsWritten(settings, setting, resolved));
    }

    /// <summary>
    /// Null means POST; "get" becomes "GET"; "PUT" throws.
    /// </summary>
    private static string ParseMethod(string? value, string setting, string? shown = null)
    {
        var method = (value ?? "POST").Trim().ToUpperInvariant();
        if (method != "POST" && method != "GET")
            throw new ArgumentException($"{setting} must be POST or GET, got {shown ?? $"'{value}'"}.");
        return method;
    }

    /// <summary>
    /// A blank value means ClientSecretBasic. Other values are matched trimmed and
    /// case-insensitive, and anything unlisted throws.
    /// </summary>
    public static TokenEndpointAuth ParseTokenAuth(string? value, string? shown = null)
    {
        if (string.IsNullOrWhiteSpace(value))
            return TokenEndpointAuth.ClientSecretBasic;
        return value.Trim().ToUpperInvariant() switch
        {
            "CLIENT_SECRET_BASIC" => TokenEndpointAuth.ClientSecretBasic,
            "CLIENT_SECRET_POST" => TokenEndpointAuth.ClientSecretPost,
            "PRIVATE_KEY_JWT" => TokenEndpointAuth.PrivateKeyJwt,
            _ => throw new ArgumentException(
                $"Unknown TOKEN_AUTH {shown ?? $"'{value}'"}. Allowed: CLIENT_SECRET_BASIC, CLIENT_SECRET_POST, PRIVATE_KEY_JWT.")
        };
    }

    /// <summary>API key value at the moment of use: a {ENV:}/{SECRET:} reference resolves now, a plain value returns as-is.</summary>
    public string ResolvedApiKey()
    {
        // With no reference, the literal is returned and no warning state changes.
        if (string.IsNullOrEmpty(ApiKeySetting))
            return ApiKey ?? string.Empty;
        // The reference is resolved on every call, so a rotated secret is used without re-reading
        // the config.
        var resolved = RouteHandler.ResolveConfigValue(ApiKeySetting) ?? string.Empty;
        // The flag is reset whenever resolution succeeds, so a key that later disappears is warned
        // about once more.
        if (resolved.Length == 0)
        {
            // Edge-triggered per route instance: the failure that makes this empty is steady,
            // so warning on every request would only flood the log.
            if (Interlocked.Exchange(ref _emptyApiKeyWarned, 1) == 0)
                Log.Warning("Outbound API key reference {Reference} is not set; requests are sent without the API key until it is.", ApiKeySetting);
        }
        else
            Volatile.Write(ref _emptyApiKeyWarned, 0);
        return resolved;
    }

    // Secret values resolved per use: a reference when one is set, otherwise the literal.
    public string ResolvedServiceAccount() => ResolveStored(ServiceAccountSetting, ServiceAccountJson);
    /// <summary>
    /// Each of these returns the reference's current value when one is bound, otherwise the
    /// literal, and never null.
    /// </summary>
    public string ResolvedClientSecret() => ResolveStored(ClientSecretSetting, ClientSecret);
    public string ResolvedRefreshToken() => ResolveStored(RefreshTokenSetting, RefreshToken);
    public string ResolvedClientAssertionKey() => ResolveStored(ClientAssertionKeySetting, ClientAssertionKey);
    public string ResolvedBearerToken() => ResolveStored(BearerTokenSetting, BearerToken);

    /// <summary>
    /// An empty reference counts as none. A reference that resolves to null gives an empty string.
    /// </summary>
    private static string ResolveStored(string? setting, string? literal) =>
        string.IsNullOrEmpty(setting) ? (literal ?? string.Empty) : (RouteHandler.ResolveConfigValue(setting) ?? string.Empty);

    /// <summary>
    /// Same presence rule as the Has helper in MissingSettings: either the literal or the reference
    /// being non-blank is enough.
    /// </summary>
    private static bool HasStored(string? literal, string? setting) =>
        !string.IsNullOrWhiteSpace(literal) || !string.IsNullOrWhiteSpace(setting);

    // Reference-or-stored binding rule for a secret setting: a literal value stays literal and is
    // resolved once here; a {ENV:}/{SECRET:} reference stays a reference so rotation flows without
    // a config re-read. FallbackKey lets BEARER_TOKEN keep reading the legacy shared AUTH_SECRET.
    private static string? RawSetting(Dictionary<string, string> settings, string key) =>
        settings.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// The fallback key is read only when the primary is missing or blank. For example,
    /// BEARER_TOKEN unset and AUTH_SECRET set to a plain value gives a literal resolved from
    /// AUTH_SECRET.
    /// </summary>
    private static void BindCredential(Dictionary<string, string> settings, string key,
        out string? literal, out string? setting, string? fallbackKey = null)
    {
        var raw = RawSetting(settings, key);
        if (string.IsNullOrWhiteSpace(raw) && fallbackKey != null)
            raw = RawSetting(settings, fallbackKey);
        // A reference is kept raw so each use resolves it again; the literal is set to empty, not
        // null.
        if (RouteHandler.IsCredentialReference(raw))
        {
            setting = raw;
            literal = string.Empty;
        }
        else
        {
            setting = null;
            // A plain value is resolved once here. A missing or empty raw value leaves the literal
            // null.
            literal = string.IsNullOrEmpty(raw) ? null : RouteHandler.ResolveConfigValue(raw);
        }
    }

    public static OutboundAuthOptions FromSettings(Dictionary<string, string> settings)
    {
        // A null dictionary gives all defaults, with kind None.
        settings ??= new Dictionary<string, string>();
        var kindText = RouteHandler.GetResolvedSetting(settings, "CLIENT_AUTH", "NONE");
        // An unknown CLIENT_AUTH throws here, before any other setting is read.
        var clientAuth = ParseClientAuth(kindText, RouteHandler.SettingAsWritten(settings, "CLIENT_AUTH", kindText));
        // API_KEY literal or reference; AUTH_SECRET is still read as a fallback.
        var rawApiKey = RawSetting(settings, "API_KEY") ?? RawSetting(settings, "AUTH_SECRET");
        // The lookup above uses ??, so AUTH_SECRET is used only when API_KEY is absent. A present
        // but blank API_KEY does not fall back, unlike BindCredential's blank test.
        string? apiKey, apiKeySetting = null;
        // A reference leaves ApiKey empty and is resolved per request by ResolvedApiKey. A plain
        // value is resolved now, with the same AUTH_SECRET fallback.
        if (RouteHandler.IsCredentialReference(rawApiKey))
        {
            apiKeySetting = rawApiKey;
            apiKey = string.Empty;
        }
        else
            apiKey = RouteHandler.GetResolvedSetting(settings, "API_KEY", null)
                     ?? RouteHandler.GetResolvedSetting(settings, "AUTH_SECRET", null);
        // Only BEARER_TOKEN falls back to AUTH_SECRET; the other four secrets read just their own
        // key.
        BindCredential(settings, "CLIENT_SECRET", out var clientSecret, out var clientSecretSetting);
        BindCredential(settings, "REFRESH_TOKEN", out var refreshToken, out var refreshTokenSetting);
        BindCredential(settings, "SERVICE_ACCOUNT", out var serviceAccountJson, out var serviceAccountSetting);
        BindCredential(settings, "CLIENT_ASSERTION_KEY", out var clientAssertionKey, out var clientAssertionKeySetting);
        BindCredential(settings, "BEARER_TOKEN", out var bearerToken, out var bearerTokenSetting, fallbackKey: "AUTH_SECRET");

        // TOKEN_AUTH is parsed inside the initializer, so an unknown value throws here.
        var options = new OutboundAuthOptions
        {
            ClientAuth = clientAuth,
            TokenAuth = ParseTokenAuth(
                RouteHandler.GetResolvedSetting(settings, "TOKEN_AUTH", null),
                RouteHandler.SettingAsWritten(settings, "TOKEN_AUTH", RouteHandler.GetResolvedSetting(settings, "TOKEN_AUTH", null))),
            Issuer = RouteHandler.GetResolvedSetting(settings, "ISSUER", null),
            TokenUrl = RouteHandler.GetResolvedSetting(settings, "TOKEN_URL", null),
            ClientId = RouteHandler.GetResolvedSetting(settings, "CLIENT_ID", null),
            ClientSecret = clientSecret, ClientSecretSetting = clientSecretSetting,
            RefreshToken = refreshToken, RefreshTokenSetting = refreshTokenSetting,
            Scope = RouteHandler.GetResolvedSetting(settings, "SCOPE", null),
            Audience = RouteHandler.GetResolvedSetting(settings, "AUDIENCE", null),
            ServiceAccountJson = serviceAccountJson, ServiceAccountSetting = serviceAccountSetting,
            ClientAssertionKey = clientAssertionKey, ClientAssertionKeySetting = clientAssertionKeySetting,
            BearerToken = bearerToken, BearerTokenSetting = bearerTokenSetting,
            ApiKey = apiKey, ApiKeySetting = apiKeySetting,
            ApiKeyHeader = RouteHandler.GetResolvedSetting(settings, "AUTH_HEADER", "X-API-Key"),
            ApiKeyPrefix = RouteHandler.GetResolvedSetting(settings, "AUTH_PREFIX", null),
            ApiKeyQueryParam = RouteHandler.GetResolvedSetting(settings, "AUTH_QUERY_PARAM", null),
            Username = RouteHandler.GetResolvedSetting(settings, "USERNAME", null),
            Password = RouteHandler.GetResolvedSetting(settings, "PASSWORD", null),
            AwsAccessKeyId = RouteHandler.GetResolvedSetting(settings, "AWS_ACCESS_KEY_ID", null),
            AwsSecretAccessKey = RouteHandler.GetResolvedSetting(settings, "AWS_SECRET_ACCESS_KEY", null),
            AwsSessionToken = RouteHandler.GetResolvedSetting(settings, "AWS_SESSION_TOKEN", null),
            AwsRegion = RouteHandler.GetResolvedSetting(settings, "AWS_REGION", null),
            AwsService = RouteHandler.GetResolvedSetting(settings, "AWS_SERVICE", null)
        };
        options.AuthHeaderSet = !string.IsNullOrWhiteSpace(RouteHandler.GetResolvedSetting(settings, "AUTH_HEADER", null));
        options.AuthPrefixSet = RouteHandler.GetResolvedSetting(settings, "AUTH_PREFIX", null) != null;
        options.LoginBody = RouteHandler.GetResolvedSetting(settings, "LOGIN_BODY", null);
        options.LoginContentType = RouteHandler.GetResolvedSetting(settings, "LOGIN_CONTENT_TYPE", "application/json");
        options.LoginAccept = RouteHandler.GetResolvedSetting(settings, "LOGIN_ACCEPT", "application/json");
        options.LoginBasic = string.Equals(
            RouteHandler.GetResolvedSetting(settings, "LOGIN_BASIC", "false"), "true", StringComparison.OrdinalIgnoreCase);
        // Both methods default to POST and throw for anything other than POST or GET.
        options.LoginMethod = ParseSettingMethod(settings, "LOGIN_METHOD");
        options.TokenMethod = ParseSettingMethod(settings, "TOKEN_METHOD");
        options.TokenPath = RouteHandler.GetResolvedSetting(settings, "TOKEN_PATH", "access_token");
        options.TokenHeaders = RouteHandler.GetResolvedSetting(settings, "TOKEN_HEADERS", null);
        options.TokenParams = RouteHandler.GetResolvedSetting(settings, "TOKEN_PARAMS", null);
        options.AssertionSubject = RouteHandler.GetResolvedSetting(settings, "ASSERTION_SUBJECT", null);
        options.AssertionAudience = RouteHandler.GetResolvedSetting(settings, "ASSERTION_AUDIENCE", null);
        options.SamlIdpUrl = RouteHandler.GetResolvedSetting(settings, "SAML_IDP_URL", null);
        options.IgnoreCertificateErrors = string.Equals(
            RouteHandler.GetResolvedSetting(settings, "IGNORE_CERT_ERRORS", "false"), "true", StringComparison.OrdinalIgnoreCase);
        // " 600 " is trimmed and gives 600. "0", "-5" or "abc" throw, quoting the setting as
        // written.
        var ttlText = RouteHandler.GetResolvedSetting(settings, "TOKEN_TTL", null);
        if (!string.IsNullOrWhiteSpace(ttlText))
        {
            if (!int.TryParse(ttlText.Trim(), out var ttl) || ttl < 1)
                throw new ArgumentException($"TOKEN_TTL must be a positive number of seconds, got {RouteHandler.SettingAsWritten(settings, "TOKEN_TTL", ttlText)}.");
            options.TokenTtlSeconds = ttl;
        }
        // Login endpoints written as base-relative paths resolve against the base address.
        // BASE_URL is accepted as a synonym for BASE_ADDRESS.
        var baseUrl = RouteHandler.GetResolvedSetting(settings, "BASE_URL", null)
                      ?? RouteHandler.GetResolvedSetting(settings, "BASE_ADDRESS", null);
        // Only blank-free values that start with "/" are rewritten, and only when the base parses
        // as an absolute URI. Absolute URLs, blanks and values without a usable base are returned
        // unchanged. BASE_URL takes precedence over BASE_ADDRESS.
        string? Resolve(string? url) =>
            !string.IsNullOrWhiteSpace(url) && url.TrimStart().StartsWith('/')
                && Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
                    ? TalroTix.Routes.DB.RESTApiClient.ResolveEndpoint(baseUri, url.Trim()).ToString()
                    : url;
        options.LoginUrl = Resolve(RouteHandler.GetResolvedSetting(settings, "LOGIN_URL", null));
        // TokenUrl was set in the initializer and is rewritten here; Issuer is left as written.
        options.TokenUrl = Resolve(options.TokenUrl);
        options.SamlIdpUrl = Resolve(options.SamlIdpUrl);
        // A blank METADATA_URL keeps the default metadata endpoint.
        var metadataUrl = RouteHandler.GetResolvedSetting(settings, "METADATA_URL", null);
        if (!string.IsNullOrWhiteSpace(metadataUrl))
            options.MetadataUrl = metadataUrl;
        return options;
    }

    // The first empty API_KEY per route instance is reported; conditions that persist across
    // requests otherwise produce one identical line per request.
    private int _emptyApiKeyWarned;
}

/// <summary>
/// Non-secret snapshot of a route's outbound token cache.
/// </summary>
public sealed class OutboundTokenSnapshot
{
    /// <summary>
    /// A copy of token state that holds only status, expiry, issuer and error text, never the token
    /// itself.
    /// </summary>
    public bool TokenOk { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>
    /// Takes the clock as a delegate so callers and tests choose the time source. The remaining
    /// seconds are rounded down and clamped at zero: 12.7 s left gives 12, and 5 s past expiry
    /// gives 0. No expiry gives null.
    /// </summary>
    public int? ExpiresInSeconds(Func<DateTimeOffset> utcNow)
    {
        if (ExpiresAt == null)
            return null;
        var seconds = (int)Math.Floor((ExpiresAt.Value - utcNow()).TotalSeconds);
        return Math.Max(0, seconds);
    }
    /// <summary>
    /// Issuer and Error default to empty strings rather than null.
    /// </summary>
    public string Issuer { get; init; } = "";
    public string Error { get; init; } = "";
}

/// <summary>
/// A token-endpoint failure that carries the upstream HTTP status, so callers can
/// classify it as terminal versus transient.
/// </summary>
public sealed class OutboundTokenEndpointException : InvalidOperationException
{
    /// <summary>
    /// The status is stored alongside the message so callers need not parse the text.
    /// </summary>
    public OutboundTokenEndpointException(string message, int statusCode) : base(message) => StatusCode = statusCode;

    /// <summary>
    /// Transient is derived from this code: 503, 408 and 429 count as transient, while 400 or 401
    /// count as terminal.
    /// </summary>
    public int StatusCode { get; }

    /// <summary>5xx, 408 and 429 may clear on their own; any other status will not.</summary>
    public bool Transient => StatusCode >= 500 || StatusCode == 408 || StatusCode == 429;
}
