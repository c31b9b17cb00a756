/*
 * Emits C# source text for a model's STORE clauses, for store-condition expressions, and for field
 * assignments with chained transformations. GenerateStoreClausesForPublishModel writes a lookup of
 * the model's fields, then one store call per clause, wrapped in an if when the clause has a
 * condition. GenerateStoreCondition gathers typed field-read expressions through
 * CollectStoreConditionFields and exposes them in the shared _storeConditionFields while
 * GenerateCondition runs. GenerateFieldAssignment feeds a field's value through each
 * transformation in turn before the final assignment. The emitted text refers to names such as
 * globals, modelData_ and updatedPayload_ that must exist where the code is placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
        private string GenerateStoreClausesForPublishModel(ModelProvider model, string uniqueSuffix)
        {
            // With no clauses the method emits nothing at all, not even the model lookup below.
            if (model.StoreClauses == null || !model.StoreClauses.Any())
                return string.Empty;

            var code = new System.Text.StringBuilder();
            // Computed once and handed to every StoreCall in the loop, so all clauses of one model
            // share the same setting.
            var handledScope = _handledScopeDepth > 0;

            // Get model fields for schema handling
            code.AppendLine("// Get model fields for proper schema handling");
            // The suffix keeps emitted variable names distinct when several blocks share one
            // scope; suffix "a1" yields modelForStore_a1 and modelFieldsForStore_a1.
            code.AppendLine($"var modelForStore_{uniqueSuffix} = TalroTix.Models.ModelHandler.FindModel(m => m.Name == \"{model.Name}\");");
            // The null-conditional makes the fields variable null when no model with that name is
            // found.
            code.AppendLine($"var modelFieldsForStore_{uniqueSuffix} = modelForStore_{uniqueSuffix}?.Fields;");
            code.AppendLine();

            foreach (var storeDef in model.StoreClauses)
            {
                code.AppendLine($"// STORE Clause: Connection {storeDef.ConnectionName} - Table (Index): {storeDef.TableName}");
                
                // The branch tests the parsed ConditionExpression, while the comment emitted below
                // shows the raw Condition text.
                if (storeDef.ConditionExpression != null)
                {
                    code.AppendLine($"// Condition: {storeDef.Condition}");
                    // Generate condition with proper model field context
                    var condition = GenerateStoreCondition(storeDef, model, $"modelData_{uniqueSuffix}");
                    // The condition reads from modelData_{suffix}, whereas the store call below
                    // passes updatedPayload_{suffix}.
                    code.AppendLine($"if ({condition})");
                    code.AppendLine("{");
                    code.AppendLine($"    {StoreCall(storeDef, $"updatedPayload_{uniqueSuffix}", $"modelFieldsForStore_{uniqueSuffix}", handledScope)};");
                    code.AppendLine("}");
                }
                else
                {
                    // No condition - always store
                    code.AppendLine($"{StoreCall(storeDef, $"updatedPayload_{uniqueSuffix}", $"modelFieldsForStore_{uniqueSuffix}", handledScope)};");
                }
            }

            return code.ToString();
        }

        /// <summary>
        /// Generates a STORE conditional expression with model-field-aware conversions
        /// </summary>
        private string GenerateStoreCondition(StoreDefinition storeDef, IModelContainer model, string dataVar)
        {
            // Collect model fields with their conversion expressions
            var fieldsForStore = new Dictionary<string, (string Expression, ExpressionVarHolder.KeywordType Type)>(StringComparer.Ordinal);
            CollectStoreConditionFields(model, dataVar, parentPath: "", fieldsForStore);

            // The previous map is saved and restored in finally, so nested calls get their own map
            // and an exception from GenerateCondition cannot leave this map installed.
            var previous = _storeConditionFields;
            _storeConditionFields = fieldsForStore;
            try
            {
                return GenerateCondition(storeDef.ConditionExpression!, true);
            }
            finally
            {
                _storeConditionFields = previous;
            }
        }

        /// <summary>
        /// Recursively collects model fields for store condition evaluation from model data
        /// </summary>
        private static void CollectStoreConditionFields(
            IModelContainer model,
            string dataVar,
            string parentPath,
            Dictionary<string, (string Expression, ExpressionVarHolder.KeywordType Type)> fields)
        {
            foreach (var fieldPair in model.Fields.Values)
            {
                // Nested names are joined with dots: parent path "address" and field "city" give
                // "address.city"; a top-level field with a null name gets the empty path.
                var fieldPath = string.IsNullOrEmpty(parentPath) ? (fieldPair.Name ?? "") : $"{parentPath}.{fieldPair.Name}";
                var valueExpr = $"globals.GetModelFieldValue({dataVar}, \"{fieldPath}\")";
                var type = fieldPair.SpecificType?.Type ?? ExpressionVarHolder.KeywordType.None;

                // Each typed read supplies a fallback for null before converting, so an INT field
                // with no value becomes ConvertToInt(... ?? 0); types not listed keep the raw
                // lookup.
                var wrappedExpr = type switch
                {
                    // Integer types
                    ExpressionVarHolder.KeywordType.INT => $"globals.ConvertToInt({valueExpr} ?? 0)",
                    
                    // Numeric types that should be converted to double
                    ExpressionVarHolder.KeywordType.DOUBLE => $"globals.ConvertToDouble({valueExpr} ?? 0.0)",
                    ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS => $"globals.ConvertToDouble({valueExpr} ?? 0.0)",
                    ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => $"globals.ConvertToDouble({valueExpr} ?? 0.0)",
                    
                    // Boolean type
                    ExpressionVarHolder.KeywordType.BOOL => $"globals.ConvertToBool({valueExpr} ?? false)",
                    
                    // String types
                    ExpressionVarHolder.KeywordType.STRING => $"({valueExpr}?.ToString() ?? \"\")",
                    ExpressionVarHolder.KeywordType.TIME_STRING => $"({valueExpr}?.ToString() ?? \"\")",
                    
                    // Default: return raw expression
                    _ => valueExpr
                };

                // Indexer assignment means a repeated path overwrites the earlier entry instead of
                // throwing.
                fields[fieldPath] = (wrappedExpr, type);

                // Recursively process nested fields
                if (fieldPair.Fields != null && fieldPair.Fields.Count > 0)
                {
                    // The field itself serves as the container, so its subfields are read with the
                    // extended path but the same data variable.
                    CollectStoreConditionFields(fieldPair, dataVar, fieldPath, fields);
                }
            }
        }

        private string GenerateFetchClauses(ModelProvider model)
        {
            // Always returns the empty string.
            return string.Empty;
        }

        private string GenerateFieldAssignment(string fieldName, ModelProvider.ModelField field, string modelInstanceName = "modelData")
        {
            var code = new System.Text.StringBuilder();
            var assignment = $"{modelInstanceName}[\"{fieldName}\"]";
            
            // This untransformed expression is the value assigned when the field has no
            // transformations.
            var expression = Generate(field.Value, 0, true, false);
            
            if (field.Transformations.Any())
            {
                code.AppendLine($"// Transformations for {fieldName}");
                var currentValue = expression;
                
                // Each step wraps the previous result: for field "price" with two transformations
                // the output is temp_price_0 = T0(expr), temp_price_1 = T1(temp_price_0), then
                // modelData["price"] = temp_price_1.
                for (int i = 0; i < field.Transformations.Count; i++)
                {
                    var transformation = field.Transformations[i];
                    // The field name becomes part of an identifier, and the index keeps the step
                    // variables distinct.
                    var tempVar = $"temp_{fieldName}_{i}";
                    code.AppendLine($"var {tempVar} = {GenerateTransformation(transformation, currentValue)};");
                    currentValue = tempVar;
                }
                
                expression = currentValue;
            }
            
            code.AppendLine($"{assignment} = {expression};");
            return code.ToString();
        }

        private string GenerateTransformation(TransformationNode transformation, string inputVar)
        {
            switch (transformation.TransformationType)
            {
                // Regex and any other filter method emit the same ApplyRegexFilter call; only
                // RegexFirstMatch differs. Both coerce the input to a string, using "" for null.
                case TransformationKind.Filter:
                    // Handle regex filtering
                    if (transformation.FilterMethod == FilterMethod.RegexFirstMatch)
                    {
                        var regexPattern = GenerateRegexPattern(transformation.FilterPattern);
                        return $"globals.ApplyRegexFirstMatch({inputVar}?.ToString() ?? \"\", {regexPattern})";
                    }
                    else if (transformation.FilterMethod == FilterMethod.Regex)
                    {
                        var regexPattern = GenerateRegexPattern(transformation.FilterPattern);
                        return $"globals.ApplyRegexFilter({inputVar}?.ToString() ?? \"\", {regexPattern})";
                    }
                    else
                    {
                        // Fallback to regex filtering
                        var regexPattern = GenerateRegexPattern(transformation.FilterPattern);
                        return $"globals.ApplyRegexFilter({inputVar}?.ToString() ?? \"\", {regexPattern})";
                    }
                    
                case TransformationKind.Trim:
                    return $"globals.ApplyTrim({inputVar})";
                    
                case TransformationKind.Replace:
                    // Find and replace values are separate parsed expressions, emitted in place as
                    // arguments.
                    var findValue = Generate(transformation.ReplaceFind!, int.MaxValue, false, false);
                    var replaceValue = Generate(transformation.ReplaceWith!, int.MaxValue, false, false);
                    return $"globals.ApplyReplace({inputVar}, {findValue}, {replaceValue})";
                    
                case TransformationKind.SplitCsv:
                    // The separator is inserted between quotes as it stands, and the header flag
                    // is lowercased into the C# literal true or false; resolvedBaseTopic and
                    // clientId must be in scope in the emitted code.
                    return $"globals.ApplySplitCsv({inputVar}, \"{transformation.CsvSeparator}\", {transformation.CsvHasHeaders.ToString().ToLower()}, resolvedBaseTopic, clientId, true)";
                    
                default:
                    // Unmatched kinds yield comment text instead of a callable expression.
                    return $"// Unknown transformation: {transformation.TransformationType}";
            }
        }
    }
}
