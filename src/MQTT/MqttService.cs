/*
 * Runs the MQTT broker's interception layer. It authenticates connecting clients, filters
 * subscriptions and publishes against permission rules, and publishes broker state on $SYS topics.
 * The constructor records itself as the static current instance and wires StationRuntime,
 * LicenseManager and ScriptManager hooks through ConfigureMqttServer. Connect validation fills
 * Sessions and the per-client connection snapshots, which the subscribe, publish and disconnect
 * handlers later read by client id. A publish passes a chain of gates in InterceptPublishCore,
 * then ContinuePublish hands it to scripts, federation, cluster fan-out and routes. The public
 * mqttServer field is not assigned in this class, so the publish paths check it before use.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Agents.Bus;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.Clustering;
using TalroTix.Clustering.Replication;
using TalroTix.Clustering.DataPlane;
using TalroTix.Clustering.Storage;
using TalroTix.Helpers;
using TalroTix.LOT;
using TalroTix.MQTT.Auth;
using TalroTix.Python;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;
using TalroTix.Routes.Base.Certificates;
using TalroTix.Models;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Telemetry.FleetMetrics;
using TalroTix.Users;
using TalroTix.Projects;
using TalroTix.Visus;
using TalroTix.Certificates;
using TalroTix.Things;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Server;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes;
using TalroTix.Licensing;
using MQTTnet.Protocol;

namespace TalroTix.MQTT
{
    /// <summary>
    /// A background service that handles all of the MQTT Broker work.
    /// </summary>
    public class MqttService : BackgroundService
    {
        /// <summary>
        /// Maps exact $SYS topics to handlers, matched case-insensitively. A handler returns true
        /// when the publish should be kept from subscribers. The map is read only by
        /// CheckForStationCommandsAndIfWeNeedToHide, which runs for permitted publishes from
        /// non-internal senders that have a user.
        /// </summary>
        private readonly Dictionary<string, Func<InterceptingPublishEventArgs, string, bool>> TopicHandlers;
        private readonly IHostApplicationLifetime applicationLifetime;
        private readonly ILogger<MqttService> logger;
        /// <summary>
        /// Set once ExecuteAsync has finished the one-time route and Thing startup. It is read and
        /// written only inside the ExecuteAsync loop, so it has no lock of its own.
        /// </summary>
        private bool _startupRoutesAndThingsDone;
        // Guards LOT-hold application: only one worker per burst; dirty flag re-runs when states change mid-hold.
        private readonly object _lotHoldGate = new object();
        /// <summary>
        /// Holds 1 while an ApplyLotHold worker is active and 0 otherwise. It is read and written
        /// only under _lotHoldGate, so ScheduleLotHold and the worker agree on whether a new worker
        /// is needed.
        /// </summary>
        private int _lotHoldRunning;
        /// <summary>
        /// Set to 1 by ScheduleLotHold when a license transition arrives while a worker is running.
        /// The worker clears it under the gate before deciding whether another pass is needed.
        /// </summary>
        private int _lotHoldDirty;

        /// <summary>
        /// The detected OS name is embedded in both system topics below. For an OS value X, the
        /// topics are $SYS/X/Shell and $SYS/X/Command, and both route to HandleShellCommand.
        /// </summary>
        private static readonly string OS = TalroTix.Station.SystemDetector.DetectedOS;
        private static readonly string ShellTopic = $"$SYS/{OS}/Shell";
        private static readonly string CommandTopic = $"$SYS/{OS}/Command";
        // Token source cancelled in StopAsync so callbacks racing with host shutdown see IsCancellationRequested.
        private readonly CancellationTokenSource _shutdownCts = new();

        private readonly ConcurrentDictionary<string, MQTTUser> _userCache = new();
        /// <summary>
        /// Filled with the server's whole retained store each time a non-system subscription is
        /// accepted and ResendRetainTopics is on. It is keyed by topic, so a later copy replaces an
        /// earlier one. LogRetainedObjects empties it by republishing each entry.
        /// </summary>
        public static readonly ConcurrentDictionary<string, MqttApplicationMessage> _retainedTopicsBuffer = new();
        public static bool _taskRunning = false;
        private readonly string serviceName;

        /// <summary>
        /// Not assigned in this class. Most paths check it for null before use, and the publish
        /// paths also check IsStarted, so traffic sent before the broker starts is dropped rather
        /// than queued.
        /// </summary>
        public MqttServer? mqttServer;

        /// <summary>
        /// A 0/1 flag set by CompareExchange in LogProcessLifecycle, so at most one lifecycle retry
        /// loop runs at a time. It is cleared in that loop's finally block, or at once when the
        /// shutdown token can no longer be read.
        /// </summary>
        private int _processLifecyclePublishPending;

        /// <summary>
        /// The most recently constructed instance, read by the static ClientEndpointOf. Volatile
        /// makes the assignment in the constructor visible to callers on other threads.
        /// </summary>
        private static volatile MqttService? _current;

        /// <summary>
        /// Built with DisconnectExpiredClientAsync as its callback and a grace period taken from
        /// the OIDC config, or 30 seconds when the config or its section is missing. Entries are
        /// added for accepted OIDC connects and cancelled on any disconnect that is not a takeover.
        /// </summary>
        private readonly TalroTix.MQTT.Auth.OidcExpiryScheduler _oidcExpiry;

        // Process-local online session last reported by MQTTnet for each client id.
        private readonly ConcurrentDictionary<string, ClientConnectionSnapshot> _clientConnectionSnapshots = new();

        /// <summary>
        /// Created on first use with constructor arguments 0 and 60. InterceptPublishCore skips the
        /// rate check entirely unless IsEnabled reports true.
        /// </summary>
        private static readonly Lazy<MqttRateLimiter> _rateLimiterLazy = new Lazy<MqttRateLimiter>(
            () => new MqttRateLimiter(0, 60));

        private static MqttRateLimiter _rateLimiter => _rateLimiterLazy.Value;

        private static readonly int LilianeMariseHash = Config.BrokerCommsClientId.GetHashCode();

        /// <summary>Config payload paths whose values are masked on the <c>$SYS/Calrorel/Config</c> publish.</summary>
        internal static readonly string[][] ConfigSecretPaths =
        {
            new[] { nameof(MqttServiceConfiguration.ServerCertificatePassword) },
            new[] { "Cluster", nameof(Clustering.ClusterConfiguration.SharedSecret) },
            new[] { "Cluster", nameof(Clustering.ClusterConfiguration.TlsCertificatePassword) }
        };

        /// <summary>
        /// Maps client id to user. An entry is written on each accepted connect and replaced on
        /// reconnect. GetUserFromSession substitutes a default user for ids that have no entry.
        /// </summary>
        public ConcurrentDictionary<string, MQTTUser> Sessions { get; set; }
        /// <summary>
        /// Equals 1024 squared, 1,048,576. Dividing a byte count by it gives mebibytes: for
        /// example, 3,145,728 bytes prints as 3.000 with the N3 format.
        /// </summary>
        private static double BytesDivider => Math.Pow(1024, 2); // Convert bytes to megabyte (MB)

        // Shared-subscription filter prefix. MQTT 5.0 `$share/{ShareName}/{actual-filter}` —
        // brokers distribute matching publishes across sessions in the same share group.
        internal const string SharedSubscriptionPrefix = "$share/";

        /// <summary>
        /// Returns the remote endpoint for a MQTT client by its client ID.
        /// Returns null if the client is not known to MqttService.
        /// </summary>
        internal static string? ClientEndpointOf(string clientId)
        {
            // Returns null before any instance exists, for an empty id, for an id with no
            // snapshot, and when the stored endpoint is empty, so callers never receive an empty
            // string.
            if (string.IsNullOrEmpty(clientId) || _current is null) return null;
            return _current._clientConnectionSnapshots.TryGetValue(clientId, out var snapshot)
                && !string.IsNullOrEmpty(snapshot.Endpoint)
                ? snapshot.Endpoint
                : null;
        }

        /// <summary>Sentinel replacing secret values in published config payloads.</summary>
        internal const string ConfigSecretMask = "********";

        /// <summary>Placeholder published when a Config/New payload is not a JSON object and cannot be masked safely.</summary>
        internal const string UnparseableConfigPayloadPlaceholder = "<redacted: payload is not a JSON object>";

        /// <summary>
        /// Assigns _current before anything else, so ClientEndpointOf can answer as soon as hooks
        /// are wired. Constructing a second instance replaces the first one there. The logger is
        /// assigned before ConfigureMqttServer because the license publish hook uses it when it
        /// logs failures.
        /// </summary>
        public MqttService(ILogger<MqttService> logger, string serviceName, IHostApplicationLifetime applicationLifetime) {

            _current = this;

            this.logger = logger;
            this.serviceName = serviceName;

            ConfigureMqttServer();

            this.applicationLifetime = applicationLifetime;

            _oidcExpiry = new TalroTix.MQTT.Auth.OidcExpiryScheduler(
                DisconnectExpiredClientAsync,
                TimeSpan.FromSeconds(Config.MQTTConfig?.Oidc?.ExpiryGraceSeconds ?? 30));

            // The Shell and Command OS topics share one handler. Config/New is listed here too,
            // but its handler always returns false, so it never hides the message and instead
            // rewrites the payload before delivery.
            TopicHandlers = new Dictionary<string, Func<InterceptingPublishEventArgs, string, bool>>(StringComparer.OrdinalIgnoreCase) {
                { "$SYS/Calrorel/Command", HandleCalrorelCommand },
                { ShellTopic, HandleShellCommand },
                { CommandTopic, HandleShellCommand },
                { "$SYS/Calrorel/Config/New", HandleConfigNew }
            };
            // Fire startup actions only on ApplicationStarted.
            applicationLifetime.ApplicationStarted.Register(() =>
            {
                // The broker is marked as started synchronously inside the callback. Startup
                // actions are queued on the thread pool, so the lifetime callback returns without
                // waiting for them.
                TalroTix.Actions.ActionHandler.MarkBrokerApplicationStarted();
                Task.Run(() => TalroTix.Actions.ActionHandler.RunStartupActions());
            });
        }

        /// <summary>
        /// Resets Sessions to a new empty map, then attaches handlers to static hooks. Each += adds
        /// one more handler every time this method runs. The assignments to PublishAndWaitHandler
        /// and the two ScriptManager resolvers replace whatever was set before.
        /// </summary>
        public void ConfigureMqttServer() {

            SystemDetector.GetOperatingSystemAsset();

            // This local is captured by the comm-health lambda below and reassigned there as a log
            // label, so every invocation of that lambda shares this one variable.
            string action = "Start";

            Sessions = new ConcurrentDictionary<string, MQTTUser>();

            var brokerStartAction = "StartMQTTBroker";

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                brokerStartAction, "Starting Calrorel MQTT Broker", "Starting Calrorel MQTT Broker");

            // SendInformation publishes the full broker state dump on each stats tick.
            // SendGlobalStats publishes only the stats topic.
            StationRuntime.onUpdateMQTTStats += () => SendInformation();
            StationRuntime.onUpdateMQTTGlobalBrokerStats += () => SendGlobalStats();

            // Publishes each comm-health snapshot as a retained message under $SYS/{OS}/Comms/.
            // Each CommHealthObj case picks its own subtopic. The raising thread blocks until the
            // inject finishes.
            StationRuntime.onCommHealthCheck += (data, obj) => {
                if (mqttServer is not null) {

                    var feedback = new MqttApplicationMessage();

                    feedback.Payload = new ReadOnlySequence<byte>(System.Text.Encoding.UTF8.GetBytes(data));
                    feedback.Retain = true;

                    switch (obj) {
                        case StationRuntime.CommHealthObj.TcpListeners:
                            feedback.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/Listeners";
                            break;
                        case StationRuntime.CommHealthObj.UdpListeners:
                            feedback.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/UDP/Listeners";
                            break;
                        case StationRuntime.CommHealthObj.TcpActiveConns:
                            feedback.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/ActiveConnections";
                            break;
                        case StationRuntime.CommHealthObj.UdpActiveConns:
                            feedback.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/UDP/ActiveConnections";
                            break;
                        case StationRuntime.CommHealthObj.TcpNewActiveConnections:
                            feedback.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/ActiveConnections/New";
                            // The three "new" cases also write a log entry containing the data,
                            // but only when full debug logging is on. The other cases only
                            // publish.
                            if (Config.isDebugFullLog())
                            { action = "New TCP Active Connections Detected"; Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, action, "New TCP Connections detected in our DataHUB OS using " + SystemDetector.DetectedOS + " ", "NewActiveTcpConnections= {NewActiveTcpConnections}", data); }
                            break;
                        case StationRuntime.CommHealthObj.TcpNewListeners:
                            feedback.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/Listeners/New";
                            if (Config.isDebugFullLog())
                            { action = "New TCP Listeners/Servers Detected"; Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, action, "New TCP Connections Listeners/Servers detected in our DataHUB OS using " + SystemDetector.DetectedOS + " ", "NewActiveTcpListeners= {NewActiveTcpListeners}", data); }
                            break;
                        case StationRuntime.CommHealthObj.UdpNewListeners:
                            feedback.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/UDP/Listeners/New";
                            if (Config.isDebugFullLog())
                            { action = "New UDP Listeners/Servers Detected"; Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, action, "New UDP Connections Listeners/Servers detected in our DataHUB OS using " + SystemDetector.DetectedOS + " ", "NewActiveUDPListeners= {NewActiveUDPListeners}", data); }
                            break;
                    }

                    // Wait blocks the caller until InjectApplicationMessage completes.
                    // PublishAsync itself returns at once when the server is missing or not
                    // started.
                    PublishAsync(feedback, Config.BrokerCommsClientId).Wait();
                }
            };

            // Called for script-originated publishes.
            StationRuntime.onUpdateTopicFromScripts += (topic, payload, clientid, qos, retain) => {
                // The string payload is UTF-8 encoded. The qos integer is cast directly to
                // MQTTnet's level enum, so 0, 1 and 2 map to at most once, at least once and
                // exactly once. A null payload publishes nothing.
                if (mqttServer is not null && payload is not null)
                {
                    var message = new MqttApplicationMessage
                    {
                        PayloadSegment = new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(payload)),
                        Retain = retain,
                        QualityOfServiceLevel = (MQTTnet.Protocol.MqttQualityOfServiceLevel)qos,
                        Topic = topic
                    };

                    // The script's own client id becomes the sender id, unlike the other hooks
                    // here, which send as the broker id. The returned task is not awaited, so the
                    // script side moves on before delivery.
                    PublishAsync(message, clientid);
                }
            };
            
            // Behaves like the string variant, but the byte array is wrapped in an ArraySegment
            // without being copied. The caller must therefore not reuse the array while the
            // publish is in flight.
            StationRuntime.onUpdateTopicFromScriptsWithPayloadAsByteArray += (topic, payload, clientid, qos, retain) => {
                if (mqttServer is not null && payload is not null)
                {
                    var message = new MqttApplicationMessage
                    {
                        PayloadSegment = new ArraySegment<byte>(payload),
                        Retain = retain,
                        QualityOfServiceLevel = (MQTTnet.Protocol.MqttQualityOfServiceLevel)qos,
                        Topic = topic
                    };

                    PublishAsync(message, clientid);
                }
            };

            // Waitable variant: awaitable feedback at the InjectApplicationMessage boundary.
            // `qos` is carried into InjectApplicationMessage so the broker runs its normal QoS handling.
            TalroTix.Station.StationRuntime.PublishAndWaitHandler = async (topic, payload, clientid, qos, retain) =>
            {
                // The server is captured once so a concurrent change of mqttServer cannot swap it
                // between the check and the inject. Returns false when there is no server, it is
                // not started, or the payload is null. Returns true once the inject task
                // completes.
                var server = mqttServer;
                if (server == null || !server.IsStarted || payload == null)
                    return false;

                var message = new MqttApplicationMessage
                {
                    PayloadSegment = new ArraySegment<byte>(payload),
                    Retain = retain,
                    QualityOfServiceLevel = (MQTTnet.Protocol.MqttQualityOfServiceLevel)qos,
                    Topic = topic
                };

                await server.InjectApplicationMessage(
                    new InjectedMqttApplicationMessage(message) { SenderClientId = clientid }).ConfigureAwait(false);
                return true;
            };

            // The reply topic is derived from the command's base topic by OutputForPublishTopic.
            // The reply is never retained, and a null payload sends nothing at all.
            StationRuntime.onUpdateMqttCommandReplyTopic += (payload, baseTopic) => {
                if (mqttServer is not null) {
                   MqttApplicationMessage feedback = new();

                    if (payload is not null)
                    {

                        feedback.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(payload));
                        feedback.Retain = false;
                        feedback.Topic = MqttCommandTopics.OutputForPublishTopic(baseTopic);

                        PublishAsync(feedback, Config.BrokerCommsClientId).Wait();

                        // Replies on the canonical Command output topic are mirrored to the caller's session topic.
                        if (feedback.Topic == "$SYS/Calrorel/Command/Output")
                        {
                            // CommandCallerContext.ClientId is the id set by
                            // CommandCallerContext.Use in the command handlers. When SessionOutput
                            // yields no topic for it, only the canonical reply is published.
                            var sessionTopic = MqttCommandTopics.SessionOutput(CommandCallerContext.ClientId);
                            if (sessionTopic is not null)
                            {
                                // Reuses the same payload sequence for the per-session copy.
                                // Neither the canonical reply nor the copy is retained.
                                PublishAsync(new MqttApplicationMessage
                                {
                                    Payload = feedback.Payload,
                                    Retain = false,
                                    Topic = sessionTopic
                                }, Config.BrokerCommsClientId).Wait();
                            }
                        }
                    }
                }
            };

            StationRuntime.onUpdateLogTraceTopic += (trace, topic) => {
                if (mqttServer is not null) {
                    MqttApplicationMessage feedback = new();

                    if (trace is not null)
                    {
                        feedback.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(trace));
                        feedback.Retain = false;
                        // A null topic becomes the empty string here, and the message is still
                        // published.
                        feedback.Topic =  topic??"";

                        PublishAsync(feedback, Config.BrokerCommsClientId).Wait();
                    }
                }
            };

            StationRuntime.onUpdateCommandStationConsoleTopic += (payload) => {
                if (mqttServer is not null)
                {
                    MqttApplicationMessage feedback = new();

                    if (payload is not null)
                    {
                        feedback.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(payload));
                        feedback.Retain = false;
                        // Console output always goes to the output topic of this OS's Command
                        // topic, the topic family that HandleShellCommand listens on.
                        feedback.Topic = MqttCommandTopics.OutputForPublishTopic($"$SYS/{SystemDetector.DetectedOS}/Command");

                        PublishAsync(feedback, Config.BrokerCommsClientId).Wait();
                    }
                }
            };

            // Wire license state changes to hold / resume routes and actions
            // while the broker is running but not activated.
            LicenseManager.ActivationStateChanged += (previousState, state) =>
            {
                // Only transitions into or out of Blocked reschedule the hold. Moves between two
                // other states leave routes and actions running as they are.
                if (state == ActivationState.Blocked || previousState == ActivationState.Blocked)
                {
                    ScheduleLotHold();
                }
            };

            // Wire license PublishRequest events to MQTT publish
            LicenseManager.OnPublishRequest += (topic, payload, retain) =>
            {
                // Runs on the thread pool so the license code raising the event does not wait for
                // the publish. A failure is logged together with its topic.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await PublishMqttMessageAsync(topic, payload, retain);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"MqttService: Failed to publish message from LicenseManager. Topic: {topic}");
                    }
                });
            };

            // Resolve the MQTT username from a ClientId. Falls back to
            // empty string on broker-internal / unknown callers.
            LOT.ScriptManager.ResolveUsernameByClientId = clientId =>
            {
                // Returns the empty string for an empty id, an unknown id, or a stored null user
                // or user name.
                if (string.IsNullOrEmpty(clientId)) return string.Empty;
                return Sessions.TryGetValue(clientId, out var u) ? (u?.UserName ?? string.Empty) : string.Empty;
            };

            // Resolve the session's user from a ClientId; null on unknown callers.
            LOT.ScriptManager.ResolvePrincipalByClientId = clientId =>
            {
                // Returns the stored user object itself, so callers see the same instance that
                // Sessions holds.
                if (string.IsNullOrEmpty(clientId)) return null;
                return Sessions.TryGetValue(clientId, out var u) ? u : null;
            };
        }

        /// <summary>
        /// The base call starts ExecuteAsync. After it, the script and route topic channel
        /// consumers are started and the Visu catalog broadcaster is installed.
        /// </summary>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            await base.StartAsync(cancellationToken);

            ClusterSecurity.WarnIfReservedClientIdsAllowed(null);
            TalroTix.LOT.ScriptManager.StartTopicChannelConsumer();
            RouteHandler.StartRouteTopicChannelConsumer();

            VisusHandler.OnBroadcastCatalog = sessions =>
            {
                // A null argument means every current session. A catalog is built for each
                // session's user and skipped when empty. All catalogs go to the same $Visu/Catalog
                // topic.
                foreach (var session in sessions ?? Sessions)
                {
                    var catalog = VisusHandler.BuildCatalogJson(session.Value.UserName, session.Value);
                    if (!string.IsNullOrEmpty(catalog))
                        StationRuntime.SendPublishOfTopic("$Visu/Catalog", catalog, "VisuCatalog", 0, false);
                }
            };
        }

        /// <summary>
        /// Cancelling before the base stop ends the LogProcessLifecycle retry delay at once. The
        /// source is disposed even if the base stop throws, which is why LogProcessLifecycle reads
        /// the token under an ObjectDisposedException guard.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken) {
            // Cancel the shutdown CTS first so callbacks queued mid-shutdown see the cancellation.
            try { _shutdownCts?.Cancel(); } catch (ObjectDisposedException) { }

            try
            {
            await base.StopAsync(cancellationToken);
            }
            finally
            {
                _shutdownCts?.Dispose();
            }
        }

        /// <summary>
        /// Merges bursts of license transitions: the first caller starts a worker, and callers
        /// arriving while it runs only set the dirty flag. Three transitions during one worker run
        /// therefore cause at most one extra pass, not three more workers.
        /// </summary>
        private void ScheduleLotHold()
        {
            lock (_lotHoldGate)
            {
                if (_lotHoldRunning == 1)
                {
                    _lotHoldDirty = 1;
                    return;
                }
                _lotHoldRunning = 1;
            }
            // The worker is started outside the lock, so ApplyLotHold can take the same gate
            // without blocking on this caller.
            _ = Task.Run(ApplyLotHold);
        }

        // Runs on the thread pool. Drains dirty flags until LicenseManager.IsMqttBlocked is stable,
        // so rapid transitions collapse into one final state instead of racing Hold ↔ Resume.
        private void ApplyLotHold()
        {
            // Reads IsMqttBlocked once per pass and applies either hold or resume to actions
            // first, then routes.
            while (true)
            {
                var brokerBlocked = LicenseManager.IsMqttBlocked;
                if (brokerBlocked)
                {
                    ActionHandler.HoldWhileUnregistered();
                    RouteHandler.HoldWhileUnregistered();
                }
                else
                {
                    ActionHandler.ResumeAfterRegistration();
                    RouteHandler.ResumeAfterRegistration();
                }

                lock (_lotHoldGate)
                {
                    // Stops when no change was signalled, or when the current state equals the one
                    // just applied. Example: Hold was applied, then a transition to active
                    // arrives, so dirty is 1 and blocked is now false, and the loop runs again to
                    // resume. Running is cleared under the same lock ScheduleLotHold checks, so a
                    // late caller either sets dirty before this check or starts a new worker after
                    // it.
                    if (_lotHoldDirty == 0 || LicenseManager.IsMqttBlocked == brokerBlocked)
                    {
                        _lotHoldDirty = 0;
                        _lotHoldRunning = 0;
                        return;
                    }
                    _lotHoldDirty = 0;
                }
            }
        }

        /// <summary>
        /// Wakes every 10 seconds until cancelled. Only the first successful tick runs the route
        /// and Thing startup, and later ticks just wait. Because the done flag is set only after
        /// every step succeeds, a startup exception is logged and the whole startup is tried again
        /// on the next tick.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {   
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken); // Wait 10 seconds

                    // Routes start before Things. The flag below is reached only when all four
                    // calls return without throwing.
                    if (!_startupRoutesAndThingsDone)
                    {
                        RouteHandler.StartRoutesLoadedAtBoot();
                        RouteHandler.StartSettingReload();
                        logger.LogInformation("Routes have been initialized.");

                        // Mirror the route settings reload for native Things: start each retained Thing's driver from its settings.
                        ThingStartup.Run();

                        // Prevent repeating the one-time reload
                        _startupRoutesAndThingsDone = true;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Host is stopping — exit quietly.
                    logger.LogInformation("MQTT Broker background loop stopping (cancellation requested).");
                    break;
                }
                catch (Exception ex)
                {
                    await Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "ExecuteAsync", "An error occurred in MQTT Broker", "An error occurred in MQTT Broker {Exception}", ex);
                }
            }
        }

        /// <summary>
        /// Publishes a full snapshot of broker state on $SYS topics. The async Log methods are
        /// called without await, so each runs until its first await and then finishes later. The
        /// catch here therefore only sees exceptions thrown synchronously by the non-async steps.
        /// </summary>
        public void SendInformation() {
            try {

                LogVersion();
                LogProcessLifecycle();

                LogMemoryInformation();

                LogConnectedClients();
                LogConnectedSessions();
                LogRetainedObjects();

                LogCurrentConfig();
                LogCurrentUsers();

                LogRules();
                LogModels();
                LogRoutes();
                LogRouteStatuses();
                LogRouteCertificates();
                BrokerCertificatePublisher.PublishIfDue();
                LogActions();
                LogVisus();
                ProjectManager.PublishRetainedState();
                ThingSysPublisher.Active?.RequestStatus();

                // Enter a new thread to not block the main Thread as this could end in a "timeout condition" because it is exclusively a debugging information for Python Environment
                Task.Run(async () =>
                {
                    await LogPythonInformation();
                });

            }
            catch {
                logger.LogError("An error occurred while logging system information.");
            }
        }

        public void SendGlobalStats()
        {
            LogGlobalStats();
        }

        // Singular path for publishing Coflux internal MQTT messages
        public async Task PublishAsync(MqttApplicationMessage feedback, string clientId = Config.BrokerCommsClientId, int qos = 0, bool retain = false)
        {
            // Returns without doing anything when the server is absent or not started, so callers
            // cannot tell a dropped message from a delivered one. SenderClientId is what the
            // intercept and route hand-off see as the sender.
            if (mqttServer is not null && mqttServer.IsStarted) 
            {
                await mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(feedback)
                {
                    SenderClientId = clientId
                });
            }
        }

        /// <summary>
        /// Each connect attempt increments exactly one counter. Connects is incremented when the
        /// final reason is Success. Auth failures is incremented for every other code, including
        /// reserved ids, policy refusals and exceptions turned into UnspecifiedError.
        /// </summary>
        public async Task ValidateConnectionAsync(ValidatingConnectionEventArgs context)
        {
            var action = "ValidateConnection";

            try
            {
                await ValidateConnectionCoreAsync(context, action).ConfigureAwait(false);
            }
            finally
            {
                if (context.ReasonCode == MqttConnectReasonCode.Success)
                    Telemetry.FleetMetrics.BrokerCounters.IncrementConnects();
                else
                    Telemetry.FleetMetrics.BrokerCounters.IncrementAuthFailures();
            }
        }

        /// <summary>
        /// Checks run in this order: reserved id, authentication, clean-session policy,
        /// session-expiry cap, connect rules. The first failure sets the reason code and returns.
        /// Sessions, the snapshot, the durability record, connect scripts, stats and OIDC expiry
        /// are touched only after Success, so a rejected attempt changes none of them.
        /// </summary>
        private async Task ValidateConnectionCoreAsync(ValidatingConnectionEventArgs context, string action)
        {
            try
            {
                // Client ids reserved for broker internals are never admitted.
                if (ClusterSecurity.IsReservedClientId(context.ClientId))
                {
                    context.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.ClientIdentifierNotValid;

                    await Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, action,
                        "Connection refused: client id is reserved for broker internals",
                        "ClientId: {ClientId} , Endpoint: {Endpoint}",
                        context.ClientId, context.Endpoint ?? string.Empty);
                    return;
                }

                // With OIDC disabled, no token validator is built and AuthenticateAsync receives
                // null for the token callback.
                var oidcEnabled = Config.MQTTConfig.Oidc.Enabled;
                var oidcValidator = oidcEnabled ? TalroTix.MQTT.Auth.OidcAuthenticator.Instance : null;

                var auth = await TalroTix.MQTT.Auth.ConnectAuthenticator.AuthenticateAsync(
                    context.UserName,
                    context.Password,
                    oidcValidator is null ? null : token => oidcValidator.ValidateAsync(token),
                    MQTTUsers.GetUserByUsername,
                    Config.MQTTConfig.AnonymousLogin).ConfigureAwait(false);

                // Decide turns the authentication result into an optional log entry and an
                // optional reject code. A null RejectWith means the connection continues to the
                // policy checks.
                var decision = TalroTix.MQTT.Auth.ConnectAuthenticator.Decide(auth, context.UserName);
                if (decision.Log is { } authLog)
                {
                    await Logger.LogActionAsync(authLog.Level, authLog.Outcome, action,
                        authLog.Description, authLog.MessageTemplate, authLog.Args);
                }

                if (decision.RejectWith is { } rejectWith)
                {
                    context.ReasonCode = rejectWith;
                    LogValidationResult(context);
                    return;
                }

                var authenticatedUser = auth.User;
                var oidcExpiresAt = auth.OidcExpiresAt;

                // When the broker is configured for clean sessions, a connect
                // asking for a persistent session is refused.
                if (Config.MQTTConfig.CleanSession)
                {
                    // CleanSession is nullable. When the broker forces clean sessions, anything
                    // other than an explicit true, whether false or null, is refused as
                    // NotAuthorized.
                    if (context.CleanSession != true)
                    {
                        context.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.NotAuthorized;
                        LogValidationResult(context, authenticatedUser);
                        return;
                    }
                }

                // Only non-clean sessions are compared against the configured cap. Clean sessions
                // and a cap of 0 always pass.
                if (!ApplyConfiguredSessionExpiry(context))
                {
                    context.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.NotAuthorized;
                    LogValidationResult(context, authenticatedUser);
                    return;
                }

                if (!EvaluateConnectRules(context, authenticatedUser))
                {
                    context.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.NotAuthorized;
                    LogValidationResult(context, authenticatedUser);
                    return;
                }

                context.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.Success;
                LogValidationResult(context, authenticatedUser);

                // Feed per-client connection identity to the durability module.
                DurabilityModule.NoteConnectionAccepted(
                    context.ClientId,
                    context.ProtocolVersion,
                    context.CleanSession,
                    context.SessionExpiryInterval);

                // Anonymous clients are stored with a placeholder user named anonymous, so later
                // lookups find a non-null user. An existing entry for the same id is replaced,
                // which is how a reconnect picks up its new user.
                AddOrUpdateSession(context.ClientId, authenticatedUser ?? new MQTTUser() { UserName = "anonymous" });
                RememberClientConnectionSnapshot(context);

                if (TalroTix.LOT.ScriptManager.HasConnectActions)
                {
                    TalroTix.LOT.ScriptManager.DispatchConnectActions(
                        BuildConnectSessionContext(context, authenticatedUser?.UserName));
                }

                // The stats update runs on the thread pool, so the connect handshake does not wait
                // for it.
                _ = Task.Run(async () => await BrokerStatsAccumulator.IncrementClientConnectionAsync());

                // Expiry is scheduled only when authentication reported an expiry time and the
                // config asks to disconnect on expiry. Otherwise the client stays connected after
                // its token lapses.
                if (oidcExpiresAt is { } expiresAt)
                {
                    if (Config.MQTTConfig.Oidc.DisconnectOnExpiry)
                        _oidcExpiry.Schedule(context.ClientId, expiresAt);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes UnspecifiedError, which the outer finally counts as an
                // auth failure. Only the exception message is logged.
                context.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.UnspecifiedError;
                await Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, action, "An error occurred during Validation of User", "Message: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// With no Connect rules defined, every authenticated connect passes. Otherwise an
        /// unauthenticated client is checked as a user named by the username it sent, or anonymous,
        /// with no topic and with the remote endpoint text as the last argument.
        /// </summary>
        private static bool EvaluateConnectRules(ValidatingConnectionEventArgs context, MQTTUser? currentUser)
        {
            if (!PermissionRules.HasRulesFor(OperationType.Connect))
                return true;

            var rulesUser = currentUser ?? new MQTTUser { UserName = context.UserName ?? "anonymous" };

            return PermissionRules.CheckPermission(
                OperationType.Connect,
                rulesUser,
                null,
                context.ClientId ?? string.Empty,
                context.RemoteEndPoint?.ToString() ?? string.Empty);
        }

        private static bool ApplyConfiguredSessionExpiry(ValidatingConnectionEventArgs context)
        {
            // A non-clean session may not ask for a longer expiry than the configured one.
            var defaultExpiry = Config.MQTTConfig.SessionExpiryInterval;
            // Example: cap 3600 and a persistent session asking for 7200 gives 7200 <= 3600,
            // false, so the connect is refused. Asking for 3600 passes. This method only compares;
            // it does not change the requested interval.
            if (defaultExpiry == 0 || context.CleanSession == true)
                return true;

            return context.SessionExpiryInterval <= defaultExpiry;
        }

        /// <summary>
        /// Forces the broker-side disconnect for a client whose OIDC access token just
        /// expired, with reason NotAuthorized.
        /// </summary>
        private async Task DisconnectExpiredClientAsync(string clientId)
        {
            // Does nothing once the server is gone or stopped, for example after shutdown. The log
            // entry is written only after the disconnect call returns.
            var server = mqttServer;
            if (server is null || !server.IsStarted)
                return;

            await server.DisconnectClientAsync(clientId, MqttDisconnectReasonCode.NotAuthorized).ConfigureAwait(false);
            await Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success,
                "OidcTokenExpiry", "Disconnected client on access-token expiry", "ClientId: {ClientId}", clientId);
        }

        /// <summary>
        /// Picks the log level from the disconnect type: clean is information, unclean is error,
        /// takeover is warning, and any other type keeps the information/success defaults. It then
        /// dispatches disconnect scripts and clears per-connection state except on takeover.
        /// </summary>
        public async Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs e)
        {
            Telemetry.FleetMetrics.BrokerCounters.IncrementDisconnects();
            Logger.Outcome outcome = Logger.Outcome.Success;
            Logger.Level logLevel = Logger.Level.Information;
            var disconnectCode = "Client Disconnection";
            var disconnectTypeDescription = "Disconnection occurred with unclear context.";

            // The message template and the argument array come from two enumerations of this
            // dictionary. With no removals they yield entries in the same order, so placeholders
            // and arguments stay paired.
            var descriptionChunks = new Dictionary<string, string>
            {
                { "ClientID", e.ClientId },
                { nameof(e.DisconnectType), e.DisconnectType.ToString() },
                { nameof(e.Endpoint), e.Endpoint }
            };

            switch (e.DisconnectType)
            {
                case MQTTnet.Server.MqttClientDisconnectType.Clean:
                    disconnectTypeDescription = "Client disconnected cleanly.";
                    logLevel = Logger.Level.Information;
                    outcome = Logger.Outcome.Success;
                    break;
                case MQTTnet.Server.MqttClientDisconnectType.NotClean:
                    disconnectTypeDescription = "Client disconnected uncleanly.";
                    outcome = Logger.Outcome.Fail;
                    logLevel = Logger.Level.Error;
                    break;
                case MQTTnet.Server.MqttClientDisconnectType.Takeover:
                    disconnectTypeDescription = "Client disconnected due to takeover from other client.";
                    outcome = Logger.Outcome.Fail;
                    logLevel = Logger.Level.Warning;
                    break;
            }

            var description = $"Client ID: {e.ClientId}. Endpoint: {e.Endpoint}. {disconnectTypeDescription}";

            if (e.ReasonCode is { } reasonCode)
                description += $" Reason Code: {reasonCode}.";

            if (!string.IsNullOrEmpty(e.ReasonString))
                description += $" Reason: {e.ReasonString}.";

            await Logger.LogEventAsync(logLevel, outcome, disconnectCode,
                disconnectTypeDescription,
                string.Join(", ", descriptionChunks.Select(kv => $"{kv.Key}= {kv.Value}")),
                descriptionChunks.Values.ToArray());

            if (TalroTix.LOT.ScriptManager.HasDisconnectActions)
            {
                // Sessions keeps its entry after disconnect, so the user name is still found here.
                // An unknown id yields the default user instead.
                var user = GetUserFromSession(e.ClientId);
                TalroTix.LOT.ScriptManager.DispatchDisconnectActions(
                    BuildDisconnectSessionContext(e, user?.UserName));
            }

            // Sessions is not cleared on disconnect, so the user mapping outlives the connection
            // until the client id reconnects.
            // On takeover the client id already belongs to the new connection, so its snapshot
            // and expiry stay in place.
            if (e.DisconnectType != MQTTnet.Server.MqttClientDisconnectType.Takeover)
            {
                // Must stay after the script dispatch above, because BuildDisconnectSessionContext
                // reads this snapshot for the endpoint and clean-session flag, and this removal
                // deletes it.
                _clientConnectionSnapshots.TryRemove(e.ClientId, out _);
                _oidcExpiry.Cancel(e.ClientId);
            }

            // Drop any panel-view subscription this client was holding.
            Visus.VisuInteractionHandler.ClearClientSubscriptions(e.ClientId);
        }

        /// <summary>
        /// The user falls back from the authenticated name, to the username the client sent, to
        /// anonymous. CleanSession is true only for an explicit true.
        /// </summary>
        private ClientSessionContext BuildConnectSessionContext(ValidatingConnectionEventArgs context, string? userName)
            => new()
            {
                ClientId = context.ClientId ?? string.Empty,
                User = userName ?? context.UserName ?? "anonymous",
                Endpoint = context.Endpoint ?? string.Empty,
                CleanSession = context.CleanSession == true
            };

        /// <summary>
        /// Prefers the endpoint from the event, then the one saved at connect. CleanSession
        /// defaults to false when no snapshot exists, for example for a client that was never
        /// validated here.
        /// </summary>
        private ClientSessionContext BuildDisconnectSessionContext(ClientDisconnectedEventArgs e, string? userName)
        {
            _clientConnectionSnapshots.TryGetValue(e.ClientId, out var snapshot);

            return new ClientSessionContext
            {
                ClientId = e.ClientId ?? string.Empty,
                User = userName ?? string.Empty,
                Endpoint = e.Endpoint ?? snapshot?.Endpoint ?? string.Empty,
                CleanSession = snapshot?.CleanSession ?? false,
                DisconnectReason = FormatDisconnectReason(e)
            };
        }

        /// <summary>
        /// The endpoint comes only from the connect snapshot, and is empty when there is none. The
        /// topic passed in is the full filter, including any $share prefix.
        /// </summary>
        private ClientSessionContext BuildSubscribeSessionContext(string clientId, string? userName, string topic, int qos)
        {
            _clientConnectionSnapshots.TryGetValue(clientId, out var snapshot);

            return new ClientSessionContext
            {
                ClientId = clientId ?? string.Empty,
                User = userName ?? string.Empty,
                Endpoint = snapshot?.Endpoint ?? string.Empty,
                CleanSession = snapshot?.CleanSession ?? false,
                SubscribeTopic = topic ?? string.Empty,
                SubscribeQos = qos
            };
        }

        /// <summary>
        /// Example: a Clean disconnect with ReasonCode NormalDisconnection and no reason string
        /// gives "Clean (NormalDisconnection)". Adding a reason string appends ": " and the string.
        /// </summary>
        private static string FormatDisconnectReason(ClientDisconnectedEventArgs e)
        {
            var reason = e.DisconnectType.ToString();
            if (e.ReasonCode.HasValue)
                reason += $" ({e.ReasonCode.Value})";
            if (!string.IsNullOrEmpty(e.ReasonString))
                reason += $": {e.ReasonString}";
            return reason;
        }

        /// <summary>
        /// Samples MQTTnet's per-connection traffic counters and feeds the
        /// telemetry pipeline.
        /// </summary>
        public async Task SampleConnectionTrafficAsync()
        {
            // Failures are logged only at debug level and never reach the caller, so a sampling
            // error costs one sample at most.
            try
            {
                var server = mqttServer;
                if (server is null || !server.IsStarted)
                    return;

                var clients = await server.GetClientsAsync().ConfigureAwait(false);

                var sample = BrokerStatsAccumulator.SampleConnectionTraffic(clients);
                Telemetry.FleetMetrics.FleetMetricsRuntime.OnTrafficSample(in sample);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Failed to sample per-connection MQTT traffic counters");
            }
        }

        /// <summary>
        /// Checks the filter shape, then asks MQTTUsers.SubscribeTopic about the filter with any
        /// $share prefix stripped, so a share group cannot hide a $SYS filter. System and
        /// non-system filters differ only in the system flag and the retained-buffer refresh.
        /// Accepted filters then trigger catalog publishing or panel tracking, and subscribe
        /// scripts.
        /// </summary>
        public Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs context)
        {
            const string subscriptionCode = "SubscriptionReceived";

            if (Config.isDebugFullLog())
                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    subscriptionCode, "Subscription Started for  - " + context.TopicFilter.Topic + " ",
                    " Client= {Client} , Topic= {Topic}", context.ClientId, context.TopicFilter.Topic);

            try
            {
                // An invalid filter is answered with TopicFilterInvalid without counting an ACL
                // denial or writing a log entry.
                if (!IsValidTopicFilter(context.TopicFilter.Topic))
                {
                    context.ProcessSubscription = false;
                    context.Response.ReasonCode = MQTTnet.Protocol.MqttSubscribeReasonCode.TopicFilterInvalid;
                    return Task.CompletedTask;
                }

                // Example: $share/g/$SYS/x becomes $SYS/x, so it takes the system branch below.
                var innerTopic = StripSharedSubscriptionPrefix(context.TopicFilter.Topic);

                if (isSystemTopic(innerTopic))
                {
                    var user = GetUserFromSession(context.ClientId);
                    var feedback = MQTTUsers.SubscribeTopic(user.UserName, innerTopic, true, context.ClientId);
                    if (feedback == TopicRule.Feedback.Ok)
                    {
                        context.ProcessSubscription = true;
                        // Stats are keyed by the full filter, including any $share prefix, and
                        // updated off the calling thread.
                        _ = Task.Run(async () => await BrokerStatsAccumulator.IncrementSubscriptionAsync(context.TopicFilter.Topic));
                        LogMessage(context, true);
                    }
                    else
                    {
                        DenySubscription(context);
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, subscriptionCode,
                            $"Subscription denied: {feedback}", " Client= {Client} , Topic= {Topic}",
                            context.ClientId, context.TopicFilter.Topic);
                    }
                }
                else
                {
                    var user = GetUserFromSession(context.ClientId);
                    var feedback = MQTTUsers.SubscribeTopic(user.UserName, innerTopic, false, context.ClientId);
                    if (feedback == TopicRule.Feedback.Ok)
                    {
                        context.ProcessSubscription = true;

                        // Copies the server's retained store into _retainedTopicsBuffer in the
                        // background, where LogRetainedObjects republishes it on its next run. The
                        // subscription itself is accepted without waiting for the copy.
                        if (Config.MQTTConfig.ResendRetainTopics)
                        {
                            _ = Task.Run(async () =>
                            {
                                var retainedMessages = await mqttServer.GetRetainedMessagesAsync();
                                foreach (var retainedMessage in retainedMessages)
                                {
                                    _retainedTopicsBuffer.AddOrUpdate(
                                        retainedMessage.Topic, retainedMessage, (key, existingValue) => retainedMessage);
                                }
                            });
                        }

                        LogMessage(context, true);
                    }
                    else
                    {
                        DenySubscription(context);
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, subscriptionCode,
                            $"Subscription denied: {feedback}", " Client= {Client} , Topic= {Topic}",
                            context.ClientId, context.TopicFilter.Topic);
                    }
                }

                // ProcessSubscription is true here only when one of the two branches above
                // accepted the filter.
                if (context.ProcessSubscription)
                {
                    // This is an exact match on the unstripped filter, so a $share form of the
                    // catalog topic goes to panel tracking instead of catalog publishing.
                    if (context.TopicFilter.Topic == "$Visu/Catalog")
                    {
                        // The catalog is built for the subscribing session's user.
                        var catalogUser = GetUserFromSession(context.ClientId);
                        _ = Task.Run(() => VisusHandler.PublishCatalogForUser(catalogUser.UserName, catalogUser));
                    }
                    else
                    {
                        // Track panel view subscriptions; no-op for non-panel topic filters.
                        Visus.VisuInteractionHandler.RegisterPanelViewSubscription(context.ClientId, context.TopicFilter.Topic);
                    }

                    if (TalroTix.LOT.ScriptManager.HasSubscribeActions)
                    {
                        var user = GetUserFromSession(context.ClientId);
                        TalroTix.LOT.ScriptManager.DispatchSubscribeActions(
                            BuildSubscribeSessionContext(
                                context.ClientId,
                                user?.UserName,
                                context.TopicFilter.Topic,
                                (int)context.TopicFilter.QualityOfServiceLevel));
                    }
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, subscriptionCode,
                    "An error occurred during Subscription Validation", "Message: {Message}", ex.Message);
                // Returns a faulted task, so MQTTnet sees the exception. The publish intercept
                // instead turns its errors into a logging task.
                return Task.FromException(ex);
            }
        }

        // Single deny path for subscription intercept.
        private static void DenySubscription(InterceptingSubscriptionEventArgs context)
        {
            // Every subscription denial is counted, whether or not the client has a session.
            // RejectPublishNotAuthorized counts only clients with a session.
            Telemetry.FleetMetrics.BrokerCounters.IncrementAclDeniedSubscribe();
            context.ProcessSubscription = false;
            context.Response.ReasonCode = MQTTnet.Protocol.MqttSubscribeReasonCode.NotAuthorized;
        }

        // Single reject path for publish-intercept denials. Does not bump any deny counter.
        private static void RejectPublish(InterceptingPublishEventArgs context, MQTTnet.Protocol.MqttPubAckReasonCode reasonCode)
        {
            context.ProcessPublish = false;
            context.Response.ReasonCode = reasonCode;
        }

        // Authz-deny wrapper: counts the denial only for clients with a known session.
        private void RejectPublishNotAuthorized(InterceptingPublishEventArgs context)
        {
            // A client id with no Sessions entry is rejected without being counted as an ACL
            // denial.
            if (Sessions.ContainsKey(context.ClientId))
                Telemetry.FleetMetrics.BrokerCounters.IncrementAclDeniedPublish();

            RejectPublish(context, MqttPubAckReasonCode.NotAuthorized);
        }

        public Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs context)
        {
            try
            {
                // Returning Task.CompletedTask avoids allocating a Task when every gate ran
                // synchronously. Only the quorum gate and the route hand-off can leave work
                // pending.
                var pending = InterceptPublishCore(context);
                return pending.IsCompletedSuccessfully ? Task.CompletedTask : pending.AsTask();
            }
            catch (Exception ex)
            {
                // Errors are logged and the returned task is the logging task, so an exception
                // does not fault MQTTnet's interceptor; the publish is not delivered.
                context.ProcessPublish = false;
                return Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "MQTT Broker Publish Received", "An error occurred in MQTT Broker during Publish from ",
                    "Error: {Message} , Client: {client} , Topic: {topic}",
                    ex.Message, context.ClientId, context.ApplicationMessage.Topic);
            }
        }

        // MQTT 5.0 §4.7.1 publish topic name: not empty and no wildcards.
        internal static bool IsValidPublishTopicName(string topic) =>
            !string.IsNullOrEmpty(topic) && topic.AsSpan().IndexOfAny('+', '#') < 0;

        // Shared subscriptions: `$share/{group}/{actual-filter}` delivers each match to one session in the group.
        internal static string StripSharedSubscriptionPrefix(string filter) =>
            !string.IsNullOrEmpty(filter) && filter.StartsWith(SharedSubscriptionPrefix, StringComparison.Ordinal)
            && filter.IndexOf('/', SharedSubscriptionPrefix.Length) is >= 0 and var slash
                ? filter[(slash + 1)..]
                : filter;

        // MQTT 5.0 shared-subscription shape so group-name `#`/`+` cannot fake a wildcard inner filter.
        internal static bool IsValidTopicFilter(string filter)
        {
            // Examples: a/+/c and a/# pass; a/#/c, a/b# and a+ fail. $share/g/a/# passes, while
            // $share/#/a, $share//a, $share/g/ and the nested $share/g/$share/h/a all fail.
            if (string.IsNullOrEmpty(filter))
                return false;

            // A share name must be non-empty and free of wildcards, and the inner filter must be
            // non-empty and not itself shared. The inner filter then gets the same level checks.
            if (filter.StartsWith(SharedSubscriptionPrefix, StringComparison.Ordinal))
            {
                var slash = filter.IndexOf('/', SharedSubscriptionPrefix.Length);
                if (slash < 0)
                    return false;

                var shareName = filter.Substring(SharedSubscriptionPrefix.Length, slash - SharedSubscriptionPrefix.Length);
                if (shareName.Length == 0 || shareName.Contains('+') || shareName.Contains('#'))
                    return false;

                var inner = filter[(slash + 1)..];
                if (inner.Length == 0 || inner.StartsWith(SharedSubscriptionPrefix, StringComparison.Ordinal))
                    return false;

                return IsValidTopicFilter(inner);
            }

            // Splitting keeps empty levels, so a//b and /a are accepted. Only the placement of
            // wildcards is checked here.
            var levels = filter.Split('/');
            for (var i = 0; i < levels.Length; i++)
            {
                var segment = levels[i];

                // '#' is only valid as the entire final topic level.
                if (segment.Contains('#') && (segment != "#" || i != levels.Length - 1))
                    return false;

                // '+' must occupy an entire level.
                if (segment.Contains('+') && segment != "+")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the gates in order: forbidden process write, topic name, rate limit, activation,
        /// cluster route, replication and federation diversion, permission, payload rules, Visu
        /// interaction, then the cluster startup and quorum gates. Each rejection sets its reason
        /// and returns default, so later gates never see a rejected publish.
        /// </summary>
        private System.Threading.Tasks.ValueTask InterceptPublishCore(InterceptingPublishEventArgs context)
        {
            // The client id is passed in, so which senders may write these topics is decided in
            // BrokerProcessSysTopics. This check runs before the internal-sender test below.
            if (BrokerProcessSysTopics.IsForbiddenProcessWrite(context.ApplicationMessage?.Topic, context.ClientId))
            {
                RejectPublishNotAuthorized(context);
                LogMessage(context, false);
                return default;
            }

            // Broker-internal senders skip the topic-name, rate, activation, permission, Visu and
            // cluster-startup checks. For the payload gate, the flag is handed to
            // ShouldEvaluateAfterAuth.
            bool isLilianeMarise = IsClientLilianeMarise(context.ClientId);

            // Reject invalid topic names from non-internal publishers before any other work runs.
            if (!isLilianeMarise && !IsValidPublishTopicName(context.ApplicationMessage.Topic))
            {
                RejectPublish(context, MqttPubAckReasonCode.TopicNameInvalid);
                return default;
            }

            MQTTUser publisherUser = null;
            if (!isLilianeMarise && _rateLimiter.IsEnabled)
            {
                // The rate key is the client id, so limits apply per connection id rather than per
                // user.
                var rateKey = context.ClientId;
                if (!_rateLimiter.CheckRateLimit(context.ClientId, rateKey, out _))
                {
                    RejectPublish(context, MqttPubAckReasonCode.QuotaExceeded);
                    return default;
                }
            }

            // The payload is copied into one array here and reused by every later consumer, from
            // the cluster unpacking to the route hand-off.
            var payloadBytes = context.ApplicationMessage.Payload.ToArray();

            // Activation gate: while this node is running but unactivated, refuse every
            // publish except the gate allow-list.
            if (!isLilianeMarise && LicenseManager.IsMqttBlocked
                && !ActivationGate.MayPublishWhileBlocked(context.ApplicationMessage.Topic))
            {
                RejectPublishNotAuthorized(context);
                LogMessage(context, false);
                return default;
            }

            // publisherUser stays null for internal senders. Everyone else gets a non-null user
            // from GetUserFromSession, with the default user for unknown ids.
            if (!isLilianeMarise)
            {
                var topic = context.ApplicationMessage.Topic;
                publisherUser = GetUserFromSession(context.ClientId);

                // Cluster route envelopes are consumed and never delivered. ProcessPublish is
                // cleared first, so every exit below, including success, drops the original
                // message. An authorized envelope is unpacked and its inner message re-injected
                // under the broker id with a Peer suffix. An envelope that fails to unpack is
                // dropped without a log entry.
                var _clusterRouteTopic = ClusterRouteHelper.IsClusterRouteTopic(topic.AsSpan());
                if (_clusterRouteTopic)
                {
                    context.ProcessPublish = false;
                    if (!IsAuthorizedClusterPublisher(publisherUser, topic, context.ClientId))
                    {
                        RejectPublishNotAuthorized(context);
                        LogMessage(context, false);
                        return default;
                    }
                    var feedback = TryParseClusterMessage(payloadBytes);
                    // The re-inject is not awaited, so the intercept returns before the inner
                    // message is delivered.
                    if (feedback != null) PublishAsync(feedback, Config.BrokerCommsClientId + "Peer");
                    return default;
                }

                // Replication messages are consumed in the same way: cleared first, checked
                // against cluster peer users, then handed to ReplicationManager.
                var _replicationTopic = ReplicationManager.IsReplicationTopic(topic);
                if (_replicationTopic)
                {
                    context.ProcessPublish = false;
                    // Only cluster peer users may write replication state.
                    if (!ClusterSecurity.IsClusterPeerUser(publisherUser?.UserName))
                    {
                        RejectPublishNotAuthorized(context);
                        LogMessage(context, false);
                        return default;
                    }
                    ReplicationManager.HandleInbound(topic, payloadBytes);
                    return default;
                }

                // Federation envelopes are consumed too; the link checks each one against its shared secret.
                if (Clustering.Federation.FederationManager.IsFederationTopic(topic))
                {
                    context.ProcessPublish = false;
                    Clustering.Federation.FederationManager.HandleInbound(topic, payloadBytes);
                    return default;
                }

                // Visu action-invoke topics are always checked as ordinary Publish. Other topics
                // use PublishSys when they start with $SYS, compared case-sensitively.
                OperationType operation;
                if (VisuInteractionHandler.TryParseActionInvokeTopic(topic, out _))
                {
                    operation = OperationType.Publish;
                }
                else
                {
                    operation = IsSystemTopic(topic) ? OperationType.PublishSys : OperationType.Publish;
                }

                // The last argument is null for publishes. The connect check passes the remote
                // endpoint in that position.
                var permitted = PermissionRules.CheckPermission(operation, publisherUser, topic, context.ClientId, null);

                if (permitted)
                {
                    context.ProcessPublish = true;
                    _ = BrokerStatsAccumulator.IncrementPublishAsync(topic);

                    // Runs after the stats count. A handler that returns true hides the message
                    // from subscribers, but it still counts as a successful publish in the log
                    // below.
                    if (publisherUser != null && CheckForStationCommandsAndIfWeNeedToHide(context, publisherUser.UserName))
                    {
                        context.ProcessPublish = false;
                    }

                    LogMessage(context, true);
                }
                else
                {
                    RejectPublishNotAuthorized(context);
                    LogMessage(context, false);
                }
            }
            else
            {
                context.ProcessPublish = true;
            }

            // Exits for every rejection or diversion above, so the payload gate and the cluster
            // gates see only messages still headed for delivery.
            if (!context.ProcessPublish)
                return default;

            // Publish-rule payload gate. Retained clears (empty retained payloads) are exempt.
            if (PublishPayloadGate.ShouldEvaluateAfterAuth(context.ProcessPublish, isLilianeMarise)
                && !PublishPayloadGate.IsRetainedClear(payloadBytes, context.ApplicationMessage.Retain)
                && !PermissionRules.EvaluatePublishPayload(
                    context.ApplicationMessage.Topic, payloadBytes, publisherUser, context.ClientId))
            {
                // A payload-rule failure is reported as PayloadFormatInvalid. Retained clears
                // never reach this gate.
                RejectPublish(context, MqttPubAckReasonCode.PayloadFormatInvalid);
                LogMessage(context, false);
                return default;
            }

            // $Visu/Interaction/# publishes are broker-intercepted (not routed to other subscribers).
            if (!isLilianeMarise && VisuInteractionHandler.TryHandlePublish(context, publisherUser))
            {
                // Intercepted: broker handled the interaction internally.
                context.ProcessPublish = false;
                return default;
            }

            // QoS>=1 client publishes are refused while the cluster is starting up.
            if (!isLilianeMarise && (int)context.ApplicationMessage.QualityOfServiceLevel >= 1
                && ReplicationManager.IsStartingUp
                && !context.ApplicationMessage.Topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase))
            {
                // QoS 1 and 2 client publishes get QuotaExceeded with a reason string while
                // replication starts up. QoS 0 and topics starting with $SYS/, in any case, pass
                // through.
                context.ProcessPublish = false;
                context.Response.ReasonCode = MqttPubAckReasonCode.QuotaExceeded;
                context.Response.ReasonString = "Cluster starting";
                return System.Threading.Tasks.ValueTask.CompletedTask;
            }

            // QoS>=1 client publishes await the replication quorum while the gate is active.
            if (!isLilianeMarise && (int)context.ApplicationMessage.QualityOfServiceLevel >= 1
                && ReplicationManager.IsGateActive
                && !context.ApplicationMessage.Topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase))
            {
                // Only this path leaves the publish pending: the interceptor waits for the quorum
                // before the message is delivered.
                return GateThenContinueAsync(context, payloadBytes, isLilianeMarise);
            }

            // Internal senders, QoS 0 publishes and $SYS/ topics continue directly without waiting
            // for a quorum.
            return ContinuePublish(context, payloadBytes, isLilianeMarise);
        }

        // Awaits the replication quorum before continuing the publish; on failure the publish
        // is rejected with a reason code and reason string.
        private async System.Threading.Tasks.ValueTask GateThenContinueAsync(
            InterceptingPublishEventArgs context, byte[] payloadBytes, bool internalMQTTClient)
        {
            // The gate fills gateRecord with a replication record id, which ContinuePublish uses
            // to mark delivery and tag the forward.
            var gateRecord = new GateRecord();
            var outcome = await ReplicationManager.GateQosPublishDetailedAsync(
                context.ClientId,
                context.ApplicationMessage.Topic,
                payloadBytes,
                (int)context.ApplicationMessage.QualityOfServiceLevel,
                context.ApplicationMessage.Retain,
                context.CancellationToken,
                gateRecord).ConfigureAwait(false);

            // Any outcome other than Durable rejects the publish. StorageFailed maps to
            // UnspecifiedError and every other outcome to QuotaExceeded, each with its own reason
            // string.
            if (outcome != QuorumGateOutcome.Durable)
            {
                context.ProcessPublish = false;
                context.Response.ReasonCode = outcome == QuorumGateOutcome.StorageFailed
                    ? MqttPubAckReasonCode.UnspecifiedError
                    : MqttPubAckReasonCode.QuotaExceeded;
                context.Response.ReasonString = outcome == QuorumGateOutcome.StorageFailed
                    ? "Cluster replication storage failure"
                    : "Cluster replication quorum unavailable";

                await Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "Replication Quorum",
                    "QoS>=1 publish rejected: replication quorum unavailable.",
                    "Topic: {topic} , Client: {client} , Outcome: {outcome}",
                    context.ApplicationMessage.Topic, context.ClientId, outcome.ToString()).ConfigureAwait(false);
                return;
            }

            // On a durable outcome, the record id is handed on so the fan-out can mark it
            // delivered and attach it to the forward.
            await ContinuePublish(context, payloadBytes, internalMQTTClient, gateRecord.Value).ConfigureAwait(false);
        }

        // Broker-internal publishes are not handed to routes; peer copies only when a handler watches them.
        internal static bool ShouldHandOffToRoutes(string? clientId)
            => !string.Equals(clientId, Config.BrokerCommsClientId, StringComparison.Ordinal)
               && !string.Equals(clientId, Config.BrokerCommsClientId + "Process", StringComparison.Ordinal)
               && (!Helpers.BrokerMqttClientIds.IsPeerCopy(clientId) || Routes.RouteHandler.HasPeerCopyHandlers);

        /// <summary>
        /// Fans an accepted publish out in a fixed order: script queue, federation capture, cluster
        /// replication or its fallback, then routes. Only the route hand-off can return pending
        /// work; the other steps queue and return.
        /// </summary>
        private static System.Threading.Tasks.ValueTask ContinuePublish(
            InterceptingPublishEventArgs context, byte[] payloadBytes, bool isInternalClient, RecordId? record = default)
        {
            var topic = context.ApplicationMessage.Topic;
            var clientId = context.ClientId;

            // Enqueue publish to inbound worker for LOT evaluation
            ScriptManager.EnqueueTopicUpdate(topic, payloadBytes, isInternalClient, clientId);

            // Federation capture: every link takes the publishes its outbound topics name.
            if (Clustering.Federation.FederationManager.IsActive)
                Clustering.Federation.FederationManager.CaptureLocalPublish(topic, payloadBytes,
                    (int)context.ApplicationMessage.QualityOfServiceLevel, context.ApplicationMessage.Retain, clientId);

            // Cluster fan-out, except for topics excluded from it.
            if (!BrokerProcessSysTopics.IsExcludedFromClusterFanOut(topic))
            {
                // The record is null when the quorum gate did not run. It is marked delivered
                // before the forward and is also passed with it.
                ReplicationManager.MarkDelivered(record);

                var forwarded = ReplicationManager.TryForwardQosMessage(
                    topic, payloadBytes, (int)context.ApplicationMessage.QualityOfServiceLevel,
                    context.ApplicationMessage.Retain, clientId, record);

                // The fallback applies only to senders whose id does not start with the broker id.
                // Broker messages and the ids with the Peer or Process suffix are therefore never
                // re-queued to the cluster.
                if (!forwarded && !clientId.StartsWith(Config.BrokerCommsClientId, StringComparison.Ordinal))
                {
                    // receiver didn't ack — fall back to fire-and-forget
                    RouteHandler.EnqueueClusterMessage(context.ApplicationMessage);
                }
            }

            // The ValueTask from the route queue is returned as-is, so back-pressure there delays
            // the interceptor.
            if (ShouldHandOffToRoutes(clientId))
            {
                return RouteHandler.EnqueueRouteTopicUpdateAsync(
                    topic,
                    payloadBytes,
                    isInternalClient,
                    clientId,
                    (int)context.ApplicationMessage.QualityOfServiceLevel,
                    context.ApplicationMessage.Retain);
            }

            return default;
        }

        /// <summary>
        /// While cluster security is active, only peer users may publish route envelopes. Otherwise
        /// the ordinary PublishSys permission rule decides.
        /// </summary>
        private static bool IsAuthorizedClusterPublisher(MQTTUser user, string topic, string clientId)
        {
            if (ClusterSecurity.IsActive)
                return ClusterSecurity.IsClusterPeerUser(user?.UserName);

            return PermissionRules.CheckPermission(OperationType.PublishSys, user, topic, clientId, null);
        }

        private static bool IsClientLilianeMarise(string clientId)
            => Helpers.BrokerMqttClientIds.IsBrokerInternal(clientId);

        /// <summary>
        /// Case-sensitive, so a $sys/ topic counts as a normal topic when choosing the permission
        /// operation. The handler lookup and the cluster gates compare $SYS/ ignoring case.
        /// </summary>
        private bool IsSystemTopic(string topic) => topic.AsSpan().StartsWith("$SYS".AsSpan(), StringComparison.Ordinal);
        private async Task<MQTTUser> GetUserFromCacheOrSessionAsync(string clientID) => await Task.FromResult(_userCache.GetOrAdd(clientID, (id) => (Sessions.ContainsKey(id) ? Sessions[id] : null) ?? new MQTTUser { AllowedSystemConfiguration = false, AllowedBaseTopic = "#" }));

        /// <summary>
        /// True only when the topic starts with $SYS/ ignoring case, exactly matches a registered
        /// handler topic ignoring case, and that handler returns true. The user name is passed
        /// through to the handler.
        /// </summary>
        private bool CheckForStationCommandsAndIfWeNeedToHide(InterceptingPublishEventArgs context, string user) => context.ApplicationMessage.Topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase) && TopicHandlers.TryGetValue(context.ApplicationMessage.Topic, out Func<InterceptingPublishEventArgs, string, bool> value) && value(context, user);

        /// <summary>
        /// Tries the broad CommandCall permission first. If refused, FlagCommandPermission may name
        /// a narrower operation for this payload, and that operation is checked instead. Returns
        /// true, hiding the message, when the command ran or was refused by the activation gate. A
        /// permission denial returns false, so the publish is still delivered.
        /// </summary>
        private bool HandleCalrorelCommand(InterceptingPublishEventArgs context, string user)
        {
            var mqttUser = GetUserFromSession(context.ClientId);
            bool allowed = PermissionRules.CheckPermission(OperationType.CommandCall, mqttUser, null, context.ClientId);

            if (!allowed)
            {
                var possibleCommand = Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray());
                var guessedPermission = Commands.CommandController.FlagCommandPermission(possibleCommand);
                if (guessedPermission is { } flaggedOperation)
                    allowed = PermissionRules.CheckPermission(flaggedOperation, mqttUser, null, context.ClientId);
            }

            // Everything inside this scope sees the caller's client id, which the reply hook uses
            // to mirror replies to the caller's session topic.
            using (CommandCallerContext.Use(context.ClientId))
            {
                // While the broker is unregistered, only commands allowed by the activation gate
                // run. Everything else gets a reply naming the allowed license commands.
                if (allowed && TalroTix.Licensing.LicenseManager.IsMqttBlocked)
                {
                    var bodyText = Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray());
                    if (!ActivationGate.IsCommandAllowedWhileBlocked(bodyText))
                    {
                        StationRuntime.SendMqttCommandReply(CommandResponseFormatter.FormatOutput(
                            "Broker not registered: only -activateLicense, -loadLicense and -refreshLicense run until it is. Register from Calrorel Hub, with -activate, or with -activateLicense.",
                            false, CommandResponseFormatter.ResolveEnvelopeCommandName(
                                CommandResponseFormatter.TryExtractCommandName(bodyText)),
                            CommandResponseFormatter.TryExtractRequestId(bodyText)),
                            context.ApplicationMessage.Topic);
                        return true;
                    }
                }

                if (allowed)
                {
                    Commands.CommandController.ProcessCloudCLICommand(
                        Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()),
                        context.ApplicationMessage.Topic, user, context.ClientId);
                    return true;
                }

                // The denial reply carries the request id and command name taken from the payload,
                // so the caller can match it to its request.
                var deniedPayload = Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray());
                var requestId = CommandResponseFormatter.TryExtractRequestId(deniedPayload);
                var commandName = CommandResponseFormatter.ResolveEnvelopeCommandName(
                    CommandResponseFormatter.TryExtractCommandName(deniedPayload));
                var reply = CommandResponseFormatter.FormatOutput(
                    "Permission denied: You are not allowed to execute CommandCall.", false, commandName, requestId);
                StationRuntime.SendMqttCommandReply(reply, context.ApplicationMessage.Topic);

                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "HandleCalrorelCommand",
                    "Permission denied for user '" + mqttUser.UserName + "' to execute CommandCall.",
                    "User: {User}", mqttUser.UserName);

                return false;
            }
        }

        // Shell commands and new configurations have their own per-operation permission gate.
        private bool HandleShellCommand(InterceptingPublishEventArgs context, string user)
        {
            // Returns true after running the command and false after a denial. There is no
            // activation gate and no retry with a narrower permission.
            var mqttUser = GetUserFromSession(context.ClientId);
            bool allowed = PermissionRules.CheckPermission(OperationType.ShellCommand, mqttUser, null, context.ClientId);

            if (allowed)
            {
                using (CommandCallerContext.Use(context.ClientId))
                    StationRuntime.ProcessCommand(Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()), false);

                return true;
            }

            var deniedPayload = Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray());
            var requestId = CommandResponseFormatter.TryExtractRequestId(deniedPayload);
            var commandName = CommandResponseFormatter.ResolveEnvelopeCommandName(
                CommandResponseFormatter.TryExtractCommandName(deniedPayload));
            var reply = CommandResponseFormatter.FormatOutput(
                "Permission denied: You are not allowed to execute ShellCommand.", false, commandName, requestId);
            StationRuntime.SendMqttCommandReply(reply, context.ApplicationMessage.Topic);

            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "HandleShellCommand",
                "Permission denied for user '" + mqttUser?.UserName + "' to execute ShellCommand.",
                "User: {User}", mqttUser?.UserName);

            return false;
        }

        /// <summary>
        /// When SystemConfiguration is allowed, applies the new config, then rewrites the payload
        /// with its secrets masked. A payload that is not a JSON object is replaced with the
        /// placeholder text.
        /// </summary>
        private bool HandleConfigNew(InterceptingPublishEventArgs context, string user)
        {
            var mqttUser = GetUserFromSession(context.ClientId);
            bool allowed = PermissionRules.CheckPermission(OperationType.SystemConfiguration, mqttUser, null, context.ClientId);

            if (allowed)
            {
                using (CommandCallerContext.Use(context.ClientId))
                    NewConfig(Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()));

                // Returns false even on success, so the Config/New payload is still delivered; its
                // secrets are masked first.
                context.ApplicationMessage.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(
                    MaskConfigSecretsInJson(Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()))));
                // Returning false lets the rewritten payload reach subscribers.
                return false;
            }

            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "HandleConfigNew",
                "Permission denied for user '" + mqttUser.UserName + "' to change configuration.",
                "User: {User}", mqttUser.UserName);

            return false;
        }

        /// <summary>
        /// Never returns null. Unknown ids and stored nulls get a fresh default user, built on each
        /// call, with AllowedSystemConfiguration false and AllowedBaseTopic "#".
        /// </summary>
        private MQTTUser GetUserFromSession(string clientID) => (Sessions.TryGetValue(clientID, out var u) && u != null) ? u : new MQTTUser { AllowedSystemConfiguration = false, AllowedBaseTopic = "#" };
        private bool isSystemTopic(string topic) => topic.AsSpan().StartsWith("$SYS".AsSpan(), StringComparison.Ordinal);

        /// <summary>
        /// The last writer wins. The update lambda ignores the old user.
        /// </summary>
        private void AddOrUpdateSession(string clientId, MQTTUser user) => Sessions.AddOrUpdate(clientId, user, (key, oldUser) => user);

        /// <summary>Last connection identity MQTTnet reported per process-local online session.</summary>
        private sealed class ClientConnectionSnapshot
        {
            public string Endpoint { get; init; } = string.Empty;
            public bool CleanSession { get; init; }
        }

        /// <summary>
        /// A new immutable snapshot replaces any previous one for the id. Empty ids are not
        /// recorded, so ClientEndpointOf and the session-context builders see no snapshot for them.
        /// </summary>
        private void RememberClientConnectionSnapshot(ValidatingConnectionEventArgs context)
        {
            if (string.IsNullOrEmpty(context.ClientId))
                return;

            var snapshot = new ClientConnectionSnapshot
            {
                Endpoint = context.Endpoint ?? string.Empty,
                CleanSession = context.CleanSession == true
            };

            _clientConnectionSnapshots.AddOrUpdate(context.ClientId, snapshot, (_, _) => snapshot);
        }

        /// <summary>
        /// Applies the payload through ConfigNewHandler using the broker config path and the live
        /// config, then logs the loggable form of the payload rather than the raw text. It
        /// publishes a one-line [SUCCESS] or [FAIL] result and republishes the config only when
        /// live settings changed.
        /// </summary>
        private void NewConfig(string payload)
        {
            var outcome = ConfigNewHandler.Apply(payload, StationRuntime.ConfigPathBroker, Config.MQTTConfig);
            if (outcome.Success)
                _ = Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success,
                    outcome.Action, outcome.Description, "Config= {Config}", outcome.LoggablePayload);
            else
                _ = Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    outcome.Action, outcome.Description, "Config= {Config}", outcome.LoggablePayload);

            var result = outcome.Success ? "[SUCCESS]" : "[FAIL]";
            var resultMessage = new MqttApplicationMessage
            {
                Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes($"{result} - {outcome.Description}. ConfigData: {outcome.ConfigData}")),
                Retain = false,
                Topic = "$SYS/Calrorel/Config/New/Result"
            };

            // Waiting here publishes the result before the config republish below and before the
            // handler returns.
            PublishAsync(resultMessage, Config.BrokerCommsClientId).Wait();

            // Blocks on the config publish, so subscribers see the new config before the intercept
            // continues.
            if (outcome.Success && outcome.LiveConfigChanged)
                LogCurrentConfig().GetAwaiter().GetResult();
        }

        private void LogMessage(InterceptingSubscriptionEventArgs context, bool successful)
        {
            if (Config.isDebugFullLog())
            {
                var outcome = successful ? Logger.Outcome.Success : Logger.Outcome.Fail;
                var description = successful
                    ? $"ClientId = {context.ClientId}, TopicFilter = {context.TopicFilter}"
                    : $"Failed for clientId = {context.ClientId}, TopicFilter = {context.TopicFilter}";
                _ = TalroTix.Station.Logger.LogEventAsync(Logger.Level.Information, outcome,
                    "NewSubscription",
                    description, "ClientId = {ClientId}, TopicFilter = {TopicFilter}", context.ClientId, context.TopicFilter);
            }
        }

        /// <summary>
        /// Declared async void, so callers do not wait and the log entry may be written after the
        /// publish has moved on. The payload has its password fields masked before it is logged.
        /// </summary>
        private async void LogMessage(InterceptingPublishEventArgs context, bool successful)
        {
            if (Config.isDebugFullLog())
            {
                var payload = context.ApplicationMessage != null ? Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()) : null;
                var obfuscatedPayload = await ObfuscateSensitiveData(payload);

                var outcome = successful ? Logger.Outcome.Success : Logger.Outcome.Fail;
                var description = $"ClientId = {context.ClientId}, Topic = {context.ApplicationMessage?.Topic}, Payload = {obfuscatedPayload}, QoS = {context.ApplicationMessage?.QualityOfServiceLevel}, Retain-Flag = {context.ApplicationMessage?.Retain}";
                await TalroTix.Station.Logger.LogEventAsync(Logger.Level.Information, outcome,
                    "NewMQTTMessage",
                    description, "ClientId = {ClientId}, Topic = {Topic}, Payload = {Payload}, QoS = {Qos}, Retain-Flag = {RetainFlag}", context.ClientId, context.ApplicationMessage?.Topic, obfuscatedPayload, context.ApplicationMessage?.QualityOfServiceLevel, context.ApplicationMessage?.Retain);
            }
        }

        /// <summary>
        /// Replaces top-level password, pass and Password values with asterisks. Nested fields and
        /// other spellings are not touched. Text that does not parse as a JSON object, and null or
        /// empty payloads, are returned unchanged.
        /// </summary>
        private Task<string> ObfuscateSensitiveData(string payload)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(payload))
                    return payload;

                try
                {
                    var jsonDoc = JObject.Parse(payload);
                    if (jsonDoc["password"] is not null)
                        jsonDoc["password"] = "******";
                    if (jsonDoc["pass"] is not null)
                        jsonDoc["pass"] = "******";
                    if (jsonDoc["Password"] is not null)
                        jsonDoc["Password"] = "******";

                    return jsonDoc.ToString();
                }
                catch (JsonReaderException)
                {
                    return payload;
                }
            });
        }

        /// <summary>
        /// The tuple's four items become topic, payload, QoS and retain. Returns null when
        /// TryProcessClusterRouteMessage fails with the current route cluster secrets.
        /// </summary>
        private static MqttApplicationMessage TryParseClusterMessage(byte[] payloadBytes)
        {
            if (ClusterRouteHelper.TryProcessClusterRouteMessage(
                    new ReadOnlySpan<byte>(payloadBytes), RouteHandler.ClusterRouteSecrets(), out var message))
            {
                return new MqttApplicationMessage
                {
                    Topic = message.Item1,
                    Payload = new ReadOnlySequence<byte>(message.Item2),
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)message.Item3,
                    Retain = message.Item4
                };
            }

            return null;
        }

        /// <summary>
        /// Sends raw bytes as a broker-id message with the default QoS. Because PublishAsync skips
        /// silently when the server is stopped, the catch only sees inject failures.
        /// </summary>
        private async Task PublishMqttMessageAsync(string topic, byte[] payload, bool retain = false)
        {
            try
            {
                var message = new MqttApplicationMessage
                {
                    Payload = new ReadOnlySequence<byte>(payload),
                    Retain = retain,
                    Topic = topic
                };
                await PublishAsync(message, Config.BrokerCommsClientId);
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PublishMqttMessageAsync",
                    "An error occurred while publishing to topic " + topic + ": " + ex.Message, topic);
            }
        }

        /// <summary>
        /// Behaves like the byte overload but UTF-8 encodes the payload first. A null payload
        /// throws inside the try and is logged rather than thrown to the caller.
        /// </summary>
        private async Task PublishMqttMessageAsync(string topic, string payload, bool retain = false)
        {
            try
            {
                var message = new MqttApplicationMessage
                {
                    Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(payload)),
                    Retain = retain,
                    Topic = topic
                };
                await PublishAsync(message, Config.BrokerCommsClientId);
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PublishMqttMessageAsync",
                    "An error occurred while publishing to topic " + topic + ": " + ex.Message, topic);
            }
        }

        private async Task LogEventAsync(Logger.Level level, Logger.Outcome outcome, string action, string description, string message, params object[] args)
        {
            await Logger.LogEventAsync(level, outcome, action, description, message, args);
        }

        /// <summary>Replaces secret config values (TLS/cluster passwords) before a config payload is published.</summary>
        internal static void MaskConfigSecrets(JObject config)
        {
            // Walks each ConfigSecretPaths entry through nested objects, matching names
            // case-insensitively, and masks only non-empty string values. Missing sections, nulls,
            // empty strings and non-string values are left alone. Example:
            // {"cluster":{"sharedsecret":"abc"}} becomes {"cluster":{"sharedsecret":"********"}}.
            foreach (var path in ConfigSecretPaths)
            {
                var node = config;
                for (var i = 0; i < path.Length - 1 && node is not null; i++)
                    node = node.GetValue(path[i], StringComparison.OrdinalIgnoreCase) as JObject;
                if (node is null)
                    continue;

                // Property names can differ only in case, so every match is masked, not just the
                // first.
                foreach (var property in node.Properties().Where(p => string.Equals(p.Name, path[^1], StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    if (property.Value is JValue value && value.Type == JTokenType.String && !string.IsNullOrEmpty((string?)value))
                        property.Value = ConfigSecretMask;
                }
            }
        }

        /// <summary>
        /// Keeps the broadcast JSON parseable for the script/JSON consumers: non-object payloads
        /// are replaced with a placeholder instead of being published verbatim.
        /// </summary>
        internal static string MaskConfigSecretsInJson(string json)
        {
            // Null becomes empty text, which fails to parse. That case, arrays and scalars all
            // return the placeholder. Objects come back as compact JSON without indentation.
            try
            {
                if (JToken.Parse(json ?? string.Empty) is not JObject config)
                    return UnparseableConfigPayloadPlaceholder;
                MaskConfigSecrets(config);
                return config.ToString(Formatting.None);
            }
            catch
            {
                return UnparseableConfigPayloadPlaceholder;
            }
        }

        /// <summary>
        /// Config/New may echo the masked sentinel back; keep the running secret instead of
        /// overwriting it. Paths mirror <see cref="ConfigSecretPaths"/> — keep them in sync.
        /// </summary>
        internal static void RestoreMaskedConfigSecrets(MqttServiceConfiguration incoming, MqttServiceConfiguration current)
        {
            // With no current config, incoming is left untouched, mask included. Only exact mask
            // matches are restored, so a value that is literally eight asterisks keeps the running
            // secret. A null incoming Cluster section stays null.
            if (current is null)
                return;
            if (incoming.ServerCertificatePassword == ConfigSecretMask)
                incoming.ServerCertificatePassword = current.ServerCertificatePassword;
            var cluster = incoming.Cluster;
            if (cluster is not null)
            {
                if (cluster.SharedSecret == ConfigSecretMask)
                    cluster.SharedSecret = current.Cluster?.SharedSecret;
                if (cluster.TlsCertificatePassword == ConfigSecretMask)
                    cluster.TlsCertificatePassword = current.Cluster?.TlsCertificatePassword;
            }
        }

        /// <summary>
        /// Federated principals are logged with their own user name and display name. Everyone else
        /// is logged with the name the client sent and an empty display name. The result goes to
        /// the structured log, to a JSON message on the Comms/Logins topic, and to the audit log.
        /// </summary>
        private void LogValidationResult(ValidatingConnectionEventArgs context, MQTTUser? principal = null)
        {
            var federated = principal != null && principal.IsFederated;
            var username = federated ? principal!.UserName : context.UserName;
            var displayName = federated ? principal!.DisplayName : string.Empty;

            var outcome = context.ReasonCode == MQTTnet.Protocol.MqttConnectReasonCode.Success ? Logger.Outcome.Success : Logger.Outcome.Fail;
            var level = context.ReasonCode == MQTTnet.Protocol.MqttConnectReasonCode.Success ? Logger.Level.Information : Logger.Level.Warning;
            var description = context.ReasonCode == MQTTnet.Protocol.MqttConnectReasonCode.Success ? "Client connection accepted" : "Client connection rejected";

            Logger.LogEventWithFieldsAsync(
                level,
                outcome,
                "ValidateConnection",
                description,
                ("client", context.ClientId),
                ("endpoint", context.Endpoint),
                ("username", username),
                ("displayName", displayName),
                ("cleanSession", context.CleanSession),
                ("reasonCode", context.ReasonCode.ToString()));

            var resultObject = new { ClientId = context.ClientId, Endpoint = context.Endpoint, UserName = username, DisplayName = displayName, CleanSession = context.CleanSession, ResultCode = context.ReasonCode.ToString() };
            var jsonResult = JsonConvert.SerializeObject(resultObject);

            // Not awaited, so connect validation does not wait for the login message to be
            // delivered.
            PublishMqttMessageAsync("$SYS/Calrorel/Comms/Logins", jsonResult, false);

            // Add audit log
            AuditLogger.LogOperation(
                context.ReasonCode == MQTTnet.Protocol.MqttConnectReasonCode.Success ? "UserLogin" : "UserLoginFailed",
                "Authentication",
                "MQTT",
                username ?? "anonymous",
                context.Endpoint ?? "unknown",
                context.ReasonCode == MQTTnet.Protocol.MqttConnectReasonCode.Success,
                string.IsNullOrEmpty(displayName)
                    ? $"ClientId: {context.ClientId}, ReasonCode: {context.ReasonCode}"
                    : $"ClientId: {context.ClientId}, ReasonCode: {context.ReasonCode}, DisplayName: {displayName}");
        }

        /// <summary>
        /// Runs only under full debug logging. Values are mebibytes with three decimals: for
        /// example, a 52,428,800-byte heap shows as 50.000.
        /// </summary>
        private void LogMemoryInformation()
        {
            try
            {
                if (!Config.isDebugFullLog())
                    return;

                var totalMemory = GC.GetTotalMemory(false);
                var memoryUsage = GC.GetGCMemoryInfo();

                var description = $"Service = {serviceName}, TotalMemory = {(totalMemory / BytesDivider):N3}, HeapSize = {(memoryUsage.HeapSizeBytes / BytesDivider):N3}, MemoryLoad = {(memoryUsage.MemoryLoadBytes / BytesDivider):N3}";

                LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Heartbeat",
                    description, serviceName, (totalMemory / BytesDivider).ToString("N3"),
                    (memoryUsage.HeapSizeBytes / BytesDivider).ToString("N3"),
                    (memoryUsage.MemoryLoadBytes / BytesDivider).ToString("N3"));
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogMemoryInformation",
                    "An error occurred in LogMemoryInformation", "Message: " + ex.Message).Wait();
            }
        }

        /// <summary>
        /// Serializes the session list and publishes it in a continuation. The outer try only sees
        /// errors raised before the continuation is scheduled.
        /// </summary>
        private void LogConnectedSessions()
        {
            try
            {
                if (this.mqttServer is not null)
                {
                    this.mqttServer.GetSessionsAsync().ContinueWith(list =>
                    {
                        var jsonResult = JsonConvert.SerializeObject(list.Result);
                        PublishMqttMessageAsync("$SYS/Calrorel/Comms/Sessions", jsonResult, false).Wait();
                    });
                }
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogConnectedSessions", "An error occurred in LogConnectedSessions", "Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs like LogConnectedSessions, but reference loops and serialization errors on single
        /// members are skipped, so one unserializable property does not stop the whole client list.
        /// </summary>
        private void LogConnectedClients() {
            try {
                if (this.mqttServer is not null) {
                    this.mqttServer.GetClientsAsync().ContinueWith(list =>
                    {
                        // Members that cannot be serialized are skipped instead of failing the whole publish.
                        var jsonResult = JsonConvert.SerializeObject(list.Result, new JsonSerializerSettings
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                            Error = (sender, args) => args.ErrorContext.Handled = true
                        });
                        PublishMqttMessageAsync("$SYS/Calrorel/Comms/Clients", jsonResult, false).Wait();
                    });
                }
            } catch (Exception ex) {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,"LogConnectedClients","An error occurred in LogConnectedClients","Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only with ResendRetainTopics on, as a continuation of the retained-message query.
        /// Each entry is removed with TryRemove before it is published, so two overlapping drains
        /// never publish the same buffered entry twice. Each message keeps its own retain flag.
        /// </summary>
        private void LogRetainedObjects()
        {
            try
            {
                if (Config.MQTTConfig.ResendRetainTopics)
                {
                    mqttServer.GetRetainedMessagesAsync().ContinueWith(async task =>
                    {
                        // Keys are copied first, so the buffer can be changed concurrently while
                        // this loop removes entries.
                        foreach (var topic in _retainedTopicsBuffer.Keys.ToList())
                        {
                            if (_retainedTopicsBuffer.TryRemove(topic, out var retainedMessage))
                            {
                                try
                                {
                                    await PublishMqttMessageAsync(retainedMessage.Topic, retainedMessage.Payload.ToArray(), retainedMessage.Retain);
                                }
                                catch (Exception ex)
                                {
                                    LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SendRetainedMessage",
                                        "Failed to send retained message for topic " + retainedMessage.Topic + ": " + ex.Message,
                                        "Message: " + ex.Message);
                                }
                            }
                        }

                        // Second pass for messages buffered while the first pass was publishing.
                        foreach (var topic in _retainedTopicsBuffer.Keys.ToList())
                        {
                            if (_retainedTopicsBuffer.TryRemove(topic, out var message))
                            {
                                await PublishMqttMessageAsync(message.Topic, message.Payload.ToArray(), message.Retain);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogRetainedObjects", "An error occurred in LogRetainedObjects", "Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Round-trips the live config through JSON to get a tree that can be changed, adds the
        /// Python block, masks secrets, then publishes it without retaining. The live Config object
        /// itself is never modified.
        /// </summary>
        private async Task LogCurrentConfig() { 
            try {
                var config = JsonConvert.SerializeObject(Config.MQTTConfig);
                var jsonObject = JObject.Parse(config);

                // Adds the runtime-detection block so MQTT clients can branch on
                // install layout. Built per publish so the block always
                // reflects the current state of the runner / pythonnet.
                jsonObject["Python"] = BuildPythonStatusForConfig();

                MaskConfigSecrets(jsonObject);

                var jsonResult = jsonObject.ToString();
                await PublishMqttMessageAsync("$SYS/Calrorel/Config", jsonResult, false);
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,"LogCurrentConfig","An error occurred in LogCurrentConfig","Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Has three shapes. In runner mode it reports the runner backend and isolation, or unknown
        /// when either is unset. In-process with Python available, it reports python.net and
        /// isolation none. With no runner and no Python, Backend, IsolationLevel and Version are
        /// all null.
        /// </summary>
        private static JObject BuildPythonStatusForConfig()
        {
            var runnerMode = TalroTix.Python.PythonExecutor.RunnerMode;
            var pythonAvailable = TalroTix.Python.PythonExecutor.IsPythonAvailable();

            // The embedded runtime is detected from the PYTHONHOME the in-process engine runs with.
            var usingEmbeddedPython = !runnerMode && pythonAvailable
                && Environment.GetEnvironmentVariable("PYTHONHOME")?.Contains("python_runtime") == true;

            var status = new JObject
            {
                ["Available"] = pythonAvailable,
                ["UsingEmbeddedRuntime"] = usingEmbeddedPython,
                ["UsingRunner"] = runnerMode,
                ["Version"] = pythonAvailable ? TalroTix.Python.PythonExecutor.GetPythonVersion() : null
            };

            // Version depends only on availability, so runner mode with Python unavailable still
            // reports a backend but a null Version.
            status["Backend"] = runnerMode
                ? TalroTix.Python.PythonExecutor.RunnerBackend ?? "unknown"
                : pythonAvailable ? "python.net" : null;
            status["IsolationLevel"] = runnerMode
                ? TalroTix.Python.PythonExecutor.RunnerIsolationLevel ?? "unknown"
                : pythonAvailable ? "none" : null;
            return status;
        }

        /// <summary>
        /// Every user in the serialized copy gets its Password set to the mask, added even when
        /// that user had no such property. The MQTTUsers list itself is untouched.
        /// </summary>
        private async Task LogCurrentUsers() {
            try {
                var users = JsonConvert.SerializeObject(MQTTUsers.Users);
                var jsonObject = JArray.Parse(users);

                // Each array element is cast to JObject, so every serialized user must be a JSON
                // object.
                foreach (JObject user in jsonObject)
                    user["Password"] = ConfigSecretMask;

                var jsonResult = jsonObject.ToString();
                await PublishMqttMessageAsync("$SYS/Calrorel/Config/Users", jsonResult, false);
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogCurrentUsers", "An error occurred in LogCurrentUsers", "Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes one non-retained message per rule, named by the rule and carrying its source
        /// text. Every operation's list is walked, so a rule listed under two operations is
        /// published twice.
        /// </summary>
        private async Task LogRules() {
            try
            {
                var rules = PermissionRules.RulesByOperation.Values.SelectMany(list => list);
                foreach (var rule in rules) {
                    var ruleName = rule.Name;
                    var ruleCode = rule.OriginalCode;
                    await PublishMqttMessageAsync("$SYS/Calrorel/Rules/" + ruleName, ruleCode, false);
                }
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,"LogRules","An error occurred while publishing rules","Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Route definitions are retained. Agent definitions go to the agent topic tree and skip
        /// MCP tool publishing. Internal routes are skipped entirely.
        /// </summary>
        private async Task LogRoutes() {
            try
            {
                foreach (var rule in RouteHandler.SnapshotRoutes())
                {
                    // Internal routes are not published.
                    if (Routes.Base.RouteDefinitionPublisher.IsInternal(rule.Name)) continue;

                    var ruleName = rule.Name;
                    var ruleCode = rule.OriginalCode;

                    // An agent definition publishes on its own bus tree.
                    if (TalroTix.Routes.RouteHandler.IsAgentDefinition(rule))
                    {
                        await PublishMqttMessageAsync(AgentTopics.Definition(ruleName), ruleCode, true);
                        continue;
                    }

                    await PublishMqttMessageAsync("$SYS/Calrorel/Routes/" + ruleName, ruleCode, true);

                    // If this is an MCP route, publish its remote tools discovered at handshake
                    if (rule.Type.Equals("MCP", StringComparison.OrdinalIgnoreCase))
                    {
                        await LogMcpRouteTools(ruleName);
                    }
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogRoutes", "An error occurred while publishing routes", "Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Statuses are not retained and go to a /status subtopic. Internal routes, agent
        /// definitions and routes that report no status are skipped.
        /// </summary>
        private async Task LogRouteStatuses()
        {
            try
            {
                foreach (var rule in RouteHandler.SnapshotRoutes())
                {
                    if (Routes.Base.RouteDefinitionPublisher.IsInternal(rule.Name)) continue;
                    if (RouteHandler.IsAgentDefinition(rule)) continue;
                    var ruleName = rule.Name;
                    var statusJson = RouteHandler.GetRouteStatusJson(ruleName);
                    if (statusJson is null) continue;
                    await PublishMqttMessageAsync("$SYS/Calrorel/Routes/" + ruleName + "/status", statusJson);
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogRouteStatuses", "An error occurred while publishing route statuses", "Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously and blocks on each publish. It sends one retained message per
        /// certificate-managed route, with topic and payload built by RouteCertificatePublisher.
        /// </summary>
        private void LogRouteCertificates()
        {
            try
            {
                foreach (var kvp in RouteHandler.MonitoredRoutes)
                {
                    if (kvp.Value is ICertificateManagedRoute cmr)
                    {
                        var topic = RouteCertificatePublisher.TopicForRoute(kvp.Key);
                        var payload = RouteCertificatePublisher.BuildPayload(kvp.Key, cmr);
                        PublishMqttMessageAsync(topic, payload, retain: true).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogRouteCertificates", "An error occurred while publishing route certificates", "Message: " + ex.Message).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Does nothing for names that are not found or are not MCP client routes. Errors return
        /// the logging task instead of throwing.
        /// </summary>
        private Task LogMcpRouteTools(string routeName)
        {
            try
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    if (route is McpClientRoute mcpRoute)
                    {
                        mcpRoute.PublishToolsToSystemTopics();
                    }
                }
            }
            catch (Exception ex)
            {
                return LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogMcpRouteTools",
                    "Error logging MCP tools for route '" + routeName + "'", "Message: " + ex.Message);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Model definitions are retained, one topic per model name, carrying the model's source
        /// text.
        /// </summary>
        private async Task LogModels() {
            try {
                foreach (var model in ModelHandler.SnapshotModels()) {
                    var modelName = model.Name;
                    var modelCode = model.OriginalCode;
                    await PublishMqttMessageAsync("$SYS/Calrorel/Models/" + modelName, modelCode, true);
                }
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,"LogModels","An error occurred while publishing models","Message: " + ex.Message);
            }
        }

        private async Task LogActions() {
            try {
                await PublishActionsAsync(PublishMqttMessageAsync);
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,"LogActions","An error occurred while publishing actions","Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes each action's retained description/code/error topics through the supplied sink.
        /// </summary>
        internal static async Task PublishActionsAsync(Func<string, string, bool, Task> publish)
        {
            // Route-event actions are skipped. Code and Description are published retained. The
            // last error is published non-retained, and only when ActionTracer has one for the
            // action.
            foreach (var action in ActionHandler.SnapshotActions()) {
                if (action.IsRouteEvent)
                    continue;
                var actionName = action.Name;
                await publish($"$SYS/Calrorel/Actions/{actionName}", action.OriginalCode, true);
                if (action.Description != null)
                    await publish($"$SYS/Calrorel/Actions/{actionName}/Description", action.Description, true);
                if (actionName != null && ActionTracer.GetLastError(actionName) is { } lastError)
                    await publish($"$SYS/Calrorel/Actions/{actionName}/Error", lastError, false);
            }
        }

        /// <summary>
        /// Panel source text is retained, one topic per panel name.
        /// </summary>
        private async Task LogVisus() {
            try {
                foreach (var panel in VisusHandler.SnapshotPanels()) {
                    var panelName = panel.Name;
                    var panelCode = panel.SourceText;
                    await PublishMqttMessageAsync("$SYS/Calrorel/Visus/" + panelName, panelCode, true);
                }
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,"LogVisus","An error occurred while publishing visus","Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes a summary, then one message per script under the OS tree, then the full script
        /// list on a second topic, all non-retained. SendInformation runs this on the thread pool.
        /// </summary>
        private async Task LogPythonInformation() {
            try {
                var pythonInfo = new { Available = PythonExecutor.IsPythonAvailable(), Version = PythonExecutor.GetPythonVersion(), Scripts = PythonExecutor.GetRegisteredScripts() };
                await PublishMqttMessageAsync($"$SYS/{SystemDetector.DetectedOS}/Python/Info", JsonConvert.SerializeObject(pythonInfo));

                var allScripts = new List<object>();
                foreach (var scriptName in PythonExecutor.GetRegisteredScripts()) {
                    var code = PythonExecutor.GetScriptCode(scriptName);
                    var functions = PythonExecutor.GetScriptFunctions(scriptName);
                    var scriptInfo = new { Name = scriptName, Functions = functions, Code = code };
                    allScripts.Add(scriptInfo);
                    await PublishMqttMessageAsync($"$SYS/{SystemDetector.DetectedOS}/Python/Scripts/{scriptName}", JsonConvert.SerializeObject(scriptInfo));
                }
                await PublishMqttMessageAsync($"$SYS/Calrorel/Python/Scripts", JsonConvert.SerializeObject(allScripts));
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogPythonInformation", "An error occurred while publishing Python information", "Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Polls the server up to 60 times at 500 ms, about 30 seconds, then publishes the retained
        /// version and asks LicenseManager to publish license status. If the server never starts,
        /// it gives up without logging. Unlike LogProcessLifecycle, it does not watch the shutdown
        /// token.
        /// </summary>
        private void LogVersion()
        {
            Task.Run<Task>(async () =>
            {
                try
                {
                    for (var attempt = 0; attempt < 60; attempt++)
                    {
                        if (this.mqttServer is not null && this.mqttServer.IsStarted)
                        {
                            var versionJson = JsonConvert.SerializeObject(Station.Version.VersionInfo);
                            await PublishMqttMessageAsync("$SYS/Calrorel/Version", versionJson, true).ConfigureAwait(false);
                            LicenseManager.PublishLicenseStatus();
                            return;
                        }
                        await Task.Delay(500).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    await LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        nameof(LogVersion) + "AsyncOperation",
                        "An error occurred during async version/license logging: " + ex.Message,
                        ex.ToString()).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Publishes the accumulator's current stats once the session query completes. Errors
        /// inside the continuation are not seen by this catch.
        /// </summary>
        private async Task LogGlobalStats() {
            try {
                if (this.mqttServer is not null) {

                    this.mqttServer.GetSessionsAsync().ContinueWith(list =>
                    {
                        PublishMqttMessageAsync("$SYS/Calrorel/Stats", BrokerStatsAccumulator.CurrentStats()).Wait();
                    });
                }
            } catch (Exception ex) {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogGlobalStats", "An error occurred in LogGlobalStats", "Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget entry point with no retry. It does not set the pending flag that
        /// LogProcessLifecycle uses.
        /// </summary>
        internal void PublishProcessLifecycleOnServerStart()
        {
            _ = PublishProcessLifecycleAsync();
        }

        /// <summary>
        /// Sends under the broker id with a Process suffix, which ShouldHandOffToRoutes excludes
        /// from routes.
        /// </summary>
        private async Task PublishProcessLifecycleAsync()
        {
            await BrokerProcessSysTopics.PublishAsync(
                    Telemetry.HostDescriptor.ProcessStartedAtUtc,
                    BrokerProcessSysTopics.ResolveNodeId(),
                    (topic, payload, retain) => PublishAsync(
                        new MqttApplicationMessage
                        {
                            Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(payload)),
                            Retain = retain,
                            Topic = topic
                        },
                        Config.BrokerCommsClientId + "Process"))
                .ConfigureAwait(false);
        }

        private void LogProcessLifecycle()
        {
            // Example: two SendInformation ticks close together; the second finds the flag already
            // set and returns at once, so only one retry loop runs.
            if (Interlocked.CompareExchange(ref _processLifecyclePublishPending, 1, 0) != 0)
            {
                return;
            }

            CancellationToken shutdown;
            try
            {
                // Reading Token after StopAsync has disposed the source throws
                // ObjectDisposedException. The flag is then reset and nothing is started.
                shutdown = _shutdownCts?.Token ?? CancellationToken.None;
            }
            catch (ObjectDisposedException)
            {
                Interlocked.Exchange(ref _processLifecyclePublishPending, 0);
                return;
            }

            Task.Run<Task>(async () =>
            {
                try
                {
                    for (var attempt = 0; attempt < 60; attempt++)
                    {
                        // Each attempt checks the shutdown token first, so a stop ends the loop
                        // within one 500 ms delay. The cancellation is swallowed by the filtered
                        // catch below.
                        shutdown.ThrowIfCancellationRequested();

                        if (this.mqttServer is not null && this.mqttServer.IsStarted)
                        {
                            await PublishProcessLifecycleAsync().ConfigureAwait(false);
                            return;
                        }

                        // The delay is cancelled directly when shutdown begins, instead of running
                        // out its full 500 ms.
                        await Task.Delay(500, shutdown).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    await LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        nameof(LogProcessLifecycle),
                        "An error occurred while publishing process info: " + ex.Message,
                        nameof(LogProcessLifecycle)).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Exchange(ref _processLifecyclePublishPending, 0);
                }
            });
        }

        private static object? GetPropertyValue(object? obj, string propertyName)
        {
            try
            {
                if (obj == null)
                    return null;

                var property = obj.GetType().GetProperty(propertyName);
                // If property is not found, return null
                return property?.GetValue(obj);
            }
            catch
            {
                // In case of any reflection exceptions, return null
                return null;
            }
        }
    }
}
