/*
 * Parses the suffix part of primary expressions and the topic aggregate syntax.
 * ParsePrimaryExpression reads an atom and passes it to ApplyMethodSuffixes. That method loops
 * over .METHOD and [index] suffixes and picks an array, string, math or datetime node from the
 * method name and from what the node built so far can receive. When a suffix does not fit, the
 * loop stops without consuming the dot, so the surrounding grammar sees it. ParseMathFunction
 * builds the same MathMethodExpression shape for the call form, while
 * ParseTopicAggregateExpression reads OP OF TOPIC filter [LIMIT n] and uses
 * ParseTopicAggregateFilter to limit which forms may serve as the filter.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>Applies chained <c>.METHOD</c> suffixes and <c>[index]</c> accessors to a parsed primary expression.</summary>
        private ASTNode ApplyMethodSuffixes(ASTNode node)
        {
            // Each pass wraps the node built so far in one more suffix node, so
            // {a}.SPLIT(",").LENGTH becomes LENGTH over SPLIT over {a}; the loop ends only through
            // a break, once no suffix fits the current token.
            while (true)
            {
                if (CurrentToken != null && CurrentToken.Type == TokenType.DOT)
                {
                    // The peeked token is the method name after the dot; nothing is consumed until
                    // a branch has accepted both the name and the receiver.
                    Token dotAccessor = PeekToken();

                    // Array method names are tried first, so if a name also belongs to another
                    // kind it is claimed here, and an unfit receiver ends the loop instead of
                    // falling through to the later kinds.
                    if (TryGetArrayOnlyMethodName(dotAccessor, out var arrayMethod))
                    {
                        if (!IsArrayMethodReceiver(node))
                        {
                            // Breaking here leaves the dot as the current token, so the caller's
                            // grammar decides what it means.
                            break;
                        }

                        // Consumes the dot and then the method name.
                        ConsumeToken();
                        ConsumeToken();
                        var arguments = new List<ASTNode>();
                        string sortOrder = null;

                        // APPEND and REMOVE_AT take exactly one expression in parentheses; a
                        // second comma-separated argument fails at the closing-parenthesis check.
                        if (arrayMethod == "APPEND" || arrayMethod == "REMOVE_AT")
                        {
                            ExpectToken(new[] { TokenType.LEFT_PAREN });
                            ConsumeToken();
                            arguments.Add(ParseExpression());
                            ExpectToken(new[] { TokenType.RIGHT_PAREN });
                            ConsumeToken();
                        }
                        else if (arrayMethod == "SORT")
                        {
                            ExpectToken(new[] { TokenType.LEFT_PAREN });
                            ConsumeToken();
                            // The order must be the identifier ASC or DESC, compared ordinally, so
                            // lower-case asc is rejected and no expression is allowed here.
                            if (CurrentToken == null || CurrentToken.Type != TokenType.IDENTIFIER ||
                                (!CurrentToken.Value.Equals("ASC", StringComparison.Ordinal) &&
                                 !CurrentToken.Value.Equals("DESC", StringComparison.Ordinal)))
                            {
                                throw Syntax("Expected ASC or DESC in .SORT(…)");
                            }

                            sortOrder = CurrentToken.Value.ToUpperInvariant();
                            ConsumeToken();
                            ExpectToken(new[] { TokenType.RIGHT_PAREN });
                            ConsumeToken();
                        }
                        else if (CurrentToken != null && CurrentToken.Type == TokenType.LEFT_PAREN)
                        {
                            throw Syntax("Array method ." + arrayMethod + " takes no arguments; omit the parentheses.");
                        }

                        // SortOrder stays null for every method but SORT, and Arguments stays
                        // empty for all but APPEND and REMOVE_AT.
                        node = new ArrayMethodExpression
                        {
                            Target = node,
                            Method = arrayMethod,
                            Arguments = arguments,
                            SortOrder = sortOrder
                        };
                    }
                    else if (TryGetStringMethodName(dotAccessor, out var stringMethod))
                    {
                        // A receiver that cannot take string methods normally ends the chain, but
                        // after a math method it is reported as an error at once, so
                        // {x}.ROUND(1).LENGTH fails here.
                        if (!IsStringMethodReceiver(node))
                        {
                            if (node is MathMethodExpression)
                            {
                                throw Syntax("String method ." + stringMethod + " cannot follow a math method; number receivers are not allowed for string methods (e.g. {x}.ROUND(1).LENGTH and {n}.ABS.UPPER are invalid).");
                            }

                            break;
                        }

                        ConsumeToken();
                        ConsumeToken();
                        var arguments = new List<ASTNode>();

                        // REPLACE and SLICE read two comma-separated arguments and the other six
                        // names in this set read one, for example .REPLACE("a", "b") against
                        // .CONTAINS("a").
                        bool takesArguments = stringMethod == "REPLACE" || stringMethod == "EXTRACT" ||
                                              stringMethod == "CONTAINS" || stringMethod == "STARTS_WITH" ||
                                              stringMethod == "ENDS_WITH" || stringMethod == "SPLIT" ||
                                              stringMethod == "SLICE" || stringMethod == "MATCH";
                        // Only these four names are checked for a stray parenthesis after the
                        // name.
                        bool takesNoArguments = stringMethod == "UPPER" || stringMethod == "LOWER" ||
                                                stringMethod == "TRIM" || stringMethod == "LENGTH";

                        if (takesArguments)
                        {
                            ExpectToken(new[] { TokenType.LEFT_PAREN });
                            ConsumeToken();
                            arguments.Add(ParseExpression());
                            if (stringMethod == "REPLACE" || stringMethod == "SLICE")
                            {
                                ExpectToken(new[] { TokenType.COMMA });
                                ConsumeToken();
                                arguments.Add(ParseExpression());
                            }

                            ExpectToken(new[] { TokenType.RIGHT_PAREN });
                            ConsumeToken();
                        }
                        else if (takesNoArguments && CurrentToken != null && CurrentToken.Type == TokenType.LEFT_PAREN)
                        {
                            throw Syntax("String method ." + stringMethod + " takes no arguments; omit the parentheses.");
                        }

                        // LENGTH, CONTAINS and SLICE are shared with arrays. When the receiver is
                        // an array literal, an array method result, an indexed element, a SPLIT
                        // result or a JSON member whose KeysKind is Keys, the call is built as an
                        // ArrayMethodExpression. For example, {s}.SPLIT(",").LENGTH becomes an
                        // array LENGTH over the SPLIT node.
                        bool appliesToArray = false;
                        if (stringMethod == "LENGTH" || stringMethod == "CONTAINS" || stringMethod == "SLICE")
                        {
                            appliesToArray = node is ArrayExpression || node is ArrayMethodExpression ||
                                             node is ArrayIndexExpression ||
                                             (node is StringMethodExpression split &&
                                              split.Method.Equals("SPLIT", StringComparison.OrdinalIgnoreCase)) ||
                                             (node is JsonMemberExpression member &&
                                              member.KeysKind == JsonMemberExpression.JsonKeysKind.Keys);
                        }

                        if (appliesToArray)
                        {
                            node = new ArrayMethodExpression { Target = node, Method = stringMethod, Arguments = arguments };
                        }
                        else
                        {
                            node = new StringMethodExpression { Target = node, Method = stringMethod, Arguments = arguments };
                        }
                    }
                    else if (dotAccessor != null && dotAccessor.Type == TokenType.IDENTIFIER && IsMathMethodName(dotAccessor.Value))
                    {
                        if (!IsMathMethodReceiver(node))
                        {
                            // A string method whose result is not a number cannot feed a math
                            // method, and that case is an error; any other unfit receiver just
                            // ends the chain with the dot unconsumed.
                            if (node is StringMethodExpression receiver && !StringMethodReturnsNumber(receiver.Method))
                            {
                                throw Syntax($"Math method .{dotAccessor.Value} cannot follow .{receiver.Method}; " +
                                             "only number-returning string methods (e.g. .LENGTH) may chain into math.");
                            }

                            break;
                        }

                        // After the dot is consumed the current token is the method name, which is
                        // read before it too is consumed.
                        ConsumeToken();
                        string mathMethod = CurrentToken.Value;
                        ConsumeToken();
                        var arguments = new List<ASTNode>();

                        // Bare ROUND is accepted with no arguments, while ROUND(2), POW(3) and
                        // CLAMP(0, 10) read their arguments, CLAMP being the only one with two;
                        // every other math name rejects parentheses.
                        bool bareRound = mathMethod == "ROUND" &&
                                         (CurrentToken == null || CurrentToken.Type != TokenType.LEFT_PAREN);
                        bool hasArguments = !bareRound &&
                                            (mathMethod == "ROUND" || mathMethod == "POW" || mathMethod == "CLAMP");

                        if (hasArguments)
                        {
                            ExpectToken(new[] { TokenType.LEFT_PAREN });
                            ConsumeToken();
                            arguments.Add(ParseExpression());
                            if (mathMethod == "CLAMP")
                            {
                                ExpectToken(new[] { TokenType.COMMA });
                                ConsumeToken();
                                arguments.Add(ParseExpression());
                            }

                            ExpectToken(new[] { TokenType.RIGHT_PAREN });
                            ConsumeToken();
                        }
                        else if (CurrentToken != null && CurrentToken.Type == TokenType.LEFT_PAREN)
                        {
                            throw Syntax("Math method ." + mathMethod + " takes no arguments; omit the parentheses.");
                        }

                        node = new MathMethodExpression { Target = node, Method = mathMethod, Arguments = arguments };
                    }
                    else
                    {
                        // The datetime branch comes last: a name that is not a datetime method, or
                        // a receiver that cannot take one, ends the chain with the dot left in
                        // place.
                        if (!TryGetDatetimeMethodToken(dotAccessor, out var datetimeToken) || !IsDatetimeMethodReceiver(node))
                        {
                            break;
                        }

                        ConsumeToken();
                        ConsumeToken();
                        var arguments = new List<ASTNode>();
                        string method;
                        string unit = null;

                        // TO is followed by a second dot and a type word, either as its keyword
                        // token or as a plain identifier, so .TO.STRING and .TO.INT fold into the
                        // single argument-free methods TO_STRING and TO_INT.
                        if (datetimeToken == "TO")
                        {
                            ExpectToken(new[] { TokenType.DOT });
                            ConsumeToken();
                            if (CurrentToken == null)
                            {
                                throw Syntax("Expected STRING or INT after .TO.");
                            }

                            if (CurrentToken.Type == TokenType.STRING_TYPE ||
                                (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.Equals("STRING", StringComparison.Ordinal)))
                            {
                                method = "TO_STRING";
                                ConsumeToken();
                            }
                            else if (CurrentToken.Type == TokenType.INT_TYPE ||
                                     (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.Equals("INT", StringComparison.Ordinal)))
                            {
                                method = "TO_INT";
                                ConsumeToken();
                            }
                            else
                            {
                                throw Syntax($"Expected STRING or INT after .TO., got {CurrentToken.Type}");
                            }
                        }
                        else if (datetimeToken == "FORMAT")
                        {
                            method = "FORMAT";
                            ExpectToken(new[] { TokenType.LEFT_PAREN });
                            ConsumeToken();
                            arguments.Add(ParseExpression());
                            ExpectToken(new[] { TokenType.RIGHT_PAREN });
                            ConsumeToken();
                        }
                        else if (datetimeToken == "ADD" || datetimeToken == "SUBTRACT")
                        {
                            method = datetimeToken;
                            ExpectToken(new[] { TokenType.LEFT_PAREN });
                            ConsumeToken();
                            arguments.Add(ParseExpression());
                            if (!TryReadTimeUnit(CurrentToken, out unit))
                            {
                                throw Syntax($"Expected time unit after quantity in .{method}(…), got {CurrentToken?.Type}");
                            }

                            ConsumeToken();
                            ExpectToken(new[] { TokenType.RIGHT_PAREN });
                            ConsumeToken();
                        }
                        else if (datetimeToken == "TRUNCATE")
                        {
                            method = "TRUNCATE";
                            ExpectToken(new[] { TokenType.LEFT_PAREN });
                            ConsumeToken();
                            if (CurrentToken == null || CurrentToken.Type != TokenType.IDENTIFIER ||
                                !DatetimeTruncateUnits.Contains(CurrentToken.Value))
                            {
                                throw Syntax($"Expected DAY, HOUR, MINUTE, or SECOND in .TRUNCATE(…), got {CurrentToken?.Type}");
                            }

                            unit = CurrentToken.Value;
                            ConsumeToken();
                            ExpectToken(new[] { TokenType.RIGHT_PAREN });
                            ConsumeToken();
                        }
                        else
                        {
                            // Any other datetime name is a property read without parentheses.
                            method = datetimeToken;
                            if (CurrentToken != null && CurrentToken.Type == TokenType.LEFT_PAREN)
                            {
                                throw Syntax("Datetime property ." + method + " takes no arguments; omit the parentheses.");
                            }
                        }

                        node = new DatetimeMethodExpression
                        {
                            Target = node,
                            Method = method,
                            Arguments = arguments,
                            Unit = unit
                        };
                    }
                }
                else
                {
                    // An index is taken only on a receiver that passes the array check; otherwise
                    // a square bracket ends the chain unconsumed. The index is a full expression,
                    // and repeated brackets chain, so {m}[0][1] nests two ArrayIndexExpression
                    // nodes.
                    if (CurrentToken == null || CurrentToken.Type != TokenType.LEFT_SQUARE_BRACKET || !IsArrayMethodReceiver(node))
                    {
                        break;
                    }

                    ConsumeToken();
                    ASTNode index = ParseExpression();
                    ExpectToken(new[] { TokenType.RIGHT_SQUARE_BRACKET });
                    ConsumeToken();
                    node = new ArrayIndexExpression { Target = node, Index = index };
                }
            }

            return node;
        }

        /// <summary>Parses a math function call such as <c>MIN(a, b)</c> or <c>ATAN2(y, x)</c>.</summary>
        private MathMethodExpression ParseMathFunction()
        {
            // The current token is the function name, and at least one argument is always parsed
            // before the comma loop.
            string name = CurrentToken.Value;
            ConsumeToken();
            ExpectToken(new[] { TokenType.LEFT_PAREN });
            ConsumeToken();

            var arguments = new List<ASTNode> { ParseExpression() };
            while (CurrentToken?.Type == TokenType.COMMA)
            {
                ConsumeToken();
                arguments.Add(ParseExpression());
            }

            ExpectToken(new[] { TokenType.RIGHT_PAREN });
            ConsumeToken();

            // Arity is checked only for ATAN2, ATAN2_DEG, MIN and MAX; other names accept any
            // count of one or more here.
            if ((name == "ATAN2" || name == "ATAN2_DEG") && arguments.Count != 2)
            {
                throw Syntax(name + " takes two arguments: " + name + "(y, x).");
            }

            if ((name == "MIN" || name == "MAX") && arguments.Count < 2)
            {
                throw Syntax(name + " takes two or more arguments: " + name + "(a, b, …).");
            }

            // The first argument becomes Target and the rest become Arguments, matching the method
            // form, and IsFunction marks the call syntax; MIN(a, b, c) gives Target a and
            // Arguments [b, c].
            return new MathMethodExpression
            {
                Target = arguments[0],
                Method = name,
                Arguments = arguments.Skip(1).ToList(),
                IsFunction = true
            };
        }

        /// <summary>
        /// Maps an aggregate word to its operator, ignoring case. Null or empty text and unknown
        /// words return false and leave op as Sum, so op means nothing unless the result is true.
        /// </summary>
        private static bool TryTopicAggregateOp(string value, out TopicAggregateOp op)
        {
            op = TopicAggregateOp.Sum;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (value.Equals("SUM", StringComparison.OrdinalIgnoreCase))
            {
                op = TopicAggregateOp.Sum;
                return true;
            }

            if (value.Equals("AVG", StringComparison.OrdinalIgnoreCase))
            {
                op = TopicAggregateOp.Avg;
                return true;
            }

            if (value.Equals("MIN", StringComparison.OrdinalIgnoreCase))
            {
                op = TopicAggregateOp.Min;
                return true;
            }

            if (value.Equals("MAX", StringComparison.OrdinalIgnoreCase))
            {
                op = TopicAggregateOp.Max;
                return true;
            }

            if (value.Equals("COUNT", StringComparison.OrdinalIgnoreCase))
            {
                op = TopicAggregateOp.Count;
                return true;
            }

            return false;
        }

        /// <summary>True when the next tokens read <c>OF TOPIC</c>.</summary>
        private bool PeekIsOfTopic()
        {
            // Looks ahead without consuming: the token after the current one must be the
            // identifier OF, ignoring case, and the one after that TOPIC. The bounds check keeps
            // the direct list read in range when OF is the last token.
            Token next = PeekToken();
            if (next == null)
            {
                return false;
            }

            if (next.Type != TokenType.IDENTIFIER || !next.Value.Equals("OF", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (_position + 2 >= _tokens.Count)
            {
                return false;
            }

            Token afterOf = _tokens[_position + 2];
            return afterOf != null && afterOf.Type == TokenType.TOPIC;
        }

        /// <summary>Parses <c>SUM|AVG|MIN|MAX|COUNT OF TOPIC filter [LIMIT n]</c>.</summary>
        private ASTNode ParseTopicAggregateExpression()
        {
            // The current token must be present and be one of the five aggregate words; the
            // original spelling is kept in opText for messages.
            if (CurrentToken.Type != TokenType.IDENTIFIER || !TryTopicAggregateOp(CurrentToken.Value, out var op))
            {
                throw Syntax($"Expected SUM, AVG, MIN, MAX, or COUNT, got {CurrentToken.Type} '{CurrentToken.Value}'");
            }

            string opText = CurrentToken.Value;
            ConsumeToken();

            if (CurrentToken.Type != TokenType.IDENTIFIER || !CurrentToken.Value.Equals("OF", StringComparison.OrdinalIgnoreCase))
            {
                throw Syntax($"Expected OF after {opText}, got {CurrentToken.Type} '{CurrentToken.Value}'");
            }

            // OF is matched ignoring case, while TOPIC must be its keyword token.
            ConsumeToken();
            ExpectToken(new[] { TokenType.TOPIC });
            ConsumeToken();

            // The upper-cased word is used in every later message, so a query written as "sum of
            // topic" is reported as SUM.
            string opUpper = opText.ToUpperInvariant();
            ASTNode filter = ParseTopicAggregateFilter(opUpper);
            ASTNode limit = null;

            // LIMIT is optional, but when present it must be one NUMBER token of digits only.
            // NumberStyles.None rejects signs and spaces, the dot check rejects decimals, TryParse
            // rejects values above int.MaxValue, and the last test rejects 0.
            if (CurrentToken != null && CurrentToken.Type == TokenType.LIMIT)
            {
                ConsumeToken();
                if (CurrentToken == null || CurrentToken.Type != TokenType.NUMBER || CurrentToken.Value.Contains('.') ||
                    !int.TryParse(CurrentToken.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var limitValue) ||
                    limitValue < 1)
                {
                    // The message shows what was found: LIMIT 0 and LIMIT 2.5 show the number,
                    // LIMIT -3 arrives as MINUS then NUMBER and is shown as '-3', and a variable
                    // or expression is reported as a computed value.
                    string found;
                    if (CurrentToken == null)
                    {
                        found = "end of input";
                    }
                    else if (CurrentToken.Type == TokenType.NUMBER)
                    {
                        found = "'" + CurrentToken.Value + "'";
                    }
                    else if (CurrentToken.Type == TokenType.MINUS && PeekToken()?.Type == TokenType.NUMBER)
                    {
                        found = "'-" + PeekToken().Value + "'";
                    }
                    else
                    {
                        found = "a computed value";
                    }

                    throw Syntax($"{opUpper} OF TOPIC LIMIT must be a positive integer literal (1 to {int.MaxValue}), got {found}");
                }

                // The limit is kept as a literal node wrapping the original token, not as the
                // parsed integer.
                limit = new LiteralExpression { Value = CurrentToken };
                ConsumeToken();
            }

            // LimitExpr stays null when no LIMIT was given.
            return new TopicAggregateExpression { Op = op, FilterExpr = filter, LimitExpr = limit };
        }

        private ASTNode ParseTopicAggregateFilter(string opUpper)
        {
            // The filter is parsed only as a primary expression, so a binary expression such as
            // "plant/" + {id} must be parenthesised, which the error below suggests.
            switch (CurrentToken?.Type)
            {
                case TokenType.STRING:
                    // Trim removes every leading and trailing double quote, and the checks below
                    // run on that raw text before the literal itself is parsed.
                    string topicFilter = CurrentToken.Value.Trim('"');
                    // Validate returns null for an accepted filter and otherwise a message that
                    // becomes part of the syntax error.
                    string error = MqttTopicFilter.Validate(topicFilter);
                    if (error != null)
                    {
                        throw Syntax($"{opUpper} OF TOPIC \"{topicFilter}\" is not a valid MQTT topic filter: {error}");
                    }

                    // Literal filters beginning with '$' are rejected at parse time, after the
                    // general validation has passed.
                    if (topicFilter[0] == '$')
                    {
                        throw Syntax(opUpper + " OF TOPIC \"" + topicFilter + "\": a filter that starts with '$' is not allowed (system topics are never aggregated)");
                    }

                    // The checked literal is then parsed as a primary expression through
                    // WithoutInterpolation, so method suffixes after it are still applied.
                    return this.WithoutInterpolation<ASTNode>(ParsePrimaryExpression);

                // Variables, PAYLOAD, TOPIC references and parenthesised expressions are accepted
                // as they stand, with no check of their value here.
                case TokenType.TOPIC:
                case TokenType.LEFT_PAREN:
                case TokenType.LEFT_CURLY_BRACKET:
                case TokenType.PAYLOAD:
                    return ParsePrimaryExpression();
            }

            string found = CurrentToken == null ? "end of input" : $"{CurrentToken.Type} '{CurrentToken.Value}'";
            throw Syntax($"{opUpper} OF TOPIC expects a string literal, a {{variable}}, PAYLOAD, a TOPIC reference or a parenthesised expression as the filter, got {found}. " +
                         $"Write a computed filter in parentheses: {opUpper} OF TOPIC (\"plant/\" + {{id}} + \"/+\")");
        }

        /// <summary>
        /// A primary expression is an atom followed by any chain of method and index suffixes.
        /// </summary>
        private ASTNode ParsePrimaryExpression()
        {
            ASTNode atom = ParsePrimaryAtom();
            return ApplyMethodSuffixes(atom);
        }
    }
}
