/*
 * Translates a parsed LOT syntax tree into C# source text, which runs later against a `globals`
 * runtime object. Generate(ASTNode) is the central dispatcher. It tests the node's type in a fixed
 * order and hands publishes, calls, model publishes and conditions to helper methods. Most
 * branches also store the node's inferred KeywordType in its Acumulator, so parent nodes can
 * choose operand conversions. Variable names, variable types, model field bindings and an
 * expression cache live in instance collections shared by every method; the public entry points
 * clear the variable-tracking sets and the cache before they start. For an action, set targets are
 * collected and typed in a pre-pass and declared at the top, the body is generated next, and
 * cached expressions found in the body are declared ahead of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Rules;
using TalroTix.Serialization;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    using KeywordType = ExpressionVarHolder.KeywordType;
    using ModelTypeBehaviour = ModelProvider.ModelTypeBehaviour;

    /// <summary>
    /// Every method reads and writes the instance collections declared at the end of the class.
    /// Interleaving two generations on one instance would therefore mix their variable names, types
    /// and cached expressions.
    /// </summary>
    public class CSharpGenerator
    {
        /// <summary>
        /// Maps dotted model field paths to C# read expressions. It is set only while
        /// GenerateModelInitialization runs for a top-level model and is null otherwise.
        /// VariableExpression lookups consult it only after locals and set-declared names.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> _modelFieldResolvers;
        /// <summary>
        /// Installed only for the duration of GenerateStoreCondition. It maps a field path to a
        /// typed read from the stored data dictionary, and it takes precedence over every other
        /// variable lookup in Generate.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, (string Expression, ExpressionVarHolder.KeywordType Type)> _storeConditionFields;
        /// <summary>
        /// Numeric suffix for cached expression variable names. It grows by one per new cache entry
        /// and returns to zero in ResetCache, so the names are unique only within one generation.
        /// </summary>
        private int cacheVariableCounter = 0;
        /// <summary>
        /// True while a RuleProvider's statements are generated. It makes session reads use live
        /// globals getters instead of the action's `_event` locals, and it adds the implicit else
        /// return to rule if chains.
        /// </summary>
        private bool _inRuleContext = false;

        // ══════════════════════════════════════════════════════════════════
        // SCHEMA-VERSION RESOLUTION
        //
        // Callable and model lookups go through the resolution scope when one
        // is set; otherwise they fall back to the live action/model registries.
        // ══════════════════════════════════════════════════════════════════
        internal TalroTix.LOT.Validation.LotResolutionScope ResolutionScope { get; set; }

        /// <summary>
        /// Returns null when nothing matches, and GenerateCallActionStatement turns that into an
        /// exception. Without a resolution scope, only actions flagged IsCallable count, and the
        /// first one whose name matches exactly, case-sensitively, is used.
        /// </summary>
        private ActionNode LookupCallable(string name)
        {
            if (ResolutionScope != null)
                return ResolutionScope.FindCallable(name);

            var actions = TalroTix.Actions.ActionHandler.SnapshotActions();
            return actions.FirstOrDefault(a => a.Name == name && a.IsCallable);
        }

        /// <summary>
        /// A resolution scope takes precedence. Otherwise the model registry must already be
        /// initialised: a null Models collection throws here instead of returning null.
        /// GeneratePublishWithModel treats a null result as "model not found".
        /// </summary>
        private ModelProvider LookupModel(string modelName)
        {
            if (ResolutionScope != null)
                return ResolutionScope.FindModel(modelName);

            if (TalroTix.Models.ModelHandler.Models == null)
                throw new Exception("ModelHandler.Models is null - models may not be initialized.");

            // The null-conditional access lets the predicate skip null entries in the registry
            // instead of throwing on them.
            return TalroTix.Models.ModelHandler.FindModel(m => m?.Name == modelName);
        }
        /// <summary>
        /// Clears the cache and restarts the name counter together, so a new generation starts
        /// again at cached_&lt;function&gt;_1. Clearing only the counter would let a new expression
        /// get a name that an old cache entry still holds.
        /// </summary>
        private void ResetCache()
        {
            expressionCache.Clear();
            cacheVariableCounter = 0;
        }

        /// <summary>
        /// Pre-walk an action body and collect the ``prev_&lt;name&gt;_value`` name of
        /// every ``set`` target it contains.
        ///
        /// Recurses into if/repeat bodies so a ``set`` nested two levels deep
        /// still hoists correctly. Pure lexical inventory; no typing decision
        /// is made here — every name is initialised to a per-type default
        /// later, and the per-path assignment statements still use plain
        /// ``=`` rather than ``var``.
        /// </summary>
        private static void CollectSetVariableNamesFromNode(ASTNode node, System.Collections.Generic.HashSet<string> names)
        {
            // Only assignments, if statements and repeat bodies are inspected. A set nested inside
            // any other node kind is not collected, so it is not hoisted.
            switch (node)
            {
                // Assignments with a null Identifier are skipped. Names go into a HashSet, so a
                // name set in several places appears once: a set of x in both branches of an if
                // yields the single entry prev_x_value.
                case AssignmentExpression assign when assign.Identifier != null:
                    // Assignments always target the prev_<name>_value form, so only that
                    // name is hoisted.
                    names.Add("prev_" + assign.Identifier.Value.Trim('"') + "_value");
                    break;
                case IfStatement ifStmt:
                    foreach (var inner in ifStmt.TrueBody)  CollectSetVariableNamesFromNode(inner, names);
                    foreach (var inner in ifStmt.FalseBody) CollectSetVariableNamesFromNode(inner, names);
                    // An else-if is itself an IfStatement, so this recursive call walks the whole
                    // else-if chain.
                    if (ifStmt.ElseIfStatement != null)     CollectSetVariableNamesFromNode(ifStmt.ElseIfStatement, names);
                    break;
                case RepeatExpression repeat when repeat.Body != null:
                    foreach (var inner in repeat.Body)      CollectSetVariableNamesFromNode(inner, names);
                    break;
            }
        }

        /// <summary>
        /// Top-level driver for the name walk. The caller's HashSet collects names across all body
        /// statements in order.
        /// </summary>
        private static void CollectSetVariableNamesFromActionBody(IEnumerable<ASTNode> body, System.Collections.Generic.HashSet<string> names)
        {
            foreach (var node in body)
                CollectSetVariableNamesFromNode(node, names);
        }

        /// <summary>
        /// Pre-walk an action body and collect every AssignmentExpression so the
        /// declaration pattern can combine "all assignments of a name" via
        /// <see cref="MergeHoistKeywordTypes"/>. Unlike the name-only inventory
        /// walk this preserves the holder objects.
        /// </summary>
        private static void CollectAllSetAssignmentsFromNode(ASTNode node, System.Collections.Generic.List<AssignmentExpression> assignments)
        {
            // Descends into exactly the same node kinds as the name walk, so both walks see the
            // same assignments. If one walk gains a container kind and the other does not, hoisted
            // names lose their merged type, or typed assignments are skipped by the hoist pass.
            switch (node)
            {
                case AssignmentExpression assign when assign.Identifier != null:
                    // Duplicates are kept on purpose: every assignment of a name is recorded so
                    // that all of its types can be merged.
                    assignments.Add(assign);
                    break;
                case IfStatement ifStmt:
                    foreach (var inner in ifStmt.TrueBody)  CollectAllSetAssignmentsFromNode(inner, assignments);
                    foreach (var inner in ifStmt.FalseBody) CollectAllSetAssignmentsFromNode(inner, assignments);
                    if (ifStmt.ElseIfStatement != null)     CollectAllSetAssignmentsFromNode(ifStmt.ElseIfStatement, assignments);
                    break;
                case RepeatExpression repeat when repeat.Body != null:
                    foreach (var inner in repeat.Body)      CollectAllSetAssignmentsFromNode(inner, assignments);
                    break;
            }
        }

        /// <summary>
        /// Entry point for the assignment walk over a whole action body. Assignments are collected
        /// in statement order, which is also the order in which their types are merged.
        /// </summary>
        private static void CollectAllSetAssignmentsFromActionBody(IEnumerable<ASTNode> body, System.Collections.Generic.List<AssignmentExpression> assignments)
        {
            foreach (var node in body)
                CollectAllSetAssignmentsFromNode(node, assignments);
        }

        /// <summary>
        /// Resolve the KeywordType an assignment will have at runtime, used to pick
        /// the matching CLR type for the hoisted variable declaration. An explicit
        /// ``as &lt;type&gt;`` dominates, then transformations (which write back as
        /// strings), then the inferred RHS type. When a name is assigned multiple
        /// incompatible types inside the action, the caller combines them via
        /// <see cref="MergeHoistKeywordTypes"/>.
        /// </summary>
        private KeywordType InferHoistAssignmentType(AssignmentExpression assign)
        {
            // Example: an assignment of the literal 5 with `as double` returns DOUBLE, even though
            // the literal alone would type as INT.
            if (assign.ExplicitSetType.HasValue)
                return assign.ExplicitSetType.Value;

            // Any transformation chain makes the target a string holder. For example, assigning 5
            // followed by a trim step types as STRING, because GenerateTransformationStep assigns
            // the transformed value back into the same variable.
            if (assign.Transformations != null && assign.Transformations.Count > 0)
                return KeywordType.STRING;

            return InferHoistExpressionType(assign.Value);
        }

        /// <summary>
        /// Best-effort typing of an RHS expression node WITHOUT emitting code.
        /// Conservative: returns KeywordType.None when the AST shape is one whose
        /// type only resolves at runtime (e.g. <see cref="GetExpression"/> with
        /// SpecificType.None when the payload format is unknown). The hoist
        /// declaration falls through to a ``dynamic`` holder in that case so the
        /// generated per-path assignment still has something to bind to.
        /// </summary>
        private KeywordType InferHoistExpressionType(ASTNode node)
        {
            // A missing RHS gives None, which GetHoistVariableDeclaration turns into a dynamic
            // holder.
            if (node == null)
                return KeywordType.None;

            switch (node)
            {
                case VariableExpression varExpr when !string.IsNullOrEmpty(varExpr.Name):
                {
                    // A bare ``$foo`` may refer either to ``foo`` itself or to the
                    // ``prev_foo_value`` declaration of an earlier ``set``; probe both
                    // names so the inference matches the runtime resolution order.
                    var name = varExpr.Name.Trim('"');
                    // A stored None counts as unknown, so the second name is still tried. Example:
                    // variableTypes["foo"] = None and variableTypes["prev_foo_value"] = INT yields
                    // INT. During the hoist pre-pass this map already holds action inputs and the
                    // types merged so far.
                    if (variableTypes.TryGetValue(name, out var direct) && direct != KeywordType.None)
                        return direct;
                    if (variableTypes.TryGetValue("prev_" + name + "_value", out var prev) && prev != KeywordType.None)
                        return prev;
                    return KeywordType.None;
                }
                case JsonKeyExpression jk:
                    // Without a type qualifier the JSON key value is read as a string.
                    return jk.SpecificType == KeywordType.None
                        ? KeywordType.STRING
                        : jk.SpecificType;
                // A GET reports its declared type directly, which is None when no type was given.
                case GetExpression getExpr:
                    return getExpr.SpecificType;
                // A proto key without a type qualifier is also treated as a string.
                case ProtoKeyExpression pk:
                    return pk.SpecificType == KeywordType.None
                        ? KeywordType.STRING
                        : pk.SpecificType;
                // The payload node reports its own SpecificType: BYTES for the raw bytes form,
                // None for the untyped text payload.
                case PayloadExpression pl:
                    return pl.SpecificType;
                // Topic positions and Base64 encodes produce text at runtime. BytesFromBase64 is
                // typed OBJECT here, so its hoist holder is declared object rather than byte[].
                case TopicPositionExpression:
                    return KeywordType.STRING;
                case EncodeBase64Expression:
                    return KeywordType.STRING;
                case BytesFromBase64Expression:
                    return KeywordType.OBJECT;
                case LiteralExpression lit when lit.Value != null:
                {
                    // A quoted literal counts as BOOL when bool.TryParse accepts it,
                    // case-insensitively; for example "True" and "false" both type as BOOL. Any
                    // other string literal is STRING.
                    if (lit.Value.Type == TokenType.STRING)
                    {
                        var inner = lit.Value.Value.Trim('"');
                        return bool.TryParse(inner, out _) ? KeywordType.BOOL : KeywordType.STRING;
                    }
                    // Integers that fit in an int are INT. Anything else that parses with the
                    // invariant culture, such as 3.5 or 3000000000, is DOUBLE. A number token that
                    // parses as neither falls through to the accumulator type.
                    if (lit.Value.Type == TokenType.NUMBER)
                    {
                        if (int.TryParse(lit.Value.Value, NumberStyles.Integer,                       CultureInfo.InvariantCulture, out _)) return KeywordType.INT;
                        if (double.TryParse(lit.Value.Value, NumberStyles.Float,                     CultureInfo.InvariantCulture, out _)) return KeywordType.DOUBLE;
                    }
                    if (lit.Value.Type is TokenType.TRUE or TokenType.FALSE) return KeywordType.BOOL;
                    // Literals of any other token kind leave the switch and use the accumulator
                    // type.
                    break;
                }
                // Both UNIX forms map to TIME_DOUBLE_SECONDS, which the hoist declaration turns
                // into a double holder. ISO, UTC and custom formats are strings.
                case TimestampExpression ts:
                    return ts.FormatType is TimestampExpression.TimestampFormat.UNIX or TimestampExpression.TimestampFormat.UNIX_MS
                        ? KeywordType.TIME_DOUBLE_SECONDS
                        : KeywordType.STRING;
                // A unary node takes its operand's type, so a negated or inverted variable reports
                // the variable's own type.
                case UnaryOperationExpression un:
                    return InferHoistExpressionType(un.Operand);
                // Both operands are typed first, and the operator then decides the result.
                case BinaryExpression bin:
                {
                    var left  = InferHoistExpressionType(bin.Left);
                    var right = InferHoistExpressionType(bin.Right);
                    // The checks run in order: any string side wins, then a single unknown side
                    // adopts the numeric side, then any double or time double widens to DOUBLE.
                    // Examples: INT + None gives INT, INT + TIME_DOUBLE_SECONDS gives DOUBLE,
                    // STRING + INT gives STRING.
                    if (bin.Operator == TokenType.PLUS)
                    {
                        if (left == KeywordType.STRING || right == KeywordType.STRING ||
                            left == KeywordType.TIME_STRING || right == KeywordType.TIME_STRING)
                            return KeywordType.STRING;
                        if (left == KeywordType.None && IsHoistNumericType(right)) return right;
                        if (right == KeywordType.None && IsHoistNumericType(left)) return left;
                        if (left == KeywordType.DOUBLE || right == KeywordType.DOUBLE ||
                            left == KeywordType.TIME_DOUBLE_SECONDS || right == KeywordType.TIME_DOUBLE_SECONDS ||
                            left == KeywordType.TIME_DOUBLE_MILISECONDS || right == KeywordType.TIME_DOUBLE_MILISECONDS)
                            return KeywordType.DOUBLE;
                        if (left == KeywordType.INT && right == KeywordType.INT) return KeywordType.INT;
                        // One unknown side next to a non-numeric side stays unknown. Remaining
                        // pairs such as BOOL + BOOL go through the merge, which returns the shared
                        // type when both types are equal and None for BOOL + INT.
                        if (left == KeywordType.None || right == KeywordType.None) return KeywordType.None;
                        return MergeHoistKeywordTypes(left, right);
                    }
                    // The other arithmetic operators do not widen time doubles. DOUBLE -
                    // TIME_DOUBLE_SECONDS gives DOUBLE through the DOUBLE check, but
                    // TIME_DOUBLE_SECONDS - INT gives None.
                    if (bin.Operator is TokenType.MINUS or TokenType.MULTIPLY or TokenType.DIVIDE or TokenType.PERCENTAGE)
                    {
                        if (left == KeywordType.None && IsHoistNumericType(right)) return right;
                        if (right == KeywordType.None && IsHoistNumericType(left)) return left;
                        if (left == KeywordType.DOUBLE || right == KeywordType.DOUBLE) return KeywordType.DOUBLE;
                        if (left == KeywordType.INT    && right == KeywordType.INT)    return KeywordType.INT;
                        return KeywordType.None;
                    }
                    // Comparisons and logical operators yield BOOL whatever their operand types
                    // are.
                    if (bin.Operator is TokenType.EQUALS or TokenType.EQUALS_EQUALS or TokenType.NOT_EQUALS
                        or TokenType.GREATER_THAN or TokenType.LOWER_THAN
                        or TokenType.GREATER_THAN_OR_EQUAL or TokenType.LOWER_THAN_OR_EQUAL
                        or TokenType.AND or TokenType.OR)
                        return KeywordType.BOOL;
                    // Any other operator falls through to the accumulator type.
                    break;
                }
                // Array literals and model queries have fixed holder types, independent of their
                // contents.
                case ArrayExpression: return KeywordType.ARRAY;
                case GetModelExpression: return KeywordType.OBJECT;
            }

            // Any node not decided above uses the type last stored in its accumulator. The
            // pre-pass runs before the action body is generated, so this is whatever was stored in
            // it earlier.
            return node.Acumulator.Type;
        }

        /// <summary>
        /// Same set of types as IsNumericType. The pre-pass uses it so that an unknown side can
        /// adopt the numeric side's type.
        /// </summary>
        private bool IsHoistNumericType(KeywordType t)
            => t == KeywordType.INT
            || t == KeywordType.DOUBLE
            || t == KeywordType.TIME_DOUBLE_SECONDS
            || t == KeywordType.TIME_DOUBLE_MILISECONDS;

        /// <summary>
        /// Combine two assignment-derived KeywordTypes into the most permissive
        /// holder that still lets both assignments compile: INT and DOUBLE widen
        /// to DOUBLE, anything combined with STRING becomes STRING, and true
        /// incompatibilities return None so the hoist falls back to a dynamic holder.
        /// </summary>
        private KeywordType MergeHoistKeywordTypes(KeywordType a, KeywordType b)
        {
            // None acts as an identity value, so merging an untyped assignment with INT keeps INT.
            // Example sequence: INT then DOUBLE merges to DOUBLE, and a following STRING turns the
            // result into STRING.
            if (a == KeywordType.None) return b;
            if (b == KeywordType.None) return a;
            if (a == b) return a;

            if ((a == KeywordType.INT && b == KeywordType.DOUBLE) ||
                (a == KeywordType.DOUBLE && b == KeywordType.INT))
                return KeywordType.DOUBLE;

            // STRING absorbs every other type; for example, BOOL with STRING gives STRING.
            if (a == KeywordType.STRING || b == KeywordType.STRING) return KeywordType.STRING;

            // Remaining mismatches, for example BOOL with INT or INT with TIME_DOUBLE_SECONDS,
            // give None and therefore a dynamic holder.
            return KeywordType.None;
        }

        /// <summary>
        /// Emit the C# type and default value for a hoisted action variable.
        /// Numeric / bool types get primitive ``0`` / ``false`` defaults,
        /// strings and object/collection types start at ``null``, bytes at an
        /// empty array, and unknown types use a ``dynamic`` holder.
        /// </summary>
        private static (string Type, string Default) GetHoistVariableDeclaration(KeywordType t)
        {
            // The default is what the variable holds on paths that never run its set. For example,
            // a set only in an if's false branch leaves an INT target at 0 and a STRING target at
            // null. ARRAY and model types share object, and every unlisted type, including None,
            // gets dynamic.
            return t switch
            {
                KeywordType.INT                  => ("int",     "0"),
                KeywordType.DOUBLE               => ("double",  "0.0"),
                KeywordType.TIME_DOUBLE_SECONDS  => ("double",  "0.0"),
                KeywordType.TIME_DOUBLE_MILISECONDS => ("double", "0.0"),
                KeywordType.BOOL                 => ("bool",    "false"),
                KeywordType.STRING               => ("string",  "null"),
                KeywordType.TIME_STRING          => ("string",  "null"),
                KeywordType.OBJECT               => ("object",  "null"),
                KeywordType.ARRAY                => ("object",  "null"),
                KeywordType.MODEL                => ("object",  "null"),
                KeywordType.MODELARRAY           => ("object",  "null"),
                KeywordType.BYTES                => ("byte[]",  "Array.Empty<byte>()"),
                _                                => ("dynamic", "null"),
            };
        }

        /// <summary>
        /// Generates a unique variable name for cached expressions
        /// </summary>
        private string GenerateCacheVariableName(string functionName)
        {
            // Pre-increment makes the first name end in _1. Two distinct timestamp reads therefore
            // become cached_GetFormattedTimestamp_1 and cached_GetFormattedTimestamp_2.
            return $"cached_{functionName}_{++cacheVariableCounter}";
        }

        /// <summary>
        /// Checks if an expression should be cached
        /// </summary>
        private bool ShouldCacheExpression(string expression, string functionName)
        {
            // The decision depends only on the function name; the expression text is not
            // inspected.
            return CacheableFunctions.Contains(functionName);
        }

        /// <summary>
        /// Gets or creates a cached variable for the given expression
        /// </summary>
        private string GetOrCreateCachedExpression(string expression, string functionName)
        {
            // The cache key is the exact generated expression text. Two reads of topic position 0
            // share one variable, while positions 0 and 1 get separate ones. The returned name
            // only compiles if the caller later writes the declarations from expressionCache ahead
            // of the code that uses it.
            if (!ShouldCacheExpression(expression, functionName))
            {
                return expression; // No caching, return original expression
            }

            // Check if we already have this expression cached
            if (expressionCache.TryGetValue(expression, out var existingVar))
            {
                return existingVar; // Reuse existing cached variable
            }

            // Create new cached variable
            var cacheVarName = GenerateCacheVariableName(functionName);
            expressionCache[expression] = cacheVarName;

            // The declaration is emitted at the beginning of the action
            return cacheVarName;
        }

        /// <summary>
        /// Gets the appropriate variable type for a cached function
        /// </summary>
        private string GetCachedVariableType(string functionName)
        {
            // Declarations are explicitly typed rather than declared with var, so each entry here
            // must agree with the return type of the cached globals call. An unknown function name
            // is declared string.
            return functionName switch
            {
                "GetTopicPosition" => "string",          // Topic positions are strings
                "GetFormattedTimestamp" => "string",     // Timestamps are strings
                "GetFormattedTimestampUNIX" => "double", // UNIX timestamps are doubles
                "ResolveWildcardTopic" => "string",      // Resolved topics are strings
                _ => "string" // Default to string for safety
            };
        }

        /// <summary>
        /// Extracts the function name from a cached expression string
        /// </summary>
        private string ExtractFunctionNameFromExpression(string expression)
        {
            // Handle expressions like "globals.GetTopicPosition(globals.TriggeredTopic, 0)"
            if (expression.StartsWith("globals."))
            {
                // Example: "globals.GetTopicPosition(globals.TriggeredTopic, 0)" has start 8 and
                // its first parenthesis after that, so the result is GetTopicPosition. Text that
                // does not start with globals., or has no parenthesis after the prefix, yields
                // "unknown".
                int start = "globals.".Length;
                int parenIndex = expression.IndexOf('(');
                if (parenIndex > start)
                {
                    return expression.Substring(start, parenIndex - start);
                }
            }

            return "unknown";
        }

        /// <summary>
        /// Gets optimization statistics for debugging/analysis
        /// </summary>
        public string GetOptimizationStats()
        {
            // Reports whatever is in the cache at call time, one line per entry in the form name =
            // expression. After Generate(Script) this lists that script's cached expressions.
            if (expressionCache.Count == 0)
            {
                return "No optimizations applied.";
            }

            var stats = new StringBuilder();
            stats.AppendLine($"Optimization applied: {expressionCache.Count} cached expressions");
            stats.AppendLine("Cached expressions:");

            foreach (var (expression, cachedName) in expressionCache)
            {
                stats.AppendLine($"  {cachedName} = {expression}");
            }

            return stats.ToString();
        }

        /// <summary>
        /// Clears the tracking sets and the cache, then generates the run actions into a string
        /// before writing anything else. The cached declarations only exist after body generation
        /// has filled expressionCache, and they must precede the body so that every cached_ name is
        /// in scope where it is used.
        /// </summary>
        public string Generate(Script script)
        {
            // Reset optimization state
            declaredVariables.Clear();
            localVariables.Clear();
            variableTypes.Clear();
            ResetCache();
            var code = new StringBuilder();

            var RunActionBody = Generate(script.RunActions);

            // Generate code for cached expressions at the beginning
            if (expressionCache.Count > 0)
            {
                code.AppendLine("        // Cached expressions for performance optimization");
                foreach (var (expression, cachedVarName) in expressionCache)
                {
                    // Determine the appropriate type based on the function being cached
                    var functionName = ExtractFunctionNameFromExpression(expression);
                    var varType = GetCachedVariableType(functionName);

                    code.AppendLine($"        {varType} {cachedVarName} = {expression};");
                }
                code.AppendLine(); // Empty line after cached declarations
            }

            code.AppendLine(RunActionBody);

            return code.ToString();
        }

        /// <summary>
        /// Only a binary child needs the parent's precedence to decide on parentheses. Every other
        /// node is generated with the default int.MaxValue.
        /// </summary>
        string GenerateWithPrecedence(ASTNode node, int parentPrecedence)
        {
            if (node is BinaryExpression binaryNode)
            {
                return Generate(binaryNode, parentPrecedence);
            }
            return Generate(node);
        }


        /// <summary>
        /// Multiplicative operators get 1, additive 2, ordering comparisons 3, and every other
        /// operator, including equality and &amp;&amp; / ||, gets 0. The binary case in Generate
        /// adds parentheses when its own number is below the number handed down; a root call passes
        /// int.MaxValue, so `a * b` at the root becomes (a * b).
        /// </summary>
        int GetOperatorPrecedence(TokenType operatorType)
        {
            switch (operatorType)
            {
                case TokenType.MULTIPLY:
                case TokenType.DIVIDE:
                case TokenType.PERCENTAGE:
                    return 1;
                case TokenType.PLUS:
                case TokenType.MINUS:
                    return 2;
                case TokenType.GREATER_THAN:
                case TokenType.GREATER_THAN_OR_EQUAL:
                case TokenType.LOWER_THAN:
                case TokenType.LOWER_THAN_OR_EQUAL:
                    return 3;
                default:
                    return 0; // Lower precedence
            }
        }


        /// <summary>
        /// The rule body runs only when globals.CheckTopicRule accepts the topic; otherwise the
        /// generated code returns false. The Topic text is inserted as C# source, so it must
        /// already be a valid C# expression such as a quoted string. A null Topic leaves the
        /// argument list empty.
        /// </summary>
        public string RuleTopicEncapsulation(RuleProvider node, string code)
        {
            string topicStr = node.Topic ?? "";
            string Encapsulation = $@"
if (globals.CheckTopicRule({topicStr}))
{{
    {code}
}}
else
{{
    return false;
}}";

            return Encapsulation;
        }

        /// <summary>
        /// Only the four publish and subscribe operations are topic-gated. Every other operation
        /// returns the statement code unchanged.
        /// </summary>
        public string RuleEncapsulation(RuleProvider node, string code)
        {
            switch (node.Operation)
            {
                case OperationType.PublishSys:
                    return RuleTopicEncapsulation(node, code);
                case OperationType.Publish:
                    return RuleTopicEncapsulation(node, code);
                case OperationType.SubscribeSys:
                    return RuleTopicEncapsulation(node, code);
                case OperationType.Subscribe:
                    return RuleTopicEncapsulation(node, code);
                default:
                    return code;
            }
        }

        /// <summary>
        /// Final <c>else</c> for rule <c>if</c> chains that have no explicit else.
        /// Returns the inverse of the last allow/deny statement in the true body,
        /// or <c>return false;</c> when the true body contains none.
        /// </summary>
        private static string ImplicitRuleElseReturn(IfStatement ifStmt)
        {
            // Scans the true body from its end, so the last allow or deny decides. A body of deny
            // then allow gives `return false;`, and a body with only deny gives `return true;`.
            // Only top-level statements of the true body are inspected, not those nested in inner
            // ifs.
            for (int i = ifStmt.TrueBody.Count - 1; i >= 0; i--)
            {
                if (ifStmt.TrueBody[i] is AllowDenyStatement allowDeny)
                {
                    return allowDeny.IsAllow
                        ? "return false;\n"
                        : "return true;\n";
                }
            }

            return "return false;\n";
        }

        /// <summary>
        /// The target route has its quotes trimmed and is placed inside a new C# string literal.
        /// The mapping and the data are generated as expressions and passed unchanged to
        /// globals.TriggerRoute, mapping first.
        /// </summary>
        private string GenerateTriggerStatement(TriggerStatement triggerStmt)
        {
            // Generate the data to trigger
            string payloadData = Generate(triggerStmt.Data);
                        
            // Generate the mapping that will determine the resulting topics
            string topicMapping = Generate(triggerStmt.Mapping);
                        
            // Get the clean target route name
            string cleanRoute = triggerStmt.TargetRoute.Trim('"');
                        
            // Generate the trigger call
            return $"globals.TriggerRoute(\"{cleanRoute}\", {topicMapping}, {payloadData});";
        }

        /// <summary>
        /// Arguments become trailing positional parameters of globals.CallPython. With a return
        /// variable, the result goes through globals.PythonResultAsJson and is declared with var.
        /// The variable is registered as a local typed STRING, so later reads resolve directly to
        /// it.
        /// </summary>
        private string GenerateCallPythonStatement(CallPythonStatement callPythonStmt)
        {
            var code = new StringBuilder();
            
            // Generate arguments array
            var argumentStrings = new List<string>();
            foreach (var arg in callPythonStmt.Arguments)
            {
                var argValue = Generate(arg);
                argumentStrings.Add(argValue);
            }

            string callCode;
            if (argumentStrings.Any())
            {
                string argsArray = string.Join(", ", argumentStrings);
                callCode = $"globals.CallPython(\"{callPythonStmt.ScriptName}\", \"{callPythonStmt.FunctionName}\", {argsArray})";
            }
            else
            {
                callCode = $"globals.CallPython(\"{callPythonStmt.ScriptName}\", \"{callPythonStmt.FunctionName}\")";
            }

            if (!string.IsNullOrEmpty(callPythonStmt.ReturnVariable))
            {
                localVariables.Add(callPythonStmt.ReturnVariable);
                variableTypes[callPythonStmt.ReturnVariable] = KeywordType.STRING;

                code.AppendLine($"var {callPythonStmt.ReturnVariable} = globals.PythonResultAsJson({callCode});");
            }
            else
            {
                code.AppendLine($"{callCode};");
            }
            return code.ToString();
        }

        /// <summary>
        /// Arguments become a Dictionary initializer keyed by argument name, for example ["city"] =
        /// "Paris". With no arguments, null is passed instead of an empty dictionary. The return
        /// variable is registered as a local but gets no variableTypes entry, so reads of it leave
        /// their accumulator type unchanged.
        /// </summary>
        private string GenerateCallMcpToolStatement(CallMcpToolStatement callMcpStmt)
        {
            var code = new StringBuilder();
            
            // Generate arguments dictionary
            var argumentStrings = new List<string>();
            foreach (var arg in callMcpStmt.Arguments)
            {
                var argValue = Generate(arg.Value);
                argumentStrings.Add($@"[""{arg.Key}""] = {argValue}");
            }

            string callCode;
            if (argumentStrings.Any())
            {
                string argsDict = "new Dictionary<string, object> { " + string.Join(", ", argumentStrings) + " }";
                callCode = $"globals.CallMcpTool(\"{callMcpStmt.RouteName}\", \"{callMcpStmt.ToolName}\", {argsDict})";
            }
            else
            {
                // No arguments: pass null
                callCode = $"globals.CallMcpTool(\"{callMcpStmt.RouteName}\", \"{callMcpStmt.ToolName}\", null)";
            }

            if (!string.IsNullOrEmpty(callMcpStmt.ReturnVariable))
            {
                localVariables.Add(callMcpStmt.ReturnVariable);

                code.AppendLine($"var {callMcpStmt.ReturnVariable} = {callCode};");
            }
            else
            {
                code.AppendLine($"{callCode};");
            }
            return code.ToString();
        }

        /// <summary>
        /// Unlike the MCP call, an empty argument list still passes an empty dictionary. The route
        /// and method are inserted inside C# string literals as they stand.
        /// </summary>
        private string GenerateCallLlmStatement(CallLlmStatement callLlmStmt)
        {
            var code = new StringBuilder();

            var argumentStrings = new List<string>();
            foreach (var arg in callLlmStmt.Arguments)
            {
                var argValue = Generate(arg.Value);
                argumentStrings.Add($@"[""{arg.Key}""] = {argValue}");
            }

            string argsDict = argumentStrings.Any()
                ? "new Dictionary<string, object> { " + string.Join(", ", argumentStrings) + " }"
                : "new Dictionary<string, object>()";
            string callCode = $"globals.CallLlm(\"{callLlmStmt.RouteName}\", \"{callLlmStmt.Method}\", {argsDict})";

            if (!string.IsNullOrEmpty(callLlmStmt.ReturnVariable))
            {
                localVariables.Add(callLlmStmt.ReturnVariable);
                code.AppendLine($"var {callLlmStmt.ReturnVariable} = {callCode};");
            }
            else
            {
                code.AppendLine($"{callCode};");
            }
            return code.ToString();
        }

        /// <summary>
        /// Same shape as the LLM call, but targets globals.CallAgent. Its return variable is an
        /// untyped local, just like the LLM result.
        /// </summary>
        private string GenerateCallAgentStatement(CallAgentStatement callAgentStmt)
        {
            var code = new StringBuilder();

            var argumentStrings = new List<string>();
            foreach (var arg in callAgentStmt.Arguments)
            {
                var argValue = Generate(arg.Value);
                argumentStrings.Add($@"[""{arg.Key}""] = {argValue}");
            }

            string argsDict = argumentStrings.Any()
                ? "new Dictionary<string, object> { " + string.Join(", ", argumentStrings) + " }"
                : "new Dictionary<string, object>()";
            string callCode = $"globals.CallAgent(\"{callAgentStmt.RouteName}\", \"{callAgentStmt.Method}\", {argsDict})";

            if (!string.IsNullOrEmpty(callAgentStmt.ReturnVariable))
            {
                localVariables.Add(callAgentStmt.ReturnVariable);
                code.AppendLine($"var {callAgentStmt.ReturnVariable} = {callCode};");
            }
            else
            {
                code.AppendLine($"{callCode};");
            }
            return code.ToString();
        }

        /// <summary>
        /// Matching ignores case through ToUpper, and JSON and OBJECT both map to OBJECT. A null or
        /// unrecognised type text maps to None, which declares the input as dynamic in an action
        /// prologue.
        /// </summary>
        private KeywordType MapInputTypeToKeywordType(string inputType)
        {
            return inputType?.ToUpper() switch
            {
                "STRING" => KeywordType.STRING,
                "INT" => KeywordType.INT,
                "DOUBLE" => KeywordType.DOUBLE,
                "BOOL" => KeywordType.BOOL,
                "JSON" => KeywordType.OBJECT,
                "OBJECT" => KeywordType.OBJECT,
                "ARRAY" => KeywordType.ARRAY,
                _ => KeywordType.None
            };
        }

        /// <summary>
        /// Used for CALL ACTION inputs and keyed by the declared INPUT type text. Example: the
        /// argument "5" with type int becomes globals.ConvertToInt("5"). The STRING form turns a
        /// null value into empty text.
        /// </summary>
        private string WrapWithTypeConversion(string code, string lotType)
        {
            return lotType?.ToUpper() switch
            {
                "DOUBLE" => $"globals.ConvertToDouble({code})",
                "INT" => $"globals.ConvertToInt({code})",
                "BOOL" => $"globals.ConvertToBool({code})",
                "STRING" => $"({code})?.ToString() ?? \"\"",
                "JSON" => code,  // JSON stays as-is
                "OBJECT" => code,  // OBJECT stays as-is
                "ARRAY" => code,  // Arrays stay as-is
                _ => code // Default: no conversion
            };
        }

        /// <summary>
        /// Used when mapping outputs back to the caller. Time doubles convert like DOUBLE and
        /// TIME_STRING like STRING, while ARRAY, OBJECT, MODEL, BYTES and None pass through
        /// untouched.
        /// </summary>
        private string WrapWithTypeConversion(string code, KeywordType kwType)
        {
            return kwType switch
            {
                KeywordType.DOUBLE => $"globals.ConvertToDouble({code})",
                KeywordType.INT => $"globals.ConvertToInt({code})",
                KeywordType.BOOL => $"globals.ConvertToBool({code})",
                KeywordType.STRING => $"({code})?.ToString() ?? \"\"",
                KeywordType.TIME_DOUBLE_MILISECONDS or KeywordType.TIME_DOUBLE_SECONDS => $"globals.ConvertToDouble({code})",
                KeywordType.TIME_STRING => $"({code})?.ToString() ?? \"\"",
                _ => code
            };
        }

        /// <summary>
        /// Inlines the callee's body at the call site instead of emitting a method call. Inputs
        /// become locals, the body is generated into the caller's scope, and outputs are copied
        /// into the return variables. Generation state is shared, so the callee's set targets land
        /// in the caller's declaredVariables and its inputs in localVariables.
        /// </summary>
        private string GenerateCallActionStatement(CallActionStatement callActionStmt)
        {
            var code = new System.Text.StringBuilder();
            
            // Find the action by name
            var targetAction = LookupCallable(callActionStmt.ActionName);
            if (targetAction == null)
            {
                // Generation stops here. An unknown action or one not flagged callable, a disabled
                // action and extra RETURN variables are all fatal.
                throw new Exception($"Callable action '{callActionStmt.ActionName}' not found. Make sure the action is defined with INPUT parameters.");
            }

            // Disabled actions cannot be called.
            if (targetAction.Disabled)
                throw new Exception(LotDisableDirective.DisabledActionMessage(targetAction.Name));
            
            // Validate that RETURN variables match OUTPUT parameters
            if (callActionStmt.ReturnVariables.Count > targetAction.Outputs.Count)
            {
                // Fewer return variables than outputs is allowed: with two outputs and one RETURN
                // variable, only the first output is copied.
                throw new Exception($"CALL ACTION '{callActionStmt.ActionName}' has {callActionStmt.ReturnVariables.Count} " +
                    $"RETURN variables ({string.Join(", ", callActionStmt.ReturnVariables)}) but the called " +
                    $"action only declares {targetAction.Outputs.Count} OUTPUT(s) " +
                    $"({string.Join(", ", targetAction.Outputs)}). Add the missing OUTPUT declarations to " +
                    $"action '{callActionStmt.ActionName}' or remove the extra RETURN variables.");
            }

            // Check if the action has any input parameters
            bool hasInputs = targetAction.Inputs.Any();

            // Generate Call Action header comment
            code.AppendLine("// ════════════════════════════════════════════════════════");
            // These banner lines are C# comments inside the generated code, marking where the
            // inlined region starts and ends.
            code.AppendLine($"// BEGIN CALL ACTION: {callActionStmt.ActionName}");
            code.AppendLine("// ════════════════════════════════════════════════════════");
            
            // Step 1: Generate input parameter assignments
            if (hasInputs)
            {
                code.AppendLine("// Map input arguments to action parameters:");
                // Every declared input must have an argument, looked up by the input's name in the
                // Arguments dictionary. Arguments that match no input are ignored.
                foreach (var inputParam in targetAction.Inputs)
                {
                    if (callActionStmt.Arguments.TryGetValue(inputParam.Name, out var argValue))
                    {
                        var generatedValue = Generate(argValue);
                        
                        // Register the input parameter as a local variable with its type
                        var inputType = MapInputTypeToKeywordType(inputParam.Type);

                        // The type is recorded before the declaration, so body references to the
                        // input see its declared type. The local is also registered in
                        // localVariables, so VariableExpression lookups find it before model
                        // fields or set-declared names.
                        variableTypes[inputParam.Name] = inputType;
                        
                        var typeConversion = WrapWithTypeConversion(generatedValue, inputParam.Type);
                        // The input's own name becomes the local name, with no prefix, and the
                        // comment shows the declared type.
                        code.AppendLine($"var {inputParam.Name} = {typeConversion}; // INPUT: {inputParam.Name} AS {inputParam.Type}");
                        
                        // Track as local variable so it's accessible in the inlined code
                        localVariables.Add(inputParam.Name);
                    }
                    else
                    {
                        throw new Exception($"Missing required argument '{inputParam.Name}' when calling action '{callActionStmt.ActionName}'");
                    }
                }
                code.AppendLine(); // Empty line after input mapping
            }

            // Step 2: Generate the action body code
            code.AppendLine($"// Execute action body ({targetAction.Body.Count} statements):");
            // An empty body still produces the full banner and output-mapping structure.
            if (!targetAction.Body.Any())
            {
                code.AppendLine($"// WARNING: Action '{callActionStmt.ActionName}' has no body statements!");
            }
            
            foreach (var bodyStatement in targetAction.Body)
            {
                // Each statement is generated with the shared state. A set in the callee declares
                // prev_<name>_value with var the first time, and a second call of the same action
                // then assigns it without var.
                var generatedStatement = Generate(bodyStatement);
                if (!string.IsNullOrWhiteSpace(generatedStatement))
                {
                    code.AppendLine(generatedStatement);
                }
                else
                {
                    code.AppendLine($"// WARNING: Empty statement generated from {bodyStatement?.GetType().Name ?? "null"}");
                }
            }
            code.AppendLine(); // Empty line after body execution

            // Step 3: Generate output variable mappings
            code.AppendLine($"// Output mapping info: Action has {targetAction.Outputs.Count} outputs, Call has {callActionStmt.ReturnVariables.Count} return variables");
            // Outputs are matched to return variables by position, not by name.
            if (targetAction.Outputs.Any() && callActionStmt.ReturnVariables.Any())
            {
                code.AppendLine("// Map output variables to return variables:");
                for (int i = 0; i < targetAction.Outputs.Count; i++)
                {
                    var actionOutput = targetAction.Outputs[i];
                    
                    code.AppendLine($"// Processing output #{i}: '{actionOutput}'");
                    
                    // Outputs beyond the number of return variables are listed in a comment and
                    // skipped.
                    if (i < callActionStmt.ReturnVariables.Count)
                    {
                        var returnVar = callActionStmt.ReturnVariables[i];

                        code.AppendLine($"// Mapping to return variable: '{returnVar}'");
                        
                        // Determine the source variable name (with or without prev_ and _value suffix)
                        string sourceVarName = null;
                        // Lookup order: first a local with the output's exact name, such as an
                        // input or an earlier return variable, then the set target
                        // prev_<output>_value. Example: an output total assigned by a set in the
                        // callee maps from prev_total_value.
                        KeywordType sourceKwType = KeywordType.None;
                        
                        // First check if the action output variable exists as a local variable
                        if (localVariables.Contains(actionOutput))
                        {
                            sourceVarName = actionOutput;
                            variableTypes.TryGetValue(actionOutput, out sourceKwType);
                        }
                        // Otherwise check if prev_*_value version exists (declared by set assignments)
                        else
                        {
                            var prevVarName = "prev_" + actionOutput + "_value";
                            code.AppendLine($"// Checking for declared variable: '{prevVarName}'");
                            
                            if(declaredVariables.Contains(prevVarName))
                            {
                                sourceVarName = prevVarName;
                                variableTypes.TryGetValue(prevVarName, out sourceKwType);
                            }
                            else
                            {
                                code.AppendLine($"// ERROR: Variable '{prevVarName}' not found in declaredVariables!");
                                code.AppendLine($"// Available declared variables: {string.Join(", ", declaredVariables)}");
                                code.AppendLine($"// Available local variables: {string.Join(", ", localVariables)}");
                                throw new Exception($"Output variable '{actionOutput}' not found in action '{callActionStmt.ActionName}'. Make sure the variable is assigned in the action body.");
                            }
                        }
                        
                        // Cast the output to its declared type if one was captured
                        string outputExpr = (sourceKwType != KeywordType.None)
                            ? WrapWithTypeConversion(sourceVarName, sourceKwType)
                            : sourceVarName;

                        // A known source type wraps the read in the matching conversion; an INT
                        // source becomes var r = globals.ConvertToInt(prev_total_value). With
                        // None, the plain name is copied.
                        code.AppendLine($"var {returnVar} = {outputExpr}; // OUTPUT: {actionOutput} -> {returnVar}");
                        localVariables.Add(returnVar);

                        // Propagate the resolved KeywordType to the return variable so
                        // downstream code that consumes it sees the same type.
                        variableTypes[returnVar] = sourceKwType;
                    }
                }
            }
            else
            {
                code.AppendLine($"// WARNING: Output mapping skipped!");
                if (!targetAction.Outputs.Any())
                {
                    code.AppendLine($"// - Action '{callActionStmt.ActionName}' has NO outputs defined");
                }
                if (!callActionStmt.ReturnVariables.Any())
                {
                    code.AppendLine($"// - Call statement has NO return variables");
                }
            }

            // Call Action footer comment
            code.AppendLine("// ════════════════════════════════════════════════════════");
            code.AppendLine($"// END CALL ACTION: {callActionStmt.ActionName}");
            code.AppendLine("// ════════════════════════════════════════════════════════");
            code.AppendLine();

            return code.ToString();
        }

        /// <summary>
        /// Used by the model-node path in Generate, which has already declared modelData and
        /// updatedPayload. Each clause becomes a store call with an optional condition guard. The
        /// returned task is discarded, so generated code does not wait for the store.
        /// </summary>
        private string GenerateStoreClauses(ModelProvider model)
        {
            if (model.StoreClauses == null || !model.StoreClauses.Any())
            {
                return string.Empty;
            }

            var storeCode = new StringBuilder();

            foreach (var storeDef in model.StoreClauses)
            {
                storeCode.AppendLine();
                storeCode.AppendLine($"// STORE Clause: Connection {storeDef.ConnectionName} - Table (Index): {storeDef.TableName}");

                // The condition is generated against modelData, the dictionary just published, so
                // its field references read the values written in this run.
                if (storeDef.ConditionExpression != null)
                {
                    storeCode.AppendLine($"// Condition: {storeDef.Condition}");
                    // Use qualified field access ($model.field) for conditions
                    var conditionCode = GenerateStoreCondition(storeDef, model, "modelData");
                    storeCode.AppendLine($"if ({conditionCode})");
                    storeCode.AppendLine("{");
                    storeCode.AppendLine($"    _ = globals.StoreDataByRouteAsync(\"{storeDef.ConnectionName}\", \"{storeDef.TableName}\", updatedPayload);");
                    storeCode.AppendLine("}");
                }
                else
                {
                    storeCode.AppendLine($"_ = globals.StoreDataByRouteAsync(\"{storeDef.ConnectionName}\", \"{storeDef.TableName}\", updatedPayload);");
                }
            }

            return storeCode.ToString();
        }

        /// <summary>
        /// PUBLISH MODEL counterpart: every local carries the statement's unique suffix, matching
        /// the names GeneratePublishWithModel declared. The model's field list is looked up at
        /// runtime by model name and passed to each store call.
        /// </summary>
        private string GenerateStoreClausesForPublishModel(ModelProvider model, string uniqueSuffix)
        {
            if (model.StoreClauses == null || !model.StoreClauses.Any())
            {
                return string.Empty;
            }

            var storeCode = new StringBuilder();
            
            // Add model fields lookup code
            storeCode.AppendLine("// Get model fields for proper schema handling");
            storeCode.AppendLine($"var modelForStore_{uniqueSuffix} = TalroTix.Models.ModelHandler.FindModel(m => m.Name == \"{model.Name}\");");
            storeCode.AppendLine($"var modelFieldsForStore_{uniqueSuffix} = modelForStore_{uniqueSuffix}?.Fields;");
            storeCode.AppendLine();

            foreach (var storeDef in model.StoreClauses)
            {
                storeCode.AppendLine($"// STORE Clause: Connection {storeDef.ConnectionName} - Table (Index): {storeDef.TableName}");

                if (storeDef.ConditionExpression != null)
                {
                    storeCode.AppendLine($"// Condition: {storeDef.Condition}");
                    // Use qualified field access ($model.field) for conditions
                    var conditionCode = GenerateStoreCondition(storeDef, model, $"modelData_{uniqueSuffix}");
                    storeCode.AppendLine($"if ({conditionCode})");
                    storeCode.AppendLine("{");
                    storeCode.AppendLine($"    _ = globals.StoreDataByRouteAsync(\"{storeDef.ConnectionName}\", \"{storeDef.TableName}\", updatedPayload_{uniqueSuffix}, modelFieldsForStore_{uniqueSuffix});");
                    storeCode.AppendLine("}");
                }
                else
                {
                    storeCode.AppendLine($"_ = globals.StoreDataByRouteAsync(\"{storeDef.ConnectionName}\", \"{storeDef.TableName}\", updatedPayload_{uniqueSuffix}, modelFieldsForStore_{uniqueSuffix});");
                }
            }

            return storeCode.ToString();
        }

        /// <summary>
        /// Builds the field map and installs it for the duration of the condition generation. The
        /// previous map is restored in finally, so an exception cannot leave this map installed for
        /// later variable lookups. The ordinal comparer makes field paths case-sensitive.
        /// </summary>
        private string GenerateStoreCondition(StoreDefinition storeDef, IModelContainer model, string dataVar)
        {
            var fields = new Dictionary<string, (string Expression, KeywordType Type)>(StringComparer.Ordinal);
            CollectStoreConditionFields(model, dataVar, "", fields);

            var previousFields = _storeConditionFields;
            _storeConditionFields = fields;
            try
            {
                return GenerateCondition(storeDef.ConditionExpression, isExpressionContext: true);
            }
            finally
            {
                _storeConditionFields = previousFields;
            }
        }

        /// <summary>
        /// Walks fields depth-first, keying each by its dotted path. Example: field temp typed
        /// DOUBLE under sensor gives key sensor.temp with
        /// globals.ConvertToDouble(globals.GetModelFieldValue(modelData, "sensor.temp") ?? 0.0). A
        /// null is replaced by the type default before conversion, and untyped fields are read raw.
        /// </summary>
        private static void CollectStoreConditionFields(
            IModelContainer model,
            string dataVar,
            string parentPath,
            Dictionary<string, (string Expression, KeywordType Type)> fields)
        {
            foreach (var field in model.Fields.Values)
            {
                var path = string.IsNullOrEmpty(parentPath)
                    ? (field.Name ?? "")
                    : parentPath + "." + field.Name;
                var value = $"globals.GetModelFieldValue({dataVar}, \"{path}\")";
                var type = field.SpecificType?.Type ?? KeywordType.None;

                var expression = type switch
                {
                    KeywordType.INT => $"globals.ConvertToInt({value} ?? 0)",
                    KeywordType.DOUBLE or KeywordType.TIME_DOUBLE_MILISECONDS or KeywordType.TIME_DOUBLE_SECONDS => $"globals.ConvertToDouble({value} ?? 0.0)",
                    KeywordType.BOOL => $"globals.ConvertToBool({value} ?? false)",
                    KeywordType.STRING or KeywordType.TIME_STRING => $"({value}?.ToString() ?? \"\")",
                    _ => value
                };
                // A later field with the same path overwrites the earlier entry.
                fields[path] = (expression, type);

                if (field.Fields != null && field.Fields.Count > 0)
                {
                    CollectStoreConditionFields(field, dataVar, path, fields);
                }
            }
        }

        /// <summary>
        /// FETCH clauses add no statements; the call site still appends the empty result as a blank
        /// line.
        /// </summary>
        private string GenerateFetchClauses(ModelProvider model)
        {
            // Fetch clauses produce no code
            return string.Empty;
        }

        private string GenerateFieldAssignment(string fieldName, ModelProvider.ModelField field, string modelInstanceName = "modelData")
        {
            var code = new System.Text.StringBuilder();

            var fieldValueAssignment = $"{modelInstanceName}[\"{fieldName}\"]";

            // Generate the value expression in expression context
            var valueCode = Generate(field.Value, 0, isExpressionContext: true);

            // Check if field has any transformations
            if (field.Transformations.Any())
            {
                code.AppendLine($"// Transformations for {fieldName}");
                
                // Track the evolution of the value through transformations
                string currentValueExpression = valueCode;
                
                // Generate each transformation step
                for (int i = 0; i < field.Transformations.Count; i++)
                {
                    var transformation = field.Transformations[i];
                    var transformedVar = $"temp_{fieldName}_{i}";
                    
                    // Apply the transformation using helper methods
                    code.AppendLine($"var {transformedVar} = {GenerateTransformation(transformation, currentValueExpression)};");
                    
                    // Next transformation will work with this result
                    currentValueExpression = transformedVar;
                }
                
                // Final transformed value
                valueCode = currentValueExpression;
            }

            // Generate assignment statement
            code.AppendLine($"{fieldValueAssignment} = {valueCode};");

            return code.ToString();
        }

        /// <summary>
        /// Generates transformation code using helper methods
        /// </summary>
        private string GenerateTransformation(TransformationNode transformation, string inputVar)
        {
            switch (transformation.TransformationType)
            {
                case TransformationKind.Filter:
                    // Regex filters take their pattern through GenerateRegexPattern, which
                    // emits literal patterns as verbatim C# strings.
                    if (transformation.FilterMethod == FilterMethod.RegexFirstMatch)
                    {
                        return $"globals.ApplyRegexFirstMatch({inputVar}?.ToString() ?? \"\", {GenerateRegexPattern(transformation.FilterPattern)})";
                    }

                    if (transformation.FilterMethod == FilterMethod.RegexGlobal)
                    {
                        return $"globals.ApplyRegexFilter({inputVar}?.ToString() ?? \"\", {GenerateRegexPattern(transformation.FilterPattern)})";
                    }

                    return $"globals.ApplyRegexFilter({inputVar}?.ToString() ?? \"\", \"{transformation.FilterPattern}\")";

                case TransformationKind.Trim:
                    // Use data transformation trim method
                    return $"globals.ApplyTrim({inputVar})";

                case TransformationKind.Replace:
                    // Use data transformation replace method
                    var findExpr = Generate(transformation.ReplaceFind);
                    var withExpr = Generate(transformation.ReplaceWith);
                    return $"globals.ApplyReplace({inputVar}, {findExpr}, {withExpr})";

                case TransformationKind.SplitCsv:
                    return $"globals.ApplySplitCsv({inputVar}, \"{transformation.CsvSeparator}\", {transformation.CsvHasHeaders.ToString().ToLower()}, resolvedBaseTopic, clientId, true)";

                default:
                    return $"// Unknown transformation: {transformation.TransformationType}";
            }
        }

        /// <summary>
        /// Central dispatch: the node's runtime type is tested in a fixed order, and the first
        /// match returns. Most branches also store the result type in node.Acumulator.Type, which
        /// the binary and assignment branches read after generating their children.
        /// parentPrecedence only matters for binary expressions, and isExpressionContext turns if
        /// statements into ternaries. Unhandled node types produce an empty string.
        /// </summary>
        public string Generate(ASTNode node, int parentPrecedence = int.MaxValue, bool isExpressionContext = false, bool inAIfClause = false)
        {
            // A null child becomes the C# literal null, so optional operands can be generated
            // without checks.
            if (node == null) return "null";

            // Pre-formatted C# from ObjectToArgumentNode is passed through unchanged. Its declared
            // type seeds the accumulator so that conversions around it can be chosen.
            if (node is CSharpLiteralNode csharpNode) // Handle CSharpLiteralNode
            {
                node.Acumulator.Type = csharpNode.Type;
                return csharpNode.Code;
            }

            // The flag is reset in finally, so an exception while generating a rule statement does
            // not make later action code read event values through globals getters.
            if (node is RuleProvider rule)
            {
                var actionCode = new StringBuilder();

                _inRuleContext = true;
                try
                {
                    foreach (var statement in rule.Statements)
                    {
                        actionCode.AppendLine(Generate(statement));
                    }
                }
                finally
                {
                    _inRuleContext = false;
                }

                return RuleEncapsulation(rule, actionCode.ToString());
            }

            if (node is TriggerStatement triggerStmt)
            {
                return GenerateTriggerStatement(triggerStmt);
            }

            // Emits a while loop that runs the body, then tests the repeat condition and stops
            // once it is true, so the body always runs at least once. The counter caps the loop at
            // 1000 passes: a condition that never becomes true runs the body exactly 1000 times. A
            // random six-character suffix keeps the counters of sibling and nested loops apart.
            if (node is RepeatExpression repeat)
            {
                var repeatNode = repeat;

                // Create a loop for the repeat
                var repeatVar = $"repeatCounter_{Guid.NewGuid().ToString("N").Substring(0, 6)}";

                var repeatCount = Generate(repeatNode.RepeatCount, isExpressionContext: true);
                // Body statements are joined with newlines, and each statement string carries its
                // own terminator.
                var repeatBody = string.Join("\n", repeatNode.Body.Select(stmt => Generate(stmt)));

                var code = $@"
                int {repeatVar} = 0;
                while ({repeatVar} < 1000)
                {{
                    {repeatBody}

                    if ({repeatCount})
                    {{
                        break;
                    }}

                    {repeatVar}++;
                }}
                ";

                return code;
            }


            // User and client containment compile to dedicated globals calls typed BOOL. Any other
            // object gets a direct .Contains call on its generated code, without a result type
            // being set.
            if (node is ContainsExpression contains)
            {
                // Handle different containment operations based on context.
                // Check UserObjectExpression before ClientObjectExpression so `@user.x`
                // is matched first.

                if (contains.Object is UserObjectExpression)
                {
                    // A bare variable item is passed as its name in quotes, not as its value: a
                    // VariableExpression named role becomes globals.CheckUserProperty("role").
                    var item = contains.Item is VariableExpression v ? $"\"{v.Name}\"" : Generate(contains.Item);
                    node.Acumulator.Type = KeywordType.BOOL;
                    return $"globals.CheckUserProperty({item})";
                }

                if (contains.Object is ClientObjectExpression)
                {
                    var item = contains.Item is VariableExpression v ? $"\"{v.Name}\"" : Generate(contains.Item);
                    node.Acumulator.Type = KeywordType.BOOL;
                    return $"globals.GetClientId().Contains({item})";
                }

                var obj = Generate(contains.Object);
                var containsItem = Generate(contains.Item);
                return $"{obj}.Contains({containsItem})";
            }

            // Embedded double quotes in the group name are backslash-escaped before it goes into a
            // C# string literal.
            if (node is UserInGroupExpression userInGroup)
            {
                node.Acumulator.Type = KeywordType.BOOL;
                var sanitized = userInGroup.GroupName.Replace("\"", "\\\"");
                return $"globals.IsUserInGroup(\"{sanitized}\")";
            }

            // Negation wraps the call as (!call), so it keeps its meaning inside a larger
            // expression.
            if (node is RegexMatchExpression regexMatch)
            {
                node.Acumulator.Type = KeywordType.BOOL;
                var sourceCode = Generate(regexMatch.Source, isExpressionContext: true);
                // String literal patterns are emitted as verbatim C# strings; any other
                // pattern is generated as an expression.
                string patternCode;
                if (IsStringLiteral(regexMatch.Pattern))
                {
                    patternCode = GenerateRegexPattern(regexMatch.Pattern);
                }
                else
                {
                    patternCode = Generate(regexMatch.Pattern, isExpressionContext: true);
                }
                var matchExpr = $"globals.MatchesRegex({sourceCode}, {patternCode})";
                return regexMatch.Negate ? $"(!{matchExpr})" : matchExpr;
            }

            // The topic name is generated as an expression, so a variable or concatenation can
            // supply it.
            if (node is TopicExistsExpression topicExists)
            {
                node.Acumulator.Type = KeywordType.BOOL;
                string topicNameCode = Generate(topicExists.TopicName, isExpressionContext: true);
                return $"globals.TopicExists({topicNameCode})";
            }

            // Unlike the session values below, the user and client objects are always read through
            // globals, inside and outside rules.
            if (node is UserObjectExpression)
            {
                // The user of the current invocation
                return "globals.GetUser()";
            }
            if (node is ClientObjectExpression)
            {
                return "globals.GetClientId()";
            }
            // Outside rules, session values come from the `_event` locals declared in the
            // ActionNode prologue: clientid_event for every action, the others for
            // client-triggered actions. Inside rules they are fetched from globals instead.
            if (node is ClientIdExpression)
            {
                if (!_inRuleContext)
                    return "clientid_event";
                return "globals.GetClientId()";
            }

            if (node is SessionEndpointExpression)
            {
                if (!_inRuleContext)
                    return "endpoint_event";
                return "globals.GetEndpoint()";
            }

            if (node is CleanSessionExpression)
            {
                if (!_inRuleContext)
                    return "cleansession_event";
                return "globals.GetCleanSession()";
            }

            if (node is DisconnectReasonExpression)
            {
                if (!_inRuleContext)
                    return "disconnectreason_event";
                return "globals.GetDisconnectReason()";
            }

            if (node is SubscribeTopicExpression)
            {
                if (!_inRuleContext)
                    return "subscribetopic_event";
                return "globals.GetSubscribeTopic()";
            }

            if (node is SubscribeQosExpression)
            {
                if (!_inRuleContext)
                    return "subscribeqos_event";
                return "globals.GetSubscribeQos()";
            }

            if (node is FilterNode filter)
            {
                return "// TODO: FilterNode standalone usage, if any";
            }

            // A model publish wins over transformations. A statement with transformations goes
            // through GenerateTransformPublish, and the rest through GeneratePlainPublish.
            if (node is PublishStatement pub)
            {
                if (pub.IsModelPublish)
                {
                    return GeneratePublishWithModel(pub);
                }
                else if (pub.Transformations.Count > 0)
                {
                    return GenerateTransformPublish(pub);
                }
                else
                {
                    return GeneratePlainPublish(pub);
                }
            }

            // Environment variable assignment: set env.VAR "value" / set secret.VAR "value"
            if (node is EnvSetStatement envSet)
            {
                // An absent value stores empty text. Any value is converted with ToString before
                // storing, so numbers and booleans are stored in their default text form.
                var valueCode = envSet.ValueExpression != null
                    ? Generate(envSet.ValueExpression)
                    : "\"\"";

                // Secrets and environment variables use separate globals setters but the same
                // value handling.
                if (envSet.IsSecret)
                    return $"globals.SetSecret(\"{envSet.VarName}\", ({valueCode}).ToString());";

                return $"globals.SetEnv(\"{envSet.VarName}\", ({valueCode}).ToString());";
            }

            // delete env.VAR / delete secret.VAR
            if (node is EnvDeleteStatement envDel)
            {
                // Deletion takes only the variable name; no value is generated.
                if (envDel.IsSecret)
                    return $"globals.DeleteSecret(\"{envDel.VarName}\");";

                return $"globals.DeleteEnv(\"{envDel.VarName}\");";
            }

            // Environment variable read: env.VAR / secret.VAR
            if (node is EnvGetExpression envGet)
            {
                // Reads return whatever globals.GetSecret or GetEnv returns. No accumulator type
                // is set, so later binary operations treat the value as untyped.
                if (envGet.IsSecret)
                    return $"globals.GetSecret(\"{envGet.VarName}\")";

                return $"globals.GetEnv(\"{envGet.VarName}\")";
            }

            // Each external-call statement kind has its own generator. All of them return complete
            // statements ending in a newline.
            if (node is CallPythonStatement callPythonStmt)
            {
                return GenerateCallPythonStatement(callPythonStmt);
            }

            if (node is CallMcpToolStatement callMcpStmt)
            {
                return GenerateCallMcpToolStatement(callMcpStmt);
            }

            if (node is CallLlmStatement callLlmStmt)
            {
                return GenerateCallLlmStatement(callLlmStmt);
            }

            if (node is CallAgentStatement callAgentStmt)
            {
                return GenerateCallAgentStatement(callAgentStmt);
            }

            if (node is CallActionStatement callActionStmt)
            {
                return GenerateCallActionStatement(callActionStmt);
            }

            // Children are generated first so that their accumulators hold their types. The node's
            // own type is inferred from the original operand types, before any conversion, and
            // HandleTypeConversions may then rewrite both operand codes and the operator.
            if (node is BinaryExpression binaryNode)
            {
                int currentPrecedence = GetOperatorPrecedence(binaryNode.Operator);
                string left = GenerateWithPrecedence(binaryNode.Left, currentPrecedence);
                string right = GenerateWithPrecedence(binaryNode.Right, currentPrecedence);

                // Infer types
                var leftType = binaryNode.Left.Acumulator.Type;
                var rightType = binaryNode.Right.Acumulator.Type;
                // Set the accumulator type for this binary expression
                binaryNode.Acumulator.Type = InferBinaryResultType(binaryNode.Operator, leftType, rightType);

                // Example: an untyped variable x compared with the literal 5: leftType is None and
                // rightType INT, so the left side becomes globals.ConvertToInt(x). At the root the
                // result is (globals.ConvertToInt(x) > 5).
                var (convertedLeft, convertedRight, newOperator) = HandleTypeConversions(
                    binaryNode.Operator, leftType, rightType, left, right, binaryNode.Left, binaryNode.Right);
                left = convertedLeft;
                right = convertedRight;
                // Writing the operator back changes the AST node itself; a folded time arithmetic
                // leaves NOTHING there for any later pass over the same node.
                binaryNode.Operator = newOperator;

                // Equality and logical operators between two STRING/untyped operands
                // are compared as strings at runtime.
                bool bothOpsACStringOrNone =
                    (leftType == KeywordType.STRING || leftType == KeywordType.None) &&
                    (rightType == KeywordType.STRING || rightType == KeywordType.None) &&
                    !IsNumericType(leftType) && !IsNumericType(rightType) &&
                    currentPrecedence < 2;
                // Uses the types from before conversion and applies only to operators with
                // precedence 0, that is equality and logical. Example: two untyped variables a and
                // b with == become globals.CompareAsString(a, b), and != becomes
                // !globals.CompareAsString(a, b).
                if (bothOpsACStringOrNone)
                    {
                        if (binaryNode.Operator == TokenType.EQUALS || binaryNode.Operator == TokenType.EQUALS_EQUALS)
                        {
                            var callCode = $"globals.CompareAsString({left}, {right})";
                            return currentPrecedence < parentPrecedence ? $"({callCode})" : callCode;
                        }
                        if (binaryNode.Operator == TokenType.NOT_EQUALS)
                        {
                            var wrapped = $"!globals.CompareAsString({left}, {right})";
                            return currentPrecedence < parentPrecedence ? $"({wrapped})" : wrapped;
                        }
                        if (IsLogicalOperator(binaryNode.Operator))
                        {
                            var op = GetOperatorSymbol(binaryNode.Operator);
                            var opCode = $"{left} {op} {right}";
                            return currentPrecedence < parentPrecedence ? $"({opCode})" : opCode;
                        }
                    }

                // String concatenation optimization for post-optimized nodes
                if (binaryNode.Operator == TokenType.PLUS &&
                    (leftType == KeywordType.STRING || rightType == KeywordType.STRING))
                {
                    // Reached only when one side was typed STRING before conversion. A chain with
                    // three or more parts becomes a single string.Concat call.
                    var optimizedCode = OptimizeStringConcatenation(binaryNode, left, right, leftType, rightType);
                    return currentPrecedence < parentPrecedence ? $"({optimizedCode})" : optimizedCode;
                }

                // Everything else is emitted as left, symbol, right, with conversions already
                // applied. After a time fold, the right side and the symbol are empty, leaving the
                // folded call followed by spaces.
                string opSymbol = GetOperatorSymbol(binaryNode.Operator);
                var code = $"{left} {opSymbol} {right}";

                return currentPrecedence < parentPrecedence ? $"({code})" : code;
            }

            // In an action body the hoist pre-pass has already added every set target to
            // declaredVariables, so this branch emits a plain assignment there. The var form only
            // appears where no hoisting ran, such as a body inlined by CALL ACTION.
            if (node is AssignmentExpression assign)
            {
                string varName = assign.Identifier.Value.Trim('"');

                // Assigned variables use the prev_<name>_value form to distinguish
                // them from input values.
                varName = "prev_" + varName + "_value";

                // When ``as &lt;type&gt;`` was given, push the explicit target type into
                // the RHS accumulator BEFORE generating it, so typed readers emit the
                // matching conversion.
                if (assign.ExplicitSetType.HasValue && assign.Value != null)
                {
                    assign.Value.Acumulator.Type = assign.ExplicitSetType.Value;
                }

                // Generate the base expression — respect the value's natural type
                string setAssignExpressionStr = Generate(assign.Value);

                // The explicit ``as &lt;type&gt;`` wins; otherwise the RHS type is used.
                // An untyped assignment does not overwrite a known type.
                var assignedType = assign.ExplicitSetType ?? assign.Value?.Acumulator.Type ?? KeywordType.None;
                // A typed assignment always overwrites the recorded type; an untyped one only
                // fills a missing or None entry. Example: prev_x_value known as INT, then assigned
                // an RHS of type None, stays INT.
                if (assignedType != KeywordType.None || !variableTypes.TryGetValue(varName, out var knownType) || knownType == KeywordType.None)
                {
                    variableTypes[varName] = assignedType;
                }

                var assignCode = new System.Text.StringBuilder();
                
                // Check if variable has been declared yet
                if (!declaredVariables.Contains(varName))
                {
                    // First declaration - use 'var'
                    assignCode.AppendLine($"var {varName} = {setAssignExpressionStr};");
                    declaredVariables.Add(varName);
                }
                else
                {
                    // Variable already declared - just assign without 'var' keyword
                    assignCode.AppendLine($"{varName} = {setAssignExpressionStr};");
                }

                // Emit chained transformation steps exactly like the model flow
                var destVar = varName;
                // Each transformation rewrites the variable in place, in the written order, after
                // the initial assignment. The publish flag passed to SplitCsv is false here.
                foreach (var transform in assign.Transformations)
                {
                    assignCode.AppendLine(GenerateTransformationStep(transform, destVar, false));
                }

                return assignCode.ToString();
            }

            // The node's Value is already C# text and is emitted verbatim.
            if (node is ConsumptionExpression callExpr)
            {
                return callExpr.Value;
            }

            // A deny returns false from the generated method and an allow returns true, ending the
            // rule at that statement.
            if (node is AllowDenyStatement allowNode)
            {
                if (!allowNode.IsAllow)
                {
                    return "return false;\n";
                }

                return "return true;\n";
            }

            // The operand is generated with the default int.MaxValue precedence. A binary operand
            // therefore always arrives wrapped in parentheses, so NOT applied to a && b yields !(a
            // && b).
            if (node is UnaryOperationExpression unaryNode)
            {
                string operand = Generate(unaryNode.Operand);
                string symbol = GetOperatorSymbol(unaryNode.Operator);
                return $"{symbol}{operand}";
            }

            if (node is IfStatement ifStmt)
            {
                // In expression context only the first statement of each branch is used, and an
                // else-if replaces any else body. Example: if c then 1 else 2 becomes (c ? 1 : 2);
                // without an else the false part is the literal null.
                if (isExpressionContext)
                {
                    // Build conditional expression for both if-then-else and if-elseif statements
                    string condition = GenerateCondition(ifStmt.Condition, isExpressionContext: true);
                    string truePart = Generate(ifStmt.TrueBody.First(), int.MaxValue, isExpressionContext: true);
                    
                    // Regular else uses its first statement; an else-if chain takes precedence;
                    // without either the value is null
                    string falsePart = ifStmt.FalseBody.Count > 0
                        ? Generate(ifStmt.FalseBody.First(), int.MaxValue, isExpressionContext: true)
                        : "null";
                    // The else-if is generated as a nested ternary, so a chain becomes (c1 ? a :
                    // (c2 ? b : d)).
                    if (ifStmt.ElseIfStatement != null)
                    {
                        // Else-if - recursively generate the nested if-elseif-else expression
                        falsePart = Generate(ifStmt.ElseIfStatement, int.MaxValue, isExpressionContext: true);
                    }
                     
                    return $"({condition} ? {truePart} : {falsePart})";
                }

                // The condition goes through GenerateCondition, so an untyped topic read used as a
                // condition becomes a boolean payload read.
                string conditionCode = GenerateCondition(ifStmt.Condition);
                string trueCode = string.Join("\n", ifStmt.TrueBody.Select(stmt => Generate(stmt)));
                string falseCode = ifStmt.FalseBody.Count > 0 ? string.Join("\n", ifStmt.FalseBody.Select(stmt => Generate(stmt))) : null;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"if ({conditionCode})");
                sb.AppendLine("{");
                sb.AppendLine(trueCode);
                sb.AppendLine("}");

                // An else-if is written as `else ` followed by the nested if's full text, which
                // carries its own else handling. The implicit rule else is added only inside rules
                // and only when there is neither an else nor an else-if, so a rule if chain
                // without an else still ends in an explicit return.
                if (ifStmt.ElseIfStatement != null)
                {
                    sb.Append("else ");
                    // Recursive call - Generate returns the full statement
                    sb.Append(Generate(ifStmt.ElseIfStatement));
                }
                else if (falseCode != null)
                {
                    sb.AppendLine("else");
                    sb.AppendLine("{");
                    sb.AppendLine(falseCode);
                    sb.AppendLine("}");
                }
                else if (_inRuleContext)
                {
                    // Implicit rule else; see ImplicitRuleElseReturn
                    sb.AppendLine("else");
                    sb.AppendLine("{");
                    sb.Append(ImplicitRuleElseReturn(ifStmt));
                    sb.AppendLine("}");
                }

                return sb.ToString();
            }


            // Resolution order matters because several scopes can define the same name:
            // store-condition fields, action locals, model fields from ProcessNestedFields, set
            // targets, fields of a model being initialised, and finally the bare name as written.
            if (node is VariableExpression varNode)
            {
                // Get the variable name without $ if it's a string
                string varName = varNode.Name?.Trim('"') ?? "";

                // Store condition fields resolve against the stored model data
                if (_storeConditionFields != null && _storeConditionFields.TryGetValue(varName, out var storeFilterField))
                {
                    varNode.Acumulator.Type = storeFilterField.Type;
                    return storeFilterField.Expression;
                }

                // Check if it's a local action variable (shadows everything)
                if (localVariables.Contains(varName))
                {
                    if (variableTypes.TryGetValue(varName, out var localKeywordType))
                        varNode.Acumulator.Type = localKeywordType;
                    return varName;
                }

                // Model fields and set targets are looked up with dots replaced by underscores, so
                // sensor.temp is looked up as sensor_temp.
                var fieldName = varName.Replace('.', '_');

                // Check if it's a model field variable (in active scope)
                if (variableFields.TryGetValue(fieldName, out var field))
                {
                    // A field already computed in the current model pass refers to its fresh
                    // <field>_value local; any other field refers to the prev_<field>_value
                    // holder. Example: field a.b after it has been processed gives a_b_value.
                    varNode.Acumulator.Type = field.SpecificType.Type;
                    // If the field has already been assigned this round (assignedVariables),
                    // reference the new value; otherwise reference the stored previous value.
                    if (assignedVariables.Contains(varName))
                        return fieldName + "_value";
                    return "prev_" + fieldName + "_value";
                }

                // Variables declared by a ``set`` assignment: underscored spelling first,
                // then the name as written.
                var prevFieldVar = "prev_" + fieldName + "_value";
                if (declaredVariables.Contains(prevFieldVar))
                {
                    if (variableTypes.TryGetValue(prevFieldVar, out var prevFieldKw))
                        varNode.Acumulator.Type = prevFieldKw;
                    return prevFieldVar;
                }

                var prevVar = "prev_" + varName + "_value";
                if (declaredVariables.Contains(prevVar))
                {
                    if (variableTypes.TryGetValue(prevVar, out var prevKw))
                        varNode.Acumulator.Type = prevKw;
                    return prevVar;
                }

                // Model field references while initialising a published model
                if (_modelFieldResolvers != null && _modelFieldResolvers.TryGetValue(varName, out var resolvedField))
                {
                    return resolvedField;
                }

                // Last resort: return the raw variable name
                return varName;
            }

            // A TopicExpression is always read as a boolean payload, with the topic name inserted
            // into a C# string literal as it stands.
            if (node is TopicExpression topicExpr)
            {
                return $"globals.GetTopicPayloadAsBoolean(\"{topicExpr.TopicName}\")";
            }

            // The topic expression is first resolved against the triggering topic's wildcards.
            if (node is GetExpression getExpr)
            {
                var topicExpr = GenerateGetTopicResolveCall(getExpr);

                // An untyped read returns the raw payload with a null default. A typed read passes
                // the KeywordType name and that type's default and casts the result: INT gives
                // (int) globals.TryGetTopicPayloadAsType(topic,
                // ExpressionVarHolder.KeywordType.INT, 0, "", false).
                if (getExpr.SpecificType == KeywordType.None)
                {
                    return $"globals.TryGetTopicPayload({topicExpr}, null)";
                }
                else
                {
                    var castType = GetCSharpType(getExpr.SpecificType);
                    var defaultValue = GetDefaultValueForType(getExpr.SpecificType);
                    return $"({castType}) globals.TryGetTopicPayloadAsType({topicExpr}, ExpressionVarHolder.KeywordType.{getExpr.SpecificType}, {defaultValue}, \"\", false)";
                }
            }

            if (node is GetModelExpression getModelExpr)
            {
                return GenerateGetModelExpression(getModelExpr);
            }

            // A dynamic field path in backticks is generated as an expression; every other path is
            // quoted as written.
            if (node is ProtoKeyExpression protoKeyExpr)
            {
                // Field path is emitted as a C# string literal by default. When the path
                // node is a VariableExpression, substitute the live C# local instead.
                string fieldPathCode = protoKeyExpr.FieldPathNode is VariableExpression
                    ? Generate(protoKeyExpr.FieldPathNode, parentPrecedence, isExpressionContext, inAIfClause)
                    : $"\"{protoKeyExpr.FieldPath}\"";

                string modelLitArg = protoKeyExpr.ModelName != null ? $"\"{protoKeyExpr.ModelName}\"" : "null";

                // Source is the current message bytes, a topic read, or a Base64 string.
                string protoCode;
                // Three sources: the triggering message uses payload_bytes_event directly, topic
                // reads and topic positions fetch that topic's bytes, and anything else is treated
                // as Base64 text.
                if (protoKeyExpr.Source is PayloadExpression)
                {
                    protoCode = $"globals.GetProtoFieldValue(payload_bytes_event, {fieldPathCode}, {modelLitArg})";
                }
                else if (protoKeyExpr.Source is GetExpression || protoKeyExpr.Source is TopicPositionExpression)
                {
                    var sourceCode = Generate(protoKeyExpr.Source, parentPrecedence, isExpressionContext, inAIfClause);
                    protoCode = $"globals.GetProtoFieldValue(globals.GetTopicPayloadBytes({sourceCode}), {fieldPathCode}, {modelLitArg})";
                }
                else
                {
                    var fallbackSourceCode = Generate(protoKeyExpr.Source, parentPrecedence, isExpressionContext, inAIfClause);
                    protoCode = $"globals.GetProtoFieldFromBase64({fallbackSourceCode}, {fieldPathCode}, {modelLitArg})";
                }

                // None and STRING return the raw field value. INT, DOUBLE and BOOL go through the
                // SafeParse helpers, and other types are returned unconverted.
                if (protoKeyExpr.SpecificType == KeywordType.None || protoKeyExpr.SpecificType == KeywordType.STRING)
                {
                    return protoCode;
                }

                return protoKeyExpr.SpecificType switch
                {
                    KeywordType.INT    => $"globals.SafeParseInt({protoCode})",
                    KeywordType.DOUBLE => $"globals.SafeParseDouble({protoCode})",
                    KeywordType.BOOL   => $"globals.SafeParseBool({protoCode})",
                    _                  => protoCode
                };
            }

            // The payload node as source means the triggering payload text, not its bytes.
            if (node is PayloadTypeCheckExpression ptc)
            {
                var sourceCode = ptc.Source is PayloadExpression
                    ? "payload_event"
                    : Generate(ptc.Source, parentPrecedence, isExpressionContext, inAIfClause);
                return ptc.IsProto
                    ? $"globals.IsProtobuf({sourceCode})"
                    : $"globals.IsJson({sourceCode})";
            }

            // The JSON source can be any expression yielding JSON text: the payload, a topic read
            // or a variable.
            if (node is JsonKeyExpression jsonKeyExpr)
            {
                // Source should evaluate to a string containing JSON
                var sourceCode = Generate(jsonKeyExpr.Source, parentPrecedence, isExpressionContext, inAIfClause);

                // Check if the JsonPathNode is a VariableExpression (backtick-wrapped dynamic key)
                // Generate() will return the variable name for VariableExpressions — use that directly
                string jsonPathCode;
                if (jsonKeyExpr.JsonPathNode is VariableExpression)
                {
                    jsonPathCode = Generate(jsonKeyExpr.JsonPathNode, parentPrecedence, isExpressionContext, inAIfClause);
                }
                else
                {
                    jsonPathCode = $"\"{jsonKeyExpr.JsonPath}\"";
                }

                // An untyped key returns the raw value. A typed key parses or deserialises it, so
                // INT gives globals.SafeParseInt(globals.GetJsonKeyValue(src, "temp")).
                if (jsonKeyExpr.SpecificType == KeywordType.None)
                {
                    return $"globals.GetJsonKeyValue({sourceCode}, {jsonPathCode})";
                }
                else
                {

                    var innerCode = $"globals.GetJsonKeyValue({sourceCode}, {jsonPathCode})";
                    var castType = GetCSharpType(jsonKeyExpr.SpecificType);

                    switch (jsonKeyExpr.SpecificType)
                    {
                        case KeywordType.INT:
                            {
                                return $"globals.SafeParseInt({innerCode})";
                            }
                        case KeywordType.DOUBLE:
                            {
                                return $"globals.SafeParseDouble({innerCode})";
                            }
                        case KeywordType.BOOL:
                            {
                                return $"globals.SafeParseBool({innerCode})";
                            }
                        case KeywordType.STRING:
                            {
                                return innerCode;
                            }
                        case KeywordType.ARRAY:
                        case KeywordType.OBJECT:
                            {
                                return $"JsonConvert.DeserializeObject<{castType}>({innerCode})";
                            }
                        case KeywordType.TIME_STRING:
                            return $"{innerCode}";
                        default:
                            return $"{innerCode}";
                    }
                }
            }

            // Cached by exact text, so every reference to the same position in one generation
            // shares one cached_GetTopicPosition_<n> variable, read once ahead of the body.
            if (node is TopicPositionExpression dynTopicExpr)
            {
                var result = $"globals.GetTopicPosition(globals.TriggeredTopic, {dynTopicExpr.Position})";
                return GetOrCreateCachedExpression(result, "GetTopicPosition");
            }

            // BYTES reads the raw byte local and None the payload text local. Other types re-read
            // the triggering topic through a typed conversion and cast the result.
            if (node is PayloadExpression payloadExpr)
            {
                // ``$payload.bytes`` reads the raw payload bytes of the triggering message.
                if (payloadExpr.SpecificType == KeywordType.BYTES)
                {
                    return "payload_bytes_event";
                }

                if (payloadExpr.SpecificType == KeywordType.None)
                {
                    return "payload_event";
                }
                else
                {
                    var castType = GetCSharpType(payloadExpr.SpecificType);
                    var defaultValue = GetDefaultValueForType(payloadExpr.SpecificType);
                    return ($"({castType}) globals.TryGetTopicPayloadAsType(globals.TriggeredTopic, ExpressionVarHolder.KeywordType.{payloadExpr.SpecificType}, {defaultValue}, \"\", false)");
                }

            }

            // Every timestamp format is cached. Two ISO timestamp references in one action
            // therefore share one value taken before the body runs, rather than two separate clock
            // reads.
            if (node is TimestampExpression timestampNode)
            {
                if (node is TimestampExpression timestampNode2)
                {
                    string resultCode;
                    string functionName;
                    
                    switch (timestampNode2.FormatType)
                    {
                        case TimestampExpression.TimestampFormat.ISO:
                            resultCode = $"globals.GetFormattedTimestamp(\"ISO\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                        case TimestampExpression.TimestampFormat.UTC:
                            resultCode = $"globals.GetFormattedTimestamp(\"UTC\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                        case TimestampExpression.TimestampFormat.UNIX:
                            resultCode = $"globals.GetFormattedTimestampUNIX(\"UNIX\")";
                            functionName = "GetFormattedTimestampUNIX";
                            break;
                        // UNIX and UNIX-MS both go through GetFormattedTimestampUNIX, so their
                        // cache variables are declared double. Custom formats are placed in quotes
                        // as written.
                        case TimestampExpression.TimestampFormat.UNIX_MS:
                            resultCode = $"globals.GetFormattedTimestampUNIX(\"UNIX-MS\")";
                            functionName = "GetFormattedTimestampUNIX";
                            break;
                        case TimestampExpression.TimestampFormat.Custom:
                            resultCode = $"globals.GetFormattedTimestamp(\"{timestampNode.TimeFormat}\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                        default:
                            resultCode = $"globals.GetFormattedTimestamp(\"{timestampNode.TimeFormat}\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                    }
                    
                    return GetOrCreateCachedExpression(resultCode, functionName);
                }
            }

            // The source is converted with ToString under a null guard before encoding, and a
            // missing source encodes empty text.
            if (node is EncodeBase64Expression encodeB64)
            {
                var srcCode = encodeB64.Source != null ? Generate(encodeB64.Source) : "\"\"";
                return $"globals.EncodeBase64(({srcCode})?.ToString())";
            }

            // Same handling as the encoder, but the Base64 text is decoded into bytes.
            if (node is BytesFromBase64Expression bytesFromB64)
            {
                var srcCode = bytesFromB64.Source != null ? Generate(bytesFromB64.Source) : "\"\"";
                return $"globals.BytesFromBase64(({srcCode})?.ToString())";
            }

            // INT and DOUBLE bounds are cast in the generated code. UUID, GUID and ULID do not use
            // the bounds, although both bounds are still generated. Any other DataType text,
            // compared case-sensitively, stops generation with an exception.
            if (node is RandomBetweenExpression random)
            {
                var min = Generate(random.MinValue);
                var max = Generate(random.MaxValue);

                string result = random.DataType switch
                {
                    "INT" => $"globals.Random_Next_Int((int){min}, (int){max})",
                    "DOUBLE" => $"globals.Random_Next_Double((double){min},(double){max})",
                    "UUID" => $"globals.Random_Next_UUID()",
                    "GUID" => $"globals.Random_Next_GUID()",
                    "ULID" => $"globals.Random_Next_ULID()",
                    _ => throw new Exception($"Unsupported data type for RANDOM: {random.DataType}")
                };

                return result;
            }

            // Order of the emitted code: typed input holders, trigger-specific locals, identity
            // locals, hoisted set targets, cached expressions, then the body. The body is
            // generated into a separate builder first, because the cached declarations depend on
            // what the body used.
            if (node is ActionNode actionNode)
            {
                // Locals start empty for each action node, and inputs are then registered as
                // locals with their mapped types.
                localVariables.Clear();
                foreach (var input in actionNode.Inputs)
                {
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        localVariables.Add(input.Name);

                        // Track input parameter type
                        var inputKeywordType = MapInputTypeToKeywordType(input.Type);

                        variableTypes[input.Name] = inputKeywordType;
                    }
                }

                var actionCode = new StringBuilder();

                // Declare one typed, default-initialised variable per input parameter.
                foreach (var input in actionNode.Inputs)
                {
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        // Input holders get their type's default: an INT input count becomes `int
                        // count = 0;`, and an input with an unknown type becomes dynamic.
                        variableTypes.TryGetValue(input.Name, out var inKwType);
                        var (inCsType, inCsDefault) = GetHoistVariableDeclaration(inKwType);
                        actionCode.AppendLine($"{inCsType} {input.Name} = {inCsDefault}; // INPUT {input.Name} AS {input.Type}");
                    }
                }
                
                // Topic-triggered actions read the triggering payload as text and as bytes up
                // front. Payload, JSON and proto reads in the body refer to these locals.
                if (actionNode.Trigger == triggerType.TOPIC_PUBLISH || actionNode.Trigger == triggerType.TOPIC_PUBLISH_CHANGED)
                {
                    actionCode.AppendLine($"string baseTopicPattern = \"{actionNode.Topic}\";");
                    actionCode.AppendLine("string payload_event = globals.GetTopicPayload(globals.TriggeredTopic);");
                    // Raw payload bytes for ``$payload.bytes``
                    actionCode.AppendLine("byte[] payload_bytes_event = globals.GetTopicPayloadBytes(globals.TriggeredTopic);");
                    actionCode.AppendLine("string resolvedBaseTopic = globals.TriggeredTopic;");
                }
                else if (actionNode.Trigger == triggerType.CLIENT_CONNECT
                      || actionNode.Trigger == triggerType.CLIENT_DISCONNECT
                      || actionNode.Trigger == triggerType.CLIENT_SUBSCRIBE)
                {
                    // Client connect, disconnect and subscribe actions capture every session value
                    // once, so body reads see the values of the triggering event.
                    actionCode.AppendLine("string resolvedBaseTopic = string.Empty;");
                    actionCode.AppendLine("string endpoint_event = globals.GetEndpoint();");
                    actionCode.AppendLine("string cleansession_event = globals.GetCleanSession();");
                    actionCode.AppendLine("string disconnectreason_event = globals.GetDisconnectReason();");
                    actionCode.AppendLine("string subscribetopic_event = globals.GetSubscribeTopic();");
                    actionCode.AppendLine("int subscribeqos_event = globals.GetSubscribeQos();");
                }
                else
                {
                    // Every other trigger only gets an empty resolvedBaseTopic, which publish code
                    // overwrites before use.
                    actionCode.AppendLine("string resolvedBaseTopic = string.Empty;");
                }
                actionCode.AppendLine($"string ActionName = \"{actionNode.Name}\";");
                // clientId is the action name with an AC_ prefix: an action named Alarm publishes
                // as AC_Alarm.
                actionCode.AppendLine("string clientId = \"AC_\" + ActionName;");                

                // clientid_event is declared for every trigger type, unlike the other _event
                // locals, and falls back to empty text when globals has no ClientId.
                actionCode.AppendLine("string clientid_event = globals.ClientId ?? \"\";");
                
                // Hoist every ``prev_*`` variable that any ``set`` statement in this
                // action body (including inside if/repeat branches) will assign to,
                // to the top of the action. C# block-scopes local declarations, so a
                // decl inside one if-branch is invisible to the sibling else-branch,
                // and a decl inside the if-branch is invisible to references later in
                // the same action.
                var assignedNames = new System.Collections.Generic.HashSet<string>();
                CollectSetVariableNamesFromActionBody(actionNode.Body, assignedNames);

                // Pre-pass: walk every AssignmentExpression and combine the target
                // KeywordTypes of each name across the action body via
                // MergeHoistKeywordTypes. Transformed assignments count as STRING.
                // An incompatible combination yields None and a dynamic holder.
                var assignmentsInAction = new System.Collections.Generic.List<AssignmentExpression>();
                CollectAllSetAssignmentsFromActionBody(actionNode.Body, assignmentsInAction);
                var perNameHoistType = new System.Collections.Generic.Dictionary<string, KeywordType>();
                // Example: setting x to 1 and later to 2.5 merges INT and DOUBLE into DOUBLE,
                // declared `double prev_x_value = 0.0;`. An assignment whose name the name walk
                // did not collect is skipped.
                foreach (var a in assignmentsInAction)
                {
                    if (a.Identifier is null) continue;
                    var hoistName = "prev_" + a.Identifier.Value.Trim('"') + "_value";
                    if (!assignedNames.Contains(hoistName)) continue;

                    var inferred = InferHoistAssignmentType(a);
                    if (perNameHoistType.TryGetValue(hoistName, out var existing))
                        perNameHoistType[hoistName] = MergeHoistKeywordTypes(existing, inferred);
                    else
                        perNameHoistType[hoistName] = inferred;

                    // Also record the combined type in ``variableTypes`` so later
                    // reads of the variable see the same type as its declaration.
                    var perNameHoist = perNameHoistType[hoistName];
                    // Because the merged type is recorded as the loop goes, a later assignment
                    // whose RHS reads x sees the type merged so far through
                    // InferHoistExpressionType.
                    if (perNameHoist != KeywordType.None)
                        variableTypes[hoistName] = perNameHoist;
                }

                // Ordinal sorting makes the declaration order stable across runs, independent of
                // the HashSet's iteration order.
                foreach (var hoistName in assignedNames.OrderBy(n => n, StringComparer.Ordinal))
                {
                    perNameHoistType.TryGetValue(hoistName, out var hoistKind);
                    var (csType, csDefault) = GetHoistVariableDeclaration(hoistKind);
                    actionCode.AppendLine($"        {csType} {hoistName} = {csDefault};");
                    // Marking the name as declared makes every assignment in the body emit a plain
                    // = instead of var.
                    declaredVariables.Add(hoistName);
                }
                if (assignedNames.Count > 0)
                    actionCode.AppendLine();

                // Split the publish statements of the body into keep and publish groups
                var _publishES = actionNode.Body.OfType<PublishStatement>().ToList();
                var keepStatements = _publishES.Where(p => !p.toPublish).ToList();
                var nonKeepStatements = _publishES.Where(p => p.toPublish).ToList();

                // Now generate the action body code
                var bodyBuilder = new StringBuilder();
                foreach (var bodyStatement in actionNode.Body)
                {
                    // Statements with a known source line first store it in
                    // globals.CurrentLotLine, so the running line is recorded before each
                    // statement executes.
                    if (bodyStatement.SourceLine > 0)
                        bodyBuilder.AppendLine($"globals.CurrentLotLine = {bodyStatement.SourceLine};");
                    bodyBuilder.AppendLine(Generate(bodyStatement));
                }
                string actionBody = bodyBuilder.ToString();
                
                // Generate cached expressions and declare them early
                if (expressionCache.Count > 0)
                {
                    // Placed after the hoisted targets and before the body. The cache is not reset
                    // per action node, so it holds every entry made since the last reset.
                    actionCode.AppendLine("        // Cached expressions for performance optimization");
                    foreach (var (expression, cachedVarName) in expressionCache)
                    {
                        // Determine the appropriate type based on the function being cached
                        var functionName = ExtractFunctionNameFromExpression(expression);
                        var varType = GetCachedVariableType(functionName);

                        actionCode.AppendLine($"        {varType} {cachedVarName} = {expression};");
                    }
                    actionCode.AppendLine(); // Empty line after cached declarations
                }

                actionCode.AppendLine(actionBody);
                
                return actionCode.ToString();
            }

            // Generates code only for models not flagged as declared; a declared model yields an
            // empty string. The code loads the existing JSON at the resolved base topic, prepares
            // previous-value holders, processes every field, then serialises and publishes the
            // whole dictionary.
            if (node is ModelProvider model)
            {
                var modelPubTopicStr = new StringBuilder();

                // Only generate code inside Publish(MQTT) Model statements
                if (!model.IsDeclaredModel)
                {
                    modelPubTopicStr.AppendLine($"string baseTopicPattern = \"{model.BaseTopic}\";");
                    modelPubTopicStr.AppendLine("string resolvedBaseTopic = globals.ResolveWildcardTopic(baseTopicPattern, globals.TriggeredTopicSchema, globals.TriggeredTopic);");
                    modelPubTopicStr.AppendLine("var modelData = new Dictionary<string, object>();");
                    modelPubTopicStr.AppendLine("// Load existing model data from base topic");
                    modelPubTopicStr.AppendLine("string existingPayload = globals.GetTopicPayload(resolvedBaseTopic);");
                    modelPubTopicStr.AppendLine("if (!string.IsNullOrEmpty(existingPayload))");
                    modelPubTopicStr.AppendLine("{");
                    modelPubTopicStr.AppendLine("    modelData = JsonConvert.DeserializeObject<Dictionary<string, object>>(existingPayload);");
                    modelPubTopicStr.AppendLine("}");
                    modelPubTopicStr.AppendLine("else");
                    modelPubTopicStr.AppendLine("{");
                    modelPubTopicStr.AppendLine("    modelData = new Dictionary<string, object>();");
                    modelPubTopicStr.AppendLine("}");
                    modelPubTopicStr.AppendLine();

                    
                    // Generate nested structure handling code
                    assignedVariables = new HashSet<string>();
                    // assignedVariables restarts for each model, so field references in value
                    // expressions treat only fields of this pass as already computed. The
                    // preparation text declares every prev_ holder that those references may need.
                    modelPubTopicStr.AppendLine(PrepareProcessNestedFields(model.Fields.Values, model, "", "modelData", "resolvedBaseTopic"));

                    // isKeep is false for Keep models and true otherwise; field publishes inside
                    // ProcessNestedFields pass it as toPublish.
                    if (model.Behaviour == ModelTypeBehaviour.Keep)
                    {
                        modelPubTopicStr.AppendLine("bool isKeep = false;");
                    }
                    else
                    {
                        modelPubTopicStr.AppendLine("bool isKeep = true;");
                    }
                    // Generate code for each top-level field
                    var processedFields = ProcessNestedFields(model.Fields.Values, model, "", "modelData", "resolvedBaseTopic", 0, model.Behaviour);

                    // Add cached expressions at the beginning
                    if (expressionCache.Count > 0)
                    {
                        // Written after the field processing text has been generated, since that
                        // generation is what fills the cache.
                        modelPubTopicStr.AppendLine("        // Cached expressions for performance optimization");
                        foreach (var (expression, cachedVarName) in expressionCache)
                        {
                            // Determine the appropriate type based on the function being cached
                            var functionName = ExtractFunctionNameFromExpression(expression);
                            var varType = GetCachedVariableType(functionName);

                            modelPubTopicStr.AppendLine($"        {varType} {cachedVarName} = {expression};");
                        }
                        modelPubTopicStr.AppendLine(); // Empty line after cached declarations
                    }

                    modelPubTopicStr.AppendLine(processedFields);

                    modelPubTopicStr.AppendLine("string updatedPayload = JsonConvert.SerializeObject(modelData);");
                    // The whole model is published under the model's own MQTT client id, not the
                    // action's clientId.
                    modelPubTopicStr.AppendLine($"globals.PublishAsync(resolvedBaseTopic, updatedPayload, \"{model.MqttClientID}\");");

                    // Check if STORE is declared and handle it
                    if (model.StoreClauses != null && model.StoreClauses.Any())
                    {
                        // STORE clauses run after the publish and see the same updatedPayload.
                        modelPubTopicStr.AppendLine(GenerateStoreClauses(model));
                    }

                    // Check if FETCH is declared and handle it
                    if (model.FetchClauses != null && model.FetchClauses.Any())
                    {
                        modelPubTopicStr.AppendLine(GenerateFetchClauses(model));
                    }
                }

                return modelPubTopicStr.ToString();
            }

            if (node is LiteralExpression literal)
            {
                // Quotes are trimmed from both ends and the inner text is placed between new
                // quotes without re-escaping. An empty literal yields "", and a literal flagged
                // null yields the quoted text "null".
                if (literal.Value.Type == TokenType.STRING)
                {
                    string token = "";
                    if (!literal.isEmpty && !literal.isNull)
                    {
                        token = literal.Value.Value.ToString().Trim('"');
                    }
                    else
                    {
                        if(literal.isNull)
                        {
                            token = "null";
                        }
                    }
                    node.Acumulator.Type = KeywordType.STRING;


                    return $"\"{token}\"";
                }
                else if (literal.Value.Type == TokenType.NUMBER)
                {
                    // An empty numeric literal becomes 0 typed INT; a null one is typed None and
                    // returns a null reference instead of code.
                    if (literal.isEmpty)
                    {
                        node.Acumulator.Type = KeywordType.INT;
                        return "0"; // Default for numeric empty
                    }
                    else if (literal.isNull)
                    {
                        node.Acumulator.Type = KeywordType.None;
                        return null;
                    }

                    // The original token text is emitted: 42 is typed INT, while 1e3 stays 1e3 and
                    // is typed DOUBLE because only the float parse accepts the exponent.
                    if (int.TryParse(literal.Value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intResult))
                    {
                        node.Acumulator.Type = KeywordType.INT;
                        return literal.Value.Value;
                    }
                    if (double.TryParse(literal.Value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleResult))
                    {

                        node.Acumulator.Type = KeywordType.DOUBLE;

                        return literal.Value.Value;
                    }

                }
                else
                {
                    // Boolean tokens become the C# keywords. Other empty or null literals with no
                    // known type become "" or null.
                    if (literal.Value.Type == TokenType.FALSE)
                    {
                        node.Acumulator.Type = KeywordType.BOOL;
                        return "false";
                    }
                    else if (literal.Value.Type == TokenType.TRUE)
                    {
                        node.Acumulator.Type = KeywordType.BOOL;
                        return "true";
                    }
                    else if (literal.Acumulator.Type == KeywordType.None && literal.isEmpty)
                    {
                        return "\"\"";
                    }
                    else if (literal.Acumulator.Type == KeywordType.None && literal.isNull)
                    {
                        return "null";
                    }
                }
            }

            // Builds an anonymous object. A variable value becomes a GetTopicPayload call with the
            // variable's name; any other value has its generated code placed inside quotes.
            if (node is MessageNode parameters)
            {
                string messageFormatted = string.Join(", ", parameters.Pairs.Select(pair =>
                {
                    if (pair.Value is VariableExpression varExpr)
                    {
                        string variableName = varExpr.Name;
                        return $"{pair.Key} = GetTopicPayload(\"{variableName}\")";
                    }
                    else
                    {
                        return $"{pair.Key} = \"{Generate(pair.Value)}\"";
                    }
                }));

                string result = $"new {{ {messageFormatted} }}";

                return result;
            }

            // A VARIABLE token reads the topic payload named after it, without the leading $. An
            // IDENTIFIER token is emitted as a bare name.
            if (node is IdentifierExpression id)
            {
                if (id.Token.Type == TokenType.VARIABLE)
                {
                    string variableName = id.Token.Value.TrimStart('$');
                    return $"GetTopicPayload(\"{variableName}\")";
                }
                else if (id.Token.Type == TokenType.IDENTIFIER)
                {
                    string variableName = id.Token.Value.TrimStart('$');
                    return $"{variableName}";
                }
            }

            // Handle standalone EnvGetExpression
            if (node is EnvGetExpression standaloneEnvGet)
            {
                if (standaloneEnvGet.IsSecret)
                    return $"globals.GetSecret(\"{standaloneEnvGet.VarName}\")";

                return $"globals.GetEnv(\"{standaloneEnvGet.VarName}\")";
            }

            if (node is PublishStatement publishStatement)
            {
                if (publishStatement.IsModelPublish)
                {
                    return GeneratePublishWithModel(publishStatement);
                }

                // Generate the actual publish logic for plain PublishStatement
                var sb = new StringBuilder();

                string topicCode = Generate(publishStatement.Topic);
                string payloadCode = Generate(publishStatement.Message);
                string stringPublishPayloadExpr = "(" + payloadCode + ")?.ToString() ?? \"\"";
                sb.AppendLine($"resolvedBaseTopic = globals.ResolveWildcardTopic({topicCode}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

                if (publishStatement.Message is BytesFromBase64Expression)
                {
                    // Per-statement unique temp var so several base64 publishes in one
                    // action don't collide.
                    var bytesTempName = $"payload_bytes_b64_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                    sb.AppendLine($"var {bytesTempName} = {payloadCode};");
                    AppendTopicPublish(sb, publishStatement, stringPublishPayloadExpr, bytesVariable: bytesTempName);
                }
                else
                {
                    AppendTopicPublish(sb, publishStatement, stringPublishPayloadExpr);
                }

                return sb.ToString();
            }

            // Node types not handled above generate nothing.
            return "";
        }

        /// <summary>
        /// Walks a dotted path one segment at a time and creates missing containers: numeric
        /// segments index lists, which are padded up to the index, and other segments are
        /// dictionary keys. Example: a.0.b makes key a hold a list, pads element 0 with a
        /// dictionary, then sets key b to the value.
        /// </summary>
        private string GenerateNestedFieldAssignment(string fieldPath, string value, string uniqueSuffix)
        {
            var sb = new StringBuilder();
            var parts = fieldPath.Split('.');
            
            sb.AppendLine($"// Nested assignment for {fieldPath}");
            
            // Get or create nested structures step by step
            string currentObject = "modelData_" + uniqueSuffix;
            // Local names combine the segment index and the suffix, so the caller must wrap each
            // call in its own block, as GeneratePublishWithModel does. Otherwise two nested
            // assignments in one statement would declare level_0_dict twice.
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                bool isLast = (i == parts.Length - 1);
                
                // While padding, the container added depends on the next segment: a list when the
                // next segment is numeric, otherwise a dictionary; the final segment pads with
                // null.
                if (int.TryParse(part, out int index))
                {
                    // Array index
                    var listVar = $"level_{i}_list_{uniqueSuffix}";
                    sb.AppendLine($"var {listVar} = ({currentObject} as System.Collections.IList);");
                    sb.AppendLine($"while ({listVar}.Count <= {index})");
                    sb.AppendLine("{");

                    // When building containers, decide what to add based on what's needed next
                    if (!isLast)
                    {
                        // Not the last part, so we need a container for the next level
                        bool nextIsArray = int.TryParse(parts[i + 1], out _);
                        if (nextIsArray)
                        {
                            sb.AppendLine($"    {listVar}.Add(new List<object>());" );
                        }
                        else
                        {
                            sb.AppendLine($"    {listVar}.Add(new Dictionary<string, object>());" );
                        }
                    }
                    else
                    {
                        // Last part, add null as placeholder
                        sb.AppendLine($"    {listVar}.Add(null);" );
                    }
                    
                    sb.AppendLine("}");

                    if (isLast)
                    {
                        // Last part, assign value
                        sb.AppendLine($"{listVar}[{index}] = {value};");
                    }
                    else
                    {
                        // Get existing container
                        var nextObj = $"level_{i}_obj_{uniqueSuffix}";
                        sb.AppendLine($"var {nextObj} = {listVar}[{index}];");

                        // Check what the next part needs
                        bool nextIsArray = int.TryParse(parts[i + 1], out _);
                        if (nextIsArray)
                        {
                            // Next part is array, need IList
                            sb.AppendLine($"if (!({nextObj} is System.Collections.IList))");
                            sb.AppendLine("{");
                            sb.AppendLine($"    {nextObj} = new List<object>();");
                            sb.AppendLine($"    {listVar}[{index}] = {nextObj};");
                            sb.AppendLine("}");
                        }
                        else
                        {
                            // Next part is key, need Dictionary
                            sb.AppendLine($"if (!({nextObj} is Dictionary<string, object>))");
                            sb.AppendLine("{");
                            sb.AppendLine($"    {nextObj} = new Dictionary<string, object>();");
                            sb.AppendLine($"    {listVar}[{index}] = {nextObj};");
                            sb.AppendLine("}");
                        }

                        currentObject = nextObj;
                    }
                }
                else
                {
                    // Dictionary key
                    var dictVar = $"level_{i}_dict_{uniqueSuffix}";
                    // An existing value of the wrong kind at a non-final key is replaced by a
                    // fresh list or dictionary, discarding what it held.
                    sb.AppendLine($"var {dictVar} = ({currentObject} as Dictionary<string, object>);");
                    
                    if (isLast)
                    {
                        // Last part, assign value
                        sb.AppendLine($"{dictVar}[\"{part}\"] = {value};");
                    }
                    else
                    {
                        // Ensure nested object exists with proper type
                        bool nextIsArray = int.TryParse(parts[i + 1], out _);
                        sb.AppendLine($"if (!{dictVar}.ContainsKey(\"{part}\") || !({dictVar}[\"{part}\"] is {(nextIsArray ? "System.Collections.IList" : "Dictionary<string, object>")}))");
                        sb.AppendLine("{");
                        if (nextIsArray)
                        {
                            sb.AppendLine($"    {dictVar}[\"{part}\"] = new List<object>();");
                        }
                        else
                        {
                            sb.AppendLine($"    {dictVar}[\"{part}\"] = new Dictionary<string, object>();");
                        }
                        sb.AppendLine("}");
                        
                        currentObject = $"level_{i}_obj_{uniqueSuffix}";
                        sb.AppendLine($"var {currentObject} = {dictVar}[\"{part}\"];");
                    }
                }
            }

            return sb.ToString();
        }

        

        /// <summary>
        /// Produces one self-contained publish. It resolves the topic, loads the previous payload,
        /// declares previous-value holders, builds the dictionary, serialises it, publishes
        /// according to behaviour and output format, then runs STORE clauses. Every local carries a
        /// random eight-character suffix, so several model publishes in one action do not clash.
        /// </summary>
        private string GeneratePublishWithModel(PublishStatement publishStmt)
        {
            

            if (publishStmt == null)
            {
                throw new Exception("PublishStatement is null.");
            }

            
            var modelName = publishStmt.ModelName;

            if (string.IsNullOrEmpty(modelName))
            {
                throw new Exception("Model name is null or empty in PUBLISH MODEL statement.");
            }

            // Generation fails with an exception for an unknown model, which lists the known model
            // names, for null field assignments, and when there is no topic at all.
            var model = LookupModel(modelName);
            if (model == null)
            {
                var availableModels = TalroTix.Models.ModelHandler.SnapshotModels();

                var availableModelNames = availableModels == null
                    ? ""
                    : string.Join(", ", availableModels
                        .Where(m => m != null)
                        .Select(m => m.Name));

                var message = string.IsNullOrWhiteSpace(availableModelNames)
                    ? $"Model '{modelName}' not found. No models are currently defined. Cannot generate PUBLISH MODEL statement."
                    : $"Model '{modelName}' not found. Available models: [{availableModelNames}]. Cannot generate PUBLISH MODEL statement.";

                throw new TalroTix.Models.ModelNotFoundException(modelName, message);
            }

            if (publishStmt.FieldAssignments == null)
            {
                throw new Exception($"FieldAssignments is null for model '{modelName}'.");
            }

            var sb = new StringBuilder();

            // Start with the declared topic or the model's base topic
            var uniqueSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            string topicToPublish;

            // First priority: Comes with PublishStatement from user-defined topic
            if (publishStmt.Topic != null)
            {
                // A topic in the statement overrides the model's base topic, which is emitted as a
                // literal when used.
                topicToPublish = Generate(publishStmt.Topic);
            }
            // Second priority: Use model's base topic
            else if (!string.IsNullOrEmpty(model.BaseTopic))
            {
                topicToPublish = $"\"{model.BaseTopic}\"";
            }
            // If neither is available, the statement cannot be generated
            else
            {
                throw new Exception($"No topic specified for model '{modelName}'. Either specify a topic in PUBLISH MODEL or define a base topic in the model.");
            }

            // The chosen topic is resolved against the triggering topic's wildcards before
            // anything is read or published.
            sb.AppendLine($"string modelTopicToPublish_{uniqueSuffix} = globals.ResolveWildcardTopic({topicToPublish}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");
            var assignedFieldNames = publishStmt.FieldAssignments?.Select(a => a.Name).ToHashSet() ?? new HashSet<string>();
            // Reading the previously published JSON payload is skipped when it cannot
            // affect the result: a collapsed, non-Protobuf model whose every top-level
            // field without a default value is explicitly assigned in this statement.
            // In that case the payload is also serialized with System.Text.Json.
            var suppressPrevRead = (model.Behaviour == ModelTypeBehaviour.Collapsed && model.OutputFormat != ModelOutputFormat.PROTOBUF && model.Fields.Values.Where(f => f.Value == null && !f.IsNested).All(f => assignedFieldNames.Contains(f.Name)));
            // Example for the skip rule: a collapsed JSON model with fields a and b, neither
            // having a default value, published with both assigned, does not read the old payload.
            // Leaving b unassigned restores the read. Nested fields are ignored by the check.
            sb.AppendLine($"var modelData_{uniqueSuffix} = new Dictionary<string, object>();");
            if (model.OutputFormat == ModelOutputFormat.PROTOBUF)
            {
                // Backfill modelData from the prior protobuf payload when one exists, so
                // fields the new publish doesn't reassign keep their values. An empty
                // buffer is skipped.
                sb.AppendLine($"byte[] existingProto_{uniqueSuffix} = globals.GetTopicPayloadBytes(modelTopicToPublish_{uniqueSuffix});");
                sb.AppendLine($"if (existingProto_{uniqueSuffix} != null && existingProto_{uniqueSuffix}.Length > 0)");
                sb.AppendLine("{");
                sb.AppendLine("    try");
                sb.AppendLine("    {");
                sb.AppendLine($"        var _deser_{uniqueSuffix} = TalroTix.Serialization.ProtobufService.DeserializeFromProtobuf(\"{model.Name}\", globals.GetModelFieldTypes(\"{model.Name}\"), existingProto_{uniqueSuffix});");
                sb.AppendLine($"        if (_deser_{uniqueSuffix} != null) modelData_{uniqueSuffix} = _deser_{uniqueSuffix};");
                sb.AppendLine("    }");
                sb.AppendLine("    catch { }"); // Ignore errors, start fresh
                sb.AppendLine("}");
            }
            else if (!suppressPrevRead)
            {
                // A JSON payload that fails to parse, or parses to null, resets the dictionary to
                // empty instead of stopping the publish.
                sb.AppendLine($"string existingModelPayload_{uniqueSuffix} = globals.GetTopicPayload(modelTopicToPublish_{uniqueSuffix}, true);");
                sb.AppendLine($"if (!string.IsNullOrEmpty(existingModelPayload_{uniqueSuffix}))");
                sb.AppendLine("{");
                sb.AppendLine("    try");
                sb.AppendLine("    {");
                sb.AppendLine($"        modelData_{uniqueSuffix} = JsonConvert.DeserializeObject<Dictionary<string, object>>(existingModelPayload_{uniqueSuffix}) ?? new Dictionary<string, object>();");
                sb.AppendLine("    }");
                sb.AppendLine("    catch");
                sb.AppendLine("    {");
                sb.AppendLine($"        modelData_{uniqueSuffix} = new Dictionary<string, object>();");
                sb.AppendLine("    }");
                sb.AppendLine("}");
            }
            sb.AppendLine();
            // Holders are named prev_<field>_value_<suffix>, with dots in field names turned into
            // underscores. Numeric and bool holders start at 0 or false and take the stored value
            // only when it parses. String holders are empty text when the key is absent.
            foreach (var field in model.Fields.Values)
            {
                // Replace dots with underscores for component-level variable names
                var varName = field.Name.Replace('.', '_');

                var currentFieldName = field.Name;

                // Declare the previous value of each field with its primitive type
                if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.DOUBLE || field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS || field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS)
                {
                    sb.AppendLine($"double prev_{varName}_value_{uniqueSuffix} = 0;");
                    sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{currentFieldName}\") && modelData_{uniqueSuffix}[\"{currentFieldName}\"] != null)");
                    sb.AppendLine("{");
                    sb.AppendLine($"    double.TryParse(modelData_{uniqueSuffix}[\"{currentFieldName}\"].ToString(), out prev_{varName}_value_{uniqueSuffix});");
                    sb.AppendLine("}");
                }
                else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.INT)
                {
                    sb.AppendLine($"int prev_{varName}_value_{uniqueSuffix} = 0;");
                    sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{currentFieldName}\") && modelData_{uniqueSuffix}[\"{currentFieldName}\"] != null)");
                    sb.AppendLine("{");
                    sb.AppendLine($"    int.TryParse(modelData_{uniqueSuffix}[\"{currentFieldName}\"].ToString(), out prev_{varName}_value_{uniqueSuffix});");
                    sb.AppendLine("}");
                }
                else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.BOOL)
                {
                    sb.AppendLine($"bool prev_{varName}_value_{uniqueSuffix} = false;");
                    sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{currentFieldName}\") && modelData_{uniqueSuffix}[\"{currentFieldName}\"] != null)");
                    sb.AppendLine("{");
                    sb.AppendLine($"    bool.TryParse(modelData_{uniqueSuffix}[\"{currentFieldName}\"].ToString(), out prev_{varName}_value_{uniqueSuffix});");
                    sb.AppendLine("}");
                }
                else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.STRING || field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_STRING)
                {
                    sb.AppendLine($"string prev_{varName}_value_{uniqueSuffix} = modelData_{uniqueSuffix}.ContainsKey(\"{currentFieldName}\") ? modelData_{uniqueSuffix}[\"{currentFieldName}\"]?.ToString() : \"\";");
                }
                else
                {
                    sb.AppendLine($"object prev_{varName}_value_{uniqueSuffix} = modelData_{uniqueSuffix}.ContainsKey(\"{currentFieldName}\") ? modelData_{uniqueSuffix}[\"{currentFieldName}\"] : null;");
                }
            }
            // The initialisation gets the skip flag as its System.Text.Json switch, so OBJECT and
            // ARRAY fields are parsed with the same library that serialises the payload below.
            sb.AppendLine();

            // Initialize nested structure correctly
            sb.AppendLine(GenerateModelInitialization(model, "modelData_" + uniqueSuffix, uniqueSuffix, publishStmt.FieldAssignments, "", null, suppressPrevRead));

            // Set the variables to be used in the PUBLISH MODEL statement
            // Must process nested fields with dot notation properly
            if (publishStmt.FieldAssignments != null)
            {
                // Collect ALL field paths from the model recursively
                var allModelFieldPaths = new HashSet<string>();
                // Assignments whose names are not model field paths are written into the
                // dictionary afterwards, dotted names through a nested walk. With a model field
                // values.battery, an assignment to values.battery goes through initialisation and
                // one to values.extra goes here.
                CollectAllFieldPaths(model, "",allModelFieldPaths);

                // Only include assignments that DON'T match any model field
                // This prevents creating a flat $ values.battery field when the model
                // has a nested values.battery structure
                var conflictingAssignments = publishStmt.FieldAssignments
                    .Where(a => !allModelFieldPaths.Contains(a.Name))
                    .ToList();
                // Extra assignments are applied in statement order, so a later one to the same key
                // overwrites an earlier one.
                foreach (var assignPubFMfield in conflictingAssignments)
                {
                    // Sequential left-to-right as set assignment
                    var valueCode = Generate(assignPubFMfield.Value);

                    if (assignPubFMfield.Name.Contains("."))
                    {
                        sb.AppendLine("{");
                        sb.AppendLine(GenerateNestedFieldAssignment(assignPubFMfield.Name, valueCode, uniqueSuffix));
                        sb.AppendLine("}");
                    }
                    else
                    {
                        sb.AppendLine($"((Dictionary<string, object>)modelData_{uniqueSuffix})[\"{assignPubFMfield.Name}\"] = {valueCode};");
                    }
                }
            }

            // Then serialize the properly structured data
            if (suppressPrevRead)
            {
                sb.AppendLine($"string updatedPayload_{uniqueSuffix} = System.Text.Json.JsonSerializer.Serialize(modelData_{uniqueSuffix});");
            }
            else
            {
                sb.AppendLine($"string updatedPayload_{uniqueSuffix} = JsonConvert.SerializeObject(modelData_{uniqueSuffix});");
            }

            // Determine the effective output format.
            bool shouldUseJson     = (model.OutputFormat == ModelOutputFormat.JSON     || model.OutputFormat == ModelOutputFormat.BOTH);
            bool shouldUseProtobuf = (model.OutputFormat == ModelOutputFormat.PROTOBUF || model.OutputFormat == ModelOutputFormat.BOTH);

            // Generate Protobuf payload if needed
            if (shouldUseProtobuf)
            {
                // The Protobuf bytes are built from the same dictionary as the JSON text, using
                // the field types the runtime reports for the model name.
                sb.AppendLine($"byte[] protoPayload_{uniqueSuffix} = TalroTix.Serialization.ProtobufService.SerializeToProtobuf(\"{model.Name}\", globals.GetModelFieldTypes(\"{model.Name}\"), modelData_{uniqueSuffix});");
                // With BOTH, the Protobuf copy goes to the model topic with /protobuf appended;
                // PROTOBUF alone uses the model topic itself.
                if(model.OutputFormat == ModelOutputFormat.BOTH)
                {
                    sb.AppendLine($"string protoTopic_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix} + \"/protobuf\";");
                }
                else
                {
                    sb.AppendLine($"string protoTopic_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix};");
                }              
            }

            // Publish models
            sb.AppendLine();
            // Collapsed models publish only the whole payload. Keep models store the whole payload
            // and every top-level field without MQTT. Any other behaviour publishes the whole
            // payload and also each top-level field on <topic>/<field>.
            if (model.Behaviour == ModelTypeBehaviour.Collapsed)
            {
                if (shouldUseJson)
                {
                    sb.AppendLine($"globals.PublishAsync(modelTopicToPublish_{uniqueSuffix}, updatedPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
                }
                if (shouldUseProtobuf)
                {
                    sb.AppendLine($"globals.PublishBytesAsync(protoTopic_{uniqueSuffix}, protoPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
                }
            }
            else if (model.Behaviour == ModelTypeBehaviour.Keep)
            {
                if (shouldUseJson)
                {
                    // Keep models store the payloads without publishing them over MQTT.
                    sb.AppendLine($"globals.PublishAsync(modelTopicToPublish_{uniqueSuffix}, updatedPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos}, toPublish: false);");

                    // Each top-level field goes to <topic>/<field>. Dictionaries and lists are
                    // sent as JSON text, scalars as their ToString form, and keys absent from the
                    // dictionary are skipped.
                    foreach (var field in model.Fields.Values)
                    {
                        var varName = field.Name.Replace('.', '_');
                        sb.AppendLine($"string fieldTopic_{varName}_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix} + \"/{field.Name}\";");
                        sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{field.Name}\"))");
                        sb.AppendLine("{");
                        sb.AppendLine($"    var fieldValue_{varName}_{uniqueSuffix} = modelData_{uniqueSuffix}[\"{field.Name}\"];");
                        sb.AppendLine($"    string fieldPayload_{varName}_{uniqueSuffix} = fieldValue_{varName}_{uniqueSuffix} is Dictionary<string, object> || fieldValue_{varName}_{uniqueSuffix} is System.Collections.IList");
                        sb.AppendLine($"        ? JsonConvert.SerializeObject(fieldValue_{varName}_{uniqueSuffix})");
                        sb.AppendLine($"        : fieldValue_{varName}_{uniqueSuffix}?.ToString() ?? \"\";");
                        sb.AppendLine($"    globals.PublishAsync(fieldTopic_{varName}_{uniqueSuffix}, fieldPayload_{varName}_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos}, toPublish: false);");
                        sb.AppendLine("}");
                    }
                }
                if (shouldUseProtobuf)
                {
                    // Keep models store the Protobuf bytes without publishing them.
                    sb.AppendLine($"globals.StoreTopicPayloadBytesWithoutMqtt(protoTopic_{uniqueSuffix}, protoPayload_{uniqueSuffix});");
                }
            }
            else
            {
                // Default — publish the whole model and each top-level field on its own topic
                if (shouldUseJson)
                {
                    sb.AppendLine($"globals.PublishAsync(modelTopicToPublish_{uniqueSuffix}, updatedPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");

                    // Same per-field payload rule as the Keep branch, but here each field is
                    // published over MQTT.
                    foreach (var field in model.Fields.Values)
                    {
                        var varName = field.Name.Replace('.', '_');
                        sb.AppendLine($"string fieldTopic_{varName}_{uniqueSuffix} = modelTopicToPublish_{uniqueSuffix} + \"/{field.Name}\";");
                        sb.AppendLine($"if (modelData_{uniqueSuffix}.ContainsKey(\"{field.Name}\"))");
                        sb.AppendLine("{");
                        sb.AppendLine($"    var fieldValue_{varName}_{uniqueSuffix} = modelData_{uniqueSuffix}[\"{field.Name}\"];");
                        sb.AppendLine($"    string fieldPayload_{varName}_{uniqueSuffix} = fieldValue_{varName}_{uniqueSuffix} is Dictionary<string, object> || fieldValue_{varName}_{uniqueSuffix} is System.Collections.IList");
                        sb.AppendLine($"        ? JsonConvert.SerializeObject(fieldValue_{varName}_{uniqueSuffix})");
                        sb.AppendLine($"        : fieldValue_{varName}_{uniqueSuffix}?.ToString() ?? \"\";");
                        sb.AppendLine($"    globals.PublishAsync(fieldTopic_{varName}_{uniqueSuffix}, fieldPayload_{varName}_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
                        sb.AppendLine("}");
                    }
                }
                if (shouldUseProtobuf)
                {
                    sb.AppendLine($"globals.PublishBytesAsync(protoTopic_{uniqueSuffix}, protoPayload_{uniqueSuffix}, clientId: clientId, retain: {model.Retain.ToString().ToLower()}, qos: {model.Qos});");
                }
            }

            // Store clauses go after the main body
            if (model.StoreClauses != null && model.StoreClauses.Any())
            {
                // STORE clauses go after the publishes and receive the model's field list
                // alongside the JSON text.
                sb.AppendLine();
                sb.AppendLine(GenerateStoreClausesForPublishModel(model, uniqueSuffix));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Recursive. The top-level call installs the field resolver map for the whole tree and
        /// removes it on return, and nested calls pass the root model on for Protobuf checks. Each
        /// field takes, in order, an explicit assignment, a nested recursion, or its declared
        /// default value; a field with none of these keeps the previously loaded value.
        /// </summary>
        private string GenerateModelInitialization(IModelContainer model, string parentVar, string uniqueSuffix, List<ModelProvider.ModelField> assignments,
            string parentPath = "", IModelContainer rootModel = null, bool useStjDeserializer = false)
        {
            var code = new StringBuilder();

            // A null rootModel marks the top-level call; nested calls always pass the root.
            bool isTopLevel = rootModel == null;
            if (isTopLevel)
            {
                rootModel = model;
                _modelFieldResolvers = BuildModelFieldResolvers(model, parentVar);
            }

            // Check if this container is an array (all fields are numeric indices)
            bool isArray = model.Fields.Any() &&
                           model.Fields.Values.All(f => int.TryParse(f.Name, out _));

            // A container whose field names all parse as integers is rebuilt as a list ordered by
            // numeric index, so fields 2, 0 and 1 are emitted in the order 0, 1, 2. An empty
            // container is treated as an object.
            if (isArray)
            {
                // This is an array, initialize as List
                code.AppendLine($"{parentVar} = new List<object>();");

                // Get all assigned values for this array
                var ordered = model.Fields.Values
                    .OrderBy(f => int.Parse(f.Name));

                foreach (var field in ordered)
                {
                    var fieldPath = string.IsNullOrEmpty(parentPath)
                        ? field.Name
                        : parentPath + "." + field.Name;

                    // Create temporary container for this element
                    var tempElementVar = "element_" + fieldPath.Replace('.', '_') + "_" + uniqueSuffix;
                    // Each element gets its own block, so the temporary dictionary name of one
                    // element does not clash with its siblings.
                    code.AppendLine("{");
                    code.AppendLine($"    var {tempElementVar} = new Dictionary<string, object>();");
                    code.AppendLine(GenerateModelInitialization(field, tempElementVar, uniqueSuffix, assignments, fieldPath, rootModel, useStjDeserializer));
                    code.AppendLine($"    ((System.Collections.IList){parentVar}).Add({tempElementVar});");
                    code.AppendLine("}");
                }
            }
            else
            {
                // This is a normal object, initialize as Dictionary
                if (!parentPath.Contains(".") && parentPath != "")
                {
                    // Only direct children of the root, whose path has no dot, are reset here.
                    // Previous values under such a field are replaced, while the root dictionary
                    // and deeper levels keep their contents.
                    code.AppendLine($"{parentVar} = new Dictionary<string, object>();");
                }

                foreach (var field in model.Fields.Values)
                {
                    var currentPath = string.IsNullOrEmpty(parentPath)
                        ? field.Name
                        : parentPath + "." + field.Name;

                    var varAssignment = $"((Dictionary<string, object>){parentVar})[\"{field.Name}\"]";

                    // Check if this field has assignments
                    var assignment = assignments.FirstOrDefault(a => a.Name == currentPath);
                    // Assignments are matched by full dotted path, such as battery.cell.voltage. A
                    // field with no assignment of its own is still descended into when it is
                    // nested or when any assignment targets a path below it.
                    if (assignment != null)
                    {
                        // Simple assignment - generate the value expression
                        var valueCode = GenerateModelFieldAssignmentValue(field, assignment.Value, rootModel);

                        // Check if target is an object and value is array or another object → DESERIALIZE
                        bool targetIsObject = field.SpecificType.Type == KeywordType.OBJECT;
                        bool targetIsArray = field.SpecificType.Type == KeywordType.ARRAY;
                        bool valueIsCollection = assignment.Value.Acumulator.Type == KeywordType.OBJECT ||
                                                 assignment.Value.Acumulator.Type == KeywordType.ARRAY;
                        bool isProtobufDictionaryAssignment = assignment.Value.Acumulator.Type == KeywordType.BYTES ||
                            IsProtobufEmptyObjectAssignment(field, assignment.Value, rootModel);

                        // For OBJECT targets, a bytes value or an empty literal on a Protobuf
                        // model is stored as it is. Other OBJECT and ARRAY targets whose value is
                        // not already typed as a collection are parsed from text.
                        if (targetIsObject && isProtobufDictionaryAssignment)
                        {
                            code.AppendLine($"{varAssignment} = {valueCode};");
                        }
                        else if (targetIsObject && !valueIsCollection)
                        {
                            // Deserialize the value into a JsonObject/Dictionary
                            if (useStjDeserializer)
                            {
                                // Example: an OBJECT field given the text {"a":1} is stored as a
                                // parsed node, or as a dictionary on the Newtonsoft path, rather
                                // than as text. Bad input becomes an empty object.
                                code.AppendLine($"try {{ {varAssignment} = System.Text.Json.Nodes.JsonNode.Parse({valueCode}?.ToString() ?? \"{{}}\"); }}");
                                code.AppendLine($"catch {{ {varAssignment} = new System.Text.Json.Nodes.JsonObject(); }}");
                            }
                            else
                            {
                                code.AppendLine($"try {{ {varAssignment} = JsonConvert.DeserializeObject<Dictionary<string, object>>({valueCode}?.ToString() ?? \"{{}}\") ?? new Dictionary<string, object>(); }}");
                                code.AppendLine($"catch {{ {varAssignment} = new Dictionary<string, object>(); }}");
                            }
                        }
                        else if (targetIsArray && !valueIsCollection)
                        {
                            // Deserialize the value into a JsonArray/List
                            if (useStjDeserializer)
                            {
                                code.AppendLine($"try {{ {varAssignment} = System.Text.Json.Nodes.JsonNode.Parse({valueCode}?.ToString() ?? \"[]\"); }}");
                                code.AppendLine($"catch {{ {varAssignment} = new System.Text.Json.Nodes.JsonArray(); }}");
                            }
                            else
                            {
                                code.AppendLine($"try {{ {varAssignment} = JsonConvert.DeserializeObject<List<object>>({valueCode}?.ToString() ?? \"[]\") ?? new List<object>(); }}");
                                code.AppendLine($"catch {{ {varAssignment} = new List<object>(); }}");
                            }
                        }
                        else
                        {
                            code.AppendLine($"{varAssignment} = {valueCode};");
                        }
                    }
                    else if (field.IsNested ||
                            assignments.Any(a => a.Name.StartsWith(currentPath + ".")))
                    {
                        // Nested object - recursively initialize
                        if (field.SpecificType.Type == KeywordType.OBJECT)
                        {
                            // Initialize as dictionary if it's an object type
                            code.AppendLine($"{varAssignment} = new Dictionary<string, object>();");
                        }

                        // Recursively initialize nested fields with the ROOT model context
                        code.AppendLine(GenerateModelInitialization(field, varAssignment, uniqueSuffix, assignments, currentPath, rootModel, useStjDeserializer));
                    }
                    else if (field.Value != null)
                    {
                        // Assign the field's declared value
                        string valueCode = Generate(field.Value, isExpressionContext: true);

                        // A declared default value is generated in expression context, so an if
                        // used as a default becomes a ternary.
                        code.AppendLine($"{varAssignment} = {valueCode};");
                    }
                }
            }

            if (isTopLevel)
            {
                _modelFieldResolvers = null;
            }

            return code.ToString();
        }

        /// <summary>
        /// Renders a single model field assignment value as C#.
        /// An empty literal on a MODEL-typed field becomes an empty dictionary, an
        /// empty literal on an OBJECT-typed field of a Protobuf model becomes an
        /// empty byte array, and everything else is generated normally.
        /// </summary>
        private string GenerateModelFieldAssignmentValue(ModelProvider.ModelField field, ASTNode value, IModelContainer rootModel)
        {
            // 1) Empty literal on a MODEL-typed field.
            if (value is LiteralExpression lit && lit.isEmpty && field.SpecificType.Type == KeywordType.MODEL)
            {
                return "new Dictionary<string, object>()";
            }

            // 2) Empty literal on an OBJECT-typed field of a Protobuf model.
            if (IsProtobufEmptyObjectAssignment(field, value, rootModel))
            {
                return "Array.Empty<byte>()";
            }

            return Generate(value);
        }

        /// <summary>
        /// True when an empty literal is assigned to an OBJECT-typed field of a model
        /// whose output format is PROTOBUF or BOTH; such values are emitted as an
        /// empty byte array.
        /// </summary>
        private static bool IsProtobufEmptyObjectAssignment(ModelProvider.ModelField field, ASTNode value, IModelContainer rootModel)
        {
            if (value is LiteralExpression lit && lit.isEmpty
                && field.SpecificType.Type == KeywordType.OBJECT)
            {
                return rootModel is ModelProvider mp
                    && (mp.OutputFormat == ModelOutputFormat.PROTOBUF
                        || mp.OutputFormat == ModelOutputFormat.BOTH);
            }

            return false;
        }

        /// <summary>
        /// Build a flat path→C# lookup so model fields can be referenced by their
        /// dotted path while a published model is being initialised. Dotted paths
        /// resolve to nested dictionary reads, wrapped in a conversion matching the
        /// field's declared type.
        /// </summary>
        private Dictionary<string, string> BuildModelFieldResolvers(
            IModelContainer model,
            string rootVar,
            string parentAccessor = null,
            string parentPath = "")
        {
            var resolvers = new Dictionary<string, string>();
            // Example: root modelData and the nested field cell.voltage typed DOUBLE resolve to
            // globals.ConvertToDouble(((Dictionary<string, object>)((Dictionary<string,
            // object>)modelData)["cell"])["voltage"]).
            var parent = parentAccessor ?? $"((Dictionary<string, object>){rootVar})";

            foreach (var field in model.Fields.Values)
            {
                var path = string.IsNullOrEmpty(parentPath)
                    ? field.Name
                    : parentPath + "." + field.Name;
                var dictKey = $"{parent}[\"{field.Name}\"]";

                // Typed read: the declared KeywordType decides whether this path needs an
                // explicit conversion wrapper.
                var typedExpr = field.SpecificType.Type switch
                {
                    KeywordType.INT                       => $"globals.ConvertToInt({dictKey})",
                    KeywordType.DOUBLE
                    or KeywordType.TIME_DOUBLE_MILISECONDS
                    or KeywordType.TIME_DOUBLE_SECONDS    => $"globals.ConvertToDouble({dictKey})",
                    KeywordType.BOOL                      => $"globals.ConvertToBool({dictKey})",
                    KeywordType.STRING
                    or KeywordType.TIME_STRING            => $"({dictKey}?.ToString() ?? \"\")",
                    _                                     => dictKey,
                };
                resolvers[path] = typedExpr;

                // Only fields flagged IsNested that have children are descended into. An entry for
                // an existing path is overwritten by a later one.
                if (field.IsNested && field.Fields != null && field.Fields.Count > 0)
                {
                    var nestedAccessor = $"((Dictionary<string, object>){dictKey})";
                    var nested = BuildModelFieldResolvers(field, rootVar, nestedAccessor, path);
                    foreach (var kv in nested)
                    {
                        resolvers[kv.Key] = kv.Value;
                    }
                }
            }

            return resolvers;
        }

        /// <summary>
        /// Recursively collects all field paths from a model recursively
        /// Example: battery.cell.V_Nom1 for nested structures
        /// </summary>
        private void CollectAllFieldPaths(IModelContainer model, string parentPath, HashSet<string> paths)
        {
            // Uses the same descent rule as BuildModelFieldResolvers, so both produce the same set
            // of paths for a model.
            foreach (var field in model.Fields.Values)
            {
                var fieldPath = string.IsNullOrEmpty(parentPath)
                    ? field.Name
                    : parentPath + "." + field.Name;

                paths.Add(fieldPath);

                // If this field has nested fields, collect those too
                if (field.IsNested && field.Fields != null && field.Fields.Count > 0)
                {
                    CollectAllFieldPaths(field, fieldPath, paths);
                }
            }
        }

        /// <summary>
        /// True only for the raw-bytes payload form.
        /// </summary>
        private static bool IsBytesPayloadExpression(ASTNode node)
        {
            return node is PayloadExpression p && p.SpecificType == KeywordType.BYTES;
        }

        /// <summary>
        /// Emits the publish call for a ``publish to &lt;topic&gt; &lt;payload&gt;`` statement.
        /// Byte payloads (<paramref name="bytesVariable"/> or ``$payload.bytes``) are published
        /// with ``globals.PublishBytesAsync`` or stored without MQTT when the statement does
        /// not publish; all other payloads go through ``globals.PublishAsync``.
        /// </summary>
        private void AppendTopicPublish(StringBuilder sb, PublishStatement publish, string stringPayloadExpr, string bytesVariable = null)
        {
            if (bytesVariable != null || IsBytesPayloadExpression(publish.Message))
            {
                // A Base64 temp variable takes priority; otherwise the raw bytes of the triggering
                // message are published.
                var src = bytesVariable ?? "payload_bytes_event";
                if (publish.toPublish)
                {
                    sb.AppendLine($"globals.PublishBytesAsync(resolvedBaseTopic, {src}, clientId, {publish.Retain.ToString().ToLower()}, {publish.QOS});");
                    return;
                }

                sb.AppendLine($"globals.StoreTopicPayloadBytesWithoutMqtt(resolvedBaseTopic, {src}, clientId);");                
                return;
            }

            // Text payloads always use PublishAsync and pass the statement's publish flag as its
            // last argument, rather than switching to a different call.
            sb.AppendLine($"globals.PublishAsync(resolvedBaseTopic, {stringPayloadExpr}, clientId, {publish.Retain.ToString().ToLower()}, {publish.QOS}, {publish.toPublish.ToString().ToLower()});");
        }

        /// <summary>
        /// Copies the payload into a string temp with a random suffix, applies each transformation
        /// to it in place, then publishes the result. Example: a trim followed by a replace emits
        /// tempString_x = payload; then an ApplyTrim and an ApplyReplace assignment on
        /// tempString_x.
        /// </summary>
        private string GenerateTransformPublish(PublishStatement transformPub)
        {
            var code = new System.Text.StringBuilder();
            string topicCode = Generate(transformPub.Topic);

            code.AppendLine("// -- TransformPublishStatement: start --");
            code.AppendLine($"resolvedBaseTopic = globals.ResolveWildcardTopic({topicCode}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

            // Raw payload bytes without transformations are published as bytes.
            if (IsBytesPayloadExpression(transformPub.Message) && transformPub.Transformations.Count == 0)
            {
                AppendTopicPublish(code, transformPub, null, null);
                code.AppendLine("// -- TransformPublishStatement: end --");
                return code.ToString();
            }

            // The payload is declared as string, so the generated payload expression must already
            // produce text.
            string payloadCode = Generate(transformPub.Message);
            string tempString = "tempString_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            code.AppendLine($"string {tempString} = {payloadCode};");

            // Transformations apply in the written order, each reading the previous step's result.
            foreach (var transform in transformPub.Transformations)
            {
                code.AppendLine(GenerateTransformationStep(transform, tempString, transformPub.toPublish));
            }

            code.AppendLine($"globals.PublishAsync(resolvedBaseTopic, {tempString}, clientId , {transformPub.Retain.ToString().ToLower()}, {transformPub.QOS} , {transformPub.toPublish.ToString().ToLower()});");
            code.AppendLine("// -- TransformPublishStatement: end --");
            return code.ToString();
        }


        /// <summary>
        /// Statement form shared by set assignments, transformed publishes and model fields. Each
        /// step assigns its result back into the named variable, so consecutive steps chain.
        /// Filters convert the current value to text first.
        /// </summary>
        private string GenerateTransformationStep(TransformationNode transform,string tempString, bool isPublished)
        {
            switch (transform.TransformationType)
            {
                case TransformationKind.Filter:
                    // Literal regex patterns are routed through `GenerateRegexPattern`, which
                    // strips the LOT quotes, converts escapes and wraps the result in
                    // verbatim C# string syntax.
                    if (transform.FilterMethod == FilterMethod.RegexFirstMatch)
                    {
                        return $"{tempString} = globals.ApplyRegexFirstMatch({tempString}?.ToString() ?? \"\", {GenerateRegexPattern(transform.FilterPattern)});";
                    }

                    if (transform.FilterMethod == FilterMethod.RegexGlobal)
                    {
                        return $"{tempString} = globals.ApplyRegexFilter({tempString}?.ToString() ?? \"\", {GenerateRegexPattern(transform.FilterPattern)});";
                    }

                    return $"{tempString} = globals.ApplyRegexFilter({tempString}?.ToString() ?? \"\", \"{transform.FilterPattern}\");";

                case TransformationKind.Trim:
                    return $"{tempString} = globals.ApplyTrim({tempString});";

                case TransformationKind.Replace:
                    var findExpr = Generate(transform.ReplaceFind);
                    var withExpr = Generate(transform.ReplaceWith);
                    return $"{tempString} = globals.ApplyReplace({tempString}, {findExpr}, {withExpr});";

                case TransformationKind.SplitCsv:
                    // SplitCsv receives the caller's publish flag and also needs the
                    // resolvedBaseTopic and clientId locals in scope.
                    return $"{tempString} = globals.ApplySplitCsv({tempString}, \"{transform.CsvSeparator}\", {transform.CsvHasHeaders.ToString().ToLower()}, resolvedBaseTopic, clientId, {isPublished.ToString().ToLower()});";

                default:
                    return $"// Unknown transformation: {transform.TransformationType}";
            }
        }

        /// <summary>
        /// Wraps a literal-string regex pattern node in verbatim C# string syntax, stripping the
        /// LOT quotes and converting LOT escape sequences (`\\` → `\`, `\"` → `"`). Falls back to
        /// runtime string conversion for any non-literal pattern (variable, expression, JSON path).
        /// </summary>
        private string GenerateRegexPattern(ASTNode patternNode)
        {
            if (IsStringLiteral(patternNode))
            {
                string raw = ((LiteralExpression)patternNode).Value?.Value ?? "";
                string inner = StripStringDelimiters(raw);
                inner = UnescapeLotString(inner);
                // Example: the token "a\"b" is stripped to a\"b, unescaped to a"b, and emitted as
                // @"a""b".
                return "@\"" + inner.Replace("\"", "\"\"") + "\"";
            }
            // A pattern that is not a literal is converted at runtime with ToString, and null
            // becomes an empty pattern.
            return "(" + Generate(patternNode) + ")?.ToString() ?? \"\"";
        }

        /// <summary>
        /// Empty and null-flagged literals are excluded, so they take the runtime pattern path.
        /// </summary>
        private static bool IsStringLiteral(ASTNode node)
        {
            return node is LiteralExpression lit
                && !lit.isEmpty
                && !lit.isNull
                && lit.Value?.Type == TokenType.STRING;
        }

        /// <summary>
        /// Removes exactly one quote from each end when both are present. Otherwise every leading
        /// and trailing quote is trimmed, so the text "abc with a single leading quote becomes abc.
        /// </summary>
        private static string StripStringDelimiters(string token)
        {
            if (token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"')
                return token.Substring(1, token.Length - 2);
            return token.Trim('"');
        }

        /// <summary>
        /// Converts LOT-level escape sequences into the raw characters the regex engine
        /// expects when the token will be embedded as a verbatim C# string. The verbatim
        /// wrapper then escapes any `"` into `""`, so it isn't touched here.
        /// </summary>
        private static string UnescapeLotString(string input)
        {
            // A lone trailing backslash is copied through unchanged, because the pair check needs
            // a following character. The escapes \n, \t and \r become real control characters
            // inside the verbatim string.
            var sb = new System.Text.StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == '\\' && i + 1 < input.Length)
                {
                    char next = input[i + 1];
                    switch (next)
                    {
                        case '\\': sb.Append('\\'); i++; continue;
                        case '"':  sb.Append('"');  i++; continue;
                        case 'n':  sb.Append('\n'); i++; continue;
                        case 't':  sb.Append('\t'); i++; continue;
                        case 'r':  sb.Append('\r'); i++; continue;
                        // Unknown escapes keep both characters, so regex escapes such as \d and \w
                        // reach the regex engine intact.
                        default:   sb.Append('\\'); sb.Append(next); i++; continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private string ConvertTransformedValueToType(string valueVar, string typeVar, KeywordType targetType)
        {
            // Convert the transformed string value back to the original type
            var conversionCode = targetType switch
            {
                KeywordType.INT => $"int.TryParse({valueVar}, out int {typeVar}) ? {typeVar} : 0",
                KeywordType.DOUBLE => $"double.TryParse({valueVar}, out double {typeVar}) ? {typeVar} : 0.0",
                KeywordType.BOOL => $"bool.TryParse({valueVar}, out bool {typeVar}) ? {typeVar} : false",
                KeywordType.STRING => valueVar, // No conversion needed
                KeywordType.TIME_STRING => valueVar, // Time strings after transformation convert back to string
                _ => valueVar // Default no conversion (including TIME_DOUBLE types)
            };
            return conversionCode;
        }

        /// <summary>
        /// Resolves the topic into resolvedBaseTopic, which the enclosing action prologue declares.
        /// Base64 payloads are decoded into a uniquely named temp and published as bytes; other
        /// payloads are converted with ToString.
        /// </summary>
        private string GeneratePlainPublish(PublishStatement publish)
        {
            var code = new System.Text.StringBuilder();

            // ------------------------------------------------ TOPIC
            string topicCode = Generate(publish.Topic);
            string payloadCode = Generate(publish.Message);
            string stringPayloadExpr = "(" + payloadCode + ").ToString()";

            code.AppendLine(
                $"resolvedBaseTopic = globals.ResolveWildcardTopic({topicCode}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

            // Each Base64 publish gets its own eight-character suffix, so several of them in one
            // action do not collide.
            if (publish.Message is BytesFromBase64Expression)
            {
                var bytesTempName = "payload_bytes_b64_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                code.AppendLine($"var {bytesTempName} = {payloadCode};");
                AppendTopicPublish(code, publish, stringPayloadExpr, bytesVariable: bytesTempName);
            }
            else
            {
                AppendTopicPublish(code, publish, stringPayloadExpr);
            }

            return code.ToString();
        }

        /// <summary>
        /// Time doubles map to double, time strings to string, None to object, and ARRAY and
        /// unlisted types to var.
        /// </summary>
        private string GetCSharpType(KeywordType type)
        {
            return type switch
            {
                KeywordType.DOUBLE => "double",
                KeywordType.INT => "int",
                KeywordType.BOOL => "bool",
                KeywordType.STRING => "string",
                KeywordType.TIME_STRING => "string",
                KeywordType.TIME_DOUBLE_MILISECONDS => "double",
                KeywordType.TIME_DOUBLE_SECONDS => "double",
                KeywordType.ARRAY => "var",
                KeywordType.OBJECT => "object",
                KeywordType.None => "object",
                KeywordType.BYTES => "byte[]", // opaque payload bytes
                _ => "var"
            };
        }

        /// <summary>
        /// Reconciles operand types for one binary operator and returns the rewritten operand code
        /// and operator. The operator becomes NOTHING when time arithmetic folds both sides into
        /// one call. An untyped side adopts the other side's type, two untyped sides count as
        /// strings, and equal types pass through. Concatenation converts the non-string side to
        /// text, comparisons and arithmetic coerce times and scalars, and logical operators force
        /// bool.
        /// </summary>
        private (string, string, TokenType) HandleTypeConversions(TokenType operatorType, KeywordType leftType, KeywordType rightType, string leftCode, string rightCode, ASTNode leftNode = null, ASTNode rightNode = null)
        {
            // CONVERSION LAW: If one side is None (weak type), 
            // we cast the Weak side (None) to the Strong side type.
            if (leftType == KeywordType.None && rightType != KeywordType.None)
            {
                // Example: None > DOUBLE wraps the left code in globals.ConvertToDouble, while
                // None == STRING only relabels the type and leaves the code as it is.
                leftType = rightType;
                // Convert the weak left code to the strong right type
                if (IsNumericType(rightType))
                {
                    leftCode = rightType == KeywordType.INT ? $"globals.ConvertToInt({leftCode})" : $"globals.ConvertToDouble({leftCode})";
                }
            }
            else if (rightType == KeywordType.None && leftType != KeywordType.None)
            {
                rightType = leftType;
                // Convert the weak right code to the strong left type
                if (IsNumericType(leftType))
                {
                    rightCode = leftType == KeywordType.INT ? $"globals.ConvertToInt({rightCode})" : $"globals.ConvertToDouble({rightCode})";
                }
            }
            else if (leftType == KeywordType.None && rightType == KeywordType.None)
            {
                // Two untyped operands are treated as strings.
                leftType = KeywordType.STRING;
                rightType = KeywordType.STRING;
            }

            // If perfectly matching now, no further conversion needed
            if (leftType == rightType)
            {
                // Equal types return here unchanged; this includes two BOOL operands of && and two
                // untyped operands relabelled as STRING.
                return (leftCode, rightCode, operatorType);
            }

            // For concatenation, every non-string side gets .ToString(), so STRING + INT gives
            // left + (right).ToString(). TIME_STRING sides are left as they are.
            if (operatorType == TokenType.PLUS)
            {
                if (leftType == KeywordType.STRING || rightType == KeywordType.STRING)
                {
                    // In string concatenation, convert any non-string to string
                    if (leftType != KeywordType.STRING && leftType != KeywordType.TIME_STRING)
                    {
                        leftCode = $"({leftCode}).ToString()";
                        leftType = KeywordType.STRING;
                    }
                    if (rightType != KeywordType.STRING && rightType != KeywordType.TIME_STRING)
                    {
                        rightCode = $"({rightCode}).ToString()";
                        rightType = KeywordType.STRING;
                    }
                    return (leftCode, rightCode, operatorType);
                }
            }

            // For comparisons and arithmetic the branches are tried in order, and the first
            // matching pair applies. A pair that matches none of them, such as BOOL compared with
            // INT, throws during generation.
            if (IsComparisonOperator(operatorType) || IsArithmeticOperator(operatorType))
            {
                // Handle conversions between TIME_DOUBLE types and TIME_STRING

                // Convert TIME_DOUBLE to the other type if needed
                if (IsTimeDoubleType(leftType) && (rightType == KeywordType.DOUBLE || IsTimeDoubleType(rightType) || rightType == KeywordType.STRING))
                {
                    // A time double on the left pulls the right side into its unit. A STRING is
                    // parsed as a time in that unit, a plain DOUBLE is taken as seconds and
                    // scaled, and another time double is rescaled. Example:
                    // TIME_DOUBLE_MILISECONDS > DOUBLE 5 gives left > 5 * 1000.
                    if (rightType == KeywordType.STRING)
                    {
                        // Convert the time string to a double in the left unit
                        rightCode = $"globals.ConvertTimeStringToDouble({rightCode}, \"{leftType}\")";
                        rightType = leftType;
                    }
                    else if (rightType == KeywordType.DOUBLE)
                    {
                        // Convert regular DOUBLE to TIME_DOUBLE by assuming it's in the target time format
                        rightCode = ConvertDoubleToTimeUnit(rightCode, leftType);
                        rightType = leftType;
                    }
                    else if (IsTimeDoubleType(rightType))
                    {
                        // Convert between different TIME_DOUBLE units (seconds vs milliseconds)
                        rightCode = ConvertTimeDoubleUnits(rightCode, rightType, leftType);
                        rightType = leftType;
                    }
                }
                else if (IsTimeDoubleType(rightType) && (leftType == KeywordType.DOUBLE || IsTimeDoubleType(leftType) || leftType == KeywordType.STRING))
                {
                    if (leftType == KeywordType.STRING)
                    {
                        // Convert TIME_STRING to TIME_DOUBLE
                        leftCode = $"globals.ConvertTimeStringToDouble({leftCode}, \"{rightType}\")";
                        leftType = rightType;
                    }
                    else if (leftType == KeywordType.DOUBLE)
                    {
                        leftCode = ConvertDoubleToTimeUnit(leftCode, rightType);
                        leftType = rightType;
                    }
                    else if (IsTimeDoubleType(leftType))
                    {
                        leftCode = ConvertTimeDoubleUnits(leftCode, leftType, rightType);
                        leftType = rightType;
                    }
                }
                else if (leftType == KeywordType.TIME_STRING && (rightType == KeywordType.STRING || rightType == KeywordType.TIME_STRING))
                {
                    //Convert STRING to TIME_STRING
                    leftCode = $"globals.ConvertToDateTime({leftCode})";
                    // Two string-like sides with at least one TIME_STRING are both converted to
                    // DateTime, so they compare as times rather than as text.
                    rightCode = $"globals.ConvertToDateTime({rightCode})";
                    rightType = leftType = KeywordType.TIME_STRING;
                }
                else if (rightType == KeywordType.TIME_STRING && (leftType == KeywordType.STRING || leftType == KeywordType.TIME_STRING))
                {
                    // Convert STRING to TIME_STRING
                    leftCode = $"globals.ConvertToDateTime({leftCode})";
                    rightCode = $"globals.ConvertToDateTime({rightCode})";
                    rightType = leftType = KeywordType.TIME_STRING;
                }
                else if ((IsTimeDoubleType(leftType) && rightType == KeywordType.TIME_STRING && IsComparisonOperator(operatorType)) ||
                        (leftType == KeywordType.TIME_STRING && IsTimeDoubleType(rightType)))
                {
                    // Convert TIME_DOUBLE to TIME_STRING using formatFromDouble
                    if (IsTimeDoubleType(leftType))
                    {
                        // A time double next to a time string is turned into a DateTime using its
                        // own unit, and the string side is converted too.
                        leftCode = $"globals.ConvertTimeDoubleToDateTime({leftCode}, \"{leftType}\")";
                        leftType = KeywordType.TIME_STRING;
                    }
                    else
                    {
                        leftCode = $"globals.ConvertToDateTime({leftCode})";
                    }

                    if (IsTimeDoubleType(rightType))
                    {
                        rightCode = $"globals.ConvertTimeDoubleToDateTime({rightCode}, \"{rightType}\")";
                        rightType = KeywordType.TIME_STRING;
                    }
                    else
                    {
                        rightCode = $"globals.ConvertToDateTime({rightCode})";
                    }
                }
                else if (IsArithmeticOperator(operatorType) &&
                        ((leftType == KeywordType.TIME_STRING && (rightType == KeywordType.INT || rightType == KeywordType.DOUBLE)) ||
                        (rightType == KeywordType.TIME_STRING && (leftType == KeywordType.INT || leftType == KeywordType.DOUBLE))))
                {
                    // TIME_STRING with time unit
                    if (rightType == KeywordType.INT || rightType == KeywordType.DOUBLE)
                    {
                        // Time-string arithmetic with a number folds into one
                        // PerformTimeStringArithmetic call: the number is cast to double, the
                        // operator symbol is passed as text, and the other operand and the
                        // operator are blanked. Example: TIME_STRING + 30 yields that call with an
                        // empty right side.
                        leftCode = $"globals.PerformTimeStringArithmetic({leftCode}, (double){rightCode}, \"{GetOperatorSymbol(operatorType)}\",\"{leftNode.Acumulator.ExpressionTypeAdditionalInfo} \" )";
                        leftType = KeywordType.TIME_STRING;
                        rightCode = "";
                        operatorType = TokenType.NOTHING;
                    }
                    else if (leftType == KeywordType.INT || leftType == KeywordType.DOUBLE)
                    {
                        // The number-first form needs the right node to be a TimestampExpression,
                        // whose TimeFormat is inserted into the call as code.
                        var timestampExpr = rightNode as TimestampExpression;
                        rightCode = $"globals.PerformTimeStringArithmetic({rightCode}, (double){leftCode}, \"{GetOperatorSymbol(operatorType)}\",{timestampExpr.TimeFormat} )";
                        rightType = KeywordType.TIME_STRING;
                        leftCode = "";
                        operatorType = TokenType.NOTHING;
                    }

                }
                else if ((leftType == KeywordType.STRING && rightType == KeywordType.DOUBLE) ||
                         (leftType == KeywordType.DOUBLE && rightType == KeywordType.STRING))
                {
                    // String versus number converts the string side to the number's type: STRING <
                    // INT gives globals.ConvertToInt(left) < right. A BOOL paired with a STRING
                    // converts the string to bool in the same way.
                    if (leftType == KeywordType.STRING)
                    {
                        leftCode = $"globals.ConvertToDouble({leftCode})";
                        leftType = KeywordType.DOUBLE;
                    }
                    else
                    {
                        rightCode = $"globals.ConvertToDouble({rightCode})";
                        rightType = KeywordType.DOUBLE;
                    }
                }
                else if ((leftType == KeywordType.STRING && rightType == KeywordType.INT) ||
                         (leftType == KeywordType.INT && rightType == KeywordType.STRING))
                {
                    if (leftType == KeywordType.STRING)
                    {
                        leftCode = $"globals.ConvertToInt({leftCode})";
                        leftType = KeywordType.INT;
                    }
                    else
                    {
                        rightCode = $"globals.ConvertToInt({rightCode})";
                        rightType = KeywordType.INT;
                    }
                }
                else if ((leftType == KeywordType.STRING && rightType == KeywordType.BOOL) ||
                         (leftType == KeywordType.BOOL && rightType == KeywordType.STRING))
                {
                    if (leftType == KeywordType.STRING)
                    {
                        leftCode = $"globals.ConvertToBool({leftCode})";
                        leftType = KeywordType.BOOL;
                    }
                    else
                    {
                        rightCode = $"globals.ConvertToBool({rightCode})";
                        rightType = KeywordType.BOOL;
                    }
                }
                else if ((leftType == KeywordType.DOUBLE && rightType == KeywordType.INT) ||
                         (leftType == KeywordType.INT && rightType == KeywordType.DOUBLE))
                {
                    // INT versus DOUBLE casts the int side to double.
                    if (leftType == KeywordType.INT)
                    {
                        leftCode = $"(double){leftCode}";
                        leftType = KeywordType.DOUBLE;
                    }
                    else
                    {
                        rightCode = $"(double){rightCode}";
                        rightType = KeywordType.DOUBLE;
                    }
                }
                else
                {
                    throw new Exception($"Type mismatch: cannot apply operator '{operatorType}' to operands of type '{leftType}' and '{rightType}'.");
                }
            }
            else if (IsLogicalOperator(operatorType))
            {
                // Logical operations require boolean operands
                if (leftType != KeywordType.BOOL)
                {
                    // For && and || with differing types, each non-bool side is wrapped in
                    // globals.ConvertToBool.
                    leftCode = $"globals.ConvertToBool({leftCode})";
                    leftType = KeywordType.BOOL;
                }
                if (rightType != KeywordType.BOOL)
                {
                    rightCode = $"globals.ConvertToBool({rightCode})";
                    rightType = KeywordType.BOOL;
                }
            }

            return (leftCode, rightCode, operatorType);
        }

        private bool IsTimeDoubleType(KeywordType type)
        {
            return type == KeywordType.TIME_DOUBLE_SECONDS || type == KeywordType.TIME_DOUBLE_MILISECONDS;
        }

        /// <summary>
        /// Seconds to milliseconds appends * 1000, and milliseconds to seconds appends / 1000; any
        /// other pair of units throws.
        /// </summary>
        private string ConvertTimeDoubleUnits(string code, KeywordType fromType, KeywordType toType)
        {
            if (fromType == toType) return code;

            // Convert between seconds and milliseconds
            if (fromType == KeywordType.TIME_DOUBLE_SECONDS && toType == KeywordType.TIME_DOUBLE_MILISECONDS)
            {
                return $"{code} * 1000";
            }
            else if (fromType == KeywordType.TIME_DOUBLE_MILISECONDS && toType == KeywordType.TIME_DOUBLE_SECONDS)
            {
                return $"{code} / 1000";
            }

            throw new Exception($"Unsupported time unit conversion from '{fromType}' to '{toType}'.");
        }

        /// <summary>
        /// A plain double is taken as seconds: it is left unchanged for a seconds target and
        /// multiplied by 1000 for a milliseconds target. Other targets throw.
        /// </summary>
        private string ConvertDoubleToTimeUnit(string code, KeywordType targetType)
        {
            if (targetType == KeywordType.TIME_DOUBLE_SECONDS)
            {
                return code; // Already in seconds
            }
            else if (targetType == KeywordType.TIME_DOUBLE_MILISECONDS)
            {
                return $"{code} * 1000"; // Convert to milliseconds
            }

            throw new Exception($"Unsupported time unit '{targetType}'.");
        }


        /// <summary>
        /// First model pass. For every field at every depth it declares a topic pattern variable
        /// and a previous-value holder read from the loaded dictionary, so value expressions in the
        /// second pass can refer to prev_&lt;path&gt;_value. Array and nested values are normalised
        /// in place into list and dictionary holders.
        /// </summary>
        private string PrepareProcessNestedFields(IEnumerable<ModelProvider.ModelField> fields, IModelContainer container, string parentPath, string parentDict, string parentTopicVar)
        {
            var code = new StringBuilder();

            foreach (var field in fields)
            {
                var fieldName = field.Name;
                var fullPath = string.IsNullOrEmpty(parentPath) ? field.Name : parentPath + "." + field.Name;
                var varName = fullPath.Replace('.', '_');
                var fieldDict = parentDict;
                // Example: parent topic variable resolvedBaseTopic and field temp emit string
                // fieldTopicPattern_temp = $"{resolvedBaseTopic}/temp";
                var fieldKey = field.Name;

                // Field topic pattern below the parent topic
                code.AppendLine($"string fieldTopicPattern_{varName} = $\"{{{parentTopicVar}}}/{fieldName}\";");

                // Previous value holder
                if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY)
                {
                    // A stored array that is missing or fails to parse becomes an empty list. The
                    // list is written back into the dictionary, so later code modifies the same
                    // instance.
                    code.AppendLine($"List<Dictionary<string, object>> prev_{varName}_list = null;");
                    code.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                    code.AppendLine("{");
                    code.AppendLine("    try");
                    code.AppendLine("    {");
                    code.AppendLine($"        prev_{varName}_list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>({fieldDict}[\"{fieldKey}\"].ToString());");
                    code.AppendLine("    }");
                    code.AppendLine("    catch {{  }}");
                    code.AppendLine("}");
                    code.AppendLine($"if (prev_{varName}_list == null) prev_{varName}_list = new List<Dictionary<string, object>>();");
                    code.AppendLine($"{fieldDict}[\"{fieldKey}\"] = prev_{varName}_list;");
                }
                else if (field.IsNested)
                {
                    // A nested field's holder replaces the stored value, and its children are
                    // prepared with the holder as their parent dictionary and this field's pattern
                    // variable as their parent topic.
                    code.AppendLine($"var prev_{varName}_dict = new Dictionary<string, object>();");                    
                    code.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                    code.AppendLine("{");
                    code.AppendLine($"    try {{ prev_{varName}_dict = JsonConvert.DeserializeObject<Dictionary<string, object>>({fieldDict}[\"{fieldKey}\"].ToString()); }} catch {{}}");
                    code.AppendLine("}");
                    code.AppendLine($"{fieldDict}[\"{fieldKey}\"] = prev_{varName}_dict;");
                    code.AppendLine(PrepareProcessNestedFields(field.Fields.Values, field, fullPath, $"prev_{varName}_dict", $"fieldTopicPattern_{varName}"));
                }
                else
                {
                    // Scalar fields get a typed holder from GeneratePrevValueVar.
                    code.AppendLine(GeneratePrevValueVar(field, fieldDict, fieldKey, varName));
                }
            }

            return code.ToString();
        }

        /// <summary>
        /// Second model pass: computes and stores each field's new value, and for non-collapsed
        /// behaviours also publishes it on its own topic with toPublish taken from isKeep. level
        /// counts depth starting at 1. Model-typed fields merge a child model's data, arrays load
        /// or append items, nested objects recurse, mapped fields read another topic, and fields
        /// with a value expression evaluate it.
        /// </summary>
        private string ProcessNestedFields(IEnumerable<ModelProvider.ModelField> fields, IModelContainer container, string parentPath, 
                                            string parentDict, string parentTopicVar, int level, ModelProvider.ModelTypeBehaviour behaviour = ModelProvider.ModelTypeBehaviour.Default)
        {
            var code = new StringBuilder();

            level = level + 1;
            if (level > 1)
            {
                // At level 1 the parent topic is a C# variable name. Deeper, the caller passes a
                // quoted interpolation such as "{resolvedBaseTopic}/sensor", and trimming the
                // quotes lets it be spliced straight into the next interpolated topic string.
                parentTopicVar = parentTopicVar.Trim('"');
            }

            // True for every behaviour except Collapsed. It also serves as the publish flag handed
            // to transformation steps.
            var fieldBehaviour = behaviour == ModelTypeBehaviour.Collapsed ? false : true;

            foreach (var field in fields)
            {
                var fieldName = field.Name;
                var fullPath = string.IsNullOrEmpty(parentPath) ? field.Name : parentPath + "." + field.Name;
                var varName = fullPath.Replace('.', '_');
                var fieldDict = parentDict;
                var fieldKey = field.Name;

                if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODEL
                    || field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODELARRAY)
                {
                    // The child model is fetched at runtime by model name and topic, with true for
                    // MODELARRAY fields. Each returned entry is copied into the parent dictionary
                    // itself, not under this field's key.
                    string modelToLoadName = field.DeclaredModelName;

                    if (!string.IsNullOrEmpty(modelToLoadName))
                    {
                        // Use fully qualified path for mapped topics
                        if (!string.IsNullOrEmpty(field.MappedTopic))
                        {
                            // For mapped topics, use the fully qualified path directly
                            code.AppendLine($"string childModelTopic_{varName} = $\"{field.MappedTopic}\";");
                        }
                        else
                        {
                            // Without a mapped topic, the child topic is the parent topic plus the
                            // field name, built with the same level rule for braces as the other
                            // field topics.
                            if (level < 2)
                            {
                                code.AppendLine($"string childModelTopic_{varName} = $\"{{{parentTopicVar}}}/{fieldName}\";");
                            }
                            else
                            {
                                code.AppendLine($"string childModelTopic_{varName} = $\"{parentTopicVar}/{fieldName}\";");
                            }
                        }

                        // The mapped topic is placed inside an interpolated string, so any
                        // {placeholders} in it are evaluated in the generated code.
                        if(field.SpecificType.Type == KeywordType.MODELARRAY)
                        {
                            // Fetch child model for modelarray implicitly returns a list where each element is modelField
                            code.AppendLine($"var {varName}_modelData = globals.GetModel(\"{modelToLoadName}\", childModelTopic_{varName},true,\"{field.Name}\");");
                        }
                        else
                        {
                            // Fetch child model
                            code.AppendLine($"var {varName}_modelData = globals.GetModel(\"{modelToLoadName}\", childModelTopic_{varName},false,\"{field.Name}\");");
                        }
                       

                        // Entries from the child model overwrite keys of the same name already in
                        // the parent dictionary.
                        code.AppendLine($"foreach (var entry in {varName}_modelData)");
                        code.AppendLine("{");
                        code.AppendLine($"    {parentDict}[entry.Key] = entry.Value;");
                        code.AppendLine("}");
                    }
                    else
                    {
                        // A model-typed field without a declared model name stops generation.
                        throw new Exception("Model name not found for field: " + field.Name);
                    }
                }
                else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY)
                {
                    // A collection is loaded whole from the resolved mapped topic and stored as a
                    // list of dictionaries. For non-collapsed behaviours, the raw collection text
                    // is also published on the field topic.
                    if(field.IsCollection)
                    {
                        // For collections the element fields are ignored;
                        // the full collection is published.

                        var actualResolvedTopic = field.MappedTopic;

                        // otherwise it will parse {Topic}
                        if (level < 2)
                        {
                            code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                        }
                        else
                        {
                            code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                        }


                        // The collection's mapped topic is resolved against the triggering topic,
                        // while the field topic is resolved against baseTopicPattern.
                        code.AppendLine($"var resolvedCollectionTopic_{varName} = globals.ResolveWildcardTopic(\"{actualResolvedTopic}\", globals.TriggeredTopicSchema, globals.TriggeredTopic);");

                        // load from collection
                        code.AppendLine($"var {varName}_collection = globals.GetCollectionFromTopic(resolvedCollectionTopic_{varName});");
                        code.AppendLine($"{fieldDict}[\"{fieldKey}\"] = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>({varName}_collection);");

                        if (fieldBehaviour)
                        {
                            code.AppendLine("try {");
                            // publish whole collection
                            code.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, {varName}_collection, \"{container.MqttClientID}\",toPublish: isKeep );");
                            code.AppendLine("} catch {}");
                        }

                    }
                    else
                    {
                        // Handle collection parsing
                        code.AppendLine($"List<Dictionary<string, object>> {varName}_list = null;");
                        // The stored array is re-read; if it is missing or unparsable, the run
                        // starts from an empty list.
                        code.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                        code.AppendLine("{");
                        code.AppendLine("    try");
                        code.AppendLine("    {");
                        code.AppendLine($"        {varName}_list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>({fieldDict}[\"{fieldKey}\"].ToString());");
                        code.AppendLine("    }");
                        code.AppendLine("    catch {}");
                        code.AppendLine("}");
                        code.AppendLine($"if ({varName}_list == null) {varName}_list = new List<Dictionary<string, object>>();");

                        // Each run appends one new item built from the subfields, so the stored
                        // array grows by one element per execution. A list holding two items gets
                        // a third.
                        code.AppendLine($"var new_{varName}_item = new Dictionary<string, object>();");

                        // Handle nested fields within array items
                        if (field.IsNested && field.Fields.Count > 0)
                        {
                            // Handle nested fields inside collections
                            code.AppendLine(GenerateNestedArraySubfields(field, container, fullPath, $"new_{varName}_item", $"\"{{{parentTopicVar}}}/{fieldName}\"", level, ModelProvider.ModelTypeBehaviour.Collapsed));
                        }

                        // The whole list is then published. Unless the model is collapsed, each
                        // item is also published on <topic>/<index>, for example .../0, .../1 and
                        // .../2.
                        code.AppendLine($"{varName}_list.Add(new_{varName}_item);");
                        code.AppendLine($"{fieldDict}[\"{fieldKey}\"] = {varName}_list;");

                        // Resolve the array topic
                        code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");

                        // Publish the entire array
                        code.AppendLine("try {");
                        code.AppendLine($"    var arrPayload_{varName} = JsonConvert.SerializeObject({varName}_list);");
                        code.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, arrPayload_{varName}, \"{container.MqttClientID}\",toPublish: isKeep );");
                        code.AppendLine("} catch {}");

                        // Also publish individual array items if behaviour is not collapsed
                        if (fieldBehaviour)
                        {
                            code.AppendLine($"int idx_{varName} = 0;");
                            code.AppendLine($"foreach (var item in {varName}_list)");
                            code.AppendLine("{");
                            code.AppendLine("    try");
                            code.AppendLine("    {");
                            code.AppendLine($"        string itemTopic = resolvedFieldTopic_{varName} + \"/\" + idx_{varName}.ToString();");
                            code.AppendLine($"        var itemPayload = JsonConvert.SerializeObject(item);");
                            code.AppendLine($"        globals.PublishAsync(itemTopic, itemPayload, \"{container.MqttClientID}\",toPublish: isKeep);");
                            code.AppendLine("    }");
                            code.AppendLine("    catch {}");
                            code.AppendLine($"    idx_{varName}++;");
                            code.AppendLine("}");
                        }
                    }
                }
                else if (field.IsNested)
                {
                    // Ensure nested dictionary exists
                    code.AppendLine($"string mappedTopicPattern_{varName} = \"{field.MappedTopic ?? ""}\";");
                    // The mapped topic pattern is declared even when it is empty, so the resolved
                    // local always exists.
                    code.AppendLine($"string resolvedMappedTopic_{varName} = globals.ResolveWildcardTopic(mappedTopicPattern_{varName}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

                    if (level < 2)
                    {
                        code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    else
                    {
                        code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                    }

                    // The stored nested dictionary is parsed, its fields are processed recursively
                    // with the same behaviour, and the result is written back under the field's
                    // key.
                    code.AppendLine($"var {varName}_dict = new Dictionary<string, object>();");
                    code.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\"))");
                    code.AppendLine("{");
                    code.AppendLine("    try");
                    code.AppendLine("    {");
                    code.AppendLine($"        {varName}_dict = JsonConvert.DeserializeObject<Dictionary<string, object>>({fieldDict}[\"{fieldKey}\"].ToString());");
                    code.AppendLine("    }");
                    code.AppendLine("    catch {}");
                    code.AppendLine("}");

                    // The parent topic is passed down as a quoted interpolation; the recursive
                    // call trims its quotes because level is now above 1.
                    code.AppendLine(ProcessNestedFields(field.Fields.Values, container, fullPath, $"{varName}_dict", $"\"{{{parentTopicVar}}}/{fieldName}\"", level, behaviour));
                    code.AppendLine($"{fieldDict}[\"{fieldKey}\"] = {varName}_dict;");

                    if (behaviour != ModelProvider.ModelTypeBehaviour.Collapsed)
                    {
                        code.AppendLine("try");
                        code.AppendLine("{");
                        code.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, JsonConvert.SerializeObject({varName}_dict), \"{container.MqttClientID}\",toPublish: isKeep);");
                        code.AppendLine("}");
                        code.AppendLine("catch {}");
                    }

                    // Track the field itself
                    assignedVariables.Add(fullPath);
                    // The nested field is recorded as assigned and bound in variableFields under
                    // its underscored path.
                    variableFields[varName] = field;
                }
                else if (!string.IsNullOrEmpty(field.MappedTopic))
                {
                    // Mapped topic
                    code.AppendLine($"string mappedTopicPattern_{varName} = \"{field.MappedTopic}\";");
                    // A mapped field reads the mapped topic with the field's type and the
                    // container's name, cast to the field's C# type.
                    code.AppendLine($"string resolvedMappedTopic_{varName} = globals.ResolveWildcardTopic(mappedTopicPattern_{varName}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");
                    if (level < 2)
                    {
                        code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    else
                    {
                        code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    
                    code.AppendLine($"{GetCSharpType(field.SpecificType.Type)} {varName}_value = " +
                                    $"({GetCSharpType(field.SpecificType.Type)})globals.GetTopicPayloadAsType(" +
                                    $"resolvedMappedTopic_{varName}, ExpressionVarHolder.KeywordType.{field.SpecificType.Type}, \"{container.Name}\", true);");
                    // Skip nulls
                    code.AppendLine($"if ({varName}_value == null) return;");

                    // Apply transformations for mapped topics too
                    if (field.Transformations != null && field.Transformations.Any())
                    {
                        // Transformations run on the value's text, and the result is cast back to
                        // the field's C# type.
                        code.AppendLine($"string {varName}_transformed = {varName}_value.ToString();");
                        foreach (var transform in field.Transformations)
                        {
                            code.AppendLine(GenerateTransformationStep(transform, $"{varName}_transformed", fieldBehaviour));
                        }

                        code.AppendLine($"{varName}_value = ({GetCSharpType(field.SpecificType.Type)}){varName}_transformed;");
                    }

                    // Assign value
                    code.AppendLine($"{fieldDict}[\"{fieldKey}\"] = {varName}_value;");

                    if (behaviour != ModelProvider.ModelTypeBehaviour.Collapsed)
                    {
                        code.AppendLine($"if({varName}_value != null)");
                        code.AppendLine("{");
                        code.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, {varName}_value.ToString(), \"{container.MqttClientID}\",toPublish: isKeep);");
                        code.AppendLine("}");
                    }

                    // Track and register resolver
                    assignedVariables.Add(fullPath);
                    variableFields[varName] = field;
                }
                else if (field.Value != null)
                {
                    // The field topic is resolved even though only non-collapsed behaviours
                    // publish on it.
                    if (level < 2)
                    {
                        code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{{{parentTopicVar}}}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    else
                    {
                        code.AppendLine($"string resolvedFieldTopic_{varName} = globals.ResolveWildcardTopic($\"{parentTopicVar}/{fieldName}\", baseTopicPattern, globals.TriggeredTopic);");
                    }
                    // needs to generate code only
                    var valueExp = Generate(field.Value, isExpressionContext: true);

                    // UNIX timestamps stored in STRING fields are cast to long before ToString, so
                    // 12.7 is written as "12", without a fractional part.
                    if (field.SpecificType.Type == KeywordType.STRING)
                    {
                        // Serialize as string type
                        if (field.Value is TimestampExpression timestampField &&
                            (timestampField.FormatType == TimestampExpression.TimestampFormat.UNIX ||
                             timestampField.FormatType == TimestampExpression.TimestampFormat.UNIX_MS))
                        {
                            // For string UNIX timestamps, add (long) cast and .ToString() but no extra quotes
                            code.AppendLine($"string {varName}_value = ((long){valueExp}).ToString();");
                        }
                        else
                        {
                            // Standard string conversion
                            code.AppendLine($"{GetCSharpType(field.SpecificType.Type)} {varName}_value = {valueExp};");
                        }
                    }
                    else
                    {
                        // Serialize as number/bool/etc.
                        code.AppendLine($"{GetCSharpType(field.SpecificType.Type)} {varName}_value = {valueExp};");
                        
                    }

                    if (field.Transformations != null && field.Transformations.Any())
                    {
                        // Convert value to string for transformations
                        code.AppendLine($"string {varName}_transformed = {varName}_value.ToString();");
                        foreach (var transform in field.Transformations)
                        {
                            code.AppendLine(GenerateTransformationStep(transform, $"{varName}_transformed", fieldBehaviour));
                        }
                        // Convert back to original type after transformation
                        code.AppendLine($"{varName}_value = ({GetCSharpType(field.SpecificType.Type)}){varName}_transformed;");
                    }

                    // The computed value is stored under the field's own key in the current
                    // dictionary.
                    code.AppendLine($"{fieldDict}[\"{fieldKey}\"] = {varName}_value;");

                    if (behaviour != ModelProvider.ModelTypeBehaviour.Collapsed)
                    {
                        // Collapsed models do not publish partial field topics
                        code.AppendLine("try");
                        code.AppendLine("{");
                        code.AppendLine($"    globals.PublishAsync(resolvedFieldTopic_{varName}, {varName}_value.ToString(), \"{container.MqttClientID}\",toPublish: isKeep);");
                        code.AppendLine("}");
                        code.AppendLine("catch {}");
                    }

                    // track for resolution
                    assignedVariables.Add(fullPath);
                    // Tracking lets later value expressions that reference this field read its
                    // fresh <path>_value local instead of the previous value.
                    variableFields[varName] = field;
                }
            }

            return code.ToString();
        }

        /// <summary>
        /// Subfields of an array item are processed one level deeper into the new item dictionary,
        /// with the behaviour given by the caller; ProcessNestedFields passes Collapsed, so
        /// subfields are not published individually.
        /// </summary>
        private string GenerateNestedArraySubfields(ModelProvider.ModelField arrayField, IModelContainer container, string parentPath, string itemDictVar, string parentTopicLiteral, int level, ModelProvider.ModelTypeBehaviour behaviour = ModelProvider.ModelTypeBehaviour.Collapsed)
        {
            level = level + 1;
            var code = new StringBuilder();
            code.AppendLine($"// Now handle subfields for array item '{arrayField.Name}'");
            code.AppendLine(ProcessNestedFields(arrayField.Fields.Values, container, parentPath, itemDictVar, parentTopicLiteral, level, behaviour));
            return code.ToString();
        }

        /// <summary>
        /// Declares prev_&lt;path&gt;_value typed after the field. Numeric and bool holders keep 0
        /// or false when the stored text does not parse, so a stored "abc" for an INT field gives
        /// 0. Strings take the stored value's ToString, and other types take the raw object.
        /// </summary>
        private string GeneratePrevValueVar(ModelProvider.ModelField field, string fieldDict, string fieldKey, string fieldVar)
        {
            var code = new StringBuilder();

            if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.DOUBLE || field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS || field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS)
            {
                code.AppendLine($"double prev_{fieldVar}_value = 0;");
                code.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                code.AppendLine("{");
                code.AppendLine($"    double.TryParse({fieldDict}[\"{fieldKey}\"].ToString(), out prev_{fieldVar}_value);");
                code.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.INT)
            {
                code.AppendLine($"int prev_{fieldVar}_value = 0;");
                code.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                code.AppendLine("{");
                code.AppendLine($"    int.TryParse({fieldDict}[\"{fieldKey}\"].ToString(), out prev_{fieldVar}_value);");
                code.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.BOOL)
            {
                code.AppendLine($"bool prev_{fieldVar}_value = false;");
                code.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                code.AppendLine("{");
                code.AppendLine($"    bool.TryParse({fieldDict}[\"{fieldKey}\"].ToString(), out prev_{fieldVar}_value);");
                code.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.STRING || field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_STRING)
            {
                code.AppendLine($"string prev_{fieldVar}_value = {fieldDict}.ContainsKey(\"{fieldKey}\") ? {fieldDict}[\"{fieldKey}\"].ToString() : null;");
            }
            else
            {
                code.AppendLine($"object prev_{fieldVar}_value = {fieldDict}.ContainsKey(\"{fieldKey}\") ? {fieldDict}[\"{fieldKey}\"] : null;");
            }

            return code.ToString();
        }

        private string FormatMessageForCSharp(string message)
        {
            return $"\"{message.Replace("\"", "\\\"")}\"";
        }

        /// <summary>
        /// EQUALS and EQUALS_EQUALS both map to ==. NOTHING maps to empty text for an operator
        /// folded into a call, and any other token throws during generation.
        /// </summary>
        public string GetOperatorSymbol(TokenType type)
        {
            switch (type)
            {
                case TokenType.PLUS: return "+";
                case TokenType.MINUS: return "-";
                case TokenType.MULTIPLY: return "*";
                case TokenType.PERCENTAGE: return "%";
                case TokenType.DIVIDE: return "/";
                case TokenType.EQUALS_EQUALS: return "==";
                case TokenType.EQUALS: return "==";
                case TokenType.NOT_EQUALS: return "!=";
                case TokenType.GREATER_THAN: return ">";
                case TokenType.LOWER_THAN: return "<";
                case TokenType.GREATER_THAN_OR_EQUAL: return ">=";
                case TokenType.LOWER_THAN_OR_EQUAL: return "<=";
                case TokenType.AND: return "&&";
                case TokenType.OR: return "||";
                case TokenType.NOT: return "!";
                case TokenType.NOTHING: return ""; // Operator already folded into an operand
                default:
                    throw new Exception($"Unsupported operator {type}.");
            }
        }

        /// <summary>
        /// Includes equality and inequality as well as the ordering comparisons.
        /// </summary>
        private bool IsComparisonOperator(TokenType operatorType)
        {
            return operatorType == TokenType.EQUALS || operatorType == TokenType.EQUALS_EQUALS || operatorType == TokenType.NOT_EQUALS ||
                   operatorType == TokenType.GREATER_THAN || operatorType == TokenType.LOWER_THAN ||
                   operatorType == TokenType.GREATER_THAN_OR_EQUAL || operatorType == TokenType.LOWER_THAN_OR_EQUAL;
        }

        /// <summary>
        /// PLUS is arithmetic here, so string concatenation is handled before this check is
        /// consulted.
        /// </summary>
        private bool IsArithmeticOperator(TokenType operatorType)
        {
            return operatorType == TokenType.PLUS || operatorType == TokenType.MINUS ||
                   operatorType == TokenType.MULTIPLY || operatorType == TokenType.PERCENTAGE ||
                   operatorType == TokenType.DIVIDE;
        }

        /// <summary>
        /// Only &amp;&amp; and || count; NOT is unary and handled separately.
        /// </summary>
        private bool IsLogicalOperator(TokenType operatorType)
        {
            return operatorType == TokenType.AND || operatorType == TokenType.OR;
        }


        /// <summary>
        /// Time doubles count as numeric, so an untyped operand next to one is converted with
        /// ConvertToDouble.
        /// </summary>
        private bool IsNumericType(KeywordType type)
        {
            return type == KeywordType.INT || type == KeywordType.DOUBLE ||
                   type == KeywordType.TIME_DOUBLE_SECONDS || type == KeywordType.TIME_DOUBLE_MILISECONDS;
        }

        /// <summary>
        /// Works on the operand types from before conversion. Examples: INT * DOUBLE gives DOUBLE,
        /// INT * None gives INT, TIME_STRING + INT gives STRING, and TIME_STRING - INT gives None
        /// because no rule matches.
        /// </summary>
        private KeywordType InferBinaryResultType(TokenType op, KeywordType leftType, KeywordType rightType)
        {
            // Comparison operators always return boolean
            if (IsComparisonOperator(op) || IsLogicalOperator(op))
            {
                return KeywordType.BOOL;
            }

            // String concatenation optimization
            if (op == TokenType.PLUS && (leftType == KeywordType.STRING || rightType == KeywordType.STRING ||
                                         leftType == KeywordType.TIME_STRING || rightType == KeywordType.TIME_STRING))
            {
                return KeywordType.STRING;
            }

            if (IsArithmeticOperator(op))
            {
                // Time types are resolved as doubles, so when one operand is a double
                // or a time double, the result is double.
                if (leftType == KeywordType.DOUBLE || rightType == KeywordType.DOUBLE ||
                    IsTimeDoubleType(leftType) || IsTimeDoubleType(rightType))
                {
                    return KeywordType.DOUBLE;
                }

                // Both integers - result is INT
                if (leftType == KeywordType.INT && rightType == KeywordType.INT)
                {
                    return KeywordType.INT;
                }

                // WEAKER RESULT:
                // If one side is numeric and other side is KeywordType.None, the weaker side (None) MUST convert to match.

                if (leftType == KeywordType.None && IsNumericType(rightType))
                {
                    // Left is weak, assume it matches the right numeric type
                    return rightType;
                }

                if (rightType == KeywordType.None && IsNumericType(leftType))
                {
                    // Right is weak, assume it matches the left numeric type
                    return leftType;
                }
            }

            // No type could be inferred
            return KeywordType.None;
        }


        /// <summary>
        /// Every GET topic is resolved against the triggering topic's schema and actual topic, so
        /// wildcards in it take the triggering values.
        /// </summary>
        private string GenerateGetTopicResolveCall(GetExpression getExpr)
        {
            var topicExprCode = Generate(getExpr.TopicExpr);
            string topicCode = $"globals.ResolveWildcardTopic({topicExprCode}, globals.TriggeredTopicSchema, globals.TriggeredTopic)";
            return topicCode;
        }

        /// <summary>
        /// An &amp;&amp; / || tree mixing untyped topic reads with other conditions is split leaf
        /// by leaf and joined as (A &amp;&amp; B); only the final Generate call receives
        /// isExpressionContext. Example: an untyped read of a ANDed with x &gt; 3 gives
        /// (globals.GetTopicPayloadAsBoolean(...) &amp;&amp; (x &gt; 3)).
        /// </summary>
        private string GenerateCondition(ASTNode condition, bool isExpressionContext = false)
        {
            // A bare untyped topic read used as a condition is read as a boolean payload.
            if (IsUntypedTopicRead(condition, out var untypedTopicRead))
                return $"globals.GetTopicPayloadAsBoolean({GenerateGetTopicResolveCall(untypedTopicRead)})";

            // An && / || tree containing untyped topic reads is generated leaf by leaf,
            // so each such read is handled as a boolean condition.
            if (condition is BinaryExpression boolExpr &&
                (boolExpr.Operator == TokenType.AND || boolExpr.Operator == TokenType.OR) &&
                (ContainsUntypedTopicRead(boolExpr.Left) || ContainsUntypedTopicRead(boolExpr.Right)))
            {
                var conjunction = boolExpr.Operator == TokenType.AND ? "&&" : "||";
                return "(" + GenerateCondition(boolExpr.Left) + " " + conjunction + " " + GenerateCondition(boolExpr.Right) + ")";
            }

            return Generate(condition, isExpressionContext: isExpressionContext);
        }

        /// <summary>
        /// A bare topic read whose payload type is not declared anywhere.
        /// </summary>
        private static bool IsUntypedTopicRead(ASTNode node, out GetExpression topicRead)
        {
            // Only GET nodes with no declared type qualify.
            topicRead = node as GetExpression;
            return topicRead is not null && topicRead.SpecificType == KeywordType.None;
        }

        /// <summary>True when at least one leaf of the boolean tree is an untyped topic read.</summary>
        private static bool ContainsUntypedTopicRead(ASTNode node)
        {
            // Recurses only through && and || nodes; reads inside comparisons or other operators
            // are not counted.
            if (IsUntypedTopicRead(node, out _))
                return true;
            return node is BinaryExpression e &&
                   (e.Operator == TokenType.AND || e.Operator == TokenType.OR) &&
                   (ContainsUntypedTopicRead(e.Left) || ContainsUntypedTopicRead(e.Right));
        }

        /// <summary>
        /// Builds the query argument for globals.GetModelData as a C# string concatenation. Literal
        /// text and string or number literals are fixed at generation time, and other values are
        /// formatted at runtime by globals.SqlLiteral. Example: name = "O'Neil" and age &gt; x give
        /// "name == 'O''Neil' AND age &gt; " + globals.SqlLiteral(x).
        /// </summary>
        private string GenerateGetModelExpression(GetModelExpression getModelExpr)
        {
            var modelName = getModelExpr.ModelName;
            var routeName = getModelExpr.RouteName;

            // Build the query filter as a sequence of literal text pieces and runtime
            // expression pieces; adjacent text pieces are merged.
            var pieces = new List<(bool IsText, string Code)>();

            void AddText(string text)
            {
                // Adjacent text pieces are merged, so the generated code has as few concatenations
                // as possible.
                if (pieces.Count > 0 && pieces[pieces.Count - 1].IsText)
                {
                    var last = pieces.Count - 1;
                    pieces[last] = (true, pieces[last].Code + text);
                }
                else
                {
                    pieces.Add((true, text));
                }
            }

            for (int i = 0; i < getModelExpr.Conditions.Count; i++)
            {
                var condition = getModelExpr.Conditions[i];
                AddText($"{(i > 0 ? " AND " : "")}{condition.FieldName} {GetOperatorSymbol(condition.Operator)} ");

                // String and number literals are written directly into the query text
                if (condition.Value is LiteralExpression { Value: { Type: TokenType.STRING } } stringLiteral)
                {
                    // Single quotes inside the string are doubled, the usual SQL escaping for
                    // quoted text.
                    AddText("'" + UnquoteLotString(stringLiteral.Value.Value).Replace("'", "''") + "'");
                    continue;
                }
                if (condition.Value is LiteralExpression { Value: { Type: TokenType.NUMBER } } numberLiteral)
                {
                    // Commas in number tokens become dots.
                    AddText(numberLiteral.Value.Value.Replace(',', '.'));
                    continue;
                }

                // Everything else — variables, expressions, arrays, and literals whose
                // type is still unresolved at generation time — is formatted at runtime.
                pieces.Add((false, "globals.SqlLiteral(" + Generate(condition.Value) + ")"));
            }

            // FormatLiteral with quoting produces a valid C# string literal for each text piece.
            // No conditions gives an empty filter string.
            var sqlBuilder = pieces.Count == 0
                ? "\"\""
                : string.Join(" + ",
                    pieces.Select(p => p.IsText
                        // Literal text travels as a quoted C# string
                        ? Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(p.Code, true)
                        : p.Code));

            return $"globals.GetModelData(\"{modelName}\", \"{routeName}\", {sqlBuilder})";
        }

        /// <summary>
        /// Removes the LOT quotes from a string-literal token and converts its escape
        /// sequences (``\"`` → ``"``, ``\\`` → ``\``).
        /// </summary>
        private static string UnquoteLotString(string token)
        {
            var inner = token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"'
                ? token[1..^1]
                : token;
            // The regex drops the backslash before any single character, so \" becomes " and \n
            // becomes the letter n, not a newline.
            return Regex.Replace(inner, @"\\(.)", "$1");
        }


        /// <summary>
        /// Defaults passed to typed topic reads. Any type not listed, such as BYTES, MODEL or None,
        /// stops generation with an exception.
        /// </summary>
        private string GetDefaultValueForType(KeywordType type)
        {
            return type switch
            {
                KeywordType.INT => "0",
                KeywordType.DOUBLE => "0.0",
                KeywordType.BOOL => "false",
                KeywordType.STRING => "\"\"",
                KeywordType.ARRAY => "new object[0]",
                KeywordType.OBJECT => "new Dictionary<string, object>()",
                KeywordType.TIME_STRING => "\"\"", // UNIX timestamp as string defaults to empty
                KeywordType.TIME_DOUBLE_SECONDS => "0.0", // UNIX timestamp as number defaults to 0
                KeywordType.TIME_DOUBLE_MILISECONDS => "0.0", // UNIX timestamp as number defaults to 0
                _ => throw new Exception($"Unsupported type: {type}")
            };
        }

        private string ExtractTopicPattern(ASTNode topicNode)
        {
            if (topicNode is LiteralExpression literal && literal.Value.Type == TokenType.STRING)
            {
                string topic = literal.Value.Value.Trim('"');
                // Extract base pattern (everything before the last segment)
                int lastSlash = topic.LastIndexOf('/');
                if (lastSlash > 0)
                {
                    return topic.Substring(0, lastSlash + 1);
                }
            }

            return null;
        }

        private string GenerateOptimizedKeepStatements(List<PublishStatement> keepStatements)
        {
            var code = new StringBuilder();

            // Extract the common base pattern from the first statement
            string basePattern = ExtractTopicPattern(keepStatements[0].Topic);

            // Pre-compute base topic ONCE with caching
            var baseTopicExpression = $"globals.ResolveWildcardTopic(\"{basePattern}\", globals.TriggeredTopicSchema, globals.TriggeredTopic)";
            var baseTopicVar = GetOrCreateCachedExpression(baseTopicExpression, "ResolveWildcardTopic");

            code.AppendLine($"string baseTopic = {baseTopicVar};");

            // Pre-allocate StringBuilder with estimated capacity to reduce GC pressure
            int estimatedCapacity = basePattern.Length + 10;
            code.AppendLine($"var topicBuilder = new System.Text.StringBuilder({estimatedCapacity});");
            code.AppendLine("topicBuilder.Append(baseTopic);");

            // Generate reusable string variable once to avoid allocations
            code.AppendLine($"string value;");
            code.AppendLine($"string topic;");

            // Generate optimized topic building and publishing
            foreach (var stmt in keepStatements)
            {
                string suffix = GetTopicSuffix(stmt.Topic);
                string jsonKey = ExtractJsonKey(stmt.Message);

                code.AppendLine($"// {suffix}");

                // Reset length to base and append suffix (fastest approach)
                code.AppendLine($"topicBuilder.Length = baseTopic.Length;");
                code.AppendLine($"topicBuilder.Append(\"{suffix}\");");
                code.AppendLine($"topic = topicBuilder.ToString();");

                // Direct JSON parsing without recalculation
                code.AppendLine($"value = globals.GetJsonKeyValue(payload_event.ToString(), \"{jsonKey}\");");

                // Direct publish with captured values
                code.AppendLine($"globals.PublishAsync(topic, value, clientId, false, 0, false);");
            }

            return code.ToString();
        }


        private string GetTopicSuffix(ASTNode topicNode)
        {
            if (topicNode is LiteralExpression literal && literal.Value.Type == TokenType.STRING)
            {
                string topic = literal.Value.Value.Trim('"');
                int lastSlash = topic.LastIndexOf('/');
                return lastSlash > 0 ? topic.Substring(lastSlash + 1) : "unknown";
            }
            return "unknown";
        }

        private string ExtractJsonKey(ASTNode messageNode)
        {
            if (messageNode is JsonKeyExpression jsonExpr)
            {
                // For literal keys
                if (jsonExpr.JsonPathNode is LiteralExpression)
                {
                    return jsonExpr.JsonPath;
                }
                // Dynamic keys are not known at generation time
                return "dynamic_key";
            }
            return "unknown";
        }


        /// <summary>
        /// Flattens the whole + chain under this node, regenerating each leaf, and emits one
        /// string.Concat call when there are three or more leaves. With two leaves, the already
        /// converted left and right code is reused. Example: a + b + c becomes string.Concat(a, b,
        /// c).
        /// </summary>
        private string OptimizeStringConcatenation(BinaryExpression binExpr, string leftCode, string rightCode, KeywordType leftType, KeywordType rightType)
        {
            // String concatenation optimization

            // Collect all parts of the string concatenation chain
            void ExtractStringParts(ASTNode node, List<string> parts)
            {
                if (node is BinaryExpression bin && bin.Operator == TokenType.PLUS)
                {
                    ExtractStringParts(bin.Left, parts);
                    ExtractStringParts(bin.Right, parts);
                }
                else
                {
                    // Generate the code for this part
                    var partCode = Generate(node);
                    parts.Add(partCode);
                }
            }

            var stringParts = new List<string>();
            // Recursion descends only through + nodes; any other operator is a leaf and keeps its
            // own parentheses.
            ExtractStringParts(binExpr, stringParts);

            // If we have more than 2 parts, use string.Concat for better performance
            if (stringParts.Count > 2)
            {
                return $"string.Concat({string.Join(", ", stringParts)})";
            }

            // Fallback to simple concatenation
            return $"{leftCode} + {rightCode}";
        }

        // ══════════════════════════════════════════════════════════════════
        // GenerateVisuCallableInvocation
        //
        // Generates the code that invokes a callable action in isolation, with
        // the argument values given by the caller. It reuses
        // GenerateCallActionStatement, so the inlined action body is the same
        // code the regular CALL ACTION generation produces.
        // ══════════════════════════════════════════════════════════════════
        public string GenerateVisuCallableInvocation(string actionName, Dictionary<string, object> args)
        {
            // Reads the action registry directly and requires an argument for every declared input
            // before any state is reset. A missing argument therefore throws while the generator's
            // collections are still untouched.
            var actionNode = TalroTix.Actions.ActionHandler.SnapshotActions()
                .FirstOrDefault(a => a.Name == actionName && a.IsCallable);

            if (actionNode is null)
                throw new Exception($"Callable action '{actionName}' not found.");

            foreach (var input in actionNode.Inputs)
            {
                if (!args.ContainsKey(input.Name))
                    throw new Exception($"Missing required argument '{input.Name}' when invoking action '{actionName}'.");
            }

            // Start from a clean generator state for this isolated generation.
            ResetCache();
            localVariables.Clear();
            variableTypes.Clear();
            declaredVariables.Clear();

            // Arguments become literal nodes keyed case-insensitively, so an input named Count
            // matches the caller key count.
            var callStmt = new CallActionStatement
            {
                ActionName = actionName,
                Arguments = args.ToDictionary(
                    kvp => kvp.Key,
                    kvp => ObjectToArgumentNode(kvp.Value),
                    StringComparer.OrdinalIgnoreCase)
            };

            // The same locals an action declares before its body; the inlined
            // call reads them.
            var code = new StringBuilder();
            // These are the identity locals an action prologue declares. With the VisuInvoke_
            // prefix, clientId becomes AC_VisuInvoke_<name>.
            code.AppendLine("string resolvedBaseTopic = string.Empty;");
            code.AppendLine($"string ActionName = \"VisuInvoke_{actionName}\";");
            code.AppendLine("string clientId = \"AC_\" + ActionName;");
            code.AppendLine("string clientid_event = globals.ClientId ?? \"\";");

            code.AppendLine(GenerateCallActionStatement(callStmt));

            return code.ToString();
        }

        /// <summary>
        /// Turns a caller value into a node whose generated code reproduces it. Numbers become
        /// number literals written with the invariant culture, booleans true or false tokens, and
        /// strings and other values already-escaped C# string literals. Non-finite doubles and
        /// floats such as NaN become strings, since C# has no numeric literal for them. JSON nodes
        /// and objects pass their JSON text.
        /// </summary>
        internal static ASTNode ObjectToArgumentNode(object? value) => value switch
        {
            null => new CSharpLiteralNode { Code = "(string)null", Type = KeywordType.STRING },
            bool b => BoolLiteral(b),
            int i => NumberLiteral(i.ToString(CultureInfo.InvariantCulture)),
            long l => NumberLiteral(l.ToString(CultureInfo.InvariantCulture)),
            decimal m => NumberLiteral(m.ToString(CultureInfo.InvariantCulture)),
            double d => double.IsFinite(d)
                ? NumberLiteral(d.ToString(CultureInfo.InvariantCulture))
                : StringLiteral(d.ToString(CultureInfo.InvariantCulture)),
            float f => float.IsFinite(f)
                ? NumberLiteral(f.ToString(CultureInfo.InvariantCulture))
                : StringLiteral(f.ToString(CultureInfo.InvariantCulture)),
            string s => StringLiteral(s),
            JsonElement el => JsonElementToArgumentNode(el),
            JsonDocument doc => JsonElementToArgumentNode(doc.RootElement),
            System.Text.Json.Nodes.JsonNode node => StringLiteral(node.ToJsonString(VisuArgumentJsonOptions)),
            Newtonsoft.Json.Linq.JToken jt => jt.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? StringLiteral((string)jt ?? string.Empty)
                : StringLiteral(jt.ToString(Newtonsoft.Json.Formatting.None)),
            _ => StringLiteral(System.Text.Json.JsonSerializer.Serialize(value, VisuArgumentJsonOptions)),
        };

        /// <summary>
        /// Numbers prefer a long, then a finite double, and otherwise keep their raw text as a
        /// string. Objects and arrays become their raw JSON text, and null or undefined become a
        /// typed null string.
        /// </summary>
        private static ASTNode JsonElementToArgumentNode(JsonElement el) => el.ValueKind switch
        {
            JsonValueKind.String => StringLiteral(el.GetString() ?? string.Empty),
            JsonValueKind.True => BoolLiteral(true),
            JsonValueKind.False => BoolLiteral(false),
            JsonValueKind.Null or JsonValueKind.Undefined => ObjectToArgumentNode(null),
            JsonValueKind.Number => el.TryGetInt64(out long l)
                ? NumberLiteral(l.ToString(CultureInfo.InvariantCulture))
                : el.TryGetDouble(out double d) && double.IsFinite(d)
                    ? NumberLiteral(d.ToString(CultureInfo.InvariantCulture))
                    : StringLiteral(el.GetRawText()),
            _ => StringLiteral(el.GetRawText()),
        };

        /// <summary>
        /// Builds a real boolean token, so the literal branch of Generate emits true or false and
        /// types it BOOL.
        /// </summary>
        private static LiteralExpression BoolLiteral(bool b) =>
            new LiteralExpression { Value = new Token(b ? TokenType.TRUE : TokenType.FALSE, b ? "true" : "false") };

        private static LiteralExpression NumberLiteral(string text) =>
            new LiteralExpression { Value = new Token(TokenType.NUMBER, text) };

        /// <summary>
        /// FormatLiteral with quoting escapes quotes, backslashes and control characters, so the
        /// text a"b becomes the literal "a\"b".
        /// </summary>
        private static CSharpLiteralNode StringLiteral(string text) =>
            new CSharpLiteralNode { Code = Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(text, true), Type = KeywordType.STRING };

        /// <summary>
        /// A node carrying already-formatted C# source. <see cref="Code"/> is emitted
        /// verbatim and <see cref="Type"/> seeds the accumulator for downstream inference.
        /// </summary>
        internal sealed class CSharpLiteralNode : ASTNode
        {
            public KeywordType Type { get; init; }
            public string Code { get; init; } = "null";
        }

        #region Fields
        /// <summary>
        /// Names already declared in the generated code; an assignment to one of these emits a
        /// plain = instead of var.
        /// </summary>
        private HashSet<string> declaredVariables { get; set; } = new HashSet<string>();
        /// <summary>
        /// Names that resolve to themselves in generated code, such as action inputs and call
        /// return variables. They shadow model fields and set targets during variable lookup.
        /// </summary>
        private HashSet<string> localVariables { get; set; } = new HashSet<string>();
        /// <summary>
        /// Known KeywordType per generated variable name. It seeds accumulators on reads and picks
        /// the conversion when outputs are mapped.
        /// </summary>
        private Dictionary<string, KeywordType> variableTypes { get; set; } = new Dictionary<string, KeywordType>();
        /// <summary>
        /// Maps generated expression text to the cached variable holding its value. The
        /// declarations are written by enumerating this map.
        /// </summary>
        private Dictionary<string, string> expressionCache { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Model fields processed by ProcessNestedFields, keyed by underscored path; variable
        /// lookups in Generate resolve against it.
        /// </summary>
        private Dictionary<string, ModelProvider.ModelField> variableFields { get; set; } = new Dictionary<string, ModelProvider.ModelField>();
        /// <summary>
        /// Dotted paths whose new value local has already been emitted in the current model pass.
        /// </summary>
        private HashSet<string> assignedVariables { get; set; } = new HashSet<string>(); // tracks field init
        /// <summary>
        /// Functions whose results are likely to be stable across multiple calls within the same action
        /// </summary>
        private readonly static HashSet<string> CacheableFunctions = new()
        {
            "GetTopicPosition",          // Topic position extraction results
            "GetFormattedTimestamp",     // Formatted timestamps
            "GetFormattedTimestampUNIX", // UNIX timestamps
            "ResolveWildcardTopic"       // Wildcard resolution results
        };

        /// <summary>
        /// The relaxed encoder leaves HTML-sensitive characters such as &lt; &gt; &amp; and
        /// non-ASCII letters unescaped in the argument JSON. StringLiteral then escapes the result
        /// as a C# literal.
        /// </summary>
        private static readonly JsonSerializerOptions VisuArgumentJsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        #endregion
    }
}
