/*
 * Gates MQTT publishes by checking each payload against the PublishPayload rules that match its
 * topic. Evaluate collects the matching rules and denies an oversize payload before parsing it. It
 * then runs the rules in order, each either as a compiled script or through its payload model
 * name, and the first failure denies the publish, is audited and is recorded on the route if a
 * route sent it. PublishPayloadContext holds one publish: a pooled copy of the bytes, JSON parsed
 * once on demand, and model results cached across rules. Missing-model errors are logged once per
 * rule and model, and other warnings are rate-limited per key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Telemetry;
using TalroTix.Users;
using static TalroTix.Station.Logger;

namespace TalroTix.Rules
{
    /// <summary>
    /// Thrown by PayloadIs when the named model cannot be found; DenyReasonOf maps it to
    /// MissingModel and TryValidate catches it.
    /// </summary>
    public sealed class PublishPayloadMissingModelException : Exception
    {
        public string ModelName { get; }

        public PublishPayloadMissingModelException(string modelName)
            : base($"PAYLOAD IS {modelName}: model '{modelName}' is not deployed; the publish is denied until it is.")
        {
            ModelName = modelName;
        }
    }

    public sealed class PublishPayloadContext : IDisposable
    {
        /// <summary>
        /// Bounds nesting at 64 levels; a deeper document makes Parse throw a JsonException, which
        /// GetData treats as bad JSON.
        /// </summary>
        private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 64 };
        /// <summary>
        /// Static, so it is shared by every context and thread; keys are rule name, a \x1 separator
        /// and model name, the byte value is unused, and the dictionary acts as a set.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> MissingModelLogged = new(StringComparer.Ordinal);

        /// <summary>
        /// The rented array may be longer than the payload, so only the first _length bytes are
        /// data; it stays null for an empty payload.
        /// </summary>
        private byte[] _rented;
        private readonly int _length;
        private string _text;
        private JsonDocument _document;
        private bool _parsed;
        private bool _badJson;
        private Dictionary<string, object> _data;
        /// <summary>
        /// Caches PayloadIs results for this publish, so several rules or script calls naming the
        /// same model validate the payload only once.
        /// </summary>
        private List<(string modelName, bool passed, PublishPayloadDenyReason reason)> _results;

        public string CurrentRuleName { get; set; } = "";

        /// <summary>
        /// The span cannot be kept past the constructor, so the bytes are copied into a pooled
        /// buffer; the caller must Dispose the context to return it.
        /// </summary>
        public PublishPayloadContext(string topic, ReadOnlySpan<byte> payload, string clientId)
        {
            Topic = topic;
            ClientId = clientId;
            _length = payload.Length;
            if (_length > 0)
            {
                _rented = System.Buffers.ArrayPool<byte>.Shared.Rent(_length);
                payload.CopyTo(_rented);
            }
        }

        public string Topic { get; }

        public string ClientId { get; }

        public PublishPayloadDenyReason LastFailure { get; set; }

        public Exception RuleError { get; private set; }

        public bool HandlerRan { get; private set; }

        /// <summary>
        /// Clears per-rule state so a failure or error from an earlier rule is not blamed on the
        /// next one; parsed data and cached model results are kept across rules.
        /// </summary>
        public void BeginRule(string ruleName)
        {
            CurrentRuleName = ruleName ?? "";
            LastFailure = PublishPayloadDenyReason.None;
            RuleError = null;
            HandlerRan = false;
        }

        public void NoteRuleError(Exception ex) => RuleError = ex;

        public void NoteHandlerRan() => HandlerRan = true;

        /// <summary>
        /// Decoded lazily on first use and cached; an empty payload gives an empty string without
        /// touching the buffer.
        /// </summary>
        public string Text => _text ??= _length == 0
            ? ""
            : Encoding.UTF8.GetString(_rented, 0, _length);

        /// <summary>
        /// A cached result is returned first, and a cached failure restores its reason into
        /// LastFailure. Otherwise the model is looked up, a missing model throws, and the payload
        /// is parsed and validated, with the outcome cached.
        /// </summary>
        public bool PayloadIs(string modelName)
        {
            if (_results != null)
            {
                for (int i = 0; i < _results.Count; i++)
                {
                    if (string.Equals(_results[i].modelName, modelName, StringComparison.Ordinal))
                    {
                        if (!_results[i].passed)
                            LastFailure = _results[i].reason;
                        return _results[i].passed;
                    }
                }
            }

            ModelProvider model = ModelHandler.FindModelByName(modelName);
            if (model == null)
            {
                // The \x1 separator keeps rule "a" with model "bc" distinct from rule "ab" with
                // model "c".
                string logKey = CurrentRuleName + "\x1" + modelName;
                LastFailure = PublishPayloadDenyReason.MissingModel;
                // TryAdd succeeds only the first time for this key, so repeated publishes log the
                // missing model once rather than on every message.
                if (MissingModelLogged.TryAdd(logKey, 0))
                    Station.Logger.LogEventAsync(Level.Error, Outcome.Fail, "PublishPayload",
                        $"PublishPayload rule '{CurrentRuleName}' names model '{modelName}', which is not deployed. " +
                        "Matching publishes are denied until the model is added.",
                        "Rule: {RuleName}, Model: {ModelName}", CurrentRuleName, modelName);
                // A missing model is not added to _results, so every call looks the model up again
                // and a newly deployed model takes effect at once.
                throw new PublishPayloadMissingModelException(modelName);
            }
            // The IsEmpty check skips building the key on the usual path where nothing was logged;
            // removing the key re-arms the error log if the model disappears later.
            if (!MissingModelLogged.IsEmpty)
                MissingModelLogged.TryRemove(CurrentRuleName + "\x1" + modelName, out _);

            PublishPayloadDenyReason reason = PublishPayloadDenyReason.None;
            bool passed;
            // Null here means the payload failed to parse, was not a JSON object, or repeated a
            // property name.
            Dictionary<string, object> data = GetData();
            if (data == null)
            {
                passed = false;
                reason = PublishPayloadDenyReason.BadJson;
            }
            else if (ModelPayloadValidator.TryValidate(model, data, ModelValidateMode.PayloadIs, out ModelConstraintException ex))
            {
                passed = true;
            }
            else
            {
                passed = false;
                // A regex timeout is recognised only from the exception message text; any other
                // failure, including a null exception, counts as a constraint failure.
                reason = ex != null && ex.Message.Contains("regex timeout", StringComparison.OrdinalIgnoreCase)
                    ? PublishPayloadDenyReason.RegexTimeout
                    : PublishPayloadDenyReason.Constraint;
            }

            (_results ??= new List<(string, bool, PublishPayloadDenyReason)>(2)).Add((modelName, passed, reason));
            if (!passed)
                LastFailure = reason;
            return passed;
        }

        /// <summary>
        /// Parses at most once per context; _parsed is set before parsing so a failure is cached
        /// too and later calls return null at once. An empty payload is treated as an empty object,
        /// not as bad JSON.
        /// </summary>
        internal Dictionary<string, object> GetData()
        {
            if (_parsed)
                return _badJson ? null : _data;
            _parsed = true;

            if (_length == 0)
            {
                _data = new Dictionary<string, object>(0, StringComparer.Ordinal);
                return _data;
            }

            try
            {
                // The document is kept in a field because the JsonElement values placed in the
                // dictionary are only valid while it is undisposed.
                _document = JsonDocument.Parse(new ReadOnlyMemory<byte>(_rented, 0, _length), DocumentOptions);
                JsonElement root = _document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    _badJson = true;
                    return null;
                }

                var dict = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (JsonProperty property in root.EnumerateObject())
                {
                    // JSON null becomes a C# null; every other value stays a JsonElement and is
                    // not converted.
                    object value = property.Value.ValueKind == JsonValueKind.Null ? null : property.Value;
                    // A repeated property name rejects the whole payload instead of letting the
                    // last value win, so {"a":1,"a":2} gives null.
                    if (!dict.TryAdd(property.Name, value))
                    {
                        _badJson = true;
                        return null;
                    }
                }

                _data = dict;
                return _data;
            }
            catch (JsonException)
            {
                _badJson = true;
                return null;
            }
            catch (ArgumentException)
            {
                _badJson = true;
                return null;
            }
        }

        /// <summary>
        /// Disposes the document before returning the buffer; after this the JsonElement values in
        /// the data are no longer usable.
        /// </summary>
        public void Dispose()
        {
            _document?.Dispose();
            _document = null;
            if (_rented != null)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(_rented);
                _rented = null;
            }
        }
    }

    public static class PublishPayloadGate
    {
        /// <summary>
        /// 262144 bytes is 256 KiB; the absolute cap below is 16 MiB.
        /// </summary>
        public const int DefaultMaxPayloadBytes = 262144;

        public const int AbsoluteMaxPayloadBytes = 16777216;

        public const string DenySenderClientId = "AC_PublishPayloadDeny";

        private static int? _cachedMaxBytes;

        /// <summary>
        /// The environment variable is read on first use and the result cached until
        /// ResetMaxPayloadBytesCache clears it.
        /// </summary>
        public static int MaxPayloadBytes => _cachedMaxBytes ?? (_cachedMaxBytes = ResolveMaxPayloadBytes(
            Environment.GetEnvironmentVariable("CALROREL_PUBLISH_PAYLOAD_MAX_BYTES"))).Value;

        /// <summary>
        /// "abc", "0" or "-5" give 262144, "1000" gives 1000, and "20000000" is capped to 16777216.
        /// </summary>
        internal static int ResolveMaxPayloadBytes(string env)
        {
            if (string.IsNullOrWhiteSpace(env) || !int.TryParse(env, out int parsed) || parsed <= 0)
                return DefaultMaxPayloadBytes;
            return parsed > AbsoluteMaxPayloadBytes ? AbsoluteMaxPayloadBytes : parsed;
        }

        internal static void ResetMaxPayloadBytesCache()
        {
            _cachedMaxBytes = null;
        }

        /// <summary>
        /// Evaluation is needed only when publish processing is on, the client is not
        /// broker-internal, and PermissionRules reports rules for PublishPayload.
        /// </summary>
        public static bool ShouldEvaluateAfterAuth(bool processPublish, bool isBrokerInternalClient)
        {
            return processPublish
                && !isBrokerInternalClient
                && PermissionRules.HasRulesFor(OperationType.PublishPayload);
        }

        /// <summary>
        /// True only for a retained publish with an empty payload.
        /// </summary>
        public static bool IsRetainedClear(ReadOnlySpan<byte> payloadBytes, bool retain)
        {
            return retain && payloadBytes.Length == 0;
        }

        /// <summary>
        /// Matches "$SYS" exactly or anything under "$SYS/", ignoring case, so "$SYSTEM" is false
        /// here.
        /// </summary>
        public static bool IsSysTopic(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return false;
            return topic.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(topic, "$SYS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips one pair of surrounding double quotes, then checks the prefix without a slash, so
        /// "$SYSTEM" and "\"$SYS/#\"" are both true.
        /// </summary>
        public static bool TopicFilterTouchesSys(string filter)
        {
            if (string.IsNullOrEmpty(filter)) return false;
            string t = filter;
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"')
                t = t.Substring(1, t.Length - 1 - 1);
            return t.StartsWith("$SYS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the short names used in log text and route records; None and any unlisted value
        /// give "unknown".
        /// </summary>
        public static string ReasonClassName(PublishPayloadDenyReason reason)
        {
            return reason switch
            {
                PublishPayloadDenyReason.BadJson => "bad_json",
                PublishPayloadDenyReason.MissingModel => "missing_model",
                PublishPayloadDenyReason.Constraint => "constraint",
                PublishPayloadDenyReason.RegexTimeout => "regex_timeout",
                PublishPayloadDenyReason.Oversize => "oversize",
                PublishPayloadDenyReason.Condition => "condition",
                PublishPayloadDenyReason.RuleError => "rule_error",
                _ => "unknown"
            };
        }

        /// <summary>
        /// One reusable list per thread; Evaluate takes it and nulls the field while in use, so a
        /// re-entrant call on the same thread builds its own list instead of clearing the outer
        /// one.
        /// </summary>
        [ThreadStatic]
        private static List<RuleProvider> t_matchBuffer;

        /// <summary>
        /// With no matching rule the publish is allowed. An oversize payload is denied under the
        /// first matched rule's name without parsing. Otherwise the rules run in match order, and
        /// the first failing rule denies the publish, so later rules are not run.
        /// </summary>
        internal static bool Evaluate(PublishPayloadTopicIndex index, string topic, ReadOnlySpan<byte> payloadBytes,
                                      MQTTUser user, string clientId)
        {
            List<RuleProvider> matched = t_matchBuffer ?? new List<RuleProvider>(4);
            t_matchBuffer = null;
            try
            {
                index.CollectMatches(topic, matched);
                if (matched.Count == 0)
                    return true;

                if (payloadBytes.Length > MaxPayloadBytes)
                {
                    Deny(clientId, topic, matched[0].Name, PublishPayloadDenyReason.Oversize);
                    return false;
                }

                using var context = new PublishPayloadContext(topic, payloadBytes, clientId);
                LOTGlobals globals = null;
                for (int i = 0; i < matched.Count; i++)
                {
                    RuleProvider rule = matched[i];
                    context.BeginRule(rule.Name);
                    bool passed;
                    if (rule.CompiledCode != null)
                    {
                        // Built only when a scripted rule matches and shared by every scripted
                        // rule of this publish; the context is exposed so the script can call
                        // PayloadIs and its failures are recorded there.
                        globals ??= new LOTGlobals("PublishPayload", eventData: null,
                            user: user?.UserName ?? "anonymous", topic: topic, triggeredTopic: topic,
                            triggeredTopicSchema: "", guid: default, clientId: clientId ?? "")
                            {
                                Principal = user,
                                PublishPayload = context
                            };
                        // The script's return value decides the outcome; DenyReasonOf then reads
                        // whatever the script recorded in the context.
                        passed = ScriptManager.RunRuleScript(rule.CompiledCode, globals);
                    }
                    else
                    {
                        passed = EvaluateWithoutScript(rule, context, user);
                    }

                    if (!passed)
                    {
                        Deny(clientId, topic, rule.Name, DenyReasonOf(context));
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                // Runs even when a rule throws, so the cleared list always goes back to this
                // thread's slot.
                matched.Clear();
                t_matchBuffer = matched;
            }
        }

        /// <summary>
        /// The order of precedence is a missing-model exception, then any other rule error, then
        /// LastFailure, and finally Condition. A script that returns false without calling
        /// PayloadIs therefore gives Condition.
        /// </summary>
        private static PublishPayloadDenyReason DenyReasonOf(PublishPayloadContext context)
        {
            if (context.RuleError is PublishPayloadMissingModelException)
                return PublishPayloadDenyReason.MissingModel;
            if (context.RuleError != null)
                return PublishPayloadDenyReason.RuleError;
            return context.LastFailure != PublishPayloadDenyReason.None
                ? context.LastFailure
                : PublishPayloadDenyReason.Condition;
        }

        /// <summary>
        /// A rule without a script needs PayloadModelName; an empty name fails as MissingModel
        /// without any lookup. Exceptions such as a missing model are recorded as RuleError, and
        /// the deny side effects run here but not for scripted rules.
        /// </summary>
        private static bool EvaluateWithoutScript(RuleProvider rule, PublishPayloadContext context, MQTTUser user)
        {
            bool passed;
            try
            {
                passed = !string.IsNullOrEmpty(rule.PayloadModelName)
                    && context.PayloadIs(rule.PayloadModelName);
                if (string.IsNullOrEmpty(rule.PayloadModelName))
                    context.LastFailure = PublishPayloadDenyReason.MissingModel;
            }
            catch (Exception ex)
            {
                context.NoteRuleError(ex);
                passed = false;
            }
            if (!passed)
                RunDenySideEffects(rule, user, context.Topic, context.ClientId, context);
            return passed;
        }

        /// <summary>
        /// Route clients are recognised by the "route_" prefix; "route_orders", for example,
        /// records the denial against route "orders".
        /// </summary>
        private static void Deny(string clientId, string topic, string ruleName, PublishPayloadDenyReason reason)
        {
            AuditDenied(clientId, topic, ruleName, reason);
            if (clientId != null && clientId.StartsWith("route_", StringComparison.Ordinal))
            {
                string routeName = clientId.Substring("route_".Length);
                RouteHandler.RecordPublishPayloadDenied(routeName,
                    $"PublishPayload rule '{ruleName}' denied the route's publish to '{topic}' ({ReasonClassName(reason)}).");
            }
        }

        /// <summary>
        /// Validates bytes against one model outside rule evaluation, with the same size limit; the
        /// context has an empty topic and no client because no rule is involved.
        /// </summary>
        public static bool TryValidate(string modelName, ReadOnlySpan<byte> payloadBytes, out PublishPayloadDenyReason reason)
        {
            reason = PublishPayloadDenyReason.None;
            if (payloadBytes.Length > MaxPayloadBytes)
            {
                reason = PublishPayloadDenyReason.Oversize;
                return false;
            }
            using var context = new PublishPayloadContext("", payloadBytes, null);
            try
            {
                if (context.PayloadIs(modelName))
                    return true;
                reason = context.LastFailure;
                return false;
            }
            catch (PublishPayloadMissingModelException)
            {
                reason = PublishPayloadDenyReason.MissingModel;
                return false;
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                reason = PublishPayloadDenyReason.RegexTimeout;
                return false;
            }
        }

        /// <summary>
        /// The denied counter is incremented on every denial, even when the log line is
        /// rate-limited away.
        /// </summary>
        public static void AuditDenied(string clientId, string topic, string ruleName, PublishPayloadDenyReason reason)
        {
            Telemetry.FleetMetrics.BrokerCounters.IncrementPayloadValidationDenied();
            if (!TryTakeWarningSlot(ruleName + "\x1" + "deny", out long suppressed))
                return;
            Station.Logger.LogEventAsync(Level.Warning, Outcome.Fail, "PublishPayload",
                suppressed > 0
                    ? $"Payload validation denied ({ReasonClassName(reason)}); {suppressed} similar denial(s) for this rule were not logged."
                    : "Payload validation denied (" + ReasonClassName(reason) + ").",
                "ClientId: {ClientId}, Topic: {Topic}, Rule: {RuleName}, Reason: {Reason}",
                clientId ?? "", topic ?? "", ruleName ?? "", ReasonClassName(reason));
        }

        /// <summary>
        /// The slot key combines rule and kind; only the non-handler summary mentions how many
        /// messages were suppressed.
        /// </summary>
        public static void LogRateLimited(string ruleName, string kind, string message)
        {
            if (!TryTakeWarningSlot(ruleName + "\x1" + kind, out long suppressed))
                return;

            string summary = kind == "handler"
                ? $"PublishPayload rule '{ruleName}': deny handler statement failed and was skipped: {message}"
                : $"PublishPayload rule '{ruleName}': condition failed, the publish was denied: {message}" +
                  (suppressed > 0 ? $" ({suppressed} similar message(s) not logged)" : "");
            Station.Logger.LogEventAsync(Level.Warning, Outcome.Fail, "PublishPayload", summary,
                "Rule: {RuleName}, Kind: {Kind}", ruleName ?? "", kind);
        }

        /// <summary>
        /// At most one warning per key is logged in each ten-second window.
        /// </summary>
        internal static readonly TimeSpan WarningInterval = TimeSpan.FromSeconds(10);

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, RateState> RateStates = new(StringComparer.Ordinal);

        /// <summary>
        /// NextTicks is the earliest TickCount64 millisecond value at which the key may log again;
        /// Suppressed counts the warnings skipped since the last logged one.
        /// </summary>
        private sealed class RateState
        {
            public long NextTicks;
            public long Suppressed;
        }

        /// <summary>
        /// Lock-free: before NextTicks the warning is counted as suppressed, otherwise a
        /// CompareExchange claims the slot and a losing thread also counts as suppressed. The
        /// winner takes and resets the count, so warnings at 0s, 3s, 7s and 12s log the first and
        /// the fourth, the fourth with suppressed 2. Keys are removed only by
        /// ResetWarningRateLimit.
        /// </summary>
        internal static bool TryTakeWarningSlot(string key, out long suppressed)
        {
            suppressed = 0;
            RateState state = RateStates.GetOrAdd(key, _ => new RateState());
            long now = Environment.TickCount64;
            long next = System.Threading.Interlocked.Read(ref state.NextTicks);
            if (now < next)
            {
                System.Threading.Interlocked.Increment(ref state.Suppressed);
                return false;
            }
            if (System.Threading.Interlocked.CompareExchange(ref state.NextTicks,
                    now + (long)WarningInterval.TotalMilliseconds, next) != next)
            {
                System.Threading.Interlocked.Increment(ref state.Suppressed);
                return false;
            }
            suppressed = System.Threading.Interlocked.Exchange(ref state.Suppressed, 0);
            return true;
        }

        internal static void ResetWarningRateLimit() => RateStates.Clear();

        /// <summary>
        /// This overload has no context, so a PAYLOAD message becomes an empty string.
        /// </summary>
        public static void RunDenySideEffects(RuleProvider rule, MQTTUser user, string topic, string clientId)
        {
            RunDenySideEffects(rule, user, topic, clientId, null);
        }

        /// <summary>
        /// Each statement is handled on its own: a failing one is logged under the "handler" kind
        /// and skipped, and the rest still run.
        /// </summary>
        private static void RunDenySideEffects(RuleProvider rule, MQTTUser user, string topic, string clientId,
                                               PublishPayloadContext context)
        {
            if (rule.DenySideEffects == null || rule.DenySideEffects.Count == 0)
                return;

            var globals = new LOTGlobals("PublishPayloadDeny", eventData: null,
                user: user?.UserName ?? "anonymous", topic: topic, triggeredTopic: topic ?? "",
                triggeredTopicSchema: "", guid: default, clientId: clientId ?? "")
                {
                    Principal = user,
                    PublishPayload = context
                };

            foreach (PublishStatement statement in rule.DenySideEffects)
            {
                try
                {
                    if (statement.Topic is not LiteralExpression topicLiteral ||
                        topicLiteral.Value == null ||
                        topicLiteral.Value.Type != TokenType.STRING)
                    {
                        throw new InvalidOperationException(
                            "only a quoted topic is supported for a rule without a compiled script.");
                    }
                    string messageText;
                    switch (statement.Message)
                    {
                        case LiteralExpression messageLiteral:
                            // Trim removes every leading and trailing double quote, not just one
                            // pair.
                            messageText = messageLiteral.Value?.Value?.Trim('"') ?? "";
                            break;
                        case ClientIdExpression _:
                            messageText = clientId ?? "";
                            break;
                        case PayloadExpression _:
                            messageText = context?.Text ?? "";
                            break;
                        case null:
                            messageText = "";
                            break;
                        default:
                            throw new InvalidOperationException(
                                "only a literal, CLIENTID or PAYLOAD message is supported for a rule without a compiled script.");
                    }
                    globals.PublishPayloadDenyEmit(rule.Name ?? "",
                        (topicLiteral.Value.Value ?? "").Trim('"'),
                        messageText, statement.Retain, statement.QOS, statement.toPublish);
                }
                catch (Exception ex)
                {
                    LogRateLimited(rule.Name ?? "", "handler", ex.Message);
                }
            }
            // Called once after the loop, including when some statements failed.
            globals.Flush();
        }
    }
}
