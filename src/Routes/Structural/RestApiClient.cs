using TalroTix.Routes.Auth;
using TalroTix.Station;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using System.Text;
using System.Threading.Tasks;

namespace TalroTix.Routes.Structural
{
    public class RestApiClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly RestApiConfig _config;
        private readonly OutboundTokenProvider _tokenProvider;

        public RestApiClient(RestApiConfig config)
        {
            _config = config;
            _tokenProvider = new OutboundTokenProvider(config?.OutboundAuth ?? new OutboundAuthOptions(), null, null);

            var handler = new HttpClientHandler();
            if (_config.UseSsl)
            {
                // With SSL on, only TLS 1.2 is allowed.
                handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                
                // Load client certificate if provided
                if (!string.IsNullOrEmpty(_config.ClientCertificatePath))
                {
                    // The certificate is loaded from disk at construction; a wrong path or
                    // password throws from the constructor.
                    handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        _config.ClientCertificatePath, 
                        _config.ClientCertificatePassword));
                }
            }

            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(_config.RequestTimeout)
            };

            // Set base address if provided
            if (!string.IsNullOrEmpty(_config.BaseAddress))
            {
                _httpClient.BaseAddress = new Uri(_config.BaseAddress);
            }

            // Add authentication header if configured. When an OutboundAuth block
            // is in play, the provider handles the Authorization header per
            // request (so 401 retry and JWT refresh work). Skip the static
            // header to avoid duplicate Authorization entries.
            var outboundKind = _config.OutboundAuth?.ClientAuth;
            // For these kinds, the token provider sets Authorization on each request.
            var providerOwnsAuth = outboundKind is Auth.ClientAuthKind.Basic
                                                   or Auth.ClientAuthKind.Oauth2ClientCredentials
                                                   or Auth.ClientAuthKind.Oauth2JwtBearer;
            // The static Basic header is set only when both username and password are present.
            if (!providerOwnsAuth && !string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
            {
                var authBytes = System.Text.Encoding.ASCII.GetBytes($"{_config.Username}:{_config.Password}");
                _httpClient.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
            }
        }

        /// <summary>
        /// Sends a REST API request and returns the response
        /// </summary>
        /// <param name="request">The REST API request to send</param>
        /// <returns>Response string from the REST API</returns>
        public async Task<string> SendRequestAsync(RestApiRequest request)
        {
            try
            {
                var httpRequest = new HttpRequestMessage(new HttpMethod(request.Method), request.Endpoint);

                // Add headers
                if (request.Headers != null)
                {
                    foreach (var header in request.Headers)
                    {
                        // Headers.Add rejects content headers such as Content-Type; those must go
                        // through ContentType instead.
                        httpRequest.Headers.Add(header.Key, header.Value);
                    }
                }

                // Add content for POST/PUT requests
                if (!string.IsNullOrEmpty(request.Content))
                {
                    // When ContentType is null the configured default is used; the request class
                    // already defaults it to application/json.
                    httpRequest.Content = new StringContent(request.Content, Encoding.UTF8, 
                        request.ContentType ?? _config.DefaultContentType);
                }

                // A factory is passed because a sent HttpRequestMessage cannot be sent again; each
                // attempt gets a fresh clone.
                using var response = await _tokenProvider.SendWithUnauthorizedRetryAsync(
                    _httpClient, () => CloneHttpRequest(httpRequest));
                // Non-success statuses after any retry throw, and are logged and rethrown below.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(RestApiClient), "SendRequest",
                    $"Failed to send REST API request: {ex.Message}");
                // The exception is rethrown after logging, so callers still see the failure.
                throw;
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
            _tokenProvider?.Dispose();
        }

        /// <summary>
        /// Clone an HttpRequestMessage so it can be sent twice (e.g. a 401 retry).
        /// Headers + body are copied; the original is left untouched.
        /// </summary>
        private static HttpRequestMessage CloneHttpRequest(HttpRequestMessage template)
        {
            var clone = new HttpRequestMessage(template.Method, template.RequestUri);
            foreach (var h in template.Headers)
                clone.Headers.TryAddWithoutValidation(h.Key, h.Value);
            if (template.Content != null)
            {
                // The body is buffered to bytes so each clone gets its own readable copy. This
                // blocks synchronously on the read.
                var bytes = template.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                clone.Content = new System.Net.Http.ByteArrayContent(bytes);
                // Content headers are copied separately because ByteArrayContent starts with no
                // Content-Type.
                foreach (var h in template.Content.Headers)
                    clone.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return clone;
        }
    }

    public class RestApiRequest
    {
        public string Method { get; set; } = "GET";
        public string Endpoint { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public string Content { get; set; }
        public string ContentType { get; set; } = "application/json";
    }

    /// <summary>
    /// Declarative HTTP endpoint configuration for a <see cref="RestApiService"/>.
    /// One route per entry in <see cref="RestApiConfig.Endpoints"/>.
    /// </summary>
    public class RestApiEndpoint
    {
        /// <summary>HTTP path on this service, e.g. "/api/print" or "/api/system/info".</summary>
        public string Path { get; set; }

        /// <summary>HTTP method filter. Empty/null = match any. e.g. "POST".</summary>
        public string Method { get; set; }

        /// <summary>
        /// Topic to publish the inbound HTTP body to. ${context.X} substitution applied
        /// using the eventContext from the current query string (e.g. ?feature=foo&user=bar).
        /// </summary>
        public string DestinationTopic { get; set; }

        /// <summary>
        /// Topic this endpoint listens on for the broker's response. When set and
        /// received before <see cref="ReplyTimeout"/>, this payload is the HTTP response body.
        /// </summary>
        public string ReplyTopic { get; set; }

        /// <summary>
        /// Explicit response action override. null = default based on ReplyTopic
        /// (Return when ReplyTopic is set, HttpResponse otherwise).
        /// </summary>
        public string ResponseAction { get; set; }

        /// <summary>
        /// If set, publish <c>{ hostId, endpoint, context }</c> to Calrorel.Events on this topic and skip the DestinationTopic publish.
        /// 
        /// HostId is the Guid associated with this Rest Api Service.
        /// 
        /// HostId help incoming Rest Api Service Events be distinguised from other host ids.
        /// </summary>
        public string EventName { get; set; }
        
        /// <summary>How long to wait for ReplyTopic before falling back to default 200.</summary>
        public int ReplyTimeout { get; set; } = 30;

        /// <summary>
        /// Route-specific auth mode. Accepts all <see cref="RestApiAuthMode"/>
        /// values plus "None" for this endpoint. Null/empty falls back to the
        /// service-level SecurityMode.
        /// </summary>
        public string AuthMode { get; set; }
    }
}
