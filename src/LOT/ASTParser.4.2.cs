/*
 * Turns a token stream into expression nodes and storage clauses for a rule language by recursive
 * descent. ParsePrimaryExpression picks a branch from the current token. Its branches cover
 * literals, GET, PAYLOAD and TOPIC reads with an optional TO type, session keywords, dotted
 * variables, arrays, groups and RANDOM, and it calls back into the additive and full expression
 * parsers for operands. ParseStoreClause and ParseFetchClause read a connection name, then
 * options: first those on the keyword's own line, then those in an indented block. STORE keeps its
 * WHEN condition as an AST plus text and can check its fields against a model, while FETCH keeps
 * every option as joined token text. All methods share one token cursor: each starts on its
 * keyword and leaves the cursor on the first token it did not use.
 */
using Serilog;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Parses a primary expression: literals, GET / PAYLOAD / TOPIC expressions, variables,
        /// session identifiers, arrays, grouped expressions and RANDOM values.
        /// </summary>
        private ASTNode ParsePrimaryExpression()
        {
            // An IF in value position is handed to ParseIfStatement, so a conditional can stand
            // wherever a primary value can; the check comes first so no literal branch claims the
            // token.
            if (CurrentToken.Type == TokenType.IF)
                return ParseIfStatement(false);

            // One LiteralExpression is built up front and returned by every literal branch below.
            // Only the EMPTY and NULL branches set its flags; the others leave them at their
            // defaults and carry the kind of literal through the stored token's type.
            var jsonExpr = new LiteralExpression();
            if (CurrentToken.Type == TokenType.JSON)
            {
                // The token is captured before ConsumeToken advances the cursor; reading
                // CurrentToken afterwards would store the token that follows the literal instead.
                var token = CurrentToken;
                ConsumeToken();
                jsonExpr.Value = token;

                return jsonExpr;
            }

            if (CurrentToken.Type == TokenType.STRING)
            {
                var token = CurrentToken;
                ConsumeToken();
                jsonExpr.Value = token;

                return jsonExpr;
            }

            if (CurrentToken.Type == TokenType.EMPTY)
            {
                var token = CurrentToken;
                ConsumeToken();
                jsonExpr.Value = token;
                // EMPTY and NULL produce the same node shape and differ only in these two flags,
                // which are both set explicitly so the two cases stay mutually exclusive.
                jsonExpr.isEmpty = true;
                jsonExpr.isNull = false;
                return jsonExpr;
            }

            if (CurrentToken.Type == TokenType.NULL)
            {
                var token = CurrentToken;
                ConsumeToken();
                jsonExpr.Value = token;
                jsonExpr.isEmpty = false;
                jsonExpr.isNull = true;
                return jsonExpr;
            }

            // TRUE and FALSE keep their own token types on the stored token, so a single branch
            // serves both.
            if (CurrentToken.Type == TokenType.TRUE || CurrentToken.Type == TokenType.FALSE)
            {
                var token = CurrentToken;
                ConsumeToken();
                jsonExpr.Value = token;
                return jsonExpr;
            }

            if (CurrentToken.Type == TokenType.NUMBER)
            {
                var token = CurrentToken;
                ConsumeToken();
                jsonExpr.Value = token;

                return jsonExpr;
            }

            if (CurrentToken.Type == TokenType.BYTES)
            {
                // BYTES FROM BASE64 is checked and consumed keyword by keyword in this fixed order
                // before the source is read. The source is parsed at additive level, so BYTES FROM
                // BASE64 {a} + {b} wraps the whole sum.
                ConsumeToken(); // Consume 'BYTES'

                // Expecting 'FROM BASE64'
                ExpectToken(TokenType.FROM);
                ConsumeToken();
                ExpectToken(TokenType.BASE64);
                ConsumeToken();

                // Parse the source expression
                var source = ParseAdditiveExpression();

                // The node holds only the source expression; the three keywords leave no trace in
                // the tree.
                return new BytesFromBase64Expression
                {
                    Source = source
                };
            }

            if (CurrentToken.Type == TokenType.ENCODE)
            {
                // ENCODE puts the source before its keywords. The additive parse of the source
                // ends at TO, which is then required, followed by BASE64.
                ConsumeToken(); // Consume 'ENCODE'

                // Parse the source expression - use ParseAdditiveExpression which handles literals, variables, and binary operations
                var source = ParseAdditiveExpression();

                // Expecting 'TO BASE64'
                ExpectToken(TokenType.TO);
                ConsumeToken();
                ExpectToken(TokenType.BASE64);
                ConsumeToken();

                return new EncodeBase64Expression
                {
                    Source = source
                };
            }

            if (CurrentToken.Type == TokenType.GET)
            {
                // After GET, the next token selects the form. ENV and SECRET go to
                // ParseEnvGetExpression, MODEL and PROTO_KEY go to their own parsers, and JSON_KEY
                // or TOPIC continue inline below.
                ConsumeToken();
                
                // Check if this is a GET ENV or GET SECRET expression
                if (CurrentToken.Type == TokenType.ENV || CurrentToken.Type == TokenType.SECRET)
                {
                    return ParseEnvGetExpression();
                }
                
                ExpectToken(TokenType.TOPIC, TokenType.MODEL, TokenType.JSON_KEY, TokenType.PROTO_KEY);

                // Handle GET MODEL expression
                if (CurrentToken.Type == TokenType.MODEL)
                {
                    return ParseGetModelExpression();
                }

                // Handle GET PROTO expression
                if (CurrentToken.Type == TokenType.PROTO_KEY)
                {
                    return ParseGetProtoExpression();
                }

                // isJsonKey is captured before the keyword is consumed because the TO handling
                // below splits on it. For a JSON key, TO names the data source; for a topic, TO
                // names the result type.
                bool isJsonKey = CurrentToken.Type == TokenType.JSON_KEY;
                if (CurrentToken.Type == TokenType.JSON_KEY)
                    ConsumeToken(); // Consume 'JSON KEY'
                else
                    ConsumeToken(); // Consume 'IN TOPIC'

                // Parse additive expression for the topic to allow for concatenation
                var topicNode = ParseAdditiveExpression();

                // For a topic, GET TOPIC "t" TO INT builds a GetExpression whose accumulator type
                // and SpecificType both come from the type token. Each type branch consumes
                // exactly that one token.
                if (CurrentToken.Type == TokenType.TO && !isJsonKey)
                {
                    ConsumeToken(); // Consume 'TO'

                    // Time string 
                    if (CurrentToken.Type == TokenType.TIMESTAMP)
                    {
                        var timestampToken = ExpectToken(TokenType.TIMESTAMP);
                        ConsumeToken(); // Consume 'TIMESTAMP'


                        // The time format defaults to UNIX. An optional string literal right after
                        // TIMESTAMP replaces it with its quotes trimmed, so TO TIMESTAMP
                        // "yyyy-MM-dd" stores yyyy-MM-dd.
                        var time_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.TIME_STRING, "");
                        time_accumulator.Type = MapTokenToExpressionType(timestampToken);
                        time_accumulator.ExpressionTypeAdditionalInfo = "UNIX";

                        if(CurrentToken.Type == TokenType.STRING)
                        {
                            time_accumulator.ExpressionTypeAdditionalInfo = CurrentToken.Value.Trim('"');
                            ConsumeToken();
                        }

                        // The accumulator carries the format string, and SpecificType repeats the
                        // mapped TIMESTAMP type so consumers can read either.
                        return new GetExpression { TopicExpr = topicNode, Acumulator = time_accumulator, SpecificType = MapTokenToExpressionType(timestampToken) }; ;
                    }
                    else if (CurrentToken.Type == TokenType.INT_TYPE)
                    {
                        var intToken = ExpectToken(TokenType.INT_TYPE);

                        var int_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.INT, "");
                        int_accumulator.Type = MapTokenToExpressionType(intToken);
                        ConsumeToken(); // Consume 'INT'
                        return new GetExpression { TopicExpr = topicNode, Acumulator = int_accumulator, SpecificType = MapTokenToExpressionType(intToken) };
                    }
                    else if (CurrentToken.Type == TokenType.FLOAT_TYPE)
                    {
                        var floatToken =ExpectToken(TokenType.FLOAT_TYPE);

                        var float_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.DOUBLE, "");
                        float_accumulator.Type = MapTokenToExpressionType(floatToken);
                        ConsumeToken(); // Consume 'FLOAT'
                        return new GetExpression { TopicExpr = topicNode, Acumulator = float_accumulator, SpecificType = MapTokenToExpressionType(floatToken) };
                    }
                    else if (CurrentToken.Type == TokenType.DOUBLE_TYPE)
                    {
                        var doubleToken = ExpectToken(TokenType.DOUBLE_TYPE);

                        var double_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.DOUBLE, "");
                        double_accumulator.Type = MapTokenToExpressionType(doubleToken);
                        ConsumeToken(); // Consume 'DOUBLE'
                        return new GetExpression { TopicExpr = topicNode, Acumulator = double_accumulator, SpecificType = MapTokenToExpressionType(doubleToken) };
                    }
                    else if (CurrentToken.Type == TokenType.BOOL_TYPE)
                    {
                        var boolToken = ExpectToken(TokenType.BOOL_TYPE);

                        var bool_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.DOUBLE, "");
                        bool_accumulator.Type = MapTokenToExpressionType(boolToken);
                        ConsumeToken();
                        return new GetExpression { TopicExpr = topicNode, Acumulator = bool_accumulator, SpecificType = MapTokenToExpressionType(boolToken) };

                    }
                    else if (CurrentToken.Type == TokenType.STRING_TYPE)
                    {
                        var stringToken = ExpectToken(TokenType.STRING_TYPE);

                        var string_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.DOUBLE, "");
                        string_accumulator.Type = MapTokenToExpressionType(stringToken);
                        ConsumeToken(); // Consume 'STRING'
                        return new GetExpression { TopicExpr = topicNode, Acumulator = string_accumulator, SpecificType = MapTokenToExpressionType(stringToken) };
                    }
                    else if (CurrentToken.Type == TokenType.OBJECT_TYPE)
                    {
                        var objectToken = ExpectToken(TokenType.OBJECT_TYPE);

                        var object_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.OBJECT, "");
                        object_accumulator.Type = MapTokenToExpressionType(objectToken);
                        ConsumeToken(); // Consume 'OBJECT'
                        return new GetExpression { TopicExpr = topicNode, Acumulator = object_accumulator, SpecificType = MapTokenToExpressionType(objectToken) };
                    }
                    else if (CurrentToken.Type == TokenType.ARRAY_TYPE)
                    {
                        var arrayToken = ExpectToken(TokenType.ARRAY_TYPE);

                        var array_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.ARRAY, "");
                        array_accumulator.Type = MapTokenToExpressionType(arrayToken);
                        ConsumeToken();

                        // An identifier after ARRAY names a model: GET TOPIC "t" TO ARRAY Sensor
                        // yields a MODELARRAY accumulator whose type is mapped from the
                        // identifier, with the second argument true. Without an identifier, the
                        // plain ARRAY accumulator is returned and the next token is left in place.
                        if(CurrentToken.Type == TokenType.IDENTIFIER) //Model identifier
                        {
                            var identifierToken  = ExpectToken(TokenType.IDENTIFIER); //Ill call it identifier instead of model
                            var modelarray_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.MODELARRAY, "");
                            modelarray_accumulator.Type = MapTokenToExpressionType(identifierToken, true);
                            ConsumeToken();
                            return new GetExpression { TopicExpr = topicNode, Acumulator = modelarray_accumulator, SpecificType = MapTokenToExpressionType(identifierToken, true) };

                        }

                        // Consume 'ARRAY'
                        return new GetExpression { TopicExpr = topicNode, Acumulator = array_accumulator, SpecificType = MapTokenToExpressionType(arrayToken) };
                    }
                    else if (CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        // A bare identifier after TO is taken as a model name and mapped into a
                        // MODEL accumulator; the identifier is consumed only after the mapping.
                        var identifierToken = ExpectToken(TokenType.IDENTIFIER); //Ill call it identifier instead of model

                        var model_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.MODEL, "");

                        model_accumulator.Type = MapTokenToExpressionType(identifierToken);
                        ConsumeToken();

                        
                        return new GetExpression { TopicExpr = topicNode, Acumulator = model_accumulator, SpecificType = MapTokenToExpressionType(identifierToken) }; ;
                    }

                    // If GET expression ends here without TO clause, return as-is
                    return new GetExpression
                    {
                        TopicExpr = topicNode
                    };
                }
                else if (CurrentToken.Type == TokenType.TO)
                {
                    // Handle JSON KEY ... TO ... syntax
                    if (isJsonKey)
                    {
                        // Only JSON keys reach this point, because the topic TO case is taken
                        // above. GET JSON KEY path TO source reads the key from PAYLOAD, from a
                        // nested GET that starts at the still-current GET token, or from a braced
                        // variable.
                        ConsumeToken(); // Consume 'TO'
                        ASTNode sourceExpr;
                        if (CurrentToken.Type == TokenType.PAYLOAD)
                        {
                            // A PAYLOAD source has no topic; the source node is untyped, and the
                            // key's own type is set further down.
                            sourceExpr = new PayloadExpression { Topic = null };
                            ConsumeToken();
                        }
                        else if (CurrentToken.Type == TokenType.GET)
                        {
                            // GET TOPIC ... (recursively parse the GET expression)
                            sourceExpr = ParseGetExpression();
                        }
                        else if (CurrentToken.Type == TokenType.LEFT_CURLY_BRACKET)
                        {
                            // Variable in curly braces
                            ConsumeToken(); // Consume '{'
                            // The name inside the braces is normalized before the IDENTIFIER
                            // check. Exactly one identifier is accepted here, unlike the braced
                            // form near the end of the primary parser, which parses a full
                            // expression.
                            NormalizeBracedVariableName();
                            ExpectToken(TokenType.IDENTIFIER);
                            var varName = CurrentToken.Value;
                            ConsumeToken();
                            ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                            ConsumeToken(); // Consume '}'
                            sourceExpr = new VariableExpression { Name = varName };
                        }
                        else
                        {
                            throw Syntax($"Unexpected token type {CurrentToken.Type} after IN. Expected PAYLOAD, GET, or variable in curly braces {{variable}}.");
                        }
                        // The key path is kept in two forms: the string that ExtractStringValue
                        // yields from the path node, and the node itself, so paths built by
                        // concatenation are not lost.
                        var jk = new JsonKeyExpression { JsonPath = ExtractStringValue(topicNode), JsonPathNode = topicNode, Source = sourceExpr };
                        // A second TO sets the value type. For example, GET JSON KEY "a" TO
                        // PAYLOAD TO INT gives SpecificType INT.
                        if (CurrentToken.Type == TokenType.TO)
                        {
                            ConsumeToken();
                            switch (CurrentToken.Type)
                            {
                                case TokenType.TIMESTAMP:
                                    {
                                        var timestampToken = ExpectToken(TokenType.TIMESTAMP);
                                        ConsumeToken();


                                        var time_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.TIME_STRING, "");
                                        time_accumulator.Type = MapTokenToExpressionType(timestampToken);
                                        time_accumulator.ExpressionTypeAdditionalInfo = "UNIX";

                                        if (CurrentToken.Type == TokenType.STRING)
                                        {
                                            time_accumulator.ExpressionTypeAdditionalInfo = CurrentToken.Value.Trim('"');
                                            ConsumeToken();
                                        }


                                        // The type and the format string read above both reach
                                        // the JSON key node, through its accumulator.
                                        jk.SpecificType = time_accumulator.Type;
                                        jk.Acumulator = time_accumulator;
                                        return jk;
                                    }
                                case TokenType.INT_TYPE:
                                    {
                                        ConsumeToken();
                                        jk.SpecificType = ExpressionVarHolder.KeywordType.INT;
                                        return jk;
                                    }
                                // FLOAT and DOUBLE share one case, so a JSON key read as FLOAT is
                                // typed DOUBLE.
                                case TokenType.DOUBLE_TYPE:
                                case TokenType.FLOAT_TYPE:
                                    {
                                        ConsumeToken();
                                        jk.SpecificType = ExpressionVarHolder.KeywordType.DOUBLE;
                                        return jk;
                                    }
                                case TokenType.BOOL_TYPE:
                                    {
                                        ConsumeToken();
                                        jk.SpecificType = ExpressionVarHolder.KeywordType.BOOL;
                                        return jk;
                                    }
                                case TokenType.STRING_TYPE:
                                    {
                                        ConsumeToken();
                                        jk.SpecificType = ExpressionVarHolder.KeywordType.STRING;
                                        return jk;
                                    }
                                case TokenType.OBJECT_TYPE:
                                    {
                                        ConsumeToken();
                                        jk.SpecificType = ExpressionVarHolder.KeywordType.OBJECT;
                                        return jk;
                                    }
                                case TokenType.ARRAY_TYPE:
                                    {
                                        ConsumeToken();
                                        jk.SpecificType = ExpressionVarHolder.KeywordType.ARRAY;
                                        return jk;
                                    }
                                // With an unrecognized type token after the second TO, that token
                                // is left unconsumed and the key falls back to STRING.
                                default: { jk.SpecificType = ExpressionVarHolder.KeywordType.STRING; return jk; }
                            }
                        }
                        // With no second TO at all, the key is also typed STRING, so every JSON
                        // key node leaves here with a type.
                        jk.SpecificType = ExpressionVarHolder.KeywordType.STRING;
                        return jk;
                    }

                    // If GET expression ends here without TO clause, return as-is
                    return new GetExpression
                    {
                        TopicExpr = topicNode
                    };
                }

                // If GET expression ends here without TO clause, return as-is
                return new GetExpression
                {
                    TopicExpr = topicNode
                };
            }
            if (CurrentToken.Type == TokenType.PAYLOAD)
            {
                // PAYLOAD [TO type] always yields a node with a null Topic. The type goes on
                // SpecificType only, except TIMESTAMP, which also carries an accumulator with its
                // format.
                ConsumeToken(); // Consume 'PAYLOAD'

                if (CurrentToken.Type == TokenType.TO)
                {
                    ConsumeToken(); // Consume 'TO'
                    switch (CurrentToken.Type)
                    {
                        case TokenType.TIMESTAMP:
                            {
                                var timestampToken = ExpectToken(TokenType.TIMESTAMP);
                                ConsumeToken();


                                var time_accumulator = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.TIME_STRING, "");
                                time_accumulator.Type = MapTokenToExpressionType(timestampToken);
                                time_accumulator.ExpressionTypeAdditionalInfo = "UNIX";

                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    time_accumulator.ExpressionTypeAdditionalInfo = CurrentToken.Value.Trim('"');
                                    ConsumeToken();
                                }

                                // As with JSON keys, the TIMESTAMP type and the format string
                                // read above are carried on the node's accumulator.
                                return new PayloadExpression { Topic = null, Acumulator = time_accumulator, SpecificType = MapTokenToExpressionType(timestampToken) };
                            }
                        case TokenType.INT_TYPE:
                            {
                                var intToken = ExpectToken(TokenType.INT_TYPE);
                                ConsumeToken();
                                // Apart from TIMESTAMP, payload branches set no accumulator; the
                                // consumed type token is checked by ExpectToken and then only its
                                // keyword type matters.
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.INT };
                            }
                        case TokenType.DOUBLE_TYPE:
                            {
                                var doubleToken = ExpectToken(TokenType.DOUBLE_TYPE);
                                ConsumeToken();
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.DOUBLE };
                            }
                        // FLOAT is folded into DOUBLE here as in the other forms, so TO FLOAT and
                        // TO DOUBLE produce identical nodes.
                        case TokenType.FLOAT_TYPE:
                            {
                                var floatToken = ExpectToken(TokenType.FLOAT_TYPE);
                                ConsumeToken();
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.DOUBLE };
                            }
                        case TokenType.BOOL_TYPE:
                            {
                                var boolToken = ExpectToken(TokenType.BOOL_TYPE);
                                ConsumeToken();
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.BOOL };
                            }
                        case TokenType.STRING_TYPE:
                            {
                                var stringToken = ExpectToken(TokenType.STRING_TYPE);
                                ConsumeToken();
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.STRING };
                            }
                        // BYTES is accepted as a payload type, a case the topic GET form above
                        // does not offer.
                        case TokenType.BYTES:
                            {
                                var bytesToken = ExpectToken(TokenType.BYTES);
                                ConsumeToken();
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.BYTES };
                            }
                        case TokenType.OBJECT_TYPE:
                            {
                                var objectToken = ExpectToken(TokenType.OBJECT_TYPE);
                                ConsumeToken();
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.OBJECT };
                            }
                        case TokenType.ARRAY_TYPE:
                            {
                                var arrayToken = ExpectToken(TokenType.ARRAY_TYPE);
                                ConsumeToken();

                                // As in the GET form, an identifier after ARRAY makes a model
                                // array. The identifier is consumed and the node is typed
                                // MODELARRAY.
                                if (CurrentToken.Type == TokenType.IDENTIFIER) //Model identifier
                                {
                                    var identifierToken = ExpectToken(TokenType.IDENTIFIER); //Ill call it identifier instead of model
                                    ConsumeToken();
                                    return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.MODELARRAY };

                                }

                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.ARRAY };
                            }
                        case TokenType.IDENTIFIER:
                            {
                                var identifierToken = ExpectToken(TokenType.IDENTIFIER); //Ill call it identifier instead of model
                                ConsumeToken();
                                // An identifier after TO types the payload as MODEL once the
                                // identifier has been consumed.
                                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.MODEL };
                            }
                        // After TO, an unknown token leaves the node typed None. TO itself is
                        // already consumed, and the unknown token is left for the caller.
                        default:
                            return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.None };

                    }


                }
                // If PAYLOAD expression ends here without TO clause, return as-is
                return new PayloadExpression { Topic = null, SpecificType = ExpressionVarHolder.KeywordType.None };
            }
            
            if (CurrentToken.Type == TokenType.TOPIC)
            {
                // TOPIC has three forms chosen by the next token: EXISTS with an expression,
                // POSITION with a number, or a string literal. Any other token is a syntax error.
                ExpectToken(TokenType.TOPIC);  // Expecting the TOPIC keyword
                ConsumeToken(); // Consume 'TOPIC'
                
                // Check if it's a TOPIC EXISTS expression
                if (CurrentToken.Type == TokenType.EXISTS)
                {
                    ConsumeToken(); // Consume 'EXISTS'
                    // The name is parsed at additive level, so TOPIC EXISTS "a/" + {id} checks a
                    // name built at run time.
                    var topicNameNode = ParseAdditiveExpression(); // Parse topic name expression (supports concatenation)
                    return new TopicExistsExpression { TopicName = topicNameNode };
                }
                else if (CurrentToken.Type == TokenType.POSITION)
                {
                    ConsumeToken(); // Consume 'POSITION'
                    // int.Parse throws a FormatException if the NUMBER text is not an integer, for
                    // example 2.5; with 3, the node gets Position 3.
                    var position = int.Parse(ExpectToken(TokenType.NUMBER).Value); // Expecting the position number
                    ConsumeToken(); // Consume position number

                    return new TopicPositionExpression
                    {
                        Position = position
                    };
                }
                else if (CurrentToken.Type == TokenType.STRING)
                {
                    // The value is read and its quotes trimmed before the token is consumed, so
                    // "sensors/a" becomes sensors/a.
                    var topicToken = CurrentToken.Value.Trim('"');
                    ExpectToken(TokenType.STRING);  // Expecting the topic string literal
                    ConsumeToken(); // Consume topic string
                    return new TopicExpression(topicToken);
                }

                throw Syntax($"Expected a string literal or POSITION after TOPIC at position {CurrentToken.Type}");
            }

            // TIMESTAMP followed by a string literal
            if (CurrentToken.Type == TokenType.TIMESTAMP)
            {
                // TIMESTAMP as a value needs a string literal directly after it. TIMESTAMP "x"
                // yields a TimestampExpression holding x, and anything else is a syntax error.
                ExpectToken(TokenType.TIMESTAMP);
                ConsumeToken();

                if (CurrentToken.Type == TokenType.STRING)
                {
                    var timestampStr = CurrentToken.Value.Trim('"');
                    ExpectToken(TokenType.STRING);
                    ConsumeToken();
                    return new TimestampExpression(timestampStr);
                }

                throw Syntax($"Expected a string literal after TIMESTAMP at position {CurrentToken.Type}");
            }
            
            // Parsing unary minus (negative values like -25)
            if (CurrentToken.Type == TokenType.MINUS)
            {
                // Unary minus takes only a primary as its operand, so -a + b parses as (-a) + b.
                // The recursion lets - - 5 nest two unary nodes.
                var operatorType = CurrentToken.Type;
                ConsumeToken(); // Consume '-'
                var operand = ParsePrimaryExpression(); // Parse the number after minus
                return new UnaryOperationExpression
                {
                    Operator = operatorType,
                    Operand = operand
                };
            }
            
            // Parsing variable identifiers, supporting table references like table_name.column
            if (CurrentToken.Type == TokenType.IDENTIFIER)
            {
                // Dotted names are joined into one variable name, and identifier or number
                // segments are allowed, so a.b.0 becomes "a.b.0". A dot followed by any other
                // token is consumed and ends the loop, so a. yields "a".
                var firstToken = CurrentToken;
                ConsumeToken();

                string identifierName = firstToken.Value;

                // Check for dot notation (table.column or topic.path)
                while (CurrentToken != null && CurrentToken.Type == TokenType.DOT)
                {
                    ConsumeToken(); // Consume '.'
                    if (CurrentToken != null && (CurrentToken.Type == TokenType.IDENTIFIER || CurrentToken.Type == TokenType.NUMBER))
                    {
                        identifierName += "." + CurrentToken.Value;
                        ConsumeToken();
                    }
                    else
                    {
                        break; // Unexpected token after dot
                    }
                }

                // Check if it's a scheduler RESULT placeholder (e.g., in HTTP/MQTT/Slack RULE templates)
                // Don't convert RESULT to TopicExpression - keep it as a variable so transformer can replace it
                if (identifierName.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
                {
                    // Keep RESULT as a variable expression that can be replaced at runtime
                    return new VariableExpression { Name = identifierName };
                }

                // Return VariableExpression with the full dotted name (e.g., "table.column")
                return new VariableExpression { Name = identifierName };
            }

            // USER object or USER TO GROUP expression
            if (CurrentToken.Type == TokenType.USER)
            {
                // USER TO GROUP uses one token of lookahead. TO is consumed only when PeekToken
                // shows GROUP, so USER followed by an unrelated TO keeps that TO for the caller.
                ConsumeToken(); // Consume 'USER'
                
                // Check if this is USER TO GROUP expression
                if (CurrentToken != null && CurrentToken.Type == TokenType.TO && PeekToken() != null && PeekToken().Type == TokenType.GROUP)
                {
                    ConsumeToken(); // Consume 'TO'
                    ConsumeToken(); // Consume 'GROUP'
                    
                    // Parse group name (next token should be group name string or identifier)
                    string groupName = string.Empty;
                    // The group name may be a string, with its quotes trimmed, or an identifier.
                    // If neither follows, GroupName stays empty and that token is not consumed.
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
                    
                    return new UserInGroupExpression
                    {
                        GroupName = groupName
                    };
                }
                
                // Otherwise, return USER object - no arguments required
                return new UserObjectExpression();
            }

            // CLIENT object - for session event rules (ON SESSION_CONNECT, SESSION_DISCONNECT)
            if (CurrentToken.Type == TokenType.CLIENT)
            {
                // Each of these session keywords is a single token that maps to a node with no
                // operands; no further source text is read for them.
                ConsumeToken(); // Consume 'CLIENT'
                return new ClientObjectExpression();
            }

            // CLIENTID — MQTT client identifier as string (e.g. TOPIC + CLIENTID for upload paths).
            if (CurrentToken.Type == TokenType.CLIENTID)
            {
                ConsumeToken();
                return new ClientIdExpression();
            }

            // ENDPOINT identifier - remote endpoint as "IP:Port"
            if (CurrentToken.Type == TokenType.ENDPOINT)
            {
                ConsumeToken(); // Consume 'ENDPOINT'
                return new SessionEndpointExpression();
            }

            // CLEANSESSION identifier - session clean flag for SESSION_CONNECT events
            if (CurrentToken.Type == TokenType.CLEANSESSION)
            {
                ConsumeToken(); // Consume 'CLEANSESSION'
                return new CleanSessionExpression();
            }

            // DISCONNECTREASON identifier - reason string for SESSION_DISCONNECT events
            if (CurrentToken.Type == TokenType.DISCONNECTREASON)
            {
                ConsumeToken(); // Consume 'DISCONNECTREASON'
                return new DisconnectReasonExpression();
            }

            // SUBSCRIBETOPIC identifier - topic string for SESSION_SUBSCRIBE events
            if (CurrentToken.Type == TokenType.SUBSCRIBETOPIC)
            {
                ConsumeToken(); // Consume 'SUBSCRIBETOPIC'
                return new SubscribeTopicExpression();
            }

            // SUBSCRIBEQOS identifier - QoS value for SESSION_SUBSCRIBE events
            if (CurrentToken.Type == TokenType.SUBSCRIBEQOS)
            {
                ConsumeToken(); // Consume 'SUBSCRIBEQOS'
                return new SubscribeQosExpression();
            }
            
            // Parsing array expressions
            if (CurrentToken.Type == TokenType.LEFT_SQUARE_BRACKET)
            {
                // A left square bracket starts an array literal; ParseArrayDefinition is entered
                // with the bracket still current.
                return ParseArrayDefinition();
            }

            // Parsing parenthesized expressions
            if (CurrentToken.Type == TokenType.LEFT_PAREN)
            {
                // Parentheses only group. The inner expression is returned as is, with no wrapper
                // node, once its closing parenthesis has been required and consumed.
                ConsumeToken();
                var expr = ParseExpression();
                ExpectToken(TokenType.RIGHT_PAREN);
                ConsumeToken();
                return expr;
            }

            // Variable in curly braces
            if (CurrentToken.Type == TokenType.LEFT_CURLY_BRACKET)
            {
                // Here the braces enclose a full expression that must begin with an identifier.
                // ParseExpression runs with that identifier still current, so {a + 1} is accepted,
                // and the closing brace is required afterwards.
                ConsumeToken();
                NormalizeBracedVariableName();
                ExpectToken(TokenType.IDENTIFIER);
                var expr = ParseExpression();
                ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                ConsumeToken();
                return expr;
            }

            // RANDOM BETWEEN xx AND yy OR RANDOM INT BETWEEN x AND Y OR RANDOM DOUBLE BETWEEN x AND y or EXPERIMENTAL: RANDOM Model
            if(CurrentToken.Type == TokenType.RANDOM)
            {
                // RANDOM has three forms: BETWEEN min AND max, a numeric type followed by BETWEEN,
                // or a model identifier.
                ConsumeToken(); // Consume Random

                // RANDOM BETWEEN
                if (CurrentToken.Type == TokenType.BETWEEN)
                {
                    ConsumeToken(); // Consume BETWEEN

                    // Bounds are parsed as primaries, so RANDOM BETWEEN 1 AND 10 works. RANDOM
                    // BETWEEN 1 + 2 AND 10 fails at the AND check because the bound stops at 1, so
                    // compound bounds need parentheses.
                    var min = ParsePrimaryExpression();

                    ExpectToken(TokenType.AND);
                    ConsumeToken(); // Consume AND

                    var max = ParsePrimaryExpression();

                    // The untyped form sets no DataType, leaving it at the node's default.
                    return new RandomBetweenExpression()
                    {
                        MinValue = min,
                        MaxValue = max
                    };
                }

                // RANDOM INT BETWEEN / RANDOM DOUBLE BETWEEN
                else if (CurrentToken.Type == TokenType.INT_TYPE || CurrentToken.Type == TokenType.DOUBLE_TYPE
                    || CurrentToken.Type == TokenType.FLOAT_TYPE)
                {
                    // FLOAT is recorded as "DOUBLE". INT and DOUBLE keep the token's own text as
                    // DataType, so its spelling comes from the source.
                    var dataType = CurrentToken.Type == TokenType.FLOAT_TYPE ? "DOUBLE" : CurrentToken.Value;
                    ConsumeToken();

                    ExpectToken(TokenType.BETWEEN);
                    ConsumeToken();

                    var min = ParsePrimaryExpression();

                    ExpectToken(TokenType.AND);
                    ConsumeToken();

                    var max = ParsePrimaryExpression();

                    return new RandomBetweenExpression()
                    {
                        DataType = dataType,
                        MinValue = min,
                        MaxValue = max
                    };
                }
                else if(CurrentToken.Type == TokenType.IDENTIFIER)//Parse a "RANDOM Model"
                {
                    // An identifier after RANDOM is stored as a model name in DataType, with both
                    // bounds null; no BETWEEN is read.
                    var modelName = CurrentToken.Value; 
                    ConsumeToken(); // Consume Model
                    return new RandomBetweenExpression()
                    {
                        DataType= modelName,
                        MinValue= null,
                        MaxValue= null
                    };
                }
            }
            else
            {
                
                // Every token type not handled above ends here as a syntax error. The RANDOM check
                // is the last one, so this else covers all remaining tokens.
                throw Syntax($"Unexpected token {CurrentToken.Type} in primary expression.");
            }

            // Reached only when RANDOM is followed by none of BETWEEN, INT, DOUBLE, FLOAT or an
            // identifier. That token is left unconsumed and an empty RandomBetweenExpression is
            // returned.
            return new RandomBetweenExpression();

        }
        
        /// <summary>
        /// Parses: STORE IN connectionName [WITH TABLE name] [WHEN condition]
        /// </summary>
        private StoreDefinition ParseStoreClause(ModelProvider? model = null)
        {
            // The STORE token is kept so IsOnClauseLine can tell options on the same line apart
            // from later statements.
            var clauseToken = CurrentToken;
            ConsumeToken(); // Consume 'STORE'
            
            var storeNode = new StoreDefinition();
            
            // Expect 'IN'
            ExpectToken(TokenType.TO);
            // After STORE a TO token is required, then a connection name given as a string, with
            // its quotes trimmed, or as an identifier.
            ConsumeToken();
            
            // Parse connection name (can be string or identifier)
            if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.IDENTIFIER)
            {
                storeNode.ConnectionName = CurrentToken.Value.Trim('"');
                ConsumeToken();
            }
            else
            {
                throw Syntax($"Expected connection name after STORE IN, but got {CurrentToken.Type}");
            }

            // Options on the keyword's line are parsed first. The loop stops at a new line or an
            // INDENT, so inline options such as WHEN x > 1 can be combined with an indented block
            // of further options.
            while (IsOnClauseLine(clauseToken))
            {
                ParseStoreOption(storeNode, model);
            }
            
            // An indented block body holds further STORE options.
            if (CurrentToken?.Type == TokenType.INDENT) 
            {
                // Block options are parsed until the matching DEDENT, which is then required and
                // consumed. If input ends first, the loop exits on a null token and reaches
                // ExpectToken.
                ConsumeToken();
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                    ParseStoreOption(storeNode, model);
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            
            return storeNode;
        }

        /// <summary>
        /// Parses one STORE option: a TO token starts the table name and WHEN starts a condition.
        /// Each may appear once per clause across inline and block options together, checked
        /// through the node's null fields, and any other token is an error.
        /// </summary>
        private void ParseStoreOption(StoreDefinition storeNode, ModelProvider? model)
        {
            if (CurrentToken.Type == TokenType.TO)
            {
                if (storeNode.TableName != null)
                    throw Syntax("A STORE clause takes a single WITH TABLE.");
                storeNode.TableName = ParseWithTableName("STORE");
            }
            else if (CurrentToken.Type == TokenType.WHEN)
            {
                ConsumeToken();

                if (storeNode.ConditionExpression != null)
                    throw Syntax("A STORE clause takes a single WHEN condition. Combine conditions with AND / OR.");

                // The condition is kept both as an AST and as text. The text joins the token
                // values between the start index and the cursor after parsing with single spaces,
                // so tokens temp, > and 30 give "temp > 30".
                var start = _position;
                storeNode.ConditionExpression = ParseExpression();
                storeNode.Condition = string.Join(" ",
                    _tokens.Skip(start).Take(_position - start).Select(t => t.Value));

                // Field checking runs only when a model is passed, and the condition's first token
                // serves as the error position.
                if (model != null)
                {
                    ValidateStoreConditionFields(storeNode, model, _tokens[start]);
                }
            }
            else
            {
                throw Syntax($"Unexpected token {CurrentToken.Type} '{CurrentToken.Value}' in STORE clause. Expected WITH TABLE or WHEN.");
            }
        }

        /// <summary>
        /// True when the next token is still on the given clause line — i.e. an inline option like
        /// "STORE IN db WITH TABLE x WHEN ..." rather than another top-level statement or a block body.
        /// </summary>
        private bool IsOnClauseLine(Token clauseToken)
        {
            // A token counts as inline only if it is on the clause keyword's line and is not an
            // INDENT or DEDENT, so block bodies are left to the caller's INDENT check. At end of
            // input the result is false.
            return CurrentToken != null
                && CurrentToken.Line == clauseToken.Line
                && CurrentToken.Type != TokenType.INDENT
                && CurrentToken.Type != TokenType.DEDENT;
        }

        /// <summary>
        /// Consumes the TO TABLE form of a STORE/FETCH clause and returns the table name.
        /// </summary>
        private string ParseWithTableName(string clause)
        {
            // The clause name is used only in error text. The TO token is consumed without a check
            // because both callers enter only when it is current.
            ConsumeToken(); // Consume 'TO'
            
            // The null-conditional checks send end of input into the error branches instead of
            // dereferencing a null token.
            if (CurrentToken?.Type != TokenType.TABLE)
            {
                throw Syntax($"Expected TABLE after WITH in {clause} clause, but found {CurrentToken?.Type} '{CurrentToken?.Value}'.");
            }
            ConsumeToken(); // Consume 'TABLE'
            
            if (CurrentToken?.Type != TokenType.STRING && CurrentToken?.Type != TokenType.IDENTIFIER)
            {
                throw Syntax("Expected table name after WITH TABLE");
            }
            
            // Quotes are trimmed, so "readings" and readings give the same table name.
            var tableName = CurrentToken.Value.Trim('"');
            ConsumeToken();
            return tableName;
        }

        /// <summary>
        /// Validates that the STORE WHEN condition only references fields that exist in the model
        /// (dotted paths into nested OBJECT models are supported).
        /// </summary>
        private void ValidateStoreConditionFields(StoreDefinition storeNode, ModelProvider model, Token at)
        {
            // Ordinal comparison makes the check case-sensitive: with a field temp, a condition on
            // Temp fails.
            var modelFields = new HashSet<string>(StringComparer.Ordinal);
            CollectModelFieldPaths(model.Fields, "", modelFields);

            // Every variable in the condition must be a full path from the model root. For fields
            // temp and loc with a nested lat, the valid names are temp, loc and loc.lat. Quoted
            // names are trimmed first, and a null name becomes empty.
            foreach (var variable in EnumerateVariableReferences(storeNode.ConditionExpression!))
            {
                var name = variable.Name?.Trim('"') ?? "";
                if (!modelFields.Contains(name))
                {
                    // The error lists the available paths in ordinal order, or (none) for a model
                    // without fields, and is tagged LOT1001 at the condition's start.
                    var available = modelFields.Count == 0
                        ? "(none)"
                        : string.Join(", ", modelFields.OrderBy(n => n, StringComparer.Ordinal));
                    throw Syntax(
                        $"STORE IN {storeNode.ConnectionName} WHEN references unknown field '{name}' in model '{model.Name}'. Available fields: {available}.",
                        at, "LOT1001");
                }
            }
        }

        /// <summary>Collects every field path of a model (dotted names for nested fields)</summary>
        private static void CollectModelFieldPaths(Dictionary<string, ModelProvider.ModelField> fields, string parentPath, HashSet<string> paths)
        {
            // Each field adds its own path before recursing, so parent objects are valid names
            // too; loc with lat and lon adds loc, loc.lat and loc.lon. A null top-level name adds
            // an empty path.
            foreach (var field in fields.Values)
            {
                var path = parentPath.Length > 0 ? $"{parentPath}.{field.Name}" : (field.Name ?? "");
                paths.Add(path);
                if (field.Fields != null && field.Fields.Count > 0)
                {
                    CollectModelFieldPaths(field.Fields, path, paths);
                }
            }
        }

        /// <summary>Enumerates every VariableExpression node in an AST expression tree</summary>
        private static System.Collections.Generic.IEnumerable<VariableExpression> EnumerateVariableReferences(ASTNode node)
        {
            // The walk stops at a VariableExpression and does not descend into it. Other nodes are
            // visited depth-first through GetChildren, so variables come out in child order, and a
            // null node yields nothing.
            if (node == null) yield break;
            if (node is VariableExpression variable)
            {
                yield return variable;
                yield break;
            }
            foreach (var child in node.GetChildren())
            {
                foreach (var nested in EnumerateVariableReferences(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Parses: FETCH FROM connectionName [WITH TABLE name] [WHEN condition] [GET cols] [ORDER BY order] [LIMIT n]
        /// </summary>
        private FetchDefinition ParseFetchClause()
        {
            // FETCH follows the STORE pattern: the keyword is kept for the line check, FROM is
            // required, a connection name follows, then inline options and an optional indented
            // block.
            var clauseToken = CurrentToken;
            ConsumeToken(); // Consume 'FETCH'
            
            var fetchNode = new FetchDefinition();
            
            // Expect 'FROM'
            ExpectToken(TokenType.FROM);
            ConsumeToken();
            
            // Parse connection name (can be string or identifier)
            if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.IDENTIFIER)
            {
                // The connection name accepts a string or an identifier, with quotes trimmed as in
                // STORE.
                fetchNode.ConnectionName = CurrentToken.Value.Trim('"');
                ConsumeToken();
            }
            else
            {
                throw Syntax($"Expected connection name after FETCH FROM, but got {CurrentToken.Type}");
            }

            while (IsOnClauseLine(clauseToken))
            {
                ParseFetchOption(fetchNode);
            }
            
            // An indented block body holds further FETCH options.
            if (CurrentToken?.Type == TokenType.INDENT) 
            {
                ConsumeToken();
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                    ParseFetchOption(fetchNode);
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            
            return fetchNode;
        }

        private void ParseFetchOption(FetchDefinition fetchNode)
        {
            // The option's line is captured before its keywords are consumed. ReadFetchOptionText
            // reads only tokens on that line, so one option's text never runs onto the next line.
            int clauseLine = CurrentToken.Line;

            // ORDER BY
            if (IsOrderBy())
            {
                // Each option is checked for a repeat before any of its tokens are consumed. ORDER
                // BY is two tokens, and both are consumed before its text is read.
                EnsureSingleFetchOption(fetchNode.OrderBy, "ORDER BY");
                ConsumeToken();
                ConsumeToken();
                fetchNode.OrderBy = ReadFetchOptionText(clauseLine, "ORDER BY");
            }
            else if (CurrentToken.Type == TokenType.TO)
            {
                EnsureSingleFetchOption(fetchNode.TableName, "WITH TABLE");
                fetchNode.TableName = ParseWithTableName("FETCH");
            }
            else if (CurrentToken.Type == TokenType.WHEN)
            {
                EnsureSingleFetchOption(fetchNode.Condition, "WHEN");
                ConsumeToken();
                fetchNode.Condition = ReadFetchOptionText(clauseLine, "WHEN");
            }
            else if (CurrentToken.Type == TokenType.GET)
            {
                EnsureSingleFetchOption(fetchNode.Columns, "GET");
                ConsumeToken();
                fetchNode.Columns = ReadFetchOptionText(clauseLine, "GET");
            }
            else if (CurrentToken.Type == TokenType.LIMIT)
            {
                // LIMIT needs a NUMBER token, and its text is stored as a string, so LIMIT 10
                // stores "10".
                EnsureSingleFetchOption(fetchNode.Limit, "LIMIT");
                ConsumeToken();
                if (CurrentToken?.Type != TokenType.NUMBER)
                {
                    throw Syntax("Expected number after LIMIT");
                }
                fetchNode.Limit = CurrentToken.Value;
                ConsumeToken();
            }
            else
            {
                throw Syntax($"Unexpected token {CurrentToken.Type} '{CurrentToken.Value}' in FETCH clause. Expected WITH TABLE, WHEN, GET, ORDER BY, or LIMIT.");
            }
        }

        /// <summary>
        /// FETCH options are null until set, so a non-null value means the option has already
        /// appeared; a second WHEN, for example, throws here.
        /// </summary>
        private void EnsureSingleFetchOption(string? current, string option)
        {
            if (current != null)
                throw Syntax($"A FETCH clause takes a single {option}.");
        }

        /// <summary>
        /// Reads the free-text remainder of a FETCH option such as ORDER BY, WHEN or GET
        /// on the given line, joining tokens with single spaces.
        /// </summary>
        private string ReadFetchOptionText(int line, string option)
        {
            // Text stops at the end of the line, at an indent change or at the next option
            // keyword. FETCH FROM db WHEN temp > 3 LIMIT 10 gives the condition "temp > 3" and
            // leaves LIMIT for the next option, so option text cannot contain GET, WHEN, LIMIT or
            // ORDER BY.
            var parts = new List<string>();
            while (CurrentToken != null
                && CurrentToken.Line == line
                && CurrentToken.Type != TokenType.INDENT
                && CurrentToken.Type != TokenType.DEDENT
                && !IsFetchOptionStart())
            {
                // Only token values are kept and then joined with single spaces, so source spacing
                // is not preserved; a>b written without spaces comes back as a > b.
                parts.Add(CurrentToken.Value);
                ConsumeToken();
            }

            // An option keyword with nothing after it on its line, such as a trailing WHEN, is an
            // error.
            if (parts.Count == 0)
            {
                throw Syntax($"Expected text after {option} in FETCH clause.");
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Tokens that start a FETCH option are GET, WHEN, LIMIT, and TO only when TABLE follows
        /// it, so a TO inside option text does not end that text. Anything IsOrderBy accepts also
        /// counts.
        /// </summary>
        private bool IsFetchOptionStart()
        {
            return CurrentToken?.Type switch
            {
                TokenType.GET => true,
                TokenType.WHEN => true,
                TokenType.LIMIT => true,
                TokenType.TO when PeekToken()?.Type == TokenType.TABLE => true,
                _ => IsOrderBy(),
            };
        }
    }
}
