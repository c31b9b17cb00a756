/*
 * Parses LOT conditionals and binary-operator expressions into AST nodes, infers the value type of
 * the resulting trees, and copies fields from a parent model into a child model. Expression
 * parsing is a recursive-descent chain from ParseExpression down through the OR, AND, equality,
 * relational, additive and multiplicative levels to ParsePrimaryExpression. Each level reads the
 * shared CurrentToken cursor, advances it with ConsumeToken, and folds operators into
 * left-associative nodes. DetermineType walks a finished tree and caches each result in the node's
 * Acumulator.Type, and DetermineFieldType applies that inference to model fields, recursing
 * through nested ones.
 */
using TalroTix.ExternalBrokers;
using TalroTix.Models;
using System.Buffers;
using System.Text.Json;
using static TalroTix.LOT.ASTParser;
using static TalroTix.LOT.BuiltinFunctions;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {

        /// <summary>
        /// Builds an IfStatement from the IF condition, a THEN body, and an optional ELSE_IF or
        /// ELSE tail. An else-if chain is built by recursion and nested in ElseIfStatement rather
        /// than flattened. FalseBody starts as an empty list, so it is never null, and it stays
        /// empty whenever an ELSE_IF follows.
        /// </summary>
        public IfStatement ParseIfStatement(bool elseIfStatementComputation = false)
        {
            // A recursive else-if call has already consumed the ELSE_IF token, and no IF token
            // precedes its condition, so only the top-level call skips a leading token here.
            if (!elseIfStatementComputation)
                ConsumeToken();

            var condition = ParseExpression();



            IfStatement elseIfStatement = null;
            List<ASTNode> trueBody = null;

            List<ASTNode> falseBody = new List<ASTNode>();

            // THEN is mandatory and is consumed after the check, so the cursor rests on either an
            // INDENT or the first token of a single-expression body.
            ExpectToken(TokenType.THEN);
            ConsumeToken();

            // An INDENT opens a multi-line block handled by ParseBlock. Without one, the body is a
            // single expression, as in the else branch below.
            if (CurrentToken.Type == TokenType.INDENT)
            {
                trueBody = ParseBlock();
                // A null CurrentToken means the input ended after the body, which leaves the
                // statement with no else part.
                if (CurrentToken != null)
                {
                    if (CurrentToken.Type == TokenType.ELSE_IF)
                    {
                        ConsumeToken();

                        // The nested call parses its own condition, THEN and body, and may recurse
                        // again. For example, IF a THEN x ELSE_IF b THEN y ELSE z nests the ELSE z
                        // under the inner statement, not the outer one.
                        elseIfStatement = ParseIfStatement(true);
                    }
                    else if (CurrentToken.Type == TokenType.ELSE)
                    {
                        ConsumeToken();

                        // The ELSE body follows the same block-or-single-expression rule as the
                        // THEN body.
                        if (CurrentToken.Type == TokenType.INDENT)
                        {
                            falseBody = ParseBlock();

                        }
                        else
                        {
                            falseBody = new List<ASTNode> { ParseExpression() };

                        }
                    }
                }

            }
            else
            {

                // Inline form: the true body is exactly one expression. The else handling that
                // follows mirrors the indented branch above.
                trueBody = new List<ASTNode> { ParseExpression() };

                if (CurrentToken != null)
                {
                    if (CurrentToken.Type == TokenType.ELSE_IF)
                    {
                        ConsumeToken();

                        elseIfStatement = ParseIfStatement(true);
                    }
                    else if (CurrentToken.Type == TokenType.ELSE)
                    {
                        ConsumeToken();

                        if (CurrentToken.Type == TokenType.INDENT)
                        {
                            falseBody = ParseBlock();

                        }
                        else
                        {
                            falseBody = new List<ASTNode> { ParseExpression() };

                        }
                    }
                }
            }

            return new IfStatement
            {
                Condition = condition,
                TrueBody = trueBody,
                ElseIfStatement = elseIfStatement,
                FalseBody = falseBody
            };
        }

        /// <summary>
        /// Returns true for the five operators that DetermineType checks with the arithmetic
        /// widening rules: plus, minus, multiply, divide and PERCENTAGE.
        /// </summary>
        private bool IsArithmeticOperator(TokenType operatorType)
        {
            return operatorType == TokenType.PLUS || operatorType == TokenType.MINUS ||
                   operatorType == TokenType.MULTIPLY || operatorType == TokenType.PERCENTAGE ||
                   operatorType == TokenType.DIVIDE;
        }

        /// <summary>
        /// Infers the KeywordType of an expression node. Results for literals, variables and binary
        /// expressions are written to node.Acumulator.Type, so later calls return the cached value
        /// without walking the tree again. Timestamp, if, unary and array nodes return a type
        /// without storing it. Unknown variables and operand combinations that are not allowed
        /// raise a Syntax error.
        /// </summary>
        private ExpressionVarHolder.KeywordType DetermineType(ASTNode node, ModelProvider.IModelContainer container, HashSet<string> variablesBeingDetermined = null)
        {
            variablesBeingDetermined ??= new HashSet<string>();

            if (node == null)
                return ExpressionVarHolder.KeywordType.None;

            // Any non-None type stored earlier wins. A node whose inference yielded None is not
            // cached and is evaluated again on every call.
            if (node.Acumulator.Type != ExpressionVarHolder.KeywordType.None)
            {
                return node.Acumulator.Type;
            }

            if (node is LiteralExpression literal)
            {
                if (literal.Value.Type == TokenType.STRING)
                {
                    // Quotes are stripped before the test, so a string literal spelled true or
                    // false, in any letter case, is typed BOOL rather than STRING.
                    string sanitized = literal.Value.Value.Trim('\"');
                    if (bool.TryParse(sanitized, out bool bResult))
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;

                    else
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.STRING;

                }
                else if (literal.Value.Type == TokenType.NUMBER)
                {
                    // An empty numeric literal is rewritten to "0" in place, so it types as INT. A
                    // null literal gets a null value, which both TryParse calls reject, so its
                    // type stays None.
                    if (literal.isEmpty)
                    {
                        literal.Value.Value = "0";
                    }
                    else if (literal.isNull)
                    {
                        literal.Value.Value = null;
                    }
                    // Int wins when possible. For example, "42" gives INT, "4.5" gives DOUBLE, and
                    // "3000000000", which overflows int, falls through to DOUBLE.
                    if (int.TryParse(literal.Value.Value, out int iResult))
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    else if (double.TryParse(literal.Value.Value, out double dResult))
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;
                }
                else if (literal.Value.Type == TokenType.TRUE || literal.Value.Type == TokenType.FALSE)
                {
                    node.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                }

                return node.Acumulator.Type;
            }
            else if (node is VariableExpression variable)
            {
                // The type comes from the field's SpecificType, which DetermineFieldType fills. A
                // field whose type is still None yields None here, and that None is not cached.
                if (container.Fields.TryGetValue(variable.Name, out var field))
                {
                    variable.Acumulator.Type = field.SpecificType.Type;
                    return variable.Acumulator.Type;
                }
                else
                {
                    throw Syntax($"Variable '{variable.Name}' is not defined.");
                }
            }
            else if (node is BinaryExpression binop)
            {
                // Both operands are typed first, so their own Acumulator caches are filled before
                // the operator rule is applied.
                var leftType = DetermineType(binop.Left, container, variablesBeingDetermined);
                var rightType = DetermineType(binop.Right, container, variablesBeingDetermined);

                if (IsArithmeticOperator(binop.Operator))
                {
                     // None counts as numeric and widens the result to DOUBLE. For example INT +
                     // INT gives INT, INT + DOUBLE gives DOUBLE, and INT + (untyped) gives DOUBLE.
                     // A TIME_STRING with a DOUBLE is left to the TIME_STRING rules below.
                     if ((leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.None || rightType == ExpressionVarHolder.KeywordType.DOUBLE || rightType == ExpressionVarHolder.KeywordType.None) &&
                         !(leftType == ExpressionVarHolder.KeywordType.TIME_STRING && rightType == ExpressionVarHolder.KeywordType.DOUBLE) &&
                         !(leftType == ExpressionVarHolder.KeywordType.DOUBLE && rightType == ExpressionVarHolder.KeywordType.TIME_STRING))
                    {
                        // Because the first test treats None as numeric, a TIME_STRING with an
                        // untyped operand also lands here as DOUBLE. Only the DOUBLE pairing with
                        // TIME_STRING is excluded.
                        binop.Acumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;
                    }
                    else if ((leftType == ExpressionVarHolder.KeywordType.INT || leftType == ExpressionVarHolder.KeywordType.None) &&
                        (rightType == ExpressionVarHolder.KeywordType.INT || rightType == ExpressionVarHolder.KeywordType.None))
                    {
                        // Reached only when neither side is DOUBLE or None, so this covers INT
                        // with INT.
                        binop.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    }
                    else if (leftType == ExpressionVarHolder.KeywordType.TIME_STRING && (rightType == ExpressionVarHolder.KeywordType.TIME_STRING || rightType == ExpressionVarHolder.KeywordType.INT || rightType == ExpressionVarHolder.KeywordType.DOUBLE))
                    {
                        // TIME_STRING on the left combined with TIME_STRING, INT or DOUBLE keeps
                        // TIME_STRING. For example, TIME_STRING + INT gives TIME_STRING.
                        binop.Acumulator.Type = ExpressionVarHolder.KeywordType.TIME_STRING;
                    }
                    else if ((leftType == ExpressionVarHolder.KeywordType.INT || leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.TIME_STRING) && rightType == ExpressionVarHolder.KeywordType.TIME_STRING)
                    {
                        // Mirrors the previous rule for TIME_STRING on the right. For example,
                        // DOUBLE + TIME_STRING gives TIME_STRING.
                        binop.Acumulator.Type = ExpressionVarHolder.KeywordType.TIME_STRING;
                    }
                    else
                    {
                        // Any remaining pair, such as STRING + INT or BOOL * INT, is rejected at
                        // parse time.
                        throw Syntax($"Type mismatch in arithmetic expression: cannot operate {leftType} with {rightType}");
                    }
                }
                else if (IsComparisonOperator(binop.Operator))
                {
                    // Comparisons accept numeric pairs in any INT and DOUBLE mix, or two STRINGs.
                    // An untyped operand is not accepted here, unlike in arithmetic.
                    if ((leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.INT) &&
                    (rightType == ExpressionVarHolder.KeywordType.DOUBLE || rightType == ExpressionVarHolder.KeywordType.INT))
                    {
                        binop.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    }
                    else if (leftType == ExpressionVarHolder.KeywordType.STRING && rightType == ExpressionVarHolder.KeywordType.STRING)
                    {
                        binop.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    }
                    else
                    {
                        throw Syntax($"Invalid operator '{binop.Operator}' for types {leftType} and {rightType}.");
                    }
                }
                else if (IsLogicalOperator(binop.Operator))
                {
                    // Logical operators require BOOL on both sides. A comparison such as a > 1
                    // produces BOOL and therefore qualifies as an operand.
                    if (leftType == ExpressionVarHolder.KeywordType.BOOL && rightType == ExpressionVarHolder.KeywordType.BOOL)
                    {
                        binop.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    }
                    else
                    {
                        throw Syntax($"Type mismatch in logical expression: cannot operate {leftType} with {rightType}");
                    }
                }
                else
                {
                    // Operators outside the three groups produce None, which is left uncached.
                    binop.Acumulator.Type = ExpressionVarHolder.KeywordType.None;
                }

                return binop.Acumulator.Type;
            }
            else if (node is TimestampExpression timestampExpr)
            {

                // Formats map to types without storing them on the node. ISO, UTC and Custom give
                // STRING, and the two UNIX forms give distinct time kinds. A format outside these
                // cases falls through to the None at the end of the method.
                switch (timestampExpr.FormatType)
                {
                    case TimestampExpression.TimestampFormat.ISO:

                        return ExpressionVarHolder.KeywordType.STRING;

                    case TimestampExpression.TimestampFormat.UTC:

                        return ExpressionVarHolder.KeywordType.STRING;

                    case TimestampExpression.TimestampFormat.UNIX:
                        return ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
                    case TimestampExpression.TimestampFormat.UNIX_MS:
                        return ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS;
                    case TimestampExpression.TimestampFormat.Custom:
                        return ExpressionVarHolder.KeywordType.STRING;

                }
            }
            else if (node is IfStatement ifStatement)
            {
                // Only the first node of each branch decides the branch type. The else-if chain is
                // not consulted, and its FalseBody is empty, so an IF with only ELSE_IF tails
                // takes the type of its true body.
                var bodyType = ifStatement.TrueBody.Count > 0 ? DetermineType(ifStatement.TrueBody.First(), container, variablesBeingDetermined) : ExpressionVarHolder.KeywordType.None;
                var falseType = ifStatement.FalseBody.Count > 0 ? DetermineType(ifStatement.FalseBody.First(), container, variablesBeingDetermined) : ExpressionVarHolder.KeywordType.None;
                // Identical types pass, and a missing side adopts the other. For example, INT and
                // None give INT.
                if (bodyType == falseType)
                {
                    return bodyType;
                }

                if (bodyType == ExpressionVarHolder.KeywordType.None)
                {
                    return falseType;
                }

                if (falseType == ExpressionVarHolder.KeywordType.None)
                {
                    return bodyType;
                }

                // An INT and DOUBLE mix between branches yields None rather than widening to
                // DOUBLE. Any other differing pair throws below.
                if (bodyType == ExpressionVarHolder.KeywordType.DOUBLE && falseType == ExpressionVarHolder.KeywordType.INT)
                    return ExpressionVarHolder.KeywordType.None;

                if (bodyType == ExpressionVarHolder.KeywordType.INT && falseType == ExpressionVarHolder.KeywordType.DOUBLE)
                    return ExpressionVarHolder.KeywordType.None;

                throw Syntax($"Type mismatch in IF statement branches: {bodyType} and {falseType}");
            }
            else if (node is UnaryOperationExpression unary)
            {

                // A unary operator takes its operand's type unchanged, and the result is not
                // cached on the unary node.
                return DetermineType(unary.Operand, container, variablesBeingDetermined);
            }
            else if (node is ArrayExpression)
            {
                return ExpressionVarHolder.KeywordType.ARRAY;
            }

            return ExpressionVarHolder.KeywordType.None;
        }

        /// <summary>
        /// Fills in a model field's SpecificType when it is still None. Nested fields recurse,
        /// passing the parent field itself as the container, so names inside a nested value resolve
        /// against that field's own Fields.
        /// </summary>
        private void DetermineFieldType(ModelProvider.ModelField field, ModelProvider.IModelContainer container)
        {
            // An already known type, whether declared or inferred earlier, is kept, which makes
            // repeated calls cheap.
            if (field.SpecificType.Type != ExpressionVarHolder.KeywordType.None)
            {
                return;
            }

            if (field.IsNested)
            {
                foreach (var nestedField in field.Fields.Values)
                {
                    DetermineFieldType(nestedField, field);
                }
            }
            else if (field.MappedTopic != null)
            {

                // A topic-mapped field is left untyped here, even when it also carries a Value.
                field.SpecificType.Type = ExpressionVarHolder.KeywordType.None;
            }
            else if (field.Value != null)
            {
                // Variable lookups inside the value go through container.Fields, so a field
                // referring to an undeclared name throws during this step.
                field.SpecificType.Type = DetermineType(field.Value, container);

            }
            else
            {
                field.SpecificType.Type = ExpressionVarHolder.KeywordType.None;
            }


            if (field.isTypeScripted && field.SpecificType.Type != ExpressionVarHolder.KeywordType.None && field.SpecificType.Type != field.SpecificType.Type)
            {
                throw Syntax($"Field '{field.Name}' type mismatch: declared as {field.SpecificType}, inferred as {field.SpecificType}.");
            }
        }

        /// <summary>
        /// Copies into childModel every parent field whose key the child lacks, so a field the
        /// child declares under the same key replaces the parent's. The parent comes from
        /// ModelResolver when one is set, otherwise from a name search in the global ModelHandler.
        /// A missing parent raises LOT2002 at _parentModelToken.
        /// </summary>
        private void InheritFieldsFromParentModel(ModelProvider childModel, string parentModelName)
        {
            var parentModel = ModelResolver != null
                ? ModelResolver(parentModelName)
                : Models.ModelHandler.FindModel(m => m.Name == parentModelName);

            if (parentModel == null)
            {
                throw Syntax(
                    $"Parent model '{parentModelName}' not found. Make sure the parent model is defined before the child model '{childModel.Name}'.",
                    _parentModelToken, "LOT2002");
            }

            foreach (var parentField in parentModel.Fields)
            {
                if (!childModel.Fields.ContainsKey(parentField.Key))
                {
                    // The clone gets its own ExpressionVarHolder, Transformations list and Fields
                    // dictionary, so type inference or edits on the child do not write into the
                    // parent's field. Value, TriggerCondition and the individual transformation
                    // entries are assigned directly rather than copied.
                    var clonedField = new ModelProvider.ModelField
                    {
                        Name = parentField.Value.Name,
                        Description = parentField.Value.Description,
                        SpecificType = new ExpressionVarHolder(parentField.Value.SpecificType.Type, parentField.Value.SpecificType.ExpressionTypeAdditionalInfo),
                        Value = parentField.Value.Value,
                        MappedTopic = parentField.Value.MappedTopic,
                        IsNested = parentField.Value.IsNested,
                        IsCollection = parentField.Value.IsCollection,
                        IsDeclaredField = parentField.Value.IsDeclaredField,
                        DeclaredModelName = parentField.Value.DeclaredModelName,
                        isUsedInTrigger = parentField.Value.isUsedInTrigger,
                        TriggerCondition = parentField.Value.TriggerCondition,
                        isTypeScripted = parentField.Value.isTypeScripted,
                        isTrigger = parentField.Value.isTrigger,
                        MqttClientID = childModel.MqttClientID,
                        Transformations = new List<TransformationNode>(parentField.Value.Transformations),
                        Fields = new Dictionary<string, ModelProvider.ModelField>(),
                        ProtoScalar = parentField.Value.ProtoScalar
                    };

                    foreach (var nested in parentField.Value.Fields)
                    {
                        // Nested fields are copied recursively with the child's client id, so
                        // every level of the inherited tree is detached from the parent.
                        clonedField.Fields[nested.Key] = DeepCopyModelField(nested.Value, childModel.MqttClientID);
                    }

                    childModel.Fields[parentField.Key] = clonedField;
                }
            }

            // BaseTopic, Qos and Retain are inherited only when the child still holds the default
            // of empty, 0 or false. For example, a child with Qos 0 under a parent with Qos 1 ends
            // up with Qos 1.
            if (string.IsNullOrEmpty(childModel.BaseTopic) && !string.IsNullOrEmpty(parentModel.BaseTopic))
            {
                childModel.BaseTopic = parentModel.BaseTopic;
            }

            if (childModel.Qos == 0 && parentModel.Qos != 0)
            {
                childModel.Qos = parentModel.Qos;
            }

            if (!childModel.Retain && parentModel.Retain)
            {
                childModel.Retain = parentModel.Retain;
            }
        }

        /// <summary>
        /// Recursive counterpart of the clone in InheritFieldsFromParentModel. It builds a fresh
        /// field with its own type holder, transformation list and nested dictionary, and stamps
        /// clientId on the copy and on every descendant.
        /// </summary>
        private ModelProvider.ModelField DeepCopyModelField(ModelProvider.ModelField source, string clientId)
        {
            var copy = new ModelProvider.ModelField
            {
                Name = source.Name,
                Description = source.Description,
                SpecificType = new ExpressionVarHolder(source.SpecificType.Type, source.SpecificType.ExpressionTypeAdditionalInfo),
                Value = source.Value,
                MappedTopic = source.MappedTopic,
                IsNested = source.IsNested,
                IsCollection = source.IsCollection,
                IsDeclaredField = source.IsDeclaredField,
                DeclaredModelName = source.DeclaredModelName,
                isUsedInTrigger = source.isUsedInTrigger,
                TriggerCondition = source.TriggerCondition,
                isTypeScripted = source.isTypeScripted,
                isTrigger = source.isTrigger,
                MqttClientID = clientId,
                Transformations = new List<TransformationNode>(source.Transformations),
                Fields = new Dictionary<string, ModelProvider.ModelField>(),
                ProtoScalar = source.ProtoScalar
            };

            foreach (var nested in source.Fields)
            {
                copy.Fields[nested.Key] = DeepCopyModelField(nested.Value, clientId);
            }

            return copy;
        }

        // Helper methods for expression parsing

        public ASTNode ParseExpression()
        {
            // Entry point of the precedence chain, lowest to highest: OR, AND, equality,
            // relational, additive, multiplicative, primary. For example, a OR b AND c parses as
            // OR(a, AND(b, c)).
            return ParseLogicalOrExpression();
        }

        private ASTNode ParseLogicalOrExpression()
        {
            var left = ParseLogicalAndExpression();

            // Every level loops this way to build left-associative trees. For example, a OR b OR c
            // becomes OR(OR(a, b), c).
            while (CurrentToken != null && CurrentToken.Type == TokenType.OR)
            {
                var operatorToken = CurrentToken.Type;
                ConsumeToken();
                var right = ParseLogicalAndExpression();

                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorToken,
                    Right = right
                };
            }

            return left;
        }

        private ASTNode ParseLogicalAndExpression()
        {
            var left = ParseEqualityExpression();

            while (CurrentToken != null && CurrentToken.Type == TokenType.AND)
            {
                var operatorToken = CurrentToken.Type;
                ConsumeToken();
                var right = ParseEqualityExpression();

                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorToken,
                    Right = right
                };
            }

            return left;
        }

        private ASTNode ParseEqualityExpression()
        {
            var left = ParseRelationalExpression();

            // EQUALS, NOT_EQUALS and EQUALS_EQUALS are all accepted here as equality operators,
            // and each is recorded as its own token type in the node.
            while (CurrentToken != null &&
                   (CurrentToken.Type == TokenType.EQUALS ||
                    CurrentToken.Type == TokenType.NOT_EQUALS ||
                    CurrentToken.Type == TokenType.EQUALS_EQUALS))
            {
                // The left operand is converted before the operator is inspected, so the regex and
                // payload-type branches below also receive the converted form.
                left = AsComparableTopicOperand(left);
                var operatorToken = CurrentToken.Type;
                ConsumeToken();
                // Both == REGEX and != REGEX take a relational-level pattern and build a
                // RegexMatchExpression, with != setting Negate. The continue lets further equality
                // operators chain onto the result.
                if ((operatorToken == TokenType.EQUALS_EQUALS ||
                     operatorToken == TokenType.NOT_EQUALS) &&
                    CurrentToken != null &&
                    CurrentToken.Type == TokenType.REGEX)
                {
                    ConsumeToken();
                    var pattern = ParseRelationalExpression();
                    left = new RegexMatchExpression
                    {
                        Source = left,
                        Pattern = pattern,
                        Negate = (operatorToken == TokenType.NOT_EQUALS)
                    };
                    continue;
                }
                // Only == followed by PROTO_KEY or JSON_KEY becomes a PayloadTypeCheckExpression.
                // With != those keys are not special and are parsed as an ordinary right operand.
                if (operatorToken == TokenType.EQUALS_EQUALS && CurrentToken != null && CurrentToken.Type == TokenType.PROTO_KEY)
                {
                    ConsumeToken();
                    left = new PayloadTypeCheckExpression { Source = left, IsProto = true };
                    continue;
                }
                if (operatorToken == TokenType.EQUALS_EQUALS && CurrentToken != null && CurrentToken.Type == TokenType.JSON_KEY)
                {
                    ConsumeToken();
                    left = new PayloadTypeCheckExpression { Source = left, IsProto = false };
                    continue;
                }
                // The right operand gets the same topic conversion as the left, so both sides of a
                // plain comparison are treated alike.
                var right = AsComparableTopicOperand(ParseRelationalExpression());

                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorToken,
                    Right = right
                };
            }

            return left;
        }

        /// <summary>
        /// Replaces a TopicExistsExpression operand with a GetExpression on the same TopicName.
        /// Every other node passes through unchanged.
        /// </summary>
        private static ASTNode AsComparableTopicOperand(ASTNode operand) =>
            operand is TopicExistsExpression texists
                ? new GetExpression { TopicExpr = texists.TopicName }
                : operand;

        private ASTNode ParseRelationalExpression()
        {
            var left = ParseAdditiveExpression();

            while (CurrentToken != null &&
                   (CurrentToken.Type == TokenType.GREATER_THAN ||
                    CurrentToken.Type == TokenType.LOWER_THAN ||
                    CurrentToken.Type == TokenType.GREATER_THAN_OR_EQUAL ||
                    CurrentToken.Type == TokenType.LOWER_THAN_OR_EQUAL ||
                    CurrentToken.Type == TokenType.CONTAINS))
            {
                left = AsComparableTopicOperand(left);
                var operatorToken = CurrentToken.Type;
                ConsumeToken();
                // Both operands of a relational or CONTAINS operator pass through the topic
                // conversion, and the right side is parsed at additive level. For example, a > b +
                // 1 compares a with (b + 1).
                var right = AsComparableTopicOperand(ParseAdditiveExpression());

                // Check if this is a CONTAINS expression
                if (operatorToken == TokenType.CONTAINS)
                {
                    // CONTAINS builds a dedicated node with Object taken from the left and Item
                    // from the right, rather than a BinaryExpression, so it never reaches the
                    // binary rules in DetermineType.
                    left = new ContainsExpression
                    {
                        Object = left,
                        Item = right
                    };
                }
                else
                {
                    left = new BinaryExpression
                    {
                        Left = left,
                        Operator = operatorToken,
                        Right = right
                    };
                }
            }

            return left;
        }

        private ASTNode ParseAdditiveExpression()
        {
            // Additive binds tighter than relational and looser than multiplicative. For example,
            // a - b - c becomes ((a - b) - c), and a + b * c becomes a + (b * c).
            var left = ParseMultiplicativeExpression();

            while (CurrentToken != null &&
                   (CurrentToken.Type == TokenType.PLUS ||
                    CurrentToken.Type == TokenType.MINUS))
            {
                var operatorToken = CurrentToken.Type;
                ConsumeToken();
                var right = ParseMultiplicativeExpression();

                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorToken,
                    Right = right
                };
            }

            return left;
        }

        private ASTNode ParseMultiplicativeExpression()
        {
            // Highest binary level, covering MULTIPLY, DIVIDE and PERCENTAGE, with operands from
            // ParsePrimaryExpression. For example, a * b % c becomes ((a * b) % c).
            var left = ParsePrimaryExpression();

            while (CurrentToken != null &&
                   (CurrentToken.Type == TokenType.MULTIPLY ||
                    CurrentToken.Type == TokenType.DIVIDE ||
                    CurrentToken.Type == TokenType.PERCENTAGE))
            {
                var operatorToken = CurrentToken.Type;
                ConsumeToken();
                var right = ParsePrimaryExpression();

                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorToken,
                    Right = right
                };
            }

            return left;
        }
    }

}
