/*
 * Runs broker-side logic for an MQTTnet server (mqttServer) as a hosted background service. The
 * constructor hooks station, license and script events so other components can publish through the
 * broker, and ExecuteAsync boots routes and things once. ValidateConnectionAsync authenticates
 * each client by OIDC token or stored password and records its user in Sessions, which the
 * subscription and publish interceptors read for permission checks. Accepted publishes pass rate
 * limiting, cluster and replication handling, command topics and an optional replication gate
 * before ContinuePublish feeds scripts, cluster forwarding and routes. SendInformation republishes
 * broker state on $SYS topics, masking configuration secrets.
 */
using System.Buffers;
using System.Text;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.Rules;
using TalroTix.Routes;
using TalroTix.Station;
using TalroTix.Things;
using TalroTix.Users;
using TalroTix.Helpers;
using TalroTix.Clustering;
using TalroTix.Clustering.DataPlane;
using TalroTix.Clustering.Storage;
using TalroTix.Clustering.Replication;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using TalroTix.Visus;
using Microsoft.Extensions.Localization;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using TalroTix.Python;
using Coravel;
using System.Collections.Concurrent;
using TalroTix.MQTT.Auth;
using System.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Models;

namespace TalroTix.MQTT
{
    /// <summary>
    /// Hosted through BackgroundService: StartAsync starts the base loop and the topic consumers,
    /// StopAsync only defers to the base, and ExecuteAsync ticks every ten seconds until cancelled.
    /// Most handlers are attached to static events of other components, so a second instance would
    /// attach a second set of handlers to the same events.
    /// </summary>
    public class MqttService : BackgroundService
    {
        /// <summary>
        /// Computed once at type initialization; ShellTopic and CommandTopic embed it, so both
        /// command topics are fixed for the process lifetime and differ between hosts only by this
        /// OS name.
        /// </summary>
        private static readonly string OS = SystemDetector.DetectedOS;
        private static readonly string ShellTopic = $"$SYS/{OS}/Shell";
        private static readonly string CommandTopic = $"$SYS/{OS}/Command";
        /// <summary>
        /// Keyed by topic, so a newer retained message for a topic overwrites the older one instead
        /// of queueing both. InterceptSubscriptionAsync fills it when ResendRetainTopics is on, and
        /// LogRetainedObjects drains it by republishing and removing each entry.
        /// </summary>
        public static readonly ConcurrentDictionary<string, MqttApplicationMessage> _retainedTopicsBuffer = new();
        public static bool _taskRunning = false;
        /// <summary>
        /// Created on first access from InterceptPublishCore rather than at type load, and that
        /// access only happens for publishes from external clients.
        /// </summary>
        private static readonly Lazy<MqttRateLimiter> _rateLimiterLazy = new(() => new MqttRateLimiter(0, 60));
        private static MqttRateLimiter _rateLimiter => _rateLimiterLazy.Value;
        private static readonly int InternalClientHash = "InternalBroker".GetHashCode();
        /// <summary>
        /// 1048576 is 1024 × 1024, turning byte counts into mebibytes for the heartbeat log; for
        /// example 52428800 bytes is logged as 50.000.
        /// </summary>
        private static double BytesDivider => 1048576.0;
        /// <summary>
        /// Exact $SYS topics mapped to handlers that receive the intercepted publish and the
        /// sender's user name. A handler returning true makes InterceptPublishCore withhold the
        /// message from subscribers after the handler has already acted on it.
        /// </summary>
        private readonly Dictionary<string, Func<InterceptingPublishEventArgs, string, bool>> TopicHandlers;
        private readonly IHostApplicationLifetime applicationLifetime;
        private readonly ILogger<MqttService> logger;
        /// <summary>
        /// Set only after both boot steps in ExecuteAsync finish; if either throws, it stays false
        /// and the next ten-second tick runs both steps again, including the route step that may
        /// already have succeeded.
        /// </summary>
        private bool _startupRoutesAndThingsDone;
        private readonly string serviceName;
        /// <summary>
        /// Every publisher and query in this class checks this field, or a local copy of it, before
        /// use; events arriving while it is null are dropped.
        /// </summary>
        public MqttServer? mqttServer;
        private readonly ConcurrentDictionary<string, MQTTUser> _userCache = new();
        /// <summary>
        /// Endpoint and clean-session flag remembered per client id at accept time, so disconnect
        /// and subscribe action contexts can report them later. Entries are replaced on reconnect
        /// and removed on every disconnect except a takeover.
        /// </summary>
        private readonly ConcurrentDictionary<string, ClientConnectionSnapshot> _clientConnectionSnapshots = new();
        /// <summary>
        /// Scheduled per client id in ValidateConnectionCoreAsync for OIDC logins and cancelled in
        /// OnClientDisconnectedAsync; when it fires it calls DisconnectExpiredClientAsync.
        /// </summary>
        private readonly OidcExpiryScheduler _oidcExpiry;

        /// <summary>
        /// Immutable record of connect-time details; a reconnect stores a new instance instead of
        /// mutating the old one, so readers never see a half-updated snapshot.
        /// </summary>
        private sealed class ClientConnectionSnapshot
        {
            public string Endpoint { get; init; } = string.Empty;
            public bool CleanSession { get; init; }
        }

        /// <summary>
        /// Wiring order matters: ConfigureMqttServer creates Sessions and attaches every event
        /// handler first, the OIDC scheduler and topic handler map are built next, and startup
        /// actions are deferred until the host reports it has started.
        /// </summary>
        public MqttService(ILogger<MqttService> logger, string serviceName, IHostApplicationLifetime applicationLifetime)
        {
            this.logger = logger;
            this.serviceName = serviceName;
            ConfigureMqttServer();
            this.applicationLifetime = applicationLifetime;
            // The scheduler receives DisconnectExpiredClientAsync as its callback and a grace
            // period from ExpiryGraceSeconds, defaulting to 30 seconds when the OIDC section or
            // the value is absent.
            _oidcExpiry = new OidcExpiryScheduler(
                DisconnectExpiredClientAsync,
                TimeSpan.FromSeconds(Config.MQTTConfig?.Oidc?.ExpiryGraceSeconds ?? 30));
            // Lookup ignores case, so a publish to a mapped topic in any letter case reaches its
            // handler; ShellTopic and CommandTopic both map to HandleShellCommand, while the fixed
            // command topic and the config topic each have their own handler.
            TopicHandlers = new Dictionary<string, Func<InterceptingPublishEventArgs, string, bool>>(StringComparer.OrdinalIgnoreCase)
            {
                { "$SYS/Calrorel/Command", HandleCalrorelCommand },
                { ShellTopic, HandleShellCommand },
                { CommandTopic, HandleShellCommand },
                { "$SYS/Calrorel/Config/New", HandleConfigNew },
            };
            // Startup actions only run after the application host has finished starting.
            applicationLifetime.ApplicationStarted.Register(() =>
            {
                // ActionHandler is told the application has started before the startup actions run
                // on the thread pool, so the lifetime callback returns without waiting for them.
                ActionHandler.MarkBrokerApplicationStarted();
                _ = Task.Run(() => ActionHandler.RunStartupActions());
            });
        }

        /// <summary>
        /// Resets Sessions and attaches handlers to static events of StationRuntime, the license
        /// manager and the script manager. Each += adds a handler, so calling this a second time
        /// doubles every handler and drops all recorded sessions. Handlers check mqttServer
        /// themselves because the events may fire before the server exists.
        /// </summary>
        public void ConfigureMqttServer()
        {
            // Variables
            SystemDetector.GetOperatingSystemAsset();
            // Captured by the comm-health handler below, which overwrites it to name its debug log
            // events.
            string action = "Start";
            // Created before any handler can run, so connection validation and the script
            // resolvers always find a map.
            Sessions = new ConcurrentDictionary<string, MQTTUser>();

            string name = "StartMQTTBroker";
            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, name, "Starting Calrorel MQTT Broker", "Starting Calrorel MQTT Broker");

            // Each stats tick republishes the whole information set via SendInformation.
            StationRuntime.onUpdateMQTTStats += () =>
            {
                SendInformation();
            };

            StationRuntime.onUpdateMQTTGlobalBrokerStats += () =>
            {
                SendGlobalStats();
            };

            // Publishes comm-health data as retained text on a per-kind topic under the detected
            // OS, so a subscriber joining later still receives the most recent listener or
            // connection list. New-connection and new-listener kinds also write a debug log entry
            // when full debug logging is on.
            StationRuntime.onCommHealthCheck += (data, obj) =>
            {
                if (mqttServer != null)
                {
                    MqttApplicationMessage message = new MqttApplicationMessage();
                    message.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(data));

                    message.Retain = true;

                    switch (obj)
                    {
                        case StationRuntime.CommHealthObj.TcpListeners:
                            message.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/Listeners";
                            break;
                        case StationRuntime.CommHealthObj.UdpListeners:
                            message.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/UDP/Listeners";
                            break;
                        case StationRuntime.CommHealthObj.TcpActiveConns:
                            message.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/ActiveConnections";
                            break;
                        case StationRuntime.CommHealthObj.UdpActiveConns:
                            message.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/UDP/ActiveConnections";
                            break;
                        case StationRuntime.CommHealthObj.TcpNewActiveConnections:
                            message.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/ActiveConnections/New";
                            if (Config.isDebugFullLog())
                            {
                                action = "New TCP Active Connections Detected";
                                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, action, $"New TCP Connections detected in our DataHUB OS using {SystemDetector.DetectedOS} ", $"NewActiveTcpConnections= " + "{NewActiveTcpConnections}", data);
                            }
                            break;
                        case StationRuntime.CommHealthObj.TcpNewListeners:
                            message.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/TCP/Listeners/New";
                            if (Config.isDebugFullLog())
                            {
                                action = "New TCP Listeners/Servers Detected";
                                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, action, $"New TCP Connections Listeners/Servers detected in our DataHUB OS using {SystemDetector.DetectedOS} ", $"NewActiveTcpListeners= " + "{NewActiveTcpListeners}", data);
                            }
                            break;
                        case StationRuntime.CommHealthObj.UdpNewListeners:
                            message.Topic = $"$SYS/{SystemDetector.DetectedOS}/Comms/UDP/Listeners/New";
                            if (Config.isDebugFullLog())
                            {
                                action = "New UDP Listeners/Servers Detected";
                                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, action, $"New UDP Connections Listeners/Servers detected in our DataHUB OS using {SystemDetector.DetectedOS} ", $"NewActiveUDPListeners= " + "{NewActiveUDPListeners}", data);
                            }
                            break;
                    }
                    // Blocks the raising thread until the broker has taken the message; when the
                    // broker is not started PublishAsync returns at once.
                    PublishAsync(message).Wait();
                }
            };

            // Script publishes carry the script's client id as sender, so later publish stages see
            // that id rather than InternalBroker. The returned task is not awaited, so this
            // handler returns before injection finishes; a null payload or missing server drops
            // the message.
            StationRuntime.onUpdateTopicFromScripts += (topic, payload, clientid, qos, retain) =>
            {
                if (mqttServer is null || payload is null)
                {
                    return;
                }

                var message = new MqttApplicationMessage
                {
                    PayloadSegment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(payload)),
                    Retain = retain,
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos,
                    Topic = topic
                };
                PublishAsync(message, clientid);
            };

            // Same as the text variant, but the byte array is wrapped in an ArraySegment as given
            // instead of being encoded from text.
            StationRuntime.onUpdateTopicFromScriptsWithPayloadAsByteArray += (topic, payload, clientid, qos, retain) =>
            {
                if (mqttServer is null || payload is null)
                {
                    return;
                }

                var message = new MqttApplicationMessage
                {
                    PayloadSegment = new ArraySegment<byte>(payload),
                    Retain = retain,
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos,
                    Topic = topic
                };
                PublishAsync(message, clientid);
            };

            // Awaited variant for callers that must observe back-pressure: the returned task
            // completes once the broker has taken the message.
            StationRuntime.PublishAndWaitHandler = async (topic, payload, clientid, qos, retain) =>
            {
                // Read once into a local so the started check and the injection use the same
                // server instance. Returns false without publishing when there is no started
                // server or no payload; an injection exception propagates to the awaiting caller
                // instead of becoming false.
                var server = mqttServer;
                if (server is null || !server.IsStarted || payload is null)
                {
                    return false;
                }

                var message = new MqttApplicationMessage
                {
                    PayloadSegment = new ArraySegment<byte>(payload),
                    Retain = retain,
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos,
                    Topic = topic
                };
                await server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message)
                {
                    SenderClientId = clientid
                }).ConfigureAwait(false);
                return true;
            };

            // Command replies go to the output topic that MqttCommandTopics.OutputForPublishTopic
            // derives from the command's base topic; null payloads are dropped and replies are
            // never retained.
            StationRuntime.onUpdateMqttCommandReplyTopic += (payload, baseTopic) =>
            {
                if (mqttServer != null)
                {
                    MqttApplicationMessage message = new MqttApplicationMessage();
                    if (payload != null)
                    {
                        message.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(payload));
                        message.Retain = false;
                        message.Topic = MqttCommandTopics.OutputForPublishTopic(baseTopic);
                        PublishAsync(message).Wait();
                    }
                }
            };

            // A null topic is published as an empty string rather than skipping the trace.
            StationRuntime.onUpdateLogTraceTopic += (trace, topic) =>
            {
                if (mqttServer != null)
                {
                    MqttApplicationMessage message = new MqttApplicationMessage();
                    if (trace != null)
                    {
                        message.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(trace));
                        message.Retain = false;
                        message.Topic = topic ?? "";
                        PublishAsync(message).Wait();
                    }
                }
            };

            // Console output is not tied to a request topic, so it always goes to the reply topic
            // of the OS command topic.
            StationRuntime.onUpdateCommandStationConsoleTopic += (payload) =>
            {
                if (mqttServer != null)
                {
                    MqttApplicationMessage message = new MqttApplicationMessage();
                    if (payload != null)
                    {
                        message.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(payload));
                        message.Retain = false;
                        // Reuse the command reply output topic of `$SYS/<OS>/Command`.
                        message.Topic = MqttCommandTopics.OutputForPublishTopic($"$SYS/{SystemDetector.DetectedOS}/Command");
                        PublishAsync(message).Wait();
                    }
                }
            };

            // Runs each license publish on the thread pool so the license manager is not blocked;
            // any exception is logged with the topic instead of escaping the task.
            TalroTix.Licensing.LicenseManager.OnPublishRequest += (topic, payload, retain) =>
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await PublishMqttMessageAsync(topic, payload, retain);
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(ex, $"MqttService: Failed to publish message from LicenseManager. Topic: {topic}");
                    }
                });
            };

            // Lets scripts map a client id to its user name; empty ids and unknown clients yield
            // an empty string, and a client that logged in anonymously yields "anonymous" from its
            // placeholder user.
            TalroTix.LOT.ScriptManager.ResolveUsernameByClientId = clientId =>
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    return string.Empty;
                }
                return Sessions.TryGetValue(clientId, out var user)
                    ? user?.UserName ?? string.Empty
                    : string.Empty;
            };
            // Returns the full MQTTUser recorded for the client, or null for an empty or unknown
            // id.
            TalroTix.LOT.ScriptManager.ResolvePrincipalByClientId = clientId =>
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    return null;
                }
                return Sessions.TryGetValue(clientId, out var user) ? user : null;
            };
        }

        #region MQTT Server

        /// <summary>
        /// Client id to user, written by AddOrUpdateSession on each accepted connect, where an
        /// anonymous client gets a placeholder named "anonymous". Read for permission checks,
        /// script resolvers, catalog broadcasts, disconnect actions and ACL denial counting.
        /// </summary>
        public ConcurrentDictionary<string, TalroTix.Users.MQTTUser> Sessions { get; set; }

        /// <summary>
        /// The base call starts ExecuteAsync; the script and route topic channel consumers start
        /// afterwards, and the catalog broadcaster is installed last.
        /// </summary>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            await base.StartAsync(cancellationToken);
            TalroTix.LOT.ScriptManager.StartTopicChannelConsumer();
            RouteHandler.StartRouteTopicChannelConsumer();
            // A null session map means every current session. For each session whose catalog JSON
            // is non-empty, the catalog is published on $Visu/Catalog with QoS 0, not retained,
            // under the VisuCatalog client id; sessions with an empty catalog are skipped.
            VisusHandler.OnBroadcastCatalog = broadcastSessions =>
            {
                var sessions = broadcastSessions ?? Sessions;
                foreach (var kv in sessions)
                {
                    var json = VisusHandler.BuildCatalogJson(kv.Value.UserName, kv.Value);
                    if (string.IsNullOrEmpty(json))
                    {
                        continue;
                    }
                    StationRuntime.SendPublishOfTopic("$Visu/Catalog", json, "VisuCatalog", 0, false);
                }
            };
        }
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// The first iteration waits ten seconds before the one-time boot. Cancellation during the
        /// delay throws OperationCanceledException and ends the loop; any other exception is logged
        /// and the loop carries on, so a failed boot is retried on the next tick.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);

                    // Only perform the startup route load once after the system stabilizes
                    if (!_startupRoutesAndThingsDone)
                    {
                        // Routes start before things; ThingStartup.Run only runs after route
                        // startup returned without throwing.
                        RouteHandler.StartRoutesLoadedAtBoot();
                        logger.LogInformation("Routes have been initialized.");
                        ThingStartup.Run();
                        _startupRoutesAndThingsDone = true;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected on clean shutdown.
                    logger.LogInformation("MQTT Broker background loop stopping (cancellation requested).");
                    break;
                }
                catch (Exception ex)
                {
                    await Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ExecuteAsync), "An error occurred in MQTT Broker", "An error occurred in MQTT Broker {Exception}", ex);
                }
            }
        }

        /// <summary>
        /// Triggered by the StationRuntime stats event. Most async Log* calls here are not awaited:
        /// each runs synchronously up to its first await and then continues in the background,
        /// catching its own errors, so the outer catch only sees exceptions thrown before a first
        /// await.
        /// </summary>
        public void SendInformation()
        {

            try
            {
                LogVersion();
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
                Certificates.BrokerCertificatePublisher.PublishIfDue();
                LogActions();
                LogVisus();
                Projects.ProjectManager.PublishRetainedState();
                ThingSysPublisher.Active?.RequestStatus();
                // Python information is gathered on the thread pool, so a slow interpreter query
                // does not hold up the other publishes.
                Task.Run(async () => await LogPythonInformation());
            }
            catch
            {
                this.logger.LogError("An error occurred while logging system information.");
            }
        }

        public void SendGlobalStats()
        {
        }

        /// <summary>
        /// Injects the message as if sent by clientId, which defaults to InternalBroker; when such
        /// a message reaches ContinuePublish, that exact id keeps it out of route updates and the
        /// cluster queue. Does nothing when the server is missing or not started, so early messages
        /// are lost rather than queued.
        /// </summary>
        public async Task PublishAsync(MqttApplicationMessage feedback, string clientId = "InternalBroker", int qos = 0, bool retain = false)
        {
            if (mqttServer != null && mqttServer.IsStarted)
            {
                await mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(feedback)
                {
                    SenderClientId = clientId
                });
            }
        }

        /// <summary>
        /// Every connection attempt lands in exactly one counter: Success counts as a connect, and
        /// any other final reason code, including reserved-id refusals, rule refusals and internal
        /// errors, counts as an authentication failure.
        /// </summary>
        public async Task ValidateConnectionAsync(ValidatingConnectionEventArgs context)
        {
            const string action = "ValidateConnection";
            try
            {
                await ValidateConnectionCoreAsync(context, action).ConfigureAwait(false);
            }
            finally
            {
                if (context.ReasonCode == MqttConnectReasonCode.Success)
                {
                    TalroTix.Telemetry.FleetMetrics.BrokerCounters.IncrementConnects();
                }
                else
                {
                    TalroTix.Telemetry.FleetMetrics.BrokerCounters.IncrementAuthFailures();
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets a reason code and returns:
        /// reserved client id, credentials (OIDC token or username and password), forced clean
        /// session, session expiry ceiling, connect rules. Only after all pass is the client
        /// recorded in Sessions and the snapshot map, so a refused client leaves no entry in
        /// either.
        /// </summary>
        private async Task ValidateConnectionCoreAsync(ValidatingConnectionEventArgs context, string action)
        {
            try
            {
                // Refuse client IDs in the broker-reserved namespace before any other validation.
                if (Clustering.ClusterSecurity.IsReservedClientId(context.ClientId))
                {
                    context.ReasonCode = MqttConnectReasonCode.ClientIdentifierNotValid;
                    await Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, action,
                        "Connection refused: client id is reserved for broker internals", "ClientId: {ClientId} , Endpoint: {Endpoint}",
                        context.ClientId, context.Endpoint ?? string.Empty);
                    return;
                }

                // Stays null for an accepted anonymous login; later steps substitute a placeholder
                // user where they need one.
                MQTTUser? currentUser;
                DateTimeOffset? tokenExpiry = null;

                // With OIDC enabled, a bearer JWT in the password field is validated as a token;
                // otherwise the username/password path applies.
                var o = Config.MQTTConfig.Oidc;
                // The OIDC path needs all three: OIDC enabled, the authenticator being an
                // OidcTokenValidator, and a password shaped like a JWT. Otherwise the password
                // path runs even with OIDC enabled; a plain password "secret" has no dots, fails
                // TryGetBearerJwt and is checked against the stored user.
                if (o.Enabled && OidcAuthenticator.Instance is OidcTokenValidator v
                    && TryGetBearerJwt(context.Password, out var jwt))
                {
                    Auth.OidcValidationResult validation;
                    try
                    {
                        validation = await v.ValidateAsync(jwt).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, action, "OIDC token validation error", "Message: {Message}", ex.Message);
                        // A validator exception is reported as ServerUnavailable rather than as a
                        // bad password, so the client can tell an outage from rejected
                        // credentials.
                        context.ReasonCode = MqttConnectReasonCode.ServerUnavailable;
                        LogValidationResult(context);
                        return;
                    }

                    // A token the validator rejects is refused with the same code as a wrong
                    // password.
                    if (!validation.Success)
                    {
                        context.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                        LogValidationResult(context);
                        return;
                    }

                    currentUser = validation.User;
                    // Kept so a forced disconnect can be scheduled, which happens only after the
                    // connection is accepted.
                    tokenExpiry = validation.ExpiresAt;
                }
                else
                {
                    // Looked up by the supplied user name; the null-forgiving operator only quiets
                    // the compiler, and the result is still checked for null below.
                    currentUser = (Users.MQTTUsers.GetUserByUsername(context.UserName))!;
                    if (currentUser == null)
                    {
                        // An unknown user is allowed only with anonymous login enabled;
                        // currentUser then stays null.
                        if (!Config.MQTTConfig.AnonymousLogin)
                        {
                            context.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                            LogValidationResult(context);
                            return;
                        }
                    }
                    else if (context.UserName != currentUser.UserName || !PasswordsMatch(context.Password, currentUser.Password))
                    {
                        // Reached when the stored user name differs from the supplied one or the
                        // passwords differ; both give the same reason code as an unknown user.
                        context.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                        LogValidationResult(context);
                        return;
                    }
                }

                // With the broker-wide CleanSession setting on, a client must request a clean
                // session; a persistent-session request is refused as NotAuthorized.
                if (Config.MQTTConfig.CleanSession)
                {
                    if (context.CleanSession != true)
                    {
                        context.ReasonCode = MqttConnectReasonCode.NotAuthorized;
                        LogValidationResult(context, currentUser);
                        return;
                    }
                }

                // Refuses persistent sessions that ask for a longer expiry than the configured
                // ceiling.
                if (!ApplyConfiguredSessionExpiry(context))
                {
                    context.ReasonCode = MqttConnectReasonCode.NotAuthorized;
                    LogValidationResult(context, currentUser);
                    return;
                }

                // Connect rules see the resolved user, or a placeholder for anonymous clients.
                if (!EvaluateConnectRules(context, currentUser))
                {
                    context.ReasonCode = MqttConnectReasonCode.NotAuthorized;
                    LogValidationResult(context, currentUser);
                    return;
                }

                // Accept steps run in order: the success is logged and noted for durability, the
                // session and connection snapshot are stored before connect actions are dispatched
                // so script resolvers can already find the user, and only then are stats and the
                // token-expiry disconnect scheduled.
                context.ReasonCode = MqttConnectReasonCode.Success;
                LogValidationResult(context, currentUser);
                DurabilityModule.NoteConnectionAccepted(
                    context.ClientId,
                    context.ProtocolVersion,
                    context.CleanSession,
                    context.SessionExpiryInterval);
                // Anonymous clients get a placeholder user named "anonymous", so session lookups
                // for them find a real entry.
                AddOrUpdateSession(context.ClientId, currentUser ?? (new MQTTUser { UserName = "anonymous" }));
                RememberClientConnectionSnapshot(context);

                if (TalroTix.LOT.ScriptManager.HasConnectActions)
                {
                    TalroTix.LOT.ScriptManager.DispatchConnectActions(
                        BuildConnectSessionContext(context, currentUser?.UserName));
                }

                // Connection stats are counted on the thread pool and not awaited, so the
                // accumulator does not delay the connection result.
                _ = Task.Run(async () =>
                {
                    await BrokerStatsAccumulator.IncrementClientConnectionAsync();
                });

                // Only the OIDC path sets tokenExpiry, so password logins are never scheduled;
                // DisconnectOnExpiry can turn scheduling off even for token logins.
                if (tokenExpiry is { } exp
                    && Config.MQTTConfig.Oidc.DisconnectOnExpiry)
                {
                    _oidcExpiry.Schedule(context.ClientId, exp);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception refuses the connection with UnspecifiedError and is
                // logged, but LogValidationResult is not called for it, so no login topic message
                // or audit entry is written.
                context.ReasonCode = MqttConnectReasonCode.UnspecifiedError;
                await Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, action, "An error occurred during Validation of User", "Message: {Message}", ex.Message);
            }
        }

        private static bool PasswordsMatch(string? supplied, string? stored)
        {
            if (supplied is null || stored is null)
            {
                return supplied is null && stored is null;
            }
            // Compares the two strings' UTF-16 bytes with FixedTimeEquals, so equal-length
            // candidates take the same time wherever they differ; "abc" against "abd" compares six
            // bytes each and returns false.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(supplied.AsSpan()),
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(stored.AsSpan()));
        }

        /// <summary>
        /// Accepts the password as a JWT by shape only: an optional case-insensitive "Bearer "
        /// prefix of seven characters is stripped, then exactly three non-empty dot-separated parts
        /// are required. "Bearer aa.bb.cc" yields "aa.bb.cc"; "a..c" and "a.b" are rejected. The
        /// token itself is checked later by the validator.
        /// </summary>
        private static bool TryGetBearerJwt(string? password, out string token)
        {
            token = string.Empty;
            if (string.IsNullOrEmpty(password)) return false;
            var raw = password.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? password[7..] : password;
            var parts = raw.Split('.');
            if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0) return false;
            token = raw;
            return true;
        }

        /// <summary>
        /// Scheduler callback for expired tokens. Reads mqttServer once and does nothing when the
        /// broker is gone or stopped; the disconnect uses NotAuthorized as reason, and the log line
        /// is written only after the disconnect call completes.
        /// </summary>
        private async Task DisconnectExpiredClientAsync(string clientId)
        {
            var server = mqttServer;
            if (server is null || !server.IsStarted) return;
            await server.DisconnectClientAsync(clientId, MqttDisconnectReasonCode.NotAuthorized).ConfigureAwait(false);
            await Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, "OidcTokenExpiry",
                "Disconnected client on access-token expiry", "ClientId: {ClientId}", clientId);
        }

        /// <summary>
        /// Accepts immediately when no Connect rules exist. Otherwise an anonymous client is
        /// checked as a placeholder user named after the supplied user name, or "anonymous" when
        /// none was given, with no topic, the client id and the remote endpoint text.
        /// </summary>
        private static bool EvaluateConnectRules(ValidatingConnectionEventArgs context, MQTTUser? currentUser)
        {
            if (!TalroTix.Rules.PermissionRules.HasRulesFor(OperationType.Connect))
            {
                return true;
            }

            var user = currentUser ?? new MQTTUser { UserName = context.UserName ?? "anonymous" };
            return TalroTix.Rules.PermissionRules.CheckPermission(
                OperationType.Connect,
                user,
                null,
                context.ClientId ?? string.Empty,
                context.RemoteEndPoint?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Refuse persistent sessions whose requested expiry exceeds the broker's configured
        /// ceiling. Clean sessions, and a configured ceiling of zero, are accepted.
        /// </summary>
        private static bool ApplyConfiguredSessionExpiry(ValidatingConnectionEventArgs context)
        {
            var maxExpiry = Config.MQTTConfig.SessionExpiryInterval;
            // With a ceiling of 3600, a persistent session asking 7200 is refused and one asking
            // 3600 is accepted.
            if (maxExpiry == 0 || context.CleanSession == true)
            {
                return true;
            }
            return context.SessionExpiryInterval <= maxExpiry;
        }

        /// <summary>
        /// Counts the disconnect, logs it at a severity chosen by disconnect type, dispatches
        /// disconnect actions, then drops the connection snapshot and token-expiry timer and clears
        /// the client's visu subscriptions.
        /// </summary>
        public async Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs e)
        {
            Telemetry.FleetMetrics.BrokerCounters.IncrementDisconnects();
            Logger.Outcome outcome = Logger.Outcome.Success;
            Logger.Level event_level = Logger.Level.Information;
            string eventName = "Client Disconnection";
            string clientInformation = "Disconnection occurred with unclear context.";

            var descriptionFields = new Dictionary<string, string>
            {
                { "ClientID", e.ClientId },
                { "DisconnectType", e.DisconnectType.ToString() },
                { "Endpoint", e.Endpoint }
            };

            // Types without a case keep the defaults above: Information level, Success outcome and
            // the unclear-context text.
            switch (e.DisconnectType)
            {
                case MqttClientDisconnectType.Clean:
                    clientInformation = "Client disconnected cleanly.";
                    event_level = Logger.Level.Information;
                    outcome = Logger.Outcome.Success;
                    break;

                case MqttClientDisconnectType.NotClean:
                    clientInformation = "Client disconnected uncleanly.";
                    outcome = Logger.Outcome.Fail;
                    event_level = Logger.Level.Error;
                    break;

                case MqttClientDisconnectType.Takeover:
                    clientInformation = "Client disconnected due to takeover from other client.";
                    outcome = Logger.Outcome.Fail;
                    event_level = Logger.Level.Warning;
                    break;
            }

            string description = $"Client ID: {e.ClientId}. Endpoint: {e.Endpoint}. {clientInformation}";
            if (e.ReasonCode != null)
            {
                description += $" Reason Code: {e.ReasonCode.Value}.";
            }
            if (!string.IsNullOrEmpty(e.ReasonString))
            {
                description += $" Reason: {e.ReasonString}.";
            }

            // The message template is the key=value list and the values are passed as arguments,
            // e.g. "ClientID= c1, DisconnectType= Clean, Endpoint= …" with c1, Clean and the
            // endpoint as args.
            await Logger.LogEventAsync(
                event_level,
                outcome,
                eventName,
                clientInformation,
                string.Join(", ", descriptionFields.Select(kv => $"{kv.Key}= {kv.Value}")),
                descriptionFields.Values.ToArray()
            );

            // Actions are dispatched before the snapshot is removed below, because
            // BuildDisconnectSessionContext reads the endpoint and clean-session flag from it; the
            // user name comes from Sessions, which this method does not change.
            if (TalroTix.LOT.ScriptManager.HasDisconnectActions)
            {
                var userName = GetUserFromSession(e.ClientId)?.UserName;
                TalroTix.LOT.ScriptManager.DispatchDisconnectActions(
                    BuildDisconnectSessionContext(e, userName));
            }

            // On takeover the client id already belongs to the new connection, so its snapshot
            // and expiry stay in place.
            if (e.DisconnectType != MqttClientDisconnectType.Takeover)
            {
                _clientConnectionSnapshots.TryRemove(e.ClientId, out _);
                _oidcExpiry.Cancel(e.ClientId);
            }
            // Runs for every disconnect type, takeover included.
            VisuInteractionHandler.ClearClientSubscriptions(e.ClientId);
        }

        /// <summary>
        /// Reads the live client list and hands the sampled per-connection traffic to fleet
        /// metrics. Does nothing without a started server, and failures are only logged at debug
        /// level so sampling problems never reach the caller.
        /// </summary>
        public async Task SampleConnectionTrafficAsync()
        {
            try
            {
                var server = mqttServer;
                if (server is null || !server.IsStarted)
                {
                    return;
                }

                var clients = await server.GetClientsAsync().ConfigureAwait(false);
                var sample = BrokerStatsAccumulator.SampleConnectionTraffic(clients);
                TalroTix.Telemetry.FleetMetrics.FleetMetricsRuntime.OnTrafficSample(sample);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Failed to sample per-connection MQTT traffic counters");
            }
        }

        /// <summary>
        /// Both branches ask MQTTUsers.SubscribeTopic with the session user; they differ in the
        /// system-topic flag and the accept side effect, where $SYS subscriptions are counted in
        /// stats and others trigger retained-message buffering. Any accepted filter is then
        /// registered for catalog or panel views and reported to subscribe actions.
        /// </summary>
        public Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs context)
        {
            string eventName = "SubscriptionReceived";

            if (Config.isDebugFullLog())
                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, eventName, $"Subscription Started for  - {context.TopicFilter.Topic} ", $" Client= " + "{Client} , Topic= {Topic}", context.ClientId, context.TopicFilter.Topic);

            try
            {
                // Case-sensitive prefix test, so "$SYS/a" and "$SYSX" take the system branch while
                // "$sys/a" does not.
                if (isSystemTopic(context.TopicFilter.Topic))
                {
                    // Never null: an unknown client gets a placeholder allowing base topic "#".
                    var user = GetUserFromSession(context.ClientId);
                    var result = Users.MQTTUsers.SubscribeTopic(user.UserName, context.TopicFilter.Topic, true, context.ClientId);
                    if (result == Users.TopicRule.Feedback.Allowed)
                    {
                        context.ProcessSubscription = true;
                        _ = Task.Run(async () =>
                        {
                            await Station.BrokerStatsAccumulator.IncrementSubscriptionAsync(context.TopicFilter.Topic);
                        });
                        LogMessage(context, true);
                    }
                    else
                    {
                        DenySubscription(context);
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, eventName, $"Subscription denied: {result}", $" Client= " + "{Client} , Topic= {Topic}", context.ClientId, context.TopicFilter.Topic);
                    }
                }
                else
                {
                    var user = GetUserFromSession(context.ClientId);
                    var result = Users.MQTTUsers.SubscribeTopic(user.UserName, context.TopicFilter.Topic, false, context.ClientId);
                    if (result == Users.TopicRule.Feedback.Allowed)
                    {
                        context.ProcessSubscription = true;
                        // Buffer retained messages for sending after subscription is processed
                        if (Config.MQTTConfig.ResendRetainTopics)
                        {
                            // Copies every retained message on the broker into the buffer, not
                            // only those matching this filter, on the thread pool;
                            // LogRetainedObjects later republishes and empties the buffer.
                            _ = Task.Run(async () =>
                            {
                                var retainedMessages = await mqttServer.GetRetainedMessagesAsync();
                                foreach (var retainedMessage in retainedMessages)
                                {
                                    _ = _retainedTopicsBuffer.AddOrUpdate(retainedMessage.Topic, retainedMessage, (_, _) => retainedMessage);
                                }
                            });
                        }
                        LogMessage(context, true);
                    }
                    else
                    {
                        DenySubscription(context);
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, eventName, $"Subscription denied: {result}", $" Client= " + "{Client} , Topic= {Topic}", context.ClientId, context.TopicFilter.Topic);
                    }
                }
                // Both branches above set this flag, so the block runs only for allowed filters.
                if (context.ProcessSubscription)
                {
                    // An exact $Visu/Catalog subscription gets the user's catalog published on the
                    // thread pool; every other accepted filter is registered as a possible panel
                    // view for the client.
                    if (context.TopicFilter.Topic == "$Visu/Catalog")
                    {
                        var catalogUser = GetUserFromSession(context.ClientId);
                        _ = Task.Run(() =>
                            VisusHandler.PublishCatalogForUser(catalogUser.UserName, catalogUser));
                    }
                    else
                    {
                        VisuInteractionHandler.RegisterPanelViewSubscription(
                            context.ClientId,
                            context.TopicFilter.Topic);
                    }

                    // A fresh session lookup supplies the user name; endpoint and clean flag come
                    // from the connect snapshot.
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
            catch (Exception Ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, eventName, "An error occurred during Subscription Validation", "Message: {Message}", Ex.Message);
                // The error is returned as a faulted task so the broker sees the failure; the log
                // call is not awaited.
                return Task.FromException(Ex);
            }
        }

        /// <summary>
        /// Counts the ACL denial and sets NotAuthorized as the subscribe acknowledgement reason
        /// code for this filter.
        /// </summary>
        private static void DenySubscription(InterceptingSubscriptionEventArgs context)
        {
            TalroTix.Telemetry.FleetMetrics.BrokerCounters.IncrementAclDeniedSubscribe();
            context.ProcessSubscription = false;
            context.Response.ReasonCode = MqttSubscribeReasonCode.NotAuthorized;
        }

        /// <summary>
        /// Stops delivery and puts the reason code into the publish acknowledgement.
        /// </summary>
        private static void RejectPublish(InterceptingPublishEventArgs context, MqttPubAckReasonCode reasonCode)
        {
            context.ProcessPublish = false;
            context.Response.ReasonCode = reasonCode;
        }

        /// <summary>Counts publish ACL denials only for clients with a session.</summary>
        private void RejectPublishNotAuthorized(InterceptingPublishEventArgs context)
        {
            if (Sessions.ContainsKey(context.ClientId))
            {
                TalroTix.Telemetry.FleetMetrics.BrokerCounters.IncrementAclDeniedPublish();
            }
            RejectPublish(context, MqttPubAckReasonCode.NotAuthorized);
        }

        /// <summary>
        /// Most publishes complete synchronously, so a finished ValueTask maps to the cached
        /// completed task without allocating; only the gated path is turned into a Task. A
        /// synchronous exception drops the publish and returns the logging task, whereas an
        /// exception in the gated path surfaces through the returned task.
        /// </summary>
        public Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs context)
        {
            try
            {
                var publishTask = InterceptPublishCore(context);
                return publishTask.IsCompletedSuccessfully ? Task.CompletedTask : publishTask.AsTask();
            }
            catch (Exception Ex)
            {
                context.ProcessPublish = false;
                return Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "MQTT Broker Publish Received", "An error occurred in MQTT Broker during Publish from ", "Error: {Message} , Client: {client} , Topic: {topic}", Ex.Message, context.ClientId, context.ApplicationMessage.Topic);
            }
        }

        /// <summary>
        /// Pipeline for one publish: rate limit and payload copy, then for external clients
        /// cluster-route and replication topics, permission check and $SYS command handlers; after
        /// that visu handling, the startup and replication gates for QoS 1 and 2, and finally
        /// ContinuePublish. The payload is copied to an array once and reused by every later step.
        /// </summary>
        private ValueTask InterceptPublishCore(InterceptingPublishEventArgs context)
        {
            bool internalMQTTClient = IsInternalClient(context.ClientId);

            // Rate-limit external publishers only; broker-internal clients are exempt.
            if (!internalMQTTClient && _rateLimiter.IsEnabled)
            {
                // Rate limiting applies only to external clients and only while the limiter is
                // enabled; a refused publish gets QuotaExceeded and nothing else runs.
                var rateClientId = context.ClientId;
                if (!_rateLimiter.CheckRateLimit(context.ClientId, rateClientId, out _))
                {
                    RejectPublish(context, MqttPubAckReasonCode.QuotaExceeded);
                    return ValueTask.CompletedTask;
                }
            }

            // Load payload
            byte[] payloadBytes = context.ApplicationMessage.Payload.ToArray();
            MQTTUser? user = null;

            // Broker-internal clients skip every permission and topic check and go straight to
            // processing.
            if (!internalMQTTClient)
            {
                var topic = context.ApplicationMessage.Topic;

                // Never null, so later checks always have a user object, possibly the placeholder.
                user = GetUserFromSession(context.ClientId);

                // Cluster-route topics are never delivered as-is; only authorized cluster publishers pass.
                if (ClusterRouteHelper.IsClusterRouteTopic(topic.AsSpan()))
                {
                    // Delivery is switched off first, so the outer message is never delivered even
                    // when authorized. An authorized payload whose inner message fails
                    // verification or parsing is dropped; a valid one is re-injected under the
                    // InternalBrokerPeer client id.
                    context.ProcessPublish = false;
                    if (!IsAuthorizedClusterPublisher(user, topic, context.ClientId))
                    {
                        RejectPublishNotAuthorized(context);
                        LogMessage(context, false);
                        return ValueTask.CompletedTask;
                    }
                    // Re-inject the verified inner message locally.
                    var cloneMessage = TryParseClusterMessage(payloadBytes);
                    if (cloneMessage != null) _ = PublishAsync(cloneMessage, "InternalBrokerPeer");
                    return ValueTask.CompletedTask;
                }

                // Intra-cluster durability replication, handled before any user-rule / route handling.
                if (ReplicationManager.IsReplicationTopic(topic!))
                {
                    // Replication traffic is consumed here and never delivered; only a cluster
                    // peer user may send it.
                    context.ProcessPublish = false;
                    if (!ClusterSecurity.IsClusterPeerUser(user?.UserName))
                    {
                        // Only cluster peers may publish on replication topics.
                        RejectPublishNotAuthorized(context);
                        LogMessage(context, false);
                        return ValueTask.CompletedTask;
                    }
                    ReplicationManager.HandleInbound(topic!, payloadBytes);
                    return ValueTask.CompletedTask;
                }

                // Visu action invocations are checked as plain publishes.
                OperationType operationType = TalroTix.Visus.VisuInteractionHandler.TryParseActionInvokeTopic(
                    topic, out _)
                    ? OperationType.Publish
                    : IsSystemTopic(topic)
                        ? OperationType.PublishSys
                        : OperationType.Publish;

                // Visu action-invoke topics are checked as ordinary Publish even when they would
                // otherwise count as $SYS; other topics starting with "$SYS" need PublishSys.
                if (TalroTix.Rules.PermissionRules.CheckPermission(operationType, user, topic, context.ClientId))
                {
                    context.ProcessPublish = true;
                    // user is never null here, since GetUserFromSession always returns an object.
                    // A handler returning true has already run its command and keeps the message
                    // from subscribers; the config handler returns false so its masked payload is
                    // delivered.
                    if (user != null && CheckForStationCommandsAndIfWeNeedToHide(context, user.UserName))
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
                context.ProcessPublish = true;

            // If not to be processed, stop here
            if (!context.ProcessPublish)
                return ValueTask.CompletedTask;

            // A publish consumed by the visu handler goes no further.
            if (!internalMQTTClient
                && VisuInteractionHandler.TryHandlePublish(context, user))
            {
                context.ProcessPublish = false;
                return ValueTask.CompletedTask;
            }

            // Only QoS 1 and 2 from external clients are gated. While replication starts up,
            // non-$SYS publishes are refused with QuotaExceeded and a reason string; this $SYS
            // test ignores case, unlike IsSystemTopic.
            if (!internalMQTTClient && context.ApplicationMessage.QualityOfServiceLevel >= MqttQualityOfServiceLevel.AtLeastOnce)
            {
                // Reject QoS>=1 publishes that arrive while ReplicationManager is still starting up.
                // The client retries once the cluster is ready.
                if (ReplicationManager.IsStartingUp && !context.ApplicationMessage.Topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase))
                {
                    context.ProcessPublish = false;
                    context.Response.ReasonCode = MqttPubAckReasonCode.QuotaExceeded;
                    context.Response.ReasonString = "Cluster starting";
                    return ValueTask.CompletedTask;
                }

                // Durability: a QoS>=1 publish passes the replication gate before it continues,
                // so the ack is held until then.
                if (ReplicationManager.IsGateActive && !context.ApplicationMessage.Topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase))
                    return GateThenContinueAsync(context, payloadBytes, internalMQTTClient);
            }

            // Ungated publishes continue synchronously and carry no replication record id.
            return ContinuePublish(context, payloadBytes, internalMQTTClient);
        }

        /// <summary>
        /// Asks replication for a quorum decision before continuing, so the publish acknowledgement
        /// waits for it. The default outcome means accepted; StorageFailed is answered with
        /// UnspecifiedError and any other outcome with QuotaExceeded, both logged with the outcome
        /// name. gateRecord is filled by the gate and its value goes on so ContinuePublish can mark
        /// the record delivered.
        /// </summary>
        private async ValueTask GateThenContinueAsync(InterceptingPublishEventArgs context, byte[] payloadBytes, bool internalMQTTClient)
        {
            var gateRecord = new GateRecord();
            QuorumGateOutcome outcome = await ReplicationManager.GateQosPublishDetailedAsync(context.ClientId,
                context.ApplicationMessage.Topic, payloadBytes, (int)context.ApplicationMessage.QualityOfServiceLevel,
                context.ApplicationMessage.Retain, context.CancellationToken, gateRecord).ConfigureAwait(false);
            if (outcome != default(QuorumGateOutcome))
            {
                // Rejected without delivering; the reason code tells the client why.
                context.ProcessPublish = false;
                if (outcome == QuorumGateOutcome.StorageFailed)
                {
                    context.Response.ReasonCode = MqttPubAckReasonCode.UnspecifiedError;
                    context.Response.ReasonString = "Cluster replication storage failure";
                }
                else
                {
                    context.Response.ReasonCode = MqttPubAckReasonCode.QuotaExceeded;
                    context.Response.ReasonString = "Cluster replication quorum unavailable";
                }
                await Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Replication Quorum",
                    "QoS>=1 publish rejected: replication quorum unavailable.",
                    "Topic: {topic} , Client: {client} , Outcome: {outcome}", context.ApplicationMessage.Topic, context.ClientId, outcome.ToString()).ConfigureAwait(false);
                return;
            }
            // Pass the gated record on so its delivery can be marked.
            await ContinuePublish(context, payloadBytes, internalMQTTClient, gateRecord.Value).ConfigureAwait(false);
        }

        /// <summary>
        /// Fan-out of an accepted publish. Every topic goes to the script channel. Topics outside
        /// "$SYS/" mark the replication record delivered, try cluster forwarding and, when not
        /// forwarded and the sender id does not start with InternalBroker, go to the route cluster
        /// queue. Route updates then skip the exact id InternalBroker and take peer copies only
        /// when a route handles them.
        /// </summary>
        private static ValueTask ContinuePublish(InterceptingPublishEventArgs context, byte[] payloadBytes, bool isInternalClient, RecordId? recordId = default)
        {
            string topic = context.ApplicationMessage.Topic;
            string clientId = context.ClientId;

            // Process topic
            TalroTix.LOT.ScriptManager.EnqueueTopicUpdate(topic, payloadBytes, isInternalClient, clientId);

            // $SYS/ topics are broker-internal and are not forwarded to the cluster.
            if (!topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase))
            {
                // recordId is null for publishes that did not pass the replication gate.
                ReplicationManager.MarkDelivered(recordId);

                bool forwardedToCluster = ReplicationManager.TryForwardQosMessage(topic, payloadBytes,
                    (int)context.ApplicationMessage.QualityOfServiceLevel, context.ApplicationMessage.Retain, clientId,
                    recordId);
                // Prefix test, so ids such as InternalBrokerPeer are also kept out of the cluster
                // queue, while the route check below matches only the exact id InternalBroker. A
                // client sensor1 publishing a/b that is not forwarded goes to the cluster queue
                // and, unless counted as a peer copy, to route updates.
                if (!forwardedToCluster && !clientId.StartsWith("InternalBroker", StringComparison.Ordinal))
                {
                    RouteHandler.EnqueueClusterMessage(context.ApplicationMessage);
                }
            }

            // Broker-internal publishes are not fed back into routes
            if (!clientId.Equals("InternalBroker"))
            {
                // Peer copies reach routes only when a route handles them.
                if (!BrokerMqttClientIds.IsPeerCopy(clientId) || RouteHandler.HasPeerCopyHandlers)
                    return RouteHandler.EnqueueRouteTopicUpdateAsync(topic, payloadBytes, isInternalClient, clientId);
            }
            // Reached for InternalBroker itself and for peer copies that no route handles.
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Uses ClusterSecurity's peer test when cluster security is active; otherwise the ordinary
        /// PublishSys rule check decides.
        /// </summary>
        private static bool IsAuthorizedClusterPublisher(MQTTUser? user, string topic, string clientId)
        {
            // With a cluster secret configured, only cluster peers may publish here; otherwise
            // the PublishSys rule gate applies.
            if (ClusterSecurity.IsActive)
            {
                return ClusterSecurity.IsClusterPeerUser(user?.UserName);
            }
            return Rules.PermissionRules.CheckPermission(OperationType.PublishSys, user, topic, clientId);
        }

        /// <summary>
        /// Decides which senders skip rate limiting and all permission checks in
        /// InterceptPublishCore.
        /// </summary>
        private static bool IsInternalClient(string clientId)
        {
            return BrokerMqttClientIds.IsBrokerInternal(clientId);
        }

        /// <summary>
        /// Ordinal, case-sensitive prefix test on "$SYS" without a slash; the same test as
        /// isSystemTopic below.
        /// </summary>
        private bool IsSystemTopic(string topic)
        {
            return topic.AsSpan().StartsWith("$SYS".AsSpan(), StringComparison.Ordinal);
        }

        private async Task<MQTTUser> GetUserFromCacheOrSessionAsync(string clientID)
        {
            var user = await Task.FromResult(_userCache.GetOrAdd(clientID, id =>
            {
                var u = Sessions.ContainsKey(id) ? Sessions[id] : null;
                if (u == null)
                {
                    u = new MQTTUser();
                    u.AllowedSystemConfiguration = false;
                    u.AllowedBaseTopic = "#";
                }
                return u;
            }));
            return user;
        }

        /// <summary>
        /// Applies only to topics starting with "$SYS/" in any case that exactly match a
        /// TopicHandlers key, also ignoring case; returns the handler's answer, or false so the
        /// message is delivered normally.
        /// </summary>
        private bool CheckForStationCommandsAndIfWeNeedToHide(InterceptingPublishEventArgs context, string user)
        {
            if (context.ApplicationMessage.Topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase))
            {
                if (TopicHandlers.TryGetValue(context.ApplicationMessage.Topic, out var handler))
                {
                    return handler(context, user);
                }
            }

            return false;
        }

        /// <summary>
        /// Handles the fixed command topic. Permission is checked again as CommandCall, separate
        /// from the publish check already passed. When allowed the payload runs as a command and
        /// true withholds the message; when denied a failure envelope goes to the reply topic and a
        /// warning is logged.
        /// </summary>
        private bool HandleCalrorelCommand(InterceptingPublishEventArgs context, string user)
        {
            var userSession = GetUserFromSession(context.ClientId);
            var permission = Rules.PermissionRules.CheckPermission(OperationType.CommandCall, userSession, null, context.ClientId);
            if (permission)
            {
                // The incoming topic is passed on so command output can be addressed to the topic
                // derived from it; user is the caller-supplied user name, not the session lookup.
                TalroTix.Commands.CommandController.ProcessCloudCLICommand(
                    Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()),
                    context.ApplicationMessage.Topic,
                    user,
                    context.ClientId);
                return true;
            }

            // Request id and command name are taken from the original payload so the client can
            // match the denial to its request.
            var originalPayload = Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray());
            var requestId = CommandResponseFormatter.TryExtractRequestId(originalPayload);
            var commandName = CommandResponseFormatter.ResolveEnvelopeCommandName(
                CommandResponseFormatter.TryExtractCommandName(originalPayload));
            var payload = CommandResponseFormatter.FormatOutput(
                "Permission denied: You are not allowed to execute CommandCall.",
                success: false,
                command: commandName,
                requestId: requestId);
            StationRuntime.SendMqttCommandReply(payload, context.ApplicationMessage.Topic);

            _ = Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                nameof(HandleCalrorelCommand),
                $"Permission denied for user '{userSession.UserName}' to execute CommandCall.",
                "User: {User}",
                userSession.UserName);

            return false;
        }

        /// <summary>
        /// Shell and OS command topics both land here; permission is checked as ShellCommand before
        /// the payload is run.
        /// </summary>
        private bool HandleShellCommand(InterceptingPublishEventArgs context, string user)
        {
            var userSession = GetUserFromSession(context.ClientId);
            var permission = Rules.PermissionRules.CheckPermission(OperationType.ShellCommand, userSession, null, context.ClientId);
            if (permission)
            {
                // Ties the client id to the command for the duration of ProcessCommand; the using
                // block ends that scope even when the command throws.
                using (CommandCallerContext.Use(context.ClientId))
                {
                    StationRuntime.ProcessCommand(Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()));
                }
                return true;
            }

            // Denial reply built the same way as for CommandCall, with the request id and command
            // name echoed back.
            var originalPayload = Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray());
            var requestId = CommandResponseFormatter.TryExtractRequestId(originalPayload);
            var commandName = CommandResponseFormatter.ResolveEnvelopeCommandName(
                CommandResponseFormatter.TryExtractCommandName(originalPayload));
            var payload = CommandResponseFormatter.FormatOutput(
                "Permission denied: You are not allowed to execute ShellCommand.",
                success: false,
                command: commandName,
                requestId: requestId);
            StationRuntime.SendMqttCommandReply(payload, context.ApplicationMessage.Topic);

            _ = Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                nameof(HandleShellCommand),
                $"Permission denied for user '{userSession?.UserName}' to execute ShellCommand.",
                "User: {User}",
                userSession?.UserName);

            return false;
        }

        /// <summary>
        /// Checks SystemConfiguration permission, applies the configuration, then replaces the
        /// message payload with a copy whose secrets are masked. NewConfig receives the unmasked
        /// text because masking happens afterwards; a payload that is not a JSON object is replaced
        /// entirely by the placeholder.
        /// </summary>
        private bool HandleConfigNew(InterceptingPublishEventArgs context, string user)
        {
            var userSession = GetUserFromSession(context.ClientId);
            var permission = Rules.PermissionRules.CheckPermission(OperationType.SystemConfiguration, userSession, null, context.ClientId);
            if (permission)
            {
                using (CommandCallerContext.Use(context.ClientId))
                {
                    NewConfig(Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()));
                }
                context.ApplicationMessage.Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(
                    MaskConfigSecretsInJson(Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray()))));
                // False lets the masked message go on to subscribers.
                return false;
            }

            _ = Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                nameof(HandleConfigNew),
                $"Permission denied for user '{userSession.UserName}' to change configuration.",
                "User: {User}",
                userSession.UserName);

            return false;
        }

        /// <summary>
        /// Returns the recorded user, or a fresh placeholder allowing base topic "#" without system
        /// configuration rights; a new placeholder is built on every miss, so changes made to it
        /// are not kept.
        /// </summary>
        MQTTUser GetUserFromSession(string clientID)
        {
            if (Sessions.TryGetValue(clientID, out var user) && user != null)
                return user;

            return new MQTTUser
            {
                AllowedSystemConfiguration = false,
                AllowedBaseTopic = "#"
            };
        }

        private bool isSystemTopic(string topic)
        {
            return topic.AsSpan().StartsWith("$SYS".AsSpan(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Last connect wins: a reconnect with the same client id replaces the earlier user.
        /// </summary>
        private void AddOrUpdateSession(string clientId, MQTTUser user)
        {
            _ = Sessions.AddOrUpdate(clientId, user, (key, oldUser) => user);
        }

        /// <summary>
        /// Skips empty client ids, so such clients get no endpoint or clean flag in later action
        /// contexts.
        /// </summary>
        private void RememberClientConnectionSnapshot(ValidatingConnectionEventArgs context)
        {
            if (string.IsNullOrEmpty(context.ClientId))
            {
                return;
            }

            var snapshot = new ClientConnectionSnapshot
            {
                Endpoint = context.Endpoint ?? string.Empty,
                CleanSession = context.CleanSession == true
            };

            _clientConnectionSnapshots.AddOrUpdate(context.ClientId, snapshot, (_, _) => snapshot);
        }

        /// <summary>
        /// User falls back from the resolved name to the supplied user name, then to "anonymous".
        /// </summary>
        private TalroTix.LOT.ClientSessionContext BuildConnectSessionContext(
            ValidatingConnectionEventArgs context,
            string? userName)
        {
            return new TalroTix.LOT.ClientSessionContext
            {
                ClientId = context.ClientId ?? string.Empty,
                User = userName ?? context.UserName ?? "anonymous",
                Endpoint = context.Endpoint ?? string.Empty,
                CleanSession = context.CleanSession == true
            };
        }

        /// <summary>
        /// Endpoint prefers the value from the disconnect event, then the connect snapshot; with no
        /// snapshot the clean flag reports false. Must run before the snapshot is removed.
        /// </summary>
        private TalroTix.LOT.ClientSessionContext BuildDisconnectSessionContext(
            ClientDisconnectedEventArgs e,
            string? userName)
        {
            _clientConnectionSnapshots.TryGetValue(e.ClientId, out var snapshot);
            return new TalroTix.LOT.ClientSessionContext
            {
                ClientId = e.ClientId ?? string.Empty,
                User = userName ?? string.Empty,
                Endpoint = e.Endpoint ?? snapshot?.Endpoint ?? string.Empty,
                CleanSession = snapshot?.CleanSession ?? false,
                DisconnectReason = FormatDisconnectReason(e)
            };
        }

        /// <summary>
        /// Endpoint and clean-session flag come only from the connect snapshot, since the
        /// subscription arguments carry neither.
        /// </summary>
        private TalroTix.LOT.ClientSessionContext BuildSubscribeSessionContext(
            string clientId,
            string? userName,
            string topic,
            int qos)
        {
            _clientConnectionSnapshots.TryGetValue(clientId, out var snapshot);
            return new TalroTix.LOT.ClientSessionContext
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
        /// Builds "Type (Code): Reason", leaving out missing parts; a clean disconnect with reason
        /// code NormalDisconnection and reason "bye" gives "Clean (NormalDisconnection): bye".
        /// </summary>
        private static string FormatDisconnectReason(ClientDisconnectedEventArgs e)
        {
            string reason = e.DisconnectType.ToString();
            if (e.ReasonCode != null)
            {
                reason += " (" + e.ReasonCode.Value.ToString() + ")";
            }
            if (!string.IsNullOrEmpty(e.ReasonString))
            {
                reason += ": " + e.ReasonString;
            }
            return reason;
        }

        /// <summary>
        /// Applies a configuration through ConfigNewHandler against the broker config path and
        /// current settings, logs the outcome with its loggable payload, and publishes a
        /// non-retained result line such as "[FAIL] - &lt;description&gt;. ConfigData:
        /// &lt;data&gt;" on the result topic. The publish is waited on, blocking the intercepting
        /// thread until the broker takes it.
        /// </summary>
        void NewConfig(string payload)
        {
            var outcome = ConfigNewHandler.Apply(payload, StationRuntime.ConfigPathBroker, Config.MQTTConfig);

            if (outcome.Success)
            {
                _ = Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, outcome.Action, outcome.Description, "Config= {Config}", outcome.LoggablePayload);
            }
            else
            {
                _ = Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, outcome.Action, outcome.Description, "Config= {Config}", outcome.LoggablePayload);
            }

            string resultStatus = outcome.Success ? "[SUCCESS]" : "[FAIL]";

            MqttApplicationMessage message = new MqttApplicationMessage
            {
                Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes($"{resultStatus} - {outcome.Description}. ConfigData: {outcome.ConfigData}")),
                Retain = false,
                Topic = "$SYS/Calrorel/Config/New/Result"
            };

            PublishAsync(message).Wait();
        }

        /// <summary>
        /// Writes only with full debug logging on; the filter is logged through its ToString.
        /// </summary>
        void LogMessage(InterceptingSubscriptionEventArgs context, bool successful)
        {
            if (Config.isDebugFullLog())
            {
                Logger.Outcome outcome = successful ? Logger.Outcome.Success : Logger.Outcome.Fail;
                string description = successful
                    ? $"ClientId = {context.ClientId}, TopicFilter = {context.TopicFilter}"
                    : $"Failed for clientId = {context.ClientId}, TopicFilter = {context.TopicFilter}";

                _ = Logger.LogEventAsync(
                    Logger.Level.Information,
                    outcome,
                    "NewSubscription",
                    description,
                    "ClientId = {ClientId}, TopicFilter = {TopicFilter}",
                    context.ClientId,
                    context.TopicFilter
                );
            }
        }

        /// <summary>
        /// async void, so callers continue immediately and exceptions are not handed back to them.
        /// Active only with full debug logging; the payload is decoded as UTF-8 and password fields
        /// are masked before logging.
        /// </summary>
        async void LogMessage(InterceptingPublishEventArgs context, bool successful)
        {
            if (Config.isDebugFullLog())
            {
                string? original_payload = context.ApplicationMessage != null
                    ? Encoding.UTF8.GetString(context.ApplicationMessage.Payload.ToArray())
                    : null;
                string payload = await ObfuscateSensitiveData(original_payload!);

                Logger.Outcome outcome = successful ? Logger.Outcome.Success : Logger.Outcome.Fail;
                string description = $"ClientId = {context.ClientId}, Topic = {context.ApplicationMessage?.Topic}, Payload = {payload}, QoS = {context.ApplicationMessage?.QualityOfServiceLevel}, Retain-Flag = {context.ApplicationMessage?.Retain}";

                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    outcome,
                    "NewMQTTMessage",
                    description,
                    "ClientId = {ClientId}, Topic = {Topic}, Payload = {Payload}, QoS = {Qos}, Retain-Flag = {RetainFlag}",
                    context.ClientId,
                    context.ApplicationMessage?.Topic,
                    payload,
                    context.ApplicationMessage?.QualityOfServiceLevel,
                    context.ApplicationMessage?.Retain
                );
            }
        }

        /// <summary>
        /// Runs on the thread pool. Parses the payload as a JSON object and masks only top-level
        /// properties named exactly password, pass or Password, since JObject indexing is
        /// case-sensitive; non-JSON text, null and empty input come back unchanged.
        /// {"user":"a","pass":"b"} returns indented JSON with pass set to six asterisks.
        /// </summary>
        private Task<string> ObfuscateSensitiveData(string payload)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(payload))
                    return payload;

                try
                {
                    JObject jsonObject = JObject.Parse(payload);

                    // Check for common password field variations
                    if (jsonObject["password"] != null)
                    {
                        jsonObject["password"] = "******";
                    }
                    if (jsonObject["pass"] != null)
                    {
                        jsonObject["pass"] = "******";
                    }
                    if (jsonObject["Password"] != null)
                    {
                        jsonObject["Password"] = "******";
                    }

                    return jsonObject.ToString();
                }
                catch (JsonReaderException)
                {
                    return payload;
                }
            });
        }

        /// <summary>
        /// Parses messages.
        /// </summary>
        /// <param name="payloadBytes">Mqtt application message payload</param>
        private static MqttApplicationMessage? TryParseClusterMessage(byte[] payloadBytes)
        {
            // try with HMAC verification...
            var message = new ReadOnlySpan<byte>(payloadBytes);
            // Verification uses RouteHandler's cluster route secrets; on success the inner topic,
            // payload, QoS and retain flag become a new message, otherwise null tells the caller
            // to drop it.
            if (ClusterRouteHelper.TryProcessClusterRouteMessage(message, RouteHandler.ClusterRouteSecrets(), out var content))
            {
                return new MqttApplicationMessage()
                {
                    Topic = content.topic,
                    Payload = new ReadOnlySequence<byte>(content.payload),
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)content.qos,
                    Retain = content.retain
                };
            }
            return null;
        }

        /// <summary>
        /// Wraps raw bytes without encoding; failures are logged with the topic instead of thrown,
        /// so callers never see publish errors.
        /// </summary>
        private async Task PublishMqttMessageAsync(string topic, byte[] payload, bool retain = false) // publish MQTT messages
        {
            try
            {
                var message = new MqttApplicationMessage
                {
                    Payload = new ReadOnlySequence<byte>(payload),
                    Retain = retain,
                    Topic = topic
                };

                await PublishAsync(message);
            }
            catch (Exception ex)
            {
                await this.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(PublishMqttMessageAsync), $"An error occurred while publishing to topic {topic}: {ex.Message}", topic);
            }
        }
        /// <summary>
        /// UTF-8 text variant with the same catch-and-log behaviour.
        /// </summary>
        private async Task PublishMqttMessageAsync(string topic, string payload, bool retain = false) // publish MQTT messages
        {
            try
            {
                var message = new MqttApplicationMessage
                {
                    Payload = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(payload)),
                    Retain = retain,
                    Topic = topic
                };

                await PublishAsync(message);
            }
            catch (Exception ex)
            {
                await this.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(PublishMqttMessageAsync), $"An error occurred while publishing to topic {topic}: {ex.Message}", topic);
            }
        }
        /// <summary>
        /// Thin wrapper so instance code can log through Logger with the same arguments.
        /// </summary>
        private async Task LogEventAsync(Logger.Level level, Logger.Outcome outcome, string action, string description, string message, params object[] args)
        {
            await Logger.LogEventAsync(level, outcome, action, description, message, args);
        }

        /// <summary>
        /// Writes one connection result to three sinks: the structured log, a non-retained JSON
        /// message on the logins topic, and the audit trail. For a federated principal its own user
        /// name and display name are used instead of the supplied user name; before a user is
        /// resolved, the supplied name is reported.
        /// </summary>
        private void LogValidationResult(ValidatingConnectionEventArgs context, MQTTUser? principal = null)
        {
            bool federated = principal?.IsFederated == true;
            string subject = federated ? principal!.UserName : context.UserName;
            string displayName = federated ? principal!.DisplayName : string.Empty;

            // Success is judged only by the reason code already set on context, so callers must
            // set it before calling.
            Logger.Outcome outcome = context.ReasonCode == MqttConnectReasonCode.Success ? Logger.Outcome.Success : Logger.Outcome.Fail;
            Logger.Level level = context.ReasonCode == MqttConnectReasonCode.Success ? Logger.Level.Information : Logger.Level.Warning;

            string description = context.ReasonCode == MqttConnectReasonCode.Success
                ? $"Client connection accepted"
                : $"Client connection rejected";

            _ = Logger.LogEventWithFieldsAsync(
                level,
                outcome,
                "ValidateConnection",
                description,
                ("client", context.ClientId),
                ("endpoint", context.Endpoint),
                ("username", subject),
                ("displayName", displayName),
                ("cleanSession", context.CleanSession),
                ("reasonCode", context.ReasonCode.ToString())
            );

            // Serialized property names are ClientId, Endpoint, Username, DisplayName,
            // CleanSession and ReasonCode.
            var logMessage = new { context.ClientId, context.Endpoint, Username = subject, DisplayName = displayName, context.CleanSession, ReasonCode = context.ReasonCode.ToString() };
            var payload = JsonConvert.SerializeObject(logMessage);

            // Not awaited; PublishMqttMessageAsync logs its own failures, so a failed login
            // message does not affect the connection result.
            _ = PublishMqttMessageAsync("$SYS/Calrorel/Comms/Logins", payload);

            // Log user login to audit trail (non-blocking)
            Station.AuditLogger.LogOperation(
                action: context.ReasonCode == MqttConnectReasonCode.Success ? "UserLogin" : "UserLoginFailed",
                category: "Authentication",
                source: "MQTT",
                user: subject ?? "anonymous",
                target: context.Endpoint ?? "unknown",
                success: context.ReasonCode == MqttConnectReasonCode.Success,
                details: string.IsNullOrEmpty(displayName)
                    ? $"ClientId: {context.ClientId}, ReasonCode: {context.ReasonCode}"
                    : $"ClientId: {context.ClientId}, ReasonCode: {context.ReasonCode}, DisplayName: {displayName}"
            );
        }

        /// <summary>
        /// Publishes two raw byte counts: managed memory from GC.GetTotalMemory without forcing a
        /// collection, and committed bytes from the GC memory info. The heartbeat log, written only
        /// with full debug logging, shows sizes in mebibytes with three decimals.
        /// </summary>
        private void LogMemoryInformation()
        {
            try
            {
                long totalMemoryBytes = GC.GetTotalMemory(false);
                GCMemoryInfo memoryInfo = GC.GetGCMemoryInfo();

                double bytesDivider = BytesDivider;

                if (Config.isDebugFullLog())
                {
                    LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Heartbeat", $"Service = {serviceName}, TotalMemory = {totalMemoryBytes / bytesDivider:N3}, HeapSize = {memoryInfo.HeapSizeBytes / bytesDivider:N3}, MemoryLoad = {memoryInfo.MemoryLoadBytes / bytesDivider:N3}", serviceName, (totalMemoryBytes / bytesDivider).ToString("N3"), (memoryInfo.HeapSizeBytes / bytesDivider).ToString("N3"), (memoryInfo.MemoryLoadBytes / bytesDivider).ToString("N3"));
                }

                PublishMqttMessageAsync("$SYS/Calrorel/Resources/MemoryInfoTotal", totalMemoryBytes.ToString());
                PublishMqttMessageAsync("$SYS/Calrorel/Resources/MemoryInfoUsage", memoryInfo.TotalCommittedBytes.ToString());
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogMemoryInformation), "An error occurred in LogMemoryInformation", $"Message: {ex.Message}").Wait();
            }
        }
        /// <summary>
        /// Queries sessions and publishes their JSON from a continuation. The try block covers only
        /// starting the query; the continuation runs after this method returns.
        /// </summary>
        private void LogConnectedSessions()
        {
            try
            {
                if (mqttServer != null)
                {
                    mqttServer.GetSessionsAsync().ContinueWith(list =>
                    {
                        var payload = JsonConvert.SerializeObject(list.Result);
                        PublishMqttMessageAsync("$SYS/Calrorel/Comms/Sessions", payload).Wait();
                    });
                }
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogConnectedSessions), "An error occurred in LogConnectedSessions", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Serializer settings skip reference loops and mark per-member errors as handled, so one
        /// unserializable property of a client object drops that member instead of the whole list.
        /// </summary>
        private void LogConnectedClients()
        {
            try
            {
                if (mqttServer != null)
                {
                    mqttServer.GetClientsAsync().ContinueWith(list =>
                    {
                        var payload = JsonConvert.SerializeObject(list.Result, new JsonSerializerSettings
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                            Error = (sender, args) => { args.ErrorContext.Handled = true; }
                        });
                        PublishMqttMessageAsync("$SYS/Calrorel/Comms/Clients", payload).Wait();
                    });
                }
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogConnectedClients), "An error occurred in LogConnectedClients", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Drains _retainedTopicsBuffer in two passes, republishing each entry with its own retain
        /// flag. TryRemove ensures an entry is sent once even if two drains overlap; the second
        /// pass picks up entries added while the first was publishing. Errors in the first pass are
        /// logged per entry and the loop continues.
        /// </summary>
        private void LogRetainedObjects()
        {
            try
            {
                if (Config.MQTTConfig.ResendRetainTopics)
                {
                    mqttServer.GetRetainedMessagesAsync().ContinueWith(async task =>
                    {
                        var retainedMessages = task.Result;

                        // Collect and process messages from the buffer
                        foreach (var retainedMessage in _retainedTopicsBuffer.Keys.ToList())
                        {
                            if (_retainedTopicsBuffer.TryRemove(retainedMessage, out var message))
                            {
                                try
                                {
                                    await PublishMqttMessageAsync(message.Topic, message.Payload.ToArray(), message.Retain);
                                }
                                catch (Exception ex)
                                {
                                    LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SendRetainedMessage", $"Failed to send retained message for topic {message.Topic}: {ex.Message}", $"Message: {ex.Message}");
                                }
                            }
                        }

                        // Process remaining buffered messages that may have arrived during the loop
                        foreach (var retainedMessage in _retainedTopicsBuffer.Keys.ToList())
                        {
                            if (_retainedTopicsBuffer.TryRemove(retainedMessage, out var message))
                            {
                                await PublishMqttMessageAsync(message.Topic, message.Payload.ToArray(), message.Retain);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogRetainedObjects), "An error occurred in LogRetainedObjects", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Waits for the broker on the thread pool: up to 60 checks 500 ms apart, about 30 seconds,
        /// then publishes the retained version and the license status once. If the broker does not
        /// start within that window nothing is published and no error is logged.
        /// </summary>
        private void LogVersion()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Wait for the broker to start before publishing the retained version.
                    for (int attempt = 0; attempt < 60; attempt++)
                    {
                        if (mqttServer != null && mqttServer.IsStarted)
                        {
                            var version = JsonConvert.SerializeObject(TalroTix.Station.Version.VersionInfo);
                            await PublishMqttMessageAsync("$SYS/Calrorel/Version", version, retain: true).ConfigureAwait(false);
                            TalroTix.Licensing.LicenseManager.PublishLicenseStatus();
                            return;
                        }
                        await Task.Delay(500).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    await this.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LogVersionAsyncOperation", "An error occurred during async version/license logging: " + ex.Message, ex.ToString()).ConfigureAwait(false);
                }
            });
        }
        /// <summary>
        /// Serializes the live MQTT configuration, adds a Python status object, masks secrets in
        /// place and publishes the result, not retained.
        /// </summary>
        private async Task LogCurrentConfig()
        {
            try
            {
                var config = JsonConvert.SerializeObject(Config.MQTTConfig);

                JObject configObj = JObject.Parse(config);
                // Added before masking; none of the secret paths reach into this object.
                configObj["Python"] = BuildPythonStatusForConfig();
                MaskConfigSecrets(configObj);
                string processedConfig = configObj.ToString();

                await PublishMqttMessageAsync("$SYS/Calrorel/Config", processedConfig);
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogCurrentConfig), "An error occurred in LogCurrentConfig", $"Message: {ex.Message}");
            }
        }

        /// <summary>
        /// Secret-bearing fields redacted from every config publish surface.
        /// </summary>
        internal static readonly string[][] ConfigSecretPaths = new[]
        {
            new[] { "ServerCertificatePassword" },
            new[] { "Cluster", "SharedSecret" },
            new[] { "Cluster", "TlsCertificatePassword" },
        };

        /// <summary>
        /// Eight asterisks; an incoming configuration holding exactly this value for a secret keeps
        /// the loaded secret, see RestoreMaskedConfigSecrets.
        /// </summary>
        internal const string ConfigSecretMask = "********";

        /// <summary>
        /// Replaces non-empty secret string values with the mask, in place. Empty or null
        /// properties stay untouched so "unset" can be told from "set".
        /// </summary>
        internal static void MaskConfigSecrets(JObject config)
        {
            // Each path lists property names from the root; all but the last walk into nested
            // objects and the last names the secret field. RestoreMaskedConfigSecrets handles the
            // same three fields by hand, so a new path needs adding there as well.
            foreach (var path in ConfigSecretPaths)
            {
                JObject? container = config;
                // Intermediate names match ignoring case; a missing or non-object step ends the
                // walk, so a Cluster value of null skips both cluster secrets.
                for (int i = 0; i < path.Length - 1 && container is not null; i++)
                {
                    container = container.GetValue(path[i], StringComparison.OrdinalIgnoreCase) as JObject;
                }
                if (container is null)
                {
                    continue;
                }
                // Every property whose name matches ignoring case is masked, so differently cased
                // duplicates are all covered.
                foreach (var property in container.Properties()
                             .Where(p => string.Equals(p.Name, path[^1], StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    // Only non-empty strings are masked; numbers, objects, null and empty strings
                    // are left as they are.
                    if (property.Value is JValue value
                        && value.Type == JTokenType.String
                        && !string.IsNullOrEmpty((string?)value))
                    {
                        property.Value = ConfigSecretMask;
                    }
                }
            }
        }

        internal const string UnparseableConfigPayloadPlaceholder = "<redacted: payload is not a JSON object>";

        /// <summary>
        /// Masks the secret fields of a configuration given as JSON text. Only the secrets are
        /// masked, the rest stays readable.
        /// </summary>
        internal static string MaskConfigSecretsInJson(string json)
        {
            try
            {
                // Only a JSON object can hold the secret paths; parse errors and other shapes both
                // return the placeholder, so raw text is never echoed. Output is compact:
                // {"Cluster":{"SharedSecret":"s"}} becomes
                // {"Cluster":{"SharedSecret":"********"}}.
                if (JToken.Parse(json ?? string.Empty) is not JObject config)
                {
                    // Any other shape (null, scalar, array) cannot carry a
                    // recognizable config: withhold the whole payload.
                    return UnparseableConfigPayloadPlaceholder;
                }
                MaskConfigSecrets(config);
                return config.ToString(Formatting.None);
            }
            catch
            {
                return UnparseableConfigPayloadPlaceholder;
            }
        }

        /// <summary>
        /// An incoming configuration carrying the mask placeholder for a secret means "unchanged":
        /// restore the currently-loaded value instead of replacing it with the placeholder.
        /// </summary>
        internal static void RestoreMaskedConfigSecrets(MqttServiceConfiguration incoming, MqttServiceConfiguration? current)
        {
            // Without a loaded configuration there is nothing to restore, so masks stay in the
            // incoming object.
            if (current == null)
            {
                return;
            }
            if (incoming.ServerCertificatePassword == ConfigSecretMask)
            {
                incoming.ServerCertificatePassword = current.ServerCertificatePassword;
            }
            // Cluster secrets are restored only when the incoming configuration has a Cluster
            // section; if the loaded one has none, a masked field becomes null.
            var cluster = incoming.Cluster;
            if (cluster != null)
            {
                if (cluster.SharedSecret == ConfigSecretMask)
                {
                    cluster.SharedSecret = current.Cluster?.SharedSecret;
                }
                if (cluster.TlsCertificatePassword == ConfigSecretMask)
                {
                    cluster.TlsCertificatePassword = current.Cluster?.TlsCertificatePassword;
                }
            }
        }

        /// <summary>
        /// Describes the Python runtime for the published configuration. UsingEmbeddedRuntime needs
        /// in-process mode, an available interpreter and a PYTHONHOME containing python_runtime.
        /// Backend and IsolationLevel report runner values, or "unknown" when missing, in runner
        /// mode; fixed values when in-process Python is available; null otherwise.
        /// </summary>
        private static JObject BuildPythonStatusForConfig()
        {
            var runnerMode = PythonExecutor.RunnerMode;
            var available = PythonExecutor.IsPythonAvailable();
            var usingEmbedded = !runnerMode && available && System.Environment.GetEnvironmentVariable("PYTHONHOME")?.Contains("python_runtime") == true;
            var config = new JObject
            {
                ["Available"] = available,
                ["UsingEmbeddedRuntime"] = usingEmbedded,
                ["UsingRunner"] = runnerMode,
                // Null when Python is not available.
                ["Version"] = available ? PythonExecutor.GetPythonVersion() : null,
                ["Backend"] = runnerMode
                    ? (PythonExecutor.RunnerBackend ?? "unknown")
                    : (available ? "python.net" : null),
                ["IsolationLevel"] = runnerMode
                    ? (PythonExecutor.RunnerIsolationLevel ?? "unknown")
                    : (available ? "none" : null),
            };
            return config;
        }

        /// <summary>
        /// Publishes every user with Password replaced by the mask, including users whose password
        /// is empty, unlike MaskConfigSecrets; not retained.
        /// </summary>
        private async Task LogCurrentUsers()
        {
            try
            {
                var users = JsonConvert.SerializeObject(Users.MQTTUsers.Users);
                JArray usersArray = JArray.Parse(users);
                foreach (JObject user in usersArray)
                {
                    user["Password"] = ConfigSecretMask;
                }
                string payload = usersArray.ToString();

                await PublishMqttMessageAsync("$SYS/Calrorel/Config/Users", payload, false);
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogCurrentUsers), "An error occurred in LogCurrentUsers", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Publishes each rule's source text on a topic named after the rule, not retained. Rules
        /// are flattened across all operations, so a name used under two operations is published
        /// twice on the same topic.
        /// </summary>
        private async Task LogRules()
        {
            try
            {
                foreach (var rule in PermissionRules.RulesByOperation.Values.SelectMany(list => list))
                {
                    string name = rule.Name;
                    string description = rule.OriginalCode;
                    await PublishMqttMessageAsync($"$SYS/Calrorel/Rules/{name}", description, false);
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogRules), "An error occurred while publishing rules", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Works on a route snapshot. Internal routes are skipped, agent definitions go to their
        /// agent topic instead of the routes topic, and every other route is published retained;
        /// routes of type MCP, compared ignoring case, also publish their tool data. An exception
        /// stops the remaining routes and is logged once.
        /// </summary>
        private async Task LogRoutes()
        {
            try
            {
                foreach (var rule in RouteHandler.SnapshotRoutes())
                {
                    if (Routes.Base.RouteDefinitionPublisher.IsInternal(rule.Name))
                    {
                        continue;
                    }

                    string name = rule.Name;
                    string description = rule.OriginalCode;

                    if (RouteHandler.IsAgentDefinition(rule))
                    {
                        await PublishMqttMessageAsync(Agents.Bus.AgentTopics.Definition(name), description, true);
                        continue;
                    }

                    await PublishMqttMessageAsync($"$SYS/Calrorel/Routes/{name}", description, true);

                    // Publish MCP route tool information
                    if (rule.Type.Equals("MCP", StringComparison.OrdinalIgnoreCase))
                    {
                        await LogMcpRouteTools(name);
                    }
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogRoutes), "An error occurred while publishing routes", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Same filtering as LogRoutes, also skipping agent definitions; statuses are not retained
        /// and routes without status JSON are skipped.
        /// </summary>
        private async Task LogRouteStatuses()
        {
            try
            {
                foreach (var rule in RouteHandler.SnapshotRoutes())
                {
                    if (Routes.Base.RouteDefinitionPublisher.IsInternal(rule.Name)
                        || RouteHandler.IsAgentDefinition(rule))
                    {
                        continue;
                    }

                    string name = rule.Name;
                    string? routeJson = RouteHandler.GetRouteStatusJson(name);
                    if (routeJson != null)
                    {
                        await PublishMqttMessageAsync($"$SYS/Calrorel/Routes/{name}/status", routeJson);
                    }
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogRouteStatuses), "An error occurred while publishing route statuses", $"Message: {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes the certificate information of every monitored route that manages a
        /// certificate, on the topic given by the route certificate publisher.
        /// </summary>
        private void LogRouteCertificates()
        {
            try
            {
                foreach (var kvp in RouteHandler.MonitoredRoutes)
                {
                    // Only routes that manage a certificate publish anything; the publish and
                    // error log are waited on synchronously because this method is not async.
                    if (kvp.Value is not Routes.Base.Certificates.ICertificateManagedRoute certRoute)
                    {
                        continue;
                    }
                    string topic = Routes.Base.Certificates.RouteCertificatePublisher.TopicForRoute(kvp.Key);
                    string payload = Routes.Base.Certificates.RouteCertificatePublisher.BuildPayload(kvp.Key, certRoute);
                    // Retained so a fresh subscriber receives the latest certificate information
                    // immediately after subscribing.
                    PublishMqttMessageAsync(topic, payload, retain: true).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogRouteCertificates), "An error occurred while publishing route certificates", $"Message: {ex.Message}").GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Logs MCP route tool information for monitoring route discovered tools and their performance.
        /// </summary>
        /// <param name="routeName">Name of the MCP route</param>
        private async Task LogMcpRouteTools(string routeName)
        {
            try
            {
                // Only routes stored as McpClientRoute have tools; other or unknown names publish
                // nothing.
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute)
                    && storableRoute is Routes.AI.McpClientRoute mcpRoute)
                {
                    // Try to get information about available tools
                    var availableTools = mcpRoute.GetAvailableTools();
                    var toolCapabilities = mcpRoute.GetToolCapabilities();

                    // AverageReliability is 0 with no capability records, because Average throws
                    // on an empty sequence; otherwise it is rounded to two places, so
                    // reliabilities 90 and 95 give 92.5.
                    var toolsSummary = new
                    {
                        RouteName = routeName,
                        Type = "MCP",
                        TotalToolsDiscovered = availableTools.Count,
                        DiscoveredTools = availableTools.Keys.ToArray(),
                        ToolPerformanceMetrics = new
                        {
                            TotalExecutions = toolCapabilities.Values.Sum(c => c.ExecutionCount),
                            FastTools = toolCapabilities.Values.Count(c => c.PerformanceRating == "FAST"),
                            ExcellentTools = toolCapabilities.Values.Count(c => c.ReliabilityRating == "EXCELLENT"),
                            AverageReliability = toolCapabilities.Values.Any() ? Math.Round(toolCapabilities.Values.Average(c => c.ReliabilityPercent), 2) : 0
                        },
                        LastUpdated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    };

                    var toolsJson = Newtonsoft.Json.JsonConvert.SerializeObject(toolsSummary, Newtonsoft.Json.Formatting.Indented);
                    await PublishMqttMessageAsync($"$SYS/Calrorel/Routes/{routeName}/Tools", toolsJson);

                    // Log individual tool information with capability statistics
                    foreach (var tool in availableTools)
                    {
                        // Each tool has its own try, so a failing tool is logged as a warning and
                        // the rest still publish.
                        try
                        {
                            var capabilityExists = toolCapabilities.TryGetValue(tool.Key, out var capability);

                            // A minimum latency of double.MaxValue and execution times of
                            // DateTime.MinValue mean nothing recorded yet, shown as 0 and "never";
                            // a tool without a capability record gets a zeroed shape with UNKNOWN
                            // ratings. The trailing Z is literal format text.
                            var toolDetails = new
                            {
                                ToolName = tool.Key,
                                Description = GetPropertyValue(tool.Value, "Description") ?? "",
                                Parameters = GetPropertyValue(tool.Value, "Parameters") ?? new Dictionary<string, object>(),
                                RouteSource = routeName,
                                Type = "MCP",

                                // Performance metrics from capabilities registry
                                PerformanceMetrics = capabilityExists ? new
                                {
                                    ExecutionCount = capability.ExecutionCount,
                                    AverageLatencyMs = Math.Round(capability.AverageLatencyMs, 2),
                                    MinLatencyMs = capability.MinLatencyMs == double.MaxValue ? 0 : capability.MinLatencyMs,
                                    MaxLatencyMs = capability.MaxLatencyMs,
                                    SuccessCount = capability.SuccessCount,
                                    FailureCount = capability.FailureCount,
                                    ReliabilityPercent = Math.Round(capability.ReliabilityPercent, 2),
                                    PerformanceRating = capability.PerformanceRating,
                                    ReliabilityRating = capability.ReliabilityRating,
                                    FirstExecuted = capability.FirstExecuted != DateTime.MinValue ? capability.FirstExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : "never",
                                    LastExecuted = capability.LastExecuted != DateTime.MinValue ? capability.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : "never",
                                    LastError = capability.LastError
                                } : new
                                {
                                    ExecutionCount = 0,
                                    AverageLatencyMs = 0.0,
                                    MinLatencyMs = 0.0,
                                    MaxLatencyMs = 0.0,
                                    SuccessCount = 0,
                                    FailureCount = 0,
                                    ReliabilityPercent = 0.0,
                                    PerformanceRating = "UNKNOWN",
                                    ReliabilityRating = "UNKNOWN",
                                    FirstExecuted = "never",
                                    LastExecuted = "never",
                                    LastError = ""
                                },

                                LastUpdated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                            };

                            // Indented JSON on a per-tool topic below the route's Tools topic.
                            var toolJson = Newtonsoft.Json.JsonConvert.SerializeObject(toolDetails, Newtonsoft.Json.Formatting.Indented);
                            string toolTopic = $"$SYS/Calrorel/Routes/{routeName}/Tools/{tool.Key}";
                            await PublishMqttMessageAsync(toolTopic, toolJson);
                        }
                        catch (Exception toolEx)
                        {
                            await LogEventAsync(
                                Logger.Level.Warning,
                                Logger.Outcome.Fail,
                                nameof(LogMcpRouteTools),
                                $"Error publishing tool '{tool.Key}' for route '{routeName}': {toolEx.Message}",
                                toolEx.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogMcpRouteTools), $"Error logging MCP tools for route '{routeName}'", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Publishes each model's source text retained, from a snapshot of the models.
        /// </summary>
        private async Task LogModels()
        {
            try
            {
                foreach (var model in ModelHandler.SnapshotModels())
                {
                    string name = model.Name;
                    string description = model.OriginalCode;
                    await PublishMqttMessageAsync($"$SYS/Calrorel/Models/{name}", description, true);
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogModels), "An error occurred while publishing models", $"Message: {ex.Message}");
            }
        }
        private async Task LogActions()
        {
            try
            {
                // Passes this instance's text publisher, so the shared static routine publishes
                // through the local broker.
                await PublishActionsAsync(PublishMqttMessageAsync);
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogActions), "An error occurred while publishing actions", $"Message: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the publisher as a delegate of topic, payload and retain flag, so callers choose
        /// how messages are sent. Route-event actions are skipped; source and description are
        /// retained, while the last error is sent without retain.
        /// </summary>
        internal static async System.Threading.Tasks.Task PublishActionsAsync(Func<string, string, bool, System.Threading.Tasks.Task> publish)
        {
            foreach (var action in ActionHandler.SnapshotActions())
            {
                if (action.IsRouteEvent) continue;
                string name = action.Name;
                await publish($"$SYS/Calrorel/Actions/{name}", action.OriginalCode, true);
                if (action.Description != null)
                {
                    await publish($"$SYS/Calrorel/Actions/{name}/Description", action.Description, true);
                }
                // Publish last error if one occurred (retain=false so stale errors don't stick)
                if (name != null)
                {
                    string? lastError = Helpers.ActionTracer.GetLastError(name);
                    if (lastError != null)
                    {
                        await publish($"$SYS/Calrorel/Actions/{name}/Error", lastError, false);
                    }
                }
            }
        }
        private async Task LogVisus()
        {
            try
            {
                // Work on a snapshot of the panels while awaiting.
                foreach (var panel in VisusHandler.SnapshotPanels())
                {
                    string name = panel.Name;
                    string description = panel.SourceText;
                    // Panel source text, retained so new subscribers get it at once.
                    await PublishMqttMessageAsync($"$SYS/Calrorel/Visus/{name}", description, true);
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogVisus), "An error occurred while publishing visus", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Publishes a general info object, one message per script on OS-scoped topics, then all
        /// scripts as one array; none are retained. An exception stops the remaining scripts and
        /// the final array.
        /// </summary>
        private async Task LogPythonInformation()
        {
            try
            {
                var generalInfo = new
                {
                    Available = PythonExecutor.IsPythonAvailable(),
                    Version = PythonExecutor.GetPythonVersion(),
                    Scripts = PythonExecutor.GetRegisteredScripts()
                };
                await PublishMqttMessageAsync($"$SYS/{SystemDetector.DetectedOS}/Python/Info", JsonConvert.SerializeObject(generalInfo));

                var allScripts = new List<object>();
                foreach (var script in PythonExecutor.GetRegisteredScripts())
                {
                    string code = PythonExecutor.GetScriptCode(script);
                    var scriptInfo = new
                    {
                        Name = script,
                        Functions = PythonExecutor.GetScriptFunctions(script),
                        Code = code
                    };
                    allScripts.Add(scriptInfo);
                    await PublishMqttMessageAsync($"$SYS/{SystemDetector.DetectedOS}/Python/Scripts/{script}", JsonConvert.SerializeObject(scriptInfo));
                }

                await PublishMqttMessageAsync("$SYS/Calrorel/Python/Scripts", JsonConvert.SerializeObject(allScripts));
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogPythonInformation), "An error occurred while publishing Python information", $"Message: {ex.Message}");
            }
        }
        private async Task LogGlobalStats()
        {
            try
            {
                if (mqttServer != null)
                {
                    mqttServer.GetSessionsAsync().ContinueWith(list =>
                    {
                        var payload = BrokerStatsAccumulator.CurrentStats();
                        PublishMqttMessageAsync("$SYS/Calrorel/Stats", payload).Wait();
                    });
                }
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(LogGlobalStats), "An error occurred in LogGlobalStats", $"Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Reads a public property by name through reflection for objects whose type is not known
        /// here; a null object, a missing property or any exception from lookup or getter yields
        /// null.
        /// </summary>
        private static object? GetPropertyValue(object? obj, string propertyName)
        {
            try
            {
                if (obj == null)
                    return null;

                var property = obj.GetType().GetProperty(propertyName);
                return property?.GetValue(obj);
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
