/*
 * Connects to an OPC UA server through one client session and exposes it as an IOTAdapter that
 * reads and writes tag values as byte arrays. ConnectAsync builds the client configuration and
 * certificate stores, installs a supplied or stored application certificate, picks an endpoint,
 * creates the session, and installs it only if no newer connect or disconnect has advanced the
 * session generation under _connectionLock. The read and write methods take a snapshot of the
 * session under that lock and convert values to and from bytes. They also count consecutive
 * failures, which, together with keep-alive status, decide IsConnected. An address is either a
 * NodeId string or a slash-separated browse path; browse paths are translated on the server and
 * cached until the next successful connect.
 */
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Routes.Structural;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Holds one session at a time. Every swap of _session goes through DetachSession or
    /// TryInstallSession, both under _connectionLock, so a stale connect attempt can be told apart
    /// from the current one by its generation number.
    /// </summary>
    public class OpcUaAdapter : IOTAdapter
    {
        /// <summary>
        /// The installed session, or null while disconnected or between a detach and a successful
        /// install. Callers outside the lock work on a snapshot, which can be torn down under them
        /// at any time.
        /// </summary>
        private ISession? _session;
        /// <summary>
        /// Set by each ConnectAsync once its configuration validates. GetUserIdentity and
        /// GetActiveCertificateThumbprints read the application certificate through it.
        /// </summary>
        private ApplicationInstance? _application;
        private readonly OpcUaConfig _config;
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Shared throttle for "not connected" and connection-issue warnings in ReadAsync and
        /// ReadManyAsync, so at most one such warning is logged per 30 seconds. A successful
        /// connect resets it to MinValue, so the first failure afterwards is logged at once.
        /// </summary>
        private DateTime _lastConnectionErrorLog = DateTime.MinValue;
        private readonly TimeSpan _connectionErrorLogInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Stamped by successful reads and by a successful connect.
        /// </summary>
        private DateTime _lastSuccessfulRead = DateTime.UtcNow;
        /// <summary>
        /// Incremented by every DetachSession. A connect keeps the value it received and presents
        /// it to TryInstallSession. For example, connect A gets 5 and stalls in CreateAsync, then
        /// connect B detaches and gets 6. When A's session finally arrives, 5 differs from 6, so
        /// A's session is torn down instead of replacing B's.
        /// </summary>
        private long _sessionGeneration;
        /// <summary>
        /// Maps a full browse path to its resolved NodeId. Only successful translations are stored,
        /// because a throwing factory adds nothing. The whole map is cleared on each successful
        /// connect, since the server's node ids may differ after reconnecting.
        /// </summary>
        private readonly ConcurrentDictionary<string, NodeId> _browsePathCache = new();
        /// <summary>
        /// Copied from the configuration once, at construction. When true, every address is treated
        /// as a browse path relative to BrowseRootPath unless it already starts with Root/ or
        /// Objects/.
        /// </summary>
        private bool _useBrowsePath;
        private readonly string _routeName;
        /// <summary>
        /// Incremented by timeouts, torn-down sessions and errors classified as connection issues.
        /// It is reset to zero by any successful read or connect. Once it reaches 3, IsConnected
        /// reports false.
        /// </summary>
        private int _consecutiveReadErrors;
        /// <summary>
        /// Volatile because the keep-alive callback sets it on a library thread, while the read and
        /// write paths test it without taking the lock. Only DetachSession and a successful connect
        /// clear it.
        /// </summary>
        private volatile bool _keepAliveFailed;
        /// <summary>
        /// Keeps the exact delegate instance that was subscribed, so DetachSession can unsubscribe
        /// that same instance from the old session.
        /// </summary>
        private KeepAliveEventHandler? _keepAliveHandler;
        // Tags whose NodeId has returned a BAD StatusCode in a recent bulk read.  The first occurrence is logged
        // at Warning level; subsequent occurrences for the same NodeId are suppressed for _badNodeLogInterval.
        private readonly ConcurrentDictionary<string, DateTime> _lastBadNodeLog = new();
        private readonly TimeSpan _badNodeLogInterval = TimeSpan.FromMinutes(5);
        // The bulk-read bad-tag summary is logged at most once per _bulkSummaryLogInterval instead of once per cycle.
        private DateTime _lastBulkSummaryLog = DateTime.MinValue;
        private readonly TimeSpan _bulkSummaryLogInterval = TimeSpan.FromMinutes(1);

        public string ProtocolName => "OPC UA";

        /// <summary>
        /// True only when a session is installed, no keep-alive failure is flagged, fewer than
        /// three consecutive read errors have been counted, and the session reports Connected and
        /// not Disposed. Everything is evaluated under _connectionLock, so the answer is consistent
        /// with a single session.
        /// </summary>
        public bool IsConnected
        {
          get
          {
            lock (_connectionLock)
            {
              if (_session == null)
              {
                return false;
              }

              if (_keepAliveFailed)
              {
                return false;
              }

              // If we've had too many consecutive read errors recently, consider connection broken
              if (_consecutiveReadErrors >= 3)
              {
                return false;
              }

              // Check if session's communication state shows valid connection.
              // Don't dereference _session outside the lock: a concurrent connect or disconnect could detach
              // and dispose it in between the null check and use.
              try
              {
                // If reading these properties throws, for instance on a session being disposed
                // concurrently, the catch below treats that as disconnected rather than letting
                // the exception reach the caller.
                return _session.Connected && !_session.Disposed;
              }
              catch
              {
                return false;
              }
            }
          }
        }

        /// <summary>
        /// Throws ArgumentNullException when config is null. With the default empty routeName, log
        /// entries are tagged plain "OpcUaAdapter".
        /// </summary>
        public OpcUaAdapter(OpcUaConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
            _useBrowsePath = config.UseBrowsePath;
        }

        /// <summary>
        /// Produces the source tag used in every log entry. For example, routeName "Line1" gives
        /// "OpcUaAdapter (Line1)", and an empty routeName gives "OpcUaAdapter".
        /// </summary>
        private string GetLogName()
        {
            return string.IsNullOrEmpty(_routeName) ? "OpcUaAdapter" : $"OpcUaAdapter ({_routeName})";
        }

        /// <summary>
        /// Returns true only when a session was created, installed for this attempt's generation
        /// and reports Connected. Cancellation returns false silently. A superseded attempt or an
        /// unconnected session also returns false. Any other exception is logged and turned into
        /// false, so callers decide about retries from the boolean alone.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Checked before anything is detached, so a call cancelled on entry leaves the
                // current session in place.
                cancellationToken.ThrowIfCancellationRequested();

                // Advance the session generation before doing any work, so an attempt still awaiting CreateAsync
                // from an earlier (timed-out) connect can no longer install its session once this one wins.
                long generation = await ReplaceSessionForConnectAsync().ConfigureAwait(false);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success , GetLogName(), "ConnectAsync",
                    $"Attempting to connect to OPC UA server at {_config.EndpointUrl}");

                // The own, issuer, trusted and rejected directory stores below are all subfolders
                // of this one root.
                var pkiBase = ResolvePkiBase(_config.PkiDir);

                // Create application configuration with operation timeout from config
                var appConfig = new ApplicationConfiguration
                {
                    ApplicationName = "CalrorelBroker_OpcUaClient",
                    ApplicationUri = $"urn:{Dns.GetHostName()}:CalrorelBroker_OpcUaClient",
                    ApplicationType = ApplicationType.Client,
                    SecurityConfiguration = new SecurityConfiguration
                    {
                        AutoAcceptUntrustedCertificates = _config.AutoAcceptUntrustedCertificates,
                        SuppressNonceValidationErrors = _config.SuppressNonceValidationErrors,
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
                        RejectedCertificateStore = new CertificateStoreIdentifier
                        {
                            StorePath = $"{pkiBase}/rejected",
                            StoreType = "Directory"
                        }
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

                // The user-supplied client certificate has to be installed BEFORE ValidateAsync, which triggers
                // certificate loading.
                try
                {
                    // An exception from this call is logged here and then rethrown. The outer
                    // general catch logs it again and returns false, so a bad configured
                    // certificate aborts the connect.
                    await ApplyApplicationInstanceCertificateAsync(appConfig, _config);
                }
                catch (Exception certEx)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                        $"Failed to load configured client certificate '{_config.ClientCertPath}': {certEx.Message}");
                    throw;
                }

                // Validate application configuration BEFORE creating the application instance
                await appConfig.ValidateAsync(ApplicationType.Client);
                // Observe the token right away so a cancelled connect abandons here rather than going on to
                // server discovery.
                cancellationToken.ThrowIfCancellationRequested();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    "Application configuration validated");

                // Create application instance with validated configuration
                _application = new ApplicationInstance
                {
                    ApplicationConfiguration = appConfig
                };

                // Ensure application certificate exists
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    "Checking/creating application certificate...");

                // Stays false when the check throws. The connect goes on anyway and only logs that
                // the connection may fail.
                bool haveAppCertificate = false;
                try
                {
                    // AsTask turns the returned ValueTask into a Task so
                    // AwaitWithCancellationAsync can race it against the token.
                    var task = _application.CheckApplicationInstanceCertificatesAsync(false, 0).AsTask();
                    haveAppCertificate = await AwaitWithCancellationAsync(task, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception checkEx)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                        $"Certificate check failed: {checkEx.Message}. Continuing without application certificate.");
                }

                if (haveAppCertificate)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                        "Application certificate ready");
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                        "Application certificate could not be created. Connection may fail.");
                }

                // Set up certificate validation callback AFTER validation
                if (_config.AutoAcceptUntrustedCertificates)
                {
                    // With auto-accept enabled, every validation event raised by this
                    // configuration's certificate validator is marked accepted.
                    appConfig.CertificateValidator.CertificateValidation += (s, e) =>
                    {
                        e.Accept = true;
                    };
                }

                // Discover and select appropriate endpoint.
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    $"Starting endpoint discovery at {_config.EndpointUrl}...");

                // Any discovery failure comes back as the None/None fallback description rather
                // than as an exception, so only cancellation can interrupt this step.
                var endpointDescription = await AwaitWithCancellationAsync(
                    DiscoverAndSelectEndpointAsync(_config.EndpointUrl), cancellationToken).ConfigureAwait(false);
                // The race above returns the result whenever the task finishes first, even if the
                // token is cancelled just after. Checking again here keeps a cancelled connect
                // from going on to session creation.
                cancellationToken.ThrowIfCancellationRequested();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    $"Endpoint selected: SecurityMode={endpointDescription.SecurityMode}, SecurityPolicy={endpointDescription.SecurityPolicyUri}");

                // This can throw BadSecurityPolicyRejected. That happens when security is
                // requested but the chosen endpoint is None/None, which includes the fallback
                // description from a failed discovery. The outer catch logs it and returns false.
                ApplyRequestedSecurityToEndpoint(endpointDescription);

                // Create endpoint configuration
                var endpointConfiguration = EndpointConfiguration.Create(appConfig);
                // Timeout is in milliseconds, the same value used for
                // TransportQuotas.OperationTimeout and for each read or write deadline.
                endpointConfiguration.OperationTimeout = _config.Timeout;

                // Create user identity
                var userIdentity = GetUserIdentity();

                // Create session with clear log message
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    $"Creating OPC UA session (operationTimeout={_config.Timeout}ms, sessionTimeout={_config.SessionTimeout}ms, keepAlive={_config.KeepAliveInterval}ms)...");

                var factory = DefaultSessionFactory.Instance;
                var configuredEndpoint = new ConfiguredEndpoint(null, endpointDescription, endpointConfiguration);

                // CreateAsync gets CancellationToken.None, so session creation itself is never
                // cancelled. Cancellation is handled by racing it below and by disposing whatever
                // it produces after the caller gave up.
                var createTask = factory.CreateAsync(
                    appConfig,
                    configuredEndpoint,
                    false, // updateBeforeConnect
                    false, // checkDomain
                    "CalrorelBroker_Session",
                    (uint)_config.SessionTimeout,
                    userIdentity,
                    null, // preferredLocales
                    CancellationToken.None);

                ISession session;
                try
                {
                  // If the token wins the race, createTask keeps running and its session is handed
                  // to DisposeWhenCompleted in the catch below.
                  session = await AwaitWithCancellationAsync(createTask, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                  // A timed-out attempt can still finish CreateAsync later and would otherwise leak the
                  // session. DisposeWhenCompleted closes-and-disposes it the moment it lands; the install
                  // gate below covers the cancellation arriving after the session was created.
                  DisposeWhenCompleted(createTask, CloseTimeoutMs);
                  throw;
                }

                // Fails when another connect or a disconnect has advanced the generation, or when
                // the token was cancelled after CreateAsync finished.
                if (!TryInstallSession(session, generation, cancellationToken))
                {
                    // Superseded while CreateAsync was in flight: another connect owns _session, so the
                    // session this (timed-out/cancelled) attempt finally created must not be installed.
                    ObserveTeardown(
                        TeardownSessionAsync(session, "ConnectAsync"),
                        "ConnectAsync");
                    // Returns without logging; the newer attempt that won owns the session and
                    // does its own reporting.
                    return false;
                }

                // The session stays installed in _session even when it is not connected.
                // IsConnected then reports false, and the next ConnectAsync detaches it and tears
                // it down.
                if (session.Connected)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                        $"Successfully connected to OPC UA server at {_config.EndpointUrl}");
                    // Clearing all failure state here lets IsConnected report true again
                    // immediately, and lets the first later failure be logged without waiting out
                    // the throttle.
                    _lastConnectionErrorLog = DateTime.MinValue; // Reset on successful connection
                    _consecutiveReadErrors = 0; // Reset error count on successful connection
                    _keepAliveFailed = false;
                    _lastSuccessfulRead = DateTime.UtcNow; // Reset last successful read time
                    _browsePathCache.Clear(); // Clear cache on successful reconnect in case structure changed
                    return true;
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Error , Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                        $"Failed to establish session with OPC UA server at {_config.EndpointUrl}");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation raised by the token checks and by
                // AwaitWithCancellationAsync; the caller asked for it, so nothing is logged.
                return false;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error , Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                    $"Exception during connection to {_config.EndpointUrl}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// When the token cannot be cancelled, this is a plain await. Otherwise the task is raced
        /// against an infinite delay bound to the token. If the task finishes first, its result is
        /// returned or its exception rethrown. If the delay finishes first, that can only be
        /// because the token was cancelled, so OperationCanceledException is thrown.
        /// </summary>
        private static async Task<T> AwaitWithCancellationAsync<T>(Task<T> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled)
            {
                return await task.ConfigureAwait(false);
            }

            // Race the task against the token; when the token wins the task is left running and its result
            // is never observed.
            var delayTask = Task.Delay(System.Threading.Timeout.InfiniteTimeSpan, cancellationToken);

            var winner = await Task.WhenAny(task, delayTask).ConfigureAwait(false);
            if (winner != task)
            {
                // The delay task completes only when the token is cancelled, so reaching this
                // branch always throws.
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The task has completed here; awaiting it returns its result or rethrows its own
            // exception.
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Thumbprints of every certificate involved in the current connection:
        /// the application certificate advertised in OpenSecureChannel, and the server certificate pinned on
        /// the endpoint.
        /// </summary>
        public IReadOnlyList<string> GetActiveCertificateThumbprints()
        {
            // Holds zero, one or two entries. A thumbprint already present, compared
            // case-insensitively, is not added twice.
            var thumbprints = new List<string>();

            ISession? session;
            lock (_connectionLock)
            {
                session = _session;
            }

            // A connect that never produced a session has nothing to report.
            if (session == null || !IsConnected)
            {
                return thumbprints;
            }

            // This is the certificate held by the configuration of the most recent ConnectAsync. A
            // null anywhere in the chain adds nothing.
            X509Certificate2? applicationCertificate = _application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate;
            AddThumbprint(thumbprints, applicationCertificate?.Thumbprint);

            try
            {
                // The server certificate is stored as DER bytes on the endpoint description. It is
                // loaded only to read its thumbprint and is disposed at the end of this block.
                byte[]? serverCertificateBytes = session.ConfiguredEndpoint?.Description?.ServerCertificate;
                if (serverCertificateBytes is { Length: > 0 })
                {
                    using X509Certificate2 serverCertificate = X509CertificateLoader.LoadCertificate(serverCertificateBytes);
                    AddThumbprint(thumbprints, serverCertificate.Thumbprint);
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged without awaiting, and the list still returns whatever
                // application thumbprint was collected.
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    GetLogName(),
                    "GetActiveCertificateThumbprints",
                    $"Could not read the negotiated server certificate: {ex.Message}");
            }

            return thumbprints;
        }

        /// <summary>
        /// Skips null or empty values and values already present under ordinal case-insensitive
        /// comparison. For example, "AB12" followed by "ab12" leaves one entry.
        /// </summary>
        private static void AddThumbprint(List<string> thumbprints, string? thumbprint)
        {
            if (!string.IsNullOrEmpty(thumbprint) &&
                !thumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
            {
                thumbprints.Add(thumbprint);
            }
        }

        /// <summary>
        /// Detaching advances the generation, so any connect still inside CreateAsync can no longer
        /// install its session. The generation value itself is not needed here.
        /// </summary>
        public Task DisconnectAsync()
        {
            // Detach first so concurrent accessors see "no session" immediately, then close
            // asynchronously with a bounded wait.
            return TeardownSessionAsync(DetachSession(out _), "DisconnectAsync");
        }

        // Bound for a graceful CloseSession. Deliberately short: a close that has not answered by now
        // belongs to a dead connection.
        internal int CloseTimeoutMs => Math.Clamp(_config.Timeout, 1000, 5000);

        /// <summary>
        /// Installs the session only if the caller's generation is still current and its token is
        /// not cancelled. On success it sets the keep-alive interval and subscribes the handler
        /// inside the same lock, so DetachSession always finds the handler that belongs to the
        /// installed session.
        /// </summary>
        internal bool TryInstallSession(ISession session, long generation, CancellationToken cancellationToken)
        {
            lock (_connectionLock)
            {
                // A newer connect or disconnect has advanced the generation, or this attempt was cancelled.
                if (generation != _sessionGeneration || cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                _session = session;
                session.KeepAliveInterval = _config.KeepAliveInterval;
                _keepAliveHandler = OnSessionKeepAlive;
                session.KeepAlive += _keepAliveHandler;
                return true;
            }
        }

        /// <summary>
        /// Locked read of the generation counter, giving a value consistent with concurrent
        /// DetachSession calls.
        /// </summary>
        internal long CurrentSessionGeneration
        {
            get
            {
                lock (_connectionLock)
                {
                    return _sessionGeneration;
                }
            }
        }

        /// <summary>
        /// Detaches and tears down the previous session before the new connect does any work, and
        /// returns the new generation. The connect must present that value to TryInstallSession.
        /// Awaiting the teardown means the old session is closed, or its bounded close has timed
        /// out, before discovery starts.
        /// </summary>
        internal async Task<long> ReplaceSessionForConnectAsync()
        {
            var previous = DetachSession(out long generation);
            await TeardownSessionAsync(previous, "ConnectAsync").ConfigureAwait(false);
            return generation;
        }

        /// <summary>
        /// Fire-and-forget observation of a teardown task. The continuation runs only if the task
        /// faults, and it logs the base exception's message. This keeps a discarded task's
        /// exception observed.
        /// </summary>
        private void ObserveTeardown(Task teardown, string operation)
        {
            _ = teardown.ContinueWith(
                t => Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), operation,
                    "Error tearing down OPC UA session: " + t.Exception?.GetBaseException().Message),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        /// <summary>
        /// In one locked step: takes the current session, clears the field, advances the
        /// generation, unsubscribes the keep-alive handler and clears the keep-alive flag.
        /// Unsubscribe errors are ignored. The old session is returned so the caller can close it
        /// outside the lock, where a slow close cannot block other callers.
        /// </summary>
        private ISession? DetachSession(out long generation)
        {
            lock (_connectionLock)
            {
                var previous = _session;
                _session = null;
                generation = ++_sessionGeneration;

                if (previous != null && _keepAliveHandler != null)
                {
                    try
                    {
                        previous.KeepAlive -= _keepAliveHandler;
                    }
                    catch
                    {
                    }
                }

                _keepAliveHandler = null;
                _keepAliveFailed = false;
                return previous;
            }
        }

        /// <summary>
        /// A null session is a no-op. Close errors, including the TimeoutException from
        /// CloseBoundedAsync, are logged and not rethrown. Dispose runs in finally with its
        /// exceptions swallowed, so the session is disposed whether or not the close succeeded.
        /// </summary>
        private async Task TeardownSessionAsync(ISession? session, string operation)
        {
            if (session == null)
            {
                return;
            }

            try
            {
                await CloseBoundedAsync(session, CloseTimeoutMs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), operation,
                    $"Error closing OPC UA session: {ex.Message}");
            }
            finally
            {
                try
                {
                    session.Dispose();
                }
                catch
                {
                }
            }
        }

        // Close the session gracefully, but wait at most timeoutMs; the token source aborts the close
        // once the budget runs out.
        internal static async Task CloseBoundedAsync(ISession session, int timeoutMs)
        {
            // A session that already reports disconnected skips the close. The caller still
            // disposes it.
            if (!session.Connected)
            {
                return;
            }

            // The token cancels CloseAsync after timeoutMs, and WaitAsync below applies the same
            // bound independently. For example, with timeoutMs 3000, the wait ends at 3 s even if
            // CloseAsync ignores its token.
            using var cts = new CancellationTokenSource(timeoutMs);
            Task<StatusCode> close = session.CloseAsync(timeoutMs, cts.Token);

            try
            {
                // If CloseAsync completes within the budget, its own exception, if any, propagates
                // unchanged. Only the expiry of the wait leads to the catch below.
                await close.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // CloseAsync can still finish later; keep its eventual exception observed without waiting for it.
                _ = close.ContinueWith(
                    t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);

                // TeardownSessionAsync logs this message as a warning, and DisposeWhenCompleted
                // swallows it.
                throw new TimeoutException($"OPC UA CloseSession did not complete within {timeoutMs} ms");
            }
        }

        // A connect attempt that is cancelled or times out can still be inside CreateAsync, and that in-flight
        // session surfaces later with the caller no longer listening. Nothing else holds a reference to it, so
        // close and dispose it the moment it lands. The returned task does not throw.
        internal static Task DisposeWhenCompleted(Task<ISession> createTask, int closeTimeoutMs = 5000)
        {
            // The continuation runs whatever the outcome of createTask. Unwrap turns the resulting
            // Task<Task> into one task that finishes after the orphan has been closed and
            // disposed. Errors from close and dispose are swallowed, so awaiting the returned task
            // does not throw.
            return createTask.ContinueWith(
                async t =>
                {
                    // Result is read only after RanToCompletion, so reading it cannot throw. A
                    // faulted or cancelled creation leaves nothing to dispose.
                    if (t.Status != TaskStatus.RanToCompletion || t.Result == null)
                    {
                        _ = t.Exception; // the creation itself faulted or was cancelled - observe it
                        return;
                    }

                    var orphan = t.Result;

                    try
                    {
                        await CloseBoundedAsync(orphan, closeTimeoutMs).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    try
                    {
                        orphan.Dispose();
                    }
                    catch
                    {
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.RunContinuationsAsynchronously,
                TaskScheduler.Default).Unwrap();
        }


        /// <summary>
        /// Returns the current reference under the lock. Callers then use it without the lock, so
        /// it can be detached and disposed while they are using it; SessionTornDown classifies the
        /// errors that follow.
        /// </summary>
        private ISession? SnapshotSession()
        {
            lock (_connectionLock)
            {
                return _session;
            }
        }

        // Requests throw ObjectDisposedException / OperationCanceledException when a concurrent connect or
        // disconnect tore down the session. Those tear-downs are transient, so surface them as IO-connection
        // failures.
        private Exception? SessionTornDown(Exception ex, ISession session, CancellationTokenSource cts)
        {
            // Counts as torn down when any of these holds: the session was disposed, a
            // cancellation came from somewhere other than this request's own timeout, the session
            // is no longer the installed one, or the session reports Disposed. The result wraps
            // the original exception in an IOException. Null means the caller handles the error
            // normally.
            if (ex is ObjectDisposedException ||
                (ex is OperationCanceledException && !cts.IsCancellationRequested) ||
                !ReferenceEquals(session, _session) ||
                session.Disposed)
            {
                return new IOException("OPC UA session was closed or replaced during the request: " + ex.Message, ex);
            }

            return null;
        }

        /// <summary>
        /// Only sets the failure flag on a Bad status. A later good keep-alive does not clear it;
        /// only DetachSession or a successful connect does. Until then, reads and writes fail fast
        /// and IsConnected reports false.
        /// </summary>
        private void OnSessionKeepAlive(ISession session, KeepAliveEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (ServiceResult.IsBad(e.Status))
            {
                _keepAliveFailed = true;
                _ = Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    GetLogName(),
                    nameof(OnSessionKeepAlive),
                    $"OPC UA keep-alive failed: {e.Status}. Session will be reconnected.");
            }
        }

        /// <summary>
        /// Fails fast with IOException when no usable session is available. Otherwise it reads the
        /// Value attribute of one node within the configured timeout and converts the value through
        /// ConvertOpcUaValueToBytes. A successful read resets the consecutive error count; failures
        /// are classified and counted in the catch blocks.
        /// </summary>
        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            var session = SnapshotSession();
            if (session == null || !session.Connected || session.Disposed || _keepAliveFailed)
            {
                // Only log warning periodically to avoid log spam
                if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                {
                    _lastConnectionErrorLog = DateTime.UtcNow;
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                        $"Cannot read - OPC UA session is not connected. Reconnection will be attempted automatically.");
                }
                throw new IOException("OPC UA session is not connected");
            }

            // Timeout is in milliseconds. This source's cancellation is what the timeout filter
            // below tests, which separates this request's deadline from a cancellation caused by a
            // torn-down session.
            using var cts = new CancellationTokenSource(_config.Timeout);
            try
            {
                // May translate a browse path against the server the first time that path is seen.
                // A translation failure lands in the general catch below.
                var nodeId = ParseNodeId(address);

                var dataValue = await session.ReadValueAsync(nodeId, cts.Token).ConfigureAwait(false);

                // A Bad StatusCode becomes an exception, so it goes through the same
                // classification and logging as transport errors instead of producing bytes.
                if (StatusCode.IsBad(dataValue.StatusCode))
                {
                    throw new ServiceResultException(dataValue.StatusCode.Code,
                        $"Read failed with status: {dataValue.StatusCode}");
                }

                // Convert the value to bytes
                var value = dataValue.Value;

                // Convert based on the value type
                var result = ConvertOpcUaValueToBytes(value);
                
                // Update successful read tracking
                _consecutiveReadErrors = 0;
                _lastSuccessfulRead = DateTime.UtcNow;
                
                return result;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Reached only when this request's own deadline fired. It counts as a read error
                // and is rethrown as a TimeoutException.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                    $"OPC UA read timed out after {_config.Timeout}ms for NodeId {address}");
                _consecutiveReadErrors++;
                throw new TimeoutException($"OPC UA read operation timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                // The torn-down check runs first, so an error caused by a concurrent reconnect is
                // counted and rethrown as IOException, without the connection-issue logging below.
                var tornDown = SessionTornDown(ex, session, cts);
                if (tornDown != null)
                {
                    _consecutiveReadErrors++;
                    throw tornDown;
                }

                // Update error tracking for connection issues
                bool isConnectionIssue = OTRouteBase.IsConnectionError(ex) ||
                                         !session.Connected ||
                                         _keepAliveFailed;
                
                // Connection issues increase the counter, and three in a row make IsConnected
                // false. Errors not classified as connection issues are logged every time and
                // leave the counter unchanged.
                if (isConnectionIssue)
                {
                    _consecutiveReadErrors++;
                    
                    // Only log connection errors periodically to avoid log spam
                    if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                    {
                        _lastConnectionErrorLog = DateTime.UtcNow;
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                            $"Connection issue while reading NodeId {address}: {ex.Message}. Consecutive errors: {_consecutiveReadErrors}. Reconnection will be attempted automatically.");
                    }
                }
                else
                {
                    // Non-connection errors, log immediately
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                        $"Error reading from NodeId {address}: {ex.Message}");
                }

                // Rethrows the original exception, not a wrapper, so callers see the OPC UA status
                // or transport error directly.
                throw;
            }
        }

        /// <summary>
        /// Reads many values in a single OPC UA ReadRequest. Returns one byte[] per input, in the same order;
        /// entries whose StatusCode is Bad come back as null so the caller can publish them as BAD
        /// instead of stamping the tag with a default of 0.
        /// </summary>
        public async Task<byte[][]> ReadManyAsync(IReadOnlyList<(string Address, int Length, string AddressType)> reads)
        {
            // Null or empty input returns an empty array without checking the session or calling
            // the server.
            if (reads == null || reads.Count == 0) return System.Array.Empty<byte[]>();

            var session = SnapshotSession();
            // Same fast-fail gate as ReadAsync, sharing its 30-second warning throttle.
            if (session == null || !session.Connected || session.Disposed || _keepAliveFailed)
            {
                if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                {
                    _lastConnectionErrorLog = DateTime.UtcNow;
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync",
                        $"Cannot read - OPC UA session is not connected. Reconnection will be attempted automatically.");
                }
                throw new IOException("OPC UA session is not connected");
            }

            var nodesToRead = new ReadValueIdCollection(reads.Count);
            foreach (var (address, _, _) in reads)
            {
                NodeId nodeId;
                try
                {
                    // The catch also covers browse-path translation failures thrown from
                    // ParseNodeId.
                    nodeId = ParseNodeId(address);
                }
                catch
                {
                    // An address that cannot be resolved reads back as Bad, so only this tag is marked BAD.
                    nodeId = NodeId.Null;
                }

                nodesToRead.Add(new ReadValueId
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.Value
                });
            }

            using var cts = new CancellationTokenSource(_config.Timeout);
            try
            {
                // One request carries every node. A maxAge of 0 asks the server for current values
                // rather than cached ones, and source timestamps are requested.
                var readResponse = await session.ReadAsync(
                    null,
                    0,
                    TimestampsToReturn.Source,
                    nodesToRead,
                    cts.Token).ConfigureAwait(false);

                var results = readResponse.Results;
                // A count mismatch is thrown and then handled in the general catch below, so no
                // partial or misaligned result ever reaches the caller.
                if (results == null || results.Count != reads.Count)
                {
                    throw new InvalidOperationException(
                        $"OPC UA bulk read returned {results?.Count ?? 0} results for {reads.Count} requests");
                }

                // output[i] always corresponds to reads[i]. A null entry marks a Bad status, while
                // an empty array marks a good read whose value was null.
                var output = new byte[reads.Count][];
                int badCount = 0;
                var now = DateTime.UtcNow;
                for (int i = 0; i < reads.Count; i++)
                {
                    var dataValue = results[i];
                    // A Bad result must NOT fail the whole batch: mark this one null and let every other
                    // tag land.
                    if (StatusCode.IsBad(dataValue.StatusCode))
                    {
                        output[i] = null;
                        badCount++;
                        // Rate-limit per-tag warnings: the first occurrence of a NodeId is logged, then we
                        // suppress repeats for _badNodeLogInterval.
                        var nodeKey = reads[i].Address;
                        // The throttle is keyed by the address string, not by the resolved NodeId.
                        // For example, a tag that is bad at t=0 is logged, a repeat at t=3 min is
                        // suppressed, and one at t=6 min is logged again because 6 min exceeds the
                        // 5-minute interval.
                        DateTime lastLogged = _lastBadNodeLog.TryGetValue(nodeKey, out var t) ? t : DateTime.MinValue;
                        if (now - lastLogged > _badNodeLogInterval)
                        {
                            _lastBadNodeLog[nodeKey] = now;
                            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync",
                                $"OPC UA tag '{nodeKey}' returned bad status {dataValue.StatusCode}. " +
                                $"Other tags in this read continue to publish; only this one is marked BAD. " +
                                $"(Suppressing further warnings for this NodeId for {_badNodeLogInterval.TotalMinutes:F0} minutes.)");
                        }
                        continue;
                    }
                    var rawValue = dataValue.Value;
                    // Returns an empty array rather than null here, so a good read of a null value
                    // is not mistaken for a Bad tag.
                    output[i] = rawValue == null ? Array.Empty<byte>() : ConvertOpcUaValueToBytes(rawValue);
                }

                // Reset even when every tag came back Bad: the request itself succeeded, so the
                // connection counts as healthy.
                _consecutiveReadErrors = 0;
                _lastSuccessfulRead = now;

                // Surface the aggregate bad-tag count once per interval rather than once per bulk cycle.
                if (badCount > 0 && now - _lastBulkSummaryLog > _bulkSummaryLogInterval)
                {
                    _lastBulkSummaryLog = now;
                    int goodCount = reads.Count - badCount;
                    _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ReadManyAsync",
                        $"Bulk read OK: {goodCount}/{reads.Count} tags returned values, {badCount} marked BAD this cycle.");
                }

                return output;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Same timeout handling as ReadAsync: counted as a read error and rethrown as
                // TimeoutException. The tag count is included in the log.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync",
                    $"OPC UA bulk read timed out after {_config.Timeout}ms ({reads.Count} tags)");
                _consecutiveReadErrors++;
                throw new TimeoutException($"OPC UA bulk read timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                var tornDown = SessionTornDown(ex, session, cts);
                if (tornDown != null)
                {
                    _consecutiveReadErrors++;
                    throw tornDown;
                }

                // Unlike ReadAsync, errors that are not connection issues are not logged here;
                // they are only rethrown.
                bool isConnectionIssue = OTRouteBase.IsConnectionError(ex) || !session.Connected || _keepAliveFailed;
                if (isConnectionIssue)
                {
                    _consecutiveReadErrors++;
                    if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                    {
                        _lastConnectionErrorLog = DateTime.UtcNow;
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync",
                            $"Connection issue during bulk read ({reads.Count} tags): {ex.Message}. Consecutive errors: {_consecutiveReadErrors}. Reconnection will be attempted automatically.");
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Uses the same fast-fail gate as the reads, but without log throttling. It converts the
        /// bytes to a typed value according to addressType and writes the Value attribute of one
        /// node. A write never changes the consecutive read error count or IsConnected.
        /// </summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            var session = SnapshotSession();
            if (session == null || !session.Connected || session.Disposed || _keepAliveFailed)
            {
                throw new IOException("OPC UA session is not connected");
            }

            using var cts = new CancellationTokenSource(_config.Timeout);
            try
            {
                var nodeId = ParseNodeId(address);
                // Throws when data is too short for the requested type, for example an empty array
                // for "BYTE" or two bytes for "INT32". The catch below logs that like any other
                // write error.
                var value = ConvertBytesToValue(data, addressType);

                // Create a write value
                var writeValue = new WriteValue
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.Value,
                    Value = new DataValue(new Variant(value))
                };

                var writeRequest = new WriteValueCollection { writeValue };

                var session2 = session;
                var writeResponse = await session2.WriteAsync(
                    null,
                    writeRequest,
                    cts.Token).ConfigureAwait(false);

                // The request holds exactly one WriteValue, so Results[0] is its status.
                if (StatusCode.IsBad(writeResponse.Results[0]))
                {
                    throw new ServiceResultException(writeResponse.Results[0].Code,
                        $"Write failed with status: {writeResponse.Results[0]}");
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync",
                    $"OPC UA write timed out after {_config.Timeout}ms for NodeId {address}");
                throw new TimeoutException($"OPC UA write operation timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                // Every write exception is logged before classification, including those later
                // rewrapped as IOException because of a torn-down session.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync",
                    $"Error writing to NodeId {address}: {ex.Message}");
                var tornDown = SessionTornDown(ex, session, cts);
                if (tornDown != null)
                {
                    throw tornDown;
                }
                throw;
            }
        }

        /// <summary>
        /// Does nothing when security is off or the policy is None. Otherwise it rejects a
        /// None/None endpoint, which includes the fallback from a failed discovery. On any other
        /// endpoint it overwrites the policy URI and mode with the configured ones, even when
        /// discovery's fallback chose an endpoint that did not match them.
        /// </summary>
        private void ApplyRequestedSecurityToEndpoint(EndpointDescription endpointDescription)
        {
            if (!_config.UseSecurity || _config.SecurityPolicy == OpcUaSecurityPolicy.None)
            {
                return;
            }

            bool discoveredNoneNone =
                endpointDescription.SecurityMode == MessageSecurityMode.None &&
                endpointDescription.SecurityPolicyUri == SecurityPolicies.None;

            if (discoveredNoneNone)
            {
                throw new ServiceResultException(
                    StatusCodes.BadSecurityPolicyRejected,
                    $"Server at {_config.EndpointUrl} does not offer " +
                    $"{_config.SecurityPolicy}/{_config.MessageSecurity}. " +
                    "Set WITH USE_SECURITY false for None/None servers, " +
                    "or enable matching security on the server.");
            }

            // Request the security policy and message security mode selected in the configuration.
            endpointDescription.SecurityPolicyUri = GetSecurityPolicyUri(_config.SecurityPolicy);
            endpointDescription.SecurityMode = GetMessageSecurityMode(_config.MessageSecurity);
        }

        /// <summary>
        /// Chooses an endpoint in this order: when security is requested, the first with both the
        /// configured policy URI and mode; otherwise, or when none matches, the first with mode
        /// None; then the first endpoint listed. Any failure, including an empty list, is logged
        /// and answered with a synthetic None/None description, so this method itself does not
        /// throw.
        /// </summary>
        private async Task<EndpointDescription> DiscoverAndSelectEndpointAsync(string endpointUrl)
        {
            try
            {
                // Discovery uses the configured operation timeout (capped at 15s to not block too long)
                var discoveryConfig = EndpointConfiguration.Create();
                // For example, a Timeout of 30000 ms gives 15000 ms for discovery, and 5000 ms
                // stays 5000 ms.
                int discoveryTimeoutMs = Math.Min(_config.Timeout, 15000);
                discoveryConfig.OperationTimeout = discoveryTimeoutMs;

                using (var discoveryClient = DiscoveryClient.Create(new Uri(endpointUrl), discoveryConfig))
                {
                    var endpoints = await discoveryClient.GetEndpointsAsync(null);

                    EndpointDescription selectedEndpoint = null;

                    // Try to find endpoint matching our security requirements
                    if (_config.UseSecurity && _config.SecurityPolicy != OpcUaSecurityPolicy.None)
                    {
                        var securityPolicyUri = GetSecurityPolicyUri(_config.SecurityPolicy);
                        var messageSecurityMode = GetMessageSecurityMode(_config.MessageSecurity);

                        selectedEndpoint = endpoints.FirstOrDefault(e =>
                            e.SecurityPolicyUri == securityPolicyUri &&
                            e.SecurityMode == messageSecurityMode);
                    }

                    // Fallback to an unsecured endpoint, or the first one offered
                    if (selectedEndpoint == null)
                    {
                        selectedEndpoint = endpoints.FirstOrDefault(e =>
                            e.SecurityMode == MessageSecurityMode.None) ??
                            endpoints.FirstOrDefault();
                    }

                    if (selectedEndpoint == null)
                    {
                        // Thrown inside the try, so it is caught below and replaced by the
                        // fallback description; it never reaches ConnectAsync.
                        throw new Exception("No suitable endpoint found");
                    }

                    return selectedEndpoint;
                }
            }
            catch (Exception ex)
            {
                // The fallback advertises anonymous, user name and certificate token policies, so
                // GetUserIdentity can still be used against it with any configured auth mode.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "DiscoverAndSelectEndpointAsync",
                    $"Endpoint discovery failed, using default: {ex.Message}");

                // Return a basic endpoint description as fallback
                return new EndpointDescription
                {
                    EndpointUrl = endpointUrl,
                    SecurityMode = MessageSecurityMode.None,
                    SecurityPolicyUri = SecurityPolicies.None,
                    Server = new ApplicationDescription
                    {
                        ApplicationUri = endpointUrl,
                        ApplicationType = ApplicationType.Server
                    },
                    UserIdentityTokens = new UserTokenPolicyCollection(
                    [
                            new UserTokenPolicy(UserTokenType.Anonymous),
                            new UserTokenPolicy(UserTokenType.UserName),
                            new UserTokenPolicy(UserTokenType.Certificate)
                    ])
                };
            }
        }

        /// <summary>
        /// Three cases, in order. In browse-path mode, relative addresses are prefixed with
        /// BrowseRootPath; for example, root "Objects/Plant" and address "Line1/Temp" give
        /// "Objects/Plant/Line1/Temp". Otherwise, an address containing '/' that does not start
        /// with a NodeId prefix is translated as a path. Anything else is parsed as a NodeId, and
        /// if parsing throws, it becomes a string identifier in namespace 2.
        /// </summary>
        private NodeId ParseNodeId(string address)
        {
            // If using browse path mode, translate the relative path to NodeId
            if (_useBrowsePath)
            {
                // Prefix with browse root path if not already absolute
                var fullPath = address;
                if (!address.StartsWith("Root/", StringComparison.OrdinalIgnoreCase) &&
                    !address.StartsWith("Objects/", StringComparison.OrdinalIgnoreCase))
                {
                    fullPath = $"{_config.BrowseRootPath}/{address}";
                }

                // GetOrAdd stores only translations that succeed. A failed translation throws
                // straight through and is retried on the next read of that address.
                return _browsePathCache.GetOrAdd(fullPath, path => TranslateBrowsePathToNodeId(path));
            }

            // Auto-detect browse path format (contains '/' and is not written in NodeId form)
            if (address.Contains("/") && !IsNodeIdFormat(address))
            {
                return _browsePathCache.GetOrAdd(address, path => TranslateBrowsePathToNodeId(path));
            }

            // Default: Direct NodeId format (ns=2;s=Temperature)
            try
            {
                return NodeId.Parse(address);
            }
            catch
            {
                // If NodeId.Parse fails, try to construct a simple string NodeId
                // This handles cases where the address is just an identifier string
                return new NodeId(address, 2); // Assume namespace 2 for custom namespaces
            }
        }

        /// <summary>
        /// A case-insensitive prefix test, so an address like "ns=2;s=Line/Temp" counts as a NodeId
        /// and is parsed directly even though it contains '/'.
        /// </summary>
        private static bool IsNodeIdFormat(string address)
        {
            foreach (var prefix in new[] { "ns=", "nsu=", "i=", "s=", "g=", "b=" })
            {
                if (address.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// First tries a server-side translation of the whole path in one namespace at a time. If
        /// no namespace resolves it, the path is walked with one Browse per component. Failures are
        /// logged and end in a generic Exception, which propagates to the read that asked for the
        /// node.
        /// </summary>
        private NodeId TranslateBrowsePathToNodeId(string browsePath)
        {
            if (_session == null || !_session.Connected)
            {
                throw new InvalidOperationException("Session not connected");
            }

            // Parse the browse path into components
            var pathParts = browsePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Start from the Objects folder (standard root for most OPC UA servers)
            var startingNode = ObjectIds.ObjectsFolder;

            // Skip "Root" or "Objects" prefix if present
            int startIndex = 0;
            // The leading "Root" and then "Objects" are skipped, in that order only. For example,
            // "Root/Objects/Plant/Temp" starts at index 2, "Objects/Plant" at 1, and "Plant/Temp"
            // at 0. Every path starts from the Objects folder either way.
            if (pathParts.Length > 0 && pathParts[0].Equals("Root", StringComparison.OrdinalIgnoreCase))
            {
                startIndex++;
            }
            if (pathParts.Length > startIndex && pathParts[startIndex].Equals("Objects", StringComparison.OrdinalIgnoreCase))
            {
                startIndex++;
            }

            // Try multiple namespaces - start with configured namespace or try common ones
            var namespacesToTry = GetNamespacesToTry();
            Exception? lastError = null;

            // The first namespace that yields a target wins. An exception from one namespace is
            // recorded and the next namespace is tried.
            foreach (var ns in namespacesToTry)
            {
                try
                {
                    var result = TryTranslateBrowsePath(startingNode, pathParts, startIndex, ns);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            // Mixed-namespace fallback: a single path may legitimately walk from ns=0 folders into
            // ns=1/ns=2 named nodes, which a one-namespace translation cannot resolve.
            try
            {
                var iterativeResolved = TryIterativeBrowse(pathParts, startIndex);
                if (iterativeResolved != null)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "TranslateBrowsePathToNodeId",
                        $"Resolved browse path '{browsePath}' via iterative browse (mixed-namespace hierarchy): {iterativeResolved}");
                    return iterativeResolved;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "TranslateBrowsePathToNodeId",
                $"Error translating browse path '{browsePath}': Could not find node in any namespace. " +
                $"Tried namespaces: [{string.Join(", ", namespacesToTry)}] and iterative browse fallback.");
            // The message includes only the path; details of the individual attempts are in the
            // error log entry above.
            throw new Exception($"Could not translate browse path '{browsePath}' to NodeId");
        }

        /// <summary>
        /// A non-negative BrowseNamespaceIndex restricts translation to that single index.
        /// Otherwise it tries 0, 2 and 1, then 3 up to the smaller of the server's namespace count
        /// and 10, exclusive. For example, a server with 6 namespace URIs gives [0, 2, 1, 3, 4, 5],
        /// and one with 20 gives [0, 2, 1, 3 … 9].
        /// </summary>
        private ushort[] GetNamespacesToTry()
        {
            // If user specified browseNamespaceIndex, use only that
            if (_config.BrowseNamespaceIndex >= 0)
            {
                return new[] { (ushort)_config.BrowseNamespaceIndex };
            }

            // Try common namespace indices first: 0 (OPC UA standard), 2, 1
            var tried = new List<ushort> { 0, 2, 1 };
            
            // Add any additional namespaces from the server (ns >= 3) up to a reasonable limit
            if (_session?.NamespaceUris != null)
            {
                for (ushort ns = 3; ns < Math.Min(_session.NamespaceUris.Count, 10); ns++)
                {
                    if (!tried.Contains(ns))
                    {
                        tried.Add(ns);
                    }
                }
            }

            return tried.ToArray();
        }

        /// <summary>
        /// Builds one relative path in which every element follows forward hierarchical references,
        /// including subtypes, and every target name uses the same namespace index. A path whose
        /// components live in different namespaces therefore cannot match here. The first target of
        /// the first result is returned; null means no target was found.
        /// </summary>
        private NodeId? TryTranslateBrowsePath(NodeId startingNode, string[] pathParts, int startIndex, ushort namespaceIndex)
        {
            var browsePaths = new BrowsePathCollection();
            var browsePath = new BrowsePath
            {
                StartingNode = startingNode,
                RelativePath = new RelativePath()
            };

            // Build the relative path
            for (int i = startIndex; i < pathParts.Length; i++)
            {
                var pathElement = new RelativePathElement
                {
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IsInverse = false,
                    IncludeSubtypes = true,
                    TargetName = new QualifiedName(pathParts[i], namespaceIndex)
                };

                browsePath.RelativePath.Elements.Add(pathElement);
            }

            browsePaths.Add(browsePath);

            // Call TranslateBrowsePathsToNodeIds service
            _session!.TranslateBrowsePathsToNodeIds(
                null,
                browsePaths,
                out BrowsePathResultCollection results,
                out DiagnosticInfoCollection diagnosticInfos);

            // Check if translation was successful
            if (results != null && results.Count > 0 && results[0].Targets.Count > 0)
            {
                // The target comes back as an ExpandedNodeId and is converted against the
                // session's namespace table so it can be used in later read and write requests.
                return ExpandedNodeId.ToNodeId(results[0].Targets[0].TargetId, _session.NamespaceUris);
            }

            return null;
        }

        // Resolves the path one node at a time, paying one Browse round-trip per component, so each step can
        // match a child in any namespace.
        private NodeId? TryIterativeBrowse(string[] pathParts, int startIndex)
        {
            if (_session == null || !_session.Connected)
            {
                return null;
            }

            // Starts at the Objects folder and replaces the current node with each matched child
            // in turn. The first component with no match ends the walk with null. A path with no
            // components left after the prefixes resolves to the Objects folder itself.
            var current = ObjectIds.ObjectsFolder;
            for (int i = startIndex; i < pathParts.Length; i++)
            {
                var next = BrowseForChild(current, pathParts[i]);
                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        /// <summary>
        /// Browses forward hierarchical references of every node class; a NodeClassMask of 0 places
        /// no filter. A maxReferencesPerNode of 0 leaves paging to the server. Pages are followed
        /// through continuation points until a child's BrowseName matches, and when the match is on
        /// a later page, the remaining continuation point is released.
        /// </summary>
        private NodeId? BrowseForChild(NodeId parentNode, string targetName)
        {
            var nodesToBrowse = new BrowseDescriptionCollection
            {
                new BrowseDescription
                {
                    NodeId = parentNode,
                    BrowseDirection = BrowseDirection.Forward,
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IncludeSubtypes = true,
                    NodeClassMask = 0,
                    ResultMask = (uint)(BrowseResultMask.NodeClass | BrowseResultMask.BrowseName | BrowseResultMask.DisplayName)
                }
            };

            _session!.Browse(
                null,
                null,
                0,
                nodesToBrowse,
                out var results,
                out _);

            if (results == null || results.Count == 0)
            {
                return null;
            }

            var result = results[0];
            var match = FindMatchInReferences(result.References, targetName);
            if (match != null)
            {
                return match;
            }

            // Each BrowseNext returns the next page for the same continuation point. The loop ends
            // on a match, on an empty response, or when no continuation point is left.
            while (result.ContinuationPoint != null && result.ContinuationPoint.Length > 0)
            {
                var continuation = new ByteStringCollection { result.ContinuationPoint };
                _session.BrowseNext(
                    null,
                    false,
                    continuation,
                    out results,
                    out _);

                if (results == null || results.Count == 0)
                {
                    break;
                }

                result = results[0];
                match = FindMatchInReferences(result.References, targetName);
                if (match != null)
                {
                    if (result.ContinuationPoint != null && result.ContinuationPoint.Length > 0)
                    {
                        ReleaseContinuationPoint(result.ContinuationPoint);
                    }

                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first reference whose BrowseName name equals targetName, ignoring case and
        /// namespace. For example, sibling nodes named 2:Temp and 3:Temp resolve to whichever the
        /// server lists first.
        /// </summary>
        private NodeId? FindMatchInReferences(ReferenceDescriptionCollection? references, string targetName)
        {
            if (references == null)
            {
                return null;
            }

            foreach (var reference in references)
            {
                if (string.Equals(reference.BrowseName.Name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    return ExpandedNodeId.ToNodeId(reference.NodeId, _session!.NamespaceUris);
                }
            }

            return null;
        }

        /// <summary>
        /// A BrowseNext with release set to true frees the server-side continuation point without
        /// fetching more references. Errors are ignored.
        /// </summary>
        private void ReleaseContinuationPoint(byte[] continuationPoint)
        {
            try
            {
                var continuation = new ByteStringCollection { continuationPoint };
                _session!.BrowseNext(
                    null,
                    true,
                    continuation,
                    out _,
                    out _);
            }
            catch
            {
                // Non-fatal: a leaked continuation point gets reaped server-side after its release timeout
            }
        }

        /// <summary>
        /// Unknown auth modes fall back to anonymous. Certificate mode uses the application
        /// certificate from _application, which ConnectAsync sets before calling this method.
        /// </summary>
        private UserIdentity GetUserIdentity()
        {
            return _config.AuthMode switch
            {
                OpcUaAuthMode.Anonymous => new UserIdentity(new AnonymousIdentityToken()),
                OpcUaAuthMode.UserPassword => new UserIdentity(_config.User, _config.Password),
                // The client's own application certificate authenticates it.
                OpcUaAuthMode.Certificate => new UserIdentity(
                    _application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate),
                _ => new UserIdentity(new AnonymousIdentityToken())
            };
        }

        /// <summary>
        /// A null or empty setting gives the default placeholder root. A configured root loses any
        /// trailing '/' characters so the "/own"-style suffixes do not double them; for example,
        /// "/data/pki/" becomes "/data/pki".
        /// </summary>
        internal static string ResolvePkiBase(string? pkiDir)
        {
            // OPC Foundation PKI layout: own/, issuer/, trusted/, rejected/ all live under one root.
            // %LocalApplicationData% is resolved at runtime by the OPC UA stack when the directory store is opened.
            return string.IsNullOrEmpty(pkiDir)
                ? "%LocalApplicationData%/OPC Foundation/pki"
                : pkiDir.TrimEnd('/');
        }

        /// <summary>
        /// Returns null when no path is configured. .pfx and .p12 files, matched
        /// case-insensitively, are loaded as PKCS#12, with an empty password treated as none. Any
        /// other extension is delegated to MqttBridgeClient.LoadClientCertificate with the key path
        /// and password. Loader exceptions propagate, so ConnectAsync logs them and fails.
        /// </summary>
        internal static X509Certificate2? LoadConfiguredClientCertificate(OpcUaConfig config)
        {
            if (string.IsNullOrEmpty(config.ClientCertPath))
            {
                return null;
            }

            string extension = Path.GetExtension(config.ClientCertPath).ToLowerInvariant();
            if (extension is ".pfx" or ".p12")
            {
                // Exportable so the key material can be written into the configured own store.
                return X509CertificateLoader.LoadPkcs12FromFile(
                    config.ClientCertPath,
                    string.IsNullOrEmpty(config.ClientCertPassword) ? null : config.ClientCertPassword,
                    X509KeyStorageFlags.Exportable,
                    null);
            }

            return MqttBridgeClient.LoadClientCertificate(
                config.ClientCertPath,
                config.ClientKeyPath,
                config.ClientCertPassword);
        }

        // Summary of the application certificate installed for the session.
        internal sealed record SuppliedCertificateInfo(
            string Thumbprint,
            string? ApplicationUri,
            DateTime NotAfterUtc,
            bool HasPrivateKey)
        {
            /// <summary>
            /// Checks the conditions in order and returns the first problem found, or null when
            /// none applies. For example, an expired certificate without a private key reports the
            /// missing key.
            /// </summary>
            public string? Problem(DateTime nowUtc)
            {
                if (!HasPrivateKey)
                {
                    return "it has no private key (import a PKCS#12 file that includes it)";
                }

                if (NotAfterUtc <= nowUtc)
                {
                    return $"it expired on {NotAfterUtc:yyyy-MM-dd}";
                }

                if (string.IsNullOrEmpty(ApplicationUri))
                {
                    return "it has no application URI in its subject alternative names";
                }

                return null;
            }
        }

        /// <summary>
        /// Returns null and leaves appConfig untouched when no certificate is found. Otherwise it
        /// installs the certificate and returns its details, captured before the using statement
        /// disposes the loaded certificate. ConnectAsync ignores the returned summary.
        /// </summary>
        internal static async Task<SuppliedCertificateInfo?> ApplyApplicationInstanceCertificateAsync(
            ApplicationConfiguration appConfig,
            OpcUaConfig config)
        {
            using var supplied = ResolveApplicationInstanceCertificate(config, appConfig);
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

        /// <summary>
        /// Returns the same task as ApplyApplicationInstanceCertificateAsync, typed as a plain
        /// Task.
        /// </summary>
        internal static Task ApplyConfiguredClientCertificateAsync(
            ApplicationConfiguration appConfig,
            OpcUaConfig config)
        {
            return ApplyApplicationInstanceCertificateAsync(appConfig, config);
        }

        /// <summary>
        /// A configured certificate file takes precedence, and its load errors propagate. Otherwise
        /// the newest .pfx in the own store's private folder is used, and any problem there yields
        /// null. Null means no certificate was supplied.
        /// </summary>
        internal static X509Certificate2? ResolveApplicationInstanceCertificate(
            OpcUaConfig config,
            ApplicationConfiguration appConfig)
        {
            var configured = LoadConfiguredClientCertificate(config);
            if (configured != null)
            {
                return configured;
            }

            string? ownStorePath = appConfig.SecurityConfiguration?.ApplicationCertificate?.StorePath;
            if (string.IsNullOrEmpty(ownStorePath))
            {
                return null;
            }

            return TryLoadOwnStoreCertificate(ownStorePath, config.ClientCertPassword);
        }

        // Loads the newest private-key file (*.pfx) from the private/ folder of the configured own store.
        internal static X509Certificate2? TryLoadOwnStoreCertificate(string? ownStorePath, string? password)
        {
            if (string.IsNullOrEmpty(ownStorePath))
            {
                return null;
            }

            // Expands special-folder placeholders such as the default %LocalApplicationData% root,
            // so the directory can be checked on disk.
            ownStorePath = Opc.Ua.Utils.ReplaceSpecialFolderNames(ownStorePath);

            string privateDir = Path.Combine(ownStorePath, "private");
            if (!Directory.Exists(privateDir))
            {
                return null;
            }

            string? newest = null;
            var newestWrite = DateTime.MinValue;

            // Only *.pfx files are considered. Because of >=, a file whose write time ties the
            // current newest replaces it, so among equal timestamps the one enumerated last wins.
            foreach (var candidate in Directory.EnumerateFiles(privateDir, "*.pfx"))
            {
                // Newest wins: a superseded certificate may already be expired.
                var write = File.GetLastWriteTimeUtc(candidate);
                if (write >= newestWrite)
                {
                    newestWrite = write;
                    newest = candidate;
                }
            }

            if (newest == null)
            {
                return null;
            }

            try
            {
                // Failure to load, for example because of a wrong password, returns null instead
                // of throwing, and the connect continues with the library's own certificate
                // handling.
                return X509CertificateLoader.LoadPkcs12FromFile(
                    newest,
                    string.IsNullOrEmpty(password) ? null : password,
                    X509KeyStorageFlags.Exportable,
                    null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Points the configuration at the supplied certificate. Its SAN application URI, when
        /// present, replaces the configured URI, and its subject replaces the default subject name.
        /// The certificate is then added to the own store, unless a certificate with the same
        /// thumbprint is already there, so repeated connects do not add it again.
        /// </summary>
        private static async Task InstallApplicationInstanceCertificateAsync(
            ApplicationConfiguration appConfig,
            X509Certificate2 supplied)
        {
            // The loaded certificate replaces the default subject, and its SAN application URI (when present)
            // becomes the application URI, since the two have to agree.
            string applicationUri = X509Utils.GetApplicationUriFromCertificate(supplied);
            if (!string.IsNullOrEmpty(applicationUri))
            {
                appConfig.ApplicationUri = applicationUri;
            }

            var certId = appConfig.SecurityConfiguration.ApplicationCertificate;
            certId.SubjectName = supplied.Subject;

            // Place the supplied cert (with its private key) into the configured own store, so the file we
            // were given is used rather than a freshly generated one.
            using var store = certId.OpenStore();

            // Add it only when the store does not already hold this thumbprint.
            var existing = await store.FindByThumbprintAsync(supplied.Thumbprint);
            if (existing == null || existing.Count == 0)
            {
                await store.AddAsync(supplied);
            }
        }

        /// <summary>
        /// Maps each configured policy to its standard URI; values outside the listed ones map to
        /// the None URI.
        /// </summary>
        private string GetSecurityPolicyUri(OpcUaSecurityPolicy policy)
        {
            return policy switch
            {
                OpcUaSecurityPolicy.None => Opc.Ua.SecurityPolicies.None,
                OpcUaSecurityPolicy.Basic128Rsa15 => Opc.Ua.SecurityPolicies.Basic128Rsa15,
                OpcUaSecurityPolicy.Basic256 => Opc.Ua.SecurityPolicies.Basic256,
                OpcUaSecurityPolicy.Basic256Sha256 => Opc.Ua.SecurityPolicies.Basic256Sha256,
                OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep => Opc.Ua.SecurityPolicies.Aes128_Sha256_RsaOaep,
                OpcUaSecurityPolicy.Aes256_Sha256_RsaPss => Opc.Ua.SecurityPolicies.Aes256_Sha256_RsaPss,
                _ => Opc.Ua.SecurityPolicies.None
            };
        }

        /// <summary>
        /// Values outside the three listed modes map to MessageSecurityMode.None.
        /// </summary>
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

        /// <summary>
        /// Arrays become UTF-8 JSON, strings UTF-8 bytes, and numeric and boolean scalars
        /// BitConverter bytes in the platform's byte order. For example, int 258 becomes [2, 1, 0,
        /// 0] on a little-endian machine, and a bool becomes one byte. Any other type is encoded
        /// through its ToString().
        /// </summary>
        private byte[] ConvertOpcUaValueToBytes(object value)
        {
            if (value == null)
            {
                return Array.Empty<byte>();
            }

            // Arrays are serialized to their JSON representation
            if (value is System.Array)
            {
                var jsonFormat = Newtonsoft.Json.JsonConvert.SerializeObject(value);
                return Encoding.UTF8.GetBytes(jsonFormat);
            }

            // Try specific type conversions
            byte[] result;
            switch (value)
            {
                case bool b:
                    result = BitConverter.GetBytes(b);
                    break;
                case sbyte sb:
                    // Reinterprets the two's-complement bits; for example, -1 becomes 0xFF.
                    result = new[] { (byte)sb };
                    break;
                case byte by:
                    result = new[] { by };
                    break;
                case short s:
                    result = BitConverter.GetBytes(s);
                    break;
                case ushort us:
                    result = BitConverter.GetBytes(us);
                    break;
                case int i:
                    result = BitConverter.GetBytes(i);
                    break;
                case uint ui:
                    result = BitConverter.GetBytes(ui);
                    break;
                case long l:
                    result = BitConverter.GetBytes(l);
                    break;
                case ulong ul:
                    result = BitConverter.GetBytes(ul);
                    break;
                case float f:
                    result = BitConverter.GetBytes(f);
                    break;
                case double d:
                    result = BitConverter.GetBytes(d);
                    break;
                case string str:
                    result = Encoding.UTF8.GetBytes(str);
                    break;
                default:
                    // Try to convert to string as fallback
                    result = Encoding.UTF8.GetBytes(value.ToString() ?? "");
                    break;
            }

            return result;
        }

        /// <summary>
        /// Converts a value by type name, ignoring case. Convert.To* throws on values that are out
        /// of range or cannot be converted, and unknown type names fall back to the UTF-8 text of
        /// the value.
        /// </summary>
        private byte[] ConvertValueToBytes(object? value, string dataType)
        {
            if (value == null)
            {
                return Array.Empty<byte>();
            }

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
                    return BitConverter.GetBytes(Convert.ToSingle(value));
                case "FLOAT64":
                case "DOUBLE":
                    return BitConverter.GetBytes(Convert.ToDouble(value));
                case "STRING":
                    return Encoding.UTF8.GetBytes(value.ToString() ?? "");
                default:
                    return Encoding.UTF8.GetBytes(value.ToString() ?? "");
            }
        }

        /// <summary>
        /// Reads the typed value from the start of data, so extra trailing bytes are ignored and
        /// too few bytes throw. Names are matched case-insensitively. For example, [0x00, 0x00,
        /// 0x80, 0x3F] with "FLOAT" gives 1.0f on a little-endian machine. "STRING" and unknown
        /// names decode the bytes as UTF-8 text.
        /// </summary>
        private object ConvertBytesToValue(byte[] data, string dataType)
        {
            switch (dataType.ToUpper())
            {
                case "BOOLEAN":
                case "BOOL":
                    // Looks only at the first byte; any non-zero value gives true.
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
                    return Encoding.UTF8.GetString(data);
                default:
                    return Encoding.UTF8.GetString(data);
            }
        }

    }
}
