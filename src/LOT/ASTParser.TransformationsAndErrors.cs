/*
 * Turns token sequences into AST nodes for model field assignments and for the FILTER, TRIM,
 * REPLACE and SPLIT-to-CSV transformations, and builds the parser's syntax errors. Each
 * transformation parser takes the message of the chain it is in (or null), consumes its leading
 * keyword without checking it, and returns through `Message` what it applies to. That value is the
 * incoming message for RESULT, a `PayloadExpression` marker with a null topic for PAYLOAD, or a
 * parsed expression. Failures pass through `ExpectToken`, which builds a readable message with a
 * source excerpt, a caret, hints and suggestions, and throws what `Syntax` returns. In validation
 * mode, `Syntax` also records a bounded diagnostic, and `SynchronizeStatement` skips ahead to a
 * token where a new statement can start.
 */
using TalroTix.LOT.Validation;
using System.Text;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Parses a dotted field path followed by WITH/TO or `=` and a value expression. The path
        /// segments are joined with dots to form the field name.
        /// </summary>
        private ModelProvider.ModelField ParseModelFieldAssignment()
        {
            var parts = new List<string>();
            // `ExpectToken` only checks the token and returns it. It never advances, so the
            // explicit `ConsumeToken` that follows is required.
            var firstToken = ExpectToken(TokenType.IDENTIFIER, TokenType.NUMBER);
            parts.Add(firstToken.Value);
            ConsumeToken();

            // Collects further dotted segments. For example, the tokens `temp . 0 . value` produce
            // the name "temp.0.value", and numeric segments are kept as written.
            while (CurrentToken != null && CurrentToken.Type == TokenType.DOT)
            {
                ConsumeToken();
                if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    parts.Add(CurrentToken.Value);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.NUMBER)
                {
                    parts.Add(CurrentToken.Value);
                    ConsumeToken();
                }
                else
                {
                    // Neither expected type matches at this point, so this call throws. A dot
                    // cannot end the path or be followed by any other token.
                    ExpectToken(TokenType.IDENTIFIER, TokenType.NUMBER);
                }
            }

            string fieldName = string.Join(".", parts);

            // The TO token (shown to users as WITH) and EQUALS are both accepted as the assignment
            // operator. The else branch throws because neither matched.
            if (CurrentToken.Type == TokenType.TO || CurrentToken.Type == TokenType.EQUALS)
                ConsumeToken();
            else
                ExpectToken(TokenType.TO, TokenType.EQUALS);

            var expr = ParseExpression();

            return new ModelProvider.ModelField
            {
                Name = fieldName,
                Value = expr
            };
        }

        /// <summary>
        /// Parses an expression only if its first token can start one, so a stray token produces a
        /// payload-specific message instead of a generic expression error.
        /// </summary>
        private ASTNode ParsePayloadExpression()
        {
            if (CanStartExpression(CurrentToken.Type))
            {
                return ParseExpression();
            }
            else
            {
                throw Syntax($"Unexpected token {CurrentToken.Type} for payload expression");
            }
        }

        /// <summary>
        /// Parses FILTER, an optional RESULT, PAYLOAD or expression source, then TO and an optional
        /// REGEX pattern with an optional FIRST [MATCH] suffix. `FilterSource` is set to "PAYLOAD"
        /// in every path, and the actual source is returned through `Message`.
        /// </summary>
        private TransformationNode ParseFilterTransformation(ASTNode inMessage, out ASTNode Message)
        {
            // Defaults to the incoming chain message, which RESULT keeps unchanged.
            Message = inMessage;

            ConsumeToken();

            var source = "PAYLOAD";
            // RESULT is recognised here as an identifier compared case-insensitively, not as a
            // `RESULT` token type. It refers to the output of the preceding transformation, so a
            // null incoming message is rejected.
            if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken();
                if (Message == null)
                {
                    throw Syntax("RESULT keyword can only be used in a transformation chain.");
                }
            }
            else
            {
                // Limits the source to PAYLOAD, a string, a number, GET or a `{` variable. Any
                // other token throws before `ParseExpression` is reached.
                ExpectToken(TokenType.PAYLOAD, TokenType.STRING, TokenType.NUMBER, TokenType.GET, TokenType.LEFT_CURLY_BRACKET);
                if (CurrentToken.Type == TokenType.PAYLOAD)
                {
                    // A `PayloadExpression` with a null topic marks the default message payload
                    // rather than a topic-specific one.
                    Message = new PayloadExpression() { Topic = null }; // just a marker for default payload
                    ConsumeToken();
                }
                else
                {
                    Message = ParseExpression();
                }
            }

            ExpectToken(TokenType.TO);
            ConsumeToken();

            // Without a REGEX clause, the mode stays `Regex` and the pattern stays null.
            var mode = FilterMethod.Regex;
            ASTNode pattern = null;

            if (CurrentToken.Type == TokenType.REGEX)
            {
                ConsumeToken();
                ExpectToken(TokenType.STRING, TokenType.LEFT_CURLY_BRACKET, TokenType.GET);

                // The pattern is parsed with interpolation disabled, so regex text such as braces
                // is not read as variable interpolation.
                pattern = WithoutInterpolation(() => ParseExpression());
                mode = FilterMethod.Regex;

                // `FIRST` may stand alone or be followed by `MATCH`. Both forms select
                // `RegexFirstMatch`.
                if (CurrentToken.Type == TokenType.FIRST)
                {
                    ConsumeToken();
                    if (CurrentToken.Type == TokenType.MATCH)
                        ConsumeToken();
                    mode = FilterMethod.RegexFirstMatch;
                }
            }

            return new TransformationNode
            {
                TransformationType = TransformationKind.Filter,
                FilterMethod = mode,
                FilterPattern = pattern,
                FilterSource = source
            };
        }

        /// <summary>
        /// TRIM has no operands. Only the keyword is consumed, and the incoming message passes
        /// through unchanged.
        /// </summary>
        private TransformationNode ParseTrimTransformation(ASTNode inMessage, out ASTNode Message)
        {
            Message = inMessage;

            ConsumeToken();
            return new TransformationNode
            {
                TransformationType = TransformationKind.Trim
            };
        }

        private TransformationNode ParseReplaceTransformation(ASTNode inMessage, out ASTNode Message)
        {
            Message = inMessage;
            ConsumeToken();

            // Both operands are parsed at additive precedence, so an operand ends before a
            // comparison or logical operator. Interpolation is disabled while they are parsed.
            var find = WithoutInterpolation(() => ParseAdditiveExpression());
            ExpectToken(TokenType.TO);

            ConsumeToken();
            var replaceWith = WithoutInterpolation(() => ParseAdditiveExpression());

            ExpectToken(TokenType.TO);
            ConsumeToken();

            if (CurrentToken.Type == TokenType.RESULT)
            {
                ConsumeToken();
                if (Message == null)
                {
                    throw Syntax("RESULT can only be used in a chained transformation.");
                }
            }
            else if (CurrentToken.Type == TokenType.PAYLOAD)
            {
                Message = new PayloadExpression() { Topic = null };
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
                ReplaceWith = replaceWith
            };
        }

        /// <summary>
        /// Parses SPLIT [PAYLOAD] TO CSV [SEPARATOR "x"] [HEADERS PRESENT|NONE]. The defaults are a
        /// comma separator and no header row.
        /// </summary>
        private TransformationNode ParseSplitCsvTransformation(ASTNode inMessage, out ASTNode Message)
        {
            Message = inMessage;

            ConsumeToken();

            var source = "PAYLOAD";
            // The PAYLOAD keyword is optional. Without it, `Message` remains the incoming chain
            // message.
            if (CurrentToken.Type == TokenType.PAYLOAD)
            {
                ConsumeToken();
                Message = new PayloadExpression() { Topic = null };
            }

            ExpectToken(TokenType.TO);
            ConsumeToken();
            ExpectToken(TokenType.CSV);
            ConsumeToken();

            var separator = ",";
            var hasHeaders = false;

            if (CurrentToken.Type == TokenType.SEPARATOR)
            {
                ConsumeToken();
                var sepToken = ExpectToken(TokenType.STRING);
                // Quote characters are trimmed from both ends of the separator string, so a token
                // `";"` becomes `;`. Escape sequences are not decoded here.
                separator = sepToken.Value.Trim('"');
                ConsumeToken();
            }

            // If HEADERS is followed by neither PRESENT nor NONE, only HEADERS is consumed and
            // `hasHeaders` stays false.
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
        /// Human-readable name for a token type, used in compiler diagnostics.
        /// </summary>
        private static string DescribeType(TokenType type)
        {
            // The TO token is shown as "WITH", its user-facing spelling. Types not listed here
            // fall back to the enum name.
            return type switch
            {
                TokenType.TO => "WITH",
                TokenType.INDENT => "an indented block",
                TokenType.DEDENT => "end of block",
                TokenType.IDENTIFIER => "a name",
                TokenType.STRING => "a quoted string",
                TokenType.NUMBER => "a number",
                _ => type.ToString()
            };
        }

        /// <summary>
        /// Joins the readable names of the expected types and removes repeats. For example,
        /// IDENTIFIER and NUMBER give "a name, a number". An empty array gives an empty string.
        /// </summary>
        private static string DescribeExpected(TokenType[] types)
        {
            var described = new List<string>(types.Length);
            foreach (var t in types)
            {
                string name = DescribeType(t);
                if (!described.Contains(name))
                {
                    described.Add(name);
                }
            }
            return described.Count == 1 ? described[0] : string.Join(", ", described);
        }

        /// <summary>
        /// Describes the offending token by kind and literal text, such as `name 'temp'`. Block
        /// tokens are named by role because their text is not meaningful.
        /// </summary>
        private static string DescribeFound(Token token)
        {
            return token.Type switch
            {
                TokenType.INDENT => "indented block",
                TokenType.DEDENT => "end of block",
                TokenType.IDENTIFIER => $"name '{token.Value}'",
                TokenType.STRING => $"string '{token.Value}'",
                TokenType.NUMBER => $"number '{token.Value}'",
                _ => $"'{token.Value}'"
            };
        }

        /// <summary>
        /// Strips the surrounding quotes from a lexed string literal token and decodes
        /// its escape sequences, so `\"`, `\n`, `\t`, `\r` and `\\` are held as the
        /// actual characters in the parsed value.
        /// </summary>
        internal static string UnquoteLotString(string token)
        {
            // Null becomes an empty string, and an empty string is returned as is.
            if (string.IsNullOrEmpty(token))
                return token ?? "";

            // Remove the quotes the lexer appends.
            string inner = token.Length >= 2 && token[token.Length - 1] == '"' && token[0] == '"'
                ? token.Substring(1, token.Length - 2)
                : token.Trim('"');

            // Without a backslash there are no escapes to decode, so the string can be returned
            // without building a new one.
            if (inner.IndexOf('\\') < 0)
                return inner;

            var sb = new System.Text.StringBuilder(inner.Length);
            for (int i = 0; i < inner.Length; i++)
            {
                char c = inner[i];
                // A backslash in the last position has no following character, so it falls through
                // and is appended literally. For example, inner `a\"b` becomes `a"b`, while `a\`
                // stays `a\`.
                if (c == '\\' && i + 1 < inner.Length)
                {
                    char next = inner[++i];
                    switch (next)
                    {
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        default:
                            // Unknown escape: keep it verbatim so nothing is silently lost.
                            sb.Append('\\');
                            sb.Append(next);
                            break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Create a compiler exception (a <see cref="LotSyntaxException"/>) for the
        /// current token and record it as a validation diagnostic: a numbered
        /// compiler error with a span.
        /// The caller decides whether to throw it: the parser throws it after
        /// recording, so the execution contract (compile fails on the first error)
        /// is unchanged, while the validation pipeline keeps the diagnostic and
        /// continues parsing with the next statement.
        /// </summary>
        private LotSyntaxException Syntax(string message)
        {
            // Uses the current token as the anchor and `LOT1001` as the default diagnostic code.
            return Syntax(message, null, "LOT1001");
        }

        /// <summary>
        /// Full form: an explicit token anchor and diagnostic code.
        /// </summary>
        private LotSyntaxException Syntax(string message, Token at, string code)
        {
            // When no current token exists (end of stream), the token just before `_position` is
            // used, so the error points at the last real token.
            Token anchor = at ?? CurrentToken;

            // The lexer may have reached the end of the stream: the faulty token
            // is then the last one, positioned at the end of its own text.
            if (anchor == null && _position > 0 && _position - 1 < _tokens.Count)
            {
                anchor = _tokens[_position - 1];
            }

            // Line and column default to 1 when there is no usable position, which keeps the span
            // and the source lookup in range.
            int line = anchor != null && anchor.Line > 0 ? anchor.Line : 1;
            int column = anchor != null && anchor.Column > 0 ? anchor.Column : 1;
            // The span covers the anchor's text. For example, column 5 with the value "abc" gives
            // an end column of 8. An empty or missing value gives a zero-width span at the column.
            int endColumn = anchor?.Value?.Length is int len && len > 0
                ? column + len
                : column; // point span at the anchor

            string sourceLine = null;
            if (_sourceLines != null && line >= 1 && line <= _sourceLines.Length)
            {
                sourceLine = _sourceLines[line - 1].TrimEnd('\r');
            }

            // `Unknown` is reported as no parse type rather than the literal word "Unknown".
            string parseType = _currentParseType == ParseType.Unknown ? null : _currentParseType.ToString();

            var exception = new LotSyntaxException(code, message, line, column, endColumn, sourceLine);

            // Validation mode: keep the diagnostic in the collection(bounded)
            // when there is a syntax error, to suppress cascade errors until a next statement is found.
            // Execution mode (compile at registration) keeps the pre-existing behavior:
            // only the exception propagates, no diagnostics are collected.
            if (ValidationMode && !_suppressCascade && line != _lastDiagnosticLine && _validationCount < MaxValidationDiagnostics)
            {
                ValidationDiagnostics.Add(exception.ToDiagnostic(parseType, _currentEntityName));
                _validationCount++;
                _suppressCascade = true;
                _lastDiagnosticLine = line;
            }

            // The exception is returned, not thrown. Each call site here throws it, which stops
            // parsing at the first error.
            return exception;
        }

        /// <summary>
        /// Error recovery: skips tokens until a point where a new statement can begin
        /// (synchronization). The token that starts a statement is scanned as a new statement
        /// afterwards; nested block tokens (INDENT/DEDENT) are left to the block parsers,
        /// except the DEDENT that closes the current statement.
        /// </summary>
        private void SynchronizeStatement()
        {
            // Consumes tokens until one can start a statement, or until the stream ends. The
            // synchronising token itself is not consumed, so the statement parser reads it next.
            while (CurrentToken != null && !IsRecoverySync(CurrentToken.Type))
            {
                ConsumeToken();
            }
        }

        private static bool IsRecoverySync(TokenType type)
        {
            switch (type)
            {
                // statement keywords: a new statement starts
                case TokenType.DEFINE:
                case TokenType.FOR:
                case TokenType.TRIGGER:
                case TokenType.SET:
                case TokenType.PUBLISH:
                // DEDENT counts as a sync point because it closes the statement where the error
                // occurred.
                case TokenType.DEDENT:
                // control flow and helper actions: a new (possibly nested) statement starts
                case TokenType.LOOP:
                case TokenType.WHILE:
                case TokenType.BREAK:
                case TokenType.CONTINUE:
                case TokenType.IF:
                case TokenType.ELSE:
                case TokenType.ELSE_IF:
                case TokenType.TRY:
                case TokenType.CATCH:
                case TokenType.ALLOW:
                case TokenType.DENY:
                case TokenType.ADD:
                case TokenType.KEEP:
                case TokenType.FOREACH:
                case TokenType.CALL:
                case TokenType.INVOKE:
                case TokenType.RETURN:
                case TokenType.DELETE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks that the current token has one of the given types and returns it without
        /// advancing. On a mismatch or at end of input, it builds a detailed message and throws the
        /// result of `Syntax`.
        /// </summary>
        private Token ExpectToken(params TokenType[] expectedTypes)
        {
            if (CurrentToken == null)
            {
                string contextInfo = "";
                if (!string.IsNullOrEmpty(_currentEntityName))
                {
                    contextInfo = $" in {_currentParseType} '{_currentEntityName}'";
                }

                // At end of input, the expected types are listed by raw enum name, not by the
                // readable names used for a mismatch.
                var expected = expectedTypes.Length == 1
                    ? expectedTypes[0].ToString()
                    : string.Join(", ", expectedTypes);

                // Get contextual suggestions
                var suggestions = GetContextualSuggestions(expectedTypes);
                var suggestionText = suggestions.Any()
                    ? "\n\nSuggestions:\n" + FormatSuggestions(suggestions)
                    : "";

                throw Syntax($"Unexpected end of input where {expected} was expected{contextInfo}{suggestionText}");
            }

            if (!expectedTypes.Contains(CurrentToken.Type))
            {
                string contextInfo = "";
                if (!string.IsNullOrEmpty(_currentEntityName))
                {
                    contextInfo = $" in {_currentParseType} '{_currentEntityName}'";
                }

                string expected = DescribeExpected(expectedTypes);

                // Get contextual suggestions
                var suggestions = GetContextualSuggestions(expectedTypes);
                var suggestionText = suggestions.Any()
                    ? "\n\nSuggestions:\n" + FormatSuggestions(suggestions)
                    : "";

                string lineContext = GetSourceLineContext(CurrentToken.Line, CurrentToken.Column);

                // The message combines the found token, the expected types, the entity context,
                // position, a possible decimal-comma hint, the source line with a caret, and
                // suggestions.
                throw Syntax($"Unexpected {DescribeFound(CurrentToken)} where {expected} was expected{contextInfo} at line {CurrentToken.Line}, column {CurrentToken.Column}{CommaDecimalHint()}{lineContext}{suggestionText}");
            }

            return CurrentToken;
        }

        /// <summary>
        /// Detects a number written with a decimal comma, such as `3,5`. The comma and both numbers
        /// must sit on one line with no gap between them. Any other comma, or a left number that
        /// already contains a dot, returns an empty string.
        /// </summary>
        private string CommaDecimalHint()
        {
            if (CurrentToken?.Type != TokenType.COMMA || _position < 1)
            {
                return "";
            }

            // `_position` indexes the current comma, so the token before it is the left number and
            // `PeekToken` supplies the right one.
            var left = _tokens[_position - 1];
            var right = PeekToken();
            bool adjacentNumbers = left.Type == TokenType.NUMBER
                && right?.Type == TokenType.NUMBER
                && !left.Value.Contains('.')
                && left.Line == CurrentToken.Line
                && right.Line == CurrentToken.Line
                && left.Column + left.Value.Length == CurrentToken.Column
                && CurrentToken.Column + 1 == right.Column;

            if (!adjacentNumbers)
            {
                return "";
            }

            return $". LoT numbers use '.' as the decimal separator: write {left.Value}.{right.Value}, not {left.Value},{right.Value}";
        }

        /// <summary>
        /// Builds two newlines, then "Line N: text", and a caret under the error column. An empty
        /// string is returned when there are no source lines, the line is out of range, or the line
        /// is blank.
        /// </summary>
        private string GetSourceLineContext(int line, int column)
        {
            if (_sourceLines == null || _sourceLines.Length == 0)
            {
                return "";
            }

            // Tokens carry a 1-based line number (LoT lexer model).
            if (line < 1 || line > _sourceLines.Length)
            {
                return "";
            }

            // A trailing carriage return is removed, so CRLF sources do not add a stray character
            // to the excerpt.
            var lineText = _sourceLines[line - 1].TrimEnd('\r');

            // Don't show empty lines or whitespace-only lines
            if (string.IsNullOrWhiteSpace(lineText))
            {
                return "";
            }

            var result = new System.Text.StringBuilder();
            result.AppendLine();
            result.AppendLine();
            result.Append($"Line {line}: {lineText}");

            // Add a pointer to the error column if available (1-based columns).
            if (column > 0)
            {
                var prefix = $"Line {line}: ";
                var caretPosition = prefix.Length + Math.Max(0, column - 1);
                result.AppendLine();
                result.Append(new string(' ', caretPosition) + "^");
            }

            return result.ToString();
        }

        private string FormatSuggestions(List<string> suggestions)
        {
            if (suggestions == null || !suggestions.Any())
            {
                return "";
            }

            // Format each suggestion with proper indentation and capitalization
            var formattedSuggestions = suggestions.Select(s =>
            {
                // Empty suggestions are kept as empty lines, because indexing the first character
                // would fail on them.
                if (string.IsNullOrEmpty(s))
                {
                    return "";
                }
                // Ensure first letter is capitalized
                return char.ToUpper(s[0]) + s.Substring(1);
            });

            return string.Join("\n", formattedSuggestions);
        }

        /// <summary>
        /// Generates contextual suggestions based on the expected tokens and current parsing context
        /// </summary>
        private List<string> GetContextualSuggestions(TokenType[] expectedTypes)
        {
            // Produces one hint per expected type, followed by hints that depend on the current
            // token, with duplicates removed.
            var suggestions = new List<string>();

            // General suggestions based on expected token types
            foreach (var tokenType in expectedTypes)
            {
                var suggestion = GetTokenSuggestion(tokenType);
                if (!string.IsNullOrEmpty(suggestion))
                {
                    suggestions.Add(suggestion);
                }
            }

            // Context-aware suggestions based on current parsing state
            var contextSuggestions = GetContextSpecificSuggestions();
            suggestions.AddRange(contextSuggestions);

            return suggestions.Distinct().ToList();
        }

        /// <summary>
        /// Gets a helpful suggestion for a specific token type
        /// </summary>
        private string GetTokenSuggestion(TokenType tokenType)
        {
            // Maps each token type to hint text for error messages. Types not listed fall back to
            // the quoted enum name followed by "token".
            return tokenType switch
            {
                // Literals and Identifiers
                TokenType.IDENTIFIER => "An identifier (e.g., myVariable, temperature, device_001)",
                TokenType.STRING => "A string in quotes (e.g., \"Hello World\" for a  payload , \"sensor/data\" for  a topic or variable , \"name\" for an action/model/route/rule)",
                TokenType.NUMBER => "A number (e.g., 42)",

                // Keywords
                TokenType.TRIGGER => "TRIGGER keyword",
                TokenType.ACTION => "ACTION keyword",
                TokenType.MODEL => "MODEL keyword",
                TokenType.ROUTE => "CONNECTOR (or ROUTE) keyword",
                TokenType.RULE => "RULE keyword",
                TokenType.DEFINE => "DEFINE keyword",
                TokenType.TO => "WITH/TO/IN keyword",
                TokenType.IF => "IF keyword",
                TokenType.TRY => "TRY keyword",
                TokenType.CATCH => "CATCH keyword",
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

                // Operators and Punctuation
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

                // Logical Operators
                TokenType.AND => "AND keyword",
                TokenType.OR => "OR keyword",
                TokenType.NOT => "NOT keyword",

                // Arithmetic Operators
                TokenType.PLUS => "plus sign '+'",
                TokenType.MINUS => "minus sign '-'",
                TokenType.MULTIPLY => "multiply sign '*'",
                TokenType.DIVIDE => "divide sign '/'",

                // Special Keywords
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

                // Configuration Keywords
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
                TokenType.SNOWPIPE_CONFIG => "SNOWPIPE_CONFIG keyword",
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

                // Type Keywords
                TokenType.INT_TYPE => "INT keyword",
                TokenType.DOUBLE_TYPE => "DOUBLE keyword",
                TokenType.FLOAT_TYPE => "FLOAT keyword",
                TokenType.BOOL_TYPE => "BOOL keyword",
                TokenType.STRING_TYPE => "STRING keyword",
                TokenType.TIMESTAMP_TYPE => "TIMESTAMP keyword",
                TokenType.ARRAY_TYPE => "ARRAY keyword",
                TokenType.OBJECT_TYPE => "OBJECT keyword",

                // Special JSON handling
                TokenType.JSON_KEY => "JSON key access",
                TokenType.VARIABLE => "variable reference",

                // Null/Empty/Nothing
                TokenType.VALUE => "VALUE keyword",
                TokenType.EMPTY => "EMPTY keyword",
                TokenType.NOTHING => "NOTHING keyword",

                // Loop Keywords
                TokenType.TIMES => "TIMES keyword",
                TokenType.LOOP => "LOOP keyword",
                TokenType.WHILE => "WHILE keyword",
                TokenType.BREAK => "BREAK keyword",
                TokenType.CONTINUE => "CONTINUE keyword",
                TokenType.FOREACH => "FOR EACH keyword",
                TokenType.DO => "DO keyword",
                TokenType.EVERY => "EVERY keyword",
                TokenType.PERCENTAGE => "PERCENTAGE keyword",

                // Execution Keywords
                TokenType.EXECUTE => "EXECUTE keyword",
                TokenType.FOR => "FOR keyword",
                TokenType.THE => "THE keyword",
                TokenType.ON => "ON keyword",
                TokenType.ERROR => "ERROR keyword",

                // Additional Keywords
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

                // Block tokens (usually not user-facing but included for completeness)
                TokenType.INDENT => "indentation",
                TokenType.DEDENT => "dedentation",
                TokenType.WHITESPACE => "whitespace",

                TokenType.MQTT_TOPIC => "MQTT_TOPIC keyword",
    
                // Statement Keywords
                TokenType.SET => "SET keyword",
    
                // Preposition/Connector Keywords
                TokenType.FROM => "FROM keyword",
    
                // Variable/Message Keywords
                TokenType.MESSAGE => "MESSAGE keyword",
    
                // Connector Keywords
                TokenType.BOTH => "BOTH keyword",
    
                // Statement Execution Keywords
                TokenType.AND_THEN => "AND_THEN keyword",
    
                // Message Processing Keywords
                TokenType.RECEIVED => "RECEIVED keyword",
    
                // String Operation Keywords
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
        /// Gets context-specific suggestions based on the current parsing state
        /// </summary>
        private List<string> GetContextSpecificSuggestions()
        {
            // Token-based hints are added only when a current token exists. At end of input the
            // list is empty.
            var suggestions = new List<string>();

            // Get just enum-based token suggestions
            if (CurrentToken != null)
            {
                suggestions.AddRange(GetTokenContextSuggestions());
            }

            return suggestions;
        }
    }
}
