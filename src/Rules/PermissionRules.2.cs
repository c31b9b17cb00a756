/*
 * Keeps the broker's permission rules: text is read from the rules file, or from the compiled-in
 * default set when the file is missing. It is reconciled against the built-in names, split into
 * "DEFINE RULE" blocks, parsed and compiled into one LOTScript per rule, and grouped by operation
 * in priority order. The result is published as an immutable RuleSet snapshot, which
 * CheckPermission and TryCheckPermission read without taking a lock. Every writer (merge, add,
 * remove, restore, register) copies the live snapshot under RuleWriteLock, edits the copy and
 * swaps it in with a volatile write; most then rebuild the topic routing map. Persisting is
 * refused until Initialize has finished loading. Locked built-ins are written with their canonical
 * default text, and user rules must use priorities 100 to 1000000, where the lower number wins.
 */
using TalroTix.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.LOT;
using TalroTix.Users;
using TalroTix.Helpers;
using TalroTix.Station;

namespace TalroTix.Rules
{

    /// <summary>
    /// Static holder for the live rule generation plus all load, merge, add, remove, persist and
    /// evaluate paths; every member shares _liveRuleSet and RuleWriteLock.
    /// </summary>
    public static class PermissionRules
    {
        /// <summary>
        /// Resolved from StationRuntime.ConfigPathRules by Initialize and PersistCurrentRules, or
        /// lazily by EnsureRulesFilePath when still empty.
        /// </summary>
        private static string rulesFilePath;
        /// <summary>
        /// Rule names compare case-insensitively, so "allowconnect" and "AllowConnect" are one key
        /// in the scripts map and in duplicate detection.
        /// </summary>
        private static readonly StringComparer RuleNameComparer = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Starts empty. Until ParseRules first publishes, TryCheckPermission finds no rule for any
        /// operation, so CheckPermission denies everything except the root backstop operations.
        /// </summary>
        private static RuleSet _liveRuleSet = new(new Dictionary<OperationType, List<RuleProvider>>(), new Dictionary<string, LOTScript>(RuleNameComparer));
        /// <summary>
        /// Serializes writers only; readers take the snapshot through Live with no locking, so a
        /// writer must publish a fully built RuleSet and never edit one already published.
        /// </summary>
        private static readonly object RuleWriteLock = new object();

        /// <summary>
        /// Shared text for the per-rule errors produced by MergeProjectRules; AddRule builds its
        /// own longer message for the same condition.
        /// </summary>
        internal const string RbacLicenseRequiredMessage = "RBAC / Topic Access Control rules require a Growth or Enterprise license.";

        /// <summary>Built-in rules that are not locked: the permissive publish/subscribe/connect catch-alls.</summary>
        private static readonly HashSet<string> _seedRuleNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "AllowPublishTopic",
            "AllowSubscribeTopic",
            "AllowConnect"
        };

        /// <summary>
        /// Names of built-in rules that were retired in earlier releases. Upgrading brokers may still
        /// carry them in a persisted rules file — they are pruned on load instead of surviving as
        /// project rules.
        /// </summary>
        private static readonly HashSet<string> _retiredRuleNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "AllowAssetInstall",
            "AllowAssetUninstall",
            "AllowAssetStart",
            "AllowAssetStop",
            "AllowAssetPolicySet"
        };

        /// <summary>
        /// Returns the dictionary of whichever generation is live at the moment of the call, so two
        /// consecutive reads of these two properties can come from different generations if a
        /// writer publishes in between.
        /// </summary>
        public static Dictionary<OperationType, List<RuleProvider>> RulesByOperation => Live.Rules;
        public static Dictionary<string, LOTScript> CompiledScripts => Live.Scripts;

        /// <summary>
        /// Volatile.Read pairs with the Volatile.Write in PublishRuleSet, so a reader on another
        /// thread sees a completely constructed RuleSet and its dictionaries.
        /// </summary>
        private static RuleSet Live => System.Threading.Volatile.Read(ref _liveRuleSet);

        /// <summary>
        /// Immutable snapshot of one compiled rule generation, published atomically so RBAC lookups can run
        /// lock-free while rule changes regenerate the set under <see cref="RuleWriteLock"/>.
        /// </summary>
        private sealed class RuleSet
        {
            /// <summary>
            /// Stores the given dictionaries by reference; the publishing code builds them fresh
            /// and does not touch them afterwards, which is what keeps the snapshot unchanged for
            /// readers.
            /// </summary>
            internal RuleSet(Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts)
            {
                Rules = rules;
                Scripts = scripts;
            }

            internal Dictionary<OperationType, List<RuleProvider>> Rules { get; }
            internal Dictionary<string, LOTScript> Scripts { get; }
        }

        /// <summary>
        /// Strongest priority user-authored rules may use. Lower numbers are reserved for the locked
        /// built-ins (lower priority number wins).
        /// </summary>
        public const int UserPriorityFloor = 100;

        /// <summary>
        /// Weakest priority user-authored rules may use. The permissive catch-all rules in the default
        /// rules (AllowPublishTopic, AllowSubscribeTopic, AllowConnect) sit at this value; a user rule
        /// with a larger number would never be consulted.
        /// </summary>
        public const int SeedCatchAllPriority = 1000000;

        /// <summary>
        /// Both bounds are inclusive. For example, 99 is rejected as reserved, 100 and 1000000
        /// pass, and 1000001 is rejected because the catch-alls at 1000000 would be chosen first.
        /// </summary>
        private static bool IsPriorityAllowedForUserRules(int priority, out string reason)
        {
            // Built-in locked rules use 1 and 10, so this keeps a user rule from winning over
            // them.
            if (priority < UserPriorityFloor)
            {
                reason = $"Priority {priority} is reserved for locked system rules. " +
                         $"Use a priority of {UserPriorityFloor} or higher (lower number = stronger).";
                return false;
            }

            // TryCheckPermission runs only the lowest-numbered matching rules, so a rule weaker
            // than the catch-alls would only run where no catch-all matches.
            if (priority > SeedCatchAllPriority)
            {
                reason = $"Priority {priority} is weaker than the permissive catch-alls at {SeedCatchAllPriority}, " +
                         $"so the rule would never be consulted. " +
                         $"Use a priority of {SeedCatchAllPriority} or lower (lower number = stronger).";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Returns the lazily built set itself, exposed as read-only; it holds seed and locked
        /// names alike.
        /// </summary>
        internal static IReadOnlyCollection<string> GetBuiltInRuleNames()
        {
            EnsureBuiltInRuleNames();
            return _builtInRuleNames;
        }

        /// <summary>
        /// Null or blank names are not built-in. Any other name is looked up case-insensitively
        /// among every rule named in GetDefaultRules, seed catch-alls included.
        /// </summary>
        public static bool IsBuiltInRule(string ruleName)
        {
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                return false;
            }

            EnsureBuiltInRuleNames();
            return _builtInRuleNames.Contains(ruleName);
        }

        /// <summary>
        /// True for any built-in the broker will never accept from the project file — everything except
        /// the handful of permissive catch-alls in <see cref="_seedRuleNames"/>.
        /// </summary>
        public static bool IsLockedRule(string ruleName)
        {
            // A seed name such as AllowConnect returns false here but true from IsBuiltInRule;
            // every other default rule returns true here.
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                return false;
            }

            EnsureBuiltInRuleNames();
            return _lockedRuleNames.Contains(ruleName);
        }

        /// <summary>
        /// Replaces the whole live generation with the defaults through ParseRules, so merged and
        /// added rules disappear from memory; the rules file itself is not rewritten here.
        /// </summary>
        public static void ResetToBuiltInRules()
        {
            ParseRules(GetDefaultRules());
        }

        /// <summary>
        /// Persists all currently active rules back to the rules file using their LOT source.
        /// Locked built-in rules are always written with their canonical text.
        /// </summary>
        public static bool PersistCurrentRules()
        {
            try
            {
                // Ensures the locked-name set exists before SerializeAndWriteRules calls
                // IsLockedRule in its loop.
                EnsureBuiltInRuleNames();
                // Re-resolved on every persist, so a changed runtime configuration path takes
                // effect on the next write.
                rulesFilePath = StationRuntime.ConfigPathRules;

                // The whole rebuild runs in one critical section under RuleWriteLock; the write itself
                // is an atomic rename, so a reader or crash never sees a truncated file.
                lock (RuleWriteLock)
                {
                    // The return value is SerializeAndWriteRules' own: false when loading has not
                    // finished or when the atomic write failed.
                    return SerializeAndWriteRules();
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from path resolution or serialization; the caller gets false
                // and nothing on disk is replaced.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PersistCurrentRules",
                    "Failed to persist permission rules: " + ex.Message, "Error: {ErrorMessage}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the live generation in a fixed order: built-ins in default order, then the
        /// remaining rules in scripts-map order, then any leftovers. Callers hold RuleWriteLock.
        /// </summary>
        private static bool SerializeAndWriteRules()
        {
            // Guards against writing the empty or partial in-memory set over the real file when a
            // save arrives before Initialize completes.
            if (!_rulesLoadedFromDisk)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "PersistCurrentRules",
                    "Skipped persisting permission rules — the rules engine has not finished loading from rules.lot yet.",
                    null);
                return false;
            }

            // One snapshot read, so the record collection and the ordering pass both see the same
            // generation.
            RuleSet live = Live;

            // Each distinct rule once, by name, with its trimmed source text.
            var recordsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each provider appears under exactly one operation, but a name seen twice across
            // lists is written once, with the first text found.
            foreach (List<RuleProvider> providers in live.Rules.Values)
            {
                foreach (RuleProvider provider in providers)
                {
                    // A rule without a name or without source text cannot be reproduced as LOT
                    // text, so it is left out of the file.
                    if (string.IsNullOrWhiteSpace(provider.Name) || string.IsNullOrWhiteSpace(provider.OriginalCode))
                    {
                        continue; // never write an unserializable record
                    }

                    // TryAdd keeps the first text for a name; later providers with the same name,
                    // compared case-insensitively, are ignored.
                    recordsByName.TryAdd(provider.Name, provider.OriginalCode.Trim());
                }
            }

            // Built-ins come first in their default order. Locked built-ins always emit canonical
            // (in-memory) text so project/API writes never become the on-disk authority.
            var persistedText = new System.Text.StringBuilder();
            // Walks the compiled-in default text so built-ins keep their canonical position at the
            // top of the file.
            foreach (string defaultRuleText in SplitRulesText(GetDefaultRules()))
            {
                string persistedRuleName = GetRuleName(defaultRuleText);
                if (string.IsNullOrWhiteSpace(persistedRuleName))
                {
                    continue;
                }

                // Removing the name from recordsByName keeps the in-memory text of a locked rule
                // from also being written later in the leftover passes.
                if (IsLockedRule(persistedRuleName))
                {
                    recordsByName.Remove(persistedRuleName);
                    persistedText.Append(defaultRuleText.Trim()).Append("\n\n");
                    continue;
                }

                // Seed rules are written with their in-memory text and only if present in memory,
                // so a seed rule removed at runtime stays absent from the file.
                if (recordsByName.Remove(persistedRuleName, out string recordText))
                {
                    persistedText.Append(recordText).Append("\n\n");
                }
            }

            // Then the remaining rules in compiled-script order, then anything left over.
            foreach (string scriptName in live.Scripts.Keys)
            {
                // Only names still in recordsByName are written, so built-ins already emitted
                // above are not repeated.
                if (recordsByName.Remove(scriptName, out string recordText))
                {
                    persistedText.Append(recordText).Append("\n\n");
                }
            }

            // Catches providers whose name has no entry in the scripts map.
            foreach (string remainingText in recordsByName.Values)
            {
                persistedText.Append(remainingText).Append("\n\n");
            }

            // Blocks are separated by a blank line, and the file ends with exactly one newline
            // whatever trailing blank lines the loop produced.
            return WriteFileAtomically(rulesFilePath, persistedText.ToString().TrimEnd() + "\n");
        }

        /// <summary>
        /// Writes <paramref name="content"/> to <paramref name="path"/> by staging it to a hidden
        /// temp file in the same directory and <see cref="System.IO.File.Move(string, string, bool)"/>-
        /// renaming it over the destination. Call only under <see cref="RuleWriteLock"/>; the
        /// rename is atomic on a single filesystem, so a concurrent reader or a crash never sees a
        /// truncated rules file.
        /// </summary>
        private static bool WriteFileAtomically(string path, string content)
        {
            // GetDirectoryName is empty for a bare file name, in which case no directory is
            // created and the temp file goes to the current directory.
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            // Produces a name such as ".rules.lot.tmp-" followed by 32 hex digits, which is unique
            // per call. Staying in the destination's directory keeps the rename on one filesystem.
            string tempPath = System.IO.Path.Combine(
                string.IsNullOrEmpty(dir) ? "." : dir,
                $".{System.IO.Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");
            try
            {
                System.IO.File.WriteAllText(tempPath, content);
                // overwrite: true replaces an existing rules file in one step instead of failing
                // because the destination exists.
                System.IO.File.Move(tempPath, path, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PersistCurrentRules",
                    "Failed to atomically write rules file '" + path + "': " + ex.Message,
                    "Error: {ErrorMessage}", ex.Message);
                // Removes the partial staging file; a failure here is swallowed so the original
                // error is the one reported and false is still returned.
                try
                {
                    if (System.IO.File.Exists(tempPath))
                    {
                        System.IO.File.Delete(tempPath);
                    }
                }
                catch
                {
                    // best-effort staging cleanup
                }
                return false;
            }
        }

        /// <summary>
        /// Applies each rule of a project's rules text to memory only and returns one message per
        /// rejected rule; an empty list means every block merged or there was nothing to merge.
        /// Rejected rules also remove any earlier in-memory rule with that name, so a broken
        /// project rule does not leave a stale definition active.
        /// </summary>
        public static IReadOnlyList<string> MergeProjectRules(string rulesText)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(rulesText))
            {
                return errors;
            }

            // Blocks with no recognisable name on their first line are skipped without an error
            // entry.
            foreach (var ruleText in SplitRulesText(rulesText))
            {
                var name = GetRuleName(ruleText);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Seed catch-alls count as built-in here, so a project file cannot replace them
                // either.
                if (IsBuiltInRule(name))
                {
                    var builtInError = $"Rule '{name}': skipped — built-in rules cannot be overridden.";
                    errors.Add(builtInError);
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MergeProjectRules", "Skipping project rule '" + name + "' — built-in rules cannot be overridden.", "Rule: {RuleName}", name);
                    continue;
                }

                // Checked per block after the built-in test, so an unlicensed broker still reports
                // built-in collisions by their own message.
                if (!TierLimits.RBACEnabled)
                {
                    errors.Add($"Rule '{name}': {RbacLicenseRequiredMessage} Skipped.");
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MergeProjectRules", "Skipping project rule '" + name + "' — RBAC rules require a Growth or Enterprise license.", "Rule: {RuleName}", name);
                    continue;
                }

                try
                {
                    // TryParseRule only parses; code generation happens later in
                    // ReplaceRuleInMemory, and a failure there is caught below.
                    var parseResult = TryParseRule(ruleText);
                    if (!parseResult.Success)
                    {
                        // Drops the previously merged version of this name so the broken text does
                        // not leave the old behaviour running.
                        RemoveRuleFromMemory(name);
                        var parseError = parseResult.Errors.FirstOrDefault() ?? "unknown";
                        errors.Add("Rule '" + name + "': " + parseError);
                        Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "MergeProjectRules", "Failed to parse project rule '{RuleName}': {Message}", name, parseError);
                        continue;
                    }

                    // Same 100 to 1000000 band that AddRule enforces.
                    if (!IsPriorityAllowedForUserRules(parseResult.ParsedRule.Priority, out string priorityReason))
                    {
                        RemoveRuleFromMemory(name);
                        errors.Add($"Rule '{name}': {priorityReason} Skipped.");
                        Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MergeProjectRules", "Rejecting project rule '{RuleName}' — priority outside the user band.", name);
                        continue;
                    }

                    // Each accepted rule is published on its own, so a failure in a later block
                    // does not undo earlier ones.
                    ReplaceRuleInMemory(name, parseResult.ParsedRule, ruleText);
                }
                catch (Exception ex)
                {
                    // Compilation or publishing errors also remove the name, matching the
                    // parse-failure path.
                    RemoveRuleFromMemory(name);
                    errors.Add("Rule '" + name + "': " + ex.Message);
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "MergeProjectRules", "Failed to merge project rule '{RuleName}': {Message}", name, ex.Message);
                }
            }

            // Rebuilt once after all blocks, so the routing map reflects the final merged state.
            ScriptManager.RebuildTopicRoutingMap();
            return errors;
        }

        /// <summary>
        /// Both sets stay null until the first EnsureBuiltInRuleNames call and are built from
        /// GetDefaultRules only.
        /// </summary>
        private static HashSet<string> _builtInRuleNames;
        private static HashSet<string> _lockedRuleNames;

        /// <summary>
        /// For example, "AllowConnect" lands only in _builtInRuleNames, while "AllowUserCreation"
        /// lands in both sets. Once built, the sets are not rebuilt for the rest of the process.
        /// </summary>
        private static void EnsureBuiltInRuleNames()
        {
            if (_builtInRuleNames is not null)
            {
                return;
            }

            _builtInRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _lockedRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var ruleText in SplitRulesText(GetDefaultRules()))
            {
                var ruleName = GetRuleName(ruleText);
                if (string.IsNullOrWhiteSpace(ruleName))
                {
                    continue;
                }

                _builtInRuleNames.Add(ruleName);
                if (!_seedRuleNames.Contains(ruleName))
                {
                    _lockedRuleNames.Add(ruleName);
                }
            }
        }

        /// <summary>
        /// Copy, edit, publish under the write lock, so concurrent writers cannot lose each other's
        /// changes to the live generation.
        /// </summary>
        private static void RemoveRuleFromMemory(string ruleName)
        {
            lock (RuleWriteLock)
            {
                (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();
                RemoveFromCopy(rules, scripts, ruleName);
                PublishRuleSet(rules, scripts);
            }
        }

        /// <summary>
        /// AddToCopy removes the name again itself, so the explicit remove changes nothing further
        /// but states the replace intent.
        /// </summary>
        private static void ReplaceRuleInMemory(string ruleName, RuleProvider parsedRule, string ruleText)
        {
            // Compile outside the rule-write lock; the remove+add+publish then runs under the lock in one
            // critical section that re-reads the live snapshot, so no concurrent mutation is lost.
            (RuleProvider compiledRule, LOTScript compiled) = CompileRule(parsedRule, ruleText);
            lock (RuleWriteLock)
            {
                (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();
                RemoveFromCopy(rules, scripts, ruleName);
                AddToCopy(rules, scripts, compiledRule, compiled);
                PublishRuleSet(rules, scripts);
            }
        }

        /// <summary>
        /// Refuses blank and built-in names, seed rules included, so only non-built-in rules are
        /// dropped from memory; the file is not touched.
        /// </summary>
        internal static void RemoveNonBuiltInRule(string ruleName)
        {
            if (string.IsNullOrWhiteSpace(ruleName) || IsBuiltInRule(ruleName))
            {
                return;
            }

            RemoveRuleFromMemory(ruleName);
        }

        /// <summary>
        /// A lazy iterator: the snapshot is read when enumeration starts, not when the method is
        /// called, and names are yielded once each, ignoring case.
        /// </summary>
        internal static IEnumerable<string> GetProjectRuleNames()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var provider in RulesByOperation.Values.SelectMany(rs => rs))
            {
                if (!string.IsNullOrWhiteSpace(provider.Name) &&
                    !IsBuiltInRule(provider.Name) &&
                    seen.Add(provider.Name))
                {
                    yield return provider.Name;
                }
            }
        }

        /// <summary>True once rules.lot has been read and compiled (see Initialize).</summary>
        private static bool _rulesLoadedFromDisk;

        /// <summary>
        /// The flag is cleared first and set only after loading succeeds; if LoadRulesFromFile
        /// throws, it stays false and SerializeAndWriteRules refuses to persist.
        /// </summary>
        public static void Initialize()
        {
            _rulesLoadedFromDisk = false;
            rulesFilePath = StationRuntime.ConfigPathRules;
            LoadRulesFromFile(rulesFilePath);
            CompileRules();
            _rulesLoadedFromDisk = true;
        }

        /// <summary>
        /// Lets AddRule and RemoveRule work when Initialize or a persist has not yet set the path.
        /// </summary>
        private static string EnsureRulesFilePath()
        {
            if (string.IsNullOrEmpty(rulesFilePath))
            {
                rulesFilePath = StationRuntime.ConfigPathRules;
            }

            return rulesFilePath;
        }

        /// <summary>
        /// A missing file is created from the reconciled defaults; an existing file is rewritten
        /// only when reconciliation changed something, and the reconciled text is what gets parsed
        /// either way.
        /// </summary>
        private static void LoadRulesFromFile(string filePath)
        {
            var rulesFileExists = System.IO.File.Exists(filePath);
            var rulesText = rulesFileExists
                ? System.IO.File.ReadAllText(filePath)
                : GetDefaultRules();

            // Locked built-ins are restored to canonical text, seed priorities reset, retired and
            // duplicate rules dropped, and custom priorities clamped into the user band.
            rulesText = ReconcileBuiltInRules(rulesText, out bool builtInsChanged);

            if (!rulesFileExists)
            {
                // File.WriteAllText does not create directories, so the rules file's directory
                // must already exist here.
                System.IO.File.WriteAllText(filePath, rulesText);
            }
            else if (builtInsChanged)
            {
                // Overwrites the file in place with the reconciled text so the next start reads
                // the corrected rules.
                System.IO.File.WriteAllText(filePath, rulesText);
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "PermissionRules",
                    "Reconciled persisted rules against the current built-in set: locked built-ins were re-based to their canonical priority bands " +
                    "(lower-priority-number-wins). Custom rules are preserved, and any whose priority fell outside the user band was clamped into it (logged individually).",
                    null);
            }

            // Compiles and publishes the reconciled text, replacing whatever generation was live.
            ParseRules(rulesText);
        }

        /// <summary>
        /// Reconciles a persisted rules file against the current compiled-in built-in set.
        /// Locked built-ins always emit canonical compiled text so stale file priorities cannot win
        /// after restart; seed rules keep their text with the canonical priority. Retired legacy names
        /// are pruned, duplicates dropped and non-built-in rules preserved.
        /// </summary>
        private static string ReconcileBuiltInRules(string persistedText, out bool changed)
        {
            // _seedRuleNames alone is static, but the loop below relies on the default text
            // matching those names.
            EnsureBuiltInRuleNames();

            // Keeps the first occurrence of each default name and its position, which becomes the
            // output order for built-ins.
            var defaultRuleOrder = new List<string>();
            var defaultRulesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var defaultRuleText in SplitRulesText(GetDefaultRules()))
            {
                var defaultName = GetRuleName(defaultRuleText);
                if (string.IsNullOrWhiteSpace(defaultName) || defaultRulesByName.ContainsKey(defaultName))
                {
                    continue;
                }

                defaultRulesByName[defaultName] = defaultRuleText.Trim();
                defaultRuleOrder.Add(defaultName);
            }

            var orderedNonBuiltInRules = new List<string>();
            var seenNonBuiltInNames = new HashSet<string>(RuleNameComparer);
            var presentBuiltInNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var canonicalLockedRulesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            changed = false;

            // Each persisted block is classified as a built-in, a retired name, a duplicate custom
            // rule, or a custom rule to keep.
            foreach (var ruleText in SplitRulesText(persistedText))
            {
                var name = GetRuleName(ruleText);
                if (!string.IsNullOrWhiteSpace(name) && defaultRulesByName.TryGetValue(name, out var rawDefaultRuleText))
                {
                    presentBuiltInNames.Add(name);
                    // Seed rules keep the operator's body but take the default priority. For
                    // example, a persisted AllowConnect at priority 5 is rewritten to 1000000 and
                    // the file is marked changed.
                    if (_seedRuleNames.Contains(name))
                    {
                        var defaultRuleText = RewriteRulePriority(ruleText.Trim(), GetRulePriority(rawDefaultRuleText));
                        // Stores the seed text whose priority has been reset; the output loop
                        // reads it back by name.
                        canonicalLockedRulesByName[name] = defaultRuleText;
                        if (!string.Equals(defaultRuleText, ruleText.Trim(), StringComparison.Ordinal))
                        {
                            changed = true;
                        }
                    }
                    else if (GetRulePriority(ruleText) != GetRulePriority(rawDefaultRuleText) ||
                             !string.Equals(ruleText.Trim(), rawDefaultRuleText, StringComparison.Ordinal))
                    {
                        // For a locked rule, any difference in priority or text marks the file
                        // changed; the persisted text is discarded either way, since the output
                        // uses the default text.
                        changed = true;
                    }

                    continue;
                }

                // Names retired from the built-in set are pruned; the check runs after the
                // built-in test, so a name present in both lists would be treated as built-in.
                if (!string.IsNullOrWhiteSpace(name) && _retiredRuleNames.Contains(name))
                {
                    // Rule names retired from the built-in set are pruned so they never surface as project rules.
                    changed = true;
                    Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success,
                        "PermissionRules", "Pruned a permission rule retired by an earlier upgrade", "RuleName: {RuleName}", name);
                    continue;
                }

                // The first definition of a custom name wins. Blocks with no name skip this check
                // and are kept as they are.
                if (!string.IsNullOrWhiteSpace(name) && !seenNonBuiltInNames.Add(name))
                {
                    changed = true;
                    Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Success, "PermissionRules",
                        "Rule '{RuleName}': dropping a duplicate definition from the persisted rules; the first definition is the one in effect.", name);
                    continue;
                }

                // Out-of-band priorities are clamped, and changed is set through the ref when that
                // rewrites the text.
                orderedNonBuiltInRules.Add(ClampToUserPriorityBand(ruleText.Trim(), ref changed));
            }

            var reconciled = new System.Text.StringBuilder();
            // Output order: every built-in in default order, then custom rules in their original
            // file order.
            foreach (var name in defaultRuleOrder)
            {
                if (_seedRuleNames.Contains(name))
                {
                    // A seed rule absent from the file is not re-created, so an operator's removal
                    // survives restarts; RestoreSeedRules is the way back.
                    if (!presentBuiltInNames.Contains(name))
                    {
                        continue; // optional seed rule — absent from file, not synthesized
                    }
                    reconciled.Append(canonicalLockedRulesByName[name]).Append("\n\n");
                    continue;
                }

                // A missing locked built-in is put back and forces a rewrite of the file.
                if (!presentBuiltInNames.Contains(name))
                {
                    changed = true;
                }
                reconciled.Append(defaultRulesByName[name]).Append("\n\n");
            }

            foreach (var ruleText in orderedNonBuiltInRules)
            {
                reconciled.Append(ruleText).Append("\n\n");
            }

            // Normalises to blank-line separators and one trailing newline, the same layout
            // SerializeAndWriteRules produces.
            return reconciled.ToString().TrimEnd() + "\n";
        }

        /// <summary>
        /// A persisted <em>non-built-in</em> rule whose priority lies outside the user band
        /// (<see cref="UserPriorityFloor"/>–<see cref="SeedCatchAllPriority"/>) is clamped to the
        /// nearest valid value, and the rule is logged by name so the operator can review it.
        /// </summary>
        private static string ClampToUserPriorityBand(string ruleText, ref bool changed)
        {
            // int.MinValue marks a rule with no readable priority; it is kept unchanged and left
            // for the parser to judge.
            int priority = GetRulePriority(ruleText);
            if (priority == int.MinValue)
            {
                return ruleText;
            }

            if (IsPriorityAllowedForUserRules(priority, out string outOfBandReason))
            {
                return ruleText;
            }

            // For example, a persisted priority of 5 becomes 100, and 2000000 becomes 1000000.
            int nearestValid = priority < UserPriorityFloor ? UserPriorityFloor : SeedCatchAllPriority;
            string rewritten = RewriteRulePriority(ruleText, nearestValid);
            // Reports no change and logs nothing when rewriting leaves the text identical.
            if (string.Equals(rewritten, ruleText, StringComparison.Ordinal))
            {
                return ruleText;
            }

            changed = true;
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "PermissionRules",
                $"Rule '{GetRuleName(ruleText)}': persisted priority {priority} is outside the user band " +
                $"({UserPriorityFloor}–{SeedCatchAllPriority}); clamped to {nearestValid}. Review the rule — " +
                $"precedence is lower-number-wins (see docs/guides/operations/rbac-guide.md §3.3).",
                null);
            return rewritten;
        }

        /// <summary>
        /// Takes the first "WITH PRIORITY n" match, case-insensitively; an absent match or a number
        /// too large for int (int.TryParse fails) gives int.MinValue.
        /// </summary>
        private static int GetRulePriority(string ruleText)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                ruleText ?? string.Empty,
                @"WITH\s+PRIORITY\s+(-?\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success && int.TryParse(match.Groups[1].Value, out int p) ? p : int.MinValue;
        }

        /// <summary>
        /// Regex.Replace rewrites every matching "WITH PRIORITY n" in the text, keeps the original
        /// spacing captured in group 1, and returns the text unchanged when nothing matches.
        /// </summary>
        private static string RewriteRulePriority(string ruleText, int newPriority)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                ruleText ?? string.Empty,
                @"(WITH\s+PRIORITY\s+)-?\d+",
                "${1}" + newPriority.ToString(),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Canonical built-in rules, the source for built-in and locked names, reconciliation,
        /// persistence order and seed restore. Each block starts with "DEFINE RULE". Locked rules
        /// mostly use priorities 1 and 10, below UserPriorityFloor. AllowModelAdd and
        /// AllowActionRun also sit at 1000000 but, not being in _seedRuleNames, are locked.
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
    IF USER HAS AllowedSystemConfiguration OR USER HAS AllowedUserManagement OR USER HAS AllowedLogManagement THEN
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
DEFINE RULE AllowPublishTopic WITH PRIORITY 1000000 FOR Publish TO TOPIC ""#""
    ALLOW
DEFINE RULE AllowSubscribeTopic WITH PRIORITY 1000000 FOR Subscribe TO TOPIC ""#""
    ALLOW
DEFINE RULE AllowConnect WITH PRIORITY 1000000 FOR Connect
    ALLOW
DEFINE RULE AllowModelAdd WITH PRIORITY 1000000 FOR ModelManagementCreation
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
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAgentRemove WITH PRIORITY 10 FOR AgentManagementRemove
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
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
        /// Builds a brand-new generation from text and replaces the live one entirely rather than
        /// merging. A block that fails to parse or generate is logged and skipped, and the rest
        /// still load.
        /// </summary>
        public static void ParseRules(string rulesText)
        {
            var RuleToken = 0;
            var ruleTexts = SplitRulesText(rulesText);
            var rules = new Dictionary<OperationType, List<RuleProvider>>();
            var scripts = new Dictionary<string, LOTScript>(RuleNameComparer);
            foreach (var ruleText in ruleTexts)
            {
                try
                {
                    var lexer = new Lexer();
                    // Each block gets its own lexer and parser, so a syntax error is confined to
                    // that block's try.
                    var tokens = lexer.Tokenize(ruleText);
                    var parser = new ASTParser(tokens);
                    var script = parser.Parse(ruleText, ParseType.Rule);
                    if(RuleToken > TierLimits.RuleLimit)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ParseRules", "Rules count exceeds the tier limit. Additional Rules are ignored. Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel.org</a>", "Excess Rules ignored");
                    }
                    else
                    {
                        // For a rule parse, RunActions carries the RuleProvider metadata: name,
                        // priority, operation and topic.
                        var ruleProvider = (RuleProvider)script.RunActions;
                        // The scripts map compares case-insensitively, so "Foo" and "foo" count as
                        // one name and the later block is dropped.
                        if (scripts.ContainsKey(ruleProvider.Name))
                        {
                            Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ParseRules",
                                "Duplicate rule name '{RuleName}' — keeping the first definition and ignoring this one.",
                                ruleProvider.Name);
                            continue;
                        }
                        // The generated code is wrapped in a LOTScript keyed by the rule name; the
                        // provider keeps both that script and the source text.
                        var generator = new CSharpGenerator();
                        var generatedCode = generator.Generate(script);

                        var compiledScript = new LOTScript(ruleProvider.Name, generatedCode);
                        var finalRuleProvider = new RuleProvider
                        {
                            Priority = ruleProvider.Priority,
                            OriginalCode = ruleText,
                            CompiledCode = compiledScript,
                            Name = ruleProvider.Name,
                            Operation = ruleProvider.Operation,
                            Topic = ruleProvider.Topic
                        };
                        // Rules are grouped by OperationType so TryCheckPermission only scans
                        // rules for the requested operation.
                        if (!rules.TryGetValue(finalRuleProvider.Operation, out var providerList))
                        {
                            providerList = new List<RuleProvider>();
                            rules[finalRuleProvider.Operation] = providerList;
                        }
                        providerList.Add(finalRuleProvider);
                        scripts.Add(ruleProvider.Name, compiledScript);
                    }

                }
                catch (Exception ex)
                {
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "Parse Rules", "Failed to parse rule: {Message}", ex.Message);
                }
            }
            // Ascending priority puts the strongest rule first; List.Sort is unstable, so equal
            // priorities may reorder, which is harmless since every rule at the lowest priority is
            // run.
            foreach (var providerList in rules.Values)
            {
                providerList.Sort((x, y) => x.Priority.CompareTo(y.Priority));
            }
            // Taken so this wholesale publish does not interleave with another writer's
            // copy-edit-publish sequence.
            lock (RuleWriteLock)
            {
                PublishRuleSet(rules, scripts);
            }
            // Runs after publishing so the routing map is rebuilt from the new generation.
            ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>Publishes a fully built rule generation for lock-free RBAC readers.</summary>
        private static void PublishRuleSet(Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts)
        {
            // A new RuleSet per publish; readers holding an older snapshot keep using it until
            // they next read Live.
            System.Threading.Volatile.Write(ref _liveRuleSet, new RuleSet(rules, scripts));
        }

        /// <summary>
        /// Deep-ish copy of the live rule set used as the mutation base: each operation's provider list is
        /// copied so callers can add/remove/sort without touching the published snapshot.
        /// </summary>
        private static (Dictionary<OperationType, List<RuleProvider>> Rules, Dictionary<string, LOTScript> Scripts) CopyLive()
        {
            // One read of Live, so rules and scripts are copied from the same generation.
            var liveRuleSet = Live;
            var ruleProviders = new Dictionary<OperationType, List<RuleProvider>>(liveRuleSet.Rules.Count);
            foreach (var kvp in liveRuleSet.Rules)
            {
                // New lists hold the same RuleProvider objects; providers themselves are shared
                // with the published snapshot and must not be mutated.
                ruleProviders[kvp.Key] = new List<RuleProvider>(kvp.Value);
            }

            // The copy keeps the case-insensitive comparer; LOTScript instances are shared, not
            // cloned.
            return (ruleProviders, new Dictionary<string, LOTScript>(liveRuleSet.Scripts, RuleNameComparer));
        }

        /// <summary>
        /// Cuts text at each "DEFINE RULE" and puts the removed marker back on every block. Any
        /// non-blank text before the first marker therefore becomes a block of its own, and blank
        /// pieces are dropped.
        /// </summary>
        private static List<string> SplitRulesText(string rulesText)
        {
            var ruleBlocks = new List<string>();
            // The string[] overload of Split compares ordinally, so only the exact uppercase
            // marker starts a block; "define rule" does not split.
            var ruleSplits = rulesText.Split(new[] { "DEFINE RULE" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in ruleSplits)
            {
                var trimmedPart = part.Trim();
                if (string.IsNullOrWhiteSpace(trimmedPart))
                {
                    continue;
                }
                ruleBlocks.Add("DEFINE RULE " + trimmedPart);
            }

            return ruleBlocks;
        }

        /// <summary>
        /// Removes the name, ignoring case, from every operation's list and the scripts map; lists
        /// left empty are dropped so HasRulesFor and TryCheckPermission see no empty entries.
        /// </summary>
        private static void RemoveFromCopy(
            Dictionary<OperationType, List<RuleProvider>> rules,
            Dictionary<string, LOTScript> scripts,
            string ruleName)
        {
            // ToList takes the keys up front because removing entries while enumerating the
            // dictionary itself would throw.
            foreach (var operation in rules.Keys.ToList())
            {
                var providers = rules[operation];
                providers.RemoveAll(r => string.Equals(r.Name, ruleName, StringComparison.OrdinalIgnoreCase));
                if (providers.Count == 0)
                {
                    rules.Remove(operation);
                }
            }

            scripts.Remove(ruleName);
        }

        /// <summary>
        /// Removing by name first means a rule whose operation changed is not left behind under its
        /// old operation.
        /// </summary>
        private static void AddToCopy(
            Dictionary<OperationType, List<RuleProvider>> rules,
            Dictionary<string, LOTScript> scripts,
            RuleProvider ruleToAdd,
            LOTScript script)
        {
            RemoveFromCopy(rules, scripts, ruleToAdd.Name);

            if (!rules.TryGetValue(ruleToAdd.Operation, out var providerList))
            {
                providerList = new List<RuleProvider>();
                rules[ruleToAdd.Operation] = providerList;
            }

            providerList.Add(ruleToAdd);
            // Re-sorting keeps the list in ascending priority after the append.
            providerList.Sort((x, y) => x.Priority.CompareTo(y.Priority));

            // The indexer overwrites, so the name maps to the newly compiled script even when an
            // entry existed.
            scripts[ruleToAdd.Name] = script;
        }

        /// <summary>
        /// Lexes, parses and generates code from the text again; parsedRule supplies the metadata
        /// stored on the new provider. Parse or generation errors propagate to the caller.
        /// </summary>
        private static (RuleProvider CompiledRule, LOTScript Compiled) CompileRule(RuleProvider parsedRule, string ruleText)
        {
            Lexer lexer = new Lexer();
            var tokens = lexer.Tokenize(ruleText);

            var parser = new ASTParser(tokens);
            var script = parser.Parse(ruleText, ParseType.Rule);

            var generator = new CSharpGenerator();
            var generatedCode = generator.Generate(script);

            var compiledScript = new LOTScript(parsedRule.Name, generatedCode);
            var compiledRule = new RuleProvider
            {
                Priority = parsedRule.Priority,
                OriginalCode = ruleText,
                CompiledCode = compiledScript,
                Name = parsedRule.Name,
                Operation = parsedRule.Operation,
                Topic = parsedRule.Topic
            };

            return (compiledRule, compiledScript);
        }

        /// <summary>
        /// Compiles a single rule and registers it in the live rule set, replacing any existing rule with
        /// the same name. The rule is not persisted to the rules file.
        /// </summary>
        public static void RegisterSingleRuleInMemory(RuleProvider parsedRule, string ruleText)
        {
            (RuleProvider compiledRule, LOTScript compiled) = CompileRule(parsedRule, ruleText);
            // Unlike AddRule, this path applies no priority-band, license, tier-limit or duplicate
            // check and does not rebuild the topic routing map.
            lock (RuleWriteLock)
            {
                (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();
                AddToCopy(rules, scripts, compiledRule, compiled);
                PublishRuleSet(rules, scripts);
            }
        }

        /// <summary>
        /// Parses only, without code generation, and turns any exception into a failed result; line
        /// and column are filled only for LotSyntaxException.
        /// </summary>
        private static ParseResultRule TryParseRule(string ruleText)
        {
            ParseResultRule result = new ParseResultRule();
            try
            {
                Lexer lexer = new Lexer();
                var tokens = lexer.Tokenize(ruleText);
                var parser = new ASTParser(tokens);
                var script = parser.Parse(ruleText, ParseType.Rule);

                result.Success = true;
                // Only metadata is needed at this stage; compiling happens separately in
                // CompileRule.
                result.ParsedRule = (RuleProvider)script.RunActions;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add(ex.Message);
                result.ErrorLine = (ex as LOT.Validation.LotSyntaxException)?.Line;
                result.ErrorColumn = (ex as LOT.Validation.LotSyntaxException)?.Column;
                return result;
            }
        }

        /// <summary>
        /// A conflict means a name already present in the given generation, compared
        /// case-insensitively through the scripts map; topics and priorities are not compared.
        /// </summary>
        private static ConflictResult CheckForConflicts(RuleProvider newRule, RuleSet against)
        {
            var result = new ConflictResult();

            // Check if the rule name already exists
            if (against.Scripts.ContainsKey(newRule.Name))
            {
                result.Success = false;
                result.Errors.Add("A rule with the name '" + newRule.Name + "' already exists.");
                return result;
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Order: unquote, unescape, parse, priority band, license, compile outside the lock, then
        /// under the lock tier limit, name conflict, append to the file and publish. Any exception
        /// becomes a failed result.
        /// </summary>
        public static CommandResult AddRule(string ruleText)
        {
            var result = new CommandResult();
            try
            {
                // Strips one matching pair of outer quotes, for example "'DEFINE RULE X ...'"
                // becomes "DEFINE RULE X ..."; a lone quote character makes Substring throw, which
                // the catch turns into a failed result.
                if ((ruleText.StartsWith("\"") && ruleText.EndsWith("\"")) || (ruleText.StartsWith("'") && ruleText.EndsWith("'")))
                {
                    ruleText = ruleText.Substring(1, ruleText.Length - 2);
                }

                // Lets a single-line command carry a multi-line rule by writing the two characters
                // backslash and n.
                ruleText = UnescapeRuleText(ruleText);

                var parseResult = TryParseRule(ruleText);
                if (!parseResult.Success)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the rule.";
                    result.Errors = parseResult.Errors;
                    result.EntityType = "Rule";
                    result.ErrorLine = parseResult.ErrorLine;
                    result.ErrorColumn = parseResult.ErrorColumn;
                    // Attaches the numbered source lines so the caller can show where ErrorLine
                    // and ErrorColumn point.
                    PopulateSourceContext(result, ruleText);
                    return result;
                }

                if (!IsPriorityAllowedForUserRules(parseResult.ParsedRule.Priority, out string priorityReason))
                {
                    result.Success = false;
                    result.EntityType = "Rule";
                    result.Message = priorityReason;
                    result.Errors.Add(result.Message);
                    return result;
                }

                if (!TierLimits.RBACEnabled)
                {
                    result.Success = false;
                    result.Message = "RBAC / Topic Access Control rules require a Growth or Enterprise license. Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel.org</a>";
                    return result;
                }

                (RuleProvider finalRuleProvider, LOTScript compiledScript) = CompileRule(parseResult.ParsedRule, ruleText);

                lock (RuleWriteLock)
                {
                    RuleSet snapshot = Live;
                    // Scripts.Count includes the built-in rules, so the built-ins take up part of
                    // the tier's rule allowance.
                    if (snapshot.Scripts.Count >= TierLimits.RuleLimit)
                    {
                        result.Success = false;
                        result.Message = $"Tier limit exceeded: Maximum allowed rules are {TierLimits.RuleLimit}. Please contact Calrorel: " +
                                         "<a href=\"https://calrorel.org/contact\">Calrorel.org</a>";
                        return result;
                    }

                    // Checked inside the lock so two concurrent adds of the same name cannot both
                    // pass.
                    var hasConflicts = CheckForConflicts(finalRuleProvider, snapshot);
                    if (!hasConflicts.Success)
                    {
                        result.Success = false;
                        result.Message = "Rule conflicts with existing rules.";
                        result.Errors = hasConflicts.Errors;
                        return result;
                    }

                    // Appended before publishing: if the append throws, nothing is published and
                    // the catch reports failure.
                    System.IO.File.AppendAllText(EnsureRulesFilePath(), System.Environment.NewLine + ruleText);

                    (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();
                    AddToCopy(rules, scripts, finalRuleProvider, compiledScript);
                    PublishRuleSet(rules, scripts);
                }

                // Outside the lock; the new generation is already published.
                ScriptManager.RebuildTopicRoutingMap();
                result.Success = true;
                result.EntityName = GetRuleName(ruleText);
                result.Message = result.EntityName;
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
        /// Only builds context when there is something to report; SourceLines is 1-based, and each
        /// line goes through RedactSensitiveWithClauses before being stored.
        /// </summary>
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
            {
                return;
            }

            var allLines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            for (int i = 0; i < allLines.Length; i++)
            {
                result.SourceLines[i + 1] = LotCommandDispatcher.RedactSensitiveWithClauses(allLines[i].TrimEnd('\r'));
            }
        }

        /// <summary>
        /// Only the literal backslash-n sequence is converted; other escapes are left as typed.
        /// </summary>
        private static string UnescapeRuleText(string ruleText)
        {
            ruleText = ruleText.Replace("\\n", "\n");
            return ruleText;
        }

        /// <summary>
        /// Locked built-ins are refused, but seed catch-alls can be removed. A null name throws at
        /// Trim and is reported through the catch.
        /// </summary>
        public static CommandResult RemoveRule(string ruleName)
        {
            var result = new CommandResult();
            try
            {
                ruleName = ruleName.Trim();

                // Locked built-in rules cannot be removed.
                if (IsLockedRule(ruleName))
                {
                    result.Success = false;
                    result.Message = "Built-in rule '" + ruleName + "' cannot be removed.";
                    return result;
                }

                // The lock is held from reading the file through the in-memory removal; C# locks
                // are reentrant, so the nested lock in RemoveRuleFromMemory does not block.
                lock (RuleWriteLock)
                {
                    string resolvedRulesFilePath = EnsureRulesFilePath();
                    var existingRuleTexts = System.IO.File.Exists(resolvedRulesFilePath)
                        ? SplitRulesText(System.IO.File.ReadAllText(resolvedRulesFilePath))
                        : new List<string>();
                    // A rule can be persisted more than once: remove EVERY matching definition and
                    // rewrite the file in one atomic step.
                    int removedFromFile = existingRuleTexts.RemoveAll(ruleText =>
                        string.Equals(GetRuleName(ruleText), ruleName, StringComparison.OrdinalIgnoreCase));

                    // The scripts map is case-insensitive, so differently cased input still finds
                    // the rule.
                    bool existsInMemory = Live.Scripts.ContainsKey(ruleName);
                    // Not found only when neither the file nor memory has it; a rule present in
                    // just one of them is still removed.
                    if (removedFromFile == 0 && !existsInMemory)
                    {
                        result.Success = false;
                        result.Message = "Rule '" + ruleName + "' not found.";
                        return result;
                    }

                    if (removedFromFile > 0)
                    {
                        if (removedFromFile > 1)
                        {
                            Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Success, "RemoveRule",
                                "Removed {Count} duplicate definitions of rule '{RuleName}' from the rules file.",
                                removedFromFile.ToString(), ruleName);
                        }

                        // Remaining blocks are rejoined with blank lines; when none remain, the
                        // file becomes a single newline.
                        if (!WriteFileAtomically(resolvedRulesFilePath,
                            string.Join("\n\n", existingRuleTexts).TrimEnd() + "\n"))
                        {
                            // On a failed write the in-memory rule is kept, so memory and the
                            // unchanged file stay consistent.
                            result.Success = false;
                            result.Message = "Rule '" + ruleName + "' could not be removed: the rules file could not be written.";
                            return result;
                        }
                    }

                    // Drop any in-memory copy too — including the case where the file no longer
                    // holds the rule but the live scripts map still does.
                    RemoveRuleFromMemory(ruleName);
                }

                // Rebuilt after the lock is released, using the generation just published.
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
        /// Re-reads the seed rule definitions from the compiled-in built-in rules, parses and compiles
        /// each one, swaps them into the live rule set and persists the full rule set to disk. Rules
        /// with any other name are preserved untouched.
        /// </summary>
        public static CommandResult RestoreSeedRules()
        {
            // Seed rules are the only ones replaced; rules with any other name pass through
            // AddToCopy untouched.
            var result = new CommandResult();
            try
            {
                EnsureBuiltInRuleNames();

                // Parse + compile all canonical seed rule texts BEFORE touching live state.
                // If any single rule fails, bail out without mutating anything.
                var compiled = new List<(string Name, RuleProvider Provider, LOTScript Script)>();
                foreach ((string ruleName, string ruleText) in GetCanonicalSeedRules())
                {
                    ParseResultRule parse = TryParseRule(ruleText);
                    if (!parse.Success)
                    {
                        result.Success = false;
                        result.EntityType = "Rule";
                        result.Message = "Failed to parse canonical seed rule '" + ruleName + "'.";
                        result.Errors = parse.Errors;
                        return result;
                    }

                    (RuleProvider provider, LOTScript script) = CompileRule(parse.ParsedRule, ruleText);
                    compiled.Add((ruleName, provider, script));
                }

                lock (RuleWriteLock)
                {
                    (Dictionary<OperationType, List<RuleProvider>> rules, Dictionary<string, LOTScript> scripts) = CopyLive();
                    foreach ((string ruleName, RuleProvider provider, LOTScript script) in compiled)
                    {
                        // AddToCopy replaces an existing seed of the same name, including one with
                        // operator-edited text.
                        AddToCopy(rules, scripts, provider, script);
                    }
                    PublishRuleSet(rules, scripts);

                    // Runs under the same lock as the publish; on failure, including when loading
                    // has not finished, the restored rules are already live in memory while the
                    // file keeps its old content.
                    if (!SerializeAndWriteRules())
                    {
                        result.Success = false;
                        result.EntityType = "Rule";
                        result.Message = "Failed to persist seeded rules after restore.";
                        return result;
                    }
                }

                // The routing map picks up the restored catch-alls only after this rebuild.
                ScriptManager.RebuildTopicRoutingMap();

                // Lists the seed names in default-text order for the success message.
                var restoredNames = string.Join(", ", compiled.Select(c => c.Name));
                result.Success = true;
                result.EntityType = "Rule";
                result.Message = "Seeded rules restored successfully: " + restoredNames + ".";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while restoring seeded rules.";
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Splits <see cref="GetDefaultRules"/> into (rule name, rule text) pairs for
        /// exactly the seed rules.
        /// </summary>
        private static List<(string Name, string Text)> GetCanonicalSeedRules()
        {
            var result = new List<(string Name, string Text)>();
            foreach (var ruleText in SplitRulesText(GetDefaultRules()))
            {
                var name = GetRuleName(ruleText);
                // Blank names and every non-seed default rule are skipped, leaving only the
                // catch-alls.
                if (string.IsNullOrWhiteSpace(name) || !_seedRuleNames.Contains(name))
                {
                    continue;
                }
                result.Add((name, ruleText.Trim()));
            }
            return result;
        }

        /// <summary>
        /// Reads only the first line. The name is the text between "DEFINE RULE" and "WITH
        /// PRIORITY", or else the first word; a first line without the marker gives null.
        /// </summary>
        private static string GetRuleName(string ruleText)
        {
            string[] lines = (ruleText ?? string.Empty).Split('\n', StringSplitOptions.None);
            if (lines.Length > 0)
            {
                var potentialRule = lines[0].Trim();
                if (potentialRule.StartsWith("DEFINE RULE", StringComparison.OrdinalIgnoreCase))
                {
                    var namePart =
                        potentialRule["DEFINE RULE".Length..].Trim();
                    // For example, "DEFINE RULE AllowConnect WITH PRIORITY 1000000 FOR Connect"
                    // yields "AllowConnect"; several words before WITH PRIORITY are returned
                    // together as one name.
                    var priorityIndex = namePart.IndexOf("WITH PRIORITY", StringComparison.OrdinalIgnoreCase);
                    if (priorityIndex >= 0)
                    {
                        var parsed = namePart.Substring(0, priorityIndex).Trim();
                        return parsed;
                    }
                    else
                    {
                        // Without a priority clause, "DEFINE RULE Foo FOR Connect" yields "Foo".
                        var splitted = namePart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (splitted.Length > 0)
                        {
                            return splitted[0];
                        }
                    }
                }
            }
            return null;
        }

        private static void CompileRules()
        {
            foreach (var rule in CompiledScripts.Values)
            {
            }
        }

        /// <summary>
        /// Operations (and command topics) the <c>root</c> user is always allowed, regardless of the rules.
        /// </summary>
        private static bool IsRootBackstopOperation(OperationType operation, string topic)
        {
            // Root is let through for these operations before any rule is consulted, so a rule set
            // cannot lock root out of them.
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
                    // A null or empty topic never qualifies; otherwise the topic must match one of
                    // the two command filters according to IsAllowedTopic.
                    return !string.IsNullOrEmpty(topic) &&
                           (Helpers.Helpers.IsAllowedTopic("$SYS/Calrorel/Command", topic) ||
                            Helpers.Helpers.IsAllowedTopic("$SYS/Calrorel/Command/Output", topic));
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the live policy has at least one rule registered for
        /// <paramref name="operation"/>.
        /// </summary>
        public static bool HasRulesFor(OperationType operation)
        {
            // False both when the operation has no entry and when its list is empty.
            return RulesByOperation.TryGetValue(operation, out var providers) && providers.Count > 0;
        }

        /// <summary>
        /// Evaluates the configured RBAC policy for an authenticated, unauthenticated, or
        /// pre-authentication <see cref="OperationType"/>. Denies when no rule applies.
        /// </summary>
        public static bool CheckPermission(
            OperationType operation,
            MQTTUser user,
            string topic = null,
            string clientId = null,
            string endpoint = null)
        {
            // Falls back to the ambient caller's client id so rule scripts still receive one when
            // the caller passes none.
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = Commands.CommandCallerContext.ClientId;
            }

            // A null user evaluates as "anonymous"; the root comparison ignores case, so "ROOT"
            // also gets the backstop.
            var userName = user?.UserName ?? "anonymous";
            if (string.Equals(userName, "root", StringComparison.OrdinalIgnoreCase) &&
                IsRootBackstopOperation(operation, topic))
            {
                return true;
            }

            // When no rule applies, the result is a denial.
            if (TryCheckPermission(operation, user, topic, out var allowed, clientId, endpoint))
            {
                return allowed;
            }

            return false;
        }

        /// <summary>
        /// Evaluates configured rules without applying any implicit allow/deny fallback.
        /// Returns false when no rule applies; otherwise <paramref name="allowed"/> is the rule result.
        /// </summary>
        public static bool TryCheckPermission(
            OperationType operation,
            MQTTUser user,
            string topic,
            out bool allowed,
            string clientId = null,
            string endpoint = null)
        {
            // Set before any early return, so every false return from this method also leaves
            // allowed false.
            allowed = false;
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = Commands.CommandCallerContext.ClientId;
            }

            var userName = user?.UserName ?? "anonymous";

            // RBAC rules and their compiled scripts are read lock-free from the live snapshot, so permission
            // checks never contend on RuleWriteLock with concurrent rule changes.
            RuleSet ruleSet = Live;
            // All later lookups use this one snapshot, so a rule and its compiled script always
            // come from the same generation.
            if (!ruleSet.Rules.TryGetValue(operation, out var providerList) || providerList.Count == 0)
            {
                return false;
            }

            // Pooled candidate buffers keep the check allocation-free; only the rules sharing the lowest
            // (strongest) priority are run.
            var candidates = System.Buffers.ArrayPool<RuleProvider>.Shared.Rent(providerList.Count);
            int candidateCount = 0;
            try
            {
                // Only the four topic operations filter by topic; the rule's Topic is passed as
                // the pattern and the requested topic as the value to match.
                if (operation == OperationType.Publish || operation == OperationType.PublishSys ||
                    operation == OperationType.Subscribe || operation == OperationType.SubscribeSys)
                {
                    for (int i = 0; i < providerList.Count; i++)
                    {
                        if (Helpers.Helpers.IsAllowedTopic(providerList[i].Topic, topic))
                        {
                            candidates[candidateCount++] = providerList[i];
                        }
                    }
                }
                else
                {
                    // Non-topic operations consider every rule registered for the operation.
                    providerList.CopyTo(candidates, 0);
                    candidateCount = providerList.Count;
                }

                // No rule's topic filter matched, so no rule applies and the caller decides the
                // fallback.
                if (candidateCount == 0)
                {
                    return false;
                }

                // Lower numbers are stronger. For example, if a topic matches rules at priorities
                // 1 and 10, only the priority-1 rules run; a topic matching only the priority-10
                // filter runs that rule.
                int lowestPriority = int.MaxValue;
                for (int i = 0; i < candidateCount; i++)
                {
                    if (candidates[i].Priority < lowestPriority)
                    {
                        lowestPriority = candidates[i].Priority;
                    }
                }

                var compiledScripts = System.Buffers.ArrayPool<LOTScript>.Shared.Rent(candidateCount);
                int scriptCount = 0;
                try
                {
                    for (int i = 0; i < candidateCount; i++)
                    {
                        if (candidates[i].Priority == lowestPriority)
                        {
                            // A provider without a compiled script is treated as a rule that
                            // applied and denied, rather than being skipped.
                            if (!ruleSet.Scripts.TryGetValue(candidates[i].Name, out var script))
                            {
                                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "CheckPermission",
                                    $"No compiled script for rule '{candidates[i].Name}' — denying {operation}.",
                                    "Rule: {RuleName}, Operation: {Operation}", candidates[i].Name, operation.ToString());
                                allowed = false;
                                return true;
                            }

                            compiledScripts[scriptCount++] = script;
                        }
                    }
                    // Permission checks carry no payload or message id; the endpoint and the full
                    // user object are passed for rules that test them.
                    var globals = new LOTGlobals(
                        actionName: "CheckPermission",
                        action: null,
                        user: userName,
                        topicValue: topic,
                        topic: topic ?? "",
                        payloadValue: "",
                        messageId: Guid.Empty,
                        clientId: clientId ?? "")
                    {
                        Endpoint = endpoint ?? string.Empty,
                        Principal = user
                    };
                    // Every rule at the lowest priority is handed over together, and its combined
                    // result becomes the decision.
                    allowed = ScriptManager.RunRulesSequentially(
                        compiledScripts.AsSpan(0, scriptCount), globals);
                    return true;
                }
                finally
                {
                    // clearArray drops references to scripts and providers so the shared pools do
                    // not keep old rule generations alive.
                    System.Buffers.ArrayPool<LOTScript>.Shared.Return(compiledScripts, clearArray: true);
                }
            }
            finally
            {
                System.Buffers.ArrayPool<RuleProvider>.Shared.Return(candidates, clearArray: true);
            }
        }
    }

}
