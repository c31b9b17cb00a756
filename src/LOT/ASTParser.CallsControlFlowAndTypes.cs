/*
 * Parses statements that call out to named routes (Python functions, MCP tools, LLM and agent
 * methods, and actions), plus loops, IF, SWITCH, BREAK and CONTINUE, and infers expression and
 * field types for the model. Each Parse method starts with CurrentToken on its keyword, advances
 * the shared token cursor through ConsumeToken, ExpectToken and PeekToken, and leaves the cursor
 * just past the construct it builds. The loop parsers raise and restore the shared _loopDepth
 * counter, and BREAK and CONTINUE read it to reject themselves outside a loop. SWITCH is lowered
 * into a hidden assignment plus an else-if chain of IfStatement nodes, so later stages only see
 * IF. DetermineType walks expressions bottom-up, caching each result on the node's Acumulator, and
 * DetermineFieldType applies it to model fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalroTix.LOT {
    public partial class ASTParser {
        /// <summary>
        /// Entry point for CALL and INVOKE. It consumes only that leading keyword and then
        /// dispatches on the next token. That token is left in place, which is why each sub-parser
        /// begins by expecting and consuming its own keyword.
        /// </summary>
        public ASTNode ParseCallStatement() {
            ConsumeToken(); // consume 'CALL' | 'INVOKE'

            // Every branch runs ThrowIfConstructDisabled with its construct name before any
            // further token is read. A disabled construct therefore fails at its keyword, and none
            // of its arguments are parsed.
            if (CurrentToken.Type == TokenType.PYTHON) {
                ThrowIfConstructDisabled("CALL PYTHON");
                return ParseCallPythonStatement();
            }
            if (CurrentToken.Type == TokenType.MCP) {
                ThrowIfConstructDisabled("CALL MCP");
                return ParseCallMcpToolStatement();
            }
            if (CurrentToken.Type == TokenType.LLM) {
                ThrowIfConstructDisabled("CALL LLM");
                return ParseCallLlmStatement();
            }
            if (CurrentToken.Type == TokenType.AGENT) {
                ThrowIfConstructDisabled("CALL AGENT");
                return ParseCallAgentStatement();
            }
            if (CurrentToken.Type == TokenType.ACTION) {
                ThrowIfConstructDisabled("CALL ACTION");
                return ParseCallActionStatement();
            }

            // Reached when the word after CALL/INVOKE is none of the five supported targets, for
            // example a bare identifier.
            throw Syntax($"Expected PYTHON, MCP, LLM, AGENT, or ACTION after CALL/INVOKE, but found {CurrentToken.Type}");
        }

        // CALL ACTION "name"
        // WITH  <-- optional: indented OR inline, "WITH k = expr, k = expr"
        // RETURN <-- optional: indented OR inline, "RETURN v1,v2"
        public CallActionStatement ParseCallActionStatement() {
            // The cursor still sits on ACTION, because ParseCallStatement dispatched without
            // consuming it.
            ExpectToken(TokenType.ACTION);
            ConsumeToken();
            string actionName;
            // The action name may be written as a quoted string or as a bare identifier. Trim('"')
            // strips every leading and trailing double quote from the string token's text, so
            // "Send" becomes Send.
            if (CurrentToken.Type == TokenType.STRING) {
                actionName = CurrentToken.Value.Trim('"');
                ConsumeToken();
            } else {
                ExpectToken(TokenType.IDENTIFIER); actionName = CurrentToken.Value; ConsumeToken();
            }

            // Arguments is filled as a name-to-expression map and ReturnVariables as an ordered
            // list of names.
            var stmt = new CallActionStatement() { ActionName = actionName };
            bool consumedOutdent = false;
            // An optional INDENT may wrap both clauses. The flag records this so that the matching
            // DEDENT is consumed only at the end, after WITH and RETURN have been read. Inline
            // forms skip it.
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT) { ConsumeToken(); consumedOutdent = true; }

            // TO is the token type used for this WITH clause; FOR further down checks the same
            // type's text for IN, so one token type covers several clause words.
            if (CurrentToken != null && CurrentToken.Type == TokenType.TO) {
                ConsumeToken();
                bool insideIndent = false;
                if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT) { ConsumeToken(); insideIndent = true; }
                // Stops at DEDENT, or at RETURN so an inline WITH list can be followed directly by
                // RETURN. Each item must be IDENTIFIER = expression.
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.RETURN) {
                    ExpectToken(TokenType.IDENTIFIER);
                    string argName = CurrentToken.Value;
                    ConsumeToken();
                    ExpectToken(TokenType.EQUALS);
                    ConsumeToken();
                    var argExpr = ParseExpression();
                    // The indexer overwrites, so a repeated argument name keeps only its last
                    // expression; WITH a = 1, a = 2 passes a as 2.
                    stmt.Arguments[argName] = argExpr;
                    // A missing comma ends the list. This is how an inline list finishes before
                    // RETURN or at the end of the statement.
                    if (CurrentToken == null || CurrentToken.Type != TokenType.COMMA) break;
                    ConsumeToken();
                }
                // The clause's own DEDENT is consumed only if this clause opened an INDENT, which
                // keeps the nesting balanced with the outer flag.
                if (insideIndent && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT) ConsumeToken();
            }

            // The RETURN list takes plain identifiers separated by commas, with no braces, unlike
            // the RETURN TO {name} form the other CALL variants use.
            if (CurrentToken != null && CurrentToken.Type == TokenType.RETURN) {
                ConsumeToken();
                bool insideIndent = false;
                if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT) { ConsumeToken(); insideIndent = true; }
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT) {
                    ExpectToken(TokenType.IDENTIFIER);
                    string retName = CurrentToken.Value;
                    ConsumeToken();
                    // Each name is both recorded for the runtime and declared as a local, so it is
                    // known to the parser after this statement. Order is kept: RETURN a, b records
                    // a then b.
                    stmt.ReturnVariables.Add(retName);
                    DeclareLocal(retName);
                    if (CurrentToken == null || CurrentToken.Type != TokenType.COMMA) break;
                    ConsumeToken();
                }
                if (insideIndent && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT) ConsumeToken();
            }

            // Closes the outer INDENT opened after the action name, if one was opened.
            if (consumedOutdent && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT) ConsumeToken();
            return stmt;
        }

        /// <summary>
        /// Parses CALL PYTHON "Script.Function" with an optional indented block. The block may hold
        /// WITH (positional expressions) and RETURN TO {variable}.
        /// </summary>
        public CallPythonStatement ParseCallPythonStatement() {
            ExpectToken(TokenType.PYTHON);
            ConsumeToken();
            
            // Expect "ScriptName.FunctionName"
            ExpectToken(TokenType.STRING);
            string fullName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            // Split('.') keeps every segment, so "util.calc" yields Script util and Function calc.
            // "pkg.util.calc" yields three parts and is rejected, unlike the MCP form, which
            // splits only once.
            var parts = fullName.Split('.');
            if (parts.Length != 2) {
                throw Syntax("Invalid Python function call format. Expected: 'ScriptName.FunctionName'");
            }

            var stmt = new CallPythonStatement() {
                ScriptName = parts[0],
                FunctionName = parts[1]
            };

            // Check for INDENT to parse optional WITH / RETURN
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT) {
                ConsumeToken(); // consume INDENT

                // The block loops until DEDENT, so WITH and RETURN may appear in either order and
                // more than once. Any other token inside the block raises a syntax error.
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT) {
                    if (CurrentToken.Type == TokenType.TO) {
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        
                        // An empty pair of parentheses is allowed and leaves Arguments empty.
                        // Otherwise expressions are read until one is not followed by a comma.
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN) {
                            while (true) {
                                var expr = ParseExpression();
                                // Python arguments are positional: they are appended in source
                                // order, and a second WITH in the same block appends more rather
                                // than replacing the first.
                                stmt.Arguments.Add(expr);
                                
                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA) {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    } 
                    else if (CurrentToken.Type == TokenType.RETURN) {
                        // The return target must be written exactly as TO { name }.
                        // NormalizeBracedVariableName runs after the opening brace and before the
                        // identifier is checked.
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        // Only one return variable is held. A second RETURN in the block
                        // overwrites it, though both names are passed to DeclareLocal.
                        stmt.ReturnVariable = CurrentToken.Value;
                        DeclareLocal(CurrentToken.Value);
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL PYTHON block. Expected WITH or RETURN.");
                    }
                }
                
                // The loop exits either at DEDENT or when the tokens run out. This expectation
                // makes a block left open at end of input an error.
                ExpectToken(TokenType.DEDENT);
                ConsumeToken(); // consume DEDENT
            }

            return stmt;
        }

        // CALL MCP "RouteName.ToolName"
        // WITH   <-- optional, "WITH (key = expression, key = expression)" (named params as an object)
        // RETURN <-- optional, "RETURN TO {resultVar}"
        public CallMcpToolStatement ParseCallMcpToolStatement() {
            // Same block shape as CALL PYTHON, but the arguments are named. The full name is split
            // only at its first dot.
            ExpectToken(TokenType.MCP);
            ConsumeToken();

            ExpectToken(TokenType.STRING);
            string fullName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            // Split on the first '.' only, so everything after the first separator belongs to
            // the tool name.
            var parts = fullName.Split(new[] { '.' }, 2);
            // With a split count of 2, "files.read.text" gives route files and tool read.text.
            // "files." or ".read" leaves an empty side and is rejected, as is a name with no dot.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) {
                throw Syntax("Invalid MCP tool call format. Expected: 'RouteName.ToolName'");
            }

            var stmt = new CallMcpToolStatement() {
                RouteName = parts[0],
                ToolName = parts[1]
            };

            // No INDENT means a bare call with no arguments and no return variable.
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT) {
                ConsumeToken(); // consume INDENT

                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT) {
                    if (CurrentToken.Type == TokenType.TO) {
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();

                        // Unlike the Python variant (which positionally forwards expressions),
                        // MCP tools take NAMED parameters — so arguments are parsed as
                        // an object map: key = expression[, key = expression, ...].
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN) {
                            while (true) {
                                ExpectToken(TokenType.IDENTIFIER);
                                string key = CurrentToken.Value;
                                ConsumeToken();
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                var value = ParseExpression();
                                // Named arguments go into a map keyed by name, so a repeated key
                                // overwrites its earlier expression rather than adding a second
                                // entry.
                                stmt.Arguments[key] = value;

                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA) {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }

                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN) {
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        stmt.ReturnVariable = CurrentToken.Value;
                        // As in the other CALL forms, the target name becomes a declared local as
                        // soon as it is parsed.
                        DeclareLocal(CurrentToken.Value);
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL MCP block. Expected WITH or RETURN.");
                    }
                }

                // Requires the block's closing DEDENT, so a block that runs to the end of input is
                // reported rather than accepted.
                ExpectToken(TokenType.DEDENT);
                ConsumeToken(); // consume DEDENT
            }

            return stmt;
        }

        // CALL LLM "RouteName.Method"
        // WITH   <-- optional, "WITH (prompt = ..., maxTokens = 512, temperature = 0.7)"
        // RETURN <-- optional, "RETURN TO {text}"
        public CallLlmStatement ParseCallLlmStatement() {
            // Same grammar as CALL MCP except for the name check. Here the name uses Split('.')
            // with no limit, so it must contain exactly one dot.
            ExpectToken(TokenType.LLM);
            ConsumeToken();

            ExpectToken(TokenType.STRING);
            string fullName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            // "MyAI.generate" passes, while "MyAI.chat.generate" gives three parts and fails. An
            // empty side such as "MyAI." is not rejected here, unlike in the MCP form.
            var parts = fullName.Split('.');
            if (parts.Length != 2) {
                throw Syntax("Invalid LLM call format. Expected: 'RouteName.Method' (e.g., 'MyAI.generate')");
            }

            var stmt = new CallLlmStatement() {
                RouteName = parts[0],
                Method = parts[1]
            };

            // Check for INDENT to parse optional WITH / RETURN (same shape as CALL PYTHON / CALL MCP)
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT) {
                ConsumeToken(); // consume INDENT

                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT) {
                    if (CurrentToken.Type == TokenType.TO) {
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();

                        // LLM methods take NAMED parameters, so arguments are parsed as an object
                        // map: key = expression[, key = expression, ...], mirroring CALL MCP.
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN) {
                            while (true) {
                                ExpectToken(TokenType.IDENTIFIER);
                                string key = CurrentToken.Value;
                                ConsumeToken();
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                var value = ParseExpression();
                                // Named parameters such as prompt or maxTokens are stored
                                // unevaluated as expressions; what the keys mean is decided by the
                                // route at run time, not here.
                                stmt.Arguments[key] = value;

                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA) {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }

                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN) {
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        // Stores the braced variable name as the single LLM result target and
                        // declares it as a local.
                        stmt.ReturnVariable = CurrentToken.Value;
                        DeclareLocal(CurrentToken.Value);
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL LLM block. Expected WITH or RETURN.");
                    }
                }

                ExpectToken(TokenType.DEDENT);
                ConsumeToken(); // consume DEDENT
            }

            return stmt;
        }

        // CALL AGENT "RouteName.Method"
        // WITH   <-- optional, "WITH (query = ..., maxIterations = 5, temperature = 0.7, model = ...)"
        // RETURN <-- optional, "RETURN TO {answer}"
        public CallAgentStatement ParseCallAgentStatement() {
            // Identical in structure to CALL LLM. Only the node type and the error texts differ.
            ExpectToken(TokenType.AGENT);
            ConsumeToken();

            ExpectToken(TokenType.STRING);
            string fullName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            // Requires exactly one dot. "MyAgent.execute" gives RouteName MyAgent and Method
            // execute.
            var parts = fullName.Split('.');
            if (parts.Length != 2) {
                throw Syntax("Invalid AGENT call format. Expected: 'RouteName.Method' (e.g., 'MyAgent.execute')");
            }

            var stmt = new CallAgentStatement() {
                RouteName = parts[0],
                Method = parts[1]
            };

            // Check for INDENT to parse optional WITH / RETURN (same shape as CALL PYTHON / CALL MCP / CALL LLM)
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT) {
                ConsumeToken(); // consume INDENT

                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT) {
                    if (CurrentToken.Type == TokenType.TO) {
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();

                        // Agent routes take NAMED parameters, so arguments are parsed as an object map:
                        // key = expression[, key = expression, ...], mirroring CALL LLM / CALL MCP.
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN) {
                            while (true) {
                                ExpectToken(TokenType.IDENTIFIER);
                                string key = CurrentToken.Value;
                                ConsumeToken();
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                var value = ParseExpression();
                                stmt.Arguments[key] = value;

                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA) {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }

                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN) {
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        stmt.ReturnVariable = CurrentToken.Value;
                        DeclareLocal(CurrentToken.Value);
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL/INVOKE AGENT block. Expected WITH or RETURN.");
                    }
                }

                ExpectToken(TokenType.DEDENT);
                ConsumeToken(); // consume DEDENT
            }

            return stmt;
        }
        /// <summary>
        /// Parses LOOP, an indented body, then UNTIL condition, into a RepeatExpression. The body
        /// comes before the condition in the source, and the condition is parsed last.
        /// </summary>
        public ASTNode ParseRepeatUntil() {
            ThrowIfConstructDisabled("LOOP");
            // Consumes the LOOP keyword itself; the construct check above runs while the cursor is
            // still on it.
            ConsumeToken();
            // Raising the depth for the body lets BREAK and CONTINUE inside it pass their depth
            // check.
            _loopDepth++;
            var body = new List<ASTNode>();
            try {
                // If the body does not start with INDENT, nothing is parsed, the body stays empty,
                // and the count check below raises the LOOP error.
                if (CurrentToken.Type == TokenType.INDENT) {
                    // ParseBlock is called repeatedly until the UNTIL keyword, and each returned
                    // statement list is appended. If the tokens run out first, the loop ends and
                    // the ExpectToken for UNTIL reports it.
                    while (CurrentToken != null && CurrentToken.Type != TokenType.UNTIL) {
                        var statements = ParseBlock();
                        if (statements != null) {
                            foreach (var stmt in statements)
                                body.Add(stmt);
                        }
                    }
                }
            } finally {
                // The finally restores the depth even when the body throws, so a failed loop never
                // leaves later BREAK statements looking as if they were inside a loop.
                _loopDepth--;
            }
            if (body.Count == 0) {
                throw Syntax("LOOP body must contain at least one statement");
            }
            ExpectToken(TokenType.UNTIL);
            ConsumeToken();
            // The condition is parsed after the depth is restored, so a BREAK cannot appear inside
            // it.
            var condition = ParseExpression();
            return new RepeatExpression(condition, body);
        }
        /// <summary>
        /// Lowers SWITCH into IF nodes. The subject is evaluated once into a hidden variable, each
        /// CASE becomes a subject == value test, and DEFAULT becomes the final else.
        /// </summary>
        private IfStatement ParseSwitchStatement() {
            int sourceLine = CurrentToken.Line;
            ConsumeToken(); // Eat SWITCH

            ASTNode subject = ParseExpression();
            // _switchCount is pre-incremented, so the first SWITCH uses __switch1 and the next
            // __switch2. Nested or sequential switches never share a subject variable.
            string subjectVar = $"__switch{++_switchCount}";
            // The assignment target is a STRING token holding the quoted name, built in the same
            // form as a quoted identifier; the source line of SWITCH is kept for diagnostics.
            var subjectSetter = new AssignmentExpression {
                Identifier = new Token(TokenType.STRING, "\"" + subjectVar + "\""),
                Value = subject,
                SourceLine = sourceLine
            };
            // Declared scalar type on the subject variable itself, e.g. SWITCH info AS STRING/DOUBLE/INT/BOOL.
            if (CurrentToken?.Type == TokenType.TO) {
                // After the TO-typed clause word, a scalar type keyword must follow; it is stored
                // as the subject variable's explicit type.
                ConsumeToken();
                if (!TryParseSetterAsTypeKeyword(out var kwType))
                    throw Syntax($"Expected type name after AS in SWITCH, got {CurrentToken?.Type}");
                subjectSetter.ExplicitSetType = kwType;
            }

            // The clauses must sit in an indented block under the SWITCH header.
            ExpectToken(TokenType.INDENT);
            ConsumeToken();

            var cases = new List<(ASTNode Value, List<ASTNode> Body)>();
            var defaultBody = new List<ASTNode>();

            // Each CASE takes value THEN followed by a block. Cases keep source order, and that
            // order becomes the order of the tests.
            while (CurrentToken?.Type == TokenType.CASE) {
                ConsumeToken();
                ASTNode value = ParseExpression();
                ExpectToken(TokenType.THEN);
                ConsumeToken();
                // The case value is stored unevaluated; it is compared against the subject only at
                // run time, through the generated equality test.
                cases.Add((value, ParseBlock()));
            }

            // DEFAULT is optional and may come only after at least one CASE.
            if (CurrentToken?.Type == TokenType.DEFAULT) {
                if (cases.Count == 0)
                    throw Syntax("SWITCH needs at least one CASE <value> THEN before DEFAULT.");
                ConsumeToken();
                ExpectToken(TokenType.THEN);
                ConsumeToken();
                defaultBody = ParseBlock();
                // A CASE after DEFAULT is rejected, because only the last clause can be folded
                // into the final else branch.
                if (CurrentToken?.Type == TokenType.CASE)
                    throw Syntax("DEFAULT must be the last clause of a SWITCH; move this CASE above it.");
            }

            // Reached with no CASE only when there was also no DEFAULT, since DEFAULT without
            // cases has already thrown; ExpectToken then reports the missing CASE.
            if (cases.Count == 0)
                ExpectToken(TokenType.CASE);

            ExpectToken(TokenType.DEDENT);
            ConsumeToken();

            // Fold into an else-if chain; the last CASE carries the DEFAULT body (empty when there is none).
            IfStatement chain = null;
            // Builds the chain from the last case backwards. With CASE 1, CASE 2 and DEFAULT, the
            // first pass makes if __switch1 == 2 with the default body as its else. The second
            // pass makes if __switch1 == 1 whose ElseIfStatement is the first node and whose own
            // FalseBody is empty.
            for (int i = cases.Count - 1; i >= 0; i--) {
                chain = new IfStatement {
                    Condition = new BinaryExpression {
                        Left = new VariableExpression { Name = subjectVar },
                        Operator = TokenType.EQUALS_EQUALS,
                        Right = cases[i].Value
                    },
                    TrueBody = cases[i].Body,
                    ElseIfStatement = chain,
                    FalseBody = chain == null ? defaultBody : new List<ASTNode>(),
                    SourceLine = sourceLine
                };
            }

            // The wrapper's condition is literally true, so its body always runs: the subject is
            // assigned first, then the chain is tested. The setter must come first in the list for
            // the comparisons to see the value.
            return new IfStatement {
                Condition = new LiteralExpression { Value = new Token(TokenType.TRUE, "true") },
                TrueBody = new List<ASTNode> { subjectSetter, chain },
                SourceLine = sourceLine
            };
        }

        // True when at a TO clause that is not followed by BASE64.
        private bool AtTypeClause() {
            // PeekToken looks one token ahead without moving the cursor, so a TO that introduces
            // BASE64 is not taken as a type clause.
            return CurrentToken?.Type == TokenType.TO && PeekToken()?.Type != TokenType.BASE64;
        }

        /// <summary>
        /// Parses FOR name IN iterable followed by a block. The loop variable is declared as a
        /// local before the iterable is parsed.
        /// </summary>
        private ForEachStatement ParseForEachStatement() {
            ThrowIfConstructDisabled("FOR");
            int sourceLine = CurrentToken.Line;
            ConsumeToken();

            ExpectToken(TokenType.IDENTIFIER);
            string varName = CurrentToken.Value;
            // Declaring the name here makes it known to the iterable expression and to the body,
            // and to code after the loop as well.
            DeclareLocal(varName);
            ConsumeToken();

            // The IN keyword arrives as a TO-typed token, so both the type and the text are
            // checked, case-insensitively; in and IN both pass.
            if (CurrentToken == null || CurrentToken.Type != TokenType.TO || !CurrentToken.Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) {
                throw Syntax("Expected IN after FOR loop variable");
            }
            ConsumeToken();

            ASTNode iterable = ParseExpression();
            // Only the body counts as inside the loop. A BREAK in the iterable expression would
            // still see the outer depth.
            _loopDepth++;
            List<ASTNode> body;
            try {
                body = ParseBlock();
            } finally {
                _loopDepth--;
            }
            // An empty body is rejected, so every FOR has at least one statement.
            if (body.Count == 0) {
                throw Syntax("FOR body must contain at least one statement");
            }

            return new ForEachStatement {
                VariableName = varName,
                Iterable = iterable,
                Body = body,
                SourceLine = sourceLine
            };
        }

        /// <summary>
        /// Parses WHILE condition followed by a non-empty block, with the same depth handling as
        /// FOR.
        /// </summary>
        private WhileStatement ParseWhileStatement() {
            ThrowIfConstructDisabled("WHILE");
            int sourceLine = CurrentToken.Line;
            ConsumeToken();
            ASTNode condition = ParseExpression();
            _loopDepth++;
            List<ASTNode> body;
            try {
                body = ParseBlock();
            } finally {
                _loopDepth--;
            }
            if (body.Count == 0) {
                throw Syntax("WHILE body must contain at least one statement");
            }

            return new WhileStatement {
                Condition = condition,
                Body = body,
                SourceLine = sourceLine
            };
        }

        /// <summary>
        /// The keyword is consumed before the depth check, so the syntax error is raised with the
        /// cursor already past BREAK.
        /// </summary>
        private BreakStatement ParseBreakStatement() {
            int sourceLine = CurrentToken.Line;
            ConsumeToken();
            // _loopDepth is above zero only while LOOP, FOR or WHILE is parsing its body.
            if (_loopDepth <= 0) {
                throw Syntax("BREAK is only allowed inside LOOP, FOR, or WHILE");
            }
            return new BreakStatement {
                SourceLine = sourceLine
            };
        }

        /// <summary>
        /// Same rule as BREAK: accepted only while a loop body is being parsed.
        /// </summary>
        private ContinueStatement ParseContinueStatement() {
            int sourceLine = CurrentToken.Line;
            ConsumeToken();
            if (_loopDepth <= 0) {
                throw Syntax("CONTINUE is only allowed inside LOOP, FOR, or WHILE");
            }
            return new ContinueStatement {
                SourceLine = sourceLine
            };
        }
        /// <summary>
        /// Parses IF condition THEN with either an indented block or a single inline expression,
        /// then an optional ELSE_IF or ELSE. The flag is true on the recursive call made for
        /// ELSE_IF, whose keyword the caller has already consumed.
        /// </summary>
        public IfStatement ParseIfStatement(bool elseIfStatementComputation = false) {
            // A plain IF starts on its keyword and consumes it. An else-if continuation starts
            // directly on its condition.
            if (!elseIfStatementComputation) {
                ConsumeToken();
            }
            ASTNode condition = ParseExpression();
            IfStatement elseIfStatement = null;
            List<ASTNode> trueBody = null;
            List<ASTNode> falseBody = new();

            ExpectToken(TokenType.THEN);
            ConsumeToken();

            // The block form hands the INDENT to ParseBlock, which consumes the block and leaves
            // the cursor on whatever follows it.
            if (CurrentToken.Type == TokenType.INDENT) {
                trueBody = ParseBlock();
                if (CurrentToken != null) {
                    // An else-if chain is built by recursion: each level holds one ELSE_IF node,
                    // and any ELSE is attached to the innermost level. So only one of
                    // ElseIfStatement and FalseBody is filled per node.
                    if (CurrentToken.Type == TokenType.ELSE_IF) {
                        ConsumeToken();
                        elseIfStatement = ParseIfStatement(true);
                    }
                    else if (CurrentToken.Type == TokenType.ELSE) {
                        ConsumeToken();
                        if (CurrentToken.Type == TokenType.INDENT) {
                            falseBody = ParseBlock();
                        }
                        else {
                            // An ELSE not followed by INDENT takes exactly one expression as its
                            // body.
                            falseBody = new List<ASTNode> { ParseExpression() };
                        }
                    }
                }
            }
            else {
                // Inline Statement
                trueBody = new List<ASTNode> { ParseExpression() };
                // The inline form accepts the same ELSE_IF and ELSE continuations as the block
                // form, so the two may be mixed within one chain.
                if (CurrentToken != null) {
                    if (CurrentToken.Type == TokenType.ELSE_IF) {
                        ConsumeToken();
                        elseIfStatement = ParseIfStatement(true);
                    }
                    else if (CurrentToken.Type == TokenType.ELSE) {
                        ConsumeToken();
                        // As in the indented form, ParseBlock is handed the INDENT itself.
                        if (CurrentToken.Type == TokenType.INDENT) {
                            falseBody = ParseBlock();
                        }
                        else {
                            falseBody = new List<ASTNode> { ParseExpression() };
                        }
                    }
                }
            }

            // FalseBody starts as an empty list rather than null, so a node with no ELSE still has
            // a body count of zero, which DetermineType relies on.
            return new IfStatement {
                Condition = condition,
                TrueBody = trueBody,
                ElseIfStatement = elseIfStatement,
                FalseBody = falseBody
            };
        }

        /// <summary>
        /// The five operators that DetermineType treats as arithmetic. The modulo operator is
        /// matched by its token name PERCENTAGE.
        /// </summary>
        private bool IsArithmeticOperator(TokenType operatorType) {
            return (operatorType == TokenType.PLUS || operatorType == TokenType.MINUS ||
                    operatorType == TokenType.MULTIPLY || operatorType == TokenType.PERCENTAGE || operatorType == TokenType.DIVIDE);
        }

        /// <summary>
        /// Infers a node's scalar type, recursing through binary, unary and IF nodes. Variables are
        /// resolved from the container's Fields, and incompatible operand types throw syntax
        /// errors. Node types not handled below yield None, meaning unknown.
        /// </summary>
        private ExpressionVarHolder.KeywordType DetermineType(ASTNode node, IModelContainer container, HashSet<string> variablesBeingDetermined = null) {
            if (variablesBeingDetermined == null) variablesBeingDetermined = new HashSet<string>();
            if (node == null) return ExpressionVarHolder.KeywordType.None;
            // Results are cached in the node's Acumulator, so a node is typed once and later calls
            // return the stored type; a node whose type came out None is recomputed each time.
            if (node.Acumulator.Type != ExpressionVarHolder.KeywordType.None) return node.Acumulator.Type;

            if (node is LiteralExpression lit) {
                if (lit.Value.Type == TokenType.STRING)
                    node.Acumulator.Type = ExpressionVarHolder.KeywordType.STRING;
                else if (lit.Value.Type == TokenType.NUMBER) {
                    // Both flags change the literal's own text before parsing. An empty literal
                    // becomes "0" and types as INT. A null literal gets null text, which neither
                    // TryParse accepts, so its type stays None.
                    if (lit.isEmpty)
                        lit.Value.Value = "0"; // if the literal is empty, treat it as 0 for number type determination
                    else if (lit.isNull)
                        lit.Value.Value = null; // if the literal is null, treat it as null
                    // Parsing uses the invariant culture. "42" is INT and "4.2" is DOUBLE, and a
                    // value too large for int, such as "3000000000", falls through to DOUBLE.
                    if (int.TryParse(lit.Value.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)) {
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    }
                    else if (double.TryParse(lit.Value.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) {
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;
                    }
                }
                else if (lit.Value.Type == TokenType.TRUE || lit.Value.Type == TokenType.FALSE)
                    node.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                return node.Acumulator.Type;
            }

            if (node is VariableExpression varExpr) {
                // Variables take the declared or inferred type of the model field with the same
                // name. A name missing from the container is a syntax error, not a None result.
                if (container.Fields.TryGetValue(varExpr.Name, out var field)) {
                    varExpr.Acumulator.Type = field.SpecificType.Type;
                    return varExpr.Acumulator.Type;
                } else {
                    throw Syntax($"Variable '{varExpr.Name}' is not defined.");
                }
            }

            // Count aggregates are integers, and every other aggregate operation is typed as
            // DOUBLE.
            if (node is TopicAggregateExpression aggExpr) {
                node.Acumulator.Type = aggExpr.Op == TopicAggregateOp.Count
                    ? ExpressionVarHolder.KeywordType.INT
                    : ExpressionVarHolder.KeywordType.DOUBLE;
                return node.Acumulator.Type;
            }

            // Both operand types are computed first, so errors in either side surface before the
            // operator is checked.
            if (node is BinaryExpression binExpr) {
                var leftType = DetermineType(binExpr.Left, container, variablesBeingDetermined);
                var rightType = DetermineType(binExpr.Right, container, variablesBeingDetermined);

                if (IsArithmeticOperator(binExpr.Operator)) {
                    // A DOUBLE or unknown operand makes the result DOUBLE unless the other side is
                    // a time string. INT + DOUBLE gives DOUBLE, None + INT gives DOUBLE, and INT +
                    // INT gives INT. TIME_STRING + INT or TIME_STRING + DOUBLE gives TIME_STRING,
                    // and STRING + INT throws a type mismatch.
                    if ((leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.None ||
                        rightType == ExpressionVarHolder.KeywordType.DOUBLE || rightType == ExpressionVarHolder.KeywordType.None) &&
                        !(leftType == ExpressionVarHolder.KeywordType.TIME_STRING && rightType == ExpressionVarHolder.KeywordType.DOUBLE) &&
                        !(leftType == ExpressionVarHolder.KeywordType.DOUBLE && rightType == ExpressionVarHolder.KeywordType.TIME_STRING))
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;
                    else if ((leftType == ExpressionVarHolder.KeywordType.INT || leftType == ExpressionVarHolder.KeywordType.None) &&
                             (rightType == ExpressionVarHolder.KeywordType.INT || rightType == ExpressionVarHolder.KeywordType.None))
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    else if (leftType == ExpressionVarHolder.KeywordType.TIME_STRING &&
                        (rightType == ExpressionVarHolder.KeywordType.TIME_STRING ||
                        rightType == ExpressionVarHolder.KeywordType.INT ||
                        rightType == ExpressionVarHolder.KeywordType.DOUBLE))
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.TIME_STRING;
                    else if ((leftType == ExpressionVarHolder.KeywordType.INT || leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.TIME_STRING) &&
                        rightType == ExpressionVarHolder.KeywordType.TIME_STRING)
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.TIME_STRING;
                    else
                        throw Syntax($"Type mismatch in arithmetic expression: cannot operate {leftType} with {rightType}");
                }
                else if (IsComparisonOperator(binExpr.Operator)) {
                    // Comparisons, including the == that SWITCH generates, accept two numbers of
                    // either kind or two strings and yield BOOL. INT compared with STRING throws.
                    if ((leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.INT) &&
                        (rightType == ExpressionVarHolder.KeywordType.DOUBLE || rightType == ExpressionVarHolder.KeywordType.INT))
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    else if (leftType == ExpressionVarHolder.KeywordType.STRING && rightType == ExpressionVarHolder.KeywordType.STRING)
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    else
                        throw Syntax($"Invalid operator '{binExpr.Operator}' for types {leftType} and {rightType}.");
                }
                else if (IsLogicalOperator(binExpr.Operator)) {
                    // Logical operators need BOOL on both sides. A comparison such as a > 1
                    // qualifies, while a bare INT does not.
                    if (leftType == ExpressionVarHolder.KeywordType.BOOL && rightType == ExpressionVarHolder.KeywordType.BOOL)
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    else
                        throw Syntax($"Type mismatch in logical expression: cannot operate {leftType} with {rightType}");
                }
                else {
                    // Any other operator leaves the type unknown, without raising an error.
                    binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.None;
                }
                return binExpr.Acumulator.Type;
            }

            // ISO, UTC and custom formats give strings. UNIX and UNIX_MS give the time-double
            // types in seconds and milliseconds. These results are returned directly and not
            // cached on the node.
            if (node is TimestampExpression timeExpr) {
                switch (timeExpr.FormatType) {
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

            // Only the first statement of each branch is typed. Equal types win, and an unknown
            // side defers to the other. INT against DOUBLE gives None, and any other mix, such as
            // STRING against BOOL, throws.
            if (node is IfStatement ifStmt) {
                var trueType = ifStmt.TrueBody.Count > 0 ? DetermineType(ifStmt.TrueBody.First(), container, variablesBeingDetermined) : ExpressionVarHolder.KeywordType.None;
                var falseType = ifStmt.FalseBody.Count > 0 ? DetermineType(ifStmt.FalseBody.First(), container, variablesBeingDetermined) : ExpressionVarHolder.KeywordType.None;
                if (trueType == falseType)
                    return trueType;
                else if (trueType == ExpressionVarHolder.KeywordType.None)
                    return falseType;
                else if (falseType == ExpressionVarHolder.KeywordType.None)
                    return trueType;
                else if (trueType == ExpressionVarHolder.KeywordType.DOUBLE && falseType == ExpressionVarHolder.KeywordType.INT)
                    return ExpressionVarHolder.KeywordType.None;
                else if (trueType == ExpressionVarHolder.KeywordType.INT && falseType == ExpressionVarHolder.KeywordType.DOUBLE)
                    return ExpressionVarHolder.KeywordType.None;
                else
                    throw Syntax($"Type mismatch in IF statement branches: {trueType} and {falseType}");
            }

            // Unary operators take the type of their operand, so a negated INT stays INT.
            if (node is UnaryOperationExpression unaryExpr) {
                return DetermineType(unaryExpr.Operand, container, variablesBeingDetermined);
            }

            // Array literals are typed as ARRAY without looking at their elements.
            if (node is ArrayExpression arrayExpr)
                return ExpressionVarHolder.KeywordType.ARRAY;

            // Node kinds not covered above, for example function calls, yield None rather than an
            // error.
            return ExpressionVarHolder.KeywordType.None;
        }
        /// <summary>
        /// Fills in a field's SpecificType when it has none. Nested fields recurse with the parent
        /// field as their container, so inner values resolve names among their siblings.
        /// </summary>
        private void DetermineFieldType(ModelProvider.ModelField field, IModelContainer container) {
            // A field that already has a type is left as it is, which also stops repeated
            // inference over the same field.
            if (field.SpecificType.Type != ExpressionVarHolder.KeywordType.None) {
                return;
            }

            // A nested field has its children typed, while the parent's own type is left unchanged
            // by this branch.
            if (field.IsNested) {
                foreach (var nestedField in field.Fields.Values) {
                    DetermineFieldType(nestedField, field);
                }
            } else if (field.MappedTopic != null) {
                // Topic-mapped scalars are not inferred from a value here.
                field.SpecificType.Type = ExpressionVarHolder.KeywordType.None;
            } else if (field.Value != null) {
                // The field's value expression is typed against the enclosing container. An
                // undefined variable in it raises a syntax error here.
                field.SpecificType.Type = DetermineType(field.Value, container);
            } else {
                // If Value is null, default to None
                field.SpecificType.Type = ExpressionVarHolder.KeywordType.None;
            }

            // Validate the inferred type against a type scripted by the user
            if (field.isTypeScripted && field.SpecificType.Type != ExpressionVarHolder.KeywordType.None && field.SpecificType.Type != field.SpecificType.Type) {
                 throw Syntax($"Field '{field.Name}' type mismatch: declared as {field.SpecificType}, inferred as {field.SpecificType}.");
            }
        }
    }
}
