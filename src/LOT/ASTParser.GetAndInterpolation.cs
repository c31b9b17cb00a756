namespace TalroTix.LOT;

using Newtonsoft.Json;
using TalroTix.LOT.Validation;

public partial class ASTParser
{
    private bool IsComparisonOperator(TokenType operatorType)
    {
        return operatorType == TokenType.EQUALS ||
               operatorType == TokenType.EQUALS_EQUALS ||
               operatorType == TokenType.NOT_EQUALS ||
               operatorType == TokenType.GREATER_THAN ||
               operatorType == TokenType.LOWER_THAN ||
               operatorType == TokenType.GREATER_THAN_OR_EQUAL ||
               operatorType == TokenType.LOWER_THAN_OR_EQUAL;
    }

    private bool IsBinaryOperator(TokenType type)
    {
        return IsComparisonOperator(type) || type == TokenType.AND || type == TokenType.OR;
    }

    private ASTNode ParseGetExpression()
    {
        ConsumeToken(); // consume 'GET'

        // Expect TOPIC keyword
        ExpectToken(TokenType.TOPIC);
        ConsumeToken(); // consume 'TOPIC'

        var topicExpr = ParseAdditiveExpression();

        return new GetExpression
        {
            TopicExpr = topicExpr
        };
    }

    private ASTNode ParseGetProtoExpression()
    {
        // Consume GET

        ConsumeToken();

        // Parse the field path expression (can be a string literal, concatenation, or function call)
        // This allows: "temperature.celsius", signal + ".value", METRICS(), etc.
        // (ParseAdditiveExpression) must not LOWER a "${field_path}" string: dotted
        // names are Proto paths, not interpolation expressions, so it stays a literal.
        var fieldPathNode = WithoutInterpolation(ParseAdditiveExpression);

        // Expect TO


        ExpectToken(TokenType.TO);
        ConsumeToken();

        ASTNode source;
        // The source may be the payload, a topic lookup, or a {variable}. The PayloadExpression
        // has no topic here.
        if (CurrentToken.Type == TokenType.PAYLOAD)
        {
            source = new PayloadExpression { Topic = null }; // Topic could be optional for GET PROTO
            ConsumeToken();
        }
        else if (CurrentToken.Type == TokenType.GET)
        {
            source = ParseGetExpression();
        }
        else if (CurrentToken.Type == TokenType.LEFT_CURLY_BRACKET)
        {
            ConsumeToken();
            // Normalization runs before the IDENTIFIER check, so braced names that lex as other
            // token kinds can still be accepted.
            NormalizeBracedVariableName();
            ExpectToken(TokenType.IDENTIFIER);
            var v = CurrentToken.Value;
            ConsumeToken();
            ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
            ConsumeToken();
            source = new VariableExpression { Name = v };
        }
        else
        {
            throw Syntax($"Unexpected token {CurrentToken.Type} after IN in GET PROTOBUF. Expected PAYLOAD, GET TOPIC, or {{variable}}.");
        }

        // FieldPath keeps a plain string for callers that need one. FieldPathNode keeps the
        // expression for dynamic paths.
        var expression = new ProtoKeyExpression
        {
            FieldPath = ExtractStringValue(fieldPathNode),  // Extract string from node for backward compatibility
            FieldPathNode = fieldPathNode,  // Store the actual expression node
            Source = source,
            SpecificType = ExpressionVarHolder.KeywordType.None
        };


        // Check for type cast syntax: "TO TYPE_NAME" to avoid conflict with "TO MODEL ..."
        if (CurrentToken?.Type == TokenType.TO)
        {
            // Peek ahead to check if next token is MODEL (for shorthand syntax: TO MODEL "name")
            bool isModelShorthand = _position + 1 < _tokens.Count && _tokens[_position + 1].Type == TokenType.MODEL;
            
            if (!isModelShorthand)
            {
                // This is a type cast, not model shorthand
                ConsumeToken(); // consume TO
                // An unrecognized type name after TO leaves TO consumed and SpecificType as None.
                // FLOAT is mapped to DOUBLE.
                switch (CurrentToken.Type)
                {
                    case TokenType.INT_TYPE:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.INT;
                        ConsumeToken();
                        break;
                    case TokenType.DOUBLE_TYPE:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.DOUBLE;
                        ConsumeToken();
                        break;
                    case TokenType.FLOAT_TYPE:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.DOUBLE;
                        ConsumeToken();
                        break;
                    case TokenType.BOOL_TYPE:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.BOOL;
                        ConsumeToken();
                        break;
                    case TokenType.STRING_TYPE:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.STRING;
                        ConsumeToken();
                        break;
                    case TokenType.OBJECT_TYPE:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.OBJECT;
                        ConsumeToken();
                        break;
                    case TokenType.ARRAY_TYPE:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.ARRAY;
                        ConsumeToken();
                        break;
                    case TokenType.BYTES:
                        expression.SpecificType = ExpressionVarHolder.KeywordType.BYTES;
                        ConsumeToken();
                        break;
                }
            }
        }


        // Check for TO MODEL ... syntax
        if (CurrentToken?.Type == TokenType.TO && _position + 1 < _tokens.Count && _tokens[_position + 1].Type == TokenType.MODEL)
        {
            ConsumeToken(); // Consume TO
            ConsumeToken(); // Consume MODEL

            // A missing name after TO MODEL is not an error here. ModelName stays unset.
            if (CurrentToken?.Type == TokenType.STRING)
            {
                expression.ModelName = CurrentToken.Value.Trim('"');
                ConsumeToken(); // Consume model name
            }
            else if (CurrentToken?.Type == TokenType.IDENTIFIER)
            {
                expression.ModelName = CurrentToken.Value;
                ConsumeToken(); // Consume model name
            }
        }

        return expression;
    }

    private ASTNode ParseGetModelExpression()
    {
        // Expect MODEL keyword
        ExpectToken(TokenType.MODEL);
        ConsumeToken();

        // Parse model name
        string modelName;
        if (CurrentToken.Type == TokenType.STRING)
        {
            modelName = CurrentToken.Value.Trim('"');
            ConsumeToken();
        }
        else if (CurrentToken.Type == TokenType.IDENTIFIER)
        {
            modelName = CurrentToken.Value;
            ConsumeToken();
        }
        else
        {
            // ExpectToken is called with neither type present, to report the error. The null
            // return applies only if it does not throw.
            ExpectToken(TokenType.STRING, TokenType.IDENTIFIER);
            return null;
        }

        // Expect FROM keyword
        ExpectToken(TokenType.FROM);
        ConsumeToken();

        // Parse route name
        string routeName;
        if (CurrentToken.Type == TokenType.STRING)
        {
            routeName = CurrentToken.Value.Trim('"');
            ConsumeToken();
        }
        else if (CurrentToken.Type == TokenType.IDENTIFIER)
        {
            routeName = CurrentToken.Value;
            ConsumeToken();
        }
        else
        {
            ExpectToken(TokenType.STRING, TokenType.IDENTIFIER);
            return null;
        }

        var getModelExpr = new GetModelExpression
        {
            ModelName = modelName,
            RouteName = routeName
        };

        // Parse optional WHEN or WHERE conditions
        if (CurrentToken?.Type == TokenType.WHEN || CurrentToken?.Type == TokenType.WHERE)
        {
            ConsumeToken();
            ParseModelConditions(getModelExpr);
        }

        return getModelExpr;
    }

    /// <summary>
    /// Parses "field op value [AND field op value]...". Conditions are appended in source order.
    /// </summary>
    private void ParseModelConditions(GetModelExpression getModelExpr)
    {
        while (CurrentToken != null)
        {
            // Parse field name
            string fieldNameStr;
            if (CurrentToken.Type == TokenType.STRING)
            {
                fieldNameStr = CurrentToken.Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER)
            {
                fieldNameStr = CurrentToken.Value;
                ConsumeToken();
            }
            else
            {
                ExpectToken(TokenType.STRING, TokenType.IDENTIFIER);
                return;
            }

            // Expect operator
            ExpectToken(TokenType.EQUALS, TokenType.EQUALS_EQUALS, TokenType.NOT_EQUALS,
                       TokenType.GREATER_THAN, TokenType.LOWER_THAN, 
                       TokenType.GREATER_THAN_OR_EQUAL, TokenType.LOWER_THAN_OR_EQUAL);

            var op = CurrentToken.Type;
            ConsumeToken();

            // Parse value - can be literal, variable reference, or expression
            var value = ParseAdditiveExpression();

            var condition = new ModelFieldCondition
            {
                FieldName = fieldNameStr,
                Operator = op,
                Value = value
            };

            getModelExpr.Conditions.Add(condition);

            // Check for AND or OR
            if (CurrentToken?.Type == TokenType.AND)
            {
                ConsumeToken(); // AND is currently the only supported join
            }
            else if (CurrentToken?.Type == TokenType.OR)
            {
                // OR is rejected explicitly instead of silently ending the condition list.
                throw Syntax("GET MODEL ... WHERE joins conditions with AND only; OR is not supported");
            }
            else
            {
                break; // No more conditions
            }
        }
    }

    /// <summary>
    /// Tokens that may begin an operand. MINUS and NOT cover unary prefixes, and
    /// LEFT_SQUARE_BRACKET covers array literals.
    /// </summary>
    private bool CanStartExpression(TokenType type)
    {
        switch (type)
        {
            case TokenType.LEFT_PAREN:
            case TokenType.LEFT_CURLY_BRACKET:
            case TokenType.STRING:
            case TokenType.NUMBER:
            case TokenType.MODEL:
            case TokenType.JSON:
            case TokenType.ERROR:
            case TokenType.PAYLOAD:
            case TokenType.GET:
            case TokenType.TIMESTAMP:
            case TokenType.TRUE:
            case TokenType.FALSE:
            case TokenType.NULL:
            case TokenType.EMPTY:
            case TokenType.IDENTIFIER:
            case TokenType.USER:
            case TokenType.CLIENT:
            case TokenType.CLIENTID:
            case TokenType.ENDPOINT:
            case TokenType.CLEANSESSION:
            case TokenType.DISCONNECTREASON:
            case TokenType.SUBSCRIBETOPIC:
            case TokenType.SUBSCRIBEQOS:
            case TokenType.LEFT_SQUARE_BRACKET:
            case TokenType.RANDOM:
            case TokenType.BYTES:
            case TokenType.ENCODE:
            case TokenType.MINUS:
            case TokenType.NOT:
            case TokenType.TOPIC:
                return true;
            default:
                return false;
        }
    }

    // Tokens that open a configuration block.
    private static readonly HashSet<TokenType> ConfigTokens = new HashSet<TokenType>
    {
        TokenType.SOURCE_CONFIG, TokenType.DESTINATION_CONFIG,
        TokenType.ROUTE_CONFIG,
        TokenType.CLUSTER_CONFIG, TokenType.MQTT_CONFIG, TokenType.SMTP_CONFIG,
        TokenType.SPARKPLUG_CONFIG, TokenType.SPARKPLUG_HOST_CONFIG,
        TokenType.KAFKA_CONFIG, TokenType.GRPC_CONFIG, TokenType.REST_API_CONFIG,
        TokenType.OPENSEARCH_CONFIG, TokenType.SQL_CONFIG,
        TokenType.FILE_STORAGE_CONFIG, TokenType.MONGODB_CONFIG,
        TokenType.MCP_CONFIG, TokenType.LLM_CONFIG,
        TokenType.MODBUS_CONFIG, TokenType.MODBUS_SERVER_CONFIG, TokenType.S7_CONFIG,
        TokenType.ETHERNETIP_CONFIG,
        TokenType.OPCUA_CONFIG, TokenType.OPCUA_SERVER_CONFIG,
        TokenType.ALLEN_BRADLEY_CONFIG, TokenType.ADS_CONFIG, TokenType.FINS_CONFIG, TokenType.BACNET_CONFIG,
        TokenType.CRATEDB_CONFIG, TokenType.FEDERATION_CONFIG,
        TokenType.SNOWFLAKE_CONFIG, TokenType.SNOWPIPE_CONFIG,
        TokenType.BARCODE_CONFIG,
        TokenType.VIDEO_INPUT_CONFIG, TokenType.AUDIO_INPUT_CONFIG, TokenType.VIDEO_OUTPUT_CONFIG,
        TokenType.EVENT
    };

    /// <summary>
    /// Aliases for rule operation names, compared case-insensitively:
    /// ConnectorManagement* maps to RouteManagement*.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<string, string> RuleOperationAliases =
        System.Collections.Frozen.FrozenDictionary.ToFrozenDictionary(
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["ConnectorManagementCreation"]      = "RouteManagementCreation",
            ["ConnectorManagementRemove"]        = "RouteManagementRemove",
        }, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The names of the connector status fields.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ConnectorStatusFieldNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "CONNECTED", "CONNECTION", "HEALTH", "TYPE",
            "ERRORS_TOTAL", "ERRORS_CONSECUTIVE", "ERRORS_RATE",
            "MESSAGES_TOTAL", "MESSAGES_SUCCEEDED", "MESSAGES_FAILED",
            "LAST_ACTIVITY", "LAST_SUCCESS_AT", "LAST_ERROR_AT", "LAST_ERROR", "LAST_ERROR_MESSAGE",
            "UPTIME", "CONNECTED_SINCE",
            "WARNING", "TIMESTAMP",
        };

    /// <summary>
    /// Method-call name sets used to dispatch a call to string, math,
    /// array or date-time handling by its name.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> StringMethodNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "UPPER", "LOWER", "TRIM", "LENGTH", "REPLACE", "CONTAINS",
            "STARTS_WITH", "ENDS_WITH", "SPLIT", "SLICE", "MATCH", "EXTRACT"
        };

    /// <summary>
    /// Keyword tokens for string methods that the lexer emits as keywords rather than identifiers.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<TokenType> StringMethodKeywordTypes =
        new System.Collections.Generic.HashSet<TokenType>
        {
            TokenType.TRIM, TokenType.REPLACE, TokenType.SPLIT, TokenType.CONTAINS,
            TokenType.LENGTH, TokenType.MATCH
        };

    private static readonly System.Collections.Generic.HashSet<string> MathMethodNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "ABS", "ROUND", "CEIL", "FLOOR", "CLAMP", "SQRT", "POW", "LOG", "LOG10",
            "SIN", "COS", "TAN", "ASIN", "ACOS", "ATAN",
            "SIN_DEG", "COS_DEG", "TAN_DEG", "ASIN_DEG", "ACOS_DEG", "ATAN_DEG"
        };

    /// <summary>
    /// Functions called with several arguments, as opposed to the single-receiver methods above.
    /// MIN and MAX also appear among the array-only methods.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> MathFunctionNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "MIN", "MAX", "ATAN2", "ATAN2_DEG"
        };

    private static readonly System.Collections.Generic.HashSet<string> ArrayOnlyMethodNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "FIRST", "LAST", "AVERAGE", "SUM", "MAX", "MIN",
            "APPEND", "REMOVE_AT", "SORT"
        };

    private static readonly System.Collections.Generic.HashSet<string> DatetimeMethodNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "YEAR", "MONTH", "DAY", "HOUR", "MINUTE", "SECOND",
            "DAY_OF_WEEK", "DAY_OF_YEAR", "FORMAT", "TO_STRING", "TO_INT",
            "ADD", "SUBTRACT", "TRUNCATE"
        };

    private static readonly System.Collections.Generic.HashSet<string> DatetimeTimeUnits =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "DAY", "DAYS", "HOUR", "HOURS", "MINUTE", "MINUTES",
            "SECOND", "SECONDS", "MILLISECOND", "MILLISECONDS", "WEEK", "WEEKS"
        };

    private static readonly System.Collections.Generic.HashSet<string> DatetimeTruncateUnits =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "DAY", "HOUR", "MINUTE", "SECOND"
        };

    private string ExtractStringValue(ASTNode node)
    {
        if (node is LiteralExpression lit)
        {
            // The lexer token keeps its quotes, so they are trimmed here. Non-literal nodes fall
            // back to their name or ToString.
            return lit.Value.Value.Trim('"');
        }
        else if (node is VariableExpression varExpr)
        {
            return varExpr.Name;
        }
        return node.ToString(); // fallback
    }

    // =====================================================================
    // String interpolation: "literal ${expression} literal ...".
    //
    // An interpolated string is lowered at parse time into a concatenation
    // of its literal pieces and parenthesized sub-expressions, so later
    // stages only see ordinary '+' expressions.
    // =====================================================================
    private T WithoutInterpolation<T>(System.Func<T> parse)
    {
        // The counter nests, so inner WithoutInterpolation calls compose. The finally block
        // restores it even when parsing throws.
        _interpolationSuppressed++;
        try
        {
            return parse();
        }
        finally
        {
            _interpolationSuppressed--;
        }
    }

    /// <summary>
    /// Pre-check only: true for any string containing the opener or an escaped dollar, even when no
    /// real reference follows.
    /// </summary>
    internal static bool MayInterpolate(string rawToken)
    {
        return rawToken != null && (rawToken.Contains(InterpolationOpen, System.StringComparison.Ordinal)
            || rawToken.Contains(EscapedDollar, System.StringComparison.Ordinal));
    }

    private ASTNode StringLiteralOrInterpolation(Token stringToken)
    {
        // Interpolation is skipped while suppressed, where strings such as Proto field paths are
        // kept verbatim, and for strings with no '${' or escaped dollar.
        if (_interpolationSuppressed > 0 || !MayInterpolate(stringToken.Value))
        {
            return new LiteralExpression { Value = stringToken };
        }
        // The lowered result is either a plain literal (escapes only) or a ParenthesizedExpression
        // wrapping the '+' chain.
        ASTNode lowered = LowerInterpolatedString(stringToken);
        // When a member step follows the interpolated string, it continues
        // on the concatenation inside the wrapper.
        if (!(lowered is ParenthesizedExpression whole))
        {
            return lowered;
        }
        ASTNode whole_ = whole.Inner;
        // A member step after the string applies to the whole concatenated value, so it receives
        // the inner chain rather than the wrapper.
        if (CurrentToken != null && CurrentToken.Type == TokenType.DOT && IsJsonMemberKeywordAt(_position + 1))
        {
            return FinishJsonMemberExpression(whole_, false);
        }
        if (IsShortMemberStepAt(_position))
        {
            return FinishShortMemberExpression(whole_, false);
        }
        return lowered;
    }

    /// <summary>
    /// Lower one interpolated string token to a string-typed expression
    /// tree: "a${expr}b${other}" becomes ((("a" + (expr)) + "b") + (other)).
    /// The first segment is always a string literal, so `+` is string
    /// concatenation at runtime regardless of the leading expression type.
    /// Every segment carries the column of its position inside the source
    /// string, so diagnostics point into the literal.
    /// </summary>
    private ASTNode LowerInterpolatedString(Token stringToken)
    {
        string raw = stringToken.Value;
        // Strip the surrounding quotes. Offsets below are 0-based in this inner text, so inner
        // offset k sits at source column stringToken.Column + 1 + k.
        string inner = raw.Substring(1, raw.Length - 2);
        var pieces = new List<ASTNode>();
        var literal = new System.Text.StringBuilder(inner.Length);
        int literalStart = 0;
        bool hasExpression = false;
        int i = 0;
        // Walk the text once. Escapes are handled before '${', so "\${" is never taken as an
        // opener.
        while (i < inner.Length)
        {
            char c = inner[i];
            // A trailing lone backslash has no partner, so it falls through and is appended as an
            // ordinary character.
            if (c == '\\' && i + 1 < inner.Length)
            {
                if (inner[i + 1] == '$')
                {
                    literal.Append('$');
                    i += 2;
                }
                else
                {
                    // Any other backslash pair stays verbatim: Windows paths
                    // like "C:\Users" keep their backslashes.
                    literal.Append(c).Append(inner[i + 1]);
                    i += 2;
                }
                continue;
            }
            // A '$' not followed by '{' stays literal text, so "cost $5" needs no escaping.
            if (c == '$' && i + 1 < inner.Length && inner[i + 1] == '{')
            {
                int openPos = i + 2;
                int closePos = FindInterpolationClose(inner, openPos);
                // The diagnostic token covers the whole "${...}" reference, or everything to the
                // end of the string when it is unclosed.
                var atToken = InterpolationToken(stringToken, i, closePos < 0 ? inner.Substring(i) : inner.Substring(i, closePos - i + 1));
                if (closePos < 0)
                {
                    throw Syntax(
                        "Unclosed '${' in string: add the closing '}', or write \\$ for a literal '$'.",
                        atToken, "LOT1001");
                }
                string exprText = inner.Substring(openPos, closePos - openPos);
                if (string.IsNullOrWhiteSpace(exprText))
                {
                    throw Syntax(
                        "Empty '${}' in string: put an expression inside, e.g. \"devices/${device_id}\", or write \\$ for a literal '$'.",
                        atToken, "LOT1001");
                }
                // The inner text comes from a single string token, so a quote inside it cannot be
                // lexed as part of that string. It is rejected rather than parsed partially.
                if (exprText.Contains('"'))
                {
                    throw Syntax(
                        "A double quote is not allowed inside '${...}' ('${" + exprText + "}'). Build that part with + instead.",
                        atToken, "LOT1001");
                }
                // Emit the leading literal even when it is empty if this is the first piece. The
                // chain must start with a string so '+' concatenates: "${n}" becomes ("" + (n)),
                // not a bare number.
                if (literal.Length > 0 || pieces.Count == 0)
                {
                    pieces.Add(InterpolationLiteral(stringToken, literal.ToString(), literalStart));
                }
                // Each sub-expression is parenthesized so its own operators cannot bind into the
                // surrounding '+' chain.
                pieces.Add(new ParenthesizedExpression { Inner = ParseInterpolationExpression(exprText, stringToken, openPos, atToken) });
                hasExpression = true;
                literal.Clear();
                i = closePos + 1;
                // The next literal piece starts just past the '}'. Its column offset is taken from
                // here.
                literalStart = i;
                continue;
            }
            literal.Append(c);
            i++;
        }
        // No '${' was found, only escapes. Return the unescaped text as one literal, positioned at
        // the start of the string.
        if (!hasExpression)
        {
            // Only escaped dollars: the plain literal wins, with the
            // backslash removed — "\${x}" prints as ${x}.
            return new LiteralExpression
            {
                Value = InterpolationLiteralToken(stringToken, literal.ToString(), 0),
            };
        }
        if (literal.Length > 0)
        {
            pieces.Add(InterpolationLiteral(stringToken, literal.ToString(), literalStart));
        }
        ASTNode node = pieces[0];
        for (int p = 1; p < pieces.Count; p++)
        {
            // Left-fold: pieces [a, b, c] become ((a + b) + c), so evaluation is left to right and
            // the first piece fixes string typing.
            node = new BinaryExpression { Left = node, Operator = TokenType.PLUS, Right = pieces[p] };
        }
        // One whole interpolated string is one parenthesized scalar.
        return new ParenthesizedExpression { Inner = node };
    }

    /// <summary>The matching '}' for a '${' whose content starts at start
    /// (0-based, past the opener), tracking nested {} depth. -1 when
    /// unclosed.</summary>
    private static int FindInterpolationClose(string inner, int start)
    {
        // Depth starts at 1 for the '${' already seen, so "${f({x})}" closes at the last '}'.
        // Quotes are not tracked, but quoted text is rejected later anyway.
        int depth = 1;
        for (int p = start; p < inner.Length; p++)
        {
            char c = inner[p];
            if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return p;
                }
            }
        }
        return -1;
    }

    private static LiteralExpression InterpolationLiteral(Token stringToken, string piece, int innerOffset)
    {
        return new LiteralExpression { Value = InterpolationLiteralToken(stringToken, piece, innerOffset) };
    }

    /// <summary>
    /// A quoted string token for one literal piece, positioned at the
    /// piece's column inside the source string.
    /// </summary>
    private static Token InterpolationLiteralToken(Token stringToken, string piece, int innerOffset)
    {
        return new Token
        {
            Type = TokenType.STRING,
            Value = "\"" + piece + "\"",
            Line = stringToken.Line,
            Column = stringToken.Column + 1 + innerOffset,
        };
    }

    /// <summary>The full reference text ("${...}") as one token, used as
    /// the position of interpolation diagnostics.</summary>
    private static Token InterpolationToken(Token stringToken, int innerOffset, string text)
    {
        return new Token
        {
            Type = TokenType.STRING,
            Value = text,
            Line = stringToken.Line,
            Column = stringToken.Column + 1 + innerOffset,
        };
    }

    /// <summary>
    /// Parse the expression inside one '${...}' into an expression node.
    /// The slice is tokenized and its tokens are moved to the line and
    /// columns where it sits in the source, so diagnostics point into the
    /// string literal. Any inner-parse failure is re-raised at the '${'
    /// token with the LOT1001 expression-syntax code.
    /// </summary>
    private ASTNode ParseInterpolationExpression(string exprText, Token stringToken, int exprStart, Token at)
    {
        var lexer = new Lexer();
        var tokens = lexer.Tokenize(exprText);
        // Column of the expression's first character in the source. For example, a string token at
        // column 10 with openPos 2 gives 13, so an inner token at lexer column 1 maps to 13.
        int baseColumn = stringToken.Column + 1 + exprStart;
        foreach (var token in tokens)
        {
            token.Line = stringToken.Line;
            // Lexer columns below 1 are clamped so no token lands before the expression start.
            token.Column = baseColumn + Math.Max(token.Column, 1) - 1;
        }
        // Whitespace-only text is rejected earlier. This covers text the lexer yields no tokens
        // for.
        if (tokens.Count == 0)
        {
            throw Syntax(
                "'${" + exprText + "}' does not contain an expression.", at,
                "LOT1001");
        }
        if (tokens.Count == 1 && tokens[0].Type == TokenType.IDENTIFIER)
        {
            // A lone identifier is wrapped in braces so it is read the
            // same way as the {name} variable form.
            Token id = tokens[0];
            tokens = new List<Token>(3)
            {
                new Token
                {
                    Type = TokenType.LEFT_CURLY_BRACKET,
                    Value = "{",
                    Line = id.Line,
                    Column = id.Column,
                },
                id,
                new Token
                {
                    Type = TokenType.RIGHT_CURLY_BRACKET,
                    Value = "}",
                    Line = id.Line,
                    Column = id.Column + id.Value.Length,
                },
            };
        }
        // Diagnostics recorded during a failed inner parse are rolled back, so only the single
        // LOT1001 error raised below remains.
        var snapshot = SnapshotDiagnostics();
        try
        {
            return ParseInterpolationTokens(tokens);
        }
        catch (System.Exception e)
        {
            RestoreDiagnostics(snapshot);
            // Only syntax-exception messages are forwarded. Any other exception type is reported
            // with a generic reason, so internal details are not shown to the user.
            string reason = e is Validation.LotSyntaxException lse ? lse.Message : "it is not a valid LoT expression";
            // The synthetic end marker is a DEDENT; never show that name
            // to a user.
            reason = reason.Replace("position DEDENT", "the end of the expression", System.StringComparison.Ordinal)
                           .Replace("DEDENT", "the end of the expression", System.StringComparison.Ordinal);
            // Every failure is re-raised at the '${' token, so the error position is the reference
            // inside the string, not a token of the inner slice.
            throw Syntax(
                "Invalid expression inside '${" + exprText + "}': " + reason, at,
                "LOT1001");
        }
    }

    /// <summary>
    /// Parse a token list as ONE expression whose input ends at a synthetic
    /// DEDENT at the last token's position, restoring the enclosing token
    /// stream and position on every exit path (success or exception).
    /// </summary>
    private ASTNode ParseInterpolationTokens(List<Token> tokens)
    {
        // The parser state is swapped to the slice and restored in finally. The enclosing parse
        // therefore resumes at its own position even when the inner parse throws.
        var outerTokens = _tokens;
        var outerPosition = _position;
        // A synthetic DEDENT ends the slice, so the expression parser stops there instead of
        // running into outer tokens. It reuses the last token's position for errors at the end.
        var eof = new Token
        {
            Type = TokenType.DEDENT,
            Value = "",
            Line = tokens[tokens.Count - 1].Line,
            Column = tokens[tokens.Count - 1].Column,
        };
        var slice = new List<Token>(tokens.Count + 1);
        slice.AddRange(tokens);
        slice.Add(eof);
        _tokens = slice;
        _position = 0;
        try
        {
            var node = ParseExpression();
            // The end marker is compared by reference, so a real DEDENT inside the slice cannot
            // pass as the end. Anything left over means more than one expression was written.
            if (!object.ReferenceEquals(CurrentToken, eof))
            {
                string tokenText = CurrentToken != null ? CurrentToken.Value : "";
                throw Syntax(
                    "unexpected '" + tokenText + "' after the expression; write one expression per '${...}'.");
            }
            return node;
        }
        finally
        {
            _tokens = outerTokens;
            _position = outerPosition;
        }
    }

    /// <summary>
    /// Captures the diagnostic count plus cascade state. RestoreDiagnostics truncates back to this
    /// count, so it must be taken before the inner parse.
    /// </summary>
    private (int, int, bool, int) SnapshotDiagnostics()
    {
        return (ValidationDiagnostics.Count, _validationCount, _suppressCascade, _lastDiagnosticLine);
    }

    private void RestoreDiagnostics((int, int, bool, int) snapshot)
    {
        if (ValidationDiagnostics.Count > snapshot.Item1)
        {
            ValidationDiagnostics.RemoveRange(snapshot.Item1, ValidationDiagnostics.Count - snapshot.Item1);
        }
        _validationCount = snapshot.Item2;
        _suppressCascade = snapshot.Item3;
        _lastDiagnosticLine = snapshot.Item4;
    }
}
