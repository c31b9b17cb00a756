/*
 * Attaches outbound credentials to REST requests and gRPC metadata for the auth kind configured on
 * a route. Static kinds (API key, bearer, basic) are written straight onto the request, and AWS
 * SigV4 signs it. The other kinds (the OAuth2 grants, a metadata server, a login endpoint) fetch
 * an access token and cache it until RefreshSkewSeconds before it expires. Fetched tokens go
 * through GetAccessTokenAsync, which checks the cache, then takes a one-slot semaphore, checks
 * again and dispatches to a per-kind fetcher. Each fetcher resolves the token URL, builds form
 * fields and calls RequestTokenAsync. The cached token, its expiry, the resolved URL, the last
 * error, the signing key and the extra login headers are shared by all callers of one instance.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using TalroTix.Station;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

#nullable enable

namespace TalroTix.Routes.Auth;

/// <summary>Obtains and caches outbound access tokens for one route.</summary>
public sealed class OutboundTokenProvider : IDisposable
{
    /// <summary>
    /// Value sent as grant_type when the token request presents a signed JWT assertion instead of a
    /// client secret (FetchJwtBearerTokenAsync).
    /// </summary>
    private const string JwtBearerGrant = "urn:ietf:params:oauth:grant-type:jwt-bearer";
    /// <summary>
    /// Value sent as client_assertion_type when TOKEN_AUTH is PRIVATE_KEY_JWT, alongside the JWT
    /// that ApplyClientAuthentication signs with the client's key.
    /// </summary>
    private const string ClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

    /// <summary>
    /// Route configuration; its ClientAuth and TokenAuth values select every branch in the methods
    /// below.
    /// </summary>
    private readonly OutboundAuthOptions _options;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor built _http itself, so Dispose never disposes a client passed
    /// in by the caller.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Clock used for expiry checks, JWT iat/exp claims and SigV4 timestamps; it can be injected so
    /// a test can pin the time.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// One-slot semaphore that serializes token fetches, so concurrent callers that find an expired
    /// cache produce a single token request.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonWebTokenHandler _jwtHandler = new();
    /// <summary>
    /// Extra headers taken from the last login response (TOKEN_HEADERS). The list is rebuilt on
    /// each login and read when credentials are applied, and every access holds a lock on the list
    /// itself.
    /// </summary>
    private readonly List<(string Name, string Value)> _extraAuthHeaders = new();

    /// <summary>
    /// Empty means no token is cached. IsExpired treats an empty token as expired whatever
    /// _expiresAt holds.
    /// </summary>
    private string _cachedToken = "";
    private DateTimeOffset _expiresAt;
    /// <summary>
    /// Token endpoint once it has been resolved. After the first success it is returned directly,
    /// so OIDC discovery is not repeated and Invalidate does not clear it.
    /// </summary>
    private string _resolvedTokenUrl = "";
    /// <summary>
    /// Message of the most recent failed fetch, cleared by the next successful fetch and exposed
    /// through GetStatus.
    /// </summary>
    private string _lastError = "";
    /// <summary>
    /// Key loaded from the first PEM or JWK text that is used; every later JWT signed by this
    /// instance reuses it.
    /// </summary>
    private SecurityKey? _signingKey;
    /// <summary>
    /// RSA instance created when the key came from PEM text, held so Dispose can release it.
    /// </summary>
    private RSA? _ownedRsa;

    public OutboundTokenProvider(
        OutboundAuthOptions options,
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // With no client injected, one is built with a 30-second timeout and marked as owned.
        if (httpClient is null)
        {
            var handler = new HttpClientHandler();

            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            _ownsHttp = true;
        }
        else
        {
            _http = httpClient;
        }

        // Falls back to the system UTC clock when no clock is supplied.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public OutboundAuthOptions Options => _options;

    /// <summary>Refresh skew (seconds): tokens are renewed this long before they expire.</summary>
    public const int RefreshSkewSeconds = 60;

    /// <summary>
    /// Forces the next GetAccessTokenAsync call to fetch a new token. The resolved token URL, the
    /// signing key and the extra login headers are left as they are.
    /// </summary>
    public void Invalidate()
    {
        _cachedToken = "";
        _expiresAt = default;
    }

    /// <summary>
    /// Reports the cache state without fetching anything. TokenOk needs a non-empty token that is
    /// not inside the refresh skew. ExpiresAt is null when no token is cached. Issuer falls back to
    /// the resolved token URL when no ISSUER is configured.
    /// </summary>
    public OutboundTokenSnapshot GetStatus()
    {
        var token = _cachedToken;
        return new OutboundTokenSnapshot
        {
            TokenOk = !string.IsNullOrEmpty(token) && !IsExpired(),
            ExpiresAt = string.IsNullOrEmpty(token) ? null : _expiresAt,
            Issuer = _options.Issuer ?? _resolvedTokenUrl,
            Error = _lastError
        };
    }

    /// <summary>Sets Authorization header on an outbound REST request (when configured).</summary>
    public async Task ApplyToRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken = default, Uri? baseAddress = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each listed kind returns from inside the switch. Only the unlisted kinds (the OAuth2
        // grants and GOOGLE_METADATA) fall through to the token fetch after it.
        switch (_options.ClientAuth)
        {
            case ClientAuthKind.None:
                return;
            case ClientAuthKind.ApiKey:
                // An empty API key leaves the request unchanged rather than sending an empty
                // credential.
                if (string.IsNullOrEmpty(_options.ApiKey)) return;
                // A configured query-parameter name moves the key into the URL instead of a
                // header. The URI is made absolute first because WithQueryParameter rebuilds it
                // from its path part.
                if (!string.IsNullOrWhiteSpace(_options.ApiKeyQueryParam))
                {
                    request.RequestUri = WithQueryParameter(
                        ResolveUri(request, baseAddress), _options.ApiKeyQueryParam.Trim(), _options.ApiKey);
                    return;
                }

                // Removing first makes the add replace a header already on the request instead of
                // adding a second value. TryAddWithoutValidation returns false for content
                // headers, which request headers cannot hold, and that case throws.
                request.Headers.Remove(_options.ApiKeyHeader);
                if (!request.Headers.TryAddWithoutValidation(_options.ApiKeyHeader, _options.ApiKeyPrefix + _options.ApiKey))
                    throw new InvalidOperationException(
                        $"AUTH_HEADER '{_options.ApiKeyHeader}' cannot carry the API key (content headers are not allowed).");
                return;
            case ClientAuthKind.Bearer:
                // An empty configured bearer token leaves Authorization unset.
                if (!string.IsNullOrEmpty(_options.BearerToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.BearerToken);
                return;
            case ClientAuthKind.Basic:
                // Without a username no Basic header is sent, even if a password is configured.
                if (!string.IsNullOrEmpty(_options.Username))
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Basic", OutboundAuthOptions.BasicCredential(_options.Username, _options.Password));
                return;
            case ClientAuthKind.AwsSigV4:
                // SigV4 signs the exact outbound URI — resolve it now (requests often carry only a
                // relative path; the signer cannot build a canonical URI from one).
                request.RequestUri = ResolveUri(request, baseAddress);
                // Request time comes from _utcNow, so an injected clock also controls the
                // signature timestamp.
                await AwsSigV4Signer.SignRequestAsync(
                        request,
                        new AwsSigV4Credentials(
                            _options.AwsAccessKeyId,
                            _options.AwsSecretAccessKey,
                            _options.AwsSessionToken),
                        _options.AwsRegion.Trim(),
                        _options.AwsService.Trim(),
                        _utcNow(),
                        ownPayloadHash: true,
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            case ClientAuthKind.LoginToken:
                // Login tokens use their own header and extra headers rather than Authorization,
                // so they are handled apart from the fetched-token path below.
                await ApplyLoginTokenAsync(request, cancellationToken).ConfigureAwait(false);
                return;
        }

        // A cached or newly fetched token. GetAccessTokenAsync throws when the fetch fails, so a
        // failed fetch never sends the request without credentials from here.
        var token = await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// LOGIN_TOKEN only: puts the login token into the configured header, renewing it when needed.
    /// Extra token headers (XSRF-TOKEN) go in via TOKEN_HEADERS (<c>header:A=..;header:B=..</c>).
    /// </summary>
    private async Task ApplyLoginTokenAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Refreshes the cache if needed. The return value is not used; _cachedToken is read
        // directly because the login token goes into the configured header with its prefix.
        await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // With no token cached, neither the login header nor the extra headers are added.
        if (string.IsNullOrEmpty(_cachedToken)) return;

        var header = _options.LoginTokenHeader;
        request.Headers.Remove(header);
        // Same content-header restriction as the API-key branch: a header name such as
        // Content-Type cannot be set on request headers.
        if (!request.Headers.TryAddWithoutValidation(header, _options.LoginTokenPrefix + _cachedToken))
            throw new InvalidOperationException(
                $"AUTH_HEADER '{header}' cannot carry the login token (content headers are not allowed).");

        // The lock matches the one in FetchLoginTokenAsync, so a login running at the same time
        // cannot clear the list during this loop. An extra header that fails to add is skipped
        // silently, unlike the main login header.
        lock (_extraAuthHeaders)
        {
            foreach (var (name, value) in _extraAuthHeaders)
            {
                request.Headers.Remove(name);
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }
    }

    /// <summary>
    /// Keeps an absolute request URI as it is. Otherwise it resolves against baseAddress: a
    /// relative path ".../v1/" + "items" gives ".../v1/items", "/items" replaces the whole path,
    /// and no URI at all means the base address itself.
    /// </summary>
    private static Uri ResolveUri(HttpRequestMessage request, Uri? baseAddress)
    {
        var uri = request.RequestUri;
        if (uri is not null && uri.IsAbsoluteUri)
            return uri;
        if (baseAddress is null)
            throw new InvalidOperationException(
                "CLIENT_AUTH needs an absolute request URI or a BASE_ADDRESS.");
        return uri is null ? baseAddress : new Uri(baseAddress, uri);
    }

    /// <summary>Sets/overwrites one query parameter (percent-encoded) on a URI — the API_KEY_QUERY_PARAM case.</summary>
    internal static Uri WithQueryParameter(Uri uri, string name, string value)
    {
        // Drops the leading '?' that Uri.Query includes.
        var query = uri.Query.Length > 0 ? uri.Query[1..] : "";
        var builder = new StringBuilder();
        // Existing pairs keep their original escaping. Every pair whose unescaped key equals name
        // is dropped, and the new pair is appended last. Example: "?a=1&key=old&b=2" with name
        // "key" and value "x y" gives "?a=1&b=2&key=x%20y".
        foreach (var pair in query.Split('&'))
        {
            // Empty segments, from "&&" or a trailing '&', are skipped.
            if (pair.Length == 0) continue;
            int eq = pair.IndexOf('=');
            // Keys are compared after unescaping and ordinally, so "my%5Fkey" matches "my_key" but
            // "Key" does not match "key".
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (!string.Equals(key, name, StringComparison.Ordinal))
                builder.Append(pair).Append('&');
        }
        builder.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
        // GetLeftPart(Path) keeps scheme, authority and path. The fragment is put back after the
        // rebuilt query.
        return new Uri(uri.GetLeftPart(UriPartial.Path) + "?" + builder + uri.Fragment);
    }

    /// <summary>
    /// Sends <paramref name="requestFactory"/>'s request; on a 401 with a configured identity,
    /// invalidates the token, rebuilds the request (client streams are gone after the first send)
    /// and retries once — token expiry stops existing as an operator-visible failure.
    /// </summary>
    public async Task<HttpResponseMessage> SendWithUnauthorizedRetryAsync(
        HttpClient httpClient,
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(requestFactory);

        // The factory is called once per attempt because a request message that has been sent
        // cannot be sent again.
        var request = requestFactory();
        await ApplyToRequestAsync(request, cancellationToken, httpClient.BaseAddress).ConfigureAwait(false);
        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Returns any status other than 401 unchanged. A 401 is also returned unchanged when
        // NeedsAccessToken is false, since static credentials would be sent the same way again.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || !_options.NeedsAccessToken)
            return response;

        // The first response is disposed and only the second is returned, whatever its status, so
        // at most two sends happen.
        response.Dispose();
        // Clearing the cache makes the second ApplyToRequestAsync fetch a fresh token instead of
        // reusing the rejected one.
        Invalidate();
        request = requestFactory();
        await ApplyToRequestAsync(request, cancellationToken, httpClient.BaseAddress).ConfigureAwait(false);
        return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Adds outbound call-credential metadata for a gRPC client call.</summary>
    public async Task ApplyToMetadataAsync(Grpc.Core.Metadata metadata, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        string? token;
        // Follows the same kind dispatch as ApplyToRequestAsync but writes gRPC metadata entries,
        // with header names lowercased before they are added.
        switch (_options.ClientAuth)
        {
            case ClientAuthKind.None:
                return;
            case ClientAuthKind.ApiKey:
                // Metadata has no query string, so query-parameter mode throws instead of dropping
                // the key silently.
                if (!string.IsNullOrWhiteSpace(_options.ApiKeyQueryParam))
                    throw new NotSupportedException(
                        "AUTH_QUERY_PARAM is not supported for gRPC; use AUTH_HEADER.");
                // Unlike the REST path, which returns early on an empty key, here only the add is
                // skipped.
                if (!string.IsNullOrEmpty(_options.ApiKey))
                    AddMetadata(metadata, _options.ApiKeyHeader, _options.ApiKeyPrefix + _options.ApiKey);
                return;
            case ClientAuthKind.Basic:
                if (!string.IsNullOrEmpty(_options.Username))
                    AddMetadata(metadata, "authorization",
                        "Basic " + OutboundAuthOptions.BasicCredential(_options.Username, _options.Password));
                return;
            case ClientAuthKind.AwsSigV4:
                throw new NotSupportedException("CLIENT_AUTH AWS_SIGV4 is only supported by REST_API routes.");
            case ClientAuthKind.Bearer:
                if (!string.IsNullOrEmpty(_options.BearerToken))
                    AddMetadata(metadata, "authorization", "Bearer " + _options.BearerToken);
                return;
            case ClientAuthKind.LoginToken:
                // Unlike ApplyLoginTokenAsync, the extra headers below are added even when no
                // login token is cached.
                await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(_cachedToken))
                    AddMetadata(metadata, _options.LoginTokenHeader.ToLowerInvariant(),
                        _options.LoginTokenPrefix + _cachedToken);
                lock (_extraAuthHeaders)
                {
                    foreach (var (name, value) in _extraAuthHeaders)
                        AddMetadata(metadata, name.ToLowerInvariant(), value);
                }
                return;
        }

        // Reached only by the unlisted fetching kinds, as in the REST method.
        token = await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(token))
            AddMetadata(metadata, "authorization", "Bearer " + token);
    }

    /// <summary>Upserts one gRPC metadata entry (replacing an existing entry case-insensitively).</summary>
    public static void AddMetadata(Grpc.Core.Metadata metadata, string key, string value)
    {
        // A blank key or null value is ignored rather than raising.
        if (string.IsNullOrWhiteSpace(key) || value is null)
            return;
        // Keys starting with "grpc-" are refused with an exception instead of being added.
        if (key.StartsWith("grpc-", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                $"gRPC metadata key '{key}' is reserved (must not start with grpc-).");
        // Walks backwards so RemoveAt does not shift entries not yet checked. Every
        // case-insensitive match is removed, so after Add exactly one entry has this key.
        for (int i = metadata.Count - 1; i >= 0; i--)
        {
            if (string.Equals(metadata[i].Key, key, StringComparison.OrdinalIgnoreCase))
                metadata.RemoveAt(i);
        }
        metadata.Add(key, value);
    }

    /// <summary>
    /// For fetching kinds, returns a cached or new token. Otherwise it never touches the cache: it
    /// returns the configured token for Bearer and null for every other kind.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.NeedsAccessToken)
            return _options.ClientAuth == ClientAuthKind.Bearer ? _options.BearerToken : null;

        // Fast path: a valid cached token is returned without waiting on the semaphore.
        if (!IsExpired() && !string.IsNullOrEmpty(_cachedToken))
            return _cachedToken;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checks again after acquiring the semaphore. Another caller may have refreshed the
            // token while this one waited, so only the first waiter fetches.
            if (!IsExpired() && !string.IsNullOrEmpty(_cachedToken))
                return _cachedToken;

            var (token, expiresIn) = await FetchAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            _cachedToken = token;
            // Expiry is counted from local time at receipt, and an expires_in below 1 is raised to
            // 1. Example: expires_in 3600 received at 12:00:00 gives 13:00:00, and IsExpired
            // reports true from 12:59:00.
            _expiresAt = _utcNow().AddSeconds(Math.Max(1, expiresIn));
            _lastError = "";
            return token;
        }
        catch (Exception ex)
        {
            // Records the message for GetStatus and rethrows. Any previously cached token stays in
            // place.
            _lastError = ex.Message;
            throw;
        }
        finally
        {
            // Released in finally so a failed or cancelled fetch does not block later callers. A
            // cancelled WaitAsync throws before the try, so it never reaches this release.
            _gate.Release();
        }
    }

    /// <summary>
    /// True when no token is cached, or when now is within RefreshSkewSeconds of _expiresAt.
    /// Example: expiry at 10:00:00 counts as expired from 09:59:00.
    /// </summary>
    private bool IsExpired()
    {
        if (string.IsNullOrEmpty(_cachedToken)) return true;
        return _utcNow() >= _expiresAt.AddSeconds(-RefreshSkewSeconds);
    }

    private async Task<(string Token, int ExpiresIn)> FetchAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Maps each fetching kind to its fetcher; any other kind reaching here throws.
        return _options.ClientAuth switch
        {
            ClientAuthKind.GoogleMetadata => await FetchMetadataTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2JwtBearer => await FetchJwtBearerTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2ClientCredentials => await FetchClientCredentialsTokenAsync(cancellationToken)
                .ConfigureAwait(false),
            ClientAuthKind.Oauth2RefreshToken => await FetchRefreshTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2Password => await FetchPasswordTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2SamlBearer => await FetchSamlBearerTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.LoginToken => await FetchLoginTokenAsync(cancellationToken).ConfigureAwait(false),
            _ => throw new InvalidOperationException($"CLIENT_AUTH '{_options.ClientAuth}' does not fetch tokens.")
        };
    }

    /// <summary>
    /// Resource-owner password grant. Username and password are required; scope and audience are
    /// added only when set.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchPasswordTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.Username))
            throw new InvalidOperationException("USERNAME is required for OAUTH2_PASSWORD.");
        if (string.IsNullOrWhiteSpace(_options.Password))
            throw new InvalidOperationException("PASSWORD is required for OAUTH2_PASSWORD.");

        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = _options.Username,
            ["password"] = _options.Password
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
            fields["scope"] = _options.Scope;
        if (!string.IsNullOrWhiteSpace(_options.Audience))
            fields["audience"] = _options.Audience;

        // TOKEN_PARAMS are added before client authentication, so a non-empty configured client id
        // or secret overwrites a same-named entry from TOKEN_PARAMS.
        AddTokenParams(fields);
        ApplyClientAuthentication(fields, tokenUrl);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Two steps. A form with client id, subject, token URL and assertion key is posted to
    /// SAML_IDP_URL, and the trimmed response body is used as the assertion. That assertion is then
    /// exchanged at the token endpoint. ApplyClientAuthentication is not called, and
    /// RequestTokenAsync skips Basic for this kind, so client_id in the form is the only client
    /// identification.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchSamlBearerTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.SamlIdpUrl))
            throw new InvalidOperationException("SAML_IDP_URL is required for OAUTH2_SAML_BEARER.");
        if (string.IsNullOrWhiteSpace(_options.ClientId))
            throw new InvalidOperationException("CLIENT_ID is required for OAUTH2_SAML_BEARER.");
        if (string.IsNullOrWhiteSpace(_options.AssertionSubject))
            throw new InvalidOperationException("ASSERTION_SUBJECT is required for OAUTH2_SAML_BEARER.");
        if (string.IsNullOrWhiteSpace(_options.ClientAssertionKey))
            throw new InvalidOperationException("CLIENT_ASSERTION_KEY is required for OAUTH2_SAML_BEARER.");

        var idpFields = new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["user_id"] = _options.AssertionSubject,
            ["token_url"] = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false),
            ["private_key"] = _options.ClientAssertionKey
        };

        using var idpRequest = new HttpRequestMessage(HttpMethod.Post, _options.SamlIdpUrl.Trim())
        {
            Content = new FormUrlEncodedContent(idpFields)
        };

        using var idpResponse = await _http.SendAsync(idpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so a failure message can include it.
        var assertion = (await idpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        if (!idpResponse.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"SAML IdP failed ({(int)idpResponse.StatusCode}): {assertion}");
        if (string.IsNullOrWhiteSpace(assertion))
            throw new InvalidOperationException("SAML IdP returned an empty assertion.");

        // Returns the URL already resolved for the IdP form, with no second discovery call.
        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:saml2-bearer",
            ["client_id"] = _options.ClientId,
            ["assertion"] = assertion
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
            fields["scope"] = _options.Scope;

        AddTokenParams(fields);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Calls LOGIN_URL and takes the token and extra headers from the response. The response
    /// carries no expiry, so the cache lifetime is TOKEN_TTL_SECONDS, raised to at least 1.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchLoginTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.LoginUrl))
            throw new InvalidOperationException("LOGIN_URL is required for LOGIN_TOKEN.");

        // The method is compared case-sensitively with "GET"; any other value, including "get",
        // sends POST.
        using var request = new HttpRequestMessage(
            _options.LoginMethod == "GET" ? HttpMethod.Get : HttpMethod.Post,
            _options.LoginUrl.Trim());
        if (!string.IsNullOrWhiteSpace(_options.LoginAccept))
            request.Headers.TryAddWithoutValidation("Accept", _options.LoginAccept);
        if (_options.LoginBasic)
        {
            if (string.IsNullOrWhiteSpace(_options.Username))
                throw new InvalidOperationException("USERNAME is required when LOGIN_BASIC is true.");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", OutboundAuthOptions.BasicCredential(_options.Username, _options.Password));
        }

        // GET requests never carry the templated body.
        if (_options.LoginMethod != "GET" && !string.IsNullOrWhiteSpace(_options.LoginBody))
        {
            // The content type decides whether placeholder values are JSON-escaped or URI-escaped.
            var content = ExpandLoginTemplate(_options.LoginBody, IsJsonContentType(_options.LoginContentType));
            request.Content = new StringContent(content, System.Text.Encoding.UTF8, _options.LoginContentType);
        }

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Login failed ({(int)response.StatusCode}): {body}");

        string token;
        // Clearing, main extraction and refilling all happen under one lock, so the apply methods
        // never read a list half rebuilt. If an extraction throws, the entries added so far
        // remain.
        lock (_extraAuthHeaders)
        {
            _extraAuthHeaders.Clear();
            token = ExtractToken(_options.TokenPath, body, response);
            if (!string.IsNullOrWhiteSpace(_options.TokenHeaders))
            {
                // Format is "Name=path;Name2=path2", where each path takes the same forms as
                // TOKEN_PATH. Parts without '=', or with an empty name or path, are skipped.
                // Example: "X-XSRF=header:XSRF-TOKEN" copies the response's XSRF-TOKEN header into
                // X-XSRF on later requests.
                foreach (var part in _options.TokenHeaders.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0)
                        continue;
                    var name = part[..eq].Trim();
                    var path = part[(eq + 1)..].Trim();
                    if (name.Length == 0 || path.Length == 0)
                        continue;
                    _extraAuthHeaders.Add((name, ExtractToken(path, body, response)));
                }
            }
        }
        return (token, Math.Max(1, _options.TokenTtlSeconds));
    }

    /// <summary>
    /// Substring test, so "application/json" and "application/vnd.api+json" both count as JSON, and
    /// a null content type does not.
    /// </summary>
    private static bool IsJsonContentType(string? contentType)
        => (contentType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unescapes a .LOT string: <c>\n</c> / <c>\r</c> / <c>\t</c> / <c>\\</c> / <c>\"</c> become
    /// characters, an unknown escape keeps the escaped character.
    /// </summary>
    internal static string UnescapeLotString(string text)
    {
        // Text without a backslash is returned as the same string, with no copy made.
        if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0)
            return text;
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // A lone backslash at the very end is copied as it is, because i + 1 < text.Length
            // fails. Example: a\nb\q\ becomes a, newline, b, q, backslash.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                builder.Append(text[++i] switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '"' => '"',
                    '\\' => '\\',
                    var other => other
                });
                continue;
            }
            builder.Append(text[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Unescaping runs before substitution, so backslashes inside substituted values are never
    /// reinterpreted. Placeholder names are case-sensitive. Example: password a"b becomes a\"b in a
    /// JSON template and a%22b in a form template.
    /// </summary>
    private string ExpandLoginTemplate(string template, bool forJson)
    {
        template = UnescapeLotString(template);
        // Placeholder values are URI-escaped, or JSON-escaped (without the surrounding quotes)
        // when the template is a JSON document.
        string Escape(string value) => forJson
            ? Newtonsoft.Json.JsonConvert.ToString(value ?? "")[1..^1]
            : Uri.EscapeDataString(value ?? "");
        // USERNAME and PASSWORD go first, then secret.NAME and env.NAME placeholders, in that
        // order.
        var expanded = template.Replace("{USERNAME}", Escape(_options.Username ?? ""), StringComparison.Ordinal);
        expanded = expanded.Replace("{PASSWORD}", Escape(_options.Password ?? ""), StringComparison.Ordinal);
        // Names may use letters, digits, underscore and hyphen. A secret or variable with no value
        // becomes an empty string rather than raising.
        expanded = Regex.Replace(expanded, @"\{secret\.([A-Za-z0-9_\-]+)\}",
            m => Escape(EnvManager.GetSecret(m.Groups[1].Value) ?? ""), RegexOptions.CultureInvariant);
        expanded = Regex.Replace(expanded, @"\{env\.([A-Za-z0-9_\-]+)\}",
            m => Escape(EnvManager.GetEnv(m.Groups[1].Value) ?? ""), RegexOptions.CultureInvariant);
        return expanded;
    }

    /// <summary>
    /// Path forms: blank or "body" uses the whole body; "header:Name" uses a response header;
    /// anything else is a Newtonsoft SelectToken path into the JSON body.
    /// </summary>
    private static string ExtractToken(string path, string body, HttpResponseMessage response)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Equals("body", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(body))
                throw new InvalidOperationException("Login response body is empty.");
            // Trim('"') strips every leading and trailing quote, so a body of "abc" in JSON-string
            // form yields abc.
            return body.Trim().Trim('"');
        }

        if (path.StartsWith("header:", StringComparison.OrdinalIgnoreCase))
        {
            // 7 is the length of the "header:" prefix.
            var headerName = path[7..].Trim();
            // Response and content headers are stored separately by HttpClient, so both are
            // checked. Only the first value is used, and a blank value is treated as missing.
            if (response.Headers.TryGetValues(headerName, out var values)
                || response.Content.Headers.TryGetValues(headerName, out values))
            {
                var value = values.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            throw new InvalidOperationException(
                $"Login response has no '{headerName}' header.");
        }

        JToken doc;
        try
        {
            doc = JToken.Parse(body);
        }
        catch (Newtonsoft.Json.JsonException ex)
        {
            throw new InvalidOperationException($"Login response is not JSON (TOKEN_PATH '{path}'): {ex.Message}");
        }

        // A string token yields its raw value; any other token yields compact JSON text. Examples:
        // {"data":{"token":"abc"}} with path data.token gives abc; {"n":5} with path n gives 5.
        var token = doc.SelectToken(path);
        var value2 = token?.Type == JTokenType.String ? token.Value<string>() : token?.ToString(Newtonsoft.Json.Formatting.None);
        if (string.IsNullOrWhiteSpace(value2))
            throw new InvalidOperationException($"Login response has no token at TOKEN_PATH '{path}'.");
        return value2;
    }

    /// <summary>
    /// TOKEN_PARAMS uses query-string form "a=1&amp;b=2". Keys and values are trimmed and then
    /// unescaped, and later entries overwrite earlier ones and fields already set, grant_type
    /// included. Parts with no '=' or a leading '=' are skipped. Example: "audience=" sets audience
    /// to an empty string.
    /// </summary>
    private void AddTokenParams(Dictionary<string, string> fields)
    {
        if (string.IsNullOrWhiteSpace(_options.TokenParams))
            return;

        foreach (var part in _options.TokenParams.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0)
                continue;
            fields[Uri.UnescapeDataString(part[..eq].Trim())] = Uri.UnescapeDataString(part[(eq + 1)..].Trim());
        }
    }

    /// <summary>
    /// Order: cached value, then TOKEN_URL, then OIDC discovery from ISSUER. Trailing slashes are
    /// trimmed from the issuer and the well-known suffix is appended unless the issuer already ends
    /// with it.
    /// </summary>
    private async Task<string> ResolveTokenUrlAsync(CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(_resolvedTokenUrl))
            return _resolvedTokenUrl;

        if (!string.IsNullOrWhiteSpace(_options.TokenUrl))
        {
            _resolvedTokenUrl = _options.TokenUrl.Trim();
            return _resolvedTokenUrl;
        }

        if (string.IsNullOrWhiteSpace(_options.Issuer))
            throw new InvalidOperationException("TOKEN_URL or ISSUER is required for outbound OAuth.");

        var issuer = _options.Issuer.Trim().TrimEnd('/');
        var discoveryUrl = issuer.EndsWith("/.well-known/openid-configuration", StringComparison.OrdinalIgnoreCase)
            ? issuer
            : issuer + "/.well-known/openid-configuration";

        using var response = await _http.GetAsync(discoveryUrl, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"OIDC discovery failed ({(int)response.StatusCode}): {json}");

        // JObject.Parse throws on a body that is not a JSON object. A found token_endpoint is
        // cached for all later calls.
        var doc = JObject.Parse(json);
        var tokenEndpoint = doc.Value<string>("token_endpoint");
        if (string.IsNullOrWhiteSpace(tokenEndpoint))
            throw new InvalidOperationException("OIDC discovery document has no token_endpoint.");
        _resolvedTokenUrl = tokenEndpoint;
        return _resolvedTokenUrl;
    }

    /// <summary>
    /// Client credentials grant: scope and audience are optional, and client authentication comes
    /// from TOKEN_AUTH.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchClientCredentialsTokenAsync(CancellationToken cancellationToken)
    {
        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials"
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
            fields["scope"] = _options.Scope;
        if (!string.IsNullOrWhiteSpace(_options.Audience))
            fields["audience"] = _options.Audience;

        AddTokenParams(fields);
        ApplyClientAuthentication(fields, tokenUrl);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ParseTokenResponse reads only access_token and expires_in, so the configured REFRESH_TOKEN
    /// is sent unchanged on every fetch.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchRefreshTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.RefreshToken))
            throw new InvalidOperationException("REFRESH_TOKEN is required for OAUTH2_REFRESH_TOKEN.");

        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = _options.RefreshToken
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
            fields["scope"] = _options.Scope;

        AddTokenParams(fields);
        ApplyClientAuthentication(fields, tokenUrl);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Two sources of identity. SERVICE_ACCOUNT JSON supplies client_email as issuer, private_key
    /// and token_uri. Otherwise CLIENT_ID, CLIENT_ASSERTION_KEY and TOKEN_URL are used. The subject
    /// defaults to the issuer, and no client authentication is applied.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchJwtBearerTokenAsync(CancellationToken cancellationToken)
    {
        string issuer;
        string subject;
        string audience;
        Dictionary<string, object>? claims = null;
        string pemOrJwk;

        if (!string.IsNullOrWhiteSpace(_options.ServiceAccountJson))
        {
            var sa = JObject.Parse(_options.ServiceAccountJson);
            issuer = sa.Value<string>("client_email") ?? "";
            subject = string.IsNullOrWhiteSpace(_options.AssertionSubject) ? issuer : _options.AssertionSubject;
            pemOrJwk = sa.Value<string>("private_key") ?? "";
            // Endpoint precedence is TOKEN_URL, then the service account's token_uri, then
            // Google's public token endpoint.
            audience = _options.TokenUrl ?? sa.Value<string>("token_uri") ?? "https://oauth2.googleapis.com/token";
            if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(pemOrJwk))
                throw new InvalidOperationException("SERVICE_ACCOUNT JSON must include client_email and private_key.");
            // Scope is carried as a claim inside the assertion, not as a form field.
            if (!string.IsNullOrWhiteSpace(_options.Scope))
                claims = new Dictionary<string, object> { ["scope"] = _options.Scope };
        }
        else
        {
            issuer = _options.ClientId ?? "";
            subject = string.IsNullOrWhiteSpace(_options.AssertionSubject) ? issuer : _options.AssertionSubject;
            pemOrJwk = _options.ClientAssertionKey ?? "";
            audience = _options.TokenUrl ?? "";
            if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(pemOrJwk) || string.IsNullOrWhiteSpace(audience))
                throw new InvalidOperationException(
                    "OAUTH2_JWT_BEARER needs SERVICE_ACCOUNT, or CLIENT_ID + CLIENT_ASSERTION_KEY + TOKEN_URL.");
            if (!string.IsNullOrWhiteSpace(_options.Scope))
                (claims ??= new Dictionary<string, object>())["scope"] = _options.Scope;
        }

        // ASSERTION_AUDIENCE only changes the aud claim; the request is still posted to the token
        // endpoint.
        var assertionAudience = string.IsNullOrWhiteSpace(_options.AssertionAudience)
            ? audience
            : _options.AssertionAudience;

        // The assertion is signed with RS256 and is valid for 55 minutes from _utcNow.
        var assertion = CreateSignedJwt(issuer, subject, assertionAudience, claims, pemOrJwk, _utcNow());
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = JwtBearerGrant,
            ["assertion"] = assertion
        };
        AddTokenParams(fields);
        // Posts to the endpoint chosen above, not ResolveTokenUrlAsync, so ISSUER discovery is
        // never used by this grant.
        return await RequestTokenAsync(audience, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// GET to the metadata URL with the Metadata-Flavor: Google header; the JSON response is parsed
    /// like an OAuth token response.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchMetadataTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.MetadataUrl))
            throw new InvalidOperationException("METADATA_URL is required for GOOGLE_METADATA.");

        var url = _options.MetadataUrl;
        // Scopes are appended only when the URL has no query yet; a URL with its own query is used
        // unchanged.
        if (!string.IsNullOrWhiteSpace(_options.Scope) && url.IndexOf('?') < 0)
            url = url + "?scopes=" + Uri.EscapeDataString(_options.Scope);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("Metadata-Flavor", "Google");

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"GCP metadata token failed ({(int)response.StatusCode}): {json}");

        return ParseTokenResponse(json);
    }

    /// <summary>
    /// ClientSecretPost puts the non-empty id and secret into the form. PrivateKeyJwt adds a signed
    /// assertion with iss and sub set to the client id, aud set to the token URL and a new random
    /// jti on each call. Any other TokenAuth leaves the fields unchanged, and RequestTokenAsync
    /// adds Basic for ClientSecretBasic.
    /// </summary>
    private void ApplyClientAuthentication(Dictionary<string, string> fields, string tokenUrl)
    {
        switch (_options.TokenAuth)
        {
            case TokenEndpointAuth.ClientSecretPost:
                if (!string.IsNullOrWhiteSpace(_options.ClientId))
                    fields["client_id"] = _options.ClientId;
                if (!string.IsNullOrWhiteSpace(_options.ClientSecret))
                    fields["client_secret"] = _options.ClientSecret;
                break;
            case TokenEndpointAuth.PrivateKeyJwt:
                if (string.IsNullOrWhiteSpace(_options.ClientId))
                    throw new InvalidOperationException("CLIENT_ID is required for TOKEN_AUTH PRIVATE_KEY_JWT.");
                if (string.IsNullOrWhiteSpace(_options.ClientAssertionKey))
                    throw new InvalidOperationException("CLIENT_ASSERTION_KEY is required for TOKEN_AUTH PRIVATE_KEY_JWT.");

                fields["client_id"] = _options.ClientId;
                fields["client_assertion_type"] = ClientAssertionType;
                fields["client_assertion"] = CreateSignedJwt(
                    _options.ClientId,
                    _options.ClientId,
                    tokenUrl,
                    new Dictionary<string, object> { ["jti"] = Guid.NewGuid().ToString("N") },
                    _options.ClientAssertionKey,
                    _utcNow());
                break;
        }
    }

    /// <summary>
    /// Forwards directly to RequestTokenAsync.
    /// </summary>
    private Task<(string Token, int ExpiresIn)> PostTokenAsync(
        string tokenUrl,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
        => RequestTokenAsync(tokenUrl, fields, cancellationToken);

    /// <summary>
    /// Sends the fields as a GET query or a POST form body and adds a Basic header when TokenAuth
    /// is ClientSecretBasic. A non-success status throws with the response body included.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> RequestTokenAsync(
        string tokenUrl,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
    {
        HttpRequestMessage request;
        if (string.Equals(_options.TokenMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            // Parameters go in the URL query string.
            var sb = new StringBuilder(tokenUrl);
            // Joins onto any existing query. Example: ".../token?x=1" with
            // grant_type=client_credentials becomes ".../token?x=1&grant_type=client_credentials".
            sb.Append(tokenUrl.Contains('?', StringComparison.Ordinal) ? '&' : '?');
            bool first = true;
            foreach (var (key, value) in fields)
            {
                if (!first) sb.Append('&');
                first = false;
                sb.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value ?? ""));
            }
            request = new HttpRequestMessage(HttpMethod.Get, sb.ToString());
        }
        else
        {
            request = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
            {
                Content = new FormUrlEncodedContent(fields)
            };
        }

        // The request is disposed on every path, the throw included.
        using (request)
        {
            // Basic needs a client id and is never used for the JWT and SAML bearer grants, since
            // their requests identify the client through the assertion or form fields.
            var useBasicClientAuth = _options.TokenAuth == TokenEndpointAuth.ClientSecretBasic
                                     && !string.IsNullOrWhiteSpace(_options.ClientId)
                                     && _options.ClientAuth is not ClientAuthKind.Oauth2JwtBearer
                                         and not ClientAuthKind.Oauth2SamlBearer;

            if (useBasicClientAuth)
            {
                var basic = Convert.ToBase64String(
                    System.Text.Encoding.ASCII.GetBytes($"{_options.ClientId}:{_options.ClientSecret}"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
            }

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Token endpoint failed ({(int)response.StatusCode}): {body}");

            return ParseTokenResponse(body);
        }
    }

    /// <summary>
    /// access_token must be present and non-blank; a missing or null expires_in defaults to 3600
    /// seconds.
    /// </summary>
    internal static (string Token, int ExpiresIn) ParseTokenResponse(string body)
    {
        var doc = JObject.Parse(body);
        var token = doc.Value<string>("access_token");
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Token response has no access_token.");
        int expiresIn = doc.Value<int?>("expires_in") ?? 3600;
        return (token, expiresIn);
    }

    /// <summary>
    /// Builds iss, sub, aud, iat and a 55-minute exp, plus any extra claims. Extra claim values are
    /// converted to invariant-culture strings, so a numeric value becomes a string claim. The token
    /// is signed RS256 with the cached key.
    /// </summary>
    internal string CreateSignedJwt(
        string issuer,
        string subject,
        string audience,
        IDictionary<string, object>? extraClaims,
        string pemOrJwk,
        DateTimeOffset now)
    {
        var key = GetOrCreateSigningKey(pemOrJwk);
        var claims = new List<Claim>
        {
            new("iss", issuer),
            new("sub", subject),
            new("aud", audience),
            new("iat", now.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                ClaimValueTypes.Integer64),
            new("exp", now.AddMinutes(55).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                ClaimValueTypes.Integer64)
        };
        if (extraClaims is not null)
        {
            foreach (var (name, value) in extraClaims)
                claims.Add(new Claim(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
        }

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Subject = new ClaimsIdentity(claims),
            Expires = now.UtcDateTime.AddMinutes(55),
            IssuedAt = now.UtcDateTime,
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
        };

        return _jwtHandler.CreateToken(descriptor);
    }

    /// <summary>
    /// The first call loads and caches the key; later calls return that cached key whatever text
    /// they pass.
    /// </summary>
    internal SecurityKey GetOrCreateSigningKey(string pemOrJwk)
    {
        if (_signingKey is not null)
            return _signingKey;

        _signingKey = LoadSigningKey(pemOrJwk, out _ownedRsa);
        return _signingKey;
    }

    /// <summary>
    /// Static overload that discards the created RSA instance and returns only the key.
    /// </summary>
    internal static SecurityKey LoadSigningKey(string pemOrJwk)
        => LoadSigningKey(pemOrJwk, out _);

    /// <summary>
    /// Trimmed text starting with '{' is read as a JWK. Anything else is imported as PEM, and
    /// ImportFromPem throws when it finds no supported key block.
    /// </summary>
    private static SecurityKey LoadSigningKey(string pemOrJwk, out RSA? ownedRsa)
    {
        ownedRsa = null;
        if (string.IsNullOrWhiteSpace(pemOrJwk))
            throw new InvalidOperationException("Signing key is empty.");

        var trimmed = pemOrJwk.Trim();
        if (trimmed.StartsWith('{'))
            return new JsonWebKey(trimmed);

        ownedRsa = RSA.Create();
        ownedRsa.ImportFromPem(trimmed.AsSpan());
        return new RsaSecurityKey(ownedRsa);
    }

    /// <summary>
    /// Releases the HttpClient only when this instance created it, then the PEM-backed RSA if there
    /// is one, then the semaphore.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
        _ownedRsa?.Dispose();
        _gate.Dispose();
    }
}
