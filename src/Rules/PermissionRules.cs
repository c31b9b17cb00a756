using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Serilog;
using MQTTnet;
using TalroTix.Station;
using TalroTix.Helpers;
using TalroTix.Commands;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TalroTix.Users;
using TalroTix.LOT;
using TalroTix.LOT.Validation;
using TalroTix.Licensing;

namespace TalroTix.Rules
{
    /// <summary>
    /// Permission rule engine. Parses the `.lot` rule text into per-operation rule lists
    /// (priority-ordered), compiles each rule to C#, and exposes the lookup/evaluation API.
    ///
    /// ## Thread-safety model
    ///
    /// The live ruleset is one immutable <see cref="RuleSet"/> snapshot published through a
    /// single reference (<see cref="_liveRuleSet"/>) with <c>Volatile</c> reads and writes. Every read site —
    /// <see cref="RulesByOperation"/>, <see cref="CompiledScripts"/>, <see cref="HasRulesFor"/>,
    /// <see cref="TryCheckPermission"/> — takes its own snapshot once and works off that
    /// consistent pair; a permission check on the MQTT protocol transport path therefore never
    /// observes a half-compiled or torn ruleset.
    ///
    /// Writers (<see cref="ParseRules"/>, <see cref="RegisterSingleRuleInMemory"/>,
    /// <see cref="AddRule"/>, <see cref="RemoveRule"/>, <see cref="PersistCurrentRules"/>) are
    /// serialized by <see cref="RuleWriteLock"/>. A write copies the live rule lists (built on a
    /// plain <c>Dictionary</c>, which is thread-safe for concurrent reads), compiles any new
    /// scripts OUTSIDE the lock, then takes the lock only for the brief copy-and-publish swap.
    ///
    /// ## Limitations
    ///
    /// <see cref="AddRule"/> and <see cref="RemoveRule"/> remain read-modify-write on the on-disk
    /// rules file keyed by rule NAME (not file offset), so they cannot corrupt the `.lot` file.
    /// However they are not concurrency-safe across processes, and a concurrent external edit
    /// of the file can be lost. The in-memory read path is fully safe.
    /// </summary>
    public static class PermissionRules
    {
        private static string rulesFilePath = null!;

        private static readonly StringComparer RuleNameComparer = StringComparer.OrdinalIgnoreCase;

        // The live ruleset: an immutable pair of the per-operation rule map and the name→script
        // map, published as ONE reference so a reader can never observe the rules and scripts at
        // different versions. Volatile reads/writes give publication ordering; no lock is needed
        // on the read path.
        private static RuleSet _liveRuleSet = new RuleSet(
            new Dictionary<OperationType, List<RuleProvider>>(),
            new Dictionary<string, LOTScript>(RuleNameComparer));

        /// <summary>Topic index over the PublishPayload rules, rebuilt with every published ruleset.</summary>
        private static PublishPayloadTopicIndex _publishPayloadIndex = PublishPayloadTopicIndex.Build(null);

        /// <summary>
        /// Serializes writers (parse / register / add / remove / persist) so concurrent writes
        /// never interleave their copy-compile-publish sequences. Readers do not take this lock.
        /// </summary>
        private static readonly object RuleWriteLock = new object();

        /// <summary>Built-in rules that stay replaceable (the permissive catch-alls); every other built-in is locked.</summary>
        private static readonly HashSet<string> _seedRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AllowPublishTopic",
            "AllowSubscribeTopic",
            "AllowConnect"
        };

        /// <summary>Rule names dropped from persisted rules files when they are reconciled.</summary>
        private static readonly HashSet<string> _retiredRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AllowAssetInstall",
            "AllowAssetUninstall",
            "AllowAssetStart",
            "AllowAssetStop",
            "AllowAssetPolicySet"
        };

        /// <summary>Maximum number of catch-all PublishPayload rules.</summary>
        private const int MaxPublishPayloadCatchAllRules = 64;

        /// <summary>
        /// Snapshot of the live rule map. Each read site takes its own snapshot once and then
        /// works off that immutable dictionary, so a concurrent write (which builds a NEW
        /// dictionary and atomically swaps the reference) can never shift entries out from under
        /// an in-flight permission check.
        /// </summary>
        public static Dictionary<OperationType, List<RuleProvider>> RulesByOperation
        {
            get
            {
                RuleSet live = Live;
                return live.Rules;
            }
        }

        /// <summary>
        /// Snapshot of the compiled rule scripts keyed by rule ID. Taken from the same
        /// <see cref="RuleSet"/> as <see cref="RulesByOperation"/>, so the two always reflect the
        /// same version of the ruleset.
        /// </summary>
        public static Dictionary<string, LOTScript> CompiledScripts
        {
            get
            {
                RuleSet live = Live;
                return live.Scripts;
            }
        }

        /// <summary>Lowest priority number a locked built-in rule may use. User rules at a lower
        /// number (higher priority) could shadow built-in rules and bypass the protected
        /// root-backstop set, so <see cref="ParseRules"/> and <see cref="AddRule"/> reject them.</summary>
        public const int UserPriorityFloor = 100;

        /// <summary>Priority the permissive catch-all rules (AllowPublishTopic '#', AllowConnect,
        /// …) are seeded at. A user rule slower than this would never be consulted, so
        /// <see cref="ParseRules"/> and <see cref="AddRule"/> reject it instead of silently
        /// accepting a rule that can never fire.</summary>
        public const int SeedCatchAllPriority = 1000000;

        internal const string RbacLicenseRequiredMessage =
            "RBAC / Topic Access Control rules require a Growth or Enterprise license.";

        /// <summary>
        /// The single user-priority band (<see cref="UserPriorityFloor"/> … <see cref="SeedCatchAllPriority"/>),
        /// enforced identically wherever a rule is parsed — a single rule added through
        /// <see cref="AddRule"/>, or a project's <c>rules.lot</c> through <see cref="MergeProjectRules"/>.
        /// The protected band (below 100) and the unusable band (above the catch-all priority) are
        /// refused the same way here.
        /// </summary>
        private static bool IsPriorityAllowedForUserRules(int priority, out string reason)
        {
            // Band check: 100 through 1000000 inclusive is accepted. For example, 99 is refused as
            // reserved, and 1000001 is refused as unreachable.
            if (priority < UserPriorityFloor)
            {
                reason = $"Priority {priority} is reserved for locked system rules. " +
                         $"Use a priority of {UserPriorityFloor} or higher (lower number = stronger).";
                return false;
            }

            // A rule exactly at 1000000 is allowed. It ties with the catch-alls and is evaluated
            // together with them.
            if (priority > SeedCatchAllPriority)
            {
                reason = $"Priority {priority} is weaker than the permissive catch-alls at {SeedCatchAllPriority}, so the rule would never be consulted. " +
                         $"Use a priority of {SeedCatchAllPriority} or lower (lower number = stronger).";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Every persisted rule name that is part of the built-in ruleset, considering
        /// insensitive match in rule name.
        /// </summary>
        private static HashSet<string> _builtInRuleNames = null!;
        private static HashSet<string> _lockedRuleNames = null!;
        private static bool _rulesLoadedFromDisk;

        internal static IReadOnlyCollection<string> GetBuiltInRuleNames()
        {
            EnsureBuiltInRuleNames();
            return _builtInRuleNames;
        }

        public static bool IsBuiltInRule(string ruleName)
        {
            if (string.IsNullOrWhiteSpace(ruleName))
                return false;
            EnsureBuiltInRuleNames();
            return _builtInRuleNames.Contains(ruleName);
        }

        /// <summary>Number of rules currently loaded that are NOT part of the built-in rule set
        /// (user/project rules). Used to enforce the tier rule limit — built-in rules are never
        /// counted against RuleLimit.</summary>
        public static int CountNonBuiltInRules()
        {
            // The count is over script-map keys, so a rule counts once even if its provider
            // appears under several operations.
            Dictionary<string, LOTScript> scripts = CompiledScripts;
            int count = 0;
            foreach (string name in scripts.Keys)
            {
                if (!IsBuiltInRule(name))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// True when a built-in rule's name is protected from removal/replacement by the coded
        /// rule set. User rules don't have this guarantee — any name not in the built-in list is
        /// removable and replaceable.
        /// </summary>
        public static bool IsLockedRule(string ruleName)
        {
            if (string.IsNullOrWhiteSpace(ruleName))
                return false;
            EnsureBuiltInRuleNames();
            return _lockedRuleNames.Contains(ruleName);
        }

        /// <summary>
        /// Throw away any user edits to the built-in rules and reinstall the coded rule set:
        /// the exact rule texts from <see cref="GetDefaultRules"/>, with their canonical
        /// priorities. Used when an operator explicitly wants the baseline permission policy back.
        /// </summary>
        public static void ResetToBuiltInRules()
        {
            // This goes through ParseRules only. The live ruleset is replaced with the defaults
            // and every user rule leaves memory, but the rules file is not rewritten here.
            ParseRules(GetDefaultRules());
        }

        /// <summary>
        /// Persists the currently active per-operation rule map back to <c>rules.lot</c>.
        /// The write is serialized with the other rule writers and swapped into place atomically.
        /// </summary>
        /// <returns>True when the rules file was written successfully.</returns>
        public static bool PersistCurrentRules()
        {
            try
            {
                EnsureBuiltInRuleNames();
                // The path is refreshed from the runtime configuration on every persist, not just
                // at Initialize.
                rulesFilePath = StationRuntime.ConfigPathRules;
                lock (RuleWriteLock)
                {
                    return SerializeAndWriteRules();
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "PersistCurrentRules",
                    "Failed to persist permission rules: " + ex.Message,
                    "Error: {ErrorMessage}",
                    ex.Message);
                return false;
            }
        }

        private static bool SerializeAndWriteRules()
        {
            // Never persist a ruleset that was not fully loaded from disk: the live map is
            // empty/partial until the on-disk rules have been processed, and writing it back
            // would truncate the operator's rules.lot.
            if (!_rulesLoadedFromDisk)
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "PersistCurrentRules",
                    "Skipped persisting permission rules — the rules engine has not finished loading from rules.lot yet.");
                return false;
            }

            // Serialize the CURRENT live ruleset: the original code of every loaded rule, by name.
            RuleSet persist = Live;
            Dictionary<string, string> remainingByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (List<RuleProvider> group in persist.Rules.Values)
            {
                foreach (RuleProvider provider in group)
                {
                    if (string.IsNullOrWhiteSpace(provider.Name) || string.IsNullOrWhiteSpace(provider.OriginalCode))
                        continue;
                    // TryAdd keeps the first provider seen for a name. Each text is trimmed so the
                    // blank-line joins below stay uniform.
                    remainingByName.TryAdd(provider.Name, provider.OriginalCode.Trim());
                }
            }

            StringBuilder sb = new StringBuilder();

            // Walk the built-in texts first, in their canonical order: locked built-ins are
            // written from the coded text, replaceable built-ins with their live code.
            foreach (string ruleText in SplitRulesText(GetDefaultRules()))
            {
                string ruleName = GetRuleName(ruleText);
                if (string.IsNullOrWhiteSpace(ruleName))
                {
                    continue;
                }

                // Locked built-ins are written from the coded text even if the live copy differs,
                // so the file always carries the canonical locked set.
                if (IsLockedRule(ruleName))
                {
                    remainingByName.Remove(ruleName);
                    sb.Append(ruleText.Trim()).Append("\n\n");
                    continue;
                }

                // A replaceable built-in that is not loaded is omitted, which matches how
                // reconciliation treats a deleted seed.
                if (remainingByName.Remove(ruleName, out string? remainingText))
                {
                    sb.Append(remainingText).Append("\n\n");
                }
            }

            // Then the user rules in compiled-script order, followed by any remaining rules.
            foreach (string compiledRuleName in persist.Scripts.Keys)
            {
                if (remainingByName.Remove(compiledRuleName, out string? remainingText))
                {
                    sb.Append(remainingText).Append("\n\n");
                }
            }

            // This catches rules that have a provider but no entry in the script map, so that no
            // loaded text is lost from the file.
            foreach (string extra in remainingByName.Values)
            {
                sb.Append(extra).Append("\n\n");
            }
            return WriteFileAtomically(rulesFilePath, sb.ToString().TrimEnd() + "\n");
        }

        /// <summary>
        /// Writes file content without exposing a partial rules file to a concurrent reader: the bytes are written to a
        /// unique sibling temp file (same directory, so the move stays on one filesystem), then swapped into place with
        /// File.Move(overwrite). Returns false when the temp write or the swap fails.
        /// </summary>
        private static bool WriteFileAtomically(string path, string content)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The temp file sits next to the target, for example ".rules.lot.tmp-<32 hex digits>".
            // That keeps File.Move a rename on the same filesystem, and the Guid keeps concurrent
            // writers from sharing a temp file.
            string tempPath = Path.Combine(
                string.IsNullOrEmpty(dir) ? "." : dir,
                $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");

            try
            {
                File.WriteAllText(tempPath, content);
                // The target is replaced in one move, so readers see either the old file or the
                // complete new one.
                File.Move(tempPath, path, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "PersistCurrentRules",
                    $"Failed to atomically write rules file '{path}': " + ex.Message,
                    "Error: {ErrorMessage}",
                    ex.Message);

                // Cleanup is best effort. A failure to delete the temp file must not mask the
                // original error, which has already been logged.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    /* best effort */
                }

                return false;
            }
        }

        internal static string TierLimitExceededMessage =>
            $"Tier limit exceeded: Maximum allowed rules are {TierLimits.RuleLimit}. Please contact Calrorel: " +
            $"<a href=\"https://vendor.example/contact\">vendor.example</a>";

        /// <summary>
        /// Project load path: merges a project's rules.lot into the running broker. The merge is
        /// ADDITIVE — the project rules are layered over the existing in-memory ruleset by rule
        /// NAME, so the built-in defaults and any rules already loaded stay in effect unless the
        /// project supplies a rule with the same name (which replaces it).
        ///
        /// Each rule in the project file goes through the same checks as AddRule: license, tier
        /// rule-count limit, syntax, priority band, PublishPayload validation, then compile, then
        /// UPSERT in memory. Built-in rules are never overridden: a project rule that collides
        /// with a built-in rule name is skipped with a warning. A rule that fails to parse or
        /// compile is skipped with a warning; the rest of the project is still applied.
        ///
        /// The topic routing map is rebuilt once at the end. Nothing here touches rules.lot on
        /// disk — the project file does not replace the broker's rules file.
        /// </summary>
        /// <param name="rulesText">Raw content of a project's rules.lot.</param>
        /// <returns>Warnings for each rule that was skipped; empty when every rule merged cleanly.</returns>
        public static IReadOnlyList<string> MergeProjectRules(string rulesText)
        {
            List<string> warnings = new List<string>();

            // Null, empty or whitespace project text merges nothing and returns no warnings.
            if (string.IsNullOrWhiteSpace(rulesText))
                return warnings;

            foreach (string ruleText in SplitRulesText(rulesText))
            {
                string ruleName = GetRuleName(ruleText);
                if (string.IsNullOrWhiteSpace(ruleName))
                    continue;

                // Project rules can never replace any built-in, including the replaceable seeds.
                // AddRule, by contrast, only refuses locked names.
                if (IsBuiltInRule(ruleName))
                {
                    string warning = $"Rule '{ruleName}': skipped — built-in rules cannot be overridden.";
                    warnings.Add(warning);
                    Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "MergeProjectRules",
                        $"Skipping project rule '{ruleName}' — built-in rules cannot be overridden.",
                        "Rule: {RuleName}",
                        ruleName);
                    continue;
                }

                if (!TierLimits.RBACEnabled)
                {
                    warnings.Add($"Rule '{ruleName}': {RbacLicenseRequiredMessage} Skipped.");
                    Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "MergeProjectRules",
                        $"Skipping project rule '{ruleName}' — RBAC rules require a Growth or Enterprise license.",
                        "Rule: {RuleName}",
                        ruleName);
                    continue;
                }

                // This is the pre-check for a new name. TryReplaceRuleInMemory repeats it under
                // the write lock, and a refusal there is reported with the same limit message.
                if (!IsRuleLoaded(ruleName) && CountNonBuiltInRules() >= TierLimits.RuleLimit)
                {
                    warnings.Add(RefuseProjectRuleOverLimit(ruleName));
                    continue;
                }

                try
                {
                    ParseResultRule parseResult = TryParseRule(ruleText);
                    if (!parseResult.Success)
                    {
                        // On any failure the name is also removed from memory. A project rule that
                        // fails validation therefore takes away a previously loaded rule of the
                        // same name, rather than leaving the old one in place.
                        RemoveRuleFromMemory(ruleName);
                        string reason = parseResult.Errors.FirstOrDefault() ?? "unknown";
                        warnings.Add($"Rule '{ruleName}': {reason}");
                        Logger.LogActionAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "MergeProjectRules",
                            "Failed to parse project rule '{RuleName}': {Message}",
                            ruleName,
                            reason);
                        continue;
                    }

                    if (!IsPriorityAllowedForUserRules(parseResult.ParsedRule.Priority, out string priorityRejectReason))
                    {
                        RemoveRuleFromMemory(ruleName);
                        warnings.Add($"Rule '{ruleName}': {priorityRejectReason} Skipped.");
                        Logger.LogActionAsync(
                            Logger.Level.Warning,
                            Logger.Outcome.Fail,
                            "MergeProjectRules",
                            "Rejecting project rule '{RuleName}' — priority outside the user band.",
                            ruleName);
                        continue;
                    }

                    if (!TryValidatePublishPayloadRule(parseResult.ParsedRule, out string publishPayloadError))
                    {
                        RemoveRuleFromMemory(ruleName);
                        warnings.Add($"Rule '{ruleName}': {publishPayloadError}");
                        continue;
                    }

                    if (!TryValidatePublishPayloadCatchAllQuota(parseResult.ParsedRule, LivePublishPayloadRulesSnapshot(), out string catchAllError))
                    {
                        RemoveRuleFromMemory(ruleName);
                        warnings.Add($"Rule '{ruleName}': {catchAllError}");
                        continue;
                    }

                    (RuleProvider ruleToAdd, LOTScript script) = CompileRule(parseResult.ParsedRule, ruleText);
                    // This compile only serves as the deploy gate, to surface code that cannot
                    // compile. The rule that actually goes live is recompiled inside
                    // TryReplaceRuleInMemory.
                    string compileError = CompileForDeploy(script);
                    if (compileError != null)
                    {
                        RemoveRuleFromMemory(ruleName);
                        warnings.Add($"Rule '{ruleName}': {compileError}");
                        continue;
                    }

                    if (!TryReplaceRuleInMemory(ruleName, parseResult.ParsedRule, ruleText))
                    {
                        warnings.Add(RefuseProjectRuleOverLimit(ruleName));
                        continue;
                    }

                    foreach (string deployWarning in PublishPayloadDeployWarnings(parseResult.ParsedRule, parseResult.Warnings))
                    {
                        warnings.Add($"Rule '{ruleName}': {deployWarning}");
                    }
                }
                catch (Exception ex)
                {
                    RemoveRuleFromMemory(ruleName);
                    warnings.Add($"Rule '{ruleName}': {ex.Message}");
                    Logger.LogActionAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "MergeProjectRules",
                        "Failed to merge project rule '{RuleName}': {Message}",
                        ruleName,
                        ex.Message);
                }
            }

            // The routing map is rebuilt once after all project rules, including after failures,
            // because RemoveRuleFromMemory does not rebuild it.
            ScriptManager.RebuildTopicRoutingMap();
            return warnings;
        }

        /// <summary>
        /// Builds the built-in rule-name set exactly once. The built-in set is fixed at runtime
        /// (the default-rules text plus the seeded rule names), so reparsing the default-rules
        /// text on every lookup would burn per-call CPU for nothing.
        /// </summary>
        private static void EnsureBuiltInRuleNames()
        {
            // This check takes no lock. Two threads may both build the sets. Both builds come from
            // the same coded text, so either result gives the same contents.
            if (_builtInRuleNames != null)
                return;

            HashSet<string> builtInRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> lockedRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string ruleText in SplitRulesText(GetDefaultRules()))
            {
                string ruleName = GetRuleName(ruleText);
                if (!string.IsNullOrWhiteSpace(ruleName))
                {
                    builtInRuleNames.Add(ruleName);
                    // Every built-in name that is not one of the three seed names becomes locked.
                    if (!_seedRuleNames.Contains(ruleName))
                    {
                        lockedRuleNames.Add(ruleName);
                    }
                }
            }

            // Publish the locked set first: readers test _builtInRuleNames for completion.
            _lockedRuleNames = lockedRuleNames;
            _builtInRuleNames = builtInRuleNames;
        }

        /// <summary>
        /// Removes a rule from the live ruleset (rules map + script map) without touching the
        /// on-disk file. Used by <see cref="MergeProjectRules"/> to roll back a rule that failed
        /// to parse, compile or validate, so a failed merge never leaves a degraded rule behind.
        /// </summary>
        /// <param name="ruleName">The rule to remove from memory.</param>
        private static void RemoveRuleFromMemory(string ruleName)
        {
            lock (RuleWriteLock)
            {
                (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();

                RemoveFromCopy(rules, scripts, ruleName);
                PublishRuleSet(rules, scripts);
            }
        }

        private static string RefuseProjectRuleOverLimit(string ruleName)
        {
            LicenseManager.NoteLimitHit("maxRules");
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                "MergeProjectRules",
                $"Skipping project rule '{ruleName}' — tier rule limit ({TierLimits.RuleLimit}) reached.",
                "Rule: {RuleName}",
                ruleName);
            return $"Rule '{ruleName}': {TierLimitExceededMessage} Skipped.";
        }

        /// <summary>
        /// Compiles <paramref name="parsedRule"/> and publishes it by rule NAME to the live ruleset: any existing rule with the same
        /// name is removed first, otherwise the rule is added (subject to the tier rule-count
        /// limit, which is only checked for a genuinely new rule). Unlike AddRule this never
        /// touches the on-disk rules file.
        /// </summary>
        /// <returns>
        /// True when the rule is live in memory; false when the tier limit refused a new rule name.
        /// </returns>
        private static bool TryReplaceRuleInMemory(string ruleName, RuleProvider parsedRule, string ruleText)
        {
            // Compile first: the compilation pipeline is the risky part and it runs with no
            // lock held, so readers keep using the current live ruleset meanwhile.
            (RuleProvider ruleToAdd, LOTScript script) = CompileRule(parsedRule, ruleText);

            lock (RuleWriteLock)
            {
                // Tier limit, checked under the write lock against the CURRENT live ruleset (an
                // upsert of an already-loaded rule never grows the count).
                Dictionary<string, LOTScript> currentScripts = Live.Scripts;
                // Both names are checked because the name extracted from the text and the parsed
                // name could differ. Matching either one counts as an upsert that does not grow
                // the rule count.
                bool replacing =
                    currentScripts.ContainsKey(ruleName) ||
                    currentScripts.ContainsKey(ruleToAdd.Name);

                // This counts against the live ruleset while holding the write lock. The earlier
                // check in MergeProjectRules ran without the lock and could be stale.
                if (!replacing && CountNonBuiltInRules() >= TierLimits.RuleLimit)
                {
                    return false;
                }

                // Copy the live state, drop any copy of the old/replacement rule, then add the
                // compiled one, and publish the new ruleset atomically.
                (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();

                RemoveFromCopy(rules, scripts, ruleName);
                AddToCopy(rules, scripts, ruleToAdd, script);
                PublishRuleSet(rules, scripts);
            }

            return true;
        }

        /// <summary>
        /// Removes a rule from memory unless it is built-in: built-ins are never removed.
        /// </summary>
        /// <returns>True when the rule is no longer loaded.</returns>
        internal static bool RemoveNonBuiltInRule(string ruleName)
        {
            // A blank name counts as "nothing loaded by that name" and reports success without
            // touching the ruleset.
            if (string.IsNullOrWhiteSpace(ruleName))
                return true;

            if (!IsBuiltInRule(ruleName))
            {
                RemoveRuleFromMemory(ruleName);
            }

            // Returns true for a built-in only if it is somehow not loaded. A loaded built-in is
            // never removed here, so the result is false for it.
            return !IsRuleLoaded(ruleName);
        }

        private static bool IsRuleLoaded(string ruleName)
        {
            // This is a linear, case-insensitive scan of the current snapshot's keys. The script
            // map already uses a case-insensitive comparer.
            return CompiledScripts.Keys.Any(name =>
                string.Equals(name, ruleName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Enumerates the names of every rule currently loaded that is NOT part of the built-in
        /// rule set — i.e. the project rules. Callers use it to drop a previous project's rules
        /// through <see cref="RemoveNonBuiltInRule"/>. Built-in rules (AllowConnect,
        /// AllowPublishTopic, …) are intentionally excluded so a reset never strands the broker
        /// without its baseline permission policy.
        /// </summary>
        /// <remarks>The enumeration is live — callers should snapshot it (e.g. <c>.ToList()</c>)
        /// before mutating the rule set, since each <see cref="RemoveNonBuiltInRule"/> rebuilds
        /// the live dictionary.</remarks>
        internal static IEnumerable<string> GetProjectRuleNames()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This reads one snapshot when enumeration starts. Removals during enumeration do not
            // affect the names still being yielded from it.
            foreach (List<RuleProvider> group in RulesByOperation.Values)
            {
                foreach (RuleProvider provider in group)
                {
                    if (!string.IsNullOrWhiteSpace(provider.Name) && !IsBuiltInRule(provider.Name) && seen.Add(provider.Name))
                    {
                        yield return provider.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the permission rules from the configured rules file.
        /// </summary>
        public static void Initialize()
        {
            // Cleared before loading so that SerializeAndWriteRules refuses to persist while the
            // live map is still empty or partial. It is set again only after loading returns
            // without throwing.
            _rulesLoadedFromDisk = false;
            rulesFilePath = StationRuntime.ConfigPathRules;

            LoadRulesFromFile(rulesFilePath);
            CompileRules();

            // If LoadRulesFromFile throws, this line is never reached. Persisting then stays
            // disabled until a later Initialize succeeds.
            _rulesLoadedFromDisk = true;
        }

        private static string EnsureRulesFilePath()
        {
            // The path is read lazily, so AddRule and RemoveRule still find the file if they run
            // before Initialize has set it.
            if (string.IsNullOrEmpty(rulesFilePath))
                rulesFilePath = StationRuntime.ConfigPathRules;
            return rulesFilePath;
        }

        /// <summary>
        /// Loads rules from a file.
        /// </summary>
        /// <param name="filePath">The path to the file.</param>
        private static void LoadRulesFromFile(string filePath)
        {
            bool fileExists = File.Exists(filePath);
            // When the file is missing, the coded defaults are reconciled and written out. The
            // first start therefore creates the rules file with exactly the built-in set.
            string rulesText = fileExists ? File.ReadAllText(filePath) : GetDefaultRules();
            rulesText = ReconcileBuiltInRules(rulesText, out bool changed);

            if (!fileExists)
            {
                // This write is not atomic and does not create the directory, unlike
                // WriteFileAtomically.
                File.WriteAllText(filePath, rulesText);
            }
            else if (changed)
            {
                File.WriteAllText(filePath, rulesText);
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Success,
                    "PermissionRules",
                    "Reconciled persisted rules against the current built-in set: locked built-ins were re-based to their canonical priority bands (lower-priority-number-wins). Custom rules are preserved, and any whose priority fell outside the user band was clamped into it (logged individually).");
            }

            ParseRules(rulesText);
        }

        /// <summary>
        /// Keeps persisted rules consistent with the coded built-in rule set.
        ///
        /// The ruleset is lower-priority-number-wins (see <c>docs/guides/operations/rbac-guide.md</c>
        /// §3.3). A persisted built-in whose priority differs from the coded one is re-based to its
        /// canonical priority.
        ///
        /// Locked built-ins are never preserved as persisted; they always come from the coded
        /// rule set, while persisted edits to replaceable built-ins are preserved. Retired rules
        /// and duplicate definitions are dropped. Anything else is a user rule — kept verbatim,
        /// but clamped into the user priority band if it falls outside it.
        /// </summary>
        private static string ReconcileBuiltInRules(string persistedText, out bool changed)
        {
            EnsureBuiltInRuleNames();

            // Insertion order is the canonical on-disk order (GetDefaultRules).
            List<string> builtInNames = new List<string>();
            Dictionary<string, string> builtInTextsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string ruleText in SplitRulesText(GetDefaultRules()))
            {
                string ruleName = GetRuleName(ruleText);
                if (!string.IsNullOrWhiteSpace(ruleName) && !builtInTextsByName.ContainsKey(ruleName))
                {
                    builtInTextsByName[ruleName] = ruleText.Trim();
                    builtInNames.Add(ruleName);
                }
            }

            List<string> userRuleTexts = new List<string>();
            HashSet<string> seenBuiltInNames = new HashSet<string>(RuleNameComparer);
            HashSet<string> reinstantiatedBuiltInNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> preservedBuiltInTextsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            changed = false;

            foreach (string ruleText in SplitRulesText(persistedText))
            {
                string ruleName = GetRuleName(ruleText);
                if (!string.IsNullOrWhiteSpace(ruleName) && builtInTextsByName.TryGetValue(ruleName, out string canonicalText))
                {
                    reinstantiatedBuiltInNames.Add(ruleName);
                    // Replaceable built-ins keep the operator's body, but their priority is forced
                    // back to the canonical value. For example, an AllowConnect edited to priority
                    // 50 is written back at 1000000.
                    if (_seedRuleNames.Contains(ruleName))
                    {
                        string reconciled = RewriteRulePriority(ruleText.Trim(), GetRulePriority(canonicalText));
                        preservedBuiltInTextsByName[ruleName] = reconciled;
                        if (!string.Equals(reconciled, ruleText.Trim(), StringComparison.Ordinal))
                            changed = true;
                    }
                    else if (GetRulePriority(ruleText) != GetRulePriority(canonicalText) || !string.Equals(ruleText.Trim(), canonicalText, StringComparison.Ordinal))
                    {
                        changed = true;
                    }

                    continue;
                }

                if (!string.IsNullOrWhiteSpace(ruleName) && _retiredRuleNames.Contains(ruleName))
                {
                    changed = true;
                    Logger.LogActionAsync(
                        Logger.Level.Information,
                        Logger.Outcome.Success,
                        "PermissionRules",
                        "Pruned a permission rule retired by an earlier upgrade",
                        "RuleName: {RuleName}",
                        ruleName);
                    continue;
                }

                // seenBuiltInNames, despite its name, tracks user rules. A second user rule with
                // the same name is dropped so that the file agrees with ParseRules, where the
                // first definition wins.
                if (!string.IsNullOrWhiteSpace(ruleName) && !seenBuiltInNames.Add(ruleName))
                {
                    changed = true;
                    Logger.LogActionAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Success,
                        "PermissionRules",
                        "Rule '{RuleName}': dropping a duplicate definition from the persisted rules; the first definition is the one in effect.",
                        ruleName);
                    continue;
                }

                // A user rule carrying a priority that falls outside the user band — either in the
                // protected range (< UserPriorityFloor, where it would shadow built-ins) or above
                // the seeded catch-alls (> SeedCatchAllPriority, where it could never fire) — is
                // re-based into the band so the rewrite persists the corrected priority.
                userRuleTexts.Add(ClampToUserPriorityBand(ruleText.Trim(), ref changed));
            }

            StringBuilder sb = new StringBuilder();
            foreach (string builtInName in builtInNames)
            {
                // A replaceable built-in that the operator deleted from the file stays deleted,
                // because it is written only if it was present in the persisted text.
                if (_seedRuleNames.Contains(builtInName))
                {
                    if (reinstantiatedBuiltInNames.Contains(builtInName))
                        sb.Append(preservedBuiltInTextsByName[builtInName]).Append("\n\n");
                }
                else
                {
                    // A locked built-in that is missing from the file is always reinstated and
                    // counts as a change, so the file gets rewritten.
                    if (!reinstantiatedBuiltInNames.Contains(builtInName))
                        changed = true;
                    sb.Append(builtInTextsByName[builtInName]).Append("\n\n");
                }
            }
            // The output order is always: built-ins in coded order, then user rules in their
            // persisted order.
            foreach (string ruleText in userRuleTexts)
                sb.Append(ruleText).Append("\n\n");

            // The trailing whitespace is trimmed and a single newline appended, so repeated
            // reconciliation of unchanged input produces identical text and changed stays false.
            return sb.ToString().TrimEnd() + "\n";
        }

        /// <summary>
        /// Returns the rule's declared priority (the number after "WITH PRIORITY"), or
        /// <c>int.MinValue</c> when the text has no parseable priority clause.
        /// </summary>
        private static int GetRulePriority(string ruleText)
        {
            // The pattern accepts a leading minus. It returns int.MinValue when there is no clause
            // or the number overflows int, and callers treat int.MinValue as "no priority".
            Match match = Regex.Match(ruleText ?? string.Empty, @"WITH\s+PRIORITY\s+(-?\d+)", RegexOptions.IgnoreCase);
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out int priority))
                return int.MinValue;

            return priority;
        }

        /// <summary>
        /// Rewrites the rule's "WITH PRIORITY n" clause to the given priority, leaving the rest of
        /// the rule text byte-for-byte intact. Used by <see cref="ReconcileBuiltInRules"/> and
        /// <see cref="ClampToUserPriorityBand"/>.
        /// </summary>
        private static string RewriteRulePriority(string ruleText, int newPriority)
        {
            // Regex.Replace rewrites every "WITH PRIORITY n" occurrence in the text, not just the
            // first. Only the number is changed, because group 1 keeps the original spacing and
            // casing of the keyword.
            return Regex.Replace(
                ruleText ?? string.Empty,
                @"(WITH\s+PRIORITY\s+)-?\d+",
                "${1}" + newPriority.ToString(),
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Re-bases a user rule whose priority falls outside the user band into that band,
        /// rewriting only the "WITH PRIORITY n" clause via <see cref="RewriteRulePriority"/> so the
        /// rest of the rule text is preserved byte-for-byte. A priority below the floor
        /// (&lt; <see cref="UserPriorityFloor"/>, the protected range) is raised to the floor; one above
        /// the seed catch-all (&gt; <see cref="SeedCatchAllPriority"/>) is lowered to it. A text with no
        /// extractable priority, or a priority already inside the band, is returned unchanged. Logs
        /// each clamp so the change is visible to the operator.
        /// </summary>
        private static string ClampToUserPriorityBand(string ruleText, ref bool changed)
        {
            int priority = GetRulePriority(ruleText);
            if (priority == int.MinValue)
                return ruleText; // no parseable priority — leave for the parser to judge

            if (IsPriorityAllowedForUserRules(priority, out _))
                return ruleText; // already inside the user band

            // A priority below the band goes to the floor, and anything above goes to the
            // catch-all priority. For example, 5 becomes 100, and 2000000 becomes 1000000.
            int clamped = priority < UserPriorityFloor ? UserPriorityFloor : SeedCatchAllPriority;
            string reconciled = RewriteRulePriority(ruleText, clamped);
            // If the rewrite produced identical text (the clause could not be rewritten), changed
            // stays untouched and nothing is logged.
            if (string.Equals(reconciled, ruleText, StringComparison.Ordinal))
                return ruleText;

            changed = true;
            string ruleName = GetRuleName(ruleText);
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Success,
                "PermissionRules",
                $"Rule '{ruleName}': persisted priority {priority} is outside the user band " +
                $"({UserPriorityFloor}–{SeedCatchAllPriority}); clamped to {clamped}. Review the rule — " +
                "precedence is lower-number-wins (see docs/guides/operations/rbac-guide.md §3.3).");

            return reconciled;
        }

        /// <summary>
        /// Default rules loaded from a string.
        /// These are the baseline rules, written in LOT syntax.
        /// </summary>
        private static string GetDefaultRules()
        {
            return @"
DEFINE RULE AllowUserCreation WITH PRIORITY 10 FOR UserManagementCreation
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowUserRemoval WITH PRIORITY 10 FOR UserManagementRemove
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowUserParameterChange WITH PRIORITY 10 FOR UserManagementUpdate
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowUserPasswordChange WITH PRIORITY 10 FOR UserManagementPasswordChange
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowMcpTokenManagement WITH PRIORITY 10 FOR McpTokenManagement
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowConfigurationChange WITH PRIORITY 10 FOR SystemConfiguration
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowLogTraceCreation WITH PRIORITY 10 FOR LogManagementCreation
    IF USER HAS AllowedLogManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowLogTraceRemoval WITH PRIORITY 10 FOR LogManagementRemove
    IF USER HAS AllowedLogManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowLogTraceChange WITH PRIORITY 10 FOR LogManagementUpdate
    IF USER HAS AllowedLogManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowLogTraceRead WITH PRIORITY 10 FOR LogManagementRead
    IF USER HAS AllowedLogManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysClient WITH PRIORITY 10 FOR SubscribeSys TO TOPIC ""$SYS/#""
    IF USER IS ""root"" OR USER HAS AllowedSystemConfiguration OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeCommandOutput WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Command/Output""
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysProjects WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Projects/#""
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentCards WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/card""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentStatus WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/status""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentMetrics WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/metrics""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentTaskRequests WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/task/+/request""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentTaskResponses WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/task/+/response""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentTaskStreams WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/task/+/stream""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentTaskStatus WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/task/+/status""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgentApprovals WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/+/task/+/approval""
    IF USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysAgents WITH PRIORITY 2 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Agents/#""
    IF USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysSkills WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Skills/#""
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSessionCommandOutput WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/Calrorel/Command/Output/+""
    IF CLIENTID IS TOPIC POSITION 5 AND CLIENTID MATCHES REGEX ""^[^+#/]+$"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowShellCommandExecution WITH PRIORITY 10 FOR ShellCommand
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowCommandExecution WITH PRIORITY 10 FOR CommandCall
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRuleCreation WITH PRIORITY 10 FOR RuleManagementCreation
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRuleDelete WITH PRIORITY 10 FOR RuleManagementRemove
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishSysCommand WITH PRIORITY 10 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Command""
    IF USER HAS AllowedSystemConfiguration OR USER HAS AllowedUserManagement OR USER HAS AllowedLogManagement OR USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishSysConfigNew WITH PRIORITY 10 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Config/New""
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishSysActionInvoke WITH PRIORITY 10 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Actions/+/Invoke""
    ALLOW
DEFINE RULE AllowPublishSysActionRun WITH PRIORITY 10 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Actions/+/Run""
    ALLOW
DEFINE RULE AllowPublishSysHub WITH PRIORITY 10 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Hub/#""
    IF USER IS ""root"" OR USER IS ""admin"" OR USER HAS AllowedSystemConfiguration THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishSysAgentDecision WITH PRIORITY 10 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Agents/+/task/+/approval/decision""
    IF USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishTopic WITH PRIORITY 1000000 FOR Publish TO TOPIC ""#""
    ALLOW
DEFINE RULE AllowSubscribeTopic WITH PRIORITY 1000000 FOR Subscribe TO TOPIC ""#""
    ALLOW
DEFINE RULE AllowConnect WITH PRIORITY 1000000 FOR Connect
    ALLOW
DEFINE RULE AllowModelAdd WITH PRIORITY 10 FOR ModelManagementCreation
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowModelRemove WITH PRIORITY 10 FOR ModelManagementRemove
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRouteAdd WITH PRIORITY 10 FOR RouteManagementCreation
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRouteRemove WITH PRIORITY 10 FOR RouteManagementRemove
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAgentAdd WITH PRIORITY 10 FOR AgentManagementCreation
    IF USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAgentRemove WITH PRIORITY 10 FOR AgentManagementRemove
    IF USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAgentRead WITH PRIORITY 10 FOR AgentRead
    IF USER HAS AllowedAgentRead OR USER HAS AllowedAgentApproval OR USER HAS AllowedAgentManagement OR USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowThingAdd WITH PRIORITY 10 FOR ThingManagementCreation
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowThingRemove WITH PRIORITY 10 FOR ThingManagementRemove
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSkillAdd WITH PRIORITY 10 FOR SkillManagementCreation
    IF USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSkillRemove WITH PRIORITY 10 FOR SkillManagementRemove
    IF USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowMemoryManagement WITH PRIORITY 10 FOR MemoryManagement
    IF USER HAS AllowedAgentManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowActionAdd WITH PRIORITY 10 FOR ActionManagementCreation
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowActionRemove WITH PRIORITY 10 FOR ActionManagementRemove
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowActionRun WITH PRIORITY 1000000 FOR ActionManagementRun
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
";
        }


        /// <summary>
        /// Parses a string of rules, returns a map of Operation => RuleList (sorted by priority).
        /// </summary>
        /// <param name="rulesText">Whole permission rules file content.</param>
        public static void ParseRules(string rulesText)
        {
            int parsedRulesCount = 0;
            List<string> rules = SplitRulesText(rulesText);

            Dictionary<OperationType, List<RuleProvider>> parsedRules = new Dictionary<OperationType, List<RuleProvider>>();
            Dictionary<string, LOTScript> parsedScripts = new Dictionary<string, LOTScript>(RuleNameComparer);

            foreach (string rText in rules)
            {
                    try
                    {
                        var lexer = new Lexer();
                        var tokens = lexer.Tokenize(rText);

                        var parser = new ASTParser(tokens);
                        var root = parser.Parse(rText, ParseType.Rule);

                        var parsedRuleProvider = (RuleProvider)root.RunActions;
                        var isBuiltInRule = IsBuiltInRule(parsedRuleProvider.Name);

                        // The tier limit is applied while parsing only when RBAC is licensed, and
                        // built-in rules never count against it. Rules beyond the limit are
                        // dropped in file order, so the first RuleLimit user rules win.
                        if (TierLimits.RBACEnabled && !isBuiltInRule && parsedRulesCount >= TierLimits.RuleLimit)
                        {
                            Logger.LogEventAsync(
                                Logger.Level.Warning,
                                Logger.Outcome.Fail,
                                "ParseRules",
                                "Rules count exceeds the tier limit. Additional Rules are ignored. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>",
                                "Excess Rules ignored");
                            continue;
                        }

                        // First definition wins. A later rule with the same name (compared
                        // case-insensitively) is logged and ignored. This matches
                        // ReconcileBuiltInRules, which also keeps the first definition.
                        if (parsedScripts.ContainsKey(parsedRuleProvider.Name))
                        {
                            Logger.LogActionAsync(
                                Logger.Level.Warning,
                                Logger.Outcome.Fail,
                                "ParseRules",
                                "Duplicate rule name '{RuleName}' — keeping the first definition and ignoring this one.",
                                parsedRuleProvider.Name);
                            continue;
                        }

                        string generated = new CSharpGenerator().Generate(root);
                        LOTScript script = new LOTScript(parsedRuleProvider.Name, generated);

                        if (parsedRuleProvider.Operation == OperationType.PublishPayload &&
                            !TryValidatePublishPayloadRule(parsedRuleProvider, out string publishPayloadError))
                        {
                            Logger.LogActionAsync(
                                Logger.Level.Warning,
                                Logger.Outcome.Fail,
                                "ParseRules",
                                "Rejecting PublishPayload rule '{RuleName}': {Reason}",
                                parsedRuleProvider.Name,
                                publishPayloadError);

                            continue;
                        }

                        if (parsedRuleProvider.Operation == OperationType.PublishPayload)
                        {
                            parsedRules.TryGetValue(OperationType.PublishPayload, out List<RuleProvider>? catchAllProbe);
                            if (!TryValidatePublishPayloadCatchAllQuota(parsedRuleProvider, catchAllProbe, out string catchAllError))
                            {
                                Logger.LogActionAsync(
                                    Logger.Level.Warning,
                                    Logger.Outcome.Fail,
                                    "ParseRules",
                                    "Rejecting PublishPayload rule '{RuleName}': {Reason}",
                                    parsedRuleProvider.Name,
                                    catchAllError);

                                continue;
                            }
                        }

                        // OriginalCode keeps the untrimmed block text. SerializeAndWriteRules
                        // trims it when writing it back.
                        RuleProvider ruleToAdd = new RuleProvider
                        {
                            Priority = parsedRuleProvider.Priority,
                            OriginalCode = rText,
                            CompiledCode = script,
                            Name = parsedRuleProvider.Name,
                            Operation = parsedRuleProvider.Operation,
                            Topic = parsedRuleProvider.Topic,
                            PayloadModelName = parsedRuleProvider.PayloadModelName,
                            PayloadModelNames = parsedRuleProvider.PayloadModelNames ?? new List<string>(),
                            HasPayloadPredicate = parsedRuleProvider.HasPayloadPredicate,
                            DenySideEffects = parsedRuleProvider.DenySideEffects ?? new List<PublishStatement>(),
                            Statements = parsedRuleProvider.Statements
                        };

                        if (!parsedRules.TryGetValue(ruleToAdd.Operation, out var rulesList))
                        {
                            rulesList = new List<RuleProvider>();
                            parsedRules[ruleToAdd.Operation] = rulesList;
                        }
                        rulesList.Add(ruleToAdd);

                        parsedScripts.Add(parsedRuleProvider.Name, script);

                        // The local count covers only accepted non-built-in rules. Skipped
                        // duplicates and rejected rules do not consume the tier allowance.
                        if (!isBuiltInRule)
                            parsedRulesCount++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogActionAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "Parse Rules",
                            "Failed to parse rule: {Message}",
                            ex.Message);
                    }
            }

            // Each list ends up sorted by ascending priority. List.Sort is not stable, so rules
            // with equal priority may change relative order. The check evaluates every rule of the
            // best priority anyway.
            foreach (var ruleList in parsedRules.Values)
            {
                ruleList.Sort((x, y) => x.Priority.CompareTo(y.Priority));
            }

            // Everything above runs without the lock. The lock only serializes the publish against
            // other writers, so readers never wait on parsing or code generation.
            lock (RuleWriteLock)
            {
                PublishRuleSet(parsedRules, parsedScripts);
            }

            // The routing map is rebuilt after the new ruleset is live, so it is derived from the
            // rules just published.
            ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>
        /// Takes a copy-of state of the current ruleset, so a writer can mutate it without ever
        /// touching the map readers are consulting. The per-operation value lists are copied too:
        /// a write REMOVES rules, and mutating the lists in place would shift entries under a
        /// concurrent reader. The compiled scripts themselves stay shared.
        /// </summary>
        private static (Dictionary<OperationType, List<RuleProvider>> Rules, Dictionary<string, LOTScript> Scripts) CopyLive()
        {
            RuleSet live = Live;

            Dictionary<OperationType, List<RuleProvider>> rules =
                new Dictionary<OperationType, List<RuleProvider>>(live.Rules.Count);
            foreach (KeyValuePair<OperationType, List<RuleProvider>> entry in live.Rules)
            {
                // The lists are copied, not just the dictionary. RemoveFromCopy and AddToCopy
                // mutate lists, and mutating a list a reader is iterating would corrupt that
                // reader's check.
                rules[entry.Key] = new List<RuleProvider>(entry.Value);
            }

            // The new script map keeps the case-insensitive comparer. Without it, name lookups in
            // TryCheckPermission would become case-sensitive after the first write.
            return (rules, new Dictionary<string, LOTScript>(live.Scripts, RuleNameComparer));
        }

        /// <summary>
        /// Splits a rules file content into individual rule blocks, one per "DEFINE RULE".
        /// </summary>
        private static List<string> SplitRulesText(string rulesText)
        {
            List<string> rules = new List<string>();
            // The split is on the exact, case-sensitive "DEFINE RULE". Any text before the first
            // marker becomes a block of its own with the prefix re-added, and a lowercase "define
            // rule" does not start a new block.
            string[] parts = rulesText.Split(new[] { "DEFINE RULE" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    // The prefix is re-added because Split consumes it. For example, "DEFINE RULE
                    // A ... DEFINE RULE B ..." yields "DEFINE RULE A ..." and "DEFINE RULE B ...".
                    rules.Add("DEFINE RULE " + trimmed);
                }
            }

            return rules;
        }

        /// <summary>
        /// Strips any previously-compiled rule with the given name out of the copied rule/script
        /// maps. Name-keyed (not positional) so file order and in-memory order can't drift
        /// independently.
        /// </summary>
        private static void RemoveFromCopy(
            Dictionary<OperationType, List<RuleProvider>> rules,
            Dictionary<string, LOTScript> scripts,
            string ruleName)
        {
            // Keys are copied with ToList because empty operation lists are removed from the
            // dictionary while it is being walked.
            foreach (OperationType op in rules.Keys.ToList())
            {
                List<RuleProvider> list = rules[op];
                list.RemoveAll(r => string.Equals(r.Name, ruleName, StringComparison.OrdinalIgnoreCase));
                // An operation whose last rule was removed is dropped entirely. HasRulesFor and
                // TryCheckPermission therefore see "no rules" rather than an empty list.
                if (list.Count == 0)
                {
                    rules.Remove(op);
                }
            }

            scripts.Remove(ruleName);
        }

        /// <summary>
        /// Upserts a single rule into the copied rule/script maps: any existing entry with
        /// the same name is removed first, then the new rule is added and its operation list
        /// re-sorted by priority.
        /// </summary>
        private static void AddToCopy(
            Dictionary<OperationType, List<RuleProvider>> rules,
            Dictionary<string, LOTScript> scripts,
            RuleProvider ruleToAdd,
            LOTScript script)
        {
            // The old entry is removed first so that a rule renamed into a different operation
            // does not stay under its old operation.
            RemoveFromCopy(rules, scripts, ruleToAdd.Name);

            if (!rules.TryGetValue(ruleToAdd.Operation, out var rulesList))
            {
                rulesList = new List<RuleProvider>();
                rules[ruleToAdd.Operation] = rulesList;
            }
            rulesList.Add(ruleToAdd);

            // The list is re-sorted after every insert to keep the ascending-priority invariant
            // the rest of the engine relies on.
            rulesList.Sort((x, y) => x.Priority.CompareTo(y.Priority));

            scripts[ruleToAdd.Name] = script;
        }

        /// <summary>
        /// Parses and compiles a single rule into a <see cref="RuleProvider"/>/<see cref="LOTScript"/> pair.
        /// Pure — touches no shared state, so it is safe (and is run) with no lock held.
        /// </summary>
        private static (RuleProvider ruleToAdd, LOTScript script) CompileRule(RuleProvider parsedRule, string ruleText)
        {
            Lexer lexer = new Lexer();
            List<Token> tokens = lexer.Tokenize(ruleText);
            ASTParser parser = new ASTParser(tokens);
            Script root = parser.Parse(ruleText, ParseType.Rule);

            string generated = new CSharpGenerator().Generate(root);
            LOTScript script = new LOTScript(parsedRule.Name, generated);

            RuleProvider ruleToAdd = new RuleProvider
            {
                Priority = parsedRule.Priority,
                OriginalCode = ruleText,
                CompiledCode = script,
                Name = parsedRule.Name,
                Operation = parsedRule.Operation,
                Topic = parsedRule.Topic,
                PayloadModelName = parsedRule.PayloadModelName,
                PayloadModelNames = parsedRule.PayloadModelNames ?? new List<string>(),
                HasPayloadPredicate = parsedRule.HasPayloadPredicate,
                DenySideEffects = parsedRule.DenySideEffects ?? new List<PublishStatement>(),
                Statements = parsedRule.Statements
            };

            return (ruleToAdd, script);
        }

        /// <summary>
        /// Compile-to-deploy gate: builds the rule's runtime delegate and returns a load-time error when its
        /// generated code cannot be compiled, so no broken rule reaches the live ruleset. Pure (no shared
        /// state, no logging). Null when clean.
        /// </summary>
        private static string CompileForDeploy(LOTScript script)
        {
            try
            {
                script.EnsureRuleCompiled();
                return null;
            }
            catch (Exception ex)
            {
                // The message carries the script ID (the rule name), so callers can report which
                // rule failed to compile.
                return $"Rule '{script.ID}' does not compile: {ex.Message}";
            }
        }

        /// <summary>
        /// Warnings for a PublishPayload rule whose content-model qualifier (IF PAYLOAD IS &lt;Model&gt;) names a
        /// model that is not deployed. Appended to the parse warnings so every caller surfaces them the same way.
        /// </summary>
        private static List<string> PublishPayloadDeployWarnings(RuleProvider rule, IEnumerable<string> parseWarnings)
        {
            List<string> warnings = new List<string>(parseWarnings ?? Array.Empty<string>());
            if (rule.Operation != OperationType.PublishPayload)
                return warnings;

            // A null model list is treated as empty, so no warnings are produced.
            foreach (string modelName in rule.PayloadModelNames ?? new List<string>())
            {
                if (Models.ModelHandler.FindModelByName(modelName) == null)
                {
                    warnings.Add($"LOT4010: PAYLOAD IS {modelName}: model '{modelName}' is not deployed. " +
                                 $"Publishes matching this rule are denied until the model is added.");
                }
            }

            return warnings;
        }

        /// <summary>
        /// Registers a single rule in memory without writing to the rules file.
        /// </summary>
        /// <param name="parsedRule">The parsed RuleProvider.</param>
        /// <param name="ruleText">The raw LOT text of the rule.</param>
        public static void RegisterSingleRuleInMemory(RuleProvider parsedRule, string ruleText)
        {
            (RuleProvider ruleToAdd, LOTScript script) = CompileRule(parsedRule, ruleText);

            lock (RuleWriteLock)
            {
                // Copy-on-write: mutate a fresh copy, then publish the new ruleset atomically so
                // concurrent readers never observe a torn scripts/rules pair.
                (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();
                AddToCopy(rules, scripts, ruleToAdd, script);
                PublishRuleSet(rules, scripts);
            }
        }

        /// <summary>
        /// Atomically swaps a new immutable <see cref="RuleSet"/> built from the given copies. A
        /// single volatile reference write is the only publication mechanism: readers that
        /// already hold the previous snapshot keep a fully consistent view of the old
        /// rules+scripts pair until they finish their check; new readers see the new pair as a
        /// whole. The copies must not be mutated afterwards — hand-off ownership.
        /// </summary>
        private static void PublishRuleSet(
            Dictionary<OperationType, List<RuleProvider>> rules,
            Dictionary<string, LOTScript> scripts)
        {
            // Rebuild the PublishPayload topic index from the same copy before publishing the ruleset.
            rules.TryGetValue(OperationType.PublishPayload, out var payloadRules);
            // A null payload list is accepted and produces an empty index, the same state as the
            // initial field value.
            PublishPayloadTopicIndex payloadIndex = PublishPayloadTopicIndex.Build(payloadRules);
            Volatile.Write(ref _publishPayloadIndex, payloadIndex);

            // This single volatile write is the publication point. The dictionaries passed in must
            // not be touched after this call, because readers may already be iterating them.
            Volatile.Write(ref _liveRuleSet, new RuleSet(rules, scripts));
        }

        /// <summary>
        /// Immutable pair of the live rule map (operation → priority-ordered provider list) and
        /// the compiled-script map (rule name → script). Always published as one unit and read
        /// as one snapshot, so evaluation can never pair rules from one version with scripts
        /// from another.
        /// </summary>
        private sealed class RuleSet
        {
            public RuleSet(Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts)
            {
                Rules = rules;
                Scripts = scripts;
            }

            public Dictionary<OperationType, List<RuleProvider>> Rules { get; }

            public Dictionary<string, LOTScript> Scripts { get; }
        }

        private static RuleSet Live => Volatile.Read(ref _liveRuleSet);

        /// <summary>
        /// Parses one .lot rule text into a RuleProvider without touching the live rule map.
        /// </summary>
        private static ParseResultRule TryParseRule(string ruleText)
        {
            ParseResultRule result = new ParseResultRule();

            try
            {
                var lexer = new Lexer();
                var tokens = lexer.Tokenize(ruleText);
                var parser = new ASTParser(tokens);
                var root = parser.Parse(ruleText, ParseType.Rule);

                result.Success = true;
                result.ParsedRule = (RuleProvider)root.RunActions;
                foreach (LotDiagnostic diag in parser.ParseWarnings)
                    result.Warnings.Add($"{diag.Code}: {diag.Message}");
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add(ex.Message);
                // Line and column are set only for LotSyntaxException. Other failures leave them
                // null, and PopulateSourceContext still attaches every line.
                result.ErrorLine = (ex as LotSyntaxException)?.Line;
                result.ErrorColumn = (ex as LotSyntaxException)?.Column;
                return result;
            }
        }


        /// <summary>
        /// Adds a single rule (LOT format) to rules.lot. Parses, tier-limit-checks, compiles, registers in memory.
        /// </summary>
        public static Commands.CommandResult AddRule(string ruleText)
        {
            var result = new Commands.CommandResult();

            try
            {
                // Only a matching pair of outer quotes of the same kind is stripped, for example
                // "\"DEFINE RULE ...\"" becomes DEFINE RULE ....
                if (ruleText.StartsWith("\"") && ruleText.EndsWith("\"") ||
                    ruleText.StartsWith("'") && ruleText.EndsWith("'"))
                {
                    ruleText = ruleText.Substring(1, ruleText.Length - 2);
                }

                // Unescaping runs after quote stripping, so an escaped newline inside the quotes
                // becomes a real line break before parsing.
                ruleText = UnescapeRuleText(ruleText);
                ParseResultRule testParse = TryParseRule(ruleText);

                if (!testParse.Success)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the rule.";
                    result.Errors = testParse.Errors;
                    result.EntityType = "Rule";
                    result.ErrorLine = testParse.ErrorLine;
                    result.ErrorColumn = testParse.ErrorColumn;
                    // Source context for the caret diagnostic.
                    PopulateSourceContext(result, ruleText);
                    return result;
                }

                if (!IsPriorityAllowedForUserRules(testParse.ParsedRule.Priority, out string priorityRejectReason))
                {
                    result.Success = false;
                    result.EntityType = "Rule";
                    result.Message = priorityRejectReason;
                    result.Errors.Add(result.Message);
                    return result;
                }

                if (!TryValidatePublishPayloadRule(testParse.ParsedRule, out string publishPayloadError))
                {
                    result.Success = false;
                    result.EntityType = "Rule";
                    result.Message = publishPayloadError;
                    result.Errors.Add(result.Message);
                    return result;
                }

                // The license check comes after parsing and validation, so a user without the
                // license still gets syntax and priority errors first.
                if (!TierLimits.RBACEnabled)
                {
                    result.Success = false;
                    result.Message =
                        "RBAC / Topic Access Control rules require a Growth or Enterprise license. " +
                        "Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>";
                    return result;
                }

                (RuleProvider ruleToAdd, LOTScript script) = CompileRule(testParse.ParsedRule, ruleText);

                string deployCompileError = CompileForDeploy(script);
                if (deployCompileError != null)
                {
                    result.Success = false;
                    result.EntityType = "Rule";
                    result.Message = deployCompileError;
                    result.Errors.Add(result.Message);
                    return result;
                }

                // This check comes after compilation, so a locked name with broken code reports
                // the compile error rather than the lock.
                if (IsLockedRule(ruleToAdd.Name))
                {
                    result.Success = false;
                    result.EntityType = "Rule";
                    result.Message =
                        "Built-in rule '" + ruleToAdd.Name + "' cannot be replaced.";
                    result.Errors.Add(result.Message);
                    return result;
                }

                lock (RuleWriteLock)
                {
                        // An existing rule with the same name is an upsert — it never grows the rule
                        // count, so the tier limit only applies when this is a genuinely new rule name.
                        RuleSet currentLive = Live;
                        bool replacingExistingRule =
                            currentLive.Scripts.ContainsKey(ruleToAdd.Name);
                        // The quota is checked against the live PublishPayload list while holding
                        // the lock. A rule with the same name is excluded from the count, so
                        // replacing a catch-all with a catch-all does not hit the limit.
                        if (!TryValidatePublishPayloadCatchAllQuota(
                                ruleToAdd,
                                LivePublishPayloadRulesSnapshot(),
                                out string catchAllError))
                        {
                            result.Success = false;
                            result.EntityType = "Rule";
                            result.Message = catchAllError;
                            result.Errors.Add(result.Message);
                            return result;
                        }

                        // Only a new name can push the count past RuleLimit. Replacing an existing
                        // rule is allowed even when the limit has already been reached.
                        if (!replacingExistingRule && CountNonBuiltInRules() >= TierLimits.RuleLimit)
                        {
                            LicenseManager.NoteLimitHit("maxRules");
                            result.Success = false;
                            result.Message = TierLimitExceededMessage;
                            return result;
                        }

                        string filePath = EnsureRulesFilePath();

                        // Read the CURRENT file, drop any rule with the same name, append the new
                        // text, and write the whole file back. Keyed by name, not by file offset,
                        // so this stays correct even if rules.lot was edited since startup.
                        List<string> existingTexts = File.Exists(filePath)
                            ? SplitRulesText(File.ReadAllText(filePath))
                            : new List<string>();

                        int removedCount = existingTexts.RemoveAll(text =>
                            string.Equals(GetRuleName(text), ruleToAdd.Name, StringComparison.OrdinalIgnoreCase));

                        // With no existing definition, the text is appended after a platform
                        // newline without rewriting the file. This path does not go through
                        // WriteFileAtomically.
                        if (removedCount == 0)
                        {
                            // Brand-new rule name — append-only (cheaper, and preserves
                            // whatever the file already has).
                            File.AppendAllText(filePath, Environment.NewLine + ruleText);
                        }
                        else
                        {
                            // On replacement the file is rebuilt from its blocks. The updated rule
                            // moves to the end of the file, and its earlier position is not kept.
                            existingTexts.Add(ruleText.Trim());
                            string content = string.Join("\n\n", existingTexts).TrimEnd() + "\n";
                            if (!WriteFileAtomically(filePath, content))
                            {
                                result.Success = false;
                                result.EntityType = "Rule";
                                result.Message =
                                    $"Rule '{ruleToAdd.Name}' could not be updated: the rules file could not be written.";
                                result.Errors.Add(result.Message);
                                return result;
                            }
                        }

                        (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();

                        AddToCopy(rules, scripts, ruleToAdd, script);
                        PublishRuleSet(rules, scripts);
                }

                ScriptManager.RebuildTopicRoutingMap();
                result.Success = true;
                result.EntityName = GetRuleName(ruleText);
                result.Message = result.EntityName;
                // Deploy warnings, such as a payload model not yet deployed, do not block the add.
                // They are returned alongside success.
                result.Warnings.AddRange(PublishPayloadDeployWarnings(ruleToAdd, testParse.Warnings));
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while adding the rule.";
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Attaches the offending source lines keyed by 1-based line number. Only called when the
        /// compile already failed. Each line is run through the with-key redaction first, so a
        /// secret given as "WITH PASSWORD"/"WITH KEY" is never copied out of the request payload.
        /// </summary>
        private static void PopulateSourceContext(Commands.CommandResult result, string sourceCode)
        {
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
                return;

            // Lines are keyed from 1 to match ErrorLine. A trailing carriage return is trimmed so
            // Windows line endings do not show up in the context.
            string[] lines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            for (int i = 0; i < lines.Length; i++)
                result.SourceLines[i + 1] = Commands.LotCommandDispatcher.RedactSensitiveWithClauses(lines[i].TrimEnd('\r'));
        }

        /// <summary>
        /// Converts literal escape sequences (\n) to their actual characters,
        /// so a rule passed as a single-line string with \n markers parses correctly.
        /// </summary>
        private static string UnescapeRuleText(string ruleText)
        {
            // Only the two-character sequence backslash-n is converted. Other escapes such as \t
            // or \" stay literal.
            ruleText = ruleText.Replace(@"\n", "\n");
            return ruleText;
        }


        /// <summary>
        /// Removes a rule (by rule name) from rules.lot and from the in-memory map.
        /// Locked built-in rules are protected and cannot be removed.
        /// </summary>
        public static Commands.CommandResult RemoveRule(string ruleName)
        {
            var result = new Commands.CommandResult();

            try
            {
                ruleName = ruleName.Trim();

                if (IsLockedRule(ruleName))
                {
                    result.Success = false;
                    result.Message = "Built-in rule '" + ruleName + "' cannot be removed.";
                    return result;
                }

                lock (RuleWriteLock)
                {
                    string filePath = EnsureRulesFilePath();

                    // Keyed by rule NAME on the live file. Removing by name also drops duplicate
                    // definitions of the same rule name so repeated Add/Remove can't leave stray
                    // entries behind.
                    List<string> existingTexts = File.Exists(filePath)
                        ? SplitRulesText(File.ReadAllText(filePath))
                        : new List<string>();

                    int removedCount = existingTexts.RemoveAll(text =>
                        string.Equals(GetRuleName(text), ruleName, StringComparison.OrdinalIgnoreCase));

                    // Success is possible when the rule exists only in memory (for example a
                    // project rule) or only in the file. Not found is reported only when it is in
                    // neither.
                    bool loaded = Live.Scripts.ContainsKey(ruleName);
                    if (removedCount == 0 && !loaded)
                    {
                        result.Success = false;
                        result.Message = "Rule '" + ruleName + "' not found.";
                        return result;
                    }

                    if (removedCount > 0)
                    {
                        // Every definition with this name is removed from the file. More than one
                        // is logged, because the file held duplicates that the loader had ignored.
                        if (removedCount > 1)
                        {
                            Logger.LogActionAsync(
                                Logger.Level.Warning,
                                Logger.Outcome.Success,
                                "RemoveRule",
                                "Removed {Count} duplicate definitions of rule '{RuleName}' from the rules file.",
                                removedCount.ToString(),
                                ruleName);
                        }

                        string content = string.Join("\n\n", existingTexts).TrimEnd() + "\n";
                        if (!WriteFileAtomically(filePath, content))
                        {
                            result.Success = false;
                            result.Message = $"Rule '{ruleName}' could not be removed: the rules file could not be written.";
                            return result;
                        }
                    }

                    // This re-enters RuleWriteLock, which the thread already holds. A C# lock is
                    // reentrant for the same thread, so this does not deadlock.
                    RemoveRuleFromMemory(ruleName);
                }

                // Unlike RemoveRuleFromMemory, this path rebuilds the topic routing map after the
                // removal.
                ScriptManager.RebuildTopicRoutingMap();
                result.Success = true;
                result.EntityName = ruleName;
                result.Message = ruleName;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An error occurred while removing the rule.";
                result.Errors.Add(ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Restores ALL seed (replaceable built-in) rules from their embedded canonical .lot text
        /// and persists the result. Custom/project rules are never touched.
        /// </summary>
        public static Commands.CommandResult RestoreSeedRules()
        {
            var result = new Commands.CommandResult();

            try
            {
                EnsureBuiltInRuleNames();
                List<(string RuleName, RuleProvider ParsedRule, LOTScript Script)> compiled = new();
                // All seeds are parsed and compiled before the lock is taken. A parse failure on
                // any seed aborts before anything is published.
                foreach ((string ruleName, string canonicalText) in GetCanonicalSeedRules())
                {
                    var parse = TryParseRule(canonicalText);
                    if (!parse.Success)
                    {
                        result.Success = false;
                        result.EntityType = "Rule";
                        result.Message = $"Failed to parse canonical seed rule '{ruleName}'.";
                        result.Errors = parse.Errors;
                        return result;
                    }

                    (RuleProvider ruleToAdd, LOTScript script) = CompileRule(parse.ParsedRule, canonicalText);
                    compiled.Add((ruleName, ruleToAdd, script));
                }

                lock (RuleWriteLock)
                {
                    (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();
                    foreach ((_, RuleProvider ruleToAdd, LOTScript script) in compiled)
                    {
                        AddToCopy(rules, scripts, ruleToAdd, script);
                    }

                    // The restored seeds go live before the file write. If persisting fails,
                    // memory keeps the restored seeds while the file keeps the old text.
                    PublishRuleSet(rules, scripts);

                    // SerializeAndWriteRules expects the caller to hold RuleWriteLock, which is
                    // held here.
                    if (!SerializeAndWriteRules())
                    {
                        result.Success = false;
                        result.EntityType = "Rule";
                        result.Message = "Failed to persist seeded rules after restore.";
                        return result;
                    }
                }

                ScriptManager.RebuildTopicRoutingMap();
                string restoredList = string.Join(", ", compiled.Select(c => c.RuleName));
                result.Success = true;
                result.EntityType = "Rule";
                result.Message = "Seeded rules restored successfully: " + restoredList + ".";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while restoring seeded rules.";
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        private static List<(string RuleName, string CanonicalRuleText)> GetCanonicalSeedRules()
        {
            List<(string RuleName, string CanonicalRuleText)> rules = new();

            foreach (string ruleText in SplitRulesText(GetDefaultRules()))
            {
                string ruleName = GetRuleName(ruleText);
                if (!string.IsNullOrWhiteSpace(ruleName) && _seedRuleNames.Contains(ruleName))
                {
                    rules.Add((ruleName, ruleText.Trim()));
                }
            }

            return rules;
        }

        /// <summary>
        /// Extracts the rule name from a raw rule text block:
        /// <code>DEFINE RULE AllowTest WITH PRIORITY 10 FOR ... </code> => "AllowTest".
        /// </summary>
        private static string? GetRuleName(string ruleText)
        {
            // Only the first line is inspected. For "DEFINE RULE AllowTest WITH PRIORITY 10 FOR X"
            // the name is the text between the prefix and "WITH PRIORITY", which is "AllowTest".
            var firstLine = (ruleText ?? string.Empty).Split('\n')[0].Trim();
            if (firstLine.StartsWith("DEFINE RULE", StringComparison.OrdinalIgnoreCase))
            {
                string afterPrefix = firstLine.Substring("DEFINE RULE".Length).Trim();
                int withIdx = afterPrefix.IndexOf("WITH PRIORITY", StringComparison.OrdinalIgnoreCase);
                if (withIdx >= 0)
                {
                    return afterPrefix.Substring(0, withIdx).Trim();
                }
                else
                {
                    // Without a priority clause, the first space-separated word after the prefix
                    // is taken as the name. A block that does not start with "DEFINE RULE" yields
                    // null.
                    var splitted = afterPrefix.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (splitted.Length > 0)
                    {
                        return splitted[0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Compiles each rule. (Currently a no-op; scripts are compiled on demand at runtime.)
        /// </summary>
        private static void CompileRules()
        {
            // The loop body is empty, so Initialize performs no compilation here.
            foreach (var script in CompiledScripts.Values)
            {
            }
        }

        // ---------------------------------------------------------------------------
        //  Concurrency model — see the class summary. Every read site takes its own
        //  snapshot of the live ruleset (a single volatile reference publish) and works
        //  off that consistent pair of rules+scripts. Writers serialize on
        //  RuleWriteLock, copy the old state, compile OUTSIDE the lock, and publish the
        //  new ruleset with PublishRuleSet.
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Returns true when the given operation type is a fundamental broker operation that
        /// the root user is permanently allowed to perform regardless of loaded rules.
        /// This is a defense-in-depth backstop for privilege escalation via rule table
        /// tampering; the normal rule lookup is never fully bypassed for non-privileged
        /// operations. Topic-specific ops (SubscribeSys/PublishSys) only match
        /// when the topic is on the MQTT command control plane so that arbitrary data
        /// traffic for other $SYS topics is not accidentally allowed.
        /// </summary>
        private static bool IsRootBackstopOperation(OperationType operation, string topic)
        {
            switch (operation)
            {
                case OperationType.CommandCall:
                case OperationType.RuleManagementCreation:
                case OperationType.RuleManagementRemove:
                case OperationType.ActionManagementRun:
                case OperationType.Connect:
                    return true;
                case OperationType.SubscribeSys:
                case OperationType.PublishSys:
                    // The first argument is the filter and the second the concrete topic. The sys
                    // operations are only backstopped on the command topic and its Output topic.
                    // Other $SYS traffic from root is still rule-checked.
                    return !string.IsNullOrEmpty(topic) &&
                           (Helpers.Helpers.IsAllowedTopic("$SYS/Calrorel/Command", topic) ||
                            Helpers.Helpers.IsAllowedTopic("$SYS/Calrorel/Command/Output", topic));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true when at least one rule is registered for the given operation.
        /// Used by publish/subscribe gates to skip the per-call
        /// <see cref="CheckPermission"/> work when no rule would even consider the request.
        /// </summary>
        public static bool HasRulesFor(OperationType operation)
        {
            if (operation == OperationType.PublishPayload)
            {
                // PublishPayload is answered from the topic index rather than the rule map. The
                // two are rebuilt together in PublishRuleSet, but they are read through separate
                // references.
                PublishPayloadTopicIndex payloadIndex = Volatile.Read(ref _publishPayloadIndex);
                return payloadIndex.Count > 0;
            }

            return RulesByOperation.TryGetValue(operation, out var list) && list.Count > 0;
        }

        /// <summary>
        /// Payload-based publish gate: the only rule operation that depends on the publish
        /// payload. $SYS topics and broker-internal clients always pass; otherwise, when any
        /// PublishPayload rule is loaded, the publish is evaluated against the PublishPayload
        /// topic index.
        /// </summary>
        /// <param name="topic">MQTT topic of the publish.</param>
        /// <param name="payloadBytes">Application payload of the publish.</param>
        /// <param name="user">Resolved publishing user, or null for anonymous.</param>
        /// <param name="clientId">MQTT client id of the publisher.</param>
        /// <returns>True when the publish may proceed.</returns>
        public static bool EvaluatePublishPayload(string topic, ReadOnlySpan<byte> payloadBytes,
                                                  Users.MQTTUser? user = null, string? clientId = null)
        {
            // Engine-owned plane: $SYS traffic never routes through LOT.
            if (PublishPayloadGate.IsSysTopic(topic))
                return true;

            // Internal engine clients.
            if (Helpers.BrokerMqttClientIds.IsBrokerInternal(clientId))
                return true;

            // One snapshot of the index for this whole evaluation.
            PublishPayloadTopicIndex index = Volatile.Read(ref _publishPayloadIndex);
            // With no PublishPayload rules loaded, every publish passes this gate.
            if (index.Count == 0)
                return true;

            return PublishPayloadGate.Evaluate(index, topic ?? "", payloadBytes, user, clientId);
        }

        internal static bool TryValidatePublishPayloadRuleForTests(RuleProvider rule, out string error)
        {
            return TryValidatePublishPayloadRule(rule, out error);
        }

        internal static bool TryValidatePublishPayloadCatchAllQuotaForTests(RuleProvider rule, IReadOnlyList<RuleProvider>? existingPayloadRules, out string error)
        {
            return TryValidatePublishPayloadCatchAllQuota(rule, existingPayloadRules, out error);
        }

        /// <summary>
        /// Structural checks for a PublishPayload rule: it needs a topic filter outside $SYS and a
        /// content-model qualifier. Rules for other operations always pass.
        /// </summary>
        private static bool TryValidatePublishPayloadRule(RuleProvider rule, out string error)
        {
            error = null;
            if (rule.Operation != OperationType.PublishPayload)
                return true;

            if (string.IsNullOrWhiteSpace(rule.Topic))
            {
                error = "FOR PublishPayload requires TO TOPIC.";
                return false;
            }

            // $SYS filters are refused because EvaluatePublishPayload never consults rules for
            // $SYS topics, so such a rule could never fire.
            if (PublishPayloadGate.TopicFilterTouchesSys(rule.Topic))
            {
                error = "FOR PublishPayload rejects $SYS topic filters (got '" + rule.Topic.Trim('"') + "').";
                return false;
            }

            // Only PayloadModelName is required here. Missing deployed models are surfaced later
            // as warnings, not errors.
            if (string.IsNullOrWhiteSpace(rule.PayloadModelName))
            {
                error = "FOR PublishPayload requires IF PAYLOAD IS <Model>.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Caps the number of catch-all PublishPayload rules. A rule with the same name as an
        /// existing one replaces it, so it is not counted twice.
        /// </summary>
        private static bool TryValidatePublishPayloadCatchAllQuota(RuleProvider rule, IReadOnlyList<RuleProvider>? existingPayloadRules, out string error)
        {
            error = null;
            if (rule.Operation != OperationType.PublishPayload)
                return true;

            // Rules that are not catch-alls are never limited by this quota.
            if (!PublishPayloadTopicIndex.IsCatchAllFilter(rule.Topic))
                return true;

            int catchAllCount = 0;
            if (existingPayloadRules != null)
            {
                for (int i = 0; i < existingPayloadRules.Count; i++)
                {
                    RuleProvider existing = existingPayloadRules[i];
                    if (existing == null)
                        continue;

                    // A rule with the same name is being replaced, so it is skipped in the count.
                    if (!string.IsNullOrEmpty(rule.Name) &&
                        string.Equals(existing.Name, rule.Name, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (PublishPayloadTopicIndex.IsCatchAllFilter(existing.Topic))
                        catchAllCount++;
                }
            }

            // The count includes the rule being added. For example, with 64 existing catch-alls,
            // adding another gives 65, which is over the limit and rejected.
            if (catchAllCount + 1 > MaxPublishPayloadCatchAllRules)
            {
                error = $"FOR PublishPayload catch-all (# / leading-+) rules exceed the limit of {MaxPublishPayloadCatchAllRules}.";
                return false;
            }

            return true;
        }

        private static IReadOnlyList<RuleProvider> LivePublishPayloadRulesSnapshot()
        {
            if (RulesByOperation.TryGetValue(OperationType.PublishPayload, out List<RuleProvider>? payloadRules) && payloadRules != null)
                return payloadRules;

            return Array.Empty<RuleProvider>();
        }

        /// <summary>
        /// Test seam: replaces ONLY the PublishPayload rule list inside a copy of the current
        /// ruleset and publishes it atomically, leaving every other operation type untouched.
        /// Pass null or an empty list to clear the PublishPayload list.
        /// </summary>
        public static void SetPublishPayloadRulesForTests(IReadOnlyList<RuleProvider>? payloadRules)
        {
            lock (RuleWriteLock)
            {
                (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();

                // Null and empty both remove the PublishPayload operation, which also empties the
                // payload index at publish.
                if (payloadRules == null || payloadRules.Count == 0)
                {
                    rules.Remove(OperationType.PublishPayload);
                }
                else
                {
                    List<RuleProvider> list = new List<RuleProvider>(payloadRules.Count);
                    foreach (RuleProvider rule in payloadRules)
                    {
                        // The Operation of each passed-in RuleProvider is overwritten in place, so
                        // the caller's objects are modified.
                        rule.Operation = OperationType.PublishPayload;
                        list.Add(rule);
                    }
                    rules[OperationType.PublishPayload] = list;
                }

                PublishRuleSet(rules, scripts);
            }
        }

        /// <summary>
        /// Checks if a user or AI agent is allowed to perform a certain operation on a given topic.
        /// </summary>
        /// <param name="operation">Operation type.</param>
        /// <param name="user">MQTT user or agent.</param>
        /// <param name="topic">Topic to check.</param>
        /// <returns>True if allowed.</returns>
        public static bool CheckPermission(
            OperationType operation,
            Users.MQTTUser user,
            string? topic = null,
            string? clientId = null,
            string? endpoint = null)
        {
            // Fall back to the client id of the current command caller.
            if (string.IsNullOrEmpty(clientId))
                clientId = CommandCallerContext.ClientId;

            string userName = user?.UserName ?? "anonymous";

            // Defense in depth against rule-table tampering / early-load windows: the root
            // user is permanently allowed to perform the core broker operations required to
            // recover an instance, regardless of whether rules are loaded yet. Identity-check
            // operations are intentionally excluded so the root flag never substitutes for
            // actual credential validation, and SubscribeSys/PublishSys only short-circuit
            // for the command control-plane topics.
            if (string.Equals(userName, "root", StringComparison.OrdinalIgnoreCase) &&
                IsRootBackstopOperation(operation, topic))
            {
                return true;
            }

            bool allow;
            if (TryCheckPermission(operation, user, topic, out allow, clientId, endpoint))
            {
                return allow;
            }

            // Reached when no rule matched or none is loaded for the operation, so the default for
            // an unmatched request is deny.
            return false;
        }

        /// <summary>
        /// Attempts to check permission without constructing a detailed 0x87 reason.
        /// </summary>
        /// <param name="operation">Operation type.</param>
        /// <param name="user">MQTT user or agent.</param>
        /// <param name="topic">Topic to check.</param>
        /// <param name="allowed">If true/false, the rule set matched and returns that; if false and rules-not-matched returns false meaning unsure.</param>
        /// <returns>True if the permission check was successful in determining allow/deny, false if no rules matched or no rules exist.</returns>
        public static bool TryCheckPermission(OperationType operation, Users.MQTTUser user, string? topic, out bool allowed, string? clientId = null, string? endpoint = null)
        {
            // allowed stays false on every "undecided" return. Callers must look at the return
            // value before trusting allowed.
            allowed = false; // Initialize output parameter

            // Fall back to the client id of the current command caller.
            if (string.IsNullOrEmpty(clientId))
                clientId = CommandCallerContext.ClientId;

            string userName = user?.UserName ?? "anonymous";

            // Snapshot the live ruleset ONCE: the candidate rule list and the compiled scripts
            // are read from the same immutable record, so a concurrent rule replacement can
            // never mix one version's rules with another version's scripts mid-check.
            RuleSet live = Live;
            // No rule list for the operation means "undecided" (false), not deny. CheckPermission
            // then turns undecided into a refusal.
            if (!live.Rules.TryGetValue(operation, out List<RuleProvider>? candidateRules) || candidateRules.Count == 0)
            {
                return false;
            }

            // How many candidates survived the topic filter; tells us how many entries of the
            // rented buffer are valid.
            var candidateCount = 0;

            // Rent a buffer sized for the OperationType-only candidates. The topic filtering
            // happens inline below, so candidateCount only counts the ones that pass IsAllowedTopic.
            RuleProvider[] candidateRented =
                System.Buffers.ArrayPool<RuleProvider>.Shared.Rent(candidateRules.Count);

            try
            {
                // If topic-based, filter the candidate list to rules whose topic matches.
                if (operation == OperationType.Publish ||
                    operation == OperationType.Subscribe ||
                    operation == OperationType.PublishSys ||
                    operation == OperationType.Unknown ||
                    operation == OperationType.SubscribeSys)
                {
                    for (var i = 0; i < candidateRules.Count; i++)
                    {
                        if (Helpers.Helpers.IsAllowedTopic(candidateRules[i].Topic, topic))
                            candidateRented[candidateCount++] = candidateRules[i];
                    }
                }
                else
                {
                    // Copy whole candidate list.
                    candidateRules.CopyTo(candidateRented, 0);
                    candidateCount = candidateRules.Count;
                }

                // If no candidate rules remain, return false.
                if (candidateCount == 0)
                {
                    return false;
                }

                // Walk the candidates once to find the minimum priority (highest precedence).
                // LOWER number = HIGHER priority.
                var bestPriority = int.MaxValue;
                // Lower number means higher precedence. Only the candidates that share the
                // smallest priority are evaluated. For example, with candidates at 1, 10 and
                // 1000000, only the rules at 1 run, and the 1000000 catch-all never gets a say.
                for (var i = 0; i < candidateCount; i++)
                {
                    var rp = candidateRented[i];
                    if (rp.Priority < bestPriority)
                        bestPriority = rp.Priority;
                }

                // Rent a buffer for parallel scripts (one slot per matching candidate).
                LOTScript[] parallelRented = System.Buffers.ArrayPool<LOTScript>.Shared.Rent(candidateCount);
                var parallelCount = 0;

                try
                {
                    // Fill parallelRented with the script of every candidate that has the best priority.
                    for (var i = 0; i < candidateCount; i++)
                    {
                        if (candidateRented[i].Priority == bestPriority)
                        {
                            // A best-priority candidate with no compiled script ends the check as
                            // a decided DENY (returns true with allowed false) instead of being
                            // skipped. Skipping it could leave only looser rules at that priority
                            // to decide the request.
                            if (!live.Scripts.TryGetValue(candidateRented[i].Name, out var scriptObj))
                            {
                                // A candidate whose compiled script is missing must never be skipped:
                                // skipping it could hide a DENY and leave only looser rules to decide,
                                // which would be a privilege escalation. Refuse the request instead.
                                Station.Logger.LogEventAsync(
                                    Station.Logger.Level.Error,
                                    Station.Logger.Outcome.Fail,
                                    "CheckPermission",
                                    $"No compiled script for rule '{candidateRented[i].Name}' — denying {operation}.",
                                    "Rule: {RuleName}, Operation: {Operation}",
                                    candidateRented[i].Name,
                                    operation.ToString());
                                allowed = false;
                                return true;
                            }

                            parallelRented[parallelCount++] = scriptObj;
                        }
                    }

                    // Build LOTGlobals once.
                    LOTGlobals globals = new LOTGlobals(
                        "CheckPermission",
                        null,
                        userName,
                        topic,
                        topic ?? "",
                        "",
                        Guid.Empty,
                        clientId ?? "")
                    {
                        Endpoint = endpoint ?? string.Empty,
                        Principal = user
                    };

                    // Evaluate every script of the best-priority group.
                    allowed = ScriptManager.RunRulesSequentially(
                        parallelRented.AsSpan(0, parallelCount),
                        globals);
                    return true;
                }
                finally
                {
                    // Same reason as the outer buffer: the LOTScript references are cleared so the
                    // pool does not pin compiled scripts from a replaced ruleset.
                    System.Buffers.ArrayPool<LOTScript>.Shared.Return(parallelRented, clearArray: true);
                }
            }
            finally
            {
                // clearArray drops the RuleProvider references before the array returns to the
                // shared pool, so a pooled array never keeps an old ruleset reachable.
                System.Buffers.ArrayPool<RuleProvider>.Shared.Return(candidateRented, clearArray: true);
            }
        }
    }
}
