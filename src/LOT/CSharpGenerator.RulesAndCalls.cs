/*
 * Turns parsed LOT rules and call statements into C# source text that calls into a `globals`
 * object at run time. For publish-payload rules, ALLOW and DENY inside nested ifs become return
 * statements, and the PUBLISH statements that follow a DENY are moved into numbered local deny
 * functions placed after a try/catch. CALL ACTION copies the callee action's body inline at the
 * call site: it binds the inputs, hoists the callee's SET variables, wraps the body in an ON ERROR
 * try/catch when the action has a handler, and then maps OUTPUTs onto RETURN variables. These
 * methods read and change shared generator state (localVariables, declaredVariables,
 * variableTypes, the rule-context flags, the raising-scope depth and the catch-name counter), so
 * statements have to be generated in source order. The file also generates STORE clause calls and
 * the helpers that wrap a value in a type conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;
using TalroTix.Rules;
using TalroTix.Models;
using TalroTix.Telemetry.FleetMetrics;

#nullable disable
namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
        /// <summary>
        /// The decision block is generated first so that `handlers` is filled in before the wrapper
        /// is built. Afterwards one `__ppDeny_i` local function is appended for each collected
        /// list, after the try/catch, and the calls inside the block refer to it by index. Example:
        /// two DENYs, each followed by PUBLISHes, give `__ppDeny_0` and `__ppDeny_1` calls in the
        /// body and two function definitions below.
        /// </summary>
        private string GeneratePublishPayloadRule(RuleProvider rule)
        {
            var handlers = new List<List<PublishStatement>>();
            var body = new System.Text.StringBuilder();
            // FormatLiteral produces an escaped, quoted C# string literal, so a rule name with
            // quotes or backslashes stays valid in the emitted calls. A null name becomes an empty
            // literal.
            string ruleNameLiteral = SymbolDisplay.FormatLiteral(rule.Name ?? "", quote: true);

            // Both flags are set before any statement is generated so that nested Generate calls
            // see the publish-payload rule context. The finally clears them even when generation
            // throws.
            _inRuleContext = true;
            _inPublishPayloadRule = true;
            try
            {
                body.Append(GeneratePublishPayloadBlock(rule.Statements ?? new List<ASTNode>(), handlers));
                // A block with no top-level ALLOW or DENY falls through to this line, so an
                // undecided rule allows the payload.
                body.AppendLine("return true;");

                var code = new System.Text.StringBuilder();
                // `payload_event` is declared outside the try, which makes it visible to every
                // generated statement in the body.
                code.AppendLine("string payload_event = globals.GetPublishPayloadText();");
                code.AppendLine("try");
                code.AppendLine("{");
                code.Append(body);
                code.AppendLine("}");
                code.AppendLine("catch (Exception __ppEx)");
                code.AppendLine("{");
                code.AppendLine($"    globals.NotePublishPayloadRuleError({ruleNameLiteral}, __ppEx);");
                // When any deny list exists, the error path runs the first list, `__ppDeny_0`,
                // before returning false. This happens no matter which DENY would have been
                // reached.
                if (handlers.Count > 0)
                    code.AppendLine("    __ppDeny_0();");
                code.AppendLine("    return false;");
                code.AppendLine("}");

                for (int i = 0; i < handlers.Count; i++)
                {
                    code.AppendLine($"void __ppDeny_{i}()");
                    code.AppendLine("{");
                    foreach (var publish in handlers[i])
                    {
                        // The topic and message are generated in rule context with the maximum
                        // precedence argument. A PUBLISH without a message sends an empty string
                        // literal.
                        string topicCode = Generate(publish.Topic, int.MaxValue, isRuleContext: true);
                        string messageCode = publish.Message != null
                            ? Generate(publish.Message, int.MaxValue, isRuleContext: true)
                            : "\"\"";
                        // Each publish gets its own try/catch, so one failing emit is reported
                        // through NotePublishPayloadHandlerError and the remaining publishes in
                        // the list still run.
                        code.AppendLine("    try");
                        code.AppendLine("    {");
                        // `Retain` and `toPublish` are lowercased so that `True`/`False` become
                        // the C# literals `true`/`false`. `QOS` is inserted as its plain string
                        // form.
                        code.AppendLine("        globals.PublishPayloadDenyEmit(" +
                            $"{ruleNameLiteral}, " +
                            $"globals.ConvertToPublishString({topicCode}), " +
                            $"globals.ConvertToPublishString({messageCode}), " +
                            $"{publish.Retain.ToString().ToLowerInvariant()}, " +
                            $"{publish.QOS}, " +
                            $"{publish.toPublish.ToString().ToLowerInvariant()});");
                        code.AppendLine("    }");
                        code.AppendLine("    catch (Exception __ppHandlerEx)");
                        code.AppendLine("    {");
                        code.AppendLine($"        globals.NotePublishPayloadHandlerError({ruleNameLiteral}, __ppHandlerEx);");
                        code.AppendLine("    }");
                    }
                    code.AppendLine("}");
                }

                return code.ToString();
            }
            finally
            {
                _inRuleContext = false;
                _inPublishPayloadRule = false;
            }
        }

        /// <summary>
        /// Walks the statements in order and stops at the first top-level ALLOW or DENY. Statements
        /// after an ALLOW are dropped. After a DENY, only direct PublishStatement entries are kept,
        /// and they go into a new handler list. Example: with `handlers` empty, [SET x, DENY,
        /// PUBLISH a, SET y, PUBLISH b] emits x's code, then `__ppDeny_0();`, then `return false;`,
        /// and stores [a, b] as `handlers[0]`.
        /// </summary>
        private string GeneratePublishPayloadBlock(List<ASTNode> statements, List<List<PublishStatement>> handlers)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < statements.Count; i++)
            {
                var stmt = statements[i];
                if (stmt is AllowDenyStatement decision)
                {
                    if (decision.IsAllow)
                    {
                        // An ALLOW ends this block immediately. Nothing after it in the same list
                        // is generated.
                        sb.AppendLine("return true;");
                        return sb.ToString();
                    }

                    var deny = new List<PublishStatement>();
                    for (int j = i + 1; j < statements.Count; j++)
                    {
                        if (statements[j] is PublishStatement publish)
                            deny.Add(publish);
                    }

                    if (deny.Count > 0)
                    {
                        // The index is read before the Add, so the call name matches the list's
                        // position in `handlers`. A DENY with no later PUBLISH gets no function
                        // and only returns false.
                        sb.AppendLine($"__ppDeny_{handlers.Count}();");
                        handlers.Add(deny);
                    }
                    sb.AppendLine("return false;");
                    return sb.ToString();
                }

                // Ifs are routed through GeneratePublishPayloadIf so that ALLOW and DENY inside
                // their branches also become returns and deny calls, sharing the same `handlers`
                // list.
                if (stmt is IfStatement ifStmt)
                {
                    sb.Append(GeneratePublishPayloadIf(ifStmt, handlers));
                    continue;
                }

                // Any other statement, including a PUBLISH that comes before any DENY, goes
                // through the general Generate and runs normally.
                sb.AppendLine(Generate(stmt));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Emits an if/else chain in which every branch is generated as a decision block. Every
        /// chain ends in an else: an else-if recurses, a non-empty false body becomes an else
        /// block, and a missing or empty false body gets the implicit return from
        /// ImplicitRuleElseReturn.
        /// </summary>
        private string GeneratePublishPayloadIf(IfStatement ifStmt, List<List<PublishStatement>> handlers)
        {
            var sb = new System.Text.StringBuilder();
            // GenerateCondition produces the C# boolean expression that is placed inside the
            // parentheses.
            string cond = GenerateCondition(ifStmt.Condition);
            sb.AppendLine($"if ({cond})");
            sb.AppendLine("{");
            sb.Append(GeneratePublishPayloadBlock(ifStmt.TrueBody ?? new List<ASTNode>(), handlers));
            sb.AppendLine("}");
            if (ifStmt.ElseIfStatement != null)
            {
                sb.Append("else ");
                sb.Append(GeneratePublishPayloadIf(ifStmt.ElseIfStatement, handlers));
            }
            else if (ifStmt.FalseBody != null && ifStmt.FalseBody.Count > 0)
            {
                sb.AppendLine("else");
                sb.AppendLine("{");
                sb.Append(GeneratePublishPayloadBlock(ifStmt.FalseBody, handlers));
                sb.AppendLine("}");
            }
            else
            {
                // A non-matching if with no else falls through to the implicit
                // return derived from the true branch.
                sb.AppendLine("else");
                sb.AppendLine("{");
                sb.Append(ImplicitRuleElseReturn(ifStmt));
                sb.AppendLine("}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The topic text is spliced in raw, not quoted, so `node.Topic` must already be a C#
        /// expression such as a quoted literal. When CheckTopicRule fails, the rule returns false
        /// without running `code`.
        /// </summary>
        public string RuleTopicEncapsulation(RuleProvider node, string code)
        {
            string topic = node.Topic ?? "";
            return $"\nif (globals.CheckTopicRule({topic}))\n{{\n    {code}\n}}\nelse\n{{\n    return false;\n}}";
        }
        /// <summary>
        /// Publish, PublishSys, Subscribe and SubscribeSys rules are wrapped in the topic guard.
        /// Every other operation returns `code` unchanged.
        /// </summary>
        public string RuleEncapsulation(RuleProvider node, string code)
        {
            switch (node.Operation)
            {
                case OperationType.PublishSys:
                    return RuleTopicEncapsulation(node, code);

                case OperationType.Publish:
                    return RuleTopicEncapsulation(node, code);

                case OperationType.SubscribeSys:
                    return RuleTopicEncapsulation(node, code);

                case OperationType.Subscribe:
                    return RuleTopicEncapsulation(node, code);

                default:
                    return code;
            }
        }

        private static string ImplicitRuleElseReturn(IfStatement ifStmt)
        {
            // The else branch returns the opposite of the last top-level
            // ALLOW/DENY in the true branch; without one it denies.
            for (int i = ifStmt.TrueBody.Count - 1; i >= 0; i--)
            {
                // Only direct entries of the true branch are checked; decisions inside nested ifs
                // are ignored. Example: [SET, ALLOW] gives `return false;`, [DENY] gives `return
                // true;`, and [SET] alone gives `return false;`.
                if (ifStmt.TrueBody[i] is AllowDenyStatement allowDeny)
                    return allowDeny.IsAllow ? "return false;\n" : "return true;\n";
            }
            return "return false;\n";
        }

        /// <summary>
        /// Data and mapping are generated outside rule context. The emitted call passes the route,
        /// then the mapping, then the data.
        /// </summary>
        private string GenerateTriggerStatement(TriggerStatement triggerStmt)
        {
            string dataCode = Generate(triggerStmt.Data, int.MaxValue, isRuleContext: false);
            string mappingCode = Generate(triggerStmt.Mapping, int.MaxValue, isRuleContext: false);
            // Surrounding quotes on the route are trimmed before it is re-quoted. Example: a
            // TargetRoute of `"orders"` with quotes becomes `globals.TriggerRoute("orders", …)`.
            string cleanRouteName = triggerStmt.TargetRoute.Trim('"');
            return $"globals.TriggerRoute(\"{cleanRouteName}\", {mappingCode}, {dataCode});";
        }

        /// <summary>
        /// Arguments are generated in source order. When InRaisingScope is set, for example inside
        /// an action that has ON ERROR, the throwing variant is chosen so that failures reach the
        /// surrounding catch. Otherwise the plain CallPython is used.
        /// </summary>
        private string GenerateCallPythonStatement(CallPythonStatement callPythonStmt)
        {
            var sb = new System.Text.StringBuilder();

            // Build arguments
            var argCodes = new List<string>();
            foreach (var arg in callPythonStmt.Arguments)
            {
                string argCode = Generate(arg, int.MaxValue, isRuleContext: false);
                argCodes.Add(argCode);
            }

            // Generate the call
            string callCode;
            // The two branches differ only in the trailing argument list, so a call with no
            // arguments is emitted without a dangling comma.
            if (argCodes.Any())
            {
                string argsString = string.Join(", ", argCodes);
                callCode = $"globals.{(InRaisingScope ? "CallPythonOrThrow" : "CallPython")}(\"{callPythonStmt.ScriptName}\", \"{callPythonStmt.FunctionName}\", {argsString})";
            }
            else
            {
                callCode = $"globals.{(InRaisingScope ? "CallPythonOrThrow" : "CallPython")}(\"{callPythonStmt.ScriptName}\", \"{callPythonStmt.FunctionName}\")";
            }

            // If there's a return variable, assign the result read as JSON.
            if (!string.IsNullOrEmpty(callPythonStmt.ReturnVariable))
            {
                // Registering the result as a STRING local lets later statements, such as CALL
                // ACTION's rebind checks and type conversions, treat it as a known string
                // variable.
                localVariables.Add(callPythonStmt.ReturnVariable);
                variableTypes[callPythonStmt.ReturnVariable] = ExpressionVarHolder.KeywordType.STRING;
                sb.AppendLine($"var {CsIdentifier(callPythonStmt.ReturnVariable)} = globals.PythonResultAsJson({callCode});");
            }
            else
            {
                sb.AppendLine(callCode + ";");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Arguments are emitted as a dictionary keyed by parameter name. With no arguments, `null`
        /// is passed rather than an empty dictionary. The route and tool names pass through
        /// FormatLiteral, so they are escaped and quoted.
        /// </summary>
        private string GenerateCallMcpToolStatement(CallMcpToolStatement callMcpStmt)
        {
            var sb = new System.Text.StringBuilder();

            // MCP arguments are emitted as a named dictionary payload so that
            // parameter names are matched rather than positions.
            var argFragments = new List<string>();
            foreach (var argPair in callMcpStmt.Arguments)
            {
                string argCode = Generate(argPair.Value, int.MaxValue, isRuleContext: false);
                // Example: an argument pair `query` → expression produces `["query"] = <expr
                // code>`. Fragments follow the enumeration order of `Arguments`.
                argFragments.Add($"[\"{argPair.Key}\"] = {argCode}");
            }
            string argDictLiteral = argFragments.Any()
                ? "new Dictionary<string, object> { " + string.Join(", ", argFragments) + " }"
                : "null";

            string routeNameLiteral = SymbolDisplay.FormatLiteral(callMcpStmt.RouteName, quote: true);
            string toolNameLiteral  = SymbolDisplay.FormatLiteral(callMcpStmt.ToolName, quote: true);
            string callCode = $"globals.CallMcpTool({routeNameLiteral}, {toolNameLiteral}, {argDictLiteral})";

            if (!string.IsNullOrEmpty(callMcpStmt.ReturnVariable))
            {
                // The return variable is added as a local but is given no entry in variableTypes
                // here, so later output mapping sees it as untyped unless another step sets a
                // type.
                localVariables.Add(callMcpStmt.ReturnVariable);
                sb.AppendLine($"var {CsIdentifier(callMcpStmt.ReturnVariable)} = {callCode};");
            }
            else
            {
                sb.AppendLine(callCode + ";");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same shape as the MCP call, except that no arguments produce an empty dictionary, and
        /// the route and method names are placed between quotes as they are. The return variable is
        /// recorded as an untyped local.
        /// </summary>
        private string GenerateCallLlmStatement(CallLlmStatement callLlmStmt)
        {
            var sb = new System.Text.StringBuilder();

            var argFragments = new List<string>();
            foreach (var argPair in callLlmStmt.Arguments)
            {
                string argCode = Generate(argPair.Value, int.MaxValue, isRuleContext: false);
                argFragments.Add($"[\"{argPair.Key}\"] = {argCode}");
            }
            string argDictLiteral = argFragments.Any()
                ? "new Dictionary<string, object> { " + string.Join(", ", argFragments) + " }"
                : "new Dictionary<string, object>()";

            string callCode = $"globals.CallLlm(\"{callLlmStmt.RouteName}\", \"{callLlmStmt.Method}\", {argDictLiteral})";

            if (!string.IsNullOrEmpty(callLlmStmt.ReturnVariable))
            {
                localVariables.Add(callLlmStmt.ReturnVariable);
                sb.AppendLine($"var {CsIdentifier(callLlmStmt.ReturnVariable)} = {callCode};");
            }
            else
            {
                sb.AppendLine(callCode + ";");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Mirrors the LLM call shape, including the empty-dictionary default, but emits
        /// `globals.CallAgent`. The return variable is likewise recorded without a type.
        /// </summary>
        private string GenerateCallAgentStatement(CallAgentStatement callAgentStmt)
        {
            var sb = new System.Text.StringBuilder();

            var argFragments = new List<string>();
            foreach (var argPair in callAgentStmt.Arguments)
            {
                string argCode = Generate(argPair.Value, int.MaxValue, isRuleContext: false);
                argFragments.Add($"[\"{argPair.Key}\"] = {argCode}");
            }
            string argDictLiteral = argFragments.Any()
                ? "new Dictionary<string, object> { " + string.Join(", ", argFragments) + " }"
                : "new Dictionary<string, object>()";

            string callCode = $"globals.CallAgent(\"{callAgentStmt.RouteName}\", \"{callAgentStmt.Method}\", {argDictLiteral})";

            if (!string.IsNullOrEmpty(callAgentStmt.ReturnVariable))
            {
                localVariables.Add(callAgentStmt.ReturnVariable);
                sb.AppendLine($"var {CsIdentifier(callAgentStmt.ReturnVariable)} = {callCode};");
            }
            else
            {
                sb.AppendLine(callCode + ";");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Matches case-insensitively through ToUpper, so "int" maps to INT. JSON and OBJECT both
        /// map to OBJECT, and a null or unrecognised type gives None.
        /// </summary>
        private ExpressionVarHolder.KeywordType MapInputTypeToKeywordType(string inputType)
        {
            return inputType?.ToUpper() switch
            {
                "STRING" => ExpressionVarHolder.KeywordType.STRING,
                "INT" => ExpressionVarHolder.KeywordType.INT,
                "DOUBLE" => ExpressionVarHolder.KeywordType.DOUBLE,
                "BOOL" => ExpressionVarHolder.KeywordType.BOOL,
                "JSON" => ExpressionVarHolder.KeywordType.OBJECT,
                // Structured values map to OBJECT and ARRAY.
                "OBJECT" => ExpressionVarHolder.KeywordType.OBJECT,
                "ARRAY" => ExpressionVarHolder.KeywordType.ARRAY,
                _ => ExpressionVarHolder.KeywordType.None
            };
        }

        private string WrapWithTypeConversion(string code, string lotType)
        {
            // Scalar types get a runtime converter, and STRING goes through ConcatString. JSON,
            // OBJECT, ARRAY, null and unknown types return the code unwrapped. Example: ("x",
            // "double") → `globals.ConvertToDouble(x)`.
            return lotType?.ToUpper() switch
            {
                "DOUBLE" => $"globals.ConvertToDouble({code})",
                "INT" => $"globals.ConvertToInt({code})",
                "BOOL" => $"globals.ConvertToBool({code})",
                "STRING" => $"globals.ConcatString({code})",
                // Collection-typed values pass through unchanged.
                "JSON" => code,
                "OBJECT" => code,
                "ARRAY" => code,
                _ => code
            };
        }

        private string WrapWithTypeConversion(string code, ExpressionVarHolder.KeywordType kwType)
        {
            // Keyword-typed version used for output mapping. OBJECT, ARRAY, None and any other
            // kind not listed return the code unchanged.
            return kwType switch
            {
                ExpressionVarHolder.KeywordType.DOUBLE => $"globals.ConvertToDouble({code})",
                ExpressionVarHolder.KeywordType.INT => $"globals.ConvertToInt({code})",
                ExpressionVarHolder.KeywordType.BOOL => $"globals.ConvertToBool({code})",
                ExpressionVarHolder.KeywordType.STRING => $"globals.ConcatString({code})",
                // Time values in seconds or milliseconds stay numeric; time strings stay strings.
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS => $"globals.ConvertToDouble({code})",
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => $"globals.ConvertToDouble({code})",
                ExpressionVarHolder.KeywordType.TIME_STRING => $"globals.ConcatString({code})",
                _ => code
            };
        }

        private string NextCatchVariable(string stem)
        {
            // The pre-increment of a counter shared across the generator gives every catch
            // variable a unique name, so nested wrappers never declare the same name in an
            // enclosing scope. Example: stem "PrimaryEx" with the counter at 4 gives
            // `__lotPrimaryEx5`.
            return $"__lot{stem}{++_catchVariableSeq}";
        }

        /// <summary>
        /// Emits try { body } catch { begin handler, mark the run handled, record the error; try {
        /// handler statements } catch { record } finally { end handler } }. The primary exception
        /// is swallowed, never rethrown. Only exceptions that LotCancellation does not class as
        /// genuine cancellation are caught; those that it does propagate untouched. `isModel` adds
        /// publish-buffer discarding and fleet-metrics recording.
        /// </summary>
        private string GenerateOnErrorWrapper(
            string primaryBody,
            List<ASTNode> errorHandler,
            string sourceTag,
            string recordName,
            bool isModel)
        {
            string primaryExVar = NextCatchVariable("PrimaryEx");
            string handlerExVar = NextCatchVariable("HandlerEx");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("try");
            sb.AppendLine("{");
            // Indent the primary body one level so the wrapper is readable
            foreach (var bodyLine in primaryBody.Replace("\r\n", "\n").Split('\n'))
            {
                // Blank lines are kept unindented. Every other line is indented one level inside
                // the try.
                sb.AppendLine(string.IsNullOrEmpty(bodyLine) ? bodyLine : "    " + bodyLine);
            }
            sb.AppendLine("}");
            sb.AppendLine($"catch (Exception {primaryExVar}) when (!LotCancellation.IsGenuineCancellation({primaryExVar}))");
            sb.AppendLine("{");
            // BeginErrorHandler runs before any handler statement and is paired with the
            // EndErrorHandler in the inner finally.
            sb.AppendLine($"    globals.BeginErrorHandler({primaryExVar}, \"{sourceTag}\");");
            sb.AppendLine("    globals.ErrorHandledThisRun = true;");
            if (isModel)
            {
                // The model variant drops buffered publishes before recording the error. The
                // primary error message comes from the unwrapped exception.
                sb.AppendLine("    globals.DiscardPublishBuffer();");
                sb.AppendLine($"    TalroTix.Telemetry.FleetMetrics.FleetMetricsRuntime.RecordModelError(\"{recordName}\", {primaryExVar});");
                sb.AppendLine($"    ActionTracer.RecordError(\"{recordName}\", LotCancellation.Unwrap({primaryExVar}).Message, globals.TriggeredTopic, globals.ClientId, {primaryExVar}, globals.CurrentLotLine);");
            }
            else
            {
                // An action does not discard the publish buffer.
                sb.AppendLine($"    ActionTracer.RecordError(\"{recordName}\", " +
                              $"LotCancellation.Unwrap({primaryExVar}).Message, globals.TriggeredTopic, globals.ClientId, " +
                              $"{primaryExVar}, globals.CurrentLotLine);");
            }
            sb.AppendLine("    try");
            sb.AppendLine("    {");
            // Poll the action deadline after every handler statement.
            foreach (var handlerStmt in errorHandler)
            {
                // Statements with a positive SourceLine update CurrentLotLine, so recorded errors
                // cite the handler line. Statements without one keep the last value.
                if (handlerStmt.SourceLine > 0)
                    sb.AppendLine($"        globals.CurrentLotLine = {handlerStmt.SourceLine};");
                // A null result is treated as empty and emits a single blank line.
                string genStmt = Generate(handlerStmt) ?? "";
                // Indent each line by 4 spaces for readability
                foreach (var sLine in genStmt.Replace("\r\n", "\n").Split('\n'))
                {
                    if (sLine.Length == 0)
                        sb.AppendLine();
                    else
                        sb.AppendLine("        " + sLine);
                }
                // The deadline is polled after each handler statement, so a long handler can still
                // be cut off.
                sb.AppendLine($"        globals.CheckActionDeadline();");
            }
            sb.AppendLine("    }");
            // A failure inside the handler itself is recorded under the same name and swallowed.
            // The handler is not entered again, and the primary exception stays handled.
            sb.AppendLine($"    catch (Exception {handlerExVar}) when (!LotCancellation.IsGenuineCancellation({handlerExVar}))");
            sb.AppendLine("    {");
            if (isModel)
            {
                sb.AppendLine($"        TalroTix.Telemetry.FleetMetrics.FleetMetricsRuntime.RecordModelError(\"{recordName}\", {handlerExVar});");
            }
            // Unlike the primary catch, this records the handler exception's own Message without
            // unwrapping it.
            sb.AppendLine($"        ActionTracer.RecordError(\"{recordName}\", {handlerExVar}.Message, globals.TriggeredTopic, globals.ClientId, {handlerExVar}, globals.CurrentLotLine);");
            sb.AppendLine("        // ENG-608 Q6: no re-entry into ON ERROR");
            sb.AppendLine("    }");
            sb.AppendLine("    finally");
            sb.AppendLine("    {");
            // In the finally, EndErrorHandler runs whether the handler statements finish or throw.
            sb.AppendLine("        globals.EndErrorHandler();");
            sb.AppendLine("    }");
            sb.AppendLine("    // ENG-608: handled — do not rethrow to CALL ACTION caller / RunModelOrAction");
            sb.AppendLine("}");
            return sb.ToString();
        }
        /// <summary>
        /// Validates the call first (the action exists, is not disabled, and has enough OUTPUTs),
        /// then copies the callee inline in this order: input bindings, SET hoists, body (ON
        /// ERROR-wrapped if needed), output mapping. Because everything is inlined, the callee's
        /// variables share the caller's generated scope and tracking sets.
        /// </summary>
        private string GenerateCallActionStatement(CallActionStatement callActionStmt)
        {
            var sb = new System.Text.StringBuilder();

            // Check if the callable action exists
            ActionNode callAction = LookupCallable(callActionStmt.ActionName);
            if (callAction == null)
            {
                throw new Exception("Callable action '" + callActionStmt.ActionName + "' not found. Make sure the action is defined with INPUT parameters.");
            }

            // A disabled action fails generation with the message built by LotDisableDirective.
            if (callAction.Disabled)
                throw new Exception(LotDisableDirective.DisabledActionMessage(callAction.Name));

            // The call site may not declare more RETURN variables than the
            // action has OUTPUTs. Fewer is allowed.
            if (callActionStmt.ReturnVariables.Count > callAction.Outputs.Count)
            {
                // Example: an action with one OUTPUT called with RETURN x, y fails because 2 > 1,
                // while RETURN x alone passes. Extra OUTPUTs are simply left unmapped.
                throw new Exception(
                    $"CALL ACTION '{callActionStmt.ActionName}' has {callActionStmt.ReturnVariables.Count} " +
                    $"RETURN variables ({string.Join(", ", callActionStmt.ReturnVariables)}) but the called " +
                    $"action only declares {callAction.Outputs.Count} OUTPUT(s) " +
                    $"({string.Join(", ", callAction.Outputs)}). Add the missing OUTPUT declarations to " +
                    $"action '{callActionStmt.ActionName}' or remove the extra RETURN variables.");
            }

            sb.AppendLine("// ════════════════════════════════════════════════════════");
            sb.AppendLine($"// BEGIN CALL ACTION: {callActionStmt.ActionName}");
            sb.AppendLine("// ════════════════════════════════════════════════════════");

            // Map input arguments to action parameters with proper variable redeclaration
            if (callAction.Inputs.Any())
            {
                sb.AppendLine("// Map input arguments to action parameters:");
                foreach (var param in callAction.Inputs)
                {
                    // The loop runs over the declared inputs, so each input must have an argument
                    // with the same name, and call arguments that match no input are ignored.
                    if (callActionStmt.Arguments.TryGetValue(param.Name, out var argExpression))
                    {
                        var argCode = Generate(argExpression, int.MaxValue, isRuleContext: false);

                        // Get the target variable type from the action parameter
                        var targetType = MapInputTypeToKeywordType(param.Type);

                        // Register the variable type before any usage
                        variableTypes[param.Name] = targetType;

                        // For input parameters, apply type conversion like normal LOT variables
                        string wrappedArgCode = WrapWithTypeConversion(argCode, param.Type);

                        // If name matches an existing local (e.g. parser-promoted RETURN variable name matching INPUT), assign instead of re-declaring.
                        if (localVariables.Contains(param.Name))
                            sb.AppendLine($"{param.Name} = {wrappedArgCode}; // INPUT: {param.Name} AS {param.Type} (rebind)");
                        else
                            sb.AppendLine($"var {param.Name} = {wrappedArgCode}; // INPUT: {param.Name} AS {param.Type}");
                        localVariables.Add(param.Name);
                    }
                    else
                    {
                        // A missing input argument stops generation instead of emitting code that
                        // reads an undeclared variable.
                        throw new Exception($"Missing required argument '{param.Name}' when calling action '{callActionStmt.ActionName}'");
                    }
                }
                sb.AppendLine();
            }

            // Hoist the callee's SET locals to the call site. When the callee
            // has an ON ERROR block, its SET names are collected too and the
            // OUTPUT and RETURN targets are reset to null before the call.
            bool hasErrorHandler = callAction.ErrorHandler != null && callAction.ErrorHandler.Count > 0;
            HashSet<string> longHoistNames = null;
            // Hoisting runs only when CalleeNeedsSetHoist returns true. Otherwise no SET
            // declarations and no ON ERROR resets are emitted.
            if (CalleeNeedsSetHoist(callAction))
            {
                var setNames = new HashSet<string>();
                CollectSetVariableNamesFromActionBody(callAction.Body, setNames);
                if (hasErrorHandler)
                    CollectSetVariableNamesFromActionBody(callAction.ErrorHandler, setNames);

                var hoistAssignments = new List<AssignmentExpression>();
                CollectAllSetAssignmentsFromActionBody(callAction.Body, hoistAssignments);
                if (hasErrorHandler)
                    CollectAllSetAssignmentsFromActionBody(callAction.ErrorHandler, hoistAssignments);

                // Type per `prev_` key from SET usage in the body.
                var hoistVarTypes = new Dictionary<string, ExpressionVarHolder.KeywordType>();
                foreach (var a in hoistAssignments)
                {
                    if (a.Identifier == null)
                        continue;
                    // Example: `SET "temp"` builds the key `prev_temp_value`. Assignments whose
                    // key is not in `setNames` are skipped and get no inferred type.
                    string prevKey = "prev_" + a.Identifier.Value.Trim('"') + "_value";
                    if (!setNames.Contains(prevKey))
                        continue;
                    var inferred = InferHoistAssignmentType(a);
                    // Two callee SETs of differing types are merged.
                    if (!hoistVarTypes.TryGetValue(prevKey, out var existing))
                        hoistVarTypes[prevKey] = inferred;
                    else
                        hoistVarTypes[prevKey] = MergeHoistKeywordTypes(existing, inferred);
                    // Only types other than None are written into variableTypes, so unknown
                    // inferences do not overwrite a type recorded earlier.
                    if (hoistVarTypes[prevKey] != ExpressionVarHolder.KeywordType.None)
                        variableTypes[prevKey] = hoistVarTypes[prevKey];
                }

                // Connector status INT values are hoisted as `long`.
                longHoistNames = CollectConnectorStatusLongHoistNames(
                    hoistAssignments,
                    setNames,
                    hoistVarTypes);
                // These names are added to the generator-wide activeLongHoistNames and stay there
                // after this call returns.
                foreach (var n in longHoistNames)
                    activeLongHoistNames.Add(n);

                // Ordinal ordering makes the emitted declaration order deterministic, independent
                // of HashSet iteration order.
                var orderedSetNames = setNames.OrderBy(n => n, StringComparer.Ordinal);
                foreach (var name in orderedSetNames)
                {
                    // If no type was inferred for a name, `kw` keeps the enum's default value.
                    hoistVarTypes.TryGetValue(name, out var kw);
                    var (csType, initVal) = GetHoistVariableDeclaration(kw);

                    // With an ON ERROR block, an OUTPUT's prev_<OUTPUT>_value
                    // hoist is nullable so it can be reset before the call.
                    bool nullableForOnError = false;
                    if (name.StartsWith("prev_", StringComparison.Ordinal)
                        && name.EndsWith("_value", StringComparison.Ordinal))
                    {
                        // Strips the prefix and suffix. Example: `prev_temp_value` (15 chars) →
                        // Substring(5, 15 − 5 − 6 = 4) → `temp`.
                        string bare = name.Substring(
                            "prev_".Length,
                            name.Length - "prev_".Length - "_value".Length);
                        if (hasErrorHandler
                            && callAction.Outputs != null
                            && callAction.Outputs.Any(o => string.Equals(
                                o, bare, StringComparison.Ordinal)))
                        {
                            (csType, initVal) = GetNullableOutputHoistDeclaration(kw);
                            nullableForOnError = true;
                        }
                    }

                    // The long override applies only to names typed INT. Under ON ERROR it becomes
                    // `long?` initialised to null; otherwise it is `long` initialised to 0.
                    if (longHoistNames.Contains(name) && kw == ExpressionVarHolder.KeywordType.INT)
                    {
                        if (nullableForOnError)
                        {
                            csType = "long?";
                            initVal = "null";
                        }
                        else
                        {
                            csType = "long";
                            initVal = "0";
                        }
                    }

                    // A name declared by an earlier statement is not declared again. It is only
                    // re-nulled when it is a nullable ON ERROR OUTPUT hoist, so a repeated CALL of
                    // the same action does not see the previous call's value.
                    if (declaredVariables.Contains(name))
                    {
                        if (nullableForOnError)
                        {
                            // Already declared; re-null before this CALL ACTION
                            // so a stale value is not carried over.
                            sb.AppendLine($"{name} = null; // reset OE OUTPUT hoist before CALL");
                        }
                    }
                    else
                    {
                        // New hoists are declared with their initial value and added to
                        // declaredVariables, which later output mapping checks first.
                        sb.AppendLine($"{csType} {name} = {initVal}; // callee SET hoist");
                        declaredVariables.Add(name);
                        if (kw != ExpressionVarHolder.KeywordType.None)
                            variableTypes[name] = kw;
                    }
                }

                // Pre-null the RETURN targets already known at the call site.
                foreach (var rv in hasErrorHandler ? callActionStmt.ReturnVariables
                                                    : new List<string>())
                {
                    // This loop runs only when the action has ON ERROR, and only for RETURN names
                    // that are already locals. After a failed body, they read null instead of a
                    // value left by an earlier call.
                    if (string.IsNullOrEmpty(rv))
                        continue;
                    if (!localVariables.Contains(rv))
                        continue;
                    sb.AppendLine($"{rv} = null; // reset OE RETURN before CALL");
                }
            }

            // Execute the action body with input variables available
            sb.AppendLine($"// Execute action body ({callAction.Body.Count} statements):");

            if (!callAction.Body.Any())
            {
                sb.AppendLine($"// WARNING: Action '{callActionStmt.ActionName}' has no body statements!");
            }

            // The body is generated in a raising scope when the action has an
            // ON ERROR block.
            var bodyResult = new System.Text.StringBuilder();
            // The depth is set to exactly 1 or 0 rather than incremented, so whether the inlined
            // body raises depends only on the callee's own ON ERROR. The caller's value is
            // restored in the finally, even if generation throws.
            int savedBodyScope = _raisingScopeDepth;
            _raisingScopeDepth = hasErrorHandler ? 1 : 0;
            try
            {
                foreach (var stmt in callAction.Body)
                {
                    // Poll the action deadline between body statements.
                    var stmtResult = Generate(stmt);
                    // An empty result becomes a warning comment with no deadline check. Every
                    // non-empty statement is preceded by CheckActionDeadline.
                    if (string.IsNullOrWhiteSpace(stmtResult))
                    {
                        bodyResult.AppendLine($"// WARNING: Empty statement generated from {stmt?.GetType().Name ?? "null"}");
                    }
                    else
                    {
                        bodyResult.AppendLine("globals.CheckActionDeadline();");
                        bodyResult.AppendLine(stmtResult);
                    }
                }
            }
            finally { _raisingScopeDepth = savedBodyScope; }
            string actionBodyCode = bodyResult.ToString();

            // A named ACTION's ON ERROR block applies to its own body.
            if (callAction.ErrorHandler != null && callAction.ErrorHandler.Count > 0)
            {
                // The tag takes the form `action:<name>`, for example `action:calc`. Errors are
                // recorded under the action's name, with null treated as empty.
                string sourceTag = "action:" + callAction.Name;
                actionBodyCode = GenerateOnErrorWrapper(
                    actionBodyCode, callAction.ErrorHandler, sourceTag, callAction.Name ?? "", isModel: false);
            }
            sb.Append(actionBodyCode);
            sb.AppendLine();

            // Map output variables to return variables with proper variable redeclaration
            sb.AppendLine($"// Output mapping info: Action has {callAction.Outputs.Count} outputs, Call has {callActionStmt.ReturnVariables.Count} return variables");

            // Mapping runs only when both sides are non-empty. Within the loop, OUTPUTs at
            // positions beyond the RETURN count are left unmapped.
            if (callAction.Outputs.Any() && callActionStmt.ReturnVariables.Any())
            {
                sb.AppendLine("// Map output variables to return variables:");
                for (int i = 0; i < callAction.Outputs.Count; i++)
                {
                    string outputVar = callAction.Outputs[i];
                    sb.AppendLine($"// Processing output #{i}: '{outputVar}'");

                    if (i < callActionStmt.ReturnVariables.Count)
                    {
                        string returnVar = callActionStmt.ReturnVariables[i];
                        sb.AppendLine($"// Mapping to return variable: '{returnVar}'");

                        // Prefer the declared prev_<output>_value, then the
                        // output local, and take its type.
                        string sourceVar = null;
                        ExpressionVarHolder.KeywordType sourceType = ExpressionVarHolder.KeywordType.None;

                        // The hoisted `prev_<output>_value` is preferred over a local with the
                        // output's own name. Its type comes from variableTypes when one is
                        // recorded.
                        string prevVarName = "prev_" + outputVar + "_value";
                        sb.AppendLine($"// Checking for declared variable: '{prevVarName}'");

                        if (declaredVariables.Contains(prevVarName))
                        {
                            sourceVar = prevVarName;
                            variableTypes.TryGetValue(prevVarName, out sourceType);
                        }
                        else if (localVariables.Contains(outputVar))
                        {
                            sourceVar = outputVar;
                            variableTypes.TryGetValue(outputVar, out sourceType);
                        }
                        else
                        {
                            sb.AppendLine($"// ERROR: Variable '{prevVarName}' not found in declaredVariables!");
                            sb.AppendLine($"// Available declared variables: {string.Join(", ", declaredVariables)}");
                            sb.AppendLine($"// Available local variables: {string.Join(", ", localVariables)}");
                            // Neither a hoist nor a local exists for this output, so generation
                            // fails after emitting diagnostic comments into the builder.
                            throw new Exception($"Output variable '{outputVar}' not found in action '{callActionStmt.ActionName}'. Make sure the variable is assigned in the action body.");
                        }

                        // With an ON ERROR block, RETURN targets are assigned
                        // without conversion and recorded as nullable.
                        string assignedValue;
                        // With ON ERROR, the source is assigned without conversion because it may
                        // be null after a handled failure. The RETURN name is tracked as nullable,
                        // and additionally as a nullable long when its hoist was made `long`.
                        bool nullableReturn = callAction.ErrorHandler != null && callAction.ErrorHandler.Count > 0;
                        if (nullableReturn)
                        {
                            assignedValue = sourceVar;
                            onErrorNullableReturnVars.Add(returnVar);
                            if (longHoistNames != null
                                && longHoistNames.Contains("prev_" + outputVar + "_value"))
                                onErrorNullableLongReturnVars.Add(returnVar);
                        }
                        else if (sourceType != ExpressionVarHolder.KeywordType.None)
                        {
                            // Without ON ERROR, a known source type is converted through the
                            // keyword overload. Example: an INT source `prev_n_value` →
                            // `globals.ConvertToInt(prev_n_value)`.
                            assignedValue = WrapWithTypeConversion(sourceVar, sourceType);
                        }
                        else
                        {
                            // No source type known — emit raw.
                            assignedValue = sourceVar;
                        }

                        // Rebind caller-scope RETURN targets that already exist.
                        if (declaredVariables.Contains(returnVar) || localVariables.Contains(returnVar))
                            sb.AppendLine($"{returnVar} = {assignedValue}; // OUTPUT: {outputVar} -> {returnVar} (rebind)");
                        else
                            sb.AppendLine($"var {returnVar} = {assignedValue}; // OUTPUT: {outputVar} -> {returnVar}");

                        // The RETURN variable is registered as both local and declared, and
                        // carries the source type, which may be None.
                        localVariables.Add(returnVar);
                        declaredVariables.Add(returnVar);
                        variableTypes[returnVar] = sourceType;
                    }
                }
            }
            else
            {
                sb.AppendLine("// WARNING: Output mapping skipped!");
                if (!callAction.Outputs.Any())
                    sb.AppendLine($"// - Action '{callActionStmt.ActionName}' has NO outputs defined");
                if (!callActionStmt.ReturnVariables.Any())
                    sb.AppendLine($"// - Call statement has NO return variables");
            }

            sb.AppendLine("// ════════════════════════════════════════════════════════");
            sb.AppendLine($"// END CALL ACTION: {callActionStmt.ActionName}");
            sb.AppendLine("// ════════════════════════════════════════════════════════");
            sb.AppendLine();

            return sb.ToString();
        }
        private string GenerateStoreClauses(ModelProvider model)
        {
            // A null or empty STORE list emits nothing.
            if (model.StoreClauses == null || !model.StoreClauses.Any())
                return string.Empty;

            var sb = new System.Text.StringBuilder();
            // Inside a handled scope, or for a model with an ON ERROR block, the checked store
            // variant is used so that store failures can be handled. Otherwise stores are
            // fire-and-forget.
            bool inhibitedContext = _handledScopeDepth > 0
                                    || (model.ErrorHandler != null && model.ErrorHandler.Count > 0);

            foreach (var storeDef in model.StoreClauses)
            {
                sb.AppendLine();
                sb.AppendLine($"// STORE Clause: Connection {storeDef.ConnectionName} - Table (Index): {storeDef.TableName}");

                // The emitted code refers to `modelData` for the condition and `updatedPayload`
                // for the payload, so the surrounding generated method has to declare both.
                if (storeDef.ConditionExpression != null)
                {
                    sb.AppendLine($"// Condition: {storeDef.Condition}");
                    // A conditional clause stores only when its generated condition holds. A
                    // clause with no condition stores unconditionally.
                    sb.AppendLine($"if ({GenerateStoreCondition(storeDef, model, "modelData")})");
                    sb.AppendLine("{");
                    sb.AppendLine($"    {StoreCall(storeDef, "updatedPayload", null, inhibitedContext)};");
                    sb.AppendLine("}");
                }
                else
                {
                    sb.AppendLine($"{StoreCall(storeDef, "updatedPayload", null, inhibitedContext)};");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// One store call for a prepared payload value (and an optional field
        /// list). Outside a handled on-error body the call is fire-and-forget;
        /// inside one it is the checked variant.
        /// </summary>
        private static string StoreCall(
            StoreDefinition storeDef,
            string payloadVar,
            string fieldsVar,
            bool checkedStore)
        {
            string conn = storeDef.ConnectionName;
            string table = storeDef.TableName;
            string fieldsArg = fieldsVar == null ? "" : ", " + fieldsVar;
            // A null `fieldsVar` omits the field argument. Example: connection "db", table "t",
            // `updatedPayload`, no fields, unchecked → `_ = globals.StoreDataByRouteAsync("db",
            // "t", updatedPayload)`, where the discard ignores the returned task.
            return checkedStore
                ? $"globals.StoreDataByRouteChecked(\"{conn}\", \"{table}\", {payloadVar}{fieldsArg})"
                : $"_ = globals.StoreDataByRouteAsync(\"{conn}\", \"{table}\", {payloadVar}{fieldsArg})";
        }
    }
}
