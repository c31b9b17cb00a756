/*
 * Parses LOT action definitions and individual statements into AST nodes, and checks the shape of
 * PublishPayload rule bodies. The rule checks work as a pair: the walk methods enforce where
 * ALLOW, DENY, PUBLISH/KEEP TOPIC and CALL may appear and note which payload models a rule tests,
 * and a second pass rejects payload conditions in rules of any other operation.
 * ParseActionDefinition reads the action header, DO body, RETURN/OUTPUT block, description and ON
 * ERROR handler, calling the statement dispatchers for every body. State shared across methods
 * (_position, _tryCatchAllowed, _inOnErrorHandler, _actionLocals, _currentEntityName) is saved and
 * restored around nested bodies so that a throwing parse leaves the outer context intact. In
 * validation mode, ParseSingleStatement records a failing statement, resynchronises and returns
 * null, so every block loop skips null results.
 */
using TalroTix.LOT.Validation;
using TalroTix.Rules;
using LiteDB;
using MQTTnet;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Web;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Scans one statement list in order and gives IF statements to WalkPublishPayloadIf. The
        /// first DENY takes every later statement as its handler, so each of them must be a
        /// PublishStatement. ALLOW must be the last statement. Statements not matched by the
        /// switch, such as SET, pass without a check. For example, [IF …, DENY, PUBLISH TOPIC "t"]
        /// produces a handler of one PUBLISH.
        /// </summary>
        private void WalkPublishPayloadBlock(List<ASTNode> statements, List<string> models,
            ref List<PublishStatement> firstHandler, ref bool readsPayload)
        {
            for (var i = 0; i < statements.Count; i++)
            {
                var st = statements[i];
                switch (st)
                {
                    case IfStatement nested:
                        WalkPublishPayloadIf(nested, models, ref firstHandler, ref readsPayload);
                        break;
                    // Every remaining statement of this block belongs to the deny handler.
                    // Returning afterwards means the outer loop never sees those statements
                    // through the switch.
                    case AllowDenyStatement { IsAllow: false }:
                    {
                        var handler = new List<PublishStatement>();
                        for (var j = i + 1; j < statements.Count; j++)
                        {
                            if (statements[j] is not PublishStatement p)
                                throw Syntax("FOR PublishPayload deny handler allows only PUBLISH TOPIC and KEEP TOPIC.");
                            CheckPublishPayloadHandlerStatement(p);
                            handler.Add(p);
                        }
                        // Only the first handler found in walk order is kept. A DENY met later in
                        // another branch is still checked but does not replace it.
                        firstHandler ??= handler;
                        return;
                    }
                    // ALLOW ends the block, so anything after it is rejected here rather than
                    // being silently ignored.
                    case AllowDenyStatement { IsAllow: true }:
                        if (i + 1 < statements.Count)
                            throw Syntax("FOR PublishPayload allows no statements after ALLOW; only DENY may be followed by PUBLISH TOPIC / KEEP TOPIC.");
                        return;
                    case CallPythonStatement:
                    case CallMcpToolStatement:
                    case CallLlmStatement:
                    case CallAgentStatement:
                    case CallActionStatement:
                        throw Syntax("FOR PublishPayload does not allow CALL / INVOKE in the rule body.");
                    // A PUBLISH reaches this case only when no DENY came before it in the same
                    // block, because the DENY case consumes every PUBLISH that follows it.
                    case PublishStatement:
                        throw Syntax("FOR PublishPayload allows PUBLISH TOPIC / KEEP TOPIC only after DENY.");
                }
            }
        }

        /// <summary>
        /// Visits the condition first, then the true body, then the ELSE IF chain recursively, then
        /// the false body. This order decides which DENY handler is stored first in firstHandler.
        /// Null bodies are treated as empty lists.
        /// </summary>
        private void WalkPublishPayloadIf(IfStatement ifStmt, List<string> models,
            ref List<PublishStatement> firstHandler, ref bool readsPayload)
        {
            CollectPayloadPredicates(ifStmt.Condition, models, ref readsPayload);
            WalkPublishPayloadBlock(ifStmt.TrueBody ?? new List<ASTNode>(), models, ref firstHandler, ref readsPayload);
            if (ifStmt.ElseIfStatement != null)
                WalkPublishPayloadIf(ifStmt.ElseIfStatement, models, ref firstHandler, ref readsPayload);
            WalkPublishPayloadBlock(ifStmt.FalseBody ?? new List<ASTNode>(), models, ref firstHandler, ref readsPayload);
        }

        /// <summary>
        /// Rejects three things in a deny-handler publish: PUBLISH MODEL, any transformation, and a
        /// literal $SYS topic. Only a topic that is a string literal is checked against IsSysTopic,
        /// after its surrounding quotes are trimmed, so a topic built from an expression passes
        /// this check.
        /// </summary>
        private void CheckPublishPayloadHandlerStatement(PublishStatement pub)
        {
            if (pub.IsModelPublish)
                throw Syntax("FOR PublishPayload deny handler cannot PUBLISH MODEL; use PUBLISH TOPIC or KEEP TOPIC.");
            if (pub.Transformations is { Count: > 0 })
                throw Syntax("FOR PublishPayload deny handler does not support transformations on PUBLISH / KEEP.");
            if (pub.Topic is LiteralExpression lit && lit.Value?.Type == TokenType.STRING &&
                TalroTix.Rules.PublishPayloadGate.IsSysTopic(lit.Value.Value?.Trim('"')))
                throw Syntax($"FOR PublishPayload deny handler cannot publish to $SYS (got {lit.Value.Value}).", lit.Value, "LOT1001");
        }

        /// <summary>
        /// Walks an expression tree and sets readsPayload when any PAYLOAD or PAYLOAD IS node
        /// appears. A PAYLOAD IS model name is added to models only once, using ordinary string
        /// equality, and empty names are skipped. JSON key and member nodes descend only into their
        /// source and path nodes. Every other node descends through GetChildren. A null node adds
        /// nothing.
        /// </summary>
        private static void CollectPayloadPredicates(ASTNode node, List<string> models, ref bool readsPayload)
        {
            if (node == null) return;
            switch (node)
            {
                case PayloadIsModelExpression pim:
                    readsPayload = true;
                    if (!string.IsNullOrEmpty(pim.ModelName) && !models.Contains(pim.ModelName))
                        models.Add(pim.ModelName);
                    break;
                case PayloadExpression:
                    readsPayload = true;
                    break;
                case JsonKeyExpression jk:
                    CollectPayloadPredicates(jk.Source, models, ref readsPayload);
                    CollectPayloadPredicates(jk.JsonPathNode, models, ref readsPayload);
                    break;
                case JsonMemberExpression jm:
                    CollectPayloadPredicates(jm.Source, models, ref readsPayload);
                    break;
                default:
                    foreach (var child in node.GetChildren())
                        CollectPayloadPredicates(child, models, ref readsPayload);
                    break;
            }
        }

        /// <summary>
        /// Checks only the conditions of top-level IF statements and of IFs nested directly in
        /// their bodies, through CollectIfConditions. The model names gathered on the way are
        /// thrown away, because only the flag matters here. Any payload condition found makes the
        /// rule fail, and the message names the rule's operation.
        /// </summary>
        private void RejectPayloadPredicatesOutsidePublishPayload(RuleProvider rule)
        {
            var foundPayload = false;
            var tmpModels = new List<string>();
            foreach (var st in rule.Statements ?? new List<ASTNode>())
            {
                if (st is IfStatement ifStmt)
                    CollectIfConditions(ifStmt, tmpModels, ref foundPayload);
            }
            if (foundPayload)
                throw Syntax($"PAYLOAD conditions (GET JSON … IN PAYLOAD, PAYLOAD IS) are only valid in a DEFINE RULE … FOR PublishPayload rule (this rule is FOR {rule.Operation}).");
        }

        /// <summary>
        /// Follows the same branch order as WalkPublishPayloadIf but checks no statements. It
        /// descends only into statements that are themselves IfStatement, so conditions inside
        /// loops or other compound statements are not visited.
        /// </summary>
        private static void CollectIfConditions(IfStatement ifStmt, List<string> models, ref bool readsPayload)
        {
            CollectPayloadPredicates(ifStmt.Condition, models, ref readsPayload);
            foreach (var st in ifStmt.TrueBody ?? new List<ASTNode>())
                if (st is IfStatement nested)
                    CollectIfConditions(nested, models, ref readsPayload);
            if (ifStmt.ElseIfStatement != null)
                CollectIfConditions(ifStmt.ElseIfStatement, models, ref readsPayload);
            foreach (var st in ifStmt.FalseBody ?? new List<ASTNode>())
                if (st is IfStatement nested)
                    CollectIfConditions(nested, models, ref readsPayload);
        }

        /// <summary>
        /// Non-fatal lint diagnostics (always collected, reported via BCL ParseWarnings / syntax validate).
        /// Surfaced in ValidationMode too. Severity "warning".
        /// </summary>
        private void EmitRuleWarning(string code, string message)
        {
            var d = new LotDiagnostic
            {
                Severity = "warning",
                Stage = "lint",
                Code = code,
                Message = message,
                EntityType = "Rule",
                EntityName = _currentEntityName,
                Line = 1,
                Column = 1,
            };
            // Every warning goes into ParseWarnings. In validation mode a copy also goes into
            // ValidationDiagnostics, but only until that list holds MaxValidationDiagnostics
            // entries.
            ParseWarnings.Add(d);
            if (ValidationMode && ValidationDiagnostics.Count < MaxValidationDiagnostics)
                ValidationDiagnostics.Add(d);
        }

        /// <summary>
        /// Accepts an identifier, or the CONNECT, SUBSCRIBE or PUBLISH keyword tokens, as the scope
        /// name. Any other token type goes through ExpectToken(IDENTIFIER). The text is trimmed,
        /// mapped through RuleOperationAliases, then matched case-insensitively against
        /// OperationType. The token is consumed only after a match succeeds.
        /// </summary>
        private OperationType ParseRuleOperation()
        {
            var tok = CurrentToken ?? throw Syntax("Expected an operation scope after FOR in the rule definition.");
            if (tok.Type != TokenType.IDENTIFIER && tok.Type != TokenType.CONNECT && tok.Type != TokenType.SUBSCRIBE && tok.Type != TokenType.PUBLISH)
                ExpectToken(TokenType.IDENTIFIER);

            // A null token value becomes an empty string, which no alias or enum name is expected
            // to match, so it ends in the unknown-scope error.
            var raw = (tok.Value ?? string.Empty).Trim();
            if (RuleOperationAliases.TryGetValue(raw, out var canonicalName))
                raw = canonicalName;
            if (!Enum.TryParse<OperationType>(raw, ignoreCase: true, out var op))
                throw Syntax($"Unknown rule operation scope '{raw}'.");
            ConsumeToken();
            return op;
        }

        /// <summary>
        /// Reads statements until a DEDENT or the end of input and leaves the DEDENT for the
        /// caller. Null results from validation-mode recovery are dropped.
        /// </summary>
        private List<ASTNode> ParseRuleStatementsBlock()
        {
            var block = new List<ASTNode>();
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                var st = ParseSingleStatement();
                if (st != null) block.Add(st);
            }
            return block;
        }

        /// <summary>
        /// Also stops at DESCRIPTION. A DEDENT that directly follows a parsed statement is consumed
        /// and the loop goes on with the next token. The loop therefore ends only at end of input,
        /// at a DESCRIPTION, or at a DEDENT that is current before a statement is parsed.
        /// </summary>
        public List<ASTNode> ParseStatementsBlock()
        {
            var block = new List<ASTNode>();
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.DESCRIPTION) //Block Level DEDENT check, will break out on block scope dedent
            {
                var parsedStatement = ParseSingleStatement();
                if (CurrentToken?.Type == TokenType.DEDENT)
                {
                    ConsumeToken();
                }
                if (parsedStatement != null)
                    block.Add(parsedStatement);
            }

            return block;
        }

        /// <summary>
        /// Top-level ACTION: INPUT* ON* DO INDENT stmts RETURN (OUTPUT id)*/error-handler/DEDENT.
        /// Leading INPUT lines = callable (single-trigger) action; leading ON lines = 1..n triggered clauses
        /// sharing a single DO body (when any clause is OnStart, the action's trigger type becomes OnStart).
        /// One top-level DO-INDENT-…-DEDENT per action; ON ERROR after
        /// RETURN/OUTPUT; at most one ON ERROR; DEDENT after RETURN/OUTPUT is optional.
        /// </summary>
        public ASTNode ParseActionDefinition(string originalCode)
        {
            // Header is DEFINE ACTION <name>, each token checked and consumed in turn.
            ExpectToken(TokenType.DEFINE);
            ConsumeToken();
            ExpectToken(TokenType.ACTION);
            ConsumeToken();

            var actionName = ExpectToken(TokenType.IDENTIFIER).Value;
            // Recorded before the body is parsed so that lint warnings and diagnostics raised
            // inside the action carry its name.
            _currentEntityName = actionName;
            ConsumeToken();

            ActionNode actionNode = new ActionNode
            {
                Name = actionName,
                OriginalCode = originalCode
            };

            // Locals are tracked per action. Clearing here keeps names declared in a previous
            // action from being visible in this one. INPUT names are added back through
            // DeclareLocal below.
            _actionLocals.Clear();

            if (CurrentToken == null)
                throw Syntax("Unexpected end of input after action name; expected INPUT, ON, DO or an indented body");

            if (CurrentToken.Type == TokenType.INPUT)
            {
                // INPUT … means the action is callable internally, so set this
                actionNode.IsCallable = true;
                // An action with INPUT lines is always of the CALLED trigger kind. ON clauses are
                // not read in this branch, so an action cannot mix INPUT and ON.
                actionNode.Trigger = triggerType.CALLED;

                while (CurrentToken != null && CurrentToken.Type == TokenType.INPUT)
                {
                    ConsumeToken(); // Consume INPUT
                    string inputName = ExpectToken(TokenType.IDENTIFIER).Value;
                    ConsumeToken(); // Consume identifier
                    ExpectToken(TokenType.TO);
                    ConsumeToken(); // Consume AS

                    if (CurrentToken == null)
                        throw Syntax("Unexpected end of input after AS in INPUT declaration; expected a type");

                    string inputType;
                    // Maps type keywords to stored names: STRING_TYPE to "STRING", INT_TYPE to
                    // "INT", both DOUBLE_TYPE and FLOAT_TYPE to "DOUBLE", BOOL_TYPE to "BOOL", and
                    // JSON_KEY to "JSON". An identifier is kept verbatim. For example, INPUT price
                    // with the TO token and FLOAT_TYPE is recorded as { price, "DOUBLE" }.
                    if (CurrentToken.Type == TokenType.STRING_TYPE)
                    {
                        inputType = "STRING";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.INT_TYPE)
                    {
                        inputType = "INT";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.DOUBLE_TYPE)
                    {
                        inputType = "DOUBLE";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.FLOAT_TYPE)
                    {
                        inputType = "DOUBLE";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.BOOL_TYPE)
                    {
                        inputType = "BOOL";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.JSON_KEY)
                    {
                        inputType = "JSON";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        inputType = CurrentToken.Value;
                        ConsumeToken();
                    }
                    else
                    {
                        throw Syntax($"Expected type after AS in INPUT declaration, but got {CurrentToken.Type}");
                    }

                    actionNode.Inputs.Add(new ActionParameter { Name = inputName, Type = inputType });
                    // Registers the input as a local variable, so later statements in the body can
                    // refer to it.
                    DeclareLocal(inputName);
                }
            }
            else if (CurrentToken.Type == TokenType.ON)
            {
                // Each clause's DedupKey must be unique under ordinal comparison, so two clauses
                // differing only in letter case are treated as different triggers.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                while (CurrentToken != null && CurrentToken.Type == TokenType.ON)
                {
                    // "ON ERROR" belongs after DO, not among the trigger clauses.
                    if (PeekToken() != null && PeekToken().Type == TokenType.ERROR)
                        throw Syntax("ON ERROR must appear after DO, not among trigger clauses");
                    // Before this call, an ON immediately followed by ERROR is rejected, because
                    // ON ERROR belongs after DO. Each ParseOneActionTrigger call consumes one full
                    // ON clause.
                    var clause = ParseOneActionTrigger();
                    var key = clause.DedupKey();
                    if (!seen.Add(key))
                        throw Syntax("Duplicate ON trigger on the same ACTION; each trigger clause must be unique");
                    actionNode.Triggers.Add(clause);
                }
                // The loop ran at least once, because the branch was entered on an ON token, so
                // Triggers[0] exists. The first clause supplies the action-level trigger fields
                // that are read without iterating Triggers.
                var primary = actionNode.Triggers[0];
                actionNode.Trigger = primary.Trigger;
                actionNode.TriggerType = primary.TriggerType;
                actionNode.Topic = primary.Topic;
                actionNode.TriggerCondition = primary.TriggerCondition;
                actionNode.CronTimeZone = primary.CronTimeZone;

                // Any ON START clause makes OnStart the action's trigger type.
                if (actionNode.Triggers.Any(t => t.TriggerType == ActionTriggerType.OnStart))
                {
                    // For example, ON TOPIC … followed by ON START keeps Topic from the first
                    // clause but sets the action's TriggerType to OnStart.
                    actionNode.TriggerType = ActionTriggerType.OnStart;
                }
            }
            else
            {
                // An action with neither INPUT nor ON is also CALLED, but IsCallable is left unset
                // here, unlike in the INPUT branch.
                actionNode.Trigger = triggerType.CALLED;
            }

            // The body must be DO followed by an INDENT token. Any other token fails in
            // ExpectToken before the body is read.
            ExpectToken(TokenType.DO);
            ConsumeToken();
            ExpectToken(TokenType.INDENT);
            ConsumeToken();

            // TRY is enabled only while the DO body is parsed. The finally block restores the
            // previous value even if the body throws, so ON ERROR and later definitions see the
            // outer setting.
            var savedTry = _tryCatchAllowed;
            _tryCatchAllowed = true;
            List<ASTNode> actionBodyStatements;
            try
            {
                // Stops without consuming at DEDENT, RETURN or DESCRIPTION, leaving those tokens
                // for the steps below.
                actionBodyStatements = ParseStatementsBlockUntilReturn();   // parse statements until we hit a return or dedent
            }
            finally
            {
                _tryCatchAllowed = savedTry;
            }

            actionNode.Body.AddRange(actionBodyStatements);

            if (CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
            {
                // Closes the DO body so that a RETURN written at the DO level can be recognised
                // next.
                ConsumeToken();
            }
            if (CurrentToken != null && CurrentToken.Type == TokenType.RETURN)
            {
                // A RETURN followed by an INDENT opens the multi-line OUTPUT block. A RETURN with
                // nothing indented after it declares no outputs.
                ConsumeToken();
                bool indented = false;
                if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
                {
                    ConsumeToken();
                    indented = true;
                }

                // OUTPUT on the same line as RETURN has no INDENT between them, so it is rejected.
                if (CurrentToken != null && CurrentToken.Type == TokenType.OUTPUT && !indented)
                    throw Syntax("OUTPUT declarations must use multi-line format: place RETURN on its own line, then declare each output on a separate indented line (OUTPUT <name>). Comma-separated 'RETURN OUTPUT a, b, c' is not supported.");

                // Multi-line: RETURN\n  OUTPUT Foo\n  OUTPUT Bar\n ...
                while (CurrentToken != null && CurrentToken.Type == TokenType.OUTPUT)
                {
                    // Each OUTPUT line takes exactly one identifier, which is appended to Outputs
                    // in source order.
                    ConsumeToken();
                    if (CurrentToken == null || CurrentToken.Type != TokenType.IDENTIFIER)
                        throw Syntax("Expected output variable name after OUTPUT.");
                    actionNode.Outputs.Add(CurrentToken.Value);
                    ConsumeToken();

                    // A comma after the name means the comma-separated form, which is rejected.
                    if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                        throw Syntax("Only one output variable is allowed per OUTPUT line. Declare additional outputs on separate OUTPUT lines.");
                }

                // The DEDENT closing the OUTPUT block is consumed only when this code consumed the
                // matching INDENT.
                if (indented && CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
                {
                    ConsumeToken();
                }
            }

            // Optional description line, then an optional closing DEDENT, before the error handler clause.
            // "ON ERROR" requires two tokens: ON then ERROR.
            if (CurrentToken != null && CurrentToken.Type == TokenType.DESCRIPTION)
            {
                // A description here is stored as the token value without trimming quotes. A
                // description in the later position trims them and overwrites this one.
                ConsumeToken();
                var descToken = ExpectToken(TokenType.STRING);
                actionNode.Description = descToken.Value;
                ConsumeToken();
            }
            // Optional closing DEDENT, so that ON ERROR can appear at the outer indentation level.
            if (CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
            {
                ConsumeToken();
            }

            // Loops rather than checking once, so that a second ON ERROR is reported with its own
            // message instead of failing later as an unexpected statement.
            while (CurrentToken != null && CurrentToken.Type == TokenType.ON && PeekToken() != null && PeekToken().Type == TokenType.ERROR)
            {
                if (actionNode.ErrorHandler != null)
                    throw Syntax($"Action '{actionName}' already has an ON ERROR handler; at most one ON ERROR is allowed");

                actionNode.ErrorHandler = ParseOnErrorClause();
            }

            // The description can also follow the error handler. Here surrounding quotes are
            // trimmed.
            if (CurrentToken != null && CurrentToken.Type == TokenType.DESCRIPTION)
            {
                ConsumeToken();
                var descToken = ExpectToken(TokenType.STRING);
                actionNode.Description = descToken.Value.Trim('"');
                ConsumeToken();
            }

            // Checked only when an ON ERROR handler exists, to give a specific message when RETURN
            // or OUTPUT comes after it.
            if (actionNode.ErrorHandler != null && CurrentToken != null &&
                (CurrentToken.Type == TokenType.RETURN || CurrentToken.Type == TokenType.OUTPUT))
                throw Syntax($"Action '{actionName}': RETURN / OUTPUT must come before ON ERROR, not after it");

            // Checked last. In validation mode, statements that failed to parse were dropped as
            // null, so a body made only of bad statements also ends up empty and is reported here.
            if (actionNode.Body == null || actionNode.Body.Count == 0)
                throw Syntax($"Action '{actionName}' has an empty body. Actions must contain at least one statement in the DO block. Please check your LOT syntax - invalid syntax may have been ignored by the parser.");

            return actionNode;
        }

        /// <summary>
        /// Parses ON ERROR followed by an indented body. _inOnErrorHandler is true while the body
        /// is parsed, and the finally block restores it even when a statement throws. A missing
        /// INDENT, missing DEDENT, end of input or empty body each raise a syntax error.
        /// _tryCatchAllowed is not changed here.
        /// </summary>
        private List<ASTNode> ParseOnErrorClause()
        {
            ExpectToken(TokenType.ON);
            ConsumeToken();
            ExpectToken(TokenType.ERROR);
            ConsumeToken();

            if (CurrentToken == null || CurrentToken.Type != TokenType.INDENT)
                throw Syntax("ON ERROR requires an indented handler body with at least one statement");

            ConsumeToken(); // Consume INDENT

            var errorStatements = new List<ASTNode>();
            var savedInHandler = _inOnErrorHandler;
            _inOnErrorHandler = true;
            try
            {
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    var errorStmt = ParseSingleStatement();
                    if (errorStmt != null) errorStatements.Add(errorStmt);
                }
            }
            finally
            {
                _inOnErrorHandler = savedInHandler;
            }

            // The closing DEDENT is required. Reaching the end of input also takes the throwing
            // branch.
            if (CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
                ConsumeToken();
            else
                throw Syntax("Expected dedent after ON ERROR handler body");

            // Counted after null recovery results were filtered out, so a handler made only of bad
            // statements also fails here.
            if (errorStatements.Count == 0)
                throw Syntax("ON ERROR handler must contain at least one statement");

            return errorStatements;
        }

        /// <summary>
        /// Fails at once unless _tryCatchAllowed is set, which ParseActionDefinition does only for
        /// the DO body. The TRY body keeps the current flags, so a TRY may appear inside another
        /// TRY body. The CATCH body is parsed with _inOnErrorHandler true and _tryCatchAllowed
        /// false, and both are restored in finally. Each body needs an INDENT, at least one
        /// non-null statement and a closing DEDENT.
        /// </summary>
        private TryCatchStatement ParseTryCatchStatement()
        {
            if (!_tryCatchAllowed)
                throw Syntax("TRY is only allowed inside an ACTION DO block (not in ON ERROR, CATCH, models, or route events)");

            ExpectToken(TokenType.TRY);
            ConsumeToken();

            if (CurrentToken == null || CurrentToken.Type != TokenType.INDENT)
                throw Syntax("TRY requires an indented body with at least one statement");

            ConsumeToken(); // Consume INDENT

            var tryBody = new List<ASTNode>();
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                var stmt = ParseSingleStatement();
                if (stmt != null) tryBody.Add(stmt);
            }

            if (CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
                ConsumeToken();
            else
                throw Syntax("Expected dedent after TRY body");

            if (tryBody.Count == 0)
                throw Syntax("TRY body must contain at least one statement");

            // CATCH must directly follow the DEDENT that closes the TRY body. Any other token
            // fails in ExpectToken.
            ExpectToken(TokenType.CATCH);
            ConsumeToken();

            if (CurrentToken == null || CurrentToken.Type != TokenType.INDENT)
                throw Syntax("CATCH requires an indented body with at least one statement");

            ConsumeToken(); // Consume INDENT

            var catchBody = new List<ASTNode>();
            var savedInHandler = _inOnErrorHandler;
            var savedTryCatchAllowed = _tryCatchAllowed;
            _inOnErrorHandler = true;
            _tryCatchAllowed = false; // no nested TRY/CATCH inside CATCH body
            try
            {
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    var stmt = ParseSingleStatement();
                    if (stmt != null) catchBody.Add(stmt);
                }
            }
            finally
            {
                _inOnErrorHandler = savedInHandler;
                _tryCatchAllowed = savedTryCatchAllowed;
            }

            if (CurrentToken != null && CurrentToken.Type == TokenType.DEDENT)
                ConsumeToken();
            else
                throw Syntax("Expected dedent after CATCH body");

            if (catchBody.Count == 0)
                throw Syntax("CATCH body must contain at least one statement");

            return new TryCatchStatement
            {
                TryBody = tryBody,
                CatchBody = catchBody
            };
        }

        /// <summary>
        /// Unlike ParseStatementsBlock, it never consumes a DEDENT and also stops at RETURN. It
        /// checks again after each statement, so the closing DEDENT or RETURN is left for
        /// ParseActionDefinition to handle.
        /// </summary>
        private List<ASTNode> ParseStatementsBlockUntilReturn()
        {
            var block = new List<ASTNode>();
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.RETURN && CurrentToken.Type != TokenType.DESCRIPTION) //Block Level DEDENT check, will break out on block scope dedent
            {
                var parsedStatement = ParseSingleStatement();

                if (parsedStatement != null)
                    block.Add(parsedStatement);

                if (CurrentToken?.Type == TokenType.DEDENT)
                    break;
                if (CurrentToken?.Type == TokenType.RETURN)
                    break;
            }

            return block;
        }

        /// <summary>
        /// Captures the line of the first token before parsing. It stamps that line only if the
        /// parsed node did not set SourceLine itself. At end of input the line is 0.
        /// </summary>
        public ASTNode ParseSingleStatement()
        {
            // The line this statement sits on (its first token's line).
            var stmtLine = CurrentToken?.Line ?? 0;
            var st = ParseSingleStatementTracked();
            if (st != null && st.SourceLine == 0)
                st.SourceLine = stmtLine;
            return st;
        }

        /// <summary>
        /// Validation-mode statement parsing with panic-mode recovery: a malformed statement is recorded
        /// and the parser skips to the next safe sync point instead of aborting. Skipping by one token is
        /// the degenerate case and is guaranteed to make progress, so no "bad" input can leave the parser
        /// stuck. When recovery dropped anything, _suppressCascade is set so the semantic analyzer skips
        /// checks that would report secondary damage (unknown action because DEFINE ACTION was dropped, etc.).
        /// </summary>
        private ASTNode ParseSingleStatementTracked()
        {
            // Outside validation mode, syntax errors propagate to the caller unchanged.
            if (!ValidationMode)
                return ParseSingleStatementCore();

            // Reset at the start of each validation-mode statement. startPos marks where this
            // attempt began, for the progress check below.
            _suppressCascade = false;
            var startPos = _position;
            try
            {
                return ParseSingleStatementCore();
            }
            catch (LotSyntaxException)
            {
                // Forward-progress guard: consume one token when
                // the failed attempt did not move, or when this is a repeat failure at the same position
                // reached through inner bubbling — never hand back the offending token.
                if (_position == _lastRecoveryPosition && CurrentToken != null)
                    ConsumeToken();
                // Only LotSyntaxException is caught here. Example: a statement at position 10
                // fails without consuming, and the previous recovery happened at 5. No token is
                // skipped at first, 10 is recorded, and if token 10 is a sync token no
                // resynchronising happens. Position still equals startPos, so one token is
                // consumed, and the next attempt starts at 11.
                _lastRecoveryPosition = _position;

                // Skip to the next safe sync point unless already on one …
                if (CurrentToken != null && !IsRecoverySync(CurrentToken.Type))
                    SynchronizeStatement();

                // … and force progress when recovery was a no-op at the failure point.
                if (_position == startPos && CurrentToken != null)
                    ConsumeToken();
                // Null tells every block loop to skip this statement.
                return null;
            }
        }

        /// <summary>
        /// Dispatches on the current token, which the callers' loops have already checked for null.
        /// PUBLISH passes true and KEEP passes false to ParsePublishStatement. KEEP or DELETE
        /// followed by ENV or SECRET becomes an environment statement instead. A DELETE followed by
        /// a member path becomes a short delete. Any other token is tried as a JSON delete before
        /// an error is raised.
        /// </summary>
        private ASTNode ParseSingleStatementCore()
        {
            switch (CurrentToken.Type)
            {
                case TokenType.TRIGGER:
                    return ParseTriggerStatement();
                case TokenType.LOOP:
                    return ParseRepeatUntil();
                case TokenType.FOR:
                case TokenType.FOREACH:
                    return ParseForEachStatement();    // basically a "For-in" loop
                case TokenType.WHILE:
                    return ParseWhileStatement();
                case TokenType.BREAK:
                    return ParseBreakStatement();
                case TokenType.CONTINUE:
                    return ParseContinueStatement();
                case TokenType.ALLOW:
                case TokenType.DENY:
                    return ParseAllowDenyStatement();
                case TokenType.PUBLISH:
                    return ParsePublishStatement(true);
                case TokenType.KEEP:
                    // One-token lookahead, with a bounds check so that a KEEP at the end of the
                    // token list falls through to the publish parser.
                    if (_position + 1 < _tokens.Count)
                    {
                        switch (_tokens[_position + 1].Type)
                        {
                            case TokenType.ENV or TokenType.SECRET:
                                return ParseEnvSetStatement();
                        }
                    }
                    return ParsePublishStatement(false);
                case TokenType.DELETE:
                    if (_position + 1 < _tokens.Count)
                    {
                        switch (_tokens[_position + 1].Type)
                        {
                            case TokenType.ENV or TokenType.SECRET:
                                return ParseEnvDeleteStatement();
                        }
                    }
                    // DELETE <identifier>[.member…] — a short JsonDelete.
                    if (LooksLikeShortMemberSourceAt(_position + 1, out _))
                        return ParseShortDeleteStatement();
                    // Reached when DELETE is followed by none of ENV, SECRET or a member path.
                    ExpectToken(TokenType.ALLOW, TokenType.DENY, TokenType.PUBLISH, TokenType.IF,
                        TokenType.TRY, TokenType.KEEP, TokenType.SET,
                        TokenType.LOOP, TokenType.FOR, TokenType.WHILE, TokenType.CALL, TokenType.INVOKE);
                    throw Syntax($"Unexpected token {CurrentToken.Type} (DELETE must be followed by ENV, SECRET or a member: DELETE report.key)");
                case TokenType.SET:
                    return ParseAssignment();
                case TokenType.TRY:
                    return ParseTryCatchStatement();
                case TokenType.IF:
                    return ParseIfStatement(false);
                case TokenType.SWITCH:
                    return ParseSwitchStatement();
                case TokenType.CALL:
                case TokenType.INVOKE:
                    return ParseCallStatement();
                default:
                    // Any token not matched above is first tried as a JSON delete statement.
                    if (LooksLikeJsonDeleteStatement())
                        return ParseJsonDeleteStatement();
                    ExpectToken(TokenType.ALLOW, TokenType.DENY, TokenType.PUBLISH, TokenType.IF,
                        TokenType.TRY, TokenType.KEEP, TokenType.SET,
                        TokenType.LOOP, TokenType.FOR, TokenType.WHILE, TokenType.BREAK, TokenType.CONTINUE, TokenType.CALL, TokenType.INVOKE, TokenType.DELETE);
                    throw Syntax($"Unexpected token {CurrentToken.Type} while parsing a statement");
            }
        }

        /// <summary>
        /// Parses INDENT, then child statements, then DEDENT. It uses ParseChildStatement, so there
        /// is no validation-mode recovery and no SourceLine stamping, and every parsed node is
        /// added without null filtering. End of input before the DEDENT is reported explicitly.
        /// </summary>
        public List<ASTNode> ParseBlock()
        {
            var block = new List<ASTNode>();
            ExpectToken(TokenType.INDENT);
            ConsumeToken();

            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                var childStatement = ParseChildStatement();
                block.Add(childStatement);
            }

            if (CurrentToken == null) throw Syntax("Unexpected end of tokens. Expected DEDENT.");
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();

            return block;
        }

        /// <summary>
        /// Uses the same dispatch as ParseSingleStatementCore, but an invalid DELETE reports which
        /// token followed it, and TRIGGER is included in the expected-token list of the default
        /// case.
        /// </summary>
        public ASTNode ParseChildStatement()
        {
            switch (CurrentToken.Type)
            {
                case TokenType.TRIGGER:
                    return ParseTriggerStatement();
                case TokenType.LOOP:
                    return ParseRepeatUntil();
                case TokenType.FOR:
                case TokenType.FOREACH:
                    return ParseForEachStatement(); //AKA: For-In
                case TokenType.WHILE:
                    return ParseWhileStatement();
                case TokenType.BREAK:
                    return ParseBreakStatement();
                case TokenType.CONTINUE:
                    return ParseContinueStatement();
                case TokenType.ALLOW:
                case TokenType.DENY:
                    return ParseAllowDenyStatement();
                case TokenType.PUBLISH:
                    return ParsePublishStatement(true);
                case TokenType.KEEP:
                    if (_position + 1 < _tokens.Count)
                    {
                        switch (_tokens[_position + 1].Type)
                        {
                            case TokenType.ENV or TokenType.SECRET:
                                return ParseEnvSetStatement();
                        }
                    }
                    return ParsePublishStatement(false);
                case TokenType.DELETE:
                    if (_position + 1 < _tokens.Count)
                    {
                        switch (_tokens[_position + 1].Type)
                        {
                            case TokenType.ENV or TokenType.SECRET:
                                return ParseEnvDeleteStatement();
                        }
                    }
                    if (LooksLikeShortMemberSourceAt(_position + 1, out _))
                        return ParseShortDeleteStatement();
                    // Names the token after DELETE, or "end of input" when DELETE is the last
                    // token.
                    throw Syntax("DELETE must be followed by ENV, SECRET or a member (DELETE report.key), but found " + (_position + 1 < _tokens.Count ? _tokens[_position + 1].Type.ToString() : "end of input") + ".");
                case TokenType.TRY:
                    return ParseTryCatchStatement();
                case TokenType.IF:
                    return ParseIfStatement(false);
                case TokenType.SWITCH:
                    return ParseSwitchStatement();
                case TokenType.SET:
                    return ParseAssignment();
                case TokenType.CALL:
                case TokenType.INVOKE:
                    return ParseCallStatement();
                default:
                    if (LooksLikeJsonDeleteStatement())
                        return ParseJsonDeleteStatement();
                    ExpectToken(TokenType.ALLOW, TokenType.DENY, TokenType.PUBLISH, TokenType.IF,
                         TokenType.TRY, TokenType.KEEP, TokenType.SET,
                         TokenType.LOOP, TokenType.FOR, TokenType.WHILE, TokenType.BREAK, TokenType.CONTINUE, TokenType.CALL, TokenType.INVOKE, TokenType.DELETE, TokenType.TRIGGER);
                    throw Syntax($"Unexpected token {CurrentToken.Type} while parsing a statement");
            }
        }

        /// <summary>
        /// Reads an optional MINUS, then a NUMBER parsed with the invariant culture, so "." is
        /// always the decimal separator. For example, MINUS followed by "2.5" returns -2.5.
        /// </summary>
        private double ParseSignedTagNumber()
        {
            bool neg = CurrentToken?.Type == TokenType.MINUS;
            if (neg) ConsumeToken();
            var nt = ExpectToken(TokenType.NUMBER);
            double v = double.Parse(nt.Value, System.Globalization.CultureInfo.InvariantCulture);
            ConsumeToken();
            return neg ? -v : v;
        }

        /// <summary>
        /// The first ConsumeToken skips the TRIGGER keyword. The target route is the STRING token's
        /// value as the lexer produced it. For the data and the mapping, a single IDENTIFIER or
        /// STRING token is wrapped as a LiteralExpression without calling ParseExpression. An
        /// operator after such a token is therefore left for ExpectToken(FOR) or the caller.
        /// </summary>
        public TriggerStatement ParseTriggerStatement()
        {
            ConsumeToken();

            ExpectToken(TokenType.STRING);
            var targetInterface = CurrentToken.Value;
            ConsumeToken();

            ExpectToken(TokenType.TO);
            ConsumeToken();

            ASTNode data;
            if (CurrentToken.Type == TokenType.IDENTIFIER || CurrentToken.Type == TokenType.STRING)
            {
                var dataToken = CurrentToken;
                ConsumeToken();
                data = new LiteralExpression { Value = dataToken };
            }
            else
            {
                data = ParseExpression();
            }

            // FOR separates the data part from the mapping part.
            ExpectToken(TokenType.FOR);
            ConsumeToken();

            ASTNode mapping;
            if (CurrentToken.Type == TokenType.IDENTIFIER || CurrentToken.Type == TokenType.STRING)
            {
                var mappingToken = CurrentToken;
                ConsumeToken();
                mapping = new LiteralExpression { Value = mappingToken };
            }
            else
            {
                mapping = ParseExpression();
            }

            return new TriggerStatement
            {
                TargetRoute = targetInterface,
                Mapping = mapping,
                Data = data
            };
        }

        /// <summary>
        /// Consumes only the ALLOW or DENY keyword. Its type decides IsAllow, and no further tokens
        /// are read.
        /// </summary>
        public ASTNode ParseAllowDenyStatement()
        {
            var token = CurrentToken;
            ConsumeToken();
            return new AllowDenyStatement
            {
                IsAllow = token.Type == TokenType.ALLOW
            };
        }

        /// <summary>
        /// Parses KEEP, then ENV or SECRET, then a string name, then TO and a value expression. The
        /// name has its surrounding quotes trimmed. A SECRET token sets IsSecret, which is the only
        /// difference between the two forms.
        /// </summary>
        private ASTNode ParseEnvSetStatement()
        {
            ConsumeToken();
            ExpectToken(TokenType.ENV, TokenType.SECRET);
            bool isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken();
            ExpectToken(TokenType.STRING);

            var varName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            ExpectToken(TokenType.TO);
            ConsumeToken();

            var valueExpr = ParseExpression();
            return new EnvSetStatement
            {
                VarName = varName,
                ValueExpression = valueExpr,
                IsSecret = isSecret
            };
        }

        /// <summary>
        /// Parses DELETE, then ENV or SECRET, then a string name with its quotes trimmed. No value
        /// follows.
        /// </summary>
        private ASTNode ParseEnvDeleteStatement()
        {
            ConsumeToken();
            ExpectToken(TokenType.ENV, TokenType.SECRET);
            bool isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken();
            ExpectToken(TokenType.STRING);

            var varName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            return new EnvDeleteStatement
            {
                VarName = varName,
                IsSecret = isSecret
            };
        }

        /// <summary>
        /// Expects the current token to be ENV or SECRET; this method does not read any keyword
        /// before it. Next comes a string name with its quotes trimmed. If the name is followed by
        /// TO and a type keyword, TO is consumed and the keyword sets SpecificType. Otherwise
        /// SpecificType stays None.
        /// </summary>
        private ASTNode ParseEnvGetExpression()
        {
            bool isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken();
            ExpectToken(TokenType.STRING);

            var varName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            var specificType = ExpressionVarHolder.KeywordType.None;
            // TO is consumed only when the token after it is a type keyword, so a TO followed by
            // anything else is left for the enclosing parser.
            if (CurrentToken?.Type == TokenType.TO && PeekToken()?.Type is TokenType.STRING_TYPE or TokenType.DOUBLE_TYPE or TokenType.FLOAT_TYPE or TokenType.INT_TYPE or TokenType.BOOL_TYPE or TokenType.JSON_KEY)
            {
                ConsumeToken();
                TryParseSetterAsTypeKeyword(out specificType);
            }

            return new EnvGetExpression
            {
                VarName = varName,
                IsSecret = isSecret,
                SpecificType = specificType
            };
        }

        /// <summary>
        /// Management-only LOT constructs are rejected at the parser so an entity that uses them never compiles onto a
        /// broker whose operator set LotRuntime.DisabledConstructs (hard gate; the engine evaluators double as a runtime
        /// guard). An absent / empty section changes nothing; tokens shared with core syntax are not in the catalog.
        /// </summary>
        private void ThrowIfConstructDisabled(string construct)
        {
            // The construct name is passed unchanged to the broker configuration lookup, and is
            // repeated in the error message when that lookup reports it as disabled.
            if (LotRuntimeConfiguration.IsConstructDisabledOnThisBroker(construct))
                throw Syntax("Construct '" + construct + "' is disabled on this broker (LotRuntime.DisabledConstructs)");
        }
    }
}
