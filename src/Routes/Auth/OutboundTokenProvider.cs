/*
 * Attaches outbound credentials to a route's REST requests or gRPC metadata, depending on the
 * configured CLIENT_AUTH kind. Static kinds (API key, bearer, basic, AWS SigV4) are written
 * straight from the options on each call. Token kinds go through GetTokenStateAsync, which serves
 * a cached TokenState or, under a single-permit gate, dispatches to one per-grant fetch method.
 * Each fetch method builds form fields and hands them to RequestTokenAsync, whose JSON answer
 * ParseTokenResponse turns into a token and lifetime. Invalidate bumps a generation counter so
 * fetches already in flight are discarded. Every error text meant for callers passes through
 * Redact, which knows the secrets this instance configured, expanded or received.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using TalroTix.Station;
using Grpc.Core;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Auth;

/// <summary>
/// Obtains and caches outbound client credentials for REST_API / GRPC_API routes.
/// OAUTH2_* and METADATA_URL yield access tokens; API_KEY, BEARER, AWS_SIGV4, and BASIC
/// are applied directly to requests. Thread-safe; shared by one route's
/// <see cref="System.Net.Http.HttpClient"/> or gRPC client.
/// </summary>
public sealed class OutboundTokenProvider : IDisposable
{
    /// <summary>
    /// A cached token counts as expired this many seconds before its ExpiresAt. For example, a
    /// token fetched with expires_in 3600 is refetched once 3540 seconds have passed.
    /// </summary>
    public const int RefreshSkewSeconds = 60;
    /// <summary>
    /// Sent as grant_type by FetchJwtBearerTokenAsync, with the signed JWT in the assertion field.
    /// </summary>
    private const string JwtBearerGrant = "urn:ietf:params:oauth:grant-type:jwt-bearer";
    /// <summary>
    /// Sent as client_assertion_type when TOKEN_AUTH is PRIVATE_KEY_JWT, next to the signed
    /// client_assertion.
    /// </summary>
    private const string ClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

    /// <summary>
    /// Matches {USERNAME}, {PASSWORD}, {secret.NAME} and {env.NAME}, case-sensitively. The named
    /// groups tell ExpandLoginTemplate which kind matched. Names allow only letters, digits,
    /// underscore and hyphen, so {secret.a.b} or {username} do not match and stay in the body as
    /// literal text.
    /// </summary>
    private static readonly Regex LoginPlaceholder = new(
        @"\{(?<token>USERNAME|PASSWORD|secret\.(?<secret>[A-Za-z0-9_\-]+)|env\.(?<env>[A-Za-z0-9_\-]+))\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Shared empty list for fetches that yield no extra headers. FetchedToken and TokenState then
    /// hold a list rather than null, and the foreach loops in Redact and the Apply methods need no
    /// null check.
    /// </summary>
    private static readonly IReadOnlyList<(string Header, string Value)> NoExtraHeaders = Array.Empty<(string, string)>();

    private readonly OutboundAuthOptions _options;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor built the HttpClient itself. Dispose releases _http only in
    /// that case, because a supplied client belongs to the caller.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Single clock for token expiry, JWT iat and exp claims, and the SigV4 signing time, so tests
    /// can drive all of them together.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Single-permit semaphore that serializes token fetches. When the cache is expired, concurrent
    /// callers queue here and reuse the token that the first caller stores.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonWebTokenHandler _jwtHandler = new();
    /// <summary>
    /// Cached token. It is read lock-free with Volatile and swapped with Volatile.Write or
    /// Interlocked outside the gate; null means no usable token is cached.
    /// </summary>
    private TokenState? _state;
    /// <summary>
    /// _signingKey, _signingKeySource and _ownedRsa together cache the last parsed signing key and
    /// the exact text it was parsed from.
    /// </summary>
    private SecurityKey? _signingKey;
    private string? _signingKeySource;
    private RSA? _ownedRsa;
    /// <summary>
    /// Set by ResolveTokenUrlAsync on the first success and reused afterwards. GetStatus shows it
    /// as Issuer when ISSUER is not set.
    /// </summary>
    private string _resolvedTokenUrl = "";
    /// <summary>
    /// Redacted message of the most recent failed fetch, shown by GetStatus. It is reset to empty
    /// when a token is stored.
    /// </summary>
    private string _lastError = "";
    /// <summary>
    /// Incremented by Invalidate. GetTokenStateAsync compares the value before and after a fetch
    /// and only caches the result when the two match.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Concrete values this provider expanded into LOGIN_BODY. Registered at the point of
    /// expansion so Redact removes exactly what was substituted, raw and escaped. A plain
    /// secret-shaped scan of the text cannot do that, since it cannot know which substrings
    /// came from this config.
    /// </summary>
    private readonly HashSet<string> _expandedValues = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _expandedValues. Login bodies are expanded under _gate, while Redact can read the set
    /// from any thread.
    /// </summary>
    private readonly object _expandedLock = new();

    /// <summary>
    /// An env name outside the route's allow list does not expand: the login fails instead of
    /// carrying the host's environment into a third-party request. Null permits any name -
    /// reserved for tests and non-route callers.
    /// </summary>
    internal Func<string, bool>? EnvNameFilter { get; set; }
    /// <summary>
    /// When no HttpClient is passed, the provider builds its own with a 30-second timeout and owns
    /// it. The IgnoreCertificateErrors setting only reaches that self-built handler; a supplied
    /// client keeps its own handler. utcNow defaults to the system UTC clock.
    /// </summary>
    public OutboundTokenProvider(
        OutboundAuthOptions options,
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        if (httpClient is null)
        {
            var handler = new HttpClientHandler();
            if (options.IgnoreCertificateErrors)
            {
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            }

            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            _ownsHttp = true;
        }
        else
        {
            _http = httpClient;
        }

        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public OutboundAuthOptions Options => _options;

    /// <summary>
    /// The generation is bumped before the cache is cleared. A fetch already running under the gate
    /// then sees a changed generation and fetches again rather than storing a token for the old
    /// credentials. The next caller finds _state null and fetches.
    /// </summary>
    public void Invalidate()
    {
        Interlocked.Increment(ref _generation);
        Volatile.Write(ref _state, null);
    }

    /// <summary>
    /// Drops <paramref name="rejectedToken"/> only if it is still the cached one. A refresh may
    /// have completed between processing the response and calling this; clearing then would
    /// force a needless token fetch on the next caller.
    /// </summary>
    public bool InvalidateIfCurrent(string rejectedToken)
    {
        // An empty token can never match the cache, so the call returns false without touching it.
        if (string.IsNullOrEmpty(rejectedToken))
        {
            return false;
        }

        // One snapshot is compared by token text, then cleared only if _state still holds that
        // exact object. If a refresh replaced it in between, CompareExchange fails and the newer
        // token stays. The generation is not bumped, so a fetch already in flight may still be
        // cached. Returns true only when this call cleared the cache.
        var snapshot = Volatile.Read(ref _state);
        return snapshot is not null
            && string.Equals(snapshot.Token, rejectedToken, StringComparison.Ordinal)
            && Interlocked.CompareExchange(ref _state, null, snapshot) == snapshot;
    }

    /// <summary>
    /// Removes every secret this provider could have produced: the configured secrets, the
    /// values expanded into LOGIN_BODY, the service account key, the cached token and its extra
    /// headers. Endpoint failures are relayed to nodes, stored in <see cref="GetStatus"/> and
    /// logged, so this is the single choke point for all of them.
    ///
    /// gRPC does not pass the provider a connection; callers must catch every RpcException and
    /// run Message, Status.Detail and Status.DebugException through this.
    /// </summary>
    public string Redact(string? text)
    {
        // A null input comes back as empty text. Redaction runs in this order: configured secrets
        // first, then expanded login values, the service account private key, and finally the
        // cached token and its extra header values. Values shorter than four characters are left
        // in the text by RedactValue.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        text = _options.RedactSecrets(text);
        text = RedactExpanded(text);
        text = RedactValue(text, ServiceAccountPrivateKey());
        var snapshot = Volatile.Read(ref _state);
        if (snapshot is null)
        {
            return text;
        }

        text = RedactValue(text, snapshot.Token);
        foreach (var (_, value) in snapshot.ExtraHeaders)
        {
            text = RedactValue(text, value);
        }

        return text;
    }

    /// <summary>
    /// Ordinal replacement with ***. A null value, or one with fewer than four characters, leaves
    /// the text unchanged. For example, "abc" is kept, while "abcd" becomes ***.
    /// </summary>
    private static string RedactValue(string text, string? value)
    {
        return value is null || value.Length < 4
            ? text
            : text.Replace(value, "***", StringComparison.Ordinal);
    }

    /// <summary>
    /// The SERVICE_ACCOUNT JSON is parsed again on each Redact call. The method yields null when
    /// the JSON is blank or fails to parse, so redaction goes on without the key instead of
    /// throwing.
    /// </summary>
    private string? ServiceAccountPrivateKey()
    {
        var json = _options.ResolvedServiceAccount();
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JObject.Parse(json!).Value<string>("private_key");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when the token endpoint itself was unreachable - the request never produced an
    /// answer, so the credentials are presumed good. This decides whether a consumer should wait
    /// and retry (throw) or answer UNAUTHENTICATED (reject).
    /// </summary>
    public static bool IsTransientFetchFailure(Exception ex)
    {
        // Walks through AggregateException wrappers, following only the first inner exception each
        // time. An endpoint exception reports its own Transient flag. Network errors, timeouts and
        // cancellations count as transient. Everything else counts as a rejection, for example an
        // InvalidOperationException for missing config or a missing access_token. So an
        // AggregateException wrapping an HttpRequestException gives true.
        var cur = ex;
        while (cur is not null)
        {
            switch (cur)
            {
                case OutboundTokenEndpointException tokenEx:
                    return tokenEx.Transient;
                case HttpRequestException:
                case TimeoutException:
                case OperationCanceledException:
                    return true;
                case AggregateException agg:
                    cur = agg.InnerException;
                    continue;
                default:
                    return false;
            }
        }

        // Reached only when an AggregateException has no inner exception.
        return false;
    }

    /// <summary>
    /// TokenOk applies the same refresh skew as the cache, so a token in its last 60 seconds
    /// reports false. Issuer stays empty until ISSUER is configured or a fetch has resolved the
    /// token URL.
    /// </summary>
    public OutboundTokenSnapshot GetStatus()
    {
        var state = Volatile.Read(ref _state);
        return new OutboundTokenSnapshot
        {
            TokenOk = state is not null && !IsExpired(state),
            ExpiresAt = state?.ExpiresAt,
            Issuer = _options.Issuer ?? _resolvedTokenUrl,
            Error = _lastError
        };
    }

    /// <summary>Adds CLIENT_AUTH material to an outbound REST request.</summary>
    public async Task ApplyToRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken = default, Uri? baseAddress = null)
    {
        // Each kind writes its material or returns without change. The static kinds read the
        // options on every call. LoginToken and the default branch go through the token cache and
        // may trigger a fetch.
        ArgumentNullException.ThrowIfNull(request);
        switch (_options.ClientAuth)
        {
            case ClientAuthKind.None:
                return;
            // An empty API key adds nothing. In query mode the URI must be absolute so the
            // parameter can be merged; ResolveUri ensures this. In header mode any existing header
            // with the same name is removed first, so there is one value. TryAddWithoutValidation
            // refuses content header names such as Content-Type, which leads to the exception.
            case ClientAuthKind.ApiKey:
            {
                var key = _options.ResolvedApiKey();
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_options.ApiKeyQueryParam))
                {
                    request.RequestUri = WithQueryParameter(ResolveUri(request, baseAddress), _options.ApiKeyQueryParam.Trim(), key!);
                    return;
                }

                request.Headers.Remove(_options.ApiKeyHeader);
                if (!request.Headers.TryAddWithoutValidation(_options.ApiKeyHeader, _options.ApiKeyPrefix + key))
                {
                    throw new InvalidOperationException($"AUTH_HEADER '{_options.ApiKeyHeader}' cannot carry the API key (content headers are not allowed).");
                }

                return;
            }
            // The static bearer token is sent as is, without caching or refreshing.
            case ClientAuthKind.Bearer:
            {
                var token = _options.ResolvedBearerToken();
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                return;
            }
            // Without a username no header is added. The password, possibly null, is passed to
            // BasicCredential unchanged.
            case ClientAuthKind.Basic:
                if (!string.IsNullOrEmpty(_options.Username))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Basic",
                        OutboundAuthOptions.BasicCredential(_options.Username, _options.Password));
                }

                return;
            // The URI is made absolute before signing, because the signature covers the host and
            // path. The SigV4 time comes from the injected clock.
            case ClientAuthKind.AwsSigV4:
                request.RequestUri = ResolveUri(request, baseAddress);
                await AwsSigV4Signer.SignRequestAsync(
                    request,
                    new AwsSigV4Credentials(_options.AwsAccessKeyId, _options.AwsSecretAccessKey, _options.AwsSessionToken),
                    _options.AwsRegion.Trim(),
                    _options.AwsService.Trim(),
                    _utcNow(),
                    addContentSha256Header: true,
                    cancellationToken).ConfigureAwait(false);
                return;
            case ClientAuthKind.LoginToken:
                await ApplyLoginTokenAsync(request, cancellationToken).ConfigureAwait(false);
                return;
            // Covers the OAuth2 kinds and GOOGLE_METADATA. An empty token leaves the request
            // without an Authorization header.
            default:
            {
                var token = await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                return;
            }
        }
    }

    private async Task ApplyLoginTokenAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // GetTokenStateAsync returns a cached or freshly fetched state, or throws when the fetch
        // fails.
        var state = await GetTokenStateAsync(cancellationToken).ConfigureAwait(false);
        if (state is null)
        {
            return;
        }

        var headerName = _options.LoginTokenHeader;
        request.Headers.Remove(headerName);
        // The configured prefix is prepended to the raw token, so LOGIN_TOKEN_PREFIX must carry
        // any separator the server expects.
        if (!request.Headers.TryAddWithoutValidation(headerName, _options.LoginTokenPrefix + state.Token))
        {
            throw new InvalidOperationException($"AUTH_HEADER '{headerName}' cannot carry the login token (content headers are not allowed).");
        }

        // Extra headers from TOKEN_HEADERS replace same-named headers. Their TryAdd result is
        // ignored, so a content header name is silently left off.
        foreach (var (name, value) in state.ExtraHeaders)
        {
            request.Headers.Remove(name);
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }

    /// <summary>
    /// An absolute request URI is returned unchanged. A relative one is combined with the base
    /// address by the Uri rules, and a null request URI yields the base address itself. A relative
    /// URI without a base address throws.
    /// </summary>
    private static Uri ResolveUri(HttpRequestMessage request, Uri? baseAddress)
    {
        var requestUri = request.RequestUri;
        if (requestUri is not null && requestUri.IsAbsoluteUri)
        {
            return requestUri;
        }

        if (baseAddress is null)
        {
            throw new InvalidOperationException("CLIENT_AUTH needs an absolute request URI or a BASE_ADDRESS.");
        }

        return requestUri is not null ? new Uri(baseAddress, requestUri) : baseAddress;
    }

    /// <summary>
    /// Keeps every other query pair with its original escaping and drops any pair whose unescaped
    /// name equals the new name (ordinal, case-sensitive). Then the escaped pair is appended. For
    /// example, ?a=1&amp;key=old with key=new gives ?a=1&amp;key=new. Empty pairs from "&amp;&amp;"
    /// are dropped, and the fragment is kept.
    /// </summary>
    internal static Uri WithQueryParameter(Uri uri, string name, string value)
    {
        // Uri.Query includes the leading question mark, which is cut off here.
        var query = uri.Query.Length > 0 ? uri.Query[1..] : "";
        var builder = new StringBuilder();
        foreach (var pair in query.Split('&'))
        {
            if (pair.Length == 0)
            {
                continue;
            }

            var separator = pair.IndexOf('=');
            var existingName = Uri.UnescapeDataString(separator < 0 ? pair : pair[..separator]);
            if (string.Equals(existingName, name, StringComparison.Ordinal))
            {
                continue; // Replace any previous value instead of adding a duplicate.
            }

            builder.Append(pair).Append('&');
        }

        builder.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
        // GetLeftPart(Path) removes the old query and fragment; the rebuilt query and the original
        // fragment are added back.
        return new Uri(uri.GetLeftPart(UriPartial.Path) + "?" + builder + uri.Fragment);
    }

    /// <summary>
    /// Sends a request and retries once with a fresh token after HTTP 401. The request is
    /// rebuilt by <paramref name="requestFactory"/> because a request message cannot be
    /// sent twice.
    /// </summary>
    /// <param name="completionOption">
    /// ResponseHeadersRead - required for streaming response bodies so the
    /// body is never pre-buffered.
    /// </param>
    public async Task<HttpResponseMessage> SendWithUnauthorizedRetryAsync(
        HttpClient httpClient,
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken = default,
        HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
    {
        // Retries at most once: a second 401 goes back to the caller. Static kinds return their
        // 401 directly, because a retry would send the same credentials. The first response is
        // disposed before the retry, and Invalidate's generation bump also drops any fetch already
        // in flight.
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(requestFactory);
        var request = requestFactory();
        await ApplyToRequestAsync(request, cancellationToken, httpClient.BaseAddress).ConfigureAwait(false);
        var response = await httpClient.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || !_options.NeedsAccessToken)
        {
            return response;
        }

        response.Dispose();
        Invalidate();
        var retry = requestFactory();
        await ApplyToRequestAsync(retry, cancellationToken, httpClient.BaseAddress).ConfigureAwait(false);
        return await httpClient.SendAsync(retry, completionOption, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds outbound gRPC authentication metadata and returns the token it sent, if any.
    /// </summary>
    public async Task<string?> ApplyToMetadataAsync(Metadata metadata, CancellationToken cancellationToken = default)
    {
        // Mirrors ApplyToRequestAsync for gRPC. The returned token is the value
        // InvalidateIfCurrent compares against. Static kinds return null, since they have no
        // cached token to drop.
        ArgumentNullException.ThrowIfNull(metadata);
        switch (_options.ClientAuth)
        {
            case ClientAuthKind.None:
                return null;
            case ClientAuthKind.ApiKey:
                // gRPC has no request URI to carry a query parameter, so query mode is rejected
                // rather than silently skipped.
                if (!string.IsNullOrWhiteSpace(_options.ApiKeyQueryParam))
                {
                    throw new NotSupportedException("AUTH_QUERY_PARAM is not supported for gRPC; use AUTH_HEADER.");
                }

                {
                    var key = _options.ResolvedApiKey();
                    if (!string.IsNullOrEmpty(key))
                    {
                        AddMetadata(metadata, _options.ApiKeyHeader, _options.ApiKeyPrefix + key);
                    }
                }

                return null;
            case ClientAuthKind.Basic:
                if (!string.IsNullOrEmpty(_options.Username))
                {
                    AddMetadata(metadata, "authorization", "Basic " + OutboundAuthOptions.BasicCredential(_options.Username, _options.Password));
                }

                return null;
            case ClientAuthKind.AwsSigV4:
                // SigV4 signs an HTTP request's method, URI and body, which gRPC metadata does not
                // expose here.
                throw new NotSupportedException("CLIENT_AUTH AWS_SIGV4 is only supported by REST_API routes.");
            case ClientAuthKind.Bearer:
            {
                var token = _options.ResolvedBearerToken();
                if (!string.IsNullOrEmpty(token))
                {
                    AddMetadata(metadata, "authorization", "Bearer " + token);
                }

                return null;
            }
            case ClientAuthKind.LoginToken:
            {
                var state = await GetTokenStateAsync(cancellationToken).ConfigureAwait(false);
                if (state is null)
                {
                    return null;
                }

                // Header names are lowercased because gRPC metadata keys are lowercase.
                AddMetadata(metadata, _options.LoginTokenHeader.ToLowerInvariant(), _options.LoginTokenPrefix + state.Token);
                foreach (var (name, value) in state.ExtraHeaders)
                {
                    AddMetadata(metadata, name.ToLowerInvariant(), value);
                }

                return state.Token;
            }
            default:
            {
                var token = await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }

                AddMetadata(metadata, "authorization", "Bearer " + token);
                // The default branch also covers non-fetching kinds that reach
                // GetAccessTokenAsync, and only fetched tokens are reported back for invalidation.
                return _options.NeedsAccessToken ? token : null;
            }
        }
    }

    /// <summary>Adds or replaces one lowercase outbound gRPC metadata value.</summary>
    public static void AddMetadata(Metadata metadata, string key, string value)
    {
        // A blank key or a null value is ignored. Keys starting with grpc- are rejected. Every
        // entry whose key matches case-insensitively is removed before the new one is added. The
        // loop runs backwards, so RemoveAt does not shift entries it has not checked yet.
        if (string.IsNullOrWhiteSpace(key) || value is null)
        {
            return;
        }

        if (key.StartsWith("grpc-", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"gRPC metadata key '{key}' is reserved (must not start with grpc-).");
        }

        for (var index = metadata.Count - 1; index >= 0; index--)
        {
            if (string.Equals(metadata[index].Key, key, StringComparison.OrdinalIgnoreCase))
            {
                metadata.RemoveAt(index);
            }
        }

        metadata.Add(key, value);
    }

    /// <summary>
    /// Non-fetching kinds return the static bearer token, or null for all others, without touching
    /// the cache. Fetching kinds return the cached or fetched token, with empty text in place of a
    /// null state.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.NeedsAccessToken)
        {
            return _options.ClientAuth == ClientAuthKind.Bearer
                ? _options.ResolvedBearerToken()
                : null;
        }

        var state = await GetTokenStateAsync(cancellationToken).ConfigureAwait(false);
        return state?.Token ?? "";
    }

    /// <summary>
    /// This uses double-checked caching. A lock-free read serves most calls; only on a miss does
    /// the caller take the gate and check again, because another caller may have refreshed while it
    /// waited.
    /// </summary>
    private async Task<TokenState?> GetTokenStateAsync(CancellationToken cancellationToken)
    {
        var current = Volatile.Read(ref _state);
        if (current is not null && !IsExpired(current))
        {
            return current;
        }

        // WaitAsync sits outside the try block, so a cancellation while waiting throws before the
        // semaphore is held; the finally block would otherwise release a permit it never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            current = Volatile.Read(ref _state);
            if (current is not null && !IsExpired(current))
            {
                return current;
            }

            // A response to a request that started before Invalidate() describes the old
            // credentials; caching it after the bump would hide a fresh secret for its
            // whole lifetime. Fetch again until the generation was stable across the fetch.
            while (true)
            {
                // For example, the generation is read as 3 and Invalidate raises it to 4 during
                // the fetch. The fetched token is then discarded and the loop fetches again with 4
                // as the baseline.
                var generation = Volatile.Read(ref _generation);
                var fetched = await FetchAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                if (generation == Volatile.Read(ref _generation))
                {
                    var state = new TokenState(
                        fetched.Token,
                        _utcNow().AddSeconds(Math.Max(1, fetched.ExpiresIn)),
                        fetched.ExtraHeaders);
                    Volatile.Write(ref _state, state);
                    _lastError = "";
                    return state;
                }
            }
        }
        catch (Exception ex)
        {
            // Any of these exception texts can carry the token endpoint's response body, which
            // is relayed to nodes and logged by callers.
            _lastError = Redact(ex.Message);
            // throw without an operand keeps the original exception and stack for the caller and
            // for IsTransientFetchFailure.
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Example: ExpiresAt is T and the skew is 60. The state counts as expired from T minus 60
    /// seconds onward, boundary included.
    /// </summary>
    private bool IsExpired(TokenState state)
    {
        return _utcNow() >= state.ExpiresAt.AddSeconds(-RefreshSkewSeconds);
    }

    private async Task<FetchedToken> FetchAccessTokenAsync(CancellationToken cancellationToken)
    {
        // LOGIN_TOKEN is handled apart because only its fetch can produce extra headers and takes
        // its TTL from the options.
        if (_options.ClientAuth == ClientAuthKind.LoginToken)
        {
            return await FetchLoginTokenAsync(cancellationToken).ConfigureAwait(false);
        }

        var (token, ttl) = _options.ClientAuth switch
        {
            ClientAuthKind.GoogleMetadata => await FetchMetadataTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2JwtBearer => await FetchJwtBearerTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2ClientCredentials => await FetchClientCredentialsTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2RefreshToken => await FetchRefreshTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2Password => await FetchPasswordTokenAsync(cancellationToken).ConfigureAwait(false),
            ClientAuthKind.Oauth2SamlBearer => await FetchSamlBearerTokenAsync(cancellationToken).ConfigureAwait(false),
            _ => throw new InvalidOperationException($"CLIENT_AUTH '{_options.ClientAuth}' does not fetch tokens.")
        };
        // The OAuth2 and metadata fetches yield a token and lifetime only, so no extra headers are
        // attached.
        return new FetchedToken(token, ttl, NoExtraHeaders);
    }

    /// <summary>
    /// A non-success answer from one of this provider's endpoints. The body is redacted before it
    /// enters the message - it is relayed to nodes and logged by callers.
    /// </summary>
    private OutboundTokenEndpointException EndpointFailure(
        string what,
        HttpResponseMessage response,
        string body)
    {
        // The message carries the numeric status and the body after configured secrets and
        // expanded values are removed. The full Redact in GetTokenStateAsync's catch applies only
        // to _lastError.
        return new OutboundTokenEndpointException(
            $"{what} failed ({(int)response.StatusCode}): {RedactExpanded(_options.RedactSecrets(body))}",
            (int)response.StatusCode);
    }

    /// <summary>
    /// A copy of the values is taken under the lock and replaced longest first. With both "abcd"
    /// and "abcdef" registered, "abcdef" becomes ***. Replacing the shorter one first would instead
    /// leave ***ef.
    /// </summary>
    private string RedactExpanded(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        string[] values;
        lock (_expandedLock)
        {
            values = _expandedValues.OrderByDescending(v => v.Length).ToArray();
        }

        foreach (var value in values)
        {
            text = text.Replace(value, "***", StringComparison.Ordinal);
        }

        return text;
    }

    /// <summary>
    /// Both the raw and the escaped form are stored, since either can appear in echoed text. Null,
    /// empty and values under four characters are skipped, matching RedactValue's threshold. The
    /// set is never cleared, so values from earlier expansions stay redacted.
    /// </summary>
    private void RememberExpanded(string? raw, string escaped)
    {
        lock (_expandedLock)
        {
            foreach (var value in new[] { raw, escaped })
            {
                if (!string.IsNullOrEmpty(value) && value.Length >= 4)
                {
                    _expandedValues.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// Username and password are checked before any network call. TOKEN_PARAMS are merged after the
    /// standard fields and may override them, such as scope. Client authentication is applied last,
    /// so its client_id and client_secret win over TOKEN_PARAMS.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchPasswordTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.Username))
        {
            throw new InvalidOperationException("USERNAME is required for OAUTH2_PASSWORD.");
        }

        if (string.IsNullOrWhiteSpace(_options.Password))
        {
            throw new InvalidOperationException("PASSWORD is required for OAUTH2_PASSWORD.");
        }

        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = _options.Username!,
            ["password"] = _options.Password!
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
        {
            fields["scope"] = _options.Scope!;
        }

        if (!string.IsNullOrWhiteSpace(_options.Audience))
        {
            fields["audience"] = _options.Audience!;
        }

        AddTokenParams(fields);
        ApplyClientAuthentication(fields, tokenUrl);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A two-step exchange: the configured IdP is posted a form and returns an assertion as plain
    /// text, which is then exchanged at the token endpoint. The client is identified only by the
    /// client_id field, because this method calls no ApplyClientAuthentication and
    /// RequestTokenAsync skips the Basic header for SAML bearer.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchSamlBearerTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.SamlIdpUrl))
        {
            throw new InvalidOperationException("SAML_IDP_URL is required for OAUTH2_SAML_BEARER.");
        }

        if (string.IsNullOrWhiteSpace(_options.ClientId))
        {
            throw new InvalidOperationException("CLIENT_ID is required for OAUTH2_SAML_BEARER.");
        }

        if (string.IsNullOrWhiteSpace(_options.AssertionSubject))
        {
            throw new InvalidOperationException("ASSERTION_SUBJECT is required for OAUTH2_SAML_BEARER.");
        }

        var samlKey = _options.ResolvedClientAssertionKey();
        if (string.IsNullOrWhiteSpace(samlKey))
        {
            throw new InvalidOperationException("CLIENT_ASSERTION_KEY is required for OAUTH2_SAML_BEARER.");
        }

        // The IdP receives the client id, the subject, the token URL and the assertion key,
        // and answers with the SAML assertion.
        var idpBody = new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId!,
            ["user_id"] = _options.AssertionSubject!,
            ["token_url"] = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false),
            ["private_key"] = samlKey!
        };

        using var idpRequest = new HttpRequestMessage(HttpMethod.Post, _options.SamlIdpUrl.Trim())
        {
            Content = new FormUrlEncodedContent(idpBody)
        };
        using var idpResponse = await _http.SendAsync(idpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so a failure message can include it. Trimming
        // lets a trailing newline still count as empty.
        var assertion = (await idpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        if (!idpResponse.IsSuccessStatusCode)
        {
            throw EndpointFailure("SAML IdP", idpResponse, assertion);
        }

        if (string.IsNullOrWhiteSpace(assertion))
        {
            throw new InvalidOperationException("SAML IdP returned an empty assertion.");
        }

        // This second call returns the URL cached by the resolution above.
        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:saml2-bearer",
            ["client_id"] = _options.ClientId!,
            ["assertion"] = assertion
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
        {
            fields["scope"] = _options.Scope!;
        }

        AddTokenParams(fields);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Interactive-login ingress. Supports {USERNAME}/{PASSWORD}/{secret.*}/{env.*}
    /// placeholder expansion in LOGIN_BODY.
    /// </summary>
    private async Task<FetchedToken> FetchLoginTokenAsync(CancellationToken cancellationToken)
    {
        // LOGIN_METHOD is compared case-sensitively: only "GET" sends a GET, and any other value
        // posts. A GET sends no body. The token lifetime comes from TOKEN_TTL_SECONDS (at least
        // one second), never from the login response.
        if (string.IsNullOrWhiteSpace(_options.LoginUrl))
        {
            throw new InvalidOperationException("LOGIN_URL is required for LOGIN_TOKEN.");
        }

        using var request = new HttpRequestMessage(
            _options.LoginMethod == "GET" ? HttpMethod.Get : HttpMethod.Post,
            _options.LoginUrl.Trim());
        if (!string.IsNullOrWhiteSpace(_options.LoginAccept))
        {
            request.Headers.TryAddWithoutValidation("Accept", _options.LoginAccept);
        }

        if (_options.LoginBasic)
        {
            if (string.IsNullOrWhiteSpace(_options.Username))
            {
                throw new InvalidOperationException("USERNAME is required when LOGIN_BASIC is true.");
            }

            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic",
                OutboundAuthOptions.BasicCredential(_options.Username, _options.Password));
        }

        if (_options.LoginMethod != "GET" && !string.IsNullOrWhiteSpace(_options.LoginBody))
        {
            // Placeholders are JSON-string-escaped when the content type mentions json and
            // URL-encoded otherwise, so the template must supply the surrounding quotes or field
            // syntax.
            var body = ExpandLoginTemplate(_options.LoginBody, IsJsonContentType(_options.LoginContentType));
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, _options.LoginContentType);
        }

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Any non-success status becomes an OutboundTokenEndpointException, carrying the
            // redacted body and the status code.
            throw EndpointFailure("Login", response, content);
        }

        var extra = new List<(string, string)>();
        var token = ExtractToken(_options.TokenPath, content, response);
        if (!string.IsNullOrWhiteSpace(_options.TokenHeaders))
        {
            // Entries have the form Name=path, with path using the TOKEN_PATH forms. For example,
            // "X-Session=$.session; X-Csrf=header:X-Csrf-Token" yields two extra headers. Entries
            // with no '=' or an empty name or path are skipped; a path that finds nothing throws.
            foreach (var part in _options.TokenHeaders.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                var name = part[..eq].Trim();
                var path = part[(eq + 1)..].Trim();
                if (name.Length > 0 && path.Length > 0)
                {
                    extra.Add((name, ExtractToken(path, content, response)));
                }
            }
        }

        return new FetchedToken(token, Math.Max(1, _options.TokenTtlSeconds), extra);
    }

    /// <summary>
    /// A substring test, so for example application/vnd.api+json also selects JSON escaping.
    /// </summary>
    private static bool IsJsonContentType(string? contentType) =>
        (contentType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reverses the backslash escapes (\n, \r, \t, \", \\) of an encoded string value.
    /// Unknown escapes keep the escaped character as-is.
    /// </summary>
    internal static string UnescapeLotString(string? text)
    {
        // Text without a backslash, including null and empty text, is returned as is.
        if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0)
        {
            return text!;
        }

        var builder = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            // A backslash at the very end has nothing to escape and is kept as a plain character.
            if (c != '\\' || index == text.Length - 1)
            {
                builder.Append(c);
                continue;
            }

            var escaped = text[++index];
            // Example: a backslash followed by n becomes a newline, and a backslash followed by q
            // becomes just q.
            builder.Append(escaped switch
            {
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                '"' => '"',
                '\\' => '\\',
                _ => escaped  // Unknown escape keeps the escaped character.
            });
        }

        return builder.ToString();
    }

    private string ExpandLoginTemplate(string template, bool forJson)
    {
        return LoginPlaceholder.Replace(template, m =>
        {
            // Form bodies use percent-encoding, so "a b&c" becomes a%20b%26c.
            string Escape(string? value)
            {
                if (!forJson)
                {
                    return Uri.EscapeDataString(value ?? "");
                }

                // JsonConvert.ToString yields a quoted JSON literal. The slice drops the two
                // quotes, so He said "hi" is inserted as He said \"hi\" inside the template's own
                // quotes.
                var quoted = JsonConvert.ToString(value ?? "");
                return quoted[1..^1];
            }

            // Every expanded secret is registered so Redact can remove exactly it, raw and
            // escaped - LOGIN_BODY is echoed in errors and logs.
            string Expand(string? value)
            {
                var escaped = Escape(value ?? "");
                RememberExpanded(value, escaped);
                return escaped;
            }

            if (m.Groups["secret"].Success)
            {
                // A null secret expands to empty text and is not registered, because
                // RememberExpanded skips empty values.
                return Expand(EnvManager.GetSecret(m.Groups["secret"].Value));
            }

            if (m.Groups["env"].Success)
            {
                var name = m.Groups["env"].Value;
                // Expanding an arbitrary environment value into a third-party request is an
                // exfiltration path, so the name must be on the route's allow list.
                if (EnvNameFilter is { } allowed && !allowed(name))
                {
                    throw new InvalidOperationException(
                        "LOGIN_BODY reads an environment value that is not available here.");
                }

                return Expand(EnvManager.GetEnv(name));
            }

            // USERNAME is escaped but not passed to RememberExpanded, so this registry does not
            // redact it; PASSWORD is registered through Expand.
            return m.Groups["token"].Value == "PASSWORD"
                ? Expand(_options.Password)
                : Escape(_options.Username ?? "");
        });
    }

    /// <summary>
    /// TOKEN_PATH takes three forms. Empty or "body" takes the whole body, trimmed and stripped of
    /// surrounding quotes, so "\"abc\"" yields abc. "header:Name" takes the first non-blank value
    /// from the response headers, then from the content headers. Anything else is a JSON path for
    /// SelectToken.
    /// </summary>
    private static string ExtractToken(string path, string body, HttpResponseMessage response)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Equals("body", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                throw new InvalidOperationException("Login response body is empty.");
            }

            return body.Trim().Trim('"');
        }

        if (path.StartsWith("header:", StringComparison.OrdinalIgnoreCase))
        {
            // Seven is the length of the "header:" prefix.
            var name = path[7..].Trim();
            if (response.Headers.TryGetValues(name, out var values)
                || response.Content.Headers.TryGetValues(name, out values))
            {
                var first = values.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(first))
                {
                    return first!.Trim();
                }
            }

            throw new InvalidOperationException($"Login response has no '{name}' header.");
        }

        JToken doc;
        try
        {
            doc = JToken.Parse(body);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Login response is not JSON (TOKEN_PATH '{path}').", ex);
        }

        var selected = doc.SelectToken(path);
        // A string token yields its raw value. Any other token is written as compact JSON, so the
        // number 12345 becomes "12345" and an object becomes its JSON text.
        var token = selected?.Type == JTokenType.String ? selected.Value<string>() : selected?.ToString(Formatting.None);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException($"Login response has no token at TOKEN_PATH '{path}'.");
        }

        return token!;
    }

    /// <summary>
    /// TOKEN_PARAMS is a query-string style list. For example, "a=1&amp;b=x%20y" sets a to 1 and b
    /// to "x y". Keys and values are trimmed, then unescaped, and they overwrite fields that are
    /// already present. Pairs with no '=' or an empty name are skipped.
    /// </summary>
    private void AddTokenParams(Dictionary<string, string> fields)
    {
        if (string.IsNullOrWhiteSpace(_options.TokenParams))
        {
            return;
        }

        foreach (var pair in _options.TokenParams.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0)
            {
                fields[Uri.UnescapeDataString(pair[..eq].Trim())] = Uri.UnescapeDataString(pair[(eq + 1)..].Trim());
            }
        }
    }

    /// <summary>
    /// TOKEN_URL takes precedence over ISSUER. The first success is kept for the instance lifetime;
    /// a failed discovery leaves the cache empty, so the next fetch tries again. All callers are
    /// fetch methods running under _gate.
    /// </summary>
    private async Task<string> ResolveTokenUrlAsync(CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(_resolvedTokenUrl))
        {
            return _resolvedTokenUrl;
        }

        if (!string.IsNullOrWhiteSpace(_options.TokenUrl))
        {
            _resolvedTokenUrl = _options.TokenUrl!.Trim();
            return _resolvedTokenUrl;
        }

        if (string.IsNullOrWhiteSpace(_options.Issuer))
        {
            throw new InvalidOperationException("TOKEN_URL or ISSUER is required for outbound OAuth.");
        }

        // A trailing slash is removed before the discovery suffix is appended. An issuer that
        // already ends with the discovery path is used unchanged, so it is not doubled.
        var issuer = _options.Issuer!.Trim().TrimEnd('/');
        var discoveryUrl = issuer.EndsWith("/.well-known/openid-configuration", StringComparison.OrdinalIgnoreCase)
            ? issuer
            : issuer + "/.well-known/openid-configuration";

        using var response = await _http.GetAsync(discoveryUrl, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw EndpointFailure("OIDC discovery", response, content);
        }

        // A non-JSON discovery body throws a JsonReaderException, which IsTransientFetchFailure
        // treats as a rejection.
        var document = JObject.Parse(content);
        var endpoint = document.Value<string>("token_endpoint");
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new InvalidOperationException("OIDC discovery document has no token_endpoint.");
        }

        _resolvedTokenUrl = endpoint!;
        return _resolvedTokenUrl;
    }

    /// <summary>
    /// Same field order and override rules as the password grant, without user credentials.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchClientCredentialsTokenAsync(CancellationToken cancellationToken)
    {
        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials"
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
        {
            fields["scope"] = _options.Scope!;
        }

        if (!string.IsNullOrWhiteSpace(_options.Audience))
        {
            fields["audience"] = _options.Audience!;
        }

        AddTokenParams(fields);
        ApplyClientAuthentication(fields, tokenUrl);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(string Token, int ExpiresIn)> FetchRefreshTokenAsync(CancellationToken cancellationToken)
    {
        // The refresh token is checked before any discovery request is made.
        var refreshToken = _options.ResolvedRefreshToken();
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new InvalidOperationException("REFRESH_TOKEN is required for OAUTH2_REFRESH_TOKEN.");
        }

        var tokenUrl = await ResolveTokenUrlAsync(cancellationToken).ConfigureAwait(false);
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken!
        };
        if (!string.IsNullOrWhiteSpace(_options.Scope))
        {
            fields["scope"] = _options.Scope!;
        }

        AddTokenParams(fields);
        ApplyClientAuthentication(fields, tokenUrl);

        return await RequestTokenAsync(tokenUrl, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The assertion is signed by CreateSignedJwt and posted to the audience URL. Scope travels as
    /// a JWT claim, not as a form field. Client authentication is not applied, and
    /// RequestTokenAsync also skips the Basic header for this grant.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchJwtBearerTokenAsync(CancellationToken cancellationToken)
    {
        // A Google SERVICE_ACCOUNT JSON supplies the issuer, the key and the token_uri;
        // without it CLIENT_ID, CLIENT_ASSERTION_KEY and TOKEN_URL do.
        string issuer;
        string subject;
        string privateKey;
        string audience;
        Dictionary<string, object?>? extraClaims = null;
        var serviceAccount = _options.ResolvedServiceAccount();
        if (!string.IsNullOrWhiteSpace(serviceAccount))
        {
            var sa = JObject.Parse(serviceAccount!);
            issuer = sa.Value<string>("client_email")!;
            subject = string.IsNullOrWhiteSpace(_options.AssertionSubject) ? issuer : _options.AssertionSubject!;
            privateKey = sa.Value<string>("private_key")!;
            // Audience falls back from TOKEN_URL to the account's token_uri and then to Google's
            // public token endpoint; it is also the URL the grant is posted to.
            audience = _options.TokenUrl ?? sa.Value<string>("token_uri") ?? "https://oauth2.googleapis.com/token";
            // Value<string> yields null for missing members, so this check catches an account
            // without client_email or private_key.
            if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(privateKey))
            {
                throw new InvalidOperationException("SERVICE_ACCOUNT JSON must include client_email and private_key.");
            }

            if (!string.IsNullOrWhiteSpace(_options.Scope))
            {
                extraClaims = new Dictionary<string, object?> { ["scope"] = _options.Scope! };
            }
        }
        else
        {
            issuer = _options.ClientId!;
            subject = string.IsNullOrWhiteSpace(_options.AssertionSubject) ? issuer : _options.AssertionSubject!;
            privateKey = _options.ResolvedClientAssertionKey()!;
            audience = _options.TokenUrl!;
            if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(privateKey) || string.IsNullOrWhiteSpace(audience))
            {
                throw new InvalidOperationException("OAUTH2_JWT_BEARER needs SERVICE_ACCOUNT, or CLIENT_ID + CLIENT_ASSERTION_KEY + TOKEN_URL.");
            }

            if (!string.IsNullOrWhiteSpace(_options.Scope))
            {
                extraClaims ??= new Dictionary<string, object?>();
                extraClaims["scope"] = _options.Scope!;
            }
        }

        // ASSERTION_AUDIENCE changes only the aud claim; the request still goes to the audience
        // URL.
        var assertionAudience = string.IsNullOrWhiteSpace(_options.AssertionAudience)
            ? audience
            : _options.AssertionAudience!;

        var jwt = CreateSignedJwt(issuer, subject, assertionAudience, extraClaims, privateKey, _utcNow());
        var fields = new Dictionary<string, string>
        {
            ["grant_type"] = JwtBearerGrant,
            ["assertion"] = jwt
        };
        AddTokenParams(fields);
        return await RequestTokenAsync(audience, fields, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// No client credentials are involved. The metadata server's JSON answer is parsed like an
    /// OAuth token response.
    /// </summary>
    private async Task<(string Token, int ExpiresIn)> FetchMetadataTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.MetadataUrl))
        {
            throw new InvalidOperationException("METADATA_URL is required for GOOGLE_METADATA.");
        }

        var url = _options.MetadataUrl!;
        // Scopes are appended only when the URL has no query yet, so a METADATA_URL that already
        // has a query is used unchanged.
        if (!string.IsNullOrWhiteSpace(_options.Scope) && url.IndexOf('?') < 0)
        {
            url = url + "?scopes=" + Uri.EscapeDataString(_options.Scope!);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The metadata server expects this header on every token request.
        request.Headers.TryAddWithoutValidation("Metadata-Flavor", "Google");
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw EndpointFailure("GCP metadata token", response, body);
        }

        return ParseTokenResponse(body);
    }

    /// <summary>
    /// CLIENT_SECRET_POST adds client_id and client_secret when present. PRIVATE_KEY_JWT signs an
    /// assertion with the client id as issuer and subject, the token URL as audience, and a fresh
    /// 32-hex-digit jti per request. Other modes add nothing; CLIENT_SECRET_BASIC is applied as a
    /// header in RequestTokenAsync.
    /// </summary>
    private void ApplyClientAuthentication(Dictionary<string, string> fields, string tokenUrl)
    {
        switch (_options.TokenAuth)
        {
            case TokenEndpointAuth.ClientSecretPost:
                if (!string.IsNullOrWhiteSpace(_options.ClientId))
                {
                    fields["client_id"] = _options.ClientId!;
                }

                var secret = _options.ResolvedClientSecret();
                if (!string.IsNullOrWhiteSpace(secret))
                {
                    fields["client_secret"] = secret!;
                }

                break;
            case TokenEndpointAuth.PrivateKeyJwt:
                if (string.IsNullOrWhiteSpace(_options.ClientId))
                {
                    throw new InvalidOperationException("CLIENT_ID is required for TOKEN_AUTH PRIVATE_KEY_JWT.");
                }

                var assertionKey = _options.ResolvedClientAssertionKey();
                if (string.IsNullOrWhiteSpace(assertionKey))
                {
                    throw new InvalidOperationException("CLIENT_ASSERTION_KEY is required for TOKEN_AUTH PRIVATE_KEY_JWT.");
                }

                fields["client_id"] = _options.ClientId!;
                fields["client_assertion_type"] = ClientAssertionType;
                fields["client_assertion"] = CreateSignedJwt(
                    _options.ClientId!,
                    _options.ClientId!,
                    tokenUrl,
                    new Dictionary<string, object?> { ["jti"] = Guid.NewGuid().ToString("N") },
                    assertionKey!,
                    _utcNow());
                break;
        }
    }

    private Task<(string Token, int ExpiresIn)> PostTokenAsync(
        string tokenUrl,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
    {
        // Forwards unchanged to RequestTokenAsync.
        return RequestTokenAsync(tokenUrl, fields, cancellationToken);
    }

    private async Task<(string Token, int ExpiresIn)> RequestTokenAsync(
        string tokenUrl,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
    {
        HttpRequestMessage request;
        // TOKEN_METHOD GET moves the fields into the query. For example, a token URL ending in
        // ?tenant=a with grant_type=client_credentials gains &grant_type=client_credentials;
        // without an existing query, ? is used instead.
        if (string.Equals(_options.TokenMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            // Some token endpoints take HTTP GET with query parameters.
            var builder = new StringBuilder(tokenUrl);
            builder.Append(tokenUrl.Contains('?', StringComparison.Ordinal) ? '&' : '?');
            var first = true;
            foreach (var (name, value) in fields)
            {
                if (!first)
                {
                    builder.Append('&');
                }

                first = false;
                builder.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value ?? ""));
            }

            request = new HttpRequestMessage(HttpMethod.Get, builder.ToString());
        }
        else
        {
            // The default is a POST with an application/x-www-form-urlencoded body.
            request = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
            {
                Content = new FormUrlEncodedContent(fields)
            };
        }

        // Disposes the request and its content once the response has been read.
        using (request)
        {
            // The Basic header is added only for CLIENT_SECRET_BASIC with a client id set, and
            // never for JWT or SAML bearer grants. The pair is id:secret in ASCII, then base64; a
            // missing secret leaves it as "id:".
            if (_options.TokenAuth == TokenEndpointAuth.ClientSecretBasic
                && !string.IsNullOrWhiteSpace(_options.ClientId)
                && _options.ClientAuth is not (ClientAuthKind.Oauth2JwtBearer or ClientAuthKind.Oauth2SamlBearer))
            {
                var pair = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(
                    _options.ClientId + ":" + _options.ResolvedClientSecret()));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", pair);
            }

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw EndpointFailure("Token endpoint", response, body);
            }

            return ParseTokenResponse(body);
        }
    }

    /// <summary>
    /// The body must be a JSON object with a non-blank access_token. A missing expires_in yields
    /// the default lifetime from ParseExpiresIn.
    /// </summary>
    internal static (string Token, int ExpiresIn) ParseTokenResponse(string body)
    {
        var doc = JObject.Parse(body);
        var token = doc.Value<string>("access_token");
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Token response has no access_token.");
        }

        return (token!, ParseExpiresIn(doc["expires_in"]));
    }

    /// <summary>
    /// RFC 6749 expires_in is a number of seconds. Some token endpoints emit it as a
    /// JSON string or a floating point number, so both are accepted.
    /// </summary>
    internal static int ParseExpiresIn(JToken? value)
    {
        // Examples: 3599 gives 3599, "3600" gives 3600, and 59.9 gives 59 through truncation. A
        // value of -5 gives 0, 1e12 gives int.MaxValue, and "abc", true or a missing value give
        // 3600. A result of 0 later becomes a one-second lifetime in GetTokenStateAsync.
        if (value is not null)
        {
            switch (value.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return ClampSeconds(value.Value<double>());
                case JTokenType.String:
                    // The invariant culture keeps "3600.5" parsing the same on every host locale.
                    // The IsFinite check rejects strings such as "Infinity" and "NaN", which then
                    // fall through to the default.
                    if (double.TryParse(value.Value<string>()?.Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                        && double.IsFinite(seconds))
                    {
                        return ClampSeconds(seconds);
                    }

                    break;
            }
        }

        return 3600; // Endpoints that omit expires_in default to a one hour token.
    }

    /// <summary>
    /// The value is clamped into the int range before the cast, so the cast cannot overflow; the
    /// cast truncates toward zero.
    /// </summary>
    internal static int ClampSeconds(double seconds) =>
        (int)Math.Clamp(seconds, 0, int.MaxValue);

    /// <summary>
    /// The JWT is signed RS256 and valid for 55 minutes from now. Extra claims are converted to
    /// invariant text, with null becoming empty, and are added after the standard ones. The claim
    /// list and the descriptor fields both carry the issuer, audience, issue time and expiry.
    /// </summary>
    internal string CreateSignedJwt(
        string issuer,
        string subject,
        string audience,
        IDictionary<string, object?>? extraClaims,
        string pemOrJwk,
        DateTimeOffset now)
    {
        var signingKey = GetOrCreateSigningKey(pemOrJwk);

        var claims = new List<Claim>
        {
            new("iss", issuer),
            new("sub", subject),
            new("aud", audience),
            new("iat", now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                ClaimValueTypes.Integer64),
            new("exp", now.AddMinutes(55).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                ClaimValueTypes.Integer64)
        };

        if (extraClaims is not null)
        {
            foreach (var (key, value) in extraClaims)
            {
                claims.Add(new Claim(key, Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""));
            }
        }

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Subject = new System.Security.Claims.ClaimsIdentity(claims),
            Expires = now.UtcDateTime.AddMinutes(55),
            IssuedAt = now.UtcDateTime,
            SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256)
        };

        return _jwtHandler.CreateToken(descriptor);
    }

    /// <summary>
    /// The cache is keyed on the exact key text. A different text is parsed again and the previous
    /// RSA is disposed. A JWK key owns no RSA, so _ownedRsa then becomes null.
    /// </summary>
    internal SecurityKey GetOrCreateSigningKey(string pemOrJwk)
    {
        // Parsing the key is expensive, so the parsed key - together with the RSA instance
        // it owns - is cached and reused while the key text is unchanged.
        if (_signingKey is not null
            && string.Equals(_signingKeySource, pemOrJwk, StringComparison.Ordinal))
        {
            return _signingKey;
        }

        var key = LoadSigningKey(pemOrJwk, out var rsa);
        _ownedRsa?.Dispose(); // The RSA, not the SecurityKey wrapper, owns the handle.
        _signingKey = key;
        _signingKeySource = pemOrJwk;
        _ownedRsa = rsa;

        return _signingKey;
    }

    /// <summary>
    /// This overload discards the RSA out value, so the provider never disposes the RSA behind the
    /// returned key.
    /// </summary>
    internal static SecurityKey LoadSigningKey(string pemOrJwk)
    {
        return LoadSigningKey(pemOrJwk, out _);
    }

    /// <summary>
    /// Text starting with '{' after trimming is read as a JWK. Anything else is imported as a PEM
    /// into a new RSA instance, which the caller owns through ownedRsa. Blank text throws before
    /// any parsing.
    /// </summary>
    private static SecurityKey LoadSigningKey(string pemOrJwk, out RSA? ownedRsa)
    {
        ownedRsa = null;
        if (string.IsNullOrWhiteSpace(pemOrJwk))
        {
            throw new InvalidOperationException("Signing key is empty.");
        }

        var trimmed = pemOrJwk.Trim();
        if (trimmed.StartsWith('{'))
        {
            return new JsonWebKey(trimmed);
        }

        ownedRsa = RSA.Create();
        ownedRsa.ImportFromPem(trimmed);
        return new RsaSecurityKey(ownedRsa);
    }

    /// <summary>
    /// Releases the HttpClient only when this provider built it, then the cached RSA and the gate.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttp)
        {
            _http.Dispose();
        }

        _ownedRsa?.Dispose();
        _gate.Dispose();
    }

    /// <summary>One fetched token plus any extra outbound headers to attach.</summary>
    private readonly record struct FetchedToken(
        string Token,
        int ExpiresIn,
        IReadOnlyList<(string Header, string Value)> ExtraHeaders);

    /// <summary>
    /// Immutable, so a snapshot gives a matching token, expiry and header set. Because a refresh
    /// replaces the whole object, InvalidateIfCurrent can detect a replacement by reference.
    /// </summary>
    private sealed record TokenState(
        string Token,
        DateTimeOffset ExpiresAt,
        IReadOnlyList<(string Header, string Value)> ExtraHeaders);
}
