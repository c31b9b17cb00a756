/*
 * Keeps a registry of user-defined actions in step with the actions file. The text is split into
 * DEFINE ACTION blocks, and each block is parsed into an ActionNode, turned into a LOTScript
 * stored by name in CompiledActionScripts, and wired to time, topic or custom-event triggers
 * through EventController. Initialize does the first load. AddAction, RemoveAction,
 * RemoveAllActions and the enable/disable pair rewrite the file before they change memory. Actions
 * whose models are not deployed yet go to DependencyManager as pending. The run methods find an
 * action by name and execute its script directly, with a JSON payload, with a synthetic topic
 * context, or through a generated wrapper for callables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalroTix.Commands;
using TalroTix.Helpers;
using TalroTix.Licensing;
using TalroTix.Clustering;
using TalroTix.Clustering.Lot;
using TalroTix.LOT;
using TalroTix.LOT.Validation;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Station;
using TalroTix.Visus;

namespace TalroTix.Actions
{
    /// <summary>
    /// All state below is static and process-wide. Route-event nodes live in the same Actions list
    /// as user actions and are told apart by IsRouteEvent.
    /// </summary>
    public static class ActionHandler
    {
        /// <summary>
        /// Set by Initialize from StationRuntime.ConfigPathActions. Every file read and write in
        /// this class goes through it, so Initialize must run before AddAction, RemoveAction or any
        /// reload helper.
        /// </summary>
        private static string actionsFilePath;

        /// <summary>
        /// Shared lock for the action node list. The list itself also takes this lock.
        /// </summary>
        internal static readonly object ActionsSync = new object();

        // Registry: all loaded actions (user-defined)
        public static CopyOnWriteList<ActionNode> Actions { get; } = new CopyOnWriteList<ActionNode>(ActionsSync);

        /// <summary>
        /// Set once the broker application has finished starting. Gates running an OnStart
        /// action immediately when it is added at runtime.
        /// </summary>
        private static volatile bool _brokerApplicationStarted = false;

        /// <summary>
        /// Called once the broker application has started. Allows AddAction to run OnStart
        /// actions right after they are registered.
        /// </summary>
        public static void MarkBrokerApplicationStarted()
        {
            // The field is volatile, so once this write happens, any thread evaluating AddAction's
            // OnStart condition or RunStartupActionsIfBrokerReady sees true without taking a lock.
            _brokerApplicationStarted = true;
        }

        /// <summary>
        /// Read-only view of the started flag for the rest of the assembly. It changes only through
        /// MarkBrokerApplicationStarted and the test reset below.
        /// </summary>
        internal static bool IsBrokerApplicationStarted => _brokerApplicationStarted;

        // Reset hook for the broker-started flag, used by tests.
        internal static void ResetBrokerApplicationStateForTests()
        {
            // Returns the flag to false, so an OnStart action added afterwards is registered but
            // not run until MarkBrokerApplicationStarted is called again.
            _brokerApplicationStarted = false;
        }

        // Thread-safe snapshot of the registered actions.
        public static IReadOnlyList<ActionNode> SnapshotActions() => Actions.Snapshot();

        // Thread-safe locked find; invoke under the lock, copy the node out.
        public static ActionNode FindAction(Func<ActionNode, bool> match) => Actions.Find(match);

        // Thread-safe membership mutations.
        internal static void AddActionNode(ActionNode action) { lock (ActionsSync) Actions.Add(action); }
        /// <summary>
        /// Every mutation helper takes ActionsSync itself, so callers never need their own lock.
        /// Remove reports whether the node was in the list, and RemoveAll returns how many nodes
        /// matched.
        /// </summary>
        internal static bool RemoveActionNode(ActionNode action) { lock (ActionsSync) return Actions.Remove(action); }
        internal static int RemoveActionNodes(Predicate<ActionNode> match) { lock (ActionsSync) return Actions.RemoveAll(match); }
        /// <summary>
        /// Unlike the predicate removal used by ParseActions, this also drops route-event nodes, so
        /// callers that clear the list must rebuild routes too, as ReloadActions does.
        /// </summary>
        internal static void ClearActionNodes() { lock (ActionsSync) Actions.Clear(); }

        /// <summary>Count of user-defined actions (excludes HTTP route events).</summary>
        public static int UserActionCount =>
            SnapshotActions().Count(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name));

        // Registry: Compiled C# scripts for each action
        public static ConcurrentNameMap<LOTScript> CompiledActionScripts { get; } = new ConcurrentNameMap<LOTScript>();

        /// <summary>
        /// Startup entry point. The steps run in a fixed order: loading needs the file path, and
        /// trigger registration walks the nodes that loading put into the registry.
        /// </summary>
        public static void Initialize()
        {
            // Must be assigned first, because LoadActionsFromFile and every later CRUD call read
            // the file through this path.
            actionsFilePath = StationRuntime.ConfigPathActions;

            // Fills Actions and CompiledActionScripts but attaches no triggers; trigger wiring
            // happens in the registration step after it.
            LoadActionsFromFile(actionsFilePath);
            CompileActions();
            // Walks the snapshot that loading just built and attaches each non-callable, enabled
            // action to its trigger.
            RegisterActionsToEvents();
        }

        /// <summary>
        /// Reads or seeds the actions file and parses it into the registry. It then lets
        /// DependencyManager retry pending items, drops pending items older than five minutes, and
        /// logs a summary.
        /// </summary>
        private static void LoadActionsFromFile(string filePath)
        {
            // When the file is missing, the default text is used, which is empty, so a first start
            // registers no actions.
            var existingContent = File.Exists(filePath) ? File.ReadAllText(filePath) : GetDefaultActions();
            if (!File.Exists(filePath))
            {
                // Creates the file so that later reads in AddAction, RemoveAction and the reload
                // helpers find it.
                File.WriteAllText(filePath, existingContent);
            }

            // Pending items are retried only after this call, because the newly parsed actions may
            // satisfy them.
            ParseActions(existingContent);

            // After loading actions, try to resolve pending items from previous runs
            DependencyManager.ProcessPendingItems();

            // Clean up very old pending items (older than 5 minutes)
            var cleanedUpCount = DependencyManager.CleanupStaleItems(TimeSpan.FromMinutes(5));

            // Log final pending status using Logger
            var finalStatus = DependencyManager.GetPendingStatus();
            // Logs only when something is still pending or was discarded; a load with zero of both
            // stays silent.
            if (finalStatus.PendingActionsCount > 0 || cleanedUpCount > 0)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(LoadActionsFromFile),
                    $"Action dependency resolution summary: {finalStatus.PendingActionsCount} actions pending, {cleanedUpCount} items discarded",
                    $"PendingActions: {finalStatus.PendingActionsCount}, Discarded: {cleanedUpCount}", Array.Empty<object>());
            }
        }

        /// <summary>
        /// The default actions file content: empty, no actions are seeded.
        /// </summary>
        private static string GetDefaultActions() => "";


        /// <summary>
        /// Rebuilds the user-action part of the registry from the full file text in two passes. The
        /// first pass parses every block in model-dependency order and defers blocks whose CALL
        /// ACTION target is defined later in the same text. The second pass retries the deferred
        /// blocks once every other block is registered. Trigger wiring is left to the caller.
        /// </summary>
        public static void ParseActions(string actionsText)
        {
            // Split the actions file into individual action blocks, then parse all action scripts
            // This allows one action to CALL another regardless of definition order

            var count = 0;

            // Step 1: Split into individual action blocks
            var actionBlocks = SplitActionsText(actionsText);

            // Clear only user actions - keep route-related actions
            RemoveActionNodes(action => !action.IsRouteEvent);

            // Drop compiled scripts that no longer belong to a registered action
            foreach (var actionName in CompiledActionScripts.Keys.ToList())
            {
                // A compiled script survives only while some node still carries its name, so
                // scripts of the route-event nodes kept above stay. The comparison uses ==, so it
                // is case-sensitive.
                if (!SnapshotActions().Any(a => a.Name == actionName))
                {
                    CompiledActionScripts.Remove(actionName);
                }
            }

            // Step 2: Sort action blocks by their model dependencies
            actionBlocks = TopologicalSorter.SortActionsByDependencies(actionBlocks, ModelHandler.SnapshotModels().ToList());

            // Collect action names for dependency checking
            var batchActionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are collected, ignoring case, before any block is parsed. This lets the
            // deferral check in ProcessSingleActionText tell a forward reference inside this batch
            // from a call to an action that the text never defines.
            foreach (var actionText in actionBlocks)
            {
                var actionName = DependencyExtractor.ExtractActionName(actionText);
                if (!string.IsNullOrWhiteSpace(actionName))
                    batchActionNames.Add(actionName);
            }

            // Holds block texts rather than names, so the retry pass can feed them straight back
            // into ProcessSingleActionText.
            var deferredForCallable = new List<string>();

            foreach (var actionText in actionBlocks)
            {
                // count is bumped once per attempt, including blocks that end up pending,
                // deferred, refused or failed.
                ProcessSingleActionText(actionText, ref count, batchActionNames, deferredForCallable, allowDefer: true);
            }

            // Deferred retry pass: actions that referenced not-yet-parsed callables
            // These will now succeed since all actions in this batch are registered
            if (deferredForCallable.Count > 0)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(ParseActions),
                    $"Retrying {deferredForCallable.Count} action(s) that failed on first pass due to forward CALL ACTION references.",
                    "DeferredCount: {Count}", new object[] { deferredForCallable.Count.ToString() });

                foreach (var actionText in deferredForCallable)
                {
                    // allowDefer is false and no deferral list is passed, so a block that fails
                    // again is logged or made pending instead of being deferred a second time.
                    // This keeps the retry to a single pass.
                    ProcessSingleActionText(actionText, ref count, batchActionNames, null, allowDefer: false);
                }
            }

            // Topic routing and topic registration are rebuilt once, after both passes, so they
            // see every action registered in this load.
            ScriptManager.RebuildTopicRoutingMap();
            ScriptManager.RegisterTopics();
        }

        /// <summary>
        /// Parses a single action definition and registers it into the registry.
        /// Used by ParseActions (full file reload).
        /// </summary>
        private static void ProcessSingleActionText(string actionText, ref int count,
            HashSet<string> batchActionNames, List<string> deferredForCallable, bool allowDefer)
        {
            // Exceptions from parsing and code generation are caught below. A block ends up
            // registered, pending in DependencyManager, in the deferral list, refused by the tier
            // limit, skipped as a duplicate, or logged as an error.
            try
            {
                count++;

                // --- [LAZY DEPENDENCY CHECK] ---
                // Pre-scan the text for any model dependency that hasn't been deployed yet
                var missingModels = DependencyExtractor.GetMissingActionDependencies(
                    actionText, ModelHandler.SnapshotModels().ToList());

                // Checked before lexing, so a block that names a model not deployed yet is parked
                // as pending instead of producing a parse error. DependencyManager keeps the text
                // for a later retry.
                if (missingModels.Any())
                {
                    var missingActionName = DependencyExtractor.ExtractActionName(actionText);
                    DependencyManager.AddPendingAction(actionText, missingActionName, missingModels);
                    return; // Skip execution; will retry when models are added
                }

                // If dependencies are satisfied, parse normally
                var lexer = new Lexer();
                // Lexing and parsing can throw. Syntax errors, unknown models and calls to unknown
                // callables surface as exceptions handled in the catch blocks.
                var tokenized = lexer.Tokenize(actionText);
                var parser = new ASTParser(tokenized);

                var script = parser.Parse(actionText, ParseType.Action);

                // Checked after parsing but before registration. The action count covers every
                // node in the list, route events included, so with an ActionLimit of 10 and 10
                // nodes present the next block is refused. The artifact check refuses when one
                // more artifact would pass ArtifactLimit, for example 5 in use with a limit of 5.
                if (SnapshotActions().Count >= TierLimits.ActionLimit ||
                    LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ParseActions),
                        "Tier of Broker limited. Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>",
                        "Action or artifact limit reached", Array.Empty<object>());
                    // A block refused by the tier limit is neither registered nor made pending, so
                    // it exists only in the file.
                    return;
                }

                // Extract parsed action and model from the script AST
                var ast = script.RunActions;

                // Register the action into the registry
                if (ast is ActionNode action)
                {
                    // A later DEFINE ACTION block with the same name is a duplicate and is skipped.
                    if (SnapshotActions().Any(a => string.Equals(a.Name, action.Name, StringComparison.OrdinalIgnoreCase)) ||
                        CompiledActionScripts.ContainsKey(action.Name))
                    {
                        // During a file load the first definition of a name wins. The skipped
                        // block stays in the file, and RemoveAction later deletes every block
                        // carrying that name.
                        Logger.LogEventAsync(Logger.Level.Warning,
                            Logger.Outcome.Fail, nameof(ParseActions),
                            "Duplicate DEFINE ACTION block for '" + action.Name + "' in actions file. Keeping the first definition and skipping the duplicate.",
                            "Action: {ActionName}", new object[] { action.Name });
                        return;
                    }

                    // Code generation runs before the node is added, so a generator exception
                    // leaves nothing half-registered and falls through to the catch blocks.
                    var csharpCode = new CSharpGenerator().Generate(script.RunActions);
                    var actionScript = new LOTScript(action.Name, csharpCode);

                    // Topics are attached before the node enters the list, so any snapshot that
                    // sees the node also sees its dependent topics.
                    action.DependentTopics = ScriptManager.CollectDependentTopics(script.RunActions, null);
                    AddActionNode(action);
                    // The script is keyed by the node's name, which is how RunAction and
                    // RunActionWithTopicContext find it.
                    CompiledActionScripts.Add(action.Name, actionScript);

                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(ParseActions),
                        "Successfully parsed and compiled action: " + action.Name, "Action: {ActionName}", new object[] { action.Name });
                }
            }
            catch (ModelNotFoundException mex)
            {
                // A ModelNotFoundException carries one model name, so the block is parked waiting
                // on that model. Without an extractable action name the block cannot be tracked
                // and is only logged.
                var actionName = DependencyExtractor.ExtractActionName(actionText);
                if (!string.IsNullOrWhiteSpace(actionName))
                {
                    DependencyManager.AddPendingAction(actionText, actionName, new List<string> { mex.ModelName });
                    return;
                }

                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ParseActions),
                    "Failed to parse action. Error: " + mex.Message, "Error: {ErrorMessage}", new object[] { mex.Message });
            }
            catch (Exception ex)
            {
                // Extracted up front so both the pending path and the error log can name the
                // block. Deferral applies only on the first pass, and only when the error names a
                // callable that this same batch defines, for example when A calls B and B's block
                // comes later.
                var failedActionName = DependencyExtractor.ExtractActionName(actionText);

                // Check if this is a callable action reference to an action not yet in the SAME batch
                if (allowDefer && deferredForCallable != null &&
                    TryGetMissingCallableActionName(ex.Message, out var missingCallableName) &&
                    batchActionNames.Contains(missingCallableName))
                {
                    // The callee IS in this same batch — defer and retry after the rest of the batch
                    deferredForCallable.Add(actionText);
                    return;
                }

                // --- [RUNTIME DEPENDENCY CHECK] ---
                // If parsing failed due to a model not found, catch it and defer
                if (ex.Message.Contains("not found") || ex.Message.Contains("Cannot generate PUBLISH MODEL"))
                {
                    // Falls back to matching the error text. A message containing "not found" or
                    // "Cannot generate PUBLISH MODEL" triggers a fresh scan for undeployed models.
                    // The block is parked as pending only if that scan finds some and the block
                    // has a name; otherwise the failure is logged below.
                    var missing = DependencyExtractor.GetMissingActionDependencies(actionText, ModelHandler.SnapshotModels().ToList());
                    if (missing.Any() && !string.IsNullOrWhiteSpace(failedActionName))
                    {
                        DependencyManager.AddPendingAction(actionText, failedActionName, missing);
                        return;
                    }
                }

                // Reached for syntax errors, for calls to callables outside the batch, and for
                // dependency failures that the model scan cannot explain. The block stays in the
                // file but not in the registry.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ParseActions),
                    "Failed to parse action" + (string.IsNullOrWhiteSpace(failedActionName) ? "" : " '" + failedActionName + "'") + ". Error: " + ex.Message, "Error: {ErrorMessage}", new object[] { ex.Message });
            }
        }

        /// <summary>
        /// Checks if the error message indicates that a callable action was referenced but not
        /// found among the actions parsed so far. Returns the name of the missing callable if so.
        /// </summary>
        private static bool TryGetMissingCallableActionName(string errorMessage, out string callableName)
        {
            // Example: the message "Callable action 'Notify' not found in scope" yields Notify.
            // Matching ignores case and allows any run of whitespace between the words, and a name
            // made only of spaces is rejected.
            callableName = null;
            if (string.IsNullOrEmpty(errorMessage)) return false;

            // Parse the callable action name from: "Callable action 'Name' not found ..."
            var match = Regex.Match(errorMessage, "Callable\\s+action\\s+'([^']+)'\\s+not\\s+found", RegexOptions.IgnoreCase);
            if (!match.Success) return false;

            callableName = match.Groups[1].Value;
            return !string.IsNullOrWhiteSpace(callableName);
        }

        /// <summary>
        /// Splits actions text into individual action blocks.
        /// Each block starts with "DEFINE ACTION" and continues until the next "DEFINE ACTION" or end of text.
        /// This allows one action to CALL another regardless of definition order.
        /// </summary>
        private static List<string> SplitActionsText(string actionsText)
        {
            // Example: text holding DEFINE ACTION A followed later by DEFINE ACTION B gives two
            // blocks, each starting with "DEFINE ACTION " and its trimmed body. The split is
            // case-sensitive, and empty or whitespace-only pieces are dropped, so empty text gives
            // an empty list.
            var blocks = new List<string>();
            
            // Split by "DEFINE ACTION" keyword (keeping the delimiter in each block)
            var parts = actionsText.Split(new[] { "DEFINE ACTION" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    // Split removes the delimiter, so it is put back followed by one space. After
                    // Trim, the block has the same form whether the source had one space, a
                    // newline or several spaces after the keyword.
                    blocks.Add("DEFINE ACTION " + trimmed);
                }
            }

            return blocks;
        }

        // CRUD Operations

        public static CommandResult AddAction(string actionText)
        {
            // Adds or replaces one action. The text is parsed and compiled first. Then the file
            // block with the same name (ignoring case) is replaced, or a new block is appended,
            // and the old registration is torn down. Finally the new node is registered, wired to
            // events and added to topic routing. Any failure before the file write returns an
            // unsuccessful result and changes nothing.
            var result = new CommandResult();

            try
            {
                // Convert literal \n to actual newlines for multi-line payloads
                actionText = UnescapeActionText(actionText);

                // Parse failures carry a line and column only when the parser threw a
                // LotSyntaxException. PopulateSourceContext then attaches the numbered source
                // lines for display.
                var parseResult = TryParseAction(actionText);
                if (!parseResult.Success || parseResult.ParsedAction == null)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the action.";
                    result.Errors = parseResult.Errors;
                    result.EntityType = "Action";
                    result.ErrorLine = parseResult.ErrorLine;
                    result.ErrorColumn = parseResult.ErrorColumn;
                    PopulateSourceContext(result, actionText);
                    return result;
                }

                var newActionName = parseResult.ParsedAction.Name;

                if (string.IsNullOrWhiteSpace(newActionName))
                {
                    result.Success = false;
                    result.Message = "Failed to parse the action: the definition has no action name.";
                    result.EntityType = "Action";
                    PopulateSourceContext(result, actionText);
                    return result;
                }

                // Replacing an existing action, matched ignoring case, does not count against the
                // tier limits, so redeploying an action while at the limit still works.
                var isNewAction = !SnapshotActions().Any(a => string.Equals(a.Name, newActionName, StringComparison.OrdinalIgnoreCase));

                // The count includes route-event nodes, as during file load, so a new name is
                // refused once the list already holds ActionLimit nodes.
                if (isNewAction && SnapshotActions().Count >= TierLimits.ActionLimit)
                {
                    result.Success = false;
                    result.Message = $"Tier of Broker limited for Actions. Max allowed {TierLimits.ActionLimit}. " +
                                     "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return result;
                }

                if (isNewAction && LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    result.Success = false;
                    result.Message = $"Artifact budget exceeded. Max {TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " +
                                     "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return result;
                }

                // Build (compile) the script before touching any registered state, so a
                // build failure leaves the existing action intact.
                LOTScript newScript;
                List<DependentTopic> dependentTopics;

                try
                {
                    newScript = new LOTScript(newActionName, new CSharpGenerator().Generate(parseResult.ParsedAction));
                    dependentTopics = ScriptManager.CollectDependentTopics(parseResult.ParsedAction, null);
                }
                catch (Exception buildEx)
                {
                    result.Success = false;
                    result.Message = "Failed to add Action '" + newActionName + "': " + buildEx.Message;
                    result.Errors.Add(buildEx.Message);
                    result.EntityType = "Action";
                    result.EntityName = newActionName;
                    // LotSyntaxException.Apply copies position details into the result when the
                    // build error carries them, and the source listing is added the same way as
                    // for parse failures.
                    LotSyntaxException.Apply(result, buildEx);
                    PopulateSourceContext(result, actionText);
                    return result;
                }
                // 1. Update the actions file: replace the existing block with this name, or append
                string existingActionsContent = File.Exists(actionsFilePath) ? File.ReadAllText(actionsFilePath) : string.Empty;
                // Only the first block with a matching name is taken out. The new text always goes
                // to the end, so a redeployed action moves to the last position in the file, and
                // blocks are rejoined with a blank line between them.
                var actionBlocks = SplitActionsText(existingActionsContent);
                var existingBlock = actionBlocks.FirstOrDefault(
                    aText => string.Equals(GetActionName(aText), newActionName, StringComparison.OrdinalIgnoreCase));
                if (existingBlock != null)
                {
                    actionBlocks.Remove(existingBlock);
                }
                actionBlocks.Add(actionText.Trim());
                var newActionsText = string.Join(Environment.NewLine + Environment.NewLine, actionBlocks);
                File.WriteAllText(actionsFilePath, newActionsText);

                // 2. Unregister the existing action with this name
                var existingAction = FindAction(a =>
                    string.Equals(a.Name, newActionName, StringComparison.OrdinalIgnoreCase));
                // The old node is unwired from events and topic routing before it leaves the
                // registry. Its script is dropped so that RegisterCompiledActionInMemory can add
                // the new one under the same name.
                if (existingAction != null)
                {
                    EventController.UnregisterAction(existingAction.Name);
                    ScriptManager.RemoveEntityFromTopicMap(existingAction.Name);
                    RemoveActionNode(existingAction);
                    CompiledActionScripts.Remove(existingAction.Name);
                }

                // 3. Register new in-memory state
                RegisterCompiledActionInMemory(parseResult.ParsedAction, newScript, dependentTopics);
                // RegisterSingleActionToEvents skips callable and disabled actions, so those end
                // up in memory and topic routing only.
                RegisterSingleActionToEvents(parseResult.ParsedAction);
                ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);
                ScriptManager.RegisterActionTopics(parseResult.ParsedAction);

                // 3.5 Re-register any actions that call this one (covers re-deploy of a callable)
                if (parseResult.ParsedAction.IsCallable)
                {
                    // Callers of this callable were compiled against its earlier definition, so
                    // each one is re-parsed from the file and registered again.
                    ReloadDependentCallers(parseResult.ParsedAction.Name);
                }

                // 4. Process any pending items that might now be satisfied by the new action's definition
                DependencyManager.ProcessPendingItems();

                // 5. Execute immediately after registration for OnStart, once the broker has
                //    started and outside replication and clustered startup.
                if (parseResult.ParsedAction.TriggerType == ActionTriggerType.OnStart && !parseResult.ParsedAction.Disabled
                    && _brokerApplicationStarted && !LotReplicationScope.IsActive && !ClusterMode.IsActiveOrStarting)
                {
                    // Runs only when every condition holds: OnStart trigger, not disabled, broker
                    // already started, no replication scope active, and clustering neither active
                    // nor starting. Otherwise the action waits for RunStartupActions. Its outcome
                    // is only logged and does not change this result.
                    RunSingleStartupAction(newActionName);
                }

                result.Success = true;
                result.EntityName = newActionName;
                // The message marks a disabled action, so the caller knows no triggers were
                // attached.
                result.Message = parseResult.ParsedAction.Disabled
                    ? "Action '" + newActionName + "' added successfully (disabled)."
                    : "Action '" + newActionName + "' added successfully.";
                return result;
            }
            catch (Exception ex)
            {
                // Covers failures anywhere past the early returns, such as file I/O or
                // registration errors; the exception text goes into both Message and Errors.
                result.Success = false;
                result.Message = "Failed to add Action: " + ex.Message;
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Full rebuild. It clears every event registration, every node including route events, and
        /// every compiled script, then re-runs route setup, reloads the file, wires triggers and
        /// rebuilds topic routing. Routes are rebuilt before the file is loaded, and ParseActions
        /// keeps those route-event nodes while it replaces user actions.
        /// </summary>
        private static void ReloadActions()
        {
            ClearEventRegistrations();
            ClearActionNodes();
            CompiledActionScripts.Clear();

            // Also reload routes to ensure multiple routes on same topic are handled
            RouteHandler.Initialize();

            LoadActionsFromFile(actionsFilePath);
            RegisterActionsToEvents();
            ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>
        /// Public entry point for the full rebuild done by ReloadActions.
        /// </summary>
        public static void ReloadAllActions()
        {
            ReloadActions();
        }

        /// <summary>
        /// Forces a re-parse of all actions that reference the given model.
        /// This ensures field-level schema changes are picked up by dependent actions.
        /// </summary>
        public static void ReloadDependentActions(string modelName)
        {
            // Pairs each registered action with its file text. Everything is collected before any
            // change, so the registry is not modified while it is being searched.
            var dependentActionTexts = new List<(ActionNode existing, string actionText)>();

            // Uses the persisted text rather than the registered nodes, because that text is what
            // gets re-parsed against the current model schema.
            var actionsContent = File.Exists(actionsFilePath) ? File.ReadAllText(actionsFilePath) : string.Empty;
            var actionBlocks = SplitActionsText(actionsContent);

            foreach (var actionText in actionBlocks)
            {
                var references = DependencyExtractor.ExtractReferencedModels(actionText);
                // Model names are compared ignoring case. Only actions currently in the registry
                // are reloaded; blocks still pending in DependencyManager are left alone.
                if (references.Any(r => string.Equals(r, modelName, StringComparison.OrdinalIgnoreCase)))
                {
                    var actionName = GetActionName(actionText);
                    if (!string.IsNullOrEmpty(actionName))
                    {
                        var existing = SnapshotActions().FirstOrDefault(
                            a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                            dependentActionTexts.Add((existing, actionText));
                    }
                }
            }

            if (dependentActionTexts.Count == 0)
                return;

            foreach (var (existing, actionText) in dependentActionTexts)
            {
                // Unregister
                EventController.UnregisterAction(existing.Name);
                // Teardown follows the same order as in AddAction (events, topic routing, node,
                // then script), so the name is free before it is registered again.
                ScriptManager.RemoveEntityFromTopicMap(existing.Name);
                RemoveActionNode(existing);
                CompiledActionScripts.Remove(existing.Name);

                // Re-parse and re-register (no file write — file already has the correct schema)
                try
                {
                    // If re-parsing fails, either quietly through an unsuccessful result or
                    // through an exception logged as a warning, the old node is already gone. The
                    // action then stays out of the registry until the next load.
                    var parseResult = TryParseAction(actionText);
                    if (parseResult.Success && parseResult.ParsedAction != null)
                    {
                        RegisterSingleActionInMemory(parseResult.ParsedAction, actionText);
                        RegisterSingleActionToEvents(parseResult.ParsedAction);
                        ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);
                        ScriptManager.RegisterActionTopics(parseResult.ParsedAction);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(ReloadDependentActions),
                        "Failed to reload action dependent on model '" + modelName + "': " + ex.Message,
                        "Error: {Error}", new object[] { ex.Message });
                }
            }
        }

        // Partial reload helper: Reload dependent callers of a redeployed callable action
        public static void ReloadDependentCallers(string callableActionName)
        {
            // Re-registers every action whose file block calls the given callable, matched
            // ignoring case, and skips a block that names itself. Unlike ReloadDependentActions, a
            // caller that is not currently registered is still parsed and registered here.
            if (string.IsNullOrWhiteSpace(callableActionName)) return;

            var actionsContent = File.Exists(actionsFilePath) ? File.ReadAllText(actionsFilePath) : string.Empty;
            var actionBlocks = SplitActionsText(actionsContent);

            foreach (var actionText in actionBlocks)
            {
                var referencedCallables = DependencyExtractor.ExtractReferencedCallableActions(actionText);
                if (referencedCallables.Any(r => string.Equals(r, callableActionName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Name of the calling action
                    var name = GetActionName(actionText);
                    if (!string.IsNullOrEmpty(name) && !string.Equals(name, callableActionName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Unregister existing caller if present
                        var existing = SnapshotActions().FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            EventController.UnregisterAction(existing.Name);
                            ScriptManager.RemoveEntityFromTopicMap(existing.Name);
                            RemoveActionNode(existing);
                            CompiledActionScripts.Remove(existing.Name);
                        }

                        // Re-parse and re-register the caller from persisted text
                        try
                        {
                            // An unsuccessful parse result produces no log entry. Only exceptions
                            // from compiling or registration are logged as warnings, and the
                            // caller then stays unregistered.
                            var parseResult = TryParseAction(actionText);
                            if (parseResult.Success && parseResult.ParsedAction != null)
                            {
                                RegisterSingleActionInMemory(parseResult.ParsedAction, actionText);
                                RegisterSingleActionToEvents(parseResult.ParsedAction);
                                ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);
                                ScriptManager.RegisterActionTopics(parseResult.ParsedAction);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(ReloadDependentCallers),
                                    $"Re-registered action '{name}' after callable '{callableActionName}' was redeployed.",
                                    "Action: {Action}, Callee: {Callee}", new object[] { name, callableActionName });
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(ReloadDependentCallers),
                                $"Failed to re-register caller '{name}' after callable '{callableActionName}' was redeployed: {ex.Message}",
                                "Error: {Error}", new object[] { ex.Message });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers a single action in memory (compile + pool) without writing to the actions file.
        /// Used by reload paths where the file already has the correct content.
        /// </summary>
        public static void RegisterSingleActionInMemory(ActionNode action, string actionText)
        {
            // Compile the C# script
            var lexer = new Lexer();
            // The text is parsed again to get the AST for the generator, while the node registered
            // is the one passed in; every caller passes a node parsed from this same text. Each
            // caller in this class removes any earlier script for the name before calling.
            var tokenized = lexer.Tokenize(actionText);
            var parser = new ASTParser(tokenized);
            var script = parser.Parse(actionText, ParseType.Action);
            var csharpCode = new CSharpGenerator().Generate(script.RunActions);
            var actionScript = new LOTScript(action.Name, csharpCode);
            RegisterCompiledActionInMemory(action, actionScript, ScriptManager.CollectDependentTopics(script.RunActions, null));
        }

        /// <summary>
        /// Final registration step shared by AddAction and the reload helpers. Topics are set
        /// before the node is added, and the script is stored last under the node's name.
        /// </summary>
        private static void RegisterCompiledActionInMemory(ActionNode action, LOTScript script, List<DependentTopic> dependentTopics)
        {
            action.DependentTopics = dependentTopics;
            AddActionNode(action);
            CompiledActionScripts.Add(action.Name, script);
        }


        /// <summary>
        /// Wires one action the same way RegisterActionsToEvents wires the whole list, except that
        /// an unknown trigger is ignored without logging. Callable and disabled actions get no
        /// trigger at all.
        /// </summary>
        public static void RegisterSingleActionToEvents(ActionNode action)
        {
            if (action.IsCallable || action.Disabled)
            {
                return;
            }

            switch (action.Trigger)
            {
                // Client connect, disconnect and subscribe triggers are not dispatched from here,
                // so these actions get no EventController registration.
                case LOT.triggerType.CLIENT_CONNECT:
                case LOT.triggerType.CLIENT_DISCONNECT:
                case LOT.triggerType.CLIENT_SUBSCRIBE:
                    break;
                case LOT.triggerType.CALLED:
                    EventController.RegisterCustomEvent(action.Name, action);
                    break;
                case LOT.triggerType.TOPIC_PUBLISH:
                case LOT.triggerType.TOPIC_PUBLISH_CHANGED:
                    EventController.RegisterTopicEvent(action.Topic, action);
                    break;
                case LOT.triggerType.CYCLIC:
                    // A cyclic condition that EventController recognizes as a millisecond schedule
                    // goes to the millisecond timer. Any other condition uses the regular
                    // time-event scheduler, as DATE_TIME does.
                    if (EventController.IsMsSchedule(action.TriggerCondition))
                        EventController.RegisterMsTimeEvent(action.TriggerCondition, action);
                    else
                        EventController.RegisterTimeEvent(action.TriggerCondition, action);
                    break;
                case LOT.triggerType.DATE_TIME:
                    EventController.RegisterTimeEvent(action.TriggerCondition, action);
                    break;
                case LOT.triggerType.ROUTE_TIME_TRIGGER:
                    // Route-generated actions: same time-dispatch wiring as CYCLIC/DATE_TIME.
                    EventController.RegisterTimeEvent(action.TriggerCondition, action);
                    break;
                case LOT.triggerType.ROUTE_QUERY_TRIGGER:
                    EventController.RegisterTopicEvent(action.Topic, action);
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Tries to parse an action without registering it
        /// </summary>
        private static ActionParseResult TryParseAction(string actionText)
        {
            // Parses without registering anything, so AddAction and the reload helpers can check
            // the text first. Errors collects the messages; line and column are set only for a
            // LotSyntaxException and stay null for other failures.
            var result = new ActionParseResult();

            try
            {
                var lexer = new Lexer();
                var tokenized = lexer.Tokenize(actionText);
                var parser = new ASTParser(tokenized);
                var script = parser.Parse(actionText, ParseType.Action);

                // Parsing can succeed yet produce a root that is not an action; that case is
                // reported as a failure without a position.
                if (script.RunActions is ActionNode action)
                {
                    result.Success = true;
                    result.ParsedAction = action;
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
                result.Errors.Add("Parsing error: " + ex.Message);
                result.ErrorLine = ex is LotSyntaxException le ? le.Line : (int?)null;
                result.ErrorColumn = ex is LotSyntaxException le2 ? le2.Column : (int?)null;
            }

            return result;
        }

        /// <summary>
        /// Converts literal \n sequences to actual newlines for multi-line action text
        /// </summary>
        private static string UnescapeActionText(string actionText)
        {
            // Example: the four characters A, backslash, n, B become A, newline, B. Only
            // backslash-n is converted; backslash-r and other escapes stay as they are.
            actionText = actionText.Replace("\\n", "\n");
            return actionText;
        }

        /// <summary>
        /// Fills SourceLines on a parse-failure CommandResult with the numbered source lines,
        /// with sensitive WITH clauses redacted.
        /// </summary>
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            // Does nothing when the result has no errors, so a failure without error messages gets
            // no source listing. Lines are numbered from 1, a trailing carriage return is removed
            // so CRLF text displays cleanly, and each line passes through WITH-clause redaction.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0) return;
            var rawLines = sourceCode.Split('\n');
            result.SourceLines = new System.Collections.Generic.Dictionary<int, string>();
            for (int i = 0; i < rawLines.Length; i++)
                result.SourceLines[i + 1] = LotCommandDispatcher.RedactSensitiveWithClauses(rawLines[i].TrimEnd('\r'));
        }

        private static void CompileActions()
        {
            foreach (var csharpScript in CompiledActionScripts.Values)
            {
            }
        }

        /// <summary>Splits a run-command argument into action name and payload.</summary>
        internal static (string actionName, string payload) SplitRunArgument(string argument)
        {
            // Example: Heat followed by a space and {"t":5} gives (Heat, {"t":5}), and a bare Heat
            // gives (Heat, empty). After trimming, the cut is at the first space, tab or newline,
            // and the remainder is trimmed again. Null or blank input gives two empty strings.
            if (string.IsNullOrWhiteSpace(argument))
                return (string.Empty, string.Empty);

            var text = argument.Trim();
            var splitIndex = text.IndexOfAny(new[] { ' ', '\t', '\n', '\r' });
            if (splitIndex < 0)
                return (text, string.Empty);

            return (text.Substring(0, splitIndex), text.Substring(splitIndex + 1).Trim());
        }

        /// <summary>Runs an action by name, optionally with a JSON parameter payload.</summary>
        public static CommandResult RunAction(string argument)
        {
            // Operator run path, checked in order: a name is required, the action must exist
            // (matched ignoring case), and it must not be disabled. A non-blank payload goes to
            // RunActionWithPayload. Otherwise the compiled script must exist and the action is
            // executed directly, and on success the message is a JSON object holding the action
            // name and trace Guid.
            var result = new CommandResult();

            try
            {
                var (actionName, payload) = SplitRunArgument(argument);

                if (string.IsNullOrWhiteSpace(actionName))
                {
                    result.Success = false;
                    result.Message = "Action name cannot be empty or whitespace.";
                    return result;
                }

                var action = FindAction(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                if (action == null)
                {
                    result.Success = false;
                    result.Message = "Action '" + actionName + "' not found.";
                    return result;
                }

                result.EntityName = action.Name;

                if (action.Disabled)
                {
                    result.Success = false;
                    result.Message = LotDisableDirective.DisabledActionMessage(action.Name);
                    return result;
                }

                if (!string.IsNullOrWhiteSpace(payload))
                {
                    return RunActionWithPayload(action, payload, result);
                }

                // Check if action is in registry
                if (!CompiledActionScripts.ContainsKey(action.Name))
                {
                    result.Success = false;
                    result.Message = "Action '" + action.Name + "' has no compiled script to run.";
                    return result;
                }

                // ExecuteActionDirect returns the Guid of the run's trace, which is echoed back so
                // the caller can look the trace up.
                var traceGuid = EventController.ExecuteActionDirect(action);


                result.Success = true;
                result.Message = JsonSerializer.Serialize(
                    new { Message = "Action '" + action.Name + "' was executed successfully.", Action = action.Name, Guid = traceGuid.ToString() });
                return result;
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result with a generic message and the exception
                // text in Errors, so callers such as RunSingleStartupAction only need to check
                // Success.
                result.Success = false;
                result.Message = "An unexpected error occurred while running the action.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Handles two cases. A non-callable action accepts a payload only if it is topic-triggered
        /// and the payload is a topic envelope; anything else is refused. A callable action needs a
        /// JSON object, whose entries become its INPUT parameters.
        /// </summary>
        private static CommandResult RunActionWithPayload(ActionNode action, string payload, CommandResult result)
        {
            if (!action.IsCallable)
            {
                // Topic-triggered actions have no typed INPUT to bind. Accept an envelope
                // shape ({"topic": "...", "payload": ...}) to supply trigger context.
                if (action.Trigger == LOT.triggerType.TOPIC_PUBLISH ||
                    action.Trigger == LOT.triggerType.TOPIC_PUBLISH_CHANGED)
                {
                    // Example: {"topic":"plant/line1","payload":{"v":3}} runs the action with that
                    // topic and payload as its trigger context.
                    if (TryParseTopicContextEnvelope(payload) is (string topic, string innerPayload))
                        return RunActionWithTopicContext(action, topic, innerPayload, result);
                }

                // Reached for non-topic triggers, and for topic triggers whose payload is not an
                // envelope.
                result.Success = false;
                result.Message = "Action '" + action.Name + "' does not declare INPUT parameters, so it cannot be run with a payload. Run it without one, publish to its trigger topic, or — for a topic-triggered action — pass {\"topic\":\"...\",\"payload\":...} to supply trigger context.";
                return result;
            }

            // Validate that the payload is valid JSON object
            try
            {
                // JsonDocument.Parse throws JsonException on malformed text, which is reported
                // with the parser's message. Valid JSON whose root is an array, string or number
                // is refused separately.
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    result.Success = false;
                    result.Message = "Payload for action '" + action.Name + "' must be a JSON object.";
                    return result;
                }
            }
            catch (JsonException ex)
            {
                result.Success = false;
                result.Message = "Payload for action '" + action.Name + "' is not valid JSON: " + ex.Message;
                result.Errors.Add(ex.Message);
                return result;
            }

            // The reserved _sessionId key is dropped so it cannot reach the action as a parameter.
            // The invocation then runs with an empty client id.
            var parameters = VisuInteractionHandler.ParseJsonParameters(payload);
            parameters.Remove("_sessionId"); // Reserved for transient visu session state

            return InvokeCallableFromVisu(action, parameters, "", payload);
        }

        /// <summary>
        /// Detects the topic-context envelope shape: an object with `topic` (string) at top level
        /// and optional `payload`. A non-string `payload` is passed on as raw JSON text.
        /// Returns null when the payload is not an envelope.
        /// </summary>
        private static (string topic, string payload)? TryParseTopicContextEnvelope(string payload)
        {
            // Examples: {"topic":"a/b","payload":{"x":1}} gives (a/b, {"x":1}) as raw JSON;
            // {"topic":"a/b","payload":"hi"} gives (a/b, hi); {"topic":"a/b"} gives (a/b, empty).
            // A missing, non-string or blank topic, a non-object root, or malformed JSON gives
            // null.
            if (string.IsNullOrWhiteSpace(payload)) return null;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                if (!doc.RootElement.TryGetProperty("topic", out var topicProp) ||
                    topicProp.ValueKind != JsonValueKind.String)
                    return null;
                var topic = topicProp.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(topic)) return null;

                string innerPayload;
                if (!doc.RootElement.TryGetProperty("payload", out var payloadProp))
                    innerPayload = "";
                else if (payloadProp.ValueKind != JsonValueKind.String)
                    innerPayload = payloadProp.GetRawText();
                else
                    innerPayload = payloadProp.GetString() ?? "";

                return (topic, innerPayload);
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Runs a topic-triggered action with synthesized trigger context (topic and payload).
        /// The supplied topic must match the action's declared trigger topic pattern.
        /// </summary>
        private static CommandResult RunActionWithTopicContext(ActionNode action, string topic, string payload, CommandResult result)
        {
            // IsAllowedTopic is called with the declared pattern and the supplied topic, and a
            // mismatch is refused before anything runs.
            if (!Helpers.Helpers.IsAllowedTopic(action.Topic, topic))
            {
                result.Success = false;
                result.Message = $"Topic '{topic}' does not match action '{action.Name}'s trigger pattern '{action.Topic}'.";
                return result;
            }

            if (!CompiledActionScripts.TryGetValue(action.Name, out var script))
            {
                result.Success = false;
                result.Message = "Action '" + action.Name + "' has no compiled script to run.";
                return result;
            }

            // Force-arm the tracer so this run's trace is captured; released in finally.
            ActionTracer.AcquireForceArm(action.Name);
            // The force-arm is acquired just before this try and released in finally, so it is
            // released even when the script or the trace parsing throws.
            try
            {
                // A fresh trace is opened for this run and its Guid goes into the globals, which
                // is how the trace is found again after the script returns.
                var runTraceGuid = Diagnostic.GenerateEventTrace(action.Name);

                // TriggeredTopic carries the concrete topic from the envelope, while
                // TriggeredTopicSchema keeps the declared pattern, so the script sees both.
                var lotGlobals = new LOTGlobals("ActionScript", null, null, action.Topic, "", "", default(Guid), "")
                {
                    ActionName = action.Name,
                    TriggeredTopic = topic,
                    TriggeredPayload = payload,
                    TriggeredTopicSchema = action.Topic,
                    Guid = runTraceGuid,
                    ClientId = "",
                };

                // The outcome below is read from the recorded trace, not from a return value.
                script.RunModelOrAction(lotGlobals);

                var traceJson = ActionTracer.GetRecentTrace(runTraceGuid);
                result.Success = true;
                result.EntityName = action.Name;

                // With no trace recorded, the run is still reported as successful, using the same
                // JSON fields as the traced case so clients read one shape.
                if (traceJson == null)
                {
                    result.Message = JsonSerializer.Serialize(new
                    {
                        Message = "Action '" + action.Name + "' executed, but no trace was captured.",
                        Action = action.Name,
                        Guid = runTraceGuid.ToString(),
                        Result = "no_trace_captured",
                        Kind = (object)null,
                        Published = Array.Empty<TracePublishRecord>(),
                        DurationMs = 0L,
                        Error = (string)null
                    });
                    return result;
                }

                using var traceDoc = JsonDocument.Parse(traceJson);
                var root = traceDoc.RootElement;
                // Only a result field equal to success counts as success; a missing field or any
                // other value is reported as an error. The error text is taken only when it is a
                // string.
                var succeeded = root.TryGetProperty("result", out var resultProp) && resultProp.GetString() == "success";
                var errorText = root.TryGetProperty("error", out var errProp) && errProp.ValueKind == JsonValueKind.String
                    ? errProp.GetString()
                    : null;
                // timing.durationMs and published are read with GetProperty, which throws if they
                // are missing. The exception passes through the finally to RunAction's catch,
                // which reports an unexpected error.
                var durationMs = root.GetProperty("timing").GetProperty("durationMs").GetInt64();
                // Clone copies the published array out of traceDoc, which is disposed when this
                // scope ends.
                result.Message = JsonSerializer.Serialize(new
                {
                    Message = succeeded ? "Action '" + action.Name + "' executed successfully." : "Action '" + action.Name + "' executed with an error.",
                    Action = action.Name,
                    Guid = runTraceGuid.ToString(),
                    Result = succeeded ? "success" : "error",
                    Kind = (object)null,
                    Published = root.GetProperty("published").Clone(),
                    DurationMs = durationMs,
                    Error = errorText
                });
                return result;
            }
            finally
            {
                ActionTracer.ReleaseForceArm(action.Name);
            }
        }

        /// <summary>
        /// Runs an action for the Visu invoke path (HTTP or MQTT private topic). Separate from the
        /// operator <c>RUN ACTION</c> path: named INPUT parameters and a synthetic invoke topic.
        /// </summary>
        public static CommandResult RunActionFromVisuInvoke(string actionName, string payload, string clientId)
        {
            // Dashboard invoke path. After the same name and disabled checks as RunAction, a
            // callable action runs through a generated wrapper with the parsed parameters and
            // client id. A CALLED action is dispatched as a custom event with an invocation
            // context, and any other trigger is refused.
            var result = new CommandResult();

            try
            {
                // The null-conditional Trim lets a null name reach the empty-name check instead of
                // throwing.
                actionName = actionName?.Trim();

                if (string.IsNullOrWhiteSpace(actionName))
                {
                    result.Success = false;
                    result.Message = "Action name cannot be empty or whitespace.";
                    return result;
                }

                var action = FindAction(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                if (action == null)
                {
                    result.Success = false;
                    result.Message = "Action '" + actionName + "' not found.";
                    return result;
                }

                if (action.Disabled)
                {
                    result.Success = false;
                    result.Message = LotDisableDirective.DisabledActionMessage(action.Name);
                    return result;
                }

                // Unlike the operator path, the payload is not checked to be a JSON object; it
                // goes straight to ParseJsonParameters, and _sessionId is removed as reserved.
                var parameters = VisuInteractionHandler.ParseJsonParameters(payload);
                parameters.Remove("_sessionId");

                // Callable actions take the wrapper path with the caller's client id, whereas the
                // operator path passes an empty one.
                if (action.IsCallable)
                {
                    return InvokeCallableFromVisu(action, parameters, clientId, payload);
                }

                // Topic, time and other non-CALLED triggers are refused here, because they run
                // through their own triggers.
                if (action.Trigger != LOT.triggerType.CALLED)
                {
                    result.Success = false;
                    result.Message = "Action '" + actionName + "' is topic-triggered; use PUBLISH TOPIC or publish to its trigger topic.";
                    return result;
                }

                // CALLED actions are invoked via the custom-event path.
                var invokeTopic = "$SYS/Calrorel/Actions/" + actionName + "/Invoke";
                // The context carries the parameters, the caller's client id (empty when null), a
                // per-action invoke topic, and the raw payload, which defaults to {} when blank.
                var context = new ActionInvocationContext
                {
                    Parameters = parameters,
                    ClientId = clientId ?? "",
                    InvokeTopic = invokeTopic,
                    PayloadJson = string.IsNullOrWhiteSpace(payload) ? "{}" : payload
                };
                // The result is set as soon as DispatchCustomEvent returns without throwing, and
                // no trace Guid is included.
                EventController.DispatchCustomEvent(actionName, context);

                result.Success = true;
                result.Message = "Action '" + actionName + "' was invoked successfully.";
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

        /// <summary>
        /// Generates C# that calls the callable with the given parameters, wraps it in a throwaway
        /// LOTScript, and runs it with globals carrying the parameters, raw payload and a
        /// per-action invoke topic. A new trace is opened for the run and ended after it returns,
        /// and its Guid is returned in the JSON message.
        /// </summary>
        private static CommandResult InvokeCallableFromVisu(ActionNode action, Dictionary<string, object> parameters, string clientId, string payload)
        {
            var result = new CommandResult();

            try
            {
                var generator = new CSharpGenerator();
                var csharpCode = generator.GenerateVisuCallableInvocation(action.Name, parameters);

                // Create a temporary script from the generated code
                var tempScriptName = $"VisuInvoke_{action.Name}_{Guid.NewGuid():N}";
                // The :N format writes the Guid as 32 hex digits without hyphens, so each
                // invocation gets its own script name.
                var tempScript = new LOTScript(tempScriptName, csharpCode);

                // Synthetic invoke topic for this action
                var invokeTopic = "$SYS/Calrorel/Actions/" + action.Name + "/Invoke";

                // Execute the temporary script (this will run the callable with parameters).
                var lotGlobals = new LOTGlobals("ActionScript", null, null, null, "", "", default(Guid), clientId ?? "")
                {
                    ActionName = action.Name,
                    Guid = Diagnostic.GenerateEventTrace(action.Name),
                    InvocationParameters = parameters,
                    InvocationPayload = payload ?? "{}",
                    TriggeredTopic = invokeTopic
                };

                ScriptManager.BindSessionPrincipal(lotGlobals, clientId);

                tempScript.RunModelOrAction(lotGlobals);

                Diagnostic.EndEventTrace(lotGlobals.Guid);

                result.Success = true;
                result.Message = JsonSerializer.Serialize(
                    new { Message = "Callable action '" + action.Name + "' was invoked successfully.", Action = action.Name, Guid = lotGlobals.Guid.ToString() });
                return result;
            }
            catch (Exception ex)
            {
                // Generation and run failures return the exception text in a new result; the
                // caller's result object is not reused, so EntityName stays unset on this path.
                result.Success = false;
                result.Message = "Failed to invoke callable action '" + action.Name + "': " + ex.Message;
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Disables or enables an action by flipping its disable directive and re-adding
        /// its definition.
        /// </summary>
        public static CommandResult DisableAction(string actionName) => SetActionDisabled(actionName?.Trim(), true);
        /// <summary>
        /// Both entry points trim the name; a null name stays null and ends in the not-found
        /// result.
        /// </summary>
        public static CommandResult EnableAction(string actionName) => SetActionDisabled(actionName?.Trim(), false);

        private static CommandResult SetActionDisabled(string? name, bool disabled)
        {
            // Route-event nodes are excluded, so only user actions can be toggled, and the name is
            // matched ignoring case.
            var action = string.IsNullOrEmpty(name) ? null
                : FindAction(a => !a.IsRouteEvent && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            // An action with no stored original code is reported as not found, since there would
            // be no fallback text to rewrite.
            if (action == null || string.IsNullOrWhiteSpace(action.OriginalCode))
            {
                var nf = new CommandResult { Success = false, Message = "Action '" + name + "' not found." };
                nf.Errors.Add(nf.Message); return nf;
            }
            // Asking for the state the action already has succeeds without touching the file or
            // the registry.
            if (action.Disabled == disabled)
                return new CommandResult { Success = true, EntityName = action.Name,
                    Message = $"Action '{action.Name}' is already {(disabled ? "disabled" : "enabled")}." };
            // Prefer the file's text for this action; fall back to the registered original code.
            var sourceText = File.Exists(actionsFilePath)
                ? SplitActionsText(File.ReadAllText(actionsFilePath)).FirstOrDefault(t =>
                    string.Equals(GetActionName(t), action.Name, StringComparison.OrdinalIgnoreCase))
                : null;
            // LotDisableDirective rewrites the disable directive in the source. Passing the result
            // to AddAction then replaces both the file block and the registration, which attaches
            // or drops triggers to match. If AddAction fails, its result is returned unchanged.
            var flipped = LotDisableDirective.SetDisabled(sourceText ?? action.OriginalCode, disabled);
            var result = AddAction(flipped);
            if (result.Success)
            {
                result.Message = $"Action '{action.Name}' {(disabled ? "disabled" : "enabled")}.";
                result.EntityName = action.Name;
                // The rewritten source is returned so the caller can show the new definition.
                result.EntitySource = flipped;
            }
            return result;
        }

        /// <summary>
        /// Removes an action from the broker by name.
        /// </summary>
        /// <param name="actionName">Name of the action to remove</param>
        /// <returns>Result of the operation</returns>
        public static CommandResult RemoveAction(string actionName)
        {
            // Deletes every file block with the given name, ignoring case and surrounding spaces.
            // It then rebuilds the whole registry from the file, as ReloadActions does, and
            // retracts the action's system topics.
            var result = new CommandResult();

            try
            {
                // A null name throws here and is reported through the catch as an unexpected
                // error; a missing actions file is handled the same way on the next line.
                actionName = actionName.Trim();

                // Read existing actions from file
                var existingContent = File.ReadAllText(actionsFilePath);
                var actionBlocks = SplitActionsText(existingContent);

                // Find and remove the action (case-insensitive match)
                // Also removes duplicates — cleans up previously corrupted files
                var blocksToRemove = actionBlocks
                    .Where(text => string.Equals(GetActionName(text)?.Trim(), actionName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (blocksToRemove.Count > 0)
                {
                    foreach (var block in blocksToRemove)
                        actionBlocks.Remove(block);

                    var newActionsText = string.Join(Environment.NewLine, actionBlocks);
                    File.WriteAllText(actionsFilePath, newActionsText);

                    // Reload actions to update in-memory structures
                    ClearEventRegistrations();
                    // The node list is cleared including route events, so RouteHandler.Initialize
                    // runs again before the file is reloaded.
                    ClearActionNodes();
                    CompiledActionScripts.Clear();
                    RouteHandler.Initialize();
                    LoadActionsFromFile(actionsFilePath);
                    RegisterActionsToEvents();
                    ScriptManager.RebuildTopicRoutingMap();
                    // Retracts the base system topic and its Description and Error subtopics,
                    // using the trimmed name as given rather than the stored casing.
                    EntitySysTopics.Retract("Actions", actionName);
                    EntitySysTopics.Retract("Actions", actionName + "/Description");
                    EntitySysTopics.Retract("Actions", actionName + "/Error");

                    result.Success = true;
                    result.EntityName = actionName;
                    // The count shows duplicate definitions: two blocks named Pump produce a
                    // message saying 2 duplicate definitions were cleaned up.
                    result.Message = blocksToRemove.Count > 1
                        ? $"Action '{actionName}' removed successfully ({blocksToRemove.Count} duplicate definitions cleaned up)."
                        : "Action '" + actionName + "' removed successfully.";
                    return result;
                }
                else
                {
                    result.Success = false;
                    result.Message = "Action '" + actionName + "' not found.";
                    return result;
                }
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
        /// Clears every registration EventController holds, route triggers included. That is why
        /// each caller re-initializes routes and re-registers actions right after.
        /// </summary>
        private static void ClearEventRegistrations()
        {
            EventController.ClearAllEvents();
        }

        /// <summary>
        /// Removes all actions from the broker. Actions owned by a Thing are kept and reported
        /// in a warning; the others are then removed one by one.
        /// </summary>
        public static CommandResult RemoveAllActions()
        {
            // If any action is owned by a Thing, the removable ones are deleted one at a time
            // through RemoveAction, each doing a full reload, and the owned ones are listed in a
            // warning. Otherwise the file is emptied and the registry is rebuilt once.
            var result = new CommandResult();

            // Route events and nameless nodes are excluded before partitioning, and
            // ThingOwnedChildGuard decides ownership by action name.
            var (removableActions, thingOwnedActions) = TalroTix.Things.ThingOwnedChildGuard.Partition(
                SnapshotActions().Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name)).ToList(),
                TalroTix.Things.ThingClauseKind.Action, a => a.Name);
            if (thingOwnedActions.Count > 0)
            {
                foreach (var a in removableActions)
                {
                    var r = RemoveAction(a.Name);
                    if (!r.Success) result.Errors.Add(r.Message);
                }
                var act_note = TalroTix.Things.ThingOwnedChildGuard.SkippedNote(
                    "action(s)", thingOwnedActions.Select(a => a.Name).ToList());
                result.Warnings.Add(act_note);
                // Success requires every individual removal to succeed. Failure messages are
                // joined into the message next to the skipped-action note.
                result.Success = result.Errors.Count == 0;
                result.Message = result.Success
                    ? "All actions removed successfully. " + act_note
                    : "Failed to remove all actions. " + string.Join(" ", result.Errors) + " " + act_note;
                return result;
            }

            try
            {
                // Names are captured before the file is cleared, because after the rebuild the
                // registry no longer holds them and their system topics still need retracting.
                var actionNamesToClear = SnapshotActions()
                    .Where(a => !a.IsRouteEvent && !string.IsNullOrWhiteSpace(a.Name))
                    .Select(a => a.Name)
                    .ToList();

                // Clear the actions file
                File.WriteAllText(actionsFilePath, string.Empty);

                // Reload actions to update in-memory structures
                ClearEventRegistrations();
                ClearActionNodes();
                CompiledActionScripts.Clear();
                RouteHandler.Initialize();
                // Reloading the now-empty file registers no user actions but still retries and
                // cleans up pending items in DependencyManager.
                LoadActionsFromFile(actionsFilePath);
                RegisterActionsToEvents();
                ScriptManager.RebuildTopicRoutingMap();
                // Retract the per-action system topics
                foreach (var deletedAction in actionNamesToClear)
                {
                    EntitySysTopics.Retract("Actions", deletedAction);
                    EntitySysTopics.Retract("Actions", deletedAction + "/Description");
                    EntitySysTopics.Retract("Actions", deletedAction + "/Error");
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

        // Helper method to extract action name from action text
        private static string GetActionName(string actionText)
        {
            // Thin wrapper, so that file editing matches blocks by the same name extraction that
            // ParseActions uses.
            return DependencyExtractor.ExtractActionName(actionText);
        }

        public static void RegisterAllActionsToEvents()
        {
            RegisterActionsToEvents();
        }


        /// <summary>
        /// Walks a snapshot of the list, so registration runs without holding ActionsSync. Callable
        /// and disabled actions are skipped and client lifecycle triggers are left alone. CALLED
        /// becomes a custom event, topic triggers become topic events, time-based triggers go to a
        /// scheduler, and unknown triggers are logged as warnings.
        /// </summary>
        private static void RegisterActionsToEvents()
        {
            foreach (var action in SnapshotActions())
            {
                // Callable actions are not event-driven; they run only via JOB command.
                // Disabled actions receive no triggers.
                if (action.IsCallable || action.Disabled)
                {
                    continue;
                }

                switch (action.Trigger)
                {
                    // Information-entity lifecycle clauses, not MQTT dispatch triggers.
                    case LOT.triggerType.CLIENT_CONNECT:
                    case LOT.triggerType.CLIENT_DISCONNECT:
                    case LOT.triggerType.CLIENT_SUBSCRIBE:
                        break;
                    case LOT.triggerType.CALLED:
                        EventController.RegisterCustomEvent(action.Name, action);
                        break;
                    case LOT.triggerType.TOPIC_PUBLISH:
                    case LOT.triggerType.TOPIC_PUBLISH_CHANGED:
                        EventController.RegisterTopicEvent(action.Topic, action);
                        break;
                    case LOT.triggerType.CYCLIC:
                        // Same split as for a single action: a millisecond schedule goes to the
                        // millisecond timer, and everything else goes to the regular one.
                        if (EventController.IsMsSchedule(action.TriggerCondition))
                            EventController.RegisterMsTimeEvent(action.TriggerCondition, action);
                        else
                            EventController.RegisterTimeEvent(action.TriggerCondition, action);
                        break;
                    case LOT.triggerType.DATE_TIME:
                        EventController.RegisterTimeEvent(action.TriggerCondition, action);
                        break;
                    case LOT.triggerType.ROUTE_TIME_TRIGGER:
                        EventController.RegisterTimeEvent(action.TriggerCondition, action);
                        break;
                    case LOT.triggerType.ROUTE_QUERY_TRIGGER:
                        EventController.RegisterTopicEvent(action.Topic, action);
                        break;
                    default:
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RegisterActionsToEvents), "Unknown trigger type for action: " + action.Name, "ActionName: {ActionName}", new object[] { action.Name });
                        break;
                }
            }
        }


        // Executes OnStart actions once the broker application has started.
        public static void RunStartupActionsIfBrokerReady()
        {
            // Guard for callers that may run early; before MarkBrokerApplicationStarted nothing
            // runs.
            if (_brokerApplicationStarted)
            {
                RunStartupActions();
            }
        }
  
  
         
        /// <summary>
        /// Runs each enabled OnStart action once, in snapshot order. An error in one action is
        /// logged inside RunSingleStartupAction and does not stop the others; the outer catch
        /// covers a failure while building the list.
        /// </summary>
        public static void RunStartupActions()
        {
            // Nothing starts locally while clustering is active or starting.
            if (ClusterMode.IsActiveOrStarting) return;
            try
            {
                var startupActions = SnapshotActions()
                    .Where(a => a.TriggerType == ActionTriggerType.OnStart && !a.Disabled)
                    .ToList();
                
                foreach (var action in startupActions)
                {
                    RunSingleStartupAction(action.Name);
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RunStartupActions), 
                    "Exception in RunStartupActions", "Exception: {Exception}", new object[] { ex.Message });
                return;
            }
        }

        /// <summary>
        /// Public wrapper without the broker-started or cluster checks, so the caller decides when
        /// running is allowed.
        /// </summary>
        public static void RunStartupAction(string actionName) 
        {
            RunSingleStartupAction(actionName);
        }

        /// <summary>
        /// Runs one startup action through RunAction, so it gets the same lookup, disabled and
        /// compiled-script checks. The name is the whole argument, so anything after its first
        /// whitespace would be treated as a payload. Failures are logged, never thrown.
        /// </summary>
        private static void RunSingleStartupAction(string actionName)
        {
            try
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RunStartupActions), 
                    "Executing startup action: " + actionName, "ActionName: {ActionName}", new object[] { actionName });

                var result = RunAction(actionName);
                if (!result.Success)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RunStartupActions), 
                        "Failed to execute startup action: " + actionName, "ActionName: {ActionName}", new object[] { actionName });
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RunStartupActions), 
                    "Exception executing startup action: " + actionName, "ActionName: {ActionName}", new object[] { actionName });
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RunStartupActions), 
                    "Exception details: " + ex.Message, "ActionName: {ActionName}", new object[] { actionName });
            }
        }
    }
}
