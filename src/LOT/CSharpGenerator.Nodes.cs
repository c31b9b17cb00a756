/*
 * Turns parsed rule-language tree nodes into C# source text through one type-switch dispatcher
 * that recurses into child nodes and returns the first matching branch's output. Expression
 * branches return a C# expression and usually record its KeywordType on the node's accumulator,
 * which parent branches such as binary operators and assignments read to pick conversions.
 * Statement branches return whole statements or blocks. Generation shares mutable state between
 * calls: the rule-context flag, the loop stack read by BREAK and CONTINUE, the declared and typed
 * variable sets, the expression cache, the local-variable set and the raising and handled scope
 * depths. Branches that change this state restore it in finally blocks, so an exception thrown
 * during generation does not leave stale state behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Rules;
using TalroTix.Serialization;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json.Linq;

namespace TalroTix.LOT
{
    using KeywordType = ExpressionVarHolder.KeywordType;
    using ModelTypeBehaviour = ModelProvider.ModelTypeBehaviour;

    /// <summary>The kind of loop being generated; BREAK and CONTINUE read the innermost one.</summary>
    public enum LoopGenKind
    {
        /// <summary>
        /// Only Repeat changes how CONTINUE is emitted: it becomes a goto to a label placed just
        /// before the stop check. While and ForEach get a plain C# continue.
        /// </summary>
        Repeat,
        While,
        ForEach
    }

    public partial class CSharpGenerator
    {
        /// <summary>
        /// Central dispatcher: generates the C# for one AST node. Statement nodes give statements,
        /// expression nodes give an expression and set the node's accumulator type.
        /// isRuleContext generates the node as inside a rule (event accessors read globals).
        /// </summary>
        public string Generate(ASTNode node, int parentPrecedence = int.MaxValue, bool isExpressionContext = false, bool inAIfClause = false, bool isRuleContext = false)
        {
            // Nothing changes when no rule context is requested, or when an outer call already set
            // it; only the outermost request sets the flag and clears it, so nested requests never
            // clear it early.
            if (!isRuleContext || _inRuleContext)
                return GenerateNode(node, parentPrecedence, isExpressionContext, inAIfClause);

            // While the flag is set, the session accessors (client id, endpoint, clean session,
            // disconnect reason, subscribe topic and QoS) read globals getters instead of the
            // action's local *_event variables.
            _inRuleContext = true;
            try
            {
                return GenerateNode(node, parentPrecedence, isExpressionContext, inAIfClause);
            }
            finally
            {
                // Resetting to false rather than to a saved value is enough here, because this
                // path is only taken when the flag was false on entry.
                _inRuleContext = false;
            }
        }

        /// <summary>
        /// Result of a JSON write or delete, converted back to the receiver variable's C# type.
        /// </summary>
        private static string ReceiverTyped(ASTNode receiver, string call)
        {
            // A null receiver or a missing accumulator counts as None, and the call text then
            // comes back unchanged.
            var type = receiver?.Acumulator?.Type ?? KeywordType.None;
            // Only string-typed receivers are wrapped. For a STRING variable cfg, the result is
            // globals.ConvertToString(globals.JsonSetMember(cfg, ...)), so the receiver keeps its
            // C# string type after the write.
            return type is KeywordType.STRING or KeywordType.TIME_STRING
                ? $"globals.ConvertToString({call})"
                : call;
        }

        /// <summary>
        /// Branches are tried in a fixed order and the first match returns. A node that matches no
        /// branch produces an empty string, which leaves nothing in the surrounding code.
        /// </summary>
        private string GenerateNode(ASTNode node, int parentPrecedence, bool isExpressionContext, bool inAIfClause)
        {
            // An absent child renders as the C# literal null, so optional children can be passed
            // in without a check.
            if (node == null) return "null";

            // Pre-built C# passes through verbatim, and its declared type becomes the accumulator
            // type so that parent operators can still convert it.
            if (node is CSharpLiteralNode csharpNode) // Handle CSharpLiteralNode
            {
                node.Acumulator.Type = csharpNode.Type;
                return csharpNode.Code;
            }

            // PublishPayload rules have their own generator. Every other rule generates its
            // statements under rule context and is then wrapped by RuleEncapsulation.
            if (node is RuleProvider rule)
            {
                if (rule.Operation == OperationType.PublishPayload)
                    return GeneratePublishPayloadRule(rule);

                var actionCode = new StringBuilder();

                // The flag is set directly here, so each nested Generate call sees rule context
                // without having to request it.
                _inRuleContext = true;
                try
                {
                    foreach (var statement in rule.Statements)
                    {
                        // Statements are generated with default arguments, one per line, in source
                        // order.
                        actionCode.AppendLine(Generate(statement));
                    }
                }
                finally
                {
                    _inRuleContext = false;
                }

                return RuleEncapsulation(rule, actionCode.ToString());
            }

            // Trigger statements are delegated whole to their own generator.
            if (node is TriggerStatement triggerStmt)
            {
                return GenerateTriggerStatement(triggerStmt);
            }

            // REPEAT runs its body first and checks the stop condition afterwards, so the body
            // executes at least once, and the loop ends as soon as the condition is true.
            if (node is RepeatExpression repeat)
            {
                var repeatNode = repeat;

                // Create a loop for the repeat
                var repeatVar = $"repeatCounter_{Guid.NewGuid().ToString("N").Substring(0, 6)}";

                // The stop condition is generated as an expression and placed inside if (...)
                // after the body, so it is evaluated once per pass.
                var repeatCount = Generate(repeatNode.RepeatCount, isExpressionContext: true);
                // CONTINUE inside REPEAT jumps to the stop check, so the counter still advances.
                var continueLabel = repeatVar + "_continue";
                // Pushing the loop here makes this REPEAT the innermost loop for BREAK and
                // CONTINUE in its body. The stored token is the label that CONTINUE jumps to.
                _loopGenStack.Push((LoopGenKind.Repeat, continueLabel));
                string repeatBody;
                try
                {
                    // Body statements are generated while the loop entry is on the stack and
                    // joined with newlines.
                    repeatBody = string.Join("\n", repeatNode.Body.Select(stmt => Generate(stmt)));
                }
                finally
                {
                    // The pop sits in finally, so a failure while generating the body cannot leave
                    // a stale loop entry that would let a later BREAK outside any loop pass the
                    // check.
                    _loopGenStack.Pop();
                }

                // The run's snapshotted limits bound the loop's iterations and memory; going past
                // either raises a catchable error.
                var code = $@"
                long {repeatVar} = 0;
                var {repeatVar}_budget = new LotLoopBudget(""LOOP"", globals.LoopMemoryBytes);
                while (true)
                {{
                    if ({repeatVar} >= globals.MaxLoopIterations) throw new InvalidOperationException(""LOOP exceeded "" + globals.MaxLoopIterations + "" iterations"");
                    globals.CheckActionDeadline();
                    {repeatVar}_budget.Check();
                    {repeatBody}

                    {continueLabel}: ;
                    if ({repeatCount})
                    {{
                        break;
                    }}

                    {repeatVar}++;
                }}
                ";

                // The emitted block has no enclosing braces, so its counter and budget variables
                // land in the surrounding scope; the random six-character suffix keeps two REPEATs
                // in one scope from colliding. The counter is checked before each pass and
                // incremented after the stop check: with MaxLoopIterations at 3, passes run at
                // counts 0, 1 and 2, and the fourth check, at count 3, throws.
                return code;
            }


            // The user and client forms are matched by the type of the object node, before the
            // general form that calls Contains on whatever the object generates.
            if (node is ContainsExpression contains)
            {
                // Handle different containment operations based on context.
                // Check UserObjectExpression before ClientObjectExpression so `@user.x`
                // is matched first.

                if (contains.Object is UserObjectExpression)
                {
                    // A bare variable item stands for a property name, not a value. For example,
                    // an item variable role becomes globals.CheckUserProperty("role"); any other
                    // item is generated as an expression.
                    var item = contains.Item is VariableExpression v ? $"\"{v.Name}\"" : Generate(contains.Item);
                    node.Acumulator.Type = KeywordType.BOOL;
                    return $"globals.CheckUserProperty({item})";
                }

                if (contains.Object is ClientObjectExpression)
                {
                    // The same rule applies to the client form: a bare variable is passed as its
                    // name in quotes, and the result is typed BOOL.
                    var item = contains.Item is VariableExpression v ? $"\"{v.Name}\"" : Generate(contains.Item);
                    node.Acumulator.Type = KeywordType.BOOL;
                    return $"globals.GetClientId().Contains({item})";
                }

                // The general form sets no accumulator type, and the Contains overload is resolved
                // when the generated C# is compiled, from the types of the generated object and
                // item.
                var obj = Generate(contains.Object);
                var containsItem = Generate(contains.Item);
                return $"{obj}.Contains({containsItem})";
            }

            if (node is UserInGroupExpression userInGroup)
            {
                node.Acumulator.Type = KeywordType.BOOL;
                // Only double quotes are escaped before the group name is placed inside a C#
                // string literal.
                var sanitized = userInGroup.GroupName.Replace("\"", "\\\"");
                return $"globals.IsUserInGroup(\"{sanitized}\")";
            }

            if (node is RegexMatchExpression regexMatch)
            {
                node.Acumulator.Type = KeywordType.BOOL;
                // The source is generated in expression context, so an if-style node here becomes
                // a ternary instead of a statement.
                var sourceCode = Generate(regexMatch.Source, isExpressionContext: true);
                // String literal patterns are emitted as verbatim C# strings; any other
                // pattern is generated as an expression.
                string patternCode;
                // Literal patterns go through GenerateRegexPattern; variables and other
                // expressions are evaluated at runtime and passed as the pattern value.
                if (IsStringLiteral(regexMatch.Pattern))
                {
                    patternCode = GenerateRegexPattern(regexMatch.Pattern);
                }
                else
                {
                    patternCode = Generate(regexMatch.Pattern, isExpressionContext: true);
                }
                var matchExpr = $"globals.MatchesRegex({sourceCode}, {patternCode})";
                // A negated match is wrapped in parentheses as a whole, so the ! cannot bind to
                // only part of a larger expression.
                return regexMatch.Negate ? $"(!{matchExpr})" : matchExpr;
            }

            if (node is TopicExistsExpression topicExists)
            {
                // The topic name may be any expression, so a dynamically built topic is checked at
                // runtime.
                node.Acumulator.Type = KeywordType.BOOL;
                string topicNameCode = Generate(topicExists.TopicName, isExpressionContext: true);
                return $"globals.TopicExists({topicNameCode})";
            }

            // The user and client objects always read globals, whether or not the code is inside a
            // rule.
            if (node is UserObjectExpression)
            {
                // The user of the current invocation
                return "globals.GetUser()";
            }
            if (node is ClientObjectExpression)
            {
                return "globals.GetClientId()";
            }
            // Outside a rule this reads clientid_event, which every action declares in its
            // preamble; inside a rule it calls the globals getter.
            if (node is ClientIdExpression)
            {
                if (!_inRuleContext)
                    return "clientid_event";
                return "globals.GetClientId()";
            }

            // The *_event locals used outside rule context here and below are declared only in
            // actions with a client connect, disconnect or subscribe trigger, so these reads
            // compile only under those triggers.
            if (node is SessionEndpointExpression)
            {
                if (!_inRuleContext)
                    return "endpoint_event";
                return "globals.GetEndpoint()";
            }

            if (node is CleanSessionExpression)
            {
                if (!_inRuleContext)
                    return "cleansession_event";
                return "globals.GetCleanSession()";
            }

            if (node is DisconnectReasonExpression)
            {
                if (!_inRuleContext)
                    return "disconnectreason_event";
                return "globals.GetDisconnectReason()";
            }

            if (node is SubscribeTopicExpression)
            {
                if (!_inRuleContext)
                    return "subscribetopic_event";
                return "globals.GetSubscribeTopic()";
            }

            // The QoS local is declared as int in the action preamble, unlike the other session
            // locals, which are strings.
            if (node is SubscribeQosExpression)
            {
                if (!_inRuleContext)
                    return "subscribeqos_event";
                return "globals.GetSubscribeQos()";
            }

            if (node is FilterNode filter)
            {
                return "// TODO: FilterNode standalone usage, if any";
            }

            // A model publish takes precedence over transformations; only a non-model publish that
            // has transformations uses the transform path, and everything else is a plain publish.
            if (node is PublishStatement pub)
            {
                if (pub.IsModelPublish)
                {
                    return GeneratePublishWithModel(pub);
                }
                else if (pub.Transformations.Count > 0)
                {
                    return GenerateTransformPublish(pub);
                }
                else
                {
                    return GeneratePlainPublish(pub);
                }
            }

            // Environment variable assignment: set env.VAR "value" / set secret.VAR "value"
            if (node is EnvSetStatement envSet)
            {
                // A missing value becomes an empty string literal. The value is wrapped in
                // parentheses before ToString, so an operator expression like a + 1 is converted
                // as a whole: (a + 1).ToString().
                var valueCode = envSet.ValueExpression != null
                    ? Generate(envSet.ValueExpression)
                    : "\"\"";

                // Secrets and plain environment variables use separate globals setters; the
                // variable name is placed directly inside the string literal.
                if (envSet.IsSecret)
                    return $"globals.SetSecret(\"{envSet.VarName}\", ({valueCode}).ToString());";

                return $"globals.SetEnv(\"{envSet.VarName}\", ({valueCode}).ToString());";
            }

            // delete env.VAR / delete secret.VAR
            if (node is EnvDeleteStatement envDel)
            {
                // Deletion follows the same split between secret and plain environment stores.
                if (envDel.IsSecret)
                    return $"globals.DeleteSecret(\"{envDel.VarName}\");";

                return $"globals.DeleteEnv(\"{envDel.VarName}\");";
            }

            // Environment variable read: env.VAR / secret.VAR
            if (node is EnvGetExpression envGet)
            {
                // Reads return the globals getter call and set no accumulator type.
                if (envGet.IsSecret)
                    return $"globals.GetSecret(\"{envGet.VarName}\")";

                return $"globals.GetEnv(\"{envGet.VarName}\")";
            }

            // The Python, MCP tool, LLM, agent and action call statements below are each delegated
            // whole to their own generator.
            if (node is CallPythonStatement callPythonStmt)
            {
                return GenerateCallPythonStatement(callPythonStmt);
            }

            if (node is CallMcpToolStatement callMcpStmt)
            {
                return GenerateCallMcpToolStatement(callMcpStmt);
            }

            if (node is CallLlmStatement callLlmStmt)
            {
                return GenerateCallLlmStatement(callLlmStmt);
            }

            if (node is CallAgentStatement callAgentStmt)
            {
                return GenerateCallAgentStatement(callAgentStmt);
            }

            if (node is CallActionStatement callActionStmt)
            {
                return GenerateCallActionStatement(callActionStmt);
            }

            // Both operands are generated first, because generating a node is what fills in its
            // accumulator type, which the conversion logic below reads.
            if (node is BinaryExpression binaryNode)
            {
                // Operands get this operator's precedence as their parent precedence, so a looser
                // child operator adds its own parentheses.
                int currentPrecedence = GetOperatorPrecedence(binaryNode.Operator);
                string left = GenerateWithPrecedence(binaryNode.Left, currentPrecedence);
                string right = GenerateWithPrecedence(binaryNode.Right, currentPrecedence);

                // Infer types
                var leftType = binaryNode.Left.Acumulator.Type;
                // These are the operand types before any conversion, and every branch below tests
                // against them.
                var rightType = binaryNode.Right.Acumulator.Type;
                // Set the accumulator type for this binary expression
                binaryNode.Acumulator.Type = InferBinaryResultType(binaryNode.Operator, leftType, rightType);

                // HandleTypeConversions can rewrite both operand texts and the operator itself.
                var (convertedLeft, convertedRight, newOperator) = HandleTypeConversions(
                    binaryNode.Operator, leftType, rightType, left, right, binaryNode.Left, binaryNode.Right);
                left = convertedLeft;
                right = convertedRight;
                // The rewritten operator is stored back on the tree node, so the checks below, and
                // any later generation of the same node, see the new operator.
                binaryNode.Operator = newOperator;

                // Equality and logical operators between two STRING/untyped operands
                // are compared as strings at runtime.
                bool bothOpsStringOrNone =
                    (leftType == KeywordType.STRING || leftType == KeywordType.None) &&
                    (rightType == KeywordType.STRING || rightType == KeywordType.None) &&
                    !IsNumericType(leftType) && !IsNumericType(rightType) &&
                    currentPrecedence < 2;
                // Only operators whose GetOperatorPrecedence value is below 2 take this path, and
                // only when neither side is known to be numeric.
                if (bothOpsStringOrNone)
                    {
                        // Both = and == compare as strings. For example, status = "on" with an
                        // untyped status variable becomes
                        // globals.CompareAsString(prev_status_value, "on").
                        if (binaryNode.Operator == TokenType.EQUALS || binaryNode.Operator == TokenType.EQUALS_EQUALS)
                        {
                            var callCode = $"globals.CompareAsString({left}, {right})";
                            // Parentheses are added whenever this operator's precedence number is
                            // below the parent's; at top level the parent is int.MaxValue, so a
                            // top-level comparison is always parenthesized.
                            return currentPrecedence < parentPrecedence ? $"({callCode})" : callCode;
                        }
                        if (binaryNode.Operator == TokenType.NOT_EQUALS)
                        {
                            // The negation is placed before the call, so the parenthesis rule
                            // wraps the whole negated call.
                            var wrapped = $"!globals.CompareAsString({left}, {right})";
                            return currentPrecedence < parentPrecedence ? $"({wrapped})" : wrapped;
                        }
                        // Logical operators between string or untyped operands use the plain
                        // symbol and return here, so they never reach the string concatenation
                        // path below.
                        if (IsLogicalOperator(binaryNode.Operator))
                        {
                            var op = GetOperatorSymbol(binaryNode.Operator);
                            var opCode = $"{left} {op} {right}";
                            return currentPrecedence < parentPrecedence ? $"({opCode})" : opCode;
                        }
                    }

                // String concatenation optimization for post-optimized nodes
                if (binaryNode.Operator == TokenType.PLUS &&
                    (leftType == KeywordType.STRING || rightType == KeywordType.STRING))
                {
                    // A + with a STRING on either side is handed to OptimizeStringConcatenation
                    // instead of emitting a plain +.
                    var optimizedCode = OptimizeStringConcatenation(binaryNode, left, right, leftType, rightType);
                    return currentPrecedence < parentPrecedence ? $"({optimizedCode})" : optimizedCode;
                }

                // Every other case emits left, symbol and right, parenthesized under the same
                // precedence rule.
                string opSymbol = GetOperatorSymbol(binaryNode.Operator);
                var code = $"{left} {opSymbol} {right}";

                return currentPrecedence < parentPrecedence ? $"({code})" : code;
            }

            // This branch must come before the plain assignment branch, because both match
            // AssignmentExpression; only nodes without an identifier but with a JSON target take
            // it.
            if (node is AssignmentExpression jsonAssign && jsonAssign.Identifier == null && jsonAssign.JsonLValue != null)
            {
                // SET x.JSON.a.b TO value: the member is written into the receiver variable.
                string receiver = Generate(jsonAssign.JsonLValue.Source);
                // The value is generated at top precedence in expression context, so it needs no
                // extra parentheses inside the call.
                string memberValue = Generate(jsonAssign.Value, int.MaxValue, true);
                // Transformations rewrite a string copy of the value in place, as for a plain SET.
                var transformCode = new StringBuilder();
                // With transformations, the value is first copied as a string into a fresh
                // variable, and each step rewrites that variable; the member is then written from
                // that string.
                if (jsonAssign.Transformations.Count > 0)
                {
                    // NextCatchVariable supplies a fresh name, so several transformed writes in
                    // one scope do not collide.
                    string transformVar = NextCatchVariable("SetValue");
                    transformCode.AppendLine($"string {transformVar} = globals.ConvertToString({memberValue});");
                    foreach (var transform in jsonAssign.Transformations)
                        transformCode.AppendLine(GenerateTransformationStep(transform, transformVar, false));
                    memberValue = transformVar;
                }
                // The JSON path is emitted as an array of steps, which is the form JsonSetMember
                // takes.
                string steps = EmitJsonPathStepsArray(jsonAssign.JsonLValue.Path);
                string setCall = $"globals.JsonSetMember({receiver}, {steps}, {memberValue})";
                // Any transformation statements come first. The receiver is then reassigned with
                // the updated document, converted back to a string if the receiver is
                // string-typed. Example with STRING cfg: cfg =
                // globals.ConvertToString(globals.JsonSetMember(cfg, steps, 5));
                return $"{transformCode}{receiver} = {ReceiverTyped(jsonAssign.JsonLValue.Source, setCall)};";
            }

            if (node is AssignmentExpression assign)
            {
                // The quotes are trimmed and the name is rewritten to the prev_<name>_value form,
                // so "count" becomes prev_count_value, the same spelling that hoisting and
                // variable reads use.
                string varName = assign.Identifier.Value.Trim('"');

                // Assigned variables use the prev_<name>_value form to distinguish
                // them from input values.
                varName = "prev_" + varName + "_value";

                // When ``as &lt;type&gt;`` was given, push the explicit target type into
                // the RHS accumulator BEFORE generating it, so typed readers emit the
                // matching conversion.
                if (assign.ExplicitSetType.HasValue && assign.Value != null)
                {
                    // Setting the type before Generate lets typed readers inside the value, such
                    // as JSON member reads, emit the matching conversion.
                    assign.Value.Acumulator.Type = assign.ExplicitSetType.Value;
                }

                // Generate the base expression — respect the value's natural type
                string setAssignExpressionStr = Generate(assign.Value);

                // The explicit ``as &lt;type&gt;`` wins; otherwise the RHS type is used.
                // An untyped assignment does not overwrite a known type.
                var assignedType = assign.ExplicitSetType ?? assign.Value?.Acumulator.Type ?? KeywordType.None;
                // A known type is always recorded. None is recorded only when no known type exists
                // yet, so set x as INT followed by an untyped set of x keeps x as INT.
                if (assignedType != KeywordType.None || !variableTypes.TryGetValue(varName, out var knownType) || knownType == KeywordType.None)
                {
                    variableTypes[varName] = assignedType;
                }

                // The output may span several lines: the assignment itself followed by one line
                // per transformation step.
                var assignCode = new System.Text.StringBuilder();
                
                // Check if variable has been declared yet
                if (!declaredVariables.Contains(varName))
                {
                    // First declaration - use 'var'
                    assignCode.AppendLine($"var {varName} = {setAssignExpressionStr};");
                    // declaredVariables already holds every name hoisted for the current action,
                    // so inside actions this branch is normally taken only by names that were not
                    // hoisted, such as those set in rules.
                    declaredVariables.Add(varName);
                }
                else
                {
                    // Variable already declared - just assign without 'var' keyword
                    assignCode.AppendLine($"{varName} = {setAssignExpressionStr};");
                }

                // Emit chained transformation steps exactly like the model flow
                var destVar = varName;
                // Transformation steps run after the assignment and rewrite the destination
                // variable in place.
                foreach (var transform in assign.Transformations)
                {
                    assignCode.AppendLine(GenerateTransformationStep(transform, destVar, false));
                }

                return assignCode.ToString();
            }

            // The node's value text is returned unchanged, with no accumulator type set.
            if (node is ConsumptionExpression callExpr)
            {
                return callExpr.Value;
            }

            // ALLOW and DENY end the generated method with true or false, respectively.
            if (node is AllowDenyStatement allowNode)
            {
                if (!allowNode.IsAllow)
                {
                    return "return false;\n";
                }

                return "return true;\n";
            }

            if (node is UnaryOperationExpression unaryNode)
            {
                // The operator symbol is placed directly before the operand text with no added
                // parentheses.
                string operand = Generate(unaryNode.Operand);
                string symbol = GetOperatorSymbol(unaryNode.Operator);
                return $"{symbol}{operand}";
            }

            if (node is IfStatement ifStmt)
            {
                // In expression context an IF becomes a C# conditional expression; only the first
                // statement of each branch becomes its value.
                if (isExpressionContext)
                {
                    // Build conditional expression for both if-then-else and if-elseif statements
                    string condition = GenerateCondition(ifStmt.Condition, isExpressionContext: true);
                    // An empty true body makes First throw while the code is being generated.
                    string truePart = Generate(ifStmt.TrueBody.First(), int.MaxValue, isExpressionContext: true);
                    
                    // Regular else uses its first statement; an else-if chain takes precedence;
                    // without either the value is null
                    string falsePart = ifStmt.FalseBody.Count > 0
                        ? Generate(ifStmt.FalseBody.First(), int.MaxValue, isExpressionContext: true)
                        : "null";
                    // An else-if chain replaces any plain else value and recurses, giving nested
                    // conditionals such as (a ? 1 : (b ? 2 : null)).
                    if (ifStmt.ElseIfStatement != null)
                    {
                        // Else-if - recursively generate the nested if-elseif-else expression
                        falsePart = Generate(ifStmt.ElseIfStatement, int.MaxValue, isExpressionContext: true);
                    }
                     
                    return $"({condition} ? {truePart} : {falsePart})";
                }

                // In statement form every statement of each branch is generated. falseCode is null
                // when there is no else body, which is what selects the fallbacks below.
                string conditionCode = GenerateCondition(ifStmt.Condition);
                string trueCode = string.Join("\n", ifStmt.TrueBody.Select(stmt => Generate(stmt)));
                string falseCode = ifStmt.FalseBody.Count > 0 ? string.Join("\n", ifStmt.FalseBody.Select(stmt => Generate(stmt))) : null;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"if ({conditionCode})");
                sb.AppendLine("{");
                sb.AppendLine(trueCode);
                sb.AppendLine("}");

                // The recursive call returns text that starts with if, so appending it after "else
                // " produces an else if chain.
                if (ifStmt.ElseIfStatement != null)
                {
                    sb.Append("else ");
                    // Recursive call - Generate returns the full statement
                    sb.Append(Generate(ifStmt.ElseIfStatement));
                }
                else if (falseCode != null)
                {
                    sb.AppendLine("else");
                    sb.AppendLine("{");
                    sb.AppendLine(falseCode);
                    sb.AppendLine("}");
                }
                else if (_inRuleContext)
                {
                    // Implicit rule else; see ImplicitRuleElseReturn
                    sb.AppendLine("else");
                    sb.AppendLine("{");
                    sb.Append(ImplicitRuleElseReturn(ifStmt));
                    sb.AppendLine("}");
                }

                return sb.ToString();
            }


            // Names are resolved in this order: store condition fields, action locals, model
            // fields, set-declared variables (underscored spelling first, then as written), model
            // field resolvers, and finally the raw name. The first match wins.
            if (node is VariableExpression varNode)
            {
                // Get the variable name without $ if it's a string
                string varName = varNode.Name?.Trim('"') ?? "";

                // Store condition fields resolve against the stored model data
                if (_storeConditionFields != null && _storeConditionFields.TryGetValue(varName, out var storeFilterField))
                {
                    // Item1 is the C# code that reads the stored field, and Item2 is its type.
                    varNode.Acumulator.Type = storeFilterField.Item2;
                    return storeFilterField.Item1;
                }

                // Check if it's a local action variable (shadows everything)
                if (localVariables.Contains(varName))
                {
                    if (variableTypes.TryGetValue(varName, out var localKeywordType))
                        varNode.Acumulator.Type = localKeywordType;
                    // Action inputs and locals keep their own names and shadow model fields with
                    // the same spelling.
                    return varName;
                }

                // Dots become underscores, so sensor.temp is looked up as the model field
                // sensor_temp.
                var fieldName = varName.Replace('.', '_');

                // Check if it's a model field variable (in active scope)
                if (variableFields.TryGetValue(fieldName, out var field))
                {
                    // The model field's declared type becomes the accumulator type, so comparisons
                    // and arithmetic on it convert correctly.
                    varNode.Acumulator.Type = field.SpecificType.Type;
                    // If the field has already been assigned this round (assignedVariables),
                    // reference the new value; otherwise reference the stored previous value.
                    if (assignedVariables.Contains(varName))
                        return fieldName + "_value";
                    // For example, sensor_temp reads sensor_temp_value once it has been assigned
                    // in this round, and prev_sensor_temp_value before that.
                    return "prev_" + fieldName + "_value";
                }

                // Variables declared by a ``set`` assignment: underscored spelling first,
                // then the name as written.
                var prevFieldVar = "prev_" + fieldName + "_value";
                // For a dotted name such as a.b, prev_a_b_value is tried before prev_a.b_value;
                // for a name without dots both spellings are the same.
                if (declaredVariables.Contains(prevFieldVar))
                {
                    if (variableTypes.TryGetValue(prevFieldVar, out var prevFieldKw))
                        varNode.Acumulator.Type = prevFieldKw;
                    return prevFieldVar;
                }

                var prevVar = "prev_" + varName + "_value";
                if (declaredVariables.Contains(prevVar))
                {
                    if (variableTypes.TryGetValue(prevVar, out var prevKw))
                        varNode.Acumulator.Type = prevKw;
                    return prevVar;
                }

                // Model field references while initialising a published model
                if (_modelFieldResolvers != null && _modelFieldResolvers.TryGetValue(varName, out var resolvedField))
                {
                    // These resolvers are only set while a published model's fields are being
                    // initialised.
                    return resolvedField;
                }

                // Last resort: return the raw variable name
                return varName;
            }

            // The topic name is placed inside a string literal, and the payload is read as a
            // boolean.
            if (node is TopicExpression topicExpr)
            {
                return $"globals.GetTopicPayloadAsBoolean(\"{topicExpr.TopicName}\")";
            }

            if (node is GetExpression getExpr)
            {
                // GenerateGetTopicResolveCall produces the topic argument that both forms below
                // share.
                var getTopicCode = GenerateGetTopicResolveCall(getExpr);

                // An untyped GET passes null as its default.
                if (getExpr.SpecificType == KeywordType.None)
                {
                    return $"globals.TryGetTopicPayload({getTopicCode}, null)";
                }
                else
                {
                    // A typed GET casts to the C# type for the requested type and passes that
                    // type's default. For INT the output is (the C# type for INT)
                    // globals.TryGetTopicPayloadAsType(topic, ExpressionVarHolder.KeywordType.INT,
                    // its default, "", false).
                    var castType = GetCSharpType(getExpr.SpecificType);
                    var defaultValue = GetDefaultValueForType(getExpr.SpecificType);
                    return $"({castType}) globals.TryGetTopicPayloadAsType({getTopicCode}, ExpressionVarHolder.KeywordType.{getExpr.SpecificType}, {defaultValue}, \"\", false)";
                }
            }

            // GET MODEL is delegated whole to GenerateGetModelExpression.
            if (node is GetModelExpression getModelExpr)
            {
                return GenerateGetModelExpression(getModelExpr);
            }

            if (node is ProtoKeyExpression protoKeyExpr)
            {
                // Field path is emitted as a C# string literal by default. When the path
                // node is a VariableExpression, substitute the live C# local instead.
                string fieldPathCode = protoKeyExpr.FieldPathNode is VariableExpression
                    ? Generate(protoKeyExpr.FieldPathNode, parentPrecedence, isExpressionContext, inAIfClause)
                    : $"\"{protoKeyExpr.FieldPath}\"";

                // A missing model name becomes the C# literal null, not a quoted string.
                string modelLitArg = protoKeyExpr.ModelName != null ? $"\"{protoKeyExpr.ModelName}\"" : "null";

                // Source is the current message bytes, a topic read, or a Base64 string.
                string protoCode;
                // The current message is read from payload_bytes_event, which only topic-triggered
                // actions declare.
                if (protoKeyExpr.Source is PayloadExpression)
                {
                    protoCode = $"globals.GetProtoFieldValue(payload_bytes_event, {fieldPathCode}, {modelLitArg})";
                }
                else if (protoKeyExpr.Source is GetExpression || protoKeyExpr.Source is TopicPositionExpression)
                {
                    // Topic sources generate a topic text, and the payload bytes are fetched from
                    // that topic at runtime.
                    var sourceCode = Generate(protoKeyExpr.Source, parentPrecedence, isExpressionContext, inAIfClause);
                    protoCode = $"globals.GetProtoFieldValue(globals.GetTopicPayloadBytes({sourceCode}), {fieldPathCode}, {modelLitArg})";
                }
                else
                {
                    // Any other source is treated as text holding Base64-encoded protobuf.
                    var fallbackSourceCode = Generate(protoKeyExpr.Source, parentPrecedence, isExpressionContext, inAIfClause);
                    protoCode = $"globals.GetProtoFieldFromBase64({fallbackSourceCode}, {fieldPathCode}, {modelLitArg})";
                }

                // Untyped and STRING reads return the field value without parsing.
                if (protoKeyExpr.SpecificType == KeywordType.None || protoKeyExpr.SpecificType == KeywordType.STRING)
                {
                    return protoCode;
                }

                // INT, DOUBLE and BOOL go through the SafeParse helpers; any other type falls back
                // to the unparsed value.
                return protoKeyExpr.SpecificType switch
                {
                    KeywordType.INT    => $"globals.SafeParseInt({protoCode})",
                    KeywordType.DOUBLE => $"globals.SafeParseDouble({protoCode})",
                    KeywordType.BOOL   => $"globals.SafeParseBool({protoCode})",
                    _                  => protoCode
                };
            }

            if (node is PayloadTypeCheckExpression ptc)
            {
                // A payload source reads the triggering message's payload_event local; any other
                // source is generated normally.
                var sourceCode = ptc.Source is PayloadExpression
                    ? "payload_event"
                    : Generate(ptc.Source, parentPrecedence, isExpressionContext, inAIfClause);
                return ptc.IsProto
                    ? $"globals.IsProtobuf({sourceCode})"
                    : $"globals.IsJson({sourceCode})";
            }

            if (node is JsonKeyExpression jsonKeyExpr)
            {
                // Source should evaluate to a string containing JSON
                var sourceCode = Generate(jsonKeyExpr.Source, parentPrecedence, isExpressionContext, inAIfClause);

                // Check if the JsonPathNode is a VariableExpression (backtick-wrapped dynamic key)
                // Generate() will return the variable name for VariableExpressions — use that directly
                string jsonPathCode;
                // A backtick-wrapped dynamic key is a VariableExpression, so its resolved C#
                // variable supplies the path at runtime.
                if (jsonKeyExpr.JsonPathNode is VariableExpression)
                {
                    jsonPathCode = Generate(jsonKeyExpr.JsonPathNode, parentPrecedence, isExpressionContext, inAIfClause);
                }
                else
                {
                    // A static path is emitted as a string literal without escaping.
                    jsonPathCode = $"\"{jsonKeyExpr.JsonPath}\"";
                }

                // Untyped reads return the raw value; typed reads wrap the same call below.
                if (jsonKeyExpr.SpecificType == KeywordType.None)
                {
                    return $"globals.GetJsonKeyValue({sourceCode}, {jsonPathCode})";
                }
                else
                {

                    // innerCode is the shared untyped read that every typed case builds on.
                    var innerCode = $"globals.GetJsonKeyValue({sourceCode}, {jsonPathCode})";
                    var castType = GetCSharpType(jsonKeyExpr.SpecificType);

                    switch (jsonKeyExpr.SpecificType)
                    {
                        case KeywordType.INT:
                            {
                                // Numeric and boolean types go through the SafeParse helpers.
                                return $"globals.SafeParseInt({innerCode})";
                            }
                        case KeywordType.DOUBLE:
                            {
                                return $"globals.SafeParseDouble({innerCode})";
                            }
                        case KeywordType.BOOL:
                            {
                                return $"globals.SafeParseBool({innerCode})";
                            }
                        case KeywordType.STRING:
                            {
                                return innerCode;
                            }
                        // Arrays and objects are deserialized into the C# type for the requested
                        // type with JsonConvert, which the code compiling the generated source
                        // must have in scope.
                        case KeywordType.ARRAY:
                        case KeywordType.OBJECT:
                            {
                                return $"JsonConvert.DeserializeObject<{castType}>({innerCode})";
                            }
                        // TIME_STRING and every unlisted type return the raw read without
                        // conversion.
                        case KeywordType.TIME_STRING:
                            return $"{innerCode}";
                        default:
                            return $"{innerCode}";
                    }
                }
            }

            if (node is TopicPositionExpression dynTopicExpr)
            {
                // The position is emitted as a literal argument, and the topic is always the one
                // that triggered the run.
                var result = $"globals.GetTopicPosition(globals.TriggeredTopic, {dynTopicExpr.Position})";
                // Caching gives back a variable name, so every use of the same position shares one
                // call. Its declaration is emitted by the action or model branch from
                // expressionCache, before the body.
                return GetOrCreateCachedExpression(result, "GetTopicPosition");
            }

            if (node is PayloadExpression payloadExpr)
            {
                // ``$payload.bytes`` reads the raw payload bytes of the triggering message.
                if (payloadExpr.SpecificType == KeywordType.BYTES)
                {
                    // A BYTES read uses the raw-bytes local, which only topic-triggered actions
                    // declare.
                    return "payload_bytes_event";
                }

                if (payloadExpr.SpecificType == KeywordType.None)
                {
                    // An untyped read is the payload string local itself.
                    return "payload_event";
                }
                else
                {
                    // Typed reads fetch the triggering topic's payload as the requested type, cast
                    // to the matching C# type, with that type's default as the fallback.
                    var castType = GetCSharpType(payloadExpr.SpecificType);
                    var defaultValue = GetDefaultValueForType(payloadExpr.SpecificType);
                    return ($"({castType}) globals.TryGetTopicPayloadAsType(globals.TriggeredTopic, ExpressionVarHolder.KeywordType.{payloadExpr.SpecificType}, {defaultValue}, \"\", false)");
                }

            }

            if (node is TimestampExpression timestampNode)
            {
                if (node is TimestampExpression timestampNode2)
                {
                    string resultCode;
                    string functionName;
                    
                    // ISO and UTC use GetFormattedTimestamp with that name. UNIX and UNIX_MS use
                    // the UNIX variant with "UNIX" and "UNIX-MS". Custom and any other format pass
                    // the node's own format text.
                    switch (timestampNode2.FormatType)
                    {
                        case TimestampExpression.TimestampFormat.ISO:
                            resultCode = $"globals.GetFormattedTimestamp(\"ISO\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                        case TimestampExpression.TimestampFormat.UTC:
                            resultCode = $"globals.GetFormattedTimestamp(\"UTC\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                        case TimestampExpression.TimestampFormat.UNIX:
                            resultCode = $"globals.GetFormattedTimestampUNIX(\"UNIX\")";
                            functionName = "GetFormattedTimestampUNIX";
                            break;
                        case TimestampExpression.TimestampFormat.UNIX_MS:
                            resultCode = $"globals.GetFormattedTimestampUNIX(\"UNIX-MS\")";
                            functionName = "GetFormattedTimestampUNIX";
                            break;
                        case TimestampExpression.TimestampFormat.Custom:
                            resultCode = $"globals.GetFormattedTimestamp(\"{timestampNode.TimeFormat}\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                        default:
                            resultCode = $"globals.GetFormattedTimestamp(\"{timestampNode.TimeFormat}\")";
                            functionName = "GetFormattedTimestamp";
                            break;
                    }
                    
                    // Because the call is cached, every timestamp with the same format in one
                    // action shares a single value, computed where the cached declarations run,
                    // ahead of the body.
                    return GetOrCreateCachedExpression(resultCode, functionName);
                }
            }

            if (node is EncodeBase64Expression encodeB64)
            {
                // A missing source encodes an empty string.
                var srcCode = encodeB64.Source != null ? Generate(encodeB64.Source) : "\"\"";
                // A BYTES value encodes to its exact image; any other value encodes its text.
                var srcVar = NextCatchVariable("EncodeSource");
                // The switch expression checks the runtime value: a byte[] is encoded from its raw
                // bytes, and anything else from its text. The var arm also matches null, so a null
                // value passes null to EncodeBase64. Each arm scopes its own variable, so one name
                // serves both.
                return $"(((object)({srcCode})) switch {{ byte[] {srcVar} => System.Convert.ToBase64String({srcVar}), var {srcVar} => globals.EncodeBase64({srcVar}?.ToString()) }})";
            }

            if (node is BytesFromBase64Expression bytesFromB64)
            {
                // A missing source decodes an empty string, and any other value is converted with
                // ToString first.
                var srcCode = bytesFromB64.Source != null ? Generate(bytesFromB64.Source) : "\"\"";
                return $"globals.BytesFromBase64(({srcCode})?.ToString())";
            }

            if (node is RandomBetweenExpression random)
            {
                // Both bounds are generated even when the data type ignores them.
                var min = Generate(random.MinValue);
                var max = Generate(random.MaxValue);

                // INT and DOUBLE cast the bounds to int or double. UUID, GUID and ULID take no
                // bounds. Any other data type makes generation throw instead of emitting code.
                string result = random.DataType switch
                {
                    "INT" => $"globals.Random_Next_Int((int){min}, (int){max})",
                    "DOUBLE" => $"globals.Random_Next_Double((double){min},(double){max})",
                    "UUID" => $"globals.Random_Next_UUID()",
                    "GUID" => $"globals.Random_Next_GUID()",
                    "ULID" => $"globals.Random_Next_ULID()",
                    _ => throw new Exception($"Unsupported data type for RANDOM: {random.DataType}")
                };

                return result;
            }

            if (node is ActionNode actionNode)
            {
                // Clearing the locals means each action starts with only its own inputs as local
                // names.
                localVariables.Clear();
                // Each named input is registered as a local, with its type mapped to a
                // KeywordType, before any statement that could read it is generated.
                foreach (var input in actionNode.Inputs)
                {
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        localVariables.Add(input.Name);

                        // Track input parameter type
                        var inputKeywordType = MapInputTypeToKeywordType(input.Type);

                        variableTypes[input.Name] = inputKeywordType;
                    }
                }

                var actionCode = new StringBuilder();

                // Declare one typed, default-initialised variable per input parameter.
                foreach (var input in actionNode.Inputs)
                {
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        // An input without a recorded type keeps the enum default, and
                        // GetHoistVariableDeclaration picks the declaration for that.
                        variableTypes.TryGetValue(input.Name, out var inKwType);
                        var (inCsType, inCsDefault) = GetHoistVariableDeclaration(inKwType);
                        // Each input is declared at action scope with a default value, and a
                        // trailing comment records its name and source type.
                        actionCode.AppendLine($"{inCsType} {input.Name} = {inCsDefault}; // INPUT {input.Name} AS {input.Type}");
                    }
                }
                
                // Which locals are declared depends on the trigger kind. Expressions such as
                // ClientIdExpression, SessionEndpointExpression and PayloadExpression emit these
                // local names outside rule context, so they compile only under the matching
                // trigger.
                // An action may carry several triggers; each kind present declares its locals.
                var actionTriggers = actionNode.EffectiveTriggers();
                // Any of the five topic-publish trigger kinds counts as topic-triggered, and an
                // action with several triggers gets the union of their locals.
                bool topicTriggered = actionTriggers.Any(t => t.Trigger is triggerType.TOPIC_PUBLISH or triggerType.TOPIC_PUBLISH_CHANGED
                    or triggerType.TOPIC_PUBLISH_RISING_EDGE or triggerType.TOPIC_PUBLISH_FALLING_EDGE or triggerType.TOPIC_PUBLISH_TIMER_ON);
                // Client connect, disconnect and subscribe triggers declare the session locals
                // that session expressions read outside rule context.
                bool clientTriggered = actionTriggers.Any(t => t.Trigger is triggerType.CLIENT_CONNECT
                    or triggerType.CLIENT_DISCONNECT or triggerType.CLIENT_SUBSCRIBE);
                // Topic triggers declare the pattern, the payload as string and as bytes, and
                // resolvedBaseTopic set to the triggered topic.
                if (topicTriggered)
                {
                    actionCode.AppendLine($"string baseTopicPattern = \"{actionNode.Topic}\";");
                    actionCode.AppendLine("string payload_event = globals.GetTopicPayload(globals.TriggeredTopic);");
                    // Raw payload bytes for ``$payload.bytes``
                    actionCode.AppendLine("byte[] payload_bytes_event = globals.GetTopicPayloadBytes(globals.TriggeredTopic);");
                    actionCode.AppendLine("string resolvedBaseTopic = globals.TriggeredTopic;");
                }
                else
                {
                    // resolvedBaseTopic is declared in every action, because plain publish
                    // statements assign to it.
                    actionCode.AppendLine("string resolvedBaseTopic = string.Empty;");
                }
                // The session locals are filled once, here, from the globals getters.
                if (clientTriggered)
                {
                    actionCode.AppendLine("string endpoint_event = globals.GetEndpoint();");
                    actionCode.AppendLine("string cleansession_event = globals.GetCleanSession();");
                    actionCode.AppendLine("string disconnectreason_event = globals.GetDisconnectReason();");
                    actionCode.AppendLine("string subscribetopic_event = globals.GetSubscribeTopic();");
                    actionCode.AppendLine("int subscribeqos_event = globals.GetSubscribeQos();");
                }
                // The action name is emitted into a literal, and the client id is built from it;
                // action Foo gets clientId "AC_Foo".
                actionCode.AppendLine($"string ActionName = \"{actionNode.Name}\";");
                actionCode.AppendLine("string clientId = \"AC_\" + ActionName;");                

                // clientid_event is declared in every action and falls back to an empty string
                // when globals.ClientId is null.
                actionCode.AppendLine("string clientid_event = globals.ClientId ?? \"\";");
                
                // Hoist every ``prev_*`` variable that any ``set`` statement in this
                // action body (including inside if/repeat branches) will assign to,
                // to the top of the action. C# block-scopes local declarations, so a
                // decl inside one if-branch is invisible to the sibling else-branch,
                // and a decl inside the if-branch is invisible to references later in
                // the same action.
                bool actionHasErrorHandler = actionNode.ErrorHandler != null && actionNode.ErrorHandler.Count > 0;
                // ERROR.SOURCE inside a CATCH of this action names the action.
                _currentErrorSourceTag = "action:" + actionNode.Name;
                // The hoist names come from both the body and the ON ERROR handler, so a variable
                // set only in the handler is also declared at action scope.
                var assignedNames = new System.Collections.Generic.HashSet<string>();
                CollectSetVariableNamesFromActionBody(actionNode.Body, assignedNames);
                if (actionHasErrorHandler)
                    CollectSetVariableNamesFromActionBody(actionNode.ErrorHandler, assignedNames);

                // Pre-pass: walk every AssignmentExpression and combine the target
                // KeywordTypes of each name across the action body via
                // MergeHoistKeywordTypes. Transformed assignments count as STRING.
                // An incompatible combination yields None and a dynamic holder.
                var assignmentsInAction = new System.Collections.Generic.List<AssignmentExpression>();
                // Every assignment is collected, including those nested in branches and loops, so
                // their types can be merged per name.
                CollectAllSetAssignmentsFromActionBody(actionNode.Body, assignmentsInAction);
                if (actionHasErrorHandler)
                    CollectAllSetAssignmentsFromActionBody(actionNode.ErrorHandler, assignmentsInAction);
                var perNameHoistType = new System.Collections.Generic.Dictionary<string, KeywordType>();
                foreach (var a in assignmentsInAction)
                {
                    // JSON member writes have no identifier and declare no variable, so they are
                    // skipped.
                    if (a.Identifier is null) continue;
                    var hoistName = "prev_" + a.Identifier.Value.Trim('"') + "_value";
                    // Only names that will be hoisted take part in type merging.
                    if (!assignedNames.Contains(hoistName)) continue;

                    // Merging runs in collection order; when two assignments to a name have
                    // incompatible types, the merge yields None and the variable is declared as a
                    // dynamic holder.
                    var inferred = InferHoistAssignmentType(a);
                    if (perNameHoistType.TryGetValue(hoistName, out var existing))
                        perNameHoistType[hoistName] = MergeHoistKeywordTypes(existing, inferred);
                    else
                        perNameHoistType[hoistName] = inferred;

                    // Also record the combined type in ``variableTypes`` so later
                    // reads of the variable see the same type as its declaration.
                    var perNameHoist = perNameHoistType[hoistName];
                    // Only a known merged type is recorded, so a None result does not overwrite a
                    // type recorded earlier.
                    if (perNameHoist != KeywordType.None)
                        variableTypes[hoistName] = perNameHoist;
                }

                // Hoisted declarations are emitted in ordinal name order, so the same action body
                // always yields the same generated source regardless of HashSet enumeration order.
                // Each name is also added to declaredVariables here, which makes every later
                // assignment of that name emit plain "=" instead of "var" and so avoids a
                // duplicate declaration in the same scope.
                // FOR EACH loop variables take the element type of their iterable.
                TypeHoistedForVariables(actionNode.Body, assignedNames, perNameHoistType);

                // INT hoists fed by connector counters or epoch values are C# long.
                var actionLongHoistNames = CollectConnectorStatusLongHoistNames(assignmentsInAction, assignedNames, perNameHoistType);
                // These names are added to a shared set, from which later code can tell that the
                // variable is a long.
                foreach (var longName in actionLongHoistNames)
                    activeLongHoistNames.Add(longName);

                // Sorting ordinally makes the output independent of HashSet order, so the same
                // action always produces the same source.
                foreach (var hoistName in assignedNames.OrderBy(n => n, StringComparer.Ordinal))
                {
                    // A name with no merged type gets the enum default, and
                    // GetHoistVariableDeclaration chooses its declaration.
                    perNameHoistType.TryGetValue(hoistName, out var hoistKind);
                    var (csType, csDefault) = GetHoistVariableDeclaration(hoistKind);
                    // Only INT hoists fed by connector counters or epoch values become long; for
                    // example, prev_total_value is then declared as long prev_total_value = 0.
                    if (hoistKind == KeywordType.INT && actionLongHoistNames.Contains(hoistName))
                        (csType, csDefault) = ("long", "0");
                    actionCode.AppendLine($"        {csType} {hoistName} = {csDefault};");
                    // Marking the name as declared turns every later SET of it into a plain
                    // assignment, so no branch redeclares it.
                    declaredVariables.Add(hoistName);
                }
                if (assignedNames.Count > 0)
                    actionCode.AppendLine();

                // RETURN targets of callees with ON ERROR are nullable; CALL ACTION inputs and
                // returns are declared once at action scope.
                SeedOnErrorNullableReturnsFromCalls(actionNode.Body);
                // Call-site locals are declared here, after the hoists and before the body, so
                // every branch of the body can use them.
                PredeclareCallSiteLocalsAtActionScope(actionNode.Body, actionNode.ErrorHandler, actionCode);

                // Split the publish statements of the body into keep and publish groups
                var publishStatements = actionNode.Body.OfType<PublishStatement>().ToList();
                var keepStatements = publishStatements.Where(p => !p.toPublish).ToList();
                var nonKeepStatements = publishStatements.Where(p => p.toPublish).ToList();

                // Now generate the action body code
                var bodyBuilder = new StringBuilder();
                // With ON ERROR the body is generated in a raising scope, so conversions throw
                // and reach the handler.
                int savedActionScope = _raisingScopeDepth;
                // The depth is set outright to 1 or 0 for the body, not incremented, and the saved
                // value is restored afterwards.
                _raisingScopeDepth = actionHasErrorHandler ? 1 : 0;
                try
                {
                foreach (var bodyStatement in actionNode.Body)
                {
                    // Only top-level statements with a positive source line record it; statements
                    // nested inside branches or loops do not emit this line.
                    if (bodyStatement.SourceLine > 0)
                        bodyBuilder.AppendLine($"globals.CurrentLotLine = {bodyStatement.SourceLine};");
                    bodyBuilder.AppendLine(Generate(bodyStatement));
                }
                }
                finally { _raisingScopeDepth = savedActionScope; }
                string actionBody = bodyBuilder.ToString();

                if (actionHasErrorHandler)
                {
                    // The whole body goes inside the ON ERROR wrapper, while the preamble and
                    // hoisted declarations stay outside it.
                    actionBody = GenerateOnErrorWrapper(
                        actionBody, actionNode.ErrorHandler, "action:" + actionNode.Name, actionNode.Name ?? "", isModel: false);
                }
                
                // Generate cached expressions and declare them early
                if (expressionCache.Count > 0)
                {
                    // The cached declarations are emitted after the body has been generated,
                    // because generating the body is what fills the cache, but they are placed in
                    // front of it.
                    actionCode.AppendLine("        // Cached expressions for performance optimization");
                    foreach (var (expression, cachedVarName) in expressionCache)
                    {
                        // Determine the appropriate type based on the function being cached
                        var functionName = ExtractFunctionNameFromExpression(expression);
                        // The C# type of each cached variable is chosen from the name of the
                        // function the cached call uses.
                        var varType = GetCachedVariableType(functionName);

                        actionCode.AppendLine($"        {varType} {cachedVarName} = {expression};");
                    }
                    actionCode.AppendLine(); // Empty line after cached declarations
                }

                // The final order is inputs, trigger locals, hoists, call-site locals, cached
                // expressions, then the body.
                actionCode.AppendLine(actionBody);
                
                return actionCode.ToString();
            }

            if (node is ModelProvider model)
            {
                var modelPubTopicStr = new StringBuilder();

                // Only generate code inside Publish(MQTT) Model statements
                if (!model.IsDeclaredModel)
                {
                    // A declared model produces an empty string here. Otherwise the base topic
                    // pattern is resolved against the triggering topic and schema.
                    modelPubTopicStr.AppendLine($"string baseTopicPattern = \"{model.BaseTopic}\";");
                    modelPubTopicStr.AppendLine("string resolvedBaseTopic = globals.ResolveWildcardTopic(baseTopicPattern, globals.TriggeredTopicSchema, globals.TriggeredTopic);");
                    modelPubTopicStr.AppendLine("var modelData = new Dictionary<string, object>();");
                    modelPubTopicStr.AppendLine("// Load existing model data from base topic");
                    // The existing payload at the resolved topic is loaded, so fields that are not
                    // written keep their stored values.
                    modelPubTopicStr.AppendLine("string existingPayload = globals.GetTopicPayload(resolvedBaseTopic);");
                    modelPubTopicStr.AppendLine("if (!string.IsNullOrEmpty(existingPayload))");
                    modelPubTopicStr.AppendLine("{");
                    modelPubTopicStr.AppendLine("    modelData = JsonConvert.DeserializeObject<Dictionary<string, object>>(existingPayload);");
                    modelPubTopicStr.AppendLine("}");
                    modelPubTopicStr.AppendLine("else");
                    modelPubTopicStr.AppendLine("{");
                    modelPubTopicStr.AppendLine("    modelData = new Dictionary<string, object>();");
                    modelPubTopicStr.AppendLine("}");
                    modelPubTopicStr.AppendLine();

                    
                    // Generate nested structure handling code
                    assignedVariables = new HashSet<string>();
                    // assignedVariables is reset just above, so model field reads start from their
                    // previous values until this model assigns them.
                    modelPubTopicStr.AppendLine(PrepareProcessNestedFields(model.Fields.Values, model, "", "modelData", "resolvedBaseTopic"));

                    if (model.Behaviour == ModelTypeBehaviour.Keep)
                    {
                        modelPubTopicStr.AppendLine("bool isKeep = false;");
                    }
                    else
                    {
                        modelPubTopicStr.AppendLine("bool isKeep = true;");
                    }
                    // Generate code for each top-level field
                    var processedFields = ProcessNestedFields(model.Fields.Values, model, "", "modelData", "resolvedBaseTopic", 0, model.Behaviour);

                    // Add cached expressions at the beginning
                    if (expressionCache.Count > 0)
                    {
                        // The cache is read only after ProcessNestedFields has run, so it includes
                        // every call the fields cached; the declarations come before the field
                        // code.
                        modelPubTopicStr.AppendLine("        // Cached expressions for performance optimization");
                        foreach (var (expression, cachedVarName) in expressionCache)
                        {
                            // Determine the appropriate type based on the function being cached
                            var functionName = ExtractFunctionNameFromExpression(expression);
                            var varType = GetCachedVariableType(functionName);

                            modelPubTopicStr.AppendLine($"        {varType} {cachedVarName} = {expression};");
                        }
                        modelPubTopicStr.AppendLine(); // Empty line after cached declarations
                    }

                    var modelBody = new StringBuilder();
                    modelBody.AppendLine(processedFields);

                    // The whole dictionary is serialized and published to the resolved topic under
                    // the model's client id.
                    modelBody.AppendLine("string updatedPayload = JsonConvert.SerializeObject(modelData);");
                    modelBody.AppendLine($"globals.PublishAsync(resolvedBaseTopic, updatedPayload, \"{model.MqttClientID}\");");

                    // Check if STORE is declared and handle it
                    if (model.StoreClauses != null && model.StoreClauses.Any())
                    {
                        // STORE and FETCH clauses are emitted after the publish, in that order.
                        modelBody.AppendLine(GenerateStoreClauses(model));
                    }

                    // Check if FETCH is declared and handle it
                    if (model.FetchClauses != null && model.FetchClauses.Any())
                    {
                        modelBody.AppendLine(GenerateFetchClauses(model));
                    }

                    // A model's ON ERROR block applies to its field processing and publish.
                    if (model.ErrorHandler != null && model.ErrorHandler.Count > 0)
                    {
                        // Handler statements publish as the model's own client.
                        modelPubTopicStr.AppendLine($"string clientId = \"{model.MqttClientID}\";");
                        // Only the field processing, publish, STORE and FETCH are wrapped; the
                        // loading and preparation code above stays outside the handler.
                        modelPubTopicStr.AppendLine(GenerateOnErrorWrapper(
                            modelBody.ToString(), model.ErrorHandler, "model:" + model.Name, model.Name ?? "", isModel: true));
                    }
                    else
                    {
                        // Without a handler, the body follows the preparation code directly.
                        modelPubTopicStr.Append(modelBody);
                    }
                }

                return modelPubTopicStr.ToString();
            }

            if (node is LiteralExpression literal)
            {
                // String literals are emitted with their surrounding quotes removed and then
                // requoted. An empty literal gives "" and a null string literal gives the text
                // "null" in quotes.
                if (literal.Value.Type == TokenType.STRING)
                {
                    string token = "";
                    if (!literal.isEmpty && !literal.isNull)
                    {
                        // The delimiters are stripped and the text is requoted without escaping,
                        // so 'abc' becomes "abc".
                        token = StripStringDelimiters(literal.Value.Value.ToString());
                    }
                    else
                    {
                        // A null string literal becomes the text "null" in quotes, while an empty
                        // one stays "".
                        if(literal.isNull)
                        {
                            token = "null";
                        }
                    }
                    node.Acumulator.Type = KeywordType.STRING;


                    return $"\"{token}\"";
                }
                else if (literal.Value.Type == TokenType.NUMBER)
                {
                    // An empty number becomes 0, typed INT.
                    if (literal.isEmpty)
                    {
                        node.Acumulator.Type = KeywordType.INT;
                        return "0"; // Default for numeric empty
                    }
                    else if (literal.isNull)
                    {
                        // A null number returns a C# null reference instead of code text, typed
                        // None.
                        node.Acumulator.Type = KeywordType.None;
                        return null;
                    }

                    // Parsing uses the invariant culture. "42" becomes INT; "3.5" and "1e3" fail
                    // as integers and parse as DOUBLE. The original text is returned unchanged
                    // either way.
                    if (int.TryParse(literal.Value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intResult))
                    {
                        node.Acumulator.Type = KeywordType.INT;
                        return literal.Value.Value;
                    }
                    if (double.TryParse(literal.Value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleResult))
                    {

                        node.Acumulator.Type = KeywordType.DOUBLE;

                        return literal.Value.Value;
                    }

                }
                else
                {
                    // TRUE and FALSE become C# booleans typed BOOL.
                    if (literal.Value.Type == TokenType.FALSE)
                    {
                        node.Acumulator.Type = KeywordType.BOOL;
                        return "false";
                    }
                    else if (literal.Value.Type == TokenType.TRUE)
                    {
                        node.Acumulator.Type = KeywordType.BOOL;
                        return "true";
                    }
                    else if (literal.Acumulator.Type == KeywordType.None && literal.isEmpty)
                    {
                        return "\"\"";
                    }
                    else if (literal.Acumulator.Type == KeywordType.None && literal.isNull)
                    {
                        return "null";
                    }
                }
            }

            if (node is MessageNode parameters)
            {
                // Each pair becomes a member of an anonymous object; a variable value is read as a
                // topic payload named after the variable.
                string messageFormatted = string.Join(", ", parameters.Pairs.Select(pair =>
                {
                    if (pair.Value is VariableExpression varExpr)
                    {
                        string variableName = varExpr.Name;
                        return $"{pair.Key} = GetTopicPayload(\"{variableName}\")";
                    }
                    else
                    {
                        return $"{pair.Key} = \"{Generate(pair.Value)}\"";
                    }
                }));

                // For example, pairs a and b give new { a = ..., b = ... }.
                return $"new {{ {messageFormatted} }}";
            }

            if (node is IdentifierExpression id)
            {
                // The $ prefix is removed. VARIABLE tokens read a topic payload with that name,
                // and IDENTIFIER tokens become bare C# names.
                if (id.Token.Type == TokenType.VARIABLE)
                {
                    string variableName = id.Token.Value.TrimStart('$');
                    return $"GetTopicPayload(\"{variableName}\")";
                }
                else if (id.Token.Type == TokenType.IDENTIFIER)
                {
                    string variableName = id.Token.Value.TrimStart('$');
                    return $"{variableName}";
                }
            }

            // Handle standalone EnvGetExpression
            if (node is EnvGetExpression standaloneEnvGet)
            {
                if (standaloneEnvGet.IsSecret)
                    return $"globals.GetSecret(\"{standaloneEnvGet.VarName}\")";

                return $"globals.GetEnv(\"{standaloneEnvGet.VarName}\")";
            }

            if (node is PublishStatement publishStatement)
            {
                if (publishStatement.IsModelPublish)
                {
                    return GeneratePublishWithModel(publishStatement);
                }

                // Generate the actual publish logic for plain PublishStatement
                var sb = new StringBuilder();

                string topicCode = Generate(publishStatement.Topic);
                string payloadCode = Generate(publishStatement.Message);
                // The payload is converted with ToString, and a null payload becomes an empty
                // string.
                string stringPublishPayloadExpr = "(" + payloadCode + ")?.ToString() ?? \"\"";
                sb.AppendLine($"resolvedBaseTopic = globals.ResolveWildcardTopic({topicCode}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");

                if (publishStatement.Message is BytesFromBase64Expression)
                {
                    // Per-statement unique temp var so several base64 publishes in one
                    // action don't collide.
                    var bytesTempName = $"payload_bytes_b64_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                    sb.AppendLine($"var {bytesTempName} = {payloadCode};");
                    AppendTopicPublish(sb, publishStatement, stringPublishPayloadExpr, bytesVariable: bytesTempName);
                }
                else
                {
                    AppendTopicPublish(sb, publishStatement, stringPublishPayloadExpr);
                }

                return sb.ToString();
            }

            if (node is ParenthesizedExpression paren)
            {
                // The inner node is generated at top precedence because the parentheses already
                // group it, and its type is copied up.
                var innerCode = Generate(paren.Inner, int.MaxValue, isExpressionContext, inAIfClause);
                paren.Acumulator.Type = paren.Inner?.Acumulator.Type ?? KeywordType.None;
                return $"({innerCode})";
            }

            // String, array, index, math, timestamp-from and datetime methods are each delegated
            // to their own generator.
            if (node is StringMethodExpression stringMethod)
                return GenerateStringMethodExpression(stringMethod);

            if (node is ArrayMethodExpression arrayMethod)
                return GenerateArrayMethodExpression(arrayMethod);

            if (node is ArrayIndexExpression arrayIndex)
                return GenerateArrayIndexExpression(arrayIndex);

            if (node is MathMethodExpression mathMethod)
                return GenerateMathMethodExpression(mathMethod);

            if (node is TimestampFromExpression timestampFrom)
                return GenerateTimestampFromExpression(timestampFrom);

            if (node is DatetimeMethodExpression datetimeMethod)
                return GenerateDatetimeMethodExpression(datetimeMethod);

            if (node is TimestampNowUnixExpression)
            {
                // The current Unix timestamp read is typed INT.
                node.Acumulator.Type = KeywordType.INT;
                return "globals.LotTimestampNowUnix()";
            }

            if (node is ArrayExpression arrayLiteral)
            {
                node.Acumulator.Type = KeywordType.ARRAY;
                // Each item is boxed to object, so mixed types fit one params list: [1, "a"]
                // becomes globals.BuildJsonArray((object)(1), (object)("a")).
                var items = arrayLiteral.Items.Select(item => $"(object)({Generate(item, int.MaxValue, true)})");
                return $"globals.BuildJsonArray({string.Join(", ", items)})";
            }

            if (node is JsonObjectLiteralExpression objectLiteral)
            {
                node.Acumulator.Type = KeywordType.OBJECT;
                // Keys are escaped before being placed in string literals, and each value is boxed
                // to object inside a (key, value) tuple.
                var fields = objectLiteral.Fields.Select(f =>
                    $"(\"{EscapeCSharpString(f.Key)}\", (object)({Generate(f.Value, int.MaxValue, true)}))");
                return $"globals.BuildJsonObject({string.Join(", ", fields)})";
            }

            if (node is JsonMemberExpression jsonMember)
            {
                // The source is generated at top precedence in expression context; an empty path
                // leaves the source as the only argument.
                string source = Generate(jsonMember.Source, int.MaxValue, true);
                string stepArgs = EmitJsonPathStepsArgs(jsonMember.Path);
                string withSteps = string.IsNullOrEmpty(stepArgs) ? source : $"{source}, {stepArgs}";

                // HASKEY uses the array form of the path steps and is typed BOOL.
                if (jsonMember.HasKey != null)
                {
                    node.Acumulator.Type = KeywordType.BOOL;
                    return $"globals.JsonHasKey({source}, {EmitJsonPathStepsArray(jsonMember.Path)}, \"{EscapeCSharpString(jsonMember.HasKey)}\")";
                }
                // KEYS.LENGTH is typed INT and KEYS is typed ARRAY.
                if (jsonMember.KeysKind == JsonMemberExpression.JsonKeysKind.KeysLength)
                {
                    node.Acumulator.Type = KeywordType.INT;
                    return $"globals.JsonKeysLength({withSteps})";
                }
                if (jsonMember.KeysKind == JsonMemberExpression.JsonKeysKind.Keys)
                {
                    node.Acumulator.Type = KeywordType.ARRAY;
                    return $"globals.JsonKeys({withSteps})";
                }

                string memberValue = $"globals.JsonGetMemberValue({withSteps})";
                // The null context carries the requested type and a readable path, which the cast
                // helpers receive alongside the value.
                string nullContext = EmitNullAsContext(jsonMember.SpecificType.ToString(), FormatJsonMemberPathDisplay(jsonMember));
                // An untyped member is typed STRING for parent operators, even though
                // JsonGetMember is returned as is.
                node.Acumulator.Type = jsonMember.SpecificType == KeywordType.None ? KeywordType.STRING : jsonMember.SpecificType;
                switch (jsonMember.SpecificType)
                {
                    case KeywordType.None:
                        return $"globals.JsonGetMember({withSteps})";
                    case KeywordType.INT:
                        // INT, DOUBLE and BOOL go through the cast helpers with the null context;
                        // string types go through ConvertToString.
                        return $"{CastInt}({memberValue}, {nullContext})";
                    case KeywordType.DOUBLE:
                        return $"{CastDouble}({memberValue}, {nullContext})";
                    case KeywordType.BOOL:
                        return $"{CastBool}({memberValue}, {nullContext})";
                    case KeywordType.STRING:
                    case KeywordType.TIME_STRING:
                        return $"globals.ConvertToString({memberValue})";
                    default:
                        return memberValue;
                }
            }

            if (node is JsonDeleteStatement jsonDelete && jsonDelete.Target != null)
            {
                // As with member writes, the receiver variable is reassigned with the result of
                // the delete.
                string receiver = Generate(jsonDelete.Target.Source);
                string stepArgs = EmitJsonPathStepsArgs(jsonDelete.Target.Path);
                // An empty path omits the step arguments, so only the receiver is passed.
                string deleteCall = string.IsNullOrEmpty(stepArgs)
                    ? $"globals.JsonDeleteMember({receiver})"
                    : $"globals.JsonDeleteMember({receiver}, {stepArgs})";
                // The result is converted back to a string if the receiver variable is
                // string-typed.
                return $"{receiver} = {ReceiverTyped(jsonDelete.Target.Source, deleteCall)};";
            }

            if (node is TopicAggregateExpression aggregate)
            {
                // A missing filter or limit is passed as the C# literal null.
                string filterCode = aggregate.FilterExpr != null ? Generate(aggregate.FilterExpr, int.MaxValue, true) : "null";
                string limitCode = aggregate.LimitExpr != null ? Generate(aggregate.LimitExpr, int.MaxValue, true) : "null";
                if (aggregate.Op == TopicAggregateOp.Count)
                {
                    node.Acumulator.Type = KeywordType.INT;
                    // Count is typed INT. Other operations set no type, and the helper name comes
                    // from the enum member, so an operation X calls globals.AggregateTopicX.
                    return $"globals.AggregateTopicCount({filterCode}, {limitCode})";
                }
                return $"globals.AggregateTopic{aggregate.Op}({filterCode}, {limitCode})";
            }

            if (node is ConnectorStatusExpression connectorStatus)
            {
                // Both the connector name and the field are escaped into the read call, which
                // every case below wraps.
                string read = $"globals.GetConnectorStatusField(\"{EscapeCSharpString(connectorStatus.ConnectorName)}\", \"{EscapeCSharpString(connectorStatus.Field)}\")";
                // Field names are matched case-insensitively, so connected and CONNECTED both give
                // BOOL.
                string field = connectorStatus.Field.ToUpperInvariant();
                if (field == "CONNECTED")
                {
                    node.Acumulator.Type = KeywordType.BOOL;
                    return $"globals.CastToBool({read})";
                }
                if (IsConnectorStatusIntCounter(connectorStatus))
                {
                    // Counters are 64-bit; the hoist of a SET fed by one is declared long.
                    node.Acumulator.Type = KeywordType.INT;
                    // Counter fields are converted to Int64 but typed INT; hoists fed by them are
                    // declared long.
                    return $"System.Convert.ToInt64({read})";
                }
                // ERRORS_RATE is read as DOUBLE, and every other field as STRING.
                if (field == "ERRORS_RATE")
                {
                    node.Acumulator.Type = KeywordType.DOUBLE;
                    return $"globals.CastToDouble({read})";
                }
                node.Acumulator.Type = KeywordType.STRING;
                return $"globals.ConvertToString({read})";
            }

            if (node is ErrorFieldExpression errorField)
            {
                node.Acumulator.Type = KeywordType.STRING;
                // A null field reads MESSAGE, and any unknown field falls back to the message as
                // well.
                switch ((errorField.Field ?? "MESSAGE").ToUpperInvariant())
                {
                    case "CODE":
                        return "globals.GetErrorCode()";
                    case "SOURCE":
                        return "globals.GetErrorSource()";
                    default:
                        return "globals.GetErrorMessage()";
                }
            }

            if (node is PayloadIsModelExpression payloadIsModel)
            {
                node.Acumulator.Type = KeywordType.BOOL;
                // Outside a PublishPayload rule the parser kept a plain comparison instead.
                if (!_inPublishPayloadRule && payloadIsModel.OutsidePublishPayloadComparison != null)
                    return Generate(payloadIsModel.OutsidePublishPayloadComparison, parentPrecedence, isExpressionContext, inAIfClause);
                return $"globals.PayloadIsModel(\"{EscapeCSharpString(payloadIsModel.ModelName)}\")";
            }

            if (node is TryCatchStatement tryCatch)
            {
                // The fresh exception variable name keeps nested TRY blocks from shadowing each
                // other.
                string exVar = NextCatchVariable("TryEx");
                var sb = new StringBuilder();
                sb.AppendLine("try");
                sb.AppendLine("{");
                // Conversions inside TRY raise, so a bad value reaches the CATCH block.
                _raisingScopeDepth++;
                // Both depths are raised only while the TRY body is generated, so the CATCH body
                // is generated at the outer depths.
                _handledScopeDepth++;
                try
                {
                    foreach (var stmt in tryCatch.TryBody)
                        sb.AppendLine(Generate(stmt));
                }
                finally
                {
                    _raisingScopeDepth--;
                    _handledScopeDepth--;
                }
                sb.AppendLine("}");
                // Genuine cancellations pass through, as in the ON ERROR wrapper.
                sb.AppendLine($"catch (Exception {exVar}) when (!LotCancellation.IsGenuineCancellation({exVar}))");
                sb.AppendLine("{");
                // The handler is given the exception and the current source tag, which the action
                // branch sets to action:<name>. EndErrorHandler runs in finally even if the CATCH
                // body throws.
                sb.AppendLine($"    globals.BeginErrorHandler({exVar}, \"{EscapeCSharpString(_currentErrorSourceTag)}\");");
                sb.AppendLine("    try");
                sb.AppendLine("    {");
                foreach (var stmt in tryCatch.CatchBody)
                    sb.AppendLine(Generate(stmt));
                sb.AppendLine("    }");
                sb.AppendLine("    finally");
                sb.AppendLine("    {");
                sb.AppendLine("        globals.EndErrorHandler();");
                sb.AppendLine("    }");
                sb.AppendLine("}");
                return sb.ToString();
            }

            if (node is WhileStatement whileStmt)
            {
                string budgetVar = NextCatchVariable("WhileBudget");
                // The condition is generated before the loop entry is pushed, so it is not treated
                // as inside the loop.
                string conditionCode = GenerateCondition(whileStmt.Condition);
                var sb = new StringBuilder();
                // The extra braces scope the budget and counter variables, so sibling loops can
                // reuse the pattern.
                sb.AppendLine("{");
                string countVar = NextCatchVariable("WhileCount");
                // The run's snapshotted limits bound the loop's iterations and memory.
                sb.AppendLine($"var {budgetVar} = new LotLoopBudget(\"WHILE\", globals.LoopMemoryBytes);");
                sb.AppendLine($"long {countVar} = 0;");
                sb.AppendLine($"while ({conditionCode})");
                sb.AppendLine("{");
                // The pre-increment checks before each pass: with MaxLoopIterations at 3, passes 1
                // to 3 run, and the fourth entry raises the count to 4 and throws.
                sb.AppendLine($"if (++{countVar} > globals.MaxLoopIterations) throw new InvalidOperationException(\"WHILE exceeded \" + globals.MaxLoopIterations + \" iterations\");");
                sb.AppendLine("globals.CheckActionDeadline();");
                sb.AppendLine($"{budgetVar}.Check();");
                // A While entry makes CONTINUE emit a plain continue, which re-evaluates the
                // condition.
                _loopGenStack.Push((LoopGenKind.While, budgetVar));
                try
                {
                    foreach (var stmt in whileStmt.Body)
                        sb.AppendLine(Generate(stmt));
                }
                finally
                {
                    _loopGenStack.Pop();
                }
                sb.AppendLine("}");
                sb.AppendLine("}");
                return sb.ToString();
            }

            if (node is ForEachStatement forEach)
            {
                string itemVar = NextCatchVariable("Item");
                string budgetVar = NextCatchVariable("ForEachBudget");
                // The loop variable uses the same prev_<name>_value spelling as SET, so the body
                // can read it as an ordinary variable.
                string loopName = forEach.VariableName?.Trim('"') ?? "";
                string hoistName = "prev_" + loopName + "_value";
                // The recorded type of the loop variable decides how each item is converted: INT,
                // DOUBLE and BOOL through the cast helpers, strings through ConvertToString, and
                // anything else unconverted.
                variableTypes.TryGetValue(hoistName, out var loopType);
                string itemRead = loopType switch
                {
                    KeywordType.INT => $"{CastInt}({itemVar})",
                    KeywordType.DOUBLE => $"{CastDouble}({itemVar})",
                    KeywordType.BOOL => $"{CastBool}({itemVar})",
                    KeywordType.STRING or KeywordType.TIME_STRING => $"globals.ConvertToString({itemVar})",
                    _ => itemVar
                };
                var sb = new StringBuilder();
                sb.AppendLine("{");
                string countVar = NextCatchVariable("ForEachCount");
                sb.AppendLine($"var {budgetVar} = new LotLoopBudget(\"FOR\", globals.LoopMemoryBytes);");
                sb.AppendLine($"long {countVar} = 0;");
                // The iterable passes through GenerateCollectionSource and then
                // globals.LotIterate.
                sb.AppendLine($"foreach (var {itemVar} in globals.LotIterate({GenerateCollectionSource(forEach.Iterable)}))");
                sb.AppendLine("{");
                sb.AppendLine($"if (++{countVar} > globals.MaxLoopIterations) throw new InvalidOperationException(\"FOR exceeded \" + globals.MaxLoopIterations + \" iterations\");");
                sb.AppendLine("globals.CheckActionDeadline();");
                sb.AppendLine($"{budgetVar}.Check();");
                // A hoisted loop variable is assigned in place, so its last value stays visible
                // after the loop.
                if (declaredVariables.Contains(hoistName))
                {
                    sb.AppendLine($"{hoistName} = {itemRead};");
                }
                else
                {
                    // No action-scope hoist (e.g. inside a rule): the loop variable lives in the loop.
                    sb.AppendLine($"var {hoistName} = {itemRead};");
                }
                // Add returns true only when this loop introduced the name, and only then is it
                // removed afterwards, so a loop-local name does not leak while hoisted names stay
                // declared.
                bool addedDeclaration = declaredVariables.Add(hoistName);
                _loopGenStack.Push((LoopGenKind.ForEach, itemVar));
                try
                {
                    foreach (var stmt in forEach.Body)
                        sb.AppendLine(Generate(stmt));
                }
                finally
                {
                    _loopGenStack.Pop();
                    if (addedDeclaration)
                        declaredVariables.Remove(hoistName);
                }
                sb.AppendLine("}");
                sb.AppendLine("}");
                return sb.ToString();
            }

            if (node is BreakStatement)
            {
                // A BREAK outside any loop fails generation. Otherwise break exits the innermost
                // C# loop, which for REPEAT is its while (true).
                if (_loopGenStack.Count == 0)
                    throw new Exception("BREAK is only allowed inside a loop.");
                return "break;";
            }

            if (node is ContinueStatement)
            {
                if (_loopGenStack.Count == 0)
                    throw new Exception("CONTINUE is only allowed inside a loop.");
                // Only the innermost loop decides the form; its token is the REPEAT label.
                var (kind, token) = _loopGenStack.Peek();
                // REPEAT checks its stop condition at the end of the body, so CONTINUE jumps there.
                return kind == LoopGenKind.Repeat ? $"goto {token};" : "continue;";
            }

            // Nodes that no branch handles produce no code.
            return "";
        }
    }
}
