/*
 * Gathers call targets for a call graph and produces warning-only lint diagnostics for LoT entity
 * trees and model data clauses. Apply checks trigger and rule topics and every PUBLISH in the tree
 * for wildcards and $SYS/ targets. ApplyModelData checks each STORE IN and FETCH FROM clause and
 * places each warning on the source line of that clause. Every check walks nodes through Walk, and
 * every finding is built by Make, which fixes severity, stage and column.
 */
using System.Collections.Generic;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Rules;

namespace TalroTix.LOT.Validation
{
    /// <summary>
    /// Pure style checks. These never fail validation; they only produce warnings. A tree is still
    /// valid after running them, so every finding here has to be safe for LoT that already deploys.
    /// </summary>
    internal static class LotLint
    {
        /// <summary>Collect every call target in a tree, so the cycle check can build a call graph.</summary>
        public static void CollectCalls(ASTNode root, HashSet<string> calls)
        {
            // Walk visits the root and all nested statements, so a call inside a repeat body is
            // collected too; the set drops repeated names.
            Walk(root, node =>
            {
                if (node is CallActionStatement call && !string.IsNullOrEmpty(call.ActionName))
                    calls.Add(call.ActionName);
            });
            // Error handlers are reached separately here, through a recursive call per handler; a
            // null handler list is treated as empty.
            if (root is ActionNode action)
            {
                foreach (var handler in action.ErrorHandler ?? new List<ASTNode>())
                    CollectCalls(handler, calls);
            }
        }

        /// <summary>
        /// Run the checks against one entity tree and append anything found to <paramref name="into"/>.
        /// </summary>
        public static void Apply(ASTNode root, string entityType, string entityName, string source,
            int startLine, int? cellIndex, List<LotDiagnostic> into)
        {
            // An action's trigger topic is checked against the $SYS/ prefix before the statement
            // walk.
            if (root is ActionNode action)
                WarnSys(action.Topic, "trigger", entityType, entityName, source, startLine, cellIndex, into);

            // Rules whose operation is SubscribeSys or PublishSys are exempt from the $SYS/ topic
            // warning; all other rule operations are checked.
            if (root is RuleProvider rule
                && rule.Operation != OperationType.SubscribeSys
                && rule.Operation != OperationType.PublishSys)
            {
                WarnSys(rule.Topic, "rule topic", entityType, entityName, source, startLine, cellIndex, into);
            }

            Walk(root, node =>
            {
                // Only publish statements with a topic are examined; a topic that is neither a
                // topic expression nor a literal yields no text and is skipped.
                if (node is not PublishStatement p || p.Topic == null)
                    return;

                var topic = TopicText(p.Topic);
                if (string.IsNullOrEmpty(topic))
                    return;

                // One publish can raise both LOT4001 and LOT4002, for example "$SYS/+/load" has a
                // wildcard and a system prefix.
                if (topic.Contains('+') || topic.Contains('#'))
                    into.Add(Make("LOT4001", $"PUBLISH TOPIC \"{topic}\" uses a wildcard. Publish targets a concrete topic; + and # are for subscriptions.",
                        entityType, entityName, source, startLine, cellIndex));

                if (IsSys(topic))
                    into.Add(Make("LOT4002", $"PUBLISH TOPIC \"{topic}\" writes under $SYS/. User LoT should not publish on broker system topics.",
                        entityType, entityName, source, startLine, cellIndex));
            });
        }

        /// <summary>
        /// Style checks on the data clauses, done once for a whole model. These mirror what
        /// ExecuteModel acts on: STORE IN executes durably, FETCH FROM is accepted and reserved
        /// (ENG-417). They resolve store targets syntactically only, because Post-vs-Put is decided
        /// from the value shape at runtime.
        /// </summary>
        public static void ApplyModelData(ModelProvider model, System.Func<string, bool> routeKnown,
            string entityType, string entityName, string source, int startLine, int? cellIndex,
            List<LotDiagnostic> into)
        {
            // The counter tracks which STORE clause this is, so ClauseLine can find the matching
            // occurrence in the source text.
            var storeIndex = 0;
            foreach (var store in model.StoreClauses)
            {
                var line = ClauseLine(source, "STORE", storeIndex++, startLine);
                // A missing table name is still reported once per clause, on top of any
                // unknown-route warning for the same clause.
                if (string.IsNullOrEmpty(store.TableName))
                    into.Add(Make("LOT4006",
                        $"STORE IN {store.ConnectionName} has no WITH TABLE, so it stores to an empty table name.",
                        entityType, entityName, source, line, cellIndex));

                WarnUnknownRoute("STORE IN", store.ConnectionName, routeKnown,
                    entityType, entityName, source, line, cellIndex, into);
            }

            // FETCH clauses are counted separately from STORE, so each keyword's nth occurrence
            // maps to its own line.
            var fetchIndex = 0;
            foreach (var fetch in model.FetchClauses)
            {
                var line = ClauseLine(source, "FETCH", fetchIndex++, startLine);
                // Every FETCH clause gets LOT4005 unconditionally, since the model publishes
                // without querying the route.
                into.Add(Make("LOT4005",
                    $"FETCH FROM {fetch.ConnectionName} is accepted but not run yet: the model publishes "
                    + "without querying the route (ENG-417).",
                    entityType, entityName, source, line, cellIndex));

                WarnUnknownRoute("FETCH FROM", fetch.ConnectionName, routeKnown,
                    entityType, entityName, source, line, cellIndex, into);
            }
        }

        private static void WarnUnknownRoute(string clause, string? routeName, System.Func<string, bool>? routeKnown,
            string entityType, string entityName, string source, int line, int? cellIndex, List<LotDiagnostic> into)
        {
            // Passing no predicate turns the route check off, and an empty route name is never
            // reported; a warning needs the predicate to return false.
            if (routeKnown == null || string.IsNullOrEmpty(routeName) || routeKnown(routeName))
                return;

            into.Add(Make("LOT4007",
                $"{clause} \"{routeName}\" names a route that is not defined here or running on the broker.",
                entityType, entityName, source, line, cellIndex));
        }

        /// <summary>The 0-based line of the nth clause that opens with a keyword, within the model body.</summary>
        private static int ClauseLine(string? source, string keyword, int occurrence, int startLine)
        {
            // With no source text, every clause is reported at the entity's start line.
            if (string.IsNullOrEmpty(source))
                return startLine;

            var lines = source.Split('\n');
            var seen = 0;
            for (var i = 0; i < lines.Length; i++)
            {
                // The && keeps seen from counting lines that do not start with the keyword and a
                // space; with "STORE IN a\n  store in b", keyword STORE, occurrence 1 and
                // startLine 10, the first match leaves seen at 1 and the second returns 11.
                if (lines[i].TrimStart().StartsWith(keyword + " ", System.StringComparison.OrdinalIgnoreCase)
                    && seen++ == occurrence)
                {
                    return startLine + i;
                }
            }

            // Fewer matching lines than the occurrence asked for falls back to the entity's start
            // line.
            return startLine;
        }

        private static void WarnSys(string? topic, string what, string entityType, string entityName, string source,
            int startLine, int? cellIndex, List<LotDiagnostic> into)
        {
            if (!IsSys(topic))
                return;

            into.Add(Make("LOT4002", $"This {what} uses \"{topic}\", which is under $SYS/. User LoT should not trigger on broker system topics.",
                entityType, entityName, source, startLine, cellIndex));
        }

        private static bool IsSys(string? topic)
        {
            if (string.IsNullOrEmpty(topic))
                return false;

            // Whitespace and surrounding quotes are removed first, so a quoted "$SYS/broker" still
            // counts as a system topic.
            var value = topic.Trim().Trim('"');
            return value.StartsWith("$SYS/", System.StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("$sys/", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Best-effort textual topic of a publish target, for the lint heuristics only.</summary>
        private static string? TopicText(ASTNode topic) => topic switch
        {
            TopicExpression t => t.TopicName,
            LiteralExpression l => l.Value?.Value?.Trim('\"'),
            _ => null
        };

        private static LotDiagnostic Make(string code, string message, string entityType, string entityName,
            string source, int line, int? cellIndex)
        {
            // Lines below 1 are raised to 1 and every warning points at column 1; Source holds
            // only the first line of the entity text.
            return new LotDiagnostic
            {
                Severity = "warning",
                Stage = "lint",
                Code = code,
                Message = message,
                EntityType = entityType,
                EntityName = entityName,
                CellIndex = cellIndex,
                Line = line < 1 ? 1 : line,
                Column = 1,
                Source = FirstLine(source),
            };
        }

        private static string? FirstLine(string? source)
        {
            if (string.IsNullOrEmpty(source))
                return null;

            // Any trailing carriage return is removed so text with Windows line endings yields a
            // clean first line.
            var lines = source.Split('\n');
            return lines.Length > 0 ? lines[0].TrimEnd('\r') : null;
        }

        private static void Walk(ASTNode? node, System.Action<ASTNode> visit)
        {
            if (node == null)
                return;

            // The visitor runs on a node before any of its children, so the walk is pre-order.
            visit(node);

            // Action bodies, rule statements and repeat bodies are walked explicitly here, ahead
            // of the generic child list.
            switch (node)
            {
                case ActionNode action:
                    foreach (var child in action.Body)
                        Walk(child, visit);
                    break;
                case RuleProvider rule:
                    foreach (var child in rule.Statements)
                        Walk(child, visit);
                    break;
                case RepeatExpression repeat when repeat.Body != null:
                    foreach (var child in repeat.Body)
                        Walk(child, visit);
                    break;
            }

            // After the type-specific bodies, the children reported by GetChildren are walked as
            // well.
            foreach (var child in node.GetChildren())
                Walk(child, visit);
        }
    }
}
