/*
 * Holds model and action definitions that refer to models not yet registered, and compiles them
 * once those models appear. The add methods queue or refresh an entry by name, and
 * ProcessPendingItems rechecks each entry against ModelHandler.SnapshotModels. Ready entries go
 * through Lexer, ASTParser and CSharpGenerator and are registered with ModelHandler or
 * ActionHandler, after which topic routing is rebuilt. In each pass, models are handled before
 * actions, so actions are checked only after the model step has registered whatever it could.
 * CleanupStaleItems drops old entries, and GetPendingStatus and its command wrapper report what is
 * waiting.
 */
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Station;
using System.Text;

namespace TalroTix.Models;

public static class DependencyManager
{
    /// <summary>
    /// Waiting model definitions, one entry per ItemName; read and changed only while holding
    /// _lockObject.
    /// </summary>
    private static readonly List<PendingItem> PendingModels = new();
    /// <summary>
    /// Waiting action definitions, kept apart from models so every pass can finish the model step
    /// before checking actions.
    /// </summary>
    private static readonly List<PendingItem> PendingActions = new();
    /// <summary>
    /// Every public method except the command wrapper locks on this object, so additions, passes,
    /// cleanup and status reads never interleave.
    /// </summary>
    private static readonly object _lockObject = new();

    /// <summary>
    /// One queued definition: the raw source text is kept and lexed again on every attempt, so
    /// nothing parsed is cached between passes.
    /// </summary>
    public class PendingItem
    {
        public string ItemText { get; set; } = null!;
        public string ItemName { get; set; } = null!;
        public ItemType Type { get; set; }
        /// <summary>
        /// Each pass replaces this with the subset still unresolved, so it shrinks as models
        /// arrive.
        /// </summary>
        public List<string> MissingDependencies { get; set; } = null!;
        /// <summary>
        /// Reset whenever the same name is added again, so stale cleanup measures age from the
        /// latest add, not the first.
        /// </summary>
        public DateTime AddedTimestamp { get; set; }
        /// <summary>
        /// Counts passes that checked this item, whether or not it compiled; re-adding the same
        /// name leaves it unchanged.
        /// </summary>
        public int ProcessAttempts { get; set; }

        public PendingItem(string itemText, string itemName, ItemType type, List<string> missingDependencies)
        {
            ItemText = itemText;
            ItemName = itemName;
            Type = type;
            // A null list becomes empty, although both add methods return before construction when
            // the list is null or empty.
            MissingDependencies = missingDependencies ?? new List<string>();
            AddedTimestamp = DateTime.UtcNow;
            ProcessAttempts = 0;
        }
    }

    public enum ItemType
    {
        Model,
        Action
    }

    /// <summary>
    /// Queues a model only when it has a non-blank text and at least one missing dependency;
    /// otherwise it returns at once and the caller handles the model itself. A repeated name
    /// updates the existing entry in place, keeping its attempt count.
    /// </summary>
    public static void AddPendingModel(string modelText, string modelName, List<string> missingDependencies)
    {
        if (string.IsNullOrWhiteSpace(modelText) || missingDependencies == null || !missingDependencies.Any())
        {
            return; // Not pending, process normally
        }

        lock (_lockObject)
        {
            // Check if already exists
            var existing = PendingModels.FirstOrDefault(p => p.ItemName == modelName);
            if (existing != null)
            {
                // Update existing pending item
                existing.ItemText = modelText;
                existing.MissingDependencies = missingDependencies;
                existing.AddedTimestamp = DateTime.UtcNow;
            }
            else
            {
                // Add new pending item
                var pendingItem = new PendingItem(modelText, modelName, ItemType.Model, missingDependencies);
                PendingModels.Add(pendingItem);
            }

            // Logged as a warning for both new and refreshed entries; the returned task is not
            // awaited.
            Logger.LogEventAsync(
            Logger.Level.Warning,
            Logger.Outcome.Fail,
            "DependencyManager",
            $"Model '{modelName}' depends on missing dependencies: {string.Join(", ", missingDependencies)}. Holding for later processing.",
            "ModelName: " + modelName + ", Dependencies: " + string.Join(", ", missingDependencies));
        }
    }

    /// <summary>
    /// Mirrors AddPendingModel for actions, whose dependencies are model names; ItemName is matched
    /// exactly, so names differing only in case make separate entries.
    /// </summary>
    public static void AddPendingAction(string actionText, string actionName, List<string> missingModels)
    {
        if (string.IsNullOrWhiteSpace(actionText) || missingModels == null || !missingModels.Any())
        {
            return; // Not pending, process normally
        }

        lock (_lockObject)
        {
            // Check if already exists
            var existing = PendingActions.FirstOrDefault(p => p.ItemName == actionName);
            if (existing != null)
            {
                // Update existing pending item
                existing.ItemText = actionText;
                existing.MissingDependencies = missingModels;
                existing.AddedTimestamp = DateTime.UtcNow;
            }
            else
            {
                // Add new pending item
                var pendingItem = new PendingItem(actionText, actionName, ItemType.Action, missingModels);
                PendingActions.Add(pendingItem);
            }

            Logger.LogEventAsync(
            Logger.Level.Warning,
            Logger.Outcome.Fail,
            "DependencyManager",
            $"Action '{actionName}' depends on missing models: {string.Join(", ", missingModels)}. Holding for later processing.",
            "ActionName: " + actionName + ", Models: " + string.Join(", ", missingModels));
        }
    }

    /// <summary>
    /// Runs one resolution pass over both queues and recurses while newly registered models may
    /// unblock further models. An item leaves its queue only after it is compiled and registered;
    /// items that are still blocked, that fail, or that do not parse as the expected kind stay
    /// queued for later passes or for cleanup.
    /// </summary>
    public static void ProcessPendingItems()
    {
        
        lock (_lockObject)
        {
            // Process pending models
            var processedModels = new List<PendingItem>();
            bool modelRegistered = false;
            // Iterates a copy so the list can be changed later in the pass without disturbing this
            // loop.
            foreach (var pendingItem in PendingModels.ToList())
            {
                // Incremented before the check, so an item that resolves on its first pass shows
                // one attempt.
                pendingItem.ProcessAttempts++;

                // Check if dependencies are now satisfied
                var stillMissing = pendingItem.MissingDependencies
                    .Where(dep => !ModelHandler.SnapshotModels().Any(m => m.Name == dep))
                    .ToList();

                // For example, with dependencies [A, B] and only A registered, stillMissing is
                // [B]. That list is stored, and the next pass checks only B.
                if (!stillMissing.Any())
                {
                    // Dependencies satisfied, compile the model
                    processedModels.Add(pendingItem);
                }
                else
                {
                    // Update missing dependencies list for next check
                    pendingItem.MissingDependencies = stillMissing;
                }
            }

            // Process ready models
            foreach (var pendingItem in processedModels)
            {
                // A failure here is logged and the item stays queued with its last dependency
                // list, so it is tried again on every later pass.
                try
                {
                    var lexer = new Lexer();
                    var tokens = lexer.Tokenize(pendingItem.ItemText);
                    var parser = new ASTParser(tokens);
                    var parsedScript = parser.Parse(pendingItem.ItemText, ParseType.Model);

                    // If the parse does not yield a model, the item is neither removed nor logged
                    // and is seen again next pass.
                    if (parsedScript.RunActions is not ModelProvider model)
                    {
                        continue;
                    }

                    var generator = new CSharpGenerator();
                    var generatedLOTScript = generator.Generate(parsedScript.RunActions);

                    // A declared model is registered as a node only; any other model also gets its
                    // topics collected and a compiled script stored under its name.
                    if (model.IsDeclaredModel)
                    {
                        ModelHandler.AddModelNode(model);
                    }
                    else
                    {
                        var generatedScript = new LOTScript(model.Name ?? "UnknownModel", generatedLOTScript);
                        model.DependentTopics = ScriptManager.CollectDependentTopics(model);
                        ModelHandler.AddModelNode(model);
                        ModelHandler.CompiledModelScripts.Add(model.Name ?? "UnknownModel", generatedScript);
                    }

                    ModelHandler.RegisterModelFetchDefinitions(
                        model.Name ?? "UnknownModel",
                        model.FetchClauses);

                    // Removed only after every registration call has returned, so an exception
                    // earlier in the block leaves the item queued.
                    PendingModels.Remove(pendingItem);
                    // Marks that this pass added a model, which may satisfy models checked earlier
                    // in the same loop.
                    modelRegistered = true;

                    Logger.LogEventAsync(
                        Logger.Level.Information,
                        Logger.Outcome.Success,
                        "DependencyManager",
                        $"Successfully processed pending model '{pendingItem.ItemName}' after dependencies became available.",
                        "ModelName: " + pendingItem.ItemName);
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Failed to process pending model '{pendingItem.ItemName}': {ex.Message}",
                        "ModelName: " + pendingItem.ItemName + ", Error: " + ex.Message);
                }
            }

            // Process pending actions
            var processedActions = new List<PendingItem>();
            // Actions are checked after the model step, so models registered a few lines above
            // already count toward their dependencies.
            foreach (var pendingItem in PendingActions.ToList())
            {
                pendingItem.ProcessAttempts++;

                var stillMissing = pendingItem.MissingDependencies
                    .Where(modelName => !ModelHandler.SnapshotModels().Any(m => m.Name == modelName))
                    .ToList();

                if (!stillMissing.Any())
                {
                    processedActions.Add(pendingItem);
                }
                else
                {
                    pendingItem.MissingDependencies = stillMissing;
                }
            }

            foreach (var pendingItem in processedActions)
            {
                try
                {
                    var lexer = new Lexer();
                    var tokens = lexer.Tokenize(pendingItem.ItemText);
                    var parser = new ASTParser(tokens);
                    var parsedScript = parser.Parse(pendingItem.ItemText, ParseType.Action);

                    // As with models, a parse result of the wrong kind leaves the action queued
                    // without a log entry.
                    if (parsedScript.RunActions is not ActionNode action)
                    {
                        continue;
                    }

                    var generator = new CSharpGenerator();
                    var generatedLOTScript = generator.Generate(parsedScript.RunActions);
                    var generatedScript = new LOTScript(action.Name ?? "UnknownAction", generatedLOTScript);

                    // Topics are collected before the action node is added, so it is registered
                    // with its dependent topics already set.
                    action.DependentTopics = ScriptManager.CollectDependentTopics(parsedScript.RunActions);
                    ActionHandler.AddActionNode(action);
                    ActionHandler.CompiledActionScripts[action.Name ?? "UnknownAction"] = generatedScript;

                    PendingActions.Remove(pendingItem);

                    Logger.LogEventAsync(
                        Logger.Level.Information,
                        Logger.Outcome.Success,
                        "DependencyManager",
                        $"Successfully processed pending action '{pendingItem.ItemName}' after dependencies became available.",
                        "ActionName: " + pendingItem.ItemName);
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Failed to process pending action '{pendingItem.ItemName}': {ex.Message}",
                        "ActionName: " + pendingItem.ItemName + ", Error: " + ex.Message);
                }
            }

            // Tests the lists of items found ready, not those registered. A pass whose compiles
            // all failed still rebuilds routing, and a pass with nothing ready skips it.
            if (processedModels.Any() || processedActions.Any())
            {
                ScriptManager.RebuildTopicRoutingMap();
                ScriptManager.RegisterTopics();
            }

            // A model registered in this pass may satisfy other pending models checked earlier.
            if (modelRegistered && PendingModels.Any())
            {
                // Recursion is bounded: it happens only after at least one model left
                // PendingModels, so its depth is at most the number of queued models. C# lock is
                // re-entrant on the same thread, so the nested call does not deadlock. Each nested
                // pass also rechecks actions and raises their attempt counts.
                ProcessPendingItems();
            }
        }
    }

    /// <summary>
    /// Discards entries whose age since AddedTimestamp is strictly greater than maxAge. For
    /// example, with 30 minutes, an entry added 31 minutes ago goes and one added exactly 30
    /// minutes ago stays. A zero maxAge removes almost everything. Returns the number removed from
    /// both lists combined.
    /// </summary>
    public static int CleanupStaleItems(TimeSpan maxAge)
    {
        int cleanupCount = 0;

        lock (_lockObject)
        {
            // One clock reading serves both lists, so models and actions are judged against the
            // same instant.
            var now = DateTime.UtcNow;

            // Cleanup stale pending models
            var staleModels = PendingModels.Where(p => now - p.AddedTimestamp > maxAge).ToList();
            // The stale items were first copied into a list, so removing them from PendingModels
            // here does not disturb this enumeration.
            foreach (var staleModel in staleModels)
            {
                PendingModels.Remove(staleModel);
                cleanupCount++;
                
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "DependencyManager",
                    $"Discarded stale pending model '{staleModel.ItemName}' after {maxAge.TotalMinutes} minutes. Missing dependencies: {string.Join(", ", staleModel.MissingDependencies)}",
                    "ModelName: " + staleModel.ItemName + ", Dependencies: " + string.Join(", ", staleModel.MissingDependencies));
            }

            // Cleanup stale pending actions
            var staleActions = PendingActions.Where(p => now - p.AddedTimestamp > maxAge).ToList();
            foreach (var staleAction in staleActions)
            {
                PendingActions.Remove(staleAction);
                cleanupCount++;
                
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "DependencyManager",
                    $"Discarded stale pending action '{staleAction.ItemName}' after {maxAge.TotalMinutes} minutes. Missing dependencies: {string.Join(", ", staleAction.MissingDependencies)}",
                    "ActionName: " + staleAction.ItemName + ", Dependencies: " + string.Join(", ", staleAction.MissingDependencies));
            }
        }

        return cleanupCount;
    }

    /// <summary>
    /// Builds the report under the lock, listing models before actions. The counts and items come
    /// from the same moment, because nothing can change the queues while the lock is held.
    /// </summary>
    public static PendingStatus GetPendingStatus()
    {
        lock (_lockObject)
        {
            var status = new PendingStatus
            {
                PendingModelsCount = PendingModels.Count,
                PendingActionsCount = PendingActions.Count,
                PendingItems = new List<PendingItemInfo>()
            };

            foreach (var model in PendingModels)
            {
                status.PendingItems.Add(new PendingItemInfo
                {
                    Name = model.ItemName,
                    Type = "Model",
                    MissingDependencies = model.MissingDependencies,
                    AddedTimestamp = model.AddedTimestamp,
                    ProcessAttempts = model.ProcessAttempts
                });
            }

            foreach (var action in PendingActions)
            {
                status.PendingItems.Add(new PendingItemInfo
                {
                    Name = action.ItemName,
                    Type = "Action",
                    MissingDependencies = action.MissingDependencies,
                    AddedTimestamp = action.AddedTimestamp,
                    ProcessAttempts = action.ProcessAttempts
                });
            }

            return status;
        }
    }

    public static void ClearAllPending()
    {
        lock (_lockObject)
        {
            PendingModels.Clear();
            PendingActions.Clear();
        }
    }

    /// <summary>
    /// Formats GetPendingStatus as text for a command. An empty queue gives a short success
    /// message, and any exception becomes a failed result carrying the exception message instead of
    /// being thrown.
    /// </summary>
    public static CommandResult GetPendingStatusCommand(string argument)
    {
        var result = new CommandResult();

        try
        {
            var status = GetPendingStatus();

            if (status.PendingModelsCount == 0 && status.PendingActionsCount == 0)
            {
                result.Success = true;
                result.Message = "No pending models or actions.";
                return result;
            }

            var output = new StringBuilder();
            output.AppendLine($"Pending Status:");
            output.AppendLine($"- Models: {status.PendingModelsCount}");
            output.AppendLine($"- Actions: {status.PendingActionsCount}");
            output.AppendLine("");

            if (status.PendingItems.Any())
            {
                output.AppendLine("Details:");
                foreach (var item in status.PendingItems)
                {
                    output.AppendLine($"  [{item.Type}] {item.Name}");
                    output.AppendLine($"    Missing: {string.Join(", ", item.MissingDependencies)}");
                    // Timestamps come from DateTime.UtcNow when added, which is why the label says
                    // UTC.
                    output.AppendLine($"    Added: {item.AddedTimestamp:yyyy-MM-dd HH:mm:ss} UTC");
                    output.AppendLine($"    Attempts: {item.ProcessAttempts}");
                }
            }

            result.Success = true;
            result.Message = output.ToString();
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Error getting pending status: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// A detached report object, so callers can read it after the lock has been released.
    /// </summary>
    public class PendingStatus
    {
        public int PendingModelsCount { get; set; }
        public int PendingActionsCount { get; set; }
        public List<PendingItemInfo> PendingItems { get; set; } = new();
    }

    /// <summary>
    /// Type holds the string "Model" or "Action" as set in GetPendingStatus, not the ItemType enum.
    /// </summary>
    public class PendingItemInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public List<string> MissingDependencies { get; set; } = new();
        public DateTime AddedTimestamp { get; set; }
        public int ProcessAttempts { get; set; }
    }
}
