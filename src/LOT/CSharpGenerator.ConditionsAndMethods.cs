/*
 * Turns parsed LOT expression nodes into C# source text. It covers conditions built around untyped
 * GET TOPIC reads, string and array method calls, indexed and element reads, and the small
 * type-inference helpers those paths consult. Each method call writes its result type onto the
 * node's Acumulator, so later operator typing sees what the call produces. Array element types are
 * remembered per variable in arrayElementTypes, keyed by the prev_<name>_value form. An assignment
 * must pass through TrackArrayElementType before element reads from that variable can unwrap to
 * DOUBLE or STRING. The emitted code relies on helpers on a globals object for conversion, JSON
 * access and collection work.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
        /// <summary>
        /// Generate nested processing for subfields of array items (e.g., Jobs[].Components[])
        /// </summary>
        private string GenerateNestedArraySubfields(ModelProvider.ModelField arrayField, IModelContainer container, string parentPath, string itemDictVar, string parentTopicLiteral, int level, ModelProvider.ModelTypeBehaviour behaviour = ModelProvider.ModelTypeBehaviour.Collapsed)
        {
            // The level is raised before delegating, so the subfields are generated one level
            // deeper than the array field that holds them.
            level++;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"// Now handle subfields for array item '{arrayField.Name}'");
            // Passes every subfield of the array field to ProcessNestedFields, with itemDictVar as
            // the dictionary variable the emitted subfield code reads from.
            sb.AppendLine(ProcessNestedFields(arrayField.Fields.Values, container, parentPath, itemDictVar, parentTopicLiteral, level, behaviour));
            return sb.ToString();
        }

        /// <summary>
        /// Emits a declaration of prev_&lt;fieldVar&gt;_value that holds the value stored under
        /// fieldKey in the dictionary named fieldDict, typed by the field's SpecificType. A missing
        /// key, a null entry or a failed TryParse leaves the default of 0, false or null. For
        /// example, a DOUBLE field with fieldVar temp, fieldDict d and key Temp emits "double
        /// prev_temp_value = 0;" followed by a guarded parse of d["Temp"].
        /// </summary>
        private string GeneratePrevValueVar(ModelProvider.ModelField field, string fieldDict, string fieldKey, string fieldVar)
        {
            StringBuilder sb = new StringBuilder();

            // Use double for numeric types to support fractional values, INT only for true integers
            if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.DOUBLE ||
                field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS ||
                field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS)
            {
                sb.AppendLine($"double prev_{fieldVar}_value = 0;");
                sb.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                sb.AppendLine("{");
                // The stored value is turned into text with the invariant culture and parsed back
                // with NumberStyles.Float. That way 21.5 or "1e3" reads the same on any machine
                // culture.
                sb.AppendLine($"    double.TryParse(System.Convert.ToString({fieldDict}[\"{fieldKey}\"], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out prev_{fieldVar}_value);");
                sb.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.INT)
            {
                sb.AppendLine($"int prev_{fieldVar}_value = 0;");
                sb.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                sb.AppendLine("{");
                // The int parse works on the value's text. A stored fractional value such as "2.5"
                // does not parse, and the variable stays 0.
                sb.AppendLine($"    int.TryParse({fieldDict}[\"{fieldKey}\"].ToString(), out prev_{fieldVar}_value);");
                sb.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.BOOL)
            {
                sb.AppendLine($"bool prev_{fieldVar}_value = false;");
                sb.AppendLine($"if ({fieldDict}.ContainsKey(\"{fieldKey}\") && {fieldDict}[\"{fieldKey}\"] != null)");
                sb.AppendLine("{");
                // bool.TryParse accepts "True" or "false" in any letter case. Any other text
                // leaves false.
                sb.AppendLine($"    bool.TryParse({fieldDict}[\"{fieldKey}\"].ToString(), out prev_{fieldVar}_value);");
                sb.AppendLine("}");
            }
            else if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.STRING ||
                     field.SpecificType.Type == ExpressionVarHolder.KeywordType.TIME_STRING)
            {
                // For text fields, both a missing key and a null entry give null. The ?. stops
                // ToString from running on null.
                sb.AppendLine($"string prev_{fieldVar}_value = {fieldDict}.ContainsKey(\"{fieldKey}\") ? {fieldDict}[\"{fieldKey}\"]?.ToString() : null;");
            }
            else
            {
                // Any other type, such as OBJECT or ARRAY, keeps the stored object as it is, with
                // no conversion.
                sb.AppendLine($"object prev_{fieldVar}_value = {fieldDict}.ContainsKey(\"{fieldKey}\") ? {fieldDict}[\"{fieldKey}\"] : null;");
            }

            return sb.ToString();
        }

        /// <summary>
        /// With quote set to true, FormatLiteral adds the surrounding double quotes and escapes the
        /// content. The text He said "hi" comes back as "He said \"hi\"".
        /// </summary>
        private string FormatMessageForCSharp(string message)
        {
            // Escape the message as a C# string literal, quotes included
            return Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(message, true);
        }

        /// <summary>
        /// Maps operator tokens to C# operator text. Both EQUALS and EQUALS_EQUALS become ==, so a
        /// single = in a LOT expression compares values. NOTHING maps to an empty string, and any
        /// other token throws.
        /// </summary>
        public string GetOperatorSymbol(TokenType type)
        {
            return type switch
            {
                TokenType.PLUS => "+",
                TokenType.MINUS => "-",
                TokenType.MULTIPLY => "*",
                TokenType.PERCENTAGE => "%",
                TokenType.DIVIDE => "/",

                TokenType.EQUALS_EQUALS => "==",
                TokenType.EQUALS => "==",
                TokenType.NOT_EQUALS => "!=",
                TokenType.GREATER_THAN => ">",
                TokenType.LOWER_THAN => "<",
                TokenType.GREATER_THAN_OR_EQUAL => ">=",
                TokenType.LOWER_THAN_OR_EQUAL => "<=",

                TokenType.AND => "&&",
                TokenType.OR => "||",
                TokenType.NOT => "!",
                TokenType.NOTHING => "",

                _ => throw new Exception($"Unsupported operator {type}.")
            };
        }

        /// <summary>
        /// Both equality spellings count, along with != and the four ordering operators.
        /// InferBinaryResultType gives all of these a BOOL result.
        /// </summary>
        private bool IsComparisonOperator(TokenType operatorType)
        {
            return operatorType == TokenType.EQUALS || operatorType == TokenType.EQUALS_EQUALS ||
                   operatorType == TokenType.NOT_EQUALS || operatorType == TokenType.GREATER_THAN ||
                   operatorType == TokenType.LOWER_THAN || operatorType == TokenType.GREATER_THAN_OR_EQUAL ||
                   operatorType == TokenType.LOWER_THAN_OR_EQUAL;
        }

        /// <summary>
        /// PERCENTAGE is treated as arithmetic and maps to the C# % operator in GetOperatorSymbol.
        /// </summary>
        private bool IsArithmeticOperator(TokenType operatorType)
        {
            return operatorType == TokenType.PLUS || operatorType == TokenType.MINUS ||
                   operatorType == TokenType.MULTIPLY || operatorType == TokenType.PERCENTAGE ||
                   operatorType == TokenType.DIVIDE;
        }

        /// <summary>
        /// Only AND and OR count here. NOT is unary and never reaches binary result typing through
        /// this check.
        /// </summary>
        private bool IsLogicalOperator(TokenType operatorType)
        {
            return operatorType == TokenType.AND || operatorType == TokenType.OR;
        }

        /// <summary>
        /// The two time-double kinds count as numeric, while TIME_STRING does not.
        /// </summary>
        private bool IsNumericType(ExpressionVarHolder.KeywordType type)
        {
            return type == ExpressionVarHolder.KeywordType.INT ||
                   type == ExpressionVarHolder.KeywordType.DOUBLE ||
                   type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS ||
                   type == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS;
        }

        /// <summary>
        /// A node counts only when both its isNull flag is set and its token type is NULL. A
        /// literal with just one of these is not a LOT null.
        /// </summary>
        private static bool IsLotNullLiteral(ASTNode node)
        {
            return node is LiteralExpression { isNull: true, Value.Type: TokenType.NULL };
        }

        private static bool IsEmptyLiteral(ASTNode node)
        {
            return node is LiteralExpression { isEmpty: true };
        }

        /// <summary>
        /// None and OBJECT are the two types that hoist typing treats as not yet known.
        /// </summary>
        private static bool IsHoistUnknownType(ExpressionVarHolder.KeywordType type)
        {
            return type == ExpressionVarHolder.KeywordType.None || type == ExpressionVarHolder.KeywordType.OBJECT;
        }

        /// <summary>
        /// Decides whether a variable was cleared to null, by looking up both its bare name (quotes
        /// stripped) and its prev_&lt;name&gt;_value form in nullClearedVariables. For example, x
        /// counts as cleared if the set holds "x" or "prev_x_value". Any node that is not a named
        /// variable returns false.
        /// </summary>
        private bool IsNullClearedVariable(ASTNode node)
        {
            if (node is not VariableExpression variable || string.IsNullOrEmpty(variable.Name))
            {
                return false;
            }

            string bareName = variable.Name.Trim('"');
            if (nullClearedVariables.Contains(bareName))
            {
                return true;
            }

            if (nullClearedVariables.Contains($"prev_{bareName}_value"))
            {
                return true;
            }

            if (bareName.StartsWith("prev_", StringComparison.Ordinal) &&
                bareName.EndsWith("_value", StringComparison.Ordinal))
            {
                return nullClearedVariables.Contains(bareName);
            }

            return nullClearedVariables.Contains($"prev_{bareName}_value");
        }

        /// <summary>
        /// NOT accepts an operand of unknown type (None) so it can be coerced at runtime. It also
        /// accepts an OBJECT operand, but only when that operand is a variable that was cleared to
        /// null.
        /// </summary>
        private bool IsUnaryNotCoerceOperand(ASTNode node, ExpressionVarHolder.KeywordType inferred)
        {
            return inferred == ExpressionVarHolder.KeywordType.None ||
                   (inferred == ExpressionVarHolder.KeywordType.OBJECT && IsNullClearedVariable(node));
        }

        /// <summary>
        /// Decides whether an unknown side may take a default from a concrete known side. A None
        /// unknown always qualifies. An OBJECT unknown qualifies only against INT, DOUBLE, BOOL or
        /// a time double, so OBJECT against STRING returns false.
        /// </summary>
        private static bool CanSmartDefaultUnknown(
            ExpressionVarHolder.KeywordType unknown,
            ExpressionVarHolder.KeywordType known)
        {
            // A known side that is itself None or OBJECT gives nothing to default from.
            if (IsHoistUnknownType(known) || known == ExpressionVarHolder.KeywordType.OBJECT)
            {
                return false;
            }

            if (unknown == ExpressionVarHolder.KeywordType.None)
            {
                return true;
            }

            return unknown == ExpressionVarHolder.KeywordType.OBJECT &&
                   (known == ExpressionVarHolder.KeywordType.INT ||
                    known == ExpressionVarHolder.KeywordType.DOUBLE ||
                    known == ExpressionVarHolder.KeywordType.BOOL ||
                    known == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS ||
                    known == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first match wins. Comparisons and logical
        /// operators give BOOL. Then PLUS with any text side gives STRING. Then arithmetic widens
        /// to DOUBLE, stays INT for INT with INT, or adopts the numeric side when the other side is
        /// unknown. For example, None * INT gives INT, while INT - TIME_DOUBLE_SECONDS gives
        /// DOUBLE.
        /// </summary>
        private ExpressionVarHolder.KeywordType InferBinaryResultType(
            TokenType op,
            ExpressionVarHolder.KeywordType leftType,
            ExpressionVarHolder.KeywordType rightType)
        {
            if (IsComparisonOperator(op) || IsLogicalOperator(op))
            {
                return ExpressionVarHolder.KeywordType.BOOL;
            }

            // The text check comes before the arithmetic one, so "a" + 1 types as STRING rather
            // than as a number.
            if (op == TokenType.PLUS &&
                (leftType == ExpressionVarHolder.KeywordType.STRING || rightType == ExpressionVarHolder.KeywordType.STRING ||
                 leftType == ExpressionVarHolder.KeywordType.TIME_STRING || rightType == ExpressionVarHolder.KeywordType.TIME_STRING))
            {
                return ExpressionVarHolder.KeywordType.STRING;
            }

            if (IsArithmeticOperator(op))
            {
                if (leftType == ExpressionVarHolder.KeywordType.DOUBLE || rightType == ExpressionVarHolder.KeywordType.DOUBLE ||
                    IsTimeDoubleType(leftType) || IsTimeDoubleType(rightType))
                {
                    return ExpressionVarHolder.KeywordType.DOUBLE;
                }

                if (leftType == ExpressionVarHolder.KeywordType.INT && rightType == ExpressionVarHolder.KeywordType.INT)
                {
                    return ExpressionVarHolder.KeywordType.INT;
                }

                // An unknown side next to a known numeric side takes that side's type. By this
                // point DOUBLE and the time doubles were already handled, so this in practice
                // yields INT.
                if (IsHoistUnknownType(leftType) && IsNumericType(rightType))
                {
                    return rightType;
                }

                if (IsHoistUnknownType(rightType) && IsNumericType(leftType))
                {
                    return leftType;
                }
            }

            // Everything unmatched falls through to None, for example MINUS with a STRING side, or
            // PLUS with two unknown sides.
            return ExpressionVarHolder.KeywordType.None;
        }

        // GET TOPIC resolves its topic expression at runtime against the schema and topic that triggered the action.
        private string GenerateGetTopicResolveCall(GetExpression getExpr)
        {
            // Only the topic expression is generated here. ResolveWildcardTopic receives it
            // together with the schema and topic of the trigger.
            string unwrapped = Generate(getExpr.TopicExpr, int.MaxValue);
            return $"globals.ResolveWildcardTopic({unwrapped}, globals.TriggeredTopicSchema, globals.TriggeredTopic)";
        }

        // Rejects operands of NOT that can never be boolean.
        private void EnsureUnaryNotOperandIsBoolean(ASTNode operand)
        {
            // A missing operand is rejected before any type check runs.
            if (operand == null)
            {
                throw new Exception("Unary NOT requires a boolean operand.");
            }

            // NOT 1 / NOT "" rejected at parse time
            if (operand is LiteralExpression lit2 && lit2.Value != null &&
                (lit2.Value.Type == TokenType.STRING || lit2.Value.Type == TokenType.NUMBER))
            {
                throw new Exception("Unary NOT requires a boolean operand; got a non-boolean literal. Use TRUE/FALSE or a boolean expression.");
            }

            // GET TOPIC AS ... with a non-BOOL declaration is rejected.
            if (operand is GetExpression getOp && getOp.SpecificType != ExpressionVarHolder.KeywordType.None &&
                getOp.SpecificType != ExpressionVarHolder.KeywordType.BOOL)
            {
                throw new Exception($"Unary NOT requires a boolean operand; GET TOPIC AS {getOp.SpecificType} is not boolean.");
            }

            // Untyped reads are permissive until Generate picks the real operand type.
            if (IsUntypedJsonMemberRead(operand))
            {
                return;
            }

            // For other operands, the hoist inference decides, for example NOT on a variable
            // inferred as INT throws "got INT".
            var inferred = InferHoistExpressionType(operand);

            // BOOL passes, and so do a None type and an OBJECT variable cleared to null, which are
            // left for runtime coercion.
            if (inferred == ExpressionVarHolder.KeywordType.BOOL || IsUnaryNotCoerceOperand(operand, inferred))
            {
                return;
            }

            throw new Exception($"Unary NOT requires a boolean operand; got {inferred}.");
        }

        // For 'WHEN GET TOPIC' specifically, we want the untyped topic branch baked into the condition expression
        // so BOTH branches (true='(cond)' and false='ELSE') work for any nested operator structure.
        private string GenerateCondition(ASTNode condition, bool isExpressionContext = false)
        {
            // Simple base case: the whole condition is bare GET TOPIC
            if (IsUntypedTopicRead(condition, out var topicRead))
            {
                // A bare untyped topic read used as a whole condition becomes a truthy read
                // through GetTopicPayloadAsBoolean.
                return $"globals.GetTopicPayloadAsBoolean({GenerateGetTopicResolveCall(topicRead)})";
            }

            // NOT <something containing untyped topic read>
            if (condition is UnaryOperationExpression unaryOp
                && unaryOp.Operator == TokenType.NOT
                && ContainsUntypedTopicRead(unaryOp.Operand))
            {
                // Under NOT, the operand switches to GenerateNotCondition, so its topic leaves use
                // the required-boolean read. The whole result is then negated.
                string innerOp = GenerateNotCondition(unaryOp.Operand);
                return $"!({innerOp})";
            }

            // Binary operator chain: if either operand contains an untyped topic read, recurse into them
            // so each leaf can be typed by context (NOT -> required boolean; otherwise -> truthy check).
            if (condition is BinaryExpression leftRight)
            {
                // Only AND and OR chains recurse. A comparison such as GET TOPIC "t" == 3 falls
                // through to Generate even when it holds a topic read.
                if (leftRight.Operator == TokenType.AND || leftRight.Operator == TokenType.OR)
                {
                    if (ContainsUntypedTopicRead(leftRight.Left) || ContainsUntypedTopicRead(leftRight.Right))
                    {
                        string op = leftRight.Operator == TokenType.AND ? "&&" : "||";
                        // For example, GET TOPIC "a" AND X > 3 becomes
                        // (globals.GetTopicPayloadAsBoolean(...) && <Generate of X > 3>). Each
                        // side is generated with isExpressionContext false.
                        return $"({GenerateCondition(leftRight.Left, false)} {op} {GenerateCondition(leftRight.Right, false)})";
                    }
                }
            }

            // Otherwise the generic Generate() path just works (e.g. TEMP > 30 or TOPIC == "T" where TOPIC has a real marked type).
            return Generate(condition, int.MaxValue, isExpressionContext);
        }

        // Same as GenerateCondition but wraps the leaf in GetTopicPayloadAsRequiredBoolean.
        private string GenerateNotCondition(ASTNode condition)
        {
            // Inside a NOT, a bare untyped topic leaf becomes a required-boolean read instead of a
            // truthy one.
            if (IsUntypedTopicRead(condition, out var topicRead))
            {
                return $"globals.GetTopicPayloadAsRequiredBoolean({GenerateGetTopicResolveCall(topicRead)})";
            }

            if (condition is UnaryOperationExpression innerNot
                && innerNot.Operator == TokenType.NOT
                && ContainsUntypedTopicRead(innerNot.Operand))
            {
                // A nested NOT stays in the required-boolean mode and negates the inner result.
                return $"!({GenerateNotCondition(innerNot.Operand)})";
            }

            if (condition is BinaryExpression leftRight && (leftRight.Operator == TokenType.AND || leftRight.Operator == TokenType.OR)
                && (ContainsUntypedTopicRead(leftRight.Left) || ContainsUntypedTopicRead(leftRight.Right)))
            {
                string op = leftRight.Operator == TokenType.AND ? "&&" : "||";
                // AND and OR under a NOT keep both sides in the required-boolean mode.
                return $"({GenerateNotCondition(leftRight.Left)} {op} {GenerateNotCondition(leftRight.Right)})";
            }

            // Leaves without an untyped topic read are generated with isExpressionContext true.
            return Generate(condition, int.MaxValue, true);
        }

        /// <summary>Bare <c>GET TOPIC "..."</c> with no declared AS type.</summary>
        private static bool IsUntypedTopicRead(ASTNode node, out GetExpression topicRead)
        {
            // The as-cast gives null for any node that is not a GetExpression, so such nodes
            // return false. A read with a declared AS type also returns false.
            topicRead = node as GetExpression;
            return topicRead != null && topicRead.SpecificType == ExpressionVarHolder.KeywordType.None;
        }

        /// <summary>
        /// Builds the C# call for a LOT string method. The method also sets the node's Acumulator
        /// type before returning, so enclosing binary expressions can type the result.
        /// </summary>
        private string GenerateStringMethodExpression(StringMethodExpression expr)
        {
            // Receiver as a STRING value via ConvertToString.
            string recvString = $"globals.ConvertToString({Generate(expr.Target)})";
            // Method names are matched case-insensitively, because they are uppercased with the
            // invariant culture.
            string methodUpper = expr.Method.ToUpperInvariant();

            // Type the accumulator per method.
            ExpressionVarHolder.KeywordType accTypeForMethod = methodUpper switch
            {
                "LENGTH" => ExpressionVarHolder.KeywordType.INT,
                "CONTAINS" or "STARTS_WITH" or "ENDS_WITH" or "MATCH" => ExpressionVarHolder.KeywordType.BOOL,
                "SPLIT" => ExpressionVarHolder.KeywordType.ARRAY,
                "SLICE" => SliceReceiverType(expr.Target),
                _ => ExpressionVarHolder.KeywordType.STRING
            };
            // The type is stored before the expression is emitted. For SLICE it may be None when
            // SliceReceiverType cannot tell text from array.
            expr.Acumulator.Type = accTypeForMethod;

            // Hoisted receivers emit a real collection (array / json.keys), not a LotValue.
            bool needsCollectionSource = methodUpper == "LENGTH" || methodUpper == "CONTAINS" || methodUpper == "SLICE";
            // LENGTH, CONTAINS and SLICE read from a collection source, so an untyped JSON member
            // path resolves to its native value. Other methods work on the receiver turned into
            // text.
            string collectionSrc = needsCollectionSource
                ? GenerateCollectionSource(expr.Target)
                : Generate(expr.Target);

            // STARTS_WITH and ENDS_WITH compare ordinally. REPLACE and SLICE read two arguments,
            // and the other argument-taking methods read one. The SLICE bounds pass through
            // ConvertToDouble and an int cast, which truncates 2.9 to 2. An unknown name throws
            // with its original spelling.
            return methodUpper switch
            {
                "UPPER" => $"({recvString}).ToUpperInvariant()",
                "LOWER" => $"({recvString}).ToLowerInvariant()",
                "TRIM" => $"globals.ApplyTrim({recvString})",
                // LENGTH on a hoisted OBJECT keys set uses JsonKeysLength; everything else uses LotLength.
                "LENGTH" =>
                    InferHoistExpressionType(expr.Target) == ExpressionVarHolder.KeywordType.OBJECT
                        ? $"globals.JsonKeysLength({collectionSrc})"
                        : $"globals.LotLength({collectionSrc})",
                "REPLACE" => $"globals.ApplyReplace({recvString}, globals.ConvertToString({Generate(expr.Arguments[0])}), globals.ConvertToString({Generate(expr.Arguments[1])}))",
                "CONTAINS" =>
                    $"globals.LotContains({collectionSrc}, {Generate(expr.Arguments[0])})",
                "STARTS_WITH" => $"({recvString}).StartsWith(globals.ConvertToString({Generate(expr.Arguments[0])}), StringComparison.Ordinal)",
                "ENDS_WITH" => $"({recvString}).EndsWith(globals.ConvertToString({Generate(expr.Arguments[0])}), StringComparison.Ordinal)",
                "SPLIT" => $"globals.LotSplit({recvString}, globals.ConvertToString({Generate(expr.Arguments[0])}))",
                // .SLICE: a stringy source slices character-wise into text; an array/collection source
                // slices element-wise into a list.
                "SLICE" =>
                    $"globals.LotSliceValue({collectionSrc}, (int)globals.ConvertToDouble(" +
                    $"{Generate(expr.Arguments[0])}), (int)globals.ConvertToDouble(" +
                    $"{Generate(expr.Arguments[1])}))",
                "MATCH" => $"globals.LotMatch({recvString}, globals.ConvertToString({Generate(expr.Arguments[0])}))",
                "EXTRACT" => $"globals.LotExtract({recvString}, globals.ConvertToString({Generate(expr.Arguments[0])}))",
                _ => throw new Exception("Unsupported string method: " + expr.Method)
            };
        }

        // .SLICE is overloaded: a STRING receiver slices characters (text), an ARRAY receiver slices elements (array).
        // Only these two source kinds are meaningful; anything else yields None.
        private static ExpressionVarHolder.KeywordType SliceReceiverType(ASTNode receiver)
        {
            // Parentheses are peeled first, so (x).SLICE types the same as x.SLICE.
            while (receiver is ParenthesizedExpression p)
            {
                receiver = p.Inner;
            }

            // A payload declared ARRAY slices as an array, and one that is untyped or STRING
            // slices as text. Any other declared type, such as INT, gives None.
            if (receiver is PayloadExpression payload)
            {
                return payload.SpecificType switch
                {
                    ExpressionVarHolder.KeywordType.ARRAY => ExpressionVarHolder.KeywordType.ARRAY,
                    ExpressionVarHolder.KeywordType.None or ExpressionVarHolder.KeywordType.STRING => ExpressionVarHolder.KeywordType.STRING,
                    _ => ExpressionVarHolder.KeywordType.None
                };
            }

            // A string literal receiver is unambiguously text.
            if (receiver is LiteralExpression { Value.Type: TokenType.STRING })
            {
                return ExpressionVarHolder.KeywordType.STRING;
            }

            // Fall back on the variable/expression accumulator the parser already typed.
            return receiver?.Acumulator.Type switch
            {
                ExpressionVarHolder.KeywordType.ARRAY => ExpressionVarHolder.KeywordType.ARRAY,
                ExpressionVarHolder.KeywordType.STRING or ExpressionVarHolder.KeywordType.TIME_STRING => ExpressionVarHolder.KeywordType.STRING,
                _ => ExpressionVarHolder.KeywordType.None
            };
        }

        private string GenerateArrayMethodExpression(ArrayMethodExpression expr)
        {
            // The collection source is generated before any check, using the same JSON-member
            // resolution as the string methods.
            string src = GenerateCollectionSource(expr.Target);
            string methodUpper = expr.Method.ToUpperInvariant();

            // An array method on the text result of .SLICE is rejected.
            ASTNode sliceReceiver = expr.Target;
            while (sliceReceiver is ParenthesizedExpression p)
            {
                sliceReceiver = p.Inner;
            }

            // This check relies on the .SLICE node's Acumulator already holding STRING, which
            // GenerateStringMethodExpression assigns for a text receiver. An array method on such
            // a result throws rather than emitting code.
            if (sliceReceiver is StringMethodExpression slice && slice.Method.Equals("SLICE", StringComparison.OrdinalIgnoreCase)
                && slice.Acumulator.Type == ExpressionVarHolder.KeywordType.STRING)
            {
                throw new Exception("Array method ." + methodUpper + " needs an ARRAY receiver, but .SLICE of text returns text. "
                                    + "Declare the value AS ARRAY to slice it as an array.");
            }

            // Array methods carry their own static type so binary ops / call sites resolve them.
            // The default is None (scalar) so an unbound/unknown method can never poison binary typing.
            expr.Acumulator.Type = methodUpper switch
            {
                "LENGTH" => ExpressionVarHolder.KeywordType.INT,
                "SUM" or "AVERAGE" => ExpressionVarHolder.KeywordType.DOUBLE,
                "CONTAINS" => ExpressionVarHolder.KeywordType.BOOL,
                "APPEND" or "SLICE" or "REMOVE_AT" or "SORT" => ExpressionVarHolder.KeywordType.ARRAY,
                _ => ExpressionVarHolder.KeywordType.None
            };

            // Scalar-element reads (first/last/max/min) are wrapped with a type recovered from the array's element history:
            // double/string elements unwrap to their native type; everything else is left as read.
            bool isElementRead = methodUpper is "FIRST" or "LAST" or "MAX" or "MIN";
            // Element reads return early through TypedElementRead and never reach the main switch
            // below.
            if (isElementRead)
            {
                string elementExpr = methodUpper switch
                {
                    "FIRST" => $"globals.LotArrayFirst({src})",
                    "LAST" => $"globals.LotArrayLast({src})",
                    "MAX" => $"globals.LotArrayMax({src})",
                    _ => $"globals.LotArrayMin({src})",
                };
                return TypedElementRead(elementExpr, expr.Target, expr.Acumulator);
            }

            // An element-typed array variable uses the typed append, which checks the appended value against the element type.
            string appendTypeName = null;
            // A typed append is used only when the target is a plain variable whose element type
            // is tracked and has an ARRAY-OF name. For example, x declared as an array of INT has
            // key prev_x_value, which emits LotArrayAppendTyped(src, value, "INT", "x"). A
            // time-double element type maps to null and uses the plain append.
            if (methodUpper == "APPEND")
            {
                string appendKey = ArrayVariableKey(expr.Target);
                if (appendKey != null && arrayElementTypes.TryGetValue(appendKey, out var appendElementType))
                {
                    appendTypeName = ArrayOfTypeName(appendElementType);
                }
            }

            // REMOVE_AT and SLICE convert their indexes through ConvertToDouble and truncate them
            // with an int cast.
            string result = methodUpper switch
            {
                "LENGTH" => $"globals.LotLength({src})",
                "CONTAINS" => $"globals.LotContains({src}, {Generate(expr.Arguments[0])})",
                "SLICE" =>
                    $"globals.LotSliceValue({src}, (int)globals.ConvertToDouble(" +
                    $"{Generate(expr.Arguments[0])}), (int)globals.ConvertToDouble(" +
                    $"{Generate(expr.Arguments[1])}))",
                "AVERAGE" => $"globals.LotArrayAverage({src})",
                "SUM" => $"globals.LotArraySum({src})",
                "APPEND" => appendTypeName != null
                    ? $"globals.LotArrayAppendTyped({src}, {Generate(expr.Arguments[0])}, \"{appendTypeName}\", \"{EscapeCSharpString(ArrayVariableDisplayName(expr.Target))}\")"
                    : $"globals.LotArrayAppend({src}, {Generate(expr.Arguments[0])})",
                "REMOVE_AT" => $"globals.LotArrayRemoveAt({src}, (int)globals.ConvertToDouble({Generate(expr.Arguments[0])}))",
                "SORT" => $"globals.LotArraySort({src}, {(expr.SortOrder == "DESC" ? "false" : "true")})",
                _ => throw new Exception("Unsupported array method: " + expr.Method)
            };

            return result;
        }

        // Bracket indexer X[i]: reads the element through LotArrayIndex.
        private string GenerateArrayIndexExpression(ArrayIndexExpression expr)
        {
            // The type is reset to None, so it only becomes DOUBLE or STRING when TypedElementRead
            // recovers an element type for the target.
            expr.Acumulator.Type = ExpressionVarHolder.KeywordType.None;
            // The index converts through ConvertToDouble and then truncates with an int cast, so
            // an index of 1.7 reads element 1.
            string read = $"globals.LotArrayIndex({Generate(expr.Target)}, (int)globals.ConvertToDouble({Generate(expr.Index)}))";
            return TypedElementRead(read, expr.Target, expr.Acumulator);
        }

        /// <summary>
        /// Keeps arrayElementTypes in step with assignments to the variable under hoistKey. An
        /// array literal with a declared element type records that type. A derived collection of
        /// the same variable leaves the entry alone. Anything else removes it. For example, x =
        /// [1,2] with INT elements stores INT, x = x.APPEND(3) keeps INT, and x = y.SORT() drops
        /// the entry.
        /// </summary>
        private void TrackArrayElementType(AssignmentExpression assign, string hoistKey)
        {
            if (assign.IsArrayLiteralInit && assign.ArrayElementType != ExpressionVarHolder.KeywordType.None)
            {
                arrayElementTypes[hoistKey] = assign.ArrayElementType;
                return;
            }

            // Reassignment to a derived collection of the same variable keeps the host's element type.
            if (assign.Value is ArrayMethodExpression derived
                && (derived.Method.ToUpperInvariant() is "APPEND" or "REMOVE_AT" or "SORT" or "SLICE")
                && ArrayVariableKey(derived.Target) == hoistKey)
            {
                // This only matches when the derived collection comes from the same variable. x =
                // y.APPEND(1) does not match for x and removes x's entry.
                return;
            }

            // Anything else stops tracking so the conservative ARRAY hoist type still applies.
            arrayElementTypes.Remove(hoistKey);
        }

        private static string ArrayVariableKey(ASTNode target)
        {
            while (target is ParenthesizedExpression p)
            {
                target = p.Inner;
            }

            if (target is VariableExpression variable && !string.IsNullOrEmpty(variable.Name))
            {
                // Quotes are stripped and dots become underscores, so "a.b" maps to
                // prev_a_b_value. Any target that is not a named variable gives null and is never
                // tracked.
                return $"prev_{variable.Name.Trim('"').Replace('.', '_')}_value";
            }

            return null;
        }

        // Element read over a scalar array mirrors how scalar variables read their prev_<name>_value.
        // Only native-typed (DOUBLE/STRING) arrays unwrap; everything else stays as read.
        private ExpressionVarHolder.KeywordType TypedElementReadType(ASTNode target)
        {
            while (target is ParenthesizedExpression p)
            {
                target = p.Inner;
            }

            // A derived collection (.SLICE / .SORT / .APPEND / .REMOVE_AT) keeps its source's element type.
            if (target is ArrayMethodExpression derived
                && (derived.Method.ToUpperInvariant() is "APPEND" or "REMOVE_AT" or "SORT" or "SLICE"))
            {
                // The recursion follows chains of derived collections, so x.SORT().SLICE(0,2)
                // reads x's element type.
                return TypedElementReadType(derived.Target);
            }

            // .SLICE on a text source stays text, so its element read follows the text source.
            if (target is StringMethodExpression strDerived && strDerived.Method.Equals("SLICE", StringComparison.OrdinalIgnoreCase))
            {
                // A text .SLICE defers to its own receiver in the same way.
                return TypedElementReadType(strDerived.Target);
            }

            string arrayKey = ArrayVariableKey(target);
            // Only DOUBLE and STRING element types come back. An array of INT or BOOL gives None,
            // and its element reads are left as read.
            if (arrayKey != null && arrayElementTypes.TryGetValue(arrayKey, out var elementType)
                && (elementType == ExpressionVarHolder.KeywordType.DOUBLE || elementType == ExpressionVarHolder.KeywordType.STRING))
            {
                return elementType;
            }

            return ExpressionVarHolder.KeywordType.None;
        }

        /// <summary>
        /// Emits a receiver that is guaranteed to be an IEnumerable so ARRAY conveniences apply.
        /// A topic payload is the raw JSON, so an untyped member path is resolved to its native value first.
        /// Variables and other nodes pass through unchanged.
        /// </summary>
        private string GenerateCollectionSource(ASTNode node)
        {
            var inner = node;
            while (inner is ParenthesizedExpression pe && pe.Inner != null)
            {
                inner = pe.Inner;
            }

            // Only an untyped JSON member read with no HasKey test and no keys query is resolved
            // to its native value. Typed reads and keys queries go through Generate.
            if (inner is JsonMemberExpression jme
                && jme.SpecificType == ExpressionVarHolder.KeywordType.None
                && jme.HasKey == null
                && jme.KeysKind == JsonMemberExpression.JsonKeysKind.None)
            {
                string src = Generate(jme.Source);
                string steps = EmitJsonPathStepsArgs(jme.Path);
                // An empty path emits JsonGetMemberValue with the source alone.
                if (!string.IsNullOrEmpty(steps))
                {
                    return $"globals.JsonGetMemberValue({src}, {steps})";
                }

                return $"globals.JsonGetMemberValue({src})";
            }

            // Every other node, parentheses included, is generated in expression context.
            return Generate(node, int.MaxValue, true);
        }

        // Maps a declared native type to the ARRAY-OF name used by the element-typed append.
        private static string ArrayOfTypeName(ExpressionVarHolder.KeywordType elementType) => elementType switch
        {
            ExpressionVarHolder.KeywordType.INT => "INT",
            ExpressionVarHolder.KeywordType.DOUBLE => "DOUBLE",
            ExpressionVarHolder.KeywordType.STRING => "STRING",
            ExpressionVarHolder.KeywordType.BOOL => "BOOL",
            ExpressionVarHolder.KeywordType.OBJECT => "OBJECT",
            ExpressionVarHolder.KeywordType.ARRAY => "ARRAY",
            ExpressionVarHolder.KeywordType.TIME_STRING => "TIMESTAMP",
            _ => null
        };

        private static string ArrayVariableDisplayName(ASTNode target)
        {
            while (target is ParenthesizedExpression p)
            {
                target = p.Inner;
            }

            // A target that is not a variable is named "array" in the typed append's arguments.
            return target is VariableExpression v ? v.Name.Trim('"') : "array";
        }

        // Wraps an element read (first/last/max/min/index) with a type recovered from the array's element history:
        // double/string elements are unwrapped to their native type; anything else is returned as read.
        private string TypedElementRead(string read, ASTNode target, ExpressionVarHolder accumulator)
        {
            // A DOUBLE element type wraps the read in CastDouble, and a STRING type wraps it in
            // ConvertToString. Both also update the accumulator. Any other type returns the read
            // unchanged and leaves the accumulator as the caller set it.
            switch (TypedElementReadType(target))
            {
                case ExpressionVarHolder.KeywordType.DOUBLE:
                    accumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;
                    return $"{CastDouble}({read})";
                case ExpressionVarHolder.KeywordType.STRING:
                    accumulator.Type = ExpressionVarHolder.KeywordType.STRING;
                    return $"globals.ConvertToString({read})";
                default:
                    return read;
            }
        }

        // True when a math method keeps an INT result: the target and, for CLAMP/MIN/MAX, every argument infer as INT.
        private bool MathMethodYieldsInt(MathMethodExpression mathExpr)
        {
            // Only these seven methods can keep INT, so any other method, such as SQRT, returns
            // false.
            string methodUpper = mathExpr.Method.ToUpperInvariant();
            if (methodUpper is not ("ABS" or "MIN" or "MAX" or "ROUND" or "FLOOR" or "CLAMP" or "CEIL"))
            {
                return false;
            }

            // The target must infer as INT for any of them. For example, ABS of an INT variable
            // returns true.
            if (InferHoistExpressionType(mathExpr.Target) != ExpressionVarHolder.KeywordType.INT)
            {
                return false;
            }

            // Only CLAMP, MIN and MAX check their arguments. One argument inferring DOUBLE, as in
            // MIN(x, 2.5), returns false, while ROUND's arguments are never checked.
            if (methodUpper is "CLAMP" or "MIN" or "MAX")
            {
                foreach (var argument in mathExpr.Arguments)
                {
                    if (InferHoistExpressionType(argument) != ExpressionVarHolder.KeywordType.INT)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
