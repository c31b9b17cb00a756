/*
 * Infers the value kind of script expressions so hoisted prev_*_value variables get a matching C#
 * type, and maps those kinds to C# declaration types and initial values.
 * CollectConnectorStatusLongHoistNames widens INT hoists to long when their assigned value reads
 * connector counters, epoch datetimes or another widened hoist. NodeNeedsInt64Math checks nodes
 * against activeLongHoistNames and the OnError long set. A second group stores generated call text
 * in expressionCache under numbered cached_ names. The public Generate(Script) clears the per-run
 * collections, renders the RUN actions, and then puts declarations for those cached names in front
 * of the output.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Channels;
using Google.Protobuf.WellKnownTypes;


namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
        /// <summary>
        /// Tests the node's concrete kind in a fixed order and returns the kind a hoisted variable
        /// holding its value should have, where None means unknown. A BinaryExpression whose
        /// operator is outside the listed groups falls through to the later checks and finally to
        /// the node's Acumulator.Type.
        /// </summary>
        private ExpressionVarHolder.KeywordType InferHoistExpressionType(ASTNode? node)
        {
            // A null node gives None instead of throwing, so recursing on a missing child is
            // harmless.
            if (node == null)
                return ExpressionVarHolder.KeywordType.None;

            // Prefer variable's declared type from variableTypes
            if (node is VariableExpression varExp && !string.IsNullOrEmpty(varExp.Name))
            {
                // Quotes are trimmed so that "x" and x share the same variableTypes entry.
                var baseName = varExp.Name.Trim('"');
                // An entry typed None counts as no entry, so the prev_ lookup below still runs.
                if (variableTypes.TryGetValue(baseName, out var vt) && vt != ExpressionVarHolder.KeywordType.None)
                    return vt;
                // Prefer prev_baseName_value if it's typed (declared PelsaRix variable)
                var prevKey = "prev_" + baseName + "_value";
                // Falls back to the type recorded for the hoist; for variable count the key is
                // prev_count_value.
                if (variableTypes.TryGetValue(prevKey, out var prevType) && prevType != ExpressionVarHolder.KeywordType.None)
                    return prevType;
                // A variable with no typed entry stays None and never reaches the Acumulator
                // fallback at the end.
                return ExpressionVarHolder.KeywordType.None;
            }

            // Specific node types
            if (node is JsonKeyExpression jk)
                return jk.SpecificType == ExpressionVarHolder.KeywordType.None ? ExpressionVarHolder.KeywordType.STRING : jk.SpecificType;

            // A has-key test gives BOOL, a key count gives INT and a key list gives ARRAY.
            // Otherwise the declared type is used, and an untyped read defaults to STRING.
            if (node is JsonMemberExpression jm)
            {
                // The has-key test takes precedence over KeysKind and SpecificType.
                if (jm.HasKey != null) return ExpressionVarHolder.KeywordType.BOOL;
                if (jm.KeysKind == JsonMemberExpression.JsonKeysKind.KeysLength) return ExpressionVarHolder.KeywordType.INT;
                if (jm.KeysKind == JsonMemberExpression.JsonKeysKind.Keys) return ExpressionVarHolder.KeywordType.ARRAY;
                return jm.SpecificType == ExpressionVarHolder.KeywordType.None ? ExpressionVarHolder.KeywordType.STRING : jm.SpecificType;
            }

            // Aggregates have fixed result types. Element-returning methods take the target
            // array's element type from TypedElementReadType.
            if (node is ArrayMethodExpression am)
            {
                // Upper-casing makes method names case-insensitive.
                var method = am.Method.ToUpperInvariant();
                if (method == "LENGTH") return ExpressionVarHolder.KeywordType.INT;
                // SUM and AVERAGE are DOUBLE even over an int array.
                if (method is "SUM" or "AVERAGE") return ExpressionVarHolder.KeywordType.DOUBLE;
                if (method == "CONTAINS") return ExpressionVarHolder.KeywordType.BOOL;
                if (method is "SLICE" or "APPEND" or "REMOVE_AT" or "SORT") return ExpressionVarHolder.KeywordType.ARRAY;
                if (method is "FIRST" or "LAST" or "MAX" or "MIN")
                    return TypedElementReadType(am.Target);
                // An unlisted array method gives None and does not reach the Acumulator fallback.
                return ExpressionVarHolder.KeywordType.None;
            }

            // Indexing reads one element, so it is typed the same way as FIRST or LAST.
            if (node is ArrayIndexExpression ai)
                return TypedElementReadType(ai.Target);
            if (node is JsonObjectLiteralExpression)
                return ExpressionVarHolder.KeywordType.OBJECT;

            // Get, payload and env reads return SpecificType as is, so the result may be None.
            // JSON and proto key reads default to STRING instead.
            if (node is GetExpression ge)
                return ge.SpecificType;

            if (node is ProtoKeyExpression pk)
                return pk.SpecificType == ExpressionVarHolder.KeywordType.None ? ExpressionVarHolder.KeywordType.STRING : pk.SpecificType;

            if (node is PayloadExpression pe)
                return pe.SpecificType;

            if (node is EnvGetExpression ege)
                return ege.SpecificType;

            if (node is TopicPositionExpression)
                return ExpressionVarHolder.KeywordType.STRING;

            if (node is ConnectorStatusExpression cs)
            {
                // CONNECTED is BOOL, the five counters are INT, ERRORS_RATE is DOUBLE and any
                // other field is STRING. The counter list matches IsConnectorStatusIntCounter,
                // which later widens such hoists to long.
                var f = cs.Field.ToUpperInvariant();
                if (f == "CONNECTED") return ExpressionVarHolder.KeywordType.BOOL;
                if (f is "ERRORS_TOTAL" or "ERRORS_CONSECUTIVE" or "MESSAGES_TOTAL" or "MESSAGES_SUCCEEDED" or "MESSAGES_FAILED")
                    return ExpressionVarHolder.KeywordType.INT;
                if (f == "ERRORS_RATE")
                    return ExpressionVarHolder.KeywordType.DOUBLE;
                return ExpressionVarHolder.KeywordType.STRING;
            }

            if (node is EncodeBase64Expression)
                return ExpressionVarHolder.KeywordType.STRING;

            // Decoded base64 bytes are typed OBJECT here, not BYTES.
            if (node is BytesFromBase64Expression)
                return ExpressionVarHolder.KeywordType.OBJECT;

            // A literal whose Value is null skips this block and falls through to the later
            // checks.
            if (node is LiteralExpression lit && lit.Value != null)
            {
                // A null literal is typed OBJECT so the hoist gets a reference type that can hold
                // null.
                if (lit.isNull || lit.Value.Type == TokenType.NULL)
                    return ExpressionVarHolder.KeywordType.OBJECT;
                if (lit.Value.Type == TokenType.STRING)
                    return ExpressionVarHolder.KeywordType.STRING;
                if (lit.Value.Type == TokenType.NUMBER)
                {
                    // Text that fits an int is INT; otherwise a float parse decides. For example,
                    // "42" gives INT, "1.5" gives DOUBLE, and "3000000000" overflows int but
                    // parses as double, so it gives DOUBLE.
                    if (int.TryParse(lit.Value.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
                        return ExpressionVarHolder.KeywordType.INT;
                    if (double.TryParse(lit.Value.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                        return ExpressionVarHolder.KeywordType.DOUBLE;
                }
                if (lit.Value.Type == TokenType.TRUE || lit.Value.Type == TokenType.FALSE)
                    return ExpressionVarHolder.KeywordType.BOOL;
            }

            // UNIX and UNIX_MS timestamps are numeric and are both typed as seconds doubles. Every
            // other format is text.
            if (node is TimestampExpression ts)
            {
                if (ts.FormatType == TimestampExpression.TimestampFormat.UNIX || ts.FormatType == TimestampExpression.TimestampFormat.UNIX_MS)
                    return ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
                return ExpressionVarHolder.KeywordType.STRING;
            }

            // Parentheses are transparent; the type of the inner expression is used.
            if (node is ParenthesizedExpression paren)
                return InferHoistExpressionType(paren.Inner);

            // NOT always yields BOOL. Any other unary operator keeps its operand's type.
            if (node is UnaryOperationExpression unary)
            {
                if (unary.Operator == TokenType.NOT) return ExpressionVarHolder.KeywordType.BOOL;
                return InferHoistExpressionType(unary.Operand);
            }

            if (node is StringMethodExpression sm)
            {
                // Method names are case-insensitive. SLICE is left None, and any unlisted method
                // is treated as returning text.
                var m = sm.Method.ToUpperInvariant();
                return m switch
                {
                    "LENGTH" => ExpressionVarHolder.KeywordType.INT,
                    "MATCH" or "CONTAINS" or "STARTS_WITH" or "ENDS_WITH" => ExpressionVarHolder.KeywordType.BOOL,
                    "SPLIT" => ExpressionVarHolder.KeywordType.ARRAY,
                    "SLICE" => ExpressionVarHolder.KeywordType.None,
                    _ => ExpressionVarHolder.KeywordType.STRING
                };
            }

            if (node is MathMethodExpression mm)
            {
                // MathMethodYieldsInt chooses between INT and DOUBLE.
                if (MathMethodYieldsInt(mm))
                    return ExpressionVarHolder.KeywordType.INT;
                return ExpressionVarHolder.KeywordType.DOUBLE;
            }

            if (node is TimestampFromExpression)
                return ExpressionVarHolder.KeywordType.STRING;
            // The current Unix time is INT here. The long-widening helpers below treat it as an
            // epoch value that needs 64 bits.
            if (node is TimestampNowUnixExpression)
                return ExpressionVarHolder.KeywordType.INT;

            // Date parts and TO_INT are INT. Every other datetime method renders text.
            if (node is DatetimeMethodExpression dm)
            {
                var m = dm.Method.ToUpperInvariant();
                return m switch
                {
                    "YEAR" or "MONTH" or "DAY" or "HOUR" or "MINUTE" or "SECOND" or "DAY_OF_WEEK" or "DAY_OF_YEAR" => ExpressionVarHolder.KeywordType.INT,
                    "TO_INT" => ExpressionVarHolder.KeywordType.INT,
                    _ => ExpressionVarHolder.KeywordType.STRING
                };
            }

            // Both operands are typed first, and the operator then decides how to combine them.
            if (node is BinaryExpression be)
            {
                var l = InferHoistExpressionType(be.Left);
                var r = InferHoistExpressionType(be.Right);
                if (be.Operator == TokenType.PLUS)
                {
                    // An untyped JSON read beside a number takes the number's type. For example,
                    // member + 1 gives INT, whereas the read's STRING default would otherwise turn
                    // the sum into concatenation.
                    if (IsUntypedJsonMemberRead(be.Left) && IsHoistNumericType(r))
                        return r;
                    if (IsUntypedJsonMemberRead(be.Right) && IsHoistNumericType(l))
                        return l;
                    // Any text operand makes + a concatenation.
                    if (l == ExpressionVarHolder.KeywordType.STRING || r == ExpressionVarHolder.KeywordType.STRING
                        || l == ExpressionVarHolder.KeywordType.TIME_STRING || r == ExpressionVarHolder.KeywordType.TIME_STRING)
                        return ExpressionVarHolder.KeywordType.STRING;
                    // None + int/double must not be STRING.
                    if (l == ExpressionVarHolder.KeywordType.None && IsHoistNumericType(r))
                        return r;
                    if (r == ExpressionVarHolder.KeywordType.None && IsHoistNumericType(l))
                        return l;
                    // Any floating or time-double operand makes the sum DOUBLE. For example, INT +
                    // TIME_DOUBLE_SECONDS gives DOUBLE.
                    if (l == ExpressionVarHolder.KeywordType.DOUBLE || r == ExpressionVarHolder.KeywordType.DOUBLE
                        || l == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS || r == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS
                        || l == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS || r == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS)
                        return ExpressionVarHolder.KeywordType.DOUBLE;
                    // The sum is INT only when both sides are INT.
                    if (l == ExpressionVarHolder.KeywordType.INT && r == ExpressionVarHolder.KeywordType.INT)
                        return ExpressionVarHolder.KeywordType.INT;
                    // Either side unknown → leave None (do not guess OBJECT).
                    if (l == ExpressionVarHolder.KeywordType.None || r == ExpressionVarHolder.KeywordType.None)
                        return ExpressionVarHolder.KeywordType.None;
                    // The remaining pairs are merged. For example, BOOL + BOOL gives BOOL and
                    // OBJECT + BOOL gives OBJECT.
                    return MergeHoistKeywordTypes(l, r);
                }
                // For arithmetic, a None side or an untyped JSON read (which is reported as
                // STRING) adopts the other side's numeric type. For example, unknown - 2.5 gives
                // DOUBLE.
                if (be.Operator == TokenType.MINUS || be.Operator == TokenType.MULTIPLY || be.Operator == TokenType.DIVIDE || be.Operator == TokenType.PERCENTAGE)
                {
                    // Untyped side: propagate the counterpart's numeric type.
                    if (l == ExpressionVarHolder.KeywordType.None || IsUntypedJsonMemberRead(be.Left))
                    {
                        if (IsHoistNumericType(r))
                            return r;
                    }
                    if (r == ExpressionVarHolder.KeywordType.None || IsUntypedJsonMemberRead(be.Right))
                    {
                        if (IsHoistNumericType(l))
                            return l;
                    }
                    // Mixing INT with DOUBLE gives DOUBLE and INT with INT gives INT. Every other
                    // pair stays None.
                    if (l == ExpressionVarHolder.KeywordType.DOUBLE || r == ExpressionVarHolder.KeywordType.DOUBLE)
                        return ExpressionVarHolder.KeywordType.DOUBLE;
                    if (l == ExpressionVarHolder.KeywordType.INT && r == ExpressionVarHolder.KeywordType.INT)
                        return ExpressionVarHolder.KeywordType.INT;
                    return ExpressionVarHolder.KeywordType.None;
                }
                // Comparisons and logical operators always yield BOOL.
                if (be.Operator == TokenType.EQUALS || be.Operator == TokenType.EQUALS_EQUALS || be.Operator == TokenType.NOT_EQUALS
                    || be.Operator == TokenType.GREATER_THAN || be.Operator == TokenType.LOWER_THAN
                    || be.Operator == TokenType.GREATER_THAN_OR_EQUAL || be.Operator == TokenType.LOWER_THAN_OR_EQUAL
                    || be.Operator == TokenType.AND || be.Operator == TokenType.OR)
                    return ExpressionVarHolder.KeywordType.BOOL;
            }

            if (node is PayloadTypeCheckExpression)
                return ExpressionVarHolder.KeywordType.BOOL;
            if (node is ArrayExpression)
                return ExpressionVarHolder.KeywordType.ARRAY;
            if (node is GetModelExpression)
                return ExpressionVarHolder.KeywordType.OBJECT;

            // Fallback: use node's inferred type if set
            if (node.Acumulator.Type != ExpressionVarHolder.KeywordType.None)
                return node.Acumulator.Type;

            // This is reached for node kinds that are not listed and have no accumulated type.
            return ExpressionVarHolder.KeywordType.None;
        }

        /// <summary>
        /// Matches a JSON member read that is neither a has-key test nor declared with a type.
        /// InferHoistExpressionType reports such reads as STRING, so the binary-operator rules use
        /// this test to treat them as untyped.
        /// </summary>
        private static bool IsUntypedJsonMemberRead(ASTNode? node) =>
            node is JsonMemberExpression jm && jm.HasKey == null && jm.SpecificType == ExpressionVarHolder.KeywordType.None;

        /// <summary>
        /// The time-double kinds count as numeric alongside INT and DOUBLE.
        /// </summary>
        private bool IsHoistNumericType(ExpressionVarHolder.KeywordType t) =>
            t == ExpressionVarHolder.KeywordType.INT || t == ExpressionVarHolder.KeywordType.DOUBLE
            || t == ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS || t == ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS;

        /// <summary>Merges two inferred types into one declaration type for a prev_* hoist.</summary>
        private ExpressionVarHolder.KeywordType MergeHoistKeywordTypes(ExpressionVarHolder.KeywordType a, ExpressionVarHolder.KeywordType b)
        {
            // None yields to the other kind. Other results: INT with DOUBLE gives DOUBLE, ARRAY
            // with STRING gives OBJECT, INT with STRING gives STRING, and BOOL with INT gives
            // None.
            if (a == ExpressionVarHolder.KeywordType.None)
                return b;
            if (b == ExpressionVarHolder.KeywordType.None)
                return a;
            if (a == b)
                return a;
            // Containers take priority over every scalar kind, including STRING.
            if (a == ExpressionVarHolder.KeywordType.OBJECT || b == ExpressionVarHolder.KeywordType.OBJECT
                || a == ExpressionVarHolder.KeywordType.ARRAY || b == ExpressionVarHolder.KeywordType.ARRAY)
                return ExpressionVarHolder.KeywordType.OBJECT;
            if ((a == ExpressionVarHolder.KeywordType.INT && b == ExpressionVarHolder.KeywordType.DOUBLE)
                || (a == ExpressionVarHolder.KeywordType.DOUBLE && b == ExpressionVarHolder.KeywordType.INT))
                return ExpressionVarHolder.KeywordType.DOUBLE;
            if (a == ExpressionVarHolder.KeywordType.STRING || b == ExpressionVarHolder.KeywordType.STRING)
                return ExpressionVarHolder.KeywordType.STRING;
            return ExpressionVarHolder.KeywordType.None;
        }

        /// <summary>
        /// Only the isNull flag is checked.
        /// </summary>
        private static bool IsNullLiteral(ASTNode? node) =>
            node is LiteralExpression lit && lit.isNull;

        /// <summary>
        /// Returns a non-nullable C# type and its initializer: numbers start at zero, bool at
        /// false, reference kinds at null and BYTES at an empty array. None and any unlisted kind
        /// become dynamic. For example, TIME_DOUBLE_MILISECONDS gives ("double", "0.0").
        /// </summary>
        private static (string cs, string init) GetHoistVariableDeclaration(ExpressionVarHolder.KeywordType t)
        {
            return t switch
            {
                ExpressionVarHolder.KeywordType.INT => ("int", "0"),
                ExpressionVarHolder.KeywordType.DOUBLE => ("double", "0.0"),
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => ("double", "0.0"),
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS => ("double", "0.0"),
                ExpressionVarHolder.KeywordType.BOOL => ("bool", "false"),
                ExpressionVarHolder.KeywordType.STRING => ("string", "null"),
                ExpressionVarHolder.KeywordType.TIME_STRING => ("string", "null"),
                ExpressionVarHolder.KeywordType.OBJECT => ("object", "null"),
                ExpressionVarHolder.KeywordType.ARRAY => ("object", "null"),
                ExpressionVarHolder.KeywordType.MODEL => ("object", "null"),
                ExpressionVarHolder.KeywordType.MODELARRAY => ("object", "null"),
                ExpressionVarHolder.KeywordType.BYTES => ("byte[]", "Array.Empty<byte>()"),
                _ => ("dynamic", "null")
            };
        }

        /// <summary>
        /// Nullable C# declaration type and initializer for a hoisted output variable.
        /// </summary>
        private static (string csType, string defaultInit) GetNullableOutputHoistDeclaration(ExpressionVarHolder.KeywordType t)
        {
            // Every kind initializes to null, so value types use their nullable forms, and an
            // unset output reads as null instead of zero. Unlisted kinds become object here, not
            // dynamic.
            return t switch
            {
                ExpressionVarHolder.KeywordType.INT => ("int?", "null"),
                ExpressionVarHolder.KeywordType.DOUBLE => ("double?", "null"),
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => ("double?", "null"),
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS => ("double?", "null"),
                ExpressionVarHolder.KeywordType.BOOL => ("bool?", "null"),
                ExpressionVarHolder.KeywordType.STRING => ("string", "null"),
                ExpressionVarHolder.KeywordType.TIME_STRING => ("string", "null"),
                ExpressionVarHolder.KeywordType.OBJECT => ("object", "null"),
                ExpressionVarHolder.KeywordType.ARRAY => ("object", "null"),
                ExpressionVarHolder.KeywordType.MODEL => ("object", "null"),
                ExpressionVarHolder.KeywordType.MODELARRAY => ("object", "null"),
                ExpressionVarHolder.KeywordType.BYTES => ("byte[]", "null"),
                _ => ("object", "null")
            };
        }

        /// <summary>
        /// These five counters match the fields that InferHoistExpressionType types INT.
        /// </summary>
        private static bool IsConnectorStatusIntCounter(ASTNode? node)
        {
            if (node is not ConnectorStatusExpression cs)
                return false;
            var f = cs.Field.ToUpperInvariant();
            return f is "ERRORS_TOTAL" or "ERRORS_CONSECUTIVE" or "MESSAGES_TOTAL" or "MESSAGES_SUCCEEDED" or "MESSAGES_FAILED";
        }

        /// <summary>
        /// Searches depth-first through GetChildren and stops at the first match.
        /// </summary>
        private static bool ExpressionContainsConnectorStatusIntCounter(ASTNode? node)
        {
            if (node == null)
                return false;
            if (IsConnectorStatusIntCounter(node))
                return true;
            foreach (var ch in node.GetChildren())
            {
                if (ExpressionContainsConnectorStatusIntCounter(ch))
                    return true;
            }
            return false;
        }

        /// <summary>True if node (or nested variables) reads a hoisted name in <paramref name="hoistNames"/> or a <c>long?</c> OnError variable.</summary>
        private bool ExpressionReferencesNames(ASTNode? node, HashSet<string> hoistNames)
        {
            // Returns early only when both name sets are empty, because the OnError long set is
            // checked even when hoistNames is empty.
            if (node == null || (hoistNames.Count == 0 && onErrorNullableLongReturnVars.Count == 0))
                return false;
            if (node is VariableExpression v)
            {
                var baseName = v.Name?.Trim('"') ?? "";
                if (string.IsNullOrEmpty(baseName))
                    return false;
                // hoistNames holds hoist names, so a read of total matches prev_total_value.
                if (hoistNames.Contains("prev_" + baseName + "_value"))
                    return true;
                if (onErrorNullableLongReturnVars.Contains(baseName))
                    return true;
                return false;
            }
            foreach (var ch in node.GetChildren())
            {
                if (ExpressionReferencesNames(ch, hoistNames))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Epoch integers come from either the current Unix time or a datetime TO_INT call.
        /// </summary>
        private static bool IsDatetimeEpochInt(ASTNode? node)
        {
            if (node is TimestampNowUnixExpression)
                return true;
            if (node is DatetimeMethodExpression dm && dm.Method.Equals("TO_INT", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        private static bool ExpressionContainsDatetimeEpochInt(ASTNode? node)
        {
            if (node == null)
                return false;
            if (IsDatetimeEpochInt(node))
                return true;
            foreach (var ch in node.GetChildren())
            {
                if (ExpressionContainsDatetimeEpochInt(ch))
                    return true;
            }
            return false;
        }

        /// <summary>True if expression would render as C# 64-bit int (long) under current hoist long-name set.</summary>
        private bool NodeNeedsInt64Math(ASTNode? node)
        {
            // An epoch source anywhere in the tree is enough. A variable counts only when the node
            // itself is the variable, checked against the current long hoist set and the OnError
            // long set.
            if (node == null)
                return false;
            if (IsDatetimeEpochInt(node) || ExpressionContainsDatetimeEpochInt(node))
                return true;
            if (node is VariableExpression v)
            {
                var baseName = v.Name?.Trim('"') ?? "";
                if (string.IsNullOrEmpty(baseName))
                    return false;
                if (activeLongHoistNames.Contains("prev_" + baseName + "_value"))
                    return true;
                if (onErrorNullableLongReturnVars.Contains(baseName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Collects INT prev_* hoists that must be C# <c>long</c>: first those whose RHS reads connector counters or
        /// datetime epoch values, then (to a fixpoint) those whose RHS reads an existing long hoist.
        /// Pure-int hoists stay C# <c>int</c>.
        /// </summary>
        private HashSet<string> CollectConnectorStatusLongHoistNames(
            List<AssignmentExpression> allSetAssignments,
            HashSet<string> hoistSetNames,
            Dictionary<string, ExpressionVarHolder.KeywordType> hoistMergedTypes)
        {
            // The first pass seeds the set with INT hoists whose assigned value reads a counter or
            // an epoch value directly.
            var long64 = new HashSet<string>(StringComparer.Ordinal);
            foreach (var assignment in allSetAssignments)
            {
                // An assignment without an identifier cannot map to a hoist.
                if (assignment.Identifier == null)
                    continue;
                var baseV = assignment.Identifier.Value.Trim('"');
                var prevName = "prev_" + baseV + "_value";
                if (!hoistSetNames.Contains(prevName))
                    continue;
                // Only hoists whose merged type is INT are candidates; DOUBLE and other kinds are
                // never widened.
                if (!hoistMergedTypes.TryGetValue(prevName, out var mt) || mt != ExpressionVarHolder.KeywordType.INT)
                    continue;
                if (ExpressionContainsConnectorStatusIntCounter(assignment.Value) || ExpressionContainsDatetimeEpochInt(assignment.Value))
                    long64.Add(prevName);
            }

            // Passes repeat until one adds nothing, and each pass either adds a name or ends the
            // loop. For a = counter, b = a + 1 and c = b * 2, the seed is prev_a_value, then
            // prev_b_value and prev_c_value are added, and a final pass with no change stops the
            // loop.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var assignment in allSetAssignments)
                {
                    if (assignment.Identifier == null)
                        continue;
                    var baseV = assignment.Identifier.Value.Trim('"');
                    var prevName = "prev_" + baseV + "_value";
                    if (!hoistSetNames.Contains(prevName) || long64.Contains(prevName))
                        continue;
                    if (!hoistMergedTypes.TryGetValue(prevName, out var mt) || mt != ExpressionVarHolder.KeywordType.INT)
                        continue;
                    // ExpressionReferencesNames also matches OnError long variables, so reading
                    // one of those widens the hoist too.
                    if (ExpressionContainsConnectorStatusIntCounter(assignment.Value)
                        || ExpressionContainsDatetimeEpochInt(assignment.Value)
                        || ExpressionReferencesNames(assignment.Value, long64))
                    {
                        long64.Add(prevName);
                        changed = true;
                    }
                }
            }

            return long64;
        }

        /// <summary>
        /// The pre-increment makes the first name end in _1, and the counter keeps growing across
        /// calls. For example, cached_GetTopicPosition_1.
        /// </summary>
        private string GenerateCacheVariableName(string functionName)
        {
            return $"cached_{functionName}_{++cacheVariableCounter}";
        }

        /// <summary>
        /// The decision depends only on whether the function name is in CacheableFunctions.
        /// </summary>
        private bool ShouldCacheExpression(string expression, string functionName)
        {
            // Cache expensive function calls that are likely to be called multiple times
            return CacheableFunctions.Contains(functionName);
        }

        private string GetOrCreateCachedExpression(string expression, string functionName)
        {
            // A function that is not cacheable returns the call text unchanged, so the caller
            // emits the call inline.
            if (!ShouldCacheExpression(expression, functionName))
            {
                return expression; // Don't cache this expression
            }

            // Entries are keyed by exact generated text, so a second identical call reuses the
            // first variable name.
            if (expressionCache.TryGetValue(expression, out var cachedVarName))
            {
                return cachedVarName; // Return existing cached variable
            }

            // Create new cached variable
            var cacheVarName = GenerateCacheVariableName(functionName);
            // Recording the mapping lets Generate(Script) emit one declaration per entry later.
            expressionCache[expression] = cacheVarName;

            return cacheVarName;
        }

        /// <summary>
        /// Only GetFormattedTimestampUNIX maps to double; every other name, including "unknown", is
        /// declared as string.
        /// </summary>
        private string GetCachedVariableType(string functionName)
        {
            // Return appropriate C# type for cached variables
            return functionName switch
            {
                "GetTopicPosition" => "string",
                "GetFormattedTimestamp" => "string",
                "GetFormattedTimestampUNIX" => "double",
                "ResolveWildcardTopic" => "string",
                _ => "string" // Default fallback
            };
        }

        /// <summary>
        /// For example, "globals.GetTopicPosition(x)" gives "GetTopicPosition". Text without the
        /// prefix or without a name before the parenthesis gives "unknown".
        /// </summary>
        private string ExtractFunctionNameFromExpression(string expression)
        {
            // Parse "globals.FunctionName(args)" to extract "FunctionName"
            if (expression.StartsWith("globals.", StringComparison.Ordinal))
            {
                var startIndex = "globals.".Length;
                var parenIndex = expression.IndexOf('(');
                // The check rejects a missing parenthesis (-1) and an empty name such as
                // "globals.(".
                if (parenIndex > startIndex)
                {
                    return expression.Substring(startIndex, parenIndex - startIndex);
                }
            }
            return "unknown";
        }

        /// <summary>
        /// Lists each cache entry as name = expression, or returns a fixed message when nothing was
        /// cached.
        /// </summary>
        public string GetOptimizationStats()
        {
            if (expressionCache.Count == 0)
                return "No optimizations applied.";

            var stats = new StringBuilder();
            stats.AppendLine($"Optimization applied: {expressionCache.Count} cached expressions");
            stats.AppendLine("Cached expressions:");

            foreach (var cached in expressionCache)
            {
                stats.AppendLine($"  {cached.Value} = {cached.Key}");
            }

            return stats.ToString();
        }

        // -------------- Função principal agora aceita Script --------------
        /// <summary>
        /// Generates C# for the script's RUN actions, prefixed with declarations for any cached expressions.
        /// </summary>
        public string Generate(Script script)
        {
            // Per-run state is cleared so a generator instance can render another script without
            // earlier types or declarations leaking in.
            declaredVariables.Clear();
            localVariables.Clear();
            variableTypes.Clear();
            arrayElementTypes.Clear();
            nullClearedVariables.Clear();
            onErrorNullableReturnVars.Clear();
            onErrorNullableLongReturnVars.Clear();
            ResetCache();

            // int.MaxValue is the top-level precedence, the same value GenerateWithPrecedence uses
            // for non-binary nodes.
            var generated = Generate(script.RunActions, int.MaxValue, false, false);

            // Nothing cached, or the declarations are already present
            if (expressionCache.Count == 0 || generated.Contains("// Cached expressions for performance optimization", StringComparison.Ordinal))
            {
                // The marker comment is checked before prepending so cache declarations are not
                // added a second time.
                return generated;
            }

            var cacheDeclarations = new StringBuilder();
            cacheDeclarations.AppendLine("        // Cached expressions for performance optimization");

            foreach (var cached in expressionCache)
            {
                // Extract function name from the cached expression to determine type
                var functionName = ExtractFunctionNameFromExpression(cached.Key);
                var cachedType = GetCachedVariableType(functionName);
                // Each declaration evaluates its call once, before any of the generated code runs.
                cacheDeclarations.AppendLine($"        {cachedType} {cached.Value} = {cached.Key};");
            }

            cacheDeclarations.AppendLine();
            cacheDeclarations.AppendLine(generated);
            return cacheDeclarations.ToString();
        }

        /// <summary>
        /// Parentheses are dropped from the output, and the inner expression is rendered with the
        /// parent's precedence. The inner node's type is copied onto the paren node so later type
        /// checks on it still see a type. Only binary nodes receive the parent precedence; all
        /// other nodes render at top level.
        /// </summary>
        private string GenerateWithPrecedence(ASTNode node, int parentPrecedence)
        {
            if (node is ParenthesizedExpression paren)
            {
                var innerCode = GenerateWithPrecedence(paren.Inner, parentPrecedence);
                paren.Acumulator.Type = paren.Inner.Acumulator.Type;
                paren.Acumulator.ExpressionTypeAdditionalInfo = paren.Inner.Acumulator.ExpressionTypeAdditionalInfo;
                return innerCode;
            }

            if (node is BinaryExpression)
                return Generate(node, parentPrecedence, false, false);

            return Generate(node, int.MaxValue, false, false);
        }

        /// <summary>
        /// A higher number binds tighter. AND and unlisted operators get 0, so OR at -1 binds
        /// looser than AND.
        /// </summary>
        private int GetOperatorPrecedence(TokenType operatorType)
        {
            return operatorType switch
            {
                TokenType.MULTIPLY or TokenType.DIVIDE or TokenType.PERCENTAGE => 3,
                TokenType.PLUS or TokenType.MINUS => 2,
                TokenType.EQUALS or TokenType.GREATER_THAN_OR_EQUAL or TokenType.LOWER_THAN_OR_EQUAL
                    or TokenType.EQUALS_EQUALS or TokenType.NOT_EQUALS
                    or TokenType.GREATER_THAN or TokenType.LOWER_THAN => 1,
                TokenType.OR => -1,
                _ => 0
            };
        }

        /// <summary>
        /// A name resolves if it is a local, or a field whose dots map to underscores (a.b becomes
        /// a_b). It also resolves if it is a hoisted prev_ variable in either form, or a key in the
        /// store-condition or model-resolver maps when those maps exist.
        /// </summary>
        private bool IsResolvableVariable(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            var fieldKey = name.Replace('.', '_');
            return localVariables.Contains(name)
                || variableFields.ContainsKey(fieldKey)
                || declaredVariables.Contains("prev_" + fieldKey + "_value")
                || declaredVariables.Contains("prev_" + name + "_value")
                || (_storeConditionFields != null && _storeConditionFields.ContainsKey(name))
                || (_modelFieldResolvers != null && _modelFieldResolvers.ContainsKey(name));
        }
    }
}
