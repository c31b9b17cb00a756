/*
 * Keeps the broker's model definitions in a text file and in memory. The file is split into chunks
 * that each begin with "DEFINE MODEL". The chunks are ordered by dependency and parsed one by one
 * into ModelProvider objects. Each parsed model is stored in the shared Models list, and models
 * that are not declared-only also get generated code in CompiledModelScripts; fetch clauses go
 * into ModelFetchDefinitions. Adding a model rewrites the file and registers only that model,
 * while removing rewrites the file and reloads everything from it. Initialize must run first,
 * because it sets the file path that adding and removing read.
 */
using System.Data;
using TalroTix.Visus;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.Station;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using TalroTix.Licensing;

namespace TalroTix.Models
{
    public static class ModelHandler
    {
        /// <summary>
        /// Passed to the list's constructor and also locked by the three node helpers below, so all
        /// structural writes made from this class share one lock.
        /// </summary>
        internal static readonly object ModelsSync = new object();
        // ModelsSync guards all structural reads/writes on Models.
        public static CopyOnWriteList<LOT.ModelProvider> Models { get; } = new CopyOnWriteList<LOT.ModelProvider>(ModelsSync);

        // Snapshot accessor for reader code that wants a stable iterable without
        // touching the mutex-prone legacy List shape.
        public static IReadOnlyList<LOT.ModelProvider> SnapshotModels() => Models.Snapshot();
        /// <summary>
        /// Callers in this class treat a null result as "no model with that name".
        /// </summary>
        public static LOT.ModelProvider FindModel(Func<LOT.ModelProvider, bool> match) => Models.Find(match);
        /// <summary>
        /// Each mutation helper takes ModelsSync around the list call.
        /// </summary>
        internal static void AddModelNode(LOT.ModelProvider model) { lock (ModelsSync) { Models.Add(model); } }
        internal static bool RemoveModelNode(LOT.ModelProvider model) { lock (ModelsSync) { return Models.Remove(model); } }
        internal static void ClearModelNodes() { lock (ModelsSync) { Models.Clear(); } }
        /// <summary>
        /// Keyed by model name. Declared-only models never get an entry. Dictionary.Add throws on a
        /// repeated name, so a model's entry must be removed before it is registered again, which
        /// AddModel does.
        /// </summary>
        public static Dictionary<string, LOTScript> CompiledModelScripts { get; private set; } = new Dictionary<string, LOTScript>();

        /// <summary>
        /// Keyed by model name. Each value is replaced whole by RegisterModelFetchDefinitions
        /// rather than merged.
        /// </summary>
        public static Dictionary<string, List<ModelFetchDefinition>> ModelFetchDefinitions { get; private set; } = new Dictionary<string, List<ModelFetchDefinition>>();
        /// <summary>
        /// Set only by Initialize. AddModel and RemoveModel read this path.
        /// </summary>
        private static string modelsFilePath;

        /// <summary>
        /// Order matters: the path is set before loading, and loading creates the file if it is
        /// missing.
        /// </summary>
        public static void Initialize()
        {
            modelsFilePath = TalroTix.Station.StationRuntime.ConfigPathModels;
            LoadModelsFromFile(modelsFilePath);
            CompileModels();
        }

        public static void RegisterModelFetchDefinitions(string modelName, List<LOT.FetchDefinition> fetchClauses)
        {
            // A null or empty clause list returns early, so any list already stored for this model
            // stays in place.
            if (fetchClauses == null || !fetchClauses.Any())
                return;

            var fetchDefs = new List<ModelFetchDefinition>();
            
            foreach (var clause in fetchClauses)
            {
                // A null Columns becomes "*" and the other null text values become "", so the
                // formatted code in GenerateFetchFunctionCode never contains a null.
                var fetchDef = new ModelFetchDefinition
                {
                    ModelName = modelName,
                    ConnectionName = clause.ConnectionName,
                    TableName = clause.TableName,
                    Columns = clause.Columns ?? "*",
                    OrderBy = clause.OrderBy ?? "",
                    Limit = clause.Limit ?? "",
                    Condition = clause.Condition ?? ""
                };
                fetchDefs.Add(fetchDef);
            }

            // Indexer assignment replaces any earlier list for the same model name.
            ModelFetchDefinitions[modelName] = fetchDefs;
        }

        public static List<ModelFetchDefinition> GetModelFetchDefinitions(string modelName)
        {
            // For a known name the stored list itself is returned, so changes to it affect the
            // registry.
            if (ModelFetchDefinitions.TryGetValue(modelName, out var fetchDefs))
                return fetchDefs;
            
            // An unknown name gets a fresh list that is not stored, so adding to it changes
            // nothing.
            return new List<ModelFetchDefinition>();
        }

        public static ModelFetchDefinition GetModelFetchDefinition(string modelName, string routeName)
        {
            if (ModelFetchDefinitions.TryGetValue(modelName, out var fetchDefs))
            {
                // Route name is matched against ConnectionName. If several clauses share a
                // connection, the first one registered wins.
                return fetchDefs.FirstOrDefault(d => d.ConnectionName == routeName);
            }
            return null;
        }

        /// <summary>
        /// Builds source text for an await call with six quoted string arguments, in the order
        /// connection, table, where clause, columns, order by and limit. The where clause is
        /// inserted as given. Example: with connection db1, table readings and default values, the
        /// result is await globals.FetchDataByRouteAsync("db1", "readings", "", "*", "", "").
        /// </summary>
        public static string GenerateFetchFunctionCode(string modelName, string routeName, string whereClause = "")
        {
            var fetchDef = GetModelFetchDefinition(modelName, routeName);
            // With no matching definition, the literal text null is returned, so the generated
            // expression evaluates to null.
            if (fetchDef == null)
                return "null";

            return $"await globals.FetchDataByRouteAsync(\"{fetchDef.ConnectionName}\", \"{fetchDef.TableName}\", \"{whereClause}\", \"{fetchDef.Columns}\", \"{fetchDef.OrderBy}\", \"{fetchDef.Limit}\")";
        }

        /// <summary>
        /// Lists one line per registered definition. Example: model Pump with a clause on
        /// db1.readings gives "Pump.Fetch_Pump_readings -&gt; db1.readings".
        /// </summary>
        public static List<string> GetAvailableFetchDefinitions()
        {
            var result = new List<string>();
            
            foreach (var modelEntry in ModelFetchDefinitions)
            {
                foreach (var fetchDef in modelEntry.Value)
                {
                    result.Add($"{modelEntry.Key}.{fetchDef.FunctionName} -> {fetchDef.ConnectionName}.{fetchDef.TableName}");
                }
            }
            
            return result;
        }



        private static void LoadModelsFromFile(string filePath)
        {
            // Prefer the station instance path; fall back to the repo-root
            // default.models template if for some reason the station path is
            // missing (e.g., tests that don't go through BootstrapStateFolder).
            string text = File.Exists(filePath) ? File.ReadAllText(filePath) : GetDefaultModels();

            // Creates the file with the default text when it is missing. RemoveModel reads this
            // path without checking that it exists.
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, text);
            }

            // Parse all models
            ParseModels(text);

            // Process any pending models/actions that can now be resolved
            var processedCount = DependencyManager.ProcessPendingItems();

            // Clean up stale pending items (older than 5 minutes)
            var cleanedCount = DependencyManager.CleanupStaleItems(TimeSpan.FromMinutes(5));

            // Log summary
            var status = DependencyManager.GetPendingStatus();
            // The summary is logged only when something is still pending or was discarded.
            if (status.PendingModelsCount > 0 || status.PendingActionsCount > 0 || cleanedCount > 0)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(LoadModelsFromFile),
                    $"Dependency resolution summary: {status.PendingModelsCount} models pending, {status.PendingActionsCount} actions pending, {cleanedCount} items discarded",
                    $"PendingModels: {status.PendingModelsCount}, PendingActions: {status.PendingActionsCount}, Discarded: {cleanedCount}");
            }
        }

        /// <summary>
        /// Returns empty text, so a new station starts with an empty models file.
        /// </summary>
        private static string GetDefaultModels()
        {
            return ""; //Currently no models by default
        }

        /// <summary>
        /// For each chunk in dependency order, the model is deferred if its dependencies are
        /// missing. Otherwise it is parsed, checked against tier limits, turned into generated code
        /// and registered. The routing map and topic registration are refreshed once, after the
        /// whole loop.
        /// </summary>
        public static void ParseModels(string modelsText)
        {

            int count = 0;

            // Sorting before the loop lets models that appear earlier in the order already be in
            // Models when later chunks check their dependencies.
            var allModels = SplitModelsText(modelsText);

            // Sort models in compiler-like order based on dependencies
            allModels = TopologicalSorter.SortModelsByDependencies(allModels);

            foreach (var modelText in allModels)
            {
                try
                {
                    count++;

                    // Check if this model depends on other models that don't exist yet
                    var missingDependencies = DependencyExtractor.GetMissingModelDependencies(modelText, SnapshotModels().ToList());
                    
                    if (missingDependencies.Any())
                    {
                        // Add to pending models for later resolution
                        var modelName = DependencyExtractor.ExtractModelName(modelText);
                        // Deferred text is not parsed here. DependencyManager holds it until
                        // ProcessPendingItems can resolve it.
                        DependencyManager.AddPendingModel(modelText, modelName, missingDependencies);
                        continue;
                    }

                    // Parse all models (both simple and complex)
                    var lexer = new Lexer();
                    var tokens = lexer.Tokenize(modelText);
                    var parser = new ASTParser(tokens);
                    // A parse error throws into the catch below, where dependency-related messages
                    // are routed to the pending list.
                    var script = parser.Parse(modelText, ParseType.Model);

                    // Limits are checked after parsing but before registration. Models.Count
                    // includes models added earlier in this loop, so once the cap is reached every
                    // remaining chunk is logged and skipped. Example: with ModelLimit 10 and 10
                    // models loaded, each further chunk is skipped.
                    if (Models.Count >= TierLimits.ModelLimit ||
                        LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                    {
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ParseModels),
                            "Tier of Broker limited. Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel.org</a>",
                            "Model or artifact limit reached");
                        continue;
                    }

                    // Only a ModelProvider result is registered. Any other parse result passes
                    // through without a log entry.
                    if (script.RunActions is LOT.ModelProvider model)
                    {
                        // Generate the compiled C# code with full expression resolution
                        // Using 4-parameter version to ensure ModelProvider static fields are included
                        var generator = new LOT.CSharpGenerator();
                        // Code is generated for every model, but it is kept only in the
                        // non-declared branch.
                        string generatedCode = generator.Generate(script.RunActions, int.MaxValue, false, false);

                        // Only declared models (DEFINE MODEL X; without BaseTopic) don't need compilation
                        if (model.IsDeclaredModel)
                        {
                            // Declared-only models go into Models without a compiled script entry.
                            AddModelNode(model);
                        }
                        else
                        {
                            var lotScript = new LOTScript(model.Name, generatedCode);
                            // DependentTopics is filled before the node is added.
                            model.DependentTopics = LOT.ScriptManager.CollectDependentTopics(model, null);
                            AddModelNode(model);
                            // Dictionary.Add throws if this name already has a script. The catch
                            // then logs the model as a parse failure, after AddModelNode has
                            // already run.
                            CompiledModelScripts.Add(model.Name, lotScript);
                        }

                        // Register model-specific fetch definitions (non-routing-specific)
                        RegisterModelFetchDefinitions(model.Name, model.FetchClauses);

                        // Register Protobuf schema if model uses Protobuf serialization.
                        // Scoped to the model's baseTopic so a generic COMPATIBILITY="PROTOBUF"
                        // model doesn't hijack Publish calls for every other topic on the broker.
                        if (!string.IsNullOrEmpty(model.BaseTopic))
                        {
                            // BOTH also registers the schema, just as PROTOBUF does.
                            if (model.OutputFormat == TalroTix.Serialization.ModelOutputFormat.PROTOBUF ||
                                model.OutputFormat == TalroTix.Serialization.ModelOutputFormat.BOTH)
                            {
                                TalroTix.Serialization.ProtobufService.RegisterTopicSchema(model.BaseTopic, model);
                            }
                        }

                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(ParseModels), "Successfully parsed and compiled model: " + model.Name, "Model: {ModelName}", model.Name);
                    }
                }
                catch (Exception ex)
                {
                    // Check if this is a dependency error
                    var modelName = DependencyExtractor.ExtractModelName(modelText);
                    // Dependency errors are recognised by message text. Such a model is deferred
                    // only if missing dependencies can be found and a name can be extracted;
                    // otherwise it falls through to the error log.
                    if (ex.Message.Contains("not found") || ex.Message.Contains("Make sure the parent model is defined"))
                    {
                        var missingDependencies = DependencyExtractor.GetMissingModelDependencies(modelText, SnapshotModels().ToList());
                        if (missingDependencies.Any() && !string.IsNullOrWhiteSpace(modelName))
                        {
                            DependencyManager.AddPendingModel(modelText, modelName, missingDependencies);
                            continue;
                        }
                    }

                    // The model name appears in quotes only when one could be extracted from the
                    // chunk.
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        nameof(ParseModels),
                        $"Failed to parse model{(string.IsNullOrWhiteSpace(modelName) ? "" : $" '{modelName}'")}. Error: {ex.Message}",
                        "Error: {ErrorMessage}", ex.Message
                    );
                }
            }

            // Rebuild the topic routing map at the end of parsing all models
            LOT.ScriptManager.RebuildTopicRoutingMap();
            
            // Register topics for all parsed models
            LOT.ScriptManager.RegisterTopics();
        }

        /// <summary>
        /// Splits on the exact, case-sensitive text "DEFINE MODEL". The marker is removed by Split
        /// and then restored with a single space. Example: "DEFINE MODEL A x DEFINE MODEL B y"
        /// gives "DEFINE MODEL A x" and "DEFINE MODEL B y". Any text before the first marker is
        /// also prefixed and returned as a chunk.
        /// </summary>
        private static List<string> SplitModelsText(string modelsText)
        {
            var models = new List<string>();

            string[] splitModels = modelsText.Split(new string[] { "DEFINE MODEL" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var model in splitModels)
            {

                var cleanedModelText = model.Trim();

                // Chunks that are only whitespace, such as the gap between two markers, are
                // dropped.
                if (!string.IsNullOrWhiteSpace(cleanedModelText))
                {
                    models.Add("DEFINE MODEL " + cleanedModelText);
                }
            }

            return models;
        }

        /// <summary>
        /// Validates the text by parsing, checks tier caps for new names, and rewrites the file
        /// with any same-named entry replaced. It then clears the old in-memory state, registers
        /// only the new model and refreshes its topics and dependents.
        /// </summary>
        public static CommandResult AddModel(string modelText)
        {
            var result = new CommandResult();
            try
            {
                // Unescape frontend sanitization (e.g. "\n" -> "\\n") to restore proper newlines for parsing
                modelText = UnescapeModelText(modelText);

                // Step 1: Try parsing the model first to ensure it's valid
                var parseResult = TryParseModel(modelText);
                // On a parse failure nothing is written, and the line, column and numbered source
                // lines are returned for display.
                if (!parseResult.Success)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the model.";
                    result.Errors = parseResult.Errors;
                    result.EntityType = "Model";
                    result.ErrorLine = parseResult.ErrorLine;
                    result.ErrorColumn = parseResult.ErrorColumn;
                    PopulateSourceContext(result, modelText);
                    return result;
                }

                // ParsedModel is set whenever TryParseModel reports success.
                string newModelName = parseResult.ParsedModel.Name;

                // Step 2: Read and parse the existing .model file
                string existingText = File.Exists(modelsFilePath) ? File.ReadAllText(modelsFilePath) : string.Empty;
                var modelTexts = SplitModelsText(existingText);

                // Step 3.1.4: Model count cap — if this is a new model (not a
                // replace), reject when already at the tier's Model limit.
                var willBeNew = !modelTexts.Any(mText =>
                    string.Equals(GetModelName(mText), newModelName, StringComparison.OrdinalIgnoreCase));
                // Counts models in the file, not in memory. Example: with a limit of 5 and five
                // models in the file, a new name is rejected, but a redefinition of an existing
                // name is accepted.
                if (willBeNew && modelTexts.Count >= TierLimits.ModelLimit)
                {
                    result.Success = false;
                    result.Message = $"Tier of Broker limited for Models. Max allowed {TierLimits.ModelLimit}. Please contact Calrorel: " +
                                     "<a href=\"https://calrorel.org/contact\">Calrorel</a>";
                    return result;
                }

                // Step 3.1.5: Artifact cap — Models count toward the artifact aggregate.
                if (willBeNew && LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    result.Success = false;
                    result.Message = $"Artifact budget exceeded. Max {TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " +
                                     "Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel</a>";
                    return result;
                }

                // Step 3: Check if a model with the same name exists
                var existingModel = modelTexts.FirstOrDefault(mText =>
                    string.Equals(GetModelName(mText), newModelName, StringComparison.OrdinalIgnoreCase));

                // Only the first matching chunk is removed if the file holds the name more than
                // once.
                bool isReplacing = existingModel != null;

                if (isReplacing)
                {
                    modelTexts.Remove(existingModel); // Remove the old model from the list
                }

                // Step 4: Remove existing model from memory if it exists
                var existingParsedModel = FindModel(m => string.Equals(m.Name, newModelName, StringComparison.OrdinalIgnoreCase));
                // In-memory removal is done separately from the file match, and it clears every
                // registry entry so the Dictionary.Add in RegisterSingleModelInMemory does not
                // collide.
                if (existingParsedModel != null)
                {
                    LOT.ScriptManager.RemoveEntityFromTopicMap(existingParsedModel.Name, isModel: true);
                    RemoveModelNode(existingParsedModel);
                    CompiledModelScripts.Remove(existingParsedModel.Name);
                    ModelFetchDefinitions.Remove(existingParsedModel.Name);
                }

                // Step 5: Append the new model text
                modelTexts.Add(modelText.Trim());

                // Step 6: Write the updated models file
                string updatedFileContent = string.Join($"{Environment.NewLine}{Environment.NewLine}", modelTexts);
                File.WriteAllText(modelsFilePath, updatedFileContent);

                // Step 7. Add the new model directly to memory
                RegisterSingleModelInMemory(parseResult.ParsedModel, modelText);
                
                // Add to topic map directly
                LOT.ScriptManager.AddModelToTopicMap(parseResult.ParsedModel);
                // Only this model's topics are added, not a full rebuild of the routing map.
                LOT.ScriptManager.RegisterModelTopics(parseResult.ParsedModel);

                // Process any pending models/actions that can now be resolved
                DependencyManager.ProcessPendingItems();

                // Dependent actions are reloaded only when an existing model was replaced.
                if (isReplacing)
                {
                    ActionHandler.ReloadDependentActions(newModelName);
                }

                // Success
                result.Success = true;
                result.EntityName = newModelName;
                // On success, Message carries just the model name.
                result.Message = newModelName;
                return result;
            }
            catch (Exception ex)
            {
                // Steps already done before the exception, such as writing the file, are not
                // undone.
                result.Success = false;
                result.Message = "An unexpected error occurred while adding the model.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Parses the text again to produce generated code, but registers the model object passed
        /// in. It skips the tier checks, so callers must apply them first. Panels that reference
        /// the model are recompiled at the end.
        /// </summary>
        public static void RegisterSingleModelInMemory(LOT.ModelProvider model, string modelText)
        {
            var lexer = new LOT.Lexer();
            var tokens = lexer.Tokenize(modelText);
            var parser = new LOT.ASTParser(tokens);
            var script = parser.Parse(modelText, LOT.ParseType.Model);

            // Generate the compiled C# code with full expression resolution
            // Using 4-parameter version to ensure ModelProvider static fields are included
            var generator = new LOT.CSharpGenerator();
            string generatedCode = generator.Generate(script.RunActions, int.MaxValue, false, false);

            // Only declared models (DEFINE MODEL X; without BaseTopic) don't need compilation
            if (model.IsDeclaredModel)
            {
                // Declared-only models get no compiled script entry.
                AddModelNode(model);
            }
            else
            {
                var lotScript = new LOT.LOTScript(model.Name, generatedCode);
                model.DependentTopics = LOT.ScriptManager.CollectDependentTopics(model, null);
                AddModelNode(model); // Add the new model
                // Throws if the name still has a script, which is why AddModel removes the old
                // entry first.
                CompiledModelScripts.Add(model.Name, lotScript); // Store the compiled script
            }

            RegisterModelFetchDefinitions(model.Name, model.FetchClauses);

            // Register Protobuf schema
            if (!string.IsNullOrEmpty(model.BaseTopic))
            {
                if (model.OutputFormat == TalroTix.Serialization.ModelOutputFormat.PROTOBUF ||
                    model.OutputFormat == TalroTix.Serialization.ModelOutputFormat.BOTH)
                {
                    TalroTix.Serialization.ProtobufService.RegisterTopicSchema(model.BaseTopic, model);
                }
            }

            // Recompile panels that reference this model (Phase 1: proper binding resolution)
            Visus.VisusHandler.RecompilePanelsReferencingModel(model.Name);
        }

        /// <summary>
        /// Never throws. Failures are returned in Errors, and ErrorLine and ErrorColumn are set
        /// only when a LotSyntaxException is caught; otherwise they stay null.
        /// </summary>
        private static ModelParseResult TryParseModel(string modelText)
        {
            var result = new ModelParseResult();

            try
            {
                var lexer = new Lexer();
                var tokens = lexer.Tokenize(modelText);
                var parser = new ASTParser(tokens);

                // Parse the model (we could also support views, but currently only handling models for add)
                var script = parser.Parse(modelText, ParseType.Model);

                if (script.RunActions is LOT.ModelProvider model)
                {
                    result.Success = true;
                    result.ParsedModel = model;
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
                result.Errors.Add($"Parsing error: {ex.Message}");
                result.ErrorLine = (ex as LOT.Validation.LotSyntaxException)?.Line;
                result.ErrorColumn = (ex as LOT.Validation.LotSyntaxException)?.Column;
            }

            return result;
        }


        private static string UnescapeModelText(string modelText)
        {
            // CodeEditor sometimes sends literal Slash-N strings instead of real newlines when edited.
            modelText = modelText.Replace("\\n", "\n");

            return modelText;
        }

        /// <summary>
        /// Populates result.SourceLines with the source lines at any error-line numbers
        /// so the AI can see the exact content near each error location.
        /// </summary>
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            // With empty text or no errors, SourceLines is left unset.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0) return;

            // Every line is stored, keyed from 1, with the trailing carriage return removed. Each
            // line first passes through the WITH-clause redaction.
            var lines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();

            for (int i = 0; i < lines.Length; i++)
            {
                result.SourceLines[i + 1] = LotCommandDispatcher.RedactSensitiveWithClauses(lines[i].TrimEnd('\r'));
            }
        }

        /// <summary>
        /// Reads the file directly, so an exception from a missing file reaches the caller. On a
        /// match the file is rewritten and all model state is reloaded from it rather than removing
        /// one entry.
        /// </summary>
        public static CommandResult RemoveModel(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                return new CommandResult
                {
                    Success = false,
                    Message = $"Model name is empty."
                };
            }

            // Normalize input to avoid whitespace issues
            modelName = modelName.Trim();

            // Read the current .model file content
            string fileContent = File.ReadAllText(modelsFilePath);

            // Split into individual model texts
            var modelTexts = SplitModelsText(fileContent);

            // Find the model text that matches the given model name
            string? modelToRemove = modelTexts.FirstOrDefault(modelText =>
                string.Equals(GetModelName(modelText)?.Trim(), modelName, StringComparison.OrdinalIgnoreCase));

            // When the name is not found, nothing is written and in-memory state is unchanged.
            if (modelToRemove != null)
            {
                // Remove the model
                modelTexts.Remove(modelToRemove);

                // Recombine and write back to the file
                string updatedFileContent = string.Join(Environment.NewLine, modelTexts);
                // Remaining entries are joined with a single newline.
                File.WriteAllText(modelsFilePath, updatedFileContent);

                // Reload all metadata and scripts once
                ClearModelNodes();
                CompiledModelScripts.Clear();
                ModelFetchDefinitions.Clear();

                LoadModelsFromFile(modelsFilePath);
                // The reload parses every remaining model again, including dependency deferral,
                // tier checks and topic registration.
                CompileModels();
                
                // Rebuild topic routing map after removing the model
                LOT.ScriptManager.RebuildTopicRoutingMap();
                
                // Reload actions that depend on this model
                ActionHandler.ReloadDependentActions(modelName);

                // Withdraws the removed name from the Models system-topic listing.
                Helpers.EntitySysTopics.Retract("Models", modelName);

                return new CommandResult
                {
                    Success = true,
                    EntityName = modelName,
                    Message = $"Model '{modelName}' removed successfully."
                };
            }
            else
            {
                return new CommandResult
                {
                    Success = false,
                    Message = $"Model '{modelName}' not found."
                };
            }
        }



        /// <summary>
        /// Models owned by a thing are left alone. If any exist, only the others are removed, one
        /// at a time; otherwise the file and all in-memory state are cleared together.
        /// </summary>
        public static CommandResult RemoveAllModels()
        {
            // Thing-owned children are immutable wholesale — never delete them here.
            var (removable, owned) = Things.ThingOwnedChildGuard.Partition(
                SnapshotModels().ToList(), Things.ThingClauseKind.Model, m => m.Name);

            // Each RemoveModel call rewrites the file and reloads everything, so removing N models
            // means N full reloads.
            if (owned.Count > 0)
                return RemoveAllModelsExcept(removable, owned);

            try
            {
                // Snapshot model names before removal so downstream entities
                // (visuals, actions, topics) can be notified pivotally.
                var modelNames = SnapshotModels().Select(m => m.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

                // Clear the .model file
                File.WriteAllText(modelsFilePath, string.Empty);

                // Clear all in-memory data
                ClearModelNodes();
                CompiledModelScripts.Clear();
                ModelFetchDefinitions.Clear();
                
                // Rebuild topic routing map after clearing all models
                LOT.ScriptManager.RebuildTopicRoutingMap();
                
                // Reload models from file (in case file was modified externally)
                LoadModelsFromFile(modelsFilePath);
                // The reload reads the file that was just emptied, so Models stays empty unless
                // the file was changed in between.
                CompileModels();

                // Trigger pivotal reloads for any dependents per-model.
                foreach (var name in modelNames)
                {
                    // Every former model name triggers a reload of the actions that depend on it.
                    ActionHandler.ReloadDependentActions(name);
                }

                foreach (var name in modelNames)
                    Helpers.EntitySysTopics.Retract("Models", name);

                return new CommandResult
                {
                    Success = true,
                    Message = "All models removed successfully."
                };
            }
            catch (Exception ex)
            {
                return new CommandResult
                {
                    Success = false,
                    Message = $"Failed to remove all models. Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Collects failure messages from each removal. Success is true only when none failed, and
        /// the skipped note for owned models is always added as a warning.
        /// </summary>
        private static CommandResult RemoveAllModelsExcept(List<LOT.ModelProvider> removable, List<LOT.ModelProvider> owned)
        {
            var result = new CommandResult();
            foreach (var m in removable)
            {
                var r = RemoveModel(m.Name);
                if (!r.Success) result.Errors.Add(r.Message);
            }
            var note = Things.ThingOwnedChildGuard.SkippedNote("model(s)",
                owned.Select(m => m.Name).ToList());
            result.Warnings.Add(note);
            result.Success = result.Errors.Count == 0;
            result.Message = result.Success
                ? $"All models removed successfully. {note}"
                : $"Failed to remove all models. {string.Join(" ", result.Errors)} {note}";
            return result;
        }


        /// <summary>
        /// Walks a dotted path through nested fields to find the topic a field write goes to.
        /// Example: for model Pump with base topic plant/pump/, path status.speed and no mapped
        /// topic, the result is plant/pump/status/speed.
        /// </summary>
        public static bool TryResolveFieldWriteTopic(string modelName, string fieldPath, out string topic, out LOT.ModelProvider model)
        {
            topic = null;
            // The model name is matched case-insensitively. The out model is set even when the
            // method then returns false.
            model = FindModel(m => string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase));
            if (model == null || string.IsNullOrWhiteSpace(fieldPath)) return false;

            var segments = fieldPath.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return false;

            LOT.IModelContainer container = model;
            LOT.ModelProvider.ModelField resolved = null;
            foreach (var segment in segments)
            {
                resolved = null;
                // When a container has no Fields, resolved stays null and the walk returns false.
                // An exact key lookup is tried before the case-insensitive scan.
                if (container.Fields != null && !container.Fields.TryGetValue(segment, out resolved))
                {
                    // fallback: case-insensitive scan.
                    resolved = container.Fields.Values.FirstOrDefault(
                        f => string.Equals(f.Name, segment, StringComparison.OrdinalIgnoreCase));
                }
                if (resolved == null) return false;
                container = resolved;
            }

            if (resolved == null) return false;

            // When field.MappedTopic is set, writes go to that exact topic.
            // Otherwise, fall back to model.BaseTopic + "/" + fieldPath.
            if (!string.IsNullOrWhiteSpace(resolved.MappedTopic))
            {
                topic = resolved.MappedTopic;
                return true;
            }
            if (!string.IsNullOrWhiteSpace(model.BaseTopic))
            {
                var joined = string.Join("/", segments);
                // Segments are joined as the caller typed them, not in the stored case of the
                // field names. Any trailing slash on the base topic is trimmed first.
                topic = model.BaseTopic.TrimEnd('/') + "/" + joined;
                return true;
            }
            // With no mapped topic and no base topic, the method returns false and topic stays
            // null.
            return false;
        }

        private static string GetModelName(string modelText)
        {
            // Finds the first match anywhere in the text, ignoring case. The name is the run of
            // word characters after the keywords, or null if there is no match.
            var match = Regex.Match(modelText, @"DEFINE\s+MODEL\s+(\w+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        private static void CompileModels()
        {
            foreach (var model in CompiledModelScripts.Values)
            {
            }
        }

        /// <summary>
        /// This nested type, not the namespace-level one of the same name, is what TryParseModel
        /// creates inside ModelHandler. It also carries the syntax error line and column.
        /// </summary>
        public class ModelParseResult
        {
            public bool Success { get; set; }
            public LOT.ModelProvider? ParsedModel { get; set; }
            public List<string> Errors { get; set; } = new();
            public int? ErrorLine { get; set; }
            public int? ErrorColumn { get; set; }

            public ModelParseResult()
            {
                Success = false;
            }
        }


    }

    /// <summary>
    /// Carries the name of the missing model alongside the message. The second constructor also
    /// keeps the inner exception.
    /// </summary>
    public class ModelNotFoundException : Exception
    {
        public string ModelName { get; }

        public ModelNotFoundException(string modelName, string message)
            : base(message)
        {
            ModelName = modelName;
        }

        public ModelNotFoundException(string modelName, string message, Exception innerException)
            : base(message, innerException)
        {
            ModelName = modelName;
        }
    }

    public class ModelAddResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>
    /// Outside ModelHandler this name refers to this shorter type, which has no line or column.
    /// </summary>
    public class ModelParseResult
    {
        public bool Success { get; set; }
        public LOT.ModelProvider? ParsedModel { get; set; }
        public List<string> Errors { get; set; } = new();

        public ModelParseResult()
        {
            Success = false;
        }
    }

    /// <summary>
    /// One fetch clause registered for a model. FunctionName is derived from the model and table
    /// names, for example Fetch_Pump_readings for model Pump and table readings.
    /// </summary>
    public class ModelFetchDefinition
    {
        public string ModelName { get; set; }
        public string ConnectionName { get; set; }
        public string TableName { get; set; }
        public string FunctionName => $"Fetch_{ModelName}_{TableName}";
        public string Columns { get; set; } = "*";
        public string OrderBy { get; set; } = "";
        public string Limit { get; set; } = "";
        public string Condition { get; set; } = "";
    }
}
