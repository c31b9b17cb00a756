/*
 * Generates C# statement text that, when run, fills a dictionary tree for a model's fields and
 * publishes the values over MQTT through a `globals` object. ProcessNestedFields walks the fields
 * and emits code for each one by kind: model references are fetched with GetModel and merged;
 * arrays are loaded from a collection topic or kept as a growing list; nested objects recurse;
 * mapped-topic scalars are read from a topic; expression-valued scalars are computed. The level
 * argument decides how topic strings are written, as an interpolation hole at the top level or as
 * literal text deeper down. The emitted code assumes `globals`, `baseTopicPattern` and `isKeep`
 * exist where it is placed. Scalar fields are also recorded in the shared assignedVariables and
 * variableFields collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalroTix.LOT;

public partial class CSharpGenerator
{
    /// <summary>
    /// Returns the generated statements for one level of fields. Callers pass the level of the
    /// parent, and the method increments it before use, so every generated line for a field sits
    /// under one `level &lt; 2` test. Recursion for nested objects passes the incremented value, so
    /// each child goes one level deeper.
    /// </summary>
    string ProcessNestedFields(IEnumerable<ModelProvider.ModelField> fields, IModelContainer container, string parentPath, string parentDict, string parentTopicVar, int level , ModelProvider.ModelTypeBehaviour behaviour = ModelProvider.ModelTypeBehaviour.Default)
    {
        var sb = new StringBuilder();
        // Example: a top-level call with level 0 works at level 1, and its nested children are
        // generated at level 2.
        level++;
        if (level > 1)
        {
            
            // At deeper levels parentTopicVar arrives as a quoted literal built by this method,
            // such as "{root}/a". Trimming the quotes lets it be spliced as plain text into
            // another interpolated string, so child field b yields $"{root}/a/b". In that result
            // `root` is still an interpolation hole in the generated code.
            parentTopicVar = parentTopicVar.Trim('"');
        }

        // When the behaviour is Collapsed, most per-field publishes are skipped, but values are
        // still written into the dictionaries.
        var showTopics = behaviour != ModelProvider.ModelTypeBehaviour.Collapsed;
        
        foreach (var field in fields)
        {

      
            var fieldKey = field.Name;
            // Example: parentPath "a.b" and field "c" give "a.b.c" and the variable prefix
            // "a_b_c". Every generated local is named from this prefix, so it must differ from
            // field to field within one generated scope.
            var fullFieldPath = string.IsNullOrEmpty(parentPath) ? field.Name : parentPath + "." + field.Name;
            var varName = fullFieldPath.Replace('.', '_');
            
            // Compute effective dictionary variable
            string effectiveParentDict = parentDict;
            string fieldKeyOnDict = field.Name;

            // Fields typed as another model, either single or array, are filled by fetching that
            // model's data rather than by reading a value.
            if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODEL || field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODELARRAY)
            {
                // Instantiate a model using another model's name
                string modelName = field.DeclaredModelName;
                if (!string.IsNullOrEmpty(modelName))
                {
                    // Build the dynamic topic for the declared model instance.
                    // If a custom topic mapping is provided (e.g. "dpt:boiler:state:main/#")
                    // we use it as the base. Otherwise, we fallback to the parent variable topic pattern.
                    if (!string.IsNullOrEmpty(field.MappedTopic))
                    {
                        // Use mapped topic directly (already does not need resolution to the parent's variable)
                        sb.AppendLine($"string childModelTopic_{varName} = $\"{field.MappedTopic}\";");
                    }
                    else
                    {
                        // At the top level parentTopicVar names a variable of the generated code,
                        // so it is wrapped in braces to become an interpolation hole. Deeper down
                        // it is already literal path text.
                        if (level < 2)
                        {
                            // Use the parent variable topic pattern: e.g. "{scope:state:dpt:pressureHCU}/ROTEST"
                            sb.AppendLine($"string childModelTopic_{varName} = $\"{{{parentTopicVar}}}/{field.Name}\";");
                        }
                        else
                        {
                            // we are in a composition of models, so the naming doesnt follow parent convention
                            sb.AppendLine($"string childModelTopic_{varName} = $\"{parentTopicVar}/{field.Name}\";");
                        }

                    }
                    // The only difference between the two calls is the boolean argument: true for
                    // MODELARRAY and false for a single MODEL.
                    if (field.SpecificType.Type== ExpressionVarHolder.KeywordType.MODELARRAY)
                    {
                        // Retrieve the model data for all instances found
                        sb.AppendLine($"var {varName}_modelData = globals.GetModel(\"{modelName}\", childModelTopic_{varName},true,\"{field.Name}\");");
                    }
                    else
                    {
                        // Retrieve the model data for a single instance
                        sb.AppendLine($"var {varName}_modelData = globals.GetModel(\"{modelName}\", childModelTopic_{varName},false,\"{field.Name}\");");
                    }
                    
                    // Assign the retrieved data into the JSON dictionary of the current context
                    sb.AppendLine($"foreach (var entry in {varName}_modelData)");
                    sb.AppendLine("{");
                    // The fetched entries are merged straight into the parent dictionary, not
                    // nested under the field name. A key that already exists is overwritten.
                    sb.AppendLine($"    {effectiveParentDict}[entry.Key] = entry.Value;");
                    sb.AppendLine("}");
                }
                else
                {
                    // A model-typed field with no declared model name stops generation here,
                    // before any code is run.
                    throw new Exception($"Model name not found for field: {field.Name}");
                }
         
                

            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY)
            {
                // ARRAY processing logic
                if (field.IsCollection)
                {
                    // Dynamic collection mapping
                    string collectionTopicPattern = field.MappedTopic;
                    if (level < 2)
                    {
                        sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    else
                    {
                        // we use the parentTopicVar value (without curly brackets) since we are in a composition of models
                        sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    
                    sb.AppendLine($"var resolvedCollectionTopic_{varName} = globals.ResolveWildcardTopic(\"{collectionTopicPattern}\", globals.TriggeredTopicSchema, globals.TriggeredTopic);");
                    sb.AppendLine($"var {varName}_collection = globals.GetCollectionFromTopic(resolvedCollectionTopic_{varName});");
                    // The raw collection text is parsed as a list of dictionaries and replaces
                    // whatever the parent held under this key.
                    sb.AppendLine($"{effectiveParentDict}[\"{fieldKeyOnDict}\"] = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>({varName}_collection);");

                    if (showTopics)
                    {
                        sb.AppendLine("try {");
                        // Errors from the publish are swallowed, so a failed publish does not stop
                        // the rest of the generated code.
                        sb.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, {varName}_collection, \"{container.MqttClientID}\",toPublish: isKeep );");
                        sb.AppendLine("} catch {}");
                    }
                }
                else
                {
                    // Static collection topic mapping
                    sb.AppendLine($"List<Dictionary<string, object>> {varName}_list = null;");
                    sb.AppendLine($"if ({effectiveParentDict}.ContainsKey(\"{fieldKeyOnDict}\") && {effectiveParentDict}[\"{fieldKeyOnDict}\"] != null)");
                    sb.AppendLine("{");
                    sb.AppendLine("    try");
                    sb.AppendLine("    {");
                    sb.AppendLine($"        {varName}_list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>({effectiveParentDict}[\"{fieldKeyOnDict}\"].ToString());");
                    sb.AppendLine("    }");
                    sb.AppendLine("    catch {}");
                    sb.AppendLine("}");
                    sb.AppendLine($"if ({varName}_list == null) {varName}_list = new List<Dictionary<string, object>>();");
                    // Each run of the generated code appends exactly one new item to the list. A
                    // list holding two items grows to three.
                    sb.AppendLine($"var new_{varName}_item = new Dictionary<string, object>();");

                    if (field.IsNested && field.Fields.Count > 0)
                    {
                        string itemPath = level < 2 ? $"\"{{{parentTopicVar}}}/{field.Name}\"" : $"\"{parentTopicVar}/{field.Name}\"";
                        // Subfields of the new item are always generated with Collapsed behaviour,
                        // whatever behaviour this call received.
                        sb.AppendLine(GenerateNestedArraySubfields(field, container, fullFieldPath, $"new_{varName}_item", itemPath,level,ModelProvider.ModelTypeBehaviour.Collapsed));
                    }

                    sb.AppendLine($"{varName}_list.Add(new_{varName}_item);");
                    sb.AppendLine($"{effectiveParentDict}[\"{fieldKeyOnDict}\"] = {varName}_list;");


                    if (level < 2)
                    {
                        sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    else
                    {
                        sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    
                    // The whole list is published as one JSON payload even when showTopics is
                    // false. Only the per-item publishes below depend on it.
                    sb.AppendLine("try {");
                    sb.AppendLine($"    var arrPayload_{varName} = JsonConvert.SerializeObject({varName}_list);");
                    sb.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, arrPayload_{varName}, \"{container.MqttClientID}\",toPublish: isKeep );");

                    sb.AppendLine("} catch {}");
                    
                    if (showTopics)
                    {
                        // Items are published to numbered subtopics starting at zero, so a
                        // three-item list goes to <fieldTopic>/0, /1 and /2. The index advances
                        // outside the try, so a failed item does not shift the numbers of later
                        // items.
                        sb.AppendLine($"int idx_{varName} = 0;"); 
                        sb.AppendLine($"foreach (var item in {varName}_list)");
                        sb.AppendLine("{");
                        sb.AppendLine("    try");
                        sb.AppendLine("    {");
                        sb.AppendLine($"        string itemTopic = resolvedFieldTopic_{varName} + \"/\" + idx_{varName}.ToString();");
                        sb.AppendLine("        var itemPayload = JsonConvert.SerializeObject(item);");
                        sb.AppendLine($"        globals.PublishAsync(itemTopic, itemPayload, \"{container.MqttClientID}\",toPublish: isKeep);");
                        sb.AppendLine("    }");
                        sb.AppendLine("    catch {}");
                        sb.AppendLine($"    idx_{varName}++;");
                        sb.AppendLine("}");

                    }

                }

            }
            else if (field.IsNested)
            {
                // 1. resolve the mapped topic pattern for the nested object
                sb.AppendLine($"string mappedTopicPattern_{varName} = \"{field.MappedTopic ?? ""}\";");
                // A null MappedTopic is emitted as an empty pattern string, so this declaration is
                // always valid code.
                sb.AppendLine($"string resolvedMappedTopic_{varName} = globals.ResolveWildcardTopic(mappedTopicPattern_{varName}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");
                // 2. resolve the field’s own sub-topic relative to the parent
                if (level < 2)
                {
                    sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                }
                else
                {
                    // if we are in the context of a model compossed within a model, we do not use the {} brackets
                    sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                }

                // 3. build the Dictionary node
                sb.AppendLine($"var {varName}_dict = new Dictionary<string, object>();");
                // The existing value under the key is round-tripped through ToString and
                // re-parsed. If parsing fails, the fresh empty dictionary is kept.
                sb.AppendLine($"if ({effectiveParentDict}.ContainsKey(\"{fieldKeyOnDict}\"))");
                sb.AppendLine("{");
                sb.AppendLine("    try");
                sb.AppendLine("    {");
                sb.AppendLine($"        {varName}_dict = JsonConvert.DeserializeObject<Dictionary<string, object>>({effectiveParentDict}[\"{fieldKeyOnDict}\"].ToString());");
                sb.AppendLine("    }");
                sb.AppendLine("    catch {}");
                sb.AppendLine("}");

                // 4. recursive mapping for the nested children
                string childTopicVar = level < 2 ? $"\"{{{parentTopicVar}}}/{field.Name}\"" : $"\"{parentTopicVar}/{field.Name}\"";
                // Children write into `{varName}_dict`, and their topics are built from this
                // field's topic path. The dictionary is attached to the parent only after all
                // children have filled it.
                sb.AppendLine(ProcessNestedFields(field.Fields.Values, container, fullFieldPath, $"{varName}_dict", childTopicVar,level,behaviour));

                // 5. finally assign the dict to the parent json property
                sb.AppendLine($"{effectiveParentDict}[\"{fieldKeyOnDict}\"] = {varName}_dict;");

                // The whole nested object is published as serialized JSON to the field's own
                // topic.
                if (behaviour != ModelProvider.ModelTypeBehaviour.Collapsed)
                { 
                    sb.AppendLine("try");
                    sb.AppendLine("{");
                    sb.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, JsonConvert.SerializeObject({varName}_dict), \"{container.MqttClientID}\",toPublish: isKeep);");
                    sb.AppendLine("}");
                    sb.AppendLine("catch {}");
                }
            }
            else if (!string.IsNullOrEmpty(field.MappedTopic))
            {
                // 1. resolve the mapped topic pattern once
                sb.AppendLine($"string mappedTopicPattern_{varName} = \"{field.MappedTopic}\";");
                // The mapped pattern is resolved once against the triggered topic and its schema.
                // The typed value itself is declared by AppendMappedTopicScalar as
                // `{varName}_value`, which the lines below rely on.
                sb.AppendLine($"string resolvedMappedTopic_{varName} = globals.ResolveWildcardTopic(" +
                              $"mappedTopicPattern_{varName}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

                // 2. resolve the full sub-topic path (base + '/' + field name)
                if (level < 2)
                {
                    sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                }
                else
                {

                    // if we are in the context of a model compossed within a model, we do not use the {} brackets
                    sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                }
 
                // 3. extract the typed value from the resolved MQTT topic
                AppendMappedTopicScalar(sb, field, container, varName);

                // Transformations run on a string copy of the value, in list order, with each step
                // rewriting `{varName}_transformed`. The result is then converted back to the
                // field's C# type using the invariant culture. A result that cannot be converted
                // throws in the generated code, because there is no try around it.
                if (field.Transformations != null && field.Transformations.Any())
                {
                    sb.AppendLine($"string {varName}_transformed = globals.ConvertToPublishString({varName}_value);");
                    foreach (var transform in field.Transformations)
                    {
                        sb.AppendLine(GenerateTransformationStep(transform, varName + "_transformed",showTopics));
                    }
                    sb.AppendLine($"{varName}_value = ({GetCSharpType(field.SpecificType.Type)})System.Convert.ChangeType({varName}_transformed, typeof({GetCSharpType(field.SpecificType.Type)}), System.Globalization.CultureInfo.InvariantCulture);");

                }
                // 4. assign the local variable to its JSON dictionary parent
                sb.AppendLine($"{effectiveParentDict}[\"{fieldKeyOnDict}\"] = {varName}_value;");
                


                if (behaviour != ModelProvider.ModelTypeBehaviour.Collapsed)
                {
                    // The null check means a mapped value that was not found is written into the
                    // dictionary but not published.
                    sb.AppendLine($"if({varName}_value != null)");
                    sb.AppendLine("{");
                    sb.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, globals.ConvertToPublishString({varName}_value), \"{container.MqttClientID}\",toPublish: isKeep);");
                    sb.AppendLine("}");
                }
                // 5. track assigned variables
                assignedVariables.Add(fullFieldPath);
                // The dotted path is recorded in assignedVariables, while variableFields is keyed
                // by the underscore variable name. Both are shared across calls on this generator.
                variableFields[varName] = field;
            }
            else if (field.Value != null)
            {
                // Fields with a value expression get their topic resolved the same way as the
                // other kinds, using braces only at the top level.
                if (level < 2)
                {
                    sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                
                }
                else
                {

                    // if we are in the context of a model compossed within a model, we do not use the {} brackets
                    sb.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{field.Name}\", baseTopicPattern, globals.TriggeredTopic);");
                }
                // The expression is turned into C# source text that is evaluated when the
                // generated code runs.
                var valueExpression = Generate(field.Value,int.MaxValue);
                if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.STRING &&
                    field.Value is TimestampExpression tsExp &&
                    (tsExp.FormatType == TimestampExpression.TimestampFormat.UNIX || tsExp.FormatType == TimestampExpression.TimestampFormat.UNIX_MS))
                {
                    // A UNIX or UNIX_MS timestamp stored in a STRING field is cast to long before
                    // ToString. The string therefore holds whole-number digits rather than the
                    // expression's own formatting.
                    sb.AppendLine($"string {varName}_value = ((long){valueExpression}).ToString();");
                }
                else
                { 
                    // Regular scalar mapping
                    sb.AppendLine($"{GetCSharpType(field.SpecificType.Type)} {varName}_value = {valueExpression};");
                }

                // These are the same transformation steps as for mapped scalars. They are applied
                // after the expression value is computed and before it is stored.
                if (field.Transformations != null && field.Transformations.Any())
                {
                    sb.AppendLine($"string {varName}_transformed = globals.ConvertToPublishString({varName}_value);");
                    foreach (var transform in field.Transformations)
                    {
                        sb.AppendLine(GenerateTransformationStep(transform, varName + "_transformed",showTopics));
                    }
                    sb.AppendLine($"{varName}_value = ({GetCSharpType(field.SpecificType.Type)})System.Convert.ChangeType({varName}_transformed, typeof({GetCSharpType(field.SpecificType.Type)}), System.Globalization.CultureInfo.InvariantCulture);");
                }
                // The value is stored under the field's own name in the current dictionary, which
                // is the parent's dictionary variable at nested levels.
                sb.AppendLine($"{effectiveParentDict}[\"{fieldKeyOnDict}\"] = {varName}_value;");
                // Unlike the mapped-topic branch, a null value is still published here. Any
                // exception from the publish is swallowed.
                if (behaviour != ModelProvider.ModelTypeBehaviour.Collapsed)
                {
                    sb.AppendLine("try");
                    sb.AppendLine("{");
                    sb.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, globals.ConvertToPublishString({varName}_value), \"{container.MqttClientID}\",toPublish: isKeep);");
                
                    sb.AppendLine("}");
                    sb.AppendLine("catch {}");
                }
                assignedVariables.Add(fullFieldPath);
                variableFields[varName] = field;
            }
        }
        return sb.ToString();
    }

}
