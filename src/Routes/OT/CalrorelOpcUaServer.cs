using Opc.Ua;
using Opc.Ua.Server;
using ISession = Opc.Ua.Server.ISession;
using StatusCodes = Opc.Ua.StatusCodes;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// The OPC UA server instance of an OPC_UA_SERVER route: publishes the route's tags through
    /// OpcUaNodeManager and validates user identities (anonymous, username or client certificate).
    /// </summary>
    public class CalrorelOpcUaServer : StandardServer
    {
        private readonly OpcUaConfig _config;
        private readonly string _routeName;
        private readonly IEnumerable<OTTag> _tags;
        private readonly Action<OTTag, object>? _onExternalWrite;

        /// <summary>Get / set the address space implementation</summary>
        public OpcUaNodeManager NodeManager { get; private set; } = null!;

        /// <summary>Client sessions created and not yet closed, counted from the session
        /// manager's events (wired in OnServerStarted).</summary>
        private int _sessionCount;
        public int SessionCount => System.Threading.Volatile.Read(ref _sessionCount);

        /// <summary>The server internals — non-null once the server has started.</summary>
        private Opc.Ua.Server.IServerInternal? _serverInternal;

        /// <summary>The exact text written for a session lifecycle event, including the
        /// "(N active)" count, so an operator can see how many clients are connected.</summary>
        internal static string FormatSessionLog(bool created, string sessionId, int activeCount) =>
            $"OPC UA client {(created ? "session created" : "session closed")} (session {sessionId}; {activeCount} active).";

        public CalrorelOpcUaServer(OpcUaConfig config, string routeName, IEnumerable<OTTag> tags,
                                   Action<OTTag, object>? onExternalWrite)
        {
            _config = config;
            _routeName = routeName;
            _tags = tags;
            _onExternalWrite = onExternalWrite;
        }

        /// <summary>
        /// Every endpoint URL this server generates — GetEndpoints (discovery) and CreateSession
        /// (which echoes the endpoint the client is actually connected to back on it) — is rewritten
        /// to the configured ADVERTISED_HOST, the externally reachable name clients must resolve.
        /// No-op when ADVERTISED_HOST is unset.
        /// </summary>
        public override ResponseHeader GetEndpoints(RequestHeader requestHeader, string endpointUrl, StringCollection localeIds, StringCollection profileUris,
                                                    out EndpointDescriptionCollection endpoints)
        {
            var response = base.GetEndpoints(requestHeader, endpointUrl, localeIds, profileUris, out endpoints);
            endpoints = ApplyAdvertisedHost(endpoints, _config.AdvertisedHost);
            return response;
        }

        public override ResponseHeader CreateSession(RequestHeader requestHeader, ApplicationDescription clientDescription, string serverUri,
                                                     string endpointUrl, string sessionName, byte[] clientNonce, byte[] clientCertificate,
                                                     double requestedSessionTimeout, uint maxResponseMessageSize, out NodeId sessionId,
                                                     out NodeId authenticationToken, out double revisedSessionTimeout, out byte[] serverNonce,
                                                     out byte[] serverCertificate, out EndpointDescriptionCollection serverEndpoints,
                                                     out SignedSoftwareCertificateCollection serverSoftwareCertificates, out SignatureData serverSignature,
                                                     out uint maxRequestMessageSize)
        {
            var response = base.CreateSession(requestHeader, clientDescription, serverUri, endpointUrl, sessionName, clientNonce, clientCertificate,
                                              requestedSessionTimeout, maxResponseMessageSize, out sessionId, out authenticationToken, out revisedSessionTimeout,
                                              out serverNonce, out serverCertificate, out serverEndpoints, out serverSoftwareCertificates, out serverSignature,
                                              out maxRequestMessageSize);
            serverEndpoints = ApplyAdvertisedHost(serverEndpoints, _config.AdvertisedHost);
            return response;
        }

        /// <summary>
        /// Rewrites the host portion of every endpoint URL (and every discovery URL) in the supplied
        /// collection to <paramref name="advertisedHost"/>, preserving each endpoint's own port and
        /// path verbatim: what gets echoed back to a connecting client must name this server from
        /// THAT client's point of view.
        /// </summary>
        internal static EndpointDescriptionCollection? ApplyAdvertisedHost(EndpointDescriptionCollection? endpoints, string? advertisedHost)
        {
            if (endpoints == null || string.IsNullOrWhiteSpace(advertisedHost))
            {
                return endpoints;
            }

            var host = advertisedHost.Trim();
            foreach (var endpoint in endpoints)
            {
                endpoint.EndpointUrl = ReplaceHost(endpoint.EndpointUrl, host);
                if (endpoint.Server?.DiscoveryUrls != null)
                {
                    for (var i = 0; i < endpoint.Server.DiscoveryUrls.Count; i++)
                    {
                        endpoint.Server.DiscoveryUrls[i] = ReplaceHost(endpoint.Server.DiscoveryUrls[i], host);
                    }
                }
            }

            return endpoints;
        }

        /// <summary>
        /// Replaces only the host portion of a URL, preserving the scheme, port (the URL's own,
        /// 4840 when it has none) and path verbatim. Null/empty or un-parsable URLs are returned
        /// unchanged.
        /// </summary>
        internal static string ReplaceHost(string url, string host)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return url;
            }

            var separator = url.IndexOf("://", StringComparison.Ordinal);
            if (separator < 0)
            {
                return url;
            }

            var hostStart = separator + 3;
            var path = url.IndexOf('/', hostStart);
            var rest = path < 0 ? string.Empty : url.Substring(path);
            var port = uri.Port > 0 ? uri.Port : 4840;
            return $"{url.Substring(0, hostStart)}{host}:{port}{rest}";
        }

        protected override ResourceManager CreateResourceManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new ResourceManager(configuration);
        }

        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            var namespaceUri = string.IsNullOrEmpty(_config.NamespaceUri)
                ? $"urn:calrorel:opcua:{_routeName}" : _config.NamespaceUri;
            var rootFolder = string.IsNullOrEmpty(_config.RootFolder) ? _routeName : _config.RootFolder;

            NodeManager = new OpcUaNodeManager(server, configuration, namespaceUri, _routeName, rootFolder, _tags, _onExternalWrite);
            return new MasterNodeManager(server, configuration, null, new INodeManager[] { NodeManager });
        }

        /// <summary>
        /// Thumbprints (hex, uppercase) of the current client certificate of every session this
        /// server considers active — a read-only snapshot for the shared certificate view.
        /// Walks the base implementation's session manager rather than keeping a parallel
        /// registry, so it reflects what the stack itself considers connected. Empty until the
        /// server has started.
        /// </summary>
        public IReadOnlyList<string> GetConnectedClientCertificateThumbprints()
        {
            var thumbprints = new List<string>();
            var serverInternal = _serverInternal;
            if (serverInternal == null)
            {
                return thumbprints;
            }

            // Exceptions here are swallowed and logged rather than propagated: a failed read must
            // never abort the route's own status/reload cycle.
            try
            {
                foreach (var session in serverInternal.SessionManager.GetSessions())
                {
                    var thumbprint = session?.ClientCertificate?.Thumbprint;
                    if (!string.IsNullOrEmpty(thumbprint))
                    {
                        thumbprints.Add(thumbprint);
                    }
                }
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    $"CalrorelOpcUaServer ({_routeName})", nameof(GetConnectedClientCertificateThumbprints),
                    $"Could not enumerate connected client certificates: {ex.Message}");
            }

            return thumbprints;
        }

        protected override void OnServerStarted(IServerInternal server)
        {
            base.OnServerStarted(server);
            _serverInternal = server;

            server.SessionManager.ImpersonateUser += ValidateUserIdentity;

            // Log both sides of every session with the session Id and the running count of
            // active sessions.
            server.SessionManager.SessionCreated += (session, reason) =>
            {
                var count = System.Threading.Interlocked.Increment(ref _sessionCount);
                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    $"OpcUaServerEngine ({_routeName})", "SessionCreated",
                    FormatSessionLog(true, session?.Id?.ToString() ?? "unknown", count));
            };

            server.SessionManager.SessionClosing += (session, reason) =>
            {
                var count = System.Threading.Interlocked.Decrement(ref _sessionCount);
                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    $"OpcUaServerEngine ({_routeName})", "SessionClosing",
                    FormatSessionLog(false, session?.Id?.ToString() ?? "unknown", count));
            };
        }

        private void ValidateUserIdentity(ISession session, ImpersonateEventArgs args)
        {
            if (args.NewIdentity is UserNameIdentityToken userNameToken)
            {
                if (string.IsNullOrEmpty(_config.User) || userNameToken.UserName != _config.User || userNameToken.DecryptedPassword != _config.Password)
                {
                    args.IdentityValidationError = StatusCodes.BadUserAccessDenied;
                    throw ServiceResultException.Create(StatusCodes.BadUserAccessDenied, "Invalid username or password.");
                }

                args.Identity = new UserIdentity(userNameToken);
            }
            else if (args.NewIdentity is X509IdentityToken certificateToken)
            {
                if (!_config.AllowCertificateAuth)
                {
                    args.IdentityValidationError = StatusCodes.BadIdentityTokenRejected;
                    throw ServiceResultException.Create(StatusCodes.BadIdentityTokenRejected, "Certificate user authentication is not enabled on this server.");
                }

                // The user certificate must pass the server's certificate validator (trust lists below PKI_DIR).
                try
                {
                    CertificateValidator.Validate(certificateToken.Certificate);
                }
                catch (Exception ex)
                {
                    args.IdentityValidationError = StatusCodes.BadIdentityTokenRejected;
                    throw ServiceResultException.Create(StatusCodes.BadIdentityTokenRejected, ex, "The user certificate is not trusted on this server.");
                }

                args.Identity = new UserIdentity(certificateToken);
            }
            else
            {
                if (!_config.AllowAnonymous)
                {
                    args.IdentityValidationError = StatusCodes.BadIdentityTokenRejected;
                    throw ServiceResultException.Create(StatusCodes.BadIdentityTokenRejected, "Anonymous access is not allowed on this server.");
                }
            }
        }
    }
}
