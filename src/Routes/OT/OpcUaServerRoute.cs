/*
 * Runs an OPC UA server for the route's tags through one OpcUaServerEngine at a time.
 * StartServerAsync builds and starts the engine, and StopServerAsync stops it and clears the
 * reference. While the engine exists, tag changes and wildcard messages go into its node manager,
 * and client writes come back through PublishTagValue. Certificate queries go to the same engine.
 */
using TalroTix.Routes.Base.Certificates;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    public class OpcUaServerRoute : OTServerRouteBase, ICertificateManagedRoute
    {
        private readonly OpcUaConfig _config;
        private OpcUaServerEngine? _engine;

        public OpcUaServerRoute(OpcUaConfig config, string routeName) : base(routeName)
        {
            _config = config;
        }

        public IReadOnlyList<CertStoreInfo> GetCertificateStores()
            => OpcUaCertificateStores.Build(_config.PkiDir);

        /// <summary>
        /// With no engine this returns an empty array; otherwise it returns the server's own
        /// thumbprint plus the connected client thumbprints, with case-insensitive duplicates
        /// removed.
        /// </summary>
        public IReadOnlyList<string> GetActiveCertificateThumbprints() => _engine?.GetActiveCertificateThumbprints() ?? Array.Empty<string>();

        public async Task RequestReconnectAsync(CertificateChangeKind changeKind = CertificateChangeKind.TrustStore,
                                                CancellationToken cancellationToken = default)
        {
            // Only OwnCertificate changes need the server restarted to be picked up — a
            // trust/rejected-store change re-reads the directory on demand (the file-backed
            // PKI below), so no restart is needed. A passive server has no connection to drop.
            if (changeKind != CertificateChangeKind.OwnCertificate || _engine == null || !_isRunning)
            {
                return;
            }

            try
            {
                // This is a full stop-then-start, so every open client session is dropped and
                // clients must reconnect.
                await _engine.ReloadOwnCertificateAsync();
                Status.RecordConnected();
            }
            catch (Exception ex)
            {
                // The failure is recorded and logged but not rethrown, so the caller reporting the
                // certificate change carries on.
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(OpcUaServerRoute), nameof(RequestReconnectAsync),
                    $"Failed to reload server certificate for route '{Name}': {ex.Message}");
            }
        }

        protected override int ServerPort => _config.ServerPort;
        protected override string ListenerType => "OPCUA_SERVER";
        /// <summary>
        /// The listener is reported on all interfaces, while EndpointUrl gives the advertised or
        /// local host name that clients actually dial.
        /// </summary>
        protected override string ListenerEndpoint => $"opc.tcp://0.0.0.0:{_config.ServerPort}{_config.EndpointPath}";

        /// <summary>The client connection URL (the advertised host, or the local hostname when none is configured).</summary>
        public string EndpointUrl => _engine?.EndpointUrl ?? $"opc.tcp://<host>:{_config.ServerPort}{_config.EndpointPath}";

        public int SessionCount => _engine?.SessionCount ?? 0;

        protected override async Task StartServerAsync()
        {
            // Values written by OPC UA clients come back through this callback and are republished
            // as route tag values.
            _engine = new OpcUaServerEngine(_config, Name, GetAllTags(),
                onExternalWrite: (tag, value) => PublishTagValue(tag, value));
            await _engine.StartAsync();
        }

        protected override async Task StopServerAsync()
        {
            if (_engine != null)
            {
                await _engine.StopAsync();
                // Clearing the engine turns the tag and wildcard handlers below into no-ops until
                // the next start.
                _engine = null;
            }
        }

        protected override Task OnTagValueChangedAsync(OTTag tag, string payload, string topic)
        {
            _engine?.NodeManager?.UpdateTagValue(tag, payload);
            return Task.CompletedTask;
        }

        protected override Task OnWildcardTopicMessageAsync(string mappingName, string topic, string payload)
        {
            _engine?.NodeManager?.UpdateDynamicNode(topic, payload);
            return Task.CompletedTask;
        }
    }
}
