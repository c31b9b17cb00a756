using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using TalroTix.Station;
using TalroTix.Routes.Structural;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using ISession = Opc.Ua.Client.ISession;
using StatusCodes = Opc.Ua.StatusCodes;

namespace TalroTix.Routes.OT
{
    public class OpcUaAdapter : IOTAdapter
    {
        private ISession? _session;
        private ApplicationInstance? _application;
        private readonly OpcUaConfig _config;
        private readonly object _connectionLock = new();
        private long _sessionGeneration;

        internal const int MaxNodesPerDiscoveryRead = 300;
        internal const int MaxSuperTypeLookups = 32;

        // Connection state tracking
        private DateTime _lastConnectionErrorLog = DateTime.MinValue;
        private readonly TimeSpan _connectionErrorLogInterval = TimeSpan.FromSeconds(30); // Log connection errors max once every 30 seconds
        private DateTime _lastSuccessfulRead = DateTime.UtcNow;
        private int _consecutiveReadErrors = 0;

        // Set when the session's keep-alive detects the server is no longer responding,
        // so IsConnected goes false and the bridge reconnects without first waiting for
        // several failed reads to accumulate.
        private volatile bool _keepAliveFailed = false;
        private KeepAliveEventHandler? _keepAliveHandler;

        // Cache for browse path -> NodeId mappings
        private readonly ConcurrentDictionary<string, NodeId> _browsePathCache = new();
        private bool _useBrowsePath;
        private readonly string _routeName;

        // Throttle marker so we warn once per bad tag instead of every read cycle.
        private readonly ConcurrentDictionary<string, DateTime> _lastBadNodeLog = new();
        private readonly TimeSpan _badNodeLogInterval = TimeSpan.FromMinutes(5);

        // Single-line summary throttle for bulk-read health. One per minute per
        // route. Surfaces tags-bad ratio at an operator-friendly cadence; the
        // per-tag BAD warnings are throttled separately.
        private DateTime _lastBulkSummaryLog = DateTime.MinValue;
        private readonly TimeSpan _bulkSummaryLogInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Returns true (and arms a new quiet window) if a "bad node" warning should be
        /// emitted right now. Returns false if we already warned for this node recently —
        /// callers should suppress in that case so each bad node logs at most once per
        /// <see cref="_badNodeLogInterval"/>.
        /// </summary>
        internal bool TryAcquireBadNodeLogSlot(string key, DateTime now)
        {
            // Null and empty keys share the single "unknown" slot.
            if (string.IsNullOrEmpty(key)) key = "unknown";
            var last = _lastBadNodeLog.TryGetValue(key, out var t) ? t : DateTime.MinValue;
            // The comparison is inclusive, so a warning exactly one interval after the last one is
            // still suppressed. A key never seen before starts at DateTime.MinValue and always
            // gets a slot.
            if (now - last <= _badNodeLogInterval) return false;
            _lastBadNodeLog[key] = now;
            return true;
        }

        public string ProtocolName => "OPC UA";

        public bool IsConnected
        {
            get
            {
                lock (_connectionLock)
                {
                    // Everything is read under the connection lock, so a detach running at the
                    // same time cannot leave a disposed session looking live.
                    if (_session == null)
                        return false;

                    // A failed keep-alive or repeated read failures mean the link is gone,
                    // even while the SDK still reports the session as connected.
                    if (_keepAliveFailed)
                        return false;

                    // Three failed reads in a row mark the adapter disconnected, even if the SDK
                    // still reports the session as connected. A successful read resets the count
                    // to 0.
                    if (_consecutiveReadErrors >= 3)
                        return false;

                    try
                    {
                        // Check if session exists and is connected
                        return _session.Connected && !_session.Disposed;
                    }
                    catch
                    {
                        // The SDK members can throw on a session that is being torn down, and that
                        // counts as not connected.
                        return false;
                    }
                }
            }
        }

        public OpcUaAdapter(OpcUaConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
            _useBrowsePath = config.UseBrowsePath;
        }

        private string GetLogName()
        {
            return string.IsNullOrEmpty(_routeName) ? "OpcUaAdapter" : $"OpcUaAdapter ({_routeName})";
        }

        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Tear down the previous connection before starting a new one, so its
                // channel, keep-alive timer and event hooks are released.
                long generation = await ReplaceSessionForConnectAsync().ConfigureAwait(false);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Attempting to connect to OPC UA server at {_config.EndpointUrl}");

                // Resolved even in discovery mode (it writes certificates). The folder is where
                // the broker's application certificate gets generated, so it is logged when the
                // resolution asks for it.
                var pkiResolution = OpcUaPkiPath.Resolve(_config.PkiDir);
                // Used below as the root for the own, issuer, trusted and rejected stores.
                var pkiBase = pkiResolution.StorePath;
                if (pkiResolution.ShouldLog)
                {
                    await Logger.LogEventAsync(
                        pkiResolution.UsedDataDirFallback ? Logger.Level.Warning : Logger.Level.Information,
                        Logger.Outcome.Success,
                        GetLogName(),
                        "ConnectAsync.Pki",
                        OpcUaPkiPath.DescribeForLog(pkiResolution));
                    if (pkiResolution.LegacyDataDirPkiNeedsMigration)
                    {
                        await Logger.LogEventAsync(
                            Logger.Level.Warning,
                            Logger.Outcome.Success,
                            GetLogName(),
                            "ConnectAsync.Pki.LegacyPki",
                            OpcUaPkiPath.DescribeLegacyMigrationWarning(pkiResolution));
                    }
                }

                // Create application configuration
                var appConfig = new ApplicationConfiguration
                {
                    ApplicationName = "CalrorelBroker_OpcUaClient",
                    ApplicationUri = $"urn:{Dns.GetHostName()}:CalrorelBroker_OpcUaClient",
                    ApplicationType = ApplicationType.Client,
                    
                    SecurityConfiguration = new SecurityConfiguration
                    {
                        ApplicationCertificate = new CertificateIdentifier
                        {
                            StoreType = "Directory",
                            StorePath = $"{pkiBase}/own",
                            SubjectName = "CN=CalrorelBroker_OpcUaClient, O=Calrorel"
                        },
                        TrustedIssuerCertificates = new CertificateTrustList
                        {
                            StorePath = $"{pkiBase}/issuer",
                            StoreType = "Directory"
                        },
                        TrustedPeerCertificates = new CertificateTrustList
                        {
                            StorePath = $"{pkiBase}/trusted",
                            StoreType = "Directory"
                        },
                        // Discovery keeps no rejected store; a refused server certificate is
                        // handed back to the caller instead.
                        RejectedCertificateStore = IsDiscovery ? null : new CertificateTrustList
                        {
                            StorePath = $"{pkiBase}/rejected",
                            StoreType = "Directory"
                        },
                        AutoAcceptUntrustedCertificates = _config.AutoAcceptUntrustedCertificates,
                        SuppressNonceValidationErrors = _config.SuppressNonceValidationErrors
                    },
                    
                    TransportConfigurations = new TransportConfigurationCollection(),
                    TransportQuotas = new TransportQuotas
                    {
                        OperationTimeout = _config.Timeout
                    },
                    ClientConfiguration = new ClientConfiguration
                    {
                        DefaultSessionTimeout = _config.SessionTimeout
                    }
                };

                try
                {
                    // A configured certificate that fails to load aborts the connect. The outer
                    // catch reports it and returns false.
                    await ApplyApplicationInstanceCertificateAsync(appConfig, _config);
                }
                catch (Exception certEx)
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        GetLogName(),
                        "ConnectAsync",
                        $"Failed to load configured client certificate '{_config.ClientCertPath}': {certEx.Message}");
                    throw;
                }

                // Validate configuration
                await appConfig.ValidateAsync(ApplicationType.Client);
                cancellationToken.ThrowIfCancellationRequested();
                
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", "Application configuration validated");
                
                // Create application instance
                _application = new ApplicationInstance
                {
                    ApplicationConfiguration = appConfig
                };

                // Check for application certificate (needed for encrypted security)
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", "Checking/creating application certificate...");
                bool haveAppCertificate = false;
                try
                {
                    var checkTask = _application.CheckApplicationInstanceCertificatesAsync(
                        false,
                        (ushort)0);
                    
                    // If the wait is cancelled, the check keeps running in the background.
                    haveAppCertificate = await AwaitWithCancellationAsync(checkTask.AsTask(), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception certEx)
                {
                    // Continue and let the actual connection attempt determine if we can proceed
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Certificate check failed: {certEx.Message}. Continuing without application certificate.");
                }
                
                if (haveAppCertificate)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", "Application certificate ready");
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", "Application certificate could not be created. Connection may fail.");
                    // Don't throw - let the connection attempt fail with a more specific error if certificate is actually required
                }

                // Configure certificate validation
                if (_config.AutoAcceptUntrustedCertificates)
                {
                    // Accept certificates that fail only because no trust list knows them;
                    // invalid, expired or revoked certificates are still refused.
                    appConfig.CertificateValidator.CertificateValidation += (s, e) =>
                    {
                        // Registered on every connect, each time on a newly built configuration,
                        // so handlers do not pile up on one validator.
                        if (OnlyTrustErrors(e.Error))
                            e.Accept = true;
                    };
                }
                else if (IsDiscovery)
                {
                    // Discovery opens a channel the same way a real connection does, so the SDK
                    // runs the same certificate check. This handler decides on certificates that
                    // fail only for trust-list reasons and keeps the refused one for the caller.
                    appConfig.CertificateValidator.CertificateValidation +=
                        OnDiscoveryCertificateValidation;
                }

                // Discover and select endpoint
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Starting endpoint discovery at {_config.EndpointUrl}...");
                var endpointDescription = await AwaitWithCancellationAsync(
                    DiscoverAndSelectEndpointAsync(_config.EndpointUrl), cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Endpoint selected: SecurityMode={endpointDescription.SecurityMode}, SecurityPolicy={endpointDescription.SecurityPolicyUri}");

                // Runs after discovery, so a fallback None/None endpoint also reaches this check
                // and is refused when security was requested.
                ApplyRequestedSecurityToEndpoint(endpointDescription);

                // Create session
                var endpointConfiguration = EndpointConfiguration.Create(appConfig);
                // The endpoint keeps its own copy of the timeout, so it is set again here as well
                // as in TransportQuotas.
                endpointConfiguration.OperationTimeout = _config.Timeout;
                
                // Create user identity
                var userIdentity = GetUserIdentity();

                // Create session using DefaultSessionFactory
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Creating OPC UA session (operationTimeout={_config.Timeout}ms, sessionTimeout={_config.SessionTimeout}ms, keepAlive={_config.KeepAliveInterval}ms)...");
                
                var factory = DefaultSessionFactory.Instance;
                var createTask = factory.CreateAsync(
                    appConfig,
                    new ConfiguredEndpoint(null, endpointDescription, endpointConfiguration),
                    false, // updateBeforeConnect
                    false, // checkDomain
                    "CalrorelBroker_Session", // sessionName
                    (uint)_config.SessionTimeout, // sessionTimeout
                    userIdentity, // userIdentity
                    null // preferredLocales
                );

                ISession session;
                try
                {
                    session = await AwaitWithCancellationAsync(createTask, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancelled while the session was still being created: close it once it
                    // does finish, bounded, so it neither leaks nor faults unobserved.
                    DisposeWhenCompleted(createTask, CloseTimeoutMs);
                    throw;
                }

                // Install only if nothing disconnected or replaced us while we were connecting.
                if (!TryInstallSession(session, generation, cancellationToken))
                {
                    // Teardown of a superseded session is not awaited. Its faults are logged
                    // through ObserveTeardown.
                    ObserveTeardown(TeardownSessionAsync(session, nameof(ConnectAsync)), nameof(ConnectAsync));
                    return false;
                }

                if (session.Connected)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Successfully connected to OPC UA server at {_config.EndpointUrl}");
                    // Resetting to MinValue lets the next connection error log at once instead of
                    // waiting out the 30-second window.
                    _lastConnectionErrorLog = DateTime.MinValue; // Reset to allow logging after successful connection
                    _consecutiveReadErrors = 0;
                    _keepAliveFailed = false;
                    _lastSuccessfulRead = DateTime.UtcNow;
                    // Browse-path NodeIds can differ on a new session, for example when the server
                    // renumbers its namespaces, so cached mappings are dropped.
                    _browsePathCache.Clear(); // Clear cache on new connection
                    return true;
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Failed to establish session with OPC UA server at {_config.EndpointUrl}");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // Caller-initiated cancellation -- exit cleanly.
                return false;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Exception during connection to {_config.EndpointUrl}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Thumbprint of a server certificate the discovery session may accept even though a
        /// trust list doesn't know it. Only a certificate whose failures are trust-list ones
        /// and whose thumbprint matches is accepted.
        /// </summary>
        internal string? AcceptServerCertificateThumbprint { get; set; }

        /// <summary>
        /// True when this adapter exists only to read the server's endpoints and address space.
        /// </summary>
        internal bool IsDiscovery { get; init; }

        /// <summary>
        /// The server certificate a trust list refused during discovery, kept so it can be
        /// offered to the user.
        /// </summary>
        internal X509Certificate2? RejectedServerCertificate { get; private set; }

        /// <summary>
        /// Human-readable reason the SDK refused the server's certificate for reasons other than
        /// trust. Only the first reason is kept.
        /// </summary>
        internal string? ServerCertificateProblem { get; private set; }

        /// <summary>
        /// The policy a discovery read asked for and the server did not offer, such as
        /// <c>Basic256Sha256/SignAndEncrypt</c>.
        /// </summary>
        internal string? RequestedSecurityNotOffered { get; private set; }

        /// <summary>
        /// Decides on a server certificate the SDK refused during discovery:
        /// * failures other than trust-list ones (invalid, revoked, expired...): refused, and the
        ///   reason is recorded;
        /// * trust-list-only failures on the certificate whose thumbprint was supplied: accepted;
        /// * any other trust-list-only failure: refused, and the certificate is kept so it can be
        ///   offered as an explicit opt-in.
        /// </summary>
        private void OnDiscoveryCertificateValidation(CertificateValidator sender, CertificateValidationEventArgs e)
        {
            if (e.Certificate == null)
                return;

            // Any failure other than a trust-list one refuses the certificate, even when its
            // thumbprint matches the one supplied.
            if (!OnlyTrustErrors(e.Error))
            {
                // Only the first non-trust failure is recorded. Later validation callbacks in the
                // same discovery do not overwrite it.
                ServerCertificateProblem ??= DescribeCertificateErrors(e.Error);
                return;
            }

            if (AcceptServerCertificateThumbprint is { } thumbprint
                && string.Equals(NormalizeThumbprint(thumbprint), e.Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                e.Accept = true;
                return;
            }

            // Keep a copy of the refused certificate so it can be shown and trusted explicitly.
            RejectedServerCertificate ??= X509CertificateLoader.LoadCertificate(e.Certificate.RawData);
        }

        internal static string NormalizeThumbprint(string thumbprint) =>
            new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// True when every failure in the chain is a trust problem (untrusted certificate or
        /// incomplete chain) rather than a problem with the certificate itself.
        /// </summary>
        internal static bool OnlyTrustErrors(ServiceResult? error)
        {
            // A null error counts as not trust-only. The caller then does not accept the
            // certificate.
            if (error == null)
                return false;

            // Every link in the chain must be Untrusted or ChainIncomplete. A single other code
            // anywhere makes it false.
            for (var e = error; e != null; e = e.InnerResult)
            {
                var code = e.StatusCode;
                if (code != StatusCodes.BadCertificateUntrusted
                    && code != StatusCodes.BadCertificateChainIncomplete)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns a nested failure chain into something a person can act on. Walks the whole
        /// inner-result chain rather than reading the top one, which is usually a generic code.
        /// </summary>
        private static string DescribeCertificateErrors(ServiceResult? error)
        {
            var names = new List<string>();
            for (var e = error; e != null; e = e.InnerResult)
            {
                var name = StatusCodes.GetBrowseName(e.StatusCode.CodeBits);
                // Empty and repeated names are left out, so "A, A, B" reads as "A, B".
                if (!string.IsNullOrEmpty(name) && !names.Contains(name))
                    names.Add(name);
            }

            return names.Count == 0 ? "the certificate was refused" : string.Join(", ", names);
        }

        /// <summary>
        /// What this connection actually negotiated, as distinct from what it asked for.
        /// SecurityPolicyUri comes back from discovery as a URI; the badge wants its fragment.
        /// </summary>
        internal (string Policy, string Mode)? ActiveSecurity()
        {
            // Returns null when no session is installed.
            var ep = SnapshotSession()?.Endpoint;
            if (ep == null)
                return null;

            // A missing policy URI is treated as None. For example,
            // ".../SecurityPolicy#Basic256Sha256" becomes "Basic256Sha256", and null becomes
            // "None".
            var uri = ep.SecurityPolicyUri ?? "http://opcfoundation.org/UA/SecurityPolicy#None";
            var cut = uri.LastIndexOf('#');
            return (cut >= 0 ? uri[(cut + 1)..] : uri, ep.SecurityMode.ToString());
        }

        /// <summary>
        /// The address space, one level at a time, paged over references.
        ///
        /// Walking with continuation points caps each response at what the server chooses, and
        /// lets <paramref name="offset"/>/<paramref name="limit"/> move through a level however
        /// many siblings it has.
        ///
        /// DataType, ValueRank and (optionally) the value are read for the returned page and for
        /// Variables only -- an Object has no value.
        /// </summary>
        internal async Task<(List<BrowsedNode> Nodes, bool HasMore)> BrowseChildrenAsync(
            NodeId parent,
            int offset,
            int limit,
            bool readValues,
            CancellationToken cancellationToken)
        {
            // Offset may be 0 and limit must be at least 1. Anything else throws before the server
            // is contacted.
            ArgumentOutOfRangeException.ThrowIfNegative(offset);
            ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

            // References needed to fill the page; one more is requested so a level holding exactly
            // this many children is not reported as truncated.
            var maxReferences = offset + limit;

            // The session is captured once, so a reconnect during the browse cannot swap it
            // between the calls below.
            var session = SnapshotSession()
                ?? throw new InvalidOperationException("OPC UA session is not connected.");

            var collected = new ReferenceDescriptionCollection();

            var browse = new BrowseDescriptionCollection
            {
                new BrowseDescription
                {
                    NodeId = parent,
                    BrowseDirection = BrowseDirection.Forward,
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IncludeSubtypes = true,
                    // Both node classes: Objects are what you browse through, Variables are what
                    // you bind to.
                    NodeClassMask = (uint)(NodeClass.Object | NodeClass.Variable),
                    ResultMask = (uint)BrowseResultMask.All
                }
            };

            var response = await session.BrowseAsync(
                null,
                null,
                // Hint only; the server's own MaxReferencesPerNode wins if it's smaller.
                (uint)(maxReferences + 1),
                browse,
                cancellationToken).ConfigureAwait(false);

            bool hasMore = false;
            var results = response.Results;
            if (results != null && results.Count > 0)
            {
                // A bad status on the parent, such as an unknown NodeId, is raised to the caller
                // instead of returning an empty page.
                if (StatusCode.IsBad(results[0].StatusCode))
                    throw new ServiceResultException(results[0].StatusCode);

                var result = results[0];
                collected.AddRange(result.References);

                // Stops paging once more than offset + limit references are held. The extra one is
                // enough to tell that the level goes on past this page. With offset 40 and limit
                // 20, paging stops after 61 references.
                while (result.ContinuationPoint is { Length: > 0 } && collected.Count <= maxReferences)
                {
                    var next = await session.BrowseNextAsync(
                        null,
                        releaseContinuationPoints: false,
                        new ByteStringCollection { result.ContinuationPoint },
                        cancellationToken).ConfigureAwait(false);

                    // An empty BrowseNext response ends paging early. The continuation point is
                    // then not released.
                    if (next.Results == null || next.Results.Count == 0)
                        break;

                    result = next.Results[0];
                    collected.AddRange(result.References);
                }

                // A continuation point left over means the server still holds unread references,
                // so the level is truncated.
                if (result.ContinuationPoint is { Length: > 0 })
                {
                    hasMore = true;

                    // Releasing here is best-effort: the server reclaims abandoned continuation
                    // points on its own, and a failure to release must not fail a browse that has
                    // already succeeded.
                    try
                    {
                        await session.BrowseNextAsync(
                            null,
                            releaseContinuationPoints: true,
                            new ByteStringCollection { result.ContinuationPoint },
                            cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Overpaging can still overshoot when several responses have to be joined.
            var more = hasMore || collected.Count > maxReferences;

            var nodes = new List<BrowsedNode>();
            var variables = new List<(int Index, NodeId NodeId)>();

            // Skip and Take run on the collected list, so the offset counts references in server
            // order, including any that the next line drops.
            foreach (var r in collected.Skip(offset).Take(limit))
            {
                var id = ExpandedNodeId.ToNodeId(r.NodeId, session.NamespaceUris);
                // References whose namespace cannot be mapped into this session are dropped. The
                // page can then hold fewer than limit nodes.
                if (id == null)
                    continue;

                if (r.NodeClass == NodeClass.Variable)
                    variables.Add((nodes.Count, id));

                // Children are not probed here; that would cost another Browse per node.
                nodes.Add(new BrowsedNode(
                    id.ToString(),
                    r.BrowseName?.Name ?? "",
                    r.DisplayName?.Text ?? r.BrowseName?.Name ?? "",
                    r.NodeClass,
                    null,
                    null,
                    null,
                    null));
            }

            if (variables.Count == 0)
                return (nodes, more);

            var reads = new ReadValueIdCollection();
            foreach (var (_, id) in variables)
            {
                reads.Add(new ReadValueId { NodeId = id, AttributeId = Attributes.DataType });
                reads.Add(new ReadValueId { NodeId = id, AttributeId = Attributes.ValueRank });
                if (readValues)
                    reads.Add(new ReadValueId { NodeId = id, AttributeId = Attributes.Value });
            }

            // Each variable added either 2 or 3 reads in a fixed order: DataType, ValueRank, then
            // Value. Node i's results therefore start at i * stride.
            var stride = readValues ? 3 : 2;

            // A page can hold more reads than one Read request accepts, so the reads are split
            // into chunks no larger than the server's advertised MaxNodesPerRead.
            var values = await ReadInBatchesAsync(session, reads, stride, cancellationToken)
                .ConfigureAwait(false);

            var superTypes = new Dictionary<NodeId, BuiltInType>();

            // Values can be shorter than reads when a chunk came back short. Nodes past the end
            // keep a null DataType and a ValueRank of -1.
            for (int i = 0; i < variables.Count && values is not null && i * stride < values.Count; i++)
            {
                var index = variables[i].Index;
                var dataTypeResult = values[i * stride];

                string? dataType = null;
                var builtIn = BuiltInType.Null;

                if (StatusCode.IsGood(dataTypeResult.StatusCode) && dataTypeResult.Value is NodeId id)
                {
                    var known = TypeInfo.GetBuiltInType(id);
                    // Types that are not built in are shown by their NodeId string, so the caller
                    // still sees which type it is.
                    dataType = known != BuiltInType.Null ? known.ToString() : id.ToString();
                    builtIn = known != BuiltInType.Null
                        ? known
                        // Only types GetBuiltInType cannot answer locally cost a walk up the
                        // type hierarchy on the server.
                        : await BuiltInSuperTypeAsync(session, id, superTypes, cancellationToken)
                            .ConfigureAwait(false);
                }

                int valueRank = -1;
                // A missing or bad ValueRank result leaves -1, the default the BrowsedNode record
                // also uses.
                if (i * stride + 1 < values.Count)
                {
                    var vr = values[i * stride + 1];
                    if (vr is not null && StatusCode.IsGood(vr.StatusCode)
                        && vr.Value is int rank)
                    {
                        valueRank = rank;
                    }
                }

                object? value = null;
                string? status = null;
                if (readValues && i * stride + 2 < values.Count)
                {
                    var valueResult = values[i * stride + 2];
                    value = valueResult.Value;
                    // A bad value status is reported by its status name. The value itself is still
                    // passed through as the server returned it.
                    status = StatusCode.IsGood(valueResult.StatusCode)
                        ? "Good"
                        : StatusCodes.GetBrowseName(valueResult.StatusCode.CodeBits);

                    // Unknown or abstract data types (BaseDataType, Number, Integer, UInteger)
                    // take their concrete type from the value that was actually read.
                    if ((builtIn is
                        BuiltInType.Null
                        or BuiltInType.Variant
                        or BuiltInType.Number
                        or BuiltInType.Integer
                        or BuiltInType.UInteger)
                        && value is not null)
                    {
                        builtIn = TypeInfo.Construct(value).BuiltInType;
                    }
                }

                // Records are immutable, so the slot is replaced with a copy that carries the read
                // attributes.
                nodes[index] = nodes[index] with
                {
                    DataType = dataType,
                    Value = value,
                    Status = status,
                    BuiltIn = builtIn,
                    ValueRank = valueRank,
                };
            }

            return (nodes, more);
        }

        /// <summary>
        /// How many nodes one Read may carry: the server's own advertised per-operation limit, capped
        /// to ours, rounded down to a whole number of nodes. A multiple of the stride so every node's
        /// DataType/ValueRank/Value triple stays in one chunk, which is what the per-node indexing in
        /// <see cref="BrowseChildrenAsync"/> assumes.
        /// </summary>
        internal static int ReadBatchSize(uint serverMaxNodesPerRead, int stride)
        {
            // A server limit of 0 means the server advertised none, so our own limit of
            // MaxNodesPerDiscoveryRead applies alone.
            int cap = serverMaxNodesPerRead == 0
                ? MaxNodesPerDiscoveryRead
                : (int)Math.Min(serverMaxNodesPerRead, (uint)MaxNodesPerDiscoveryRead);
            // Rounds the cap down to a whole number of nodes. With a server limit of 1000 and a
            // stride of 3, the cap is 300 and the batch is 300. With a limit of 100 the batch is
            // 99, or 33 nodes. With a limit of 2 the cap rounds to 0, and the floor of one stride
            // lifts it to 3 so a node's reads are never split.
            return Math.Max(stride, cap / stride * stride);
        }

        static async Task<DataValueCollection?> ReadInBatchesAsync(
            ISession session, ReadValueIdCollection reads, int stride,
            CancellationToken cancellationToken)
        {
            int batch = ReadBatchSize(session.OperationLimits?.MaxNodesPerRead ?? 0, stride);
            var values = new DataValueCollection(reads.Count);

            for (int start = 0; start < reads.Count; start += batch)
            {
                var chunk = new ReadValueIdCollection(reads.Skip(start).Take(batch));
                var response = await session.ReadAsync(
                    null, 0, TimestampsToReturn.Neither, chunk, cancellationToken).ConfigureAwait(false);

                // A chunk that comes back short ends the reads; the nodes past what was returned
                // are left without a DataType or value.
                if (response.Results is null || response.Results.Count != chunk.Count)
                    break;

                values.AddRange(response.Results);
            }

            return values;
        }

        /// <summary>
        /// The built-in type at the top of a node's non-standard DataType chain, found by
        /// browsing the inverse HasSubtype reference one hop at a time.
        ///
        /// Capped two ways. The depth cap bounds the chain; <see cref="MaxSuperTypeLookups"/> bounds
        /// the number of types looked up per browse. Every answer is remembered, including
        /// <c>Null</c>, so a sibling with the same type costs nothing the second time.
        /// </summary>
        static async Task<BuiltInType> BuiltInSuperTypeAsync(
            ISession session,
            NodeId dataTypeId,
            Dictionary<NodeId, BuiltInType> known,
            CancellationToken cancellationToken)
        {
            if (known.TryGetValue(dataTypeId, out var cached))
                return cached;

            // The cap counts cached answers, Null ones included. Once 32 distinct types have been
            // looked up, any new type resolves to Null without a server call.
            if (known.Count >= MaxSuperTypeLookups)
                return BuiltInType.Null;

            var result = BuiltInType.Null;
            var current = dataTypeId;

            // The walk goes up at most 8 HasSubtype hops, and stops at the first ancestor that is
            // a built-in type.
            for (int depth = 0; depth < 8 && result == BuiltInType.Null; depth++)
            {
                var browse = new BrowseDescriptionCollection
                {
                    new BrowseDescription
                    {
                        NodeId = current,
                        BrowseDirection = BrowseDirection.Inverse,
                        ReferenceTypeId = ReferenceTypeIds.HasSubtype,
                        IncludeSubtypes = false,
                        NodeClassMask = (uint)NodeClass.DataType,
                        ResultMask = 0
                    }
                };

                BrowseResponse response;
                try
                {
                    // Asking for one reference is enough, because a DataType has a single
                    // supertype.
                    response = await session.BrowseAsync(
                        null, null, 1, browse, cancellationToken).ConfigureAwait(false);
                }
                catch (ServiceResultException)
                {
                    // A failed lookup leaves the type unresolved.
                    break;
                }

                if (response.Results == null || response.Results.Count == 0)
                    break;

                var references = response.Results[0].References;
                if (references == null || references.Count == 0)
                    break;

                var parent = ExpandedNodeId.ToNodeId(references[0].NodeId, session.NamespaceUris);
                if (parent == null)
                    break;

                result = TypeInfo.GetBuiltInType(parent);
                current = parent;
            }

            // The answer is cached for the starting type only. Intermediate types on the chain are
            // not cached.
            known[dataTypeId] = result;
            return result;
        }

        /// <summary>
        /// Waits for a task but bails out if the caller's cancellation token fires first.
        /// The underlying SDK calls have their own internal timeouts, but if the user cancels
        /// we want to stop WAITING immediately rather than wait for that internal deadline.
        /// </summary>
        static async Task<T> AwaitWithCancellationAsync<T>(Task<T> task, CancellationToken cancellationToken)
        {
            // A token that can never be cancelled needs no race, so the task is awaited directly.
            if (!cancellationToken.CanBeCanceled)
                return await task.ConfigureAwait(false);

            // This delay never ends on its own. It completes only when the token is cancelled, so
            // WhenAny returns on either the real work or the cancellation.
            var cancelTask = Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
            var done = await Task.WhenAny(task, cancelTask).ConfigureAwait(false);
            if (ReferenceEquals(done, task) == false)
            {
                // Cancelled — surface OperationCanceledException so callers up the
                // chain treat this like any other cancellation and exit cleanly.
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Awaiting here rethrows the task's own exception rather than an AggregateException.
            return await task.ConfigureAwait(false);
        }

        public IReadOnlyList<string> GetActiveCertificateThumbprints()
        {
            var result = new List<string>();
            ISession? session;
            lock (_connectionLock)
            {
                session = _session;
            }

            // IsConnected takes the lock again. The session can be detached between the two
            // checks, so the snapshot may already be stale.
            if (session == null || !IsConnected)
                return result;

            // The client's application certificate, offered while opening the session.
            var appCert = _application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate;
            AddThumbprint(result, appCert?.Thumbprint);

            // The certificate of the remote server this session is connected to.
            try
            {
                var serverCertBytes = session.ConfiguredEndpoint?.Description?.ServerCertificate;
                if (serverCertBytes is { Length: > 0 })
                {
                    // The temporary certificate is disposed right after its thumbprint is read.
                    using var serverCert = X509CertificateLoader.LoadCertificate(serverCertBytes);
                    AddThumbprint(result, serverCert.Thumbprint);
                }
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "GetActiveCertificateThumbprints", $"Could not read the negotiated server certificate: {ex.Message}");
            }

            return result;
        }

        private static void AddThumbprint(List<string> thumbprints, string? thumbprint)
        {
            // Thumbprints are compared case-insensitively, so the same certificate is never listed
            // twice.
            if (!string.IsNullOrEmpty(thumbprint) && !thumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
                thumbprints.Add(thumbprint);
        }

        public Task DisconnectAsync()
            => TeardownSessionAsync(DetachSession(out _), nameof(DisconnectAsync));

        /// <summary>How long disposal may wait for the server to acknowledge the close: the
        /// operation timeout, clamped to between one and five seconds.</summary>
        internal int CloseTimeoutMs => Math.Clamp(_config.Timeout, 1000, 5000);

        /// <summary>
        /// Installs a connected session unless the work making it has been superseded.
        /// The generation check is what stops a slow <c>ConnectAsync</c> from overwriting
        /// the session of a newer connection when it completes last.
        /// </summary>
        internal bool TryInstallSession(ISession session, long generation, CancellationToken cancellationToken)
        {
            lock (_connectionLock)
            {
                // Both conditions are checked under the same lock that DetachSession takes. A
                // detach that lands after this check therefore sees the installed session and
                // removes it.
                if (generation != _sessionGeneration || cancellationToken.IsCancellationRequested)
                    return false;

                _session = session;

                // Liveness comes from the SDK's own keep-alive.
                session.KeepAliveInterval = _config.KeepAliveInterval;
                _keepAliveHandler = OnSessionKeepAlive;
                // The delegate is kept in a field so DetachSession can unhook the same instance
                // later.
                session.KeepAlive += _keepAliveHandler;
                return true;
            }
        }

        /// <summary>Generation currently considered valid. Exposed for tests.</summary>
        internal long CurrentSessionGeneration
        {
            get { lock (_connectionLock) return _sessionGeneration; }
        }

        /// <summary>
        /// Obtains the generation a new connection must hold, closing and disposing whatever was
        /// already connected.
        ///
        /// The generation is taken here, at the start of the reconnect, rather than when the
        /// session finishes being built: a connect that has been running since before the drop
        /// must still lose to the reconnect that followed it.
        /// </summary>
        internal async Task<long> ReplaceSessionForConnectAsync()
        {
            // The session is detached before the close is awaited, so reads from that point on
            // already see no session.
            var session = DetachSession(out var generation);
            await TeardownSessionAsync(session, nameof(ConnectAsync)).ConfigureAwait(false);
            return generation;
        }

        /// <summary>
        /// Lets a teardown run on its own while making sure a fault in it is logged rather than
        /// going unobserved.
        /// </summary>
        private void ObserveTeardown(Task teardown, string operation) =>
            teardown.ContinueWith(
                t => Logger.LogEventAsync(
                    Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), operation,
                    $"Error tearing down OPC UA session: {t.Exception?.GetBaseException().Message}"),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

        /// <summary>
        /// Takes the session out of the adapter under the lock and bumps the generation,
        /// so anything in flight against the old session can tell it has been superseded.
        /// The keep-alive handler is dropped as well, so a keep-alive arriving mid-teardown
        /// cannot act on the dying session.
        /// </summary>
        private ISession? DetachSession(out long generation)
        {
            lock (_connectionLock)
            {
                var session = _session;
                _session = null;
                // Every detach moves the generation forward. A connect holding an older number
                // then fails its TryInstallSession check and tears down its own session.
                generation = ++_sessionGeneration;

                if (session != null && _keepAliveHandler != null)
                {
                    try { session.KeepAlive -= _keepAliveHandler; } catch { /* ignore */ }
                }
                _keepAliveHandler = null;
                // The failure flag belonged to the old session, so it is cleared for the next one.
                _keepAliveFailed = false;
                return session;
            }
        }

        private async Task TeardownSessionAsync(ISession? session, string operation)
        {
            if (session == null)
                return;

            try
            {
                // Bounded, so a server that never acknowledges the close cannot block us.
                await CloseBoundedAsync(session, CloseTimeoutMs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), operation, $"Error closing OPC UA session: {ex.Message}");
            }
            finally
            {
                // Dispose runs even when the close timed out or threw.
                try { session.Dispose(); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Closes the session, but gives up on waiting after <paramref name="timeoutMs"/>.
        /// Without this a reconnect blocks for however long the dead server takes to answer.
        /// </summary>
        internal static async Task CloseBoundedAsync(ISession session, int timeoutMs)
        {
            // A session that is not connected is only disposed by the caller. No close request is
            // sent.
            if (!session.Connected)
                return;

            using var cts = new CancellationTokenSource(timeoutMs);
            // The token and the wait both use timeoutMs, so the SDK call is also asked to stop
            // when we stop waiting.
            var close = session.CloseAsync(timeoutMs, cts.Token);

            try
            {
                await close.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // The close keeps running after we stop waiting; observe its eventual fault
                // so it is not reported as unobserved.
                close.ContinueWith(
                    static t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);

                throw new TimeoutException($"OPC UA CloseSession did not complete within {timeoutMs} ms");
            }
        }

        /// <summary>
        /// CreateAsync stopped waiting because the caller was cancelled, but the work is not. Without
        /// this the eventual session connects and is dropped, keeping the server connection, its
        /// timer and its event hooks alive, and a failed create leaves its exception unobserved.
        /// </summary>
        internal static Task DisposeWhenCompleted(
            Task<ISession> createTask, int closeTimeoutMs = 5000) =>
            createTask.ContinueWith(
                async t =>
                {
                    // A faulted task's exception has now been observed, which is the point.
                    if (t.Status != TaskStatus.RanToCompletion || t.Result == null)
                    {
                        // Reading Exception marks a faulted task's error as observed. A cancelled
                        // task or a null result simply ends here.
                        _ = t.Exception;
                        return;
                    }

                    var orphan = t.Result;
                    // The close is bounded, so an orphan whose server stops answering cannot hold
                    // this continuation forever.
                    try { await CloseBoundedAsync(orphan, closeTimeoutMs).ConfigureAwait(false); }
                    catch { /* nothing more to do with the orphaned session */ }
                    try { orphan.Dispose(); } catch { }
                },
                CancellationToken.None,
                TaskContinuationOptions.RunContinuationsAsynchronously,
                TaskScheduler.Default).Unwrap();

        /// <summary>
        /// Reference taken under the lock, never the field itself, so a disconnect on the
        /// keep-alive thread cannot null it out underneath an in-flight read or write.
        /// </summary>
        private ISession? SnapshotSession()
        {
            lock (_connectionLock)
            {
                return _session;
            }
        }

        /// <summary>
        /// Converts a failure caused by the session being closed under us into something the
        /// reconnect path recognises as a connection error, rather than "object disposed".
        /// Returns null when the exception is unrelated and should be handled normally.
        /// </summary>
        private Exception? SessionTornDown(Exception ex, ISession session, CancellationTokenSource cts)
        {
            // An OperationCanceledException counts as a lost session only when our own timeout
            // token has not fired. A fired token is a timeout and is handled by the caller's
            // timeout catch. The session also counts as gone when the adapter now holds a
            // different session, because a reconnect replaced it.
            bool gone =
                ex is ObjectDisposedException ||
                (ex is OperationCanceledException && !cts.IsCancellationRequested) ||
                !ReferenceEquals(session, _session) ||
                session.Disposed;

            // Returning null tells the caller to keep handling the original exception.
            return gone ? new IOException($"OPC UA session was closed or replaced during the request: {ex.Message}", ex) : null;
        }

        /// <summary>
        /// Keep-alive is how the adapter learns that the server has gone away without waiting for
        /// reads to fail. A bad status marks the connection as lost so the bridge reconnects.
        /// </summary>
        private void OnSessionKeepAlive(ISession session, KeepAliveEventArgs e)
        {
            // A null argument is ignored.
            if (e == null)
                return;

            if (ServiceResult.IsBad(e.Status))
            {
                // The field is volatile, so reader threads see the flag without taking the lock.
                _keepAliveFailed = true;
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "OnSessionKeepAlive", $"OPC UA keep-alive failed: {e.Status}. Session will be reconnected.");
            }
        }

        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            var session = SnapshotSession();
            // The keep-alive flag is checked together with the SDK's state, so reads fail fast
            // while the bridge is waiting to reconnect.
            if (session == null || !session.Connected || session.Disposed || _keepAliveFailed)
            {
                // Log connection error only once per interval to avoid spam
                if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                {
                    _lastConnectionErrorLog = DateTime.UtcNow;
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadAsync", "Cannot read - OPC UA session is not connected. Reconnection will be attempted automatically.");
                }
                throw new IOException("OPC UA session is not connected");
            }

            // The token covers only this read. It is not linked to any caller token, so a fired
            // token always means our timeout.
            using var cts = new CancellationTokenSource(_config.Timeout);
            
            try
            {
                // Resolve NodeId from address
                var nodeId = ParseNodeId(address);

                // Read the value
                var readTask = session.ReadValueAsync(nodeId, cts.Token);
                var dataValue = await readTask.ConfigureAwait(false);

                if (StatusCode.IsBad(dataValue.StatusCode))
                {
                    // A bad status is raised as a ServiceResultException that keeps the status
                    // code. It then goes through the connection-error check below.
                    throw new ServiceResultException(dataValue.StatusCode.Code, $"Read failed with status: {dataValue.StatusCode}");
                }

                // Convert OPC UA value to bytes
                byte[] result = ConvertOpcUaValueToBytes(dataValue.Value);

                // Track successful read
                _consecutiveReadErrors = 0; // Reset error counter on successful read
                _lastSuccessfulRead = DateTime.UtcNow;

                return result;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"OPC UA read timed out after {_config.Timeout}ms for NodeId {address}");
                _consecutiveReadErrors++;
                throw new TimeoutException($"OPC UA read operation timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                // A session closed or replaced under us is reported as a connection error.
                if (SessionTornDown(ex, session, cts) is { } torn)
                {
                    _consecutiveReadErrors++;
                    throw torn;
                }

                // Besides the shared error classifier, a session that has already dropped or
                // failed a keep-alive also counts as a connection error and adds to the failure
                // count.
                bool isConnectionError = OTRouteBase.IsConnectionError(ex) ||
                                        !session.Connected ||
                                        _keepAliveFailed;

                if (isConnectionError)
                {
                    _consecutiveReadErrors++;
                    
                    // Log connection errors but not too frequently (once per interval)
                    if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                    {
                        _lastConnectionErrorLog = DateTime.UtcNow;
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"Connection issue while reading NodeId {address}: {ex.Message}. Consecutive errors: {_consecutiveReadErrors}. Reconnection will be attempted automatically.");
                    }
                }
                else
                {
                    // Non-connection error - log normally
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"Error reading from NodeId {address}: {ex.Message}");
                }
                throw;
            }
        }

        public async Task<byte[][]> ReadManyAsync(IReadOnlyList<(string Address, int Length, string AddressType)> reads)
        {
            // Null or empty input returns an empty array without touching the session.
            if (reads == null || reads.Count == 0)
                return Array.Empty<byte[]>();

            var session = SnapshotSession();
            if (session == null || !session.Connected || session.Disposed || _keepAliveFailed)
            {
                if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                {
                    _lastConnectionErrorLog = DateTime.UtcNow;
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", "Cannot read - OPC UA session is not connected. Reconnection will be attempted automatically.");
                }
                throw new IOException("OPC UA session is not connected");
            }

            var readValueIds = new ReadValueIdCollection(reads.Count);
            foreach (var (address, _, _) in reads)
            {
                // Addresses are parsed before the timeout starts, so a slow browse-path lookup
                // does not use up the read's time. An address that cannot be resolved reads back
                // as Bad, so only this tag is marked BAD.
                NodeId nodeId;
                try { nodeId = ParseNodeId(address); }
                catch { nodeId = NodeId.Null; }
                readValueIds.Add(new ReadValueId { NodeId = nodeId, AttributeId = Attributes.Value });
            }

            using var cts = new CancellationTokenSource(_config.Timeout);
            try
            {
                var response = await session.ReadAsync(
                    null,
                    0,
                    TimestampsToReturn.Source,
                    readValueIds,
                    cts.Token).ConfigureAwait(false);

                var results = response.Results;
                // The result order has to match the requests one to one. A count mismatch throws
                // rather than guessing which tag got which value.
                if (results == null || results.Count != reads.Count)
                    throw new InvalidOperationException($"OPC UA bulk read returned {results?.Count ?? 0} results for {reads.Count} requests");

                var outputs = new byte[reads.Count][];
                int badCount = 0;
                var now = DateTime.UtcNow;
                for (int i = 0; i < reads.Count; i++)
                {
                    var dv = results[i];
                    if (StatusCode.IsBad(dv.StatusCode))
                    {
                        // Per-tag isolation: a bad status on one tag must not blank out the
                        // other tags in the same Read. Mark just this slot as null.
                        outputs[i] = null!;
                        badCount++;
                        var badAddress = reads[i].Address;
                        if (TryAcquireBadNodeLogSlot(badAddress, now))
                        {
                            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", $"OPC UA tag '{badAddress}' returned bad status {dv.StatusCode}. Other tags in this read continue to publish; only this one is marked BAD. (Suppressing further warnings for this NodeId for {_badNodeLogInterval.TotalMinutes:F0} minutes.)");
                        }
                        continue;
                    }

                    outputs[i] = ConvertOpcUaValueToBytes(dv.Value);
                }

                // A response that came back counts as a successful read even when every tag in it
                // was bad, so bad tags never add to the disconnect threshold.
                _consecutiveReadErrors = 0;
                _lastSuccessfulRead = now;

                // One-line summary per minute. The per-tag BAD warnings are throttled above
                // (5 min per node); this line shows whether the route is reading cleanly
                // without flooding the log at poll cadence.
                if (badCount > 0 && now - _lastBulkSummaryLog > _bulkSummaryLogInterval)
                {
                    _lastBulkSummaryLog = now;
                    int goodCount = reads.Count - badCount;
                    _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ReadManyAsync", $"Bulk read OK: {goodCount}/{reads.Count} tags returned values, {badCount} marked BAD this cycle.");
                }

                return outputs;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", $"OPC UA bulk read timed out after {_config.Timeout}ms ({reads.Count} tags)");
                _consecutiveReadErrors++;
                throw new TimeoutException($"OPC UA bulk read timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                if (SessionTornDown(ex, session, cts) is { } torn)
                {
                    _consecutiveReadErrors++;
                    throw torn;
                }

                bool isConnectionError = OTRouteBase.IsConnectionError(ex) ||
                                        !session.Connected ||
                                        _keepAliveFailed;

                if (isConnectionError)
                {
                    _consecutiveReadErrors++;
                    if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                    {
                        _lastConnectionErrorLog = DateTime.UtcNow;
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", $"Connection issue during bulk read ({reads.Count} tags): {ex.Message}. Consecutive errors: {_consecutiveReadErrors}. Reconnection will be attempted automatically.");
                    }
                }
                // Errors other than connection errors, including the result-count mismatch, are
                // rethrown without logging or counting.
                throw;
            }
        }

        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            var session = SnapshotSession();
            if (session == null || !session.Connected || session.Disposed || _keepAliveFailed)
            {
                // Writes fail without logging when disconnected. The read paths already throttle
                // that message.
                throw new IOException("OPC UA session is not connected");
            }

            using var cts = new CancellationTokenSource(_config.Timeout);
            
            try
            {
                // Resolve NodeId from address
                var nodeId = ParseNodeId(address);

                // Convert bytes to OPC UA value
                object value = ConvertBytesToValue(data, addressType);

                // Create write value
                var writeValue = new WriteValue
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.Value,
                    Value = new DataValue(new Variant(value))
                };

                var writeValues = new WriteValueCollection { writeValue };

                // Write the value
                var writeTask = session.WriteAsync(null, writeValues, cts.Token);
                var response = await writeTask.ConfigureAwait(false);

                // Exactly one value was written, so there is exactly one result.
                if (StatusCode.IsBad(response.Results[0]))
                {
                    throw new ServiceResultException(response.Results[0].Code, $"Write failed with status: {response.Results[0]}");
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"OPC UA write timed out after {_config.Timeout}ms for NodeId {address}");
                throw new TimeoutException($"OPC UA write operation timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"Error writing to NodeId {address}: {ex.Message}");
                
                // Every failure is logged first. A session that was torn down is then rethrown as
                // an IOException.
                var tornDown = SessionTornDown(ex, session, cts);
                if (tornDown != null)
                    throw tornDown;
                
                throw;
            }
        }

        /// <summary>
        /// Enforces the requested policy on the selected endpoint. When security was requested
        /// and the endpoint only offers None/None, the connection is refused rather than silently
        /// made unencrypted.
        /// </summary>
        private void ApplyRequestedSecurityToEndpoint(EndpointDescription endpointDescription)
        {
            // Nothing is enforced when security is off or the policy is None. The discovered
            // endpoint is then used as it is.
            if (!_config.UseSecurity || _config.SecurityPolicy == OpcUaSecurityPolicy.None)
                return;

            bool offersNone = endpointDescription.SecurityMode == MessageSecurityMode.None
                              && endpointDescription.SecurityPolicyUri == SecurityPolicies.None;

            if (offersNone)
            {
                throw new ServiceResultException(
                    StatusCodes.BadSecurityPolicyRejected,
                    $"Server at {_config.EndpointUrl} does not offer {_config.SecurityPolicy}/{_config.MessageSecurity}. " +
                    "Set WITH USE_SECURITY false for None/None servers, or enable matching security on the server.");
            }

            // The configured policy and mode replace whatever endpoint was picked, so a fallback
            // pick that is not None/None is still forced to the requested security.
            endpointDescription.SecurityPolicyUri = GetSecurityPolicyUri(_config.SecurityPolicy);
            endpointDescription.SecurityMode = GetMessageSecurityMode(_config.MessageSecurity);
        }

        /// <summary>
        /// Keeps the configured scheme, host and port and takes only the endpoint <i>path</i> from
        /// what the server returned. Servers often advertise an address (a hostname or internal
        /// IP) that isn't reachable from here; the address the user configured is.
        /// Falls back to the configured URL when either address can't be parsed.
        /// </summary>
        internal static string PinEndpointUrl(string? returned, string configured)
        {
            // An unparseable configured URL is returned unchanged, whatever the server returned.
            if (!Uri.TryCreate(configured, UriKind.Absolute, out var configuredUri))
                return configured;

            if (string.IsNullOrWhiteSpace(returned)
                || !Uri.TryCreate(returned, UriKind.Absolute, out var echoed))
            {
                return configured;
            }

            return new UriBuilder(echoed)
            {
                Scheme = configuredUri.Scheme,
                Host = configuredUri.Host,
                Port = configuredUri.Port
            }.Uri.ToString();
        }

        /// <summary>
        /// Picks the endpoint to connect over, given whatever the server advertised.
        ///
        /// In discovery, endpoints using the configured scheme are tried first, and a requested
        /// policy that isn't offered yields null rather than a fallback. Otherwise the requested
        /// policy is preferred, then an unsecured endpoint, then the first one.
        /// </summary>
        internal static EndpointDescription? SelectEndpoint(
            IEnumerable<EndpointDescription> endpoints,
            string configuredUrl,
            bool discovery,
            string? securityPolicyUri,
            MessageSecurityMode messageSecurityMode)
        {
            var candidates = endpoints.ToList();

            if (discovery && Uri.TryCreate(configuredUrl, UriKind.Absolute, out var configured))
            {
                // The reordering keeps the server's order within each group. Endpoints whose URL
                // cannot be parsed go last.
                candidates = candidates
                    .Where(e => Uri.TryCreate(e.EndpointUrl, UriKind.Absolute, out var u)
                        && string.Equals(u.Scheme, configured.Scheme, StringComparison.OrdinalIgnoreCase))
                    .Concat(candidates.Where(e => !Uri.TryCreate(e.EndpointUrl, UriKind.Absolute, out var u)
                        || !string.Equals(u.Scheme, configured.Scheme, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            }

            EndpointDescription? endpoint = null;
            if (securityPolicyUri != null)
            {
                endpoint = candidates.FirstOrDefault(e =>
                    e.SecurityPolicyUri == securityPolicyUri &&
                    e.SecurityMode == messageSecurityMode);

                // In discovery, null is returned when the requested policy and mode pair is
                // missing, so there is no fallback to None.
                if (discovery)
                    return endpoint;
            }

            // Outside discovery the order is: the requested pair, then the first None endpoint,
            // then the first endpoint of any kind. Null comes back only when the server lists no
            // endpoints at all.
            return endpoint ??
                   candidates.FirstOrDefault(e => e.SecurityMode == MessageSecurityMode.None) ??
                   candidates.FirstOrDefault();
        }

        private async Task<EndpointDescription> DiscoverAndSelectEndpointAsync(string endpointUrl)
        {
            try
            {
                var key = EndpointConfiguration.Create();
                // Discovery is capped at 15 s. A 30000 ms operation timeout becomes 15000, and
                // 5000 stays 5000.
                var discoveryTimeout = Math.Min(_config.Timeout, 15000);
                key.OperationTimeout = discoveryTimeout;
                using var discoveryClient = DiscoveryClient.Create(new Uri(endpointUrl), key);
                var endpoints = await discoveryClient.GetEndpointsAsync(null);
                var requestsSecurity = _config.UseSecurity && _config.SecurityPolicy != OpcUaSecurityPolicy.None;
                var selected = SelectEndpoint(
                    endpoints,
                    endpointUrl,
                    IsDiscovery,
                    requestsSecurity ? GetSecurityPolicyUri(_config.SecurityPolicy) : null,
                    GetMessageSecurityMode(_config.MessageSecurity));

                if (selected == null)
                {
                    // The server answered but offers nothing matching the requested security.
                    // In discovery, say so instead of falling back to an unsecured endpoint.
                    if (IsDiscovery && requestsSecurity)
                    {
                        RequestedSecurityNotOffered
                            = $"{_config.SecurityPolicy}/{_config.MessageSecurity}";

                        throw new ServiceResultException(
                            StatusCodes.BadSecurityPolicyRejected,
                            $"The server does not offer {RequestedSecurityNotOffered}.");
                    }
                    // This plain exception is caught below and turned into the None/None default
                    // endpoint.
                    throw new Exception("No suitable endpoint found");
                }

                // Reached only when the server actually answered; the hand-built default
                // endpoint below already carries the configured URL.
                if (IsDiscovery)
                {
                    selected.EndpointUrl = PinEndpointUrl(selected.EndpointUrl, endpointUrl);
                }

                return selected;
            }
            catch (Exception ex) when (!IsDiscovery || RequestedSecurityNotOffered == null)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "DiscoverAndSelectEndpointAsync", $"Endpoint discovery failed, using default: {ex.Message}");
                
                // Create default endpoint
                var defaultEndpoint = new EndpointDescription
                {
                    EndpointUrl = endpointUrl,
                    SecurityMode = MessageSecurityMode.None,
                    SecurityPolicyUri = SecurityPolicies.None,
                    Server = new ApplicationDescription
                    {
                        ApplicationUri = endpointUrl,
                        ApplicationType = ApplicationType.Server
                    },
                    UserIdentityTokens = new UserTokenPolicyCollection(new[]
                    {
                        new UserTokenPolicy(UserTokenType.Anonymous),
                        new UserTokenPolicy(UserTokenType.UserName),
                        new UserTokenPolicy(UserTokenType.Certificate)
                    })
                };
                
                return defaultEndpoint;
            }
        }

        private NodeId ParseNodeId(string address)
        {
            // If UseBrowsePath is enabled, treat address as a browse path
            if (_useBrowsePath)
            {
                string browsePath = address;
                // If path doesn't start with "Root/" or "Objects/", prepend the configured root path
                if (!address.StartsWith("Root/", StringComparison.OrdinalIgnoreCase) && 
                    !address.StartsWith("Objects/", StringComparison.OrdinalIgnoreCase))
                {
                    // A relative path is put under BrowseRootPath. For example, root
                    // "Objects/Line1" and address "Temp" give "Objects/Line1/Temp".
                    browsePath = _config.BrowseRootPath + "/" + address;
                }
                
                // Check cache first
                return _browsePathCache.GetOrAdd(browsePath, path => TranslateBrowsePathToNodeId(path));
            }
            
            // If it contains "/" and is not a namespace-qualified NodeId, it's likely already a browse path even without UseBrowsePath flag
            if (address.Contains("/") && !address.StartsWith("ns=", StringComparison.OrdinalIgnoreCase))
            {
                // Check cache first
                return _browsePathCache.GetOrAdd(address, path => TranslateBrowsePathToNodeId(path));
            }

            // Try to parse as NodeId first
            try
            {
                return NodeId.Parse(address);
            }
            catch
            {
                // If parsing fails, treat it as a string NodeId
                // NodeId format can be: "ns=2;s=MyVariable" or just "MyVariable" for string NodeIds
                return new NodeId(address, 2); // Default to namespace 2 for user nodes
            }
        }

        private NodeId TranslateBrowsePathToNodeId(string browsePath)
        {
            if (_session == null || !_session.Connected)
                throw new InvalidOperationException("Session not connected");

            // Empty segments are dropped, so "Objects//Line1/" is read as Objects then Line1.
            var parts = browsePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            
            // Determine starting node: Objects folder unless path specifies otherwise
            // Standard OPC UA Path: Objects/SubFolder/Tag
            var startingNode = ObjectIds.ObjectsFolder;
            
            // Skip "Root" or "Objects" prefix if present
            int startIndex = 0;
            // A leading Root and then Objects are both skipped. "Root/Objects/A" and "A" under the
            // Objects folder therefore resolve alike.
            if (parts.Length > 0 && parts[0].Equals("Root", StringComparison.OrdinalIgnoreCase))
                startIndex = 1;
            if (parts.Length > startIndex && parts[startIndex].Equals("Objects", StringComparison.OrdinalIgnoreCase))
                startIndex = startIndex + 1; // Start browsing INSIDE Objects

            // Try multiple namespace strategies to find the node
            // Common namespace indices: 0=OPC UA, 1=Server, 2=Default user namespace
            var namespacesToTry = GetNamespacesToTry();
            Exception? lastException = null;

            // Every segment is tried with one namespace index at a time. The first index for which
            // the server finds a target wins.
            foreach (ushort namespaceIndex in namespacesToTry)
            {
                try
                {
                    var result = TryTranslateBrowsePath(startingNode, parts, startIndex, namespaceIndex);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    // Continue to next namespace
                }
            }
            
            // Fallback: Try iterative browsing (handles mixed-namespace hierarchies)
            try
            {
                // Runs only when no single namespace matched the whole path.
                var iterativeResult = TryIterativeBrowse(parts, startIndex);
                if (iterativeResult != null)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "TranslateBrowsePathToNodeId", $"Resolved browse path '{browsePath}' via iterative browse (mixed-namespace hierarchy): {iterativeResult}");
                    return iterativeResult;
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
            }

            // If all namespaces failed, log the failure before throwing
            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "TranslateBrowsePathToNodeId", $"Error translating browse path '{browsePath}': Could not find node in any namespace. " +
                $"Tried namespaces: [{string.Join(", ", namespacesToTry)}] and iterative browse fallback.");
            throw new Exception($"Could not translate browse path '{browsePath}' to NodeId");
        }

        private ushort[] GetNamespacesToTry()
        {
            // If user specified a namespace index, try that first
            if (_config.BrowseNamespaceIndex >= 0)
            {
                // A configured index is the only one tried. The iterative fallback can still match
                // nodes in other namespaces.
                return new[] { (ushort)_config.BrowseNamespaceIndex };
            }

            // Otherwise try common namespace indices
            // 0 = OPC UA standard
            // 1 = Server namespace  
            // 2 = Default user namespace (most common for custom folders)
            var namespaces = new List<ushort> { 0, 2, 1 };
            
            // Add the server's further namespaces, up to index 9
            if (_session?.NamespaceUris != null)
            {
                for (ushort ns = 3; ns < Math.Min(_session.NamespaceUris.Count, 10); ns++)
                {
                    if (!namespaces.Contains(ns))
                        namespaces.Add(ns);
                }
            }

            return namespaces.ToArray();
        }

        private NodeId? TryTranslateBrowsePath(NodeId startingNode, string[] pathParts, int startIndex, ushort namespaceIndex)
        {
            var browsePath = new BrowsePathCollection();
            var path = new BrowsePath
            {
                StartingNode = startingNode,
                RelativePath = new RelativePath()
            };

            // Build the relative path elements
            for (int i = startIndex; i < pathParts.Length; i++)
            {
                var element = new RelativePathElement
                {
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IsInverse = false,
                    IncludeSubtypes = true,
                    TargetName = new QualifiedName(pathParts[i], namespaceIndex)
                };

                path.RelativePath.Elements.Add(element);
            }

            browsePath.Add(path);

            // Translate browse path to node ID
            _session!.TranslateBrowsePathsToNodeIds(
                null,
                browsePath,
                out BrowsePathResultCollection results,
                out DiagnosticInfoCollection diagnosticInfos);

            if (results != null && results.Count > 0 && 
                results[0].Targets != null && results[0].Targets.Count > 0)
            {
                // When several nodes match, the first target is used.
                return ExpandedNodeId.ToNodeId(results[0].Targets[0].TargetId, _session.NamespaceUris);
            }

            return null;
        }

        /// <summary>
        /// Fallback: iterative browse navigation through the node hierarchy.
        /// This handles mixed-namespace hierarchies that TranslateBrowsePathsToNodeIds can't.
        /// Each path segment is searched across ALL namespace indices.
        /// </summary>
        private NodeId? TryIterativeBrowse(string[] pathParts, int startIndex)
        {
            if (_session == null || !_session.Connected)
                return null;

            var currentNode = ObjectIds.ObjectsFolder;

            for (int i = startIndex; i < pathParts.Length; i++)
            {
                var targetName = pathParts[i];
                var childNode = BrowseForChild(currentNode, targetName);
                
                // One missing segment fails the whole path.
                if (childNode == null)
                    return null;

                currentNode = childNode;
            }

            return currentNode;
        }

        /// <summary>
        /// Browse a node's hierarchical references looking for a child with the given name.
        /// Matches on BrowseName.Name only (ignoring namespace index), so nodes living in a
        /// different namespace than their parent are still found.
        /// </summary>
        private NodeId? BrowseForChild(NodeId parentNode, string targetName)
        {
            var browseDescriptions = new BrowseDescriptionCollection();
            browseDescriptions.Add(new BrowseDescription
            {
                NodeId = parentNode,
                BrowseDirection = BrowseDirection.Forward,
                ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                IncludeSubtypes = true,
                NodeClassMask = 0, // all node classes
                ResultMask = (uint)(BrowseResultMask.NodeClass | 
                                   BrowseResultMask.BrowseName | 
                                   BrowseResultMask.DisplayName)
            });

            _session!.Browse(
                null,
                null,
                0, // no limit on references
                browseDescriptions,
                out BrowseResultCollection results,
                out DiagnosticInfoCollection diagnosticInfos);

            if (results == null || results.Count == 0)
                return null;

            var result = results[0];
            var match = FindMatchInReferences(result.References, targetName);
            if (match != null)
                return match;

            // Handle continuation points for large reference sets
            while (result.ContinuationPoint != null && result.ContinuationPoint.Length > 0)
            {
                var continuationPoints = new ByteStringCollection();
                continuationPoints.Add(result.ContinuationPoint);
                
                _session.BrowseNext(
                    null,
                    false,
                    continuationPoints,
                    out BrowseResultCollection nextResults,
                    out DiagnosticInfoCollection nextDiag);
                
                if (nextResults == null || nextResults.Count == 0)
                    break;

                result = nextResults[0];
                match = FindMatchInReferences(result.References, targetName);
                if (match != null)
                {
                    // Release continuation point before returning
                    if (result.ContinuationPoint != null && result.ContinuationPoint.Length > 0)
                        ReleaseContinuationPoint(result.ContinuationPoint);
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Search a reference collection for a node whose BrowseName.Name matches the target.
        /// Ignores namespace index, so nodes are found across namespaces.
        /// </summary>
        private NodeId? FindMatchInReferences(ReferenceDescriptionCollection? references, string targetName)
        {
            if (references == null)
                return null;

            foreach (var reference in references)
            {
                // Names are compared case-insensitively and the first reference that matches wins.
                // Siblings whose names differ only in case therefore resolve to the first one the
                // server lists.
                if (string.Equals(reference.BrowseName.Name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    return ExpandedNodeId.ToNodeId(reference.NodeId, _session!.NamespaceUris);
                }
            }

            return null;
        }

        private void ReleaseContinuationPoint(byte[] continuationPoint)
        {
            try
            {
                var continuationPoints = new ByteStringCollection();
                continuationPoints.Add(continuationPoint);
                
                _session!.BrowseNext(
                    null,
                    true, // releaseContinuationPoints = true
                    continuationPoints,
                    out BrowseResultCollection _,
                    out DiagnosticInfoCollection _);
            }
            catch
            {
                // Ignore errors when releasing continuation points
            }
        }

        private UserIdentity GetUserIdentity()
        {
            switch (_config.AuthMode)
            {
                case OpcUaAuthMode.Anonymous:
                    return new UserIdentity(new AnonymousIdentityToken());
                
                case OpcUaAuthMode.UserPassword:
                    // These values are used as they are. This mode expects both of them to be set
                    // in the configuration.
                    return new UserIdentity(_config.User!, _config.Password!);
                
                case OpcUaAuthMode.Certificate:
                    // For certificate authentication, use the application certificate
                    // The certificate should already be loaded in the application configuration
                    return new UserIdentity(_application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate);
                
                default:
                    return new UserIdentity(new AnonymousIdentityToken());
            }
        }

        /// <summary>
        /// Resolve which directory to use as the OPC UA PKI store.
        /// </summary>
        internal static string ResolvePkiBase(string? pkiDir) => OpcUaPkiPath.Resolve(pkiDir).StorePath;

        internal sealed record BrowsedNode(
            string NodeId,
            string BrowseName,
            string DisplayName,
            NodeClass NodeClass,
            string? DataType,
            object? Value,
            string? Status,
            string? Description,
            BuiltInType BuiltIn = BuiltInType.Null,
            int ValueRank = -1);

        internal sealed record SuppliedCertificateInfo(
            string Thumbprint,
            string ApplicationUri,
            System.DateTime NotAfterUtc,
            bool HasPrivateKey)
        {
            /// <summary>Why validation would reject this certificate, or null when it's usable.</summary>
            public string? Problem(System.DateTime nowUtc)
            {
                // The checks run in order and only the first problem found is reported.
                if (!HasPrivateKey) return "it has no private key (import a PKCS#12 file that includes it)";
                if (NotAfterUtc <= nowUtc) return $"it expired on {NotAfterUtc:yyyy-MM-dd}";
                if (string.IsNullOrEmpty(ApplicationUri)) return "it has no application URI in its subject alternative names";
                return null;
            }
        }

        internal static X509Certificate2? LoadConfiguredClientCertificate(OpcUaConfig config)
        {
            if (string.IsNullOrEmpty(config.ClientCertPath))
            {
                return null;
            }

            // .pfx and .p12 are read as PKCS#12, and the password is optional. Any other extension
            // goes to the PEM loader with the separate key path.
            var extension = Path.GetExtension(config.ClientCertPath).ToLowerInvariant();
            if (extension is ".pfx" or ".p12")
            {
                return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                    config.ClientCertPath,
                    string.IsNullOrEmpty(config.ClientCertPassword) ? null : config.ClientCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
            }

            return MqttBridgeClient.LoadClientCertificate(
                config.ClientCertPath,
                config.ClientKeyPath,
                config.ClientCertPassword);
        }

        /// <summary>
        /// Wraps a configured site-signed client certificate in the SDK's ApplicationInstanceCertificate.
        /// </summary>
        internal static Task ApplyConfiguredClientCertificateAsync(ApplicationConfiguration appConfig, OpcUaConfig config)
            => ApplyApplicationInstanceCertificateAsync(appConfig, config);

        /// <summary>
        /// Resolves the certificate an OPC UA session should offer and installs it in the
        /// application's own store:
        /// 1. the configured client certificate (PEM or PFX);
        /// 2. otherwise the newest PFX in the SDK's own store.
        ///
        /// Returns the identity of whatever was applied, or null when nothing was found.
        /// </summary>
        internal static async Task<SuppliedCertificateInfo?> ApplyApplicationInstanceCertificateAsync(
            ApplicationConfiguration appConfig,
            OpcUaConfig config)
        {
            var supplied = ResolveApplicationInstanceCertificate(config, appConfig);
            try
            {
                if (supplied == null)
                {
                    return null;
                }

                await InstallApplicationInstanceCertificateAsync(appConfig, supplied);
                return new SuppliedCertificateInfo(
                    supplied.Thumbprint,
                    X509Utils.GetApplicationUriFromCertificate(supplied),
                    supplied.NotAfter.ToUniversalTime(),
                    supplied.HasPrivateKey);
            }
            finally
            {
                // The loaded certificate is disposed on every path, including after a failed
                // install.
                supplied?.Dispose();
            }
        }

        internal static X509Certificate2? ResolveApplicationInstanceCertificate(
            OpcUaConfig config, ApplicationConfiguration appConfig)
        {
            var dedicated = LoadConfiguredClientCertificate(config);
            if (dedicated != null)
            {
                return dedicated;
            }

            var storePath = appConfig.SecurityConfiguration?.ApplicationCertificate?.StorePath;
            if (string.IsNullOrEmpty(storePath))
            {
                return null;
            }

            // The client certificate password is also used to open the certificates in the own
            // store.
            return TryLoadOwnStoreCertificate(storePath, config.ClientCertPassword);
        }

        /// <summary>
        /// Loads the newest PFX from the SDK's own store, or null when there isn't one.
        /// Reads the files directly from the store's "private" directory.
        /// </summary>
        internal static X509Certificate2? TryLoadOwnStoreCertificate(string ownStorePath, string? password)
        {
            if (string.IsNullOrEmpty(ownStorePath))
                return null;

            var root = Utils.ReplaceSpecialFolderNames(ownStorePath);
            var privateDir = Path.Combine(root, "private");
            if (!Directory.Exists(privateDir))
                return null;

            string? newest = null;
            var newestWrite = DateTime.MinValue;
            foreach (var candidate in Directory.EnumerateFiles(privateDir, "*.pfx"))
            {
                var write = File.GetLastWriteTimeUtc(candidate);
                // Uses >=, so when two files have the same write time the one enumerated later
                // wins.
                if (write >= newestWrite)
                {
                    newestWrite = write;
                    newest = candidate;
                }
            }

            if (newest == null)
                return null;

            try
            {
                return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                    newest,
                    string.IsNullOrEmpty(password) ? null : password,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
            }
            catch
            {
                // A file that cannot be opened, for example because of a wrong password, counts as
                // no certificate.
                return null;
            }
        }

        private static async Task InstallApplicationInstanceCertificateAsync(
            ApplicationConfiguration appConfig,
            X509Certificate2 supplied)
        {
            var applicationUri = X509Utils.GetApplicationUriFromCertificate(supplied);
            // A certificate without an application URI leaves the configured URI in place.
            if (!string.IsNullOrEmpty(applicationUri))
            {
                // Must be set on the configuration itself, not only on the certificate: validation
                // compares the two and fails when they differ.
                appConfig.ApplicationUri = applicationUri;
            }

            var certificateId = appConfig.SecurityConfiguration.ApplicationCertificate;
            // ...and the subject, which is what lets validation find the certificate in the store.
            certificateId.SubjectName = supplied.Subject;
            using var store = certificateId.OpenStore();
            var existing = await store.FindByThumbprintAsync(supplied.Thumbprint).ConfigureAwait(false);
            if (existing == null || existing.Count == 0)
            {
                // Adds to the store only when the thumbprint is not already there, so reconnects
                // do not duplicate it.
                await store.AddAsync(supplied).ConfigureAwait(false);
            }
        }

        private string GetSecurityPolicyUri(OpcUaSecurityPolicy policy)
        {
            return policy switch
            {
                OpcUaSecurityPolicy.None => SecurityPolicies.None,
                OpcUaSecurityPolicy.Basic128Rsa15 => SecurityPolicies.Basic128Rsa15,
                OpcUaSecurityPolicy.Basic256 => SecurityPolicies.Basic256,
                OpcUaSecurityPolicy.Basic256Sha256 => SecurityPolicies.Basic256Sha256,
                OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep => SecurityPolicies.Aes128_Sha256_RsaOaep,
                OpcUaSecurityPolicy.Aes256_Sha256_RsaPss => SecurityPolicies.Aes256_Sha256_RsaPss,
                _ => SecurityPolicies.None
            };
        }

        private MessageSecurityMode GetMessageSecurityMode(OpcUaMessageSecurity mode)
        {
            return mode switch
            {
                OpcUaMessageSecurity.None => MessageSecurityMode.None,
                OpcUaMessageSecurity.Sign => MessageSecurityMode.Sign,
                OpcUaMessageSecurity.SignAndEncrypt => MessageSecurityMode.SignAndEncrypt,
                _ => MessageSecurityMode.None
            };
        }

        private byte[] ConvertOpcUaValueToBytes(object? value)
        {
            if (value == null)
                return Array.Empty<byte>();

            // ExtensionObject (OPC UA STRUCT body) is encoded to its body bytes instead of falling
            // through to value.ToString(), which would yield the .NET type name.
            if (value is ExtensionObject single)
                return EncodeExtensionObjectBody(single, ResolveMessageContext(), WarnStructEncodeFailure);

            if (value is ExtensionObject[] topLevelArray)
                return EncodeExtensionObjectArray(topLevelArray, ResolveMessageContext(), WarnStructEncodeFailure);

            if (value is Array arrayPayload)
            {
                if (TryAsExtensionObjectArray(arrayPayload, out var extensionObjects))
                    return EncodeExtensionObjectArray(extensionObjects, ResolveMessageContext(), WarnStructEncodeFailure);

                // Arrays that are not all ExtensionObjects are published as UTF-8 JSON text rather
                // than raw bytes.
                var json = JsonConvert.SerializeObject(arrayPayload);
                return System.Text.Encoding.UTF8.GetBytes(json);
            }

            // BitConverter writes in the host's byte order. A bool becomes 1 byte, an int 4 bytes
            // and a double 8 bytes.
            return value switch
            {
                bool b => BitConverter.GetBytes(b),
                sbyte sb => new[] { (byte)sb },
                byte b => new[] { b },
                short s => BitConverter.GetBytes(s),
                ushort us => BitConverter.GetBytes(us),
                int i => BitConverter.GetBytes(i),
                uint ui => BitConverter.GetBytes(ui),
                long l => BitConverter.GetBytes(l),
                ulong ul => BitConverter.GetBytes(ul),
                float f => BitConverter.GetBytes(f),
                double d => BitConverter.GetBytes(d),
                string str => System.Text.Encoding.UTF8.GetBytes(str),
                _ => System.Text.Encoding.UTF8.GetBytes(value.ToString() ?? "")
            };
        }

        /// <summary>The connected session's message context, or the global one without a session.</summary>
        private IServiceMessageContext ResolveMessageContext()
        {
            // Only the concrete Session type exposes its message context. Anything else uses the
            // global context.
            if (SnapshotSession() is Session session)
                return session.MessageContext;

            return ServiceMessageContext.GlobalContext;
        }

        private void WarnStructEncodeFailure(string key, string message)
        {
            var now = DateTime.UtcNow;
            if (!TryAcquireBadNodeLogSlot(key, now))
                return;

            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "EncodeExtensionObjectBody", $"{message} (Suppressing further warnings for this TypeId for {_badNodeLogInterval.TotalMinutes:F0} minutes.)");
        }

        /// <summary>
        /// True when a one-dimensional array holds only ExtensionObjects (or nulls).
        /// </summary>
        internal static bool TryAsExtensionObjectArray(Array array, out ExtensionObject[] extensionObjects)
        {
            extensionObjects = null!;
            // Multi-dimensional arrays are refused and go to the JSON path.
            if (array.Rank != 1)
                return false;

            var length = array.Length;
            var result = new ExtensionObject[length];
            for (int i = 0; i < length; i++)
            {
                var item = array.GetValue(i);
                if (item == null)
                {
                    // Null entries are kept in place. They later encode as an empty body and an
                    // empty string.
                    result[i] = null!;
                }
                else if (item is ExtensionObject extensionObject)
                {
                    result[i] = extensionObject;
                }
                else
                {
                    // One non-ExtensionObject element sends the whole array to the JSON path.
                    return false;
                }
            }

            extensionObjects = result;
            return true;
        }

        /// <summary>
        /// Encodes an array of STRUCTs as a JSON array of base64 bodies (empty string for an empty body).
        /// </summary>
        internal static byte[] EncodeExtensionObjectArray(
            ExtensionObject[] extensionObjects,
            IServiceMessageContext? context,
            Action<string, string>? warn = null)
        {
            if (extensionObjects == null || extensionObjects.Length == 0)
                return System.Text.Encoding.UTF8.GetBytes("[]");

            var encoded = new string[extensionObjects.Length];
            for (int i = 0; i < extensionObjects.Length; i++)
            {
                var body = EncodeExtensionObjectBody(extensionObjects[i], context, warn);
                // An empty body becomes "" rather than being left out, so positions in the JSON
                // array still match the source array.
                encoded[i] = body.Length == 0 ? "" : Convert.ToBase64String(body);
            }

            return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(encoded));
        }

        // STRUCT bytes from an OPC UA ExtensionObject. A raw binary body is returned as is, an XML
        // body as its UTF-8 XML text, and a decoded body is re-encoded with the binary encoder.
        // Anything that cannot be encoded yields an empty payload and a throttled warning.
        internal static byte[] EncodeExtensionObjectBody(
            ExtensionObject extensionObject,
            IServiceMessageContext? context,
            Action<string, string>? warn = null)
        {
            if (extensionObject == null || ExtensionObject.IsNull(extensionObject))
                return Array.Empty<byte>();

            var typeKey = extensionObject.TypeId?.ToString();
            // The warning throttle key is the TypeId, so a failing struct type warns once per
            // interval, whichever tag carries it.
            var key = string.IsNullOrEmpty(typeKey) ? "unknown" : typeKey;

            // Already-binary body
            if (extensionObject.Body is byte[] rawBytes)
                return rawBytes.Length > 0 ? rawBytes : Array.Empty<byte>();

            // XmlElement body: publish the raw XML payload.
            if (extensionObject.Body is XmlElement xmlBody)
            {
                var xml = xmlBody.OuterXml ?? string.Empty;
                return xml.Length > 0 ? System.Text.Encoding.UTF8.GetBytes(xml) : Array.Empty<byte>();
            }

            if (extensionObject.Body is null)
            {
                // No body to encode at all: publish an empty payload rather than the .NET type name.
                return Array.Empty<byte>();
            }

            // Re-encode the decoded body to its binary layout.
            var encodeable = extensionObject.Body as IEncodeable ?? ExtensionObject.ToEncodeable(extensionObject);
            if (encodeable is null)
            {
                warn?.Invoke(key,
                    $"ExtensionObject TypeId={key} body type '{extensionObject.Body.GetType().FullName}' " +
                    "could not be re-encoded to binary; publishing empty STRUCT payload.");
                return Array.Empty<byte>();
            }

            var encoderContext = context ?? ServiceMessageContext.GlobalContext;
            try
            {
                using var encoder = new BinaryEncoder(encoderContext);
                encoder.WriteEncodeable(null, encodeable, encodeable.GetType());
                // The body is written without the ExtensionObject header, so the payload is the
                // struct's fields alone.
                return encoder.CloseAndReturnBuffer() ?? Array.Empty<byte>();
            }
            catch (Exception ex)
            {
                warn?.Invoke(key,
                    $"Failed to re-encode ExtensionObject TypeId={key} body as binary: {ex.Message}");
                return Array.Empty<byte>();
            }
        }

        private byte[] ConvertValueToBytes(object? value, string dataType)
        {
            if (value == null)
                return Array.Empty<byte>();

            switch (dataType.ToUpper())
            {
                case "BOOLEAN":
                    return BitConverter.GetBytes(Convert.ToBoolean(value));
                case "SBYTE":
                    return new[] { (byte)Convert.ToSByte(value) };
                case "BYTE":
                    return new[] { Convert.ToByte(value) };
                case "INT16":
                    return BitConverter.GetBytes(Convert.ToInt16(value));
                case "UINT16":
                    return BitConverter.GetBytes(Convert.ToUInt16(value));
                case "INT32":
                    return BitConverter.GetBytes(Convert.ToInt32(value));
                case "UINT32":
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case "INT64":
                    return BitConverter.GetBytes(Convert.ToInt64(value));
                case "UINT64":
                    return BitConverter.GetBytes(Convert.ToUInt64(value));
                case "FLOAT32":
                case "FLOAT":
                    return BitConverter.GetBytes(Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture));
                case "FLOAT64":
                case "DOUBLE":
                    return BitConverter.GetBytes(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
                case "STRING":
                    return System.Text.Encoding.UTF8.GetBytes(value.ToString() ?? "");
                default:
                    return System.Text.Encoding.UTF8.GetBytes(value.ToString() ?? "");
            }
        }

        private object ConvertBytesToValue(byte[] data, string dataType)
        {
            switch (dataType.ToUpper())
            {
                case "BOOLEAN":
                case "BOOL":
                    // Reads from offset 0. Extra bytes are ignored, and too few bytes for the
                    // type, such as fewer than 4 for INT32, throw.
                    return BitConverter.ToBoolean(data, 0);
                case "SBYTE":
                    return (sbyte)data[0];
                case "BYTE":
                    return data[0];
                case "INT16":
                    return BitConverter.ToInt16(data, 0);
                case "UINT16":
                    return BitConverter.ToUInt16(data, 0);
                case "INT32":
                    return BitConverter.ToInt32(data, 0);
                case "UINT32":
                    return BitConverter.ToUInt32(data, 0);
                case "INT64":
                    return BitConverter.ToInt64(data, 0);
                case "UINT64":
                    return BitConverter.ToUInt64(data, 0);
                case "FLOAT32":
                case "FLOAT":
                    return BitConverter.ToSingle(data, 0);
                case "FLOAT64":
                case "DOUBLE":
                    return BitConverter.ToDouble(data, 0);
                case "STRING":
                    // Unknown type names write the data as a UTF-8 string.
                    return System.Text.Encoding.UTF8.GetString(data);
                default:
                    return System.Text.Encoding.UTF8.GetString(data);
            }
        }
    }
}
