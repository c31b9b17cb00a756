/*
 * Translates LOT AST nodes into C# source text that calls helper methods on a `globals` object at
 * run time. The math, timestamp and datetime generators also set the node's `Acumulator.Type` to
 * the LOT type of the emitted code. Math methods take an integer path or a double path, and the
 * integer path can widen to Int64. `GenerateGetModelExpression` builds a SQL WHERE argument from
 * literal text pieces and `SqlLiteral` calls. `GenerateVisuCallableInvocation` clears the per-run
 * variable sets and caches declared at the end, turns plain CLR or JSON argument values into AST
 * nodes, and emits a call-action statement. The remaining helpers build JSON path step lists,
 * escaped C# string literals and short descriptions used in NULL-error messages.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using TalroTix.Models;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using static TalroTix.LOT.ExpressionVarHolder;
using Microsoft.CodeAnalysis.CSharp;


namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
        /// <summary>
        /// AST node that carries a ready-made C# expression and its LOT type.
        /// </summary>
        internal sealed class CSharpLiteralNode : ASTNode
        {
            /// <summary>
            /// LOT type the rest of the generator sees for this node; `StringLiteral` and the null
            /// case of `ObjectToArgumentNode` always set STRING.
            /// </summary>
            public ExpressionVarHolder.KeywordType Type { get; init; }
            /// <summary>
            /// C# expression text emitted verbatim; when not set it is the C# null literal.
            /// </summary>
            public string Code { get; init; } = "null";
        }

        /// <summary>
        /// Returns the C# expression and, as a side effect, sets `Acumulator.Type` to INT or
        /// DOUBLE, so callers must read the type only after calling this. The method name is
        /// upper-cased, which makes LOT method names case-insensitive.
        /// </summary>
        private string GenerateMathMethodExpression(MathMethodExpression mathExpr)
        {
            string method = mathExpr.Method.ToUpperInvariant();

            // Indexes `Arguments` directly, so a method written with too few arguments throws
            // ArgumentOutOfRangeException while the code is being generated.
            string Conv(int i)
                => $"globals.ConvertToDoubleForMath({Generate(mathExpr.Arguments[i], int.MaxValue)})";

            // Used only by double ROUND: with no argument it supplies `0d`, so ROUND(x) becomes
            // `globals.LotRound(x, 0d)`.
            string NullArg() => mathExpr.Arguments.Count > 0 ? Conv(0) : "0d";

            if (MathMethodYieldsInt(mathExpr))
            {
                mathExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                // When the target needs 64-bit math or holds a connector-status counter, every
                // conversion and helper uses its Int64/Long form, so large values are not narrowed
                // to int.
                bool hoistLong = NodeNeedsInt64Math(mathExpr.Target)
                                 || ExpressionContainsConnectorStatusIntCounter(mathExpr.Target);
                string conv = hoistLong ? "ConvertToInt64ForMath" : "ConvertToIntForMath";
                string ConvInt(int i) => $"globals.{conv}({Generate(mathExpr.Arguments[i], int.MaxValue)})";
                var targetCode = $"globals.{conv}({Generate(mathExpr.Target, int.MaxValue)})";
                // Only ABS, FLOOR, CEIL, ROUND, CLAMP, MIN and MAX have an integer form; any other
                // method that reaches this path throws. ROUND without a digits argument passes the
                // integer through unchanged, and with one the digits go through the double
                // conversion.
                string fullCode = method switch
                {
                    "ABS" => $"Math.Abs({targetCode})",
                    "FLOOR" or "CEIL" => $"({targetCode})", // whole number input is already integral
                    "ROUND" => mathExpr.Arguments.Count > 0
                        ? (hoistLong
                            ? $"globals.LotRoundLong({targetCode}, {Conv(0)})"
                            : $"globals.LotRoundInt({targetCode}, {Conv(0)})")
                        : $"({targetCode})",
                    "CLAMP" => hoistLong
                        ? $"globals.LotClampLong({targetCode}, {ConvInt(0)}, {ConvInt(1)})"
                        : $"globals.LotClampInt({targetCode}, {ConvInt(0)}, {ConvInt(1)})",
                    "MIN" or "MAX" => FoldMinMax(method, targetCode,
                        Enumerable.Range(0, mathExpr.Arguments.Count).Select(i => ConvInt(i))),
                    _ => throw new Exception($"Unsupported math method: {mathExpr.Method}"),
                };
                return fullCode;
            }

            // Double path: the target is always converted with `ConvertToDoubleForMath`, whatever
            // its LOT type.
            string target = $"globals.ConvertToDoubleForMath({Generate(mathExpr.Target, int.MaxValue)})";
            mathExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;

            // The *_DEG forms use the Pi-scaled functions: SIN_DEG(90) becomes SinPi(90/180 = 0.5)
            // = 1, and ASIN_DEG(1) becomes AsinPi(1) = 0.5, times 180 = 90. ATAN2 takes the target
            // as its first operand and Arguments[0] as its second.
            string result = method switch
            {
                "ABS" => $"Math.Abs({target})",
                "CEIL" => $"Math.Ceiling({target})",
                "FLOOR" => $"Math.Floor({target})",
                "SQRT" => $"globals.LotSqrt({target})",
                "LOG" => $"globals.LotLog({target})",
                "LOG10" => $"globals.LotLog10({target})",
                "SIN" => $"Math.Sin({target})",
                "COS" => $"Math.Cos({target})",
                "TAN" => $"Math.Tan({target})",
                "ASIN" => $"Math.Asin({target})",
                "ACOS" => $"Math.Acos({target})",
                "ATAN" => $"Math.Atan({target})",
                "ATAN2" => $"Math.Atan2({target}, {Conv(0)})",

                "SIN_DEG" => $"double.SinPi({target} / 180d)",
                "COS_DEG" => $"double.CosPi({target} / 180d)",
                "TAN_DEG" => $"double.TanPi({target} / 180d)",
                "ASIN_DEG" => $"(double.AsinPi({target}) * 180d)",
                "ACOS_DEG" => $"(double.AcosPi({target}) * 180d)",
                "ATAN_DEG" => $"(double.AtanPi({target}) * 180d)",
                "ATAN2_DEG" => $"(double.Atan2Pi({target}, {Conv(0)}) * 180d)",

                "MIN" or "MAX" => FoldMinMax(method, target,
                    Enumerable.Range(0, mathExpr.Arguments.Count).Select(i => Conv(i))),
                "ROUND" => $"globals.LotRound({target}, {NullArg()})",
                "POW" => $"Math.Pow({target}, {Conv(0)})",
                "CLAMP" => $"globals.LotClamp({target}, {Conv(0)}, {Conv(1)})",

                _ => throw new Exception($"Unsupported math method: {mathExpr.Method}")
            };

            return result;
        }

        /// <summary>
        /// Left fold over the arguments. With no further arguments the first value is returned on
        /// its own, so MIN(x) yields just x. Any method string other than "MIN" folds with
        /// Math.Max.
        /// </summary>
        private static string FoldMinMax(string method, string first, IEnumerable<string> rest)
        {
            string fn = method == "MIN" ? "Math.Min" : "Math.Max";
            // MIN(a, b, c) → Math.Min(Math.Min(a, b), c)
            string expr = first;
            foreach (var arg in rest) expr = $"{fn}({expr}, {arg})";
            return expr;
        }

        /// <summary>
        /// The result is typed STRING, and the source expression is passed unchanged to
        /// `LotTimestampFrom`.
        /// </summary>
        private string GenerateTimestampFromExpression(TimestampFromExpression expr)
        {
            expr.Acumulator.Type = ExpressionVarHolder.KeywordType.STRING;
            string source = Generate(expr.Source, int.MaxValue);
            return "globals.LotTimestampFrom(" + source + ")";
        }

        /// <summary>
        /// Component getters (YEAR…DAY_OF_YEAR) and TO_INT are typed INT. Every other method,
        /// including ADD, SUBTRACT and TRUNCATE, is typed STRING. Unsupported names reach the
        /// second switch and throw.
        /// </summary>
        private string GenerateDatetimeMethodExpression(DatetimeMethodExpression expr)
        {
            string method = expr.Method.ToUpperInvariant();
            string target = Generate(expr.Target, int.MaxValue);
            expr.Acumulator.Type = method switch
            {
                "YEAR" or "HOUR" or "MONTH" or "DAY" or "MINUTE" or "SECOND"
                    or "DAY_OF_WEEK" or "DAY_OF_YEAR" or "TO_INT" => ExpressionVarHolder.KeywordType.INT,
                _ => ExpressionVarHolder.KeywordType.STRING
            };

            // Component getters pass the upper-cased method name as a string to
            // `LotDatetimeProperty` and convert its result with Convert.ToInt32. FORMAT, ADD and
            // SUBTRACT read Arguments[0], and `Unit` is placed inside quotes as written.
            return method switch
            {
                "YEAR" or "HOUR" or "MONTH" or "DAY" or "MINUTE" or "SECOND"
                    or "DAY_OF_WEEK" or "DAY_OF_YEAR" => $"System.Convert.ToInt32(globals.LotDatetimeProperty({target}, \"{method}\"))",
                "FORMAT" => $"globals.LotDatetimeFormat({target}, {Generate(expr.Arguments[0], int.MaxValue)})",
                "TO_STRING" => $"globals.LotDatetimeToString({target})",
                "TO_INT" => $"globals.LotDatetimeToInt({target})",
                "ADD" => $"globals.LotDatetimeAdd({target}, {Generate(expr.Arguments[0], int.MaxValue)}, \"{expr.Unit}\")",
                "SUBTRACT" => $"globals.LotDatetimeSubtract({target}, {Generate(expr.Arguments[0], int.MaxValue)}, \"{expr.Unit}\")",
                "TRUNCATE" => $"globals.LotDatetimeTruncate({target}, \"{expr.Unit}\")",
                _ => throw new Exception($"Unsupported datetime method: {expr.Method}")
            };
        }

        /// <summary>
        /// Recurses only through NOT, AND and OR. Any other node, such as a comparison, ends the
        /// search with false even when an operand holds an untyped topic read. For example, NOT (a
        /// AND b) checks both a and b.
        /// </summary>
        private static bool ContainsUntypedTopicRead(ASTNode node)
        {
            if (IsUntypedTopicRead(node, out _)) return true;

            if (node is UnaryOperationExpression unary && unary.Operator == TokenType.NOT)
                return ContainsUntypedTopicRead(unary.Operand);

            if (node is BinaryExpression binary)
            {
                if (binary.Operator == TokenType.AND || binary.Operator == TokenType.OR)
                    return ContainsUntypedTopicRead(binary.Left) || ContainsUntypedTopicRead(binary.Right);
            }

            return false;
        }

        /// <summary>
        /// For the conditions status = "o'k", n &gt; 3 and id = x, the emitted code is "status =
        /// 'o''k' AND n &gt; 3 AND id = " + globals.SqlLiteral(x). The model and route names are
        /// placed inside quotes as written.
        /// </summary>
        private string GenerateGetModelExpression(GetModelExpression getModelExpr)
        {
            string modelName = getModelExpr.ModelName;
            string route = getModelExpr.RouteName;

            // WHERE conditions: literal string conditions are quoted with doubled single quotes;
            // literal numbers become plain SQL text; everything else goes through globals.SqlLiteral.
            // Runs of literal SQL text are coalesced into one piece.
            var pieces = new List<(bool Literal, string Text)>(); // Literal=false => code expression

            // Merges with the previous piece when that piece is literal text, so neighbouring
            // literals never become separate concatenation operands.
            void AddText(string text)
            {
                if (pieces.Count > 0 && pieces[pieces.Count - 1].Literal)
                    pieces[pieces.Count - 1] = (true, pieces[pieces.Count - 1].Text + text);
                else
                    pieces.Add((true, text));
            }

            for (int i = 0; i < getModelExpr.Conditions.Count; i++)
            {
                var condition = getModelExpr.Conditions[i];
                // " AND " is put only before the second and later conditions, and the operator
                // text comes from GetOperatorSymbol.
                AddText($"{(i > 0 ? " AND " : "")}{condition.FieldName} {GetOperatorSymbol(condition.Operator)} ");

                if (condition.Value is LiteralExpression { Value: { Type: TokenType.STRING } literal })
                {
                    // The LOT quoting is removed first, then each single quote is doubled to form
                    // a SQL string literal.
                    string unquoted = UnquoteLotString(literal.Value);
                    AddText("'" + unquoted.Replace("'", "''") + "'");
                }
                else if (condition.Value is LiteralExpression { Value: { Type: TokenType.NUMBER } numberLiteral })
                {
                    // The number token's text is used as written in the SQL.
                    AddText(numberLiteral.Value);
                }
                else
                {
                    pieces.Add((false, $"globals.SqlLiteral({Generate(condition.Value, int.MaxValue)})"));
                }
            }

            string sqlWhereArg;
            // No conditions produce an empty C# string literal as the WHERE argument.
            if (pieces.Count == 0)
            {
                sqlWhereArg = "\"\"";
            }
            else
            {
                // Literal pieces are turned into escaped C# string literals, so quotes and
                // backslashes in the SQL text still compile. Code pieces are joined as they are.
                string concatenation = string.Join(" + ", pieces.Select(
                    p => p.Literal ? SymbolDisplay.FormatLiteral(p.Text, quote: true) : p.Text));
                sqlWhereArg = concatenation;
            }

            return $"globals.GetModelData(\"{modelName}\", \"{route}\", {sqlWhereArg})";
        }

        /// <summary>
        /// Strip surrounding double quotes and resolve backslash escapes on a LOT string token.
        /// </summary>
        private static string UnquoteLotString(string token)
        {
            // Quotes are stripped only when the token both starts and ends with a double quote;
            // any other token, including one shorter than 2 characters, is used whole.
            string inner = token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"'
                ? token.Substring(1, token.Length - 2)
                : token;
            // Each backslash and the character after it become just that character: \" gives ", \\
            // gives \, and \n gives a plain n, not a newline. Because '.' does not match a
            // newline, a backslash right before a newline is kept.
            return Regex.Replace(inner, @"\\(.)", "$1");
        }

        /// <summary>
        /// Returns C# default-value source text; time strings share the string default and both
        /// time-double kinds share 0.0. Any other type throws.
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
                KeywordType.TIME_STRING => "\"\"",
                KeywordType.TIME_DOUBLE_SECONDS => "0.0",
                KeywordType.TIME_DOUBLE_MILISECONDS => "0.0",
                _ => throw new Exception($"Unsupported type: {type}")
            };
        }

        /// <summary>
        /// Returns the topic up to and including its last slash: "a/b/+/c" gives "a/b/+/". Returns
        /// null for non-string nodes or when the only slash is at index 0 or there is none. Trim
        /// removes every leading and trailing quote.
        /// </summary>
        private string ExtractTopicPattern(ASTNode topicNode)
        {
            if (topicNode is LiteralExpression literal && literal.Value.Type == TokenType.STRING)
            {
                string topic = literal.Value.Value.Trim('"');

                int lastSlash = topic.LastIndexOf('/');
                if (lastSlash > 0)
                {
                    return topic.Substring(0, lastSlash + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Precondition: keepStatements is non-empty and its first topic has a usable prefix;
        /// otherwise the indexing or `.Length` below throws. Every statement reuses the first
        /// statement's base pattern, and only the suffixes differ.
        /// </summary>
        private string GenerateOptimizedKeepStatements(List<PublishStatement> keepStatements)
        {
            var sb = new StringBuilder();

            string baseTopicPattern = ExtractTopicPattern(keepStatements[0].Topic);
            string baseTopicCode = "globals.ResolveWildcardTopic(\"" + baseTopicPattern +
                                  "\", globals.TriggeredTopicSchema, globals.TriggeredTopic)";

            // The wildcard resolution is emitted once through the expression cache and stored in
            // `baseTopic` for all the publishes that follow.
            string cachedBaseTopic = GetOrCreateCachedExpression(baseTopicCode, "ResolveWildcardTopic");
            sb.AppendLine($"string baseTopic = {cachedBaseTopic};");

            // Initial builder size only; for example, the prefix "plant/line/" (11 chars) gives
            // 21. The builder grows when a suffix is longer.
            int estimatedCapacity = baseTopicPattern.Length + 10;
            sb.AppendLine($"var topicBuilder = new System.Text.StringBuilder({estimatedCapacity});");
            sb.AppendLine("topicBuilder.Append(baseTopic);");
            // value and topic are declared once and reassigned for each statement, so the emitted
            // block never declares the same name twice.
            sb.AppendLine("string value;");
            sb.AppendLine("string topic;");

            foreach (var stmt in keepStatements)
            {
                string topicSuffix = GetTopicSuffix(stmt.Topic);
                string jsonKey = ExtractJsonKey(stmt.Message);

                sb.AppendLine($"// {topicSuffix}");
                // Cutting the builder back to the base length drops the previous statement's
                // suffix before the next one is appended.
                sb.AppendLine("topicBuilder.Length = baseTopic.Length;");
                sb.AppendLine($"topicBuilder.Append(\"{topicSuffix}\");");
                sb.AppendLine("topic = topicBuilder.ToString();");
                // Each published value is the payload's value at the key from ExtractJsonKey, read
                // from `payload_event` as text.
                sb.AppendLine($"value = globals.GetJsonKeyValue(payload_event.ToString(), \"{jsonKey}\");");
                sb.AppendLine("globals.PublishAsync(topic, value, clientId, false, 0, false);");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the text after the last slash ("a/b/temp" gives "temp"), or "unknown" when there
        /// is no slash after index 0 or the node is not a string literal.
        /// </summary>
        private string GetTopicSuffix(ASTNode topicNode)
        {
            if (topicNode is LiteralExpression literal && literal.Value.Type == TokenType.STRING)
            {
                string topic = literal.Value.Value.Trim('"');

                int lastSlash = topic.LastIndexOf('/');
                if (lastSlash > 0)
                {
                    return topic.Substring(lastSlash + 1);
                }
            }

            return "unknown";
        }

        /// <summary>
        /// Only a JSON key expression with a literal path gives its real key. A computed path gives
        /// the placeholder "dynamic_key", and any other node gives "unknown".
        /// </summary>
        private string ExtractJsonKey(ASTNode messageNode)
        {
            if (messageNode is JsonKeyExpression jsonKeyExpr)
            {
                if (jsonKeyExpr.JsonPathNode is LiteralExpression)
                {
                    return jsonKeyExpr.JsonPath;
                }
                return "dynamic_key";
            }

            return "unknown";
        }

        /// <summary>
        /// Flattens a PLUS chain left to right. String literals are emitted as generated, and every
        /// other operand is wrapped in ConcatString. For example, "a" + x + 1 becomes
        /// string.Concat("a", globals.ConcatString(x), globals.ConcatString(1)). binExpr must
        /// itself be a PLUS node; otherwise there is only one part and parts[1] throws.
        /// </summary>
        private string OptimizeStringConcatenation(BinaryExpression binExpr,
            string leftCode, string rightCode,
            ExpressionVarHolder.KeywordType leftType, ExpressionVarHolder.KeywordType rightType)
        {
            void ExtractStringParts(ASTNode node, List<string> parts)
            {
                if (node is BinaryExpression leftBin && leftBin.Operator == TokenType.PLUS)
                {
                    ExtractStringParts(leftBin.Left, parts);
                    ExtractStringParts(leftBin.Right, parts);
                }
                else
                {
                    string generated = Generate(node, int.MaxValue);
                    parts.Add(node is LiteralExpression { Value: { Type: TokenType.STRING } }
                        ? generated
                        : $"globals.ConcatString({generated})");
                }
            }

            var parts = new List<string>();
            ExtractStringParts(binExpr, parts);

            // Three or more parts become one string.Concat call, and exactly two become a plain +
            // expression.
            if (parts.Count > 2)
            {
                string concatArgs = string.Join(", ", parts);
                return $"string.Concat({concatArgs})";
            }
            else
            {
                return parts[0] + " + " + parts[1];
            }
        }

        /// <summary>
        /// The action is found by exact, case-sensitive name among callable actions. Each declared
        /// input must be a key in args, but extra keys are not rejected. Argument keys then become
        /// case-insensitive, so keys that differ only in case make ToDictionary throw.
        /// </summary>
        public string GenerateVisuCallableInvocation(string actionName, Dictionary<string, object> args)
        {
            var callableAction = TalroTix.Actions.ActionHandler.SnapshotActions()
                .FirstOrDefault(a => a.Name == actionName && a.IsCallable);
            
            if (callableAction == null)
            {
                throw new Exception($"Callable action '{actionName}' not found.");
            }

            foreach (var param in callableAction.Inputs)
            {
                if (!args.ContainsKey(param.Name))
                {
                    throw new Exception($"Missing required argument '{param.Name}' when invoking action '{actionName}'.");
                }
            }

            // Clears the per-run caches and variable sets so names and types from an earlier
            // generation cannot affect this one.
            ResetCache();
            localVariables.Clear();
            variableTypes.Clear();
            arrayElementTypes.Clear();
            nullClearedVariables.Clear();
            onErrorNullableReturnVars.Clear();
            onErrorNullableLongReturnVars.Clear();
            declaredVariables.Clear();

            var callStmt = new CallActionStatement
            {
                ActionName = actionName,
                Arguments = args.ToDictionary(
                    kvp => kvp.Key,
                    kvp => ObjectToArgumentNode(kvp.Value),
                    StringComparer.OrdinalIgnoreCase)
            };

            var sb = new StringBuilder();
            
            // Declares the locals the emitted call runs alongside. For action "Start", ActionName
            // is "VisuInvoke_Start" and clientId is "AC_VisuInvoke_Start".
            sb.AppendLine($"string resolvedBaseTopic = string.Empty;");
            sb.AppendLine($"string ActionName = \"VisuInvoke_{actionName}\";");
            sb.AppendLine($"string clientId = \"AC_\" + ActionName;");
            sb.AppendLine($"string clientid_event = globals.ClientId ?? \"\";");
            
            sb.AppendLine(GenerateCallActionStatement(callStmt));
            
            return sb.ToString();
        }

        /// <summary>
        /// Numbers become NUMBER tokens written in invariant culture, so 1.5 never becomes "1,5".
        /// NaN or infinite double and float values become string literals instead. JSON and
        /// Newtonsoft string values pass their text, other JSON values become compact JSON text,
        /// and any other object is serialized. The finite guards must stay before their fallback
        /// arms.
        /// </summary>
        internal static ASTNode ObjectToArgumentNode(object value)
        {
            return value switch
            {
                null => new CSharpLiteralNode { Code = "(string)null", Type = ExpressionVarHolder.KeywordType.STRING },
                bool b => BoolLiteral(b),
                int i => NumberLiteral(i.ToString(CultureInfo.InvariantCulture)),
                long l => NumberLiteral(l.ToString(CultureInfo.InvariantCulture)),
                decimal m => NumberLiteral(m.ToString(CultureInfo.InvariantCulture)),
                double d when double.IsFinite(d) => NumberLiteral(d.ToString(CultureInfo.InvariantCulture)),
                double d => StringLiteral(d.ToString(CultureInfo.InvariantCulture)),
                float f when float.IsFinite(f) => NumberLiteral(f.ToString(CultureInfo.InvariantCulture)),
                float f => StringLiteral(f.ToString(CultureInfo.InvariantCulture)),
                string s => StringLiteral(s),
                System.Text.Json.JsonElement je => JsonElementToArgumentNode(je),
                System.Text.Json.JsonDocument jd => JsonElementToArgumentNode(jd.RootElement),
                System.Text.Json.Nodes.JsonNode jn => StringLiteral(jn.ToJsonString(VisuArgumentJsonOptions)),
                Newtonsoft.Json.Linq.JToken jt when jt.Type == Newtonsoft.Json.Linq.JTokenType.String =>
                    StringLiteral((string)jt ?? string.Empty),
                Newtonsoft.Json.Linq.JToken jt => StringLiteral(jt.ToString(Newtonsoft.Json.Formatting.None)),
                _ => StringLiteral(JsonSerializer.Serialize(value, VisuArgumentJsonOptions))
            };
        }

        /// <summary>
        /// A number is first tried as Int64 so integers keep exact integral text. Otherwise a
        /// finite double is used, and failing that the raw JSON text is passed as a string. Objects
        /// and arrays reach the default case and are passed as their raw JSON text.
        /// </summary>
        private static ASTNode JsonElementToArgumentNode(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return StringLiteral(element.GetString() ?? string.Empty);
                case JsonValueKind.True:
                    return BoolLiteral(true);
                case JsonValueKind.False:
                    return BoolLiteral(false);
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return ObjectToArgumentNode(null);
                case JsonValueKind.Number:
                {
                    if (element.TryGetInt64(out long lng))
                        return NumberLiteral(lng.ToString(CultureInfo.InvariantCulture));
                    if (element.TryGetDouble(out double dbl) && double.IsFinite(dbl))
                        return NumberLiteral(dbl.ToString(CultureInfo.InvariantCulture));
                    return StringLiteral(element.GetRawText());
                }
                default:
                    return StringLiteral(element.GetRawText());
            }
        }

        private static LiteralExpression BoolLiteral(bool b) => new()
        {
            Value = new Token(b ? TokenType.TRUE : TokenType.FALSE, b ? "true" : "false")
        };

        private static LiteralExpression NumberLiteral(string text) => new()
        {
            Value = new Token(TokenType.NUMBER, text)
        };

        /// <summary>
        /// The string is pre-escaped as C# code, so it is never parsed again as a LOT string token.
        /// </summary>
        private static CSharpLiteralNode StringLiteral(string text) => new()
        {
            Code = SymbolDisplay.FormatLiteral(text, quote: true),
            Type = ExpressionVarHolder.KeywordType.STRING,
        };

        /// <summary>
        /// An empty or null path gives an empty array. Otherwise each segment adds its key and then
        /// its indices: key "a" with indices [0, 2] gives "a", 0, 2.
        /// </summary>
        private static string EmitJsonPathStepsArray(List<JsonPathSegment> path)
        {
            var parts = FlattenJsonPathSteps(path);
            if (parts.Count == 0)
                return "System.Array.Empty<object>()";
            return "new object[] { " + string.Join(", ", parts) + " }";
        }

        /// <summary>
        /// Same steps as an argument list. An empty path gives "", so the caller's argument list
        /// stays well-formed.
        /// </summary>
        private static string EmitJsonPathStepsArgs(List<JsonPathSegment> path)
        {
            var parts = FlattenJsonPathSteps(path);
            return parts.Count == 0 ? "" : string.Join(", ", parts);
        }

        /// <summary>
        /// A null key becomes an empty-string step. Indices are read without a null check, so each
        /// segment needs a non-null Indices list here.
        /// </summary>
        private static List<string> FlattenJsonPathSteps(List<JsonPathSegment> path)
        {
            var list = new List<string>();
            if (path == null) return list;
            foreach (var seg in path)
            {
                list.Add("\"" + EscapeCSharpString(seg.Key ?? string.Empty) + "\"");
                foreach (int idx in seg.Indices)
                    list.Add(idx.ToString(CultureInfo.InvariantCulture));
            }
            return list;
        }

        /// <summary>
        /// For asType "INT" and where "x" the message is NULL cannot be converted AS INT (x),
        /// returned as a quoted and escaped C# literal.
        /// </summary>
        private static string EmitNullAsContext(string asType, string where = null)
        {
            var context = string.IsNullOrEmpty(where)
                ? $"NULL cannot be converted AS {asType}"
                : $"NULL cannot be converted AS {asType} ({where})";
            return "\"" + EscapeCSharpString(context) + "\"";
        }

        /// <summary>
        /// Only a plain variable reference whose quote-trimmed name is in onErrorNullableReturnVars
        /// gets wrapped. Membership in the long set wins over the type, DOUBLE and both time-double
        /// kinds use the double conversion, BOOL uses ConvertToBool, and every other type uses the
        /// int conversion.
        /// </summary>
        private string MaybeUnwrapOnErrorNullableReturn(ASTNode node, string code, KeywordType type, string nullMathArg)
        {
            if (!(node is VariableExpression ve))
                return code;
            var name = ve.Name?.Trim('"') ?? "";
            if (string.IsNullOrEmpty(name) || !onErrorNullableReturnVars.Contains(name))
                return code;

            if (onErrorNullableLongReturnVars.Contains(name))
                return $"globals.ConvertOnErrorReturnToInt64({code}, {nullMathArg})";

            switch (type)
            {
                case KeywordType.DOUBLE:
                case KeywordType.TIME_DOUBLE_SECONDS:
                case KeywordType.TIME_DOUBLE_MILISECONDS:
                    return $"globals.ConvertOnErrorReturnToDouble({code}, {nullMathArg})";
                case KeywordType.BOOL:
                    return $"globals.ConvertToBool({code}, {nullMathArg})";
                default:
                    return $"globals.ConvertOnErrorReturnToInt({code}, {nullMathArg})";
            }
        }

        private static string EmitConcatToString(string code)
            => $"globals.ConcatString({code})";

        private static string EmitNullMathContext()
            => "\"" + EscapeCSharpString("NULL used in math") + "\"";

        /// <summary>
        /// Human-readable summary of a <c>GET JSON …</c> source.
        /// </summary>
        private static string FormatGetJsonKeyDisplay(string jsonPathCode)
        {
            // Only a quoted literal with no backslash shows its text: "temp" gives GET JSON temp.
            // Computed or escaped paths give just GET JSON.
            var trimmed = (jsonPathCode ?? string.Empty).Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"' && trimmed.IndexOf('\\') < 0)
                return $"GET JSON {trimmed[1..^1]}";
            return "GET JSON";
        }

        /// <summary>
        /// Short description of a JSON member path: the receiver (variable name, <c>{VAR}</c>,
        /// <c>PAYLOAD</c>, <c>(…)</c> or <c>.JSON</c>) followed by each key and index.
        /// </summary>
        private static string FormatJsonMemberPathDisplay(JsonMemberExpression jsonMem)
        {
            // Any exception while building the text falls back to ".JSON", so producing an error
            // description never throws by itself.
            try
            {
                var path = jsonMem.Path;
                if (path == null || path.Count == 0)
                    return ".JSON";

                string root;
                if (!jsonMem.IsShortForm)
                    root = ".JSON";
                else if (jsonMem.Source is PayloadExpression)
                    root = "PAYLOAD";
                else if (jsonMem.Source is VariableExpression vex && vex.Braced)
                    root = "{" + vex.Name + "}";
                else if (jsonMem.Source is VariableExpression vex2)
                    root = vex2.Name ?? "";
                else
                    root = "(…)";

                // A key adds ".key" and each index adds "[n]". For example, the short form on a
                // payload with keys a and b and index 1 on a gives PAYLOAD.a[1].b.
                var sb = new StringBuilder(root);
                foreach (var seg in path)
                {
                    if (!string.IsNullOrEmpty(seg.Key))
                        sb.Append('.').Append(seg.Key);
                    if (seg.Indices != null)
                    {
                        foreach (int idx in seg.Indices)
                            sb.Append('[').Append(idx).Append(']');
                    }
                }
                return sb.ToString();
            }
            catch
            {
                return ".JSON";
            }
        }

        /// <summary>
        /// Escapes only backslash and double quote. Backslashes are handled first so the
        /// backslashes added for quotes are not doubled. Null gives "".
        /// </summary>
        private static string EscapeCSharpString(string s)
            => (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        /// <summary>
        /// Cleared together with the other per-run sets at the start of each visu invocation.
        /// </summary>
        private HashSet<string> declaredVariables = new HashSet<string>();

        private readonly Stack<(LoopGenKind Kind, string Token)> _loopGenStack
            = new Stack<(LoopGenKind Kind, string Token)>();

        private HashSet<string> localVariables = new HashSet<string>();


        /// <summary>
        /// LOT type by variable name, using the default comparer, so lookups are case-sensitive.
        /// </summary>
        private Dictionary<string, KeywordType> variableTypes = new Dictionary<string, KeywordType>();

        // Element type of each array variable declared in this generation run.
        private readonly Dictionary<string, KeywordType> arrayElementTypes = new Dictionary<string, KeywordType>();

      
        /// <summary>
        /// Case-insensitive, unlike the ordinal sets below, so "X" and "x" count as the same
        /// variable here.
        /// </summary>
        private HashSet<string> nullClearedVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A variable name in this set makes MaybeUnwrapOnErrorNullableReturn wrap reads of that
        /// variable in an on-error conversion.
        /// </summary>
        private HashSet<string> onErrorNullableReturnVars = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Names here take the Int64 on-error conversion whatever their type, but only if they are
        /// also in onErrorNullableReturnVars.
        /// </summary>
        private HashSet<string> onErrorNullableLongReturnVars = new HashSet<string>(StringComparer.Ordinal);

        private HashSet<string> activeLongHoistNames = new HashSet<string>(StringComparer.Ordinal);

        private Dictionary<string, string> expressionCache = new Dictionary<string, string>();

        private string _currentErrorSourceTag = "";

        private Dictionary<string, TalroTix.LOT.ModelProvider.ModelField> variableFields
            = new Dictionary<string, TalroTix.LOT.ModelProvider.ModelField>();

        
        // Track assigned variables for hoisting
        private HashSet<string> assignedVariables = new HashSet<string>();

        // Cacheable functions that can be memoized
        private static readonly HashSet<string> CacheableFunctions = new HashSet<string>
        {
            "GetTopicPosition",
            "GetFormattedTimestamp",
            "GetFormattedTimestampUNIX",
            "ResolveWildcardTopic"
        };

        /// <summary>
        /// Relaxed escaping leaves characters such as &lt;, &gt; and &amp; and non-ASCII text
        /// unescaped in JSON produced for visu arguments.
        /// </summary>
        private static readonly JsonSerializerOptions VisuArgumentJsonOptions = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }
}
