/*
 * Turns a route's resolved config settings into an OutboundAuthOptions object describing how
 * outgoing REST calls authenticate, checks that the chosen style has its required credentials, and
 * redacts those credentials from text. FromSettings is the entry point: it parses CLIENT_AUTH and
 * TOKEN_AUTH into enums, reads each credential key through RouteHandler.GetResolvedSetting,
 * validates the HTTP methods and TOKEN_TTL, and resolves root-relative endpoint URLs against the
 * route's base address. Validate calls MissingSettings and throws one ArgumentException naming
 * every absent key. SecretValues feeds RedactSecrets. OutboundTokenSnapshot reports the state of a
 * cached access token, including the seconds left until expiry.
 */
using TalroTix.Routes.DB;

namespace TalroTix.Routes.Auth;

/// <summary>
/// The outbound credential style used by REST-type routes, parsed once per route from its
/// config block (CLIENT_AUTH). Empty/unset style = NONE.
/// </summary>
public enum ClientAuthKind
{
    None,
    ApiKey,
    Bearer,
    Basic,
    AwsSigV4,
    Oauth2ClientCredentials,
    Oauth2RefreshToken,
    Oauth2JwtBearer,
    GoogleMetadata,
    LoginToken,
    Oauth2Password,
    Oauth2SamlBearer
}

/// <summary>Client authentication at the token endpoint.</summary>
public enum TokenEndpointAuth
{
    /// <summary>
    /// ClientSecretBasic is the default both in the property initializer and in ParseTokenAuth when
    /// TOKEN_AUTH is blank.
    /// </summary>
    ClientSecretBasic,
    ClientSecretPost,
    PrivateKeyJwt
}

/// <summary>
/// Holds one route's outbound auth settings as mostly raw strings. MissingSettings checks only the
/// fields that matter for the current ClientAuth. FromSettings builds instances and passes defaults
/// to GetResolvedSetting that match the initializers below.
/// </summary>
public sealed class OutboundAuthOptions
{
    /// <summary>Every authorization value a route config accepts, defined ONCE. Unknown
    /// values are a hard error.</summary>
    public const string AllowedClientAuthValues = "NONE, API_KEY, BEARER, BASIC, AWS_SIGV4, " +
        "OAUTH2_CLIENT_CREDENTIALS, OAUTH2_REFRESH_TOKEN, OAUTH2_JWT_BEARER, " +
        "GOOGLE_METADATA, LOGIN_TOKEN, OAUTH2_PASSWORD, OAUTH2_SAML_BEARER";

    /// <summary>
    /// Defaults to None, for which MissingSettings requires nothing.
    /// </summary>
    public ClientAuthKind ClientAuth { get; set; } = ClientAuthKind.None;
    public TokenEndpointAuth TokenAuth { get; set; } = TokenEndpointAuth.ClientSecretBasic;

    public string? Issuer { get; set; }
    public string? TokenUrl { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? RefreshToken { get; set; }
    public string? Scope { get; set; }
    public string? Audience { get; set; }
    public string? ServiceAccountJson { get; set; }
    public string? ClientAssertionKey { get; set; }

    public string? BearerToken { get; set; }
    public string? ApiKey { get; set; }
    /// <summary>
    /// FromSettings overwrites this with AUTH_HEADER, falling back to the same "X-API-Key".
    /// LOGIN_TOKEN uses this value only when AuthHeaderSet is true.
    /// </summary>
    public string ApiKeyHeader { get; set; } = "X-API-Key";
    public string? ApiKeyPrefix { get; set; }
    public string? ApiKeyQueryParam { get; set; }

    public string? Username { get; set; }
    public string? Password { get; set; }          // BASIC and OAUTH2_PASSWORD

    public string? AwsAccessKeyId { get; set; }
    public string? AwsSecretAccessKey { get; set; }
    public string? AwsSessionToken { get; set; }
    public string? AwsRegion { get; set; }
    public string? AwsService { get; set; }

    // ---- LOGIN_TOKEN ----
    public string? LoginUrl { get; set; }
    public string LoginMethod { get; set; } = "POST";
    public string? LoginBody { get; set; }
    public string LoginContentType { get; set; } = "application/json";
    public string LoginAccept { get; set; } = "application/json";
    public bool LoginBasic { get; set; }
    public string TokenPath { get; set; } = "access_token";
    public string? TokenHeaders { get; set; }
    public bool AuthHeaderSet { get; set; }        // AUTH_HEADER explicitly provided
    public bool AuthPrefixSet { get; set; }        // AUTH_PREFIX explicitly provided
    public string? TokenParams { get; set; }
    /// <summary>
    /// Example: with AUTH_HEADER unset the token goes in Authorization; with AUTH_HEADER "X-Token"
    /// it goes in X-Token. A whitespace-only AUTH_HEADER leaves AuthHeaderSet false and so also
    /// falls back to Authorization.
    /// </summary>
    public string LoginTokenHeader => AuthHeaderSet && !string.IsNullOrWhiteSpace(ApiKeyHeader) ? ApiKeyHeader! : "Authorization";
    /// <summary>
    /// AuthPrefixSet is true whenever AUTH_PREFIX resolves to non-null, even an empty string, and
    /// then the token is sent with that prefix or none at all. Otherwise "Bearer " with its
    /// trailing space is prepended.
    /// </summary>
    public string LoginTokenPrefix => AuthPrefixSet ? (ApiKeyPrefix ?? "") : "Bearer ";
    /// <summary>
    /// The default lifetime is 1800 seconds, which is 30 minutes. FromSettings replaces it only
    /// with a positive integer from TOKEN_TTL.
    /// </summary>
    public int TokenTtlSeconds { get; set; } = 1800;
    public string TokenMethod { get; set; } = "POST";

    public string? AssertionSubject { get; set; }
    public string? AssertionAudience { get; set; }

    // ---- OAUTH2_SAML_BEARER ----
    public string? SamlIdpUrl { get; set; }
    /// <summary>Set from IGNORE_CERT_ERRORS; off by default.</summary>
    public bool IgnoreCertificateErrors { get; set; }
    /// <summary>
    /// This is the GOOGLE_METADATA endpoint unless a non-blank METADATA_URL replaces it.
    /// </summary>
    public string MetadataUrl { get; set; } = "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/token";

    /// <summary>True when the route must cache and refresh an access token (vs. static secrets).</summary>
    public bool NeedsAccessToken => ClientAuth is ClientAuthKind.Oauth2ClientCredentials or ClientAuthKind.Oauth2RefreshToken
        or ClientAuthKind.Oauth2JwtBearer or ClientAuthKind.GoogleMetadata or ClientAuthKind.LoginToken or ClientAuthKind.Oauth2Password or ClientAuthKind.Oauth2SamlBearer;

    /// <summary>
    /// Inverse of ParseClientAuth, so error messages show the config spelling. The fallback arm
    /// covers enum values outside the listed ones, such as a cast integer.
    /// </summary>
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

    /// <summary>Missing credential settings for the configured authorization style,
    /// as the config keys an operator must supply.</summary>
    public IReadOnlyList<string> MissingSettings()
    {
        // Collects names rather than stopping at the first one, so Validate can report every
        // missing key in one message.
        var missing = new List<string>();
        void Require(string? value, string name)
        {
            // Whitespace-only values count as missing, so API_KEY "  " is reported.
            if (string.IsNullOrWhiteSpace(value)) missing.Add(name);
        }
        // None, GoogleMetadata and any kind without a case require nothing and leave the list
        // empty.
        switch (ClientAuth)
        {
            case ClientAuthKind.ApiKey:
                Require(ApiKey, "API_KEY");
                // The header is required only when the key is not sent as a query parameter. With
                // AUTH_QUERY_PARAM set, a blank AUTH_HEADER is accepted.
                if (string.IsNullOrWhiteSpace(ApiKeyQueryParam)) Require(ApiKeyHeader, "AUTH_HEADER");
                break;
            case ClientAuthKind.Bearer:
                Require(BearerToken, "BEARER_TOKEN");
                break;
            case ClientAuthKind.Basic:
                // Only USERNAME is checked. PASSWORD may be empty, and BasicCredential then
                // encodes "user:".
                Require(Username, "USERNAME");
                break;
            case ClientAuthKind.AwsSigV4:
                Require(AwsAccessKeyId, "AWS_ACCESS_KEY_ID");
                Require(AwsSecretAccessKey, "AWS_SECRET_ACCESS_KEY");
                Require(AwsRegion, "AWS_REGION");
                Require(AwsService, "AWS_SERVICE");
                break;
            case ClientAuthKind.Oauth2ClientCredentials:
                // Either endpoint satisfies this check. CLIENT_SECRET is not checked for this
                // style.
                if (string.IsNullOrWhiteSpace(TokenUrl) && string.IsNullOrWhiteSpace(Issuer)) missing.Add("TOKEN_URL (or ISSUER)");
                Require(ClientId, "CLIENT_ID");
                break;
            case ClientAuthKind.Oauth2RefreshToken:
                if (string.IsNullOrWhiteSpace(TokenUrl) && string.IsNullOrWhiteSpace(Issuer)) missing.Add("TOKEN_URL (or ISSUER)");
                Require(RefreshToken, "REFRESH_TOKEN");
                break;
            case ClientAuthKind.Oauth2JwtBearer:
                // A service-account JSON alone is enough. Otherwise the CLIENT_ID plus
                // CLIENT_ASSERTION_KEY pair is needed. Once either half is given, the other half
                // and TOKEN_URL are each reported by name.
                if (string.IsNullOrWhiteSpace(ServiceAccountJson))
                {
                    if (string.IsNullOrWhiteSpace(ClientId) && string.IsNullOrWhiteSpace(ClientAssertionKey))
                    {
                        missing.Add("SERVICE_ACCOUNT (or CLIENT_ID + CLIENT_ASSERTION_KEY)");
                    }
                    else
                    {
                        Require(ClientId, "CLIENT_ID");
                        Require(ClientAssertionKey, "CLIENT_ASSERTION_KEY");
                        Require(TokenUrl, "TOKEN_URL");
                    }
                }
                break;
            case ClientAuthKind.LoginToken:
                Require(LoginUrl, "LOGIN_URL");
                // With LOGIN_BASIC only USERNAME is needed. Otherwise a non-blank LOGIN_BODY is
                // required.
                if (LoginBasic) Require(Username, "USERNAME");
                else if (string.IsNullOrWhiteSpace(LoginBody)) missing.Add("LOGIN_BODY (or LOGIN_BASIC \"true\")");
                break;
            case ClientAuthKind.Oauth2Password:
                Require(TokenUrl, "TOKEN_URL"); Require(Username, "USERNAME"); Require(Password, "PASSWORD");
                break;
            case ClientAuthKind.Oauth2SamlBearer:
                Require(SamlIdpUrl, "SAML_IDP_URL"); Require(TokenUrl, "TOKEN_URL"); Require(ClientId, "CLIENT_ID");
                Require(AssertionSubject, "ASSERTION_SUBJECT"); Require(ClientAssertionKey, "CLIENT_ASSERTION_KEY");
                break;
        }
        return missing;
    }

    /// <summary>One generic remediation for every outbound REST route and connector.</summary>
    public void Validate(string routeName, string configType = "REST_API_CONFIG")
    {
        // Example: AWS_SIGV4 with only a key id on route r throws "Route 'r': CLIENT_AUTH
        // "AWS_SIGV4" requires a non-empty AWS_SECRET_ACCESS_KEY, AWS_REGION, AWS_SERVICE in
        // REST_API_CONFIG."
        var missing = MissingSettings();
        if (missing.Count > 0)
        {
            throw new ArgumentException(
                $"Route '{routeName}': CLIENT_AUTH \"{ClientAuthName(ClientAuth)}\" requires a non-empty " +
                $"{string.Join(", ", missing)} in {configType}.");
        }
    }

    /// <summary>Secret values to redact from logs and config GET responses.</summary>
    public IEnumerable<string> SecretValues()
    {
        // Yields each non-empty secret field in this order. Username, ClientId and the URLs are
        // not treated as secrets.
        foreach (var value in new[] { ApiKey, BearerToken, Password, ClientSecret, RefreshToken,
            AwsSecretAccessKey, AwsSessionToken, ClientAssertionKey, ServiceAccountJson })
        {
            if (!string.IsNullOrEmpty(value)) yield return value;
        }
        // the generated BASIC credential must match redacted payloads/error bodies too
        if (ClientAuth == ClientAuthKind.Basic && !string.IsNullOrEmpty(Username))
            yield return BasicCredential(Username!, Password);
    }

    public string RedactSecrets(string? text)
    {
        // Null or empty input is returned as it came in.
        if (string.IsNullOrEmpty(text)) return text!;
        foreach (var secret in SecretValues())
        {
            // Secrets shorter than four characters are left in place, which keeps very short
            // values from matching ordinary text. Replacement is ordinal and case-sensitive and
            // follows the order of SecretValues.
            if (secret.Length >= 4) text = text.Replace(secret, "***", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Example: username "a" and password "b" encode "a:b" as "YTpi". A null password concatenates
    /// as empty, giving "a:".
    /// </summary>
    public static string BasicCredential(string username, string? password)
        => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":" + password));

    public static ClientAuthKind ParseClientAuth(string? value)
    {
        // Blank or missing means None. Matching is case-insensitive after trimming, so " bearer "
        // parses as Bearer. An unknown value throws with the AllowedClientAuthValues list.
        if (string.IsNullOrWhiteSpace(value)) return ClientAuthKind.None;
        return value.Trim().ToUpperInvariant() switch
        {
            "NONE" => ClientAuthKind.None,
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
            _ => throw new ArgumentException($"Unknown CLIENT_AUTH '{value}'. Allowed: {AllowedClientAuthValues}.")
        };
    }

    static string ParseMethod(string? value, string setting)
    {
        // Null becomes POST. Input is trimmed and upper-cased, so " get " becomes GET. Anything
        // else, including an empty string, throws an error that names the setting.
        var method = (value ?? "POST").Trim().ToUpperInvariant();
        if (method is not ("POST" or "GET")) throw new ArgumentException(setting + " must be POST or GET, got '" + value + "'.");
        return method;
    }

    public static TokenEndpointAuth ParseTokenAuth(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return TokenEndpointAuth.ClientSecretBasic;
        return value.Trim().ToUpperInvariant() switch
        {
            "CLIENT_SECRET_BASIC" => TokenEndpointAuth.ClientSecretBasic,
            "CLIENT_SECRET_POST" => TokenEndpointAuth.ClientSecretPost,
            "PRIVATE_KEY_JWT" => TokenEndpointAuth.PrivateKeyJwt,
            _ => throw new ArgumentException("Unknown TOKEN_AUTH '" + value + "'. Allowed: CLIENT_SECRET_BASIC, CLIENT_SECRET_POST, PRIVATE_KEY_JWT.")
        };
    }

    public static OutboundAuthOptions FromSettings(System.Collections.Generic.Dictionary<string, string>? settings)
    {
        // A null dictionary is treated as empty, so every setting takes its default and the result
        // is a None route.
        settings ??= new();
        // CLIENT_AUTH is parsed first, so an unknown style throws before any other setting is
        // read.
        var kind = ParseClientAuth(RouteHandler.GetResolvedSetting(settings, "CLIENT_AUTH", "NONE"));
        // BEARER_TOKEN and API_KEY each fall back to the shared AUTH_SECRET key, so one secret
        // serves whichever of the two styles is chosen.
        var options = new OutboundAuthOptions
        {
            ClientAuth = kind,
            TokenAuth = ParseTokenAuth(RouteHandler.GetResolvedSetting(settings, "TOKEN_AUTH")),
            Issuer = RouteHandler.GetResolvedSetting(settings, "ISSUER"),
            TokenUrl = RouteHandler.GetResolvedSetting(settings, "TOKEN_URL"),
            ClientId = RouteHandler.GetResolvedSetting(settings, "CLIENT_ID"),
            ClientSecret = RouteHandler.GetResolvedSetting(settings, "CLIENT_SECRET"),
            RefreshToken = RouteHandler.GetResolvedSetting(settings, "REFRESH_TOKEN"),
            Scope = RouteHandler.GetResolvedSetting(settings, "SCOPE"),
            Audience = RouteHandler.GetResolvedSetting(settings, "AUDIENCE"),
            ServiceAccountJson = RouteHandler.GetResolvedSetting(settings, "SERVICE_ACCOUNT"),
            ClientAssertionKey = RouteHandler.GetResolvedSetting(settings, "CLIENT_ASSERTION_KEY"),
            BearerToken = RouteHandler.GetResolvedSetting(settings, "BEARER_TOKEN") ?? RouteHandler.GetResolvedSetting(settings, "AUTH_SECRET"),
            ApiKey = RouteHandler.GetResolvedSetting(settings, "API_KEY") ?? RouteHandler.GetResolvedSetting(settings, "AUTH_SECRET"),
            ApiKeyHeader = RouteHandler.GetResolvedSetting(settings, "AUTH_HEADER", "X-API-Key")!,
            ApiKeyPrefix = RouteHandler.GetResolvedSetting(settings, "AUTH_PREFIX"),
            ApiKeyQueryParam = RouteHandler.GetResolvedSetting(settings, "AUTH_QUERY_PARAM"),
            Username = RouteHandler.GetResolvedSetting(settings, "USERNAME"),
            Password = RouteHandler.GetResolvedSetting(settings, "PASSWORD"),
            AwsAccessKeyId = RouteHandler.GetResolvedSetting(settings, "AWS_ACCESS_KEY_ID"),
            AwsSecretAccessKey = RouteHandler.GetResolvedSetting(settings, "AWS_SECRET_ACCESS_KEY"),
            AwsSessionToken = RouteHandler.GetResolvedSetting(settings, "AWS_SESSION_TOKEN"),
            AwsRegion = RouteHandler.GetResolvedSetting(settings, "AWS_REGION"),
            AwsService = RouteHandler.GetResolvedSetting(settings, "AWS_SERVICE")
        };
        // A whitespace-only AUTH_HEADER does not count as set, while AUTH_PREFIX counts whenever
        // it resolves to non-null. These two flags drive LoginTokenHeader and LoginTokenPrefix.
        options.AuthHeaderSet = !string.IsNullOrWhiteSpace(RouteHandler.GetResolvedSetting(settings, "AUTH_HEADER"));
        options.AuthPrefixSet = RouteHandler.GetResolvedSetting(settings, "AUTH_PREFIX") != null;
        options.LoginBody = RouteHandler.GetResolvedSetting(settings, "LOGIN_BODY");
        options.LoginContentType = RouteHandler.GetResolvedSetting(settings, "LOGIN_CONTENT_TYPE", "application/json")!;
        options.LoginAccept = RouteHandler.GetResolvedSetting(settings, "LOGIN_ACCEPT", "application/json")!;
        // Only a case-insensitive "true" turns the flag on. Values such as "yes" or "1" leave it
        // off.
        options.LoginBasic = string.Equals(RouteHandler.GetResolvedSetting(settings, "LOGIN_BASIC", "false"), "true", StringComparison.OrdinalIgnoreCase);
        // Both methods are validated here even for styles that never use them, so an invalid
        // LOGIN_METHOD makes FromSettings throw for any route.
        options.LoginMethod = ParseMethod(RouteHandler.GetResolvedSetting(settings, "LOGIN_METHOD", "POST"), "LOGIN_METHOD");
        options.TokenMethod = ParseMethod(RouteHandler.GetResolvedSetting(settings, "TOKEN_METHOD", "POST"), "TOKEN_METHOD");
        options.TokenPath = RouteHandler.GetResolvedSetting(settings, "TOKEN_PATH", "access_token");
        options.TokenHeaders = RouteHandler.GetResolvedSetting(settings, "TOKEN_HEADERS");
        options.TokenParams = RouteHandler.GetResolvedSetting(settings, "TOKEN_PARAMS");
        options.AssertionSubject = RouteHandler.GetResolvedSetting(settings, "ASSERTION_SUBJECT");
        options.AssertionAudience = RouteHandler.GetResolvedSetting(settings, "ASSERTION_AUDIENCE");
        options.SamlIdpUrl = RouteHandler.GetResolvedSetting(settings, "SAML_IDP_URL");
        options.IgnoreCertificateErrors = string.Equals(RouteHandler.GetResolvedSetting(settings, "IGNORE_CERT_ERRORS", "false"), "true", StringComparison.OrdinalIgnoreCase);
        var ttlText = RouteHandler.GetResolvedSetting(settings, "TOKEN_TTL");
        if (!string.IsNullOrWhiteSpace(ttlText))
        {
            // TOKEN_TTL must parse as an int of at least 1, so "0", "-5" or "30m" throw. A blank
            // value keeps the 1800 default.
            if (!int.TryParse(ttlText.Trim(), out var ttl) || ttl < 1)
                throw new ArgumentException("TOKEN_TTL must be a positive number of seconds, got '" + ttlText + "'.");
            options.TokenTtlSeconds = ttl;
        }
        // LOGIN_URL / TOKEN_URL / SAML_IDP_URL may be root-relative ("/api/...") resolved against this
        // route's BASE_URL (or the connector's BASE_ADDRESS); a full URL passes through.
        var baseUrl = RouteHandler.GetResolvedSetting(settings, "BASE_URL") ?? RouteHandler.GetResolvedSetting(settings, "BASE_ADDRESS");
        // Only values that start with '/' after leading whitespace are resolved, and only when the
        // base parses as an absolute URI, in which case RESTApiClient.ResolveEndpoint combines
        // them. BASE_URL takes precedence over BASE_ADDRESS. A full URL, a blank value or an
        // unusable base returns the input unchanged.
        string? Resolve(string? url) => !string.IsNullOrWhiteSpace(url) && url!.TrimStart().StartsWith('/')
            && Uri.TryCreate(baseUrl, UriKind.Absolute, out var b)
                ? DB.RESTApiClient.ResolveEndpoint(b, url.Trim()).ToString()
                : url;
        options.LoginUrl = Resolve(RouteHandler.GetResolvedSetting(settings, "LOGIN_URL"));
        // TokenUrl and SamlIdpUrl were already read in the initializer, so they are resolved in
        // place. Issuer is not resolved.
        options.TokenUrl = Resolve(options.TokenUrl);
        options.SamlIdpUrl = Resolve(options.SamlIdpUrl);
        var metadataUrl = RouteHandler.GetResolvedSetting(settings, "METADATA_URL");
        if (!string.IsNullOrWhiteSpace(metadataUrl)) options.MetadataUrl = metadataUrl!;
        return options;
    }
}

/// <summary>Snapshot of the cached outbound access token.</summary>
public sealed class OutboundTokenSnapshot
{
    public string Issuer { get; init; } = "";
    public bool TokenOk { get; init; }
    public string Error { get; init; } = "";
    /// <summary>
    /// Example for ExpiresInSeconds: 90.7 seconds left floors to 90, and an expiry already past
    /// clamps to 0 instead of going negative. The clock is passed in, so callers supply the current
    /// time.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>Seconds until the cached token expires (null when unknown).</summary>
    public int? ExpiresInSeconds(Func<DateTimeOffset> utcNow)
        => ExpiresAt.HasValue ? Math.Max(0, (int)Math.Floor((ExpiresAt.Value - utcNow()).TotalSeconds)) : null;
}
