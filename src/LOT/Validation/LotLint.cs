/*
 * Produces lint diagnostics for parsed LoT action, rule and model trees, and gathers the names of
 * called actions. Diagnostics are appended to a list the caller supplies, and the trees are never
 * changed. Walk is the shared depth-first traversal: Apply uses it to flag $SYS/ triggers and rule
 * topics and wildcard or $SYS/ PUBLISH targets. For actions that are not route events,
 * ApplyActionStrings also checks trigger topics and flattened string literals for braces and
 * method calls that stay literal text. ApplyModelData reports STORE and FETCH clause problems,
 * with ClauseLine mapping each clause to a source line, and every diagnostic is built by Make.
 */
using System.Text.RegularExpressions;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.Rules;

namespace TalroTix.LOT.Validation;

/// <summary>Post-resolve model/action lint — read-only; never changes runtime behavior (additive diagnostics only).</summary>
internal static partial class LotLint
{
    /// <summary>Collects every callable name for syntax-only validate (live actions merged by LotValidator).</summary>
    public static void CollectCalls(ASTNode? root, HashSet<string> calls)
    {
        // Walk visits the root and every descendant it reaches, so calls nested in loops are
        // collected too; the HashSet drops repeated names.
        Walk(root, node =>
        {
            if (node is CallActionStatement ca && !string.IsNullOrEmpty(ca.ActionName))
            {
                calls.Add(ca.ActionName);
            }
        });
        // Error handler nodes are collected by recursing on each one; a null ErrorHandler list is
        // treated as empty.
        if (root is ActionNode action)
        {
            foreach (var handler in action.ErrorHandler ?? new List<ASTNode>())
            {
                CollectCalls(handler, calls);
            }
        }
    }

    /// <summary>
    /// Runs the topic lints for one entity; startLine and cellIndex are copied onto every
    /// diagnostic so the editor can place it.
    /// </summary>
    public static void Apply(
        ASTNode? root,
        string entityType,
        string entityName,
        string source,
        int startLine,
        int? cellIndex,
        List<LotDiagnostic> into)
    {
        if (root is ActionNode action)
        {
            WarnSys(action.Topic, "trigger", entityType, entityName, source, startLine, cellIndex, into);
            // Route-event handlers skip the string interpolation lint.
            if (!action.IsRouteEvent) ApplyActionStrings(action, entityType, entityName, source, startLine, cellIndex, into);
        }

        // Rules whose operation is SubscribeSys or PublishSys are exempt from the $SYS/ warning;
        // every other rule topic is checked.
        if (root is RuleProvider rule && rule.Operation is not (OperationType.SubscribeSys or OperationType.PublishSys))
        {
            WarnSys(rule.Topic, "rule topic", entityType, entityName, source, startLine, cellIndex, into);
        }

        // Every PublishStatement is checked here, model publishes included; topics that TopicText
        // cannot turn into text come back null and are skipped.
        Walk(root, node =>
        {
            if (node is not PublishStatement ps || ps.Topic is null)
            {
                return;
            }

            var t = TopicText(ps.Topic);
            if (string.IsNullOrEmpty(t))
            {
                return;
            }

            // Both checks are independent, so a topic such as "$SYS/#" yields LOT4001 and LOT4002
            // together, each with the default warning severity.
            if (t.Contains('+') || t.Contains('#'))
            {
                into.Add(Make("LOT4001", $"PUBLISH TOPIC \"{t}\" uses a wildcard. Publish targets a concrete topic; + and # are for subscriptions.",
                    entityType, entityName, source, startLine, cellIndex));
            }

            if (IsSys(t))
            {
                into.Add(Make("LOT4002", $"PUBLISH TOPIC \"{t}\" writes under $SYS/. User LoT should not publish on broker system topics.",
                    entityType, entityName, source, startLine, cellIndex));
            }
        });
    }

    /// <summary>Braces and method calls written inside string literals are literal text.</summary>
    private static void ApplyActionStrings(
        ActionNode action,
        string entityType,
        string entityName,
        string source,
        int startLine,
        int? cellIndex,
        List<LotDiagnostic> into)
    {
        // Keys pair the resolved line with the text so one literal on one line reports once; the
        // "method:" prefix keeps LOT4013 and LOT4011 from blocking each other for the same text.
        var reported = new HashSet<(int Line, string Key)>();
        void check(ASTNode node, int sourceLine, string what)
        {
            // "…" + {update}.LENGTH() → concatenation yields one BinaryExp, not a LiteralExp[0]
            // "a" + {b} + "c" is BinaryExp(BinaryExp(lit,Ident),lit) — flatten leaves in order.
            foreach (var text in ConcatenatedLiterals(node))
            {
                // Only a literal piece that begins with ".name(" matches, e.g. "a" + {x} +
                // ".length()" yields the piece ".length()" and methodName "length".
                var method = LeadingMethodCall().Match(text);
                if (method.Success)
                {
                    var line = sourceLine > 0 ? startLine + sourceLine - 1 : startLine;
                    if (reported.Add((line, "method:" + text)))
                    {
                        var methodName = method.Groups[1].Value;
                        into.Add(Make("LOT4013",
                            $"{what}: \"{text}\" is literal text after the variable, so .{methodName}(…) is never called. " +
                            $"Put the call inside the interpolation, \"${{{{x}}.{methodName}(…)}}\", or concatenate: \"…\" + {{x}}.{methodName}(…).",
                            entityType, entityName, source, line, cellIndex, severity: "warning"));
                    }
                }

                // Matches {name} or {a.b} unless it is preceded by $, { or a backslash, or
                // followed by }, so "${x}", "{{x}}" and "\{x}" are not reported.
                var brace = LiteralBraces().Match(text);
                if (!brace.Success)
                {
                    continue;
                }

                var reportedLine = sourceLine > 0 ? startLine + sourceLine - 1 : startLine;
                // A second identical text on the same line is skipped, which also stops repeats
                // between the action body and its error handlers, since the set is shared.
                if (!reported.Add((reportedLine, text)))
                {
                    continue;
                }

                var name = brace.Groups[1].Value;
                into.Add(Make("LOT4011",
                    $"{what} \"{text}\": {{{name}}} inside a string is literal text, not the variable. " +
                    $"Braces inside a string are literal text; use \"…\" + {{{name}}} + \"…\" or \"…${{{name}}}…\".",
                    entityType, entityName, source, reportedLine, cellIndex, severity: "warning"));
            }
        }

        // Every declared trigger spec is checked, not just Triggers[0].
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // seen dedupes on the trimmed topic text, so a trigger declared twice is reported once.
        foreach (var trigger in action.EffectiveTriggers())
        {
            // Whitespace is trimmed before quotes, so " \"a/{x}\" " becomes a/{x}.
            var t = trigger.Topic?.Trim().Trim('"');
            if (string.IsNullOrEmpty(t) || !seen.Add(t))
            {
                continue;
            }

            // A concrete-looking path that still carries ${x} / {x} / + is a literal
            // pattern, so the value never lands — the real level is read with TOPIC POSITION.
            if (t.Contains("${", StringComparison.Ordinal) || LiteralBraces().IsMatch(t))
            {
                // The line always comes from the first line starting with "ON ", so every LOT4012
                // of a multi-trigger action points at that line.
                into.Add(Make("LOT4012",
                    $"ON TOPIC \"{t}\": a trigger topic is a literal pattern, so ${{x}}, {{x}} and + {{x}} are never " +
                    $"filled in. Use a + wildcard for the varying level and read it with " +
                    $"TOPIC POSITION, e.g. ON TOPIC \"plant/+/status\" then SET \"line\" WITH TOPIC POSITION 2.",
                    entityType, entityName, source,
                    ClauseLine(source, "ON", 0, startLine), cellIndex));
            }
        }

        Action<ASTNode> visit = node =>
        {
            switch (node)
            {
                case PublishStatement ps:
                    // Model publishes are skipped by this string check, though Apply still checks
                    // their topic for wildcards and $SYS/.
                    if (ps.IsModelPublish)
                    {
                        break;
                    }

                    // Topic and Message are dereferenced without a null check; toPublish only
                    // selects the PUBLISH or KEEP wording of the message.
                    check(ps.Topic!, ps.SourceLine, ps.toPublish ? "PUBLISH TOPIC" : "KEEP TOPIC");
                    check(ps.Message!, ps.SourceLine, ps.toPublish ? "PUBLISH TOPIC … WITH" : "KEEP TOPIC … WITH");
                    break;

                case AssignmentExpression asgn:
                    check(asgn.Value, asgn.SourceLine, "SET … WITH");
                    break;
            }
        };

        // The same visitor and the same reported set serve the body and each error handler.
        Walk(action, visit);
        foreach (var handler in action.ErrorHandler ?? new List<ASTNode>())
        {
            Walk(handler, visit);
        }
    }

    /// <summary>
    /// Flattens string literals and non-trigger topics of a "+" concatenation, left to right.
    /// </summary>
    private static IEnumerable<string> ConcatenatedLiterals(ASTNode node)
    {
        // Only literal leaves of a + chain are yielded, left to right: "a" + {b} + "c" gives "a"
        // then "c". Identifiers, calls and other operators yield nothing.
        switch (node)
        {
            case LiteralExpression { Value.Type: TokenType.STRING } lit:
                var text = lit.Value.Value ?? "";
                // One enclosing pair of quotes is stripped only when both ends are quotes; a lone
                // "\"" is kept as is.
                if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
                {
                    text = text[1..^1];
                }

                yield return text;
                yield break;
            // Trigger topic nodes are excluded; trigger specs are checked separately in
            // ApplyActionStrings.
            case TopicExpression { isTrigger: false } topic:
                yield return topic.TopicName.Trim('"');
                yield break;
            case ParenthesizedExpression paren:
                foreach (var value in ConcatenatedLiterals(paren.Inner))
                {
                    yield return value;
                }

                yield break;
            case BinaryExpression { Operator: TokenType.PLUS } bin:
                foreach (var value in ConcatenatedLiterals(bin.Left))
                {
                    yield return value;
                }

                foreach (var value in ConcatenatedLiterals(bin.Right))
                {
                    yield return value;
                }

                break;
        }
    }

    /// <summary>
    /// Either callback may be null: a null routeKnown disables LOT4007, and a null routeTypeOf
    /// leaves the FETCH message without a route type.
    /// </summary>
    public static void ApplyModelData(
        ModelProvider model,
        Func<string, bool>? routeKnown,
        Func<string, string?>? routeTypeOf,
        string entityType,
        string entityName,
        string source,
        int startLine,
        int? cellIndex,
        List<LotDiagnostic> into)
    {
        var storeIndex = 0;
        foreach (var clause in model.StoreClauses)
        {
            // The n-th STORE clause is mapped to the n-th source line starting with "STORE ".
            var line = ClauseLine(source, "STORE", storeIndex++, startLine);
            if (string.IsNullOrEmpty(clause.TableName))
            {
                into.Add(Make("LOT4006",
                    $"STORE IN {clause.ConnectionName} has no WITH TABLE, so it stores to an empty table name.",
                    entityType, entityName, source, line, cellIndex, severity: "warning"));
            }

            WarnUnknownRoute("STORE IN", clause.ConnectionName, routeKnown,
                entityType, entityName, source, line, cellIndex, into);
        }

        var fetchIndex = 0;
        foreach (var clause in model.FetchClauses)
        {
            var line = ClauseLine(source, "FETCH", fetchIndex++, startLine);
            // A missing connection name is passed to routeTypeOf as "".
            var routeType = routeTypeOf?.Invoke(clause.ConnectionName ?? "");
            // FETCH FROM does not execute at deploy — the model proceeds as if
            // query succeeded, so this is an error, not a lint warning.
            into.Add(Make("LOT4005", FetchNotImplementedMessage(clause.ConnectionName, routeType),
                entityType, entityName, source, line, cellIndex, severity: "error"));
            // Every FETCH clause yields LOT4005 as an error whatever its route; an unknown route
            // adds LOT4007 on the same line.
            WarnUnknownRoute("FETCH FROM", clause.ConnectionName, routeKnown,
                entityType, entityName, source, line, cellIndex, into);
        }
    }

    /// <summary>Same text for LOT4005 and runtime errors when editor skips stage-1 validate.</summary>
    public static string FetchNotImplementedMessage(string? connectionName, string? routeType)
    {
        // A route type other than blank or "UNKNOWN" (any case) gives the type-specific message;
        // otherwise the connection name is quoted, or "the route" is used when it is blank.
        if (!string.IsNullOrWhiteSpace(routeType)
            && !string.Equals(routeType, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            return
                $"FETCH FROM is not implemented for TYPE {routeType}: the model would publish without querying the route (ENG-417).";
        }

        var name = string.IsNullOrWhiteSpace(connectionName) ? "the route" : $"\"{connectionName}\"";
        return $"FETCH FROM {name} is not implemented: the model would publish without querying the route (ENG-417).";
    }

    private static void WarnUnknownRoute(
        string clause,
        string? routeName,
        Func<string, bool>? routeKnown,
        string entityType,
        string entityName,
        string source,
        int line,
        int? cellIndex,
        List<LotDiagnostic> into)
    {
        // No warning when there is no callback, the name is empty, or the callback recognises the
        // name.
        if (routeKnown is null || string.IsNullOrEmpty(routeName) || routeKnown(routeName))
        {
            return;
        }

        into.Add(Make("LOT4007",
            $"{clause} \"{routeName}\" names a route that is not defined here or running on the broker.",
            entityType, entityName, source, line, cellIndex, severity: "warning"));
    }

    /// <summary>
    /// Returns startLine when the source is empty or has fewer matching lines than occurrence + 1.
    /// </summary>
    private static int ClauseLine(string source, string keyword, int occurrence, int startLine)
    {
        if (string.IsNullOrEmpty(source))
        {
            return startLine;
        }

        // Find the occurrence'th line that starts with the clause keyword.
        var lines = source.Split('\n');
        var found = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            // The keyword must follow any leading whitespace and be followed by a space, matched
            // case-insensitively; a bare "STORE" or "STORE\tX" is not counted.
            if (!lines[i].TrimStart().StartsWith(keyword + " ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // i is zero-based, so a match on the first source line maps to startLine; e.g. STORE
            // lines at i = 2 and 5 give startLine + 5 for occurrence 1.
            if (found++ == occurrence)
            {
                return startLine + i;
            }
        }

        return startLine;
    }

    private static void WarnSys(
        string? topic,
        string what,
        string entityType,
        string entityName,
        string source,
        int startLine,
        int? cellIndex,
        List<LotDiagnostic> into)
    {
        if (!IsSys(topic))
        {
            return;
        }

        into.Add(Make("LOT4002", $"This {what} uses \"{topic}\", which is under $SYS/. User LoT should not trigger on broker system topics.",
            entityType, entityName, source, startLine, cellIndex));
    }

    /// <summary>
    /// True when the topic lies under the broker's $SYS/ namespace.
    /// </summary>
    /// <remarks>
    /// Scope: `$SYS/…` is a broker-owned namespace; user LoT should not own triggers there.
    /// </remarks>
    private static bool IsSys(string? topic)
    {
        if (string.IsNullOrEmpty(topic))
        {
            return false;
        }

        // Whitespace and quotes are trimmed first, and the comparison ignores case, so
        // "\"$sys/load\"" counts as a system topic.
        var t = topic.Trim().Trim('"');
        return t.StartsWith("$SYS/", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("$sys/", StringComparison.OrdinalIgnoreCase);
    }

    private static string? TopicText(ASTNode topic)
    {
        // TopicExpression names are returned as stored, with no quotes trimmed; literals drop
        // surrounding quotes, and any other node yields null.
        return topic switch
        {
            TopicExpression te => te.TopicName,
            LiteralExpression le => le.Value?.Value?.Trim('"'),
            _ => null
        };
    }

    private static LotDiagnostic Make(
        string code,
        string message,
        string entityType,
        string entityName,
        string source,
        int line,
        int? cellIndex,
        string severity = "warning")
    {
        // Line is clamped to at least 1 and Column is fixed at 1; Source holds only the first
        // source line, with a trailing CR removed.
        return new LotDiagnostic
        {
            Severity = severity,
            Stage = "lint",
            Code = code,
            Message = message,
            EntityType = entityType,
            EntityName = entityName,
            CellIndex = cellIndex,
            Line = line < 1 ? 1 : line,
            Column = 1,
            Source = FirstLine(source)
        };
    }

    // `{name}` inside a string literal; `.name(` at the start of literal text after a variable.

    [GeneratedRegex(@"(?<![${\\])\{([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)*)\}(?!\})")]
    private static partial Regex LiteralBraces();


    /// <summary>
    /// Anchored at the start of the piece; whitespace is allowed between the name and "(".
    /// </summary>
    [GeneratedRegex(@"^\.([A-Za-z_][A-Za-z0-9_]*)\s*\(")]
    private static partial Regex LeadingMethodCall();


    private static string? FirstLine(string? source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return null;
        }

        // Split always returns at least one element, so a non-empty source always yields its first
        // line.
        var nl = source.Split('\n');
        return nl.Length == 0 ? null : nl[0].TrimEnd('\r');
    }


    /// <summary>
    /// Pre-order: visit runs on a node before any of its children; the bodies of actions, rules and
    /// loops are walked first, then GetChildren.
    /// </summary>
    private static void Walk(ASTNode? node, Action<ASTNode> visit)
    {
        if (node is null)
        {
            return;
        }

        visit(node);
        switch (node)
        {
            case ActionNode action:
                foreach (var s in action.Body)
                {
                    Walk(s, visit);
                }
                break;
            case RuleProvider rule:
                foreach (var s in rule.Statements)
                {
                    Walk(s, visit);
                }
                break;
            // A loop with a null Body matches no case here, but its GetChildren are still walked
            // below.
            case RepeatExpression { Body: not null } rep:
                foreach (var s in rep.Body)
                {
                    Walk(s, visit);
                }
                break;
            case ForEachStatement { Body: not null } fe:
                // Loop iterables and conditions are walked before the loop body, so diagnostics in
                // them are raised first.
                if (fe.Iterable is not null) Walk(fe.Iterable, visit);
                foreach (var s in fe.Body)
                {
                    Walk(s, visit);
                }
                break;
            case WhileStatement { Body: not null } wh:
                if (wh.Condition is not null) Walk(wh.Condition, visit);
                foreach (var s in wh.Body)
                {
                    Walk(s, visit);
                }
                break;
        }

        foreach (var child in node.GetChildren())
        {
            Walk(child, visit);
        }
    }
}
