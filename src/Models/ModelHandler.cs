/*
 * Keeps the runtime's set of models in step with the models file. Definitions are read from disk,
 * split at each DEFINE MODEL keyword, ordered by dependency, parsed into ModelProvider objects
 * and, unless declared, compiled into LOT scripts. Models live in a copy-on-write list built
 * around ModelsSync, and compiled scripts and fetch definitions sit in two side dictionaries keyed
 * by model name. AddModel rewrites the file and registers one model in place, while RemoveModel
 * and RemoveAllModels rewrite the file and then clear and reload everything. Initialize must run
 * first, because every file operation uses the path it sets.
 */
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.LOT;
using TalroTix.Serialization;
using TalroTix.Station;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalroTix.Models
{

    /// <summary>
    /// All state is static, so there is one model registry per process and every caller shares it.
    /// </summary>
    public static class ModelHandler
    {
        /// <summary>Coherent snapshot of <see cref="Models"/> (copy under the shared lock).</summary>
        public static IReadOnlyList<ModelProvider> SnapshotModels() => Models.Snapshot();

        /// <summary>
        /// Passes the predicate straight to Models.Find; the callers in this class use
        /// case-insensitive name matches, unlike FindModelByName.
        /// </summary>
        public static ModelProvider FindModel(Func<ModelProvider, bool> match) => Models.Find(match);

        /// <summary>
        /// Exact, case-sensitive lookup for a model by its declared name.
        /// </summary>
        public static ModelProvider FindModelByName(string name)
        {
            // Null or empty names return null without taking a snapshot.
            if (string.IsNullOrEmpty(name)) return null;
            // Iterates a snapshot copy, so models added or removed meanwhile do not disturb the
            // loop; the match is ordinal, so "pump" does not find a model named "Pump".
            var snapshot = Models.Snapshot();
            for (int i = 0; i < snapshot.Count; i++)
            {
                if (string.Equals(snapshot[i].Name, name, StringComparison.Ordinal))
                    return snapshot[i];
            }
            return null;
        }

        /// <summary>
        /// Locks on ModelsSync, the same object handed to the list's constructor, so this add is
        /// serialised with snapshots and the other edits.
        /// </summary>
        internal static void AddModelNode(ModelProvider model)
        {
            lock (ModelsSync)
            {
                Models.Add(model);
            }
        }

        /// <summary>
        /// Hands a case-insensitive name predicate to Models.ReplaceOrAdd, so a new "PUMP" is
        /// matched against a registered "Pump".
        /// </summary>
        internal static void ReplaceOrAddModelNode(ModelProvider model)
        {
            Models.ReplaceOrAdd(m => string.Equals(m.Name, model.Name, StringComparison.OrdinalIgnoreCase), model);
        }

        /// <summary>
        /// Passes on the bool that Models.Remove returns.
        /// </summary>
        internal static bool RemoveModelNode(ModelProvider model)
        {
            lock (ModelsSync)
            {
                return Models.Remove(model);
            }
        }

        /// <summary>
        /// Empties only the registry; the remove paths also clear CompiledModelScripts and
        /// ModelFetchDefinitions before reloading from file.
        /// </summary>
        internal static void ClearModelNodes()
        {
            lock (ModelsSync)
            {
                Models.Clear();
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so this field must stay above Models, whose
        /// initializer passes it to the list constructor; moved below it, the list would receive
        /// null.
        /// </summary>
        internal static readonly object ModelsSync = new object();

        /// <summary>
        /// The registry of parsed models; every write in this class goes through the four helpers
        /// above.
        /// </summary>
        public static CopyOnWriteList<ModelProvider> Models { get; } = new CopyOnWriteList<ModelProvider>(ModelsSync);

        /// <summary>
        /// One compiled LOT script per non-declared model, keyed by model name with the default
        /// ordinal comparer; declared models have no entry.
        /// </summary>
        public static Dictionary<string, LOTScript> CompiledModelScripts { get; private set; } = new Dictionary<string, LOTScript>();
        /// <summary>
        /// Fetch definitions per model name; an entry is removed rather than left empty when a
        /// model has no fetch clauses.
        /// </summary>
        public static Dictionary<string, List<ModelFetchDefinition>> ModelFetchDefinitions { get; private set; } = new Dictionary<string, List<ModelFetchDefinition>>();

        /// <summary>
        /// Set only by Initialize; every file read and write below uses it.
        /// </summary>
        private static string modelsFilePath;

        /// <summary>
        /// Must run before AddModel or the remove methods, which all read or write modelsFilePath.
        /// </summary>
        public static void Initialize()
        {
            modelsFilePath = StationRuntime.ConfigPathModels;
            // Loads, parses and registers every stored model, creating the file when it is absent.
            LoadModelsFromFile(modelsFilePath);
            // CompileModels runs after the load, in the same order the remove paths use.
            CompileModels();
        }

        /// <summary>
        /// Extracts fetch definitions from a model and stores them for later route binding
        /// </summary>
        public static void RegisterModelFetchDefinitions(string modelName, List<FetchDefinition> fetchClauses)
        {
            // Null or empty clauses drop any previous entry for the model, so a redefined model
            // without FETCH clauses keeps no stale definitions. ParseModels and
            // RegisterSingleModelInMemory reject models that have fetch clauses before calling
            // here, so for those callers this branch is the one taken.
            if (fetchClauses == null || !fetchClauses.Any())
            {
                ModelFetchDefinitions.Remove(modelName);
                return;
            }

            // Missing Columns default to "*", and missing OrderBy, Limit and Condition default to
            // empty strings, so GenerateFetchFunctionCode never formats a null.
            var fetchDefs = new List<ModelFetchDefinition>();
            foreach (var fc in fetchClauses)
            {
                fetchDefs.Add(new ModelFetchDefinition
                {
                    ModelName = modelName,
                    ConnectionName = fc.ConnectionName,   // route name bound via USING
                    TableName = fc.TableName,
                    Columns = fc.Columns ?? "*",
                    OrderBy = fc.OrderBy ?? "",
                    Limit = fc.Limit ?? "",
                    Condition = fc.Condition ?? ""
                });
            }

            // Replaces the model's whole list rather than appending to it.
            ModelFetchDefinitions[modelName] = fetchDefs;
        }

        /// <summary>
        /// Gets fetch definitions for a specific model and route
        /// </summary>
        public static List<ModelFetchDefinition> GetModelFetchDefinitions(string modelName)
        {
            // On a miss it returns a fresh empty list that is not stored, so adding to it changes
            // nothing here.
            return ModelFetchDefinitions.TryGetValue(modelName, out var definitions)
                ? definitions
                : new List<ModelFetchDefinition>();
        }

        /// <summary>
        /// Gets a specific fetch definition by model and route
        /// </summary>
        public static ModelFetchDefinition GetModelFetchDefinition(string modelName, string routeName)
        {
            // Route names are compared with ==, which is ordinal and case-sensitive; the first
            // definition bound to that route wins, and an unknown model gives null.
            return ModelFetchDefinitions.TryGetValue(modelName, out var definitions)
                ? definitions.FirstOrDefault(d => d.ConnectionName == routeName)
                : null;
        }

        /// <summary>
        /// Generates the complete fetch function code
        /// </summary>
        public static string GenerateFetchFunctionCode(string modelName, string routeName, string whereClause = "")
        {
            // When no definition matches, it returns the four-character string "null", not a null
            // reference.
            var def = GetModelFetchDefinition(modelName, routeName);
            if (def == null)
                return "null";

            // Example: ConnectionName "db1", TableName "t", Columns "*", empty OrderBy and Limit,
            // and whereClause "id=1" give await globals.FetchDataByRouteAsync("db1", "t", "id=1",
            // "*", "", ""). The stored Condition is not used; only the whereClause argument is.
            return $"await globals.FetchDataByRouteAsync(\"{def.ConnectionName}\", \"{def.TableName}\", \"{whereClause}\", \"{def.Columns}\", \"{def.OrderBy}\", \"{def.Limit}\")";
        }

        /// <summary>
        /// Gets all available model fetch definitions for debugging
        /// </summary>
        public static List<string> GetAvailableFetchDefinitions()
        {
            var result = new List<string>();

            foreach (var modelDefs in ModelFetchDefinitions)
            {
                foreach (var def in modelDefs.Value)
                {
                    // Adds one line per definition, in the form Model.FunctionName ->
                    // Connection.Table, in dictionary order.
                    result.Add($"{modelDefs.Key}.{def.FunctionName} -> {def.ConnectionName}.{def.TableName}");
                }
            }
            return result;
        }

        private static void LoadModelsFromFile(string filePath)
        {
            // A missing file is replaced by the GetDefaultModels text. That text is also written
            // to disk, so later reads such as the one in RemoveModel find a file.
            string modelsText = File.Exists(filePath) ? File.ReadAllText(filePath) : GetDefaultModels();

            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, modelsText);
            }

            // Parse the models from the file
            ParseModels(modelsText);

            // Then process any newly resolvable items
            DependencyManager.ProcessPendingItems();

            // Clean up stale pending items
            int cleanedUp = DependencyManager.CleanupStaleItems(TimeSpan.FromMinutes(5));
            // Read after ProcessPendingItems and CleanupStaleItems, so the logged counts reflect
            // both.
            var pendingStatus = DependencyManager.GetPendingStatus();

            // Logs only when something is still pending or was discarded, so a clean load stays
            // quiet.
            if (pendingStatus.PendingModelsCount > 0 ||
                pendingStatus.PendingActionsCount > 0 ||
                cleanedUp > 0)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "LoadModelsFromFile",
                    $"Dependency resolution summary: {pendingStatus.PendingModelsCount} models pending, {pendingStatus.PendingActionsCount} actions pending, {cleanedUp} items discarded",
                    $"PendingModels: {pendingStatus.PendingModelsCount}, PendingActions: {pendingStatus.PendingActionsCount}, Discarded: {cleanedUp}");
            }
        }

        /// <summary>
        /// Seed text written when the models file is missing.
        /// </summary>
        private static string GetDefaultModels()
        {
            return @"";
        }

        /// <summary>
        /// Adds to the existing registry without clearing it, which is why the remove paths clear
        /// Models and both dictionaries before reloading. Each definition is handled in its own try
        /// block, so one bad model does not stop the rest. Topic routing is rebuilt once, after the
        /// whole batch.
        /// </summary>
        public static void ParseModels(string modelsText)
        {
            int count = 0;

            // Split into individual model definitions
            List<string> modelTexts = SplitModelsText(modelsText);

            // Sort models by dependencies to ensure parents are processed before children
            modelTexts = TopologicalSorter.SortModelsByDependencies(modelTexts);

            // Dependencies are checked against a fresh snapshot on each pass, so a parent
            // registered earlier in this loop already counts as present for its children.
            foreach (var modelText in modelTexts)
            {
                try
                {
                    count++;

                    // Check for missing dependencies before attempting to parse
                    List<string> missingDependencies = DependencyExtractor.GetMissingModelDependencies(modelText, SnapshotModels().ToList());

                    // A model with missing dependencies is parked with DependencyManager instead
                    // of being parsed; LoadModelsFromFile calls ProcessPendingItems once
                    // ParseModels returns.
                    if (missingDependencies.Any())
                    {
                        // Extract model name for pending tracking
                        string modelName = DependencyExtractor.ExtractModelName(modelText);

                        // Add to pending models instead of failing
                        DependencyManager.AddPendingModel(modelText, modelName, missingDependencies);
                    }
                    else
                    {
                        // All dependencies are available, proceed with normal parsing
                        var lexer = new Lexer();
                        // Lexes and parses the single definition; anything thrown here lands in
                        // the catch block below.
                        var tokens = lexer.Tokenize(modelText);
                        var parser = new ASTParser(tokens);
                        var script = parser.Parse(modelText, ParseType.Model);

                        // Enforce the model and artifact limits of the licence tier.
                        if (Models.Count >= TierLimits.ModelLimit ||
                            (LicenseManager.GetCurrentArtifactCount() + 1) > TierLimits.ArtifactLimit)
                        {
                            // Limits are checked after parsing and before any registration. With
                            // ModelLimit 5 and five models loaded, a sixth is skipped. With
                            // ArtifactLimit 10, ten counted artifacts give 10 + 1 > 10 and the
                            // model is rejected, while nine let it through.
                            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                "ParseModels",
                                "Tier of Broker limited. Please contact Calrorel: " +
                                "<a href=\"https://calrorel.example/contact\">Calrorel.example</a>",
                                "Model or artifact limit reached");
                            continue;
                        }

                        // RunActions is a ModelProvider only for a model definition; any other
                        // result is passed over without registration or log entry.
                        var model = script.RunActions as ModelProvider;

                        if (model != null)
                        {
                            // Enforce the column / table-constraint contract
                            // (validate column refs, derive the projection,
                            // compile the constraint LOT actions).
                            var guardError = ModelConstraintDeploy.ValidateAndCompile(model);
                            // A column or constraint error drops only this model, and the loop
                            // moves on to the next one.
                            if (guardError != null)
                            {
                                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                    "ParseModels", guardError,
                                    "Model: {ModelName}", model.Name);
                                continue;
                            }

                            // FETCH...USING clauses are not supported; reject the model.
                            if (model.FetchClauses != null && model.FetchClauses.Count > 0)
                            {
                                // Each fetch clause is logged with its resolved route type, and
                                // then the whole model is dropped.
                                foreach (var fd in model.FetchClauses)
                                {
                                    string routeType = ResolveDefinedRouteType(fd.ConnectionName);
                                    string routeDetail = LOT.Validation.LotLint.FetchNotImplementedMessage(
                                        fd.ConnectionName, routeType);
                                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                        "ParseModels", routeDetail,
                                        "Model: {ModelName}", model.Name);
                                }
                                continue;
                            }

                            // Code is generated for every model that passes the checks, but only
                            // non-declared models keep it in a LOTScript.
                            string lotActionsCode = new CSharpGenerator().Generate(script.RunActions, int.MaxValue, false, false);

                            if (model.IsDeclaredModel)
                            {
                                // Declared models are schema only: register the model
                                // without a compiled LOT script.
                                AddModelNode(model);
                            }
                            else
                            {
                                // Create LOTScript from compiled code
                                var lotScript = new LOTScript(model.Name, lotActionsCode);

                                // Dependent topics are collected before the node is added, so the
                                // model enters the registry with them already set.
                                model.DependentTopics = ScriptManager.CollectDependentTopics(model, null);
                                AddModelNode(model);
                                // If a script with this exact name is already stored, Add throws,
                                // and the catch block below logs that as a parse failure.
                                CompiledModelScripts.Add(model.Name, lotScript);
                            }

                            // Register fetch definitions from model
                            RegisterModelFetchDefinitions(model.Name, model.FetchClauses);

                            // Register schema for Protobuf
                            if (!string.IsNullOrEmpty(model.BaseTopic))
                            {
                                // Only register if Protocol is Protobuf or Both
                                if (model.OutputFormat == ModelOutputFormat.PROTOBUF || model.OutputFormat == ModelOutputFormat.BOTH)
                                {
                                    // Schemas are registered only for models that have a base
                                    // topic and whose output format is PROTOBUF or BOTH.
                                    ProtobufService.RegisterTopicSchema(model.BaseTopic, model);
                                }
                            }

                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                                "ParseModels",
                                $"Successfully parsed and compiled model: {model.Name}",
                                "Model: {ModelName}", model.Name);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The name is extracted again here because the try block's variable is out of
                    // scope and may never have been set.
                    string modelName = DependencyExtractor.ExtractModelName(modelText);

                    // Check if this is a dependency-related error that should be pending rather than an error
                    if (e.Message.Contains("not found") || e.Message.Contains("Make sure the parent model is defined"))
                    {
                        // Re-check dependencies in case the error is due to missing dependency
                        List<string> missingDependencies = DependencyExtractor.GetMissingModelDependencies(modelText, SnapshotModels().ToList());

                        // A dependency-style message alone is not enough. The model is parked only
                        // if dependencies are still missing and a name could be extracted;
                        // otherwise it falls through to the error log.
                        if (missingDependencies.Any() && !string.IsNullOrWhiteSpace(modelName))
                        {
                            // Move to pending models instead of logging as error
                            DependencyManager.AddPendingModel(modelText, modelName, missingDependencies);
                            continue; // Skip to next model
                        }
                    }

                    // When a name is known it appears in the message, as in Failed to parse model
                    // 'Pump'. Error: followed by the exception text.
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "ParseModels",
                        "Failed to parse model" + (string.IsNullOrWhiteSpace(modelName) ? "" : $" '{modelName}'") + ". Error: " + e.Message,
                        "Error: {ErrorMessage}", e.Message);
                }
            }

            // Runs after the whole batch, even when every model failed, so routing is rebuilt from
            // whatever was registered.
            ScriptManager.RebuildTopicRoutingMap();
            ScriptManager.RegisterTopics();
        }

        private static List<string> SplitModelsText(string modelsText)
        {
            List<string> result = new List<string>();

            // Split by "DEFINE MODEL" keyword, which should start each model definition
            string[] modelParts = modelsText.Split(new string[] { "DEFINE MODEL" }, StringSplitOptions.RemoveEmptyEntries);

            // The split is ordinal and case-sensitive and removes the keyword, so the keyword is
            // put back on each part. Example: "DEFINE MODEL A x DEFINE MODEL B y" gives "DEFINE
            // MODEL A x" and "DEFINE MODEL B y". Whitespace-only parts are dropped.
            foreach (string part in modelParts)
            {
                string trimmedPart = part.Trim();
                if (!string.IsNullOrWhiteSpace(trimmedPart))
                {
                    // Re-add the "DEFINE MODEL" keyword that was removed by splitting
                    result.Add("DEFINE MODEL " + trimmedPart);
                }
            }

            return result;
        }

        /// <summary>
        /// Reports every outcome through a CommandResult instead of throwing; an unexpected
        /// exception becomes a generic failure, with the exception text in Errors.
        /// </summary>
        public static CommandResult AddModel(string modelText)
        {
            var commandResult = new CommandResult();

            try
            {
                // First, unescape any escaped newline characters
                modelText = UnescapeModelText(modelText);

                // Parse the model text
                ModelParseResult parseResult = TryParseModel(modelText);

                // A parse failure carries a line and column only when the parser threw a
                // LotSyntaxException.
                if (!parseResult.Success)
                {
                    commandResult.Success = false;
                    commandResult.Message = "Failed to parse the model.";
                    commandResult.Errors = parseResult.Errors;
                    commandResult.EntityType = "Model";
                    commandResult.ErrorLine = parseResult.ErrorLine;
                    commandResult.ErrorColumn = parseResult.ErrorColumn;
                    PopulateSourceContext(commandResult, modelText);
                    return commandResult;
                }

                string newModelName = parseResult.ParsedModel.Name;

                // Merge parser advisory warnings into the result
                if (parseResult.Warnings != null && parseResult.Warnings.Count > 0)
                {
                    commandResult.Warnings.AddRange(parseResult.Warnings);
                }

                // Enforce the column / table-constraint contract: validate the model's
                // column references, derive the projection, and compile the
                // constraint LOT actions.
                string guardError = ModelConstraintDeploy.ValidateAndCompile(parseResult.ParsedModel);
                // The model is rejected before the file is touched, so an invalid model leaves
                // both disk and memory unchanged.
                if (guardError != null)
                {
                    commandResult.Success = false;
                    commandResult.EntityType = "Model";
                    commandResult.EntityName = newModelName;
                    commandResult.Message = guardError;
                    commandResult.Errors.Add(guardError);
                    PopulateSourceContext(commandResult, modelText);
                    return commandResult;
                }

                // FETCH...USING clauses are not supported; reject the model.
                if (parseResult.ParsedModel.FetchClauses != null && parseResult.ParsedModel.FetchClauses.Count > 0)
                {
                    commandResult.Success = false;
                    commandResult.EntityType = "Model";
                    commandResult.EntityName = newModelName;
                    // The message names the first clause's route, while Errors gets one entry per
                    // clause.
                    var firstFd = parseResult.ParsedModel.FetchClauses[0];
                    string firstRouteType = ResolveDefinedRouteType(firstFd.ConnectionName);
                    commandResult.Message = LOT.Validation.LotLint.FetchNotImplementedMessage(
                        firstFd.ConnectionName, firstRouteType);
                    foreach (var fd in parseResult.ParsedModel.FetchClauses)
                    {
                        string routeType = ResolveDefinedRouteType(fd.ConnectionName);
                        commandResult.Errors.Add(LOT.Validation.LotLint.FetchNotImplementedMessage(
                            fd.ConnectionName, routeType));
                    }
                    return commandResult;
                }

                // Read existing models from file
                string allModelsText = File.Exists(modelsFilePath) ? File.ReadAllText(modelsFilePath) : string.Empty;
                List<string> modelTexts = SplitModelsText(allModelsText);

                // The limit checks count definitions in the file, not models in memory, and apply
                // only to new names, so replacing an existing model always gets past them.
                bool isNewModel = !modelTexts.Any(mText => string.Equals(GetModelName(mText), newModelName, StringComparison.OrdinalIgnoreCase));
                // Example with ModelLimit 3: three stored definitions reject a fourth new name,
                // but redefining one of those three still passes.
                if (isNewModel && modelTexts.Count >= TierLimits.ModelLimit)
                {
                    LicenseManager.NoteLimitHit("maxModels");
                    commandResult.Success = false;
                    commandResult.Message = $"Tier of Broker limited for Models. Max allowed {TierLimits.ModelLimit}. Please contact Calrorel: " +
                                            "<a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return commandResult;
                }
                // Example with ArtifactLimit 20: twenty counted artifacts give 20 + 1 > 20, so a
                // new model is refused.
                if (isNewModel && (LicenseManager.GetCurrentArtifactCount() + 1) > TierLimits.ArtifactLimit)
                {
                    LicenseManager.NoteLimitHit("maxArtifacts");
                    commandResult.Success = false;
                    commandResult.Message = $"Artifact budget exceeded. Max {TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " +
                                            "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return commandResult;
                }

                // The name match ignores case, so redefining "pump" replaces the stored "Pump"
                // text.
                string existingModelText = modelTexts.FirstOrDefault(mText =>
                    string.Equals(GetModelName(mText), newModelName, StringComparison.OrdinalIgnoreCase));
                bool isReplacement = existingModelText != null;

                if (isReplacement)
                {
                    // The old text is removed and the new text appended, so a replaced model moves
                    // to the end of the file.
                    modelTexts.Remove(existingModelText);
                }

                // The old model's topic entries, script and fetch definitions are cleared under
                // its stored name, because the script and fetch dictionaries use exact keys.
                var existingModelInMemory = FindModel(m => string.Equals(m.Name, newModelName, StringComparison.OrdinalIgnoreCase));
                if (existingModelInMemory != null)
                {
                    ScriptManager.RemoveEntityFromTopicMap(existingModelInMemory.Name, true);
                    CompiledModelScripts.Remove(existingModelInMemory.Name);
                    ModelFetchDefinitions.Remove(existingModelInMemory.Name);
                }

                // The stored text is the unescaped, trimmed input, and definitions are separated
                // by one blank line.
                modelTexts.Add(modelText.Trim());

                string updatedAllModelsText = string.Join(Environment.NewLine + Environment.NewLine, modelTexts);

                File.WriteAllText(modelsFilePath, updatedAllModelsText);

                // Re-validates, re-parses and registers this one model in place, where RemoveModel
                // instead reloads every model.
                RegisterSingleModelInMemory(parseResult.ParsedModel, modelText);

                // Adds only this model's topics to the routing map, instead of the full rebuild
                // that ParseModels does.
                ScriptManager.AddModelToTopicMap(parseResult.ParsedModel);
                ScriptManager.RegisterModelTopics(parseResult.ParsedModel);

                // The new model may satisfy models or actions that were parked for missing
                // dependencies.
                DependencyManager.ProcessPendingItems();

                if (isReplacement)
                {
                    // Only on replacement are the actions tied to this model name reloaded, so
                    // they pick up the new definition.
                    ActionHandler.ReloadDependentActions(newModelName);
                }

                commandResult.Success = true;
                commandResult.EntityName = newModelName;
                // On success the message holds just the model name.
                commandResult.Message = newModelName;
                return commandResult;
            }
            catch (Exception e)
            {
                commandResult.Success = false;
                commandResult.Message = "An unexpected error occurred while adding the model.";
                commandResult.Errors.Add(e.Message);
                return commandResult;
            }
        }


        /// <summary>
        /// Throws InvalidOperationException on a constraint error or on any fetch clause, unlike
        /// AddModel's result-based errors. It parses modelText again to get generated code, while
        /// the model object passed in is what gets registered, so both must come from the same
        /// text.
        /// </summary>
        public static void RegisterSingleModelInMemory(ModelProvider model, string modelText)
        {
            // Validate the column / table-constraint contract before registering.
            var guardError = ModelConstraintDeploy.ValidateAndCompile(model);
            if (guardError != null)
            {
                throw new InvalidOperationException(guardError);
            }

            // FETCH...USING clauses are not supported; reject the model.
            if (model.FetchClauses != null && model.FetchClauses.Count > 0)
            {
                var firstFd = model.FetchClauses[0];
                string routeType = ResolveDefinedRouteType(firstFd.ConnectionName);
                throw new InvalidOperationException(
                    LOT.Validation.LotLint.FetchNotImplementedMessage(
                        firstFd.ConnectionName, routeType));
            }

            // Parse the model to get the compiled code
            var lexer = new Lexer();
            var tokens = lexer.Tokenize(modelText);
            var parser = new ASTParser(tokens);
            var script = parser.Parse(modelText, ParseType.Model);
            string lotActionsCode = new CSharpGenerator().Generate(script.RunActions, int.MaxValue, false, false);

            if (model.IsDeclaredModel)
            {
                // Declared models are schema only: no compiled LOT script.
                ReplaceOrAddModelNode(model);
            }
            else
            {
                var lotScript = new LOTScript(model.Name, lotActionsCode);
                model.DependentTopics = ScriptManager.CollectDependentTopics(model, null);
                ReplaceOrAddModelNode(model);
                // The indexer overwrites any existing script, unlike the Add in ParseModels, so a
                // redefinition does not throw here.
                CompiledModelScripts[model.Name] = lotScript;
            }

            // Register fetch definitions — independent of declared vs standalone
            RegisterModelFetchDefinitions(model.Name, model.FetchClauses);
            if (!string.IsNullOrEmpty(model.BaseTopic))
            {
                if (model.OutputFormat == ModelOutputFormat.PROTOBUF || model.OutputFormat == ModelOutputFormat.BOTH)
                {
                    ProtobufService.RegisterTopicSchema(model.BaseTopic, model);
                }
            }

            // Recompile any panels that reference this model.
            TalroTix.Visus.VisusHandler.RecompilePanelsReferencingModel(model.Name);
        }

        /// <summary>
        /// Result of TryParseModel; Success starts false and becomes true only when the parse
        /// yields a ModelProvider.
        /// </summary>
        public class ModelParseResult
        {
            public bool Success { get; set; }
            /// <summary>
            /// Both lists start empty, so callers can read or extend them without null checks.
            /// </summary>
            public List<string> Errors { get; set; } = new List<string>();
            public List<string> Warnings { get; set; } = new List<string>();
            public ModelProvider ParsedModel { get; set; }
            /// <summary>
            /// Set only from a LotSyntaxException; any other failure leaves both values null.
            /// </summary>
            public int? ErrorLine { get; set; }
            public int? ErrorColumn { get; set; }

            public ModelParseResult()
            {
                Success = false;
            }
        }

        /// <summary>
        /// Never throws; any exception is turned into an Errors entry prefixed with "Parsing error:
        /// ".
        /// </summary>
        private static ModelParseResult TryParseModel(string modelText)
        {
            var result = new ModelParseResult();

            try
            {
                var lexer = new Lexer();
                var tokens = lexer.Tokenize(modelText);
                var parser = new ASTParser(tokens);
                var script = parser.Parse(modelText, ParseType.Model);

                // Surface parser advisory warnings on success
                foreach (var pw in parser.ParseWarnings)
                {
                    // Each warning is formatted as "Code: Message" and collected whenever Parse
                    // returns, even if the result is not a model.
                    result.Warnings.Add($"{pw.Code}: {pw.Message}");
                }

                if (script.RunActions is ModelProvider parsedModel)
                {
                    result.Success = true;
                    result.ParsedModel = parsedModel;
                }
                else
                {
                    result.Success = false;
                    result.Errors.Add("Failed to parse the model: The provided text is not a valid model definition.");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add("Parsing error: " + ex.Message);
                result.ErrorLine = (ex as LOT.Validation.LotSyntaxException)?.Line;
                result.ErrorColumn = (ex as LOT.Validation.LotSyntaxException)?.Column;
            }

            return result;
        }

        private static string UnescapeModelText(string modelText)
        {
            // Turns each two-character backslash-n sequence into a real newline, so a one-line
            // request body becomes a multi-line definition; other escapes such as backslash-t are
            // left as they are.
            modelText = modelText.Replace("\\n", "\n");
            return modelText;
        }

        private static void PopulateSourceContext(Commands.CommandResult result, string sourceCode)
        {
            // Does nothing when there is no source or no error, so results without errors carry no
            // source lines.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
                return;

            // Lines are keyed from 1, with any trailing carriage return removed, so "a\r\nb" gives
            // 1 → "a" and 2 → "b"; each line passes through RedactSensitiveWithClauses before it
            // is stored.
            var lines = sourceCode.Split('\n', StringSplitOptions.None);
            result.SourceLines = new System.Collections.Generic.Dictionary<int, string>();

            for (int i = 0; i < lines.Length; i++)
            {
                result.SourceLines[i + 1] = LotCommandDispatcher.RedactSensitiveWithClauses(lines[i].TrimEnd('\r'));
            }
        }

        /// <summary>
        /// Rewrites the file without the named definition and then rebuilds everything from disk,
        /// rather than removing the one model in place.
        /// </summary>
        public static CommandResult RemoveModel(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
                return new CommandResult { Success = false, Message = "Model name is empty." };

            // Surrounding whitespace is trimmed and names are compared ignoring case, so " pump "
            // removes "Pump".
            modelName = modelName.Trim();

            string allModelsText = File.ReadAllText(modelsFilePath);
            List<string> modelTexts = SplitModelsText(allModelsText);

            string matchingModelText = modelTexts.FirstOrDefault(modelText =>
                string.Equals(GetModelName(modelText)?.Trim(), modelName, StringComparison.OrdinalIgnoreCase));

            if (matchingModelText != null)
            {
                modelTexts.Remove(matchingModelText);

                // Write back to file
                string updatedModelsText = string.Join(Environment.NewLine, modelTexts);
                File.WriteAllText(modelsFilePath, updatedModelsText);

                // Reload all models into memory
                ClearModelNodes();
                // Both side dictionaries are emptied along with Models, because ParseModels only
                // adds and its Add on CompiledModelScripts would otherwise meet the old keys.
                CompiledModelScripts.Clear();
                ModelFetchDefinitions.Clear();
                LoadModelsFromFile(modelsFilePath); // This will repopulate the Models list and LOT actions

                CompileModels();

                // Rebuild the topic routing map so the removed model's topics
                // don't remain registered.
                ScriptManager.RebuildTopicRoutingMap();

                // Reload the actions that depended on the removed model.
                ActionHandler.ReloadDependentActions(modelName);
                // Retracts the name under Models in the system topics once the reload and the
                // action refresh are done.
                Helpers.EntitySysTopics.Retract("Models", modelName);

                return new CommandResult { Success = true, EntityName = modelName, Message = $"Model '{modelName}' removed successfully." }; // Model removed successfully
            }
            else
            {
                // Nothing changes when no stored definition matches, even if a model of that name
                // is in memory.
                return new CommandResult { Success = false, Message = $"Model '{modelName}' not found." }; // Model not found
            }
        }

        /// <summary>
        /// Removes every model that no Thing owns. With no owned models it wipes the file in one
        /// step; otherwise it removes the others one at a time.
        /// </summary>
        public static CommandResult RemoveAllModels()
        {
            // Thing-owned models are exempt; they leave with their Thing.
            var (removable, owned) = Things.ThingOwnedChildGuard.Partition(
                SnapshotModels().ToList(),
                Things.ThingClauseKind.Model,
                m => m.Name);

            if (owned.Count > 0)
            {
                // Each RemoveModel on that path rewrites the file and reloads all remaining
                // models, so the cost grows with the number removed.
                return RemoveAllModelsExcept(removable, owned);
            }

            try
            {
                // Remember the names of the models being removed.
                var removedNames = SnapshotModels()
                    .Select(m => m.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .ToList();

                // The names were captured before this point because the snapshot is empty after
                // ClearModelNodes; blank names are left out of the later reloads and retractions.
                File.WriteAllText(modelsFilePath, string.Empty);
                ClearModelNodes();
                CompiledModelScripts.Clear();
                ModelFetchDefinitions.Clear();
                ScriptManager.RebuildTopicRoutingMap();
                // Reloading after the wipe leaves nothing to parse, but ParseModels still runs its
                // routing rebuild and topic registration.
                LoadModelsFromFile(modelsFilePath);
                CompileModels();

                // Reload the actions that depended on each removed model.
                foreach (var name in removedNames)
                {
                    // Actions are reloaded for every removed name before any system-topic entry is
                    // retracted.
                    ActionHandler.ReloadDependentActions(name);
                }
                foreach (var name in removedNames)
                {
                    Helpers.EntitySysTopics.Retract("Models", name);
                }

                return new CommandResult { Success = true, Message = "All models removed successfully." };
            }
            catch (Exception e)
            {
                // Any exception returns a failure carrying its message; steps already taken, such
                // as the file wipe, are not undone.
                return new CommandResult { Success = false, Message = "Failed to remove all models. Error: " + e.Message };
            }
        }

        private static CommandResult RemoveAllModelsExcept(List<ModelProvider> removable,
                                                          List<ModelProvider> owned)
        {
            var result = new CommandResult();
            // A failed removal is recorded in Errors and does not stop the loop.
            foreach (var m in removable)
            {
                var r = RemoveModel(m.Name);
                if (!r.Success)
                {
                    result.Errors.Add(r.Message);
                }
            }

            string note = Things.ThingOwnedChildGuard.SkippedNote(
                "model(s)",
                owned.Select(m => m.Name).ToList());
            result.Warnings.Add(note);
            // Success means that no removal failed; the note about skipped owned models goes into
            // both the warnings and the message either way.
            result.Success = result.Errors.Count == 0;
            result.Message = result.Success
                ? "All models removed successfully. " + note
                : "Failed to remove all models. " + string.Join(" ", result.Errors) + " " + note;
            return result;
        }

        /// <summary>
        /// Resolves the MQTT topic to publish to when writing back to a model field.
        /// Walks dotted paths through the model's field tree: first via
        /// <see cref="ModelProvider.ModelField.MappedTopic"/> (explicit "maps to" on the deepest
        /// segment), then falls back to <c>BaseTopic/&lt;path&gt;</c>. Returns false (with a null
        /// topic) when the model or path can't be found, or when the path can't be resolved.
        /// </summary>
        public static bool TryResolveFieldWriteTopic(string modelName, string fieldPath, out string topic, out ModelProvider model)
        {
            // topic starts null, so every false return leaves it null. model stays set when only
            // the path fails, so a caller can tell an unknown model from a bad path.
            topic = null;
            model = FindModel(m => string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase));
            if (model == null || string.IsNullOrWhiteSpace(fieldPath))
            {
                return false;
            }

            // Empty segments are dropped, so "Motor..Speed" and ".Motor.Speed" both walk Motor and
            // then Speed; a path made only of dots gives no segments and returns false.
            var segments = fieldPath.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return false;

            // Walk the field tree; fall back to a case-insensitive name match.
            IModelContainer node = model;
            ModelProvider.ModelField leaf = null;
            foreach (var segment in segments)
            {
                leaf = null;
                // The dictionary lookup is tried first, and on a miss the field values are scanned
                // by Name ignoring case. Each field found becomes the container for the next
                // segment, so nested fields resolve one level at a time.
                if (node.Fields == null || !node.Fields.TryGetValue(segment, out leaf))
                {
                    if (node.Fields != null)
                    {
                        leaf = node.Fields.Values.FirstOrDefault(f => string.Equals(f.Name, segment, StringComparison.OrdinalIgnoreCase));
                    }
                }
                // Any segment that cannot be resolved ends the walk with false.
                if (leaf == null) return false;
                node = leaf;
            }

            if (leaf == null) return false;

            // An explicit mapped topic on the deepest field wins over the base-topic path.
            if (!string.IsNullOrWhiteSpace(leaf.MappedTopic))
            {
                topic = leaf.MappedTopic;
                return true;
            }

            if (!string.IsNullOrWhiteSpace(model.BaseTopic))
            {
                // Example: BaseTopic "plant/line1/" and path "Motor.Speed" give
                // "plant/line1/Motor/Speed". The trailing slash is trimmed so it is not doubled,
                // and the segments keep the caller's casing.
                var pathOnly = string.Join("/", segments);
                topic = model.BaseTopic.TrimEnd('/') + "/" + pathOnly;
                return true;
            }

            // With no mapped topic and no base topic, there is no topic to publish to.
            return false;
        }

        /// <summary>
        /// Resolve a USING clause "ConnectionName" to its declared route type.
        /// Returns null when the name isn't a declared route of a known type.
        /// </summary>
        internal static string ResolveDefinedRouteType(string connectionName)
        {
            // Blank names resolve to null without scanning any routes.
            if (string.IsNullOrWhiteSpace(connectionName)) return null;

            // Coherent snapshot of the defined routes.
            foreach (var route in TalroTix.Routes.RouteHandler.SnapshotRoutes())
            {
                // A defined route matches only if its name is equal ignoring case, it is not an
                // agent definition and it has a type; otherwise the scan moves on.
                if (route?.Name != null
                    && string.Equals(route.Name, connectionName, StringComparison.OrdinalIgnoreCase)
                    && !TalroTix.Routes.RouteHandler.IsAgentDefinition(route)
                    && !string.IsNullOrEmpty(route.Type))
                {
                    return route.Type;
                }
            }

            // Falls back to RouteHandler.GetRouteType and maps its "UNKNOWN" answer, in any
            // casing, to null.
            var type = TalroTix.Routes.RouteHandler.GetRouteType(connectionName);
            if (!string.Equals(type, "UNKNOWN", StringComparison.OrdinalIgnoreCase)) return type;
            return null;
        }

        private static string GetModelName(string modelText)
        {
            // Matches the first DEFINE MODEL in any casing and captures the word characters after
            // it, so "define model Pump_2 WITH" gives "Pump_2"; text without the keyword gives
            // null.
            var match = Regex.Match(modelText, @"DEFINE\s+MODEL\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Called after each full load, in Initialize, RemoveModel and RemoveAllModels.
        /// </summary>
        private static void CompileModels()
        {
            foreach (var lotScript in CompiledModelScripts.Values)
            {
                // Models are compiled while loading; nothing left to do here.
            }
        }
    }
}
