using Microsoft.AspNetCore.Http;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using TalroTix.Station;
using System.Net;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// The OPC UA side of an OPC_UA_SERVER route: the application instance (certificate, endpoint
    /// configuration, PKI), the server instance that references our NodeManager, and the
    /// lifetime management.
    ///
    /// Certificates: the PKI is file-based (own / issuer / trusted / rejected below PKI_DIR), so
    /// certificates dropped into those folders are picked up from disk.
    /// </summary>
    public class OpcUaServerEngine
    {
        private readonly OpcUaConfig _config;
        private readonly string _routeName;
        private readonly IEnumerable<OTTag> _tags;
        private readonly Action<OTTag, object>? _onExternalWrite;

        private ApplicationInstance? _application;

        /// <summary>The running server instance; null while stopped.</summary>
        private CalrorelOpcUaServer? _server;

        /// <summary>The dynamic node manager (address space) of the running server.</summary>
        public OpcUaNodeManager? NodeManager => _server?.NodeManager;

        /// <summary>Client sessions currently open on the running server; 0 while stopped.</summary>
        public int SessionCount => _server?.SessionCount ?? 0;

        /// <summary>Thumbprints (hex, uppercase) of the server's own application certificate and
        /// every client certificate currently presented by a connected session — a read-only
        /// snapshot of what this route reports for the shared certificate view. Empty while
        /// stopped.</summary>
        public IReadOnlyList<string> GetActiveCertificateThumbprints()
        {
            var thumbprints = new List<string>();
            var server = _server;
            if (server == null)
            {
                return thumbprints;
            }

            var own = _application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate;
            AddThumbprint(thumbprints, own?.Thumbprint);

            foreach (var clientThumbprint in server.GetConnectedClientCertificateThumbprints())
            {
                AddThumbprint(thumbprints, clientThumbprint);
            }

            return thumbprints;
        }

        private static void AddThumbprint(List<string> thumbprints, string? thumbprint)
        {
            if (!string.IsNullOrEmpty(thumbprint) &&
                !thumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
            {
                thumbprints.Add(thumbprint);
            }
        }

        /// <summary>The URL clients must use: opc.tcp://&lt;advertised-host&gt;:&lt;port&gt;&lt;path&gt;.</summary>
        public string EndpointUrl => BuildEndpointUrl(_config, Dns.GetHostName());

        /// <summary>
        /// The endpoint URL clients see — the advertised, externally reachable name rather than
        /// the raw machine name, because discovery hands clients whatever URL is returned here
        /// and they then have to reach THIS address.
        /// </summary>
        internal static string BuildEndpointUrl(OpcUaConfig config, string machineHostName)
        {
            var host = string.IsNullOrWhiteSpace(config.AdvertisedHost) ? machineHostName : config.AdvertisedHost.Trim();
            return $"opc.tcp://{host}:{config.ServerPort}{config.EndpointPath}";
        }

        /// <summary>
        /// The base address the transport stack binds to and the address used to match the
        /// endpoints it generates: the advertised host, or "localhost" when none is configured.
        /// </summary>
        internal static string BuildBaseAddress(OpcUaConfig config)
        {
            var host = string.IsNullOrWhiteSpace(config.AdvertisedHost) ? "localhost" : config.AdvertisedHost.Trim();
            return $"opc.tcp://{host}:{config.ServerPort}{config.EndpointPath}";
        }

        public OpcUaServerEngine(OpcUaConfig config, string routeName, IEnumerable<OTTag> tags,
                                 Action<OTTag, object>? onExternalWrite)
        {
            _config = config;
            _routeName = routeName;
            _tags = tags;
            _onExternalWrite = onExternalWrite;
        }

        private string GetLogName() => $"OpcUaServerEngine ({_routeName})";

        public async Task StartAsync()
        {
            var applicationName = string.IsNullOrEmpty(_config.ApplicationName)
                ? "CalrorelBroker_OpcUaServer" : _config.ApplicationName;
            var applicationUri = string.IsNullOrEmpty(_config.ApplicationUri)
                ? $"urn:{Dns.GetHostName()}:Calrorel:{_routeName}" : _config.ApplicationUri;
            var pkiDir = string.IsNullOrEmpty(_config.PkiDir)
                ? "%LocalApplicationData%/OPC Foundation/pki" : _config.PkiDir.TrimEnd('/');

            var appConfig = new ApplicationConfiguration
            {
                ApplicationName = applicationName,
                ApplicationUri = applicationUri,
                ApplicationType = ApplicationType.Server,
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificate = new CertificateIdentifier
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiDir}/own",
                        SubjectName = $"CN={applicationName}, O=Calrorel"
                    },
                    TrustedIssuerCertificates = new CertificateTrustList
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiDir}/issuer"
                    },
                    TrustedPeerCertificates = new CertificateTrustList
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiDir}/trusted"
                    },
                    RejectedCertificateStore = new CertificateTrustList
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiDir}/rejected"
                    },
                    AutoAcceptUntrustedCertificates = _config.AutoAcceptUntrustedCertificates
                },
                TransportQuotas = new TransportQuotas { OperationTimeout = _config.Timeout },
                TransportConfigurations = new TransportConfigurationCollection(),
                ServerConfiguration = new ServerConfiguration
                {
                    BaseAddresses = new StringCollection { BuildBaseAddress(_config) },
                    SecurityPolicies = BuildSecurityPolicies(),
                    UserTokenPolicies = BuildUserTokenPolicies(),
                    DiagnosticsEnabled = false,
                    MaxSessionCount = 100,
                    MinSessionTimeout = 10000,
                    MaxSessionTimeout = 3600000,
                    MaxRequestAge = 600000,
                    MinPublishingInterval = 100,
                    MaxPublishingInterval = 3600000,
                    PublishingResolution = 50,
                    MaxSubscriptionLifetime = 3600000,
                    MaxMessageQueueSize = 100,
                    MaxNotificationQueueSize = 100,
                    MaxNotificationsPerPublish = 1000,
                    MaxPublishRequestCount = 20,
                    MaxSubscriptionCount = 100,
                    MinSubscriptionLifetime = 10000
                },
                TraceConfiguration = new TraceConfiguration()
            };

            // Use the supplied application certificate if one is provisioned for this route
            // (SetCertificateMaterial) or its explicit PEM paths are configured and readable. Must run
            // before ValidateAsync — it assigns the certificate that validation and the identity
            // check inspect — and must be awaited: applying PEM files is asynchronous.
            var supplied = await OpcUaAdapter.ApplyApplicationInstanceCertificateAsync(appConfig, _config);
            if (supplied != null)
            {
                var suppliedProblem = supplied.Problem(DateTime.UtcNow);
                if (suppliedProblem != null)
                {
                    // Loud and explicit: a certificate that cannot be used must never be replaced
                    // by a generated one behind the configured identity.
                    throw new InvalidOperationException(
                        $"The application certificate supplied for OPC UA server route '{_routeName}' " +
                        $"(thumbprint {supplied.Thumbprint}) cannot be used: {suppliedProblem}.");
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(),
                    nameof(StartAsync),
                    $"Using the supplied application certificate (thumbprint {supplied.Thumbprint}) with " +
                    $"application URI '{appConfig.ApplicationUri}'.");

                // The certificate always wins over the configured URI (and the generated one):
                // server identity and the certificate must never disagree, and the client validates
                // this URI against the certificate's SAN. So a URI left at the generated default
                // means "let the certificate name this server"; a DIFFERENT explicit URI is the
                // misconfiguration — warn about it rather than failing, so a running deployment
                // does not turn into a boot failure.
                if (!string.IsNullOrEmpty(_config.ApplicationUri) &&
                    !string.Equals(_config.ApplicationUri, appConfig.ApplicationUri, StringComparison.Ordinal))
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), nameof(StartAsync),
                        $"APPLICATION_URI '{_config.ApplicationUri}' differs from the application URI in the supplied certificate " +
                        $"('{appConfig.ApplicationUri}'); the certificate's is used. Make them the same on every node.");
                }
            }

            await appConfig.ValidateAsync(ApplicationType.Server);

            _application = new ApplicationInstance { ApplicationConfiguration = appConfig };

            // A supplied certificate is already assigned above — no key generation and possible
            // minutes-long stall at startup. Only generate when none was supplied.
            bool haveCertificate;
            if (supplied != null)
            {
                haveCertificate = true;
            }
            else
            {
                var certTask = _application.CheckApplicationInstanceCertificatesAsync(false, 0).AsTask();
                var completed = await Task.WhenAny(certTask, Task.Delay(30000));
                haveCertificate = completed == certTask && await certTask;
            }

            if (!haveCertificate)
            {
                throw new InvalidOperationException(
                    "Application instance certificate could not be created or validated. Check PKI_DIR permissions; " +
                    "an OPC UA server cannot start without one.");
            }

            if (_config.AutoAcceptUntrustedCertificates)
            {
                appConfig.CertificateValidator.CertificateValidation +=
                    (sender, e) => { e.Accept = true; };
            }

            _server = new CalrorelOpcUaServer(_config, _routeName, _tags, _onExternalWrite);
            try
            {
                await _application.Start(_server);
            }
            catch (ServiceResultException sre)
            {
                // Unwrap the full exception (including InnerException) into the log so the real
                // cause is not hidden.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), nameof(StartAsync) + ".Detail",
                    $"ServiceResult={sre.Result?.ToLongString()} | FullException={sre}");
                throw new InvalidOperationException(
                    $"OPC UA server start failed: " + (sre.Result?.ToLongString() ?? sre.Message), sre);
            }

            var securityPolicyLabel = _config.UseSecurity
                ? $"{(_config.SecurityPolicy != OpcUaSecurityPolicy.None ? _config.SecurityPolicy : OpcUaSecurityPolicy.Basic256Sha256)}/{_config.MessageSecurity}"
                : "None/None";
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), nameof(StartAsync),
                $"OPC UA server started at {EndpointUrl} " +
                $"(policy: {securityPolicyLabel}, anonymous: {_config.AllowAnonymous})");
        }

        public Task StopAsync()
        {
            try
            {
                _server?.Stop();
            }
            finally
            {
                _server = null;
                _application = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Restarts the OPC UA server instance so the route's own application certificate is
        /// re-read from its configured source. Called by OpcUaServerRoute.RequestReconnectAsync
        /// when the route's own certificate changed.
        /// </summary>
        public async Task ReloadOwnCertificateAsync()
        {
            await StopAsync();
            await StartAsync();
        }

        private ServerSecurityPolicyCollection BuildSecurityPolicies()
        {
            var policies = new ServerSecurityPolicyCollection();

            if (!_config.UseSecurity)
            {
                policies.Add(new ServerSecurityPolicy
                {
                    SecurityMode = MessageSecurityMode.None,
                    SecurityPolicyUri = SecurityPolicies.None
                });
                return policies;
            }

            var policy = _config.SecurityPolicy != OpcUaSecurityPolicy.None
                ? _config.SecurityPolicy
                : OpcUaSecurityPolicy.Basic256Sha256;

            var policyUri = policy switch
            {
                OpcUaSecurityPolicy.Basic128Rsa15 => SecurityPolicies.Basic128Rsa15,
                OpcUaSecurityPolicy.Basic256 => SecurityPolicies.Basic256,
                OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep => SecurityPolicies.Aes128_Sha256_RsaOaep,
                OpcUaSecurityPolicy.Aes256_Sha256_RsaPss => SecurityPolicies.Aes256_Sha256_RsaPss,
                _ => SecurityPolicies.Basic256Sha256
            };

            var mode = _config.MessageSecurity == OpcUaMessageSecurity.Sign
                ? MessageSecurityMode.Sign
                : MessageSecurityMode.SignAndEncrypt;

            policies.Add(new ServerSecurityPolicy { SecurityMode = mode, SecurityPolicyUri = policyUri });
            return policies;
        }

        private UserTokenPolicyCollection BuildUserTokenPolicies()
        {
            var policies = new UserTokenPolicyCollection();

            if (_config.AllowAnonymous)
            {
                policies.Add(new UserTokenPolicy(UserTokenType.Anonymous));
            }

            if (!string.IsNullOrEmpty(_config.User))
            {
                policies.Add(new UserTokenPolicy(UserTokenType.UserName));
            }

            if (_config.AllowCertificateAuth)
            {
                policies.Add(new UserTokenPolicy(UserTokenType.Certificate));
            }

            if (policies.Count == 0)
            {
                // A server with no accepted identity rejects every session; refuse to start.
                throw new InvalidOperationException(
                    $"OPC UA server route '{_routeName}' accepts no user identity: enable anonymous access, " +
                    "configure a user name or enable certificate authentication.");
            }

            return policies;
        }
    }
}
