/*
 * Parses the GET-family expressions of the LOT language into AST nodes. A plain GET reads a topic.
 * The protobuf-style form reads a field path, a source (payload, a nested GET or a braced
 * variable), an optional target type and an optional model name. GET MODEL reads a model, a route
 * and optional field conditions joined by AND. Every method advances the shared token cursor with
 * ConsumeToken and checks the expected shape with ExpectToken. Each therefore starts with the
 * cursor on its leading token and leaves it on the first token after what it read. Small
 * predicates classify token types, and static tables hold the config-section token set and
 * operation-name aliases.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using Serilog;

namespace TalroTix.LOT
{
    /// <summary>
    /// Abstract Syntax Tree Parser for LOT - Parses token stream into AST
    /// </summary>
    public partial class ASTParser
    {
        /// <summary>
        /// Single EQUALS counts as a comparison, not only EQUALS_EQUALS. This is the same
        /// seven-operator set that ParseModelConditions accepts after a field name.
        /// </summary>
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

        /// <summary>
        /// Only comparisons and the logical AND/OR count here; arithmetic operators such as MINUS
        /// are not binary operators by this test.
        /// </summary>
        private bool IsBinaryOperator(TokenType type)
        {
            return IsComparisonOperator(type) ||
                   type == TokenType.AND ||
                   type == TokenType.OR;
        }

        /// <summary>
        /// Expects the cursor on GET and requires TOPIC immediately after it. Any other second
        /// token fails in ExpectToken before a node is built.
        /// </summary>
        private ASTNode ParseGetExpression()
        {
            ConsumeToken(); // Consume GET

            ExpectToken(TokenType.TOPIC);
            ConsumeToken();

            // The topic is parsed with the additive-expression rule rather than taken as a single
            // token, so it can be composed from several parts.
            ASTNode topicNode = ParseAdditiveExpression();

            return new GetExpression
            {
                TopicExpr = topicNode
            };
        }

        /// <summary>
        /// The leading keyword is consumed unchecked. The caller must already have matched it
        /// before dispatching here.
        /// </summary>
        private ASTNode ParseGetProtoExpression()
        {
            ConsumeToken();

            // The field path is kept both as the parsed node and, below, as a flattened string.
            // This lets a literal path and a computed path share one representation.
            ASTNode topicNode = ParseAdditiveExpression();

            ExpectToken(TokenType.TO);
            ConsumeToken();

            ASTNode source;
            // A PAYLOAD source has no topic of its own, so Topic is explicitly null.
            if (CurrentToken.Type == TokenType.PAYLOAD)
            {
                source = new PayloadExpression { Topic = null };
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.GET)
            {
                // The cursor is left on GET because ParseGetExpression consumes that keyword
                // itself.
                source = ParseGetExpression();
            }
            else if (CurrentToken.Type == TokenType.LEFT_CURLY_BRACKET)
            {
                ConsumeToken(); // consume {
                NormalizeBracedVariableName();
                ExpectToken(TokenType.IDENTIFIER);
                var variableName = CurrentToken.Value;
                ConsumeToken(); // consume identifier
                ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                ConsumeToken(); // consume }
                // The braced form {name} becomes a VariableExpression carrying only the identifier
                // text; the braces are not part of the name.
                source = new VariableExpression { Name = variableName };
            }
            else
            {
                // Any other token after TO stops parsing with a syntax error rather than guessing
                // a source.
                throw Syntax(
                    $"Unexpected token {CurrentToken.Type} after IN in GET PROTOBUF. " +
                    "Expected PAYLOAD, GET TOPIC, or {variable}.");
            }

            // SpecificType starts as None and changes only if a recognised type follows. For
            // example, a literal path token "\"a.b\"" gives FieldPath a.b.
            var expr = new ProtoKeyExpression
            {
                FieldPath = ExtractStringValue(topicNode),
                FieldPathNode = topicNode,
                Source = source,
                SpecificType = ExpressionVarHolder.KeywordType.None
            };

            // The optional type suffix is read before the optional model suffix. For example, TO
            // INT TO MODEL m sets INT and then model m.
            if (CurrentToken?.Type == TokenType.TO)
            {
                ConsumeToken();
                switch (CurrentToken.Type)
                {
                    // The timestamp type is stored as TIME_STRING, not as a separate timestamp
                    // kind.
                    case TokenType.TIMESTAMP_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.TIME_STRING;
                        ConsumeToken();
                        break;
                    case TokenType.INT_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.INT;
                        ConsumeToken();
                        break;
                    case TokenType.DOUBLE_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.DOUBLE;
                        ConsumeToken();
                        break;
                    // FLOAT and DOUBLE both map to DOUBLE, so the two keywords produce the same
                    // expression.
                    case TokenType.FLOAT_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.DOUBLE;
                        ConsumeToken();
                        break;
                    case TokenType.BOOL_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.BOOL;
                        ConsumeToken();
                        break;
                    case TokenType.STRING_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.STRING;
                        ConsumeToken();
                        break;
                    case TokenType.OBJECT_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.OBJECT;
                        ConsumeToken();
                        break;
                    case TokenType.ARRAY_TYPE:
                        expr.SpecificType = ExpressionVarHolder.KeywordType.ARRAY;
                        ConsumeToken();
                        break;
                }
            }

            // Looks one token ahead so a TO is taken only when MODEL follows it. The bounds check
            // keeps the index inside _tokens when TO is the last token.
            if (CurrentToken?.Type == TokenType.TO &&
                _position + 1 < _tokens.Count &&
                _tokens[_position + 1].Type == TokenType.MODEL)
            {
                // Consumes TO and then MODEL, leaving the cursor on the model name.
                ConsumeToken();
                ConsumeToken();
                if (CurrentToken?.Type == TokenType.STRING)
                {
                    // A quoted model name loses its surrounding quotes. If neither a string nor an
                    // identifier follows, ModelName is left unset and no error is raised.
                    expr.ModelName = CurrentToken.Value.Trim('"');
                    ConsumeToken();
                }
                else if (CurrentToken?.Type == TokenType.IDENTIFIER)
                {
                    expr.ModelName = CurrentToken.Value;
                    ConsumeToken();
                }
            }

            return expr;
        }

        /// <summary>
        /// Reads MODEL name FROM route, with optional conditions. Names may be quoted strings,
        /// which are unquoted, or bare identifiers.
        /// </summary>
        private ASTNode ParseGetModelExpression()
        {
            ExpectToken(TokenType.MODEL);
            ConsumeToken();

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
                // On a wrong token, ExpectToken reports the accepted kinds. The null return is
                // reached only if that call comes back without throwing.
                ExpectToken(TokenType.STRING, TokenType.IDENTIFIER);
                return null;
            }

            ExpectToken(TokenType.FROM);
            ConsumeToken();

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

            // WHEN and WHERE are interchangeable here; either one introduces the same condition
            // list.
            if (CurrentToken?.Type == TokenType.WHEN || CurrentToken?.Type == TokenType.WHERE)
            {
                ConsumeToken();
                ParseModelConditions(getModelExpr);
            }

            return getModelExpr;
        }

        /// <summary>
        /// Appends one condition per field, operator and value triple to getModelExpr.Conditions.
        /// For example, a = 1 AND b &gt; 2 yields two conditions, and the cursor ends after 2.
        /// </summary>
        private void ParseModelConditions(GetModelExpression getModelExpr)
        {
            while (CurrentToken != null)
            {
                string fieldName;
                if (CurrentToken.Type == TokenType.STRING)
                {
                    fieldName = CurrentToken.Value.Trim('"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    fieldName = CurrentToken.Value;
                    ConsumeToken();
                }
                else
                {
                    // A non-name token ends the loop after ExpectToken runs. Conditions already
                    // added stay in the list.
                    ExpectToken(TokenType.STRING, TokenType.IDENTIFIER);
                    break;
                }

                ExpectToken(TokenType.EQUALS, TokenType.EQUALS_EQUALS, TokenType.NOT_EQUALS,
                           TokenType.GREATER_THAN, TokenType.LOWER_THAN,
                           TokenType.GREATER_THAN_OR_EQUAL, TokenType.LOWER_THAN_OR_EQUAL);

                // The operator token type is stored as-is, so = and == remain distinguishable in
                // the node.
                var operatorType = CurrentToken.Type;
                ConsumeToken();

                // Using the additive rule for the value lets the following AND stay unconsumed for
                // the check below.
                ASTNode valueNode = ParseAdditiveExpression();

                var condition = new ModelFieldCondition
                {
                    FieldName = fieldName,
                    Operator = operatorType,
                    Value = valueNode
                };

                getModelExpr.Conditions.Add(condition);

                // AND is the only separator that continues the loop; after it another field name
                // is required.
                if (CurrentToken?.Type == TokenType.AND)
                {
                    ConsumeToken();
                    continue;
                }

                // OR is rejected outright rather than ending the list. Otherwise it would be left
                // for an outer parser to misread.
                if (CurrentToken?.Type == TokenType.OR)
                    throw Syntax(
                        "GET MODEL ... WHERE joins conditions with AND only; OR is not supported");

                break;
            }
        }

        /// <summary>
        /// A lookahead test for whether a token may open an operand. MINUS is included so a leading
        /// negative value counts, and LEFT_SQUARE_BRACKET and LEFT_CURLY_BRACKET also start
        /// operands.
        /// </summary>
        private bool CanStartExpression(TokenType type)
        {
            return type == TokenType.LEFT_PAREN ||
                   type == TokenType.LEFT_CURLY_BRACKET ||
                   type == TokenType.STRING ||
                   type == TokenType.NUMBER ||
                   type == TokenType.MODEL ||
                   type == TokenType.JSON ||
                   type == TokenType.PAYLOAD ||
                   type == TokenType.GET ||
                   type == TokenType.TIMESTAMP ||
                   type == TokenType.TRUE ||
                   type == TokenType.FALSE ||
                   type == TokenType.IDENTIFIER ||
                   type == TokenType.USER ||
                   type == TokenType.CLIENT ||
                   type == TokenType.CLIENTID ||
                   type == TokenType.ENDPOINT ||
                   type == TokenType.CLEANSESSION ||
                   type == TokenType.DISCONNECTREASON ||
                   type == TokenType.SUBSCRIBETOPIC ||
                   type == TokenType.SUBSCRIBEQOS ||
                   type == TokenType.LEFT_SQUARE_BRACKET ||
                   type == TokenType.RANDOM ||
                   type == TokenType.BYTES ||
                   type == TokenType.MINUS ||
                   type == TokenType.TOPIC;
        }

        /// <summary>
        /// Flattens a path node to text. Literal values lose surrounding quotes, variables give
        /// their bare name, and any other node falls back to its ToString form.
        /// </summary>
        private string ExtractStringValue(ASTNode node)
        {
            if (node is LiteralExpression literal)
                return literal.Value.Value.Trim('"');
            if (node is VariableExpression variable)
                return variable.Name;
            return node.ToString();
        }

        /// <summary>
        /// Token types grouped as config sections, with EVENT listed alongside the *_CONFIG kinds.
        /// Being a static HashSet, the set is shared by all parser instances and gives
        /// constant-time membership tests.
        /// </summary>
        private static readonly HashSet<TokenType> ConfigTokens = new()
        {
            TokenType.SOURCE_CONFIG, TokenType.DESTINATION_CONFIG, TokenType.ROUTE_CONFIG, TokenType.CLUSTER_CONFIG,
            TokenType.MQTT_CONFIG, TokenType.SMTP_CONFIG,
            TokenType.SPARKPLUG_CONFIG, TokenType.SPARKPLUG_HOST_CONFIG,
            TokenType.KAFKA_CONFIG, TokenType.GRPC_CONFIG, TokenType.REST_API_CONFIG,
            TokenType.OPENSEARCH_CONFIG, TokenType.SQL_CONFIG, TokenType.FILE_STORAGE_CONFIG,
            TokenType.MONGODB_CONFIG, TokenType.MCP_CONFIG, TokenType.LLM_CONFIG, TokenType.MODBUS_CONFIG,
            TokenType.MODBUS_SERVER_CONFIG, TokenType.S7_CONFIG, TokenType.ETHERNETIP_CONFIG,
            TokenType.OPCUA_CONFIG, TokenType.OPCUA_SERVER_CONFIG, TokenType.ALLEN_BRADLEY_CONFIG, TokenType.ADS_CONFIG,
            TokenType.FINS_CONFIG, TokenType.BACNET_CONFIG, TokenType.CRATEDB_CONFIG,
            TokenType.FEDERATION_CONFIG, TokenType.SNOWFLAKE_CONFIG,
            TokenType.BARCODE_CONFIG, TokenType.VIDEO_INPUT_CONFIG, TokenType.AUDIO_INPUT_CONFIG, TokenType.VIDEO_OUTPUT_CONFIG,
            TokenType.EVENT,
        };

        // CRUD aliases are normalized once in the parser instead of mapping per action invocation.
        private static readonly System.Collections.Frozen.FrozenDictionary<string, string> RuleOperationAliases =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ConnectorManagementCreation"] = "RouteManagementCreation",
                ["ConnectorManagementRemove"] = "RouteManagementRemove",
            }.ToFrozenDictionary(System.StringComparer.OrdinalIgnoreCase);
    }
}
