using System.Collections.Concurrent;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.Station;

namespace TalroTix.Helpers
{
    /// <summary>
    /// One write (PUBLISH or KEEP) made by a traced action run, as listed in its trace.
    /// </summary>
    public sealed class TracePublishRecord
    {
        public string topic { get; set; } = "";
        public string payload { get; set; } = "";
    }

    /// <summary>
    /// Per-action observability: the last error of every action and model (published on
    /// <c>$SYS/Calrorel/Actions/{name}/Error</c>, retained) and, for armed actions, one trace per run
    /// (published on <c>$SYS/Calrorel/Actions/{name}/Trace</c>).
    ///
    /// Arming is explicit: the <c>-actionTrace</c> command (an action name, <c>all</c>, <c>off</c>,
    /// <c>remove name</c>, <c>status</c>), or a force-arm held for one run (-runAction).
    /// </summary>
    public static class ActionTracer
    {
        private const string TopicPrefix = "$SYS/Calrorel/Actions";
        private const string ClientId = "HelgaTorvinActionTrace";
        // Bounds the traces kept for GetRecentTrace; the oldest go first.
        private const int MaxRecentTraces = 64;
        private const int MaxErrorMessageChars = 4096;

        private static readonly ConcurrentDictionary<string, byte> _traced = new(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, int> _forceArmed = new(StringComparer.Ordinal);
        private static volatile bool _traceAll;

        private static readonly ConcurrentDictionary<string, ActionErrorRecord> _lastErrors = new(StringComparer.Ordinal);

        private static readonly ConcurrentDictionary<Guid, string> _recentTraces = new();
        private static readonly ConcurrentQueue<Guid> _recentOrder = new();

        /// <summary>The last failure of one action or model.</summary>
        public sealed class ActionErrorRecord
        {
            public string action { get; set; } = "";
            public string message { get; set; } = "";
            public string? exceptionType { get; set; }
            public string? topic { get; set; }
            public string? clientId { get; set; }
            public int? lotLine { get; set; }
            public string timestamp { get; set; } = "";
        }

        /// -actionTrace actionName        -> trace that action
        /// -actionTrace all               -> trace every action
        /// -actionTrace off               -> stop all tracing
        /// -actionTrace remove actionName -> stop tracing that action
        /// -actionTrace status            -> which actions are traced
        public static CommandResult ChangeTrace(string? argument)
        {
            var commandResult = new CommandResult();
            if (string.IsNullOrWhiteSpace(argument))
            {
                commandResult.Success = false;
                commandResult.Message = "Usage: -actionTrace <actionName|all|off|status|remove actionName>";
                return commandResult;
            }

            var tokens = argument.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var target = tokens[0];

            if (target.Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                commandResult.Success = true;
                commandResult.Message = _traceAll
                    ? "Tracing all actions."
                    : _traced.IsEmpty
                        ? "No action traces are armed."
                        : $"Tracing actions: {string.Join(", ", _traced.Keys.OrderBy(k => k, StringComparer.Ordinal))}.";
                return commandResult;
            }

            if (target.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                target.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                _traceAll = false;
                _traced.Clear();
                commandResult.Success = true;
                commandResult.Message = "Action tracing disabled.";
                return commandResult;
            }

            if (target.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                _traceAll = true;
                commandResult.Success = true;
                commandResult.Message = $"Tracing all actions to {TopicPrefix}/<action>/Trace.";
                return commandResult;
            }

            if (target.Equals("remove", StringComparison.OrdinalIgnoreCase))
            {
                if (tokens.Length < 2)
                {
                    commandResult.Success = false;
                    commandResult.Message = "Usage: -actionTrace remove <actionName>";
                    return commandResult;
                }

                _traced.TryRemove(tokens[1], out _);
                commandResult.Success = true;
                commandResult.Message = $"Action tracing removed for '{tokens[1]}'.";
                return commandResult;
            }

            _traced[target] = 0;
            commandResult.Success = true;
            commandResult.EntityName = target;
            commandResult.Message = $"Tracing action '{target}' to {TopicPrefix}/{target}/Trace.";
            return commandResult;
        }

        public static bool ShouldTrace(string actionName)
        {
            if (string.IsNullOrEmpty(actionName))
                return false;
            return _traceAll || _traced.ContainsKey(actionName) ||
                   (_forceArmed.TryGetValue(actionName, out var count) && count > 0);
        }

        /// <summary>Arms the trace of one action until the matching <see cref="ReleaseForceArm"/>;
        /// nested holders count up.</summary>
        public static void AcquireForceArm(string actionName)
        {
            _forceArmed.AddOrUpdate(actionName, 1, (_, count) => count + 1);
        }

        public static void ReleaseForceArm(string actionName)
        {
            var count = _forceArmed.AddOrUpdate(actionName, 0, (_, c) => Math.Max(0, c - 1));
            if (count == 0)
                _forceArmed.TryRemove(new KeyValuePair<string, int>(actionName, 0));
        }

        /// <summary>Records the failure of a run and publishes it retained on the action's Error topic.</summary>
        public static void RecordError(string actionName, string message, string? topic, string? clientId,
            Exception? exception = null, int? lotLine = null)
        {
            if (string.IsNullOrEmpty(actionName))
                return;

            var record = new ActionErrorRecord
            {
                action = actionName,
                message = TruncateForTrace(message ?? "", MaxErrorMessageChars),
                exceptionType = exception?.GetType().Name,
                topic = topic,
                clientId = clientId,
                lotLine = lotLine is > 0 ? lotLine : null,
                timestamp = DateTime.UtcNow.ToString("o")
            };
            _lastErrors[actionName] = record;

            try
            {
                StationRuntime.SendPublishOfTopic($"{TopicPrefix}/{actionName}/Error",
                    JsonSerializer.Serialize(record), ClientId, 0, retain: true);
            }
            catch
            {
                // Reporting an error never fails the run that had it.
            }
        }

        /// <summary>Forgets the last error of a successful run and retracts its retained Error topic.</summary>
        public static void ClearError(string actionName)
        {
            if (string.IsNullOrEmpty(actionName) || !_lastErrors.TryRemove(actionName, out _))
                return;
            EntitySysTopics.Retract("Actions", actionName + "/Error");
        }

        /// <summary>The last error of the action as JSON, or null when its last run succeeded.</summary>
        public static string? GetLastError(string actionName)
        {
            return _lastErrors.TryGetValue(actionName, out var record) ? JsonSerializer.Serialize(record) : null;
        }

        /// <summary>The recorded errors as <c>{ count, errors: [...] }</c>: of one action, or of all when
        /// <paramref name="actionName"/> is null or empty.</summary>
        public static object GetAllErrors(string? actionName)
        {
            var errors = string.IsNullOrEmpty(actionName)
                ? _lastErrors.Values.OrderBy(r => r.action, StringComparer.Ordinal).ToList()
                : _lastErrors.TryGetValue(actionName, out var record) ? new List<ActionErrorRecord> { record } : new List<ActionErrorRecord>();
            return new { count = errors.Count, errors };
        }

        /// <summary>Publishes the trace of one run and keeps it for <see cref="GetRecentTrace"/>.</summary>
        public static void PublishTrace(string actionName, Guid guid, string? triggeredTopic, string? fromPayload,
            string? clientId, long durationMs, DateTime startedUtc, DateTime endedUtc,
            List<TracePublishRecord>? published, bool success, string? error = null)
        {
            var trace = new
            {
                action = actionName,
                guid = guid.ToString(),
                result = success ? "success" : "error",
                error,
                trigger = new { topic = triggeredTopic, payload = fromPayload, clientId },
                timing = new
                {
                    started = startedUtc.ToString("o"),
                    ended = endedUtc.ToString("o"),
                    durationMs
                },
                published = published ?? new List<TracePublishRecord>()
            };
            var json = JsonSerializer.Serialize(trace);

            if (guid != Guid.Empty)
            {
                _recentTraces[guid] = json;
                _recentOrder.Enqueue(guid);
                while (_recentOrder.Count > MaxRecentTraces && _recentOrder.TryDequeue(out var old))
                    _recentTraces.TryRemove(old, out _);
            }

            try
            {
                StationRuntime.SendPublishOfTopic($"{TopicPrefix}/{actionName}/Trace", json, ClientId);
            }
            catch
            {
                // A trace that cannot be published is still kept for GetRecentTrace.
            }
        }

        /// <summary>The trace JSON of a recent run, or null when none was captured.</summary>
        public static string? GetRecentTrace(Guid guid)
        {
            return _recentTraces.TryGetValue(guid, out var json) ? json : null;
        }

        /// <summary>Cuts a payload to at most <paramref name="maxChars"/> characters, marking the cut.</summary>
        public static string TruncateForTrace(string? payload, int maxChars)
        {
            payload ??= "";
            if (maxChars <= 0)
                return "";
            if (payload.Length <= maxChars)
                return payload;
            return payload[..maxChars] + $"...[truncated, {payload.Length} chars]";
        }
    }
}
