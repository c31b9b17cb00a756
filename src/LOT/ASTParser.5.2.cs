/*
 * Turns LOT tokens into AST nodes for MODEL definitions, their field declarations, SET-style
 * assignments with transformation chains, and PUBLISH statements aimed at a topic or a model.
 * Every method shares the parser's cursor: CurrentToken, PeekToken and direct reads of _tokens at
 * _position + 1 look ahead, and ConsumeToken advances. The code pairs each ExpectToken check with
 * a following ConsumeToken, so checking a token and moving past it are separate steps.
 * ParseModelDefinition drives model parsing: options first, then ParseModelFields (which recurses
 * for nested fields), then STORE and FETCH clauses, then body validation. Assignments and topic
 * publishes both route their values through ParseTransformations.
 */
using System;
using System.Collections.Generic;
using TalroTix.Serialization;
using static TalroTix.LOT.ExpressionVarHolder;

namespace TalroTix.LOT
{
    /// <summary>
    /// Parser that builds an Abstract Syntax Tree (AST) from LOT language tokens.
    /// Implements a recursive descent parser for the LOT domain-specific language.
    /// </summary>
    public partial class ASTParser
    {
        /// <summary>
        /// Checks if the current token sequence represents an ORDER BY clause.
        /// </summary>
        private bool IsOrderBy()
        {
            // ORDER arrives as a plain IDENTIFIER rather than a keyword, so both words are
            // compared by text, ignoring case. "order by" matches, and ORDER followed by anything
            // other than BY does not; the null-conditional on PeekToken handles ORDER as the last
            // token.
            return CurrentToken?.Type == TokenType.IDENTIFIER &&
                   string.Equals(CurrentToken.Value, "ORDER", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(PeekToken()?.Value, "BY", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses retain (bool) and qos (int) from the current token stream by delegating to ParseModelOptions().
        /// </summary>
        private (bool retain, int? qos) ParseRetainAndQos()
        {
            // The format part of the tuple is discarded, so a FORMAT clause in this position is
            // still consumed but its value is lost.
            var (retain, qos, _) = ParseModelOptions();
            return (retain, qos);
        }
        /// <summary>
        /// Overwrites format only when the current token is PROTO_KEY, JSON_KEY or BOTH, and
        /// consumes only that token; for any other token both format and the cursor stay as they
        /// were.
        /// </summary>
        private void ParseModelFormatValue(ref ModelOutputFormat format)
        {
            if (CurrentToken?.Type == TokenType.PROTO_KEY) { format = ModelOutputFormat.PROTOBUF; ConsumeToken(); }
            else if (CurrentToken?.Type == TokenType.JSON_KEY) { format = ModelOutputFormat.JSON; ConsumeToken(); }
            else if (CurrentToken?.Type == TokenType.BOTH) { format = ModelOutputFormat.BOTH; ConsumeToken(); }
        }
        /// <summary>
        /// Reads an unordered run of model options, where AND and TO serve as connectors. A later
        /// QOS token overrides an earlier one, so "QOS1 AND QOS2" yields 2. With no options at all
        /// it returns (false, null, JSON).
        /// </summary>
        private (bool retain, int? qos, ModelOutputFormat format) ParseModelOptions()
        {
            bool retain = false;
            int? qos = null;
            ModelOutputFormat format = ModelOutputFormat.JSON;
            // The loop also ends at end of input, returning whatever has been collected so far.
            while (CurrentToken != null)
            {
                switch (CurrentToken.Type)
                {
                    // Connectors are consumed even when no option follows them, so a trailing TO
                    // is swallowed before the loop stops at the next unrelated token.
                    case TokenType.AND:
                    case TokenType.TO:
                        ConsumeToken();
                        break;
                    case TokenType.RETAIN:
                        ConsumeToken();
                        retain = true;
                        break;
                    case TokenType.QOS0:
                        ConsumeToken();
                        qos = 0;
                        break;
                    case TokenType.QOS1:
                        ConsumeToken();
                        qos = 1;
                        break;
                    case TokenType.QOS2:
                        ConsumeToken();
                        qos = 2;
                        break;
                    case TokenType.FORMAT:
                        ConsumeToken();
                        ParseModelFormatValue(ref format);
                        break;
                    default:
                        // The first token that is not an option is left current for the caller; it
                        // is not consumed.
                        return (retain, qos, format);
                }
            }
            return (retain, qos, format);
        }

        /// <summary>
        /// Parses a MODEL definition from the token sequence.
        /// Handles model inheritance, retain/qos settings, fields, store, and fetch clauses.
        /// </summary>
        public ASTNode ParseModelDefinition(string originalCode)
        {
            // Steps past the token that precedes MODEL, so the cursor must sit on that leading
            // token when this method is called.
            ConsumeToken();
            ExpectToken(TokenType.MODEL);
            ConsumeToken();
            string name = ExpectToken(TokenType.IDENTIFIER).Value;

            // The model name goes into parser-wide state before any field or clause of this model
            // is parsed.
            _currentEntityName = name;

            ConsumeToken();

            string parentModelName = null;
            string baseTopic = null;
            ModelProvider.ModelTypeBehaviour behaviour = ModelProvider.ModelTypeBehaviour.Default;
            bool retain = false;
            int? qos = null;
            ModelOutputFormat outputFormat = ModelOutputFormat.JSON;

            // The option header ends at INDENT, at end of input, or at the first token it does not
            // know. Unlike ParseModelOptions, RETAIN, QOS and TOPIC are recognised here only
            // directly after an AND or TO. FROM, COLLAPSED, KEEP and FORMAT stand on their own.
            bool parsingOptions = true;
            while (parsingOptions && CurrentToken != null && CurrentToken.Type != TokenType.INDENT)
            {
                switch (CurrentToken.Type)
                {
                    case TokenType.FROM:
                        ConsumeToken();
                        // The parent's token is kept in a parser field, in addition to its name
                        // being stored in the local below.
                        _parentModelToken = ExpectToken(TokenType.IDENTIFIER);
                        parentModelName = _parentModelToken.Value;
                        ConsumeToken();
                        break;
                    case TokenType.COLLAPSED:
                        behaviour = ModelProvider.ModelTypeBehaviour.Collapsed;
                        ConsumeToken();
                        break;
                    case TokenType.KEEP:
                        behaviour = ModelProvider.ModelTypeBehaviour.Keep;
                        ConsumeToken();
                        break;
                    case TokenType.FORMAT:
                        ConsumeToken();
                        ParseModelFormatValue(ref outputFormat);
                        break;
                    case TokenType.AND:
                    case TokenType.TO:
                        ConsumeToken();
                        if (CurrentToken?.Type == TokenType.TOPIC)
                        {
                            ConsumeToken();
                            // Trim('"') removes every leading and trailing double quote from the
                            // STRING token's text, so a token written "\"sensors/temp\"" yields
                            // sensors/temp.
                            baseTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                            ConsumeToken();
                        }
                        else if (CurrentToken?.Type == TokenType.FORMAT)
                        {
                            ConsumeToken();
                            ParseModelFormatValue(ref outputFormat);
                        }
                        else if (CurrentToken?.Type == TokenType.RETAIN)
                        {
                            retain = true;
                            ConsumeToken();
                        }
                        else if (CurrentToken?.Type == TokenType.QOS0)
                        {
                            qos = 0;
                            ConsumeToken();
                        }
                        else if (CurrentToken?.Type == TokenType.QOS1)
                        {
                            qos = 1;
                            ConsumeToken();
                        }
                        else if (CurrentToken?.Type == TokenType.QOS2)
                        {
                            qos = 2;
                            ConsumeToken();
                        }
                        else
                        {
                            // The AND or TO has already been consumed at this point, so a
                            // connector followed by an unknown token is dropped and that unknown
                            // token ends the header.
                            parsingOptions = false;
                        }
                        break;
                    default:
                        parsingOptions = false;
                        break;
                }
            }
            var model = new ModelProvider
            {
                Name = name,
                OriginalCode = originalCode,
                Behaviour = behaviour,
                ParentModelName = parentModelName,
                BaseTopic = baseTopic,
                Retain = retain,
                OutputFormat = outputFormat
            };
            // Qos is assigned only when a QOS token appeared, so otherwise the value ModelProvider
            // starts with stays in place.
            if (qos.HasValue) model.Qos = qos.Value;
            // A model with no base topic counts as declared, meaning a data structure; the
            // validation at the end applies a stricter rule to such models.
            model.IsDeclaredModel = string.IsNullOrEmpty(baseTopic);
            // The body is optional. A model without INDENT can still pass validation if it has a
            // TOPIC or is a COLLAPSED PROTOBUF model.
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                ParseModelFields(model);
                if (!string.IsNullOrEmpty(parentModelName))
                {
                    // Inheritance runs after the model's own fields are in place and before type
                    // resolution, so inherited fields also go through DetermineFieldType below.
                    InheritFieldsFromParentModel(model, parentModelName);
                }
                foreach (var field in model.Fields.Values)
                {
                    DetermineFieldType(field, model);
                }
                // ParseModelFields stops at STORE or FETCH, so every field must come before the
                // clauses. All STORE clauses must precede all FETCH clauses: a STORE after a FETCH
                // is not picked up by either loop and reaches the DEDENT check instead.
                while (CurrentToken != null && CurrentToken.Type == TokenType.STORE)
                {
                    var storeClause = ParseStoreClause(model);
                    model.StoreClauses.Add(storeClause);
                }
                while (CurrentToken != null && CurrentToken.Type == TokenType.FETCH)
                {
                    var fetchClause = ParseFetchClause();
                    model.FetchClauses.Add(fetchClause);
                }
                // Input that ends inside the body is accepted without a closing DEDENT.
                if (CurrentToken != null)
                {
                    ExpectToken(TokenType.DEDENT);
                    ConsumeToken();
                }
            }
            // The counts are computed after the optional body. For example, MODEL X AND TO TOPIC
            // "t" with no body passes, because hasTopic is true.
            bool hasFields = model.Fields != null && model.Fields.Count > 0;
            bool hasStore = model.StoreClauses != null && model.StoreClauses.Count > 0;
            bool hasFetch = model.FetchClauses != null && model.FetchClauses.Count > 0;
            bool hasTopic = !string.IsNullOrEmpty(model.BaseTopic);
            bool isProtobufCollapsed = (model.OutputFormat == ModelOutputFormat.PROTOBUF && model.Behaviour == ModelProvider.ModelTypeBehaviour.Collapsed);
            // A body counts as empty only when it has no fields, no clauses, no topic, and is not
            // a COLLAPSED model with PROTOBUF output.
            if (!hasFields && !hasStore && !hasFetch && !hasTopic && !isProtobufCollapsed)
            {
                throw Syntax($"Model '{name}' has an empty body. A model must have at least one field, STORE clause, FETCH clause, or a TOPIC. Please check your LOT syntax - invalid syntax may have been ignored by the parser.");
            }
            // A model without a topic needs at least one field even if it has STORE or FETCH
            // clauses; only the COLLAPSED PROTOBUF combination is exempt.
            if (model.IsDeclaredModel && !hasFields && !isProtobufCollapsed)
            {
                throw Syntax($"Declared model '{name}' has an empty body. Models without a TOPIC are used as data structures and must have at least one field. Please check your LOT syntax - invalid syntax may have been ignored by the parser.");
            }

            return model;
        }

        /// <summary>
        /// Groups the seven weekday tokens into a single test.
        /// </summary>
        private static bool IsDayOfWeekToken(TokenType type) =>
                type is TokenType.MONDAY or TokenType.TUESDAY or TokenType.WEDNESDAY or
                    TokenType.THURSDAY or TokenType.FRIDAY or TokenType.SATURDAY or TokenType.SUNDAY;

        /// <summary>
        /// Accepts the eight *_TYPE tokens. BYTES and the plain TIMESTAMP token are not included,
        /// so neither is accepted after the IS form of a field declaration, where this test is
        /// applied.
        /// </summary>
        private bool IsTypeToken(Token t)
        {
            if (t == null) return false;

            return t.Type == TokenType.INT_TYPE || t.Type == TokenType.BOOL_TYPE ||
                   t.Type == TokenType.STRING_TYPE || t.Type == TokenType.DOUBLE_TYPE || t.Type == TokenType.FLOAT_TYPE ||
                   t.Type == TokenType.TIMESTAMP_TYPE || t.Type == TokenType.ARRAY_TYPE || t.Type == TokenType.OBJECT_TYPE;
        }

        private bool IsLogicalOperator(TokenType operatorType)
        {
            return operatorType == TokenType.AND || operatorType == TokenType.OR;
        }

        /// <summary>
        /// FLOAT_TYPE collapses to DOUBLE here, so callers that need single precision record it
        /// separately as ProtoScalar.Float before calling. An IDENTIFIER means a model reference,
        /// and wasArrayBefore picks MODELARRAY over MODEL; every call in this code passes false.
        /// </summary>
        private ExpressionVarHolder.KeywordType MapTokenToExpressionType(Token t, bool wasArrayBefore)
        {
            switch (t.Type)
            {
                case TokenType.INT_TYPE: return KeywordType.INT;
                case TokenType.BOOL_TYPE: return KeywordType.BOOL;
                case TokenType.STRING_TYPE: return KeywordType.STRING;
                case TokenType.DOUBLE_TYPE: return KeywordType.DOUBLE;
                // Float and double share the DOUBLE keyword type; the two differ only in the
                // separately kept ProtoScalar.
                case TokenType.FLOAT_TYPE: return KeywordType.DOUBLE;
                // Both the TIMESTAMP token and TIMESTAMP_TYPE map to a time string.
                case TokenType.TIMESTAMP: return KeywordType.TIME_STRING;
                case TokenType.TIMESTAMP_TYPE: return KeywordType.TIME_STRING;
                case TokenType.ARRAY_TYPE: return KeywordType.ARRAY;
                case TokenType.OBJECT_TYPE: return KeywordType.OBJECT;
                case TokenType.BYTES: return KeywordType.BYTES;
                case TokenType.IDENTIFIER:
                {
                    if (wasArrayBefore)
                    {
                        return KeywordType.MODELARRAY;
                    }
                    else
                    {
                        return KeywordType.MODEL;
                    }
                }

                default:
                    // Any token without a mapping yields None rather than throwing.
                    return KeywordType.None;
            }
        }

        /// <summary>
        /// Parses field entries into container.Fields until DEDENT, STORE, FETCH or end of input.
        /// Each entry must start with ADD or KEEP, followed by a type part, a name, an optional
        /// PROTO_TAG, an optional TO value source, an optional AS trigger and an optional indented
        /// block of nested fields.
        /// </summary>
        private void ParseModelFields(IModelContainer container)
        {
            while (CurrentToken != null &&
                   CurrentToken.Type != TokenType.DEDENT &&
                   CurrentToken.Type != TokenType.STORE &&
                   CurrentToken.Type != TokenType.FETCH)
            {
                if (CurrentToken.Type == TokenType.ADD || CurrentToken.Type == TokenType.KEEP)
                {
                    string ModelName = "";
                    bool OnlyKeepInChildren = false;
                    if (CurrentToken.Type == TokenType.KEEP)
                    {
                        OnlyKeepInChildren = true;
                    }
                    ConsumeToken();

                    // The type holder starts as None with an empty string and is filled in by
                    // whichever of the following declaration forms applies. The field name may be
                    // a STRING or a NUMBER token.
                    ExpressionVarHolder stype = new ExpressionVarHolder(KeywordType.None, "");
                    ProtoScalar protoScalar = ProtoScalar.Unspecified;
                    string fieldName = null;
                    bool isTypeExplicit = false;
                    // Form ADD MODEL Name "field" declares a field of another model's type.
                    if (CurrentToken.Type == TokenType.MODEL)
                    {
                        ConsumeToken();
                        Token modelNameToken = ExpectToken(TokenType.IDENTIFIER);
                        ModelName = modelNameToken.Value;
                        stype.Type = KeywordType.MODEL;
                        isTypeExplicit = true;
                        ConsumeToken();
                        Token nameToken = ExpectToken(TokenType.STRING, TokenType.NUMBER);
                        fieldName = nameToken.Value.Trim('"');
                        ConsumeToken();
                    }
                    else if (IsTypeToken(CurrentToken) || CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        // A bare identifier before the name, as in ADD Reading "r", is also read
                        // as a model type.
                        if (CurrentToken.Type == TokenType.IDENTIFIER)
                        {
                            string declaredModel = CurrentToken.Value;
                            ModelName = declaredModel;
                            stype.Type = KeywordType.MODEL;
                            ConsumeToken();
                            isTypeExplicit = true;
                        }
                        else
                        {
                            // FLOAT is checked before the mapping call because the mapping turns
                            // it into DOUBLE.
                            if (CurrentToken.Type == TokenType.FLOAT_TYPE) protoScalar = ProtoScalar.Float;
                            stype.Type = MapTokenToExpressionType(CurrentToken, false);
                            ConsumeToken();
                            isTypeExplicit = true;
                            // ARRAY followed by an identifier makes an array of that model. For
                            // example, ADD ARRAY Reading "items" gives MODELARRAY with
                            // DeclaredModelName Reading.
                            if (CurrentToken.Type == TokenType.IDENTIFIER && stype.Type == KeywordType.ARRAY)
                            {
                                Token declaredModel = ExpectToken(TokenType.IDENTIFIER);
                                ModelName = declaredModel.Value;
                                stype.Type = KeywordType.MODELARRAY;
                                ConsumeToken();
                            }
                        }
                        Token nameToken = ExpectToken(TokenType.STRING, TokenType.NUMBER);
                        fieldName = nameToken.Value.Trim('"');
                        ConsumeToken();
                    }
                    else
                    {
                        // With no type up front the name comes first, and a type may follow it
                        // through the EQUALS_EQUALS token, which the error text calls IS.
                        Token nameToken = ExpectToken(TokenType.STRING, TokenType.NUMBER);
                        fieldName = nameToken.Value.Trim('"');
                        ConsumeToken();

                        if (CurrentToken?.Type == TokenType.EQUALS_EQUALS)
                        {
                            ConsumeToken();
                            if (!IsTypeToken(CurrentToken))
                            {
                                throw Syntax($"Expected a type after 'IS', but found {CurrentToken?.Type}");
                            }
                            isTypeExplicit = true;
                            if (CurrentToken.Type == TokenType.FLOAT_TYPE) protoScalar = ProtoScalar.Float;
                            stype.Type = MapTokenToExpressionType(CurrentToken, false);
                            ConsumeToken();
                        }
                    }

                    // isTypeScripted records whether a type was written out, which later decides
                    // whether value parsing may overwrite SpecificType.
                    var modelField = new ModelProvider.ModelField
                    {
                        Name = fieldName,
                        MqttClientID = container.MqttClientID,
                        SpecificType = stype,
                        isTypeScripted = isTypeExplicit
                    };
                    modelField.ProtoScalar = protoScalar;

                    // An empty ModelName means the field does not reference a model, so
                    // DeclaredModelName is left unset.
                    if (ModelName != "") modelField.DeclaredModelName = ModelName;
                    // The indexer replaces any earlier field with the same name, so a duplicate
                    // name keeps only the last declaration.
                    container.Fields[fieldName] = modelField;

                    // The tag must parse as an int of at least 1: "5" gives 5, while "0", "-3" or
                    // a value beyond int range fails TryParse or the range check and raises a
                    // syntax error.
                    if (CurrentToken?.Type == TokenType.PROTO_TAG)
                    {
                        ConsumeToken();
                        Token tagTok = ExpectToken(TokenType.NUMBER);
                        if (!int.TryParse(tagTok.Value, out int tag) || tag < 1)
                            throw Syntax($"PROTO_TAG must be a positive integer, got '{tagTok.Value}'");
                        modelField.ProtoFieldNumber = tag;
                        ConsumeToken();
                    }

                    // TO introduces where the field's value comes from: a collection topic, a
                    // topic, an IF, EMPTY, NULL, a VALUE literal, or a general expression.
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();

                        switch (CurrentToken.Type)
                        {
                            // Grammar here is COLLECTION TO TOPIC "t" with an optional TO TRIGGER;
                            // the field is marked as a collection mapped to that topic.
                            case TokenType.COLLECTION:
                            {
                                ConsumeToken();
                                ExpectToken(TokenType.TO);
                                ConsumeToken();
                                ExpectToken(TokenType.TOPIC);
                                ConsumeToken();
                                string mappedTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                                modelField.MappedTopic = mappedTopic;
                                modelField.IsCollection = true;
                                ConsumeToken();
                                if (CurrentToken.Type == TokenType.TO)
                                {
                                    ConsumeToken();
                                    ExpectToken(TokenType.TRIGGER);
                                    modelField.isUsedInTrigger = true;
                                    ConsumeToken();
                                }

                                // Fields without a written type get a fresh None holder, replacing
                                // the object rather than changing its Type.
                                if (!modelField.isTypeScripted)
                                {
                                    modelField.SpecificType = new ExpressionVarHolder(KeywordType.None, "");
                                }
                                break;
                            }
                            // Same as the collection case without IsCollection: TOPIC "t" with an
                            // optional TO TRIGGER.
                            case TokenType.TOPIC:
                                ConsumeToken();
                                string mappedTopicB = ExpectToken(TokenType.STRING).Value.Trim('"');
                                modelField.MappedTopic = mappedTopicB;
                                ConsumeToken();
                                if (CurrentToken.Type == TokenType.TO)
                                {
                                    ConsumeToken();
                                    ExpectToken(TokenType.TRIGGER);
                                    modelField.isUsedInTrigger = true;
                                    ConsumeToken();
                                }

                                if (!modelField.isTypeScripted)
                                {
                                    modelField.SpecificType = new ExpressionVarHolder(KeywordType.None, "");
                                }
                                break;
                            case TokenType.IF:
                            {
                                // The IF statement becomes the value; its type is inferred only
                                // when none was written out.
                                modelField.Value = ParseIfStatement(false);
                                if (!modelField.isTypeScripted)
                                {
                                    modelField.SpecificType.Type = DetermineType(modelField.Value, container);
                                }
                                break;
                            }
                            // EMPTY and NULL are parsed as primary expressions with no type
                            // inference, so SpecificType keeps whatever the declaration set, or
                            // None.
                            case TokenType.EMPTY:
                                modelField.Value = ParsePrimaryExpression();
                                break;
                            case TokenType.NULL:
                                modelField.Value = ParsePrimaryExpression();
                                break;
                            case TokenType.VALUE:
                                ConsumeToken();
                                // VALUE accepts only a string, number, true or false literal; any
                                // other token raises a syntax error naming its type.
                                if (CurrentToken.Type == TokenType.STRING ||
                                    CurrentToken.Type == TokenType.NUMBER ||
                                    CurrentToken.Type == TokenType.TRUE ||
                                    CurrentToken.Type == TokenType.FALSE)
                                {
                                    modelField.Value = ParsePrimaryExpression();
                                    // Inference runs unless a type was written out. The None check
                                    // also covers an explicit declaration that left the type
                                    // unset.
                                    if (modelField.SpecificType.Type == KeywordType.None || !modelField.isTypeScripted)
                                    {
                                        modelField.SpecificType.Type = DetermineType(modelField.Value, container);
                                    }
                                }
                                else
                                {
                                    throw Syntax($"Expected a literal value after 'VALUE', but found {CurrentToken.Type}");
                                }

                                break;
                            default:
                            {
                                // A general expression, optionally followed by a transformation
                                // chain that starts with REPLACE, FILTER, TRIM or SPLIT.
                                try
                                {
                                    modelField.Value = ParseExpression();
                                    if (modelField.SpecificType.Type == KeywordType.None || !modelField.isTypeScripted)
                                    {
                                        modelField.SpecificType.Type = DetermineType(modelField.Value, container);
                                    }
                                    if (CurrentToken != null)
                                    {
                                        if (CurrentToken.Type == TokenType.REPLACE ||
                                            CurrentToken.Type == TokenType.FILTER ||
                                            CurrentToken.Type == TokenType.TRIM ||
                                            CurrentToken.Type == TokenType.SPLIT)
                                        {
                                            var (initialExpr, transformations) = ParseTransformations(modelField.Value);
                                            modelField.Value = initialExpr;
                                            modelField.Transformations = transformations;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // If expression parsing fails while a transformation keyword
                                    // is current, the field recovers by starting the chain from an
                                    // empty string. Every other failure is rethrown with its
                                    // original stack by the bare throw.
                                    if (CurrentToken != null)
                                    {
                                        if (CurrentToken.Type == TokenType.REPLACE ||
                                            CurrentToken.Type == TokenType.FILTER ||
                                            CurrentToken.Type == TokenType.TRIM ||
                                            CurrentToken.Type == TokenType.SPLIT)
                                        {
                                            // The literal holds a quoted empty string, the same
                                            // quoted form STRING tokens carry elsewhere in this
                                            // parser. The type is set to STRING even when a
                                            // different type was written out.
                                            modelField.Value = new LiteralExpression { Value = new Token(TokenType.STRING, "\"\"") };
                                            modelField.SpecificType.Type = KeywordType.STRING;
                                            var (initialExpr, transformations) = ParseTransformations(modelField.Value);
                                            modelField.Value = initialExpr;
                                            modelField.Transformations = transformations;
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                                break;
                            }
                        }
                    }

                    // The trigger condition is kept as the expression's ToString text rather than
                    // as a node, and the field is flagged as used in a trigger.
                    if (CurrentToken.Type == TokenType.AS)
                    {
                        ConsumeToken();
                        var triggerExpression = ParseExpression();
                        modelField.isUsedInTrigger = true;
                        modelField.TriggerCondition = triggerExpression.ToString();
                    }

                    // An indented block under a field holds nested fields. The recursion uses the
                    // field itself as container, so nested entries go into the field's own Fields
                    // and take its MqttClientID, and the block must close with DEDENT.
                    if (CurrentToken.Type == TokenType.INDENT)
                    {
                        ConsumeToken();
                        modelField.IsNested = true;
                        ParseModelFields(modelField);
                        ExpectToken(TokenType.DEDENT);
                        ConsumeToken();
                    }
                }
                else
                {
                    ExpectToken(TokenType.ADD, TokenType.KEEP);
                }
            }
        }

        /// <summary>
        /// Builds an ArrayExpression from TOPIC "x" entries and string, number or boolean literals.
        /// Commas are optional, so [1 2 3] and [1, 2, 3] give the same three items, and [] gives an
        /// empty list. Any other item token raises a syntax error.
        /// </summary>
        private ASTNode ParseArrayDefinition()
        {
            // Assume CurrentToken is '['
            ConsumeToken(); // consume '['

            List<ASTNode> items = new List<ASTNode>();

            while (CurrentToken != null && CurrentToken.Type != TokenType.RIGHT_SQUARE_BRACKET)
            {
                if (CurrentToken.Type == TokenType.TOPIC)
                {
                    ConsumeToken();
                    string top = ExpectToken(TokenType.STRING).Value.Trim('"');
                    // Topic items get their quotes stripped and are built with false as the second
                    // argument.
                    items.Add(new TopicExpression(top, false));
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.STRING ||
                         CurrentToken.Type == TokenType.NUMBER ||
                         CurrentToken.Type == TokenType.TRUE ||
                         CurrentToken.Type == TokenType.FALSE)
                {
                    Token literalToken = CurrentToken;
                    items.Add(new LiteralExpression { Value = literalToken });
                    ConsumeToken();
                }
                else
                {
                    throw Syntax($"Unexpected token {CurrentToken.Type} in array definition.");
                }

                // Support an optional comma delimiter between items
                if (CurrentToken?.Type == TokenType.COMMA)
                {
                    ConsumeToken();
                }
            }

            ExpectToken(TokenType.RIGHT_SQUARE_BRACKET);
            ConsumeToken(); // consume ']'

            return new ArrayExpression { Items = items };
        }
        /// <summary>
        /// Skips the leading keyword, then takes the next token as the target identifier without
        /// checking its type. The value part is parsed with no starting expression, so
        /// ParseTransformations decides whether an expression comes first. A TO after the value
        /// introduces an explicit type such as INT or STRING, which must be one
        /// TryParseSetterAsTypeKeyword accepts.
        /// </summary>
        public AssignmentExpression ParseAssignment()
        {
            ConsumeToken();
            Token identifier = CurrentToken;
            ConsumeToken();
            ExpectToken(TokenType.TO);
            ConsumeToken();
            ASTNode initialExpression = null;
            var (valueExpression, transformations) = ParseTransformations(initialExpression);
            var assignment = new AssignmentExpression
            {
                Identifier = identifier,
                Value = valueExpression,
                Transformations = transformations
            };
            if (CurrentToken?.Type == TokenType.TO)
            {
                ConsumeToken();
                if (!TryParseSetterAsTypeKeyword(out KeywordType setType))
                    throw Syntax($"Expected type name after AS in SET, got {CurrentToken?.Type}");
                assignment.ExplicitSetType = setType;
            }

            return assignment;
        }

        /// <summary>
        /// Type tokens allowed after SET/ADD ... AS (same names as in field declarations).
        /// </summary>
        private bool TryParseSetterAsTypeKeyword(out KeywordType type)
        {
            type = KeywordType.None;
            if (CurrentToken == null)
                return false;
            switch (CurrentToken.Type)
            {
                case TokenType.INT_TYPE:
                    ConsumeToken();
                    type = KeywordType.INT;
                    return true;
                case TokenType.DOUBLE_TYPE:
                case TokenType.FLOAT_TYPE:
                    ConsumeToken();
                    type = KeywordType.DOUBLE;
                    return true;
                case TokenType.BOOL_TYPE:
                    ConsumeToken();
                    type = KeywordType.BOOL;
                    return true;
                case TokenType.STRING_TYPE:
                    ConsumeToken();
                    type = KeywordType.STRING;
                    return true;
                case TokenType.BYTES:
                    ConsumeToken();
                    type = KeywordType.BYTES;
                    return true;
                case TokenType.OBJECT_TYPE:
                    ConsumeToken();
                    type = KeywordType.OBJECT;
                    return true;
                case TokenType.ARRAY_TYPE:
                    ConsumeToken();
                    type = KeywordType.ARRAY;
                    return true;
                case TokenType.TIMESTAMP:
                {
                    // ExpectToken is given the type just matched, so it returns the current token,
                    // which is kept for the mapping after the cursor moves on.
                    Token tok = ExpectToken(TokenType.TIMESTAMP);
                    ConsumeToken();
                    type = MapTokenToExpressionType(tok, wasArrayBefore: false);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses a base expression and a chain of FILTER, TRIM, REPLACE or SPLIT steps. When no
        /// base is supplied, an expression is parsed only if the current token can start one, with
        /// end of input treated as DEDENT; otherwise the chain starts from null. Each step parser
        /// gets the current base and hands back, through out, the base that later steps and the
        /// caller use.
        /// </summary>
        private (ASTNode initialExpression, List<TransformationNode> transformations) ParseTransformations(ASTNode initialExpression)
        {
            ASTNode currentExpression = initialExpression;
            var transformations = new List<TransformationNode>();

            if (currentExpression == null)
            {
                // Substituting DEDENT for a missing token lets CanStartExpression answer at end of
                // input instead of reading a null.
                if (CanStartExpression(CurrentToken?.Type ?? TokenType.DEDENT))
                {
                    currentExpression = ParseExpression();
                }
            }
            while (CurrentToken != null)
            {
                TransformationNode t;
                switch (CurrentToken.Type)
                {
                    case TokenType.FILTER:
                        t = ParseFilterTransformation(currentExpression, out currentExpression);
                        break;
                    case TokenType.TRIM:
                        t = ParseTrimTransformation(currentExpression, out currentExpression);
                        break;
                    case TokenType.REPLACE:
                        t = ParseReplaceTransformation(currentExpression, out currentExpression);
                        break;

                    case TokenType.SPLIT:
                        t = ParseSplitCsvTransformation(currentExpression, out currentExpression);
                        break;
                    default:
                        // A non-transformation token ends parsing without being consumed,
                        // including when it is the very first token.
                        return (currentExpression, transformations);
                }
                transformations.Add(t);
                // Steps must be joined by AND_THEN. TRIM ... AND_THEN REPLACE ... gives two nodes,
                // while TRIM ... REPLACE ... stops after TRIM and leaves REPLACE current for the
                // caller.
                if (CurrentToken != null && CurrentToken.Type == TokenType.AND_THEN)
                {
                    ConsumeToken();
                }
                else
                {
                    break;
                }
            }
            return (currentExpression, transformations);
        }
        /// <summary>
        /// Skips the leading keyword, then dispatches on MODEL: a model publish or a topic publish.
        /// toPublish is passed through to both, and on the topic path it also decides whether
        /// RETAIN and QOS are read.
        /// </summary>
        public PublishStatement ParsePublishStatement(bool toPublish)
        {
            ConsumeToken();
            if (CurrentToken.Type == TokenType.MODEL)
            {
                return ParsePublishWithModel(toPublish);
            }
            else
            {
                return ParsePublishWithTopic(toPublish);
            }
        }

        private PublishStatement ParsePublishWithTopic(bool toPublish)
        {
            // Shape here is TOPIC topicExpr TO payload, where the topic is a full expression
            // rather than only a literal string.
            ExpectToken(TokenType.TOPIC);
            ConsumeToken();
            var topicExpression = ParseExpression();

            ExpectToken(TokenType.TO);
            ConsumeToken();
            ASTNode initialExpression = null;
            ASTNode payloadExpression;
            List<TransformationNode> transformations;

            // GET counts as a model fetch only when the very next raw token is MODEL. That payload
            // takes no transformations; any other GET is left to ParseTransformations.
            if (CurrentToken?.Type == TokenType.GET &&
                _position + 1 < _tokens.Count &&
                _tokens[_position + 1].Type == TokenType.MODEL)
            {
                ConsumeToken(); // consume GET
                payloadExpression = ParseGetModelExpression();
                transformations = new List<TransformationNode>();
            }
            else
            {
                (payloadExpression, transformations) = ParseTransformations(initialExpression);
            }

            // A raw BYTES payload cannot pass through string transformations, so that combination
            // is rejected before the statement is built.
            if (transformations.Count > 0 && payloadExpression is PayloadExpression inner &&
                inner.SpecificType == KeywordType.BYTES)
                throw Syntax("PAYLOAD AS BYTES cannot be combined with string transformations (FILTER, TRIM, REPLACE, SPLIT). Use PUBLISH TOPIC \"...\" WITH PAYLOAD AS BYTES for raw binary passthrough.");

            var publishStatement = new PublishStatement
            {
                Topic = topicExpression,
                Message = payloadExpression,
                toPublish = toPublish
            };
            // Transformations is assigned only when the chain is non-empty, so a plain payload
            // leaves the statement's initial value in place.
            if (transformations.Count > 0)
                publishStatement.Transformations = transformations;

            if (toPublish)
            {
                // RETAIN and QOS are read only for statements built with toPublish true.
                var (retain, qos) = ParsePublishTopicRetainAndQos();
                publishStatement.Retain = retain;
                if (qos.HasValue) publishStatement.QOS = qos.Value;
            }

            return publishStatement;

            (bool retain, int? qos) ParsePublishTopicRetainAndQos()
            {
                // Unlike ParseModelOptions, AND or TO is consumed only when the next raw token is
                // RETAIN or a QOS token, so a connector leading to anything else stays current for
                // the caller. "TO RETAIN AND QOS1" yields (true, 1), and FORMAT is not accepted
                // here.
                bool retain = false;
                int? qos = null;
                while (CurrentToken != null)
                {
                    switch (CurrentToken.Type)
                    {
                        case TokenType.RETAIN:
                            ConsumeToken();
                            retain = true;
                            break;
                        case TokenType.QOS0:
                            ConsumeToken();
                            qos = 0;
                            break;
                        case TokenType.QOS1:
                            ConsumeToken();
                            qos = 1;
                            break;
                        case TokenType.QOS2:
                            ConsumeToken();
                            qos = 2;
                            break;
                        case TokenType.AND:
                        case TokenType.TO:
                            if (_position + 1 < _tokens.Count &&
                                (_tokens[_position + 1].Type == TokenType.RETAIN ||
                                 _tokens[_position + 1].Type == TokenType.QOS0 ||
                                 _tokens[_position + 1].Type == TokenType.QOS1 ||
                                 _tokens[_position + 1].Type == TokenType.QOS2))
                            {
                                ConsumeToken();
                                continue;
                            }
                            return (retain, qos);
                        default:
                            return (retain, qos);
                    }
                }
                return (retain, qos);
            }
        }

        /// <summary>
        /// Consumes MODEL and reads the model name. A TO followed by an expression sets the topic,
        /// and a further TO must follow it; when no topic is given, a single TO is expected. After
        /// that come field assignments, either as an indented block or inline.
        /// </summary>
        private PublishStatement ParsePublishWithModel(bool toPublish)
        {
            ConsumeToken();
            string modelName = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();
            var publishStatement = new PublishStatement
            {
                IsModelPublish = true,
                ModelName = modelName,
                toPublish = toPublish
            };
            if (CurrentToken.Type == TokenType.TO)
            {
                ConsumeToken();
                publishStatement.Topic = ParseExpression();
                ExpectToken(TokenType.TO);
                ConsumeToken();
            }
            else
            {
                ExpectToken(TokenType.TO);
                ConsumeToken();
            }
            if (CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                // Inside the block, each identifier starts an assignment and every other token is
                // skipped without error.
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    if (CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        var field = ParseModelFieldAssignment();
                        publishStatement.FieldAssignments.Add(field);
                        continue;
                    }
                    ConsumeToken();
                }
                // Input that ends inside the body reaches this point with a null token, which is
                // accepted without a closing DEDENT.
                if (CurrentToken?.Type == TokenType.DEDENT)
                {
                    ConsumeToken();
                }
            }
            else
            {
                // Inline assignments continue while an identifier, optionally followed by a dotted
                // path such as a.b.0, is followed by EQUALS or TO. The scan reads _tokens directly
                // and consumes nothing, so "temp = 5" is parsed while "temp AND ..." ends the list
                // with temp still current.
                while (CurrentToken != null && CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    int lookahead = _position + 1;
                    bool hasAssignment = false;
                    while (lookahead < _tokens.Count)
                    {
                        Token lookaheadToken = _tokens[lookahead];
                        if (lookaheadToken.Type == TokenType.DOT)
                        {
                            lookahead++;
                            // A dot must be followed by an identifier or a number; anything else
                            // ends the scan with no assignment found.
                            if (lookahead >= _tokens.Count ||
                                (_tokens[lookahead].Type != TokenType.IDENTIFIER &&
                                 _tokens[lookahead].Type != TokenType.NUMBER)) break;
                            lookahead++;
                            continue;
                        }
                        if (lookaheadToken.Type == TokenType.EQUALS || lookaheadToken.Type == TokenType.TO)
                        {
                            hasAssignment = true;
                            break;
                        }
                        break;
                    }
                    if (!hasAssignment) break;
                    var field = ParseModelFieldAssignment();
                    publishStatement.FieldAssignments.Add(field);
                }
            }
            return publishStatement;
        }
        /// <summary>
        /// Reads a dotted name, then TO or =, then an expression. Parts are joined with dots, so
        /// the tokens sensor . 0 . value give the name "sensor.0.value". The returned field carries
        /// only Name and Value.
        /// </summary>
        private ModelProvider.ModelField ParseModelFieldAssignment()
        {
            List<string> nameParts = new List<string>();
            Token firstName = ExpectToken(TokenType.IDENTIFIER, TokenType.NUMBER);
            nameParts.Add(firstName.Value);
            ConsumeToken();
            while (CurrentToken != null && CurrentToken.Type == TokenType.DOT)
            {
                ConsumeToken();
                if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    nameParts.Add(CurrentToken.Value);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.NUMBER)
                {
                    nameParts.Add(CurrentToken.Value);
                    ConsumeToken();
                }
                else
                {
                    // A dot followed by anything other than an identifier or a number is handed to
                    // ExpectToken, which names both accepted types.
                    ExpectToken(TokenType.IDENTIFIER, TokenType.NUMBER);
                }
            }
            var fieldName = string.Join(".", nameParts);
            if (CurrentToken.Type == TokenType.TO || CurrentToken.Type == TokenType.EQUALS)
            {
                ConsumeToken();
            }
            else
            {
                ExpectToken(TokenType.TO, TokenType.EQUALS);
            }
            ASTNode valueExpression = ParseExpression();
            return new ModelProvider.ModelField
            {
                Name = fieldName,
                Value = valueExpression
            };
        }
        /// <summary>
        /// Parses a payload only if the current token can start an expression, and otherwise raises
        /// a syntax error naming the token type; a current token is assumed to exist.
        /// </summary>
        private ASTNode ParsePayloadExpression()
        {
            if (CanStartExpression(CurrentToken.Type))
                return ParseExpression();

            throw Syntax($"Unexpected token {CurrentToken.Type} for payload expression");
        }
    }
}
