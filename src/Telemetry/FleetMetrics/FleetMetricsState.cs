using System;
using TalroTix.Enrollment;
using TalroTix.MQTT;
using TalroTix.Station;

namespace TalroTix.Telemetry.FleetMetrics
{
    public enum FleetMetricsState { Enabled, DisabledLocal, DisabledRemote }

    /// <summary>
    /// The <c>Enrollment.Metrics</c> section of <c>mqtt_config.json</c>. Schema:
    /// <code>"Enrollment": { "ReportIntervalSeconds": 300, "Metrics": { "Enabled": true } }</code>
    /// The portal remote toggle overrides the default; any local opt-out suppresses everything.
    /// </summary>
    public class FleetMetricsConfiguration
    {
        /// <summary>Env kill switch.</summary>
        public const string FleetMetricsEnvVar = "CALROREL_FLEET_METRICS";

        /// <summary>Local opt-out setting; lives alongside the other <c>Enrollment</c> keys.</summary>
        public const string ConfigSetting = "Enrollment.Metrics.Enabled";

        /// <summary>
        /// The broker's local opt-out, in precedence order — the env var, then <c>DO_NOT_TRACK=1</c>,
        /// then the config flag; null when metrics are allowed locally.
        /// </summary>
        public static string LocalOptOutReason(FleetMetricsConfiguration file, Func<string, string> env)
        {
            // The env kill switch is checked first, so it wins even when DO_NOT_TRACK or the
            // config would allow metrics.
            if (EnrollmentConfiguration.IsOptedOut(env(FleetMetricsEnvVar))) return FleetMetricsEnvVar;
            if (env("DO_NOT_TRACK")?.Trim() == "1") return "DO_NOT_TRACK";
            // A missing Metrics section counts as allowed, which keeps the default on.
            if (file != null && !file.Enabled) return ConfigSetting;
            return null;
        }

        /// <summary>Default on (opt-out).</summary>
        public bool Enabled { get; set; } = true;
    }

    public static class FleetMetricsStateExtensions
    {
        /// <summary>Wire state for the heartbeat block key.</summary>
        public static string ToWire(this FleetMetricsState state) => state switch
        {
            FleetMetricsState.DisabledLocal => "disabled_local",
            FleetMetricsState.DisabledRemote => "disabled_remote",
            _ => "enabled",
        };
    }

    /// <summary>
    /// Process-wide fleet metrics state + assembly for the heartbeat block. State machine:
    /// enabled by default; the portal's remote toggle from the heartbeat response and the local
    /// opt-outs (env vars then config, evaluated live) combine as: any local opt-out wins; else
    /// disabled_remote only when the remote value is explicitly false; else enabled. Collection
    /// runs only when enrollment is enabled and a credential exists. State changes take effect
    /// on the next heartbeat with no process restart; <see cref="Collector"/>'s ring empties
    /// whenever collection is off.
    /// </summary>
    public static class FleetMetricsRuntime
    {
        /// <summary>Block schema version.</summary>
        public const int WireVersion = 2;

        private static readonly object Gate = new object();
        private static FleetMetricsCollector _collector;
        private static ErrorAggregator _errors = new ErrorAggregator();
        private static RouteReportTracker _routes = new RouteReportTracker();
        private static FleetMetricsState _state = FleetMetricsState.Enabled;
        private static bool? _remoteEnabled;
        private static bool _hasCredential;
        private static string _loggedLocalReason;

        /// <summary>Lazy so the first access wires the real host source.</summary>
        public static FleetMetricsCollector Collector
        {
            get
            {
                // Double-checked lazy init: the field is read once without the lock on the hot
                // Tick path.
                var collector = _collector;
                if (collector != null) return collector;
                lock (Gate)
                    return _collector ?? (_collector =
                        new FleetMetricsCollector(new SystemFleetMetricsSource(), HostDescriptor.CpuCapacity));
            }
        }

        /// <summary>Error counters for the heartbeat <c>errors</c> array.</summary>
        public static ErrorAggregator Errors => _errors;

        /// <summary>Effective state after the last <see cref="Evaluate"/>/<see cref="ApplyRemote"/>.</summary>
        public static FleetMetricsState State { get { lock (Gate) return _state; } }

        /// <summary>Feeds one station traffic sample to the collector; no-op while the ring is off.</summary>
        public static void OnTrafficSample(in TrafficSample sample) => Collector.Tick(sample);

        /// <summary>
        /// Counts a route exception and — when the exception is non-null — records a signature into
        /// the <c>errors</c> aggregator (component "route").
        /// </summary>
        public static void RecordRouteError(string route, Exception exception)
            => RecordRouteError(route, null, exception, null);

        /// <summary>
        /// Counter + aggregator, with the owning route's configured type (<paramref name="routeType"/>)
        /// for the portal's component-type filter. When the caller does not supply it, it is looked
        /// up on the live route configuration, falling back to null.
        /// </summary>
        public static void RecordRouteError(string route, string routeType, Exception exception,
            System.Collections.Generic.IReadOnlyDictionary<string, string> context)
        {
            BrokerCounters.IncrementRouteErrors();
            if (exception != null)
                _errors.Record("route", route, routeType ?? LookupRouteType(route), exception, context);
        }

        /// <summary>Records an action error; pass the LOT line in <paramref name="lotLine"/> when known.
        /// Without an exception, the message supplies the signature material.</summary>
        public static void RecordActionError(string action, string message, Exception exception,
            int lotLine = 0)
        {
            BrokerCounters.IncrementActionErrors();
            if (exception != null)
                _errors.Record("action", action, null, exception,
                    lotLine > 0 ? new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["lotLine"] = lotLine.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    } : null);
            else
                _errors.Record("action", action, null, message);
        }

        public static void RecordModelError(string model, Exception exception)
        {
            BrokerCounters.IncrementModelErrors();
            _errors.Record("model", model, null, exception, null);
        }

        public static void RecordPythonError(string script, Exception exception)
        {
            BrokerCounters.IncrementPythonErrors();
            _errors.Record("python", script, null, exception, null);
        }

        /// <summary>Records a route reconnect with the error aggregator.</summary>
        public static void RecordRouteReconnect(string route) => _errors.RecordReconnect(route);

        /// <summary>
        /// Resolves the owning connector's configured type (for the portal's component-type filter)
        /// from the live routes. Guarded — any failure degrades to null rather than breaking the
        /// hot catch path.
        /// </summary>
        private static string LookupRouteType(string route)
        {
            if (string.IsNullOrEmpty(route)) return null;
            try { return Routes.RouteHandler.FindRoute(r => r.Name == route)?.Type; }
            catch { return null; }
        }

        /// <summary>
        /// Route-health stability options for ranking error entries: a route that is not monitored
        /// counts as healthy now; the stability window is the configured report interval, floored
        /// at 30s. Reads fresh per call because a route can go unhealthy at any time.
        /// </summary>
        private static ConnectionStability.Options StabilityOptions()
        {
            int intervalSeconds = Math.Max(30,
                TalroTix.MQTT.Config.MQTTConfig?.Enrollment?.ReportIntervalSeconds ?? 300);
            DateTime now = DateTime.UtcNow;
            return new ConnectionStability.Options(
                name =>
                {
                    if (!Routes.RouteHandler.MonitoredRoutes.TryGetValue(name, out var route))
                        return now; // healthy until observed
                    return route?.Status?.LastSuccessUtc;
                },
                TimeSpan.FromSeconds(intervalSeconds),
                now,
                HostDescriptor.ProcessStartedAtUtc);
        }

        /// <summary>
        /// Applies opt-out/remote precedence (see class doc) and starts/stops collection.
        /// </summary>
        public static FleetMetricsState Evaluate(MqttServiceConfiguration config, bool hasCredential)
            => Evaluate(config, hasCredential, Environment.GetEnvironmentVariable);

        internal static FleetMetricsState Evaluate(MqttServiceConfiguration config, bool hasCredential, Func<string, string> env)
        {
            var enrollment = config?.Enrollment;
            // The opt-out is resolved before the lock, because the env lookup is a caller-supplied
            // delegate.
            string localOptOut = FleetMetricsConfiguration.LocalOptOutReason(enrollment?.Metrics, env);

            lock (Gate)
            {
                _hasCredential = hasCredential;
                bool shouldCollect;

                if (localOptOut != null)
                {
                    _state = FleetMetricsState.DisabledLocal;
                    shouldCollect = false;
                }
                else if (_remoteEnabled == false)
                {
                    _state = FleetMetricsState.DisabledRemote;
                    shouldCollect = false;
                }
                else
                {
                    _state = FleetMetricsState.Enabled;
                    // Even when the state is Enabled, the ring runs only with enrollment on and a
                    // credential, so the heartbeat can report enabled while sending the disabled
                    // block.
                    shouldCollect = (enrollment?.Enabled ?? false) && hasCredential;
                }

                // Logged once per distinct reason; repeated heartbeats with the same opt-out stay
                // quiet.
                if (localOptOut != null && localOptOut != _loggedLocalReason)
                    Serilog.Log.Information(
                        "Fleet metrics are off on this broker ({Reason}); the heartbeat reports disabled_local.",
                        localOptOut);
                _loggedLocalReason = localOptOut;

                // Created under Gate directly; taking the Collector getter would take Gate again,
                // although Monitor allows that reentrantly.
                var collector = _collector ?? (_collector =
                    new FleetMetricsCollector(new SystemFleetMetricsSource(), HostDescriptor.CpuCapacity));
                if (shouldCollect)
                {
                    collector.Start();
                    _errors.Enabled = true;
                }
                else
                {
                    collector.Stop();
                    _errors.Enabled = false;
                    // Disabling drops buffered errors as well as ring points, so nothing collected
                    // before the opt-out is sent later.
                    _errors.Clear();
                }

                return _state;
            }
        }

        /// <summary>Records the portal toggle from a heartbeat response (null = absent; the previous
        /// value sticks) and re-evaluates. Changes are logged.</summary>
        public static void ApplyRemote(bool? enabled, MqttServiceConfiguration config)
            => ApplyRemote(enabled, config, Environment.GetEnvironmentVariable);

        internal static void ApplyRemote(bool? enabled, MqttServiceConfiguration config, Func<string, string> env)
        {
            // An absent toggle leaves the previous remote value and skips re-evaluation entirely.
            if (enabled == null) return;

            bool remoteChanged;
            bool hasCredential;
            lock (Gate)
            {
                remoteChanged = _remoteEnabled != enabled;
                _remoteEnabled = enabled;
                // The credential is the one seen by the last Evaluate; ApplyRemote has no
                // credential input of its own.
                hasCredential = _hasCredential;
            }

            if (remoteChanged)
                Serilog.Log.Information(enabled.Value
                    ? "Fleet metrics turned on in the portal."
                    : "Fleet metrics turned off in the portal; collection stopped and buffered points discarded.");

            // Evaluate is called outside this lock; it takes Gate itself and may do logging and
            // Start/Stop.
            Evaluate(config, hasCredential, env);
        }

        /// <summary>
        /// One metrics block. Eligible payload (enabled + running collector) takes the unsent ring,
        /// acknowledged through <see cref="Complete"/> so a failed send retries next heartbeat;
        /// disabled_local/remote sends the minimal marker block.
        /// </summary>
        public static async System.Threading.Tasks.Task<FleetReport> PrepareReportAsync()
        {
            FleetMetricsState state;
            lock (Gate) state = _state;

            var collector = Collector;
            // The running check also covers Enabled with no enrollment or credential, which sends
            // the disabled marker.
            if (state != FleetMetricsState.Enabled || !collector.IsRunning)
                return new FleetReport(BuildDisabledBlock(state), null, null, null);

            // Snapshots are taken before the await; points closed meanwhile stay for the next
            // heartbeat.
            PendingPoints pending = collector.TakeUnsent();
            ErrorDrain drain = _errors.Drain();
            RouteTake routes = _routes.Take(ObserveRoutes());
            Gauges gauges = await ReadGaugesAsync().ConfigureAwait(false);
            return new FleetReport(
                BuildMetricsBlock(state, pending, gauges,
                    routes.Entries, ErrorAggregator.TopEntries(drain, StabilityOptions())),
                pending,
                drain,
                routes);
        }

        /// <summary>Heartbeat outcome: a successful send advances the ring and commits the route
        /// counts; a failed send restores the drained error state (ring points retry).</summary>
        public static void Complete(FleetReport report, bool sent)
        {
            // Unsent ring points and route counts simply stay, so a failed send needs no undo for
            // them.
            if (report.Pending is { } pending && sent)
                Collector.MarkSent(pending);
            if (report.Routes != null && sent)
                _routes.Commit(report.Routes);
            if (report.Errors != null && !sent)
                _errors.Restore(report.Errors);
        }

        public static object BuildDisabledBlock(FleetMetricsState state) => new
        {
            version = WireVersion,
            state = state.ToWire()
        };

        public static object BuildMetricsBlock(
            FleetMetricsState state, PendingPoints pending, Gauges gauges,
            System.Collections.Generic.IReadOnlyList<RouteReportEntry> routes,
            System.Collections.Generic.IReadOnlyList<ErrorReportEntry> errors)
        {
            // A default PendingPoints has null Points, so it is treated as empty.
            MinutePoint[] points = pending.Points ?? Array.Empty<MinutePoint>();
            var pointBlocks = new object[points.Length];
            for (int i = 0; i < points.Length; i++)
                pointBlocks[i] = PointToWire(in points[i]);

            // Route counts travel as named-object items.
            var routeBlocks = new object[routes.Count];
            for (int i = 0; i < routes.Count; i++)
            {
                var r = routes[i];
                routeBlocks[i] = new
                {
                    name = r.Name,
                    type = r.Type,
                    health = r.Health.ToString().ToLowerInvariant(),
                    processed = r.Processed,
                    errors = r.Errors,
                    lastErrorUtc = r.LastErrorUtc is { } t ? Iso(t.Ticks) : null,
                };
            }

            var errorBlocks = new object[errors.Count];
            for (int i = 0; i < errors.Count; i++)
                errorBlocks[i] = ErrorToWire(errors[i]);

            return new
            {
                version = WireVersion,
                state = state.ToWire(),
                points = pointBlocks,
                gauges = new { sessions = gauges.Sessions, retained = gauges.Retained, subscriptions = gauges.Subscriptions },
                routes = routeBlocks,
                errors = errorBlocks,
                gap = pending.Gap
            };
        }

        internal static object PointToWire(in MinutePoint p) => new
        {
            t = Iso(p.MinuteTicks),
            cpu = new
            {
                avg = p.CpuSamples > 0 ? (double?)Math.Round(p.CpuAvg, 1) : null,
                max = p.CpuSamples > 0 ? (double?)Math.Round(p.CpuMax, 1) : null
            },
            mem = new { workingSet = p.MemWorkingSet, heap = p.MemHeap },
            runtime = new
            {
                gcPausePct = Math.Round(p.GcPausePct, 2),
                threadPoolQueueMax = p.ThreadPoolQueueMax
            },
            clients = new { max = p.ClientsMax, connects = p.Connects, disconnects = p.Disconnects },
            messages = new
            {
                @in = p.MessagesIn,
                @out = p.MessagesOut,
                inPeakPerSec = p.MessagesInPeak,
                outPeakPerSec = p.MessagesOutPeak
            },
            bytes = new { @in = p.BytesIn, @out = p.BytesOut },
            rejected = new
            {
                auth = p.RejectedAuth,
                aclPublish = p.RejectedAclPublish,
                aclSubscribe = p.RejectedAclSubscribe,
                rate = p.RejectedRate
            },
            dropped = new { route = p.DroppedRoute, clusterQos0 = p.DroppedClusterQos0 },
            errors = new { route = p.ErrorsRoute, action = p.ErrorsAction, model = p.ErrorsModel, python = p.ErrorsPython }
        };

        /// <summary>
        /// Whole-second UTC with no fraction; minute points always land on :00.
        /// </summary>
        private static string Iso(long utcTicks) => new DateTime(utcTicks, DateTimeKind.Utc)
            .ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>One error entry to its wire shape.</summary>
        public static object ErrorToWire(ErrorReportEntry e)
        {
            var sources = e.Sources ?? Array.Empty<ErrorSourceEntry>();
            var sourceBlocks = new object[sources.Count];
            for (int i = 0; i < sources.Count; i++)
                sourceBlocks[i] = new
                {
                    name = sources[i].Name,
                    count = sources[i].Count,
                    lastSeenUtc = Iso(sources[i].LastSeenTicks)
                };
            return new
            {
                sig = e.Sig,
                component = e.Component,
                source = e.Source,
                count = e.Count,
                firstSeenUtc = Iso(e.FirstSeenTicks),
                lastSeenUtc = Iso(e.LastSeenTicks),
                lastMessage = e.Message,
                fp = e.Fp,
                template = e.Template,
                @params = e.Params,
                // Route label: the configured route/connector type alongside the instance name;
                // only route entries carry it.
                route = e.Component == "route"
                    ? new { configured = e.ConnectorType, instance = e.Source }
                    : null,
                category = ErrorClassifier.ToWire(e.Category),
                severity = ErrorClassifier.ToWire(e.Severity),
                @transient = e.Transient,
                hint = e.Hint,
                exception = e.ExceptionType == null
                    ? null
                    : new
                    {
                        type = e.ExceptionType,
                        frame = e.Frame,
                        context = e.Context
                    },
                sources = sourceBlocks,
                sourcesOmitted = e.SourcesOmitted,
                collapsed = e.Collapsed != null ? CollapsedToWire(e.Collapsed) : null,
                reconnects = e.Reconnects,
            };
        }

        /// <summary>Collapsed contributors to their wire shape: fp/template/exception/count.</summary>
        private static object[] CollapsedToWire(System.Collections.Generic.IReadOnlyList<CollapsedError> collapsed)
        {
            var blocks = new object[collapsed.Count];
            for (int i = 0; i < collapsed.Count; i++)
                blocks[i] = new
                {
                    fp = collapsed[i].Fp,
                    template = collapsed[i].Template,
                    exception = collapsed[i].ExceptionType,
                    count = collapsed[i].Count
                };
            return blocks;
        }

        /// <summary>
        /// Reads each monitored route's current status together with its configured type.
        /// Failures are logged at debug level and yield what was read so far.
        /// </summary>
        private static System.Collections.Generic.List<RouteObservation> ObserveRoutes()
        {
            var observations = new System.Collections.Generic.List<RouteObservation>();
            try
            {
                using var it = Routes.RouteHandler.MonitoredRoutes.GetEnumerator();
                while (it.MoveNext())
                {
                    var kv = it.Current;
                    var status = kv.Value?.Status;
                    if (status == null) continue;
                    // Configured type resolves from the live routes by name (null if the route was
                    // removed mid-cycle).
                    string type = null;
                    // A type lookup failure leaves type null without dropping the route's
                    // observation.
                    try { type = Routes.RouteHandler.FindRoute(r => r.Name == kv.Key)?.Type; } catch { }
                    observations.Add(new RouteObservation(
                        kv.Key, type, status.Health,
                        status.TotalMessagesProcessed, status.TotalErrors, status.LastErrorUtc));
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Debug(e, "Fleet metrics: route snapshot failed");
            }
            return observations;
        }

        private static async System.Threading.Tasks.Task<Gauges> ReadGaugesAsync()
        {
            try
            {
                var server = TalroTix.MQTT.MQTTServiceStartup.GetMqttService()?.mqttServer;
                if (server == null || !server.IsStarted)
                    return default;
                var sessions = await server.GetSessionsAsync().ConfigureAwait(false);
                // Subscriptions are never read here and are always sent as null.
                return new Gauges(sessions?.Count, RetainedTopicIndex.Count, null);
            }
            catch (Exception e)
            {
                Serilog.Log.Debug(e, "Fleet metrics: gauge read failed");
                return default;
            }
        }

        /// <summary>Test-only reset (collector/aggregator injection + clear state).</summary>
        internal static void ResetForTests(FleetMetricsCollector collector = null,
            ErrorAggregator errors = null)
        {
            lock (Gate)
            {
                // The old collector is stopped before it is replaced, so its ring does not outlive
                // the reset.
                _collector?.Stop();
                _collector = collector;
                _errors = errors ?? new ErrorAggregator();
                _routes = new RouteReportTracker();
                _state = FleetMetricsState.Enabled;
                _remoteEnabled = null;
                _hasCredential = false;
                _loggedLocalReason = null;
            }
        }
    }

    /// <summary>Periodic gauge readings; null for gauges not read.</summary>
    public readonly record struct Gauges(int? Sessions, int? Retained, int? Subscriptions);

    /// <summary>Everything <see cref="FleetMetricsRuntime.PrepareReportAsync"/> built plus what a
    /// send outcome completes (ring ack, error-buffer restore).</summary>
    public sealed class FleetReport
    {
        public FleetReport(object block, PendingPoints? pending, ErrorDrain errors, RouteTake routes)
        {
            Block = block;
            Pending = pending;
            Errors = errors;
            Routes = routes;
        }

        public object Block { get; }
        public PendingPoints? Pending { get; }
        public ErrorDrain Errors { get; }
        public RouteTake Routes { get; }
    }
}
