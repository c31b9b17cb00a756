using System;
using System.Collections.Generic;
using TalroTix.Station;

namespace TalroTix.LOT
{
    /// <summary>
    /// The broker's LOT runtime settings: the action wall-clock timeout, the interpreter's loop
    /// guards, the topic-aggregate ceiling, and the operator-disabled construct families. Bound
    /// from the <c>LOTConfiguration:LotRuntime</c> section; every property has a safe default,
    /// so an absent section keeps the shipped behavior bit for bit.
    /// </summary>
    public class LotRuntimeConfiguration
    {
        /// <summary>
        /// The Language of Things version this broker compiles and runs, as a "major.minor"
        /// string.
        /// </summary>
        public const string LanguageVersion10 = "1.0";

        /// <summary>The only version this build runs.</summary>
        public const string ShippedDefaultLanguageVersion = LanguageVersion10;

        /// <summary>Test-only override of the shipped default (see <see cref="EffectiveLanguageVersion"/>).</summary>
        internal static string? DefaultLanguageVersionForTests;

        /// <summary>The default action wall-clock timeout, in seconds; 0 disables the timeout.</summary>
        public const int DefaultActionTimeoutSeconds = 30;

        /// <summary>The action wall-clock timeout in seconds; null = the built-in default (30).</summary>
        public int? ActionTimeoutSeconds { get; set; }

        /// <summary>
        /// The LoT version this broker resolves clauses against when a script declares none;
        /// blank means the shipped default. Any value other than "1.0" is rejected at startup.
        /// </summary>
        public string LanguageVersion { get; set; }

        /// <summary>The effective LoT version the parser and compiler resolve clauses against.</summary>
        public string EffectiveLanguageVersion =>
            !string.IsNullOrWhiteSpace(LanguageVersion) ? LanguageVersion.Trim()
                : (DefaultLanguageVersionForTests ?? ShippedDefaultLanguageVersion);

        /// <summary>The effective action wall-clock timeout in seconds; 0 disables the timeout.</summary>
        public int EffectiveActionTimeoutSeconds => ActionTimeoutSeconds ?? DefaultActionTimeoutSeconds;

        /// <summary>The interpreter's loop iteration guard.</summary>
        public int MaxLoopIterations { get; set; } = 1000000;

        /// <summary>The interpreter's estimated local-memory ceiling, in bytes.</summary>
        public long LoopMemoryBytes { get; set; } = 67108864L;

        /// <summary>The topic-aggregate ceiling.</summary>
        public int AggregateTopicLimitMax { get; set; } = 10000;

        /// <summary>
        /// Construct families the operator switches off broker-wide (1.9.9) — loop control
        /// (WHILE, FOR, LOOP) and the CALL constructs listed in <see cref="SupportedDisabledConstructs"/>.
        /// Names are case-insensitive; underscore and space spellings normalize to the same
        /// name ("call_llm" == "call llm").
        /// </summary>
        public List<string> DisabledConstructs { get; set; } = new();

        /// <summary>The construct names the LotRuntime:DisabledConstructs list accepts.</summary>
        public static readonly IReadOnlyList<string> SupportedDisabledConstructs = new[]
            { "WHILE", "FOR", "LOOP", "CALL PYTHON", "CALL AGENT", "CALL LLM", "CALL MCP", "CALL ACTION" };

        /// <summary>Case-, whitespace- and underscore-insensitive normal form used for matching.</summary>
        internal static string NormalizeConstructName(string? name)
        {
            // Null, empty and blank names all normalize to an empty string, which matches no
            // supported construct.
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            // Example: "  call__llm " becomes "CALL", "LLM" and joins to "CALL LLM"; repeated
            // separators collapse because empty entries are dropped.
            var parts = name!.Trim().ToUpperInvariant()
                .Split(new[] { ' ', '\t', '_' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(' ', parts);
        }

        /// <summary>
        /// The construct argument is compared ordinally as given, so callers must pass the
        /// normalized upper-case form such as "CALL LLM".
        /// </summary>
        public bool IsConstructDisabled(string construct)
        {
            var list = DisabledConstructs;
            // A null list, as well as an empty one, means nothing is disabled.
            if (list == null || list.Count == 0)
                return false;
            foreach (var name in list)
            {
                // Each configured entry is normalized on every call; only the list side is
                // normalized.
                if (string.Equals(NormalizeConstructName(name), construct, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the shipped broker configuration has <paramref name="construct"/> operator-disabled
        /// (1.9.9). False when the broker configuration or its LoT runtime block is absent —
        /// the safe, shipped default.
        /// </summary>
        public static bool IsConstructDisabledOnThisBroker(string construct)
            => TalroTix.MQTT.Config.MQTTConfig?.LotRuntime?.IsConstructDisabled(construct) ?? false;

        /// <summary>
        /// Startup validation of the LotRuntime section: unknown disabled-construct names,
        /// an unsupported LanguageVersion string and out-of-range limits each become one message.
        /// Unknown names are rejected, not ignored — a typo'd switch silently leaves the
        /// construct enabled, which is the worse failure mode.
        /// </summary>
        public List<string> Validate()
        {
            // Every problem is collected rather than stopping at the first, so one startup shows
            // all issues.
            var issues = new List<string>();
            // A null list is skipped, matching IsConstructDisabled's treatment of null as nothing
            // disabled.
            if (DisabledConstructs != null)
            {
                foreach (var name in DisabledConstructs)
                {
                    var normalized = NormalizeConstructName(name);
                    var known = false;
                    foreach (var supported in SupportedDisabledConstructs)
                    {
                        // Supported names are already in normal form, so ordinal comparison
                        // against the normalized entry is enough.
                        if (string.Equals(supported, normalized, StringComparison.Ordinal))
                        { known = true; break; }
                    }
                    // The message quotes the entry as the operator wrote it, not its normalized
                    // form.
                    if (!known)
                        issues.Add($"LotRuntime.DisabledConstructs entry '{name}' is not a construct this broker can disable " +
                                   $"(supported: {string.Join(", ", SupportedDisabledConstructs)}).");
                }
            }
            // Blank means the shipped default and passes; the check trims before comparing, as
            // EffectiveLanguageVersion does.
            if (!string.IsNullOrWhiteSpace(LanguageVersion)
                && !string.Equals(LanguageVersion.Trim(), LanguageVersion10, StringComparison.Ordinal))
            {
                // "0.9" gets its own message; it is still rejected like any other version.
                if (string.Equals(LanguageVersion.Trim(), "0.9", StringComparison.Ordinal))
                    issues.Add($"LotRuntime.LanguageVersion '0.9' is not a LoT version this broker runs " +
                               $"(supported: \"{LanguageVersion10}\"). Outside TRY the runtime already matches broker 2.22 and earlier.");
                else
                    issues.Add($"LotRuntime.LanguageVersion '{LanguageVersion}' is not a LoT version this broker runs " +
                               $"(supported: \"{LanguageVersion10}\").");
            }
            // Null passes, since it means the 30-second default; zero passes and is only warned
            // about at startup.
            if (ActionTimeoutSeconds is < 0)
                issues.Add($"LotRuntime.ActionTimeoutSeconds {ActionTimeoutSeconds} is invalid " +
                           "(must be 0 or greater; 0 disables the wall clock).");
            // The remaining limits have positive defaults, so these fire only when configuration
            // sets them to zero or below.
            if (MaxLoopIterations < 1)
                issues.Add($"LotRuntime.MaxLoopIterations {MaxLoopIterations} is invalid (must be >= 1).");
            if (LoopMemoryBytes < 1)
                issues.Add($"LotRuntime.LoopMemoryBytes {LoopMemoryBytes} is invalid (must be >= 1).");
            if (AggregateTopicLimitMax < 1)
                issues.Add($"LotRuntime.AggregateTopicLimitMax {AggregateTopicLimitMax} is invalid (must be >= 1).");
            return issues;
        }

        /// <summary>Logs operator warnings for risky-but-legal settings.</summary>
        public void LogStartupWarnings()
        {
            // Only an explicit 0 warns; null keeps the default timeout and stays quiet.
            if (ActionTimeoutSeconds == 0)
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "LotRuntime",
                    "LotRuntime.ActionTimeoutSeconds is 0: action wall-clock timeout is disabled.",
                    "LotRuntime.ActionTimeoutSeconds is 0: action wall-clock timeout is disabled.");
        }
    }
}
