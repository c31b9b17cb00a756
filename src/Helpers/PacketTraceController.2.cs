using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.Station;
using MQTTnet.Diagnostics.PacketInspection;
using MQTTnet.Diagnostics.PacketTracing;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Serilog;
using CommandResult = TalroTix.Commands.CommandResult;

namespace TalroTix.Helpers
{
    /// <summary>
    /// Exposes the MQTTnet packet tracing feature of the embedded broker.
    ///
    /// <para>
    /// Whenever a packet tracing mechanism is armed, every packet received from (inbound)
    /// or sent to (outbound) the traced clients results in a record containing the packet
    /// metadata and the raw packet bytes (<c>MqttPacketTraceRecord.RawBytes</c>). The records
    /// are published to the reserved topics {TraceTopicPrefix}/{clientId}/In and
    /// {TraceTopicPrefix}/{clientId}/Out using <see cref="StationRuntime.SendPublishOfTopic"/>.
    /// They are received through the MQTTnet <c>MqttServer.PacketTracedAsync</c> event
    /// (see <see cref="AttachToServer"/>).
    /// </para>
    ///
    /// <para>
    /// The packets are trace only: they are not stored, not evaluated and they have no
    /// functional state. Every trace expires after a limited duration.
    /// </para>
    ///
    /// <para>
    /// The trace records are published through ordinary MQTT messages. If those messages
    /// were traced as well, they would produce further trace records in an endless loop.
    /// To prevent that, packets addressed to the reserved trace topics are exempt from tracing.
    /// </para>
    /// </summary>
    public static class PacketTraceController
    {
        /// <summary>
        /// Topic prefix of the trace output. The packets of a client are published to
        /// <c>{TraceTopicPrefix}/{clientId}/In</c> and <c>{TraceTopicPrefix}/{clientId}/Out</c>.
        /// Packets addressed to this prefix are exempt from tracing (see class summary).
        /// </summary>
        public const string TraceTopicPrefix = "$SYS/Calrorel/Comms/PacketTrace";

        private const int DefaultMaxPacketBytes = 256;
        private const int DefaultDurationSeconds = 300;
        private const int MaxDurationSeconds = 3600;

        private static MqttServer _server;

        /// <summary>
        /// Attaches the controller to a freshly created <see cref="MqttServer"/>; every packet
        /// traced afterwards is published to the trace topics.
        /// </summary>
        public static void AttachToServer(MqttServer server)
        {
            // Attaching replaces any previously stored server, but the handler stays subscribed on
            // the old one.
            if (server == null) throw new ArgumentNullException("server");

            _server = server;
            server.PacketTracedAsync += OnPacketTracedAsync;
        }

        /// <summary>
        /// Console command handler. The argument may be a client id (trace that connected client),
        /// "off", "status", "remove &lt;clientId&gt;" or a client id followed by options, for example
        /// <c>-mqttPacketTrace app maxBytes=512 durationSeconds=600</c>.
        /// A client id that is not connected yet is accepted: the trace is armed and takes effect
        /// as soon as a client with that exact id connects.
        /// </summary>
        public static CommandResult ChangeTrace(string argument)
        {
            var result = new CommandResult();

            if (_server == null)
            {
                result.Success = false;
                result.Message = "The MQTT server is not running yet, so packet tracing cannot be armed.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(argument))
            {
                result.Success = false;
                result.Message = "Usage: -mqttPacketTrace <clientId|off|status|remove clientId> [maxBytes=N] [durationSeconds=N]";
                return result;
            }

            var tokens = argument.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var options = ParseOptions(tokens, out var positional);
            // An argument made only of options, such as "maxBytes=512", leaves no positional
            // token, so the target is the empty string and reaches EnablePacketTrace below.
            var target = positional.Count > 0 ? positional[0] : string.Empty;

            // Keywords are matched before the target is treated as a client id, so a client
            // literally named "status", "off", "false" or "remove" cannot be traced from the
            // console.
            if (target.Equals("status", StringComparison.OrdinalIgnoreCase))
                return DescribeStatus(result);

            if (target.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                target.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                // The count is read before disabling, because afterwards the traced set is empty
                // and the message would always report zero.
                int count = _server.GetTracedClientIds().Count;

                _server.DisableAllPacketTraces();

                result.Success = true;
                result.Message = $"MQTT packet tracing disabled for {count} client(s).";
                return result;
            }

            if (target.Equals("remove", StringComparison.OrdinalIgnoreCase))
            {
                if (positional.Count < 2)
                {
                    result.Success = false;
                    result.Message = "Usage: -mqttPacketTrace remove <clientId>";
                    return result;
                }

                _server.DisablePacketTrace(positional[1]);

                result.Success = true;
                result.Message = "MQTT packet tracing removed for client '" + positional[1] + "'.";
                return result;
            }

            // The return value tells whether the client is connected right now; the trace is armed
            // either way and only the reply text differs.
            bool alreadyConnected = _server.EnablePacketTrace(target, options);
            string playgroundTopic = TraceTopicPrefix + "/" + target;

            result.Success = true;
            result.Message = !alreadyConnected
                ? $"Client '{target}' is not connected. The trace is armed and will capture from its CONNECT packet onwards, " +
                  $"publishing to {playgroundTopic}/In and {playgroundTopic}/Out."
                : $"Tracing MQTT packets of connected client '{target}' to {playgroundTopic}/In and {playgroundTopic}/Out " +
                  $"(first {options.MaxPacketBytes} bytes per packet, expires in {options.Duration?.TotalSeconds ?? 0} s).";

            return result;
        }

        /// <summary>
        /// Arms packet tracing for the client with the given id, regardless of its current connection state.
        /// A client that is not connected yet is traced from its CONNECT packet onwards once it connects.
        /// </summary>
        /// <param name="clientId">Identifier of the client to trace.</param>
        /// <param name="maxPacketBytes">Maximum number of bytes captured per packet.</param>
        /// <param name="durationSeconds">Duration of the trace in seconds.</param>
        public static object EnableTrace(string clientId, int? maxPacketBytes = null, int? durationSeconds = null)
        {
            if (_server == null) return new { Success = false, Message = "The MQTT server is not running yet." };
            if (string.IsNullOrWhiteSpace(clientId)) return new { Success = false, Message = "A client id is required." };

            // Unlike the console path, maxPacketBytes is passed through unchecked, so zero or
            // negative values reach MqttPacketTraceOptions unchanged. Duration is always clamped
            // to 1..3600 s.
            var options = new MqttPacketTraceOptions
            {
                MaxPacketBytes = maxPacketBytes ?? DefaultMaxPacketBytes,
                Duration = TimeSpan.FromSeconds(ClampDuration(durationSeconds ?? DefaultDurationSeconds))
            };

            bool alreadyConnected = _server.EnablePacketTrace(clientId, options);

            return new
            {
                Success = true,
                ClientId = clientId,
                AlreadyConnected = alreadyConnected,
                InboundTopic = $"{TraceTopicPrefix}/{clientId}/In",
                OutboundTopic = $"{TraceTopicPrefix}/{clientId}/Out",
                MaxPacketBytes = options.MaxPacketBytes,
                ExpiresAtUtc = (DateTime.UtcNow + options.Duration.Value).ToString("o")
            };
        }

        /// <summary>
        /// Removes the packet trace of the given client, or of all clients when
        /// "all" (or null) is passed.
        /// </summary>
        public static object DisableTrace(string clientId)
        {
            if (_server == null) return new { Success = false, Message = "The MQTT server is not running yet." };

            // Null, empty, whitespace and "all" (any case) all remove every trace rather than
            // failing.
            if (string.IsNullOrWhiteSpace(clientId) ||
                clientId.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                _server.DisableAllPacketTraces();
                return new { Success = true, Message = "All MQTT packet traces disabled." };
            }

            _server.DisablePacketTrace(clientId);
            return new { Success = true, Message = "MQTT packet trace disabled for client '" + clientId + "'." };
        }

        /// <summary>
        /// Returns the currently active trace selections.
        /// </summary>
        public static object GetTraceStatus()
        {
            if (_server == null) return new { Success = false, Message = "The MQTT server is not running yet." };

            var clientIds = _server.GetTracedClientIds();

            return new
            {
                Enabled = clientIds.Count > 0,
                Clients = clientIds.Select(clientId => new
                {
                    ClientId = clientId,
                    InboundTopic = $"{TraceTopicPrefix}/{clientId}/In",
                    OutboundTopic = $"{TraceTopicPrefix}/{clientId}/Out"
                }),
                DroppedRecords = _server.GetDroppedPacketTraceRecordCount()
            };
        }

        /// <summary>
        /// Keeps durations within 1..MaxDurationSeconds; zero or negative input still yields a
        /// one-second trace rather than none.
        /// </summary>
        private static int ClampDuration(int seconds)
        {
            return Math.Clamp(seconds, 1, MaxDurationSeconds);
        }

        private static CommandResult DescribeStatus(CommandResult result)
        {
            var clientIds = _server.GetTracedClientIds();

            if (clientIds.Count == 0)
            {
                result.Success = true;
                result.Message = "No MQTT packet traces are armed.";
            }
            else
            {
                result.Success = true;
                result.Message = $"Tracing MQTT packets of: {string.Join(", ", clientIds)}. Dropped records: {_server.GetDroppedPacketTraceRecordCount()}.";
            }

            return result;
        }

        private static Task OnPacketTracedAsync(PacketTracedEventArgs eventArgs)
        {
            var record = eventArgs.Record;
            // Trace records are themselves published to topics under this prefix; tracing those
            // publishes would produce new records without end. The match is ordinal and
            // prefix-only, so any topic starting with the prefix string is skipped, including ones
            // that merely extend the last segment.
            if (record.Topic != null && record.Topic.StartsWith(TraceTopicPrefix, StringComparison.Ordinal))
            {
                return Task.CompletedTask;
            }

            bool inbound = record.Direction == MqttPacketFlowDirection.Inbound;
            var payload = new
            {
                Timestamp = record.Timestamp.ToString("o", CultureInfo.InvariantCulture),
                record.ClientId,
                Direction = inbound ? "inbound" : "outbound",
                record.PacketType,
                record.Length,
                record.IsTruncated,
                record.Topic,
                QualityOfServiceLevel = (int?)record.QualityOfServiceLevel,
                record.PacketIdentifier,
                record.Retain,
                record.Dup,
                Base64 = record.RawBytes == null ? null : Convert.ToBase64String(record.RawBytes)
            };

            // One topic per client and direction, e.g. client "app" inbound goes to
            // {TraceTopicPrefix}/app/In. The client id is inserted as is, so an id containing '/'
            // adds topic levels.
            string playgroundTopic = $"{TraceTopicPrefix}/{record.ClientId}/{(inbound ? "In" : "Out")}";

            // Published at QoS 0 without retain: a record is lost if nobody is subscribed at that
            // moment, and a late subscriber sees no history.
            StationRuntime.SendPublishOfTopic(
                playgroundTopic,
                System.Text.Json.JsonSerializer.Serialize(payload),
                "PacketTraceRelay",
                0,
                false
            );

            return Task.CompletedTask;
        }

        private static MqttPacketTraceOptions ParseOptions(IEnumerable<string> tokens, out List<string> positional)
        {
            var options = new MqttPacketTraceOptions
            {
                MaxPacketBytes = DefaultMaxPacketBytes,
                Duration = TimeSpan.FromSeconds(DefaultDurationSeconds)
            };
            positional = new List<string>();

            foreach (var token in tokens)
            {
                int separator = token.IndexOf('=');
                // A token with no '=' or with '=' as its first character is treated as positional,
                // so "=5" becomes a client id candidate rather than an option.
                if (separator <= 0)
                {
                    positional.Add(token);
                    continue;
                }

                var key = token.Substring(0, separator);
                var value = token.Substring(separator + 1);

                // maxBytes must parse as a positive integer; "maxBytes=0" or "maxBytes=abc" falls
                // through and ends up as a positional token.
                if (key.Equals("maxBytes", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxBytes) &&
                    maxBytes > 0)
                {
                    options.MaxPacketBytes = maxBytes;
                    continue;
                }

                // Any parseable value is accepted here and clamped into 1..MaxDurationSeconds,
                // e.g. "durationSeconds=0" becomes 1 s and 99999 becomes 3600 s.
                if (key.Equals("durationSeconds", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var duration))
                {
                    options.Duration = TimeSpan.FromSeconds(ClampDuration(duration));
                    continue;
                }

                if (key.Equals("includeRawBytes", StringComparison.OrdinalIgnoreCase) &&
                    bool.TryParse(value, out var includeRaw))
                {
                    options.IncludeRawBytes = includeRaw;
                    continue;
                }

                // Option-shaped tokens with an unknown key or an unparseable value land here,
                // after the target. Only positional[0] (and positional[1] for "remove") is read,
                // so extra ones are ignored.
                positional.Add(token);
            }

            return options;
        }
    }

    public class StopwatchLogger
    {
        private readonly System.Diagnostics.Stopwatch _stopwatch;
        private readonly string _action;

        public StopwatchLogger(string action)
        {
            _action = action;
            _stopwatch = new System.Diagnostics.Stopwatch();
        }

        public void Start()
        {
            _stopwatch.Start();
        }

        public TimeSpan Elapsed => _stopwatch.Elapsed;
    }

    public static class Diagnostic
    {
        /// <summary>
        /// Keyed by a fresh Guid per event so concurrent events never share timing state. Entries
        /// are removed only by EndEventTrace; a trace that is never ended stays in the dictionary.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<Guid, EventTrace> _eventTraces = new ();

        /// <summary>
        /// Gates all console output of this class, including the exceptions swallowed below; when
        /// false, failures are silent.
        /// </summary>
        public static bool doDiagnostic = false;

        public static Guid GenerateEventTrace(string eventName)
        {
            var traceId = Guid.NewGuid();

            var eventTrace = new EventTrace(traceId, eventName);
             _eventTraces[traceId] = eventTrace;
            
            return traceId;
        }
        
        public static TalroTix.Commands.CommandResult ChangeDiagnostic(string doDiagnostic)
        {
            var result = new TalroTix.Commands.CommandResult();

            // bool.TryParse accepts "true"/"false" in any case with surrounding whitespace;
            // anything else leaves the current setting unchanged.
            if (bool.TryParse(doDiagnostic, out bool diagnosticValue))
            {
                Diagnostic.doDiagnostic = diagnosticValue; 

                result.Success = true;

                return result;
            }

            result.Success = false;
            result.Message = "Invalid diagnostic value";

            return result;
        }

        public static void Start(Guid traceId, string functionName)
        {
            try
            {
                // An unknown or already-ended trace id is ignored, so Start and Stop calls after
                // EndEventTrace do nothing.
                if (_eventTraces.TryGetValue(traceId, out var eventTrace))
                {
                    eventTrace.StartFunction(functionName);
                }
            }
            catch (Exception exception)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        public static void Stop(Guid traceId, string functionName)
        {
            try
            {
                if (_eventTraces.TryGetValue(traceId, out var eventTrace))
                {
                    eventTrace.StopFunction(functionName);
                }
            }
            catch (Exception exception)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        public static void EndEventTrace(Guid traceId)
        {
            try
            {
                // TryRemove makes ending idempotent: a second call with the same id finds nothing
                // and prints nothing.
                if (_eventTraces.TryRemove(traceId, out var eventTrace))
                {
                    eventTrace.EndEvent();
                }
            }
            catch (Exception exception)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        private class EventTrace
        {
            private readonly Guid _traceId;
            private readonly string _eventName;
            private readonly System.Diagnostics.Stopwatch _eventStopwatch;
            private readonly System.Collections.Concurrent.ConcurrentDictionary<string, StopwatchLogger> _functionLoggers;
            private TimeSpan _totalFunctionTime;

            public EventTrace(Guid traceId, string eventName)
            {
                _traceId = traceId;
                _eventName = eventName;
                _eventStopwatch = System.Diagnostics.Stopwatch.StartNew();
                _functionLoggers = new System.Collections.Concurrent.ConcurrentDictionary<string, StopwatchLogger>();
                _totalFunctionTime = TimeSpan.Zero;
            }

            public void StartFunction(string functionName)
            {
                try
                {
                    var functionLogger = new StopwatchLogger(functionName);
                    // Only one timer per function name can run at a time; a second Start with the
                    // same name before its Stop is dropped and the first start time is kept.
                    if (_functionLoggers.TryAdd(functionName, functionLogger))
                    {
                        functionLogger.Start();
                    }
                }
                catch (Exception exception)
                {
                    if (doDiagnostic)
                    {
                        Console.WriteLine(exception);
                    }
                }
            }

            public void StopFunction(string functionName)
            {
                try
                {
                    // Removing the logger lets the same function name be timed again later; a Stop
                    // with no matching Start is ignored.
                    if (_functionLoggers.TryRemove(functionName, out var functionLogger))
                    {
                        functionLogger.Stop();
                        // Accumulated across all stopped functions of this event.
                        _totalFunctionTime += functionLogger.Elapsed;
                    }
                }
                catch (Exception exception)
                {
                    if (doDiagnostic)
                    {
                        Console.WriteLine(exception);
                    }
                }
            }

            public void EndEvent()
            {
                _eventStopwatch.Stop();

                if (doDiagnostic)
                {
                    Console.WriteLine($"Event '{_eventName}':");
                    // The start is always printed as zero because the event stopwatch begins at
                    // construction; only the elapsed time is informative.
                    Console.WriteLine($"Total time -> start: {TimeSpan.Zero}, ended: {_eventStopwatch.Elapsed}");
                }
            }
        }
    }
}
