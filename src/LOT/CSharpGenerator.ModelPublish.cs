using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalroTix.LOT;
using TalroTix.Models;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json;
using static TalroTix.LOT.ModelProvider;


namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
    /// <summary>
    /// Generates nested dictionary/list structures recursively from a field path.
    /// Handles both nested storage (MODEL Device * DATA: Sensor1)  and
    /// bracket notation storage (MODEL Device * DATA[Sensor1])  with nested paths.
    /// </summary>
    /// <param name="fieldPath">The field path (e.g., "Data.Sensor1.Value" or "Data.Values.0.Value" where numbers indicate list indices)</param>
    /// <param name="value">The value to assign at the leaf level</param>
    /// <param name="uniqueSuffix">Unique suffix for variable names to avoid conflicts</param>
    /// <returns>Generated C# code for nested structure assignment</returns>
    private string GenerateNestedFieldAssignment(string fieldPath, string value, string uniqueSuffix)
    {
        // Emits statements that walk or create the containers along a dotted path in modelData_
        // and set the leaf. For example, "Data.Values.0.Value" makes Data a dictionary, Values a
        // list padded to index 0 with a dictionary, and sets ["Value"] on it.
        var sb = new StringBuilder();
        // Every part that parses as an int is treated as a list index, so a field literally named
        // "0" cannot be addressed as a dictionary key.
        var parts = fieldPath.Split('.');
        
        sb.AppendLine($"// Nested assignment for {fieldPath}");
        
        // Base model data variable name
        string currentVar = $"modelData_{uniqueSuffix}";
        
        // Process each level of nesting iteratively
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            bool isLastLevel = (i == parts.Length - 1);
            
            // Check if this part is a list index (numeric)
            if (int.TryParse(part, out int listIndex))
            {
                // This is a list index - access the parent list
                string listVar = $"level_{i}_list_{uniqueSuffix}";
                
                // Ensure the list exists and is of the right type
                sb.AppendLine($"var {listVar} = ({currentVar} as System.Collections.IList);");
                
                // Make sure the list has enough capacity
                sb.AppendLine($"while ({listVar}.Count <= {listIndex})");
                sb.AppendLine("{");
                // Add appropriate empty objects based on the next field
                if (!isLastLevel && int.TryParse(parts[i + 1], out int nextIndex))
                {
                    // Next is also a numeric index - add list
                    sb.AppendLine($"    {listVar}.Add(new List<object>());");
                }
                else if (!isLastLevel)
                {
                    // Next is a field name - add dictionary
                    sb.AppendLine($"    {listVar}.Add(new Dictionary<string, object>());");
                }
                else
                {
                    // This is the last level - add null placeholder
                    sb.AppendLine($"    {listVar}.Add(null);");
                }
                
                sb.AppendLine("}");
                
                // At the leaf, padding leaves nulls, and only the target index receives the value.
                if (isLastLevel)
                {
                    // Set the final value at the specified index
                    sb.AppendLine($"{listVar}[{listIndex}] = {value};");
                }
                else
                {
                    // Ensure the nested structure exists and is the right type
                    string nextVar = $"level_{i}_obj_{uniqueSuffix}";
                    sb.AppendLine($"var {nextVar} = {listVar}[{listIndex}];");
                    
                    // Check if next is also numeric for list or field for object
                    if (int.TryParse(parts[i + 1], out int nextListIndex))
                    {
                        // A slot holding the wrong type, such as a null placeholder or a scalar,
                        // is replaced so that the walk can continue.
                        sb.AppendLine($"if (!({nextVar} is System.Collections.IList))");
                        sb.AppendLine("{");
                        sb.AppendLine($"    {nextVar} = new List<object>();");
                        sb.AppendLine($"    {listVar}[{listIndex}] = {nextVar};");
                        sb.AppendLine("}");
                    }
                    else
                    {
                        sb.AppendLine($"if (!({nextVar} is Dictionary<string, object>))");
                        sb.AppendLine("{");
                        sb.AppendLine($"    {nextVar} = new Dictionary<string, object>();");
                        sb.AppendLine($"    {listVar}[{listIndex}] = {nextVar};");
                        sb.AppendLine("}");
                    }
                    
                    currentVar = nextVar;
                }
            }
            else
            {
                // This is a field name - work with dictionary
                string dictVar = $"level_{i}_dict_{uniqueSuffix}";
                
                // Cast current variable to dictionary
                sb.AppendLine($"var {dictVar} = ({currentVar} as Dictionary<string, object>);");
                
                if (isLastLevel)
                {
                    // Set the final value with the field name as key
                    sb.AppendLine($"{dictVar}[\"{part}\"] = {value};");
                }
                else
                {
                    // Ensure the nested structure exists for the next level
                    sb.AppendLine($"if (!{dictVar}.ContainsKey(\"{part}\") || !({dictVar}[\"{part}\"] is {(int.TryParse(parts[i + 1], out _) ? "System.Collections.IList" : "Dictionary<string, object>")}))");
                    sb.AppendLine("{");
                    // Create appropriate container based on next element
                    if (int.TryParse(parts[i + 1], out _))
                    {
                        // Next is numeric index - need a list
                        sb.AppendLine($"    {dictVar}[\"{part}\"] = new List<object>();");
                    }
                    else
                    {
                        // Next is field name - need a dictionary
                        sb.AppendLine($"    {dictVar}[\"{part}\"] = new Dictionary<string, object>();");
                    }
                    sb.AppendLine("}");
                    
                    // Move to the nested level
                    string nextVar = $"level_{i}_obj_{uniqueSuffix}";
                    sb.AppendLine($"var {nextVar} = {dictVar}[\"{part}\"];");
                    currentVar = nextVar;
                }
            }
        }
        
        return sb.ToString();
    }
    
    /// <summary>
    /// Generates the PUBLISH MODEL statement with schema-defined placement type.
    /// Handles different model behaviors: Merge, Replace, Keep fields.
    /// </summary>
    /// <param name="publishStmt">The parsed publish statement</param>
    /// <returns>The generated C# code</returns>
    private string GeneratePublishWithModel(PublishStatement publishStmt)
    {
        if (publishStmt == null)
        {
            throw new Exception("PublishStatement is null.");
        }
        
        // Look up the model by name
        string modelName = publishStmt.ModelName;
        if (string.IsNullOrEmpty(modelName))
        {
            throw new Exception("Model name is null or empty in PUBLISH MODEL statement.");
        }

        var model = LookupModel(modelName);

        if (model == null)
        {
            var allModels = Models.ModelHandler.SnapshotModels();
            string availableModels = allModels == null
                ? ""
                : string.Join(", ", allModels.Where(m => m != null).Select(m => m.Name));
            string modelNotFoundMessage = string.IsNullOrWhiteSpace(availableModels)
                ? $"Model '{modelName}' not found. No models are currently defined. Cannot generate PUBLISH MODEL statement."
                : $"Model '{modelName}' not found. Available models: [{availableModels}]. Cannot generate PUBLISH MODEL statement.";

            throw new Models.ModelNotFoundException(modelName, modelNotFoundMessage);
        }

        if (publishStmt.FieldAssignments == null)
        {
            throw new Exception($"FieldAssignments is null for model '{modelName}'.");
        }

        var sb = new StringBuilder();

        // Generate unique suffix for variable names to avoid conflicts
        string uniqueSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);
        
        // Resolve wildcard topic: prefer the publish statement's explicit topic; fall back to the
        // model's registered base topic so that models without a hardcoded topic can still publish.
        string publishBaseTopic;
        if (publishStmt.Topic != null)
        {
            publishBaseTopic = Generate(publishStmt.Topic, int.MaxValue);
        }
        else if (!string.IsNullOrEmpty(model.BaseTopic))
        {
            publishBaseTopic = $"\"{model.BaseTopic}\"";
        }
        else
        {
            throw new Exception($"No topic specified for model '{modelName}'. Either specify a topic in PUBLISH MODEL or define a base topic in the model.");
        }
        // The wildcard topic resolves against the triggering topic at run time, so the same
        // statement can publish to different concrete topics.
        sb.AppendLine($"string modelTopicToPublish_{uniqueSuffix} = globals.ResolveWildcardTopic({publishBaseTopic}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

        // Get set of assigned field names for detection
        var assignedFieldNames = publishStmt.FieldAssignments?.Select(a => a.Name).ToHashSet() ?? new HashSet<string>();

        // Determine if model structure is known at compile time.
        // Protobuf schemas are generated asynchronously, so PUBLISH MODEL must not use
        // compile-time field lists for protobuf-capable models.
        bool isCollapsed = model.Behaviour == ModelProvider.ModelTypeBehaviour.Collapsed;
        // Shapeless only when collapsed, not protobuf, and every field without a default is
        // assigned here. Such a model skips loading stored JSON and uses System.Text.Json, so a
        // missing assignment makes it fall back to loading and Newtonsoft.
        bool isShapeless = isCollapsed &&
            model.OutputFormat != Serialization.ModelOutputFormat.PROTOBUF &&
            model.Fields.Values.Where(f => f.Value == null && !f.IsNested).All(f => assignedFieldNames.Contains(f.Name));
        
        // Load existing model data or initialize empty JSON object
        sb.AppendLine($"var modelData_{uniqueSuffix} = new Dictionary<string, object>();");
        // A Replace statement never loads stored data, so the payload holds only what this
        // statement assigns plus defaults. Otherwise protobuf models read the stored bytes, and
        // the JSON path reads the stored text.
        if (model.OutputFormat == Serialization.ModelOutputFormat.PROTOBUF && !publishStmt.Replace)
        {
            // Deserialize existing protobuf payload into modelData_
            sb.AppendLine($"byte[] existingProto_{uniqueSuffix} = globals.GetTopicPayloadBytes(modelTopicToPublish_{uniqueSuffix});");
            sb.AppendLine($"if (existingProto_{uniqueSuffix} != null && existingProto_{uniqueSuffix}.Length > 0)");
            sb.AppendLine("{");
            sb.AppendLine("    try");
            sb.AppendLine("    {");
            sb.AppendLine($"        var _deser_{uniqueSuffix} = TalroTix.Serialization.ProtobufService.DeserializeFromProtobuf(\"{model.Name}\", globals.GetModelFieldTypes(\"{model.Name}\"), existingProto_{uniqueSuffix});");
            sb.AppendLine($"        if (_deser_{uniqueSuffix} != null) modelData_{uniqueSuffix} = _deser_{uniqueSuffix};");
            sb.AppendLine("    }");
            // Bytes that fail to deserialize leave modelData_ as an empty dictionary, so the
            // publish goes on as if nothing was stored.
            sb.AppendLine("    catch { }");
            sb.AppendLine("}");
        }
        else if (!isShapeless)
        {
            // This branch is also taken for Replace statements on JSON models. Replace suppresses
            // the load only for protobuf models.
            sb.AppendLine($"string existingModelPayload_{uniqueSuffix} = globals.GetTopicPayload(modelTopicToPublish_{uniqueSuffix}, true);");
            sb.AppendLine($"if (!string.IsNullOrEmpty(existingModelPayload_{uniqueSuffix}))");
            sb.AppendLine("{");
            sb.AppendLine("    try");
            sb.AppendLine("    {");
            // Prevent Newtonsoft from auto-converting ISO-8601 strings into
            // DateTime / DateTimeOffset. Without this, the value re-emitted on publish becomes
            // a culture-localised date string (e.g. "13/02/2025 09:00:00") that fails the
            // constraint validator. Only enabled when the model carries constraint metadata,
            // so behaviour for unconstrained models is unchanged.
            string dateParseSettings = model.HasConstraintVocabulary
                ? ", TalroTix.Models.ModelPayloadValidator.NoDateParseSettings"
                : "";
            sb.AppendLine($"        modelData_{uniqueSuffix} = JsonConvert.DeserializeObject<Dictionary<string, object>>(existingModelPayload_{uniqueSuffix}{dateParseSettings}) ?? new Dictionary<string, object>();");
            sb.AppendLine("    }");
            // Stored text that is not a JSON object is dropped and the model is rebuilt from an
            // empty dictionary rather than failing the publish.
            sb.AppendLine("    catch");
            sb.AppendLine("    {");
            sb.AppendLine($"        modelData_{uniqueSuffix} = new Dictionary<string, object>();");
            sb.AppendLine("    }");
            sb.AppendLine("}");
        }
        
        // Process top-level field assignments iteratively
        sb.AppendLine();
        
        // Read the previous value of each top-level field from the existing model data
        foreach (var field in model.Fields.Values)
        {
            // Sanitize field name for valid C# identifier (replace dots with underscores)
            string fieldVarName = field.Name.Replace('.', '_');
            string sanitizedFieldName = field.Name;
            
            // Generate appropriate default value based on field type
            if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.DOUBLE ||
                field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS ||
                field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS)
            {
                sb.AppendLine($"double prev_{fieldVarName}_value_{uniqueSuffix} = 0;");
                sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{sanitizedFieldName}\") && modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"] != null)");
                sb.AppendLine("{");
                // The value is formatted and parsed with the invariant culture, so a stored 1.5
                // reads back as 1.5 whatever the host culture. A value that does not parse leaves
                // the previous value at 0.
                sb.AppendLine($"    double.TryParse(System.Convert.ToString(modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out prev_{fieldVarName}_value_{uniqueSuffix});");
                sb.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.INT)
            {
                sb.AppendLine($"int prev_{fieldVarName}_value_{uniqueSuffix} = 0;");
                sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{sanitizedFieldName}\") && modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"] != null)");
                sb.AppendLine("{");
                // The default culture is used here, and a non-integer text such as "3.0" fails to
                // parse, which leaves 0.
                sb.AppendLine($"    int.TryParse(modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"].ToString(), out prev_{fieldVarName}_value_{uniqueSuffix});");
                sb.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.BOOL)
            {
                sb.AppendLine($"bool prev_{fieldVarName}_value_{uniqueSuffix} = false;");
                sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{sanitizedFieldName}\") && modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"] != null)");
                sb.AppendLine("{");
                sb.AppendLine($"    bool.TryParse(modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"].ToString(), out prev_{fieldVarName}_value_{uniqueSuffix});");
                sb.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.STRING ||
                     field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_STRING)
            {
                // The result is "" when the key is absent but null when the key holds null.
                sb.AppendLine($"string prev_{fieldVarName}_value_{uniqueSuffix} = modelData_{uniqueSuffix}.ContainsKey(\"{sanitizedFieldName}\") ? modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"]?.ToString() : \"\";");
            }
            else
            {
                sb.AppendLine($"object prev_{fieldVarName}_value_{uniqueSuffix} = modelData_{uniqueSuffix}.ContainsKey(\"{sanitizedFieldName}\") ? modelData_{uniqueSuffix}[\"{sanitizedFieldName}\"] : null;");
            }
        }
        
        sb.AppendLine();
        
        // Generate initialization for all nested model fields,
        // then process assignments that map to them
        sb.AppendLine(GenerateModelInitialization(model, "modelData_" + uniqueSuffix, uniqueSuffix, publishStmt.FieldAssignments, useStjDeserializer: isShapeless));

        // Constraint payload validation. No-op for unconstrained models.
        if (model.HasConstraintVocabulary)
        {
            // Keys explicitly assigned in this publish statement (dot/bracket paths kept as-is;
            // the runtime re-extraction lowercases them to find span-based constraints).
            var assignedKeys = new List<string>();
            foreach (var field in model.Fields.Values)
            {
                // Nested fields are skipped, so only top-level keys are reported as assigned. A
                // field with a default counts as assigned even when the statement does not set it.
                if (field.IsNested || string.IsNullOrEmpty(field.Name)) continue;
                if (assignedFieldNames.Contains(field.Name) || field.Value != null)
                    assignedKeys.Add(field.Name);
            }
            var assignedArray = string.Join(", ",
                assignedKeys.Select(k => SymbolDisplay.FormatLiteral(k, true)));
            string modelNameLiteral = SymbolDisplay.FormatLiteral(model.Name ?? "", true);
            // The model is looked up again by name at run time, so a model removed after
            // compilation aborts the publish instead of validating against stale metadata.
            sb.AppendLine($"var _constraintModel_{uniqueSuffix} = TalroTix.Models.ModelHandler.FindModelByName({modelNameLiteral});");
            sb.AppendLine($"if (_constraintModel_{uniqueSuffix} == null)");
            sb.AppendLine("{");
            sb.AppendLine($"    throw new TalroTix.Models.ModelConstraintException(\"{model.Name}\", \"\", \"MODEL\", \"Model '{model.Name}' is not registered for constraint validation; publish aborted.\");");
            sb.AppendLine("}");
            // Validation runs after defaults and assignments are applied but before unknown fields
            // are added below, so those extra keys are never checked.
            sb.AppendLine($"TalroTix.Models.ModelPayloadValidator.ValidatePublishModelOrThrow(_constraintModel_{uniqueSuffix}, modelData_{uniqueSuffix}, new string[] {{ {assignedArray} }});");
        }

        // Handle any remaining field assignments that don't map to known model fields
        // (e.g., dynamic fields in shapeless models, or fields with names that need special handling)
        if (publishStmt.FieldAssignments != null)
        {
            // Collect all field paths from the model (including nested ones)
            var allModelFieldPaths = new HashSet<string>();
            CollectAllFieldPaths(model, "", allModelFieldPaths);
            
            // Only assignments whose full dotted path is not a declared field path reach here.
            // Declared paths were already applied during initialization.
            var remainingAssignments = publishStmt.FieldAssignments.Where(a => !allModelFieldPaths.Contains(a.Name)).ToList();

            foreach (var assignment in remainingAssignments)
            {
                string assignmentValue = Generate(assignment.Value, int.MaxValue);

                // Check if field name contains dots, indicating a nested path
                if (assignment.Name.Contains("."))
                {
                    // Generate hierarchical nesting code for the nested path
                    sb.AppendLine("{");
                    // The extra braces scope the level_* variables, because every nested
                    // assignment reuses the same uniqueSuffix and would otherwise redeclare them.
                    sb.AppendLine(GenerateNestedFieldAssignment(assignment.Name, assignmentValue, uniqueSuffix));
                    sb.AppendLine("}");
                }
                else
                {
                    // A key that matches no declared field is set as given, even when its name
                    // duplicates a key already in the payload.
                    sb.AppendLine($"((Dictionary<string, object>)modelData_{uniqueSuffix})[\"{assignment.Name}\"] = {assignmentValue};");
                }
            }
        }

        // Serialize the model data once for all JSON publishes
        if (isShapeless)
            sb.AppendLine($"string updatedPayload_{uniqueSuffix} = System.Text.Json.JsonSerializer.Serialize(modelData_{uniqueSuffix});");
        else
            sb.AppendLine($"string updatedPayload_{uniqueSuffix} = JsonConvert.SerializeObject(modelData_{uniqueSuffix});");

        bool emitJson = model.OutputFormat == Serialization.ModelOutputFormat.JSON || model.OutputFormat == Serialization.ModelOutputFormat.BOTH;
        bool emitProto = model.OutputFormat == Serialization.ModelOutputFormat.PROTOBUF || model.OutputFormat == Serialization.ModelOutputFormat.BOTH;

        if (emitProto)
        {
            // A model that publishes both formats sends protobuf on a "/protobuf" subtopic so it
            // does not overwrite the JSON on the base topic. A protobuf-only model uses the base
            // topic itself.
            sb.AppendLine($"byte[] protoPayload_{uniqueSuffix} = TalroTix.Serialization.ProtobufService.SerializeToProtobuf(\"{model.Name}\", globals.GetModelFieldTypes(\"{model.Name}\"), modelData_{uniqueSuffix});");
            if (model.OutputFormat == Serialization.ModelOutputFormat.BOTH)
                sb.AppendLine($"string protoTopic_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix} + \"/protobuf\";");
            else
                sb.AppendLine($"string protoTopic_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix};");
        }

        sb.AppendLine();

        // Publish based on model behavior (generic, works for any model structure)
        if (model.Behaviour == ModelProvider.ModelTypeBehaviour.Collapsed)
        {
            // Collapsed: publish whole model payload, no field topics
            if (emitJson)
                sb.AppendLine($"globals.PublishAsync(modelTopicToPublish_{uniqueSuffix}, updatedPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
            if (emitProto)
                sb.AppendLine($"globals.PublishBytesAsync(protoTopic_{uniqueSuffix}, protoPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
        }
        else if (model.Behaviour == ModelProvider.ModelTypeBehaviour.Keep)
        {
            // Keep: publish whole model then each field individually without MQTT
            if (emitJson)
            {
                // Keep stores the model and each field with toPublish: false, so the retained
                // values update without being sent over MQTT.
                sb.AppendLine($"globals.PublishAsync(modelTopicToPublish_{uniqueSuffix}, updatedPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos}, toPublish: false);");
                foreach (var topField in model.Fields.Values)
                {
                    string fieldVarName = topField.Name.Replace('.', '_');
                    sb.AppendLine($"string fieldTopic_{fieldVarName}_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix} + \"/{topField.Name}\";");
                    sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{topField.Name}\"))");
                    sb.AppendLine("{");
                    sb.AppendLine($"    var fieldValue_{fieldVarName}_{uniqueSuffix} = modelData_{uniqueSuffix}[\"{topField.Name}\"];");
                    // Dictionaries and lists go out as JSON. Scalars go through ConcatString, so a
                    // field topic carries the bare value, not a JSON literal.
                    sb.AppendLine($"    string fieldPayload_{fieldVarName}_{uniqueSuffix} = fieldValue_{fieldVarName}_{uniqueSuffix} is Dictionary<string, object> || fieldValue_{fieldVarName}_{uniqueSuffix} is System.Collections.IList");
                    sb.AppendLine($"        ? JsonConvert.SerializeObject(fieldValue_{fieldVarName}_{uniqueSuffix})");
                    sb.AppendLine($"        : globals.ConcatString(fieldValue_{fieldVarName}_{uniqueSuffix});");
                    sb.AppendLine($"    globals.PublishAsync(fieldTopic_{fieldVarName}_{uniqueSuffix}, fieldPayload_{fieldVarName}_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos}, toPublish: false);");
                    sb.AppendLine("}");
                }
            }
            if (emitProto)
                sb.AppendLine($"globals.StoreTopicPayloadBytesWithoutMqtt(protoTopic_{uniqueSuffix}, protoPayload_{uniqueSuffix});");
        }
        else
        {
            // Merge / Replace: publish whole model + each field individually
            if (emitJson)
            {
                sb.AppendLine($"globals.PublishAsync(modelTopicToPublish_{uniqueSuffix}, updatedPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
                foreach (var topField in model.Fields.Values)
                {
                    string fieldVarName = topField.Name.Replace('.', '_');
                    sb.AppendLine($"string fieldTopic_{fieldVarName}_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix} + \"/{topField.Name}\";");
                    sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{topField.Name}\"))");
                    sb.AppendLine("{");
                    sb.AppendLine($"    var fieldValue_{fieldVarName}_{uniqueSuffix} = modelData_{uniqueSuffix}[\"{topField.Name}\"];");
                    sb.AppendLine($"    string fieldPayload_{fieldVarName}_{uniqueSuffix} = fieldValue_{fieldVarName}_{uniqueSuffix} is Dictionary<string, object> || fieldValue_{fieldVarName}_{uniqueSuffix} is System.Collections.IList");
                    sb.AppendLine($"        ? JsonConvert.SerializeObject(fieldValue_{fieldVarName}_{uniqueSuffix})");
                    sb.AppendLine($"        : globals.ConcatString(fieldValue_{fieldVarName}_{uniqueSuffix});");
                    sb.AppendLine($"    globals.PublishAsync(fieldTopic_{fieldVarName}_{uniqueSuffix}, fieldPayload_{fieldVarName}_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
                    sb.AppendLine("}");
                }
            }
            if (emitProto)
                sb.AppendLine($"globals.PublishBytesAsync(protoTopic_{uniqueSuffix}, protoPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
        }
        
        // STORE AFTER MODEL hook: emit the model's store clauses after publishing.
        if (model.StoreClauses != null && model.StoreClauses.Any())
        {
            sb.AppendLine();
            // Store clauses are emitted after every publish call, so they run after the publishes
            // have been started.
            sb.AppendLine(GenerateStoreClausesForPublishModel(model, uniqueSuffix));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Recursively generates the initialization of a model's fields into the given container,
    /// applying matching field assignments, nested structures and declared default values.
    /// Fields whose names are all numeric are emitted as an ordered list of elements.
    /// </summary>
    private string GenerateModelInitialization(IModelContainer model, string parentVar, string uniqueSuffix, List<ModelProvider.ModelField> assignments, string parentPath = "", IModelContainer rootModel = null, bool useStjDeserializer = false)
    {
        var sb = new StringBuilder();
        bool isRoot = rootModel == null;
        if (isRoot)
        {
            rootModel = model;
            // The resolvers are built only once at the root. They are cleared at the end, so they
            // exist only during one top-level generation.
            _modelFieldResolvers = BuildModelFieldResolvers(model, parentVar);
        }

        // A container whose field names all parse as integers is rebuilt as a list in numeric
        // order. For example, fields "2", "0", "10" become elements in the order 0, 2, 10, each a
        // fresh dictionary.
        bool isIndexedList = model.Fields.Any() && model.Fields.Values.All(f => int.TryParse(f.Name, out _));
        if (isIndexedList)
        {
            // The list replaces any loaded data at this position, so stored elements are not
            // merged.
            sb.AppendLine($"{parentVar} = new List<object>();");
            foreach (var element in model.Fields.Values.OrderBy(f => int.Parse(f.Name)))
            {
                string elementPath = string.IsNullOrEmpty(parentPath) ? element.Name : $"{parentPath}.{element.Name}";
                string elementVar = $"element_{elementPath.Replace('.', '_')}_{uniqueSuffix}";
                sb.AppendLine("{");
                sb.AppendLine($"    var {elementVar} = new Dictionary<string, object>();");
                sb.AppendLine(GenerateModelInitialization(element, elementVar, uniqueSuffix, assignments, elementPath, rootModel, useStjDeserializer));
                sb.AppendLine($"    ((System.Collections.IList){parentVar}).Add({elementVar});");
                sb.AppendLine("}");
            }
        }
        else
        {
            // Only a first-level nested container is reset to a new dictionary. The root and
            // deeper levels keep their loaded content, and deeper levels get a dictionary from the
            // caller when the field is OBJECT typed.
            if (!parentPath.Contains(".") && parentPath != "")
            {
                sb.AppendLine($"{parentVar} = new Dictionary<string, object>();");
            }

            foreach (var field in model.Fields.Values)
            {
                string currentPath = string.IsNullOrEmpty(parentPath) ? field.Name : $"{parentPath}.{field.Name}";
                string target = $"((Dictionary<string, object>){parentVar})[\"{field.Name}\"]";
                // The match is on the full dotted path from the root, so "A.B" applies only to
                // field B inside A.
                var assignment = assignments.FirstOrDefault(a => a.Name == currentPath);

                if (assignment != null)
                {
                    string assignedValue = GenerateModelFieldAssignmentValue(field, assignment.Value, rootModel);
                    bool isObjectField = field.SpecificType.Type == ExpressionVarHolder.KeywordType.OBJECT;
                    bool isArrayField = field.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY ||
                                        field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODELARRAY;
                    bool valueIsStructured = assignment.Value.Acumulator.Type == ExpressionVarHolder.KeywordType.OBJECT ||
                                             assignment.Value.Acumulator.Type == ExpressionVarHolder.KeywordType.ARRAY;
                    bool valueIsBytes = assignment.Value.Acumulator.Type == ExpressionVarHolder.KeywordType.BYTES ||
                                        IsProtobufEmptyObjectAssignment(field, assignment.Value, rootModel);

                    // Bytes, or an empty literal on a protobuf-capable model, are stored as is
                    // instead of being parsed as JSON text.
                    if (isObjectField && valueIsBytes)
                    {
                        sb.AppendLine($"{target} = {assignedValue};");
                    }
                    else if (isObjectField && !valueIsStructured)
                    {
                        // Parse the assigned text as a JSON object
                        if (useStjDeserializer)
                        {
                            // A null value parses "{}". Text that does not parse yields an empty
                            // object rather than an error.
                            sb.AppendLine($"try {{ {target} = System.Text.Json.Nodes.JsonNode.Parse({assignedValue}?.ToString() ?? \"{{}}\"); }}");
                            sb.AppendLine($"catch {{ {target} = new System.Text.Json.Nodes.JsonObject(); }}");
                        }
                        else
                        {
                            sb.AppendLine($"try {{ {target} = JsonConvert.DeserializeObject<Dictionary<string, object>>({assignedValue}?.ToString() ?? \"{{}}\") ?? new Dictionary<string, object>(); }}");
                            sb.AppendLine($"catch {{ {target} = new Dictionary<string, object>(); }}");
                        }
                    }
                    else if (isArrayField && !valueIsStructured)
                    {
                        // Parse the assigned text as a JSON array
                        if (useStjDeserializer)
                        {
                            sb.AppendLine($"try {{ {target} = System.Text.Json.Nodes.JsonNode.Parse({assignedValue}?.ToString() ?? \"[]\"); }}");
                            sb.AppendLine($"catch {{ {target} = new System.Text.Json.Nodes.JsonArray(); }}");
                        }
                        else
                        {
                            sb.AppendLine($"try {{ {target} = JsonConvert.DeserializeObject<List<object>>({assignedValue}?.ToString() ?? \"[]\") ?? new List<object>(); }}");
                            sb.AppendLine($"catch {{ {target} = new List<object>(); }}");
                        }
                    }
                    else
                    {
                        sb.AppendLine($"{target} = {assignedValue};");

                        // Constrained top-level scalars fall back to their declared default when the assignment yields null
                        if (parentPath.Length == 0 && field.Value != null)
                        {
                            var constrainedModel = rootModel as ModelProvider;
                            if (constrainedModel != null && constrainedModel.HasConstraintVocabulary &&
                                TalroTix.Models.ModelPayloadValidator.IsScalar(field.SpecificType.Type))
                            {
                                string defaultValue = Generate(field.Value, int.MaxValue, true);
                                sb.AppendLine($"if ({target} == null) {target} = {defaultValue};");
                            }
                        }
                    }
                }
                else if (field.IsNested || assignments.Any(a => a.Name.StartsWith(currentPath + ".", StringComparison.Ordinal)))
                {
                    if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.OBJECT)
                    {
                        sb.AppendLine($"{target} = new Dictionary<string, object>();");
                    }
                    sb.AppendLine(GenerateModelInitialization(field, target, uniqueSuffix, assignments, currentPath, rootModel, useStjDeserializer));
                }
                else if (field.Value != null)
                {
                    string defaultValue = Generate(field.Value, int.MaxValue, true);
                    // A default is written only when the field has neither an assignment nor
                    // nested content. It overwrites any value loaded from storage.
                    sb.AppendLine($"{target} = {defaultValue};");
                }
            }
        }

        if (isRoot)
        {
            _modelFieldResolvers = null;
        }

        return sb.ToString();
    }
    
    /// <summary>
    /// Resolves a PUBLISH MODEL field assignment's generated C# expression. An empty literal
    /// (<c>[]</c>, <c>{}</c>) becomes an empty dictionary for MODEL fields, or an empty byte
    /// array for OBJECT fields of protobuf-capable models; everything else goes through the
    /// ordinary expression path.
    /// </summary>
    private string GenerateModelFieldAssignmentValue(ModelProvider.ModelField field, ASTNode value, IModelContainer rootModel)
    {
        // An empty literal becomes a new dictionary for MODEL fields and an empty byte array for
        // OBJECT fields of protobuf-capable models. Any other empty literal goes through Generate.
        if (value is LiteralExpression emptyLiteral && emptyLiteral.isEmpty)
        {
            if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODEL)
            {
                return "new Dictionary<string, object>()";
            }

            if (IsProtobufEmptyObjectAssignment(field, value, rootModel))
            {
                return "Array.Empty<byte>()";
            }
        }

        return Generate(value, int.MaxValue);
    }

    private static bool IsProtobufEmptyObjectAssignment(ModelProvider.ModelField field, ASTNode value, IModelContainer rootModel)
    {
        // True only for an empty literal assigned to an OBJECT field of a root model whose output
        // includes protobuf, either PROTOBUF or BOTH.
        return value is LiteralExpression emptyLiteral &&
            emptyLiteral.isEmpty &&
            field.SpecificType.Type == ExpressionVarHolder.KeywordType.OBJECT &&
            rootModel is ModelProvider modelProvider &&
            (modelProvider.OutputFormat == Serialization.ModelOutputFormat.PROTOBUF ||
             modelProvider.OutputFormat == Serialization.ModelOutputFormat.BOTH);
    }

    private Dictionary<string, string> BuildModelFieldResolvers(IModelContainer model, string rootVar, string parentAccessor = null, string parentPath = "")
    {
        var resolvers = new Dictionary<string, string>();
        // Each nested level wraps its parent's indexer in a dictionary cast, so a resolver reads
        // through every level of the path.
        string parentAccess = parentAccessor ?? $"((Dictionary<string, object>){rootVar})";
        
        foreach (var field in model.Fields.Values)
        {
            var currentPath = string.IsNullOrEmpty(parentPath) ? field.Name : $"{parentPath}.{field.Name}";
            
            var raw = $"{parentAccess}[\"{field.Name}\"]";
            string resolver;
            switch (field.SpecificType.Type)
            {
                case ExpressionVarHolder.KeywordType.INT:
                    resolver = $"globals.ConvertToInt({raw})"; break;
                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    resolver = $"globals.ConvertToDouble({raw})"; break;
                case ExpressionVarHolder.KeywordType.BOOL:
                    resolver = $"globals.ConvertToBool({raw})"; break;
                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    // A missing or null string reads as "" instead of null.
                    resolver = $"{raw}?.ToString() ?? \"\""; break;
                default:
                    resolver = raw; break;
            }
            // Keys are full dotted paths. A nested entry with the same key as an earlier one
            // overwrites it.
            resolvers[currentPath] = resolver;
            
            if (field.IsNested && field.Fields != null && field.Fields.Count > 0)
            {
                var nestedParentAccess = $"((Dictionary<string, object>){raw})";
                var nested = BuildModelFieldResolvers(field, rootVar, nestedParentAccess, currentPath);
                foreach (var kvp in nested) resolvers[kvp.Key] = kvp.Value;
            }
        }
        return resolvers;
    }
    
    /// <summary>
    /// Recursively collects all field paths from a model, including nested fields.
    /// Used to detect which field assignments reference valid model fields.
    /// </summary>
    /// <param name="model">The model to scan</param>
    /// <param name="parentPath">Current path prefix (empty for root)</param>
    /// <param name="paths">Collection to add paths to</param>
    private void CollectAllFieldPaths(IModelContainer model, string parentPath, HashSet<string> paths)
    {
        foreach (var field in model.Fields.Values)
        {
            var currentPath = string.IsNullOrEmpty(parentPath) ? field.Name : $"{parentPath}.{field.Name}";
            // Container fields and their descendants are both added, so an assignment to either
            // counts as a declared path.
            paths.Add(currentPath);
            
            // If this field is nested, recurse into its nested fields
            if (field.IsNested && field.Fields != null && field.Fields.Count > 0)
            {
                CollectAllFieldPaths(field, currentPath, paths);
            }
        }
    }

    /// <summary>
    /// MQTT publish helpers take <c>string payload</c>.
    /// Topics whose MESSAGE is declared as <c>BYTES</c> must be sent raw via PublishBytesAsync only.
    /// </summary>
    private static bool IsBytesPayloadExpression(ASTNode node)
    {
        return node is PayloadExpression pe && pe.SpecificType == ExpressionVarHolder.KeywordType.BYTES;
    }

    private void AppendTopicPublish(
        StringBuilder sb,
        PublishStatement publish,
        string stringPayloadExpr,
        string bytesVariable = null)
    {
        // An explicit bytes variable takes precedence. Otherwise a BYTES-typed message uses
        // "payload_bytes_event", which the surrounding generated code must declare.
        if (bytesVariable != null || IsBytesPayloadExpression(publish.Message))
        {
            string bytesVar = bytesVariable ?? "payload_bytes_event";
            if (publish.toPublish)
            {
                sb.AppendLine($"globals.PublishBytesAsync(resolvedBaseTopic, {bytesVar}, clientId, {publish.Retain.ToString().ToLower()}, {publish.QOS});");
            }
            else
            {
                // The store-only branch passes clientId but no retain or qos, because nothing is
                // sent over MQTT.
                sb.AppendLine($"globals.StoreTopicPayloadBytesWithoutMqtt(resolvedBaseTopic, {bytesVar}, clientId);");
            }

            return;
        }

        sb.AppendLine(
            $"globals.PublishAsync(resolvedBaseTopic, {stringPayloadExpr}, clientId, {publish.Retain.ToString().ToLower()}, {publish.QOS}, {publish.toPublish.ToString().ToLower()});");
    }
    }
}
