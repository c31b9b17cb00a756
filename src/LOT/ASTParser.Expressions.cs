using TalroTix.Models;
using TalroTix.Rules;
using static TalroTix.Models.ModelHandler;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>Copies the parent model's fields that the child does not declare itself, and
        /// takes over BaseTopic, Qos and Retain when the child leaves them unset.</summary>
        private void InheritFieldsFromParentModel(ModelProvider childModel, string parentModelName)
        {
            // An injected ModelResolver takes precedence; only without one is the shared
            // ModelHandler registry searched by exact name.
            ModelProvider parentModel = ModelResolver != null
                ? ModelResolver(parentModelName)
                : ModelHandler.FindModel(m => m.Name == parentModelName);

            // Lookup happens at the point of inheritance, so the parent must already be registered
            // when the child is processed. A parent defined later in the script is reported here.
            if (parentModel == null)
            {
                throw Syntax($"Parent model '{parentModelName}' not found. " +
                             $"Make sure the parent model is defined before the child model '{childModel.Name}'.",
                    _parentModelToken, "LOT2002");
            }

            foreach (KeyValuePair<string, ModelProvider.ModelField> fieldEntry in parentModel.Fields)
            {
                // Fields the child declares win. A parent field is added only when its key is
                // missing, so existing child entries are never overwritten or merged.
                if (!childModel.Fields.ContainsKey(fieldEntry.Key))
                {
                    // Create a deep copy of the field to avoid shared references
                    ModelProvider.ModelField fieldCopy = new ModelProvider.ModelField
                    {
                        Name = fieldEntry.Value.Name,
                        Description = fieldEntry.Value.Description,
                        SpecificType = new ExpressionVarHolder(fieldEntry.Value.SpecificType.Type, fieldEntry.Value.SpecificType.ExpressionTypeAdditionalInfo),
                        Value = fieldEntry.Value.Value,
                        MappedTopic = fieldEntry.Value.MappedTopic,
                        IsNested = fieldEntry.Value.IsNested,
                        IsCollection = fieldEntry.Value.IsCollection,
                        IsDeclaredField = fieldEntry.Value.IsDeclaredField,
                        DeclaredModelName = fieldEntry.Value.DeclaredModelName,
                        isUsedInTrigger = fieldEntry.Value.isUsedInTrigger,
                        TriggerCondition = fieldEntry.Value.TriggerCondition,
                        isTypeScripted = fieldEntry.Value.isTypeScripted,
                        isTrigger = fieldEntry.Value.isTrigger,
                        MqttClientID = childModel.MqttClientID,
                        Transformations = new List<TransformationNode>(fieldEntry.Value.Transformations),
                        // Deep copy nested Fields dictionary
                        Fields = new Dictionary<string, ModelProvider.ModelField>(),
                        ProtoScalar = fieldEntry.Value.ProtoScalar,
                        HasExplicitDefault = fieldEntry.Value.HasExplicitDefault,
                        DefaultConstant = fieldEntry.Value.DefaultConstant,
                        IsBinding = fieldEntry.Value.IsBinding,
                        Constraints = new List<TalroTix.Models.FieldConstraint>(fieldEntry.Value.Constraints)
                    };

                    // Deep copy nested fields recursively
                    foreach (var nestedEntry in fieldEntry.Value.Fields)
                    {
                        // Nested levels are copied recursively with the child's client ID too, so
                        // every level of an inherited subtree reports the child's MqttClientID
                        // rather than the parent's.
                        fieldCopy.Fields[nestedEntry.Key] = DeepCopyModelField(nestedEntry.Value, childModel.MqttClientID);
                    }

                    // The copy is stored under the parent's dictionary key, which may differ from
                    // fieldCopy.Name if the two were ever out of step.
                    childModel.Fields[fieldEntry.Key] = fieldCopy;
                }
            }

            // Inherit BaseTopic from parent if child doesn't have one
            if (string.IsNullOrEmpty(childModel.BaseTopic) && !string.IsNullOrEmpty(parentModel.BaseTopic))
            {
                childModel.BaseTopic = parentModel.BaseTopic;
            }

            // Inherit Qos and Retain from parent if child doesn't have them set
            if (childModel.Qos == 0 && parentModel.Qos != 0)
            {
                childModel.Qos = parentModel.Qos;
            }
            // A Retain of false counts as unset, so a parent with Retain true always turns it on
            // for the child. A child cannot opt out here.
            if (!childModel.Retain && parentModel.Retain)
            {
                childModel.Retain = parentModel.Retain;
            }

            // Inherited field paths need fresh constraint suggestions.
            RefreshModelConstraintVocabulary(childModel);
        }

        /// <summary>
        /// Deep copies a ModelField including all nested fields recursively.
        /// </summary>
        private ModelProvider.ModelField DeepCopyModelField(ModelProvider.ModelField source, string clientId)
        {
            // SpecificType, Fields and the two lists are new instances. The list copies still hold
            // the same TransformationNode and FieldConstraint element references as the source.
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
                ProtoScalar = source.ProtoScalar,
                HasExplicitDefault = source.HasExplicitDefault,
                DefaultConstant = source.DefaultConstant,
                IsBinding = source.IsBinding,
                Constraints = new List<TalroTix.Models.FieldConstraint>(source.Constraints)
            };

            // Recursion depth equals the nesting depth of the field tree. Each level gets its own
            // dictionary, so edits to the copy do not reach the source tree.
            foreach (var nestedEntry in source.Fields)
            {
                copy.Fields[nestedEntry.Key] = DeepCopyModelField(nestedEntry.Value, clientId);
            }

            return copy;
        }

        /// <summary>
        /// Precedence climbs from OR (loosest) through AND, NOT, equality, relational and additive
        /// to multiplicative (tightest).
        /// </summary>
        public ASTNode ParseExpression() // Expression entry point
        {
            return ParseLogicalOrExpression();
        }

        /// <summary>
        /// Parses logical OR expressions: logicAndExpr (OR logicAndExpr)*
        /// </summary>
        private ASTNode ParseLogicalOrExpression()
        {
            ASTNode left = ParseLogicalAndExpression();
            // Left-associative: a OR b OR c builds (a OR b) OR c. Each operand is parsed at AND
            // level, so AND binds tighter.
            while (CurrentToken != null && CurrentToken.Type == TokenType.OR)
            {
                var operatorType = CurrentToken.Type;
                this.ConsumeToken();
                ASTNode right = ParseLogicalAndExpression();
                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorType,
                    Right = right
                };
            }
            return left;
        }

        /// <summary>
        /// Parses logical AND expressions: notExpr (AND notExpr)*
        /// </summary>
        private ASTNode ParseLogicalAndExpression()
        {
            // Left-associative like OR: a AND b AND c builds (a AND b) AND c.
            ASTNode left = ParseNotExpression();
            while (CurrentToken != null && CurrentToken.Type == TokenType.AND)
            {
                var operatorType = CurrentToken.Type;
                this.ConsumeToken();
                ASTNode right = ParseNotExpression();
                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorType,
                    Right = right
                };
            }
            return left;
        }

        /// <summary>
        /// Parses NOT expressions: NOT equalityExpr | equalityExpr
        /// </summary>
        private ASTNode ParseNotExpression()
        {
            // NOT wraps one equality expression. NOT a == b means NOT (a == b), but NOT a AND b
            // means (NOT a) AND b.
            if (CurrentToken != null && CurrentToken.Type == TokenType.NOT)
            {
                this.ConsumeToken();
                // A directly repeated NOT is refused; the script author must
                // either drop the operators or add parentheses for clarity.
                if (CurrentToken != null && CurrentToken.Type == TokenType.NOT)
                {
                    // The operand is parsed at equality level, so a second NOT is never reached
                    // through the operand path. It has to be caught here or it would surface as an
                    // unrelated error further down.
                    throw Syntax(
                        "Unary NOT takes one operand; nest with parentheses, e.g. NOT (NOT …).");
                }
                ASTNode operand = ParseEqualityExpression();
                return new UnaryOperationExpression
                {
                    Operator = TokenType.NOT,
                    Operand = operand
                };
            }
            return ParseEqualityExpression();
        }

        private ASTNode ParseEqualityExpression()
        {
            ASTNode left = ParseRelationalExpression();
            while (CurrentToken != null && (CurrentToken.Type == TokenType.EQUALS ||
                                            CurrentToken.Type == TokenType.NOT_EQUALS ||
                                            CurrentToken.Type == TokenType.EQUALS_EQUALS))
            {
                // The left side is converted before the operator is consumed, so a topic-existence
                // node never ends up as a comparison operand.
                left = AsComparableTopicOperand(left);

                Token opToken = CurrentToken;
                var operatorType = CurrentToken.Type;
                this.ConsumeToken();
                // Regex match sugar: `X == /pattern/` (or `!= /…/`)
                if ((operatorType == TokenType.EQUALS_EQUALS || operatorType == TokenType.NOT_EQUALS)
                    && CurrentToken != null && CurrentToken.Type == TokenType.REGEX)
                {
                    this.ConsumeToken();
                    // The pattern is parsed at relational level with interpolation turned off.
                    // Because of that level, the pattern cannot itself contain ==, != or =.
                    ASTNode rxPattern = WithoutInterpolation(ParseRelationalExpression);
                    left = new RegexMatchExpression
                    {
                        Source = left,
                        Pattern = rxPattern,
                        Negate = operatorType == TokenType.NOT_EQUALS
                    };
                    // Skips the type and model branches below. X == /a/ == true can still chain,
                    // with the regex match as the new left side.
                    continue;
                }

                if (operatorType == TokenType.EQUALS_EQUALS &&
                    CurrentToken != null &&
                    CurrentToken.Type == TokenType.PROTO_KEY)
                {
                    this.ConsumeToken();
                    left = new PayloadTypeCheckExpression
                    {
                        Source = left,
                        IsProto = true,
                        IsFormatCheck = true,
                        Acumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.BOOL)
                    };
                }
                else if (operatorType == TokenType.EQUALS_EQUALS &&
                         CurrentToken != null &&
                         CurrentToken.Type == TokenType.JSON_KEY)
                {
                    this.ConsumeToken();
                    left = new PayloadTypeCheckExpression
                    {
                        Source = left,
                        IsProto = false,
                        IsFormatCheck = true,
                        Acumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.BOOL)
                    };
                }
                else
                // `PAYLOAD IS <ModelType>` — model-conformance predicate. Only exists
                // as a relational RHS: the LHS must be a PAYLOAD expression and the
                // operator must be `==` / `IS`. Anything else falls through to the
                // normal BinaryExpression path so other payload comparisons still win.
                {
                    // Only PAYLOAD with no topic qualifies, and the operator token must be spelled
                    // exactly "IS" in upper case. An equality written with symbols never
                    // qualifies.
                    bool canBePayloadIs = operatorType == TokenType.EQUALS_EQUALS &&
                                          left is PayloadExpression pLeft && pLeft.Topic == null &&
                                          string.Equals(opToken?.Value, "IS", StringComparison.Ordinal);

                    // In a FOR PublishPayload rule `PAYLOAD IS <TYPE>` is refused outright; the
                    // valid spellings are `GET PAYLOAD IS INT` or `PAYLOAD IS model`.
                    if (canBePayloadIs
                        && _ruleBodyOperation == OperationType.PublishPayload
                        && CurrentToken != null
                        && IsTypeToken(CurrentToken))
                    {
                        throw Syntax(
                            $"PAYLOAD IS requires a model name in a FOR PublishPayload rule " +
                            $"(got '{CurrentToken.Value}'). To check one field's type use " +
                            $"GET JSON \"<field>\" IN PAYLOAD AS <TYPE>.",
                            CurrentToken, "LOT1001");
                    }

                    // Type keywords are tried before model names. An identifier accepted as a type
                    // keyword becomes a type check, never a model reference.
                    if (operatorType == TokenType.EQUALS_EQUALS &&
                        CurrentToken != null &&
                        TryParseSetterAsTypeKeyword(out ExpressionVarHolder.KeywordType lotType) &&
                        lotType != ExpressionVarHolder.KeywordType.UNKNOWN)
                    {
                        left = new PayloadTypeCheckExpression
                        {
                            Source = left,
                            IsFormatCheck = false,
                            LotType = lotType,
                            Acumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.BOOL)
                        };
                    }
                    else
                    {
                        // A following DOT means a member path such as x.y. That case falls through
                        // to an ordinary comparison instead of a model reference.
                        if (canBePayloadIs
                            && CurrentToken != null
                            && CurrentToken.Type == TokenType.IDENTIFIER
                            && PeekToken()?.Type != TokenType.DOT)
                        {
                            // `PAYLOAD IS <MODEL>` names a model, so it is only legal in a
                            // FOR PublishPayload rule (or where no rule operation is set).
                            Token modelRef = CurrentToken;
                            // A rule with no operation set (null) is allowed through; only a
                            // concrete non-PublishPayload operation is rejected.
                            if (_ruleBodyOperation is OperationType op
                                && op != OperationType.PublishPayload)
                            {
                                throw Syntax(
                                    $"PAYLOAD IS {modelRef.Value} is only valid in a DEFINE RULE … FOR PublishPayload rule " +
                                    $"(this rule is FOR {op}). Payload conditions are evaluated only by PublishPayload rules.",
                                    modelRef, "LOT1001");
                            }

                            ConsumeToken(); // consume model name

                            var isModel = new PayloadIsModelExpression
                            {
                                ModelName = modelRef.Value ?? "",
                                Acumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.BOOL)
                            };

                            // Outside the publish pipeline the check also keeps a plain
                            // comparison of the left side against the name.
                            if (_ruleBodyOperation != OperationType.PublishPayload)
                            {
                                isModel.OutsidePublishPayloadComparison = new BinaryExpression
                                {
                                    Left = left,
                                    Operator = operatorType,
                                    Right = new VariableExpression { Name = modelRef.Value! }
                                };
                            }

                            left = isModel;
                        }
                        else
                        {
                            // The right side is also unwrapped from a topic-existence node, so
                            // both operands compare resolved values.
                            ASTNode right = AsComparableTopicOperand(ParseRelationalExpression());
                            left = new BinaryExpression
                            {
                                Left = left,
                                Operator = operatorType,
                                Right = right
                            };
                        }
                    }
                }
            }

            return left;
        }

        /// <summary>`LAST PAYLOAD ON TOPIC "t" == JSON(…)` should compare resolved payload values,
        /// not the `TOPIC … IS EXISTS` presence predicate.</summary>
        private static ASTNode AsComparableTopicOperand(ASTNode operand)
        {
            // Only the outer node is rewritten. A TopicExistsExpression nested deeper, such as
            // inside parentheses, is left as it is.
            if (operand is TopicExistsExpression topicExists)
                return new GetExpression { TopicExpr = topicExists.TopicName };
            return operand;
        }

        private ASTNode ParseRelationalExpression()
        {
            ASTNode left = ParseAdditiveExpression();
            // IN arrives as a TO token whose text is IN, matched case-insensitively. Other TO
            // tokens end the loop.
            while (CurrentToken != null && (CurrentToken.Type == TokenType.GREATER_THAN ||
                                            CurrentToken.Type == TokenType.LOWER_THAN ||
                                            CurrentToken.Type == TokenType.GREATER_THAN_OR_EQUAL ||
                                            CurrentToken.Type == TokenType.LOWER_THAN_OR_EQUAL ||
                                            CurrentToken.Type == TokenType.CONTAINS ||
                                            (CurrentToken.Type == TokenType.TO && CurrentToken.Value.Equals("IN", StringComparison.OrdinalIgnoreCase))))
            {
                left = AsComparableTopicOperand(left);

                var operatorType = CurrentToken.Type;
                string operatorValue = CurrentToken.Value;
                this.ConsumeToken();

                // The right side is parsed at additive level, so a < b + 1 compares against the
                // sum. Chains such as a < b < c apply left to right.
                ASTNode right = AsComparableTopicOperand(ParseAdditiveExpression());

                if (operatorType == TokenType.CONTAINS)
                {
                    left = new ContainsExpression
                    {
                        Object = left,
                        Item = right
                    };
                }
                else if (operatorType == TokenType.TO && operatorValue.Equals("IN", StringComparison.OrdinalIgnoreCase))
                {
                    // `item IN container` — the container lands in the 'Object' slot and the
                    // LHS in 'Item', mirroring the CONTAINS form.
                    left = new ContainsExpression
                    {
                        Object = right,
                        Item = left
                    };
                    // Only the IN form sets the result type to BOOL here; the CONTAINS form keeps
                    // whatever type the new node starts with.
                    left.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                }
                else
                {
                    left = new BinaryExpression
                    {
                        Left = left,
                        Operator = operatorType,
                        Right = right
                    };
                }
            }

            return left;
        }

        private ASTNode ParseAdditiveExpression()
        {
            ASTNode left = ParseMultiplicativeExpression();
            // Left-associative: a - b - c builds (a - b) - c.
            while (CurrentToken != null && (CurrentToken.Type == TokenType.PLUS ||
                                            CurrentToken.Type == TokenType.MINUS))
            {
                var operatorType = CurrentToken.Type;
                this.ConsumeToken();
                ASTNode right = ParseMultiplicativeExpression();
                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorType,
                    Right = right
                };
            }
            return left;
        }

        private ASTNode ParseMultiplicativeExpression()
        {
            ASTNode left = ParsePrimaryExpression();
            // These bind tighter than + and -, so a + b * c builds a + (b * c). PERCENTAGE sits at
            // the same level as * and /.
            while (CurrentToken != null && (CurrentToken.Type == TokenType.MULTIPLY ||
                                            CurrentToken.Type == TokenType.DIVIDE ||
                                            CurrentToken.Type == TokenType.PERCENTAGE))
            {
                var operatorType = CurrentToken.Type;
                this.ConsumeToken();
                ASTNode right = ParsePrimaryExpression();
                left = new BinaryExpression
                {
                    Left = left,
                    Operator = operatorType,
                    Right = right
                };
            }
            return left;
        }

        private static bool IsConnectorStatusFieldName(string name)
        {
            // Null or empty names are rejected before the set lookup.
            return !string.IsNullOrEmpty(name) && ConnectorStatusFieldNames.Contains(name);
        }

        /// <summary>True when <paramref name="name"/> is not exact case but its upper-case form
        /// is a known field — a `GET CONNECTOR_STATUSES … [name]` footgun.</summary>
        private static bool IsWrongCaseConnectorStatusFieldName(string name)
        {
            // For example, "type" returns true when "TYPE" is a known field, while "TYPE" itself
            // returns false because it matches exactly.
            return !string.IsNullOrEmpty(name)
                && !ConnectorStatusFieldNames.Contains(name)
                && ConnectorStatusFieldNames.Contains(name.ToUpperInvariant());
        }

        private static bool TryGetConnectorStatusFieldToken(Token token, out string field)
        {
            field = "";
            if (token == null)
                return false;
            // The name is kept exactly as written. TYPE and TIMESTAMP come through as keyword
            // tokens, so they are mapped to their canonical names separately.
            if (token.Type == TokenType.IDENTIFIER && IsConnectorStatusFieldName(token.Value))
            {
                field = token.Value;
                return true;
            }
            if (token.Type == TokenType.TYPE)
            {
                field = "TYPE";
                return true;
            }
            if (token.Type == TokenType.TIMESTAMP)
            {
                field = "TIMESTAMP";
                return true;
            }

            return false;
        }

        private static bool IsStringMethodName(string name)
        {
            return !string.IsNullOrEmpty(name) && StringMethodNames.Contains(name);
        }

        /// <summary>Rejects a trailing EDGE keyword after a flow tail with one clear diagnostic.</summary>
        private void RejectEdgeSuffix(string keyword)
        {
            if (CurrentToken != null
                && CurrentToken.Type == TokenType.IDENTIFIER
                && string.Equals(CurrentToken.Value, "EDGE", StringComparison.Ordinal))
            {
                // Thrown before any tail is parsed, so EDGE never reaches a later, less specific
                // error.
                throw Syntax(
                    $"Write ON TOPIC \"…\" {keyword}, without EDGE.");
            }
        }

        private static bool IsMathMethodName(string name)
        {
            return !string.IsNullOrEmpty(name) && MathMethodNames.Contains(name);
        }

        private static bool IsArrayOnlyMethodName(string name)
        {
            return !string.IsNullOrEmpty(name) && ArrayOnlyMethodNames.Contains(name);
        }

        /// <summary>
        /// Array-only methods arrive as upper-case {@code TokenType.IDENTIFIER} tokens;
        /// FIRST arrives as its own keyword token.
        /// </summary>
        private static bool TryGetArrayOnlyMethodName(Token token, out string method)
        {
            method = "";
            if (token == null)
                return false;

            // FIRST is a RESERVED keyword on its own (TokenType.FIRST). Surface it through
            // the array-method detection path so `payload._SkyPoints.FIRST` actually
            // dispatches to ArrayMethodExpression instead of parsing `FIRST` as a
            // bare member-tail and confusing the visitor.
            if (token.Type == TokenType.FIRST
                && string.Equals(token.Value, "FIRST", StringComparison.Ordinal))
            {
                method = "FIRST";
                return true;
            }

            // Only all-upper-case spellings are accepted. For example, "length" is rejected even
            // when the name set would match it.
            if (token.Type == TokenType.IDENTIFIER
                && IsArrayOnlyMethodName(token.Value)
                && string.Equals(token.Value, token.Value.ToUpperInvariant(), StringComparison.Ordinal))
            {
                // The value is already upper case at this point, so the result equals token.Value.
                method = token.Value.ToUpperInvariant();
                return true;
            }

            return false;
        }

        /// <summary>Which array methods produce scalars (so they can participate in arithmetic).</summary>
        private static bool ArrayMethodReturnsNumber(string method) =>
            method == "LENGTH" || method == "SUM" || method == "AVERAGE";

        /// <summary>Which array methods produce arrays (so they can participate in array-method chains).</summary>
        private static bool ArrayMethodReturnsArray(string method) =>
            method == "SLICE" || method == "APPEND" || method == "REMOVE_AT" || method == "SORT";

        /// <summary>Receivers that may start an array-method chain: payload paths, arrays,
        /// array results, SPLIT results, key lists, short member values and braced variables.</summary>
        private static bool IsArrayMethodReceiver(ASTNode node)
        {
            // A string SLICE counts only when its own target is an array receiver, checked
            // recursively down the chain. A SPLIT result counts whatever its target is.
            if (node is ParenthesizedExpression ||
                node is PayloadExpression ||
                node is ArrayExpression ||
                node is ArrayMethodExpression ||
                node is ArrayIndexExpression ||
                (node is StringMethodExpression sm && sm.Method.Equals("SPLIT", StringComparison.OrdinalIgnoreCase)) ||
                (node is StringMethodExpression sl &&
                 sl.Method.Equals("SLICE", StringComparison.OrdinalIgnoreCase) &&
                 IsArrayMethodReceiver(sl.Target)) ||
                (node is JsonMemberExpression jm && jm.KeysKind == JsonMemberExpression.JsonKeysKind.Keys) ||
                IsShortMemberValue(node) ||
                (node is VariableExpression mav && mav.Braced))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Recognises a string-method name. Identifier tokens match the name set directly;
        /// promoted keyword tokens are accepted only in canonical upper-case spelling.
        /// </summary>
        private static bool TryGetStringMethodName(Token token, out string method)
        {
            method = "";
            if (token == null)
                return false;

            // Identifier tokens keep the spelling as written; only the name set decides.
            if (token.Type == TokenType.IDENTIFIER && IsStringMethodName(token.Value))
            {
                method = token.Value;
                return true;
            }

            // Keyword-typed tokens are accepted only in upper-case spelling, so a lower-case
            // keyword is never read as a method.
            if (StringMethodKeywordTypes.Contains(token.Type)
                && IsStringMethodName(token.Value)
                && string.Equals(token.Value, token.Value.ToUpperInvariant(), StringComparison.Ordinal))
            {
                method = token.Value.ToUpperInvariant();
                return true;
            }

            return false;
        }

        /// <summary>Whether a string-method invocation produces a number scalar. Used to
        /// gate {@code payload._foo.LENGTH + 1} so non-numeric returns (UPPER, SUBSTRING...)
        /// sans parens still fail loud.</summary>
        private static bool StringMethodReturnsNumber(string method) =>
            method == "LENGTH";

        /// <summary>
        /// True when the receiver of a string-method chain is string-shaped: parenthesised
        /// expressions, string-returning datetime methods, payload paths, string and array
        /// method results, arrays, key lists, short member values, braced variables and
        /// string literals.
        /// </summary>
        private static bool IsStringMethodReceiver(ASTNode node)
        {
            // DateTime receivers (e.g. <c>payload._CreatedDate.FORMAT("yyyy-MM-dd").TO_LOWER()</c>) chain
            // straight through a parenthesised source and DatetimeMethodExpression so the visitor can route
            // them to its existing string-method dispatcher.
            if (node is ParenthesizedExpression ||
                (node is DatetimeMethodExpression dtm && DatetimeMethodReturnsString(dtm.Method)) ||
                node is PayloadExpression ||
                node is StringMethodExpression ||
                node is ArrayExpression ||
                node is ArrayMethodExpression ||
                node is ArrayIndexExpression ||
                IsShortMemberValue(node) ||
                (node is JsonMemberExpression jm && jm.KeysKind == JsonMemberExpression.JsonKeysKind.Keys) ||
                (node is VariableExpression mavs && mavs.Braced) ||
                (node is LiteralExpression lit && lit.Value?.Type == TokenType.STRING))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Leading <c>.</c> shorthand (<c>payload...</c> base) surfaces as {@code JsonMemberExpression} with
        /// {@code IsShortForm}, no key check and a non-empty path.
        /// </summary>
        private static bool IsShortMemberValue(ASTNode node) =>
            node is JsonMemberExpression jme &&
            jme.IsShortForm &&
            jme.HasKey == null &&
            jme.KeysKind == JsonMemberExpression.JsonKeysKind.None &&
            jme.Path.Count > 0;

        /// <summary>
        /// Receivers that legally produce a numeric scalar for math-method chaining:
        /// payload paths, short member values, key counts, another math method, numeric
        /// string/array/datetime method results, braced variables, number literals or a
        /// parenthesised expression. Anything else is rejected so a mis-shaped chain stops
        /// at parse time.
        /// </summary>
        private static bool IsMathMethodReceiver(ASTNode node)
        {
            // Payload navigation shapes that should legally feed into a math-method chain.
            if (node is ParenthesizedExpression ||
                node is PayloadExpression ||
                node is MathMethodExpression ||
                (node is StringMethodExpression se && StringMethodReturnsNumber(se.Method)) ||
                (node is ArrayMethodExpression ae && ArrayMethodReturnsNumber(ae.Method)) ||
                (node is DatetimeMethodExpression te && DatetimeMethodReturnsNumber(te.Method)) ||
                IsShortMemberValue(node) ||
                (node is JsonMemberExpression jme && jme.KeysKind == JsonMemberExpression.JsonKeysKind.KeysLength) ||
                (node is VariableExpression mavm && mavm.Braced) ||
                (node is LiteralExpression lit && lit.Value?.Type == TokenType.NUMBER))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for the datetime method names that produce a NUMBER. Used by
        /// <see cref="IsMathMethodReceiver"/> so e.g. <c>payload._T.YEAR() * 12</c>
        /// parses as a math chain without the user wrapping in parentheses.
        /// </summary>
        private static bool DatetimeMethodReturnsNumber(string method)
        {
            // Only these names feed math chains. Any other datetime method needs parentheses to be
            // used as a number.
            switch (method)
            {
                case "YEAR": case "HOUR": case "MONTH": case "DAY":
                case "MINUTE": case "SECOND":
                case "TO_INT":
                case "DAY_OF_WEEK": case "DAY_OF_YEAR":
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// True for the datetime method names that produce a STRING. Used by
        /// <see cref="IsStringMethodReceiver"/> so a chained
        /// <c>payload._T.FORMAT("yyyy").TO_LOWER()</c> still type-checks as a string.
        /// </summary>
        private static bool DatetimeMethodReturnsString(string method)
        {
            // Only these two results may start a string-method chain directly.
            return method == "FORMAT" || method == "TO_STRING";
        }

        /// <summary>Datetime-method name recognition against the known datetime method names.</summary>
        private static bool IsDatetimeMethodName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && DatetimeMethodNames.Contains(name);
        }

        /// <summary>Maps a token to a datetime-method name. Promoted keywords carry their dedicated
        /// TokenType ({@code TokenType.FORMAT} / {@code TokenType.ADD} / {@code TokenType.TO});
        /// identifier-shaped ones arrive as {@code TokenType.IDENTIFIER}.</summary>
        private static bool TryGetDatetimeMethodToken(Token token, out string method)
        {
            method = "";
            if (token == null) return false;

            if (token.Type == TokenType.IDENTIFIER && IsDatetimeMethodName(token.Value))
            {
                method = token.Value;
                return true;
            }
            // A lower-case "to" identifier does not match; the spelling must be exact.
            if (token.Type == TokenType.IDENTIFIER && token.Value.Equals("TO", StringComparison.Ordinal))
            {
                method = "TO";
                return true;
            }
            // FORMAT and ADD are promoted lexer keywords; tolerate the IDENTIFIER form too for
            // back-compat scripts authored before the keyword was reserved.
            if (token.Type == TokenType.FORMAT ||
                (token.Type == TokenType.IDENTIFIER && token.Value.Equals("FORMAT", StringComparison.Ordinal)))
            {
                method = "FORMAT";
                return true;
            }
            if (token.Type == TokenType.ADD ||
                (token.Type == TokenType.IDENTIFIER && token.Value.Equals("ADD", StringComparison.Ordinal)))
            {
                method = "ADD";
                return true;
            }
            // A TO keyword token is accepted whatever its text, including the IN spelling that
            // relational parsing uses.
            if (token.Type == TokenType.TO)
            {
                method = "TO";
                return true;
            }
            return false;
        }

        /// <summary>Datetime methods only legally sit on a date source — a payload subscript, a
        /// timestamp expression, another datetime method, a parenthesised expression, a string literal,
        /// a braced variable or a short member value (<c>payload.data…</c>). Anything else
        /// (a math-method result, a number literal, a bare identifier) gets rejected so the parse
        /// shape stays intact.</summary>
        private static bool IsDatetimeMethodReceiver(ASTNode node)
        {
            // Number literals and bare identifiers are not accepted. A string literal is accepted
            // as a date source.
            if (node is ParenthesizedExpression ||
                node is PayloadExpression ||
                node is DatetimeMethodExpression ||
                node is TimestampExpression ||
                node is TimestampFromExpression ||
                IsShortMemberValue(node) ||
                (node is VariableExpression ddm && ddm.Braced) ||
                (node is LiteralExpression lit && lit.Value?.Type == TokenType.STRING))
            {
                return true;
            }
            return false;
        }

        /// <summary>Reads a single time-unit identifier off the current token. Accepts bare
        /// identifiers only.</summary>
        private static bool TryReadTimeUnit(Token token, out string unit)
        {
            unit = "";
            if (token == null) return false;
            // Only identifier tokens are checked. A unit name that the lexer emits as a keyword is
            // not recognised.
            if (token.Type == TokenType.IDENTIFIER && DatetimeTimeUnits.Contains(token.Value))
            {
                unit = token.Value;
                return true;
            }
            return false;
        }

    }
}
