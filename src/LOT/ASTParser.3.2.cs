using TalroTix.LOT.Validation;
using Serilog;
using System.Linq;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Parses one action definition and returns an ActionNode, throwing LotSyntaxException when
        /// the header, body or outputs break the expected shape. The stream must sit on ENTITYNAME.
        /// The order is fixed: header, then INPUT or ON or neither, then DO with an indented body,
        /// then an optional RETURN block, then an optional DESCRIPTION. An action whose body parses
        /// to no statements is rejected, so it is never returned empty.
        /// </summary>
        public ASTNode ParseActionDefinition(string originalCode)
        {
            ExpectToken(TokenType.ENTITYNAME);
            ConsumeToken();
            ExpectToken(TokenType.ACTION);
            ConsumeToken();
            string actionName = ExpectToken(TokenType.IDENTIFIER).Value;
            // Recorded before the body is parsed, so anything that reads _currentEntityName while
            // the body statements are parsed sees this action's name.
            _currentEntityName = actionName;
            ConsumeToken();

            ActionNode action = new ActionNode
            {
                Name = actionName,
                OriginalCode = originalCode
            };

            // Check if this is a callable action (has INPUT parameters) or triggered action (has ON)
            if (CurrentToken.Type == TokenType.INPUT)
            {
                // Callable action: ACTION name INPUT x AS Y OUTPUT z AS W DO ...
                action.IsCallable = true;
                // Once an INPUT clause is seen, an ON trigger can no longer follow. The two forms
                // are exclusive branches, so "INPUT ... ON ..." fails later at the DO check.
                action.Trigger = triggerType.CALLED;

                // Parse INPUT declarations (can have multiple)
                while (CurrentToken.Type == TokenType.INPUT)
                {
                    ConsumeToken();
                    string paramName = ExpectToken(TokenType.IDENTIFIER).Value;
                    ConsumeToken();
                    // The declaration keyword is tokenized as TO, so the "AS" in the comments
                    // reaches the parser as TokenType.TO.
                    ExpectToken(TokenType.TO);
                    ConsumeToken();

                    // Parse type: can be a LOT type keyword (AS via TO STRING/INT/DOUBLE/BOOL/JSON) or entity name (AS TO IDENTIFIER)
                    // Type token
                    string paramType;
                    if (CurrentToken.Type == TokenType.STRING_TYPE)
                    {
                        paramType = "STRING";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.INT_TYPE)
                    {
                        paramType = "INT";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.DOUBLE_TYPE)
                    {
                        paramType = "DOUBLE";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.FLOAT_TYPE)
                    {
                        // FLOAT and DOUBLE both map to "DOUBLE", so downstream code never sees a
                        // "FLOAT" parameter type.
                        paramType = "DOUBLE"; // Normalize FLOAT to DOUBLE internally
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.BOOL_TYPE)
                    {
                        paramType = "BOOL";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.JSON_KEY)
                    {
                        paramType = "JSON";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        // Any identifier is taken as an entity type name exactly as written. It is
                        // not checked here against known entities.
                        paramType = CurrentToken.Value;
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Expected type after AS in INPUT declaration, but got {CurrentToken.Type}");
                    }

                    // Duplicate parameter names are not rejected. Each INPUT line appends a new
                    // entry in source order.
                    action.Inputs.Add(new ActionParameter { Name = paramName, Type = paramType });
                }
            }
            else if (CurrentToken.Type == TokenType.ON)
            {
                // Trigger action: ACTION name ON START/TOPIC .../CHANGE .../CONNECT/DISCONNECT/SUBSCRIBE ... DO ...
                ConsumeToken();

                if (CurrentToken.Type == TokenType.START)
                {
                    ConsumeToken();
                    // Trigger action: runs once when the broker starts (or on hot-reload).
                    // Mapped to CALLED so the action processor registers it as startup/hot-reload.
                    action.Trigger = triggerType.CALLED;
                    // Trigger is CALLED, like a callable action, and only TriggerType OnStart
                    // tells the two apart. Code that checks Trigger alone cannot distinguish them.
                    action.TriggerType = ActionTriggerType.OnStart;
                }
                else if (CurrentToken.Type == TokenType.TOPIC)
                {
                    ConsumeToken();
                    // Trim('"') removes only the surrounding quote characters. The pattern is
                    // stored verbatim, wildcards included, and is matched at runtime.
                    string topicName = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    // Store topic pattern for matching (actual topic will be received at runtime)
                    action.Trigger = triggerType.TOPIC_PUBLISH;
                    action.TriggerType = ActionTriggerType.OnTopic;
                    action.Topic = topicName;
                }
                else if (CurrentToken.Type == TokenType.CHANGE)
                {
                    ConsumeToken();
                    string topicName = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    // Uses the same OnTopic TriggerType as ON TOPIC. Only Trigger records that
                    // this fires on a changed value.
                    action.Trigger = triggerType.TOPIC_PUBLISH_CHANGED;
                    action.TriggerType = ActionTriggerType.OnTopic;
                    action.Topic = topicName;
                }
                else if (CurrentToken.Type == TokenType.CONNECT)
                {
                    ConsumeToken();
                    action.Trigger = triggerType.CLIENT_CONNECT;
                    action.TriggerType = ActionTriggerType.OnConnect;
                }
                else if (CurrentToken.Type == TokenType.DISCONNECT)
                {
                    ConsumeToken();
                    action.Trigger = triggerType.CLIENT_DISCONNECT;
                    action.TriggerType = ActionTriggerType.OnDisconnect;
                }
                else if (CurrentToken.Type == TokenType.SUBSCRIBE)
                {
                    ConsumeToken();
                    action.Trigger = triggerType.CLIENT_SUBSCRIBE;
                    action.TriggerType = ActionTriggerType.OnSubscribe;
                    // Optional topic filter
                    if (CurrentToken.Type == TokenType.STRING)
                    {
                        // The type is already known to be STRING. ExpectToken is used here only to
                        // fetch the token.
                        string topicFilter = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        action.Topic = topicFilter;
                    }
                }
                else if (CurrentToken.Type == TokenType.EVERY)
                {
                    ConsumeToken();
                    
                    // Check if it's a day of week
                    if (IsDayOfWeekToken(CurrentToken.Type))
                    {
                        // The day name is upper-cased so the condition has one spelling whatever
                        // case was written. For example, "monday" AT "08:00" becomes "MONDAY
                        // 08:00".
                        string dayOfWeek = CurrentToken.Value.ToUpper();
                        ConsumeToken();
                        
                        ExpectToken(TokenType.AT);
                        ConsumeToken();
                        
                        string time = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        
                        action.Trigger = triggerType.DATE_TIME;
                        // Time-based triggers also use OnTopic as their TriggerType. The schedule
                        // is identified by Trigger and TriggerCondition.
                        action.TriggerType = ActionTriggerType.OnTopic;
                        action.TriggerCondition = $"{dayOfWeek} {time}";
                    }
                    else
                    {
                        // Cyclic: EVERY <number> <unit>
                        string timeValue = ExpectToken(TokenType.NUMBER).Value;
                        ConsumeToken();
                        // The unit is any identifier and is not validated here. For example, EVERY
                        // 5 minutes stores "5 minutes".
                        string timeUnit = ExpectToken(TokenType.IDENTIFIER).Value;
                        ConsumeToken();
                        
                        action.Trigger = triggerType.CYCLIC;
                        action.TriggerType = ActionTriggerType.OnTopic;
                        // The number is kept as its source text, not parsed, so "1.5 hours" is
                        // stored as written.
                        action.TriggerCondition = $"{timeValue} {timeUnit}";
                    }
                }
                else if (CurrentToken.Type == TokenType.TIMESTAMP)
                {
                    ConsumeToken();
                    // The timestamp text is stored unparsed. Checking its format is left to
                    // whatever consumes TriggerCondition.
                    string timestamp = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    
                    action.Trigger = triggerType.DATE_TIME;
                    action.TriggerType = ActionTriggerType.OnTopic;
                    action.TriggerCondition = timestamp;
                }
                else
                {
                    throw Syntax("Invalid trigger type after 'ON'");
                }
            }
            else
            {
                // No INPUT, no ON - treated as a called action
                action.Trigger = triggerType.CALLED;
            }

            // Every form of the header must be followed by DO and an INDENT. A body on the same
            // line as DO is rejected here.
            ExpectToken(TokenType.DO);
            ConsumeToken();

            // Expect INDENT - multi-statement bodies use indented blocks
            ExpectToken(TokenType.INDENT);
            ConsumeToken();
            
            // Parse statements until RETURN or DEDENT
            List<ASTNode> bodyStatements = ParseStatementsBlockUntilReturn();
            action.Body.AddRange(bodyStatements);


            // Handle DEDENT from nested INDENTs
            if (CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
            {
                // Only one DEDENT is consumed here. RETURN is expected to sit one level out from
                // the body.
                ConsumeToken();
            }

            // Parse RETURN statements (can have multiple outputs)
            // Outputs use the multi-line format: RETURN
            //                                        OUTPUT name
            if (CurrentToken != null && CurrentToken.Type == TokenType.RETURN)
            {
                ConsumeToken();
                
                // Check for INDENT before OUTPUT (multi-line syntax)
                bool hasIndentAfterReturn = false;
                // Without an INDENT, a RETURN is accepted with no outputs at all.
                if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
                {
                    ConsumeToken();
                    hasIndentAfterReturn = true;
                }

                // Inline OUTPUT after RETURN is rejected
                if (!hasIndentAfterReturn && CurrentToken != null && CurrentToken.Type == TokenType.OUTPUT)
                {
                    // OUTPUT on the same line as RETURN is rejected instead of being parsed as a
                    // single output, so only one syntax is ever accepted.
                    throw Syntax("OUTPUT declarations must use multi-line format: place RETURN on its own line, then declare each output on a separate indented line (OUTPUT <name>). Comma-separated 'RETURN OUTPUT a, b, c' is not supported.");
                }
                
                // Parse OUTPUT declarations (one per line)
                while (CurrentToken != null && CurrentToken.Type == TokenType.OUTPUT)
                {
                    ConsumeToken();
                    if (CurrentToken == null || CurrentToken.Type != TokenType.IDENTIFIER)
                    {
                        throw Syntax($"Expected output variable name after OUTPUT.");
                    }
                    string paramName = CurrentToken.Value;
                    ConsumeToken();
                    
                    // Output names are appended in order and duplicates are not filtered.
                    action.Outputs.Add(paramName);
                    
                    // Single output per RETURN line. Multiple outputs are expressed by
                    // declaring each on its own indented OUTPUT line (multi-line format).
                    if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                    {
                        throw Syntax("Only one output variable is allowed per OUTPUT line. Declare additional outputs on separate OUTPUT lines.");
                    }
                }
                
                // DEDENT after multi-line RETURN + INDENT
                if (hasIndentAfterReturn && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
                {
                    ConsumeToken();
                }
            }

            // Parse optional DESCRIPTION after RETURN/DEDENT
            if (CurrentToken != null && CurrentToken.Type == TokenType.DESCRIPTION)
            {
                ConsumeToken();
                ExpectToken(TokenType.STRING);
                // The DESCRIPTION value is stored without Trim('"'), unlike the topic and name
                // strings, so it keeps whatever text the token holds.
                action.Description = CurrentToken.Value;
                ConsumeToken();
            }

            // Handle DEDENT after DESCRIPTION/RETURN
            if (CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
            {
                // Consumes the DEDENT that closes the action after the DO block's own DEDENT. At
                // most one is taken here.
                ConsumeToken();
            }
            
            if (action.Body == null || action.Body.Count == 0)
            {
                // The error text warns that bad syntax may have been skipped, because a body can
                // end up empty when no statement produced a node.
                throw Syntax($"Action '{actionName}' has an empty body. Actions must contain at least one statement in the DO block. Please check your LOT syntax - invalid syntax may have been ignored by the parser.");
            }
            
            return action;
        }

        /// <summary>
        /// Parses statements until DEDENT, RETURN, DESCRIPTION or end of input, and leaves that
        /// stopping token unconsumed. Null results from validation-mode recovery are dropped, so
        /// the list holds only parsed nodes.
        /// </summary>
        private List<ASTNode> ParseStatementsBlockUntilReturn()
        {
            var statements = new List<ASTNode>();

            while (CurrentToken != null && 
                   CurrentToken.Type != TokenType.DEDENT && 
                   CurrentToken.Type != TokenType.RETURN &&
                   CurrentToken.Type != TokenType.DESCRIPTION)
            {
                var childStmt = ParseSingleStatement();
                if (childStmt != null)
                {
                    statements.Add(childStmt);
                }

                // Stop at the end of the block or at RETURN
                if (CurrentToken?.Type == TokenType.DEDENT)
                {
                    break;
                }
                if(CurrentToken?.Type == TokenType.RETURN)
                {
                    break;
                }
            }

            return statements;
        }

        // Statement-level entry point. Records the source line on every node it
        // returns (so runtime exceptions can be traced back to the source statement)
        // and, in validation mode, wraps the core body with error recovery.
        public ASTNode? ParseSingleStatement()
        {
            // The line is taken before parsing, so it is the line of the statement's first token.
            // Nodes that already set a line keep it.
            int line = CurrentToken?.Line ?? 0;
            var node = ParseSingleStatementTracked();
            if (node != null && node.SourceLine == 0)
            {
                node.SourceLine = line;
            }

            return node;
        }

        // Validation-mode error recovery: a malformed statement aborts with a
        // LotSyntaxException, the parser skips forward to the next statement
        // boundary, and the caller's loop carries on — so every distinct error
        // in a definition gets reported, not just the first one.
        private ASTNode? ParseSingleStatementTracked()
        {
            // Outside validation mode, syntax errors propagate and parsing stops at the first one.
            if (!ValidationMode)
            {
                return ParseSingleStatementCore();
            }

            // Each statement starts with cascade suppression cleared.
            _suppressCascade = false;

            int startPosition = _position;
            try
            {
                return ParseSingleStatementCore();
            }
            catch (LotSyntaxException)
            {
                // Guarantee forward progress. When recovery fires twice at the same
                // position, the offending token is a block — a lone INDENT, or a
                // stray DEDENT that is really an unclosed inline expression. Syncing
                // would not move past it (a DEDENT IS a sync point), so skip it, or
                // the enclosing loop keeps re-parsing it.
                if (_position == _lastRecoveryPosition && CurrentToken != null)
                {
                    ConsumeToken();
                }
                // Remembered so that a second failure at the same spot can be detected by the
                // check above.
                _lastRecoveryPosition = _position;

                // If the stream is already at a sync token, the next statement begins there, so no
                // skipping is done.
                if (CurrentToken != null && !IsRecoverySync(CurrentToken.Type))
                {
                    SynchronizeStatement();
                }
                // Safety net for any shape SynchronizeStatement still stalls on: never
                // return having made no progress (returning null would loop forever).
                if (_position == startPosition && CurrentToken != null)
                {
                    ConsumeToken();
                }
                // Null means the statement was discarded. Callers must tolerate null, as
                // ParseStatementsBlockUntilReturn does.
                return null;
            }
        }

        /// <summary>
        /// Dispatches on the first token of a statement. CurrentToken must not be null. Unlike
        /// ParseChildStatement, this method has no TRIGGER in its expected-token list, so its error
        /// messages differ.
        /// </summary>
        private ASTNode? ParseSingleStatementCore()
        {
            switch (CurrentToken.Type)
            {
                case TokenType.TRIGGER:
                    return ParseTriggerStatement();
                case TokenType.LOOP:
                    return ParseRepeatUntil();
                case TokenType.ALLOW:
                case TokenType.DENY:
                    return ParseAllowDenyStatement();
                case TokenType.PUBLISH:
                    // PUBLISH is passed true and the legacy KEEP form is passed false. The flag
                    // value is what the called method receives.
                    return ParsePublishStatement(true); // retain = true
                case TokenType.KEEP:
                    // Check if next token is ENV (new syntax: KEEP ENV "VAR" TO value)
                    // Otherwise, treat as KEEP topic (old syntax: KEEP topic = value)
                    if (_position + 1 < _tokens.Count && (_tokens[_position + 1].Type == TokenType.ENV || _tokens[_position + 1].Type == TokenType.SECRET))
                    {
                        return ParseEnvSetStatement();
                    }
                    // Old syntax: treat as PUBLISH with retain
                    return ParsePublishStatement(false); // retain = false
                case TokenType.DELETE:
                    // Check if next token is ENV (DELETE ENV "VAR")
                    if (_position + 1 < _tokens.Count && (_tokens[_position + 1].Type == TokenType.ENV || _tokens[_position + 1].Type == TokenType.SECRET))
                    {
                        return ParseEnvDeleteStatement();
                    }
                    // If not DELETE ENV/SECRET, this is an error - DELETE alone isn't valid statement
                    ExpectToken(TokenType.ALLOW, TokenType.DENY, TokenType.PUBLISH, TokenType.IF, TokenType.KEEP, TokenType.SET, TokenType.LOOP, TokenType.CALL, TokenType.INVOKE);
                    throw Syntax($"Unexpected token {CurrentToken.Type} (DELETE must be followed by ENV or SECRET)");
                case TokenType.SET:
                    return ParseAssignment();
                case TokenType.IF:
                    return ParseIfStatement(false);
                case TokenType.CALL:
                case TokenType.INVOKE:
                    return ParseCallStatement();
                default:
                    ExpectToken(TokenType.ALLOW, TokenType.DENY, TokenType.PUBLISH, TokenType.IF, TokenType.KEEP, TokenType.SET, TokenType.LOOP, TokenType.CALL, TokenType.INVOKE, TokenType.DELETE);
                    throw Syntax($"Unexpected token {CurrentToken.Type} while parsing a statement");
            }
        }

        /// <summary>
        /// Parses an INDENT ... DEDENT block into a list and consumes both tokens. This path has no
        /// validation-mode recovery, because ParseChildStatement does not catch errors. Running out
        /// of tokens before DEDENT throws instead of returning a partial block.
        /// </summary>
        public List<ASTNode> ParseBlock()
        {
            var statements = new List<ASTNode>();

            ExpectToken(TokenType.INDENT);
            ConsumeToken();
            // Loop until DEDENT
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                var childStmt = ParseChildStatement();
                statements.Add(childStmt);
            }
            if (CurrentToken == null)
            {
                throw Syntax("Unexpected end of tokens. Expected DEDENT.");
            }
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();

            return statements;
        }

        /// <summary>
        /// The same dispatch as ParseSingleStatementCore, but without source-line tracking or
        /// recovery. It never returns null, so ParseBlock can add its results directly.
        /// </summary>
        public ASTNode ParseChildStatement()
        {
            TokenType tokenType = CurrentToken.Type;


            switch (tokenType)
            {
                case TokenType.TRIGGER:
                    return ParseTriggerStatement();
                case TokenType.LOOP:
                    return ParseRepeatUntil();
                case TokenType.ALLOW:
                case TokenType.DENY:
                    return ParseAllowDenyStatement();
                case TokenType.PUBLISH:
                    return ParsePublishStatement(true); // retain = true
                case TokenType.KEEP:
                    // Check if next token is ENV (new syntax: KEEP ENV "VAR" TO value)
                    // Otherwise, treat as KEEP topic (old syntax: KEEP topic = value, compiles to PUBLISH with retain)
                    if (_position + 1 < _tokens.Count && (_tokens[_position + 1].Type == TokenType.ENV || _tokens[_position + 1].Type == TokenType.SECRET))
                    {
                        return ParseEnvSetStatement();
                    }
                    // Old syntax: treat as PUBLISH with retain
                    return ParsePublishStatement(false); // retain = false
                case TokenType.DELETE:
                    // Check if next token is ENV (DELETE ENV "VAR")
                    if (_position + 1 < _tokens.Count && (_tokens[_position + 1].Type == TokenType.ENV || _tokens[_position + 1].Type == TokenType.SECRET))
                    {
                        return ParseEnvDeleteStatement();
                    }
                    // If not DELETE ENV/SECRET, this is an error - DELETE alone isn't valid statement
                    throw Syntax("DELETE must be followed by ENV or SECRET, but found " + 
                        (_position + 1 < _tokens.Count ? _tokens[_position + 1].Type.ToString() : "end of input") + ".");
                case TokenType.IF:
                    return ParseIfStatement(false);
                case TokenType.SET:
                    return ParseAssignment();
                case TokenType.CALL:
                case TokenType.INVOKE:
                    return ParseCallStatement();
                default:
                    ExpectToken(TokenType.ALLOW, TokenType.DENY, TokenType.PUBLISH, TokenType.IF, TokenType.KEEP, TokenType.SET, TokenType.LOOP, TokenType.CALL, TokenType.INVOKE, TokenType.DELETE, TokenType.TRIGGER);
                    throw Syntax($"Unexpected token {CurrentToken.Type} while parsing a statement");
            }
        }

        
        /// <summary>
        /// Reads an optional MINUS followed by a NUMBER. For example, "- 10" returns -10.0. The
        /// invariant culture keeps "1.5" from being read as 15 under locales that use a comma
        /// decimal separator.
        /// </summary>
        private double ParseSignedTagNumber()
        {
            // Accept an optional leading unary minus so LOW/HIGH may be negative,
            // e.g. a temperature HIGH of -10.
            bool negative = CurrentToken?.Type == TokenType.MINUS;
            if (negative)
            {
                ConsumeToken();
            }
            double value = double.Parse(ExpectToken(TokenType.NUMBER).Value, System.Globalization.CultureInfo.InvariantCulture);
            ConsumeToken();
            return negative ? -value : value;
        }

        /// <summary>
        /// TRIGGER "route" TO data FOR mapping. A bare identifier or string is kept as a literal
        /// token. Anything else is parsed as an expression. The route string is stored untrimmed.
        /// </summary>
        public TriggerStatement ParseTriggerStatement()
        {
            ConsumeToken();
            ExpectToken(TokenType.STRING);
            string targetRoute = CurrentToken.Value;
            ConsumeToken();

            ExpectToken(TokenType.TO);
            ConsumeToken();

            ASTNode dataExpr;
            if (CurrentToken.Type == TokenType.IDENTIFIER || CurrentToken.Type == TokenType.STRING)
            {
                var t = CurrentToken;
                ConsumeToken();
                dataExpr = new LiteralExpression { Value = t };
            }
            else
            {
                dataExpr = ParseExpression();
            }

            ExpectToken(TokenType.FOR);
            ConsumeToken();

            ASTNode mappingExpr;
            if (CurrentToken.Type == TokenType.IDENTIFIER || CurrentToken.Type == TokenType.STRING)
            {
                var t = CurrentToken;
                ConsumeToken();
                mappingExpr = new LiteralExpression { Value = t };
            }
            else
            {
                mappingExpr = ParseExpression();
            }

            return new TriggerStatement
            {
                TargetRoute = targetRoute,
                Mapping = mappingExpr,
                Data = dataExpr
            };
        }

        /// <summary>
        /// The statement takes no operands. Only the keyword decides allow or deny, and no
        /// condition is attached here.
        /// </summary>
        public ASTNode ParseAllowDenyStatement()
        {
            var type = CurrentToken;

            ConsumeToken();

            return new AllowDenyStatement { IsAllow = type.Type == TokenType.ALLOW };
        }

        // KEEP ENV "VAR" TO value  →  Set environment variable
        // KEEP SECRET "PASSWORD" TO value  →  Set encrypted environment secret
        private ASTNode ParseEnvSetStatement()
        {
            ConsumeToken(); // consume 'KEEP'
            ExpectToken(TokenType.ENV, TokenType.SECRET);
            bool isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken(); // consume 'ENV' or 'SECRET'
            ExpectToken(TokenType.STRING);
            // The name has its quotes stripped. The value is any expression, so string literals,
            // variables and computed values are all accepted.
            string varName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            ExpectToken(TokenType.TO);
            ConsumeToken();

            ASTNode valueExpr = ParseExpression();

            return new EnvSetStatement
            {
                VarName = varName,
                ValueExpression = valueExpr,
                IsSecret = isSecret
            };
        }

        // DELETE ENV "VAR"  →  Delete environment variable
        // DELETE SECRET "PASSWORD"  →  Delete encrypted environment secret
        private ASTNode ParseEnvDeleteStatement()
        {
            ConsumeToken(); // consume 'DELETE'
            ExpectToken(TokenType.ENV, TokenType.SECRET);
            bool isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken(); // consume 'ENV' or 'SECRET'
            ExpectToken(TokenType.STRING);
            string varName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            return new EnvDeleteStatement
            {
                VarName = varName,
                IsSecret = isSecret
            };
        }

        // ENV "VAR"  →  Get environment variable (used as expression)
        // SECRET "VAR"  →  Get encrypted environment secret (used as expression)
        private ASTNode ParseEnvGetExpression()
        {
            // The caller must already have checked that the current token is ENV or SECRET.
            // Anything other than SECRET is treated as ENV.
            bool isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken(); // consume 'ENV' or 'SECRET'
            
            ExpectToken(TokenType.STRING);
            string varName = CurrentToken.Value.Trim('"');
            ConsumeToken();
            
            return new EnvGetExpression
            {
                VarName = varName,
                IsSecret = isSecret
            };
        }

        // CALL PYTHON "ScriptName.FunctionName" [WITH arg1, arg2, ...]
        // CALL MCP "RouteName.ToolName" WITH arg1 = value1, arg2 = value2, ...
        // CALL LLM "RouteName.Method" WITH arg1 = value1, ...
        // CALL AGENT "RouteName.Method" WITH arg1 = value1, ...
        public ASTNode ParseCallStatement()
        {
            // This consumes either CALL or INVOKE, since both dispatch here. The keyword that
            // follows is what chooses the parser.
            ConsumeToken(); // consume 'CALL'
            
            // Check what follows CALL
            if (CurrentToken.Type == TokenType.PYTHON)
            {
                return ParseCallPythonStatement();
            }
            else if (CurrentToken.Type == TokenType.MCP)
            {
                return ParseCallMcpToolStatement();
            }
            else if (CurrentToken.Type == TokenType.LLM)
            {
                return ParseCallLlmStatement();
            }
            else if (CurrentToken.Type == TokenType.AGENT)
            {
                return ParseCallAgentStatement();
            }
            else if (CurrentToken.Type == TokenType.ACTION)
            {
                return ParseCallActionStatement();
            }
            else
            {
                throw Syntax($"Expected PYTHON, MCP, LLM, AGENT, or ACTION after CALL/INVOKE, but found {CurrentToken.Type}");
            }
        }
        
        public CallActionStatement ParseCallActionStatement()
        {
            // Re-checks ACTION even though ParseCallStatement already matched it, so the method
            // also works when called directly.
            ExpectToken(TokenType.ACTION); // consume 'ACTION'
            ConsumeToken();
            
            // Accept either a string literal ("action_name") or identifier (action_name) as the action name
            string actionName;
            if (CurrentToken.Type == TokenType.STRING)
            {
                actionName = CurrentToken.Value.Trim('"');
                ConsumeToken();
            }
            else
            {
                // Identifier (action name without quotes)
                ExpectToken(TokenType.IDENTIFIER);
                actionName = CurrentToken.Value;
                ConsumeToken();
            }
            
            var action = new CallActionStatement
            {
                ActionName = actionName
            };
            
            // Check for multi-line body with INDENT
            bool hasMultiLineBody = false;
            // The INDENT here opens an optional block. Its closing DEDENT is consumed only at the
            // end, once WITH and RETURN have been handled.
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken(); // consume INDENT
                hasMultiLineBody = true;
            }
            
            // Parse WITH clause: "WITH input1 = value1, input2 = value2"
            if (CurrentToken != null && CurrentToken.Type == TokenType.TO)
            {
                ConsumeToken(); // consume TO
                
                // Check for INDENT after TO (for multi-line format)
                bool hasIndentAfterTo = false;
                if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
                {
                    ConsumeToken(); // consume INDENT
                    hasIndentAfterTo = true;
                }
                
                // Parse input/value pairs: input1 = value1, input2 = value2 (no quotes on parameter names)
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.RETURN)
                {
                    // Parse parameter name (identifier) - NO quotes
                    ExpectToken(TokenType.IDENTIFIER);
                    string paramName = CurrentToken.Value;
                    ConsumeToken();
                    
                    // Expect '='
                    ExpectToken(TokenType.EQUALS);
                    ConsumeToken();
                    
                    // Parse value after '=' (expression) - can be string literal, identifier, or complex expression
                    // Supports: "value", variable, (a + b), ROUND(...), etc.
                    ASTNode valueExpr = ParseExpression();
                    
                    action.Arguments[paramName] = valueExpr;
                    
                    // Check for comma (multiple input/value pairs)
                    if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                    {
                        ConsumeToken();
                        continue;
                    }
                    
                    // No comma: end of WITH clause
                    break;
                }
                
                // DEDENT after WITH if multi-line with INDENT
                if (hasIndentAfterTo && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
                {
                    ConsumeToken();
                }
            }
            
            // Check for RETURN clause (on the call) - can be multi-line with INDENT
            if (CurrentToken != null && CurrentToken.Type == TokenType.RETURN)
            {
                ConsumeToken();
                
                // Check for INDENT after RETURN (multi-line format)
                bool hasIndentAfterReturn = false;
                if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
                {
                    ConsumeToken(); // consume INDENT
                    hasIndentAfterReturn = true;
                }
                
                // Parse return variables (supports both inline: RETURN var1, var2 and multi-line with comma)
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    ExpectToken(TokenType.IDENTIFIER);
                    string varName = CurrentToken.Value;
                    ConsumeToken();
                    
                    action.ReturnVariables.Add(varName);
                    
                    // Check for comma (inline or multi-line)
                    if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                    {
                        ConsumeToken();
                        continue;
                    }
                    
                    // No comma: end of RETURN clause
                    break;
                }
                
                // DEDENT after RETURN if multi-line with INDENT
                if (hasIndentAfterReturn && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
                {
                    ConsumeToken();
                }
            }
            
            // DEDENT at END of multi-line body (MUST be consumed)
            if (hasMultiLineBody && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
            {
                ConsumeToken();
            }
            
            return action;
        }

        /// <summary>
        /// Parses CALL PYTHON. The path string must split into exactly two dot-separated parts, so
        /// "a.b.c" and "ab" are both rejected. WITH takes positional arguments inside parentheses.
        /// An empty "()" gives zero arguments.
        /// </summary>
        public CallPythonStatement ParseCallPythonStatement()
        {
            ExpectToken(TokenType.PYTHON); // consume 'PYTHON'
            ConsumeToken();
            
            // Parse "ScriptName.FunctionName"
            ExpectToken(TokenType.STRING);
            string funcPath = CurrentToken.Value.Trim('"');
            ConsumeToken();
            
            var parts = funcPath.Split('.');
            if (parts.Length != 2)
            {
                throw Syntax("Invalid Python function call format. Expected: 'ScriptName.FunctionName'");
            }
            
            var statement = new CallPythonStatement
            {
                ScriptName = parts[0],
                FunctionName = parts[1]
            };
            
            // Check for multi-line body with INDENT
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken(); // consume INDENT
                
                // Parse WITH, RETURN lines until DEDENT
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    // WITH and RETURN lines may come in any order and may repeat. A later RETURN
                    // replaces the earlier ReturnVariable.
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        
                        // Parse parameters: WITH (arg1, arg2, ...)
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        
                        // Parse comma-separated expressions
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN)
                        {
                            while (true)
                            {
                                var expr = ParseExpression();
                                statement.Arguments.Add(expr);
                                
                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                                {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN)
                    {
                        ConsumeToken();
                        
                        // Expect TO
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        
                        // Expect {varname}
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        // Runs between the braces so the variable name is in identifier form
                        // before ExpectToken(IDENTIFIER) checks it.
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        statement.ReturnVariable = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL PYTHON block. Expected WITH or RETURN.");
                    }
                }
                
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            
            return statement;
        }
        
        /// <summary>
        /// The same layout as CALL PYTHON, but the arguments are name = value pairs stored by name,
        /// and a repeated name overwrites the earlier one.
        /// </summary>
        public CallMcpToolStatement ParseCallMcpToolStatement()
        {
            ExpectToken(TokenType.MCP); // consume 'MCP'
            ConsumeToken();
            
            // Parse "RouteName.ToolName"
            ExpectToken(TokenType.STRING);
            string funcPath = CurrentToken.Value.Trim('"');
            ConsumeToken();
            
            var parts = funcPath.Split('.');
            if (parts.Length != 2)
            {
                throw Syntax("Invalid MCP tool call format. Expected: 'RouteName.ToolName'");
            }
            
            var statement = new CallMcpToolStatement
            {
                RouteName = parts[0],
                ToolName = parts[1]
            };
            
            // Check for multi-line body with INDENT
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken(); // consume INDENT
                
                // Parse WITH, RETURN lines until DEDENT
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        
                        // Parse parameters: WITH (arg1 = value1, arg2 = value2)
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        
                        // Parse comma-separated key = value pairs
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN)
                        {
                            while (true)
                            {
                                ExpectToken(TokenType.IDENTIFIER);
                                string paramName = CurrentToken.Value;
                                ConsumeToken();
                                
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                
                                // Parse value expression (string literal, variable, or expression)
                                var expr = ParseExpression();
                                statement.Arguments[paramName] = expr;
                                
                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                                {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN)
                    {
                        ConsumeToken();
                        
                        // Expect TO
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        
                        // Expect {varname}
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        statement.ReturnVariable = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL MCP block. Expected WITH or RETURN.");
                    }
                }
                
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            
            return statement;
        }

        // CALL LLM "RouteName.Method" WITH arg1 = value1, arg2 = value2
        public CallLlmStatement ParseCallLlmStatement()
        {
            ExpectToken(TokenType.LLM); // consume 'LLM'
            ConsumeToken();
            
            // Parse "RouteName.Method"
            ExpectToken(TokenType.STRING);
            string funcPath = CurrentToken.Value.Trim('"');
            ConsumeToken();
            
            var parts = funcPath.Split('.');
            if (parts.Length != 2)
            {
                throw Syntax("Invalid LLM call format. Expected: 'RouteName.Method' (e.g., 'MyAI.generate')");
            }
            
            var statement = new CallLlmStatement
            {
                RouteName = parts[0],
                Method = parts[1]
            };
            
            // Check for multi-line body with INDENT
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken(); // consume INDENT
                
                // Parse WITH, RETURN lines until DEDENT
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        
                        // Parse parameters: WITH (arg1 = value1, arg2 = value2)
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        
                        // Parse comma-separated key = value pairs
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN)
                        {
                            while (true)
                            {
                                ExpectToken(TokenType.IDENTIFIER);
                                string paramName = CurrentToken.Value;
                                ConsumeToken();
                                
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                
                                // Parse value expression
                                var expr = ParseExpression();
                                statement.Arguments[paramName] = expr;
                                
                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                                {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN)
                    {
                        ConsumeToken();
                        
                        // Expect TO
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        
                        // Expect {varname}
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        statement.ReturnVariable = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL LLM block. Expected WITH or RETURN.");
                    }
                }
                
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            
            return statement;
        }

        // CALL AGENT "RouteName.Method" WITH arg1 = value1, arg2 = value2
        // INVOKE AGENT "RouteName.Method" (same as CALL AGENT)
        public CallAgentStatement ParseCallAgentStatement()
        {
            ExpectToken(TokenType.AGENT); // consume 'AGENT'
            ConsumeToken();
            
            // Parse "RouteName.Method"
            ExpectToken(TokenType.STRING);
            string funcPath = CurrentToken.Value.Trim('"');
            ConsumeToken();
            
            var parts = funcPath.Split('.');
            if (parts.Length != 2)
            {
                throw Syntax("Invalid AGENT call format. Expected: 'RouteName.Method' (e.g., 'MyAgent.execute')");
            }
            
            var statement = new CallAgentStatement
            {
                RouteName = parts[0],
                Method = parts[1]
            };
            
            // Check for multi-line body with INDENT
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken(); // consume INDENT
                
                // Parse WITH, RETURN lines until DEDENT
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        
                        // Parse parameters: WITH (arg1 = value1, arg2 = value2)
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        
                        // Parse comma-separated key = value pairs
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN)
                        {
                            while (true)
                            {
                                ExpectToken(TokenType.IDENTIFIER);
                                string paramName = CurrentToken.Value;
                                ConsumeToken();
                                
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                
                                // Parse value expression
                                var expr = ParseExpression();
                                statement.Arguments[paramName] = expr;
                                
                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                                {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN)
                    {
                        ConsumeToken();
                        
                        // Expect TO
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        
                        // Expect {varname}
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        NormalizeBracedVariableName();
                        ExpectToken(TokenType.IDENTIFIER);
                        statement.ReturnVariable = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Unexpected token '{CurrentToken.Type}' inside CALL/INVOKE AGENT block. Expected WITH or RETURN.");
                    }
                }
                
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            
            return statement;
        }

        /// <summary>
        /// Parses LOOP, an optional body, UNTIL and a condition, and returns a RepeatExpression.
        /// Without an INDENT the body is empty and UNTIL must follow directly.
        /// </summary>
        public ASTNode ParseRepeatUntil()
        {
            ConsumeToken(); // consume 'repeat'
            var innerStatements = new List<ASTNode>();



            ASTNode condition;

            if (CurrentToken.Type == TokenType.INDENT)
            {
                // Keeps parsing indented blocks until UNTIL, so several blocks in a row are
                // concatenated into one body. A missing UNTIL leads to ParseBlock failing at the
                // end of input.
                while (CurrentToken != null && CurrentToken.Type != TokenType.UNTIL)
                {
                    var block = ParseBlock();
                    if(block != null)
                    {
                        foreach ( var stmt in block)
                        {
                            innerStatements.Add(stmt);
                        }
                    }

                }
            }

           
            ExpectToken(TokenType.UNTIL); // consume 'until'
            ConsumeToken();
            condition = ParseExpression();

            // One optional DEDENT after the condition is consumed, for layouts where UNTIL closes
            // an indented line.
            if (CurrentToken.Type == TokenType.DEDENT)
            {
                ConsumeToken();
            }

            return new RepeatExpression(condition, innerStatements);
        }
    }
}
