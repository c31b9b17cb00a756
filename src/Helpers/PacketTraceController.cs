/*
 * Turns MQTT packet tracing on and off for chosen clients and republishes each traced packet as a
 * JSON message on a per-client, per-direction topic. AttachToServer must run first: it stores the
 * server that every other entry point checks for null and subscribes the handler that receives
 * trace records. The console command path (ChangeTrace with ParseOptions) and the action methods
 * (EnableTrace, DisableTrace, GetTraceStatus) both drive the same server calls. Trace options get
 * a default byte cap and duration, and every duration passes through ClampDuration.
 */
using System.Text.Json;
using System.Globalization;
using MQTTnet.Diagnostics.PacketInspection;
using MQTTnet.Diagnostics.PacketTracing;
using MQTTnet.Server;
using TalroTix.Commands;
using TalroTix.Station;

namespace TalroTix.Helpers
{
    /// <summary>
    /// Control plane for the embedded-MQTTnet packet tracing.
    ///
    /// Tracing works on live connections: for every armed client the MQTTnet server keeps a per-client
    /// trace handler and emits one <see cref="MqttPacketTraceRecord"/> per decoded packet, in either
    /// direction. This controller re-publishes those records as JSON on the internal bus, so MQTT clients
    /// can consume them too.
    ///
    /// Arming is explicit (the <c>-mqttPacketTrace</c> console command, or the enable/disable actions)
    /// so this cannot accidentally become the heavy always-on logging the system wants to avoid.
    /// </summary>
    public static class PacketTraceController
    {
        /// <summary>Topics are <c>$SYS/Calrorel/Comms/PacketTrace/{clientId}/{direction}</c>, where
        /// direction is <c>In</c> (client to broker) or <c>Out</c> (broker to client).</summary>
        public const string TraceTopicPrefix = "$SYS/Calrorel/Comms/PacketTrace";

        // We never want an unintentionally huge capture.
        private const int DefaultMaxPacketBytes = 256;
        // Backstop so a forgotten "-mqttPacketTrace X" cannot run forever.
        private const int DefaultDurationSeconds = 300;
        private const int MaxDurationSeconds = 3600;
        /// <summary>
        /// Shared by every method; while null, each entry point returns a "not running" result
        /// instead of touching the server.
        /// </summary>
        private static MqttServer? _server;

        public static void AttachToServer(MqttServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            _server = server;
            // This subscription is what feeds OnPacketTracedAsync; each call adds one more handler
            // to the event.
            server.PacketTracedAsync += OnPacketTracedAsync;
        }

        /// Console-command plumbing
        /// -mqttPacketTrace clientId [maxBytes=N] [durationSeconds=N] [includeRawBytes=true|false] -> enable
        /// -mqttPacketTrace off                      -> disable all
        /// -mqttPacketTrace status                   -> which clients are traced
        /// -mqttPacketTrace remove clientId          -> remove the tracing of the client
        public static CommandResult ChangeTrace(string? argument)
        {
            var commandResult = new CommandResult();

            if (_server == null)
            {
                commandResult.Success = false;
                commandResult.Message = "The MQTT server is not running yet, so packet tracing cannot be armed.";
                return commandResult;
            }

            if (string.IsNullOrWhiteSpace(argument))
            {
                commandResult.Success = false;
                commandResult.Message = "Usage: -mqttPacketTrace <clientId|off|status|remove clientId> [maxBytes=N] [durationSeconds=N]";
                return commandResult;
            }

            // Splitting on single spaces with empty entries removed turns "  sensor7   maxBytes=64
            // " into ["sensor7", "maxBytes=64"].
            var tokens = argument.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Options are parsed before the action is chosen, so they are built even for status,
            // off and remove, which ignore them.
            var options = ParseOptions(tokens, out var positional);
            // Only the first positional token picks the action; the second is read only by remove.
            var target = positional.Count > 0 ? positional[0] : string.Empty;

            if (target.Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                return DescribeStatus(commandResult);
            }

            // "false" is accepted as an alias for "off".
            if (target.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                target.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                // The count is read before disabling so the message reports how many clients were
                // armed.
                var count = _server.GetTracedClientIds().Count;
                _server.DisableAllPacketTraces();
                commandResult.Success = true;
                commandResult.Message = $"MQTT packet tracing disabled for {count} client(s).";
                return commandResult;
            }

            if (target.Equals("remove", StringComparison.OrdinalIgnoreCase))
            {
                if (positional.Count < 2)
                {
                    commandResult.Success = false;
                    commandResult.Message = "Usage: -mqttPacketTrace remove <clientId>";
                    return commandResult;
                }

                _server.DisablePacketTrace(positional[1]);
                commandResult.Success = true;
                // The message is the same whether or not that client had a trace armed.
                commandResult.Message = $"MQTT packet tracing removed for client '{positional[1]}'.";
                return commandResult;
            }

            // Any first token that is not a subcommand is taken as a client id; the return value
            // selects between the connected and armed-for-later messages. For "sensor7
            // durationSeconds=9000" the duration is clamped to 3600 s.
            var connected = _server.EnablePacketTrace(target, options);
            var base_ = $"{TraceTopicPrefix}/{target}";
            commandResult.Success = true;
            // ParseOptions always sets Duration, so the "?? 0" fallback is not reached from this
            // path.
            commandResult.Message = connected
                ? $"Tracing MQTT packets of connected client '{target}' to {base_}/In and {base_}/Out " +
                  $"(first {options.MaxPacketBytes} bytes per packet, expires in {options.Duration?.TotalSeconds ?? 0} s)."
                : $"Client '{target}' is not connected. The trace is armed and will capture from its CONNECT packet onwards, " +
                  $"publishing to {base_}/In and {base_}/Out.";
            return commandResult;
        }

        /// <summary>
        /// Returns anonymous objects shaped for serialization. A null maxPacketBytes becomes 256
        /// and a null duration 300 s; a duration of 0 becomes 1 s and 5000 becomes 3600 s.
        /// </summary>
        public static object EnableTrace(string clientId, int? maxPacketBytes = null, int? durationSeconds = null)
        {
            if (_server == null)
            {
                return new
                {
                    success = false,
                    message = "The MQTT server is not running yet."
                };
            }

            if (string.IsNullOrWhiteSpace(clientId))
            {
                return new
                {
                    success = false,
                    message = "A client id is required."
                };
            }

            var options = new MqttPacketTraceOptions
            {
                MaxPacketBytes = maxPacketBytes ?? DefaultMaxPacketBytes,
                Duration = TimeSpan.FromSeconds(ClampDuration(durationSeconds ?? DefaultDurationSeconds))
            };

            var connected = _server.EnablePacketTrace(clientId, options);
            // expiresAt is computed here from the current UTC time plus the requested duration in
            // round-trip "o" format, not read back from the server; Duration.Value is non-null
            // because it was set above.
            return new
            {
                success = true,
                clientId,
                connectedNow = connected,
                topicIn = $"{TraceTopicPrefix}/{clientId}/In",
                topicOut = $"{TraceTopicPrefix}/{clientId}/Out",
                maxPacketBytes = options.MaxPacketBytes,
                expiresAt = (DateTime.UtcNow + options.Duration.Value).ToString("o")
            };
        }

        public static object DisableTrace(string? clientId)
        {
            if (_server == null)
            {
                return new
                {
                    success = false,
                    message = "The MQTT server is not running yet."
                };
            }

            // A null, blank or "all" id disables every trace, so a client literally named "all"
            // cannot be disabled on its own here.
            if (string.IsNullOrWhiteSpace(clientId) || clientId.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                _server.DisableAllPacketTraces();
                return new
                {
                    success = true,
                    message = "All MQTT packet traces disabled."
                };
            }

            _server.DisablePacketTrace(clientId);
            return new
            {
                success = true,
                message = $"MQTT packet trace disabled for client '{clientId}'."
            };
        }

        public static object GetTraceStatus()
        {
            if (_server == null)
            {
                return new
                {
                    enabled = false,
                    message = "The MQTT server is not running yet."
                };
            }

            // The clients projection is a deferred Select, so it is enumerated when the result is
            // serialized rather than at this point.
            var clientIds = _server.GetTracedClientIds();
            return new
            {
                enabled = clientIds.Count > 0,
                clients = clientIds.Select(clientId => new
                {
                    clientId,
                    topicIn = $"{TraceTopicPrefix}/{clientId}/In",
                    topicOut = $"{TraceTopicPrefix}/{clientId}/Out"
                }),
                droppedRecords = _server.GetDroppedPacketTraceRecordCount()
            };
        }

        private static int ClampDuration(int seconds)
        {
            // Keeps durations within 1 to 3600 seconds: 0 or -5 become 1, 7200 becomes 3600.
            return Math.Clamp(seconds, 1, MaxDurationSeconds);
        }

        private static CommandResult DescribeStatus(CommandResult commandResult)
        {
            // The null-forgiving operator relies on ChangeTrace having already returned when
            // _server is null; this is the only caller.
            var clientIds = _server!.GetTracedClientIds();
            var dropped = _server.GetDroppedPacketTraceRecordCount();
            commandResult.Success = true;
            commandResult.Message = clientIds.Count == 0
                ? "No MQTT packet traces are armed."
                : $"Tracing MQTT packets of: {string.Join(", ", clientIds)}. Dropped records: {dropped}.";
            return commandResult;
        }

        /// Re-publishes every decoded packet as JSON on the internal bus.
        private static Task OnPacketTracedAsync(PacketTracedEventArgs eventArgs)
        {
            var record = eventArgs.Record;

            // Never trace our own trace messages; otherwise consuming a trace topic would create
            // new records and fill it. MQTTnet traces the tracing publish itself, hence this guard.
            if (record.Topic != null && record.Topic.StartsWith(TraceTopicPrefix, StringComparison.Ordinal))
            {
                // The prefix test is ordinal and case-sensitive, so only topics starting exactly
                // with TraceTopicPrefix are skipped.
                return Task.CompletedTask;
            }

            // Any direction other than Inbound is reported as "outbound" and published under Out.
            var inbound = record.Direction == MqttPacketFlowDirection.Inbound;
            // QoS is cast to int? so it serializes as a number or null. Raw bytes become uppercase
            // hex, two characters per byte, so bytes 0x30 0x0A give "300A"; raw stays null when
            // the record carries no bytes.
            var document = new
            {
                timestamp = record.Timestamp.ToString("o", CultureInfo.InvariantCulture),
                clientId = record.ClientId,
                direction = inbound ? "inbound" : "outbound",
                packetType = record.PacketType,
                length = record.Length,
                isTruncated = record.IsTruncated,
                topic = record.Topic,
                qualityOfServiceLevel = record.QualityOfServiceLevel is null ? null : (int?) record.QualityOfServiceLevel,
                packetIdentifier = record.PacketIdentifier,
                retain = record.Retain,
                dup = record.Dup,
                raw = record.RawBytes == null ? null : Convert.ToHexString(record.RawBytes)
            };

            // A record from client "sensor7" in the inbound direction goes to
            // "$SYS/Calrorel/Comms/PacketTrace/sensor7/In".
            var topic = $"{TraceTopicPrefix}/{record.ClientId}/{(inbound ? "In" : "Out")}";

            // The sender id is built from BrokerMqttClientIds.InternalSentinel with a
            // "PacketTrace" suffix, marking the publish as coming from this controller.
            StationRuntime.SendPublishOfTopic(
                topic,
                JsonSerializer.Serialize(document),
                BrokerMqttClientIds.InternalSentinel + "PacketTrace");

            // The handler does its work synchronously and hands back a completed task.
            return Task.CompletedTask;
        }

        /// <summary>Parses the trailing "key=value" options of the console command.
        /// Unknown and non "key=value" tokens are returned as positional arguments.</summary>
        private static MqttPacketTraceOptions ParseOptions(IEnumerable<string> tokens, out List<string> positional)
        {
            // Starts from the same 256-byte and 300-second defaults as EnableTrace, so omitted
            // keys keep those values.
            var options = new MqttPacketTraceOptions
            {
                MaxPacketBytes = DefaultMaxPacketBytes,
                Duration = TimeSpan.FromSeconds(DefaultDurationSeconds)
            };
            // Collects, in order, every token that is not a recognized option; ChangeTrace reads
            // its action and client id from here.
            positional = new List<string>();

            foreach (var token in tokens)
            {
                var separator = token.IndexOf('=');
                // A token without '=' (index -1) or one starting with '=' (index 0, as in "=5") is
                // positional.
                if (separator <= 0)
                {
                    positional.Add(token);
                    continue;
                }

                // Splitting at the first '=' means "maxBytes=6=4" yields key "maxBytes" and value
                // "6=4", which fails to parse.
                var key = token[..separator];
                var value = token[(separator + 1)..];

                // maxBytes must parse and be positive; "maxBytes=0" or "maxBytes=abc" fall through
                // to the positional list.
                if (key.Equals("maxBytes", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, CultureInfo.InvariantCulture, out var maxBytes) &&
                    maxBytes > 0)
                {
                    options.MaxPacketBytes = maxBytes;
                }
                else if (key.Equals("durationSeconds", StringComparison.OrdinalIgnoreCase) &&
                         int.TryParse(value, CultureInfo.InvariantCulture, out var durationSeconds))
                {
                    options.Duration = TimeSpan.FromSeconds(ClampDuration(durationSeconds));
                }
                else if (key.Equals("includeRawBytes", StringComparison.OrdinalIgnoreCase) &&
                         bool.TryParse(value, out var includeRawBytes))
                {
                    options.IncludeRawBytes = includeRawBytes;
                }
                else
                {
                    // Unknown keys and bad values stay positional, so a token such as "client=1"
                    // can still be the target client id.
                    positional.Add(token);
                }
            }

            return options;
        }
    }
}
