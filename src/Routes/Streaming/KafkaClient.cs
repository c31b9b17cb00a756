/*
 * Connects a station route to Kafka in two directions: events with direction Out are produced to a
 * Kafka topic when triggered, and events with direction In map a Kafka source topic to a
 * destination topic that consumed records are republished to through the station. Static helpers
 * turn config strings into Confluent.Kafka settings and run a one-off connectivity probe.
 * StartAsync must run before ProduceAsync; it builds the producer, subscribes a consumer to the
 * source topics registered so far and starts a background loop, which StopAsync cancels and awaits
 * before closing both clients. The event tables and the RouteStatus are shared between callers,
 * the consume loop and client error callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Confluent.Kafka;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.Streaming
{
    /// <summary>
    /// One instance owns at most one producer and one consumer at a time; both are null until
    /// StartAsync succeeds and are set back to null by StopAsync or by a failed start.
    /// </summary>
    public class KafkaClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        /// <summary>
        /// Read on every start and in every diagnostic message; never replaced after construction.
        /// </summary>
        private readonly KafkaConfig _config;
        /// <summary>
        /// All events by name, compared without regard to case, so "Orders" and "orders" are one
        /// key and a later AddEvent replaces the earlier event.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consume (In) events indexed by their Kafka SourceTopic, also case-insensitive; its keys
        /// become the consumer's subscription in StartAsync and route each consumed record back to
        /// its event. If two consume events share a source topic, the last one added wins.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseEvent> _consumeEventsByKafkaTopic = new(StringComparer.OrdinalIgnoreCase);

        private IProducer<string, string>? _producer;
        private IConsumer<Ignore, string>? _consumer;
        private CancellationTokenSource? _cts;
        private Task? _consumeTask;
        /// <summary>
        /// Read and written only under _lock, so only one StartAsync or StopAsync gets past its
        /// check at a time.
        /// </summary>
        private bool _isRunning;
        private readonly object _lock = new object();
        /// <summary>
        /// Last diagnostic text logged and when it was logged, used by LogKafkaDiagnostic to hold
        /// back repeats.
        /// </summary>
        private string? _lastLoggedDiagnostic;
        private DateTime _lastLoggedDiagnosticUtc = DateTime.MinValue;

        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);
        /// <summary>
        /// When set, StartAsync records this text as an operational issue and logs that the route
        /// does not consume; the route still starts.
        /// </summary>
        public string? ConsumerWithheldReason { get; set; }

        public KafkaClient(KafkaConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        /// <summary>
        /// ParseAcks, ParseCompressionType and the security parsers throw ArgumentException on
        /// unrecognized text, so a bad setting fails while the config is built rather than inside
        /// the client. A blank compression type leaves CompressionType null, so it is not set on
        /// the client.
        /// </summary>
        public static ProducerConfig BuildProducerConfig(KafkaConfig config)
        {
            var producerConfig = new ProducerConfig
            {
                BootstrapServers = config.BrokerAddress,
                Acks = ParseAcks(config.Acks),
                LingerMs = config.LingerMs,
                BatchSize = config.BatchSize,
                CompressionType = ParseCompressionType(config.CompressionType)
            };

            ApplySecuritySettings(producerConfig, config);
            return producerConfig;
        }

        public static ConsumerConfig BuildConsumerConfig(KafkaConfig config)
        {
            // A blank GroupId yields a new random group name on every call, so nothing committed
            // under an earlier group carries over and the start position comes from
            // AutoOffsetReset.
            var consumerConfig = new ConsumerConfig
            {
                BootstrapServers = config.BrokerAddress,
                GroupId = string.IsNullOrWhiteSpace(config.GroupId) ? $"calrorel-{Guid.NewGuid():N}" : config.GroupId,
                AutoOffsetReset = ParseAutoOffsetReset(config.AutoOffsetReset),
                EnableAutoCommit = config.EnableAutoCommit,
                FetchMaxBytes = config.FetchMaxBytes,
                QueuedMaxMessagesKbytes = config.QueuedMaxMessagesKb
            };

            ApplySecuritySettings(consumerConfig, config);
            return consumerConfig;
        }

        /// <summary>
        /// Maps CONFIG MODE.ACKS to Kafka acks (0, 1, or -1 for all).
        /// </summary>
        public static Acks ParseAcks(string? value)
        {
            // Blank or null gives Acks.All. Text is trimmed and upper-cased before matching, so "
            // all " maps to Acks.All and " 1 " to Acks.Leader; any other text throws.
            if (string.IsNullOrWhiteSpace(value))
                return Acks.All;
            return value.Trim().ToUpperInvariant() switch
            {
                "0" => Acks.None,
                "1" => Acks.Leader,
                "ALL" => Acks.All,
                _ => throw new ArgumentException($"Invalid ACKS '{value}'. Allowed: 0, 1, all.")
            };
        }

        /// <summary>
        /// Same rules as ParseAcks without throwing: on invalid text acks is set to Acks.All and
        /// false is returned, so callers must check the result before using acks.
        /// </summary>
        public static bool TryParseAcks(string? value, out Acks acks)
        {
            try
            {
                acks = ParseAcks(value);
                return true;
            }
            catch (ArgumentException)
            {
                acks = Acks.All;
                return false;
            }
        }
        
        public static CompressionType? ParseCompressionType(string? value)
        {
            // Null leaves compression unset. Matching is trimmed and case-insensitive, e.g. " GZIP
            // " gives CompressionType.Gzip.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return value.Trim().ToLowerInvariant() switch
            {
                "none" => CompressionType.None,
                "gzip" => CompressionType.Gzip,
                "snappy" => CompressionType.Snappy,
                "lz4" => CompressionType.Lz4,
                "zstd" => CompressionType.Zstd,
                _ => throw new ArgumentException($"Invalid COMPRESSION_TYPE '{value}'. Allowed: none, gzip, snappy, lz4, zstd.")
            };
        }

        /// <summary>
        /// An invalid value gives false with null, the same out value a blank input gives with
        /// true.
        /// </summary>
        public static bool TryParseCompressionType(string? value, out CompressionType? compressionType)
        {
            try
            {
                compressionType = ParseCompressionType(value);
                return true;
            }
            catch (ArgumentException)
            {
                compressionType = null;
                return false;
            }
        }

        /// <summary>
        /// Only sets fields on the target, so one helper serves producer, consumer and admin
        /// configs, all of which derive from ClientConfig. Null arguments make it do nothing, while
        /// a bad protocol or SASL mechanism throws.
        /// </summary>
        public static void ApplySecuritySettings(ClientConfig target, KafkaConfig config)
        {
            if (target is null || config is null)
                return;

            var protocol = ParseSecurityProtocol(config.SecurityProtocol);
            target.SecurityProtocol = protocol;

            // Certificate and key paths and the keystore password are copied only for SSL and
            // SASL_SSL; for the other protocols the target keeps whatever it already had.
            if (RequiresTls(protocol))
            {
                target.SslCaLocation = config.SslCaLocation;
                target.SslCertificateLocation = config.SslCertificateLocation;
                target.SslKeyLocation = config.SslKeyLocation;
                target.SslKeystorePassword = config.SslKeystorePassword;
            }

            // SASL_PLAINTEXT and SASL_SSL need a mechanism, so a blank SaslMechanism throws here.
            if (RequiresSasl(protocol))
            {
                target.SaslMechanism = ParseSaslMechanism(config.SaslMechanism);
                target.SaslUsername = config.SaslUsername;
                target.SaslPassword = config.SaslPassword;
            }
        }

        public static SecurityProtocol ParseSecurityProtocol(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return SecurityProtocol.Plaintext;
            // Hyphens become underscores before matching, so "sasl-ssl" and "SASL_SSL" both give
            // SaslSsl; a blank value means PLAINTEXT.
            var normalized = value.Trim().Replace('-', '_').ToUpperInvariant();
            return normalized switch
            {
                "PLAINTEXT" => SecurityProtocol.Plaintext,
                "SSL" => SecurityProtocol.Ssl,
                "SASL_PLAINTEXT" => SecurityProtocol.SaslPlaintext,
                "SASL_SSL" => SecurityProtocol.SaslSsl,
                _ => throw new ArgumentException($"Invalid SECURITY_PROTOCOL '{value}'. Allowed: PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL.")
            };
        }

        public static bool TryParseSecurityProtocol(string? value, out SecurityProtocol protocol)
        {
            try
            {
                protocol = ParseSecurityProtocol(value);
                return true;
            }
            catch (ArgumentException)
            {
                protocol = SecurityProtocol.Plaintext;
                return false;
            }
        }

        public static SaslMechanism ParseSaslMechanism(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("SASL_MECHANISM is required for SASL_PLAINTEXT and SASL_SSL.");
            // Normalizes the opposite way from ParseSecurityProtocol: underscores become hyphens,
            // so "scram_sha_256" matches "SCRAM-SHA-256".
            var normalized = value.Trim().Replace('_', '-').ToUpperInvariant();
            return normalized switch
            {
                "PLAIN" => SaslMechanism.Plain,
                "SCRAM-SHA-256" => SaslMechanism.ScramSha256,
                "SCRAM-SHA-512" => SaslMechanism.ScramSha512,
                _ => throw new ArgumentException($"Invalid SASL_MECHANISM '{value}'. Allowed: PLAIN, SCRAM-SHA-256, SCRAM-SHA-512.")
            };
        }

        /// <summary>
        /// On failure mechanism is Plain and false is returned; blank input also fails because
        /// ParseSaslMechanism requires a value.
        /// </summary>
        public static bool TryParseSaslMechanism(string? value, out SaslMechanism mechanism)
        {
            try
            {
                mechanism = ParseSaslMechanism(value);
                return true;
            }
            catch (ArgumentException)
            {
                mechanism = SaslMechanism.Plain;
                return false;
            }
        }

        /// <summary>
        /// SASL_SSL is the one protocol where both checks hold, so it gets the TLS files and the
        /// SASL credentials; PLAINTEXT gets neither.
        /// </summary>
        public static bool RequiresTls(SecurityProtocol protocol) =>
            protocol == SecurityProtocol.Ssl || protocol == SecurityProtocol.SaslSsl;

        public static bool RequiresSasl(SecurityProtocol protocol) =>
            protocol == SecurityProtocol.SaslPlaintext || protocol == SecurityProtocol.SaslSsl;

        /// <summary>
        /// Unlike the other parsers this never throws: blank or unknown text falls back to
        /// Earliest, and names of the AutoOffsetReset enum match without regard to case.
        /// </summary>
        private static AutoOffsetReset ParseAutoOffsetReset(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return AutoOffsetReset.Earliest;
            if (Enum.TryParse(value, ignoreCase: true, out AutoOffsetReset reset))
                return reset;
            return AutoOffsetReset.Earliest;
        }

        /// <summary>
        /// Lightweight probe: metadata describe cluster; if consume topics are configured, also verifies consumer group join when requested (uses AdminClient + short consumer session).
        /// </summary>
        public static Task<(bool ok, string userMessage)> TryConnectOnceAsync(KafkaConfig config, TimeSpan timeout) =>
            TryConnectOnceAsync(config, timeout, consumeTopics: null);

        /// <summary>
        /// Reports a success flag and a message for the user instead of throwing; any exception,
        /// including from bad security settings, becomes (false, message).
        /// </summary>
        public static async Task<(bool ok, string userMessage)> TryConnectOnceAsync(KafkaConfig config, TimeSpan timeout, IReadOnlyList<string>? consumeTopics)
        {
            if (config is null || string.IsNullOrWhiteSpace(config.BrokerAddress))
                return (false, "BROKER_ADDRESS is not configured.");

            // A separate admin client with the route's own security settings, so the probe
            // authenticates the same way the route would.
            var adminConfig = new AdminClientConfig { BootstrapServers = config.BrokerAddress };
            ApplySecuritySettings(adminConfig, config);
            try
            {
                using var admin = new AdminClientBuilder(adminConfig).Build();
                // GetMetadata blocks, so it runs on the thread pool and races a delay of the
                // caller's timeout, while the call also carries its own 10-second limit. With a
                // 3-second timeout the probe reports a timeout after 3 seconds even if metadata
                // would have arrived at 5.
                var metadataTask = Task.Run(() => admin.GetMetadata(TimeSpan.FromSeconds(10)));
                var completed = await Task.WhenAny(metadataTask, Task.Delay(timeout)).ConfigureAwait(false);
                if (completed != metadataTask)
                    return (false, KafkaConnectionDiagnostics.FormatFailure(config, $"Timed out connecting to Kafka at {config.BrokerAddress}.", null, "metadata"));

                var metadata = await metadataTask.ConfigureAwait(false);
                var brokerCount = metadata?.Brokers?.Count ?? 0;
                // A response listing no brokers counts as failure even though the call returned.
                if (brokerCount == 0)
                    return (false, KafkaConnectionDiagnostics.FormatFailure(config, $"No brokers returned from {config.BrokerAddress}.", metadata, "metadata"));

                // Without consume topics only bootstrap reachability is checked.
                if (consumeTopics is null || consumeTopics.Count == 0)
                {
                    return (true, $"Connected to Kafka ({brokerCount} broker(s)) at {config.BrokerAddress}. " +
                                  "Producer path only (no consume topics to verify group coordinator).");
                }

                var (groupOk, groupErr) = await TryConsumerGroupJoinAsync(config, consumeTopics, timeout, metadata).ConfigureAwait(false);
                if (!groupOk)
                {
                    // Join errors that IsOperationalIssue accepts still return ok, with a
                    // topic-unavailable message, since the brokers did answer; other join errors
                    // return false.
                    if (KafkaConnectionDiagnostics.IsOperationalIssue(groupErr))
                        return (true, KafkaConnectionDiagnostics.FormatTopicUnavailable(config, consumeTopics, groupErr));
                    return (false, KafkaConnectionDiagnostics.FormatFailure(
                        config,
                        $"Bootstrap reachable ({brokerCount} broker(s) at {config.BrokerAddress}), but consumer group join failed: {groupErr}",
                        metadata,
                        "consumer"));
                }

                return (true, $"Connected to Kafka ({brokerCount} broker(s)) at {config.BrokerAddress}; consumer group join OK.");
            }
            catch (Exception ex)
            {
                return (false, KafkaConnectionDiagnostics.FormatFailure(config, ex.Message, null, "metadata"));
            }
        }

        private static async Task<(bool ok, string? error)> TryConsumerGroupJoinAsync(
            KafkaConfig config,
            IReadOnlyList<string> topics,
            TimeSpan timeout,
            Metadata? metadata)
        {
            // Starts from the route's consumer settings but uses a fresh probe group id, so the
            // test join does not take part in the route's real group.
            var consumerConfig = BuildConsumerConfig(config);
            consumerConfig.GroupId = $"calrorel-probe-{Guid.NewGuid():N}";

            // Both locals are written by the client callbacks below, which fire during the Consume
            // calls in the polling loop.
            var assigned = false;
            string? lastError = null;

            using var consumer = new ConsumerBuilder<Ignore, string>(consumerConfig)
                .SetErrorHandler((_, error) => lastError = error.Reason)
                .SetPartitionsAssignedHandler((_, _) => assigned = true)
                .Build();
            consumer.Subscribe(topics);
            // Polls in 500 ms steps until the assignment callback fires or the caller's timeout
            // passes; the callbacks run only inside Consume, so polling is what drives the join.
            // With a 5-second timeout that is about ten polls.
            await Task.Run(() =>
            {
                var deadline = DateTime.UtcNow + timeout;
                while (!assigned && DateTime.UtcNow < deadline)
                {
                    try
                    {
                        _ = consumer.Consume(TimeSpan.FromMilliseconds(500));
                    }
                    catch (ConsumeException ex)
                    {
                        // A consume error does not end the loop; it is kept as the message in case
                        // no assignment arrives.
                        lastError = ex.Error.Reason;
                    }
                }
            }).ConfigureAwait(false);

            if (assigned)
                return (true, null);

            // lastError is the most recent error from either the error handler or a
            // ConsumeException; without one the message is a plain timeout.
            return (false, KafkaConnectionDiagnostics.FormatFailure(config, lastError ?? "Timed out waiting for partition assignment.", metadata, "consumer"));
        }

        /// <summary>
        /// Direction decides the role: In events are consumed from Kafka and republished, Out
        /// events are produced to Kafka; a null event is neither.
        /// </summary>
        public bool IsConsumeEvent(DatabaseEvent dbEvent) => dbEvent != null && dbEvent.Direction == DirectionType.In;
        public bool IsProduceEvent(DatabaseEvent dbEvent) => dbEvent != null && dbEvent.Direction == DirectionType.Out;

        /// <summary>
        /// Produces one record for an Out event. The payload is parameter "payload", else "value",
        /// else an empty string; the topic is the event's DestinationTopic; the key is the event's
        /// Query with parameters substituted, or none when Query is blank. An unknown name, a
        /// consume event or a blank destination throws before anything is sent.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            if (!_events.TryGetValue(eventName, out var dbEvent))
                throw new Exception($"Event '{eventName}' not found in Kafka route '{Name}'.");

            if (IsConsumeEvent(dbEvent))
                throw new Exception($"Event '{eventName}' is a Kafka consume event and cannot be triggered from MQTT.");

            var payload = parameters?.GetValueOrDefault("payload")?.ToString() ?? parameters?.GetValueOrDefault("value")?.ToString() ?? string.Empty;
            var kafkaTopic = dbEvent.DestinationTopic;
            if (string.IsNullOrWhiteSpace(kafkaTopic))
                throw new Exception($"Event '{eventName}' must have DESTINATION_TOPIC set to the Kafka topic name.");

            // The template becomes a message key, so SQL quote escaping is switched off; with no
            // parameters an empty dictionary is used.
            var key = string.IsNullOrWhiteSpace(dbEvent.Query)
                ? null
                : ParameterReplacer.ReplaceParameters(dbEvent.Query, parameters ?? new Dictionary<string, object>(), escapeSqlQuotes: false);

            try
            {
                await ProduceAsync(kafkaTopic, payload, key).ConfigureAwait(false);
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                // Failures are logged with the formatted detail and rethrown wrapped around the
                // original, so the caller sees the same text that was logged.
                Status.RecordError(ex);
                var detail = KafkaConnectionDiagnostics.FormatFailure(_config, ex.Message, null, "produce");
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), nameof(ExecuteEventAsync), $"Failed to produce for event '{eventName}' on route '{Name}': {detail}").ConfigureAwait(false);
                throw new Exception(detail, ex);
            }
        }

        /// <summary>
        /// Returns the live dictionary's values rather than a snapshot.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        /// <summary>
        /// Events without a name are ignored. A consume event is also indexed by its SourceTopic,
        /// but the subscription is taken only in StartAsync, so a newly added source topic is
        /// consumed only after the next start.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (dbEvent is null || string.IsNullOrWhiteSpace(dbEvent.Name))
                return;
            _events[dbEvent.Name] = dbEvent;
            if (IsConsumeEvent(dbEvent))
                _consumeEventsByKafkaTopic[dbEvent.SourceTopic] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // The topic index entry goes first, while the event is still there to supply its
            // SourceTopic; an unknown name does nothing.
            if (_events.TryGetValue(eventName, out var dbEvent) && IsConsumeEvent(dbEvent))
                _consumeEventsByKafkaTopic.TryRemove(dbEvent.SourceTopic, out _);
            _events.TryRemove(eventName, out _);
        }

        /// <summary>
        /// Unregistered mapping names are ignored; otherwise the standard parameter set is built
        /// from the incoming payload and topic and handed to ExecuteEventAsync, which still rejects
        /// consume events.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            if (_events.TryGetValue(mappingName, out var _))
            {
                var params_ = ParameterReplacer.CreateStandardParameters(payload, topic, null);
                await ExecuteEventAsync(mappingName, params_).ConfigureAwait(false);
            }
        }

        public async Task StartAsync()
        {
            // The flag is set before any work, so a second concurrent call returns at once instead
            // of creating a second producer.
            lock (_lock)
            {
                if (_isRunning) return;
                _isRunning = true;
            }

            Status.RecordConnecting();

            try
            {
                var producerConfig = BuildProducerConfig(_config);
                // The producer is created for every route, including routes with only consume
                // events, so ProduceAsync works once started.
                _producer = new ProducerBuilder<string, string>(producerConfig)
                    .SetErrorHandler((_, error) => OnKafkaError(error))
                    .Build();

                // A consumer is built only if at least one consume event was registered before
                // this call.
                var hasConsumer = _consumeEventsByKafkaTopic.Count > 0;

                if (hasConsumer)
                {
                    var consumerConfig = BuildConsumerConfig(_config);
                    // Assignment marks the route connected and clears any earlier topic problem;
                    // revocation during a rebalance marks it reconnecting until the next
                    // assignment.
                    _consumer = new ConsumerBuilder<Ignore, string>(consumerConfig)
                        .SetErrorHandler((_, error) => OnKafkaError(error))
                        .SetPartitionsAssignedHandler((_, _) =>
                        {
                            Status.RecordConnected();
                            Status.ClearOperationalIssue();
                        })
                        .SetPartitionsRevokedHandler((_, _) => Status.RecordReconnecting())
                        .Build();

                    // The topic list is fixed at this moment; later AddEvent calls do not change
                    // it.
                    var topics = _consumeEventsByKafkaTopic.Keys.Distinct().ToList();
                    _consumer.Subscribe(topics);

                    // Reported connected right after subscribing, before any assignment arrives;
                    // the assignment handler records it again when partitions are given.
                    Status.RecordConnected();

                    _cts = new CancellationTokenSource();
                    // The blocking consume loop runs on the thread pool with its own token so
                    // StopAsync can cancel and await it.
                    _consumeTask = Task.Run(() => ConsumeLoopAsync(_cts.Token));
                }
                else
                {
                    Status.RecordConnected();
                }

                if (!string.IsNullOrEmpty(ConsumerWithheldReason))
                {
                    Status.RecordOperationalIssue(ConsumerWithheldReason);
                    await Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        nameof(KafkaClient),
                        nameof(StartAsync),
                        $"Kafka route '{Name}' does not consume: {ConsumerWithheldReason}").ConfigureAwait(false);
                }

                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    nameof(KafkaClient),
                    nameof(StartAsync),
                    hasConsumer
                        ? $"Started Kafka route '{Name}' (producer up; consumer awaiting group assignment)."
                        : $"Started Kafka route '{Name}'.")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Undoes whatever part of the start succeeded, then clears _isRunning so a later
                // StartAsync can try again; the exception is rethrown after logging.
                _cts?.Cancel();
                _consumer?.Dispose();
                _consumer = null;
                _producer?.Dispose();
                _producer = null;
                _cts?.Dispose();
                _cts = null;
                _consumeTask = null;
                lock (_lock) { _isRunning = false; }
                Status.RecordError(ex);
                var detail = KafkaConnectionDiagnostics.FormatFailure(_config, ex.Message, null, "start");
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), nameof(StartAsync), $"Failed to start Kafka route '{Name}': {detail}").ConfigureAwait(false);
                throw;
            }
        }

        public async Task StopAsync()
        {
            lock (_lock)
            {
                // Only a running route is stopped; the flag is cleared up front so a repeated call
                // returns at once.
                if (!_isRunning) return;
                _isRunning = false;
            }

            try
            {
                // Cancelling first makes the blocking Consume and any retry delay throw
                // OperationCanceledException, which the loop absorbs, so awaiting the task waits
                // only for the record in progress.
                _cts?.Cancel();
                if (_consumeTask != null)
                {
                    try
                    {
                        await _consumeTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                // Close runs before Dispose so the consumer leaves its group before its handle is
                // freed.
                _consumer?.Close();
                _consumer?.Dispose();
                _consumer = null;

                if (_producer is not null)
                {
                    // Flush waits up to FlushTimeoutMs for queued records and returns how many are
                    // still undelivered; a non-zero count is logged as a warning before the
                    // producer is disposed.
                    var unflushed = _producer.Flush(TimeSpan.FromMilliseconds(_config.FlushTimeoutMs));
                    if (unflushed > 0)
                    {
                        await Logger.LogEventAsync(
                            Logger.Level.Warning,
                            Logger.Outcome.Fail,
                            nameof(KafkaClient),
                            nameof(StopAsync),
                            $"Route '{Name}': flush timed out after {_config.FlushTimeoutMs} ms with {unflushed} message(s) undelivered.")
                            .ConfigureAwait(false);
                    }
                }

                _producer?.Dispose();
                _producer = null;
                _cts?.Dispose();
                _cts = null;
                _consumeTask = null;

                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(KafkaClient), nameof(StopAsync), $"Stopped Kafka route '{Name}'.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors while stopping are logged as warnings and not rethrown; _isRunning is
                // already false by this point.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(KafkaClient), nameof(StopAsync), $"Error stopping Kafka route '{Name}': {ex.Message}").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Requires StartAsync to have created the producer. An empty or null key is sent as a null
        /// key, leaving the partition choice to the client; a null payload is sent as an empty
        /// string.
        /// </summary>
        public async Task ProduceAsync(string kafkaTopic, string payload, string? key = null, CancellationToken cancellationToken = default)
        {
            if (_producer is null)
                throw new InvalidOperationException($"Kafka producer for route '{Name}' is not started.");

            var message = new Message<string, string>
            {
                Key = string.IsNullOrEmpty(key) ? null! : key,
                Value = payload ?? string.Empty
            };

            try
            {
                var result = await _producer.ProduceAsync(kafkaTopic, message, cancellationToken).ConfigureAwait(false);
                // A result that was not persisted is turned into a ProduceException with a local
                // timeout code, so the catch below handles it like any other produce failure.
                if (result.Status == PersistenceStatus.NotPersisted)
                    throw new ProduceException<string, string>(new Error(ErrorCode.Local_MsgTimedOut), result);
            }
            catch (ProduceException<string, string> ex)
            {
                // Errors IsOperationalIssue accepts are recorded as an operational issue rather
                // than an error; in both cases the caller gets an exception whose message is the
                // formatted text.
                if (KafkaConnectionDiagnostics.IsOperationalIssue(ex.Error))
                {
                    var unavailable = KafkaConnectionDiagnostics.FormatTopicUnavailable(_config, new[] { kafkaTopic }, ex.Error.Reason);
                    Status.RecordOperationalIssue(unavailable);
                    throw new Exception(unavailable, ex);
                }

                Status.RecordError(ex);
                var detail = KafkaConnectionDiagnostics.FormatFailure(_config, ex.Error.Reason, null, "produce");
                throw new Exception(detail, ex);
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. Each record goes to ProcessConsumeResultAsync with
        /// this consumer's Commit and Seek; a false result, a consume error or any other exception
        /// leads to a 2-second pause, so a lasting failure retries about every two seconds instead
        /// of spinning.
        /// </summary>
        private async Task ConsumeLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Blocks until a record arrives or the token is cancelled.
                        var cr = _consumer!.Consume(cancellationToken);
                        var success = await ProcessConsumeResultAsync(
                            cr,
                            TryPublishToTopicAsync,
                            r => _consumer.Commit(r),
                            tpo =>
                            {
                                _consumer.Seek(tpo);
                            }).ConfigureAwait(false);
                        if (!success)
                        {
                            await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (ConsumeException ex)
                    {
                        // Operational issues are logged through the throttled helper, so the same
                        // message appears at most once per 15 seconds while the loop retries every
                        // 2.
                        if (KafkaConnectionDiagnostics.IsOperationalIssue(ex.Error))
                        {
                            var topics = _consumeEventsByKafkaTopic.Keys.ToList();
                            var message = KafkaConnectionDiagnostics.FormatTopicUnavailable(_config, topics, ex.Error.Reason);
                            Status.RecordOperationalIssue(message);
                            LogKafkaDiagnostic(Logger.Level.Warning, message);
                            await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        Status.RecordError(ex);
                        var detail = KafkaConnectionDiagnostics.FormatFailure(_config, ex.Error.Reason, null, "consume");
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(KafkaClient), "ConsumeLoop", $"Consume error on route '{Name}': {detail}").ConfigureAwait(false);
                        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation, including from the delays, goes to the outer handler,
                        // which ends the loop without logging.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Status.RecordError(ex);
                        LogKafkaDiagnostic(Logger.Level.Warning, KafkaConnectionDiagnostics.FormatFailure(_config, ex.Message, null, "consume"));
                        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Reached only when an inner catch block itself throws; the loop then stops for
                // good and the error is recorded.
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), "ConsumeLoop", $"Consumer loop failed on route '{Name}': {ex.Message}").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Error callback shared by producer and consumer, run from the client. Operational issues
        /// only update the status message; fatal errors mark the route disconnected and log at
        /// Error level; other local or broker errors mark it reconnecting; every non-operational
        /// error counts as an error in Status.
        /// </summary>
        private void OnKafkaError(Error error)
        {
            if (KafkaConnectionDiagnostics.IsOperationalIssue(error))
            {
                var topics = _consumeEventsByKafkaTopic.Keys.ToList();
                var message = KafkaConnectionDiagnostics.FormatTopicUnavailable(_config, topics, error.Reason);
                Status.RecordOperationalIssue(message);
                LogKafkaDiagnostic(Logger.Level.Warning, message);
                return;
            }

            Status.RecordError();
            var context = error.IsFatal ? "fatal" : "broker";
            var detail = KafkaConnectionDiagnostics.FormatForLog(_config, error, context);

            if (error.IsFatal)
            {
                Status.RecordDisconnected();
                LogKafkaDiagnostic(Logger.Level.Error, detail);
            }
            else
            {
                if (error.IsLocalError || error.IsBrokerError)
                    Status.RecordReconnecting();
                LogKafkaDiagnostic(Logger.Level.Warning, detail);
            }
        }

        private void LogKafkaDiagnostic(Logger.Level level, string detail)
        {
            // Holds back a repeat of exactly the same text within 15 seconds of its last logging:
            // the same message at 0 s, 10 s and 16 s is logged at 0 and 16 only. Different text
            // logs at once and restarts the window.
            var now = DateTime.UtcNow;
            if (string.Equals(detail, _lastLoggedDiagnostic, StringComparison.Ordinal))
            {
                if ((now - _lastLoggedDiagnosticUtc).TotalSeconds < 15)
                    return;
            }

            _lastLoggedDiagnostic = detail;
            _lastLoggedDiagnosticUtc = now;
            // The log call is not awaited, so this method returns without waiting for the write.
            _ = Logger.LogEventAsync(level, Logger.Outcome.Fail, nameof(KafkaClient), "KafkaConnection",
                $"Route '{Name}' (bootstrap {_config.BrokerAddress}): {detail}");
        }

        /// <summary>
        /// Handles one consumed record. With no message, no matching consume event or no
        /// destination it returns true with no publish and no commit. Otherwise the value is
        /// published to the event's DestinationTopic; success commits the offset, while failure
        /// seeks back to the same offset so the next poll returns the record again, and false tells
        /// the loop to pause.
        /// </summary>
        public async Task<bool> ProcessConsumeResultAsync(
            ConsumeResult<Ignore, string> cr,
            Func<string, string, Task<bool>> publishAsync,
            Action<ConsumeResult<Ignore, string>> commit,
            Action<TopicPartitionOffset> seek)
        {
            if (cr?.Message is null)
                return true;

            if (!_consumeEventsByKafkaTopic.TryGetValue(cr.Topic, out var dbEvent))
                return true;

            var destinationTopic = dbEvent.DestinationTopic;
            if (string.IsNullOrWhiteSpace(destinationTopic))
                return true;

            var payload = cr.Message.Value ?? string.Empty;
            var success = await publishAsync(destinationTopic, payload).ConfigureAwait(false);
            if (!success)
            {
                Status.RecordError();
                try
                {
                    // If the seek itself fails, the record comes back only from the last committed
                    // offset.
                    seek(cr.TopicPartitionOffset);
                }
                catch (KafkaException ex)
                {
                    LogKafkaDiagnostic(Logger.Level.Warning,
                        $"Seek after failed MQTT publish failed ({ex.Error.Reason}); message will be redelivered from last commit.");
                }

                return false;
            }

            try
            {
                // A failed commit is logged but still counts as success, since the record was
                // already published.
                commit(cr);
            }
            catch (KafkaException ex)
            {
                LogKafkaDiagnostic(Logger.Level.Warning,
                    $"Offset commit failed for {cr.TopicPartitionOffset} ({ex.Error.Reason}); continuing.");
            }

            Status.RecordSuccess();
            return true;
        }

        /// <summary>
        /// Republishes a consumed value as UTF-8 bytes through the station. Returns false after
        /// logging when the station does not accept it or throws, which makes
        /// ProcessConsumeResultAsync seek back instead of committing.
        /// </summary>
        internal async Task<bool> TryPublishToTopicAsync(string topic, string payload)
        {
            try
            {
                var payloadBytes = Encoding.UTF8.GetBytes(payload ?? string.Empty);
                // Use the same pipeline as a local MQTT client publish: QoS 0 semantics for the
                // broker (one copy, no retain). Do not run client wildcard routing here or every
                // Kafka message would fan out to all Kafka consume destinations.
                var accepted = await StationRuntime.TryPublishOfTopicAsync(
                        topic,
                        payloadBytes,
                        nameof(KafkaClient),
                        0,
                        retain: false)
                    .ConfigureAwait(false);

                if (accepted)
                    return true;

                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    nameof(KafkaClient),
                    "PublishToTopic",
                    $"Broker did not accept the publish to '{topic}' (not running); offset not committed.").ConfigureAwait(false);
                return false;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}").ConfigureAwait(false);
                return false;
            }
        }
    }
}
