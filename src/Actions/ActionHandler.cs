/*
 * Keeps the broker's user-defined actions in step with the actions file on disk. Each DEFINE
 * ACTION block is split out of the file, parsed with the Lexer and ASTParser, turned into C# by
 * CSharpGenerator and wrapped in a LOTScript. The parsed ActionNode then goes into the shared
 * Actions list, and its script into CompiledActionScripts under the same name. Enabled,
 * non-callable actions have each trigger registered with EventController. Initialize must run
 * first, because it sets the file path that deploy, reload, disable, remove and remove-all all
 * read and rewrite before they rebuild memory. Run paths execute actions on demand, and startup
 * actions are claimed once per definition through _startupActionsRan.
 */
using TalroTix.Commands;
using TalroTix.Helpers;
using TalroTix.Routes;
using TalroTix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using TalroTix.LOT;
using TalroTix.Station;

namespace TalroTix.Actions
{
    /// <summary>
    /// All members are static, so every caller shares one action registry, one compiled-script map
    /// and one set of startup claims.
    /// </summary>
    public static class ActionHandler
    {
        /// <summary>
        /// Set only by Initialize and null until then; every method that reads or rewrites the
        /// actions file goes through this path.
        /// </summary>
        private static string? actionsFilePath;

        // While MQTT is blocked by licensing, no action events stay registered.
        public static void HoldWhileUnregistered()
        {
            // Only dispatch registrations are dropped here. Actions and CompiledActionScripts keep
            // their entries, so ResumeAfterRegistration can wire them again without reparsing the
            // file.
            if (Licensing.LicenseManager.IsMqttBlocked) ClearEventRegistrations();
        }

        // Once MQTT is no longer blocked, register the action events and run the startup actions.
        public static void ResumeAfterRegistration()
        {
            // Startup actions run only after every trigger is registered, so anything a startup
            // action publishes can already reach topic-triggered actions.
            if (!Licensing.LicenseManager.IsMqttBlocked)
            {
                RegisterActionsToEvents();
                // Calling resume again does not rerun unchanged startup actions, because
                // RunStartupActions claims each definition and skips one whose fingerprint already
                // ran.
                RunStartupActions();
            }
        }

        // Readers enumerate through SnapshotActions(); mutations take ActionsSync.
        public static IReadOnlyList<ActionNode> SnapshotActions()
        {
            // Callers enumerate this snapshot rather than Actions itself, so adds and removes made
            // under ActionsSync during enumeration do not disturb the loop.
            return Actions.Snapshot();
        }

        public static ActionNode? FindAction(Func<ActionNode, bool> match)
        {
            // Returns the first node matching the predicate, or null; every caller in this class
            // checks for null before using it.
            return Actions.Find(match);
        }

        internal static void AddActionNode(ActionNode action)
        {
            // ActionsSync is the same object given to the CopyOnWriteList constructor, so all
            // mutations here are serialised against each other.
            lock (ActionsSync)
            {
                Actions.Add(action);
            }
        }

        internal static bool RemoveActionNode(ActionNode action)
        {
            lock (ActionsSync)
            {
                // Removal is by reference, so a node that was replaced by an equal-named one
                // earlier is not found and nothing is forgotten.
                bool removed = Actions.Remove(action);
                // Dropping the claim means a redeploy of identical text runs an OnStart action
                // again; AddAction's replace path relies on this before it calls
                // RunSingleStartupAction.
                if (removed) ForgetStartupAction(action?.Name);
                return removed;
            }
        }

        internal static int RemoveActionNodes(Predicate<ActionNode> match)
        {
            lock (ActionsSync)
            {
                // Returns how many nodes were removed. Unlike RemoveActionNode this keeps startup
                // claims, and ParseActions prunes those afterwards with
                // ForgetStartupActionsNoLongerDefined.
                return Actions.RemoveAll(match);
            }
        }

        // User-defined actions only — leaves route event entries intact.
        private static void ClearUserActionNodes()
        {
            lock (ActionsSync)
            {
                // Null entries are removed along with user actions, so later snapshots only hold
                // route event nodes until the file is loaded again.
                Actions.RemoveAll(a => a is null || !a.IsRouteEvent);
            }
        }

        /// <summary>
        /// Count of user-defined actions, excluding route event nodes and unnamed entries.
        /// </summary>
        public static int UserActionCount => SnapshotActions()
            .Count(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name));

        /// <summary>
        /// Does not run startup actions; those wait for RunStartupActionsIfBrokerReady or
        /// ResumeAfterRegistration.
        /// </summary>
        public static void Initialize()
        {
            // Must be assigned before the load below, since LoadActionsFromFile and every later
            // file operation use this path.
            actionsFilePath = StationRuntime.ConfigPathActions;
            LoadActionsFromFile(actionsFilePath);
            CompileActions();
            // Registration comes after loading so only actions that parsed, compiled and passed
            // the tier checks are wired to events.
            RegisterActionsToEvents();
        }

        /// <summary>
        /// Data flows from file text to ParseActions, then through the dependency manager for
        /// actions that were waiting on models or callables.
        /// </summary>
        private static void LoadActionsFromFile(string filePath)
        {
            // A missing file yields the default text from GetDefaultActions, which is empty, so
            // the first start loads no user actions.
            string actionsText = File.Exists(filePath)
                ? File.ReadAllText(filePath)
                : GetDefaultActions();
            
            // Ensure the file exists
            if (!File.Exists(filePath))
            {
                // Creates the file on first start so later deploys can read and rewrite it instead
                // of finding nothing.
                File.WriteAllText(filePath, actionsText);
            }
            

            // Parse the actions
            ParseActions(actionsText);
            
            // Process any pending actions after loading
            DependencyManager.ProcessPendingItems();
            
            // Clean up stale items
            int discardedCount = DependencyManager.CleanupStaleItems(TimeSpan.FromMinutes(5));
            
            // Log summary
            var pendingStatus = DependencyManager.GetPendingStatus();
            // The summary is logged only when something is still pending or items were discarded;
            // a clean load writes no summary.
            if (pendingStatus.PendingActionsCount > 0 || discardedCount > 0)
            {
                // The discarded count comes from CleanupStaleItems, called above with a
                // five-minute age, after pending items had one chance to resolve.
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "LoadActionsFromFile",
                    $"Action dependency resolution summary: {pendingStatus.PendingActionsCount} actions pending, {discardedCount} items discarded",
                    $"PendingActions: {pendingStatus.PendingActionsCount}, Discarded: {discardedCount}"
                );
            }
        }

        /// <summary>
        /// The empty default means an absent file and an empty file load the same way.
        /// </summary>
        private static string GetDefaultActions()
        {
            return "";
        }
        
        /// <summary>
        /// Runs a full rebuild of the user actions from text. It removes the user nodes, sorts the
        /// definitions by dependency, compiles them in two passes, then rebuilds topic routing.
        /// Route event nodes survive.
        /// </summary>
        public static void ParseActions(string actionsText)
        {
            // Incremented once per attempt, so a definition deferred in the first pass is counted
            // again when it is retried.
            int count = 0;
            
            // Split the actions text into individual action definitions
            var actionTexts = SplitActionsText(actionsText);
            
            // Clear all existing actions before re-registering (preserving route event nodes)
            RemoveActionNodes(a => !a.IsRouteEvent);

            // Clear orphaned compiled scripts (actions that were deleted from file)
            foreach (var actionName in CompiledActionScripts.Keys.ToList())
            {
                // Every non-route node has just been removed, so this drops each compiled script
                // whose name does not belong to a remaining route event node; the passes below add
                // scripts back.
                if (!SnapshotActions().Any(a => a.Name == actionName))
                {
                    // Removal works on a copied key list, so changing the map inside the loop is
                    // allowed.
                    CompiledActionScripts.Remove(actionName);
                }
            }

            // Sort action definitions topologically so that callable-action bodies
            // are compiled before their callers.
            actionTexts = Models.TopologicalSorter.SortActionsByDependencies(actionTexts, Models.ModelHandler.SnapshotModels().ToList());

            // Build the set of action names in this batch so callable-not-found
            // failures can be deferred when the callee also lives in this reload.
            // The retry pass below recovers those by re-compiling once every
            // definition has been seen.
            var batchActionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set compares names case-insensitively, so a call to "Pump" counts as in-batch
            // when the file defines "pump".
            foreach (var actionText in actionTexts)
            {
                string name = Models.DependencyExtractor.ExtractActionName(actionText);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Blocks without a readable name are left out, so failures that name them are
                    // never treated as forward references.
                    batchActionNames.Add(name);
                }
            }

            // First pass: process all action definitions, deferring callers of
            // callable actions that aren't yet compiled.
            var deferredForCallable = new List<string>();
            // Definitions arrive already sorted, so most callees compile before their callers; the
            // deferral list catches those the sort did not order.
            foreach (var actionText in actionTexts)
            {
                ProcessSingleActionText(actionText, ref count, batchActionNames, deferredForCallable, allowDefer: true);
            }

            // Second pass: retry the deferred callers. Their callees have been
            // compiled during the first pass.
            if (deferredForCallable.Count > 0)
            {
                // Logged only when at least one definition was deferred, and it reports how many
                // will be retried.
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "ParseActions",
                    $"Retrying {deferredForCallable.Count} action(s) that failed on first pass due to forward CALL ACTION references.",
                    "DeferredCount: {Count}",
                    deferredForCallable.Count.ToString()
                );
                // Each deferred text is retried once, in the order it was deferred.
                foreach (var actionText in deferredForCallable)
                {
                    // Passing a null list with allowDefer false means a callable failure that
                    // repeats here cannot be deferred again. It falls through to the
                    // model-dependency check and is otherwise logged as an error.
                    ProcessSingleActionText(actionText, ref count, batchActionNames, null, allowDefer: false);
                }
            }

            // A full rebuild may drop actions: forget their startup keys so a
            // future redeploy is not mistaken for an already-consumed run.
            ForgetStartupActionsNoLongerDefined();

            // The routing map is rebuilt from the fresh Actions before topics are registered, so
            // registration sees the new definitions.
            ScriptManager.RebuildTopicRoutingMap();
            ScriptManager.RegisterTopics();
        }

        // Shared per-action parse/compile pipeline used by both passes of
        // ParseActions. On the first pass, callable-not-found failures are
        // caught and routed back via deferredForCallable for a later retry.
        private static void ProcessSingleActionText(
            string actionText,
            ref int count,
            HashSet<string> batchActionNames,
            List<string>? deferredForCallable,
            bool allowDefer)
        {
            // Every failure is caught inside this method, so one bad definition never stops the
            // rest of the batch.
            try
            {
                count++;

                // Batch-level dependency check (callable + models).
                var missingDependencies = Models.DependencyExtractor.GetMissingActionDependencies(actionText, Models.ModelHandler.SnapshotModels().ToList());
                // A definition with missing callables or models is parked in DependencyManager
                // without being parsed; ProcessPendingItems retries it later, for example after a
                // model deploy.
                if (missingDependencies.Any())
                {
                    string actionNameFromText = Models.DependencyExtractor.ExtractActionName(actionText);
                    Models.DependencyManager.AddPendingAction(actionText, actionNameFromText, missingDependencies);
                    return;
                }

                // Parsing happens here only for definitions whose dependencies all resolved above.
                Lexer lexer = new Lexer();
                var tokens = lexer.Tokenize(actionText);
                ASTParser parser = new ASTParser(tokens);
                Script script = parser.Parse(actionText, ParseType.Action);
                
                // Enforce action tier limit (actions + artifacts budget)
                if (Actions.Count >= TierLimits.ActionLimit
                   || Licensing.LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    // The check runs after parsing but before registration, so a definition over
                    // the tier limit is parsed, logged and then dropped from memory, while staying
                    // in the file.
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "ParseActions",
                        "Tier of Broker limited. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>",
                        "Action or artifact limit reached");
                    // Nothing is registered for this definition; it stays in the file and can load
                    // on a later rebuild if the budget allows.
                    return;
                }
                
                // When the parse does not yield an ActionNode, the definition is skipped without a
                // log entry.
                if (script.RunActions is ActionNode actionNode)
                {
                    // Duplicate guard: if this action name is already registered
                    // (earlier in the file, or by a prior load), keep the first
                    // definition and skip this duplicate.
                    if (SnapshotActions().Any(a => string.Equals(a.Name, actionNode.Name, StringComparison.OrdinalIgnoreCase))
                        || CompiledActionScripts.ContainsKey(actionNode.Name))
                    {
                        // Names compare case-insensitively against Actions. For example, a file
                        // defining "Heat" and later "heat" keeps the first block and logs this
                        // warning for the second.
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            "ParseActions",
                            "Duplicate DEFINE ACTION block for '" + actionNode.Name + "' in actions file. Keeping the first definition and skipping the duplicate.",
                            "Action: {ActionName}",
                            actionNode.Name);
                        return;
                    }

                    // Uses the same generator arguments as AddAction and
                    // RegisterSingleActionInMemory, so a given text produces the same code on
                    // every path.
                    CSharpGenerator codeGen = new CSharpGenerator();
                    string generatedCode = codeGen.Generate(script.RunActions, int.MaxValue, false, false);
                    
                    LOTScript lotScript = new LOTScript(actionNode.Name, generatedCode);
                    // Collect dependent topics from the parsed action before compilation
                    actionNode.DependentTopics = ScriptManager.CollectDependentTopics(script.RunActions, null);
                    // The node is published to Actions before its script goes into
                    // CompiledActionScripts, so a reader can briefly see the node without a
                    // script; RunAction reports that case as no compiled script.
                    AddActionNode(actionNode);
                    // The duplicate guard above has already made sure no script of this name is
                    // present.
                    CompiledActionScripts.Add(actionNode.Name, lotScript);
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ParseActions", 
                        "Successfully parsed and compiled action: " + actionNode.Name, 
                        "Action: {ActionName}", 
                        actionNode.Name);
                }
            }
            catch (Models.ModelNotFoundException ex)
            {
                // This shouldn't happen since we pre-check dependencies, but keep as fallback
                // Extract action name from the action text for soft failure
                string actionName = Models.DependencyExtractor.ExtractActionName(actionText);
                // A model missed by the pre-check is parked as pending under that single model
                // name, so its deploy retries this action.
                if (!string.IsNullOrWhiteSpace(actionName))
                {
                    Models.DependencyManager.AddPendingAction(actionText, actionName, new List<string> { ex.ModelName });
                }
                else
                {
                    // Without a name the definition cannot be parked, because pending actions are
                    // tracked by name, so the failure is only logged.
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ParseActions", 
                        $"Failed to parse action. Error: {ex.Message}",
                        "Error: {ErrorMessage}",
                        ex.Message
                    );
                }
            }
            catch (Exception ex)
            {
                // Extract action name for better error reporting
                string actionName = Models.DependencyExtractor.ExtractActionName(actionText);

                // First pass: a callable-not-found failure on a body whose callee
                // is also defined in this batch is a forward reference (callee
                // declared later in the file). Defer instead of failing — the
                // batch-wide name set recognises the callee.
                if (allowDefer
                    && deferredForCallable != null
                    && TryGetMissingCallableActionName(ex.Message, out var missingCallee)
                    && batchActionNames.Contains(missingCallee))
                {
                    // The text is kept whole and replayed in ParseActions' second pass, once its
                    // callee has compiled.
                    deferredForCallable!.Add(actionText);
                    return;
                }

                // Also handle failures where the generator needed a model schema mid-generation
                // (e.g. "Cannot generate PUBLISH MODEL for ... not found").
                if (ex.Message.Contains("not found") || ex.Message.Contains("Cannot generate PUBLISH MODEL"))
                {
                    // The message text is used only to decide whether to re-check dependencies;
                    // the dependency list itself is worked out again from the action text and the
                    // current models.
                    var extractedDependencies = Models.DependencyExtractor.GetMissingActionDependencies(actionText, Models.ModelHandler.SnapshotModels().ToList());
                    if (extractedDependencies.Any() && !string.IsNullOrWhiteSpace(actionName))
                    {
                        Models.DependencyManager.AddPendingAction(actionText, actionName, extractedDependencies);
                        // Parked only when both a dependency and a name exist; otherwise the error
                        // is logged below.
                        return;
                    }
                }
                // The name appears in the message only when one could be read from the text.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ParseActions", 
                    $"Failed to parse action{(string.IsNullOrWhiteSpace(actionName) ? "" : $" '{actionName}'")}. Error: {ex.Message}",
                    "Error: {ErrorMessage}",
                    ex.Message
                );
            }
        }

        // Pull the callee name out of an error like:
        //   "Callable action 'sendTiming' not found."
        private static bool TryGetMissingCallableActionName(string errorMessage, out string callableName)
        {
            // The out value is meaningful only when the method returns true.
            callableName = null!;
            if (string.IsNullOrEmpty(errorMessage)) return false;
            // IgnoreCase lets any capitalisation of the phrase match, and the quoted name may not
            // contain an apostrophe, because the capture stops at the first closing quote.
            var m = System.Text.RegularExpressions.Regex.Match(
                errorMessage,
                @"Callable\s+action\s+'([^']+)'\s+not\s+found",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            // Group 1 is the text between the quotes; an all-whitespace name is treated as no
            // match.
            callableName = m.Groups[1].Value;
            return !string.IsNullOrWhiteSpace(callableName);
        }
        
        /// <summary>
        /// Turns the whole file text into one entry per DEFINE ACTION block. Every file reader in
        /// this class uses it, so file order and block boundaries follow its rules.
        /// </summary>
        private static List<string> SplitActionsText(string actionsText)
        {
            var actions = new List<string>();
            
            // Split by DEFINE ACTION occurrences
            var parts = actionsText.Split(new string[] { "DEFINE ACTION" }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var part in parts)
            {
                // Text before the first marker also becomes an entry. Trimming it and prefixing
                // the marker means a comment-only preamble still turns into a "DEFINE ACTION ..."
                // entry.
                var trimmed = part.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    // The marker is re-added with exactly one space. For example, "DEFINE ACTION\n
                    // pump ..." comes back as "DEFINE ACTION pump ...", so stored blocks may
                    // differ in whitespace from the original file.
                    actions.Add("DEFINE ACTION " + trimmed);
                }
            }
            
            return actions;
        }

        /// <summary>
        /// Adds or replaces an action definition in the actions file and registers it.
        /// </summary>
        public static CommandResult AddAction(string actionText)
        {
            // The whole method is wrapped in a try, so unexpected exceptions come back as a failed
            // CommandResult instead of escaping.
            CommandResult result = new CommandResult();
            try
            {
                // Unescape literal \n sequences that may have been passed through HTTP
                // The generated LOTPERFORM commands can have literal \n escape sequences
                // These need to be converted back to actual newlines before parsing
                actionText = UnescapeActionText(actionText);

                // Parse the action to get its name and definition
                var parseResult = TryParseAction(actionText);
                // A parse failure reports the syntax error's line and column when TryParseAction
                // found them, before anything is compiled or written.
                if (!parseResult.Success || parseResult.ParsedAction == null)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the action.";
                    result.Errors = parseResult.Errors;
                    result.EntityType = "Action";
                    result.ErrorLine = parseResult.ErrorLine;
                    result.ErrorColumn = parseResult.ErrorColumn;
                    // Attaches the numbered source lines because Errors is non-empty here;
                    // PopulateSourceContext adds nothing when there are no errors.
                    PopulateSourceContext(result, actionText);
                    return result;
                }

                var newActionName = parseResult.ParsedAction.Name;
                // A nameless definition is rejected before the limit checks, because the replace
                // logic and every map are keyed by name.
                if (string.IsNullOrWhiteSpace(newActionName))
                {
                    result.Success = false;
                    result.Message = "Failed to parse the action: the definition has no action name.";
                    result.EntityType = "Action";
                    PopulateSourceContext(result, actionText);
                    return result;
                }
                // A redeploy of an existing name, compared case-insensitively, does not count
                // against either limit, so existing actions can always be replaced.
                var isNewName = !SnapshotActions().Any(a =>
                    string.Equals(a.Name, newActionName, StringComparison.OrdinalIgnoreCase));
                // Actions.Count counts every node in the list, route event nodes included.
                if (isNewName && Actions.Count >= TierLimits.ActionLimit)
                {
                    // NoteLimitHit records which limit was reached ("maxActions" here,
                    // "maxArtifacts" below); the deploy then stops with no file or memory change.
                    Licensing.LicenseManager.NoteLimitHit("maxActions");
                    result.Success = false;
                    result.Message = $"Tier of Broker limited for Actions. Max allowed {TierLimits.ActionLimit}. " +
                                     $"Please contact Calrorel: <a href=\"https://vendor.example/contact\">Calrorel</a>";
                    return result;
                }
                // The artifact budget is tested as one more than the current count, so a tier with
                // limit L accepts a new action only while fewer than L artifacts exist.
                if (isNewName
                    && Licensing.LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    Licensing.LicenseManager.NoteLimitHit("maxArtifacts");
                    result.Success = false;
                    result.Message = $"Artifact budget exceeded. Max {TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " +
                                     $"Please contact Calrorel: <a href=\"https://vendor.example/contact\">Calrorel</a>";
                    return result;
                }

                // Compile before the write so a bad body rewrites nothing.
                LOTScript newLotScript;
                // Generation, topic collection and the compile check all sit in this try, so any
                // of them failing stops the deploy before the file is touched.
                List<DependentTopic> dependentTopics;
                // Code is generated from the already-parsed node, so the same node that gets
                // registered below is the one that was checked.
                try
                {
                    CSharpGenerator codeGen = new CSharpGenerator();
                    string generatedCode = codeGen.Generate(
                        parseResult.ParsedAction, int.MaxValue, false, false);
                    newLotScript = new LOTScript(newActionName, generatedCode);
                    dependentTopics = ScriptManager.CollectDependentTopics(parseResult.ParsedAction, null);
                    // Throws when the generated C# has errors; if the checker itself fails, it
                    // only logs a warning and the deploy goes on.
                    ThrowIfGeneratedCodeDoesNotCompile(newLotScript.Code);
                }
                catch (Exception compileEx)
                {
                    // A compile failure reports the action name and the message;
                    // LotSyntaxException.Apply may add more detail when the exception carries it.
                    result.Success = false;
                    result.Message = $"Failed to add Action '{newActionName}': {compileEx.Message}";
                    result.Errors.Add(compileEx.Message);
                    result.EntityType = "Action";
                    result.EntityName = newActionName;
                    LOT.Validation.LotSyntaxException.Apply(result, compileEx);
                    PopulateSourceContext(result, actionText);
                    return result;
                }

                // Read the current file only once the action has parsed and compiled.
                string currentContent = File.Exists(actionsFilePath) ? File.ReadAllText(actionsFilePath) : string.Empty;
                // The file is re-read at this point, so edits that happened since the last load
                // are kept in the rewrite.
                var actions = SplitActionsText(currentContent);
                
                // Check if action already exists, if so remove it, then add the new one
                var existingAction = actions.FirstOrDefault(aText => 
                    string.Equals(GetActionName(aText), newActionName, StringComparison.OrdinalIgnoreCase));
                
                // Only the first block with the same name is replaced, compared
                // case-insensitively; any further blocks of that name stay in the file.
                if (existingAction != null)
                {
                    actions.Remove(existingAction);
                }
                
                // Add the new action text
                actions.Add(actionText.Trim());
                
                // Write back to file
                string updatedContent = string.Join(Environment.NewLine + Environment.NewLine, actions);
                // The new block is always appended at the end, so a redeploy moves an action to
                // the end of the file; blocks are joined with a blank line between them.
                File.WriteAllText(actionsFilePath, updatedContent);

                // REPLACE: Remove old registration and compiled script before registering new ones
                var existingByName = FindAction(a => !a.IsRouteEvent && string.Equals(a.Name, newActionName, StringComparison.OrdinalIgnoreCase));
                // The old registration is removed in full (event, topic map, node, script) before
                // the new one goes in. Otherwise CompiledActionScripts.Add would meet an existing
                // key. Removing the node also forgets its startup claim.
                if (existingByName != null)
                {
                    EventController.UnregisterAction(existingByName.Name);
                    ScriptManager.RemoveEntityFromTopicMap(existingByName.Name, false);
                    RemoveActionNode(existingByName);
                    CompiledActionScripts.Remove(existingByName.Name);
                }

                // Add to Actions, CompiledActionScripts, and register
                RegisterCompiledActionInMemory(parseResult.ParsedAction, newLotScript, dependentTopics);
                // Callable, disabled or licence-blocked actions are stored in memory but not wired
                // to events; RegisterSingleActionToEvents skips them.
                RegisterSingleActionToEvents(parseResult.ParsedAction);

                // Add to topic mapping
                ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);
                // Topic-map entry first, then topic registration: the same order ParseActions uses
                // for the whole set.
                ScriptManager.RegisterActionTopics(parseResult.ParsedAction);

                // Callable redeploy: rebind every action that CALLs this one
                if (parseResult.ParsedAction.IsCallable)
                {
                    // Callers compiled against the previous callable body are rebuilt from their
                    // file text so they bind to the new one.
                    ReloadDependentCallers(parseResult.ParsedAction.Name);
                }

                // Process any pending items that might now be resolved
                Models.DependencyManager.ProcessPendingItems();

                // A redeploy of an OnStart action runs it immediately. Gated
                // like the startup path (ready + not in a cluster) so
                // replication and cluster members don't fire startup actions.
                if (parseResult.ParsedAction.TriggerType == ActionTriggerType.OnStart
                    && !parseResult.ParsedAction.Disabled
                    && _brokerApplicationStarted
                    && !Clustering.Lot.LotReplicationScope.IsActive
                    && !Clustering.ClusterMode.IsActiveOrStarting)
                {
                    // The replace path has already forgotten the claim, so redeploying an OnStart
                    // action runs it again even when the text is unchanged; a brand-new OnStart
                    // action is claimed and run here.
                    RunSingleStartupAction(newActionName);
                }

                result.Success = true;
                result.EntityName = newActionName;
                // A disabled action is still reported as a success; only the message notes that it
                // is disabled.
                result.Message = parseResult.ParsedAction.Disabled
                    ? $"Action '{newActionName}' added successfully (disabled)."
                    : $"Action '{newActionName}' added successfully.";
                return result;
            }
            catch (Exception ex)
            {
                // If the file was already written when a later step threw, the file holds the new
                // text even though this result reports failure.
                result.Success = false;
                result.Message = "Failed to add Action: " + ex.Message;
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        // Type-check the generated C# before anything is written or
        // registered. Infrastructure problems degrade to a warning instead of
        // rejecting deploys.
        private static void ThrowIfGeneratedCodeDoesNotCompile(string generatedCode)
        {
            // Exactly one job is submitted, so its errors are at index zero of the returned list.
            const int job = 0;
            IReadOnlyList<IReadOnlyList<LOT.Validation.LotCompileChecker.CompileError>> check;
            try
            {
                // Each job's result is a list of compile errors; an empty list means the code
                // compiled.
                check = LOT.Validation.LotCompileChecker.Check(new[] { new LOT.Validation.LotCompileChecker.Job(generatedCode, false) });
            }
            catch (Exception ex)
            {
                // Checker infra failure — soft warning and proceed with the
                // deploy; a real compile error still surfaces on first execution.
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning,
                    Station.Logger.Outcome.Fail,
                    "AddAction",
                    "Deploy-time compile check unavailable; the action compiles on first run",
                    ex.Message);
                // Returning normally lets AddAction write and register the action as if the check
                // had passed.
                return;
            }

            // No errors for the job means the generated code is accepted.
            if (check[job].Count == 0) return;
            // Only the first error is reported, even when the checker returned several.
            var first = check[job][0];
            var detail = first.GeneratedLine > 0 ? $"{first.Message} (generated line {first.GeneratedLine})" : first.Message;
            // AddAction's compile catch turns this into a failed result, so nothing is written or
            // registered.
            throw new InvalidOperationException("generated code does not compile (LOT3001): " + detail);
        }
        
        /// <summary>
        /// Does a full reload: clears dispatch, user nodes and compiled scripts, rebuilds route
        /// event nodes, then loads and registers again. It does not run startup actions.
        /// </summary>
        private static void ReloadActions()
        {
            // Registrations are cleared first so no event can dispatch to a node that is being
            // removed below.
            ClearEventRegistrations();
            
            // Clear existing actions
            ClearUserActionNodes();
            // The map is emptied completely; ParseActions adds the scripts of everything that
            // compiles again.
            CompiledActionScripts.Clear();

            // Re‑init route event nodes to avoid duplicates
            RouteHandler.Initialize();

            // Reload from file
            LoadActionsFromFile(actionsFilePath!);
            
            // Re-register
            RegisterActionsToEvents();

            // Rebuilt again after registration, since this path has cleared and re-registered
            // everything since ParseActions' own rebuild.
            ScriptManager.RebuildTopicRoutingMap();
        }

        public static void ReloadAllActions()
        {
            // Public entry point for the private full reload.
            ReloadActions();
        }
        
        /// <summary>
        /// Reloads only actions that declare a dependency on the given model (row-level refresh).
        /// </summary>
        public static void ReloadDependentActions(string modelName)
        {
            // Dependents are collected first and rebuilt afterwards, so the file is read once and
            // Actions is not changed while it is searched.
            var dependentActions = new List<(ActionNode action, string actionText)>();
            
            // Collect dependents from the current file on disk.
            string currentContent = File.Exists(actionsFilePath) ? File.ReadAllText(actionsFilePath) : string.Empty;
            // The file is re-read, so each dependent is rebuilt from its deployed text rather than
            // from the node in memory.
            var actionTexts = SplitActionsText(currentContent);
            
            foreach (var actionText in actionTexts)
            {
                var referencedModels = Models.DependencyExtractor.ExtractReferencedModels(actionText);
                // Model names compare case-insensitively against the models each block references.
                if (referencedModels.Any(r => string.Equals(r, modelName, StringComparison.OrdinalIgnoreCase)))
                {
                    string actionName = GetActionName(actionText);
                    if (!string.IsNullOrEmpty(actionName))
                    {
                        // Only actions already loaded are rebuilt here; a definition that is still
                        // pending is left to DependencyManager.
                        var existingAction = FindAction(a => !a.IsRouteEvent && string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                        if (existingAction != null)
                        {
                            dependentActions.Add((existingAction, actionText));
                        }
                    }
                }
            }
            
            // With no dependents, nothing is unregistered or re-parsed.
            if (dependentActions.Count == 0) return;

            foreach (var (action, text) in dependentActions)
            {
                string actionName = action.Name;
                
                // Unregister this action
                EventController.UnregisterAction(actionName);
                // The old topic-map entry goes before the node is removed, matching the replace
                // order used in AddAction.
                ScriptManager.RemoveEntityFromTopicMap(action.Name, false);
                
                // Remove from Actions list
                RemoveActionNode(action);
                // The old script must leave the map first, because RegisterSingleActionInMemory
                // adds the new one under the same name.
                CompiledActionScripts.Remove(actionName);
                
                // Re-parse and re-register just this action with the new model schema
                try
                {
                    // Re-parsing picks up the current model schema. A parse that fails without
                    // throwing leaves the action out of memory until the next full load.
                    var parseResult = TryParseAction(text);
                    
                    if (parseResult.Success && parseResult.ParsedAction != null)
                    {
                        // Registers the node and code from this reparse, then wires events and
                        // topics the same way AddAction does.
                        RegisterSingleActionInMemory(parseResult.ParsedAction, text);
                        RegisterSingleActionToEvents(parseResult.ParsedAction);
                        ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);
                        ScriptManager.RegisterActionTopics(parseResult.ParsedAction);
                    }
                }
                catch (Exception ex)
                {
                    Station.Logger.LogEventAsync(
                        Station.Logger.Level.Warning,
                        Station.Logger.Outcome.Fail,
                        "ReloadDependentActions",
                        $"Failed to reload action dependent on model '{modelName}': {ex.Message}",
                        "Error: {Error}",
                        ex.Message);
                }
            }
        }

        // Callable redeploy: re-register every action whose source CALLs the (just-redeployed) action.
        public static void ReloadDependentCallers(string callableActionName)
        {
            // A blank callable name matches nothing, so the method does nothing.
            if (string.IsNullOrWhiteSpace(callableActionName)) return;

            // Read the current file so callers are rebuilt from their deployed text.
            string currentContent = File.Exists(actionsFilePath) ? File.ReadAllText(actionsFilePath) : string.Empty;
            // Callers are rebuilt from their deployed text on disk, not from the nodes in memory.
            var actionTexts = SplitActionsText(currentContent);

            foreach (var actionText in actionTexts)
            {
                var referencedCallables = Models.DependencyExtractor.ExtractReferencedCallableActions(actionText);
                // Only blocks whose CALL ACTION references include the callable, compared
                // case-insensitively, are rebuilt.
                if (!referencedCallables.Any(r => string.Equals(r, callableActionName, StringComparison.OrdinalIgnoreCase))) continue;

                string actionName = GetActionName(actionText);
                // The callable's own block is skipped; rebuilding it here would remove the node
                // AddAction has just registered.
                if (string.IsNullOrEmpty(actionName) || string.Equals(actionName, callableActionName, StringComparison.OrdinalIgnoreCase)) continue;

                var existingAction = FindAction(a => !a.IsRouteEvent && string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                // A caller not currently in memory, such as one still pending, has nothing to
                // remove and is registered fresh below.
                if (existingAction != null)
                {
                    EventController.UnregisterAction(existingAction.Name);
                    ScriptManager.RemoveEntityFromTopicMap(existingAction.Name, false);
                    RemoveActionNode(existingAction);
                    CompiledActionScripts.Remove(existingAction.Name);
                }

                try
                {
                    // Each caller is handled in its own try, so one failure does not stop the
                    // others.
                    var parseResult = TryParseAction(actionText);
                    if (parseResult.Success && parseResult.ParsedAction != null)
                    {
                        // The same in-memory, event and topic sequence as ReloadDependentActions.
                        RegisterSingleActionInMemory(parseResult.ParsedAction, actionText);
                        RegisterSingleActionToEvents(parseResult.ParsedAction);
                        ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);
                        ScriptManager.RegisterActionTopics(parseResult.ParsedAction);
                        Station.Logger.LogEventAsync(
                            Station.Logger.Level.Information,
                            Station.Logger.Outcome.Success,
                            "ReloadDependentCallers",
                            $"Re-registered action '{actionName}' after callable '{callableActionName}' was redeployed.",
                            "Action: {Action}, Callee: {Callee}", actionName, callableActionName);
                    }
                }
                catch (Exception ex)
                {
                    // A caller that fails here has already been removed above, so it stays out of
                    // memory until a later reload.
                    Station.Logger.LogEventAsync(
                        Station.Logger.Level.Warning,
                        Station.Logger.Outcome.Fail,
                        "ReloadDependentCallers",
                        $"Failed to re-register caller '{actionName}' after callable '{callableActionName}' was redeployed: {ex.Message}",
                        "Error: {Error}", ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Registers a single action in memory: Actions list + CompiledActionScripts only.
        /// Does NOT write to disk file. Used by model action reload path.
        /// </summary>
        public static void RegisterSingleActionInMemory(ActionNode action, string actionText)
        {
            // The text is parsed again instead of using the node's own body, so the generated code
            // reflects the current models and callables.
            Lexer lexer = new Lexer();
            var tokens = lexer.Tokenize(actionText);
            ASTParser parser = new ASTParser(tokens);
            Script script = parser.Parse(actionText, ParseType.Action);

            CSharpGenerator codeGen = new CSharpGenerator();
            // Generator arguments match ParseActions and AddAction.
            string generatedCode = codeGen.Generate(script.RunActions, int.MaxValue, false, false);

            // The script takes the passed node's name, while code and dependent topics come from
            // this fresh parse, so both must describe the same definition.
            LOTScript lotScript = new LOTScript(action.Name, generatedCode);
            RegisterCompiledActionInMemory(action, lotScript, ScriptManager.CollectDependentTopics(script.RunActions, null));
        }
        
        /// <summary>
        /// Attaches the dependent topics, then adds the action node and its compiled script.
        /// </summary>
        private static void RegisterCompiledActionInMemory(ActionNode action, LOTScript script, List<DependentTopic> dependentTopics)
        {
            // Topics are attached before the node goes into Actions, so snapshot readers never see
            // this node without them.
            action.DependentTopics = dependentTopics;
            AddActionNode(action);
            // Throws or overwrites by ConcurrentNameMap's rules if the name is already present;
            // every caller removes the old entry first.
            CompiledActionScripts.Add(action.Name, script);
        }

        /// <summary>
        /// Registers a single action in EventController for dispatch. Does NOT write to disk file.
        /// Used by model action reload path.
        /// </summary>
        public static void RegisterSingleActionToEvents(ActionNode action)
        {
            // Each guard returns before any trigger is touched, so a blocked, callable or disabled
            // action gets no registration at all.
            if (Licensing.LicenseManager.IsMqttBlocked) return;
            if (action.IsCallable) return;
            if (action.Disabled) return;

            // Every effective trigger is registered; unlike RegisterActionsToEvents, an exception
            // here is not caught per trigger.
            foreach (var spec in action.EffectiveTriggers())
            {
                RegisterOneTriggerToEvents(action, spec);
            }
        }

        // Wire one trigger. A multi-trigger action registers a view per
        // trigger; a single-trigger action is updated in place.
        private static void RegisterOneTriggerToEvents(ActionNode action, ActionTriggerSpec spec)
        {
            // With more than one trigger, each spec gets its own view node, so the action's own
            // fields are left as they are.
            var node = action.Triggers.Count > 1 ? action.CreateTriggerView(spec) : action;
            // Only a single-trigger action has its trigger fields overwritten from the spec, so
            // the node carries the values it is registered under.
            if (ReferenceEquals(node, action) && action.Triggers.Count <= 1)
            {
                node.Trigger = spec.Trigger;
                node.TriggerType = spec.TriggerType;
                node.Topic = spec.Topic;
                node.TriggerCondition = spec.TriggerCondition;
                node.CronTimeZone = spec.CronTimeZone;
            }

            // The spec's trigger kind picks which EventController table receives the node; client
            // connect, disconnect and subscribe, plus unknown kinds, register nothing here.
            switch (spec.Trigger)
            {
                case triggerType.CALLED:
                    // Keyed by action name; DispatchCustomEvent in RunActionFromVisuInvoke
                    // dispatches by that same name.
                    EventController.RegisterCustomEvent(action.Name, node);
                    break;

                case triggerType.TOPIC_PUBLISH:
                case triggerType.TOPIC_PUBLISH_CHANGED:
                case triggerType.TOPIC_PUBLISH_RISING_EDGE:
                case triggerType.TOPIC_PUBLISH_FALLING_EDGE:
                case triggerType.TOPIC_PUBLISH_TIMER_ON:
                    // All five publish variants go into the topic table under the spec's topic
                    // pattern.
                    EventController.RegisterTopicEvent(spec.Topic!, node);
                    break;

                case triggerType.CYCLIC:
                    // IsMsSchedule chooses between the millisecond table and the normal time table
                    // for cyclic conditions.
                    if (EventController.IsMsSchedule(spec.TriggerCondition))
                        EventController.RegisterMsTimeEvent(spec.TriggerCondition!, node);
                    else
                        EventController.RegisterTimeEvent(spec.TriggerCondition!, node);
                    break;

                case triggerType.DATE_TIME:
                case triggerType.CRON:
                    // Date-time and cron specs share the time table; the condition string is
                    // passed as it stands.
                    EventController.RegisterTimeEvent(spec.TriggerCondition!, node);
                    break;

                case triggerType.ROUTE_TIME_TRIGGER:
                    // Route time triggers use the same time table as cron and date-time.
                    EventController.RegisterTimeEvent(spec.TriggerCondition!, node);
                    break;

                case triggerType.ROUTE_QUERY_TRIGGER:
                    // Route query triggers register on a topic, like publish triggers.
                    EventController.RegisterTopicEvent(spec.Topic!, node);
                    break;

                case triggerType.CLIENT_CONNECT:
                case triggerType.CLIENT_DISCONNECT:
                case triggerType.CLIENT_SUBSCRIBE:
                    break;

                default:
                    break;
            }
        }
        
        /// <summary>
        /// Parse exceptions are caught and returned as a failed result instead of thrown, which
        /// lets AddAction and the reload paths branch on Success.
        /// </summary>
        private static ActionParseResult TryParseAction(string actionText)
        {
            var result = new ActionParseResult();
            try
            {
                Lexer lexer = new Lexer();
                var tokens = lexer.Tokenize(actionText);
                ASTParser parser = new ASTParser(tokens);
                Script script = parser.Parse(actionText, ParseType.Action);
                
                // Success requires the parsed script's RunActions to be an ActionNode; any other
                // result is a failure with a message.
                if (script.RunActions is ActionNode actionNode)
                {
                    result.Success = true;
                    result.ParsedAction = actionNode;
                }
                else
                {
                    result.Success = false;
                    result.Errors.Add("Failed to parse the action: Wasn't able to populate  is not an ActionNode.");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // The exception message is prefixed with "Parsing error: " in Errors.
                result.Errors.Add("Parsing error: " + ex.Message);
                // Surface the line/column of a syntax error so the caller can
                // attribute the failure to the offending line.
                result.ErrorLine = (ex as LOT.Validation.LotSyntaxException)?.Line;
                result.ErrorColumn = (ex as LOT.Validation.LotSyntaxException)?.Column;
            }
            
            return result;
        }
        
        // Process escape sequences in action text to convert literal escape sequences to actual characters
        // This is needed because generated LOTPERFORM commands can have literal \n which should be actual newlines
        private static string UnescapeActionText(string actionText)
        {
            // Replace literal \n with actual newline character
            actionText = actionText.Replace("\\n", "\n");
            // Every backslash-n pair becomes a newline, including one written inside a string
            // literal. For example, "a\\nb" becomes "a", a newline, then "b". No other escape
            // sequence is changed.
            return actionText;
        }
        
        // Attach the source lines, keyed by line number, with any sensitive
        // WITH-clause value in each line masked.
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            // Nothing is attached when the source is empty or no error was recorded, so the
            // no-name failure in AddAction carries no source lines.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0) return;
            // Splitting on '\n' and trimming '\r' from each line handles both line-ending styles.
            // For example, "x\r\ny" becomes {1: "x", 2: "y"}.
            var sourceLines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            for (var i = 0; i < sourceLines.Length; i++)
                result.SourceLines[i + 1] = Commands.LotCommandDispatcher.RedactSensitiveWithClauses(sourceLines[i].TrimEnd('\r'));
        }

        private static void CompileActions()
        {
        }

        // Split an ACTION verb's raw argument (everything after the action name) into the trimmed name and the entire remainder as a JSON payload.
        // The name is the first whitespace-delimited token; the remainder — interior whitespace included, non-JSON content included — passes through untouched.
        // A remainder that fails to parse as a JSON object surfaces as a validation error downstream, so malformed payloads still produce a structured failure rather than being silently absorbed into the name.
        // A verb with no space (no payload) keeps the whole trimmed argument as the name, so ACTION and RUNACTION are unchanged.
        internal static (string actionName, string payload) SplitRunArgument(string argument)
        {
            // Whitespace-only input yields an empty name, which RunAction rejects.
            if (string.IsNullOrWhiteSpace(argument))
            {
                return (string.Empty, string.Empty);
            }

            var trimmed = argument.Trim();
            // The first space, tab, carriage return or line feed ends the name. For example, "pump
            // {\"rate\": 2}" splits at index 4.
            var splitIndex = trimmed.IndexOfAny(new[] { ' ', '\t', '\n', '\r' });

            if (splitIndex < 0)
            {
                // No whitespace means the whole trimmed argument is the name and the payload is
                // empty.
                return (trimmed, string.Empty);
            }

            var actionName = trimmed.Substring(0, splitIndex);
            // The payload is trimmed again, so "pump   {}" yields "pump" and "{}".
            var payload = trimmed.Substring(splitIndex + 1).Trim();
            return (actionName, payload);
        }

        /// <summary>
        /// Checks run in a fixed order: name, licence block, lookup, disabled state, payload
        /// routing, then the compiled script. Each failure returns early with its own message.
        /// </summary>
        public static CommandResult RunAction(string argument)
        {
            CommandResult result = new CommandResult();
            try
            {
                // The name may be followed by a payload; SplitRunArgument separates the two.
                var (actionName, payload) = SplitRunArgument(argument);
                if (string.IsNullOrWhiteSpace(actionName))
                {
                    result.Success = false;
                    result.Message = "Action name cannot be empty or whitespace.";
                    return result;
                }

                // Checked after the name but before any lookup, so a blocked broker never reports
                // an action as not found.
                if (Licensing.LicenseManager.IsMqttBlocked)
                {
                    result.Success = false;
                    result.Message = "Broker not registered: actions are stopped.";
                    return result;
                }

                // The search has no route-event filter, so a route event node with this name can
                // be found and run too.
                var action = FindAction(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                if (action == null)
                {
                    result.Success = false;
                    result.Message = $"Action '{actionName}' not found.";
                    return result;
                }
                // Set as soon as the action is found, so every later failure still carries the
                // entity name.
                result.EntityName = action.Name;

                if (action.Disabled)
                {
                    result.Success = false;
                    result.Message = LotDisableDirective.DisabledActionMessage(action.Name);
                    return result;
                }

                // Any non-blank payload goes to the payload path, which never needs the
                // compiled-script check below.
                if (!string.IsNullOrWhiteSpace(payload))
                    return RunActionWithPayload(action, payload, result);

                // An action whose script was never added, for example one skipped by the tier
                // check, stops here.
                if (!CompiledActionScripts.ContainsKey(action.Name))
                {
                    result.Success = false;
                    result.Message = $"Action '{action.Name}' has no compiled script to run.";
                    return result;
                }

                // The returned Guid is reported to the caller so the run can be found again.
                Guid generatedGuid = EventController.ExecuteActionDirect(action);

                result.Success = true;
                // On success, Message holds a JSON object with message, action and guid fields
                // instead of plain text.
                result.Message = JsonSerializer.Serialize(new
                {
                    message = $"Action '{action.Name}' was executed successfully.",
                    action = action.Name,
                    guid = generatedGuid.ToString()
                });
                // Success here means the run was started; it does not report the action's own
                // outcome.
                return result;
            }
            catch (Exception ex)
            {
                // The generic message hides the exception; its text is kept in Errors.
                result.Success = false;
                result.Message = "An unexpected error occurred while running the action.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        // A payload either supplies INPUT parameters to a callable action, or
        // trigger context ({"topic":...,"payload":...}) to a topic-triggered one.
        private static CommandResult RunActionWithPayload(ActionNode action, string payload, CommandResult result)
        {
            // Only callable actions take INPUT parameters; a non-callable one can take a payload
            // only as a topic-context envelope.
            if (!action.IsCallable)
            {
                if (action.HasTopicOrChangeTrigger())
                {
                    // An envelope that cannot be read falls through to the INPUT-parameter error
                    // below rather than running the action.
                    var topicContext = TryParseTopicContextEnvelope(payload);
                    if (topicContext.HasValue)
                    {
                        return RunActionWithTopicContext(action, topicContext.Value.topic, topicContext.Value.payload, result);
                    }
                }
                result.Success = false;
                result.Message = "Action '" + action.Name + "' does not declare INPUT parameters, so it cannot be run with a payload. Run it without one, publish to its trigger topic, or — for a topic-triggered action — pass {\"topic\":\"...\",\"payload\":...} to supply trigger context.";
                return result;
            }

            try
            {
                // Only a JSON object is accepted; for example, "[1,2]" parses but is rejected, and
                // "{x" raises JsonException.
                using var document = JsonDocument.Parse(payload);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    result.Success = false;
                    result.Message = $"Payload for action '{action.Name}' must be a JSON object.";
                    return result;
                }
            }
            catch (JsonException jex)
            {
                result.Success = false;
                result.Message = $"Payload for action '{action.Name}' is not valid JSON: {jex.Message}";
                result.Errors.Add(jex.Message);
                return result;
            }

            // Parameters are parsed from the raw text only after it has been confirmed to be an
            // object.
            var parameters = Visus.VisuInteractionHandler.ParseJsonParameters(payload);
            // A "_sessionId" key never reaches the callable as a parameter.
            parameters.Remove("_sessionId");
            // An empty client id is passed, so the invocation is not tied to a dashboard session.
            return InvokeCallableFromVisu(action, parameters, "", payload);
        }

        private static (string topic, string payload)? TryParseTopicContextEnvelope(string payload)
        {
            // Every failure below returns null, which the caller treats as no usable envelope.
            if (string.IsNullOrWhiteSpace(payload)) return null;
            try
            {
                using var document = JsonDocument.Parse(payload);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;

                // The topic must be a non-blank JSON string. For example, {"topic": 5} returns
                // null.
                if (!root.TryGetProperty("topic", out var topicElement) || topicElement.ValueKind != JsonValueKind.String)
                    return null;

                string topic = topicElement.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(topic)) return null;

                string innerPayload;
                // A missing payload becomes empty, a string payload is unquoted, and any other
                // JSON value is kept as raw text. For example, {"topic":"a/b","payload":{"v":1}}
                // gives ("a/b", "{\"v\":1}").
                if (!root.TryGetProperty("payload", out var payloadElement))
                    innerPayload = "";
                else if (payloadElement.ValueKind != JsonValueKind.String)
                    innerPayload = payloadElement.GetRawText();
                else
                    innerPayload = payloadElement.GetString() ?? "";

                return (topic, innerPayload);
            }
            catch (JsonException)
            {
                // Malformed JSON is treated as no envelope, not as an error.
                return null;
            }
        }

        // Runs a topic-triggered action once with the supplied trigger context
        // and reports the captured trace.
        private static CommandResult RunActionWithTopicContext(ActionNode action, string topic, string payload, CommandResult result)
        {
            // The supplied topic must match the action's trigger pattern, as checked by
            // IsAllowedTopic; otherwise nothing runs.
            if (!Helpers.Helpers.IsAllowedTopic(action.Topic, topic))
            {
                result.Success = false;
                result.Message = $"Topic '{topic}' does not match action '{action.Name}'s trigger pattern '{action.Topic}'.";
                return result;
            }

            // The compiled script is needed because this path runs it directly instead of going
            // through EventController.
            if (!CompiledActionScripts.TryGetValue(action.Name, out var script))
            {
                result.Success = false;
                result.Message = $"Action '{action.Name}' has no compiled script to run.";
                return result;
            }

            // Acquired before the run and released in finally, so the force-arm is always released
            // even when the run or the trace parsing throws.
            Helpers.ActionTracer.AcquireForceArm(action.Name);
            try
            {
                // The trace Guid is put into the globals and later used to look up the captured
                // trace.
                Guid traceGuid = Helpers.Diagnostic.GenerateEventTrace(action.Name);
                // The globals carry the supplied topic and payload as trigger context, and the
                // action's pattern as the topic schema.
                var globals = new LOTGlobals("ActionScript", null, null, action.Topic, "", "", default(Guid), "")
                {
                    ActionName = action.Name,
                    TriggeredTopic = topic,
                    TriggeredPayload = payload,
                    TriggeredTopicSchema = action.Topic,
                    Guid = traceGuid,
                    ClientId = ""
                };
                script.RunModelOrAction(globals, false);

                // A null trace still counts as success, reported with result "no_trace_captured"
                // and zero duration.
                string? trace = Helpers.ActionTracer.GetRecentTrace(traceGuid);
                result.Success = true;
                result.EntityName = action.Name;
                if (trace == null)
                {
                    result.Message = JsonSerializer.Serialize(new
                    {
                        message = $"Action '{action.Name}' executed, but no trace was captured.",
                        action = action.Name,
                        guid = traceGuid.ToString(),
                        result = "no_trace_captured",
                        returnValue = (object?)null,
                        published = Array.Empty<TracePublishRecord>(),
                        durationMs = 0,
                        error = (string?)null
                    });
                    return result;
                }

                using var traceDocument = JsonDocument.Parse(trace);
                JsonElement root = traceDocument.RootElement;
                // The run counts as succeeded only when the trace's "result" property is exactly
                // "success"; any other value is reported as an error.
                bool succeeded = root.TryGetProperty("result", out var resultElement) && resultElement.GetString() == "success";
                string? error = root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.String
                    ? errorElement.GetString()
                    : null;
                // The "timing.durationMs" and "published" properties are required; if one is
                // missing, the exception reaches RunAction's catch as an unexpected error.
                long durationMs = root.GetProperty("timing").GetProperty("durationMs").GetInt64();
                // returnValue is always null on this path, and published is a clone, so it does
                // not depend on traceDocument.
                result.Message = JsonSerializer.Serialize(new
                {
                    message = succeeded
                        ? $"Action '{action.Name}' executed successfully."
                        : $"Action '{action.Name}' executed with an error.",
                    action = action.Name,
                    guid = traceGuid.ToString(),
                    result = succeeded ? "success" : "error",
                    returnValue = (object?)null,
                    published = root.GetProperty("published").Clone(),
                    durationMs,
                    error
                });
                return result;
            }
            finally
            {
                // Released whether the run succeeded or threw, matching AcquireForceArm above.
                Helpers.ActionTracer.ReleaseForceArm(action.Name);
            }
        }

        public static CommandResult RunActionFromVisuInvoke(string actionName, string payload, string clientId)
        {
            CommandResult result = new CommandResult();
            try
            {
                // Trimming a null name yields null, which the whitespace check below rejects.
                actionName = actionName?.Trim();
                if (string.IsNullOrWhiteSpace(actionName))
                {
                    result.Success = false;
                    result.Message = "Action name cannot be empty or whitespace.";
                    return result;
                }

                // Matched case-insensitively across all nodes, route event nodes included.
                var action = FindAction(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                if (action == null)
                {
                    result.Success = false;
                    result.Message = $"Action '{actionName}' not found.";
                    return result;
                }

                // Parsed once and shared by both branches; "_sessionId" is removed so it is never
                // passed on as a parameter.
                var parameters = Visus.VisuInteractionHandler.ParseJsonParameters(payload);
                parameters.Remove("_sessionId");

                // Callable actions run inline with the client id, instead of through event
                // dispatch.
                if (action.IsCallable)
                {
                    return InvokeCallableFromVisu(action, parameters, clientId, payload);
                }

                // A non-callable action can be invoked here only when its trigger is CALLED;
                // publish- and time-triggered ones are refused.
                if (action.Trigger != triggerType.CALLED)
                {
                    result.Success = false;
                    result.Message = $"Action '{actionName}' is topic-triggered; use PUBLISH TOPIC or publish to its trigger topic.";
                    return result;
                }

                // The synthetic $SYS invoke topic is built from the action name and handed to the
                // action as its invoke topic.
                string invokeTopic = "$SYS/Calrorel/Actions/" + actionName + "/Invoke";
                var invocationContext = new ActionInvocationContext
                {
                    Parameters = parameters,
                    ClientId = clientId ?? "",
                    InvokeTopic = invokeTopic,
                    PayloadJson = string.IsNullOrWhiteSpace(payload) ? "{}" : payload
                };
                // Dispatches by name to the CALLED registration made in
                // RegisterOneTriggerToEvents; an empty or blank payload becomes "{}".
                EventController.DispatchCustomEvent(actionName!, invocationContext);

                result.Success = true;
                result.Message = $"Action '{actionName}' was invoked successfully.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while invoking the action from the dashboard.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        // Runs a callable action once with the given parameters through a
        // generated invocation script.
        private static CommandResult InvokeCallableFromVisu(ActionNode action, Dictionary<string, object> parameters, string? clientId, string? payload)
        {
            CommandResult result = new CommandResult();
            try
            {
                // Instead of running the callable's own script, a small generated script calls it
                // by name with the parameters.
                CSharpGenerator codeGen = new CSharpGenerator();
                string invocationCode = codeGen.GenerateVisuCallableInvocation(action.Name, parameters);
                // The Guid in "N" format makes each temporary script name unique, so concurrent
                // invocations do not collide.
                string tempScriptName = $"VisuInvoke_{action.Name}_{Guid.NewGuid():N}";
                LOTScript invocationScript = new LOTScript(tempScriptName, invocationCode);
                string invokeTopic = "$SYS/Calrorel/Actions/" + action.Name + "/Invoke";

                Guid traceGuid = Helpers.Diagnostic.GenerateEventTrace(action.Name);
                var globals = new LOTGlobals("ActionScript", null, null, null, "", "", default(Guid), clientId ?? "")
                {
                    ActionName = action.Name,
                    Guid = traceGuid,
                    InvocationParameters = parameters,
                    InvocationPayload = payload ?? "{}",
                    TriggeredTopic = invokeTopic
                };
                // Binds the session's principal to the globals before the run; the payload path
                // passes an empty client id here.
                ScriptManager.BindSessionPrincipal(globals, clientId);
                invocationScript.RunModelOrAction(globals, false);
                // The trace is ended only after the run returns; an exception skips this and goes
                // to the catch.
                Helpers.Diagnostic.EndEventTrace(traceGuid);

                result.Success = true;
                result.Message = JsonSerializer.Serialize(new
                {
                    message = $"Callable action '{action.Name}' was invoked successfully.",
                    action = action.Name,
                    guid = traceGuid.ToString()
                });
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Failed to invoke callable action '{action.Name}': {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Both toggles share one path that edits the stored definition and redeploys it.
        /// </summary>
        public static CommandResult DisableAction(string actionName) => SetActionDisabled(actionName, true);
        public static CommandResult EnableAction(string actionName) => SetActionDisabled(actionName, false);

        // Disable / enable flip the disable directive on the stored definition
        // (the file record, else OriginalCode) and re-deploy it.
        private static CommandResult SetActionDisabled(string actionName, bool disabled)
        {
            // A null or blank name skips the lookup and is reported as not found.
            var name = actionName?.Trim();
            var action = string.IsNullOrEmpty(name)
                ? null
                : FindAction(a => !a.IsRouteEvent && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            // An action without stored source cannot be toggled, because the toggle rewrites that
            // source; it is reported as not found.
            if (action == null || string.IsNullOrWhiteSpace(action.OriginalCode))
            {
                var notFound = new CommandResult { Success = false, Message = $"Action '{name}' not found." };
                notFound.Errors.Add(notFound.Message);
                return notFound;
            }

            // Already in the requested state: no redeploy.
            if (action.Disabled == disabled)
                return new CommandResult { Success = true, EntityName = action.Name, Message = $"Action '{action.Name}' is already {(disabled ? "disabled" : "enabled")}." };

            // An owning thing may refuse the toggle.
            var childGuard = Things.ThingChildToggle.TrySetDisabled(Things.ThingClauseKind.Action, action.Name, disabled);
            // A non-null result means an owning thing refused the toggle, and that result is
            // returned unchanged.
            if (childGuard != null) return childGuard;

            // The block in the file wins over OriginalCode, so toggling keeps any file edits made
            // after the node was loaded.
            var originalRecord = File.Exists(actionsFilePath)
                ? SplitActionsText(File.ReadAllText(actionsFilePath))
                    .FirstOrDefault(t => string.Equals(GetActionName(t), action.Name, StringComparison.OrdinalIgnoreCase))
                : null;
            var toggled = LotDisableDirective.SetDisabled(originalRecord ?? action.OriginalCode, disabled);
            // AddAction replaces the old definition. Re-enabling an OnStart action therefore runs
            // it at once if the broker has started and is not in a cluster, because the replace
            // path forgets its claim.
            var result = AddAction(toggled);
            if (result.Success)
            {
                result.Message = $"Action '{action.Name}' {(disabled ? "disabled" : "enabled")}.";
                result.EntityName = action.Name;
                result.EntitySource = toggled;
            }
            // On failure AddAction's result is returned with its own message.
            return result;
        }

        public static CommandResult RemoveAction(string actionName)
        {
            CommandResult result = new CommandResult();
            try
            {
                // A null name throws here and comes back as the generic removal error from the
                // catch.
                actionName = actionName.Trim();
                // A missing file throws and is reported through the same catch, unlike AddAction,
                // which treats a missing file as empty.
                string currentContent = File.ReadAllText(actionsFilePath);
                var actions = SplitActionsText(currentContent);
                
                // Find ALL matching actions (handles pre-existing duplicates from buggy registration)
                var matchingActions = actions.Where(text => 
                    string.Equals(GetActionName(text)?.Trim(), actionName, StringComparison.OrdinalIgnoreCase)).ToList();
                
                // No match in the file means "not found", even if a node of that name is in
                // memory.
                if (matchingActions.Count > 0)
                {
                    // Remove all duplicates from file list
                    foreach (var actionText in matchingActions)
                    {
                        // List.Remove drops one occurrence per call, so each matching block,
                        // identical copies included, is removed once.
                        actions.Remove(actionText);
                    }

                    // Write back to file
                    string updatedContent = string.Join(Environment.NewLine, actions);
                    // Remaining blocks are joined with a single newline, whereas AddAction uses a
                    // blank line.
                    File.WriteAllText(actionsFilePath, updatedContent);

                    // Reload from file (picks up remaining duplicates, loads clean)
                    ClearEventRegistrations();
                    ClearUserActionNodes();
                    CompiledActionScripts.Clear();
                    // A full reload rebuilds memory from the rewritten file; ParseActions then
                    // forgets the startup claims of names no longer defined.
                    LoadActionsFromFile(actionsFilePath);
                    RegisterActionsToEvents();

                    // The routing map is rebuilt after the events are re-registered, as in
                    // ReloadActions.
                    ScriptManager.RebuildTopicRoutingMap();

                    // Retract the action's SysTopic entries
                    Helpers.EntitySysTopics.Retract("Actions", actionName);
                    Helpers.EntitySysTopics.Retract("Actions", actionName + "/Description");
                    Helpers.EntitySysTopics.Retract("Actions", actionName + "/Error");

                    result.Success = true;
                    result.EntityName = actionName;
                    result.Message = matchingActions.Count > 1
                        ? $"Action '{actionName}' removed successfully ({matchingActions.Count} duplicate definitions cleaned up)."
                        : $"Action '{actionName}' removed successfully.";
                    return result;
                }
                
                result.Success = false;
                result.Message = $"Action '{actionName}' not found.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while removing the action.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// EventController.ClearAllEvents empties every registration table, not just those of one
        /// action.
        /// </summary>
        private static void ClearEventRegistrations()
        {
            // Clear all event registrations
            EventController.ClearAllEvents();
        }
        
        public static CommandResult RemoveAllActions()
        {
            CommandResult result = new CommandResult();

            // Splits the named user actions into those that can be removed and those owned by a
            // thing, which must stay.
            var (removable, skippedOwned) = Things.ThingOwnedChildGuard.Partition(
                SnapshotActions().Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name)).ToList(),
                Things.ThingClauseKind.Action, a => a.Name);
            // With any owned action present, the whole file cannot be wiped; removable ones go one
            // by one through RemoveAction, and each call rewrites the file and reloads everything.
            if (skippedOwned.Count > 0)
            {
                // Route each eligible action through RemoveAction's file
                // rewrite; owned ones are filtered upstream.
                foreach (var action in removable)
                {
                    var removed = RemoveAction(action.Name);
                    // Failures are collected rather than stopping the loop, so every removable
                    // action gets an attempt.
                    if (!removed.Success) result.Errors.Add(removed.Message);
                }
                var note = Things.ThingOwnedChildGuard.SkippedNote(
                    "action(s)", skippedOwned.Select(a => a.Name).ToList());
                result.Warnings.Add(note);
                // Success only when no removal failed; the note about skipped actions is added as
                // a warning either way.
                result.Success = result.Errors.Count == 0;
                result.Message = result.Success
                    ? "All actions removed successfully. " + note
                    : "Failed to remove all actions. " + string.Join(" ", result.Errors) + " " + note;
                return result;
            }
            
            // Reached only when no action is owned, so the file can be emptied in one write.
            try
            {
                // Capture action names BEFORE clearing so we can remove sys topics
                var actionNames = SnapshotActions()
                    .Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name))
                    .Select(a => a.Name!)
                    .ToList();

                // Clear the file
                File.WriteAllText(actionsFilePath, string.Empty);
                
                // Clear all registrations and reload
                ClearEventRegistrations();
                // Route event nodes survive; only user nodes and all compiled scripts are dropped
                // before the empty file is reloaded.
                ClearUserActionNodes();
                CompiledActionScripts.Clear();
                // Loading the now-empty file leaves no user actions and forgets every startup
                // claim for them.
                LoadActionsFromFile(actionsFilePath);
                RegisterActionsToEvents();

                // The routing map is rebuilt once after the wipe.
                ScriptManager.RebuildTopicRoutingMap();

                // Remove SysTopic entries for all removed actions
                foreach (var name in actionNames)
                {
                    // Uses the names captured before the wipe, because the snapshot is empty of
                    // user actions by now.
                    Helpers.EntitySysTopics.Retract("Actions", name);
                    Helpers.EntitySysTopics.Retract("Actions", name + "/Description");
                    Helpers.EntitySysTopics.Retract("Actions", name + "/Error");
                }

                result.Success = true;
                result.Message = "All actions removed successfully.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while removing all actions.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }
        
        private static string GetActionName(string actionText)
        {
            // Same name extraction that DependencyExtractor uses, so file lookups and dependency
            // tracking agree on names.
            return Models.DependencyExtractor.ExtractActionName(actionText);
        }

        public static void RegisterAllActionsToEvents()
        {
            // Public entry point for the private registration pass.
            RegisterActionsToEvents();
        }

        // Registers every declared trigger of each loaded, enabled, non-callable user action.
        private static void RegisterActionsToEvents()
        {
            // A licence block skips registration entirely; ResumeAfterRegistration calls this
            // again once it lifts.
            if (Licensing.LicenseManager.IsMqttBlocked)
                return;

            foreach (var action in SnapshotActions())
            {
                // Callable actions run only when called, never from triggers.
                if (action.IsCallable) continue; // CALL-only; do not trigger.
                if (action.Disabled) continue; // remains in Actions for the dashboard while its dispatch registration is withheld.
                // Route event nodes are skipped here; this loop registers user actions only.
                if (action.IsRouteEvent) continue;

                foreach (var spec in action.EffectiveTriggers())
                {
                    // Each trigger has its own try, so one bad trigger leaves the action's other
                    // triggers registered.
                    try
                    {
                        RegisterOneTriggerToEvents(action, spec);
                    }
                    catch (Exception)
                    {
                        // The log names the action but not the exception, so the cause is not
                        // recorded.
                        Station.Logger.LogEventAsync(
                            Station.Logger.Level.Warning,
                            Station.Logger.Outcome.Fail,
                            "RegisterActionsToEvents",
                            "Unknown or failed trigger type for action: " + action.Name,
                            "ActionName: {ActionName}", action.Name);
                    }
                }
            }
        }

        // Runs the startup actions only once the broker application has started.
        public static void RunStartupActionsIfBrokerReady()
        {
            // Before the broker application has started, the call does nothing;
            // MarkBrokerApplicationStarted sets the flag that allows it.
            if (_brokerApplicationStarted)
                RunStartupActions();
        }

        /// <summary>
        /// Volatile so that readers on other threads see MarkBrokerApplicationStarted's write;
        /// AddAction reads it when deciding to run a redeployed OnStart action.
        /// </summary>
        private static volatile bool _brokerApplicationStarted;

        public static void MarkBrokerApplicationStarted()
        {
            // The flag is only ever set to true here; only ResetBrokerApplicationStateForTests
            // clears it.
            _brokerApplicationStarted = true;
        }

        internal static bool IsBrokerApplicationStarted => _brokerApplicationStarted;

        // Test-only: resets the started flag and the startup claims.
        internal static void ResetBrokerApplicationStateForTests()
        {
            // The flag is cleared along with the claims, so the next run behaves like a fresh
            // start.
            _brokerApplicationStarted = false;
            // The dictionary itself is the lock object for every claim operation.
            lock (_startupActionsRan)
            {
                _startupActionsRan.Clear();
            }
        }

        public static void RunStartupActions()
        {
            // Both gates return silently; blocked brokers and cluster members run no startup
            // actions.
            if (Licensing.LicenseManager.IsMqttBlocked)
                return;

            // Cluster members stay passive.
            if (Clustering.ClusterMode.IsActiveOrStarting)
                return;

            try
            {
                // Takes every enabled action with an OnStart trigger, callable or not; the list is
                // fixed before any action runs.
                var onStartupActions = SnapshotActions()
                    .Where(a => a.HasOnStartTrigger() && !a.Disabled).ToList();

                // Each run claims its definition, so calling this twice with unchanged definitions
                // runs each action only once.
                foreach (var actionNode in onStartupActions)
                    RunSingleStartupAction(actionNode.Name);
            }
            catch (Exception ex)
            {
                // An exception stops the remaining startup actions in this pass;
                // ExecuteStartupAction catches per-action failures, so this catches only failures
                // outside it.
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "RunStartupActions",
                    "Exception in RunStartupActions",
                    "Exception: {Exception}",
                    ex.Message);
            }
        }

        // Explicit run: does not claim the once-per-action guard.
        public static void RunStartupAction(string actionName)
        {
            // Runs every time it is called and records no claim, so a later automatic startup pass
            // still runs the action.
            ExecuteStartupAction(actionName, claim: false);
        }

        // Claims the once-per-action guard.
        private static void RunSingleStartupAction(string actionName)
        {
            // Used by RunStartupActions and by AddAction's redeploy path.
            ExecuteStartupAction(actionName, claim: true);
        }

        // Atomically claims the action's startup run for its current definition;
        // false when that same definition has already run.
        private static bool ClaimStartupRun(string? actionName)
        {
            // An empty name claims nothing and is treated as already run.
            if (string.IsNullOrEmpty(actionName)) return false;
            // The fingerprint is computed before the lock, from the node found case-insensitively.
            string key = StartupDefinitionKey(FindAction(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)));
            lock (_startupActionsRan)
            {
                // For example, "Init" deployed with text T stores T; another pass finds T and
                // skips, while a redeploy with different text T2 fails the match and runs.
                if (_startupActionsRan.TryGetValue(actionName, out var ran) && string.Equals(ran, key, StringComparison.Ordinal))
                    return false;
                // The claim is recorded before the action runs, so a run that fails still counts
                // for that definition.
                _startupActionsRan[actionName] = key;
                return true;
            }
        }

        // The claim's definition fingerprint: the deployed source text with line endings normalised.
        private static string StartupDefinitionKey(ActionNode? action)
            => action?.OriginalCode?.Replace("\r\n", "\n").Trim() ?? string.Empty;

        // Forget the claims of action names that are no longer defined after a full rebuild.
        private static void ForgetStartupActionsNoLongerDefined()
        {
            // Built case-insensitively from the current snapshot, to match the claim dictionary's
            // comparer.
            var defined = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var action in SnapshotActions())
                if (!string.IsNullOrEmpty(action.Name)) defined.Add(action.Name!);
            // Keys are copied before removing, so the dictionary is not changed during
            // enumeration.
            lock (_startupActionsRan)
            {
                foreach (var name in _startupActionsRan.Keys.ToList())
                    if (!defined.Contains(name)) _startupActionsRan.Remove(name);
            }
        }

        private static void ForgetStartupAction(string? actionName)
        {
            // An empty name has no claim to remove.
            if (string.IsNullOrEmpty(actionName)) return;
            lock (_startupActionsRan)
            {
                _startupActionsRan.Remove(actionName);
            }
        }

        private static void ExecuteStartupAction(string? actionName, bool claim)
        {
            // Checked again here because RunStartupAction and AddAction reach this without going
            // through RunStartupActions' gate.
            if (Licensing.LicenseManager.IsMqttBlocked)
                return;
            // Only claiming runs are deduplicated; an explicit run skips the claim.
            if (claim && !ClaimStartupRun(actionName)) return;
            try
            {
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Information,
                    Station.Logger.Outcome.Success,
                    "RunStartupActions",
                    "Executing startup action: " + actionName,
                    "ActionName: {ActionName}", actionName);

                // Runs with no payload, so the compiled script goes through
                // EventController.ExecuteActionDirect.
                var result = RunAction(actionName!);
                // A failed result is logged only by name; RunAction's message is not included.
                if (!result.Success)
                {
                    Station.Logger.LogEventAsync(
                        Station.Logger.Level.Error,
                        Station.Logger.Outcome.Fail,
                        "RunStartupActions",
                        "Failed to execute startup action: " + actionName,
                        "ActionName: {ActionName}", actionName);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged in two entries: one naming the action and one with the
                // message.
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "RunStartupActions",
                    "Exception executing startup action: " + actionName,
                    "ActionName: {ActionName}", actionName);
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "RunStartupActions",
                    "Exception details: " + ex.Message,
                    "ActionName: {ActionName}", actionName);
            }
        }
        
        // Compiled scripts of the loaded actions, keyed by action name.
        public static ConcurrentNameMap<LOTScript> CompiledActionScripts { get; } = new ConcurrentNameMap<LOTScript>();
        /// <summary>
        /// Maps action name to the startup fingerprint that last ran, case-insensitively; it also
        /// serves as the lock for its own operations.
        /// </summary>
        private static readonly Dictionary<string, string> _startupActionsRan = new(StringComparer.OrdinalIgnoreCase);
        // Copy-on-write collection of every loaded action.
        internal static readonly object ActionsSync = new object();
        /// <summary>
        /// Built with ActionsSync, the same object AddActionNode, RemoveActionNode,
        /// RemoveActionNodes and ClearUserActionNodes lock.
        /// </summary>
        public static CopyOnWriteList<ActionNode> Actions { get; } = new CopyOnWriteList<ActionNode>(ActionsSync);
    }
}
