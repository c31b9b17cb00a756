/*
 * Prepares the C# declarations that a generated action function needs before its body runs. It
 * walks an action's syntax tree through assignments, IF/ELSE IF chains, REPEAT, FOREACH, WHILE and
 * TRY/CATCH to collect "prev_<name>_value" snapshot names, call statements and their return
 * variables. It then infers a keyword type for each and appends typed declarations to a
 * StringBuilder at action-function scope. The class-level collections it reads and writes are
 * variableTypes, localVariables, declaredVariables, activeLongHoistNames and
 * onErrorNullableReturnVars. The predeclare pass declares a return variable as a nullable object
 * whenever the seeding pass has already marked it in onErrorNullableReturnVars. Callables and
 * models come from ResolutionScope when one is set, and from the global handlers otherwise.
 */
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Dynamic;
using TalroTix.Actions;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Services;
using System;
using System.Text;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;

namespace TalroTix.LOT
{
    public partial class CSharpGenerator
    {
       
        private Dictionary<string, string> _modelFieldResolvers;
        private Dictionary<string, (string, ExpressionVarHolder.KeywordType)> _storeConditionFields;
        /// <summary>
        /// Numbering state for cached expression variables; ResetCache sets it back to 0 at the
        /// same moment expressionCache is cleared, so the two always restart together.
        /// </summary>
        private int cacheVariableCounter = 0;
        private int _handledScopeDepth = 0;
        /// <summary>
        /// Nesting counter for raising scopes; any value above zero makes InRaisingScope true,
        /// which switches the three Cast properties below to their throwing converters.
        /// </summary>
        private int _raisingScopeDepth = 0;
        private bool _inRuleContext = false;
        private bool _inPublishPayloadRule = false;
        private int _catchVariableSeq = 0;

        private bool InRaisingScope => _raisingScopeDepth > 0;

        /// <summary>
        /// Each Cast property yields the name of a conversion helper on the generated code's
        /// globals object. It is chosen when the property is read, so emitted code follows the
        /// raising depth at that moment: inside a raising scope the OrThrow variant, otherwise the
        /// CastTo variant.
        /// </summary>
        private string CastInt => InRaisingScope ? "globals.ConvertToIntOrThrow" : "globals.CastToInt";
        private string CastDouble => InRaisingScope ? "globals.ConvertToDoubleOrThrow" : "globals.CastToDouble";
        private string CastBool => InRaisingScope ? "globals.ConvertToBoolOrThrow" : "globals.CastToBool";

        /// <summary>
        /// When set, callables and models are resolved from this scope
        /// instead of the persistent registry.
        /// </summary>
        internal Validation.LotResolutionScope ResolutionScope { get; set; }

        /// <summary>
        /// With a scope set, the answer comes only from the scope, and a null from it is returned
        /// as is, without falling back to the registry.
        /// </summary>
        private ActionNode LookupCallable(string name)
        {
            if (ResolutionScope != null)
                return ResolutionScope.FindCallable(name);
            // Registry path: takes a snapshot of all actions and returns the first callable one
            // whose name matches exactly, or null when none does.
            return ActionHandler.SnapshotActions()
                .FirstOrDefault(a => a.Name == name && a.IsCallable);
        }

        /// <summary>
        /// Same precedence as LookupCallable; the null-registry exception is thrown only on the
        /// registry path, never when a ResolutionScope is set.
        /// </summary>
        private ModelProvider LookupModel(string modelName)
        {
            if (ResolutionScope != null)
                return ResolutionScope.FindModel(modelName);
            if (ModelHandler.Models == null)
                throw new Exception("ModelHandler.Models is null - models may not be initialized.");
            // Matches on model name; the null-conditional lets null entries in the registry be
            // skipped instead of throwing.
            return ModelHandler.FindModel(m => m?.Name == modelName);
        }

        /// <summary>
        /// Clears the expression cache and its variable counter together so cached names are
        /// numbered from zero again for the next generation.
        /// </summary>
        private void ResetCache()
        {
            expressionCache.Clear();
            cacheVariableCounter = 0;
        }

        /// <summary>
        /// Predecessor-value hoist name for every ordinary assignment target reachable in the AST
        /// so ON ERROR ROLLBACK can always restore.
        /// </summary>
        private static void CollectSetVariableNamesFromNode(ASTNode node, HashSet<string> names)
        {
            // A null child is allowed and contributes nothing, so callers can pass optional nodes
            // straight through.
            if (node == null)
                return;

            // A SET target yields its snapshot name with surrounding double quotes trimmed, e.g.
            // SET "total" gives prev_total_value; a JSON path assignment uses the name of the
            // variable the path starts from.
            if (node is AssignmentExpression assign)
            {
                if (assign.Identifier != null)
                    names.Add("prev_" + assign.Identifier.Value.Trim('"') + "_value");
                else if (assign.JsonLValue?.Source is VariableExpression jsonLValueVar
                    && !string.IsNullOrEmpty(jsonLValueVar.Name))
                    names.Add("prev_" + jsonLValueVar.Name.Trim('"') + "_value");
                // The assigned value expression is not searched, so only statement-level targets
                // are collected.
                return;
            }

            // A JSON DELETE on a variable changes that variable, so it gets a snapshot slot just
            // like an assignment would.
            if (node is JsonDeleteStatement jsonDelete
                && jsonDelete.Target?.Source is VariableExpression jsonDeleteVar
                && !string.IsNullOrEmpty(jsonDeleteVar.Name))
            {
                names.Add("prev_" + jsonDeleteVar.Name.Trim('"') + "_value");
                return;
            }

            // Both branches and the whole ELSE IF chain are visited, because any of them may run
            // before an error occurs.
            if (node is IfStatement ifs)
            {
                foreach (var child in ifs.TrueBody)
                    CollectSetVariableNamesFromNode(child, names);
                foreach (var child in ifs.FalseBody)
                    CollectSetVariableNamesFromNode(child, names);
                if (ifs.ElseIfStatement != null)
                    CollectSetVariableNamesFromNode(ifs.ElseIfStatement, names);
                return;
            }

            if (node is RepeatExpression repeat)
            {
                if (repeat.Body == null)
                    return;
                foreach (var child in repeat.Body)
                    CollectSetVariableNamesFromNode(child, names);
                return;
            }

            // The FOREACH loop variable is itself overwritten on every iteration, so it gets a
            // snapshot name in addition to anything assigned in the body.
            if (node is ForEachStatement forEach)
            {
                if (!string.IsNullOrEmpty(forEach.VariableName))
                    names.Add("prev_" + forEach.VariableName.Trim('"') + "_value");
                foreach (var child in forEach.Body)
                    CollectSetVariableNamesFromNode(child, names);
                return;
            }

            if (node is WhileStatement whileStmt)
            {
                foreach (var child in whileStmt.Body)
                    CollectSetVariableNamesFromNode(child, names);
                return;
            }

            // Both the TRY and CATCH bodies are searched; node kinds not listed here, such as
            // calls, add no names.
            if (node is TryCatchStatement tryCatch)
            {
                foreach (var child in tryCatch.TryBody)
                    CollectSetVariableNamesFromNode(child, names);
                foreach (var child in tryCatch.CatchBody)
                    CollectSetVariableNamesFromNode(child, names);
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk: an outer FOREACH is added before any FOREACH nested in its
        /// body. CATCH bodies and ELSE IF chains are included.
        /// </summary>
        private static void CollectForEachStatements(IEnumerable<ASTNode> body, List<ForEachStatement> found)
        {
            if (body == null) return;
            foreach (var node in body)
            {
                if (node is IfStatement ifs)
                {
                    CollectForEachStatements(ifs.TrueBody, found);
                    CollectForEachStatements(ifs.FalseBody, found);
                    if (ifs.ElseIfStatement != null)
                        CollectForEachStatements(new[] { ifs.ElseIfStatement }, found);
                }
                else if (node is RepeatExpression repeat)
                {
                    if (repeat.Body != null)
                        CollectForEachStatements(repeat.Body, found);
                }
                else if (node is ForEachStatement forEach)
                {
                    found.Add(forEach);
                    CollectForEachStatements(forEach.Body, found);
                }
                else if (node is WhileStatement whileStmt)
                {
                    CollectForEachStatements(whileStmt.Body, found);
                }
                else if (node is TryCatchStatement tryCatch)
                {
                    CollectForEachStatements(tryCatch.TryBody, found);
                    CollectForEachStatements(tryCatch.CatchBody, found);
                }
            }
        }

        /// <summary>
        /// FOREACH hoisted loop variables need a type at the action function scope.
        /// Resolved from the element type of the iterable, unioned with the prev value slot.
        /// </summary>
        private void TypeHoistedForVariables(
            IEnumerable<ASTNode> body,
            HashSet<string> hoistSetNames,
            Dictionary<string, ExpressionVarHolder.KeywordType> hoistMergedTypes)
        {
            // Only FOREACH loops whose snapshot name was already collected into hoistSetNames are
            // typed here; others are skipped.
            var foreachs = new List<ForEachStatement>();
            CollectForEachStatements(body, foreachs);
            foreach (var fe in foreachs)
            {
                if (string.IsNullOrEmpty(fe.VariableName)) continue;
                string key = "prev_" + fe.VariableName.Trim('"') + "_value";
                if (!hoistSetNames.Contains(key)) continue;
                // The loop variable's type is the read type of one element of the iterable.
                var elemType = TypedElementReadType(fe.Iterable);
                if (hoistMergedTypes.TryGetValue(key, out var existing))
                {
                    // When another type has already been merged for this name, that earlier type
                    // is kept. For example, an existing STRING stays STRING even if this loop's
                    // element type is INT.
                    if (existing != elemType && existing != ExpressionVarHolder.KeywordType.None) continue;
                }
                // An unknown element type never overwrites anything, so a later loop with a known
                // type can still fill the slot.
                if (elemType == ExpressionVarHolder.KeywordType.None) continue;
                hoistMergedTypes[key] = elemType;
                // Both the hoist-local map and the class-wide variableTypes receive the type,
                // keeping them consistent for declaration and later expression typing.
                variableTypes[key] = elemType;
            }
        }

        private static string CsIdentifier(string name)
            => SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None ? name : "@" + name;

        private static void CollectSetVariableNamesFromActionBody(IEnumerable<ASTNode> body, HashSet<string> names)
        {
            // Each top-level statement is scanned; names accumulate into the shared set, so
            // repeated targets appear once.
            foreach (var node in body)
                CollectSetVariableNamesFromNode(node, names);
        }

        /// <summary>
        /// A null body counts as containing no TRY/CATCH.
        /// </summary>
        private static bool ContainsTryCatch(IEnumerable<ASTNode> body)
        {
            if (body == null)
                return false;
            foreach (var node in body)
            {
                // Returns on the first TRY found; the contents of that TRY are not inspected
                // further.
                if (node is TryCatchStatement)
                    return true;
                // The ELSE IF node is wrapped in a one-element array so the same body-walking
                // method can test it.
                if (node is IfStatement ifs
                    && (ContainsTryCatch(ifs.TrueBody) || ContainsTryCatch(ifs.FalseBody)
                        || (ifs.ElseIfStatement != null && ContainsTryCatch(new[] { ifs.ElseIfStatement }))))
                    return true;
                if (node is RepeatExpression repeat && repeat.Body != null
                    && ContainsTryCatch(repeat.Body))
                    return true;
                if (node is ForEachStatement forEach && ContainsTryCatch(forEach.Body))
                    return true;
                if (node is WhileStatement whileStmt && ContainsTryCatch(whileStmt.Body))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the callee has an ERROR HANDLER or its body contains a TRY/CATCH,
        /// so its SET hoist variables must be declared at the caller's scope.
        /// </summary>
        private static bool CalleeNeedsSetHoist(ActionNode calledAction)
        {
            // An empty ERROR HANDLER list counts as no handler, so only a non-empty handler or a
            // nested TRY forces the caller to declare the callee's snapshots.
            return (calledAction.ErrorHandler != null && calledAction.ErrorHandler.Count > 0)
                || ContainsTryCatch(calledAction.Body);
        }

        /// <summary>
        /// Recursively collect ALL AssignmentExpression nodes that have an Identifier (i.e. target a global variable).
        /// Used to find types for ROLLBACK snapshot variables.
        /// </summary>
        private static void CollectAllSetAssignmentsFromNode(ASTNode node, List<AssignmentExpression> assignments)
        {
            // Only assignments with a plain identifier target are gathered; JSON path assignments,
            // JSON deletes and FOREACH loop variables add snapshot names elsewhere but contribute
            // no assignment here, so their types come from other passes.
            if (node is AssignmentExpression assign && assign.Identifier != null)
            {
                assignments.Add(assign);
            }
            else if (node is IfStatement ifs)
            {
                foreach (var child in ifs.TrueBody)
                    CollectAllSetAssignmentsFromNode(child, assignments);
                foreach (var child in ifs.FalseBody)
                    CollectAllSetAssignmentsFromNode(child, assignments);
                if (ifs.ElseIfStatement != null)
                    CollectAllSetAssignmentsFromNode(ifs.ElseIfStatement, assignments);
            }
            else if (node is RepeatExpression repeat)
            {
                // A REPEAT without a body is skipped instead of throwing.
                if (repeat.Body == null)
                    return;
                foreach (var child in repeat.Body)
                    CollectAllSetAssignmentsFromNode(child, assignments);
            }
            else if (node is ForEachStatement forEach)
            {
                foreach (var child in forEach.Body)
                    CollectAllSetAssignmentsFromNode(child, assignments);
            }
            else if (node is WhileStatement whileStmt)
            {
                foreach (var child in whileStmt.Body)
                    CollectAllSetAssignmentsFromNode(child, assignments);
            }
            else if (node is TryCatchStatement tryCatch)
            {
                foreach (var child in tryCatch.TryBody)
                    CollectAllSetAssignmentsFromNode(child, assignments);
                foreach (var child in tryCatch.CatchBody)
                    CollectAllSetAssignmentsFromNode(child, assignments);
            }
        }

        private static void CollectAllSetAssignmentsFromActionBody(IEnumerable<ASTNode> body, List<AssignmentExpression> assignments)
        {
            foreach (var node in body)
                CollectAllSetAssignmentsFromNode(node, assignments);
        }

        /// <summary>
        /// Output variable names from <see cref="CallActionStatement"/> that appear under the try body
        /// of a <see cref="TryCatchStatement"/> in the body tree.
        /// </summary>
        private static void CollectCallReturnNamesUnderTryFromNode(ASTNode node, HashSet<string> names)
        {
            // Only the TRY part switches to collecting every call's return names; the CATCH part
            // is searched only for further nested TRY statements, and calls outside any TRY add
            // nothing.
            if (node is TryCatchStatement tryCatch)
            {
                foreach (var child in tryCatch.TryBody)
                    CollectCallReturnNamesInBlock(child, names);
                foreach (var child in tryCatch.CatchBody)
                    CollectCallReturnNamesUnderTryFromNode(child, names);
            }
            else if (node is IfStatement ifs)
            {
                foreach (var child in ifs.TrueBody)
                    CollectCallReturnNamesUnderTryFromNode(child, names);
                foreach (var child in ifs.FalseBody)
                    CollectCallReturnNamesUnderTryFromNode(child, names);
                if (ifs.ElseIfStatement != null)
                    CollectCallReturnNamesUnderTryFromNode(ifs.ElseIfStatement, names);
            }
            else if (node is RepeatExpression repeat)
            {
                if (repeat.Body == null)
                    return;
                foreach (var child in repeat.Body)
                    CollectCallReturnNamesUnderTryFromNode(child, names);
            }
            else if (node is ForEachStatement forEach)
            {
                foreach (var child in forEach.Body)
                    CollectCallReturnNamesUnderTryFromNode(child, names);
            }
            else if (node is WhileStatement whileStmt)
            {
                foreach (var child in whileStmt.Body)
                    CollectCallReturnNamesUnderTryFromNode(child, names);
            }
        }

        /// <summary>
        /// Inside a TRY body, every call at any depth adds its non-empty return variable names.
        /// </summary>
        private static void CollectCallReturnNamesInBlock(ASTNode node, HashSet<string> names)
        {
            if (node is CallActionStatement call)
            {
                foreach (var ret in call.ReturnVariables)
                {
                    if (!string.IsNullOrEmpty(ret))
                        names.Add(ret);
                }
            }
            else if (node is IfStatement ifs)
            {
                foreach (var child in ifs.TrueBody)
                    CollectCallReturnNamesInBlock(child, names);
                foreach (var child in ifs.FalseBody)
                    CollectCallReturnNamesInBlock(child, names);
                if (ifs.ElseIfStatement != null)
                    CollectCallReturnNamesInBlock(ifs.ElseIfStatement, names);
            }
            else if (node is RepeatExpression repeat)
            {
                if (repeat.Body == null)
                    return;
                foreach (var child in repeat.Body)
                    CollectCallReturnNamesInBlock(child, names);
            }
            else if (node is ForEachStatement forEach)
            {
                foreach (var child in forEach.Body)
                    CollectCallReturnNamesInBlock(child, names);
            }
            else if (node is WhileStatement whileStmt)
            {
                foreach (var child in whileStmt.Body)
                    CollectCallReturnNamesInBlock(child, names);
            }
            else if (node is TryCatchStatement tryCatch)
            {
                // A nested TRY contributes only its own TRY body here; its CATCH body is not
                // visited.
                foreach (var child in tryCatch.TryBody)
                    CollectCallReturnNamesInBlock(child, names);
            }
        }

        /// <summary>
        /// Entry point over a whole action body; the result set ignores duplicates.
        /// </summary>
        private static void CollectCallReturnNamesUnderTryFromActionBody(IEnumerable<ASTNode> body, HashSet<string> names)
        {
            foreach (var node in body)
                CollectCallReturnNamesUnderTryFromNode(node, names);
        }

        /// <summary>
        /// Unlike the return-name walk, this collects every call everywhere, including inside CATCH
        /// bodies and ELSE IF chains, in pre-order.
        /// </summary>
        private static void CollectCallActionStatementsFromNode(ASTNode node, List<CallActionStatement> calls)
        {
            if (node is CallActionStatement call)
            {
                calls.Add(call);
            }
            else if (node is IfStatement ifs)
            {
                foreach (var child in ifs.TrueBody)
                    CollectCallActionStatementsFromNode(child, calls);
                foreach (var child in ifs.FalseBody)
                    CollectCallActionStatementsFromNode(child, calls);
                if (ifs.ElseIfStatement != null)
                    CollectCallActionStatementsFromNode(ifs.ElseIfStatement, calls);
            }
            else if (node is RepeatExpression repeat)
            {
                if (repeat.Body == null)
                    return;
                foreach (var child in repeat.Body)
                    CollectCallActionStatementsFromNode(child, calls);
            }
            else if (node is ForEachStatement forEach)
            {
                foreach (var child in forEach.Body)
                    CollectCallActionStatementsFromNode(child, calls);
            }
            else if (node is WhileStatement whileStmt)
            {
                foreach (var child in whileStmt.Body)
                    CollectCallActionStatementsFromNode(child, calls);
            }
            else if (node is TryCatchStatement tryCatch)
            {
                foreach (var child in tryCatch.TryBody)
                    CollectCallActionStatementsFromNode(child, calls);
                foreach (var child in tryCatch.CatchBody)
                    CollectCallActionStatementsFromNode(child, calls);
            }
        }

        private static void CollectCallActionStatementsFromActionBody(IEnumerable<ASTNode> body, List<CallActionStatement> calls)
        {
            foreach (var node in body)
                CollectCallActionStatementsFromNode(node, calls);
        }

        /// <summary>
        /// For every call with return variables whose callee has an ERROR HANDLER, marks the
        /// return variables as nullable and types them from the callee's SET hoist snapshots.
        /// Also registers the callee's long-typed hoist names.
        /// </summary>
        private void SeedOnErrorNullableReturnsFromCalls(IEnumerable<ASTNode> body)
        {
            var calls = new List<CallActionStatement>();
            // Calls are collected from the action body only; calls inside this action's own ERROR
            // HANDLER are not seeded here.
            CollectCallActionStatementsFromActionBody(body, calls);

            foreach (var call in calls)
            {
                // A call that binds no return variables has nothing to mark, so its callee is not
                // examined.
                if (call.ReturnVariables == null || call.ReturnVariables.Count == 0)
                    continue;

                var calledAction = LookupCallable(call.ActionName);
                // Calls whose callee cannot be resolved are skipped silently.
                if (calledAction == null)
                    continue;

                bool hasErrorHandler = calledAction.ErrorHandler != null && calledAction.ErrorHandler.Count > 0;
                // Only callees with a non-empty ERROR HANDLER are processed; callees whose only
                // error path is a TRY/CATCH are not seeded here.
                if (!hasErrorHandler)
                    continue;

                // Snapshot names come from both the callee body and its handler, because the
                // handler's own assignments also need rollback slots.
                var setNames = new HashSet<string>();
                CollectSetVariableNamesFromActionBody(calledAction.Body, setNames);
                CollectSetVariableNamesFromActionBody(calledAction.ErrorHandler, setNames);

                var calleeAssignments = new List<AssignmentExpression>();
                CollectAllSetAssignmentsFromActionBody(calledAction.Body, calleeAssignments);
                CollectAllSetAssignmentsFromActionBody(calledAction.ErrorHandler, calleeAssignments);

                var calleeHoistMergedTypes = new Dictionary<string, ExpressionVarHolder.KeywordType>();
                // Types for each snapshot key are merged across all assignments to the same
                // target. For example, SET x = 1 and then SET x = "a" yield
                // MergeHoistKeywordTypes(INT, STRING).
                foreach (var assign in calleeAssignments)
                {
                    if (assign.Identifier == null) continue;
                    string calleeHoistKey = "prev_" + assign.Identifier.Value.Trim('"') + "_value";
                    if (!setNames.Contains(calleeHoistKey)) continue;
                    var inferred = InferHoistAssignmentType(assign);
                    if (!calleeHoistMergedTypes.TryGetValue(calleeHoistKey, out var prevInfer))
                        calleeHoistMergedTypes[calleeHoistKey] = inferred;
                    else
                        calleeHoistMergedTypes[calleeHoistKey] =
                            MergeHoistKeywordTypes(prevInfer, inferred);

                    // variableTypes is updated after every merge, so it always holds the most
                    // recent merged type for the key; an unknown (None) result never overwrites
                    // it.
                    var hoistMerged = calleeHoistMergedTypes[calleeHoistKey];
                    if (hoistMerged != ExpressionVarHolder.KeywordType.None)
                        variableTypes[calleeHoistKey] = hoistMerged;
                }

                // Names the callee needs as long snapshots are added to the class-wide set so
                // later declaration code can see them.
                var calleeLongHoistNames = CollectConnectorStatusLongHoistNames(
                    calleeAssignments, setNames, calleeHoistMergedTypes);
                foreach (var lname in calleeLongHoistNames)
                    activeLongHoistNames.Add(lname);

                // Callee outputs and call return variables pair up by position, up to the shorter
                // list. For example, 3 outputs with 2 return variables map only the first two
                // outputs.
                int out_n = calledAction.Outputs.Count;
                int ret_n = call.ReturnVariables.Count;
                int map_n = Math.Min(out_n, ret_n);
                for (int i = 0; i < map_n; i++)
                {
                    string calleeOut = calledAction.Outputs[i];
                    string retVar = call.ReturnVariables[i];

                    // Every mapped return variable is marked nullable, because the callee's
                    // handler can end the call before its outputs are set.
                    onErrorNullableReturnVars.Add(retVar);

                    // Mark the return handoff long? only when THIS callee's completed
                    // outputs hoist writes through the nullable long snapshot (connector
                    // status OUTPUT bound here) — never from the global long-hoist set,
                    // whose declarations are contextual to the writing action.
                    string calleeHoistKeyForOut = "prev_" + calleeOut + "_value";
                    if (calleeLongHoistNames.Contains(calleeHoistKeyForOut))
                        onErrorNullableLongReturnVars.Add(retVar);

                    // The return variable takes the callee's merged snapshot type for the matching
                    // output; the INT fallback applies only when the variable has no type yet, so
                    // an earlier typing is never replaced.
                    string hoistKey = calleeHoistKeyForOut;
                    if (calleeHoistMergedTypes.TryGetValue(hoistKey, out var hoistTy) &&
                        hoistTy != ExpressionVarHolder.KeywordType.None)
                    {
                        variableTypes[retVar] = hoistTy;
                    }
                    else if (!variableTypes.ContainsKey(retVar))
                    {
                        // No hoist snapshot known — assume int (e.g. to_int) so ISSET checks compile.
                        variableTypes[retVar] = ExpressionVarHolder.KeywordType.INT;
                    }
                }
            }
        }

        /// <summary>
        /// Emits caller-scope locals for the inputs and return variables of every call in the body
        /// and in the optional ERROR HANDLER, plus the snapshots of callees that need them, so code
        /// in any nested block can assign them.
        /// </summary>
        private void PredeclareCallSiteLocalsAtActionScope(IEnumerable<ASTNode> body, IEnumerable<ASTNode> errorHandler, StringBuilder sb)
        {
            var calls = new List<CallActionStatement>();
            CollectCallActionStatementsFromActionBody(body, calls);
            if (errorHandler != null)
                CollectCallActionStatementsFromActionBody(errorHandler, calls);

            // With no calls nothing is written, not even the trailing blank line.
            if (calls.Count == 0)
                return;

            // Ordinal sets keep each input name and each return name declared once across all
            // calls in the action, even when several calls share a name.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var seenInputs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var call in calls)
            {
                var calleeAction = LookupCallable(call.ActionName);
                if (calleeAction == null)
                    continue;

                bool calleeHasErrorHandler = calleeAction.ErrorHandler != null && calleeAction.ErrorHandler.Count > 0;

                // One local per callee INPUT parameter name, typed from the input type.
                foreach (var input in calleeAction.Inputs)
                {
                    // An input is skipped when its name is empty, is already a local, or has
                    // already been emitted for an earlier call; adding it to localVariables stops
                    // later passes from declaring it again.
                    if (string.IsNullOrEmpty(input.Name)
                        || localVariables.Contains(input.Name)
                        || !seenInputs.Add(input.Name))
                        continue;

                    var inputType = MapInputTypeToKeywordType(input.Type);
                    var (inputDecl, inputDef) = GetHoistVariableDeclaration(inputType);
                    sb.AppendLine($"        {inputDecl} {input.Name} = {inputDef}; // CALL INPUT predeclare");
                    localVariables.Add(input.Name);
                    if (inputType != ExpressionVarHolder.KeywordType.None)
                        variableTypes[input.Name] = inputType;
                }

                // Pairs return variables with callee outputs by position and stops at the shorter
                // list, as the seeding pass does.
                for (int i = 0; i < call.ReturnVariables.Count && i < calleeAction.Outputs.Count; i++)
                {
                    string returnVar = call.ReturnVariables[i];
                    if (string.IsNullOrEmpty(returnVar) || localVariables.Contains(returnVar) || !seen.Add(returnVar))
                        continue;

                    // When the callee has a handler, or seeding already marked the variable, the
                    // return is declared as object initialised to null and marked in the nullable
                    // set, so a later null check can tell whether the call finished.
                    if (calleeHasErrorHandler || onErrorNullableReturnVars.Contains(returnVar))
                    {
                        sb.AppendLine($"        object {returnVar} = null; // CALL+ON ERROR RETURN predeclare");
                        localVariables.Add(returnVar);
                        onErrorNullableReturnVars.Add(returnVar);
                    }
                    else
                    {
                        // Otherwise the local gets the type inferred for the matching callee
                        // output, defaulting to INT inside InferCalleeOutputHoistType.
                        string calleeOutputName = calleeAction.Outputs[i];
                        var returnType = InferCalleeOutputHoistType(calleeAction, calleeOutputName);
                        var (returnDecl, returnDef) = GetHoistVariableDeclaration(returnType);
                        sb.AppendLine($"        {returnDecl} {returnVar} = {returnDef}; // CALL RETURN predeclare");
                        localVariables.Add(returnVar);
                        if (returnType != ExpressionVarHolder.KeywordType.None)
                            variableTypes[returnVar] = returnType;
                    }
                }

                // The callee's snapshot variables are declared here too when it has a handler or a
                // TRY, because they must exist at the caller's scope.
                if (CalleeNeedsSetHoist(calleeAction))
                    PredeclareCalleeOnErrorHoistsAtActionScope(calleeAction, sb);
            }

            // The blank separator follows only when an input or return declaration was written; a
            // callee hoist block alone adds none.
            if (seen.Count > 0 || seenInputs.Count > 0)
                sb.AppendLine();
        }

        /// <summary>
        /// Returns a type already recorded for the output's snapshot when one exists; only
        /// otherwise does it infer the type from the callee's assignments.
        /// </summary>
        private ExpressionVarHolder.KeywordType InferCalleeOutputHoistType(ActionNode calledAction, string outputName)
        {
            string hoistKey = "prev_" + outputName + "_value";
            if (variableTypes.TryGetValue(hoistKey, out var calleeHoistTy) &&
                calleeHoistTy != ExpressionVarHolder.KeywordType.None)
            {
                return calleeHoistTy;
            }

            var assigns = new List<AssignmentExpression>();
            CollectAllSetAssignmentsFromActionBody(calledAction.Body, assigns);
            if (calledAction.ErrorHandler != null)
                CollectAllSetAssignmentsFromActionBody(calledAction.ErrorHandler, assigns);

            var merged = ExpressionVarHolder.KeywordType.None;
            var tentativeHoistKeys = new List<string>();
            // Every key added to variableTypes inside this block is listed in tentativeHoistKeys
            // and removed in finally, even if inference throws. Keys that existed before the call
            // are never modified.
            try
            {
                foreach (var assign in assigns)
                {
                    if (assign.Identifier == null) continue;
                    string targetName = assign.Identifier.Value.Trim('"');
                    var inferred = InferHoistAssignmentType(assign);
                    string inferredHoistKey = "prev_" + targetName + "_value";

                    // Temporary type info only — removed in the finally block so the real
                    // hoist-declaration loop remains the owner of these variables.
                    if (inferred != ExpressionVarHolder.KeywordType.None)
                    {
                        if (!variableTypes.TryGetValue(inferredHoistKey, out var prev))
                        {
                            variableTypes[inferredHoistKey] = inferred;
                            tentativeHoistKeys.Add(inferredHoistKey);
                        }
                        else if (tentativeHoistKeys.Contains(inferredHoistKey))
                        {
                            // A key added tentatively earlier in this loop is merged with the new
                            // inference; a key that existed beforehand is left untouched.
                            variableTypes[inferredHoistKey] = MergeHoistKeywordTypes(prev, inferred);
                        }
                    }

                    // Only assignments whose target equals the output name, by ordinal comparison,
                    // shape the result. Other assignments only add tentative types for the rest of
                    // the loop.
                    if (string.Equals(targetName, outputName, StringComparison.Ordinal))
                        merged = merged == ExpressionVarHolder.KeywordType.None
                            ? inferred
                            : MergeHoistKeywordTypes(merged, inferred);
                }

                // An output the callee never assigns is reported as INT.
                return merged == ExpressionVarHolder.KeywordType.None
                    ? ExpressionVarHolder.KeywordType.INT
                    : merged;
            }
            finally
            {
                foreach (var k in tentativeHoistKeys)
                    variableTypes.Remove(k);
            }
        }

        /// <summary>
        /// Declares callee SET hoist variables at the caller's action-body scope.
        /// </summary>
        private void PredeclareCalleeOnErrorHoistsAtActionScope(ActionNode calledAction, StringBuilder sb)
        {
            // As elsewhere, an empty ERROR HANDLER list counts as no handler, so its statements
            // are not scanned.
            bool calleeHasOnError = calledAction.ErrorHandler != null && calledAction.ErrorHandler.Count > 0;

            var setNames = new HashSet<string>();
            CollectSetVariableNamesFromActionBody(calledAction.Body, setNames);
            if (calleeHasOnError)
                CollectSetVariableNamesFromActionBody(calledAction.ErrorHandler, setNames);

            // Collect variable types from the callee's SET assignments for correct typing
            var calleeAssignments = new List<AssignmentExpression>();
            CollectAllSetAssignmentsFromActionBody(calledAction.Body, calleeAssignments);
            if (calleeHasOnError)
                CollectAllSetAssignmentsFromActionBody(calledAction.ErrorHandler, calleeAssignments);

            // Merge step as in SeedOnErrorNullableReturnsFromCalls: one merged type per snapshot
            // key, copied into variableTypes unless unknown.
            var calleeHoistMergedTypes = new Dictionary<string, ExpressionVarHolder.KeywordType>();
            foreach (var assign in calleeAssignments)
            {
                if (assign.Identifier != null)
                {
                    string hoistKey = "prev_" + assign.Identifier.Value.Trim('"') + "_value";
                    if (setNames.Contains(hoistKey))
                    {
                        var inferred = InferHoistAssignmentType(assign);
                        if (!calleeHoistMergedTypes.TryGetValue(hoistKey, out var prevInfer))
                        {
                            calleeHoistMergedTypes[hoistKey] = inferred;
                        }
                        else
                        {
                            calleeHoistMergedTypes[hoistKey] =
                                MergeHoistKeywordTypes(prevInfer, inferred);
                        }

                        var hoistMerged = calleeHoistMergedTypes[hoistKey];
                        if (hoistMerged != ExpressionVarHolder.KeywordType.None)
                            variableTypes[hoistKey] = hoistMerged;
                    }
                }
            }

            var calleeLongHoistNames = CollectConnectorStatusLongHoistNames(
                calleeAssignments, setNames, calleeHoistMergedTypes);
            foreach (var lname in calleeLongHoistNames)
                activeLongHoistNames.Add(lname);

            // Names are emitted in ordinal order so the generated text is deterministic; a name
            // already in declaredVariables is skipped, so the first callee to declare a snapshot
            // decides its type.
            foreach (var name in setNames.OrderBy(n => n, StringComparer.Ordinal))
            {
                if (declaredVariables.Contains(name))
                    continue;

                // Names with no identifier assignment, such as FOREACH variables or JSON targets,
                // get the enum's default value here and hence its declaration.
                calleeHoistMergedTypes.TryGetValue(name, out var typ);
                var (decl, def) = GetHoistVariableDeclaration(typ);

                // Callee outputs that an ERROR HANDLER may leave unset get a nullable snapshot.
                bool nullableOutput = false;
                if (name.StartsWith("prev_", StringComparison.Ordinal)
                    && name.EndsWith("_value", StringComparison.Ordinal))
                {
                    // Recovers the variable name from the snapshot name, e.g. prev_total_value
                    // (length 16) gives Substring(5, 16 - 5 - 6), which is "total".
                    string val = name.Substring("prev_".Length,
                        name.Length - "prev_".Length - "_value".Length);
                    // Only outputs of a callee that has an ERROR HANDLER get the nullable form; a
                    // callee with only TRY/CATCH keeps the plain form.
                    if (calleeHasOnError && calledAction.Outputs != null
                        && calledAction.Outputs.Any(o =>
                            string.Equals(o, val, StringComparison.Ordinal)))
                    {
                        (decl, def) = GetNullableOutputHoistDeclaration(typ);
                        nullableOutput = true;
                    }
                }

                // The long override applies only to INT-typed names the callee flagged, and keeps
                // nullability: a nullable output becomes long? with null, anything else long with
                // 0.
                if (calleeLongHoistNames.Contains(name) &&
                    typ == ExpressionVarHolder.KeywordType.INT)
                {
                    if (nullableOutput)
                    {
                        decl = "long?";
                        def = "null";
                    }
                    else
                    {
                        decl = "long";
                        def = "0";
                    }
                }

                sb.AppendLine($"        {decl} {name} = {def}; // callee SET hoist (action-scope)");
                // Recording the name makes later callees and later declaration passes skip it, so
                // no C# variable is declared twice.
                declaredVariables.Add(name);
                if (typ != ExpressionVarHolder.KeywordType.None)
                    variableTypes[name] = typ;
            }
        }

        /// <summary>
        /// Besides returning a type, this records array element type information under the target's
        /// snapshot name as a side effect, whenever the target is a plain identifier.
        /// </summary>
        private ExpressionVarHolder.KeywordType InferHoistAssignmentType(AssignmentExpression assign)
        {
            if (assign.Identifier != null)
            {
                TrackArrayElementType(assign, "prev_" + assign.Identifier.Value.Trim('"') + "_value");
            }

            // Precedence: an explicit SET type wins, then any transformation forces STRING, and
            // only otherwise is the assigned expression's type inferred.
            if (assign.ExplicitSetType.HasValue)
                return assign.ExplicitSetType.Value;
            if (assign.Transformations?.Count > 0)
                return ExpressionVarHolder.KeywordType.STRING;
            return InferHoistExpressionType(assign.Value);
        }
    }
}
