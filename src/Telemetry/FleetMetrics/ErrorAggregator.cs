/*
 * Groups caught exceptions into per-fingerprint entries while enabled, and turns a drained
 * snapshot into a report that fits size budgets. The Record overloads keep only allowed context
 * keys and pass everything to RecordCore. RecordCore normalizes and redacts the message,
 * classifies it and builds a fingerprint. Under the single lock it then updates an existing entry,
 * creates a new one up to MaxSignatures, or counts the occurrence as overflow. Drain swaps out
 * entries, reconnect counts and overflow tallies in one step, and Restore folds a failed drain
 * back in. TopEntries ranks entries by count, trims sources and entries to wire budgets, and folds
 * the rest into one synthetic overflow entry.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>
    /// Collects runtime exceptions caught by broker services into bounded, fingerprinted
    /// entries and post-processes them into a report. Disabled by default.
    /// </summary>
    public sealed partial class ErrorAggregator
    {
        /// <summary>
        /// Limits the distinct fingerprints held per period; new fingerprints beyond this only
        /// increase the overflow counters.
        /// </summary>
        public const int MaxSignatures = 50;
        /// <summary>
        /// Limits the length of the report list, and the synthetic overflow entry counts toward it.
        /// </summary>
        public const int MaxReported = 25;
        /// <summary>
        /// Applies to normalized text, source names, reconnect keys and context values.
        /// </summary>
        public const int MaxTextLength = 200;
        /// <summary>
        /// These three constants are the component, source and message of the synthetic overflow
        /// entry, so its fingerprint is the same in every report.
        /// </summary>
        public const string OverflowComponent = "aggregator";
        public const string OverflowSource = "overflow";
        public const string OverflowMessage = "More distinct error signatures than the broker tracks per report";

        public const int MaxSources = 50;
        /// <summary>
        /// Limits each context dictionary, and this includes the keys that RecordCore adds itself.
        /// </summary>
        public const int MaxContextKeys = 5;
        /// <summary>
        /// Budget in estimated wire units for all sources past each entry's first; the two
        /// overheads below are the fixed cost per source and per collapsed item.
        /// </summary>
        public const int SourcesWireBudget = 8192;
        internal const int SourceWireOverhead = 60;
        internal const int CollapsedWireOverhead = 80;
        /// <summary>
        /// Budget in estimated wire units for all report entries together, measured with
        /// EstimateWireSize.
        /// </summary>
        public const int ErrorsWireBudget = 24576;

        /// <summary>Structural context keys accepted by Record.</summary>
        public static readonly IReadOnlySet<string> ContextKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "entityKind", "routeType", "mapping", "address", "lotLine"
        };

        private const string QuotedReplacement = "'…'";
        private const string IdReplacement = "<id>";

        /// <summary>
        /// Guards _entries, _reconnects and the three overflow fields; every read or write of them
        /// takes this lock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Injectable clock in ticks, so tests can fix timestamps.
        /// </summary>
        private readonly Func<long> _utcNowTicks;
        /// <summary>
        /// Drain replaces these dictionaries rather than clearing them, so later records never
        /// write into state that has already been handed out.
        /// </summary>
        private Dictionary<string, ErrorEntry> _entries = new Dictionary<string, ErrorEntry>(StringComparer.Ordinal);
        private Dictionary<string, long> _reconnects = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// A first-seen value of 0 means unset; the overflow helpers skip zero first ticks for that
        /// reason.
        /// </summary>
        private long _overflowCount, _overflowFirstTicks, _overflowLastTicks;
        /// <summary>
        /// Volatile, so the checks made outside the lock see the latest setting.
        /// </summary>
        private volatile bool _enabled;

        public ErrorAggregator(Func<long> utcNowTicks = null)
        {
            _utcNowTicks = utcNowTicks ?? (() => DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// When false, Record, RecordReconnect and Restore return at once; Drain and TopEntries
        /// still work.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        /// <summary>
        /// Records a caught exception under a fingerprint of its component, type and
        /// normalized message.
        /// </summary>
        public void Record(string component, string source, Exception exception)
        {
            // Because an exception is passed, the main overload still creates an empty context, so
            // entityKind and lotLine can be filled in.
            Record(component, source, null, exception, null);
        }

        /// <summary>String-typed overload for sites without an Exception.</summary>
        public void Record(string component, string source, string typeName, string message)
        {
            // Uses typeName as both the short and the full type name; with no exception and a null
            // context, no frame or context keys are recorded.
            RecordCore(component, source, null, typeName, typeName, message, null, null);
        }

        public void Record(string component, string source, string routeType, Exception exception,
            IReadOnlyDictionary<string, string> context, string message = null)
        {
            // Exits before any allocation while disabled.
            if (!_enabled) return;
            Dictionary<string, string> ctx = null;
            // A dictionary is made when an exception is given even without context, so RecordCore
            // can add entityKind and lotLine to it.
            if (context != null || exception != null)
            {
                ctx = new Dictionary<string, string>(StringComparer.Ordinal);
                // Keeps only allowed keys with non-null values, up to five, each truncated; the
                // caller's enumeration order decides which ones survive.
                if (context != null) foreach (var kv in context)
                        if (ContextKeys.Contains(kv.Key) && kv.Value != null && ctx.Count < MaxContextKeys)
                            ctx[kv.Key] = Truncate(kv.Value);
            }
            // The exception's own message wins; the message parameter is used only when the
            // exception or its Message is null.
            RecordCore(component, source, routeType, exception?.GetType().Name, exception?.GetType().FullName,
                exception?.Message ?? message, exception, ctx);
        }

        private void RecordCore(string component, string source, string routeType,
            string typeName, string typeFullName, string message, Exception exception,
            Dictionary<string, string> context)
        {
            // Checked again because the string overload calls this method directly.
            if (!_enabled) return;
            // The normalized text includes the type name prefix, as in "Type: message".
            string normalized = Normalize(typeName, message);
            string src = Truncate(source ?? string.Empty);
            // A classifier template, when present, replaces the normalized text in the
            // fingerprint, so messages mapped to one template share an entry.
            var cls = ErrorClassifier.Classify(component, routeType, typeFullName, message);
            string template = cls.Template ?? normalized;
            string fp = Fingerprint(component, routeType, typeFullName ?? typeName, template);
            // Read once, before the lock, and used for both the hit and any overflow.
            long now = _utcNowTicks();
            string frame = null;
            // A stack frame is located only when the stored entry has none yet, which avoids
            // repeating the lookup on every hit.
            if (exception != null && !HasFrame(fp))
            {
                var located = ExceptionFrames.Locate(exception);
                frame = located.Item1;
                // The located line number becomes lotLine only if the caller gave none and a slot
                // is free; it is formatted with the invariant culture.
                if (located.Item2 is int line && context != null && !context.ContainsKey("lotLine") && context.Count < MaxContextKeys)
                    context["lotLine"] = line.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // The fill order lotLine, routeType, entityKind decides which key gets the last free
            // slot when the context is nearly full.
            if (component == "route" && context != null && routeType != null && !context.ContainsKey("routeType") && context.Count < MaxContextKeys)
                context["routeType"] = routeType;
            // Defaults entityKind to the component name.
            if (context != null && !context.ContainsKey("entityKind") && context.Count < MaxContextKeys)
                context["entityKind"] = component;
            lock (_gate)
            {
                if (_entries.TryGetValue(fp, out ErrorEntry entry))
                {
                    // When no frame was located on this call, the stored entry's lotLine is copied
                    // in, so this hit's context agrees with the entry.
                    if (frame == null && context != null && !context.ContainsKey("lotLine") && context.Count < MaxContextKeys)
                        if (entry.Context?.TryGetValue("lotLine", out string l) == true) context["lotLine"] = l;
                    entry.Hit(src, now, 1, cls.Params, frame, context);
                    return;
                }
                // A new fingerprint past the cap goes only to overflow, with now as both its first
                // and last time.
                if (_entries.Count >= MaxSignatures)
                {
                    RecordOverflowLocked(1, now, now);
                    return;
                }
                // The entry is built with a zero count, and the Hit below records the first
                // occurrence exactly as later ones are recorded.
                var created = new ErrorEntry(fp, component, src, normalized, now)
                {
                    RouteType = routeType,
                    ExceptionType = typeFullName ?? typeName,
                    Template = template,
                    Classification = cls
                };
                created.Hit(src, now, 1, cls.Params, frame, context);
                _entries[fp] = created;
            }
        }

        /// <summary>
        /// Takes the lock by itself, separate from the insert in RecordCore.
        /// </summary>
        private bool HasFrame(string fp)
        {
            lock (_gate)
            {
                return _entries.TryGetValue(fp, out var e) && e.Frame != null;
            }
        }

        /// <summary>Captures and resets the per-period state under the lock.</summary>
        public ErrorDrain Drain()
        {
            // The swap and reset happen under one lock, so no record is split between two periods.
            lock (_gate)
            {
                var previous = _entries;
                _entries = new Dictionary<string, ErrorEntry>(StringComparer.Ordinal);
                // The entries are copied into a list, while the reconnect dictionary is handed
                // over as is and replaced on the next lines.
                var drain = new ErrorDrain(new List<ErrorEntry>(previous.Values), _overflowCount,
                    _overflowFirstTicks, _overflowLastTicks) { Reconnects = _reconnects };
                _reconnects = new Dictionary<string, long>(StringComparer.Ordinal);
                _overflowCount = _overflowFirstTicks = _overflowLastTicks = 0;
                return drain;
            }
        }

        /// <summary>
        /// Returns a failed report's entries. Entries created during the attempt accumulated
        /// in the fresh dictionary and must fold in or be lost; overflow must not restart at zero.
        /// </summary>
        public void Restore(ErrorDrain drain)
        {
            // While disabled, the drained data is simply discarded.
            if (!_enabled) return;
            lock (_gate)
            {
                foreach (var entry in drain.Entries)
                {
                    // Entries with no occurrences are not restored.
                    if (entry.Count <= 0) continue;
                    // An entry whose fingerprint reappeared since the drain is merged into the
                    // live one; otherwise it takes a free slot, or its count and time bounds go to
                    // overflow when all 50 are taken.
                    if (_entries.TryGetValue(entry.Fp, out var existing)) existing.Merge(entry);
                    else if (_entries.Count < MaxSignatures) _entries[entry.Fp] = entry;
                    else RecordOverflowLocked(entry.Count, entry.FirstSeenTicks, entry.LastSeenTicks);
                }
                // Carries the earlier overflow forward, keeping the earliest first time and the
                // latest last time.
                if (drain.OverflowCount > 0)
                    RecordOverflowLocked(drain.OverflowCount, drain.OverflowFirstTicks, drain.OverflowLastTicks);
                // Reconnect counts go through the same cap as live ones.
                foreach (var kv in drain.Reconnects)
                    AddReconnectLocked(kv.Key, kv.Value);
            }
        }

        /// <summary>Counts one reconnect for the given source.</summary>
        public void RecordReconnect(string source)
        {
            // Empty or null sources are ignored; longer names are cut to 200 characters, so names
            // sharing a prefix count together.
            if (!_enabled || string.IsNullOrEmpty(source)) return;
            lock (_gate) AddReconnectLocked(Truncate(source), 1);
        }

        private void AddReconnectLocked(string source, long count)
        {
            // A known source grows without limit; a new source is added only while fewer than 2500
            // are tracked, otherwise its count is dropped.
            if (_reconnects.TryGetValue(source, out long n)) { _reconnects[source] = n + count; return; }
            if (_reconnects.Count < 2500) _reconnects[source] = count;
        }

        /// <summary>Drops pending aggregate state without publishing it.</summary>
        public void Clear()
        {
            // Drains and discards the result.
            Drain();
        }

        /// <summary>
        /// Sorts by count descending and, past <see cref="MaxReported"/>, folds the tail into
        /// a single synthetic overflow entry carrying the tail's counts and time bounds.
        /// </summary>
        public static List<ErrorReportEntry> TopEntries(ErrorDrain drain)
        {
            // Same as the other overload, but without connection-stability collapsing.
            return TopEntries(drain, null);
        }

        public static List<ErrorReportEntry> TopEntries(ErrorDrain drain, ConnectionStability.Options stability)
        {
            // Zero-count entries never reach the report.
            var materialized = new List<ErrorReportEntry>(drain.Entries.Count);
            foreach (var e in drain.Entries)
                if (e.Count > 0) materialized.Add(e.ToReport());
            // Optional collapsing step, driven by the drained reconnect counts.
            if (stability != null) materialized = ConnectionStability.Collapse(materialized, drain.Reconnects, stability);
            // Ranks by count, highest first, and breaks ties by ordinal fingerprint, so the order
            // is deterministic.
            materialized.Sort((a, b) =>
            {
                int c = b.Count.CompareTo(a.Count);
                return c != 0 ? c : string.CompareOrdinal(a.Fp, b.Fp);
            });

            // The report's overflow starts from the drain's own overflow tallies.
            long overflowCount = drain.OverflowCount, overflowFirst = drain.OverflowFirstTicks, overflowLast = drain.OverflowLastTicks;
            // Adds one entry's count to the overflow, keeping the earliest nonzero first time and
            // the latest last time.
            void Fold(ErrorReportEntry ch)
            {
                overflowCount += ch.Count;
                if (ch.FirstSeenTicks > 0 && (overflowFirst == 0 || ch.FirstSeenTicks < overflowFirst))
                    overflowFirst = ch.FirstSeenTicks;
                overflowLast = Math.Max(overflowLast, ch.LastSeenTicks);
            }
            // For example, 30 ranked entries leave 25 in the report, and the counts of the last 5
            // go to overflow.
            for (int i = MaxReported; i < materialized.Count; i++) Fold(materialized[i]);
            // GetRange copies the first 25; otherwise report is the materialized list itself.
            var report = materialized.Count > MaxReported ? materialized.GetRange(0, MaxReported) : materialized;

            // Every entry keeps its first source; further sources share one wire budget and
            // the counts of those that do not fit go to SourcesOmitted.
            int srcBudget = SourcesWireBudget;
            // Each entry's first source is charged up front, so the budget can already be negative
            // and then no extra sources are kept.
            foreach (var d in report)
                if (d.Sources is { Count: > 0 }) srcBudget -= d.Sources[0].Name.Length + SourceWireOverhead;
            // Entries are handled in rank order, so higher-count entries get extra sources first.
            for (int r = 0; r < report.Count; r++)
            {
                var rd = report[r];
                if (rd.Sources is not { Count: > 1 } list) continue;
                int keep = 1;
                // For example, with 100 units left, a 30-character source costs 90 and is kept,
                // leaving 10, which stops the next one.
                while (keep < list.Count && srcBudget - (list[keep].Name.Length + SourceWireOverhead) >= 0)
                { srcBudget -= list[keep].Name.Length + SourceWireOverhead; keep++; }
                if (keep < list.Count)
                {
                    long omitted = 0;
                    for (int i = keep; i < list.Count; i++) omitted += list[i].Count;
                    var kept = new List<ErrorSourceEntry>(keep);
                    for (int i = 0; i < keep; i++) kept.Add(list[i]);
                    // The record copy replaces the entry; the counts of omitted sources are added
                    // to any earlier omitted total.
                    report[r] = rd with { Sources = kept, SourcesOmitted = rd.SourcesOmitted + omitted };
                }
            }
            // Entries past the estimated wire budget fold into overflow; the first entry is always kept.
            int wireSize = 0, keepCount = 0;
            // The first entry is always kept; scanning stops at the first entry that does not fit,
            // so smaller ones after it are folded too. For example, sizes 20000 and 5000 keep only
            // the first, since 25000 exceeds 24576.
            for (; keepCount < report.Count; keepCount++)
            {
                int candidate = EstimateWireSize(report[keepCount]);
                if (keepCount > 0 && wireSize + candidate > ErrorsWireBudget) break;
                wireSize += candidate;
            }
            for (int i = keepCount; i < report.Count; i++) Fold(report[i]);
            if (keepCount < report.Count) report.RemoveRange(keepCount, report.Count - keepCount);

            // Frees one slot for the overflow entry, so the report never exceeds MaxReported.
            if (overflowCount > 0 && report.Count >= MaxReported)
            {
                Fold(report[report.Count - 1]);
                report.RemoveAt(report.Count - 1);
            }

            if (overflowCount > 0)
            {
                var fp = Signature(OverflowComponent, OverflowSource, OverflowMessage);
                // FirstSeen falls back to the last time when no first time was recorded.
                report.Add(new ErrorReportEntry(fp, OverflowComponent, OverflowSource, overflowCount,
                    FirstSeen(overflowFirst, overflowLast), overflowLast, OverflowMessage)
                { Fp = fp, Template = OverflowMessage, Category = ErrorCategory.Internal, Severity = ErrorSeverity.Info,
                  Sources = new[] { new ErrorSourceEntry(OverflowSource, overflowCount, overflowLast) } });
            }
            return report;
        }

        /// <summary>
        /// Returns an approximate serialized size: a fixed 520, plus Source counted twice and the
        /// text fields. It expects Source, Message, Template and the Params values to be non-null.
        /// </summary>
        internal static int EstimateWireSize(ErrorReportEntry e)
        {
            int size = 520 + e.Source.Length * 2 + e.Message.Length + e.Template.Length +
                (e.Hint?.Length ?? 0) + (e.Frame?.Length ?? 0) + (e.ExceptionType?.Length ?? 0);
            if (e.Context is { } c) foreach (var kv in c) size += kv.Key.Length + (kv.Value?.Length ?? 0) + 6;
            if (e.Params is { } p) foreach (var kv in p) size += kv.Key.Length + kv.Value.Length + 6;
            foreach (var s in e.Sources ?? System.Array.Empty<ErrorSourceEntry>())
                size += s.Name.Length + SourceWireOverhead;
            foreach (var co in e.Collapsed ?? System.Array.Empty<CollapsedError>())
                size += co.Template.Length + (co.ExceptionType?.Length ?? 0) + CollapsedWireOverhead;
            return size;
        }

        /// <summary>
        /// Redaction scans at most this many characters after the type name, and the rest is
        /// dropped before any regex runs.
        /// </summary>
        private const int MaxScanLength = 4096;
        /// <summary>
        /// The match timeout for each generated regex; hitting it sends Redact into its catch
        /// branch.
        /// </summary>
        private const int RegexTimeoutMs = 100;
        internal const string SecretReplacement = "<secret>";
        internal const string UrlReplacement = "<url>";
        internal const string EmailReplacement = "<email>";
        internal const string HostReplacement = "<host>";
        internal const string RedactedReplacement = "<redacted>";

        /// <summary>
        /// Stable signature for one entry, built from component, route type, exception type
        /// and template.
        /// </summary>
        public static string Fingerprint(string component, string routeType, string exceptionType, string template)
        {
            // Route type and exception type are joined with '|' into the source slot, with null
            // written as empty.
            return Signature(component, (routeType ?? string.Empty) + "|" + (exceptionType ?? string.Empty), template);
        }

        public static string Signature(string component, string source, string normalized)
        {
            // Hashes "component|source|normalized" as UTF-8 with SHA-256 and keeps the first 8
            // bytes, giving 16 lowercase hex characters.
            string key = component + "|" + source + "|" + normalized;
            Span<byte> hash = stackalloc byte[32];
            SHA256.HashData(Encoding.UTF8.GetBytes(key), hash);
            return Convert.ToHexStringLower(hash.Slice(0, 8));
        }

        /// <summary>
        /// Redacts the message, collapses whitespace, and replaces quoted text, ids and numbers
        /// with placeholders so that repeats of one error share a template.
        /// </summary>
        public static string Normalize(string typeName, string message)
        {
            // Produces "Type: message", the type alone, the message alone, or an empty string.
            string text = !string.IsNullOrEmpty(typeName)
                ? (string.IsNullOrEmpty(message) ? typeName : typeName + ": " + message)
                : message ?? string.Empty;
            // Redaction runs before the placeholders and the length cut, so secrets are masked in
            // all the text that can remain.
            text = Redact(text, typeName);
            var sb = new StringBuilder(Math.Min(text.Length, MaxTextLength) + 8);
            bool pendingSpace = false;
            int i = 0;
            // Stops once 200 characters have been written, and a placeholder can go slightly past
            // that limit; the final Truncate enforces it.
            while (i < text.Length && sb.Length < MaxTextLength)
            {
                char ch = text[i];
                if (char.IsWhiteSpace(ch))
                {
                    // Collapses whitespace runs to one space and drops leading whitespace; TrimEnd
                    // removes any trailing space.
                    pendingSpace = sb.Length > 0;
                    i++;
                    continue;
                }
                if (pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = false;
                }
                // A quote or ID counts only at the start or after a non-alphanumeric character, so
                // the apostrophe in don't stays as text.
                bool atBoundary = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
                if ((ch == '\'' || ch == '"') && atBoundary)
                {
                    sb.Append(QuotedReplacement);
                    i = SkipQuoted(text, i);
                }
                else if (atBoundary && TryMatchId(text, i, out int idLength))
                {
                    sb.Append(IdReplacement);
                    i += idLength;
                }
                else if (char.IsAsciiDigit(ch))
                {
                    sb.Append('#');
                    i = SkipNumber(text, i);
                }
                else
                {
                    sb.Append(ch);
                    i++;
                }
            }
            return Truncate(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Masks secrets, URLs, e-mail addresses and hosts in the part of the text after the
        /// type name. A regex timeout replaces the whole scanned part.
        /// </summary>
        internal static string Redact(string input, string typeName)
        {
            // The type name prefix is kept as is; when the input is no longer than the type name,
            // the whole input is scanned.
            int prefix = string.IsNullOrEmpty(typeName) || input.Length <= typeName.Length ? 0 : typeName.Length;
            string body = input.Substring(prefix);
            if (body.Length > MaxScanLength) body = body.Substring(0, MaxScanLength);
            try
            {
                // Secrets are replaced first and keep their key and separator, so "password=abc"
                // becomes "password=<secret>". URLs are masked before e-mails and hosts, so a
                // whole URL becomes one placeholder.
                body = KeyValueSecretRegex().Replace(body, "${key}${sep}" + SecretReplacement);
                body = AuthSchemeRegex().Replace(body, "${scheme} " + SecretReplacement);
                body = UrlRegex().Replace(body, UrlReplacement);
                body = EmailOrUserInfoRegex().Replace(body, EmailReplacement);
                body = Ipv6Regex().Replace(body, HostReplacement);
                body = Ipv4Regex().Replace(body, HostReplacement);
                body = HostnameRegex().Replace(body, HostReplacement);
            }
            catch (RegexMatchTimeoutException)
            {
                // On a timeout the whole scanned part becomes <redacted>, while the type name
                // prefix is still kept.
                body = RedactedReplacement;
            }
            return prefix != 0 ? input.Substring(0, prefix) + body : body;
        }

        /// <summary>
        /// Matches a known secret key name, an optional closing quote, ':' or '=' and an optional
        /// scheme word. The value is then a quoted string, whose closing quote may be missing, or a
        /// run of text up to whitespace, ',', ';' or '&amp;'.
        /// </summary>
        [GeneratedRegex(@"(?<key>\b(?:password|passwd|passphrase|pwd|pass|access[_-]?token|refresh[_-]?token|id[_-]?token|token|client[_-]?secret|secret|api[_-]?key|apikey|x-api-key|private[_-]?key|authorization|auth[_-]?token|credentials?|session[_-]?id|cookie|signature|sas)\b[""']?)(?<sep>\s*[:=]\s*)(?:(?:bearer|basic|digest|token)\s+)?(?:""[^""]*""?|'[^']*'?|[^\s,;&]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeoutMs)]
        private static partial Regex KeyValueSecretRegex();

        /// <summary>
        /// Bearer masks any following token; basic masks only 8 or more base64 characters that
        /// contain a digit, '+', '/' or '=', so "basic authentication failed" is left alone.
        /// </summary>
        [GeneratedRegex(@"(?<scheme>\bbearer)\s+[^\s,;]+|(?<scheme>\bbasic)\s+(?=[A-Za-z]*[0-9+/=])[A-Za-z0-9+/]{8,}={0,2}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeoutMs)]
        private static partial Regex AuthSchemeRegex();

        /// <summary>
        /// A scheme followed by "://" and everything up to whitespace, a quote or an angle bracket.
        /// </summary>
        [GeneratedRegex(@"\b[a-z][a-z0-9+.\-]*://[^\s'""<>]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeoutMs)]
        private static partial Regex UrlRegex();

        /// <summary>
        /// Any text around an '@', which also covers user@host userinfo.
        /// </summary>
        [GeneratedRegex(@"[^\s@'""<>()\[\]]+@[^\s@'""<>()\[\],;]+",
            RegexOptions.CultureInvariant, RegexTimeoutMs)]
        private static partial Regex EmailOrUserInfoRegex();

        /// <summary>
        /// Full or '::'-compressed IPv6 with an optional zone; the lookarounds reject matches
        /// touching word characters or colons, so "Foo::Bar" is not masked.
        /// </summary>
        [GeneratedRegex(@"(?<![\w:])(?:(?:[0-9a-f]{1,4}:){3,7}[0-9a-f]{1,4}|(?:[0-9a-f]{1,4}(?::[0-9a-f]{1,4})*)?::(?:[0-9a-f]{1,4}(?::[0-9a-f]{1,4})*)?)(?:%\w+)?(?![\w:])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeoutMs)]
        private static partial Regex Ipv6Regex();

        /// <summary>
        /// Four dot-separated groups of 1 to 3 digits that are not part of a longer dotted or word
        /// run; values are not range-checked.
        /// </summary>
        [GeneratedRegex(@"(?<![\w.])\d{1,3}(?:\.\d{1,3}){3}(?![\w.]*\w)",
            RegexOptions.CultureInvariant, RegexTimeoutMs)]
        private static partial Regex Ipv4Regex();

        /// <summary>
        /// Matches one or more dotted labels ending in a label that starts with a letter and is not
        /// one of the listed file extensions, so "config.json" is kept while "db.example.org"
        /// becomes &lt;host&gt;.
        /// </summary>
        [GeneratedRegex(@"(?<![\w.\-])(?:[a-z0-9](?:[a-z0-9\-]{0,61}[a-z0-9])?\.)+(?!(?:json|xml|ya?ml|txt|log|csv|cs|dll|exe|so|dylib|lot|lotnb|db|sqlite|pem|crt|key|pfx|cfg|conf|ini|toml|md|html?|js|ts)\b)[a-z][a-z0-9\-]*[a-z0-9](?![\w\-])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeoutMs)]
        private static partial Regex HostnameRegex();

        private static string Truncate(string value)
        {
            // Cuts at 200 UTF-16 code units.
            return value.Length > MaxTextLength ? value.Substring(0, MaxTextLength) : value;
        }

        private static int SkipQuoted(string input, int open)
        {
            char quote = input[open];
            for (int i = open + 1; i < input.Length; i++)
                if (input[i] == quote && (i + 1 >= input.Length || !char.IsLetterOrDigit(input[i + 1])))
                    return i + 1;
            return input.Length;
        }

        private static int SkipNumber(string input, int start)
        {
            int i = start;
            while (i < input.Length)
            {
                if (char.IsAsciiDigit(input[i])) { i++; continue; }
                bool separator = input[i] == '.' || input[i] == ',';
                // A '.' or ',' continues the number only when a digit follows, so "1,234.5" is one
                // token while the dot in "3." is left as text.
                if (separator && i + 1 < input.Length && char.IsAsciiDigit(input[i + 1])) { i++; continue; }
                break;
            }
            return i;
        }

        private static bool TryMatchId(string input, int start, out int length)
        {
            length = 0;
            // Checks are tried in order: GUID, then 0x-prefixed hex, then a plain hex run.
            if (IsGuidAt(input, start))
            {
                length = 36;
                return true;
            }
            // Needs at least one hex digit after "0x", and the length includes the prefix; no end
            // boundary is checked here.
            if (input[start] == '0' && start + 2 < input.Length
                && (input[start + 1] == 'x' || input[start + 1] == 'X')
                && char.IsAsciiHexDigit(input[start + 2]))
            {
                int end = start + 2;
                while (end < input.Length && char.IsAsciiHexDigit(input[end])) end++;
                length = end - start;
                return true;
            }
            int pos = start;
            bool hasDigit = false, hasLetter = false;
            while (pos < input.Length && char.IsAsciiHexDigit(input[pos]))
            {
                if (char.IsAsciiDigit(input[pos])) hasDigit = true;
                else hasLetter = true;
                pos++;
            }
            bool atEnd = pos >= input.Length || !char.IsLetterOrDigit(input[pos]);
            // Needs 8 or more hex characters mixing digits and letters, ending at a
            // non-alphanumeric character: "a1b2c3d4" matches, while "deadbeef" and "12345678" do
            // not.
            if (pos - start >= 8 && hasDigit && hasLetter && atEnd)
            {
                length = pos - start;
                return true;
            }
            return false;
        }

        private static bool IsGuidAt(string input, int start)
        {
            // Expects the 8-4-4-4-12 layout with dashes at offsets 8, 13, 18 and 23, followed by
            // the end or a non-alphanumeric character.
            if (start + 36 > input.Length) return false;
            for (int i = 0; i < 36; i++)
            {
                char ch = input[start + i];
                bool dash = i == 8 || i == 13 || i == 18 || i == 23;
                if (dash ? ch != '-' : !char.IsAsciiHexDigit(ch)) return false;
            }
            return start + 36 >= input.Length || !char.IsLetterOrDigit(input[start + 36]);
        }

        /// <summary>
        /// The caller must hold _gate; zero first ticks do not replace the stored first time.
        /// </summary>
        private void RecordOverflowLocked(long count, long firstTicks, long lastTicks)
        {
            _overflowCount += count;
            if (firstTicks > 0 && (_overflowFirstTicks == 0 || firstTicks < _overflowFirstTicks))
                _overflowFirstTicks = firstTicks;
            if (lastTicks > _overflowLastTicks)
                _overflowLastTicks = lastTicks;
        }

        private static long FirstSeen(long firstTicks, long lastTicks)
        {
            return firstTicks > 0 ? firstTicks : lastTicks;
        }

        internal static long FirstSeenOf(long firstTicks, long lastTicks)
        {
            return FirstSeen(firstTicks, lastTicks);
        }

        internal static void InterlockedMax(ref long target, long value)
        {
            // Compare-and-swap loop that raises target to value; it retries when another thread
            // wrote in between and stops once target is at least value.
            long current = Interlocked.Read(ref target);
            while (value > current)
            {
                long seen = Interlocked.CompareExchange(ref target, value, current);
                if (seen == current) return;
                current = seen;
            }
        }

        internal static void InterlockedMin(ref long target, long value)
        {
            // Mirror of InterlockedMax; a target of 0 stays 0 for any positive value.
            long current = Interlocked.Read(ref target);
            while (value < current)
            {
                long seen = Interlocked.CompareExchange(ref target, value, current);
                if (seen == current) return;
                current = seen;
            }
        }
    }
}
