/*
 * Holds model and action definitions that name models not yet registered, and retries them when
 * asked. Callers park items with AddPendingModel or AddPendingAction. ProcessPendingItems later
 * re-checks each item's missing names against ModelHandler.SnapshotModels, then parses, validates
 * and registers the ones now satisfied and rebuilds topic routing. Models are handled before
 * actions in each pass, so an action can be released by a model registered moments earlier in the
 * same call. Both waiting lists are static shared state guarded by one lock; CleanupStaleItems
 * drops items past a given age, and GetPendingStatus and its command wrapper report what is still
 * waiting.
 */
using System.Collections.Concurrent;
using System.Text;
using TalroTix.Commands;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.LOT.Validation;
using TalroTix.Station;

namespace TalroTix.Models
{
    /// <summary>
    /// Manages dependencies between models and actions, handling out-of-order deployments.
    ///
    /// PURPOSE:
    /// - When a model depends on another model that hasn't been deployed yet, hold it
    /// - When an action depends on a model that hasn't been deployed yet, hold it
    /// - Retry processing held items when new models/dependencies are deployed
    /// </summary>
    public static class DependencyManager
    {
        /// <summary>
        /// Stored on each PendingItem to record which list it came from; the status report writes
        /// the type as its own string literals rather than reading this value.
        /// </summary>
        public enum ItemType
        {
            Model,
            Action
        }

        // Holding areas for items with unresolved dependencies
        private static readonly List<PendingItem> PendingModels = new List<PendingItem>();
        /// <summary>
        /// Models and actions wait in separate lists because models must be retried first: an
        /// action can only be released once the models it names are registered.
        /// </summary>
        private static readonly List<PendingItem> PendingActions = new List<PendingItem>();

        /// <summary>
        /// Guards both waiting lists and every item in them; every public method takes it, directly
        /// or through GetPendingStatus, so a processing pass never overlaps an add or a cleanup.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Adds a model to the pending queue because its dependencies are missing
        /// </summary>
        public static void AddPendingModel(string modelText, string modelName, List<string> missingDependencies)
        {
            // An item with no missing dependencies is never parked, and nothing is logged for it,
            // so the caller must deploy it directly; blank text is also ignored.
            if (string.IsNullOrWhiteSpace(modelText) || missingDependencies == null || !missingDependencies.Any())
                return;

            // The lookup, the update and the add happen under one lock, so two submissions with
            // the same name cannot both add an entry.
            lock (_lockObject)
            {
                // Check if already pending
                var existing = PendingModels.FirstOrDefault(p => p.ItemName == modelName);
                if (existing != null)
                {
                    // A resubmission under the same name replaces text and dependencies in place
                    // and restarts the age clock used by CleanupStaleItems, but keeps
                    // ProcessAttempts, so the attempt count covers every version.
                    existing.ItemText = modelText; // Update with latest version
                    // The caller's list instance is stored, not a copy; processing later swaps in
                    // a new list rather than editing this one, so the caller's list is not changed
                    // by this class.
                    existing.MissingDependencies = missingDependencies;
                    existing.AddedTimestamp = DateTime.UtcNow;
                }
                else
                {
                    // The constructor stamps the current UTC time and a zero attempt count.
                    var pendingItem = new PendingItem(modelText, modelName, ItemType.Model, missingDependencies);
                    PendingModels.Add(pendingItem);
                }

                // Logged as a warning with a failed outcome on every call, including updates to an
                // item that was already pending.
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "DependencyManager",
                    $"Model '{modelName}' depends on missing dependencies: {string.Join(", ", missingDependencies)}. Holding for later processing.",
                    $"ModelName: {modelName}, Dependencies: {string.Join(", ", missingDependencies)}"
                );
            }
        }

        /// <summary>
        /// Adds an action to the pending queue because its model dependencies are missing
        /// </summary>
        public static void AddPendingAction(string actionText, string actionName, List<string> missingModels)
        {
            // Same rules as for models: actions with no missing models or blank text are not held,
            // and the caller must deploy them itself.
            if (string.IsNullOrWhiteSpace(actionText) || missingModels == null || !missingModels.Any())
                return;

            // Actions are keyed by name the same way, so the latest submission of an action
            // replaces the earlier one and its age clock restarts.
            lock (_lockObject)
            {
                // Check if already pending
                var existing = PendingActions.FirstOrDefault(p => p.ItemName == actionName);
                if (existing != null)
                {
                    existing.ItemText = actionText;
                    existing.MissingDependencies = missingModels;
                    existing.AddedTimestamp = DateTime.UtcNow;
                }
                else
                {
                    var pendingItem = new PendingItem(actionText, actionName, ItemType.Action, missingModels);
                    PendingActions.Add(pendingItem);
                }

                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "DependencyManager",
                    $"Action '{actionName}' depends on missing models: {string.Join(", ", missingModels)}. Holding for later processing.",
                    $"ActionName: {actionName}, Models: {string.Join(", ", missingModels)}"
                );
            }
        }

        /// <summary>
        /// Tries to process pending models and actions now that new dependencies may be available
        /// </summary>
        public static void ProcessPendingItems()
        {
            // The whole pass runs under the lock, including the recursive call at the end; C#
            // locks are re-entrant for the owning thread, so that call does not deadlock.
            lock (_lockObject)
            {
                var processedModels = new List<PendingItem>();
                var processedActions = new List<PendingItem>();
                // Set only when a model is really registered, not merely found ready, and it
                // decides whether another pass is worth running.
                bool modelRegistered = false;

                // Process pending models
                foreach (var pendingModel in PendingModels.ToList())
                {
                    // Counted for every item looked at, whether or not it becomes ready; the count
                    // is only reported by the status methods.
                    pendingModel.ProcessAttempts++;

                    // Check if dependencies are now available
                    var stillMissing = pendingModel.MissingDependencies
                        .Where(dep => !ModelHandler.SnapshotModels().Any(m => m.Name == dep))
                        .ToList();

                    // Names are compared with exact, case-sensitive string equality against the
                    // registered model names. For example, a model waiting on B and C after only B
                    // is registered keeps [C]; once C appears the list is empty and the model
                    // moves on.
                    if (!stillMissing.Any())
                    {
                        processedModels.Add(pendingModel);
                    }
                    else
                    {
                        // Shrinking the list means the status report shows only what is still
                        // absent.
                        pendingModel.MissingDependencies = stillMissing; // Update list
                    }
                }

                // Process models with now-available dependencies
                foreach (var pendingModel in processedModels)
                {
                    // A failure for one model is logged and the loop goes on with the rest; the
                    // failed model stays in PendingModels and is tried again on the next call.
                    try
                    {
                        // Parse and register the model
                        var modelLexer = new Lexer();
                        var modelTokens = modelLexer.Tokenize(pendingModel.ItemText);
                        var modelParser = new ASTParser(modelTokens);
                        // Items are re-parsed from their stored text on each attempt, so the
                        // registered node reflects the latest submission.
                        var modelScript = modelParser.Parse(pendingModel.ItemText, ParseType.Model);

                        // If the parsed script is not a ModelProvider, nothing is registered or
                        // removed, and the item stays pending with an empty missing list.
                        if (modelScript.RunActions is ModelProvider modelNode)
                        {
                            // Compile to check semantic errors before registration
                            if (modelNode.FetchClauses != null && modelNode.FetchClauses.Count > 0)
                            {
                                // Each fetch clause is logged as an error, using the message built
                                // by LotLint from the connection name and its resolved route type.
                                foreach (var fc in modelNode.FetchClauses)
                                {
                                    var definedType = ModelHandler.ResolveDefinedRouteType(fc.ConnectionName);
                                    var message = LotLint.FetchNotImplementedMessage(fc.ConnectionName, definedType);
                                    Logger.LogEventAsync(
                                        Logger.Level.Error,
                                        Logger.Outcome.Fail,
                                        "DependencyManager",
                                        message,
                                        "ModelName: {ModelName}",
                                        pendingModel.ItemName
                                    );
                                }

                                // A model with fetch clauses is dropped from the waiting list
                                // without being registered, so later passes will not retry it.
                                PendingModels.Remove(pendingModel);
                                continue;
                            }

                            // A non-null result is an error text; the model is then logged and
                            // dropped without registration, the same as in the fetch-clause case.
                            var semanticError = ModelConstraintDeploy.ValidateAndCompile(modelNode);
                            if (semanticError != null)
                            {
                                Logger.LogEventAsync(
                                    Logger.Level.Error,
                                    Logger.Outcome.Fail,
                                    "DependencyManager",
                                    semanticError,
                                    "ModelName: {ModelName}",
                                    pendingModel.ItemName
                                );
                                PendingModels.Remove(pendingModel);
                                continue;
                            }

                            var cGenerator = new CSharpGenerator();
                            // Code generation runs before the branch, so a generation exception
                            // goes to the catch and leaves the model pending, even for a declared
                            // model whose branch does not use the code.
                            var csharpCode = cGenerator.Generate(modelScript.RunActions);

                            if (modelNode.IsDeclaredModel)
                            {
                                // Declared models get their node and fetch definitions registered
                                // but no compiled script entry.
                                ModelHandler.ReplaceOrAddModelNode(modelNode);
                                ModelHandler.RegisterModelFetchDefinitions(modelNode.Name ?? "UnknownModel", modelNode.FetchClauses);
                            }
                            else
                            {
                                // A model with no name is stored under the fallback key, so
                                // several unnamed models would share and overwrite one entry.
                                var modelLOTScript = new LOTScript(modelNode.Name ?? "UnknownModel", csharpCode);
                                modelNode.DependentTopics = ScriptManager.CollectDependentTopics(modelNode);

                                ModelHandler.ReplaceOrAddModelNode(modelNode);
                                // Assigning by key replaces any script already compiled under this
                                // name.
                                ModelHandler.CompiledModelScripts[modelNode.Name ?? "UnknownModel"] = modelLOTScript;
                                ModelHandler.RegisterModelFetchDefinitions(modelNode.Name ?? "UnknownModel", modelNode.FetchClauses);
                            }

                            // Removing from the live list is safe here because both loops iterate
                            // over other lists, the ToList copy or processedModels.
                            PendingModels.Remove(pendingModel);
                            modelRegistered = true;

                            Logger.LogEventAsync(
                                Logger.Level.Information,
                                Logger.Outcome.Success,
                                "DependencyManager",
                                $"Successfully processed pending model '{pendingModel.ItemName}' after dependencies became available.",
                                $"ModelName: {pendingModel.ItemName}"
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "DependencyManager",
                            $"Failed to process pending model '{pendingModel.ItemName}': {ex.Message}",
                            $"ModelName: {pendingModel.ItemName}, Error: {ex.Message}"
                        );
                    }
                }

                // Process pending actions
                foreach (var pendingAction in PendingActions.ToList())
                {
                    // Actions are checked only after the model loop, so models registered above
                    // already count as present here.
                    pendingAction.ProcessAttempts++;

                    // Check if referenced models are now available
                    var stillMissing = pendingAction.MissingDependencies
                        .Where(modelName => !ModelHandler.SnapshotModels().Any(m => m.Name == modelName))
                        .ToList();

                    if (!stillMissing.Any())
                    {
                        processedActions.Add(pendingAction);
                    }
                    else
                    {
                        pendingAction.MissingDependencies = stillMissing; // Update list
                    }
                }

                // Process actions with now-available models
                foreach (var pendingAction in processedActions)
                {
                    // As with models, a failed action is logged, stays pending, and is retried on
                    // the next call.
                    try
                    {
                        // Parse and register the action
                        var actionLexer = new Lexer();
                        var actionTokens = actionLexer.Tokenize(pendingAction.ItemText);
                        var actionParser = new ASTParser(actionTokens);
                        var actionScript = actionParser.Parse(pendingAction.ItemText, ParseType.Action);

                        // A script that does not parse to an ActionNode is neither registered nor
                        // removed and stays pending.
                        if (actionScript.RunActions is ActionNode actionNode)
                        {
                            var cGenerator = new CSharpGenerator();
                            var csharpCode = cGenerator.Generate(actionScript.RunActions);
                            var actionLOTScript = new LOTScript(actionNode.Name ?? "UnknownAction", csharpCode);

                            // Topics are collected from the parsed root, which is the same object
                            // as actionNode.
                            actionNode.DependentTopics = ScriptManager.CollectDependentTopics(actionScript.RunActions);

                            ActionHandler.AddActionNode(actionNode);
                            // A script already stored under this name is replaced with the new one.
                            ActionHandler.CompiledActionScripts[actionNode.Name ?? "UnknownAction"] = actionLOTScript;

                            // Only actions that reached registration leave the waiting list.
                            PendingActions.Remove(pendingAction);

                            Logger.LogEventAsync(
                                Logger.Level.Information,
                                Logger.Outcome.Success,
                                "DependencyManager",
                                $"Successfully processed pending action '{pendingAction.ItemName}' after dependencies became available.",
                                $"ActionName: {pendingAction.ItemName}"
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "DependencyManager",
                            $"Failed to process pending action '{pendingAction.ItemName}': {ex.Message}",
                            $"ActionName: {pendingAction.ItemName}, Error: {ex.Message}"
                        );
                    }
                }

                // If we processed anything, rebuild routing maps
                if (processedModels.Any() || processedActions.Any())
                {
                    // Routing is rebuilt once per pass rather than once per item; it also runs
                    // when a ready item failed later, because both lists count items that became
                    // ready, not items registered.
                    ScriptManager.RebuildTopicRoutingMap();
                    ScriptManager.RegisterTopics();
                }

                // A model registered in this pass may satisfy other pending models checked earlier.
                if (modelRegistered && PendingModels.Any())
                {
                    // Each repeat pass only happens after at least one model left PendingModels,
                    // so the list shrinks every time and the recursion ends. For example, with C
                    // waiting on B and B waiting on A, deploying A lets the first pass register B,
                    // and the repeat pass registers C.
                    ProcessPendingItems();
                }
            }
        }

        /// <summary>
        /// Removes pending items that have been waiting too long (cleanup)
        /// </summary>
        public static int CleanupStaleItems(TimeSpan maxAge)
        {
            // One timestamp is taken for the whole sweep, so models and actions are judged against
            // the same moment.
            lock (_lockObject)
            {
                var now = DateTime.UtcNow;
                int removed = 0;

                // Remove stale pending models
                var stalePendingModels = PendingModels.Where(p => (now - p.AddedTimestamp) > maxAge).ToList();
                // Stale items are gathered into a separate list first, because removing from
                // PendingModels while enumerating it would throw.
                foreach (var stale in stalePendingModels)
                {
                    PendingModels.Remove(stale);
                    removed++;

                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Discarded stale pending model '{stale.ItemName}' after {maxAge.TotalMinutes} minutes. Missing dependencies: {string.Join(", ", stale.MissingDependencies)}",
                        $"ModelName: {stale.ItemName}, Dependencies: {string.Join(", ", stale.MissingDependencies)}"
                    );
                }

                // Remove stale pending actions
                var stalePendingActions = PendingActions.Where(p => (now - p.AddedTimestamp) > maxAge).ToList();
                foreach (var stale in stalePendingActions)
                {
                    PendingActions.Remove(stale);
                    removed++;

                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Discarded stale pending action '{stale.ItemName}' after {maxAge.TotalMinutes} minutes. Missing dependencies: {string.Join(", ", stale.MissingDependencies)}",
                        $"ActionName: {stale.ItemName}, Dependencies: {string.Join(", ", stale.MissingDependencies)}"
                    );
                }

                // The count covers models and actions together; zero means nothing was old enough.
                return removed;
            }
        }

        /// <summary>
        /// Gets information about pending items
        /// </summary>
        public static PendingStatus GetPendingStatus()
        {
            lock (_lockObject)
            {
                // Both counts and the item details are read under one lock, so they describe the
                // same moment.
                var status = new PendingStatus
                {
                    PendingModelsCount = PendingModels.Count,
                    PendingActionsCount = PendingActions.Count
                };

                // Models are listed before actions, and each keeps the order in which it was first
                // added.
                foreach (var pending in PendingModels)
                {
                    status.PendingItems.Add(new PendingItemInfo
                    {
                        Name = pending.ItemName,
                        Type = "Model",
                        MissingDependencies = pending.MissingDependencies,
                        AddedTimestamp = pending.AddedTimestamp,
                        ProcessAttempts = pending.ProcessAttempts
                    });
                }

                foreach (var pending in PendingActions)
                {
                    status.PendingItems.Add(new PendingItemInfo
                    {
                        Name = pending.ItemName,
                        Type = "Action",
                        MissingDependencies = pending.MissingDependencies,
                        AddedTimestamp = pending.AddedTimestamp,
                        ProcessAttempts = pending.ProcessAttempts
                    });
                }

                return status;
            }
        }

        /// <summary>
        /// Clears all pending items (for testing/debugging)
        /// </summary>
        public static void ClearAllPending()
        {
            lock (_lockObject)
            {
                // Items are discarded without logging and without registering anything.
                PendingModels.Clear();
                PendingActions.Clear();
            }
        }

        /// <summary>
        /// Gets the pending status details in a formatted, human-readable string.
        /// This is the command handler wrapper with the correct signature.
        /// </summary>
        public static CommandResult GetPendingStatusCommand(string argument)
        {
            var result = new CommandResult();

            try
            {
                // GetPendingStatus takes the lock itself, so this wrapper needs none and formats
                // its text outside it.
                var status = GetPendingStatus();

                // When nothing is waiting, a short fixed message is returned instead of the full
                // report.
                if (status.PendingModelsCount == 0 && status.PendingActionsCount == 0)
                {
                    result.Success = true;
                    result.Message = "No pending models or actions.";
                    return result;
                }

                var sb = new StringBuilder();

                // Header
                sb.AppendLine("Pending Status:");
                sb.AppendLine($"- Models: {status.PendingModelsCount}");
                sb.AppendLine($"- Actions: {status.PendingActionsCount}");
                sb.AppendLine();

                // Details for each pending item
                if (status.PendingItems.Any())
                {
                    sb.AppendLine("Details:");
                    foreach (var item in status.PendingItems)
                    {
                        // Each item prints as a bracketed type and name, followed by indented
                        // lines for its missing names, its UTC add time and its attempt count; for
                        // example "[Model] Orders" then "Missing: Customers".
                        sb.AppendLine($"  [{item.Type}] {item.Name}");
                        sb.AppendLine($"    Missing: {string.Join(", ", item.MissingDependencies)}");
                        sb.AppendLine($"    Added: {item.AddedTimestamp:yyyy-MM-dd HH:mm:ss} UTC");
                        sb.AppendLine($"    Attempts: {item.ProcessAttempts}");
                    }
                }

                result.Success = true;
                result.Message = sb.ToString();
                return result;
            }
            catch (Exception ex)
            {
                // Any exception is turned into a failed result carrying its message rather than
                // passed on to the caller.
                result.Success = false;
                result.Message = $"Error getting pending status: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Represents an item waiting for dependency resolution
        /// </summary>
        public class PendingItem
        {
            public string ItemText { get; set; }
            public string ItemName { get; set; }
            public ItemType Type { get; set; }
            public List<string> MissingDependencies { get; set; }
            public DateTime AddedTimestamp { get; set; }
            public int ProcessAttempts { get; set; }

            public PendingItem(string itemText, string itemName, ItemType type, List<string> missingDependencies)
            {
                ItemText = itemText;
                ItemName = itemName;
                Type = type;
                // A null dependency list becomes empty, so later joins and checks never hit null.
                MissingDependencies = missingDependencies ?? new List<string>();
                // Restarted by any resubmission under the same name, so it records the latest
                // submission rather than the first.
                AddedTimestamp = DateTime.UtcNow;
                ProcessAttempts = 0;
            }
        }

        /// <summary>
        /// Status information about pending items
        /// </summary>
        public class PendingStatus
        {
            public int PendingModelsCount { get; set; }
            public int PendingActionsCount { get; set; }
            /// <summary>
            /// Starts empty so GetPendingStatus can add to it directly; it holds models first, then
            /// actions.
            /// </summary>
            public List<PendingItemInfo> PendingItems { get; set; } = new List<PendingItemInfo>();
        }

        /// <summary>
        /// Information about a single pending item
        /// </summary>
        public class PendingItemInfo
        {
            /// <summary>
            /// Defaults to empty strings and an empty list so a report built from a partly filled
            /// entry still formats without null checks.
            /// </summary>
            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public List<string> MissingDependencies { get; set; } = new List<string>();
            public DateTime AddedTimestamp { get; set; }
            public int ProcessAttempts { get; set; }
        }
    }
}
