using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.LOT.Validation;

namespace TalroTix.LOT;

/// <summary>
/// Parser for the LOT Language
/// Builds an Abstract Syntax Tree (AST) from tokens
/// </summary>
public partial class ASTParser
{
    // ------------------------------------------------------------------
    // Transformation parsers for the FILTER / TRIM / REPLACE / SPLIT CSV
    // grammar. Each parser takes the message being transformed and hands
    // it back through an OUT parameter, replacing it only when the clause
    // names its own source.
    // ------------------------------------------------------------------

    /// <summary>
    /// Parses a filter transformation: FILTER source TO [REGEX pattern [FIRST MATCH]]
    /// </summary>
    private TransformationNode ParseFilterTransformation(ASTNode? inMessage, out ASTNode? Message)
    {
        // The incoming chained message is kept unless the clause names its own source. Callers
        // read Message back as the message for the next link.
        Message = inMessage;

        ConsumeToken(); // consume Filter
        string filterSource = "PAYLOAD";

        // RESULT is matched here as an identifier, case-insensitively. In
        // ParseReplaceTransformation it is matched as TokenType.RESULT, so the two clauses
        // recognise it through different token kinds.
        if (CurrentToken.Type == TokenType.IDENTIFIER
            && CurrentToken.Value.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
        {
            // RESULT as the filter source refers to the previously chained message.
            ConsumeToken();

            // RESULT needs an earlier link in the chain to refer to; a standalone transformation
            // has none.
            if (Message == null)
            {
                throw Syntax("RESULT keyword can only be used in a transformation chain.");
            }
        }
        else
        {
            ExpectToken(
                TokenType.PAYLOAD,
                TokenType.STRING,
                TokenType.NUMBER,
                TokenType.GET,
                TokenType.LEFT_CURLY_BRACKET);

            if (CurrentToken.Type == TokenType.PAYLOAD)
            {
                Message = new PayloadExpression { Topic = null };
                ConsumeToken();
            }
            else
            {
                Message = ParseExpression();
            }
        }

        ExpectToken(TokenType.TO);
        ConsumeToken();

        FilterMethod method = FilterMethod.Regex;
        ASTNode pattern = null;

        // REGEX is optional. Without it, the method stays Regex with a null pattern.
        if (CurrentToken.Type == TokenType.REGEX)
        {
            ConsumeToken();
            ExpectToken(TokenType.STRING, TokenType.LEFT_CURLY_BRACKET, TokenType.GET);
            pattern = ParseExpression();
            method = FilterMethod.Regex;

            // opcional: FIRST MATCH
            if (CurrentToken.Type == TokenType.FIRST)
            {
                ConsumeToken();
                // After FIRST, MATCH may be left out; the method becomes RegexFirstMatch either
                // way.
                if (CurrentToken.Type == TokenType.MATCH)
                    ConsumeToken();

                method = FilterMethod.RegexFirstMatch;
            }
        }

        return new TransformationNode
        {
            TransformationType = TransformationKind.Filter,
            FilterMethod = method,
            FilterPattern = pattern,
            FilterSource = filterSource
        };
    }
    
    private TransformationNode ParseTrimTransformation(ASTNode? inMessage, out ASTNode? Message)
    {
        Message = inMessage;
        ConsumeToken(); // consume trim

        return new TransformationNode
        {
            TransformationType = TransformationKind.Trim
        };
    }

    private TransformationNode ParseReplaceTransformation(ASTNode? inMessage, out ASTNode? Message)
    {
        Message = inMessage;
        ConsumeToken(); // REPLACE

        ASTNode find = ParseExpression(); // "text"
        ExpectToken(TokenType.TO);
        ConsumeToken();

        ASTNode with = ParseExpression(); // "text"
        ExpectToken(TokenType.TO);
        ConsumeToken(); // TO

        // Origem do valor transformado: PAYLOAD (MQTT) ou RESULT (pipeline chained)
        if (CurrentToken.Type == TokenType.RESULT)
        {
            ConsumeToken();

            // The check runs after RESULT is consumed, so the error is located at the token that
            // follows it.
            if (Message == null)
                throw Syntax("RESULT can only be used in a chained transformation.");
        }
        else if (CurrentToken.Type == TokenType.PAYLOAD)
        {
            Message = new PayloadExpression { Topic = null };
            ConsumeToken();
        }
        else
        {
            Message = ParseExpression();
        }

        return new TransformationNode
        {
            TransformationType = TransformationKind.Replace,
            ReplaceFind = find,
            ReplaceWith = with
        };
    }

    private TransformationNode ParseSplitCsvTransformation(ASTNode? inMessage, out ASTNode? Message)
    {
        Message = inMessage;
        ConsumeToken(); // SPLIT

        string fromValue = "PAYLOAD";

        // Optional PAYLOAD
        if (CurrentToken.Type == TokenType.PAYLOAD)
        {
            ConsumeToken(); // PAYLOAD
            Message = new PayloadExpression { Topic = null };
        }

        ExpectToken(TokenType.TO);
        ConsumeToken(); // TO

        // CSV
        ExpectToken(TokenType.CSV);
        ConsumeToken(); // CSV

        string separator = ","; 
        bool hasHeaders = false;

        // Optional SEPARATOR <string>
        if (CurrentToken.Type == TokenType.SEPARATOR)
        {
            ConsumeToken(); // SEPARATOR
            Token sepToken = ExpectToken(TokenType.STRING);
            // All surrounding quotes are stripped, but escapes are not resolved here, unlike
            // UnquoteLotString.
            separator = sepToken.Value.Trim('"');
            ConsumeToken();
        }

        // HEADERS PRESENT
        if (CurrentToken.Type == TokenType.HEADERS)
        {
            ConsumeToken();

            if (CurrentToken.Type == TokenType.PRESENT)
            {
                hasHeaders = true;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.NONE)
            {
                hasHeaders = false;
                ConsumeToken();
            }
        }

        return new TransformationNode
        {
            TransformationType = TransformationKind.SplitCsv,
            CsvSeparator = separator,
            CsvHasHeaders = hasHeaders
        };
    }

    /// <summary>
    /// Human-readable name for a token type, used in parser error messages.
    /// Some token type names are internal (TO is the WITH/TO/IN augmentation
    /// token) so they are mapped to the wording users actually see.
    /// </summary>
    private static string DescribeType(TokenType type) => type switch
    {
        TokenType.TO => "WITH",
        TokenType.INDENT => "an indented block",
        TokenType.DEDENT => "end of block",
        TokenType.IDENTIFIER => "a name",
        TokenType.STRING => "a quoted string",
        TokenType.NUMBER => "a number",
        _ => type.ToString()
    };

    /// <summary>Joined, de-duplicated description of a set of expected tokens.</summary>
    private static string DescribeExpected(TokenType[] types)
    {
        var parts = new List<string>(types.Length);
        foreach (var t in types)
        {
            var name = DescribeType(t);
            if (!parts.Contains(name))
            {
                parts.Add(name);
            }
        }

        // Names are de-duplicated after mapping, so two token types that share a wording are
        // listed once.
        return parts.Count == 1 ? parts[0] : string.Join(", ", parts);
    }

    /// <summary>Human-readable description of the token actually found.</summary>
    private static string DescribeFound(Token token) => token.Type switch
    {
        TokenType.INDENT => "indented block",
        TokenType.DEDENT => "end of block",
        TokenType.IDENTIFIER => $"name '{token.Value}'",
        TokenType.STRING => $"string '{token.Value}'",
        TokenType.NUMBER => $"number '{token.Value}'",
        _ => $"'{token.Value}'"
    };

    /// <summary>
    /// Unquotes a LOT string-literal lexeme: strips one pair of delimiting
    /// double quotes (or trims stray quotes when the lexeme is not delimited)
    /// and resolves the \" and \\ escapes. Null unquotes to the empty string.
    /// </summary>
    internal static string UnquoteLotString(string? token)
    {
        // Null becomes "" and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(token))
        {
            return token ?? "";
        }

        // A lexeme such as "ab" loses exactly one quote at each end. An undelimited or one-sided
        // lexeme has every leading and trailing quote trimmed instead. A lone `"` (length 1) takes
        // the Trim path and becomes empty.
        string inner = token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"'
            ? token.Substring(1, token.Length - 2)
            : token.Trim('"');

        // This is the fast path: with no backslash there is nothing to unescape, so no builder is
        // allocated.
        if (inner.IndexOf('\\') < 0)
        {
            return inner;
        }

        var builder = new System.Text.StringBuilder(inner.Length);
        for (int i = 0; i < inner.Length; i++)
        {
            // Only \" and \\ are resolved; any other backslash sequence is copied through
            // unchanged. For example, a\nb stays a\nb. A trailing lone backslash is kept as-is.
            if (inner[i] == '\\' && i + 1 < inner.Length
                && (inner[i + 1] == '"' || inner[i + 1] == '\\'))
            {
                builder.Append(inner[i + 1]);
                i++;
                continue;
            }

            builder.Append(inner[i]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Creates a located syntax exception for the CURRENT token (or the last
    /// token consumed when the current one is null, i.e. end of input).
    /// </summary>
    private TalroTix.LOT.Validation.LotSyntaxException Syntax(string message)
    {
        return Syntax(message, null, "LOT1001");
    }

    /// <summary>
    /// Creates a located syntax exception attached to a SPECIFIC token (used for
    /// trailing-garbage diagnostics, which point at the offending token rather
    /// than at wherever the parse loop happens to stop).
    /// </summary>
    private TalroTix.LOT.Validation.LotSyntaxException Syntax(string message, Token? at, string code)
    {
        var token = at ?? CurrentToken;
        if (token == null && _position > 0 && _position - 1 < _tokens.Count)
        {
            token = _tokens[_position - 1];
        }

        int line = token != null && token.Line > 0 ? token.Line : 1;
        int column = token != null && token.Column > 0 ? token.Column : 1;
        // The end column is the start plus the lexeme length. For example, a token "TO" at column
        // 7 spans 7..9. A null or empty value gives a zero-width span at the start column.
        int end = column + (token?.Value?.Length ?? 0);
        if (end <= column)
        {
            end = column;
        }

        string? sourceLine = null;
        if (_sourceLines != null && line >= 1 && line <= _sourceLines.Length)
        {
            sourceLine = _sourceLines[line - 1].TrimEnd('\r');
        }

        string? parseType = _currentParseType == ParseType.Unknown
            ? null
            : _currentParseType.ToString();

        var exception = new TalroTix.LOT.Validation.LotSyntaxException(
            code, message, line, column, end, sourceLine);

        // Only one diagnostic is recorded per line, and after the first one the cascade flag stops
        // further entries until something clears it. The total is also capped at
        // MaxValidationDiagnostics. The exception is still returned either way, so callers that
        // throw it behave the same in and out of validation mode.
        if (ValidationMode && !_suppressCascade
            && line != _lastDiagnosticLine
            && _validationCount < MaxValidationDiagnostics)
        {
            ValidationDiagnostics.Add(exception.ToDiagnostic(parseType, _currentEntityName));
            _validationCount++;
            // Hold back the cascade of follow-up errors that one structural
            // error causes in every enclosing block.
            _suppressCascade = true;
            _lastDiagnosticLine = line;
        }

        return exception;
    }

    /// <summary>
    /// Skips tokens until the stream looks like the start of a new statement or
    /// the end of the enclosing block, so the parse loop can keep collecting
    /// diagnostics from later statements instead of dying on the first error.
    /// </summary>
    private void SynchronizeStatement()
    {
        // Recovery stops at the first statement or block-boundary token, or at end of input. A
        // token already sitting on a sync point is not consumed.
        while (CurrentToken != null && !IsRecoverySync(CurrentToken.Type))
        {
            ConsumeToken();
        }
    }

    private static bool IsRecoverySync(TokenType type)
    {
        return type is TokenType.DEFINE
            or TokenType.TRIGGER
            or TokenType.SET
            or TokenType.PUBLISH
            or TokenType.DEDENT
            
            or TokenType.LOOP
            or TokenType.IF
            or TokenType.ELSE
            or TokenType.ELSE_IF            
            
            or TokenType.ALLOW
            or TokenType.DENY
            or TokenType.ADD
            or TokenType.KEEP
            or TokenType.CALL
            or TokenType.INVOKE
            or TokenType.RETURN
            or TokenType.DELETE;
    }

    /// <summary>
    /// Asserts the current token is one of the expected types, or raises a
    /// located, expectation-specific syntax error.
    /// </summary>
    private Token ExpectToken(params TokenType[] expectedTypes)
    {
        if (CurrentToken == null)
        {
            var context = "";
            if (!string.IsNullOrEmpty(_currentEntityName))
            {
                context = $" in {_currentParseType} '{_currentEntityName}'";
            }
            // End of input lists the raw enum names, while the branch below uses the friendly
            // names from DescribeExpected. No source context is added because there is no current
            // token to locate.
            var expected = expectedTypes.Length == 1 ? expectedTypes[0].ToString() : string.Join(", ", expectedTypes);

            // Provide contextual suggestions based on what was expected
            var suggestions = GetContextualSuggestions(expectedTypes);
            var suggestionsText = suggestions.Any() ? $"\n\nSuggestions:\n{FormatSuggestions(suggestions)}" : "";

            throw Syntax($"Unexpected end of input where {expected} was expected{context}{suggestionsText}");
        }

        // Every failed expectation throws; it only returns when a token matches, and it never
        // consumes that token.
        if (!expectedTypes.Contains(CurrentToken.Type))
        {
            var context = "";
            if (!string.IsNullOrEmpty(_currentEntityName))
            {
                context = $" in {_currentParseType} '{_currentEntityName}'";
            }

            // Build a friendly list of what was expected (user-facing names).
            var expected = DescribeExpected(expectedTypes);

            // Provide contextual suggestions based on what was expected
            var suggestions = GetContextualSuggestions(expectedTypes);
            var suggestionsText = suggestions.Any() ? $"\n\nSuggestions:\n{FormatSuggestions(suggestions)}" : "";

            // Add source code context to the error message when available
            var sourceContext = GetSourceLineContext(CurrentToken.Line, CurrentToken.Column);

            throw Syntax(
                $"Unexpected {DescribeFound(CurrentToken)} where {expected} was expected{context} " +
                $"at line {CurrentToken.Line}, column {CurrentToken.Column}{sourceContext}{suggestionsText}");
        }

        return CurrentToken;
    }

    /// <summary>
    /// Gets context from the source code at the specified line and column.
    /// Returns a formatted string showing the line and error position.
    /// </summary>
    private string GetSourceLineContext(int line, int column)
    {
        if (_sourceLines == null || _sourceLines.Length == 0 || line < 1 || line > _sourceLines.Length)
        {
            return "";
        }

        var sourceLine = _sourceLines[line - 1].TrimEnd('\r');

        // If the line is empty or just whitespace, don't show context
        if (string.IsNullOrWhiteSpace(sourceLine))
        {
            return "";
        }

        var context = new System.Text.StringBuilder();
        context.AppendLine();
        context.AppendLine();
        context.Append($"Line {line}: {sourceLine}");

        // Add a pointer caret to the error position
        if (column > 0)
        {
            var lineNumStr = $"Line {line}: ";
            // The caret is shifted by the "Line N: " prefix so it lines up under the 1-based
            // column. For example, line 12, column 5 gives a 10-character prefix plus 4, so the
            // caret is at offset 14.
            var caretPosition = lineNumStr.Length + Math.Max(0, column - 1);
            context.AppendLine();
            context.Append(new string(' ', caretPosition) + "^");
        }

        return context.ToString();
    }

    /// <summary>
    /// Formats a list of suggestions into a human-readable string.
    /// </summary>
    private string FormatSuggestions(List<string> suggestions)
    {
        if (suggestions == null || !suggestions.Any())
            return "";

        var formatted = suggestions.Select(s =>
        {
            // Capitalize first letter
            if (string.IsNullOrEmpty(s)) return "";
            // Only the first character is upper-cased; the rest of the text is left as written.
            return char.ToUpper(s[0]) + s.Substring(1);
        });
        return string.Join("\n", formatted);
    }

    /// <summary>
    /// Gets helpful suggestions based on what tokens were expected.
    /// </summary>
    private List<string> GetContextualSuggestions(TokenType[] expectedTypes)
    {
        var suggestions = new List<string>();

        foreach (var expectedType in expectedTypes)
        {
            // Handle specific token types
            var tokenSuggestion = GetTokenSuggestion(expectedType);
            if (!string.IsNullOrEmpty(tokenSuggestion))
            {
                suggestions.Add(tokenSuggestion);
            }
        }

        // Add general suggestions based on context
        var contextSuggestions = GetContextSpecificSuggestions();
        suggestions.AddRange(contextSuggestions);

        // Distinct removes suggestions repeated between token-based and context-based sources,
        // keeping the first occurrence order.
        return suggestions.Distinct().ToList();
    }

    /// <summary>
    /// Provides a suggestion for a specific token type.
    /// </summary>
    private string GetTokenSuggestion(TokenType tokenType)
    {
        return tokenType switch
        {
            TokenType.IDENTIFIER => "An identifier (e.g., myVariable, temperature, device_001)",
            TokenType.STRING => "A string in quotes (e.g., \"Hello World\" for a  payload , \"sensor/data\" for  a topic or variable , \"name\" for an action/model/route/rule)",
            TokenType.NUMBER => "A number (e.g., 42)",
            TokenType.TRIGGER => "TRIGGER keyword",
            TokenType.ACTION => "ACTION keyword",
            TokenType.MODEL => "MODEL keyword",
            TokenType.ROUTE => "CONNECTOR (or ROUTE) keyword",
            TokenType.RULE => "RULE keyword",
            TokenType.DEFINE => "DEFINE keyword",
            TokenType.TO => "WITH/TO/IN keyword",
            TokenType.IF => "IF keyword",
            TokenType.THEN => "THEN keyword",
            TokenType.ELSE => "ELSE keyword",
            TokenType.ELSE_IF => "ELSE_IF keyword",
            TokenType.PUBLISH => "PUBLISH keyword",
            TokenType.STORE => "STORE keyword",
            TokenType.TYPE => "TYPE keyword",
            TokenType.MAPPING => "MAPPING keyword",
            TokenType.TOPIC => "TOPIC keyword",
            TokenType.PAYLOAD => "PAYLOAD keyword",
            TokenType.GET => "GET keyword",
            TokenType.TIMESTAMP => "TIMESTAMP keyword",
            TokenType.JSON => "JSON keyword",
            TokenType.TRUE => "TRUE keyword to use the boolean value TRUE or 1",
            TokenType.FALSE => "FALSE keyword to use the boolean value FALSE or 0",
            TokenType.NULL => "NULL keyword",
            TokenType.LEFT_PAREN => "Opening parenthesis '('",
            TokenType.RIGHT_PAREN => "Closing parenthesis ')'",
            TokenType.LEFT_CURLY_BRACKET => "Opening brace '{ to use temporary variable (e.g., {teste}) ",
            TokenType.RIGHT_CURLY_BRACKET => "Closing brace '} to close a temporary variable(e.g., {teste})'",
            TokenType.LEFT_SQUARE_BRACKET => "opening bracket '['",
            TokenType.RIGHT_SQUARE_BRACKET => "closing bracket ']'",
            TokenType.EQUALS => "equals sign '='",
            TokenType.EQUALS_EQUALS => "double equals '=='",
            TokenType.NOT_EQUALS => "not equals '!='",
            TokenType.GREATER_THAN => "greater than '>'",
            TokenType.LOWER_THAN => "less than '<'",
            TokenType.GREATER_THAN_OR_EQUAL => "greater than or equal '>='",
            TokenType.LOWER_THAN_OR_EQUAL => "less than or equal '<='",
            TokenType.AND => "AND keyword",
            TokenType.OR => "OR keyword",
            TokenType.NOT => "NOT keyword",
            TokenType.PLUS => "plus sign '+'",
            TokenType.MINUS => "minus sign '-'",
            TokenType.MULTIPLY => "multiply sign '*'",
            TokenType.DIVIDE => "divide sign '/'",
            TokenType.COMMA => "comma ','",
            TokenType.COLON => "colon ':'",
            TokenType.PRIORITY => "PRIORITY keyword",
            TokenType.DESCRIPTION => "DESCRIPTION keyword",
            TokenType.RETAIN => "RETAIN keyword",
            TokenType.COLLAPSED => "COLLAPSED keyword",
            TokenType.ALLOW => "ALLOW keyword",
            TokenType.DENY => "DENY keyword",
            TokenType.UNTIL => "UNTIL keyword",
            TokenType.FILTER => "FILTER keyword",
            TokenType.TRIM => "TRIM keyword",
            TokenType.REPLACE => "REPLACE keyword",
            TokenType.SPLIT => "SPLIT keyword",
            TokenType.CSV => "CSV keyword",
            TokenType.SEPARATOR => "SEPARATOR keyword",
            TokenType.PRESENT => "PRESENT keyword",
            TokenType.NONE => "NONE keyword",
            TokenType.REGEX => "REGEX keyword",
            TokenType.CONTAINS => "CONTAINS keyword",
            TokenType.RANDOM => "RANDOM keyword",
            TokenType.BETWEEN => "BETWEEN keyword",
            TokenType.USER => "USER keyword",
            TokenType.CLIENT => "CLIENT keyword for MQTT client ID checks in rules",
            TokenType.CLIENTID => "CLIENTID keyword to access the triggering MQTT client ID",
            TokenType.ADD => "ADD keyword",
            TokenType.RESULT => "RESULT keyword",
            TokenType.SOURCE_CONFIG => "SOURCE_CONFIG keyword",
            TokenType.DESTINATION_CONFIG => "DESTINATION_CONFIG keyword",
            TokenType.CLUSTER_CONFIG => "CLUSTER_CONFIG keyword",
            TokenType.FEDERATION_CONFIG => "FEDERATION_CONFIG keyword",
            TokenType.MQTT_CONFIG => "MQTT_CONFIG keyword",
            TokenType.SMTP_CONFIG => "SMTP_CONFIG keyword",
            TokenType.KAFKA_CONFIG => "KAFKA_CONFIG keyword",
            TokenType.GRPC_CONFIG => "GRPC_CONFIG keyword",
            TokenType.REST_API_CONFIG => "REST_API_CONFIG keyword",
            TokenType.OPENSEARCH_CONFIG => "OPENSEARCH_CONFIG keyword",
            TokenType.SQL_CONFIG => "SQL_CONFIG keyword",
            TokenType.FILE_STORAGE_CONFIG => "FILE_STORAGE_CONFIG keyword",
            TokenType.MONGODB_CONFIG => "MONGODB_CONFIG keyword",
            TokenType.SNOWFLAKE_CONFIG => "SNOWFLAKE_CONFIG keyword",
            TokenType.MCP_CONFIG => "MCP_CONFIG keyword",
            TokenType.LLM_CONFIG => "LLM_CONFIG keyword",
            TokenType.MODBUS_CONFIG => "MODBUS_CONFIG keyword",
            TokenType.MODBUS_SERVER_CONFIG => "MODBUS_SERVER_CONFIG keyword",
            TokenType.S7_CONFIG => "S7_CONFIG keyword",
            TokenType.ETHERNETIP_CONFIG => "ETHERNETIP_CONFIG keyword",
            TokenType.OPCUA_CONFIG => "OPCUA_CONFIG keyword",
            TokenType.ALLEN_BRADLEY_CONFIG => "ALLEN_BRADLEY_CONFIG keyword",
            TokenType.ADS_CONFIG => "ADS_CONFIG keyword",
            TokenType.FINS_CONFIG => "FINS_CONFIG keyword",
            TokenType.BACNET_CONFIG => "BACNET_CONFIG keyword",
            TokenType.INT_TYPE => "INT keyword",
            TokenType.DOUBLE_TYPE => "DOUBLE keyword",
            TokenType.FLOAT_TYPE => "FLOAT keyword",
            TokenType.BOOL_TYPE => "BOOL keyword",
            TokenType.STRING_TYPE => "STRING keyword",
            TokenType.TIMESTAMP_TYPE => "TIMESTAMP keyword",
            TokenType.ARRAY_TYPE => "ARRAY keyword",
            TokenType.OBJECT_TYPE => "OBJECT keyword",
            TokenType.JSON_KEY => "JSON key access",
            TokenType.VARIABLE => "variable reference",
            TokenType.VALUE => "VALUE keyword",
            TokenType.EMPTY => "EMPTY keyword",
            TokenType.NOTHING => "NOTHING keyword",
            TokenType.TIMES => "TIMES keyword",
            TokenType.LOOP => "LOOP keyword",
            TokenType.DO => "DO keyword",
            TokenType.EVERY => "EVERY keyword",
            TokenType.PERCENTAGE => "PERCENTAGE keyword",
            TokenType.WHEN => "WHEN keyword",
            TokenType.WHERE => "WHERE keyword",
            TokenType.TABLE => "TABLE keyword",
            TokenType.FIND => "FIND keyword",
            TokenType.KEEP => "KEEP keyword",
            TokenType.COLLECTION => "COLLECTION keyword",
            TokenType.POSITION => "POSITION keyword",
            TokenType.QOS0 => "QOS0 keyword",
            TokenType.QOS1 => "QOS1 keyword",
            TokenType.QOS2 => "QOS2 keyword",
            TokenType.INDENT => "indentation",
            TokenType.DEDENT => "dedentation",
            TokenType.WHITESPACE => "whitespace",
            TokenType.EXECUTE => "EXECUTE keyword",
            TokenType.FOR => "FOR keyword",
            TokenType.THE => "THE keyword",
            TokenType.ON => "ON keyword",
            TokenType.MQTT_TOPIC => "MQTT_TOPIC keyword",
            TokenType.SET => "SET keyword",
            TokenType.FROM => "FROM keyword",
            TokenType.MESSAGE => "MESSAGE keyword",
            TokenType.BOTH => "BOTH keyword",
            TokenType.AND_THEN => "AND_THEN keyword",
            TokenType.RECEIVED => "RECEIVED keyword",
            TokenType.COMBINE => "COMBINE keyword",
            TokenType.INTO => "INTO keyword",
            TokenType.INSTALL_ASSET => "INSTALL_ASSET keyword",
            TokenType.AS => "AS keyword",
            TokenType.SWITCH => "SWITCH keyword",
            TokenType.CASE => "CASE keyword",
            TokenType.DEFAULT => "DEFAULT keyword",
            _ => $"'{tokenType}' token"
        };
    }

    /// <summary>
    /// Gets context-specific suggestions based on current parsing context.
    /// </summary>
    private List<string> GetContextSpecificSuggestions()
    {
        var suggestions = new List<string>();

        // Add suggestions based on current context
        if (CurrentToken != null)
        {
            suggestions.AddRange(GetTokenContextSuggestions());
        }

        return suggestions;
    }
}
