/*
 * Turns the token at the parser's cursor into the smallest complete expression node: literals,
 * ERROR fields inside handlers, base64 conversions, GET and PAYLOAD reads with optional type
 * clauses, TOPIC and TIMESTAMP forms, unary minus, topic aggregates and math calls, dotted
 * variable paths and connector status fields, session keywords, arrays, parenthesised and braced
 * expressions, and RANDOM. Each branch checks a token with ExpectToken and moves past it with
 * ConsumeToken, leaving the cursor on the first token after the construct so the calling
 * expression parser can go on with operators and chaining. Nested operands are parsed by calling
 * back into ParseAdditiveExpression, ParseExpression or ParsePrimaryExpression. The branches share
 * the parser's cursor state (_tokens, _position) with the rest of the partial class, and read the
 * _inOnErrorHandler flag and the _actionLocals set that other parts of the parser keep up to date.
 */
using System;
using System.Linq;
using static TalroTix.LOT.ExpressionVarHolder;


namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Dispatches on the current token's type. The order of tests matters: keyword tokens are
        /// checked first, and then identifiers that may start a topic aggregate or a math call are
        /// checked before the general identifier branch. The first if/else chain ends after the
        /// math-function test. The identifier branch begins a second, separate chain, so a math
        /// name that is not followed by a parenthesis drops through into variable handling instead
        /// of reaching the final error.
        /// </summary>
        private ASTNode ParsePrimaryAtom()
        {
            if (CurrentToken.Type == TokenType.IF)
            {
                // An IF in expression position is handed over without being consumed, so
                // ParseIfStatement starts on the IF token itself.
                return ParseIfStatement(false);
            }
            else if (CurrentToken.Type == TokenType.JSON)
            {
                // A JSON token is kept whole as the literal's value; its contents are not parsed
                // here.
                Token token = CurrentToken;
                ConsumeToken();
                return new LiteralExpression { Value = token };
            }
            else if (CurrentToken.Type == TokenType.STRING)
            {
                Token token = CurrentToken;
                ConsumeToken();
                // StringLiteralOrInterpolation decides from the consumed token whether a plain
                // literal or an interpolation node is built.
                return StringLiteralOrInterpolation(token);
            }
            else if (CurrentToken.Type == TokenType.EMPTY)
            {
                Token token = CurrentToken;
                ConsumeToken();
                // EMPTY and NULL both produce a LiteralExpression. Only the isEmpty and isNull
                // flags set here tell the two apart later, so both flags are written explicitly.
                return new LiteralExpression { Value = token, isEmpty = true, isNull = false };
            }
            else if (CurrentToken.Type == TokenType.NULL)
            {
                Token token = CurrentToken;
                ConsumeToken();
                return new LiteralExpression { Value = token, isEmpty = false, isNull = true };
            }
            else if (CurrentToken.Type == TokenType.ERROR)
            {
                // ERROR is accepted only while the parser is inside an ON ERROR handler or a CATCH
                // body. The check runs before anything is consumed, so the error is reported at
                // the ERROR token.
                if (!_inOnErrorHandler)
                {
                    throw Syntax("ERROR.MESSAGE, ERROR.CODE, and ERROR.SOURCE are only valid inside an ON ERROR handler or CATCH body");
                }
                // Inside ON ERROR / CATCH block only: ERROR . MESSAGE | CODE | SOURCE
                ConsumeToken();
                // ExpectToken only checks the current token; the ConsumeToken that follows is what
                // moves past it. This pairing is used throughout the method.
                ExpectToken(TokenType.DOT);
                ConsumeToken();

                string field;
                // MESSAGE is lexed as its own keyword token, while CODE and SOURCE reach this
                // point as identifiers. That is why both token types are accepted here.
                if (CurrentToken.Type == TokenType.MESSAGE)
                {
                    field = "MESSAGE";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    // Identifier fields are matched without regard to case and then upper-cased.
                    // For example, "error.code" stores "CODE", and any other name such as
                    // "error.line" throws.
                    field = CurrentToken.Value;
                    if (!string.Equals(field, "MESSAGE", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(field, "CODE", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(field, "SOURCE", StringComparison.OrdinalIgnoreCase))
                    {
                        throw Syntax($"Unknown ERROR field '{field}'. Expected MESSAGE, CODE, or SOURCE");
                    }
                    field = field.ToUpperInvariant();
                    ConsumeToken();
                }
                else
                {
                    throw Syntax("Expected ERROR field MESSAGE, CODE, or SOURCE after ERROR.");
                }

                // The node stores only the field name. The actual message, code or source is
                // looked up when the handler runs.
                return new ErrorFieldExpression { Field = field };
            }
            else if (CurrentToken.Type == TokenType.TRUE || CurrentToken.Type == TokenType.FALSE)
            {
                // TRUE and FALSE keep their token as the literal value, the same way NUMBER does
                // below; the token text is converted later.
                Token token = CurrentToken;
                ConsumeToken();
                return new LiteralExpression { Value = token };
            }
            else if (CurrentToken.Type == TokenType.NUMBER)
            {
                Token token = CurrentToken;
                ConsumeToken();
                return new LiteralExpression { Value = token };
            }
            else if (CurrentToken.Type == TokenType.BYTES)
            {
                // Form: BYTES FROM BASE64 <expr>. The keywords FROM and BASE64 must follow in that
                // order, and the source is parsed at additive level, so an additive expression
                // after BASE64 becomes the whole source.
                ConsumeToken();
                ExpectToken(TokenType.FROM);
                ConsumeToken();
                ExpectToken(TokenType.BASE64);
                ConsumeToken();
                ASTNode byteSource = ParseAdditiveExpression();
                return new BytesFromBase64Expression { Source = byteSource };
            }
            else if (CurrentToken.Type == TokenType.ENCODE)
            {
                // Form: ENCODE <expr> TO BASE64. The additive parse of the source stops at TO,
                // which must then be followed by BASE64.
                ConsumeToken();
                ASTNode byteSource = ParseAdditiveExpression();
                ExpectToken(TokenType.TO);
                ConsumeToken();
                ExpectToken(TokenType.BASE64);
                ConsumeToken();
                return new EncodeBase64Expression { Source = byteSource };
            }
            else if (CurrentToken.Type == TokenType.GET)
            {
                ConsumeToken();
                // GET ENV and GET SECRET are delegated while ENV or SECRET is still current, so
                // ParseEnvGetExpression sees its own keyword.
                if (CurrentToken.Type == TokenType.ENV || CurrentToken.Type == TokenType.SECRET)
                {
                    return ParseEnvGetExpression();
                }

                // Apart from ENV and SECRET, GET accepts only TOPIC, MODEL, JSON_KEY or PROTO_KEY.
                // MODEL and PROTO_KEY are delegated unconsumed, and the remaining two are handled
                // inline below.
                ExpectToken(TokenType.TOPIC, TokenType.MODEL, TokenType.JSON_KEY, TokenType.PROTO_KEY);

                if (CurrentToken.Type == TokenType.MODEL)
                {
                    return ParseGetModelExpression();
                }

                if (CurrentToken.Type == TokenType.PROTO_KEY)
                {
                    return ParseGetProtoExpression();
                }

                // The flag is captured before the keyword is consumed. Both branches consume the
                // same single token, so after this point only the flag remembers whether the form
                // was JSON_KEY or TOPIC.
                bool isJsonKeyVariant = CurrentToken.Type == TokenType.JSON_KEY;
                if (CurrentToken.Type == TokenType.JSON_KEY)
                {
                    ConsumeToken();
                }
                else
                {
                    ConsumeToken();
                }

                // A JSON key path is parsed with interpolation turned off, so a string path is not
                // treated as an interpolation. A topic name is parsed normally.
                ASTNode topicNameExpr = isJsonKeyVariant
                    ? WithoutInterpolation(ParseAdditiveExpression)
                    : ParseAdditiveExpression();

                // A type clause directly after the name applies only to GET TOPIC. For GET
                // JSON_KEY the type clause comes after the TO source, in the branch below. The
                // first ConsumeToken skips the token that opens the clause.
                if (AtTypeClause() && !isJsonKeyVariant)
                {
                    ConsumeToken();
                    switch (CurrentToken.Type)
                    {
                        // Example: GET TOPIC "t" followed by a type clause of TIMESTAMP "ISO"
                        // stores "ISO", with its quotes trimmed, as the additional info. Without a
                        // string the info stays "UNIX".
                        case TokenType.TIMESTAMP:
                            var TimeTokenType = ExpectToken(TokenType.TIMESTAMP);
                            ConsumeToken();
                            ExpressionVarHolder timeVarHolder = new ExpressionVarHolder(KeywordType.TIME_STRING, "");
                            timeVarHolder.Type = MapTokenToExpressionType(TimeTokenType);
                            timeVarHolder.ExpressionTypeAdditionalInfo = "UNIX"; // Default value for timestamp expressions
                            if (CurrentToken.Type == TokenType.STRING)
                            {
                                timeVarHolder.ExpressionTypeAdditionalInfo = CurrentToken.Value.Trim('"');
                                ConsumeToken();
                            }
                            // The TIMESTAMP token is consumed before the optional format string is
                            // checked, so the token after TIMESTAMP is what gets tested for
                            // STRING.
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = timeVarHolder, SpecificType = MapTokenToExpressionType(TimeTokenType)  };

                        case TokenType.INT_TYPE:
                            var IntTokenType = ExpectToken(TokenType.INT_TYPE);
                            // Each typed case builds an accumulator holder and then overwrites its
                            // Type with MapTokenToExpressionType. SpecificType is taken from the
                            // same mapping, so the node and its holder carry the same mapped type.
                            ExpressionVarHolder intVarHolder = new ExpressionVarHolder(KeywordType.INT, "");
                            intVarHolder.Type = MapTokenToExpressionType(IntTokenType);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = intVarHolder, SpecificType = MapTokenToExpressionType(IntTokenType) };

                        case TokenType.FLOAT_TYPE:
                            var FloatTokenType = ExpectToken(TokenType.FLOAT_TYPE);
                            ExpressionVarHolder floatVarHolder = new ExpressionVarHolder(KeywordType.DOUBLE, "");
                            floatVarHolder.Type = MapTokenToExpressionType(FloatTokenType);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = floatVarHolder, SpecificType = MapTokenToExpressionType(FloatTokenType) };

                        case TokenType.DOUBLE_TYPE:
                            var DoubleTokenType = ExpectToken(TokenType.DOUBLE_TYPE);
                            ExpressionVarHolder doubleVarHolder = new ExpressionVarHolder(KeywordType.DOUBLE, "");
                            doubleVarHolder.Type = MapTokenToExpressionType(DoubleTokenType);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = doubleVarHolder, SpecificType = MapTokenToExpressionType(DoubleTokenType) };

                        case TokenType.BOOL_TYPE:
                            var BoolTokenType = ExpectToken(TokenType.BOOL_TYPE);
                            ExpressionVarHolder boolVarHolder = new ExpressionVarHolder(KeywordType.DOUBLE, "");
                            boolVarHolder.Type = MapTokenToExpressionType(BoolTokenType);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = boolVarHolder, SpecificType = MapTokenToExpressionType(BoolTokenType) };

                        case TokenType.STRING_TYPE:
                            var StringTokenType = ExpectToken(TokenType.STRING_TYPE);
                            ExpressionVarHolder stringVarHolder = new ExpressionVarHolder(KeywordType.DOUBLE, "");
                            stringVarHolder.Type = MapTokenToExpressionType(StringTokenType);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = stringVarHolder, SpecificType = MapTokenToExpressionType(StringTokenType) };

                        case TokenType.OBJECT_TYPE:
                            var ObjectTokenType = ExpectToken(TokenType.OBJECT_TYPE);
                            ExpressionVarHolder objectVarHolder = new ExpressionVarHolder(KeywordType.OBJECT, "");
                            objectVarHolder.Type = MapTokenToExpressionType(ObjectTokenType);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = objectVarHolder, SpecificType = MapTokenToExpressionType(ObjectTokenType) };

                        // ARRAY may be followed by an identifier naming a model, which turns the
                        // result into a model array. That identifier is mapped with the extra true
                        // argument, and the holder is built with KeywordType.MODELARRAY.
                        case TokenType.ARRAY_TYPE:
                            var ArrayTokenType = ExpectToken(TokenType.ARRAY_TYPE);
                            ExpressionVarHolder arrayVarHolder = new ExpressionVarHolder(KeywordType.ARRAY, "");
                            arrayVarHolder.Type = MapTokenToExpressionType(ArrayTokenType);
                            ConsumeToken();

                            if (CurrentToken.Type == TokenType.IDENTIFIER)
                            {
                                var ModelTokenType = ExpectToken(TokenType.IDENTIFIER);
                                ExpressionVarHolder modelArrayVarHolder = new ExpressionVarHolder(KeywordType.MODELARRAY, "");
                                modelArrayVarHolder.Type = MapTokenToExpressionType(ModelTokenType, true);
                                ConsumeToken();
                                return new GetExpression { TopicExpr = topicNameExpr, Acumulator = modelArrayVarHolder, SpecificType = MapTokenToExpressionType(ModelTokenType, true)  };
                            }
                            // Without a model name the plain ARRAY mapping is used, and the token
                            // after ARRAY is left for the caller.
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = arrayVarHolder, SpecificType = MapTokenToExpressionType(ArrayTokenType) };

                        // An identifier directly after the clause opener is taken as a model type
                        // name, mapped with the default form of MapTokenToExpressionType.
                        case TokenType.IDENTIFIER:
                            var ModelType = ExpectToken(TokenType.IDENTIFIER);
                            ExpressionVarHolder modelVarHolder = new ExpressionVarHolder(KeywordType.MODEL, "");
                            modelVarHolder.Type = MapTokenToExpressionType(ModelType);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNameExpr, Acumulator = modelVarHolder, SpecificType = MapTokenToExpressionType(ModelType)  };

                        default:
                            // Any other token after the clause opener gives an untyped
                            // GetExpression. The opener has already been consumed, and the
                            // unrecognised token stays current for the caller.
                            return new GetExpression { TopicExpr = topicNameExpr };
                    }
                }
                else if (CurrentToken.Type == TokenType.TO && isJsonKeyVariant)
                {
                    // Form: GET JSON_KEY <path> TO <source> with an optional type clause. The
                    // source is read from PAYLOAD, from a nested GET, or from a single braced
                    // variable.
                    ConsumeToken();

                    ASTNode sourceExpr;
                    if (CurrentToken.Type == TokenType.PAYLOAD)
                    {
                        sourceExpr = new PayloadExpression { Topic = null };
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.GET)
                    {
                        // The nested GET is parsed by ParseGetExpression starting at its own GET
                        // token, which is not consumed here.
                        sourceExpr = ParseGetExpression();
                    }
                    else if (CurrentToken.Type == TokenType.LEFT_CURLY_BRACKET)
                    {
                        ConsumeToken();
                        // Only one identifier is allowed inside the braces here, after
                        // NormalizeBracedVariableName has adjusted the tokens. The general braced
                        // branch further down parses a full expression instead.
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        string varName = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                        sourceExpr = new VariableExpression { Name = varName };
                    }
                    else
                    {
                        throw Syntax($"Unexpected token type {CurrentToken.Type} after IN. Expected PAYLOAD, GET, or variable in curly braces {{variable}}.");
                    }

                    // The path is kept twice: as the string that ExtractStringValue derives from
                    // the parsed path node, and as the node itself.
                    var jsonKeyInlineExpr = new JsonKeyExpression
                    {
                        JsonPath = ExtractStringValue(topicNameExpr),
                        JsonPathNode = topicNameExpr,
                        Source = sourceExpr
                    };

                    // In this type clause only TIMESTAMP gets an accumulator holder. The other
                    // types set SpecificType directly to a KeywordType, and ARRAY has no
                    // model-array option.
                    if (AtTypeClause())
                    {
                        ConsumeToken();
                        switch (CurrentToken.Type)
                        {
                            case TokenType.TIMESTAMP:
                                var TimeTT = ExpectToken(TokenType.TIMESTAMP);
                                ConsumeToken();
                                ExpressionVarHolder timeVarHolder = new ExpressionVarHolder(KeywordType.TIME_STRING, "");
                                timeVarHolder.Type = MapTokenToExpressionType(TimeTT);
                                // The format string is consumed here, so it is not read as the
                                // start of the next expression, and the node carries it on its
                                // accumulator.
                                timeVarHolder.ExpressionTypeAdditionalInfo = "UNIX";
                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    timeVarHolder.ExpressionTypeAdditionalInfo = CurrentToken.Value.Trim('"');
                                    ConsumeToken();
                                }
                                // SpecificType is copied from the holder's mapped Type, so the
                                // node and its accumulator agree.
                                jsonKeyInlineExpr.SpecificType = timeVarHolder.Type;
                                jsonKeyInlineExpr.Acumulator = timeVarHolder;
                                return jsonKeyInlineExpr;

                            case TokenType.INT_TYPE:
                                ConsumeToken();
                                jsonKeyInlineExpr.SpecificType = KeywordType.INT;
                                return jsonKeyInlineExpr;

                            case TokenType.DOUBLE_TYPE:
                            // FLOAT and DOUBLE both give KeywordType.DOUBLE.
                            case TokenType.FLOAT_TYPE:
                                ConsumeToken();
                                jsonKeyInlineExpr.SpecificType = KeywordType.DOUBLE;
                                return jsonKeyInlineExpr;

                            case TokenType.BOOL_TYPE:
                                ConsumeToken();
                                jsonKeyInlineExpr.SpecificType = KeywordType.BOOL;
                                return jsonKeyInlineExpr;

                            case TokenType.STRING_TYPE:
                                ConsumeToken();
                                jsonKeyInlineExpr.SpecificType = KeywordType.STRING;
                                return jsonKeyInlineExpr;

                            case TokenType.OBJECT_TYPE:
                                ConsumeToken();
                                jsonKeyInlineExpr.SpecificType = KeywordType.OBJECT;
                                return jsonKeyInlineExpr;

                            case TokenType.ARRAY_TYPE:
                                ConsumeToken();
                                jsonKeyInlineExpr.SpecificType = KeywordType.ARRAY;
                                return jsonKeyInlineExpr;

                            default:
                                // An unrecognised token after the clause opener defaults the key
                                // to STRING and is left unconsumed.
                                jsonKeyInlineExpr.SpecificType = KeywordType.STRING;
                                return jsonKeyInlineExpr;
                        }
                    }
                    else
                    {
                        // With no type clause the key's type stays None and is settled later.
                        jsonKeyInlineExpr.SpecificType = KeywordType.None;
                    }

                    return jsonKeyInlineExpr;
                }
                else
                {
                    // Reached for GET TOPIC without a type clause, and for GET JSON_KEY without
                    // TO. In the second case the JSON path expression becomes the TopicExpr of a
                    // plain GetExpression.
                    return new GetExpression { TopicExpr = topicNameExpr };
                }
            }
            else if (CurrentToken.Type == TokenType.PAYLOAD)
            {
                // PAYLOAD refers to the current message (Topic is null). It may carry a type
                // clause or be followed by member access, but not both: each typed case returns
                // straight away.
                ConsumeToken();

                if (AtTypeClause())
                {
                    ConsumeToken();
                    switch (CurrentToken.Type)
                    {
                        case TokenType.TIMESTAMP:
                            var TimeTokenType = ExpectToken(TokenType.TIMESTAMP);
                            ConsumeToken();
                            ExpressionVarHolder timeVarHolder = new ExpressionVarHolder(KeywordType.TIME_STRING, "");
                            timeVarHolder.Type = MapTokenToExpressionType(TimeTokenType);
                            timeVarHolder.ExpressionTypeAdditionalInfo = "UNIX"; // Default value for timestamp expressions
                            // The format string is consumed so it does not leak into the next
                            // parse, and the node carries it on its accumulator.
                            if (CurrentToken.Type == TokenType.STRING)
                            {
                                // Example: a format string "\"yyyy-MM-dd\"" is stored as
                                // yyyy-MM-dd once its quotes are trimmed.
                                timeVarHolder.ExpressionTypeAdditionalInfo = CurrentToken.Value.Trim('"');
                                ConsumeToken();
                            }
                            return new PayloadExpression { Topic = null, Acumulator = timeVarHolder, SpecificType = MapTokenToExpressionType(TimeTokenType) };

                        // Apart from TIMESTAMP, the typed payload cases only set SpecificType.
                        // FLOAT and DOUBLE both map to DOUBLE, and BYTES is accepted here though
                        // not in the GET TOPIC clause.
                        case TokenType.INT_TYPE:
                            var IntTokenType = ExpectToken(TokenType.INT_TYPE);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.INT};
                        case TokenType.DOUBLE_TYPE:
                            var DoubleTokenType = ExpectToken(TokenType.DOUBLE_TYPE);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.DOUBLE};

                        case TokenType.FLOAT_TYPE:
                            var FloatTokenType = ExpectToken(TokenType.FLOAT_TYPE);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.DOUBLE};

                        case TokenType.BOOL_TYPE:
                            var BoolTokenType = ExpectToken(TokenType.BOOL_TYPE);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.BOOL };

                        case TokenType.STRING_TYPE:
                            var StringTokenType = ExpectToken(TokenType.STRING_TYPE);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.STRING };

                        case TokenType.BYTES:
                            ExpectToken(TokenType.BYTES);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.BYTES };

                        case TokenType.OBJECT_TYPE:
                            var ObjectTokenType = ExpectToken(TokenType.OBJECT_TYPE);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.OBJECT };

                        case TokenType.ARRAY_TYPE:
                            var ArrayTokenType = ExpectToken(TokenType.ARRAY_TYPE);
                            ConsumeToken();

                            // A model name after ARRAY switches the type to MODELARRAY. The name
                            // token is consumed, but the node does not store it.
                            if (CurrentToken.Type == TokenType.IDENTIFIER)
                            {
                                var ModelTokenType = ExpectToken(TokenType.IDENTIFIER);
                                ConsumeToken();
                                return new PayloadExpression { Topic = null, SpecificType = KeywordType.MODELARRAY };
                            }
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.ARRAY };
                        // An identifier after the clause opener is consumed as a model name, and
                        // the node records only MODEL.
                        case TokenType.IDENTIFIER:
                            var ModelType = ExpectToken(TokenType.IDENTIFIER);
                            ConsumeToken();
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.MODEL  };
                        default:
                            // An unrecognised token after the clause opener leaves the payload
                            // untyped and the token current.
                            return new PayloadExpression { Topic = null, SpecificType = KeywordType.None };
                    }
                }
                // An untyped payload can start JSON member access (a DOT followed by a JSON member
                // keyword) or a short member step. JSON access is tested first, and each Finish
                // method takes the payload node as its base.
                var topicExpr = new PayloadExpression { Topic = null, SpecificType = KeywordType.None };
                if (CurrentToken != null && CurrentToken.Type == TokenType.DOT && IsJsonMemberKeywordAt(_position + 1) )
                {
                    return FinishJsonMemberExpression(topicExpr, false);
                }
                if (IsShortMemberStepAt(_position))
                {
                    return FinishShortMemberExpression(topicExpr, false);
                }
                return topicExpr;
            }
            else if (CurrentToken.Type == TokenType.RESULT)
            {
                // RESULT is valid here only as RESULT.<JSON keyword>. The check looks ahead by
                // index, with a bounds test, so nothing is consumed before the form is confirmed.
                // Only RESULT is consumed before FinishJsonMemberExpression takes over at the DOT.
                if (_position + 1 < _tokens.Count && _tokens[_position + 1].Type == TokenType.DOT &&
                    IsJsonMemberKeywordAt(_position + 2))
                {
                    ConsumeToken();
                    return FinishJsonMemberExpression(new VariableExpression { Name = "RESULT" }, false);
                }
                throw Syntax("RESULT keyword can only be used in a transformation chain, or as RESULT.JSON… for structured JSON access.");
            }
            else if (CurrentToken.Type == TokenType.TOPIC)
            {
                // The forms after TOPIC are EXISTS <additive expr>, POSITION <integer>, or a
                // quoted name. Any other token throws.
                ExpectToken(TokenType.TOPIC);
                ConsumeToken();
                if (CurrentToken.Type == TokenType.EXISTS)
                {
                    ConsumeToken();
                    var existsTargetIsTopicName = ParseAdditiveExpression();
                    return new TopicExistsExpression { TopicName = existsTargetIsTopicName };
                }

                if (CurrentToken.Type == TokenType.POSITION)
                {
                    ConsumeToken();
                    // int.Parse reads the number token's text. A decimal such as 1.5, or a value
                    // outside Int32, throws a format or overflow exception rather than a parser
                    // syntax error.
                    int pos = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    ConsumeToken();
                    return new TopicPositionExpression { Position = pos };
                }
                if (CurrentToken.Type == TokenType.STRING)
                {
                    // The quotes are trimmed from the token text before the node is built, so
                    // "\"sensors/a\"" becomes sensors/a.
                    string topicName = CurrentToken.Value.Trim('"');
                    ExpectToken(TokenType.STRING);
                    ConsumeToken();
                    return new TopicExpression(topicName, false);
                }
                else
                {
                    throw Syntax($"Expected a string literal or POSITION after TOPIC at position {CurrentToken.Type}");
                }
            }

            else if (CurrentToken.Type == TokenType.TIMESTAMP)
            {
                // Keyword TIMESTAMP forms: TIMESTAMP.NOW.UTC gives TimestampExpression("ISO"),
                // TIMESTAMP.NOW.UNIX gives TimestampNowUnixExpression, TIMESTAMP.FROM(<expr>)
                // converts an expression, and TIMESTAMP "<text>" wraps a literal.
                ExpectToken(TokenType.TIMESTAMP);
                ConsumeToken();

                if (CurrentToken != null && CurrentToken.Type == TokenType.DOT)
                {
                    // PeekToken returns the token after the current DOT without moving the cursor,
                    // and may return null at the end of input.
                    Token after = PeekToken();
                    if (after != null &&
                        after.Type == TokenType.IDENTIFIER &&
                        after.Value.Equals("NOW", StringComparison.Ordinal))
                    {
                        ConsumeToken(); // DOT
                        ConsumeToken(); // NOW
                        ExpectToken(TokenType.DOT);
                        ConsumeToken();
                        if (CurrentToken == null || CurrentToken.Type != TokenType.IDENTIFIER)
                        {
                            throw Syntax("Expected UTC or UNIX after TIMESTAMP.NOW.");
                        }

                        string fmt = CurrentToken.Value;
                        // UTC, UNIX and NOW are compared ordinally, so lower-case spellings such
                        // as now or utc throw.
                        if (fmt.Equals("UTC", StringComparison.Ordinal))
                        {
                            ConsumeToken();
                            return new TimestampExpression("ISO");
                        }

                        if (fmt.Equals("UNIX", StringComparison.Ordinal))
                        {
                            ConsumeToken();
                            return new TimestampNowUnixExpression();
                        }

                        throw Syntax("Expected UTC or UNIX after TIMESTAMP.NOW., got " + fmt);
                    }

                    // Here FROM must arrive as the FROM keyword token. Its argument is a full
                    // expression between parentheses, and both parentheses are consumed.
                    if (after != null && after.Type == TokenType.FROM)
                    {
                        ConsumeToken(); // DOT
                        ConsumeToken(); // FROM
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        var srcExpr = ParseExpression();
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                        return new TimestampFromExpression { Source = srcExpr };
                    }

                    throw Syntax($"Expected NOW or FROM after TIMESTAMP., got {after?.Type}");
                }

                // Without a DOT, only a quoted string may follow TIMESTAMP.
                if (CurrentToken.Type == TokenType.STRING)
                {
                    string timestamp = CurrentToken.Value.Trim('"');
                    ExpectToken(TokenType.STRING);
                    ConsumeToken();
                    return new TimestampExpression(timestamp);
                }
                else
                {
                    throw Syntax($"Expected a string literal after TIMESTAMP at position {CurrentToken.Type}");
                }
            }
            else if (CurrentToken.Type == TokenType.MINUS)
            {
                // handling unary minus
                TokenType unaryOp = CurrentToken.Type;
                // The operand is parsed with ParsePrimaryExpression rather than an additive or
                // full expression, so the minus binds to the next primary term only.
                ConsumeToken();

                var operand = ParsePrimaryExpression();
                return new UnaryOperationExpression
                {
                    Operator = unaryOp,
                    Operand = operand
                };
            }

            else if (CurrentToken.Type == TokenType.IDENTIFIER &&
                     TryTopicAggregateOp(CurrentToken.Value, out _) &&
                     PeekIsOfTopic())
            {
                // This path is taken only when TryTopicAggregateOp recognises the identifier and
                // PeekIsOfTopic confirms the lookahead. Otherwise the identifier moves on to the
                // later checks.
                return ParseTopicAggregateExpression();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER &&
                     MathFunctionNames.Contains(CurrentToken.Value))
            {
                // A math function name counts as a call only when '(' follows. The token is not
                // consumed here either way.
                if (PeekToken()?.Type == TokenType.LEFT_PAREN)
                {
                    return ParseMathFunction();
                }
                // Otherwise, the function is named but not followed by parens: e.g. "PI IS 42" or a variable named ABS.
            }

            // This if starts a separate chain, so it also catches a math name that did not become
            // a call. It returns on every path, and the later else-if arms handle the
            // non-identifier keywords.
            if (CurrentToken.Type == TokenType.IDENTIFIER)
            {
                // General variable name with optional member access
                var varNameToken = CurrentToken;
                // The name is consumed first, so every check below looks at the token that follows
                // it.
                ConsumeToken();

                // TIMESTAMP.NOW.UNIX/UTC or TIMESTAMP.FROM(…) when TIMESTAMP arrives as an identifier
                if (varNameToken.Value.Equals("TIMESTAMP", StringComparison.Ordinal)
                    && CurrentToken != null && CurrentToken.Type == TokenType.DOT)
                {
                    // TIMESTAMP can also arrive as an identifier. The NOW forms mirror the keyword
                    // branch, and FROM is accepted as either an identifier spelled FROM or the
                    // FROM keyword. Any other DOT pattern falls through, and TIMESTAMP is then
                    // treated as an ordinary variable name.
                    Token after = PeekToken();
                    if (after != null
                        && after.Type == TokenType.IDENTIFIER
                        && after.Value.Equals("NOW", StringComparison.Ordinal))
                    {
                        ConsumeToken();
                        ConsumeToken();
                        ExpectToken(TokenType.DOT);
                        ConsumeToken();
                        if (CurrentToken == null || CurrentToken.Type != TokenType.IDENTIFIER)
                        {
                            throw Syntax("Expected UTC or UNIX after TIMESTAMP.NOW.");
                        }

                        string fmt = CurrentToken.Value;
                        if (fmt.Equals("UTC", StringComparison.Ordinal))
                        {
                            ConsumeToken();
                            return new TimestampExpression("ISO");
                        }

                        if (fmt.Equals("UNIX", StringComparison.Ordinal))
                        {
                            ConsumeToken();
                            return new TimestampNowUnixExpression();
                        }

                        throw Syntax("Expected UTC or UNIX after TIMESTAMP.NOW., got " + fmt);
                    }

                    if (after != null && after.Type == TokenType.IDENTIFIER
                        && after.Value.Equals("FROM", StringComparison.Ordinal))
                    {
                        ConsumeToken(); // .
                        ConsumeToken(); // FROM
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        var arg = ParseExpression();
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                        return new TimestampFromExpression { Source = arg };
                    }

                    if (after != null && after.Type == TokenType.FROM)
                    {
                        ConsumeToken();
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        var arr = ParseExpression();
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                        return new TimestampFromExpression { Source = arr };
                    }
                }

                // JSON member access is allowed on any identifier. The names PAYLOAD and RESULT,
                // matched without regard to case, are replaced by a payload node and the RESULT
                // variable, so payload.<JSON keyword> reads the message.
                if (CurrentToken != null && CurrentToken.Type == TokenType.DOT && IsJsonMemberKeywordAt(_position + 1))
                {
                    ASTNode jsonBase;
                    if (varNameToken.Value.Equals("PAYLOAD", StringComparison.OrdinalIgnoreCase))
                    {
                        jsonBase = new PayloadExpression { Topic = null };
                    }
                    else if (varNameToken.Value.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
                    {
                        jsonBase = new VariableExpression { Name = "RESULT" };
                    }
                    else
                    {
                        jsonBase = new VariableExpression { Name = varNameToken.Value };
                    }

                    return FinishJsonMemberExpression(jsonBase, false);
                }

                // Short member access applies only to heads that IsShortMemberHead accepts. Here
                // PAYLOAD is matched case-sensitively, unlike the JSON branch above.
                if (CurrentToken != null && CurrentToken.Type == TokenType.DOT && IsShortMemberHead(varNameToken.Value))
                {
                    ASTNode shortBase = varNameToken.Value.Equals("PAYLOAD", StringComparison.Ordinal)
                        ? (ASTNode)new PayloadExpression { Topic = null }
                        : new VariableExpression { Name = varNameToken.Value };

                    bool first = IsShortMemberStepAt(_position);
                    if (first)
                    {
                        return FinishShortMemberExpression(shortBase, false);
                    }

                    // An action-local name followed by a reserved member method token that is not
                    // a connector status field is returned as a braced variable. The DOT stays
                    // unconsumed, so the caller's chaining parses the method call.
                    if (shortBase is VariableExpression bareRef
                        && _actionLocals.Contains(varNameToken.Value)
                        && _position + 1 < _tokens.Count
                        && IsReservedMemberMethodToken(_tokens[_position + 1])
                        && !TryGetConnectorStatusFieldToken(_tokens[_position + 1], out _))
                    {
                        bareRef.Braced = true;
                        return bareRef;
                    }
                }

                // Connector status readback: connName.FIELD, e.g. MyMqtt.CONNECTED, MyMqtt.READ_BYTES
                if (CurrentToken != null
                    && CurrentToken.Type == TokenType.DOT
                    && TryGetConnectorStatusFieldToken(PeekToken(), out string statusField))
                {
                    // Example: MyMqtt.CONNECTED consumes the dot and the field token and yields
                    // ConnectorName "MyMqtt", with the Field text produced by
                    // TryGetConnectorStatusFieldToken.
                    ConsumeToken(); // consume the dot
                    ConsumeToken(); // consume the status field token
                    return new ConnectorStatusExpression
                    {
                        ConnectorName = varNameToken.Value,
                        Field = statusField,
                    };
                }

                // Helpful error: wrong-case status field (e.g., "MyMqtt.Connected" or "MyMqtt.connected")
                if (CurrentToken != null
                    && CurrentToken.Type == TokenType.DOT
                    && PeekToken()?.Type == TokenType.IDENTIFIER
                    && IsWrongCaseConnectorStatusFieldName(PeekToken().Value))
                {
                    // Status fields that are spelled right but in the wrong case throw here,
                    // instead of being silently taken as nested variable names.
                    string badField = PeekToken().Value;
                    throw Syntax(
                        $"Unknown connector status field '.{badField}' after '{varNameToken.Value}'. "
                        + $"Status fields are exact uppercase tokens (e.g. .CONNECTED).");
                }

                // Plain dotted paths are folded into one name. For example, order.items.2 becomes
                // the single name "order.items.2" because identifiers and numbers are appended.
                string fullVarName = varNameToken.Value;

                // Accumulate tokens for the full variable name
                while (CurrentToken != null && CurrentToken.Type == TokenType.DOT)
                {
                    Token peek = PeekToken();
                    if (peek == null ||
                        (fullVarName.Equals("PAYLOAD", StringComparison.Ordinal) && (
                            TryGetStringMethodName(peek, out _) ||
                            TryGetArrayOnlyMethodName(peek, out _) ||
                            (peek.Type == TokenType.IDENTIFIER && IsMathMethodName(peek.Value)) ||
                            TryGetDatetimeMethodToken(peek, out _))))
                    {
                        // For PAYLOAD, a DOT before a string, array, math or datetime method is
                        // left unconsumed so the caller applies the method to the payload. A DOT
                        // at the end of input also stops the loop.
                        break;
                    }

                    if (peek.Type == TokenType.IDENTIFIER || peek.Type == TokenType.NUMBER)
                    {
                        // Normal nested variable
                        ConsumeToken(); // DOT
                        // After the DOT is consumed, the current token is the one that was peeked,
                        // and its text is appended.
                        fullVarName += "." + CurrentToken.Value;
                        ConsumeToken(); // consume this one
                    }
                    else if (TryGetStringMethodName(peek, out _)
                             || (TryGetDatetimeMethodToken(peek, out string datetimeMethod) && datetimeMethod != "TO"))
                    {
                        // This dot is part of a string or datetime method name
                        ConsumeToken(); // DOT
                        fullVarName += "." + CurrentToken.Value;
                        ConsumeToken(); // consume method token
                    }

                    else
                    {
                        // Any other token after a DOT ends the name and leaves the DOT for the
                        // caller.
                        break; // handle chaining outside
                    }
                }

                // Only the exact upper-case name PAYLOAD with no path becomes a payload node. Any
                // other casing, or a dotted PAYLOAD path, stays a VariableExpression.
                if (fullVarName.Equals("PAYLOAD", StringComparison.Ordinal))
                {
                    return new PayloadExpression { Topic = null, SpecificType = KeywordType.None };
                }
                if (fullVarName.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
                {
                    return new VariableExpression { Name = fullVarName };
                }
                else
                {
                    return new VariableExpression { Name = fullVarName };
                }
            }
            else if (CurrentToken.Type == TokenType.USER)
            {
                // USER alone gives the user object. USER TO GROUP <name> tests group membership,
                // where the name is a quoted string with its quotes trimmed or an identifier. If
                // neither follows, the group name is empty and the token is left current.
                ConsumeToken();
                if (CurrentToken != null && CurrentToken.Type == TokenType.TO
                    && PeekToken() != null && PeekToken().Type == TokenType.GROUP)
                {
                    ConsumeToken(); // TO
                    ConsumeToken(); // GROUP
                    string groupName = string.Empty;
                    if (CurrentToken != null && CurrentToken.Type == TokenType.STRING)
                    {
                        groupName = CurrentToken.Value.Trim('"');
                        ConsumeToken();
                    }
                    else if (CurrentToken != null && CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        groupName = CurrentToken.Value;
                        ConsumeToken();
                    }
                    return new UserInGroupExpression { GroupName = groupName };
                }
                return new UserObjectExpression();
            }
            else if (CurrentToken.Type == TokenType.CLIENT)
            {
                // CLIENT and the session keywords that follow each consume one token and yield a
                // node with no operands; their values are supplied when the expression is
                // evaluated.
                ConsumeToken();
                return new ClientObjectExpression();
            }
            else if (CurrentToken.Type == TokenType.CLIENTID)
            {
                ConsumeToken();
                return new ClientIdExpression();
            }
            else if (CurrentToken.Type == TokenType.ENDPOINT)
            {
                ConsumeToken();
                return new SessionEndpointExpression();
            }
            else if (CurrentToken.Type == TokenType.CLEANSESSION)
            {
                ConsumeToken();
                return new CleanSessionExpression();
            }
            else if (CurrentToken.Type == TokenType.DISCONNECTREASON)
            {
                ConsumeToken();
                return new DisconnectReasonExpression();
            }
            else if (CurrentToken.Type == TokenType.SUBSCRIBETOPIC)
            {
                ConsumeToken();
                return new SubscribeTopicExpression();
            }
            else if (CurrentToken.Type == TokenType.SUBSCRIBEQOS)
            {
                ConsumeToken();
                return new SubscribeQosExpression();
            }
            else if (CurrentToken.Type == TokenType.LEFT_SQUARE_BRACKET)
            {
                // The '[' is not consumed here; ParseArrayDefinition starts on it.
                return ParseArrayDefinition();
            }
            else if (CurrentToken.Type == TokenType.LEFT_PAREN)
            {
                // The inner part is parsed with the full expression parser. When JSON or short
                // member access follows the ')', the inner node is used directly as the member
                // base and no ParenthesizedExpression wrapper is created.
                ConsumeToken();
                ASTNode inner = ParseExpression();
                ExpectToken(TokenType.RIGHT_PAREN);
                ConsumeToken();
                // A parenthesised expression may be followed by JSON member access.
                if (CurrentToken != null
                    && CurrentToken.Type == TokenType.DOT
                    && IsJsonMemberKeywordAt(_position + 1))
                {
                    return FinishJsonMemberExpression(inner, false);
                }
                // Short member access stays available on parenthesised expressions.
                if (IsShortMemberStepAt(_position))
                {
                    return FinishShortMemberExpression(inner, false);
                }
                return new ParenthesizedExpression { Inner = inner };
            }
            else if (CurrentToken.Type == TokenType.LEFT_CURLY_BRACKET)
            {
                // Eg: PUBLISH TOPIC "Something" PAYLOAD {{counter}}
                ConsumeToken();
                // NormalizeBracedVariableName runs first, and then an identifier is required.
                // After that ParseExpression reads a full expression from that identifier up to
                // the closing brace.
                NormalizeBracedVariableName();
                ExpectToken(TokenType.IDENTIFIER);
                ASTNode inner = ParseExpression();
                ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                ConsumeToken();

                // Only a VariableExpression result is marked Braced. Other inner nodes are
                // returned unmarked.
                if (inner is VariableExpression bracedRef)
                {
                    bracedRef.Braced = true;
                }

                // As with parentheses, a braced result can be the base of JSON member access or
                // short member access.
                if (CurrentToken != null
                    && CurrentToken.Type == TokenType.DOT
                    && IsJsonMemberKeywordAt(_position + 1))
                {
                    return FinishJsonMemberExpression(inner, false);
                }

                if (IsShortMemberStepAt(_position))
                {
                    return FinishShortMemberExpression(inner, false);
                }
                return inner;
            }
            else if (CurrentToken.Type == TokenType.RANDOM)
            {
                // The RANDOM forms are BETWEEN a AND b; INT, DOUBLE or FLOAT followed by BETWEEN a
                // AND b; or a lone identifier naming the data type with null bounds.
                ConsumeToken(); // Consume "RANDOM"

                if (CurrentToken.Type == TokenType.BETWEEN)
                {
                    // If it starts with BETWEEN, rely on AND as the next required step
                    ConsumeToken(); // Consume "BETWEEN"

                    // Each bound is parsed with ParsePrimaryExpression rather than the full
                    // expression parser, and the AND separating the two bounds must come directly
                    // after the first bound.
                    var minExpr = ParsePrimaryExpression();
                    ExpectToken(TokenType.AND);
                    ConsumeToken();

                    var maxExpr = ParsePrimaryExpression();

                    return new RandomBetweenExpression
                    {
                        MinValue = minExpr,
                        MaxValue = maxExpr
                    };
                }
                else if (CurrentToken.Type == TokenType.INT_TYPE || CurrentToken.Type == TokenType.DOUBLE_TYPE ||
                 CurrentToken.Type == TokenType.FLOAT_TYPE)
                {
                    // FLOAT is treated as DOUBLE.
                    string dataType = CurrentToken.Type == TokenType.FLOAT_TYPE ? "DOUBLE" : CurrentToken.Value;
                    ConsumeToken(); // Consume the optional type

                    ExpectToken(TokenType.BETWEEN);
                    ConsumeToken();

                    var minExpr = ParsePrimaryExpression();
                    ExpectToken(TokenType.AND);
                    ConsumeToken();

                    var maxExpr = ParsePrimaryExpression();

                    return new RandomBetweenExpression
                    {
                        DataType = dataType,
                        MinValue = minExpr,
                        MaxValue = maxExpr
                    };
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    string dataTypeValue = CurrentToken.Value;
                    ConsumeToken(); // Consume the data type (INT/STRING)

                    // RANDOM with just a datatype (old format)
                    return new RandomBetweenExpression
                    {
                        DataType = dataTypeValue,
                        MinValue = null,
                        MaxValue = null
                    };
                }
            }
            else if (CurrentToken != null && CurrentToken.Type == TokenType.NOT)
            {
                // NOT is rejected as a primary term with a hint to wrap it in parentheses.
                throw Syntax("NOT must be parenthesised inside arithmetic, e.g. 5 + (NOT x).");
            }
            else
            {
                throw Syntax($"Unexpected token {CurrentToken.Type} in primary expression.");
            }

            // Reached only when RANDOM is followed by a token that is not BETWEEN, a numeric type
            // or an identifier. That token is left unconsumed, and the node has no data type and
            // no bounds.
            return new RandomBetweenExpression();
        }
    }
}
