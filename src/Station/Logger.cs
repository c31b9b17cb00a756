/*
 * Sends application log entries to Serilog with a category, name, outcome and description attached
 * as properties, and keeps a shared list of trace points that forward matching events elsewhere.
 * AddTracePointCommand turns a comma-separated key=value string into a TracePoint whose predicate
 * tests level, message text and property strings, and AddTracePoint stores it under a lock on the
 * list. When TracePointSink is registered with Serilog, each event reaches Emit, which prunes
 * expired entries, copies the list under the same lock, tests each predicate and formats each
 * match as JSON. Each formatted match goes to StationRuntime.SendTracePointData on the trace
 * point's prefixed topic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.Commands;
using Serilog;

namespace TalroTix.Station
{
    /// <summary>
    /// The logging methods finish their work synchronously and return an already completed task, so
    /// awaiting them adds no delay. The trace-point methods share one list that every member reads
    /// or changes only under a lock on it.
    /// </summary>
    public static class Logger
    {
        
        /// <summary>
        /// Map turns Debug, Warning, Error and Fatal into the Serilog level of the same name;
        /// Information and any unnamed numeric value both become Information.
        /// </summary>
        public enum Level { Information, Warning, Error, Fatal, Debug }
        public enum Category { Event, Action }
        public enum Outcome { Success, Fail }

        /// <summary>Without a message template the description is the message.</summary>
        public static Task LogEventAsync(Level level, Outcome outcome, string name, string description, string messageTemplate = null, params object[] args)
        {
            // With messageTemplate null the description doubles as the Serilog template, so any
            // braces in it are read as template placeholders.
            LogCore(level, "Event", outcome, name, description, messageTemplate ?? description, args);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike LogEventAsync there is no fallback: a null template is logged as an empty message
        /// by LogCore.
        /// </summary>
        public static Task LogActionAsync(Level level, Outcome outcome, string name, string description, string messageTemplate, params object[] args)
        {
            LogCore(level, "Action", outcome, name, description, messageTemplate, args);
            return Task.CompletedTask;
        }

        public static Task LogEventWithFieldsAsync(Level level, Outcome outcome, string name, string description, params (string Key, object Value)[] fields)
        {
            // The description serves as both the property and the template, and no positional
            // arguments are passed, so values reach the event only through fields.
            LogCore(level, "Event", outcome, name, description, description, Array.Empty<object>(), fields);
            return Task.CompletedTask;
        }

        public static Task LogEventWithFieldsAsync(Level level, Outcome outcome, string name, string description, Exception exception, params (string Key, object Value)[] fields)
        {
            // Same as the overload above, except that the exception travels with the event to
            // every sink.
            LogCore(level, "Event", outcome, name, description, description, Array.Empty<object>(), fields, exception);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each ForContext call returns a new logger carrying one more property, so the variable is
        /// reassigned rather than mutated.
        /// </summary>
        private static void LogCore(Level level, string category, Outcome outcome, string name, string description, string messageTemplate, object[] args, (string Key, object Value)[]? fields = null, Exception? exception = null)
        {
            try
            {
                var logger = Serilog.Log.ForContext("category", category)
                    .ForContext("name", name)
                    .ForContext("outcome", outcome.ToString())
                    .ForContext("description", description);

                // Fields are added one by one after the fixed properties, so each key becomes a
                // separate event property, for example ("door", 3) gives door=3.
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        logger = logger.ForContext(field.Key, field.Value);
                    }
                }

                if (exception != null)
                {
                    // Null template and argument arrays are replaced with empty ones before the
                    // write.
                    logger.Write(Map(level), exception, messageTemplate ?? string.Empty, args ?? Array.Empty<object>());
                }
                else
                {
                    logger.Write(Map(level), messageTemplate ?? string.Empty, args ?? Array.Empty<object>());
                }
            }
            catch (Exception ex)
            {
                // An exception thrown while building or writing the entry is logged once more
                // through the static Serilog logger, so it does not reach the caller.
                Serilog.Log.Error(ex, "An exception occurred while logging a message");
            }
        }

        private static Serilog.Events.LogEventLevel Map(Level level) => level switch
        {
            Level.Warning => Serilog.Events.LogEventLevel.Warning,
            Level.Error => Serilog.Events.LogEventLevel.Error,
            Level.Fatal => Serilog.Events.LogEventLevel.Fatal,
            Level.Debug => Serilog.Events.LogEventLevel.Debug,
            _ => Serilog.Events.LogEventLevel.Information
        };
        
        /// <summary>
        /// A plain shared list: commands and TracePointSink.Emit both change it, always under a
        /// lock on the list itself.
        /// </summary>
        public static List<TracePoint> tracePoints = new List<TracePoint>();

        public static string ListTracePoints()
        {
            // The lock is held across the whole loop, so the listing reflects one consistent state
            // of the list.
            lock (tracePoints)
            {
                if (!tracePoints.Any())
                {
                    return "No active trace points.";
                }

                System.Text.StringBuilder tracePointStrings = new System.Text.StringBuilder();
                tracePointStrings.AppendLine("Active Trace Points:");

                foreach (var tracePoint in tracePoints)
                {
                    tracePointStrings.AppendLine($"Topic: {tracePoint.MqttTopic}, Level: {tracePoint.LogLevel}, Format: {tracePoint.Format}, Expires: {tracePoint.ExpiryUtc}");
                }

                return tracePointStrings.ToString();
            }
        }

        public static string RemoveAllTracePoints()
        {
            lock (tracePoints)
            {
                tracePoints.Clear();
            }
            return "All trace points have been removed.";
        }

        /// <summary>
        /// Topic matching ignores case here, so "Door" removes a trace point added as "door", and
        /// every match is removed.
        /// </summary>
        public static string RemoveTracePoint(string mqttTopic)
        {
            int removedCount;
            lock (tracePoints)
            {
                removedCount = tracePoints.RemoveAll(tp => tp.MqttTopic.Equals(mqttTopic, StringComparison.OrdinalIgnoreCase));
            }
            if (removedCount > 0)
            {
                return $"Removed trace point(s) for topic {mqttTopic}.";
            }
            return $"No trace point found for topic {mqttTopic}.";
        }

        public static void AddTracePoint(TracePoint tracePoint)
        {
            // Replacement compares topics with ==, which is case-sensitive, so at most one trace
            // point per exact topic remains after the add.
            lock (tracePoints)
            {
                // Replace any trace point with the same topic
                tracePoints.RemoveAll(tp => tp.MqttTopic == tracePoint.MqttTopic);

                // Add the new trace point
                tracePoints.Add(tracePoint);
            }
        }
        
        /// <summary>
        /// The argument is a comma-separated list of key=value pairs, for example
        /// "topic=door,level=warn,lifetime=60". That example gives topic door, Warning only, and an
        /// expiry 60 seconds from now.
        /// </summary>
        public static CommandResult AddTracePointCommand(string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                return new CommandResult
                {
                    Success = false,
                    Message = "AddTrace command is empty or null. The command was not executed due to a lack of input."
                };
            }

            try
            {
                // Values cannot contain commas or equals signs: a pair such as "x=a=b" splits into
                // three parts and is skipped by the length check below.
                var parameters = argument.Split(',');
                var matchConditions = new List<Func<LogContext, bool>>();
                string topic = "";
                Serilog.Events.LogEventLevel? level = null;
                // The default lifetime is 1000 seconds from now; an unparsable lifetime or expires
                // value keeps this default instead of failing.
                DateTime expiry = DateTime.UtcNow.AddSeconds(1000);
                TracePoint.LogFormat format = TracePoint.LogFormat.CompactJson;

                foreach (var param in parameters)
                {
                    var keyValue = param.Split('=');
                    if (keyValue.Length != 2) continue;

                    // Keys are trimmed and lowercased, so "Topic" and " topic " both select the
                    // topic case; values keep their case.
                    var key = keyValue[0].Trim().ToLowerInvariant();
                    var value = keyValue[1].Trim();
                    
                    switch (key)
                    {
                        case "topic":
                            topic = value;
                            break;
                        case "level":
                            // An unknown level is the only parse failure that rejects the whole
                            // command; an unknown format silently keeps CompactJson.
                            if (!TryParseTraceLevel(value, out var parsedLevel))
                            {
                                return new CommandResult
                                {
                                    Success = false,
                                    Message = $"Unknown trace level '{value}'. Use Verbose, Debug, Information, Warning, Error or Fatal (Critical)."
                                };
                            }
                            level = parsedLevel;
                            break;
                        case "lifetime":
                        case "expires":
                            if (int.TryParse(value, out int seconds))
                                expiry = DateTime.UtcNow.AddSeconds(seconds);
                            break;
                        case "messagecontains":
                            // Message matching is case-sensitive and runs against the rendered
                            // message.
                            matchConditions.Add(context => context.Message.Contains(value));
                            break;
                        case "format":
                            if (Enum.TryParse<TracePoint.LogFormat>(value, ignoreCase: true, out var parsedFormat))
                                format = parsedFormat;
                            break;
                        // The key itself is ignored here: the value is searched for in each
                        // "Key=Value" string that Emit builds, so "user=bob" also matches an event
                        // with a property named owner whose value contains bob.
                        default:
                            // Unrecognized keys match the value against the event's properties
                            matchConditions.Add(context => context.Args.Any(arg => arg.ToString().Contains(value)));
                            break;
                    }
                }
                
                // When no level is given, the stored LogLevel reads Information, yet the predicate
                // below accepts every level because capturedLevel stays null.
                var capturedLevel = level;

                // An empty topic is accepted; it then publishes on the bare prefix. All conditions
                // must hold, and with none given every event matches.
                var tracePoint = new TracePoint
                {
                    LogLevel = level ?? Serilog.Events.LogEventLevel.Information,
                    ExpiryUtc = expiry,
                    MqttTopic = topic,
                    Format = format,
                    MatchCondition = context => (!capturedLevel.HasValue || context.Level == capturedLevel.Value)
                                                && matchConditions.All(condition => condition(context))
                };
                AddTracePoint(tracePoint);
                
                return new CommandResult
                {
                    Success = true,
                    Message = $"Added Log trace point for {topic}🔭"
                };
            }
            catch (Exception ex)
            {
                return new CommandResult
                {
                    Success = false,
                    Message = $"An error occurred while processing the AddTrace command. Exception: {ex.Message}💔"
                };
            }
        }

        /// <summary>
        /// トレースポイントのレベル名を解釈する。Serilog に無い "Critical" は Fatal に、
        /// "Trace" は Verbose、"Info"/"Warn" はそれぞれ Information/Warning に写像する。
        /// </summary>
        internal static bool TryParseTraceLevel(string? value, out Serilog.Events.LogEventLevel level)
        {
            // The short and extra names are checked first because Enum.TryParse would reject them.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "critical": level = Serilog.Events.LogEventLevel.Fatal; return true;
                case "trace":    level = Serilog.Events.LogEventLevel.Verbose; return true;
                case "info":     level = Serilog.Events.LogEventLevel.Information; return true;
                case "warn":     level = Serilog.Events.LogEventLevel.Warning; return true;
            }

            // Enum.TryParse also accepts numeric strings, so "3" parses as Warning. IsDefined then
            // rejects numbers outside the enum, such as "9".
            if (Enum.TryParse(value, ignoreCase: true, out level))
            {
                return Enum.IsDefined(typeof(Serilog.Events.LogEventLevel), level);
            }
            return false;
        }

        /// <summary>
        /// A trace point expires only once its expiry time is strictly before the current UTC time.
        /// </summary>
        public static void CheckAndRemoveExpiredTracePoints()
        {
            lock (tracePoints)
            {
                tracePoints.RemoveAll(tp => tp.ExpiryUtc < DateTime.UtcNow);
            }
        }
    }

    public class TracePoint
    {
        /// <summary>
        /// MqttTopicToPublish adds this fixed prefix to the stored topic, so topic door is
        /// published under the prefix followed by door.
        /// </summary>
        private const string Prefix = "$SYS/Calrorel/Log/Traces/";
        private string _mqttTopic;

        public LogFormat Format { get; set; }

        public enum LogFormat
        {
            CompactJson,
            Verbose,
            CalrorelHub
        }
        public Serilog.Events.LogEventLevel LogLevel { get; set; }

        public string MqttTopic
        {
          
            get => _mqttTopic;
            set => _mqttTopic = value;
        }
        public string MqttTopicToPublish
        {
            get => Prefix+_mqttTopic;

        }
        public DateTime ExpiryUtc { get; set; }

        /// <summary>
        /// Emit calls this for every event while the trace point is present;
        /// CheckAndRemoveExpiredTracePoints uses only ExpiryUtc, so LogLevel plays no part in
        /// filtering.
        /// </summary>
        public Func<LogContext, bool> MatchCondition { get; set; }
    }

    public class LogContext
    {
        public Serilog.Events.LogEventLevel Level { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Emit fills this with strings of the form Key=Value, where string property values appear
        /// in quotes as Serilog renders them.
        /// </summary>
        public object[] Args { get; set; }
    }
    
     /// <summary>
     /// The three formatters are created once per sink and shared by all trace points, chosen per
     /// match by the trace point's Format.
     /// </summary>
     public class TracePointSink : Serilog.Core.ILogEventSink
    {
        private readonly Serilog.Formatting.ITextFormatter _compactFormatter = new Serilog.Formatting.Compact.CompactJsonFormatter();
        private readonly Serilog.Formatting.ITextFormatter _verboseFormatter = new Serilog.Formatting.Json.JsonFormatter(renderMessage: true);
        private readonly Serilog.Formatting.ITextFormatter _calrorelHubFormatter = new HubJsonFormat();
        
        public void Emit(Serilog.Events.LogEvent logEvent)
        {
            List<TracePoint> snapshot;
            // The count check and the pruning share one lock; the nested lock taken in
            // CheckAndRemoveExpiredTracePoints is re-entered on the same thread.
            lock (Logger.tracePoints)
            {
                if (Logger.tracePoints.Count == 0) return;
                Logger.CheckAndRemoveExpiredTracePoints();
                // Matching, formatting and publishing run on this copy outside the lock, so
                // commands can change the list meanwhile; a removed trace point may still receive
                // the event being processed.
                snapshot = Logger.tracePoints.ToList();
            }
            
            // The context is rebuilt for each trace point, so the message is rendered once per
            // trace point.
            foreach (var tracePoint in snapshot)
            {
                // Create a LogContext from the LogEvent
                var context = new LogContext
                {
                    Level = logEvent.Level,
                    Message = logEvent.RenderMessage(),
                    // Extract properties and convert them into a user-friendly format
                    Args = logEvent.Properties.Select(p => $"{p.Key}={p.Value}").ToArray()
                };

                // Check the match condition
                if (tracePoint.MatchCondition(context))
                {
                    // Each match gets its own writer, so one trace point's output never mixes with
                    // another's.
                    var writer = new StringWriter();
                    
                    Serilog.Formatting.ITextFormatter formatter;

                    switch (tracePoint.Format)
                    {
                        case TracePoint.LogFormat.CompactJson:
                            formatter = _compactFormatter;
                            break;
                        case TracePoint.LogFormat.Verbose:
                            formatter = _verboseFormatter;
                            break;
                        case TracePoint.LogFormat.CalrorelHub:
                            formatter = _calrorelHubFormatter;
                            break;
                        default:
                            formatter = _compactFormatter; // Default to compact JSON if unspecified
                            break;
                    }
                    
                    formatter.Format(logEvent, writer);
                    var formattedLog = writer.ToString();

                    // Publish the log on the trace point's topic
                    StationRuntime.SendTracePointData(formattedLog, tracePoint.MqttTopicToPublish);
                }
            }
        }
    }
     /// <summary>
     /// The output is a single-line JSON object holding the timestamp, the level name and a nested
     /// Message object.
     /// </summary>
     public class HubJsonFormat : Serilog.Formatting.ITextFormatter
     {
         public void Format(Serilog.Events.LogEvent logEvent, TextWriter output)
         {
             using (var writer = new Newtonsoft.Json.JsonTextWriter(output))
             {
                 writer.Formatting = Newtonsoft.Json.Formatting.None;
                 writer.WriteStartObject();

                 writer.WritePropertyName("Timestamp");
                 writer.WriteValue(logEvent.Timestamp);
                 writer.WritePropertyName("Level");
                 writer.WriteValue(logEvent.Level.ToString());
                 writer.WritePropertyName("Message");
                 writer.WriteStartObject();
                 writer.WritePropertyName("MessageText");

                 // The raw template text is written, not the rendered message, so placeholders
                 // such as {Door} remain in MessageText.
                 writer.WriteValue(logEvent.MessageTemplate.Text);

                 // The structured log properties sit beside the message text.
                 if (logEvent.Properties.Count > 0)
                 {
                     // Each property becomes a string field inside the Message object next to
                     // MessageText, using the value's Serilog text form.
                     foreach (var property in logEvent.Properties)
                     {
                         writer.WritePropertyName(property.Key);
                         writer.WriteValue(property.Value.ToString());
                     }
                 }

                 writer.WriteEndObject();
                 writer.WriteEndObject();
             }
         }
     }

}
